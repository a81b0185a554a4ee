using System;
using System.Runtime.InteropServices;

namespace QVorbis
{
  // The decoder's handle types. Each is allocated by its QV_Create function and freed by its
  // QV_Release function; the Vorbis work itself is done by libvorbis.

  public struct QVorbisDecoderSetup
  {
    public VorbisInfo Info;
    public VorbisComment Comment;
  }

  unsafe public struct QVorbisDecoder
  {
    public VorbisDspState Dsp;
    public VorbisBlock Block;
    public QVorbisDecoderSetup* Setup;
    // The most samples one QV_Decode returns.
    public int Size;
    // Nonzero once Dsp and Block are initialized.
    public int Ready;
    public long PacketNo;
  }

  unsafe public struct QVorbisSamplesChecker
  {
    public VorbisInfo* Info;
    // Block size of the previous audio packet; 0 before the first one.
    public long LastBlockSize;
  }

  // libvorbis's structs (vorbis/codec.h, ogg/ogg.h), with C long as 64 bits. Those whose fields
  // only libvorbis reads are kept as storage of the same size.

  public struct VorbisInfo
  {
    public int version;
    public int channels;
    public long rate;
    public long bitrate_upper;
    public long bitrate_nominal;
    public long bitrate_lower;
    public long bitrate_window;
    public IntPtr codec_setup;
  }

  unsafe public struct VorbisComment
  {
    private fixed long storage[4];
  }

  unsafe public struct VorbisDspState
  {
    private fixed long storage[18];
  }

  unsafe public struct VorbisBlock
  {
    private fixed long storage[24];
  }

  unsafe public struct OggPacket
  {
    public byte* packet;
    public long bytes;
    public long b_o_s;
    public long e_o_s;
    public long granulepos;
    public long packetno;
  }

  unsafe public partial class Module
  {
    private const string LIBVORBIS = "libvorbis.so.0";

    // A comment header with no vendor text and no comments: the type byte, "vorbis", a vendor
    // length and a comment count of zero, then the framing bit.
    private static readonly byte[] EMPTY_COMMENT = {
      3, (byte)'v', (byte)'o', (byte)'r', (byte)'b', (byte)'i', (byte)'s',
      0, 0, 0, 0, 0, 0, 0, 0, 1
    };

    [DllImport(LIBVORBIS)] private static extern void vorbis_info_init(VorbisInfo* vi);
    [DllImport(LIBVORBIS)] private static extern void vorbis_info_clear(VorbisInfo* vi);
    [DllImport(LIBVORBIS)] private static extern void vorbis_comment_init(VorbisComment* vc);
    [DllImport(LIBVORBIS)] private static extern void vorbis_comment_clear(VorbisComment* vc);
    [DllImport(LIBVORBIS)] private static extern int vorbis_synthesis_headerin(VorbisInfo* vi, VorbisComment* vc, OggPacket* op);
    [DllImport(LIBVORBIS)] private static extern int vorbis_synthesis_init(VorbisDspState* v, VorbisInfo* vi);
    [DllImport(LIBVORBIS)] private static extern int vorbis_synthesis_restart(VorbisDspState* v);
    [DllImport(LIBVORBIS)] private static extern void vorbis_dsp_clear(VorbisDspState* v);
    [DllImport(LIBVORBIS)] private static extern int vorbis_block_init(VorbisDspState* v, VorbisBlock* vb);
    [DllImport(LIBVORBIS)] private static extern int vorbis_block_clear(VorbisBlock* vb);
    [DllImport(LIBVORBIS)] private static extern int vorbis_synthesis(VorbisBlock* vb, OggPacket* op);
    [DllImport(LIBVORBIS)] private static extern int vorbis_synthesis_blockin(VorbisDspState* v, VorbisBlock* vb);
    [DllImport(LIBVORBIS)] private static extern int vorbis_synthesis_pcmout(VorbisDspState* v, float*** pcm);
    [DllImport(LIBVORBIS)] private static extern int vorbis_synthesis_read(VorbisDspState* v, int samples);
    [DllImport(LIBVORBIS)] private static extern long vorbis_packet_blocksize(VorbisInfo* vi, OggPacket* op);

    // Nonzero when libvorbis can be loaded.
    static internal int QV_Initialize()
    {
      IntPtr handle;
      return NativeLibrary.TryLoad(LIBVORBIS, out handle) ? 1 : 0;
    }

    private static OggPacket Packet(byte* data, int bytes, long packetno)
    {
      OggPacket op = new OggPacket();
      op.packet = data;
      op.bytes = bytes;
      op.b_o_s = packetno == 0 ? 1 : 0;
      op.granulepos = -1;
      op.packetno = packetno;
      return op;
    }

    static internal QVorbisDecoderSetup* QV_CreateDecoderSetup()
    {
      QVorbisDecoderSetup* s = (QVorbisDecoderSetup*)Marshal.AllocHGlobal(sizeof(QVorbisDecoderSetup));
      vorbis_info_init(&s->Info);
      vorbis_comment_init(&s->Comment);
      return s;
    }

    static internal void QV_ReleaseDecoderSetup(QVorbisDecoderSetup* s)
    {
      vorbis_comment_clear(&s->Comment);
      vorbis_info_clear(&s->Info);
      Marshal.FreeHGlobal((IntPtr)s);
    }

    // Reads the identification, an empty comment and the setup header; nonzero on success.
    static internal int QV_SetupDecoderSetup(QVorbisDecoderSetup* s, byte* id, int idBytes, byte* setup, int setupBytes)
    {
      fixed (byte* comment = EMPTY_COMMENT)
      {
        OggPacket op = Packet(id, idBytes, 0);
        if (vorbis_synthesis_headerin(&s->Info, &s->Comment, &op) != 0)
          return 0;
        op = Packet(comment, EMPTY_COMMENT.Length, 1);
        if (vorbis_synthesis_headerin(&s->Info, &s->Comment, &op) != 0)
          return 0;
        op = Packet(setup, setupBytes, 2);
        if (vorbis_synthesis_headerin(&s->Info, &s->Comment, &op) != 0)
          return 0;
      }
      return 1;
    }

    static internal int QV_GetDecoderSetupChannels(QVorbisDecoderSetup* s)
    {
      return s->Info.channels;
    }

    static internal int QV_GetDecoderSetupSamplingRate(QVorbisDecoderSetup* s)
    {
      return (int)s->Info.rate;
    }

    static internal QVorbisDecoder* QV_CreateDecoder()
    {
      QVorbisDecoder* d = (QVorbisDecoder*)Marshal.AllocHGlobal(sizeof(QVorbisDecoder));
      *d = default(QVorbisDecoder);
      return d;
    }

    static internal void QV_ReleaseDecoder(QVorbisDecoder* d)
    {
      if (d->Ready != 0)
      {
        vorbis_block_clear(&d->Block);
        vorbis_dsp_clear(&d->Dsp);
      }
      Marshal.FreeHGlobal((IntPtr)d);
    }

    // Nonzero on success; the setup must hold all three headers and outlive the decoder.
    static internal int QV_SetupDecoder(QVorbisDecoder* d, QVorbisDecoderSetup* s, uint size)
    {
      if (vorbis_synthesis_init(&d->Dsp, &s->Info) != 0)
        return 0;
      vorbis_block_init(&d->Dsp, &d->Block);
      d->Setup = s;
      d->Size = (int)size;
      d->Ready = 1;
      d->PacketNo = 3;
      return 1;
    }

    static internal void QV_ResetDecoder(QVorbisDecoder* d)
    {
      if (d->Ready != 0)
        vorbis_synthesis_restart(&d->Dsp);
    }

    // Decodes one audio packet and returns the samples it completes, at most Size, with pcm
    // pointing at one array per channel; those stay valid until the next call. A packet that
    // libvorbis rejects gives -1.
    static internal int QV_Decode(QVorbisDecoder* d, byte* packet, int bytes, float*** pcm)
    {
      if (d->Ready == 0)
        return -1;
      OggPacket op = Packet(packet, bytes, d->PacketNo++);
      if (vorbis_synthesis(&d->Block, &op) != 0 || vorbis_synthesis_blockin(&d->Dsp, &d->Block) != 0)
        return -1;
      int samples = vorbis_synthesis_pcmout(&d->Dsp, pcm);
      if (samples > d->Size)
        samples = d->Size;
      vorbis_synthesis_read(&d->Dsp, samples);
      return samples;
    }

    static internal QVorbisSamplesChecker* QV_CreateSamplesChecker()
    {
      QVorbisSamplesChecker* c = (QVorbisSamplesChecker*)Marshal.AllocHGlobal(sizeof(QVorbisSamplesChecker));
      *c = default(QVorbisSamplesChecker);
      return c;
    }

    static internal void QV_ReleaseSamplesChecker(QVorbisSamplesChecker* c)
    {
      Marshal.FreeHGlobal((IntPtr)c);
    }

    // Nonzero on success; the setup must have read its headers and outlive the checker.
    static internal int QV_SetupSamplesChecker(QVorbisSamplesChecker* c, QVorbisDecoderSetup* s)
    {
      if (s->Info.rate == 0)
        return 0;
      c->Info = &s->Info;
      c->LastBlockSize = 0;
      return 1;
    }

    // The samples a packet completes, from the block sizes alone: 0 for the first audio packet
    // and for a packet that is not audio, else (previous block size + this block size) / 4.
    static internal int QV_CheckSamples(QVorbisSamplesChecker* c, byte* packet, int bytes)
    {
      if (c->Info == null)
        return 0;
      OggPacket op = Packet(packet, bytes, 3);
      long size = vorbis_packet_blocksize(c->Info, &op);
      if (size <= 0)
        return 0;
      int samples = c->LastBlockSize == 0 ? 0 : (int)((c->LastBlockSize + size) / 4);
      c->LastBlockSize = size;
      return samples;
    }
  }
}
