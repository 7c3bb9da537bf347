using System;
using System.IO;

namespace Valdano.Utility.Helpers
{
    /// <summary>
    /// Builds one byte array from parts appended in order.
    /// </summary>
    public class ManagedByteArray : IDisposable
    {
        private MemoryStream _stream = new MemoryStream();

        public void Append(byte[] bytes)
        {
            _stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A copy of everything appended so far.
        /// </summary>
        public byte[] Bytes
        {
            get { return _stream.ToArray(); }
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
