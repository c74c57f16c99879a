/*
 * Contract for bubble text: Measure sizes text within a maximum width, and Draw renders it into
 * bounds with a line-wrap width.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.DialogueBubbles
{
    public interface IBubbleTextRenderer
    {
        BubbleTextMetrics Measure(string text, int maxWidth);
        void Draw(SpriteBatch spriteBatch, string text, Rectangle bounds, Color color, int lineWrapWidth);
    }
}
