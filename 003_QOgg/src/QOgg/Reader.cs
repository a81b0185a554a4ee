/*
 * Parses Ogg page headers and segment tables from a stream, then reads packet bodies by the sizes
 * found there. Callers alternate ReadPageHeader with one ReadPacketPayload per size.
 */
using System;
using System.IO;

namespace QOgg
{
	public struct Header
	{
		public byte Version;
		public byte HeaderType;
		public UInt64 GranulePosition;
		public UInt32 BitStreamSerialNumber;
		public UInt32 PageSequenceNumber;
		public UInt32 CRC32;
		public Int32[] Packets;
		/// <summary>
		/// Bytes of a packet not finished on this page, summed from trailing 255-valued segments.
		/// </summary>
		public Int32 PendingPacketSize;

		public static byte HT_Continue = 1;
		public static byte HT_BOS = 2;
		public static byte HT_EOS = 4;
	}

	public class Reader
	{
		private Stream m_s;

		public Reader(Stream s)
		{
			m_s = s;
		}

		public Header ReadPageHeader()
		{
			byte[] buf = null;
			byte[] segments = null;
			Header h = new Header();
			int read = 0;
			
			buf = new byte[27];
			
			// Zero bytes at a page start means end of stream and is reported as a Header whose
			// Packets is null. Any other short read throws.
			read = m_s.Read(buf, 0, buf.Length);
			if (read == 0)
				return h;

			if (read != buf.Length)
				throw new InvalidStream("Read.Header");

			if (buf[0] != 'O' || buf[1] != 'g' || buf[2] != 'g' || buf[3] != 'S')
				throw new InvalidStream("OggS.Signature");

			h.Version = buf[4];
			h.HeaderType = buf[5];
			h.GranulePosition = BitConverter.ToUInt64(buf, 6);
			h.BitStreamSerialNumber = BitConverter.ToUInt32(buf, 14);
			h.PageSequenceNumber = BitConverter.ToUInt32(buf, 18);
			h.CRC32 = BitConverter.ToUInt32(buf, 22);

			int segcount = (Int32)buf[26];

			// The table holds 0 to 255 lacing values, one byte each.
			segments = new byte[segcount];
			
			read = m_s.Read(segments, 0, segments.Length);
			if (read != segments.Length)
				throw new InvalidStream("Read.Segments");

			int packets = 0;
			for (int n = 0; n < segcount; n++)
			{
				if (segments[n] < 255)
					++packets;
			}

			h.Packets = new Int32[packets];

			int pcount = 0;
			int psize = 0;
			// A segment below 255 closes a packet, so segments 255, 255, 10, 255 give one packet
			// of 520 bytes and 255 pending bytes.
			for (int n = 0; n < segcount; n++)
			{
				psize += segments[n];
				if (segments[n] < 255)
				{
					h.Packets[pcount] = psize;
					++pcount;
					psize = 0;
				}
			}

			h.PendingPacketSize = psize;

			return h;
		}

		public byte[] ReadPacketPayload(int length)
		{
			byte[] packet = null;

			packet = new byte[length];

			int read = m_s.Read(packet, 0, packet.Length);
			if (read != packet.Length)
				throw new InvalidStream("Read.Packets");

			return packet;
		}
	}
}
