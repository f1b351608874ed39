/*
 * Two enums, each with a Default of -1 and fixed large integer values for its other members.
 */
namespace TORLANOR.ZENVETO.Plugins.GeoSpatial.Models
{
    internal enum GeographicAddressType
    {
        Default = -1,
        NorthAmericaAddress = 964820004,
        UkAddress = 964820005,
    }

    internal enum GeographicSubAddressType
    {
        Default = -1,
        SubUnit = 964820000,
        PrivateStreet = 964820001,
    }
}
