/*
 * Holds one process-wide adapter manager and answers two queries against it: which adapters have a
 * given availability, and how many adapter protocols are enabled. The manager starts null and can
 * be set only from within this assembly; until then the queries return an empty array or zero.
 * Each query walks the manager's SafeList and logs any exception.
 */
namespace Valdano.Wireless.API.Ultrawideband
{
    using System;
    using System.Collections.Generic;

    using Valdano.Utility.Log;
    using Valdano.Wireless.Core;

    /// <summary>
    /// Contains main class for interfacing with the Ultra-Wideband adapters on the client
    /// machine.
    /// </summary>
    public static class UltrawidebandAPI
    {
        /// <summary>
        /// Shared by both queries; null means no manager has been assigned yet.
        /// </summary>
        private static UltrawidebandAdapterManager _manager = null;

        #region Accessors
        public static UltrawidebandAdapterManager Manager
        {
            get { return _manager; }
            internal set { _manager = value; }
        }

        /// <summary>
        /// Matches availability by exact equality and returns a new array on each call, empty
        /// rather than null when nothing matches.
        /// </summary>
        public static Adapter[] GetAdapters(AdapterAvailability adapterAvailability)
        {
            List<Adapter> ret = new List<Adapter>();

            if (_manager == null)
                return ret.ToArray();

            try
            {
                foreach (Adapter adapter in _manager.Adapters.SafeList)
                {
                    if (adapter.Availability == adapterAvailability)
                        ret.Add(adapter);
                }
            }
            catch (Exception e)
            {
                // Adapters matched before the failure are still returned.
                Logging.Add(e);
            }

            return ret.ToArray();
        }

        public static int PresentAdapterProtocolsCount
        {
            get
            {
                int iRet = 0;

                if (_manager == null)
                    return iRet;

                try
                {
                    // Only protocols whose InitializationState is Enabled are counted. Exceptions
                    // are logged, and the partial count is returned.
                    foreach (AdapterProtocol protocol in _manager.AdapterProtocols.SafeList)
                    {
                        if (protocol.InitializationState == AdapterProtocolInitializationState.Enabled)
                        {
                            iRet += 1;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.Add(e);
                }
                return iRet;
            }
        }
        #endregion
    }
}
