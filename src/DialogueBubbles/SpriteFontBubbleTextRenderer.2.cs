/*
 * Measures and draws word-wrapped bubble text with a SpriteFont and reports the width, height and
 * line count in a BubbleTextMetrics value. Measure and Draw share WrapText, which fits words by
 * their measured pixel width. Draw wraps again using the bounds width and centers both the block
 * and each line, so its layout matches Measure only when the bounds width equals the width given
 * to Measure.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.DialogueBubbles;

public readonly struct BubbleTextMetrics
{
    public readonly int Width;
    public readonly int Height;
    public readonly int Lines;

    public BubbleTextMetrics(int width, int height, int lines)
    {
        Width = width;
        Height = height;
        Lines = lines;
    }
}

public sealed class SpriteFontBubbleTextRenderer : IBubbleTextRenderer
{
    private readonly SpriteFont _font;
    private readonly int _lineSpacing;

    public SpriteFontBubbleTextRenderer(SpriteFont font)
    {
        _font = font;
        // Line spacing is copied once, so every line of a block advances by the font's
        // LineSpacing.
        _lineSpacing = font.LineSpacing;
    }

    public BubbleTextMetrics Measure(string text, int maxWidth)
    {
        List<string> lines = WrapText(text, maxWidth);

        int maxLineWidth = 0;
        foreach (string line in lines)
        {
            // The width is rounded up, so a fractional width such as 40.2 reserves 41 pixels.
            int lineWidth = (int)Math.Ceiling(_font.MeasureString(line).X);
            maxLineWidth = Math.Max(maxLineWidth, lineWidth);
        }

        int totalHeight = lines.Count * _lineSpacing;
        return new BubbleTextMetrics(maxLineWidth, totalHeight, lines.Count);
    }

    public void Draw(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color)
    {
        List<string> lines = WrapText(text, bounds.Width);
        int totalHeight = lines.Count * _lineSpacing;
        // Example: a bounds height of 100 with two lines at spacing 20 gives a block of 40 and a
        // top at Y + 30; a block taller than the bounds starts above Y.
        float y = bounds.Y + (bounds.Height - totalHeight) / 2f;

        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i];
            Vector2 measured = _font.MeasureString(line);
            float x = bounds.X + (bounds.Width - measured.X) / 2f;
            float lineY = y + (i * _lineSpacing);
            spriteBatch.DrawString(_font, line, new Vector2(x, lineY), color);
        }
    }

    private List<string> WrapText(string text, int maxWidth)
    {
        List<string> output = [];
        if (string.IsNullOrWhiteSpace(text))
        {
            output.Add(string.Empty);
            return output;
        }

        foreach (string raw in text.Replace("\r", string.Empty).Split('\n'))
        {
            string[] words = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                output.Add(string.Empty);
                continue;
            }

            string current = words[0];
            for (int i = 1; i < words.Length; i++)
            {
                string test = current + " " + words[i];
                // Words are joined while the joined line fits; a single word wider than maxWidth
                // stays unbroken and can go past it.
                if (_font.MeasureString(test).X <= maxWidth)
                {
                    current = test;
                    continue;
                }

                output.Add(current);
                current = words[i];
            }

            output.Add(current);
        }

        return output;
    }
}
