/*
 * A mutable pair of doubles, set by the constructor and changeable afterwards through its
 * properties.
 */
namespace TORLANOR.ZENVETO.Plugins.GeoSpatial.Models
{
    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }
}
