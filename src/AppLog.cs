/*
 * Keeps three log channels, each written both to its own file in a logs folder under
 * WireGuardHelper.ConfigDirectory and to an in-memory buffer, with one lock guarding writes and
 * reads. Reads prefer the buffer and fall back to the file's tail. CreateReport collects every
 * channel into a timestamped text file. The Changed event fires after every write attempt so views
 * can refresh.
 */
using System.IO;

namespace VpnApp;

public static class AppLog
{
    public static string LogDirectory => Path.Combine(WireGuardHelper.ConfigDirectory, "logs");

    private static readonly object Lock = new();
    private static readonly Dictionary<LogChannel, System.Text.StringBuilder> Buffers = new()
    {
        [LogChannel.App] = new(),
        [LogChannel.Tunnel] = new(),
        [LogChannel.Service] = new(),
    };

    public static event Action? Changed;

    public static void Info(string message) => Write(LogChannel.App, "INFO", message);
    public static void Warn(string message) => Write(LogChannel.App, "WARN", message);
    public static void Error(string message) => Write(LogChannel.App, "ERROR", message);
    public static void Tunnel(string message) => Write(LogChannel.Tunnel, "TUNNEL", message);
    public static void Service(string message) => Write(LogChannel.Service, "SERVICE", message);

    public static string FilePath(LogChannel channel) => channel switch
    {
        LogChannel.Tunnel => Path.Combine(LogDirectory, "tunnel.log"),
        LogChannel.Service => Path.Combine(LogDirectory, "service.log"),
        _ => Path.Combine(LogDirectory, "app.log"),
    };

    public static string GetRecentText(LogChannel channel = LogChannel.App, int maxLines = 500)
    {
        lock (Lock)
        {
            var buffer = Buffers[channel];
            // A non-empty buffer is returned whole, and maxLines is not applied to it. The file's
            // tail is read only when the buffer is empty, such as before the first write in this
            // process.
            if (buffer.Length > 0) return buffer.ToString();

            var path = FilePath(channel);
            if (!File.Exists(path)) return "";
            var lines = File.ReadAllLines(path);
            return string.Join(Environment.NewLine, lines.TakeLast(maxLines));
        }
    }

    public static string CreateReport()
    {
        Directory.CreateDirectory(LogDirectory);
        var path = Path.Combine(LogDirectory, $"report-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"VPN report · v{AppInfo.Version} · {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(new string('=', 60));
        foreach (var ch in Enum.GetValues<LogChannel>())
        {
            sb.AppendLine();
            sb.AppendLine($"--- {ChannelTitle(ch)} ---");
            sb.AppendLine(GetRecentText(ch, 300));
        }

        // The confirmation line is logged after the report is written, so it does not appear in
        // the report itself.
        File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
        Info("Отчёт сохранён: " + path);
        return path;
    }

    public static string ChannelTitle(LogChannel channel) => channel switch
    {
        LogChannel.Tunnel => "Лог туннеля",
        LogChannel.Service => "Лог службы",
        _ => "Основной лог",
    };

    private static void Write(LogChannel channel, string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
        lock (Lock)
        {
            // Any I/O failure is swallowed. A failed append also skips the buffer, so the line is
            // lost from both.
            try
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(FilePath(channel), line + Environment.NewLine, System.Text.Encoding.UTF8);
                var buf = Buffers[channel];
                // Once the buffer passes 80,000 characters it is emptied before the new line is
                // added, so in-memory history restarts from that line while the file keeps
                // everything.
                if (buf.Length > 80_000) buf.Clear();
                buf.AppendLine(line);
            }
            catch
            {
                // ignore
            }
        }

        // Raised outside the lock, and raised even when the write failed.
        Changed?.Invoke();
    }
}
