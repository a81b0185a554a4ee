/*
 * Repackages a TTA stream as content frames. OutputContent reads the header through Reader, checks
 * each frame's trailing CRC32, and rewrites the frame as a flag byte, a length array and the body,
 * followed by a new CRC32. It also records the size of each rewritten frame. It must run before
 * GetIndex, which needs those sizes, and before Size and Samples hold real values. GetSetup writes
 * a TTA1 tag followed by the reader's stream parameters.
 */
using System;
using System.IO;
using System.Collections.Generic;

using TTA;

namespace QAX
{
    public class TTAOutputer
    {
        private Reader _reader;
        private ulong _size;
        private ulong _samples;
        private int[] _pidx;

        public TTAOutputer(Stream s)
        {
            _reader = new Reader(s);
            _size = 0;
            _samples = 0;
        }

        public ulong Size
        {
            get
            {
                return _size;
            }
        }

        public ulong Samples
        {
            get
            {
                return _samples;
            }
        }

        public ulong OutputContent(Stream os)
        {
            _reader.ReadHeader();

            int current = 0;

            _size = 0;
            _samples = _reader.Samples;

            List<int> size_list = new List<int>();
            while (true)
            {
                byte[] b = _reader.FetchFrameData();
                if (b == null) break;
                // Each frame ends with a 4-byte CRC32 over the bytes before it, so a frame shorter
                // than 4 bytes cannot hold one.
                if (b.Length < 4)
                {
                    throw new FormatError("Frame.Size");
                }
                int len = b.Length - 4;
                uint code = BitConverter.ToUInt32(b, len);
                QVorbis.CRC32 chk = new QVorbis.CRC32();
                if (chk.Generate(b, 0, len) != code)
                {
                    throw new FormatError("Frame.CRC");
                }

                byte flags = 0;
                if (current == 0)
                {
                    flags |= QAXWriter.F_START;
                }
                // F_END goes on the frame whose index is the last one the header predicts. With a
                // single frame, that frame carries both flags.
                if (current == _reader.Frames - 1)
                {
                    flags |= QAXWriter.F_END;
                }

                // The rewritten frame is the flags, then the body length written by
                // Utils.WriteArray, then the body without its old CRC. The new CRC covers all of
                // it.
                MemoryStream temp = new MemoryStream();
                using (BinaryWriter bw = new BinaryWriter(temp))
                {
                    bw.Write(flags);
                    Utils.WriteArray(bw, new int[] { len });
                    bw.Write(b, 0, len);
                }

                byte[] payload = temp.ToArray();

                QVorbis.CRC32 chk2 = new QVorbis.CRC32();
                byte[] dig2 = BitConverter.GetBytes(chk2.Generate(payload));

                os.Write(payload, 0, payload.Length);
                os.Write(dig2, 0, dig2.Length);

                // frame_len includes the 4-byte trailing CRC, so the recorded sizes step exactly
                // from one frame to the next.
                int frame_len = payload.Length + dig2.Length;
                _size += (ulong)frame_len;
                current++;

                size_list.Add(frame_len);
            }

            // The result of QAXContentWriter.Finish, not _size, is returned. QASWriter uses it as
            // the metadata offset after the zero page.
            ulong next_position = QAXContentWriter.Finish(os, _size, QAXWriter.PAGE_UNIT);
            _pidx = size_list.ToArray();
            return next_position;
        }

        public byte[] GetSetup()
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                byte[] prefix = { (byte)'T', (byte)'T', (byte)'A', (byte)'1' };
                bw.Write(prefix);
                // BinaryWriter writes these fields at their own widths: ushort, ushort, uint, then
                // int.
                bw.Write(_reader.Channels);
                bw.Write(_reader.BitsPerSample);
                bw.Write(_reader.SamplingRate);
                bw.Write(_reader.SamplesPerFrame);
            }
            return ms.ToArray();
        }

        public byte[] GetIndex()
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                Utils.WriteArray(bw, new int[] { _pidx.Length });
                Utils.WriteArray(bw, _pidx);
            }
            return ms.ToArray();
        }
    }    
}
