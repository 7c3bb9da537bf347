using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Open modes for Kernel32.CreateNamedPipe.
    /// </summary>
    [Flags]
    public enum PipeAccess : uint
    {
        PIPE_ACCESS_INBOUND = 0x00000001,
        PIPE_ACCESS_OUTBOUND = 0x00000002,
        PIPE_ACCESS_DUPLEX = 0x00000003,
        FILE_FLAG_OVERLAPPED = 0x40000000,
        FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000,
    }
}
