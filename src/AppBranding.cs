/*
 * Holds the fixed product name and the names of the global single-instance mutex and show-window
 * event.
 */
namespace VpnApp;

public static class AppBranding
{
    public const string Name = "CyreTor";
    public const string MutexName = @"Global\CyreTor_SingleInstance";
    public const string ShowEventName = @"Global\CyreTor_ShowWindow";
}
