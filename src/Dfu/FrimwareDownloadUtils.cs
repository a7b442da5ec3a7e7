/*
 * Streams an HTTP GET response into a local file.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;

namespace TorviLor.Dfu
{
    class FrimwareDownloadUtils
    {
        /// <summary>
        /// Throws for a null string before building the Uri; a malformed string makes the Uri
        /// constructor throw.
        /// </summary>
        public static Task DownloadAsyncFile(string requestUri, string filename)
        {
            if (requestUri == null)
                throw new ArgumentNullException("requestUri");

            return DownloadAsync(new Uri(requestUri), filename);
        }

        public static async Task DownloadAsync(Uri requestUri, string filename)
        {
            if (filename == null)
                throw new ArgumentNullException("filename");

            using (HttpClient httpClient = new HttpClient())
            {
                // EnsureSuccessStatusCode throws on a non-success status before the file is
                // opened, so no file is created in that case. Otherwise, FileMode.Create truncates
                // any existing file.
                using (var request = new HttpRequestMessage(HttpMethod.Get, requestUri))
                using (Stream contentStream = await (await httpClient.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                using (Stream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await contentStream.CopyToAsync(stream);
                }
            }
        }
    }
}
