// Stand-in for the WinRT storage APIs (Windows.Storage, Windows.Storage.Streams) that HidDeviceAccess.cs
// calls: byte buffers for the simulated lightbar's feature reports. The two WinRT namespaces that
// SetEffectSend.cs only imports are declared here too, each holding one internal marker class, as a
// namespace with no type does not reach another assembly.
using System;
using System.Collections.Generic;

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        ReadWrite
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    internal sealed class ByteBuffer : IBuffer
    {
        internal ByteBuffer(byte[] bytes) => Bytes = bytes;

        internal byte[] Bytes { get; }
    }

    public sealed class DataWriter
    {
        private readonly List<byte> _bytes = new List<byte>();

        public void WriteByte(byte value) => _bytes.Add(value);

        public void WriteBytes(byte[] value) => _bytes.AddRange(value);

        public IBuffer DetachBuffer() => new ByteBuffer(_bytes.ToArray());

        public void DetachStream() { }
    }

    public sealed class DataReader
    {
        private readonly byte[] _bytes;

        private DataReader(byte[] bytes) => _bytes = bytes;

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            if (_bytes.Length < value.Length)
            {
                throw new IndexOutOfRangeException("The buffer holds fewer bytes than asked for.");
            }

            Array.Copy(_bytes, value, value.Length);
        }

        public void DetachStream() { }
    }
}

namespace Windows.Foundation.Collections
{
    internal static class NamespaceMarker { }
}

namespace Windows.Security.Cryptography
{
    internal static class NamespaceMarker { }
}
