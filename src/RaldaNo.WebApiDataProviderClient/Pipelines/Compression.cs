/*
 * Adds gzip to an HttpClient handler chain. GZipCompressor packs a byte array in memory.
 * RequestCompressionHandler uses it to swap an outgoing body for a gzipped copy.
 * ResponseDecompressionHandler asks for gzip and swaps a gzip reply for its unpacked bytes. Both
 * handlers hold the whole body in memory and build a new content object, copying over every header
 * except those the change makes wrong.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    public class GZipCompressor
    {
        private readonly CompressionLevel m_Level;

        public GZipCompressor(CompressionLevel level = CompressionLevel.Optimal)
        {
            m_Level = level;
        }

        public byte[] Compress(byte[] data)
        {
            using var output = new MemoryStream();
            // The gzip stream is closed before ToArray so its last block and trailer are flushed
            // into output; reading output while it is still open would give a cut-off stream.
            using (var gzip = new GZipStream(output, m_Level)) gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }

    /// <summary>
    /// Sends a request body gzipped, with Content-Encoding: gzip.
    /// </summary>
    public class RequestCompressionHandler : DelegatingHandler
    {
        private readonly GZipCompressor m_Compressor;

        public RequestCompressionHandler(GZipCompressor compressor)
        {
            m_Compressor = compressor;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A body that already names any Content-Encoding is sent as it is, so a body is never
            // gzipped twice.
            if (request.Content != null && !request.Content.Headers.ContentEncoding.Any())
            {
                var original = request.Content;
                var compressed = new ByteArrayContent(m_Compressor.Compress(await original.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false)));
                // Content-Length is left out because ByteArrayContent reports the compressed
                // length itself; copying the old value would give the uncompressed size.
                foreach (var header in original.Headers.Where(h => h.Key != "Content-Length"))
                    compressed.Headers.TryAddWithoutValidation(header.Key, header.Value);
                compressed.Headers.ContentEncoding.Add("gzip");
                request.Content = compressed;
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks for a gzip reply and unpacks one.
    /// </summary>
    public class ResponseDecompressionHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            var content = response.Content;
            // Replies with no content, or encoded some way other than gzip, are returned
            // untouched.
            if (content == null || !content.Headers.ContentEncoding.Contains("gzip")) return response;

            using var unpacked = new MemoryStream();
            using (var gzip = new GZipStream(await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), CompressionMode.Decompress))
                await gzip.CopyToAsync(unpacked, cancellationToken).ConfigureAwait(false);

            var plain = new ByteArrayContent(unpacked.ToArray());
            // Content-Encoding is dropped because the new content is plain, and Content-Length
            // because it gave the packed size.
            foreach (var header in content.Headers.Where(h => h.Key != "Content-Encoding" && h.Key != "Content-Length"))
                plain.Headers.TryAddWithoutValidation(header.Key, header.Value);
            response.Content = plain;
            return response;
        }
    }
}
