using System;
using Microsoft.Win32;

namespace Elbenix.AirMount
{
	/// <summary>
	/// Registry work of the COM registration callbacks: turns a class registered by regasm into
	/// an out-of-process server started from this executable.
	/// </summary>
	static class COMHelper
	{
		/// <summary>
		/// Writes HKCR\CLSID\{guid}\LocalServer32 = path of the executable holding t, and drops
		/// the in-process entry regasm writes, so COM starts this executable instead.
		/// </summary>
		public static void RegasmRegisterLocalServer(Type t)
		{
			if (t == null)
				throw new ArgumentNullException(nameof(t));

			using (RegistryKey classKey = Registry.ClassesRoot.CreateSubKey(ClassKeyPath(t)))
			{
				classKey.DeleteSubKeyTree("InprocServer32", false);
				using (RegistryKey serverKey = classKey.CreateSubKey("LocalServer32"))
				{
					serverKey.SetValue(string.Empty, t.Assembly.Location, RegistryValueKind.String);
				}
			}
		}

		/// <summary>
		/// Removes HKCR\CLSID\{guid}\LocalServer32; missing keys are not an error.
		/// </summary>
		public static void RegasmUnregisterLocalServer(Type t)
		{
			if (t == null)
				throw new ArgumentNullException(nameof(t));

			using (RegistryKey classKey = Registry.ClassesRoot.OpenSubKey(ClassKeyPath(t), true))
			{
				if (classKey != null)
					classKey.DeleteSubKeyTree("LocalServer32", false);
			}
		}

		private static string ClassKeyPath(Type t)
		{
			return @"CLSID\" + t.GUID.ToString("B").ToUpperInvariant();
		}
	}
}
