/*
 * Plain data for address formatting: each AddressMapping pairs a GeographicAddressType with an
 * ordered list of attribute names, each with a prefix and a suffix string. AddressFormatHelper
 * holds a list of such mappings and has no logic of its own.
 */
using System.Collections.Generic;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial.Models
{
    internal class AddressField
    {
        /* example: torlanor_streetnr */
        public string AttributeName;

        public string Prefix = "";
        public string Suffix = "";

        /// <summary>
        /// The constructor overwrites the empty-string defaults, so a null prefix or suffix
        /// argument leaves that field null.
        /// </summary>
        public AddressField(string attributeName, string prefix, string suffix)
        {
            this.AttributeName = attributeName;
            this.Prefix = prefix;
            this.Suffix = suffix;
        }
    }

    internal class AddressMapping
    {
        public readonly GeographicAddressType Type;
        public readonly List<AddressField> AddressAttributes;

        public AddressMapping(GeographicAddressType type, List<AddressField> attributes)
        {
            this.Type = type;
            this.AddressAttributes = attributes;
        }
    }

    internal class AddressFormatHelper
    {
        public List<AddressMapping> Mappings;
    }
}
