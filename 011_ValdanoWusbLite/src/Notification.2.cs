/*
 * Holds the data for one tool-tip style notification (title, tip text, timeout, icon, caller tag
 * and type) plus an optional click handler, all fixed at construction and exposed read-only.
 * Dispose clears the strings, tag and handler and zeroes the timeout, so the accessors return null
 * or 0 afterwards, and AlreadyDisposed lets callers check this. NotificationClicked runs the
 * handler with this notification as sender.
 */
using System;
using System.Windows.Forms;
using Valdano.Utility.Log;

namespace Valdano.WusbLite
{
    public class Notification:IDisposable
    {
        private bool _alreadyDisposed;
        private string _title;
        private string _tip;
        private int _timeout;
        private ToolTipIcon _icon;
        private object _tag;
        private EventHandler _clickedEvent;
        private NotificationType _notType;

        public Notification( string title, string tip, int timeout, ToolTipIcon icon, object tag, NotificationType notType, EventHandler clickedEvent )
        {
            this._title = title;
            this._tip = tip;
            this._timeout = timeout;
            this._icon = icon;
            this._tag = tag;
            this._notType = notType;
            this._clickedEvent = clickedEvent;
        }

        #region Destructor & Dispose Stuff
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
        /// A second call returns at once. On the finalizer path (isDisposing false) nothing is
        /// cleared and the flag stays false, because the fields hold only managed references.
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
        #endregion

        #region Public Accessors
        public NotificationType NoteType
        { get { return _notType; } }
        public object Tag
        { get { return _tag; } }
        public string Title
        { get { return _title; } }
        public string Tip
        { get { return _tip; } }
        public int Timeout
        { get { return _timeout; } }
        public ToolTipIcon Icon
        { get { return _icon; } }
        public bool AlreadyDisposed
        { get { return _alreadyDisposed;} }
        #endregion

        /// <summary>
        /// Exceptions from the handler are logged, not rethrown. After Dispose the handler is null,
        /// so this does nothing.
        /// </summary>
        public void NotificationClicked()
        {
            try
            {
                if (_clickedEvent != null)
                    _clickedEvent( this, EventArgs.Empty);

            }
            catch( Exception ex )
            {
                Logging.Add( ex );
            }
        }
    }


}
