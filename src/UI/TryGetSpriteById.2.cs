/*
 * Lookup delegate that reports whether a sprite exists for an id and hands it back through the out
 * parameter, which may be null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;

namespace Selvador.UI;

public delegate bool TryGetSpriteById(int id, out SpriteDefinition? sprite);
