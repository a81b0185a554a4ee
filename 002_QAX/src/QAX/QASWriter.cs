/*
 * Writes one QAS stream holding a single audio content. Prepare records the start position and
 * reserves a 256-byte zero page. AddVorbisContent or AddTTAContent then writes the content after
 * that page, follows it with a metadata chunk of setup plus index, and fills the header fields.
 * Finish marshals the header and seeks back to write it over the zero page. The calls must come in
 * that order, and the target stream must support seeking.
 */
using System;
using System.IO;

namespace QAX
{
    public class QASWriter
    {
        /// <summary>
        /// Size of the reserved header area. Every ContentPos is set to this value.
        /// </summary>
        private const int ZERO_PAGE = 256;
        private const int PAGE_UNIT = 4096;

        private const byte F_START = 1;//!< コンテンツの先頭
        private const byte F_END = 2;  //!< コンテンツの終端

        private Stream _s;

        private QASHeader _header;
        private long _position;

        public QASWriter(Stream s)
        {
            _s = s;
            _header = new QASHeader();
            // Fixed-size byte arrays that ToBytes fills later. Bytes past the written text stay
            // zero.
            _header.Signature = new byte[4];
            _header.Format = new byte[12];

            _position = 0;
        }

        public void Prepare()
        {
            // Records where the header belongs so that Finish can seek back to it. The zero page
            // holds that space until then.
            _position = _s.Position;

            byte[] zero = new byte[ZERO_PAGE];
            _s.Write(zero, 0, zero.Length);
        }

        public void AddVorbisContent(Stream s)
        {
            QOgg.Checker ck = new QOgg.Checker(s);
            // ReadSetup leaves the id and setup packets in Id and Setup. They configure the Vorbis
            // checker and are stored again in the metadata.
            ck.ReadSetup();
            byte[] id = ck.Id;
            byte[] setup = ck.Setup;

            using (QVorbis.Setup stp = new QVorbis.Setup())
            {
                stp.Create(id, setup);
                using (QVorbis.Checker chk = new QVorbis.Checker())
                {
                    chk.Setup(stp);

                    QAXContentWriter cw = new QAXContentWriter(_s);

                    ulong seq_end_granule = 0;
                    ulong seq_len = 0;

                    while (ck.ReadPage())
                    {
                        byte[][] packets = ck.Packets;
                        ulong ck_granule = ck.GranulePosition;
                        uint ck_flags = ck.Flags;

                        int len = 0;
                        int first_packet_len = 0;
                        for (int i = 0; i < packets.Length; i++)
                        {
                            byte[] bytes = packets[i];
                            // Check's result for each packet is summed into len. The first
                            // packet's value is also kept on its own and passed to the content
                            // writer.
                            int x = chk.Check(bytes);
                            if (i == 0) first_packet_len = x;
                            len += x;
                        }

                        byte flg = 0;
                        // F_START is set on every page written while seq_len is still zero, such
                        // as the first page.
                        if (seq_len == 0)
                        {
                            flg |= F_START;
                        }
                        // An Ogg end-of-stream page gets F_END and supplies the granule position
                        // used as the sample total.
                        if ((ck_flags & QOgg.Header.HT_EOS) != 0)
                        {
                            flg |= F_END;
                        }

                        cw.Write(packets, flg, len, first_packet_len);

                        if ((ck_flags & QOgg.Header.HT_EOS) != 0)
                        {
                            seq_end_granule = ck_granule;
                        }
                        seq_len += (ulong)len;
                    }

                    // When no EOS page set a granule, or the EOS granule was 0, the summed
                    // per-page counts become the sample total.
                    if (seq_end_granule == 0) seq_end_granule = seq_len;

                    // size is used as the distance from the zero page to the metadata, so the
                    // metadata chunk must be written right after what Finish leaves in the stream.
                    ulong size = cw.Finish(ZERO_PAGE);

                    // Write MetaData Chunk
                    byte[] setupBytes = SetupPool.MakeSetup(id, setup);
                    byte[] indexBytes = cw.GetIndex();
                    Chunk ch = MakeMetaDataChunk(setupBytes, indexBytes);
                    _s.Write(ch.Payload, 0, ch.Payload.Length);

                    // The Format field gets an ASCII codec tag, zero-padded to 12 bytes.
                    ToBytes(_header.Format, "vorbis");

                    _header.Samples = seq_end_granule;
                    _header.ContentPos = ZERO_PAGE;
                    _header.ContentSize = cw.Size;
                    _header.MetaDataPos = ZERO_PAGE + size;
                    _header.MetaDataSize = (uint)(ch.Payload.Length);
                    // MetaDataIndex is the offset of the length table inside the metadata chunk.
                    // For example, 30 setup bytes plus 12 index bytes give 42.
                    _header.MetaDataIndex = (uint)ch.Index;
                }
            }
        }

        public void AddTTAContent(Stream s)
        {
            TTAOutputer cw = new TTAOutputer(s);
            // contsize plays the same role as size in the Vorbis path: it is the metadata offset
            // counted from the zero page.
            ulong contsize = cw.OutputContent(_s);
            byte[] setupBytes = cw.GetSetup();
            byte[] indexBytes = cw.GetIndex();
            Chunk ch = MakeMetaDataChunk(setupBytes, indexBytes);
            _s.Write(ch.Payload, 0, ch.Payload.Length);

            ToBytes(_header.Format, "TTA1");

            _header.Samples = cw.Samples;
            _header.ContentPos = ZERO_PAGE;
            _header.ContentSize = cw.Size;
            _header.MetaDataPos = ZERO_PAGE + contsize;
            _header.MetaDataSize = (uint)(ch.Payload.Length);
            _header.MetaDataIndex = (uint)ch.Index;
        }

        public void Finish()
        {
            ToBytes(_header.Signature, "QAS1");
            // This is the struct's unmanaged size, and it is what gets written over the zero page.
            // It must not exceed 256, or it would overwrite the start of the content.
            int count = System.Runtime.InteropServices.Marshal.SizeOf(typeof(QASHeader));
            byte[] bytes = new byte[count];
            // Pinning gives StructureToPtr a fixed address inside the managed array. Freeing the
            // handle in finally releases the pin even if marshalling throws.
            System.Runtime.InteropServices.GCHandle hdl = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                IntPtr ptr = hdl.AddrOfPinnedObject();
                System.Runtime.InteropServices.Marshal.StructureToPtr(_header, ptr, false);
            }
            finally
            {
                hdl.Free();
            }

            // After this write, the stream is left just past the header rather than at its end.
            _s.Seek(_position, SeekOrigin.Begin);
            _s.Write(bytes, 0, bytes.Length);
        }

        //--
        private static void ToBytes(byte[] buf, string text)
        {
            // Each char is cut to one byte. The callers pass short ASCII tags that fit within the
            // target array.
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                buf[i] = (byte)ch;
            }
        }

        /// <summary>
        /// Lays out the setup bytes, then the index bytes, then a two-entry length table. Index
        /// marks where that table begins.
        /// </summary>
        private static Chunk MakeMetaDataChunk(byte[] setup, byte[] index)
        {
            Chunk ch = new Chunk();

            MemoryStream ms = new MemoryStream();
            int current_offset = 0;
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                int[] lens = new int[2];

                lens[0] = setup.Length;
                bw.Write(setup);
                current_offset += lens[0];

                lens[1] = index.Length;
                bw.Write(index);
                current_offset += lens[1];

                Utils.WriteLengths(bw, lens);
            }

            ch.Payload = ms.ToArray();
            ch.Index = current_offset;
            return ch;
        }
    }    
}
