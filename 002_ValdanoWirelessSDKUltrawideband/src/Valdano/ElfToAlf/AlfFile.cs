using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Valdano.ElfToAlf
{
    /// <summary>
    /// What an ALF package says about the ELF image it carries.
    /// </summary>
    public class AlfHeader
    {
        public AlfVersion Version { get; internal set; }
        public ValdanoUltrawidebandChip ElfUwbChipset { get; internal set; }
        public ValdanoProductCategory ElfProductType { get; internal set; }
        public ValdanoProductModel ElfProductsSupported { get; internal set; }
        public int ElfSvnVersion { get; internal set; }
        public DateTime ElfCreationDate { get; internal set; }
    }

    /// <summary>
    /// An ALF package: an ELF firmware image wrapped with the header that says which chips,
    /// products and USB ids it is for, and a SHA-256 hash over all of it.
    /// Layout, little-endian: magic "ALF\0" (4), version (2), header length (2), chipset (4),
    /// product category (1), number of VID/PID pairs (1), reserved (2), supported products (8),
    /// SVN revision (4), creation time in seconds since 1970 UTC (8), ELF length (4), the VID/PID
    /// pairs (2 + 2 each), the ELF image from the header length on, and the 32-byte hash of
    /// everything before it.
    /// </summary>
    public class AlfFile : IDisposable
    {
        public const uint AlfMagic = 0x00464C41;
        public const int FixedHeaderLength = 40;
        public const int HashLength = 32;

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private AlfHeader _header;
        private List<KeyValuePair<ushort, ushort>> _vidPids;
        private byte[] _elfFileData;
        private bool _isAlfFileSecure;

        private AlfFile()
        {
        }

        /// <summary>
        /// Reads a package. Returns null when the data is not an ALF package or is cut short; a
        /// package whose hash does not match is returned with IsAlfFileSecure false.
        /// </summary>
        public static AlfFile CreateAlf(byte[] data)
        {
            if (data == null || data.Length < FixedHeaderLength + HashLength)
            {
                return null;
            }

            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                if (reader.ReadUInt32() != AlfMagic)
                {
                    return null;
                }

                AlfFile alf = new AlfFile();
                alf._header = new AlfHeader();
                alf._header.Version = (AlfVersion)reader.ReadUInt16();
                int headerLength = reader.ReadUInt16();
                alf._header.ElfUwbChipset = (ValdanoUltrawidebandChip)reader.ReadUInt32();
                alf._header.ElfProductType = (ValdanoProductCategory)reader.ReadByte();
                int vidPidCount = reader.ReadByte();
                reader.ReadUInt16();
                alf._header.ElfProductsSupported = (ValdanoProductModel)reader.ReadUInt64();
                alf._header.ElfSvnVersion = reader.ReadInt32();
                alf._header.ElfCreationDate = Epoch.AddSeconds(reader.ReadInt64());
                long elfLength = reader.ReadUInt32();

                if (headerLength < FixedHeaderLength + 4 * vidPidCount || (long)headerLength + elfLength + HashLength != data.Length)
                {
                    return null;
                }

                alf._vidPids = new List<KeyValuePair<ushort, ushort>>();
                for (int i = 0; i < vidPidCount; i++)
                {
                    ushort vid = reader.ReadUInt16();
                    ushort pid = reader.ReadUInt16();
                    alf._vidPids.Add(new KeyValuePair<ushort, ushort>(vid, pid));
                }

                alf._elfFileData = new byte[elfLength];
                Buffer.BlockCopy(data, headerLength, alf._elfFileData, 0, alf._elfFileData.Length);

                int hashOffset = data.Length - HashLength;
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(data, 0, hashOffset);
                    alf._isAlfFileSecure = true;
                    for (int i = 0; i < HashLength; i++)
                    {
                        if (hash[i] != data[hashOffset + i])
                        {
                            alf._isAlfFileSecure = false;
                            break;
                        }
                    }
                }
                return alf;
            }
        }

        public AlfHeader Header
        {
            get { return _header; }
        }

        /// <summary>
        /// The ELF image the package carries.
        /// </summary>
        public byte[] ElfFileData
        {
            get { return _elfFileData; }
        }

        /// <summary>
        /// True when the hash at the end of the package matches its contents.
        /// </summary>
        public bool IsAlfFileSecure
        {
            get { return _isAlfFileSecure; }
        }

        public bool IsVidPidSupported(ushort vid, ushort pid)
        {
            if (_vidPids != null)
            {
                foreach (KeyValuePair<ushort, ushort> vidPid in _vidPids)
                {
                    if (vidPid.Key == vid && vidPid.Value == pid)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void Dispose()
        {
            _elfFileData = null;
            _vidPids = null;
        }
    }
}
