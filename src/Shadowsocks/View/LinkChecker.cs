using Shadowsocks.Controller;
using Shadowsocks.Model;
using Shadowsocks.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Shadowsocks.View
{
	public class LinkChecker : Form
	{
		private string[] Urls = new string[]
		{
			"http://203.0.113.10:8021/imgs/fill_2021_w.jpg",
			"http://203.0.113.11:8080/resource/banner_2021_w.jpg",
			"http://203.0.113.12:8080/assets/scroll.jpg",
			"http://stats.example/static/resources/top.png",
			"http://203.0.113.13:8081/image/public/logo.png",
			"http://203.0.113.14/static/a.jpg"
		};

		private ShadowsocksController _controller;

		private IContainer components;

		private Label Tips;

		public LinkChecker(ShadowsocksController controller)
		{
			InitializeComponent();
			if (Constant.isFenratix())
			{
				base.Icon = Shadowsocks.Properties.Resources.dx_ss32b;
			}
			else
			{
				base.Icon = Shadowsocks.Properties.Resources.ss32b;
			}
			base.Text = I18N.GetString("Security Check");
			_controller = controller;
			ClearLastVersionFile();
			// This centres the label horizontally, e.g. (272 - 231) / 2 = 20.
			Tips.Left = (base.ClientSize.Width - Tips.Width) / 2;
		}

		private void LinkChecker_Load(object sender, EventArgs e)
		{
			loadAllHost();
		}

		private void LinkChecker_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Any close that is not a successful Run stops the controller.
			_controller.Stop();
		}

		private void ClearLastVersionFile()
		{
			string rootDir = FileManager.GetRootDir();
			File.Delete(Path.Combine(rootDir, "core_rocket.exe"));
			File.Delete(Path.Combine(rootDir, "core_wrocket.exe"));
			File.Delete(Path.Combine(rootDir, "geoip.dat"));
			File.Delete(Path.Combine(rootDir, "geosite.dat"));
			File.Delete(Path.Combine(rootDir, "rocket-v2-config.json"));
			File.Delete(Path.Combine(rootDir, "v2ctl.exe"));
		}

		private void loadAllHost()
		{
			bool success = false;
			object locked = new object();
			int count = 0;
			List<FastTestUrl> list = new List<FastTestUrl>();
			// When LINKCHECKER_URLS is set, it replaces the built-in list entirely. Entries are
			// split on commas without trimming. Links from IPHost are appended in either case.
			string[] urls = Environment.GetEnvironmentVariable("LINKCHECKER_URLS")?.Split(',') ?? Urls;
			foreach (string url in urls)
			{
				list.Add(new FastTestUrl(url, null));
			}
			IPHost ipHost = IPHost.Load();
			if (ipHost != null && ipHost.links != null)
			{
				foreach (KeyValuePair<string, string> link in ipHost.links)
				{
					list.Add(new FastTestUrl(link.Value, null));
				}
			}
			FastTestHelper fastTestHelper = new FastTestHelper(list);
			// Completions can arrive concurrently, so the lock plus success flag let only the
			// first decrypted, non-empty reply proceed. ShowError(0) fires only once every URL has
			// failed.
			fastTestHelper.FastTestCompleted += delegate(object o, FastTestArgs e)
			{
				lock (locked)
				{
					if (success)
					{
						return;
					}
					string text = Utils.decrypt(e.Content);
					if (!e.Success || string.IsNullOrEmpty(text))
					{
						count++;
						if (count >= list.Count)
						{
							ShowError(0);
						}
					}
					else
					{
						success = true;
						fastTestHelper.Stop();
						LineCheckInfo info = SimpleJson.SimpleJson.DeserializeObject<LineCheckInfo>(text);
						loadHostMain(info);
					}
				}
			};
			fastTestHelper.Start();
		}

		private void loadHostMain(LineCheckInfo info)
		{
			bool success = false;
			object locked = new object();
			int count = 0;
			// A null or empty main list goes straight to the backup hosts, so error 1 means there
			// were no backup hosts to try at all.
			if (info.hostMain == null || info.hostMain.Count == 0)
			{
				loadHostBackup(info);
				return;
			}
			List<FastTestUrl> list = new List<FastTestUrl>();
			foreach (string host in info.hostMain)
			{
				// The bare host travels as the attachment, so ROOT_URL gets it without the
				// "/log/report" suffix.
				list.Add(new FastTestUrl(host + "/log/report", host));
			}
			FastTestHelper fastTestHelper = new FastTestHelper(list);
			fastTestHelper.FastTestCompleted += delegate(object o, FastTestArgs e)
			{
				lock (locked)
				{
					if (success)
					{
						return;
					}
					if (!e.Success || !"ok".Equals(e.Content))
					{
						count++;
						if (count >= list.Count)
						{
							loadHostBackup(info);
						}
					}
					else
					{
						fastTestHelper.Stop();
						success = true;
						// ROOT_URL must be set before Run, which starts the controller.
						Constant.ROOT_URL = e.Attach as string;
						Run();
					}
				}
			};
			fastTestHelper.Start();
		}

		private void loadHostBackup(LineCheckInfo info)
		{
			bool success = false;
			object locked = new object();
			int count = 0;
			if (info.hostBackup == null || info.hostBackup.Count == 0)
			{
				ShowError(1);
				return;
			}
			List<FastTestUrl> list = new List<FastTestUrl>();
			foreach (string host in info.hostBackup)
			{
				list.Add(new FastTestUrl(host + "/log/report", host));
			}
			FastTestHelper fastTestHelper = new FastTestHelper(list);
			fastTestHelper.FastTestCompleted += delegate(object o, FastTestArgs e)
			{
				lock (locked)
				{
					if (success)
					{
						return;
					}
					if (!e.Success || !"ok".Equals(e.Content))
					{
						count++;
						if (count >= list.Count)
						{
							// Error 2 means every backup host failed or answered something other
							// than "ok".
							ShowError(2);
						}
					}
					else
					{
						fastTestHelper.Stop();
						success = true;
						Constant.ROOT_URL = e.Attach as string;
						Run();
					}
				}
			};
			fastTestHelper.Start();
		}

		private void Run()
		{
			Invoke((Action<bool>)delegate
			{
				new MenuViewController(_controller);
				_controller.Start();
				// Closing the form would otherwise fire LinkChecker_FormClosed and stop the
				// controller that was just started. That is why this runs before CloseSelf(false).
				FormClosed -= LinkChecker_FormClosed;
			}, true);
			CloseSelf(false);
		}

		private void ShowError(int number)
		{
			MessageBox.Show("安全检查失败，请检查网络是否正常 [" + number + "]", I18N.GetString("Tips"), MessageBoxButtons.OK);
			CloseSelf(true);
		}

		private void CloseSelf(bool kill)
		{
			Invoke((Action<bool>)delegate(bool k)
			{
				Close();
				if (k)
				{
					Application.Exit();
				}
			}, kill);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(LinkChecker));
			Tips = new System.Windows.Forms.Label();
			SuspendLayout();
			Tips.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			Tips.AutoSize = true;
			Tips.Font = new System.Drawing.Font("Microsoft YaHei", 10f);
			Tips.Location = new System.Drawing.Point(32, 22);
			Tips.Name = "Tips";
			Tips.Size = new System.Drawing.Size(231, 23);
			Tips.TabIndex = 0;
			Tips.Text = "正在进行安全检查，请稍后。";
			Tips.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			base.AutoScaleDimensions = new System.Drawing.SizeF(8f, 15f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(272, 63);
			base.Controls.Add(Tips);
			base.Icon = (System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			base.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "LinkChecker";
			base.StartPosition = FormStartPosition.CenterScreen;
			Text = "LinkChecker";
			base.FormClosed += new FormClosedEventHandler(LinkChecker_FormClosed);
			base.Load += new System.EventHandler(LinkChecker_Load);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
