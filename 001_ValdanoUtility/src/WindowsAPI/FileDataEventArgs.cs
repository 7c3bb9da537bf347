using System;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// The bytes of one read from a file or pipe.
    /// </summary>
    public class FileDataEventArgs : EventArgs
    {
        private byte[] _data;

        public FileDataEventArgs(byte[] data)
        {
            _data = data;
        }

        public byte[] Data
        {
            get { return _data; }
        }
    }
}
