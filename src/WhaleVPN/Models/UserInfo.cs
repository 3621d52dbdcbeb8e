using System.Text.Json.Serialization;

namespace WhaleVPN.Models;

public class UserInfo
{
    [JsonPropertyName("expireAt")] public string? ExpireAt { get; set; }

    public string DisplayExpireTime => string.IsNullOrWhiteSpace(ExpireAt) ? "-" : ExpireAt;
}
