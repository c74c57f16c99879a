/*
 * Measures bubble text on a fixed grid instead of a real font, so balloon sizes can be computed
 * without graphics resources. Every character is 6 pixels wide and every line takes 12, and
 * wrapping breaks on spaces by character count.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.DialogueBubbles;

/// <summary>
/// Minimal text renderer used as a baseline. It wraps text and produces
/// measurable bounds so balloon sizing/placement can be tested, but draws nothing.
/// </summary>
public sealed class SimpleBubbleTextRenderer : IBubbleTextRenderer
{
    private const int GlyphWidth = 6;
    private const int GlyphHeight = 10;
    private const int LineSpacing = 12;

    public BubbleTextMetrics Measure(string text, int maxWidth)
    {
        var lines = WrapText(text, maxWidth);
        var maxLineWidth = 0;
        foreach (var line in lines)
            maxLineWidth = Math.Max(maxLineWidth, line.Length * GlyphWidth);

        var height = Math.Max(1, lines.Count) * LineSpacing;
        return new BubbleTextMetrics(maxLineWidth, height, lines.Count);
    }

    public void Draw(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, int lineWrapWidth)
    {
    }

    private List<string> WrapText(string text, int maxWidth)
    {
        var lines = new List<string>();
        var maxChars = Math.Max(1, maxWidth / GlyphWidth);
        // Null or whitespace-only text still yields one empty line, so Measure reports width 0,
        // height 12 and 1 line.
        if (string.IsNullOrWhiteSpace(text))
        {
            lines.Add(string.Empty);
            return lines;
        }

        var paragraphs = text.Replace("\r", string.Empty).Split('\n');
        foreach (var paragraph in paragraphs)
        {
            // Runs of spaces collapse, but a blank paragraph keeps an empty line so the vertical
            // spacing survives.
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
                // A word longer than the budget is never split; it sits alone on a line wider than
                // maxWidth.
                if (candidate.Length <= maxChars)
                {
                    current = candidate;
                }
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
