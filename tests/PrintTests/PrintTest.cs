/*
 * Two tests set OPOS_DEVICES for each run and compare the whole output. The default device name
 * must produce every call from Open to Close. A list naming only LinerlessPrinter-1 must make the
 * program open that device. An empty list must leave nothing printed. The third test calls
 * Util.Fnc of the print program directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Startet Print_MT_UPOS.exe mit dem Ersatzdrucker (stubs/oposatlLib) und prüft das Papier (stdout).
public class PrintTest
{
    /// <summary>
    /// Each plain line of Bon matches one PrintImmediate in the expected output. The /BMPFILE/ line
    /// gives PrintBitmap with its -2 and 200 in another order, and the /BARCODE/ line gives a
    /// PrintBarCode plus a PrintImmediate for its text.
    /// </summary>
    const string Bon = "Shop\r\n      #DWTOTAL  12,50\r\n#DWHDanke#DN\r\n#BOBold#DN\r\n"
        + "/BMPFILE/-2/200/logo.bmp\r\n/BARCODE/110/60/2/4711/47 11";

    static string Run(string Dev)
    {
        string Datei = Path.GetTempFileName();
        File.WriteAllText(Datei, Bon);
        string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Print_MT_UPOS.exe");
        var Psi = new ProcessStartInfo("mono", "\"" + Exe + "\" \"" + Datei + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        // Removes any inherited value, so null means the stub falls back to ReceiptPrinter-1.
        Psi.EnvironmentVariables.Remove("OPOS_DEVICES");
        if (Dev != null)
        {
            Psi.EnvironmentVariables["OPOS_DEVICES"] = Dev;
        }
        try
        {
            using (Process P = Process.Start(Psi))
            {
                // Reading starts before the wait so that a full pipe cannot stall the child. On
                // timeout the child is killed and whatever it printed so far is compared.
                var Out = P.StandardOutput.ReadToEndAsync();
                if (!P.WaitForExit(30000))
                {
                    P.Kill();
                }
                return Out.Result.Replace("\r", "");
            }
        }
        finally
        {
            File.Delete(Datei);
        }
    }

    [Fact]
    public void DrucktBonAufBondrucker()
    {
        Assert.Equal(string.Join("\n",
            "Open ReceiptPrinter-1",
            "ClaimDevice 1000",
            "DeviceEnabled True",
            "DirectIO 102 0 8",
            "PrintImmediate 2 ESC|3CShop",
            "PrintImmediate 2 ESC|3C   ESC|2CTOTAL  12,50  ",
            "PrintImmediate 2 ESC|3CESC|4CDankeESC|N",
            "PrintImmediate 2 ESC|3CESC|[!]bCBoldESC|N",
            "PrintBitmap 2 logo.bmp 200 -2",
            "PrintBarCode 2 4711 110 60 2 -2 -11",
            "PrintImmediate 2 ESC|3CESC|cA47 11",
            "DirectIO 422 0 77",
            "DeviceEnabled False",
            "ReleaseDevice",
            "Close",
            ""), Run(null));
    }

    [Fact]
    public void WeichtAufLinerlessAusOderDrucktNichts()
    {
        Assert.StartsWith("Open LinerlessPrinter-1\nClaimDevice 1000\n", Run("LinerlessPrinter-1"));
        // An empty list matches no device name, so every Open fails and nothing reaches stdout.
        Assert.Equal("", Run(""));
    }

    // Util.Fnc des Druckprogramms: Pakete mit Nicht-ASCII-Text, binäres Base64
    [Fact]
    public void FncPaketeUndBase64()
    {
        string[] Dat = new string[0];
        Util.Fnc.ArPktDat(ref Dat, Util.Fnc.ArDatPkt(new[] { "領収書 Grüße", "x" }));
        Assert.Equal(new[] { "領収書 Grüße", "x" }, Dat);
        Assert.Equal("\u00ff\u0080A", Util.Fnc.Base64ToBin(Convert.ToBase64String(new byte[] { 0xff, 0x80, 0x41 })));
    }
}
