/*
 * Tests the update check, the installer and the standalone updater against a local HTTP server.
 * The constructor serves the files dictionary on a free loopback port and points
 * CHARACTER_CREATOR_UPDATE_MANIFEST at it. Manifest and Package fill that dictionary before each
 * call to the update service. Check and install go through CharacterCreatorUpdateService; the
 * updater is run as a separate process from the test output folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using PrinoVex.Asset;

namespace CharacterCreator.Tests;

/// <summary>CERCA AGGIORNAMENTI, INSTALLA AGGIORNAMENTO and the updater they start.</summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// The file name the update package must contain, and the name of the updater built beside the
    /// tests.
    /// </summary>
    private const string UpdaterName = "JARVIS Character Creator Updater";
    private readonly HttpListener listener = new();
    /// <summary>
    /// Maps a URL path to the bytes served for it; Manifest replaces entries between calls in a
    /// test.
    /// </summary>
    private readonly Dictionary<string, byte[]> files = new();
    private readonly string baseUrl;
    private readonly string dir = Directory.CreateTempSubdirectory("character-update-").FullName;

    public UpdateTests()
    {
        // Binding to port 0 lets the system pick a free port, and HttpListener takes that port
        // once the probe releases it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _ = Task.Run(Serve);
        // Points the update service at the local manifest; Dispose clears the variable again.
        Environment.SetEnvironmentVariable("CHARACTER_CREATOR_UPDATE_MANIFEST", baseUrl + "updates/manifest.json");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CHARACTER_CREATOR_UPDATE_MANIFEST", null);
        // Closing the listener makes GetContextAsync throw, which ends the Serve loop.
        listener.Close();
    }

    /// <summary>
    /// Answers each request with the bytes for its path, or 404 when the path is not in files.
    /// </summary>
    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            if (files.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body)) await context.Response.OutputStream.WriteAsync(body);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>
    /// By default the digest is the package's lowercase hex SHA-256; passing sha256 overrides it to
    /// simulate a bad manifest.
    /// </summary>
    private void Manifest(string version, byte[] package, string productId = "jarvis-character-creator", string? sha256 = null)
    {
        files["/updates/pkg/update.zip"] = package;
        sha256 ??= Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        files["/updates/manifest.json"] = Encoding.UTF8.GetBytes(
            $$"""{"productId":"{{productId}}","version":"{{version}}","url":"pkg/update.zip","sha256":"{{sha256}}","sizeBytes":{{package.Length}},"notes":"Novità"}""");
    }

    /// <summary>
    /// Builds a zip with one entry: the given script, stored under the updater's name with an .exe
    /// extension.
    /// </summary>
    private static byte[] Package(string updaterScript)
    {
        var stream = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed, which is
        // when the zip is finished.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            ZipArchiveEntry entry = archive.CreateEntry(UpdaterName + ".exe");
            // Octal 100755 is a regular file with mode rwxr-xr-x; zip keeps Unix modes in the high
            // 16 bits of the external attributes.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(updaterScript);
        }
        return stream.ToArray();
    }

    [Fact]
    public async Task CheckFindsANewerVersionAndRefusesAWrongManifest()
    {
        byte[] package = [1, 2, 3];
        Manifest("99.0.0", package);
        CharacterCreatorUpdate? update = await CharacterCreatorUpdateService.CheckAsync();
        // SizeBytes is 3 because the package is three bytes long.
        Assert.Equal(("99.0.0", new Uri(baseUrl + "updates/pkg/update.zip"), 3L, "Novità"), (update!.Version, update.PackageUrl, update.SizeBytes, update.Notes));

        Manifest(CharacterCreatorUpdateService.CurrentVersion.ToString(), package);
        // A manifest at the running version is not an update, so CheckAsync returns null.
        Assert.Null(await CharacterCreatorUpdateService.CheckAsync());

        Manifest("99.0.0", package, productId: "another-product");
        var error = await Assert.ThrowsAsync<HttpRequestException>(CharacterCreatorUpdateService.CheckAsync);
        // Another product's manifest surfaces only as the generic "unreachable" message.
        Assert.Equal("Server aggiornamenti non raggiungibile.", error.Message);
        Manifest("99.0.0", package, sha256: "abc");
        // An "abc" digest is rejected during the check, and the reason is carried in the inner
        // exception.
        Assert.Equal("SHA-256 non valido.", (await Assert.ThrowsAsync<HttpRequestException>(CharacterCreatorUpdateService.CheckAsync)).InnerException!.Message);
    }

    [Fact]
    public async Task InstallVerifiesThePackageAndStartsItsUpdater()
    {
        string argsFile = Path.Combine(dir, "updater-args.txt");
        byte[] package = Package(TestWorkspace.Recorder(argsFile));
        // The digest has the right length but is not the package's hash, so the check accepts it
        // and only the install rejects it.
        Manifest("99.0.0", package, sha256: new string('0', 64));
        CharacterCreatorUpdate update = (await CharacterCreatorUpdateService.CheckAsync())!;
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => CharacterCreatorUpdateService.StartUpdateAsync(update));
        Assert.Equal("SHA-256 aggiornamento non corrispondente.", refused.Message);

        Manifest("99.0.0", package);
        var progress = new List<int>();
        // SyncProgress records values as they are reported, so the last reported value can be
        // checked.
        await CharacterCreatorUpdateService.StartUpdateAsync((await CharacterCreatorUpdateService.CheckAsync())!, new SyncProgress(progress));
        string[] args = TestWorkspace.WaitForArgs(argsFile);
        // Four option pairs: source, target, pid and launch.
        Assert.Equal(8, args.Length);
        // args[1] is the folder the package was extracted to, and it contains the updater.
        Assert.True(File.Exists(Path.Combine(args[1], UpdaterName + ".exe")));
        Assert.Equal(
            ["--source", args[1], "--target", AppContext.BaseDirectory.TrimEnd('/'), "--pid", Environment.ProcessId.ToString(), "--launch", Environment.ProcessPath!],
            args);
        Assert.Equal(100, progress[^1]);
    }

    [Fact]
    public void TheUpdaterCopiesTheUpdateOverTheInstallAndLogs()
    {
        string source = Path.Combine(dir, "source"), target = Path.Combine(dir, "target");
        Directory.CreateDirectory(Path.Combine(source, "tools"));
        File.WriteAllText(Path.Combine(source, "editor.dll"), "new");
        File.WriteAllText(Path.Combine(source, "tools", "catalog.py"), "print()");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "editor.dll"), "old");
        File.WriteAllText(Path.Combine(target, "settings.json"), "{}");
        // The local application data folder must exist, as it does on Windows.
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        using Process ended = Process.Start("true")!;
        ended.WaitForExit();

        string RunUpdater(string from)
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, UpdaterName));
            // The launch path does not exist, so the updater's relaunch has nothing to start.
            foreach (string arg in new[] { "--source", from, "--target", target, "--pid", ended.Id.ToString(), "--launch", Path.Combine(target, "missing-editor") })
                info.ArgumentList.Add(arg);
            // XDG_DATA_HOME moves the local application data folder into the test folder, where
            // update.log is read.
            info.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            using Process updater = Process.Start(info)!;
            Assert.True(updater.WaitForExit(60_000));
            return File.ReadAllText(Path.Combine(dir, "data", "TORRADOR", "CharacterCreator", "update.log"));
        }

        string log = RunUpdater(source);
        Assert.Contains(" update-ok ", log);
        Assert.DoesNotContain("update-failed", log);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "editor.dll")));
        Assert.Equal("print()", File.ReadAllText(Path.Combine(target, "tools", "catalog.py")));
        // settings.json is not in the source, so copying over the target leaves it as it was.
        Assert.Equal("{}", File.ReadAllText(Path.Combine(target, "settings.json")));
        // A source folder that does not exist makes the updater log update-failed.
        Assert.Contains(" update-failed ", RunUpdater(Path.Combine(dir, "no-such-folder")));
    }

    private sealed class SyncProgress(List<int> values) : IProgress<int>
    {
        public void Report(int value) => values.Add(value);
    }
}
