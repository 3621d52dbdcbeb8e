using Shadowsocks.Controller;
using Shadowsocks.Model;
using Shadowsocks.View;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shadowsocks.Tests
{
	public class LinkCheckerTests
	{
		// Runs the check window as Program does, with the check URLs pointed at the local server;
		// true when the window closed by itself within the time allowed.
		private static bool RunCheck(string checkUrls)
		{
			Constant.ROOT_URL = null;
			Environment.SetEnvironmentVariable("LINKCHECKER_URLS", checkUrls);
			// On its own thread, so that a check that never ends (an error box left open) fails the test instead of hanging it.
			Thread ui = new Thread(() => Application.Run(new LinkChecker(new ShadowsocksController()))) { IsBackground = true };
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			return ui.Join(15000);
		}

		private static string Lines(string[] hostMain, string[] hostBackup)
		{
			return LoopbackServer.Encrypt("{\"hostMain\":[\"" + string.Join("\",\"", hostMain) + "\"],\"hostBackup\":[\"" + string.Join("\",\"", hostBackup) + "\"]}");
		}

		[Fact]
		public void WorkingMainHost_BecomesRootUrl()
		{
			string lines = null;
			using (LoopbackServer server = new LoopbackServer(path => path == "/lines" ? lines : path == "/main/log/report" ? "ok" : null))
			{
				lines = Lines(new[] { LoopbackServer.DeadUrl(), server.Url + "/main" }, new[] { server.Url + "/backup" });

				TextWriter console = Console.Out;
				StringWriter output = new StringWriter();
				Console.SetOut(output);
				try
				{
					Assert.True(RunCheck(LoopbackServer.DeadUrl() + "/lines," + server.Url + "/lines"));
				}
				finally
				{
					Console.SetOut(console);
				}
				Assert.Equal(server.Url + "/main", Constant.ROOT_URL);
				// The check window closing itself must leave the started controller running.
				Assert.DoesNotContain("stopped", output.ToString());
			}
		}

		[Fact]
		public void MainHostsDown_BackupThatAnswersBecomesRootUrl()
		{
			string lines = null;
			using (LoopbackServer server = new LoopbackServer(path =>
			{
				switch (path)
				{
					case "/lines": return lines;
					case "/main/log/report": return "maintenance";
					case "/backup/log/report":
						Thread.Sleep(500); // answers after the dead backup has failed
						return "ok";
					default: return null;
				}
			}))
			{
				lines = Lines(new[] { LoopbackServer.DeadUrl(), server.Url + "/main" }, new[] { LoopbackServer.DeadUrl(), server.Url + "/backup" });

				Assert.True(RunCheck(server.Url + "/lines"));
				Assert.Equal(server.Url + "/backup", Constant.ROOT_URL);
			}
		}
	}
}
