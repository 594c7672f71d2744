/*
 * Decides whether an automatic reconnect may run and, if it may, raises ReconnectRequested so the
 * owner performs the actual connect. A reconnect needs the user to want the connection, no
 * intentional disconnect, no attempt already in flight, an expired cooldown, and WireGuardHelper
 * reporting the tunnel down.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace VpnApp;

/// <summary>
/// Автопереподключение для «Интернет через VPN»: после сна, смены сети, обрыва.
/// </summary>
public sealed class ReconnectService
{
    private DateTime _cooldownUntil = DateTime.MinValue;
    private bool _reconnecting;

    public bool WantConnected { get; set; }
    public bool IntentionalDisconnect { get; set; }

    public event Func<Task>? ReconnectRequested;

    public bool CanAttemptReconnect()
    {
        if (!WantConnected || IntentionalDisconnect || _reconnecting)
            return false;
        if (DateTime.UtcNow < _cooldownUntil)
            return false;
        return !WireGuardHelper.IsTunnelRunning();
    }

    public async Task TryReconnectAsync(string reason)
    {
        if (!CanAttemptReconnect())
            return;

        _reconnecting = true;
        // Each attempt blocks further attempts for 8 s, so a burst of network events collapses
        // into one reconnect.
        _cooldownUntil = DateTime.UtcNow.AddSeconds(8);
        AppLog.Info($"Автопереподключение · {reason}");

        try
        {
            // When several handlers are subscribed, only the task from the last one is awaited.
            if (ReconnectRequested != null)
                await ReconnectRequested();
        }
        finally
        {
            _reconnecting = false;
        }
    }

    public void OnConnectionLost()
    {
        // Replaces any current cooldown, including a longer one left by a recent attempt.
        _cooldownUntil = DateTime.UtcNow.AddSeconds(3);
    }

    public void ResetAfterUserDisconnect()
    {
        WantConnected = false;
        IntentionalDisconnect = false;
        _reconnecting = false;
    }

    public void ResetAfterUserConnect()
    {
        WantConnected = true;
        IntentionalDisconnect = false;
    }

    public static void RegisterNetworkEvents(Action triggerReconnect)
    {
        NetworkChange.NetworkAddressChanged += (_, _) => triggerReconnect();
        NetworkChange.NetworkAvailabilityChanged += (_, _) => triggerReconnect();
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Resume)
                triggerReconnect();
        };
    }
}
