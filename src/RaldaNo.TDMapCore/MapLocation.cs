using System;
using System.Globalization;

namespace RaldaNo.TDMapCore
{
    /// <summary>
    /// A point given by latitude and longitude in degrees.
    /// </summary>
    public interface IMapLocation
    {
        double Latitude { get; set; }

        double Longitude { get; set; }
    }

    /// <summary>
    /// A point a route passes through; waypoints are plain locations.
    /// </summary>
    public interface IWayPoint : IMapLocation
    {
    }

    public class MapLocation : IWayPoint
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public MapLocation()
        {
        }

        public MapLocation(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>
        /// Parses "lat, lng" with the invariant culture, for example "-33.832278, 151.097888".
        /// </summary>
        public MapLocation(string latLng)
        {
            var parts = latLng.Split(',');
            if (parts.Length != 2) throw new FormatException($"'{latLng}' is not a 'latitude, longitude' pair");
            Latitude = double.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
            Longitude = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1}", Latitude, Longitude);
        }
    }
}
