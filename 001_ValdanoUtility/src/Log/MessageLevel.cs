#region

using System;

#endregion

namespace Valdano.Utility.Log {
    /// <summary>
    /// Values ascend with priority, so a threshold test like level &gt;= Warning keeps Warning
    /// through Exception; renumbering changes filtering.
    /// </summary>
    public enum MessageLevel {
        //Detail below Trace, most detailed first
        None = -12, //Dumps that are only wanted when everything is logged
        All = -11, //Register and structure dumps
        MethodTrace = -10, //Method entry and exit
        Verbose = -9, //Verbose detail
        Extended = -8, //Extended message detail
        Debug = -7, //Developer diagnostics
        MessageDebug = -6, //IPC message diagnostics
        Monitor = -5, //Device monitor events
        Standard = -4, //Routine operation
        Normal = -3, //Routine operation
        Notify = -2, //Notifications passed on
        Success = -1, //An operation succeeded

        //Priority in ascending order
        Trace = 0, //Trace messages

        Low = 1, //Low priority, usually not things that effect operation
        Warning = 2, //Warnings, possibly caused by users but effect operation
        Major = 3, //Major warnings, where cases where errors occoured & reported
        Informational = 4, //Informational message for the user / system level
        Critical = 5, //Critical Messages, messages that effect operation
        Exception = 6, //Exception messages, a specific messages that relate to an exception that penatrated UI

        //Errors above Exception, least severe first
        ErrorDbg = 7, //An error only of interest while debugging
        MessageError = 8, //An IPC message failed
        Error = 9, //An operation failed
        Alert = 10, //A failure that needs attention
        MessageCritical = 11, //The IPC channel failed
        Fatal = 12, //A failure the program cannot continue from
    }
}
