/*
 * Holds a named animation with its frames, loop setting and optional hurt value, plus the
 * per-direction exit and spawn offsets of an entity's travel boundary. Each offset starts at zero.
 */
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class AnimationData
{
    public string Id { get; set; } = string.Empty;
    public List<AnimationFrameData> Frames { get; set; } = [];
    public int Loop { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte? HurtValue { get; set; }
}

public sealed class TravelBoundaryOffsetsData
{
    public DirectionOffsetsData Exit { get; set; } = new DirectionOffsetsData();
    public DirectionOffsetsData Spawn { get; set; } = new DirectionOffsetsData();
}

public sealed class DirectionOffsetsData
{
    public float N { get; set; }
    public float E { get; set; }
    public float S { get; set; }
    public float W { get; set; }
}
