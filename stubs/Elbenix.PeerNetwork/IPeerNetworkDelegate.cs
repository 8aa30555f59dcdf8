// Stand-in for the maker's Elbenix.PeerNetwork library: only the members AirMount calls.
using System;

namespace Elbenix.PeerNetwork
{
	/// <summary>
	/// Receives the events of a PeerNetwork, always on the network's own threads.
	/// </summary>
	public interface IPeerNetworkDelegate
	{
		void PeerNetworkDidFindPeer(PeerNetwork peerNetwork, string peerName);
		void PeerNetworkDidLosePeer(PeerNetwork peerNetwork, string peerName);
		void PeerNetworkWillConnectToPeer(PeerNetwork peerNetwork, string peerName, object context);
		void PeerNetworkDidConnectToPeer(PeerNetwork peerNetwork, PeerID peer, object context);
		void PeerNetworkDidFailToConnectToPeer(PeerNetwork peerNetwork, string peerName, object context);
		void PeerNetworkDidDisconnectFromPeer(PeerNetwork peerNetwork, PeerID peer, object context);
		void PeerNetworkDidEncounterErrorOnPeer(PeerNetwork peerNetwork, string peerName, string error, object context);
		bool PeerNetworkShouldAcceptPeerConnection(PeerNetwork peerNetwork, PeerID peer);
		bool PeerNetworkShouldSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context);
		void PeerNetworkWillSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context);
		void PeerNetworkDidSendDataForSession(PeerNetwork peerNetwork, DataTransferSession session);
		void PeerNetworkDidSendIncompleteDataForSession(PeerNetwork peerNetwork, DataTransferSession session);
		bool PeerNetworkShouldEndSendingDataForSession(PeerNetwork peerNetwork, DataTransferSession session);
		void PeerNetworkDidReceiveDataForSession(PeerNetwork peerNetwork, byte[] data, DataTransferSession session);
		void PeerNetworkWillStartFileTransferSession(PeerNetwork peerNetwork, FileTransferSession session, object context);
		void PeerNetworkDidSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session);
		void PeerNetworkDidSendIncompleteFileForSession(PeerNetwork peerNetwork, FileTransferSession session);
		bool PeerNetworkShouldEndSendingFileForSession(PeerNetwork peerNetwork, FileTransferSession session);
		void PeerNetworkDidFailToSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error);
		/// <summary>Where an incoming file is written; null keeps it in memory (FileTransferSession.FileData).</summary>
		Uri PeerNetworkIncomingFileUriForSession(PeerNetwork peerNetwork, FileTransferSession session);
		void PeerNetworkDidReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session);
		void PeerNetworkDidFailToReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error);
		/// <summary>Progress runs from 0 to 100.</summary>
		void PeerNetworkUpdatesTransferProgressForSession(PeerNetwork peerNetwork, float progress, FileTransferSession session);
		bool PeerNetworkShouldProcessIncomingFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session);
		void PeerNetworkDidReceiveFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session);
		byte[] PeerNetworkEncryptedData(PeerNetwork peerNetwork, byte[] data, uint encryption);
		byte[] PeerNetworkDecryptedData(PeerNetwork peerNetwork, byte[] data, uint decryption);
	}
}
