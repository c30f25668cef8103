/*
 * Shared base for reverse geocode requests: it holds a settable result limit, appends it to the
 * query, and parses the JSON reply. Parsing uses the same reply type and serializer settings as
 * forward geocoding. It then stamps every item with a fixed query score before setting the status.
 */
#region

using System;
using System.Net.Http.Formatting;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using RaldaNo.GMap.Net;
using RaldaNo.TDMapCore;
using Location = RaldaNo.TDMapCore.MapLocation;

#endregion

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    public abstract class ReverseGeocodeRequestBase : IReverseGeocodeRequest
    {
        /// <summary>
        /// Not read by any request.
        /// </summary>
        protected const int DefaultRadius = 500;

        #region Characteristics

        protected static JsonMediaTypeFormatter ReverseGeocodeFormatter { get; }
        public int? MaxResults { get; set; }

        #endregion

        static ReverseGeocodeRequestBase()
        {
            ReverseGeocodeFormatter = new JsonMediaTypeFormatter();
            var settings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
            settings.Converters.Add(new StringEnumConverter(new CamelCaseNamingStrategy()));
            ReverseGeocodeFormatter.SerializerSettings = settings;
        }

        #region Constructors

        protected ReverseGeocodeRequestBase(int? maxResults = null)
        {
            MaxResults = maxResults;
        }

        #endregion

        #region IGeocodeRequest Methods

        public abstract string GetUrl();

        #endregion

        #region Protected Methods

        protected void AddBaseParameters(StringBuilder sb)
        {
            if (MaxResults.HasValue)
            {
                // Zero or negative limits add nothing, so only a positive count reaches the URL,
                // as in "&limit=5".
                if (MaxResults.Value > 0)
                {
                    sb.Append($"&limit={MaxResults}");
                }
            }
        }

        /// <summary>
        /// Reports failures through the status instead of throwing. Empty text or a JSON null gives
        /// GeneralError, and an exception while parsing or stamping gives ExceptionError with the
        /// exception kept. A reply with no items gives NoDataFound, and anything else gives OK.
        /// </summary>
        public virtual IReverseGeocodeResponse ConvertToReverseGeocodeResponse(IReverseGeocodeRequest request, string responseText)
        {
            if (string.IsNullOrEmpty(responseText))
            {
                return new HereReverseGeocodeResponse
                {
                    Request = request,
                    StatusCode = MapStatusCode.GeneralError
                };
            }

            try
            {
                var response = JsonConvert.DeserializeObject<GeocodeResponse>(responseText, ReverseGeocodeFormatter.SerializerSettings);
                if (response == null)
                {
                    return new HereReverseGeocodeResponse
                    {
                        Request = request,
                        StatusCode = MapStatusCode.GeneralError
                    };
                }
                // Replaces any scoring from the reply, so every reverse result carries a query
                // score of 1.
                response.items.ForEach(item => { item.scoring = new Scoring { queryScore = 1 }; });
                // The request passed in is stored on the result; it need not be this instance.
                var gResponse = new HereReverseGeocodeResponse
                {
                    Request = request,
                    Response = response
                };
                gResponse.StatusCode =
                    gResponse.Response.items == null || gResponse.Response.items.Count == 0
                        ? MapStatusCode.NoDataFound
                        : MapStatusCode.OK;
                return gResponse;
            }
            catch (Exception ex)
            {
                return new HereReverseGeocodeResponse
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
