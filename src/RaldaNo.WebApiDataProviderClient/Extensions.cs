using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RaldaNo.WebApiDataProviderClient
{
    public static class Extensions
    {
        public static HttpClient WithBaseAddress(this HttpClient client, Uri baseAddress)
        {
            client.BaseAddress = baseAddress;
            return client;
        }

        public static HttpClient WithDefaultHeaders(this HttpClient client, params KeyValuePair<string, string>[] headers)
        {
            foreach (var header in headers) client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            return client;
        }

        public static JsonMediaTypeFormatter WithSettings(this JsonMediaTypeFormatter formatter, JsonSerializerSettings settings)
        {
            formatter.SerializerSettings = settings;
            return formatter;
        }

        /// <summary>
        /// Lets the task run to its end without waiting for it, then calls back once with its result
        /// or its exception, on the given context when there is one.
        /// </summary>
        /// <param name="task">The running task</param>
        /// <param name="onCompleted">Gets the result and null, or the default and the exception</param>
        /// <param name="context">Context the callback is posted to; called directly when null</param>
        /// <param name="continueOnCapturedContext">Whether the wait for the task resumes on the captured context</param>
        public static void SafeFireAndForget<T>(this Task<T> task,
                                                Action<T, Exception> onCompleted,
                                                SynchronizationContext context = null,
                                                bool continueOnCapturedContext = true)
        {
            _ = RunAsync();

            async Task RunAsync()
            {
                T result = default;
                Exception error = null;
                try
                {
                    result = await task.ConfigureAwait(continueOnCapturedContext);
                }
                catch (Exception e)
                {
                    error = e;
                }

                if (onCompleted == null) return;
                if (context != null) context.Post(_ => onCompleted(result, error), null);
                else onCompleted(result, error);
            }
        }
    }
}
