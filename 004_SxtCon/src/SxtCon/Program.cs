using System;
using System.Windows.Forms;

namespace SxtCon {
	static class Program {
		[STAThread]
		static void Main() {
			using (new SysTrayApp()) {
				Server srv = new Server();
				Application.Run();
				srv.Destroy();
			}
		}
	}
}
