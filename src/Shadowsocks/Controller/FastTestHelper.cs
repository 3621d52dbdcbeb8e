using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Shadowsocks.Controller
{
	public class FastTestUrl
	{
		public string Url;

		public object Attach;

		public FastTestUrl(string url, object attach)
		{
			Url = url;
			Attach = attach;
		}
	}

	public class FastTestArgs : EventArgs
	{
		public bool Success;

		public string Content;

		public object Attach;
	}

	/// <summary>
	/// Sends one GET per URL at once, each on its own thread, and reports every URL once through
	/// FastTestCompleted from that thread.
	/// </summary>
	public class FastTestHelper
	{
		private const int Timeout = 5000;

		private readonly List<FastTestUrl> _urls;

		private readonly List<HttpWebRequest> _requests = new List<HttpWebRequest>();

		private bool _stopped;

		public event EventHandler<FastTestArgs> FastTestCompleted;

		public FastTestHelper(List<FastTestUrl> urls)
		{
			_urls = urls;
		}

		public void Start()
		{
			foreach (FastTestUrl url in _urls)
			{
				FastTestUrl item = url;
				new Thread(() => Test(item)) { IsBackground = true }.Start();
			}
		}

		/// <summary>Aborts the requests still running; each of them reports as not Success.</summary>
		public void Stop()
		{
			lock (_requests)
			{
				_stopped = true;
				foreach (HttpWebRequest request in _requests)
				{
					request.Abort();
				}
			}
		}

		private void Test(FastTestUrl url)
		{
			FastTestArgs args = new FastTestArgs { Attach = url.Attach };
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.Url);
				request.Timeout = Timeout;
				request.ReadWriteTimeout = Timeout;
				lock (_requests)
				{
					if (_stopped)
					{
						throw new WebException("stopped", WebExceptionStatus.RequestCanceled);
					}
					_requests.Add(request);
				}
				using (WebResponse response = request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				{
					args.Content = reader.ReadToEnd();
					args.Success = true;
				}
			}
			catch (Exception)
			{
				// Refused, timed out, aborted, an error status or a bad URL: the line is not usable.
			}
			FastTestCompleted?.Invoke(this, args);
		}
	}
}
