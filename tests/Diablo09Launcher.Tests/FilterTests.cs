/*
 * Tests loot filter handling end to end through MainViewModel and FilterService. It covers
 * refreshing to pick up new files, Play copying the chosen filter into place, and the saved choice
 * reappearing in the window's ComboBox at the next start. It also covers Play stopping without any
 * filter, and ResolveFilter's fallback.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Diablo09Launcher.Core;
using Diablo09Launcher.ViewModels;
using Diablo09Launcher.Views;
using Xunit;

namespace Diablo09Launcher.Tests;

public class FilterTests
{
    [Fact]
    public async Task A_filter_added_to_the_folder_shows_after_refresh_and_Play_applies_the_chosen_one()
    {
        var d2 = Stubs.NewGameFolder();
        var viewModel = await Stubs.StartAsync(d2);
        // After start-up the filters folder holds only default.cfg. mine.cfg is added afterwards,
        // so it appears only after the refresh.
        Assert.Equal(new[] { "default.cfg" }, viewModel.AvailableFilters);
        File.WriteAllText(Stubs.Diablo09(d2, "filters/mine.cfg"), "my filter");

        viewModel.RefreshFiltersCommand.Execute(null);
        viewModel.SelectedFilter = "mine.cfg";
        await viewModel.PlayCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "default.cfg", "mine.cfg" }, viewModel.AvailableFilters);
        Assert.Equal("my filter", File.ReadAllText(Stubs.Diablo09(d2, "lootfilter.cfg")));
    }

    /// <summary>
    /// AvaloniaFact runs on the headless Avalonia platform, which building MainWindow needs.
    /// </summary>
    [AvaloniaFact]
    public async Task The_remembered_filter_shows_in_the_box_at_the_next_start()
    {
        var d2 = Stubs.NewGameFolder();
        (await Stubs.StartAsync(d2)).SaveSettings();

        // This start reuses the remembered folder and update URL left by the first start.
        var viewModel = new MainViewModel();
        var window = new MainWindow { DataContext = viewModel };
        await viewModel.InitialiseAsync();

        Assert.Equal("default.cfg", window.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem);
    }

    [Fact]
    public async Task Without_a_filter_Play_stops()
    {
        var d2 = Stubs.NewGameFolder();
        var viewModel = await Stubs.StartAsync(d2);
        File.Delete(Stubs.Diablo09(d2, "filters/default.cfg"));

        await viewModel.PlayCommand.ExecuteAsync(null);

        Assert.Equal("No loot filters were found. Add a .cfg file to the filters folder.", viewModel.StatusText);
        // launched.txt appears only once Game.exe has run, so its absence shows that Play stopped.
        Assert.False(File.Exists(Stubs.Diablo09(d2, "launched.txt")));
    }

    [Theory]
    [InlineData("b.cfg", "b.cfg")]
    [InlineData("gone.cfg", "a.cfg")]
    public void ResolveFilter_keeps_the_choice_else_takes_the_first(string? selected, string expected)
    {
        Assert.Equal(expected, FilterService.ResolveFilter(new[] { "a.cfg", "b.cfg" }, selected));
        // An empty list gives null whatever was selected.
        Assert.Null(FilterService.ResolveFilter(new string[0], selected));
    }
}
