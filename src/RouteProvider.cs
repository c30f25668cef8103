/*
 * Sends route requests through a per-name HTTP client and turns replies into HereRouteResponse
 * objects. GetInstance hands out one provider per name, and each provider's ApiClient is
 * registered under its Name with a handler chain and camel-case JSON settings. GetRouteAsync picks
 * POST or GET, parses a 200 reply through ConvertToHereRouteResponse and passes any other reply to
 * PopulateResponseAsync. Both GetRoute overloads and CalculateRouteNonBlocking run through
 * GetRouteAsync, and the Extract methods read distances and times from a finished response.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.Pipelines;
using RaldaNo.HereMap.DataProvider.RouteCalculation;
using RaldaNo.Logger;
using RaldaNo.TDMapCore;
using RaldaNo.WebApiDataProviderClient;
using RaldaNo.WebApiDataProviderClient.Pipelines;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.HereMap.DataProvider
{
    public class RouteProvider : BaseProvider
    {
        /// <summary>
        /// Static, so they affect every provider; they are read only when PipeChain is enumerated
        /// inside the initializer given to GetOrRegister.
        /// </summary>
        public static bool UseRequestCompression { get; set; } = false;
        public static bool UseResponseDecompression { get; set; } = true;

        public override Guid Id { get; } = new Guid("94992E68-978E-4D1F-B3AC-8559567A6198");
        public override string Name { get; }

        private static readonly object m_InstanceLocker = new object();

        private static readonly JsonSerializerSettings m_SerializerSettings;

        static RouteProvider()
        {
            m_Instances = new ConcurrentDictionary<string, RouteProvider>();
            // Camel-case property names and enums as camel-case strings apply both to parsing
            // replies here and to the client's JSON formatter.
            m_SerializerSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
            m_SerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter(typeof(CamelCaseNamingStrategy)));
        }

        readonly int MaxConcurrentRequests = 5;
        public RouteProvider(string name, int? maxConcurrentRequests = null)
        {
            this.Name = "HereMapRouteProvider." + name;
            if (maxConcurrentRequests != null)
                this.MaxConcurrentRequests = maxConcurrentRequests.Value;
        }

        static readonly ConcurrentDictionary<string, RouteProvider> m_Instances;

        private IEnumerable<DelegatingHandler> PipeChain
        {
            get
            {
                // HttpClientFactory.Create treats the first handler as outermost, so logging and
                // error processing wrap everything below, and RetryHandler, yielded last, is
                // innermost. Each enumeration yields new handler instances.
                yield return new LoggingHandler(null);
                yield return new HereMapErrorProcessingHandler("Could not calculate Route. Unhandled exception"); 
                yield return CreateHereMapAuthorizationHandler();
                if (UseRequestCompression)
                    yield return new RequestCompressionHandler(new GZipCompressor());
                if (UseResponseDecompression) 
                    yield return new ResponseDecompressionHandler();
                yield return new RetryHandler();
            }
        }   

        /// <summary>
        /// The lambda that builds the handler chain and base address runs only when GetOrRegister
        /// invokes it for this Name.
        /// </summary>
        ApiClientDataProvider ApiClient => ApiClientManager.Instance.GetOrRegister(Name, (apiClient) => apiClient.Initialize(HttpClientFactory.Create(PipeChain.ToArray()).WithBaseAddress(HereMapSettings.Instance.RouteUri.BaseUri), new JsonMediaTypeFormatter().WithSettings(m_SerializerSettings)), MaxConcurrentRequests);

        public static RouteProvider Instance => GetInstance(UseDefault);

        /// <summary>
        /// RouteProvider instance selector
        /// </summary>
        /// <param name="name">Used to distinguish instances with the same setup, default value is: { "DEF" }</param>
        /// <param name="maxConcurrentRequests">Maximum concorrent requests for this instance, default value is: { 5 }</param>
        /// <returns></returns>
        public static RouteProvider GetInstance(string name = UseDefault, int? maxConcurrentRequests = null)
        {
            // Double-checked: the lock-free read serves existing names, and the second read inside
            // the lock stops two threads from creating two providers for one new name.
            // maxConcurrentRequests counts only in the call that creates the instance.
            if (m_Instances.TryGetValue(name, out var found)) return found;
            lock (m_InstanceLocker)
            {
                if (m_Instances.TryGetValue(name, out found)) return found;
                return m_Instances[name] = new RouteProvider(name, maxConcurrentRequests);
            }
        }

        protected HereRouteResponse ConvertToHereRouteResponse(RouteCalculation.IRouteRequest request, string routeResponse)
        {
            // Empty body, or a body that parses to null, gives Unknown. A reply with missing or
            // empty routes, such as {"routes":[]}, gives NotFound, any route gives OK, and a parse
            // failure gives Error with the exception kept.
            if (string.IsNullOrEmpty(routeResponse)) 
                return new HereRouteResponse { Request = request, StatusCode = MapStatusCode.Unknown }; 
            try
            {
                var objResponse = JsonConvert.DeserializeObject<CalculateRouteResponseType>(routeResponse, m_SerializerSettings);
                if (objResponse == null) 
                    return new HereRouteResponse { Request = request, StatusCode = MapStatusCode.Unknown }; 
                var result = new HereRouteResponse { Request = request, Response = objResponse };
                result.StatusCode = result.Response.Routes == null || result.Response.Routes.Count == 0 ? MapStatusCode.NotFound : MapStatusCode.OK;
                return result;
            }
            catch (Exception ex)
            {
                return new HereRouteResponse {Request = request, StatusCode = MapStatusCode.Error, InnerException = ex};
            }
        }

        public async Task<HereRouteResponse> GetRouteAsync(RouteCalculation.IRouteRequest request, CancellationToken token = default)
        {
            try
            {
                // Requests implementing IHereMapPostRequest are posted with GetObjectData as the
                // body; all others use GET on the same URL.
                var response = request is IHereMapPostRequest pr ? await ApiClient.PostAsync(request.GetUrl(), pr.GetObjectData(), token).ConfigureAwait(false) : await ApiClient.GetAsync(request.GetUrl(), token).ConfigureAwait(false);
                // Only 200 is parsed as a route; any other status, for example 404, goes to
                // PopulateResponseAsync to fill the result.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var routeResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ConvertToHereRouteResponse(request, routeResponse); 
                }
                else
                {
                    var badResult = new HereRouteResponse {Request = request};
                    await PopulateResponseAsync(badResult, response, token).ConfigureAwait(false);
                    return badResult;
                }
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException also catches its subclass TaskCanceledException.
                // Cancellation and WebException both return null, so callers must handle a null
                // response.
                return null;
            }
            catch (WebException w)
            {
                NotifyWebException(request, w);
                return null;
            }
            catch (Exception ex)
            {
                return new HereRouteResponse {Request = request, StatusCode = MapStatusCode.Error, InnerException = ex};
            }
        }

        public MapRouteInfo ExtractRouteSummary(HereRouteResponse response, int shapeIndex = 0)
        {
            if (response?.Response == null) return null;
            // An index at or past the route count gives null. StatusCode is not checked here,
            // unlike in ExtractRouteLegInfos.
            var route = response.Response.Routes != null && response.Response.Routes.Count > shapeIndex ? response.Response.Routes[shapeIndex] : null; 
            var summary = route?.Summary;
            // Times are divided by 60 and rounded to one decimal: TravelTime 2160 gives 36.0 and
            // TrafficTime 260 gives 4.3.
            return summary != null ? new MapRouteInfo(summary.Distance, Math.Round(summary.TravelTime / 60, 1)) {TrafficTime = Math.Round(summary.TrafficTime / 60, 1), Text = summary.Text, IsRealDistancesUsed = true} : null;
        }

        public IEnumerable<MapRouteInfo> ExtractRouteLegInfos(HereRouteResponse response, int shapeIndex = 0)
        {
            var route = response == null || response.StatusCode != MapStatusCode.OK || response.Response.Routes == null || response.Response.Routes.Count <= shapeIndex ? null : response.Response.Routes[shapeIndex]; 
            // The Select is deferred, so sections are read only when the caller enumerates, giving
            // one MapRouteInfo per section.
            return route?.sections?.Select(legInfo => new MapRouteInfo(legInfo.Summary.length, Math.Round(legInfo.Summary.duration / 60.0, 1)) {IsRealDistancesUsed = true});
        }

        public HereRouteResponse GetRoute(RouteCalculation.IRouteRequest request, CancellationToken token = default)
        {
            try
            {
                // Task.Run starts the async call on a pool thread, so blocking on GetResult does
                // not wait on work queued to the caller's synchronization context. A null from
                // GetRouteAsync passes straight through.
                var task = Task.Run(async () => await GetRouteAsync(request, token).ConfigureAwait(false));
                return task.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return new HereRouteResponse { Request = request, InnerException = ex, StatusCode = MapStatusCode.Error}; 
            }
        }

        public void GetRoute(RouteCalculation.IRouteRequest request, Action<HereRouteResponse, Exception> processResult, CancellationToken token = default)
        {
            var job = GetRoute(request, token);
            // Blocks until done. Only OK counts as success; a null job, NotFound, Unknown, or a
            // failure without an exception all reach the callback as a NotFoundException.
            if (job != null && job.StatusCode == MapStatusCode.OK)
            {
                processResult?.Invoke(job, null);
                return; 
            }
            if (job?.InnerException != null) processResult?.Invoke(null, job.InnerException);
            else processResult?.Invoke(null, new NotFoundException("Could not find a route"));
        }

        public void CalculateRouteNonBlocking(RouteCalculation.IRouteRequest request, Action<HereRouteResponse, Exception> processResult, CancellationToken token = default)
        {
            // Returns at once. The task and the synchronization context current at call time go to
            // SafeFireAndForget, which decides how processResult is called.
            GetRouteAsync(request, token).SafeFireAndForget(processResult, SynchronizationContext.Current);
        }
    }
}
