/*
 * Abstract byte source and sink for the binary copy routines, offering array-based and
 * pointer-based Read and Write plus single-byte ReadByte and WriteByte.
 */
using System.Runtime.InteropServices;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// @hidden
    public abstract class LxiByteStream
    {
        public abstract int Read([In, Out] byte[] buffer, int offset, int count);
        public abstract int ReadByte();
        public unsafe abstract int Read(byte* buffer, int count);
        public abstract void Write(byte[] buffer, int offset, int count);
        public unsafe abstract void Write(byte* buffer, int count);
        public abstract void WriteByte(byte value);
    }
}
