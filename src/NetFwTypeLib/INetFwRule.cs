using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	/// <summary>
	/// Type-embedded firewall rule interface; no member is called through it.
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces")]
	[ComImport]
	[TypeIdentifier]
	[Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
	public interface INetFwRule
	{
	}
}
