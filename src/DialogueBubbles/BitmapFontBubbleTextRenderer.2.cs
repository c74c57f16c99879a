/*
 * Adapts a BitmapFont to the bubble text renderer interface. Measure returns the width, height and
 * line count from MeasureText, and Draw renders at the top-left corner of the bounds, passing the
 * bounds width and the same 24 argument that Measure uses.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Graphics;

namespace Selvador.DialogueBubbles;

public sealed class BitmapFontBubbleTextRenderer : IBubbleTextRenderer
{
    private readonly BitmapFont _font;

    public BitmapFontBubbleTextRenderer(BitmapFont font)
    {
        _font = font;
    }

    public BubbleTextMetrics Measure(string text, int maxWidth)
    {
        (int width, int height, int lines) = _font.MeasureText(text, maxWidth, 24);
        return new BubbleTextMetrics(width, height, lines);
    }

    public void Draw(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color)
    {
        _font.DrawString(spriteBatch, text, bounds.X, bounds.Y, color, bounds.Width, 24, Color.Black, 0);
    }
}
