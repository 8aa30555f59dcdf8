/*
 * Defines a callback invoked for each transfer set item; stop is an out parameter, so every callee
 * must assign it.
 */
namespace Elbenix.AirMount.Core {

    public delegate void TransferSetItemEnumeratingAction(
        TransferSetItem item,
        out bool stop);
}
