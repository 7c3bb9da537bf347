using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

#pragma warning disable 1591

namespace Valdano.Utility.WindowsAPI {
    public static class Kernel32 {
        #region Constants

        private const string Kernel32Dll = "kernel32.dll";

        private static readonly uint IO_CTRL_TIMEOUT = 25000; //25 seconds
        public static readonly uint WAIT_TIMEOUT = 258;

        public static readonly uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;

        public static readonly uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;

        public static readonly uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        /* 
		 * CTL_CODE Parts (from devioctl.h)
		 *
		 *  31           16 15          14 13                     2 1           0
		 * ---------------------------------------------------------------------
		 * | Device Type    |  Access   |         Function         | Transfer |
		 * |                | Required  |           Code           |   Type   |
		 * ---------------------------------------------------------------------
		*/

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to read from disk, CD, or DVD device
        /// </summary>
        public static readonly uint IOCTL_STORAGE_GET_MEDIA_TYPES_EX = 0x2D0C04; // CTL_CODE(IOCTL_STORAGE_BASE, 0x0301, METHOD_BUFFERED, FILE_ANY_ACCESS)

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to read from disk, CD, or DVD device
        /// </summary>
        public static readonly uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x2D1080; // CTL_CODE(IOCTL_STORAGE_BASE, 0x0420, METHOD_BUFFERED, FILE_ANY_ACCESS) 

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to read from disk device
        /// </summary>
        public static readonly uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 0x70000; // CTL_CODE(FILE_DEVICE_DISK, 0x0000, METHOD_BUFFERED, FILE_ANY_ACCESS) // CHS => Cylinders Heads Sectors

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to read from disk device
        /// </summary>
        public static readonly uint IOCTL_DISK_GET_DRIVE_LAYOUT = 0x7400C; // CTL_CODE(FILE_DEVICE_DISK, 0x0003, METHOD_BUFFERED, FILE_READ_ACCESS)

        public static readonly int
            FILE_DEVICE_UNKNOWN = 0x00000022;

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to read from Disk Devices (Port, CHS data)
        /// </summary>
        public static readonly int METHOD_BUFFERED = 0;

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to read from filesystem devices (SMART data)
        /// </summary>
        public static readonly int METHOD_IN_DIRECT = 1;

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to write to filesystem devices
        /// </summary>
        public static readonly int METHOD_OUT_DIRECT = 2;

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to read from disk and CD devices
        /// </summary>
        public static readonly int FILE_ANY_ACCESS = 0x00000000;

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to read from disk and CD devices
        /// </summary>
        public static readonly int FILE_READ_ACCESS = 0x00000001;

        /// <summary>
        ///     Used in conjunction with DeviceIoControl to write to disk and CD devices
        /// </summary>
        public static readonly int FILE_WRITE_ACCESS = 0x00000002;

        /// <summary>
        ///     Specifies that the timeout value is infinite
        /// </summary>
        public static readonly uint INFINITE = 0xFFFFFFFF;

        /// <summary>
        ///     Used to check for a bad handle
        /// </summary>
        public static readonly IntPtr InvalidHandle = new IntPtr(-1);

        #endregion

        [DllImport(Kernel32Dll, SetLastError = true, CharSet = CharSet.Auto,
             EntryPoint = "SetThreadExecutionState")]
        public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        [DllImport(Kernel32Dll, SetLastError = true, CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceCounter(out long x);

        [DllImport(Kernel32Dll, SetLastError = true, CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceFrequency(out long x);

        [DllImport(Kernel32Dll) ]
        public static extern bool DeleteTimerQueueTimer( IntPtr TimerQueue, IntPtr Timer, IntPtr CompletionEvent ) ;


        [DllImport(Kernel32Dll)]
        public static extern bool CreateTimerQueueTimer(
            ref IntPtr phNewTimer,
            IntPtr TimerQueue, 
            WaitOrTimerCallback Callback,
            IntPtr Parameter, 
            uint DueTime, 
            uint Period, 
            ExecuteFlags Flags);

        [DllImport(Kernel32Dll)]
        public static extern bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS lpSystemPowerStatus);

        [DllImport(Kernel32Dll)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport(Kernel32Dll)]
        public static extern void GetLocalTime(ref SYSTEMTIME lpSystemTime);


        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

        [DllImport(Kernel32Dll)]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint GetCurrentThreadId();

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint WaitForMultipleObjects(
            uint nCount,
            // ReSharper disable once InconsistentNaming
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] lpHandles,
            // ReSharper disable once InconsistentNaming
            [MarshalAs(UnmanagedType.Bool)] bool bWaitAll,
            uint dwMilliseconds);

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool DeviceIoControl(
            IntPtr hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            IntPtr lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped);

        [DllImport(Kernel32Dll, ExactSpelling = true, SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool DeviceIoControl(
            IntPtr hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            IntPtr lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            [In] ref NativeOverlappedPlus Overlapped);

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateEvent(
            IntPtr lpEventAttributes,
            // security attributes
            [MarshalAs(UnmanagedType.Bool)] bool bManualReset,
            // reset type
            [MarshalAs(UnmanagedType.Bool)] bool bInitialState,
            // initial state
            string lpName // object name
            );

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ResetEvent(
            IntPtr hEvent); // event handle

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetEvent(
            IntPtr hEvent); // event handle

        /// <summary>
        ///     Creates or opens a file, directory, physical disk, volume, console buffer, tape drive, communications resource,
        ///     mailslot, or named pipe.
        ///     This function returns a handle that can be used to access an object.
        /// </summary>
        /// <param name="lpFileName">
        ///     Pointer to a null-terminated string that specifies the name of the object (file, directory,
        ///     physical disk, volume, console buffer, tape drive, communications resource, mailslot, or named pipe) to create or
        ///     open.
        /// </param>
        /// <param name="dwDesiredAccess">
        ///     Access to the object, which can be read, write, or both. If this parameter is zero, the application can query
        ///     certain metadata such as file, directory, or device attributes without accessing that file or device, even if
        ///     GENERIC_READ access would have been denied. You cannot request an access mode that conflicts with the sharing mode
        ///     that is specified by the dwShareMode parameter in an open request that already specifies an access mode.
        ///     A file cannot have both of the GENERIC_READ and GENERIC_WRITE access modes in effect simultaneously, if either
        ///     handle has FILE_SHARE_READ or FILE_SHARE_WRITE mode. If the hTemplateFile parameter specifies a valid handle,
        ///     its access mode is ignored.
        /// </param>
        /// <param name="dwShareMode">
        ///     Access mode requested to the object, which can be read, write, both or none, or delete. If
        ///     this parameter is zero and CreateFileW succeeds, the object cannot be shared and cannot be opened again until the
        ///     handle is closed. This access mode should not conflict with the dwDesiredAccess setting used to open or create an object.
        ///     To exclusively lock an object, set this value to FILE_SHARE_NONE. Any request to open the object (to read and/or to write)
        ///     will fail until the handle is closed.
        /// </param>
        /// <param name="lpSecurityAttributes">
        ///     Pointer to a SECURITY_ATTRIBUTES structure that contains two separate but related data
        ///     members: an optional security descriptor, and a Boolean value that determines whether the returned handle can be inherited
        ///     by child processes.
        ///     This parameter can be NULL.
        /// </param>
        /// <param name="dwCreationDisposition">
        ///     Action controls if its existent or not, and save or discard it based on what program flags
        ///     are set.
        ///     For more information about valid combinations of this parameter with dwDesiredAccess and dwFlagsAndAttributes,
        ///     see Remarks.
        /// </param>
        /// <param name="dwFlagsAndAttributes">
        ///     File attributes for the file. Any file attributes can be combined for the file to
        ///     provide an application with more information about the file. Here are three groups of attributes:
        ///     Attributes control caching and other behaviours. Available file attributes.
        /// </param>
        /// <param name="hTemplateFile">
        ///     A valid handle to a template file with the GENERIC_READ access right. The template file
        ///     supplies extended attributes to be used when creating the file. This parameter can be NULL.
        /// </param>
        /// <returns>
        ///     If the function succeeds, the return value is an open handle to the specified file, device, named pipe, or
        ///     mail slot. If the function fails, the return value is INVALID_HANDLE_VALUE.
        ///     To get extended error information, call GetLastError.
        /// </returns>
        /// >
        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateFile(
            string lpFileName,
            UInt32 dwDesiredAccess,
            UInt32 dwShareMode,
            IntPtr lpSecurityAttributes,
            UInt32 dwCreationDisposition,
            UInt32 dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        ///     Closes an open object handle.
        /// </summary>
        /// <param name="hObject">A valid handle to an open object.</param>
        /// <returns>TRUE if successful otherwise FALSE</returns>
        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateIoCompletionPort(
            IntPtr FileHandle,
            IntPtr ExistingCompletionPort,
            UInt32 /*DWORD*/ CompletionKey,
            UInt32 /*DWORD*/ NumberOfConcurrentThreads);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetQueuedCompletionStatus(
            IntPtr CompletionPort,
            out UInt32 /*DWORD*/ lpNumberOfBytesTransferred,
            out IntPtr /*DWORD*/ lpCompletionKey,
            out IntPtr /*LPOVERLAPPED*/ lpOverlapped,
            UInt32 /*DWORD*/ dwMilliseconds);

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool PostQueuedCompletionStatus(
            IntPtr CompletionPort, UInt32 dwNumberOfBytesTransferred,
            IntPtr dwCompletionKey, IntPtr lpOverlapped);


        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetOverlappedResult(
            IntPtr hFile,
            [In] ref NativeOverlapped lpOverlapped,
            out UInt32 lpNumberOfBytesTransferred,
            [MarshalAs(UnmanagedType.Bool)]
            bool bWait);

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetOverlappedResult(
            IntPtr hFile,
            IntPtr lpOverlapped,
            out UInt32 lpNumberOfBytesTransferred,
            [MarshalAs(UnmanagedType.Bool)]
            bool bWait);

        [DllImport(Kernel32Dll, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CancelIo(
            IntPtr hFile);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern UInt32 FormatMessage(UInt32 dwFlags, IntPtr lpSource, UInt32 dwMessageId, UInt32 dwLanguageId,
            ref IntPtr lpBuffer, UInt32 nSize, IntPtr pArguments);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        // Named Pipe API starts

        [DllImport(Kernel32Dll, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateNamedPipe(
            // pipe name 
            string lpName,
            // pipe open mode 
            PipeAccess dwOpenMode,
            // pipe-specific modes 
            PipeMode dwPipeMode,
            // maximum number of instances 
            PipeInstances nMaxInstances,
            // output buffer size, 0 is default
            // ReSharper disable once InconsistentNaming
            UInt32 nOutBufferSize,
            // input buffer size, 0 is default
            // ReSharper disable once InconsistentNaming
            UInt32 nInBufferSize,
            // time-out interval 
            PipeTimeout nDefaultTimeOut,
            // process's security attributes
            IntPtr pipeSecurityDescriptor);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool ConnectNamedPipe(IntPtr hHandle, ref NativeOverlapped lpOverlapped);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool ConnectNamedPipe(IntPtr hHandle, IntPtr lpOverlapped);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool DisconnectNamedPipe(IntPtr hHandle);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool CallNamedPipe(
            string lpNamedPipeName,
            byte[] lpInBuffer,
            UInt32 nInBufferSize,
            byte[] lpOutBuffer,
            UInt32 nOutBufferSize,
            byte[] lpBytesRead,
            Int32 nTimeOut);


        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool ReadFile(
            IntPtr hHandle, 
            Byte[] lpBuffer, 
            UInt32 nNumberOfBytesToRead,
            Byte[] lpNumberOfBytesRead, 
            IntPtr lpOverlapped);


        // ReSharper disable once InconsistentNaming
        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool ReadFile(
            IntPtr hHandle, 
            IntPtr lpBuffer, 
            UInt32 nNumberOfBytesToRead,
            [Out] out UInt32 lpNumberOfBytesRead, 
            IntPtr lpOverlapped);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool ReadFile(
            IntPtr hHandle,
            Byte[] lpBuffer,
            UInt32 nNumberOfBytesToRead,
            out UInt32 lpNumberOfBytesRead,
            IntPtr lpOverlapped);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool ReadFileEx(
            IntPtr hHandle,
            IntPtr lpBuffer,
            UInt32 nNumberOfBytesToRead,
            IntPtr lpOverlapped,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            FileIOCompletionRoutine lpCompletionRoutine);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool WriteFile(
            IntPtr hHandle, 
            Byte[] lpBuffer, 
            UInt32 nNumberOfBytesToWrite,
            [Out] out UInt32 lpNumberOfBytesWritten, 
            IntPtr lpOverlapped);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool WriteFile(IntPtr hHandle, IntPtr lpBuffer, UInt32 nNumberOfBytesToWrite,
            [Out] out UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool WriteFileEx(
            IntPtr hFile,
            IntPtr lpBuffer,
            UInt32 nNumberOfBytesToWrite,
            IntPtr lpOverlapped,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            FileIOCompletionRoutine lpCompletionRoutine);
        

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool GetNamedPipeHandleState(
            IntPtr hHandle, 
            ref UInt32 lpState, 
            ref UInt32 lpCurInstances,
            ref UInt32 lpMaxCollectionCount, 
            ref UInt32 lpCollectDataTimeout, 
            string lpUserName,
            UInt32 nMaxUserNameSize);

        [DllImport(Kernel32Dll, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool WaitNamedPipe(string name, uint timeout);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern Boolean FlushFileBuffers(IntPtr hFile);
        
        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern bool SetNamedPipeHandleState(IntPtr hNamedPipe, ref PipeMode lpMode, IntPtr lpMaxCollectionCount, IntPtr lpCollectDataTimeout);

        [DllImport(Kernel32Dll, SetLastError = true)]
        public static extern void OutputDebugString(string msg);


        #region Utils

        public static int CTL_CODE(int DeviceType, int Function, int Method, int Access) {
            return ((DeviceType) << 16) | ((Access) << 14) | ((Function) << 2) | (Method);
        }

        /// <summary>
        ///     Gets the last error code as return by GetLastError
        /// </summary>
        /// <returns></returns>
        public static Win32ErrorCodes GetLastErrorCode() {
            var ret = Marshal.GetLastWin32Error();
            return (Win32ErrorCodes) ret;
        }

        public static string GetLastError() {
            var ret = 0;
            var ptrStr = IntPtr.Zero;
            var lastError = string.Empty;

            try {
                ret = Marshal.GetLastWin32Error();

                var res = FormatMessage(
                    FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS,
                    IntPtr.Zero,
                    (UInt32) ret,
                    0,
                    ref ptrStr,
                    0,
                    IntPtr.Zero
                    );

                if (0 == res) {
                    var err = Marshal.GetLastWin32Error();
                    return null;
                }
                lastError = Marshal.PtrToStringAnsi(ptrStr);
            }
            finally {
                if (ptrStr != IntPtr.Zero) {
                    ptrStr = LocalFree(ptrStr);
                }
            }

            return lastError;
        }

        /// <summary>
        ///     Synchronously performs a DeviceIoControl request
        /// </summary>
        /// <param name="deviceHandle"></param>
        /// <param name="IoControlCode"></param>
        /// <param name="InputBuffer"></param>
        /// <param name="BytesTransfered"></param>
        /// <returns></returns>
        public static bool SynchronousDeviceIoControl(
            IntPtr deviceHandle,
            uint IoControlCode,
            object InputBuffer,
            out uint BytesTransfered) {
            object OutputBuffer = null;
            return SynchronousDeviceIoControl(deviceHandle, IoControlCode, InputBuffer, ref OutputBuffer, out BytesTransfered);
        }

        /// <summary>
        ///     Synchronously performs a DeviceIoControl request
        /// </summary>
        /// <param name="deviceHandle">A handle to any valid file system entity</param>
        /// <param name="IoControlCode">The request code for the device control</param>
        /// <param name="InputBuffer">A buffer to send to the filesystem entity</param>
        /// <param name="OutputBuffer">A buffer to retrieve the results from the filesystem entity</param>
        /// <param name="BytesTransfered">The actual amount of data retrieved from the device</param>
        /// <returns>TRUE on success FALSE on failure (Use GetLastError for error code)</returns>
        public static bool SynchronousDeviceIoControl(
            IntPtr deviceHandle,
            uint IoControlCode,
            byte[] InputBuffer,
            ref byte[] OutputBuffer,
            out uint BytesTransfered) {
            var InputBufferPtr = IntPtr.Zero;
            var OutputBufferPtr = IntPtr.Zero;
            uint InputBufferLen = 0;
            uint OutputBufferLen = 0;
            var retresult = false;
            var outputBufferToCopy = 0;
            try {
                if (InputBuffer != null) {
                    InputBufferLen = (uint) InputBuffer.Length;
                    InputBufferPtr = Marshal.AllocHGlobal(InputBuffer.Length);
                    Marshal.Copy(InputBuffer, 0, InputBufferPtr, InputBuffer.Length);
                }

                if (OutputBuffer != null) {
                    OutputBufferLen = (uint) OutputBuffer.Length;
                    OutputBufferPtr = Marshal.AllocHGlobal(OutputBuffer.Length);
                }

                retresult = SynchronousDeviceIoControl(deviceHandle, IoControlCode, InputBufferPtr, InputBufferLen,
                    OutputBufferPtr, OutputBufferLen, out BytesTransfered);

                if (retresult && OutputBuffer != null) {
                    outputBufferToCopy = OutputBuffer.Length >= BytesTransfered ? (int) BytesTransfered : OutputBuffer.Length;
                    if (outputBufferToCopy > 0) {
                        Marshal.Copy(OutputBufferPtr, OutputBuffer, 0, outputBufferToCopy);
                    }
                }
            }
            finally {
                Marshal.FreeHGlobal(InputBufferPtr);
                InputBufferPtr = IntPtr.Zero;
                Marshal.FreeHGlobal(OutputBufferPtr);
                OutputBufferPtr = IntPtr.Zero;
            }
            return retresult;
        }

        /// <summary>
        ///     Synchronously performs a DeviceIoControl request
        /// </summary>
        /// <param name="deviceHandle">A handle to any valid file system entity</param>
        /// <param name="IoControlCode">The request code for the device control</param>
        /// <param name="InputBuffer">A buffer to send to the filesystem entity</param>
        /// <param name="OutputBuffer">A buffer to retrieve the results from the filesystem entity</param>
        /// <param name="BytesTransfered">The actual amount of data retrieved from the device</param>
        /// <returns>TRUE on success FALSE on failure (Use GetLastError for error code)</returns>
        public static bool SynchronousDeviceIoControl(
            IntPtr deviceHandle,
            uint IoControlCode,
            object InputBuffer,
            ref object OutputBuffer,
            out uint BytesTransfered) {
            var InputBufferPtr = IntPtr.Zero;
            var OutputBufferPtr = IntPtr.Zero;
            uint InputBufferLen = 0;
            uint OutputBufferLen = 0;
            var retresult = true;

            try {
                if (InputBuffer != null) {
                    InputBufferLen = (uint) Marshal.SizeOf(InputBuffer);
                    InputBufferPtr = Marshal.AllocHGlobal((int) InputBufferLen);
                    Marshal.StructureToPtr(InputBuffer, InputBufferPtr, false);
                }

                if (OutputBuffer != null) {
                    OutputBufferLen = (uint) Marshal.SizeOf(OutputBuffer);
                    OutputBufferPtr = Marshal.AllocHGlobal((int) OutputBufferLen);
                    Marshal.StructureToPtr(OutputBuffer, OutputBufferPtr, false);
                }
                retresult = SynchronousDeviceIoControl(deviceHandle, IoControlCode, InputBufferPtr, InputBufferLen,
                    OutputBufferPtr, OutputBufferLen, out BytesTransfered);

                if (retresult && OutputBuffer != null) {
                    OutputBuffer = Marshal.PtrToStructure(OutputBufferPtr, OutputBuffer.GetType());
                }
            }
            finally {
                if (OutputBufferPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(OutputBufferPtr);
                }
                OutputBufferPtr = IntPtr.Zero;
                if (InputBufferPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(InputBufferPtr);
                }
                InputBufferPtr = IntPtr.Zero;
            }
            return retresult;
        }

        /// <summary>
        ///     Synchronously performs a DeviceIoControl request
        /// </summary>
        /// <param name="deviceHandle">A handle to any valid file system entity</param>
        /// <param name="IoControlCode">The request code for the device control</param>
        /// <param name="InputBuffer">A buffer to send to the filesystem entity</param>
        /// <param name="OutputBufferLen">Length in bytes of the expected output buffer length</param>
        /// <param name="pOutputBuffer">An output buffer of at least OutputBufferLen</param>
        /// <param name="BytesTransfered">The actual amount of data retrieved from the device</param>
        /// <returns>TRUE on success FALSE on failure (Use GetLastError for error code)</returns>
        public static bool SynchronousDeviceIoControl(
            IntPtr deviceHandle,
            uint IoControlCode,
            object InputBuffer,
            uint OutputBufferLen,
            IntPtr pOutputBuffer,
            out uint BytesTransfered) {
            var InputBufferPtr = IntPtr.Zero;
            uint InputBufferLen = 0;
            var retresult = true;

            try {
                if (InputBuffer != null) {
                    InputBufferLen = (uint) Marshal.SizeOf(InputBuffer);
                    InputBufferPtr = Marshal.AllocHGlobal((int) InputBufferLen);
                    Marshal.StructureToPtr(InputBuffer, InputBufferPtr, false);
                }

                retresult = SynchronousDeviceIoControl(deviceHandle, IoControlCode, InputBufferPtr, InputBufferLen,
                    pOutputBuffer, OutputBufferLen, out BytesTransfered);
            }
            finally {
                if (InputBufferPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(InputBufferPtr);
                }
            }
            return retresult;
        }

        /// <summary>
        ///     Synchronously performs a DeviceIoControl request
        /// </summary>
        /// <param name="deviceHandle">A handle to any valid file system entity</param>
        /// <param name="IoControlCode">The request code for the device control</param>
        /// <param name="pInputBuffer">An input buffer of at least InputBufferLen</param>
        /// <param name="InputBufferLen">Length in bytes of the expected input buffer length</param>
        /// <param name="OutputBuffer">A buffer to retrieve the results from the file system entity</param>
        /// <param name="BytesTransfered">The actual amount of data retrieved from the device</param>
        /// <returns>TRUE on success FALSE on failure (Use GetLastError for error code)</returns>
        public static bool SynchronousDeviceIoControl(
            IntPtr deviceHandle,
            uint IoControlCode,
            IntPtr pInputBuffer,
            uint InputBufferLen,
            ref object OutputBuffer,
            out uint BytesTransfered) {
            var OutputBufferPtr = IntPtr.Zero;
            uint OutputBufferLen = 0;
            var retresult = true;

            try {
                if (OutputBuffer != null) {
                    OutputBufferLen = (uint) Marshal.SizeOf(OutputBuffer);
                    OutputBufferPtr = Marshal.AllocHGlobal((int) OutputBufferLen);
                }

                retresult = SynchronousDeviceIoControl(deviceHandle, IoControlCode, pInputBuffer, InputBufferLen,
                    OutputBufferPtr, OutputBufferLen, out BytesTransfered);

                if (retresult && OutputBuffer != null) {
                    OutputBuffer = Marshal.PtrToStructure(OutputBufferPtr, OutputBuffer.GetType());
                }
            }
            finally {
                if (OutputBufferPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(OutputBufferPtr);
                }
                OutputBufferPtr = IntPtr.Zero;
            }
            return retresult;
        }

        /// <summary>
        ///     Synchronously performs a DeviceIoControl request
        /// </summary>
        /// <param name="deviceHandle">A handle to any valid file system entity</param>
        /// <param name="IoControlCode">The request code for the device control</param>
        /// <param name="InputBuffer">An input buffer of at least InputLength</param>
        /// <param name="InputLength">Length in bytes of the expected input buffer length</param>
        /// <param name="OutputBuffer">An output buffer of at least OutputLength</param>
        /// <param name="OutputLength">Length in bytes of the expected output buffer length</param>
        /// <param name="BytesTransfered">The actual amount of data transfered to the device</param>
        /// <returns>TRUE on success FALSE on failure (Use GetLastError for error code)</returns>
        public static bool SynchronousDeviceIoControl(
            IntPtr deviceHandle,
            uint IoControlCode,
            [In] IntPtr InputBuffer,
            uint InputLength,
            IntPtr OutputBuffer,
            uint OutputLength,
            out uint BytesTransfered) {
            var lpOverlap = new OVERLAPPED();
            uint WaitTime = 0;
            var WaitTimedOut = false;
            uint BytesReturned = 0;
            var retresult = false;
            var hEvent = IntPtr.Zero;
            var pOverlap = IntPtr.Zero;
            var fPending = true;
            var winResult = Win32ErrorCodes.ERROR_SUCCESS;

            BytesTransfered = 0;

            //
            // Perform async I / O
            //
            try {
                //
                // (Allocate and) Set up the event handle to be placed in the OVERLAP structure.
                // User could also choose to pass a NULL here and wait on the file handle itself,
                // but this would preclude an application from issuing multiple overlapped requests
                //
                hEvent = CreateEvent(IntPtr.Zero, false, false, null);
                lpOverlap.hEvent = hEvent;

                //
                // Place the overlap structure into the buffer and send the async request
                // at Overlapped pointer
                // 
                pOverlap = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OVERLAPPED)));

                if (IsHandleValid(hEvent) && IsHandleValid(pOverlap)) {
                    Marshal.StructureToPtr(lpOverlap, pOverlap, true);

                    if (!(retresult = DeviceIoControl(deviceHandle, IoControlCode, InputBuffer, InputLength, OutputBuffer,
                        OutputLength, out BytesReturned, pOverlap))) {
                        winResult = GetLastErrorCode();
                        if (winResult == Win32ErrorCodes.ERROR_IO_PENDING) {
                            fPending = true;
                        }
                        else {
                            Valdano.Utility.Log.Logging.Add(string.Format("Kernel32.SynchronousDeviceIoControl: ERROR: {0}", winResult),
                                Log.MessageLevel.Warning);
                            fPending = false;
                        }
                    }

                    // wait for it to finish
                    if (fPending) {
                        while (WaitForSingleObject(hEvent, 500) == WAIT_TIMEOUT) {
                            WaitTime += 500;
                            if (WaitTime >= IO_CTRL_TIMEOUT) {
                                WaitTimedOut = true;
                                CancelIo(deviceHandle);
                                GetOverlappedResult(deviceHandle, pOverlap, out BytesReturned, true);
                                break;
                            }
                            continue;
                        }

                        if (!WaitTimedOut) {
                            if (GetOverlappedResult(deviceHandle, pOverlap, out BytesReturned, true)) {
                                BytesTransfered = BytesReturned;
                                retresult = true;
                            }
                            else {
                                // 87 return probably means buffer size too small
                                // could be used for ATA10_PT 
                                // If the lpOverlapped parameter is not NULL, the
                                // GetOverlappedResult function returns immediately with the most recent data available when bWait is FALSE
                                // if bWait is TRUE, the GetOverlappedResult function determines whether the overlapped operation has
                                // completed or was statisfied by calling WaitForSingleObject() or WaitForSingleObject().
                                // while this method works fine, since the Request is Complete and no wait should be performed

                                // if the lpNumberOfBytesTransferred parameter is NULL and the lpOverlapped parameter is not NULL,
                                // GetOverlappedResult will incorrectly report the lpNumberOfBytesTransferred for the operation only
                                // if the bWait parameter is FALSE; otherwise the function will fail with the following error: ERROR_INVALID_PARAMETER (one or more parameters are invalid).
                                // If bWait is TRUE, GetOverlappedResult will block execution until the overlapped operation is completed or an error is returned.
                                // If the overlapped operation is canceled by the CancelIo or CancelIoEx function or a call to the closesocket function for a socket, or if the event specified in the hEvent member of the OVERLAPPED structure is in a set state, then the operation has been completed and GetOverlappedResult will return TRUE

                                winResult = GetLastErrorCode();
                                Valdano.Utility.Log.Logging.Add(
                                    string.Format("Kernel32.SynchronousDeviceIoControl: GetOverlappedResult ERROR: {0}",
                                        winResult), Log.MessageLevel.Warning);
                                CancelIo(deviceHandle);
                            }
                        }
                    }
                }
            }
            finally {
                if (IsHandleValid(hEvent)) {
                    CloseHandle(hEvent);
                }
                hEvent = IntPtr.Zero;
                if (IsHandleValid(pOverlap)) {
                    Marshal.FreeHGlobal(pOverlap);
                }
                pOverlap = IntPtr.Zero;
            }

            return retresult;
        }

        public static bool IsHandleValid(IntPtr handle) {
            return handle != IntPtr.Zero && handle != InvalidHandle;
        }

        #endregion
    }
}
#pragma warning restore 1591
