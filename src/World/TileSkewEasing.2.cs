/*
 * Easing choices for tile skew: several linear variants plus logarithmic and ease-in, ease-out and
 * ease-in-out curves.
 */
namespace Selvador.World;

public enum TileSkewEasing
{
    Linear,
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
