using System;
using System.Windows.Forms;
using System.Threading;

using Valdano.Wireless.API;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.WusbLite
{
  /// <summary>
  /// Owns the main form, and through the message filter reacts to the registered maximize, close
  /// and open-tab messages that a second launch broadcasts, and to WM_QUERYENDSESSION.
  /// </summary>
  class MainFormContext : ApplicationContext, IMessageFilter
  {
    const int WM_QUERYENDSESSION = 0x0011;

    bool _forceStarted = false;
    bool _started = false;
    bool _killRequest = false;
    AccurateTimer _lastMessage = new AccurateTimer();
    ManualResetEvent _waitInteruptEvent = new ManualResetEvent(false);

    public MainFormContext(bool isMinimized, bool openTab, int tabPage)
    {
      // If we're supposted to start minimized, display a small amount of UI while we wait for the service to start
      if (isMinimized)
      {
        // Create and show a small form, making sure it's invisible when its hidden
        Form form = new Form();
        // Showing and then hiding a zero-size, minimized form with no taskbar button gives this
        // thread a window during the service wait, and the user never sees it.
        form.ShowInTaskbar = false;
        form.Size = new System.Drawing.Size(0, 0);
        form.Visible = false;
        form.WindowState = FormWindowState.Minimized;
        form.Show();
        form.Hide();

        // We now have to handle the Close/Maximize windows messages 
        Application.AddMessageFilter(this);

        // Actually wait for the service to start, but don't stall forever waiting
        try
        {
          // A maximize or close message sets _waitInteruptEvent, which ends this wait early.
          // Exceptions are ignored so that startup continues either way.
          WiCenterService.WaitForServiceStarted(120, _waitInteruptEvent);
        }
        catch (Exception)
        {
        }

        // Done with the windows messages.. we can safely remove our fudge form now
        Application.RemoveMessageFilter(this);
        form.Dispose();
        form = null;
      }

      // If we've been started, createthe main form
      // if required, open the specified tab
      if (_killRequest == false)
      {
        // This is skipped when a close arrived during the wait. Started then stays false, and Main
        // never calls Application.Run.
        MainForm = new MainForm();

        // A maximize received during the wait sets _forceStarted, so the form opens normally
        // instead of minimized.
        if (isMinimized && (_forceStarted == false))
        {
          MainForm.Visible = false;
          MainForm.WindowState = FormWindowState.Minimized;
        }

        if (openTab)
        {
          (MainForm as MainForm).ShowTabPage(tabPage, false);
        }

        // Because of our default implementation we're not going to receive OnMainFormClosed' events
        // all the time.. so we still need to filter the messages instead of hooking this event
        Application.AddMessageFilter(this);

        _started = true;
      }
    }

    public bool Started
    {
      get
      {
        return _started;
      }
    }

    public MainForm ApplicationForm
    {
      get
      {
        return MainForm as MainForm;
      }
    }

    /// <summary>
    /// Removing the filter here stops a closed form from receiving ShowAndRemoveSystemTray or
    /// ShutdownApplication calls.
    /// </summary>
    protected override void OnMainFormClosed(object sender, EventArgs e)
    {
      Application.RemoveMessageFilter(this);
      base.OnMainFormClosed(sender, e);
    }

    public bool PreFilterMessage(ref Message m)
    {
      // A broadcast can arrive more than once. A repeat within 1000 ms of the last handled one is
      // swallowed without any action.
      if (m.Msg == Program.MaximizeId)
      {
        //AG-1363: We just had multiple copies of WM running.  Needed to stop the launch progress. (could not repro)
        		//A bit of an historical dig, but the messages for this would occur once and only once. 
        		//The CheckPrevious brodads the messages, and since we didn't stay open I dinna think the OS was smart enough to 
        		//filter repeats of the same message in any way shape or form. I added a time check, to just wait for a second 
        		//to come through.  It should never come through in such a short time.
        if (_lastMessage.HasTimerElapsed(1000) == true){
          _lastMessage.StartTimer();
          Logging.Add(String.Format("WusbManager has recieved the message {0} - Maximizing.", m.Msg), MessageLevel.Informational);
          if (_started == true)
          {
            ApplicationForm.ShowAndRemoveSystemTray();
            ApplicationForm.Update();
          }
          else
          {
            // kill the waiting while starting
            _forceStarted = true;
            _waitInteruptEvent.Set();
          }
        }
        
        return true;
      }
      else if ((m.Msg == WM_QUERYENDSESSION) || (m.Msg == Program.CloseId))
      {
        Logging.Add(String.Format("WusbManager has recieved the message {0} - Shutting down.", m.Msg), MessageLevel.Informational);

        // Before startup finishes there is no form to shut down, so _killRequest makes the
        // constructor skip creating one.
        if (_started == true)
        {
          ApplicationForm.ShutdownApplication();
        }
        else
        {
          // kill the waiting while starting, which will force an application exit
          _killRequest = true;
          _waitInteruptEvent.Set();
        }
        return true;
      }
      else if (m.Msg == Program.OpenTabMsgId)
      {
        // This message is not consumed, and it is ignored until startup has finished.
        Logging.Add(String.Format("WusbManager has recieved the message {0} - Opening the Tab '{1}'.", m.Msg, m.WParam), MessageLevel.Informational);

        if (_started == true)
        {
          // WParam carries the tab number. Main only sends values from 1 to 4.
          ApplicationForm.ShowTabPage(m.WParam.ToInt32(), true);
        }
      }

      return false;
    }
  }
}
