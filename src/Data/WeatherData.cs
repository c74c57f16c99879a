/*
 * Weather settings: a list of effects (rain, snow, heat), each with its chance to start per
 * minute, its duration range in seconds and its intensity (rain and snow 1 to 12, heat 0 to 1).
 */
namespace Selvador.Data;

public sealed class WeatherData
{
    public List<WeatherEffectData> Effects { get; set; } = new();
}

public sealed class WeatherEffectData
{
    public WeatherType Type { get; set; }
    public bool Enabled { get; set; } = true;
    public float ChancePerMinute { get; set; }
    public float DurationMin { get; set; }
    public float DurationMax { get; set; }
    public int RainIntensity { get; set; }
    public int SnowIntensity { get; set; }
    public float HeatIntensity { get; set; }
}
