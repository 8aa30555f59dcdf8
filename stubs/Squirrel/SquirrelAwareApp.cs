// Stand-in for the installer framework's app hooks: the installer starts the app with one of the
// hook arguments below, the app runs the matching hook and exits.
using System;

namespace Squirrel
{
	public static class SquirrelAwareApp
	{
		/// <summary>
		/// On "--squirrel-install", "--squirrel-updated" or "--squirrel-uninstall" followed by a
		/// version, calls the matching hook with that version and exits the process. Any other
		/// command line returns at once.
		/// </summary>
		public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null, Action<Version> onAppUninstall = null)
		{
			string[] args = Environment.GetCommandLineArgs();
			if (args.Length < 3)
				return;

			Action<Version> hook;
			switch (args[1])
			{
				case "--squirrel-install":
					hook = onInitialInstall;
					break;
				case "--squirrel-updated":
					hook = onAppUpdate;
					break;
				case "--squirrel-uninstall":
					hook = onAppUninstall;
					break;
				default:
					return;
			}

			Version version;
			if (!Version.TryParse(args[2], out version))
				return;

			hook?.Invoke(version);
			Environment.Exit(0);
		}
	}
}
