using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Windows;

namespace VpnApp;

public static class WireGuardHelper
{
    /// <summary>
    /// Shared by the service name, both config file names and the adapter matching, so changing it
    /// affects all of them together.
    /// </summary>
    internal const string TunnelName = "MyVpnTunnel";
    /// <summary>
    /// Must match the service that /installtunnelservice creates from a config file named
    /// TunnelName.conf.
    /// </summary>
    private const string ServiceName = "WireGuardTunnel$" + TunnelName;

    /// <summary>
    /// Pending start and continue states count as Running; paused, stopping and other statuses
    /// count as Stopped.
    /// </summary>
    private enum TunnelState
    {
        Absent = 0,
        Stopped = 1,
        Running = 2,
    }

    public static string ConfigDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VpnApp");

    /// <summary>
    /// The copy in this folder is the one ConnectAsync checks for and passes to wireguard.exe.
    /// </summary>
    public static string WireGuardConfigDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WireGuard",
            "Configurations");

    public static string ConfigPath => Path.Combine(ConfigDirectory, TunnelName + ".conf");

    public static string WireGuardConfigPath => Path.Combine(WireGuardConfigDirectory, TunnelName + ".conf");

    /// <summary>
    /// Search order: the copy beside the app, then Program Files, then Program Files (x86); returns
    /// null when none exists.
    /// </summary>
    public static string? FindWireGuardExe()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "wireguard", "wireguard.exe");
        if (File.Exists(bundled))
            return bundled;

        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WireGuard", "wireguard.exe"),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    public static bool IsWireGuardAvailable() => FindWireGuardExe() is not null;

    /// <summary>Active WireGuard tunnel service (MyVpnTunnel) is running.</summary>
    public static bool IsTunnelRunning() => GetTunnelState() == TunnelState.Running;

    /// <summary>Service exists (running or stopped).</summary>
    public static bool IsTunnelPresent() => GetTunnelState() != TunnelState.Absent;

    /// <summary>Имя сетевого интерфейса WireGuard-туннеля.</summary>
    public static string? GetTunnelInterfaceName()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.Name.Contains(TunnelName, StringComparison.OrdinalIgnoreCase)
                || (nic.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase)
                    && nic.Description.Contains(TunnelName, StringComparison.OrdinalIgnoreCase)))
                return nic.Name;
        }

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.Name.Contains(TunnelName, StringComparison.OrdinalIgnoreCase)
                || nic.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase))
                return nic.Name;
        }

        return null;
    }

    /// <summary>
    /// Any exception from the service lookup, such as the service not existing, falls back to the
    /// adapter scan: an up adapter for this tunnel counts as Running, otherwise the tunnel is
    /// Absent. Absent is therefore only reported after that lookup fails.
    /// </summary>
    private static TunnelState GetTunnelState()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status switch
            {
                ServiceControllerStatus.Running => TunnelState.Running,
                ServiceControllerStatus.StartPending => TunnelState.Running,
                ServiceControllerStatus.ContinuePending => TunnelState.Running,
                _ => TunnelState.Stopped,
            };
        }
        catch
        {
            return HasActiveTunnelAdapter() ? TunnelState.Running : TunnelState.Absent;
        }
    }

    /// <summary>
    /// Uses the same strict, up-only match as the first pass of GetTunnelInterfaceName.
    /// </summary>
    private static bool HasActiveTunnelAdapter()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.Name.Contains(TunnelName, StringComparison.OrdinalIgnoreCase)
                || (nic.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase)
                    && nic.Description.Contains(TunnelName, StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        return false;
    }

    public static void SaveConfig(string config, bool splitTunnelLocal = true)
    {
        // CRLF is converted first and lone CR second, so "\r\n" becomes one "\n" rather than two.
        var normalized = EnsureSplitTunnel(config.Replace("\r\n", "\n").Replace("\r", "\n"), splitTunnelLocal);
        Directory.CreateDirectory(ConfigDirectory);
        File.WriteAllText(ConfigPath, normalized);

        Directory.CreateDirectory(WireGuardConfigDirectory);
        File.WriteAllText(WireGuardConfigPath, normalized);
    }

    private static string EnsureSplitTunnel(string config, bool splitTunnelLocal)
    {
        if (!splitTunnelLocal)
            return config;

        // Exclude 192.168.0.0/16 so LAN printers/routers stay local.
        const string lanRoutes =
            "0.0.0.0/1, 128.0.0.0/2, 192.0.0.0/9, 192.128.0.0/11, 192.160.0.0/13, " +
            "192.169.0.0/16, 192.170.0.0/15, 192.172.0.0/14, 192.176.0.0/12, 192.192.0.0/10, " +
            "193.0.0.0/8, 194.0.0.0/7, 196.0.0.0/6, 200.0.0.0/5, 208.0.0.0/4, 224.0.0.0/4, 240.0.0.0/4";

        if (!config.Contains("AllowedIPs = 0.0.0.0/0"))
            return config;

        // The IPv4-plus-IPv6 form must be replaced first; otherwise the second Replace would turn
        // it into the route list followed by ", ::/0". The first replacement drops ::/0 entirely.
        return config
            .Replace("AllowedIPs = 0.0.0.0/0, ::/0", $"AllowedIPs = {lanRoutes}")
            .Replace("AllowedIPs = 0.0.0.0/0", $"AllowedIPs = {lanRoutes}");
    }

    /// <summary>
    /// Order matters: admin check, executable and config checks, then an early return when already
    /// running. Only after those does it choose between starting the existing service and
    /// installing a new one.
    /// </summary>
    public static async Task ConnectAsync()
    {
        EnsureAdmin();

        var wg = FindWireGuardExe()
            ?? throw new InvalidOperationException("WireGuard не найден. Запусти: scripts\\setup-wireguard-bundle.ps1");

        if (!File.Exists(WireGuardConfigPath))
            throw new InvalidOperationException("Конфиг не найден. Сначала нажми «Подключить».");

        if (IsTunnelRunning())
            return;

        var state = GetTunnelState();
        // A stopped service is started as it stands, without reinstalling from the file just
        // saved.
        if (state == TunnelState.Stopped)
        {
            AppLog.Tunnel("Запуск службы · MyVpnTunnel");
            await StartTunnelServiceAsync();
            // The wait returns quietly on timeout, and this branch does not recheck the state
            // afterward.
            await WaitForTunnelStateAsync(TunnelState.Running, TimeSpan.FromSeconds(20));
            AppLog.Tunnel("Туннель запущен");
            return;
        }

        AppLog.Tunnel("Подключение · MyVpnTunnel");
        AppLog.Service($"installtunnelservice · {WireGuardConfigPath}");
        // Uses the default failOnNonZeroExit, so a non-zero exit code from wireguard.exe throws
        // here.
        await RunHiddenProcessAsync(wg, $"/installtunnelservice \"{WireGuardConfigPath}\"");
        await WaitForTunnelStateAsync(TunnelState.Running, TimeSpan.FromSeconds(20));
        // Needed because WaitForTunnelStateAsync does not throw when its 20 seconds run out.
        if (!IsTunnelRunning())
            throw new InvalidOperationException("VPN не подключился: служба туннеля не запустилась за 20 секунд.");
        AppLog.Tunnel("Туннель запущен");
        AppLog.Service("Служба WireGuardTunnel$MyVpnTunnel запущена");
    }

    public static void ApplyKillSwitchIfNeeded(AppSettings settings)
    {
        // Requires both the global KillSwitch.Allowed flag and the user setting; the split-tunnel
        // flag is passed so the kill switch can match the routes.
        if (KillSwitch.Allowed && settings.KillSwitch)
            KillSwitch.Enable(settings.SplitTunnelLocal);
    }

    public static void ReleaseKillSwitch() => KillSwitch.Disable();

    /// <summary>
    /// Returns before the admin check when nothing is present, so a non-admin call is harmless in
    /// that case. Uninstall failures are only logged, and the final state check decides success.
    /// The kill switch is released only after a confirmed stop, and only when releaseKillSwitch is
    /// true.
    /// </summary>
    public static async Task DisconnectAsync(bool releaseKillSwitch = true)
    {
        if (!IsTunnelPresent() && !HasActiveTunnelAdapter())
            return;

        EnsureAdmin();

        AppLog.Tunnel("Отключение");
        await StopTunnelServiceAsync();

        // Stopping alone leaves the service registered; it is then removed with wireguard.exe or,
        // when that is not found, with sc.exe.
        if (IsTunnelPresent() || HasActiveTunnelAdapter())
        {
            var wg = FindWireGuardExe();
            if (wg is not null)
            {
                AppLog.Service("uninstalltunnelservice · MyVpnTunnel");
                await RunHiddenProcessAsync(wg, $"/uninstalltunnelservice {TunnelName}", failOnNonZeroExit: false);
            }
            else
            {
                AppLog.Service("sc delete · WireGuardTunnel$MyVpnTunnel");
                await RunHiddenProcessAsync("sc.exe", $"delete \"{ServiceName}\"", failOnNonZeroExit: false);
            }
        }

        // Absent requires the service lookup to fail and no matching adapter to be up, so this
        // waits for full removal, not just a stop.
        await WaitForTunnelStateAsync(TunnelState.Absent, TimeSpan.FromSeconds(20));

        if (IsTunnelRunning() || HasActiveTunnelAdapter())
        {
            AppLog.Warn("Туннель всё ещё активен после отключения");
            throw new InvalidOperationException(
                "VPN не отключился. Перезапустите CyreTor от администратора.");
        }

        AppLog.Tunnel("Туннель остановлен");
        AppLog.Service("Служба туннеля удалена");

        if (releaseKillSwitch)
            ReleaseKillSwitch();
    }

    /// <summary>Disconnect only when the tunnel service or adapter exists.</summary>
    public static Task DisconnectIfRunningAsync()
    {
        if (!IsTunnelPresent() && !HasActiveTunnelAdapter())
            return Task.CompletedTask;
        return DisconnectAsync();
    }

    private static void EnsureAdmin()
    {
        if (AdminHelper.IsRunningAsAdmin())
            return;

        throw new InvalidOperationException(
            "Нужны права администратора. Закройте и снова откройте CyreTor — подтвердите UAC один раз при запуске.");
    }

    /// <summary>
    /// Runs the blocking ServiceController calls on the thread pool. If the service is not running
    /// after 20 seconds, WaitForStatus throws System.ServiceProcess.TimeoutException and the
    /// caller's await rethrows it.
    /// </summary>
    private static Task StartTunnelServiceAsync()
    {
        return Task.Run(() =>
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
                return;

            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            AppLog.Service("Служба запущена");
        });
    }

    /// <summary>
    /// Only InvalidOperationException, which covers a missing service, is swallowed; a stop timeout
    /// still propagates to DisconnectAsync.
    /// </summary>
    private static Task StopTunnelServiceAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                if (sc.Status == ServiceControllerStatus.Stopped)
                    return;
                if (sc.Status == ServiceControllerStatus.StopPending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    AppLog.Service("Служба остановлена");
                    return;
                }

                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                AppLog.Service("Служба остановлена");
            }
            catch (InvalidOperationException)
            {
                AppLog.Service("Служба не найдена");
            }
        });
    }

    /// <summary>
    /// Polls every 300 ms, so a 20-second timeout gives about 67 checks. Only Running and Absent
    /// are recognised as targets. It returns without error on timeout, so callers must check the
    /// state again themselves.
    /// </summary>
    private static async Task WaitForTunnelStateAsync(TunnelState desired, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var state = GetTunnelState();
            if (desired == TunnelState.Running && state == TunnelState.Running)
                return;
            if (desired == TunnelState.Absent && state == TunnelState.Absent)
                return;
            await Task.Delay(300);
        }
    }

    /// <summary>
    /// Standard error is read only after the process exits and is appended to the service log. A
    /// failure to launch is wrapped in InvalidOperationException, and a non-zero exit code throws
    /// only when failOnNonZeroExit is true.
    /// </summary>
    private static async Task RunHiddenProcessAsync(
        string exe,
        string args,
        bool failOnNonZeroExit = true)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        Process? process;
        try
        {
            process = Process.Start(psi);
        }
        catch (Exception ex)
        {
            AppLog.Service($"Ошибка запуска: {exe} {args} · {ex.Message}");
            throw new InvalidOperationException("Не удалось выполнить команду WireGuard", ex);
        }

        if (process is null)
            throw new InvalidOperationException("Не удалось запустить WireGuard");

        using (process)
        {
            await process.WaitForExitAsync();
            string err = await process.StandardError.ReadToEndAsync();
            AppLog.Service($"Процесс завершён · {Path.GetFileName(exe)} · код {process.ExitCode}" +
                (string.IsNullOrWhiteSpace(err) ? "" : " · " + err.Trim()));

            if (failOnNonZeroExit && process.ExitCode != 0)
                throw new InvalidOperationException($"WireGuard завершился с кодом {process.ExitCode}");
        }
    }
}
