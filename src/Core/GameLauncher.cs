/*
 * Loads and saves the launcher settings and the installed-version record as indented JSON in the
 * Diablo 09 folder. It also moves those two files there from the game folder for an earlier
 * launcher's layout, and on Windows reads an install path from the registry. Launch starts
 * Game.exe from the Diablo 09 folder with arguments built from the launch flags, and turns a
 * missing executable or a failed start into a LauncherException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Diablo09Launcher.Models;
using Microsoft.Win32;
using Serilog;

namespace Diablo09Launcher.Core;

public sealed class GameLauncher
{
    private const string ConfigFile = "launcher.json";
    private const string VersionFile = "version.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The game's install folder as its installer left it in the Windows registry; null elsewhere.</summary>
    public static string? ReadLegacyD2Path()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // A missing key or a value that is not a string gives null.
        using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Blizzard Entertainment\Diablo II");
        return key?.GetValue("InstallPath") as string;
    }

    /// <summary>Moves the files an earlier launcher kept in the game folder into the Diablo 09 folder.</summary>
    public static void MigrateLegacyFiles(string d2Path)
    {
        foreach (var name in new[] { ConfigFile, VersionFile })
        {
            var legacy = Path.Combine(d2Path, name);
            var target = Path.Combine(DirectoryBootstrapper.GetDiablo09Path(d2Path), name);

            // A file already in the Diablo 09 folder wins, and the legacy copy is then left where
            // it is.
            if (File.Exists(legacy) && !File.Exists(target))
            {
                File.Move(legacy, target);
                Log.Information("Moved {Legacy} to {Target}", legacy, target);
            }
        }
    }

    public LauncherConfig LoadConfig(string d2Path) => Load<LauncherConfig>(d2Path, ConfigFile);

    public void SaveConfig(string d2Path, LauncherConfig config) => Save(d2Path, ConfigFile, config);

    public VersionRecord LoadVersion(string d2Path) => Load<VersionRecord>(d2Path, VersionFile);

    public void SaveVersion(string d2Path, VersionRecord record) => Save(d2Path, VersionFile, record);

    public void Launch(string d2Path, LauncherConfig config)
    {
        var diablo09Dir = DirectoryBootstrapper.GetDiablo09Path(d2Path);
        var gameExe = Path.Combine(diablo09Dir, "Game.exe");

        if (!File.Exists(gameExe))
        {
            throw new LauncherException("Game.exe was not found in the Diablo 09 folder. Click Check for Updates to repair.");
        }

        // With shell execution off, each ArgumentList entry reaches Game.exe as its own argument,
        // and the game runs with the Diablo 09 folder as its working directory.
        var startInfo = new ProcessStartInfo(gameExe) { WorkingDirectory = diablo09Dir, UseShellExecute = false };

        foreach (var argument in GetArguments(config.Flags))
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            // The process handle is released at once; the launcher does not wait for the game.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Win32Exception ex)
        {
            throw new LauncherException($"Could not start Game.exe: {ex.Message}", ex);
        }

        Log.Information("Started {Path} with {Arguments}", gameExe, startInfo.ArgumentList);
    }

    /// <summary>
    /// The order is fixed: -3dfx or -w first, then -nofixaspect, -ns and -skiptobnet. Glide counts
    /// only with D2GL on, and NoFixAspect only with it off. For example, D2GL off with NoFixAspect
    /// and SkipToBnet on gives -w -nofixaspect -skiptobnet.
    /// </summary>
    private static IEnumerable<string> GetArguments(LaunchFlags flags)
    {
        if (flags.UseD2GL)
        {
            if (flags.Glide)
            {
                yield return "-3dfx";
            }
        }
        else
        {
            yield return "-w";

            if (flags.NoFixAspect)
            {
                yield return "-nofixaspect";
            }
        }

        if (flags.NoSound)
        {
            yield return "-ns";
        }

        if (flags.SkipToBnet)
        {
            yield return "-skiptobnet";
        }
    }

    private static T Load<T>(string d2Path, string name)
        where T : new()
    {
        var path = Path.Combine(DirectoryBootstrapper.GetDiablo09Path(d2Path), name);

        try
        {
            // A missing file, or JSON that reads as null, gives a default object. Exception types
            // other than those caught below propagate.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "Could not read {Path}; using the defaults", path);
            return new T();
        }
    }

    private static void Save<T>(string d2Path, string name, T value)
    {
        var path = Path.Combine(DirectoryBootstrapper.GetDiablo09Path(d2Path), name);
        // Overwrites the whole file; write errors are not caught here.
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));
    }
}
