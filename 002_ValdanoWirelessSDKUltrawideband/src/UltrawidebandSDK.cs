namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// Holds the adapter manager of this plug-in. It is set when the replicated manager is
    /// initialized and cleared when its management stops.
    /// </summary>
    internal static class UltrawidebandSDK
    {
        private static UltrawidebandAdapterManagerServer _manager;

        public static UltrawidebandAdapterManagerServer Manager
        {
            get { return _manager; }
            set { _manager = value; }
        }
    }
}
