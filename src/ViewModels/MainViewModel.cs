/*
 * Backs the launcher's main window. Startup and the update check both run through RunBusyAsync.
 * EnsureD2PathAsync first finds and checks the install folder, then PrepareGameAsync sets up the
 * game folder, fetches the update manifest, downloads the files that need it and loads the loot
 * filters. Play is enabled only after a preparation pass sets _ready; it then verifies the files,
 * applies the chosen filter, saves settings and starts the game. Status text and progress each use
 * a counter (_statusToken, _progressGeneration), so late timers or late progress reports from an
 * ended operation cannot overwrite newer state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Diablo09Launcher.Core;
using Diablo09Launcher.Models;
using Microsoft.Win32;
using Serilog;

namespace Diablo09Launcher.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Shared by EnsureD2PathAsync when the folder picker is cancelled and by TryGetDiablo09Dir
    /// when no folder is known yet.
    /// </summary>
    private const string NotFoundMessage =
        "Diablo II was not found. Click Check for Updates to select your Diablo II folder.";

    private readonly GameLauncher _launcher = new();
    /// <summary>
    /// One client lives as long as the view model, and every request sent through it is bounded by
    /// the 30-second timeout.
    /// </summary>
    private readonly UpdateService _updater = new(new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

    /// <summary>
    /// Replaced by LoadConfig in EnsureD2PathAsync; until a folder is located this default instance
    /// is never saved, because SaveSettings returns early.
    /// </summary>
    private LauncherConfig _config = new();
    /// <summary>
    /// Assigned only by EnsureD2PathAsync, after the folder has passed its checks and the game
    /// subfolder exists. Null means no folder is known, which the helper commands detect through
    /// TryGetDiablo09Dir.
    /// </summary>
    private string? _d2Path;
    /// <summary>
    /// Not observable itself. IsPlayEnabled is re-read when IsBusy changes, and RunBusyAsync always
    /// clears IsBusy after preparation ends, so a change here reaches the Play button.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Every status write increments this, so a transient message clears itself only if nothing
    /// else was written during its delay.
    /// </summary>
    private int _statusToken;
    /// <summary>
    /// Each reporter from CreateProgress captures the value current when it was made. EndProgress
    /// bumps it, so reports still queued from a finished copy or download are dropped.
    /// </summary>
    private int _progressGeneration;

    [ObservableProperty] private string? _statusText;
    [ObservableProperty] private string? _warningMessage;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isProgressVisible;

    /// <summary>
    /// Any RunBusyAsync action therefore disables both commands and refreshes IsPlayEnabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPlayEnabled))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand), nameof(CheckUpdatesCommand))]
    private bool _isBusy;

    /// <summary>
    /// The dash placeholder means no version is known; DisplayVersion compares against that exact
    /// string.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayVersion))]
    private string _installedVersion = "—";

    /// <summary>
    /// Mirrors of _config.Flags. These initial values apply only until ApplyFlagsFromConfig runs.
    /// </summary>
    [ObservableProperty] private bool _useD2GL = true;
    [ObservableProperty] private bool _glide = true;
    [ObservableProperty] private bool _noFixAspect;
    [ObservableProperty] private bool _noSound;
    [ObservableProperty] private bool _skipToBnet;

    /// <summary>
    /// Assigned as a whole new list rather than mutated, so the property setter raises the change
    /// notification.
    /// </summary>
    [ObservableProperty] private List<string> _availableFilters = new();
    [ObservableProperty] private string? _selectedFilter;

    /// <summary>
    /// The placeholder passes through unchanged; any other value, such as 1.2, gets a label prefix
    /// and ends in v1.2.
    /// </summary>
    public string DisplayVersion => InstalledVersion == "—" ? "—" : $"Diablo 09  v{InstalledVersion}";

    public bool IsPlayEnabled => _ready && !IsBusy;

    public bool WineDetected => Platform.IsWine;

    // ---------------------------------------------------------------------
    // Startup
    // ---------------------------------------------------------------------

    public Task InitialiseAsync() => RunBusyAsync(async () =>
    {
        // False means the picker was cancelled or an unusable folder was chosen; the status text
        // already says which.
        if (!await EnsureD2PathAsync())
        {
            return;
        }

        // With notify false, a startup with nothing to update shows no up-to-date message, though
        // a real update still reports.
        await PrepareGameAsync(notify: false);
    });

    [RelayCommand(CanExecute = nameof(IsPlayEnabled))]
    private Task PlayAsync() => RunBusyAsync(async () =>
    {
        // Not null here: _ready becomes true only in a preparation pass that runs after
        // EnsureD2PathAsync succeeded.
        var d2Path = _d2Path!;
        var diablo09Dir = DirectoryBootstrapper.GetDiablo09Path(d2Path);

        SetStatus("Verifying game files…");
        // Checks the files against the stored version record rather than a fresh manifest, so this
        // step needs no network.
        var problems = await UpdateService.VerifyIntegrityAsync(diablo09Dir, _launcher.LoadVersion(d2Path));

        // Adds the FindBrokenMpqs results from the install folder, so a single message lists every
        // problem.
        problems.AddRange(DirectoryBootstrapper.FindBrokenMpqs(d2Path));

        if (problems.Count > 0)
        {
            throw new LauncherException(
                $"Some game files are missing or damaged ({string.Join(", ", problems)}). Click Check for Updates to repair.");
        }

        // Resolves against a fresh directory listing rather than the loaded list, so the result
        // reflects the files present now.
        var filter = FilterService.ResolveFilter(FilterService.GetAvailableFilters(diablo09Dir), SelectedFilter)
            ?? throw new LauncherException("No loot filters were found. Add a .cfg file to the filters folder.");

        FilterService.ApplyFilter(diablo09Dir, filter);

        // Saving writes the current checkbox and filter choices into _config, which is the object
        // passed to Launch.
        SaveSettings();
        SetStatus("Launching…");

        // Runs on a thread-pool thread so the window stays responsive while the process starts.
        await Task.Run(() => _launcher.Launch(d2Path, _config));

        ShowTransientStatus("Diablo 09 launched.");
    });

    /// <summary>
    /// Unlike Play, this needs only the launcher to be idle, so setup can be retried after a failed
    /// preparation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckUpdates))]
    private Task CheckUpdatesAsync() => RunBusyAsync(async () =>
    {
        if (!await EnsureD2PathAsync())
        {
            return;
        }

        await PrepareGameAsync(notify: true);
    });

    private bool CanCheckUpdates() => !IsBusy;

    // ---------------------------------------------------------------------
    // Graphics backend / help
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void SelectGlide() => Glide = true;

    [RelayCommand]
    private void SelectDirectDraw() => Glide = false;

    [RelayCommand]
    private void OpenDiscord() => OpenUrl("https://game.example/discord/");

    [RelayCommand]
    private void OpenArmory() => OpenUrl("https://armory.game.example/");

    [RelayCommand]
    private void OpenDep()
    {
        // Checked before the folder lookup, so under Wine the message appears even when no folder
        // is known.
        if (Platform.IsWine)
        {
            ShowTransientStatus("DEP exceptions are not needed under Wine.");
            return;
        }

        if (!TryGetDiablo09Dir(out var diablo09Dir))
        {
            return;
        }

        // AppCompatFlags\Layers entries are named by the executable's full path, so the path is
        // normalised first.
        var gamePath = Path.GetFullPath(Path.Combine(diablo09Dir, "Game.exe"));

        try
        {
            // Opens the 64-bit registry view explicitly, so the entry lands in the same place
            // whatever the process bitness.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            // CreateSubKey opens the key, or creates it when it does not exist yet.
            using var key = baseKey.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", writable: true)!;

            // The value holds space-separated flags. A missing value becomes an empty list, so any
            // flags already present are kept when the new one is appended.
            var existing = (key.GetValue(gamePath) as string ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // The case-insensitive check keeps the flag from being added twice.
            if (existing.Contains("DisableNXShowUI", StringComparer.OrdinalIgnoreCase))
            {
                ShowTransientStatus("DEP exception is already active for Game.exe.");
                return;
            }

            // For example, an existing "RUNASADMIN" becomes "RUNASADMIN DisableNXShowUI", and no
            // existing value gives just "DisableNXShowUI".
            key.SetValue(gamePath, string.Join(' ', existing.Append("DisableNXShowUI")), RegistryValueKind.String);
            ShowTransientStatus("DEP exception applied for Game.exe.");
            Log.Information("DEP exception set for {Path}", gamePath);
        }
        catch (UnauthorizedAccessException)
        {
            // Access errors get their own hint; any other failure shows its exception text and is
            // logged.
            ShowTransientStatus("Access denied. Run the launcher as administrator and try again.");
        }
        catch (Exception ex)
        {
            ShowTransientStatus($"Could not set the DEP exception: {ex.Message}");
            Log.Error(ex, "Could not set DEP exception for {Path}", gamePath);
        }
    }

    [RelayCommand]
    private void OpenRedist()
    {
        if (!TryGetDiablo09Dir(out var diablo09Dir))
        {
            return;
        }

        var installer = Path.Combine(diablo09Dir, "vc_redist.x86.exe");

        // Checked before starting, so a missing installer gets a specific message instead of a
        // generic start failure.
        if (!File.Exists(installer))
        {
            ShowTransientStatus("vc_redist.x86.exe was not found in the Diablo 09 folder. Click Check for Updates to repair.");
            return;
        }

        try
        {
            // Shell execution lets the operating system start the installer by its file type.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            ShowTransientStatus("Launching the Visual C++ redistributable installer…");
        }
        catch (Exception ex)
        {
            ShowTransientStatus("Could not start the Visual C++ redistributable installer.");
            Log.Error(ex, "Could not start {Path}", installer);
        }
    }

    // ---------------------------------------------------------------------
    // Loot filters
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void RefreshFilters()
    {
        // When no folder is known, TryGetDiablo09Dir has already shown a message, so nothing more
        // is needed here.
        if (TryGetDiablo09Dir(out var diablo09Dir))
        {
            LoadFilters(diablo09Dir);
        }
    }

    [RelayCommand]
    private void OpenFiltersFolder()
    {
        if (!TryGetDiablo09Dir(out var diablo09Dir))
        {
            return;
        }

        var folder = FilterService.GetFiltersPath(diablo09Dir);

        try
        {
            // Created first so that opening the folder works even before any filter has been
            // added.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowTransientStatus("Could not open the filters folder.");
            Log.Error(ex, "Could not open {Path}", folder);
        }
    }

    [RelayCommand]
    private void OpenFilter()
    {
        // Short-circuits, so with nothing selected the command returns without showing the
        // not-found message.
        if (SelectedFilter is null || !TryGetDiablo09Dir(out var diablo09Dir))
        {
            return;
        }

        // SelectedFilter holds a file name relative to the filters folder.
        var path = Path.Combine(FilterService.GetFiltersPath(diablo09Dir), SelectedFilter);

        if (!File.Exists(path))
        {
            ShowTransientStatus($"The loot filter {SelectedFilter} was not found in the filters folder.");
            return;
        }

        try
        {
            // Opens with the default app for the file's extension; if that fails, Notepad is tried
            // before an error is reported.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            try
            {
                // The path is quoted so that spaces in it are passed as one argument.
                Process.Start(new ProcessStartInfo("notepad.exe", $"\"{path}\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowTransientStatus($"Could not open {SelectedFilter}.");
                Log.Error(ex, "Could not open {File}", path);
            }
        }
    }

    // ---------------------------------------------------------------------
    // Setup
    // ---------------------------------------------------------------------

    private async Task<bool> EnsureD2PathAsync()
    {
        // A cached path is checked again on each call, so a folder that was moved or deleted sends
        // the user back through locating.
        if (_d2Path is not null && GameLocator.IsValidD2Path(_d2Path))
        {
            return true;
        }

        SetStatus("Locating Diablo II…");

        // Automatic detection comes first, seeded with the stored legacy path; the picker is shown
        // only when that finds nothing. Only a picked folder is checked below.
        var located = GameLocator.TryLocate(GameLauncher.ReadLegacyD2Path());

        if (located is null)
        {
            SetStatus("Select your Diablo II installation folder.");
            located = await PickFolderAsync();

            if (located is null)
            {
                SetStatus(NotFoundMessage);
                return false;
            }

            if (!GameLocator.IsValidD2Path(located))
            {
                SetStatus("This folder does not contain the required game files. Diablo II and Diablo II: LoD must be installed before playing Diablo 09. Click Check for Updates to choose another folder.");
                return false;
            }
        }

        var diablo09Dir = DirectoryBootstrapper.GetDiablo09Path(located);

        try
        {
            // Does nothing if the folder exists. IO and access errors are wrapped, so RunBusyAsync
            // shows the message without the unexpected-error prefix.
            Directory.CreateDirectory(diablo09Dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new LauncherException($"Could not create the Diablo 09 folder: {ex.Message}", ex);
        }

        // Logging is attached, the folder remembered and legacy files migrated, all before
        // LoadConfig reads the config.
        AppLog.AttachTo(diablo09Dir);
        GameLocator.Remember(located);
        GameLauncher.MigrateLegacyFiles(located);

        // Assigned only after every earlier step succeeded, so a failure above leaves the previous
        // state in place.
        _d2Path = located;
        _config = _launcher.LoadConfig(located);
        // Overwrites the checkboxes and the selected filter with the saved values.
        ApplyFlagsFromConfig();

        return true;
    }

    private async Task PrepareGameAsync(bool notify)
    {
        // Cleared first, so a failure anywhere below leaves Play disabled until a later pass
        // completes.
        _ready = false;

        var d2Path = _d2Path!;
        var diablo09Dir = DirectoryBootstrapper.GetDiablo09Path(d2Path);

        SetStatus("Setting up the Diablo 09 folder…");

        // Progress<T> posts reports to the context it was created on, here the UI thread, so the
        // bound properties update there.
        var copyProgress = CreateProgress("Copying");

        // Task.Run unwraps the returned task, so the await waits for the whole copy to finish.
        await Task.Run(() => DirectoryBootstrapper.BootstrapAsync(d2Path, copyProgress));

        EndProgress();

        // Shows the local version before the network check, so it is visible even when offline.
        InstalledVersion = _launcher.LoadVersion(d2Path).InstalledVersion;

        SetStatus("Checking for updates…");
        WarningMessage = null;

        // A null manifest is treated as an unreachable server.
        var manifest = await _updater.FetchManifestAsync();

        if (manifest is null)
        {
            var record = _launcher.LoadVersion(d2Path);
            // The game counts as installed only if the record lists at least one file and every
            // listed file exists; an empty record, as on a fresh setup, counts as not installed.
            var gameInstalled = record.Files.Count > 0
                && record.Files.Keys.All(name => File.Exists(Path.Combine(diablo09Dir, name)));

            if (!gameInstalled)
            {
                throw new LauncherException(
                    "Could not reach the update server, and Diablo 09 is not installed yet. Check your internet connection and click Check for Updates.");
            }

            WarningMessage = "Could not reach the update server. Using the installed version.";
            // The offline path finishes without touching the stored version record.
            FinishPreparation(diablo09Dir);
            return;
        }

        // Checked before any download, so an outdated launcher changes no files.
        if (UpdateService.RequiresNewerLauncher(manifest))
        {
            throw new LauncherException(
                $"This launcher is out of date. Diablo 09 requires launcher version {manifest.MinimumLauncherVersion} or newer. Download the latest launcher from game.example/play.html");
        }

        if (!string.IsNullOrWhiteSpace(manifest.Message))
        {
            WarningMessage = manifest.Message;
        }

        // One reporter is shared by all downloads, and each report carries its own file name for
        // the status line.
        var needed = await UpdateService.GetFilesNeedingUpdateAsync(manifest, diablo09Dir);
        var downloadProgress = CreateProgress("Downloading");

        foreach (var file in needed)
        {
            SetStatus($"Downloading {file.Name}…");
            await _updater.DownloadFileAsync(file, diablo09Dir, downloadProgress);
        }

        EndProgress();

        // Saved only after every download succeeded; a failed download throws first, so the old
        // record stays.
        _launcher.SaveVersion(d2Path, UpdateService.BuildVersionRecord(manifest));
        InstalledVersion = manifest.Version;

        FinishPreparation(diablo09Dir);

        // Reported even when notify is false, so startup still announces a real update.
        if (needed.Count > 0)
        {
            ShowTransientStatus($"Updated to v{manifest.Version}.");
        }
        else if (notify)
        {
            ShowTransientStatus("Diablo 09 is up to date.");
        }
    }

    private void FinishPreparation(string diablo09Dir)
    {
        // Default configs are seeded before the filter list is loaded.
        UpdateService.SeedDefaultConfigs(diablo09Dir);
        LoadFilters(diablo09Dir);

        // Clearing through SetStatus also stops any pending transient message from clearing text
        // later.
        SetStatus(null);
        _ready = true;
    }

    // ---------------------------------------------------------------------
    // Action wrapper / progress / status
    // ---------------------------------------------------------------------

    private async Task RunBusyAsync(Func<Task> action)
    {
        IsBusy = true;

        try
        {
            await action();
        }
        catch (LauncherException ex)
        {
            Log.Error(ex, "{Message}", ex.Message);
            SetStatus(ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error");
            SetStatus($"Unexpected error: {ex.Message}");
        }
        finally
        {
            // Runs in finally, so the progress bar is also hidden when a download throws partway
            // through.
            EndProgress();
            IsBusy = false;
        }
    }

    private IProgress<FileProgress> CreateProgress(string verb)
    {
        // For example, a reporter made when the counter becomes 1 stops updating once EndProgress
        // raises it to 2.
        var generation = ++_progressGeneration;

        return new Progress<FileProgress>(p =>
        {
            if (generation != _progressGeneration)
            {
                return;
            }

            IsProgressVisible = true;
            Progress = p.Fraction;
            // Bytes are divided by 1048576 and shown with one decimal, so 5,242,880 bytes reads
            // 5.0 MB.
            SetStatus($"{verb} {p.FileName}… {p.BytesDone / 1048576d:N1} MB / {p.TotalBytes / 1048576d:N1} MB");
        });
    }

    private void EndProgress()
    {
        _progressGeneration++;
        IsProgressVisible = false;
    }

    private void SetStatus(string? text)
    {
        _statusToken++;
        StatusText = text;
    }

    private async void ShowTransientStatus(string text)
    {
        // For example, message A takes token 5 and message B, written 2 seconds later, takes 6.
        // When A's delay ends it sees 6, not 5, and leaves B alone; B clears itself 6 seconds
        // after it was written.
        var token = ++_statusToken;
        StatusText = text;

        await Task.Delay(6000);

        if (token == _statusToken)
        {
            StatusText = null;
        }
    }

    private bool TryGetDiablo09Dir(out string diablo09Dir)
    {
        if (_d2Path is null)
        {
            // The out value must be assigned; it is not meant to be used when false is returned.
            diablo09Dir = string.Empty;
            ShowTransientStatus(NotFoundMessage);
            return false;
        }

        diablo09Dir = DirectoryBootstrapper.GetDiablo09Path(_d2Path);
        return true;
    }

    private void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowTransientStatus($"Could not open {url}");
            Log.Error(ex, "Could not open {Url}", url);
        }
    }

    private static async Task<string?> PickFolderAsync()
    {
        // The picker needs a classic desktop lifetime with a main window; without one, null is
        // returned, which EnsureD2PathAsync treats as a cancelled pick.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime
            || lifetime.MainWindow is not { } window)
        {
            return null;
        }

        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select your Diablo II installation folder",
            AllowMultiple = false,
        });

        // TryGetLocalPath can yield null for storage that is not local, which is also treated as a
        // cancelled pick.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    private void LoadFilters(string diablo09Dir)
    {
        try
        {
            FilterService.EnsureFiltersFolder(diablo09Dir);

            var filters = FilterService.GetAvailableFilters(diablo09Dir);

            AvailableFilters = filters;
            // ResolveFilter matches the saved or current choice against the files actually
            // present.
            SelectedFilter = FilterService.ResolveFilter(filters, SelectedFilter);

            // The view drops a filter chosen before its list held it, so the choice is handed over afresh.
            var selected = SelectedFilter;
            SelectedFilter = null;
            SelectedFilter = selected;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowTransientStatus($"Could not read the filters folder: {ex.Message}");
            Log.Error(ex, "Could not read the filters folder");
        }
    }

    private void ApplyFlagsFromConfig()
    {
        UseD2GL = _config.Flags.UseD2GL;
        Glide = _config.Flags.Glide;
        NoFixAspect = _config.Flags.NoFixAspect;
        NoSound = _config.Flags.NoSound;
        SkipToBnet = _config.Flags.SkipToBnet;
        // Set here before LoadFilters has filled the list; LoadFilters resolves and re-applies it
        // later.
        SelectedFilter = _config.SelectedFilter;
    }

    public void SaveSettings()
    {
        // With no known folder there is nowhere to save, and the default _config is never written.
        if (_d2Path is null)
        {
            return;
        }

        _config.Flags.UseD2GL = UseD2GL;
        _config.Flags.Glide = Glide;
        _config.Flags.NoFixAspect = NoFixAspect;
        _config.Flags.NoSound = NoSound;
        _config.Flags.SkipToBnet = SkipToBnet;
        _config.SelectedFilter = SelectedFilter;

        _launcher.SaveConfig(_d2Path, _config);
    }
}
