/*
 * Starts the Avalonia App on the detected platform with a classic desktop lifetime.
 */
using System;
using Avalonia;

namespace Diablo09Launcher;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
