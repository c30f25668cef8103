#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.GeoCoder;
using RaldaNo.HereMap.DataProvider.Pipelines;
using RaldaNo.TDMapCore;
using RaldaNo.WebApiDataProviderClient;
using RaldaNo.WebApiDataProviderClient.Pipelines;

#endregion

namespace RaldaNo.HereMap.DataProvider
{
  /// <summary>
  ///   GeocodeProvider instance
  /// </summary>
  public class GeocodeProvider : BaseProvider
  {
    /// <summary>
    ///   Default value for Max-Results (20)
    /// </summary>
    public const int DefaultMaxResults = 20;

    /// <summary>
    ///   A value indicating whether to use compression to pass the data.
    /// </summary>
    public static bool UseRequestCompression { get; set; }

    /// <summary>
    ///   Flag whether to show search panel.
    /// </summary>
    public bool ShowSearchPanel { get; set; } = true;

    /// <summary>
    ///   Id
    /// </summary>
    public override Guid Id { get; } = new Guid("3C5A4638-026B-4A7A-B37D-354376CF8DB0");

    /// <summary>
    ///   The maximum concurrent requests
    /// </summary>
    private readonly int MaxConcurrentRequests = 10;

    /// <summary>
    ///   Name of the Api Client as handled by WebApiDataProviderClient
    /// </summary>
    public override string Name { get; } = "HereMapGeocodeProvider";

    /// <summary>
    ///   A value indicating whether response can be decompressed.
    /// </summary>
    public static bool UseResponseDecompression { get; set; } = true;

    /// <summary>
    ///   Initializes a new instance of the <see cref="GeocodeProvider" /> class.
    /// </summary>
    /// <param name="name">Unique name to access the data instance</param>
    /// <param name="maxConcurrentRequests">Maximum concurrent requests initialized for the instance</param>
    public GeocodeProvider(string name, int? maxConcurrentRequests = null)
    {
      // The client is registered under this prefixed name, so two providers built with the same
      // name share one registered client and its settings.
      Name = $"HereMapGeocodeProvider.{name}";
      // Without a value the field keeps its initializer of 10, not the 50 that GetInstance passes
      // by default.
      if (maxConcurrentRequests != null) MaxConcurrentRequests = maxConcurrentRequests.Value;
    }

    private IEnumerable<DelegatingHandler> PipeChain
    {
      get
      {
        // Handlers are chained in the order yielded, so logging sees the request first and the
        // response last, and retries happen innermost, below authorization and compression.
        yield return new LoggingHandler();
        yield return new HereMapErrorProcessingHandler("Could not Geocode the Address. Unhandled exception");
        yield return CreateHereMapAuthorizationHandler();
        // These two switches are static and read only when the client is first registered;
        // changing them later does not affect a client already built under this name.
        if (UseRequestCompression) yield return new RequestCompressionHandler(new GZipCompressor());
        if (UseResponseDecompression) yield return new ResponseDecompressionHandler();
        yield return new RetryHandler();
      }
    }

    private ApiClientDataProvider ApiClient
    {
      get
      {
        // The setup lambda runs only when no client is registered under Name yet, so the base
        // address is taken from the settings at that moment; Init must have set GeocodeUri before
        // the first request.
        return ApiClientManager.Instance.GetOrRegister(
          Name,
          apiClient =>
          {
            apiClient.Initialize(HttpClientFactory.Create(PipeChain.ToArray()).WithBaseAddress(
                                     HereMapSettings.Instance.GeocodeUri.BaseUri),
                                 new JsonMediaTypeFormatter());
          },
          MaxConcurrentRequests);
      }
    }

    #region Non static Instance handling

    private static readonly object m_InstanceLocker = new object();
    private static readonly ConcurrentDictionary<string, GeocodeProvider> m_Instances = new ConcurrentDictionary<string, GeocodeProvider>();

    /// <summary>
    ///   Default instance of GeocodeProvider usign 50 Max concurrent requests
    /// </summary>
    public static GeocodeProvider Instance => GetInstance();

    /// <summary>
    ///   Retrieve an instance identified by the indicated name
    /// </summary>
    /// <param name="name">Unique name to access the data instance</param>
    /// <param name="maxConcurrentRequests">Maximum concurrent requests initialized for the instance</param>
    /// <returns></returns>
    public static GeocodeProvider GetInstance(string name = UseDefault, int maxConcurrentRequests = 50)
    {
      // First, try without locking for speed
      if (m_Instances.TryGetValue(name, out var found)) return found;

      // The second check inside the lock keeps two threads that both missed the unlocked check
      // from creating and storing separate instances for the same name.
      lock (m_InstanceLocker)
      {
        // Retest, with locking
        if (m_Instances.TryGetValue(name, out found)) return found;

        // maxConcurrentRequests matters only for the call that creates the instance; later calls
        // with the same name get the existing one with its original limit.
        var ret = new GeocodeProvider(name, maxConcurrentRequests);
        m_Instances[name] = ret;
        return ret;
      }
    }

    /// <summary>
    ///   Removes an instance identified by the indicated name
    /// </summary>
    /// <param name="name">Unique name to access the data instance</param>
    public static void KillInstance(string name)
    {
      // Null or blank names are ignored; the concurrent dictionary needs no m_InstanceLocker lock here.
      if (string.IsNullOrWhiteSpace(name)) return;

      m_Instances.TryRemove(name, out _);
    }

    #endregion

    /// <summary>
    ///   Pprocesses the geocode request
    /// </summary>
    /// <param name="request">Geocode request</param>
    /// <param name="token">The cancellation token</param>
    /// <returns></returns>
    public async Task<IGeocodeResponse> ResolveAsync(IGeocodeRequest request, CancellationToken token = default)
    {
      // Reset before each request so a value left by an earlier call does not carry over into this
      // response.
      ContentEncoding = "";

      try
      {
        HttpResponseMessage response;
        // Requests that carry a body are posted; all others use GET with only the URL.
        if (request is IGeocodePostRequest geocodePostRequest)
          response = await ApiClient.PostAsync(request.GetUrl(), geocodePostRequest.GetData(), token)
            .ConfigureAwait(false);
        else
          response = await ApiClient.GetAsync(request.GetUrl(), token).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.OK)
        {
          // The request converts its own success payload, so the response type depends on the
          // request type.
          return request.ConvertToGeocodeResponse(request, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        // Any non-OK status still returns a response object; PopulateResponseAsync fills the
        // status and error details instead of throwing.
        var badResult = new HereGeocodeResponse {Request = request};
        await PopulateResponseAsync(badResult, response, token).ConfigureAwait(false);
        return badResult;
      }
      catch (OperationCanceledException)
      {
        // Cancellation is reported as a status code, so ResolveAsync does not throw for a
        // cancelled token.
        return new HereGeocodeResponse {Request = request, StatusCode = MapStatusCode.SysOperationCanceledException};
      }
      catch (WebException we)
      {
        NotifyWebException(request, we);
        return new HereGeocodeResponse {Request = request, StatusCode = MapStatusCode.SysWebException, InnerException = we};
      }
      catch (Exception exc)
      {
        return new HereGeocodeResponse {Request = request, StatusCode = MapStatusCode.App, InnerException = exc};
      }
    }

    /// <summary>
    ///   Synchronous version of Resolve
    /// </summary>
    /// <param name="request">Geocode request</param>
    /// <param name="token">The cancellation token</param>
    /// <returns></returns>
    public IGeocodeResponse Resolve(IGeocodeRequest request, CancellationToken token = default)
    {
      // Task.Run runs the async call on the thread pool, so blocking on the result does not wait
      // on a captured synchronization context.
      var ret = Task.Run(
          async () => { return await ResolveAsync(request, token).ConfigureAwait(false); })
        .GetAwaiter()
        .GetResult();

      // The synchronous form turns every unsuccessful result into an exception, rethrowing the
      // captured one where present; callers get either a usable response or a throw.
      if (ret.StatusCode != MapStatusCode.OK || !ret.HasResponse)
        throw ret.InnerException ?? new Exception("Resolving unsuccessful. Please check settings");
      return ret;
    }

    /// <summary>
    ///   Synchronous version of Resolve while sending the result on completion to the indicated Callback.
    /// </summary>
    /// <param name="request">Geocode request</param>
    /// <param name="processResult">Called on completion</param>
    /// <param name="token">The cancellation token</param>
    /// <returns></returns>
    public void Resolve(IGeocodeRequest request,
                        Action<IGeocodeResponse, Exception> processResult,
                        CancellationToken token = default)
    {
      IGeocodeResponse geocodeResponse = null;
      try
      {
        // The callback receives either a response or an exception, never both, and is invoked
        // once; an exception thrown by the callback itself goes to the caller.
        geocodeResponse = Resolve(request, token);
      }
      catch (Exception anyExc)
      {
        processResult?.Invoke(null, anyExc);
        return;
      }
      processResult?.Invoke(geocodeResponse, null);
    }

    /// <summary>
    ///   Non Blocking version of Resolve while sending the result on completion to the indicated Callback.
    /// </summary>
    /// <param name="request">Geocode request</param>
    /// <param name="processResult">Called on completion</param>
    /// <param name="token">The cancellation token</param>
    /// <returns></returns>
    public void ResolveNonBlocking(IGeocodeRequest request,
                                   Action<IGeocodeResponse, Exception> processResult,
                                   CancellationToken token = default)
    {
      // Returns at once; the result is passed to processResult on the caller's current
      // synchronization context when there is one.
      ResolveAsync(request, token).SafeFireAndForget(processResult, SynchronizationContext.Current, false);
    }

    /// <summary>
    ///   Resolve address
    /// </summary>
    /// <param name="request">Geocode request</param>
    /// <param name="minRank">Minimum rank. Of inconsistencies or errors occur</param>
    /// <param name="maxResults">Maximum results</param>
    /// <param name="useNavigationPosition">Use navigation position instead of display position</param>
    /// <param name="processException">Any error messsage will be passed to this callback</param>
    /// <param name="token">The cancellation token</param>
    /// <returns></returns>
    public List<MapAddressMatch> ResolveAddress(IGeocodeRequest request,
                                                int minRank = 95,
                                                int maxResults = DefaultMaxResults,
                                                bool useNavigationPosition = true,
                                                Action<Exception> processException = null,
                                                CancellationToken token = default)
    {
      try
      {
        var ret = Resolve(request, token);
        // Any failure, including a non-OK status, yields an empty list, with the exception only
        // passed to processException.
        return ret == null
                 ? new List<MapAddressMatch>()
                 : ret.GetAddressList(useNavigationPosition, maxResults, minRank);
      }
      catch (Exception exc)
      {
        processException?.Invoke(exc);
        return new List<MapAddressMatch>();
      }
    }

    /// <summary>
    ///   Resolve location
    /// </summary>
    /// <param name="request">Geocode request</param>
    /// <param name="maxResults">Maximum results</param>
    /// <param name="useNavigationPosition">Use navigation position instead of display position</param>
    /// <param name="processException">Any error messsage will be passed to this callback</param>
    /// <param name="token">The cancellation token</param>
    /// <returns>MapLocation</returns>
    public List<MapLocation> ResolveLocation(IGeocodeRequest request,
                                             int maxResults = DefaultMaxResults,
                                             bool useNavigationPosition = true,
                                             Action<Exception> processException = null,
                                             CancellationToken token = default)
    {
      try
      {
        var ret = Resolve(request, token);
        return ret == null
                 ? new List<MapLocation>()
                 : ret.GetLocationList(useNavigationPosition, maxResults);
      }
      catch (Exception exc)
      {
        processException?.Invoke(exc);
        return new List<MapLocation>();
      }
    }

    /// <summary>
    ///   Resolve location
    /// </summary>
    /// <param name="addressMatch">Addess Match to process Geocode response results</param>
    /// <param name="request">Geocode request</param>
    /// <param name="useNavigationPosition">Use navigation position instead of display position</param>
    /// <param name="processException">Any error messsage will be passed to this callback</param>
    /// <param name="token">The cancellation token</param>
    /// <returns></returns>
    public void Resolve(IAddressMatch addressMatch,
                        IGeocodeRequest request,
                        bool useNavigationPosition = true,
                        Action<Exception> processException = null,
                        CancellationToken token = default)
    {
      if (addressMatch == null)
      {
        processException?.Invoke(new ArgumentNullException(nameof(addressMatch), "Mandatory parameter is null"));
        return;
      }

      if (request == null)
      {
        processException?.Invoke(new ArgumentNullException(nameof(request), "Mandatory parameter is null"));
        return;
      }

      try
      {
        var ret = Resolve(request, token);
        if (ret == null) return;

        // Passes 0 for both maxResults and minRank here, unlike ResolveAddress, which uses 20 and
        // 95 by default.
        foreach (var mapAddress in ret.GetAddressList(useNavigationPosition, 0, 0)) addressMatch.AddResult(mapAddress);
      }
      catch (Exception exc)
      {
        processException?.Invoke(exc);
      }
    }
  }
}
