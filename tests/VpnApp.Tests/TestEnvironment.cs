using System.Runtime.CompilerServices;

namespace VpnApp.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// LocalApplicationData follows XDG_DATA_HOME here, so every file the app writes lands in
    /// one temporary folder, never in the real home folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vpnapp-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
