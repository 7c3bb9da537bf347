using System;
using System.Text;

namespace Valdano.Utility.Helpers
{
    /// <summary>
    /// Converts between byte arrays and their text as hexadecimal digits, two per byte. The text
    /// read may separate the bytes with white space; the text written does not.
    /// </summary>
    public static class HexHelper
    {
        /// <summary>
        /// Two upper-case digits per byte, e.g. { 0x01, 0xAB } gives "01AB"; null gives "".
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            StringBuilder text = new StringBuilder();
            if (bytes != null)
            {
                foreach (byte b in bytes)
                    text.Append(b.ToString("X2"));
            }
            return text.ToString();
        }

        /// <summary>
        /// True when the text, white space left out, is a whole number of bytes of hexadecimal
        /// digits (at least one byte).
        /// </summary>
        public static bool CheckIfHexString(string text)
        {
            string digits = RemoveWhiteSpace(text);
            if (digits.Length == 0 || digits.Length % 2 != 0)
                return false;
            foreach (char c in digits)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The bytes the text names, e.g. "01 ab" gives { 0x01, 0xAB }. Throws FormatException for
        /// text that CheckIfHexString refuses.
        /// </summary>
        public static byte[] HexStringToByteArray(string text)
        {
            if (!CheckIfHexString(text))
                throw new FormatException("Not a string of hexadecimal bytes: " + text);
            string digits = RemoveWhiteSpace(text);
            byte[] bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(digits.Substring(i * 2, 2), 16);
            return bytes;
        }

        private static string RemoveWhiteSpace(string text)
        {
            StringBuilder digits = new StringBuilder();
            if (text != null)
            {
                foreach (char c in text)
                {
                    if (!char.IsWhiteSpace(c))
                        digits.Append(c);
                }
            }
            return digits.ToString();
        }
    }
}
