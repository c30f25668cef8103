namespace RaldaNo.TDMapCore
{
    /// <summary>
    /// Length and travel time of a route or one of its legs.
    /// </summary>
    public class MapRouteInfo
    {
        public MapRouteInfo(double distance, double minutes)
        {
            Distance = distance;
            Minutes = minutes;
        }

        /// <summary>
        /// Metres.
        /// </summary>
        public double Distance { get; }

        public double Minutes { get; }

        /// <summary>
        /// Minutes of the travel time that are due to traffic.
        /// </summary>
        public double TrafficTime { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// True when the figures come from a road route, not from a straight line.
        /// </summary>
        public bool IsRealDistancesUsed { get; set; }
    }
}
