using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Valdano.Utility.WindowsAPI;
using Valdano.Utility.Log;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Static wrappers over iphlpapi.dll for listing adapters, checking for a usable address and
    /// releasing an adapter's address.
    /// </summary>
    public static class IpHelper
    {
        #region Constants
        private const string IpHelperApiDll = ("iphlpapi.dll");        //The Api dll
        /// <summary>
        /// Each attempt in GetAdapterList frees the buffer and doubles its size when the call
        /// reports it too small.
        /// </summary>
        private const int RetryAttempts = 5;                           //Number of attempts to bind a buffer
        #endregion
        #region DLLImports
        [DllImport(IpHelperApiDll, CharSet = CharSet.Auto)]
        public static extern Win32ErrorCodes GetInterfaceInfo(ref IP_INTERFACE_INFO pIfTable, out uint dwOutBufLen);

        [DllImport(IpHelperApiDll, CharSet = CharSet.Auto)] 
        public static extern Win32ErrorCodes IpReleaseAddress(ref IP_ADAPTER_INDEX_MAP AdapterInfo);

        [DllImport(IpHelperApiDll, CharSet = CharSet.Ansi)]
        public static extern Win32ErrorCodes GetAdaptersInfo(IntPtr pAdapterInfo, ref UInt32 pBufOutLen);

        [DllImport(IpHelperApiDll, SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern Win32ErrorCodes GetNetworkParams(IntPtr pFixedInfo, ref UInt32 pBufOutLen);
        #endregion

        #region Constants
        public const int MAX_ADAPTER_NAME_LENGTH = 256;
        public const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;
        public const int MAX_ADAPTER_ADDRESS_LENGTH = 8;
        #endregion

        /// <summary>
        /// Adapters detected on this computer
        /// </summary>
        public static List<IP_ADAPTER_INFO> Adapters
        {
            // Each read calls GetAdaptersInfo again, so the list reflects the adapters at the
            // moment of access.
            get
            {
                return GetAdapterList();
            }
        }
        /// <summary>
        /// Return an "empty" IP address.
        /// </summary>
        public static IPAddress EmptyIpAddress
        {
            get
            {
                // Parsed fresh on every read, so callers each get a separate instance.
                return IPAddress.Parse("0.0.0.0");
            }
        }
        /// <summary>
        /// Special property because some machines may have adapters with assigned IPs.
        /// We would rather check if there are any valid IPs out there.
        /// </summary>
        public static bool HasValidIP
        {
            get
            {
                // Stays false in safe mode, because the adapter scan is skipped there entirely.
                bool validIP = false;
                IPAddress localhost = IPAddress.Parse("127.0.0.1");

                //Anything connected and DHCP with return a valid IP address.
                //If a machine is not connected it will have a loop back address
                //If a machine has specified an IP, then it will have an the Win32 default IP of 0.0.0.0
                if (User32.GetSystemMetrics(SystemMetric.CLEANBOOT) != 1)
                {
                    foreach (System.Net.NetworkInformation.NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // Every unicast address of the adapter is tested; loopback, link-local
                        // and unspecified addresses do not count as valid.
                        foreach (UnicastIPAddressInformation unicast in i.GetIPProperties().UnicastAddresses)
                        {
                            IPAddress address = unicast.Address;
                            if (localhost.Equals(address) == false && IPAddress.IsLoopback(address) == false &&
                                address.IsIPv6LinkLocal == false && address.Equals(IPAddress.Any) == false &&
                                address.Equals(IPAddress.IPv6Any) == false)
                            {
                                validIP = true;
                            }
                        }
                    }
                }
                return validIP;
            }
        }

        /// <summary>
        /// Releases an IP address.
        /// </summary>
        public static bool ReleaseIpAddress(Guid adapterGuid)
        {
            // An empty Guid is rejected up front because its lowercase text would be matched by
            // substring against adapter names.
            if (adapterGuid == Guid.Empty)
            {
                throw new ArgumentException("Invalid Guid");
            }
            Win32ErrorCodes result;

            IP_INTERFACE_INFO pAdaptInfo = new IP_INTERFACE_INFO();
            // This value is discarded because the parameter is out, so the callee alone sets the
            // buffer length.
            uint pOutBufLen = (uint)Marshal.SizeOf(typeof(IP_INTERFACE_INFO));
            result = GetInterfaceInfo(ref pAdaptInfo, out pOutBufLen);
            if (result == Win32ErrorCodes.ERROR_SUCCESS)
            {
                // Preset so that finding no matching adapter ends in the failure branch and is
                // logged.
                result = Win32ErrorCodes.ERROR_INVALID_PARAMETER;

                //Convert the Guid to a string that will be contained
                //Windows Device Name. We could use ToUpper, but let's host
                //the most lenient with our conversion and convert all to lower.
                string adapterId = adapterGuid.ToString().ToLower();

                // Only the first adapter whose name contains the Guid is released.
                for (int i = 0; i < pAdaptInfo.NumAdapters; i++)
                {
                    //Find the adapter whose name contains the Guid.
                    if (pAdaptInfo.Adapter[i].Name.ToLower().Contains(adapterId))
                    {
                        IP_ADAPTER_INDEX_MAP found = pAdaptInfo.Adapter[i];
                        result = IpReleaseAddress(ref found);
                        break;
                    }
                }
            }

            // Any failure, including a failed interface query, is logged as critical and returns
            // false rather than throwing.
            if (result == Win32ErrorCodes.ERROR_SUCCESS)
            {
                return true;
            }
            else
            {
                Logging.Add(String.Format("ReleaseIpAddress ERROR: {0}:{1}", result.ToString(), Kernel32.GetLastError()), MessageLevel.Critical);
            }
            return false;
        }

        /// <summary>
        /// Get the Adapter Information from GetAdaptersInfo
        /// </summary>
        /// <returns></returns>
        public static List<IP_ADAPTER_INFO> GetAdapterList()
        {
            List<IP_ADAPTER_INFO> rtValue = new List<IP_ADAPTER_INFO>();
            //Allocate two pointer spaces.  We use a pointer to a pointer to hold the 
            //base allocated memory address and then a seperate one representing a pointer
            //to the structures being marshaled into place (the move each iteration)
            IntPtr ptrBase = IntPtr.Zero;
            IntPtr ptr = IntPtr.Zero;
            // Starts with room for 16 adapter records; retries double it, so five attempts reach
            // at most 256 records.
            uint dwOutBufLen = Convert.ToUInt32(Marshal.SizeOf(typeof(IP_ADAPTER_INFO)) * 16);
            Win32ErrorCodes lReturn = Win32ErrorCodes.ERROR_NOT_SUPPORTED;
            try
            {
                for (int x = 0; x < RetryAttempts; x++)
                {
                    // Each attempt allocates the current size; a too-small buffer is freed and
                    // nulled before doubling so the finally block never frees it twice.
                    ptrBase = Marshal.AllocHGlobal(Convert.ToInt32(dwOutBufLen));
                    lReturn = GetAdaptersInfo(ptrBase, ref dwOutBufLen);
                    if (lReturn == Win32ErrorCodes.ERROR_INSUFFICIENT_BUFFER)
                    {
                        Marshal.FreeHGlobal(ptrBase);
                        ptrBase = IntPtr.Zero;
                        dwOutBufLen = dwOutBufLen * 2;
                    }
                    else
                    {
                        if (lReturn == Win32ErrorCodes.ERROR_SUCCESS)
                        {
                            break;
                        }
                        else
                        {
                            // Other errors are logged and the buffer is freed before the loop
                            // retries.
                            Logging.Add(String.Format("Error: {0}", lReturn.ToString()), MessageLevel.Warning);
                            Marshal.FreeHGlobal(ptrBase);
                            ptrBase = IntPtr.Zero;
                        }
                    }
                }
                
                if (lReturn == Win32ErrorCodes.ERROR_SUCCESS)
                {
                    ptr = ptrBase;
                    // GetAdaptersInfo links the records by pNextAdapterInfo inside the same
                    // buffer, so the walk ends at a null link and the buffer must stay alive until
                    // then.
                    while (ptr != IntPtr.Zero)
                    {
                        var wkObject = (IP_ADAPTER_INFO)Marshal.PtrToStructure(ptr, typeof(IP_ADAPTER_INFO));
                        rtValue.Add(wkObject);
                        ptr = wkObject.pNextAdapterInfo;
                    }
                }
            }
            finally
            {
                // Frees the buffer from the last attempt whether or not it succeeded; the copied
                // records do not depend on it.
                if (Kernel32.IsHandleValid(ptrBase))
                {
                    Marshal.FreeHGlobal(ptrBase);
                }
                ptrBase = IntPtr.Zero;
            }
            return rtValue;
        }
    }
}
