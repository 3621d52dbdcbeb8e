using Shadowsocks.Controller;
using Shadowsocks.View;
using System;
using System.Windows.Forms;

namespace Shadowsocks
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			ShadowsocksController controller = new ShadowsocksController();
			new LinkChecker(controller).Show();
			// No main form: LinkChecker closes itself once a line is found; ShowError and the tray menu's 退出 end the program.
			Application.Run();
		}
	}
}
