// Stand-in for CSCore's DataAvailableEventArgs, used because NuGet does not serve CSCore: one
// block of captured bytes.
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
