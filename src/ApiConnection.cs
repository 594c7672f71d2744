/*
 * Finds the first reachable API base address by probing each candidate with the public info call,
 * and records it in LastWorkingBaseUrl. That address is then used to rewrite and list installer
 * download links. ResolveDownloadUrl changes nothing until CreateAsync has succeeded at least
 * once, because no address is recorded before then.
 */
using System.Net.Http;

namespace VpnApp;

public static class ApiConnection
{
    private static readonly string[] ApiUrls =
    [
        "https://vpn-service.example",
        "https://203.0.113.10:8000",
    ];

    /// <summary>VPNAPP_API_URL, read at each use, replaces the built-in addresses.</summary>
    private static string[] BaseUrls =>
        Environment.GetEnvironmentVariable("VPNAPP_API_URL") is { Length: > 0 } url ? [url] : ApiUrls;

    public static string? LastWorkingBaseUrl { get; private set; }

    /// <summary>
    /// Tries candidates in order. A failing probe, or a malformed address that fails in the
    /// constructor, disposes any client and keeps the exception, so the final error carries the
    /// last failure. The returned client belongs to the caller, who must dispose it.
    /// </summary>
    public static async Task<ApiClient> CreateAsync()
    {
        Exception? last = null;
        foreach (var url in BaseUrls)
        {
            ApiClient? client = null;
            try
            {
                client = new ApiClient(url);
                await client.GetPublicInfoAsync();
                LastWorkingBaseUrl = url.TrimEnd('/');
                return client;
            }
            catch (Exception ex)
            {
                client?.Dispose();
                last = ex;
            }
        }

        throw new HttpRequestException(
            "Не удалось подключиться к серверу VPN. Проверьте интернет. " +
            "Если домен vpn-service.example ещё настраивается — подождите или обратитесь в поддержку.",
            last);
    }

    public static async Task<PublicInfo> GetPublicInfoAsync()
    {
        using var client = await CreateAsync();
        // The public info request is issued a second time here, after the probe inside
        // CreateAsync.
        return await client.GetPublicInfoAsync();
    }

    /// <summary>Ссылка на установщик: сначала домен с сайта, затем проверенный сервер.</summary>
    public static string ResolveDownloadUrl(PublicInfo info)
    {
        var raw = info.DownloadUrl;
        if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(LastWorkingBaseUrl)) return raw;

        try
        {
            var uri = new Uri(raw);
            var baseUri = new Uri(LastWorkingBaseUrl + "/");
            if (!string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(uri.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return new Uri(baseUri, uri.PathAndQuery).ToString();
            }
        }
        catch
        {
            // оставляем как есть
        }

        return raw;
    }

    /// <summary>
    /// Yields non-blank links without case-insensitive duplicates, in order: the rewritten link,
    /// the original, then a fixed installer path on each base address.
    /// </summary>
    public static IReadOnlyList<string> GetDownloadUrls(PublicInfo info)
    {
        var urls = new List<string>();
        void Add(string? u)
        {
            if (string.IsNullOrWhiteSpace(u)) return;
            if (!urls.Exists(x => string.Equals(x, u, StringComparison.OrdinalIgnoreCase)))
                urls.Add(u);
        }

        Add(ResolveDownloadUrl(info));
        Add(info.DownloadUrl);
        foreach (var baseUrl in BaseUrls)
            Add(baseUrl.TrimEnd('/') + "/downloads/VpnSetup.exe");

        return urls;
    }
}
