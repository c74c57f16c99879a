/*
 * A named rectangle on the tiles sheet, read from Data/Sprites/tiles.json by SpriteLoader. Names
 * follow "<source>_tile_<n>"; Source groups sprites into palettes.
 */
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework;

namespace Selvador.Data;

public sealed class SpriteDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    [JsonIgnore]
    public Rectangle SourceRect => new Rectangle(X, Y, Width, Height);
}
