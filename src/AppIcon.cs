/*
 * Loads the application's icon images for window title bars, in-app logos and the tray. It tries
 * the embedded PNG resource and the files in the assets folder beside the executable, in a fixed
 * order for each use. After the first successful load, each result is cached in a static field, so
 * later calls return the same object without reading again. WPF uses get BitmapFrame objects; the
 * tray gets a GDI+ Icon built from an .ico file or converted from a PNG.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VpnApp;

public static class AppIcon
{
    private static Icon? _trayIcon;
    private static BitmapFrame? _windowFrame;
    private static BitmapFrame? _logoFrame;

    public static void ApplyToWindow(Window window)
    {
        var frame = LoadWindowIconFrame();
        if (frame is not null)
        {
            window.Icon = frame;
        }
    }

    /// <summary>
    /// Tries the files in TrayIconCandidates order and skips any that are missing or fail to load.
    /// If none works, it falls back to the embedded PNG and finally the system shield icon, so it
    /// never returns null.
    /// </summary>
    public static Icon LoadTrayIcon()
    {
        if (_trayIcon is not null) return _trayIcon;

        foreach (var path in TrayIconCandidates())
        {
            if (!File.Exists(path)) continue;
            try
            {
                if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    _trayIcon = CreateIconFromPng(path, 16);
                    return _trayIcon;
                }

                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var icon = new Icon(fs);
                // The returned clone outlives the stream and the loaded icon, both of which are
                // disposed when this block exits.
                _trayIcon = (Icon)icon.Clone();
                return _trayIcon;
            }
            catch
            {
                // fallback below
            }
        }

        _trayIcon = CreateIconFromEmbeddedPng(16) ?? SystemIcons.Shield;
        return _trayIcon;
    }

    /// <summary>Для заголовков окон и вкладок (64px).</summary>
    public static BitmapFrame? LoadBitmapFrame()
    {
        if (_logoFrame is not null) return _logoFrame;
        _logoFrame = LoadScaledEmbeddedPng(64) ?? LoadFromFile(PngFilePath(), 64) ?? LoadFromFile(IconFilePath(), 64);
        return _logoFrame;
    }

    private static BitmapFrame? LoadWindowIconFrame()
    {
        if (_windowFrame is not null) return _windowFrame;
        // Unlike the 64px logo, the window icon falls back to the Win32 .ico file instead of
        // app.ico.
        _windowFrame = LoadScaledEmbeddedPng(32) ?? LoadFromFile(PngFilePath(), 32) ?? LoadFromFile(Win32IconPath(), 32);
        return _windowFrame;
    }

    private static BitmapFrame? LoadScaledEmbeddedPng(int size)
    {
        try
        {
            var uri = new Uri("pack://application:,,,/assets/app.png", UriKind.Absolute);
            var decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var source = decoder.Frames[0];
            // Scales by the longer side so the image fits in size×size with its aspect ratio kept.
            // For example, 256×128 at size 32 gives scale 0.125 and a 32×16 image.
            var scale = size / (double)Math.Max(source.PixelWidth, source.PixelHeight);
            var transform = new ScaleTransform(scale, scale);
            var scaled = new TransformedBitmap(source, transform);
            var frame = BitmapFrame.Create(scaled);
            // Freezing makes the cached frame read-only and usable from any thread.
            frame.Freeze();
            return frame;
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<string> TrayIconCandidates()
    {
        yield return Win32IconPath();
        yield return IconFilePath();
        yield return PngFilePath();
    }

    private static Icon? CreateIconFromEmbeddedPng(int size)
    {
        try
        {
            var uri = new Uri("pack://application:,,,/assets/app.png", UriKind.Absolute);
            var decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // The WPF frame is re-encoded to PNG bytes in memory so GDI+ can open it as a Bitmap.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(decoder.Frames[0]);
            using var ms = new MemoryStream();
            encoder.Save(ms);
            ms.Position = 0;
            using var bitmap = new Bitmap(ms);
            return CreateIconFromBitmap(bitmap, size);
        }
        catch
        {
            return null;
        }
    }

    private static Icon CreateIconFromPng(string path, int size)
    {
        using var source = new Bitmap(path);
        using var scaled = new Bitmap(size, size);
        using (var g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.Clear(System.Drawing.Color.Transparent);
            // The whole image is stretched onto a transparent square, so non-square sources lose
            // their aspect ratio.
            g.DrawImage(source, 0, 0, size, size);
        }

        return CreateIconFromBitmap(scaled, size);
    }

    private static Icon CreateIconFromBitmap(Bitmap bitmap, int size)
    {
        using var scaled = new Bitmap(bitmap, new System.Drawing.Size(size, size));
        // Icon.FromHandle does not take ownership of the unmanaged handle from GetHicon. A clone
        // is returned instead, and the handle is destroyed in finally.
        var hIcon = scaled.GetHicon();
        try
        {
            using var temp = Icon.FromHandle(hIcon);
            return (Icon)temp.Clone();
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool DestroyIcon(IntPtr handle);

    private static BitmapFrame? LoadFromFile(string path, int preferSize)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var fs = File.OpenRead(path);
            if (path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            {
                var decoder = new IconBitmapDecoder(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // Picks the frame whose width is closest to preferSize. For example, frames 16, 32
                // and 48 with preferSize 64 give the 48 frame; ties keep file order.
                return decoder.Frames.OrderBy(f => Math.Abs(f.PixelWidth - preferSize)).First();
            }

            // OnLoad reads the image fully now, so the file stream can close when the method
            // returns.
            var frame = BitmapFrame.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch
        {
            return null;
        }
    }

    private static string IconFilePath() =>
        Path.Combine(AppContext.BaseDirectory, "assets", "app.ico");

    private static string Win32IconPath() =>
        Path.Combine(AppContext.BaseDirectory, "assets", "app-win32.ico");

    private static string PngFilePath() =>
        Path.Combine(AppContext.BaseDirectory, "assets", "app.png");
}
