/*
 * Validates a character workspace project, loads and saves it, and packages it as a zip pack. Load
 * and Save move layer source paths between full paths in memory and project-relative paths on
 * disk. BuildPack runs Validate first. It then copies the layer PNGs and writes the rig,
 * animation, viseme, catalog, provenance, licence, personality and voice files into a temporary
 * build folder. It hashes these into a manifest and a pack index, zips the folder into a versioned
 * output folder, and always deletes the build folder. Sample and Interpolate turn each animation's
 * keyframes into per-frame point positions.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace PrinoVex.Asset;

public static class CharacterProjectService
{
    /// <summary>
    /// Property names are written in lower snake_case, and reading ignores case. Dictionary keys
    /// are not renamed by this policy, so the manifest and pack-index keys appear exactly as
    /// written.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    // The scene and sound catalogs keep their camelCase keys as written.
    private static readonly JsonSerializerOptions CamelCaseJsonOptions = new(JsonOptions) { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Throws if the file holds a JSON null or a schema version other than 1. Relative layer paths
    /// are resolved against the project file's folder, so for a project in C:\p, "img\x.png"
    /// becomes C:\p\img\x.png.
    /// </summary>
    public static WorkspaceProject Load(string path)
    {
        var project = JsonSerializer.Deserialize<WorkspaceProject>(File.ReadAllText(path), JsonOptions)
                      ?? throw new InvalidDataException("Il file progetto non contiene dati validi.");
        if (project.SchemaVersion != 1) throw new InvalidDataException($"Versione progetto non supportata: {project.SchemaVersion}");
        var projectDir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        foreach (var layer in project.Layers ?? [])
        {
            if (!Path.IsPathRooted(layer.SourcePath)) layer.SourcePath = Path.GetFullPath(Path.Combine(projectDir, layer.SourcePath));
        }
        return project;
    }

    /// <summary>
    /// Layers inside the project folder are stored relative to it, and all others keep their full
    /// path. The output goes to a ".tmp" file first and then replaces the target, so a failed
    /// serialization leaves the existing file untouched.
    /// </summary>
    public static void Save(string path, WorkspaceProject project)
    {
        var projectDir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(projectDir);
        // The dictionary is keyed by the layer objects themselves, so the finally block can
        // restore each layer's in-memory path.
        var original = (project.Layers ?? []).ToDictionary(layer => layer, layer => layer.SourcePath);
        var tempPath = path + ".tmp";
        try
        {
            foreach (var layer in project.Layers ?? [])
            {
                var source = Path.GetFullPath(layer.SourcePath);
                // Appending the separator stops a sibling such as C:\proj2 from matching C:\proj.
                // The comparison ignores case.
                if (source.StartsWith(projectDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    layer.SourcePath = Path.GetRelativePath(projectDir, source);
            }
            File.WriteAllText(tempPath, JsonSerializer.Serialize(project, JsonOptions));
        }
        finally
        {
            foreach (var item in original) item.Key.SourcePath = item.Value;
        }
        // This only runs if the write succeeded, because an exception leaves through the finally
        // block and skips the move.
        File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first one, and an empty list means the
    /// project can be built. Pack IDs need two to nine parts, so "dobby-character" passes and
    /// "dobby" fails. Versions such as "1.0.0-beta.1" pass, but "01.2.3" fails because of its
    /// leading zero.
    /// </summary>
    public static List<string> Validate(WorkspaceProject project)
    {
        var errors = new List<string>();
        if (!Regex.IsMatch(project.PackId.Trim(), @"^[a-z0-9]+(?:[._-][a-z0-9]+){1,8}$"))
            errors.Add("ID pack non valido: usa almeno due parti, per esempio dobby-character.");
        if (!Regex.IsMatch(project.Version.Trim(), @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-[A-Za-z0-9.-]+)?$"))
            errors.Add("Versione non SemVer.");
        if (!Regex.IsMatch(project.CharacterId.Trim(), @"^[A-Za-z0-9_-]{1,80}$"))
            errors.Add("ID personaggio non valido.");
        if (string.IsNullOrWhiteSpace(project.Name)) errors.Add("Nome assistente mancante.");
        if (project.Layers is not { Count: > 0 }) errors.Add("Importa almeno un livello PNG.");
        if (project.Points is not { Count: > 0 }) errors.Add("Aggiungi almeno un punto di controllo.");
        if (project.Animations is not { Count: > 0 }) errors.Add("Salva almeno un'animazione.");
        foreach (var layer in project.Layers ?? [])
        {
            // Existence is checked first, so a missing file is reported only as missing.
            if (!File.Exists(layer.SourcePath)) errors.Add("Asset mancante: " + layer.SourcePath);
            else if (!string.Equals(Path.GetExtension(layer.SourcePath), ".png", StringComparison.OrdinalIgnoreCase))
                errors.Add("Asset non PNG: " + layer.SourcePath);
        }
        return errors;
    }

    public static string BuildPack(WorkspaceProject project, string? outputRoot = null)
    {
        var errors = Validate(project);
        if (errors.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, errors));
        var packId = project.PackId.Trim();
        var version = project.Version.Trim();
        var characterId = project.CharacterId.Trim();
        // The 32-digit GUID suffix gives each call its own folder, so concurrent builds do not
        // share files.
        var buildRoot = Path.Combine(Path.GetTempPath(), "jarvis-character-build", packId + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(buildRoot);
        Directory.CreateDirectory(Path.Combine(buildRoot, "assets"));
        Directory.CreateDirectory(Path.Combine(buildRoot, "face"));
        Directory.CreateDirectory(Path.Combine(buildRoot, "personality"));
        try
        {
            var copiedLayers = new List<(AssetLayer Layer, string Relative)>();
            // Layers are copied in ascending ZIndex order and named after their Id.
            foreach (var layer in project.Layers.OrderBy(x => x.ZIndex))
            {
                var relative = "assets/" + layer.Id + ".png";
                File.Copy(layer.SourcePath, Path.Combine(buildRoot, relative), true);
                copiedLayers.Add((layer, relative));
            }
            // Validate has already required at least one layer, so First cannot fail. The lowest-z
            // layer serves as the boot, expression and speech atlas.
            var boot = copiedLayers.First().Relative;

            // Point coordinates are divided by the 768 reference size, so X = 384 becomes 0.5. A
            // point binds to a layer when either id contains the other, ignoring case, as with
            // "eye_left" and "eye".
            WriteJson(Path.Combine(buildRoot, "face", "rig.json"), new
            {
                schema = "jarvis.character-rig", schema_version = 2,
                reference_space = new { width = 768, height = 768, unit = "normalized" },
                layers = copiedLayers.Select(x => new
                {
                    id = x.Layer.Id, kind = x.Layer.Kind, src = x.Relative, visible = x.Layer.Visible, z_index = x.Layer.ZIndex,
                    bind_points = project.Points.Where(p => p.Id.Contains(x.Layer.Id, StringComparison.OrdinalIgnoreCase) || x.Layer.Id.Contains(p.Id, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id).ToArray()
                }),
                points = project.Points.Select(p => new { id = p.Id, role = p.Role, x = p.X / 768d, y = p.Y / 768d }),
                physics = new { breathing = true, arms = project.Layers.Any(x => x.Kind is "BODY" or "ARM" or "HAND"), clothing = true }
            });
            // Samples are produced lazily by Sample and evaluated during serialization.
            WriteJson(Path.Combine(buildRoot, "face", "animations.json"), new
            {
                schema = "jarvis.character-animations", schema_version = 2,
                animations = project.Animations.Select(a => new
                {
                    id = a.Id, duration_ms = a.DurationMs, fps = a.Fps, easing = a.Easing,
                    keyframes = a.Keyframes.Select(k => new { time_ms = k.TimeMs, points = k.Points }),
                    samples = Sample(a)
                })
            });
            // A MOUTH layer turns on the audio-reactive visemes and, later in the manifest, a
            // non-zero idle amplitude.
            var hasVisemeLayer = project.Layers.Any(x => x.Kind == "MOUTH");
            WriteJson(Path.Combine(buildRoot, "face", "visemes.json"), new
            {
                schema = "jarvis.character-visemes", schema_version = 1,
                audio_reactive = hasVisemeLayer,
                shapes = hasVisemeLayer ? new[] { "neutral", "open", "wide", "round" } : [],
                timings_ms = new Dictionary<string, int>()
            });
            WriteJson(Path.Combine(buildRoot, "scene-catalog.json"), new { sceneLabel = 92, longAbsence = new { minAbsenceHours = 4, resultMs = 8000, character = true, personaVoice = true }, assetSets = new Dictionary<string, object>() }, CamelCaseJsonOptions);
            WriteJson(Path.Combine(buildRoot, "sound-catalog.json"), new { normalAssistant = new { peakCap = 0.22, maxDurationMs = 8000 }, analysis = new Dictionary<string, object>() }, CamelCaseJsonOptions);
            // The timestamp uses local time with its offset, in round-trip format.
            WriteJson(Path.Combine(buildRoot, "provenance.json"), new { provenance_id = characterId + "-face", creator_id = project.Creator.Trim(), created_at = DateTimeOffset.Now.ToString("O"), tool = "JARVIS Character Creator", user_owns_rights = true });
            File.WriteAllText(Path.Combine(buildRoot, "LICENSE.txt"), project.License.Trim());
            File.WriteAllText(Path.Combine(buildRoot, "personality", "personality.md"), "# " + project.Name.Trim() + "\n\nPersonalità modificabile dal profilo JARVIS.\n");
            WriteJson(Path.Combine(buildRoot, "personality", "speech-rules.json"), new { schema = "jarvis.speech-rules", rules = new[] { "italian-natural", "character-consistent" } });
            Directory.CreateDirectory(Path.Combine(buildRoot, "voice"));
            WriteJson(Path.Combine(buildRoot, "voice", "voice-identity.json"), new
            {
                voice_profile_id = characterId + "-core", locale = "it-IT", language = "italiano-standard",
                accents = new[] { "naturale" }, gender_presentation = "naturale", age_range = "naturale",
                emotion_ranges = new[] { "naturale" }, modes = new[] { "core" }
            });
            // Hashes are taken before the manifest and pack index exist, so neither file appears
            // in file_hashes. Keys use forward slashes on every OS.
            var hashes = Directory.EnumerateFiles(buildRoot, "*", SearchOption.AllDirectories).ToDictionary(p => Path.GetRelativePath(buildRoot, p).Replace('\\', '/'), Sha256);
            // Empty entries and surrounding spaces are dropped, so "Dobby, , Dob" gives ["Dobby",
            // "Dob"].
            var aliases = project.Aliases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Validate required at least one animation, so First has an element to return.
            var firstAnimation = project.Animations.First().Id;
            var manifestPath = Path.Combine(buildRoot, "character-manifest.json");
            var manifest = new Dictionary<string, object?>
            {
                ["schema"] = "jarvis.character-pack", ["schema_version"] = 1, ["pack_id"] = packId, ["pack_version"] = version,
                ["character_id"] = characterId, ["assistant_name"] = project.Name.Trim(), ["wake_aliases"] = aliases,
                ["boot_atlas"] = boot, ["expression_atlas"] = boot, ["speech_atlas"] = boot,
                ["scene_catalog"] = "scene-catalog.json", ["sound_catalog"] = "sound-catalog.json",
                ["persona_style_id"] = characterId + "-style", ["speech_rule_ids"] = new[] { "italian-natural", "character-consistent" },
                ["voice_identity_ref"] = "voice/voice-identity.json", ["relationship_namespace"] = "character." + characterId + ".relationship",
                ["memory_namespace"] = "character." + characterId + ".memory", ["immutable_original"] = false,
                ["capabilities"] = new[] { "VISUAL_STATES", "PERSONALITY_STYLE" }, ["provenance_ref"] = "provenance.json",
                ["license_ref"] = "LICENSE.txt", ["file_hashes"] = hashes,
                ["renderer"] = new { engine = "layered-rig-v2", rig_ref = "face/rig.json", animations_ref = "face/animations.json", visemes_ref = "face/visemes.json" },
                ["behavior_profile"] = new { blink_min_ms = 1050, idle_amplitude = hasVisemeLayer ? 0.9 : 0, speaking_autoclose_ms = 45000, sleep_timeouts_ms = new[] { 60000 }, speaking_animations = new[] { firstAnimation }, listening_animations = new[] { firstAnimation }, sleep_animations = new[] { "neutral" }, assets = project.Animations.Select(a => a.Id).ToArray(), before_after_calibrated_frames = 0 }
            };
            WriteJson(manifestPath, manifest);

            // The list is materialized before pack-index.json is written. It therefore includes
            // the manifest but not the index itself.
            var files = Directory.EnumerateFiles(buildRoot, "*", SearchOption.AllDirectories).Select(path => new Dictionary<string, object>
            {
                ["path"] = Path.GetRelativePath(buildRoot, path).Replace('\\', '/'), ["sha256"] = Sha256(path), ["sizeBytes"] = new FileInfo(path).Length
            }).ToArray();
            WriteJson(Path.Combine(buildRoot, "pack-index.json"), new Dictionary<string, object> { ["schemaVersion"] = 1, ["packId"] = packId, ["packVersion"] = version, ["files"] = files });

            // Without an explicit root, packs go under the user's Documents folder.
            var root = outputRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "JARVIS Character Creator");
            var folder = Path.Combine(root, packId, version);
            Directory.CreateDirectory(folder);
            var zip = Path.Combine(folder, "character-pack.zip");
            // The prior zip is kept as ".previous" before being replaced.
            if (File.Exists(zip)) File.Copy(zip, zip + ".previous", true);
            var tmpZip = zip + ".tmp";
            // CreateFromDirectory fails when the destination exists, so a leftover temp zip is
            // removed first.
            if (File.Exists(tmpZip)) File.Delete(tmpZip);
            // Passing false puts entries at the zip root instead of under the build folder's name.
            ZipFile.CreateFromDirectory(buildRoot, tmpZip, CompressionLevel.Optimal, false);
            File.Move(tmpZip, zip, true);
            File.WriteAllText(Path.Combine(folder, "listing.json"), JsonSerializer.Serialize(new { title = project.Name.Trim(), subtitle = project.Summary.Trim() }, JsonOptions));
            return zip;
        }
        finally
        {
            // Runs on success and on failure, so the temporary build folder is always removed.
            if (Directory.Exists(buildRoot)) Directory.Delete(buildRoot, true);
        }
    }

    /// <summary>
    /// Emits one sample every 1000/Fps ms, from 0 up to DurationMs. For example, 25 fps over 100 ms
    /// gives samples at 0, 40 and 80, so the end is sampled only when it falls on a step. With Fps
    /// 0 the step is infinite and only the sample at 0 is produced.
    /// </summary>
    private static IEnumerable<object> Sample(CharacterAnimation animation)
    {
        var step = 1000.0 / animation.Fps;
        for (double t = 0; t <= animation.DurationMs; t += step) yield return new { time_ms = (int)Math.Round(t), points = Interpolate(animation, t) };
    }

    /// <summary>
    /// Picks the last keyframe at or before the time and the first one at or after it, searching in
    /// list order. Times outside the keyframe range clamp to the first or last keyframe. With no
    /// keyframes at all, First throws.
    /// </summary>
    private static Dictionary<string, PointValue> Interpolate(CharacterAnimation animation, double time)
    {
        var before = animation.Keyframes.LastOrDefault(k => k.TimeMs <= time) ?? animation.Keyframes.First();
        var after = animation.Keyframes.FirstOrDefault(k => k.TimeMs >= time) ?? animation.Keyframes.Last();
        // An exact hit on a keyframe returns that keyframe's own dictionary.
        if (before.TimeMs == after.TimeMs) return before.Points;
        // For keyframes at 0 and 200 ms and a time of 50 ms, the amount is 0.25.
        var amount = (time - before.TimeMs) / (after.TimeMs - before.TimeMs);
        // EASE_IN_OUT is smoothstep, so 0.25 becomes 0.15625. SPRING_SOFT approaches 1 with a
        // damped oscillation. STEP holds the earlier keyframe's values, and any other easing value
        // is linear.
        amount = animation.Easing switch { "EASE_IN_OUT" => amount * amount * (3 - 2 * amount), "SPRING_SOFT" => 1 - Math.Exp(-5 * amount) * Math.Cos(7 * amount), "STEP" => 0, _ => amount };
        // Only point ids present in both keyframes appear in the result.
        return before.Points.Keys.Intersect(after.Points.Keys).ToDictionary(id => id, id => new PointValue(before.Points[id].X + (after.Points[id].X - before.Points[id].X) * amount, before.Points[id].Y + (after.Points[id].Y - before.Points[id].Y) * amount));
    }

    /// <summary>
    /// Creates the parent folder if needed, and uses JsonOptions unless other options are given.
    /// </summary>
    private static void WriteJson(string path, object value, JsonSerializerOptions? options = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, options ?? JsonOptions));
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the whole file, which is read fully into memory.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
}
