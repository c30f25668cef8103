/*
 * Resends a request through the rest of the handler chain until the reply is neither 5xx nor 429,
 * or the attempts run out, pausing longer after each failed attempt.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    /// <summary>
    /// Sends a request again, after a short pause, when the connection fails or the server answers
    /// 5xx or 429; other replies are returned as they are.
    /// </summary>
    public class RetryHandler : DelegatingHandler
    {
        private readonly int m_MaxAttempts;
        private readonly TimeSpan m_Pause;

        public RetryHandler(int maxAttempts = 3, int pauseMilliseconds = 200)
        {
            // At least one attempt is always made, even when maxAttempts is zero or negative.
            m_MaxAttempts = Math.Max(1, maxAttempts);
            m_Pause = TimeSpan.FromMilliseconds(pauseMilliseconds);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    var code = (int)response.StatusCode;
                    // On the last attempt any reply is returned, even a 5xx or 429. An
                    // HttpRequestException on the last attempt is not caught and reaches the
                    // caller.
                    if (attempt >= m_MaxAttempts || (code < 500 && response.StatusCode != HttpStatusCode.TooManyRequests))
                        return response;
                    // A reply that will be retried is disposed first, because the caller never
                    // sees it.
                    response.Dispose();
                }
                catch (HttpRequestException) when (attempt < m_MaxAttempts)
                {
                }

                // The pause grows linearly: with the default 200 ms, the handler waits 200 ms
                // after attempt 1 and 400 ms after attempt 2.
                await Task.Delay(m_Pause * attempt, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
