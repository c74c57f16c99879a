/*
 * Draws the tile editor's overlay widgets with the MonoGame sprite batch: the Tiles dropdown with
 * its source list and sprite preview grid, and the Info panel for whichever group, item, animated
 * entity or tile is selected. The dropdown draws the preview window last, so the grid sits above
 * the list. The Info panel picks one branch in a fixed order: group, nothing selected, item,
 * animated entity, then tile. Each branch clears or keeps the shared picker and dropdown flags,
 * builds its rows, clamps the shared scroll offset, then draws rows and any open popups. The
 * remaining helpers map tile layers to groups, spot cloud tiles and centre previews inside a
 * rectangle.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.World;
using Selvador.Entities;
using System.Linq;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Draws the Tiles button every frame and the source list only while the dropdown is open.
    /// Nothing is drawn until the one-pixel texture exists, because every fill uses it.
    /// </summary>
    private void DrawTilesDropdown()
    {
        if (_pixel == null)
            return;

        var buttonRect = GetTilesDropdownButtonRect();
        _spriteBatch.Draw(_pixel, buttonRect, Color.Black * 0.85f);
        DrawRectOutline(buttonRect, Color.White * 0.6f);
        DrawEditorText("Tiles", new Vector2(buttonRect.X + 6, buttonRect.Y + 6), Color.White);

        if (!_tilesDropdownOpen)
            return;

        var listRect = GetTilesDropdownListRect();
        _spriteBatch.Draw(_pixel, listRect, Color.Black * 0.9f);
        DrawRectOutline(listRect, Color.White * 0.6f);

        // Item rectangles come with the scroll offset already applied, so the loop below only has
        // to skip rows that lie outside the list.
        var itemLayout = GetTilesDropdownItemLayout(listRect);
        var previousScissor = GraphicsDevice.ScissorRectangle;
        // The clip is inset one pixel on each side so the text can't cover the list's outline. The
        // previous scissor is saved first and restored after the loop, so drawing after this
        // method keeps its earlier clip.
        var scissorRect = new Rectangle(listRect.X + 1, listRect.Y + 1, listRect.Width - 2, listRect.Height - 2);
        GraphicsDevice.ScissorRectangle = scissorRect;

        foreach (var entry in itemLayout)
        {
            var source = entry.Item1;
            var rect = entry.Item2;

            // Skips rows lying wholly above or below the inner area; rows that are only partly
            // visible are still drawn and trimmed by the scissor.
            if (rect.Bottom <= listRect.Top + 1 || rect.Top >= listRect.Bottom - 1)
                continue;

            var isOpen = IsPaletteOpen(source);
            // Hover wins over open state: a hovered source shows light blue even if its palette is
            // open, an open one shows yellow, and the rest show white. Source names are compared
            // without regard to case.
            var color = _tilesDropdownHoverSource != null && source.Equals(_tilesDropdownHoverSource, StringComparison.OrdinalIgnoreCase)
                ? Color.LightBlue
                : isOpen
                    ? Color.Yellow
                    : Color.White;
            DrawEditorText(source, new Vector2(rect.X + 4, rect.Y + 1), color);
        }

        GraphicsDevice.ScissorRectangle = previousScissor;
        // Drawn after the list so the preview window appears on top of it.
        DrawTilesPreviewWindow();
    }

    /// <summary>
    /// Shows every sprite of the chosen source in a scrolling grid. Nothing is drawn if the preview
    /// is closed, no source is set, or the source has no sprites.
    /// </summary>
    private void DrawTilesPreviewWindow()
    {
        if (!_tilesPreviewOpen || _tilesPreviewSource == null || _pixel == null)
            return;

        if (!_editorSpritesBySource.TryGetValue(_tilesPreviewSource, out var sprites) || sprites.Count == 0)
            return;

        var windowRect = GetTilesPreviewRect();
        var headerRect = new Rectangle(windowRect.X, windowRect.Y, windowRect.Width, PaletteHeaderHeight);
        var contentRect = GetTilesPreviewContentRect(windowRect);

        var previousScissor = GraphicsDevice.ScissorRectangle;
        _spriteBatch.Draw(_pixel, windowRect, Color.Black * 0.75f);
        _spriteBatch.Draw(_pixel, headerRect, Color.Black * 0.9f);
        DrawRectOutline(windowRect, Color.White * 0.6f);
        DrawEditorText(_tilesPreviewSource, new Vector2(windowRect.X + 6, windowRect.Y + 2), Color.White);

        var cellSize = GetPaletteCellSize(_tilesPreviewSource);
        // At least one column, even when the content area is narrower than a cell. With a content
        // width of 100 and a cell size of 32 there are 3 columns, so sprite index 7 lands in row
        // 2, column 1.
        var columns = Math.Max(1, contentRect.Width / cellSize);

        GraphicsDevice.ScissorRectangle = contentRect;
        for (var index = 0; index < sprites.Count; index++)
        {
            var row = index / columns;
            var col = index % columns;
            var cellX = contentRect.X + col * cellSize;
            // The vertical scroll is subtracted from every row, so a larger _tilesPreviewScroll
            // moves the grid up.
            var cellY = contentRect.Y + row * cellSize - _tilesPreviewScroll;
            var cellRect = new Rectangle(cellX, cellY, cellSize, cellSize);
            // Cells wholly outside the content area are skipped. Cells that are partly inside are
            // drawn and trimmed by the scissor set above.
            if (cellRect.Right < contentRect.Left ||
                cellRect.Left > contentRect.Right ||
                cellRect.Bottom < contentRect.Top ||
                cellRect.Top > contentRect.Bottom)
            {
                continue;
            }

            var sprite = sprites[index];
            // Centres the sprite in its cell. A sprite larger than the cell gets a negative offset
            // and spills evenly on both sides, inside the clip.
            var spriteX = cellX + (cellSize - sprite.Width) / 2;
            var spriteY = cellY + (cellSize - sprite.Height) / 2;
            var drawRect = new Rectangle(spriteX, spriteY, sprite.Width, sprite.Height);
            _spriteBatch.Draw(GetTextureOrThrow("Textures/tiles"), drawRect, sprite.SourceRect, Color.White);
        }
        GraphicsDevice.ScissorRectangle = previousScissor;
    }

    /// <summary>
    /// Maps a tile's layer to one of five draw groups. Layers at or below 1 go to group 1, layers
    /// 2, 3 and 5 keep their own number, and 4 goes to group 4. Any value not matched earlier, such
    /// as 6, also falls to group 4.
    /// </summary>
    private static int GetTileLayerGroup(TileInstance tile)
    {
        var layer = tile.Layer;
        if (layer <= 0) return 1;
        if (layer == 1) return 1;
        if (layer == 2) return 2;
        if (layer == 3) return 3;
        if (layer >= 4 && layer < 5) return 4;
        if (layer == 5) return 5;
        return 4;
    }

    /// <summary>
    /// A tile counts as a cloud only if it is a tilesheet tile with a sprite and that sprite's
    /// source sheet equals the configured cloud tilesheet, ignoring case. A blank setting means no
    /// tile is a cloud.
    /// </summary>
    private bool IsCloudTile(TileInstance tile)
    {
        if (tile.Kind != TileKind.Tilesheet)
            return false;
        if (!TryGetTileSprite(tile, out var sprite))
            return false;
        if (string.IsNullOrWhiteSpace(_data.Settings.CloudTilesheet))
            return false;
        return sprite.Source.Equals(_data.Settings.CloudTilesheet, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The layout is built from the panel rectangle before any branch runs, so every branch places
    /// its rows and buttons in the same header, preview and row areas.
    /// </summary>
    private void DrawTileInfoPanel(Room room)
    {
        if (_pixel == null)
            return;

        var panelRect = GetTileInfoPanelRect();
        var layout = BuildTileInfoPanelLayout(panelRect);
        _spriteBatch.Draw(_pixel, panelRect, Color.Black * 0.75f);
        _spriteBatch.Draw(_pixel, layout.HeaderRect, Color.Black * 0.9f);
        DrawRectOutline(panelRect, Color.White * 0.6f);
        DrawEditorText("Info", new Vector2(panelRect.X + 6, panelRect.Y + 2), Color.White);

        // A selected group takes over the panel. The tint picker and the colour-replace popup are
        // closed first so that none left open for a single object stays open over the group view.
        if (_selectedGroup != null)
        {
            _tileTintPickerOpen = false;
            _tileTintPickerTarget = TileInfoTintTarget.None;
            _tileTintDragActive = false;
            _tileTintDragStartColor = null;
            _colorReplacePopupOpen = false;
            _colorReplacePickerOpen = false;
            _colorReplacePickerDragActive = false;
            DrawGroupInfo(room, panelRect, layout);
            return;
        }

        // With nothing selected, every popup, dropdown, hover preview and teleport edit is reset,
        // so none of them reappears on the next selection.
        if (_selectedTile == null && _selectedItem == null && _selectedAnimatedEntity == null)
        {
            _itemDialogueDropdownOpen = false;
            _attachedTriggerDropdownOpen = false;
            _tileTintPickerOpen = false;
            _tileTintPickerTarget = TileInfoTintTarget.None;
            _tileTintDragActive = false;
            _tileTintDragStartColor = null;
            _colorReplacePopupOpen = false;
            _colorReplacePickerOpen = false;
            _colorReplacePickerDragActive = false;
            _itemDialogueHoverPreviewId = string.Empty;
            _itemTeleportEditing = false;
            DrawEditorText("No selection", new Vector2(panelRect.X + 8, layout.HeaderRect.Bottom + 10), Color.White);
            return;
        }

        // Item branch: it runs only while no tile is selected, so a selected tile wins over a
        // selected item.
        if (_selectedItem != null && _selectedTile == null)
        {
            // The tint target is retargeted only while the picker is closed, so an open picker
            // keeps editing the object it was opened for.
            if (!_tileTintPickerOpen)
                _tileTintPickerTarget = TileInfoTintTarget.Item;
            DrawRectOutline(layout.PreviewRect, Color.White * 0.6f);
            // A colour-replaced texture is drawn whole with a null source rectangle. When the
            // cache returns null, the original texture is drawn through the item's source
            // rectangle.
            var itemTexture = SpriteColorReplaceCache.GetReplacedTexture(_selectedItem.Texture, _selectedItem.SourceRect, _selectedItem.ColorReplacements);
            _spriteBatch.Draw(
                itemTexture ?? _selectedItem.Texture,
                layout.PreviewRect,
                itemTexture == null ? _selectedItem.SourceRect : null,
                _selectedItem.GetRenderColor(Color.White));

            var textX = layout.PreviewRect.Right + 6;
            var textY = layout.PreviewRect.Y;
            DrawEditorText("Item: " + _selectedItem.Id, new Vector2(textX, textY), Color.White);
            DrawEditorText($"Room: {_selectedItem.RoomId}", new Vector2(textX, textY + OutlinerIndent), Color.White);
            DrawEditorText($"Pos: {(int)_selectedItem.Position.X}, {(int)_selectedItem.Position.Y}", new Vector2(textX, textY + 28), Color.White);

            // The item's saved definition is looked up by id. Without it no rows can be built, and
            // only the warning is shown.
            var itemData = _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
            if (itemData == null)
            {
                DrawEditorText("Missing item data", new Vector2(panelRect.X + 8, layout.RowsStartY), Color.Yellow);
                return;
            }

            var rows = BuildItemInfoRows(_selectedItem, itemData);
            // The shared scroll offset is clamped to this row count before any rowY is computed,
            // so switching to a selection with fewer rows can't leave the list scrolled past its
            // end.
            ClampTileInfoScroll(layout, rows.Count);

            TryGetItemInfoRowIndices(
                rows,
                out var dialogueRowIndex,
                out var dialogueValueIndex,
                out var tintRowIndex,
                out var hueRowIndex,
                out var alphaRowIndex);
            TryGetTriggerSectionInfo(
                rows,
                out var triggerTitleRowIndex,
                out var triggerBlockStartIndex,
                out var triggerBlockCount);
            // Keeps the selected attached-trigger index inside the trigger block. With 3 triggers
            // the range is 0 to 2; with none, both bounds are -1, so the index becomes -1 and no
            // row is highlighted.
            _selectedItemAttachedTriggerIndex = Math.Clamp(_selectedItemAttachedTriggerIndex, triggerBlockCount > 0 ? 0 : -1, triggerBlockCount - 1);

            for (var i = 0; i < rows.Count; i++)
            {
                // Row position comes from its index minus the scroll. With RowsStartY 100,
                // RowHeight 14 and a scroll of 28, row 3 lands at 114.
                var rowY = layout.RowsStartY + layout.RowHeight * i - _tileInfoScroll;
                if (rowY + layout.RowHeight < layout.RowsStartY)
                    continue;
                // Rows whose top is below the Back/Front button line are skipped, so rows never
                // draw over those buttons.
                if (rowY > layout.SendBackRect.Top - 2)
                    continue;

                // childIndex is only used when isTriggerChild is true, so a start index of -1 (no
                // trigger block) never selects a highlight.
                var isTriggerChild = triggerBlockStartIndex >= 0 && i >= triggerBlockStartIndex && i < triggerBlockStartIndex + triggerBlockCount;
                var childIndex = i - triggerBlockStartIndex;
                if (isTriggerChild && childIndex == _selectedItemAttachedTriggerIndex)
                {
                    var rowRect = new Rectangle(panelRect.X + 4, rowY, panelRect.Width - PaletteHeaderHeight, layout.RowHeight);
                    _spriteBatch.Draw(_pixel, rowRect, Color.DarkSlateGray * 0.8f);
                }

                DrawEditorText(rows[i].Text, new Vector2(panelRect.X + 6, rowY), Color.White);
                var isDialogueRow = i == dialogueRowIndex || i == dialogueValueIndex;
                var isTintChoiceRow = i == tintRowIndex || i == hueRowIndex;
                var isAlphaEditableRow = i == alphaRowIndex;
                var isTriggerTitleRow = i == triggerTitleRowIndex;
                // Dialogue, tint, hue, alpha and trigger rows are edited by clicking their label,
                // so they get an outline instead of +/- buttons. Only the trigger title row also
                // gets + and - buttons, for adding and removing attached triggers.
                if (isDialogueRow || isTintChoiceRow || isAlphaEditableRow || isTriggerChild || isTriggerTitleRow)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, i);
                    DrawRectOutline(labelRect, Color.White * 0.25f);
                    if (isTriggerTitleRow)
                    {
                        DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
                        DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
                    }
                }
                else
                {
                    // Other rows get a button only for the step delegates they actually have.
                    if (rows[i].Decrement != null)
                        DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
                    if (rows[i].Increment != null)
                        DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
                }
            }

            // The dropdown anchors to the first dialogue row when it is open for the pickup
            // dialogue, and to the second dialogue row otherwise. Both rows must exist.
            if (_itemDialogueDropdownOpen && dialogueRowIndex >= 0 && dialogueValueIndex >= 0)
            {
                var dialogueIds = GetOrderedDialogueIds();
                var dialogueRowForDropdown = _itemDialogueDropdownForPickup ? dialogueRowIndex : dialogueValueIndex;
                DrawItemDialogueDropdown(layout, dialogueRowForDropdown, dialogueIds);
                DrawItemDialogueHoverPreview();
            }
            else
            {
                _itemDialogueHoverPreviewId = string.Empty;
                _itemDialoguePreviewScroll = 0;
            }

            // _attachedTriggerDropdownForItem marks which panel opened the shared trigger
            // dropdown, so an item only shows a dropdown opened from an item.
            if (_attachedTriggerDropdownOpen && _attachedTriggerDropdownForItem && triggerTitleRowIndex >= 0)
            {
                DrawAttachedTriggerDropdown(
                    layout,
                    triggerTitleRowIndex,
                    GetAvailableTriggerIdsForAttach(itemData.AttachedTriggerIds));
            }

            // The popups are drawn after the rows so they appear above them.
            DrawTileTintPicker(layout, rows);
            DrawColorReplacePopup(layout, rows);
            return;
        }

        // Animated-entity branch: it runs only when neither a tile nor an item is selected. The
        // item-only dialogue dropdown and teleport edit are closed on entry.
        if (_selectedAnimatedEntity != null && _selectedTile == null && _selectedItem == null)
        {
            _itemDialogueDropdownOpen = false;
            _itemDialogueHoverPreviewId = string.Empty;
            _itemTeleportEditing = false;
            if (!_tileTintPickerOpen)
                _tileTintPickerTarget = TileInfoTintTarget.AnimatedEntity;
            DrawRectOutline(layout.PreviewRect, Color.White * 0.6f);
            // The entity is drawn centred in the preview box, using its own Draw call.
            DrawAnimatedEntityInfoPreview(_selectedAnimatedEntity, layout.PreviewRect);

            var textX = layout.PreviewRect.Right + 6;
            var textY = layout.PreviewRect.Y;
            DrawEditorText("Entity: " + _selectedAnimatedEntity.Id, new Vector2(textX, textY), Color.White);
            DrawEditorText($"Room: {_selectedAnimatedEntity.RoomId}", new Vector2(textX, textY + OutlinerIndent), Color.White);
            DrawEditorText($"Pos: {(int)_selectedAnimatedEntity.Position.X}, {(int)_selectedAnimatedEntity.Position.Y}", new Vector2(textX, textY + 28), Color.White);

            var animatedData = _selectedAnimatedEntity.Data;
            if (animatedData == null)
            {
                DrawEditorText("Missing entity data", new Vector2(panelRect.X + 8, layout.RowsStartY), Color.Yellow);
                return;
            }

            var rows = BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animatedData);
            ClampTileInfoScroll(layout, rows.Count);

            TryGetTriggerSectionInfo(
                rows,
                out var triggerTitleRowIndex,
                out var triggerBlockStartIndex,
                out var triggerBlockCount);
            // Same clamp as the item branch: the index stays within the trigger rows, or -1 when
            // there are none.
            _selectedAnimatedAttachedTriggerIndex = Math.Clamp(_selectedAnimatedAttachedTriggerIndex, triggerBlockCount > 0 ? 0 : -1, triggerBlockCount - 1);

            for (var i = 0; i < rows.Count; i++)
            {
                var rowY = layout.RowsStartY + layout.RowHeight * i - _tileInfoScroll;
                if (rowY + layout.RowHeight < layout.RowsStartY)
                    continue;
                if (rowY > layout.SendBackRect.Top - 2)
                    continue;

                var isTriggerChild = triggerBlockStartIndex >= 0 && i >= triggerBlockStartIndex && i < triggerBlockStartIndex + triggerBlockCount;
                var childIndex = i - triggerBlockStartIndex;
                if (isTriggerChild && childIndex == _selectedAnimatedAttachedTriggerIndex)
                {
                    var rowRect = new Rectangle(panelRect.X + 4, rowY, panelRect.Width - PaletteHeaderHeight, layout.RowHeight);
                    _spriteBatch.Draw(_pixel, rowRect, Color.DarkSlateGray * 0.8f);
                }

                DrawEditorText(rows[i].Text, new Vector2(panelRect.X + 6, rowY), Color.White);
                // Unlike items, only trigger rows are edited through labels here. The title gets
                // the add and remove buttons, trigger children get only an outline, and other rows
                // keep their step buttons.
                if (i == triggerTitleRowIndex)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, i);
                    DrawRectOutline(labelRect, Color.White * 0.25f);
                    DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
                    DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
                }
                else if (isTriggerChild)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, i);
                    DrawRectOutline(labelRect, Color.White * 0.25f);
                }
                else
                {
                    if (rows[i].Decrement != null)
                        DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
                    if (rows[i].Increment != null)
                        DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
                }
            }

            // The trigger dropdown is shown here only when it wasn't opened for an item.
            if (_attachedTriggerDropdownOpen && !_attachedTriggerDropdownForItem && triggerTitleRowIndex >= 0)
            {
                DrawAttachedTriggerDropdown(
                    layout,
                    triggerTitleRowIndex,
                    GetAvailableTriggerIdsForAttach(animatedData.AttachedTriggerIds));
            }

            DrawTileTintPicker(layout, rows);
            DrawColorReplacePopup(layout, rows);
            return;
        }

        // Copied into a local so the checks and drawing below all use one tile reference.
        var selectedTileLocal = _selectedTile;
        if (selectedTileLocal == null)
        {
            DrawEditorText("No selection", new Vector2(panelRect.X + 8, layout.HeaderRect.Bottom + 10), Color.White);
            return;
        }

        // Only a tilesheet tile needs a sprite. Other kinds go on without one and are drawn as
        // shapes. A tilesheet tile without a sprite resets all popups and shows only a notice.
        if (!TryGetTileSprite(selectedTileLocal, out var info) && selectedTileLocal.Kind == TileKind.Tilesheet)
        {
            _itemDialogueDropdownOpen = false;
            _attachedTriggerDropdownOpen = false;
            _tileTintPickerOpen = false;
            _tileTintPickerTarget = TileInfoTintTarget.None;
            _tileTintDragActive = false;
            _tileTintDragStartColor = null;
            _colorReplacePopupOpen = false;
            _colorReplacePickerOpen = false;
            _colorReplacePickerDragActive = false;
            _itemDialogueHoverPreviewId = string.Empty;
            _itemTeleportEditing = false;
            DrawEditorText("Missing sprite", new Vector2(panelRect.X + 8, layout.HeaderRect.Bottom + 10), Color.White);
            return;
        }

        if (!_tileTintPickerOpen)
            _tileTintPickerTarget = TileInfoTintTarget.Tile;
        DrawRectOutline(layout.PreviewRect, Color.White * 0.6f);
        // info may be null here for non-tilesheet tiles; DrawTilePreview accepts a null sprite and
        // takes the shape path.
        DrawTilePreview(selectedTileLocal, info!, layout.PreviewRect);

        var textXTile = layout.PreviewRect.Right + 6;
        var textYTile = layout.PreviewRect.Y;
        // Tilesheet tiles are labelled by sprite name, other kinds by a label for their kind. The
        // room id comes from the room passed in, not from the tile.
        if (selectedTileLocal.Kind == TileKind.Tilesheet)
            DrawEditorText("Name: " + selectedTileLocal.SpriteName, new Vector2(textXTile, textYTile), Color.White);
        else
            DrawEditorText("Type: " + GetTileKindLabel(selectedTileLocal), new Vector2(textXTile, textYTile), Color.White);
        DrawEditorText($"Room: {room.Id}", new Vector2(textXTile, textYTile + OutlinerIndent), Color.White);
        DrawEditorText($"Pos: {(int)selectedTileLocal.X}, {(int)selectedTileLocal.Y}", new Vector2(textXTile, textYTile + 28), Color.White);

        var rowsTile = BuildTileInfoRows(selectedTileLocal);
        ClampTileInfoScroll(layout, rowsTile.Count);

        for (var i = 0; i < rowsTile.Count; i++)
        {
            var rowY = layout.RowsStartY + layout.RowHeight * i - _tileInfoScroll;
            if (rowY + layout.RowHeight < layout.RowsStartY)
                continue;
            if (rowY > layout.SendBackRect.Top - 2)
                continue;
            // Rows whose text begins with "Playlist:" get a label outline, the same look used for
            // rows edited by clicking their label.
            if (rowsTile[i].Text.StartsWith("Playlist:"))
            {
                var labelRect = GetTileInfoRowLabelRect(layout, i);
                DrawRectOutline(labelRect, Color.White * 0.25f);
            }
            DrawEditorText(rowsTile[i].Text, new Vector2(panelRect.X + 6, rowY), Color.White);
            if (rowsTile[i].Decrement != null)
                DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
            if (rowsTile[i].Increment != null)
                DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
        }

        // The Back and Front buttons appear only for tiles; the row loop skips rows that would
        // reach them.
        DrawSmallButton(layout.SendBackRect, "Back");
        DrawSmallButton(layout.SendFrontRect, "Front");
        DrawTileTintPicker(layout, rowsTile);
        DrawColorReplacePopup(layout, rowsTile);
    }

    /// <summary>
    /// Returns without drawing while no tile is selected, even though the tile to draw is passed
    /// in.
    /// </summary>
    private void DrawTilePreview(TileInstance tile, SpriteDefinition? sprite, Rectangle previewRect)
    {
        if (_selectedTile == null)
            return;

        if (tile.Kind == TileKind.Tilesheet && sprite != null)
        {
            // Hue and tint are folded into one colour used to tint the sprite.
            var tileTint = ColorizeHelper.ComposeColor(Color.White, tile.Hue, tile.TintColor);
            var sourceRect = sprite.SourceRect;
            var baseTexture = GetTextureOrThrow("Textures/tiles");
            var replacedTexture = SpriteColorReplaceCache.GetReplacedTexture(baseTexture, sourceRect, tile.ColorReplacements)
                ?? baseTexture;
            // The texture comes back from the cache, or the sheet itself when the cache gives
            // null. A replaced texture is drawn whole with no source rectangle; the shared sheet
            // is drawn through the sprite's source rectangle.
            Rectangle? textureSource = replacedTexture != baseTexture ? null : sourceRect;
            // The scale is set to fit both sides, then capped at 1 so small sprites are never
            // enlarged. A 64×32 sprite in a 48×48 box scales by 0.75 to 48×24 and sits 12 pixels
            // down.
            var previewScale = MathF.Min(
                previewRect.Width / (float)sprite.Width,
                previewRect.Height / (float)sprite.Height);
            previewScale = MathF.Min(previewScale, 1f);
            var scaledWidth = (int)(sprite.Width * previewScale);
            var scaledHeight = (int)(sprite.Height * previewScale);
            var drawX = previewRect.X + (previewRect.Width - scaledWidth) / 2;
            var drawY = previewRect.Y + (previewRect.Height - scaledHeight) / 2;
            _spriteBatch.Draw(
                replacedTexture,
                new Rectangle(drawX, drawY, scaledWidth, scaledHeight),
                textureSource,
                tileTint);
            return;
        }

        // Shape kinds need the shape renderer; without it nothing is drawn.
        if (_tileShapeRenderer == null)
            return;
        var baseSize = TileRenderUtils.GetBaseSize(tile);
        var shapeScale = MathF.Min(
            previewRect.Width / (float)baseSize.X,
            previewRect.Height / (float)baseSize.Y);
        shapeScale = MathF.Min(shapeScale, 1f);
        // Each side is kept at least one pixel, so a tiny scale can't produce an empty rectangle.
        var shapeWidth = Math.Max(1, (int)(baseSize.X * shapeScale));
        var shapeHeight = Math.Max(1, (int)(baseSize.Y * shapeScale));
        var shapeX = previewRect.X + (previewRect.Width - shapeWidth) / 2;
        var shapeY = previewRect.Y + (previewRect.Height - shapeHeight) / 2;
        var shapeRect = new Rectangle(shapeX, shapeY, shapeWidth, shapeHeight);
        var rotation = MathHelper.ToRadians(tile.RotationDeg);
        var shapeTint = ColorizeHelper.ComposeColor(Color.White, tile.Hue, tile.TintColor);
        // Fill and the optional stroke are both multiplied by the hue and tint colour, so shapes
        // are tinted the same way as sprites.
        var fill = ColorizeHelper.Multiply(tile.FillColor, shapeTint);
        Color? stroke = tile.StrokeColor.HasValue
            ? ColorizeHelper.Multiply(tile.StrokeColor.Value, shapeTint)
            : null;

        // Water and Climbable tiles are previewed as plain rectangles. Bezier and Horizon shapes
        // get the tile itself for their geometry. Kinds not listed here draw nothing.
        switch (tile.Kind)
        {
            case TileKind.Rect:
                _tileShapeRenderer.DrawRect(_spriteBatch, shapeRect, rotation, fill, stroke);
                break;
            case TileKind.Ellipse:
                _tileShapeRenderer.DrawEllipse(_spriteBatch, shapeRect, rotation, fill, stroke);
                break;
            case TileKind.Bezier:
                _tileShapeRenderer.DrawBezierShape(_spriteBatch, tile, shapeRect, rotation, fill, stroke);
                break;
            case TileKind.Water:
                _tileShapeRenderer.DrawRect(_spriteBatch, shapeRect, rotation, fill, stroke);
                break;
            case TileKind.Climbable:
                _tileShapeRenderer.DrawRect(_spriteBatch, shapeRect, rotation, fill, stroke);
                break;
            case TileKind.Horizon:
                _tileShapeRenderer.DrawHorizonShape(_spriteBatch, tile, shapeRect, rotation, fill, stroke);
                break;
        }
    }

    /// <summary>
    /// The entity's world position is moved for one draw so its bounds centre lands on the preview
    /// centre, then restored. For example, with bounds centred at (300, 200) and the preview at
    /// (50, 60), the shift is (-250, -140).
    /// </summary>
    private void DrawAnimatedEntityInfoPreview(AnimatedEntity animated, Rectangle previewRect)
    {
        var bounds = GetAnimatedEntityBounds(animated);
        var originalPosition = animated.Position;
        var desiredCenter = new Vector2(previewRect.Center.X, previewRect.Center.Y);
        var currentCenter = new Vector2(bounds.Center.X, bounds.Center.Y);
        var offset = desiredCenter - currentCenter;
        animated.Position = originalPosition + offset;
        animated.Draw(_spriteBatch, Color.White);
        // Restored right after drawing, since Position is the entity's live position in the room.
        animated.Position = originalPosition;
    }
}
