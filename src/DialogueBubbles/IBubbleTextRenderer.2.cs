/*
 * Measures bubble text against a maximum width and draws it in a color inside given bounds with a
 * SpriteBatch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.DialogueBubbles;

public interface IBubbleTextRenderer
{
    BubbleTextMetrics Measure(string text, int maxWidth);
    void Draw(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color);
}
