/*
 * Runs QAXMaker as a child process on a fresh folder of two Ogg Vorbis tracks and one TTA track.
 * The archive or per-track files are then read back through QAXReader to check layout, alignment,
 * item order, sample counts, properties and index sums. The remaining tests call the
 * variable-length encoder, TTA reader, setup pool and property bag in process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class QAXTests
{
    /// <summary>
    /// Compared with the header's Signature field.
    /// </summary>
    const uint QAX1 = 0x31584151;

    // A folder with two .ogg tracks and one .tta track.
    static string SourceFolder()
    {
        string dir = Programs.TempFolder();
        foreach (string name in new[] { "stereo.ogg", "mono.ogg", "tone.tta" })
            File.Copy(Programs.Data(name), Path.Combine(dir, name));
        return dir;
    }

    static byte[] Make(string work, out string err, params string[] args)
    {
        // The output path is relative, so the archive lands in the work folder, which is given as
        // the working directory.
        Programs.Run("QAXMaker", work, out err, args);
        return File.ReadAllBytes(Path.Combine(work, "out.qax"));
    }

    static string[] Sorted(string[] names)
    {
        // Sorts in place in ordinal order, so the comparison does not depend on the order GetFiles
        // returns.
        Array.Sort(names, StringComparer.Ordinal);
        return names;
    }

    static QAXReader.Item Find(List<QAXReader.Item> items, string name)
    {
        return items.Find(i => i.Name == name);
    }

    [Fact]
    public void ArchiveHoldsEveryTrackOfTheFolder()
    {
        string err;
        byte[] file = Make(Programs.TempFolder(), out err, "out.qax", "-s", SourceFolder());
        QAX.QAXHeader h = QAXReader.Header<QAX.QAXHeader>(file);
        Assert.Equal(QAX1, h.Signature);
        // Content starts at the first 4096-byte boundary and the items section follows it
        // directly. The later sections come in a fixed order, each aligned to 4096.
        Assert.Equal(4096UL, h.ContentPos);
        Assert.Equal(h.ContentPos + h.ContentSize, h.ItemsPos);
        Assert.True(h.ItemsPos < h.StringsPos && h.StringsPos < h.SetupsPos && h.SetupsPos < h.IndexsPos);
        foreach (ulong pos in new[] { h.ItemsPos, h.StringsPos, h.SetupsPos, h.IndexsPos })
            Assert.Equal(0UL, pos % 4096);
        // There is one setup blob and one index blob per track.
        Assert.Equal(3, QAXReader.Chunk(file, h.SetupsPos, h.SetupsSize, h.SetupsIndex).Count);
        Assert.Equal(3, QAXReader.Chunk(file, h.IndexsPos, h.IndexsSize, h.IndexsIndex).Count);

        List<QAXReader.Item> items = QAXReader.Items(file);
        Assert.Equal(3, items.Count);
        // The TTA track is last, while the two Ogg tracks are found by name because their order is
        // not fixed by the test.
        Assert.Equal("tone", items[2].Name);
        Assert.Equal("TTA1", items[2].Type);
        Assert.Equal(3307UL, items[2].Samples);
        QAXReader.Item stereo = Find(items, "stereo");
        QAXReader.Item mono = Find(items, "mono");
        Assert.Equal("vorbis", stereo.Type);
        Assert.Equal("vorbis", mono.Type);
        // A Vorbis item's sample count is the stream length from its final granule position.
        Assert.Equal(Programs.LastGranule("stereo.ogg"), stereo.Samples);
        Assert.Equal(Programs.LastGranule("mono.ogg"), mono.Samples);

        ulong next = 0;
        foreach (QAXReader.Item item in items)
        {
            Assert.Equal(next, item.Position);
            Assert.Empty(item.Props);
            // Each frame starts with its flag byte; the first frame of a track is marked as such.
            Assert.Equal(1, file[(int)(h.ContentPos + item.Position)] & 1);
            // Each track starts at the running total of the earlier sizes, each rounded up to
            // 4096. A 5000-byte track moves the next start to (5000 + 4095) / 4096 × 4096 = 8192,
            // and the padded total must equal ContentSize.
            next += (item.Size + 4095) / 4096 * 4096;
        }
        Assert.Equal(h.ContentSize, next);
    }

    [Fact]
    public void PropertyFileGivesEachTrackItsPropertiesAndSkipsBadLines()
    {
        string work = Programs.TempFolder();
        // Lines are tab-separated name, key and value. The fourth line has only two columns, and
        // the comment line still counts toward its number.
        File.WriteAllText(Path.Combine(work, "props.txt"),
            "# comment\nstereo\ttitle\tSine\nstereo\tartist\tA\nmono only two\tcolumns\ntone\tartist\tB\n");
        string err;
        byte[] file = Make(work, out err, "out.qax", "-p", "props.txt", "-s", SourceFolder());
        Assert.Contains("props.txt(4): Invalid Value.", err);

        List<QAXReader.Item> items = QAXReader.Items(file);
        // Stereo's properties come back with artist before title, not in file order. Mono gets
        // none because its only line was rejected.
        Assert.Equal(new[] { new KeyValuePair<string, string>("artist", "A"), new KeyValuePair<string, string>("title", "Sine") },
            Find(items, "stereo").Props);
        Assert.Empty(Find(items, "mono").Props);
        Assert.Equal(new[] { new KeyValuePair<string, string>("artist", "B") }, Find(items, "tone").Props);
    }

    [Fact]
    public void OvkPackStreamsFollowTheFolderTracks()
    {
        byte[] a = File.ReadAllBytes(Programs.Data("stereo.ogg"));
        byte[] b = File.ReadAllBytes(Programs.Data("mono.ogg"));
        string work = Programs.TempFolder();
        using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(work, "pack.ovk"))))
        {
            // The pack is an entry count, then four ints per entry (length, offset, a number,
            // zero), then the streams. The 4-byte count plus two 16-byte entries put the first
            // stream at offset 36.
            w.Write(2);
            w.Write(a.Length); w.Write(36); w.Write(7); w.Write(0);
            w.Write(b.Length); w.Write(36 + a.Length); w.Write(12); w.Write(0);
            w.Write(a);
            w.Write(b);
        }
        string err;
        List<QAXReader.Item> items = QAXReader.Items(Make(work, out err, "out.qax", "-s", SourceFolder(), "-ovk", "pack.ovk"));
        // The pack's streams follow the three folder tracks, each named by the decimal form of its
        // entry's third int.
        Assert.Equal(5, items.Count);
        Assert.Equal("7", items[3].Name);
        Assert.Equal("12", items[4].Name);
        Assert.Equal("vorbis", items[4].Type);
        Assert.Equal(Programs.LastGranule("stereo.ogg"), items[3].Samples);
        Assert.Equal(Programs.LastGranule("mono.ogg"), items[4].Samples);
    }

    [Fact]
    public void QasModeWritesOneFilePerTrack()
    {
        string work = Programs.TempFolder();
        string err;
        // With -qas, the maker writes one file per track into the working folder, named after the
        // track.
        Programs.Run("QAXMaker", work, out err, "-qas", SourceFolder());
        Assert.Equal(new[] { "mono.qas", "stereo.qas", "tone.qas" },
            Sorted(Array.ConvertAll(Directory.GetFiles(work), Path.GetFileName)));

        foreach (string name in new[] { "stereo", "tone" })
        {
            byte[] file = File.ReadAllBytes(Path.Combine(work, name + ".qas"));
            QAX.QASHeader h = QAXReader.Header<QAX.QASHeader>(file);
            bool tta = name == "tone";
            Assert.Equal("QAS1", Encoding.ASCII.GetString(h.Signature));
            Assert.Equal(tta ? "TTA1" : "vorbis", Encoding.ASCII.GetString(h.Format).TrimEnd('\0'));
            Assert.Equal(tta ? 3307UL : Programs.LastGranule("stereo.ogg"), h.Samples);
            Assert.Equal(256UL, h.ContentPos);
            Assert.True(h.MetaDataPos >= h.ContentPos + h.ContentSize);
            // Metadata sits after the content and runs to the end of the file.
            Assert.Equal(file.Length, (long)h.MetaDataPos + h.MetaDataSize);

            List<byte[]> meta = QAXReader.Chunk(file, h.MetaDataPos, h.MetaDataSize, h.MetaDataIndex);
            Assert.Equal(2, meta.Count);
            // The setup blob: TTA's own, or the hash, sizes and Vorbis id header.
            if (tta)
                Assert.Equal("TTA1", Encoding.ASCII.GetString(meta[0], 0, 4));
            else
                Assert.Equal("\u0001vorbis", Encoding.ASCII.GetString(meta[0], 23, 7));
            // The index blob's frame sizes add up to the content.
            int p = 0;
            // The index blob holds a frame count, then each frame's size. Vorbis frames carry two
            // more numbers, which are skipped here.
            ulong frames = QAXReader.Number(meta[1], ref p), total = 0;
            for (ulong i = 0; i < frames; i++)
            {
                total += QAXReader.Number(meta[1], ref p);
                if (!tta) { QAXReader.Number(meta[1], ref p); QAXReader.Number(meta[1], ref p); }
            }
            Assert.Equal(h.ContentSize, total);
        }
    }

    [Fact]
    public void NoOutputPathPrintsUsageAndWritesNothing()
    {
        string work = Programs.TempFolder();
        string err;
        // Without an output path, the maker must only print usage.
        string output = Programs.Run("QAXMaker", work, out err, "-s", SourceFolder());
        Assert.Contains("Usage:", output);
        Assert.Empty(Directory.GetFiles(work));
    }

    [Fact]
    public void ToBinaryWidensAtEachBound()
    {
        byte[] buf = new byte[8];
        // One byte holds up to 7 bits. 0x80 needs the two-byte form 0x80 0x02, which Number reads
        // back as 0 + (2 << 6) = 128.
        Assert.Equal(1, QAX.Utils.ToBinary(0x7f, buf, 0, 8));
        Assert.Equal(0x7f, buf[0]);
        Assert.Equal(2, QAX.Utils.ToBinary(0x80, buf, 0, 8));
        Assert.Equal(new byte[] { 0x80, 0x02 }, buf[..2]);
        Assert.Equal(2, QAX.Utils.ToBinary(0x3fff, buf, 0, 8));
        Assert.Equal(new byte[] { 0xbf, 0xff }, buf[..2]);
        Assert.Equal(3, QAX.Utils.ToBinary(0x4000, buf, 0, 8));
        Assert.Equal(new byte[] { 0xc0, 0x00, 0x02 }, buf[..3]);
        // When the last argument is 2, the three-byte form of 0x4000 is refused with
        // BinaryFormatError.
        Assert.Throws<QAX.BinaryFormatError>(() => QAX.Utils.ToBinary(0x4000, buf, 0, 2));
    }

    [Fact]
    public void TtaWithBadCrcStops()
    {
        byte[] tta = File.ReadAllBytes(Programs.Data("tone.tta"));
        byte[] frame = (byte[])tta.Clone();
        // Flipping one bit near the end must fail a frame CRC check, and flipping a bit of byte 14
        // must fail the header CRC check.
        frame[frame.Length - 10] ^= 1;
        Assert.Equal("Frame.CRC", Assert.Throws<TTA.FormatError>(
            () => new QAX.TTAOutputer(new MemoryStream(frame)).OutputContent(Stream.Null)).Message);
        byte[] header = (byte[])tta.Clone();
        header[14] ^= 1;
        Assert.Equal("ReadHeader.Header.CRC", Assert.Throws<TTA.FormatError>(
            () => new QAX.TTAOutputer(new MemoryStream(header)).OutputContent(Stream.Null)).Message);
    }

    [Fact]
    public void SetupPoolGivesAnIdenticalPairItsFirstIndex()
    {
        QAX.SetupPool pool = new QAX.SetupPool();
        // An identical pair gets its first index back, while a pair that differs only in the
        // second part gets a new index.
        Assert.Equal(0, pool.Add(new byte[] { 1, 2 }, new byte[] { 3 }));
        Assert.Equal(1, pool.Add(new byte[] { 1, 2 }, new byte[] { 4 }));
        Assert.Equal(0, pool.Add(new byte[] { 1, 2 }, new byte[] { 3 }));
    }

    [Fact]
    public void PropertyBagKeepsTheLaterValueOfAKeyAndType()
    {
        QAX.PropertyBag bag = new QAX.PropertyBag();
        bag.Read(new StringReader("a\tt\tfirst\na\tt\tsecond\n"), "p");
        QAX.StringPool strings = new QAX.StringPool();
        QAX.ItemProperty[] props = bag.GetProperty("a", strings);
        Assert.Single(props);
        // Values are string pool indices, and adding an existing string returns its index again.
        // An unknown key gives null.
        Assert.Equal(strings.Add("second"), props[0].Value);
        Assert.Null(bag.GetProperty("b", strings));
    }
}
