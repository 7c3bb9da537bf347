namespace Valdano.Wireless.SDK.Ultrawideband.Flash
{
    /// <summary>
    /// The CRC-32 of the firmware images and flash tables (reflected polynomial 0xEDB88320,
    /// initial value and final XOR 0xFFFFFFFF). A running CRC is passed back in to continue it;
    /// crc32(0, null, 0) gives the start value 0.
    /// </summary>
    internal static class CRC
    {
        private const uint Polynomial = 0xEDB88320;

        private static readonly uint[] Table = CreateTable();

        private static uint[] CreateTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? Polynomial ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        /// <summary>
        /// Continues crc over the first length bytes of buffer. A null buffer gives 0.
        /// </summary>
        public static uint crc32(uint crc, byte[] buffer, uint length)
        {
            if (buffer == null)
            {
                return 0;
            }

            crc ^= 0xFFFFFFFF;
            for (uint i = 0; i < length; i++)
            {
                crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
