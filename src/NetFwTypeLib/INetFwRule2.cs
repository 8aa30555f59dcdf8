using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	/// <summary>
	/// Type-embedded firewall rule interface of Windows 7 and later; only the cast to it is used.
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces")]
	[ComImport]
	[TypeIdentifier]
	[Guid("9C27C8DA-189B-4DDE-89F7-8B39A316782C")]
	public interface INetFwRule2 : INetFwRule
	{
	}
}
