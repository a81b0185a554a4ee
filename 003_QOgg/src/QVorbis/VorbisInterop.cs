/*
 * Managed wrappers over native Vorbis routines reached through Module, plus a table-driven CRC-32.
 * Decoder and Checker each own one native object, which is created in the constructor, configured
 * from a Setup, used per packet and freed by Dispose. Decoder copies the native per-channel output
 * into new float arrays, while Checker only returns a sample count.
 */
using System;
using System.Runtime.InteropServices;

namespace QVorbis
{
	public unsafe class Decoder : IDisposable
	{
		private QVorbisDecoder* m_decoder = null;

		public Decoder()
		{
			m_decoder = Module.QV_CreateDecoder();
			if (m_decoder == null)
				throw new OutOfMemoryException();
		}

		private void Release()
		{
			if (m_decoder != null)
			{
				Module.QV_ReleaseDecoder(m_decoder);
				m_decoder = null;
			}
		}

		public void Create(Setup setup, int size)
		{
			QVorbisDecoderSetup* s = setup.DecoderSetup;
			if (Module.QV_SetupDecoder(m_decoder, s, (uint)size) == 0)
				throw new Error("QV_SetupDecoder");
		}

		/// <summary>
		/// Returns one array per channel, as long as the samples this packet completes, or null
		/// when it completes none.
		/// </summary>
		public float[][] Decode(byte[] packet)
		{
			float** pcm;
			int samples;
			// The packet is pinned only for the native call; the pcm pointers are read afterwards,
			// by Marshal.Copy into managed arrays.
			fixed (byte* p = packet)
				samples = Module.QV_Decode(m_decoder, p, packet.Length, &pcm);
			if (samples <= 0)
				return null;

			float[][] data = new float[Module.QV_GetDecoderSetupChannels(m_decoder->Setup)][];
			for (int ch = 0; ch < data.Length; ch++)
			{
				data[ch] = new float[samples];
				Marshal.Copy((IntPtr)pcm[ch], data[ch], 0, samples);
			}
			return data;
		}

		public void Reset()
		{
			Module.QV_ResetDecoder(m_decoder);
		}

		/// <summary>
		/// Only an explicit Dispose releases the native object; with disposing false nothing is
		/// freed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Release();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	public unsafe class Checker : IDisposable
	{
		private QVorbisSamplesChecker* m_checker = null;

		public Checker()
		{
			m_checker = Module.QV_CreateSamplesChecker();
			if (m_checker == null)
				throw new OutOfMemoryException();
		}

		private void Release()
		{
			if (m_checker != null)
			{
				Module.QV_ReleaseSamplesChecker(m_checker);
				m_checker = null;
			}
		}

		public void Setup(Setup setup)
		{
			if (Module.QV_SetupSamplesChecker(m_checker, setup.DecoderSetup) == 0)
				throw new Error("QV_SetupSamplesChecker");
		}

		/// <summary>
		/// The samples the packet completes, found from block sizes without decoding.
		/// </summary>
		public int Check(byte[] packet)
		{
			fixed (byte* p = packet)
				return Module.QV_CheckSamples(m_checker, p, packet.Length);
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
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Reflected CRC-32 with polynomial 0xedb88320, whose state starts at 0xffffffff and is
	/// inverted on output. Successive Generate calls continue one running checksum, and there is no
	/// reset, so each new checksum needs a new instance.
	/// </summary>
	public class CRC32 {
		public CRC32()
		{
			MakeTable();
		}

		/// <summary>
		/// Shared by all instances and built once, when the first instance is constructed.
		/// </summary>
		private static UInt32[] CRC_TABLE;

		public UInt32 CRC
		{
			get {
				return m_crc ^ 0xffffffff;
			}
		}

		public UInt32 Generate(byte[] buffer, int start, int length)
		{
			UInt32 crc32 = m_crc;

			for (int n = 0; n < length; n++)
				crc32 = CRC_TABLE[(crc32 & 0xff) ^ buffer[start+n]] ^ (crc32 >> 8);

			m_crc = crc32;

			// Feeding no bytes to a fresh instance returns 0, since 0xffffffff inverts to 0.
			return m_crc ^ 0xffffffff;
		}

		public UInt32 Generate(byte[] buffer)
		{
			UInt32 crc32 = m_crc;

			for (int n = 0; n < buffer.Length; n++)
				crc32 = CRC_TABLE[(crc32 & 0xff) ^ buffer[n]] ^ (crc32 >> 8);

			m_crc = crc32;

			return m_crc ^ 0xffffffff;
		}

		private UInt32 m_crc = 0xffffffff;

		private static void MakeTable() {
			if (CRC_TABLE != null)
				return;

			CRC_TABLE = new UInt32[256];

			UInt32 poly = 0xedb88320;
			
			for (UInt32 c = 0; c < 256; ++c) {
				UInt32 val = c;
				for (UInt32 n = 0; n < 8; ++n) {
					if ((val & 0x00000001) != 0)
						val = (val >> 1) ^ poly;
					else
						val = (val >> 1);
				}
				CRC_TABLE[c] = val;
			}

		}
	}
}
