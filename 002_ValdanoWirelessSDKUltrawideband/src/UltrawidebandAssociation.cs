/*
 * Tracks one pending ultrawideband association. It gets a fresh random Guid as its id, holds the
 * completion callbacks and caller tag supplied at construction, and collects event args reported
 * for it. CompleteAssociation and CompletePinAssociation forward the outcome to those callbacks
 * and hand back the AssociationError they return. The args list is guarded by locking on the list
 * itself, and readers get a copy. Dispose clears the id, the plain completion callback, the tag
 * and the list, after which the object reports Guid.Empty, returns an empty ArgsList and ignores
 * new args.
 */
using System;
using System.Collections.Generic;

using Valdano.Utility.Log;
using System.Threading;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    #region Delegates

    /// <summary>
    /// The callback receives the association itself and the outcome, and its AssociationError
    /// becomes the result of CompleteAssociation.
    /// </summary>
    internal delegate AssociationError UltrawidebandAssociationCompleteAssociation(UltrawidebandAssociation sender, bool success);
    internal delegate AssociationError UltrawidebandAssociationCompletePinAssociation(UltrawidebandAssociation sender, string pinCode, bool success);

    #endregion

    internal class UltrawidebandAssociation : IDisposable
    {
        #region Private Fields
        private UltrawidebandAssociationCompleteAssociation _completeAssocDel;
        private UltrawidebandAssociationCompletePinAssociation _completePinAssocDel;
        private Guid _associationId;
        private AssociationMethod _associationMethod;
        private UltrawidebandProtocol _host;
        private TimeSpan _timeout;
        private object _tag;
        private bool _alreadyDisposed = false;
        /// <summary>
        /// Collected event args. The list doubles as its own lock and is set to null by Dispose,
        /// which the members that use it check for.
        /// </summary>
        private List<UltrawidebandAssociationEventArgs> _argsList = new List<UltrawidebandAssociationEventArgs>();
        #endregion

        public UltrawidebandAssociation(UltrawidebandAssociationCompleteAssociation completeAssocDel, UltrawidebandAssociationCompletePinAssociation completePinAssocDel, 
            object tag)
        {
            this._associationId = Guid.NewGuid();

            this._completeAssocDel = completeAssocDel;
            this._completePinAssocDel = completePinAssocDel;
            this._tag = tag;
        }

        /// <summary>
        /// Runs only when Dispose was not called, since Dispose suppresses finalization.
        /// </summary>
        ~UltrawidebandAssociation()
        {
            this.Dispose(false);
        }

        #region Public Methods

        #region Dispose

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose does any work. _alreadyDisposed is set inside the isDisposing
        /// branch, so a finalizer run leaves the flag unset.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            // prevent multiple dispose invokations
            if (_alreadyDisposed)
                return;

            try
            {
                if (isDisposing)
                {
                    // signiyfy that we already called dispose
                    _alreadyDisposed = true;

                    _associationId = Guid.Empty;
                    _completeAssocDel = null;
                    _tag = null;

                    if (this._argsList != null)
                    {
                        lock (_argsList)
                        {
                            _argsList.Clear();
                        }
                        this._argsList = null;
                    }
                }
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
        }

        #endregion

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while other threads add
        /// args; after Dispose it returns a new empty list.
        /// </summary>
        public List<UltrawidebandAssociationEventArgs> ArgsList
        {
            get 
            {
                List<UltrawidebandAssociationEventArgs> args = new List<UltrawidebandAssociationEventArgs>();
                try
                {
                    if (this._argsList != null)
                    {
                        lock (this._argsList)
                        {
                            args = new List<UltrawidebandAssociationEventArgs>(this._argsList);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Logging.Add(exc);
                }
                return args;
            }
        }

        internal object Tag
        {
            get { return _tag; }
        }

        public TimeSpan Timeout
        {
            get { return _timeout; }
        }

        public Guid AssociationId 
        {
            get { return this._associationId; }
        }

        /// <summary>
        /// Returns AssociationError.Unknown when the callback is missing, cleared by Dispose, or
        /// throws. A thrown exception is logged, not propagated.
        /// </summary>
        public AssociationError CompleteAssociation(bool success)
        {
            AssociationError result = AssociationError.Unknown; 
            try
            {
                if (this._completeAssocDel != null) result = this._completeAssocDel(this, success);
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
            return result;
        }

        /// <summary>
        /// Follows the same pattern for the PIN path, passing pinCode through unchanged.
        /// </summary>
        public AssociationError CompletePinAssociation(string pinCode, bool success)
        {
            AssociationError result = AssociationError.Unknown;
            try
            {
                if (this._completePinAssocDel != null) result = this._completePinAssocDel(this, pinCode, success);
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
            return result;
        }

        /// <summary>
        /// Adds args at most once, using Contains, so reporting the same object twice keeps one
        /// entry; does nothing after Dispose.
        /// </summary>
        public void AddAssociationEventArgs(UltrawidebandAssociationEventArgs args)
        {
            try
            {
                if (this._argsList != null)
                {
                    lock (this._argsList)
                    {
                        if (!this._argsList.Contains(args))
                        {
                            this._argsList.Add(args);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logging.Add(exc);
            }
        }

        #endregion
    }
}
