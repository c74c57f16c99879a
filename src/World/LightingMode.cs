/*
 * Lighting modes None, Darken and Lighten, pinned to 0, 1 and 2.
 */
namespace Selvador.World
{
    public enum LightingMode
    {
        None = 0,
        Darken = 1,
        Lighten = 2
    }
}
