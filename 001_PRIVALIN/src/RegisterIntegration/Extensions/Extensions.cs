/*
 * Converts between hex text and bytes, and turns each character of a string into its hex code.
 */
using System;
using System.Linq;
using System.Text;

namespace RegisterIntegration.Extensions
{
    public static class Extensions
    {
        public static byte[] ToByteArray(this string hex)
        {
            // Reads two characters at each even index: '0aFF' gives 0x0A, 0xFF; an odd length
            // makes the last Substring throw.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        public static string ToHexString(this byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        public static string StrHex(this string ba)
        {
            StringBuilder hex = new StringBuilder();
            foreach (char b in ba)
                hex.Append(Convert.ToInt32(b).ToString("x"));
            return hex.ToString();
        }
    }
}
