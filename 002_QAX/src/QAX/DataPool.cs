/*
 * Collects raw byte arrays and serializes them into one Chunk: the items back to back, followed by
 * a length table written by Utils.WriteLengths.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace QAX
{
    public class DataPool
    {
        private List<byte[]> _list;

        //----

        public DataPool()
        {
            _list = new List<byte[]>();
        }

        /// <summary>
        /// Returns the zero-based slot of the new item. Nothing is merged, so adding the same array
        /// twice gives two slots.
        /// </summary>
        public int Add(byte[] d)
        {
            int n = _list.Count;
            _list.Add(d);
            return n;
        }

        public Chunk ToChunk()
        {
            Chunk ch = new Chunk();

            MemoryStream ms = new MemoryStream();
            int current_offset = 0;
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                byte[][] items = _list.ToArray();

                int[] lens = new int[items.Length];

                for (int i = 0; i < items.Length; i++)
                {
                    bw.Write(items[i]);
                    lens[i] = items[i].Length;
                    current_offset += items[i].Length;
                }

                Utils.WriteLengths(bw, lens);
            }

            ch.Payload = ms.ToArray();
            // Index is the byte offset where the length table starts. For example, items of 3 and
            // 5 bytes give 8.
            ch.Index = current_offset;

            return ch;
        }
    }    
}
