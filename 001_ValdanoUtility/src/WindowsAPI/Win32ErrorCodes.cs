/*
 * Names a subset of Win32 system error codes as a uint-backed enum, so a raw code such as 5 casts
 * directly to ERROR_ACCESS_DENIED.
 */
namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Error codes defined by Windows APIs
    /// </summary>
    public enum Win32ErrorCodes : uint
    {
        // System Error Codes
        ERROR_SUCCESS = 0,
        ERROR_INVALID_FUNCTION = 1,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_PATH_NOT_FOUND = 3,
        ERROR_TOO_MANY_OPEN_FILES = 4,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_HANDLE = 6,
        ERROR_ARENA_TRASHED = 7,
        ERROR_NOT_ENOUGH_MEMORY = 8,
        /// <summary>
        /// Values are explicit and not contiguous; a code not listed here still casts without error
        /// but matches no named member.
        /// </summary>
        ERROR_INVALID_DATA = 13,
        ERROR_GEN_FAILURE = 31,
        ERROR_NOT_SUPPORTED = 50,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_BROKEN_PIPE = 109,
        ERROR_BUFFER_OVERFLOW = 111,
        ERROR_INSUFFICIENT_BUFFER = 122,
        ERROR_PIPE_BUSY = 231,
        ERROR_NO_DATA = 232,
        ERROR_MORE_DATA = 234,
        /// <summary>
        /// Members are matched by value, not position, so listing 233 after 234 changes nothing.
        /// </summary>
        ERROR_PIPE_NOT_CONNECTED = 233,
        WAIT_TIMEOUT = 258,
        ERROR_NO_MORE_ITEMS = 259,
        ERROR_PIPE_LISTENING = 536,
        ERROR_OPERATION_ABORTED = 995,
        ERROR_IO_INCOMPLETE = 996,
        ERROR_IO_PENDING = 997,
        ERROR_SERVICE_NOT_ACTIVE = 1062,
        ERROR_DEVICE_NOT_CONNECTED = 1167,
        ERROR_INVALID_USER_BUFFER = 1784
    }
}
