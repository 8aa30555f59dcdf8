/*
 * Acts as the app's central controller. It is a lazily created singleton that starts and stops the
 * connection core, the tray app, the COM server, the optional BLE core and the update checks, and
 * it receives their callbacks through explicit interface implementations. Pairing with a device
 * ends in a FilesystemNode, stored by device uuid in FilesystemNodeManager. Filesystem requests
 * become AMP requests sent through the core, and the core's responses go back to that node's
 * FilesystemApp on thread-pool tasks or on the two scheduler queues. Mounted devices are saved to
 * a binary backup file and mirrored in devicesToBeMounted, so they can be re-paired when the
 * network recovers or the device reappears over the same connection type. Start must run before
 * any callback, since it creates the core, queues and tray app the callbacks use.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using Elbenix.AirMount.Core;
using Elbenix.Kit;
using Elbenix.PeerNetwork;
using Elbenix.BluetoothLink;
using NetFwTypeLib;
using Newtonsoft.Json;
using NLog;
using System.Runtime.CompilerServices;
using Elbenix.AirMount.Properties;
using System.Diagnostics;
using System.Web;
using SHDocVw;

namespace Elbenix.AirMount
{
	/// <summary>
	/// Implements five delegate interfaces explicitly, so these callbacks are reachable only
	/// through interface references. CoreSavesReceivedTransferSetItem relies on this when it casts
	/// Instance to ICoreDelegate to call a sibling callback.
	/// </summary>
	public class CoreWindows :
        Core.ICoreDelegate,
		IFilesystemAppDelegate,
		ISystemTrayAppDelegate,
		IPreferencesWindowDelegate,
		IBLECoreDelegate
	{
		private const string HELP_URL = "https://www.product-support.example/faq";

		/// <summary>
		/// The reject reason arrives as the first colon-separated token of the pairing rejection
		/// string. InitiatePairingToDevice compares that token with these three constants to pick
		/// the alert text; any other token shows no alert.
		/// </summary>
		private const string REJECT_REASON_MOUNT_REJECTED = "userreject";
		/// <summary>
		/// For this reason the second token is inserted into the alert, so "mounted:OtherPC"
		/// formats the message with the device name and "OtherPC".
		/// </summary>
		private const string REJECT_REASON_ALREADY_MOUNTED = "mounted";
		private const string REJECT_REASON_UPDATE_REQUIRED = "updaterequired";

		/// <summary>
		/// Name of the binary backup of mounted devices, kept inside the caches storage directory.
		/// SaveMountedDevices writes it and MountedDevicesFromBackup reads it.
		/// </summary>
		private const string MOUNTED_DEVICES_BACKUP_NAME = "mounted-devices.bc";

		/// <summary>
		/// When a node's feature list contains this exact string (ordinal Equals), photo reads on
		/// that volume are not time-limited by a watchdog.
		/// </summary>
		private const string FEATURE_PHOTO_ACCESS_NO_LIMIT = "FeatureNoLimit";

		/// <summary>
		/// These service names are checked five seconds after Start, and a missing or stopped
		/// service only raises an alert, each gated by its user-default flag. The second name is
		/// also checked when the USB daemon keeps refusing connections.
		/// </summary>
		private const string BONJOUR_SERVICE_NAME = "Bonjour Service";
		private const string AMDS_SERVICE_NAME = "Apple Mobile Device Service";

		/// <summary>
		/// Characteristic identifier for the BLE background keep-alive started after pairing and
		/// stopped on eject. The device uuid serves as the service identifier.
		/// </summary>
		private const string BG_KEEP_ALIVE_CHARACTERISTIC_ID = "cf8773ca-b992-7e8d-338c-b45e92f342bb";

		/// <summary>
		/// CoreShouldSwitchDeviceConnection cancels any switch requested within this window of
		/// timeSinceWake. For example, a request 1.5 s after USB power-off is cancelled, while one
		/// at 3 s is offered to the user.
		/// </summary>
		private const double DELAY_BEFORE_ACCEPTING_USB_CONNECTION  = 2.0;	// seconds after wake

		/// <summary>
		/// How long photo reads may run on a volume before the timeout alert. It is shown to the
		/// user as 175000 / 1000 = 175 seconds.
		/// </summary>
		private const double PHOTO_ACCESS_DURATION_LIMIT            = 175000.0; // milliseconds
		/// <summary>
		/// Period of the second watchdog armed after the timeout alert. The volume is unmounted
		/// only when this one also expires, 175 + 5 = 180 seconds after the first photo read.
		/// </summary>
		private const double PHOTO_ACCESS_TIMEOUT_ACK               = 5000.0;   // milliseconds

		/// <summary>
		/// IsMountRetryCounterExhausted compares against this value. With 3, a volume gets three
		/// re-pair attempts after its first failed mount before the error alert is shown.
		/// </summary>
		private const int MAX_NUMBER_OF_MOUNT_RETRY = 3;

		/// <summary>
		/// Number of consecutive connection-refused statuses that get quick one-second USB manager
		/// restarts before the service check and the longer delay below.
		/// </summary>
		private const int MAX_NUMBER_OF_USBMUXD_CONNECTION_RETRY = 3;
		private const int DELAY_BEFORE_RETRY_USBMUXD_CONNECTION  = 30000;   // milliseconds

		private static Logger logger = LogManager.GetLogger(typeof(CoreWindows).Name);

		/// <summary>
		/// Holds the single instance, created on the first read of Instance.
		/// </summary>
		private static CoreWindows instance  = null;
		/// <summary>
		/// Guards singleton creation, and is also used to guard devicesToBeMounted and
		/// timeSinceWake.
		/// </summary>
		private static readonly object syncLock = new object();

		private Core.Core core;
		/// <summary>
		/// Serial queue for the read responses of all devices. A listing's entries are therefore
		/// applied in order, before the empty response that ends it.
		/// </summary>
		private QueuedTaskScheduler metadataQueue;
		/// <summary>
		/// Cancelled in Stop, so metadata work still queued but not started is dropped.
		/// </summary>
		private TaskCancellationSource metadataCancelSource;
		/// <summary>
		/// Concurrency level 5: up to five received data items (thumbnails or file content) are
		/// processed at once.
		/// </summary>
		private QueuedTaskScheduler dataQueue;
		private TaskCancellationSource dataCancelSource;
        /// <summary>
        /// Set by Start and whenever USB powers off, and read under syncLock by
        /// CoreShouldSwitchDeviceConnection to refuse early connection switches.
        /// </summary>
        private DateTime timeSinceWake;
        private SystemTrayApp systemTrayApp;
		private PreferencesWindow preferencesWindow;
        /// <summary>
        /// Set by PreferencesWindowRequestToClearCache before it asks the user, and cleared by
        /// ClearCache or when the user declines. While it is set, further clear requests and the
        /// clear-cache permission are refused.
        /// </summary>
        private bool clearCachePending = false;
		private AboutWindow aboutPanel;
		/// <summary>
		/// Counts consecutive connection-refused statuses from the USB manager. It is reset when it
		/// reaches the maximum or when USB powers on.
		/// </summary>
		private int usbmuxDaemonConnectionRetryCounter = 0;

		// device identifier : filesystem node
		private readonly Lazy<FilesystemNodeManager> filesystemNodeManager = new Lazy<FilesystemNodeManager>();

		/// <summary>
		/// Backed-up devices that may still need re-pairing. BackupMountedDevice replaces it with
		/// the saved list, and it shrinks as devices are restored or removed, always under
		/// syncLock.
		/// </summary>
		private List<Core.DeviceInfo> devicesToBeMounted = new List<Core.DeviceInfo>();
        private Dictionary<string, int> mountRetryCounters = new Dictionary<string, int>();   // device volume uuid : retry counter

		/// <summary>
		/// One watchdog per volume uuid while photo reads are in progress. Start creates the map,
		/// every access locks on the map itself, and a volume's entry is removed when its reads are
		/// disallowed.
		/// </summary>
		private Dictionary<string, Watchdog> photoAccessWatchdogs;

		/// <summary>
		/// Copy of Stop's argument, so that CoreDidStop knows whether to shut the application down
		/// once the core has stopped.
		/// </summary>
		private bool softStop = false;

		/// <summary>
		/// Display names whose keep-alive write failed as unreachable. Both BLE sets are locked on
		/// themselves and cleared for a device when its keep-alive starts or it is ejected.
		/// </summary>
		private HashSet<string> bleBrokenDevices = new HashSet<string>();
		/// <summary>
		/// Display names that have already been shown the Bluetooth-broken alert, so
		/// FilesystemAppRequestsMetadata alerts at most once per device until the entry is removed.
		/// </summary>
		private HashSet<string> bleBrokenAlertedDevices = new HashSet<string>();

		/// <summary>
		/// Created in Start only when BLE is supported and null otherwise, so callers first check
		/// SupportBLE or use a null-conditional call.
		/// </summary>
		private BLECore bluetoothCore;

        /// <summary>
        /// Private, so the only instance is the one handed out by Instance.
        /// </summary>
        private CoreWindows()
		{
		}

		/// <summary>
		/// Creation happens inside the lock, so two threads reading Instance at the same moment
		/// still get the same object.
		/// </summary>
		public static CoreWindows Instance
		{
			get
			{
				lock (syncLock)
				{
					if (instance == null)
					{
						instance = new CoreWindows();
					}

					return instance;
				}
			}
		}

        /// <summary>
        /// Reads through core, which is null before Start and after CoreDidStop; use it only while
        /// the core is running.
        /// </summary>
        public Core.TargetManager TargetManager
        {
            get
            {
                return core.TargetManager;
            }
        }

        /// <summary>
        /// Install hook: creates the app shortcut and the first-launch marker directory, which
        /// Start later detects in order to post the install analytic once.
        /// </summary>
        public static void OnInitialInstall(Version version)
        {
            logger.Info("Handle app initial install for version ({0})", version.ToString());

			SquirrelUpdate.Instance.CreateAppShortcut();
			StorageManager.Instance.CreateFirstLaunchDirectory();
        }

		/// <summary>
		/// Update hook: recreates the shortcut and runs the registrar with "register", waiting up
		/// to 30 seconds for the elevated process.
		/// </summary>
		public static void OnAppUpdate(Version version)
        {
			logger.Info("Handle app update for version ({0})", version.ToString());
			
			SquirrelUpdate.Instance.CreateAppShortcut();        
            ExecuteRegistrarWithArgument("register");
        }

        /// <summary>
        /// Uninstall hook. It posts the uninstall analytic before removing the shortcut and
        /// unregistering, then deletes the private storage directory recursively; a failed delete
        /// is only logged.
        /// </summary>
        public static void OnAppUninstall(Version version)
        {
			logger.Info("Handle app uninstall for version ({0})", version.ToString());

			// post uninstallation analytic
			DeviceAnalytic analyticDevice = new DeviceAnalytic();
			analyticDevice.AppVersion = ApplicationInfo.AppVersion;
			analyticDevice.OsVersion = SystemInfo.OSName;
			analyticDevice.ComputerName = SystemInfo.ComputerName;
			analyticDevice.InstallTime = UserDefaults.Instance.InstallTime;
			analyticDevice.UninstallTime = DateTime.Now;

			Analytics.Instance.PostUninstallEvent(analyticDevice);

            SquirrelUpdate.Instance.RemoveAppShortcut();
            ExecuteRegistrarWithArgument("unregister");
                        
			try {
				Directory.Delete(StorageManager.Instance.PrivateStoragePath, true);
			}
			catch (Exception e)	{
				logger.Warn("Problem removing {0} temp directory on uninstallation due to {1}", ApplicationInfo.AppName, e.ToString());
			}
        }

		/// <summary>
		/// Shows the one-time post-update restart prompt, but only for one specific app version
		/// string and only while the patch marker file is absent.
		/// </summary>
		public static void ApplyUpdatePatchIfRequired()
		{
			string appVersion = ApplicationInfo.AppVersion;
			if ("1.3.8".Equals(appVersion, StringComparison.Ordinal))
			{
				if (CoreWindows.ShallApplyUpdatePatch())
				{
					logger.Info("Will apply update patch");
					logger.Info("{0}-state1", appVersion);

					// The prompt runs on a thread-pool task so the caller is not blocked. Because
					// of that, the state2 log can appear before state3, which is logged inside the
					// task.
					Task.Run(() => 
					{
						logger.Info("{0}-state3", appVersion);
						string caption = Resources.AppUpdatedRestartAlertTitle;
						string appName = ApplicationInfo.AppName;
						string message = string.Format(Resources.AppUpdatedRestartAlertMessage, appName);
						MessageBoxResult result = MessageBox.Show(message, caption, MessageBoxButton.OKCancel);

						logger.Info("Will mark update patch applied");
						// The marker is written whatever the user answers, so the prompt appears
						// at most once per install directory. Only OK restarts the computer.
						CoreWindows.MarkUpdatePatchApplied();
			
						bool allow = (result == MessageBoxResult.OK);
						if (allow) SquirrelUpdate.Instance.RestartComputer();
					});
					logger.Info("{0}-state2", appVersion);
				}
			}
		}
        
        /// <summary>
        /// Returns the directory of the executing assembly. It returns null if that directory does
        /// not exist or the lookup throws.
        /// </summary>
        private static string GetAppInstallDirectory()
        {
            string appInstallDirPath = null;
            try
            {
                string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string appDirPath = Path.GetDirectoryName(assemblyPath);
                bool appDirExists = Directory.Exists(appDirPath);
                if (!appDirExists)
                {
                    logger.Error("FAILED to construct AppInstallDirectoryPath due to directory does not exists at ({0})", appDirPath);
                    return null;
                }
                else
                {
                    appInstallDirPath = appDirPath;
                }
            }
            catch (Exception e)
            {
                logger.Error("FAILED to construct AppInstallDirectoryPath due to {0}", e.ToString());
                return null;
            }

            return appInstallDirPath;
        }

        /// <summary>
        /// Returns null unless the install directory is known and the registrar executable exists
        /// in it.
        /// </summary>
        private static string GetRegistrarPath()
        {
            string appInstallDirPath = GetAppInstallDirectory();
            if (string.IsNullOrEmpty(appInstallDirPath))
            {
                logger.Error("FAILED to construct Registrar path due to app install dir is null");
                return null;
            }
            else
            {
                string registrarPath = Path.Combine(appInstallDirPath, "AMRegistrar.exe");
                bool registrarExists = File.Exists(registrarPath);
                if (!registrarExists)
                {
                    logger.Error("FAILED to construct Registrar path due to app does not exists at {0}", registrarPath);
                    return null;
                }
                else
                {
                    return registrarPath;
                }
            }
        }

        /// <summary>
        /// Runs the registrar elevated and hidden with the given argument, appending " cleanup"
        /// when cleanup is true; ("register", true) passes "register cleanup". Failures are only
        /// logged.
        /// </summary>
        private static void ExecuteRegistrarWithArgument(string argument, bool cleanup = false)
        {
            string registrarPath = GetRegistrarPath();
            if (string.IsNullOrEmpty(registrarPath))
            {
                logger.Error("FAILED to execute Registrar due to path is null");
            }
            else
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = registrarPath;
                info.Arguments = cleanup ? argument + " cleanup" : argument;
                info.UseShellExecute = true;
                // The runas verb asks for elevation and needs UseShellExecute to be true. The user
                // can cancel that prompt, which surfaces as the Win32Exception handled below.
                info.Verb = "runas";
                info.WindowStyle = ProcessWindowStyle.Hidden;

                string error = string.Empty;
                try
                {
					logger.Info("Will execute registrar to {0} exe/dll", argument);
                    Process p = Process.Start(info);
                    // Waits at most 30 seconds. A timeout is logged, but the process is left
                    // running.
                    if (!p.WaitForExit(30000))
                        logger.Error("FAILED to execute Registrar with arg ({0}) due to wait(30s) timed out", argument);
                }
                catch (System.ComponentModel.Win32Exception win32e)
                {
                    // A 1223 error represents a user cancelled operation
                    if (win32e.NativeErrorCode == 1223)
                        error = string.Format("FAILED to execute Registrar with arg ({0}) due to {1}", argument, "UAC dialog cancelled by user");
                    else
                        error = string.Format("FAILED to execute Registrar with arg ({0}) due to {1}", argument, win32e.Message);
                }
                catch (Exception ex)
                {
                    error = string.Format("FAILED to execute Registrar with arg ({0}) due to {1}", argument, ex.Message);
                }

                if (!string.IsNullOrEmpty(error))
                    logger.Error(error);

                // Logged after every attempt, failed ones included, so only the error log above
                // tells the outcomes apart.
                logger.Info("Did execute registrar to {0} exe/dll", argument);
            }
        }

		/// <summary>
		/// A second call is harmless: core doubles as the running flag, so the call only logs a
		/// warning until CoreDidStop clears it.
		/// </summary>
		public void Start()
		{
			if (core == null)
			{
				logger.Info("App starts");
				logger.Info("OS Version: {0}", SystemInfo.OSVersion);
				logger.Info("{0} Version: {1}", ApplicationInfo.AppName, ApplicationInfo.AppVersion);

				logger.Info("Starting Core Windows ({0}) for user ({1})", this.GetHashCode(), SystemInfo.UserName);

                // resolve critical values
                this.softStop = false;
                // Launch counts as a wake, so connection switches offered in the first seconds
                // after start are cancelled.
                this.timeSinceWake = DateTime.Now;
				this.photoAccessWatchdogs = new Dictionary<string, Watchdog>();

                // The core is created here but started only after the event handlers, queues and
                // BLE core are in place, so the callbacks it raises find them ready.
                this.core = new Core.Core(this);

				// register for events
				NetworkReachability.Instance.NetworkReachabilityChanged += NetworkReachability_NetworkReachabilityChanged;
				// Every subscription made here is removed in Stop. Keep both lists in step, or
				// handlers will fire on a stopped instance.
				UsbManager.Instance.UsbManagerStatusUpdated += UsbManager_UsbManagerStatusUpdated;
				this.filesystemNodeManager.Value.FilesystemNodeManagerUpdated += FilesystemNodeManager_FilesystemNodeManagerUpdated;

				// create serial workers
				metadataQueue = new QueuedTaskScheduler(TaskScheduler.Default, 1);									// data for all devices
				metadataCancelSource = new TaskCancellationSource();
				// Five concurrent workers for incoming data, next to the single serial worker used
				// for metadata.
				dataQueue = new QueuedTaskScheduler(TaskScheduler.Default, 5);			// data for all devices
				dataCancelSource = new TaskCancellationSource();

				// The BLE core exists only where BLE is supported. Every later use repeats this
				// check or calls it null-conditionally.
				if (SystemInfo.SupportBLE)
				{
					this.bluetoothCore = new BLECore(this);
				}
				else
				{
					logger.Info("Core Windows ({0}) will not support BLE", this.GetHashCode());
				}

                // start core (WiFi & USB)
                this.core.StartWithOption(Core.Core.RunOptionType.EnableRadar);

				// create system tray app
				this.systemTrayApp = new SystemTrayApp(this);
				// The tray app must exist before the delayed tasks below run, since they call
				// WillCheckForUpdates on it and the update callback calls DidCheckForUpdates.
				this.systemTrayApp.Start();

                string firstLaunchDirectoryPath = StorageManager.Instance.FirstLaunchDirectoryPath;
                // The install hook creates this directory, so its presence marks the first run
                // after installation. That run posts the install analytic and deletes the
                // directory, so later launches skip this block.
                if (!string.IsNullOrEmpty(firstLaunchDirectoryPath) && Directory.Exists(firstLaunchDirectoryPath))
                {
                    systemTrayApp.NotifyAppStarted();

                    // post installation analytic
                    UserDefaults.Instance.InstallTime = DateTime.Now;

                    DeviceAnalytic analyticDevice = new DeviceAnalytic();
                    analyticDevice.AppVersion = ApplicationInfo.AppVersion;
                    analyticDevice.OsVersion = SystemInfo.OSName;
                    analyticDevice.ComputerName = SystemInfo.ComputerName;

                    Analytics.Instance.PostInstallEvent(analyticDevice);

                    try
                    {
                        Directory.Delete(firstLaunchDirectoryPath);
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Failed to remove first launch dir at {0} due to {1}", firstLaunchDirectoryPath, e.ToString());
                    }
                }

				// start COM server
				Task.Run(() => 
				{
					logger.Info("will start COM server");
					COMServer.Instance.Start();
				});

				// check for app update
				Task.Delay(3000).ContinueWith(t => 
				{
					// show check for update indicator
					systemTrayApp.WillCheckForUpdates();

					// schedule app update request
					this.UpdateAppInBackground();
				});

				// check for required service
				Task.Delay(5000).ContinueWith(t =>
				{
					// Runs five seconds after start on a thread-pool continuation. Each alert
					// appears only if its user-default flag allows it.
					if (!WindowsServiceBrowser.Instance.IsServiceRunning(CoreWindows.BONJOUR_SERVICE_NAME))
					{
						logger.Warn("{0} is not running", CoreWindows.BONJOUR_SERVICE_NAME);
						
						if (UserDefaults.Instance.ShowBonjourServiceAlert)
						{
							NotificationManager.Instance.ShowBonjourServiceAlert();
						}
					}

					// A service that is not installed gets the not-installed alert; only an
					// installed one is also checked for running.
					if (!WindowsServiceBrowser.Instance.IsServiceInstalled(CoreWindows.AMDS_SERVICE_NAME))
					{
						logger.Warn("{0} is not installed", CoreWindows.AMDS_SERVICE_NAME);

						if (UserDefaults.Instance.ShowiTunesAlert)
						{
							NotificationManager.Instance.ShowNoAppleMobileDeviceServiceAlert();
						}
					}
					else
					{
						if (!WindowsServiceBrowser.Instance.IsServiceRunning(CoreWindows.AMDS_SERVICE_NAME))
						{
							logger.Warn("{0} is not running", CoreWindows.AMDS_SERVICE_NAME);

							if (UserDefaults.Instance.ShowAppleServiceAlert)
							{
								NotificationManager.Instance.ShowAppleMobileDeviceServiceAlert();
							}
						}
					}

					// IsFirewallRuleAdded returns false on any error, so a failed lookup also
					// raises the alert.
					if (!IsFirewallRuleAdded())
					{
						NotificationManager.Instance.ShowFirewallRuleAlert();
					}

				});
			}
			else
			{
                logger.Warn("Core Windows ({0}) is already running", this.GetHashCode());
			}
		}

        /// <summary>
        /// Does nothing if the instance was never started. With softStop false, CoreDidStop shuts
        /// the application down once the core reports that it stopped.
        /// </summary>
        public void Stop(bool softStop = false)
		{
			if (this.core != null)
			{
				logger.Info("Stopping Core Windows ({0}) for user ({1})", this.GetHashCode(), SystemInfo.UserName);
                // Must be stored before core.Stop so that CoreDidStop reads the right value.
                this.softStop = softStop;

				Analytics.Instance.Terminate();

				// stop COM server
				Task.Run(() => 
				{
					logger.Info("will stop COM server");
					COMServer.Instance.Stop();
				});

				// stop bluetooth core
				if (SystemInfo.SupportBLE)
				{
					// Same condition under which Start created the BLE core.
					this.bluetoothCore.Terminate();

					this.RemoveAllBleBrokenDevices();
					this.RemoveAllBleBrokenAlertedDevices();
				}

				// clear things up
				NetworkReachability.Instance.NetworkReachabilityChanged -= NetworkReachability_NetworkReachabilityChanged;
				UsbManager.Instance.UsbManagerStatusUpdated -= UsbManager_UsbManagerStatusUpdated;
				this.filesystemNodeManager.Value.FilesystemNodeManagerUpdated -= FilesystemNodeManager_FilesystemNodeManagerUpdated;

				// stop app
				this.systemTrayApp.Stop();

				// eject all nodes
				foreach (FilesystemNode node in filesystemNodeManager.Value.AllNodes())
				{
					// Dropping the device from the whitelist first makes
					// CoreShouldAcceptPairingRequestFromDevice refuse its later pairing requests.
					SessionBasedAcceptWhitelist.Instance.UnregisterDevice(node.FilesystemApp.VolumeUuid);
					node.FilesystemApp.Unmount();
				}

				// delete all nodes
				filesystemNodeManager.Value.DeleteAllNodes();

				// stop core
				this.core.Stop();

				// Cancels work still queued on the metadata and data schedulers. The shown task
				// bodies never check the token, so work already running continues.
				this.metadataCancelSource.Cancel();
				this.dataCancelSource.Cancel();

				// Clears per-volume retry counts so that a later Start begins fresh.
				this.ClearAllMountRetryCounters();
			}
		}

		/// <summary>
		/// Completion callback for the send methods: a success flag plus error text set on failure.
		/// </summary>
		public delegate void SendCompleteAction(bool success, string error);

		/// <summary>
		/// Sends files as one outgoing, pushed transfer set whose items are numbered 0..n-1 with
		/// total n; three paths give indices 0, 1, 2 with total 3. The set is sent only after
		/// connecting to the device succeeds.
		/// </summary>
		public void SendFilesToDevice(string[] filePaths, string resourceName, Core.DeviceInfo device, SendCompleteAction completionAction)
		{
			// A null path array or device fails at once through the callback. An empty array
			// passes this check and builds an empty set.
			if (filePaths == null || device == null)
			{
				completionAction?.Invoke(false, "invalid input parameters");
				return;
			}

  			// A fresh GUID names the set, and the core is its delegate. The set is added to the
  			// transfer set manager before sending so the core can find it by identifier.
  			TransferSet set = new TransferSet(Guid.NewGuid().ToString(), device);
            set.SetDelegate = this.core;
			set.Outgoing = true;

			uint index = 0;
			uint total = (uint)filePaths.Count();

            TransferSetItem item = null;
			foreach (string filePath in filePaths)
			{
				item = NewTransferSetItem(filePath, resourceName, index, total);
				// One unreadable file aborts the whole send before the set is registered, so no
				// partial set reaches the core.
				if (item == null)
				{
					completionAction?.Invoke(false, string.Format("failed to read file {0}", filePath));
					return;
				}
				item.ItemDelegate = set;
				set.AddItem(item);
				index += 1;
			}

			core.TransferSetManager.AddTransferSet(set);
			core.ConnectToDevice(device, (success) => 
			{
				if (success)
				{
					logger.Info("Core Windows ({0}) did connect to device ({1}). Will send the files...", this.GetHashCode(), device.DisplayName);
					// pushing: true marks a user push, unlike the filesystem write in
					// SendFileDataToDevice, which passes false.
					core.SendTransferSet(set, device.AdvertisedName, pushing: true, completion: (result, error) =>
					{
						logger.Info("Core Windows ({0}) did send files to device ({1}) {2} error", this.GetHashCode(), device.DisplayName, string.IsNullOrEmpty(error) ? "without" : "with");
						completionAction?.Invoke(result, error);
					});
				}
				else
				{
					logger.Warn("Core Windows ({0}) FAILED to connect to device ({1})", this.GetHashCode(), device.DisplayName);
					completionAction?.Invoke(false, string.Format("connection error to device {0}", device.DisplayName));
				}
			});
		}

		/// <summary>
		/// Writes an in-memory buffer to the device as a one-item set (index 0, total 1) for
		/// filesystem file creation. The result goes to the node's FilesystemApp as well as to the
		/// optional callback.
		/// </summary>
		public void SendFileDataToDevice(byte[] data, string resourceName, Core.DeviceInfo device, SendCompleteAction completionAction)
		{
			if (data == null || device == null)
			{
				completionAction?.Invoke(false, "invalid input parameters");
				return;
			}

            TransferSet set = new TransferSet(Guid.NewGuid().ToString(), device);
            set.SetDelegate = this.core;
			set.Outgoing = true;

			uint index = 0;
			uint total = 1;

			TransferSetItem item = NewTransferSetItem(data, resourceName, index, total);
			set.AddItem(item);

			core.TransferSetManager.AddTransferSet(set);
			// No connection is opened here; the device must already be connected, as it is for a
			// mounted node whose FilesystemApp asks to create a file.
			core.SendTransferSet(set, device.AdvertisedName, pushing: false, completion: (result, error) =>
			{
				// resourceName is the logical URL string, so it is parsed back into a Url to tell
				// the FilesystemApp which file the result belongs to.
				Url url = new Url(resourceName);
				LogicalUrlCoder coder = new LogicalUrlCoder(url);

				// If the node is gone, for example because the device was ejected meanwhile, the
				// callback receives a failure and the FilesystemApp is not notified.
				FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
				if (node == null)
				{
					completionAction?.Invoke(false, "invalid filesystem node");
				}
				else
				{					
					// A send counts as failed when the result is false or any error text came
					// back.
					if (!result || !string.IsNullOrEmpty(error))
					{
						logger.Warn("Core Windows ({0}) FAILED to send file data ({1}) to ({2}) due to {3}", GetHashCode(), resourceName, device.DisplayName, error);
						node.FilesystemApp.DidNotCreateFile(url, error);
					}
					else
					{
						logger.Info("Core Windows ({0}) did create content of ({1}) offset ({2}) length ({3}) to ({4})", GetHashCode(), coder.ResourcePath, coder.Offset, coder.Length, device.DisplayName);
						node.FilesystemApp.DidCreateFile(url);
					}
				
					completionAction?.Invoke(result, error);
				}
			});
		}

        /// <summary>
        /// Runs on a thread-pool task. A device without a node is paired afresh. A device with a
        /// node is remounted instead: ShallRemount is set and the node unmounted, and
        /// FilesystemAppDidUnmount pairs it again one second later.
        /// </summary>
        public void PairWithDevice(Core.DeviceInfo device)
		{
			Task.Run(() =>
			{
                // Nodes are keyed by device uuid, the same key InitiatePairingToDevice uses when
                // it adds the node.
                FilesystemNode existingNode = filesystemNodeManager.Value.NodeWithId(device.Uuid);
                if (existingNode == null)
                {
					logger.Info("Core Windows ({0}) initiates pairing to device ({1})", GetHashCode(), device.DisplayName);

                    // send pairing request
                    if (device.PeerId != null && device.PeerId.UsbConnection)
                    {
                        // USB connection needs no explicit connection
                        InitiatePairingToDevice(device);
                    }
                    else
                    {
                        // connect to peer first before pairing
                        core.ConnectToDevice(device, (bool connectSuccess) =>
                        {
                            if (connectSuccess)
                                InitiatePairingToDevice(device);
                            else
                                logger.Warn("Core Windows ({0}) FAILED to pair with device ({1}) due to connection error", this.GetHashCode(), device.DisplayName);
                        });
                    }
                }
                else
                {
					logger.Debug("Core Windows ({0}) will remount existing/dead device ({1})", GetHashCode(), device.DisplayName);
                    // Read by FilesystemAppDidUnmount to schedule the delayed re-pair, which is
                    // bounded by the mount retry counter.
                    existingNode.ShallRemount = true;
                    existingNode.FilesystemApp.Unmount();
                }
			});
		}

		/// <summary>
		/// Re-pairs after a two-second delay, so the eject and disconnect that precede it in
		/// CoreDidEncounterErrorOnDevice run first.
		/// </summary>
		public void RepairDevice(Core.DeviceInfo device)
		{
			Task.Delay(2000).ContinueWith(ant => 
			{
				this.PairWithDevice(device);
			});
		}

        /// <summary>
        /// Only devices that have a node are ejected; others are ignored. The work runs on a
        /// thread-pool task, and node removal, the backup update and unpairing are handled in
        /// FilesystemAppDidUnmount, not here.
        /// </summary>
        public void EjectDevice(Core.DeviceInfo device)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
			if (node != null)
			{
				Task.Run(()=> 
				{
					logger.Info("Core Windows ({0}) ejects device ({1})", this.GetHashCode(), device.DisplayName);

					// break bluetooth link
					if (SystemInfo.SupportBLE)
					{
						// Rebuilds the same BLE identity used when the keep-alive was started:
						// display name, device uuid as service, and the fixed characteristic.
						BLEInfo info = new BLEInfo();
						info.Name = device.DisplayName;
						info.ServiceId = device.Uuid;
						info.CharacteristicId = BG_KEEP_ALIVE_CHARACTERISTIC_ID;

						this.bluetoothCore?.StopBackgroundKeepAlive(info, (error, bleInfo) =>
						{
							if (string.IsNullOrEmpty(error))
								logger.Info("Core Windows ({0}) did stop bg keep alive for device ({1})", this.GetHashCode(), bleInfo.Name);
							else
								logger.Error("Core Windows ({0}) failed to stop bg keep alive for device ({1}) due to {2}", this.GetHashCode(), bleInfo.Name, error);
						});

						// The broken-link flags are keyed by display name, so they are cleared
						// here too and a later mount starts without stale alert state.
						this.RemoveBleBrokenDevice(info.Name);
						this.RemoveBleBrokenAlertedForDevice(info.Name);
					}


					// unmount filesystem
                    node.FilesystemApp.Unmount();
				});
			}
		}

        /// <summary>
        /// Unmounts every node on a thread-pool task. Clear-cache uses this, then waits for the
        /// node manager's remove-all event before deleting caches.
        /// </summary>
        public void EjectAllDevices()
        {
			Task.Run(()=> 
			{
				List<FilesystemNode> nodes = filesystemNodeManager.Value.AllNodes();
				foreach (FilesystemNode node in nodes)
				{
					logger.Info("Core Windows ({0}) ejects device ({1})", this.GetHashCode(), node.Device.DisplayName);
                    node.FilesystemApp.Unmount();
				}
			});
        }

		/// <summary>
		/// Saves the device as mounted: any entry equal to it is replaced with a clone carrying its
		/// current LastConnectionState. The saved list then becomes devicesToBeMounted.
		/// </summary>
		private void BackupMountedDevice(Core.DeviceInfo device)
		{
			if (device == null)
				return;

			lock (syncLock)
			{
				logger.Info("Core Windows ({0}) will backup currently mounted device ({1}) connection type ({2})", GetHashCode(), device.DisplayName, device.LastConnectionState);

				// MountedDevicesFromBackup returns an empty list when the file is missing or
				// unreadable.
				List<Core.DeviceInfo> mountedDevices = this.MountedDevicesFromBackup();
				if (mountedDevices == null)
				{
					mountedDevices = new List<Core.DeviceInfo>();
				}
				else if (mountedDevices.Contains(device))
				{
					// Removal uses DeviceInfo equality, so an older entry for the same device is
					// replaced rather than duplicated.
					mountedDevices.Remove(device);
				}

				mountedDevices.Add(device.Clone());
				this.SaveMountedDevices(mountedDevices);
				// devicesToBeMounted now holds every backed-up device, including ones that are
				// mounted. RestoreMountedDevices and SystemTrayAppDidFindDevice skip the mounted
				// ones through DeviceAlreadyMounted.
				this.devicesToBeMounted = mountedDevices;
			}
		}

		/// <summary>
		/// Drops the device from both the backup file and devicesToBeMounted, so it is no longer
		/// re-paired automatically. An emptied list deletes the backup file.
		/// </summary>
		private void RemoveMountedDeviceFromBackup(Core.DeviceInfo device)
		{
			if (device == null)
				return;

			lock (syncLock)
			{
				logger.Info("Core Windows ({0}) will remove mounted device ({1}) connection type ({2}) from backup", GetHashCode(), device.DisplayName, device.LastConnectionState);

				List<Core.DeviceInfo> mountedDevices = this.MountedDevicesFromBackup();
				if (mountedDevices != null)
					mountedDevices.Remove(device);

				this.SaveMountedDevices(mountedDevices);
				this.devicesToBeMounted.Remove(device);
			}
		}

		/// <summary>
		/// Pairs every listed device that is nearby, not yet mounted and found on the connection
		/// type it was last mounted over. Restored entries are removed from the list passed in,
		/// which is devicesToBeMounted when called from NetworkRecovered.
		/// </summary>
		private void RestoreMountedDevices(List<Core.DeviceInfo> devices)
		{
			if (devices == null || devices.Count == 0)
				return;

			lock (syncLock)
			{
				List<Core.DeviceInfo> nearbyDevices = core.TargetManager.NearbyDevices;
				// Iterates over a copy because matching entries are removed from devices inside
				// the loop.
				foreach (Core.DeviceInfo backupDevice in devices.ToArray())
				{
					// Contains and IndexOf both use DeviceInfo equality. The entry found is the
					// nearby object with the current peer, while backupDevice keeps the saved
					// connection state.
					if (!nearbyDevices.Contains(backupDevice))
						continue;

					if (this.DeviceAlreadyMounted(backupDevice))
					{
						logger.Warn("Core Windows ({0}) will not restore mounted device ({1}) as it's already mounted", GetHashCode(), backupDevice.DisplayName);
						continue;
					}

					int index = nearbyDevices.IndexOf(backupDevice);
					if (index == -1)
						continue;

					Core.DeviceInfo foundDevice = nearbyDevices[index];
					// A device backed up as valid over USB but now seen only over WiFi is skipped,
					// and it stays in the list for a later match.
					if (this.ShallMountBackupDevice(backupDevice, foundDevice))
					{
						logger.Info("Core Windows ({0}) will pair with device ({1}) on restore", GetHashCode(), foundDevice.DisplayName);
						this.PairWithDevice(foundDevice);
						devices.Remove(backupDevice);
					}
					else
					{
						logger.Warn("Core Windows ({0}) will not restore mounted device ({1}) due to connection type mismatch: expected={2} found={3}", GetHashCode(), backupDevice.DisplayName, backupDevice.LastConnectionState, foundDevice.PeerId != null ? foundDevice.PeerId.UsbConnection : false);
					}
				}
			}
		}

		/// <summary>
		/// Deserializes the backup list from the caches directory, using an empty list if the file
		/// is absent or fails to read. Entries whose LastConnectionState is the enum default are
		/// dropped.
		/// </summary>
		private List<Core.DeviceInfo> MountedDevicesFromBackup()
		{
			string backupPath = Path.Combine(StorageManager.Instance.CachesStoragePath, MOUNTED_DEVICES_BACKUP_NAME);
			List<Core.DeviceInfo> mountedDevices = new List<Core.DeviceInfo>();

			if (File.Exists(backupPath))
			{
				try
				{
					using (Stream stream = File.Open(backupPath, FileMode.Open))
					{
						BinaryFormatter formatter = new BinaryFormatter();
						// The file holds a BinaryFormatter graph of List<DeviceInfo>, the same
						// shape that SaveMountedDevices writes.
						mountedDevices = (List<Core.DeviceInfo>)formatter.Deserialize(stream);
						stream.Close();
					}
				}
				catch (Exception e)
				{
					logger.Warn("Problem getting mounted devices from backup due to {0}", e.ToString());
				}
			}

			// keep only devices with a known last connection
			return mountedDevices.Where(d => d.LastConnectionState != default(Core.DeviceInfo.LastConnection)).ToList();
		}

		/// <summary>
		/// Writes the list with BinaryFormatter. Null is ignored, and an empty list deletes the
		/// file instead of writing it, so an absent file and an empty backup read back the same.
		/// </summary>
		private void SaveMountedDevices(List<Core.DeviceInfo> devices)
		{
			if (devices == null)
				return;

			string backupPath = Path.Combine(StorageManager.Instance.CachesStoragePath, MOUNTED_DEVICES_BACKUP_NAME);

			try
			{
				if (devices.Count == 0)
				{
					if (File.Exists(backupPath))
						File.Delete(backupPath);
					return;
				}

				using (Stream stream = File.Open(backupPath, FileMode.OpenOrCreate))
				{
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Serialize(stream, devices);
					stream.Close();
				}
			}
			catch (Exception e)
			{
				logger.Warn("Problem saving mounted devices to backup due to {0}", e.ToString());
			}
		}

		/// <summary>
		/// Marks a device's Bluetooth link as broken, keyed by display name. Like the other helpers
		/// below, it ignores empty names.
		/// </summary>
		private void AddBleBrokenDevice(string deviceName)
		{
			if (string.IsNullOrEmpty(deviceName))
				return;

			lock (this.bleBrokenDevices)
			{
				this.bleBrokenDevices.Add(deviceName);
			}
		}

		private void RemoveBleBrokenDevice(string deviceName)
		{
			if (string.IsNullOrEmpty(deviceName))
				return;

			lock (this.bleBrokenDevices)
			{
				this.bleBrokenDevices.Remove(deviceName);
			}
		}

		private void RemoveAllBleBrokenDevices()
		{
			lock (this.bleBrokenDevices)
			{
				this.bleBrokenDevices.Clear();
			}
		}

		/// <summary>
		/// Lookup used by FilesystemAppRequestsMetadata; an empty name reports false.
		/// </summary>
		private bool IsBleBrokenForDevice(string deviceName)
		{
			if (string.IsNullOrEmpty(deviceName))
				return false;

			lock (this.bleBrokenDevices)
			{
				return this.bleBrokenDevices.Contains(deviceName);
			}
		}

		/// <summary>
		/// Records that the broken-link alert has been shown, so it appears once per device until
		/// the entry is removed.
		/// </summary>
		private void AddBleBrokenAlertedForDevice(string deviceName)
		{
			if (string.IsNullOrEmpty(deviceName))
				return;

			lock (this.bleBrokenAlertedDevices)
			{
				this.bleBrokenAlertedDevices.Add(deviceName);
			}
		}

		private void RemoveBleBrokenAlertedForDevice(string deviceName)
		{
			if (string.IsNullOrEmpty(deviceName))
				return;

			lock (this.bleBrokenAlertedDevices)
			{
				this.bleBrokenAlertedDevices.Remove(deviceName);
			}
		}

		private void RemoveAllBleBrokenAlertedDevices()
		{
			lock (this.bleBrokenAlertedDevices)
			{
				this.bleBrokenAlertedDevices.Clear();
			}
		}

		private bool IsBleBrokenAlertedForDevice(string deviceName)
		{
			if (string.IsNullOrEmpty(deviceName))
				return false;

			lock (this.bleBrokenAlertedDevices)
			{
				return this.bleBrokenAlertedDevices.Contains(deviceName);
			}
		}

        /// <summary>
        /// Builds an outgoing item from a file on disk. The identifier is resourceName, or the
        /// file's name when that is empty; size, URI and SHA1 come from the file. Any exception is
        /// logged and returns null, which SendFilesToDevice treats as fatal.
        /// </summary>
        private TransferSetItem NewTransferSetItem(string filePath, string resourceName, uint index, uint total)
        {
            try
            {
                TransferSetItem item = new TransferSetItem();
                item.Identifier = string.IsNullOrEmpty(resourceName) ? Path.GetFileName(filePath) : resourceName;
                item.Index = index;
                item.Total = total;
                // Reading Length throws for a missing file, which is one way this method ends up
                // returning null.
                item.FileSize = (uint)new FileInfo(filePath).Length;
                item.FilePath = filePath;
                item.FileUri = new Uri(filePath);
                item.Sum = filePath.SHA1Data();
                item.Outgoing = true;
                item.Complete = false;

                return item;
            }
            catch (Exception e)
            {
                logger.Warn("Core Windows ({0}) FAILED to create new transfer set item due to {1}", this.GetHashCode(), e.ToString());
                return null;
            }
        }

        /// <summary>
        /// In-memory variant: it carries the buffer and its SHA1 with no path, size or URI, and
        /// uses resourceName as the identifier unchanged.
        /// </summary>
        private TransferSetItem NewTransferSetItem(byte[] data, string resourceName, uint index, uint total)
        {
            try
            {
                TransferSetItem item = new TransferSetItem();
                item.Identifier = resourceName;
                item.Index = index;
                item.Total = total;
                item.FileData = data;
                item.Sum = data.SHA1Data();
                item.Outgoing = true;
                item.Complete = false;
                
                return item;
            }
            catch (Exception e)
            {
				logger.Warn("Core Windows ({0}) FAILED to create new transfer set item due to {1}", this.GetHashCode(), e.ToString());
                return null;
            }
        }
        
		/// <summary>
		/// True only when the install path is known and the marker file does not exist. Any failure
		/// returns false, so the prompt is skipped rather than repeated.
		/// </summary>
		private static bool ShallApplyUpdatePatch()
		{
			try
			{
				string appInstallPath = StorageManager.Instance.AppInstallPath;
				if (string.IsNullOrEmpty(appInstallPath))
				{
					logger.Error("FAILED to get app install directory path");
					return false;
				}

				string updatePatchFilePath = Path.Combine(appInstallPath, "patch");
				return File.Exists(updatePatchFilePath) ? false : true;
			}
			catch (Exception e)
			{
				logger.Error("FAILED to apply update patch due to {0}", e.ToString());
			}

			return false;
		}

		/// <summary>
		/// Creates the marker file if it is missing. Its content is the app version plus a suffix,
		/// but ShallApplyUpdatePatch checks only that the file exists.
		/// </summary>
		private static void MarkUpdatePatchApplied()
		{
			try
			{
				string appInstallPath = StorageManager.Instance.AppInstallPath;
				if (string.IsNullOrEmpty(appInstallPath))
				{
					logger.Error("FAILED to get app install directory path");
					return;
				}

				string updatePatchFilePath = Path.Combine(appInstallPath, "patch");
				if (!File.Exists(updatePatchFilePath))
				{
					File.WriteAllText(updatePatchFilePath, ApplicationInfo.AppVersion + "-update_patch");
				}
			}
			catch (Exception e)
			{
				logger.Error("FAILED to mark update patch applied due to {0}", e.ToString());
			}
		}

		/// <summary>
		/// Returns the stored entry equal to the given device, which carries the saved
		/// LastConnectionState, or null if the device is not pending.
		/// </summary>
		private Core.DeviceInfo DevicePendingToBeMounted(Core.DeviceInfo device)
		{
            if (device == null)
                return null;

			lock(syncLock)
			{
                int index = devicesToBeMounted.IndexOf(device);
                if (index != -1)
                {
                    return devicesToBeMounted[index];
                }

				return null;
			}
		}

        /// <summary>
        /// Null counts as mounted, so callers skip it. Otherwise a device is mounted exactly when a
        /// node exists for its uuid.
        /// </summary>
        private bool DeviceAlreadyMounted(Core.DeviceInfo device)
        {
            if (device == null)
                return true;
            
            return this.filesystemNodeManager.Value.NodeWithId(device.Uuid) != null;
        }

		/// <summary>
		/// Allows a restore only when the saved connection type matches how the device is found
		/// now: saved WiFi and found without USB, or saved USB and found over USB. Any other saved
		/// state, the default included, returns false.
		/// </summary>
		private bool ShallMountBackupDevice(Core.DeviceInfo backupDevice, Core.DeviceInfo foundDevice)
		{
			if (backupDevice == null || foundDevice == null)
				return false;

			// A device without a peer id counts as not on USB, so a WiFi backup entry matches it.
			bool foundUsbConnection = (foundDevice.PeerId != null && foundDevice.PeerId.UsbConnection);

			// mount as was connected by WiFi before && found by WiFi, or mount as was connected by USB before && found by USB
			return (backupDevice.LastConnectionState == Core.DeviceInfo.LastConnection.LastConnectionValidOverWiFi && !foundUsbConnection) ? true : 
				   (backupDevice.LastConnectionState == Core.DeviceInfo.LastConnection.LastConnectionValidOverUSB && foundUsbConnection) ? true : 
				   false;
		}

        /// <summary>
        /// Sends a pairing request through the core. On acceptance the second callback value
        /// carries the device's feature list as JSON; on rejection it carries the reject reason,
        /// and the device is then disconnected.
        /// </summary>
        private void InitiatePairingToDevice(Core.DeviceInfo device)
        {
			logger.Debug("Core Windows ({0}) sends pairing request to device ({1})", GetHashCode(), device.DisplayName);
			core.InitiatePairingToDevice(device,
				(accepted, rejectReason) =>
				{
					if (accepted)
					{
						// With BLE supported and powered on, a keep-alive is started to check the
						// device's Bluetooth link. StartBackgroundKeepAlive retries it on failure.
						if (SystemInfo.SupportBLE)
						{
							logger.Info("Core Windows ({0}) pairing to device ({1}) is ACCEPTED", GetHashCode(), device.DisplayName);

							if (BLEManager.Instance.State == BLEManager.BLEState.PoweredOn)
							{
								// verify device's bluetooth link is working
								BLEInfo info = new BLEInfo();
								info.Name = device.DisplayName;
								info.ServiceId = device.Uuid;
								info.CharacteristicId = BG_KEEP_ALIVE_CHARACTERISTIC_ID;

								this.StartBackgroundKeepAlive(info);
							}
						}
						
						// Registration lets CoreShouldAcceptPairingRequestFromDevice accept this
						// device's own pairing requests during the session.
						SessionBasedAcceptWhitelist.Instance.RegisterDevice(device.Uuid, device);

						// create filesystem node
						string uuid = device.Uuid;
						string displayName = device.DisplayName;
						FuseFilesystem fuseFilesystem = new FuseFilesystem(uuid, displayName);
						FilesystemApp filesystemApp = new FilesystemApp(fuseFilesystem, this);

						// The node must be in the manager before Mount, since
						// FilesystemAppDidMount reads node.Device through the manager lookup.
						FilesystemNode node = new FilesystemNode(uuid, device, AvailableFeaturesFromJSONString(rejectReason), fuseFilesystem, filesystemApp);
						filesystemNodeManager.Value.AddNodeWithId(node, uuid);
						
						// mount device
						filesystemApp.Mount();
					}
					else
					{
						logger.Info("Core Windows ({0}) pairing to device ({1}) is REJECTED", GetHashCode(), device.DisplayName);

						// show alert
						string caption = null;
						string message = null;

                        // The payload is "reason" or "reason:detail"; "mounted:OtherPC" selects
                        // the already-mounted alert with "OtherPC" as detail. An unknown reason
                        // sets no caption, so no alert appears, but the disconnect below still
                        // runs.
                        string[] rejectPayload = rejectReason.Split(new char[]{ ':' });
                        if (rejectPayload.Count() > 0)
                        {
                            // string.Equals here is an ordinal, case-sensitive comparison.
                            if (CoreWindows.REJECT_REASON_MOUNT_REJECTED.Equals(rejectPayload[0]))
                            {
                                caption = Resources.ResourceManager.GetString("MountRejectedAlertTitle");
                                message = Resources.ResourceManager.GetString("MountRejectedAlertMessage");
                                message = string.Format(message, device.DisplayName, device.DisplayName);
                            }
                            else if (CoreWindows.REJECT_REASON_ALREADY_MOUNTED.Equals(rejectPayload[0]))
                            {
                                caption = Resources.ResourceManager.GetString("AlreadyMountedAlertTitle");
                                message = Resources.ResourceManager.GetString("AlreadyMountedAlertMessage");
                                message = string.Format(message, device.DisplayName, rejectPayload[1]);
                            }
                            else if (CoreWindows.REJECT_REASON_UPDATE_REQUIRED.Equals(rejectPayload[0]))
                            {
                                caption = Resources.ResourceManager.GetString("RequiredUpdateAlertTitle");
                                message = Resources.ResourceManager.GetString("RequiredUpdateAlertMessage");
                                message = string.Format(message, ApplicationInfo.AppName, ApplicationInfo.AppName);
                            }
                        }

                        if (!string.IsNullOrEmpty(caption) && !string.IsNullOrEmpty(message))
                        {
                            NotificationManager.Instance.ShowMountRequestRejectedAlert(caption, message);
                        }
				
						logger.Info("Core Windows ({0}) will disconnect from device ({1})", GetHashCode(), device.DisplayName);
						// A rejected device is disconnected so it does not stay connected without
						// a mount.
						core.DisconnectFromDevice(device, () => 
						{
							logger.Info("Core Windows ({0}) did disconnect from device ({1})", GetHashCode(), device.DisplayName);
						});
					}
				});
        }

		/// <summary>
		/// Starts the BLE keep-alive. Success clears the device's broken flags; failure stops the
		/// link and, after 250 ms, starts it again while the device still has a node, so retries
		/// continue until it is ejected.
		/// </summary>
		private void StartBackgroundKeepAlive(BLEInfo info)
		{
			BLECore.BackgroundKeepAliveCompleteAction bgAction = new BLECore.BackgroundKeepAliveCompleteAction((error, bleInfo) => 
			{
				if (string.IsNullOrEmpty(error))
				{
					logger.Info("Core Windows ({0}) started bg keep alive with device ({1})", this.GetHashCode(), bleInfo.Name);

					this.RemoveBleBrokenDevice(info.Name);
					this.RemoveBleBrokenAlertedForDevice(info.Name);
				}
				else
				{
					logger.Error("Core Windows ({0}) FAILED to start bg keep alive with device ({1}) due to {2}", this.GetHashCode(), bleInfo.Name, error);

					// Only this exact status text, ignoring case, marks the link as broken, which
					// leads to the one-time alert on the next metadata request. Other errors are
					// retried silently.
					if (error.Equals("write status: Unreachable", StringComparison.OrdinalIgnoreCase))
					{
						this.AddBleBrokenDevice(info.Name);
					}

					Task.Delay(250).ContinueWith(t =>
					{
						this.bluetoothCore.StopBackgroundKeepAlive(info, completionAction: null);

						// schedule a retry given it's still being mounted
						FilesystemNode node = this.filesystemNodeManager.Value.NodeWithId(info.ServiceId);
						// ServiceId holds the device uuid, which is also the node key, so ejecting
						// the device ends the retry loop.
						if (node != null)
							this.StartBackgroundKeepAlive(info);
					});
				}
			});

			this.bluetoothCore.StartBackgroundKeepAlive(info, bgAction);
		}

        /// <summary>
        /// Runs the background update. alert is true only for a check the user asked for, so the
        /// automatic check at start stays silent when no update exists. The tray's checking
        /// indicator is cleared in every outcome.
        /// </summary>
        private void UpdateAppInBackground(bool alert = false)
        {
            // request app update
            logger.Info("Core Windows ({0}) will update the app", GetHashCode());
            // The updated flag chooses between the restart prompts and the up-to-date path;
            // oldVersion and newVersion feed the app-updated alert.
            SquirrelUpdate.Instance.UpdateApp(null, (updated, oldVersion, newVersion, context) =>
            {
                if (updated)
                {
                    logger.Info("Core Windows ({0}) did update the app", GetHashCode());
					// IsRestartRequiredAfterAppUpdate returns true, so after an update the
					// restart-computer prompt is shown and the restart-app branch is not reached.
					if (IsRestartRequiredAfterAppUpdate())
					{
						NotificationManager.Instance.ShowAppUpdatedRestartAlert(null, (bool yes, object c) =>
						{
							if (yes) SquirrelUpdate.Instance.RestartComputer();
						});
					}
					else
					{
                        NotificationManager.Instance.ShowAppUpdatedAlert(oldVersion, newVersion, null, (bool yes, object c) =>
                        {
                            if (yes) SquirrelUpdate.Instance.RestartApp();
                        });
					}
                }
                else
                {
                    logger.Info("Core Windows ({0}) did not update the app", GetHashCode());
                    
                    // suppress up to date alert for automatic background update
                    if (alert)
                    {
                        NotificationManager.Instance.ShowAppUpToDateAlert(ApplicationInfo.AppVersion);
                    }
                }
                // hide check for update indicator
                this.systemTrayApp.DidCheckForUpdates();
            });
        }

		private bool IsRestartRequiredAfterAppUpdate()
		{
			return true;
		}

        /// <summary>
        /// Parses a response body as a JSON array of metadata strings. Bad JSON returns null, and
        /// callers then skip their loop.
        /// </summary>
        private string[] MetadataStringsFromAMPResponse(string content)
        {
            try
            {
                return JsonConvert.DeserializeObject<string[]>(content);
            }
            catch (Exception e)
            {
                logger.Warn("Problem de-serializing JSON string {0} due to {1}", content, e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds the read-request body as a JSON object with one key, treating null as an empty
        /// list. ["a","b"] gives {"compactMetadataList":["a","b"]}, and null gives
        /// {"compactMetadataList":[]}.
        /// </summary>
        private string AMPRequestContentFromCompactMetadataList(List<string> compactMetadataList)
        {
            if (compactMetadataList == null)
                compactMetadataList = new List<string>();

            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["compactMetadataList"] = compactMetadataList;

            try
            {
                return JsonConvert.SerializeObject(payload);
            }
            catch (Exception e)
            {
                logger.Warn("Problem serializing {0} to JSON string due to {1}", payload.PrettyPrint(), e.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Labels for the connection switch alert; any type other than WiFi and USB yields an empty
        /// string.
        /// </summary>
        private string ConnectionTypeString(Core.Core.ConnectionType connectionType)
        {
            string type = string.Empty;
            switch (connectionType)
            {
                case Core.Core.ConnectionType.WiFi:
                    type = "WiFi";
                    break;
                case Core.Core.ConnectionType.USB:
                    type = "USB";
                    break;
                default:
                    break;
            }

            return type;
        }

		/// <summary>
		/// The network counts as available unless some reachability is NotReachable, so an empty
		/// list also counts as available.
		/// </summary>
		private bool HasNetwork()
		{
			List<NetworkReachability.ReachabilityType> reachabilities = NetworkReachability.Instance.Reachabilities;
			bool proceedable = true;
			foreach (NetworkReachability.ReachabilityType rt in reachabilities)
			{
				if (rt == NetworkReachability.ReachabilityType.NotReachable)
				{
					proceedable = false;
					break;
				}
			}

			return proceedable;
		}
		
		/// <summary>
		/// Called from the reachability handler when no interface is unreachable. It re-pairs
		/// pending backed-up devices that are nearby.
		/// </summary>
		private void NetworkRecovered()
		{
			// assuming desktop's mDNS server never dies, hence won't be restarted.
			this.ValidateProducts();

			this.RestoreMountedDevices(this.devicesToBeMounted);
		}

		/// <summary>
		/// Unmounts every node that has a device, then deletes all nodes in one call rather than
		/// waiting for each unmount callback.
		/// </summary>
		private void NetworkBroken()
		{
			// force back to filesystem nodes
			var nodes = this.filesystemNodeManager.Value.AllNodes();
			foreach (FilesystemNode node in nodes)
			{
				if (node.Device != null)
				{
                    logger.Info("Core Windows ({0}) will eject device ({1}) due to broken network", GetHashCode(), node.Device.DisplayName);
					node.FilesystemApp.Unmount();
				}
			}

			this.filesystemNodeManager.Value.DeleteAllNodes();
		}

		/// <summary>
		/// True when the files storage directory exists and has at least one subdirectory.
		/// </summary>
		private bool HasCacheDirectories()
		{
			var paths = CacheDirectoryPaths();
			return (paths != null && paths.Count() > 0);
		}

		/// <summary>
		/// Each subdirectory of the files storage path is one cache directory. Returns null if the
		/// path is unset, missing, or cannot be listed.
		/// </summary>
		private string[] CacheDirectoryPaths()
		{
			string filesPath = StorageManager.Instance.FilesStoragePath;
			if (string.IsNullOrEmpty(filesPath))
				return null;

			if (!Directory.Exists(filesPath))
				return null;

			try
			{
				return Directory.GetDirectories(filesPath);
			}
			catch (Exception e)
			{
				logger.Warn("Problem getting sub-directories in cache directory due to {0}", e.ToString());
				return null;
			}
		}

		/// <summary>
		/// Recursive sum of file lengths. An exception ends the walk at that level, and the sum
		/// gathered so far is returned.
		/// </summary>
		private long ComputeDirectorySize(string path)
		{
			long size = 0;

			try
			{
				if (!Directory.Exists(path))
					return size;

				// add up file sizes
				foreach (string file in Directory.GetFiles(path))
				{
					if (File.Exists(file))
					{
						FileInfo info = new FileInfo(file);
						size += info.Length;
					}
				}

				// add up sub-directory sizes
				foreach (string subDir in Directory.GetDirectories(path))
				{
					size += this.ComputeDirectorySize(subDir);
				}
			}
			catch (Exception e)
			{
				logger.Warn("Problem getting cache size due to {0}", e.ToString());
			}

			return size;
		}

        /// <summary>
        /// Deletes every cache subdirectory recursively, logging any that fail. It then clears the
        /// pending flag and refreshes the size label if the preferences window is open.
        /// </summary>
        private void ClearCache()
        {
            string[] paths = CacheDirectoryPaths();
            if (paths == null)
                return;

			// remove thumbnail caches
            foreach (string path in paths)
            {
                try
                {
                    Directory.Delete(path, true);
                }
                catch (Exception e)
                {
                    logger.Warn("Problem deleting cache sub-directory {0} due to {1}", path, e.ToString());
                }
            }

            // Reset even when some deletes failed, so the user can ask again.
            clearCachePending = false;

            if (this.preferencesWindow != null)
                this.preferencesWindow.RefreshCacheSizeLabel();
        }

		/// <summary>
		/// Zips the log directory into the temp folder and returns the archive path. It returns an
		/// empty string if no file target is found or zipping fails.
		/// </summary>
		private string RetrieveLogFilesArchive()
		{
			// The target is looked up by the name "logfile" in the current NLog configuration; a
			// missing name leaves logTarget null and the loop below does not run.
			NLog.Targets.Target logTarget = NLog.LogManager.Configuration.FindTargetByName("logfile");
			NLog.LogEventInfo eventInfo = new NLog.LogEventInfo{ Level = NLog.LogLevel.Debug };

			string logsArchivePath = string.Empty;
			try
			{
				// sigh.. we swimming thru NLog API ok? Not sure why there's such complexity
				int depth = 5;
				NLog.Targets.FileTarget target = null;
				// The named target may be wrapped by NLog wrapper targets. This unwraps at most
				// five levels looking for the FileTarget.
				while (target == null && logTarget != null && logTarget is NLog.Targets.Wrappers.WrapperTargetBase && depth > 0)
				{
					target = (logTarget as NLog.Targets.Wrappers.WrapperTargetBase).WrappedTarget as NLog.Targets.FileTarget;
					logTarget = (logTarget as NLog.Targets.Wrappers.WrapperTargetBase).WrappedTarget;
                    depth--;
				}

				if (target == null)
				{
					logger.Warn("Problem retrieving log files due to log target casting problem");
					return logsArchivePath;
				}

                // Rendering the file-name layout with a debug-level event gives the current log
                // file path, and its directory is what gets zipped.
                string fullLogFilePath = Path.GetFullPath(target.FileName.Render(eventInfo));
				string logDirPath = Path.GetDirectoryName(fullLogFilePath);
                if (Directory.Exists(logDirPath))
                {
                    // Slashes in the short date are replaced with "-" so it can be used in a file
                    // name. The date format follows the current culture.
                    string logArchiveFile = string.Format("LogFiles-{0}.zip", DateTime.Now.ToShortDateString().Replace("/","-"));
                    logsArchivePath = Path.Combine(Path.GetTempPath(), logArchiveFile);
                    // Uses fastest compression and stores the files without the log directory
                    // itself as a root entry.
                    ZipFile.CreateFromDirectory(logDirPath, logsArchivePath, System.IO.Compression.CompressionLevel.Fastest, false);
                }
			}
			catch (Exception e)
			{
				logger.Warn("Problem retrieving log files due to {0}", e.ToString());
			}

			return logsArchivePath;
		}

		/// <summary>
		/// Everything except the root "/" and paths starting with "/Drive" counts as photo content.
		/// StartsWith matches any prefix, so "/DriveX" is also non-photo.
		/// </summary>
		private bool IsPhotoResourcePath(string resourcePath)
		{
            if (resourcePath.Equals("/") || resourcePath.StartsWith("/Drive"))
            {
				return false;
            }
            else
            {
                return true;
            }
		}

		/// <summary>
		/// Two-stage timeout. The first expiry (unmount false) shows the alert and arms a 5000 ms
		/// follow-up watchdog with unmount true; the second expiry unmounts the volume on a
		/// thread-pool task. Missing user info, uuid or node ends the chain.
		/// </summary>
		private void HandlePhotoAccessTimeout(Watchdog wd)
		{
			if (wd == null || wd.UserInfo == null)
				return;

			string uuid = null;
			bool unmount = false;
			object v;
			if (wd.UserInfo.TryGetValue("uuid", out v))
				uuid = (string)v;
			if (string.IsNullOrEmpty(uuid))
				return;

			// Convert.ToBoolean unboxes the bool stored in UserInfo.
			if (wd.UserInfo.TryGetValue("unmount", out v))
				unmount = Convert.ToBoolean(v);

			FilesystemNode node = this.filesystemNodeManager.Value.NodeWithId(uuid);
			if (node == null)
				return;

			if (!unmount)
			{
                // The 5 shown to the user is PHOTO_ACCESS_TIMEOUT_ACK, 5000 ms, in seconds.
                NotificationManager.Instance.ShowPhotoAccessTimeoutAlert(node.FilesystemApp.VolumeLabel, 5);

				// request tunnel to unmount yet, only after the last ack check (get maximum opportunity for tunnel activities to finish if any)
				Watchdog newWd = new Watchdog(PHOTO_ACCESS_TIMEOUT_ACK, (x) =>
				{
					this.HandlePhotoAccessTimeout(x);
				});
				newWd.UserInfo = new Dictionary<string, object>(){ { "uuid", uuid },{ "unmount", true } };

				lock (this.photoAccessWatchdogs)
				{
					this.photoAccessWatchdogs.Set(uuid, newWd);
				}

				newWd.Start();
			}
			else
			{
				// unmount by request & yield now
                Task.Run(()=> 
				{
					logger.Info("Core Windows ({0}) will unmount ({1}) due to photo access timeout", GetHashCode(), node.FilesystemApp.VolumeLabel);
					node.FilesystemApp.Unmount();
				});
			}
		}

		/// <summary>
		/// Moves the log archive to the desktop and opens a mailto URL whose body names that file.
		/// If no archive was created, nothing happens.
		/// </summary>
		private void HandleFeedback()
		{
			string feedbackFilePath = this.RetrieveLogFilesArchive();
			if (File.Exists(feedbackFilePath))
			{
                try
                {
                    string desktopDirPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    string fileName = Path.GetFileName(feedbackFilePath);
                    string destPath = Path.Combine(desktopDirPath, fileName);
                    // File.Move throws when the destination exists, so an older archive with the
                    // same name is deleted first.
                    if (File.Exists(destPath))
                        File.Delete(destPath);
                    File.Move(feedbackFilePath, destPath);

                    string feedbackMailBody = string.Format(Resources.FeedbackEmailBody, fileName);
                    string url = string.Format("mailto:{0}?subject={1}&body={2}", Resources.FeedbackEmailAddress, Resources.FeedbackEmailSubject, feedbackMailBody);
                    // Process.Start hands the mailto URL to the system's default handler for that
                    // scheme.
                    Process.Start(url);
                }
                catch (Exception e)
                {
                    logger.Warn("Problem starting email client due to {0}", e.ToString());
				}
			}
		}

		/// <summary>
		/// Creates the Windows firewall policy COM object and looks up a rule by name. Any failure,
		/// including a failed lookup, is logged and reported as false.
		/// </summary>
		private bool IsFirewallRuleAdded()
		{
			bool isEnabled = false;

			try
			{
				Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
				NetFwTypeLib.INetFwPolicy2 policy2 = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(type);
				INetFwRule2 rule = (INetFwRule2)policy2.Rules.Item("airmount.exe");
				isEnabled = (rule != null);
			}
			catch (Exception e)
			{
				logger.Warn("Problem reading firewall rule due to {0}", e.ToString());
			}

			return isEnabled;
		}

		private void ValidateProducts()
		{
		}

        /// <summary>
        /// Increments only an existing counter. IsMountRetryCounterExhausted creates counters at 0,
        /// so a volume must be checked before it is incremented.
        /// </summary>
        private void IncrementMountRetryCounter(string volumeUuid)
        {
            if (string.IsNullOrEmpty(volumeUuid))
                return;

            lock (this.mountRetryCounters)
            {
                int retry = 0;
                if (this.mountRetryCounters.TryGetValue(volumeUuid, out retry))
                {
                    retry++;
                    this.mountRetryCounters.Set(volumeUuid, retry);
                }
            }
        }

        /// <summary>
        /// Returns true for an empty uuid. A new volume gets a counter of 0 and false; otherwise it
        /// is true once the count reaches MAX_NUMBER_OF_MOUNT_RETRY. With 3, the checks see 0, 1
        /// and 2 (false, each followed by an increment), then 3 (true).
        /// </summary>
        private bool IsMountRetryCounterExhausted(string volumeUuid)
        {
            if (string.IsNullOrEmpty(volumeUuid))
                return true;

            lock (this.mountRetryCounters)
            {
                int retry = 0;
                if (this.mountRetryCounters.TryGetValue(volumeUuid, out retry))
                    return retry >= CoreWindows.MAX_NUMBER_OF_MOUNT_RETRY;

				this.mountRetryCounters.Set(volumeUuid, 0);
				return false;
            }
        }

        /// <summary>
        /// Removing the counter makes the next failure start a new round of retries.
        /// </summary>
        private void ClearMountRetryCounter(string volumeUuid)
        {
            if (string.IsNullOrEmpty(volumeUuid))
                return;

            lock (this.mountRetryCounters)
            {
                this.mountRetryCounters.Remove(volumeUuid);
            }
        }

        private void ClearAllMountRetryCounters()
        {
            lock (this.mountRetryCounters)
            {
                this.mountRetryCounters.Clear();
            }
        }

        /// <summary>
        /// Parses a JSON string array. Empty input or bad JSON yields null, which callers treat as
        /// no features.
        /// </summary>
        private string[] AvailableFeaturesFromJSONString(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
                return null;

            try
            {
                return JsonConvert.DeserializeObject<string[]>(jsonString);
            }
            catch (Exception e)
            {
                logger.Warn("Problem decoding available features due to {0}", e.ToString());
                return null;
            }
        }

		/// <summary>
		/// Linear search for the no-limit feature name. A null node or feature list means the limit
		/// applies.
		/// </summary>
		private bool HasFeaturePhotoAccessNoLimit(FilesystemNode node)
		{
			if (node == null || node.AvailableFeatures == null)
				return false;

			bool hasFeature = false;
			foreach (string feature in node.AvailableFeatures)
			{
				if (feature.Equals(FEATURE_PHOTO_ACCESS_NO_LIMIT))
				{
					hasFeature = true;
					break;
				}
			}

			return hasFeature;
		}

		/// <summary>
		/// Logs each reported network, then either restores devices or tears down every mount,
		/// depending on whether any interface is unreachable.
		/// </summary>
		private void NetworkReachability_NetworkReachabilityChanged(object sender, NetworkReachabilityChangedEventArgs e)
		{
            var infos = e.NetworkInfos;
            var reachabilities = new List<NetworkReachability.ReachabilityType>(infos.Keys);
            foreach (NetworkReachability.ReachabilityType reachability in reachabilities)
            {
                logger.Info("Core Windows ({0}) is notified of reachability ({1}) network info ({2})", GetHashCode(), reachability, infos[reachability].ToString());
            }
            
			// check if broken networking interfaces are recovered. If so, drive proceed manual mounting of devices being loaded from persistence.
			if (HasNetwork())
			{
				// Runs again on every qualifying reachability change; devices that are already
				// mounted are skipped there.
				NetworkRecovered();
			}
			else
			{
				NetworkBroken();
			}
		}

		/// <summary>
		/// Tracks USB manager status: power-off resets timeSinceWake, repeated connection refusals
		/// trigger restarts, and power-on clears the refusal count.
		/// </summary>
		private void UsbManager_UsbManagerStatusUpdated(object sender, UsbManagerStatusEventArgs e)
		{
			logger.Info("Core Windows ({0}) USB manager state changed to ({1})", GetHashCode(), e.Status);

			switch (e.Status)
			{
				case UsbManager.StatusType.StatusPoweredOff:

					// consider power cycle
					lock (syncLock)
					{
						// A power cycle is treated like a wake, so connection switches right after
						// it are cancelled.
						this.timeSinceWake = DateTime.Now;
					}
					
					break;

				// With a maximum of 3, refusals 1 to 3 each raise the counter and restart the USB
				// manager after one second. The fourth sees 3, resets the counter, and restarts
				// after 30 seconds only if the service is installed and running.
				case UsbManager.StatusType.StatusConnectionRefused:
					
					// query windows service states
					// as the symptom is only observed when we failed to connect to the daemon. Possibly it's failed to start.
					if (this.usbmuxDaemonConnectionRetryCounter == MAX_NUMBER_OF_USBMUXD_CONNECTION_RETRY)
					{
						// reset retry count
						this.usbmuxDaemonConnectionRetryCounter = 0;

						// If the service is missing or stopped, only a warning is logged and no
						// restart is scheduled here.
						if (WindowsServiceBrowser.Instance.IsServiceInstalled(AMDS_SERVICE_NAME))
						{
							if (WindowsServiceBrowser.Instance.IsServiceRunning(AMDS_SERVICE_NAME))
							{
								logger.Warn("Problem trying to connect to usbmux daemon. Will retry after {0} milliseconds later", DELAY_BEFORE_RETRY_USBMUXD_CONNECTION);
								Task.Delay(DELAY_BEFORE_RETRY_USBMUXD_CONNECTION).ContinueWith(t => 
								{
									logger.Info("Will restart USB manager");
									this.core.RestartUsbManager();
								});
							}
							else
							{
								logger.Warn("Problem trying to connect to usbmux daemon. {0} is not running!", AMDS_SERVICE_NAME);
							}
						}
						else
						{
							logger.Warn("Problem trying to connect to usbmux daemon. iTunes is not installed!");
						}
					}
					else
					{
                        this.usbmuxDaemonConnectionRetryCounter++;
                        Task.Delay(1000).ContinueWith(t => this.core.RestartUsbManager());
					}
					break;

				case UsbManager.StatusType.StatusPoweredOn:

					// reset retry count
					this.usbmuxDaemonConnectionRetryCounter = 0;

					break;
				
				default:
					break;
			}
		}

		/// <summary>
		/// A remove-all event finishes a pending cache clear, since the devices were ejected for
		/// it, and it stops the explorer monitor started on mount.
		/// </summary>
		private void FilesystemNodeManager_FilesystemNodeManagerUpdated(object sender, FilesystemNodeManagerUpdatedEventArgs e)
		{
            logger.Info("Core Windows ({0}) is notified of filesystem node change {1}:{2}", GetHashCode(), e.Action, e.NodeId);

            if (this.clearCachePending && e.Action == FilesystemNodeManagerUpdatedEventArgs.ActionType.RemoveAllAction)
                this.ClearCache();

			// stop Windows explorer monitoring
			if (e.Action == FilesystemNodeManagerUpdatedEventArgs.ActionType.RemoveAllAction)
				FileExplorerMonitor.SharedInstance.Stop();			
		}

		/// <summary>
		/// Clearing the field lets SystemTrayAppOpensPreferences create a new window next time
		/// instead of activating a closed one.
		/// </summary>
		private void PreferencesWindow_Closed(object sender, EventArgs e)
        {
			preferencesWindow.Closed -= PreferencesWindow_Closed;
			preferencesWindow = null;
        }

		/// <summary>
		/// Same pattern for the about window, so SystemTrayAppOpensAbout can open it again after it
		/// closes.
		/// </summary>
		private void AboutPanel_Closed(object sender, EventArgs e)
		{
			aboutPanel.Closed -= AboutPanel_Closed;
			aboutPanel = null;
		}

        #region ICoreDelegate
        void Core.ICoreDelegate.CoreDidStart(Core.Core core)
        {
            logger.Info("Core Windows ({0}) did start the core ({1})", GetHashCode(), core.GetHashCode());
        }

        /// <summary>
        /// Clearing core lets Start run again. Unless Stop was soft, the app then shuts down on the
        /// UI dispatcher thread.
        /// </summary>
        void Core.ICoreDelegate.CoreDidStop(Core.Core core)
        {
			logger.Info("Core Windows ({0}) did stop the core ({1})", GetHashCode(), core.GetHashCode());
            this.core = null;

            // exit if we don't have any core any more
            if (!this.softStop)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
					logger.Info("Core Windows ({0}) will exit the app", GetHashCode());
					System.Windows.Application.Current.Shutdown();
                });
            }
        }

        void Core.ICoreDelegate.CoreDidNotStop(Core.Core core)
        {
			logger.Warn("Core Windows ({0}) did fail to stop the core ({1})", GetHashCode(), core.GetHashCode());
        }

        /// <summary>
        /// Handles a new connection. A device pending restore is paired if it came over its saved
        /// connection type, and otherwise the switch is cancelled and the device disconnected. A
        /// device that is not pending is paired automatically only over USB.
        /// </summary>
        void Core.ICoreDelegate.CoreDidConnectToDevice(Core.Core core, Core.DeviceInfo device)
		{
			var peer = device.PeerId;
			if (peer == null)
				return;

			logger.Info("Core Windows ({0}) did connect to ({1}) via usb ({2})", GetHashCode(), device.DisplayName, peer.UsbConnection);

			// The pending entry, not the live device, carries the saved connection type compared
			// below.
			var pendingDevice = DevicePendingToBeMounted(device);
			if (pendingDevice != null)
			{
				if (ShallMountBackupDevice(pendingDevice, device))
				{
					// pending device is disconnected for a switch & now reconnected on preferred path, so we mount
					this.PairWithDevice(device);
					// The entry leaves the backup and the pending list; a successful mount writes
					// it back through BackupMountedDevice.
					this.RemoveMountedDeviceFromBackup(pendingDevice);
				}
				else
				{
					logger.Info("Core Windows ({0}) cancel connection to ({1}) as it's pending for different connection type", GetHashCode(), device.DisplayName);

					// pending device got connected on NOT preferred path: cancel switch else we play this back & forth game....ends up PA!
					core.RequestToCancelConnectionSwitch(device);

					// The disconnect is sent on a continuation 500 ms after the cancel request.
					Task.Delay(500).ContinueWith(t =>
					{
						logger.Info("Core Windows ({0}) will disconnect from device ({1})", GetHashCode(), device.DisplayName);
						core.DisconnectFromDevice(device, () =>
						{
							logger.Info("Core Windows ({0}) did disconnect from device ({1})", GetHashCode(), device.DisplayName);
						});
					});
				}
			}
			else
			{
				// A WiFi connection with no pending entry is left for the user or a restore to
				// mount.
				if (peer.UsbConnection)
					this.PairWithDevice(device);
			}
		}

		void Core.ICoreDelegate.CoreDidDisconnectFromDevice(Core.Core core, Core.DeviceInfo device)
        {
			logger.Info("Core Windows ({0}) will eject device ({1}) as it is disconnected", GetHashCode(), device.DisplayName);
			this.EjectDevice(device);

            // After the eject, the device is removed from the session whitelist if it was
            // registered.
            if (SessionBasedAcceptWhitelist.Instance.DeviceRegistered(device.Uuid))
			{
				SessionBasedAcceptWhitelist.Instance.UnregisterDevice(device.Uuid);
			}
		}

		/// <summary>
		/// Unlike a plain disconnect, a whitelisted device is paired again two seconds later
		/// through RepairDevice. A device that is not registered is only ejected.
		/// </summary>
		void Core.ICoreDelegate.CoreDidEncounterErrorOnDevice(Core.Core core, Core.DeviceInfo device, string error)
        {
			core.DisconnectFromDevice(device, null);

			logger.Info("Core Windows ({0}) will eject device ({1}) due to connection error", GetHashCode(), device.DisplayName);
			this.EjectDevice(device);

            if (SessionBasedAcceptWhitelist.Instance.DeviceRegistered(device.Uuid))
            {
                SessionBasedAcceptWhitelist.Instance.UnregisterDevice(device.Uuid);
				logger.Info("Core Windows ({0}) will repair with device ({1})", GetHashCode(), device.DisplayName);
				this.RepairDevice(device);
			}
        }

		/// <summary>
		/// Returns false and cancels the switch when it comes within
		/// DELAY_BEFORE_ACCEPTING_USB_CONNECTION seconds of start or USB power-off. Otherwise it
		/// shows the switch alert and returns true before the user answers.
		/// </summary>
		bool Core.ICoreDelegate.CoreShouldSwitchDeviceConnection(Core.Core core, Core.DeviceInfo device, Core.Core.ConnectionType from, Core.Core.ConnectionType to)
        {
            DateTime time;

			lock (syncLock)
			{
                time = this.timeSinceWake;
			}

            // With timeSinceWake at t and a request at t + 1.5 s, timeDiff is 1.5, within 2.0, so
            // the switch is cancelled.
            double timeDiff = (DateTime.Now - time).TotalSeconds;
            if (timeDiff <= DELAY_BEFORE_ACCEPTING_USB_CONNECTION)
            {
				// cancel & skip any immediate switch after wake
				logger.Info("Core Windows ({0}) will skip connection switch to ({1}) on startup", GetHashCode(), device.DisplayName);
				core.RequestToCancelConnectionSwitch(device);
                return false;
            }

            string fromConnection = ConnectionTypeString(from);
            string toConnection = ConnectionTypeString(to);

            NotificationManager.Instance.ShowConnectionSwitchAlert(
				device,
				fromConnection,
				toConnection,
				null,
				(bool yes, object context) =>
				{
					if (yes)
					{
						logger.Info("Core Windows ({0}) will eject device ({1}) on connection switch", GetHashCode(), device.DisplayName);
						// Yes drops the device from the backup and ejects it. The unmount callback
						// then unpairs with the switch flag and confirms the switch after
						// disconnecting.
						this.RemoveMountedDeviceFromBackup(device);
						this.EjectDevice(device);
					}
					else
					{
						// device would be disconnected by protocol: cold transition
						Task.Run(() =>
						{
							logger.Info("Core Windows ({0}) cancel connection switch to ({1})", GetHashCode(), device.DisplayName);
							core.RequestToCancelConnectionSwitch(device);
						});
					}
				});

			// true only means the alert was shown; the user's answer is handled later in the
			// callback above.
			return true;
        }

        void Core.ICoreDelegate.CoreWillSwitchDeviceConnection(Core.Core core, Core.DeviceInfo device, Core.Core.ConnectionType from, Core.Core.ConnectionType to)
        {
        }

		/// <summary>
		/// Only pushed sets have their incoming data written to disk. Items for filesystem reads
		/// are handed over in memory.
		/// </summary>
		bool Core.ICoreDelegate.CoreShouldWriteIncomingFileDataForTransferSet(Core.Core core, TransferSet set)
        {            
			// write incoming file data only for push transfer set
			return set.Pushed;
        }

        /// <summary>
        /// Saves one received item. For a pushed set the temp file is moved into the user's
        /// Pictures folder. Otherwise, on the data queue, it is saved as a thumbnail when the
        /// logical URL has an image size, or passed to the node as file content. Each branch ends
        /// by calling completionAction.
        /// </summary>
        void Core.ICoreDelegate.CoreSavesReceivedTransferSetItem(Core.Core core, TransferSetItem item, Core.SaveReceivedItemCompletionAction completionAction)
        {
			// branch off transfer set
            TransferSet set = core.TransferSetManager.TransferSetWithIdentifier(item.TransferSetIdentifier);
            // The set is found by the item's set identifier, and its target must be a DeviceInfo;
            // either missing ends with an error.
            Core.DeviceInfo device = set?.Target as Core.DeviceInfo;
            if (set == null || device == null)
            {
                logger.Warn("Core Windows ({0}) will not save incoming transfer set item as either set/device is missing", this.GetHashCode());
                completionAction?.Invoke("either set/device is missing");
                return;
            }

			string saveError = null;


			// Calls the explicit interface method through the singleton, since it is not reachable
			// on this directly.
			if (((Core.ICoreDelegate)Instance).CoreShouldWriteIncomingFileDataForTransferSet(core, set))
			{
                // file was pushed: save file
                if (set.Pushed)
                {
                    string filePath = item.FilePath;
                    string fileName = string.Empty;
                    string destPath = string.Empty;

                    try
                    {
                        fileName = Path.GetFileName(filePath);
                        // An existing file of the same name in Pictures is deleted first, then
                        // replaced by the moved file.
                        destPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), fileName);
                        logger.Info("Core Windows ({0}) will save {1} to {2}", GetHashCode(), fileName, destPath);
                        if (File.Exists(destPath))
                            File.Delete(destPath);
                        File.Move(filePath, destPath);

                        // remove temp file
                        Directory.Delete(Path.GetDirectoryName(filePath));
                    }
                    catch (Exception e)
                    {
                        saveError = string.Format("failed to save incoming file {0} to {1}", fileName, destPath);
						logger.Warn("Core Windows ({0}) FAILED to save incoming file ({1}) to ({2}) due to {3}", GetHashCode(), fileName, destPath, e.ToString());

						// A non-recursive delete succeeds only if the temp directory is empty
						// after the move. On any failure the directory is deleted recursively,
						// file included, and saveError is reported.
						Directory.Delete(Path.GetDirectoryName(filePath), true);
                    }
                }
                
                completionAction?.Invoke(saveError);
            }
            else
            {
				// Runs on the data queue with the data cancel token. Up to five items run at once,
				// and queued items are dropped after Stop.
				Task.Factory.StartNew(() =>
				{
                    Url logicalUrl = new Url(item.Identifier);
                    LogicalUrlCoder coder = new LogicalUrlCoder(logicalUrl);

                    // should save thumbnail if the resource is rendering image
                    // else, we should try to update the file cache for the node
                    if (coder.HasImageSize())
                    {
                        // The thumbnail is saved to storage first. The FilesystemApp receives the
                        // saved file URI, and completion waits for this save callback.
                        StorageManager.Instance.SaveThumbnailDataFromDevice(device.Uuid, item.FileData, logicalUrl, (success, fileUri, e) => 
                        {
							string error = null;
							if (success)
							{
								FilesystemNode node = this.filesystemNodeManager.Value.NodeWithId(device.Uuid);
								if (node != null)
								{
									logger.Info("Core Windows ({0}) did receive thumbnail of ({1}) from ({2})", GetHashCode(), coder.ResourcePath, device.DisplayName);
									node.FilesystemApp.ReceiveThumbnail(fileUri, logicalUrl);
								}
								else
								{
									logger.Warn("Core Windows ({0}) discards thumbnail of ({1}) due to missing filesystem node", GetHashCode(), coder.ResourcePath);
									error = "missing filesystem node";
								}
							}
							else
							{
								error = e;
								logger.Warn("Core Windows ({0}) FAILED to save thumbnail of ({1}) due to {2}", GetHashCode(), coder.ResourcePath, e);
							}

							completionAction?.Invoke(error);
						});
                    }
                    else
                    {
                        // File content goes straight to the FilesystemApp as bytes, with nothing
                        // saved to disk here.
                        string error = null;
                        FilesystemNode node = this.filesystemNodeManager.Value.NodeWithId(device.Uuid);
                        if (node == null)
                        {
                            error = "missing filesystem node";
                            logger.Warn("Core Windows ({0}) FAILED to process received file data ({1}) due to missing filesystem node", GetHashCode(), coder.ResourcePath);
                        }
                        else
                        {
                            logger.Info("Core Windows ({0}) did read content of ({1}) at offset ({2}) length ({3}) from ({4})", GetHashCode(), coder.ResourcePath, coder.Offset, coder.Length, node.FilesystemApp.VolumeLabel);
                            node.FilesystemApp.ReceiveData(item.FileData, logicalUrl);
                        }
                        
                        completionAction?.Invoke(error);
                    }

				}, dataCancelSource.Token, TaskCreationOptions.None, dataQueue);
			}
        }

        void Core.ICoreDelegate.CoreDidUpdateProgressForTransferSet(Core.Core core, float progress, string transferSetId)
        {
        }

        /// <summary>
        /// Shows an alert for an incoming push. Set creation is deferred into the preparation
        /// action, which is passed in the alert context together with the acceptance action and the
        /// device.
        /// </summary>
        void Core.ICoreDelegate.CoreDidReceiveIncomingTransferRequestFromDevice(Core.Core core, Core.DeviceInfo device, string transferSetId, bool mixedUTI, TransferRequestAcceptanceAction action)
        {
			// prepare transfer set: this does not block (allows fast write)
			Action preparation = () =>
			{
                // An existing set with the same identifier is reused, so running the action twice
                // adds no duplicate.
                TransferSet set = core.TransferSetManager.TransferSetWithIdentifier(transferSetId);
                if (set == null)
                {
					set = new TransferSet(transferSetId, device);
					set.Outgoing = false;
					set.SetDelegate = core;
					// Pushed makes CoreShouldWriteIncomingFileDataForTransferSet return true, so
					// this set's items are moved to the Pictures folder.
					set.Pushed = true;
					set.MixedUTI = mixedUTI;

					core.TransferSetManager.AddTransferSet(set);
                }
			};

            // show alert
            string title = Resources.ResourceManager.GetString("IncomingTransferRequestAlertTitle");
            string message = Resources.ResourceManager.GetString("IncomingTransferRequestAlertMessage");
            message = string.Format(message, device.DisplayName);

            // create alert context
            Dictionary<string, object> context = new Dictionary<string, object>();
            context["acceptanceAction"] = action;
            context["transferSetPreparationAction"] = preparation;
			context["device"] = device;

			NotificationManager.Instance.ShowIncomingTransferRequestAlert(title, message, context);
		}

        void Core.ICoreDelegate.CoreDidReceiveDisconnectRequestFromDevice(Core.Core core, Core.DeviceInfo device)
        {
			logger.Debug("Core Windows ({0}) receives disconnect request from ({1})", GetHashCode(), device.DisplayName);
			
			// decline if any & still in progress or pending transfers
			uint in_progress_or_pending = core.TransferSetManager.CountCombinedForDevice(device);
			// Disconnects only when the device has no transfers in progress or pending. Otherwise
			// the request is ignored.
			if (in_progress_or_pending == 0)
			{
				logger.Info("Core Windows ({0}) will disconnect from ({1})", GetHashCode(), device.DisplayName);
				core.DisconnectFromDevice(device, () => 
				{
					logger.Info("Core Windows ({0}) did disconnect from ({1})", GetHashCode(), device.DisplayName);
				});
			}
        }

        void Core.ICoreDelegate.CoreDidEndTransferOnDevice(Core.Core core, Core.DeviceInfo device, bool complete)
		{
		}

		void Core.ICoreDelegate.CoreDidCompleteIncomingTransferSet(Core.Core core, TransferSet set)
		{
			logger.Info("Core Windows ({0}) did complete incoming transfer set{1}", GetHashCode(), set.Pushed ? " for push" : "");

			if (set.Pushed)
			{
				// force request device to disconnect currently this app, to recycle the connection to free bandwidth for next transfer request
				Core.DeviceInfo device = set.Target as Core.DeviceInfo;
				if (device == null)
					logger.Warn("Core Windows ({0}) is unable to request disconnect to device as the device is missing from transfer set", GetHashCode());
				else
				{
					logger.Debug("Core Windows ({0}) will request device ({1}) to disconnect", GetHashCode(), device.DisplayName);
					// Pushed sets only: a set for filesystem reads completes without a disconnect
					// request.
					core.SendDisconnectRequestToDevice(device);
				}
			}
		}

        void Core.ICoreDelegate.CoreDidReceivePairingAcceptedAckFromDevice(Core.Core core, Core.DeviceInfo device)
        {
        }

		/// <summary>
		/// Accepts only devices registered in the whitelist this session, that is, devices paired
		/// through InitiatePairingToDevice and not unregistered since.
		/// </summary>
		bool Core.ICoreDelegate.CoreShouldAcceptPairingRequestFromDevice(Core.Core core, Core.DeviceInfo device)
		{
			return SessionBasedAcceptWhitelist.Instance.DeviceRegistered(device.Uuid);
		}

		void Core.ICoreDelegate.CoreDidReceivePairingRequestFromDevice(Core.Core core, Core.DeviceInfo device, string appVersion, PairingRequestAcceptanceAction acceptanceAction)
		{
			logger.Info("Core Windows ({0}) accepts pairing request from device ({1}) with app version {2}", GetHashCode(), device.DisplayName, appVersion);
			// Every request is accepted without further checks, and both extra arguments are null.
			acceptanceAction(true, null, null);
		}

		void Core.ICoreDelegate.CoreDidReceiveUnpairingRequestFromDevice(Core.Core core, Core.DeviceInfo device)
		{
			SessionBasedAcceptWhitelist.Instance.UnregisterDevice(device.Uuid);

			logger.Info("Core Windows ({0}) will eject device ({1}) as it asks to unpair", GetHashCode(), device.DisplayName);
			EjectDevice(device);
		}

		void Core.ICoreDelegate.CoreDidReceiveRequestDevicePropertyFromDevice(Core.Core core, Core.DeviceInfo device)
		{
			// pushed files are saved in Pictures, so its drive is the storage this computer offers
			DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)));
			// Reports the total and free bytes of that drive.
			core.SendDevicePropertyToDevice(device, new Core.DeviceProperty(drive.TotalSize, drive.AvailableFreeSpace));
		}

		/// <summary>
		/// Device-initiated mount: the pairing request goes out directly, with no connect step
		/// first.
		/// </summary>
		void Core.ICoreDelegate.CoreDidReceiveReadyToBeMountedFromDevice(Core.Core core, Core.DeviceInfo device)
        {
			logger.Debug("Core Windows ({0}) did receive ready to be mounted from device ({1})", GetHashCode(), device.DisplayName);
			logger.Info("Core Windows ({0}) initiates pairing to device ({1}) as it asks to", GetHashCode(), device.DisplayName);
			InitiatePairingToDevice(device);
        }

        void Core.ICoreDelegate.CoreDidReceiveReadyToBeUnmountedFromDevice(Core.Core core, Core.DeviceInfo device)
        {
			logger.Debug("Core Windows ({0}) did receive ready to be unmounted from device ({1})", GetHashCode(), device.DisplayName);

			// Unregistering before the eject means later pairing requests from this device are
			// refused until it is paired again from here.
			SessionBasedAcceptWhitelist.Instance.UnregisterDevice(device.Uuid);

			logger.Info("Core Windows ({0}) will eject device ({1}) based on phone request", GetHashCode(), device.DisplayName);
			EjectDevice(device);
        }

		/// <summary>
		/// Offers the feedback flow: yes zips the logs to the desktop and opens the mail handler.
		/// </summary>
		void Core.ICoreDelegate.CoreDidFailToProcessAcceptPairingResponse(Core.Core core)
		{
            NotificationManager.Instance.ShowAcceptPairingErrorAlert(null, (bool yes, object context) =>
            {
                if (yes) HandleFeedback();
            });
		}

        /// <summary>
        /// Create responses: an error reports failure to the FilesystemApp and empty content is
        /// only logged. Otherwise each returned metadata entry confirms a directory or a file,
        /// depending on the URL.
        /// </summary>
        void Core.ICoreDelegate.CoreDidReceiveCreateResponseFromDevice(Core.Core core, Url url, string content, Core.DeviceInfo device, Error error)
        {
			Task.Run(() => 
			{
				FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
				if (node == null)
				{
					logger.Warn("Core Windows ({0}) FAILED to handle create response from ({1}) due to missing filesystem node", GetHashCode(), device.DisplayName);
				}
				else
				{
					LogicalUrlCoder coder = new LogicalUrlCoder(url);

					if (error != null)
					{
						logger.Warn("Core Windows ({0}) FAILED to handle create content of path ({1}) due to {2}", GetHashCode(), coder.ResourcePath, error.Description);
						logger.Debug("{0}", url.ToString());
						node.FilesystemApp.DidNotCreateFile(url);
					}
					else if (string.IsNullOrEmpty(content))
					{
                        logger.Warn("Core Windows ({0}) FAILED to create content of path ({1}) due to empty content response", GetHashCode(), coder.ResourcePath);
					}
					else
					{
						string[] metadataStrings = this.MetadataStringsFromAMPResponse(content);
						if (metadataStrings != null)
						{
							foreach (string metadataString in metadataStrings)
							{
								Elbenix.Kit.FileMetadata metadata = new Elbenix.Kit.FileMetadata(metadataString);
								if (coder.IsDirectory)
									node.FilesystemApp.DidCreateDirectory(metadata, url);
								else
									node.FilesystemApp.DidCreateFile(metadata, url);
							}
						}
					}
				}
			});
        }

        void Core.ICoreDelegate.CoreDidReceiveReadResponseFromDevice(Core.Core core, Url url, string content, Core.DeviceInfo device, Error error)
        {
			// Runs on the serial metadata queue, so a listing's entries are applied in order
			// before its empty final response.
			Task.Factory.StartNew(() => 
			{
				FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
				if (node == null)
				{
					logger.Warn("Core Windows ({0}) FAILED to handle read response from ({1}) due to missing filesystem node", GetHashCode(), device.DisplayName);
				}
				else
				{
					LogicalUrlCoder coder = new LogicalUrlCoder(url);

					// Errors are handled even during unmount, so failed thumbnail requests are
					// released. Successful responses for a volume being unmounted are dropped.
					if (error != null)
					{
						logger.Warn("Core Windows ({0}) FAILED to read content of path ({1}) due to {2}", GetHashCode(), coder.ResourcePath, error.Description);
						logger.Debug("{0}", url.ToString());

						// per thumbnail and content read request
						if (coder.ThumbnailRequest)
							node.FilesystemApp.UnreceiveThumbnail(url, false);
					}
					else if (node.FilesystemApp.UnmountRequested)
					{
						logger.Debug("Core Windows ({0}) discards read response as device ({1}) is being unmounted", GetHashCode(), device.DisplayName);
					}
					else if (!string.IsNullOrEmpty(content))
					{
						logger.Info("Core Windows ({0}) did receive metadata of ({1}) from ({2})", GetHashCode(), coder.ResourcePath, device.DisplayName);
						logger.Debug("{0}\n{1}", url.ToString(), content);

						string[] metadataStrings = this.MetadataStringsFromAMPResponse(content);
						if (metadataStrings != null)
						{
							foreach (string metadataString in metadataStrings)
							{
								Elbenix.Kit.FileMetadata metadata = new Elbenix.Kit.FileMetadata(metadataString);
								node.FilesystemApp.ReceiveMetadata(metadata, url);
							}
						}
					}
					else
					{
						// Empty content with no error is the end-of-listing marker.
						logger.Info("Core Windows ({0}) did receive all metadata of ({1}) from device ({2})", GetHashCode(), coder.ResourcePath, device.DisplayName);
						node.FilesystemApp.ReceiveAllMetadata(url);
					}
				}
			}, metadataCancelSource.Token, TaskCreationOptions.None, metadataQueue);
        }

        /// <summary>
        /// Update responses: empty content is only logged. Otherwise each metadata entry is
        /// reported as updated, or as not updated when error is set, so an error with empty content
        /// never reaches the FilesystemApp.
        /// </summary>
        void Core.ICoreDelegate.CoreDidReceiveUpdateResponseFromDevice(Core.Core core, Url url, string content, Core.DeviceInfo device, Error error)
        {
			Task.Run(() => 
			{
				FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
				if (node == null)
				{
					logger.Warn("Core Windows ({0}) FAILED to handle update response from ({1}) due to missing filesystem node", GetHashCode(), device.DisplayName);
				}
				else
				{
					LogicalUrlCoder coder = new LogicalUrlCoder(url);

					if (string.IsNullOrEmpty(content))
					{
						logger.Warn("Core Windows ({0}) FAILED to update content of path ({1}) due to empty content response", GetHashCode(), coder.ResourcePath);
					}
					else
					{
						string[] metadataStrings = this.MetadataStringsFromAMPResponse(content);
						if (metadataStrings != null)
						{
							foreach (string metadataString in metadataStrings)
							{
								Elbenix.Kit.FileMetadata metadata = new Elbenix.Kit.FileMetadata(metadataString);
								if (error != null)
								{
									logger.Warn("Core Windows ({0}) FAILED to update content of path ({1}) due to {2}", GetHashCode(), coder.ResourcePath, error.Description);
									node.FilesystemApp.DidNotUpdateFile(metadata, url);
								}
								else
									node.FilesystemApp.DidUpdateFile(metadata, url);
							}
						}
					}
				}
			});
        }

        /// <summary>
        /// Delete responses follow the same rules as update responses: the error is checked per
        /// returned metadata entry, and empty content is only logged.
        /// </summary>
        void Core.ICoreDelegate.CoreDidReceiveDeleteResponseFromDevice(Core.Core core, Url url, string content, Core.DeviceInfo device, Error error)
        {
			Task.Run(() => 
			{
				FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
				if (node == null)
				{
					logger.Warn("Core Windows ({0}) FAILED to handle delete response from ({1}) due to missing filesystem node", GetHashCode(), device.DisplayName);
				}
				else
				{
					LogicalUrlCoder coder = new LogicalUrlCoder(url);

					if (string.IsNullOrEmpty(content))
					{
						logger.Warn("Core Windows ({0}) FAILED to delete content of path ({1}) due to empty content response", GetHashCode(), coder.ResourcePath);
					}
					else
					{
						string[] metadataStrings = this.MetadataStringsFromAMPResponse(content);
						if (metadataStrings != null)
						{
							foreach (string metadataString in metadataStrings)
							{
								Elbenix.Kit.FileMetadata metadata = new Elbenix.Kit.FileMetadata(metadataString);
								if (error != null)
								{
									logger.Warn("Core Windows ({0}) FAILED to delete content of path ({1}) due to {2}", GetHashCode(), coder.ResourcePath, error.Description);
									node.FilesystemApp.DidNotDeleteFile(metadata, url);
								}
								else
									node.FilesystemApp.DidDeleteFile(metadata, url);
							}
						}
					}
				}
			});
        }

        /// <summary>
        /// Changes made on the device: each metadata entry's status selects create, update or
        /// delete on the FilesystemApp, and other statuses are ignored.
        /// </summary>
        void Core.ICoreDelegate.CoreDidReceiveNotificationFromDevice(Core.Core core, Url url, string content, Core.DeviceInfo device)
        {
			Task.Run(() =>
			{ 
				FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
				if (node == null)
				{
					logger.Warn("Core Windows ({0}) FAILED to handle notification from ({1}) due to missing filesystem node", GetHashCode(), device.DisplayName);
				}
				else if (string.IsNullOrEmpty(content))
				{
                    logger.Warn("Core Windows ({0}) discards notification from ({1}) due to empty content", GetHashCode(), device.DisplayName);
				}
				else
				{
					string[] metadataStrings = this.MetadataStringsFromAMPResponse(content);
					if (metadataStrings != null)
					{
						foreach (string metadataString in metadataStrings)
						{
							Elbenix.Kit.FileMetadata metadata = new Elbenix.Kit.FileMetadata(metadataString);
							switch (metadata.Status)
							{
								case FileMetadata.StatusType.CreateStatus:
									logger.Info("Core Windows ({0}) did receive metadata (create notification) ({1}) from ({2})", GetHashCode(), metadata.ResourcePath, device.DisplayName);
									logger.Debug("{0}\n{1}", url != null ? url.ToString() : "", content);
									// Create passes no URL, while update and delete pass the
									// notification's URL.
									node.FilesystemApp.CreateFile(metadata, null);
									break;

								case FileMetadata.StatusType.UpdateStatus:
									logger.Info("Core Windows ({0}) did receive metadata (update notification) ({1}) from ({2})", GetHashCode(), metadata.ResourcePath, device.DisplayName);
									logger.Debug("{0}\n{1}", url.ToString(), content);
									node.FilesystemApp.UpdateFile(metadata, url);
									break;

								case FileMetadata.StatusType.DeleteStatus:
									logger.Info("Core Windows ({0}) did receive metadata (delete notification) ({1}) from ({2})", GetHashCode(), metadata.ResourcePath, device.DisplayName);
									logger.Debug("{0}\n{1}", url.ToString(), content);
									node.FilesystemApp.DeleteFile(metadata, url);
									break;

								default:
									break;
							}
						}
					}
				}
			});
        }

        /// <summary>
        /// The property goes to the tray first, and to the FilesystemApp only if the device has a
        /// node.
        /// </summary>
        void Core.ICoreDelegate.CoreDidReceiveDevicePropertyFromDevice(Core.Core core, Core.DeviceInfo device, Core.DeviceProperty property)
        {
			// system tray app
			this.systemTrayApp.DidReceiveDeviceProperty(device, property);

            // filesystem
            FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
            if (node == null)
                return;

			node.FilesystemApp.ReceiveDeviceProperty(property);
        }

		void Core.ICoreDelegate.CoreHasUsbDevicesConnected(Core.Core core)
		{
			this.systemTrayApp.UsbDeviceConnected();
		}

		void Core.ICoreDelegate.CoreHasNoUsbDevicesConnected(Core.Core core)
		{
			this.systemTrayApp.UsbDevicesDisconnected();
		}

		void Core.ICoreDelegate.CoreDidEncounterErrorOnUsbDevice(Core.Core core)
		{
			// probably something wrong with driver or USB connection
			NotificationManager.Instance.ShowUsbConnectionErrorAlert();
		}

		/// <summary>
		/// Replaces the node's feature list. Empty content, an empty or unparsable array, or a
		/// missing node leave it unchanged. Adding the no-limit feature stops new photo watchdogs
		/// from starting on that volume.
		/// </summary>
		void Core.ICoreDelegate.CoreDidReceiveFeatureEnableFromDevice(Core.Core core, Core.DeviceInfo device, string content)
        {
            if (string.IsNullOrEmpty(content))
                return;

			string[] features = AvailableFeaturesFromJSONString(content);
			if (features == null || features.Length == 0)
				return;

			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
			if (node == null)
				return;

			node.AvailableFeatures = features;
			logger.Info("Core Windows ({0}) received features {1} from {2}", this.GetHashCode(), features, device.DisplayName);
		}

        void Core.ICoreDelegate.CoreDidReceiveFeatureDisableFromDevice(Core.Core core, Core.DeviceInfo device, string content)
        {
        }
		#endregion

		#region IFilesystemAppDelegate
		/// <summary>
		/// Mount result. On error the node is removed and the device re-paired until its retries
		/// run out, then an alert is shown. On success the explorer opens, the device is backed up,
		/// the analytic is posted and the volume is added to the drive.
		/// </summary>
		void IFilesystemAppDelegate.FilesystemAppDidMount(FilesystemApp filesystemApp, string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                logger.Warn("Core Windows ({0}) FAILED to mount volume ({1}:{2}) due to {3}", GetHashCode(), filesystemApp.VolumeLabel, filesystemApp.VolumeUuid, error);
                
                // delete node
                FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
                // The node was fetched before this delete, so its device is still available for
                // the retry.
                filesystemNodeManager.Value.DeleteNodeWithId(filesystemApp.VolumeUuid);

                // retry mounting if it has errored @ mounting
                if (node.Device != null)
                {
					// First failure: no counter, so it is created at 0 and a retry runs. After
					// three retries the counter is 3, and the fourth failure clears it and shows
					// the alert.
					if (IsMountRetryCounterExhausted(filesystemApp.VolumeUuid))
					{
						this.ClearMountRetryCounter(filesystemApp.VolumeUuid);
						NotificationManager.Instance.ShowMountErrorAlert(filesystemApp.VolumeLabel, error, null, null);
					}
					else
					{
						// The counter is raised before PairWithDevice, so the retry's own failure
						// sees the new count.
						this.IncrementMountRetryCounter(filesystemApp.VolumeUuid);
						this.PairWithDevice(node.Device);
					}
                }
            }
            else
            {
                logger.Info("Core Windows ({0}) did mount volume ({1}:{2})", GetHashCode(), filesystemApp.VolumeLabel, filesystemApp.VolumeUuid);              

				// start Windows explorer monitoring
				FileExplorerMonitor.SharedInstance.Start();
				// Opens the fixed root folder unless an explorer window already shows it.
				OpenExplorerAtRootFolder();

				FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
                if (node.Device != null)
                {
                    // notify system tray of success
                    systemTrayApp.DidMountDevice(node.Device);

                    // backup mounted device
                    BackupMountedDevice(node.Device);

                    // post analytic
                    DeviceAnalytic analyticDevice = new DeviceAnalytic();
                    analyticDevice.AppVersion = ApplicationInfo.AppVersion;
                    analyticDevice.OsVersion = SystemInfo.OSName;
                    analyticDevice.ComputerName = SystemInfo.ComputerName;
                    analyticDevice.ConnectionTimeBegin = DateTime.Now;
                    // The analytic's connection type comes from LastConnectionState, and anything
                    // other than USB is reported as WiFi.
                    analyticDevice.ConnectionType = node.Device.LastConnectionState == Core.DeviceInfo.LastConnection.LastConnectionValidOverUSB ? "USB" : "WiFi";
                    node.AnalyticDevice = analyticDevice;

					// The analytic stays on the node so FilesystemAppDidUnmount can add the end
					// time and post the unmount event.
					Analytics.Instance.PostMountEvent(analyticDevice, success =>
					{
						if (!success)
							logger.Warn("Core Windows ({0}) FAILED to post mount event", this.GetHashCode());
                    });
        		}

        		// add device to drive
		        FuseFilesystem fuseFilesystem = (FuseFilesystem)node.Filesystem;
				// The drive entry is keyed by volume label and is removed by the same label on
				// unmount.
				if (fuseFilesystem != null)
					Drive.Instance.AddDevice(fuseFilesystem.VolumeLabel, fuseFilesystem);
            }
        }

		/// <summary>
		/// Checks explorer's open paths. For a mount only an exact match counts; for an unmount a
		/// path below the volume also counts, so an open "Vol\Photos" matches "Vol".
		/// </summary>
		private bool IsDirectoryPathInView(string path, bool mount=true)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			List<string> viewPaths = FileExplorerMonitor.SharedInstance.OpenPaths;
			if (viewPaths == null || viewPaths.Count == 0)
				return false;
			
			if (mount)
				return viewPaths.Contains(path);

            bool found = viewPaths.Contains(path);
            if (found)
                return true;

            foreach (string p in viewPaths)
            {
                if (p.StartsWith(path))
                    return true;
            }

			return false;
		}

        private void OpenExplorerAtRootFolder()
        {
			try
			{
                // The root is a fixed folder under the user's home drive and path, built from
                // environment variables.
                string defaultVolumePath = Path.Combine(Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%"), "AirMount");
				if (IsDirectoryPathInView(defaultVolumePath))
					return;

                // refer http://msdn.microsoft.com/en-us/library/windows/desktop/bb762153(v=vs.85).aspx to review the whole verb set
                ProcessStartInfo processInfo = new ProcessStartInfo();
				processInfo.FileName = defaultVolumePath;
				processInfo.Verb = "open";
				Process.Start(processInfo);
			}
			catch (Exception e)
			{
				logger.Error("Core Windows ({0}) FAILED to open explorer at root folder due to {1}", this, e.ToString());
			}
        }

		// close an explorer at the volume path (logical mount point) that is being unmounted, if it is running
		private void CloseExplorer(string volumePath)
		{
			try
			{
				if (!IsDirectoryPathInView(volumePath, mount:false))
					return;  // not in view paths: invalid or we got no notification of file explorer being open, whatsoever...skip
				
				// Explorer reports its location as a file URL with forward slashes, so the volume
				// path is converted before the substring match below.
				string targetPath = volumePath.Replace(@"\", @"/");

				// Enumerates shell windows through their COM class. Only windows whose host
				// process is explorer and whose decoded location contains the volume path are
				// closed.
				SHDocVw.ShellWindows shellWindows = (SHDocVw.ShellWindows)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
				foreach (SHDocVw.InternetExplorer window in shellWindows)
				{
					string filename = Path.GetFileNameWithoutExtension(window.FullName).ToLower();
					// Decoding turns escapes such as %20 back into characters, so paths with
					// spaces still match.
					string locationUrl = HttpUtility.UrlDecode(window.LocationURL);
					if (filename.Equals("explorer") && locationUrl.Contains(targetPath))
					{
						logger.Debug("Core Windows ({0}) will close explorer at path {1}", this, locationUrl);
						window.Quit();
					}
				}
			}
			catch (Exception e)
			{
				logger.Error("Core Windows ({0}) FAILED to close explorer for volume path ({1}) due to {2}", this, volumePath, e.ToString());
			}
		}

		/// <summary>
		/// The first photo read on a volume without the no-limit feature starts a watchdog and
		/// shows the limit alert; further reads while the watchdog exists do nothing. The root and
		/// drive paths are exempt.
		/// </summary>
		void IFilesystemAppDelegate.FilesystemAppWillAllowRead(FilesystemApp filesystemApp, Url logicalUrl)
		{
			if (!IsPhotoResourcePath(new LogicalUrlCoder(logicalUrl).ResourcePath))
				return;

			string uuid = filesystemApp.VolumeUuid;
			if (HasFeaturePhotoAccessNoLimit(filesystemNodeManager.Value.NodeWithId(uuid)))
				return;

			Watchdog wd = null;
			lock (this.photoAccessWatchdogs)
			{
				// Check and insert happen under one lock, so concurrent reads start only one
				// watchdog per volume.
				if (this.photoAccessWatchdogs.ContainsKey(uuid))
					return;

				wd = new Watchdog(PHOTO_ACCESS_DURATION_LIMIT, (x) =>
				{
					this.HandlePhotoAccessTimeout(x);
				});
				wd.UserInfo = new Dictionary<string, object>(){ { "uuid", uuid },{ "unmount", false } };
				this.photoAccessWatchdogs.Set(uuid, wd);
			}

			// The limit is shown in seconds: 175000 / 1000 = 175.
			NotificationManager.Instance.ShowPhotoAccessLimitAlert(filesystemApp.VolumeLabel, (int)(PHOTO_ACCESS_DURATION_LIMIT / 1000));
			wd.Start();
		}

		/// <summary>
		/// Takes the volume's watchdog out under the lock and stops it outside the lock. If there
		/// is none, nothing happens.
		/// </summary>
		void IFilesystemAppDelegate.FilesystemAppWillDisallowRead(FilesystemApp filesystemApp, Url logicalUrl)
		{
			Watchdog wd = null;
			lock (this.photoAccessWatchdogs)
			{
				if (this.photoAccessWatchdogs.TryGetValue(filesystemApp.VolumeUuid, out wd))
					this.photoAccessWatchdogs.Remove(filesystemApp.VolumeUuid);
			}

			wd?.Stop();
		}

        /// <summary>
        /// Teardown in a fixed order: analytic, explorer close, drive removal, backup update, tray
        /// notice, unpair and disconnect, node deletion, then an optional delayed remount.
        /// shallRemount and switchRequired are read before the node is deleted.
        /// </summary>
        void IFilesystemAppDelegate.FilesystemAppDidUnmount(FilesystemApp filesystemApp, string error)
        {
			logger.Info("Core Windows ({0}) did unmount volume ({1}:{2}) error:{3}", GetHashCode(), filesystemApp.VolumeLabel, filesystemApp.VolumeUuid, error);
			
            FilesystemNode node = this.filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
            if (node == null)
                return;
            
            // Only successful mounts have an analytic object, so a failed mount posts no unmount
            // event.
            if (node.AnalyticDevice != null)
            {
                DeviceAnalytic analyticDevice = node.AnalyticDevice;
                analyticDevice.ConnectionTimeEnd = DateTime.Now;

				Analytics.Instance.PostUnmountEvent(analyticDevice, success =>
				{
					if (!success)
						logger.Warn("Core Windows ({0}) FAILED to post unmount event", this.GetHashCode());
               	});
            }

			// allow quit of explorer that is viewing the mount being brought down - to let us be sure folder is closed didTerminateApp notification
			this.CloseExplorer(node.FilesystemApp.VolumePath);

			// remove device from drive
			FuseFilesystem fuseFilesystem = (FuseFilesystem)node.Filesystem;
			// After the drive entry is removed, a set UnmountRequested is reset and keeps the
			// backup entry for a later restore; any other unmount drops the device from the
			// backup.
			if (fuseFilesystem != null)
				Drive.Instance.RemoveDevice(fuseFilesystem.VolumeLabel);

			// remove from mounted backup
			if (filesystemApp.UnmountRequested)
				filesystemApp.UnmountRequested = false;
			else
				this.RemoveMountedDeviceFromBackup(node.Device);

			// suspend retry if requested
			bool shallRemount = node.ShallRemount;

			// Read now so the disconnect callback below knows whether to confirm the connection
			// switch.
			bool switchRequired = core.IsConnectionSwitchRequired();	

			// should unpair with device normally, except when it is being disconnected (due to connection switch: USB->WiFi, WiFi->USB)
            Core.DeviceInfo device = node.Device;
            if (device != null)
			{
				// notify system tray of success
				this.systemTrayApp.DidEjectDevice(node.Device);

				// unpair if there's network (otherwise disconnection is triggered later when network is down)
				if (HasNetwork())
				{
					// The disconnect follows unpairing whatever its result, and a required switch
					// is confirmed once the disconnect completes.
					Core.UnpairingCompletionAction doDisconnect = (unpairError) =>
					{
						if (string.IsNullOrEmpty(unpairError))
							logger.Info("Core Windows ({0}) unpairing to device ({1}) is ACCEPTED", GetHashCode(), device.DisplayName);
						else
							logger.Warn("Core Windows ({0}) unpairing to device ({1}) is REJECTED due to {2}", GetHashCode(), device.DisplayName, unpairError);

						logger.Info("Core Windows ({0}) will disconnect from device ({1})", GetHashCode(), device.DisplayName);
						this.core.DisconnectFromDevice(device, () =>
						{
							logger.Info("Core Windows ({0}) did disconnect from device ({1})", GetHashCode(), device.DisplayName);

							// close switch disregarding result (success or fail)
							if (switchRequired)
								core.ConfirmConnectionSwitch();
						});
					};

					logger.Info("Core Windows ({0}) initiates unpairing to device ({1})", GetHashCode(), device.DisplayName);
					// Unpairing carries the switch flag only when a switch is required.
					if (switchRequired)
						core.InitiateUnpairingToDevice(device, switchConnection: switchRequired, completionAction: doDisconnect);
					else
						core.InitiateUnpairingToDevice(device, completionAction: doDisconnect);
				}
			}

			// eject
			this.filesystemNodeManager.Value.DeleteNodeWithId(filesystemApp.VolumeUuid);

            // retry mounting if it's requested (e.g., quick replug and replay)
			if (shallRemount && device != null && !IsMountRetryCounterExhausted(filesystemApp.VolumeUuid))
			{
				// The re-pair runs one second later and counts against the volume's retries; the
				// condition above created the counter if it was missing. Without a remount, or
				// once retries run out, the counter is cleared.
				Task.Delay(1000).ContinueWith(t =>
				{
					this.IncrementMountRetryCounter(filesystemApp.VolumeUuid);
					this.PairWithDevice(device);
				});
			}
			else
			{
				this.ClearMountRetryCounter(filesystemApp.VolumeUuid);
			}
        }

        /// <summary>
        /// Sends a read request for metadata, optionally with a compact metadata list in the body.
        /// After sending, it shows the Bluetooth-broken alert once per device if its keep-alive
        /// failed as unreachable.
        /// </summary>
        void IFilesystemAppDelegate.FilesystemAppRequestsMetadata(FilesystemApp filesystemApp, Url logicalUrl, Dictionary<string, object> userInfo = null)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
			if (node == null)
			{
				logger.Warn("Core Windows ({0}) skips metadata request ({1}) due to missing filesystem node", GetHashCode(), logicalUrl.Path);
				return;
			}

			var request = new AMPRequest();
			request.RequestType = AMPRequest.Type.Read;
            request.RequestUrl = logicalUrl;
            if (userInfo != null)
            {
                object compactMetadataListValue = null;
                if (userInfo.TryGetValue("compactMetadataList", out compactMetadataListValue))
                {
                    var compactMetadataList = compactMetadataListValue as List<string>;
                    // A value that is not a List<string> becomes null through the as-cast and is
                    // sent as an empty list.
                    request.Content = this.AMPRequestContentFromCompactMetadataList(compactMetadataList);
                }
            }
			
			logger.Info("Core Windows ({0}) requests metadata of ({1}) from ({2})", GetHashCode(), logicalUrl.Path, filesystemApp.VolumeLabel);
			logger.Debug("{0}", logicalUrl.ToString());
            logger.Debug("CompactMetadataList: {0}", request.Content);
			core.SendRequestToDevice(node.Device, request);

			// The BLE flags are looked up here by the volume label.
			if (this.IsBleBrokenForDevice(filesystemApp.VolumeLabel) && !this.IsBleBrokenAlertedForDevice(filesystemApp.VolumeLabel))
			{
				this.AddBleBrokenAlertedForDevice(filesystemApp.VolumeLabel);

				string message = string.Format(Resources.BluetoothConnectionErrorAlertMessage, filesystemApp.VolumeLabel);

				NotificationManager.Instance.ShowBluetoothBrokenErrorAlert(message);
			}
		}

		/// <summary>
		/// Thumbnail reads are plain read requests; only the URL tells them apart from metadata
		/// reads.
		/// </summary>
		void IFilesystemAppDelegate.FilesystemAppRequestsThumbnail(FilesystemApp filesystemApp, Url logicalUrl)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
			if (node == null)
			{
				logger.Warn("Core Windows ({0}) skips thumbnail request ({1}) due to missing filesystem node", GetHashCode(), logicalUrl.Path);
				return;
			}

			var request = new AMPRequest();
			request.RequestType = AMPRequest.Type.Read;
            request.RequestUrl = logicalUrl;

			logger.Info("Core Windows ({0}) requests thumbnail of ({1}) from ({2})", GetHashCode(), logicalUrl.Path, filesystemApp.VolumeLabel);
			logger.Debug("{0}", logicalUrl.ToString());
			core.SendRequestToDevice(node.Device, request);
        }

        /// <summary>
        /// Content reads carry the offset and length decoded from the logical URL.
        /// </summary>
        void IFilesystemAppDelegate.FilesystemAppRequestsContent(FilesystemApp filesystemApp, Url logicalUrl)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
			if (node == null)
			{
				logger.Warn("Core Windows ({0}) skips content request ({1}) due to missing filesystem node", GetHashCode(), logicalUrl.Path);
				return;
			}

			LogicalUrlCoder coder = new LogicalUrlCoder(logicalUrl);

			var request = new AMPRequest();
			request.RequestType = AMPRequest.Type.Read;
            request.RequestUrl = logicalUrl;
			request.Offset = coder.Offset;
			request.Length = coder.Length;

			logger.Info("Core Windows ({0}) requests content of ({1}) offset ({2}) length ({3}) from ({4})", GetHashCode(), coder.ResourcePath, coder.Offset, coder.Length, filesystemApp.VolumeLabel);
			logger.Debug("{0}", logicalUrl.ToString());
			core.SendRequestToDevice(node.Device, request);
        }

        /// <summary>
        /// Create request without data, with offset and length from the URL. The overload below
        /// sends the bytes through a transfer set instead.
        /// </summary>
        void IFilesystemAppDelegate.FilesystemAppRequestToCreateFile(FilesystemApp filesystemApp, Url logicalUrl)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
			if (node == null)
			{
				logger.Warn("Core Windows ({0}) skips create content ({1}) due to missing filesystem node", GetHashCode(), logicalUrl.Path);
				return;
			}

			LogicalUrlCoder coder = new LogicalUrlCoder(logicalUrl);

			var request = new AMPRequest();
			request.RequestType = AMPRequest.Type.Create;
            request.RequestUrl = logicalUrl;
			request.Offset = coder.Offset;
			request.Length = coder.Length;

			logger.Info("Core Windows ({0}) creates content of ({1}) offset ({2}) length ({3}) to ({4})", GetHashCode(), coder.ResourcePath, coder.Offset, coder.Length, filesystemApp.VolumeLabel);
			logger.Debug("{0}", logicalUrl.ToString());
			core.SendRequestToDevice(node.Device, request);
        }

        void IFilesystemAppDelegate.FilesystemAppRequestToCreateFile(FilesystemApp filesystemApp, byte[] data, Url logicalUrl)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
			if (node == null)
			{
				logger.Warn("Core Windows ({0}) skips create content ({1}) due to missing filesystem node", GetHashCode(), logicalUrl.Path);
				return;
			}

			LogicalUrlCoder coder = new LogicalUrlCoder(logicalUrl);
			logger.Info("Core Windows ({0}) creates content of ({1}) offset ({2}) length ({3}) to ({4})", GetHashCode(), coder.ResourcePath, coder.Offset, coder.Length, filesystemApp.VolumeLabel);
			logger.Debug("{0}", logicalUrl.ToString());
			// The logical URL string is the transfer item identifier and is parsed back into a Url
			// when the send completes. There the FilesystemApp gets DidCreateFile or
			// DidNotCreateFile.
			SendFileDataToDevice(data, logicalUrl.ToString(), node.Device, null);
        }

        /// <summary>
        /// Directory creation is a Create request without offset or length.
        /// </summary>
        void IFilesystemAppDelegate.FilesystemAppRequestToCreateDirectory(FilesystemApp filesystemApp, Url logicalUrl)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
			if (node == null)
			{
				logger.Warn("Core Windows ({0}) skips create directory ({1}) due to missing filesystem node", GetHashCode(), logicalUrl.Path);
				return;
			}

			var request = new AMPRequest();
			request.RequestType = AMPRequest.Type.Create;
            request.RequestUrl = logicalUrl;

			logger.Info("Core Windows ({0}) creates directory of ({1}) to ({2})", GetHashCode(), logicalUrl.Path, filesystemApp.VolumeLabel);
			logger.Debug("{0}", logicalUrl.ToString());
			core.SendRequestToDevice(node.Device, request);
        }

        /// <summary>
        /// File and directory deletes both send a Delete request for the logical URL; only the log
        /// text differs.
        /// </summary>
        void IFilesystemAppDelegate.FilesystemAppRequestToDeleteFile(FilesystemApp filesystemApp, Url logicalUrl)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
			if (node == null)
			{
				logger.Warn("Core Windows ({0}) skips delete content ({1}) due to missing filesystem node", GetHashCode(), logicalUrl.Path);
				return;
			}

			var request = new AMPRequest();
			request.RequestType = AMPRequest.Type.Delete;
            request.RequestUrl = logicalUrl;

			logger.Info("Core Windows ({0}) delete content of ({1}) to ({2})", GetHashCode(), logicalUrl.Path, filesystemApp.VolumeLabel);
			logger.Debug("{0}", logicalUrl.ToString());
			core.SendRequestToDevice(node.Device, request);
        }

        void IFilesystemAppDelegate.FilesystemAppRequestToDeleteDirectory(FilesystemApp filesystemApp, Url logicalUrl)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
			if (node == null)
			{
				logger.Warn("Core Windows ({0}) skips delete directory ({1}) due to missing filesystem node", GetHashCode(), logicalUrl.Path);
				return;
			}

			var request = new AMPRequest();
			request.RequestType = AMPRequest.Type.Delete;
            request.RequestUrl = logicalUrl;

			logger.Info("Core Windows ({0}) delete directory of ({1}) to ({2})", GetHashCode(), logicalUrl.Path, filesystemApp.VolumeLabel);
			logger.Debug("{0}", logicalUrl.ToString());
			core.SendRequestToDevice(node.Device, request);
        }

        /// <summary>
        /// The update request body is the metadata's JSON string.
        /// </summary>
        void IFilesystemAppDelegate.FilesystemAppRequestToUpdateFile(FilesystemApp filesystemApp, FileMetadata metadata, Url logicalUrl)
        {
			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(filesystemApp.VolumeUuid);
			if (node == null)
			{
				logger.Warn("Core Windows ({0}) skips update content ({1}) due to missing filesystem node", GetHashCode(), logicalUrl.Path);
				return;
			}

			var request = new AMPRequest();
			request.RequestType = AMPRequest.Type.Update;
            request.RequestUrl = logicalUrl;
			request.Content = metadata.JsonString;

			logger.Info("Core Windows ({0}) update content of ({1}) to ({2})", GetHashCode(), logicalUrl.Path, filesystemApp.VolumeLabel);
			logger.Debug("{0}", logicalUrl.ToString());
			core.SendRequestToDevice(node.Device, request);
        }

        /// <summary>
        /// An empty string means no custom volume icon.
        /// </summary>
        string IFilesystemAppDelegate.VolumeIconPathForFilesystemApp(FilesystemApp filesystemApp)
        {
			return string.Empty;
        }
        #endregion

        #region ISystemTrayAppDelegate
        /// <summary>
        /// These two reads go through core, which is null before Start and after CoreDidStop.
        /// </summary>
        List<Core.DeviceInfo> ISystemTrayAppDelegate.ConnectedDevicesForSystemTrayApp(SystemTrayApp app)
        {
			return core.ConnectedDevices();
        }

        List<Core.DeviceInfo> ISystemTrayAppDelegate.NearbyDevicesForSystemTrayApp(SystemTrayApp app)
        {
			return core.TargetManager.NearbyDevices;
		}

        void ISystemTrayAppDelegate.SystemTrayAppRequestDeviceProperty(SystemTrayApp app, Core.DeviceInfo device)
        {
			core.RequestDevicePropertyFromDevice(device);
        }

        /// <summary>
        /// Pairs the first pending entry equal to the found device, provided it is not mounted and
        /// its connection type matches. The entry is removed after the loop, because the list
        /// cannot change during foreach.
        /// </summary>
        void ISystemTrayAppDelegate.SystemTrayAppDidFindDevice(SystemTrayApp app, Core.DeviceInfo device)
        {
			lock (syncLock)
			{
				Core.DeviceInfo pendingDevice = null;
				foreach (Core.DeviceInfo d in this.devicesToBeMounted)
				{
					if (d.Equals(device))
					{
						// ensure device got disconnected, (or node got ejected) before we mount again
                        if (this.DeviceAlreadyMounted(device))
                        {
							logger.Warn("Core Windows ({0}) will not restore mounted device ({1}) as it's been already mounted", this.GetHashCode(), device.DisplayName);
                            // A mounted device is skipped and its entry stays pending.
                            continue;
                        }

						// was connected by wifi before & found by wifi, or was connected by usb before & found by usb
						if (this.ShallMountBackupDevice(d, device))
						{
							this.PairWithDevice(device);
							pendingDevice = d;
							// Stops at the first match, so only one entry is removed per call.
							break;
						}
                        logger.Warn("Core Windows ({0}) will not restore mounted device ({1}) due to connection type mismatch: expected={2} found={3}", this.GetHashCode(), d.DisplayName, d.LastConnectionState, device.PeerId != null ? device.PeerId.UsbConnection : false);
					}
				}

				if (pendingDevice != null)
					this.devicesToBeMounted.Remove(pendingDevice);
			}
        }

        void ISystemTrayAppDelegate.SystemTrayAppDidRemoveDevice(SystemTrayApp app, Core.DeviceInfo device)
        {
        }

        void ISystemTrayAppDelegate.SystemTrayAppRequestToMountDevice(SystemTrayApp app, Core.DeviceInfo device)
        {
			if (device == null)
				return;

			this.PairWithDevice(device);
        }

        void ISystemTrayAppDelegate.SystemTrayAppRequestToOpenDevice(SystemTrayApp app, Core.DeviceInfo device)
        {
			if (device == null)
				return;

			FilesystemNode node = filesystemNodeManager.Value.NodeWithId(device.Uuid);
			if (node == null)
				return;

            node.FilesystemApp.ShowInExplorer();
        }

        /// <summary>
        /// A user eject also forgets the device: its whitelist and backup entries are removed, so
        /// it is not restored automatically.
        /// </summary>
        void ISystemTrayAppDelegate.SystemTrayAppRequestToEjectDevice(SystemTrayApp app, Core.DeviceInfo device)
        {
			if (device == null)
				return;

			logger.Info("Core Windows ({0}) will eject device ({1}) based on user request", GetHashCode(), device.DisplayName);
			SessionBasedAcceptWhitelist.Instance.UnregisterDevice(device.Uuid);
			this.RemoveMountedDeviceFromBackup(device);
			EjectDevice(device);
        }

        bool ISystemTrayAppDelegate.SystemTrayAppShouldShowProductLicense(SystemTrayApp app)
        {
			return false;
        }

        void ISystemTrayAppDelegate.SystemTrayAppRequestToBuy(SystemTrayApp app)
        {
        }

        void ISystemTrayAppDelegate.SystemTrayAppRequestToActivate(SystemTrayApp app)
        {
        }

        /// <summary>
        /// One preferences window at a time: reopening activates the existing window until its
        /// Closed handler clears the field.
        /// </summary>
        void ISystemTrayAppDelegate.SystemTrayAppOpensPreferences(SystemTrayApp app)
        {
            if (preferencesWindow == null)
            {
                preferencesWindow = new PreferencesWindow(this);
                preferencesWindow.Closed += PreferencesWindow_Closed;
                preferencesWindow.Show();
            }
            else
            {
                preferencesWindow.Activate();
            }
        }

        void ISystemTrayAppDelegate.SystemTrayAppChecksForUpdates(SystemTrayApp app)
		{
            this.UpdateAppInBackground(alert:true);
		}

		void ISystemTrayAppDelegate.SystemTrayAppOpensHelp(SystemTrayApp app)
		{
			try
			{
				Process.Start(HELP_URL);
			}
			catch (Exception e)
			{
				logger.Warn("Core Windows ({0}) FAILED to open help url {1} due to {2}", this.GetHashCode(), HELP_URL, e.ToString());
			}
		}

		/// <summary>
		/// Same single-window pattern as preferences, cleared by AboutPanel_Closed.
		/// </summary>
		void ISystemTrayAppDelegate.SystemTrayAppOpensAbout(SystemTrayApp app)
		{
			if (aboutPanel == null)
			{
				aboutPanel = new AboutWindow();
				aboutPanel.Closed += AboutPanel_Closed;
				aboutPanel.Show();
			}
			else
			{
				aboutPanel.Activate();
			}
		}

		void ISystemTrayAppDelegate.SystemTrayAppOpensFeedback(SystemTrayApp app)
		{
			this.HandleFeedback();
		}

        /// <summary>
        /// Stop runs on the UI dispatcher with softStop false, so the app shuts down once the core
        /// reports that it stopped.
        /// </summary>
        void ISystemTrayAppDelegate.SystemTrayAppQuits(SystemTrayApp app)
		{
			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				this.Stop(false);
			});
        }
        #endregion

        #region IPreferencesWindowDelegate

        /// <summary>
        /// Allowed only when no clear is pending and at least one cache directory exists.
        /// </summary>
        bool IPreferencesWindowDelegate.ShouldAllowPreferencesWindowToClearCache(PreferencesWindow window)
        {
            if (this.clearCachePending)
                return false;

            if (this.HasCacheDirectories())
                return true;

			return false;
        }

        /// <summary>
        /// Sums the sizes of all cache directories and returns 0 when there are none; directories
        /// of 10 and 25 bytes give 35.
        /// </summary>
        ulong IPreferencesWindowDelegate.PreferencesWindowRequestForCacheSize(PreferencesWindow window)
        {
			string[] paths = CacheDirectoryPaths();
			if (paths == null || !(paths.Count() > 0))
				return 0;

			long size = 0;

			try
			{
				foreach (string path in paths)
				{
					size += ComputeDirectorySize(path);
				}
			}
			catch (Exception e)
			{
				logger.Warn("Problem getting cache size due to {0}", e.ToString());
			}

			return (ulong)size;
		}

        /// <summary>
        /// Marks a clear as pending and asks the user. With devices mounted, yes ejects them all
        /// and the deletion waits for the node manager's remove-all event; with none mounted it
        /// clears at once. No resets the flag and re-enables the button.
        /// </summary>
        void IPreferencesWindowDelegate.PreferencesWindowRequestToClearCache(PreferencesWindow window)
        {
            if (this.clearCachePending)
                return;

            this.clearCachePending = true;

            List<FilesystemNode> nodes = this.filesystemNodeManager.Value.AllNodes();
            // Mount state is sampled before the alert, so a device mounted while it is open does
            // not change the choice made on yes.
            bool hasMountedDevices = (nodes.Count > 0);
          
            NotificationManager.Instance.ShowClearCacheAlert(hasMountedDevices, null, (bool yes, object context) =>
            {
                if (yes)
                {
                    if (hasMountedDevices)
                        this.EjectAllDevices();
                    else
                        this.ClearCache();
                }
                else
                {
                    this.clearCachePending = false;
                    if (this.preferencesWindow != null)
                        this.preferencesWindow.EnableClearCacheButton();
                }
            });
        }
        #endregion

        #region IBLECoreDelegate
        void IBLECoreDelegate.BLECoreDidStartBackgroundKeepAlive(BLECore core, BLEInfo info)
		{
			logger.Info("Core Windows ({0}) started background keep alive with device ({1})", this.GetHashCode(), info.Name);
		}

        void IBLECoreDelegate.BLECoreDidStopBackgroundKeppAlive(BLECore core, BLEInfo info)
		{
			logger.Info("Core Windows ({0}) stopped background keep alive with device ({1})", this.GetHashCode(), info.Name);
		}
		#endregion
	}
}
