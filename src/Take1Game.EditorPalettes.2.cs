/*
 * Handles the editor's floating palette windows and the quick palette: their layout rectangles,
 * scroll limits, dragging and resizing, hover previews and the mapping of a click to a sprite
 * cell. Palette windows live in _editorPaletteWindows, where list order is stacking order: hit
 * tests search from the end and BringPaletteToFront moves a window to the end. Each window is
 * copied out of the list, changed, and written back at the same index. _activePaletteIndex points
 * into that list and must be shifted when windows are removed. SaveEditorDataIfChanged stores the
 * editor layout in Data/editor.json when it changes, and DrawVisibleRooms draws every room cell in
 * view around the edited room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Editor;
using Selvador.Entities;
using Selvador.Gameplay;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Limits _quickPaletteScroll to 0..maxScroll, where maxScroll is how far the sprite grid
        /// is taller than the content area. For example, 10 sprites with a content width of 100 and
        /// a 32 px cell give 3 columns and ceil(10/3) = 4 rows, so 128 px of content; with a 90 px
        /// content height, maxScroll is 38.
        /// </summary>
        private void ClampQuickPaletteScroll()
        {
            var bounds = GetQuickPaletteRect();
            var content = GetQuickPaletteContentRect(bounds);
            int cellSize = GetQuickPaletteCellSize();
            int cols = Math.Max(1, content.Width / cellSize);
            // The float division lets Ceiling count a partly filled last row; with integer
            // division, 10/3 would give 3 rows and the last sprite could not be scrolled into
            // view.
            int rows = (int)Math.Ceiling(_quickPaletteSprites.Count / (float)cols);
            int contentHeight = rows * cellSize;
            int maxScroll = Math.Max(0, contentHeight - content.Height);
            _quickPaletteScroll = Math.Clamp(_quickPaletteScroll, 0, maxScroll);
        }

        /// <summary>
        /// Returns true while the active palette window is being dragged or resized, so the caller
        /// treats the mouse input as used; it returns false when no valid window is active or that
        /// window is in neither state. On button release the state flag is cleared and the active
        /// index is reset to -1.
        /// </summary>
        private bool UpdatePaletteDragOrResize(Point pos, MouseState mouse)
        {
            if (_activePaletteIndex < 0 || _activePaletteIndex >= _editorPaletteWindows.Count)
            {
                return false;
            }

            int index = _activePaletteIndex;
            var window = _editorPaletteWindows[index];

            if (window.Dragging)
            {
                if (mouse.LeftButton == ButtonState.Released)
                {
                    window.Dragging = false;
                }
                else
                {
                    // The offset is the total mouse movement since the drag began, added to the
                    // bounds saved at that moment, so rounding or missed frames cannot build up
                    // drift.
                    var delta = new Point(
                        mouse.X - window.DragStartScreenPos.X,
                        mouse.Y - window.DragStartScreenPos.Y);
                    int newX = window.DragStartBounds.X + delta.X;
                    int newY = window.DragStartBounds.Y + delta.Y;
                    window.Bounds = new Rectangle(
                        newX,
                        newY,
                        window.Bounds.Width,
                        window.Bounds.Height);
                }

                // The changed copy goes back into the list first, so a cleared Dragging flag is
                // kept before the active index is dropped below.
                _editorPaletteWindows[index] = window;
                if (mouse.LeftButton == ButtonState.Released)
                {
                    _activePaletteIndex = -1;
                }
                return true;
            }

            if (window.Resizing)
            {
                if (mouse.LeftButton == ButtonState.Released)
                {
                    window.Resizing = false;
                }
                else
                {
                    // The new size is the start size plus the mouse movement, never less than 140
                    // by 120. For example, a 260 px start width with the mouse moved 200 px left
                    // gives 60, which is clamped to 140.
                    int width = Math.Max(140, window.ResizeStartSize.X + (pos.X - window.ResizeStartMouse.X));
                    int height = Math.Max(120, window.ResizeStartSize.Y + (pos.Y - window.ResizeStartMouse.Y));
                    window.Bounds = new Rectangle(window.Bounds.X, window.Bounds.Y, width, height);
                    // A different width changes the column count and so the grid height, which can
                    // lower the largest valid scroll; the scroll is clamped again here.
                    ClampPaletteScroll(ref window);
                }

                _editorPaletteWindows[index] = window;
                if (mouse.LeftButton == ButtonState.Released)
                {
                    _activePaletteIndex = -1;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works like UpdatePaletteDragOrResize, but for the single quick palette, whose state is
        /// held in fields. On release it calls SaveEditorDataIfChanged, which stores the new bounds
        /// only if they differ from those last saved.
        /// </summary>
        private bool UpdateQuickPaletteDragOrResize(Point pos, MouseState mouse)
        {
            if (!_quickPaletteDragging && !_quickPaletteResizing)
            {
                return false;
            }

            if (_quickPaletteDragging)
            {
                if (mouse.LeftButton == ButtonState.Released)
                {
                    _quickPaletteDragging = false;
                    SaveEditorDataIfChanged();
                }
                else
                {
                    // Subtracting the grab offset keeps the same point of the palette under the
                    // cursor while it moves.
                    int newX = pos.X - _quickPaletteDragOffset.X;
                    int newY = pos.Y - _quickPaletteDragOffset.Y;
                    _quickPaletteBounds = new Rectangle(newX, newY, _quickPaletteBounds.Width, _quickPaletteBounds.Height);
                }
                return true;
            }

            if (_quickPaletteResizing)
            {
                if (mouse.LeftButton == ButtonState.Released)
                {
                    _quickPaletteResizing = false;
                    SaveEditorDataIfChanged();
                }
                else
                {
                    // Same 140 by 120 minimum as the palette windows; the scroll is clamped
                    // afterwards because the grid may now be shorter than the old scroll.
                    int width = Math.Max(140, _quickPaletteResizeStartSize.X + (pos.X - _quickPaletteResizeStartMouse.X));
                    int height = Math.Max(120, _quickPaletteResizeStartSize.Y + (pos.Y - _quickPaletteResizeStartMouse.Y));
                    _quickPaletteBounds = new Rectangle(_quickPaletteBounds.X, _quickPaletteBounds.Y, width, height);
                    ClampQuickPaletteScroll();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scrolls the topmost palette window under the cursor, and only when the cursor is inside
        /// its content area, not its header or margin. Each wheel event moves one PaletteScrollStep
        /// whatever the size of the delta.
        /// </summary>
        private bool TryScrollPaletteWindow(Point pos, int wheelDelta)
        {
            int index = GetPaletteWindowIndexAt(pos);
            if (index < 0)
            {
                return false;
            }

            var window = _editorPaletteWindows[index];
            if (!GetPaletteContentRect(window).Contains(pos))
            {
                return false;
            }

            // A positive wheel delta (wheel turned up) lowers the scroll and moves the view up.
            window.Scroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
            ClampPaletteScroll(ref window);
            _editorPaletteWindows[index] = window;
            return true;
        }

        /// <summary>
        /// Updates the hovered sprite name of every window, not only the one under the cursor, so
        /// windows the cursor has left lose their stale hover name.
        /// </summary>
        private void UpdatePaletteHover(Point pos)
        {
            for (int i = 0; i < _editorPaletteWindows.Count; i++)
            {
                var window = _editorPaletteWindows[i];
                if (TryGetPaletteWindowSprite(window, pos, out var tile))
                {
                    window.HoverSpriteName = tile.Name;
                }
                else
                {
                    window.HoverSpriteName = null;
                }

                _editorPaletteWindows[i] = window;
            }
        }

        /// <summary>
        /// Picks the sprite to preview under the cursor, checking sources in a fixed order: palette
        /// windows first, then the tiles preview panel, then the quick palette, which counts only
        /// in Select mode. The preview is cleared first, so it disappears when none of them hits.
        /// </summary>
        private void UpdateTileHoverPreview(Point pos)
        {
            _editorTileHoverPreviewSprite = null;

            int windowIndex = GetPaletteWindowIndexAt(pos);
            if (windowIndex >= 0)
            {
                var window = _editorPaletteWindows[windowIndex];
                if (TryGetPaletteWindowSprite(window, pos, out var hoverSprite))
                {
                    _editorTileHoverPreviewSprite = hoverSprite;
                    _editorTileHoverPreviewMousePos = pos;
                    return;
                }
            }

            if (_tilesPreviewOpen)
            {
                var previewRect = GetTilesPreviewRect();
                if (previewRect.Contains(pos) && TryGetTilesPreviewSprite(pos, out var previewSprite))
                {
                    _editorTileHoverPreviewSprite = previewSprite;
                    _editorTileHoverPreviewMousePos = pos;
                    return;
                }
            }

            if (_editorMode == EditorPlacementMode.Select)
            {
                var quickRect = GetQuickPaletteRect();
                if (quickRect.Contains(pos) && TryGetQuickPaletteSprite(pos, out var quickSprite))
                {
                    _editorTileHoverPreviewSprite = quickSprite;
                    _editorTileHoverPreviewMousePos = pos;
                }
            }
        }

        /// <summary>
        /// Turns a click into a sprite by using the same grid layout as the scroll clamping. For
        /// example, with the content at (106,120), a 32 px cell, 7 columns, a click at (170,150)
        /// and a scroll of 64, contentX is 64 and contentY is 94, giving column 2, row 2 and index
        /// 2*7+2 = 16.
        /// </summary>
        private void SelectPaletteTile(PaletteWindow window, Point pos)
        {
            var sprites = GetSortedPaletteSprites(window);
            if (sprites.Count == 0)
            {
                return;
            }

            var content = GetPaletteContentRect(window);
            int cellSize = GetPaletteCellSize(window.Source);
            int cols = Math.Max(1, content.Width / cellSize);
            int contentX = pos.X - content.X;
            // The scroll is added because the grid row under the cursor is offset by how far the
            // window has scrolled.
            int contentY = pos.Y - content.Y + window.Scroll;
            int col = contentX / cellSize;
            int row = contentY / cellSize;
            int index = row * cols + col;
            // col >= cols catches clicks in the strip at the right edge that is narrower than a
            // full cell; the index checks reject empty cells past the last sprite, such as in a
            // partly filled last row.
            if (col >= cols || index < 0 || index >= sprites.Count)
            {
                return;
            }

            var selected = sprites[index];
            _editorSelectedSprite = selected;
            _editorTileTool = EditorTileTool.Sprite;
            // The editor index is updated only when the sprite is found in _editorSprites;
            // otherwise the previous index stays.
            int editorIndex = _editorSprites.IndexOf(selected);
            if (editorIndex >= 0)
            {
                _editorSelectedIndex = editorIndex;
            }

            // When the animated entity editor is visible in Select mode and its apply-sprite mode
            // is on, the picked sprite is also handed to it. If it is applied to the selected
            // entity, that entity's animation cache is rebuilt and its active animation is set
            // again so the change shows, and the editor is marked dirty.
            if (_editorMode == EditorPlacementMode.Select && _animatedEntityEditor != null && _editorSelectedSprite != null
                && _visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor))
            {
                if (_animatedEntityEditor.ApplySpriteMode && _animatedEntityEditor.ApplyPaletteSprite(_editorSelectedSprite, _selectedAnimatedEntity))
                {
                    if (_animatedEntityEditor.EditSelected && _selectedAnimatedEntity != null)
                    {
                        _selectedAnimatedEntity.RebuildAnimationCache();
                        _selectedAnimatedEntity.SetActiveAnimation(_selectedAnimatedEntity.Data.ActiveAnimationId);
                    }
                    _editorDirty = true;
                }
            }

            // The placement drag starts after the selection is made, so it uses the sprite just
            // picked.
            StartPalettePlacementDrag();
        }

        /// <summary>
        /// Opens a palette for a sprite source; the source is matched without regard to case, so a
        /// source that is already open is brought to the front rather than opened twice. New
        /// windows cascade: each open window shifts the next one by PaletteHeaderHeight on both
        /// axes. For example, with 2 windows open and a 20 px header, the new window is 40 px
        /// further right and sits at y = 94 + 40 = 134.
        /// </summary>
        private void OpenPaletteWindow(string source)
        {
            int existing = _editorPaletteWindows.FindIndex(w => w.Source.Equals(source, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                BringPaletteToFront(existing);
                return;
            }

            // The start x avoids the tiles dropdown area and, when the tiles preview is open, its
            // right edge plus a 6 px gap.
            int x = GetTilesDropdownSafeAreaWidth();
            if (_tilesPreviewOpen)
            {
                var previewRect = GetTilesPreviewRect();
                x = Math.Max(x, previewRect.Right + 6);
            }

            x += _editorPaletteWindows.Count * PaletteHeaderHeight;
            int y = 94 + _editorPaletteWindows.Count * PaletteHeaderHeight;
            var window = new PaletteWindow
            {
                Source = source,
                Bounds = new Rectangle(x, y, 260, TilesPreviewHeight),
                Scroll = 0
            };
            _editorPaletteWindows.Add(window);
        }

        private bool IsPaletteOpen(string source)
        {
            return _editorPaletteWindows.Any(w => w.Source.Equals(source, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Opens the palette for the sheet that a placed tile's sprite comes from and selects that
        /// sprite there; it does nothing for a null tile or a tile whose sprite cannot be resolved.
        /// </summary>
        private void OpenTilesheetForTile(TileInstance tile)
        {
            if (tile == null)
            {
                return;
            }

            if (!TryGetTileSprite(tile, out var sprite))
            {
                return;
            }

            OpenPaletteWindow(sprite.Source);
            SetEditorSelectedSprite(sprite);
        }

        /// <summary>
        /// The content area lies inside a 6 px margin below the header, then shrinks 1 px on each
        /// side. For example, bounds (100,50,260,300) with a 20 px header give (106,76,248,262),
        /// which becomes (107,77,246,260).
        /// </summary>
        private Rectangle GetPaletteContentRect(PaletteWindow window)
        {
            int x = window.Bounds.X + 6;
            int y = window.Bounds.Y + PaletteHeaderHeight + 6;
            int width = Math.Max(1, window.Bounds.Width - 12);
            int height = Math.Max(1, window.Bounds.Height - PaletteHeaderHeight - 12);
            var rect = new Rectangle(x, y, width, height);
            rect.Inflate(-1, -1);
            return rect;
        }

        /// <summary>
        /// A 10 px square in the window's bottom-right corner, inside the bounds.
        /// </summary>
        private Rectangle GetPaletteResizeHandleRect(PaletteWindow window)
        {
            return new Rectangle(window.Bounds.Right - 10, window.Bounds.Bottom - 10, 10, 10);
        }

        /// <summary>
        /// A square 8 px smaller than the header height, inset 4 px from the top and right edges,
        /// so it sits centred in the header height.
        /// </summary>
        private Rectangle GetPaletteCloseRect(PaletteWindow window)
        {
            int size = PaletteHeaderHeight - 8;
            return new Rectangle(window.Bounds.Right - size - 4, window.Bounds.Y + 4, size, size);
        }

        /// <summary>
        /// Sets up the default quick palette position the first time the stored bounds have a zero
        /// width or height: 8 px from the right edge, just below the tile info panel. If that would
        /// run past the bottom 6 px margin, it moves up but never above y = 70. The result is
        /// written to _quickPaletteBounds, so later calls return the stored rectangle.
        /// </summary>
        private Rectangle GetQuickPaletteRect()
        {
            if (_quickPaletteBounds.Width == 0 || _quickPaletteBounds.Height == 0)
            {
                int x = _vr.VirtualWidth - QuickPaletteWidth - 8;
                int tilesBottom = GetTileInfoPanelRect().Bottom + 8;
                int y = tilesBottom;
                if (y + QuickPaletteHeight > _vr.VirtualHeight - 6)
                {
                    y = Math.Max(70, _vr.VirtualHeight - QuickPaletteHeight - 6);
                }
                _quickPaletteBounds = new Rectangle(x, y, QuickPaletteWidth, QuickPaletteHeight);
            }
            return _quickPaletteBounds;
        }

        /// <summary>
        /// Uses the same margins and 1 px inset as GetPaletteContentRect, applied to the quick
        /// palette bounds passed in.
        /// </summary>
        private Rectangle GetQuickPaletteContentRect(Rectangle bounds)
        {
            int x = bounds.X + 6;
            int y = bounds.Y + PaletteHeaderHeight + 6;
            int width = Math.Max(1, bounds.Width - 12);
            int height = Math.Max(1, bounds.Height - PaletteHeaderHeight - 12);
            var rect = new Rectangle(x, y, width, height);
            rect.Inflate(-1, -1);
            return rect;
        }

        /// <summary>
        /// A rectangle at the bottom-left corner, 6 px in from the left and bottom edges, whose
        /// width and height come from the two panel constants.
        /// </summary>
        private Rectangle GetQuickPaletteDeleteRect(Rectangle bounds)
        {
            int size = TileOffsetPanelHeight;
            int thumb = OutlinerScrollThumbMinHeight;
            int x = bounds.X + 6;
            int y = bounds.Bottom - 6 - thumb;
            return new Rectangle(x, y, size, thumb);
        }

        private Rectangle GetQuickPaletteResizeHandleRect(Rectangle bounds)
        {
            int size = 10;
            return new Rectangle(bounds.Right - size, bounds.Bottom - size, size, size);
        }

        /// <summary>
        /// The cell is square and sized to the largest side of any quick-palette sprite, never
        /// below the tile size; names missing from _spriteLookup are skipped. For example, with a
        /// tile size of 16 and sprites of 16x16 and 24x48, the cell is 48.
        /// </summary>
        private int GetQuickPaletteCellSize()
        {
            if (_quickPaletteSprites.Count == 0)
            {
                return _data.Settings.TileSize;
            }

            int maxSize = 0;
            foreach (var name in _quickPaletteSprites)
            {
                if (_spriteLookup.TryGetValue(name, out var sprite))
                {
                    maxSize = Math.Max(maxSize, Math.Max(sprite.Width, sprite.Height));
                }
            }

            return Math.Max(_data.Settings.TileSize, maxSize);
        }

        /// <summary>
        /// Scrolls the quick palette only in Select mode and only when the cursor is inside its
        /// content area; the limit is worked out the same way as in ClampQuickPaletteScroll. The
        /// layout is saved after each scroll, so the position is kept between sessions.
        /// </summary>
        private bool TryScrollQuickPalette(Point pos, int wheelDelta)
        {
            if (_editorMode != EditorPlacementMode.Select)
            {
                return false;
            }
            var bounds = GetQuickPaletteRect();
            if (!bounds.Contains(pos))
            {
                return false;
            }

            var content = GetQuickPaletteContentRect(bounds);
            if (!content.Contains(pos))
            {
                return false;
            }

            int cellSize = GetQuickPaletteCellSize();
            int cols = Math.Max(1, content.Width / cellSize);
            int rows = (int)Math.Ceiling(_quickPaletteSprites.Count / (float)cols);
            int contentHeight = rows * cellSize;
            int maxScroll = Math.Max(0, contentHeight - content.Height);

            _quickPaletteScroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
            _quickPaletteScroll = Math.Clamp(_quickPaletteScroll, 0, maxScroll);
            SaveEditorDataIfChanged();
            return true;
        }

        /// <summary>
        /// Same sizing rule as the quick palette, but over all sprites of one source; an unknown or
        /// empty source falls back to the tile size.
        /// </summary>
        private int GetPaletteCellSize(string source)
        {
            if (!_editorSpritesBySource.TryGetValue(source, out var sprites) || sprites.Count == 0)
            {
                return _data.Settings.TileSize;
            }

            int maxSize = sprites.Max(s => Math.Max(s.Width, s.Height));
            return Math.Max(_data.Settings.TileSize, maxSize);
        }

        /// <summary>
        /// Works on the caller's copy through ref, so the caller must still store the window back
        /// into the list. A source with no sprites resets the scroll to 0.
        /// </summary>
        private void ClampPaletteScroll(ref PaletteWindow window)
        {
            if (!_editorSpritesBySource.TryGetValue(window.Source, out var sprites) || sprites.Count == 0)
            {
                window.Scroll = 0;
                return;
            }

            var content = GetPaletteContentRect(window);
            int cellSize = GetPaletteCellSize(window.Source);
            int cols = Math.Max(1, content.Width / cellSize);
            int rows = (int)Math.Ceiling(sprites.Count / (float)cols);
            int contentHeight = rows * cellSize;
            int maxScroll = Math.Max(0, contentHeight - content.Height);
            window.Scroll = Math.Clamp(window.Scroll, 0, maxScroll);
        }

        /// <summary>
        /// Searches from the end of the list because later windows are the front ones, so the
        /// topmost window under the point wins; returns -1 when none contains it.
        /// </summary>
        private int GetPaletteWindowIndexAt(Point pos)
        {
            for (int i = _editorPaletteWindows.Count - 1; i >= 0; i--)
            {
                if (_editorPaletteWindows[i].Bounds.Contains(pos))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Moves the window to the end of the list and returns its new index (Count - 1), or -1 for
        /// an invalid index; any index the caller held for it or for later windows is no longer
        /// valid.
        /// </summary>
        private int BringPaletteToFront(int index)
        {
            if (index < 0 || index >= _editorPaletteWindows.Count)
            {
                return -1;
            }

            var window = _editorPaletteWindows[index];
            _editorPaletteWindows.RemoveAt(index);
            _editorPaletteWindows.Add(window);
            return _editorPaletteWindows.Count - 1;
        }

        private void ClosePaletteWindow(int index)
        {
            if (index < 0 || index >= _editorPaletteWindows.Count)
            {
                return;
            }

            _editorPaletteWindows.RemoveAt(index);
            // RemoveAt shifts every later window down by one, so an active index above the removed
            // one is lowered to keep it on the same window; closing the active window itself
            // clears it.
            if (_activePaletteIndex == index)
            {
                _activePaletteIndex = -1;
            }
            else if (_activePaletteIndex > index)
            {
                _activePaletteIndex--;
            }
        }

        /// <summary>
        /// Finds the window by source without regard to case and closes it through the index
        /// overload, which keeps _activePaletteIndex correct.
        /// </summary>
        private void ClosePaletteWindow(string source)
        {
            int index = _editorPaletteWindows.FindIndex(w => w.Source.Equals(source, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                ClosePaletteWindow(index);
            }
        }

        /// <summary>
        /// Draws a dark square with a light outline and two white horizontal lines, 3 px inside the
        /// top and bottom edges.
        /// </summary>
        private void DrawPaletteCloseButton(Rectangle rect)
        {
            if (_pixel == null)
            {
                return;
            }

            _spriteBatch.Draw(_pixel, rect, Color.Black * 0.6f);
            DrawRectOutline(rect, Color.White * 0.7f);
            var line1 = new Rectangle(rect.X + 3, rect.Y + 3, rect.Width - 6, 1);
            var line2 = new Rectangle(rect.X + 3, rect.Y + rect.Height - 4, rect.Width - 6, 1);
            _spriteBatch.Draw(_pixel, line1, Color.White);
            _spriteBatch.Draw(_pixel, line2, Color.White);
        }

        /// <summary>
        /// Stores a group's tiles as indexes into allTiles, so loading must use a tile list in the
        /// same order; tiles not found in allTiles are left out. Nested groups are written
        /// recursively, and NestedGroups is set only when the group has some.
        /// </summary>
        private TileGroupData SerializeGroup(TileGroup group, List<TileInstance> allTiles)
        {
            var data = new TileGroupData
            {
                Id = group.Id,
                Name = group.Name,
                Locked = group.Locked
            };

            foreach (var tile in group.Tiles)
            {
                int index = allTiles.IndexOf(tile);
                if (index >= 0)
                {
                    data.TileIndices.Add(index);
                }
            }

            if (group.NestedGroups.Count > 0)
            {
                data.NestedGroups = new List<TileGroupData>();
                foreach (var nested in group.NestedGroups)
                {
                    var nestedData = SerializeGroup(nested, allTiles);
                    if (nestedData != null)
                    {
                        data.NestedGroups.Add(nestedData);
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Writes the game data to the relative path Data/game.json and then clears
        /// _editorDataDirty.
        /// </summary>
        private void SaveGameData()
        {
            GameDataSaver.SaveToFile(_data, "Data/game.json");
            _editorDataDirty = false;
        }

        /// <summary>
        /// Compares every saved layout value with the live editor state and writes Data/editor.json
        /// only when at least one differs, so calling it every time a drag ends or the palette
        /// scrolls costs no file write when nothing changed. Calling GetQuickPaletteRect here can
        /// also set up the default quick palette bounds.
        /// </summary>
        private void SaveEditorDataIfChanged()
        {
            bool quickListChanged = !AreSpriteListsEqual(_editorData.QuickPaletteSprites, _quickPaletteSprites);
            // The selection is saved by sprite name, or an empty string when the selected index is
            // outside the list.
            string selectedSprite = _quickPaletteSelectedIndex >= 0 && _quickPaletteSelectedIndex < _quickPaletteSprites.Count
                ? _quickPaletteSprites[_quickPaletteSelectedIndex]
                : string.Empty;
            bool quickSelectionChanged = !selectedSprite.Equals(_editorData.QuickPaletteSelected, StringComparison.OrdinalIgnoreCase);
            bool quickScrollChanged = _editorData.QuickPaletteScroll != _quickPaletteScroll;
            var quickBounds = GetQuickPaletteRect();
            bool quickPositionChanged = _editorData.QuickPaletteX != quickBounds.X
                || _editorData.QuickPaletteY != quickBounds.Y
                || _editorData.QuickPaletteWidth != quickBounds.Width
                || _editorData.QuickPaletteHeight != quickBounds.Height;
            bool tileInfoChanged = _editorData.TileInfoPanelX != _tileInfoPanelX
                || _editorData.TileInfoPanelY != _tileInfoPanelY;
            bool settingsChanged = _editorData.GeneralSettingsPanelX != _generalSettingsPanelX
                || _editorData.GeneralSettingsPanelY != _generalSettingsPanelY;

            bool toolWindowsChanged = false;
            // Each tool window is compared only when it exists; a null editor keeps its last saved
            // position both here and in the copy below.
            if (_animatedEntityEditor != null)
            {
                var bounds = _animatedEntityEditor.Bounds;
                if (_editorData.AnimatedEntityEditorX != bounds.X || _editorData.AnimatedEntityEditorY != bounds.Y)
                {
                    toolWindowsChanged = true;
                }
            }
            if (_triggerEditor != null)
            {
                var bounds = _triggerEditor.Bounds;
                if (_editorData.TriggerEditorX != bounds.X || _editorData.TriggerEditorY != bounds.Y)
                {
                    toolWindowsChanged = true;
                }
            }
            if (_weatherEditor != null)
            {
                var bounds = _weatherEditor.Bounds;
                if (_editorData.WeatherEditorX != bounds.X || _editorData.WeatherEditorY != bounds.Y)
                {
                    toolWindowsChanged = true;
                }
            }
            if (_characterEditor != null)
            {
                var bounds = _characterEditor.Bounds;
                if (_editorData.CharacterEditorX != bounds.X || _editorData.CharacterEditorY != bounds.Y)
                {
                    toolWindowsChanged = true;
                }
            }
            if (_dialogueEditor != null)
            {
                var bounds = _dialogueEditor.Bounds;
                if (_editorData.DialogueEditorX != bounds.X || _editorData.DialogueEditorY != bounds.Y)
                {
                    toolWindowsChanged = true;
                }
            }
            if (_presenterEditor != null)
            {
                var bounds = _presenterEditor.Bounds;
                if (_editorData.PresenterEditorX != bounds.X || _editorData.PresenterEditorY != bounds.Y)
                {
                    toolWindowsChanged = true;
                }
            }

            bool flagsBoundsChanged = _editorData.FlagsWindowX != _flagsWindowBounds.X
                || _editorData.FlagsWindowY != _flagsWindowBounds.Y
                || _editorData.FlagsWindowWidth != _flagsWindowBounds.Width
                || _editorData.FlagsWindowHeight != _flagsWindowBounds.Height;
            bool focusedFlagsChanged = false;
            // Focused flags count as unchanged when the counts match and every live flag is in the
            // saved list, so order does not matter.
            if (_editorData.FocusedFlags.Count != _focusedFlags.Count)
            {
                focusedFlagsChanged = true;
            }
            else
            {
                foreach (var flag in _focusedFlags)
                {
                    if (!_editorData.FocusedFlags.Contains(flag))
                    {
                        focusedFlagsChanged = true;
                        break;
                    }
                }
            }

            bool windowSizeChanged = _editorData.EditorWindowWidth != _editorBackBufferWidth
                || _editorData.EditorWindowHeight != _editorBackBufferHeight;
            if (!quickListChanged && !quickSelectionChanged && !quickScrollChanged && !quickPositionChanged
                && !tileInfoChanged && !settingsChanged && !toolWindowsChanged
                && !windowSizeChanged && !flagsBoundsChanged && !focusedFlagsChanged)
            {
                return;
            }

            // ToList stores new lists, so later edits to the live quick palette or flag
            // collections do not change _editorData until the next save.
            _editorData.QuickPaletteSprites = _quickPaletteSprites.ToList();
            _editorData.QuickPaletteSelected = selectedSprite;
            _editorData.QuickPaletteScroll = _quickPaletteScroll;
            _editorData.QuickPaletteX = quickBounds.X;
            _editorData.QuickPaletteY = quickBounds.Y;
            _editorData.QuickPaletteWidth = quickBounds.Width;
            _editorData.QuickPaletteHeight = quickBounds.Height;
            _editorData.TileInfoPanelX = _tileInfoPanelX;
            _editorData.TileInfoPanelY = _tileInfoPanelY;
            _editorData.GeneralSettingsPanelX = _generalSettingsPanelX;
            _editorData.GeneralSettingsPanelY = _generalSettingsPanelY;
            if (_animatedEntityEditor != null)
            {
                var bounds = _animatedEntityEditor.Bounds;
                _editorData.AnimatedEntityEditorX = bounds.X;
                _editorData.AnimatedEntityEditorY = bounds.Y;
            }
            if (_triggerEditor != null)
            {
                var bounds = _triggerEditor.Bounds;
                _editorData.TriggerEditorX = bounds.X;
                _editorData.TriggerEditorY = bounds.Y;
            }
            if (_weatherEditor != null)
            {
                var bounds = _weatherEditor.Bounds;
                _editorData.WeatherEditorX = bounds.X;
                _editorData.WeatherEditorY = bounds.Y;
            }
            if (_characterEditor != null)
            {
                var bounds = _characterEditor.Bounds;
                _editorData.CharacterEditorX = bounds.X;
                _editorData.CharacterEditorY = bounds.Y;
            }
            if (_dialogueEditor != null)
            {
                var bounds = _dialogueEditor.Bounds;
                _editorData.DialogueEditorX = bounds.X;
                _editorData.DialogueEditorY = bounds.Y;
            }
            if (_presenterEditor != null)
            {
                var bounds = _presenterEditor.Bounds;
                _editorData.PresenterEditorX = bounds.X;
                _editorData.PresenterEditorY = bounds.Y;
            }
            _editorData.FlagsWindowX = _flagsWindowBounds.X;
            _editorData.FlagsWindowY = _flagsWindowBounds.Y;
            _editorData.FlagsWindowWidth = _flagsWindowBounds.Width;
            _editorData.FlagsWindowHeight = _flagsWindowBounds.Height;
            _editorData.FocusedFlags = _focusedFlags.ToList();
            _editorData.EditorWindowWidth = _editorBackBufferWidth;
            _editorData.EditorWindowHeight = _editorBackBufferHeight;
            EditorDataSaver.SaveToFile(_editorData, "Data/editor.json");
        }

        /// <summary>
        /// Matches the mode after trimming and lowering its case, so "  Darken " gives Darken;
        /// null, blank and unknown strings all give None.
        /// </summary>
        private static LightingMode ParseLightingMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
            {
                return LightingMode.None;
            }

            return mode.Trim().ToLowerInvariant() switch
            {
                "darken" => LightingMode.Darken,
                "lighten" => LightingMode.Lighten,
                _ => LightingMode.None
            };
        }

        /// <summary>
        /// Draws every room cell that falls in view. The visible screen area is turned into world
        /// coordinates using the editor zoom, then into a range of room columns and rows, each the
        /// size of GameplayRect. The room being edited is highlighted and its neighbours are
        /// dimmed.
        /// </summary>
        private void DrawVisibleRooms(Room room, Vector2 origin)
        {
            if (_world == null || _tilemapRenderer == null)
            {
                return;
            }

            // The visible area starts at the top of the gameplay rectangle and runs to the right
            // and bottom edges of the virtual screen.
            var gameplayOrigin = new Vector2(0, GameplayRect.Y);
            var screenMax = new Vector2(_vr.VirtualWidth, _vr.VirtualHeight);
            float scaleX = _editorZoom;
            float scaleY = _editorZoom;
            float worldMinX = (gameplayOrigin.X - origin.X) / scaleX;
            float worldMinY = (gameplayOrigin.Y - origin.Y) / scaleY;
            float worldMaxX = (screenMax.X - origin.X) / scaleX;
            float worldMaxY = (screenMax.Y - origin.Y) / scaleY;
            int minCol = (int)Math.Floor(worldMinX / GameplayRect.Width);
            // Subtracting 1 keeps an edge that lands exactly on a room boundary from pulling in
            // the next room. For example, with a 320 px room width and worldMaxX = 640,
            // floor(639/320) = 1, so columns up to 1 are drawn, not 2.
            int maxCol = (int)Math.Floor((worldMaxX - 1f) / GameplayRect.Width);
            int minRow = (int)Math.Floor(worldMinY / GameplayRect.Height);
            int maxRow = (int)Math.Floor((worldMaxY - 1f) / GameplayRect.Height);

            for (int row = minRow; row <= maxRow; row++)
            {
                // Rows and columns outside the GridWidth by GridHeight grid are skipped, so
                // panning past the world edge draws nothing there.
                if (row < 0 || row >= GridHeight)
                {
                    continue;
                }
                for (int col = minCol; col <= maxCol; col++)
                {
                    if (col < 0 || col >= GridWidth)
                    {
                        continue;
                    }

                    // Room ids are row-major; for example, with GridWidth 8, row 2 and column 3
                    // give room 19.
                    int roomId = row * GridWidth + col;
                    // Makes sure a room exists for this cell, using the edited room's pixel size,
                    // before it is looked up.
                    EnsureRoomExists(roomId, room.PixelWidth, room.PixelHeight, false);
                    if (!_world.TryGetRoom(roomId, out var other))
                    {
                        continue;
                    }

                    var worldOffset = new Vector2(col * GameplayRect.Width, row * GameplayRect.Height);
                    var roomOffset = RoomToEditorOffset(worldOffset);

                    if (roomId == room.Id)
                    {
                        // Draw the other layers dimmed, then the current layer at full color.
                        for (int i = 1; i <= 5; i++)
                        {
                            // Layers 1 to 5 are drawn in order, skipping the edited layer, which
                            // is drawn last at full colour so it sits on top.
                            if (i != _editorLayer)
                            {
                                _tilemapRenderer.DrawLayer(_spriteBatch, other.Map, i, roomOffset, Color.White * 0.35f, true, true, true);
                            }
                        }
                        _tilemapRenderer.DrawLayer(_spriteBatch, other.Map, _editorLayer, roomOffset, Color.White, true, true, true);
                        DrawAnimatedEntities(_spriteBatch, other, roomOffset, Color.White);
                        DrawItemEntities(_spriteBatch, other, roomOffset, Color.White);
                        DrawWorldRectOutline(worldOffset, (int)GameplayRect.Width, (int)GameplayRect.Height, Color.Yellow);
                    }
                    else
                    {
                        // Neighbouring rooms draw all layers, their entities and a white outline
                        // at 35% opacity, so only the edited room stands out.
                        for (int i = 1; i <= 5; i++)
                        {
                            _tilemapRenderer.DrawLayer(_spriteBatch, other.Map, i, roomOffset, Color.White * 0.35f, true, true, true);
                        }
                        DrawAnimatedEntities(_spriteBatch, other, roomOffset, Color.White * 0.35f);
                        DrawItemEntities(_spriteBatch, other, roomOffset, Color.White * 0.35f);
                        DrawWorldRectOutline(worldOffset, (int)GameplayRect.Width, (int)GameplayRect.Height, Color.White * 0.35f);
                    }
                }
            }
        }
    }
}
