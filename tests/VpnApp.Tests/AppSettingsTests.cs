/*
 * Checks that AppSettings keeps its values across a save and reload, and that a missing or
 * malformed settings file yields the defaults, with IsFirstRun telling those two cases apart.
 */
using System.IO;
using Xunit;

namespace VpnApp.Tests;

public class AppSettingsTests
{
    [Fact]
    public void SaveThenLoadKeepsTheValues()
    {
        var settings = AppSettings.Load();
        settings.Language = "en";
        settings.Theme = "light";
        settings.VpnProtocol = "openvpn";
        settings.KillSwitch = true;
        settings.SplitTunnelLocal = false;
        settings.Save();

        var loaded = AppSettings.Load();

        // The file written by Save now exists, so Load no longer reports a first run.
        Assert.False(AppSettings.IsFirstRun);
        Assert.Equal("en", loaded.Language);
        Assert.Equal("light", loaded.Theme);
        Assert.Equal("openvpn", loaded.VpnProtocol);
        Assert.True(loaded.KillSwitch);
        Assert.False(loaded.SplitTunnelLocal);
        // AutoReconnect is never set here, so this checks the value Load supplies when it is left
        // alone.
        Assert.True(loaded.AutoReconnect);
    }

    [Fact]
    public void NoFileIsFirstRunAndAnUnreadableFileGivesTheDefaults()
    {
        // The folder has to exist before the settings file can be deleted and rewritten.
        Directory.CreateDirectory(WireGuardHelper.ConfigDirectory);
        File.Delete(AppSettings.FilePath);
        var fresh = AppSettings.Load();
        Assert.True(AppSettings.IsFirstRun);
        Assert.Equal("ru", fresh.Language);

        // Malformed JSON counts as a present file: the defaults come back, but IsFirstRun stays
        // false.
        File.WriteAllText(AppSettings.FilePath, "{ not json");
        var broken = AppSettings.Load();

        Assert.False(AppSettings.IsFirstRun);
        Assert.Equal("ru", broken.Language);
        Assert.True(broken.LanguageAuto);
        Assert.Equal("dark", broken.Theme);
        Assert.Equal("wireguard", broken.VpnProtocol);
        Assert.True(broken.SplitTunnelLocal);
        Assert.True(broken.MinimizeToTrayOnClose);
        Assert.False(broken.KillSwitch);
    }
}
