/*
 * Serves COM activation of the shared Drive object: each accepted request gets an IDrive pointer
 * to the same Drive.Instance, and server locking is ignored.
 */
using System;

namespace Elbenix.AirMount
{
    class DriveClassFactory : IClassFactory
    {
        public int CreateInstance(IntPtr pUnkOuter, ref System.Guid riid, out IntPtr ppvObject)
        {
            // The out pointer is cleared first, so it stays null when an exception is thrown
            // below.
            ppvObject = IntPtr.Zero;
            if (pUnkOuter != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                    NativeMethods.CLASS_E_NOAGGREGATION);
            }

            // Besides the Drive class id, IDispatch and IUnknown requests are accepted, and all of
            // them get the IDrive pointer.
            if (riid == new Guid(Drive.ClassId) ||
                riid == new Guid("00020400-0000-0000-C000-000000000046") ||
                riid == new Guid("00000000-0000-0000-C000-000000000046"))
            {
                ppvObject = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(
                    Drive.Instance, typeof(IDrive));
            }
            else
            {
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                   NativeMethods.E_NOINTERFACE);
            }
            return 0; //S_OK
        }
        public int LockServer(System.Boolean fLock)
        {
            return 0; //S_OK
        }
    }
}
