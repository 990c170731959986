/*
 * Launcher settings saved as JSON: launch flags that default to D2GL with Glide on, and the chosen
 * loot filter name.
 */
namespace Diablo09Launcher.Models;

public sealed class LauncherConfig
{
    public LaunchFlags Flags { get; set; } = new();

    public string? SelectedFilter { get; set; }
}

public sealed class LaunchFlags
{
    public bool UseD2GL { get; set; } = true;

    public bool Glide { get; set; } = true;

    public bool NoFixAspect { get; set; }

    public bool NoSound { get; set; }

    public bool SkipToBnet { get; set; }
}
