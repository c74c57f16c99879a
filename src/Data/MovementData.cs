/*
 * Describes a movement as a looped list of frames; each frame keeps its type as a string and
 * gathers its other JSON properties in a dictionary. MovementTypeConverter accepts the type as a
 * string or an integer and writes numeric strings back as numbers, so an integer type survives a
 * round trip. Bezier points hold a position with in and out control offsets under lowercase JSON
 * names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class MovementData
{
    public string Id { get; set; } = string.Empty;
    public List<MovementFrameData> MovementFrames { get; set; } = [];
    public int Loop { get; set; }
}

public sealed class MovementFrameData
{
    [JsonConverter(typeof(MovementTypeConverter))]
    public string Type { get; set; } = "0";
    // Type as an int; -1 when Type is not numeric.
    [JsonIgnore]
    public int TypeInt
    {
        get
        {
            // Example: "3" gives 3 and "travel" gives -1.
            return int.TryParse(Type, out int v) ? v : -1;
        }
    }
    /// <summary>
    /// Collects the JSON properties that no other member takes, such as fromRoom and toRoom, and
    /// writes them back on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Variables { get; set; } = new();
}

public sealed class MovementTypeConverter : JsonConverter<string>
{
    public override string Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? "0",
            JsonTokenType.Number => reader.TryGetInt32(out int v) ? v.ToString() : "0",
            JsonTokenType.Null => "0",
            _ => throw new JsonException(
                $"Unsupported token type {reader.TokenType} for movement type.")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        string value,
        JsonSerializerOptions options)
    {
        if (int.TryParse(value, out int intValue))
            writer.WriteNumberValue(intValue);
        else
            writer.WriteStringValue(value);
    }
}

public sealed class BezierPointData
{
    [JsonPropertyName("x")]
    public float X { get; set; }
    [JsonPropertyName("y")]
    public float Y { get; set; }
    [JsonPropertyName("inX")]
    public float InX { get; set; }
    [JsonPropertyName("inY")]
    public float InY { get; set; }
    [JsonPropertyName("outX")]
    public float OutX { get; set; }
    [JsonPropertyName("outY")]
    public float OutY { get; set; }
}
