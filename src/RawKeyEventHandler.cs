/*
 * Declares the handler signature for raw key events, which carry RawKeyEventArgs.
 */
namespace Elbenix.AirMount
{
    public delegate void RawKeyEventHandler(object sender, RawKeyEventArgs args);
}
