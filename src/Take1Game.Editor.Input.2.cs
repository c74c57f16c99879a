/*
 * Handles the editor's inline outliner renaming, the map-width commit, and the palette and
 * quick-palette windows, both drawing and clicks. Renaming is a small state machine kept in shared
 * `_outlinerRename*` fields. StartOutlinerRenaming fills them, HandleOutlinerRenaming edits the
 * text each frame by comparing against `_prevEditorKeyboard`, and FinishOutlinerRenaming writes
 * the name back, saves, and clears the state. Palette windows and the quick palette lay sprites
 * out in a grid from cell size, column count and scroll offset. The click and lookup methods
 * repeat the same arithmetic, so a cell that is drawn and a cell that is hit always map to the
 * same sprite index. The quick palette stores sprite names rather than definitions and resolves
 * them through `_spriteLookup` whenever it draws or is clicked.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using FFmpeg.AutoGen;
using System.Text.Json;
using System.IO.Compression;
using System.Linq;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.Rendering;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Starts inline renaming in one of two ways. A null entry means the call came from the
        /// tile context menu: the target comes from the `_tileContextMenu*` fields and its outliner
        /// index is looked up. Otherwise the given entry and index are used directly. Each branch
        /// sets the rename kind and target, seeds the edit text from the current display name,
        /// places the caret at the end, and resets the blink timer.
        /// </summary>
        private void StartOutlinerRenaming(OutlinerEntry? entry, int entryIndex)
        {
            if (entry == null)
            {
                // Called from context menu - get the entry from the context menu state
                var room = _world?.CurrentRoom;
                // With no current room the method returns before CloseTileContextMenu, so the
                // context menu stays open and renaming does not start.
                if (room == null) return;

                // Entries are rebuilt from the room so the stored index refers to the outliner's
                // current ordering rather than a cached list.
                var entries = BuildOutlinerEntries(room);
                int idx = -1;

                // Only one context target is used, checked in order tile, item, animated entity.
                // If none is set, renaming does not start, but the method still returns here.
                if (_tileContextMenuTile != null)
                {
                    // Find the index of this tile in the entries list
                    for (int i = 0; i < entries.Count; i++)
                    {
                        // Matching is by reference, so another entry with equal field values can
                        // never be picked by mistake.
                        if (ReferenceEquals(entries[i].Tile, _tileContextMenuTile))
                        {
                            idx = i;
                            break;
                        }
                    }

                    // Renaming starts even when the tile was not found in the entries; the stored
                    // index then stays -1.
                    _outlinerRenaming = true;
                    _outlinerRenamingKind = OutlinerRenameKind.Tile;
                    _outlinerRenamingTile = _tileContextMenuTile;
                    var tileLabel = GetTileOutlinerLabel(_tileContextMenuTile);
                    // The label is cut at the first " (" so only the name part is edited. For
                    // example, a label "grass (3, 4)" gives "grass". Because the test is
                    // `parenIndex > 0`, a label that begins with " (" is kept whole.
                    var parenIndex = tileLabel.IndexOf(" (");
                    _outlinerRenameText = parenIndex > 0 ? tileLabel.Substring(0, parenIndex) : tileLabel;
                    _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                    _outlinerRenameCaretBlinkTimer = 0f;
                    _outlinerRenamingEntryIndex = idx;
                    CloseTileContextMenu();
                }
                else if (_tileContextMenuItem != null)
                {
                    for (int i = 0; i < entries.Count; i++)
                    {
                        if (ReferenceEquals(entries[i].Item, _tileContextMenuItem))
                        {
                            idx = i;
                            break;
                        }
                    }

                    _outlinerRenaming = true;
                    _outlinerRenamingKind = OutlinerRenameKind.Item;
                    _outlinerRenamingItem = _tileContextMenuItem;
                    // Items edit their Name, falling back to the Id when the Name is blank or
                    // whitespace. The same fallback appears in the entry-based path below.
                    _outlinerRenameText = string.IsNullOrWhiteSpace(_tileContextMenuItem.Name) ? _tileContextMenuItem.Id : _tileContextMenuItem.Name;
                    _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                    _outlinerRenameCaretBlinkTimer = 0f;
                    _outlinerRenamingEntryIndex = idx;
                    CloseTileContextMenu();
                }
                else if (_tileContextMenuAnimatedEntity != null)
                {
                    for (int i = 0; i < entries.Count; i++)
                    {
                        if (ReferenceEquals(entries[i].AnimatedEntity, _tileContextMenuAnimatedEntity))
                        {
                            idx = i;
                            break;
                        }
                    }

                    _outlinerRenaming = true;
                    _outlinerRenamingKind = OutlinerRenameKind.AnimatedEntity;
                    _outlinerRenamingAnimatedEntity = _tileContextMenuAnimatedEntity;
                    // For animated entities the edited text is the active animation id, falling
                    // back to the entity Id. FinishOutlinerRenaming writes the text back as the
                    // animation id, not as a display name.
                    _outlinerRenameText = string.IsNullOrWhiteSpace(_tileContextMenuAnimatedEntity.Data.ActiveAnimationId) ? _tileContextMenuAnimatedEntity.Id : _tileContextMenuAnimatedEntity.Data.ActiveAnimationId;
                    _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                    _outlinerRenameCaretBlinkTimer = 0f;
                    _outlinerRenamingEntryIndex = idx;
                    CloseTileContextMenu();
                }
                // Returning here keeps the context-menu path from falling into the entry switch
                // below, where `entry.Value` would fail on a null entry.
                return;
            }

            // Use the passed entry and index
            switch (entry.Value.Kind)
            {
                // This path stores the caller's entryIndex unchanged and does not close the
                // context menu. An entry whose target is null leaves every rename field untouched.
                case OutlinerEntryKind.Tile:
                    if (entry.Value.Tile != null)
                    {
                        _outlinerRenaming = true;
                        _outlinerRenamingKind = OutlinerRenameKind.Tile;
                        _outlinerRenamingTile = entry.Value.Tile;
                        var tileLabel = GetTileOutlinerLabel(entry.Value.Tile);
                        var parenIndex = tileLabel.IndexOf(" (");
                        _outlinerRenameText = parenIndex > 0 ? tileLabel.Substring(0, parenIndex) : tileLabel;
                        _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                        _outlinerRenameCaretBlinkTimer = 0f;
                        _outlinerRenamingEntryIndex = entryIndex;
                    }
                    break;

                case OutlinerEntryKind.Item:
                    if (entry.Value.Item != null)
                    {
                        _outlinerRenaming = true;
                        _outlinerRenamingKind = OutlinerRenameKind.Item;
                        _outlinerRenamingItem = entry.Value.Item;
                        _outlinerRenameText = string.IsNullOrWhiteSpace(entry.Value.Item.Name) ? entry.Value.Item.Id : entry.Value.Item.Name;
                        _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                        _outlinerRenameCaretBlinkTimer = 0f;
                        _outlinerRenamingEntryIndex = entryIndex;
                    }
                    break;

                case OutlinerEntryKind.AnimatedEntity:
                    if (entry.Value.AnimatedEntity != null)
                    {
                        _outlinerRenaming = true;
                        _outlinerRenamingKind = OutlinerRenameKind.AnimatedEntity;
                        _outlinerRenamingAnimatedEntity = entry.Value.AnimatedEntity;
                        _outlinerRenameText = string.IsNullOrWhiteSpace(entry.Value.AnimatedEntity.Data.ActiveAnimationId) ? entry.Value.AnimatedEntity.Id : entry.Value.AnimatedEntity.Data.ActiveAnimationId;
                        _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                        _outlinerRenameCaretBlinkTimer = 0f;
                        _outlinerRenamingEntryIndex = entryIndex;
                    }
                    break;
            }
        }

        /// <summary>
        /// Commits the edit, and what gets saved depends on the kind. A tile rename sets SpriteName
        /// and saves the room map. An item rename changes the shared entity definition in `_data`
        /// and saves game data. An animated entity rename changes and applies the active animation
        /// id, then saves the room map. A blank or whitespace-only result changes nothing, but
        /// rename mode still ends.
        /// </summary>
        private void FinishOutlinerRenaming(Room room)
        {
            // Returns at once when no rename is active, so a stray second call does nothing.
            if (!_outlinerRenaming) return;

            // Surrounding whitespace is trimmed, so "  rock " is stored as "rock".
            var newName = _outlinerRenameText.Trim();
            switch (_outlinerRenamingKind)
            {
                case OutlinerRenameKind.Tile:
                    if (_outlinerRenamingTile != null && !string.IsNullOrWhiteSpace(newName))
                    {
                        _outlinerRenamingTile.SpriteName = newName;
                        // The dirty flag is raised just for the save call and cleared right after
                        // it. The same bracket is used in the other two branches.
                        _editorDirty = true;
                        SaveCurrentRoomMap(room);
                        _editorDirty = false;
                    }
                    break;
                case OutlinerRenameKind.Item:
                    if (_outlinerRenamingItem != null && !string.IsNullOrWhiteSpace(newName))
                    {
                        // The rename lands on the first definition in `_data.Entities` whose Id
                        // equals the item's Id, not on the item instance. If no definition
                        // matches, nothing is changed or saved.
                        var def = _data.Entities.FirstOrDefault(e => e.Id == _outlinerRenamingItem.Id);
                        if (def != null)
                        {
                            def.Name = newName;
                            _editorDirty = true;
                            SaveGameData();
                            _editorDirty = false;
                        }
                    }
                    break;
                case OutlinerRenameKind.AnimatedEntity:
                    if (_outlinerRenamingAnimatedEntity != null && !string.IsNullOrWhiteSpace(newName))
                    {
                        _outlinerRenamingAnimatedEntity.Data.ActiveAnimationId = newName;
                        // The stored id and the live entity are both updated, so the entity
                        // switches to the new animation id in the same frame.
                        _outlinerRenamingAnimatedEntity.SetActiveAnimation(newName);
                        _editorDirty = true;
                        SaveCurrentRoomMap(room);
                        _editorDirty = false;
                    }
                    break;
            }

            // The rename state is cleared whether or not anything was saved. `_outlinerRenameText`
            // and `_outlinerRenamingEntryIndex` keep their last values.
            _outlinerRenaming = false;
            _outlinerRenamingTile = null;
            _outlinerRenamingItem = null;
            _outlinerRenamingAnimatedEntity = null;
            _outlinerRenameKeyHeld = null;
            _outlinerRenameKeyHoldTime = 0f;
        }

        /// <summary>
        /// Runs once per frame while renaming is active. A key counts as newly pressed when it is
        /// down now and was not down in `_prevEditorKeyboard`. Each exit path stores the current
        /// state back into that field, so a press is seen exactly once.
        /// </summary>
        private void HandleOutlinerRenaming(Room room)
        {
            var keyboard = Keyboard.GetState();
            var prevKeyboard = _prevEditorKeyboard;
            // With no recorded game time, dt is 0 and the Backspace/Delete hold timer does not
            // advance.
            float dt = (float)(_currentGameTime?.ElapsedGameTime.TotalSeconds ?? 0);

            if (keyboard.IsKeyDown(Keys.Enter) && !prevKeyboard.IsKeyDown(Keys.Enter))
            {
                FinishOutlinerRenaming(room);
                // The keyboard state is saved before returning, so the Enter that committed is not
                // seen as a fresh press on a later frame.
                _prevEditorKeyboard = keyboard;
                return;
            }
            if (keyboard.IsKeyDown(Keys.Escape) && !prevKeyboard.IsKeyDown(Keys.Escape))
            {
                // Escape cancels: it clears the same fields as FinishOutlinerRenaming but writes
                // nothing back and saves nothing.
                _outlinerRenaming = false;
                _outlinerRenamingTile = null;
                _outlinerRenamingItem = null;
                _outlinerRenamingAnimatedEntity = null;
                _outlinerRenameKeyHeld = null;
                _outlinerRenameKeyHoldTime = 0f;
                _prevEditorKeyboard = keyboard;
                return;
            }

            // Backspace / Delete with hold-to-repeat
            bool backDown = keyboard.IsKeyDown(Keys.Back);
            // When both keys are held, Backspace takes precedence (see targetKey).
            bool delDown = keyboard.IsKeyDown(Keys.Delete);
            // Deletion repeats while the key is held. It deletes once on the first frame, then
            // waits for the hold time to pass 0.5 s. Once past 0.5 s,
            // OutlinerRenameKeyRepeatInterval is subtracted per delete, so the hold time keeps
            // dropping just under 0.5 s and climbing back, one repeat interval apart, whenever
            // that interval is shorter than 0.5 s.
            bool deleteNow = false;
            if (backDown || delDown)
            {
                var targetKey = backDown ? Keys.Back : Keys.Delete;
                // Switching between Backspace and Delete counts as a new press: the else branch
                // restarts the hold timer and deletes at once.
                if (_outlinerRenameKeyHeld == targetKey)
                {
                    _outlinerRenameKeyHoldTime += dt;
                    var interval = _outlinerRenameKeyHoldTime < 0.5f
                        ? 0.5f
                        : OutlinerRenameKeyRepeatInterval;
                    // At about 60 fps (dt ≈ 0.0167 s), the first repeat comes on the frame the
                    // hold time first reaches 0.5 s, about 30 frames after the press.
                    if (_outlinerRenameKeyHoldTime >= interval)
                    {
                        deleteNow = true;
                        _outlinerRenameKeyHoldTime -= interval;
                    }
                }
                else
                {
                    _outlinerRenameKeyHeld = targetKey;
                    _outlinerRenameKeyHoldTime = 0f;
                    deleteNow = true;
                }
            }
            else
            {
                // Releasing both keys clears the held key, so the next press deletes immediately
                // again.
                _outlinerRenameKeyHeld = null;
                _outlinerRenameKeyHoldTime = 0f;
            }

            if (deleteNow)
            {
                // Backspace removes the character before the caret and moves the caret left. At
                // position 0 nothing happens.
                if (backDown && _outlinerRenameCaretPosition > 0)
                {
                    _outlinerRenameText = _outlinerRenameText.Remove(_outlinerRenameCaretPosition - 1, 1);
                    _outlinerRenameCaretPosition--;
                }
                else if (delDown && _outlinerRenameCaretPosition < _outlinerRenameText.Length)
                {
                    _outlinerRenameText = _outlinerRenameText.Remove(_outlinerRenameCaretPosition, 1);
                }
            }

            // Handle all pressed keys (new presses only, not held)
            var currentKeys = keyboard.GetPressedKeys();
            foreach (var key in currentKeys)
            {
                if (prevKeyboard.IsKeyDown(key)) continue;
                // Backspace and Delete are skipped here because the hold-to-repeat block above
                // already applied them this frame.
                if (key == Keys.Back || key == Keys.Delete) continue; // handled with repeat above
                // Caret keys clamp at the ends of the text. When Left is pressed at 0 or Right at
                // the end, the key falls through to KeyToChar in the else branch instead.
                if (key == Keys.Left && _outlinerRenameCaretPosition > 0)
                    _outlinerRenameCaretPosition--;
                else if (key == Keys.Right && _outlinerRenameCaretPosition < _outlinerRenameText.Length)
                    _outlinerRenameCaretPosition++;
                else if (key == Keys.Home)
                    _outlinerRenameCaretPosition = 0;
                else if (key == Keys.End)
                    _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                else
                {
                    var c = KeyToChar(key, keyboard);
                    // Typed characters are inserted at the caret only while the text is under 100
                    // characters, so it never grows beyond 100. Keys KeyToChar maps to null are
                    // ignored.
                    if (c.HasValue && _outlinerRenameText.Length < 100)
                    {
                        _outlinerRenameText = _outlinerRenameText.Insert(_outlinerRenameCaretPosition, c.Value.ToString());
                        _outlinerRenameCaretPosition++;
                    }
                }
            }

            _prevEditorKeyboard = keyboard;
        }

        /// <summary>
        /// Commits the width edit. The trimmed text must parse as an int and is clamped to 1–256,
        /// so "300" gives 256 and "0" gives 1. ResizeMap is called only when the result differs
        /// from the current width. Text that does not parse is discarded, and editing ends in every
        /// case.
        /// </summary>
        private void FinishMapWidthEditing()
        {
            if (!_mapWidthEditing) return;
            if (int.TryParse(_mapWidthText.Trim(), out int newWidth))
            {
                newWidth = Math.Clamp(newWidth, 1, 256);
                if (newWidth != _data.Settings.MapWidth)
                {
                    ResizeMap(newWidth, _data.Settings.MapHeight);
                }
            }
            _mapWidthEditing = false;
        }
        /// <summary>
        /// Draws every palette window in list order. Each DrawPaletteWindow call sets and restores
        /// the scissor rectangle for its own content.
        /// </summary>
        private void DrawPaletteWindows()
        {
            if (_pixel == null) return;
            for (int i = 0; i < _editorPaletteWindows.Count; i++)
            {
                var window = _editorPaletteWindows[i];
                DrawPaletteWindow(window);
            }
        }

        /// <summary>
        /// Draws one palette window: backdrop, header, outline, close button, a title that appends
        /// the hovered sprite name, then the sprite grid. The grid uses the same sorted order, cell
        /// size, column count and scroll as TryGetPaletteWindowSprite, so clicks select what is
        /// drawn.
        /// </summary>
        private void DrawPaletteWindow(PaletteWindow window)
        {
            if (_pixel == null) return;
            var windowRect = window.Bounds;
            var headerRect = new Rectangle(windowRect.X, windowRect.Y, windowRect.Width, PaletteHeaderHeight);
            var content = GetPaletteContentRect(window);
            // The current scissor rectangle is kept so it can be restored after the grid is
            // clipped to the content area.
            var scissor = GraphicsDevice.ScissorRectangle;
            var closeRect = GetPaletteCloseRect(window);

            _spriteBatch.Draw(_pixel, windowRect, Color.Black * 0.75f);
            _spriteBatch.Draw(_pixel, headerRect, Color.Black * 0.9f);
            DrawRectOutline(windowRect, Color.White * 0.6f);
            DrawPaletteCloseButton(closeRect);

            var titleText = window.Source;
            if (!string.IsNullOrEmpty(window.HoverSpriteName))
            {
                titleText = window.Source + " - " + window.HoverSpriteName;
            }
            DrawEditorText(titleText, new Vector2(windowRect.X + 6, windowRect.Y + 2), Color.White);

            // A source with no sprites returns here, leaving only the frame and title, and the
            // resize handle below is not drawn.
            if (!_editorSpritesBySource.TryGetValue(window.Source, out var sprites) || sprites.Count == 0)
                return;

            var orderedSprites = GetSortedPaletteSprites(window);
            int cellSize = GetPaletteCellSize(window.Source);
            // Columns are at least 1, so a content area narrower than one cell still lays out a
            // single column. For example, a width of 100 with 32-pixel cells gives 3 columns.
            int columns = Math.Max(1, content.Width / cellSize);
            GraphicsDevice.ScissorRectangle = content;

            for (int i = 0; i < orderedSprites.Count; i++)
            {
                int row = i / columns;
                int col = i % columns;
                int x = content.X + col * cellSize;
                // Window.Scroll is a pixel offset subtracted from every row, so a scroll of 40
                // moves the first row 40 pixels above the content top.
                int y = content.Y + row * cellSize - window.Scroll;
                var cellRect = new Rectangle(x, y, cellSize, cellSize);
                // Cells lying wholly outside the content rectangle are skipped, so only the
                // visible rows are drawn.
                if (cellRect.Right < content.Left || cellRect.Left > content.Right ||
                    cellRect.Bottom < content.Top || cellRect.Top > content.Bottom)
                {
                    continue;
                }

                var sprite = orderedSprites[i];
                // Each sprite is centred in its cell at native size. A 16×16 sprite in a 32-pixel
                // cell is inset by 8 pixels on each axis.
                int drawX = x + (cellSize - sprite.Width) / 2;
                int drawY = y + (cellSize - sprite.Height) / 2;
                var destRect = new Rectangle(drawX, drawY, sprite.Width, sprite.Height);
                _spriteBatch.Draw(GetTextureOrThrow("Textures/tiles"), destRect, sprite.SourceRect, Color.White);

                // The selection outline depends on reference identity with
                // `_editorSelectedSprite`, not on the sprite name.
                if (ReferenceEquals(_editorSelectedSprite, sprite))
                {
                    DrawRectOutline(cellRect, Color.Yellow);
                }
            }

            // The scissor is restored before the resize handle is drawn, so the handle is not
            // clipped to the content area.
            GraphicsDevice.ScissorRectangle = scissor;

            var resizeRect = GetPaletteResizeHandleRect(window);
            _spriteBatch.Draw(_pixel, resizeRect, Color.White * 0.5f);
        }

        /// <summary>
        /// Draws an enlarged tile preview next to the mouse. The sprite is scaled ×8 with 6 pixels
        /// of padding and placed 18 pixels right of and below the cursor. The box is then pushed
        /// back inside the virtual screen.
        /// </summary>
        private void DrawTileHoverPreview()
        {
            if (_pixel == null || _editorTileHoverPreviewSprite == null) return;
            // A missing tiles texture quietly skips the preview instead of throwing as
            // GetTextureOrThrow does elsewhere.
            if (!_textures.TryGetValue("Textures/tiles", out var texture)) return;

            var sprite = _editorTileHoverPreviewSprite;
            const int scalePx = 8;
            const int padding = 6;
            const int offsetX = 18;
            const int offsetY = 18;

            int imageW = sprite.SourceRect.Width * scalePx;
            int imageH = sprite.SourceRect.Height * scalePx;
            // A 16×16 sprite gives a 128×128 image inside a 140×140 box.
            int boxW = imageW + padding * 2;
            int boxH = imageH + padding * 2;

            int boxX = _editorTileHoverPreviewMousePos.X + offsetX;
            int boxY = _editorTileHoverPreviewMousePos.Y + offsetY;

            // Example: with a virtual width of 640 and the mouse at x = 600, a 140-wide box starts
            // at 618, overflows, and is moved to 500. The zero clamps run last, so if the box is
            // larger than the screen it stays anchored at the top-left.
            if (boxX + boxW > _vr.VirtualWidth) boxX = _vr.VirtualWidth - boxW;
            if (boxY + boxH > _vr.VirtualHeight) boxY = _vr.VirtualHeight - boxH;
            if (boxX < 0) boxX = 0;
            if (boxY < 0) boxY = 0;

            var boxRect = new Rectangle(boxX, boxY, boxW, boxH);
            var imageRect = new Rectangle(boxX + padding, boxY + padding, imageW, imageH);

            var backdrop = new Color(64, 64, 64) * 0.9f;
            _spriteBatch.Draw(_pixel, boxRect, backdrop);
            DrawRectOutline(boxRect, Color.White * 0.6f);
            _spriteBatch.Draw(texture, imageRect, sprite.SourceRect, Color.White);
        }
        /// <summary>
        /// Draws the quick palette from `_quickPaletteSprites`, which holds names resolved through
        /// `_spriteLookup`. Header, Del button and resize handle are drawn before the empty check,
        /// so they show even when the list is empty.
        /// </summary>
        private void DrawQuickPaletteWindow()
        {
            if (_pixel == null) return;
            var windowRect = GetQuickPaletteRect();
            var headerRect = new Rectangle(windowRect.X, windowRect.Y, windowRect.Width, PaletteHeaderHeight);
            var content = GetQuickPaletteContentRect(windowRect);
            var deleteRect = GetQuickPaletteDeleteRect(windowRect);
            var resizeRect = GetQuickPaletteResizeHandleRect(windowRect);
            var scissor = GraphicsDevice.ScissorRectangle;

            _spriteBatch.Draw(_pixel, windowRect, Color.Black * 0.75f);
            _spriteBatch.Draw(_pixel, headerRect, Color.Black * 0.9f);
            DrawRectOutline(windowRect, Color.White * 0.6f);
            DrawEditorText("Quick Palette", new Vector2(windowRect.X + 6, windowRect.Y + 2), Color.White);
            DrawSmallButton(deleteRect, "Del");
            _spriteBatch.Draw(_pixel, resizeRect, Color.White * 0.4f);

            if (_quickPaletteSprites.Count == 0)
            {
                DrawEditorText("Empty", new Vector2(content.X + 4, content.Y + 4), Color.White);
                return;
            }

            // The layout uses the same cell size, column count and scroll as
            // TryHandleQuickPaletteClick and TryGetQuickPaletteSprite, so indices match between
            // drawing and clicking.
            int cellSize = GetQuickPaletteCellSize();
            int columns = Math.Max(1, content.Width / cellSize);
            GraphicsDevice.ScissorRectangle = content;

            for (int i = 0; i < _quickPaletteSprites.Count; i++)
            {
                int row = i / columns;
                int col = i % columns;
                int x = content.X + col * cellSize;
                int y = content.Y + row * cellSize - _quickPaletteScroll;

                var cellRect = new Rectangle(x, y, cellSize, cellSize);
                if (cellRect.Right < content.Left || cellRect.Left > content.Right ||
                    cellRect.Bottom < content.Top || cellRect.Top > content.Bottom)
                {
                    continue;
                }

                var spriteName = _quickPaletteSprites[i];
                // A name missing from `_spriteLookup` leaves its cell blank, but the slot still
                // counts, so later sprites keep their indices.
                if (_spriteLookup.TryGetValue(spriteName, out var sprite))
                {
                    int drawX = x + (cellSize - sprite.Width) / 2;
                    int drawY = y + (cellSize - sprite.Height) / 2;
                    var destRect = new Rectangle(drawX, drawY, sprite.Width, sprite.Height);
                    _spriteBatch.Draw(GetTextureOrThrow("Textures/tiles"), destRect, sprite.SourceRect, Color.White);

                    // Quick-palette selection is tracked by index, unlike the reference check used
                    // in palette windows.
                    if (i == _quickPaletteSelectedIndex)
                    {
                        DrawRectOutline(cellRect, Color.Yellow);
                    }
                }
            }

            GraphicsDevice.ScissorRectangle = scissor;
        }
        /// <summary>
        /// Begins a placement drag from the current palette selection, and only in Edit mode. With
        /// the Brush tool and a selected sprite, an "items" source (case-insensitive) starts an
        /// item drag. Any other source builds a tile that is not yet added to the room. Otherwise
        /// GetRoomPlacementKind picks the drag kind.
        /// </summary>
        private void StartPalettePlacementDrag()
        {
            if (_editorMode != EditorMode.Edit) return;
            if (_editorTileTool == TileToolKind.Brush && _editorSelectedSprite != null)
            {
                if (_editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase))
                {
                    BeginPlacementDrag(PlacementDragKind.Item, null);
                    return;
                }

                var tile = CreatePlacementTile(Vector2.Zero, addToRoom: false);
                if (tile != null)
                {
                    BeginPlacementDrag(PlacementDragKind.Tile, tile);
                }
                // In the brush branch, a null tile starts no drag, and the method returns either
                // way so the room-placement logic below is not reached.
                return;
            }

            var kind = GetRoomPlacementKind();
            if (kind == RoomPlacementKind.Item)
            {
                BeginPlacementDrag(PlacementDragKind.Item, null);
            }
            else if (kind == RoomPlacementKind.Tile)
            {
                var tile = CreatePlacementTile(Vector2.Zero, addToRoom: false);
                // Outside the brush branch, a null tile blocks the drag only under the Brush tool;
                // other tools begin a tile drag with a null tile.
                if (tile == null && _editorTileTool == TileToolKind.Brush) return;
                BeginPlacementDrag(PlacementDragKind.Tile, tile);
            }
        }

        /// <summary>
        /// Handles a left click on a palette window, but only when palette windows are topmost at
        /// that point. The window is raised, then regions are checked in the order close, resize
        /// handle, header, content. Any click on the window returns true, so it does not fall
        /// through to the map beneath.
        /// </summary>
        private bool TryHandlePaletteWindowClick(Point pos, MouseState mouse)
        {
            var top = GetTopmostEditorWindowKindAt(pos);
            if (top != EditorWindowKind.PaletteWindows) return false;
            int windowIndex = GetPaletteWindowIndexAt(pos);
            if (windowIndex < 0) return false;
            BringWindowToFront(EditorWindowKind.PaletteWindows);
            // The index returned by BringPaletteToFront is the one used from here on.
            // `_editorPaletteWindows` is re-indexed with it below.
            windowIndex = BringPaletteToFront(windowIndex);
            var window = _editorPaletteWindows[windowIndex];
            var headerRect = new Rectangle(window.Bounds.X, window.Bounds.Y, window.Bounds.Width, PaletteHeaderHeight);
            var resizeRect = GetPaletteResizeHandleRect(window);
            var closeRect = GetPaletteCloseRect(window);
            var content = GetPaletteContentRect(window);

            if (closeRect.Contains(pos))
            {
                ClosePaletteWindow(windowIndex);
                return true;
            }

            if (resizeRect.Contains(pos))
            {
                window.Resizing = true;
                window.ResizeStartMouse = pos;
                // The starting mouse point and size are recorded; `Resizing` is set and the window
                // is written back to the list.
                window.ResizeStartSize = new Point(window.Bounds.Width, window.Bounds.Height);
                _editorPaletteWindows[windowIndex] = window;
                _activePaletteIndex = windowIndex;
                return true;
            }

            if (headerRect.Contains(pos))
            {
                window.Dragging = true;
                // DragOffset keeps the grab point inside the header, and the starting screen
                // position and bounds are recorded. The changed window is written back to the
                // list.
                window.DragOffset = new Point(pos.X - window.Bounds.X, pos.Y - window.Bounds.Y);
                window.DragStartScreenPos = new Point(mouse.X, mouse.Y);
                window.DragStartBounds = window.Bounds;
                _editorPaletteWindows[windowIndex] = window;
                _activePaletteIndex = windowIndex;
                return true;
            }

            if (content.Contains(pos))
            {
                SelectPaletteTile(window, pos);
                // The window is written back after SelectPaletteTile because that call receives
                // and may change it.
                _editorPaletteWindows[windowIndex] = window;
                return true;
            }

            // Clicks on the window outside these regions, such as the border strip, are still
            // consumed.
            return true;
        }

        /// <summary>
        /// Right-click adds the sprite under the cursor to the quick palette. Unlike the left-click
        /// handler it does not check the topmost window kind. It returns false outside the content
        /// area or on an empty cell, leaving the click to the caller.
        /// </summary>
        private bool TryHandlePaletteWindowRightClick(Point pos)
        {
            int windowIndex = GetPaletteWindowIndexAt(pos);
            if (windowIndex < 0) return false;
            var window = _editorPaletteWindows[windowIndex];
            var content = GetPaletteContentRect(window);
            if (!content.Contains(pos)) return false;

            if (TryGetPaletteWindowSprite(window, pos, out var sprite))
            {
                AddToQuickPalette(sprite);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles a left click on the quick palette when it is topmost: Del removes the selected
        /// sprite, the resize handle and header start resize or drag, and a sprite cell selects it
        /// and starts a placement drag. Every click inside the window returns true.
        /// </summary>
        private bool TryHandleQuickPaletteClick(Point pos)
        {
            if (GetTopmostEditorWindowKindAt(pos) != EditorWindowKind.QuickPalette) return false;

            var windowRect = GetQuickPaletteRect();
            if (!windowRect.Contains(pos)) return false;
            BringWindowToFront(EditorWindowKind.QuickPalette);

            var headerRect = new Rectangle(windowRect.X, windowRect.Y, windowRect.Width, PaletteHeaderHeight);
            var resizeRect = GetQuickPaletteResizeHandleRect(windowRect);
            var deleteRect = GetQuickPaletteDeleteRect(windowRect);

            if (deleteRect.Contains(pos))
            {
                // With no valid selection, Del does nothing but is still consumed.
                if (_quickPaletteSelectedIndex >= 0 && _quickPaletteSelectedIndex < _quickPaletteSprites.Count)
                {
                    _quickPaletteSprites.RemoveAt(_quickPaletteSelectedIndex);
                    if (_quickPaletteSprites.Count > 0)
                    {
                        // After removal the selection stays at the same index, now the next name,
                        // unless the last one was removed. Example: with 3 names and index 2
                        // deleted, the count becomes 2, so the selection moves to index 1.
                        if (_quickPaletteSelectedIndex < _quickPaletteSprites.Count)
                        {
                            var newSelection = _quickPaletteSprites[_quickPaletteSelectedIndex];
                            if (_spriteLookup.TryGetValue(newSelection, out var sprite))
                            {
                                SetEditorSelectedSprite(sprite);
                            }
                        }
                        else
                        {
                            _quickPaletteSelectedIndex--;
                            var newSelection = _quickPaletteSprites[_quickPaletteSelectedIndex];
                            if (_spriteLookup.TryGetValue(newSelection, out var sprite))
                            {
                                SetEditorSelectedSprite(sprite);
                            }
                        }
                    }
                    else
                    {
                        _quickPaletteSelectedIndex = -1;
                        // When the list becomes empty, the field is cleared directly and
                        // SetEditorSelectedSprite is not called.
                        _editorSelectedSprite = null;
                    }
                    // Scroll is re-clamped because the list got shorter, and editor data is saved
                    // only if it changed.
                    ClampQuickPaletteScroll();
                    SaveEditorDataIfChanged();
                }
                return true;
            }

            if (resizeRect.Contains(pos))
            {
                _quickPaletteResizing = true;
                _quickPaletteResizeStartMouse = pos;
                _quickPaletteResizeStartSize = new Point(windowRect.Width, windowRect.Height);
                return true;
            }

            if (headerRect.Contains(pos))
            {
                _quickPaletteDragging = true;
                _quickPaletteDragOffset = new Point(pos.X - windowRect.X, pos.Y - windowRect.Y);
                return true;
            }

            // Click on sprite to start placement drag
            var content = GetQuickPaletteContentRect(windowRect);
            // Clicks inside the window but outside the content area, such as on the border, are
            // consumed without effect.
            if (!content.Contains(pos)) return true;

            int cellSize = GetQuickPaletteCellSize();
            int columns = Math.Max(1, content.Width / cellSize);
            int relX = pos.X - content.X;
            // Scroll is added to turn screen coordinates into grid coordinates. With a scroll of
            // 64 and 32-pixel cells, a click 10 pixels below the content top falls in row 2.
            int relY = pos.Y - content.Y + _quickPaletteScroll;
            int col = relX / cellSize;
            int row = relY / cellSize;
            // Clicks in the leftover strip to the right of the last full column are ignored. With
            // a width of 100 and 32-pixel cells, x offsets 96–99 give column 3, which is rejected.
            if (col >= columns) return true;
            int index = row * columns + col;
            if (index < 0 || index >= _quickPaletteSprites.Count) return true;

            var spriteName = _quickPaletteSprites[index];
            // A stale name that no longer resolves is ignored. Otherwise the sprite is selected,
            // its index stored, data saved if changed, and a placement drag started.
            if (_spriteLookup.TryGetValue(spriteName, out var selectedSprite))
            {
                SetEditorSelectedSprite(selectedSprite);
                _quickPaletteSelectedIndex = index;
                SaveEditorDataIfChanged();
                StartPalettePlacementDrag();
            }
            return true;
        }

        /// <summary>
        /// Builds a new sorted list on every call, using NaturalStringComparer on sprite names.
        /// Drawing and hit-testing both call it, so their indices agree. An unknown or empty source
        /// gives an empty list.
        /// </summary>
        private List<SpriteDefinition> GetSortedPaletteSprites(PaletteWindow window)
        {
            if (!_editorSpritesBySource.TryGetValue(window.Source, out var sprites) || sprites.Count == 0)
                return new List<SpriteDefinition>();

            return sprites.OrderBy(s => s.Name, NaturalStringComparer.Instance).ToList();
        }

        /// <summary>
        /// Maps a point to a palette-window sprite using the same layout as DrawPaletteWindow. It
        /// returns false outside the content area, in the leftover column strip, or past the last
        /// sprite.
        /// </summary>
        private bool TryGetPaletteWindowSprite(PaletteWindow window, Point pos, out SpriteDefinition? sprite)
        {
            sprite = null;
            var orderedSprites = GetSortedPaletteSprites(window);
            if (orderedSprites.Count == 0) return false;

            var content = GetPaletteContentRect(window);
            if (!content.Contains(pos)) return false;

            int cellSize = GetPaletteCellSize(window.Source);
            int columns = Math.Max(1, content.Width / cellSize);
            int relX = pos.X - content.X;
            int relY = pos.Y - content.Y + window.Scroll;
            int col = relX / cellSize;
            int row = relY / cellSize;
            if (col >= columns) return false;
            int index = row * columns + col;
            if (index < 0 || index >= orderedSprites.Count) return false;

            sprite = orderedSprites[index];
            return true;
        }

        /// <summary>
        /// The quick-palette version of the lookup above. It also returns false when the name at
        /// the hit index no longer resolves in `_spriteLookup`.
        /// </summary>
        private bool TryGetQuickPaletteSprite(Point pos, out SpriteDefinition? sprite)
        {
            sprite = null;
            if (_quickPaletteSprites.Count == 0) return false;

            var windowRect = GetQuickPaletteRect();
            var content = GetQuickPaletteContentRect(windowRect);
            if (!content.Contains(pos)) return false;

            int cellSize = GetQuickPaletteCellSize();
            int columns = Math.Max(1, content.Width / cellSize);
            int relX = pos.X - content.X;
            int relY = pos.Y - content.Y + _quickPaletteScroll;
            int col = relX / cellSize;
            int row = relY / cellSize;
            int index = row * columns + col;
            if (col >= columns) return false;
            if (index < 0 || index >= _quickPaletteSprites.Count) return false;

            var spriteName = _quickPaletteSprites[index];
            if (!_spriteLookup.TryGetValue(spriteName, out var found)) return false;

            sprite = found;
            return true;
        }

        /// <summary>
        /// Names are compared case-insensitively, so a sprite already present under different
        /// casing is not added again. Only the name is stored.
        /// </summary>
        private void AddToQuickPalette(SpriteDefinition sprite)
        {
            if (_quickPaletteSprites.Any(s => s.Equals(sprite.Name, StringComparison.OrdinalIgnoreCase)))
                return;

            _quickPaletteSprites.Add(sprite.Name);
            ClampQuickPaletteScroll();
            SaveEditorDataIfChanged();
        }

        /// <summary>
        /// Sets the quick-palette index to the first case-insensitive name match for the selected
        /// sprite. The index is -1 when nothing is selected or the sprite is not in the quick
        /// palette.
        /// </summary>
        private void SyncQuickPaletteSelection()
        {
            if (_editorSelectedSprite == null)
            {
                _quickPaletteSelectedIndex = -1;
                return;
            }

            var idx = _quickPaletteSprites.FindIndex(s => s.Equals(_editorSelectedSprite.Name, StringComparison.OrdinalIgnoreCase));
            _quickPaletteSelectedIndex = idx;
        }
    }
}
