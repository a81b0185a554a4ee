/*
 * Collects ItemEntry records and serializes them into a Chunk. Each entry is encoded on its own,
 * the encodings are written back to back, and a length table from Utils.WriteLengths follows so
 * each entry can be located. An entry holds its Type, Name, Setup and Index values, then Position,
 * Size and Samples, then a property count and that many Type/Value pairs.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace QAX
{
    public class ItemPool
    {
        private List<ItemEntry> _list;

        //----

        public ItemPool()
        {
            _list = new List<ItemEntry>();
        }

        public void Add(ItemEntry e)
        {
            _list.Add(e);
        }

        private static byte[] ToArray(ItemEntry item)
        {
            MemoryStream ms = new MemoryStream();
            int idx;
            // The 32-byte buffer is reused for each group of values. Each group is flushed before
            // the next one starts again at offset 0, so only one group at a time has to fit.
            const int buflen = 32;
            byte[] buf = new byte[buflen];
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                idx = Utils.ToBinary((ulong)item.Type, buf, 0, buf.Length);
                idx += Utils.ToBinary((ulong)item.Name, buf, idx, buf.Length - idx);
                idx += Utils.ToBinary((ulong)item.Setup, buf, idx, buf.Length - idx);
                idx += Utils.ToBinary((ulong)item.Index, buf, idx, buf.Length - idx);
                w.Write(buf, 0, idx);

                idx = Utils.ToBinary(item.Position, buf, 0, buf.Length);
                idx += Utils.ToBinary(item.Size, buf, idx, buf.Length - idx);
                idx += Utils.ToBinary(item.Samples, buf, idx, buf.Length - idx);
                w.Write(buf, 0, idx);

                // A null Props is encoded as count 0, which gives the same bytes as an empty
                // array.
                if (item.Props == null)
                {
                    idx = Utils.ToBinary(0, buf, 0, buf.Length);
                    w.Write(buf, 0, idx);
                }
                else
                {
                    idx = Utils.ToBinary((ulong)item.Props.Length, buf, 0, buf.Length);
                    w.Write(buf, 0, idx);
                    for (int i = 0; i < item.Props.Length; i++)
                    {
                        idx = Utils.ToBinary((ulong)item.Props[i].Type, buf, 0, buf.Length);
                        idx += Utils.ToBinary((ulong)item.Props[i].Value, buf, idx, buf.Length - idx);
                        w.Write(buf, 0, idx);
                    }
                }
            }
            return ms.ToArray();
        }

        public Chunk ToChunk()
        {
            Chunk ch = new Chunk();

            MemoryStream ms = new MemoryStream();
            int current_offset = 0;
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                ItemEntry[] items = _list.ToArray();

                int[] lens = new int[items.Length];

                for (int i = 0; i < items.Length; i++)
                {
                    // Entries are encoded one by one so that each encoding's length can go into
                    // the table.
                    byte[] bytes = ToArray(items[i]);
                    bw.Write(bytes);
                    lens[i] = bytes.Length;
                    current_offset += bytes.Length;
                }

                Utils.WriteLengths(bw, lens);
            }

            ch.Payload = ms.ToArray();
            // Index is the offset of the length table, which equals the sum of all the entry
            // encodings.
            ch.Index = current_offset;

            return ch;
        }
    }    
}
