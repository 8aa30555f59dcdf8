/*
 * Stands in for a phone on the peer network so tests can talk to the PC side. Incoming bytes go
 * from the network data callback into ProtocolHandler, which decodes them and calls back one of
 * the ProtocolHandlerDidHandle methods. Each of those records the message and wakes any thread
 * blocked in Next. Outgoing messages go the other way: ProtocolHandler hands encoded bytes to
 * ProtocolHandlerSendData, which sends them to PcName. PcName is set only by the connect callback,
 * so callers must wait on Connected before sending. The remaining network callbacks accept
 * connections and incoming data, decline switching and early stops, and otherwise do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Elbenix.AirMount.Core;
using Elbenix.Kit;
using Elbenix.PeerNetwork;

namespace AirMount.Tests
{
	/// <summary>
	/// A phone on 127.0.0.1: a PeerNetwork advertising a device name, speaking through the project's
	/// ProtocolHandler. It records every message it receives and sends its own to the connected PC.
	/// </summary>
	sealed class PhoneDouble : IPeerNetworkDelegate, IProtocolHandlerDelegate, IDisposable
	{
		/// <summary>
		/// The longest Next keeps waiting before it gives up and returns null.
		/// </summary>
		public static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

		/// <summary>
		/// Guarded by its own lock and used as the monitor that Record pulses and Next waits on.
		/// Messages are never removed, so Next can return a message that an earlier call already
		/// returned.
		/// </summary>
		readonly List<ProtocolMessage> received = new List<ProtocolMessage>();
		/// <summary>
		/// Set once the PC connects, which is also when PcName gets the destination for every send.
		/// </summary>
		public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();

		public string Name { get; }
		public string PcName { get; private set; }
		public PeerNetwork Network { get; }
		public ProtocolHandler Protocol { get; }

		public PhoneDouble(string displayName)
		{
			// The random identifier starts the advertised name and is also passed on its own, so
			// two doubles with the same display name still differ.
			var identifier = Guid.NewGuid().Base64String();
			Name = identifier + "i" + displayName;
			Network = new PeerNetwork("PasteDrive", Name, identifier, "iOS",
				new Dictionary<string, object> { { "deviceCode", "iPhone10,1" }, { "osVersion", "12.1" } }, this);
			Protocol = new ProtocolHandler(this);
			// Started last so that Protocol already exists when the first data callback hands
			// bytes to it.
			Network.StartWithPeerName(Name);
		}

		/// <summary>A DeviceInfo for this phone, made from its advertised name as the PC makes it.</summary>
		public DeviceInfo Device()
		{
			var device = new DeviceInfo();
			device.SetInfoFromAdvertisedName(Name);
			return device;
		}

		/// <summary>The first received message of type T that matches, waiting a few seconds; null if none came.</summary>
		public T Next<T>(Func<T, bool> match = null) where T : ProtocolMessage
		{
			// The deadline is fixed once, so repeated wakeups never stretch the total wait beyond
			// Wait.
			var deadline = DateTime.UtcNow + Wait;
			lock (received)
			{
				while (true)
				{
					// Rescans the whole list on each wakeup; a null match accepts any message of
					// type T.
					var found = received.OfType<T>().FirstOrDefault(m => match == null || match(m));
					var left = deadline - DateTime.UtcNow;
					if (found != null || left <= TimeSpan.Zero)
						return found;
					// Releases the lock while waiting so Record can add. The loop repeats because
					// a pulse may bring a message of another type: a MessageAck arriving while a
					// MessageAcceptPairing is awaited wakes this thread, finds nothing, and waits
					// again for only the time left.
					Monitor.Wait(received, left);
				}
			}
		}

		/// <summary>Sends bytes as file resourceName of transfer set setId (one file of one).</summary>
		public void SendFile(byte[] data, string fileName, string resourceName, string setId)
			=> Network.SendFileToPeer(data, fileName, resourceName, null, PcName, setId);

		/// <summary>
		/// Only stops the network; recorded messages stay in the list.
		/// </summary>
		public void Dispose() => Network.Stop();

		void Record(ProtocolMessage message)
		{
			lock (received)
			{
				received.Add(message);
				// PulseAll wakes every waiting Next, so each one rescans for its own type and
				// match.
				Monitor.PulseAll(received);
			}
		}

		/// <summary>
		/// Stores the peer's name as the destination for sends before signalling, so a thread
		/// released by Connected already sees it.
		/// </summary>
		public void PeerNetworkDidConnectToPeer(PeerNetwork peerNetwork, PeerID peer, object context) { PcName = peer.Name; Connected.Set(); }
		/// <summary>
		/// ProtocolHandler decodes the bytes and calls back one of the ProtocolHandlerDidHandle
		/// methods below.
		/// </summary>
		public void PeerNetworkDidReceiveDataForSession(PeerNetwork peerNetwork, byte[] data, DataTransferSession session) => Protocol.ReceiveData(data, session);
		public void PeerNetworkWillStartFileTransferSession(PeerNetwork peerNetwork, FileTransferSession session, object context)
		{
			// A string context becomes the file group id; any other context gives null.
			session.Metadata.FileGroupId = context as string;
			// Every file is marked as index 0 of 1, matching the one-file sets SendFile sends.
			session.Metadata.FileIndex = 0;
			session.Metadata.TotalFileNumber = 1;
		}
		/// <summary>
		/// Every PC that connects is accepted.
		/// </summary>
		public bool PeerNetworkShouldAcceptPeerConnection(PeerNetwork peerNetwork, PeerID peer) => true;
		public void PeerNetworkDidFindPeer(PeerNetwork peerNetwork, string peerName) { }
		public void PeerNetworkDidLosePeer(PeerNetwork peerNetwork, string peerName) { }
		public void PeerNetworkWillConnectToPeer(PeerNetwork peerNetwork, string peerName, object context) { }
		public void PeerNetworkDidFailToConnectToPeer(PeerNetwork peerNetwork, string peerName, object context) { }
		public void PeerNetworkDidDisconnectFromPeer(PeerNetwork peerNetwork, PeerID peer, object context) { }
		public void PeerNetworkDidEncounterErrorOnPeer(PeerNetwork peerNetwork, string peerName, string error, object context) { }
		/// <summary>
		/// A switch to another peer is always declined.
		/// </summary>
		public bool PeerNetworkShouldSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context) => false;
		public void PeerNetworkWillSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context) { }
		public void PeerNetworkDidSendDataForSession(PeerNetwork peerNetwork, DataTransferSession session) { }
		public void PeerNetworkDidSendIncompleteDataForSession(PeerNetwork peerNetwork, DataTransferSession session) { }
		/// <summary>
		/// Data sends are never cut short.
		/// </summary>
		public bool PeerNetworkShouldEndSendingDataForSession(PeerNetwork peerNetwork, DataTransferSession session) => false;
		public void PeerNetworkDidSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session) { }
		public void PeerNetworkDidSendIncompleteFileForSession(PeerNetwork peerNetwork, FileTransferSession session) { }
		/// <summary>
		/// File sends are never cut short.
		/// </summary>
		public bool PeerNetworkShouldEndSendingFileForSession(PeerNetwork peerNetwork, FileTransferSession session) => false;
		public void PeerNetworkDidFailToSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error) { }
		/// <summary>
		/// No file location is given for incoming files.
		/// </summary>
		public Uri PeerNetworkIncomingFileUriForSession(PeerNetwork peerNetwork, FileTransferSession session) => null;
		public void PeerNetworkDidReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session) { }
		public void PeerNetworkDidFailToReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error) { }
		public void PeerNetworkUpdatesTransferProgressForSession(PeerNetwork peerNetwork, float progress, FileTransferSession session) { }
		/// <summary>
		/// All incoming file data is let through.
		/// </summary>
		public bool PeerNetworkShouldProcessIncomingFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session) => true;
		public void PeerNetworkDidReceiveFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session) { }
		/// <summary>
		/// Data goes out unchanged, exactly as ProtocolHandler encoded it.
		/// </summary>
		public byte[] PeerNetworkEncryptedData(PeerNetwork peerNetwork, byte[] data, uint encryption) => data;
		/// <summary>
		/// Incoming data is passed on unchanged, so ProtocolHandler decodes the raw bytes.
		/// </summary>
		public byte[] PeerNetworkDecryptedData(PeerNetwork peerNetwork, byte[] data, uint decryption) => data;

		/// <summary>
		/// Encoded bytes from ProtocolHandler go to the connected PC, with the handler's context
		/// passed along.
		/// </summary>
		public void ProtocolHandlerSendData(ProtocolHandler handler, byte[] data, object context) => Network.SendDataToPeer(data, null, PcName, context);
		/// <summary>
		/// This and each handler below records its message, so any type can be awaited with Next.
		/// </summary>
		public void ProtocolHandlerDidHandleMessageReceiveComplete(ProtocolHandler handler, MessageReceiveComplete message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageAck(ProtocolHandler handler, MessageAck message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageRequestToTransfer(ProtocolHandler handler, MessageRequestToTransfer message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageAcceptTransfer(ProtocolHandler handler, MessageAcceptTransfer message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageRejectTransfer(ProtocolHandler handler, MessageRejectTransfer message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageRequestToDisconnect(ProtocolHandler handler, MessageRequestToDisconnect message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageRequestToPair(ProtocolHandler handler, MessageRequestToPair message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageAcceptPairing(ProtocolHandler handler, MessageAcceptPairing message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageRejectPairing(ProtocolHandler handler, MessageRejectPairing message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageRequestToUnpair(ProtocolHandler handler, MessageRequestToUnpair message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageReadyToBeMounted(ProtocolHandler handler, MessageReadyToBeMounted message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageReadyToBeUnmounted(ProtocolHandler handler, MessageReadyToBeUnmounted message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageAMPRequest(ProtocolHandler handler, MessageAMPRequest message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageAMPResponse(ProtocolHandler handler, MessageAMPResponse message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageAMPNotification(ProtocolHandler handler, MessageAMPNotification message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageRequestDeviceProperty(ProtocolHandler handler, MessageRequestDeviceProperty message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageDeviceProperty(ProtocolHandler handler, MessageDeviceProperty message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageRequestToUnpairAndSwitch(ProtocolHandler handler, MessageRequestToUnpairAndSwitch message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageCancelConnectionSwitch(ProtocolHandler handler, MessageCancelConnectionSwitch message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageFeatureEnable(ProtocolHandler handler, MessageFeatureEnable message, object context) => Record(message);
		public void ProtocolHandlerDidHandleMessageFeatureDisable(ProtocolHandler handler, MessageFeatureDisable message, object context) => Record(message);
	}
}
