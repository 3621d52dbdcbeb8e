using System.Text.Json.Serialization;

namespace WhaleVPN.Models;

public class LoginResponse
{
    [JsonPropertyName("status")] public int Status { get; set; }
    [JsonPropertyName("code")] public int Code { get; set; }
    [JsonPropertyName("info")] public string? Info { get; set; }
    [JsonPropertyName("msg")] public string? Msg { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("data")] public UserInfo? Data { get; set; }
}
