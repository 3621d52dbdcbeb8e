using Shadowsocks.Util;
using System.Collections.Generic;
using System.IO;

namespace Shadowsocks.Model
{
	public class IPHost
	{
		public Dictionary<string, string> links;

		public static IPHost Load()
		{
			string path = Path.Combine(FileManager.GetRootDir(), "iphost.json");
			if (!File.Exists(path))
			{
				return null;
			}
			return SimpleJson.SimpleJson.DeserializeObject<IPHost>(File.ReadAllText(path));
		}
	}
}
