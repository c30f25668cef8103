/*
 * Builds a free-text geocode URL from a single search string, plus the base class's country filter
 * and limit.
 */
#region

using System.Text;
using System.Web;
using RaldaNo.TDMapCore;
using Location = RaldaNo.TDMapCore.MapLocation;

#endregion

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    public class StringGeocodeRequest : GeocodeRequestBase
    {
        #region Characteristics

        public string SearchText { get; set; }

        #endregion

        #region Constructors

        public StringGeocodeRequest(string searchText = null, int? maxResults = null,
            GeoBoundingBoxType searchInArea = null) : base(maxResults, searchInArea)
        {
            // A null argument becomes empty text, which gives an empty q parameter.
            SearchText = searchText ?? "";
        }

        #endregion

        #region IGeocodeRequest Methods

        public override string GetUrl()
        {
            var sb = new StringBuilder();
            // The text is sent untrimmed, and UrlEncode turns spaces into '+', so "10 Main St"
            // gives "&q=10+Main+St".
            sb.Append($"&q={HttpUtility.UrlEncode(SearchText)}");
            AddBaseParameters(sb);
            return HereMapSettings.Instance.GeocodeUri.BuildUrl(sb);
        }
        #endregion
    }
}
