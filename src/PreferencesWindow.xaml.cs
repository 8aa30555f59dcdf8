/*
 * Shows a preferences window with an auto-launch checkbox and a clear-cache button plus a size
 * label, all found by name after InitializeComponent. Every cache decision goes through the
 * delegate: it says whether clearing is allowed, reports the size and receives the clear request.
 * The button is disabled on click until the owner calls EnableClearCacheButton, and it can refresh
 * the size label with RefreshCacheSizeLabel. Auto-launch writes or deletes a value named after the
 * executing assembly under the current user's Run key, then mirrors the outcome into UserDefaults.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NLog;
using Elbenix.Kit;

namespace Elbenix.AirMount
{
	public partial class PreferencesWindow : Window
	{
		#region Variables

		private static Logger logger = LogManager.GetLogger(typeof(PreferencesWindow).Name);
		private CheckBox autoLaunchCheckBox = null;
		private Button clearCacheButton = null;
		private Label cacheSizeLabel = null;
		private IPreferencesWindowDelegate windowDelegate = null;

		#endregion

		#region Implementation

		public PreferencesWindow(IPreferencesWindowDelegate windowDelegate)
		{
			InitializeComponent();

			this.windowDelegate = windowDelegate;
			autoLaunchCheckBox = (CheckBox)this.FindName("autoLaunch");
			clearCacheButton = (Button)this.FindName("clearCache");
			cacheSizeLabel = (Label)this.FindName("cacheSize");

			autoLaunchCheckBox.Checked += AutoLaunchCheckBox_Checked;
			autoLaunchCheckBox.Unchecked += AutoLaunchCheckBox_Unchecked;
			clearCacheButton.Click += ClearCacheButton_Click;
			cacheSizeLabel.FontSize = 11;

			Title = Properties.Resources.Preferences;
			autoLaunchCheckBox.Content = Properties.Resources.AutoLaunchPreferenceText;
			clearCacheButton.Content = Properties.Resources.ClearCachePreferenceText;
			// The Checked handler is already attached here, so a stored true raises Checked and
			// rewrites the Run value each time the window opens.
			autoLaunchCheckBox.IsChecked = UserDefaults.Instance.AutoLaunch;

			UpdateClearCacheButton();
		}

		/// <summary>
		/// Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it
		/// finishes, so the owner may call this from a worker thread.
		/// </summary>
		public void EnableClearCacheButton()
		{
			// Enable Clear Cache button back
			Application.Current.Dispatcher.Invoke(() => {
				UpdateClearCacheButton();
			});
		}

		public void RefreshCacheSizeLabel()
		{
			// We want the label to reflect the clear cache operation 
			Application.Current.Dispatcher.Invoke(() => {
				UpdateCacheSizeLabel(CacheSizeString());
			});
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);

			autoLaunchCheckBox.Checked -= AutoLaunchCheckBox_Checked;
			autoLaunchCheckBox.Unchecked -= AutoLaunchCheckBox_Unchecked;
			clearCacheButton.Click -= ClearCacheButton_Click;
		}

		private void AutoLaunchCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			DisableAppOnStartup();
		}

		private void AutoLaunchCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			EnableAppOnStartup();
		}

		/// <summary>
		/// Without a delegate the click does nothing and the button stays enabled.
		/// </summary>
		private void ClearCacheButton_Click(object sender, RoutedEventArgs e)
		{
			if (windowDelegate != null) {
				clearCacheButton.IsEnabled = false;
				windowDelegate.PreferencesWindowRequestToClearCache(this);
			}
		}

		/// <summary>
		/// The button is enabled only when a delegate exists and allows clearing; otherwise the
		/// label shows the empty-cache text instead of a size.
		/// </summary>
		private void UpdateClearCacheButton()
		{
			bool allowClearCache = false;
			if (windowDelegate != null) {
				allowClearCache = windowDelegate.ShouldAllowPreferencesWindowToClearCache(this);
			}
			clearCacheButton.IsEnabled = allowClearCache;

			if (allowClearCache) {
				UpdateCacheSizeLabel(CacheSizeString());
			} else {
				UpdateCacheSizeLabel(null);
			}
		}

		private void UpdateCacheSizeLabel(string cacheSizeString)
		{
			// Null or empty input falls back to the empty-cache text.
			if (string.IsNullOrEmpty(cacheSizeString)) {
				cacheSizeString = Properties.Resources.CacheEmptyPreferenceText;
			}

			cacheSizeLabel.Content = cacheSizeString;
		}

		private string CacheSizeString()
		{
			string cacheSizeString = Properties.Resources.CacheEmptyPreferenceText;
			if (windowDelegate != null) {
				ulong cacheSize = windowDelegate.PreferencesWindowRequestForCacheSize(this);
				cacheSizeString = Utils.GetReadableSize((long)cacheSize);
			}

			return cacheSizeString;
		}

		private void EnableAppOnStartup()
		{
			try {
				// The value name is the assembly name and its data is the assembly path, so
				// Windows starts this executable at sign-in.
				using (RegistryKey reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
					System.Reflection.Assembly curAssembly = System.Reflection.Assembly.GetExecutingAssembly();
					reg.SetValue(curAssembly.GetName().Name, curAssembly.Location);
				}

				// The default is only set after the registry write succeeds; on any exception it
				// keeps its old value and the failure is just logged.
				UserDefaults.Instance.AutoLaunch = true;
			} catch (Exception e) {
				logger.Warn("Problem enabling app on startup due to {0}", e.Message);
			}
		}

		private void DisableAppOnStartup()
		{
			try {
				using (RegistryKey reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
					System.Reflection.Assembly curAssembly = System.Reflection.Assembly.GetExecutingAssembly();
					// Passing false means a missing value does not throw.
					reg.DeleteValue(curAssembly.GetName().Name, false);
				}

				UserDefaults.Instance.AutoLaunch = false;
			} catch (Exception e) {
				logger.Warn("Problem disabling app on startup due to {0}", e.Message);
			}
		}

		#endregion
	}
}
