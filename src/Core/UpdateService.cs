/*
 * Keeps the Diablo 09 folder in step with an update server. The manifest lists each file with its
 * SHA-256, and a file counts as outdated when it is missing or its hash differs. DownloadFileAsync
 * replaces such a file through a .part file that is checked against that hash. The manifest
 * address comes from DIABLO09_UPDATE_URL, or else a built-in default, is read once per instance,
 * and is the base that file addresses resolve against. Shipped .default configs are then seeded
 * without overwriting the player's own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Diablo09Launcher.Models;
using Serilog;

namespace Diablo09Launcher.Core;

public sealed class UpdateService
{
    private const string DefaultManifestUrl = "https://game.example/update/manifest.json";

    private readonly HttpClient _http;

    // Each file's address is its name relative to this one.
    private readonly Uri _manifestUri =
        new(Environment.GetEnvironmentVariable("DIABLO09_UPDATE_URL") ?? DefaultManifestUrl);

    public UpdateService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>The update manifest, or null when the server cannot be reached or answers no manifest.</summary>
    public async Task<UpdateManifest?> FetchManifestAsync()
    {
        try
        {
            return await _http.GetFromJsonAsync<UpdateManifest>(_manifestUri);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            Log.Warning(ex, "Could not fetch the update manifest from {Url}", _manifestUri);
            // Callers get null for these failures as well as for a body that reads as JSON null.
            return null;
        }
    }

    /// <summary>
    /// An absent or unparsable minimum never refuses; otherwise the minimum must exceed this
    /// assembly's version.
    /// </summary>
    public static bool RequiresNewerLauncher(UpdateManifest manifest) =>
        Version.TryParse(manifest.MinimumLauncherVersion, out var minimum)
        && minimum > typeof(UpdateService).Assembly.GetName().Version;

    public static async Task<List<ManifestFile>> GetFilesNeedingUpdateAsync(UpdateManifest manifest, string diablo09Dir)
    {
        // Duplicate names in the manifest make ToDictionary throw.
        var problems = await VerifyIntegrityAsync(diablo09Dir, BuildVersionRecord(manifest));
        return manifest.Files.Where(file => problems.Contains(file.Name)).ToList();
    }

    /// <summary>Downloads the file into place; a failed or damaged download leaves no file behind.</summary>
    public async Task DownloadFileAsync(ManifestFile file, string diablo09Dir, IProgress<FileProgress> progress)
    {
        var target = Path.Combine(diablo09Dir, file.Name);
        var partial = target + ".part";

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        try
        {
            using var response = await _http.GetAsync(new Uri(_manifestUri, file.Name), HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(partial);
            // Without a Content-Length header, the manifest's size becomes the progress total.
            await DirectoryBootstrapper.CopyAsync(input, output, file.Name, response.Content.Headers.ContentLength ?? file.Size, progress);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // The streams declared in the try block are disposed before this handler runs, so the
            // partial file can be deleted.
            File.Delete(partial);
            throw new LauncherException($"Could not download {file.Name}: {ex.Message}", ex);
        }

        if (!await HasHashAsync(partial, file.Sha256))
        {
            File.Delete(partial);
            throw new LauncherException($"The download of {file.Name} was damaged. Click Check for Updates to try again.");
        }

        // Only a verified file replaces the target, overwriting any older copy.
        File.Move(partial, target, overwrite: true);
        Log.Information("Downloaded {File}", file.Name);
    }

    public static VersionRecord BuildVersionRecord(UpdateManifest manifest) => new()
    {
        InstalledVersion = manifest.Version,
        Files = manifest.Files.ToDictionary(file => file.Name, file => file.Sha256),
    };

    /// <summary>Names of the recorded files that are missing or whose SHA-256 differs.</summary>
    public static async Task<List<string>> VerifyIntegrityAsync(string diablo09Dir, VersionRecord record)
    {
        var problems = new List<string>();

        // Files are hashed one after another, and an empty record gives an empty list.
        foreach (var (name, sha256) in record.Files)
        {
            if (!await HasHashAsync(Path.Combine(diablo09Dir, name), sha256))
            {
                problems.Add(name);
            }
        }

        return problems;
    }

    /// <summary>
    /// Updates ship configs as X.default, so the player's edits are never overwritten: each is copied to X
    /// where X does not exist yet.
    /// </summary>
    public static void SeedDefaultConfigs(string diablo09Dir)
    {
        foreach (var template in Directory.EnumerateFiles(diablo09Dir, "*.default", SearchOption.AllDirectories))
        {
            // Strips the suffix, so filters/a.cfg.default becomes filters/a.cfg. Subfolders are
            // searched too.
            var config = template[..^".default".Length];

            if (!File.Exists(config))
            {
                File.Copy(template, config);
            }
        }
    }

    private static async Task<bool> HasHashAsync(string path, string sha256)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        await using var stream = File.OpenRead(path);
        // ToHexString gives uppercase hex, so the comparison ignores case.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}
