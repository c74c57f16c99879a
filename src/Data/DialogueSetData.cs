/*
 * Groups dialogue lines under one id and converts the set to and from JSON by hand. Reading
 * accepts the id as a number or a string and passes the speech array to the serializer with the
 * same options. Writing always emits the id as a string, followed by the serialized lines.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selvador.Data;

[JsonConverter(typeof(DialogueSetDataConverter))]
public sealed class DialogueSetData
{
    public string Id { get; set; } = string.Empty;
    public List<DialogueLineData> Speech { get; set; } = [];
}

public class DialogueSetDataConverter : JsonConverter<DialogueSetData>
{
    public override DialogueSetData Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected StartObject");
        var data = new DialogueSetData();
        // The id is held here until the object ends, so a missing id, or one that is neither a
        // number nor a string, leaves Id empty.
        string? id = null;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                string? propertyName = reader.GetString()?.ToLowerInvariant();
                reader.Read();
                switch (propertyName)
                {
                    case "id":
                        if (reader.TokenType == JsonTokenType.Number)
                            id = reader.GetInt32().ToString();
                        else if (reader.TokenType == JsonTokenType.String)
                            id = reader.GetString();
                        break;
                    case "speech":
                        if (reader.TokenType == JsonTokenType.StartArray)
                            data.Speech = JsonSerializer
                                .Deserialize<List<DialogueLineData>>(ref reader, options)
                                ?? new List<DialogueLineData>();
                        break;
                    default:
                        // Skip moves past the whole value of an unrecognized property, including
                        // any nested objects or arrays.
                        reader.Skip();
                        break;
                }
            }
        }
        data.Id = id ?? string.Empty;
        return data;
    }

    public override void Write(
        Utf8JsonWriter writer,
        DialogueSetData value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WritePropertyName("speech");
        JsonSerializer.Serialize(writer, value.Speech, options);
        writer.WriteEndObject();
    }
}
