/*
 * Adds a bearer token to each outgoing request and renews it when the server answers 401. The
 * token comes either from a supplied delegate or from an authorization endpoint. That endpoint is
 * reached through a separately registered API client that sends an APIKey header. m_Token and
 * m_IsExpired are shared by every call on one handler: a token is fetched only while it is marked
 * expired, and a 401 marks it expired and retries, up to the attempt limit. Failures to get a
 * token come back as responses carrying ExceptionData, except when the delegate throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.Logger;
using RaldaNo.WebApiDataProviderClient;
using RaldaNo.WebApiDataProviderClient.Pipelines;

namespace RaldaNo.HereMap.DataProvider.Pipelines
{
    public class HereMapAuthorizationHandler : DelegatingHandler
    {
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set only by the settings constructor; holds the endpoint address, the API key and the
        /// token request path.
        /// </summary>
        private readonly HereMapUri m_Settings;
        private readonly string m_PathAndQuery;
        private readonly int m_MaxRetryAttempts;

        /// <summary>
        /// Set only by the delegate constructor; while it is null, SendAsync fetches the token over
        /// HTTP instead.
        /// </summary>
        private Func<bool, Task<string>> GetToken;

        /// <summary>
        /// Looked up on each access under the fixed name HereMapAuthorization. The initializer
        /// gives that client certificate and retry handlers, the settings' base address and the
        /// APIKey header.
        /// </summary>
        private ApiClientDataProvider ApiClient => ApiClientManager.Instance.GetOrRegister(
            "HereMapAuthorization",
            (apiClient) =>
            {
                apiClient.Initialize(HttpClientFactory.Create(new ServerCertificateHandler(), new RetryHandler()).
                    WithBaseAddress(m_Settings.BaseUri).
                    WithDefaultHeaders(new KeyValuePair<string, string>("APIKey", m_Settings.ApiKey)));
            }, 1, false);

        private static readonly string ErrMsg = "Couldn't get new Token";
        /// <summary>
        /// Starts empty and marked expired, so the first SendAsync always obtains a token before
        /// sending.
        /// </summary>
        private string m_Token = "";
        private bool m_IsExpired = true;

        /// <summary>
        /// maxRetryAttempts limits how often a request is sent; with the default 3, up to three 401
        /// answers are absorbed before giving up.
        /// </summary>
        public HereMapAuthorizationHandler(HereMapUri settings, int maxRetryAttempts = 3) : base()
        {
            m_Settings = settings;
            m_PathAndQuery = settings.PathAndQuery;
            m_MaxRetryAttempts = maxRetryAttempts;
            m_Log.InfoFormat("Created HereMapAuthorizationHandler using URL: {0}", m_Settings.BaseUri);
        }

        /// <summary>
        /// The delegate variant is fixed at two attempts, and this handler always passes false to
        /// the delegate.
        /// </summary>
        public HereMapAuthorizationHandler(Func<bool, Task<string>> getToken) : base()
        {
            GetToken = getToken;
            m_MaxRetryAttempts = 2;
            m_Log.Info("Created HereMapAuthorizationHandler using HereMapTokenTovider");
        }

        /// <summary>
        /// Releases the delegate so the handler no longer references whatever it captured.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                GetToken = null;
            }

            base.Dispose(disposing);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Each pass sends the request once, and a 401 forces a fresh token on the next pass.
            // With 2 attempts, a stale token that gets a 401 followed by a new token that gets a
            // 200 returns the 200.
            int numberOfRetry = m_MaxRetryAttempts;
            
            while (numberOfRetry > 0)
            {
                if (m_IsExpired)
                {
                    m_Log.Debug("Token is expired or no more valid. Re-requesting new token ...");

                    if (GetToken == null)
                    {
                        HttpResponseMessage authResponse;

                        try
                        {
                            authResponse = await ApiClient.PostAsync(m_PathAndQuery, cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            // An exception while posting ends the call at once with a 500 response
                            // carrying the exception message, with no retry.
                            m_Log.Fatal("Could not authenticate HereMap requests!", e);

                            return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                            {
                                Content = new ObjectContent<ExceptionData>(
                                          new ExceptionData { Status = (int)HttpStatusCode.InternalServerError, Message = e.Message },
                                          BaseProvider.HereMapExceptionFormatters.FirstOrDefault() ?? new JsonMediaTypeFormatter()),
                                ReasonPhrase = "Could not authenticate HereMap requests!"
                            };
                        }

                        // Any status other than 200 from the token endpoint ends the call without
                        // a retry.
                        if (authResponse?.StatusCode != HttpStatusCode.OK)
                        {
                            if (authResponse.Content is ObjectContent<ExceptionData>)
                            {
                                // in case of invalid path or formal validation error we should return answer from server
                                return authResponse;
                            }
                            
                            ExceptionData exData = null;

                            // The error body may not be ExceptionData, so a failed read is ignored
                            // and the message then depends on the status.
                            try
                            {
                                exData = await authResponse.Content.ReadAsAsync<ExceptionData>(
                                    BaseProvider.HereMapExceptionFormatters, cancellationToken).ConfigureAwait(false);
                            }
                            catch { }

                            // A non-empty ExceptionData from the server wins, then fixed hints for
                            // 401 and 404, else the status with ErrMsg. For example, 404 gives
                            // "404. NotFound. Please check if the URL is correct: " followed by
                            // the request address without its query.
                            var errMessage = exData != null && !exData.IsEmpty ?
                                $"{exData.Status}. {exData.Message}" :
                                authResponse.StatusCode == HttpStatusCode.Unauthorized ?
                                    $"{(int)authResponse.StatusCode}. {authResponse.StatusCode}. Please enter valid credentials" :
                                authResponse.StatusCode == HttpStatusCode.NotFound ?
                                    $"{(int)authResponse.StatusCode}. {authResponse.StatusCode}. Please check if the URL is correct: {authResponse?.RequestMessage?.RequestUri?.GetLeftPart(UriPartial.Path)}" :
                                $"{(int)authResponse.StatusCode}. {authResponse.StatusCode}. {exData?.Message ?? ErrMsg}";

                            return new HttpResponseMessage(authResponse.StatusCode)
                            {
                                Content = new ObjectContent<ExceptionData>(
                                          new ExceptionData { Status = (int)authResponse.StatusCode, Message = errMessage },
                                          BaseProvider.HereMapExceptionFormatters.FirstOrDefault() ?? new JsonMediaTypeFormatter()),
                                ReasonPhrase = ErrMsg
                            };                            
                        }

                        // A 200 body is read as the token string, which then counts as valid until
                        // a later 401.
                        m_Token = await authResponse.Content.ReadAsAsync<string>(cancellationToken).ConfigureAwait(false);
                        m_IsExpired = false;
                    }
                    else
                    {
                        try
                        {
                            // A null or empty token from the delegate leaves the token marked
                            // expired, so the next pass asks the delegate again.
                            m_Token = await GetToken(false).ConfigureAwait(false);
                            m_IsExpired = string.IsNullOrEmpty(m_Token);
                        }
                        catch (Exception e)
                        {
                            m_Log.Error("Could not GetToken", e);
                            // Delegate failures are logged and rethrown to the caller rather than
                            // turned into a response.
                            throw;
                        }
                    }
                }

                // Set on every pass, so a retry replaces the header that carried the rejected
                // token.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", m_Token);

                var result = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

                // Only 401 leads to a retry; every other status, errors included, is returned as
                // it is.
                if (result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    try
                    {
                        // The 401 body is read only for the debug log; if it can't be read as a
                        // string, just the status is logged.
                        var error = await result.Content.ReadAsAsync<string>(cancellationToken).ConfigureAwait(false);
                        m_Log.DebugFormat("{0}. {1}. {2}", (int)result.StatusCode, result.StatusCode, error);
                    }
                    catch
                    {
                        m_Log.DebugFormat("{0}. {1}.", (int)result.StatusCode, result.StatusCode);
                    }

                    m_IsExpired = true;
                }
                else
                {
                    return result;
                }

                numberOfRetry--;
            }

            // Reached only after every attempt ended in a 401.
            return new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                Content = new ObjectContent<ExceptionData>(
                                          new ExceptionData { Status = (int)HttpStatusCode.Unauthorized, Message = "Could not get valid token. Please check if all the services up and running" },
                                          BaseProvider.HereMapExceptionFormatters.FirstOrDefault() ?? new JsonMediaTypeFormatter()),
                ReasonPhrase = "Could not authenticate HereMap requests!"
            };
        }
    }
}
