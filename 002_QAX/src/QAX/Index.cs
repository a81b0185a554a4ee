/*
 * Serializes IndexEntry records into a byte array: an entry count, then each entry's Size,
 * Duration and Offset, all encoded with Utils.ToBinary.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace QAX
{
    public class Index
    {
        private List<IndexEntry> _list;

        //----

        public Index()
        {
            _list = new List<IndexEntry>();
        }

        public void Add(IndexEntry e)
        {
            _list.Add(e);
        }

        public byte[] ToArray()
        {
            MemoryStream ms = new MemoryStream();
            // 24 bytes hold the three encoded values of one entry. Each ToBinary call gets only
            // the space left after the one before, and its return advances idx.
            const int buflen = 24;
            byte[] buf = new byte[buflen];

            using (BinaryWriter w = new BinaryWriter(ms))
            {
                IndexEntry[] items = _list.ToArray();
                int idx;
                idx = Utils.ToBinary((ulong)items.Length, buf, 0, buf.Length);
                w.Write(buf, 0, idx);

                for (int i = 0; i < items.Length; i++)
                {
                    idx = Utils.ToBinary((ulong)items[i].Size, buf, 0, buf.Length);
                    idx += Utils.ToBinary((ulong)items[i].Duration, buf, idx, buf.Length - idx);
                    idx += Utils.ToBinary((ulong)items[i].Offset, buf, idx, buf.Length - idx);
                    w.Write(buf, 0, idx);
                }
            }
            return ms.ToArray();
        }
    }    
}
