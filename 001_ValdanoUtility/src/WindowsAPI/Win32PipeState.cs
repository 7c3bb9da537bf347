namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Represents the various status states of Win32 named pipes
    /// </summary>
    public enum Win32PipeState
    {
        /// <summary>
        /// Unknown is the default value of 0. Values are implicit, so inserting a member renumbers
        /// the members after it.
        /// </summary>
        Unknown,
        Creating,
        Created,
        Connecting,
        Connected,
        Writing,
        Reading,
        Closing,
        Closed,
        Error,
        /// <summary>
        /// ConnectToPipe found no pipe of that name, so trying again is pointless.
        /// </summary>
        NoPipe,
        /// <summary>
        /// CreatePipe could not create the pipe.
        /// </summary>
        InternalError
    }
}
