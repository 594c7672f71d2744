/*
 * Checks whether the process holds the Administrators role and, if not, starts a new copy of the
 * same executable through the shell's elevation verb.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace VpnApp;

public static class AdminHelper
{
    public static bool IsRunningAsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns true only when already elevated; every other outcome, including a successfully
    /// started elevated copy, returns false.
    /// </summary>
    public static bool TryRelaunchAsAdmin()
    {
        if (IsRunningAsAdmin()) return true;

        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath)) return false;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas",
            });
            return false;
        }
        catch (Win32Exception)
        {
            // Reached when the elevation prompt is declined or the start otherwise fails.
            return false;
        }
    }
}
