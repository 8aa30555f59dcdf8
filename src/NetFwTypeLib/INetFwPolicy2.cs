using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	/// <summary>
	/// Type-embedded firewall policy interface (HNetCfg.FwPolicy2); only Rules is declared.
	/// </summary>
	[ComImport]
	[TypeIdentifier]
	[Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
	public interface INetFwPolicy2
	{
		/// <summary>
		/// Keeps the native vtable order: the eleven profile accessors that come before Rules.
		/// </summary>
		void _VtblGap1_11();

		/// <summary>
		/// The firewall rule collection, DispId 7 in the native type library.
		/// </summary>
		[DispId(7)]
		INetFwRules Rules
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(7)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
}
