/*
 * Prints a text file on an OPOS receipt printer. It opens "ReceiptPrinter-1" or, if that fails,
 * "LinerlessPrinter-1". Each line of the file named by the first argument is printed according to
 * its kind: "/BMPFILE/" lines as bitmaps, "/BARCODE/" lines as barcodes with a caption, and all
 * other lines as text whose # markers become printer escape sequences. The device is opened,
 * claimed and enabled before printing, then disabled, released and closed afterwards.
 */
using System;
using System.Linq;
using oposatlLib;
using Util;

namespace Print_MT_UPOS
{
    class Program
    {
        static void Main(string[] args)
        {
            IOPOSPOSPrinter Print = new oposatlLib.MT_OposClass();

            int rc = Print.Open("ReceiptPrinter-1");
            if (rc != (int)OposConsts.OPOS_SUCCESS)
            {
                rc = Print.Open("LinerlessPrinter-1");
            }
            // Neither device name could be opened, so nothing is printed.
            if (rc != (int)OposConsts.OPOS_SUCCESS)
                return;
            Print.ClaimDevice(1000);
            Print.DeviceEnabled = true;

            int Cmd;
            int Dev;
            string BitData;
            Cmd = 102;
            Dev = 0;
            BitData = "8";//mm
            Print.DirectIO(Cmd, ref Dev, ref BitData);

            string RecPar = Fnc.FileStr(args[0]);        //引数1:印刷ファイルパス

            // CRLF is folded to CR first so that splitting on CR gives one entry per Windows line,
            // with no leftover LF at the start of the next entry.
            string RecStr = RecPar.Replace("\r\n", "\r");
            string[] Rec = RecStr.Split('\r');
            string BmpPath;

            for (int i = 0; i < Rec.Count(); i++ )
            {
                if (Rec[i].TrimStart().StartsWith("/BMPFILE/"))
                { //"BPM図印刷　Print.PrintBitmap"
                    // For "/BMPFILE/a/w/path" the split gives ["", "BMPFILE", a, w, path], so
                    // field 2 is the alignment, field 3 the width and field 4 the file path.
                    string[] RecLine = Rec[i].Split('/');
                    BmpPath = RecLine[4];
                    Print.PrintBitmap((int)OposConsts.PTR_S_RECEIPT, BmpPath, Fnc.ValI(RecLine[3]), Fnc.ValI(RecLine[2]));//ロゴの幅　ロゴの位置（左/中央など）

                }
                else if (Rec[i].TrimStart().StartsWith("/BARCODE/"))
                { //"バーコード印刷　print.PrintBarCode"
                    // After splitting on '/', field 2 is the symbology, 3 the height, 4 the width,
                    // 5 the barcode data and 6 the caption text.
                    string[] RecLine = Rec[i].Split('/');
                    Print.PrintBarCode((int)OposConsts.PTR_S_RECEIPT, RecLine[5], Fnc.ValI(RecLine[2]), Fnc.ValI(RecLine[3]), Fnc.ValI(RecLine[4]), (int)OposConsts.PTR_BC_CENTER, (int)OposConsts.PTR_BC_TEXT_NONE);
                    // The caption is printed as its own centered line after the barcode, starting
                    // with the same size reset that text lines get.
                    RecLine[6] = "\x1b|3C" + "\x1b|cA" + RecLine[6];
                    Print.PrintImmediate((int)OposConsts.PTR_S_RECEIPT, RecLine[6]);
                }
                else
                { //"他の印刷", "Print.PrintImmediate"

                    // Only lines holding "#DW" after the first character are centered here. Half
                    // of the leading whitespace is kept because each double-width character takes
                    // two columns, so eight leading spaces become four, and the line is then
                    // padded to 20 characters.
                    if (Rec[i].IndexOf("#DW") > 0)
                    { //装飾なし部分の中央寄せ
                        string sp = new string(' ', (Rec[i].Length - Rec[i].TrimStart().Length) / 2);
                        Rec[i] = sp + Rec[i].TrimStart();
                        Rec[i] = Rec[i].PadRight(20, ' ');
                    }

                    // The reset goes first so that a size setting from an earlier line does not
                    // carry over.
                    Rec[i] = "\x1b|3C" + Rec[i];                    //常に解除
                    // The longer markers "#DWH" and "#SWH" are replaced before "#DW", since "#DW"
                    // is a prefix of "#DWH" and replacing it first would leave a stray "H" behind.
                    Rec[i] = Rec[i].Replace("#DWH", "\x1b|4C");     //倍角強調
                    Rec[i] = Rec[i].Replace("#SWH", "\x1b|1C");     //倍角強調
                    Rec[i] = Rec[i].Replace("#DW", "\x1b|2C");      //倍角
                    Rec[i] = Rec[i].Replace("#DH", "\x1b|3C");      //等倍角
                    Rec[i] = Rec[i].Replace("#BO", "\x1b|[!]bC");   //ボールド
                    Rec[i] = Rec[i].Replace("#DN", "\x1b|N");       //解除
                    Rec[i] = Rec[i].Replace("#ESC", "\x1b");
                    Print.PrintImmediate((int)OposConsts.PTR_S_RECEIPT, Rec[i]);
                }
            }

            int PRN_DEV_OFFLINE, PTR_CP_OFF_SIZE;

            //オフラインフィード
            PRN_DEV_OFFLINE = 0;
            PTR_CP_OFF_SIZE = 422;
            Cmd = PTR_CP_OFF_SIZE;
            Dev = PRN_DEV_OFFLINE;
            BitData = "77";//どの位置で改行するか。
            Print.DirectIO(Cmd, ref Dev, ref BitData);

            //オフライン開放
            Print.DeviceEnabled = false;
            Print.ReleaseDevice();
            Print.Close();
        }
    }
}
