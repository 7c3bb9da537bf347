namespace Valdano.Utility.Helpers {
    /// <summary>Generic thread delegate where the method to be monitored is a function</summary>
    public delegate void ThreadContainerMethod(ThreadContainerArguments args);
}
