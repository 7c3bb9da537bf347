/*
 * Bit flags, combinable with bitwise OR, that control how a system message broadcast is delivered
 * and answered.
 */
using System;

namespace Valdano.Utility.WindowsAPI
{
    [Flags]
    public enum BroadcastFlags : uint
    {
        BSF_QUERY = 0x00000001,
        BSF_IGNORECURRENTTASK = 0x00000002,
        BSF_FLUSHDISK = 0x00000004,
        BSF_NOHANG = 0x00000008,
        BSF_POSTMESSAGE = 0x00000010,
        BSF_FORCEIFHUNG = 0x00000020,
        BSF_NOTIMEOUTIFNOTHUNG = 0x00000040,
        BSF_MSGSRV32ISOK = 2147483648u, // = 0x80000000
    }
}
