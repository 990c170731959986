using System.Collections.Generic;

namespace Diablo09Launcher.Models;

public sealed class VersionRecord
{
    public string InstalledVersion { get; set; } = "—";

    /// <summary>Relative file name (as the manifest names it) to its SHA-256.</summary>
    public Dictionary<string, string> Files { get; set; } = new();
}
