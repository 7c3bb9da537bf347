using System;
using System.Linq;
using System.IO;
using System.Threading;

using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Utility.Log;
using Valdano.Replication;


namespace Valdano.Wireless.SDK.Ultrawideband.WirelessUSB
{
    /// <summary>
    /// Represents the drive info associated with a USB device.  This descends from the original
    /// drive info class that was used to facilitate the binary driver operations.  Though the idea
    /// is to try to separate the replicated object from the fixed replication functionality.
    /// This is only the server side existance of the object
    /// </summary>
    [ReplicationServerItem]
    internal sealed class UsbDriveInfoServer : UsbDriveInfo
    {
        private string _diName;
        private Timer _timer;

        #region Constructors & Destructors
        /// <summary>
        /// Parameterless constructor for creation through replication; the parent is set elsewhere.
        /// </summary>
        internal UsbDriveInfoServer()
            : base()
        { }

        internal UsbDriveInfoServer(UsbDeviceServer parent)
            : base()
        {
            Parent = parent;
        }
        #endregion

        /// <summary>
        /// try to update anyway, even on the server side
        /// </summary>
        /// <returns></returns>
        public override bool UpdateDriveInfo()
        {
            try
            {
                // The timer is created idle and then set for a single run after 100 ms; repeated
                // calls only postpone it.
                if (_timer == null) { _timer = new Timer(new TimerCallback(CheckOnDrives), this, Timeout.Infinite, Timeout.Infinite); }
                _timer.Change(100, Timeout.Infinite);
            }
            catch (Exception me) { Logging.Add(me); }
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _diName = null;
                if (_timer != null) { _timer.Dispose(); }
                _timer = null;
            }
            base.Dispose(disposing);
        }

        private void CheckOnDrives(object state)
        {
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo di in drives)
                {
                    try
                    {
                        // Only the drive previously recorded by InitializeDriveInfo is refreshed;
                        // before that no name matches.
                        if (di.Name == _diName)
                        {
                            InitializeDriveInfo(di);
                            break;
                        }
                    }
                    catch (Exception e) { Logging.Add(e); }
                }
                // The timer is released after each check, so the next UpdateDriveInfo creates a
                // new one.
                if (_timer != null) { _timer.Dispose(); }
                _timer = null;
            }
            catch (Exception e) { Logging.Add(e); }
        }

        internal void InitializeDriveInfo(DriveInfo di)
        {
            try
            {
                // IsReady is read once, so the label and the presence flag agree; the label is
                // only read when the drive is ready.
                bool isReady = di.IsReady;
               _diName = di.Name;
                if (isReady)
                {
                    VolumeLabel = di.VolumeLabel;
                }
                // The trailing backslash is trimmed, so a root name ending in a backslash is
                // stored without it.
                DriveString = di.Name.TrimEnd('\\');
                IsDiskPresent = isReady;
                IsInitialized = true;
            }
            catch (Exception e) { Logging.Add(e); }
        }
        
    }
}
