// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Elbenix.Kit
{
	/// <summary>
	/// Updates, shortcuts and restarts for an app installed by Squirrel, whose layout is
	/// &lt;root&gt;\Update.exe next to &lt;root&gt;\app-X.Y.Z\AirMount.exe. The update feed is read
	/// from the AIRMOUNT_UPDATE_URL environment variable. Everything here acts only on Windows.
	/// </summary>
	public class SquirrelUpdate
	{
		const string FeedVariable = "AIRMOUNT_UPDATE_URL";
		const int UpdateTimeoutMs = 10 * 60 * 1000;
		const int ShortcutTimeoutMs = 30 * 1000;

		static readonly SquirrelUpdate instance = new SquirrelUpdate();

		SquirrelUpdate()
		{
		}

		public static SquirrelUpdate Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Asks Update.exe to fetch and apply the newest release from the feed, on a background
		/// thread, then calls completion(updated, oldVersion, newVersion, context) exactly once.
		/// With no feed or no Update.exe, or on any failure, it reports not updated.
		/// </summary>
		public void UpdateApp(object context, Action<bool, string, string, object> completion)
		{
			Task.Run(() =>
			{
				var oldVersion = ApplicationInfo.AppVersion;
				var newVersion = oldVersion;
				try
				{
					var feed = Environment.GetEnvironmentVariable(FeedVariable);
					var update = UpdateExePath();
					if (!string.IsNullOrEmpty(feed) && update != null)
					{
						Run(update, string.Format("--update=\"{0}\"", feed), UpdateTimeoutMs);
						var newest = NewestInstalledVersion();
						if (newest != null && newest > Version.Parse(oldVersion))
							newVersion = newest.ToString(3);
					}
				}
				catch (Exception e)
				{
					Trace.TraceWarning("Update failed: {0}", e);
				}
				completion?.Invoke(newVersion != oldVersion, oldVersion, newVersion, context);
			});
		}

		/// <summary>
		/// Has Update.exe create the app's desktop and Start menu shortcuts.
		/// </summary>
		public void CreateAppShortcut()
		{
			var update = UpdateExePath();
			if (update != null)
				Run(update, string.Format("--createShortcut=\"{0}\"", AppExeName()), ShortcutTimeoutMs);
		}

		/// <summary>
		/// Has Update.exe remove the app's shortcuts.
		/// </summary>
		public void RemoveAppShortcut()
		{
			var update = UpdateExePath();
			if (update != null)
				Run(update, string.Format("--removeShortcut=\"{0}\"", AppExeName()), ShortcutTimeoutMs);
		}

		/// <summary>
		/// Starts the app again, through Update.exe when installed (it waits for this process to
		/// end and starts the newest version), then ends this process.
		/// </summary>
		public void RestartApp()
		{
			if (!IsWindows())
				return;

			var update = UpdateExePath();
			if (update != null)
				Process.Start(update, string.Format("--processStartAndWait \"{0}\"", AppExeName()));
			else
				Process.Start(ApplicationInfo.AppAssembly.Location);
			Environment.Exit(0);
		}

		/// <summary>
		/// Restarts Windows at once.
		/// </summary>
		public void RestartComputer()
		{
			if (IsWindows())
				Run("shutdown.exe", "/r /t 0", 0);
		}

		static bool IsWindows()
		{
			return Environment.OSVersion.Platform == PlatformID.Win32NT;
		}

		static string AppExeName()
		{
			return Path.GetFileName(ApplicationInfo.AppAssembly.Location);
		}

		/// <summary>
		/// Update.exe in the folder above the app's folder, or null.
		/// </summary>
		static string UpdateExePath()
		{
			var assembly = ApplicationInfo.AppAssembly;
			if (!IsWindows() || assembly == null || string.IsNullOrEmpty(assembly.Location))
				return null;
			var update = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(assembly.Location), "..", "Update.exe"));
			return File.Exists(update) ? update : null;
		}

		/// <summary>
		/// The highest X.Y.Z among the app-X.Y.Z folders next to the app's folder, or null.
		/// </summary>
		static Version NewestInstalledVersion()
		{
			var root = Path.GetDirectoryName(Path.GetDirectoryName(ApplicationInfo.AppAssembly.Location));
			Version parsed = null;
			return Directory.GetDirectories(root, "app-*")
				.Select(d => Version.TryParse(Path.GetFileName(d).Substring(4), out parsed) ? parsed : null)
				.Where(v => v != null)
				.OrderByDescending(v => v)
				.FirstOrDefault();
		}

		/// <summary>
		/// Runs a program without a window, waiting up to timeoutMs for it to end; a program that
		/// cannot be started is only traced.
		/// </summary>
		static void Run(string file, string arguments, int timeoutMs)
		{
			try
			{
				var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true };
				using (var process = Process.Start(info))
				{
					if (timeoutMs > 0)
						process.WaitForExit(timeoutMs);
				}
			}
			catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
			{
				Trace.TraceWarning("Could not run {0} {1}: {2}", file, arguments, e.Message);
			}
		}
	}
}
