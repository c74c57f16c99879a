/*
 * A "path" movement frame of an animated entity, kept in the frame's free JSON keys (startMode,
 * loop, defaultPosEasing, defaultSpeedEasing, segments). Each segment runs from one point to
 * another, timed by durationMs or by speed in pixels per second, with optional waits and triggers
 * fired on departure and arrival. A point is written as a checkpoint id string or as an object
 * { roomId, x, y }; PathPointDataConverter reads and writes both forms.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class PathMovementFrameData
{
    public string Type { get; set; } = "path";
    // "autoStart" starts on creation; anything else waits for Start().
    public string StartMode { get; set; } = "idle";
    // <0 loops forever, >0 plays that many times, 0 plays once.
    public int Loop { get; set; }
    public string? DefaultPosEasing { get; set; }
    public string? DefaultSpeedEasing { get; set; }
    public List<PathSegmentData> Segments { get; set; } = new();
}

public sealed class PathSegmentData
{
    public PathPointData From { get; set; } = new();
    public PathPointData To { get; set; } = new();
    public float? Speed { get; set; }
    public float? DurationMs { get; set; }
    public string? PosEasing { get; set; }
    public string? SpeedEasing { get; set; }
    public float? WaitMsAtStart { get; set; }
    public float? WaitMsAtEnd { get; set; }
    public PathTriggerRefData? OnDepart { get; set; }
    public PathTriggerRefData? OnArrive { get; set; }
}

[JsonConverter(typeof(PathPointDataConverter))]
public sealed class PathPointData
{
    public string? CheckpointId { get; set; }
    public int? RoomId { get; set; }
    public float? X { get; set; }
    public float? Y { get; set; }

    public bool IsCheckpointRef => !string.IsNullOrEmpty(CheckpointId);
}

public sealed class PathTriggerRefData
{
    public string TriggerId { get; set; } = string.Empty;
}

public sealed class PathPointDataConverter : JsonConverter<PathPointData>
{
    public override PathPointData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var point = new PathPointData();
        if (reader.TokenType == JsonTokenType.String)
        {
            point.CheckpointId = reader.GetString();
            return point;
        }

        using JsonDocument doc = JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            return point;
        }
        foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
        {
            JsonElement v = prop.Value;
            switch (prop.Name.ToLowerInvariant())
            {
                case "checkpointid" when v.ValueKind == JsonValueKind.String:
                    point.CheckpointId = v.GetString();
                    break;
                case "roomid" when v.ValueKind == JsonValueKind.Number:
                    point.RoomId = v.GetInt32();
                    break;
                case "x" when v.ValueKind == JsonValueKind.Number:
                    point.X = v.GetSingle();
                    break;
                case "y" when v.ValueKind == JsonValueKind.Number:
                    point.Y = v.GetSingle();
                    break;
            }
        }
        return point;
    }

    public override void Write(Utf8JsonWriter writer, PathPointData value, JsonSerializerOptions options)
    {
        if (value.IsCheckpointRef)
        {
            writer.WriteStringValue(value.CheckpointId);
            return;
        }

        writer.WriteStartObject();
        if (value.RoomId.HasValue) writer.WriteNumber("roomId", value.RoomId.Value);
        if (value.X.HasValue) writer.WriteNumber("x", value.X.Value);
        if (value.Y.HasValue) writer.WriteNumber("y", value.Y.Value);
        writer.WriteEndObject();
    }
}
