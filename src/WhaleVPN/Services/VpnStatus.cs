namespace WhaleVPN.Services;

public enum VpnStatus
{
    Connected,
    Disconnected,
    Reconnecting
}
