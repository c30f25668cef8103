/*
 * Builds the URL for a map image that draws routes as an overlay. A single route is passed as its
 * encoded line. Several routes are decoded into points and re-encoded as coordinate segments,
 * thinned out so the overlay stays near 7000 characters. The color and style parameters are
 * appended last.
 */
using RaldaNo.TDMapCore;
using RaldaNo.HereMap.DataProvider.Extentions;
using System;
using System.Collections.Generic;
using System.Text;

namespace RaldaNo.HereMap.DataProvider.Images
{
    public class RouteImageRequest : ImageRequestBase
    {
        public List<IWayPoint> WayPoints { get; set; } = new List<IWayPoint>();

        /// <summary>
        /// Encoded polylines, each one decoded with PolylineDecoder when more than one is present.
        /// </summary>
        public List<string> RouteLines { get; set; } = new List<string>();

        public override string GetUrl()
        {
            var url = HereMapSettings.Instance.BaseSettings.RouteImageUrl;
            // Formatting a null Width or Height produces an empty string in the template.
            url = string.Format(url, Width, Height, ImageFormat?.GetDescription() ?? ImageFormatEnum.Png8.GetDescription());

            var uri = new HereMapUri(url, null);

            var parameters = new StringBuilder();

            if (RouteLines.Count > 1)
            {
                //create overlay polyline
                parameters.Append("&overlay=multiLine:");
                // The points of every route are joined in list order, so segments can span the end
                // of one route and the start of the next.
                var coords = new List<MapLocation>();
                foreach (var route in RouteLines)
                {
                    foreach (var loc in PolylineDecoder.Decode(route))
                        coords.Add(loc);
                }

                //build all possible path
                var allPathBuilder = new StringBuilder();
                for (int i = 0; i < coords.Count-1; i+=2)
                {
                    allPathBuilder.Append($"{coords[i].Latitude},{coords[i].Longitude},{coords[i+1].Latitude},{coords[i + 1].Longitude};");
                }

                //build path < 7k
                var segmentLength = 45;
                var maxPointAmount = 7000 / segmentLength;
                // With 45 characters per segment, 7000 / 45 gives 155 segments. For example, 1000
                // points give ceil(1000 / 155) + 1 = 8, so every eighth point is kept.
                var interval = (int)Math.Ceiling(coords.Count / (double)maxPointAmount)+1;

                for(int i= 0; i< coords.Count; i+= interval)
                {
                    var coord1 = coords[i];
                    var idx = i + interval;
                    if (idx == i)
                        idx++;
                    // The final segment is clamped to end at the last point.
                    if (idx >= coords.Count)
                        idx = coords.Count - 1;
                    var coord2 = coords[idx];
                    var item = FormattableString.Invariant($"{coord1.Latitude},{coord1.Longitude},{coord2.Latitude},{coord2.Longitude};");
                    // Segments stop being added once the text would pass 7000 characters, which
                    // drops the tail of the route.
                    if (parameters.Length + item.Length > 7000)
                        break;

                    parameters.Append(item);
                }
            }
            else
            {
                // Only the first route is used here, inserted in its encoded form.
                parameters.Append("&overlay=line:" + RouteLines[0] + ";");
            }

            // "%23" is the URL-encoded '#' in front of the hex color values.
            parameters.Append("color=%2300008B;outline-color=%2300008B");

            AddBaseParameters(parameters);

            return uri.BuildUrl(parameters);
        }
    }
}
