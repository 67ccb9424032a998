/*
 * A command-line tool that edits a character project, one action per run. The first argument picks
 * the action and the rest become case-insensitive --key value options. Most actions load the
 * project through the project service, change it, save it and print one camelCase JSON line. Any
 * exception is caught at the top, printed as a JSON line with ok false and the message, and gives
 * exit code 1, while validate uses 2 for a project with errors. Later actions build a zip pack,
 * copy it into a server folder and run a Python catalog script, or start a separate GUI
 * executable.
 */
using PrinoVex.Asset;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

internal class Program
{
    static void Main(string[] args)
    {
        // With no arguments the action defaults to help; lowercasing makes SHOW and show the same
        // command.
        string action = args.FirstOrDefault()?.ToLowerInvariant() ?? "help";
        // Options are read only after the action, so args[0] is never taken as an option key.
        Dictionary<string, string> options = ParseOptions(args.Skip(1).ToArray());
        // Unknown commands, missing options and service failures all land in the catch below and
        // produce the failure line instead of a stack trace.
        try
        {
            switch (action)
            {
                case "help":
                    Emit(true, "help", new
                    {
                        commands = new[]
                        {
                            "new", "show", "set-metadata", "import-layer", "set-layer", "remove-layer",
                            "add-point", "set-point", "remove-point", "add-keyframe", "remove-keyframe",
                            "remove-animation", "validate", "build", "publish", "open-gui"
                        },
                        notes = "Ogni comando restituisce una sola riga JSON. Usa coordinate punti 0..768. I progetti restano fuori dalla cartella del programma."
                    });
                    break;
                case "new":
                {
                    string file = Required(options, "project");
                    // Each missing option takes its default, and Save is called without any Load,
                    // so the file is written from these values alone.
                    var p = new WorkspaceProject
                    {
                        PackId = options.GetValueOrDefault("pack-id", "nuovo-personaggio"),
                        Version = options.GetValueOrDefault("version", "1.0.0"),
                        CharacterId = options.GetValueOrDefault("character-id", "nuovo_personaggio"),
                        Name = options.GetValueOrDefault("name", "Nuovo personaggio"),
                        Aliases = options.GetValueOrDefault("aliases", ""),
                        Summary = options.GetValueOrDefault("summary", ""),
                        Creator = options.GetValueOrDefault("creator", ""),
                        License = options.GetValueOrDefault("license", "Uso privato autorizzato")
                    };
                    CharacterProjectService.Save(file, p);
                    Emit(true, "new", new { project = Path.GetFullPath(file) });
                    break;
                }
                case "show":
                {
                    string file = Required(options, "project");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    // Layer and point counts fall back to 0 when a list is null; animations
                    // serializes as null when the project has none.
                    Emit(true, "show", new
                    {
                        project = Path.GetFullPath(file),
                        p.PackId,
                        p.Version,
                        p.CharacterId,
                        p.Name,
                        layers = p.Layers?.Count ?? 0,
                        points = p.Points?.Count ?? 0,
                        animations = p.Animations?.Select(a => new { a.Id, a.DurationMs, a.Fps, keyframes = a.Keyframes.Count }).ToArray()
                    });
                    break;
                }
                case "set-metadata":
                {
                    string file = Required(options, "project");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    // Only options actually passed are applied; a flag given without a value
                    // arrives from ParseOptions as the text "true" and is stored as that.
                    if (options.TryGetValue("pack-id", out string? packId)) p.PackId = packId;
                    if (options.TryGetValue("version", out string? version)) p.Version = version;
                    if (options.TryGetValue("character-id", out string? characterId)) p.CharacterId = characterId;
                    if (options.TryGetValue("name", out string? name)) p.Name = name;
                    if (options.TryGetValue("aliases", out string? aliases)) p.Aliases = aliases;
                    if (options.TryGetValue("summary", out string? summary)) p.Summary = summary;
                    if (options.TryGetValue("creator", out string? creator)) p.Creator = creator;
                    if (options.TryGetValue("license", out string? license)) p.License = license;
                    CharacterProjectService.Save(file, p);
                    Emit(true, "set-metadata", new { p.PackId, p.Version, p.CharacterId, p.Name });
                    break;
                }
                case "import-layer":
                {
                    string file = Required(options, "project");
                    // The source path is made absolute before the checks and stored that way in
                    // the layer, so the project does not depend on the working directory.
                    string src = Path.GetFullPath(Required(options, "file"));
                    if (!File.Exists(src)) throw new FileNotFoundException("Asset non trovato", src);
                    if (!string.Equals(Path.GetExtension(src), ".png", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Sono ammessi soltanto PNG.");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    p.Layers ??= new();
                    // The default id is a slug of the file name, e.g. "Hair Front.png" gives "Hair
                    // Front", then "hair front", then "hair_front".
                    string id = options.GetValueOrDefault("id", Slug(Path.GetFileNameWithoutExtension(src)));
                    // Ids are compared ordinally and case-sensitively, so "Hair" and "hair" count
                    // as different layers.
                    if (p.Layers.Any(x => x.Id == id)) throw new InvalidOperationException($"Livello duplicato: {id}");
                    // Without --z, or with a non-numeric one, the z-index is the current layer
                    // count: a project holding 3 layers gives the new one z 3.
                    p.Layers.Add(new AssetLayer(id, src, options.GetValueOrDefault("kind", "ACCESSORY").ToUpperInvariant(), true, ParseInt(options, "z", p.Layers.Count)));
                    CharacterProjectService.Save(file, p);
                    Emit(true, "import-layer", new { id, file = src });
                    break;
                }
                case "set-layer":
                {
                    string file = Required(options, "project");
                    string id = Required(options, "id");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    AssetLayer? layer = p.Layers?.FirstOrDefault(x => x.Id == id);
                    if (layer == null) throw new InvalidOperationException($"Livello non trovato: {id}");
                    if (options.TryGetValue("kind", out string? kind)) layer.Kind = kind.ToUpperInvariant();
                    // Unparseable z or visible values are ignored and the old value is kept,
                    // rather than raising an error.
                    if (options.TryGetValue("z", out string? z) && int.TryParse(z, out int zi)) layer.ZIndex = zi;
                    if (options.TryGetValue("visible", out string? visible) && bool.TryParse(visible, out bool vis)) layer.Visible = vis;
                    CharacterProjectService.Save(file, p);
                    Emit(true, "set-layer", new { layer.Id, layer.Kind, layer.ZIndex, layer.Visible });
                    break;
                }
                case "remove-layer":
                {
                    string file = Required(options, "project");
                    string id = Required(options, "id");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    if ((p.Layers?.RemoveAll(x => x.Id == id) ?? 0) == 0) throw new InvalidOperationException($"Livello non trovato: {id}");
                    CharacterProjectService.Save(file, p);
                    Emit(true, "remove-layer", new { id });
                    break;
                }
                // Both names run the same code: an unknown id is added and a known id is updated,
                // so add-point on an existing id moves that point instead of failing.
                case "set-point":
                case "add-point":
                {
                    string file = Required(options, "project");
                    string id = Required(options, "id");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    p.Points ??= new();
                    RigPoint? pt = p.Points.FirstOrDefault(x => x.Id == id);
                    // Missing or unparseable coordinates default to 384, the centre of the 0..768
                    // range; invariant culture means "." is the decimal separator whatever the
                    // system locale.
                    double x = ParseDouble(options, "x", 384), y = ParseDouble(options, "y", 384);
                    // The check runs after defaults are applied, so only explicit values can fail
                    // it; both bounds are inclusive.
                    if (x < 0 || x > 768 || y < 0 || y > 768) throw new ArgumentOutOfRangeException("x/y", "Le coordinate devono essere tra 0 e 768.");
                    // On update the old role is kept unless --role is given; in both branches the
                    // role is upper-cased.
                    if (pt == null) p.Points.Add(new RigPoint(id, options.GetValueOrDefault("role", "ANCHOR").ToUpperInvariant(), x, y));
                    else { pt.X = x; pt.Y = y; pt.Role = options.GetValueOrDefault("role", pt.Role).ToUpperInvariant(); }
                    CharacterProjectService.Save(file, p);
                    Emit(true, action, new { id, x, y });
                    break;
                }
                case "remove-point":
                {
                    string file = Required(options, "project");
                    string id = Required(options, "id");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    // The point's entry is also removed from every keyframe of every animation, so
                    // no keyframe keeps a value for an id that is gone.
                    if ((p.Points?.RemoveAll(x => x.Id == id) ?? 0) == 0) throw new InvalidOperationException($"Punto non trovato: {id}");
                    foreach (CharacterAnimation a in p.Animations ?? [])
                        foreach (AnimationKeyframe k in a.Keyframes)
                            k.Points.Remove(id);
                    CharacterProjectService.Save(file, p);
                    Emit(true, "remove-point", new { id });
                    break;
                }
                case "add-keyframe":
                {
                    string file = Required(options, "project");
                    string animationId = options.GetValueOrDefault("animation", "idle");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    p.Points ??= new();
                    // A keyframe is a snapshot of all current points, so there must be at least
                    // one to record.
                    if (p.Points.Count == 0) throw new InvalidOperationException("Aggiungi almeno un punto prima del keyframe.");
                    p.Animations ??= new();
                    // Duration, fps and easing always replace the animation's existing values,
                    // with 2000, 30 and EASE_IN_OUT used when an option is absent, because the
                    // animation is rebuilt below.
                    int duration = ParseInt(options, "duration-ms", 2000), fps = ParseInt(options, "fps", 30);
                    string easing = options.GetValueOrDefault("easing", "EASE_IN_OUT").ToUpperInvariant();
                    int time = ParseInt(options, "time-ms", 0);
                    CharacterAnimation? a = p.Animations.FirstOrDefault(x => x.Id == animationId);
                    // The rebuilt animation starts from deep copies of the old keyframes, or from
                    // an empty list when the animation does not exist yet.
                    List<AnimationKeyframe> frames = a?.Keyframes.Select(k => k.DeepCopy()).ToList() ?? new();
                    // A keyframe already at this time is replaced rather than duplicated.
                    frames.RemoveAll(k => k.TimeMs == time);
                    // Coordinates are normalised by 768: a point at x 384, y 192 is stored as 0.5,
                    // 0.25. ToDictionary throws if two points share an id.
                    frames.Add(new AnimationKeyframe(time, p.Points.ToDictionary(pt => pt.Id, pt => new PointValue(pt.X / 768d, pt.Y / 768d))));
                    // Keyframes are kept in ascending time order.
                    frames.Sort((x, y) => x.TimeMs.CompareTo(y.TimeMs));
                    // The old animation is removed and the new one appended, so an edited
                    // animation moves to the end of the list.
                    p.Animations.RemoveAll(x => x.Id == animationId);
                    p.Animations.Add(new CharacterAnimation(animationId, duration, fps, easing, frames));
                    CharacterProjectService.Save(file, p);
                    Emit(true, "add-keyframe", new { animationId, time, keyframes = frames.Count });
                    break;
                }
                case "remove-keyframe":
                {
                    string file = Required(options, "project");
                    string animationId = Required(options, "animation");
                    // Without --time-ms the time is -1, which matches nothing unless a keyframe
                    // was stored at -1, so the command reports the keyframe as not found.
                    int time = ParseInt(options, "time-ms", -1);
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    CharacterAnimation? a = p.Animations?.FirstOrDefault(x => x.Id == animationId);
                    if (a == null) throw new InvalidOperationException($"Animazione non trovata: {animationId}");
                    if (a.Keyframes.RemoveAll(x => x.TimeMs == time) == 0) throw new InvalidOperationException($"Keyframe non trovato: {time}");
                    CharacterProjectService.Save(file, p);
                    Emit(true, "remove-keyframe", new { animationId, time });
                    break;
                }
                case "remove-animation":
                {
                    string file = Required(options, "project");
                    string id = Required(options, "id");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    if ((p.Animations?.RemoveAll(x => x.Id == id) ?? 0) == 0) throw new InvalidOperationException($"Animazione non trovata: {id}");
                    CharacterProjectService.Save(file, p);
                    Emit(true, "remove-animation", new { id });
                    break;
                }
                case "validate":
                {
                    string file = Required(options, "project");
                    var p = CharacterProjectService.Load(file);
                    var errors = CharacterProjectService.Validate(p);
                    // An invalid project is still a normal answer: ok is false but data carries
                    // the full error list, and no error message is set.
                    Emit(errors.Count == 0, "validate", new { valid = errors.Count == 0, errors });
                    // Exit code 2 tells an invalid project apart from a failed command, which
                    // exits with 1.
                    Environment.ExitCode = errors.Count == 0 ? 0 : 2;
                    break;
                }
                case "build":
                {
                    string file = Required(options, "project");
                    // A missing --output is passed on as null and BuildPack chooses where the zip
                    // goes.
                    string? output = options.GetValueOrDefault("output");
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    string zip = CharacterProjectService.BuildPack(p, output);
                    Emit(true, "build", new { output = Path.GetFullPath(zip) });
                    break;
                }
                case "publish":
                {
                    string file = Required(options, "project");
                    string root = Path.GetFullPath(Required(options, "server-root"));
                    string script = Path.GetFullPath(Required(options, "catalog-script"));
                    WorkspaceProject p = CharacterProjectService.Load(file);
                    // The built zip's folder must also hold a listing.json, which is copied out
                    // next to it below.
                    string built = CharacterProjectService.BuildPack(p, null);
                    // Each pack gets a folder named after its pack id under the server root.
                    string destDir = Path.Combine(root, p.PackId);
                    Directory.CreateDirectory(destDir);
                    string dest = Path.Combine(destDir, "character-pack.zip");
                    // The current zip is kept as .previous, overwriting any older backup;
                    // listing.json is overwritten without a backup.
                    if (File.Exists(dest)) File.Copy(dest, dest + ".previous", true);
                    File.Copy(built, dest, true);
                    File.Copy(Path.Combine(Path.GetDirectoryName(built)!, "listing.json"), Path.Combine(destDir, "listing.json"), true);
                    // "python" is looked up on PATH and receives the script path as its only
                    // argument; both output streams are captured.
                    var info = new ProcessStartInfo("python") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                    info.ArgumentList.Add(script);
                    using Process process = Process.Start(info) ?? throw new InvalidOperationException("Python non avviato");
                    // Both pipes are read before waiting, so a script that fills one cannot block.
                    var errTask = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd(), err = errTask.Result;
                    process.WaitForExit();
                    // A non-zero exit reports the script's stderr as the error, but the files
                    // copied above stay in place.
                    if (process.ExitCode != 0) throw new InvalidOperationException(err);
                    // The script's trimmed stdout is returned as the catalog text.
                    Emit(true, "publish", new { packId = p.PackId, root, catalog = output.Trim() });
                    break;
                }
                case "open-gui":
                {
                    string file = Path.GetFullPath(Required(options, "project"));
                    // Without --exe the GUI is looked for next to this program's own binaries.
                    string exe = options.TryGetValue("exe", out string? val) ? Path.GetFullPath(val) : Path.Combine(AppContext.BaseDirectory, "TORRADOR Character Creator.exe");
                    if (!File.Exists(exe)) throw new FileNotFoundException("GUI non trovata", exe);
                    // The GUI is started through the shell and not waited for; the project path is
                    // quoted so spaces survive.
                    Process.Start(new ProcessStartInfo(exe, $"--project \"{file}\"") { UseShellExecute = true });
                    Emit(true, "open-gui", new { project = file, exe });
                    break;
                }
                default:
                    throw new ArgumentException("Comando sconosciuto: " + action);
            }
        }
        catch (Exception ex)
        {
            // The failure line carries the requested action name, even for an unknown command.
            Emit(false, action, null, ex.Message);
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Builds the option map from everything after the action. Tokens not starting with -- are
    /// skipped, a key followed by another --key or by the end gets "true", and a repeated key keeps
    /// its last value. Example: --name Ada --visible --z 3 gives name=Ada, visible=true, z=3. A
    /// value beginning with -- cannot be passed, but a single-dash value such as -1 can.
    /// </summary>
    internal static Dictionary<string, string> ParseOptions(string[] values)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < values.Length; i++)
        {
            if (!values[i].StartsWith("--", StringComparison.Ordinal)) continue;
            string key = values[i][2..];
            options[key] = i + 1 < values.Length && !values[i + 1].StartsWith("--", StringComparison.Ordinal) ? values[++i] : "true";
        }
        return options;
    }
    /// <summary>
    /// Every line has the same four fields; data and error are written as null when absent.
    /// </summary>
    internal static void Emit(bool ok, string action, object? data = null, string? error = null)
        => Console.WriteLine(JsonSerializer.Serialize(new { ok, action, data, error }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
    /// <summary>
    /// A whitespace-only value counts as missing, while a bare flag passes with the value "true".
    /// </summary>
    internal static string Required(Dictionary<string, string> options, string key)
        => options.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value : throw new ArgumentException("Parametro obbligatorio: --" + key);
    /// <summary>
    /// The fallback is used both when the key is missing and when its value is not an integer.
    /// </summary>
    internal static int ParseInt(Dictionary<string, string> options, string key, int fallback)
        => options.TryGetValue(key, out string? value) && int.TryParse(value, out int result) ? result : fallback;
    internal static double ParseDouble(Dictionary<string, string> options, string key, double fallback)
        => options.TryGetValue(key, out string? value) && double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out double result) ? result : fallback;
    /// <summary>
    /// Lowercases and trims the text, turns every run of characters outside a-z, 0-9, _ and - into
    /// one underscore, then strips underscores from both ends; non-ASCII letters are replaced too.
    /// </summary>
    internal static string Slug(string value) => Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-z0-9_-]+", "_").Trim('_');
}
