/*
 * Keeps AppSettings as indented JSON in a fixed file under the user's local application data
 * folder. Save writes a copy in which the username is kept only if a remember flag is set and the
 * password only if RememberPassword is set, encrypted with DPAPI for the current user and stored
 * as Base64. Load reverses the encryption, and any read, parse or decrypt failure yields default
 * settings.
 */
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using WhaleVPN.Models;

namespace WhaleVPN.Services;

public class SettingsService
{
    private static readonly string _settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhaleVPN", "settings.json");

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
                return new AppSettings();
            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath)) ?? new AppSettings();
            // Decryption throws for data protected by another Windows user or altered text; the
            // catch below then drops the whole file's settings, not only the password.
            if ((loaded.RememberPassword || loaded.RememberUsername) && !string.IsNullOrEmpty(loaded.LastPassword))
                loaded.LastPassword = Decrypt(loaded.LastPassword);
            return loaded;
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings s)
    {
        // The folder may not exist on first save, and WriteAllText would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // Only the properties listed here are written, so a new AppSettings property must be added
        // here or it is saved at its default.
        var toSave = new AppSettings
        {
            LastUsername = s.RememberUsername || s.RememberPassword ? s.LastUsername : null,
            LastPassword = s.RememberPassword && !string.IsNullOrEmpty(s.LastPassword) ? Encrypt(s.LastPassword) : null,
            RememberUsername = s.RememberUsername,
            RememberPassword = s.RememberPassword,
            LoginType = s.LoginType,
            MixedMode = s.MixedMode,
            ClearIECacheOnConnect = s.ClearIECacheOnConnect,
            MinimizeOnConnect = s.MinimizeOnConnect,
            DisableNetworkOnDisconnect = s.DisableNetworkOnDisconnect,
            AutoReconnect = s.AutoReconnect,
            ReconnectAttempts = s.ReconnectAttempts,
            KillProcesses = s.KillProcesses,
            SelectedProtocol = s.SelectedProtocol,
            L2tpPresharedKey = s.L2tpPresharedKey,
            LastSelectedArea = s.LastSelectedArea
        };
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(
            toSave,
            new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string Encrypt(string plain)
    {
        byte[] data = Encoding.UTF8.GetBytes(plain);
        byte[] enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(enc);
    }

    private static string Decrypt(string cipher)
    {
        byte[] data = Convert.FromBase64String(cipher);
        byte[] dec = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(dec);
    }
}
