using System;

namespace Valdano.Utility.Script
{
    /// <summary>
    /// Represents the method that will be notified when an IOCTL has completed successful and returned data to the caller
    /// </summary>
    /// <param name="driver"></param>
    /// <param name="ioctl"></param>
    /// <param name="bytesRecv"></param>
    /// <param name="bytesRecieved"></param>
    public delegate void IDriverDataReceivedDelegate(IScriptDriver driver, Int32 ioctl, Byte[] bytesRecv, UInt32 bytesRecieved);
}
