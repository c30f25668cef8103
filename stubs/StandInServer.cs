// Stand-in of the HERE location services (token, geocoding, reverse geocoding, routing v8,
// matrix v8, map images) for tests and the example. Not the real services: every answer is
// computed from the request and data/places.json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace HereStandIn
{
    /// <summary>
    /// Answers a request with a status, a body and extra headers.
    /// </summary>
    public sealed class Reply
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public byte[] Body = Array.Empty<byte>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static Reply Json(object value, int status = 200) =>
            new Reply {Status = status, Body = JsonSerializer.SerializeToUtf8Bytes(value)};

        public static Reply Error(int status, string title, string cause, string action) =>
            Json(new {status, title, cause, action}, status);
    }

    /// <summary>
    /// A request that the stand-in cannot answer, told to the caller as a 400 reply.
    /// </summary>
    public sealed class BadRequestException : Exception
    {
        public BadRequestException(string cause) : base(cause)
        {
        }
    }

    /// <summary>
    /// The stand-in server on a loopback port: checks the API key and the bearer tokens, unpacks and
    /// packs gzip, and hands each service path to its handler.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_ApiKey;
        private readonly TimeSpan m_TokenLifetime;
        private readonly ConcurrentDictionary<string, DateTime> m_Tokens = new ConcurrentDictionary<string, DateTime>();
        private readonly Places m_Places;
        private int m_TokensIssued;

        public StandInServer(int port, string apiKey, TimeSpan tokenLifetime, string dataFile = null)
        {
            m_ApiKey = apiKey;
            m_TokenLifetime = tokenLifetime;
            m_Places = Places.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data", "places.json"));
            BaseUrl = $"http://127.0.0.1:{port}";
            m_Listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }

        /// <summary>
        /// Tokens handed out so far.
        /// </summary>
        public int TokensIssued => m_TokensIssued;

        public void Start()
        {
            m_Listener.Start();
            Task.Run(async () =>
            {
                while (m_Listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await m_Listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (!m_Listener.IsListening)
                    {
                        return;
                    }
                    catch (HttpListenerException)
                    {
                        continue;
                    }

                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        public void Dispose()
        {
            if (m_Listener.IsListening) m_Listener.Stop();
            m_Listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                reply = Answer(context.Request);
            }
            catch (BadRequestException e)
            {
                reply = Reply.Error(400, "Malformed request", e.Message, "Correct the request and send it again.");
            }
            catch (Exception e)
            {
                reply = Reply.Error(500, "Internal error", e.Message, "Report the request.");
            }

            var response = context.Response;
            try
            {
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                foreach (var header in reply.Headers) response.Headers[header.Key] = header.Value;
                var body = reply.Body;
                if ((context.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
                {
                    body = Gzip(body, CompressionMode.Compress);
                    response.Headers["Content-Encoding"] = "gzip";
                }

                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            finally
            {
                response.Close();
            }
        }

        private Reply Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            // The token comes back as a bare JSON string after a plain APIKey header check. The
            // HERE OAuth token endpoint wants a signed request and answers with an object holding
            // access_token, token_type and expires_in.
            if (request.HttpMethod == "POST" && path.EndsWith("/token")) return IssueToken(request);

            // Every service here demands a bearer token. The HERE services also accept an apiKey
            // query parameter in its place.
            var authorization = request.Headers["Authorization"] ?? "";
            var token = authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
            if (!m_Tokens.TryGetValue(token, out var expiry) || expiry < DateTime.UtcNow)
                return Reply.Error(401, "Unauthorized", "The bearer token is missing, unknown or expired.", "Get a new token.");

            var query = ParseQuery(request.RawUrl);
            var body = ReadBody(request);
            if (path.EndsWith("/v1/geocode") && request.HttpMethod == "GET") return Reply.Json(m_Places.Geocode(query));
            if (path.EndsWith("/v1/revgeocode") && request.HttpMethod == "GET") return Reply.Json(m_Places.ReverseGeocode(query));
            if (path.EndsWith("/v8/routes")) return Reply.Json(Routing.Routes(query));
            if (path.EndsWith("/v8/matrix") && request.HttpMethod == "POST") return Reply.Json(Routing.Matrix(body));
            if (path.Contains("/mia/")) return MapImages.Image(Uri.UnescapeDataString(path), query);
            return Reply.Error(404, "Not found", $"No service at {path}.", "Check the URL.");
        }

        private Reply IssueToken(HttpListenerRequest request)
        {
            if (string.IsNullOrEmpty(m_ApiKey) || request.Headers["APIKey"] != m_ApiKey)
                return Reply.Error(401, "Unauthorized", "The API key is missing or not valid.", "Send a valid API key in the APIKey header.");

            var token = Guid.NewGuid().ToString("N");
            m_Tokens[token] = DateTime.UtcNow + m_TokenLifetime;
            Interlocked.Increment(ref m_TokensIssued);
            return Reply.Json(token);
        }

        /// <summary>
        /// Query parameters in order; a name may come more than once (via).
        /// </summary>
        private static List<KeyValuePair<string, string>> ParseQuery(string rawUrl)
        {
            var start = rawUrl.IndexOf('?');
            if (start < 0) return new List<KeyValuePair<string, string>>();
            return rawUrl.Substring(start + 1)
                         .Split('&', StringSplitOptions.RemoveEmptyEntries)
                         .Select(pair => pair.Split('=', 2))
                         .Select(parts => new KeyValuePair<string, string>(HttpUtility.UrlDecode(parts[0]),
                                                                           parts.Length > 1 ? HttpUtility.UrlDecode(parts[1]) : ""))
                         .ToList();
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            if (!request.HasEntityBody) return Array.Empty<byte>();
            using var buffer = new MemoryStream();
            request.InputStream.CopyTo(buffer);
            var body = buffer.ToArray();
            return (request.Headers["Content-Encoding"] ?? "").Contains("gzip") ? Gzip(body, CompressionMode.Decompress) : body;
        }

        private static byte[] Gzip(byte[] data, CompressionMode mode)
        {
            using var output = new MemoryStream();
            if (mode == CompressionMode.Compress)
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(data, 0, data.Length);
            }
            else
            {
                using var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
                gzip.CopyTo(output);
            }

            return output.ToArray();
        }
    }

    public static class QueryExtensions
    {
        public static string Get(this List<KeyValuePair<string, string>> query, string name) =>
            query.LastOrDefault(p => p.Key == name).Value;

        public static IEnumerable<string> GetAll(this List<KeyValuePair<string, string>> query, string name) =>
            query.Where(p => p.Key == name).Select(p => p.Value);
    }
}
