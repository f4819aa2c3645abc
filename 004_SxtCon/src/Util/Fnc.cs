/*
 * Shared static helpers. They cover INI access through the Win32 profile functions, number
 * formatting and parsing that fall back to 0, and the length-prefixed field packets that BelDat
 * and the server exchange. They also cover hex, Base64, file and encoding conversions. ArDatPkt
 * builds packets from DatStr fields, and ArPktDat splits them again through StrDat and Utf8Sub,
 * with field lengths counted in UTF-8 bytes.
 */
using System;
using System.Linq;

namespace Util {

	public static class Fnc {

		[System.Runtime.InteropServices.DllImport("kernel32")]
		private static extern long WritePrivateProfileString(string section, string key, string val, string filePath); 

		[System.Runtime.InteropServices.DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath); 

		public static string AppPath() {
			return AppDomain.CurrentDomain.BaseDirectory;
		}

		/// <summary>
		/// The format string is Len zeros, so StrI(42,5) gives "00042". Longer numbers are not cut:
		/// StrI(123456,5) gives "123456".
		/// </summary>
		public static string StrI(int Num, int Len) {
			return (Num.ToString(new string('0',Len)));
		}

		public static string StrI(int Num) {
			return Num.ToString();
		}

		public static int ValI(String Num) {
			int erg = 0;
			try{
				erg = Convert.ToInt32(Num);
			} catch {}
			return erg;
		}
				
		public static long ValI64(String Num) {
			long erg = 0;
			try{
				erg = Convert.ToInt64(Num);
			} catch {}
			return erg;
		}

		/// <summary>
		/// Parses with the current culture's decimal separator; text that cannot be parsed yields
		/// 0.
		/// </summary>
		public static decimal ValD(String Num) {
			decimal erg = 0;
			try{
				erg = Convert.ToDecimal(Num);
			} catch {}
			return erg;
		}
		
		public static string PadL(string Dat, int Len) {
			if (Dat.Length > Len) return(Dat.Substring(0,Len));
			return (Dat.PadLeft(Len));
		}

		public static string Pad(string Dat, int Len) {
			if (Dat.Length > Len) return (Dat.Substring(0,Len));
			return (Dat.PadRight(Len));
		}

		/// <summary>
		/// Pos is 1-based, and every character of Tkn acts as a separator, so Token("a;b,c",2,";,")
		/// returns "b". A Pos beyond the number of pieces throws.
		/// </summary>
		public static string Token(string Txt, int Pos, string Tkn) {
			string[] L = Txt.Split(Tkn.ToCharArray());
			return L[Pos-1];
		}

		/// <summary>
		/// The prefix is the UTF-8 byte count as five digits, or "!" plus eight digits when the
		/// count is above 99999. For example, "ä" is written as "00002ä".
		/// </summary>
		public static string DatStr(string Txt) {
			int L = System.Text.Encoding.UTF8.GetByteCount(Txt);
			if (L > 99999) {
				return ("!"+StrI(L,8)+Txt);
			}
			else {
				return (StrI(L,5)+Txt);
			}
		}

		/// <summary>
		/// Removes one field from the front of Pkt and returns it. With fewer than five characters
		/// left, it returns "" and empties Pkt, so missing trailing fields come back empty.
		/// </summary>
		private static string StrDat(ref string Pkt) {
			string Dat = "";
			if (Pkt.Length >= 5) {
				if (Pkt.StartsWith("!")) {
					int L = ValI(Pkt.Substring(1,8));
					Dat = Utf8Sub(Pkt,9,L);
					Pkt = Pkt.Substring(9+Dat.Length);
				}
				else {
					int L = ValI(Pkt.Substring(0,5));
					Dat = Utf8Sub(Pkt,5,L);
					Pkt = Pkt.Substring(5+Dat.Length);
				}
			}
			else Pkt = "";
			return Dat;
		}

		// Die Länge L zählt UTF-8-Bytes (DatStr): der Text aus L Bytes ab Pos, höchstens L Zeichen
		private static string Utf8Sub(string Pkt, int Pos, int L) {
			// For example, "00002äb" with Pos 5 and L 2 takes "äb", encodes it to C3 A4 62 and
			// decodes the first two bytes back to "ä". If the packet ends before L bytes,
			// GetString throws.
			byte[] b = System.Text.Encoding.UTF8.GetBytes(Pkt.Substring(Pos, Math.Min(L, Pkt.Length-Pos)));
			return System.Text.Encoding.UTF8.GetString(b, 0, L);
		}

		/// <summary>
		/// The layout is "2", a six-digit field count, then each DatStr field, so the fields "1"
		/// and "0" give "2000002000011000010". CRLFs are escaped afterwards so the packet fits on
		/// one protocol line.
		/// </summary>
		public static string ArDatPkt(string[] Dat) {
			string buf = "2"+StrI(Dat.Length,6);
			for (int i=0;i<Dat.Length;i++) buf = buf + DatStr(Dat[i]);
			buf = buf.Replace("\r\n","$CRLF\\");
			return buf;
		}

		public static void ArPktDat(ref string[] Dat, string Pkt) {
			// CRLFs are restored first so the text matches the byte counts, which were taken
			// before escaping.
			Pkt = Pkt.Replace("$CRLF\\","\r\n");
			// A "1" prefix carries no count, so Dat keeps the length the caller gave it. With any
			// other first character, that character is skipped, six count digits follow, and Dat
			// is resized to that count.
			if (Pkt.StartsWith("1")) Pkt = Pkt.Substring(1);
			else {
				Array.Resize(ref Dat, ValI(Pkt.Substring(1,6)));
				Pkt = Pkt.Substring(7);
			}
			for (int i=0;i<Dat.Length;i++) Dat[i] = StrDat(ref Pkt);
		}
		
		public static string FileStr (string File) {
			System.IO.StreamReader sr = new System.IO.StreamReader(File, System.Text.Encoding.Default);
			string str = sr.ReadToEnd();
			sr.Close();
			return str;
		}

		public static void StrFile(string Str, string File) {
			System.IO.File.Delete(File);
			System.IO.File.WriteAllText(File, Str);
		}

		public static void StrFile(string Str, string File, bool Add) {
			// Without Add, or when the file does not exist, the file is created or overwritten;
			// otherwise the line is appended. WriteLine adds a line break in both cases.
			if (!Add || !System.IO.File.Exists(File)) {
				using (System.IO.StreamWriter sw = System.IO.File.CreateText(File)) {
					sw.WriteLine(Str);
				}
			}
			else {
				using (System.IO.StreamWriter sw = System.IO.File.AppendText(File)) {
					sw.WriteLine(Str);
				}
			}
		}

		public static void IniWrite(string File, string Section, string Key, string Value) {
			WritePrivateProfileString(Section, Key, Value, File);
		}

		public static string IniRead(string File, string Section, string Key, string Def) {
			// The API cuts values to fit the 255-character buffer, including its terminator, and
			// returns Def when the key is missing.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(255);
			GetPrivateProfileString(Section, Key, Def, sb, 255, File);
			return sb.ToString();
		}

		public static string NullStr(string Str) {
			if (Str == null) Str = "";
			return Str;
		}

		public static DateTime ConvertToDateTime(string value) {
			DateTime date = Convert.ToDateTime("2000-01-01");
			try {
				date = Convert.ToDateTime(value);
			} catch (FormatException) {
			}
			return date;
		}

		/// <summary>
		/// Every two hex digits become one character, so "4142" gives "AB". An odd length throws.
		/// </summary>
		public static string HexStryy(string HexValue)	{
			string StrValue = "";
			while (HexValue.Length > 0)	{
				StrValue += System.Convert.ToChar(System.Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
				HexValue = HexValue.Substring(2, HexValue.Length - 2);
			}
			return StrValue;
		}

		public static string ByteHex(this byte[] ba) {
			  var hex = new System.Text.StringBuilder(ba.Length * 2);
			  foreach (byte b in ba)
			    hex.AppendFormat("{0:x2}", b);
			  return hex.ToString();
		}

		/// <summary>
		/// The bytes come from the system default code page and are written as two lowercase hex
		/// digits each, so "A" becomes "41".
		/// </summary>
		public static string StrHex(string Str) {
			return System.Text.Encoding.Default.GetBytes(Str).ByteHex();
		}

		private static string HexStr(string HexValue) {
			string StrValue = "";
			while (HexValue.Length > 0)	{
				StrValue += System.Convert.ToChar(System.Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
				HexValue = HexValue.Substring(2, HexValue.Length - 2);
			}
			return StrValue;
		}

		private static string StrHexyy(string ba) {
		  var hex = new System.Text.StringBuilder();
          foreach(char c in ba){
               hex.Append(((int) c).ToString("x"));
          }
		  return hex.ToString();	}

		public static string ByteHexyy(this byte[] ba) {
			  var hex = new System.Text.StringBuilder(ba.Length * 2);
			  foreach (byte b in ba)
			    hex.AppendFormat("{0:x2}", b);
			  return hex.ToString();
		}

		public static byte[] HexByteyy(this string hex) {
			return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
		}

		public static string UTF8toASCII(string text) {
		    System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
		    byte[] utfBytes = utf8.GetBytes(text);
		    byte[] asciiBytes = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.ASCII,  utfBytes);
		    System.Text.Encoding ascii = System.Text.Encoding.ASCII;
		    return ascii.GetString(asciiBytes);
		}

		public static string UnitoUTF8(string text)
        {
            System.Text.Encoding uni = System.Text.Encoding.Unicode;
            byte[] uniBytes = uni.GetBytes(text);
            byte[] utfBytes = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.UTF8, uniBytes);
            System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
            return utf8.GetString(utfBytes);
        }

		/// <summary>
		/// Joins the messages of the whole inner-exception chain with blank lines, then adds the
		/// stack trace of the outer exception only.
		/// </summary>
		public static string GetCompleteMessage(Exception exception) {
			Exception nextException = exception.InnerException;
			System.Text.StringBuilder message = new System.Text.StringBuilder(exception.Message);
			while (nextException != null) {
				message.AppendFormat("\r\n\r\n{0}", nextException.Message);
				nextException = nextException.InnerException;
			}
			message.Append("\r\n\r\n");
			message.Append("\r\n----Stacktrace----\r\n");
			message.Append(exception.StackTrace);
			return message.ToString();
		}

		public static string StringToB64(string plainText) {
			var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
			return Convert.ToBase64String(plainTextBytes);
		}

		public static string StringToB64Url(string plainText) {
			var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
			return B64UrlEncode(Convert.ToBase64String(plainTextBytes));
		}

		/// <summary>
		/// Strips padding and swaps "+" and "/" for "-" and "_", so "YWI=" becomes "YWI".
		/// </summary>
		public static string B64UrlEncode(string B64) {
 			return B64.Replace("=", string.Empty).Replace('+', '-').Replace('/', '_');
		}

		public static string Base64ToString(string Text64) {
			return (System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Text64)));
		}

		public static string Base64ToBin(string Text64) {
			// Code page 28591 is ISO-8859-1, which maps each byte to the character of the same
			// value, so the bytes survive one to one.
			return (System.Text.Encoding.GetEncoding(28591).GetString(Convert.FromBase64String(Text64)));
		}

		static private long DecodeUmsatz(byte[] umsatzBytes)
		{
			// Reverses the caller's array in place, then reads the first eight bytes in machine
			// byte order, which undoes EncodeUmsatz.
			Array.Reverse(umsatzBytes, 0, umsatzBytes.Length);
			return BitConverter.ToInt64(umsatzBytes, 0);
		}

		public static byte[] EncodeUmsatz(long umsatz)
		{
			// konvertiert ein long in ein byte-array umgekehrter Reihenfolge und füllt die array länge
			// auf ein Vielfaches von 16 auf
			byte[] umsatzBytes = BitConverter.GetBytes(umsatz);
			// Rounds 8 up to 16, since (8+15)/16*16 = 16. After the reverse the zero padding comes
			// first, so on a little-endian machine the value 1 becomes fifteen zero bytes followed
			// by 0x01.
			int il = (((umsatzBytes.Length + 15) / 16) * 16);
			Array.Resize(ref umsatzBytes, il);
			Array.Reverse(umsatzBytes, 0, umsatzBytes.Length);
			return umsatzBytes;
		}

	}

}
