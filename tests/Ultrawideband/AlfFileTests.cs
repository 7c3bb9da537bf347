/*
 * Builds an ALF package in memory field by field and checks the results of AlfFile.CreateAlf. A
 * well-formed package gives back its header, ELF image and USB ids. A package whose content no
 * longer matches its trailing SHA-256 is flagged as not secure, and one that is cut short or has a
 * wrong magic gives null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Valdano.ElfToAlf;
using Xunit;

namespace Valdano.Tests.Ultrawideband
{
    public class AlfFileTests
    {
        /// <summary>
        /// ELF magic followed by five filler bytes, expected back unchanged as ElfFileData.
        /// </summary>
        private static readonly byte[] Elf = { 0x7F, (byte)'E', (byte)'L', (byte)'F', 1, 2, 3, 4, 5 };

        private static byte[] Package()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            w.Write(AlfFile.AlfMagic);
            w.Write((ushort)AlfVersion.AlfVersion2);
            // The header length covers the fixed header plus the two 4-byte VID/PID pairs written
            // below, so the ELF image starts at FixedHeaderLength + 8.
            w.Write((ushort)(AlfFile.FixedHeaderLength + 8));
            w.Write((uint)ValdanoUltrawidebandChip.Valdano5350);
            w.Write((byte)ValdanoProductCategory.DWA);
            w.Write((byte)2);
            w.Write((ushort)0);
            w.Write(0x6ul);
            w.Write(19678);
            w.Write(1353888000L);
            w.Write((uint)Elf.Length);
            w.Write((ushort)0x1234); w.Write((ushort)0x0001);
            w.Write((ushort)0x1234); w.Write((ushort)0x0002);
            w.Write(Elf);
            // The SHA-256 of every byte written before it closes the package.
            w.Write(SHA256.Create().ComputeHash(stream.ToArray()));
            return stream.ToArray();
        }

        [Fact]
        public void PackageGivesItsElfImageHeaderAndUsbIds()
        {
            AlfFile alf = AlfFile.CreateAlf(Package());

            Assert.True(alf.IsAlfFileSecure);
            Assert.Equal(Elf, alf.ElfFileData);
            Assert.Equal(ValdanoUltrawidebandChip.Valdano5350, alf.Header.ElfUwbChipset);
            Assert.Equal(ValdanoProductCategory.DWA, alf.Header.ElfProductType);
            Assert.Equal(19678, alf.Header.ElfSvnVersion);
            Assert.Equal(new DateTime(2012, 11, 26, 0, 0, 0, DateTimeKind.Utc), alf.Header.ElfCreationDate);
            Assert.True(alf.IsVidPidSupported(0x1234, 0x0002));
            Assert.False(alf.IsVidPidSupported(0x1234, 0x0003));
        }

        [Fact]
        public void ChangedPackageIsNotSecureAndACutOrForeignOneIsNone()
        {
            byte[] changed = Package();
            // Flips the fifth byte of the ELF image, so the package still parses but no longer
            // matches its hash.
            changed[AlfFile.FixedHeaderLength + 8 + 4] ^= 0xFF;
            byte[] cut = Package();
            // Dropping the last hash byte leaves the package too short, and CreateAlf returns null
            // instead of an unsecured object.
            Array.Resize(ref cut, cut.Length - 1);
            byte[] foreign = Package();
            foreign[0] = 0x7F;

            Assert.False(AlfFile.CreateAlf(changed).IsAlfFileSecure);
            Assert.Null(AlfFile.CreateAlf(cut));
            Assert.Null(AlfFile.CreateAlf(foreign));
        }
    }
}
