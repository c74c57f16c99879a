/*
 * Base game object placed in a room. It holds identity text, a position, a region of a texture,
 * and item, trigger, teleport, hazard and appearance settings that other code reads. Draw uses a
 * color-replaced copy of the sprite when the cache returns one. Otherwise it draws the region
 * straight from the texture. Both paths are colored through Hue and TintColor. Bounds, Update and
 * Draw are virtual, so subclasses may change them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Graphics;
using Selvador.Data;
using System.Collections.Generic;

namespace Selvador.Entities
{
    public class Entity
    {
        public string Id { get; }
        public string Name { get; }
        public string Inf { get; }
        public string Desc { get; }
        public int RoomId { get; set; }
        public Vector2 Position { get; set; }
        public bool Pickable { get; set; } = false;
        public bool Droppable { get; set; } = false;
        public int InvFlag { get; set; } = 0;
        public int Flag { get; set; } = 0;
        public int DialogueStatus { get; set; } = 0;
        public string PickupDialogueId { get; set; } = string.Empty;
        public string DropDialogueId { get; set; } = string.Empty;
        public string ItemDescription { get; set; } = string.Empty;
        public bool ItemSolid { get; set; } = false;
        /// <summary>
        /// Unlike the other item flags, this one starts true.
        /// </summary>
        public bool Consumable { get; set; } = true;
        public bool ConsumeOnUse { get; set; } = false;
        public bool ImmediatelyConsumable { get; set; } = false;
        /// <summary>
        /// This list and ColorReplacements can only be read, not reassigned, so factories clear and
        /// refill them in place.
        /// </summary>
        public List<string> AttachedTriggerIds { get; } = new List<string>();
        public bool Visible { get; set; } = true;
        public float Hue { get; set; } = 0f;
        public Color? TintColor { get; set; } = null;
        public List<ColorReplaceData> ColorReplacements { get; } = new List<ColorReplaceData>();
        public int TeleportRoom { get; set; } = -1;
        public int Tx { get; set; } = -1;
        public int Ty { get; set; } = -1;
        public int HurtDps { get; set; } = 0;
        public int Anim { get; set; } = 0;
        public Texture2D Texture { get; }
        public Rectangle SourceRect { get; }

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

        /// <summary>
        /// The position is truncated to integers, and the size comes from the sprite region. For
        /// example, position (10.7, 4.2) with a 16x16 region gives a rectangle at (10, 4) that is
        /// 16x16.
        /// </summary>
        public virtual Rectangle Bounds => new Rectangle((int)Position.X, (int)Position.Y, SourceRect.Width, SourceRect.Height);
        public virtual void Update(float dt) { }
        public virtual void Draw(SpriteBatch spriteBatch)
        {
            // A hidden entity draws nothing, but its Bounds and Update still apply.
            if (!Visible) return;

            var replaced = SpriteColorReplaceCache.GetReplacedTexture(Texture, SourceRect, ColorReplacements);
            if (replaced != null)
            {
                // The replaced texture is drawn in full, with no source rectangle.
                spriteBatch.Draw(replaced, Position, null, GetRenderColor(Color.White));
                return;
            }

            spriteBatch.Draw(Texture, Position, SourceRect, GetRenderColor(Color.White));
        }

        public Color GetRenderColor(Color baseColor)
        {
            return ColorizeHelper.ComposeColor(baseColor, Hue, TintColor);
        }
    }
}
