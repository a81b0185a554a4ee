/*
 * Wraps native Vorbis decoder-setup calls. Module.Initialize checks the native start-up, and Setup
 * owns one native setup pointer from construction until Dispose. Create fills that setup from
 * identification and setup header bytes, after which its channel count and sampling rate can be
 * read; native failures raise Error carrying the failing call's name.
 */
using System;

namespace QVorbis
{
  public class Error : Exception
  {
    public Error(string msg) : base(msg)
    { }
    public Error()
    { }
  }

  unsafe public partial class Module
  {
    private Module() { }

    static public void Initialize()
    {
      // A zero return from the native start-up counts as failure.
      if (Module.QV_Initialize() == 0)
      {
        throw new Error(nameof(Module.QV_Initialize));
      }
    }
  }

  unsafe public class Setup : IDisposable
  {
    private QVorbisDecoderSetup* m_setup;

    public Setup()
    {
      m_setup = Module.QV_CreateDecoderSetup();
      if (m_setup == null)
      {
        throw new OutOfMemoryException();
      }
    }
    private void Release()
    {
      if (m_setup != null)
      {
        Module.QV_ReleaseDecoderSetup(m_setup);
        // Nulling the pointer makes a repeated Release or Dispose skip the native free.
        m_setup = null;
      }
    }

    public QVorbisDecoderSetup* DecoderSetup
    {
      get { return m_setup; }
    }

    public void Create(byte[] id, byte[] setup)
    {
      // Both arrays stay pinned while native code reads them, and their full lengths are passed.
      fixed (byte* i = id, s = setup)
      {
        if (Module.QV_SetupDecoderSetup(m_setup, i, id.Length, s, setup.Length) == 0)
        {
          throw new Error(nameof(Module.QV_SetupDecoderSetup));
        }
      }
    }

    public int GetChannels()
    {
      return Module.QV_GetDecoderSetupChannels(m_setup);
    }
    public int GetSamplingRate()
    {
      return Module.QV_GetDecoderSetupSamplingRate(m_setup);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        Release();
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
