/*
 * Defines the built-in formatting tables that pair each geographic address type and sub-address
 * type with an ordered list of record attribute names. Each list is keyed by a
 * GeographicAddressType or GeographicSubAddressType value, and both tables also hold a Default
 * entry keyed by -1. Each field pairs an attribute name with two strings: the second is empty or a
 * single space, and the third is always empty. Both tables are static, so they are built once and
 * shared by every caller.
 */
using System.Collections.Generic;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial.Models
{
    /// <summary>
    /// The fields are readonly only as references, so the helpers and their lists can still be
    /// changed, and any change would be seen by every later caller.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// The Default entry is empty, so an unknown sub-address type contributes no text.
        /// </summary>
        public static readonly SubAddressFormatHelper defaultSubAddressFormatMapping = new SubAddressFormatHelper()
        {
            Mappings = new List<SubAddressMapping>() {
                new SubAddressMapping(
                    type: GeographicSubAddressType.SubUnit,
                    attributes: new List<SubAddressField>(){
                        new SubAddressField("torlanor_buildingname","",""),
                        new SubAddressField("torlanor_leveltype"," ",""),
                        new SubAddressField("torlanor_levelnumber"," ",""),
                        new SubAddressField("torlanor_subunittype"," ",""),
                        new SubAddressField("torlanor_subunitnumber"," ",""),
                    }
                ),
                new SubAddressMapping(
                    type: GeographicSubAddressType.PrivateStreet,
                    attributes: new List<SubAddressField>(){
                        new SubAddressField("torlanor_privatestreetname","",""),
                        new SubAddressField("torlanor_privatestreetnumber"," ",""),
                    }
                ),
                new SubAddressMapping(
                    type: GeographicSubAddressType.Default,
                    attributes: new List<SubAddressField>()
                )
            }
        };

        /// <summary>
        /// In the North America list the street number, its suffix, the range end and the range-end
        /// suffix come before the street name, and the range end is the only field here whose
        /// second string is a hyphen. The UK list adds a locality and has no state or province.
        /// Only the Default list gives its first field a space as the second string, where the two
        /// regional lists give it an empty one.
        /// </summary>
        public static readonly AddressFormatHelper defaultAddressFormatMapping = new AddressFormatHelper()
        {
            Mappings = new List<AddressMapping>() {
                new AddressMapping(
                    type: GeographicAddressType.NorthAmericaAddress,
                    attributes: new List<AddressField>(){
                        new AddressField("torlanor_streetnr","",""),
                        new AddressField("torlanor_streetnrsuffix","",""),
                        new AddressField("torlanor_streetnrlast","-",""),
                        new AddressField("torlanor_streetnrlastsuffix","",""),
                        new AddressField("torlanor_streetname"," ",""),
                        new AddressField("torlanor_streettype"," ",""),
                        new AddressField("torlanor_streetsuffix"," ",""),
                        new AddressField("torlanor_city"," ",""),
                        new AddressField("torlanor_stateorprovince"," ",""),
                        new AddressField("torlanor_postcode"," ",""),
                        new AddressField("torlanor_country"," ",""),
                    }
                ),
                new AddressMapping(
                    type: GeographicAddressType.UkAddress,
                    attributes: new List<AddressField>(){
                        new AddressField("torlanor_streetnr","",""),
                        new AddressField("torlanor_streetname"," ",""),
                        new AddressField("torlanor_streettype"," ",""),
                        new AddressField("torlanor_locality"," ",""),
                        new AddressField("torlanor_city"," ",""),
                        new AddressField("torlanor_postcode"," ",""),
                        new AddressField("torlanor_country"," ",""),
                    }
                ),
                new AddressMapping(
                    type: GeographicAddressType.Default,
                    attributes: new List<AddressField>(){
                        new AddressField("torlanor_streetnr"," ",""),
                        new AddressField("torlanor_streetname"," ",""),
                        new AddressField("torlanor_streettype"," ",""),
                        new AddressField("torlanor_city"," ",""),
                        new AddressField("torlanor_stateorprovince"," ",""),
                        new AddressField("torlanor_postcode"," ",""),
                        new AddressField("torlanor_country"," ",""),
                    }
                )
            }
        };
    }
}
