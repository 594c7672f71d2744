/*
 * Exposes the assembly version as major.minor.build, or 0.1.0 when none.
 */
using System;
using System.Reflection;

namespace VpnApp;

public static class AppInfo
{
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
}
