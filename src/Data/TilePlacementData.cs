/*
 * One tile of a room map as stored in game.json. A tile with no Kind is a sprite tile named by
 * SpriteName; any other kind ("rect", "ellipse", "bezier", "water", "climbable", "horizon",
 * "video") is a shape of Width x Height with its own colours and settings. Optional values that
 * are null are left out of the written JSON.
 */
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class TilePlacementData
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Kind { get; set; }
    public string SpriteName { get; set; } = string.Empty;
    public float X { get; set; }
    public float Y { get; set; }
    public int Layer { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int StretchX { get; set; }
    public int StretchY { get; set; }
    public int SkewV { get; set; }
    public int SkewH { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SkewEasing { get; set; }
    public int RepeatX { get; set; }
    public int RepeatY { get; set; }
    public int RepeatOffsetX { get; set; }
    public int RepeatOffsetY { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public float RotationDeg { get; set; }
    public float Hue { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ColorData? TintColor { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ColorReplaceData>? ColorReplacements { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CropX { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CropY { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CropWidth { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CropHeight { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ColorData? FillColor { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ColorData? StrokeColor { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClimbKind { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<BezierPointData>? BezierPoints { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? HorizonSeed { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? HorizonFlatness { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? HorizonRoughness { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? HorizonCrevices { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VideoPath { get; set; }
    public bool VideoLoop { get; set; } = true;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public VideoPlaylistData? Playlist { get; set; }
    public bool Locked { get; set; }
    /// <summary>1 when triggers may change the tile's attributes, 0 otherwise.</summary>
    public int Modifiable { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LightingMode { get; set; }
    public bool IsDynamicLight { get; set; }
    public float LightIntensity { get; set; }
    public float LightRange { get; set; }
    public float LightAngleDeg { get; set; }
    public float LightRotationDeg { get; set; }
    public float LightCoreWidth { get; set; }
    public float LightCoreHeight { get; set; }
    public bool LightIgnoreCollision { get; set; }
    public int BloomIntensity { get; set; }

    /// <summary>A shape tile is always valid; a sprite tile needs a sprite name.</summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(Kind) || !string.IsNullOrWhiteSpace(SpriteName);
}
