/*
 * Defines the three modes a file session can use: reading, writing or updating.
 */
namespace Elbenix.AirMount.Core {

    public enum FileSessionMode {
        Reading,
        Writing,
        Updating
    }
}
