using System;
using System.Runtime.InteropServices;

namespace Elbenix.AirMount
{
	/// <summary>
	/// ole32 calls that publish and withdraw class objects of this out-of-process COM server.
	/// Each returns an HRESULT, 0 on success.
	/// </summary>
	internal static class COMNative
	{
		/// <summary>
		/// Registers pUnk as the class object of rclsid; lpdwRegister receives the cookie that
		/// CoRevokeClassObject takes.
		/// </summary>
		[DllImport("ole32.dll")]
		public static extern int CoRegisterClassObject(
			ref Guid rclsid,
			[MarshalAs(UnmanagedType.IUnknown)] object pUnk,
			CLSCTX dwClsContext,
			REGCLS flags,
			out uint lpdwRegister);

		/// <summary>
		/// Lets activation requests reach the class objects registered with REGCLS.SUSPENDED.
		/// </summary>
		[DllImport("ole32.dll")]
		public static extern int CoResumeClassObjects();

		/// <summary>
		/// Withdraws the class object registered under dwRegister.
		/// </summary>
		[DllImport("ole32.dll")]
		public static extern int CoRevokeClassObject(uint dwRegister);
	}
}
