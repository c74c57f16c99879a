/*
 * Gathers the player's appearance and life settings: idle and sad face animations built from timed
 * sprite frames, glove and shoe color pairs, the life-tile sprite name, life limits and maximum
 * energy.
 */
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class CharacterCustomizationData
{
    public List<IdleFaceAnimationData> IdleFaceAnimations { get; set; } = [];
    public IdleFaceAnimationData? SadFaceAnimation { get; set; }
    /// <summary>
    /// These initializers act as defaults, so JSON that omits a property keeps the value set here,
    /// for example an opaque glove color of 157, 163, 0.
    /// </summary>
    public ColorData GloveColorDark { get; set; } = new() { R = 157, G = 163, B = 0 };
    public ColorData GloveColorLight { get; set; } = new() { R = 195, G = 207, B = 0 };
    public ColorData ShoeColorDark { get; set; } = new() { R = 0, G = 157, B = 115 };
    public ColorData ShoeColorLight { get; set; } = new() { R = 0, G = 207, B = 151 };
    public string LifeTileSpriteName { get; set; } = "ui_elements_tile_0";
    public int MaxLives { get; set; } = 100;
    public int StartLives { get; set; } = 3;
    /// <summary>
    /// Maximum energy for the player. Default is 100.
    /// </summary>
    public float MaxEnergy { get; set; } = 100f;
}

public sealed class IdleFaceAnimationData
{
    public string Id { get; set; } = string.Empty;
    public int Occurrence { get; set; } = 10;
    public List<IdleFaceFrameData> Frames { get; set; } = [];
}

public sealed class IdleFaceFrameData
{
    public int SpriteId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public int TimeMs { get; set; }
}
