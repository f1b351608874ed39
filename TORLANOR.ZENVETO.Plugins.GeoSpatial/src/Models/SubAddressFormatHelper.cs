/*
 * Plain data for sub-address formatting: each SubAddressMapping pairs a GeographicSubAddressType
 * with an ordered list of attribute names, each with a prefix and a suffix string.
 * SubAddressFormatHelper holds a list of such mappings and has no logic of its own.
 */
using System.Collections.Generic;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial.Models
{
    internal class SubAddressField
    {
        /* example: torlanor_streetnr */
        public string AttributeName;

        public string Prefix = "";
        public string Suffix = "";

        /// <summary>
        /// The constructor overwrites the empty-string defaults, so a null prefix or suffix
        /// argument leaves that field null.
        /// </summary>
        public SubAddressField(string attributeName, string prefix, string suffix)
        {
            this.AttributeName = attributeName;
            this.Prefix = prefix;
            this.Suffix = suffix;
        }
    }

    internal class SubAddressMapping
    {
        public readonly GeographicSubAddressType Type;
        public readonly List<SubAddressField> SubAddressAttributes;

        public SubAddressMapping(GeographicSubAddressType type, List<SubAddressField> attributes)
        {
            this.Type = type;
            this.SubAddressAttributes = attributes;
        }
    }

    internal class SubAddressFormatHelper
    {
        public List<SubAddressMapping> Mappings;
    }
}
