namespace RaldaNo.HereMap.DataProvider
{
    /// <summary>
    /// The values HereMapSettings.Init takes over: the endpoints of the HERE services, the API key
    /// and the map defaults.
    /// </summary>
    public class DefaultHereMapSettings
    {
        public string ApiKey { get; set; }

        /// <summary>
        /// Token endpoint; a POST with the API key in the APIKey header answers a bearer token.
        /// </summary>
        public string AuthUrl { get; set; } = "https://account.api.here.com/oauth2/token";

        public string GeocodeUrl { get; set; } = "https://geocode.search.hereapi.com/v1/geocode";

        public string ReverseGeocodeUrl { get; set; } = "https://revgeocode.search.hereapi.com/v1/revgeocode";

        public string RouteUrl { get; set; } = "https://router.hereapi.com/v8/routes";

        public string MatrixUrl { get; set; } = "https://matrix.router.hereapi.com/v8/matrix?async=false";

        /// <summary>
        /// Format template; arguments: longitude, latitude, zoom, width, height, format.
        /// </summary>
        public string CenterImageUrl { get; set; } = "https://image.maps.hereapi.com/mia/v3/base/mc/center:{1},{0};zoom={2}/{3}x{4}/{5}";

        /// <summary>
        /// Format template; arguments: width, height, format. The image fits the route overlay.
        /// </summary>
        public string RouteImageUrl { get; set; } = "https://image.maps.hereapi.com/mia/v3/base/mc/overlay/{0}x{1}/{2}";

        public string FilterByCountry { get; set; } = "";

        public string MapProvider { get; set; } = "HereMap";

        public int MinZoom { get; set; } = 4;

        public int MaxZoom { get; set; } = 20;

        public int Zoom { get; set; } = 17;

        public int DefaultZoom { get; set; } = 17;

        /// <summary>
        /// "latitude, longitude" with the invariant culture.
        /// </summary>
        public string DefaultPosition { get; set; } = "-33.832278, 151.097888";
    }
}
