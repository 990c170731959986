/*
 * Tests updating against the local server from Stubs. A first start installs files and shows the
 * manifest's version and message. An offline start works only for an installed mod, and changed
 * files or bad downloads are refused. The tests also check that the minimum launcher version is
 * enforced and that .default configs are seeded without overwriting.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Diablo09Launcher.Core;
using Diablo09Launcher.Models;
using Xunit;

namespace Diablo09Launcher.Tests;

public class UpdateTests
{
    [Fact]
    public async Task An_update_installs_the_files_shows_the_version_and_then_is_up_to_date()
    {
        var d2 = Stubs.NewGameFolder();

        var viewModel = await Stubs.StartAsync(d2);

        // The version and message come from the manifest under stubs/update-server.
        Assert.Equal("Diablo 09  v1.2.0", viewModel.DisplayVersion);
        Assert.Equal("Stand-in update server: this is the manifest's message.", viewModel.WarningMessage);
        Assert.True(File.Exists(Stubs.Diablo09(d2, "vc_redist.x86.exe")));
        Assert.True(File.Exists(Stubs.Diablo09(d2, "filters/default.cfg")));

        // Every installed hash now matches, so nothing needs downloading.
        await viewModel.CheckUpdatesCommand.ExecuteAsync(null);

        Assert.Equal("Diablo 09 is up to date.", viewModel.StatusText);
    }

    [Fact]
    public async Task Without_a_server_an_installed_mod_starts_with_a_warning_and_a_fresh_one_is_refused()
    {
        var installed = Stubs.NewGameFolder();
        // This online start installs the mod into the first folder before both offline starts.
        await Stubs.StartAsync(installed);
        var fresh = Stubs.NewGameFolder();

        var offline = await Stubs.StartAsync(installed, Stubs.NoServer);
        var refused = await Stubs.StartAsync(fresh, Stubs.NoServer);

        Assert.True(offline.IsPlayEnabled);
        Assert.Equal("Could not reach the update server. Using the installed version.", offline.WarningMessage);
        Assert.False(refused.IsPlayEnabled);
        Assert.StartsWith("Could not reach the update server, and Diablo 09 is not installed yet.", refused.StatusText);
    }

    [Fact]
    public async Task A_changed_installed_file_stops_Play()
    {
        var d2 = Stubs.NewGameFolder();
        var viewModel = await Stubs.StartAsync(d2);
        // Appending changes the SHA-256, so the integrity check lists this file and Play stops.
        File.AppendAllText(Stubs.Diablo09(d2, "vc_redist.x86.exe"), "changed");

        await viewModel.PlayCommand.ExecuteAsync(null);

        Assert.Contains("(vc_redist.x86.exe)", viewModel.StatusText);
        Assert.False(File.Exists(Stubs.Diablo09(d2, "launched.txt")));
    }

    [Fact]
    public async Task A_download_whose_SHA256_does_not_match_is_refused_and_leaves_no_file()
    {
        // Set before UpdateService is constructed, since it reads the URL at that point.
        System.Environment.SetEnvironmentVariable("DIABLO09_UPDATE_URL", Stubs.ServerUrl);
        var dir = Stubs.NewFolder();
        var file = new ManifestFile { Name = "filters/default.cfg.default", Sha256 = new string('0', 64) };

        // The file downloads but fails the hash check, and its .part copy is deleted before the
        // exception.
        await Assert.ThrowsAsync<LauncherException>(() =>
            new UpdateService(new HttpClient()).DownloadFileAsync(file, dir, new System.Progress<FileProgress>()));

        // Only files are counted; the filters folder made before the download may remain.
        Assert.Empty(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// A null minimum cannot be parsed and never refuses. The other two rows tie the limit to the
    /// launcher assembly's own version.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", false)]
    [InlineData(null, false)]
    [InlineData("1.0.1", true)]
    public void A_launcher_older_than_the_manifests_minimum_is_refused(string? minimum, bool refused)
    {
        Assert.Equal(refused, UpdateService.RequiresNewerLauncher(new UpdateManifest { MinimumLauncherVersion = minimum }));
    }

    [Fact]
    public void Default_configs_are_seeded_but_never_overwrite_the_players()
    {
        var dir = Stubs.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "filters"));
        // a.cfg.default in a subfolder has no a.cfg yet, so it is seeded; b.ini already exists and
        // keeps the player's text.
        File.WriteAllText(Path.Combine(dir, "filters", "a.cfg.default"), "shipped a");
        File.WriteAllText(Path.Combine(dir, "b.ini.default"), "shipped b");
        File.WriteAllText(Path.Combine(dir, "b.ini"), "players b");

        UpdateService.SeedDefaultConfigs(dir);

        Assert.Equal("shipped a", File.ReadAllText(Path.Combine(dir, "filters", "a.cfg")));
        Assert.Equal("players b", File.ReadAllText(Path.Combine(dir, "b.ini")));
    }
}
