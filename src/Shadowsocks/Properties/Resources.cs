using System.Drawing;
using System.IO;

namespace Shadowsocks.Properties
{
	// Reads the icons embedded from Resources/*.ico (blank placeholders).
	internal static class Resources
	{
		internal static Icon ss32b => Load("ss32b.ico");

		internal static Icon dx_ss32b => Load("dx_ss32b.ico");

		private static Icon Load(string name)
		{
			using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("Shadowsocks.Resources." + name))
			{
				return new Icon(stream);
			}
		}
	}
}
