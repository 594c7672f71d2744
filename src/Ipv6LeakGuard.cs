/*
 * Blocks outbound global-unicast IPv6 (2000::/3) with a named Windows Firewall rule when
 * BlockIpv6Leak is on; Release deletes that rule through the kill switch's netsh helper.
 */
namespace VpnApp;

/// <summary>Защита от утечки IPv6: правило брандмауэра блокирует исходящий глобальный IPv6.</summary>
public static class Ipv6LeakGuard
{
    private const string RuleName = AppBranding.Name + " IPv6 Guard";

    public static void ApplyIfNeeded(AppSettings settings)
    {
        if (!settings.BlockIpv6Leak)
            return;
        // Deleting first keeps repeated calls from stacking rules with the same name.
        Release();
        KillSwitch.RunNetsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=block remoteip=2000::/3");
        AppLog.Info("IPv6 заблокирован");
    }

    public static void Release() =>
        KillSwitch.RunNetsh($"advfirewall firewall delete rule name=\"{RuleName}\"");
}
