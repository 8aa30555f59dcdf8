using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib {

    /// <summary>
    /// Type-embedded firewall interface; only the members declared here can be called through it.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces")]
    [ComImport]
    [TypeIdentifier]
    [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
    public interface INetFwRules : IEnumerable {

        /// <summary>
        /// Looks up a rule by name; it dispatches through DispId 4, which is fixed by the native
        /// type library.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(4)]
        INetFwRule Item([In] [MarshalAs(UnmanagedType.BStr)] string Name);
    }
}
