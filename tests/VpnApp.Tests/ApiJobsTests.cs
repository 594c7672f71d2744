/*
 * Runs the client's ApiConnection against an in-memory VpnApiStub server that the StubApi class
 * fixture shares across the tests. The tests cover sign-up, password and TOTP sign-in, billing
 * links for unpaid accounts, configs for paid ones, port forwards, account deletion and download
 * URLs. Each test signs up its own account through NewEmail, so tests don't trip over one another
 * in the shared user store. Paid state comes only from stub.Server.MarkPaid, since no billing
 * route sets it. VpnSession.ConnectAsync really runs and is expected to throw once it has written
 * its config files.
 */
using System.IO;
using System.Net.Http;
using VpnApiStub;
using Xunit;
using static VpnApp.Tests.StubApi;

namespace VpnApp.Tests;

public class ApiJobsTests(StubApi stub) : IClassFixture<StubApi>
{
    [Fact]
    public async Task RegisterShowsAnInactiveAccountAndRefusesATakenEmail()
    {
        var email = NewEmail();
        using var api = await SignUpAsync(email);

        var me = await api.GetMeAsync();
        Assert.Equal(email, me.Email);
        Assert.Equal("inactive", me.SubscriptionStatus);

        using var again = await ApiConnection.CreateAsync();
        // The stub answers 409 for a taken email, and the test finds that status code in the
        // exception's message text.
        var taken = await Assert.ThrowsAsync<HttpRequestException>(() => again.RegisterAsync(email, Password));
        Assert.Contains("409", taken.Message);
    }

    [Fact]
    public async Task SignInChecksThePasswordAndTheTwoFactorCode()
    {
        var email = NewEmail();
        using var api = await SignUpAsync(email);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync(email, "wrong-password"));

        var setup = await api.Setup2FaAsync();
        Assert.StartsWith("otpauth://totp/", setup.OtpauthUri);
        // A code for the current 30-second step confirms the pending secret; the stub would also
        // accept the step on either side.
        await api.Confirm2FaAsync(Totp.Code(setup.Secret, DateTimeOffset.UtcNow));
        Assert.True((await api.GetMeAsync()).TotpEnabled);

        var withoutOtp = await api.LoginAsync(email, Password);
        Assert.True(withoutOtp.TotpRequired);
        // Without a code the stub returns only TotpRequired, and the client's result then holds an
        // empty AccessToken.
        Assert.Equal("", withoutOtp.AccessToken);
        // A code an hour ahead lies far outside the stub's one-step window on either side, so the
        // login must be refused.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.LoginAsync(email, Password, Totp.Code(setup.Secret, DateTimeOffset.UtcNow.AddHours(1))));

        var withOtp = await api.LoginAsync(email, Password, Totp.Code(setup.Secret, DateTimeOffset.UtcNow));
        Assert.False(withOtp.TotpRequired);
        // A separate connection shows that the token from the 2FA login works on its own, apart
        // from the sign-up session.
        using var session = await ApiConnection.CreateAsync();
        session.SetToken(withOtp.AccessToken);
        Assert.Equal(email, (await session.GetMeAsync()).Email);

        await session.Disable2FaAsync(Password, Totp.Code(setup.Secret, DateTimeOffset.UtcNow));
        Assert.False((await session.GetMeAsync()).TotpEnabled);
    }

    [Fact]
    public async Task AnUnpaidAccountGetsPaymentLinksButNoConfig()
    {
        using var api = await SignUpAsync(NewEmail());

        var config = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetConfigAsync());
        Assert.Contains("403", config.Message);
        // MainWindow.Activate_Click shows "test activation is off" for a 403.
        var dev = await Assert.ThrowsAsync<HttpRequestException>(api.ActivateDevSubscriptionAsync);
        // The stub answers 403 on activate-dev only when it was built with dev activation off.
        Assert.Contains("403", dev.Message);

        Assert.StartsWith(stub.Server.BaseUrl + "/", await api.CreateCheckoutAsync());
        Assert.EndsWith("method=sbp", await api.CreateYookassaCheckoutAsync("sbp"));
        Assert.StartsWith(stub.Server.BaseUrl + "/", await api.CreatePortalAsync());

        // In the stub, sync always returns the same message, so the account stays inactive with no
        // period end.
        await api.SyncSubscriptionAsync();
        var subscription = await api.GetSubscriptionAsync();
        Assert.Equal("inactive", subscription.Status);
        Assert.Null(subscription.CurrentPeriodEnd);
        Assert.True(subscription.PriceRub > 0);
    }

    [Fact]
    public async Task APaidAccountListsServersAndSavesItsConfigs()
    {
        var email = NewEmail();
        using var api = await SignUpAsync(email);
        var end = DateTime.UtcNow.AddDays(30);
        stub.Server.MarkPaid(email, "yookassa", end);

        var subscription = await api.GetSubscriptionAsync();
        Assert.Equal("active", subscription.Status);
        // CurrentPeriodEnd comes back through JSON, so it is converted to UTC and compared within
        // a second rather than exactly.
        Assert.Equal(end, subscription.CurrentPeriodEnd!.Value.ToUniversalTime(), TimeSpan.FromSeconds(1));
        Assert.Equal("yookassa", subscription.PaymentProvider);
        var servers = await api.GetServersAsync();
        Assert.Equal(2, servers.Count);

        // As the connect button runs it: the config is fetched and saved, then starting the
        // tunnel fails here, where there is no Windows.
        var split = new AppSettings { SplitTunnelLocal = true, FullTunnel = false };
        await Assert.ThrowsAnyAsync<Exception>(() => VpnSession.ConnectAsync(api, split, servers[1].Id));
        // The app's saved copy and the WireGuard-side copy must both carry the rewritten routes.
        foreach (var path in new[] { WireGuardHelper.ConfigPath, WireGuardHelper.WireGuardConfigPath })
        {
            var saved = File.ReadAllText(path);
            Assert.Contains("AllowedIPs = 0.0.0.0/1, 128.0.0.0/2, 192.0.0.0/9", saved);
            Assert.DoesNotContain("0.0.0.0/0", saved);
            Assert.Contains($"Endpoint = {servers[1].EndpointHost}:51820", saved);
        }

        var full = new AppSettings { FullTunnel = true };
        await Assert.ThrowsAnyAsync<Exception>(() => VpnSession.ConnectAsync(api, full, servers[0].Id));
        // With FullTunnel the stub's AllowedIPs line is kept as sent.
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0", File.ReadAllText(WireGuardHelper.ConfigPath));

        var openVpn = new AppSettings { VpnProtocol = "openvpn" };
        // The OpenVPN path fails with InvalidOperationException in particular, after the .ovpn
        // file has been written.
        await Assert.ThrowsAsync<InvalidOperationException>(() => VpnSession.ConnectAsync(api, openVpn, servers[0].Id));
        var ovpn = File.ReadAllText(OpenVpnHelper.ConfigPath);
        Assert.Contains($"remote {servers[0].EndpointHost} 1194\n", ovpn);
        // The stub sends CRLF lines but the saved file holds LF only, so the client converts line
        // endings when saving.
        Assert.DoesNotContain("\r", ovpn);
    }

    [Fact]
    public async Task PortForwardsAreCreatedListedAndDeleted()
    {
        var email = NewEmail();
        using var api = await SignUpAsync(email);
        stub.Server.MarkPaid(email, "stripe", DateTime.UtcNow.AddDays(30));

        var created = await api.CreatePortForwardAsync(1, 8080, "udp");
        // Assert.Single also proves that the fresh account had no other forwards.
        var listed = Assert.Single(await api.GetPortForwardsAsync());
        Assert.Equal(created.Id, listed.Id);
        Assert.NotNull(listed.TunnelIp);
        // The client builds Display from the external port, tunnel address, internal port and
        // protocol.
        Assert.Equal($":{created.ExternalPort} → {listed.TunnelIp}:8080 (udp)", listed.Display);

        await api.DeletePortForwardAsync(created.Id);
        Assert.Empty(await api.GetPortForwardsAsync());
    }

    [Fact]
    public async Task DeletingTheAccountNeedsThePassword()
    {
        using var api = await SignUpAsync(NewEmail());

        await Assert.ThrowsAsync<HttpRequestException>(() => api.DeleteAccountAsync("wrong-password"));
        // The failed delete must leave the account usable; this call would throw if the account
        // had been removed.
        await api.GetMeAsync();

        await api.DeleteAccountAsync(Password);
        // Deleting the account drops every token of that user in the stub, so the same connection
        // now gets 401.
        await Assert.ThrowsAsync<HttpRequestException>(api.GetMeAsync);
    }

    [Fact]
    public async Task DownloadUrlsUseTheWorkingBaseAndNoBuiltInAddress()
    {
        var info = await ApiConnection.GetPublicInfoAsync();

        var moved = ApiConnection.ResolveDownloadUrl(
            new PublicInfo { DownloadUrl = "https://downloads.example/files/VpnSetup.exe?v=2" });
        // The download URL's host is swapped for the working base, and its path and query are
        // kept.
        Assert.Equal(stub.Server.BaseUrl + "/files/VpnSetup.exe?v=2", moved);

        Assert.Equal([stub.Server.BaseUrl + "/downloads/VpnSetup.exe"], ApiConnection.GetDownloadUrls(info));

        // Without the setting the built-in addresses, which sign-in also tries, are all HTTPS.
        Environment.SetEnvironmentVariable("VPNAPP_API_URL", null);
        // The finally block restores the variable so that later tests still reach the stub.
        try
        {
            Assert.All(ApiConnection.GetDownloadUrls(new PublicInfo()), url => Assert.StartsWith("https://", url));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VPNAPP_API_URL", stub.Server.BaseUrl);
        }
    }
}
