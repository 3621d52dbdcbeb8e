using Shadowsocks.Model;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Shadowsocks.Util
{
	public static class Utils
	{
		/// <summary>AES-CBC over Base64 text; null when the text is null, not Base64 or not for this key.</summary>
		public static string decrypt(string text)
		{
			if (text == null)
			{
				return null;
			}
			try
			{
				byte[] data = Convert.FromBase64String(text.Trim());
				using (Aes aes = Aes.Create())
				using (ICryptoTransform decryptor = aes.CreateDecryptor(Encoding.UTF8.GetBytes(Constant.AES_KEY), Encoding.UTF8.GetBytes(Constant.AES_IV)))
				{
					return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
				}
			}
			catch (FormatException)
			{
				return null;
			}
			catch (CryptographicException)
			{
				return null;
			}
		}
	}
}
