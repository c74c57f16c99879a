/*
 * Draws the editor's info panel for whatever is selected, checked in a fixed order: a group, then
 * nothing, then an item, then an animated entity, and finally a tile. Each branch draws a preview
 * box with name, room and position beside it, followed by a scrolling list of property rows with
 * optional +/- buttons. Item and entity branches also draw attached-trigger lists, and the item
 * branch draws dialogue dropdowns. Whenever a branch cannot show a tool, it clears the shared
 * picker, dropdown and popup flags, so that stale UI state does not carry over to the next
 * selection.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.Entities;
using Selvador.World;
using System.Collections.Generic;
using System.Linq;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Maps a tile's layer number to a group. Layers at or below 1 give 1, and 2, 3, 4 and 5 give
    /// themselves. Any layer above 5 gives 4.
    /// </summary>
    private static int GetTileLayerGroup(TileInstance tile)
    {
        int layer = tile.Layer;
        if (layer <= 0)
        {
            return 1;
        }
        if (layer == 1)
        {
            return 1;
        }
        if (layer == 2)
        {
            return 2;
        }
        if (layer == 3)
        {
            return 3;
        }
        if (layer >= 4 && layer < 5)
        {
            return 4;
        }
        if (layer == 5)
        {
            return 5;
        }
        return 4;
    }

    /// <summary>
    /// A tile counts as a cloud only if it is a sprite tile whose sprite resolves and whose sheet
    /// equals the configured cloud tilesheet, ignoring case. When no cloud sheet is configured, no
    /// tile counts as a cloud.
    /// </summary>
    private bool IsCloudTile(TileInstance tile)
    {
        if (tile.Kind != TileKind.Sprite)
        {
            return false;
        }

        if (!TryGetTileSprite(tile, out var sprite))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(_data.Settings.CloudTilesheet))
        {
            return false;
        }

        return sprite.Source.Equals(_data.Settings.CloudTilesheet, StringComparison.OrdinalIgnoreCase);
    }

    private void DrawTileInfoPanel(Room room)
    {
        if (_pixel == null)
        {
            return;
        }

        Rectangle panelRect = GetTileInfoPanelRect();
        // The layout is computed once per draw from the panel rectangle and supplies every
        // sub-rectangle used below: header, preview, row start and height, and the Back/Front
        // buttons.
        TileInfoPanelLayout layout = BuildTileInfoPanelLayout(panelRect);
        _spriteBatch.Draw(_pixel, panelRect, Color.Black * 0.75f);
        _spriteBatch.Draw(_pixel, layout.HeaderRect, Color.Black * 0.9f);
        DrawRectOutline(panelRect, Color.White * 0.6f);
        DrawEditorText("Info", new Vector2(panelRect.X + 6, panelRect.Y + 2), Color.White);

        // A group selection takes the whole panel. The tint and colour-replace tools are closed
        // here because group info does not draw them.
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

        // With nothing selected, every dropdown, picker, hover preview and teleport edit is reset
        // before the placeholder text is drawn.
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

        // Items are shown only when no tile is selected. The tint target is switched to the item
        // only while the picker is closed, so an open picker keeps editing whatever it was opened
        // for.
        if (_selectedItem != null && _selectedTile == null)
        {
            if (!_tileTintPickerOpen)
            {
                _tileTintPickerTarget = TileInfoTintTarget.Item;
            }

            DrawRectOutline(layout.PreviewRect, Color.White * 0.6f);
            // When colour replacements yield a substitute texture, that texture is drawn whole
            // with a null source rectangle. Otherwise the item's own texture is cut by its source
            // rectangle.
            Texture2D? itemSwap = Graphics.SpriteColorReplaceCache.GetReplacedTexture(
                _selectedItem.Texture,
                _selectedItem.SourceRect,
                _selectedItem.ColorReplacements);
            _spriteBatch.Draw(
                itemSwap ?? _selectedItem.Texture,
                layout.PreviewRect,
                itemSwap == null ? _selectedItem.SourceRect : null,
                _selectedItem.GetRenderColor(Color.White));
            int infoX = layout.PreviewRect.Right + 6;
            int infoY = layout.PreviewRect.Y;
            DrawEditorText("Item: " + _selectedItem.Id, new Vector2(infoX, infoY), Color.White);
            // The second info line is offset by OutlinerIndent and the third by a fixed 28 pixels.
            DrawEditorText($"Room: {_selectedItem.RoomId}", new Vector2(infoX, infoY + OutlinerIndent), Color.White);
            DrawEditorText($"Pos: {(int)_selectedItem.Position.X}, {(int)_selectedItem.Position.Y}", new Vector2(infoX, infoY + 28), Color.White);

            // Item data is found by id, taking the first match. Without it, only a warning is
            // drawn and no rows, dropdowns or tools appear.
            var entityData = _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
            if (entityData == null)
            {
                DrawEditorText("Missing item data", new Vector2(panelRect.X + 8, layout.RowsStartY), Color.Yellow);
                return;
            }

            var rows = BuildItemInfoRows(_selectedItem, entityData);
            // The scroll is clamped against the current row count before any row position is
            // computed from it.
            ClampTileInfoScroll(layout, rows.Count);
            TryGetItemInfoRowIndices(rows, out int dialogueIndex, out int continueDialogueIndex, out int eventIndex, out int teleportingIndex, out int teleportingNowIndex);
            TryGetTriggerSectionInfo(rows, out int attachTriggerHeader, out int attachTriggerListStart, out int attachTriggerListCount);
            // This keeps the selected trigger index inside the attached list, or at -1 when the
            // list is empty. For example, 3 triggers give a range of 0 to 2, so an index of 5
            // becomes 2. With none, the range is -1 to -1, so the minimum never exceeds the
            // maximum.
            _selectedItemAttachedTriggerIndex = Math.Clamp(
                _selectedItemAttachedTriggerIndex,
                attachTriggerListCount > 0 ? 0 : -1,
                attachTriggerListCount - 1);
            for (int i = 0; i < rows.Count; i++)
            {
                // Rows are stacked from RowsStartY and shifted up by the scroll. A row is skipped
                // if it ends above the row area or starts below the Back button. For example, with
                // a start of 100, a height of 14 and a scroll of 28, row 0 sits at 72, ends at 86
                // and is skipped.
                int rowY = layout.RowsStartY + layout.RowHeight * i - _tileInfoScroll;
                if (rowY + layout.RowHeight < layout.RowsStartY ||
                    rowY > layout.SendBackRect.Top - 2)
                {
                    continue;
                }
                bool inAttachTriggerList = attachTriggerListStart >= 0 &&
                                           i >= attachTriggerListStart &&
                                           i < attachTriggerListStart + attachTriggerListCount;
                // This gives the row's position within the trigger list; it is only used when the
                // row is inside that list. For example, with the list starting at row 7, row 9 is
                // trigger 2.
                int listStoryIndex = i - attachTriggerListStart;
                if (inAttachTriggerList &&
                    listStoryIndex == _selectedItemAttachedTriggerIndex)
                {
                    Rectangle selectRect = new Rectangle(panelRect.X + 4, rowY, panelRect.Width - 20, layout.RowHeight);
                    _spriteBatch.Draw(_pixel, selectRect, Color.DarkSlateGray * 0.8f);
                }
                DrawEditorText(rows[i].Text, new Vector2(panelRect.X + 6, rowY), Color.White);
                bool isDialogueRow = i == dialogueIndex || i == continueDialogueIndex;
                bool isEventRow =
                    i == eventIndex ||
                    i == teleportingIndex ||
                    i == teleportingNowIndex;
                // Dialogue, event, teleport and trigger rows get a faint outline instead of +/-
                // value buttons. Only the trigger header gets + and - buttons, which add or remove
                // attachments.
                bool highlightRow = isDialogueRow || isEventRow || inAttachTriggerList || (i == attachTriggerHeader && attachTriggerHeader >= 0);
                if (highlightRow)
                {
                    Rectangle highlightRect = GetTileInfoRowLabelRect(layout, i);
                    DrawRectOutline(highlightRect, Color.White * 0.25f);
                    if (i == attachTriggerHeader && attachTriggerHeader >= 0)
                    {
                        DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
                        DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
                    }
                }
                else
                {
                    if (rows[i].Decrement != null)
                    {
                        DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
                    }
                    if (rows[i].Increment != null)
                    {
                        DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
                    }
                }
            }

            // The dialogue dropdown needs both dialogue rows to exist. It is anchored under the
            // pickup row or the continue row, depending on which one opened it. When it is not
            // shown, the hover preview id and its scroll are reset.
            if (_itemDialogueDropdownOpen && dialogueIndex >= 0 && continueDialogueIndex >= 0)
            {
                var orderedIds = GetOrderedDialogueIds();
                int dropdownRowIndex = _itemDialogueDropdownForPickup ? dialogueIndex : continueDialogueIndex;
                DrawItemDialogueDropdown(layout, dropdownRowIndex, orderedIds);
                DrawItemDialogueHoverPreview();
            }
            else
            {
                _itemDialogueHoverPreviewId = string.Empty;
                _itemDialoguePreviewScroll = 0;
            }

            // The shared trigger dropdown is drawn here only when it was opened for an item, and
            // is passed a list built from this item's attached trigger ids.
            if (_attachedTriggerDropdownOpen && _attachedTriggerDropdownForItem && attachTriggerHeader >= 0)
            {
                List<string> available = GetAvailableTriggerIdsForAttach(entityData.AttachedTriggerIds);
                DrawAttachedTriggerDropdown(layout, attachTriggerHeader, available);
            }

            // The tint picker and colour-replace popup are drawn after the rows and are given
            // those rows.
            DrawTileTintPicker(layout, rows);
            DrawColorReplacePopup(layout, rows);
            return;
        }

        // Animated entities are shown only when neither a tile nor an item is selected. Because
        // they have no dialogue, the item dialogue dropdown and teleport editing are cleared
        // first.
        if (_selectedAnimatedEntity != null && _selectedTile == null && _selectedItem == null)
        {
            _itemDialogueDropdownOpen = false;
            _itemDialogueHoverPreviewId = string.Empty;
            _itemTeleportEditing = false;
            if (!_tileTintPickerOpen)
            {
                _tileTintPickerTarget = TileInfoTintTarget.AnimatedEntity;
            }

            DrawRectOutline(layout.PreviewRect, Color.White * 0.6f);
            DrawAnimatedEntityInfoPreview(_selectedAnimatedEntity, layout.PreviewRect);
            int infoX2 = layout.PreviewRect.Right + 6;
            int infoY2 = layout.PreviewRect.Y;
            DrawEditorText("Entity: " + _selectedAnimatedEntity.Id, new Vector2(infoX2, infoY2), Color.White);
            DrawEditorText($"Room: {_selectedAnimatedEntity.RoomId}", new Vector2(infoX2, infoY2 + OutlinerIndent), Color.White);
            DrawEditorText($"Pos: {(int)_selectedAnimatedEntity.Position.X}, {(int)_selectedAnimatedEntity.Position.Y}", new Vector2(infoX2, infoY2 + 28), Color.White);

            // Unlike items, entity data comes from the entity itself rather than a lookup by id.
            var animatedData = _selectedAnimatedEntity.Data;
            if (animatedData == null)
            {
                DrawEditorText("Missing entity data", new Vector2(panelRect.X + 8, layout.RowsStartY), Color.Yellow);
                return;
            }

            var animatedRows = BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animatedData);
            ClampTileInfoScroll(layout, animatedRows.Count);
            TryGetTriggerSectionInfo(animatedRows, out int animAttachHeader, out int animListStart, out int animListCount);
            // Uses the same clamp as for items: the index stays within the list, or at -1 when
            // there are no triggers.
            _selectedAnimatedAttachedTriggerIndex = Math.Clamp(
                _selectedAnimatedAttachedTriggerIndex,
                animListCount > 0 ? 0 : -1,
                animListCount - 1);
            for (int i = 0; i < animatedRows.Count; i++)
            {
                int rowY = layout.RowsStartY + layout.RowHeight * i - _tileInfoScroll;
                if (rowY + layout.RowHeight < layout.RowsStartY ||
                    rowY > layout.SendBackRect.Top - 2)
                {
                    continue;
                }
                bool inAnimList = animListStart >= 0 &&
                                   i >= animListStart &&
                                   i < animListStart + animListCount;
                int animStory = i - animListStart;
                if (inAnimList && animStory == _selectedAnimatedAttachedTriggerIndex)
                {
                    Rectangle selectRect2 = new Rectangle(panelRect.X + 4, rowY, panelRect.Width - 20, layout.RowHeight);
                    _spriteBatch.Draw(_pixel, selectRect2, Color.DarkSlateGray * 0.8f);
                }
                DrawEditorText(animatedRows[i].Text, new Vector2(panelRect.X + 6, rowY), Color.White);
                // The trigger header gets an outline plus add and remove buttons, list rows get
                // only an outline, and every other row gets whichever value buttons it defines.
                if (i == animAttachHeader)
                {
                    Rectangle rr = GetTileInfoRowLabelRect(layout, i);
                    DrawRectOutline(rr, Color.White * 0.25f);
                    DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
                    DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
                }
                else if (inAnimList)
                {
                    Rectangle rr = GetTileInfoRowLabelRect(layout, i);
                    DrawRectOutline(rr, Color.White * 0.25f);
                }
                else
                {
                    if (animatedRows[i].Decrement != null)
                    {
                        DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
                    }
                    if (animatedRows[i].Increment != null)
                    {
                        DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
                    }
                }
            }

            // The same dropdown serves both branches; here it must have been opened for an entity
            // rather than an item.
            if (_attachedTriggerDropdownOpen && !_attachedTriggerDropdownForItem && animAttachHeader >= 0)
            {
                List<string> available = GetAvailableTriggerIdsForAttach(animatedData.AttachedTriggerIds);
                DrawAttachedTriggerDropdown(layout, animAttachHeader, available);
            }

            DrawTileTintPicker(layout, animatedRows);
            DrawColorReplacePopup(layout, animatedRows);
            return;
        }

        TileInstance? tile = _selectedTile;
        if (tile == null)
        {
            DrawEditorText("No selection", new Vector2(panelRect.X + 8, layout.HeaderRect.Bottom + 10), Color.White);
            return;
        }

        // TryGetTileSprite runs first so that sprite is definitely assigned for the preview below.
        // Only sprite tiles fail when it returns false; shape tiles carry on with a null sprite.
        if (!TryGetTileSprite(tile, out var sprite) && tile.Kind == TileKind.Sprite)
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
        {
            _tileTintPickerTarget = TileInfoTintTarget.Tile;
        }

        DrawRectOutline(layout.PreviewRect, Color.White * 0.6f);
        DrawTilePreview(tile, sprite, layout.PreviewRect);
        int tileInfoX = layout.PreviewRect.Right + 6;
        int tileInfoY = layout.PreviewRect.Y;
        if (tile.Kind == TileKind.Sprite)
        {
            DrawEditorText("Name: " + tile.SpriteName, new Vector2(tileInfoX, tileInfoY), Color.White);
        }
        else
        {
            DrawEditorText("Type: " + GetTileKindLabel(tile), new Vector2(tileInfoX, tileInfoY), Color.White);
        }
        DrawEditorText($"Room: {room.Id}", new Vector2(tileInfoX, tileInfoY + OutlinerIndent), Color.White);
        DrawEditorText($"Pos: {(int)tile.X}, {(int)tile.Y}", new Vector2(tileInfoX, tileInfoY + 28), Color.White);

        var tileRows = BuildTileInfoRows(tile);
        ClampTileInfoScroll(layout, tileRows.Count);
        for (int i = 0; i < tileRows.Count; i++)
        {
            int rowY = layout.RowsStartY + layout.RowHeight * i - _tileInfoScroll;
            if (rowY + layout.RowHeight < layout.RowsStartY ||
                rowY > layout.SendBackRect.Top - 2)
            {
                continue;
            }

            // Rows whose text starts with "Playlist:" get a label outline to mark them.
            if (tileRows[i].Text.StartsWith("Playlist:"))
            {
                Rectangle themeRect = GetTileInfoRowLabelRect(layout, i);
                DrawRectOutline(themeRect, Color.White * 0.25f);
            }

            DrawEditorText(tileRows[i].Text, new Vector2(panelRect.X + 6, rowY), Color.White);
            if (tileRows[i].Decrement != null)
            {
                DrawSmallButton(GetTileInfoRowMinus(layout, i), "-");
            }
            if (tileRows[i].Increment != null)
            {
                DrawSmallButton(GetTileInfoRowPlus(layout, i), "+");
            }
        }

        // The Back and Front buttons appear only for tiles; the item and entity branches never
        // draw them.
        DrawSmallButton(layout.SendBackRect, "Back");
        DrawSmallButton(layout.SendFrontRect, "Front");
        DrawTileTintPicker(layout, tileRows);
        DrawColorReplacePopup(layout, tileRows);
    }

    /// <summary>
    /// Draws a tile scaled to fit the preview box without ever being enlarged. Sprite tiles use the
    /// tiles sheet, and every other kind uses the shape renderer.
    /// </summary>
    private void DrawTilePreview(TileInstance tile, SpriteDefinition? sprite, Rectangle previewRect)
    {
        if (_selectedTile == null)
        {
            return;
        }

        if (tile.Kind == TileKind.Sprite && sprite != null)
        {
            Color laySpriteFill = Graphics.ColorizeHelper.ComposeColor(Color.White, tile.Hue, tile.TintColor);
            Rectangle laySrc = sprite.SourceRect;
            Texture2D laySheet = GetTextureOrThrow("Textures/tiles");
            Texture2D layPreview = Graphics.SpriteColorReplaceCache.GetReplacedTexture(
                                     laySheet,
                                     laySrc,
                                     tile.ColorReplacements) ?? laySheet;
            // A replacement texture is drawn whole. The sprite's source rectangle is kept only
            // when the sheet itself is drawn.
            Rectangle? layPreviewSource = ReferenceEquals(layPreview, laySheet) ? laySrc : null;
            float scaleX = (float)previewRect.Width / sprite.Width;
            float scaleY = (float)previewRect.Height / sprite.Height;
            float scale = MathF.Min(scaleX, scaleY);
            // The smaller axis ratio is used, capped at 1. For example, a 64x32 sprite in a 48x48
            // box gives 0.75 and 1.5, then 0.75, which is drawn at 48x24 and centred 12 pixels
            // down.
            scale = MathF.Min(scale, 1.0f);

            int drawW = (int)(sprite.Width * scale);
            int drawH = (int)(sprite.Height * scale);
            int drawX = previewRect.X + (previewRect.Width - drawW) / 2;
            int drawY = previewRect.Y + (previewRect.Height - drawH) / 2;
            var destRect = new Rectangle(drawX, drawY, drawW, drawH);

            _spriteBatch.Draw(layPreview, destRect, layPreviewSource, laySpriteFill);
            return;
        }

        if (_tileShapeRenderer == null)
        {
            return;
        }

        var baseSize = TileRenderUtils.GetBaseSize(tile, null);
        float scaleXShape = (float)previewRect.Width / baseSize.X;
        float scaleYShape = (float)previewRect.Height / baseSize.Y;
        float scaleShape = MathF.Min(scaleXShape, scaleYShape);
        scaleShape = MathF.Min(scaleShape, 1.0f);

        // The size is floored at one pixel so a shape scaled to nothing still has a visible
        // rectangle.
        int drawWShape = Math.Max(1, (int)(baseSize.X * scaleShape));
        int drawHShape = Math.Max(1, (int)(baseSize.Y * scaleShape));
        int drawXShape = previewRect.X + (previewRect.Width - drawWShape) / 2;
        int drawYShape = previewRect.Y + (previewRect.Height - drawHShape) / 2;
        var destRectShape = new Rectangle(drawXShape, drawYShape, drawWShape, drawHShape);

        float rotation = MathHelper.ToRadians(tile.RotationDeg);
        // Hue and tint are composed into one colour, which is then multiplied into the fill and,
        // when one is set, the stroke.
        Color shapeTintLayer = Graphics.ColorizeHelper.ComposeColor(Color.White, tile.Hue, tile.TintColor);
        Color fill = Graphics.ColorizeHelper.Multiply(tile.FillColor, shapeTintLayer);
        Color? stroke = tile.StrokeColor.HasValue
            ? Graphics.ColorizeHelper.Multiply(tile.StrokeColor.Value, shapeTintLayer)
            : null;
        // Water and climbable tiles preview as plain rectangles, and kinds not listed here draw
        // nothing.
        switch (tile.Kind)
        {
            case TileKind.Rect:
                _tileShapeRenderer.DrawRect(_spriteBatch, destRectShape, rotation, fill, stroke);
                break;
            case TileKind.Ellipse:
                _tileShapeRenderer.DrawEllipse(_spriteBatch, destRectShape, rotation, fill, stroke);
                break;
            case TileKind.Bezier:
                _tileShapeRenderer.DrawBezierShape(_spriteBatch, tile, destRectShape, rotation, fill, stroke);
                break;
            case TileKind.Water:
                _tileShapeRenderer.DrawRect(_spriteBatch, destRectShape, rotation, fill, stroke);
                break;
            case TileKind.Climbable:
                _tileShapeRenderer.DrawRect(_spriteBatch, destRectShape, rotation, fill, stroke);
                break;
            case TileKind.Horizon:
                _tileShapeRenderer.DrawHorizonShape(
                    _spriteBatch,
                    tile,
                    destRectShape,
                    rotation,
                    fill,
                    stroke);
                break;
        }
    }

    /// <summary>
    /// Temporarily moves the entity so that the centre of its bounds sits on the preview centre,
    /// draws it with no scaling, and then restores its position. For example, bounds centred at
    /// (300,200) and a preview centred at (50,60) give an offset of (-250,-140). Restoring the
    /// position prevents the preview from moving the entity in the room.
    /// </summary>
    private void DrawAnimatedEntityInfoPreview(AnimatedEntity animated, Rectangle previewRect)
    {
        var bounds = GetAnimatedEntityBounds(animated);
        var originalPosition = animated.Position;
        var targetCenter = new Vector2(previewRect.Center.X, previewRect.Center.Y);
        var boundsCenter = new Vector2(bounds.Center.X, bounds.Center.Y);
        var offset = targetCenter - boundsCenter;
        animated.Position = originalPosition + offset;
        animated.Draw(_spriteBatch, Color.White);
        animated.Position = originalPosition;
    }
}
