using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.Pipelines;
using RaldaNo.Logger;

namespace RaldaNo.HereMap.DataProvider
{
    /// <summary>
    /// What the HERE providers share: their identity, the authorization handler and the handling
    /// of failed replies.
    /// </summary>
    public abstract class BaseProvider
    {
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(typeof(BaseProvider));

        /// <summary>
        /// Name of the default instance of each provider.
        /// </summary>
        public const string UseDefault = "DEF";

        /// <summary>
        /// JSON formatters that read the error bodies (ExceptionData and HereMapExceptionData).
        /// </summary>
        public static IEnumerable<MediaTypeFormatter> HereMapExceptionFormatters { get; } = new MediaTypeFormatter[] {new JsonMediaTypeFormatter()};

        public abstract Guid Id { get; }

        public abstract string Name { get; }

        /// <summary>
        /// Content encoding of the last request.
        /// </summary>
        public string ContentEncoding { get; set; }

        protected HereMapAuthorizationHandler CreateHereMapAuthorizationHandler()
        {
            return new HereMapAuthorizationHandler(HereMapSettings.Instance.AuthUri);
        }

        /// <summary>
        /// Marks a response as failed, with an exception that carries the error body's message as the
        /// handlers wrote it, or "status. reason" when the reply has no error body.
        /// </summary>
        protected async Task PopulateResponseAsync(IHereMapResponse response, HttpResponseMessage reply, CancellationToken token)
        {
            ExceptionData data = null;
            try
            {
                if (reply.Content != null)
                    data = await reply.Content.ReadAsAsync<ExceptionData>(HereMapExceptionFormatters, token).ConfigureAwait(false);
            }
            catch
            {
                // not an error body: the status line tells the failure
            }

            var message = data != null && !data.IsEmpty
                              ? data.Message
                              : $"{(int)reply.StatusCode}. {reply.ReasonPhrase ?? reply.StatusCode.ToString()}";
            response.StatusCode = MapStatusCode.Error;
            response.InnerException = new WebException(message);
        }

        protected void NotifyWebException(IHereMapRequest request, WebException exception)
        {
            m_Log.Error($"{Name}: request {request?.GetUrl()} failed", exception);
        }
    }

    /// <summary>
    /// Error body that the pipeline handlers build for a failed reply.
    /// </summary>
    public class ExceptionData
    {
        public int Status { get; set; }

        public string Message { get; set; }

        public bool IsEmpty => string.IsNullOrWhiteSpace(Message);
    }
}
