namespace Shadowsocks.Controller
{
	public static class I18N
	{
		// There is no translation table: the key is the text shown.
		public static string GetString(string key)
		{
			return key;
		}
	}
}
