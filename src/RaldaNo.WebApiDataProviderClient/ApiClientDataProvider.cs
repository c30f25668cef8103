using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.Logger;

namespace RaldaNo.WebApiDataProviderClient
{
    /// <summary>
    /// A named HTTP client that keeps at most a given number of requests in flight.
    /// </summary>
    public class ApiClientDataProvider
    {
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(typeof(ApiClientDataProvider));

        private readonly SemaphoreSlim m_Slots;
        private readonly bool m_LogErrors;
        private HttpClient m_Client;
        private MediaTypeFormatter m_Formatter;

        public string Name { get; }

        internal ApiClientDataProvider(string name, int maxConcurrentRequests, bool logErrors)
        {
            Name = name;
            m_Slots = new SemaphoreSlim(Math.Max(1, maxConcurrentRequests));
            m_LogErrors = logErrors;
        }

        /// <summary>
        /// Sets the client that sends the requests and the formatter that writes a posted object.
        /// </summary>
        /// <param name="client">The client, with its base address and handler pipeline</param>
        /// <param name="formatter">Writes posted objects; JSON when null</param>
        /// <param name="timeout">Time a request may take; the client's own when null</param>
        public void Initialize(HttpClient client, MediaTypeFormatter formatter = null, TimeSpan? timeout = null)
        {
            m_Client = client;
            m_Formatter = formatter ?? new JsonMediaTypeFormatter();
            if (timeout.HasValue) m_Client.Timeout = timeout.Value;
        }

        public Task<HttpResponseMessage> GetAsync(string url, CancellationToken token = default)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, url), token);
        }

        /// <summary>
        /// Posts with an empty body.
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(string url, CancellationToken token = default)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, url), token);
        }

        /// <summary>
        /// Posts a string as JSON text as it is, any other object written by the formatter.
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(string url, object data, CancellationToken token = default)
        {
            HttpContent content = data is string text
                                      ? new StringContent(text, Encoding.UTF8, "application/json")
                                      : new ObjectContent(data?.GetType() ?? typeof(object), data, m_Formatter);
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, url) {Content = content}, token);
        }

        private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (m_Client == null) throw new InvalidOperationException($"Api client '{Name}' is not initialized");

            await m_Slots.WaitAsync(token).ConfigureAwait(false);
            try
            {
                return await m_Client.SendAsync(request, token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (m_LogErrors) m_Log.Error($"{request.Method} {request.RequestUri} failed", e);
                throw;
            }
            finally
            {
                m_Slots.Release();
            }
        }
    }
}
