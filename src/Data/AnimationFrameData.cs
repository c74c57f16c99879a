/*
 * Defines one animation frame as a timed list of sprite placements, each with sprite and flag ids,
 * tile span, offset, flips, rotation, stretch and a solid flag.
 */
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class AnimationFrameData
{
    public int Time { get; set; }
    public List<AnimationSpriteData> Sprites { get; set; } = [];
}

public sealed class AnimationSpriteData
{
    public int SpriteId { get; set; }
    public int FlagId { get; set; }
    /// <summary>
    /// Tile span defaults to 1 by 1, so JSON that omits TileH or TileV still yields a single tile.
    /// </summary>
    public int TileH { get; set; } = 1;
    public int TileV { get; set; } = 1;
    public float X { get; set; }
    public float Y { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public float Rotation { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int StretchX { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int StretchY { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Solid { get; set; }
}
