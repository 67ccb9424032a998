/*
 * Tests the rules that the command-line jobs depend on, along with their error messages. These
 * cover how layer paths are stored, what validation checks, how keyframes are ordered and
 * replaced, the 0–768 coordinate range, how a previous build is kept, easing in the built samples,
 * and how failures are reported. Some tests call CharacterProjectService directly on a loaded
 * project; the rest drive the tool through TestWorkspace.
 */
using System.IO.Compression;
using System.Text.Json;
using PrinoVex.Asset;

namespace CharacterCreator.Tests;

/// <summary>The rules the command-line jobs rest on, and their error paths.</summary>
public class ProjectRuleTests
{
    private readonly TestWorkspace ws = new();

    [Fact]
    public void SaveStoresLayersInsideTheProjectFolderRelativeAndLoadMakesThemAbsolute()
    {
        ws.Ok("new");
        string inside = ws.Png("head.png");
        // A second workspace gives a PNG that lies outside this project's folder.
        string outside = new TestWorkspace().Png("body.png");
        ws.Ok("import-layer", "--file", inside);
        ws.Ok("import-layer", "--file", outside);
        JsonElement stored = JsonDocument.Parse(File.ReadAllText(ws.Project)).RootElement.GetProperty("layers");
        // The file stores source_path relative to the project folder for a file inside it
        // ("head.png"), and unchanged for a file outside it.
        Assert.Equal(["head.png", outside], stored.EnumerateArray().Select(x => x.GetProperty("source_path").GetString()));
        // Load resolves relative paths against the project folder, so both come back absolute.
        Assert.Equal([inside, outside], ws.Load().Layers.Select(x => x.SourcePath));
    }

    [Fact]
    public void ValidateChecksPackIdSemVerAndMissingAssets()
    {
        WorkspaceProject p = ws.Ready().Load();
        // Validate returns a list of messages, and an empty list means the project is valid.
        Assert.Empty(CharacterProjectService.Validate(p));
        // These changes live only in memory; only the file deletion below touches the disk.
        p.PackId = "dobby";
        p.Version = "1.0";
        File.Delete(p.Layers[0].SourcePath);
        Assert.Equal(
            ["ID pack non valido: usa almeno due parti, per esempio dobby-character.", "Versione non SemVer.", "Asset mancante: " + p.Layers[0].SourcePath],
            CharacterProjectService.Validate(p));
        // A pre-release suffix still counts as SemVer.
        p.Version = "2.0.0-beta.1";
        Assert.DoesNotContain("Versione non SemVer.", CharacterProjectService.Validate(p));
        // Build reads the saved project, whose layer file is now gone, so it fails.
        ws.Fail("build");
    }

    [Fact]
    public void AKeyframeAtAnExistingTimeReplacesItAndKeyframesStaySorted()
    {
        ws.Ready();
        ws.Ok("add-keyframe", "--animation", "idle", "--time-ms", "1000");
        // Added after 1000 ms but expected before it, so keyframes are kept sorted by time.
        ws.Ok("add-keyframe", "--animation", "idle", "--time-ms", "500");
        ws.Ok("set-point", "--id", "eye", "--x", "768");
        // A second keyframe at 1000 ms replaces the first one instead of being added alongside it.
        ws.Ok("add-keyframe", "--animation", "idle", "--time-ms", "1000");
        List<AnimationKeyframe> frames = ws.Load().Animations[0].Keyframes;
        Assert.Equal([0, 500, 1000], frames.Select(k => k.TimeMs));
        // The replacement took the moved point: 768 / 768 = 1.0.
        Assert.Equal(1.0, frames[2].Points["eye"].X);
    }

    [Fact]
    public void CoordinatesOutsideZeroTo768AreRefused()
    {
        ws.Ok("new");
        ws.Fail("add-point", "--id", "eye", "--x", "769");
        // A negative number right after its flag is read as the value, and it is refused for being
        // out of range.
        ws.Fail("add-point", "--id", "eye", "--y", "-1");
        // Refused points leave the saved project unchanged.
        Assert.Empty(ws.Load().Points);
        // Both ends, 0 and 768, are inside the allowed range.
        ws.Ok("add-point", "--id", "eye", "--x", "0", "--y", "768");
    }

    [Fact]
    public void ASecondBuildKeepsTheFirstZipAsPrevious()
    {
        ws.Ready();
        string output = Path.Combine(ws.Dir, "out");
        string zip = ws.Ok("build", "--output", output).GetProperty("output").GetString()!;
        byte[] first = File.ReadAllBytes(zip);
        ws.Ok("build", "--output", output);
        // Before overwriting, the second build moves the first zip aside as <zip>.previous.
        Assert.Equal(first, File.ReadAllBytes(zip + ".previous"));
    }

    [Fact]
    public void TheEasingOfAnAnimationShowsInItsSamples()
    {
        ws.Ready();
        foreach (string easing in new[] { "linear", "ease_in_out" })
        {
            ws.Ok("set-point", "--id", "eye", "--x", "0");
            // Each easing gets its own animation, named after it, with the eye at x 0 at 0 ms and
            // at x 768 at 1000 ms.
            ws.Ok("add-keyframe", "--animation", easing, "--time-ms", "0", "--duration-ms", "1000", "--fps", "4", "--easing", easing);
            ws.Ok("set-point", "--id", "eye", "--x", "768");
            ws.Ok("add-keyframe", "--animation", easing, "--time-ms", "1000", "--duration-ms", "1000", "--fps", "4", "--easing", easing);
        }
        string zip = ws.Ok("build", "--output", Path.Combine(ws.Dir, "out")).GetProperty("output").GetString()!;
        using ZipArchive archive = ZipFile.OpenRead(zip);
        var eyeAtQuarter = TestWorkspace.ZipJson(archive, "face/animations.json").GetProperty("animations").EnumerateArray().ToDictionary(
            a => a.GetProperty("id").GetString()!,
            a => a.GetProperty("samples")[1].GetProperty("points").GetProperty("eye").GetProperty("x").GetDouble());
        // At 4 fps over 1000 ms, sample 1 falls at 250 ms, a quarter of the way; linear gives
        // 0.25.
        Assert.Equal(0.25, eyeAtQuarter["linear"], 6);
        // 0.15625 equals 3t²−2t³ at t = 0.25, behind the linear value as the motion eases in.
        Assert.Equal(0.15625, eyeAtQuarter["ease_in_out"], 6);
    }

    [Fact]
    public void FailedCommandsPrintOkFalseWithTheReason()
    {
        // FailRaw runs without --project, so "show" fails while parsing its arguments.
        Assert.Equal("Parametro obbligatorio: --project", TestWorkspace.FailRaw("show"));
        Assert.Equal("Comando sconosciuto: dance", TestWorkspace.FailRaw("dance"));
        ws.Ok("new");
        string text = Path.Combine(ws.Dir, "notes.txt");
        File.WriteAllText(text, "x");
        // A file that exists but is not a PNG is refused.
        Assert.Equal("Sono ammessi soltanto PNG.", ws.Fail("import-layer", "--file", text));
        // A PNG path that does not exist gets a separate error.
        Assert.Equal("Asset non trovato", ws.Fail("import-layer", "--file", Path.Combine(ws.Dir, "none.png")));
        Assert.Empty(ws.Load().Layers);
    }
}
