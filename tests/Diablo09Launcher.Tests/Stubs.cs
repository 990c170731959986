/*
 * Test helpers shared by all the test classes. They provide fresh temporary copies of the stubs/d2
 * game folder, a launcher start that mirrors a player's, and a local update server. The assembly
 * attributes make this class the headless Avalonia test application. They also run tests one at a
 * time, since the tests share process-wide environment variables and the remembered game folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless;
using Diablo09Launcher;
using Diablo09Launcher.Core;
using Diablo09Launcher.Tests;
using Diablo09Launcher.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Stubs))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Diablo09Launcher.Tests;

/// <summary>The stand-ins of stubs/: a fresh copy of the game folder, and the update server, served as the README serves it.</summary>
public static class Stubs
{
    /// <summary>
    /// Nothing is expected to listen here, so fetching the manifest fails and the launcher takes
    /// its offline path.
    /// </summary>
    public const string NoServer = "http://127.0.0.1:1/manifest.json";

    private static readonly string Root = FindRoot();
    /// <summary>
    /// Lazy starts the server once, on the first read of ServerUrl.
    /// </summary>
    private static readonly Lazy<string> Server = new(StartServer);

    static Stubs()
    {
        // The remembered game folder lives under the user's application-data folder: keep the tests' own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
    }

    /// <summary>
    /// AvaloniaFact tests build App through this method on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string ServerUrl => Server.Value;

    /// <summary>
    /// Each call makes a new, uniquely named temporary folder; nothing here deletes it.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("d09-").FullName;

    public static string NewGameFolder()
    {
        var folder = NewFolder();

        // Only top-level files are copied.
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs", "d2")))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        return folder;
    }

    /// <summary>Starts the launcher as a player does on this game folder, against the given update server.</summary>
    public static async Task<MainViewModel> StartAsync(string d2Path, string? updateUrl = null)
    {
        // Set before the view model is built, since UpdateService reads the variable when it is
        // constructed.
        Environment.SetEnvironmentVariable("DIABLO09_UPDATE_URL", updateUrl ?? ServerUrl);
        // TryLocate then finds this folder first.
        GameLocator.Remember(d2Path);

        var viewModel = new MainViewModel();
        await viewModel.InitialiseAsync();
        return viewModel;
    }

    public static string Diablo09(string d2Path, string name = "") =>
        Path.Combine(DirectoryBootstrapper.GetDiablo09Path(d2Path), name);

    /// <summary>The arguments the stand-in Game.exe wrote, once it has run.</summary>
    public static string ReadLaunched(string d2Path)
    {
        var path = Diablo09(d2Path, "launched.txt");

        // Polls up to 100 times, 50 ms apart, for about 5 s in all. An empty file keeps the wait
        // going, and if no file appears, ReadAllText throws.
        for (var i = 0; i < 100 && (!File.Exists(path) || new FileInfo(path).Length == 0); i++)
        {
            Thread.Sleep(50);
        }

        return File.ReadAllText(path).Trim();
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;

        // Walks up from the output folder. Passing the file-system root without finding stubs ends
        // in an exception.
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
        {
            dir = Path.GetDirectoryName(dir)!;
        }

        return dir;
    }

    private static string StartServer()
    {
        // Port 0 lets the system pick a free port, and the listener then stops so http.server can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var server = Process.Start(new ProcessStartInfo("python3",
            $"-m http.server --bind 127.0.0.1 --directory \"{Path.Combine(Root, "stubs", "update-server")}\" {port}")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        })!;
        // Reading both redirected streams keeps the server's output consumed.
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();

        // Waits up to 100 tries, 100 ms apart, for the port to accept a connection. The URL is
        // returned even if it never does.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        return $"http://127.0.0.1:{port}/manifest.json";
    }
}
