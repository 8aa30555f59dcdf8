/*
 * Defines COM class-registration flags; SINGLEUSE is zero, meaning no other flag is set.
 */
using System;

namespace Elbenix.AirMount
{
    [Flags]
    enum REGCLS : uint {
        SINGLEUSE = 0,
        MULTIPLEUSE = 1,
        MULTI_SEPARATE = 2,
        SUSPENDED = 4,
        SURROGATE = 8
    }
}
