/*
 * Writes a 16-bit PCM WAV file in three steps that must come in order. Create opens the file and
 * writes a zero block the size of the header. Each Write call turns per-channel float samples into
 * interleaved little-endian 16-bit values and adds their byte count to a running total. Finish
 * builds the header from that total, the channel count and the rate, copies it into a byte array,
 * writes it over the zero block at offset 0, and closes the file.
 */
using System.Runtime.InteropServices;
using System.IO;

namespace Audio
{
	#region WaveHeader [StructLayout]
	/// <summary>
	/// Sequential layout with Pack=1 adds no padding, so the nine uints and four ushorts fill
	/// exactly 44 bytes in field order, matching the file layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct WaveHeader
	{
		public uint RIFF;
		public uint RIFFSize;
		public uint WAVE;
		public uint fmt_;
		public uint fmt_Size;
		public ushort FormatTag;
		public ushort Channels;
		public uint SamplesPerSec;
		public uint AvgBytesPerSec;
		public ushort BlockAlign;
		public ushort BitsPerSample;
		public uint data;
		public uint dataSize;
	};
	#endregion

	#region WaveWriter class
	public class WaveWriter : System.IDisposable
	{
		private int _channels;
		private int _samplesPerSec;
		/// <summary>
		/// Counts data bytes written so far, not sample frames.
		/// </summary>
		private int _length;
		private FileStream _s;

		#region public methods
		public WaveWriter(int c, int s)
		{
			_channels = c;
			_samplesPerSec = s;
			_length = 0;
		}

		public void Dispose()
		{
			if( _s != null )
			{
				_s.Close();
				_s = null;
			}
		}

		public void Create(string path)
		{
			_s = File.Create(path);

			int size = Marshal.SizeOf(typeof(WaveHeader));
			byte[] dummy = new byte[size];
			_s.Write(dummy, 0, dummy.Length);
		}

		public void Write(float[][] data, int length)
		{
			// Each frame takes two bytes per channel, and data needs _channels arrays of at least
			// length samples each.
			byte[] bytes = new byte[_channels * length * 2];
			int index = 0;
			for( int i = 0 ; i < length ; i ++ )
			{
				for( int ch = 0 ; ch < _channels ; ch ++ )
				{
					float f = data[ch][i];
					// For example, 0.5 becomes 16384 and 1.0 becomes 32768, which the clamp below
					// lowers to 32767.
					int v = (int)(f * 32768d);
					if( v < -32768 )
						v = -32768;
					else if( v > 32767 )
						v = 32767;
					bytes[index+0] = (byte)((v >> 0) & 0xff);
					bytes[index+1] = (byte)((v >> 8) & 0xff);
					index += 2;
				}
			}
			_s.Write(bytes, 0, bytes.Length);
			_length += bytes.Length;
		}

		public void Finish()
		{
			WaveHeader header;
			header.RIFF = Chunk("RIFF");
			// The 36 is the 44-byte header minus the 8 bytes of the RIFF id and this size field.
			header.RIFFSize = (uint)(36 + _length);
			header.WAVE = Chunk("WAVE");
			header.fmt_ = Chunk("fmt ");
			header.fmt_Size = 16;
			header.FormatTag = 1;
			header.Channels = (ushort)_channels;
			header.SamplesPerSec = (uint)_samplesPerSec;
			header.AvgBytesPerSec = (uint)(_samplesPerSec * _channels * 2);
			header.BlockAlign = (ushort)(_channels * 2);
			header.BitsPerSample = 16;
			header.data = Chunk("data");
			header.dataSize = (uint)_length;

			int size = Marshal.SizeOf(typeof(WaveHeader));
			byte[] dummy = new byte[size];
			// Pinning keeps the array at a fixed address while StructureToPtr copies the header
			// into it.
			System.Runtime.InteropServices.GCHandle handle
				= System.Runtime.InteropServices.GCHandle.Alloc(
					dummy, 
					System.Runtime.InteropServices.GCHandleType.Pinned);
			try
			{
				System.IntPtr ptr = handle.AddrOfPinnedObject();
				Marshal.StructureToPtr(header, ptr, false/*fDeleteOld*/);
			}
			finally
			{
				handle.Free();
			}
			_s.Seek(0, SeekOrigin.Begin);
			_s.Write(dummy, 0, dummy.Length);
			_s.Close();
			_s = null;
		}
		#endregion

		#region private methods
		/// <summary>
		/// The first character goes in the lowest byte, so the id's characters appear in order in
		/// the little-endian file; id must have at least four characters.
		/// </summary>
		uint Chunk(string id)
		{
			uint v = 0;
			v |= ((uint)id[0] << 0);
			v |= ((uint)id[1] << 8);
			v |= ((uint)id[2] << 16);
			v |= ((uint)id[3] << 24);
			return v;
		}
		#endregion
	}
	#endregion
}
