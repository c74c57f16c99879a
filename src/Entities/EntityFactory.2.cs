/*
 * Turns one EntityData record into an Entity, or into an ItemEntity when the data is pickable, and
 * copies its settings across. The texture is the sheet named in the sprite data, then
 * "Textures/tiles" as a fallback. If neither exists, it throws. For pickable items, the sprite
 * region may be swapped for the region of the sprite definition named by ItemTile. Trigger ids and
 * color replacements are cleaned and copied into the entity's own lists.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using System.Collections.Generic;

namespace Selvador.Entities
{
    public static class EntityFactory
    {
        public static Entity Create(EntityData d, IReadOnlyDictionary<string, Texture2D> textures, IReadOnlyDictionary<int, SpriteDefinition>? spritesById = null)
        {
            if (!textures.TryGetValue(d.Sprite.Sheet, out var tex))
            {
                if (!textures.TryGetValue("Textures/tiles", out tex))
                {
                    throw new System.InvalidOperationException($"Missing texture for sheet: {d.Sprite.Sheet} and fallback Textures/tiles not found");
                }
            }
            // By default the region comes straight from the sprite data. It is kept when no
            // definition matches below.
            var src = new Rectangle(d.Sprite.Src.X, d.Sprite.Src.Y, d.Sprite.Src.W, d.Sprite.Src.H);
            
            // The definitions are scanned one by one, comparing names with case-sensitive
            // equality. The first match in dictionary order wins.
            if (d.Pickable && !string.IsNullOrEmpty(d.ItemTile) && spritesById != null)
            {
                foreach (var entry in spritesById)
                {
                    if (entry.Value.Name == d.ItemTile)
                    {
                        src = entry.Value.SourceRect;
                        break;
                    }
                }
            }
            
            var position = new Vector2(d.X, d.Y);
            // Pickable is the only thing that decides the subtype. No other Entity subclass is
            // produced here.
            var entity = d.Pickable
                ? new ItemEntity(d.Id, d.Name, d.Inf, d.Desc, d.RoomId, position, tex, src)
                : new Entity(d.Id, d.Name, d.Inf, d.Desc, d.RoomId, position, tex, src);

            entity.Pickable = d.Pickable;
            entity.Droppable = d.Droppable;
            entity.InvFlag = d.InvFlag;
            entity.Flag = d.Flag;
            entity.DialogueStatus = d.DialogueStatus;
            entity.PickupDialogueId = d.PickupDialogueId;
            entity.DropDialogueId = d.DropDialogueId;
            entity.ItemDescription = d.ItemDescription;
            entity.ItemSolid = d.ItemSolid;
            entity.Consumable = d.Consumable;
            entity.ConsumeOnUse = d.ConsumeOnUse;
            entity.ImmediatelyConsumable = d.ImmediatelyConsumable;
            entity.Visible = d.Visible;
            entity.AttachedTriggerIds.Clear();
            if (d.AttachedTriggerIds != null)
            {
                foreach (var triggerId in d.AttachedTriggerIds)
                {
                    // Blank ids are dropped and the rest are trimmed. For example, " t1 " becomes
                    // "t1".
                    if (!string.IsNullOrWhiteSpace(triggerId))
                    {
                        entity.AttachedTriggerIds.Add(triggerId.Trim());
                    }
                }
            }
            entity.TeleportRoom = d.TeleportRoom;
            entity.Tx = d.Tx;
            entity.Ty = d.Ty;
            entity.HurtDps = d.HurtDps;
            entity.Anim = d.Anim;
            entity.Hue = d.Hue;
            // A missing tint stays null, so only Hue colors the entity.
            entity.TintColor = d.TintColor?.ToColor();
            entity.ColorReplacements.Clear();
            if (d.ColorReplacements != null)
            {
                foreach (var binding in d.ColorReplacements)
                {
                    // An entry that is null, or that lacks either color, is skipped instead of
                    // throwing.
                    if (binding?.From == null || binding.To == null)
                    {
                        continue;
                    }

                    // New ColorData objects are made, so the entity does not share color objects
                    // with the level data.
                    entity.ColorReplacements.Add(new ColorReplaceData
                    {
                        From = new ColorData
                        {
                            R = binding.From.R,
                            G = binding.From.G,
                            B = binding.From.B,
                            A = binding.From.A
                        },
                        To = new ColorData
                        {
                            R = binding.To.R,
                            G = binding.To.G,
                            B = binding.To.B,
                            A = binding.To.A
                        }
                    });
                }
            }
            
            return entity;
        }
    }
}
