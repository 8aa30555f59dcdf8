using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SHDocVw
{
	/// <summary>
	/// Type-embedded shell window interface (IWebBrowser2); only LocationURL, Quit and FullName
	/// are declared, with gaps keeping the native vtable order.
	/// </summary>
	[ComImport]
	[TypeIdentifier]
	[Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
	public interface InternetExplorer
	{
		/// <summary>
		/// Slots GoBack through LocationName, which come before LocationURL.
		/// </summary>
		void _VtblGap1_23();

		/// <summary>
		/// URL of the location shown; a file URL for an Explorer window.
		/// </summary>
		[DispId(211)]
		string LocationURL
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(211)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// Slot Busy, between LocationURL and Quit.
		/// </summary>
		void _VtblGap2_1();

		/// <summary>
		/// Closes the window.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(300)]
		void Quit();

		/// <summary>
		/// Slots ClientToWindow, PutProperty, GetProperty, Name and HWND, before FullName.
		/// </summary>
		void _VtblGap3_5();

		/// <summary>
		/// Full path of the executable running the window (explorer.exe for Explorer).
		/// </summary>
		[DispId(400)]
		string FullName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(400)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}
}
