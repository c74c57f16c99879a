/*
 * Tile kinds, each pinned to an explicit number from 0 to 7.
 */
namespace Selvador.World
{
    public enum TileKind
    {
        Sprite = 0,
        Rect = 1,
        Ellipse = 2,
        Bezier = 3,
        Water = 4,
        Climbable = 5,
        Horizon = 6,
        Video = 7
    }
}
