/*
 * Runs ConsoleApplication1.exe under mono with one packet file as its argument, against a local
 * aiosmtpd server whose Mailbox handler stores each mail it receives as a file. Paket builds the
 * packet as a leading "1" followed by length-prefixed fields. A version "1" packet must produce a
 * stored mail with all envelope recipients, the Cc header, the priority, an HTML part and both
 * attachments, and its file must be deleted. A version "2" packet must print only the version
 * message and leave its file in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MailTests
{
    public class MailTest
    {
        /// <summary>
        /// The length is prefixed as five digits, so "Beleg" becomes "00005Beleg".
        /// </summary>
        static string Fld(string s) => s.Length.ToString("00000") + s;

        static string Paket(string Ver, string Dir, int Port) =>
            "1" + string.Concat(new[] { Ver, "kasse@example.org", "Kasse", "a@example.org;b@example.org", "c@example.org", "",
                "Beleg", "<html><body><b>Hallo</b></body></html>", "H", Path.Combine(Dir, "a1.txt") + ";" + Path.Combine(Dir, "a2.pdf"),
                "127.0.0.1", Port.ToString(), "user", "XXX" + "67656865696d", "0" }.Select(Fld));

        static string Run(string File)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConsoleApplication1.exe");
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + File + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string Out = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return Out;
        }

        [Fact]
        public void SendsMailAndDeletesFile()
        {
            var Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(Dir, "a1.txt"), "hallo");
            File.WriteAllText(Path.Combine(Dir, "a2.pdf"), "pdf");
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so the SMTP server can bind that port.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int Port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var Smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m aiosmtpd -n -l 127.0.0.1:" + Port + " -c aiosmtpd.handlers.Mailbox " + Path.Combine(Dir, "mbox")) { UseShellExecute = false });
            try
            {
                var Box = Path.Combine(Dir, "mbox", "new");
                // Waits up to 10 seconds (100 × 100 ms) for the maildir folder to appear, as the
                // sign that the server is up.
                for (int i = 0; i < 100 && !Directory.Exists(Box); i++) System.Threading.Thread.Sleep(100);
                var File1 = Path.Combine(Dir, "mail.dat");
                File.WriteAllText(File1, Paket("1", Dir, Port));
                Run(File1);
                Assert.False(File.Exists(File1));
                string Mail = File.ReadAllText(Directory.GetFiles(Box).Single());
                Assert.Contains("X-RcptTo: a@example.org, b@example.org, c@example.org", Mail);
                Assert.Contains("Cc: c@example.org", Mail);
                Assert.Contains("X-Priority: 1", Mail);
                Assert.Contains("content-type: text/html", Mail);
                Assert.Contains("filename=a1.txt", Mail);
                Assert.Contains("filename=a2.pdf", Mail);

                var File2 = Path.Combine(Dir, "mail2.dat");
                File.WriteAllText(File2, Paket("2", Dir, Port));
                Assert.Equal("Falsche Datenpaketversion !", Run(File2).Trim());
                Assert.True(File.Exists(File2));
            }
            finally
            {
                // Stops the server even when an assert fails.
                Smtp.Kill();
            }
        }
    }
}
