/*
 * Handles the editor's tile palettes, the saving of editor layout and game data, and the drawing
 * of rooms in the level view. Floating palette windows each show the sprites of one source sheet
 * and live in _editorPaletteWindows, where a later entry counts as further in front.
 * _activePaletteIndex names the window being dragged or resized and is cleared when the button is
 * released. The single quick palette keeps its bounds and scroll in fields; its bounds are filled
 * in lazily by GetQuickPaletteRect, and after a drag, resize or scroll the layout is written
 * through SaveEditorDataIfChanged. Both kinds of palette size their grid cells by the largest
 * sprite and clamp scrolling to the grid's pixel height. DrawVisibleRooms draws every grid room
 * that overlaps the view, and only the room being edited at full strength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        private void ClampQuickPaletteScroll()
        {
            // Fetching the outer rect first also fills in the default bounds when none are set,
            // because GetQuickPaletteRect stores them.
            Rectangle outer = GetQuickPaletteRect();
            Rectangle content = GetQuickPaletteContentRect(outer);
            int cell = GetQuickPaletteCellSize();
            int columns = Math.Max(1, content.Width / cell);
            // Despite its name, this holds the total grid height in pixels: the row count times
            // the cell size. For example, 20 sprites in 7 columns give ceil(20/7) = 3 rows, so 3 *
            // 32 = 96 px with 32 px cells.
            int rows = (int)Math.Ceiling(_quickPaletteSprites.Count / (float)columns) * cell;
            // A grid shorter than the content area gives a maximum of 0, so the scroll snaps back
            // to the top.
            int maxScroll = Math.Max(0, rows - content.Height);
            _quickPaletteScroll = Math.Clamp(_quickPaletteScroll, 0, maxScroll);
        }

        /// <summary>
        /// Returns true while the active palette window is being dragged or resized, so the caller
        /// can treat the mouse input as used. On release it clears the flag and _activePaletteIndex
        /// but still returns true for that frame.
        /// </summary>
        private bool UpdatePaletteDragOrResize(Point pos, MouseState mouse)
        {
            // A stale or unset index (-1) means no window operation is in progress.
            if (_activePaletteIndex < 0 || _activePaletteIndex >= _editorPaletteWindows.Count)
            {
                return false;
            }

            var window = _editorPaletteWindows[_activePaletteIndex];
            if (window.Dragging)
            {
                if (mouse.LeftButton != ButtonState.Pressed)
                {
                    window.Dragging = false;
                }
                else
                {
                    // The window moves by how far the mouse has travelled since the press, added
                    // to the bounds it had at that time. This keeps the grab point under the
                    // cursor instead of adding up movement frame by frame.
                    var delta = new Point(
                        mouse.X - window.DragStartScreenPos.X,
                        mouse.Y - window.DragStartScreenPos.Y);
                    int x = window.DragStartBounds.X + delta.X;
                    int y = window.DragStartBounds.Y + delta.Y;
                    window.Bounds = new Rectangle(x, y, window.Bounds.Width, window.Bounds.Height);
                }

                // The window was read into a local and changed, so it is stored back into the same
                // list slot.
                _editorPaletteWindows[_activePaletteIndex] = window;
                if (mouse.LeftButton != ButtonState.Pressed)
                {
                    _activePaletteIndex = -1;
                }

                return true;
            }
            else if (window.Resizing)
            {
                if (mouse.LeftButton != ButtonState.Pressed)
                {
                    window.Resizing = false;
                }
                else
                {
                    // The size is measured from the size and pointer position at the start of the
                    // resize. It never goes below 140 x 120, so the content rect and close button
                    // keep room to exist.
                    int width = Math.Max(PaletteMinWidth, window.ResizeStartSize.X + (pos.X - window.ResizeStartMouse.X));
                    int height = Math.Max(PaletteMinHeight, window.ResizeStartSize.Y + (pos.Y - window.ResizeStartMouse.Y));
                    window.Bounds = new Rectangle(window.Bounds.X, window.Bounds.Y, width, height);
                    // A bigger window can show more rows, so the old scroll may now be past the
                    // new maximum.
                    ClampPaletteScroll(ref window);
                }

                _editorPaletteWindows[_activePaletteIndex] = window;
                if (mouse.LeftButton != ButtonState.Pressed)
                {
                    _activePaletteIndex = -1;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles the quick palette in the same way as the floating windows, but its state lives
        /// in fields. The layout is saved only on release, not on every frame of movement.
        /// </summary>
        private bool UpdateQuickPaletteDragOrResize(Point pos, MouseState mouse)
        {
            if (!_quickPaletteDragging && !_quickPaletteResizing)
            {
                return false;
            }

            if (_quickPaletteDragging)
            {
                if (mouse.LeftButton != ButtonState.Pressed)
                {
                    _quickPaletteDragging = false;
                    SaveEditorDataIfChanged();
                }
                else
                {
                    // _quickPaletteDragOffset is the pointer's offset inside the palette at the
                    // press, so subtracting it keeps the same spot under the cursor.
                    int newX = pos.X - _quickPaletteDragOffset.X;
                    int newY = pos.Y - _quickPaletteDragOffset.Y;
                    _quickPaletteBounds = new Rectangle(newX, newY, _quickPaletteBounds.Width, _quickPaletteBounds.Height);
                }
                return true;
            }
            else if (_quickPaletteResizing)
            {
                if (mouse.LeftButton != ButtonState.Pressed)
                {
                    _quickPaletteResizing = false;
                    SaveEditorDataIfChanged();
                }
                else
                {
                    // Uses the same 140 x 120 minimum as the floating palette windows.
                    int width = Math.Max(PaletteMinWidth, _quickPaletteResizeStartSize.X + (pos.X - _quickPaletteResizeStartMouse.X));
                    int height = Math.Max(PaletteMinHeight, _quickPaletteResizeStartSize.Y + (pos.Y - _quickPaletteResizeStartMouse.Y));
                    _quickPaletteBounds = new Rectangle(_quickPaletteBounds.X, _quickPaletteBounds.Y, width, height);
                    ClampQuickPaletteScroll();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scrolls the topmost palette window under the pointer, but only when the pointer is over
        /// its content area and not over the title strip or margins.
        /// </summary>
        private bool TryScrollPaletteWindow(Point pos, int wheelDelta)
        {
            int index = GetPaletteWindowIndexAt(pos);
            if (index < 0)
            {
                return false;
            }

            var window = _editorPaletteWindows[index];
            var content = GetPaletteContentRect(window);
            if (!content.Contains(pos))
            {
                return false;
            }

            // Each wheel event moves by a fixed PaletteScrollStep whatever its size. A positive
            // delta (wheel up) moves toward the top.
            window.Scroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
            ClampPaletteScroll(ref window);
            _editorPaletteWindows[index] = window;
            return true;
        }

        /// <summary>
        /// Updates the hover name for every window, not just the one under the pointer, so windows
        /// the pointer has left get their hover cleared.
        /// </summary>
        private void UpdatePaletteHover(Point pos)
        {
            for (int i = 0; i < _editorPaletteWindows.Count; i++)
            {
                var window = _editorPaletteWindows[i];
                if (TryGetPaletteWindowSprite(window, pos, out var sprite))
                {
                    window.HoverSpriteName = sprite.Name;
                }
                else
                {
                    window.HoverSpriteName = null;
                }

                _editorPaletteWindows[i] = window;
            }
        }

        /// <summary>
        /// Checks the sources in a fixed order: palette windows, then the tiles preview panel, then
        /// the quick palette (Tile mode only). The first sprite found wins. The preview is cleared
        /// at the start, so hovering nothing leaves no preview, and the mouse position is stored
        /// only when a sprite is found.
        /// </summary>
        private void UpdateTileHoverPreview(Point pos)
        {
            _editorTileHoverPreviewSprite = null;

            // Check if hovering over any palette window
            int paletteWindowIndex = GetPaletteWindowIndexAt(pos);
            if (paletteWindowIndex >= 0)
            {
                var window = _editorPaletteWindows[paletteWindowIndex];
                if (TryGetPaletteWindowSprite(window, pos, out var sprite))
                {
                    _editorTileHoverPreviewSprite = sprite;
                    _editorTileHoverPreviewMousePos = pos;
                    return;
                }
            }

            // Check if hovering over tiles preview panel
            if (_tilesPreviewOpen)
            {
                var previewRect = GetTilesPreviewRect();
                if (previewRect.Contains(pos))
                {
                    if (TryGetTilesPreviewSprite(pos, out var sprite))
                    {
                        _editorTileHoverPreviewSprite = sprite;
                        _editorTileHoverPreviewMousePos = pos;
                        return;
                    }
                }
            }

            // Check if hovering over quick palette
            if (_editorMode == EditorPlacementMode.Room)
            {
                var quickPaletteRect = GetQuickPaletteRect();
                if (quickPaletteRect.Contains(pos))
                {
                    if (TryGetQuickPaletteSprite(pos, out var sprite))
                    {
                        _editorTileHoverPreviewSprite = sprite;
                        _editorTileHoverPreviewMousePos = pos;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a click position into a grid index over the window's sorted sprites and selects
        /// that sprite. If the animated entity editor is open in apply-sprite mode, the sprite is
        /// also applied there, and then a placement drag begins.
        /// </summary>
        private void SelectPaletteTile(PaletteWindow window, Point pos)
        {
            var sprites = GetSortedPaletteSprites(window);
            if (sprites.Count == 0) return;
            var content = GetPaletteContentRect(window);
            int cell = GetPaletteCellSize(window.Source);
            int columns = Math.Max(1, content.Width / cell);
            int localX = pos.X - content.X;
            // Adding the scroll turns the screen row into a row of the whole grid. For example,
            // with a local point of (70, 40), scroll 64, 32 px cells and 7 columns: col 2, row
            // (40+64)/32 = 3, so the index is 3*7+2 = 23.
            int localY = pos.Y - content.Y + window.Scroll;
            int col = localX / cell;
            if (col >= columns) return;
            int row = localY / cell;
            int itemIndex = row * columns + col;
            // A click past the last sprite in a partly filled row gives an index beyond the list
            // and is ignored.
            if (itemIndex < 0 || itemIndex >= sprites.Count) return;
            var selected = sprites[itemIndex];
            _editorSelectedSprite = selected;
            _editorTileTool = EditorTileTool.Sprite;
            // The sorted palette order differs from _editorSprites, so the global index is looked
            // up by identity. It is left unchanged if the sprite is not found there.
            int paletteIndex = _editorSprites.IndexOf(selected);
            if (paletteIndex >= 0) _editorSelectedIndex = paletteIndex;
            if (_editorMode == EditorPlacementMode.Room && _animatedEntityEditor != null && _editorSelectedSprite != null)
            {
                if (_visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor) && _animatedEntityEditor.ApplySpriteMode)
                {
                    if (_animatedEntityEditor.ApplyPaletteSprite(_editorSelectedSprite, _selectedAnimatedEntity))
                    {
                        if (_animatedEntityEditor.EditSelected && _selectedAnimatedEntity != null)
                        {
                            // After a sprite is applied to the selected entity, its animation
                            // cache is rebuilt and its active animation is set again, so the new
                            // sprite shows at once.
                            _selectedAnimatedEntity.RebuildAnimationCache();
                            _selectedAnimatedEntity.SetActiveAnimation(_selectedAnimatedEntity.Data.ActiveAnimationId);
                        }
                        _editorDirty = true;
                    }
                }
            }
            StartPalettePlacementDrag();
        }

        /// <summary>
        /// At most one window exists per source, compared without regard to case; opening an
        /// existing source brings it to the front. New windows are placed in a cascade: each open
        /// window shifts the next one by 20 px right and 20 px down.
        /// </summary>
        private void OpenPaletteWindow(string source)
        {
            int existing = _editorPaletteWindows.FindIndex(w => w.Source.Equals(source, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                BringPaletteToFront(existing);
                return;
            }

            int x = GetTilesDropdownSafeAreaWidth();
            if (_tilesPreviewOpen)
            {
                var previewRect = GetTilesPreviewRect();
                // Keeps new windows 6 px to the right of the tiles preview panel when it is open.
                // For example, with a safe-area width of 200, the preview closed and two windows
                // open, the new window lands at x = 240, y = 134.
                x = Math.Max(x, previewRect.Right + 6);
            }
            x += _editorPaletteWindows.Count * 20;
            int y = 94 + _editorPaletteWindows.Count * 20;

            var window = new PaletteWindow
            {
                Source = source,
                Bounds = new Rectangle(x, y, 260, TilesPreviewHeight),
                Scroll = 0
            };
            _editorPaletteWindows.Add(window);
        }

        private bool IsPaletteOpen(string source) => _editorPaletteWindows.Any(w => w.Source.Equals(source, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Opens, or brings forward, the palette for the sheet that the tile's sprite comes from,
        /// and selects that sprite. It does nothing for a null tile or one whose sprite can't be
        /// resolved.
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
        /// The content area sits inside a 6 px margin below a 20 px title strip and is then shrunk
        /// by 1 px on each side. For example, bounds (100,50,260,300) give (107,77,246,266). The
        /// Max(1, …) keeps the width and height positive for tiny windows.
        /// </summary>
        private Rectangle GetPaletteContentRect(PaletteWindow window)
        {
            int x = window.Bounds.X + 6;
            int y = window.Bounds.Y + 20 + 6;
            int width = Math.Max(1, window.Bounds.Width - 12);
            int height = Math.Max(1, window.Bounds.Height - 20 - 12);
            var rect = new Rectangle(x, y, width, height);
            rect.Inflate(-1, -1);
            return rect;
        }

        private Rectangle GetPaletteResizeHandleRect(PaletteWindow window)
        {
            // This 10 x 10 square in the bottom-right corner is the grab area for resizing.
            return new Rectangle(window.Bounds.Right - 10, window.Bounds.Bottom - 10, 10, 10);
        }

        private Rectangle GetPaletteCloseRect(PaletteWindow window)
        {
            // A 12 x 12 square placed 4 px in from the top-right corner.
            return new Rectangle(window.Bounds.Right - 12 - 4, window.Bounds.Y + 4, 12, 12);
        }

        /// <summary>
        /// Stored bounds are used once both their width and height are non-zero. Otherwise a
        /// default is worked out and stored, so this getter sets the bounds on first use.
        /// </summary>
        private Rectangle GetQuickPaletteRect()
        {
            // If custom bounds are set, use them
            if (_quickPaletteBounds.Width != 0 && _quickPaletteBounds.Height != 0)
            {
                return _quickPaletteBounds;
            }

            int virtualW = _vr.VirtualWidth;
            int virtualH = _vr.VirtualHeight;
            // The x position is set with a fixed 240 while the width comes from QuickPaletteWidth,
            // so the two line up only when they are equal.
            int x = virtualW - 240 - 8;
            
            // Position below the tile info panel
            int tileIndicatorY = GetTileInfoPanelRect().Bottom + 8;
            int y = tileIndicatorY;
            
            // If it would go off bottom, clamp to bottom edge
            if (y + QuickPaletteHeight > virtualH - 6)
            {
                // Moves the palette up to fit, but never above y = 70. For example, with a virtual
                // height of 360, QuickPaletteHeight 200 and the info panel ending at 250: y = 258,
                // but 258 + 200 > 354, so y = max(70, 154) = 154.
                y = Math.Max(70, virtualH - QuickPaletteHeight - 6);
            }
            
            // Default position (right side)
            // Kept only once the editor's own size is known; at load the gameplay size is in use.
            var rect = new Rectangle(x, y, QuickPaletteWidth, QuickPaletteHeight);
            if (_editorEnabled)
                _quickPaletteBounds = rect;
            return rect;
        }

        /// <summary>
        /// Uses the same margin, title strip and 1 px inset as GetPaletteContentRect, so hit
        /// testing and drawing agree across both kinds of palette.
        /// </summary>
        private Rectangle GetQuickPaletteContentRect(Rectangle bounds)
        {
            int x = bounds.X + 6;
            int y = bounds.Y + 20 + 6;
            int width = Math.Max(1, bounds.Width - 12);
            int height = Math.Max(1, bounds.Height - 20 - 12);
            var rect = new Rectangle(x, y, width, height);
            rect.Inflate(-1, -1);
            return rect;
        }

        /// <summary>
        /// The delete button takes its width and height from TileOffsetPanelHeight and
        /// OutlinerScrollThumbMinHeight, and sits 6 px in from the bottom-left corner.
        /// </summary>
        private Rectangle GetQuickPaletteDeleteRect(Rectangle bounds)
        {
            int width = TileOffsetPanelHeight;
            int height = OutlinerScrollThumbMinHeight; // Standard button height
            // Bottom-left of the quick palette window, inside content area
            int x = bounds.X + 6;
            int y = bounds.Bottom - 6 - height;
            return new Rectangle(x, y, width, height);
        }

        private Rectangle GetQuickPaletteResizeHandleRect(Rectangle bounds)
        {
            int handleSize = PaletteResizeHandleSize;
            return new Rectangle(bounds.Right - handleSize, bounds.Bottom - handleSize, handleSize, handleSize);
        }

        /// <summary>
        /// One square cell fits the largest sprite in the quick palette, but is never smaller than
        /// the tile size. For example, with 16 px tiles and sprites of 16x16 and 32x48, the cell is
        /// 48. Names missing from _spriteLookup are skipped.
        /// </summary>
        private int GetQuickPaletteCellSize()
        {
            if (_quickPaletteSprites.Count == 0) return _data.Settings.TileSize;
            int maxDim = 0;
            foreach (string name in _quickPaletteSprites)
            {
                if (_spriteLookup.TryGetValue(name, out var sprite))
                {
                    maxDim = Math.Max(maxDim, Math.Max(sprite.Width, sprite.Height));
                }
            }
            return Math.Max(_data.Settings.TileSize, maxDim);
        }

        /// <summary>
        /// Returns true whenever the pointer is over the content area in Tile mode, even if
        /// clamping leaves the scroll unchanged, so the wheel event counts as used.
        /// </summary>
        private bool TryScrollQuickPalette(Point pos, int wheelDelta)
        {
            if (_editorMode != EditorPlacementMode.Room) return false;
            var outer = GetQuickPaletteRect();
            if (!outer.Contains(pos)) return false;
            var content = GetQuickPaletteContentRect(outer);
            if (!content.Contains(pos)) return false;
            int cell = GetQuickPaletteCellSize();
            int columns = Math.Max(1, content.Width / cell);
            // This is a pixel height, worked out exactly as in ClampQuickPaletteScroll.
            int rows = (int)Math.Ceiling(_quickPaletteSprites.Count / (float)columns) * cell;
            int maxScroll = Math.Max(0, rows - content.Height);
            _quickPaletteScroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
            _quickPaletteScroll = Math.Clamp(_quickPaletteScroll, 0, maxScroll);
            // Saves the new scroll position, but only writes the file if something persisted has
            // changed.
            SaveEditorDataIfChanged();
            return true;
        }

        /// <summary>
        /// Follows the same sizing rule as the quick palette, but for every sprite of one source.
        /// An unknown or empty source falls back to the tile size.
        /// </summary>
        private int GetPaletteCellSize(string source)
        {
            if (!_editorSpritesBySource.TryGetValue(source, out var sprites) || sprites.Count == 0)
            {
                return _data.Settings.TileSize;
            }
            int maxDim = sprites.Max(s => Math.Max(s.Width, s.Height));
            return Math.Max(_data.Settings.TileSize, maxDim);
        }

        private void ClampPaletteScroll(ref PaletteWindow window)
        {
            // A window whose source has no sprites is held at scroll 0.
            if (!_editorSpritesBySource.TryGetValue(window.Source, out var sprites) || sprites.Count == 0)
            {
                window.Scroll = 0;
                return;
            }

            var content = GetPaletteContentRect(window);
            int cell = GetPaletteCellSize(window.Source);
            int columns = Math.Max(1, content.Width / cell);
            int rows = (int)Math.Ceiling(sprites.Count / (float)columns) * cell;
            int maxScroll = Math.Max(0, rows - content.Height);
            window.Scroll = Math.Clamp(window.Scroll, 0, maxScroll);
        }

        /// <summary>
        /// Searches from the end because later entries are in front (BringPaletteToFront moves a
        /// window to the end). Overlapping windows therefore resolve to the one on top. Returns -1
        /// when the point is over no window.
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
        /// Moves the window to the end of the list and returns its new index, or -1 for an
        /// out-of-range index.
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

        /// <summary>
        /// Keeps _activePaletteIndex pointing at the same window after RemoveAt shifts the later
        /// entries down. For example, with window 3 active, closing window 1 makes the active index
        /// 2; closing the active window itself clears it.
        /// </summary>
        private void ClosePaletteWindow(int index)
        {
            if (index < 0 || index >= _editorPaletteWindows.Count)
            {
                return;
            }

            _editorPaletteWindows.RemoveAt(index);
            if (_activePaletteIndex == index)
            {
                _activePaletteIndex = -1;
            }
            else if (_activePaletteIndex > index)
            {
                _activePaletteIndex--;
            }
        }

        private void ClosePaletteWindow(string source)
        {
            int index = _editorPaletteWindows.FindIndex(w => w.Source.Equals(source, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                ClosePaletteWindow(index);
            }
        }

        /// <summary>
        /// Draws a translucent black square with a white outline and two white 1 px horizontal
        /// lines, inset 3 px from the top and bottom. It draws nothing until the 1x1 pixel texture
        /// exists.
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
        /// Turns a group into its saved form, storing tiles as their positions in allTiles rather
        /// than as objects. Tiles not found in allTiles are left out. NestedGroups is assigned only
        /// when the group has children, so a childless group keeps the default value of
        /// TileGroupData.
        /// </summary>
        private TileGroupData SerializeGroup(TileGroup group, List<TileInstance> allTiles)
        {
            var data = new TileGroupData
            {
                Id = group.Id,
                Name = group.Name,
                Locked = group.Locked
            };

            // Save tile indices
            foreach (var tile in group.Tiles)
            {
                // IndexOf scans the list for each tile, so the cost grows with the group size
                // times the tile count.
                int index = allTiles.IndexOf(tile);
                if (index >= 0)
                {
                    data.TileIndices.Add(index);
                }
            }

            // Recursively save nested groups
            if (group.NestedGroups.Count > 0)
            {
                data.NestedGroups = new List<TileGroupData>();
                foreach (var nested in group.NestedGroups)
                {
                    // Recursion follows the nesting depth. Every level uses the same allTiles, so
                    // indices refer to one shared list.
                    var nestedData = SerializeGroup(nested, allTiles);
                    if (nestedData != null)
                    {
                        data.NestedGroups.Add(nestedData);
                    }
                }
            }

            return data;
        }
        
        private void SaveGameData()
        {
            // The path is relative, so it resolves against the process's current directory.
            GameDataSaver.SaveToFile(_data, "Data/game.json");
            _editorDataDirty = false;
        }

        /// <summary>
        /// Compares each persisted editor setting with the live state and writes Data/editor.json
        /// only when something differs. When it writes, it copies every field, not just the changed
        /// ones.
        /// </summary>
        private void SaveEditorDataIfChanged()
        {
            bool dirty = false;
            dirty |= !AreSpriteListsEqual(_editorData.QuickPaletteSprites, _quickPaletteSprites);
            // An empty string stands for "no selection" whenever the selected index is outside the
            // list.
            string currentQuickSelectedName = _quickPaletteSelectedIndex >= 0 && _quickPaletteSelectedIndex < _quickPaletteSprites.Count
                ? _quickPaletteSprites[_quickPaletteSelectedIndex]
                : string.Empty;
            // Sprite names are compared without regard to case.
            dirty |= !currentQuickSelectedName.Equals(_editorData.QuickPaletteSelected, StringComparison.OrdinalIgnoreCase);
            dirty |= !(_editorData.QuickPaletteScroll == _quickPaletteScroll);

            // Check if quick palette bounds changed
            var quickBounds = GetQuickPaletteRect();
            dirty |= _editorData.QuickPaletteX != quickBounds.X ||
                     _editorData.QuickPaletteY != quickBounds.Y ||
                     _editorData.QuickPaletteWidth != quickBounds.Width ||
                     _editorData.QuickPaletteHeight != quickBounds.Height;

            dirty |= _editorData.TileInfoPanelX != _tileInfoPanelX ||
                     _editorData.TileInfoPanelY != _tileInfoPanelY;
            dirty |= _editorData.GeneralSettingsPanelX != _generalSettingsPanelX ||
                     _editorData.GeneralSettingsPanelY != _generalSettingsPanelY;

            // Animated entity editor position
            bool animatedEntityEditorDirty = false;
            if (_animatedEntityEditor != null)
            {
                var animatedEntityEditorBounds = _animatedEntityEditor.Bounds;
                if (_editorData.AnimatedEntityEditorX != animatedEntityEditorBounds.X ||
                    _editorData.AnimatedEntityEditorY != animatedEntityEditorBounds.Y)
                {
                    animatedEntityEditorDirty = true;
                }
            }
            dirty |= animatedEntityEditorDirty;

            // Trigger list editor state (position + file selection)
            bool triggerListEditorDirty = false;
            bool triggerEditorWindowDirty = false;
            if (_triggerEditor != null)
            {
                var triggerEditorBounds = _triggerEditor.Bounds;
                if (_editorData.TriggerEditorX != triggerEditorBounds.X ||
                    _editorData.TriggerEditorY != triggerEditorBounds.Y)
                {
                    triggerEditorWindowDirty = true;
                }
                // The trigger list state has its own check and save methods on the trigger editor.
                // Its flag is tested on its own in the final check rather than folded into dirty.
                if (_triggerEditor.ListEditorStateDiffersFrom(_editorData, _data.Triggers))
                {
                    triggerListEditorDirty = true;
                }
            }
            dirty |= triggerEditorWindowDirty;

            bool weatherEditorDirty = false;
            if (_weatherEditor != null)
            {
                var weatherEditorBounds = _weatherEditor.Bounds;
                if (_editorData.WeatherEditorX != weatherEditorBounds.X ||
                    _editorData.WeatherEditorY != weatherEditorBounds.Y)
                {
                    weatherEditorDirty = true;
                }
            }
            dirty |= weatherEditorDirty;

            bool characterEditorDirty = false;
            if (_characterEditor != null)
            {
                var characterEditorBounds = _characterEditor.Bounds;
                if (_editorData.CharacterEditorX != characterEditorBounds.X ||
                    _editorData.CharacterEditorY != characterEditorBounds.Y)
                {
                    characterEditorDirty = true;
                }
            }
            dirty |= characterEditorDirty;

            bool dialogueEditorDirty = false;
            if (_dialogueEditor != null)
            {
                var dialogueEditorBounds = _dialogueEditor.Bounds;
                if (_editorData.DialogueEditorX != dialogueEditorBounds.X ||
                    _editorData.DialogueEditorY != dialogueEditorBounds.Y)
                {
                    dialogueEditorDirty = true;
                }
            }
            dirty |= dialogueEditorDirty;

            bool presenterEditorDirty = false;
            if (_presenterEditor != null)
            {
                var presenterEditorBounds = _presenterEditor.Bounds;
                if (_editorData.PresenterEditorX != presenterEditorBounds.X ||
                    _editorData.PresenterEditorY != presenterEditorBounds.Y)
                {
                    presenterEditorDirty = true;
                }
            }
            dirty |= presenterEditorDirty;

            // Check flags window state
            bool flagsWindowDirty = _editorData.FlagsWindowX != _flagsWindowBounds.X ||
                                    _editorData.FlagsWindowY != _flagsWindowBounds.Y ||
                                    _editorData.FlagsWindowWidth != _flagsWindowBounds.Width ||
                                    _editorData.FlagsWindowHeight != _flagsWindowBounds.Height;
            
            // Check focused flags
            bool focusedFlagsDirty = false;
            // The count is checked first and then membership, so the same flags in a different
            // order do not count as a change.
            if (_editorData.FocusedFlags.Count != _focusedFlags.Count)
            {
                focusedFlagsDirty = true;
            }
            else
            {
                foreach (var flag in _focusedFlags)
                {
                    if (!_editorData.FocusedFlags.Contains(flag))
                    {
                        focusedFlagsDirty = true;
                        break;
                    }
                }
            }

            // Check editor window size
            bool sizeChanged = _editorData.EditorWindowWidth != _editorBackBufferWidth ||
                              _editorData.EditorWindowHeight != _editorBackBufferHeight;

            // Returns early only when every category matches the stored data.
            if (!dirty && !sizeChanged && !flagsWindowDirty && !focusedFlagsDirty && !triggerListEditorDirty)
            {
                return;
            }

            _editorData.QuickPaletteSprites = _quickPaletteSprites.ToList();
            _editorData.QuickPaletteSelected = currentQuickSelectedName;
            _editorData.QuickPaletteScroll = _quickPaletteScroll;
            _editorData.QuickPaletteX = quickBounds.X;
            _editorData.QuickPaletteY = quickBounds.Y;
            _editorData.QuickPaletteWidth = quickBounds.Width;
            _editorData.QuickPaletteHeight = quickBounds.Height;
            _editorData.TileInfoPanelX = _tileInfoPanelX;
            _editorData.TileInfoPanelY = _tileInfoPanelY;
            _editorData.GeneralSettingsPanelX = _generalSettingsPanelX;
            _editorData.GeneralSettingsPanelY = _generalSettingsPanelY;

            // Save animated entity editor position
            if (_animatedEntityEditor != null)
            {
                var animatedEntityEditorBounds = _animatedEntityEditor.Bounds;
                _editorData.AnimatedEntityEditorX = animatedEntityEditorBounds.X;
                _editorData.AnimatedEntityEditorY = animatedEntityEditorBounds.Y;
            }

            // Save trigger list editor state
            if (_triggerEditor != null)
            {
                var triggerEditorBounds = _triggerEditor.Bounds;
                _editorData.TriggerEditorX = triggerEditorBounds.X;
                _editorData.TriggerEditorY = triggerEditorBounds.Y;
                _triggerEditor.SaveListEditorState(_editorData, _data.Triggers);
            }

            if (_weatherEditor != null)
            {
                var weatherEditorBounds = _weatherEditor.Bounds;
                _editorData.WeatherEditorX = weatherEditorBounds.X;
                _editorData.WeatherEditorY = weatherEditorBounds.Y;
            }

            if (_characterEditor != null)
            {
                var characterEditorBounds = _characterEditor.Bounds;
                _editorData.CharacterEditorX = characterEditorBounds.X;
                _editorData.CharacterEditorY = characterEditorBounds.Y;
            }

            if (_dialogueEditor != null)
            {
                var dialogueEditorBounds = _dialogueEditor.Bounds;
                _editorData.DialogueEditorX = dialogueEditorBounds.X;
                _editorData.DialogueEditorY = dialogueEditorBounds.Y;
            }

            if (_presenterEditor != null)
            {
                var presenterEditorBounds = _presenterEditor.Bounds;
                _editorData.PresenterEditorX = presenterEditorBounds.X;
                _editorData.PresenterEditorY = presenterEditorBounds.Y;
            }

            // Save flags window state
            _editorData.FlagsWindowX = _flagsWindowBounds.X;
            _editorData.FlagsWindowY = _flagsWindowBounds.Y;
            _editorData.FlagsWindowWidth = _flagsWindowBounds.Width;
            _editorData.FlagsWindowHeight = _flagsWindowBounds.Height;
            
            // Save focused flags
            _editorData.FocusedFlags = _focusedFlags.ToList();

            _editorData.EditorWindowWidth = _editorBackBufferWidth;
            _editorData.EditorWindowHeight = _editorBackBufferHeight;

            EditorDataSaver.SaveToFile(_editorData, "Data/editor.json");
        }

        /// <summary>
        /// Matching trims the text and ignores case, so " Darken " is accepted. Null, blank or
        /// unknown values all give LightingMode.None.
        /// </summary>
        private static LightingMode ParseLightingMode(string? mode)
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
        /// Finds the grid rooms that overlap the visible area and draws each one. Rooms are laid
        /// out in a grid of GridWidth by GridHeight cells, each the size of GameplayRect, with ids
        /// in row-major order.
        /// </summary>
        private void DrawVisibleRooms(Room room, Vector2 origin)
        {
            if (_world == null || _tilemapRenderer == null)
            {
                return;
            }

            // The visible area runs from the top of the gameplay rect to the bottom-right of the
            // virtual screen.
            var viewTopLeft = new Vector2(0f, GameplayRect.Y);
            var viewBottomRight = new Vector2(_vr.VirtualWidth, _vr.VirtualHeight);
            float roomWidth = GameplayRect.Width;
            float roomHeight = GameplayRect.Height;
            // Convert screen bounds to world coordinates (accounting for zoom)
            float topWorldX = (viewTopLeft.X - origin.X) / _editorZoom;
            float topWorldY = (viewTopLeft.Y - origin.Y) / _editorZoom;
            float bottomWorldX = (viewBottomRight.X - origin.X) / _editorZoom;
            float bottomWorldY = (viewBottomRight.Y - origin.Y) / _editorZoom;

            int minCol = (int)Math.Floor(topWorldX / roomWidth);
            // The 1 px is taken off before dividing so that an edge lying exactly on a room
            // boundary doesn't pull in the next room. For example, with origin (0,40), zoom 1 and
            // a 320x180 gameplay rect at y 40 on a 320x220 screen, the world range is
            // (0,0)–(320,180), and maxCol = floor(319/320) = 0, maxRow = floor(179/180) = 0, so
            // only room 0 is drawn.
            int maxCol = (int)Math.Floor((bottomWorldX - 1) / roomWidth);
            int minRow = (int)Math.Floor(topWorldY / roomHeight);
            int maxRow = (int)Math.Floor((bottomWorldY - 1) / roomHeight);

            for (int row = minRow; row <= maxRow; row++)
            {
                // Rows and columns outside the grid are skipped, so panning past the world's edge
                // draws nothing there.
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

                    int roomId = row * GridWidth + col;
                    // Runs for each visible cell, before the lookup, passing the current room's
                    // pixel size.
                    EnsureRoomExists(roomId, room.PixelWidth, room.PixelHeight, false);
                    if (!_world.TryGetRoom(roomId, out var otherRoom))
                    {
                        continue;
                    }

                    var roomWorld = new Vector2(col * roomWidth, row * roomHeight);
                    var roomOffset = RoomToEditorOffset(roomWorld);

                    if (roomId == room.Id)
                    {
                        // In the room being edited, the other layers are drawn dimmed to 35%. The
                        // edited layer is drawn afterwards at full strength, so it appears over
                        // them.
                        for (int layer = 1; layer <= 5; layer++)
                        {
                            if (layer == _editorLayer)
                            {
                                continue;
                            }

                            _tilemapRenderer.DrawLayer(_spriteBatch, otherRoom.Map, layer, roomOffset,
                                Color.White * 0.35f, true, true, true);
                        }

                        _tilemapRenderer.DrawLayer(_spriteBatch, otherRoom.Map, _editorLayer, roomOffset, Color.White, true, true, true);
                        DrawAnimatedEntities(_spriteBatch, otherRoom, roomOffset, Color.White);
                        DrawItemEntities(_spriteBatch, otherRoom, roomOffset, Color.White);
                        // The room being edited gets a yellow outline; neighbouring rooms get a
                        // dim white one.
                        DrawWorldRectOutline(roomWorld, (int)roomWidth, (int)roomHeight, Color.Yellow);
                    }
                    else
                    {
                        // Neighbouring rooms, with all five layers, their entities and their
                        // outlines, are drawn at 35% so they read as context only.
                        for (int layer = 1; layer <= 5; layer++)
                        {
                            _tilemapRenderer.DrawLayer(_spriteBatch, otherRoom.Map, layer, roomOffset,
                                Color.White * 0.35f, true, true, true);
                        }

                        DrawAnimatedEntities(_spriteBatch, otherRoom, roomOffset, Color.White * 0.35f);
                        DrawItemEntities(_spriteBatch, otherRoom, roomOffset, Color.White * 0.35f);
                        DrawWorldRectOutline(roomWorld, (int)roomWidth, (int)roomHeight, Color.White * 0.35f);
                    }
                }
            }
        }
    }
}
