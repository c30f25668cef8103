/*
 * Decodes a flexible polyline string into a list of latitude/longitude points. The string begins
 * with a version value and a header value, and then gives each point as signed deltas from the
 * point before it, scaled by a power of ten that the header sets. Each value is spread over one or
 * more characters: each character holds five data bits, low bits first, plus a continuation bit.
 */
using System;
using System.Collections.Generic;
using RaldaNo.TDMapCore;

namespace RaldaNo.HereMap.DataProvider.Extentions
{
    /// <summary>
    /// Decodes the flexible polyline format in which routing v8 gives a section's geometry.
    /// </summary>
    public static class PolylineDecoder
    {
        /// <summary>
        /// A character's index in this string is its 6-bit value; for example, 'B' is 1, so a
        /// leading 'B' reads as version 1.
        /// </summary>
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

        /// <summary>
        /// The points of an encoded line; a third dimension, when present, is read and dropped.
        /// </summary>
        public static List<MapLocation> Decode(string encoded)
        {
            var position = 0;
            if (ReadUnsigned(encoded, ref position) != 1) throw new FormatException("Unsupported flexible polyline version");

            var header = ReadUnsigned(encoded, ref position);
            // The header's low four bits give the decimal precision, so a precision of 5 gives a
            // factor of 100000 and a stored 3386880 becomes 33.8688.
            var factor = Math.Pow(10, header & 15);
            // Bits 4 to 6 give the kind of third dimension; any nonzero value means each point
            // carries a third value.
            var hasThirdDimension = ((header >> 4) & 7) != 0;

            var points = new List<MapLocation>();
            long latitude = 0, longitude = 0;
            while (position < encoded.Length)
            {
                // The deltas add up, so each point is built on the point before it and the first
                // point is built on zero.
                latitude += ReadSigned(encoded, ref position);
                longitude += ReadSigned(encoded, ref position);
                if (hasThirdDimension) ReadSigned(encoded, ref position);
                points.Add(new MapLocation(latitude / factor, longitude / factor));
            }

            return points;
        }

        private static long ReadUnsigned(string encoded, ref int position)
        {
            long result = 0;
            var shift = 0;
            while (true)
            {
                if (position >= encoded.Length) throw new FormatException("Flexible polyline ends inside a value");
                var value = Alphabet.IndexOf(encoded[position++]);
                if (value < 0) throw new FormatException($"'{encoded[position - 1]}' is no flexible polyline character");
                // The low five bits go in at the current shift, and bit 0x20 means another
                // character follows.
                result |= (long)(value & 0x1F) << shift;
                if ((value & 0x20) == 0) return result;
                shift += 5;
            }
        }

        private static long ReadSigned(string encoded, ref int position)
        {
            var value = ReadUnsigned(encoded, ref position);
            // The lowest bit holds the sign: 4 reads as 2, 3 reads as -2 and 1 reads as -1.
            return (value & 1) != 0 ? ~(value >> 1) : value >> 1;
        }
    }
}
