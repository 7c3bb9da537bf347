namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Indexes for User32.GetSystemMetrics.
    /// </summary>
    public enum SystemMetric : int
    {
        CLEANBOOT = 67,
    }
}
