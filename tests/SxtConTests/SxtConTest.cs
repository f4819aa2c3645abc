/*
 * Integration tests that launch SxtCon.exe under mono, send it text commands over a loopback TCP
 * connection and check its replies. Each test must call Start first, because Start creates the
 * process, stream and reader that Send and Tr use. Tr sends a command 01 data packet, checks the
 * reply header against the reply's byte length, and unpacks the fields. Dispose kills the process
 * if a test ends without stopping it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Util;
using Xunit;

// Startet das echte SxtCon.exe unter Mono (DISPLAY von xvfb-run) mit einem freien Port in SxtCon.INI
// und spricht es über TCP an wie die Kasse.
public class SxtConTest : IDisposable {
	private Process P;
	private Stream S;
	private StreamReader R;

	private void Start() {
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		// Binding to port 0 lets the OS choose a free port; the listener is then stopped so that
		// SxtCon can bind that port itself.
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		File.WriteAllText(Path.Combine(dir, "SxtCon.INI"), "[Connect]\r\nPort=" + port + "\r\n");
		P = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "SxtCon.exe") + "\"") { UseShellExecute = false });
		// Retries every 100 ms while SxtCon starts up; once i reaches 150 (about 15 s), the filter
		// no longer matches and the SocketException fails the test.
		for (int i = 0; S == null; i++) {
			try {
				S = new TcpClient("127.0.0.1", port).GetStream();
			} catch (SocketException) when (i < 150) {
				Thread.Sleep(100);
			}
		}
		// A read that gets no reply fails after 20 s instead of blocking the test run.
		S.ReadTimeout = 20000;
		R = new StreamReader(S);
		Assert.Equal("SXT002", R.ReadLine());
	}

	private void Send(string Cmd) {
		byte[] b = Encoding.UTF8.GetBytes(Cmd + "\r\n");
		S.Write(b, 0, b.Length);
	}

	// Befehl 01 mit Datenpaket (BelDat.ReadDat); Antwort nach BelDat.WriteDat, Texte entpackt.
	private string[] Tr(string Ver, int Typ, string Bt, string Gn = "", string Ai = "") {
		Send("01" + Fnc.ArDatPkt(new[] { Ver, "T1", "", "", "0", Typ.ToString(), Bt, "EUR", "", "", Gn, "30", Ai }));
		string kopf = R.ReadLine(), res = R.ReadLine();
		// The expected header is "OK" followed by the result of Fnc.StrI on the reply line's UTF-8
		// byte count plus 2, so a multi-byte character changes it.
		Assert.Equal("OK" + Fnc.StrI(Encoding.UTF8.GetByteCount(res) + 2, 9), kopf);
		Assert.EndsWith("@!@", res);
		string[] d = new string[0];
		// Cuts off the two leading characters and the trailing "@!@" (2 + 3 = 5) before unpacking.
		Fnc.ArPktDat(ref d, res.Substring(2, res.Length - 5));
		// Only these fields are hex-decoded; fields 0, 1 and 7 stay raw, which is why the tests
		// compare d[1] and d[7] as plain digits.
		foreach (int i in new[] { 2, 3, 4, 5, 6, 8 }) d[i] = Fnc.HexStryy(d[i]);
		return d;
	}

	[Fact]
	public void Zahlung_Rueckbuchung_Einzahlung_Kontostand() {
		Start();
		string[] d = Tr("1", 1, "12");
		Assert.Equal("0", d[1]);
		Assert.Contains("Purchase", d[3] + d[4]);
		Assert.Contains("Amount" + "EUR 12.00".PadLeft(24), d[4]);
		Assert.Equal(new[] { "************0019", "12/30", "1", "Test Card" }, new[] { d[5], d[6], d[7], d[8] });
		// The purchase's sequence number is taken from the receipt text and passed as Gn to the
		// refund.
		string gn = Regex.Match(d[4], @"Trx Seq +(\d+)").Groups[1].Value;

		d = Tr("1", 2, "12", gn);
		Assert.Equal("0", d[1]);
		Assert.Contains("Refund", d[4]);

		d = Tr("1", 3, "5");
		Assert.Equal("0", d[1]);
		Assert.Contains("Deposit", d[4]);
		Assert.Equal("1", d[7]);

		d = Tr("1", 4, "0");
		Assert.Equal("0", d[1]);
		foreach (string z in new[] { "Purchase EUR 1x", "Refund EUR 1x", "Deposit EUR 1x" }) Assert.Contains(z, d[3]);
		Assert.Contains("5.00", d[4]);
		Assert.Equal(new[] { "", "", "0", "" }, new[] { d[5], d[6], d[7], d[8] });

		// Händlerangabe mit Umlauten (Länge in UTF-8-Bytes)
		Assert.Equal("0", Tr("2", 1, "3", "", "Grüße")[1]);
	}

	[Fact]
	public void Unbekannte_Rueckbuchung_und_falsche_Version() {
		Start();
		Tr("1", 1, "1");
		string[] d = Tr("1", 2, "1", "4711");
		// ohne Beleg und Kartendaten der vorigen Zahlung
		Assert.Equal(new[] { "2101", "Transaction 4711 not found", "", "", "0" }, new[] { d[1], d[2], d[4], d[5], d[7] });
		d = Tr("3", 1, "1");
		Assert.Equal(new[] { "9999", "Falsche Datenpaketversion" }, new[] { d[1], d[2] });
	}

	[Fact]
	public void Echo_und_Ende() {
		Start();
		Send("97hallo");
		Assert.Equal("hallo", R.ReadLine());
		// eine leere Zeile beendet das Programm nicht; ein kurzer Text wird zurückgegeben
		Send("");
		Send("97x");
		string z;
		// Skips the reply to the empty line until the echo of "x" arrives, and stops at null if
		// the stream closes.
		while ((z = R.ReadLine()) != null && z != "x") { }
		Assert.Equal("x", z);
		// ein Zeichen über der Grenze eines 4096-Byte-Blocks
		string t = new string('a', 4093) + "ü" + new string('b', 10);
		Send("97" + t);
		Assert.Equal(t, R.ReadLine());
		Send("99");
		// After "99" the program closes the connection, so ReadLine returns null.
		Assert.Null(R.ReadLine());
		Assert.True(P.WaitForExit(20000));
	}

	public void Dispose() {
		// A test that fails before sending "99" leaves the process running, so it is killed here.
		if (P != null && !P.HasExited) P.Kill();
		P?.Dispose();
	}
}
