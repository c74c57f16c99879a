/*
 * Tile skew easing curves; only Linear is pinned to 0, so the rest take consecutive values in
 * declared order.
 */
namespace Selvador.World
{
    public enum TileSkewEasing
    {
        Linear = 0,
        Linear2,
        Linear3,
        Linear4,
        Linear5,
        Linear6,
        Linear8,
        Linear10,
        Logarithmic,
        EaseIn,
        EaseOut,
        EaseInOut
    }
}
