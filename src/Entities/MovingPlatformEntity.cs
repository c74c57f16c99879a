/*
 * Entity subtype that adds no members and hands every constructor argument unchanged to Entity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Entities;

public class MovingPlatformEntity : Entity
{
    public MovingPlatformEntity(string id, string name, string inf, string desc, int roomId, Vector2 position, Texture2D texture, Rectangle sourceRect)
        : base(id, name, inf, desc, roomId, position, texture, sourceRect) { }
}
