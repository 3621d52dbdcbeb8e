using WhaleVPN.Models;
using WhaleVPN.Services;
using Xunit;

namespace WhaleVPN.Tests;

// The test command points LocalApplicationData (XDG_DATA_HOME) at a temporary folder.
public class SettingsServiceTests
{
    [Theory]
    [InlineData(true, "alice")]
    [InlineData(false, null)]
    public void SaveThenLoad_KeepsUsernameOnlyWhenRemembered(bool rememberUsername, string? expectedUsername)
    {
        var service = new SettingsService();
        service.Save(new AppSettings
        {
            LastUsername = "alice",
            LastPassword = "secret",
            RememberUsername = rememberUsername,
            LoginType = 3,
            ReconnectAttempts = 7,
            KillProcesses = ["qq.exe"],
            SelectedProtocol = "SSTP"
        });

        var loaded = service.Load();

        Assert.Equal(expectedUsername, loaded.LastUsername);
        Assert.Null(loaded.LastPassword);
        Assert.Equal((3, 7, "SSTP"), (loaded.LoginType, loaded.ReconnectAttempts, loaded.SelectedProtocol));
        Assert.Equal(["qq.exe"], loaded.KillProcesses);
    }
}
