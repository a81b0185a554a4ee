/*
 * Builds a QAX container on a seekable stream, and the calls must come in order. Prepare reserves
 * a 4096-byte header page at the current position. Each Add call appends one track's content plus
 * padding and registers its name, setup bytes and packet index in shared pools. Finish writes
 * those pools as page-padded chunks, then seeks back and overwrites the reserved page with the
 * header. _cposition counts bytes written after the reserved page and supplies every stored
 * offset.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QAX
{
    public class QAXWriter
    {
        /// <summary>
        /// Size of the reserved header page. Every offset stored in the header adds it, because
        /// _cposition starts counting after this page.
        /// </summary>
        private const int ZERO_PAGE = 4096;
        public const int PAGE_UNIT = 4096;
        public const byte F_START = 1;
        public const byte F_END = 1 << 1;

        private Stream _s;
        private long _position;
        private StringPool _strings;
        private SetupPool _setups;
        private DataPool _indexs;
        private ItemPool _items;
        private ulong _cposition;
        /// <summary>
        /// Optional. If it is set before the Add calls, each track takes its properties from it;
        /// otherwise Props stays null.
        /// </summary>
        private PropertyBag _props;

        public QAXWriter(Stream s)
        {
            _s = s;
            _position = 0;
            _strings = new StringPool();
            _setups = new SetupPool();
            _indexs = new DataPool();
            _items = new ItemPool();
            _cposition = 0;
            _props = null;
        }

        public void SetupPropertyBag(PropertyBag bag)
        {
            _props = bag;
        }

        public void Prepare()
        {
            // Finish seeks back to this saved position to write the header.
            _position = _s.Position;
            // temporary header region
            byte[] temporary = new byte[ZERO_PAGE];
            _s.Write(temporary, 0, temporary.Length);
        }

        public void AddVorbisContent(string name, Stream s)
        {
            // The Ogg identification and setup headers are read first, so the Vorbis checker is
            // built before any audio page arrives.
            QOgg.Checker oc = new QOgg.Checker(s);
            oc.ReadSetup();
            byte[] id = oc.Id;
            byte[] setup = oc.Setup;
            using (QVorbis.Setup qs = new QVorbis.Setup()) {
                qs.Create(id, setup);
                using (QVorbis.Checker qc = new QVorbis.Checker()) {
                    qc.Setup(qs);
                    QAXContentWriter cw = new QAXContentWriter(_s);
                    // calculate duration
                    ulong totalSamples = 0;
                    ulong countedSamples = 0;
                    while (oc.ReadPage()) {
                        byte[][] ps = oc.Packets;
                        ulong pos = oc.GranulePosition;
                        uint flags = oc.Flags;
                        int samples = 0;
                        int offset = 0;
                        for (int i = 0; i < ps.Length; i++) {
                            byte[] pk = ps[i];
                            // Check returns each packet's sample count. The first packet's count
                            // becomes the record's offset, and the sum becomes its duration.
                            int v = qc.Check(pk);
                            if (i == 0)
                                offset = v;
                            samples += v;
                        }
                        byte f = 0;
                        // F_START marks every page read before any samples are counted, so leading
                        // pages that decode to zero samples keep the flag too.
                        if (countedSamples == 0)
                            f |= F_START;
                        if ((flags & QOgg.Header.HT_EOS) != 0)
                            f |= F_END;
                        cw.Write(ps, f, samples, offset);
                        // The granule position of the end-of-stream page becomes the total.
                        // Without such a page the summed counts are used instead, so pages of 1024
                        // and 960 samples give 1984.
                        if ((flags & QOgg.Header.HT_EOS) != 0)
                            totalSamples = pos;
                        countedSamples += (ulong)samples;
                    }
                    if (totalSamples == 0)
                        totalSamples = countedSamples;


                    // finish
                    ulong cs = cw.Finish();
                    // The pool numbers returned here link the item to its type string, name, setup
                    // bytes and packet index.
                    int qid = _strings.Add("vorbis");
                    int qname = _strings.Add(name);
                    int qsetup = _setups.Add(id, setup);
                    int qindex = _indexs.Add(cw.GetIndex());
                    ItemEntry entry = new ItemEntry();
                    entry.Key = name;
                    entry.Type = qid;
                    entry.Name = qname;
                    entry.Setup = qsetup;
                    entry.Index = qindex;
                    // Position is read before _cposition moves by the padded length cs, while Size
                    // keeps the unpadded cw.Size.
                    entry.Position = _cposition;
                    entry.Size = cw.Size;
                    entry.Samples = totalSamples;
                    entry.Props = null;
                    if (_props != null) {
                        entry.Props = _props.GetProperty(name, _strings);
                    }
                    _items.Add(entry);
                    _cposition += cs;
                }
            }
        }

        public void AddTTAContent(string name, Stream s)
        {
            TTAOutputer to = new TTAOutputer(s);
            // The outputer writes the track directly into the container stream, and its returned
            // length moves _cposition past the track.
            ulong cs = to.OutputContent(_s);

            // strings     

            int qid = _strings.Add("TTA1");
            int qname = _strings.Add(name);
            int qsetup = _setups.Add(to.GetSetup());
            int qindex = _indexs.Add(to.GetIndex());
            ItemEntry entry = new ItemEntry();
            entry.Key = name;
            entry.Type = qid;
            entry.Name = qname;
            entry.Setup = qsetup;
            entry.Index = qindex;
            entry.Position = _cposition;
            entry.Size = to.Size;
            entry.Samples = to.Samples;
            entry.Props = null;
            if (_props != null) {
                entry.Props = _props.GetProperty(name, _strings);
            }
            _items.Add(entry);
            _cposition += cs;
        }
        /// <summary>
        /// This must be the last call. All chunks are built first so the header can hold each
        /// chunk's size and Index value.
        /// </summary>
        public void Finish()
        {
            Chunk citems = _items.ToChunk();
            Chunk cstrings = _strings.ToChunk();
            Chunk csetups = _setups.ToChunk();
            Chunk cindexs = _indexs.ToChunk();

            // write chunks and unit area
            ulong cItemsPos = _cposition;
            // Each chunk starts where the previous padded chunk ended. Example: 8192 bytes of
            // content and a 100-byte items chunk put strings at 12288, which is stored as 16384
            // once ZERO_PAGE is added.
            _cposition += (ulong)WriteChunk(citems);
            ulong cStringsPos = _cposition;
            _cposition += (ulong)WriteChunk(cstrings);
            ulong cSetupsPos = _cposition;
            _cposition += (ulong)WriteChunk(csetups);
            ulong cIndexsPos = _cposition;
            _cposition += (ulong)WriteChunk(cindexs);

            QAXHeader block = new QAXHeader();
            block.Signature = ChunkId("QAX1");
            // chunks
            block.ContentPos = ZERO_PAGE;
            // ContentSize is the padded length of all tracks, because the items chunk follows them
            // directly.
            block.ContentSize = cItemsPos;
            block.ItemsPos = cItemsPos + ZERO_PAGE;
            block.ItemsSize = (uint)citems.Payload.Length;
            block.ItemsIndex = (uint)citems.Index;
            block.StringsPos = cStringsPos + ZERO_PAGE;
            block.StringsSize = (uint)cstrings.Payload.Length;
            block.StringsIndex = (uint)cstrings.Index;
            block.SetupsPos = cSetupsPos + ZERO_PAGE;
            block.SetupsSize = (uint)csetups.Payload.Length;
            block.SetupsIndex = (uint)csetups.Index;
            block.IndexsPos = cIndexsPos + ZERO_PAGE;
            block.IndexsSize = (uint)cindexs.Payload.Length;
            block.IndexsIndex = (uint)cindexs.Index;


            int size = Marshal.SizeOf(typeof(QAXHeader)); 
            byte[] buffer = new byte[size];
            // The buffer is pinned so StructureToPtr can copy into it. The finally block releases
            // the pin even if marshalling throws.
            GCHandle h = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try {
                IntPtr p = h.AddrOfPinnedObject();
                Marshal.StructureToPtr(block, p, false);
            } finally {
                h.Free();
            }
            // Afterwards the stream is left just past the header, not at its end.
            _s.Seek(_position, SeekOrigin.Begin);
            _s.Write(buffer, 0, buffer.Length);
        }


        /// <summary>
        /// Pads with 0xff up to the next multiple of PAGE_UNIT and returns the padded length. A
        /// 100-byte payload gets 3996 padding bytes and returns 4096; an empty payload writes
        /// nothing and returns 0.
        /// </summary>
        private int WriteChunk(Chunk c)
        {
            byte[] p = c.Payload;
            _s.Write(p, 0, p.Length);
            // fill the rest of the unit area
            int pageLength = (p.Length + PAGE_UNIT - 1) / PAGE_UNIT * PAGE_UNIT;
            int diff = pageLength - p.Length;
            if (diff > 0) {
                byte[] zero = new byte[diff];
                for (int i = 0; i < zero.Length; i++)
                    zero[i] = 0xff;
                _s.Write(zero, 0, zero.Length);
            }
            return pageLength;
        }

        /// <summary>
        /// Places id[0] in the lowest byte, so a little-endian write stores the characters in
        /// string order. The string needs at least four characters.
        /// </summary>
        private static uint ChunkId(string id)
        {
            uint sign = 0;
            sign |= (uint)id[0];
            sign |= (uint)id[1] << 8;
            sign |= (uint)id[2] << 16;
            sign |= (uint)id[3] << 24;
            return sign;
        }
    }

    public class QAXContentWriter
    {
        private const ulong PAGE_UNIT = 4096;

        private Stream _s;
        private ulong _total;
        private Index _index;

        public QAXContentWriter(Stream s)
        {
            _s = s;
            _total = 0;
            _index = new Index();
        }

        public Index Index {
            get { return _index; }
        }

        public ulong Size {
            get {
                return _total;
            }
        }

        /// <summary>
        /// Record layout is a flag byte, the packet count and lengths as ToBinary numbers, the
        /// packet bytes, then a CRC footer. Packets of 30 and 200 bytes give a payload of
        /// 1+1+1+2+230 = 235 bytes.
        /// </summary>
        public void Write(byte[][] packets, byte flag, int duration, int offset)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            int[] lens = new int[packets.Length];
            for (int i = 0; i < lens.Length; i++) {
                lens[i] = packets[i].Length;
            }
            using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(ms)) {
                bw.Write(flag);
                QAX.Utils.WriteLengths(bw, lens);
                for (int i = 0; i < packets.Length; i++) {
                    bw.Write(packets[i]);
                }
            }
            byte[] payload = ms.ToArray();
            QVorbis.CRC32 crc32 = new QVorbis.CRC32();
            byte[] footer = BitConverter.GetBytes(crc32.Generate(payload));

            IndexEntry entry = new IndexEntry();
            // The footer is counted here, so summing index sizes gives each record's offset within
            // the track.
            entry.Size = payload.Length + footer.Length;
            entry.Duration = duration;
            entry.Offset = offset;
            _index.Add(entry);
            _total += (ulong)(payload.Length + footer.Length);
            _s.Write(payload, 0, payload.Length);
            _s.Write(footer, 0, footer.Length);
        }

        public ulong Finish()
        {
            return this.Finish(PAGE_UNIT);
        }

        public ulong Finish(ulong unit)
        {
            // Rounds _total up to a multiple of unit and fills the gap with 0xff. Size still
            // reports the unpadded total, and a unit of zero divides by zero.
            ulong pageLength = ((_total + unit - 1) / unit) * unit;
            int diff = (int)(pageLength - _total);
            if (diff > 0) {
                byte[] zero = new byte[diff];
                for (int i = 0; i < zero.Length; i++)
                    zero[i] = 0xff;
                _s.Write(zero, 0, zero.Length);
            }
            return pageLength;
        }

        public static ulong Finish(System.IO.Stream s, ulong total, ulong unit)
        {
            ulong pageLength = ((total + unit - 1) / unit) * unit;
            int diff = (int)(pageLength - total);
            if (diff > 0) {
                byte[] zero = new byte[diff];
                for (int i = 0; i < zero.Length; i++)
                    zero[i] = 0xff;
                s.Write(zero, 0, zero.Length);
            }
            return pageLength;
        }

        public byte[] GetIndex()
        {
            return _index.ToArray();
        }
    }
}
