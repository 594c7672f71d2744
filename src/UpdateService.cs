/*
 * Checks release info against the running version, asks the user, downloads the installer and
 * hands over to it. CheckAndPromptAsync drives the flow: it validates the version and download
 * fields, compares versions with IsNewerVersion, and shows a Yes/No prompt. It then calls
 * DownloadSetupAsync, which tries each URL from ApiConnection.GetDownloadUrls through
 * DownloadFromUrlAsync until one file passes the size check. On success the installer is started
 * and the application shuts down; on any failure the user may open the download page in a browser
 * instead.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;

namespace VpnApp;

public sealed class UpdateService
{
    /// <summary>
    /// Compares with System.Version, so "1.2.10" beats "1.2.9" numerically; if either string fails
    /// to parse (for example "v1.2" or an empty string) the result is false, and the update is
    /// treated as not newer.
    /// </summary>
    public static bool IsNewerVersion(string remote, string local)
    {
        if (!Version.TryParse(remote, out var r) || !Version.TryParse(local, out var l))
            return false;
        return r > l;
    }

    public async Task CheckAndPromptAsync(PublicInfo info, Action<string>? status = null)
    {
        if (string.IsNullOrWhiteSpace(info.LatestVersion))
        {
            MessageBox.Show(Strings.Get("update.no_version_info"), Strings.Get("about.check_updates"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
        {
            MessageBox.Show(Strings.Get("update.no_download"), Strings.Get("about.check_updates"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // When the remote version is not newer the method returns silently, unlike the
        // missing-field cases above, which show a warning.
        if (!IsNewerVersion(info.LatestVersion, AppInfo.Version))
            return;

        var notes = string.IsNullOrWhiteSpace(info.ReleaseNotes)
            ? ""
            : "\n\n" + info.ReleaseNotes;

        if (MessageBox.Show(
                Strings.Format("update.prompt", info.LatestVersion, AppInfo.Version, notes),
                Strings.Get("update.title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            status?.Invoke(Strings.Get("update.downloading"));
            var installer = await DownloadSetupAsync(info);

            status?.Invoke(Strings.Get("update.installing"));

            Process.Start(new ProcessStartInfo(installer)
            {
                UseShellExecute = true,
                Arguments = "/CLOSEAPPLICATIONS",
            });

            // The app shuts down right after starting the installer, without waiting for it to
            // finish.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            var fallback = MessageBox.Show(
                Strings.Format("update.failed_browser", ex.Message, info.DownloadUrl),
                Strings.Get("update.title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (fallback == MessageBoxResult.Yes)
            {
                // The browser opens the address from ResolveDownloadUrl, not necessarily the
                // info.DownloadUrl shown in the message.
                Process.Start(new ProcessStartInfo(ApiConnection.ResolveDownloadUrl(info))
                {
                    UseShellExecute = true,
                });
            }
        }
    }

    /// <summary>Скачивает установщик, перебирая адреса загрузки по очереди.</summary>
    private static async Task<string> DownloadSetupAsync(PublicInfo info)
    {
        // Every attempt writes to the same fixed path under the temp folder, so each URL replaces
        // the previous attempt's file.
        var tempDir = Path.Combine(Path.GetTempPath(), "VpnAppUpdate");
        Directory.CreateDirectory(tempDir);
        var installer = Path.Combine(tempDir, "VpnSetup.exe");
        var errors = new List<string>();

        foreach (var url in ApiConnection.GetDownloadUrls(info))
        {
            try
            {
                await DownloadFromUrlAsync(url, installer);
                return installer;
            }
            catch (Exception ex)
            {
                errors.Add($"{url} → {ex.Message}");
            }
        }

        // Reached only when every URL failed; the message lists each URL with its error, one per
        // line, and surfaces in the fallback prompt. With no URLs at all the message is empty.
        throw new IOException(string.Join(Environment.NewLine, errors));
    }

    private static async Task DownloadFromUrlAsync(string url, string destPath)
    {
        if (File.Exists(destPath))
            File.Delete(destPath);

        using var handler = new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        };
        using var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"CyreTor-Updater/{AppInfo.Version}");

        await using var stream = await http.GetStreamAsync(url);
        await using var file = File.Create(destPath);
        await stream.CopyToAsync(file);

        // A body under 1,000,000 bytes, such as a small HTML page served with a success status, is
        // rejected, so the loop moves on to the next URL.
        if (new FileInfo(destPath).Length < 1_000_000)
            throw new IOException("Downloaded file is too small — likely not the installer.");
    }
}
