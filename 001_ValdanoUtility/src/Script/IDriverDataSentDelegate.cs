namespace Valdano.Utility.Script
{
    /// <summary>
    /// Represents the method that will be notified when an IOCTL has been sent
    /// </summary>
    /// <param name="driver"></param>
    /// <param name="ioctl"></param>
    /// <param name="bytesSent"></param>
    public delegate void IDriverDataSentDelegate(IScriptDriver driver, int ioctl, byte[] bytesSent);
}
