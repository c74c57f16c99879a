/*
 * Weather kinds Rain, Snow and Heat, numbered 0 to 2 by order.
 */
namespace Selvador.Data
{
    public enum WeatherType
    {
        Rain,
        Snow,
        Heat
    }
}
