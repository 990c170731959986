/*
 * Starts the app headlessly through a desktop lifetime, with a stub folder remembered as the game
 * location, then checks the shown window: its data context is a MainViewModel reporting Diablo II
 * as not found, its first check box is captioned "Use D2GL" with a visible Tick path, and raising
 * a click on MinimizeButton minimizes the window.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Diablo09Launcher.ViewModels;
using Xunit;

namespace Diablo09Launcher.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void App_opens_the_window_bound_to_its_view_model_with_captioned_check_boxes()
    {
        Core.GameLocator.Remember(Stubs.NewFolder());
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var window = lifetime.MainWindow!;
        window.Show();
        // Flushes queued dispatcher work so templates and bindings are applied before the visual
        // tree is searched.
        Dispatcher.UIThread.RunJobs();

        var viewModel = Assert.IsType<MainViewModel>(window.DataContext);
        Assert.StartsWith("Diablo II was not found.", viewModel.StatusText);

        var useD2GL = window.GetVisualDescendants().OfType<CheckBox>().First();
        Assert.Equal("Use D2GL", useD2GL.GetVisualDescendants().OfType<ContentPresenter>().Single().Content);
        Assert.True(useD2GL.GetVisualDescendants().OfType<Path>().Single(path => path.Name == "Tick").IsVisible);

        // Raising ClickEvent directly skips pointer input, so only the button's click handling can
        // change WindowState.
        window.FindControl<Button>("MinimizeButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(WindowState.Minimized, window.WindowState);
        window.Close();
    }
}
