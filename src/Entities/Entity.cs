/*
 * Base world object with a fixed id, name, texts and sprite, plus a mutable room and position. It
 * also carries a wide set of item, dialogue, teleport, damage and colour settings that other code
 * reads. Draw skips invisible objects. It prefers a colour-replaced texture from
 * SpriteColorReplaceCache and otherwise draws the sheet clipped to SourceRect. Both paths are
 * tinted by combining Hue and TintColor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.Player;
using Selvador.World;
using System.Collections.Generic;

namespace Selvador.Entities;

public class Entity
{
    public Entity(string id, string name, string inf, string desc, int roomId, Vector2 position, Texture2D texture, Rectangle sourceRect)
    {
        Id = id;
        Name = name;
        Inf = inf;
        Desc = desc;
        RoomId = roomId;
        Position = position;
        Texture = texture;
        SourceRect = sourceRect;
    }

    public string Id { get; }
    public string Name { get; }
    public string Inf { get; }
    public string Desc { get; }
    public int RoomId { get; set; }

    public Vector2 Position { get; set; }
    /// <summary>
    /// The size comes from the sprite rectangle, and the position is truncated to whole pixels:
    /// Position (10.7, 4.2) with a 16x16 sprite gives (10, 4, 16, 16).
    /// </summary>
    public virtual Rectangle Bounds => new((int)Position.X, (int)Position.Y, SourceRect.Width, SourceRect.Height);

    public bool Pickable { get; set; }
    public bool Droppable { get; set; }
    public int InvFlag { get; set; }
    public int Flag { get; set; }
    public int DialogueStatus { get; set; }
    public string PickupDialogueId { get; set; } = string.Empty;
    public string DropDialogueId { get; set; } = string.Empty;
    public string ItemDescription { get; set; } = string.Empty;
    public bool ItemSolid { get; set; }
    /// <summary>
    /// This list is filled by the factory with trimmed, non-blank ids.
    /// </summary>
    public List<string> AttachedTriggerIds { get; } = new();

    public bool Consumable { get; set; } = true;
    public bool ConsumeOnUse { get; set; }
    public bool ImmediatelyConsumable { get; set; }
    public bool Visible { get; set; } = true;
    public float Hue { get; set; }
    public Color? TintColor { get; set; }

    /// <summary>Per-pixel color swaps applied when drawing.</summary>
    public List<ColorReplaceData> ColorReplacements { get; } = new();

    public int TeleportRoom { get; set; } = -1;
    public int Tx { get; set; } = -1;
    public int Ty { get; set; } = -1;
    public int HurtDps { get; set; }
    public int Anim { get; set; }

    public Texture2D Texture { get; }
    public Rectangle SourceRect { get; }

    public virtual void Update(float dt) { }

    public virtual void Draw(SpriteBatch spriteBatch)
    {
        if (!Visible)
            return;
        // A non-null result is drawn whole with no source rectangle. A null result falls back to
        // cutting SourceRect out of the sheet.
        var replaced = SpriteColorReplaceCache.GetReplacedTexture(Texture, SourceRect, ColorReplacements);
        if (replaced != null)
            spriteBatch.Draw(replaced, Position, null, GetRenderColor(Color.White));
        else
            spriteBatch.Draw(Texture, Position, SourceRect, GetRenderColor(Color.White));
    }

    /// <summary>
    /// Draw always passes White as the base, so only Hue and TintColor change the drawn colour.
    /// </summary>
    public Color GetRenderColor(Color baseColor) =>
        ColorizeHelper.ComposeColor(baseColor, Hue, TintColor);
}
