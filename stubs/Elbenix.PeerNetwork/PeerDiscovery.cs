// Stand-in for the maker's Elbenix.PeerNetwork library: finding peers by UDP multicast.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Elbenix.PeerNetwork
{
	/// <summary>
	/// Peers announce themselves every second and on query, and say bye when they stop; one silent
	/// for more than 3.5 s is lost. Datagrams are UTF-8 JSON
	/// {v, op: announce|query|bye, service, name, id, platform, host, port, userInfo}.
	/// The socket joins the group on the configured address and sends through it, with a TTL of 1.
	/// Sightings are kept while the socket is open; found and lost are reported only while browsing.
	/// </summary>
	internal sealed class PeerDiscovery
	{
		static readonly IPAddress group = IPAddress.Parse("239.255.80.68");
		static readonly TimeSpan lostAfter = TimeSpan.FromSeconds(3.5);

		readonly IPAddress address;
		readonly int port;
		readonly Func<JObject> describe;
		readonly Action<string> found, lost;
		readonly object sync = new object();
		readonly Dictionary<string, Sighting> seen = new Dictionary<string, Sighting>();
		Socket socket;
		Timer timer;
		bool advertising, browsing;

		class Sighting
		{
			public IPEndPoint EndPoint;
			public DateTime Time;
		}

		/// <param name="describe">The local peer's fields: service, name, id, platform, host, port, userInfo.</param>
		internal PeerDiscovery(IPAddress address, int port, Func<JObject> describe, Action<string> found, Action<string> lost)
		{
			this.address = address;
			this.port = port;
			this.describe = describe;
			this.found = found;
			this.lost = lost;
		}

		/// <summary>Turns on advertising and/or browsing; with reopen the socket is made anew (after a network change).</summary>
		internal void Start(bool advertise, bool browse, bool reopen)
		{
			List<string> known = null;
			lock (sync)
			{
				if (browse && !browsing)
					known = seen.Keys.ToList();
				advertising |= advertise;
				browsing |= browse;
				if (reopen)
					socket?.Close();
				if (reopen || socket == null)
				{
					socket = null;
					try { socket = Open(); }
					catch (SocketException e)
					{
						Trace.TraceError("PeerNetwork discovery on {0}:{1} failed: {2}", address, port, e.Message);
						return;
					}
					var s = socket;
					new Thread(() => Receive(s)) { IsBackground = true, Name = "PeerNetwork discovery" }.Start();
				}
				timer = timer ?? new Timer(_ => Tick(), null, 1000, 1000);
			}
			known?.ForEach(found);
			if (advertise)
				Send("announce");
			if (browse)
				Send("query");
		}

		/// <summary>Turns both parts off: says bye when advertising, forgets every peer seen, closes the socket.</summary>
		internal void Stop()
		{
			bool bye;
			lock (sync)
				bye = advertising;
			if (bye)
				Send("bye");
			lock (sync)
			{
				advertising = browsing = false;
				seen.Clear();
				socket?.Close();
				socket = null;
				timer?.Dispose();
				timer = null;
			}
		}

		internal bool Found(string name)
		{
			lock (sync)
				return name != null && seen.ContainsKey(name);
		}

		/// <summary>Where a peer listens; when it has not been seen, opens discovery if needed and queries once a second until timeoutMs.</summary>
		internal IPEndPoint Resolve(string name, int timeoutMs)
		{
			Start(false, false, false);
			var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			for (var attempt = 0; ; attempt++)
			{
				Sighting sighting;
				lock (sync)
				{
					if (name != null && seen.TryGetValue(name, out sighting))
						return sighting.EndPoint;
				}
				if (DateTime.UtcNow >= deadline)
					return null;
				if (attempt % 20 == 0)
					Send("query");
				Thread.Sleep(50);
			}
		}

		Socket Open()
		{
			var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			try
			{
				s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				s.Bind(new IPEndPoint(IPAddress.Any, port));
				s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, address));
				s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
				s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
				s.MulticastLoopback = true;
				return s;
			}
			catch
			{
				s.Close();
				throw;
			}
		}

		void Send(string op)
		{
			var message = describe();
			message["v"] = 1;
			message["op"] = op;
			Socket s;
			lock (sync)
				s = socket;
			try { s?.SendTo(Json.Bytes(message), new IPEndPoint(group, port)); }
			catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
			{
				Trace.TraceWarning("PeerNetwork discovery could not send {0}: {1}", op, e.Message);
			}
		}

		void Receive(Socket s)
		{
			var buffer = new byte[65536];
			while (true)
			{
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				int n;
				try { n = s.ReceiveFrom(buffer, ref from); }
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
				{
					lock (sync)
					{
						if (socket != s)
							return;
					}
					Thread.Sleep(100);
					continue;
				}
				var message = Json.Parse(new ArraySegment<byte>(buffer, 0, n).ToArray());
				try { Handle(message, ((IPEndPoint)from).Address); }
				catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
				{
					Trace.TraceWarning("PeerNetwork discovery ignored a datagram: {0}", e.Message);
				}
			}
		}

		void Handle(JObject message, IPAddress sender)
		{
			if (message == null)
				return;
			var me = describe();
			var name = (string)message["name"];
			var op = (string)message["op"];
			if ((int?)message["v"] != 1 || (string)message["service"] != (string)me["service"] ||
				string.IsNullOrEmpty(name) || name == (string)me["name"])
				return;

			bool advertise, browse, isNew = false, isGone = false;
			lock (sync)
			{
				advertise = advertising;
				browse = browsing;
				if (op == "announce")
				{
					IPAddress host;
					if (!IPAddress.TryParse((string)message["host"], out host) || host.Equals(IPAddress.Any))
						host = sender;
					isNew = !seen.ContainsKey(name);
					seen[name] = new Sighting { EndPoint = new IPEndPoint(host, (int?)message["port"] ?? 0), Time = DateTime.UtcNow };
				}
				else if (op == "bye")
					isGone = seen.Remove(name);
			}
			if (op == "query" && advertise)
				Send("announce");
			if (isNew && browse)
				found(name);
			if (isGone && browse)
				lost(name);
		}

		void Tick()
		{
			List<string> gone;
			bool advertise, browse;
			lock (sync)
			{
				advertise = advertising;
				browse = browsing;
				var limit = DateTime.UtcNow - lostAfter;
				gone = seen.Where(p => p.Value.Time < limit).Select(p => p.Key).ToList();
				gone.ForEach(name => seen.Remove(name));
			}
			if (advertise)
				Send("announce");
			if (browse)
				gone.ForEach(lost);
		}
	}
}
