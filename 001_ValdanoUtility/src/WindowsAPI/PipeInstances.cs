namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Instance limits for Kernel32.CreateNamedPipe.
    /// </summary>
    public enum PipeInstances : uint
    {
        One = 1,
        PIPE_UNLIMITED_INSTANCES = 255,
    }
}
