/*
 * Exercises each command of the command-line tool once, through TestWorkspace, which runs the
 * tool's own entry point in-process and reads back the single JSON line it prints. Most tests
 * either start from an empty project made by "new" or from Ready, which adds one "head" layer, one
 * "eye" point and an "idle" keyframe at 0 ms. Each test then checks either the returned "data"
 * object or the project file reloaded through Load. Failing commands go through Fail, which
 * expects ok false and exit code 1 and returns the error text.
 */
using System.IO.Compression;
using System.Text.Json;
using PrinoVex.Asset;

namespace CharacterCreator.Tests;

/// <summary>One test for each job of the command-line tool, run with the arguments a user types.</summary>
public class CommandLineJobTests
{
    /// <summary>
    /// A fresh workspace per test instance, so every test gets its own temporary folder and project
    /// file.
    /// </summary>
    private readonly TestWorkspace ws = new();

    [Fact]
    public void HelpListsEveryCommand()
    {
        // RunRaw adds no --project, because help works without a project.
        var (line, exitCode) = TestWorkspace.RunRaw("help");
        Assert.Equal(0, exitCode);
        string[] commands = line.GetProperty("data").GetProperty("commands").EnumerateArray().Select(x => x.GetString()!).ToArray();
        // The exact count pins the command list: adding or removing a command makes this test fail
        // until it is updated.
        Assert.Equal(16, commands.Length);
        Assert.Contains("publish", commands);
        Assert.Contains("open-gui", commands);
    }

    [Fact]
    public void NewWritesTheProjectFile()
    {
        // Only the options given here are set; license and version are left to the tool's
        // defaults.
        ws.Ok("new", "--pack-id", "dobby-character", "--name", "Dobby", "--aliases", "dobby,elfo", "--creator", "Anna");
        WorkspaceProject p = ws.Load();
        // "Uso privato autorizzato" and "1.0.0" were never passed on the command line, so they are
        // the defaults that "new" writes.
        Assert.Equal(("dobby-character", "Dobby", "dobby,elfo", "Anna", "Uso privato autorizzato", "1.0.0"), (p.PackId, p.Name, p.Aliases, p.Creator, p.License, p.Version));
    }

    [Fact]
    public void ShowSummarisesTheProject()
    {
        ws.Ready();
        // show returns counts for layers and points but a list of objects for animations.
        JsonElement data = ws.Ok("show");
        Assert.Equal(ws.PackId, data.GetProperty("packId").GetString());
        Assert.Equal(1, data.GetProperty("layers").GetInt32());
        Assert.Equal(1, data.GetProperty("points").GetInt32());
        Assert.Equal("idle", data.GetProperty("animations")[0].GetProperty("id").GetString());
    }

    [Fact]
    public void SetMetadataChangesOnlyTheGivenFields()
    {
        ws.Ok("new", "--pack-id", "dobby-character", "--name", "Dobby", "--summary", "Elfo");
        ws.Ok("set-metadata", "--version", "1.2.0", "--name", "Dobby Due");
        WorkspaceProject p = ws.Load();
        Assert.Equal(("dobby-character", "1.2.0", "Dobby Due", "Elfo"), (p.PackId, p.Version, p.Name, p.Summary));
    }

    [Fact]
    public void ImportLayerAddsThePngAndRejectsADuplicateId()
    {
        ws.Ok("new");
        // The file name has spaces, a dot and mixed case, so it tests how the layer id is derived.
        string png = ws.Png("Hair Front.v2.png");
        JsonElement data = ws.Ok("import-layer", "--file", png, "--kind", "head");
        // "Hair Front.v2.png" loses its extension, is lower-cased, and has its space and dot
        // turned into underscores: "hair_front_v2".
        Assert.Equal("hair_front_v2", data.GetProperty("id").GetString());
        AssetLayer layer = Assert.Single(ws.Load().Layers);
        // The kind is stored upper-cased ("head" becomes "HEAD"), and a new layer starts visible
        // at z-index 0.
        Assert.Equal((png, "HEAD", true, 0), (layer.SourcePath, layer.Kind, layer.Visible, layer.ZIndex));

        // Importing the same file again derives the same id, so the second import is refused as a
        // duplicate.
        Assert.Contains("Livello duplicato", ws.Fail("import-layer", "--file", png));
    }

    [Fact]
    public void SetLayerChangesKindZAndVisibility()
    {
        ws.Ready();
        // "--visible false" is parsed as a boolean, and the kind is upper-cased just as it is on
        // import.
        ws.Ok("set-layer", "--id", "head", "--kind", "mouth", "--z", "5", "--visible", "false");
        AssetLayer layer = Assert.Single(ws.Load().Layers);
        Assert.Equal(("MOUTH", 5, false), (layer.Kind, layer.ZIndex, layer.Visible));
    }

    [Fact]
    public void RemoveLayerDropsIt()
    {
        ws.Ready();
        ws.Ok("remove-layer", "--id", "head");
        Assert.Empty(ws.Load().Layers);
        // A second removal of the same id fails, because the layer is already gone.
        ws.Fail("remove-layer", "--id", "head");
    }

    [Fact]
    public void AddPointThenSetPointMovesIt()
    {
        ws.Ok("new");
        ws.Ok("add-point", "--id", "mouth", "--x", "384", "--y", "500", "--role", "mouth");
        // set-point changes only the coordinates; the role set by add-point stays.
        ws.Ok("set-point", "--id", "mouth", "--x", "400", "--y", "410");
        RigPoint point = Assert.Single(ws.Load().Points);
        // The role is stored upper-cased, and the coordinates are read back as doubles.
        Assert.Equal(("MOUTH", 400d, 410d), (point.Role, point.X, point.Y));
    }

    [Fact]
    public void RemovePointDropsItFromEveryKeyframe()
    {
        ws.Ready();
        ws.Ok("add-point", "--id", "mouth");
        ws.Ok("add-keyframe", "--animation", "idle", "--time-ms", "500");
        // With no --time-ms the keyframe goes in at the tool's default time, in a second animation
        // "talk".
        ws.Ok("add-keyframe", "--animation", "talk");
        ws.Ok("remove-point", "--id", "mouth");
        WorkspaceProject p = ws.Load();
        Assert.Equal(["eye"], p.Points.Select(x => x.Id));
        // Every keyframe in every animation is checked, including the ones that captured "mouth"
        // before it was removed.
        Assert.All(p.Animations.SelectMany(a => a.Keyframes), k => Assert.Equal(["eye"], k.Points.Keys));
    }

    [Fact]
    public void AddKeyframeSnapshotsThePointsNormalised()
    {
        ws.Ok("new");
        ws.Ok("add-point", "--id", "eye", "--x", "384", "--y", "192");
        // The keyframe count comes back in the command's own result, not only through the saved
        // file.
        JsonElement data = ws.Ok("add-keyframe", "--animation", "happy", "--time-ms", "250", "--duration-ms", "1000", "--fps", "24", "--easing", "linear");
        Assert.Equal(1, data.GetProperty("keyframes").GetInt32());
        CharacterAnimation a = Assert.Single(ws.Load().Animations);
        // Duration, fps and easing are stored per animation; the easing is upper-cased like kinds
        // and roles.
        Assert.Equal(("happy", 1000, 24, "LINEAR"), (a.Id, a.DurationMs, a.Fps, a.Easing));
        // Pixels are divided by 768: x 384 becomes 0.5 and y 192 becomes 0.25.
        Assert.Equal(new PointValue(0.5, 0.25), Assert.Single(a.Keyframes).Points["eye"]);
    }

    [Fact]
    public void RemoveKeyframeDropsTheOneAtThatTime()
    {
        ws.Ready();
        ws.Ok("add-keyframe", "--animation", "idle", "--time-ms", "1000");
        ws.Ok("remove-keyframe", "--animation", "idle", "--time-ms", "0");
        // Ready left a keyframe at 0 ms; removing it leaves only the one at 1000 ms.
        Assert.Equal([1000], ws.Load().Animations[0].Keyframes.Select(k => k.TimeMs));
        Assert.Contains("Keyframe non trovato", ws.Fail("remove-keyframe", "--animation", "idle", "--time-ms", "0"));
    }

    [Fact]
    public void RemoveAnimationDropsIt()
    {
        ws.Ready();
        ws.Ok("remove-animation", "--id", "idle");
        Assert.Empty(ws.Load().Animations);
    }

    [Fact]
    public void ValidateExitsTwoWithTheErrorsOfAnIncompleteProject()
    {
        ws.Ok("new");
        // Run, not Ok, because validate reports an invalid project with exit code 2, and Ok would
        // expect 0.
        var (line, exitCode) = ws.Run("validate");
        Assert.Equal(2, exitCode);
        Assert.False(line.GetProperty("data").GetProperty("valid").GetBoolean());
        string[] errors = line.GetProperty("data").GetProperty("errors").EnumerateArray().Select(x => x.GetString()!).ToArray();
        // The messages come in a fixed order: layers, then points, then animations.
        Assert.Equal(["Importa almeno un livello PNG.", "Aggiungi almeno un punto di controllo.", "Salva almeno un'animazione."], errors);

        ws.Ready();
        // Ready then builds a complete project in the same file, and validate passes with exit
        // code 0.
        Assert.True(ws.Ok("validate").GetProperty("valid").GetBoolean());
    }

    [Fact]
    public void BuildWritesThePackAndListing()
    {
        ws.Ready();
        string output = Path.Combine(ws.Dir, "out");
        string zip = ws.Ok("build", "--output", output).GetProperty("output").GetString()!;
        // The pack is written under output/<pack id>/<version>/character-pack.zip.
        Assert.Equal(Path.Combine(output, ws.PackId, "1.0.0", "character-pack.zip"), zip);
        using ZipArchive archive = ZipFile.OpenRead(zip);
        // Separators are normalised so that the entry names match whichever slash the archive
        // uses.
        string[] entries = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToArray();
        Assert.Subset(entries.ToHashSet(), new HashSet<string> { "character-manifest.json", "pack-index.json", "face/rig.json", "face/animations.json", "assets/head.png" });
        // The scene and sound catalogs keep their camelCase keys.
        Assert.Equal(4, TestWorkspace.ZipJson(archive, "scene-catalog.json").GetProperty("longAbsence").GetProperty("minAbsenceHours").GetInt32());
        Assert.Equal(0.22, TestWorkspace.ZipJson(archive, "sound-catalog.json").GetProperty("normalAssistant").GetProperty("peakCap").GetDouble());
        // listing.json sits beside the zip, and its title is the "--name Demo" that Ready passed.
        string listing = File.ReadAllText(Path.Combine(Path.GetDirectoryName(zip)!, "listing.json"));
        Assert.Equal("Demo", JsonDocument.Parse(listing).RootElement.GetProperty("title").GetString());
    }

    [Fact]
    public void OpenGuiStartsTheEditorOnTheProject()
    {
        ws.Ok("new");
        string argsFile = Path.Combine(ws.Dir, "gui-args.txt");
        string exe = Path.Combine(ws.Dir, "editor.sh");
        // Stands in for the editor: the script records the arguments it was started with.
        File.WriteAllText(exe, TestWorkspace.Recorder(argsFile));
        // "755" is read in base 8, giving the Unix mode rwxr-xr-x so the script can run.
        File.SetUnixFileMode(exe, (UnixFileMode)Convert.ToInt32("755", 8));
        ws.Ok("open-gui", "--exe", exe);
        // WaitForArgs polls, because open-gui starts the editor and returns without waiting for it
        // to exit.
        Assert.Equal(["--project", ws.Project], TestWorkspace.WaitForArgs(argsFile));

        // Without --exe, and with no editor in the test output, the command fails with exactly
        // this error.
        Assert.Equal("GUI non trovata", ws.Fail("open-gui"));
    }
}
