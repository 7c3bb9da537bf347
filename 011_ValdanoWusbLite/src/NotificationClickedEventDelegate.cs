namespace Valdano.WusbLite
{
    /// <summary>
    /// This delegate signature represents events that are fired when a notification
    /// balloon is clicked.
    /// </summary>
    public delegate void NotificationClickedEventDelegate(Notification notification);
}
