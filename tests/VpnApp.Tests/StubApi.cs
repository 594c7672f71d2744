using VpnApiStub;
using Xunit;

namespace VpnApp.Tests;

/// <summary>The API stand-in on a free loopback port, with VPNAPP_API_URL pointing the app at it.</summary>
public sealed class StubApi : IAsyncLifetime
{
    public const string Password = "correct-horse";

    public VpnApiServer Server { get; } = new();

    public async Task InitializeAsync() =>
        Environment.SetEnvironmentVariable("VPNAPP_API_URL", await Server.StartAsync("http://127.0.0.1:0"));

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("VPNAPP_API_URL", null);
        await Server.DisposeAsync();
    }

    public static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    /// <summary>Connects and registers as the login panel does, then uses the token.</summary>
    public static async Task<ApiClient> SignUpAsync(string email)
    {
        var api = await ApiConnection.CreateAsync();
        api.SetToken(await api.RegisterAsync(email, Password));
        return api;
    }
}
