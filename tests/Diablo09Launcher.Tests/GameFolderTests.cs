/*
 * Tests the game-folder side of the launcher through MainViewModel, GameLauncher and
 * DirectoryBootstrapper. Start-up copies the game files into the Diablo 09 folder, Play launches
 * with the chosen flags, and those flags persist. An incomplete folder is refused and damaged MPQs
 * block Play. The tests also check how flags map to arguments, that bad config falls back to
 * defaults, and that legacy files migrate without overwriting newer ones.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Diablo09Launcher.Core;
using Diablo09Launcher.Models;
using Xunit;

namespace Diablo09Launcher.Tests;

public class GameFolderTests
{
    [Fact]
    public async Task Start_up_sets_up_the_Diablo_09_folder_from_the_game_folder()
    {
        var d2 = Stubs.NewGameFolder();

        var viewModel = await Stubs.StartAsync(d2);

        // StatusText is the assertion message, so a failure shows why Play stayed off.
        Assert.True(viewModel.IsPlayEnabled, viewModel.StatusText);
        Assert.All(GameLocator.GameFiles, name => Assert.Equal(
            File.ReadAllBytes(Path.Combine(d2, name)), File.ReadAllBytes(Stubs.Diablo09(d2, name))));
        // The copy keeps Unix permissions, so Game.exe stays executable.
        Assert.True(File.GetUnixFileMode(Stubs.Diablo09(d2, "Game.exe")).HasFlag(UnixFileMode.UserExecute));
        // Start-up writes the log into the Diablo 09 folder.
        Assert.True(File.Exists(Stubs.Diablo09(d2, "launcher.log")));
    }

    [Fact]
    public async Task Play_starts_Game_exe_with_the_chosen_flags_and_they_survive_a_restart()
    {
        var d2 = Stubs.NewGameFolder();
        var viewModel = await Stubs.StartAsync(d2);
        viewModel.UseD2GL = false;
        viewModel.NoFixAspect = true;
        viewModel.SkipToBnet = true;

        await viewModel.PlayCommand.ExecuteAsync(null);

        // This follows GetArguments' order: -w because D2GL is off, then -nofixaspect, then
        // -skiptobnet. ReadLaunched waits for the game to write them.
        Assert.Equal("-w -nofixaspect -skiptobnet", Stubs.ReadLaunched(d2));
        // The second start reads launcher.json back, and NoSound keeps its default of false.
        var restarted = await Stubs.StartAsync(d2);
        Assert.False(restarted.UseD2GL);
        Assert.True(restarted.NoFixAspect && restarted.SkipToBnet && !restarted.NoSound);
    }

    [Fact]
    public async Task A_folder_without_the_game_files_is_refused()
    {
        var d2 = Stubs.NewGameFolder();
        // Removing any one of the GameFiles makes the folder invalid, and then no Diablo 09 folder
        // is created.
        File.Delete(Path.Combine(d2, "d2exp.mpq"));

        var viewModel = await Stubs.StartAsync(d2);

        Assert.StartsWith("Diablo II was not found.", viewModel.StatusText);
        Assert.False(viewModel.IsPlayEnabled);
        Assert.False(Directory.Exists(Stubs.Diablo09(d2)));
    }

    [Fact]
    public async Task A_damaged_MPQ_stops_Play_with_its_name()
    {
        var d2 = Stubs.NewGameFolder();
        var viewModel = await Stubs.StartAsync(d2);
        var mpq = Stubs.Diablo09(d2, "d2data.mpq");
        // Zeros of the same length pass the size check but fail the signature check.
        File.WriteAllBytes(mpq, new byte[new FileInfo(mpq).Length]);

        await viewModel.PlayCommand.ExecuteAsync(null);

        Assert.Contains("(d2data.mpq)", viewModel.StatusText);
        Assert.False(File.Exists(Stubs.Diablo09(d2, "launched.txt")));
    }

    /// <summary>
    /// Row 1: D2GL with Glide gives -3dfx. Row 2: D2GL without Glide ignores NoFixAspect and adds
    /// -ns. Row 3: without D2GL, -w comes first, Glide is ignored, and -skiptobnet follows.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false, false, "-3dfx")]
    [InlineData(true, false, true, true, false, "-ns")]
    [InlineData(false, true, false, false, true, "-w -skiptobnet")]
    public void Launch_turns_the_flags_into_arguments(bool d2gl, bool glide, bool noFixAspect, bool noSound, bool skip, string expected)
    {
        var d2 = Stubs.NewGameFolder();
        // Launch needs only Game.exe in the Diablo 09 folder, so nothing else is set up.
        Directory.CreateDirectory(Stubs.Diablo09(d2));
        File.Copy(Path.Combine(d2, "Game.exe"), Stubs.Diablo09(d2, "Game.exe"));
        var flags = new LaunchFlags { UseD2GL = d2gl, Glide = glide, NoFixAspect = noFixAspect, NoSound = noSound, SkipToBnet = skip };

        new GameLauncher().Launch(d2, new LauncherConfig { Flags = flags });

        Assert.Equal(expected, Stubs.ReadLaunched(d2));
    }

    [Fact]
    public void A_missing_Game_exe_or_unreadable_config_is_met_plainly()
    {
        var d2 = Stubs.NewGameFolder();
        Directory.CreateDirectory(Stubs.Diablo09(d2));
        File.WriteAllText(Stubs.Diablo09(d2, "launcher.json"), "{ not json");
        var launcher = new GameLauncher();

        // Unreadable JSON gives default settings, where UseD2GL is true.
        Assert.True(launcher.LoadConfig(d2).Flags.UseD2GL);
        Assert.Throws<LauncherException>(() => launcher.Launch(d2, new LauncherConfig()));
    }

    [Fact]
    public void The_MPQ_check_wants_the_game_size_and_the_MPQ_signature()
    {
        var d2 = Stubs.NewGameFolder();
        Directory.CreateDirectory(Stubs.Diablo09(d2));
        foreach (var name in GameLocator.GameFiles.Where(name => name.EndsWith(".mpq")))
        {
            File.Copy(Path.Combine(d2, name), Stubs.Diablo09(d2, name));
        }

        // d2char.mpq goes missing and d2exp.mpq grows by one byte; the size check catches both.
        File.Delete(Stubs.Diablo09(d2, "d2char.mpq"));
        File.AppendAllText(Stubs.Diablo09(d2, "d2exp.mpq"), "x");
        // d2sfx.mpq gets a signature ending in 0x1B at the same length and passes. d2video.mpq
        // gets 0x1C and fails.
        File.WriteAllText(Stubs.Diablo09(d2, "d2sfx.mpq"), "MPQ\u001b" + File.ReadAllText(Path.Combine(d2, "d2sfx.mpq"))[4..]);
        File.WriteAllText(Stubs.Diablo09(d2, "d2video.mpq"), "MPQ\u001c" + File.ReadAllText(Path.Combine(d2, "d2video.mpq"))[4..]);

        Assert.Equal(new[] { "d2char.mpq", "d2exp.mpq", "d2video.mpq" }, DirectoryBootstrapper.FindBrokenMpqs(d2));
    }

    [Fact]
    public void Migration_moves_an_earlier_launchers_files_but_never_over_newer_ones()
    {
        var d2 = Stubs.NewGameFolder();
        Directory.CreateDirectory(Stubs.Diablo09(d2));
        File.WriteAllText(Path.Combine(d2, "launcher.json"), "old config");
        File.WriteAllText(Path.Combine(d2, "version.json"), "old version");
        // The newer version.json must survive, while launcher.json, which has no counterpart yet,
        // is moved.
        File.WriteAllText(Stubs.Diablo09(d2, "version.json"), "new version");

        GameLauncher.MigrateLegacyFiles(d2);

        Assert.Equal("old config", File.ReadAllText(Stubs.Diablo09(d2, "launcher.json")));
        Assert.Equal("new version", File.ReadAllText(Stubs.Diablo09(d2, "version.json")));
    }
}
