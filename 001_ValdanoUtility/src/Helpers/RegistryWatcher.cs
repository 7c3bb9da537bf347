/*
 * Watches registry keys for changes and calls a delegate each time one changes. Each registration
 * opens its key with notify rights, asks Windows to signal its AutoResetEvent on the next name or
 * value change, and waits for that event on the thread pool. The wait callback raises the delegate
 * and then arms the notification again, because the thread-pool wait is registered to run once.
 * Arming always runs through the shared Invoker, so Invoker must be set before any registration.
 * Registrations live in a static list, and unregistering disposes the one removed, which stops its
 * wait and closes its key.
 */
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32;

namespace Valdano.Utility.Helpers
{
    public static class RegistryWatcher
    {
        /// <summary>
        /// Created on the first registration and set back to null when the last one is removed;
        /// adds and removals take a lock on the list itself.
        /// </summary>
        private static List<RegistryWatcherRegistration> WatcherList;

        /// <summary>
        /// The predefined root keys a watch can start from (the keyLocation of
        /// RegisterForRegistryUpdates).
        /// </summary>
        public enum RootKey : uint
        {
            /// <summary>
            /// Passed as the keyLocation uint; the registration constructor turns it into the root
            /// key handle given to RegOpenKeyEx.
            /// </summary>
            HKLM = 0x80000002,
        }

        #region Data Members
        private static ISynchronizeInvoke InvokeObj;
        #endregion
        #region Public Interface
        /// <summary>
        /// Every arming of a notification is executed through this object's Invoke, which blocks
        /// the caller until it has run; while it is null, RegisterForRegistryUpdates throws and
        /// RegisterForUpdates does nothing.
        /// </summary>
        public static ISynchronizeInvoke Invoker
        {
            get { return InvokeObj; }
            set { InvokeObj = value; }
        }

        /// <summary>
        /// Compares case-insensitively against every value name of the key; any error while reading
        /// the names, including a null key, is swallowed and gives false.
        /// </summary>
        public static bool DoesValueNameExist(RegistryKey rk, string valueName)
        {
            bool bExists = false;
            string[] valueNames = null;
            try
            {
                valueNames = rk.GetValueNames();
                foreach (string rkValueName in valueNames)
                {
                    if (string.Equals(rkValueName, valueName, StringComparison.OrdinalIgnoreCase))
                    {
                        bExists = true;
                        break;
                    }
                }
            }
            catch (Exception) { }
            return bExists;
        }

        /// <summary>
        /// Returns defaultValue when the value is missing, when reading fails, or when the stored
        /// value's runtime type differs from defaultValue's; for example, a string stored where an
        /// int default of 0 was passed yields 0.
        /// </summary>
        public static object TryGetValue(RegistryKey rk, string valueName, object defaultValue)
        {
            object result = defaultValue;
            try
            {
                result = rk.GetValue(valueName, defaultValue);
                if ((result != null) && (result.GetType() != defaultValue.GetType()))
                    result = defaultValue;
            }
            catch (Exception) { }
            return result;
        }



        /// <summary>
        /// Set Invoker to 'this' on window 
        /// </summary>
        public static bool RegisterForRegistryUpdates(uint keyLocation, string registryPath, bool watchSubKey, RegistryWatcherUpdateDelegate del)
        {
            //validate parameters
            if (InvokeObj == null)
                throw new Exception("InvokeObj must first be set");

            #region create registration
            // The constructor opens the key right away; if that fails only a warning is logged,
            // the registration is still stored, and it never fires because arming skips an invalid
            // handle.
            RegistryWatcherRegistration reg = null;

            //create registration container
            reg = new RegistryWatcherRegistration(del, keyLocation, registryPath, watchSubKey);
            if (WatcherList == null)
                WatcherList = new List<RegistryWatcherRegistration>();

            lock (WatcherList)
            { WatcherList.Add(reg); }

            //initialize watcher
            reg.RegisterForUpdates();
            #endregion

            // Returns true whenever no exception is thrown, even if the key could not be opened.
            return true;
        }

        /// <summary>
        /// Removes only the first registration whose path matches case-insensitively and disposes
        /// it; the result is false in every case.
        /// </summary>
        public static bool UnregisterForUpdates(string registryPath)
        {
            if (WatcherList != null)
            {
                lock (WatcherList)
                {
                    foreach (RegistryWatcherRegistration reg in WatcherList)
                    {
                        if (string.Equals(reg.RegistryPath, registryPath, StringComparison.OrdinalIgnoreCase))
                        {
                            // The break right after Remove ends the enumeration so it does not
                            // continue over the changed list.
                            WatcherList.Remove(reg);
                            reg.Dispose();
                            break;
                        }
                    }
                    // Dropping the empty list lets the next registration create a fresh one.
                    if (WatcherList.Count == 0)
                    {
                        WatcherList = null;
                    }
                }
            }
            return false;
        }
        #endregion

        #region Registration Class
        /// <summary>
        /// Owns one watched key: the opened key handle, the event Windows signals, and the
        /// thread-pool wait on that event.
        /// </summary>
        private class RegistryWatcherRegistration : IDisposable
        {
            private bool _alreadyDisposed = false;
            private bool _watchSubKey;
            private AutoResetEvent _hEvent;

            private RegistryWatcherUpdateDelegate _del;
            private string _regPath;
            private RegisteredWaitHandle _waitHandle;

            private IntPtr _hKey = IntPtr.Zero;
            private UInt32 _keyLocation = 0;

            public RegistryWatcherRegistration(RegistryWatcherUpdateDelegate del, UInt32 keyLocation, string regPath, bool watchSubKey)
            {
                _del = del;
                _regPath = regPath;
                _watchSubKey = watchSubKey;
                _keyLocation = keyLocation;

                _hEvent = new AutoResetEvent(false);

                // The uint is reinterpreted bit for bit as int, so a root value above int.MaxValue
                // such as HKLM converts without an overflow check; the key is opened only for
                // change notification.
                if ((UInt32)Advapi32.RegOpenKeyEx(new IntPtr(unchecked((int)_keyLocation)), _regPath, 0, RegistryRights.KEY_NOTIFY, out _hKey) != 0)
                    Logging.Add("RegistryWatcherRegistration: Failed to open registry key", MessageLevel.Warning);
            }

            private RegistryWatcherRegistration() { }

            ~RegistryWatcherRegistration()
            {
                Dispose(false);
            }
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only the explicit Dispose path does work; the finalizer path returns without
            /// touching the handle or the wait. Setting the flag first makes a callback already
            /// queued on the thread pool return early.
            /// </summary>
            protected virtual void Dispose(bool isDisposing)
            {
                if (_alreadyDisposed)
                    return;

                if (isDisposing)
                {
                    _alreadyDisposed = true;

                    Unregister();

                    if (_hEvent != null)
                        _hEvent.Close();

                    _hEvent = null;
                    _regPath = null;
                    _del = null;
                }
            }

            public AutoResetEvent HEvent
            {
                get { return _hEvent; }
            }

            public string RegistryPath
            {
                get { return _regPath; }
            }

            /// <summary>
            /// Runs on a thread-pool thread once the event is signalled; timedOut is never true
            /// because the wait has no timeout.
            /// </summary>
            private void RegistryWaitCallbackHandler(object state, bool timedOut)
            {
                if (_alreadyDisposed)
                    return;
                Logging.Add("RegistryWatcherRegistration.RegistryWaitCallbackHandler", MessageLevel.Trace);

                //Raise event
                InvokeRegistryUpdateEvent();
                // Re-arming after the delegate returns is what keeps the watch going past the
                // first change.
                RegisterForUpdates();
            }

            private void InvokeRegistryUpdateEvent()
            {
                // Exceptions from the delegate are logged here so the callback still reaches the
                // re-arm step.
                try
                {
                    if (_del != null)
                        _del(new RegistryWatcherEventArgs());
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
            }

            /// <summary>
            /// Builds the arming step as a delegate and runs it synchronously on the Invoker's
            /// thread; with no Invoker nothing is armed.
            /// </summary>
            public void RegisterForUpdates()
            {
                AnonymousDelegate registerDelegate = new AnonymousDelegate(delegate
                {
                    try
                    {
                        if (Kernel32.IsHandleValid(_hKey))
                        {
                            // Asks for the event to be signalled when subkeys are added or removed
                            // or value data is set under the key, including deeper subkeys when
                            // _watchSubKey is true; the last argument makes the call return at
                            // once instead of blocking.
                            UInt32 result = (UInt32)Advapi32.RegNotifyChangeKeyValue(_hKey,
                                _watchSubKey, RegistryNotifyType.REG_NOTIFY_CHANGE_NAME | RegistryNotifyType.REG_NOTIFY_CHANGE_LAST_SET, _hEvent.SafeWaitHandle.DangerousGetHandle(), true);
                            if (result == 0)
                            {
                                // Any earlier thread-pool wait is dropped before a new one is
                                // registered, so each registration holds at most one wait.
                                if (_waitHandle != null)
                                    _waitHandle.Unregister(null);
                                // Timeout -1 waits forever and executeOnlyOnce true ends the wait
                                // after one signal, which is why the callback arms again.
                                _waitHandle = ThreadPool.RegisterWaitForSingleObject(_hEvent, RegistryWaitCallbackHandler, this, -1, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(ex);
                    }
                });
                if (Invoker != null)
                    Invoker.Invoke(registerDelegate, null);
            }

            /// <summary>
            /// Stops the thread-pool wait first, then closes the key; both fields are cleared so a
            /// second call does nothing.
            /// </summary>
            public void Unregister()
            {
                if (_waitHandle != null)
                {
                    _waitHandle.Unregister(null);
                    _waitHandle = null;
                }
                if (Kernel32.IsHandleValid(_hKey))
                {
                    Advapi32.RegCloseKey(_hKey);
                    _hKey = IntPtr.Zero;
                }
            }
        }
        #endregion

        private delegate void AnonymousDelegate();
    }

    /// <summary>
    /// Carries no data; a handler has to read the key again to see what changed.
    /// </summary>
    public class RegistryWatcherEventArgs : EventArgs
    {
        public RegistryWatcherEventArgs() { }
    }
}
