/*
 * Finds the Diablo II folder. A path saved by Remember in the user's application-data folder is
 * tried first, then the path the caller passes. A folder counts only if all eleven GameFiles exist
 * in it.
 */
using System;
using System.IO;
using System.Linq;
using Serilog;

namespace Diablo09Launcher.Core;

public static class GameLocator
{
    /// <summary>The game's files: a folder holding all of them is a Diablo II installation.</summary>
    public static readonly string[] GameFiles =
    {
        "Game.exe",
        "d2char.mpq", "d2data.mpq", "d2exp.mpq", "d2music.mpq", "d2sfx.mpq",
        "d2speech.mpq", "d2video.mpq", "d2xmusic.mpq", "d2xtalk.mpq", "d2xvideo.mpq",
    };

    /// <summary>
    /// The Create option makes the application-data folder if it is missing.
    /// </summary>
    private static string RememberedPathFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Diablo09Launcher",
        "d2path.txt");

    public static bool IsValidD2Path(string? path) =>
        !string.IsNullOrWhiteSpace(path) && GameFiles.All(name => File.Exists(Path.Combine(path, name)));

    public static string? TryLocate(string? legacyPath)
    {
        // Trim drops surrounding whitespace, such as a trailing newline in the saved file.
        var remembered = File.Exists(RememberedPathFile) ? File.ReadAllText(RememberedPathFile).Trim() : null;

        return new[] { remembered, legacyPath }.FirstOrDefault(IsValidD2Path);
    }

    public static void Remember(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RememberedPathFile)!);
            File.WriteAllText(RememberedPathFile, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save only logs, and the next start then finds no remembered path.
            Log.Warning(ex, "Could not remember the Diablo II folder {Path}", path);
        }
    }
}
