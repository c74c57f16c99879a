/*
 * Lighting blend choices: none, darkening or lightening.
 */
namespace Selvador.World;

public enum LightingMode
{
    None,
    Darken,
    Lighten
}
