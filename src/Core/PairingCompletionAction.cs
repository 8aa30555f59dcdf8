/*
 * Defines the pairing result callback: an accept flag and a reason used on rejection.
 */
namespace Elbenix.AirMount.Core {

    public delegate void PairingCompletionAction(bool accept, string rejectReason);
}
