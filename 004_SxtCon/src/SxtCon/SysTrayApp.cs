using System;
using System.Windows.Forms;
using System.Net.Sockets;

namespace SxtCon {
    public class SysTrayApp : Form {
        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;

        public SysTrayApp() {
        	{
				trayMenu = new ContextMenu();
				string about = "SixTim Connector \r\nVersion "+Constants.EfcVer+"\r\n(c) 2023 EVVIRIX GmbH";
				trayMenu.MenuItems.Add(new MenuItem("Info über SXT", delegate(Object o, System.EventArgs ev) {
					// ServiceNotification together with DefaultDesktopOnly shows the box on the
					// active desktop instead of attaching it to this form.
					MessageBox.Show(about, "EVVIRIX SixTim Connector", MessageBoxButtons.OK, MessageBoxIcon.Information, 
			                    MessageBoxDefaultButton.Button1,
			                    MessageBoxOptions.ServiceNotification | MessageBoxOptions.DefaultDesktopOnly);
				} ));
			}
            trayMenu.MenuItems.Add("Beenden", OnExit);

            trayIcon = new NotifyIcon();
            trayIcon.Text = "EVVIRIX SixTim Connector " + Constants.EfcVer;
            trayIcon.Icon = Properties.Resources.Icon;
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;
        }

        private void OnExit(object sender, EventArgs e) {
            Application.Exit();
        }

        protected override void Dispose(bool isDisposing) {
            if (isDisposing) {
            }

            // The icon is disposed on every Dispose call, whatever the value of isDisposing, so it
            // leaves the tray when the form goes.
            trayIcon.Dispose();
            base.Dispose(isDisposing);
        }
	}
}
