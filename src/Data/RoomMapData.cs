/*
 * One room of game.json: its id, pixel size, name in each language, tiles and tile groups. Tiles
 * and groups are kept as raw JSON elements, so they are written back exactly as they were set;
 * Tiles decodes a fresh list on each read and SetTiles replaces the whole list. Groups are decoded
 * by the editor itself.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class RoomMapData
{
    public int RoomId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Description { get; set; } = string.Empty;
    public string DescriptionFrench { get; set; } = string.Empty;
    public string DescriptionGerman { get; set; } = string.Empty;
    public string DescriptionSpanish { get; set; } = string.Empty;
    public string DescriptionItalian { get; set; } = string.Empty;

    [JsonPropertyName("tiles")]
    public List<JsonElement> TilesRaw { get; set; } = new();

    [JsonPropertyName("groups")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<JsonElement>? GroupsRaw { get; set; }

    /// <summary>
    /// A copy decoded from TilesRaw; changing it does not change the map, use SetTiles. A JSON
    /// null entry comes back as null.
    /// </summary>
    [JsonIgnore]
    public List<TilePlacementData> Tiles
    {
        get
        {
            var options = GameDataSaver.GetOptions();
            return TilesRaw.Select(e => e.Deserialize<TilePlacementData>(options)!).ToList();
        }
    }

    public void SetTiles(List<TilePlacementData> tiles, JsonSerializerOptions options)
    {
        TilesRaw = tiles.Select(t => JsonSerializer.SerializeToElement(t, options)).ToList();
    }

    /// <summary>The name in the given language, or the English one when that is blank.</summary>
    public string GetDescription(string language)
    {
        string text = (language ?? string.Empty).ToUpperInvariant() switch
        {
            "FRENCH" => DescriptionFrench,
            "GERMAN" => DescriptionGerman,
            "SPANISH" => DescriptionSpanish,
            "ITALIAN" => DescriptionItalian,
            _ => Description
        };
        return string.IsNullOrWhiteSpace(text) ? Description ?? string.Empty : text;
    }

    public void SetDescription(string language, string text)
    {
        switch ((language ?? string.Empty).ToUpperInvariant())
        {
            case "FRENCH": DescriptionFrench = text; break;
            case "GERMAN": DescriptionGerman = text; break;
            case "SPANISH": DescriptionSpanish = text; break;
            case "ITALIAN": DescriptionItalian = text; break;
            default: Description = text; break;
        }
    }

    /// <summary>
    /// The room name for every language, as WorldBuilder gives it to a Room: a blank English name
    /// becomes "ROOM id", and blank translations fall back to English.
    /// </summary>
    public Dictionary<string, string> GetNamesByLanguage()
    {
        string english = string.IsNullOrWhiteSpace(Description) ? $"ROOM {RoomId}" : Description;
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ENGLISH"] = english,
            ["FRENCH"] = string.IsNullOrWhiteSpace(DescriptionFrench) ? english : DescriptionFrench,
            ["GERMAN"] = string.IsNullOrWhiteSpace(DescriptionGerman) ? english : DescriptionGerman,
            ["SPANISH"] = string.IsNullOrWhiteSpace(DescriptionSpanish) ? english : DescriptionSpanish,
            ["ITALIAN"] = string.IsNullOrWhiteSpace(DescriptionItalian) ? english : DescriptionItalian
        };
    }
}

/// <summary>An editor tile group: indexes into the room's tile list, plus nested groups.</summary>
public sealed class TileGroupData
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Locked { get; set; }
    public List<int> TileIndices { get; set; } = new();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TileGroupData>? NestedGroups { get; set; }
}
