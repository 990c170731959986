/*
 * Sets up the Avalonia application. It adds the Fluent theme and a CinzelFont resource for the
 * views, and on desktop it opens a main window bound to a new MainViewModel.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Diablo09Launcher.ViewModels;
using Diablo09Launcher.Views;

namespace Diablo09Launcher;

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());

        // No font file ships: where Cinzel is not installed, the default font draws.
        Resources["CinzelFont"] = new FontFamily("Cinzel");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
