/*
 * Publishes built packs into a server folder and checks the catalog that an external Python script
 * rebuilds from the packs found there. The first test publishes two workspaces into one server
 * root and then republishes one at a new version. It checks the zip and listing copies,
 * catalog.json, and the .previous copy of the replaced zip. The second test checks that publish
 * still returns when the catalog script writes a lot to stderr.
 */
using System.Text.Json;

namespace CharacterCreator.Tests;

public class PublishTests
{
    [Fact]
    public void PublishCopiesEachPackAndListingAndTheCatalogListsThem()
    {
        // The catalog script reads the packs beside its own tools/ folder, as in 002_PrinoVexAsset/.
        string root = Directory.CreateTempSubdirectory("character-release-").FullName;
        // The script is copied from the test output into a fresh root, so the folders it reads are
        // only the ones this test creates.
        string script = Path.Combine(root, "tools", "build_character_catalog.py");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "tools", "build_character_catalog.py"), script);
        string serverRoot = Path.Combine(root, "release", "update-server", "jarvis", "character-packs");
        TestWorkspace first = new TestWorkspace().Ready(), second = new TestWorkspace().Ready();
        // The second pack gets its own version, so the catalog entries can be told apart.
        second.Ok("set-metadata", "--version", "2.1.0");

        first.Ok("publish", "--server-root", serverRoot, "--catalog-script", script);
        JsonElement data = second.Ok("publish", "--server-root", serverRoot, "--catalog-script", script);
        // The catalog field carries the script's output line, which counts both packs after the
        // second publish.
        Assert.StartsWith("Catalogo: 2 pack", data.GetProperty("catalog").GetString());
        foreach (TestWorkspace ws in new[] { first, second })
            Assert.True(File.Exists(Path.Combine(serverRoot, ws.PackId, "character-pack.zip")) && File.Exists(Path.Combine(serverRoot, ws.PackId, "listing.json")));
        Assert.Equal(new Dictionary<string, string> { [first.PackId] = "1.0.0", [second.PackId] = "2.1.0" }, Catalog(serverRoot));

        string zip = Path.Combine(serverRoot, first.PackId, "character-pack.zip");
        byte[] published = File.ReadAllBytes(zip);
        // A new version republished over the same pack folder.
        first.Ok("set-metadata", "--version", "1.0.1");
        first.Ok("publish", "--server-root", serverRoot, "--catalog-script", script);
        // The replaced zip is kept as .previous, as a second build keeps it.
        Assert.Equal(published, File.ReadAllBytes(zip + ".previous"));
        // The catalog is rebuilt, and it now shows the new version.
        Assert.Equal("1.0.1", Catalog(serverRoot)[first.PackId]);
    }

    [Fact]
    public async Task PublishDoesNotBlockOnACatalogScriptThatWritesMuch()
    {
        TestWorkspace ws = new TestWorkspace().Ready();
        string script = Path.Combine(ws.Dir, "chatty_catalog.py");
        // Twenty thousand stderr lines, far more than a pipe buffer holds, followed by the one
        // stdout line that publish reports.
        File.WriteAllText(script, "import sys\nfor i in range(20000): print('avviso', i, file=sys.stderr)\nprint('Catalogo: 1 pack')\n");
        var publish = Task.Run(() => ws.Ok("publish", "--server-root", Path.Combine(ws.Dir, "server"), "--catalog-script", script));
        // The 60-second race turns a publish stuck on an unread pipe into a failed assert instead
        // of a hung test run.
        Assert.True(await Task.WhenAny(publish, Task.Delay(TimeSpan.FromSeconds(60))) == publish, "publish hangs");
        Assert.Equal("Catalogo: 1 pack", (await publish).GetProperty("catalog").GetString());
    }

    /// <summary>
    /// Maps each packId in catalog.json to its version; a repeated packId would throw.
    /// </summary>
    private static Dictionary<string, string> Catalog(string serverRoot)
        => JsonDocument.Parse(File.ReadAllText(Path.Combine(serverRoot, "catalog.json"))).RootElement.GetProperty("packs").EnumerateArray()
            .ToDictionary(p => p.GetProperty("packId").GetString()!, p => p.GetProperty("version").GetString()!);
}
