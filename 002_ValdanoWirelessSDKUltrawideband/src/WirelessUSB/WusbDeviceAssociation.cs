/*
 * Holds the state of one Wireless USB device association: its connection context and CDID, PIN
 * length limits, display digits, language, friendly name, device address and association method.
 * The constructor fills in the CDID and starts a one-shot 60-second timer. If that timer fires,
 * the parent protocol server is sent an AssociationTimedOut error with this instance as the
 * source. Dispose stops the timer and clears the fields, so a later timer callback finds no parent
 * and reports nothing.
 */
namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    #region Using Directives

    using System;
    using System.Threading;

    using Valdano.Wireless.API.Ultrawideband;
    using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB;
    using Valdano.Utility.Log;

    #endregion

    internal class WusbDeviceAssociation : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// 60 * 1000 milliseconds is 60 seconds, used as the timer's due time.
        /// </summary>
        private const int WusbAssociationTimeout = 60 * 1000;
        /// <summary>
        /// Dispose resets this field to default(WirelessUsbConnectionContext), so its CDID is gone
        /// after disposal.
        /// </summary>
        public WirelessUsbConnectionContext ConnectionContext;

        private bool _alreadyDisposed;
        private WirelessUsbAdapterProtocolServer _parent;
        private UltrawidebandAssociation _association;
        private uint _usbDeviceAddress;
        private string _friendlyName;
        private string _pinCode;

        private bool _associationInProgress;
        private int _numberOfDisplayDigits;
        private Timer _timeoutTimer;
        private int _maximumPINLength;
        private int _minimumPINLength;
        private uint _languageId;
        private AssociationMethod _associationType;
        private bool _autoAssociation;

        #endregion

        #region Constructors

        /// <summary>
        /// The timer starts here, so the 60-second timeout counts from construction. Any code that
        /// sets up the association must finish within that window.
        /// </summary>
        public WusbDeviceAssociation(WirelessUsbAdapterProtocolServer parent, WusbRadioId cdid, AssociationMethod associationType)
        {
            _parent = parent;
            _associationType = associationType;
            // An empty CDID is replaced with a newly created one, so the context never keeps an
            // empty CDID.
            if (cdid.IsEmpty)
            {
                ConnectionContext.CDID = WusbRadioId.Create();
                Logging.Add(string.Format("WhciDeviceAssociation Cdid was empty - generating a new one: {0}", ConnectionContext.CDID), MessageLevel.Informational);
            }
            else
            {
                ConnectionContext.CDID = cdid;
            }
            // A period of Timeout.Infinite makes this a one-shot timer that fires at most once.
            _timeoutTimer = new Timer(new TimerCallback(TimerCallbackHandler), null, WusbAssociationTimeout, Timeout.Infinite);
        }

        #endregion

        #region Destructors

        /// <summary>
        /// Dispose(false) does nothing, because all clean-up is in the isDisposing branch.
        /// </summary>
        ~WusbDeviceAssociation()
        {
            // Do not re-create Dispose clean-up code here.
            Dispose(false);
        }

        #endregion

        #region Dispose Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _alreadyDisposed is set only when isDisposing is true, so the finalizer path never marks
        /// the object disposed. After Dispose() has run once, later calls return at once.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (_alreadyDisposed)
            {
                return;
            }

            if (isDisposing)
            {
                _alreadyDisposed = true;

                // Free any managed objects here
                if (_timeoutTimer != null)
                {
                    _timeoutTimer.Dispose();
                }

                _timeoutTimer = null;
                _association = null;
                _friendlyName = null;
                _parent = null;
                // The PIN becomes an empty string rather than null, while the friendly name
                // becomes null.
                _pinCode = string.Empty;
                _usbDeviceAddress = 0;

                ConnectionContext = default(WirelessUsbConnectionContext);
            }
        }

        #endregion

        #region Properties

        public bool AutoAssociation
        {
            get { return _autoAssociation; }
            internal set { _autoAssociation = value; }
        }

        public AssociationMethod AssociationType
        {
            get { return _associationType; }
            set { _associationType = value; }
        }

        public uint LanguageId
        {
            get { return _languageId; }
            set { _languageId = value; }
        }

        public int MaximumPINLength
        {
            get { return _maximumPINLength; }
            set { _maximumPINLength = value; }
        }

        public int MinimumPINLength
        {
            get { return _minimumPINLength; }
            set { _minimumPINLength = value; }
        }

        public int NumberOfDisplayDigits
        {
            get { return _numberOfDisplayDigits; }
            internal set { _numberOfDisplayDigits = value; }
        }

        public bool AssociationInProgress
        {
            get { return _associationInProgress; }
            internal set { _associationInProgress = value; }
        }

        public WirelessUsbAdapterProtocolServer Parent
        {
            get { return _parent; }
        }

        public string PinCode
        {
            get { return _pinCode; }
            set { _pinCode = value; }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set { _friendlyName = value; }
        }

        public uint UsbDeviceAddress
        {
            get { return _usbDeviceAddress; }
            set { _usbDeviceAddress = value; }
        }

        public UltrawidebandAssociation Association
        {
            get { return _association; }
            set { _association = value; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// This runs on a thread-pool thread. Every exception is caught and logged, because an
        /// unhandled exception on a timer thread would end the process.
        /// </summary>
        private void TimerCallbackHandler(object state)
        {
            try
            {
                Logging.Add("WusbDeviceAssociation.TimerCallbackHandler: Timed out, cancelling association...", MessageLevel.Warning);
                // _parent is null after Dispose, so a callback that fires during or after disposal
                // sends no event.
                if (_parent != null) _parent.SendAssociationErrorEvent(this, AssociationError.AssociationTimedOut);

                // The timer is already one-shot, so this Change call only makes sure it is
                // stopped. The check guards against the reference having been cleared by Dispose.
                if (_timeoutTimer != null) _timeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        #endregion
    }
}
