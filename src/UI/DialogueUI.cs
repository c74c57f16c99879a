/*
 * Draws the current dialogue line as a translucent, white-bordered box along the bottom of the
 * virtual screen, with the speaker name in yellow and the line text in white below it. It draws
 * nothing while no dialogue line is active, and without a font it draws only the box.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Graphics;

namespace Selvador.UI
{
    public sealed class DialogueUI
    {
        private readonly Texture2D _pixel;
        private readonly DialogueSystem _dialogue;
        private readonly BitmapFont? _font;

        public DialogueUI(Texture2D pixel, DialogueSystem dialogue, BitmapFont? font = null)
        {
            _pixel = pixel;
            _dialogue = dialogue;
            _font = font;
        }

        public void Draw(SpriteBatch spriteBatch, int virtualWidth, int virtualHeight, string? language = null)
        {
            if (!_dialogue.IsActive || _dialogue.CurrentLine == null) return;

            // The box keeps an 8-pixel margin and is 52 pixels tall; for a 320×180 virtual screen
            // it spans x 8–312 and y 120–172.
            var box = new Rectangle(8, virtualHeight - 60, virtualWidth - 16, 52);
            spriteBatch.Draw(_pixel, box, Color.Black * 0.75f);
            // The border is four 1-pixel strips stretched from the single-pixel texture.
            spriteBatch.Draw(_pixel, new Rectangle(box.X, box.Y, box.Width, 1), Color.White);
            spriteBatch.Draw(_pixel, new Rectangle(box.X, box.Bottom - 1, box.Width, 1), Color.White);
            spriteBatch.Draw(_pixel, new Rectangle(box.X, box.Y, 1, box.Height), Color.White);
            spriteBatch.Draw(_pixel, new Rectangle(box.Right - 1, box.Y, 1, box.Height), Color.White);

            var line = _dialogue.CurrentLine;
            var lang = language ?? "ENGLISH";
            // A missing speaker or text becomes an empty string, so the draw calls always get a
            // string.
            var speaker = line.GetSpeaker(lang) ?? string.Empty;
            var text = line.GetText(lang) ?? string.Empty;

            var speakerPos = new Vector2(box.X + 6, box.Y + 4);
            var textPos = new Vector2(box.X + 6, box.Y + 22);
            _font?.DrawString(spriteBatch, speaker, speakerPos.X, speakerPos.Y, Color.Yellow);
            // The final width argument is the box width less the 6-pixel inset on each side,
            // matching the X offset of the text.
            _font?.DrawString(spriteBatch, text, textPos.X, textPos.Y, Color.White, box.Width - 12);
        }
    }
}
