/*
 * Adapts the game's BitmapFont to the bubble text renderer contract, always at font size 24.
 * Measure passes the caller's width straight to the font. Draw clamps the wrap width to at least
 * 1, measures again to center the wrapped block vertically, and offsets it horizontally by the
 * wrap width.
 */
using Selvador.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.DialogueBubbles;

/// <summary>
/// Renders bubble text using the game's authored 24px bitmap font.
/// </summary>
public sealed class BitmapFontBubbleTextRenderer : IBubbleTextRenderer
{
    private readonly BitmapFont _font;

    public BitmapFontBubbleTextRenderer(BitmapFont font)
    {
        _font = font;
    }

    public BubbleTextMetrics Measure(string text, int maxWidth)
    {
        var (width, height, lines) = _font.MeasureText(text, maxWidth, 24);
        return new BubbleTextMetrics(width, height, lines);
    }

    public void Draw(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, int lineWrapWidth)
    {
        var wrapWidth = Math.Max(1, lineWrapWidth);
        const byte baseFontSize = 24;
        
        // Measure text to calculate optimal centering
        var (_, textHeight, _) = _font.MeasureText(text, wrapWidth, baseFontSize);
        // The wrap column is centered, not the measured text: bounds X=10 and Width=100 with wrap
        // 80 give textX = 10 + 20/2 = 20.
        var textX = bounds.X + (bounds.Width - wrapWidth) / 2;
        var textY = bounds.Y + (bounds.Height - textHeight) / 2;
        
        _font.DrawString(
            spriteBatch,
            text,
            textX,
            textY,
            color,
            wrapWidth,
            baseFontSize,
            Color.Black,
            0);
    }
}
