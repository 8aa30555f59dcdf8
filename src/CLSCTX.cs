/*
 * Defines the COM class-context flags that select where a COM class may be activated or
 * registered, such as in-process, local or remote.
 */
using System;

namespace Elbenix.AirMount
{
    [Flags]
    enum CLSCTX : uint {
        /// <summary>
        /// Each value is a single bit, so contexts combine with bitwise OR; for example
        /// INPROC_SERVER | LOCAL_SERVER gives 0x1 | 0x4 = 0x5.
        /// </summary>
        INPROC_SERVER = 0x1,
        INPROC_HANDLER = 0x2,
        LOCAL_SERVER = 0x4,
        INPROC_SERVER16 = 0x8,
        REMOTE_SERVER =	0x10,
        INPROC_HANDLER16 = 0x20,
        RESERVED1 = 0x40,
        RESERVED2 = 0x80,
        RESERVED3 = 0x100,
        RESERVED4 = 0x200,
        NO_CODE_DOWNLOAD = 0x400,
        RESERVED5 = 0x800,
        NO_CUSTOM_MARSHAL = 0x1000,
        ENABLE_CODE_DOWNLOAD =	0x2000,
        NO_FAILURE_LOG = 0x4000,
        DISABLE_AAA = 0x8000,
        ENABLE_AAA =	0x10000,
        FROM_DEFAULT_CONTEXT = 0x20000,
        ACTIVATE_32_BIT_SERVER = 0x40000,
        ACTIVATE_64_BIT_SERVER = 0x80000
    }
}
