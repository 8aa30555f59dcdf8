using System;
using System.Windows.Input;

namespace Elbenix.AirMount
{
	/// <summary>
	/// A key event as the low-level keyboard hook reports it.
	/// </summary>
	public class RawKeyEventArgs : EventArgs
	{
		public RawKeyEventArgs(int vkCode, bool isSysKey)
		{
			VKCode = vkCode;
			IsSysKey = isSysKey;
			Key = KeyInterop.KeyFromVirtualKey(vkCode);
		}

		/// <summary>
		/// Win32 virtual-key code.
		/// </summary>
		public int VKCode { get; }

		/// <summary>
		/// The WPF key of VKCode.
		/// </summary>
		public Key Key { get; }

		/// <summary>
		/// True for a system key event (Alt held, or F10).
		/// </summary>
		public bool IsSysKey { get; }
	}
}
