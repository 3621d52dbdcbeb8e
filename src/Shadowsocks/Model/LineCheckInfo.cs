using System.Collections.Generic;

namespace Shadowsocks.Model
{
	public class LineCheckInfo
	{
		public List<string> hostMain;

		public List<string> hostBackup;
	}
}
