/*
 * Defines the callback that reports whether a connection attempt succeeded.
 */
namespace Elbenix.AirMount.Core {

    public delegate void ConnectCompletionAction(bool success);
}
