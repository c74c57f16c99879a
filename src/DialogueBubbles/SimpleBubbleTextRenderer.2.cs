/*
 * Measures bubble text using a fixed glyph width of 6 and a line step of 12, and wraps words by
 * character count.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.DialogueBubbles;

public sealed class SimpleBubbleTextRenderer : IBubbleTextRenderer
{
    private const int GlyphWidth = 6;
    private const int GlyphHeight = 10;
    private const int LineSpacing = 12;

    public BubbleTextMetrics Measure(string text, int maxWidth)
    {
        // Example: maxWidth 60 allows 10 characters per line, so "hello big world" wraps to "hello
        // big" and "world", which gives width 9 * 6 = 54, height 2 * 12 = 24 and 2 lines.
        List<string> lines = WrapText(text, maxWidth);
        int width = 0;
        foreach (string line in lines)
        {
            width = Math.Max(width, line.Length * GlyphWidth);
        }

        int height = Math.Max(1, lines.Count) * LineSpacing;
        return new BubbleTextMetrics(width, height, lines.Count);
    }

    public void Draw(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color)
    {
    }

    private List<string> WrapText(string text, int maxWidth)
    {
        List<string> output = [];
        // A width under one glyph still allows one character per line, so the limit never drops to
        // zero.
        int charsPerLine = Math.Max(1, maxWidth / GlyphWidth);
        if (string.IsNullOrWhiteSpace(text))
        {
            output.Add(string.Empty);
            return output;
        }

        // Removing carriage returns lets Windows line endings split on the newline alone. An empty
        // paragraph adds an empty line, and repeated spaces collapse to one.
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
                if (test.Length <= charsPerLine)
                {
                    current = test;
                    continue;
                }

                // A single word longer than the limit is never split and stays on a line of its
                // own.
                output.Add(current);
                current = words[i];
            }

            output.Add(current);
        }

        return output;
    }
}
