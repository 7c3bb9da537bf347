using System;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// Access rights passed to Kernel32.CreateFile (dwDesiredAccess).
    /// </summary>
    [Flags]
    internal enum FileRead : uint
    {
        /// <summary>
        /// Generic read access, enough for the query IOCTLs sent to volumes and disks.
        /// </summary>
        Generic = 0x80000000,
        Read = 0x80000000,
        Write = 0x40000000,
    }

    /// <summary>
    /// Share mode passed to Kernel32.CreateFile (dwShareMode).
    /// </summary>
    [Flags]
    internal enum FileShare : uint
    {
        None = 0x00000000,
        Read = 0x00000001,
        Write = 0x00000002,
        ReadWrite = Read | Write,
    }

    /// <summary>
    /// Creation disposition passed to Kernel32.CreateFile (dwCreationDisposition).
    /// </summary>
    internal enum CreateDisposition : uint
    {
        OpenExisting = 3,
    }

    /// <summary>
    /// Flags and attributes passed to Kernel32.CreateFile (dwFlagsAndAttributes).
    /// </summary>
    [Flags]
    internal enum FileFlags : uint
    {
        None = 0x00000000,
        Overlapped = 0x40000000,
    }
}
