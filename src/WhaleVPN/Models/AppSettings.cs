namespace WhaleVPN.Models;

public class AppSettings
{
    public string? LastUsername { get; set; }
    public string? LastPassword { get; set; }
    public bool RememberUsername { get; set; }
    public bool RememberPassword { get; set; }
    public int LoginType { get; set; } = 1;
    public bool MixedMode { get; set; }
    public bool ClearIECacheOnConnect { get; set; }
    public bool MinimizeOnConnect { get; set; }
    public bool DisableNetworkOnDisconnect { get; set; }
    public bool AutoReconnect { get; set; }
    public int ReconnectAttempts { get; set; } = 3;
    public List<string> KillProcesses { get; set; } = new();
    public string SelectedProtocol { get; set; } = "PPTP";
    public string? L2tpPresharedKey { get; set; }
    public string? LastSelectedArea { get; set; }
}
