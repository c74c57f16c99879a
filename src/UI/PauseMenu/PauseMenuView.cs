/*
 * Draws the pause menu over the play area with the bitmap fonts it is given: a title, the rows of
 * the main menu or of the open submenu (six save slots, the time played, or the Settings values)
 * with a pulsing bar behind the selected row, the selected Load slot's screenshot, and a key hint
 * in the small font. The caller has begun the sprite batch, clipped to the play area.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Graphics;
using Selvador.SaveLoad;

namespace Selvador.UI.PauseMenu
{
    public sealed class PauseMenuView
    {
        private readonly BitmapFont _font;
        private readonly BitmapFont? _smallFont;
        private readonly Rectangle _area;
        private readonly int _lineHeight;

        public PauseMenuView(BitmapFont font, Rectangle gameplayRect, int virtualWidth, int virtualHeight, BitmapFont? smallFont)
        {
            _font = font;
            _smallFont = smallFont;
            // The drawing area is the play area clipped to the virtual screen, so a play area of
            // 400x300 on a 320x240 screen is drawn in (0,0,320,240).
            _area = Rectangle.Intersect(gameplayRect, new Rectangle(0, 0, virtualWidth, virtualHeight));
            // Rows are one glyph cell tall plus a 4 px gap.
            _lineHeight = font.GlyphCellHeight + 4;
        }

        /// <summary>
        /// Builds the title, rows, highlighted row and hint for the current submenu, then draws
        /// them top-down: the title, the rows, then the Load preview and the hint. Only the preview
        /// and the hint are placed from the area's bottom edge.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, PauseMenuState state, GameOptionsData options, double totalSeconds,
            Texture2D? loadSlotPreview, SaveLoadService.SlotInfo[]? saveSlots, Texture2D? pixel, RasterizerState rasterizerState)
        {
            string title;
            var rows = new List<string>();
            // The highlighted row defaults to the submenu row; the main menu uses MainIndex
            // instead, and Stats uses -1 so no row is highlighted.
            int selected = state.SubmenuIndex;
            string hint = "UP/DOWN MOVE  JUMP SELECT  ESC BACK";
            switch (state.Submenu)
            {
                case PauseSubmenuKind.None:
                    title = "PAUSED";
                    rows.AddRange(PauseMenuConstants.MainMenuItems);
                    selected = state.MainIndex;
                    hint = "UP/DOWN MOVE  JUMP SELECT  ESC RESUME";
                    break;
                case PauseSubmenuKind.Save:
                case PauseSubmenuKind.Load:
                    title = state.Submenu == PauseSubmenuKind.Save ? "SAVE GAME" : "LOAD GAME";
                    for (int i = 0; i < SaveLoadService.SlotCount; i++)
                    {
                        // A null or shorter slot array shows the missing slots as EMPTY.
                        var slot = saveSlots != null && i < saveSlots.Length ? saveSlots[i] : null;
                        rows.Add(slot is { Exists: true } ? $"SLOT {i + 1}  {slot.SavedAt:dd/MM HH:mm}" : $"SLOT {i + 1}  EMPTY");
                    }
                    break;
                case PauseSubmenuKind.Stats:
                    title = "STATS";
                    // The backslashes escape the colons, which TimeSpan custom formats treat as
                    // literals only when escaped.
                    rows.Add($"TIME PLAYED  {TimeSpan.FromSeconds(totalSeconds):hh\\:mm\\:ss}");
                    selected = -1;
                    hint = "ESC BACK";
                    break;
                // The default case covers Settings and any other submenu value.
                default:
                    title = "SETTINGS";
                    rows.Add($"MUSIC VOLUME  < {options.MusicVolume} >");
                    rows.Add($"SFX VOLUME  < {options.SfxVolume} >");
                    rows.Add($"LANGUAGE  < {options.Language} >");
                    hint = "UP/DOWN MOVE  LEFT/RIGHT CHANGE  ESC BACK";
                    break;
            }

            int y = _area.Y + 6;
            _font.DrawString(spriteBatch, title, _area.Center.X - _font.MeasureText(title).Width / 2, y, Color.Yellow);
            // Rows start one line plus 4 px below the title, which sits 6 px below the area's top.
            y += _lineHeight + 4;

            int rowX = _area.X + 24;
            int rowsTop = y;
            // This tracks the right edge of the widest row, so the Load preview is placed clear of
            // every row.
            int rowsRight = rowX;
            for (int i = 0; i < rows.Count; i++)
            {
                int width = _font.MeasureText(rows[i]).Width;
                rowsRight = Math.Max(rowsRight, rowX + width);
                // Without a pixel texture, the selected row shows only its yellow text.
                if (i == selected && pixel != null)
                {
                    // The bar's alpha swings between 0.1 and 0.3, one cycle about every 1.05 s
                    // (2π/6).
                    float pulse = 0.2f + 0.1f * (float)Math.Sin(totalSeconds * 6.0);
                    // The bar reaches 6 px past the text on each side and starts 2 px above it.
                    spriteBatch.Draw(pixel, new Rectangle(rowX - 6, y - 2, width + 12, _lineHeight), Color.White * pulse);
                }
                _font.DrawString(spriteBatch, rows[i], rowX, y, i == selected ? Color.Yellow : Color.White);
                y += _lineHeight;
            }

            if (state.Submenu == PauseSubmenuKind.Load && loadSlotPreview != null)
            {
                // The screenshot keeps its aspect ratio in the space right of the slot rows.
                int previewX = rowsRight + 16;
                int maxWidth = _area.Right - 8 - previewX;
                int maxHeight = _area.Bottom - rowsTop - 20;
                // The smaller of the two ratios fits both limits: a 320x180 shot with 160x120 free
                // gives 0.5 and 0.67, so it is drawn at 160x90.
                float scale = Math.Min((float)maxWidth / loadSlotPreview.Width, (float)maxHeight / loadSlotPreview.Height);
                spriteBatch.Draw(loadSlotPreview, new Rectangle(previewX, rowsTop,
                    (int)(loadSlotPreview.Width * scale), (int)(loadSlotPreview.Height * scale)), Color.White);
            }

            // The hint uses the main font when no small font was given and sits 4 px above the
            // area's bottom.
            var hintFont = _smallFont ?? _font;
            hintFont.DrawString(spriteBatch, hint, _area.Center.X - hintFont.MeasureText(hint).Width / 2,
                _area.Bottom - hintFont.GlyphCellHeight - 4, Color.LightGray);
        }
    }
}
