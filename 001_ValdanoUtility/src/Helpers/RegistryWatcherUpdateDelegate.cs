/*
 * Callback type that takes one RegistryWatcherEventArgs and returns nothing.
 */
namespace Valdano.Utility.Helpers {
    public delegate void RegistryWatcherUpdateDelegate(RegistryWatcherEventArgs args);
}
