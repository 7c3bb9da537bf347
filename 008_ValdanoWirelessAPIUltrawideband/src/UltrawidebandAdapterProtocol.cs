/*
 * Provides an abstract base for ultrawideband adapter protocols with two persisted replicated
 * settings. One turns automatic PHY rate selection on or off, and the other holds a manually
 * chosen PHY rate.
 */
using Valdano.Wireless.Core;
using System.ComponentModel;
using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband
{
    public abstract class UltrawidebandAdapterProtocol : AdapterProtocol
    {
        /// <summary>
        /// ChannelChangeAllowed has no explicit value, so it takes 2, the next value after
        /// ManualPhyRate = 1; no property in this class uses it.
        /// </summary>
        [ReplicationIdentifier("6340eefa-75c1-4f29-a072-b445aafc01af")]
        public enum UltrawidebandAdapterProtocolProperties
        {
            AutomaticPhyRateSelection = 0,
            ManualPhyRate = 1,
            ChannelChangeAllowed
        }

        /// <summary>
        /// Being protected, this constructor can only be called by subclasses, which supply the
        /// concrete protocol.
        /// </summary>
        protected UltrawidebandAdapterProtocol()
            : base()
        {
        }

        /// <summary>
        /// IsPersistant marks this setting for persistence, and its declared default is true, so
        /// automatic selection starts on.
        /// </summary>
        [ReplicationProperty(UltrawidebandAdapterProtocolProperties.AutomaticPhyRateSelection, IsPersistant = true)]
        [DefaultValue(true)]
        public virtual bool AutomaticPhyRateSelection
        {
            get { return GetProperty<bool>(UltrawidebandAdapterProtocolProperties.AutomaticPhyRateSelection); }
            protected internal set { SetProperty<bool>(UltrawidebandAdapterProtocolProperties.AutomaticPhyRateSelection, value); }
        }

        /// <summary>
        /// Manual phy selection value.
        ///</summary>
        [ReplicationProperty(UltrawidebandAdapterProtocolProperties.ManualPhyRate, IsPersistant = true)]
        [DefaultValue(PhyDataRates.FOUREIGHTY_MEGA_BITS_VALUE)]
        public virtual PhyDataRates ManualPhyRate
        {
            // The declared default for this rate is FOUREIGHTY_MEGA_BITS_VALUE.
            get { return GetProperty<PhyDataRates>(UltrawidebandAdapterProtocolProperties.ManualPhyRate); }
            protected internal set { SetProperty<PhyDataRates>(UltrawidebandAdapterProtocolProperties.ManualPhyRate, value); }
        }
    }
}
