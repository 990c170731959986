/*
 * Manages loot filters kept as .cfg files in a filters subfolder of the Diablo 09 folder. It lists
 * them, picks the one to use, and copies the chosen one over the active filter file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Diablo09Launcher.Core;

public static class FilterService
{
    /// <summary>The loot filter file the game reads, in the Diablo 09 folder.</summary>
    private const string ActiveFilterFile = "lootfilter.cfg";

    public static string GetFiltersPath(string diablo09Dir) => Path.Combine(diablo09Dir, "filters");

    public static void EnsureFiltersFolder(string diablo09Dir) => Directory.CreateDirectory(GetFiltersPath(diablo09Dir));

    /// <summary>
    /// Throws when the filters folder is missing, so EnsureFiltersFolder must run first. Names are
    /// sorted ignoring case.
    /// </summary>
    public static List<string> GetAvailableFilters(string diablo09Dir) =>
        Directory.EnumerateFiles(GetFiltersPath(diablo09Dir), "*.cfg")
            .Select(Path.GetFileName)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList()!;

    /// <summary>
    /// A stale or null choice falls back to the first name, and an empty list gives null.
    /// </summary>
    public static string? ResolveFilter(IReadOnlyList<string> filters, string? selected) =>
        selected is not null && filters.Contains(selected) ? selected : filters.FirstOrDefault();

    public static void ApplyFilter(string diablo09Dir, string filter) =>
        File.Copy(Path.Combine(GetFiltersPath(diablo09Dir), filter), Path.Combine(diablo09Dir, ActiveFilterFile), overwrite: true);
}
