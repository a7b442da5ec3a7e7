using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorviLor.Internal
{
    internal static class StreamEx
    {
        /// <summary>
        /// One read into buffer, written on to destination. Returns the byte count, 0 at the end.
        /// </summary>
        public static async Task<int> CopyBufferedToAsync(this Stream source, Stream destination, byte[] buffer,
            CancellationToken cancellationToken)
        {
            var bytesCopied = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
            await destination.WriteAsync(buffer, 0, bytesCopied, cancellationToken);
            return bytesCopied;
        }
    }
}
