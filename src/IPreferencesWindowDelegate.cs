/*
 * Declares what a PreferencesWindow asks its owner about the cache: whether it may be cleared, its
 * size, and a request to clear it.
 */
namespace Elbenix.AirMount {

    public interface IPreferencesWindowDelegate {

        bool ShouldAllowPreferencesWindowToClearCache(PreferencesWindow window);

        //
        // Count in bytes.
        //
        ulong PreferencesWindowRequestForCacheSize(PreferencesWindow window);

        void PreferencesWindowRequestToClearCache(PreferencesWindow window);
    }
}
