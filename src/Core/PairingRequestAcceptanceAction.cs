/*
 * Defines the reply to a pairing request: an accept flag, the available features and a reject
 * reason.
 */
namespace Elbenix.AirMount.Core {

    public delegate void PairingRequestAcceptanceAction(bool accept,
        string availableFeatures, string rejectReason);
}
