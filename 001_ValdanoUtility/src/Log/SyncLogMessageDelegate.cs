/*
 * Callback type that receives a single LogEventArgs and returns nothing.
 */
#region

#endregion

namespace Valdano.Utility.Log {
    public delegate void SyncLogMessageDelegate(LogEventArgs args);
}
