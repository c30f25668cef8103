/*
 * Checks the request pipeline handlers and the api client against servers that the test itself
 * plays. Each test builds an HttpMessageHandler whose answer function sees the outgoing request
 * and makes the reply, so no network is used. The gzip test has the server unpack the request and
 * gzip it back. The retry tests count calls against scripted failures. The client test measures
 * how many requests run at once under a registered limit, and the last test checks where
 * SafeFireAndForget posts its callbacks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.WebApiDataProviderClient;
using RaldaNo.WebApiDataProviderClient.Pipelines;
using Xunit;

namespace RaldaNo.HereMap.DataProvider.Tests
{
    /// <summary>
    /// The pipeline handlers and the api client under a server that the test plays.
    /// </summary>
    public class PipelineRuleTests
    {
        /// <summary>
        /// Ends the handler chain: every request goes straight to the test's answer function, which
        /// can assert on it and script the reply.
        /// </summary>
        private class Server : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, Task<HttpResponseMessage>> m_Answer;

            public Server(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer)
            {
                m_Answer = answer;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => m_Answer(request);
        }

        /// <summary>
        /// Counts the callbacks posted to this context, then lets the base class run them, so the
        /// test sees how often SafeFireAndForget used it.
        /// </summary>
        private class CountingContext : SynchronizationContext
        {
            public int Posts;

            public override void Post(SendOrPostCallback d, object state)
            {
                Interlocked.Increment(ref Posts);
                base.Post(d, state);
            }
        }

        /// <summary>
        /// The GZipStream is disposed by the inner using before ToArray, so its last block and
        /// trailer are already in output.
        /// </summary>
        private static byte[] Gzip(byte[] data)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(data);
            return output.ToArray();
        }

        [Fact]
        public async Task Bodies_go_out_gzipped_and_gzip_replies_are_unpacked()
        {
            // The server fails the test unless the request asks for gzip replies and sends a gzip
            // JSON body. It answers with the same text, gzipped again and marked as such.
            var server = new Server(async request =>
            {
                Assert.Contains("gzip", request.Headers.AcceptEncoding.Select(e => e.Value));
                Assert.Equal("gzip", request.Content.Headers.ContentEncoding.Single());
                Assert.Equal("application/json", request.Content.Headers.ContentType.MediaType);
                using var body = new GZipStream(await request.Content.ReadAsStreamAsync(), CompressionMode.Decompress);
                using var text = new MemoryStream();
                await body.CopyToAsync(text);
                var reply = new ByteArrayContent(Gzip(text.ToArray()));
                reply.Headers.ContentEncoding.Add("gzip");
                return new HttpResponseMessage(HttpStatusCode.OK) {Content = reply};
            });
            using var client = HttpClientFactory.Create(server, new RequestCompressionHandler(new GZipCompressor()), new ResponseDecompressionHandler());

            var response = await client.PostAsync("http://localhost/echo", new StringContent("{\"a\":1}", Encoding.UTF8, "application/json"));

            // The client gets the original text back and the gzip mark is gone, so
            // ResponseDecompressionHandler unpacked the reply and cleared its Content-Encoding.
            Assert.Equal("{\"a\":1}", await response.Content.ReadAsStringAsync());
            Assert.Empty(response.Content.Headers.ContentEncoding);
        }

        [Theory]
        [InlineData(HttpStatusCode.ServiceUnavailable, 3)]
        [InlineData(HttpStatusCode.TooManyRequests, 3)]
        [InlineData(HttpStatusCode.BadRequest, 1)]
        public async Task Retries_follow_server_errors_and_not_other_client_errors(HttpStatusCode status, int expectedCalls)
        {
            // The server gives the tested status on calls 1 and 2 and 200 from call 3. For 503 and
            // 429 the client sees calls 1, 2 and 3 and ends with 200. For 400 there is no retry,
            // so one call is made and 400 reaches the caller.
            var calls = 0;
            var server = new Server(_ => Task.FromResult(new HttpResponseMessage(++calls < 3 ? status : HttpStatusCode.OK)));
            using var client = HttpClientFactory.Create(server, new RetryHandler(pauseMilliseconds: 1));

            var response = await client.GetAsync("http://localhost/x");

            Assert.Equal(expectedCalls, calls);
            Assert.Equal(expectedCalls == 3 ? HttpStatusCode.OK : status, response.StatusCode);
        }

        [Fact]
        public async Task Retries_follow_connection_failures_up_to_the_limit()
        {
            // Every call throws, and the message carries the call number. With RetryHandler(2, 1)
            // the error that reaches the caller is "refused 2", so exactly two attempts are made.
            var calls = 0;
            var server = new Server(_ => throw new HttpRequestException($"refused {++calls}"));
            using var client = HttpClientFactory.Create(server, new RetryHandler(2, 1));

            var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("http://localhost/x"));

            Assert.Equal("refused 2", error.Message);
        }

        [Fact]
        public async Task The_api_client_sends_text_as_json_and_keeps_its_request_limit()
        {
            // inFlight counts the requests being served right now, and most keeps its highest
            // value.
            int inFlight = 0, most = 0;
            string body = null;
            var server = new Server(async request =>
            {
                var now = Interlocked.Increment(ref inFlight);
                lock (this) most = Math.Max(most, now);
                // The server keeps the body of the request that reaches this point first; all six
                // send the same text.
                body ??= await request.Content.ReadAsStringAsync();
                // Holding each request for 50 ms makes them overlap, so a broken limit would push
                // most above 2.
                await Task.Delay(50);
                Interlocked.Decrement(ref inFlight);
                return new HttpResponseMessage(HttpStatusCode.OK);
            });
            var initialized = 0;
            // Each of the six posts looks up the client by the same name with a limit of 2. The
            // initializer should run only on the first registration.
            ApiClientDataProvider Client() => ApiClientManager.Instance.GetOrRegister("pipeline-limit", c =>
            {
                initialized++;
                c.Initialize(new HttpClient(server).WithBaseAddress(new Uri("http://localhost/")));
            }, 2);

            await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => Client().PostAsync("x", "{\"raw\":true}")));

            Assert.Equal((1, 2, "{\"raw\":true}"), (initialized, most, body));
        }

        [Fact]
        public async Task SafeFireAndForget_calls_back_once_on_the_given_context()
        {
            var context = new CountingContext();
            var results = new TaskCompletionSource<(int, Exception)>();
            var failures = new TaskCompletionSource<(int, Exception)>();

            // Only the successful task is given the counting context; the faulted one uses the
            // overload without a context.
            Task.FromResult(7).SafeFireAndForget((r, e) => results.SetResult((r, e)), context);
            Task.FromException<int>(new InvalidOperationException("no")).SafeFireAndForget((r, e) => failures.SetResult((r, e)));

            // The value 7 arrives with a null exception. The faulted task passes its exception
            // instead of throwing it. The timeouts make a missing callback fail the test rather
            // than hang it.
            Assert.Equal((7, null), await results.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("no", (await failures.Task.WaitAsync(TimeSpan.FromSeconds(10))).Item2.Message);
            // One post means the success callback went through the given context once and the
            // other callback did not use it.
            Assert.Equal(1, context.Posts);
        }
    }
}
