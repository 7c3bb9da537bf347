using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Valdano.Wireless.API.Ultrawideband
{
    /// <summary>
    /// Identifies a Wireless USB radio
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [Guid("8A1AB2A8-286F-462c-A4C8-8C73D464F608")]
    public struct WusbRadioId : IComparable
    {
        /// <summary>
        /// The size of a Wireless USB radio ID in bytes
        /// </summary>
        public static readonly int SizeOf = Marshal.SizeOf(typeof(WusbRadioId));

        /// <summary>
        /// An empty, uninitialized WusbRadioId
        /// </summary>
        public static WusbRadioId Empty = new WusbRadioId();

        /// <summary>
        /// Field order is the byte layout. val1 holds bytes 0 to 7 and val2 holds bytes 8 to 15, so
        /// SizeOf is 16 and SizeOf / 2 is the split point Bytes uses.
        /// </summary>
        private ulong val1;
        private ulong val2;

        /// <summary>
        /// Initializes WusbRadioId with a Guid value
        /// </summary>
        /// <param name="guid">The Guid to initialize the radio id from</param>
        public WusbRadioId(Guid guid)
            : this()
        {
            // Guid.ToByteArray always yields 16 bytes, so the length check in the Bytes setter
            // passes. ToString then prints the same Guid back.
            Bytes = guid.ToByteArray();
        }

        /// <summary>
        /// Initializes WusbRadioId with a byte array
        /// </summary>
        /// <param name="bytes">The byte array to initialize the radio id from</param>
        public WusbRadioId(byte[] bytes)
            : this()
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            // Only exactly SizeOf bytes are accepted. A shorter or longer array throws instead of
            // being padded or cut.
            if (bytes.Length != SizeOf)
            {
                throw new ArgumentException("bytes must be the correct length");
            }

            Bytes = bytes;
        }

        /// <summary>
        /// An empty, uninitialized WusbRadioId
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // True for default(WusbRadioId) and for Empty, whose fields are all zero.
                return (val1 == 0) && (val2 == 0);
            }
        }

        /// <summary>
        /// Checks for an invalid radio ID
        /// </summary>
        public bool IsInvalid
        {
            get
            {
                // All 16 bytes set to 0xFF is the invalid marker, distinct from Empty.
                return ((val1 == ulong.MaxValue) && (val2 == ulong.MaxValue));
            }
        }

        /// <summary>
        /// Gets or sets the radio ID bytes
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                // A fresh array is built on every read, so changing the returned bytes never
                // changes the id.
                byte[] bytes = new byte[SizeOf];

                // BitConverter uses the machine's byte order for both reading and writing, so
                // Bytes round-trips on one machine. On a little-endian machine, byte 0 is the low
                // byte of val1.
                byte[] byte1 = BitConverter.GetBytes(this.val1);
                byte[] byte2 = BitConverter.GetBytes(this.val2);

                System.Buffer.BlockCopy(byte1, 0, bytes, 0, byte1.Length);
                System.Buffer.BlockCopy(byte2, 0, bytes, SizeOf / 2, byte2.Length);

                return bytes;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value.Length != SizeOf)
                {
                    throw new ArgumentOutOfRangeException("value must be the correct length");
                }
                this.val1 = BitConverter.ToUInt64(value, 0);
                this.val2 = BitConverter.ToUInt64(value, SizeOf / 2);
            }
        }

        /// <summary>
        /// Creates a Wireless USB radio ID randomly
        /// </summary>
        /// <returns>A Wireless USB radio ID</returns>
        public static WusbRadioId Create()
        {
            byte[] chid = new byte[SizeOf];
            // Unlike GenerateChid, every one of the 16 bytes is random.
            RandomNumberGenerator.Create().GetBytes(chid);

            return new WusbRadioId(chid);
        }

        /// <summary>
        /// Creates a Wireless USB host radio ID randomly
        /// </summary>
        /// <returns>A Wireless USB host radio ID</returns>
        public static WusbRadioId GenerateChid()
        {
            byte[] chid = new byte[SizeOf];
            string name = Environment.MachineName;

            // Only bytes 12 to 15 stay random, because the steps below overwrite bytes 0 to 11.
            RandomNumberGenerator.Create().GetBytes(chid);

            // Bytes 0 and 1 are fixed, so every id from this method starts with the same two
            // bytes.
            chid[0] = 0x13;
            chid[1] = 0xC7;

      // Bytes 2 to 10 hold the first nine characters of the machine name, one byte each. The cast
      // keeps only the low 8 bits of each char, and missing characters are 0. For example, "HOST"
      // puts 'H','O','S','T' in bytes 2 to 5 and zeros in bytes 6 to 10, and a longer name is cut
      // after nine characters.
      for (int i = 0; i < 9; i++) {
    byte b = 0;
    if (!string.IsNullOrEmpty (name) && (name.Length > i)) {
      b = (byte)name [i];
    }
    chid [i + 2] = b;
  }			

            // Byte 11 is cleared after the loop. Repeated calls on one machine therefore differ
            // only in bytes 12 to 15.
            chid[11] = 0;

            return new WusbRadioId(chid);
        }

        /// <summary>
        /// Checks if a WusbRadioId contains the same value as another object
        /// </summary>
        /// <param name="obj">The object to check against</param>
        /// <returns>True if the values are equal, false otherwise</returns>
        public override bool Equals(object obj)
        {
            if (obj is WusbRadioId)
            {
                // Value equality: both halves must match.
                return (WusbRadioId)obj == this;
            }
            // Any other object, including null, goes to ValueType.Equals and yields false.
            return base.Equals(obj);
        }

        /// <summary>
        /// Gets the Hash Code for a WusbRadioId object
        /// </summary>
        /// <returns>The hash code for this object</returns>
        public override int GetHashCode()
        {
            // In the default unchecked context, only the low 32 bits of each half take part, so
            // ids that differ only in their upper halves share a hash. Equal ids always hash
            // equal. For example, val1 = 5 and val2 = 5 hash to 0.
            return ((int)this.val1 ^ (int)this.val2);
        }

        /// <summary>
        /// Check if 2 wusb radio ids are not equal
        /// </summary>
        /// <param name="x">The first wusb radio id to compare</param>
        /// <param name="y">The second wusb radio id to compare</param>
        /// <returns>True if they are not equal</returns>
        public static bool operator !=(WusbRadioId x, WusbRadioId y)
        {
            if ((x.val1 == y.val1) && (x.val2 == y.val2))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check if 2 wusb radio ids are equal
        /// </summary>
        /// <param name="x">The first wusb radio id to compare</param>
        /// <param name="y">The second wusb radio id to compare</param>
        /// <returns></returns>
        public static bool operator ==(WusbRadioId x, WusbRadioId y)
        {
            // Equality is defined through != so the two operators cannot disagree.
            return !(x != y);
        }

        /// <summary>
        /// Compares the current instance with another WusbRadioId
        /// </summary>
        /// <param name="obj">The object to compare</param>
        /// <returns>0 if the values are equal, a negative or positive value to order them otherwise</returns>
        public int CompareTo(object obj)
        {
            // Null and non-WusbRadioId arguments throw instead of returning a result.
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            if (!(obj is WusbRadioId))
            {
                throw new ArgumentException("object must be of the correct type");
            }

            WusbRadioId wri = (WusbRadioId)obj;

            int result = this.val1.CompareTo(wri.val1);
            return (result != 0) ? result : this.val2.CompareTo(wri.val2);
        }

        /// <summary>
        /// string representation of the WusbRadioId
        /// </summary>
        /// <returns>GUID string representation of the WusbRadioId</returns>
        public override string ToString()
        {
            // The "B" format wraps the Guid text in braces. Guid(byte[]) needs 16 bytes, which
            // Bytes always supplies.
            return new Guid(Bytes).ToString("B");
        }
    }

    /// <summary>
    /// Information about a Ultra Wideband Device
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct UsbCommonDescriptor
    {
        /// <summary>
        /// Length of the descriptor
        /// </summary>
        public byte bLength;
        /// <summary>
        /// The descriptor for the USB device
        /// </summary>
        public UsbDescriptorType bDescriptorType;
        /// <summary>
        /// Size of the UsbCommonDescriptor object
        /// </summary>
        public static int SizeOf = Marshal.SizeOf(typeof(UsbCommonDescriptor));
    }

    /// <summary>
    /// Information about a Ultra Wideband Device
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [Guid("9499AB4E-FB05-4ce7-93C6-1ACA64987BD8")]
    public struct UsbDeviceDescriptor
    {
        /// <summary>
        /// Common Descriptor for the USB device
        /// </summary>
        public UsbCommonDescriptor header;
        /// <summary>
        /// Device descriptor of the USB device
        /// </summary>
        public ushort bcdUSB;

        /// <summary>
        /// Interface class of the USB device
        /// </summary>
        public UsbInterfaceClass bDeviceClass;
        /// <summary>
        /// Interface subclass of the USB device
        /// </summary>
        public byte bDeviceSubClass;
        /// <summary>
        /// Interface protocol of the USB device
        /// </summary>
        public byte bDeviceProtocol;

        /// <summary>
        /// Max packet size (bulk only)
        /// </summary>
        public byte bMaxPacketSize0;
        /// <summary>
        /// Vendor identifier
        /// </summary>
        public ushort idVendor;
        /// <summary>
        /// Product identifier
        /// </summary>
        public ushort idProduct;
        /// <summary>
        /// Device release number
        /// </summary>
        public ushort bcdDevice;
        /// <summary>
        /// Index of string descriptor for manufacturer
        /// </summary>
        public byte iManufacturer;
        /// <summary>
        /// Index of string descriptor for product
        /// </summary>
        public byte iProduct;
        /// <summary>
        /// Index of string descriptor for serial number
        /// </summary>
        public byte iSerialNumber;
        /// <summary>
        /// Number of possible configurations
        /// </summary>
        public byte bNumConfigurations;

        #region Public Methods

        /// <summary>
        /// Returns a string containing the information of the device
        /// </summary>
        public override string ToString()
        {
            // Ten fields are joined with no separator, and header, bcdUSB and bDeviceClass are
            // left out. Subclass 1 with protocol 23 starts "123", just like 12 with 3, so the
            // string cannot be split back into fields.
            return string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}",
                this.bDeviceSubClass,
                this.bDeviceProtocol,
                this.bMaxPacketSize0,
                this.idVendor,
                this.idProduct,
                this.bcdDevice,
                this.iManufacturer,
                this.iProduct,
                this.iSerialNumber,
                this.bNumConfigurations);
        }

        #endregion
    }

    /// <summary>
    /// device bandwidth statistics
    /// </summary>
    [Serializable]
    public struct DEVICE_BANDWIDTH_STATISTICS
    {
        /// <summary>
        /// Bulk bytes sent
        /// </summary>
        public ulong BulkBytesSent;
        /// <summary>
        /// Bulk bytes recieved
        /// </summary>
        public ulong BulkBytesRecieved;
        /// <summary>
        /// Isoc bytes sent
        /// </summary>
        public ulong IsocBytesSent;
        /// <summary>
        /// Isoc bytes recieved
        /// </summary>
        public ulong IsocBytesRecieved;

        /// <summary>
        /// Total bytes (ex dir)
        /// </summary>
        public ulong TotalBytes
        {
            get
            {
                // Sums both directions of bulk and isochronous traffic, e.g. 100 + 200 + 0 + 50 =
                // 350. In an unchecked context the ulong sum wraps past ulong.MaxValue instead of
                // throwing.
                return this.BulkBytesRecieved + this.BulkBytesSent + this.IsocBytesRecieved + this.IsocBytesSent;
            }
        }
    }

    /// <summary>
    /// Information about a connection
    /// </summary>
    public struct WirelessUsbConnectionContext
    {
        /// <summary>
        /// CK - Connection Key, identifies a secure connection
        /// </summary>
        public WusbRadioId CK;
        /// <summary>
        /// CDID - Calling Device ID, identifies the device calling the connectio
        /// </summary>
        public WusbRadioId CDID;
        /// <summary>
        /// CHID - Calling Host ID, identifies the host being called
        /// </summary>
        public WusbRadioId CHID;

        /// <summary>
        /// Converts WirelessUsbConnectionContext to a string
        /// </summary>
        public override string ToString()
        {
            // Prints in the order CDID, CK, CHID, which differs from the field order.
            return string.Format("CDID: {0} - CK: {1} - CHID: {2}", CDID.ToString(), CK.ToString(), CHID.ToString());
        }

        /// <summary>
        /// Two contexts are equal only when all three ids match. Null or any other type is never
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is WirelessUsbConnectionContext))
            {
                return false;
            }

            var other = (WirelessUsbConnectionContext)obj;

            return other.CDID == this.CDID && other.CHID == this.CHID && other.CK == this.CK;
        }

        /// <summary>
        /// XOR of the three id hashes, so equal contexts always hash equal. Identical ids cancel
        /// out: if CDID equals CHID, the hash reduces to that of CK.
        /// </summary>
        public override int GetHashCode()
        {
            return this.CDID.GetHashCode() ^ this.CHID.GetHashCode() ^ this.CK.GetHashCode();
        }
    }
}
