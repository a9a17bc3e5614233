/*
 * Load states with fixed integer codes. ERROR is the only negative value, and NOT_LOADED is 0, the
 * default value of the enum.
 */
namespace irdbProvider.io
{
    public enum LoadStatus
    {
        ERROR = -1,
        NOT_LOADED = 0,
        LOADING = 1,
        LOADED = 2,
        RELOADING = 3
    }
}
