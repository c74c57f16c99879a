/*
 * Reads Data/Sprites/tiles.json, either a plain array of sprites or an object holding them under
 * "sprites", and keys the sprites by name. A later sprite with the same name replaces an earlier
 * one, and sprites without a name are skipped. The path is looked up like game.json's.
 */
using System.Text.Json;
using Selvador.Data;

namespace Selvador;

public static class SpriteLoader
{
    public static Dictionary<string, SpriteDefinition> LoadSprites(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(GameDataLoader.ResolveReadPath(path)), new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });
        JsonElement list = doc.RootElement;
        if (list.ValueKind == JsonValueKind.Object)
        {
            list = list.EnumerateObject()
                .FirstOrDefault(p => p.Name.Equals("sprites", StringComparison.OrdinalIgnoreCase)).Value;
        }

        var sprites = new Dictionary<string, SpriteDefinition>();
        if (list.ValueKind != JsonValueKind.Array)
            return sprites;
        foreach (JsonElement element in list.EnumerateArray())
        {
            var sprite = element.Deserialize<SpriteDefinition>(GameDataSaver.GetOptions());
            if (sprite != null && !string.IsNullOrEmpty(sprite.Name))
                sprites[sprite.Name] = sprite;
        }
        return sprites;
    }
}
