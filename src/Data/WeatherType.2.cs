/*
 * Enumerates the available weather effects.
 */
namespace Selvador.Data;

public enum WeatherType
{
    Rain,
    Snow,
    Heat
}
