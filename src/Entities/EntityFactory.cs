/*
 * Turns an EntityData record into a live Entity, or an ItemEntity when the record is pickable, and
 * copies every setting across. The texture comes from the record's sheet, falls back to the shared
 * tiles sheet, and fails if neither is loaded. For pickable records with an ItemTile, the sprite
 * rectangle is replaced by that of the sprite definition with the same name. Trigger ids and
 * colour replacements are copied into new objects, so the entity shares no list or colour object
 * with the record.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Core;
using Selvador.Data;
using Selvador.World;
using System;
using System.Collections.Generic;

namespace Selvador.Entities;

public static class EntityFactory
{
    public static Entity Create(EntityData d, IReadOnlyDictionary<string, Texture2D> textures, IReadOnlyDictionary<int, SpriteDefinition>? spritesById = null)
    {
        // The record's own sheet is tried first. The tiles sheet is used only when that lookup
        // fails, and the exception fires only when both are missing.
        if (!textures.TryGetValue(d.Sprite.Sheet, out var tex) && !textures.TryGetValue("Textures/tiles", out tex))
            throw new InvalidOperationException($"Missing texture for sheet: {d.Sprite.Sheet} and fallback Textures/tiles not found");
        Microsoft.Xna.Framework.Rectangle src = new(d.Sprite.Src.X, d.Sprite.Src.Y, d.Sprite.Src.W, d.Sprite.Src.H);
        // This is a linear scan with case-sensitive name matching. The first match in dictionary
        // order wins, and with no match the sheet rectangle from the record is kept.
        if (d.Pickable && !string.IsNullOrEmpty(d.ItemTile) && spritesById != null)
        {
            foreach (var kv in spritesById)
            {
                if (kv.Value.Name == d.ItemTile)
                {
                    src = kv.Value.SourceRect;
                    break;
                }
            }
        }

        var pos = new Vector2(d.X, d.Y);
        // Only the pickable flag chooses the class here, and no other Entity subclass is produced
        // by this factory.
        Entity e = d.Pickable
            ? new ItemEntity(d.Id, d.Name, d.Inf, d.Desc, d.RoomId, pos, tex, src)
            : new Entity(d.Id, d.Name, d.Inf, d.Desc, d.RoomId, pos, tex, src);
        e.Pickable = d.Pickable;
        e.Droppable = d.Droppable;
        e.InvFlag = d.InvFlag;
        e.Flag = d.Flag;
        e.DialogueStatus = d.DialogueStatus;
        e.PickupDialogueId = d.PickupDialogueId;
        e.DropDialogueId = d.DropDialogueId;
        e.ItemDescription = d.ItemDescription;
        e.ItemSolid = d.ItemSolid;
        e.Consumable = d.Consumable;
        e.ConsumeOnUse = d.ConsumeOnUse;
        e.ImmediatelyConsumable = d.ImmediatelyConsumable;
        e.Visible = d.Visible;
        // Blank trigger ids are dropped and the rest are trimmed, so " t1 " is stored as "t1".
        e.AttachedTriggerIds.Clear();
        if (d.AttachedTriggerIds != null)
        {
            foreach (var tid in d.AttachedTriggerIds)
            {
                if (!string.IsNullOrWhiteSpace(tid))
                    e.AttachedTriggerIds.Add(tid.Trim());
            }
        }
        e.TeleportRoom = d.TeleportRoom;
        e.Tx = d.Tx;
        e.Ty = d.Ty;
        e.HurtDps = d.HurtDps;
        e.Anim = d.Anim;
        e.Hue = d.Hue;
        // A missing tint stays null rather than becoming a colour.
        e.TintColor = d.TintColor?.ToColor();
        e.ColorReplacements.Clear();
        if (d.ColorReplacements != null)
        {
            foreach (var cr in d.ColorReplacements)
            {
                // A replacement missing either its From or its To colour is skipped, not partly
                // copied.
                if (cr?.From == null || cr.To == null)
                {
                    continue;
                }

                e.ColorReplacements.Add(
                    new ColorReplaceData
                    {
                        From = new ColorData { R = cr.From.R, G = cr.From.G, B = cr.From.B, A = cr.From.A },
                        To = new ColorData { R = cr.To.R, G = cr.To.G, B = cr.To.B, A = cr.To.A }
                    });
            }
        }

        return e;
    }
}
