using Shadowsocks.Model;
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Shadowsocks.Tests
{
	// An HttpListener on 127.0.0.1 that answers each path with respond(path), or 404 for null.
	internal sealed class LoopbackServer : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();

		public readonly string Url;

		public LoopbackServer(Func<string, string> respond)
		{
			Url = "http://127.0.0.1:" + FreePort();
			_listener.Prefixes.Add(Url + "/");
			_listener.Start();
			new Thread(() =>
			{
				while (_listener.IsListening)
				{
					HttpListenerContext context;
					try { context = _listener.GetContext(); }
					catch (Exception) { return; }
					ThreadPool.QueueUserWorkItem(_ =>
					{
						try
						{
							string body = respond(context.Request.Url.AbsolutePath);
							context.Response.StatusCode = body == null ? 404 : 200;
							byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
							context.Response.OutputStream.Write(bytes, 0, bytes.Length);
							context.Response.Close();
						}
						catch (Exception) { } // the client went away
					});
				}
			}) { IsBackground = true }.Start();
		}

		// A loopback address where nothing listens.
		public static string DeadUrl()
		{
			return "http://127.0.0.1:" + FreePort();
		}

		public static string Encrypt(string plain)
		{
			byte[] data = Encoding.UTF8.GetBytes(plain);
			using (Aes aes = Aes.Create())
			using (ICryptoTransform encryptor = aes.CreateEncryptor(Encoding.UTF8.GetBytes(Constant.AES_KEY), Encoding.UTF8.GetBytes(Constant.AES_IV)))
			{
				return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
			}
		}

		private static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}
}
