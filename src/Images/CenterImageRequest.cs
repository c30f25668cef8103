/*
 * Builds the request URL for a map image centered on one location, filling the configured template
 * and then appending the shared style parameter.
 */
using RaldaNo.TDMapCore;
using System.Data;
using System.Globalization;
using System.Text;

namespace RaldaNo.HereMap.DataProvider.Images
{
    public class CenterImageRequest : ImageRequestBase
    {
        public IMapLocation Location { get; set; }

        public override string GetUrl()
        {
            if (Location == null)
                throw new NoNullAllowedException("Center location must not be null");

            string url = HereMapSettings.Instance.BaseSettings.CenterImageUrl;
            // The template receives longitude before latitude. Missing values fall back to zoom 12
            // and Png8. The invariant culture keeps decimal dots in the coordinates.
            url = string.Format(CultureInfo.InvariantCulture, url, Location.Longitude, Location.Latitude, Zoom ?? 12, Width, Height,
                ImageFormat?.GetDescription() ?? ImageFormatEnum.Png8.GetDescription());

            var uri = new HereMapUri(url, null);

            var parameters = new StringBuilder();
            AddBaseParameters(parameters);

            return uri.BuildUrl(parameters);
        }
    }
}
