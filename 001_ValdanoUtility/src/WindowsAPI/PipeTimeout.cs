namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Default time-outs for Kernel32.CreateNamedPipe and WaitNamedPipe.
    /// </summary>
    public enum PipeTimeout : uint
    {
        NMPWAIT_USE_DEFAULT_WAIT = 0x00000000,
        NMPWAIT_NOWAIT = 0x00000001,
        NMPWAIT_WAIT_FOREVER = 0xffffffff,
    }
}
