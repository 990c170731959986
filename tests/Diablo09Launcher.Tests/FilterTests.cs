using System.IO;
using System.Threading.Tasks;
using Diablo09Launcher.Core;
using Xunit;

namespace Diablo09Launcher.Tests;

public class FilterTests
{
    [Fact]
    public async Task A_filter_added_to_the_folder_shows_after_refresh_and_Play_applies_the_chosen_one()
    {
        var d2 = Stubs.NewGameFolder();
        var viewModel = await Stubs.StartAsync(d2);
        Assert.Equal(new[] { "default.cfg" }, viewModel.AvailableFilters);
        File.WriteAllText(Stubs.Diablo09(d2, "filters/mine.cfg"), "my filter");

        viewModel.RefreshFiltersCommand.Execute(null);
        viewModel.SelectedFilter = "mine.cfg";
        await viewModel.PlayCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "default.cfg", "mine.cfg" }, viewModel.AvailableFilters);
        Assert.Equal("my filter", File.ReadAllText(Stubs.Diablo09(d2, "lootfilter.cfg")));
    }

    [Fact]
    public async Task Without_a_filter_Play_stops()
    {
        var d2 = Stubs.NewGameFolder();
        var viewModel = await Stubs.StartAsync(d2);
        File.Delete(Stubs.Diablo09(d2, "filters/default.cfg"));

        await viewModel.PlayCommand.ExecuteAsync(null);

        Assert.Equal("No loot filters were found. Add a .cfg file to the filters folder.", viewModel.StatusText);
        Assert.False(File.Exists(Stubs.Diablo09(d2, "launched.txt")));
    }

    [Theory]
    [InlineData("b.cfg", "b.cfg")]
    [InlineData("gone.cfg", "a.cfg")]
    public void ResolveFilter_keeps_the_choice_else_takes_the_first(string? selected, string expected)
    {
        Assert.Equal(expected, FilterService.ResolveFilter(new[] { "a.cfg", "b.cfg" }, selected));
        Assert.Null(FilterService.ResolveFilter(new string[0], selected));
    }
}
