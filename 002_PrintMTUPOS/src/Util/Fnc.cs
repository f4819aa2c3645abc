/*
 * Holds static helpers shared by the program: number parsing that yields zero on bad input,
 * zero-padded formatting, a length-prefixed packet format for string arrays, whole-file and INI
 * access, hex, Base64 and text-encoding conversions, exception message flattening, and a 16-byte
 * big-endian form of a 64-bit amount. ArDatPkt builds packets from DatStr fields, and ArPktDat
 * reads them back through StrDat and Utf8Sub. Both sides must therefore agree on the prefix widths
 * and on how line breaks are escaped. INI access goes through the kernel32 profile functions
 * declared at the top.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace Util
{
    public static class Fnc
    {
        /// <summary>
        /// Win32 profile functions behind IniWrite and IniRead.
        /// </summary>
        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Base directory of the running application domain, normally the folder that holds the
        /// executable.
        /// </summary>
        public static string AppPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }        

        // String
        public static string StrI(int Num, int Len)
        {
            // A custom format of Len zeros pads with leading zeros, so Num 42 with Len 5 gives
            // "00042". Numbers with more digits are not cut.
            return Num.ToString(new string('0', Len));
        }

        public static string StrI(int Num)
        {
            return Num.ToString();
        }

        /// <summary>
        /// Any string that Convert.ToInt32 rejects, such as "abc" or an out-of-range value, gives
        /// 0, so a result of 0 cannot be told apart from bad input. ValI64 and ValD follow the same
        /// rule.
        /// </summary>
        public static int ValI(string Num)
        {
            int Number = 0;
            try
            {
                Number = Convert.ToInt32(Num);
            }
            catch
            {}
            return Number;
        }

        public static Int64 ValI64(string Num)
        {
            Int64 Number = 0;
            try
            {
                Number = Convert.ToInt64(Num);
            }
            catch
            {}
            return Number;
        }
        public static decimal ValD(string Num)
        {
            decimal Number = 0;
            try
            {
                Number = Convert.ToDecimal(Num);
            }
            catch
            {}
            return Number;
        }

        /// <summary>
        /// Fits Dat to exactly Len characters. Longer text is cut at the right end ("abcdef" with 3
        /// gives "abc"), and shorter text is padded with spaces on the left ("ab" with 4 gives "
        /// ab").
        /// </summary>
        public static string PadL(string Dat, int Len)
        {
            if (Dat.Length > Len)
            {
                return Dat.Substring(0, Len);
            }
            else
            {
                return Dat.PadLeft(Len);
            }
        }

        /// <summary>
        /// Pos is 1-based and every character of Tkn acts as a separator, so Token("a,b;c", 3,
        /// ",;") gives "c".
        /// </summary>
        public static string Token(string Txt, int Pos, string Tkn)
        {
            string[] split = Txt.Split(Tkn.ToCharArray());
            return split[Pos - 1];
        }

        /// <summary>
        /// Writes one packet field: a 5-digit length, or "!" and an 8-digit length once the length
        /// passes 99999, followed by the text itself, so "abc" becomes "00003abc".
        /// </summary>
        public static string DatStr(string Txt)
        {
            // The length prefix counts UTF-8 bytes; StrDat reads it back as such.
            int Len = System.Text.Encoding.UTF8.GetByteCount(Txt);
            if (Len > 99999)
            {
                return "!" + StrI(Len, 8) + Txt;
            }
            else
            {
                return StrI(Len, 5) + Txt;
            }
        }

        /// <summary>
        /// Reads one field from the front of Pkt and removes it, taking Pkt by reference so that
        /// repeated calls walk through the packet. For "00002éx" the length is 2 bytes, Utf8Sub
        /// returns "é", and Pkt moves forward 5 + 1 characters to "x". Input shorter than five
        /// characters empties Pkt and returns "".
        /// </summary>
        static string StrDat(ref string Pkt)
        {
            string Txt = "";
            if (Pkt.Length>=5)
            {
                if (Pkt.StartsWith("!"))
                {
                    int Len = ValI(Pkt.Substring(1, 8));
                    Txt = Utf8Sub(Pkt, 9, Len);
                    // The packet moves forward by the char count of the decoded text, not by its
                    // byte length, because Pkt is a string of chars.
                    Pkt = Pkt.Substring(9 + Txt.Length);
                }
                else
                {
                    int Len = ValI(Pkt.Substring(0, 5));
                    Txt = Utf8Sub(Pkt, 5, Len);
                    Pkt = Pkt.Substring(5 + Txt.Length);
                }

            }
            else
            {
                Pkt = "";
            }
            return Txt;
        }

        // The text of Len UTF-8 bytes that starts at Pos; it takes at most Len chars.
        static string Utf8Sub(string Pkt, int Pos, int Len)
        {
            // A char never takes fewer than one UTF-8 byte, so Len chars always cover Len bytes.
            // Decoding only the first Len bytes drops any surplus.
            byte[] Byt = Encoding.UTF8.GetBytes(Pkt.Substring(Pos, Math.Min(Len, Pkt.Length - Pos)));
            return Encoding.UTF8.GetString(Byt, 0, Len);
        }

        /// <summary>
        /// An array packet is "2", the element count in six digits, then one DatStr field per
        /// element, so {"ab","c"} gives "2000002" + "00002ab" + "00001c".
        /// </summary>
        public static string ArDatPkt(string[] Dat)
        {
            string Pkt;
            Pkt = "2"+Fnc.StrI(Dat.Length,6);
            for (int i = 0; i < Dat.Length; i++)
			{
                Pkt += Fnc.DatStr(Dat[i]);
			}
            // Line breaks are escaped after the lengths are computed, and ArPktDat undoes this
            // before parsing, so each prefix still matches its text.
            Pkt = Pkt.Replace("\r\n", "$CRLF\\");   // 論理改行解除
            return Pkt;
        }

        /// <summary>
        /// A packet starting with "1" carries no count, so Dat keeps its current length and that
        /// many fields are read. Any other packet is read as carrying a six-digit count that Dat is
        /// resized to. Fields past the end of the packet come back as "".
        /// </summary>
        public static void ArPktDat(ref string[] Dat, string Pkt)
        {
            Pkt = Pkt.Replace("$CRLF\\", "\r\n");
            if (Pkt.StartsWith("1"))
            {
                Pkt = Pkt.Substring(1);
            }
            else
            {
                Array.Resize(ref Dat, ValI(Pkt.Substring(1, 6)));
                Pkt = Pkt.Substring(7);
            }
            for (int i = 0; i < Dat.Length; i++)
            {
                Dat[i] = StrDat(ref Pkt);
            }
         }

        //File
        public static string FileStr(string File)
        {
            string text;
            // Encoding.Default is the platform's default encoding (the ANSI code page on .NET
            // Framework), and this StreamReader constructor still follows a byte-order mark if the
            // file has one.
            StreamReader _sr = new StreamReader(File, Encoding.Default);
            text = _sr.ReadToEnd();
            _sr.Close();
            return text;
        }

        public static void StrFile(string Str, string File)
        {
            // File.Delete does nothing when the file is missing, so this simply replaces any
            // earlier content.
            System.IO.File.Delete(File);
            System.IO.File.WriteAllText(File, Str);
        }
        /// <summary>
        /// Both branches end the text with a line break. Add only appends when the file already
        /// exists; otherwise the file is created or overwritten.
        /// </summary>
        public static void StrFile(string Str, string File, Boolean Add)
        {
            if (Add && System.IO.File.Exists(File))
            {
                using (StreamWriter sw = System.IO.File.AppendText(File))
                {
                    sw.WriteLine(Str);
                }
            }
            else
            {
                using (StreamWriter sw = System.IO.File.CreateText(File))
                {
                    sw.WriteLine(Str);
                }
            }
        }

                // INI

        public static void IniWrite(string File, string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, File);
        }

        public static string IniRead(string File, string Section, string Key, string Def)
        {
            // Values longer than the 255-char buffer are truncated by GetPrivateProfileString, and
            // Def comes back when the key or section is absent.
            StringBuilder retVal = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, Def, retVal, 255, File);
            return retVal.ToString();
        }

        // Other

        public static string NullStr(string Str)
        { if (Str == null) { Str = ""; } return Str; }

        /// <summary>
        /// Only a FormatException yields the 2000-01-01 fallback; other exceptions from the
        /// conversion propagate to the caller.
        /// </summary>
        public static DateTime ConvertToDateTime(string value)
        {
            DateTime dt = System.Convert.ToDateTime("2000-01-01");
            try
            {
                dt = System.Convert.ToDateTime(value);
            }
            catch (FormatException)
            {
            }
            return dt;
        }

        /// <summary>
        /// Each pair of hex digits becomes one char with that code, so "4142" gives "AB". HexStr
        /// below does the same.
        /// </summary>
        public static string HexStryy(string HexValue)
        {
            string StrValue = "";
            while (HexValue.Length > 0)
            {
                StrValue += System.Convert.ToChar(System.Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return StrValue;
        }

        /// <summary>
        /// Extension method that writes two lowercase hex digits per byte, so {0x0A, 0xFF} gives
        /// "0aff". ByteHexyy is identical.
        /// </summary>
        public static string ByteHex(this byte[] ba)
        {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// The bytes come from Encoding.Default, so for non-ASCII text the result depends on the
        /// platform's default encoding.
        /// </summary>
        public static string StrHex(string Str)
        {
            return Fnc.ByteHex(Encoding.Default.GetBytes(Str));
        }
        
        private static string HexStr(string HexValue)
        {
            string StrValue = "";
            while (HexValue.Length > 0)
            {
                StrValue += System.Convert.ToChar(System.Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return StrValue;
        }

        /// <summary>
        /// Char codes are written without zero padding, so a code below 0x10 yields a single digit:
        /// "A\n" gives "41a".
        /// </summary>
        private static string StrHexyy(string ba)
        {
            StringBuilder hex = new StringBuilder();

            foreach (char c in ba)
            {
                hex.Append(Convert.ToInt32(c).ToString("x"));
            }

            return hex.ToString();
        }

        public static string ByteHexyy(this byte[] ba)
        {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Every even index starts a two-digit pair, so "0aff" gives {0x0A, 0xFF}.
        /// </summary>
        public static byte[] HexByteyy(this string hex)
        { 
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// The ASCII encoding replaces each non-ASCII character with '?', so "café" gives "caf?".
        /// </summary>
        public static string UTF8toASCII(string text)
        {
            //UTF-8としてバイト配列に変換
            System.Text.Encoding srcEnc = System.Text.Encoding.UTF8;
            byte[] srcBytes = srcEnc.GetBytes(text);

            //UTF-8をASCIIに変換
            byte[] destBytes = System.Text.Encoding.Convert(
                System.Text.Encoding.UTF8,
                System.Text.Encoding.ASCII,
                srcBytes);

            //ASCIIのバイト配列を文字列に変換する
            System.Text.Encoding destEnc = System.Text.Encoding.ASCII;
            return destEnc.GetString(destBytes);
        }

        //文字列をUnicodeからUTF-8に
        public static string UnitoUTF8(string text)
        {
            //文字列をバイト型配列に変換
            System.Text.Encoding srcEnc = System.Text.Encoding.Unicode;
            // Converting from UTF-16 to UTF-8 and decoding again gives back the same text for
            // strings without unpaired surrogates.
            byte[] srcBytes = srcEnc.GetBytes(text);

            //UnicodeからUTF-8に変換
            byte[] destBytes = System.Text.Encoding.Convert(
                System.Text.Encoding.Unicode,
                System.Text.Encoding.UTF8,
                srcBytes);

            //バイト型配列から文字列に変換
            System.Text.Encoding destEnc = System.Text.Encoding.UTF8;
            return destEnc.GetString(destBytes);
        }

        /// <summary>
        /// Joins the top message with each inner exception's message, separated by blank lines,
        /// then appends only the outer exception's stack trace.
        /// </summary>
        public static string GetCompleteMessage(System.Exception exception)
        {
            Exception currentexc = exception.InnerException;
            StringBuilder completeMessageBuilder = new StringBuilder(exception.Message);

            while (currentexc != null)
            {
                completeMessageBuilder.AppendFormat("\r\n\r\n{0}", currentexc.Message);
                currentexc = currentexc.InnerException;
            }

            completeMessageBuilder.Append("\r\n\r\n");
            completeMessageBuilder.Append("\r\n----Stacktrace----\r\n");
            completeMessageBuilder.Append(exception.StackTrace);
            return completeMessageBuilder.ToString();

        }

        public static string StringToB64(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string StringToB64Url(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // "a" encodes to "YQ==" and comes out as "YQ" once the padding is stripped.
            return Fnc.B64UrlEncode(System.Convert.ToBase64String(plainTextBytes));
        }

        /// <summary>
        /// Base64UrlEncodeです
        /// </summary>
        /// <param name="B64">Base64の文字列</param>
        public static string B64UrlEncode(string B64)
        {
            //パディング文字・「+」、「/」を置換します
            return B64.Replace("=", string.Empty)
                 .Replace('+', '-')
                 .Replace('/', '_');
        }

                // Base64

        public static string Base64ToString(string Text64)
        {
            // The decoded bytes are read as UTF-8 text, whereas Base64ToBin below keeps each byte
            // as one char.
            var TextBytes = System.Convert.FromBase64String(Text64);
            return Encoding.UTF8.GetString(TextBytes);
        }

        public static string Base64ToBin(string Text64)
        {
            var TextBytes = System.Convert.FromBase64String(Text64);
            // Latin-1 maps each byte to the char of the same code, so binary data is preserved.
            return Encoding.GetEncoding(28591).GetString(TextBytes);
        }

                // TLV Umsatz

        private static long DecodeUmsatz(byte[] umsatzBytes)
        {
            // Reverses the caller's array in place before reading it. With the 16-byte form from
            // EncodeUmsatz, this puts the value in the first eight bytes in little-endian order,
            // which BitConverter reads back on a little-endian machine.
            Array.Reverse(umsatzBytes, 0, umsatzBytes.Length);

            return BitConverter.ToInt64(umsatzBytes, 0);
        }

        private static byte[] EncodeUmsatz(long umsatz)
        {
            //INT64(long)を8バイトのバイト配列に変換
            var targetBytes = BitConverter.GetBytes(umsatz);

            //AES向け16の倍数バイトの配列に変換
            var targetBytesLength = 16 * (((targetBytes.Length + 15) / 16));
            // Resizing 8 bytes to 16 appends zeros at the end. After the reversal the zeros come
            // first and the value ends the array in big-endian order, so on a little-endian
            // machine 1 becomes fifteen zero bytes followed by 0x01.
            Array.Resize(ref targetBytes, targetBytesLength);

            //大端バイト順になるように反転(0埋め)
            Array.Reverse(targetBytes, 0, targetBytes.Length);

            return targetBytes;
        }

     }
}
