/*
 * Kinds of world tile, from sprites and shapes to water, climbables, horizon and video.
 */
namespace Selvador.World;

public enum TileKind
{
    Sprite,
    Rect,
    Ellipse,
    Bezier,
    Water,
    Climbable,
    Horizon,
    Video
}
