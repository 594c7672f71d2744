/*
 * Measures download and upload through the VPN tunnel adapter and wraps each reading in an
 * immutable snapshot with readable text. The caller calls Sample repeatedly, and each call
 * compares the adapter's IPv4 byte counters with the previous call's to get speeds. Session totals
 * count from a baseline counter value. OnConnected and OnDisconnected reset the cached adapter and
 * sampling state. A stopped tunnel, a missing adapter or any read failure yields the shared empty
 * snapshot.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace VpnApp;

/// <summary>Снимок трафика интерфейса WireGuard.</summary>
public sealed class TrafficSnapshot
{
    public bool Available { get; init; }

    /// <summary>Байт/сек загрузка (входящий).</summary>
    public long DownloadSpeed { get; init; }

    /// <summary>Байт/сек отдача (исходящий).</summary>
    public long UploadSpeed { get; init; }

    /// <summary>Всего скачано за сессию VPN, байт.</summary>
    public long TotalDownload { get; init; }

    /// <summary>Всего отдано за сессию VPN, байт.</summary>
    public long TotalUpload { get; init; }

    /// <summary>
    /// One shared instance with all values zero and Available false, returned whenever no reading
    /// can be taken.
    /// </summary>
    public static TrafficSnapshot Empty { get; } = new();

    public string DownloadSpeedText => FormatSpeed(DownloadSpeed);
    public string UploadSpeedText => FormatSpeed(UploadSpeed);
    public string TotalDownloadText => FormatBytes(TotalDownload);
    public string TotalUploadText => FormatBytes(TotalUpload);

    /// <summary>
    /// Uses 1024-based units; zero or negative gives 0 B/s, and 1536 gives 1.5 KB/s.
    /// </summary>
    public static string FormatSpeed(long bytesPerSec)
    {
        if (bytesPerSec <= 0) return "0 B/s";
        if (bytesPerSec < 1024) return $"{bytesPerSec} B/s";
        if (bytesPerSec < 1024L * 1024) return $"{bytesPerSec / 1024.0:0.#} KB/s";
        return $"{bytesPerSec / (1024.0 * 1024.0):0.##} MB/s";
    }

    /// <summary>
    /// Same scheme as FormatSpeed plus a GB step; 3,221,225,472 bytes gives 3 GB.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024L * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):0.##} MB";
        return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.##} GB";
    }
}

/// <summary>Считает скорость и объём трафика через адаптер VPN-туннеля.</summary>
public sealed class TrafficMonitor
{
    private NetworkInterface? _iface;
    private long _lastRx;
    private long _lastTx;
    /// <summary>
    /// MinValue means no previous reading, so the next Sample reports zero speed instead of using
    /// an unknown interval.
    /// </summary>
    private DateTime _lastSample = DateTime.MinValue;
    private long _sessionRx;
    private long _sessionTx;
    private long _baselineRx;
    private long _baselineTx;
    private bool _sessionActive;

    /// <summary>
    /// Clears the cached adapter so it is searched for again, and zeroes the baseline while marking
    /// the session active, so later totals equal the raw adapter counters.
    /// </summary>
    public void OnConnected()
    {
        _iface = null;
        _lastSample = DateTime.MinValue;
        _sessionActive = true;
        _sessionRx = 0;
        _sessionTx = 0;
        _baselineRx = 0;
        _baselineTx = 0;
    }

    /// <summary>
    /// Clearing the active flag makes the next successful Sample capture fresh baselines.
    /// </summary>
    public void OnDisconnected()
    {
        _sessionActive = false;
        _iface = null;
        _lastSample = DateTime.MinValue;
    }

    public TrafficSnapshot Sample(bool tunnelRunning)
    {
        if (!tunnelRunning)
        {
            _iface = null;
            return TrafficSnapshot.Empty;
        }

        if (_iface is null)
            _iface = FindTunnelInterface();

        if (_iface is null)
            return TrafficSnapshot.Empty;

        try
        {
            var stats = _iface.GetIPv4Statistics();
            var rx = stats.BytesReceived;
            var tx = stats.BytesSent;
            var now = DateTime.UtcNow;

            // A new instance, or one after OnDisconnected, takes the current counters as the
            // baseline, so its first totals are zero.
            if (!_sessionActive)
            {
                _sessionActive = true;
                _baselineRx = rx;
                _baselineTx = tx;
                _sessionRx = 0;
                _sessionTx = 0;
            }

            long dlSpeed = 0, ulSpeed = 0;
            if (_lastSample != DateTime.MinValue)
            {
                var seconds = (now - _lastSample).TotalSeconds;
                // Intervals of 50 ms or less leave speeds at zero; otherwise a 2048-byte rise in
                // rx over 2 s gives 1024 B/s.
                if (seconds > 0.05)
                {
                    dlSpeed = (long)Math.Max(0, (rx - _lastRx) / seconds);
                    ulSpeed = (long)Math.Max(0, (tx - _lastTx) / seconds);
                }
            }

            _sessionRx = Math.Max(0, rx - _baselineRx);
            _sessionTx = Math.Max(0, tx - _baselineTx);
            _lastRx = rx;
            _lastTx = tx;
            _lastSample = now;

            return new TrafficSnapshot
            {
                Available = true,
                DownloadSpeed = dlSpeed,
                UploadSpeed = ulSpeed,
                TotalDownload = _sessionRx,
                TotalUpload = _sessionTx,
            };
        }
        catch
        {
            return TrafficSnapshot.Empty;
        }
    }

    /// <summary>
    /// Returns the first Up adapter whose name contains the tunnel name or whose description
    /// contains WireGuard, ignoring case; null makes Sample search again on its next call.
    /// </summary>
    private static NetworkInterface? FindTunnelInterface()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up)
                continue;
            var desc = ni.Description;
            var name = ni.Name;
            if (name.Contains(WireGuardHelper.TunnelName, StringComparison.OrdinalIgnoreCase)
                || desc.Contains("WireGuard", StringComparison.OrdinalIgnoreCase))
                return ni;
        }
        return null;
    }
}
