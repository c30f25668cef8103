/*
 * Fetches map images through an HTTP client registered under this instance's Name, with instances
 * cached per name in a static dictionary. ImageGetAsync first fills in route lines for route
 * images that have none, by asking RouteProvider for a route through the waypoints. It then sends
 * a GET for the request URL. A 200 response is converted from its bytes and merged headers. Any
 * other status becomes an error response, and exceptions are mapped to status codes, except
 * cancellation, which yields null.
 */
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
using RaldaNo.HereMap.DataProvider.Images;
using RaldaNo.HereMap.DataProvider.Pipelines;
using RaldaNo.HereMap.DataProvider.RouteCalculation;
using RaldaNo.WebApiDataProviderClient;
using RaldaNo.WebApiDataProviderClient.Pipelines;

#endregion

namespace RaldaNo.HereMap.DataProvider
{
  /// <summary>
  ///   ImageProvider instance
  /// </summary>
  public class ImageProvider : BaseProvider
  {
    /// <summary>
    ///   Id
    /// </summary>
    public override Guid Id { get; } = new Guid("5D0B7A53-3C2E-4F8B-9A61-2E4C8D1F7B90");

    /// <summary>
    ///   Name of the Api Client as handled by WebApiDataProviderClient
    /// </summary>
    public override string Name { get; } = "HereMapImageProvider";

    /// <summary>
    ///   The maximum concurrent requests
    /// </summary>
    private readonly int MaxConcurrentRequests = 5;

    /// <summary>
    /// The registration callback builds the handler pipeline in the listed order and roots the
    /// client at CenterImageUri.BaseUri, so that URI must be set in HereMapSettings before the
    /// first request or reading BaseUri throws.
    /// </summary>
    private ApiClientDataProvider ApiClient
    {
      get
      {
        return ApiClientManager.Instance.GetOrRegister(
          Name,
          apiClient =>
          {
            apiClient.Initialize(HttpClientFactory.Create(new LoggingHandler(),
                                                          new HereMapErrorProcessingHandler("Unhandled exception in ImageProvider"),
                                                          CreateHereMapAuthorizationHandler(),
                                                          new RequestCompressionHandler(new GZipCompressor()),
                                                          new ResponseDecompressionHandler(),
                                                          new RetryHandler()).WithBaseAddress(
                                     HereMapSettings.Instance.CenterImageUri.BaseUri),
                                 new JsonMediaTypeFormatter());
          },
          MaxConcurrentRequests);
      }
    }

    /// <summary>
    ///   Initializes a new instance of the <see cref="ImageProvider" /> class.
    /// </summary>
    /// <param name="name">Name.</param>
    /// <param name="maxConcurrentRequests">Max concurrent requests.</param>
    public ImageProvider(string name, int? maxConcurrentRequests = null)
    {
      // Each distinct name gives a distinct Name, and so a separate registered API client.
      Name = $"HereMapImageProvider.{name}";
      // Null keeps the default of 5; GetInstance always passes a value, 50 unless told otherwise.
      if (maxConcurrentRequests != null) MaxConcurrentRequests = maxConcurrentRequests.Value;
    }

    #region Non static Instance handling

    /// <summary>
    /// The lock only serialises creation; reads and removals go straight to the concurrent
    /// dictionary.
    /// </summary>
    private static readonly object m_InstanceLocker = new object();
    private static readonly ConcurrentDictionary<string, ImageProvider> m_Instances = new ConcurrentDictionary<string, ImageProvider>();

    /// <summary>
    ///   Default instance of  ImageProvider using 50 Max concurrent requests
    /// </summary>
    public static ImageProvider Instance => GetInstance();

    /// <summary>
    ///   Retrieve an instance identified by the indicated name
    /// </summary>
    /// <param name="name">Unique name to access the data instance</param>
    /// <param name="maxConcurrentRequests">Maximum concurrent requests initialized for the instance</param>
    /// <returns></returns>
    public static ImageProvider GetInstance(string name = UseDefault, int maxConcurrentRequests = 50)
    {
      // First, try without locking for speed
      if (m_Instances.TryGetValue(name, out var found)) return found;

      // The second lookup inside the lock means two threads racing on a new name both get the same
      // instance.
      lock (m_InstanceLocker)
      {
        // Retest, with locking
        if (m_Instances.TryGetValue(name, out found)) return found;

        var ret = new ImageProvider(name, maxConcurrentRequests);
        m_Instances[name] = ret;
        return ret;
      }
    }

    /// <summary>
    ///   Removes an instance identified by the indicated name
    /// </summary>
    /// <param name="name">Unique name to access the data instance</param>
    public static void KillInstance(string name = null)
    {
      // A call with no argument removes every cached instance; a blank but non-null name removes
      // nothing.
      if (name == null)
      {
        m_Instances.Clear();
        return;
      }

      if (string.IsNullOrWhiteSpace(name)) return;

      m_Instances.TryRemove(name, out _);
    }

    #endregion

    /// <summary>
    /// Merges request headers, then response headers, then content headers into one map, keeping
    /// the first value of each. A later source wins on a shared key, so a Content-Type present in
    /// both response and content comes from the content.
    /// </summary>
    private Dictionary<string, string> GetAllHeaders(HttpResponseMessage response,
                                                     HttpRequestMessage request = null)
    {
      var headers = new Dictionary<string, string>();

      if (request?.Headers != null)
        foreach (var item in request.Headers)
          headers[item.Key] = item.Value.FirstOrDefault();

      if (response?.Headers != null)
        foreach (var item in response.Headers)
          headers[item.Key] = item.Value.FirstOrDefault();

      if (response?.Content?.Headers != null)
        foreach (var item in response.Content.Headers)
          headers[item.Key] = item.Value.FirstOrDefault();

      return headers;
    }

    /// <summary>
    ///   Process image request
    /// </summary>
    /// <param name="request">Image request</param>
    /// <param name="token">The cancellation token</param>
    /// <returns></returns>
    public async Task<IImageResponse> ImageGetAsync(IImageRequest request, CancellationToken token = default)
    {
      try
      {
        // Fills the route lines in place on the request, one polyline per section of the first
        // route. A second call with the same request therefore skips routing.
        if (request is RouteImageRequest imageRequest && imageRequest.RouteLines.Count == 0)
        {
          var routeRequest = new SimpleRouteRequest(imageRequest.WayPoints, 1);
          // Any failure here, including a missing route, is caught below and reported with
          // MapStatusCode.App.
          var routeResponse = await RouteProvider.Instance.GetRouteAsync(routeRequest);
          foreach (var section in routeResponse.Response.FirstRoute().sections)
            imageRequest.RouteLines.Add(section.polyline);
        }

        var response = await ApiClient.GetAsync(request.GetUrl(), token).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.OK)
        {
          // Only response headers are gathered, since no request message is passed.
          var header = GetAllHeaders(response);

          return request.ConvertToImageResponse(
            request,
            header,
            await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
        }

        var badResult = new HereImageResponse {Request = request};
        await PopulateResponseAsync(badResult, response, token).ConfigureAwait(false);
        return badResult;
      }
      catch (OperationCanceledException)
      {
        // Cancellation returns null rather than a response, so callers must check for null.
        return null;
      }
      catch (WebException we)
      {
        NotifyWebException(request, we);
        return new HereImageResponse {Request = request, StatusCode = MapStatusCode.SysImageRequestException, InnerException = we};
      }
      catch (Exception exc)
      {
        return new HereImageResponse {Request = request, StatusCode = MapStatusCode.App, InnerException = exc};
      }
    }
  }
}
