// Stand-in for the maker's Elbenix.PeerNetwork library: only the members AirMount calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elbenix.PeerNetwork
{
	/// <summary>A peer as seen on the network: its advertised name, how it is reached and what it told about itself.</summary>
	[Serializable]
	public class PeerID
	{
		public string Name { get; private set; }
		public bool UsbConnection { get; private set; }
		public Dictionary<string, object> UserInfo { get; private set; }

		internal PeerID(string name, bool usbConnection, Dictionary<string, object> userInfo)
		{
			Name = name;
			UsbConnection = usbConnection;
			UserInfo = userInfo;
		}

		/// <summary>Reads the text of EncodeToJsonString; unreadable text leaves every field empty.</summary>
		public PeerID(string json)
		{
			var o = Json.Parse(json);
			if (o == null)
				return;
			Name = (string)o["name"];
			UsbConnection = (bool?)o["usbConnection"] ?? false;
			UserInfo = Json.Plain(o["userInfo"]) as Dictionary<string, object>;
		}

		public string EncodeToJsonString()
		{
			return new JObject
			{
				["name"] = Name,
				["usbConnection"] = UsbConnection,
				["userInfo"] = UserInfo == null ? null : JObject.FromObject(UserInfo),
			}.ToString(Formatting.None);
		}
	}

	/// <summary>One payload sent to or received from a peer.</summary>
	public class DataTransferSession
	{
		public string PeerName { get; private set; }
		public string SessionId { get; private set; }

		internal DataTransferSession(string sessionId, string peerName)
		{
			SessionId = sessionId;
			PeerName = peerName;
		}
	}

	/// <summary>What travels with a file: its names and its place in a group of files.</summary>
	public class FileTransferMetadata
	{
		public string FileGroupId { get; set; }
		public uint FileIndex { get; set; }
		public uint TotalFileNumber { get; set; }
		public string FileName { get; internal set; }
		public string ResourceName { get; internal set; }
		/// <summary>True when the sender pushed a file from its disk rather than answering with bytes.</summary>
		public bool Pushed { get; internal set; }
	}

	/// <summary>One file sent to or received from a peer; both ends share the SessionId.</summary>
	public class FileTransferSession
	{
		public string SessionId { get; private set; }
		public string PeerName { get; private set; }
		public bool Outgoing { get; private set; }
		/// <summary>The received bytes, when the file was kept in memory.</summary>
		public byte[] FileData { get; internal set; }
		public FileTransferMetadata Metadata { get; private set; }

		internal FileTransferSession(string sessionId, string peerName, bool outgoing, FileTransferMetadata metadata)
		{
			SessionId = sessionId;
			PeerName = peerName;
			Outgoing = outgoing;
			Metadata = metadata;
		}
	}

	public class PeerNetworkUsbConnectionUpdatedEventArgs : EventArgs
	{
		public PeerNetwork.UsbConnectionStatusType Status { get; private set; }

		internal PeerNetworkUsbConnectionUpdatedEventArgs(PeerNetwork.UsbConnectionStatusType status) => Status = status;
	}

	/// <summary>The USB device service. No USB transport exists here, so it only ever reports itself powered off.</summary>
	public class UsbManager
	{
		public enum StatusType { StatusPoweredOff, StatusPoweredOn, StatusConnectionRefused }

		public static UsbManager Instance { get; } = new UsbManager();

		public event EventHandler<UsbManagerStatusEventArgs> UsbManagerStatusUpdated;

		/// <summary>Tells the listeners, on a worker thread, that no USB service is running.</summary>
		internal void ReportPoweredOff()
		{
			var handler = UsbManagerStatusUpdated;
			if (handler != null)
				PeerNetwork.Run(() => handler(this, new UsbManagerStatusEventArgs(StatusType.StatusPoweredOff)));
		}
	}

	public class UsbManagerStatusEventArgs : EventArgs
	{
		public UsbManager.StatusType Status { get; private set; }

		internal UsbManagerStatusEventArgs(UsbManager.StatusType status) => Status = status;
	}

	/// <summary>JSON helpers shared by discovery, the frames and PeerID. Strings stay strings (no date parsing).</summary>
	internal static class Json
	{
		static readonly JsonSerializerSettings settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

		internal static JObject Parse(string text)
		{
			try { return string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject<JObject>(text, settings); }
			catch (JsonException) { return null; }
		}

		internal static JObject Parse(byte[] data) => Parse(Encoding.UTF8.GetString(data));

		internal static byte[] Bytes(JObject o) => Encoding.UTF8.GetBytes(o.ToString(Formatting.None));

		/// <summary>Turns a JSON value into plain dictionaries, lists, strings, numbers and booleans.</summary>
		internal static object Plain(JToken token)
		{
			if (token == null)
				return null;
			switch (token.Type)
			{
				case JTokenType.Object:
					return ((JObject)token).Properties().ToDictionary(p => p.Name, p => Plain(p.Value));
				case JTokenType.Array:
					return token.Select(Plain).ToList();
				case JTokenType.Null:
					return null;
				default:
					return ((JValue)token).Value;
			}
		}
	}
}
