using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using Elbenix.AirMount.Properties;
using Elbenix.AirMount.Core;
using Elbenix.Kit;
using System.Linq;
using System.Collections.Concurrent;

using Timer = System.Timers.Timer;
using System.Windows;

namespace Elbenix.AirMount
{
    /// <summary>
    /// The device section runs from the NearbyDevice_Title item at index 0 to NearbyDevice_Divider.
    /// Device rows are inserted just above that divider, and mounted rows are moved up to index 1.
    /// </summary>
    public class SystemTrayApp
    {
        /// <summary>
        /// Item keys: each string is set as a menu item's Name, which ItemWithName, IndexOfKey and
        /// Item_Click use to find and route items. A device row uses its display name as Name, so
        /// its clicks reach HandleMountMenu through the default case, unless the name equals one of
        /// these keys.
        /// </summary>
        private const string NoWiFi_1               = "NoWiFi_1";
        private const string NoWiFi_2               = "NoWiFi_2";
        private const string NoWiFi_Divider         = "NoWiFi_Divider";

        private const string NearbyDevice_Title     = "NearbyDevice_Title";
        private const string NearbyDevice_Instruction = "NearbyDevice_Instruction";
        private const string NearbyDevice_Divider   = "NearbyDevice_Divider";

        private const string ProductLicense           = "ProductLicense";
        private const string ProductLicense_Divider   = "ProductLicense_Divider";

        private const string Version                = "Version";
        private const string CheckUpdates           = "CheckUpdates";
        private const string Version_Divider        = "Version_Divider";

        private const string Preferences            = "Preferences";
        private const string Help                   = "Help";
        private const string Feedback               = "Feedback";
        private const string About                  = "About";
        private const string Help_Divider           = "Help_Divider";

        private const string Quit                   = "Quit";

        private const string Connect                = "Connect";

        private const string Open                   = "Open";
        private const string Eject                  = "Eject";
        private const string Storage                = "Storage";

        private const string Purchase               = "Purchase";
        private const string Activate               = "Activate";

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(SystemTrayApp).Name);
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip menu;
        /// <summary>
        /// Receives every user request. Each click handler checks it for null first, so with a null
        /// delegate, clicks only log.
        /// </summary>
        private ISystemTrayAppDelegate appDelegate = null;
        /// <summary>
        /// Devices that currently have a row in the device section, keyed by display name. The
        /// dictionary also serves as its own lock object.
        /// </summary>
        private Dictionary<string, DeviceInfo> foundDevices = null;
        /// <summary>
        /// Devices reported through DidMountDevice, keyed by display name. EjectedDevice uses its
        /// count to decide when the tray icon falls back from the connected icon.
        /// </summary>
        private Dictionary<string, DeviceInfo> mountedDevices = null;
        /// <summary>
        /// Names of devices reported lost while mounted. Their rows stay until DidEjectDevice
        /// removes them, and a later found event clears the flag.
        /// </summary>
        private HashSet<string> lostMountedDevices = null;
        /// <summary>
        /// Snapshot of the reachability list, refreshed on each ShallEnableNormalMenu call.
        /// </summary>
        private List<NetworkReachability.ReachabilityType> reachabilityStatusList = null;
        /// <summary>
        /// When true, UpdateMenuOnNetworkReachabilityChanged builds the normal menu even when a
        /// reachability is None.
        /// </summary>
        private bool usbConnected = false;
        /// <summary>
        /// True while the limited menu is shown. It picks the idle icon in EjectedDevice and the
        /// direction of a switch in the reachability handler.
        /// </summary>
        private bool menuDisabled = false;
        /// <summary>
        /// Guards menu edits. It is a Monitor lock, so the nested calls below that take it again on
        /// the same thread don't block.
        /// </summary>
        private readonly object menuLock = new Object();

        /// <summary>
        /// Chooses the first menu from the reachability at construction time. usbConnected starts
        /// false, so a USB link counts only after UsbDeviceConnected.
        /// </summary>
        public SystemTrayApp(ISystemTrayAppDelegate appDelegate)
        {
            this.appDelegate = appDelegate;
            this.foundDevices = new Dictionary<string, DeviceInfo>();
            this.mountedDevices = new Dictionary<string, DeviceInfo>();
            this.lostMountedDevices = new HashSet<string>();

            this.menu = new System.Windows.Forms.ContextMenuStrip();

            // Always create a new instance for NotifyIcon since it cannot be re-used once
            // its context menu has been deleted
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.Text = "AirMount";
            notifyIcon.ContextMenuStrip = menu;

            if (this.ShallEnableNormalMenu())
                this.EnableNormalMenu();
            else
                this.EnableLimitedMenu();
        }

        public void Start()
        {
            // The reachability handler and the target-manager handler both marshal their menu
            // changes onto the dispatcher through Dispatcher.Invoke.
            NetworkReachability.Instance.NetworkReachabilityChanged += NetworkReachability_NetworkReachabilityChanged;
            CoreWindows.Instance.TargetManager.TargetManagerUpdated    += TargetManager_TargetManagerUpdated;
            notifyIcon.MouseDown += NotifyIcon_MouseDown;

            // Call Visible last to make sure events are hooked first
            notifyIcon.Visible = true;
        }

        /// <summary>
        /// Clears the three device collections at the end, so no stale display names survive into
        /// later lookups.
        /// </summary>
        public void Stop()
        {
            NetworkReachability.Instance.NetworkReachabilityChanged -= NetworkReachability_NetworkReachabilityChanged;
            CoreWindows.Instance.TargetManager.TargetManagerUpdated -= TargetManager_TargetManagerUpdated;
            // Menu items are removed while the icon is still alive, so their Item_Click handlers
            // are detached before it is hidden and disposed.
            this.RemoveAllMenuItems();
            notifyIcon.MouseDown -= NotifyIcon_MouseDown;

            notifyIcon.Visible = false;
            notifyIcon.ContextMenuStrip = null;
            notifyIcon.Dispose();

            this.foundDevices.Clear();
            this.mountedDevices.Clear();
            this.lostMountedDevices.Clear();
        }

        /// <summary>
        /// Runs synchronously on the dispatcher. It removes Purchase, Activate, the license status
        /// row and its divider; each is looked up by Name and skipped if absent.
        /// </summary>
        public void DidBuy()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.RemoveProductLicenseSection();
            });
        }

        /// <summary>
        /// Marks a device row as mounted: bolds it, gives it a Storage, Open and Eject submenu, and
        /// moves it to the top of the device section. It then records the device in mountedDevices
        /// and asks the delegate for its properties. A device without a row gets one first through
        /// FoundDevice.
        /// </summary>
        public void DidMountDevice(DeviceInfo device)
        {
            string title = device.DisplayName;
            // Rows are keyed by display name, so without one there is nothing to find or create.
            if (string.IsNullOrEmpty(title))
            {
                logger.Warn("SystemTrayApp ({0}) FAILED to update mounted device due to missing device display name", this.GetHashCode());
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (this.menuLock)
                {
                    // Search for menu
                    var titleNode = this.ItemWithName(title);
                    // FoundDevice also hides the instruction row if this is the first device row.
                    if (titleNode == null)
                    {
                        // Menu not found. Let's try to add one
                        this.FoundDevice(device);
                        // Looks the row up again, because FoundDevice adds nothing when there is
                        // no device section (the limited menu). In that case titleNode stays null
                        // and the warning below is logged.
                        titleNode = this.ItemWithName(title);
                    }

                    if (titleNode != null)
                    {
                        titleNode.Font = new Font(titleNode.Font, System.Drawing.FontStyle.Bold); // We don't know while device got unmounted last time

                        // Prepare submenu
                        var storageItem = this.SubItemWithName(titleNode as System.Windows.Forms.ToolStripMenuItem, SystemTrayApp.Storage);
                        // Each sub-item is reused if present and created only when missing, so a
                        // repeated call doesn't attach a second Item_Click handler.
                        if (storageItem == null)
                        {
                            // Storage starts disabled with a not-ready label.
                            // DidReceiveDeviceProperty later rewrites its text with the free
                            // space.
                            storageItem = new System.Windows.Forms.ToolStripMenuItem();
                            storageItem.Enabled  = false;
                            storageItem.Text     = Resources.StorageNotReady;
                            storageItem.Name     = SystemTrayApp.Storage;
                            storageItem.Font     = new Font(titleNode.Font, System.Drawing.FontStyle.Regular);
                        }

                        var openItem = this.SubItemWithName(titleNode as System.Windows.Forms.ToolStripMenuItem, SystemTrayApp.Open);
                        if (openItem == null)
                        {
                            openItem = new System.Windows.Forms.ToolStripMenuItem();
                            openItem.Text        = Resources.Open;
                            openItem.Name        = SystemTrayApp.Open;
                            openItem.Click      += new System.EventHandler(this.Item_Click);
                            openItem.Font        = new Font(titleNode.Font, System.Drawing.FontStyle.Regular);
                        }

                        var ejectItem = this.SubItemWithName(titleNode as System.Windows.Forms.ToolStripMenuItem, SystemTrayApp.Eject);
                        if (ejectItem == null)
                        {
                            ejectItem       = new System.Windows.Forms.ToolStripMenuItem();
                            ejectItem.Text  = Resources.Eject;
                            ejectItem.Name  = SystemTrayApp.Eject;
                            ejectItem.Click += new System.EventHandler(this.Item_Click);
                            ejectItem.Font  = new Font(titleNode.Font, System.Drawing.FontStyle.Regular);
                        }

                        (titleNode as System.Windows.Forms.ToolStripMenuItem).DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { storageItem, openItem, ejectItem });

                        // Move the menu to the beginning of device list
                        var index = this.menu.Items.IndexOfKey(title);
                        // Index 1 is right below NearbyDevice_Title, since FoundDevice removed the
                        // instruction row. Example: mounting B in [Title, A, B, Divider] removes
                        // index 2 and inserts at 1, giving [Title, B, A, Divider]. Bookkeeping and
                        // the property request run only here. If the key lookup fails, the row is
                        // bold with a submenu but isn't counted as mounted.
                        if (index >= 0)
                        {
                            this.menu.Items.RemoveAt(index);
                            this.menu.Items.Insert(1, titleNode);

                            // Dispatch internal event
                            this.MountedDevice(device);

                            // Request device property such as free storage
                            this.RequestDeviceProperty(device);
                        }
                        else
                        {
                            logger.Warn("SystemTrayApp ({0}) FAILED to update mounted device ({1}) due to invalid menu item index", this.GetHashCode(), title);
                        }
                    }
                    else
                    {
                        logger.Warn("SystemTrayApp ({0}) FAILED to update mounted device ({1}) due to missing menu item", this.GetHashCode(), title);
                    }
                }
            });
        }

        /// <summary>
        /// Undoes DidMountDevice on the dispatcher. A device flagged in lostMountedDevices is
        /// removed outright. Otherwise its row loses bold and submenu, returns to the bottom of the
        /// device section, and is removed as well if the device is no longer nearby.
        /// </summary>
        public void DidEjectDevice(DeviceInfo device)
        {
            var title = device.DisplayName;
            if (string.IsNullOrEmpty(title))
            {
                logger.Warn("SystemTrayApp ({0}) FAILED to update ejected device due to missing device display name", this.GetHashCode());
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (this.menuLock)
                {
                    var titleNode = this.ItemWithName(title);
                    if (titleNode != null)
                    {
                        // The device went out of range while mounted, so the target-manager
                        // handler kept its row. Once ejected, the row goes and the flag is
                        // cleared.
                        if (this.DeviceWithNameLostWhenMounted(title))
                        {
                            this.EjectedDevice(device);
                            this.LostDevice(device);
                            this.RemoveLostMountedDeviceWithName(title);
                        }
                        else
                        {
                            titleNode.Font = new Font(titleNode.Font, System.Drawing.FontStyle.Regular);
                            // RemoveSubmenu detaches Item_Click from Open and Eject before
                            // clearing, so the row becomes a plain mount entry again.
                            this.RemoveSubmenu(titleNode as System.Windows.Forms.ToolStripMenuItem);

                            var index = this.menu.Items.IndexOfKey(title);
                            if (index >= 0)
                            {
                                this.menu.Items.RemoveAt(index);
                                // After the removal, the divider index is where the row belongs.
                                // Example: removing B from [Title, B, A, Divider] gives [Title, A,
                                // Divider]; the divider is at 2, so inserting there gives [Title,
                                // A, B, Divider].
                                index = this.DeviceSectionBottomIndex();
                                if (index >= 0)
                                {
                                    this.menu.Items.Insert(index, titleNode);
                                }

                                // Dispatch internal event
                                this.EjectedDevice(device);
                                // EjectedDevice runs first, so the icon drops back once no device
                                // is mounted. A device that is no longer nearby then loses its
                                // row.
                                if (device.Nearby == false)
                                    this.LostDevice(device);
                            }
                            else
                            {
                                logger.Warn("SystemTrayApp ({0}) FAILED to update ejected device ({1}) due to invalid menu item index", this.GetHashCode(), title);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Only the Storage sub-item's text changes. A row without a submenu, or a device without a
        /// row, is left as it is.
        /// </summary>
        public void DidReceiveDeviceProperty(DeviceInfo device, DeviceProperty property)
        {
            var title = device.DisplayName;
            if (string.IsNullOrEmpty(title))
            {
                logger.Warn("SystemTrayApp ({0}) FAILED to update device property due to missing device display name", this.GetHashCode());
                return;
            }

            var titleNode = this.ItemWithName(title);
            if (titleNode != null)
            {
                // Update storage info
                var subItem = this.SubItemWithName(titleNode as System.Windows.Forms.ToolStripMenuItem, SystemTrayApp.Storage);
                if (subItem != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The text is Resources.StorageReady formatted with the free byte count,
                        // which Utils.GetReadableSize turns into a readable size.
                        subItem.Text = string.Format(Resources.StorageReady, Elbenix.Kit.Utils.GetReadableSize(property.FreeStorageInBytes));
                    });
                }
            }
        }

        /// <summary>
        /// Greys out Check Updates with its in-progress label until DidCheckForUpdates restores it.
        /// </summary>
        public void WillCheckForUpdates()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.DisableCheckUpdateMenu();
            });
        }

        public void DidCheckForUpdates()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.EnableCheckUpdateMenu();
            });
        }

        /// <summary>
        /// Any USB state change rebuilds the whole menu, even when the mode stays the same, because
        /// UpdateMenuOnNetworkReachabilityChanged has no transition check of its own.
        /// </summary>
        public void UsbDeviceConnected()
        {
            this.usbConnected = true;
            this.UpdateMenuOnNetworkReachabilityChanged();
        }

        public void UsbDevicesDisconnected()
        {
            this.usbConnected = false;
            this.UpdateMenuOnNetworkReachabilityChanged();
        }

        /// <summary>
        /// Shows a balloon with the localized start-up title and message. A failure to show it is
        /// logged by ShowBalloonTip and goes no further.
        /// </summary>
        public void NotifyAppStarted()
        {
            this.ShowBalloonTip(Resources.AppStartedBalloonTipTitle, Resources.AppStartedBalloonTipMessage);
        }

        #region Private Methods

        /// <summary>
        /// Returns false as soon as any reported reachability is None, and true otherwise,
        /// including for an empty list. Example: a list holding None gives false; a list with no
        /// None entry gives true. It also stores the list it read.
        /// </summary>
        private bool ShallEnableNormalMenu()
        {
            var shouldNormal = true;

            this.reachabilityStatusList = NetworkReachability.Instance.Reachabilities;
            foreach (var status in this.reachabilityStatusList)
            {
                if (status == NetworkReachability.ReachabilityType.None)
                {
                    shouldNormal = false;
                    break;
                }
            }

            return shouldNormal;
        }

        /// <summary>
        /// Appends the full menu in a fixed order: device title, instruction and divider; version
        /// and Check Updates with a divider; Preferences, Help, Feedback and About with a divider;
        /// Quit. Device rows and the license section are then inserted by key, so the menu must be
        /// empty on entry. The constructor starts with a new menu, and the rebuild clears it first.
        /// </summary>
        private void EnableNormalMenu()
        {
            lock (this.menuLock)
            {
                // Title
                var titleItem = new System.Windows.Forms.ToolStripMenuItem();
                // Label rows are created disabled and without a Click handler, and
                // RemoveAllMenuItems skips disabled items when it detaches handlers.
                titleItem.Enabled = false;
                titleItem.Text    = Resources.LaunchAirMount1;
                titleItem.Name    = SystemTrayApp.NearbyDevice_Title;
                this.menu.Items.Add(titleItem);

                // Title
                titleItem = new System.Windows.Forms.ToolStripMenuItem();
                titleItem.Enabled = false;
                titleItem.Text    = Resources.LaunchAirMount2;
                titleItem.Name    = SystemTrayApp.NearbyDevice_Instruction;
                this.menu.Items.Add(titleItem);

                // Divider
                var deviceDivider = new System.Windows.Forms.ToolStripSeparator();
                deviceDivider.Name = SystemTrayApp.NearbyDevice_Divider;
                this.menu.Items.Add(deviceDivider);




                // Version
                var versionItem = new System.Windows.Forms.ToolStripMenuItem();
                versionItem.Enabled = false;
                versionItem.Text = "Version " + ApplicationInfo.AppVersion;
                versionItem.Name = SystemTrayApp.Version;
                this.menu.Items.Add(versionItem);

                versionItem = new System.Windows.Forms.ToolStripMenuItem();
                versionItem.Text = Resources.CheckUpdate;
                versionItem.Name = SystemTrayApp.CheckUpdates;
                // Check Updates is the one clickable item in the version block.
                // DisableCheckUpdateMenu and EnableCheckUpdateMenu find it by key and toggle it.
                versionItem.Click += new System.EventHandler(this.Item_Click);
                this.menu.Items.Add(versionItem);

                // Divider
                var versionDivider = new System.Windows.Forms.ToolStripSeparator();
                versionDivider.Name = SystemTrayApp.Version_Divider;
                this.menu.Items.Add(versionDivider);




                // Preference
                var systemPreferenceItem = new System.Windows.Forms.ToolStripMenuItem();
                systemPreferenceItem.Text    = Resources.Preferences;
                systemPreferenceItem.Name    = SystemTrayApp.Preferences;
                systemPreferenceItem.Click  += new System.EventHandler(this.Item_Click);
                this.menu.Items.Add(systemPreferenceItem);

                // Help
                var helpItem = new System.Windows.Forms.ToolStripMenuItem();
                helpItem.Text    = Resources.Help;
                helpItem.Name    = SystemTrayApp.Help;
                helpItem.Click  += new System.EventHandler(this.Item_Click);
                this.menu.Items.Add(helpItem);

                // Feedback
                var feedbackItem = new System.Windows.Forms.ToolStripMenuItem();
                feedbackItem.Text    = Resources.Feedback;
                feedbackItem.Name    = SystemTrayApp.Feedback;
                feedbackItem.Click  += new System.EventHandler(this.Item_Click);
                this.menu.Items.Add(feedbackItem);

                // About
                var aboutItem = new System.Windows.Forms.ToolStripMenuItem();
                aboutItem.Text    = Resources.About;
                aboutItem.Name    = SystemTrayApp.About;
                aboutItem.Click  += new System.EventHandler(this.Item_Click);
                this.menu.Items.Add(aboutItem);

                var helpDivider     = new System.Windows.Forms.ToolStripSeparator();
                helpDivider.Name    = SystemTrayApp.Help_Divider;
                this.menu.Items.Add(helpDivider);

                // Quit
                var quitItem = new System.Windows.Forms.ToolStripMenuItem();
                quitItem.Text    = Resources.Quit;
                quitItem.Name    = SystemTrayApp.Quit;
                quitItem.Click  += new System.EventHandler(this.Item_Click);
                this.menu.Items.Add(quitItem);

                if (this.appDelegate != null)
                {
                    // Only devices that the delegate reports and that are flagged Nearby get rows,
                    // after SkipDevice filters them. FoundDevice hides the instruction for the
                    // first one.
                    var devices = this.appDelegate.NearbyDevicesForSystemTrayApp(this);
                    if (devices != null)
                    {
                        foreach (var device in devices)
                        {
                            if (this.SkipDevice(device))
                            {
                                logger.Debug("SystemTrayApp ({0}) SKIPPED adding/deleting device with name ({1})", this.GetHashCode(), device.DisplayName);
                                continue;
                            }

                            if (device.Nearby == true)
                            {
                                logger.Info("SystemTrayApp ({0}) will add nearby device ({1})", this.GetHashCode(), device.DisplayName);
                                this.FoundDevice(device);
                            }
                        }
                    }

                    // AddProductLicenseSection inserts above Version, which exists by this point
                    // in the build.
                    if (this.appDelegate.SystemTrayAppShouldShowProductLicense(this))
                        this.AddProductLicenseSection();
                }

                // Sets the idle icon even if devices are still mounted.
                // UpdateMenuOnNetworkReachabilityChanged afterwards replays DidMountDevice, which
                // sets the connected icon again.
                this.notifyIcon.Icon    = Resources.tray_normal;
                this.menuDisabled       = false;
            }
        }

        /// <summary>
        /// Builds the minimal menu: two disabled no-Wi-Fi labels, a divider and Quit. With no
        /// NearbyDevice_Title item, DeviceSectionBottomIndex returns -1, so AddMenuForDevice
        /// inserts no device row while this menu is shown.
        /// </summary>
        private void EnableLimitedMenu()
        {
            lock (this.menuLock)
            {
                // No Wi-Fi Message
                var noWiFiItem1 = new System.Windows.Forms.ToolStripMenuItem();
                noWiFiItem1.Enabled = false;
                noWiFiItem1.Text = Resources.NoWiFiMessage1;
                noWiFiItem1.Name = SystemTrayApp.NoWiFi_1;
                this.menu.Items.Add(noWiFiItem1);

                // No Wi-Fi Message
                var noWiFiItem2 = new System.Windows.Forms.ToolStripMenuItem();
                noWiFiItem2.Enabled = false;
                noWiFiItem2.Text    = Resources.NoWiFiMessage2;
                noWiFiItem2.Name    = SystemTrayApp.NoWiFi_2;
                this.menu.Items.Add(noWiFiItem2);

                // Divider
                var deviceDivider = new System.Windows.Forms.ToolStripSeparator();
                deviceDivider.Name = SystemTrayApp.NoWiFi_Divider;
                this.menu.Items.Add(deviceDivider);

                var quitItem    = new System.Windows.Forms.ToolStripMenuItem();
                quitItem.Text   = Resources.Quit;
                quitItem.Name   = SystemTrayApp.Quit;
                quitItem.Click  += new System.EventHandler(this.Item_Click);
                this.menu.Items.Add(quitItem);

                this.notifyIcon.Icon    = Resources.tray_disable;
                this.menuDisabled       = true;
            }
        }

        /// <summary>
        /// Rebuilds the whole menu on the dispatcher. Normal mode is chosen when USB is connected
        /// or no reachability is None; known devices are then re-added and mounted ones replayed.
        /// Otherwise every row and the mounted set are dropped before switching to the limited
        /// menu.
        /// </summary>
        private void UpdateMenuOnNetworkReachabilityChanged()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (this.usbConnected || this.ShallEnableNormalMenu())
                {
                    // Restore menu items
                    this.RemoveAllMenuItems();
                    this.EnableNormalMenu();

                    // Check product license
                    if (this.appDelegate != null && this.appDelegate.SystemTrayAppShouldShowProductLicense(this))
                        this.AddProductLicenseSection();

                    // RemoveAllMenuItems doesn't touch foundDevices, so its entries are the rows
                    // to put back.
                    if (this.ShallRestoreDeviceSection())
                    {
                        // Restore device menu items
                        this.HideInstructionOnDeviceSection();
                        this.RestoreDeviceSection();

                        // Mounted devices get back their submenu, bold style and connected icon.
                        lock (this.mountedDevices)
                        {
                            // Iterates a copy because DidMountDevice writes mountedDevices through
                            // MountedDevice. Its nested Dispatcher.Invoke runs inline because this
                            // code already runs on the dispatcher thread.
                            foreach (var device in this.mountedDevices.Values.ToList())
                                this.DidMountDevice(device);
                        }
                    }
                }
                else
                {
                    // All devices get lost
                    this.LostAllDevices();
                    // Rows and foundDevices entries are removed first, while the device section
                    // still exists; then mountedDevices is emptied. EnableLimitedMenu sets the
                    // disabled icon afterwards.
                    this.EjectedAllDevices();

                    // Remove all menu items and transit to limited menu
                    this.RemoveAllMenuItems();
                    this.EnableLimitedMenu();
                }
            });
        }

        /// <summary>
        /// Detaches Item_Click from enabled top-level menu items and from their submenu items, then
        /// clears the top level. Removing with a fresh EventHandler works because delegates compare
        /// equal by target and method. Separators and disabled items are skipped.
        /// </summary>
        private void RemoveAllMenuItems()
        {
            lock (this.menuLock)
            {
                // Remove listeners
                foreach (var item in this.menu.Items)
                {
                    var menu = item as System.Windows.Forms.ToolStripMenuItem;
                    if (menu == null || menu.Enabled == false)
                        continue;

                    // Remove its top level
                    menu.Click -= new System.EventHandler(this.Item_Click);

                    // Remove its submenu items
                    this.RemoveSubmenu(menu);
                }

                // Clear top level
                try
                {
                    // An exception from Clear is logged here rather than thrown to the caller.
                    this.menu.Items.Clear();
                }
                catch (Exception e)
                {
                    logger.Warn("Problem removing menu items due to {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// Uses the same pattern one level down: it detaches handlers from the enabled sub-items,
        /// then clears the dropdown. A failed clear is only logged.
        /// </summary>
        private void RemoveSubmenu(System.Windows.Forms.ToolStripMenuItem item)
        {
            // Remove listeners
            foreach (var subMenu in item.DropDownItems)
            {
                var menu = subMenu as System.Windows.Forms.ToolStripMenuItem;
                if (menu == null || menu.Enabled == false)
                    continue;

                menu.Click -= new System.EventHandler(this.Item_Click);
            }

            // Remove all
            try
            {
                item.DropDownItems.Clear();
            }
            catch (Exception e)
            {
                logger.Warn("Problem removing submenu items due to {0}", e.ToString());
            }
        }

        /// <summary>
        /// Adds a disabled license-status row and its divider just above Version, and only once.
        /// Both inserts use the same index, so the divider, inserted first, is pushed down: [...,
        /// Version] becomes [..., ProductLicense, ProductLicense_Divider, Version]. Without a
        /// Version item, as in the limited menu, nothing is inserted.
        /// </summary>
        private void AddProductLicenseSection()
        {
            lock (this.menuLock)
            {
                var productLicenseStatus = this.ItemWithName(SystemTrayApp.ProductLicense);
                if (productLicenseStatus == null)    // Only add once
                {
                    productLicenseStatus        = new System.Windows.Forms.ToolStripMenuItem();
                    productLicenseStatus.Enabled = false;
                    productLicenseStatus.Text    = Resources.LicenseStatusNotReady;
                    productLicenseStatus.Name    = SystemTrayApp.ProductLicense;

                    int bottomIndex = this.menu.Items.IndexOfKey(SystemTrayApp.Version);
                    if (bottomIndex >= 0)
                    {
                        var divider = new System.Windows.Forms.ToolStripSeparator();
                        divider.Name = SystemTrayApp.ProductLicense_Divider;
                        this.menu.Items.Insert(bottomIndex, divider);

                        this.menu.Items.Insert(bottomIndex, productLicenseStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Removes Purchase and Activate together with their handlers, then the status row and its
        /// divider. Each missing item is skipped, so repeated calls are harmless.
        /// </summary>
        private void RemoveProductLicenseSection()
        {
            lock (this.menuLock)
            {
                var purchase = this.ItemWithName(SystemTrayApp.Purchase);
                if (purchase != null)
                {
                    purchase.Click -= new System.EventHandler(this.Item_Click);
                    this.menu.Items.Remove(purchase);
                }

                var activate = this.ItemWithName(SystemTrayApp.Activate);
                if (activate != null)
                {
                    activate.Click -= new System.EventHandler(this.Item_Click);
                    this.menu.Items.Remove(activate);
                }

                var productLicense = this.ItemWithName(SystemTrayApp.ProductLicense);
                if (productLicense != null)
                    this.menu.Items.Remove(productLicense);

                var divider = this.ItemWithName(SystemTrayApp.ProductLicense_Divider);
                if (divider != null)
                    this.menu.Items.Remove(divider);
            }
        }

        private void AddPurchaseMenu()
        {
            lock (this.menuLock)
            {
                RemoveActivateMenu();

                var purchaseItem = this.ItemWithName(SystemTrayApp.Purchase);
                if (purchaseItem == null)    // Only add once
                {
                    purchaseItem        = new System.Windows.Forms.ToolStripMenuItem();
                    purchaseItem.Text   = Resources.Purchase;
                    purchaseItem.Name   = SystemTrayApp.Purchase;
                    purchaseItem.Click += new System.EventHandler(this.Item_Click);

                    int index = this.menu.Items.IndexOfKey(SystemTrayApp.ProductLicense_Divider);
                    if (index >= 0)
                        this.menu.Items.Insert(index, purchaseItem);
                }
            }
        }

        private void RemovePurchaseMenu()
        {
            lock (this.menuLock)
            {
                var purchaseItem = this.ItemWithName(SystemTrayApp.Purchase);
                if (purchaseItem != null)
                {
                    purchaseItem.Click -= new System.EventHandler(this.Item_Click);

                    this.menu.Items.Remove(purchaseItem);
                }
            }
        }

        private void AddActivateMenu()
        {
            lock (this.menuLock)
            {
                RemovePurchaseMenu();

                var activateItem = this.ItemWithName(SystemTrayApp.Activate);
                if (activateItem == null)    // Only add once
                {
                    activateItem        = new System.Windows.Forms.ToolStripMenuItem();
                    activateItem.Text   = Resources.Activate;
                    activateItem.Name   = SystemTrayApp.Activate;
                    activateItem.Click += new System.EventHandler(this.Item_Click);

                    int index = this.menu.Items.IndexOfKey(SystemTrayApp.ProductLicense_Divider);
                    if (index >= 0)
                        this.menu.Items.Insert(index, activateItem);
                }
            }
        }

        private void RemoveActivateMenu()
        {
            lock (this.menuLock)
            {
                var activateItem = this.ItemWithName(SystemTrayApp.Activate);
                if (activateItem != null)
                {
                    activateItem.Click -= new System.EventHandler(this.Item_Click);

                    this.menu.Items.Remove(activateItem);
                }
            }
        }

        private void RestoreDeviceSection()
        {
            // foundDevices is locked on its own, apart from menuLock; AddMenuForDevice then takes
            // menuLock and foundDevices again on the same thread, which re-entrancy permits. The
            // loop runs over a copy because AddMenuForDevice writes foundDevices.
            lock (this.foundDevices)
            {
                foreach (var device in this.foundDevices.Values.ToList())
                {
                    // AddMenuForDevice skips names that already have a row, so devices
                    // EnableNormalMenu added from the delegate aren't duplicated.
                    this.AddMenuForDevice(device);
                }
            }
        }

        /// <summary>
        /// True when at least one device row existed before the rebuild. When empty, the
        /// instruction rows from EnableNormalMenu stay.
        /// </summary>
        private bool ShallRestoreDeviceSection()
        {
            lock (this.foundDevices)
            {
                return (this.foundDevices.Count > 0);
            }
        }

        /// <summary>
        /// Brings back the launch title and instruction once no device rows remain. The title is
        /// inserted at index 0 if missing; otherwise only its text is switched back from the
        /// Devices label.
        /// </summary>
        private void ShowInstructionOnDeviceSection()
        {
            lock (this.menuLock)
            {
                var titleItem = this.ItemWithName(SystemTrayApp.NearbyDevice_Title);
                if (titleItem == null)    // Only add once
                {
                    titleItem           = new System.Windows.Forms.ToolStripMenuItem();
                    titleItem.Enabled   = false;
                    titleItem.Text      = Resources.LaunchAirMount1;
                    titleItem.Name      = SystemTrayApp.NearbyDevice_Title;
                    this.menu.Items.Insert(0, titleItem);
                }
                else
                {
                    titleItem.Text      = Resources.LaunchAirMount1;
                }

                titleItem = this.ItemWithName(SystemTrayApp.NearbyDevice_Instruction);
                if (titleItem == null)    // Only add once
                {
                    int bottomIndex = this.menu.Items.IndexOfKey(SystemTrayApp.NearbyDevice_Divider);
                    // bottomIndex > 0 requires the divider to exist below the title. The
                    // instruction is then inserted just above the divider.
                    if (bottomIndex > 0)
                    {
                        titleItem           = new System.Windows.Forms.ToolStripMenuItem();
                        titleItem.Enabled   = false;
                        titleItem.Text      = Resources.LaunchAirMount2;
                        titleItem.Name      = SystemTrayApp.NearbyDevice_Instruction;
                        this.menu.Items.Insert(bottomIndex, titleItem);
                    }         
                }
                else
                {
                    titleItem.Text      = Resources.LaunchAirMount2;
                }

                var divider = this.ItemWithName(SystemTrayApp.NearbyDevice_Divider);
                if (divider == null)
                {
                    var deviceDivider = new System.Windows.Forms.ToolStripSeparator();
                    deviceDivider.Name = SystemTrayApp.NearbyDevice_Divider;

                    int bottomIndex = this.menu.Items.IndexOfKey(SystemTrayApp.NearbyDevice_Divider);
                    if (bottomIndex > 0)
                        this.menu.Items.Insert(bottomIndex, deviceDivider);
                }
            }
        }

        /// <summary>
        /// Switches the section title to the Devices label and removes the instruction row.
        /// FoundDevice calls this before the first device row is added.
        /// </summary>
        private void HideInstructionOnDeviceSection()
        {
            lock (this.menuLock)
            {
                var titleItem = this.ItemWithName(SystemTrayApp.NearbyDevice_Title);
                if (titleItem == null)    // Only add once
                {
                    titleItem           = new System.Windows.Forms.ToolStripMenuItem();
                    titleItem.Enabled   = false;
                    titleItem.Text      = Resources.Devices;
                    titleItem.Name      = SystemTrayApp.NearbyDevice_Title;
                }
                else
                {
                    titleItem.Text      = Resources.Devices;
                }

                titleItem = this.ItemWithName(SystemTrayApp.NearbyDevice_Instruction);
                if (titleItem != null)
                    this.menu.Items.Remove(titleItem);
            }
        }

        /// <summary>
        /// Restores the clickable Check Updates label. This is a no-op when the item is absent, as
        /// in the limited menu.
        /// </summary>
        private void EnableCheckUpdateMenu()
        {
            lock (this.menuLock)
            {
                var item = this.ItemWithName(CheckUpdates);
                if (item != null)
                {
                    item.Text    = Resources.CheckUpdate;
                    item.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Greys out Check Updates and shows its progress text; the item keeps its Click handler.
        /// </summary>
        private void DisableCheckUpdateMenu()
        {
            lock (this.menuLock)
            {
                var item = this.ItemWithName(CheckUpdates);
                if (item != null)
                {
                    item.Text    = Resources.CheckUpdateProgress;
                    item.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Adds one clickable row, named and labelled with the display name, just above
        /// NearbyDevice_Divider. The device is recorded in foundDevices only when the row is
        /// actually inserted. An existing row with that name leaves both the menu and foundDevices
        /// unchanged.
        /// </summary>
        private void AddMenuForDevice(DeviceInfo device)
        {
            lock (this.menuLock)
            {
                var name = device.DisplayName;
                if (string.IsNullOrEmpty(name))
                {
                    logger.Warn("SystemTrayApp ({0}) FAILED to add menu item for device due to missing device display name", this.GetHashCode());
                    return;
                }

                var item = this.ItemWithName(name);
                if (item == null)    // Only add once
                {
                    item        = new System.Windows.Forms.ToolStripMenuItem();
                    item.Text   = name;
                    item.Name   = name;
                    item.Click += new System.EventHandler(this.Item_Click);

                    // Inserting at the divider's index puts the row at the end of the device list,
                    // below the rows that DidMountDevice moved to the top.
                    int bottomIndex = this.DeviceSectionBottomIndex();
                    if (bottomIndex >= 0)
                    {
                        this.menu.Items.Insert(bottomIndex, item);
                        lock (this.foundDevices)
                        {
                            this.foundDevices.Set(device.DisplayName, device);
                        }
                    }
                    else
                    {
                        logger.Warn("SystemTrayApp ({0}) FAILED to add menu item for device ({1}) due to menu not ready", this.GetHashCode(), device.DisplayName);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the row and its foundDevices entry only if a row with the display name exists,
        /// detaching the row's Click handler first.
        /// </summary>
        private void RemoveMenuForDevice(DeviceInfo device)
        {
            lock (this.menuLock)
            {
                var item = this.ItemWithName(device.DisplayName);
                if (item != null)
                {
                    item.Click -= new System.EventHandler(this.Item_Click);

                    this.menu.Items.Remove(item);

                    lock (this.foundDevices)
                    {
                        this.foundDevices.Remove(device.DisplayName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the divider's index as the insertion point for device rows. It returns -1 when
        /// there is no section title, as in the limited menu, or no divider; callers treat -1 as a
        /// menu that isn't ready.
        /// </summary>
        private int DeviceSectionBottomIndex()
        {
            lock (this.menuLock)
            {
                var titleItem = this.ItemWithName(SystemTrayApp.NearbyDevice_Title);
                if (titleItem != null)
                {
                    return this.menu.Items.IndexOfKey(SystemTrayApp.NearbyDevice_Divider);
                }

                return -1;
            }
        }

        /// <summary>
        /// Searches only top-level items (Find with searchAllChildren false) and returns the first
        /// match if it is a menu item or a separator. Empty names and other item kinds yield null.
        /// </summary>
        private System.Windows.Forms.ToolStripItem ItemWithName (string name)
        {
            if (string.IsNullOrEmpty(name))   return null;

            lock (this.menuLock)
            {
                var result = this.menu.Items.Find(name, false);
                if (result.Length > 0)
                {
                    if (result[0] is System.Windows.Forms.ToolStripMenuItem)          return result[0];
                    if (result[0] is System.Windows.Forms.ToolStripSeparator) return result[0];
                }

                return null;
            }
        }

        /// <summary>
        /// Does the same lookup within one item's dropdown. A null parent yields null, so callers
        /// can pass the result of an as cast directly.
        /// </summary>
        private System.Windows.Forms.ToolStripItem SubItemWithName(System.Windows.Forms.ToolStripMenuItem item, string name)
        {
            if (item == null || string.IsNullOrEmpty(name))   return null;

            lock (this.menuLock)
            {
                var result = item.DropDownItems.Find(name, false);
                if (result.Length > 0)
                {
                    if (result[0] is System.Windows.Forms.ToolStripMenuItem)          return result[0];
                    if (result[0] is System.Windows.Forms.ToolStripSeparator) return result[0];
                }

                return null;
            }
        }

        /// <summary>
        /// The answer to this request comes back through DidReceiveDeviceProperty, which fills in
        /// the Storage label.
        /// </summary>
        private void RequestDeviceProperty(DeviceInfo device)
        {
            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppRequestDeviceProperty(this, device);
        }

        /// <summary>
        /// Returns true for any device whose PlatformCode isn't exactly the code compared here.
        /// Such devices get no rows from EnableNormalMenu or from the target-manager handler.
        /// </summary>
        private bool SkipDevice(DeviceInfo device)
        {
            return (device.PlatformCode.Equals("i") == false);
        }

        /// <summary>
        /// Hides the instruction when foundDevices is empty before the add, that is, for the first
        /// device. The count is read under the collection lock, which is released before the menu
        /// calls.
        /// </summary>
        private void FoundDevice(DeviceInfo device)
        {
            var deviceCount = -1;
            lock (this.foundDevices)
            {
                deviceCount = this.foundDevices.Count;
            }

            // When there's no device for the first time, we need hide the instruction
            if (deviceCount == 0)
                this.HideInstructionOnDeviceSection();

            this.AddMenuForDevice(device);
        }

        /// <summary>
        /// Removes the row, then shows the instruction again if that left foundDevices empty.
        /// Example: with one device shown, removing it drops the count to 0 and the launch text
        /// returns.
        /// </summary>
        private void LostDevice(DeviceInfo device)
        {
            this.RemoveMenuForDevice(device);

            var deviceCount = -1;
            lock (this.foundDevices)
            {
                deviceCount = this.foundDevices.Count;
            }

            // if there's no device, show instruction
            if (deviceCount == 0)
                this.ShowInstructionOnDeviceSection();
        }

        /// <summary>
        /// Iterates a copy because LostDevice removes entries from foundDevices. The last removal
        /// brings the instruction back.
        /// </summary>
        private void LostAllDevices()
        {
            lock (this.foundDevices)
            {
                var devices = this.foundDevices.Values.ToList<DeviceInfo>(); // Make a copy
                foreach (var device in devices)
                {
                    this.LostDevice(device);
                }
            }
        }

        /// <summary>
        /// Looks up a shown device by display name and returns null for empty or unknown names.
        /// </summary>
        private DeviceInfo DeviceWithName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            lock (this.foundDevices)
            {
                DeviceInfo device = null;
                foundDevices.TryGetValue(name, out device);
                return device;
            }
        }        

        /// <summary>
        /// Switches to the connected icon and records the device under its display name.
        /// </summary>
        private void MountedDevice(DeviceInfo device)
        {
            lock (this.mountedDevices)
            {
                this.notifyIcon.Icon = Resources.tray_connected;
                this.mountedDevices.Set(device.DisplayName, device);
            }
        }

        /// <summary>
        /// Drops the device. Only when no mounted device is left does the icon fall back, to the
        /// disabled or idle icon depending on menuDisabled. Example: with A and B mounted, ejecting
        /// A keeps the connected icon.
        /// </summary>
        private void EjectedDevice(DeviceInfo device)
        {
            lock (this.mountedDevices)
            {
                this.mountedDevices.Remove(device.DisplayName);

                if (this.mountedDevices.Count == 0)
                {
                    // Resume back to normal icon if menu is enabled
                    if (this.menuDisabled)
                        this.notifyIcon.Icon = Resources.tray_disable;
                    else
                        this.notifyIcon.Icon = Resources.tray_normal;

                }
            }
        }

        /// <summary>
        /// Empties mountedDevices without touching the icon. The rebuild calls it just before
        /// EnableLimitedMenu sets its own icon.
        /// </summary>
        private void EjectedAllDevices()
        {
            lock (this.mountedDevices)
            {
                this.mountedDevices.Clear();
            }
        }

        private bool IsDeviceWithNameMounted(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;

            lock (this.mountedDevices)
            {
                return this.mountedDevices.ContainsKey(name);
            }
        }

        /// <summary>
        /// The set holds each name once, so flagging the same device twice changes nothing.
        /// </summary>
        private void AddLostMountedDeviceWithName (string name)
        {
            if (string.IsNullOrEmpty(name)) return;

            lock (this.lostMountedDevices)
            {
                this.lostMountedDevices.Add(name);
            }
        }

        private void RemoveLostMountedDeviceWithName (string name)
        {
            if (string.IsNullOrEmpty(name)) return;

            lock (this.lostMountedDevices)
            {
                this.lostMountedDevices.Remove(name);
            }
        }

        /// <summary>
        /// DidEjectDevice checks this to decide whether the row goes away entirely.
        /// </summary>
        private bool DeviceWithNameLostWhenMounted (string name)
        {
            if (string.IsNullOrEmpty(name)) return false;

            lock (this.lostMountedDevices)
            {
                return this.lostMountedDevices.Contains(name);
            }
        }

        /// <summary>
        /// Handles a click on a device row. item.Text equals the display name used as the key, so
        /// it finds the device; a mounted device is opened, and any other is mounted. A name
        /// missing from foundDevices is logged and ignored.
        /// </summary>
        private void HandleMountMenu(System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            var device = this.DeviceWithName(item.Text);
            if (device == null)
            {
                logger.Warn("SystemTrayApp ({0}) will not mount ({1}) due to device is missing", this.GetHashCode(), item.Text);
                return;
            }

            if (IsDeviceWithNameMounted(item.Text))
            {
                if (this.appDelegate != null)
                    this.appDelegate.SystemTrayAppRequestToOpenDevice(this, device);
                
            }
            else
            {
                if (this.appDelegate != null)
                    this.appDelegate.SystemTrayAppRequestToMountDevice(this, device);
            }            
        }

        /// <summary>
        /// Eject sits in a device row's dropdown, so OwnerItem is that row, and its Text names the
        /// device to look up.
        /// </summary>
        private void HandleEjectMenu(System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            var menu = item.OwnerItem;
            if (menu == null)
            {
                logger.Warn("SystemTrayApp ({0}) will not eject ({1}) due to parent menu is missing", this.GetHashCode(), item.Text);
                return;
            }

            var device = this.DeviceWithName(menu.Text);
            if (device == null)
            {
                logger.Warn("SystemTrayApp ({0}) will not eject ({1}) due to device is missing", this.GetHashCode(), item.Text);
                return;
            }

            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppRequestToEjectDevice(this, device);
        }

        /// <summary>
        /// Finds the device through the parent row, the same way HandleEjectMenu does, then asks
        /// the delegate to open it.
        /// </summary>
        private void HandleOpenDeviceMenu(System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            var menu = item.OwnerItem;
            if (menu == null)
            {
                logger.Warn("SystemTrayApp ({0}) will not open ({1}) due to parent menu is missing", this.GetHashCode(), item.Text);
                return;
            }

            var device = this.DeviceWithName(menu.Text);
            if (device == null)
            {
                logger.Warn("SystemTrayApp ({0}) will not open ({1}) due to device is missing", this.GetHashCode(), item.Text);
                return;
            }

            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppRequestToOpenDevice(this, device);
        }

        private void HandleHelpMenu(System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppOpensHelp(this);
        }

        private void HandleAboutMenu(System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppOpensAbout(this);
        }

        private void HandleFeedbackMenu(System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppOpensFeedback(this);
        }

        private void HandleBuyMenu(System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppRequestToBuy(this);
        }

        private void HandleActivateMenu (System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppRequestToActivate(this);
        }

        private void HandlePreferencesMenu (System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppOpensPreferences(this);
        }

        /// <summary>
        /// The item is disabled before the delegate call, so it can't start a second check while
        /// one runs; DidCheckForUpdates re-enables it. With no delegate, the item stays enabled.
        /// </summary>
        private void HandleCheckUpdatesMenu (System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            if (this.appDelegate != null)
            {
                // Disable until process ends
                this.DisableCheckUpdateMenu();
                this.appDelegate.SystemTrayAppChecksForUpdates(this);
            }
        }

        private void HandleQuitMenu(System.Windows.Forms.ToolStripMenuItem item)
        {
            logger.Debug("Menu item clicked: {0}", item.Text);

            if (this.appDelegate != null)
                this.appDelegate.SystemTrayAppQuits(this);
        }

        /// <summary>
        /// Shows an info balloon for 3000 ms. An empty title or message, or a missing icon, shows
        /// nothing.
        /// </summary>
        private void ShowBalloonTip(string title, string message)
        {
            if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(message))
                return;

            if (notifyIcon == null)
                return;

            try
            {
                notifyIcon.ShowBalloonTip(3000, title, message, System.Windows.Forms.ToolTipIcon.Info);
            }
            catch (Exception e)
            {
                // There are scenarios where multiple balloon tip caused exception - do nothing when failed
                logger.Error("Failed to show balloon tip due to {0}", e.ToString());
            }
        }

        /// <summary>
        /// Maps target-manager events onto the menu. Add, and Update with Found set, both add the
        /// row and clear any lost-while-mounted flag. Update without Found removes the row unless
        /// the device is mounted, in which case it is flagged for DidEjectDevice. Delegate
        /// notifications run through Task.Run, so the dispatcher isn't held while the delegate
        /// works.
        /// </summary>
        void TargetManager_TargetManagerUpdated(object sender, TargetManagerUpdatedEventArgs e)
        {
            var device = e.Device;

            // The filter runs on the raising thread before any dispatch, so skipped devices never
            // touch the menu.
            if (this.SkipDevice(device))
            {
                logger.Debug("SystemTrayApp ({0}) SKIPPED adding/deleting device ({1})", this.GetHashCode(), device.DisplayName);
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (e.Action == TargetManagerUpdatedEventArgs.ActionType.AddAction)
                {
                    logger.Debug("Device ({0}) is found", device.DisplayName);

                    // Device is found? Remove it from "lost list"
                    this.RemoveLostMountedDeviceWithName(device.DisplayName);

                    this.FoundDevice(device);

                    Task.Run(() =>
                    {
                        if (this.appDelegate != null)
                            this.appDelegate.SystemTrayAppDidFindDevice(this, device);
                    });
                }
                else if (e.Action == TargetManagerUpdatedEventArgs.ActionType.UpdateAction)
                {
                    if (device.Found == true)
                    {
                        logger.Debug("Device ({0}) is found", device.DisplayName);

                        // Device is found? Remove it from "lost list"
                        this.RemoveLostMountedDeviceWithName(device.DisplayName);

                        this.FoundDevice(device);

                        Task.Run(() =>
                        {
                            if (this.appDelegate != null)
                                this.appDelegate.SystemTrayAppDidFindDevice(this, device);
                        });
                    }
                    else
                    {
                        logger.Debug("Device ({0}) is lost", device.DisplayName);

                        // A mounted device keeps its row, with its Eject item, until
                        // DidEjectDevice handles it.
                        if (!this.IsDeviceWithNameMounted(device.DisplayName))
                        {
                            this.LostDevice(device);

                            Task.Run(() =>
                            {
                                if (this.appDelegate != null)
                                    this.appDelegate.SystemTrayAppDidRemoveDevice(this, device);
                            });
                        }
                        else
                        {
                            logger.Debug("Device ({0}) is lost while it's mounted", device.DisplayName);

                            // Device is lost? Add it to "lost list" to make sure
                            // we don't tear it down from system tray until it's ejected later
                            this.AddLostMountedDeviceWithName(device.DisplayName);
                        }
                    }
                }
                else if (e.Action == TargetManagerUpdatedEventArgs.ActionType.RemoveAllAction)
                {
                    // Every row goes, but mountedDevices and lostMountedDevices are left as they
                    // are.
                    this.LostAllDevices();
                }
            });
        }

        /// <summary>
        /// Acts only on a mode change: limited to normal when no reachability is None, or normal to
        /// limited when one is. Example: with the menu normal, a None status triggers a rebuild as
        /// limited, while all-reachable statuses do nothing. usbConnected isn't consulted here, but
        /// the rebuild itself checks it.
        /// </summary>
        void NetworkReachability_NetworkReachabilityChanged (object sender, NetworkReachabilityChangedEventArgs e)
        {
            var shouldTransit = false;

            if (this.menuDisabled)
                shouldTransit = this.ShallEnableNormalMenu();
            else
                shouldTransit = !this.ShallEnableNormalMenu();

            if (shouldTransit)
            {
                // Update menu and device section
                this.UpdateMenuOnNetworkReachabilityChanged();
            }
        }

        /// <summary>
        /// Other buttons, such as middle, fall through without opening the menu.
        /// </summary>
        private void NotifyIcon_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left ||
                e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                // Show the context menu on left click as well
                // Trick here is to invoke the private method - ShowContextMenu
                var method = typeof(System.Windows.Forms.NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                method.Invoke(this.notifyIcon, null);             
            }
        }

        /// <summary>
        /// Routes every menu click by item Name. The cast holds because every Click handler in this
        /// class is attached to a ToolStripMenuItem. Unmatched names are device rows, whose Name is
        /// the display name.
        /// </summary>
        private void Item_Click(object sender, EventArgs e)
        {
            var item = (System.Windows.Forms.ToolStripMenuItem)sender;
            switch (item.Name)
            {
                case CheckUpdates:     HandleCheckUpdatesMenu(item);  break;

                case Preferences:      HandlePreferencesMenu(item);   break;
                case Help:             HandleHelpMenu(item);    break;           
                case Feedback:         HandleFeedbackMenu(item); break;
                case About:            HandleAboutMenu(item);   break;

                case Quit:           HandleQuitMenu(item);      break;

                case SystemTrayApp.Open: HandleOpenDeviceMenu(item); break;
                case SystemTrayApp.Eject: HandleEjectMenu(item); break;

                case Purchase:        HandleBuyMenu(item);    break;
                case Activate:        HandleActivateMenu(item);    break;

                default:                              HandleMountMenu(item);   break;
            }
        }
        #endregion // Private Methods

    }
}
