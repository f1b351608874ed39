/*
 * Packs a list of points into a short string and back. Encode rounds each coordinate to units of
 * 0.00001 and takes the difference from the previous point. It zigzags each difference to a
 * non-negative value, joins the two values into one number by Cantor pairing, and writes that
 * number as base-32 digits. Decode reverses these steps and returns null for malformed input. An
 * empty list encodes to an empty string, and an empty string decodes to an empty list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial.Models
{
    public class PointCompression
    {
        /// <summary>
        /// Sixty-four characters, so each carries six bits: the low five are data, and a value of
        /// 32 or more means more characters of the same point follow.
        /// </summary>
        private static readonly string safeCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-";

        public static List<Location> Decode(string encodedValue)
        {
            List<Location> locations = new List<Location>();
            int index = 0, xValue = 0, yValue = 0;

            while (index < encodedValue.Length)
            {
                long collector = 0;
                int shift = 0, yDelta, xDelta;

                while (true)
                {
                    // If the string ends while a continuation is pending, the input is malformed,
                    // and the whole decode returns null rather than a partial list.
                    if (index >= encodedValue.Length) return null;

                    int digit = safeCharacters.IndexOf(encodedValue[index++]);
                    if (digit == -1) return null;
                    collector |= ((long)digit & 31) << shift;
                    shift += 5;

                    if (digit < 32) break;
                }

                // Finds the diagonal n of the pairing value c = n(n+1)/2 + x. Subtracting n(n+1)/2
                // leaves x, and n − x gives y. For c = 5: n = 2, x = 2, y = 0.
                yDelta = (int)((Math.Sqrt(8L * collector + 5) - 1) / 2);
                collector -= ((long)yDelta) * (yDelta + 1) / 2;

                xDelta = (int)collector;
                yDelta = yDelta - xDelta;

                // Undoes the zigzag: even values become non-negative deltas and odd values
                // negative ones, so 2 gives 1 and 1 gives -1.
                yDelta = (yDelta >> 1) ^ (-(yDelta & 1));
                xDelta = (xDelta >> 1) ^ (-(xDelta & 1));

                yValue += yDelta;
                xValue += xDelta;

                locations.Add(new Location(xValue * 0.00001, yValue * 0.00001));
            }

            return locations;
        }

        public static string Encode(List<Location> locations)
        {
            int xValue = 0, yValue = 0;
            StringBuilder builder = new StringBuilder();

            foreach (Location location in locations)
            {
                // Rounding to five decimals is lossy, so a decoded coordinate can differ from the
                // input by up to 0.000005.
                int x = (int)Math.Round(location.Latitude * 100000), y = (int)Math.Round(location.Longitude * 100000);
                long xDelta = x - xValue, yDelta = y - yValue;

                xValue = x;
                yValue = y;

                // Zigzag maps 0→0, -1→1, 1→2, so the pairing below only sees non-negative numbers.
                xDelta = xDelta << 1 ^ xDelta >> 31;
                yDelta = yDelta << 1 ^ yDelta >> 31;

                // For zigzag values 2 and 0 this is 2·3/2 + 2 = 5, written as the single character
                // F; decoding F gives back deltas 1 and 0.
                long collector = ((xDelta + yDelta) * (xDelta + yDelta + 1) / 2) + xDelta;
                // At least one character is written, so a pair of zero deltas (a repeated point,
                // or a first point at 0, 0) still reads back as a point.
                do
                {
                    // Emits five bits at a time, least significant first, adding 32 to every
                    // character of a point except its last.
                    int digit = (int)(collector & 31);
                    collector = (collector - digit) / 32;
                    if (collector > 0) digit += 32;
                    builder.Append(safeCharacters[digit]);
                } while (collector > 0);
            }

            return builder.ToString();
        }

    }
}
