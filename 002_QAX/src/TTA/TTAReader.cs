/*
 * Parses a TTA1 stream. ReadHeader marshals the fixed header and checks the signature, PCM format
 * 1, mono or stereo, 16-bit samples and the header CRC. It then derives the frame length and
 * count, and reads and CRC-checks the per-frame size table. FetchFrameData returns each frame's
 * raw bytes in order and null after the last. ReadHeader must come first, because FetchFrameData
 * depends on _frames and _size.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TTA
{
    public class FormatError : Exception
    {
        public FormatError(string msg) : base(msg) { }
    }

    public class Reader
    {
        /// <summary>
        /// Fixed frame duration in seconds. Samples per frame is this value times the sampling
        /// rate.
        /// </summary>
        private const double FRAME_TIME = 1.04489795918367346939;

        private Stream _s;
        private Header _header;
        private int _samplesPerFrame;
        private int _frames;
        private int[] _size;
        private int _current;

        //----

        public Reader(Stream s)
        {
            _s = s;
            _header = new Header();
            _samplesPerFrame = 0;
            _size = null;
            _current = 0;
        }

        public uint Samples { get { return _header.Samples; } }
        public int SamplesPerFrame { get { return _samplesPerFrame; } }
        public ushort Channels { get { return _header.Channels; } }
        public ushort BitsPerSample { get { return _header.BitsPerSample; } }
        public uint SamplingRate { get { return _header.SamplingRate; } }
        public int Frames { get { return _frames; } }
        public int[] SizeArray { get { return _size; } }

        public void ReadHeader()
        {
            byte[] buf = new byte[Marshal.SizeOf(_header)];
            _s.Read(buf, 0, buf.Length);
            GCHandle hdl = GCHandle.Alloc(buf, GCHandleType.Pinned);
            IntPtr ptr;
            try
            {
                ptr = hdl.AddrOfPinnedObject();
                _header = (Header)Marshal.PtrToStructure(ptr, typeof(Header));
                Marshal.StructureToPtr(_header, ptr, false); // ★ポインタがアライメントされていないので
            }
            finally
            {
                hdl.Free();
            }

            // The signature bytes are compared against chars as ASCII codes.
            if (_header.Signature[0] != 'T' ||
                _header.Signature[1] != 'T' ||
                _header.Signature[2] != 'A' ||
                _header.Signature[3] != '1')
            {
                throw new FormatError("ReadHeader.Signature");
            }

            if (_header.Format != 1)
            {
                throw new FormatError("ReadHeader.PCMFormat");
            }

            if (_header.Channels != 1 && _header.Channels != 2)
            {
                throw new FormatError("ReadHeader.Channels");
            }

            if (_header.BitsPerSample != 16)
            {
                throw new FormatError("ReadHeader.BitsPerSample");
            }

            // Check CRC
            QVorbis.CRC32 chk = new QVorbis.CRC32();
            // The stored CRC covers every header byte except the last four, which hold the CRC
            // itself.
            if (chk.Generate(buf, 0, buf.Length - 4) != _header.CRC32)
            {
                throw new FormatError("ReadHeader.Header.CRC");
            }

            { 	// フレームの時間は固定
                _samplesPerFrame = (int)(FRAME_TIME * _header.SamplingRate);
                // The division rounds up so a partial last frame is counted. For example, 100000
                // samples at 46080 samples per frame give 3 frames.
                _frames = (int)(((long)_header.Samples + _samplesPerFrame - 1) / _samplesPerFrame);
            }

            {	// データの読み込み
                // The seek table holds one int32 size per frame, then a CRC32 over those sizes.
                byte[] bytes = new byte[_frames * 4 + 4];
                _s.Read(bytes, 0, bytes.Length);

                _size = new int[_frames];
                int i;
                for (i = 0; i < _frames; i++)
                {
                    _size[i] = BitConverter.ToInt32(bytes, i * 4);
                }

                uint crc1 = BitConverter.ToUInt32(bytes, _frames * 4);
                QVorbis.CRC32 chk2 = new QVorbis.CRC32();
                // The CRC covers only the size entries, not its own four bytes.
                if (chk2.Generate(bytes, 0, bytes.Length - 4) != crc1)
                {
                    throw new FormatError("ReadHeader.SeekPoint.CRC");
                }
            }

            _current = 0;
        }

        public byte[] FetchFrameData()
        {
            // Returns null once every frame has been fetched, which is the loop end TTAOutputer
            // relies on.
            if (_current >= _frames)
            {
                return null;
            }

            byte[] buf = new byte[_size[_current]];
            _s.Read(buf, 0, buf.Length);
            _current++;

            return buf;
        }

    }
}
