/*
 * Computes route distance and travel-time matrices over HTTP, and also offers a straight-line
 * estimate that needs no network. GetInstance keeps one provider per name. The ApiClient property
 * asks ApiClientManager for a client registered under the provider's Name, passing a callback that
 * builds the HTTP pipeline from PipeChain and the JSON formatter from
 * MatrixJsonSerializerSettings. CalculateMatrixAsync sends a GET or POST and hands a 200 body to
 * ConvertToHereMatrixCalculationResponse, which unpacks flat arrays into one entry per
 * start/destination pair. The blocking and callback overloads all run through
 * CalculateMatrixAsync.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.Pipelines;
using RaldaNo.HereMap.DataProvider.RouteCalculation;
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
    public class MatrixProvider : BaseProvider
    {
        #region Static and Singleton

        /// <summary>
        /// Cache of providers keyed by the raw name given to GetInstance, not by the prefixed Name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MatrixProvider> m_Instances = new ConcurrentDictionary<string, MatrixProvider>();

        /// <summary>
        /// Shared by the outgoing JSON formatter and by response deserialization, so both sides use
        /// camelCase property names.
        /// </summary>
        public static JsonSerializerSettings MatrixJsonSerializerSettings { get; } = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        static MatrixProvider()
        {
            // Added in the static constructor so that enums are written as camelCase strings
            // before any instance reads these settings.
            MatrixJsonSerializerSettings.Converters.Add(new StringEnumConverter(new CamelCaseNamingStrategy()));
        }

        public static string URLTemplate { get; set; } = "https://matrix.route.api.here.com/routing/7.2/calculatematrix.json";

        /// <summary>
        /// This flag and UseRequestCompression are read each time PipeChain is enumerated, which
        /// happens inside the client registration callback.
        /// </summary>
        public static bool UseResponseDecompression { get; set; } = true;

        public static bool UseRequestCompression { get; set; } = false;

        #endregion

        public override Guid Id { get; } = new Guid("A7EAC1AE-28DA-43B7-859B-E467E9DEA4D6");

        /// <summary>
        /// System.Net.Http.HttpClientFactory.Create treats the first handler as outermost. Logging
        /// therefore wraps everything, and RetryHandler sits next to the network. A fresh set of
        /// handler objects is created on each enumeration.
        /// </summary>
        private IEnumerable<DelegatingHandler> PipeChain
        {
            get
            {
                // logging handler should be first
                yield return new LoggingHandler();
                // Here handler
                yield return new HereMapErrorProcessingHandler("Could not recalculate Matrix. Unhandled exception");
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

        /// <summary>
        /// Default limit passed to ApiClientManager; the constructor replaces it when GetInstance
        /// supplies a value.
        /// </summary>
        private readonly int MaxConcurrentRequests = 10;

        private static readonly object m_InstanceLocker = new object();

        private ApiClientDataProvider ApiClient
        {
            get
            {
                // The client is keyed by Name ("HereMapMatrixProvider.{name}"), so it stays
                // separate from other provider types that share the same short name.
                return ApiClientManager.Instance.GetOrRegister(Name, apiClient =>
                {
                    apiClient.Initialize(
                        HttpClientFactory.Create(PipeChain.ToArray()).WithBaseAddress(HereMapSettings.Instance.MatrixUri.BaseUri),
                        new JsonMediaTypeFormatter().WithSettings(MatrixJsonSerializerSettings),
                        null);
                }, MaxConcurrentRequests);
            }
        }

        /// <summary>
        /// Uses BaseProvider's UseDefault name and leaves the concurrency limit at the default of
        /// 10.
        /// </summary>
        public static MatrixProvider Instance => GetInstance(UseDefault);

        /// <summary>
        /// Uses double-checked locking: a lock-free lookup first, then a second lookup under the
        /// lock so concurrent callers cannot create two providers for one name.
        /// maxConcurrentRequests only matters on the call that creates the instance; later calls
        /// get the existing provider whatever value they pass.
        /// </summary>
        public static MatrixProvider GetInstance(string name = UseDefault, int? maxConcurrentRequests = null)
        {
            if (m_Instances.TryGetValue(name, out var found)) return found;

            lock (m_InstanceLocker)
            {
                if (m_Instances.TryGetValue(name, out found)) return found;
                return m_Instances[name] = new MatrixProvider(name, maxConcurrentRequests);
            }
        }

        /// <summary>
        /// The constructor is private, so every instance goes through GetInstance and its cache.
        /// </summary>
        private MatrixProvider(string name, int? maxConcurrentRequests = null)
        {
            Name = $"HereMapMatrixProvider.{name}";
            if (maxConcurrentRequests.HasValue)
                MaxConcurrentRequests = maxConcurrentRequests.Value;
        }

        public override string Name { get; }

        /// <summary>
        /// An empty body or a body that deserializes to null gives NotProcessed. A body without a
        /// matrix gives BadMatrixCalculationResponse with an empty entry list. Any exception gives
        /// NoExtractInResponse with the exception attached, including bad JSON, arrays shorter than
        /// starts × destinations, or a request that is not a BaseMatrixRequest, which leaves req
        /// null.
        /// </summary>
        protected MatrixCalculation.HereMatrixCalculationResponse ConvertToHereMatrixCalculationResponse(MatrixCalculation.IMatrixRequest request, string matrixResponse)
        {
            if (string.IsNullOrEmpty(matrixResponse))
                return new MatrixCalculation.HereMatrixCalculationResponse
                {
                    Request = request,
                    StatusCode = MapStatusCode.NotProcessed
                };

            try
            {
                var data = JsonConvert.DeserializeObject<MatrixCalculation.MatrixResponseV8>(matrixResponse, MatrixJsonSerializerSettings);

                if (data == null)
                    return new MatrixCalculation.HereMatrixCalculationResponse
                    {
                        Request = request,
                        StatusCode = MapStatusCode.NotProcessed
                    };

                MatrixCalculation.HereMatrixCalculationResponse result = new MatrixCalculation.HereMatrixCalculationResponse
                {
                    Request = request
                };

                // The status is set before the entry list is created, so the early return below
                // still carries an empty, non-null MatrixEntry list.
                result.StatusCode = data.matrix == null
                    ? MapStatusCode.BadMatrixCalculationResponse
                    : MapStatusCode.OK;
                result.Response = new MatrixCalculation.CalculateMatrixResponseType
                {
                    MatrixEntry = new List<MatrixCalculation.RouteMatrixEntryType>()
                };

                if (data.matrix == null)
                    return result;

                var req = request as MatrixCalculation.BaseMatrixRequest;
                var numDestinations = req.Destinations.Count;

                // Produces entries in row-major order, one row per start point, giving
                // StartPoints.Count × Destinations.Count entries in all.
                for (var startIndex = 0; startIndex < req.StartPoints.Count; startIndex++)
                {
                    for (var destinationIndex = 0; destinationIndex < req.Destinations.Count; destinationIndex++)
                    {
                        // The flat arrays are row-major by start. With 3 destinations, start 1 and
                        // destination 2 read index 3*1+2 = 5.
                        var dist = data.matrix.distances[numDestinations * startIndex + destinationIndex];
                        var time = data.matrix.travelTimes[numDestinations * startIndex + destinationIndex];
                        var err = ErrorCode.Success;
                        // errorCodes is optional; when it is absent, every cell is reported as
                        // Success.
                        if (data.matrix.errorCodes != null)
                        {
                            err = (ErrorCode)data.matrix.errorCodes[numDestinations * startIndex + destinationIndex];
                        }

                        // TrafficTime is fixed at 80% of the travel time, so a travel time of 1000
                        // gives a TrafficTime of 800.
                        result.Response.MatrixEntry.Add(new MatrixCalculation.RouteMatrixEntryType
                        {
                            StartIndex = startIndex,
                            DestinationIndex = destinationIndex,
                            Summary = new RouteSummary
                            {
                                ErrorCode = err,
                                Distance = dist,
                                TrafficTime = time * 0.8,
                                TravelTime = time
                            }
                        });
                    }

                }
                return result;
            }
            catch (Exception exc)
            {
                return new MatrixCalculation.HereMatrixCalculationResponse
                {
                    Request = request,
                    StatusCode = MapStatusCode.NoExtractInResponse,
                    InnerException = exc
                };
            }
        }

        /// <summary>
        /// Chooses POST when the request implements IMatrixPostRequest and GET otherwise. A non-200
        /// reply is turned into a response by PopulateResponseAsync. Cancellation returns null, and
        /// so does a WebException after NotifyWebException. Any other exception becomes
        /// NoExtractInResponse, so callers must handle a null result.
        /// </summary>
        public async Task<MatrixCalculation.HereMatrixCalculationResponse> CalculateMatrixAsync(MatrixCalculation.IMatrixRequest request, CancellationToken token = default)
        {
            // REST Service just ignores this option
            ContentEncoding = "";

            try
            {
                var response = request is MatrixCalculation.IMatrixPostRequest post ?
                    await ApiClient.PostAsync(request.GetUrl(), post.GetData(), token).ConfigureAwait(false) :
                    await ApiClient.GetAsync(request.GetUrl(), token).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return ConvertToHereMatrixCalculationResponse(
                        request,
                        await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }

                // response is not success. delegate to the populate method
                var badResult = new MatrixCalculation.HereMatrixCalculationResponse { Request = request };

                await PopulateResponseAsync(badResult, response, token).ConfigureAwait(false);

                return badResult;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (WebException webex)
            {
                NotifyWebException(request, webex);
                return null;
            }
            catch (Exception exc)
            {
                return new MatrixCalculation.HereMatrixCalculationResponse
                {
                    Request = request,
                    StatusCode = MapStatusCode.NoExtractInResponse,
                    InnerException = exc
                };
            }
        }

        public MatrixCalculation.HereMatrixCalculationResponse CalculateMatrix(MatrixCalculation.IMatrixRequest request, CancellationToken token = default)
        {
            // Runs the async call on the thread pool and blocks on it, so the awaited work does
            // not need the caller's SynchronizationContext while the caller waits. A null result
            // from cancellation or a WebException passes straight through.
            return Task.Run(async () => await CalculateMatrixAsync(request, token).ConfigureAwait(false)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Exceptions thrown by the blocking call go to the callback as its second argument. A null
        /// result can still arrive with a null exception. The callback is invoked outside the try,
        /// so anything it throws reaches the caller.
        /// </summary>
        public void CalculateMatrix(MatrixCalculation.IMatrixRequest request, Action<MatrixCalculation.HereMatrixCalculationResponse, Exception> processResult, CancellationToken token = default)
        {
            MatrixCalculation.HereMatrixCalculationResponse result;
            try
            {
                result = CalculateMatrix(request, token);
            }
            catch (Exception ex)
            {
                processResult(null, ex);
                return;
            }
            processResult(result, null);
        }

        public void CalculateMatrixNonBlocking(MatrixCalculation.IMatrixRequest request, Action<MatrixCalculation.HereMatrixCalculationResponse, Exception> processResult, CancellationToken token = default)
        {
            // Returns at once. The task, the callback and the caller's SynchronizationContext go
            // to SafeFireAndForget; the context is null when the caller has none.
            CalculateMatrixAsync(request, token).SafeFireAndForget(processResult, SynchronizationContext.Current);
        }

        /// <summary>
        /// Builds the matrix on the thread pool from direct distances only, with no HTTP call.
        /// Entries follow the same row-major start/destination order as the service path.
        /// </summary>
        public void CalculateMatrixCrowflyNonBlocking(MatrixCalculation.BaseMatrixRequest request, Action<MatrixCalculation.HereMatrixCalculationResponse, Exception> processResult)
        {
            Task.Run(() =>
            {
                MatrixCalculation.HereMatrixCalculationResponse ret =
                new MatrixCalculation.HereMatrixCalculationResponse()
                {
                    Response = new MatrixCalculation.CalculateMatrixResponseType
                    {
                        MatrixEntry = new List<MatrixCalculation.RouteMatrixEntryType>()
                    }
                };

                for (var startIndex = 0; startIndex < request.StartPoints.Count; startIndex++)
                {
                    for (var destinationIndex = 0; destinationIndex < request.Destinations.Count; destinationIndex++)
                    {
                        var distance = RaldaNo.TDMapCore.Tools.MapTools.GetDirectDistance(
                            request.StartPoints[startIndex],
                            request.Destinations[destinationIndex],
                            RaldaNo.TDMapCore.MapDistanceUnitsEnum.Meters);

                        // Straight-line estimate at a fixed 45 km/h, in seconds: 15000 m / 1000 / 45 * 3600
                        // = 1200.
                        var travelTime = distance / 1000.0 / 45.0 * 60.0 * 60.0;

                        // As in the service path, TrafficTime is 80% of the estimate: 1200 s
                        // becomes 960 s.
                        ret.Response.MatrixEntry.Add(new MatrixCalculation.RouteMatrixEntryType
                        {
                            StartIndex = startIndex,
                            DestinationIndex = destinationIndex,
                            Summary = new RouteSummary
                            {
                                Distance = distance,
                                TrafficTime = travelTime * 0.8,
                                TravelTime = travelTime
                            }
                        });
                    }
                }
                return ret;
            }).SafeFireAndForget(processResult, SynchronizationContext.Current);
        }


    }
}
