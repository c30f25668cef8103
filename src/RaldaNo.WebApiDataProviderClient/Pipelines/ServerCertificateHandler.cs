using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    /// <summary>
    /// Reports a refused server certificate plainly: a request whose TLS handshake fails on the
    /// server's certificate throws an HttpRequestException that names the host. Certificates are
    /// checked by the platform as always.
    /// </summary>
    public class ServerCertificateHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException e) when (e.InnerException is AuthenticationException)
            {
                throw new HttpRequestException($"The server certificate of {request.RequestUri?.Host} was refused: {e.InnerException.Message}", e);
            }
        }
    }
}
