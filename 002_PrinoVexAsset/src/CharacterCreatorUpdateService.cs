/*
 * Checks update manifests for a newer build and installs it. CheckAsync tries each manifest
 * address in order, or only an environment override, checks product id, version, hash and size,
 * and returns an update record or null. StartUpdateAsync downloads that record's package into a
 * fresh temp folder, compares its SHA-256, extracts it into a staging folder and starts the
 * bundled updater. Both methods share one HttpClient with a 20-second timeout and cap packages at
 * 350,000,000 bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace PrinoVex.Asset;

/// <summary>
/// Result of a successful check; Sha256 holds lowercase hex and SizeBytes is the basis for download
/// progress.
/// </summary>
public sealed record CharacterCreatorUpdate(string Version, Uri PackageUrl, string Sha256, long SizeBytes, string? Notes);

public static class CharacterCreatorUpdateService
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly string[] Manifests =
    [
        "https://update-host.example/jarvis/character-creator/manifest.json",
        "https://203.0.113.10:8794/jarvis/character-creator/manifest.json",
        "https://203.0.113.11:8787/jarvis/character-creator/manifest.json",
        "https://192.168.178.158:8787/jarvis/character-creator/manifest.json"
    ];

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so any manifest version above that
    /// counts as newer.
    /// </summary>
    public static Version CurrentVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public static async Task<CharacterCreatorUpdate?> CheckAsync()
    {
        Exception? last = null;
        var custom = Environment.GetEnvironmentVariable("CHARACTER_CREATOR_UPDATE_MANIFEST");
        // A non-empty environment override replaces the built-in list rather than being tried
        // first.
        foreach (var manifestUrl in string.IsNullOrEmpty(custom) ? Manifests : [custom])
        {
            try
            {
                var manifestUri = new Uri(manifestUrl);
                // The manifest carries the package's sha256, so it is only trusted over HTTPS or from this machine.
                if (manifestUri.Scheme != Uri.UriSchemeHttps && !manifestUri.IsLoopback) throw new InvalidDataException("Manifest aggiornamenti non cifrato.");
                using var doc = JsonDocument.Parse(await Client.GetStringAsync(manifestUri));
                var root = doc.RootElement;
                if (root.GetProperty("productId").GetString() != "jarvis-character-creator")
                    throw new InvalidDataException("Prodotto aggiornamento non coerente.");
                var version = root.GetProperty("version").GetString() ?? throw new InvalidDataException("Versione mancante.");
                // A reachable manifest that is not newer ends the search with null, and later
                // manifests are not tried; version 1.2.0 against a running 1.2.0 returns null.
                if (Version.Parse(version) <= CurrentVersion) return null;
                var packageText = root.GetProperty("url").GetString() ?? throw new InvalidDataException("URL pacchetto mancante.");
                // A relative url is resolved against the manifest address, so "pkg/update.zip" is
                // looked up beside the manifest file.
                var packageUrl = Uri.TryCreate(packageText, UriKind.Absolute, out var absolute) ? absolute : new Uri(manifestUri, packageText);
                // Lowercased so it matches the lowercase hex computed after download; a SHA-256
                // digest is 64 hex characters.
                var sha = root.GetProperty("sha256").GetString()?.ToLowerInvariant() ?? "";
                if (sha.Length != 64) throw new InvalidDataException("SHA-256 non valido.");
                var size = root.GetProperty("sizeBytes").GetInt64();
                if (size <= 0 || size > 350_000_000) throw new InvalidDataException("Dimensione aggiornamento non valida.");
                return new CharacterCreatorUpdate(version, packageUrl, sha, size, root.TryGetProperty("notes", out var notes) ? notes.GetString() : null);
            }
            catch (Exception ex) { last = ex; }
        }
        // Reached only when every manifest failed; the last failure is kept as the inner
        // exception.
        throw new HttpRequestException("Server aggiornamenti non raggiungibile.", last);
    }

    public static async Task StartUpdateAsync(CharacterCreatorUpdate update, IProgress<int>? progress = null)
    {
        // A new GUID folder for each call keeps repeated updates from sharing files.
        var root = Path.Combine(Path.GetTempPath(), "jarvis-character-creator-update", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var zip = Path.Combine(root, "update.zip");
        using (var response = await Client.GetAsync(update.PackageUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(zip);
            var buffer = new byte[128 * 1024];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                total += read;
                // Checked while streaming, whatever size the manifest declared.
                if (total > 350_000_000) throw new InvalidDataException("Aggiornamento troppo grande.");
                await output.WriteAsync(buffer.AsMemory(0, read));
                // Percent of the declared size, capped at 99 so 100 is reported only after the
                // updater starts: 50,000,000 of 200,000,000 bytes reports 25.
                progress?.Report((int)Math.Clamp(total * 100 / Math.Max(1, update.SizeBytes), 0, 99));
            }
        }
        var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant();
        if (actual != update.Sha256) throw new InvalidDataException("SHA-256 aggiornamento non corrispondente.");
        var staging = Path.Combine(root, "staging");
        Directory.CreateDirectory(staging);
        using (var archive = ZipFile.OpenRead(zip))
        {
            foreach (var entry in archive.Entries)
            {
                var destination = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                // The appended separator makes a sibling folder such as staging2 fail the prefix
                // test, so no entry is written outside staging.
                if (!destination.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Percorso ZIP non sicuro.");
                // Entries with an empty Name are directory entries.
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(destination);
                else { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); entry.ExtractToFile(destination, true); }
            }
        }
        var updater = Path.Combine(staging, "JARVIS Character Creator Updater.exe");
        if (!File.Exists(updater)) throw new InvalidDataException("Updater mancante nel pacchetto.");
        // Trimming the trailing separator keeps the quoted target from ending in a backslash right
        // before its closing quote.
        var target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var executable = Environment.ProcessPath ?? Path.Combine(target, "JARVIS Character Creator.exe");
        var arguments = $"--source \"{staging}\" --target \"{target}\" --pid {Environment.ProcessId} --launch \"{executable}\"";
        // Not awaited; the updater gets this process's id and the executable to launch afterwards.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updater, arguments) { UseShellExecute = true, WorkingDirectory = staging });
        progress?.Report(100);
    }
}
