/*
 * Logs each request that passes through the handler chain at debug level, with method, URL, status
 * code and the milliseconds from sending to the reply, using the given logger or one fetched for
 * this type.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.Logger;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    /// <summary>
    /// Logs method, URL, status and time of each request.
    /// </summary>
    public class LoggingHandler : DelegatingHandler
    {
        private readonly ILogWrapper m_Log;

        public LoggingHandler(ILogWrapper log = null)
        {
            m_Log = log ?? LogWrapperManager.GetLogWrapper(typeof(LoggingHandler));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var watch = Stopwatch.StartNew();
            // A request that throws here is not logged, because the exception leaves before the
            // log line is reached.
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            m_Log.DebugFormat("{0} {1} -> {2} ({3} ms)", request.Method, request.RequestUri, (int)response.StatusCode, watch.ElapsedMilliseconds);
            return response;
        }
    }
}
