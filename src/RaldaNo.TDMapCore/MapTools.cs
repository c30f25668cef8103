/*
 * Distance helpers: a unit enum, an exception for searches that find nothing, and a haversine
 * distance on a sphere with a mean radius of 6371008.8 m.
 */
using System;

namespace RaldaNo.TDMapCore
{
    public enum MapDistanceUnitsEnum
    {
        Meters
    }

    /// <summary>
    /// Thrown when a search finds nothing.
    /// </summary>
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}

namespace RaldaNo.TDMapCore.Tools
{
    public static class MapTools
    {
        private const double EarthRadiusMeters = 6371008.8;

        /// <summary>
        /// Great-circle (haversine) distance between two points.
        /// </summary>
        public static double GetDirectDistance(IMapLocation from, IMapLocation to, MapDistanceUnitsEnum unit)
        {
            double Rad(double degrees) => degrees * Math.PI / 180.0;

            var dLat = Rad(to.Latitude - from.Latitude);
            var dLon = Rad(to.Longitude - from.Longitude);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(Rad(from.Latitude)) * Math.Cos(Rad(to.Latitude)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Math.Min keeps rounding from pushing the square root above 1, which would make Asin
            // return NaN for nearly opposite points; one degree of latitude comes out as about
            // 111195 m.
            return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }
    }
}
