using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Converts between structures and their marshalled bytes. An enum travels as its
    /// underlying integer type.
    /// </summary>
    public static class MarshalHelper
    {
        public static byte[] StructureToByteArray(object structure)
        {
            if (structure is Enum)
                structure = Convert.ChangeType(structure, Enum.GetUnderlyingType(structure.GetType()));

            int size = Marshal.SizeOf(structure);
            byte[] bytes = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structure, buffer, false);
                Marshal.Copy(buffer, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return bytes;
        }

        /// <summary>
        /// Reads a value of the type from the bytes at offset; bytes missing at the end of the
        /// array read as zero.
        /// </summary>
        public static object ByteArrayToObject(ref byte[] data, int offset, Type type)
        {
            Type marshalType = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            int size = Marshal.SizeOf(marshalType);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(new byte[size], 0, buffer, size);
                Marshal.Copy(data, offset, buffer, Math.Max(0, Math.Min(size, data.Length - offset)));
                object value = Marshal.PtrToStructure(buffer, marshalType);
                return type.IsEnum ? Enum.ToObject(type, value) : value;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static object ByteArrayToObject(ref byte[] data, Type type)
        {
            return ByteArrayToObject(ref data, 0, type);
        }

        public static void ByteArrayToObject<T>(byte[] data, int offset, ref T value)
        {
            value = (T)ByteArrayToObject(ref data, offset, typeof(T));
        }

        public static void ByteArrayToObject<T>(byte[] data, ref T value)
        {
            ByteArrayToObject(data, 0, ref value);
        }

        /// <summary>
        /// The UTF-16 text of the bytes, up to the first null character.
        /// </summary>
        public static string ByteArrayToUnicodeString(byte[] data)
        {
            string text = Encoding.Unicode.GetString(data);
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }
    }
}
