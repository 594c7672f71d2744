/*
 * Sets a window's background, text colour and MutedBrush resource from settings.Theme; any value
 * other than "light" gives the dark palette.
 */
using System.Windows;
using System.Windows.Media;

namespace VpnApp;

/// <summary>Тёмная или светлая тема окна: фон, текст и ресурс MutedBrush.</summary>
public static class AppTheme
{
    public static void Apply(Window window, AppSettings settings)
    {
        var light = settings.Theme == "light";
        window.Background = Brush(light ? Color.FromRgb(0xF4, 0xF5, 0xFA) : Color.FromRgb(0x1A, 0x1A, 0x24));
        window.Foreground = Brush(light ? Color.FromRgb(0x1A, 0x1A, 0x24) : Colors.White);
        window.Resources["MutedBrush"] = Brush(light ? Color.FromRgb(0x6E, 0x6E, 0x82) : Color.FromRgb(0x8C, 0x8C, 0xA0));
    }

    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is read-only, which lets WPF share it across threads and skip change
        // tracking.
        brush.Freeze();
        return brush;
    }
}
