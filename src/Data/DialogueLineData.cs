/*
 * Stores one dialogue line (source, type, background and text colors, English text with four
 * translations, and optional ratio and x/y values) and converts it to and from JSON by hand
 * through the attached converter. GetText reads a translation with an English fallback, and
 * SetText writes to the matching field; both take a case-insensitive language name. The converter
 * reads property names case-insensitively and writes camelCase names. It leaves out empty
 * translations but always writes ratio, x and y, as null when they are unset.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Selvador.Data;
[JsonConverter(typeof(DialogueLineDataConverter))]
public sealed class DialogueLineData
{
    public int Source { get; set; }
    public int Type { get; set; }
    public string BkColor { get; set; } = string.Empty;
    public string TextColor { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    // Per-language text variants. Falls back to Text when translation is absent.
    public string TextFrench { get; set; } = string.Empty;
    public string TextGerman { get; set; } = string.Empty;
    public string TextSpanish { get; set; } = string.Empty;
    public string TextItalian { get; set; } = string.Empty;
    /// <summary>
    /// These are nullable so an unset value survives a round trip as JSON null instead of turning
    /// into zero.
    /// </summary>
    public int? Ratio { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
    /// <summary>
    /// Returns the text for the given language key, falling back to the
    /// English text when the translation is empty or missing.
    /// </summary>
    public string GetText(string language)
    {
        // An empty or null key returns English, and the ?? covers a null stored through the
        // setter.
        if (string.IsNullOrEmpty(language)) return Text ?? string.Empty;

        // Example: "Spanish" upper-cases to "SPANISH" and returns TextSpanish, or Text when that
        // is empty; an unknown key returns Text.
        return language.ToUpperInvariant() switch
        {
            "FRENCH"  => string.IsNullOrEmpty(TextFrench)  ? Text ?? string.Empty : TextFrench,
            "GERMAN"  => string.IsNullOrEmpty(TextGerman)  ? Text ?? string.Empty : TextGerman,
            "SPANISH" => string.IsNullOrEmpty(TextSpanish) ? Text ?? string.Empty : TextSpanish,
            "ITALIAN" => string.IsNullOrEmpty(TextItalian) ? Text ?? string.Empty : TextItalian,
            _         => Text ?? string.Empty
        };
    }
    /// <summary>
    /// Sets the translation variant for the given language key.
    /// Sets the base English Text field when language is ENGLISH or unknown.
    /// </summary>
    public void SetText(string language, string value)
    {
        // A null value is stored as an empty string. An unknown key such as "DUTCH" overwrites the
        // English Text, the same as ENGLISH does.
        if (string.IsNullOrEmpty(language) ||
            string.Equals(language, "ENGLISH", StringComparison.OrdinalIgnoreCase))
        {
            Text = value ?? string.Empty;
            return;
        }
        switch (language.ToUpperInvariant())
        {
            case "FRENCH":  TextFrench  = value ?? string.Empty; break;
            case "GERMAN":  TextGerman  = value ?? string.Empty; break;
            case "SPANISH": TextSpanish = value ?? string.Empty; break;
            case "ITALIAN": TextItalian = value ?? string.Empty; break;
            default:        Text        = value ?? string.Empty; break;
        }
    }
}
public class DialogueLineDataConverter : JsonConverter<DialogueLineData>
{
    public override DialogueLineData Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // The reader must sit on the object's opening brace; the loop then reads one token at a
        // time until it meets an EndObject token.
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected StartObject");
        var data = new DialogueLineData();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                // Lower-casing the name makes matching case-insensitive, so "bkColor", "BKCOLOR"
                // and "bkcolor" all set BkColor.
                string? propertyName = reader.GetString()?.ToLowerInvariant();
                // Moves from the property name to its value before the switch reads it.
                reader.Read();
                switch (propertyName)
                {
                    case "source":
                        // GetInt32 needs a number token that fits an int; any other token throws
                        // instead of being converted.
                        data.Source = reader.GetInt32();
                        break;
                    case "type":
                        data.Type = reader.GetInt32();
                        break;
                    case "bkcolor":
                        // A JSON null string reads as empty, so the field never holds null.
                        data.BkColor = reader.GetString() ?? string.Empty;
                        break;
                    case "textcolor":
                        data.TextColor = reader.GetString() ?? string.Empty;
                        break;
                    case "text":
                        data.Text = reader.GetString() ?? string.Empty;
                        break;
                    case "textfrench":
                        data.TextFrench = reader.GetString() ?? string.Empty;
                        break;
                    case "textgerman":
                        data.TextGerman = reader.GetString() ?? string.Empty;
                        break;
                    case "textspanish":
                        data.TextSpanish = reader.GetString() ?? string.Empty;
                        break;
                    case "textitalian":
                        data.TextItalian = reader.GetString() ?? string.Empty;
                        break;
                    case "ratio":
                        // Only a null token or a number token changes Ratio; any other token
                        // leaves it at its earlier value, which is null for a new object.
                        if (reader.TokenType == JsonTokenType.Null)
                            data.Ratio = null;
                        else if (reader.TokenType == JsonTokenType.Number)
                            data.Ratio = reader.GetInt32();
                        break;
                    case "x":
                        if (reader.TokenType == JsonTokenType.Null)
                            data.X = null;
                        else if (reader.TokenType == JsonTokenType.Number)
                            data.X = reader.GetInt32();
                        break;
                    case "y":
                        if (reader.TokenType == JsonTokenType.Null)
                            data.Y = null;
                        else if (reader.TokenType == JsonTokenType.Number)
                            data.Y = reader.GetInt32();
                        break;
                }
            }
        }
        // Properties missing from the JSON keep the defaults of a new DialogueLineData: empty
        // strings, zeros, and null ratio and position.
        return data;
    }
    public override void Write(
        Utf8JsonWriter writer,
        DialogueLineData value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("source", value.Source);
        writer.WriteNumber("type", value.Type);
        // Names are written in camelCase, and Read accepts them because it compares lower-cased
        // names.
        writer.WriteString("bkColor", value.BkColor);
        writer.WriteString("textColor", value.TextColor);
        writer.WriteString("text", value.Text);
        // Empty translations are left out; Read gives them back as the default empty string, so
        // the round trip keeps them equal.
        if (!string.IsNullOrEmpty(value.TextFrench))
            writer.WriteString("textFrench", value.TextFrench);
        if (!string.IsNullOrEmpty(value.TextGerman))
            writer.WriteString("textGerman", value.TextGerman);
        if (!string.IsNullOrEmpty(value.TextSpanish))
            writer.WriteString("textSpanish", value.TextSpanish);
        if (!string.IsNullOrEmpty(value.TextItalian))
            writer.WriteString("textItalian", value.TextItalian);
        // Ratio, x and y are always written, as null when unset, and Read maps that null back to
        // null.
        if (value.Ratio.HasValue)
            writer.WriteNumber("ratio", value.Ratio.Value);
        else
            writer.WriteNull("ratio");
        if (value.X.HasValue)
            writer.WriteNumber("x", value.X.Value);
        else
            writer.WriteNull("x");
        if (value.Y.HasValue)
            writer.WriteNumber("y", value.Y.Value);
        else
            writer.WriteNull("y");
        writer.WriteEndObject();
    }
}
