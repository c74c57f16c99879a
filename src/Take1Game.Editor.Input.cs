/*
 * Handles the editor's text fields and sprite palettes: renaming tiles, items and animated objects
 * from the outliner, committing the map width field, and drawing and hit-testing the palette
 * windows and the quick palette. Renaming is a three-step state machine: StartOutlinerRenaming
 * fills the _outlinerRename* fields, HandleOutlinerRenaming edits that text once per frame against
 * _prevEditorKeyboard, and FinishOutlinerRenaming writes the result and saves, or Escape drops it.
 * Palette drawing and click handling share the same grid arithmetic (columns from content width,
 * rows shifted by scroll), so a clicked point maps back to the cell that was drawn there. The
 * quick palette stores sprite names, resolves them through _spriteLookup, and a click on one
 * selects it and starts a placement drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// With an entry, that entry is renamed and entryIndex is stored as given. With null, the
    /// target comes from the tile context menu fields, checked in the order tile, item, animated
    /// entity, so the first non-null one wins. In that case the index is found by searching freshly
    /// built outliner entries.
    /// </summary>
    private void StartOutlinerRenaming(OutlinerEntry? entry, int entryIndex)
    {
        if (!entry.HasValue)
        {
            // Without a world or current room it returns early, and the context menu is not
            // closed.
            var room = _world?.CurrentRoom;
            if (room == null) return;
            
            // For context menu targets, find the index in the outliner entries
            var entries = BuildOutlinerEntries(room);
            // Stays -1 when the target is not among the outliner entries; the rename still starts
            // and -1 is stored as the entry index.
            int foundIndex = -1;
            
            // Check which target matched and find corresponding index
            if (_tileContextMenuTile != null)
            {
                // Reference equality matches the exact tile object, not a tile that only looks the
                // same.
                for (int i = 0; i < entries.Count; i++)
                {
                    if (ReferenceEquals(entries[i].Tile, _tileContextMenuTile))
                    {
                        foundIndex = i;
                        break;
                    }
                }
                _outlinerRenaming = true;
                _outlinerRenamingKind = OutlinerRenameKind.Tile;
                _outlinerRenamingTile = _tileContextMenuTile;
                var currentLabel = GetTileOutlinerLabel(_tileContextMenuTile);
                // Strip the position part: "name (x,y)" -> just "name"
                var nameOnly = currentLabel;
                var parenIndex = nameOnly.IndexOf(" (");
                // The check is > 0 rather than >= 0, so a label that starts with " (" is kept
                // whole. Example: "grass (3,4)" has " (" at 5 and becomes "grass". A name that
                // itself contains " (" is cut at the first occurrence.
                if (parenIndex > 0) nameOnly = nameOnly.Substring(0, parenIndex);
                _outlinerRenameText = nameOnly;
                // The caret starts at the end so typing appends, and the blink timer restarts from
                // zero.
                _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                _outlinerRenameCaretBlinkTimer = 0f;
                _outlinerRenamingEntryIndex = foundIndex;
                // The target has already been copied into _outlinerRenamingTile, so the rename
                // does not depend on the menu fields after this.
                CloseTileContextMenu();
                return;
            }
            
            if (_tileContextMenuItem != null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    if (ReferenceEquals(entries[i].Item, _tileContextMenuItem))
                    {
                        foundIndex = i;
                        break;
                    }
                }
                _outlinerRenaming = true;
                _outlinerRenamingKind = OutlinerRenameKind.Item;
                _outlinerRenamingItem = _tileContextMenuItem;
                // Items edit their Name, falling back to Id when Name is empty or whitespace.
                _outlinerRenameText = string.IsNullOrWhiteSpace(_tileContextMenuItem.Name) ? _tileContextMenuItem.Id : _tileContextMenuItem.Name;
                _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                _outlinerRenameCaretBlinkTimer = 0f;
                _outlinerRenamingEntryIndex = foundIndex;
                CloseTileContextMenu();
                return;
            }
            
            if (_tileContextMenuAnimatedEntity != null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    if (ReferenceEquals(entries[i].AnimatedEntity, _tileContextMenuAnimatedEntity))
                    {
                        foundIndex = i;
                        break;
                    }
                }
                _outlinerRenaming = true;
                _outlinerRenamingKind = OutlinerRenameKind.AnimatedEntity;
                _outlinerRenamingAnimatedEntity = _tileContextMenuAnimatedEntity;
                // For animated entities the edited text is the active animation id, with Id as the
                // fallback. Committing it changes which animation is active rather than setting a
                // display name.
                _outlinerRenameText = string.IsNullOrWhiteSpace(_tileContextMenuAnimatedEntity.Data.ActiveAnimationId) 
                    ? _tileContextMenuAnimatedEntity.Id 
                    : _tileContextMenuAnimatedEntity.Data.ActiveAnimationId;
                _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                _outlinerRenameCaretBlinkTimer = 0f;
                _outlinerRenamingEntryIndex = foundIndex;
                CloseTileContextMenu();
                return;
            }
            
            // No context menu target is set, so nothing changes.
            return;
        }

        // An entry whose object field for its kind is null is ignored and no rename starts.
        switch (entry.Value.Kind)
        {
            case OutlinerEntryKind.Tile:
                if (entry.Value.Tile != null)
                {
                    _outlinerRenaming = true;
                    _outlinerRenamingKind = OutlinerRenameKind.Tile;
                    _outlinerRenamingTile = entry.Value.Tile;
                    var currentLabel = GetTileOutlinerLabel(entry.Value.Tile);
                    // Strip the position part: "name (x,y)" -> just "name"
                    var nameOnly = currentLabel;
                    var parenIndex = nameOnly.IndexOf(" (");
                    if (parenIndex > 0) nameOnly = nameOnly.Substring(0, parenIndex);
                    _outlinerRenameText = nameOnly;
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
                    // Start with current animation ID, or node ID if none set
                    _outlinerRenameText = string.IsNullOrWhiteSpace(entry.Value.AnimatedEntity.Data.ActiveAnimationId) 
                        ? entry.Value.AnimatedEntity.Id 
                        : entry.Value.AnimatedEntity.Data.ActiveAnimationId;
                    _outlinerRenameCaretPosition = _outlinerRenameText.Length;
                    _outlinerRenameCaretBlinkTimer = 0f;
                    _outlinerRenamingEntryIndex = entryIndex;
                }
                break;
        }
    }

    /// <summary>
    /// Commits the edit, but only if the trimmed text is not empty or whitespace; otherwise the
    /// edit is discarded. Either way the rename state is cleared afterwards. Tiles and animated
    /// entities are saved with the room map. Items are renamed through their matching record in
    /// _data.Entities and saved with the game data.
    /// </summary>
    private void FinishOutlinerRenaming(Room room)
    {
        if (!_outlinerRenaming) return;
        var trimmed = _outlinerRenameText.Trim();
        switch (_outlinerRenamingKind)
        {
            case OutlinerRenameKind.Tile:
                if (_outlinerRenamingTile != null && !string.IsNullOrWhiteSpace(trimmed))
                {
                    _outlinerRenamingTile.SpriteName = trimmed;
                    // _editorDirty is raised just for the save and lowered right after, so this
                    // rename does not leave the editor marked as changed.
                    _editorDirty = true;
                    SaveCurrentRoomMap(room, true);
                    _editorDirty = false;
                }
                break;
            case OutlinerRenameKind.Item:
                if (_outlinerRenamingItem != null && !string.IsNullOrWhiteSpace(trimmed))
                {
                    // The first data record with the same Id is changed, not the placed item
                    // object. If no record matches, nothing is changed or saved.
                    var entry = _data.Entities.FirstOrDefault(e => e.Id == _outlinerRenamingItem.Id);
                    if (entry != null)
                    {
                        entry.Name = trimmed;
                        _editorDirty = true;
                        SaveGameData();
                        _editorDirty = false;
                    }
                }
                break;
            case OutlinerRenameKind.AnimatedEntity:
                if (_outlinerRenamingAnimatedEntity != null && !string.IsNullOrWhiteSpace(trimmed))
                {
                    _outlinerRenamingAnimatedEntity.Data.ActiveAnimationId = trimmed;
                    // Both the saved data field and the live entity get the new id, so what is
                    // shown matches what is written.
                    _outlinerRenamingAnimatedEntity.SetActiveAnimation(trimmed);
                    _editorDirty = true;
                    SaveCurrentRoomMap(room, true);
                    _editorDirty = false;
                }
                break;
        }
        // Runs for every kind and for discarded edits too. The text and caret are not cleared,
        // since StartOutlinerRenaming overwrites them.
        _outlinerRenaming = false;
        _outlinerRenamingTile = null;
        _outlinerRenamingItem = null;
        _outlinerRenamingAnimatedEntity = null;
        // Reset repeat state
        _outlinerRenameKeyHeld = null;
        _outlinerRenameKeyHoldTime = 0f;
    }

    /// <summary>
    /// Runs once per frame while renaming. Key edges are found by comparing with
    /// _prevEditorKeyboard, and every return path stores the current state so the next frame's
    /// edges are correct. Enter commits and Escape cancels without saving.
    /// </summary>
    private void HandleOutlinerRenaming(Room room)
    {
        var keyboard = Keyboard.GetState();
        var prev = _prevEditorKeyboard;
        // dt is 0 when no game time is available, so a held Backspace or Delete then never reaches
        // its repeat delay.
        float dt = (float)(_currentGameTime?.ElapsedGameTime.TotalSeconds ?? 0.0);
        
        // Check for Enter key
        if (keyboard.IsKeyDown(Keys.Enter) && !prev.IsKeyDown(Keys.Enter))
        {
            FinishOutlinerRenaming(room);
            _prevEditorKeyboard = keyboard;
            return;
        }
        
        // Check for Escape key
        if (keyboard.IsKeyDown(Keys.Escape) && !prev.IsKeyDown(Keys.Escape))
        {
            // Cancel performs the same cleanup as FinishOutlinerRenaming but writes nothing.
            _outlinerRenaming = false;
            _outlinerRenamingTile = null;
            _outlinerRenamingItem = null;
            _outlinerRenamingAnimatedEntity = null;
            _outlinerRenameKeyHeld = null;
            _outlinerRenameKeyHoldTime = 0f;
            _prevEditorKeyboard = keyboard;
            return;
        }
        
        // Check for Backspace or Delete with repeat
        bool backspaceHeld = keyboard.IsKeyDown(Keys.Back);
        bool deleteHeld = keyboard.IsKeyDown(Keys.Delete);
        bool shouldProcessRepeat = false;
        
        if (backspaceHeld || deleteHeld)
        {
            // If both keys are held, Backspace wins.
            var heldKey = backspaceHeld ? Keys.Back : Keys.Delete;
            
            // The first press acts at once. After that, the wait is 0.5 s while the accumulated
            // hold time is below 0.5 s and OutlinerRenameKeyRepeatInterval otherwise. Only the
            // delay that fired is subtracted, so leftover frame time carries into the next wait.
            // Switching from Backspace to Delete counts as a new press.
            if (_outlinerRenameKeyHeld == heldKey)
            {
                // Key is still held - accumulate time and check for repeat
                _outlinerRenameKeyHoldTime += dt;
                float repeatDelay = _outlinerRenameKeyHoldTime < OutlinerRenameKeyRepeatInitialDelay ? OutlinerRenameKeyRepeatInitialDelay : OutlinerRenameKeyRepeatInterval;
                
                if (_outlinerRenameKeyHoldTime >= repeatDelay)
                {
                    shouldProcessRepeat = true;
                    _outlinerRenameKeyHoldTime -= repeatDelay;
                }
            }
            else
            {
                // New key or first press
                _outlinerRenameKeyHeld = heldKey;
                _outlinerRenameKeyHoldTime = 0f;
                shouldProcessRepeat = true;
            }
        }
        else
        {
            // Releasing both keys resets the timing, so the next press acts immediately.
            _outlinerRenameKeyHeld = null;
            _outlinerRenameKeyHoldTime = 0f;
        }
        
        // Process backspace/delete
        if (shouldProcessRepeat)
        {
            // Example: text "abc" with the caret at 2. Backspace gives "ac" with the caret at 1,
            // and Delete gives "ab" with the caret at 2. Backspace at 0 and Delete at the end do
            // nothing but still use up the repeat step.
            if (backspaceHeld && _outlinerRenameCaretPosition > 0)
            {
                _outlinerRenameText = _outlinerRenameText.Remove(_outlinerRenameCaretPosition - 1, 1);
                _outlinerRenameCaretPosition--;
            }
            else if (deleteHeld && _outlinerRenameCaretPosition < _outlinerRenameText.Length)
            {
                _outlinerRenameText = _outlinerRenameText.Remove(_outlinerRenameCaretPosition, 1);
                // Caret stays in place for delete key
            }
        }
        
        // Handle other key presses (normal behavior)
        var keys = keyboard.GetPressedKeys();
        foreach (var key in keys)
        {
            // Only keys newly pressed this frame count here, so held letters and arrows do not
            // repeat.
            if (prev.IsKeyDown(key))
                continue;
            
            // Skip backspace/delete - handled with repeat above
            if (key == Keys.Back || key == Keys.Delete)
                continue;
            
            // Handle arrow keys and Home/End for caret movement
            if (key == Keys.Left && _outlinerRenameCaretPosition > 0)
            {
                _outlinerRenameCaretPosition--;
            }
            else if (key == Keys.Right && _outlinerRenameCaretPosition < _outlinerRenameText.Length)
            {
                _outlinerRenameCaretPosition++;
            }
            else if (key == Keys.Home)
            {
                _outlinerRenameCaretPosition = 0;
            }
            else if (key == Keys.End)
            {
                _outlinerRenameCaretPosition = _outlinerRenameText.Length;
            }
            else
            {
                // Try to convert key to character
                var ch = KeyToChar(key, keyboard);
                // Typing stops once the text reaches 100 characters; text that starts longer is
                // kept but cannot grow.
                if (ch.HasValue && _outlinerRenameText.Length < 100)
                {
                    _outlinerRenameText = _outlinerRenameText.Insert(_outlinerRenameCaretPosition, ch.Value.ToString());
                    _outlinerRenameCaretPosition++;
                }
            }
        }
        
        _prevEditorKeyboard = keyboard;
    }

    /// <summary>
    /// Parses the width text. Unparseable text leaves the map unchanged, and parsed values are
    /// clamped to 1..256. ResizeMap runs only when the width differs, keeping the current height.
    /// Examples: "300" becomes 256, "0" becomes 1, and "abc" changes nothing. Editing ends in every
    /// case.
    /// </summary>
    private void FinishMapWidthEditing()
    {
        if (!_mapWidthEditing) return;

        int nextWidth;
        if (int.TryParse(_mapWidthText.Trim(), out nextWidth))
        {
            nextWidth = Math.Clamp(nextWidth, 1, 256);
            if (nextWidth != _data.Settings.MapWidth)
            {
                ResizeMap(nextWidth, _data.Settings.MapHeight);
            }
        }
        _mapWidthEditing = false;
    }

    private void DrawPaletteWindows()
    {
        if (_pixel == null) return;
        // Windows are drawn in list order, so later entries appear over earlier ones.
        for (int i = 0; i < _editorPaletteWindows.Count; i++)
        {
            var window = _editorPaletteWindows[i];
            DrawPaletteWindow(window);
        }
    }

    private void DrawPaletteWindow(PaletteWindow window)
    {
        if (_pixel == null) return;
        var bounds = window.Bounds;
        // The 20-pixel title bar matches the title rectangle used by TryHandlePaletteWindowClick.
        var titleRect = new Rectangle(bounds.X, bounds.Y, bounds.Width, 20);
        var contentRect = GetPaletteContentRect(window);
        var previousScissor = GraphicsDevice.ScissorRectangle;
        var closeRect = GetPaletteCloseRect(window);
        _spriteBatch.Draw(_pixel, bounds, Color.Black * 0.75f);
        _spriteBatch.Draw(_pixel, titleRect, Color.Black * 0.9f);
        DrawRectOutline(bounds, Color.White * 0.6f);
        DrawPaletteCloseButton(closeRect);
        // Show hovered sprite name in title bar
        var titleText = window.Source;
        if (!string.IsNullOrEmpty(window.HoverSpriteName))
        {
            titleText = window.Source + " - " + window.HoverSpriteName;
        }
        DrawEditorText(titleText, new Vector2(bounds.X + 6, bounds.Y + 2), Color.White);

        // When the source has no sprites, only the frame, close button and title are drawn, and
        // the resize handle is skipped as well.
        if (!_editorSpritesBySource.TryGetValue(window.Source, out var sprites) || sprites.Count == 0)
        {
            return;
        }

        var sortedSprites = GetSortedPaletteSprites(window);

        // Cell i sits at row i / columns and column i % columns, shifted up by Scroll. Example:
        // width 100 with 24-pixel cells gives 4 columns, so sprite 9 lands at row 2, column 1, at
        // x + 24 and y + 48 - Scroll. TryGetPaletteWindowSprite inverts this and must stay in
        // step.
        int cellSize = GetPaletteCellSize(window.Source);
        int columns = Math.Max(1, contentRect.Width / cellSize);

        // The scissor clips cells that are partly scrolled out. The previous rectangle is restored
        // after the loop so later drawing is not clipped.
        GraphicsDevice.ScissorRectangle = contentRect;
        for (int i = 0; i < sortedSprites.Count; i++)
        {
            int row = i / columns;
            int col = i % columns;
            int baseX = contentRect.X + col * cellSize;
            int baseY = contentRect.Y + row * cellSize - window.Scroll;

            var cellRect = new Rectangle(baseX, baseY, cellSize, cellSize);
            // Edges are inclusive, so cells that only touch the content border are still drawn,
            // while cells fully outside are skipped.
            bool cellIntersects = cellRect.Right >= contentRect.Left && cellRect.Left <= contentRect.Right &&
                               cellRect.Bottom >= contentRect.Top && cellRect.Top <= contentRect.Bottom;

            if (cellIntersects)
            {
                var sprite = sortedSprites[i];
                // The sprite is centred in its cell. A sprite larger than the cell gets a negative
                // offset and spills over its neighbours.
                int spriteX = baseX + (cellSize - sprite.Width) / 2;
                int spriteY = baseY + (cellSize - sprite.Height) / 2;
                var destRect = new Rectangle(spriteX, spriteY, sprite.Width, sprite.Height);
                // Every palette sprite is drawn from "Textures/tiles", whatever the window's
                // Source.
                _spriteBatch.Draw(
                    GetTextureOrThrow("Textures/tiles"),
                    destRect,
                    sprite.SourceRect,
                    Color.White);

                // The highlight compares by reference with _editorSelectedSprite, not by name.
                if (ReferenceEquals(_editorSelectedSprite, sprite))
                {
                    DrawRectOutline(cellRect, Color.Yellow);
                }
            }
        }
        GraphicsDevice.ScissorRectangle = previousScissor;
        
        // The handle is drawn after the scissor is restored, so it is never clipped.
        var resizeHandle = GetPaletteResizeHandleRect(window);
        _spriteBatch.Draw(_pixel, resizeHandle, Color.White * 0.5f);
    }

    /// <summary>
    /// Draws the hovered sprite at 8x scale in a box offset 18 pixels from the mouse. Example: a
    /// 16x16 sprite gives 128x128 plus 6 pixels of padding per side, a 140x140 box. With the mouse
    /// at x = 600 on a 640-wide screen, boxX goes from 618 to 500.
    /// </summary>
    private void DrawTileHoverPreview()
    {
        if (_pixel == null || _editorTileHoverPreviewSprite == null)
            return;
        // A missing texture skips the preview quietly, unlike the palettes, which use
        // GetTextureOrThrow.
        if (!_textures.TryGetValue("Textures/tiles", out var tileTexture))
            return;

        var sprite = _editorTileHoverPreviewSprite;
        int spriteW = sprite.SourceRect.Width * 8;
        int spriteH = sprite.SourceRect.Height * 8;

        int padding = 6;
        int boxW = spriteW + padding * 2;
        int boxH = spriteH + padding * 2;
        int offsetX = 18;
        int offsetY = 18;

        int boxX = _editorTileHoverPreviewMousePos.X + offsetX;
        int boxY = _editorTileHoverPreviewMousePos.Y + offsetY;

        // Clamp to screen bounds.
        if (boxX + boxW > _vr.VirtualWidth)
            boxX = _vr.VirtualWidth - boxW;
        if (boxY + boxH > _vr.VirtualHeight)
            boxY = _vr.VirtualHeight - boxH;
        // Left and top are clamped last, so a box larger than the screen sticks to 0 and runs past
        // the right or bottom edge.
        if (boxX < 0) boxX = 0;
        if (boxY < 0) boxY = 0;

        var boxRect = new Rectangle(boxX, boxY, boxW, boxH);
        var spriteRect = new Rectangle(boxX + padding, boxY + padding, spriteW, spriteH);
        var bgColor = new Color(64, 64, 64) * 0.9f;
        _spriteBatch.Draw(_pixel, boxRect, bgColor);
        DrawRectOutline(boxRect, Color.White * 0.6f);
        _spriteBatch.Draw(
            tileTexture,
            spriteRect,
            sprite.SourceRect,
            Color.White);
    }

    private void DrawQuickPaletteWindow()
    {
        if (_pixel == null) return;

        var rect = GetQuickPaletteRect();
        var titleRect = new Rectangle(rect.X, rect.Y, rect.Width, 20);
        // Uses the same grid layout as the palette windows, but with a single window,
        // _quickPaletteScroll, and a selection held as an index.
        var content = GetQuickPaletteContentRect(rect);
        var closeRect = GetQuickPaletteDeleteRect(rect);
        var previousScissor = GraphicsDevice.ScissorRectangle;

        _spriteBatch.Draw(_pixel, rect, Color.Black * 0.75f);
        _spriteBatch.Draw(_pixel, titleRect, Color.Black * 0.9f);
        DrawRectOutline(rect, Color.White * 0.6f);
        DrawEditorText("Quick Palette", new Vector2(rect.X + 6, rect.Y + 2), Color.White);
        // The "Del" button removes the selected entry; see TryHandleQuickPaletteClick.
        DrawSmallButton(closeRect, "Del");

        var resizeHandle = GetQuickPaletteResizeHandleRect(rect);
        _spriteBatch.Draw(_pixel, resizeHandle, Color.White * 0.4f);

        // An empty list shows a placeholder; the resize handle has already been drawn above.
        if (_quickPaletteSprites.Count == 0)
        {
            DrawEditorText("Empty", new Vector2(content.X + 4, content.Y + 4), Color.White);
            return;
        }

        int cellSize = GetQuickPaletteCellSize();
        int columns = Math.Max(1, content.Width / cellSize);
        
        GraphicsDevice.ScissorRectangle = content;
        for (int i = 0; i < _quickPaletteSprites.Count; i++)
        {
            int row = i / columns;
            int col = i % columns;
            int baseX = content.X + col * cellSize;
            int baseY = content.Y + row * cellSize - _quickPaletteScroll;

            var cellRect = new Rectangle(baseX, baseY, cellSize, cellSize);
            bool cellIntersects = cellRect.Right >= content.Left && cellRect.Left <= content.Right &&
                               cellRect.Bottom >= content.Top && cellRect.Top <= content.Bottom;

            if (cellIntersects)
            {
                var spriteName = _quickPaletteSprites[i];
                // A name missing from _spriteLookup leaves its cell blank but keeps its grid slot,
                // so indexes still match the click handler. Such a cell gets no highlight even
                // when selected.
                if (_spriteLookup.TryGetValue(spriteName, out var sprite))
                {
                    int spriteX = baseX + (cellSize - sprite.Width) / 2;
                    int spriteY = baseY + (cellSize - sprite.Height) / 2;
                    var destRect = new Rectangle(spriteX, spriteY, sprite.Width, sprite.Height);
                    
                    _spriteBatch.Draw(
                        GetTextureOrThrow("Textures/tiles"),
                        destRect,
                        sprite.SourceRect,
                        Color.White);
                    
                    if (i == _quickPaletteSelectedIndex)
                    {
                        DrawRectOutline(cellRect, Color.Yellow);
                    }
                }
            }
        }
        GraphicsDevice.ScissorRectangle = previousScissor;
    }

    /// <summary>
    /// Only works in TileMap mode. With the tile tool and a selected sprite, sprites whose Source
    /// is "items" start an item drag and all others a tile drag. If tile creation fails, no drag
    /// starts. Otherwise the kind from GetRoomPlacementKind decides, and other kinds do nothing.
    /// </summary>
    private void StartPalettePlacementDrag()
    {
        if (_editorMode != EditorPlacementMode.Room)
            return;
        // When the tile tool is active, force tile placement regardless of
        // the palette's Source (the palette tab determines which sprites are
        // shown, but the tool determines what gets placed).
        if (_editorTileTool == EditorTileTool.Sprite && _editorSelectedSprite != null)
        {
            // Sprites from the items source are placed as items
            if (_editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase))
            {
                BeginPlacementDrag(PlacementDragKind.Item, null);
            }
            else
            {
                var tile = CreatePlacementTile(Vector2.Zero, false);
                if (tile != null)
                    BeginPlacementDrag(PlacementDragKind.Tile, tile);
            }
            return;
        }
        var kind = GetRoomPlacementKind();
        switch (kind)
        {
            case RoomPlacementKind.Tile:
                {
                    var tile = CreatePlacementTile(Vector2.Zero, false);
                    // A null tile aborts only under the tile tool; in other tools
                    // BeginPlacementDrag receives null.
                    if (tile == null && _editorTileTool == EditorTileTool.Sprite)
                        return;
                    BeginPlacementDrag(PlacementDragKind.Tile, tile);
                    break;
                }
            case RoomPlacementKind.Item:
                {
                    BeginPlacementDrag(PlacementDragKind.Item, null);
                    break;
                }
        }
    }

    /// <summary>
    /// Returns true when the click is consumed. It only acts when palette windows are the topmost
    /// editor window at pos. Checks run in the order close, resize, title, content, and a click on
    /// any other part of the window is still consumed.
    /// </summary>
    private bool TryHandlePaletteWindowClick(Point pos, MouseState mouse)
    {
        var hit = GetTopmostEditorWindowKindAt(pos);
        if (hit != EditorWindowKind.PaletteWindows)
            return false;

        int windowIndex = GetPaletteWindowIndexAt(pos);
        if (windowIndex < 0)
            return false;

        BringWindowToFront(EditorWindowKind.PaletteWindows);
        // BringPaletteToFront returns the window's new index; the old index may be stale
        // afterwards.
        windowIndex = BringPaletteToFront(windowIndex);
        var window = _editorPaletteWindows[windowIndex];
        var titleRect = new Rectangle(window.Bounds.X, window.Bounds.Y, window.Bounds.Width, 20);
        var resizeRect = GetPaletteResizeHandleRect(window);
        var closeRect = GetPaletteCloseRect(window);
        var contentRect = GetPaletteContentRect(window);

        if (closeRect.Contains(pos))
        {
            ClosePaletteWindow(windowIndex);
            return true;
        }

        if (resizeRect.Contains(pos))
        {
            // Each change to window is written back to the list at windowIndex, which matters when
            // PaletteWindow is a value type.
            window.Resizing = true;
            window.ResizeStartMouse = pos;
            window.ResizeStartSize = new Point(window.Bounds.Width, window.Bounds.Height);
            _editorPaletteWindows[windowIndex] = window;
            // Records which window the resize or drag belongs to; a content click leaves this
            // unchanged.
            _activePaletteIndex = windowIndex;
            return true;
        }

        if (titleRect.Contains(pos))
        {
            window.Dragging = true;
            // DragOffset keeps the grab point relative to the window. The screen mouse position
            // and the starting bounds are stored as well.
            window.DragOffset = new Point(pos.X - window.Bounds.X, pos.Y - window.Bounds.Y);
            window.DragStartScreenPos = new Point(mouse.X, mouse.Y);
            window.DragStartBounds = window.Bounds;
            _editorPaletteWindows[windowIndex] = window;
            _activePaletteIndex = windowIndex;
            return true;
        }

        if (contentRect.Contains(pos))
        {
            SelectPaletteTile(window, pos);
            _editorPaletteWindows[windowIndex] = window;
            return true;
        }

        return true;
    }

    /// <summary>
    /// Adds the sprite under the cursor to the quick palette. Unlike the left click, there is no
    /// topmost check and no bring-to-front. It returns false, leaving the click unconsumed, outside
    /// the content area or over an empty cell.
    /// </summary>
    private bool TryHandlePaletteWindowRightClick(Point pos)
    {
        int windowIndex = GetPaletteWindowIndexAt(pos);
        if (windowIndex < 0)
            return false;

        var window = _editorPaletteWindows[windowIndex];
        var contentRect = GetPaletteContentRect(window);
        if (!contentRect.Contains(pos))
            return false;

        if (TryGetPaletteWindowSprite(window, pos, out var sprite))
        {
            AddToQuickPalette(sprite);
            return true;
        }
        
        return false;
    }

    private bool TryHandleQuickPaletteClick(Point pos)
    {
        var topmostKind = GetTopmostEditorWindowKindAt(pos);
        // Only acts when the quick palette is the topmost editor window at pos.
        if (topmostKind.GetValueOrDefault() != EditorWindowKind.QuickPalette)
            return false;

        var rect = GetQuickPaletteRect();
        if (!rect.Contains(pos))
            return false;

        BringWindowToFront(EditorWindowKind.QuickPalette);

        var titleRect = new Rectangle(rect.X, rect.Y, rect.Width, 20);
        var resizeRect = GetQuickPaletteResizeHandleRect(rect);
        var deleteRect = GetQuickPaletteDeleteRect(rect);

        // Removes the selected entry. The selection moves to the sprite now at that index, or to
        // the previous one if the last entry was removed. Example: for [a,b,c], deleting c selects
        // b and deleting b selects c. If the next name is missing from _spriteLookup, only the
        // index moves. With no valid selection the click is consumed and nothing changes.
        if (deleteRect.Contains(pos))
        {
            if (_quickPaletteSelectedIndex >= 0 && _quickPaletteSelectedIndex < _quickPaletteSprites.Count)
            {
                _quickPaletteSprites.RemoveAt(_quickPaletteSelectedIndex);
                if (_quickPaletteSprites.Count > 0)
                {
                    if (_quickPaletteSelectedIndex < _quickPaletteSprites.Count)
                    {
                        var name = _quickPaletteSprites[_quickPaletteSelectedIndex];
                        if (_spriteLookup.TryGetValue(name, out var sprite))
                            SetEditorSelectedSprite(sprite);
                    }
                    else
                    {
                        _quickPaletteSelectedIndex--;
                        var name = _quickPaletteSprites[_quickPaletteSelectedIndex];
                        if (_spriteLookup.TryGetValue(name, out var sprite))
                            SetEditorSelectedSprite(sprite);
                    }
                }
                else
                {
                    _quickPaletteSelectedIndex = -1;
                    // The selection is cleared directly rather than through
                    // SetEditorSelectedSprite.
                    _editorSelectedSprite = null;
                }
                // The list is shorter now, so the scroll is clamped again before the change is
                // saved.
                ClampQuickPaletteScroll();
                SaveEditorDataIfChanged();
            }
            return true;
        }

        if (resizeRect.Contains(pos))
        {
            _quickPaletteResizing = true;
            _quickPaletteResizeStartMouse = pos;
            _quickPaletteResizeStartSize = new Point(rect.Width, rect.Height);
            return true;
        }

        if (titleRect.Contains(pos))
        {
            _quickPaletteDragging = true;
            _quickPaletteDragOffset = new Point(pos.X - rect.X, pos.Y - rect.Y);
            return true;
        }

        var content = GetQuickPaletteContentRect(rect);
        // Clicks on the frame outside the content area are consumed without effect.
        if (!content.Contains(pos))
            return true;

        // Inverts the grid layout. Example: width 100 with 32-pixel cells gives 3 columns. A click
        // at local (70, 10) with scroll 40 gives column 2, row 50 / 32 = 1, so index 5.
        int cellSize = GetQuickPaletteCellSize();
        int columns = Math.Max(1, content.Width / cellSize);
        int localX = pos.X - content.X;
        int localY = (pos.Y - content.Y) + _quickPaletteScroll;
        int col = localX / cellSize;
        int row = localY / cellSize;
        int index = row * columns + col;

        if (col >= columns || index < 0 || index >= _quickPaletteSprites.Count)
            return true;

        var spriteName = _quickPaletteSprites[index];
        if (_spriteLookup.TryGetValue(spriteName, out var clickedSprite))
        {
            // Selecting also starts a placement drag at once, so pressing on a quick palette cell
            // and dragging places that sprite.
            SetEditorSelectedSprite(clickedSprite);
            _quickPaletteSelectedIndex = index;
            SaveEditorDataIfChanged();
            
            // Start placement immediately after selection
            StartPalettePlacementDrag();
        }
        return true;
    }

    /// <summary>
    /// Returns a new list ordered by Name with NaturalStringComparer.Instance on every call.
    /// Drawing and hit-testing both use it, so index i means the same sprite in both.
    /// </summary>
    private List<SpriteDefinition> GetSortedPaletteSprites(PaletteWindow window)
    {
        if (!_editorSpritesBySource.TryGetValue(window.Source, out var sprites) || sprites.Count == 0)
        {
            return new List<SpriteDefinition>();
        }
        return sprites.OrderBy(s => s.Name, NaturalStringComparer.Instance).ToList();
    }

    /// <summary>
    /// Uses the same cell arithmetic as DrawPaletteWindow. It returns false with a null sprite when
    /// the list is empty, the point is outside the content, or the index is past the end.
    /// </summary>
    private bool TryGetPaletteWindowSprite(PaletteWindow window, Point pos, out SpriteDefinition sprite)
    {
        sprite = null;
        var sortedSprites = GetSortedPaletteSprites(window);
        if (sortedSprites.Count == 0)
            return false;

        var contentRect = GetPaletteContentRect(window);
        if (!contentRect.Contains(pos))
            return false;

        int cellSize = GetPaletteCellSize(window.Source);
        int columns = Math.Max(1, contentRect.Width / cellSize);
        int localX = pos.X - contentRect.X;
        int localY = (pos.Y - contentRect.Y) + window.Scroll;
        int col = localX / cellSize;
        int row = localY / cellSize;
        int index = row * columns + col;
        
        if (col >= columns || index < 0 || index >= sortedSprites.Count)
            return false;
            
        sprite = sortedSprites[index];
        return true;
    }

    /// <summary>
    /// The quick palette version of the same hit test; it also fails when the stored name does not
    /// resolve in _spriteLookup.
    /// </summary>
    private bool TryGetQuickPaletteSprite(Point pos, out SpriteDefinition sprite)
    {
        sprite = null;
        if (_quickPaletteSprites.Count == 0)
            return false;

        var rect = GetQuickPaletteRect();
        var contentRect = GetQuickPaletteContentRect(rect);
        if (!contentRect.Contains(pos))
            return false;

        int cellSize = GetQuickPaletteCellSize();
        int columns = Math.Max(1, contentRect.Width / cellSize);
        int localX = pos.X - contentRect.X;
        int localY = (pos.Y - contentRect.Y) + _quickPaletteScroll;
        int col = localX / cellSize;
        int row = localY / cellSize;
        int index = row * columns + col;
        if (col >= columns || index < 0 || index >= _quickPaletteSprites.Count)
            return false;

        var spriteName = _quickPaletteSprites[index];
        if (!_spriteLookup.TryGetValue(spriteName, out var foundSprite))
            return false;

        sprite = foundSprite;
        return true;
    }

    private void AddToQuickPalette(SpriteDefinition sprite)
    {
        // Names are compared case-insensitively, and a duplicate is ignored without saving. The
        // current selection is not changed.
        if (_quickPaletteSprites.Any(s => s.Equals(sprite.Name, StringComparison.OrdinalIgnoreCase)))
            return;

        _quickPaletteSprites.Add(sprite.Name);
        ClampQuickPaletteScroll();
        SaveEditorDataIfChanged();
    }

    /// <summary>
    /// Recomputes the quick palette index from the editor's selected sprite by case-insensitive
    /// name. It is -1 when nothing is selected or the sprite is not in the list; with duplicates
    /// the first match wins.
    /// </summary>
    private void SyncQuickPaletteSelection()
    {
        if (_editorSelectedSprite == null)
        {
            _quickPaletteSelectedIndex = -1;
            return;
        }
        
        int index = _quickPaletteSprites.FindIndex(s => s.Equals(_editorSelectedSprite.Name, StringComparison.OrdinalIgnoreCase));
        _quickPaletteSelectedIndex = index;
    }
    }
