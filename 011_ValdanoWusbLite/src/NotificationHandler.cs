/*
 * Shows queued balloon notifications on a tray icon one at a time, from a thread-pool thread,
 * while the icon itself is changed only on the form's UI thread. Start wires the icon's balloon
 * events and registers a one-shot wait on NotificationAvailableEvent. AddNotification filters by
 * user settings, replaces queued entries that have the same tag, and signals that event.
 * NotificationCycle then empties the queue, calls Invoke on the form to show and hide each
 * balloon, and waits for the shown and closed/clicked events before it registers the wait again.
 * Stop clears Started, releases a waiting cycle, disposes pending items and closes the events.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using System.Threading;
using Valdano.Utility.WindowsAPI;
using Valdano.Utility.Log;

namespace Valdano.WusbLite
{
  public static class NotificationHandler
  {
    /// <summary>
    /// Auto-reset: each Set wakes one registered wait. A Set made while a cycle is running stays
    /// signalled, so the wait registered again at the end of that cycle fires at once.
    /// </summary>
    static AutoResetEvent   NotificationAvailableEvent;
    /// <summary>
    /// Manual-reset. It is set by a balloon being closed or clicked, by a newer notification with
    /// the same tag, and by Stop. The cycle resets it before each balloon.
    /// </summary>
    static ManualResetEvent NotificationComplete;
    /// <summary>
    /// Created signalled, so Stop does not block when no cycle has run. It is reset when a cycle
    /// begins and set again in that cycle's finally block.
    /// </summary>
    static ManualResetEvent NotificationThreadExitEvent;
    /// <summary>
    /// Created signalled. It is reset before each balloon and set by BalloonTipShown or by Stop.
    /// </summary>
    static ManualResetEvent NotificationShownEvent;
    /// <summary>
    /// Unregistered when a cycle begins and replaced when it ends.
    /// </summary>
    static RegisteredWaitHandle NotificationWaitHandle;

    static NotifyIcon MainNotifyIcon;
    static bool Started = false;
    static List<Notification> NotificationQueue;
    static MainForm MainForm;
    /// <summary>
    /// Non-null only while a balloon has been confirmed as shown and is waiting to close.
    /// AddNotification and the click handler read it to find the active item.
    /// </summary>
    static Notification CurrentNotification;

    /// <summary>
    /// A null argument throws before any state is touched; other failures are only logged. Calls
    /// made after a successful start do nothing. Started is set before registering because
    /// RegisterWaitWithThreadPool returns early while it is false.
    /// </summary>
    public static void Start(NotifyIcon ni, MainForm form)
    {
      if (ni == null)
        throw new ArgumentNullException("ni");

      if (form == null)
        throw new ArgumentNullException("form");

      try
      {
        if (Started == false)
        {
          NotificationQueue = new List<Notification>();
          
          NotificationAvailableEvent = new AutoResetEvent(false);
          NotificationComplete = new ManualResetEvent(false);
          NotificationThreadExitEvent = new ManualResetEvent(true);
          NotificationShownEvent = new ManualResetEvent(true);

          MainForm = form;
          MainNotifyIcon = ni;
          MainNotifyIcon.BalloonTipClosed += MainNotifyIcon_BalloonTipClosed;
          MainNotifyIcon.BalloonTipClicked += MainNotifyIcon_BalloonTipClicked;
          MainNotifyIcon.BalloonTipShown += MainNotifyIcon_BalloonTipShown;
          ValidateMicrosoftsBaloonTipSettings();

          Started = true;
          RegisterWaitWithThreadPool();
        }
      }
      catch (Exception ex)
      {
        Logging.Add(ex);
      }
    }

    /// <summary>
    /// Clearing Started first makes the wait loops and event handlers return. Setting the complete
    /// and shown events then releases a cycle blocked on them. Only after the exit event is seen
    /// are the queue and events torn down, so a running cycle has finished before they are closed.
    /// Notifications still queued are disposed without being shown.
    /// </summary>
    public static void Stop()
    {
      List<Notification> notificationCollection = null;

      try
      {
        if (Started == true)
        {
          Started = false;

          if (WaitForThreadedNotificationCycleToComplete() == false)
          {
            Logging.Add("NotificationHandler.Stop: Failed while waiting for the notification cycle to complete.", MessageLevel.Error);
          }

          lock (NotificationQueue)
          {
            notificationCollection = new List<Notification>(NotificationQueue);

            foreach (Notification not in notificationCollection)
            {
              not.Dispose();
            }

            NotificationQueue.Clear();
            NotificationQueue = null;
          }

          NotificationAvailableEvent.Close();
          NotificationComplete.Close();
          NotificationThreadExitEvent.Close();
          NotificationShownEvent.Close();
          NotificationAvailableEvent = null;
          NotificationComplete = null;
          NotificationThreadExitEvent = null;
          NotificationShownEvent = null;

          MainNotifyIcon.BalloonTipClosed -= MainNotifyIcon_BalloonTipClosed;
          MainNotifyIcon.BalloonTipClicked -= MainNotifyIcon_BalloonTipClicked;
          MainNotifyIcon.BalloonTipShown -= MainNotifyIcon_BalloonTipShown;
          MainNotifyIcon = null;
        }
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }

    /// <summary>
    /// Ignored before Start, after Stop, and when the user setting for notType is off. A non-null
    /// tag supersedes older items: queued items whose Tag equals it are removed and disposed. If
    /// the balloon on screen has that tag, NotificationComplete is set so the cycle ends it early
    /// and moves on to the new item.
    /// </summary>
    public static void AddNotification(string titleText, string tipText, ToolTipIcon icon, NotificationType notType, int timeMs, object tag, EventHandler notificationClicked)
    {
      if (Started == false)
        return;

      if (ShouldWeShowThisNotification(notType) == false)
      {
        Logging.Add("NotificationHandler.AddNotification: Not displaying notification", MessageLevel.Informational);
        return;
      }

      try
      {
        Logging.Add(String.Format("NotificationHandler.AddNotification: {0}", tipText), MessageLevel.Informational);
        
        // Read once into a local because the worker thread may clear CurrentNotification at any
        // moment.
        Notification curNot = CurrentNotification;

        lock (NotificationQueue)
        {
          if (tag != null)
          {
            // The queue is iterated through a copy so that removing from it does not break the
            // enumeration.
            List<Notification> notList = new List<Notification>(NotificationQueue);
            foreach (Notification not in notList)
            {
              if (tag.Equals(not.Tag))
              {
                Logging.Add(String.Format("NotificationHandler.AddNotification: Removing 'old' notification: {0}", not.Title), MessageLevel.Informational);
                NotificationQueue.Remove(not);
                not.Dispose();
              }
            }
          }

          NotificationQueue.Add(new Notification(titleText, tipText, timeMs, icon, tag, notificationClicked));
        }

        if ((tag != null) && (curNot != null) && (tag.Equals(curNot.Tag)))
        {
          Logging.Add("NotificationHandler.AddNotification: Active notification will be killed - because incoming notification is more recent", MessageLevel.Informational);
          NotificationComplete.Set();
        }

        NotificationAvailableEvent.Set();
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }

    /// <summary>
    /// Only reads and logs the per-user EnableBalloonTips value and changes nothing. A value other
    /// than 1 is logged as an error, a value that is not an integer is logged as an invalid format,
    /// and a missing value is only informational.
    /// </summary>
    static void ValidateMicrosoftsBaloonTipSettings()
    {
      RegistryKey key = null;
      object val = null;

      try
      {
        key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced");

        if (key != null)
        {
          val = key.GetValue("EnableBalloonTips");

          if (val != null)
          {
            if ((val is UInt32) || (val is Int32))
            {
              if (Convert.ToInt32(val) == 1)
              {
                Logging.Add("NotificationHandler.ValidateMicrosoftsBaloonTipSettings: EnableBalloonTips is enabled.", MessageLevel.Informational);
              }
              else
              {
                Logging.Add("NotificationHandler.ValidateMicrosoftsBaloonTipSettings: EnableBalloonTips is NOT enabled. Notifications will not be shown to the user.", MessageLevel.Error);
              }
            }
            else
            {
              Logging.Add("NotificationHandler.ValidateMicrosoftsBaloonTipSettings: EnableBalloonTips has an invalid format.", MessageLevel.Error);
            }
          }
          else
          {
            Logging.Add("NotificationHandler.ValidateMicrosoftsBaloonTipSettings: EnableBalloonTips key is not present", MessageLevel.Informational);
          }

          key.Close();
        }
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }

    /// <summary>
    /// Each listed notification type is checked against its own user setting. Any type not listed
    /// here, and any type whose setting is on, is shown.
    /// </summary>
    static bool ShouldWeShowThisNotification(NotificationType notType)
    {
      if ((notType == NotificationType.Association) && (Properties.Settings.Default.ShowAssociationNots == false))
        return false;
      else if ((notType == NotificationType.Connect) && (Properties.Settings.Default.ShowConnectNots == false))
        return false;
      else if ((notType == NotificationType.Disconnect) && (Properties.Settings.Default.ShowDisconnectNots == false))
        return false;
      else if ((notType == NotificationType.Error) && (Properties.Settings.Default.ShowErrorNots == false))
        return false;
      else if ((notType == NotificationType.ConnectRequest) && (Properties.Settings.Default.ShowConnReqNots == false))
        return false;
      else
        return true;
    }

    /// <summary>
    /// Runs on a thread-pool thread when NotificationAvailableEvent fires. It unregisters the
    /// one-shot wait, then takes the oldest item under the lock until the queue is empty or Started
    /// is cleared. While a screensaver runs, dequeued items are dropped instead of shown.
    /// </summary>
    static void NotificationCycle(object state, bool timedOut)
    {
      Notification curNotification = null;
      DateTime curStart = DateTime.MinValue;

      try
      {
        // Reset here and set in finally so that Stop waits for the whole cycle, including the new
        // registration.
        NotificationThreadExitEvent.Reset();

        Logging.Add("NotificationHandler.NotificationCycle: Starting...", MessageLevel.Informational);
        UnregisterWaitWithThreadPool();

        while ((Started == true) && (NotificationQueue.Count > 0))
        {
          // Skipped on the first pass, so the one-second delay applies only between consecutive
          // balloons.
          if (curNotification != null)
            Thread.Sleep(1000);

          lock (NotificationQueue)
          {
            curNotification = NotificationQueue[0];
            NotificationQueue.RemoveAt(0);
          }

          Logging.Add(String.Format("NotificationHandler.NotificationCycle: Dequeue'd notification: {0}", curNotification.Tip), MessageLevel.Informational);

          if (User32.IsScreenSaverRunning == false)
          {
            AnonymousDelegate showNotification = new AnonymousDelegate(() =>
            {
              try
              {
                MainNotifyIcon.BalloonTipIcon = curNotification.Icon;
                MainNotifyIcon.BalloonTipText = curNotification.Tip;
                MainNotifyIcon.BalloonTipTitle = curNotification.Title;
                MainNotifyIcon.Visible = true;
                MainNotifyIcon.ShowBalloonTip(curNotification.Timeout);
              }
              catch (Exception x)
              {
                Logging.Add(x);
              }
            });

            AnonymousDelegate removeIcon = new AnonymousDelegate(() =>
            {
              try
              {
                MainNotifyIcon.Visible = false;
                MainForm.UpdateNotifyIcon();
              }
              catch (Exception x)
              {
                Logging.Add(x);
              }
            });

            // Both events are reset before the balloon is shown, so a stale signal from an earlier
            // balloon or from Start cannot satisfy the waits below.
            NotificationShownEvent.Reset();
            NotificationComplete.Reset();
            // Invoke runs the icon changes on the form's UI thread and blocks this worker until
            // they finish.
            MainForm.Invoke(showNotification);

            // Either wait returns false when Stop clears Started or the item is disposed. The icon
            // is hidden and the form refreshes it only after a normal close.
            if (WaitForNotificationToBeShown(curNotification) == true)
            {
              CurrentNotification = curNotification;
              curStart = DateTime.Now;

              if (WaitForNotificationToComplete(curNotification) == true)
              {
                MainForm.Invoke(removeIcon);
              }
              else
              {
                Logging.Add("NotificationHandler.NotificationCycle: Notification did not complete successfuly", MessageLevel.Error);
              }
            }
            else
            {
              Logging.Add("NotificationHandler.NotificationCycle: Notification wasn't shown.", MessageLevel.Error);
            }

            // Cleared and disposed whether or not the balloon completed, so a later click finds no
            // current item.
            CurrentNotification = null;
            curNotification.Dispose();
          }
          else
          {
            Logging.Add("NotificationHandler.NotificationCycle: Skipping notification, because a screensaver is active", MessageLevel.Informational);
          }
        }
      }
      catch (Exception x)
      {
        Logging.Add(x.Message, MessageLevel.Error);
      }
      finally
      {
        Logging.Add("NotificationHandler.NotificationCycle: Stopping...", MessageLevel.Informational);
        // Arms the one-shot wait again for the next AddNotification. After Stop, Started is false
        // and nothing is registered.
        RegisterWaitWithThreadPool();
        try
        {
          NotificationThreadExitEvent.Set();
        }
        catch (Exception x)
        {
          Logging.Add(x);
        }
      }
    }

    /// <summary>
    /// Sets both wait events so a cycle blocked in its wait loops can return. It then polls the
    /// exit event about every 50 ms while pumping messages with DoEvents, so that if this runs on
    /// the UI thread, a cycle blocked in MainForm.Invoke can still finish. There is no timeout; an
    /// exception is logged and reported as false.
    /// </summary>
    static bool WaitForThreadedNotificationCycleToComplete()
    {
      bool bDone = false;

      try
      {
        NotificationComplete.Set();
        NotificationShownEvent.Set();

        while (true)
        {
          if (NotificationThreadExitEvent.WaitOne(1, true))
          {
            bDone = true;
            break;
          }
          else
          {
            Thread.Sleep(50);
            Application.DoEvents();
          }
        }
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }

      return bDone;
    }

    /// <summary>
    /// Polls about every 50 ms while pumping messages. It returns true once NotificationComplete is
    /// set, and false if Stop clears Started or the item is disposed first.
    /// </summary>
    static bool WaitForNotificationToComplete(Notification notification)
    {
      bool bDone = false;

      try
      {
        while (true)
        {
          if ((Started == false) || (notification.AlreadyDisposed == true))
            break;

          if (NotificationComplete.WaitOne(1, false))
          {
            bDone = true;
            break;
          }
          else
          {
            Thread.Sleep(50);
            Application.DoEvents();
          }
        }
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }

      return bDone;
    }

    /// <summary>
    /// Same polling as WaitForNotificationToComplete, but on NotificationShownEvent. A balloon that
    /// is never reported as shown keeps the worker here until the event is set, Stop is called, or
    /// the item is disposed.
    /// </summary>
    static bool WaitForNotificationToBeShown(Notification notification)
    {
      bool bDone = false;

      try
      {
        while (true)
        {
          if ((Started == false) || (notification.AlreadyDisposed == true))
            break;

          if (NotificationShownEvent.WaitOne(1, false))
          {
            bDone = true;
            break;
          }
          else
          {
            Thread.Sleep(50);
            Application.DoEvents();
          }
        }
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }

      return bDone;
    }

    /// <summary>
    /// Passing null unregisters the wait without signalling any object when pending callbacks
    /// finish.
    /// </summary>
    static void UnregisterWaitWithThreadPool()
    {
      try
      {
        if (NotificationWaitHandle != null)
        {
          NotificationWaitHandle.Unregister(null);
        }
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }

    /// <summary>
    /// With an infinite timeout and executeOnlyOnce set to true, NotificationCycle runs at most
    /// once per registration, when the event is signalled, with timedOut false.
    /// </summary>
    static void RegisterWaitWithThreadPool()
    {
      if (Started == false)
        return;

      try
      {
        NotificationWaitHandle = ThreadPool.RegisterWaitForSingleObject(NotificationAvailableEvent, NotificationCycle, null, Timeout.Infinite, true);
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }

    /// <summary>
    /// Raised on the UI thread when the balloon appears; this releases
    /// WaitForNotificationToBeShown.
    /// </summary>
    private static void MainNotifyIcon_BalloonTipShown(object sender, EventArgs e)
    {
      if (Started == false)
        return;

      try
      {
        Logging.Add("MainNotifyIcon_BalloonTipShown", MessageLevel.Informational);
        NotificationShownEvent.Set();
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }

    /// <summary>
    /// Ends the wait for the current balloon, whether it timed out or the user closed it.
    /// </summary>
    private static void MainNotifyIcon_BalloonTipClosed(object sender, EventArgs e)
    {
      if (Started == false)
        return;

      try
      {
        Logging.Add("MainNotifyIcon_BalloonTipClosed", MessageLevel.Informational);
        NotificationComplete.Set();
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }

    /// <summary>
    /// Runs the current item's click handler, ends its wait, then asks the form to show itself and
    /// leave the tray. A click that arrives after the cycle has cleared CurrentNotification only
    /// shows the form.
    /// </summary>
    private static void MainNotifyIcon_BalloonTipClicked(object sender, EventArgs e)
    {
      if (Started == false)
        return;

      Notification curNot = CurrentNotification;

      try 
      {
        Logging.Add("MainNotifyIcon_BalloonTipClicked", MessageLevel.Informational);
        
        if (curNot != null)
          curNot.NotificationClicked();
        
        NotificationComplete.Set();
        MainForm.ShowAndRemoveSystemTray();
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }
  }
}
