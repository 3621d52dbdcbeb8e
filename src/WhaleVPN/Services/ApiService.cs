/*
 * Wraps the remote HTTP calls the client makes: login, server area lists, a promo item and a
 * public IP lookup. All of them share one static HttpClient, set up once with a 12-second timeout,
 * a JSON Accept header and a fixed User-Agent. Login and area calls let network errors reach the
 * caller, while the promo and IP calls turn any failure into null or text. Replies are read as
 * loose JsonNode trees, so missing or alternately named fields fall back instead of failing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using WhaleVPN.Models;

namespace WhaleVPN.Services;

public class ApiService
{
    /// <summary>
    /// Shared across all instances, so the default headers set below apply to every request this
    /// class sends.
    /// </summary>
    private static readonly HttpClient _http;

    static ApiService()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        _http.DefaultRequestHeaders.Accept.Clear();
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("WhaleVPN-PC/2026.1");
    }

    public async Task<LoginResponse?> LoginAsync(string user, string pass, int type)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = user,
            ["password"] = pass
        });

        // Network and timeout exceptions from PostAsync are not caught here and reach the caller.
        var response = await _http.PostAsync(AppConfig.LoginUrl, content);
        // Leading whitespace is trimmed so the JSON check below still passes when the server emits
        // blank lines first.
        string text = (await response.Content.ReadAsStringAsync()).TrimStart();
        if (string.IsNullOrWhiteSpace(text))
            return new LoginResponse { Code = 500, Message = "登录接口没有返回内容" };
        // Anything not starting with an object or array, such as an HTML error page, becomes Code
        // 500 with a message chosen by whether the HTTP status was 404.
        if (!text.StartsWith("{") && !text.StartsWith("["))
            return new LoginResponse
            {
                Code = 500,
                Message = response.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "登录接口地址不存在，请检查本地网站目录是否已更新"
                    : "登录接口返回的不是JSON，请检查网站PHP错误"
            };

        try
        {
            JsonNode? root = JsonNode.Parse(text);
            int status = root?["status"]?.GetValue<int?>() ?? 0;
            int code = root?["code"]?.GetValue<int?>() ?? 0;
            // Either field being 200 counts as success: {"status":0,"code":200} goes on to full
            // deserialization, while {"code":401} returns only the status, code and the three
            // message fields.
            if (status != 200 && code != 200)
            {
                return new LoginResponse
                {
                    Status = status,
                    Code = code,
                    Info = root?["info"]?.GetValue<string?>(),
                    Msg = root?["msg"]?.GetValue<string?>(),
                    Message = root?["message"]?.GetValue<string?>()
                };
            }

            LoginResponse? result = JsonSerializer.Deserialize<LoginResponse>(text);
            return result;
        }
        catch (JsonException)
        {
            // Malformed JSON from either parse is reported as Code 500 instead of an exception.
            return new LoginResponse { Code = 500, Message = "登录接口JSON格式错误" };
        }
    }

    public async Task<List<Area>> GetAreasAsync(int type, string? user = null)
    {
        // Type 3 sends no user; any other type sends the escaped user name, with null sent as
        // empty.
        string url = type == 3
            ? "https://manager1.areas-vendor.example/client/areas?type=3"
            : $"https://manager1.areas-vendor.example/client/areas?type=1&user={Uri.EscapeDataString(user ?? "")}";

        string json = await _http.GetStringAsync(url);
        return ParseAreas(json);
    }

    /// <summary>
    /// Flattens the data array of named groups into one list, copying each group's name (or a
    /// default) into Pname of its areas. Any exception stops parsing and returns the areas gathered
    /// so far, so one bad entry gives a partial list.
    /// </summary>
    private static List<Area> ParseAreas(string json)
    {
        var list = new List<Area>();
        try
        {
            JsonNode? root = JsonNode.Parse(json);
            if (root?["data"] is not JsonArray data)
                return list;

            foreach (JsonNode? node in data)
            {
                string pname = node?["name"]?.GetValue<string>() ?? "其他";
                if (node?["areas"] is not JsonArray areas)
                    continue;

                foreach (JsonNode? a in areas)
                {
                    // Address falls back to ip, Status is "1" only when status is exactly 1
                    // (missing gives "0"), and a missing ping gives 0.
                    var area = new Area
                    {
                        Name = a?["name"]?.GetValue<string>(),
                        Address = a?["address"]?.GetValue<string>() ?? a?["ip"]?.GetValue<string>(),
                        Status = a?["status"]?.GetValue<int>() == 1 ? "1" : "0",
                        Hybrid = a?["hybrid"],
                        Ping = a?["ping"]?.GetValue<int>() ?? 0,
                        Pname = pname
                    };
                    // Areas with neither address nor ip are dropped.
                    if (!string.IsNullOrEmpty(area.Address))
                        list.Add(area);
                }
            }
        }
        catch { }
        return list;
    }

    public async Task<AdvItem?> GetAdvAsync()
    {
        try
        {
            string json = await _http.GetStringAsync("http://whale.vendor.example/qqip/adv.json");
            var list = JsonSerializer.Deserialize<List<AdvItem>>(json);
            // Empty or null arrays give null, as does any failure in the catch below.
            return list?.Count > 0 ? list[0] : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<string> GetIpInfoAsync()
    {
        try
        {
            string json = await _http.GetStringAsync("http://whale.vendor.example/qqip/index.php");
            JsonNode? root = JsonNode.Parse(json);
            string? loc = root?["addr"]?.GetValue<string>() ?? root?["location"]?.GetValue<string>() ?? root?["city"]?.GetValue<string>();
            string? ip = root?["ip"]?.GetValue<string>() ?? root?["query"]?.GetValue<string>();
            // Each value takes the first field present; with ip A and location B the result is "A
            // B", else whichever exists, else the first 100 characters of the raw body.
            if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(loc))
                return ip + "  " + loc;
            if (!string.IsNullOrEmpty(ip))
                return ip;
            if (!string.IsNullOrEmpty(loc))
                return loc;
            return json.Length > 100 ? json.Substring(0, 100) : json;
        }
        catch (Exception ex)
        {
            return "获取失败: " + ex.Message;
        }
    }
}

/// <summary>
/// Promo entry mapped from imgUrl and clickUrl, both empty when absent.
/// </summary>
public class AdvItem
{
    [JsonPropertyName("imgUrl")] public string ImgUrl { get; set; } = "";
    [JsonPropertyName("clickUrl")] public string ClickUrl { get; set; } = "";
}
