/*
 * Holds the editable data for a character pack: metadata strings plus lists of layers, rig points,
 * finished animations and draft keyframes. Layers and rig points are mutable classes. Point
 * values, keyframes and animations are records. Each DeepCopy rebuilds its nested collections so a
 * copy can be changed without touching the source. The ToString overrides give short one-line
 * labels.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrinoVex.Asset;

public sealed class AssetLayer
{
    public string Id { get; set; }
    public string SourcePath { get; set; }
    public string Kind { get; set; }
    public bool Visible { get; set; }
    public int ZIndex { get; set; }

    public AssetLayer(string id, string sourcePath, string kind, bool visible, int zIndex)
    {
        Id = id;
        SourcePath = sourcePath;
        Kind = kind;
        Visible = visible;
        ZIndex = zIndex;
    }

    public AssetLayer DeepCopy()
    {
        return new AssetLayer(Id, SourcePath, Kind, Visible, ZIndex);
    }

    public override string ToString()
    {
        // ZIndex is padded to two digits, so 3 shows as "03 · …" and 120 keeps all three digits.
        return $"{ZIndex:00} · {Id} · {Kind}";
    }
}

public sealed class RigPoint
{
    public string Id { get; set; }
    public string Role { get; set; }
    public double X { get; set; }
    public double Y { get; set; }

    public RigPoint(string id, string role, double x, double y)
    {
        Id = id;
        Role = role;
        X = x;
        Y = y;
    }

    public RigPoint DeepCopy()
    {
        return new RigPoint(Id, Role, X, Y);
    }

    public override string ToString()
    {
        // Coordinates are rounded to whole numbers here, so an X of 12.6 shows as 13.
        return $"{Id} · {Role} · {X:0},{Y:0}";
    }
}

public sealed record PointValue(double X, double Y);

public sealed record AnimationKeyframe(int TimeMs, Dictionary<string, PointValue> Points)
{
    public AnimationKeyframe DeepCopy()
    {
        // A new dictionary means adding or removing points on one keyframe leaves the copy
        // unchanged. The PointValue records stay shared, since their positional properties are
        // init-only.
        return new AnimationKeyframe(TimeMs, Points.ToDictionary(x => x.Key, x => x.Value));
    }

    public override string ToString()
    {
        return $"{TimeMs} ms · {Points.Count} punti";
    }
}

public sealed record CharacterAnimation(
    string Id,
    int DurationMs,
    int Fps,
    string Easing,
    List<AnimationKeyframe> Keyframes)
{
    public CharacterAnimation DeepCopy()
    {
        // Each keyframe is deep-copied into a new list, so the copy's keyframes and their point
        // dictionaries are separate from the source.
        return new CharacterAnimation(
            Id,
            DurationMs,
            Fps,
            Easing,
            Keyframes.Select(x => x.DeepCopy()).ToList());
    }

    public override string ToString()
    {
        return $"{Id} · {DurationMs} ms · {Fps} fps · {Keyframes.Count} keyframe";
    }
}

public sealed class WorkspaceProject
{
    public int SchemaVersion { get; set; } = 1;

    public string PackId { get; set; } = "nuovo-personaggio";
    public string Version { get; set; } = "1.0.0";
    public string CharacterId { get; set; } = "nuovo_personaggio";
    public string Name { get; set; } = "Nuovo personaggio";
    public string Aliases { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Creator { get; set; } = "";
    public string License { get; set; } = "";

    /// <summary>
    /// All four collections start empty rather than null.
    /// </summary>
    public List<AssetLayer> Layers { get; set; } = new();
    public List<RigPoint> Points { get; set; } = new();
    public List<CharacterAnimation> Animations { get; set; } = new();
    public List<AnimationKeyframe> DraftKeyframes { get; set; } = new();
}
