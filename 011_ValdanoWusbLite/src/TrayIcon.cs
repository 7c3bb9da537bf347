/*
 * Declares the callback signature for a clicked Notification and the enum of notification kinds.
 */
using System.Windows.Forms;
using Valdano.Utility.Logging;
using Valdano.Utility.ResourceManagement;
using Valdano.Wireless.Core;
using Valdano.WusbLite.Properties;

namespace Valdano.WusbLite
{
    public delegate void NotificationClickedEventDelegate(Notification notification);

    #region Notification
    public enum NotificationType
    {
        /// <summary>
        /// Unknown is zero, so an unset NotificationType reads as Unknown; later members count 1
        /// through 6.
        /// </summary>
        Unknown = 0,
        Connect,
        Disconnect,
        Association,
        Error,     
        ConnectRequest,
        HostRemoved
    }
    #endregion
}
