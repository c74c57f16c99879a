/*
 * Maps colors between JSON objects with lowercase r, g, b and a keys and MonoGame's Color, and
 * pairs two colors as a from-to replacement.
 */
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework;

namespace Selvador.Data;

public sealed class ColorData
{
    [JsonPropertyName("r")]
    public byte R { get; set; }
    [JsonPropertyName("g")]
    public byte G { get; set; }
    [JsonPropertyName("b")]
    public byte B { get; set; }
    [JsonPropertyName("a")]
    public byte A { get; set; } = 255;

    public Color ToColor() => new Color(R, G, B, A);

    public static ColorData FromColor(Color color)
        => new() { R = color.R, G = color.G, B = color.B, A = color.A };
}

public sealed class ColorReplaceData
{
    [JsonPropertyName("from")]
    public ColorData From { get; set; } = new();
    [JsonPropertyName("to")]
    public ColorData To { get; set; } = new();

    // Matches only RGB channels; alpha is ignored.
    public bool MatchesSource(Color color)
        => color.R == From.R && color.G == From.G && color.B == From.B;
}
