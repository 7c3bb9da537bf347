/*
 * Holds one balloon notification's title, text, timeout, icon, caller tag and click handler as
 * read-only values for the queue that shows them, and passes a click on to the stored handler.
 * Disposing clears these values and sets AlreadyDisposed, which the waiting loops check so they
 * can stop early.
 */
using System;
using System.Windows.Forms;
using Valdano.Utility.Log;

namespace Valdano.WusbLite
{
  public class Notification : IDisposable
  {
    bool _alreadyDisposed = false;

    string _title;
    string _tip;
    int _timeout;
    ToolTipIcon _icon;
    object _tag;
    EventHandler _clickedEvent;

    public Notification(string title, string tip, int timeout, ToolTipIcon icon, object tag, EventHandler clickedEvent)
    {
      _title = title;
      _tip = tip;
      _timeout = timeout;
      _icon = icon;
      _tag = tag;
      _clickedEvent = clickedEvent;
    }

    ~Notification()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only an explicit Dispose marks the object disposed and clears its fields. The finalizer path
    /// does nothing beyond the already-disposed check, because every field is a managed value.
    /// </summary>
    protected virtual void Dispose(bool isDisposing)
    {
      if (_alreadyDisposed)
        return;

      if (isDisposing)
      {
        _alreadyDisposed = true;
        _timeout = 0;
        _tip = null;
        _title = null; 
        _tag = null;
        _clickedEvent = null;
      }
    }

    #region Properties
    public object Tag
    {
      get 
      {
        return _tag;
      }
    }

    public string Title
    {
      get
      {
        return _title;
      }
    }

    public string Tip
    {
      get
      {
        return _tip;
      }
    }

    public int Timeout
    {
      get
      {
        return _timeout;
      }
    }

    public ToolTipIcon Icon
    {
      get
      {
        return _icon;
      }
    }

    public bool AlreadyDisposed
    {
      get
      {
        return _alreadyDisposed;
      }
    }
    #endregion Properties

    /// <summary>
    /// An exception thrown by the handler is logged here, so a failing callback does not reach the
    /// code that raised the click.
    /// </summary>
    public void NotificationClicked()
    {
      try
      {
        if (_clickedEvent != null)
          _clickedEvent(this, EventArgs.Empty);
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }
  }
}
