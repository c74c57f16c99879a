/*
 * Wraps, measures and draws bubble text with a MonoGame SpriteFont, using the font's own pixel
 * widths and line spacing. Measure and Draw share the same WrapText, so a block drawn at the wrap
 * width used for measuring occupies the measured size.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.DialogueBubbles;

/// <summary>
/// Renders bubble text using an XNA SpriteFont (e.g. MonoGame Content Pipeline).
/// </summary>
public sealed class SpriteFontBubbleTextRenderer : IBubbleTextRenderer
{
    private readonly SpriteFont _font;
    private readonly int _lineSpacing;

    public SpriteFontBubbleTextRenderer(SpriteFont font)
    {
        _font = font;
        _lineSpacing = font.LineSpacing;
    }

    public BubbleTextMetrics Measure(string text, int maxWidth)
    {
        var lines = WrapText(text, maxWidth);
        var maxLineWidth = 0;
        foreach (var line in lines)
        {
            var w = (int)Math.Ceiling(_font.MeasureString(line).X);
            maxLineWidth = Math.Max(maxLineWidth, w);
        }

        // Height is the line count times the font's LineSpacing, so three lines at spacing 20
        // report 60 even if the glyphs are shorter.
        var height = lines.Count * _lineSpacing;
        return new BubbleTextMetrics(maxLineWidth, height, lines.Count);
    }

    public void Draw(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, int lineWrapWidth)
    {
        var wrapWidth = Math.Max(1, lineWrapWidth);
        var lines = WrapText(text, wrapWidth);
        var totalHeight = lines.Count * _lineSpacing;
        // The block is centered vertically. Y=0, Height=100, 3 lines at spacing 20 give startY 20
        // and lines at 20, 40 and 60.
        var startY = bounds.Y + (bounds.Height - totalHeight) / 2f;

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var lineSize = _font.MeasureString(line);
            // Each line is centered on its own width, so short lines sit in the middle rather than
            // aligned to the left.
            var x = bounds.X + (bounds.Width - lineSize.X) / 2f;
            var y = startY + i * _lineSpacing;
            spriteBatch.DrawString(_font, line, new Vector2(x, y), color);
        }
    }

    private List<string> WrapText(string text, int maxWidth)
    {
        var lines = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            lines.Add(string.Empty);
            return lines;
        }

        var paragraphs = text.Replace("\r", string.Empty).Split('\n');
        foreach (var paragraph in paragraphs)
        {
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                lines.Add(string.Empty);
                continue;
            }

            var current = words[0];
            for (var i = 1; i < words.Length; i++)
            {
                var candidate = current + " " + words[i];
                // Whole candidate lines are measured in pixels, so kerning and glyph widths decide
                // the break rather than character counts.
                var w = _font.MeasureString(candidate).X;
                // A single word wider than maxWidth is never split; it stays on its own line and
                // overflows.
                if (w <= maxWidth)
                    current = candidate;
                else
                {
                    lines.Add(current);
                    current = words[i];
                }
            }

            lines.Add(current);
        }

        return lines;
    }
}
