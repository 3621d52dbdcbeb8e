// Stand-in for the client's proxy controller: the proxy core that it drives can't be had here.
// Start and Stop only print one line each.
using Shadowsocks.Model;
using System;

namespace Shadowsocks.Controller
{
	public class ShadowsocksController
	{
		public void Start()
		{
			Console.WriteLine("ShadowsocksController started: " + Constant.ROOT_URL);
		}

		public void Stop()
		{
			Console.WriteLine("ShadowsocksController stopped");
		}
	}
}
