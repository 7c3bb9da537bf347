namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// PBT_* power broadcasts, the event type of a SERVICE_CONTROL_POWEREVENT.
    /// </summary>
    public enum PowerEvents : uint
    {
        PBT_APMSUSPEND = 0x4,
        PBT_APMSTANDBY = 0x5,
        PBT_APMRESUMESUSPEND = 0x7,
        PBT_APMRESUMESTANDBY = 0x8,
        /// <summary>
        /// PBT_APMPOWERSTATUSCHANGE: the power source or battery level changed.
        /// </summary>
        PowerStatusChange = 0xA,
        PBT_APMRESUMEAUTOMATIC = 0x12,
    }
}
