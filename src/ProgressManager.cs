using System.Collections.Generic;
using System.Windows;
using NLog;
using Elbenix.AirMount.Controls;
using Elbenix.Kit;

namespace Elbenix.AirMount
{
	// ProgressManager is a progress bar manager that is responsible for the shared pool of copy and calculate progress operations between Host's and Device's
	// ProgressManager creates and closes all copy and calc progress windows.
	// *ALWAYS CREATE AND CLOSE FROM DEVICE.cs* since Device knows about the CopyIdentifier that is unique per device
	internal class ProgressManager
	{
		#region Implementation

		/// <summary>
		/// Windows are keyed by copy identifier, so several copies can each show their own window
		/// at once.
		/// </summary>
		private static Logger logger = LogManager.GetLogger(typeof(ProgressManager).Name);
		private static readonly object instanceLock = new object();

		private readonly object progressWindowsLock = new object();
		private Dictionary<string, ProgressWindow> progressWindows = new Dictionary<string, ProgressWindow>();

		private static ProgressManager instance = null;
		public static ProgressManager Instance {
			get {
				// Double-checked lock so only one instance is created when threads race on first
				// access.
				if (instance == null) lock (instanceLock) { if (instance == null) instance = new ProgressManager(); }
				return instance;
			}
		}

		public ProgressManager() {}

		public void AddProgress(string identifier, string deviceName)
		{
			// The cancel button callback can be triggered from Dokan, this is something that needs to get back to the device object so we use C# delegates and specifically closures (lambdas) that capture the device object
			// The below code enables multiple simultaneous ProgressWindows

			if (string.IsNullOrEmpty(identifier) || string.IsNullOrEmpty(deviceName)) return;

			// The below errors shouldn't happen, these cases are just here for double safety and to catch programming errors
			ProgressWindow pWindow = ProgressWindowWithIdentifier(identifier);
			if (pWindow != null) {
				logger.Error("FAILED to add progress window with identifier ({0}) for device ({1}) due to window already exists", identifier, deviceName);

			} else {
				// The window is created on the UI thread and added to the map before it is shown,
				// so a later update or close can find it.
				Application.Current.Dispatcher.Invoke(() => {
					pWindow = new ProgressWindow();
					lock (progressWindowsLock) {
						progressWindows.Set(identifier, pWindow);
					}

					string windowMessage = string.Format(Properties.Resources.ProgressWindowCopyCalculateMessage, deviceName);
					// The cancel lambda captures the identifier, so a cancel reaches the drive for
					// this copy only.
					pWindow.ShowWindow(windowMessage, () => {
						DropCancelled(identifier);
					});
				});
			}
		}

		public void UpdateProgress(string identifier, string deviceName, uint totalItems, int progress) 
		{
			// A zero total is ignored, so no message is shown for an empty copy.
			if (string.IsNullOrEmpty(identifier) || string.IsNullOrEmpty(deviceName) || totalItems == 0) return;

			// The below error shouldn't happen, these cases are just here for double safety and to catch programming errors
			ProgressWindow pWindow = ProgressWindowWithIdentifier(identifier);
			if (pWindow == null) {
				logger.Error("FAILED to update progress window with identifier ({0}) for device ({1}), total items ({2}), progress ({3}) due to window not found", identifier, deviceName, totalItems, progress);

			} else {
				string windowMessage = string.Format(Properties.Resources.ProgressWindowCopyMessage, totalItems.ToString(), deviceName);
				pWindow.UpdateWindow(windowMessage, progress);
			}
		}

		public void CloseProgress(string identifier, string deviceName)
		{
			if (string.IsNullOrEmpty(identifier) || string.IsNullOrEmpty(deviceName)) return;

			// The below error shouldn't happen, these cases are just here for double safety and to catch programming errors
			ProgressWindow pWindow = ProgressWindowWithIdentifier(identifier);
			if (pWindow == null) {
				logger.Error("FAILED to close progress window with identifier ({0}) for device ({1}) due to window not found", identifier, deviceName);

			} else {
				// The window is closed before its entry is removed; an update arriving in between
				// still finds the closing window.
				pWindow.CloseWindow();
				RemoveProgressWindowWithIdentifier(identifier);
			}
		}

		private ProgressWindow ProgressWindowWithIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty(identifier)) return null;

			ProgressWindow pWindow = null;
			lock (progressWindowsLock) {
				progressWindows.TryGetValue(identifier, out pWindow);
			}

			return pWindow;
		}

		private bool RemoveProgressWindowWithIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty(identifier)) return false;

			lock (progressWindowsLock) {
				return progressWindows.Remove(identifier);
			}
		}

		private void DropCancelled(string identifier)
		{
			// User cancelled Drag n Drop operation, notify Dokan and remove ProgressWindow
			Drive.Instance.NotifyDropCancelled(identifier);
			// Removed from the map after a cancel, so a later CloseProgress for the same
			// identifier logs window not found.
			RemoveProgressWindowWithIdentifier(identifier);
		}

		#endregion
	}
}
