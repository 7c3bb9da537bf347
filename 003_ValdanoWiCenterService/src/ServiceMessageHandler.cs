/*
 * Static members that do nothing: Start and Stop have empty bodies, and ServiceHandlerHandlerEx
 * returns 0 for any control.
 */
using System;
using Valdano.Utility.WindowsAPI;

namespace Valdano.WiCenterService
{
    public static class ServiceMessageHandler
    {
        public static void Start(string serviceName) { }

        public static void Stop() { }

        public static UInt32 ServiceHandlerHandlerEx(UInt32 dwControl, UInt32 dwEventType, IntPtr lpEventData, IntPtr lpContext) { return 0; }
    }
}
