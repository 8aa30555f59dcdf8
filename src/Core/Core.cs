/*
 * Coordinates discovery, connections, pairing, messaging and file transfer with remote devices. It
 * stands between a PeerNetwork that reports peers and sessions, a ProtocolHandler that encodes and
 * parses messages, and an ICoreDelegate that receives results and decides on incoming requests.
 * Public calls become protocol messages or network calls. Network data goes to the protocol
 * handler, and its parsed messages return through the IProtocolHandlerDelegate methods. Pending
 * connect, disconnect, pair and unpair requests wait in per-kind stores keyed by advertised name
 * until a network event, a reply or a timeout resolves them. A five-level run ladder, moved by
 * start, stop, reachability and Bluetooth LE state, brings subsystems up and down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbenix.BluetoothLink;
using Elbenix.Kit;
using Elbenix.PeerNetwork;

namespace Elbenix.AirMount.Core {
  /// <summary>
  /// Implements three callback interfaces, so the network layer, the protocol handler and each
  /// transfer set report back into this one object. The explicit implementations below can only be
  /// reached through those interfaces.
  /// </summary>
  public class Core: IPeerNetworkDelegate, IProtocolHandlerDelegate, ITransferSetDelegate {
    /// <summary>
    /// Both timeouts evaluate to 30000.0 and are handed to Watchdog. Each pending connect or
    /// disconnect gets its own watchdog, and its expiry fails the request.
    /// </summary>
    private const double CONNECT_TIMEOUT_MS = 30 * 1e3;
    private const double DISCONNECT_TIMEOUT_MS = 30 * 1e3;

    private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(Core).Name);

    /// <summary>
    /// Optional receiver of results. Every notification below checks it for null, so a Core built
    /// with a null delegate still runs but reports nothing. Where a reply needs the delegate's
    /// decision, such as an incoming transfer or pair request, no reply is sent.
    /// </summary>
    private ICoreDelegate coreDelegate;
    private ProtocolHandler protocol;
    private PeerNetwork.PeerNetwork peerNetwork;
    private DeviceInfo localDeviceInfo;
    /// <summary>
    /// Bit flags chosen in StartWithOption. StartPeerNetwork and RestartPeerNetwork read them to
    /// decide which discovery roles to run.
    /// </summary>
    private RunOptionType runOption;
    private RunLevel runLevel;
    /// <summary>
    /// Serializes StartWithOption and Stop only; no other entry point takes this lock.
    /// </summary>
    private readonly object syncLock = new object();

    /// <summary>
    /// Built on first read and then cached. SetupPeerNetwork reads it during construction, so it is
    /// filled in before the network object exists.
    /// </summary>
    public DeviceInfo LocalDeviceInfo {
      get {
        if (localDeviceInfo == null) {
          localDeviceInfo = new DeviceInfo();
          localDeviceInfo.Identifier = UserDefaults.Instance.DeviceIdentifier;
          localDeviceInfo.DeviceCode = SystemInfo.DeviceCode;
          localDeviceInfo.OSVersion = SystemInfo.OSVersion;
          // Slashes and backslashes in the computer name become underscores, so "LAB/PC\01"
          // becomes "LAB_PC_01".
          localDeviceInfo.DisplayName = NeutralizedDisplayName(SystemInfo.ComputerName);
          localDeviceInfo.PlatformCode = "w";
        }
        return localDeviceInfo;
      }
    }
    public TargetManager TargetManager { get; private set; }
    public TransferSetManager TransferSetManager { get; private set; }
    /// <summary>
    /// Set to true in the constructor and not changed anywhere in this class.
    /// </summary>
    public bool ShouldStart { get; private set; }

    /// <summary>
    /// One store per kind of pending operation. Each maps an advertised name to a
    /// Dictionary&lt;string, object&gt; with a "completion" entry, plus a "watchdog" entry for
    /// connect and disconnect. A second request for the same name and kind reuses the stored
    /// dictionary and overwrites its completion.
    /// </summary>
    private ContextHelper connectContexts;
    private ContextHelper disconnectContexts;
    private ContextHelper pairContexts;
    private ContextHelper unpairContexts;

    /// <summary>
    /// Order matters here. The managers, the protocol handler and the context stores must exist
    /// before SetupPeerNetwork passes this object to the network as its delegate. SetupRunLevel
    /// comes last because its level actions use the peer network. Construction starts nothing;
    /// StartWithOption does.
    /// </summary>
    public Core(ICoreDelegate coreDelegate) {
      this.coreDelegate = coreDelegate;
      ShouldStart = true;
      runOption = RunOptionType.None;

      TargetManager = new TargetManager();
      TransferSetManager = new TransferSetManager();
      protocol = new ProtocolHandler(this);
      connectContexts = new ContextHelper();
      disconnectContexts = new ContextHelper();
      pairContexts = new ContextHelper();
      unpairContexts = new ContextHelper();

      SetupPeerNetwork();
      SetupRunLevel();
    }

    /// <summary>
    /// Only logs; the finalizer releases nothing.
    /// </summary>
    ~Core() {
      logger.Debug("Dealloc Core {0}", GetHashCode());
    }

    public enum ConnectionType {
      WiFi = 0,
      USB = 1,
    }

    /// <summary>
    /// Values combine with bitwise OR, so EnableRadar is 3, meaning advertise plus browse.
    /// EnableBeacon (4) is not tested anywhere in this class.
    /// </summary>
    public enum RunOptionType {
      None = 0,
      EnableAdvertise = 1 << 0,
      EnableBrowser = 1 << 1,
      EnableRadar = EnableAdvertise | EnableBrowser,
      EnableBeacon = 1 << 2,
    }

    /// <summary>
    /// The option is stored before the level is raised, because the level 3 start action reads
    /// runOption when it starts the peer network. The callback reports whether the level actually
    /// changed. If it did, the delegate hears CoreDidStart. If it did not, the peer network is
    /// restarted, so the newly stored option is applied through RestartPeerNetwork.
    /// </summary>
    public void StartWithOption(RunOptionType option) {
      lock (syncLock) {
        runOption = option;

        runLevel.SetMinimumRunLevel(4, (uint currentRunLevel, bool runLevelChanged) => {
          if (runLevelChanged) {
            logger.Info("Core ({0}) started on run level ({1})", GetHashCode(), currentRunLevel);
            if (coreDelegate != null)
              coreDelegate.CoreDidStart(this);
          } else {
            logger.Debug("Core ({0}) will restart PeerNetwork as run level halt at ({1})", GetHashCode(), currentRunLevel);
            RestartPeerNetwork();
          }
        });
      }
    }

    /// <summary>
    /// Asks for level 0, below every registered level. The callback tells the delegate whether the
    /// ladder got there (CoreDidStop) or not (CoreDidNotStop).
    /// </summary>
    public void Stop() {
      lock (syncLock) {
        runLevel.SetMaximumRunLevel(0, (uint currentRunLevel, bool runLevelChanged) => {
          if (runLevelChanged) {
            logger.Info("Core ({0}) stopped", GetHashCode());
            if (coreDelegate != null)
              coreDelegate.CoreDidStop(this);
          } else {
            logger.Info("Core ({0}) is not stopped properly", GetHashCode());
            if (coreDelegate != null)
              coreDelegate.CoreDidNotStop(this);
          }
        });
      }
    }

    public void RestartUsbManager() {
      peerNetwork.RestartUsbManager();
    }

    /// <summary>
    /// Connection requests are tracked by the device's advertised name. A null device or an empty
    /// name fails at once through the completion. Otherwise a connect context is found or created,
    /// its watchdog is reused or made, the completion is stored and the watchdog is kicked. The
    /// outcome then comes from PeerNetworkDidConnectToPeer, PeerNetworkDidFailToConnectToPeer or
    /// the watchdog, whichever finds the context still present.
    /// </summary>
    public void ConnectToDevice(DeviceInfo device, ConnectCompletionAction completionAction) {
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to connect due to device is null", GetHashCode());
        if (completionAction != null)
          completionAction(false);
        return;
      }

      var name = device.AdvertisedName;
      if (string.IsNullOrEmpty(name)) {
        logger.Warn("Core ({0}) FAILED to connect to ({1}) due to missing advertised name", GetHashCode(), device.DisplayName);
        if (completionAction != null)
          completionAction(false);
        return;
      }

      var context = ContextsWithIdentifier(name, ContextType.ConnectContext);
      if (context == null) {
        context = new Dictionary<string, object>();
        AddContextWithIdentifier(name, context, ContextType.ConnectContext);
      }

      Watchdog watchdog = null;
      object obj = null;
      // A repeated connect to the same name while one is pending keeps the first watchdog. Its
      // timeout closure captured the first call's device and context, but it reads "completion"
      // from the dictionary when it fires, so the newest stored completion is the one that fails.
      if (context.TryGetValue("watchdog", out obj))
        watchdog = (Watchdog)obj;
      else
        watchdog = new Watchdog(CONNECT_TIMEOUT_MS, () => {
          // On expiry the context is removed before the completion runs. A success that arrives
          // later finds no context and is reported through CoreDidConnectToDevice instead.
          logger.Warn("Core ({0}) connection attempt to ({1}) timeout!", GetHashCode(), device.DisplayName);
          RemoveContextWithIdentifier(name, ContextType.ConnectContext);
          object completion = null;
          if (context.TryGetValue("completion", out completion))
            ((ConnectCompletionAction)completion)(false);
        });
      context.Set("watchdog", watchdog);
      context.Set("completion", completionAction);
      watchdog.Kick();

      // Called last, after the context and watchdog are in place, so even an immediate callback
      // from the network finds the pending context.
      peerNetwork.ConnectToPeer(name, device);
    }

    /// <summary>
    /// Mirrors ConnectToDevice, using the disconnect store and timeout. The completion takes no
    /// arguments, so a timeout, a null device and a real disconnect all look the same to the
    /// caller.
    /// </summary>
    public void DisconnectFromDevice(DeviceInfo device, DisconnectCompletionAction completionAction) {
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to disconnect due to device is null", GetHashCode());
        if (completionAction != null)
          completionAction();
        return;
      }

      var name = device.AdvertisedName;
      if (string.IsNullOrEmpty(name)) {
        logger.Warn("Core ({0}) FAILED to disconnect to ({1}) due to missing advertised name", GetHashCode(), device.DisplayName);
        if (completionAction != null)
          completionAction();
        return;
      }

      var context = ContextsWithIdentifier(name, ContextType.DisconnectContext);
      if (context == null) {
        context = new Dictionary<string, object>();
        AddContextWithIdentifier(name, context, ContextType.DisconnectContext);
      }

      Watchdog watchdog = null;
      object obj = null;
      if (context.TryGetValue("watchdog", out obj))
        watchdog = (Watchdog)obj;
      else
        watchdog = new Watchdog(DISCONNECT_TIMEOUT_MS, () => {
          logger.Warn("Core ({0}) disconnection attempt to ({1}) timeout!", GetHashCode(), device.DisplayName);
          RemoveContextWithIdentifier(name, ContextType.DisconnectContext);
          object completion = null;
          if (context.TryGetValue("completion", out completion))
            ((DisconnectCompletionAction)completion)();
        });
      context.Set("watchdog", watchdog);
      context.Set("completion", completionAction);
      watchdog.Kick();

      peerNetwork.DisconnectFromPeer(name, device);
    }

    public void ConfirmConnectionSwitch() {
      peerNetwork.ConfirmConnectionSwitch();
    }

    public void CancelConnectionSwitch() {
      peerNetwork.CancelConnectionSwitch();
    }

    public void RequestToCancelConnectionSwitch(DeviceInfo device) {
      // The device is read without a null check, so callers must pass one.
      protocol.SendMessageCancelConnectionSwitch(LocalDeviceInfo.AdvertisedName, device.AdvertisedName, device);
    }

    public bool IsConnectionSwitchRequired() {
      return peerNetwork.IsConnectionSwitchRequired();
    }

    /// <summary>
    /// Works in two phases. With pushing true, only a request-to-transfer message is sent; the
    /// files follow when the peer accepts, because ProtocolHandlerDidHandleMessageAcceptTransfer
    /// calls back here with pushing false. With pushing false, every item is sent straight away. A
    /// null set or an empty device name returns without storing or calling the completion.
    /// </summary>
    public void SendTransferSet(TransferSet set, string deviceName, bool pushing, TransferSetCompletionAction completion) {
      if (set == null || string.IsNullOrEmpty(deviceName))
        return;

      // The completion is kept on the set so the accept handler can pass it on to the second,
      // non-pushing call.
      set.CompletionAction = completion;
      if (pushing) {
        protocol.SendMessageRequestToTransfer(LocalDeviceInfo.AdvertisedName, LocalDeviceInfo.DisplayName, 
                                              DeviceInfo.IdentifierFromAdvertisedName(deviceName), 
                                              set.Identifier, set.MixedUTI, null, deviceName);
      } else {
        // In-memory data is used over the file URI when both exist. Each item is passed as the
        // final argument. PeerNetworkWillStartFileTransferSession recognises a TransferSetItem
        // context and stamps the session with that item's set identifier, index and total.
        set.EnumerateItemsUsingAction((TransferSetItem item, out bool stop) => {
          stop = false;
          var fileUrl = item.FileUri;
          var fileName = item.FileName;
          var sum = item.Sum;
          var data = item.FileData;
          if (data != null)
            peerNetwork.SendFileToPeer(data, fileName, item.Identifier, sum, deviceName, item);
          else
            peerNetwork.SendFileToPeer(fileUrl, item.Identifier, sum, deviceName, item);
        });
      }
    }

    public void SendDisconnectRequestToDevice(DeviceInfo device) {
      protocol.SendMessageRequestToDisconnect(LocalDeviceInfo.AdvertisedName, device);
    }

    /// <summary>
    /// Stores the completion in the pair context under the device's advertised name, then sends the
    /// pair request with the app version. No watchdog is armed. The completion runs when
    /// ProtocolHandlerDidHandleMessageAcceptPairing or ProtocolHandlerDidHandleMessageRejectPairing
    /// finds the context by the DestinationId of the echoed request, so that id must equal the name
    /// used here.
    /// </summary>
    public void InitiatePairingToDevice(DeviceInfo device, PairingCompletionAction completionAction) {
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to pair due to device is null", GetHashCode());
        completionAction?.Invoke(false, "device is null");
        return;
      }

      var name = device.AdvertisedName;
      var context = ContextsWithIdentifier(name, ContextType.PairContext);
      if (context == null) {
        context = new Dictionary<string, object>();
        AddContextWithIdentifier(name, context, ContextType.PairContext);
      }
      context.Set("completion", completionAction);

      protocol.SendMessageRequestToPair(LocalDeviceInfo.AdvertisedName, name, ApplicationInfo.AppVersion, device);
    }

    /// <summary>
    /// Resolved by ProtocolHandlerDidHandleMessageAck when an ack carries the unpair request back;
    /// it calls the completion with null. A non-null string reaches the completion only through the
    /// null-device failure here.
    /// </summary>
    public void InitiateUnpairingToDevice(DeviceInfo device, UnpairingCompletionAction completionAction) {
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to unpair due to device is null", GetHashCode());
        completionAction?.Invoke("device is null");
        return;
      }

      var name = device.AdvertisedName;
      var context = ContextsWithIdentifier(name, ContextType.UnpairContext);
      if (context == null) {
        context = new Dictionary<string, object>();
        AddContextWithIdentifier(name, context, ContextType.UnpairContext);
      }
      context.Set("completion", completionAction);

      protocol.SendMessageRequestToUnpair(LocalDeviceInfo.AdvertisedName, name, device);
    }

    /// <summary>
    /// Same bookkeeping as the two-argument overload, and it shares the unpair store. A pending
    /// plain unpair and a pending unpair-and-switch to the same device therefore overwrite each
    /// other's completion.
    /// </summary>
    public void InitiateUnpairingToDevice(DeviceInfo device, bool switchConnection, UnpairingCompletionAction completionAction) {
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to unpair and switch due to device is null", GetHashCode());
        completionAction?.Invoke("device is null");
        return;
      }

      var name = device.AdvertisedName;
      var context = ContextsWithIdentifier(name, ContextType.UnpairContext);
      if (context == null) {
        context = new Dictionary<string, object>();
        AddContextWithIdentifier(name, context, ContextType.UnpairContext);
      }
      context.Set("completion", completionAction);

      protocol.SendMessageRequestToUnpairAndSwitch(LocalDeviceInfo.AdvertisedName, name, switchConnection, device);
    }

    /// <summary>
    /// A null device or request is logged and dropped with no callback. Responses come back through
    /// ProtocolHandlerDidHandleMessageAMPResponse, which routes them by the request type they
    /// carry.
    /// </summary>
    public void SendRequestToDevice(DeviceInfo device, AMPRequest request) {
      if (device == null || request == null) {
        logger.Warn("Core ({0}) will not send request ({2}) to device ({1})", GetHashCode(), device, request);
        return;
      }

      protocol.SendMessageAMPRequest(LocalDeviceInfo.AdvertisedName, device.AdvertisedName, request.Content, request, device);
    }

    /// <summary>
    /// Returns without sending when the device or request is null or the content is empty, even if
    /// an error is supplied.
    /// </summary>
    public void SendResponseToDevice(DeviceInfo device, AMPRequest forRequest, string content, Error error) {
      if (device == null || forRequest == null || string.IsNullOrEmpty(content))
        return;

      protocol.SendMessageAMPResponse(LocalDeviceInfo.AdvertisedName, device.AdvertisedName, content, forRequest, error, device);
    }

    public void RequestDevicePropertyFromDevice(DeviceInfo device) {
      if (device == null)
        return;

      protocol.SendMessageRequestDeviceProperty(LocalDeviceInfo.AdvertisedName, device.AdvertisedName, device);
    }

    public void SendDevicePropertyToDevice(DeviceInfo device, DeviceProperty property) {
      if (device == null || property == null)
        return;

      // Only the two storage figures of the property are sent.
      protocol.SendMessageDeviceProperty(LocalDeviceInfo.AdvertisedName, device.AdvertisedName,
                                         property.TotalStorageInBytes, property.FreeStorageInBytes, device);
    }

    /// <summary>
    /// Maps the network's connected peers to known target devices by advertised name. Unnamed peers
    /// and names TargetManager does not know are left out, so the result can be shorter than the
    /// peer list.
    /// </summary>
    public List<DeviceInfo> ConnectedDevices() {
      var list = peerNetwork.ConnectedPeers();
      var devices = new List<DeviceInfo>();
      foreach (var peer in list) {
        if (string.IsNullOrEmpty(peer.Name))
          continue;

        var device = TargetManager.TargetDeviceForAdvertisedName(peer.Name);
        if (device != null)
          devices.Add(device);
      }
      return devices;
    }

    /// <summary>
    /// The null guard means the network object is built once. The deviceCode and osVersion
    /// user-info entries are the keys PeerNetworkDidConnectToPeer reads back from a remote peer's
    /// user info.
    /// </summary>
    private void SetupPeerNetwork() {
      if (peerNetwork == null) {
        var serviceType = "PasteDrive";
        var platformCode = "Windows";
        peerNetwork = new PeerNetwork.PeerNetwork(serviceType, LocalDeviceInfo.AdvertisedName,
                                                  LocalDeviceInfo.Identifier, platformCode,
                                                  new Dictionary<string, object> {
                                                    { "deviceCode", LocalDeviceInfo.DeviceCode },
                                                    { "osVersion", LocalDeviceInfo.OSVersion }
                                                  }, 
                                                  this);
      }
    }

    /// <summary>
    /// Builds the five-level ladder. Each level gets a pair of actions: the first brings something
    /// up and the second takes it down. Level 1 handles reachability monitoring and the Bluetooth
    /// LE manager, level 2 does nothing, level 3 handles the peer network and USB manager, level 4
    /// the Bluetooth LE browser plus a reachability check, and level 5 does nothing.
    /// StartWithOption targets 4, Stop targets 0, and losing the network or Bluetooth caps the
    /// ladder at 3.
    /// </summary>
    private void SetupRunLevel() {
      if (runLevel == null)
        runLevel = new RunLevel(5);

      runLevel.AddRunLevelWithActions(1, () => {
        // Subscribing before Start means the handler sees every report that Start raises. The
        // take-down action unsubscribes before stopping.
        NetworkReachability.Instance.NetworkReachabilityChanged += NetworkReachability_NetworkReachabilityChanged;
        NetworkReachability.Instance.Start();

        if (SystemInfo.SupportBLE) {
          BLEManager.Instance.BLEManagerStateChanged += BLEManager_BLEManagerStateChanged;
          // Bluetooth LE start and stop run synchronously on the application's dispatcher thread
          // through Dispatcher.Invoke, as do the peer network starts, restarts and stops below.
          System.Windows.Application.Current.Dispatcher.Invoke((Action)(() => {
            BLEManager.Instance.Start();
          }));
        }

        return true;
      }, () => {
        NetworkReachability.Instance.NetworkReachabilityChanged -= NetworkReachability_NetworkReachabilityChanged;
        NetworkReachability.Instance.Stop();

        if (SystemInfo.SupportBLE) {
          BLEManager.Instance.BLEManagerStateChanged -= BLEManager_BLEManagerStateChanged;
          System.Windows.Application.Current.Dispatcher.Invoke((Action)(() => {
            BLEManager.Instance.Stop();
          }));
        }

        // Leaving level 1 forgets every discovered device, so discovery begins from an empty list
        // the next time the ladder rises.
        TargetManager.RemoveAllTargetDevices();
        return true;
      });

      runLevel.AddRunLevelWithActions(2, () => { return true; }, () => { return true; });

      // start PeerNetwork
      runLevel.AddRunLevelWithActions(3, () => {
        StartPeerNetwork();
        return true;
      }, () => {
        StopPeerNetwork();
        return true;
      });

      runLevel.AddRunLevelWithActions(4, () => {
        if (SystemInfo.SupportBLE) {
          System.Windows.Application.Current.Dispatcher.Invoke((Action)(() => {
            // The browser starts only if the manager already reports PoweredOn. Otherwise
            // BLEManager_BLEManagerStateChanged asks for level 4 again once PoweredOn is reported.
            if (BLEManager.Instance.State == BLEManager.BLEState.PoweredOn)
              BLEBrowser.Instance.Start();
          }));
        }

        // The level's result depends only on the first reported reachability: None yields false,
        // and any other type yields true.
        var type = NetworkReachability.Instance.Reachabilities.First();
        return type != NetworkReachability.ReachabilityType.None;
      }, () => {
        if (SystemInfo.SupportBLE) {
          System.Windows.Application.Current.Dispatcher.Invoke((Action)(() => {
            BLEBrowser.Instance.Stop();
          }));
        }

        return true;
      });

      runLevel.AddRunLevelWithActions(5, () => true, () => true);
    }

    /// <summary>
    /// Reads runOption. With both the advertise and browse bits set, the full peer network starts;
    /// with only one bit set, only that role starts. With neither bit (None, or EnableBeacon
    /// alone), no discovery role starts, but the USB handler is still attached and the USB manager
    /// still started.
    /// </summary>
    private void StartPeerNetwork() {
      System.Windows.Application.Current.Dispatcher.Invoke((Action)(() => {
        var name = LocalDeviceInfo.AdvertisedName;
        if ((runOption & RunOptionType.EnableAdvertise) == RunOptionType.EnableAdvertise &&
            (runOption & RunOptionType.EnableBrowser) == RunOptionType.EnableBrowser) {
          logger.Debug("Core ({0}) will start PeerNetwork advertiser/browser with name ({1})", GetHashCode(), name);
          peerNetwork.StartWithPeerName(name);
        } else if ((runOption & RunOptionType.EnableAdvertise) == RunOptionType.EnableAdvertise) {
          logger.Debug("Core ({0}) will start PeerNetwork advertiser with name ({1})", GetHashCode(), name);
          peerNetwork.StartAdvertiserWithName(name);
        } else if ((runOption & RunOptionType.EnableBrowser) == RunOptionType.EnableBrowser) {
          logger.Debug("Core ({0}) will start PeerNetwork browser with name ({1})", GetHashCode(), name);
          peerNetwork.StartBrowserWithName(name);
        }

        peerNetwork.PeerNetworkUsbConnectionUpdated += PeerNetwork_PeerNetworkUsbConnectionUpdated;
        peerNetwork.StartUsbManager();
      }));
    }

    /// <summary>
    /// Uses the same branching as StartPeerNetwork but restarts each role, and it restarts the USB
    /// manager in every case. It does not attach the USB handler again, since StartPeerNetwork
    /// attached it already.
    /// </summary>
    private void RestartPeerNetwork() {
      System.Windows.Application.Current.Dispatcher.Invoke((Action)(() => {
        var name = LocalDeviceInfo.AdvertisedName;
        if ((runOption & RunOptionType.EnableAdvertise) == RunOptionType.EnableAdvertise &&
            (runOption & RunOptionType.EnableBrowser) == RunOptionType.EnableBrowser) {
          logger.Debug("Core ({0}) will restart PeerNetwork advertiser/browser with name ({1})", GetHashCode(), name);
          peerNetwork.Restart();
        } else if ((runOption & RunOptionType.EnableAdvertise) == RunOptionType.EnableAdvertise) {
          logger.Debug("Core ({0}) will restart PeerNetwork advertiser with name ({1})", GetHashCode(), name);
          peerNetwork.RestartAdvertiserOnly();
        } else if ((runOption & RunOptionType.EnableBrowser) == RunOptionType.EnableBrowser) {
          logger.Debug("Core ({0}) will restart PeerNetwork browser with name ({1})", GetHashCode(), name);
          peerNetwork.RestartBrowserOnly();
        }

        peerNetwork.RestartUsbManager();
      }));
    }

    private void StopPeerNetwork() {
      System.Windows.Application.Current.Dispatcher.Invoke((Action)(() => {
        // Detaching first means status changes raised while the USB manager stops do not reach the
        // delegate. The network itself stops last.
        peerNetwork.PeerNetworkUsbConnectionUpdated -= PeerNetwork_PeerNetworkUsbConnectionUpdated;
        peerNetwork.StopUsbManager();
        peerNetwork.Stop();
      }));
    }

    private string NeutralizedDisplayName(string displayName) {
      return displayName.Replace("/", "_").Replace("\\", "_");
    }

    /// <summary>
    /// Both paths are made absolute, stripped of trailing separators, given exactly one separator
    /// and compared as ordinal, case-insensitive prefixes. The added separator keeps sibling
    /// folders apart. With folder C:\Store, path C:\Store\g1\a.txt becomes C:\Store\g1\a.txt\,
    /// which starts with C:\Store\ (true), but C:\Store2\a.txt does not (false). An empty argument
    /// stands for the current directory, and any exception gives false.
    /// </summary>
    private static bool IsPathInsideFolder(string path, string folder) {
      try {
        var separators = new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
        var folderFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd(separators) + System.IO.Path.DirectorySeparatorChar;
        var pathFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(separators) + System.IO.Path.DirectorySeparatorChar;
        return pathFull.StartsWith(folderFull, StringComparison.OrdinalIgnoreCase);
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Removes every managed set whose Target is a DeviceInfo with this advertised name; sets with
    /// any other target stay. Both callers run it before their device lookup, so the sets are
    /// dropped even for peers TargetManager does not know.
    /// </summary>
    private void RemoveAllTransferSetsForPeer(string peerName) {
      if (string.IsNullOrEmpty(peerName))
        return;

      TransferSetManager.EnumerateSetsUsingAction((TransferSet set, out bool stop) => {
        stop = false;
        var device = set.Target as DeviceInfo;
        if (device != null && peerName.Equals(device.AdvertisedName)) {
          TransferSetManager.RemoveTransferSet(set);
        }
      });
    }

    private enum ContextType {
      ConnectContext,
      DisconnectContext,
      PairContext,
      UnpairContext,
    }

    /// <summary>
    /// Maps the kind to its store. A value outside the four cases gives null, which the three
    /// callers below treat as nothing to do.
    /// </summary>
    private ContextHelper ContextWithType(ContextType type) {
      ContextHelper context = null;

      switch (type) {
      case ContextType.ConnectContext: context = connectContexts; break;
      case ContextType.DisconnectContext: context = disconnectContexts; break;
      case ContextType.PairContext: context = pairContexts; break;
      case ContextType.UnpairContext: context = unpairContexts; break;
      }

      return context;
    }

    /// <summary>
    /// Each add, remove and lookup locks the store object for its kind, so operations on different
    /// kinds do not block one another. Empty identifiers are ignored by all three.
    /// </summary>
    private void AddContextWithIdentifier(string identifier, Object context, ContextType type) {
      if (string.IsNullOrEmpty(identifier))
        return;

      var c = ContextWithType(type);
      if (c == null)
        return;

      lock (c) {
        c.AddContext(context, identifier);
      }
    }

    private void RemoveContextWithIdentifier(string identifier, ContextType type) {
      if (string.IsNullOrEmpty(identifier))
        return;

      var c = ContextWithType(type);
      if (c == null)
        return;

      lock (c) {
        c.ClearContextWithIdentifier(identifier);
      }
    }

    /// <summary>
    /// Returns the stored context only when its runtime type is exactly Dictionary&lt;string,
    /// object&gt;. Any other type, a missing entry or an empty identifier gives null, which callers
    /// read as no pending request.
    /// </summary>
    private Dictionary<string, Object> ContextsWithIdentifier(string identifier, ContextType type) {
      if (string.IsNullOrEmpty(identifier))
        return null;

      var c = ContextWithType(type);
      if (c == null)
        return null;

      lock (c) {
        var context = c.ContextWithIdentifier(identifier);
        if (context != null) {
          if (context.GetType() == typeof(Dictionary<string, object>))
            return (Dictionary<string, object>)context;
        }
      }

      return null;
    }

    private delegate void AttachedMessageAction(ProtocolMessage message);

    /// <summary>
    /// Replies carry the message they answer as JSON in a ForMessage property. The property is
    /// found by reflection on the runtime type, its string is decoded with ProtocolMessage.PREFIX,
    /// and the result goes to the action. A missing property, empty JSON or a decoding exception
    /// all hand the action null, so every caller checks for null first.
    /// </summary>
    private void ProcessAttachedMessage(ProtocolMessage message, AttachedMessageAction completionAction) {
      if (!message.HasProperty("ForMessage")) {
        logger.Warn("Skip processing attached message ({0}) as the message contains no ForMessage property", message.ToString());
        completionAction?.Invoke(null);
        return;
      }

      try {
        var property = message.GetType().GetProperty("ForMessage");
        var json = property.GetValue(message) as string;
        if (string.IsNullOrEmpty(json)) {
          logger.Warn("Problem processing attached message ({0}) due to property retrieval failure", message.ToString());
          completionAction?.Invoke(null);
          return;
        }

        var attachedMessage = MessageDecoder.MessageFromJsonString(json, ProtocolMessage.PREFIX);
        completionAction?.Invoke(attachedMessage);
      } catch (Exception e) {
        logger.Warn("Problem processing attached message ({0}) due to {1}", message.ToString(), e.ToString());
        completionAction?.Invoke(null);
      }
    }

    /// <summary>
    /// The four response handlers and the notification handler only forward to the matching
    /// delegate callback. ProtocolHandlerDidHandleMessageAMPResponse chooses among them by request
    /// type.
    /// </summary>
    private void HandleAMPCreateResponse(Kit.Url url, string content, DeviceInfo device, Error error) {
      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveCreateResponseFromDevice(this, url, content, device, error);
    }

    private void HandleAMPReadResponse(Kit.Url url, string content, DeviceInfo device, Error error) {
      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveReadResponseFromDevice(this, url, content, device, error);
    }

    private void HandleAMPUpdateResponse(Kit.Url url, string content, DeviceInfo device, Error error) {
      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveUpdateResponseFromDevice(this, url, content, device, error);
    }

    private void HandleAMPDeleteResponse(Kit.Url url, string content, DeviceInfo device, Error error) {
      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveDeleteResponseFromDevice(this, url, content, device, error);
    }

    private void HandleAMPNotification(Kit.Url url, string content, DeviceInfo device) {
      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveNotificationFromDevice(this, url, content, device);
    }

    /// <summary>
    /// Unreachable ends up true when any reported type is None, or when no types are reported. The
    /// loop stops at the first None; otherwise the flag reflects the last key, which is not None.
    /// For keys {WiFi} the flag is false and the ladder is raised to at least 4. For {WiFi, None}
    /// or no keys it is true and the ladder is capped at 3, which keeps the peer network level but
    /// not the Bluetooth LE browser level.
    /// </summary>
    private void NetworkReachability_NetworkReachabilityChanged(object sender, NetworkReachabilityChangedEventArgs e) {
      var networkInfos = e.NetworkInfos;
      var unreachable = true;
      foreach (var type in networkInfos.Keys) {
        logger.Debug("Core ({0}) is notified of reachability {1}", GetHashCode(), type);
        unreachable = type == NetworkReachability.ReachabilityType.None;
        if (type == NetworkReachability.ReachabilityType.None)
          break;
      }

      if (unreachable) {
        var toRunLevel = (uint)3;
        runLevel.SetMaximumRunLevel(toRunLevel, (uint currentRunLevel, bool runLevelChanged) => {
          if (runLevelChanged)
            logger.Debug("Core ({0}) sets run level to {1}:{2}", GetHashCode(), toRunLevel, currentRunLevel);
          else
            logger.Warn("Core ({0}) is unable to set run level to {1}:{2}", GetHashCode(), toRunLevel, currentRunLevel);
        });
      } else {
        var toRunLevel = (uint)4;
        runLevel.SetMinimumRunLevel(toRunLevel, (uint currentRunLevel, bool runLevelChanged) => {
          if (runLevelChanged)
            logger.Debug("Core ({0}) sets run level to {1}:{2}", GetHashCode(), toRunLevel, currentRunLevel);
          else
            logger.Warn("Core ({0}) is unable to set run level to {1}:{2}", GetHashCode(), toRunLevel, currentRunLevel);
        });
      }
    }

    /// <summary>
    /// Maps the three USB statuses to their delegate callbacks; any other status value is ignored.
    /// </summary>
    private void PeerNetwork_PeerNetworkUsbConnectionUpdated(object sender, PeerNetworkUsbConnectionUpdatedEventArgs e) {
      switch (e.Status) {
      case PeerNetwork.PeerNetwork.UsbConnectionStatusType.Connected: {
          if (coreDelegate != null)
            coreDelegate.CoreHasUsbDevicesConnected(this);
          break;
        }
      case PeerNetwork.PeerNetwork.UsbConnectionStatusType.Idle: {
          if (coreDelegate != null)
            coreDelegate.CoreHasNoUsbDevicesConnected(this);
          break;
        }
      case PeerNetwork.PeerNetwork.UsbConnectionStatusType.Error: {
          if (coreDelegate != null)
            coreDelegate.CoreDidEncounterErrorOnUsbDevice(this);
          break;
        }
      }
    }

    /// <summary>
    /// PoweredOn raises the ladder to at least level 4, whose start action launches the Bluetooth
    /// LE browser. Every other state caps the ladder at 3, the level below the browser, while the
    /// peer network level stays.
    /// </summary>
    private void BLEManager_BLEManagerStateChanged(object sender, BLEManagerStateChangedEventArgs e) {
      logger.Info("Core ({0}) is notified of Bluetooth LE state change ({1})", GetHashCode(), e.State);

      if (e.State == BLEManager.BLEState.PoweredOn) {
        var toRunLevel = (uint)4;
        runLevel.SetMinimumRunLevel(toRunLevel, (uint currentRunLevel, bool runLevelChanged) => {
          if (runLevelChanged)
            logger.Debug("Core ({0}) sets run level to {1}:{2}", GetHashCode(), toRunLevel, currentRunLevel);
          else
            logger.Warn("Core ({0}) is unable to set run level to {1}:{2}", GetHashCode(), toRunLevel, currentRunLevel);
        });
      } else {
        var toRunLevel = (uint)3;
        runLevel.SetMaximumRunLevel(toRunLevel, (uint currentRunLevel, bool runLevelChanged) => {
          if (runLevelChanged)
            logger.Debug("Core ({0}) sets run level to {1}:{2}", GetHashCode(), toRunLevel, currentRunLevel);
          else
            logger.Warn("Core ({0}) is unable to set run level to {1}:{2}", GetHashCode(), toRunLevel, currentRunLevel);
        });
      }
    }

    #region IPeerNetworkDelegate Methods
    /// <summary>
    /// Creates a target device for a new name or refreshes a known one; either way it ends up
    /// Nearby and not Degraded. New devices go through AddTargetDevice and known ones through
    /// UpdateTargetDevice, so each find causes exactly one of those two calls.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkDidFindPeer(PeerNetwork.PeerNetwork peerNetwork, string peerName) {
      logger.Debug("Core ({0}) did find peer with name ({1})", GetHashCode(), peerName);
      if (string.IsNullOrEmpty(peerName))
        return;

      var device = TargetManager.TargetDeviceForAdvertisedName(peerName);
      var isUpdate = true;
      if (device == null) {
        isUpdate = false;
        device = new DeviceInfo();
        device.SetInfoFromAdvertisedName(peerName);
        device.Nearby = true;
        device.Degraded = false;
        TargetManager.AddTargetDevice(device, peerName);
      }
      device.Nearby = true;
      device.Degraded = false;
      if (isUpdate)
        TargetManager.UpdateTargetDevice(device, peerName);
    }

    /// <summary>
    /// Only marks a known device as not nearby. The device stays in TargetManager and its
    /// connection state is left unchanged.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkDidLosePeer(PeerNetwork.PeerNetwork peerNetwork, string peerName) {
      logger.Debug("Core ({0}) did lose peer with name ({1})", GetHashCode(), peerName);
      if (string.IsNullOrEmpty(peerName))
        return;

      var device = TargetManager.TargetDeviceForAdvertisedName(peerName);
      if (device != null) {
        device.Nearby = false;
        TargetManager.UpdateTargetDevice(device, peerName);
      }
    }

    void IPeerNetworkDelegate.PeerNetworkWillConnectToPeer(PeerNetwork.PeerNetwork peerNetwork, string peerName, object context) {
      logger.Debug("PeerNetwork ({0}) will connect to peer ({1})", peerNetwork.LocalPeerId.Name, peerName);
    }

    /// <summary>
    /// Registers an unknown peer, copies device code and OS version from the peer's user info, and
    /// records the PeerID and whether the link is USB or Wi-Fi. A connect context exists only when
    /// ConnectToDevice asked for this connection. In that case its watchdog stops, its completion
    /// gets true, the context is removed, and CoreDidConnectToDevice is not called. Without a
    /// context, the connection is reported to the delegate instead.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkDidConnectToPeer(PeerNetwork.PeerNetwork peerNetwork, PeerID peer, object context) {
      logger.Debug("PeerNetwork ({0}) did connect to peer ({1})", peerNetwork.LocalPeerId.Name, peer.Name);

      var device = TargetManager.TargetDeviceForAdvertisedName(peer.Name);
      if (device == null) {
        device = new DeviceInfo();
        device.SetInfoFromAdvertisedName(peer.Name);
        device.Nearby = true;
        device.Degraded = false;
        TargetManager.AddTargetDevice(device, peer.Name);
      }

      if (peer.UserInfo != null) {
        object obj = null;
        // The casts expect string values under the same keys this side advertises in
        // SetupPeerNetwork.
        if (peer.UserInfo.TryGetValue("deviceCode", out obj))
          device.DeviceCode = (string)obj;
        if (peer.UserInfo.TryGetValue("osVersion", out obj))
          device.OSVersion = (string)obj;
      }

      device.PeerId = peer;
      device.LastConnectionState = peer.UsbConnection ? DeviceInfo.LastConnection.LastConnectionValidOverUSB : DeviceInfo.LastConnection.LastConnectionValidOverWiFi;

      var context_ = ContextsWithIdentifier(peer.Name, ContextType.ConnectContext);
      if (context_ != null) {
        object obj = null;
        if (context_.TryGetValue("watchdog", out obj))
          ((Watchdog)obj).Stop();
        if (context_.TryGetValue("completion", out obj)) {
          var completion = (ConnectCompletionAction)obj;
          completion(true);
        }
        RemoveContextWithIdentifier(peer.Name, ContextType.ConnectContext);
      } else {
        if (coreDelegate != null)
          coreDelegate.CoreDidConnectToDevice(this, device);
      }
    }

    /// <summary>
    /// Resolves a pending ConnectToDevice with false. A failure with no pending context is only
    /// logged.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkDidFailToConnectToPeer(PeerNetwork.PeerNetwork peerNetwork, string peerName, object context) {
      logger.Debug("PeerNetwork ({0}) FAILED to connect to peer ({1})", peerNetwork.LocalPeerId.Name, peerName);

      var context_ = ContextsWithIdentifier(peerName, ContextType.ConnectContext);
      if (context_ != null) {
        object obj = null;
        if (context_.TryGetValue("watchdog", out obj))
          ((Watchdog)obj).Stop();
        if (context_.TryGetValue("completion", out obj)) {
          var completion = (ConnectCompletionAction)obj;
          completion(false);
        }
        RemoveContextWithIdentifier(peerName, ContextType.ConnectContext);
      }
    }

    /// <summary>
    /// Transfer sets for the peer are dropped first. An unknown device ends handling here, before
    /// any disconnect context is checked, so a pending DisconnectFromDevice is left to its
    /// watchdog. A Duplicate device is removed from TargetManager, yet the same object still has
    /// its fields cleared. Nearby becomes false only when the network, here the parameter, no
    /// longer lists the peer as found. Then, as with connect, a pending context gets its completion
    /// and is removed; otherwise the delegate hears CoreDidDisconnectFromDevice.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkDidDisconnectFromPeer(PeerNetwork.PeerNetwork peerNetwork, PeerID peer, object context) {
      logger.Debug("PeerNetwork ({0}) did disconnect from peer ({1})", peerNetwork.LocalPeerId.Name, peer.Name);

      RemoveAllTransferSetsForPeer(peer.Name);
      var device = TargetManager.TargetDeviceForAdvertisedName(peer.Name);
      if (device == null)
        return;

      device.PeerId = null;
      device.LastConnectionState = DeviceInfo.LastConnection.LastConnectionInvalid;
      if (device.Duplicate)
        TargetManager.RemoveTargetDevice(peer.Name);

      var update = false;
      if (!peerNetwork.PeerFound(peer.Name)) {
        device.Nearby = false;
        update = true;
      }
      if (update)
        TargetManager.UpdateTargetDevice(device, peer.Name);

      var context_ = ContextsWithIdentifier(peer.Name, ContextType.DisconnectContext);
      if (context_ != null) {
        object obj = null;
        if (context_.TryGetValue("watchdog", out obj))
          ((Watchdog)obj).Stop();
        if (context_.TryGetValue("completion", out obj)) {
          var completion = (DisconnectCompletionAction)obj;
          completion();
        }
        RemoveContextWithIdentifier(peer.Name, ContextType.DisconnectContext);
      } else {
        if (coreDelegate != null)
          coreDelegate.CoreDidDisconnectFromDevice(this, device);
      }
    }

    /// <summary>
    /// Drops the peer's transfer sets, and forwards the error text to the delegate only when the
    /// device is known.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkDidEncounterErrorOnPeer(PeerNetwork.PeerNetwork peerNetwork, string peerName, string error, object context) {
      RemoveAllTransferSetsForPeer(peerName);

      var device = TargetManager.TargetDeviceForAdvertisedName(peerName);
      if (device != null && coreDelegate != null)
        coreDelegate.CoreDidEncounterErrorOnDevice(this, device, error);
    }

    bool IPeerNetworkDelegate.PeerNetworkShouldAcceptPeerConnection(PeerNetwork.PeerNetwork peerNetwork, PeerID peer) {
      return true;
    }

    /// <summary>
    /// The from and to connection types come from each peer's USB flag. The from-peer's device is
    /// registered before the delegate is asked, so the delegate always receives a device. With no
    /// delegate, every switch is allowed.
    /// </summary>
    bool IPeerNetworkDelegate.PeerNetworkShouldSwitchPeerConnection(PeerNetwork.PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context) {
      if (coreDelegate != null) {
        var from = fromPeer.UsbConnection ? ConnectionType.USB : ConnectionType.WiFi;
        var to = toPeer.UsbConnection ? ConnectionType.USB : ConnectionType.WiFi;
        var device = TargetManager.TargetDeviceForAdvertisedName(fromPeer.Name);
        if (device == null) {
          device = new DeviceInfo();
          device.SetInfoFromAdvertisedName(fromPeer.Name);
          device.Nearby = true;
          device.Degraded = false;
          TargetManager.AddTargetDevice(device, fromPeer.Name);
        }
        
        return coreDelegate.CoreShouldSwitchDeviceConnection(this, device, from, to);
      } else
        return true;
    }

    /// <summary>
    /// Same device preparation as the should-switch check, then the delegate is only informed.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkWillSwitchPeerConnection(PeerNetwork.PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context) {
      if (coreDelegate != null) {
        var from = fromPeer.UsbConnection ? ConnectionType.USB : ConnectionType.WiFi;
        var to = toPeer.UsbConnection ? ConnectionType.USB : ConnectionType.WiFi;
        var device = TargetManager.TargetDeviceForAdvertisedName(fromPeer.Name);
        if (device == null) {
          device = new DeviceInfo();
          device.SetInfoFromAdvertisedName(fromPeer.Name);
          device.Nearby = true;
          device.Degraded = false;
          TargetManager.AddTargetDevice(device, fromPeer.Name);
        }

        coreDelegate.CoreWillSwitchDeviceConnection(this, device, from, to);
      }
    }

    void IPeerNetworkDelegate.PeerNetworkDidSendDataForSession(PeerNetwork.PeerNetwork peerNetwork, DataTransferSession session) {
      logger.Debug("PeerNetwork ({0}) did send data to ({1}) for session ({2})", 
                    peerNetwork.LocalPeerId.Name, session.PeerName, session.SessionId);
    }

    void IPeerNetworkDelegate.PeerNetworkDidSendIncompleteDataForSession(PeerNetwork.PeerNetwork peerNetwork, DataTransferSession session) {
      logger.Debug("PeerNetwork ({0}) did send incomplete data to ({1}) for session ({2})", 
                    peerNetwork.LocalPeerId.Name, session.PeerName, session.SessionId);
    }

    bool IPeerNetworkDelegate.PeerNetworkShouldEndSendingDataForSession(PeerNetwork.PeerNetwork peerNetwork, DataTransferSession session) {
      return false;
    }

    /// <summary>
    /// All inbound data goes to the protocol handler together with its session. Several handlers
    /// below treat a DataTransferSession context as the source of the peer name.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkDidReceiveDataForSession(PeerNetwork.PeerNetwork peerNetwork, byte[] data, DataTransferSession session) {
      logger.Debug("PeerNetwork ({0}) did receive data from ({1}) for session ({2})",
                    peerNetwork.LocalPeerId.Name, session.PeerName, session.SessionId);

      protocol.ReceiveData(data, session);
    }

    /// <summary>
    /// Only sessions whose context is a TransferSetItem are stamped. The item records its session
    /// id, which progress updates later match on. The session metadata carries the set identifier,
    /// index and total, which the receiving side reads in PeerNetworkIncomingFileUriForSession.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkWillStartFileTransferSession(PeerNetwork.PeerNetwork peerNetwork, FileTransferSession session, object context) {
      if (context is TransferSetItem) {
        var item = (TransferSetItem)context;
        item.TransferSessionId = session.SessionId;
        session.Metadata.FileGroupId = item.TransferSetIdentifier;
        session.Metadata.FileIndex = item.Index;
        session.Metadata.TotalFileNumber = item.Total;
      }
    }

    void IPeerNetworkDelegate.PeerNetworkDidSendFileForSession(PeerNetwork.PeerNetwork peerNetwork, FileTransferSession session) {
      logger.Debug("PeerNetwork ({0}) did send file ({1}) to ({2}) for session ({3})", 
                    peerNetwork.LocalPeerId.Name, session.Metadata.FileName, session.PeerName, session.SessionId);

      // Finds the item by set identifier and resource name and marks it complete; unknown sets or
      // items are ignored.
      var set = TransferSetManager.TransferSetWithIdentifier(session.Metadata.FileGroupId);
      var item = set?.ItemForIdentifier(session.Metadata.ResourceName);
      if (item != null)
        item.Complete = true;
    }

    void IPeerNetworkDelegate.PeerNetworkDidSendIncompleteFileForSession(PeerNetwork.PeerNetwork peerNetwork, FileTransferSession session) {
      logger.Warn("PeerNetwork ({0}) did send incomplete file ({1}) to ({2}) for session ({3})", 
                    peerNetwork.LocalPeerId.Name, session.Metadata.FileName, session.PeerName, session.SessionId);
    }

    bool IPeerNetworkDelegate.PeerNetworkShouldEndSendingFileForSession(PeerNetwork.PeerNetwork peerNetwork, FileTransferSession session) {
      return false;
    }

    void IPeerNetworkDelegate.PeerNetworkDidFailToSendFileForSession(PeerNetwork.PeerNetwork peerNetwork, FileTransferSession session, string error) {
      logger.Warn("PeerNetwork ({0}) did fail to send file ({1}) to ({2}) for session ({3}) due to {4}",
                    peerNetwork.LocalPeerId.Name, session.Metadata.FileName, session.PeerName, session.SessionId, error);
    }

    /// <summary>
    /// Decides where an incoming file is written. The set is found by FileGroupId, or created as
    /// incoming for a known sender with this object as its delegate; an unknown sender gets null
    /// and the file is discarded. The item is found by resource name or created from the metadata.
    /// A path of storage, set id and file name is built and checked only when the delegate agrees
    /// to write. Otherwise null is returned, while the set and item stay registered.
    /// </summary>
    Uri IPeerNetworkDelegate.PeerNetworkIncomingFileUriForSession(PeerNetwork.PeerNetwork peerNetwork, FileTransferSession session) {
      var set = TransferSetManager.TransferSetWithIdentifier(session.Metadata.FileGroupId);
      if (set == null) {
        var device = TargetManager.TargetDeviceForAdvertisedName(session.PeerName);
        if (device == null) {
          logger.Warn("PeerNetwork ({0}) will discard incoming file ({1}) due to missing device ({2})",
                       peerNetwork.LocalPeerId.Name, session.Metadata.FileName, session.PeerName);
          return null;
        }

        set = new TransferSet(session.Metadata.FileGroupId, device);
        set.Outgoing = false;
        set.SetDelegate = this;
        set.Pushed = session.Metadata.Pushed;
        TransferSetManager.AddTransferSet(set);
      }

      var item = set.ItemForIdentifier(session.Metadata.ResourceName);
      if (item == null) {
        item = new TransferSetItem();
        item.Identifier = session.Metadata.ResourceName;
        item.Index = session.Metadata.FileIndex;
        item.Total = session.Metadata.TotalFileNumber;
        item.TransferSessionId = session.SessionId;
        item.Complete = false;
        item.Outgoing = false;
        item.TransferSetIdentifier = set.Identifier;
        set.AddItem(item);
      }

      Uri fileUrl = null;
      string containerPath = null, setId = null;
      if (coreDelegate != null &&  coreDelegate.CoreShouldWriteIncomingFileDataForTransferSet(this, set)) {
        containerPath = StorageManager.Instance.PublicStoragePath;
        setId = session.Metadata.FileGroupId;
        var fileName = session.Metadata.FileName;
        var filePath = System.IO.Path.Combine(containerPath, setId, fileName);
        var setPath = System.IO.Path.Combine(containerPath, setId);
        // Both the set folder and the file path must stay inside their parents after
        // normalisation. A FileGroupId or FileName holding .. segments, or an absolute path that
        // Path.Combine lets replace the earlier parts, resolves elsewhere and the file is
        // discarded. With storage D:\Pub, set g1 and name ..\..\x.txt, the file path resolves to
        // D:\x.txt, which is outside D:\Pub\g1.
        if (!IsPathInsideFolder(setPath, containerPath) || !IsPathInsideFolder(filePath, setPath)) {
          logger.Warn("PeerNetwork ({0}) will discard incoming file ({1}) from ({2}) as its path leaves the storage folder",
                       peerNetwork.LocalPeerId.Name, fileName, session.PeerName);
          return null;
        }
        item.FilePath = filePath;
        fileUrl = item.FileUri;
        set.ContainerPath = System.IO.Path.Combine(containerPath, setId);
      }

      return fileUrl;
    }

    /// <summary>
    /// Hands the received bytes to the delegate for saving. The set records the save error and the
    /// item becomes complete only when the delegate's callback runs; with no delegate, the item
    /// stays incomplete.
    /// </summary>
    void IPeerNetworkDelegate.PeerNetworkDidReceiveFileForSession(PeerNetwork.PeerNetwork peerNetwork, FileTransferSession session) {
      logger.Debug("PeerNetwork ({0}) did receive file ({1}) from ({2}) for session ({3})",
                    peerNetwork.LocalPeerId.Name, session.Metadata.FileName, session.PeerName, session.SessionId);

      var set = TransferSetManager.TransferSetWithIdentifier(session.Metadata.FileGroupId);
      var item = set?.ItemForIdentifier(session.Metadata.ResourceName);
      if (item == null)
        return;
      item.FileData = session.FileData;
      if (coreDelegate != null) {
        coreDelegate.CoreSavesReceivedTransferSetItem(this, item, (string error) => {
          set.Error = error;
          item.Complete = true;
        });
      }
    }

    void IPeerNetworkDelegate.PeerNetworkDidFailToReceiveFileForSession(PeerNetwork.PeerNetwork peerNetwork, FileTransferSession session, string error) {
      logger.Debug("PeerNetwork ({0}) did fail to receive file ({1}) from ({2}) for session ({3}) due to {4}",
                    peerNetwork.LocalPeerId.Name, session.Metadata.FileName, session.PeerName, session.SessionId, error);

      // A failed receive is marked complete just like a success, and no error is recorded on the
      // set.
      var set = TransferSetManager.TransferSetWithIdentifier(session.Metadata.FileGroupId);
      var item = set?.ItemForIdentifier(session.Metadata.ResourceName);
      if (item != null)
        item.Complete = true;
    }

    void IPeerNetworkDelegate.PeerNetworkUpdatesTransferProgressForSession(PeerNetwork.PeerNetwork peerNetwork, float progress, FileTransferSession session) {
      logger.Debug("PeerNetwork ({0}) {1} ({2}) progress ({3}) for file ({4}) for session ({5})",
                    peerNetwork.LocalPeerId.Name, session.Outgoing ? "uploads to" : "downloads from", session.PeerName, progress, session.Metadata.FileName, session.SessionId);

      // Items are matched by the session id stamped on them, not by resource name, and the search
      // stops at the first match. The reported value is divided by 100, so 50 becomes 0.5.
      var set = TransferSetManager.TransferSetWithIdentifier(session.Metadata.FileGroupId);
      if (set == null)
        return;
      TransferSetItem item = null;
      set.EnumerateItemsUsingAction((TransferSetItem i, out bool stop) => {
        stop = false;
        if (i.TransferSessionId.Equals(session.SessionId)) {
          item = i;
          stop = true;
        }
      });
      if (item != null)
        item.Progress = progress / 100.0f;
    }

    bool IPeerNetworkDelegate.PeerNetworkShouldProcessIncomingFileDataForSession(PeerNetwork.PeerNetwork peerNetwork, byte[] data, FileTransferSession session) {
      return true;
    }

    void IPeerNetworkDelegate.PeerNetworkDidReceiveFileDataForSession(PeerNetwork.PeerNetwork peerNetwork, byte[] data, FileTransferSession session) { }

    byte[] IPeerNetworkDelegate.PeerNetworkEncryptedData(PeerNetwork.PeerNetwork peerNetwork, byte[] data, uint encryption) {
      return data;
    }

    byte[] IPeerNetworkDelegate.PeerNetworkDecryptedData(PeerNetwork.PeerNetwork peerNetwork, byte[] data, uint decryption) {
      return data;
    }
    #endregion

    #region IProtocolHandlerDelegate Methods
    /// <summary>
    /// Works out the target peer name from the context: a string is the name itself, a session
    /// gives its peer name, and a DeviceInfo gives its advertised name. Any other context, or an
    /// empty name, is logged and the data is not sent.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerSendData(ProtocolHandler handler, byte[] data, object context) {
      string deviceName = null;
      if (context is string)
        deviceName = (string)context;
      else if (context is DataTransferSession)
        deviceName = ((DataTransferSession)context).PeerName;
      else if (context is DeviceInfo)
        deviceName = ((DeviceInfo)context).AdvertisedName;

      if (!string.IsNullOrEmpty(deviceName))
        peerNetwork.SendDataToPeer(data, null, deviceName, context);
      else
        logger.Warn("Core ({0}) FAILED to send data with invalid context ({1})", GetHashCode(), context);
    }

    /// <summary>
    /// Only a receive-complete that arrives over a data session is acknowledged. It then completes
    /// the named transfer set with the sender's error; other contexts are ignored.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageReceiveComplete(ProtocolHandler handler, MessageReceiveComplete message, object context) {
      if (context is DataTransferSession) {
        protocol.SendMessageAck(message, context);

        TransferSetManager.CompleteTransferSet(message.TransferSetId, true, message.Error, true);
      }
    }

    /// <summary>
    /// An ack carries the message it acknowledges. An echoed receive-complete finishes its transfer
    /// set. An echoed unpair or unpair-and-switch resolves the pending unpair for its destination
    /// with no error. An echoed accept-pairing holds the original pair request in its own
    /// ForMessage; that request's SourceId names the device told to the delegate as having
    /// acknowledged the acceptance.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageAck(ProtocolHandler handler, MessageAck message, object context) {
      ProcessAttachedMessage(message, (ProtocolMessage attachedMessage) => {
        if (attachedMessage == null)
          return;

        if (attachedMessage is MessageReceiveComplete) {
          var complete = (MessageReceiveComplete)attachedMessage;
          TransferSetManager.CompleteTransferSet(complete.TransferSetId, true, complete.Error, true);
        } else if (attachedMessage is MessageRequestToUnpair || 
                   attachedMessage is MessageRequestToUnpairAndSwitch) {
          var destinationId = attachedMessage is MessageRequestToUnpair ? ((MessageRequestToUnpair)attachedMessage).DestinationId 
                                                                        : ((MessageRequestToUnpairAndSwitch)attachedMessage).DestinationId;
          var context_ = ContextsWithIdentifier(destinationId, ContextType.UnpairContext);
          if (context_ != null) {
            UnpairingCompletionAction completion = null;
            object obj = null;
            if (context_.TryGetValue("completion", out obj))
              completion = (UnpairingCompletionAction)obj;
            completion?.Invoke(null);
            RemoveContextWithIdentifier(destinationId, ContextType.UnpairContext);
          }
        } else if (attachedMessage is MessageAcceptPairing) {
          var acceptMessage = (MessageAcceptPairing)attachedMessage;
          var requestMessage = new MessageRequestToPair(acceptMessage.ForMessage);
          var deviceName = requestMessage.SourceId;
          var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
          if (device != null && coreDelegate != null)
            coreDelegate.CoreDidReceivePairingAcceptedAckFromDevice(this, device);
        }
      });
    }

    /// <summary>
    /// Handles an incoming push request. The sender is registered if unknown, then the delegate
    /// decides. Accepting replies with accept-transfer. Rejecting replies with reject-transfer and
    /// then asks the sender, through the same context, to disconnect. Without a delegate, nothing
    /// is sent back.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageRequestToTransfer(ProtocolHandler handler, MessageRequestToTransfer message, object context) {
      var device = TargetManager.TargetDeviceForAdvertisedName(message.SourceId);
      if (device == null) {
        device = new DeviceInfo();
        device.SetInfoFromAdvertisedName(message.SourceId);
        device.Nearby = true;
        device.Degraded = false;
        TargetManager.AddTargetDevice(device, message.SourceId);
      }

      if (coreDelegate != null) {
        coreDelegate.CoreDidReceiveIncomingTransferRequestFromDevice(this, device, message.TransferSetId, message.MixedUTI, (bool accept) => {
          if (accept)
            protocol.SendMessageAcceptTransfer(message, context);
          else {
            protocol.SendMessageRejectTransfer(message, context);
            protocol.SendMessageRequestToDisconnect(LocalDeviceInfo.AdvertisedName, context);
          }
        });
      }
    }

    /// <summary>
    /// The acceptance must arrive over a data session, which supplies the peer name. The echoed
    /// request names the set; that set is marked Pushed and its files are sent with the completion
    /// stored by the first SendTransferSet call. An unknown set id is ignored.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageAcceptTransfer(ProtocolHandler handler, MessageAcceptTransfer message, object context) {
      var session = context as DataTransferSession;
      if (session == null) {
        logger.Warn("Core ({0}) FAILED to handle message ({1}) due to invalid context", GetHashCode(), message.Message);
        return;
      }

      var peerName = session.PeerName;
      ProcessAttachedMessage(message, (ProtocolMessage attachedMessage) => {
        if (attachedMessage == null)
          return;

        var forMessage = attachedMessage as MessageRequestToTransfer;
        if (forMessage == null) {
          logger.Warn("Core ({0}) FAILED to handle message ({1}) due to invalid ForMessage", GetHashCode(), message.Message);
          return;
        }

        var set = TransferSetManager.TransferSetWithIdentifier(forMessage.TransferSetId);
        if (set != null) {
          set.Pushed = true;
          SendTransferSet(set, peerName, false, set.CompletionAction);
        }
      });
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageRejectTransfer(ProtocolHandler handler, MessageRejectTransfer message, object context) {
      ProcessAttachedMessage(message, (ProtocolMessage attachedMessage) => {
        if (attachedMessage == null)
          return;

        var forMessage = attachedMessage as MessageRequestToTransfer;
        if (forMessage == null) {
          logger.Warn("Core ({0}) FAILED to handle message ({1}) due to invalid ForMessage", GetHashCode(), message.Message);
          return;
        }

        // A rejected push completes the named set with false and the fixed error text "transfer
        // rejected".
        TransferSetManager.CompleteTransferSet(forMessage.TransferSetId, false, "transfer rejected", true);
      });
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageRequestToDisconnect(ProtocolHandler handler, MessageRequestToDisconnect message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      // Only forwarded for known devices; the delegate decides whether to disconnect.
      if (device != null && coreDelegate != null)
        coreDelegate.CoreDidReceiveDisconnectRequestFromDevice(this, device);
    }

    /// <summary>
    /// Unknown senders get no reply. A delegate that refuses at once causes a reject with no
    /// reason. Otherwise the delegate's callback picks accept, carrying its feature list, or reject
    /// with its reason. With no delegate, the request goes unanswered.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageRequestToPair(ProtocolHandler handler, MessageRequestToPair message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      if (coreDelegate != null && !coreDelegate.CoreShouldAcceptPairingRequestFromDevice(this, device)) {
        protocol.SendMessageRejectPairing(message, null, context);
        return;
      }

      if (coreDelegate != null) {
        coreDelegate.CoreDidReceivePairingRequestFromDevice(this, device, message.AppVersion, 
          (bool accept, string availableFeatures, string rejectReason) => {
          if (accept)
            protocol.SendMessageAcceptPairing(message, availableFeatures, context);
          else
            protocol.SendMessageRejectPairing(message, rejectReason, context);
        });
      }
    }

    /// <summary>
    /// The accept is acknowledged in both paths. When the echoed request is missing or of the wrong
    /// type, the delegate hears CoreDidFailToProcessAcceptPairingResponse before the ack. A valid
    /// echo resolves the pending pairing with true and the peer's available features.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageAcceptPairing(ProtocolHandler handler, MessageAcceptPairing message, object context) {
      ProcessAttachedMessage(message, (ProtocolMessage attachedMessage) => {
        if (attachedMessage == null || !(attachedMessage is MessageRequestToPair)) {
          logger.Warn("Core ({0}) FAILED to handle message ({1}) due to invalid ForMessage", GetHashCode(), message.Message);
          if (coreDelegate != null)
            coreDelegate.CoreDidFailToProcessAcceptPairingResponse(this);
          protocol.SendMessageAck(message, context);
          return;
        }

        var forMessage = attachedMessage as MessageRequestToPair;
        var destinationId = forMessage.DestinationId;
        var context_ = ContextsWithIdentifier(destinationId, ContextType.PairContext);
        if (context_ != null) {
          object obj = null;
          if (context_.TryGetValue("completion", out obj)) {
            var completion = (PairingCompletionAction)obj;
            completion(true, message.AvailableFeatures);
          }
          RemoveContextWithIdentifier(destinationId, ContextType.PairContext);
        }

        protocol.SendMessageAck(message, context);
      });
    }

    /// <summary>
    /// Resolves the pending pairing with false and the peer's reason. Unlike an accept, a rejection
    /// is not acknowledged.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageRejectPairing(ProtocolHandler handler, MessageRejectPairing message, object context) {
      ProcessAttachedMessage(message, (ProtocolMessage attachedMessage) => {
        if (attachedMessage == null)
          return;

        var forMessage = attachedMessage as MessageRequestToPair;
        if (forMessage == null) {
          logger.Warn("Core ({0}) FAILED to handle message ({1}) due to invalid ForMessage", GetHashCode(), message.Message);
          return;
        }

        var destinationId = forMessage.DestinationId;
        var context_ = ContextsWithIdentifier(destinationId, ContextType.PairContext);
        if (context_ != null) {
          object obj = null;
          if (context_.TryGetValue("completion", out obj)) {
            var completion = (PairingCompletionAction)obj;
            completion(false, message.Reason);
          }
          RemoveContextWithIdentifier(destinationId, ContextType.PairContext);
        }
      });
    }

    /// <summary>
    /// Informs the delegate and then acknowledges. The requester's ack handler looks for this
    /// unpair request inside the ack to resolve its pending completion.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageRequestToUnpair(ProtocolHandler handler, MessageRequestToUnpair message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveUnpairingRequestFromDevice(this, device);

      protocol.SendMessageAck(message, context);
    }

    /// <summary>
    /// Handled like a plain unpair request: the delegate gets the same unpairing callback, and the
    /// switch flag is not passed on.
    /// </summary>
    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageRequestToUnpairAndSwitch(ProtocolHandler handler, MessageRequestToUnpairAndSwitch message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveUnpairingRequestFromDevice(this, device);

      protocol.SendMessageAck(message, context);
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageCancelConnectionSwitch(ProtocolHandler handler, MessageCancelConnectionSwitch message, object context) {
      // A remote cancel cancels the local connection switch directly.
      CancelConnectionSwitch();
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageReadyToBeMounted(ProtocolHandler handler, MessageReadyToBeMounted message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveReadyToBeMountedFromDevice(this, device);
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageReadyToBeUnmounted(ProtocolHandler handler, MessageReadyToBeUnmounted message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveReadyToBeUnmountedFromDevice(this, device);
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageAMPRequest(ProtocolHandler handler, MessageAMPRequest message, object context) {
      // Incoming AMP requests are only logged; this side acts on AMP responses and notifications
      // alone.
      logger.Info("Core ({0}) ignores {1} message from {2}", GetHashCode(), message.Message, message.SourceId);
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageAMPResponse(ProtocolHandler handler, MessageAMPResponse message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      // A response without an attached request is delivered as a notification with a null URL. One
      // with an Invalid or unlisted request type is dropped.
      if (message.Request != null) {
        switch (message.Request.RequestType) {
        case AMPRequest.Type.Create:
          HandleAMPCreateResponse(message.Request.RequestUrl, message.Content, device, message.Error);
          break;
        case AMPRequest.Type.Read:
          HandleAMPReadResponse(message.Request.RequestUrl, message.Content, device, message.Error);
          break;
        case AMPRequest.Type.Update:
          HandleAMPUpdateResponse(message.Request.RequestUrl, message.Content, device, message.Error);
          break;
        case AMPRequest.Type.Delete:
          HandleAMPDeleteResponse(message.Request.RequestUrl, message.Content, device, message.Error);
          break;
        case AMPRequest.Type.Invalid:
        default: break;
        }
      } else
        HandleAMPNotification(null, message.Content, device);
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageAMPNotification(ProtocolHandler handler, MessageAMPNotification message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      HandleAMPNotification(message.LogicalUrl, message.Content, device);
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageRequestDeviceProperty(ProtocolHandler handler, MessageRequestDeviceProperty message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveRequestDevicePropertyFromDevice(this, device);
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageDeviceProperty(ProtocolHandler handler, MessageDeviceProperty message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      // A DeviceProperty is rebuilt from the two storage figures before it is passed on.
      var property = new DeviceProperty(message.TotalStorageInBytes, message.FreeStorageInBytes);
      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveDevicePropertyFromDevice(this, device, property);
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageFeatureEnable(ProtocolHandler handler, MessageFeatureEnable message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveFeatureEnableFromDevice(this, device, message.Content);
    }

    void IProtocolHandlerDelegate.ProtocolHandlerDidHandleMessageFeatureDisable(ProtocolHandler handler, MessageFeatureDisable message, object context) {
      var deviceName = message.SourceId;
      var device = TargetManager.TargetDeviceForAdvertisedName(deviceName);
      if (device == null) {
        logger.Warn("Core ({0}) FAILED to handle {1} message due to missing device", GetHashCode(), message.Message);
        return;
      }

      if (coreDelegate != null)
        coreDelegate.CoreDidReceiveFeatureDisableFromDevice(this, device, message.Content);
    }
    #endregion

    #region ITransferSetDelegate Methods
    void ITransferSetDelegate.TransferSetDidUpdateItem(TransferSet set, TransferSetItem item, bool complete) {
      // Since && binds tighter than ||, the test means incoming and an error recorded, or incoming
      // and complete. Each update that passes sends receive-complete to the set's target and then
      // tells the delegate. Outgoing sets never pass.
      if (set.Incoming && set.Error != null || (set.Incoming && complete)) {
        protocol.SendMessageReceiveComplete(set.Identifier, set.Error, set.Target);

        if (coreDelegate != null)
          coreDelegate.CoreDidCompleteIncomingTransferSet(this, set);
      }
    }

    void ITransferSetDelegate.TransferSetDidUpdateProgress(TransferSet set, float progress) {
      // Forwards the set's progress to the delegate together with the set identifier.
      if (coreDelegate != null)
        coreDelegate.CoreDidUpdateProgressForTransferSet(this, progress, set.Identifier);
    }
    #endregion
  }
}
