// Stand-in for the maker's Elbenix.PeerNetwork library: one TCP connection to a peer and its frames.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Elbenix.PeerNetwork
{
	/// <summary>
	/// Frames are [1-byte type][4-byte big-endian length][payload]. Every write after the handshake goes
	/// through one writer thread, in the order it was queued, so a reader thread never waits on a write.
	/// </summary>
	internal sealed class PeerConnection
	{
		internal const byte Hello = 1, Data = 2, FileBegin = 3, FileChunk = 4, FileEnd = 5, Bye = 6;
		internal const int MaxFrame = 64 * 1024 * 1024;

		readonly TcpClient client;
		readonly NetworkStream stream;
		readonly object writeLock = new object();
		readonly BlockingCollection<Action> outbox = new BlockingCollection<Action>();
		readonly Thread writer;
		int closing;

		internal PeerID Remote { get; set; }

		/// <summary>True once this end closed or replaced the connection: its end is then not reported.</summary>
		internal bool Closing => Volatile.Read(ref closing) != 0;

		internal PeerConnection(TcpClient client)
		{
			this.client = client;
			client.NoDelay = true;
			stream = client.GetStream();
			writer = new Thread(() =>
			{
				foreach (var job in outbox.GetConsumingEnumerable())
				{
					try { job(); }
					catch (Exception) { client.Close(); }
				}
			}) { IsBackground = true, Name = "PeerNetwork writer" };
			writer.Start();
		}

		/// <summary>Queues a write job; false when the connection no longer takes any.</summary>
		internal bool Enqueue(Action job)
		{
			try { outbox.Add(job); }
			catch (InvalidOperationException) { return false; }
			return true;
		}

		internal void WriteFrame(byte type, byte[] payload, int count)
		{
			if (count > MaxFrame)
				throw new IOException("frame too large");
			var header = new byte[] { type, (byte)(count >> 24), (byte)(count >> 16), (byte)(count >> 8), (byte)count };
			lock (writeLock)
			{
				stream.Write(header, 0, header.Length);
				stream.Write(payload, 0, count);
			}
		}

		internal void WriteFrame(byte type, byte[] payload) => WriteFrame(type, payload, payload.Length);

		/// <summary>Reads one frame; false at a clean end of stream. A timeout applies when timeoutMs is positive.</summary>
		internal bool ReadFrame(out byte type, out byte[] payload, int timeoutMs = 0)
		{
			client.ReceiveTimeout = timeoutMs;
			type = 0;
			payload = null;
			var header = new byte[5];
			if (!ReadExactly(header, true))
				return false;
			var length = (header[1] << 24) | (header[2] << 16) | (header[3] << 8) | header[4];
			if (length < 0 || length > MaxFrame)
				throw new IOException("bad frame length " + length);
			type = header[0];
			payload = new byte[length];
			ReadExactly(payload, false);
			return true;
		}

		bool ReadExactly(byte[] buffer, bool endAllowed)
		{
			var done = 0;
			while (done < buffer.Length)
			{
				var n = stream.Read(buffer, done, buffer.Length - done);
				if (n <= 0)
				{
					if (endAllowed && done == 0)
						return false;
					throw new EndOfStreamException("connection closed inside a frame");
				}
				done += n;
			}
			return true;
		}

		/// <summary>Closes from this end: queued writes go out first (then BYE when asked), waiting a bounded time.</summary>
		internal void Close(bool bye)
		{
			if (Interlocked.Exchange(ref closing, 1) != 0)
				return;
			if (bye)
				Enqueue(() => WriteFrame(Bye, new byte[0]));
			outbox.CompleteAdding();
			if (Thread.CurrentThread != writer)
				writer.Join(5000);
			client.Close();
		}

		/// <summary>Drops the socket at once; jobs still queued then fail and report their failure.</summary>
		internal void Abort()
		{
			outbox.CompleteAdding();
			client.Close();
		}
	}
}
