/*
 * Pools codec setup blobs and serializes them into a Chunk. The id+setup overload joins the two
 * packets, hashes them with SHA-1, and returns the existing slot when the key matches, so
 * identical setups share one index. The payload-only overload always appends. ToChunk writes each
 * entry as an optional hash with encoded id and setup sizes, then the payload, and ends with a
 * length table. MakeSetup builds the same hashed record for a single setup, without pooling.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace QAX
{
    public class SetupPool
    {
        private List<Setup> _list;

        //----

        public SetupPool()
        {
            _list = new List<Setup>();
        }

        public int Add(byte[] id, byte[] setup)
        {
            byte[] bytes = new byte[id.Length + setup.Length];
            Buffer.BlockCopy(id, 0, bytes, 0, id.Length);
            Buffer.BlockCopy(setup, 0, bytes, id.Length, setup.Length);

            System.Security.Cryptography.SHA1Managed hash;
            hash = new System.Security.Cryptography.SHA1Managed();
            byte[] digest = hash.ComputeHash(bytes);
            string key = Utils.ToString(digest);
            // A linear scan over the existing keys. On a match, the earlier index is returned and
            // the new bytes are dropped.
            for (int i = 0; i < _list.Count; i++)
            {
                if (_list[i].Key == key) return i;
            }

            int n = _list.Count;
            Setup s = default(Setup);
            s.Key = key;
            s.Hash = digest;
            s.IdSize = id.Length;
            s.SetupSize = setup.Length;
            s.Payload = bytes;
            _list.Add(s);
            return n;
        }

        public int Add(byte[] payload)
        {
            int n = _list.Count;
            // Entries added this way have no Hash or Key. ToChunk writes them without the prefix,
            // and the id+setup overload never matches them.
            Setup s = default(Setup);
            s.Payload = payload;
            _list.Add(s);
            return n;
        }

        public Chunk ToChunk()
        {
            Chunk ch = new Chunk();

            MemoryStream ms = new MemoryStream();
            int current_offset = 0;

            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                Setup[] items = _list.ToArray();

                int[] lens = new int[items.Length];

                // 16 bytes hold the two encoded sizes.
                byte[] buf = new byte[16];
                for (int i = 0; i < items.Length; i++)
                {
                    //  ハッシュ値を付ける場合
                    int len = 0;
                    // Only entries from the id+setup overload carry a Hash. They get the 20-byte
                    // SHA-1 digest and the encoded sizes before the payload.
                    if (items[i].Hash != null)
                    {
                        bw.Write(items[i].Hash);
                        len += items[i].Hash.Length;

                        int a = Utils.ToBinary((ulong)items[i].IdSize, buf, 0, buf.Length);
                        int b = Utils.ToBinary((ulong)items[i].SetupSize, buf, a, buf.Length - a);
                        bw.Write(buf, 0, a + b);
                        len += a + b;
                    }

                    bw.Write(items[i].Payload);
                    len += items[i].Payload.Length;

                    // len counts the prefix plus the payload, so each table entry is the full
                    // record size: digest, encoded sizes and id+setup bytes.
                    lens[i] = len;
                    current_offset += len;
                }

                Utils.WriteLengths(bw, lens);
            }
            ch.Payload = ms.ToArray();
            ch.Index = current_offset;

            return ch;
        }

        /// <summary>
        /// Produces the same layout as a hashed ToChunk record: the digest, the encoded id and
        /// setup lengths, then the id bytes followed by the setup bytes.
        /// </summary>
        public static byte[] MakeSetup(byte[] id, byte[] setup)
        {
            byte[] bytes = new byte[id.Length + setup.Length];
            Buffer.BlockCopy(id, 0, bytes, 0, id.Length);
            Buffer.BlockCopy(setup, 0, bytes, id.Length, setup.Length);

            System.Security.Cryptography.SHA1Managed hash;
            hash = new System.Security.Cryptography.SHA1Managed();
            byte[] digest = hash.ComputeHash(bytes);

            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(digest);
                byte[] buf = new byte[16];
                int a = Utils.ToBinary((ulong)id.Length, buf, 0, buf.Length);
                int b = Utils.ToBinary((ulong)setup.Length, buf, a, buf.Length - a);
                w.Write(buf, 0, a + b);
                w.Write(bytes);
            }
            return ms.ToArray();
        }
    }    
}
