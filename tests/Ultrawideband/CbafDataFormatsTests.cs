/*
 * Checks the byte layouts of the CBAF association records: the host information attribute list,
 * the marshalled connection-success structure at fixed offsets, and a device information list read
 * back into a structure. Each attribute is a little-endian 16-bit type, a 16-bit length and then
 * the value.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Valdano.Utility.WindowsAPI;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.SDK.Ultrawideband.WirelessUSB.Cbaf;
using Xunit;

namespace Valdano.Tests.Ultrawideband
{
    public class CbafDataFormatsTests
    {
        /// <summary>
        /// Three distinct 16-byte radio ids, so each can be told apart at its own offset.
        /// </summary>
        private static readonly WusbRadioId Chid = new WusbRadioId(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 });
        private static readonly WusbRadioId Cdid = new WusbRadioId(new byte[] { 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36 });
        private static readonly WusbRadioId Ck = new WusbRadioId(new byte[] { 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56 });

        [Fact]
        public void HostInformationIsAnAttributeListWithTheNameCutTo64Bytes()
        {
            byte[] bytes = new CBAF_HOST_INFORMATION(Chid, new string('H', 70), 0x0409).Bytes;

            BinaryReader r = new BinaryReader(new MemoryStream(bytes));
            // Type 0x0000 and type 0x0001 come first, with 2-byte values 1 and 0, followed by type
            // 0x1000 with the 16-byte CHID.
            Assert.Equal(new ushort[] { 0x0000, 2, 1, 0x0001, 2, 0, 0x1000, 16 }, new[] { r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16() });
            Assert.Equal(Chid.Bytes, r.ReadBytes(16));
            // Next come the language id attribute and the name's header, whose length is 64
            // although the name given has 70 characters.
            Assert.Equal(new ushort[] { 0x0008, 2, 0x0409, 0x000C, 64 }, new[] { r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16() });
            // ReadBytes(100) returns only what remains, so getting exactly 64 H characters also
            // proves that nothing follows the cut name.
            Assert.Equal(new string('H', 64), Encoding.UTF8.GetString(r.ReadBytes(100)));
        }

        [Fact]
        public void ConnectionDataCarriesTheContextAndBandGroupsAtTheirOffsets()
        {
            CBAF_CC_DATA_FORMAT_SUCCESS success = new CBAF_CC_DATA_FORMAT_SUCCESS(UwbBandGroups.StandardSet, Cdid, Ck, Chid);
            byte[] bytes = MarshalHelper.StructureToByteArray(success);

            // Traced: the ids fill offsets 24 to 71, the band group attribute's type and length
            // take 72 to 75, and its 2-byte value ends the structure at 78.
            Assert.Equal(78, bytes.Length);
            // The 32-bit value at offset 16 equals the full structure length.
            Assert.Equal(78u, BitConverter.ToUInt32(bytes, 16));
            Assert.Equal(0x1002, BitConverter.ToUInt16(bytes, 20));
            // Length 48 is the three 16-byte ids, which follow in CHID, CDID, CK order.
            Assert.Equal(48, BitConverter.ToUInt16(bytes, 22));
            Assert.Equal(Chid.Bytes, Slice(bytes, 24));
            Assert.Equal(Cdid.Bytes, Slice(bytes, 40));
            Assert.Equal(Ck.Bytes, Slice(bytes, 56));
            Assert.Equal(0x1004, BitConverter.ToUInt16(bytes, 72));
            Assert.Equal((ushort)UwbBandGroups.StandardSet, BitConverter.ToUInt16(bytes, 76));
            Assert.Equal(Ck.Bytes, success.ConnectionContext.CK.Bytes);
        }

        [Fact]
        public void DeviceInformationReadsTheCdidAndAsManyNameBytesAsItsLengthSays()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            w.Write((ushort)0x1001); w.Write((ushort)16); w.Write(Cdid.Bytes);
            w.Write((ushort)0x1004); w.Write((ushort)2); w.Write((ushort)UwbBandGroups.StandardSet);
            w.Write((ushort)0x0008); w.Write((ushort)2); w.Write((ushort)0x0409);
            // The name attribute claims 6 bytes but 15 follow; those 15 are what the buffer holds
            // beyond MinimumSize.
            w.Write((ushort)0x000B); w.Write((ushort)6); w.Write(Encoding.UTF8.GetBytes("Camera-and-more"));
            byte[] bytes = stream.ToArray();
            Assert.Equal(CBAF_DEVICE_INFORMATION.MinimumSize + 15, bytes.Length);

            // PtrToStructure reads a whole CBAF_DEVICE_INFORMATION, so the buffer is sized to the
            // structure, not to the bytes written.
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CBAF_DEVICE_INFORMATION)));
            try
            {
                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                CBAF_DEVICE_INFORMATION info = (CBAF_DEVICE_INFORMATION)Marshal.PtrToStructure(buffer, typeof(CBAF_DEVICE_INFORMATION));

                Assert.Equal(Cdid.Bytes, info.CDID.CID.Bytes);
                Assert.Equal(UwbBandGroups.StandardSet, info.BandGroups.BandGroups);
                Assert.Equal(0x0409, info.LangID.LangID);
                // Only the first 6 name bytes are taken, as the length field says.
                Assert.Equal("Camera", info.DeviceFriendlyName.FriendlyName);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Copies the 16 bytes at offset, the size of one radio id.
        /// </summary>
        private static byte[] Slice(byte[] bytes, int offset)
        {
            byte[] slice = new byte[16];
            Buffer.BlockCopy(bytes, offset, slice, 0, 16);
            return slice;
        }
    }
}
