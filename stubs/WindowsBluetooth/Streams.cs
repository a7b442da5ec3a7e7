// Stand-in for the WinRT buffer type (Windows.Storage.Streams.IBuffer) and its byte[] bridge
// (System.Runtime.InteropServices.WindowsRuntime), used off Windows with the simulated Bluetooth
// LE radio of this project. Only the members the program calls.
namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes handed to and from the Bluetooth API.</summary>
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>Wraps a copy of the array, so later changes to the array do not reach a write.</summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ByteBuffer((byte[])source.Clone());
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ByteBuffer)source).Bytes.Clone();
        }
    }
}
