/*
 * Defines the record and header types of the QAX container, along with the encoder for its
 * variable-length integers. ToBinary writes an unsigned value in one to six bytes, where the
 * leading one bits of the first byte give the count of extra bytes. WriteLengths and WriteArray
 * stream such numbers through a BinaryWriter, and ToString renders bytes as lowercase hex.
 */
using System;
using System.Text;
using System.IO;

namespace QAX
{
    /// <summary>
    /// As filled by QAXContentWriter.Write: Size counts the record bytes including the CRC footer,
    /// Duration the samples the record decodes to, and Offset the count for its first packet.
    /// </summary>
    public struct IndexEntry {
        public int Size;
        public int Duration;
        public int Offset;
    }

    /// <summary>
    /// Type, Name, Setup and Index hold the numbers returned by the writer's pools. Position is the
    /// track's byte offset inside the content area, and Size is its unpadded length.
    /// </summary>
    public struct ItemEntry {
        public string Key;
        public int Type;
        public int Name;
        public int Setup;
        public int Index;
        public ulong Position;
        public ulong Size;
        public ulong Samples;
        public ItemProperty[] Props;
    }
    public struct ItemProperty {
        public int Type;
        public int Value;
    }

    public class BinaryFormatError : Exception
    {
        public BinaryFormatError()
        {
        }

        public BinaryFormatError(string msg)
            : base(msg)
        {
        }
    }
    public struct Chunk
    {
        public byte[] Payload;
        public int Index;
    }

    public static class Utils
    {
        /// <summary>
        /// These are exclusive upper bounds 2^7, 2^14 up to 2^42. A value below entry i fits in i+1
        /// bytes, since each extra byte adds eight value bits and takes one bit from the first
        /// byte.
        /// </summary>
        private static readonly ulong[]
            BIN64 = new ulong[] {
                0x80, 0x4000, 0x200000, 0x10000000, 0x800000000, 0x40000000000
            };

        /// <summary>
        /// Example: 300 is at least 0x80 and below 0x4000, so i is 1, giving two bytes and shift 6.
        /// The first byte is the 0x80 marker plus 300 &amp; 0x3F = 0x2C, which gives 0xAC, and 300
        /// &gt;&gt; 6 = 4 goes in the second byte. Values of 2^42 or more throw OutOfValueRange,
        /// and so does any negative int cast to ulong.
        /// </summary>
        public static int ToBinary(ulong val, byte[] buffer, int index, int length)
        {
            for (int i = 0; i < BIN64.Length; i++) {
                if (val < BIN64[i]) {
                    int byteCount = i + 1;
                    if (byteCount > length)
                        throw new BinaryFormatError("OutOfBufferSize");
                    int shift = 7 - i;
                    byte current = (byte)(1 << shift);
                    byte mask = (byte)(current - 1);
                    // The i bits above the marker position are ones and the marker bit is zero.
                    // The low shift bits carry the low bits of val.
                    byte first = (byte)(0xff ^ mask ^ current | ((byte)val & mask));
                    buffer[index] = first;
                    val >>= shift;
                    // The remaining bits go out least significant byte first.
                    for (int x = 1; x < byteCount; x++) {
                        buffer[index + x] = (byte)val;
                        val >>= 8;
                    }
                    return byteCount;
                }
            }
            throw new BinaryFormatError("OutOfValueRange");
        }

        public static string ToString(byte[] by)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < by.Length; i++) {
                int a = by[i] >> 4;
                int b = by[i] & 0x0f;
                char c = (char)(a < 10 ? 0x30 + a : 'a' + (a - 10));
                sb.Append(c);
                c = (char)(b < 10 ? 0x30 + b : 'a' + (b - 10));
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The element count is written first so a reader knows how many lengths follow. Returns
        /// the total number of bytes written.
        /// </summary>
        public static int WriteLengths(BinaryWriter w, int[] lens)
        {
            int length = 0;
            byte[] buffer = new byte[8];
            int b = ToBinary((ulong)lens.Length, buffer, 0, buffer.Length);
            w.Write(buffer, 0, b);
            length += b;
            for (int i = 0; i < lens.Length; i++) {
                b = ToBinary((ulong)lens[i], buffer, 0, buffer.Length);
                w.Write(buffer, 0, b);
                length += b;
            }
            return length;
        }

        public static int WriteArray(BinaryWriter w, int[] vals)
        {
            int length = 0;
            byte[] buffer = new byte[8];
            for (int i = 0; i < vals.Length; i++) {
                int b = ToBinary((ulong)vals[i], buffer, 0, buffer.Length);
                w.Write(buffer, 0, b);
                length += b;
            }
            return length;            
        }
    }

    public struct QASHeader
    {
        [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.ByValArray, 
            SizeConst = 4)]
        public byte[] Signature;
        [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.ByValArray, 
            SizeConst = 12)]
        public byte[] Format;
        public ulong Samples;
        public ulong Reserved;
        public ulong ContentPos;
        public ulong ContentSize;
        public ulong MetaDataPos;
        public uint MetaDataSize;
        public uint MetaDataIndex;
    }
    public struct QAXHeader
    {
        public uint Signature;
        public uint Sign1;
        public uint Sign2;
        public uint Sign3;
        public ulong ContentPos;
        public ulong ContentSize;
        public ulong ItemsPos;
        public uint ItemsSize;
        public uint ItemsIndex;
        public ulong StringsPos;
        public uint StringsSize;
        public uint StringsIndex;
        public ulong SetupsPos;
        public uint SetupsSize;
        public uint SetupsIndex;
        public ulong IndexsPos;
        public uint IndexsSize;
        public uint IndexsIndex;
    }

    public struct Setup
    {
        public string Key;
        public byte[] Hash;
        public int IdSize;
        public int SetupSize;
        public byte[] Payload;
    }
}
