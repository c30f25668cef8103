/*
 * Checks each response's status against a list of accepted codes. Any other outcome becomes either
 * a thrown exception or a replacement response whose content is ExceptionData. Responses that
 * already carry ExceptionData content, such as those built by HereMapAuthorizationHandler, pass
 * through untouched. For a rejected status it tries to read HereMap error details from the body to
 * build the message.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.HereMap.DataProvider.Pipelines
{
    public class HereMapErrorProcessingHandler : DelegatingHandler
    {
        private HttpStatusCode[] ValidStatuses { get; }
        private string ErrorMessage { get; }
        
        private bool RaiseError { get; }

        /// <summary>
        /// With no valid statuses given, 200 and 204 are accepted; raiseError chooses between
        /// throwing and returning an error response.
        /// </summary>
        public HereMapErrorProcessingHandler(string errorMessage, bool raiseError = true, params HttpStatusCode[] validStatuses)
        {
            RaiseError = raiseError;
            ErrorMessage = errorMessage;
            ValidStatuses = (validStatuses?.Length ?? 0) == 0 ? new[] { HttpStatusCode.OK, HttpStatusCode.NoContent } : validStatuses;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            Exception exception = null;

            string serverError = null;
            int statusCode = 0;

            try
            {
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                
                // Validate success HTTP codes
                var valid = false;
                foreach (var st in ValidStatuses)
                {
                    if (st == response.StatusCode) { valid = true; break; }
                }

                // ExceptionData content means an earlier handler already produced an error
                // response, so it is passed on rather than reprocessed.
                if (valid || response.Content is ObjectContent<ExceptionData>)
                {
                    return response;
                }
                else
                {
                    // The message falls back to the reason phrase, or to the constructor's message
                    // when there is none. A readable error body replaces it with title, cause and
                    // action joined by colons, as in "Title:Cause:Action".
                    serverError = response.ReasonPhrase ?? ErrorMessage;
                    statusCode = (int)response.StatusCode;

                    try
                    {
                        var errorData = await response.Content.ReadAsAsync<HereMapExceptionData>(BaseProvider.HereMapExceptionFormatters, cancellationToken).ConfigureAwait(false);
                        if (errorData != null)
                        {
                            serverError = errorData.Title + ":" + errorData.Cause + ":" + errorData.Action;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                // Exceptions from the inner handlers are kept so they can be thrown again or
                // reported below.
                exception = e;
            }

            // Only failures reach here. A caught exception is thrown again; otherwise a
            // WebException reports the status and message, such as "500. Internal Server Error".
            if (RaiseError)
            {
                throw exception ?? new WebException($"{statusCode}. {serverError}");
            }

            // Without throwing, the failure becomes a response with the original status and
            // ExceptionData holding statusCode and the message. If the inner call threw before any
            // response existed, null is returned.
            return response != null ? new HttpResponseMessage(response.StatusCode)
                {
                    Content = new ObjectContent<ExceptionData>(
                                              new ExceptionData { Status = statusCode, Message = exception == null ? serverError : exception.Message },
                                              BaseProvider.HereMapExceptionFormatters.FirstOrDefault() ?? new JsonMediaTypeFormatter()),
                    ReasonPhrase = serverError
                } :
                response;
        }
    }
}
