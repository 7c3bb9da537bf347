using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Pipe modes for Kernel32.CreateNamedPipe and SetNamedPipeHandleState.
    /// </summary>
    [Flags]
    public enum PipeMode : uint
    {
        PIPE_TYPE_BYTE = 0x00000000,
        PIPE_TYPE_MESSAGE = 0x00000004,
        PIPE_READMODE_BYTE = 0x00000000,
        PIPE_READMODE_MESSAGE = 0x00000002,
        PIPE_WAIT = 0x00000000,
        PIPE_NOWAIT = 0x00000001,
    }
}
