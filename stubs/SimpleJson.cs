// Stand-in for SimpleJson, which NuGet does not serve: the one member that the program calls,
// handed on to Newtonsoft.Json.
using Newtonsoft.Json;

namespace SimpleJson
{
	public static class SimpleJson
	{
		public static T DeserializeObject<T>(string json)
		{
			return JsonConvert.DeserializeObject<T>(json);
		}
	}
}
