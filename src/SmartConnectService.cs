/*
 * Chooses a server by timing a TCP connect to every endpoint host in parallel and taking the
 * fastest. Servers without a host are skipped, and if no probe succeeds the first listed server is
 * used.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace VpnApp;

/// <summary>
/// Умное подключение: выбор сервера по TCP-ping ближайшего VPN-сервера.
/// </summary>
public static class SmartConnectService
{
    private const int DefaultPort = 51820;
    private const int TimeoutMs = 2500;

    /// <summary>Сервер с минимальным временем подключения, иначе первый доступный.</summary>
    public static async Task<int?> PickBestServerIdAsync(
        IEnumerable<ServerInfo> servers,
        CancellationToken cancellationToken = default)
    {
        var list = servers.Where(s => !string.IsNullOrWhiteSpace(s.EndpointHost)).ToList();
        if (list.Count == 0)
            return null;

        var results = await Task.WhenAll(list.Select(async s =>
        {
            var ms = await ProbeLatencyMsAsync(s.EndpointHost, DefaultPort, cancellationToken);
            return (Server: s, Ms: ms);
        }));

        // Failed probes (-1) are dropped; for example A at 40 ms, B at -1 and C at 25 ms picks C.
        // OrderBy is stable, so on equal times the earlier server wins.
        var best = results
            .Where(r => r.Ms >= 0)
            .OrderBy(r => r.Ms)
            .Select(r => r.Server)
            .FirstOrDefault();

        return (best ?? list[0]).Id;
    }

    /// <summary>TCP-ping endpoint хоста (миллисекунды или -1 при ошибке).</summary>
    public static async Task<int> ProbeLatencyMsAsync(
        string host,
        int port = DefaultPort,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Each probe gives up after 2.5 s or on caller cancellation; both end in the catch and
            // report -1.
            cts.CancelAfter(TimeoutMs);
            await client.ConnectAsync(host, port, cts.Token);
            sw.Stop();
            return (int)sw.ElapsedMilliseconds;
        }
        catch
        {
            return -1;
        }
    }
}
