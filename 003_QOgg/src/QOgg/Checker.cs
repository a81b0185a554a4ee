/*
 * Pulls Ogg pages from a stream through Reader and rebuilds whole packets for one logical stream.
 * ReadSetup must run first. It takes the identification packet from the first page and keeps that
 * page's serial number. It then reads further pages until both a comment packet and a setup packet
 * have arrived. After that, each ReadPage call returns one later page's packets, flags and granule
 * position, while m_pending carries a packet cut at a page's end over to the next page.
 */
using System;
using QVorbis;
using System.IO;

namespace QOgg
{
	public class Checker
	{
		private Reader m_reader;
		private UInt32 m_SerialNo;

		private byte[] m_id;
		private byte[] m_comm;
		private byte[] m_setup;
		/// <summary>
		/// Bytes of a packet left unfinished at the end of the last page read; null when that page
		/// ended on a packet boundary.
		/// </summary>
		private byte[] m_pending;

		public Checker(Stream s)
		{
			m_reader = new Reader(s);
			m_SerialNo = 0;

			m_id = null;
			m_comm = null;
			m_setup = null;
		}

		public byte[] Id {
			get {
				return m_id;
			}
		}
		public byte[] Setup {
			get {
				return m_setup;
			}
		}

		/// <summary>
		/// Prepends any pending bytes to buf, so 510 pending bytes and a 100-byte first packet give
		/// 610 bytes. With nothing pending, buf itself is returned rather than a copy.
		/// </summary>
		private byte[] Combine(byte[] buf)
		{
			byte[] data = null;

			if (m_pending != null) {
				data = new byte[m_pending.Length + buf.Length];
				Buffer.BlockCopy(m_pending, 0, data, 0, m_pending.Length);
				Buffer.BlockCopy(buf, 0, data, m_pending.Length, buf.Length);
			} else {
				data = buf;
			}

			return data;
		}

		public void ReadSetup()
		{
			byte[] data = null;

			Header header = m_reader.ReadPageHeader();
			if (header.Packets == null)
				throw new InvalidStream("Read.Id.Header");

			m_SerialNo = header.BitStreamSerialNumber;

			for (int n = 0; n < header.Packets.Length; n++) {
				data = m_reader.ReadPacketPayload(header.Packets[n]);

				if (data.Length == 0)
					throw new InvalidStream("Empty.Packet.1");

				byte type = data[0]; // bos packet type
				if (type == 1) {
					m_id = data;
					continue;
				}
				throw new InvalidStream("Unknown.Packet.1");
			}

			if (m_id == null)
				throw new InvalidStream("Missing.Id.Header");

			while (true) {
				header = m_reader.ReadPageHeader();
				if (header.Packets == null)
					throw new InvalidStream("Read.Setup");

				if (header.BitStreamSerialNumber != m_SerialNo)
					throw new InvalidStream("Invalid.BitStreamSerialNumber");

				for (int n = 0; n < header.Packets.Length; n++) {
					data = m_reader.ReadPacketPayload(header.Packets[n]);

					// On a continued page the first packet is the tail of the packet left pending
					// by the previous page.
					if (n == 0 && (header.HeaderType & Header.HT_Continue) != 0) {
						data = Combine(data);
					}

					if (data.Length == 0)
						throw new InvalidStream("Empty.Packet.2+");

					byte type = data[0];
					if (type == 3) {
						m_comm = data;
						continue;
					}
					if (type == 5) {
						m_setup = data;
						continue;
					}
					throw new InvalidStream("Unknown.Packet.2+");
				}

				// A packet still open at the page end is stored. If the page held only that
				// fragment and continues an earlier one, the fragments accumulate across pages.
				if (header.PendingPacketSize > 0) {
					byte[] rest = m_reader.ReadPacketPayload(header.PendingPacketSize);
					if (header.Packets.Length == 0 && (header.HeaderType & Header.HT_Continue) != 0)
						rest = Combine(rest);
					m_pending = rest;
				} else {
					m_pending = null;
				}

				// Both must be seen before returning, and a repeated packet type replaces the
				// earlier packet.
				if (m_comm != null && m_setup != null)
					break;
			}
		}

		public UInt32 Flags { get { return m_Flags; } }
		public UInt64 GranulePosition { get { return m_GranulePosition; } }
		public byte[][] Packets { get { return m_Packets; } }

		public bool ReadPage()
		{

			byte[] data = null;

			Header header = m_reader.ReadPageHeader();
			// Null packets mean the stream ended exactly at a page boundary.
			if (header.Packets == null) {
				return false;
			}
			m_Flags = header.HeaderType;
			m_GranulePosition = header.GranulePosition;
			m_Packets = new byte[header.Packets.Length][];

			for (int n = 0; n < header.Packets.Length; n++) {
				data = m_reader.ReadPacketPayload(header.Packets[n]);

				if (n == 0 && (header.HeaderType & Header.HT_Continue) != 0) {
					data = Combine(data);
				}

				m_Packets[n] = data;
			}

			if (header.PendingPacketSize > 0) {
				byte[] rest = m_reader.ReadPacketPayload(header.PendingPacketSize);
				if (header.Packets.Length == 0 && (header.HeaderType & Header.HT_Continue) != 0)
					rest = Combine(rest);
				m_pending = rest;
			} else {
				m_pending = null;
			}

			return true;
		}

		private UInt32 m_Flags;
		private UInt64 m_GranulePosition;
		private byte[][] m_Packets;
	}
}
