using Shadowsocks.Model;
using Shadowsocks.Util;
using System.IO;
using Xunit;

namespace Shadowsocks.Tests
{
	public class UtilsTests
	{
		[Fact]
		public void Decrypt_ReadsTextMadeByOpenssl()
		{
			// printf '{"hostMain":[]}' | openssl enc -aes-128-cbc -K <AES_KEY in hex> -iv <AES_IV in hex> -base64 -A
			Assert.Equal("{\"hostMain\":[]}", Utils.decrypt("8POIrgX5JAJ73J3N8JohMA=="));
		}

		[Theory]
		[InlineData("<html>not base64</html>")]
		[InlineData("AAAAAAAAAAAAAAAAAAAAAA==")]
		[InlineData(null)]
		public void Decrypt_NotALineList_GivesNull(string text)
		{
			Assert.Null(Utils.decrypt(text));
		}

		[Fact]
		public void IPHostLoad_ReadsLinksOnlyWhenTheFileIsThere()
		{
			string path = Path.Combine(FileManager.GetRootDir(), "iphost.json");
			File.Delete(path);
			Assert.Null(IPHost.Load());

			File.WriteAllText(path, "{\"links\":{\"line1\":\"http://127.0.0.1:1/list\"}}");
			try
			{
				Assert.Equal("http://127.0.0.1:1/list", IPHost.Load().links["line1"]);
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
