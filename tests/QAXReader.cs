/*
 * Parses what QAXMaker writes. A fixed header struct gives each section's position, size and table
 * offset. Each section splits into blobs by a table of variable-length integers at its end, and
 * item records resolve their string indices against the strings section. Any failed layout check
 * throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// Reads back what QAXMaker writes: the headers, and chunks split by their length tables.
static class QAXReader
{
    public class Item
    {
        public string Name;
        public string Type;
        public ulong Position;
        public ulong Size;
        public ulong Samples;
        public List<KeyValuePair<string, string>> Props = new List<KeyValuePair<string, string>>();
    }

    public static T Header<T>(byte[] file)
    {
        // Pinning keeps the array from moving while its leading bytes are copied into T. The file
        // must be at least as long as T.
        GCHandle h = GCHandle.Alloc(file, GCHandleType.Pinned);
        try { return Marshal.PtrToStructure<T>(h.AddrOfPinnedObject()); }
        finally { h.Free(); }
    }

    // The count of leading one bits in the first byte is the count of bytes that follow.
    public static ulong Number(byte[] b, ref int pos)
    {
        int extra = 0;
        // For example, 0xc0 0x00 0x02 has two leading ones, so two bytes follow. The first byte
        // keeps its 5 low bits (0), and 0x02 is shifted by 5 + 8 to give 0x4000.
        while ((b[pos] & (0x80 >> extra)) != 0)
            extra++;
        int shift = 7 - extra;
        ulong val = (ulong)(b[pos] & ((1 << shift) - 1));
        for (int x = 1; x <= extra; x++)
            val |= (ulong)b[pos + x] << (shift + 8 * (x - 1));
        pos += extra + 1;
        return val;
    }

    /// <summary>
    /// Blobs sit back to back from pos, and the table at pos + index holds a count and then each
    /// blob's length. For blobs of 3 and 5 bytes, index is 8 and the table 2, 3, 5 ends an 11-byte
    /// section.
    /// </summary>
    public static List<byte[]> Chunk(byte[] file, ulong pos, uint size, uint index)
    {
        Assert(index <= size);
        int p = (int)pos + (int)index;
        int count = (int)Number(file, ref p);
        List<byte[]> list = new List<byte[]>();
        int start = (int)pos;
        for (int i = 0; i < count; i++)
        {
            int len = (int)Number(file, ref p);
            byte[] item = new byte[len];
            Buffer.BlockCopy(file, start, item, 0, len);
            list.Add(item);
            start += len;
        }
        // The blobs must end exactly where the table starts, and the table must end exactly at the
        // section's end.
        Assert(start == (int)pos + (int)index && p == (int)pos + (int)size);
        return list;
    }

    public static List<Item> Items(byte[] file)
    {
        QAX.QAXHeader h = Header<QAX.QAXHeader>(file);
        List<string> strings = new List<string>();
        foreach (byte[] s in Chunk(file, h.StringsPos, h.StringsSize, h.StringsIndex))
            strings.Add(Encoding.UTF8.GetString(s));
        List<Item> items = new List<Item>();
        foreach (byte[] e in Chunk(file, h.ItemsPos, h.ItemsSize, h.ItemsIndex))
        {
            int p = 0;
            Item item = new Item();
            item.Type = strings[(int)Number(e, ref p)];
            item.Name = strings[(int)Number(e, ref p)];
            // The two fields between the name and the position are read and ignored.
            Number(e, ref p);
            Number(e, ref p);
            item.Position = Number(e, ref p);
            item.Size = Number(e, ref p);
            item.Samples = Number(e, ref p);
            ulong props = Number(e, ref p);
            for (ulong i = 0; i < props; i++)
            {
                string type = strings[(int)Number(e, ref p)];
                item.Props.Add(new KeyValuePair<string, string>(type, strings[(int)Number(e, ref p)]));
            }
            // Every byte of the record must be consumed.
            Assert(p == e.Length);
            items.Add(item);
        }
        return items;
    }

    static void Assert(bool condition)
    {
        if (!condition)
            throw new InvalidDataException("chunk layout");
    }
}
