/*
 * Defines the callback that reports the outcome of saving a received item as an error string.
 */
namespace Elbenix.AirMount.Core {

    public delegate void SaveReceivedItemCompletionAction(string error);
}
