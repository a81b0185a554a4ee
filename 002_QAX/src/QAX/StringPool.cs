/*
 * Interns strings. Add returns a stable index for each distinct string, and ToChunk writes every
 * string as UTF-8 back to back, followed by their byte lengths.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace QAX
{
    public class StringPool
    {
        private List<string> _list;
        /// <summary>
        /// Maps each string to its index in _list. Ordinal comparison keeps strings that differ
        /// only in case or culture rules separate.
        /// </summary>
        private SortedDictionary<string, int> _dict;

        //----

        public StringPool()
        {
            _list = new List<string>();
            _dict = new SortedDictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns the index first given to s. For example, Add("a"), Add("b"), Add("a") return 0,
        /// 1, 0. A null s throws from the dictionary lookup.
        /// </summary>
        public int Add(string s)
        {
            int i;
            if (_dict.TryGetValue(s, out i))
            {
                return i;
            }

            int n = _list.Count;
            _list.Add(s);
            _dict.Add(s, n);
            return n;
        }

        public Chunk ToChunk()
        {
            Chunk ch = new Chunk();

            MemoryStream ms = new MemoryStream();
            Encoding enc = Encoding.UTF8;
            int current_offset = 0;
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                string[] items = _list.ToArray();

                int[] lens = new int[items.Length];

                for (int i = 0; i < items.Length; i++)
                {
                    byte[] bytes = enc.GetBytes(items[i]);
                    bw.Write(bytes);
                    // Lengths are UTF-8 byte counts, not char counts, so the table slices
                    // non-ASCII text correctly.
                    lens[i] = bytes.Length;
                    current_offset += bytes.Length;
                }

                Utils.WriteLengths(bw, lens);
            }

            ch.Payload = ms.ToArray();
            ch.Index = current_offset;
            return ch;
        }
    }    
}
