/*
 * Turns a structured address into a geocode query string. Country and state text are normalized
 * through the base class's static lookup tables. The other fields are trimmed and URL-encoded into
 * one semicolon-separated qualified query, and a free-text address line goes in a separate q
 * parameter. The base class then adds the country filter and the result limit, and the configured
 * geocode URI builds the final URL.
 */
#region

using System;
using System.Text;
using System.Web;
using RaldaNo.TDMapCore;

#endregion

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    public class AddressGeocodeRequest : GeocodeRequestBase
    {
        public IMapAddress SearchAddress { get; set; }

        public AddressGeocodeRequest(IMapAddress searchAddress = null, int? maxResults = null,
            GeoBoundingBoxType searchInArea = null)
            : base(maxResults, searchInArea)
        {
            SearchAddress = searchAddress;
        }

        public override string GetUrl()
        {
            StatesEnum? state = null;
            CountriesEnum? country = null;
            var sb = new StringBuilder();
            // SearchAddress must be set before GetUrl, or this dereference throws. The test covers
            // exactly the six fields appended below, so inside the block at least one segment is
            // always added and the removal of the leading character has something to remove.
            if (!string.IsNullOrWhiteSpace(SearchAddress.Country) || !string.IsNullOrWhiteSpace(SearchAddress.State) ||
                !string.IsNullOrWhiteSpace(SearchAddress.Suburb) || !string.IsNullOrWhiteSpace(SearchAddress.Postcode) ||
                !string.IsNullOrWhiteSpace(SearchAddress.City) || !string.IsNullOrWhiteSpace(SearchAddress.StreetNumber))
            {
                if (!string.IsNullOrWhiteSpace(SearchAddress.Country))
                {
                    // Lookups need upper case because the table keys come from upper-case
                    // attribute text. A known name in any of the three forms becomes the enum
                    // name: " australia " gives AUSTRALIA and then AUS. An unknown value is sent
                    // upper-cased as typed.
                    var c = SearchAddress.Country.Trim().ToUpper();
                    if (m_CountryByFullName.ContainsKey(c))
                    {
                        country = m_CountryByFullName[c];
                        c = country.ToString();
                    }
                    else if (m_CountryByName.ContainsKey(c))
                    {
                        country = m_CountryByName[c];
                        c = country.ToString();
                    }
                    else if (m_CountryByShortName.ContainsKey(c))
                    {
                        country = m_CountryByShortName[c];
                        c = country.ToString();
                    }
                    sb.Append($";country={HttpUtility.UrlEncode(c)}");
                }
                if (!string.IsNullOrWhiteSpace(SearchAddress.State))
                {
                    // States follow the same rule with their full and short names, so "victoria"
                    // is sent as VIC.
                    var s = SearchAddress.State.Trim().ToUpper();
                    if (m_StateByFullName.ContainsKey(s))
                    {
                        s = m_StateByFullName[s].ToString();
                    }
                    else if (m_StateByShortName.ContainsKey(s))
                    {
                        s = m_StateByShortName[s].ToString();
                    }
                    sb.Append($";state={HttpUtility.UrlEncode(s)}");
                }
                if (!string.IsNullOrWhiteSpace(SearchAddress.Suburb))
                {
                    sb.Append($";district={HttpUtility.UrlEncode(SearchAddress.Suburb.Trim())}");
                }
                if (!string.IsNullOrWhiteSpace(SearchAddress.City))
                {
                    sb.Append($";city={HttpUtility.UrlEncode(SearchAddress.City.Trim())}");
                }
                if (!string.IsNullOrWhiteSpace(SearchAddress.Postcode))
                {
                    sb.Append($";postalCode={HttpUtility.UrlEncode(SearchAddress.Postcode.Trim())}");
                }
                if (!string.IsNullOrWhiteSpace(SearchAddress.StreetNumber))
                {
                    sb.Append($";houseNumber={HttpUtility.UrlEncode(SearchAddress.StreetNumber.Trim())}");
                }
                // Each segment was written with a leading ';'. Dropping it and putting the
                // parameter name in front gives, for example, "&qq=country=AUS;city=Perth".
                sb.Remove(0, 1);
                sb.Insert(0, "&qq=");
            }
            if (!string.IsNullOrWhiteSpace(SearchAddress.AddressLine))
            {
                sb.Append($"&q={HttpUtility.UrlEncode(SearchAddress.AddressLine.Trim())}");
            }
            // country holds a value only when Country matched a known entry. A recognized country
            // narrows the search to its short code; otherwise the shared FilterByCountry applies.
            AddBaseParameters(sb, state, !state.HasValue ? country : default);
            return HereMapSettings.Instance.GeocodeUri.BuildUrl(sb);
        }
    }
}
