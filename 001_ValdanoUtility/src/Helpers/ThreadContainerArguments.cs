namespace Valdano.Utility.Helpers
{
    /// <summary>
    /// The argument handed to a ThreadContainerMethod.
    /// </summary>
    public class ThreadContainerArguments
    {
    }
}
