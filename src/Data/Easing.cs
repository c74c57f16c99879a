/*
 * Named easing curves for path and travel movement: maps progress t (clamped to 0..1) to eased
 * progress. Names are matched ignoring case and punctuation, with or without an "ease" prefix:
 * Linear, InQuad, OutQuad, InOutQuad, InSine, OutSine, InOutSine, InCubic, OutCubic, InOutCubic;
 * "EaseIn"/"EaseOut"/"EaseInOut" are the quadratic ones and "Logarithmic" rises fast then flattens.
 * An unknown name is linear.
 */
namespace Selvador;

public static class Easing
{
    public static float Apply(string name, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        string key = new string((name ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (key.StartsWith("ease"))
            key = key.Substring(4);
        return key switch
        {
            "in" or "inquad" => t * t,
            "out" or "outquad" => t * (2f - t),
            "inout" or "inoutquad" => t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t),
            "insine" => 1f - MathF.Cos(t * MathF.PI / 2f),
            "outsine" => MathF.Sin(t * MathF.PI / 2f),
            "inoutsine" => (1f - MathF.Cos(t * MathF.PI)) / 2f,
            "incubic" => t * t * t,
            "outcubic" => 1f - (1f - t) * (1f - t) * (1f - t),
            "inoutcubic" => t < 0.5f ? 4f * t * t * t : 1f - 4f * (1f - t) * (1f - t) * (1f - t),
            "log" or "logarithmic" => MathF.Log(1f + 9f * t) / MathF.Log(10f),
            _ => t
        };
    }
}
