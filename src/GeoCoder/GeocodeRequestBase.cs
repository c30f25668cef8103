/*
 * Shared base for forward geocode requests: it holds the optional result limit and search area,
 * builds static country and state lookup tables once from the attributes on two nested enums, and
 * keeps a process-wide country filter. Subclasses build their own query text in GetUrl and then
 * call AddBaseParameters, which appends a country code filter and a limit.
 * ConvertToGeocodeResponse turns the raw JSON reply into a response object with a status code
 * rather than letting parse errors escape.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http.Formatting;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using RaldaNo.GMap.Net;
using RaldaNo.TDMapCore;

#endregion

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    public abstract class GeocodeRequestBase : IGeocodeRequest
    {
        #region Enums

        /// <summary>
        /// Each country carries its full name, short code, bounding box and capital city as
        /// attributes. The static constructor reads the names into lookup tables, and the short
        /// code is what AddBaseParameters sends.
        /// </summary>
        public enum CountriesEnum
        {
            [Description("AUSTRALIA"), ShortName("AUS"),
             GeoBoundingBox("-9.22882,112.921112;-54.640301,159.278717"), City("CANBERRA")]
            AUS,

            [Description("NEW ZEALAND"), ShortName("NZL"),
             GeoBoundingBox("-29.20997,165.883804;-52.618591,-175.987198"), City("WELLINGTON")]
            NZL,

            [Description("INDIA"), ShortName("IND"), GeoBoundingBox("36.261688, 68.032318;6.7471,97.403023"),
             City("DELHI")]
            IND
        }

        /// <summary>
        /// Each state names its country by short code in a Country attribute. NZL appears here as
        /// well, so "NEW ZEALAND" resolves both as a country and as a state.
        /// </summary>
        public enum StatesEnum
        {
            [Description("AUSTRALIAN CAPITAL TERRITORY"), GeoBoundingBox("-35.124512,148.762665;-35.920761,149.399277"),
             City("CANBERRA"), Country("AUS")]
            ACT,

            [Description("NORTHERN TERRITORY"), GeoBoundingBox("-10.96591,129.000473;-25.99861,138.001251"),
             City("DARWIN"), Country("AUS")]
            NT,

            [Description("SOUTH AUSTRALIA"), GeoBoundingBox("-25.996309,129.001343;-38.061481,141.002945"),
             City("ADELAIDE"), Country("AUS")]
            SA,

            [Description("WESTERN AUSTRALIA"), GeoBoundingBox("-13.68949,112.921112;-35.134838,129.001923"),
             City("PERTH"), Country("AUS")]
            WA,

            [Description("QUEENSLAND"), GeoBoundingBox("-9.22882,137.995956;-29.177891,153.55217"), City("BRISBANE"),
             Country("AUS")]
            QLD,

            [Description("NEW SOUTH WALES"), GeoBoundingBox("-28.157009,140.999268;-37.505032,159.278717"), City("SYDNEY"),
             Country("AUS")]
            NSW,

            [Description("VICTORIA"), GeoBoundingBox("-33.98064,140.961685;-39.15918,149.976288"), City("MELBOURNE"),
             Country("AUS")]
            VIC,

            [Description("TASMANIA"), GeoBoundingBox("-39.203659,143.818924;-54.640301,158.978485"), City("HOBART"),
             Country("AUS")]
            TAS,

            [Description("NEW ZEALAND"), GeoBoundingBox("-29.20997,165.883804;-52.618591,-175.987198"),
             City("WELLINGTON"), Country("NZL")]
            NZL
        }

        #endregion

        #region Characteristics

        protected int? MaxResults { get; }
        protected GeoBoundingBoxType SearchInArea { get; }
        /// <summary>
        /// Keyed by the description text, so "NEW ZEALAND" maps to NZL. Keys are upper-case, so
        /// callers must upper-case their input before looking up.
        /// </summary>
        protected static readonly Dictionary<string, CountriesEnum> m_CountryByFullName;
        /// <summary>
        /// Keyed by the enum member name, for example "AUS".
        /// </summary>
        protected static readonly Dictionary<string, CountriesEnum> m_CountryByName;
        /// <summary>
        /// Keyed by the short name; for the current members it equals the enum name.
        /// </summary>
        protected static readonly Dictionary<string, CountriesEnum> m_CountryByShortName;
        protected static readonly Dictionary<StatesEnum, string> m_CountryByState;
        protected static readonly Dictionary<string, StatesEnum> m_StateByFullName;
        protected static readonly Dictionary<string, StatesEnum> m_StateByShortName;
        protected static readonly Dictionary<string, StatesEnum> m_StateByCity;
        /// <summary>
        /// Static, so one filter is shared by every request in the process. It is set through
        /// FilterByCountry, so it holds normalized text or null.
        /// </summary>
        protected static string m_FilterByCountry;
        /// <summary>
        /// Camel-cases JSON property names and reads enums as camel-case strings. Only its
        /// SerializerSettings are used when parsing replies.
        /// </summary>
        protected static JsonMediaTypeFormatter GeocodeFormatter { get; }

        public static string FilterByCountry
        {
            get => m_FilterByCountry;
            // Normalizes on assignment, so the getter never returns the raw text. "New Zealand;
            // ind" is stored as "NZL,IND", and empty or blank input is stored as null.
            set => m_FilterByCountry = CheckCountry(value);
        }

        #endregion

        /// <summary>
        /// Runs once, before the type is first used, so the tables are filled before any request or
        /// the FilterByCountry setter reads them. Because the tables are filled by indexer
        /// assignment, a repeated key silently keeps the last enum member.
        /// </summary>
        static GeocodeRequestBase()
        {
            GeocodeFormatter = new JsonMediaTypeFormatter();
            var settings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
            settings.Converters.Add(new StringEnumConverter(new CamelCaseNamingStrategy()));
            GeocodeFormatter.SerializerSettings = settings;
            m_CountryByFullName = new Dictionary<string, CountriesEnum>();
            m_CountryByName = new Dictionary<string, CountriesEnum>();
            m_CountryByShortName = new Dictionary<string, CountriesEnum>();
            m_CountryByState = new Dictionary<StatesEnum, string>();
            foreach (CountriesEnum c in Enum.GetValues(typeof(CountriesEnum)))
            {
                m_CountryByFullName[c.GetDescription()] = c;
                m_CountryByName[c.ToString()] = c;
                m_CountryByShortName[c.GetShortName()] = c;
            }
            m_StateByFullName = new Dictionary<string, StatesEnum>();
            m_StateByShortName = new Dictionary<string, StatesEnum>();
            m_StateByCity = new Dictionary<string, StatesEnum>();
            foreach (StatesEnum s in Enum.GetValues(typeof(StatesEnum)))
            {
                m_StateByFullName[s.GetDescription()] = s;
                m_StateByShortName[s.ToString()] = s;
                m_StateByCity[s.GetCity()] = s;
                m_CountryByState[s] = s.GetCountry();
            }
        }

        #region Constructors

        protected GeocodeRequestBase(int? maxResults = null, GeoBoundingBoxType searchInArea = null)
        {
            MaxResults = maxResults;
            SearchInArea = searchInArea;
        }

        #endregion

        #region Filtering

        /// <summary>
        /// Returns a comma-separated list in which each known country, in any name form, becomes
        /// its enum name. Null or empty input returns null. Input made only of separators or spaces
        /// also returns null, because every entry is trimmed and then removed as empty.
        /// </summary>
        private static string CheckCountry(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            var list = new List<string>();
            // Splits on commas, '~', ';' and '#', then on spaces unless the part is a full name,
            // so a multi-word full name such as "NEW ZEALAND" stays whole.
            foreach (var part in value.ToUpper().Split(new[] { ',', '~', ';', '#' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            foreach (var v in m_CountryByFullName.ContainsKey(part) ? new[] { part } : part.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                CountriesEnum? country = m_CountryByName.ContainsKey(v) ? m_CountryByName[v] :
                    m_CountryByShortName.ContainsKey(v) ? m_CountryByShortName[v] :
                        m_CountryByFullName.ContainsKey(v) ? m_CountryByFullName[v] : (CountriesEnum?)null;
                // Unknown tokens are kept as given, upper-cased; known ones become enum names,
                // e.g. "aus australia" gives "AUS,AUS".
                list.Add(!country.HasValue ? v : country.ToString());
            }
            return list.Count == 0 ? null : string.Join(",", list);
        }

        #endregion

        #region IGeocodeRequest Methods

        public abstract string GetUrl();

        #endregion

        #region Protected Methods

        /// <summary>
        /// An explicit country takes priority over the shared filter, and at most one in= parameter
        /// is added. The filter text may hold several codes, as in "&amp;in=countryCode:NZL,IND".
        /// </summary>
        protected void AddBaseParameters(StringBuilder sb, StatesEnum? state = null, CountriesEnum? country = null)
        {
            if (country.HasValue)
            {
                sb.Append($"&in=countryCode:{country.Value.GetShortName()}");
            }
            else if (!string.IsNullOrEmpty(FilterByCountry))
            {
                sb.Append($"&in=countryCode:{FilterByCountry.Trim()}");
            }
            if (MaxResults.HasValue)
            {
                // A limit of zero or below is treated as no limit and adds nothing.
                if (MaxResults.Value > 0)
                {
                    sb.Append($"&limit={MaxResults}");
                }
            }
        }

        /// <summary>
        /// Reports problems through the status code instead of throwing. Empty text or a JSON null
        /// gives GeneralError, a parse failure gives ExceptionError with the exception kept, a
        /// reply with no items gives NoDataFound, and anything else gives OK. The request passed
        /// in, not this instance, is stored on the result.
        /// </summary>
        public virtual IGeocodeResponse ConvertToGeocodeResponse(IGeocodeRequest request, string responseText)
        {
            if (string.IsNullOrEmpty(responseText))
            {
                return new HereGeocodeResponse
                {
                    Request = request,
                    StatusCode = MapStatusCode.GeneralError
                };
            }

            try
            {
                var response = JsonConvert.DeserializeObject<GeocodeResponse>(responseText, GeocodeFormatter.SerializerSettings);
                if (response == null)
                {
                    return new HereGeocodeResponse
                    {
                        Request = request,
                        StatusCode = MapStatusCode.GeneralError
                    };
                }

                return new HereGeocodeResponse
                {
                    Request = request,
                    Response = response,
                    StatusCode = (response.items == null || response.items.Count == 0)
                        ? MapStatusCode.NoDataFound
                        : MapStatusCode.OK
                };
            }
            catch (Exception ex)
            {
                return new HereGeocodeResponse
                {
                    Request = request,
                    StatusCode = MapStatusCode.ExceptionError,
                    InnerException = ex
                };
            }
        }

        #endregion
    }
}
