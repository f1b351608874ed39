/*
 * Column lists that limit each retrieve to the attributes the work order copy reads. The place
 * list yields the address and location references, and one of the two lists after it is then
 * fetched to fill the work order.
 */
namespace TORLANOR.ZENVETO.Plugins.WorkOrder.Models
{
    static class Constants
    {
        public static readonly string[] ServiceAccountAttributes = new string[]
        {
            "torlanor_servicelocation"
        };

        public static readonly string[] PlaceAttributes = new string[]
        {
            "torlanor_geographicplace"
        };

        /// <summary>
        /// Both references are read. The address is preferred, and the location is used only when
        /// the place has no address.
        /// </summary>
        public static readonly string[] GeographicPlaceAttributes = new string[]
        {
            "torlanor_geographicaddress",
            "torlanor_geographiclocation"
        };

        /// <summary>
        /// Latitude and longitude are read as nullable doubles, so an empty coordinate copies over
        /// as null.
        /// </summary>
        public static readonly string[] GeographicAddressAttributes = new string[]
        {
            "torlanor_name",
            "torlanor_streetnr",
            "torlanor_streetname",
            "torlanor_city",
            "torlanor_stateorprovince",
            "torlanor_postcode",
            "torlanor_country",
            "torlanor_latitude",
            "torlanor_longitude"
        };

        /// <summary>
        /// Only the name and center coordinates are read, since the location fills no postal
        /// fields.
        /// </summary>
        public static readonly string[] GeographicLocationAttributes = new string[]
        {
            "torlanor_name",
            "torlanor_centerlatitude",
            "torlanor_centerlongitude"
        };
    }
}
