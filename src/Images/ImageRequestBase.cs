/*
 * Common base for map image requests. Subclasses build the URL in GetUrl and call
 * AddBaseParameters to append the style. ConvertToImageResponse then wraps the downloaded bytes
 * and response headers in a HereImageResponse, reading the viewport corners from headers through
 * ParseCoordinate. MapScheme starts at ExploreDay, so a style is sent unless it is set to null.
 */
using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.GeoCoder;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RaldaNo.HereMap.DataProvider.Images
{
    public abstract class ImageRequestBase : IImageRequest
    {
        public MapImageSchemeType? MapScheme { get; set; } = MapImageSchemeType.ExploreDay;

        public int? Zoom { get; set; }

        public int? Width { get; set; }

        public int? Height { get; set; }

        public ImageFormatEnum? ImageFormat { get; set; }

        public abstract string GetUrl();

        /// <summary>
        /// Appends to a query already begun by the caller, which is why the parameter starts with
        /// '&amp;'.
        /// </summary>
        protected void AddBaseParameters(StringBuilder sb)
        {
            if (MapScheme != null)
                sb.Append("&style=" + MapScheme.GetDescription());
        }

        public virtual IImageResponse ConvertToImageResponse(IImageRequest request, Dictionary<string, string> responseHeaders, byte[] data)
        {
            // A null data array means there was no download, so the response gets Error and no
            // content.
            if (data == null)
                return new HereImageResponse() { Request = request, StatusCode = MapStatusCode.Error };

            try
            {
                var response = new HereImageResponse()
                {
                    Request = request,
                    Content = data,
                    StatusCode = MapStatusCode.OK
                };

                if (responseHeaders != null)
                {
                    if (responseHeaders.ContainsKey("Content-Type"))
                        response.ContentType = responseHeaders["Content-Type"];

                    // A viewport is set only when both corner headers exist. A corner whose header
                    // cannot be read is left null rather than failing the whole response.
                    if(responseHeaders.ContainsKey("Viewport-Top-Right") && responseHeaders.ContainsKey("Viewport-Bottom-Left"))
                    {
                        response.Viewport = new ViewportType
                        {
                            TopRight = ParseCoordinate(responseHeaders["Viewport-Top-Right"]),
                            BottomLeft = ParseCoordinate(responseHeaders["Viewport-Bottom-Left"])
                        };
                    }
                }

                return response;
            }
            catch (Exception exc)
            {
                // This catch also handles the exception double.Parse throws on a malformed
                // viewport header. The result is ErrorException with the exception attached, not a
                // partly filled response.
                return new HereImageResponse() { Request = request, StatusCode = MapStatusCode.ErrorException, InnerException = exc };
            }
        }

        /// <summary>
        /// Reads a header value of the form "Lat: x, Lon: y", accepting the tags in either order.
        /// For example, "Lon: 13.4, Lat: 52.5" gives latitude 52.5 and longitude 13.4. It returns
        /// null for an empty value, for anything other than two comma-separated parts, and when
        /// either tag is missing, as in "Lat: 1, Lat: 2".
        /// </summary>
        public static GeoCoordinateType ParseCoordinate(string value)
        {
            if (String.IsNullOrEmpty(value))
                return null;

            var parts = value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return null;

            var part1 = parts[0].Trim();
            var part2 = parts[1].Trim();

            // double.Parse reads dotted decimals and throws on malformed numbers rather than
            // returning null.
            var latitude = part1.StartsWith("Lat: ") ? (double?)double.Parse(part1.Substring(5).Trim(), CultureInfo.InvariantCulture) :
                part2.StartsWith("Lat: ") ? (double?)double.Parse(part2.Substring(5).Trim(), CultureInfo.InvariantCulture) : null;
            var longitude = part2.StartsWith("Lon: ") ? (double?)double.Parse(part2.Substring(5).Trim(), CultureInfo.InvariantCulture) :
                part1.StartsWith("Lon: ") ? (double?)double.Parse(part1.Substring(5).Trim(), CultureInfo.InvariantCulture) : null;

            if (latitude == null || longitude == null)
                return null;

            return new GeoCoordinateType { Latitude = latitude.Value, Longitude = longitude.Value };

        }
    }
}
