/*
 * Routes connect, disconnect and status calls to the WireGuard or OpenVPN helper according to the
 * protocol setting, and wraps them with the IPv6 leak guard and kill switch.
 */
namespace VpnApp;

/// <summary>Unified VPN connect/disconnect for WireGuard and OpenVPN.</summary>
public static class VpnSession
{
    public static bool IsRunning(AppSettings settings)
    {
        if (!settings.VpnProtocol.Equals("openvpn", StringComparison.OrdinalIgnoreCase))
            return WireGuardHelper.IsTunnelRunning();
        return OpenVpnHelper.IsRunning();
    }

    public static async Task ConnectAsync(ApiClient api, AppSettings settings, int serverId)
    {
        // FullTunnel wins over split: FullTunnel=true gives full tunnel and no LAN split;
        // FullTunnel=false with SplitTunnelLocal=true gives split; both false gives full tunnel.
        var fullTunnel = settings.FullTunnel || !settings.SplitTunnelLocal;
        var splitLocal = settings.SplitTunnelLocal && !settings.FullTunnel;

        var vpnConfig = await api.GetConfigAsync(
            serverId,
            settings.VpnProtocol,
            fullTunnel,
            false);

        // Either the server's returned protocol or the setting can select OpenVPN. The leak guard
        // is applied before connecting here but after connecting on the WireGuard path, and only
        // WireGuard gets the kill switch.
        if (vpnConfig.Protocol.Equals("openvpn", StringComparison.OrdinalIgnoreCase)
            || settings.VpnProtocol.Equals("openvpn", StringComparison.OrdinalIgnoreCase))
        {
            OpenVpnHelper.SaveConfig(vpnConfig.Config);
            Ipv6LeakGuard.ApplyIfNeeded(settings);
            await OpenVpnHelper.ConnectAsync();
            return;
        }

        WireGuardHelper.SaveConfig(vpnConfig.Config, splitLocal);
        await WireGuardHelper.ConnectAsync();
        Ipv6LeakGuard.ApplyIfNeeded(settings);
        WireGuardHelper.ApplyKillSwitchIfNeeded(settings);
    }

    public static async Task DisconnectAsync(AppSettings settings)
    {
        // A running OpenVPN process is also disconnected even when the setting now says WireGuard.
        if (settings.VpnProtocol.Equals("openvpn", StringComparison.OrdinalIgnoreCase)
            || OpenVpnHelper.IsRunning())
            await OpenVpnHelper.DisconnectAsync();
        else
            await WireGuardHelper.DisconnectAsync();

        // Not reached if the helper's disconnect throws, so the guard stays applied in that case.
        Ipv6LeakGuard.Release();
    }

    /// <summary>После подключения — проверить DNS через туннель.</summary>
    public static string? DnsStatus(AppSettings settings)
    {
        // Null means the check is turned off, as distinct from whatever the helper reports.
        if (!settings.CheckDnsLeak)
            return null;
        return DnsLeakHelper.CheckTunnelDns();
    }
}
