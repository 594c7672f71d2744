using System.Net.Http;

namespace VpnApp;

/// <summary>Язык по стране публичного IP: русский для RU, BY, KZ и KG, иначе английский.</summary>
public static class LocaleService
{
    private static readonly string[] RussianCountries = ["RU", "BY", "KZ", "KG"];

    /// <summary>Offline or on a failed request it throws; the caller catches.</summary>
    public static async Task<string> DetectFromIpAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var country = (await http.GetStringAsync("https://ipinfo.io/country")).Trim().ToUpperInvariant();
        return RussianCountries.Contains(country) ? "ru" : "en";
    }
}
