/*
 * Moves arrays of primitive values between an LxiByteStream and memory through pinned pointers,
 * optionally reversing each element's byte order. Typed CopyFromStream overloads pin the array at
 * offset and pass the element size to a private routine. That routine reads raw bytes straight
 * into the array, then swaps them in place. Typed CopyToStream overloads do the same for writing;
 * when swapping, reversed bytes are built in the caller's tempBuffer chunk by chunk, leaving the
 * source array unchanged. count is given in elements, not bytes.
 */
using System.Runtime.CompilerServices;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// @hidden
    /// Utility routines for the Xdr class.
    /// This class is not intended for public use.
    internal class LxiBinaryUtil
    {

        /// <summary>
        /// Reads count * bytesPerElement bytes into data, then reverses each element in place when
        /// swap is set. Sizes 1 and 3 are left as read.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void CopyFromStream(LxiByteStream input, void* data, int bytesPerElement, int count, bool swap)
        {
            input.Read((byte*)data, count * bytesPerElement);
            if (swap)
            {
                byte* p = (byte*)data;
                switch (bytesPerElement)
                {
                    case 1:
                    case 3:
                        break;
                    case 2:
                        // Relies on C#'s left-to-right evaluation. *p++ = *p stores the second
                        // byte into the first and leaves p on the second; *p++ = t then completes
                        // the swap and moves to the next pair. Example: 0x12 0x34 becomes 0x34
                        // 0x12.
                        for (int i = 0; i < count; i++)
                        {
                            byte t = *p;
                            *p++ = *p;
                            *p++ = t;
                        }
                        break;
                    case 4:
                        // Example: bytes A B C D become D C B A, with p moving four bytes per
                        // element.
                        for (int i = 0; i < count; i++)
                        {
                            byte t = p[0];
                            byte t1 = p[1];
                            p[0] = p[3];
                            p[1] = p[2];
                            p[2] = t1;
                            p[3] = t;
                            p += 4;
                        }
                        break;
                    case 8:
                        // Swaps byte pairs from the outside in, reversing all eight bytes of each
                        // element.
                        for (int i = 0; i < count; i++)
                        {
                            byte t = p[0]; p[0] = p[7]; p[7] = t;
                            t = p[1]; p[1] = p[6]; p[6] = t;
                            t = p[2]; p[2] = p[5]; p[5] = t;
                            t = p[3]; p[3] = p[4]; p[4] = t;
                            p += 8;
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// A zero count returns before pinning, because &amp;data[offset] would throw when offset
        /// equals the array length, as it does for an empty array. Every overload below repeats
        /// this check.
        /// </summary>
        internal unsafe static void CopyFromStream(LxiByteStream input, byte[] data, int offset, int count)
        {
            if (count == 0)
                return;
            fixed (byte* p = &data[offset])
            {
                // Single bytes have no byte order, so swap is always false here.
                CopyFromStream(input, p, 1, count, false);
            }
        }
        internal unsafe static void CopyFromStream(LxiByteStream input, short[] data, int offset, int count, bool swap)
        {
            if (count == 0)
                return;
            fixed (short* p = &data[offset])
            {
                CopyFromStream(input, p, 2, count, swap);
            }
        }
        internal unsafe static void CopyFromStream(LxiByteStream input, ushort[] data, int offset, int count, bool swap)
        {
            if (count == 0)
                return;
            fixed (ushort* p = &data[offset])
            {
                CopyFromStream(input, p, 2, count, swap);
            }
        }
        internal unsafe static void CopyFromStream(LxiByteStream input, int[] data, int offset, int count, bool swap)
        {
            if (count == 0)
                return;
            fixed (int* p = &data[offset])
            {
                CopyFromStream(input, p, 4, count, swap);
            }
        }
        internal unsafe static void CopyFromStream(LxiByteStream input, uint[] data, int offset, int count, bool swap)
        {
            if (count == 0)
                return;
            fixed (uint* p = &data[offset])
            {
                CopyFromStream(input, p, 4, count, swap);
            }
        }
        internal unsafe static void CopyFromStream(LxiByteStream input, long[] data, int offset, int count, bool swap)
        {
            if (count == 0)
                return;
            fixed (long* p = &data[offset])
            {
                CopyFromStream(input, p, 8, count, swap);
            }
        }
        internal unsafe static void CopyFromStream(LxiByteStream input, ulong[] data, int offset, int count, bool swap)
        {
            if (count == 0)
                return;
            fixed (ulong* p = &data[offset])
            {
                CopyFromStream(input, p, 8, count, swap);
            }
        }
        internal unsafe static void CopyFromStream(LxiByteStream input, float[] data, int offset, int count, bool swap)
        {
            if (count == 0)
                return;
            fixed (float* p = &data[offset])
            {
                CopyFromStream(input, p, 4, count, swap);
            }
        }
        internal unsafe static void CopyFromStream(LxiByteStream input, double[] data, int offset, int count, bool swap)
        {
            if (count == 0)
                return;
            fixed (double* p = &data[offset])
            {
                CopyFromStream(input, p, 8, count, swap);
            }
        }

        /// <summary>
        /// Without swapping, or for single bytes, the memory is written directly. With swapping,
        /// count becomes a byte count and is written in chunks of at most tempBuffer.Length, each
        /// with every element's bytes reversed. tempBuffer must be non-empty, and its length a
        /// multiple of bytesPerElement, for each chunk to hold whole elements.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void CopyToStream(LxiByteStream output, void* data, int bytesPerElement, int count, bool swap, byte[] tempBuffer)
        {
            if (swap && bytesPerElement != 1)
            {
                fixed (byte* temp = tempBuffer)
                {
                    byte* p = (byte*)data;
                    // Example: 1000 doubles with a 4096-byte buffer give 8000 bytes, written as
                    // chunks of 4096 and 3904 bytes, that is 512 and 488 elements.
                    count *= bytesPerElement;
                    switch (bytesPerElement)
                    {
                        case 2:
                            while (count > 0)
                            {
                                byte* t = temp;
                                // The last chunk may be shorter than the buffer; only numToWrite
                                // bytes of temp are sent.
                                int numToWrite = count > tempBuffer.Length ? tempBuffer.Length : count;
                                for (int i = 0; i < numToWrite; i += bytesPerElement)
                                {
                                    *t++ = p[1];
                                    *t++ = *p;
                                    p += bytesPerElement;
                                }
                                count -= numToWrite;
                                output.Write(temp, numToWrite);
                            }
                            break;
                        case 4:
                            while (count > 0)
                            {
                                byte* t = temp;
                                int numToWrite = count > tempBuffer.Length ? tempBuffer.Length : count;
                                for (int i = 0; i < numToWrite; i += bytesPerElement)
                                {
                                    *t++ = p[3];
                                    *t++ = p[2];
                                    *t++ = p[1];
                                    *t++ = *p;
                                    p += bytesPerElement;
                                }
                                count -= numToWrite;
                                output.Write(temp, numToWrite);
                            }
                            break;
                        case 8:
                            while (count > 0)
                            {
                                byte* t = temp;
                                int numToWrite = count > tempBuffer.Length ? tempBuffer.Length : count;
                                for (int i = 0; i < numToWrite; i += bytesPerElement)
                                {
                                    *t++ = p[7];
                                    *t++ = p[6];
                                    *t++ = p[5];
                                    *t++ = p[4];
                                    *t++ = p[3];
                                    *t++ = p[2];
                                    *t++ = p[1];
                                    *t++ = *p;
                                    p += bytesPerElement;
                                }
                                count -= numToWrite;
                                output.Write(temp, numToWrite);
                            }
                            break;
                    }
                }
            }
            else
            {
                output.Write((byte*)data, bytesPerElement * count);
            }
        }
        /// <summary>
        /// Bytes need no reordering, so tempBuffer is not used and the array is written straight
        /// from the pinned pointer.
        /// </summary>
        internal unsafe static void CopyToStream(LxiByteStream output, byte[] data, int offset, int count, byte[] tempBuffer)
        {
            if (count == 0)
                return;
            fixed (byte* p = &data[offset])
            {
                output.Write(p, count);
            }
        }
        /// <summary>
        /// sbyte data is written as its raw bytes through a byte pointer, again without tempBuffer.
        /// </summary>
        internal unsafe static void CopyToStream(LxiByteStream output, sbyte[] data, int offset, int count, byte[] tempBuffer)
        {
            if (count == 0)
                return;
            fixed (sbyte* p = &data[offset])
            {
                output.Write((byte*)p, count);
            }
        }
        internal unsafe static void CopyToStream(LxiByteStream output, short[] data, int offset, int count, bool swap, byte[] tempBuffer)
        {
            if (count == 0)
                return;
            fixed (short* p = &data[offset])
            {
                CopyToStream(output, p, 2, count, swap, tempBuffer);
            }
        }
        internal unsafe static void CopyToStream(LxiByteStream output, int[] data, int offset, int count, bool swap, byte[] tempBuffer)
        {
            if (count == 0)
                return;
            fixed (int* p = &data[offset])
            {
                CopyToStream(output, p, 4, count, swap, tempBuffer);
            }
        }
        internal unsafe static void CopyToStream(LxiByteStream output, long[] data, int offset, int count, bool swap, byte[] tempBuffer)
        {
            if (count == 0)
                return;
            fixed (long* p = &data[offset])
            {
                CopyToStream(output, p, 8, count, swap, tempBuffer);
            }
        }
        internal unsafe static void CopyToStream(LxiByteStream output, float[] data, int offset, int count, bool swap, byte[] tempBuffer)
        {
            if (count == 0)
                return;
            fixed (float* p = &data[offset])
            {
                CopyToStream(output, p, 4, count, swap, tempBuffer);
            }
        }
        internal unsafe static void CopyToStream(LxiByteStream output, double[] data, int offset, int count, bool swap, byte[] tempBuffer)
        {
            if (count == 0)
                return;
            fixed (double* p = &data[offset])
            {
                CopyToStream(output, p, 8, count, swap, tempBuffer);
            }
        }
    }
}
