using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace SHDocVw
{
	/// <summary>
	/// Type-embedded shell windows collection (IShellWindows); only enumerated, each item being an
	/// open Explorer or browser window.
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces")]
	[ComImport]
	[TypeIdentifier]
	[Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
	public interface ShellWindows : IEnumerable
	{
	}
}
