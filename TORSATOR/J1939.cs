/*
 * Carries J1939 messages over the extended frames of a CAN channel, sending with this node's
 * source address. Incoming frames come in on the channel's event and are dropped unless addressed
 * here or to everyone. BAM transfers are reassembled, and every finished message goes into a
 * blocking queue. Recieve and Request take from that queue on the caller's thread. The reassembly
 * table is touched only from the event handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using CANAdapters;

namespace TORSATOR
{
	/// <summary>
	/// SAE J1939 on the extended ids of a CAN channel: single frames, and the J1939-21 transport
	/// protocol's broadcast announce (BAM) for anything over 8 bytes, both ways.
	/// </summary>
	internal class J1939 : IDisposable
	{
		public const uint PGN_Request = 59904;
		public const uint PGN_TP_CM = 60416;
		public const uint PGN_TP_DT = 60160;
		public const uint PGN_DM14 = 55552;
		public const uint PGN_DM15 = 55296;
		public const uint PGN_DM16 = 55040;
		public const uint PGN_DM19 = 54016;
		public const uint PGN_ComponentIdentification = 65259;
		public const uint PGN_VehicleIdentification = 65260;
		public const byte GlobalAddress = 0xFF;
		private const byte TP_CM_BAM = 32;

		internal class Message
		{
			public uint PGN;
			public byte Source;
			public byte[] Data;
		}

		private class Transfer
		{
			public uint PGN;
			public byte[] Data;
			public int Packets;
			public int Next = 1;
		}

		private ICANChannel _Channel;
		private byte _Address;
		private BlockingCollection<Message> _Recieved = new BlockingCollection<Message>();
		/// <summary>
		/// BAM transfers in progress, one per source address; a new announce from the same source
		/// replaces the old transfer.
		/// </summary>
		private Dictionary<byte, Transfer> _Transfers = new Dictionary<byte, Transfer>();

		public J1939(ICANChannel channel, byte address)
		{
			_Channel = channel;
			_Address = address;
			_Channel.MessageRecieved += OnMessageRecieved;
		}

		public void Send(uint pgn, byte destination, byte[] data)
		{
			if (data.Length <= 8)
			{
				SendFrame(6, pgn, destination, data);
				return;
			}
			// Ceiling of length / 7: 20 bytes give 3 packets, the last holding 6 bytes and one
			// 0xFF pad.
			int packets = (data.Length + 6) / 7;
			SendFrame(7, PGN_TP_CM, GlobalAddress, new byte[] { TP_CM_BAM, (byte)data.Length, (byte)(data.Length >> 8), (byte)packets, 0xFF, (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16) });
			for (int i = 0; i < packets; i++)
			{
				byte[] packet = new byte[] { (byte)(i + 1), 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
				Array.Copy(data, i * 7, packet, 1, Math.Min(7, data.Length - i * 7));
				SendFrame(7, PGN_TP_DT, GlobalAddress, packet);
			}
		}

		private void SendFrame(int priority, uint pgn, byte destination, byte[] data)
		{
			// Priority 6, Request PGN 0xEA00, address 0xF9 and destination 0x00 give 0x18EA00F9;
			// destination 0xFF gives 0x18EAFFF9.
			uint id = (uint)priority << 26 | pgn << 8 | _Address;
			// PDU1 (PF below 240): the PS byte holds the destination address.
			if (((pgn >> 8) & 0xFF) < 240) id |= (uint)destination << 8;
			_Channel.SendMessage(id, true, data);
		}

		private void OnMessageRecieved(uint id, bool ext, byte[] data)
		{
			if (!ext) return;
			byte source = (byte)id;
			// The PGN keeps its data page bits. For PDU1 the low byte is the destination and is
			// removed, so 0x18EAF900 gives destination 0xF9 and PGN 0xEA00.
			uint pgn = (id >> 8) & 0x3FFFF;
			if (((pgn >> 8) & 0xFF) < 240)
			{
				byte destination = (byte)pgn;
				pgn &= 0x3FF00;
				if (destination != _Address && destination != GlobalAddress) return;
			}

			if (pgn == PGN_TP_CM && data.Length == 8 && data[0] == TP_CM_BAM)
				_Transfers[source] = new Transfer { PGN = (uint)(data[5] | data[6] << 8 | data[7] << 16), Data = new byte[data[1] | data[2] << 8], Packets = data[3] };
			else if (pgn == PGN_TP_DT)
			{
				Transfer transfer;
				// A packet out of sequence, or with no announce, is dropped, and the transfer
				// keeps waiting for its expected number.
				if (!_Transfers.TryGetValue(source, out transfer) || data.Length < 2 || data[0] != transfer.Next) return;
				int offset = (transfer.Next - 1) * 7;
				// The copy stops at the announced size, so padding in the last packet is not
				// copied.
				Array.Copy(data, 1, transfer.Data, offset, Math.Min(Math.Min(7, data.Length - 1), transfer.Data.Length - offset));
				// Next is compared before it is incremented, so the packet numbered Packets
				// completes the transfer.
				if (transfer.Next++ == transfer.Packets)
				{
					_Transfers.Remove(source);
					_Recieved.Add(new Message { PGN = transfer.PGN, Source = source, Data = transfer.Data });
				}
			}
			else
				_Recieved.Add(new Message { PGN = pgn, Source = source, Data = data });
		}

		/// <summary>
		/// Waits for the next message that matches, dropping the others; null when none came in time.
		/// </summary>
		public Message Recieve(Func<Message, bool> match, int timeout, CancellationToken token)
		{
			DateTime until = DateTime.Now.AddMilliseconds(timeout);
			Message message;
			// The deadline is fixed once and each wait gets the time left, clamped at 0 because -1
			// would wait forever. Messages that do not match are removed from the queue, and
			// cancellation throws OperationCanceledException.
			while (_Recieved.TryTake(out message, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds), token))
				if (match(message)) return message;
			return null;
		}

		public Message Request(uint pgn, byte destination, int timeout, CancellationToken token)
		{
			// The PGN is sent as 3 bytes, LSB first, and the answer must come from the node that
			// was addressed.
			Send(PGN_Request, destination, new byte[] { (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16) });
			return Recieve(x => x.PGN == pgn && x.Source == destination, timeout, token);
		}

		public void Dispose()
		{
			// This only unsubscribes; the channel belongs to the caller.
			_Channel.MessageRecieved -= OnMessageRecieved;
		}
	}
}
