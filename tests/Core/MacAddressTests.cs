/*
 * Checks how a MacAddress is built from a number and from radio bytes, along with its text form,
 * size, equality, emptiness and validity.
 */
using System.Runtime.InteropServices;
using Valdano.Wireless.Core;
using Xunit;

namespace Valdano.Tests.Core
{
    public class MacAddressTests
    {
        [Fact]
        public void KeepsTheNumberTheContextCacheStoresAndTheBytesTheRadioSends()
        {
            // The low byte of the number is the first byte: 0x...2211 equals the array starting
            // 0x11, 0x22, printed in that byte order.
            var fromNumber = new MacAddress(0x0000665544332211UL);
            var fromBytes = new MacAddress(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 });

            Assert.Equal(0x0000665544332211UL, fromNumber.ToUInt64());
            Assert.True(fromNumber == fromBytes);
            Assert.Equal("11:22:33:44:55:66", fromBytes.ToString());
            Assert.Equal(6, Marshal.SizeOf(typeof(MacAddress)));
        }

        [Fact]
        public void EqualityEmptinessAndValidity()
        {
            var address = new MacAddress(0x0000665544332212UL);

            Assert.True(MacAddress.Empty == default(MacAddress));
            Assert.True(MacAddress.Empty.IsEmpty);
            Assert.False(address.IsEmpty);
            Assert.True(address != MacAddress.Empty);
            Assert.True(address.Equals(new MacAddress(address.ToUInt64())));
            Assert.Equal(address.GetHashCode(), new MacAddress(address.ToUInt64()).GetHashCode());
            Assert.False(address.IsInvalid);
            // All ones is invalid, and so is a first byte of 0x01, whose low bit IEEE 802 uses for
            // group addresses; 0x12 above is valid.
            Assert.True(new MacAddress(0xFFFFFFFFFFFFUL).IsInvalid);
            Assert.True(new MacAddress(0x0000665544332201UL).IsInvalid);

            MacAddress created = MacAddress.CreateValdano();
            Assert.False(created.IsEmpty);
            Assert.False(created.IsInvalid);
            // A created address has the low two bits of its first byte set to binary 10.
            Assert.Equal(0x02UL, created.ToUInt64() & 0x03UL);
        }
    }
}
