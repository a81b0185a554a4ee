/*
 * Tests Vorbis decoding in two ways. The QDecoder program runs as a child process and its WAVE
 * output is checked byte by byte at fixed offsets. The in-process tests feed packets read by
 * QOgg.Checker to the QVorbis setup, decoder and sample checker. Failures are identified by
 * exception type and message text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class DecoderTests
{
    [Theory]
    [InlineData("stereo.ogg", 2, 22050)]
    [InlineData("mono.ogg", 1, 8000)]
    public void QDecoderWritesWaveOfTheWholeStream(string name, int channels, int rate)
    {
        string dir = Programs.TempFolder();
        string err;
        // QDecoder takes the input and output paths. Its standard error must report DONE. at the
        // end, and out.wav lands in the temporary working folder.
        Programs.Run("QDecoder", dir, out err, Programs.Data(name), "out.wav");
        Assert.Contains("DONE.", err);

        byte[] wav = File.ReadAllBytes(Path.Combine(dir, "out.wav"));
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("WAVE", Encoding.ASCII.GetString(wav, 8, 4));
        Assert.Equal("fmt ", Encoding.ASCII.GetString(wav, 12, 4));
        // These fixed offsets hold only for the 44-byte canonical header, where a 16-byte fmt
        // chunk is followed directly by the data chunk.
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(channels, BitConverter.ToUInt16(wav, 22));
        Assert.Equal(rate, BitConverter.ToInt32(wav, 24));
        Assert.Equal(16, BitConverter.ToUInt16(wav, 34));
        // Each sample takes two bytes per channel, so a stereo stream ending at granule 1000 gives
        // 1000 × 2 × 2 = 4000 data bytes. The file must hold exactly the header plus that.
        long expected = (long)Programs.LastGranule(name) * channels * 2;
        Assert.Equal(expected, BitConverter.ToUInt32(wav, 40));
        Assert.Equal(44 + expected, wav.Length);

        // The tone is audible, not silence.
        short peak = 0;
        for (int i = 44; i < wav.Length; i += 2)
            peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(wav, i)));
        Assert.True(peak > 8000);
    }

    [Fact]
    public void QDecoderWithWrongArgumentCountPrintsUsage()
    {
        string dir = Programs.TempFolder();
        string err;
        // With only one argument, the program must print its usage line to standard output and
        // create no file.
        string output = Programs.Run("QDecoder", dir, out err, Programs.Data("mono.ogg"));
        Assert.Equal("QDecoder [ogg File] [wave File]", output.Trim());
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void CheckerCountsWhatDecoderReturnsAndResetStartsOver()
    {
        List<byte[]> packets = new List<byte[]>();
        QVorbis.Module.Initialize();
        using (FileStream fs = File.OpenRead(Programs.Data("stereo.ogg")))
        using (QVorbis.Setup setup = new QVorbis.Setup())
        using (QVorbis.Decoder decoder = new QVorbis.Decoder())
        using (QVorbis.Checker checker = new QVorbis.Checker())
        {
            QOgg.Checker ogg = new QOgg.Checker(fs);
            ogg.ReadSetup();
            setup.Create(ogg.Id, ogg.Setup);
            Assert.Equal(2, setup.GetChannels());
            Assert.Equal(22050, setup.GetSamplingRate());
            while (ogg.ReadPage())
                packets.AddRange(ogg.Packets);

            decoder.Create(setup, 65536);
            checker.Setup(setup);
            List<float> first = new List<float>();
            long counted = 0;
            foreach (byte[] p in packets)
            {
                // From block sizes alone, the checker predicts how many samples the same packet
                // makes the decoder return. A null result from Decode counts as zero.
                int check = checker.Check(p);
                float[][] data = decoder.Decode(p);
                Assert.Equal(check, data == null ? 0 : data[0].Length);
                counted += check;
                if (data != null)
                    first.AddRange(data[1]);
            }
            // An empty packet after the stream must yield no data.
            Assert.Null(decoder.Decode(new byte[0]));
            Assert.Equal(counted, first.Count);
            // The summed sample counts must reach at least the stream length given by the final
            // granule position.
            Assert.True(counted >= (long)ogg.GranulePosition);

            // After Reset, decoding the same packets from the start must reproduce the second
            // channel sample for sample. The checker is not used on this pass.
            decoder.Reset();
            List<float> again = new List<float>();
            foreach (byte[] p in packets)
            {
                float[][] data = decoder.Decode(p);
                if (data != null)
                    again.AddRange(data[1]);
            }
            Assert.Equal(first, again);
        }
    }

    [Fact]
    public void SetupCreateRejectsWhatIsNotVorbisHeaders()
    {
        using (QVorbis.Setup setup = new QVorbis.Setup())
        {
            // The error's message names the native setup function that refused the two zero-filled
            // buffers.
            QVorbis.Error e = Assert.Throws<QVorbis.Error>(() => setup.Create(new byte[30], new byte[30]));
            Assert.Equal("QV_SetupDecoderSetup", e.Message);
        }
    }

    [Fact]
    public void OggCheckerRejectsWhatIsNotOgg()
    {
        byte[] wave = new byte[100];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(wave, 0);
        QOgg.Checker checker = new QOgg.Checker(new MemoryStream(wave));
        // The stream holds only the RIFF tag and zeros, so reading the setup must fail on the page
        // signature check.
        QOgg.InvalidStream e = Assert.Throws<QOgg.InvalidStream>(() => checker.ReadSetup());
        Assert.Equal("OggS.Signature", e.Message);
    }
}
