/*
 * Defines the transfer set result callback, carrying a success flag and error text.
 */
namespace Elbenix.AirMount.Core {

    public delegate void TransferSetCompletionAction(bool success,
        string error);
}
