/*
 * Computes the area-weighted centroid of a polygon with the shoelace formula, treating Latitude
 * and Longitude as plane coordinates; the area and both coordinate sums share PairwiseSum.
 */
namespace TORLANOR.ZENVETO.Plugins.GeoSpatial.Models
{
    public static class Centroid
    {
        /// <summary>
        /// Sums func over pairs (0,1), (1,2) … (n-2,n-1) and never pairs the last point with the
        /// first, so the closing edge counts only if the array repeats its first point at the end;
        /// fewer than two points give 0.
        /// </summary>
        private static double PairwiseSum(Location[] locations, System.Func<Location, Location, double> func)
        {
            double ret = 0;
            for (int idx = 0; idx < locations.Length - 1; idx++)
            {
                ret += func(locations[idx], locations[idx + 1]);
            }
            return ret;
        }

        private static double CalcArea(Location[] locations)
        {
            return PairwiseSum(locations, (p1, p2) => p1.Latitude * p2.Longitude - p1.Longitude * p2.Latitude) / 2.0;
        }

        public static Location CalcCentroid(Location[] locations)
        {
            // Six times the signed area. A clockwise ring makes it negative, but the numerators
            // change sign too, so the result does not. Zero area, as with collinear points,
            // divides by zero and yields NaN or infinity.
            var divider = CalcArea(locations) * 6;
            return new Location(
               PairwiseSum(locations, (p1, p2) => (p1.Latitude + p2.Latitude) * (p1.Latitude * p2.Longitude - p1.Longitude * p2.Latitude)) / divider,
               PairwiseSum(locations, (p1, p2) => (p1.Longitude + p2.Longitude) * (p1.Latitude * p2.Longitude - p1.Longitude * p2.Latitude)) / divider
           );
        }
    }
}
