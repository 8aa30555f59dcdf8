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
        /// Keeps the native vtable order: get_Count, Add and Remove come before Item.
        /// </summary>
        void _VtblGap1_3();

        /// <summary>
        /// Looks up a rule by name; the call goes through its native vtable slot, after the three
        /// members above.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(4)]
        INetFwRule Item([In] [MarshalAs(UnmanagedType.BStr)] string Name);
    }
}
