// Replacement for CSCore's DataAvailableEventArgs, used because NuGet does not serve CSCore: one
// block of captured bytes (on Windows, a packet of NAudio.Wasapi's loopback recorder).
namespace CSCore.SoundIn
{
    using System;

    public class DataAvailableEventArgs : EventArgs
    {
        public DataAvailableEventArgs(byte[] data, int offset, int byteCount)
        {
            Data = data;
            Offset = offset;
            ByteCount = byteCount;
        }

        public byte[] Data { get; }

        public int Offset { get; }

        public int ByteCount { get; }
    }
}
