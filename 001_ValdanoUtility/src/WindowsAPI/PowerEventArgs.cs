using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// A power event the service received (HardwareWatcher.OnPowerEvent).
    /// </summary>
    public class PowerEventArgs : EventArgs
    {
        private readonly PowerEvents _powerEvent;

        public PowerEventArgs(PowerEvents powerEvent)
        {
            _powerEvent = powerEvent;
        }

        public PowerEvents PowerEvent
        {
            get { return _powerEvent; }
        }
    }
}
