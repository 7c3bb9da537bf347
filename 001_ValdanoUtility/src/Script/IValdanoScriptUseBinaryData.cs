namespace Valdano.Utility.Script
{
    public interface IValdanoScriptUseBinaryData
    {
        /// <summary>
        /// Feeds raw bytes to the implementer; UseBinaryDataString then reports them as text.
        /// </summary>
        void UseBinaryData(byte[] data);
        /// <summary>
        /// Returns a string representation of the binary data received from a UseBinaryData call
        /// </summary>
        string UseBinaryDataString { get; }
    }
}
