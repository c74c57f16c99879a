/*
 * Try-style lookup of a sprite definition by integer id.
 */
using Selvador.Data;

namespace Selvador.UI
{
    public delegate bool TryGetSpriteById(int id, out SpriteDefinition sprite);
}
