using Shadowsocks.Controller;
using Shadowsocks.Model;
using System;
using System.Windows.Forms;

namespace Shadowsocks.View
{
	public class MenuViewController
	{
		private readonly ShadowsocksController _controller;

		private readonly NotifyIcon _notifyIcon;

		public MenuViewController(ShadowsocksController controller)
		{
			_controller = controller;
			_notifyIcon = new NotifyIcon();
			_notifyIcon.Icon = Constant.isFenratix() ? Shadowsocks.Properties.Resources.dx_ss32b : Shadowsocks.Properties.Resources.ss32b;
			_notifyIcon.ContextMenu = new ContextMenu(new MenuItem[] { new MenuItem("退出", Quit_Click) });
			_notifyIcon.Visible = true;
		}

		private void Quit_Click(object sender, EventArgs e)
		{
			_controller.Stop();
			_notifyIcon.Visible = false;
			Application.Exit();
		}
	}
}
