using System.Collections.Generic;

namespace Diablo09Launcher.Models;

public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;

    public string? MinimumLauncherVersion { get; set; }

    public string? Message { get; set; }

    public List<ManifestFile> Files { get; set; } = new();
}

public sealed class ManifestFile
{
    /// <summary>Path relative to the manifest's address and to the Diablo 09 folder, '/'-separated.</summary>
    public string Name { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public long Size { get; set; }
}
