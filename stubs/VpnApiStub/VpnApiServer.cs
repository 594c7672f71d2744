// Stand-in for the VPN service's HTTP API: the routes that src/ApiClient.cs calls and no others,
// kept in memory. Sign-in, 2FA, configs and port forwards do the real work; billing is a plain
// stand-in that answers unpaid, and only a test's own call (MarkPaid) marks a user paid.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace VpnApiStub;

public sealed record StubServer(int Id, string Name, string CountryCode, string EndpointHost);

public sealed record Credentials(string Email, string Password, string? Otp);

public sealed record OtpRequest(string? Password, string? Otp);

public sealed record PortForwardRequest(int ServerId, int InternalPort, string Protocol);

public sealed class VpnApiServer : IAsyncDisposable
{
    private const float PriceUsd = 4.99f;
    private const float PriceRub = 299f;

    private readonly object _lock = new();
    private readonly List<User> _users = [];
    private readonly Dictionary<string, User> _tokens = [];
    private readonly List<PortForward> _forwards = [];
    private readonly IReadOnlyList<StubServer> _servers;
    private readonly Dictionary<int, string> _serverKeys;
    private readonly bool _allowDevActivate;
    private WebApplication? _app;
    private int _nextUserId = 1;
    private int _nextForwardId = 1;
    private int _nextExternalPort = 40000;

    public VpnApiServer(IReadOnlyList<StubServer>? servers = null, bool allowDevActivate = false)
    {
        _servers = servers ??
        [
            new StubServer(1, "Helsinki", "FI", "127.0.0.2"),
            new StubServer(2, "Frankfurt", "DE", "127.0.0.3"),
        ];
        // Each server's public key is just 32 random bytes with no private half kept, and NewKey
        // makes user keys the same way, so the configs have WireGuard's shape but lead to no
        // working peer.
        _serverKeys = _servers.ToDictionary(s => s.Id, _ => NewKey());
        _allowDevActivate = allowDevActivate;
    }

    public string BaseUrl { get; private set; } = "";

    /// <summary>Starts listening on the URL (port 0 takes a free one) and returns the base URL.</summary>
    public async Task<string> StartAsync(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        _app = builder.Build();
        Map(_app.MapGroup("/api/v1"));
        await _app.StartAsync();
        BaseUrl = _app.Urls.First().TrimEnd('/');
        return BaseUrl;
    }

    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    /// <summary>Marks a user paid. Only a test calls this: no billing route does.</summary>
    public void MarkPaid(string email, string provider, DateTime periodEnd)
    {
        lock (_lock)
        {
            var user = _users.Single(u => u.Email == Normalize(email));
            user.Provider = provider;
            user.PeriodEnd = periodEnd.ToUniversalTime();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }

    private void Map(RouteGroupBuilder api)
    {
        // Fixed values: version 1.0.0, and a download link under /downloads that this server does
        // not serve, since only the /api/v1 group is mapped.
        api.MapGet("/public/info", () => new
        {
            LatestVersion = "1.0.0",
            DownloadUrl = BaseUrl + "/downloads/VpnSetup.exe",
            SiteUrl = BaseUrl,
            PaymentEnabled = true,
            StripeEnabled = true,
            YookassaEnabled = true,
            PriceUsd,
            PriceRub,
            VpnProtocols = new[] { "wireguard", "openvpn" },
            DevActivateAvailable = _allowDevActivate,
        });

        api.MapPost("/register", (Credentials body) =>
        {
            var email = Normalize(body.Email);
            if (!email.Contains('@') || (body.Password ?? "").Length < 8)
                return Error(422, "Email and a password of at least 8 characters are required");
            lock (_lock)
            {
                if (_users.Any(u => u.Email == email))
                    return Error(409, "Email already registered");
                var salt = RandomNumberGenerator.GetBytes(16);
                var user = new User
                {
                    Id = _nextUserId++,
                    Email = email,
                    Salt = salt,
                    PasswordHash = Hash(body.Password!, salt),
                    PrivateKey = NewKey(),
                };
                _users.Add(user);
                return Results.Ok(new { AccessToken = IssueToken(user) });
            }
        });

        api.MapPost("/login", (Credentials body) =>
        {
            lock (_lock)
            {
                var user = _users.FirstOrDefault(u => u.Email == Normalize(body.Email));
                if (user is null || !user.Checks(body.Password))
                    return Error(401, "Invalid email or password");
                if (user.TotpSecret is not null)
                {
                    if (string.IsNullOrWhiteSpace(body.Otp))
                        return Results.Ok(new { TotpRequired = true });
                    if (!Totp.Verify(user.TotpSecret, body.Otp))
                        return Error(401, "Invalid 2FA code");
                }

                return Results.Ok(new { AccessToken = IssueToken(user), TotpRequired = false });
            }
        });

        api.MapGet("/me", (HttpContext ctx) => WithUser(ctx, user => Results.Ok(new
        {
            user.Id,
            user.Email,
            SubscriptionStatus = user.Status,
            TotpEnabled = user.TotpSecret is not null,
        })));

        api.MapDelete("/me", (HttpContext ctx, [FromBody] Credentials body) => WithUser(ctx, user =>
        {
            if (!user.Checks(body.Password))
                return Error(403, "Wrong password");
            _users.Remove(user);
            _forwards.RemoveAll(f => f.UserId == user.Id);
            foreach (var token in _tokens.Where(t => t.Value == user).Select(t => t.Key).ToList())
                _tokens.Remove(token);
            return Results.NoContent();
        }));

        api.MapPost("/2fa/setup", (HttpContext ctx) => WithUser(ctx, user =>
        {
            if (user.TotpSecret is not null)
                return Error(400, "2FA is already enabled");
            user.PendingTotpSecret = Totp.NewSecret();
            return Results.Ok(new
            {
                Secret = user.PendingTotpSecret,
                OtpauthUri = $"otpauth://totp/VpnApp:{Uri.EscapeDataString(user.Email)}" +
                             $"?secret={user.PendingTotpSecret}&issuer=VpnApp&digits=6&period=30",
            });
        }));

        api.MapPost("/2fa/confirm", (HttpContext ctx, OtpRequest body) => WithUser(ctx, user =>
        {
            if (user.PendingTotpSecret is null)
                return Error(400, "Start 2FA setup first");
            if (!Totp.Verify(user.PendingTotpSecret, body.Otp))
                return Error(400, "Invalid 2FA code");
            user.TotpSecret = user.PendingTotpSecret;
            user.PendingTotpSecret = null;
            return Message("2FA enabled");
        }));

        api.MapPost("/2fa/disable", (HttpContext ctx, OtpRequest body) => WithUser(ctx, user =>
        {
            if (user.TotpSecret is null)
                return Error(400, "2FA is not enabled");
            if (!user.Checks(body.Password))
                return Error(403, "Wrong password");
            if (!Totp.Verify(user.TotpSecret, body.Otp))
                return Error(400, "Invalid 2FA code");
            user.TotpSecret = null;
            return Message("2FA disabled");
        }));

        api.MapGet("/subscription", (HttpContext ctx) => WithUser(ctx, user => Results.Ok(new
        {
            user.Status,
            CurrentPeriodEnd = user.PeriodEnd,
            PriceUsd,
            PriceRub,
            PaymentProvider = user.Provider,
        })));

        // Checkout, YooKassa and portal links are random paths on this server's own base URL, and
        // no route here serves them.
        api.MapPost("/subscription/checkout", (HttpContext ctx) => WithUser(ctx, _ =>
            Results.Ok(new { CheckoutUrl = $"{BaseUrl}/checkout/stripe/{NewSession()}" })));

        api.MapPost("/subscription/checkout/yookassa", (HttpContext ctx, string? method) => WithUser(ctx, _ =>
            method is "any" or "sbp" or "bank_card"
                ? Results.Ok(new { CheckoutUrl = $"{BaseUrl}/checkout/yookassa/{NewSession()}?method={method}" })
                : Error(400, "Unknown payment method")));

        api.MapPost("/subscription/portal", (HttpContext ctx) => WithUser(ctx, _ =>
            Results.Ok(new { PortalUrl = $"{BaseUrl}/portal/{NewSession()}" })));

        // Billing here never reports a payment, so a sync has nothing to change.
        api.MapPost("/subscription/sync", (HttpContext ctx) => WithUser(ctx, _ => Message("Subscription is up to date")));

        api.MapPost("/subscription/activate-dev", (HttpContext ctx) => WithUser(ctx, user =>
        {
            if (!_allowDevActivate)
                return Error(403, "Dev activation is disabled");
            user.Provider = "dev";
            user.PeriodEnd = DateTime.UtcNow.AddDays(30);
            return Message("Subscription activated");
        }));

        api.MapGet("/servers", (HttpContext ctx) => WithUser(ctx, _ => Results.Ok(_servers)));

        api.MapGet("/config", (HttpContext ctx, [FromQuery(Name = "server_id")] int serverId, string protocol) =>
            WithUser(ctx, user => Config(user, serverId, protocol)));

        api.MapGet("/port-forwards", (HttpContext ctx) => WithActiveUser(ctx, user =>
            Results.Ok(_forwards.Where(f => f.UserId == user.Id).Select(f => f.ToJson()).ToList())));

        api.MapPost("/port-forwards", (HttpContext ctx, PortForwardRequest body) => WithActiveUser(ctx, user =>
        {
            if (body.InternalPort is < 1 or > 65535 || body.Protocol is not ("tcp" or "udp"))
                return Error(400, "internal_port must be 1-65535 and protocol tcp or udp");
            if (_servers.All(s => s.Id != body.ServerId))
                return Error(404, "Server not found");
            var forward = new PortForward(_nextForwardId++, user.Id, body.ServerId, _nextExternalPort++,
                body.InternalPort, user.TunnelIp, body.Protocol);
            _forwards.Add(forward);
            return Results.Ok(forward.ToJson());
        }));

        api.MapDelete("/port-forwards/{id:int}", (HttpContext ctx, int id) => WithActiveUser(ctx, user =>
            _forwards.RemoveAll(f => f.Id == id && f.UserId == user.Id) == 0
                ? Error(404, "Port forward not found")
                : Results.NoContent()));
    }

    /// <summary>The user's WireGuard or OpenVPN config for one server; 403 without an active subscription.</summary>
    private IResult Config(User user, int serverId, string protocol)
    {
        if (user.Status != "active")
            return Error(403, "Active subscription required");
        var server = _servers.FirstOrDefault(s => s.Id == serverId);
        if (server is null)
            return Error(404, "Server not found");
        // The OpenVPN text has no ca, cert or key, which an OpenVPN client needs for TLS, so only
        // the file's layout is real.
        var config = protocol switch
        {
            "wireguard" => string.Join("\n",
                "[Interface]",
                $"PrivateKey = {user.PrivateKey}",
                $"Address = {user.TunnelIp}/32",
                "DNS = 10.8.0.1",
                "",
                "[Peer]",
                $"PublicKey = {_serverKeys[server.Id]}",
                $"Endpoint = {server.EndpointHost}:51820",
                "AllowedIPs = 0.0.0.0/0, ::/0",
                "PersistentKeepalive = 25",
                ""),
            // CRLF, as .ovpn files made on Windows come.
            "openvpn" => string.Join("\r\n",
                "client",
                "dev tun",
                "proto udp",
                $"remote {server.EndpointHost} 1194",
                "resolv-retry infinite",
                "nobind",
                "persist-key",
                "persist-tun",
                "remote-cert-tls server",
                "verb 3",
                ""),
            _ => null,
        };
        return config is null
            ? Error(400, "Unknown protocol")
            : Results.Ok(new { Config = config, ServerName = server.Name, Protocol = protocol });
    }

    /// <summary>Runs the handler for the bearer token's user under the store lock; 401 without one.</summary>
    private IResult WithUser(HttpContext ctx, Func<User, IResult> handler)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        lock (_lock)
        {
            return header.StartsWith("Bearer ", StringComparison.Ordinal)
                   && _tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var user)
                ? handler(user)
                : Error(401, "Not authenticated");
        }
    }

    private IResult WithActiveUser(HttpContext ctx, Func<User, IResult> handler) =>
        WithUser(ctx, user => user.Status == "active" ? handler(user) : Error(403, "Active subscription required"));

    private string IssueToken(User user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = user;
        return token;
    }

    private static IResult Error(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    private static IResult Message(string message) => Results.Ok(new { message });

    private static string Normalize(string? email) => (email ?? "").Trim().ToLowerInvariant();

    private static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static string NewSession() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12));

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private sealed class User
    {
        public int Id { get; init; }
        public string Email { get; init; } = "";
        public byte[] Salt { get; init; } = [];
        public byte[] PasswordHash { get; init; } = [];
        public string PrivateKey { get; init; } = "";
        public string? TotpSecret { get; set; }
        public string? PendingTotpSecret { get; set; }
        public DateTime? PeriodEnd { get; set; }
        public string? Provider { get; set; }

        /// <summary>Each user's own address in the tunnel network 10.8.0.0/16.</summary>
        public string TunnelIp => $"10.8.{(Id + 1) / 256}.{(Id + 1) % 256}";

        public string Status => PeriodEnd is null ? "inactive" : PeriodEnd > DateTime.UtcNow ? "active" : "expired";

        public bool Checks(string? password) =>
            password is not null && CryptographicOperations.FixedTimeEquals(Hash(password, Salt), PasswordHash);
    }

    private sealed record PortForward(int Id, int UserId, int ServerId, int ExternalPort, int InternalPort,
        string TunnelIp, string Protocol)
    {
        public object ToJson() => new { Id, ServerId, ExternalPort, InternalPort, TunnelIp, Protocol };
    }
}
