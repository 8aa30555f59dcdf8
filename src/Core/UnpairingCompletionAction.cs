/*
 * Defines the unpairing result callback, which carries only an error string.
 */
namespace Elbenix.AirMount.Core {

    public delegate void UnpairingCompletionAction(string error);
}
