/*
 * Drives a WPF editor for a layered 2D character: PNG layers and named rig points are edited on
 * two 768×768 canvases, pose snapshots become draft keyframes, and keyframes become timed
 * animations. The in-memory lists of layers, points, draft keyframes and animations are the shared
 * state; each edit changes them and then calls a Refresh or Draw method so the lists and canvases
 * re-read them. Projects are saved, loaded, validated and built through CharacterProjectService
 * using deep-copied snapshots, and Publish copies a built ZIP into a release folder before running
 * a catalog script. A timer-driven preview plays a saved animation by overwriting point positions
 * and can put them back when stopped.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace PrinoVex.Asset;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every JSON write in this class. The snake_case policy only renames object
    /// properties; dictionary keys, such as those of the manifest and pack index, are written
    /// exactly as given, so sizeBytes and packId stay camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Drawn in ascending ZIndex order; each layer holds a path to a PNG on disk, not image data.
    /// </summary>
    private readonly List<AssetLayer> layers = [];
    /// <summary>
    /// Positions are canvas pixels from 0 to 768; keyframes and exports divide by 768, so X 384
    /// becomes 0.5.
    /// </summary>
    private readonly List<RigPoint> points = [];
    private readonly List<CharacterAnimation> animations = [];
    /// <summary>
    /// Pose snapshots not yet part of an animation, kept sorted by TimeMs with at most one per
    /// time.
    /// </summary>
    private readonly List<AnimationKeyframe> draftKeyframes = [];
    /// <summary>
    /// Maps each handle on PointCanvas to its point; cleared and refilled on every handle redraw.
    /// </summary>
    private readonly Dictionary<Ellipse, RigPoint> pointByHandle = new();
    /// <summary>
    /// 16 ms is the starting value; StartPreview resets the interval from the animation's FPS.
    /// </summary>
    private readonly DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    /// <summary>
    /// Four folders above the executable's folder; Publish writes release files and runs the
    /// catalog script relative to this root.
    /// </summary>
    private readonly string projectRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    private Ellipse? dragging;
    /// <summary>
    /// Normalized positions taken when a preview starts, used to put points back when it stops with
    /// restore.
    /// </summary>
    private Dictionary<string, PointValue>? previewOriginal;
    private CharacterAnimation? previewAnimation;
    private DateTime previewStarted;
    private string? currentProjectPath;
    /// <summary>
    /// Set by a successful update check and cleared when a check throws; InstallUpdate_Click
    /// refuses to run while it is null.
    /// </summary>
    private CharacterCreatorUpdate? pendingUpdate;

    public MainWindow()
    {
        InitializeComponent();
        previewTimer.Tick += PreviewTimer_Tick;
        RefreshAll();
        ApplyEditorMode();
    }

    private void EditorMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the window; the
        // constructor's own ApplyEditorMode call sets the initial texts.
        if (!IsLoaded) return;
        ApplyEditorMode();
    }

    private void ApplyEditorMode()
    {
        // Index 0 means guided mode, any other index pro mode. Only the banner and status texts
        // change here; no control is hidden or disabled.
        bool guided = EditorModeBox.SelectedIndex == 0;
        GuidedBanner.Text = guided
            ? "MODALITÀ GUIDATA · Segui le schede da 1 a 5. I controlli tecnici restano disponibili, con spiegazioni e valori sicuri."
            : "MODALITÀ PRO · Controllo diretto di livelli, rig, keyframe, FPS, interpolazione, validazione e pubblicazione.";
        StatusText.Text = guided ? "Modalità guidata attiva · parti da Identità" : "Modalità Pro attiva · tutti i parametri sono modificabili";
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Stays disabled unless this check returns an update.
        InstallUpdateButton.IsEnabled = false;
        StatusText.Text = "Controllo aggiornamenti…";
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            // A null result means no update is available.
            pendingUpdate = await CharacterCreatorUpdateService.CheckAsync().ConfigureAwait(true);
            if (pendingUpdate is null)
            {
                StatusText.Text = $"JARVIS Character Creator {CharacterCreatorUpdateService.CurrentVersion} è aggiornato";
                return;
            }
            InstallUpdateButton.IsEnabled = true;
            StatusText.Text = $"Aggiornamento {pendingUpdate.Version} disponibile · {pendingUpdate.Notes ?? "pronto per il download"}";
        }
        catch (Exception ex)
        {
            // Clearing the result keeps InstallUpdate_Click from acting on an update the failed
            // check did not confirm.
            pendingUpdate = null;
            StatusText.Text = $"Controllo aggiornamenti fallito: {ex.Message}";
        }
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (pendingUpdate is null)
        {
            StatusText.Text = "Premi prima CERCA AGGIORNAMENTI";
            return;
        }

        // Disabled during the download so a second click cannot start another install; re-enabled
        // only on failure.
        InstallUpdateButton.IsEnabled = false;
        BuildProgress.Value = 0;
        StatusText.Text = $"Download aggiornamento {pendingUpdate.Version}…";
        try
        {
            // Progress<int> is created on the UI thread, so each reported percentage is posted
            // back to it and can touch the progress bar directly.
            var progress = new Progress<int>(value =>
            {
                BuildProgress.Value = value;
                StatusText.Text = $"Aggiornamento {pendingUpdate.Version} · {value}%";
            });
            await CharacterCreatorUpdateService.StartUpdateAsync(pendingUpdate, progress).ConfigureAwait(true);
            StatusText.Text = "Aggiornamento verificato · riavvio in corso";
            // The app exits only once StartUpdateAsync returns without throwing; a failure leaves
            // it running so the user can retry.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            InstallUpdateButton.IsEnabled = true;
            BuildProgress.Value = 0;
            StatusText.Text = $"Aggiornamento fallito: {ex.Message}";
        }
    }

    /// <summary>
    /// Each button passes its aliases; StartPreview plays the first animation whose Id equals any
    /// of them, ignoring case. Only the speech button also starts the spoken sample.
    /// </summary>
    private void PreviewIdle_Click(object sender, RoutedEventArgs e) => StartPreview(["idle"], false);
    private void PreviewSpeech_Click(object sender, RoutedEventArgs e) => StartPreview(["speaking", "speech", "talk", "parlato"], true);
    private void PreviewHappy_Click(object sender, RoutedEventArgs e) => StartPreview(["happy", "joy", "felice"], false);
    private void PreviewSad_Click(object sender, RoutedEventArgs e) => StartPreview(["sad", "triste"], false);
    private void PreviewAngry_Click(object sender, RoutedEventArgs e) => StartPreview(["angry", "arrabbiato"], false);
    private void PreviewSurprised_Click(object sender, RoutedEventArgs e) => StartPreview(["surprised", "sorpreso"], false);
    private void StopPreview_Click(object sender, RoutedEventArgs e) => StopPreview(true);

    private void StartPreview(string[] aliases, bool speak)
    {
        // Any running preview is restored first, so the snapshot below is the user's real pose and
        // not a mid-animation frame.
        StopPreview(true);
        // Matching follows the animation list order, not alias order: with both talk and speech
        // saved, whichever comes first in the list plays.
        previewAnimation = animations.FirstOrDefault(a => aliases.Contains(a.Id, StringComparer.OrdinalIgnoreCase));
        if (previewAnimation is null)
        {
            StatusText.Text = $"Prova non disponibile · crea e salva l'animazione {aliases[0]}";
            return;
        }
        previewOriginal = points.ToDictionary(p => p.Id, p => new PointValue(p.X / 768.0, p.Y / 768.0));
        previewStarted = DateTime.UtcNow;
        // 30 FPS gives a 33.3 ms tick; any rate above 62 FPS is held at 16 ms.
        previewTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(16, 1000.0 / previewAnimation.Fps));
        previewTimer.Start();
        StatusText.Text = $"PROVA LIVE · {previewAnimation.Id} · {previewAnimation.Fps} FPS";
        if (speak) SpeakPreview();
    }

    private static void SpeakPreview()
    {
        // Runs on the thread pool because Speak with flag 0 waits until the sentence has been
        // spoken. A missing SAPI voice or any COM error ends the task silently.
        Task.Run(() =>
        {
            try
            {
                var type = Type.GetTypeFromProgID("SAPI.SpVoice");
                if (type is null) return;
                dynamic voice = Activator.CreateInstance(type)!;
                voice.Speak("Questa è la prova del parlato del personaggio. Controlla bocca, occhi, orecchie ed espressione.", 0);
            }
            catch { }
        });
    }

    private void PreviewTimer_Tick(object? sender, EventArgs e)
    {
        if (previewAnimation is null) return;
        // Elapsed time wraps at DurationMs so the preview loops: with a 1000 ms animation, 2600 ms
        // elapsed samples at 600 ms.
        double time = (DateTime.UtcNow - previewStarted).TotalMilliseconds % previewAnimation.DurationMs;
        var sampled = Interpolate(previewAnimation, time);
        foreach (var point in points)
        {
            // Points absent from either surrounding keyframe stay where they are.
            if (sampled.TryGetValue(point.Id, out var value))
            {
                point.X = value.X * 768;
                point.Y = value.Y * 768;
            }
        }
        // Both canvases are redrawn each tick, which also rebuilds pointByHandle from the moved
        // points.
        DrawCanvases();
    }

    private void StopPreview(bool restore)
    {
        previewTimer.Stop();
        // Without restore, used when the points are about to be replaced, positions are left as
        // they are. Points added or renamed during playback have no snapshot entry and keep their
        // current position.
        if (restore && previewOriginal is not null)
        {
            foreach (var point in points)
            {
                if (previewOriginal.TryGetValue(point.Id, out var original))
                {
                    point.X = original.X * 768;
                    point.Y = original.Y * 768;
                }
            }
        }
        previewAnimation = null;
        previewOriginal = null;
        DrawCanvases();
    }

    private void NewProject_Click(object sender, RoutedEventArgs e)
    {
        // Only the in-memory state is reset; the referenced PNG files stay on disk.
        if (MessageBox.Show("Azzerare il progetto corrente? Gli asset originali sul disco non saranno eliminati.", "Nuovo progetto", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        StopPreview(false);
        layers.Clear(); points.Clear(); animations.Clear(); draftKeyframes.Clear();
        // Forgetting the path makes the next save ask for a new file instead of overwriting the
        // previous project.
        currentProjectPath = null;
        // Only these four fields get defaults; the alias, summary, creator and license boxes keep
        // their text.
        PackIdBox.Text = "nuovo-personaggio"; VersionBox.Text = "1.0.0"; CharacterIdBox.Text = "nuovo_personaggio"; NameBox.Text = "Nuovo personaggio";
        RefreshAll();
        StatusText.Text = "Nuovo progetto vuoto";
    }

    private void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        // After the first save or a load, saving reuses that path without a dialog.
        string? path = currentProjectPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            // The suggested name passes the display name through SafeId: Nuovo personaggio gives
            // nuovo_personaggio.jarvis-character-project.json.
            var dialog = new SaveFileDialog { Title = "Salva progetto JARVIS Character Creator", Filter = "Progetto JARVIS Character Creator|*.jarvis-character-project.json|File JSON|*.json", FileName = $"{SafeId(NameBox.Text)}.jarvis-character-project.json" };
            if (dialog.ShowDialog() != true) return;
            path = dialog.FileName;
        }
        SaveProjectTo(path);
    }

    private void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Apri progetto JARVIS Character Creator", Filter = "Progetto JARVIS Character Creator|*.jarvis-character-project.json|File JSON|*.json" };
        if (dialog.ShowDialog() != true) return;
        OpenProjectPath(dialog.FileName);
    }

    private void SaveProjectTo(string path)
    {
        // CaptureProject deep-copies the lists, so the saved data shares no objects with what the
        // editor keeps changing.
        CharacterProjectService.Save(path, CaptureProject());
        // The path is remembered only after Save returns, so a throwing write keeps the previous
        // target.
        currentProjectPath = path;
        StatusText.Text = "Progetto salvato · " + Path.GetFileName(path);
    }

    private void LoadProjectFrom(string path)
    {
        var project = CharacterProjectService.Load(path);
        // Stopped only once the file has loaded: a failed load leaves the preview running on the current project.
        StopPreview(false);
        // Text fields are assigned as read; missing list sections below load as empty lists.
        PackIdBox.Text = project.PackId;
        VersionBox.Text = project.Version;
        CharacterIdBox.Text = project.CharacterId;
        NameBox.Text = project.Name;
        AliasesBox.Text = project.Aliases;
        SummaryBox.Text = project.Summary;
        CreatorBox.Text = project.Creator;
        LicenseBox.Text = project.License;
        layers.Clear();
        // Loaded objects become the live state directly, so later edits change them in place.
        layers.AddRange(project.Layers ?? []);
        points.Clear();
        points.AddRange(project.Points ?? []);
        animations.Clear();
        animations.AddRange(project.Animations ?? []);
        draftKeyframes.Clear();
        draftKeyframes.AddRange(project.DraftKeyframes ?? []);
        currentProjectPath = path;
        // Rebinds every list and redraws both canvases from the loaded state.
        RefreshAll();
        StatusText.Text = "Progetto riaperto · " + Path.GetFileName(path);
    }

    public void OpenProjectPath(string path)
    {
        try
        {
            // Relative paths are resolved against the current directory, so the remembered project
            // path is stored in full form.
            LoadProjectFrom(Path.GetFullPath(path));
        }
        catch (Exception ex)
        {
            // Any load error only reaches the status bar; if Load throws, the previous project
            // stays in the editor.
            StatusText.Text = "Apertura progetto fallita: " + ex.Message;
        }
    }

    /// <summary>
    /// SchemaVersion is fixed at 1. The id, version and name fields are trimmed while aliases,
    /// summary, creator and license are kept verbatim. Each list is copied with DeepCopy so preview
    /// playback and handle drags cannot alter a snapshot after it is taken.
    /// </summary>
    private WorkspaceProject CaptureProject() => new()
    {
        SchemaVersion = 1,
        PackId = PackIdBox.Text.Trim(),
        Version = VersionBox.Text.Trim(),
        CharacterId = CharacterIdBox.Text.Trim(),
        Name = NameBox.Text.Trim(),
        Aliases = AliasesBox.Text,
        Summary = SummaryBox.Text,
        Creator = CreatorBox.Text,
        License = LicenseBox.Text,
        Layers = layers.Select(x => x.DeepCopy()).ToList(),
        Points = points.Select(x => x.DeepCopy()).ToList(),
        Animations = animations.Select(x => x.DeepCopy()).ToList(),
        DraftKeyframes = draftKeyframes.Select(x => x.DeepCopy()).ToList(),
    };

    private void ImportLayer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Immagini PNG|*.png", Multiselect = true };
        if (dialog.ShowDialog() != true) return;
        foreach (var path in dialog.FileNames)
        {
            // A file already imported is skipped, comparing full paths case-insensitively.
            if (layers.Any(x => string.Equals(x.SourcePath, path, StringComparison.OrdinalIgnoreCase))) continue;
            // New layers start visible, as ACCESSORY, with ZIndex equal to the current count so
            // each import stacks above the existing ones; the id is the SafeId of the file name.
            layers.Add(new AssetLayer(SafeId(Path.GetFileNameWithoutExtension(path)), path, "ACCESSORY", true, layers.Count));
        }
        RefreshLayers(); DrawCanvases();
    }

    private void ApplyLayer_Click(object sender, RoutedEventArgs e)
    {
        if (LayerList.SelectedItem is not AssetLayer layer) return;
        // Only kind and visibility are editable here; id, path and ZIndex keep their values.
        layer.Kind = ComboText(LayerKindBox);
        layer.Visible = LayerVisibleCheck.IsChecked == true;
        RefreshLayers(); DrawCanvases();
    }

    private void RemoveLayer_Click(object sender, RoutedEventArgs e)
    {
        // Remaining layers keep their ZIndex values, so removal can leave gaps; ordering by ZIndex
        // still works.
        if (LayerList.SelectedItem is AssetLayer layer) layers.Remove(layer);
        RefreshLayers(); DrawCanvases();
    }

    private void LayerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LayerList.SelectedItem is not AssetLayer layer) return;
        // If the layer's kind matches no combo item, the combo keeps its previous selection.
        SelectCombo(LayerKindBox, layer.Kind);
        LayerVisibleCheck.IsChecked = layer.Visible;
    }

    private void RigCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on the bare canvas add a point; clicks landing on a layer image or a marker
        // have another OriginalSource and are ignored.
        if (e.OriginalSource != RigCanvas) return;
        var p = e.GetPosition(RigCanvas);
        AddPointAt(p.X, p.Y);
    }

    /// <summary>
    /// 384 is the centre of the 768-pixel canvas.
    /// </summary>
    private void AddPoint_Click(object sender, RoutedEventArgs e) => AddPointAt(384, 384);

    private void AddPointAt(double x, double y)
    {
        // The name box doubles as the base id; a name that reduces to nothing under SafeId falls
        // back to point.
        var baseId = SafeId(PointNameBox.Text);
        if (string.IsNullOrWhiteSpace(baseId)) baseId = "point";
        var id = baseId;
        int i = 2;
        while (points.Any(p => p.Id == id)) id = $"{baseId}_{i++}";
        points.Add(new RigPoint(id, ComboText(PointRoleBox), x, y));
        RefreshPoints(); DrawCanvases();
    }

    private void ApplyPoint_Click(object sender, RoutedEventArgs e)
    {
        if (PointList.SelectedItem is not RigPoint p) return;
        var id = SafeId(PointNameBox.Text);
        // The duplicate check skips the selected point itself, so re-applying the same name with
        // only a new role succeeds.
        if (string.IsNullOrWhiteSpace(id) || points.Any(other => !ReferenceEquals(other, p) && other.Id == id)) { StatusText.Text = "Nome punto non valido o duplicato"; return; }
        p.Id = id; p.Role = ComboText(PointRoleBox);
        RefreshPoints(); DrawCanvases();
    }

    private void RemovePoint_Click(object sender, RoutedEventArgs e)
    {
        if (PointList.SelectedItem is RigPoint p) points.Remove(p);
        RefreshPoints(); DrawCanvases();
    }

    private void PointList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PointList.SelectedItem is not RigPoint p) return;
        PointNameBox.Text = p.Id;
        SelectCombo(PointRoleBox, p.Role);
    }

    private void CaptureKeyframe_Click(object sender, RoutedEventArgs e)
    {
        // Time is whole milliseconds, zero or more; negative or non-numeric input is rejected.
        if (!int.TryParse(KeyframeTimeBox.Text, out int time) || time < 0) { StatusText.Text = "Tempo keyframe non valido"; return; }
        // Capturing again at an existing time replaces that keyframe instead of adding a second
        // one.
        draftKeyframes.RemoveAll(k => k.TimeMs == time);
        // Every current point is stored normalized: a point at (192, 576) is stored as (0.25,
        // 0.75).
        draftKeyframes.Add(new AnimationKeyframe(time, points.ToDictionary(p => p.Id, p => new PointValue(p.X / 768.0, p.Y / 768.0))));
        // Interpolate picks keyframes by position in this list, so it must stay sorted by
        // ascending time.
        draftKeyframes.Sort((a,b) => a.TimeMs.CompareTo(b.TimeMs));
        RefreshKeyframes();
    }

    private void RemoveKeyframe_Click(object sender, RoutedEventArgs e)
    {
        if (KeyframeList.SelectedItem is AnimationKeyframe k) draftKeyframes.Remove(k);
        RefreshKeyframes();
    }

    private void SaveAnimation_Click(object sender, RoutedEventArgs e)
    {
        var id = SafeId(AnimationNameBox.Text);
        // Requires a name that survives SafeId, a duration of at least 100 ms and at least one
        // draft keyframe. Keyframe times past the duration are not checked here.
        if (string.IsNullOrWhiteSpace(id) || !int.TryParse(AnimationDurationBox.Text, out int duration) || duration < 100 || draftKeyframes.Count < 1) { StatusText.Text = "Animazione: nome, durata e almeno un keyframe sono obbligatori"; return; }
        // The FPS combo's text is parsed as an integer.
        int fps = int.Parse(ComboText(AnimationFpsBox));
        // Draft keyframes are deep-copied, so later captures or removals in the draft leave the
        // saved animation unchanged.
        var animation = new CharacterAnimation(id, duration, fps, ComboText(EasingBox), draftKeyframes.Select(k => k.DeepCopy()).ToList());
        // Saving under an existing Id replaces that animation and moves it to the end of the list.
        animations.RemoveAll(a => a.Id == id); animations.Add(animation); RefreshAnimations(); AnimationList.SelectedItem = animation;
        StatusText.Text = $"Animazione {id} salvata · prova IDLE disponibile · validazione aggiornata";
    }

    private void Validate_Click(object sender, RoutedEventArgs e) => ShowValidation(ValidateProject());

    private void BuildPack_Click(object sender, RoutedEventArgs e) => BuildAndMaybePublish(false);
    private void PublishPack_Click(object sender, RoutedEventArgs e) => BuildAndMaybePublish(true);

    private void BuildAndMaybePublish(bool publish)
    {
        // Validation runs first and blocks both build and publish when it reports any error.
        var errors = ValidateProject();
        ShowValidation(errors);
        if (errors.Count > 0) return;
        try
        {
            // Progress values are fixed milestones, not measured progress.
            BuildProgress.Value = 5;
            // Built from a fresh deep-copied snapshot; the result is the ZIP path shown in the
            // output box.
            var zip = CharacterProjectService.BuildPack(CaptureProject(), null);
            BuildProgress.Value = 82;
            OutputPathBox.Text = zip;
            // Publishing runs only after a successful build; an exception from either step reaches
            // the catch, which puts the full exception text in the validation panel.
            if (publish) Publish(zip);
            BuildProgress.Value = 100;
            StatusText.Text = publish ? "Pack creato e pubblicato nel catalogo server" : "Pack ZIP creato e verificato";
        }
        catch (Exception ex)
        { BuildProgress.Value = 0; StatusText.Text = "Errore: " + ex.Message; ValidationText.Text = ex.ToString(); }
    }

    private List<string> ValidateProject() => CharacterProjectService.Validate(CaptureProject());

    /// <summary>
    /// Writes a pack straight from the window's fields into a temporary folder, then zips it under
    /// the user's Documents folder. Needs at least one layer and one animation, since First throws
    /// on an empty list.
    /// </summary>
    private string BuildPack()
    {
        var packId = PackIdBox.Text.Trim();
        var version = VersionBox.Text.Trim();
        var characterId = CharacterIdBox.Text.Trim();
        // A GUID suffix gives each build its own temporary folder, so repeated builds of one pack
        // do not collide.
        var buildRoot = Path.Combine(Path.GetTempPath(), "jarvis-character-build", packId + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(buildRoot); Directory.CreateDirectory(Path.Combine(buildRoot, "assets")); Directory.CreateDirectory(Path.Combine(buildRoot, "face")); Directory.CreateDirectory(Path.Combine(buildRoot, "personality"));
        var packLayers = new List<(AssetLayer Layer, string Relative)>();
        // Layers are copied in ascending ZIndex order, so the first entry, used below as boot
        // atlas, is the lowest layer. Two layers with the same id write to the same PNG path.
        foreach (var layer in layers.OrderBy(x => x.ZIndex))
        {
            var rel = "assets/" + layer.Id + ".png";
            File.Copy(layer.SourcePath, Path.Combine(buildRoot, rel), true);
            packLayers.Add((layer, rel));
        }
        var boot = packLayers.First().Relative;
        // Coordinates are exported normalized. mesh_targets links a layer to each point whose id
        // contains the layer id or is contained in it, ignoring case: layer eye matches points eye
        // and eye_left.
        WriteJson(Path.Combine(buildRoot, "face", "rig.json"), new
        {
            schema = "jarvis.character-rig", schema_version = 2,
            canvas = new { width = 768, height = 768, coordinates = "normalized" },
            layers = packLayers.Select(x => new { id = x.Layer.Id, kind = x.Layer.Kind, source = x.Relative, visible = x.Layer.Visible, z_index = x.Layer.ZIndex, mesh_targets = points.Where(p => p.Id.Contains(x.Layer.Id, StringComparison.OrdinalIgnoreCase) || x.Layer.Id.Contains(p.Id, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id).ToArray() }),
            points = points.Select(p => new { id = p.Id, role = p.Role, x = p.X / 768.0, y = p.Y / 768.0 }),
            capabilities = new { rigid_limbs_allowed = true, mesh_refinement_recommended = layers.Any(x => x.Kind is "BODY" or "ARM" or "HAND"), deterministic_fallback = true }
        });
        // Each animation carries both its keyframes and per-frame samples from Sample at its own
        // FPS.
        WriteJson(Path.Combine(buildRoot, "face", "animations.json"), new { schema = "jarvis.character-animations", schema_version = 2, animations = animations.Select(a => new { id = a.Id, duration_ms = a.DurationMs, fps = a.Fps, easing = a.Easing, keyframes = a.Keyframes.Select(k => new { time_ms = k.TimeMs, points = k.Points }), samples = Sample(a) }) });
        WriteJson(Path.Combine(buildRoot, "face", "visemes.json"), new { schema = "jarvis.character-visemes", schema_version = 1, mouth_points = new[] { "neutral", "open", "wide", "round" }, mapping = new { silence = 0, e = 1, i = 2, a = 3 } });
        WriteJson(Path.Combine(buildRoot, "scene-catalog.json"), new { schema_version = 92, custom_scenes = new { version = 4, max_scenes = 8000, planner_can_select = true, renderer_must_validate = true }, contextual_scenes = new Dictionary<string, object>() });
        WriteJson(Path.Combine(buildRoot, "sound-catalog.json"), new { contract = new { max_volume = 0.22, max_sounds = 8000 }, custom_sounds = new Dictionary<string, object>() });
        var provenance = Path.Combine(buildRoot, "provenance.json"); WriteJson(provenance, new { character_id = characterId + "-face", creator = CreatorBox.Text.Trim(), created_at = DateTimeOffset.Now.ToString("O"), tool = "JARVIS Character Creator", original = true });
        File.WriteAllText(Path.Combine(buildRoot, "LICENSE.txt"), LicenseBox.Text.Trim());
        File.WriteAllText(Path.Combine(buildRoot, "personality", "personality.md"), "# " + NameBox.Text.Trim() + "\n\nPersonalità modificabile dal profilo JARVIS.\n");
        WriteJson(Path.Combine(buildRoot, "personality", "speech-rules.json"), new { schema = "jarvis.speech-rules", rules = new[] { "italian-natural", "character-consistent" } });
        // Hashes are taken before the voice file, manifest and pack index exist; the voice hash is
        // added separately below, while the manifest and index never appear in file_hashes.
        var fileHashes = Directory.EnumerateFiles(buildRoot, "*", SearchOption.AllDirectories).ToDictionary(p => Path.GetRelativePath(buildRoot, p).Replace('\\', '/'), Sha256);
        // Aliases are comma-separated with blanks trimmed and empty entries dropped: "Nova, , nova
        // ai" yields two aliases.
        var aliases = AliasesBox.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // The first animation in list order is used as both speech start and speech end.
        var firstAnimationId = animations.First().Id;
        var manifest = new Dictionary<string, object?>
        {
            ["schema"] = "jarvis.character-pack", ["schema_version"] = 1, ["pack_id"] = packId, ["pack_version"] = version,
            ["character_id"] = characterId, ["assistant_name"] = NameBox.Text.Trim(), ["wake_aliases"] = aliases,
            ["boot_atlas"] = boot, ["expression_atlas"] = boot, ["speech_atlas"] = boot, ["scene_catalog"] = "scene-catalog.json", ["sound_catalog"] = "sound-catalog.json",
            ["persona_style_id"] = characterId + "-style", ["speech_rule_ids"] = new[] { "italian-natural", "character-consistent" }, ["voice_identity_ref"] = "voice/voice-identity.json",
            ["relationship_namespace"] = "character." + characterId + ".relationship", ["memory_namespace"] = "character." + characterId + ".memory",
            ["immutable_original"] = false, ["capabilities"] = new[] { "VISUAL_STATES", "CONTEXTUAL_SCENES", "CATALOGUED_SFX", "VOICE_IDENTITY", "PERSONALITY_STYLE" },
            ["provenance_ref"] = "provenance.json", ["license_ref"] = "LICENSE.txt", ["file_hashes"] = fileHashes,
            ["renderer"] = new { type = "layered-rig-v2", rig_ref = "face/rig.json", animations_ref = "face/animations.json", visemes_ref = "face/visemes.json" },
            ["behavior_profile"] = new { blink_ms = 1050, blink_density = 0.9, idle_cooldown_ms = 45000, sleep_silence_ms = new[] { 60000 }, speech_starts = new[] { firstAnimationId }, speech_ends = new[] { firstAnimationId }, expression_fallback = new[] { "neutral" }, allowed_expressions = animations.Select(a => a.Id).ToArray(), fade_before_jump_ms = 0 }
        };
        Directory.CreateDirectory(Path.Combine(buildRoot, "voice"));
        WriteJson(Path.Combine(buildRoot, "voice", "voice-identity.json"), new { identity_id = characterId + "-core", language = "it-IT", region_target = "italiano-standard", timbre_tags = new[] { "naturale" }, timbre = "naturale", pace = "naturale", energy = "naturale", visibility_scope = new[] { "core" } });
        // Added to the same dictionary the manifest already holds, so the manifest written next
        // includes it.
        fileHashes["voice/voice-identity.json"] = Sha256(Path.Combine(buildRoot, "voice", "voice-identity.json"));
        WriteJson(Path.Combine(buildRoot, "character-manifest.json"), manifest);
        // Enumerated after the manifest is written, so the index lists every file except itself,
        // each with path, hash and size.
        var payload = Directory.EnumerateFiles(buildRoot, "*", SearchOption.AllDirectories).Select(path => new Dictionary<string, object> { ["path"] = Path.GetRelativePath(buildRoot, path).Replace('\\', '/'), ["sha256"] = Sha256(path), ["sizeBytes"] = new FileInfo(path).Length }).ToArray();
        WriteJson(Path.Combine(buildRoot, "pack-index.json"), new Dictionary<string, object> { ["schemaVersion"] = 1, ["packId"] = packId, ["packVersion"] = version, ["files"] = payload });
        // One folder per pack id and version under the user's Documents folder.
        var output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "JARVIS Character Creator", packId, version);
        Directory.CreateDirectory(output); 
        var zip = Path.Combine(output, "character-pack.zip");
        // An existing ZIP for the same pack and version is deleted first, because
        // ZipFile.CreateFromDirectory will not overwrite a file.
        if (File.Exists(zip)) File.Delete(zip);
        // false leaves out the build folder's own name, so entries sit at the archive root.
        ZipFile.CreateFromDirectory(buildRoot, zip, CompressionLevel.Optimal, false);
        File.WriteAllText(Path.Combine(output, "listing.json"), JsonSerializer.Serialize(new { require = NameBox.Text.Trim(), summary = SummaryBox.Text.Trim() }, JsonOptions));
        // The temporary folder is deleted only after the ZIP and listing are written.
        Directory.Delete(buildRoot, true);
        return zip;
    }

    /// <summary>
    /// Expects listing.json in the same folder as the ZIP; both are copied into the release folder
    /// under projectRoot, then a Python script regenerates the catalog.
    /// </summary>
    private void Publish(string zip)
    {
        var packId = PackIdBox.Text.Trim();
        var historyRoot = Path.Combine(projectRoot, "release", "update-server", "jarvis", "character-packs", packId);
        Directory.CreateDirectory(historyRoot);
        // Each publish keeps one earlier copy with a .previous suffix, overwriting the older
        // backup.
        BackupIfPresent(Path.Combine(historyRoot, "character-pack.zip"));
        BackupIfPresent(Path.Combine(historyRoot, "listing.json"));
        File.Copy(zip, Path.Combine(historyRoot, "character-pack.zip"), true);
        var sourceListing = Path.Combine(Path.GetDirectoryName(zip)!, "listing.json");
        File.Copy(sourceListing, Path.Combine(historyRoot, "listing.json"), true);

        var script = Path.Combine(projectRoot, "tools", "build_character_catalog.py");
        // python is resolved from PATH and runs with projectRoot as its working directory; a null
        // process becomes an exception.
        using var process = Process.Start(new ProcessStartInfo("python", $"\"{script}\"") { WorkingDirectory = projectRoot, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true }) ?? throw new InvalidOperationException("Python non avviato");
        // Stderr is drained asynchronously while stdout is read synchronously, so neither pipe can
        // fill and stall the script.
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        var error = errorTask.Result;
        process.WaitForExit();
        // A non-zero exit becomes an exception carrying the script's stderr, which
        // BuildAndMaybePublish reports.
        if (process.ExitCode != 0) throw new InvalidOperationException("Catalogo non pubblicato: " + error);
        ValidationText.Text = output.Trim();
    }

    private static IEnumerable<object> Sample(CharacterAnimation animation)
    {
        // One sample per frame from 0 up to DurationMs inclusive: 10 FPS over 1000 ms gives step
        // 100 and 11 samples at 0, 100 … 1000. Times are rounded to whole milliseconds.
        double step = 1000.0 / animation.Fps;
        for (double t = 0; t <= animation.DurationMs; t += step)
            yield return new { time_ms = (int)Math.Round(t), points = Interpolate(animation, t) };
    }

    private static Dictionary<string, PointValue> Interpolate(CharacterAnimation animation, double time)
    {
        // Takes the last keyframe at or before time and the first at or after it, relying on
        // ascending TimeMs. Before the first or after the last keyframe both resolve to the same
        // frame, so that pose is held. An empty keyframe list throws.
        var before = animation.Keyframes.LastOrDefault(k => k.TimeMs <= time) ?? animation.Keyframes.First();
        var after = animation.Keyframes.FirstOrDefault(k => k.TimeMs >= time) ?? animation.Keyframes.Last();
        // Returns that keyframe's own dictionary, not a copy.
        if (before.TimeMs == after.TimeMs) return before.Points;
        // raw is the 0–1 position between the two frames: frames at 0 and 1000 with time 250 give
        // 0.25.
        double raw = (time - before.TimeMs) / (after.TimeMs - before.TimeMs);
        // EASE_IN_OUT is smoothstep, so raw 0.25 gives 0.15625. SPRING_SOFT is a damped
        // oscillation that reaches about 0.995 at raw 1. STEP holds the earlier pose until the
        // next keyframe. Any other easing name is linear.
        double amount = animation.Easing switch { "EASE_IN_OUT" => raw * raw * (3 - 2 * raw), "SPRING_SOFT" => 1 - Math.Exp(-5 * raw) * Math.Cos(7 * raw), "STEP" => 0.0, _ => raw };
        // Only ids present in both frames are blended: X going from 0.2 to 0.6 with amount 0.15625
        // gives 0.2625.
        return before.Points.Keys.Intersect(after.Points.Keys).ToDictionary(id => id, id => new PointValue(before.Points[id].X + (after.Points[id].X - before.Points[id].X) * amount, before.Points[id].Y + (after.Points[id].Y - before.Points[id].Y) * amount));
    }

    /// <summary>
    /// RigCanvas gets cyan markers only; PointCanvas gets orange draggable handles.
    /// </summary>
    private void DrawCanvases() { DrawCanvas(RigCanvas, false); DrawCanvas(PointCanvas, true); }

    private void DrawCanvas(Canvas canvas, bool handles)
    {
        // Both canvases are rebuilt from scratch; pointByHandle is cleared only for the handle
        // canvas, the only one that registers handles.
        canvas.Children.Clear();
        if (handles) pointByHandle.Clear();
        foreach (var layer in layers.Where(x => x.Visible).OrderBy(x => x.ZIndex))
        {
            // Layers whose image cannot be loaded are skipped without a message; each image fills
            // the 768×768 area with uniform stretch.
            try { canvas.Children.Add(new System.Windows.Controls.Image { Source = new BitmapImage(new Uri(layer.SourcePath)), Width = 768, Height = 768, Stretch = Stretch.Uniform }); } catch { }
        }
        foreach (var p in points)
        {
            var h = new Ellipse { Width = 18, Height = 18, Fill = handles ? Brushes.Orange : Brushes.Cyan, Stroke = Brushes.White, StrokeThickness = 2, ToolTip = p.Id + " · " + p.Role };
            // Markers are 18 px wide, so a 9 px offset centres each on its point.
            Canvas.SetLeft(h, p.X - 9); Canvas.SetTop(h, p.Y - 9);
            canvas.Children.Add(h);
            if (handles) { pointByHandle[h] = p; h.MouseLeftButtonDown += HandleDown; h.MouseMove += HandleMove; h.MouseLeftButtonUp += HandleUp; }
        }
    }

    /// <summary>
    /// Capturing the mouse keeps move and release events coming to this handle even when the cursor
    /// leaves it; Handled stops the press from bubbling further.
    /// </summary>
    private void HandleDown(object s, MouseButtonEventArgs e) { dragging = (Ellipse)s; dragging.CaptureMouse(); e.Handled = true; }
    /// <summary>
    /// Only the captured handle reacts, and only while the left button is held. The point is
    /// clamped to 0–768 and just this ellipse is moved, without a full redraw that would replace it
    /// mid-drag.
    /// </summary>
    private void HandleMove(object s, MouseEventArgs e) { if (!ReferenceEquals(dragging, s) || e.LeftButton != MouseButtonState.Pressed) return; var p = e.GetPosition(PointCanvas); var rig = pointByHandle[(Ellipse)s]; rig.X = Math.Clamp(p.X, 0, 768); rig.Y = Math.Clamp(p.Y, 0, 768); Canvas.SetLeft((Ellipse)s, rig.X - 9); Canvas.SetTop((Ellipse)s, rig.Y - 9); }
    /// <summary>
    /// On release the point list is refreshed and only RigCanvas is redrawn, since PointCanvas
    /// already shows the new position.
    /// </summary>
    private void HandleUp(object s, MouseButtonEventArgs e) { if (ReferenceEquals(dragging, s)) { dragging!.ReleaseMouseCapture(); dragging = null; RefreshPoints(); DrawCanvas(RigCanvas, false); } }

    private void RefreshAll() { RefreshLayers(); RefreshPoints(); RefreshKeyframes(); RefreshAnimations(); DrawCanvases(); }
    /// <summary>
    /// Setting ItemsSource to null first forces the list to re-read the collection, as
    /// List&lt;T&gt; raises no change notifications.
    /// </summary>
    private void RefreshLayers() { LayerList.ItemsSource = null; LayerList.ItemsSource = layers; }
    private void RefreshPoints() { PointList.ItemsSource = null; PointList.ItemsSource = points; }
    private void RefreshKeyframes() { KeyframeList.ItemsSource = null; KeyframeList.ItemsSource = draftKeyframes; }
    /// <summary>
    /// The idle preview button is enabled only when an animation with Id idle exists, ignoring
    /// case.
    /// </summary>
    private void RefreshAnimations() { AnimationList.ItemsSource = null; AnimationList.ItemsSource = animations; if (AnimationIdlePreviewButton is not null) AnimationIdlePreviewButton.IsEnabled = animations.Any(a => string.Equals(a.Id, "idle", StringComparison.OrdinalIgnoreCase)); }
    private void ShowValidation(List<string> errors) { ValidationText.Text = errors.Count == 0 ? "VALIDO · pronto per creare il pack" : string.Join("\n", errors.Select(x => "• " + x)); StatusText.Text = errors.Count == 0 ? "Validazione superata" : $"{errors.Count} problemi da correggere"; }
    /// <summary>
    /// Uses the selected item's content, falling back to the typed text when nothing, or a
    /// non-ComboBoxItem, is selected.
    /// </summary>
    private static string ComboText(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? box.Text;
    /// <summary>
    /// Exact, case-sensitive match; with no match the current selection is kept.
    /// </summary>
    private static void SelectCombo(ComboBox box, string text) { foreach (ComboBoxItem item in box.Items.OfType<ComboBoxItem>()) if (item.Content?.ToString() == text) { box.SelectedItem = item; return; } }
    /// <summary>
    /// Lower-cases, turns each run of other characters into one underscore and trims edge
    /// underscores: " Occhio Sinistro! " becomes occhio_sinistro.
    /// </summary>
    private static string SafeId(string value) => Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-z0-9_-]+", "_").Trim('_');
    /// <summary>
    /// Creates the parent folder first so nested targets such as face/rig.json can be written into
    /// a fresh build folder.
    /// </summary>
    private static void WriteJson(string path, object value) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions)); }
    /// <summary>
    /// Lower-case hex SHA-256 of the whole file, read into memory at once.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
    /// <summary>
    /// Overwrites any earlier .previous copy.
    /// </summary>
    private static void BackupIfPresent(string path) { if (File.Exists(path)) File.Copy(path, path + ".previous", true); }
}
