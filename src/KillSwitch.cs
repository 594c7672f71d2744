using System.Diagnostics;
using System.IO;

namespace VpnApp;

/// <summary>
/// Kill Switch через Windows Firewall: весь исходящий трафик блокируется, кроме туннеля, клиентов
/// VPN, самого приложения и (по желанию) локальной сети.
/// </summary>
public static class KillSwitch
{
    private const string RuleName = AppBranding.Name + " Kill Switch";

    /// <summary>Firewall changes need an elevated process.</summary>
    public static bool Allowed => AdminHelper.IsRunningAsAdmin();

    public static bool IsActive { get; private set; }

    public static void Enable(bool allowLan)
    {
        AppLog.Info("Kill Switch: включение");
        RunNetsh($"advfirewall firewall delete rule name=\"{RuleName}\"");
        RunNetsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");

        var tunnelAddress = ReadTunnelAddress();
        if (tunnelAddress is not null)
            AddAllowRule($"localip={tunnelAddress}");
        foreach (var program in new[] { WireGuardHelper.FindWireGuardExe(), OpenVpnHelper.FindOpenVpnExe(), Environment.ProcessPath })
        {
            if (!string.IsNullOrEmpty(program))
                AddAllowRule($"program=\"{program}\"");
        }

        if (allowLan)
            AddAllowRule("remoteip=LocalSubnet");

        IsActive = true;
    }

    /// <summary>Runs even when not active, so rules left by a crash are cleared too.</summary>
    public static void Disable()
    {
        RunNetsh($"advfirewall firewall delete rule name=\"{RuleName}\"");
        RunNetsh("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound");
        if (IsActive)
            AppLog.Info("Kill Switch: выключен");
        IsActive = false;
    }

    /// <summary>Runs netsh hidden and waits; a failure is logged, not thrown.</summary>
    internal static void RunNetsh(string args)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "netsh.exe",
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
            });
            if (process is null)
                throw new InvalidOperationException("процесс не запущен");
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                AppLog.Service($"netsh {args} · код {process.ExitCode} · {output.Trim()}");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"netsh {args}: {ex.Message}");
        }
    }

    private static void AddAllowRule(string match) =>
        RunNetsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=allow {match}");

    /// <summary>The Address line of the saved WireGuard config, e.g. "10.8.0.2/32,fd00::2/128".</summary>
    private static string? ReadTunnelAddress()
    {
        if (!File.Exists(WireGuardHelper.ConfigPath))
            return null;
        var line = File.ReadLines(WireGuardHelper.ConfigPath)
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("Address", StringComparison.OrdinalIgnoreCase) && l.Contains('='));
        return line is null ? null : line[(line.IndexOf('=') + 1)..].Replace(" ", "");
    }
}
