using System;
using System.Runtime.InteropServices;

namespace Valdano.Wireless.Core
{
	/// <summary>
	/// A 48-bit (EUI-48) device address, laid out as its six bytes in wire order so it can sit
	/// inside driver structures. As a number, the first byte is the least significant.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MacAddress
	{
		private byte _b0;
		private byte _b1;
		private byte _b2;
		private byte _b3;
		private byte _b4;
		private byte _b5;

		private static readonly Random _random = new Random();

		public MacAddress(ulong address)
		{
			_b0 = (byte)address;
			_b1 = (byte)(address >> 8);
			_b2 = (byte)(address >> 16);
			_b3 = (byte)(address >> 24);
			_b4 = (byte)(address >> 32);
			_b5 = (byte)(address >> 40);
		}

		/// <summary>
		/// Takes the first six bytes; a shorter array throws.
		/// </summary>
		public MacAddress(byte[] address)
		{
			if (address == null) throw new ArgumentNullException("address");
			if (address.Length < 6) throw new ArgumentException("A MAC address needs six bytes.", "address");
			_b0 = address[0];
			_b1 = address[1];
			_b2 = address[2];
			_b3 = address[3];
			_b4 = address[4];
			_b5 = address[5];
		}

		public static MacAddress Empty
		{
			get { return new MacAddress(); }
		}

		/// <summary>
		/// A new random address for a local radio, marked as locally administered and unicast.
		/// </summary>
		public static MacAddress CreateValdano()
		{
			byte[] bytes = new byte[6];
			lock (_random)
			{
				_random.NextBytes(bytes);
			}
			bytes[0] = (byte)((bytes[0] & 0xFE) | 0x02);
			return new MacAddress(bytes);
		}

		public bool IsEmpty
		{
			get { return ToUInt64() == 0; }
		}

		/// <summary>
		/// True for the broadcast address and for group (multicast) addresses, which no single
		/// device can own.
		/// </summary>
		public bool IsInvalid
		{
			get { return ToUInt64() == 0xFFFFFFFFFFFF || (_b0 & 0x01) != 0; }
		}

		public ulong ToUInt64()
		{
			return _b0 | ((ulong)_b1 << 8) | ((ulong)_b2 << 16) | ((ulong)_b3 << 24) | ((ulong)_b4 << 32) | ((ulong)_b5 << 40);
		}

		public override string ToString()
		{
			return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", _b0, _b1, _b2, _b3, _b4, _b5);
		}

		public override bool Equals(object obj)
		{
			return obj is MacAddress && ((MacAddress)obj).ToUInt64() == ToUInt64();
		}

		public override int GetHashCode()
		{
			return ToUInt64().GetHashCode();
		}

		public static bool operator ==(MacAddress left, MacAddress right)
		{
			return left.ToUInt64() == right.ToUInt64();
		}

		public static bool operator !=(MacAddress left, MacAddress right)
		{
			return !(left == right);
		}
	}
}
