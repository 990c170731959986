/*
 * Keeps a copy of the Diablo II game files in a "Diablo 09" subfolder of the game folder, and
 * checks that copy. BootstrapAsync copies each listed file that is absent or has another size,
 * streaming it through CopyAsync. CopyAsync is also what UpdateService uses for downloads, and it
 * reports cumulative progress after every chunk. FindBrokenMpqs then judges each copied MPQ by two
 * tests: its size against the original, and its four-byte signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Diablo09Launcher.Models;

namespace Diablo09Launcher.Core;

public static class DirectoryBootstrapper
{
    private const int ChunkSize = 81920;

    public static string GetDiablo09Path(string d2Path) => Path.Combine(d2Path, "Diablo 09");

    /// <summary>Copies each game file into the Diablo 09 folder where it is missing there or its size differs.</summary>
    public static async Task BootstrapAsync(string d2Path, IProgress<FileProgress> progress)
    {
        var diablo09Dir = GetDiablo09Path(d2Path);

        foreach (var name in GameLocator.GameFiles)
        {
            var source = new FileInfo(Path.Combine(d2Path, name));
            var target = new FileInfo(Path.Combine(diablo09Dir, name));

            // Only the size is compared, so a file of the same size with other content is kept as
            // it is.
            if (target.Exists && target.Length == source.Length)
            {
                continue;
            }

            // The Diablo 09 folder must already exist, because Create opens the target without
            // creating its folder.
            await using (var input = source.OpenRead())
            await using (var output = target.Create())
            {
                await CopyAsync(input, output, name, source.Length, progress);
            }

            // Carries the Unix permissions over, so Game.exe stays executable in the copy.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(target.FullName, File.GetUnixFileMode(source.FullName));
            }
        }
    }

    /// <summary>Names of the game's MPQs in the Diablo 09 folder that are missing, of another size or not MPQ archives.</summary>
    public static List<string> FindBrokenMpqs(string d2Path)
    {
        var diablo09Dir = GetDiablo09Path(d2Path);

        // Results keep GameFiles order. For example, a missing d2char.mpq and a d2exp.mpq one byte
        // longer than the original are both listed.
        return GameLocator.GameFiles
            .Where(name => name.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase))
            .Where(name => !IsIntactMpq(Path.Combine(diablo09Dir, name), Path.Combine(d2Path, name)))
            .ToList();
    }

    private static bool IsIntactMpq(string path, string original)
    {
        var file = new FileInfo(path);

        if (!file.Exists || file.Length != new FileInfo(original).Length)
        {
            return false;
        }

        var header = new byte[4];

        using (var stream = file.OpenRead())
        {
            // A file shorter than four bytes leaves the rest of the header as zero, which then
            // fails the signature check.
            stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }

        return header[0] == 'M' && header[1] == 'P' && header[2] == 'Q' && header[3] is 0x1A or 0x1B;
    }

    internal static async Task CopyAsync(Stream input, Stream output, string name, long totalBytes, IProgress<FileProgress> progress)
    {
        var buffer = new byte[ChunkSize];
        long done = 0;
        int read;

        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            progress.Report(new FileProgress(name, done, totalBytes));
        }
    }
}
