/*
 * Reads an OVK archive: a uint32 entry count, then 16-byte records of size, offset, sequence and
 * samples, decoded by BitConverter in machine byte order. CreateStream copies one entry's bytes
 * into a MemoryStream. It needs a stream that supports seeking, and ReadHeader must run first.
 */
using System;
using System.IO;

namespace VA
{
    public class OVKReader
    {
        private Stream _s;
        private OVKItem[] _items;

        public OVKReader(Stream s)
        {
            _s = s;
        }

        public void ReadHeader()
        {
            byte[] buf = new byte[16];

            // ReadExactly throws at end of stream instead of returning fewer bytes.
            _s.ReadExactly(buf, 0, 4);
            uint count = BitConverter.ToUInt32(buf, 0);
            _items = new OVKItem[count];
            for (uint i = 0; i < count; i++)
            {
                _s.ReadExactly(buf, 0, 16);
                _items[i].Size = BitConverter.ToUInt32(buf, 0);
                _items[i].Offset = BitConverter.ToUInt32(buf, 4);
                _items[i].Sequence = BitConverter.ToUInt32(buf, 8);
                _items[i].Samples = BitConverter.ToUInt32(buf, 12);
            }
        }

        public int Count
        {
            get
            {
                return _items.Length;
            }
        }

        public string GetName(int index)
        {
            // Names are the sequence number as decimal text.
            return _items[index].Sequence.ToString();
        }

        public Stream CreateStream(int index)
        {
            byte[] bytes = new byte[_items[index].Size];
            // The offset is absolute from the start of the stream.
            _s.Seek(_items[index].Offset, SeekOrigin.Begin);
            _s.ReadExactly(bytes, 0, bytes.Length);
            return new MemoryStream(bytes);
        }
    }
}
