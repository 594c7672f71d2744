/*
 * Runs the OpenVPN command-line client as a separate elevated process. SaveConfig writes the
 * profile to a fixed path, ConnectAsync finds the installed executable and starts it against that
 * file, and DisconnectAsync kills it by process name. No handle to the started process is kept, so
 * IsRunning and DisconnectAsync both look processes up by name and see any process called openvpn,
 * whoever started it. SaveConfig must have run before ConnectAsync, which throws when the file is
 * missing.
 */
using System.Diagnostics;
using System.IO;

namespace VpnApp;

public static class OpenVpnHelper
{
    public static string ConfigPath => Path.Combine(WireGuardHelper.ConfigDirectory, "cyretor.ovpn");

    public static string? FindOpenVpnExe()
    {
        // Program Files is tried before the x86 folder; null means neither install location has
        // the executable.
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "openvpn.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "OpenVPN", "bin", "openvpn.exe"),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    public static bool IsRunning() => Process.GetProcessesByName("openvpn").Length > 0;

    public static void SaveConfig(string config)
    {
        Directory.CreateDirectory(WireGuardHelper.ConfigDirectory);
        // Every carriage return becomes LF: "a\r\nb\rc" turns into "a\nb\nc". Replacing the "\r\n"
        // pair first keeps each pair from turning into two newlines.
        File.WriteAllText(ConfigPath, config.Replace("\r\n", "\n").Replace("\r", "\n"));
    }

    public static async Task ConnectAsync()
    {
        var exe = FindOpenVpnExe()
                  ?? throw new InvalidOperationException(
                      "OpenVPN не установлен. Скачайте с openvpn.net и установите клиент, затем повторите.");

        if (!File.Exists(ConfigPath))
            throw new InvalidOperationException("Конфиг OpenVPN не найден.");

        if (IsRunning())
            return;

        AppLog.Tunnel($"OpenVPN · {ConfigPath}");

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = $"--config \"{ConfigPath}\"",
            UseShellExecute = true,
            Verb = "runas",
        };

        var process = Process.Start(psi);
        if (process == null)
            throw new InvalidOperationException("Не удалось запустить OpenVPN");

        await Task.Delay(1500);
    }

    public static Task DisconnectAsync()
    {
        Exception? failure = null;
        foreach (var proc in Process.GetProcessesByName("openvpn"))
        {
            // One inaccessible process does not stop the rest being terminated; the first failure
            // is reported once all have been tried.
            try { proc.Kill(); } catch (Exception ex) { failure ??= ex; }
        }
        return failure is null
            ? Task.CompletedTask
            : Task.FromException(new InvalidOperationException("VPN не отключился. Перезапустите CyreTor от администратора.", failure));
    }
}
