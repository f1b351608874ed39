/*
 * A rectangle given by north-west and south-east corners. The first constructor keeps the passed
 * Location objects by reference, so later changes to them show here.
 */
namespace TORLANOR.ZENVETO.Plugins.GeoSpatial.Models
{
    public class LocationRect
    {
        public Location NW;
        public Location SE;

        public LocationRect(Location nw, Location se)
        {
            NW = nw;
            SE = se;
        }

        public LocationRect(double nwLat, double nwLng, double seLat, double seLng)
        {
            NW = new Location(nwLat, nwLng);
            SE = new Location(seLat, seLng);
        }
    }
}
