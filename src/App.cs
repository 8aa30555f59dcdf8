using System;
using System.Windows;
using Squirrel;

namespace Elbenix.AirMount
{
	/// <summary>
	/// The start: installer hooks, the update patch, then a WPF application with no main window
	/// that runs the tray app until CoreWindows shuts it down.
	/// </summary>
	public class App : Application
	{
		[STAThread]
		static void Main()
		{
			// Exits here when started by the installer with a hook argument.
			SquirrelAwareApp.HandleEvents(
				onInitialInstall: CoreWindows.OnInitialInstall,
				onAppUpdate: CoreWindows.OnAppUpdate,
				onAppUninstall: CoreWindows.OnAppUninstall);

			CoreWindows.ApplyUpdatePatchIfRequired();

			var app = new App();
			app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			app.Run();
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			CoreWindows.Instance.Start();
		}

		/// <summary>
		/// Logoff or shutdown: unmounts and revokes COM without a second Shutdown; Windows ends
		/// the process.
		/// </summary>
		protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
		{
			base.OnSessionEnding(e);
			CoreWindows.Instance.Stop(softStop: true);
		}
	}
}
