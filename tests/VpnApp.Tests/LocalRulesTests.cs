/*
 * Tests the app's helpers one at a time: log channels and the report, server choice, the reconnect
 * policy, traffic text, the single-instance lock, translations and the DNS check. Several of these
 * helpers keep static state shared by the whole test run, such as log files, the current language
 * and the mutex. So each test either leaves that state as it found it or writes values no other
 * test can produce.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace VpnApp.Tests;

public class AppLogTests
{
    [Fact]
    public void EachChannelKeepsItsOwnLinesAndTheReportHoldsThemAll()
    {
        // A unique id stops lines written by other tests or runs from satisfying the Contains
        // checks on the shared log files.
        var id = Guid.NewGuid().ToString("N");
        var lines = new Dictionary<LogChannel, string>
        {
            [LogChannel.App] = "app " + id,
            [LogChannel.Tunnel] = "tunnel " + id,
            [LogChannel.Service] = "service " + id,
        };
        AppLog.Info(lines[LogChannel.App]);
        AppLog.Tunnel(lines[LogChannel.Tunnel]);
        AppLog.Service(lines[LogChannel.Service]);

        foreach (var (channel, line) in lines)
        {
            Assert.Contains(line, File.ReadAllText(AppLog.FilePath(channel)));
            Assert.Contains(line, AppLog.GetRecentText(channel));
            // Channels must not bleed into each other, checked here through the recent-text
            // buffers only.
            foreach (var other in lines.Keys.Where(c => c != channel))
                Assert.DoesNotContain(line, AppLog.GetRecentText(other));
        }

        // CreateReport returns a path, and the report must carry a "--- title ---" heading for
        // each channel.
        var report = File.ReadAllText(AppLog.CreateReport());
        foreach (var (channel, line) in lines)
        {
            Assert.Contains($"--- {AppLog.ChannelTitle(channel)} ---", report);
            Assert.Contains(line, report);
        }
    }
}

public class SmartConnectTests
{
    [Fact]
    public async Task PicksTheReachableServerElseTheFirstWithAHostElseNone()
    {
        var listener = new TcpListener(IPAddress.Loopback, 51820);
        listener.Start();
        try
        {
            var best = await SmartConnectService.PickBestServerIdAsync(
            [
                new ServerInfo { Id = 1, EndpointHost = "127.0.0.2" },
                new ServerInfo { Id = 2, EndpointHost = "127.0.0.1" },
            ]);
            Assert.Equal(2, best);
        }
        finally
        {
            // Stopping in finally frees the port even when an assert fails, and leaves the next
            // case with no reachable host.
            listener.Stop();
        }

        // With nothing reachable, the first server with a non-empty host is chosen: Id 1 is blank,
        // so Id 2.
        var firstWithHost = await SmartConnectService.PickBestServerIdAsync(
        [
            new ServerInfo { Id = 1, EndpointHost = "" },
            new ServerInfo { Id = 2, EndpointHost = "127.0.0.2" },
            new ServerInfo { Id = 3, EndpointHost = "127.0.0.3" },
        ]);
        Assert.Equal(2, firstWithHost);

        // A server without a host cannot be picked, so the result is null.
        Assert.Null(await SmartConnectService.PickBestServerIdAsync([new ServerInfo { Id = 1 }]));
    }
}

public class ReconnectServiceTests
{
    [Fact]
    public async Task ReconnectsOnceWhenWantedAndNotAgainWithinTheCooldown()
    {
        var service = new ReconnectService { WantConnected = true };
        var requests = 0;
        service.ReconnectRequested += () =>
        {
            requests++;
            return Task.CompletedTask;
        };

        await service.TryReconnectAsync("обрыв");
        // The second call comes within the cooldown, so the request count stays at 1.
        await service.TryReconnectAsync("сеть");

        Assert.Equal(1, requests);
    }

    [Fact]
    public async Task NoReconnectWhenNotWantedOrDisconnectedOnPurposeOrJustLost()
    {
        var notWanted = new ReconnectService();
        // A deliberate disconnect blocks a reconnect even while a connection is wanted.
        var onPurpose = new ReconnectService { WantConnected = true, IntentionalDisconnect = true };
        var requests = 0;
        foreach (var service in new[] { notWanted, onPurpose })
        {
            service.ReconnectRequested += () =>
            {
                requests++;
                return Task.CompletedTask;
            };
            await service.TryReconnectAsync("сеть");
        }

        Assert.Equal(0, requests);

        var lost = new ReconnectService { WantConnected = true };
        lost.OnConnectionLost();
        // Right after a loss, the service does not yet allow an attempt.
        Assert.False(lost.CanAttemptReconnect());
    }
}

public class TrafficTests
{
    [Fact]
    public void SpeedsAndTotalsChangeUnitAtEachBoundary()
    {
        Assert.Equal("0 B/s", TrafficSnapshot.FormatSpeed(0));
        // 1023 is the last value shown in bytes; 1024 switches to 1 KB and 1048576 to 1 MB.
        Assert.Equal("1023 B/s", TrafficSnapshot.FormatSpeed(1023));
        Assert.Equal("1 KB/s", TrafficSnapshot.FormatSpeed(1024));
        Assert.Equal("1 MB/s", TrafficSnapshot.FormatSpeed(1024 * 1024));

        Assert.Equal("0 B", TrafficSnapshot.FormatBytes(0));
        Assert.Equal("1023 B", TrafficSnapshot.FormatBytes(1023));
        Assert.Equal("1 KB", TrafficSnapshot.FormatBytes(1024));
        Assert.Equal("1 MB", TrafficSnapshot.FormatBytes(1024 * 1024));
        Assert.Equal("1 GB", TrafficSnapshot.FormatBytes(1024L * 1024 * 1024));

        // Sampling with false reports no data available.
        Assert.False(new TrafficMonitor().Sample(false).Available);
    }
}

public class SingleInstanceTests
{
    [Fact]
    public void TheFirstCallTakesTheMutexAndASecondIsRefused()
    {
        Assert.True(SingleInstance.TryAcquire());
        // The mutex is still held from the first call, so the same process cannot take it again.
        Assert.False(SingleInstance.TryAcquire());
    }
}

public class StringsTests
{
    [Fact]
    public void KeysFollowTheLanguageUnknownKeysStayAndFormatFillsArguments()
    {
        try
        {
            Strings.Language = "ru";
            Assert.Equal("Подключено", Strings.Get("status.connected"));
            Strings.Language = "en";
            Assert.Equal("Connected", Strings.Get("status.connected"));
            // An unknown key comes back unchanged instead of failing.
            Assert.Equal("no.such.key", Strings.Get("no.such.key"));
            // The argument fills the "about.version" template in the current language, here
            // English.
            Assert.Equal("Version 1.2.3", Strings.Format("about.version", "1.2.3"));
        }
        finally
        {
            // The language is static, so it goes back to "ru" for tests that compare Russian text,
            // such as the DNS check.
            Strings.Language = "ru";
        }
    }
}

public class DnsCheckTests
{
    [Fact]
    public void WithoutATunnelInterfaceTheCheckSaysSo()
    {
        // The test machine has no tunnel interface, and the language is "ru", so the Russian
        // message is expected.
        Assert.Equal("DNS: интерфейс туннеля не найден", DnsLeakHelper.CheckTunnelDns());
    }
}
