/*
 * Builds a reverse geocode URL from one coordinate, with an optional result limit.
 */
#region

using System;
using System.Text;
using System.Web;
using RaldaNo.TDMapCore;
using Location = RaldaNo.TDMapCore.MapLocation;
// ReSharper disable PossiblyMistakenUseOfParamsMethod

#endregion

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    public class ReverseGeocodeRequest : ReverseGeocodeRequestBase
    {
        public IMapLocation Location { get; set; }

        public ReverseGeocodeRequest(IMapLocation location = null, int? maxResults = null, int? radiusMeters = null)
            : base(maxResults)
        {
            Location = location;
        }

        public override string GetUrl()
        {
            var sb = new StringBuilder();
            // Location must be set before GetUrl. Invariant formatting keeps '.' as the decimal
            // separator under any culture, so -33.86 and 151.2 give "&at=-33.86%2c151.2".
            sb.Append($"&at={HttpUtility.UrlEncode(FormattableString.Invariant($"{Location.Latitude},{Location.Longitude}"))}");
            AddBaseParameters(sb);
            return HereMapSettings.Instance.ReverseGeocodeUri.BuildUrl(sb);
        }
    }
}
