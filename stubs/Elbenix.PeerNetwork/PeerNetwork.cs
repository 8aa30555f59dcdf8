// Stand-in for the maker's Elbenix.PeerNetwork library: only the members AirMount calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Elbenix.PeerNetwork
{
	/// <summary>
	/// Finds peers advertising the same service type and keeps one TCP connection per peer name for
	/// data and files. The bind address and the discovery port come from AIRMOUNT_PEER_ADDRESS
	/// (default 127.0.0.1) and AIRMOUNT_PEER_DISCOVERY_PORT (default 53530), read by the constructor.
	/// The delegate is called from the network's own threads, never under one of its locks.
	/// </summary>
	public class PeerNetwork
	{
		public enum UsbConnectionStatusType { Idle, Connected, Error }

		const int chunkSize = 64 * 1024, connectTimeoutMs = 5000, handshakeTimeoutMs = 10000, resolveTimeoutMs = 3000;

		readonly string serviceType, identifier, platformCode;
		readonly Dictionary<string, object> userInfo;
		readonly IPeerNetworkDelegate networkDelegate;
		readonly IPAddress address;
		readonly PeerDiscovery discovery;
		readonly object sync = new object();
		readonly Dictionary<string, PeerConnection> connections = new Dictionary<string, PeerConnection>();
		string localName;
		TcpListener listener;
		int listeningPort;

		public event EventHandler<PeerNetworkUsbConnectionUpdatedEventArgs> PeerNetworkUsbConnectionUpdated;

		public PeerNetwork(string serviceType, string peerName, string identifier, string platformCode,
						   Dictionary<string, object> userInfo, IPeerNetworkDelegate networkDelegate)
		{
			this.serviceType = serviceType;
			this.localName = peerName;
			this.identifier = identifier;
			this.platformCode = platformCode;
			this.userInfo = userInfo;
			this.networkDelegate = networkDelegate;

			IPAddress configured;
			address = IPAddress.TryParse(Environment.GetEnvironmentVariable("AIRMOUNT_PEER_ADDRESS"), out configured)
				? configured : IPAddress.Loopback;
			int port;
			if (!int.TryParse(Environment.GetEnvironmentVariable("AIRMOUNT_PEER_DISCOVERY_PORT"), out port) || port <= 0 || port > 65535)
				port = 53530;
			discovery = new PeerDiscovery(address, port, Describe,
				name => Call(d => d.PeerNetworkDidFindPeer(this, name)),
				name => Call(d => d.PeerNetworkDidLosePeer(this, name)));
		}

		public PeerID LocalPeerId
		{
			get
			{
				lock (sync)
					return new PeerID(localName, false, userInfo);
			}
		}

		// Advertising and browsing; starting again is harmless, Restart* also renew the discovery socket.
		public void StartWithPeerName(string name) => Start(name, true, true, false);
		public void StartAdvertiserWithName(string name) => Start(name, true, false, false);
		public void StartBrowserWithName(string name) => Start(name, false, true, false);
		public void Restart() => Start(null, true, true, true);
		public void RestartAdvertiserOnly() => Start(null, true, false, true);
		public void RestartBrowserOnly() => Start(null, false, true, true);

		/// <summary>True while discovery sees the peer.</summary>
		public bool PeerFound(string peerName) => discovery.Found(peerName);

		/// <summary>Says bye, stops listening and closes every connection (each reported as disconnected).</summary>
		public void Stop()
		{
			discovery.Stop();
			List<PeerConnection> closing;
			lock (sync)
			{
				listener?.Stop();
				listener = null;
				listeningPort = 0;
				closing = connections.Values.ToList();
				connections.Clear();
			}
			foreach (var connection in closing)
				Run(() => { connection.Close(true); Call(d => d.PeerNetworkDidDisconnectFromPeer(this, connection.Remote, null)); });
		}

		void Start(string name, bool advertise, bool browse, bool reopen)
		{
			lock (sync)
			{
				if (!string.IsNullOrEmpty(name))
					localName = name;
				if (listener == null)
				{
					var l = new TcpListener(address, 0);
					try { l.Start(); }
					catch (SocketException e)
					{
						Trace.TraceError("PeerNetwork cannot listen on {0}: {1}", address, e.Message);
						return;
					}
					listener = l;
					listeningPort = ((IPEndPoint)l.LocalEndpoint).Port;
					new Thread(() => Accept(l)) { IsBackground = true, Name = "PeerNetwork listener" }.Start();
				}
			}
			discovery.Start(advertise, browse, reopen);
		}

		JObject Describe()
		{
			lock (sync)
			{
				return new JObject
				{
					["service"] = serviceType, ["name"] = localName, ["id"] = identifier, ["platform"] = platformCode,
					["host"] = address.ToString(), ["port"] = listeningPort,
					["userInfo"] = userInfo == null ? null : JObject.FromObject(userInfo),
				};
			}
		}

		// No USB transport here: the USB service reports itself powered off and no USB device ever connects.
		public void StartUsbManager()
		{
			UsbManager.Instance.ReportPoweredOff();
			ReportUsb(UsbConnectionStatusType.Idle);
		}

		public void RestartUsbManager() => StartUsbManager();
		public void StopUsbManager() => ReportUsb(UsbConnectionStatusType.Idle);

		void ReportUsb(UsbConnectionStatusType status)
		{
			var handler = PeerNetworkUsbConnectionUpdated;
			if (handler != null)
				Run(() => handler(this, new PeerNetworkUsbConnectionUpdatedEventArgs(status)));
		}

		// A USB/Wi-Fi connection switch is never pending without USB: nothing to confirm or cancel.
		public void ConfirmConnectionSwitch() { }
		public void CancelConnectionSwitch() { }
		public bool IsConnectionSwitchRequired() => false;

		public IEnumerable<PeerID> ConnectedPeers()
		{
			lock (sync)
				return connections.Values.Select(c => c.Remote).ToList();
		}

		/// <summary>Connects to the peer advertising peerName; reports DidConnect or DidFailToConnect with the context.</summary>
		public void ConnectToPeer(string peerName, object context) => Run(() => Connect(peerName, context));

		/// <summary>Closes the connection (queued writes first) and reports DidDisconnect with the context.</summary>
		public void DisconnectFromPeer(string peerName, object context)
		{
			Run(() =>
			{
				PeerConnection connection = null;
				lock (sync)
				{
					if (peerName != null && connections.TryGetValue(peerName, out connection))
						connections.Remove(peerName);
				}
				connection?.Close(true);
				Call(d => d.PeerNetworkDidDisconnectFromPeer(this, connection?.Remote ?? new PeerID(peerName, false, null), context));
			});
		}

		void Connect(string name, object context)
		{
			Call(d => d.PeerNetworkWillConnectToPeer(this, name, context));
			var existing = Connection(name);
			if (existing != null)
			{
				Call(d => d.PeerNetworkDidConnectToPeer(this, existing.Remote, context));
				return;
			}

			TcpClient client = null;
			try
			{
				var endPoint = discovery.Resolve(name, resolveTimeoutMs);
				if (endPoint == null)
					throw new IOException("peer not found");
				client = new TcpClient(endPoint.AddressFamily);
				if (!client.ConnectAsync(endPoint.Address, endPoint.Port).Wait(connectTimeoutMs))
					throw new TimeoutException("connect timed out");
			}
			catch (Exception e)
			{
				Trace.TraceWarning("PeerNetwork could not connect to {0}: {1}", name, e.Message);
				client?.Close();
				Call(d => d.PeerNetworkDidFailToConnectToPeer(this, name, context));
				return;
			}
			Open(client, name, context);
		}

		void Accept(TcpListener l)
		{
			while (true)
			{
				TcpClient client;
				try { client = l.AcceptTcpClient(); }
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					return;
				}
				Run(() => Open(client, null, null));
			}
		}

		/// <summary>
		/// The HELLO exchange. The connecting side (name set) sends first and checks the answering name;
		/// the accepting side (name null) reads, asks the delegate, then answers.
		/// </summary>
		void Open(TcpClient client, string name, object context)
		{
			var outgoing = name != null;
			PeerConnection connection = null;
			try
			{
				connection = new PeerConnection(client);
				if (outgoing)
					connection.WriteFrame(PeerConnection.Hello, Hello());
				var peer = ReadHello(connection);
				if (outgoing ? peer.Name != name : !Ask(d => d.PeerNetworkShouldAcceptPeerConnection(this, peer), false))
					throw new IOException(outgoing ? "a different peer answered" : "connection refused");
				connection.Remote = peer;
				if (!outgoing)
					connection.WriteFrame(PeerConnection.Hello, Hello());
			}
			catch (Exception e)
			{
				Trace.TraceWarning("PeerNetwork handshake with {0} failed: {1}", name ?? "an incoming peer", e.Message);
				if (connection != null)
					connection.Close(false);
				else
					client.Close();
				if (outgoing)
					Call(d => d.PeerNetworkDidFailToConnectToPeer(this, name, context));
				return;
			}
			Register(connection);
			Call(d => d.PeerNetworkDidConnectToPeer(this, connection.Remote, context));
			StartReading(connection);
		}

		byte[] Hello()
		{
			var o = Describe();
			return Json.Bytes(new JObject { ["name"] = o["name"], ["id"] = o["id"], ["platform"] = o["platform"], ["userInfo"] = o["userInfo"], ["usb"] = false });
		}

		static PeerID ReadHello(PeerConnection connection)
		{
			byte type;
			byte[] payload;
			if (!connection.ReadFrame(out type, out payload, handshakeTimeoutMs) || type != PeerConnection.Hello)
				throw new IOException("no HELLO from the peer");
			var o = Json.Parse(payload);
			var name = (string)o?["name"];
			if (string.IsNullOrEmpty(name))
				throw new IOException("HELLO without a name");
			return new PeerID(name, false, Json.Plain(o["userInfo"]) as Dictionary<string, object>);
		}

		/// <summary>A new connection for a connected name replaces the old one, which ends unreported.</summary>
		void Register(PeerConnection connection)
		{
			PeerConnection old;
			lock (sync)
			{
				connections.TryGetValue(connection.Remote.Name, out old);
				connections[connection.Remote.Name] = connection;
			}
			old?.Close(false);
		}

		PeerConnection Connection(string name)
		{
			PeerConnection connection;
			lock (sync)
				return name != null && connections.TryGetValue(name, out connection) ? connection : null;
		}

		void StartReading(PeerConnection connection)
			=> new Thread(() => Read(connection)) { IsBackground = true, Name = "PeerNetwork reader" }.Start();

		/// <summary>Reads frames until BYE or the end of the stream, then reports the end unless this side closed.</summary>
		void Read(PeerConnection connection)
		{
			var files = new Dictionary<Guid, IncomingFile>();
			string error = null;
			try
			{
				byte type;
				byte[] payload;
				while (connection.ReadFrame(out type, out payload) && type != PeerConnection.Bye)
				{
					if (type == PeerConnection.Data)
					{
						var data = Ask(d => d.PeerNetworkDecryptedData(this, payload, 0), payload);
						var session = new DataTransferSession(NewSessionId(), connection.Remote.Name);
						Call(d => d.PeerNetworkDidReceiveDataForSession(this, data, session));
					}
					else if (type == PeerConnection.FileBegin)
						BeginFile(connection, payload, files);
					else if (type == PeerConnection.FileChunk)
						ReceiveChunk(payload, files);
					else if (type == PeerConnection.FileEnd)
						EndFile(payload, files);
				}
			}
			catch (Exception e)
			{
				error = e.Message;
			}
			connection.Abort();
			foreach (var file in files.Values)
				FinishFile(file, false, "connection closed");

			var name = connection.Remote.Name;
			lock (sync)
			{
				PeerConnection registered;
				if (!connections.TryGetValue(name, out registered) || registered != connection)
					return;
				connections.Remove(name);
			}
			if (connection.Closing)
				return;
			if (error != null)
				Call(d => d.PeerNetworkDidEncounterErrorOnPeer(this, name, error, null));
			Call(d => d.PeerNetworkDidDisconnectFromPeer(this, connection.Remote, null));
		}

		/// <summary>Sends one payload; it arrives whole, once and in order as one DidReceiveData on the peer.</summary>
		public void SendDataToPeer(byte[] data, string sessionId, string peerName, object context)
		{
			var session = new DataTransferSession(sessionId ?? NewSessionId(), peerName);
			var connection = Connection(peerName);
			if (data == null || connection == null || !connection.Enqueue(() => SendData(connection, data, session)))
				Call(d => d.PeerNetworkDidSendIncompleteDataForSession(this, session));
		}

		void SendData(PeerConnection connection, byte[] data, DataTransferSession session)
		{
			if (Ask(d => d.PeerNetworkShouldEndSendingDataForSession(this, session), false))
			{
				Call(d => d.PeerNetworkDidSendIncompleteDataForSession(this, session));
				return;
			}
			try
			{
				connection.WriteFrame(PeerConnection.Data, Ask(d => d.PeerNetworkEncryptedData(this, data, 0), data));
			}
			catch (Exception e)
			{
				Trace.TraceWarning("PeerNetwork could not send data to {0}: {1}", session.PeerName, e.Message);
				connection.Abort();
				Call(d => d.PeerNetworkDidSendIncompleteDataForSession(this, session));
				return;
			}
			Call(d => d.PeerNetworkDidSendDataForSession(this, session));
		}

		/// <summary>Sends bytes as a file named fileName (resourceName when null).</summary>
		public void SendFileToPeer(byte[] data, string fileName, string resourceName, byte[] sum, string peerName, object context)
		{
			var metadata = new FileTransferMetadata { FileName = fileName ?? resourceName, ResourceName = resourceName, Pushed = false };
			SendFile(metadata, () => new MemoryStream(data, false), sum, peerName, context);
		}

		/// <summary>Sends the file at fileUrl under its own name.</summary>
		public void SendFileToPeer(Uri fileUrl, string resourceName, byte[] sum, string peerName, object context)
		{
			var path = fileUrl?.LocalPath;
			var fileName = string.IsNullOrEmpty(path) ? null : Path.GetFileName(path);
			var metadata = new FileTransferMetadata { FileName = string.IsNullOrEmpty(fileName) ? resourceName : fileName, ResourceName = resourceName, Pushed = true };
			SendFile(metadata, () => File.OpenRead(path), sum, peerName, context);
		}

		void SendFile(FileTransferMetadata metadata, Func<Stream> open, byte[] sum, string peerName, object context)
		{
			var session = new FileTransferSession(NewSessionId(), peerName, true, metadata);
			Call(d => d.PeerNetworkWillStartFileTransferSession(this, session, context));
			var connection = Connection(peerName);
			if (connection == null || !connection.Enqueue(() => WriteFile(connection, session, open, sum)))
				Call(d => d.PeerNetworkDidFailToSendFileForSession(this, session, "not connected to " + peerName));
		}

		/// <summary>FILE_BEGIN, chunks of up to 64 KiB (ShouldEnd asked before, progress after each), FILE_END.</summary>
		void WriteFile(PeerConnection connection, FileTransferSession session, Func<Stream> open, byte[] sum)
		{
			Stream source;
			try { source = open(); }
			catch (Exception e)
			{
				Call(d => d.PeerNetworkDidFailToSendFileForSession(this, session, e.Message));
				return;
			}

			string error = null;
			using (source)
			{
				try
				{
					var m = session.Metadata;
					var size = source.Length;
					connection.WriteFrame(PeerConnection.FileBegin, Json.Bytes(new JObject
					{
						["sessionId"] = session.SessionId, ["fileName"] = m.FileName, ["resourceName"] = m.ResourceName,
						["fileGroupId"] = m.FileGroupId, ["fileIndex"] = m.FileIndex, ["totalFileNumber"] = m.TotalFileNumber,
						["pushed"] = m.Pushed, ["size"] = size, ["sha1"] = sum == null ? null : Convert.ToBase64String(sum),
					}));
					var buffer = new byte[16 + chunkSize];
					Guid.Parse(session.SessionId).ToByteArray().CopyTo(buffer, 0);
					for (long sent = 0; sent < size && error == null; )
					{
						if (Ask(d => d.PeerNetworkShouldEndSendingFileForSession(this, session), false))
						{
							connection.WriteFrame(PeerConnection.FileEnd, FileEnd(session, "cancelled by the sender"));
							Call(d => d.PeerNetworkDidSendIncompleteFileForSession(this, session));
							return;
						}
						var n = 0;
						try { n = source.Read(buffer, 16, (int)Math.Min(chunkSize, size - sent)); }
						catch (IOException e) { error = e.Message; }
						if (n <= 0)
						{
							error = error ?? "the file ended early";
							break;
						}
						connection.WriteFrame(PeerConnection.FileChunk, buffer, 16 + n);
						sent += n;
						var progress = sent * 100f / size;
						Call(d => d.PeerNetworkUpdatesTransferProgressForSession(this, progress, session));
					}
					connection.WriteFrame(PeerConnection.FileEnd, FileEnd(session, error));
				}
				catch (Exception e)
				{
					connection.Abort();
					error = e.Message;
				}
			}
			if (error == null)
				Call(d => d.PeerNetworkDidSendFileForSession(this, session));
			else
				Call(d => d.PeerNetworkDidFailToSendFileForSession(this, session, error));
		}

		static byte[] FileEnd(FileTransferSession session, string error)
			=> Json.Bytes(new JObject { ["sessionId"] = session.SessionId, ["ok"] = error == null, ["error"] = error });

		class IncomingFile
		{
			public FileTransferSession Session;
			public long Size, Received;
			public string Path, Error;
			public Stream Stream;
		}

		/// <summary>Asks where the file goes: a file Uri (its folder is created) or null to keep it in memory.</summary>
		void BeginFile(PeerConnection connection, byte[] payload, Dictionary<Guid, IncomingFile> files)
		{
			var o = Json.Parse(payload);
			Guid id;
			if (o == null || !Guid.TryParse((string)o["sessionId"], out id))
				throw new IOException("bad FILE_BEGIN");
			var metadata = new FileTransferMetadata
			{
				FileName = (string)o["fileName"], ResourceName = (string)o["resourceName"], FileGroupId = (string)o["fileGroupId"],
				FileIndex = (uint?)o["fileIndex"] ?? 0, TotalFileNumber = (uint?)o["totalFileNumber"] ?? 0, Pushed = (bool?)o["pushed"] ?? false,
			};
			var file = new IncomingFile
			{
				Session = new FileTransferSession(id.ToString(), connection.Remote.Name, false, metadata),
				Size = (long?)o["size"] ?? 0,
			};
			files[id] = file;

			var uri = Ask(d => d.PeerNetworkIncomingFileUriForSession(this, file.Session), null);
			try
			{
				if (uri == null)
					file.Stream = new MemoryStream();
				else
				{
					file.Path = uri.LocalPath;
					Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file.Path));
					file.Stream = new FileStream(file.Path, FileMode.Create, FileAccess.Write);
				}
			}
			catch (Exception e)
			{
				file.Error = e.Message;
			}
		}

		void ReceiveChunk(byte[] payload, Dictionary<Guid, IncomingFile> files)
		{
			if (payload.Length < 16)
				throw new IOException("bad FILE_CHUNK");
			var idBytes = new byte[16];
			Array.Copy(payload, idBytes, 16);
			IncomingFile file;
			if (!files.TryGetValue(new Guid(idBytes), out file) || file.Error != null)
				return;
			var data = new byte[payload.Length - 16];
			Array.Copy(payload, 16, data, 0, data.Length);
			if (!Ask(d => d.PeerNetworkShouldProcessIncomingFileDataForSession(this, data, file.Session), true))
				return;
			Call(d => d.PeerNetworkDidReceiveFileDataForSession(this, data, file.Session));
			try { file.Stream.Write(data, 0, data.Length); }
			catch (IOException e)
			{
				file.Error = e.Message;
				return;
			}
			file.Received += data.Length;
			var progress = file.Size == 0 ? 100f : file.Received * 100f / file.Size;
			Call(d => d.PeerNetworkUpdatesTransferProgressForSession(this, progress, file.Session));
		}

		void EndFile(byte[] payload, Dictionary<Guid, IncomingFile> files)
		{
			var o = Json.Parse(payload);
			Guid id;
			IncomingFile file;
			if (o == null || !Guid.TryParse((string)o["sessionId"], out id) || !files.TryGetValue(id, out file))
				return;
			files.Remove(id);
			var ok = (bool?)o["ok"] ?? false;
			FinishFile(file, ok, ok ? null : (string)o["error"] ?? "the sender gave up");
		}

		/// <summary>Closes the file, then reports it received when whole, or failed (removing a partial file).</summary>
		void FinishFile(IncomingFile file, bool ok, string error)
		{
			if (file.Error == null && ok && file.Received != file.Size)
				file.Error = string.Format("received {0} of {1} bytes", file.Received, file.Size);
			error = file.Error ?? error;
			var memory = file.Stream as MemoryStream;
			file.Stream?.Dispose();
			if (error == null)
			{
				if (memory != null)
					file.Session.FileData = memory.ToArray();
				Call(d => d.PeerNetworkDidReceiveFileForSession(this, file.Session));
				return;
			}
			try { if (file.Path != null) File.Delete(file.Path); }
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
			Call(d => d.PeerNetworkDidFailToReceiveFileForSession(this, file.Session, error));
		}

		static string NewSessionId() => Guid.NewGuid().ToString();

		/// <summary>Runs work on a pool thread; the work reports its own failures.</summary>
		internal static void Run(Action action) => Task.Run(action);

		void Call(Action<IPeerNetworkDelegate> call) => Ask(d => { call(d); return true; }, false);

		/// <summary>Asks the delegate; a missing or throwing delegate yields the fallback.</summary>
		T Ask<T>(Func<IPeerNetworkDelegate, T> ask, T fallback)
		{
			var d = networkDelegate;
			if (d == null)
				return fallback;
			try { return ask(d); }
			catch (Exception e)
			{
				Trace.TraceError("PeerNetwork delegate: {0}", e);
				return fallback;
			}
		}
	}
}
