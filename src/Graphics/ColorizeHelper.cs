/*
 * Recolours a base colour by multiplying it first by a pale colour made from a hue shift and then
 * by an optional tint. Hue shifts are wrapped into -180..180 degrees, moved back to 0..360, and
 * turned into RGB by the same HSV conversion that ColorFromHsv exposes.
 */
using System;
using Microsoft.Xna.Framework;

namespace Selvador.Graphics;

public static class ColorizeHelper
{
    /// <summary>
    /// Keeping saturation below 1 leaves every channel of the multiplier at least 0.65 (about 166
    /// of 255), so a shift tints rather than blacks out channels.
    /// </summary>
    private const float HueSaturation = 0.35f;

    public static Color ComposeColor(Color baseColor, float hueDegrees, Color? tintColor)
    {
        Color result = baseColor;
        float hue = NormalizeHue(hueDegrees);

        // A shift near zero, including full turns such as 360 that wrap to 0, skips the multiply,
        // so the base colour is kept exactly.
        if (Math.Abs(hue) > 0.001f)
        {
            result = Multiply(result, HueToMultiplier(hue));
        }

        if (tintColor.HasValue)
        {
            result = Multiply(result, tintColor.Value);
        }

        return result;
    }

    public static float NormalizeHue(float hueDegrees)
    {
        float wrapped = hueDegrees % 360f;
        // The C# remainder keeps the dividend's sign, so wrapped starts in (-360, 360); for
        // example 270 becomes -90 and -200 becomes 160.
        if (wrapped > 180f)
        {
            wrapped -= 360f;
        }
        else if (wrapped < -180f)
        {
            wrapped += 360f;
        }
        return wrapped;
    }

    public static Color Multiply(Color a, Color b)
    {
        // Multiplies two bytes and scales back to 0..255 with rounding: 255*255 gives 255 and
        // 128*128 gives 64.
        byte Mul(byte left, byte right) => (byte)((left * right + 127) / 255);
        return new Color(
            Mul(a.R, b.R),
            Mul(a.G, b.G),
            Mul(a.B, b.B),
            Mul(a.A, b.A));
    }

    public static Color ColorFromHsv(float hue, float saturation, float value)
    {
        return BuildColorFromHsv(hue, saturation, value);
    }

    private static Color HueToMultiplier(float hueDegrees)
    {
        float wrapped = hueDegrees;
        if (wrapped < 0f)
        {
            wrapped += 360f;
        }
        return BuildColorFromHsv(wrapped, HueSaturation, 1f);
    }

    private static Color BuildColorFromHsv(float hue, float saturation, float value)
    {
        saturation = Math.Clamp(saturation, 0f, 1f);
        value = Math.Clamp(value, 0f, 1f);
        // The double remainder maps any hue, negatives included, into [0, 360), so -30 becomes
        // 330.
        hue = (hue % 360f + 360f) % 360f;

        float c = value * saturation;
        float x = c * (1f - Math.Abs((hue / 60f % 2f) - 1f));
        float m = value - c;

        byte ToByte(float channel)
            => (byte)Math.Clamp((int)MathF.Round((channel + m) * 255f), 0, 255);

        float r1, g1, b1;
        if (hue < 60f)
        {
            r1 = c; g1 = x; b1 = 0f;
        }
        else if (hue < 120f)
        {
            r1 = x; g1 = c; b1 = 0f;
        }
        else if (hue < 180f)
        {
            r1 = 0f; g1 = c; b1 = x;
        }
        else if (hue < 240f)
        {
            r1 = 0f; g1 = x; b1 = c;
        }
        else if (hue < 300f)
        {
            r1 = x; g1 = 0f; b1 = c;
        }
        else
        {
            r1 = c; g1 = 0f; b1 = x;
        }

        byte r = ToByte(r1);
        byte g = ToByte(g1);
        byte b = ToByte(b1);

        return new Color(r, g, b);
    }
}
