// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.Linq;
using System.Reflection;

namespace Elbenix
{
	public static class ApplicationInfo
	{
		const string Name = "AirMount";

		static readonly Lazy<Assembly> appAssembly = new Lazy<Assembly>(FindAppAssembly);

		public static string AppName
		{
			get { return Name; }
		}

		/// <summary>
		/// The version of the AirMount assembly as X.Y.Z; "0.0.0" when it cannot be found.
		/// </summary>
		public static string AppVersion
		{
			get
			{
				var assembly = appAssembly.Value;
				return assembly == null ? "0.0.0" : assembly.GetName().Version.ToString(3);
			}
		}

		/// <summary>
		/// The AirMount assembly: the entry assembly when it is the app, else the loaded assembly
		/// of that name (under a test runner, for one), else the entry assembly.
		/// </summary>
		internal static Assembly AppAssembly
		{
			get { return appAssembly.Value; }
		}

		static Assembly FindAppAssembly()
		{
			var entry = Assembly.GetEntryAssembly();
			if (entry != null && entry.GetName().Name == Name)
				return entry;

			var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Name);
			if (loaded != null)
				return loaded;
			try
			{
				return Assembly.Load(Name);
			}
			catch (Exception)
			{
				return entry;
			}
		}
	}
}
