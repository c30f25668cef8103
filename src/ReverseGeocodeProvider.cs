/*
 * Reverse geocodes requests over HTTP through named, cached provider instances, each using an
 * ApiClientManager client built from its own handler pipeline. ResolveAsync sends a GET or POST
 * and lets the request convert a 200 body itself; failures become status-bearing responses or
 * null. Resolve turns every unsuccessful outcome into an exception, and ResolveAddress turns
 * exceptions into an empty address list plus an optional callback. KillInstance drops a name from
 * the cache so that the next GetInstance call builds a new provider.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.GeoCoder;
using RaldaNo.HereMap.DataProvider.Pipelines;
using RaldaNo.WebApiDataProviderClient;
using RaldaNo.WebApiDataProviderClient.Pipelines;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;

using DelegatingHandler = System.Net.Http.DelegatingHandler;

namespace RaldaNo.HereMap.DataProvider
{
    public class ReverseGeocodeProvider : BaseProvider
    {
        #region Static and Singleton

        /// <summary>
        /// Default for ResolveAddress's maxResults.
        /// </summary>
        public const int DefaultMaxResults = 20;

        public static string ReverseGeocodeURLTemplate { get; set; } = "https://reverse.geocoder.api.here.com/6.2/reversegeocode.json?gen=9";

        public static string MultiReverseGeocodeURLTemplate { get; set; } = "https://reverse.geocoder.api.here.com/6.2/multi-reversegeocode.json";

        public static bool UseResponseDecompression { get; set; } = true;

        public static bool UseRequestCompression { get; set; } = false;

        #endregion

        public override Guid Id { get; } = new Guid("8CE26189-B664-4372-BF55-A80BBCD6EA4C");

        /// <summary>
        /// The constructor always overwrites this initializer, so Name is always the prefixed
        /// "HereMapReverseGeocoderProvider.{name}" form.
        /// </summary>
        public override string Name { get; } = "HereMapReverseGeocoderProvider";

        /// <summary>
        /// Same handler order as the matrix pipeline, differing only in the error message given to
        /// the Here error handler.
        /// </summary>
        private IEnumerable<DelegatingHandler> PipeChain
        {
            get
            {
                // logging handler should be first
                yield return new LoggingHandler();
                // Here handler
                yield return new HereMapErrorProcessingHandler("Could not Reverse Geocode the Address. Unhandled exception");
                // Authorization handler
                yield return CreateHereMapAuthorizationHandler();
                if (UseRequestCompression)
                    // request compression handler (before the length is calculated)
                    yield return new RequestCompressionHandler(new GZipCompressor(CompressionLevel.Optimal));
                if (UseResponseDecompression)
                    // response decompression handler
                    yield return new ResponseDecompressionHandler();
                // retry handler
                yield return new RetryHandler();
            }
        }

        private readonly int MaxConcurrentRequests = 50;

        private static readonly object m_InstanceLocker = new object();

        /// <summary>
        /// Unlike the matrix provider, the formatter here keeps its default serializer settings
        /// rather than the camelCase ones.
        /// </summary>
        private ApiClientDataProvider ApiClient
        {
            get
            {
                return ApiClientManager.Instance.GetOrRegister(this.Name, apiClient =>
                {
                    apiClient.Initialize(
                        HttpClientFactory.Create(PipeChain.ToArray()).WithBaseAddress(HereMapSettings.Instance.ReverseGeocodeUri.BaseUri),
                        new JsonMediaTypeFormatter(),
                        null);
                }, MaxConcurrentRequests);
            }
        }

        private static readonly ConcurrentDictionary<string, ReverseGeocodeProvider> m_Instances = new ConcurrentDictionary<string, ReverseGeocodeProvider>();

        /// <summary>
        /// The constructor is public, so direct construction bypasses the cache. Such an instance
        /// still uses the same ApiClientManager key as a cached provider with the same name.
        /// </summary>
        public ReverseGeocodeProvider(string name, int? maxConcurrentRequests = null)
        {
            Name = $"HereMapReverseGeocoderProvider.{name}";
            if (maxConcurrentRequests != null)
                MaxConcurrentRequests = maxConcurrentRequests.Value;
        }

        /// <summary>
        /// Passes 50 explicitly, which matches both the parameter default and the field default.
        /// </summary>
        public static ReverseGeocodeProvider Instance => GetInstance(UseDefault, 50);

        /// <summary>
        /// Double-checked lookup: a lock-free TryGetValue, then a recheck under the lock so each
        /// name is created once. maxConcurrentRequests only takes effect when the instance is
        /// created.
        /// </summary>
        public static ReverseGeocodeProvider GetInstance(
            string name = UseDefault,
            int maxConcurrentRequests = 50)
        {
            if (m_Instances.TryGetValue(name, out var found)) return found;

            lock (m_InstanceLocker)
            {
                if (m_Instances.TryGetValue(name, out found)) return found;
                return m_Instances[name] = new ReverseGeocodeProvider(name, maxConcurrentRequests);
            }
        }

        /// <summary>
        /// Null or whitespace names are ignored. Removing a name only affects later GetInstance
        /// calls; any caller already holding the old instance keeps using it.
        /// </summary>
        public static void KillInstance(string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                // The concurrent dictionary allows this removal without the instance lock.
                m_Instances.TryRemove(name, out _);
            }
        }

        /// <summary>
        /// A 200 body is converted by the request's own ConvertToReverseGeocodeResponse. Unlike the
        /// matrix provider, cancellation returns a NotProcessed response rather than null. A
        /// WebException is reported through NotifyWebException and returns null, and any other
        /// exception becomes NoExtractInResponse.
        /// </summary>
        public async Task<IReverseGeocodeResponse> ResolveAsync(IReverseGeocodeRequest request, CancellationToken token = default)
        {
            // REST Service just ignores this option
            ContentEncoding = "";
            try
            {
                var response = request is IReverseGeocodePostRequest post
                ? await ApiClient.PostAsync(
                request.GetUrl(),
                post.GetData(),
                token).ConfigureAwait(false)
                : await ApiClient.GetAsync(
                request.GetUrl(),
                token).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return request.ConvertToReverseGeocodeResponse(
                        request,
                        await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }

                // response is not success. delegate to the populate method
                var badResult = new HereReverseGeocodeResponse
                { Request = request };

                await PopulateResponseAsync(badResult, response, token).ConfigureAwait(false);

                return badResult;
            }
            catch (OperationCanceledException)
            {
                return new HereReverseGeocodeResponse
                {
                    Request = request,
                    StatusCode = MapStatusCode.NotProcessed
                };
            }
            catch (WebException webex)
            {
                NotifyWebException(request, webex);
                return null;
            }
            catch (Exception exc)
            {
                return new HereReverseGeocodeResponse
                {
                    Request = request,
                    StatusCode = MapStatusCode.NoExtractInResponse,
                    InnerException = exc
                };
            }
        }

        public IReverseGeocodeResponse Resolve(IReverseGeocodeRequest request, CancellationToken token = default)
        {
            // Blocks on the async call from the thread pool. Every failure becomes an exception,
            // so a value returned from here is never null and always has status OK and HasResponse
            // set.
            var ret = Task.Run(async () => await ResolveAsync(request, token).ConfigureAwait(false)).GetAwaiter().GetResult();
            if (ret == null)
            {
                throw new Exception("Resolving unsuccessful. Resut is null. Please contact developers");
            }
            if (ret.StatusCode != MapStatusCode.OK || !ret.HasResponse)
            {
                // When a conversion or transport exception was captured, it is rethrown as is;
                // otherwise a generic exception is thrown. Cancellation ends up here as a
                // NotProcessed status.
                if (ret.InnerException != null)
                    throw ret.InnerException;

                throw new Exception("Resolving unsuccessful. Please check settings");
            }
            return ret;
        }

        /// <summary>
        /// Because the blocking Resolve never returns null, the callback receives either a non-null
        /// result or a non-null exception. Exceptions thrown by the callback itself reach the
        /// caller.
        /// </summary>
        public void Resolve(IReverseGeocodeRequest request, Action<IReverseGeocodeResponse, Exception> processResult, CancellationToken token = default)
        {
            IReverseGeocodeResponse result;
            try
            {
                result = Resolve(request, token);
            }
            catch (Exception ex)
            {
                processResult(null, ex);
                return;
            }
            processResult(result, null);
        }

        public void ResolveNonBlocking(IReverseGeocodeRequest request, Action<IReverseGeocodeResponse, Exception> processResult, CancellationToken token = default)
        {
            // Unlike Resolve, this path does not turn failures into exceptions. The callback can
            // receive null or a non-OK response.
            ResolveAsync(request, token).SafeFireAndForget(processResult, SynchronizationContext.Current);
        }

        /// <summary>
        /// Reverse geocodes the request into address matches.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="processException">Way to process the exception</param>
        /// <param name="minRank">Match rank to be returned (0 is low, 100 is high)</param>
        /// <param name="token">Cancellation token</param>
        /// <returns></returns>
        public List<TDMapCore.MapAddressMatch> ResolveAddress(
            IReverseGeocodeRequest request,
            int minRank = 95,
            int maxResults = DefaultMaxResults,
            bool useNavigationPosition = true,
            Action<Exception> processException = null,
            CancellationToken token = default)
        {
            // Any failure, including cancellation, is reported only through processException, and
            // the method then returns an empty list. An empty list therefore means either no
            // matches or a failure. The match list is filtered and capped by GetAddressList using
            // minRank and maxResults.
            try
            {
                var result = Resolve(request, token);
                return result == null ? new List<TDMapCore.MapAddressMatch>() : result.GetAddressList(useNavigationPosition, maxResults, minRank);
            }
            catch (Exception ex)
            {
                processException?.Invoke(ex);
                return new List<TDMapCore.MapAddressMatch>();
            }
        }
    }
}
