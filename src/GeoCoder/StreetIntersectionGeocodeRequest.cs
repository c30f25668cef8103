/*
 * Builds a geocode query for the crossing of two streets, optionally narrowed by suburb, postcode
 * and a state that is sent as that state's city. All parts go into one qualified query. The base
 * class then adds the shared country filter and the limit.
 */
#region

using System.Text;
using System.Web;
using RaldaNo.TDMapCore;
using Location = RaldaNo.TDMapCore.MapLocation;

#endregion

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    public class StreetIntersectionGeocodeRequest : GeocodeRequestBase
    {
        #region Characteristics

        public string Street1 { get; set; }
        public string Street2 { get; set; }
        public string Suburb { get; set; }
        public string PostCode { get; set; }
        public string State { get; set; }

        #endregion

        #region Constructors

        public StreetIntersectionGeocodeRequest(string street1, string street2, string suburb = null, string postCode = null, string state = null, int? maxResults = null,
            GeoBoundingBoxType searchInArea = null) : base(maxResults, searchInArea)
        {
            Street1 = street1;
            Street2 = street2;
            Suburb = suburb;
            PostCode = postCode;
            State = state;
        }

        #endregion

        #region IGeocodeRequest Methods

        public override string GetUrl()
        {
            var sb = new StringBuilder();
            // Both streets go into one street field joined by " @ ". They are encoded but not
            // trimmed, and a null street becomes empty text.
            sb.Append($"&qq=street={HttpUtility.UrlEncode(Street1)} @ {HttpUtility.UrlEncode(Street2)}");
            if (!string.IsNullOrWhiteSpace(Suburb))
            {
                sb.Append($";district={HttpUtility.UrlEncode(Suburb.Trim())}");
            }
            if (!string.IsNullOrWhiteSpace(PostCode))
            {
                sb.Append($";postalCode={HttpUtility.UrlEncode(PostCode.Trim())}");
            }
            var city = "";
            if (!string.IsNullOrWhiteSpace(State))
            {
                // The state is never sent as a state, only through its city. "nsw" resolves by
                // short name to NSW, and its GetCity value is sent as city. An unknown state adds
                // nothing.
                var s = State.Trim().ToUpper();
                var state = (StatesEnum?)null;
                if (m_StateByFullName.ContainsKey(s))
                {
                    state = m_StateByFullName[s];
                }
                else if (m_StateByShortName.ContainsKey(s))
                {
                    state = m_StateByShortName[s];
                }
                if (state != null)
                {
                    city = state.Value.GetCity();
                }
            }
            if (!string.IsNullOrWhiteSpace(city))
            {
                sb.Append($";city={city.Trim()}");
            }
            // No country is passed here, so only the shared FilterByCountry can restrict the
            // country.
            AddBaseParameters(sb);
            return HereMapSettings.Instance.GeocodeUri.BuildUrl(sb);
        }

        #endregion
    }
}
