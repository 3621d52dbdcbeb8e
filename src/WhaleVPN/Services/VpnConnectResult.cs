/*
 * Holds an init-only success flag, numeric error code and message defaulting to empty.
 */
using WhaleVPN.Models;

namespace WhaleVPN.Services;

public class VpnConnectResult
{
    public bool Success { get; init; }
    public int ErrorCode { get; init; }
    public string Message { get; init; } = "";
}
