using System;
using Valdano.Wireless.API.Ultrawideband.Classes;

namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// This attribute is used to associate an Valdano Wireless Framework Code Listener event 
    /// with the PHY layer feature that categorizes the event (Large Payload, Fly by Wire, 
    /// Discovery, etc) 
    /// </summary>
    public class UwbPhyChannelLinkAttribute : Attribute
    {
        /// <summary>
        /// This is set only in the constructor, so the attribute's band group never changes after
        /// construction.
        /// </summary>
        private UwbBandGroups _bandGroup;

        //Construct a link based on a band group
        public UwbPhyChannelLinkAttribute(UwbBandGroups bandGroup)
        {
            // The value is stored as given, with no validation of the band group.
            _bandGroup = bandGroup;
        }

        /// <summary>
        /// This is read-only, so the band group can only come from the constructor argument.
        /// </summary>
        public UwbBandGroups BandGroup
        {
            get { return _bandGroup; }
        }
    }
}
