/*
 * Entity subtype with no extra members, chosen by EntityFactory whenever a record is pickable.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Core;

namespace Selvador.Entities;

public class ItemEntity : Entity
{
    public ItemEntity(string id, string name, string inf, string desc, int roomId, Vector2 position, Texture2D texture, Rectangle sourceRect)
        : base(id, name, inf, desc, roomId, position, texture, sourceRect) { }
}
