using System;

namespace Shadowsocks.Util
{
	public static class FileManager
	{
		// The folder of the running exe.
		public static string GetRootDir()
		{
			return AppDomain.CurrentDomain.BaseDirectory;
		}
	}
}
