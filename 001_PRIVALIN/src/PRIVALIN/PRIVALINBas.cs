/*
 * Runs a hidden tray application that starts a Server with a TpUi window and carries receipt data
 * through packed string fields. BelDat unpacks an incoming receipt with ReadDat into item and
 * payment records. Sig then totals the items per VAT rate, builds the chained signature string and
 * has a Signer sign it. WriteDat packs the result into the reply and clears the arrays. FoTr maps
 * a packed request onto one FonHdl call, and DepFmt turns stored 'data_signature' strings into a
 * dot-separated export form. Add, Goto and Rec share BelDat's cursor (Dst, Pos), so a record must
 * be added or selected before Rec is used.
 */
using Cashregister.Smartcard;
using static FinanzOnline.RKDB;
using PCSC;
using PCSC.Iso7816;
using RegisterIntegration.Extensions;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ServiceModel;
using Util;

namespace PRIVALIN
{
    /// <summary>
    /// Hidden main form that only hosts the tray icon and ties the server's lifetime to the
    /// application: the server is created in the constructor and destroyed when the application
    /// exits.
    /// </summary>
    public class PrivalinBas : Form
    {
        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;

        public PrivalinBas()
        {

            {
                // The tray menu has two entries, an info box and exit; ServiceNotification with
                // DefaultDesktopOnly lets the info box appear although no visible form owns it.
                trayMenu = new ContextMenu();
                string about = "PRIVALIN - EVVIRIX Tool Service \r\nVersion PRIVALIN017\r\n(c)2022 EVVIRIX GmbH";
                trayMenu.MenuItems.Add("Info über PRIVALIN", delegate (object o, EventArgs ev) { MessageBox.Show(about, "EVVIRIX Tool Service", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification | MessageBoxOptions.DefaultDesktopOnly); });
            }
            // Exit calls Application.Exit, which raises ApplicationExit and so runs the
            // Srv.Destroy handler registered below.
            trayMenu.MenuItems.Add("Beenden", OnExit);


            trayIcon = new NotifyIcon();
            trayIcon.Text = "EVVIRIX Tool Service PRIVALIN017";
            trayIcon.Icon = Properties.Resources.Icon;

            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;

            // Server starten; die Oberfläche entsteht hier im UI-Thread, ihr Handle sofort, damit ShowUi per Invoke läuft
            TpUi Ui = new TpUi();
            IntPtr UiHdl = Ui.Handle;
            // TpUi bricht jedes Schließen ab (nur verbergen); beim Programmende darf es schließen, sonst endet Application.Exit nicht
            Ui.FormClosing += delegate (object o, FormClosingEventArgs e) { if (e.CloseReason == CloseReason.ApplicationExitCall) e.Cancel = false; };
            // The server is handed the UI instance; leaving through Application.Exit destroys it
            // via the handler on the next line.
            Server Srv = new Server(Ui);
            Application.ApplicationExit += delegate { Srv.Destroy(); };
        }

        protected override void OnLoad(EventArgs e)
        {
            // Hiding here, before base.OnLoad, keeps the form from ever showing although
            // Application.Run makes it the main form.
            Visible = false; // Hide form window.
            ShowInTaskbar = false; // Remove from taskbar.

            base.OnLoad(e);
        }

        private void OnExit(object sender, EventArgs e)
        {
            Application.Exit();
        }

        protected override void Dispose(bool isDisposing)
        {
            // Disposing the NotifyIcon removes it from the notification area before the form
            // itself is disposed.
            trayIcon.Dispose();
            base.Dispose(isDisposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // PrivalinBas
            // 
            this.ClientSize = new System.Drawing.Size(377, 200);
            this.Name = "PrivalinBas";
            this.ResumeLayout(false);

        }
    }


    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The message loop runs until Application.Exit; the form passed here stays invisible
            // because of OnLoad.
            Application.Run(new PrivalinBas());
        }
    }

    /// <summary>
    /// Working state of one receipt: the parsed input fields, the item (Dat) and payment (Pay)
    /// records, the per-rate totals and the output arrays that WriteDat packs.
    /// </summary>
    class BelDat
    {
        // Receipt ===============
        public string CashBoxID;          // CashBoxIdentification (Abgabeeinrichtungsnummer)
        public string TerminalID;         // TerminalIdentification (TerminalNumber)
        public int SgDi;                  // Signaturdienst
        public int Gsfa;                  // Geschäftsfall
        public string ReceiptReference;   // ReceiptReference reference for receipt issues
        public DateTime ReceiptMoment;    // RecieptMoment datetime of issuance of a receipt
        public string LfBn;               // LfBn Laufender Beleg Nummer
        public Int64 LfUz;                // LfBn Laufende Umsatzsummen Nummer
        public string UzKy;               // Umsatzzählerkennzeichen
        public string AbTy;               // Typ Authentifizierung 1 QE, 2 FISKALTRUST Token
        public string AbIp;               // IP Authentifizierung
        public string FtCi;               // ClientId fiskaltrust
        public string FtCe;               // AccessToken fiskaltrust
        public string ZfZa;               // Zertifikat ID
        public string ZfPn;               // Pin des Zertifikats
        public string ZfSn;               // Serien-Nummer des Zertifikats
        /// <summary>
        /// Holds the previous receipt's 'data_signature' string; Sig reads it for chaining and then
        /// replaces it with the new one.
        /// </summary>
        public string HwVk;               // Vorhergehende Signatur

        // Tabellen parameter UMS Kategorie 0 Kategorie 1 Kategorie 2 Kategorie 3 Umsatzsteuer Kategoriebezeichnung
        public decimal Mw1Sa;
        /// <summary>
        /// Each MwNSa holds a VAT rate and MwNWt the total ReMw collects for that rate; the rates
        /// are set in the constructor.
        /// </summary>
        public decimal Mw1Wt;
        public decimal Mw2Sa;
        public decimal Mw2Wt;
        public decimal Mw3Sa;
        public decimal Mw3Wt;
        public decimal Mw4Sa;
        public decimal Mw4Wt;
        public decimal Mw5Sa;
        public decimal Mw5Wt;

        // Interne parameter
        public BelRec[] Dat = new BelRec[0];
        /// <summary>
        /// Dat holds the item records and Pay the payment records; both start empty and grow by one
        /// element per Add.
        /// </summary>
        public BelRec[] Pay = new BelRec[0];

        public string[] ReceiptHeader;     // Kopfzeilen
        /// <summary>
        /// After Sig this refers to the same array as Dat, not a copy.
        /// </summary>
        public BelRec[] ChargeItems;      // Ausweis BelegNettoBruttoArray
        public string[] ChargeLines;      // Ausweisliste der Steuersätze
        public BelRec[] PayItems;         // Zahlungsliste
        public string[] PayLines;         // Zahlungszeilen
        public BelRec[] SigItems;         // Signaturliste
        public string[] ReceiptFooter;    // Fußzeilen
        
        public long State;                // State integer BelegStatus 1 normal, 2 stornobeleg 4 Testbeleg
        public string StateData;          // Abrechnungsdaten

        public BelDat()
        {
            ReceiptHeader = new string[0];
            ChargeItems = new BelRec[0];
            ChargeLines = new string[0];
            PayItems = new BelRec[0];
            PayLines = new string[0];
            SigItems = new BelRec[0];   
            ReceiptFooter = new string[0];

            // WriteDat emits State in decimal, which is the number in the trailing comment.
            State = 0x4154000000000000;// 4707387510509010944;
            StateData = "";
            // Default rates for the five slots; ReMw matches each item's rate against them in slot
            // order 1 to 5.
            Mw1Sa = 20M;
            Mw2Sa = 10M;
            Mw3Sa = 13M;
            Mw4Sa = 0M;
            Mw5Sa = 19M;
        }

        /// <summary>
        /// Dst 1 selects Dat; any other value, including the initial 0, makes Add and Rec work on
        /// Pay.
        /// </summary>
        public int Dst;           // Welches der beiden Arrays wirrd bearbeitet 1 = Beleg 2 = Zahlung
        /// <summary>
        /// Index into the array chosen by Dst; Rec throws IndexOutOfRangeException when Pos lies
        /// outside it, for example on a new object whose arrays are still empty.
        /// </summary>
        public int Pos;           // Ort an dem gearbeitet wird

        /// <summary>
        /// Business-case codes compared with Gsfa; Sig uses GfStorn and GfTrain to decide whether
        /// the turnover counter is encrypted.
        /// </summary>
        public int GfNorm = 1;    // GF_Standard Receipt
        public int GfNull = 2;    // GF_Nullbeleg
        public int GfStart = 3;    // GF_InbetriebnahmeOrReceiptsystemSowieUmsatzzaehlerexternTauschen Start Beleg
        public int GfEnde = 4;     // GF_Aendernr Abmelde
        public int GfMonat = 5;    // GF_MonatsbeleginklBackupaktuellerStand Monats Jahres Abschuß
        public int GfJahr = 6;     //
        public int GfStorn = 7;    // GF_StornoReceipt Stornobeleg
        public int GfTrain = 8;    // GF_TrainingsReceipt Trainingsbeleg
        public int GfNef = 9;      // GF_Nacherfassung Daten nacherfassen
        public int GfNsg = 10;      // GF_Nacherfassung Daten nacherfassen

        /// <summary>
        /// Appends a new empty BelRec to the array chosen by Dst and points Pos at it, so the next
        /// Rec access edits that record; each call copies the array once through Array.Resize.
        /// </summary>
        public void Add()
        {
            if (Dst.Equals(1))
            {
                Array.Resize(ref Dat, Dat.Length + 1);
                Dat[Dat.Length - 1] = new BelRec();
                Pos = Dat.Length - 1;
            }
            else
            {
                Array.Resize(ref Pay, Pay.Length + 1);
                Pay[Pay.Length - 1] = new BelRec();
                Pos = Pay.Length - 1;
            }
        }

        /// <summary>
        /// Empties every record and text array but keeps the scalar fields, including HwVk and
        /// State, so the chaining value survives from one receipt to the next.
        /// </summary>
        public void Clr()
        {
            Array.Resize(ref Dat, 0);
            Array.Resize(ref Pay, 0);
            Array.Resize(ref ReceiptHeader, 0);
            Array.Resize(ref ChargeItems, 0);
            Array.Resize(ref ChargeLines, 0);
            Array.Resize(ref PayItems, 0);
            Array.Resize(ref PayLines, 0);
            Array.Resize(ref SigItems, 0);
            Array.Resize(ref ReceiptFooter, 0);

        }



        public void DstBel()
        {
            Dst = 1;
        }

        public void DstPay()
        {
            Dst = 2;
        }

        public void Goto(int pPos)
        {
            Pos = pPos;
        }


        /// <summary>
        /// Reads or replaces the record at Pos in the array chosen by Dst; setting a field through
        /// Rec changes the stored record because BelRec is a class.
        /// </summary>
        public BelRec Rec
        {
            get
            {
                if (Dst.Equals(1))
                {
                    return (Dat[Pos]);
                }
                else
                {
                    return (Pay[Pos]);
                }
            }
            set
            {
                if (Dst.Equals(1))
                {
                    Dat[Pos] = value;
                }
                else
                {
                    Pay[Pos] = value;
                }
            }
        }


        // Umsätze aus dem Datenpaket in die Ausweistabellen einordnen
        public void ReMw()
        {
            // Resets all five totals, then adds Quantity × Amount of each item to the first slot
            // whose rate equals its VATRate, and any unmatched rate goes to slot 4. With the
            // default rates, an item at rate 7 with quantity 2 and amount 3.50 adds 7.00 to Mw4Wt.
            // Dst is left at 1 and Pos on the last item.
            Mw1Wt = 0;
            Mw2Wt = 0;
            Mw3Wt = 0;
            Mw4Wt = 0;
            Mw5Wt = 0;
            DstBel();
            for (int I = 0; I < Dat.Length; I++)
            {
                Goto(I);
                if (Rec.VATRate == Mw1Sa)
                    Mw1Wt += (Rec.Quantity * Rec.Amount);
                else if (Rec.VATRate == Mw2Sa)
                    Mw2Wt += Rec.Quantity * Rec.Amount;
                else if (Rec.VATRate == Mw3Sa)
                    Mw3Wt += Rec.Quantity * Rec.Amount;
                else if (Rec.VATRate == Mw4Sa)
                    Mw4Wt += Rec.Quantity * Rec.Amount;
                else if (Rec.VATRate == Mw5Sa)
                    Mw5Wt += Rec.Quantity * Rec.Amount;
                else
                    Mw4Wt += Rec.Quantity * Rec.Amount;
            }        
        }


        /// <summary>
        /// Packs each record as five fields (product number, description, quantity, amount, VAT
        /// rate) with Fnc.ArDatPkt, then packs the list of record packets; payment and signature
        /// records use the same layout, and fields they never set appear with their defaults.
        /// </summary>
        public string BelPkt(BelRec[] Dat)
        {
            string[] Fld = new string[Dat.Length];
            string[] Rec = new string[5];

            for (int I = 0; I < Dat.Length; I++)
            {
                Rec[0] = Dat[I].ProductNumber;
                Rec[1] = Dat[I].Description;
                Rec[2] = Dat[I].Quantity.ToString();
                Rec[3] = Dat[I].Amount.ToString();
                Rec[4] = Dat[I].VATRate.ToString();
                Fld[I] = Fnc.ArDatPkt(Rec);
            }
            return (Fnc.ArDatPkt(Fld));
        }

        // Belegdaten auslesen 
        public void ReadDat(string Buf)
        {
            // Input field indices: field 0 must be version "1", field 6 holds the colon-separated
            // credential string for RdCd, field 13 the item packets and field 14 the payment
            // packets.
            string[] Fld = new string[0];
            int Fd_Ver = 0;
            int Fd_CbId = 1;
            int Fd_TnId = 2;
            int Fd_Gsfa = 3;
            int Fd_SgDi = 4;
            int Fd_UzId = 5;
            int Fd_CdSt = 6;
            int Fd_HwVk = 7;
            int Fd_BlId = 8;
            int Fd_BlDa = 9;
            int Fd_BlZp = 10;
            int Fd_BlNr = 11;
            int Fd_UsZa = 12;
            int Fd_Pass = 13;
            int Fd_Pay = 14;
            // Clearing first keeps records from an earlier receipt out of this one.
            Clr();
            Fnc.ArPktDat(ref Fld, Buf);
            // Any version other than "1" aborts before any field is taken over.
            if (!Fld[Fd_Ver].Equals("1"))
            {
                throw new Exception("Falsche Datenpaketversion");
            }
            CashBoxID = Fld[Fd_CbId];
            TerminalID = Fld[Fd_TnId];
            Gsfa = Convert.ToInt32(Fld[Fd_Gsfa]);
            SgDi = Convert.ToInt32(Fld[Fd_SgDi]);
            UzKy = Fld[Fd_UzId];
            RdCd(Fld[Fd_CdSt]);
            HwVk = Fld[Fd_HwVk];
            ReceiptReference = Fld[Fd_BlId];
            // The date and time fields are joined with "T" into one string before conversion.
            ReceiptMoment = Fnc.ConvertToDateTime(Fld[Fd_BlDa] + "T" + Fld[Fd_BlZp]);
            LfBn = Fld[Fd_BlNr];
            // Convert.ToInt64 throws on a non-numeric counter, and the fields assigned above keep
            // their new values.
            LfUz = Convert.ToInt64(Fld[Fd_UsZa]);

            string[] DfPkt;
            string[] IPkt;

            DfPkt = new string[0];
            IPkt = new string[0];
            // Each item packet has five fields in BelPkt's order; Convert.ToDecimal parses
            // quantity, amount and rate with the current culture.
            Fnc.ArPktDat(ref DfPkt, Fld[Fd_Pass]);
            DstBel();
            for (int I = 0; I < DfPkt.Length; I++)
            {
                Fnc.ArPktDat(ref IPkt, DfPkt[I]);
                Add();
                Rec.ProductNumber = IPkt[0];
                Rec.Description = IPkt[1];
                Rec.Quantity = Convert.ToDecimal(IPkt[2]);
                Rec.Amount = Convert.ToDecimal(IPkt[3]);
                Rec.VATRate = Convert.ToDecimal(IPkt[4]);
            }
            // Payment packets carry only description and amount; the other BelRec fields keep
            // their defaults.
            Fnc.ArPktDat(ref DfPkt, Fld[Fd_Pay]);
            DstPay();
            for (int I = 0; I < DfPkt.Length; I++)
            {
                Fnc.ArPktDat(ref IPkt, DfPkt[I]);
                Add();
                Rec.Description = IPkt[0];
                Rec.Amount = Convert.ToDecimal(IPkt[1]);
            }
        }

        /// <summary>
        /// Splits the credential string on ':'. When token 1 is "1" it fills the type 1 fields (IP,
        /// certificate id, PIN, serial); otherwise it fills the type 2 fields (client id, token,
        /// PIN), and ZfZa and ZfSn keep whatever they held before.
        /// </summary>
        public void RdCd(string Buf)
        {
            if (Fnc.Token(Buf, 1, ":") == "1")
            {
                AbTy = "1";
                AbIp = Fnc.Token(Buf, 2, ":");
                ZfZa = Fnc.Token(Buf, 3, ":");
                ZfPn = Fnc.Token(Buf, 4, ":");
                ZfSn = Fnc.Token(Buf, 5, ":");
            }
            else
            {
                AbTy = "2";
                FtCi = Fnc.Token(Buf, 2, ":");
                FtCe = Fnc.Token(Buf, 3, ":");
                ZfPn = Fnc.Token(Buf, 4, ":");
            }
        }

        // Funktionsaufrufe an FinanzOnline
        public string FoTr(string Buf)
        {
            // Request field indices; field 0 is not read here. Fnkt picks the FonHdl call, and
            // Grnd picks the reason for failure and deregistration calls.
            string[] Fld = new string[0];
            int Fd_TnId = 1;
            int Fd_User = 2;
            int Fd_Pass = 3;
            int Fd_Fnkt = 4;
            int Fd_SeAr = 5;
            int Fd_ZfSn = 6;
            int Fd_ZfVa = 7;
            int Fd_KsId = 8;
            int Fd_UzKy = 9;
            int Fd_ErDa = 10;
            int Fd_ErZp = 11;
            int Fd_Grnd = 12;
            int Fd_MlDa = 13;

            int FkRegZtf = 1;     // Zertifikat registrieren
            int FkRegKas = 2;     // Kasse registrieren
            int FkBelChk = 3;     // Beleg prüfen
            int FkAsfZtf = 4;     // Ausfall Zertifikat
            int FkAsfKas = 5;     // Ausfall Kasse
            int FkWibZtf = 6;     // Wiederinbetriebnahme Zertifikat
            int FkWibKas = 7;     // Wiederinbetriebnahme Kasse
            // Code 9 runs the same registration call as code 1.
            int FkRegZtf2 = 9;    // Zertifikat registrieren
            int FkAbnKas = 10;    // Kasse abmelden

            int GrDiebstahl = 1;
            int GrDefekt = 2;
            int GrGeplant = 6;
            int GrSonstig = 99;

            Fnc.ArPktDat(ref Fld, Buf);
            int Fnkt = Fnc.ValI(Fld[Fd_Fnkt]);
            int Grnd = Fnc.ValI(Fld[Fd_Grnd]);

            FonHdl Fon = new FonHdl();
            Fon.TnId = Fld[Fd_TnId];
            Fon.User = Fld[Fd_User];
            Fon.Pass = Fld[Fd_Pass];
            Fon.SeAr = Fnc.ValI(Fld[Fd_SeAr]);
            Fon.ZfVa = Fnc.ValI(Fld[Fd_ZfVa]);
            Fon.ZfSn = Fld[Fd_ZfSn];
            Fon.KsId = Fld[Fd_KsId];
            Fon.UzKy = Fld[Fd_UzKy];
            Fon.MlDa = Fld[Fd_MlDa];
            Fon.ErZp = Fnc.ConvertToDateTime(Fld[Fd_ErDa] + "T" + Fld[Fd_ErZp]);

            // A reason is set only for the pairs of function and reason codes listed below; any
            // other pair leaves that FonHdl reason at its default.
            if (Fnkt == FkAsfZtf && Grnd == GrDiebstahl)
                Fon.GrZf = CertificateFailureReason.THEFT;
            if (Fnkt == FkAsfZtf && Grnd == GrDefekt)
                Fon.GrZf = CertificateFailureReason.DEFECT;
            if (Fnkt == FkAsfZtf && Grnd == GrSonstig)
                Fon.GrZf = CertificateFailureReason.OTHER;
            if (Fnkt == FkAsfKas && Grnd == GrDiebstahl)
                Fon.GrKs = CashRegisterFailureReason.THEFT;
            if (Fnkt == FkAsfKas && Grnd == GrDefekt)
                Fon.GrKs = CashRegisterFailureReason.DEFECT;
            if (Fnkt == FkAsfKas && Grnd == GrSonstig)
                Fon.GrKs = CashRegisterFailureReason.OTHER;
            if (Fnkt == FkAbnKas && Grnd == GrGeplant)
                Fon.GrAk = TerminationReason.SCHEDULED;
            if (Fnkt == FkAbnKas && Grnd == GrDefekt)
                Fon.GrAk = TerminationReason.DEFECT;

            // An unknown function code runs no call and returns the empty string.
            string Res = "";
            if (Fnkt == FkRegZtf)
                Res = Fon.RegZtf();
            if (Fnkt == FkRegKas)
                Res = Fon.RegKas();
            if (Fnkt == FkBelChk)
                Res = Fon.BelChk();
            if (Fnkt == FkAsfZtf)
                Res = Fon.AsfZtf();
            if (Fnkt == FkAsfKas)
                Res = Fon.AsfKas();
            if (Fnkt == FkWibZtf)
                Res = Fon.WibZtf();
            if (Fnkt == FkWibKas)
                Res = Fon.WibKas();
            if (Fnkt == FkRegZtf2)
                Res = Fon.RegZtf();
            if (Fnkt == FkAbnKas)
                Res = Fon.AbnKas();
            return (Res);
        }

        // Signierte Belege in das Exportformat bringen
        public string DepFmt(string Buf)
        {
            // Each element is 'data_signature' and is split at the last underscore, so underscores
            // inside the data stay with the data; an element without an underscore makes Substring
            // throw.
            string[] Fld = new string[0];
            Fnc.ArPktDat(ref Fld, Buf);
            for (int I = 0; I < Fld.Length; I++)
            {
                string Dta = Fld[I].Substring(0, Fld[I].LastIndexOf("_"));
                string Sig = Fld[I].Substring(Fld[I].LastIndexOf("_") + 1);
                // The result has three dot-separated parts: the fixed header literal, the
                // base64url data and the base64url-encoded signature text.
                Fld[I] = "eyJhbGciOiJFUzI1NiJ9." + Fnc.StringToB64Url(Dta) + "." + Fnc.B64UrlEncode(Sig);
            }
            return (Fnc.ArDatPkt(Fld));
        }

        // Beleg signieren (RKSV): Signaturdaten bilden, mit der Karte signieren, Antwort füllen
        public void Sig(Signer Sgn)
        {
            // Order of steps: totals via ReMw, counter value, chaining value, signed string, then
            // the output arrays. HwVk must hold the previous 'data_signature' string, or be empty
            // for the first receipt.
            var Sha = new System.Security.Cryptography.SHA256Managed();
            ReMw();
            // Cancellation and training receipts put a base64 text marker in place of the counter;
            // all other business cases encrypt LfUz.
            string Uz = Fnc.StringToB64(Gsfa == GfStorn ? "STO" : "TRA");
            if (Gsfa != GfStorn && Gsfa != GfTrain)
            {
                // AES in CTR mode, keyed with the base64-decoded UzKy; the IV is the first 16
                // bytes of SHA-256 over CashBoxID followed by LfBn, so each receipt number gives
                // its own counter block.
                var Aes = Org.BouncyCastle.Security.CipherUtilities.GetCipher("AES/CTR/NoPadding");
                Aes.Init(true, new Org.BouncyCastle.Crypto.Parameters.ParametersWithIV(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(Convert.FromBase64String(UzKy)),
                    Sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(CashBoxID + LfBn)).Take(16).ToArray()));
                Uz = Convert.ToBase64String(Aes.DoFinal(Fnc.EncodeUmsatz(LfUz)));
            }
            // Verkettungswert: über die JWS-Form der vorigen Signatur, beim ersten Beleg über die Kassen-ID
            string[] Vk = new string[] { CashBoxID };
            // DepFmt expects a packed list, so the single previous value is packed, converted and
            // unpacked again into Vk.
            if (!string.IsNullOrEmpty(HwVk))
                Fnc.ArPktDat(ref Vk, DepFmt(Fnc.ArDatPkt(new string[] { HwVk })));
            // Fields are joined with '_', and the first element starts with '_', so the string
            // begins with an underscore. Totals use two decimals with a comma, so 12.5 becomes
            // "12,50". The last element is base64 of the first 8 bytes of SHA-256 over Vk[0].
            string Dta = string.Join("_", new string[] { "_R1-" + ZfZa, CashBoxID, LfBn, ReceiptMoment.ToString("yyyy-MM-ddTHH:mm:ss") }
                .Concat(new decimal[] { Mw1Wt, Mw2Wt, Mw3Wt, Mw4Wt, Mw5Wt }.Select(x => x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')))
                .Concat(new string[] { Uz, ZfSn, Convert.ToBase64String(Sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Vk[0])).Take(8).ToArray()) }));
            Sgn.ZfSn = ZfSn;
            Sgn.ZfPn = ZfPn;
            Sgn.Sig(Dta);
            // A signer error aborts before any output array or HwVk changes.
            if (Sgn.Err != "")
                throw new Exception(Sgn.Err);
            // The output arrays take the current record arrays by reference; WriteDat packs them
            // before Clr empties them.
            ChargeItems = Dat;
            PayItems = Pay;
            SigItems = new BelRec[] { new BelRec() };
            SigItems[0].Description = Dta + "_" + Sgn.SgWt;
            // Storing the new value lets the next Sig on the same object chain to this receipt.
            HwVk = SigItems[0].Description;
        }

        // Belegdaten schreiben
        public string WriteDat()
        {
            // The reply has 13 fields in this fixed order, and field 0 is always "1".
            int Fd_Ver = 0;
            int Fd_CbId = 1;
            int Fd_TnId = 2;
            int Fd_Head = 3;
            int Fd_ChIt = 4;
            int Fd_ChLn = 5;
            int Fd_PyIt = 6;
            int Fd_PyLn = 7;
            int Fd_Foot = 8;
            int Fd_Stat = 9;
            int Fd_StDa = 10;
            int Fd_SgIt = 11;
            int Fd_HwVk = 12;
            string[] Fld = new string[13];
            Fld[Fd_Ver] = "1";
            Fld[Fd_CbId] = CashBoxID;
            Fld[Fd_TnId] = TerminalID;
            Fld[Fd_Head] = Fnc.ArDatPkt(ReceiptHeader);
            Fld[Fd_ChIt] = BelPkt(ChargeItems);
            Fld[Fd_ChLn] = Fnc.ArDatPkt(ChargeLines);
            Fld[Fd_PyIt] = BelPkt(PayItems);
            Fld[Fd_PyLn] = Fnc.ArDatPkt(PayLines);
            Fld[Fd_Foot] = Fnc.ArDatPkt(ReceiptFooter);
            Fld[Fd_Stat] = State.ToString();
            Fld[Fd_StDa] = StateData;
            Fld[Fd_SgIt] = BelPkt(SigItems);
            Fld[Fd_HwVk] = HwVk;
            // Clr runs after every field is packed, so the arrays are empty again once the reply
            // string is returned, while HwVk and State remain.
            Clr();
            return (Fnc.ArDatPkt(Fld));
        }
    }

    /******************************************************
     * BelRec
     *
     * Parameterblock 
     * 
     * ****************************************************/
    class BelRec
    {
        /// <summary>
        /// BelRec is used for items, payments and signature entries; only ProductNumber gets a
        /// non-null default, and Description stays null until it is set.
        /// </summary>
        public string ProductNumber;
        public string Description;
        public decimal Quantity;
        public decimal VATRate;
        public decimal Amount;




        public BelRec()
        {
            ProductNumber = "";
        }
    }
}
