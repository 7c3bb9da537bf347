/*
 * Carries one radio-server event: its type, the UltrawidebandRadioServer it concerns, and an
 * optional argument array that is null when the two-argument constructor is used. Dispose clears
 * all three; the finalizer path clears nothing.
 */
using System;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Replication;
using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Wireless.Core;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    internal class UltrawidebandRadioServerEventArgs : EventArgs, IDisposable
    {
        private UltrawidebandRadioServerEvents _eventType;
        private UltrawidebandRadioServer _radio;
        private Object[] _args;

        public UltrawidebandRadioServerEventArgs(UltrawidebandRadioServerEvents eventType, UltrawidebandRadioServer radio)
        {
            _radio = radio;
            _eventType = eventType;
        }
        public UltrawidebandRadioServerEventArgs(UltrawidebandRadioServerEvents eventType, UltrawidebandRadioServer radio, Object[] args)
        {
            _radio = radio;
            _eventType = eventType;
            _args = args;
        }
        public UltrawidebandRadioServer Radio
        {
            get
            {
                return _radio;
            }
        }
        public UltrawidebandRadioServerEvents Event
        {
            get
            {
                return _eventType;
            }
        }
        public Object[] Args
        {
            get
            {
                return _args;
            }
        }
        #region IDisposable Members

        ~UltrawidebandRadioServerEventArgs()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // After Dispose, Event reads Invalid and Radio and Args read null, so handlers can
                // tell that the args have been disposed.
                _eventType = UltrawidebandRadioServerEvents.Invalid;
                _radio = null;
                _args = null;
            }
        }

        #endregion
    }
}
