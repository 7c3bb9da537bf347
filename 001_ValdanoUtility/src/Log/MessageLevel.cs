#region

using System;

#endregion

namespace Valdano.Utility.Log {
    /// <summary>
    /// Values ascend with priority, so a threshold test like level &gt;= Warning keeps Warning
    /// through Exception; renumbering changes filtering.
    /// </summary>
    public enum MessageLevel {
        //Priority in ascending order
        Trace = 0, //Trace messages

        Low = 1, //Low priority, usually not things that effect operation
        Warning = 2, //Warnings, possibly caused by users but effect operation
        Major = 3, //Major warnings, where cases where errors occoured & reported
        Informational = 4, //Informational message for the user / system level
        Critical = 5, //Critical Messages, messages that effect operation
        Exception = 6, //Exception messages, a specific messages that relate to an exception that penatrated UI
    }
}
