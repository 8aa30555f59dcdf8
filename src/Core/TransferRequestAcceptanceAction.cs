/*
 * Defines the single-flag reply to an incoming transfer request.
 */
namespace Elbenix.AirMount.Core {

    public delegate void TransferRequestAcceptanceAction(bool accept);
}
