using System.Threading;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Completion callback of Kernel32.ReadFileEx and WriteFileEx.
    /// </summary>
    public delegate void FileIOCompletionRoutine(uint dwErrorCode, uint dwNumberOfBytesTransfered, ref NativeOverlapped lpOverlapped);
}
