/*
 * Shows modal alert dialogs through the WPF dispatcher of Application.Current, so code on any
 * thread can raise them. Each method shows a DialogWindow with a title and message. These come
 * from parameters or are built with string.Format from resource strings. The code then compares
 * the returned string with the button labels it passed in. Methods that take a CompletionAction
 * report the outcome through it, together with the caller's context object. Most methods use
 * Dispatcher.Invoke, which blocks the caller until the dialog closes and the callback has run. The
 * mount-error, usbmux, photo-access and firewall alerts queue with BeginInvoke instead.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using NLog;
using Elbenix.AirMount.Controls;
using Elbenix.AirMount.Core;
using Elbenix.AirMount.Properties;

namespace Elbenix.AirMount {

    /// <summary>
    /// Singleton: the constructor is private, so Instance is the only way to obtain an object of
    /// this class.
    /// </summary>
    public class NotificationManager {

        /// <summary>
        /// Creates the object on first access. Taking the lock on syncLock means concurrent first
        /// calls all get the same instance, and every later call also takes the lock before
        /// returning it.
        /// </summary>
        public static NotificationManager Instance {
            get {
                lock (syncLock) {
                    if (instance == null) instance = new NotificationManager();
                    return instance;
                }
            }
        }

        /// <summary>
        /// Callback shape for the alerts. yes carries the user's answer, or a fixed true for some
        /// single-button alerts. context is the object the caller handed to the Show method, passed
        /// back as given.
        /// </summary>
        public delegate void CompletionAction(bool yes, object context);

        private NotificationManager(){}

        /// <summary>
        /// context must be a Dictionary&lt;string, object&gt;. The optional entry
        /// "acceptanceAction" is read before the dialog opens, and "transferSetPreparationAction"
        /// is read only after OK is chosen.
        /// </summary>
        public void ShowIncomingTransferRequestAlert(string title, string message, object context){
            
            var dictionary = context as Dictionary<string, object>;

            // Any other context, including null, logs a warning with this instance's hash code and
            // the title. It then returns without showing a dialog, so no acceptance callback runs
            // either.
            if (dictionary == null){
                logger.Warn("NotificationManager ({0}) will not show ({1}) as the context is invalid", GetHashCode(), title);
                return;
            }

            object temp;
            temp = null;
            dictionary.TryGetValue("acceptanceAction", out temp);
            // A missing key, or a value of another type, leaves acceptance null. The ?. calls
            // below then skip it, and the dialog still appears.
            TransferRequestAcceptanceAction acceptance = temp as TransferRequestAcceptanceAction;
            
            // Invoke blocks the calling thread until the user answers and the actions have run.
            Application.Current.Dispatcher.Invoke(() => {
                
                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.OK, Resources.Cancel);
                
                // Ordinal comparison with the OK label. Cancel, or any other returned string,
                // falls to the else branch and reports false.
                if (button.Equals(Resources.OK, StringComparison.Ordinal)){
                    temp = null;
                    // The preparation action runs before acceptance is invoked with true, so
                    // whatever it does has finished by then. On Cancel it never runs.
                    dictionary.TryGetValue("transferSetPreparationAction", out temp);
                    (temp as Action)?.Invoke();
                    acceptance?.Invoke(true);
                } else {
                    acceptance?.Invoke(false);
                }
            });
        }
        
        /// <summary>
        /// Shows the caller's title and message with a single OK button and no callback.
        /// </summary>
        public void ShowMountRequestRejectedAlert(string title, string message, object context = null){
            
            Application.Current.Dispatcher.Invoke(() => {
                
                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.OK);
            });
        }

        /// <summary>
        /// Offers Feedback and Cancel buttons. The Feedback label is also formatted into the
        /// message, so the text can name the button to press.
        /// </summary>
        public void ShowAcceptPairingErrorAlert(object context, CompletionAction completionAction){

            Application.Current.Dispatcher.Invoke(() => {

                string title = Resources.AcceptPairingErrorAlertTitle;
                string message = string.Format(Resources.AcceptPairingErrorAlertMessage, Resources.Feedback);
                
                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.Feedback, Resources.Cancel);
                // true only when the returned string equals the Feedback label; Cancel gives
                // false.
                bool yes = button.Equals(Resources.Feedback, StringComparison.Ordinal);
                
                completionAction?.Invoke(yes, context);
			});	
        }

        /// <summary>
        /// Single OK button. The callback always gets true, whatever string the dialog returns.
        /// </summary>
        public void ShowUsbConnectionErrorAlert(object context = null, CompletionAction completionAction = null){

            Application.Current.Dispatcher.Invoke(() => {

                string title = Resources.UsbConnectionErrorAlertTitle;
                string message = Resources.UsbConnectionErrorAlertMessage;

                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.OK);

                completionAction?.Invoke(true, context);

            });
        }

        /// <summary>
        /// Like the USB alert, except that the caller supplies the message text while the title
        /// comes from resources.
        /// </summary>
        public void ShowBluetoothBrokenErrorAlert(string message, object context = null, CompletionAction completionAction = null) {
            
            Application.Current.Dispatcher.Invoke(() => {

                string title = Resources.BluetoothConnectionErrorAlertTitle;
                
                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.OK);
                
                completionAction?.Invoke(true, context);
            });
            
        }

        /// <summary>
        /// The message fills its placeholder with to. yes is true only when the dialog returns the
        /// OK label, and any other returned string gives false.
        /// </summary>
        public void ShowConnectionSwitchAlert(DeviceInfo device, string from, string to, object context, CompletionAction completionAction){
            
            Application.Current.Dispatcher.Invoke(() => {
                
                string title = Resources.ConnectionSwitchAlertTitle;
                string message = string.Format(Resources.ConnectionSwitchAlertMessage, to);
                
                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.OK, Resources.Cancel);
                bool yes = button.Equals(Resources.OK, StringComparison.Ordinal);
                completionAction?.Invoke(yes, context);
            });
        }

        public void ShowMountErrorAlert(string volumeLabel, string error, object context, CompletionAction completionAction){
            
			// BeginInvoke returns at once; the dialog and callback run on the dispatcher.
			Application.Current.Dispatcher.BeginInvoke((Action)(() => {
                
                string title = Resources.MountFailureAlertTitle;
                string message = string.Format(Resources.MountFailureAlertMessage, volumeLabel);

                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.OK);
                completionAction?.Invoke(true, context);
            }));
        }

        /// <summary>
        /// The title switches to ClearCacheAlertTitle2 when devices are mounted. The message and
        /// the OK/Cancel outcome are the same in both cases.
        /// </summary>
        public void ShowClearCacheAlert(bool hasMountedDevices, object context, CompletionAction completionAction){
            
            Application.Current.Dispatcher.Invoke(() => {

                string title; 
                if (hasMountedDevices) title = Resources.ClearCacheAlertTitle2;
                else title = Resources.ClearCacheAlertTitle;
                string message = Resources.ClearCacheAlertMessage;

                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.OK, Resources.Cancel);
                bool yes = button.Equals(Resources.OK, StringComparison.Ordinal);
                completionAction?.Invoke(yes, context);
			});
        }

		/// <summary>
		/// Queued with BeginInvoke, so the caller returns at once. The callback, always given true,
		/// runs later on the dispatcher thread.
		/// </summary>
		public void ShowUsbmuxDaemonConnectionAlert(object context, CompletionAction completionAction){
			
			Application.Current.Dispatcher.BeginInvoke((Action)(() => {

				string title = Resources.UsbmuxdConnectionAlertTitle;
				string message = Resources.UsbmuxdConnectionAlertMessage;

				DialogWindow window = new DialogWindow();
				string button = window.Show(title, message, Resources.OK);
				completionAction?.Invoke(true, context);
			}));
        }
        
        /// <summary>
        /// The app name fills the message placeholder. The callback always gets true after the
        /// dialog closes.
        /// </summary>
        public void ShowBonjourServiceAlert(object context = null, CompletionAction completionAction = null){

            Application.Current.Dispatcher.Invoke(() => {

                string title = Resources.BonjourServiceAlertTitle;
                string appName = ApplicationInfo.AppName;
                string message = string.Format(Resources.BonjourServiceAlertMessage, appName);

                DialogWindow window = new DialogWindow();
                // Show also takes a callback with the state of a check box, and the stored flag is
                // its negation. A ticked box (check true) writes false to the UserDefaults flag;
                // an unticked box writes true.
                string button = window.Show(title, message, Resources.OK, (check) => {
                    UserDefaults.Instance.ShowBonjourServiceAlert = !check; 
                });
                
                completionAction?.Invoke(true, context);
            });
        }

		public void ShowAppleMobileDeviceServiceAlert(object context = null, CompletionAction completionAction = null) {

			Application.Current.Dispatcher.Invoke(() => {

				string title = Resources.AppleMobileDeviceServiceAlertTitle;
				string appName = ApplicationInfo.AppName;
				string message = string.Format(Resources.AppleMobileDeviceServiceAlertMessage, appName);

				DialogWindow window = new DialogWindow();
				// Same opt-out pattern, stored in ShowAppleServiceAlert.
				string button = window.Show(title, message, Resources.OK, (check) => {
					UserDefaults.Instance.ShowAppleServiceAlert = !check;
				});

				completionAction?.Invoke(true, context);
			});
		}

		public void ShowNoAppleMobileDeviceServiceAlert(object context = null, CompletionAction completionAction = null) {

			Application.Current.Dispatcher.Invoke(() => {

				string title = Resources.NoAppleMobileDeviceServiceAlertTitle;
				string appName = ApplicationInfo.AppName;
				string message = string.Format(Resources.NoAppleMobileDeviceServiceAlertMessage, appName);

				DialogWindow window = new DialogWindow();
				string button = window.Show(title, message, Resources.OK, (check) => {
					// Same negation, written to a third UserDefaults flag.
					UserDefaults.Instance.ShowiTunesAlert = !check;
				});

				completionAction?.Invoke(true, context);
			});
		}

        /// <summary>
        /// The app name fills both message placeholders. restart is true only when the dialog
        /// returns the Restart label; Later gives false.
        /// </summary>
        public void ShowAppUpdatedAlert(string oldVersion, string newVersion, object context, CompletionAction completionAction){

			Application.Current.Dispatcher.Invoke(() => {

				string title = Resources.AppUpdatedAlertTitle;
				string appName = ApplicationInfo.AppName;
				string message = string.Format(Resources.AppUpdatedAlertMessage, appName, appName);

				DialogWindow window = new DialogWindow();
				string button = window.Show(title, message, Resources.Restart, Resources.Later);
				bool restart = button.Equals(Resources.Restart);
				completionAction?.Invoke(restart, context);
            });
        }

        /// <summary>
        /// Same Restart/Later outcome as the update alert, with the app name in a single
        /// placeholder.
        /// </summary>
        public void ShowAppUpdatedRestartAlert(object context, CompletionAction completionAction){

            Application.Current.Dispatcher.Invoke(() => {

                string title = Resources.AppUpdatedRestartAlertTitle;
                string appName = ApplicationInfo.AppName;
                string message = string.Format(Resources.AppUpdatedRestartAlertMessage, appName);

                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.Restart, Resources.Later);
                bool restart = button.Equals(Resources.Restart);
                completionAction?.Invoke(restart, context);
            });
        }

        /// <summary>
        /// The message takes the app name first and then the version. yes reports whether OK came
        /// back.
        /// </summary>
        public void ShowAppUpToDateAlert(string version, object context = null, CompletionAction completionAction = null) {
            
            Application.Current.Dispatcher.Invoke(() => {

                string title = Resources.UpToDateAlertTitle;
                string message = string.Format(Resources.UpToDateAlertMessage, ApplicationInfo.AppName, version);

                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.OK);
                bool yes = button.Equals(Resources.OK, StringComparison.Ordinal);
                completionAction?.Invoke(yes, context);
            });
        }

        public void ShowPhotoAccessLimitAlert(string deviceName, int accessDuration, object context = null, CompletionAction completionAction = null){

			// Queued on the dispatcher like the mount error alert; accessDuration fills the second
			// placeholder of the message.
			Application.Current.Dispatcher.BeginInvoke((Action)(() => {

				// The app name fills the title placeholder. yes is true only when the OK label is
				// returned.
				string title = string.Format(Resources.PhotoAccessLimitAlertTitle, ApplicationInfo.AppName);
                string message = string.Format(Resources.PhotoAccessLimitMessage, deviceName, accessDuration);

				DialogWindow window = new DialogWindow();
				string button = window.Show(title, message, Resources.OK);
				bool yes = button.Equals(Resources.OK, StringComparison.Ordinal);
				completionAction?.Invoke(yes, context);
			}));
        }

        public void ShowPhotoAccessTimeoutAlert(string deviceName, int duration, object context = null, CompletionAction completionAction = null){

            // Queued like the photo-limit alert, so the call returns before the user sees the
            // dialog.
            Application.Current.Dispatcher.BeginInvoke((Action)(() => {

                string title = string.Format(Resources.PhotoAccessTimeoutAlertTitle, ApplicationInfo.AppName);
                // Placeholders map as {0} device name, {1} duration, {2} app name and {3} device
                // name again. For example, device "Pad" with duration 30 passes "Pad", 30, the app
                // name, "Pad".
                string message = string.Format(Resources.PhotoAccessTimeoutAlertMessage, deviceName, duration, ApplicationInfo.AppName, deviceName);

                DialogWindow window = new DialogWindow();
                string button = window.Show(title, message, Resources.OK);
                bool yes = button.Equals(Resources.OK, StringComparison.Ordinal);
                completionAction?.Invoke(yes, context);
            }));
        }
        
		public void ShowFirewallRuleAlert(object context = null, CompletionAction completionAction = null){

            Application.Current.Dispatcher.BeginInvoke((Action)(() => {

                string title = string.Format(Resources.FirewallRuleAlertTitle, ApplicationInfo.AppName);
                // The app name fills the title and both message placeholders.
                string message = string.Format(Resources.FirewallRuleAlertMessage, ApplicationInfo.AppName, ApplicationInfo.AppName);

				DialogWindow window = new DialogWindow();
				string button = window.Show(title, message, Resources.OK);
				bool yes = button.Equals(Resources.OK, StringComparison.Ordinal);
				completionAction?.Invoke(yes, context);
			}));
        }

        /// <summary>
        /// Created lazily by Instance under syncLock; nothing in this class resets it once set.
        /// </summary>
        static NotificationManager instance = null;
        static readonly object syncLock = new object();
        /// <summary>
        /// Named after the class. In this file it is used only for the invalid-context warning.
        /// </summary>
        static Logger logger = LogManager.GetLogger(typeof(NotificationManager).Name);
    }
}
