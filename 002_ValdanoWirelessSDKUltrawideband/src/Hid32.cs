using System;
using System.Runtime.InteropServices;
using Valdano.Wireless.SDK.Ultrawideband;
using Valdano.Utility.Log;
using UWSdkHid = Valdano.Wireless.SDK.Ultrawideband.Hid32;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// Declarations for the Windows HID library (hid.dll), 32-bit compatible.
    /// </summary>
    internal static class Hid32
    {
        /// <summary>
        /// Status returned by HidP_GetCaps on success (0x110000).
        /// </summary>
        private const Int32 HIDP_STATUS_SUCCESS = 0x110000;

        /// <summary>
        /// Gets the globally unique identifier (GUID) for the HID class.
        /// This guid is used to register for notifications on USB HID class devices.
        /// </summary>
        public static System.Guid HidDeviceInterfaceGuid;
        static Hid32()
        {
            // Starts as Guid.Empty and keeps that value if the HidD_GetHidGuid call below throws,
            // so callers registering for notifications can receive an empty GUID.
            HidDeviceInterfaceGuid = new System.Guid();
            // Runs once, on first use of any Hid32 member, so the GUID is filled before any caller
            // can read it.
            Initialize();
        }

        private static void Initialize()
        {
            // A failure here is only logged; throwing from the static constructor would leave the
            // whole Hid32 type unusable with TypeInitializationException.
            try {
                // Get HidGuid.  We will need this to get our devices from Windows.
                HidD_GetHidGuid(ref HidDeviceInterfaceGuid);
            } catch (System.Exception ex) {
                Logging.Add(ex);
            }
        }


        /// <summary>
        /// API function: HidD_GetHidGuid
        /// Get the GUID for all system HIDs.
        /// Returns: the GUID in HIDGuid.
        /// </summary>  
        [DllImport("hid.dll", SetLastError = true)]
        public static extern void HidD_GetHidGuid(ref Guid hidGuid);


        /// <summary>
        /// API function: 
        /// HidD_GetAttributes retrieves the Attributes of a specified top-level collection.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetAttributes(System.IntPtr HidDeviceObject, ref HIDD_ATTRIBUTES Attributes);



        /// <summary>
        /// API function 
        /// HidD_GetIndexedString
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetIndexedString(System.IntPtr HidDeviceObject, uint StringIndex, System.IntPtr pBuffer, uint BufferLength);



        /// <summary>
        /// Function HidD_FreePreparsedData frees the buffer pointed to by PreparsedData, 
        /// which was allocated by the class driver.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_FreePreparsedData(System.IntPtr PreparsedData);



        /// <summary>
        /// The HidD_GetPreparsedData function returns a top-level collection's 
        /// preparsed data.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetPreparsedData(System.IntPtr HidDeviceObject, out System.IntPtr PreparsedData);



        /// <summary>
        /// The HidP_GetCaps routine returns a parsed version of a top-level collection's 
        /// HIDP_CAPS structure. 
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        private static extern int HidP_GetCaps(System.IntPtr pPHIDP_PREPARSED_DATA, ref HIDP_CAPS myPHIDP_CAPS);


        /// <summary>
        /// HidD_GetInputReport
        /// Reads an input report from a HID class device.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetInputReport(System.IntPtr HidDeviceObject, System.IntPtr ReportBuffer, uint ReportBufferLength);



        ///<summary>
        /// HidD_SetOutputReport
        /// Sets a HID class device's output report
        /// </summary>
        /// <param name="HidDeviceObject">handle to the device</param>
        /// <param name="ReportBuffer">the report to send</param>
        /// <param name="ReportBufferLength">the length of the report in bytes</param>
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_SetOutputReport(System.IntPtr HidDeviceObject, System.IntPtr ReportBuffer, uint ReportBufferLength);



        // Call this method to retrieve Device Capabilities
        // Input:
        // IntPtr hidHandle - Handle to the device.  Obtained by calling CreateFile
        // Output:
        // HIDP_CAPS hidCaps - Device Capabilities structure
        // Returns: bool, TRUE - Success
        // 
        public static bool GetDeviceCapabilities(IntPtr hidHandle, out HIDP_CAPS hidCaps)
        {
            // Stays IntPtr.Zero unless HidD_GetPreparsedData returns a buffer, which the finally
            // block uses to decide whether there is anything to free.
            IntPtr lpData = default(IntPtr);
            bool success = false;
            // The out parameter must be assigned on every path, so callers get a zeroed HIDP_CAPS
            // whenever the method returns false.
            hidCaps = new HIDP_CAPS();

            try {
                // Call HidD_GetPreparsedData to get preparsed data (the actual data, not the descriptor)

                if (HidD_GetPreparsedData(hidHandle, out lpData)) {
                    // Call HidP_GetCaps to get the device capabilities

                    if (HidP_GetCaps(lpData, ref hidCaps) == HIDP_STATUS_SUCCESS) {
                        // Success requires both calls: preparsed data must be obtained and
                        // HidP_GetCaps must return exactly HIDP_STATUS_SUCCESS; any other status
                        // leaves hidCaps unreliable.
                        success = true;
                    }
                }
            } catch (Exception exc) {
                // Exceptions are logged and swallowed, so a failure shows up only as a false
                // return.
                Logging.Add(exc);
            } finally {
                // Perform any cleanup necessary

                // Free the preparsed data buffer
                if (lpData != IntPtr.Zero)
                    HidD_FreePreparsedData(lpData);
                // The preparsed buffer belongs to the class driver and is released in finally, so
                // it is freed whether GetCaps succeeded, failed or threw.
                lpData = IntPtr.Zero;
            }

            // Return the results
            return success;
        }


    }


}
