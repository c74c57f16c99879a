/*
 * An empty weather snapshot type that room snapshots hold; it stores no values.
 */
namespace Selvador.Core
{
    public sealed class WeatherStateSnapshot
    {
    }
}
