/*
 * Defines the parameterless callback invoked when a disconnect has finished.
 */
namespace Elbenix.AirMount.Core {

    public delegate void DisconnectCompletionAction();
}
