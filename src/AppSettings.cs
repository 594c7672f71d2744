/*
 * Holds the user's app preferences as one flat object that System.Text.Json reads from and writes
 * to settings.json in WireGuardHelper.ConfigDirectory. Load sets the static IsFirstRun flag. It
 * returns the property initializers' defaults when the file is absent, unreadable or deserializes
 * to null. Save creates the folder before writing indented JSON. ApplyAutostart copies the
 * Autostart flag into the current user's Run key in the registry.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace VpnApp;

/// <summary>Настройки приложения: settings.json в папке конфигурации.</summary>
public sealed class AppSettings
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// One shared options instance; WriteIndented matters only when serializing, so the file Save
    /// writes stays readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string FilePath => Path.Combine(WireGuardHelper.ConfigDirectory, "settings.json");

    /// <summary>True when the last Load found no settings file.</summary>
    public static bool IsFirstRun { get; private set; }

    public string Language { get; set; } = "ru";
    public bool LanguageAuto { get; set; } = true;
    public string Theme { get; set; } = "dark";
    public string VpnProtocol { get; set; } = "wireguard";
    public bool Autostart { get; set; }
    public bool StartMinimized { get; set; }
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool CheckPublicIp { get; set; } = true;
    public bool CheckUpdatesOnStart { get; set; } = true;
    public bool KillSwitch { get; set; }
    public bool AutoReconnect { get; set; } = true;
    public bool AutoBestServer { get; set; }
    public bool SplitTunnelLocal { get; set; } = true;
    public bool FullTunnel { get; set; }
    public bool BlockIpv6Leak { get; set; }
    public bool CheckDnsLeak { get; set; }

    /// <summary>No file or an unreadable one gives the defaults.</summary>
    public static AppSettings Load()
    {
        // IsFirstRun depends only on the file being absent, so a file that exists but fails to
        // parse still counts as not the first run.
        IsFirstRun = !File.Exists(FilePath);
        if (IsFirstRun)
            return new AppSettings();

        try
        {
            // Properties missing from the JSON keep their initializer defaults, because the
            // deserializer only sets what it finds; a literal null document also gives fresh
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Настройки не прочитаны, используются значения по умолчанию: " + ex.Message);
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(WireGuardHelper.ConfigDirectory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Writes or removes the HKCU Run value; a failure is logged, not thrown.</summary>
    public void ApplyAutostart()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // The path is quoted so that a path with spaces runs as one program.
            if (Autostart)
                key.SetValue(AppBranding.Name, $"\"{Environment.ProcessPath}\"");
            else
                key.DeleteValue(AppBranding.Name, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Автозапуск: " + ex.Message);
        }
    }
}
