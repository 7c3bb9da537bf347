/*
 * Checks that CRC.crc32 hashes only the first length bytes and carries on from the value it is
 * given.
 */
using System.Text;
using Valdano.Wireless.SDK.Ultrawideband.Flash;
using Xunit;

namespace Valdano.Tests.Ultrawideband
{
    public class CrcTests
    {
        [Fact]
        public void CrcOfTheFirstLengthBytesContinuesFromTheStartValue()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789tail");

            uint crc = CRC.crc32(0, null, 0);
            crc = CRC.crc32(crc, data, 9);

            // This is the standard CRC-32 check value for the nine ASCII digits.
            Assert.Equal(0xCBF43926u, crc);
            Assert.Equal(crc, CRC.crc32(CRC.crc32(0, data, 4), new byte[] { (byte)'5', (byte)'6', (byte)'7', (byte)'8', (byte)'9' }, 5));
        }
    }
}
