/*
 * Declares the standard COM IClassFactory interface under its well-known IID so that managed code
 * can call it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Elbenix.AirMount {

    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [ComVisible(false)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IClassFactory {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of turning failure codes into
        /// exceptions.
        /// </summary>
        [PreserveSig]
        int CreateInstance(IntPtr pUnkOuter, ref Guid riid,
            out IntPtr ppvObject);

        [PreserveSig]
        int LockServer(bool fLock);
    }
}
