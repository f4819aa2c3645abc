/*
 * Start writes a free port into PRIVALIN.INI, launches the program, connects until it answers, and
 * checks the greeting. Every later exchange goes through Cmd, which packs fields with
 * Fnc.ArDatPkt, sends one command line, and strips the frame from an OK reply; Pkt splits a reply
 * back into fields. Signatures are checked with Verify against the certificate that command 05
 * returns. xUnit creates a new instance for each test, so P, Fo and S belong to one test, and
 * Dispose kills whatever process is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Security;
using Util;
using Xunit;

// Startet das echte PRIVALIN.exe unter Mono (DISPLAY von xvfb-run) mit einem freien Port in PRIVALIN.INI
// und spricht es über TCP an wie die Kasse. Die virtuellen Karten startet .ci/run (stubs/VirtualCard/start.sh
// acos:1a2b3c:123456 os50:8a0001:654321 os53:0c0d0e:112233), die Tests nur die vierte Karte und FinanzOnline.
public class PrivalinTest : IDisposable
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Climbs five folders up from the build output to reach the stubs folder.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Dir, "../../../../../stubs/"));
    private Process P;
    private Process Fo;
    private Stream S;

    private static Process Run(string Exe, string Args)
    {
        return Process.Start(new ProcessStartInfo(Exe, Args) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    private void Start(string CSock = null)
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        File.WriteAllText(Path.Combine(Dir, "PRIVALIN.INI"), "[Connect]\r\nPort=" + Port + "\r\n");
        var Psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "PRIVALIN.exe") + "\"") { UseShellExecute = false };
        if (CSock != null)
            Psi.EnvironmentVariables["PCSCLITE_CSOCK_NAME"] = CSock;
        P = Process.Start(Psi);
        // Retries a refused connection 150 times at 100 ms, about 15 seconds. The 151st failure
        // passes the filter and is thrown.
        for (int i = 0; S == null; i++)
        {
            try
            {
                S = new TcpClient("127.0.0.1", Port).GetStream();
            }
            catch (SocketException) when (i < 150)
            {
                Thread.Sleep(100);
            }
        }
        // A reply that never comes makes Read throw after 60 seconds instead of hanging the test.
        S.ReadTimeout = 60000;
        Assert.Equal("PRIVALIN017", Line());
    }

    // Eine Antwortzeile bis CRLF (Monos Stacktrace in ER#LZF enthält einzelne LF)
    private string Line()
    {
        // Reads byte by byte and decodes only the whole line, so a UTF-8 character is never split.
        // ReadByte gives -1 at end of stream, and the checked cast then throws instead of looping
        // forever.
        var B = new System.Collections.Generic.List<byte>();
        while (B.Count < 2 || B[B.Count - 2] != 13 || B[B.Count - 1] != 10)
            B.Add(checked((byte)S.ReadByte()));
        return Encoding.UTF8.GetString(B.ToArray(), 0, B.Count - 2);
    }

    // Kommando senden; "OK"-Antworten werden entrahmt, Fehler kommen als "ER#LZF;..."
    private string Cmd(string Nr, params string[] Dat)
    {
        byte[] b = Encoding.UTF8.GetBytes(Nr + (Dat.Length > 0 ? Fnc.ArDatPkt(Dat) : "") + "\r\n");
        S.Write(b, 0, b.Length);
        string Kopf = Line();
        if (!Kopf.StartsWith("OK"))
            return Kopf;
        string Res = Line();
        // The header carries the reply's length in UTF-8 bytes plus the CRLF, so a "ü" counts 2.
        Assert.Equal("OK" + Fnc.StrI(Encoding.UTF8.GetByteCount(Res) + 2, 9), Kopf);
        // Drops two characters in front and three at the end of the line; for example,
        // Cmd("97hallo") returns "hallo".
        return Res.Substring(2, Res.Length - 5);
    }

    private static string[] Pkt(string Dat)
    {
        string[] F = new string[0];
        Fnc.ArPktDat(ref F, Dat);
        return F;
    }

    private static bool Verify(string ZfDa, string Data, string SgWt)
    {
        // PLAIN-ECDSA expects the signature as raw r and s concatenated, not DER.
        var Sg = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        Sg.Init(false, new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(Convert.FromBase64String(ZfDa)).GetPublicKey());
        byte[] d = Encoding.UTF8.GetBytes(Data);
        Sg.BlockUpdate(d, 0, d.Length);
        return Sg.VerifySignature(Convert.FromBase64String(SgWt));
    }

    private static byte[] Sha(string s)
    {
        return System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(s));
    }

    private static string B64Url(string s)
    {
        // Base64url without padding, as in the JWS form that command 03 is expected to produce.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Name, serial as command 04 lists it, and PIN of each virtual card. The card started as
    /// 8a0001 is listed as 008a0001.
    /// </summary>
    static readonly string[][] Karten =
    {
        new[] { "A-Trust ACOS", "1a2b3c", "123456" },
        new[] { "GlobalTrust OS50", "008a0001", "654321" },
        new[] { "GlobalTrust OS53", "0c0d0e", "112233" }
    };

    [Fact]
    public void Kommandos_ohne_Kartendienst_und_FinanzOnline()
    {
        // A card-service socket that does not exist leaves the program without any card reader.
        Start("/nonexistent/pcscd.comm");
        Assert.Equal("hallo", Cmd("97hallo"));
        // eine leere Zeile beendet das Programm nicht; ein Zeichen über der Grenze eines 4096-Byte-Blocks
        S.Write(new byte[] { 13, 10 }, 0, 2);
        Thread.Sleep(200);
        // "97" plus 4093 'a' fill 4095 bytes, so the two bytes of "ü" fall on either side of the
        // 4096-byte boundary.
        string t = new string('a', 4093) + "ü" + new string('b', 10);
        Assert.Equal(t, Cmd("97" + t));
        // Command 03 turns each string into a JWS: a fixed header, the base64url of the part
        // before the last '_', and the signature rewritten from base64 to base64url ("ab+/cd=="
        // becomes "ab-_cd").
        Assert.Equal(new[] { "eyJhbGciOiJFUzI1NiJ9." + B64Url("_R1-AT1_K1_1") + ".c2ln", "eyJhbGciOiJFUzI1NiJ9." + B64Url("_R1-AT1_K1_2") + ".ab-_cd" },
            Pkt(Cmd("03", "_R1-AT1_K1_1_c2ln", "_R1-AT1_K1_2_ab+/cd==")));
        Assert.Empty(Pkt(Cmd("04")));
        // An unknown serial puts the error in the second field and leaves the third empty.
        Assert.Equal(new[] { "1", "Zertifikat nicht gefunden !", "" }, Pkt(Cmd("06", "1", "ffff", "123456", "Testsignierung")));
        Assert.StartsWith("#01/", Cmd("02", "1", "T", "U", "P", "2", "1", "1a2b3c", "1", "KASSE-01", "a2V5", "2026-12-14", "10:00:00", "", ""));
        // Nothing listens on port 9 here, so the web service call fails and comes back as an
        // ER#LZF error.
        string Tp = Cmd("07", "1", "http://127.0.0.1:9/", "B1", "OP1", "4711", "0");
        Assert.StartsWith("ER#LZF;", Tp);
        Assert.Contains("Webservice Verbindungsaufbau nicht möglich !", Tp);
        // Command 99 ends the program.
        S.Write(Encoding.UTF8.GetBytes("99\r\n"), 0, 4);
        Assert.True(P.WaitForExit(20000));
    }

    [Fact]
    public void Karten_Liste_Zertifikat_und_Signatur()
    {
        Start();
        string[] Lst = Pkt(Cmd("04"));
        foreach (string[] k in Karten)
        {
            // A list line holds the card name padded to 20 characters, " | " and the serial.
            Assert.Contains(k[0].PadRight(20) + " | " + k[1], Lst);
            string[] Z = Pkt(Cmd("05", "1", k[1]));
            // In the reply to command 05, field 1 stays empty on success and field 2 holds the
            // base64 certificate used by Verify below.
            Assert.Equal(new[] { "1", "", k[0] }, new[] { Z[0], Z[1], Z[3] });
            foreach (string Data in new[] { "Testsignierung", "_R1-AT1_KASSE-01_17" })
            {
                string[] G = Pkt(Cmd("06", "1", k[1], k[2], Data));
                Assert.Equal("", G[1]);
                Assert.True(Verify(Z[2], Data, G[2]));
            }
        }
    }

    [Fact]
    public void Falsche_PIN_und_gezogene_Karte()
    {
        Start();
        // The first wrong PIN reports status word 63C in either case, and a repeat gives only "Pin
        // Fehler". The correct PIN still signs after both.
        Assert.Matches("^Pin Fehler 63[Cc]", Pkt(Cmd("06", "1", "008a0001", "111111", "x"))[1]);
        Assert.Equal("Pin Fehler", Pkt(Cmd("06", "1", "008a0001", "111111", "x"))[1]);
        Assert.Equal("", Pkt(Cmd("06", "1", "008a0001", "654321", "x"))[1]);

        // vierte Karte im freien Reader (Port 35966), dann gezogen
        Process Karte = Run("/usr/bin/python3", "\"" + Stubs + "VirtualCard/card.py\" os53 0d0e0f 123456 35966");
        try
        {
            Assert.True(Karte.StandardOutput.ReadLineAsync().Wait(30000));
            Assert.Equal("", Pkt(Cmd("06", "1", "0d0e0f", "123456", "x"))[1]);
        }
        finally
        {
            Karte.Kill();
            Karte.WaitForExit();
        }
        // Once the card process has ended, the serial gives the same reply as an unknown one.
        Assert.Equal(new[] { "1", "Zertifikat nicht gefunden !", "" }, Pkt(Cmd("06", "1", "0d0e0f", "123456", "x")));
    }

    [Fact]
    public void Karte_ohne_OS_Version_in_der_Liste()
    {
        // vierte Karte im freien Reader, die die Abfrage der OS-Version nur mit einem Statuswort beantwortet
        Process Karte = Run("/usr/bin/python3", "\"" + Stubs + "VirtualCard/card.py\" gt 0e0f10 123456 35966");
        try
        {
            Assert.True(Karte.StandardOutput.ReadLineAsync().Wait(30000));
            // Started only after the card is ready, so the card is present when PRIVALIN starts.
            Start();
            Assert.Contains("GlobalTrust OS53".PadRight(20) + " | 0e0f10", Pkt(Cmd("04")));
        }
        finally
        {
            Karte.Kill();
            Karte.WaitForExit();
        }
    }

    [Fact]
    public void FinanzOnline_RKDB()
    {
        Fo = Run("/usr/bin/python3", "\"" + Stubs + "FinanzOnline/fonws.py\"");
        // Waits up to 10 seconds for the FinanzOnline stub to accept connections on port 7796.
        for (int i = 0; i < 100 && !Try(() => new TcpClient("127.0.0.1", 7796).Close()); i++)
            Thread.Sleep(100);
        Start();
        // Only the function number, the serial, the Grnd field and the password vary; the last
        // field is the same fixed receipt string for every call.
        Func<int, string, string, string, string> Fon = (Fn, Sn, Grnd, Pass) => Cmd("02", "1", "TESTTID", "TESTUSER", Pass, Fn.ToString(), "1", Sn, "1", "KASSE-01", "a2V5",
            "2026-12-14", "10:00:00", Grnd, "_R1-AT1_KASSE-01_17_2026-12-14T10:00:00_6,00_5,00_0,00_7,00_0,00_U1RP_1a2b3c_fk1w4Cs/Wb4=_c2ln");
        foreach (var f in new[] { Tuple.Create(1, "1a2b3c", ""), Tuple.Create(2, "", ""), Tuple.Create(4, "1a2b3c", "2"), Tuple.Create(6, "1a2b3c", ""),
            Tuple.Create(5, "", "2"), Tuple.Create(7, "", ""), Tuple.Create(3, "", ""), Tuple.Create(9, "0c0d0e", "") })
            Assert.Equal("0/OK", Fon(f.Item1, f.Item2, f.Item3, "TESTPIN"));
        Assert.StartsWith("1001/", Fon(2, "", "", "TESTPIN"));
        Assert.Equal("0/OK", Fon(10, "", "6", "TESTPIN"));
        Assert.StartsWith("-4/", Fon(2, "", "", "falsch"));
        Fo.Kill();
        Fo.WaitForExit();
        // With the stub stopped the reply starts "#01/", as in the test without FinanzOnline, and
        // the program keeps serving commands.
        Assert.StartsWith("#01/", Fon(2, "", "", "TESTPIN"));
        Assert.Equal("x", Cmd("97x"));
    }

    private static bool Try(Action a)
    {
        try
        {
            // Any exception counts as failure, so a refused connection simply returns false.
            a();
            return true;
        }
        catch
        {
            return false;
        }
    }

    [Fact]
    public void Beleg_signiert_verkettet_Storno()
    {
        Start();
        string ZfDa = Pkt(Cmd("05", "1", "1a2b3c"))[2];
        // The AES key is the bytes 0 to 31; its base64 form goes into the receipt command.
        byte[] Key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        // Brot gives 2 and 3, so 6,00 falls under 20, Milch 5,00 under 10 and Buch 7,00 under 0;
        // together they match the Bar payment of 18. The PIN is carried inside the colon-separated
        // connection field.
        Func<string, string, string, string, string> Bel = (Ver, Gsfa, Pin, HwVk) => Cmd("01", Ver, "KASSE-01", "T1", Gsfa, "1", Convert.ToBase64String(Key),
            "1:127.0.0.1:AT1:" + Pin + ":1a2b3c", HwVk, "B1", "2026-12-14", "10:00:00", "17", "1234",
            Fnc.ArDatPkt(new[] { Fnc.ArDatPkt(new[] { "A1", "Brot", "2", "3", "20" }), Fnc.ArDatPkt(new[] { "A2", "Milch", "1", "5", "10" }), Fnc.ArDatPkt(new[] { "A3", "Buch", "1", "7", "0" }) }),
            Fnc.ArDatPkt(new[] { Fnc.ArDatPkt(new[] { "Bar", "18" }) }));
        // A wrong PIN fails the whole receipt with an ER#LZF error.
        Assert.StartsWith("ER#LZF;Pin Fehler 63", Bel("1", "1", "999999", ""));
        Assert.Contains("Falsche Datenpaketversion", Bel("2", "1", "123456", ""));

        string[] R = Pkt(Bel("1", "1", "123456", ""));
        Assert.Equal(new[] { "A2", "Milch", "1", "5", "10" }, Pkt(Pkt(R[4])[1]));
        Assert.Equal(3, Pkt(R[4]).Length);
        // The payment comes back as one row with an empty first field, "Bar", "0", "18" and "0".
        Assert.Equal(new[] { "", "Bar", "0", "18", "0" }, Pkt(Pkt(R[6]).Single()));
        string Sig = R[12];
        // The signature string appears twice: as field 12 and inside the single entry of field 11.
        Assert.Equal(Sig, Pkt(Pkt(R[11]).Single())[1]);
        string[] T = Sig.Split('_');
        Assert.Equal(new[] { "", "R1-AT1", "KASSE-01", "17", "2026-12-14T10:00:00", "6,00", "5,00", "0,00", "7,00", "0,00" }, T.Take(10));
        // The signed data is everything before the last '_', and T[13] holds the signature.
        Assert.True(Verify(ZfDa, Sig.Substring(0, Sig.LastIndexOf('_')), T[13]));
        var Aes = CipherUtilities.GetCipher("AES/CTR/NoPadding");
        // The IV is the first 16 bytes of SHA-256 over register id and receipt number ("KASSE-01"
        // + "17"). Decrypting T[10] and reading it as an unsigned big-endian number gives the
        // turnover 1234.
        Aes.Init(false, new Org.BouncyCastle.Crypto.Parameters.ParametersWithIV(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(Key), Sha("KASSE-0117").Take(16).ToArray()));
        Assert.Equal(1234, new Org.BouncyCastle.Math.BigInteger(1, Aes.DoFinal(Convert.FromBase64String(T[10]))).LongValue);
        // With an empty previous receipt, the chain value is the first 8 bytes of SHA-256 over the
        // register id alone.
        Assert.Equal(Convert.ToBase64String(Sha("KASSE-01").Take(8).ToArray()), T[12]);

        // Folgebeleg (Storno) verkettet auf die JWS-Form des vorigen; Trainingsbeleg trägt TRA
        string Jws = "eyJhbGciOiJFUzI1NiJ9." + B64Url(Sig.Substring(0, Sig.LastIndexOf('_'))) + "." + T[13].TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // A receipt with Gsfa 7 gets the previous signature as HwVk, and its T[10] holds the fixed
        // value "U1RP" instead of an encrypted counter. Gsfa 8 gets "VFJB".
        T = Pkt(Bel("1", "7", "123456", Sig))[12].Split('_');
        Assert.Equal("U1RP", T[10]);
        Assert.Equal("VFJB", Pkt(Bel("1", "8", "123456", ""))[12].Split('_')[10]);
        // The chain value is the first 8 bytes of SHA-256 over the previous receipt in JWS form.
        Assert.Equal(Convert.ToBase64String(Sha(Jws).Take(8).ToArray()), T[12]);
    }

    public void Dispose()
    {
        // The card processes are killed in their own finally blocks; only PRIVALIN and the
        // FinanzOnline stub can still be running here.
        foreach (var p in new[] { P, Fo })
            if (p != null && !p.HasExited)
                p.Kill();
    }
}
