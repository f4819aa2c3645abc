/*
 * Hosts a web page in a WebBrowser inside a form and relays messages both ways. The page calls
 * public methods of this form, chiefly notify, through ObjectForScripting. The form answers by
 * evaluating window.postMessage with camel-case JSON built from the PosMessage classes. Events
 * from the page fill the TpiDat object Bel with basket items, vouchers and flags. ShowUi drives a
 * session: it loads Bel.TpUrl, pumps messages while waiting for the "ready" and "showGui" events,
 * sends a commit or show message, and only then shows the form. An application-wide message filter
 * collects typed characters as barcode scans while ActivateScan allows it, and Sci forwards each
 * scan to the page as one event.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace PRIVALIN
{
    /// <summary>
    /// ObjectForScripting needs a COM-visible class, and this one lets the page's script reach the
    /// form's public members.
    /// </summary>
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    [ComVisible(true)]

    public class TpUi : Form, IMessageFilter
    {
        /// <summary>
        /// ShowUi replaces this browser whenever the URL changes, so every use reads the field
        /// anew.
        /// </summary>
        private WebBrowser touchpointBrowser = null;
        /// <summary>
        /// Bel must be assigned before ShowUi or any basket event, because notify and ShowUi use it
        /// directly.
        /// </summary>
        public TpiDat Bel;
        /// <summary>
        /// The page's ready and showGui events set these flags, and ShowUi polls them.
        /// </summary>
        public bool WebserviceReady;
        public bool BrowserVisible;
        /// <summary>
        /// Holds the URL the current browser was built for. It is cleared after a failed ShowUi so
        /// that the next call rebuilds the browser.
        /// </summary>
        string AktUrl = "";
        /// <summary>
        /// Scan state: 0 is off, 1 is armed and waiting for a first character, and 2 is collecting
        /// into ScanDat until Sci finishes.
        /// </summary>
        public int ActivateScan = 0;
        public string ScanDat = "";
        public DateTime ScanStart;
        /// <summary>
        /// Win32 message numbers. Only WM_KEYDOWN and WM_CHAR are checked below.
        /// </summary>
        const int WM_KEYDOWN = 0x0100;
        const int WM_KEYUP = 0x0101;
        const int WM_CHAR = 0x0102;
        const int WM_LEFTMOUSEDOWN = 0x201;
        const int WM_LEFTMOUSEUP = 0x202;
        const int WM_LEFTMOUSEDBL = 0x203;

        public TpUi()
        {
            InitializeComponent();
            // Page script reaches this form's public methods through this object.
            touchpointBrowser.ObjectForScripting = this;
            // The filter sees messages for the whole application, so it is removed when the form
            // closes.
            Application.AddMessageFilter(this);
            FormClosed += delegate { Application.RemoveMessageFilter(this); };
        }

        public void closeform()
        {
        }

        public bool PreFilterMessage(ref Message m)
        {
            // Enter is swallowed during collection, because returning true stops dispatch and the
            // page never gets it. Moving ScanStart a day back also ends Sci's wait.
            if (m.Msg == WM_KEYDOWN && m.WParam.ToInt32() == (int)Keys.Enter && ActivateScan == 2)
            {
                ScanStart = DateTime.Now.AddDays(-1); // Force start
                return true;
            }

            if (m.Msg == WM_CHAR)
            {
                // The first character of a scan starts Sci on a new thread, which hands Sci back
                // to the UI thread. Its wait loop pumps messages there, so later characters still
                // reach this filter. The same first character falls through to the collection step
                // below, so it is kept too.
                if (ActivateScan == 1)
                {
                    ActivateScan = 2;
                    ScanStart = DateTime.Now;

                    new System.Threading.Thread(new System.Threading.ThreadStart(Sci)).Start();

                }

                // Only codes 32..255 of a scan are collected. The characters still pass on to the
                // page, because the method returns false.
                if (ActivateScan == 2 && m.WParam.ToInt32() >= 32 && m.WParam.ToInt32() <= 255)
                {
                    ScanDat = ScanDat + Convert.ToChar(m.WParam.ToInt32()).ToString();
                    return false;
                }

                return false;
            }

            // Every other message is left to normal dispatch.
            return false;
        }

        /// <summary>
        /// Waits until 1.5 s have passed since ScanStart, or less if Enter came first. It then
        /// re-arms unless scanning was stopped meanwhile, logs the scan and posts it to the page
        /// as one DeviceDataEvent.
        /// </summary>
        public void Sci()
        {
            // Sci runs on a worker thread when PreFilterMessage starts it, so it re-invokes itself
            // on the UI thread and returns. The worker blocks in Invoke until the UI-thread run
            // ends.
            if (touchpointBrowser.InvokeRequired)
            {
                Invoke(new DlgSci(Sci));
                return;
            }

            while (DateTime.Now.Subtract(ScanStart).TotalSeconds < 1.5)
            {
                Application.DoEvents();
            }

            // Re-arms only if nothing stopped scanning during the wait; a 0 set by stopDevice or
            // HideGui is kept.
            if (ActivateScan == 2)
                ActivateScan = 1;

            Util.Fnc.StrFile(ScanDat, Util.Fnc.AppPath() + @"EvScan.log");
            // Forward Event 
            string[] s = { "window.postMessage(" + "{\"eventIdentifier\": \"DeviceDataEvent\"," +
                "\"device\": \"BARCODE_SCANNER\", \"data\": " + JsonConvert.ToString(ScanDat) + "}, \"*\");" };
            // JsonConvert.ToString quotes and escapes ScanDat, so a scan such as ab"c becomes
            // "ab\"c" and the evaluated script stays valid.
            touchpointBrowser.Document.InvokeScript("eval", s);

            // Cleared only after posting, so the next scan starts empty.
            ScanDat = "";
        }

        /// <summary>
        /// Page script calls this with one JSON event. The checks are separate ifs rather than a
        /// chain, each comparing the "event" value, and an unknown event changes nothing.
        /// </summary>
        public void notify(String json) {

            JObject rss = (JObject)JsonConvert.DeserializeObject(json);

            if (string.Compare((string)rss["event"], "ready") == 0)
            {
                WebserviceReady = true;
            }
            if (string.Compare((string)rss["event"], "startDevice") == 0) {
                ActivateScan = 1;
            }

            // stopDevice is honored only for the barcode scanner, and only when the current URL
            // contains "refund//reason" after its first character. Otherwise scanning stays armed.
            if (string.Compare((string)rss["event"], "stopDevice") == 0 &&
                string.Compare((string)rss["device"], "BARCODE_SCANNER") == 0 &&
                touchpointBrowser.Url.AbsoluteUri.IndexOf("refund//reason") > 0)
            {
                ActivateScan = 0;
            }
            if (string.Compare((string)rss["event"], "showGui") == 0)
            {
                // Drops the border and sets the flag that ends ShowUi's second wait.
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                BrowserVisible = true;
            }
            if (string.Compare((string)rss["event"], "hideGui") == 0)
            {
                HideGui();
            }
            
            if (string.Compare((string)rss["event"], "printVoucher") == 0)
            {
                // Replaces any earlier voucher text with Util.Fnc.StringToB64 of the data field.
                Bel.PrintVoucher = Util.Fnc.StringToB64((string)rss["data"]);
            }
            
            if (string.Compare((string)rss["event"], "addToBasket") == 0 )
            {
                // REWARD items carry ean, description and amount on basketItem itself and get VAT
                // 0. Other items keep these under basketItem.product, with amount and tax in
                // product.price and the description passed through Util.Fnc.UnitoUTF8. Both kinds
                // write Quantity 0 to the entry that Bel.Pos names after Bel.Add().
                if ((string)rss["basketItem"]["type"] == "REWARD")
                {
                    JToken itm = rss["basketItem"];

                    Bel.BasketId = (string)rss["basketId"];
                    Bel.Add();
                    Bel.Basket[Bel.Pos].Pid = (string)rss["basketItem"]["id"];
                    Bel.Basket[Bel.Pos].ProductNumber = (string)itm["ean"];
                    Bel.Basket[Bel.Pos].Description = (string)itm["description"];
                    Bel.Basket[Bel.Pos].Amount = (decimal)itm["amount"];
                    Bel.Basket[Bel.Pos].Quantity = 0;
                    Bel.Basket[Bel.Pos].VATRate = 0;
                }
                else
                {
                    JToken itm = rss["basketItem"]["product"];

                    Bel.BasketId = (string)rss["basketId"];
                    Bel.Add();
                    Bel.Basket[Bel.Pos].Pid = (string)rss["basketItem"]["id"];
                    Bel.Basket[Bel.Pos].ProductNumber = (string)itm["ean"];
                    Bel.Basket[Bel.Pos].Description = Util.Fnc.UnitoUTF8((string)itm["description"]);
                    Bel.Basket[Bel.Pos].Amount = (decimal)itm["price"]["amount"];
                    Bel.Basket[Bel.Pos].Quantity = 0;
                    Bel.Basket[Bel.Pos].VATRate = (decimal)itm["price"]["tax"];
                }
            }

            if (string.Compare((string)rss["event"], "basketCommitted") == 0)
            {
                JToken ebasket = rss["basket"];

                // Only a committed basket clears Bel and requests vouchers, sending one GetVoucher
                // message per link in each item's vouchers array. VoucherWait rises once per
                // request and falls once per voucherHtml reply, so two links raise it by 2 and
                // both replies bring it back.
                if ((bool)ebasket["committed"])
                {
                    // ready for approval and signature
                    Bel.Clr();
                    foreach (JToken jitm in ebasket["basketItems"])
                    {
                        foreach (JToken vouchers in jitm["vouchers"])
                        {
                            Bel.VoucherWait = Bel.VoucherWait + 1; // count issued Vouchers
                            SendMessageGetVoucher((string)vouchers["link"]);
                        }
                    }
                }
            }

            if (string.Compare((string)rss["event"], "voucherHtml") == 0)
            {
                // The converter picks the event type from the "event" field, and for voucherHtml
                // it yields a VoucherHtmlEvent.
                VoucherHtmlEvent veh = (VoucherHtmlEvent)JsonConvert.DeserializeObject<PosEvent>(json, new PosEventJsonConverter());

                Bel.Add();
                // The voucher is stored as a basket entry whose ProductNumber is ":VOUCHER:"
                // followed by StringToB64 of the HTML. printerName, when present, goes into
                // Description.
                Bel.Basket[Bel.Pos].ProductNumber = ":VOUCHER:" + Util.Fnc.StringToB64(veh.VoucherHtml);

                if ((string)rss["printerName"] != null) Bel.Basket[Bel.Pos].Description = (string)rss["printerName"];

                Bel.VoucherWait = Bel.VoucherWait - 1; // count issued Vouchers

            }
        }

        public delegate void DlgHideGui();
        public delegate void DlgSci();
        /// <summary>
        /// Handlers wired in InitializeComponent with empty bodies, so navigation and new windows
        /// go ahead unchanged.
        /// </summary>
        public void CheckNavigate(object sender, WebBrowserNavigatingEventArgs e)
        {
        }

        public void CheckNewWin(object sender, CancelEventArgs e)
        {
        }

        public void DocComp(object sender,
            WebBrowserDocumentCompletedEventArgs e)
        {
        }
        /// <summary>
        /// Marshals to the UI thread, then stops scanning and hides the form without disposing the
        /// browser.
        /// </summary>
        public void HideGui()
        {
            if (touchpointBrowser.InvokeRequired)
            {
                Invoke(new DlgHideGui(HideGui));
                return;
            }

            ActivateScan = 0;
            this.Hide();
            BrowserVisible = false;
        }

        /// <summary>
        /// SendMessage serializes this as eventIdentifier BasketGetVoucherEvent plus voucherUrl.
        /// </summary>
        public void SendMessageGetVoucher(string voucherUrl)
        {
            GetVoucherMessage posmsg = new GetVoucherMessage
            {
                VoucherUrl = voucherUrl,
            };

            SendMessage(posmsg);
        }
        
        public delegate void DlgShowUi();
        /// <summary>
        /// Rebuilds the browser when the URL changes. Every call loads the page again, so a fresh
        /// "ready" is awaited. Ready and showGui share one 16 s budget counted from Startz.
        /// Example: ready after 10 s leaves 6 s for showGui.
        /// </summary>
        public void ShowUi()
        {
            if (touchpointBrowser.InvokeRequired)
            {
                Invoke(new DlgShowUi(ShowUi));
                return;
            }

            // A rebuild attaches a fresh WebBrowser through InitializeComponent, which also resets
            // the form's properties. ObjectForScripting must then be set again on the new control.
            if (AktUrl != Bel.TpUrl)
            {
                touchpointBrowser.Dispose();
                InitializeComponent();
                touchpointBrowser.ObjectForScripting = this;
                AktUrl = Bel.TpUrl;
            }

            // Reset before navigating, so a ready flag left by an earlier page does not skip the
            // wait.
            WebserviceReady = false;
            touchpointBrowser.Navigate(Bel.TpUrl);

            PosMessage posmsg;

            // Bel.CommitBasket chooses which message is sent once the page is ready.
            if (Bel.CommitBasket)
            {
                posmsg = new CommitBasketMessage
                {
                    BasketId = Bel.BasketId,
                    OperatorId = Bel.OperatorId,
                    CommittedAt = DateTimeOffset.Now
                };
            }
            else
            {
                posmsg = new ShowUserInterfaceMessage
                {
                    ShortcutOrEan = Bel.ShortcutOrEan,
                    RetailerTransactionId = Bel.RetailerTransactionId,
                    OperatorId = Bel.OperatorId,
                    BasketId = Bel.BasketId
                };
            }

            BrowserVisible = false;
            DateTime Startz = DateTime.Now;
            while (WebserviceReady == false & DateTime.Now.Subtract(Startz).TotalSeconds < 16)
            {
                Application.DoEvents();
            }

            // If ready never came, nothing is sent. The second loop then ends at once, because the
            // shared 16 s are already used up.
            if (WebserviceReady)
            {
                SendMessage(posmsg);
            }

            while (BrowserVisible == false & DateTime.Now.Subtract(Startz).TotalSeconds < 16)
            {
                Application.DoEvents();
            }

            // Fails when showGui did not arrive in time. Clearing AktUrl makes the next call
            // rebuild the browser.
            if (BrowserVisible == false)
            {
                AktUrl = "";
                throw new System.Exception("Webservice Verbindungsaufbau nicht möglich !");
            }

            this.Show();
            // TopMost is set and cleared around Focus and BringToFront, which raises the window
            // without leaving it always on top.
            TopMost = true;
            this.Focus();
            this.BringToFront();
            TopMost = false;
        }

        /// <summary>
        /// The camel-case resolver turns property names such as EventIdentifier into
        /// eventIdentifier, so a GetVoucherMessage becomes an object with eventIdentifier and
        /// voucherUrl fields. That object is evaluated as the argument of window.postMessage with
        /// target "*".
        /// </summary>
        public void SendMessage(PosMessage posMessage)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            string jsonString = JsonConvert.SerializeObject(posMessage, settings);

            string[] s = { "window.postMessage(" + jsonString + ", \"*\");" };
            touchpointBrowser.Document.InvokeScript("eval", s);
        }

        /// <summary>
        /// Every close request is cancelled and the form only hides, so later ShowUi calls reuse
        /// this instance and its browser.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
            BrowserVisible = false;
        }

        /// <summary>
        /// Both the constructor and ShowUi's rebuild call this. Each call creates and adds a new
        /// browser and wires the three handlers to it.
        /// </summary>
        private void InitializeComponent()
        {
            touchpointBrowser = new WebBrowser();
            this.SuspendLayout();
            touchpointBrowser.Dock = DockStyle.Fill;
            touchpointBrowser.Location = new Point(0, 0);
            touchpointBrowser.MinimumSize = new Size(20, 20);
            touchpointBrowser.Name = "touchpointBrowser";
            touchpointBrowser.Size = new Size(1084, 661);
            touchpointBrowser.TabIndex = 0;
            ClientSize = new Size(1084, 661);
            this.Controls.Add(touchpointBrowser);
            this.Name = "TouchpointUI";
            this.Text = "EVVIRIX Touchpoint Webservice";
            WindowState = FormWindowState.Maximized;
            this.ResumeLayout(false);
            touchpointBrowser.Navigating += new WebBrowserNavigatingEventHandler(CheckNavigate);
            touchpointBrowser.NewWindow += new CancelEventHandler(CheckNewWin);
            touchpointBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(DocComp);
        }
    }

    /// <summary>
    /// String values sent as eventIdentifier, one per PosMessage subclass.
    /// </summary>
    [Serializable]
    public class PosMessageType
    {
        public const String SHOW_UI = "ShowUserInterfaceEvent";
        public const String COMMIT_BASKET = "BasketCommitEvent";
        public const String GET_VOUCHER = "BasketGetVoucherEvent";
    }

    /// <summary>
    /// Each subclass fixes its event identifier in its constructor, and outside code cannot change
    /// it because the setter is private.
    /// </summary>
    [Serializable]
    public abstract class PosMessage
    {
        [DataMember(Name = "eventIdentifier")]
        public String EventIdentifier { get; private set; }

        public PosMessage(String eventIdentifier)
        {
            EventIdentifier = eventIdentifier;
        }

    }

    [Serializable]
    public class CommitBasketMessage : PosMessage
    {
        [DataMember(Name = "basketId")]
        public String BasketId { get; set; }
        [DataMember(Name = "operatorId")]
        public String OperatorId { get; set; }
        [DataMember(Name = "committedAt")]
        public DateTimeOffset CommittedAt { get; set; }

        public CommitBasketMessage() : base(PosMessageType.COMMIT_BASKET) { }
    }

    [Serializable]
    public class ShowUserInterfaceMessage : PosMessage
    {
        [DataMember(Name = "shortcutOrEan")]
        public String ShortcutOrEan { get; set; }
        [DataMember(Name = "retailerTransactionId")]
        public String RetailerTransactionId { get; set; }
        [DataMember(Name = "operatorId")]
        public String OperatorId { get; set; }
        [DataMember(Name = "basketId")]
        public String BasketId { get; set; }

        public ShowUserInterfaceMessage() : base(PosMessageType.SHOW_UI) { }
    }

    [Serializable]
    public class GetVoucherMessage : PosMessage
    {
        [DataMember(Name = "voucherUrl")]
        public String VoucherUrl { get; set; }

        public GetVoucherMessage()
            : base(PosMessageType.GET_VOUCHER)
        {
        }
    }

    /// <summary>
    /// Event names the converter recognizes; only voucherHtml yields an object.
    /// </summary>
    public class PosEventType
    {
        public const String VOUCHER_HTML = "voucherHtml";
        public const String ERROR = "error";
    }

    [Serializable]
    public abstract class PosEvent
    {
        [DataMember(Name = "event")]
        public String EventName { get; private set; }

        public PosEvent(String eventName)
        {
            EventName = eventName;
        }
    }

    /// <summary>
    /// Its properties are filled from the voucherHtml JSON by name, and the constructor sets
    /// EventName.
    /// </summary>
    public class VoucherHtmlEvent : PosEvent
    {
        [DataMember(Name = "voucherUrl")]
        public String VoucherUrl { get; set; }
        [DataMember(Name = "successful")]
        public bool Successful { get; set; }
        [DataMember(Name = "voucherHtml")]
        public String VoucherHtml { get; set; }
        public VoucherHtmlEvent()
            : base(PosEventType.VOUCHER_HTML)
        {
        }
    }
  
    /// <summary>
    /// Used for reading only: ReadJson picks the concrete PosEvent type from the "event" field, and
    /// WriteJson throws NotSupportedException.
    /// </summary>
    public class PosEventJsonConverter : JsonConverter
    {
        public override Boolean CanConvert(Type objectType)
        {
            return typeof(PosEvent).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jsonObject = JObject.Load(reader);
            String eventName = jsonObject["event"].Value<String>();

            switch (eventName)
            {
                case PosEventType.VOUCHER_HTML:
                    return jsonObject.ToObject<VoucherHtmlEvent>();

                // error and any unknown name give null, so a caller that casts the result gets
                // null for them.
                case PosEventType.ERROR:
                default:
                    return null;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

}
