/*
 * Callback type that takes one ServiceMonitorEventArgs and returns nothing.
 */
namespace Valdano.Utility.Helpers {
    public delegate void ServiceMonitorEventDelegate(ServiceMonitorEventArgs args);
}
