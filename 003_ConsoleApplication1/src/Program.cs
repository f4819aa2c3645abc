/*
 * Reads a length-prefixed text packet from the file named by the first command-line argument and
 * unpacks it into fifteen fields. It builds a MailMessage with sender, recipients, body, priority
 * and attachments from those fields, and sends it through an SMTP client set up from the same
 * packet. ArPktDat and StrDat reverse the packet format that ArDatPkt and DatStr produce, while
 * ValI and HexStr turn numeric and hex fields into values. The input file is deleted only after
 * Send returns, and any exception is printed with its inner messages and stack trace instead of
 * ending the process with an error.
 */
using System;
using System.Net.Mail;
using System.Text;
using System.IO;
using System.Net.Mime;
using System.Net;

namespace ConsoleApplication1
{
    class Program
    {
        //********************* Zahl ->  fester 5-stelliger String => für Datenpackete
        static string StrI(int Num, int Len)
        {
            // The custom format of Len zeros pads with leading zeros, so StrI(42, 5) gives
            // "00042"; a number with more than Len digits is printed in full, so the fixed width
            // only holds up to 99999 for Len 5.
            return Num.ToString(new string('0', Len));
        }
        //********************* 5stelliger String -> Zahl => für Datenpackete
        static int ValI(string Num)
        {
            // Any text Convert.ToInt32 rejects, including values that overflow, yields 0 instead
            // of an exception.
            int HInt = 0;

            try
            {
                HInt = Convert.ToInt32(Num);
            }
            catch { }
            return HInt;
        }
        //********************* Einen String für Datenpacket codieren
        static string DatStr(string Txt)
        {
            // For example DatStr("abc") gives "00003abc", which StrDat can split off again.
            return StrI(Txt.Length, 5) + Txt;
        }
        //********************* Einen String aus Datenpacket decodieren
        static string StrDat(ref string Pkt)
        {
            string HStr = "";

            // Fewer than five characters left means the packet is used up: the field comes back
            // empty and Pkt is cleared, so any later fields are empty too.
            if (Pkt.Length >= 5)
            {
                // Reading "00003abc00002de" returns "abc" and leaves "00002de" in Pkt, so repeated
                // calls walk the packet one field at a time; an unparsable prefix gives length 0
                // and an empty field, and a length longer than the remaining text makes Substring
                // throw.
                int ILen = ValI(Pkt.Substring(0, 5));

                HStr = Pkt.Substring(5, ILen);
                Pkt = Pkt.Substring(5 + ILen);
            }
            else
                Pkt = "";
            return HStr;
        }
        //********************* String Array -> Datenpacket
        static string ArDatPkt(string[] Dat)
        {
            // This leading character is dropped on decoding and is separate from the version field
            // that Main checks.
            string Pkt = "1"; // 1. Zeichen Versionsnummer

            for (int I = 0; I < Dat.Length; I++)
            {
                Pkt += DatStr(Dat[I]);
            }
            // Lengths are counted before CRLF is replaced, so they only match again after ArPktDat
            // has restored the line breaks.
            Pkt = Pkt.Replace("\r\n", "$CRLF\\");

            return Pkt;
        }
        //********************* String Array <- Datenpacket
        static void ArPktDat(ref string[] Dat, string Pkt)
        {
            // This replacement must run before any field is split off, or the stored lengths would
            // not line up with the text.
            Pkt = Pkt.Replace("$CRLF\\", "\r\n");
            Pkt = Pkt.Substring(1);
            // Exactly Dat.Length fields are filled; extra packet content is ignored.
            for (int I = 0; I < Dat.GetLength(0); I++)
            {
                Dat[I] = StrDat(ref Pkt);
            }
        }
        //********************* String aus Hex Zahl
        static string HexStr(string HexValue)
        {
            string XStr = "";
            while (HexValue.Length > 0)
            {
                // Each pair of hex digits becomes one character code, so "4142" gives "AB"; an
                // odd-length input makes Substring throw on the last digit.
                XStr += Convert.ToChar(Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return XStr;
        }
        //********************* Email Empfänger -------
        static void AddMailEmpf(MailAddressCollection Adr, string Empf)
        {
            // Empty entries from doubled or trailing semicolons are skipped; each other entry is
            // parsed by MailAddressCollection.Add, which throws on a malformed address.
            string[] SplitStr = Empf.Split(';');

            for (int I = 0; I < SplitStr.Length; I++)
            {
                if (SplitStr[I].Length > 0)
                {
                    Adr.Add(SplitStr[I]);
                }
            }
        }
        //********************* Email Attachments -------
        static void AddMailAtta(AttachmentCollection MailAtta, string Atta)
        {
            string[] SplitStr = Atta.Split(';');

            for (int I = 0; I < SplitStr.Length; I++)
            {
                if (SplitStr[I].Length > 0)
                {
                    // Each path is attached as a generic binary stream, and the file's own
                    // creation, write and access times are copied into its Content-Disposition
                    // header.
                    Attachment MailAttach = new Attachment(SplitStr[I], "application/octet-stream");

                    System.Net.Mime.ContentDisposition disposition = MailAttach.ContentDisposition;

                    disposition.CreationDate = File.GetCreationTime(SplitStr[I]);
                    disposition.ModificationDate = File.GetLastWriteTime(SplitStr[I]);
                    disposition.ReadDate = File.GetLastAccessTime(SplitStr[I]);
                    MailAtta.Add(MailAttach);
                }

            }
        }

        //********************* gibt zurück, die gesamte Fehlermeldung
        //****************** inklusive innerexceptions

        static string GetCompleteMessage(Exception exception)
        {
            Exception inner = exception.InnerException;
            StringBuilder sb = new StringBuilder(exception.Message);

            // Messages from the whole inner-exception chain are joined with blank lines, but only
            // the outermost exception's stack trace is added.
            while (inner != null)
            {
                sb.AppendFormat("\r\n\r\n{0}", inner.Message);
                inner = inner.InnerException;
            }

            sb.Append("\r\n----Stacktrace----\r\n");
            sb.Append(exception.StackTrace);
            return sb.ToString();
        }


        static void Main(string[] args)
        {
            try
            {
                // Because the local function runs inside the try, failures from reading, parsing
                // or sending all end up in the catch below.
                void SendMail(string fileName)
                {

                    //Read Mail Data from File
                    string HStr;
                    string[] MData = new string[15];
                    // These indices give the order of the fields in the packet.
                    const int
                        Version = 0,
                        MSenderEmail = 1,
                        MSenderName = 2,
                        MRecipientsMail = 3,
                        MCCMail = 4,
                        MBccMail = 5,
                        MSubject = 6,
                        MBody = 7,
                        MPriority = 8,
                        MAttachments = 9,
                        SMTPHost = 10,
                        SMTPPort = 11,
                        SMTPUser = 12,
                        SMTPPwd = 13,
                        SMTPSSL = 14;
                    // The file is read with Encoding.Default, so its text must be in that encoding
                    // for non-ASCII characters to survive.
                    StreamReader stream = new StreamReader(fileName, Encoding.Default);
                    HStr = stream.ReadToEnd(); stream.Close();
                    ArPktDat(ref MData, HStr);

                    //Check if Version = 1
                    if (!(MData[Version].Equals("1")))
                    {
                        Console.WriteLine("Falsche Datenpaketversion !");
                        // Returning here skips sending and leaves the file in place.
                        return;
                    }
                    //Decode Password
                    MData[SMTPPwd] = HexStr(MData[SMTPPwd].Substring(3));

                    //Addresses
                    System.Net.Mail.MailAddress From = new System.Net.Mail.MailAddress(MData[MSenderEmail], MData[MSenderName]);
                    System.Net.Mail.MailMessage MailMsg = new System.Net.Mail.MailMessage();
                    MailMsg.From = From;
                    AddMailEmpf(MailMsg.To, MData[MRecipientsMail]);
                    AddMailEmpf(MailMsg.CC, MData[MCCMail]);
                    AddMailEmpf(MailMsg.Bcc, MData[MBccMail]);

                    //Mailcontent
                    MailMsg.Subject = MData[MSubject];
                    // The HTML test is a case-insensitive prefix check, so leading whitespace
                    // before the tag makes the body plain text.
                    MailMsg.IsBodyHtml = ((MData[MBody].ToUpper().StartsWith("<HTML")) || (MData[MBody].ToUpper().StartsWith("<!DOCTYPE HTML")));
                    MailMsg.Body = MData[MBody];

                    //Attachments
                    AddMailAtta(MailMsg.Attachments, MData[MAttachments]);

                    // Only an exact "H" raises the priority; any other value keeps the default.
                    if (MData[MPriority].Equals("H"))
                    {
                        MailMsg.Priority = System.Net.Mail.MailPriority.High;
                    }

                    //SMTP
                    System.Net.Mail.SmtpClient SmtpServer = new System.Net.Mail.SmtpClient(MData[SMTPHost], ValI(MData[SMTPPort]));
                    SmtpServer.UseDefaultCredentials = false;
                    // By this point the password field holds the hex-decoded text that followed
                    // its first three characters.
                    SmtpServer.Credentials = new NetworkCredential(MData[SMTPUser], MData[SMTPPwd]);
                    // Only an exact "1" turns on SSL.
                    if (MData[SMTPSSL].Equals("1"))
                    {
                        SmtpServer.EnableSsl = true;
                    }

                    //Send Mail
                    SmtpServer.Send(MailMsg);

                    //Delete File for Security Reasons
                    System.IO.File.Delete(fileName);
                }
                // Without a command-line argument this indexing throws, and the catch prints that
                // error.
                SendMail(args[0]);
            }

            //In case of Error, this Exception will be Shown
            catch (Exception Ex)
            {
                Console.Write(GetCompleteMessage(Ex));
            }
        }
    }
}
