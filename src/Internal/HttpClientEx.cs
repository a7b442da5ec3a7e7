using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TorviLor.Internal
{
    internal static class HttpClientEx
    {
        // The releases API refuses requests without a User-Agent.
        private static readonly HttpClient Singleton =
            new HttpClient {DefaultRequestHeaders = {{"User-Agent", "TorviLor"}}};

        /// <summary>
        /// One client for every downloader.
        /// </summary>
        public static HttpClient GetSingleton()
        {
            return Singleton;
        }

        /// <summary>
        /// Streams the body of url into output, reporting the fraction copied (0..1) when the
        /// length is known. A failed status throws.
        /// </summary>
        public static async Task GetStreamAndCopyToAsync(this HttpClient client, string url, Stream output,
            IProgress<double> progress, CancellationToken cancellationToken)
        {
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var totalBytes = response.Content.Headers.ContentLength;
                using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
                {
                    var buffer = new byte[81920];
                    long totalBytesCopied = 0L;
                    int bytesCopied;
                    do
                    {
                        bytesCopied = await input.CopyBufferedToAsync(output, buffer, cancellationToken);
                        totalBytesCopied += bytesCopied;
                        if (progress != null && totalBytes > 0)
                        {
                            progress.Report(1.0 * totalBytesCopied / totalBytes.Value);
                        }
                    } while (bytesCopied > 0);
                }
            }
        }
    }
}
