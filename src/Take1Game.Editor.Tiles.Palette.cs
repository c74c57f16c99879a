/*
 * Draws the editor's tile-sheet dropdown and, beneath it, a grid preview of one sheet's sprites.
 * The button is always drawn, and the list of sheet names only while the dropdown is open. Both
 * the list and the preview swap the graphics device scissor rectangle for clipping and restore the
 * previous one afterwards. The preview reads shared state for which sheet it shows and how far it
 * is scrolled.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador;

public partial class Take1Game
{
    private void DrawTilesDropdown()
    {
        if (_pixel == null)
        {
            return;
        }

        Rectangle buttonRect = GetTilesDropdownButtonRect();
        _spriteBatch.Draw(_pixel, buttonRect, Color.Black * 0.85f);
        DrawRectOutline(buttonRect, Color.White * 0.6f);
        DrawEditorText("Tiles", new Vector2(buttonRect.X + 6, buttonRect.Y + 6), Color.White);

        if (!_tilesDropdownOpen)
        {
            return;
        }

        Rectangle listRect = GetTilesDropdownListRect();
        _spriteBatch.Draw(_pixel, listRect, Color.Black * 0.9f);
        DrawRectOutline(listRect, Color.White * 0.6f);
        var entries = GetTilesDropdownItemLayout(listRect);
        // The scissor is inset one pixel on each side so entry text never covers the list outline.
        // The earlier rectangle is saved here and restored after the entries.
        Rectangle previousScissor = GraphicsDevice.ScissorRectangle;
        Rectangle listScissor = new Rectangle(
            listRect.X + 1,
            listRect.Y + 1,
            listRect.Width - 2,
            listRect.Height - 2);
        GraphicsDevice.ScissorRectangle = listScissor;
        foreach (var entry in entries)
        {
            string source = entry.Name;
            Rectangle rect = entry.Rect;
            // Entries lying wholly outside the list interior, such as those scrolled past, are
            // skipped. Partly visible entries are drawn and cut off by the scissor.
            if (rect.Bottom <= listRect.Top + 1 || rect.Top >= listRect.Bottom - 1)
            {
                continue;
            }

            bool isPaletteOpen = IsPaletteOpen(source);
            // Hover takes priority: a hovered sheet is light blue even when its palette is open,
            // an open one is yellow, and all others are white. Names are matched ignoring case.
            Color color = _tilesDropdownHoverSource != null &&
                          source.Equals(_tilesDropdownHoverSource, StringComparison.OrdinalIgnoreCase)
                ? Color.LightBlue
                : isPaletteOpen
                    ? Color.Yellow
                    : Color.White;
            DrawEditorText(source, new Vector2(rect.X + 4, rect.Y + 1), color);
        }
        GraphicsDevice.ScissorRectangle = previousScissor;

        DrawTilesPreviewWindow();
    }

    private void DrawTilesPreviewWindow()
    {
        // Nothing is drawn unless the preview is open, has a source, and that source maps to at
        // least one sprite.
        if (!_tilesPreviewOpen || _tilesPreviewSource == null || _pixel == null)
        {
            return;
        }

        if (!_editorSpritesBySource.TryGetValue(_tilesPreviewSource, out var sprites) || sprites.Count == 0)
        {
            return;
        }

        Rectangle previewRect = GetTilesPreviewRect();
        Rectangle headerRect = new Rectangle(previewRect.X, previewRect.Y, previewRect.Width, 20);
        Rectangle listRect = GetTilesPreviewContentRect(previewRect);
        Rectangle previousScissor = GraphicsDevice.ScissorRectangle;

        _spriteBatch.Draw(_pixel, previewRect, Color.Black * 0.75f);
        _spriteBatch.Draw(_pixel, headerRect, Color.Black * 0.9f);
        DrawRectOutline(previewRect, Color.White * 0.6f);
        DrawEditorText(_tilesPreviewSource, new Vector2(previewRect.X + 6, previewRect.Y + 2), Color.White);

        int cellSize = GetPaletteCellSize(_tilesPreviewSource);
        // Cells fill each row left to right, and at least one column is kept even when the list is
        // narrower than a cell. For example, a width of 200 and a cell of 36 give 5 columns, so
        // sprite 12 lands in row 2, column 2, at X+72 and Y+72 minus the scroll.
        int columns = Math.Max(1, listRect.Width / cellSize);

        GraphicsDevice.ScissorRectangle = listRect;

        for (int i = 0; i < sprites.Count; i++)
        {
            int row = i / columns;
            int col = i % columns;
            int itemX = listRect.X + col * cellSize;
            int itemY = listRect.Y + row * cellSize - _tilesPreviewScroll;
            Rectangle cellRect = new Rectangle(itemX, itemY, cellSize, cellSize);

            // Only cells completely outside the list area are skipped; the strict comparisons keep
            // cells that merely touch an edge.
            if (cellRect.Right < listRect.Left || cellRect.Left > listRect.Right ||
                cellRect.Bottom < listRect.Top || cellRect.Top > listRect.Bottom)
            {
                continue;
            }

            var sprite = sprites[i];
            // Each sprite is centred in its cell at its own size and drawn from the shared tiles
            // texture through its source rectangle.
            int drawX = itemX + (cellSize - sprite.Width) / 2;
            int drawY = itemY + (cellSize - sprite.Height) / 2;
            Rectangle drawRect = new Rectangle(drawX, drawY, sprite.Width, sprite.Height);
            _spriteBatch.Draw(GetTextureOrThrow("Textures/tiles"), drawRect, sprite.SourceRect, Color.White);
        }

        GraphicsDevice.ScissorRectangle = previousScissor;
    }
}
