using System;
using Microsoft.Win32;

namespace Diablo09Launcher.Core;

public static class Platform
{
    /// <summary>True when the launcher runs under Wine, which leaves its key in the Windows registry.</summary>
    public static bool IsWine { get; } = DetectWine();

    private static bool DetectWine()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var key = Registry.LocalMachine.OpenSubKey(@"Software\Wine");
        return key is not null;
    }
}
