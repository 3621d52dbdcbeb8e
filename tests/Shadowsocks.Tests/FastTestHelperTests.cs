using Shadowsocks.Controller;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Shadowsocks.Tests
{
	public class FastTestHelperTests
	{
		// Starts the helper, runs then (if any), and returns the reports that came within the time allowed.
		private static List<FastTestArgs> Run(FastTestHelper helper, System.Action then, int expected, int timeoutMs)
		{
			ConcurrentQueue<FastTestArgs> reports = new ConcurrentQueue<FastTestArgs>();
			helper.FastTestCompleted += (sender, e) => reports.Enqueue(e);
			helper.Start();
			then?.Invoke();
			Stopwatch watch = Stopwatch.StartNew();
			while (reports.Count < expected && watch.ElapsedMilliseconds < timeoutMs)
			{
				Thread.Sleep(20);
			}
			Thread.Sleep(200); // a second report of the same URL would show here
			return reports.ToList();
		}

		[Fact]
		public void Start_ReportsEachUrlOnceWithItsAttach()
		{
			using (LoopbackServer server = new LoopbackServer(path => path == "/a" ? "hello" : null))
			{
				FastTestHelper helper = new FastTestHelper(new List<FastTestUrl>
				{
					new FastTestUrl(server.Url + "/a", "up"),
					new FastTestUrl(server.Url + "/missing", "404"),
					new FastTestUrl(LoopbackServer.DeadUrl() + "/a", "dead")
				});

				Dictionary<object, FastTestArgs> reports = Run(helper, null, 3, 5000).ToDictionary(e => e.Attach);

				Assert.Equal(3, reports.Count);
				Assert.True(reports["up"].Success);
				Assert.Equal("hello", reports["up"].Content);
				Assert.False(reports["404"].Success);
				Assert.False(reports["dead"].Success);
			}
		}

		[Fact]
		public void Stop_MakesPendingRequestsReportFailure()
		{
			using (LoopbackServer server = new LoopbackServer(path =>
			{
				Thread.Sleep(3000);
				return "late";
			}))
			{
				FastTestHelper helper = new FastTestHelper(new List<FastTestUrl> { new FastTestUrl(server.Url + "/slow", "slow") });

				List<FastTestArgs> reports = Run(helper, () =>
				{
					Thread.Sleep(300);
					helper.Stop();
				}, 1, 1500);

				FastTestArgs report = Assert.Single(reports);
				Assert.False(report.Success);
			}
		}
	}
}
