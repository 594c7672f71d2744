/*
 * Wraps one HttpClient bound to a base address and exposes typed calls to the service's JSON
 * endpoints for accounts, two-factor setup, subscriptions, servers, VPN configs and port forwards.
 * Every public call goes through one of four private helpers. Each helper sends the request, turns
 * a non-success status into an exception holding the status code and body, and deserializes the
 * reply. Any failure inside a helper is rethrown as an HttpRequestException with the original as
 * inner exception, so callers need catch only that type. The token set by SetToken applies to
 * every later request on the instance.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VpnApp;

public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// These options are used only for reading replies: with SnakeCaseLower and case-insensitive
    /// matching, a field such as access_token lands in AccessToken. Request bodies are serialized
    /// without them.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public ApiClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
        };
    }

    public void SetToken(string? token)
    {
        // Passing null removes the Authorization header; otherwise a Bearer header goes out with
        // every later request from this instance.
        _http.DefaultRequestHeaders.Authorization = token is null
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<string> RegisterAsync(string email, string password)
    {
        var response = await PostAsync<TokenResponse>("api/v1/register", new { email, password });
        return response.AccessToken;
    }

    public async Task<LoginResult> LoginAsync(string email, string password, string? otp = null)
    {
        // Bodies use default serializer options, so a null otp is sent as an explicit JSON null
        // rather than omitted.
        var response = await PostAsync<TokenResponse>("api/v1/login", new { email, password, otp });
        // TotpRequired is passed through so the caller can see whether the server asked for a
        // one-time code.
        return new LoginResult { AccessToken = response.AccessToken, TotpRequired = response.TotpRequired };
    }

    public async Task<UserInfo> GetMeAsync() => await GetAsync<UserInfo>("api/v1/me");

    public async Task<SubscriptionInfo> GetSubscriptionAsync() => await GetAsync<SubscriptionInfo>("api/v1/subscription");

    public async Task<PublicInfo> GetPublicInfoAsync() => await GetAsync<PublicInfo>("api/v1/public/info");

    public async Task<string> CreateYookassaCheckoutAsync(string method = "any")
    {
        var response = await PostAsync<CheckoutResponse>(
            $"api/v1/subscription/checkout/yookassa?method={method}",
            new { });
        return response.CheckoutUrl;
    }

    public async Task<string> CreateCheckoutAsync()
    {
        var response = await PostAsync<CheckoutResponse>("api/v1/subscription/checkout", new { });
        return response.CheckoutUrl;
    }

    public async Task<string> CreatePortalAsync()
    {
        var response = await PostAsync<PortalResponse>("api/v1/subscription/portal", new { });
        return response.PortalUrl;
    }

    public async Task<List<ServerInfo>> GetServersAsync() => await GetAsync<List<ServerInfo>>("api/v1/servers");

    public async Task<VpnConfig> GetConfigAsync(
        int serverId = 1,
        string protocol = "wireguard",
        bool fullTunnel = false,
        bool smartDns = false)
    {
        // Only protocol needs escaping. The booleans are spelled lowercase by hand because
        // bool.ToString gives True/False. For example (2, "wireguard", true, false) yields
        // api/v1/config?server_id=2&protocol=wireguard&full_tunnel=true&smart_dns=false.
        var path = $"api/v1/config?server_id={serverId}&protocol={Uri.EscapeDataString(protocol)}" +
                   $"&full_tunnel={(fullTunnel ? "true" : "false")}&smart_dns={(smartDns ? "true" : "false")}";
        return await GetAsync<VpnConfig>(path);
    }

    public async Task<List<PortForwardInfo>> GetPortForwardsAsync() =>
        await GetAsync<List<PortForwardInfo>>("api/v1/port-forwards");

    /// <summary>
    /// The anonymous object spells server_id and internal_port in snake_case itself, since the
    /// naming policy is not applied when serializing bodies.
    /// </summary>
    public async Task<PortForwardInfo> CreatePortForwardAsync(int serverId, int internalPort, string protocol) =>
        await PostAsync<PortForwardInfo>("api/v1/port-forwards",
            new { server_id = serverId, internal_port = internalPort, protocol });

    public async Task DeletePortForwardAsync(int id) => await DeleteAsync($"api/v1/port-forwards/{id}");

    public async Task<TotpSetupInfo> Setup2FaAsync() => await PostAsync<TotpSetupInfo>("api/v1/2fa/setup", new { });

    public async Task Confirm2FaAsync(string otp) =>
        await PostAsync<MessageResponse>("api/v1/2fa/confirm", new { otp });

    public async Task Disable2FaAsync(string password, string otp) =>
        await PostAsync<MessageResponse>("api/v1/2fa/disable", new { password, otp });

    /// <summary>
    /// The password travels as a JSON body on a DELETE, which the plain DeleteAsync helper cannot
    /// carry.
    /// </summary>
    public async Task DeleteAccountAsync(string password) =>
        await DeleteWithBodyAsync("api/v1/me", new { password });

    private async Task<T> GetAsync<T>(string path)
    {
        try
        {
            var response = await _http.GetAsync(path);
            await EnsureSuccess(response);
            var content = await response.Content.ReadAsStringAsync();
            // Deserialize returns null when the body is the JSON literal null, which is turned
            // into an error here; an empty or malformed body throws a JsonException instead. The
            // catch below wraps both.
            return JsonSerializer.Deserialize<T>(content, _json)
                ?? throw new InvalidOperationException("Empty response");
        }
        catch (Exception ex)
        {
            // Catches everything, including the errors raised just above, so the caller only ever
            // sees an HttpRequestException.
            throw WrapNetworkError(ex);
        }
    }

    private async Task<T> PostAsync<T>(string path, object body)
    {
        try
        {
            // Property names go out exactly as written in the anonymous object, and null members
            // are included.
            var json = JsonSerializer.Serialize(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(path, content);
            await EnsureSuccess(response);
            var result = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<T>(result, _json)
                ?? throw new InvalidOperationException("Empty response");
        }
        catch (Exception ex)
        {
            throw WrapNetworkError(ex);
        }
    }

    private async Task DeleteAsync(string path)
    {
        try
        {
            var response = await _http.DeleteAsync(path);
            await EnsureSuccess(response);
        }
        catch (Exception ex)
        {
            throw WrapNetworkError(ex);
        }
    }

    private async Task DeleteWithBodyAsync(string path, object body)
    {
        try
        {
            // HttpClient has no DELETE shortcut that takes content, so the request message is
            // built by hand.
            var request = new HttpRequestMessage(HttpMethod.Delete, path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            var response = await _http.SendAsync(request);
            await EnsureSuccess(response);
        }
        catch (Exception ex)
        {
            throw WrapNetworkError(ex);
        }
    }

    /// <summary>
    /// Successful replies are left unread here. For an error, the message holds the numeric status
    /// and the raw body; for example, status 403 with body abc gives a message ending in 403: abc.
    /// </summary>
    private static async Task EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync();
        throw new HttpRequestException($"Ошибка сервера {(int)response.StatusCode}: {body}");
    }

    /// <summary>
    /// A message containing SSL in any letter case is replaced by a fixed user-facing text; every
    /// other exception keeps its own message. Both branches keep the original as InnerException.
    /// </summary>
    private static HttpRequestException WrapNetworkError(Exception ex)
    {
        if (ex is HttpRequestException http && http.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase))
        {
            return new HttpRequestException(
                "Не удалось установить защищённое соединение (SSL). Домен vpn-service.example ещё настраивается — приложение попробует резервный адрес.",
                ex);
        }

        return new HttpRequestException(ex.Message, ex);
    }

    public void Dispose() => _http.Dispose();

    public async Task ActivateDevSubscriptionAsync()
    {
        // Only success matters here; the reply's message text is discarded.
        await PostAsync<MessageResponse>("api/v1/subscription/activate-dev", new { });
    }

    public async Task SyncSubscriptionAsync()
    {
        await PostAsync<MessageResponse>("api/v1/subscription/sync", new { });
    }

    /// <summary>
    /// Reply shapes used only inside this class. Each string has a non-null default, so a missing
    /// field reads as empty text.
    /// </summary>
    private sealed class TokenResponse
    {
        public string AccessToken { get; set; } = "";
        public bool TotpRequired { get; set; }
    }

    private sealed class CheckoutResponse
    {
        public string CheckoutUrl { get; set; } = "";
    }

    private sealed class PortalResponse
    {
        public string PortalUrl { get; set; } = "";
    }

    private sealed class MessageResponse
    {
        public string Message { get; set; } = "";
    }
}

public sealed class LoginResult
{
    public string AccessToken { get; set; } = "";
    public bool TotpRequired { get; set; }
}

public sealed class UserInfo
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string SubscriptionStatus { get; set; } = "";
    public bool TotpEnabled { get; set; }
}

/// <summary>
/// Protocol stays wireguard when the reply omits the field.
/// </summary>
public sealed class VpnConfig
{
    public string Config { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string Protocol { get; set; } = "wireguard";
}

public sealed class ServerInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string EndpointHost { get; set; } = "";

    /// <summary>
    /// Gives a label such as Name (DE).
    /// </summary>
    public string DisplayName => $"{Name} ({CountryCode})";
    /// <summary>
    /// ToUpperInvariant makes the match case-insensitive, so de and DE give the same flag. Any code
    /// outside these six, including an empty one, falls back to the globe.
    /// </summary>
    public string Flag => CountryCode.ToUpperInvariant() switch
    {
        "FI" => "🇫🇮",
        "DE" => "🇩🇪",
        "NL" => "🇳🇱",
        "US" => "🇺🇸",
        "FR" => "🇫🇷",
        "GB" => "🇬🇧",
        _ => "🌍",
    };
}

public sealed class SubscriptionInfo
{
    public string Status { get; set; } = "";
    public DateTime? CurrentPeriodEnd { get; set; }
    public float PriceUsd { get; set; }
    public float PriceRub { get; set; }
    public string? PaymentProvider { get; set; }
}

public sealed class PublicInfo
{
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public bool PaymentEnabled { get; set; }
    public bool DevMode { get; set; }
    public bool DevActivateAvailable { get; set; }
    /// <summary>
    /// The single-item default applies only when the reply omits the field.
    /// </summary>
    public List<string> VpnProtocols { get; set; } = ["wireguard"];
    public bool StripeEnabled { get; set; }
    public bool YookassaEnabled { get; set; }
    public float PriceUsd { get; set; }
    public float PriceRub { get; set; }
}

public sealed class PortForwardInfo
{
    public int Id { get; set; }
    public int ServerId { get; set; }
    public int ExternalPort { get; set; }
    public int InternalPort { get; set; }
    public string? TunnelIp { get; set; }
    public string Protocol { get; set; } = "tcp";

    /// <summary>
    /// A missing TunnelIp shows as ?. For example, external 51000, internal 8080, tcp and no IP
    /// gives :51000 → ?:8080 (tcp).
    /// </summary>
    public string Display => $":{ExternalPort} → {TunnelIp ?? "?"}:{InternalPort} ({Protocol})";
}

public sealed class TotpSetupInfo
{
    public string Secret { get; set; } = "";
    public string OtpauthUri { get; set; } = "";
}
