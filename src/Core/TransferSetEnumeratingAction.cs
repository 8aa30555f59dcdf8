/*
 * Defines a callback invoked for each transfer set; stop is an out parameter, so every callee must
 * assign it.
 */
namespace Elbenix.AirMount.Core {

    public delegate void TransferSetEnumeratingAction(TransferSet set,
        out bool stop);
}
