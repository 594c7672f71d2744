/*
 * Finds the network adapter whose name matches the WireGuard tunnel interface and reports, as a
 * Russian status line, the DNS servers set on it, or that there are none, or that the adapter is
 * missing.
 */
using System.Net.NetworkInformation;

namespace VpnApp;

/// <summary>Проверка DNS после подключения: какие DNS-серверы заданы на интерфейсе туннеля.</summary>
public static class DnsLeakHelper
{
    public static string CheckTunnelDns()
    {
        var name = WireGuardHelper.GetTunnelInterfaceName();
        var nic = name is null
            ? null
            : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name);
        if (nic is null)
            return "DNS: интерфейс туннеля не найден";

        var servers = nic.GetIPProperties().DnsAddresses;
        return servers.Count == 0
            ? "DNS: на туннеле нет DNS-серверов — возможна утечка DNS"
            : "DNS через туннель: " + string.Join(", ", servers);
    }
}
