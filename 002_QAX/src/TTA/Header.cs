/*
 * Marshalled TTA header. Pack=2 gives 22 bytes, with the 32-bit fields at offsets 10, 14 and 18.
 */
using System;
using System.Runtime.InteropServices;

namespace TTA
{
    [StructLayout(LayoutKind.Sequential, Pack=2)]
    public struct Header
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
        public byte[] Signature;
        public UInt16 Format;
        public UInt16 Channels;
        public UInt16 BitsPerSample;
        public UInt32 SamplingRate;
        public UInt32 Samples;
        public UInt32 CRC32;
    };
}
