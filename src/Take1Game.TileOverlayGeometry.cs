/*
 * Implements the tile editor's overlay UI and the tile geometry behind it. The context menu is
 * built from entries that are rebuilt on every draw. Its triggers submenu stays visible while
 * either its parent row or the submenu itself is hovered. The tile-source dropdown, its list and
 * the sprite preview share layout helpers, so hover, click lookup and wheel scrolling all work
 * from the same rectangles and from the preview state (_tilesPreviewSource, _tilesPreviewScroll)
 * that UpdateTilesDropdownHover sets. Tile bounds, handle rectangles and hit tests share one
 * corner transform for rotated sprites and cover every repeated instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvador.Data;
using Selvador.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        private void DrawTileContextMenu()
        {
            // _pixel is stretched over every filled rectangle, so nothing is drawn until it
            // exists.
            if (!_tileContextMenuOpen || _pixel == null)
            {
                return;
            }

            // Entries are rebuilt on every draw; when none remain, the menu closes itself rather
            // than leaving an empty panel open.
            var entries = BuildTileContextMenuEntries();
            if (entries.Count == 0)
            {
                CloseTileContextMenu();
                return;
            }

            var panel = GetTileContextMenuRect(entries);
            _spriteBatch.Draw(_pixel, panel, Color.Black * 0.9f);
            DrawRectOutline(panel, Color.White * 0.6f);

            // The mouse is read here rather than passed in. When it cannot be mapped to virtual
            // coordinates, hasMouse stays false and no row shows a hover highlight.
            var mouse = Mouse.GetState();
            bool hasMouse = TryGetMouseVirtualPosition(mouse, out var mousePos);
            Rectangle triggersInfoRect = Rectangle.Empty;
            bool triggersInfoHovered = false;
            // Only the display text (Item2) of each associated trigger is kept, and the submenu
            // gets one row per text.
            var triggerTexts = BuildContextMenuAssociatedTriggers().Select(t => t.Item2).ToList();

            for (int i = 0; i < entries.Count; i++)
            {
                var rect = GetTileContextMenuItemRect(panel, i);
                bool hovered = hasMouse && rect.Contains(mousePos);
                // Disabled rows never highlight and are drawn at 45% white.
                if (hovered && entries[i].Enabled)
                {
                    _spriteBatch.Draw(_pixel, rect, Color.White * 0.15f);
                }

                var color = entries[i].Enabled ? Color.White : Color.White * 0.45f;
                DrawEditorText(entries[i].Label, new Vector2(rect.X + 2, rect.Y + 2), color);

                // The rect of an enabled TriggersInfo row becomes the submenu's anchor. If that
                // row is disabled, triggersInfoRect stays Empty and the submenu cannot appear.
                // With several such rows, the last enabled one wins.
                if (entries[i].Action == TileContextMenuAction.TriggersInfo)
                {
                    if (entries[i].Enabled)
                    {
                        triggersInfoRect = rect;
                        triggersInfoHovered = hovered;
                    }
                }
            }

            bool showTriggerSubmenu = false;
            Rectangle submenuRect = Rectangle.Empty;
            // Rectangle.Empty marks "no anchor found". The submenu counts as open while the
            // pointer is on the anchor row or on the submenu itself, so the pointer can travel
            // from the row into the submenu without it vanishing.
            if (triggerTexts.Count > 0 && triggersInfoRect != Rectangle.Empty)
            {
                submenuRect = GetTileTriggersSubmenuRect(triggersInfoRect, triggerTexts);
                bool submenuHovered = hasMouse && submenuRect.Contains(mousePos);
                showTriggerSubmenu = triggersInfoHovered || submenuHovered;
            }

            if (showTriggerSubmenu && triggerTexts.Count > 0)
            {
                _spriteBatch.Draw(_pixel, submenuRect, Color.Black * 0.9f);
                DrawRectOutline(submenuRect, Color.White * 0.6f);

                for (int i = 0; i < triggerTexts.Count; i++)
                {
                    // Submenu rows use the same row helper as menu entries, measured from
                    // submenuRect. Here they only highlight and show text; this method handles no
                    // clicks.
                    var rect = GetTileContextMenuItemRect(submenuRect, i);
                    if (hasMouse && rect.Contains(mousePos))
                    {
                        _spriteBatch.Draw(_pixel, rect, Color.White * 0.15f);
                    }

                    DrawEditorText(triggerTexts[i], new Vector2(rect.X + 2, rect.Y + 2), Color.White);
                }
            }
        }

        /// <summary>
        /// Maps a point to the sprite under it in the preview grid. Returns false when the preview
        /// is closed, the source has no sprites, or the point lies outside the content area or past
        /// the last sprite.
        /// </summary>
        private bool TryGetTilesPreviewSprite(Point pos, out SpriteDefinition? sprite)
        {
            sprite = null;
            if (!_tilesPreviewOpen || _tilesPreviewSource == null)
            {
                return false;
            }

            if (!_editorSpritesBySource.TryGetValue(_tilesPreviewSource, out var spritesForSource) || spritesForSource.Count == 0)
            {
                return false;
            }

            var previewRect = GetTilesPreviewRect();
            if (!previewRect.Contains(pos))
            {
                return false;
            }

            var content = GetTilesPreviewContentRect(previewRect);
            if (!content.Contains(pos))
            {
                return false;
            }

            // The grid fills row by row with at least one column, and _tilesPreviewScroll is added
            // to the vertical offset so scrolled-away rows are counted. Example: content width 246
            // and cell size 32 give 7 columns; a point 70 right of and 10 below the content
            // corner, with scroll 40, lands in column 2, row 1 (50 / 32), so index 1 * 7 + 2 = 9.
            int cellSize = GetPaletteCellSize(_tilesPreviewSource);
            int columns = Math.Max(1, content.Width / cellSize);
            int localX = pos.X - content.X;
            int localY = (pos.Y - content.Y) + _tilesPreviewScroll;
            int col = localX / cellSize;
            int row = localY / cellSize;
            int index = row * columns + col;
            if (col >= columns || index < 0 || index >= spritesForSource.Count)
            {
                return false;
            }

            sprite = spritesForSource[index];
            return true;
        }

        /// <summary>
        /// A press inside the 20-pixel header starts a drag. Later calls move the panel by the
        /// mouse movement since the press, and releasing the left button stops the drag. Returns
        /// true whenever it consumed the input.
        /// </summary>
        private bool TryHandleTileInfoDrag(Point pos, MouseState mouse, MouseState prevMouse, bool justPressed)
        {
            var panel = GetTileInfoPanelRect();
            var header = new Rectangle(panel.X, panel.Y, panel.Width, 20);
            if (justPressed && header.Contains(pos))
            {
                _tileInfoDragging = true;
                // The start mouse position and the panel bounds are recorded once. Each frame, the
                // new position is the start bounds plus the total movement, so rounding never
                // builds up. Example: start bounds at (1032, 70) and a mouse movement of (-50, 20)
                // give (982, 90).
                _tileInfoDragStartMouse = new Point(pos.X, pos.Y);
                _tileInfoDragStartBounds = panel;
                return true;
            }

            if (_tileInfoDragging)
            {
                if (mouse.LeftButton != ButtonState.Pressed)
                {
                    _tileInfoDragging = false;
                    return true;
                }

                var delta = new Point(pos.X - _tileInfoDragStartMouse.X, pos.Y - _tileInfoDragStartMouse.Y);
                int newX = Math.Max(0, _tileInfoDragStartBounds.X + delta.X);
                int newY = Math.Max(0, _tileInfoDragStartBounds.Y + delta.Y);
                _tileInfoPanelX = newX;
                _tileInfoPanelY = newY;
                // _editorDataDirty is set on every frame of the drag, not only on release.
                _editorDataDirty = true;

                return true;
            }

            return false;
        }

        /// <summary>
        /// The button is fixed at (6, 4), one row tall plus 4 pixels, and at least 140 wide.
        /// </summary>
        private Rectangle GetTilesDropdownButtonRect()
        {
            int height = GetTilesDropdownRowHeight() + 4;
            int width = GetTilesDropdownButtonWidth();
            return new Rectangle(6, 4, width, height);
        }

        private Rectangle GetTilesDropdownListRect()
        {
            int width = GetTilesDropdownListWidth();
            int rowHeight = GetTilesDropdownRowHeight();
            // The list sits 2 pixels under the button, with one row per source plus 12 pixels of
            // padding, capped at 260. Example: 20-pixel rows with 5 sources give 112; 20 sources
            // would need 412 and are capped at 260.
            int height = Math.Min(260, rowHeight * _editorSources.Count + 12);
            var button = GetTilesDropdownButtonRect();
            return new Rectangle(button.X, button.Bottom + 2, width, height);
        }

        private int GetTilesDropdownButtonWidth()
        {
            // Widens past 140 only if the "Tiles" label plus 20 pixels of padding needs it; if the
            // label cannot be measured, the width is 140.
            if (TryMeasureEditorText("Tiles", out var size))
            {
                return Math.Max(140, size.X + 20);
            }
            return 140;
        }

        private int GetTilesDropdownListWidth()
        {
            // Takes the widest measurable source label plus 20, with 140 as the floor. Labels that
            // cannot be measured are skipped, and an empty source list yields 140.
            int maxWidth = 0;
            foreach (var label in _editorSources)
            {
                if (TryMeasureEditorText(label, out var size))
                {
                    maxWidth = Math.Max(maxWidth, size.X);
                }
            }

            return Math.Max(140, maxWidth + 20);
        }

        private int GetTilesDropdownRowHeight()
        {
            // "Ag" is measured to get a line height that spans ascenders and descenders. The row
            // height is that plus 6 pixels, capped at 64, or 18 when measuring fails.
            if (TryMeasureEditorText("Ag", out var size))
            {
                return Math.Min(64, size.Y + 6);
            }
            return Math.Min(64, 18);
        }

        private int GetTilesDropdownSafeAreaWidth()
        {
            // The safe area is the list width plus 12 pixels of margin.
            return GetTilesDropdownListWidth() + 12;
        }

        /// <summary>
        /// The 260-wide preview opens 6 pixels to the right of the list. If it would pass the
        /// virtual width, it flips to the list's left side, clamped at 0. If it would pass the
        /// virtual height, it is pulled up, but never above y 66. Example: a list right edge of 300
        /// and a virtual width of 500 give 306 + 260 = 566 &gt; 500, so with the list at x 6 the
        /// preview moves to max(0, 6 - 266) = 0.
        /// </summary>
        private Rectangle GetTilesPreviewRect()
        {
            var listRect = GetTilesDropdownListRect();
            int previewWidth = TilesPreviewWidth;
            int previewHeight = TilesPreviewHeight;
            int previewX = listRect.Right + 6;
            int previewY = listRect.Y;
            if (previewX + previewWidth > _vr.VirtualWidth)
            {
                previewX = Math.Max(0, listRect.Left - previewWidth - 6);
            }

            if (previewY + previewHeight > _vr.VirtualHeight)
            {
                previewY = Math.Max(66, _vr.VirtualHeight - previewHeight - 2);
            }

            return new Rectangle(previewX, previewY, previewWidth, previewHeight);
        }

        private Rectangle GetTilesPreviewContentRect(Rectangle previewRect)
        {
            // Content skips a 20-pixel title strip and 6 pixels of padding, then shrinks by 1 on
            // every side. Example: a 260-wide preview at x 306 gives content x 313 and width 246.
            // Click lookup and scroll limits both use this rect, so they agree with each other.
            int contentX = previewRect.X + 6;
            int contentY = previewRect.Y + 20 + 6;
            int contentWidth = Math.Max(1, previewRect.Width - 12);
            int contentHeight = Math.Max(1, previewRect.Height - 20 - 12);
            var content = new Rectangle(contentX, contentY, contentWidth, contentHeight);
            content.Inflate(-1, -1);
            return content;
        }

        private Rectangle GetTileInfoPanelRect()
        {
            int x;
            int y;
            // A stored position is used only when both coordinates are non-negative. Otherwise the
            // 240-wide panel sits 8 pixels from the right edge at y 70; for example, a virtual
            // width of 1280 gives x 1032.
            if (_tileInfoPanelX >= 0 && _tileInfoPanelY >= 0)
            {
                x = _tileInfoPanelX;
                y = _tileInfoPanelY;
            }
            else
            {
                x = _vr.VirtualWidth - TileInfoPanelWidth - 8;
                y = 70;
            }

            return new Rectangle(x, y, TileInfoPanelWidth, TileInfoPanelHeight);
        }

        /// <summary>
        /// Derives every sub-rectangle from the panel rect alone: a 20-pixel header, a 48-pixel
        /// thumbnail 6 pixels below it, rows starting 6 pixels under the thumbnail, and two equal
        /// buttons along the bottom. Example: a 240-wide panel gives buttons (240 - 18) / 2 = 111
        /// wide, 6 pixels apart.
        /// </summary>
        private TileInfoPanelLayout BuildTileInfoPanelLayout(Rectangle panelRect)
        {
            int pad = 6;
            int thumbSize = 48;

            var header = new Rectangle(panelRect.X, panelRect.Y, panelRect.Width, 20);
            var thumbRect = new Rectangle(panelRect.X + pad, header.Bottom + pad, thumbSize, thumbSize);

            int scrollThumbHeight = OutlinerScrollThumbMinHeight;
            int rowsStartY = thumbRect.Bottom + pad;
            int scrollTrackX = 4;
            int rowsMaxWidth = panelRect.Right - pad - 12;
            int rowWidth = rowsMaxWidth - 12 - scrollTrackX;
            int scrollTrackWidth = 12;
            int sendButtonHeight = OutlinerScrollThumbMinHeight;
            int buttonWidth = (panelRect.Width - pad * 3) / 2;
            // The buttons are anchored to the panel bottom, and the rows' visible height in
            // TryScrollTileInfoPanel ends at their top.
            int buttonsY = panelRect.Bottom - pad - sendButtonHeight;
            var sendBackRect = new Rectangle(panelRect.X + pad, buttonsY, buttonWidth, sendButtonHeight);
            var sendFrontRect = new Rectangle(sendBackRect.Right + pad, buttonsY, buttonWidth, sendButtonHeight);

            return new TileInfoPanelLayout(
                panelRect,
                header,
                thumbRect,
                rowsStartY,
                scrollThumbHeight,
                rowWidth,
                rowsMaxWidth,
                scrollTrackWidth,
                sendBackRect,
                sendFrontRect
            );
        }

        private void UpdateTilesDropdownHover(Point pos)
        {
            // The hover source is cleared first and set only when a list row is under the pointer.
            _tilesDropdownHoverSource = null;
            if (!_tilesDropdownOpen)
            {
                _tilesPreviewOpen = false;
                _tilesPreviewSource = null;
                return;
            }

            var listRect = GetTilesDropdownListRect();
            bool insideList = listRect.Contains(pos);
            bool insidePreview = _tilesPreviewOpen && GetTilesPreviewRect().Contains(pos);

            if (insideList)
            {
                var items = GetTilesDropdownItemLayout(listRect);
                foreach (var (label, rect) in items)
                {
                    if (rect.Contains(pos))
                    {
                        _tilesDropdownHoverSource = label;
                        // Moving onto a different source (compared case-insensitively) resets the
                        // preview scroll; hovering the same source again keeps it.
                        if (_tilesPreviewSource == null || !_tilesPreviewSource.Equals(label, StringComparison.OrdinalIgnoreCase))
                        {
                            _tilesPreviewSource = label;
                            _tilesPreviewScroll = 0;
                        }

                        _tilesPreviewOpen = true;
                        return;
                    }
                }
            }

            // Leaving the list for the open preview keeps the preview and its source, so the
            // pointer can move into it to pick or scroll. Anywhere else closes it.
            if (insidePreview)
            {
                return;
            }

            _tilesPreviewOpen = false;
            _tilesPreviewSource = null;
        }

        private bool TryScrollTilesPreview(Point pos, int wheelDelta)
        {
            if (!_tilesPreviewOpen || _tilesPreviewSource == null)
            {
                return false;
            }

            var previewRect = GetTilesPreviewRect();
            if (!previewRect.Contains(pos))
            {
                return false;
            }

            // Returns true for any wheel event over the open preview, even when the source has no
            // sprites, so the event is consumed and not passed on.
            if (!_editorSpritesBySource.TryGetValue(_tilesPreviewSource, out var spritesForSource) || spritesForSource.Count == 0)
            {
                return true;
            }

            var content = GetTilesPreviewContentRect(previewRect);
            int cellSize = GetPaletteCellSize(_tilesPreviewSource);
            int columns = Math.Max(1, content.Width / cellSize);
            // The scroll range is the total grid height minus the visible height, never below 0.
            // Example: 20 sprites in 7 columns make 3 rows, or 96 pixels at cell size 32, so a
            // taller content area cannot scroll. A positive wheel delta moves up by 24; any other
            // delta moves down by PaletteScrollStep, and the result is clamped.
            int rows = (int)Math.Ceiling(spritesForSource.Count / (float)columns);
            int totalHeight = rows * cellSize;
            int maxScroll = Math.Max(0, totalHeight - content.Height);
            _tilesPreviewScroll += wheelDelta > 0 ? -24 : PaletteScrollStep;
            _tilesPreviewScroll = Math.Clamp(_tilesPreviewScroll, 0, maxScroll);
            return true;
        }

        /// <summary>
        /// Sends a wheel event to the first scrollable area under the pointer, in this order: the
        /// item dialogue preview, the color-replace list, the item's dialogue dropdown, the
        /// attached-trigger dropdown for an item or an animated entity, and finally the panel's row
        /// list. Returns false when the editor is not in Tiles mode, nothing is selected, or the
        /// point is outside the panel.
        /// </summary>
        private bool TryScrollTileInfoPanel(Point pos, int wheelDelta)
        {
            if (_editorMode != EditorPlacementMode.Room)
            {
                return false;
            }

            if (_selectedTile == null && _selectedItem == null && _selectedAnimatedEntity == null)
            {
                return false;
            }

            if (_selectedItem != null)
            {
                // The dialogue preview is checked before the panel containment test, so it scrolls
                // even where it lies outside the panel. Its content is one OutlinerFooterHeight
                // per speech line, and the visible height is the rect height minus 32.
                var itemPreviewRect = GetItemDialoguePreviewRect();
                if (itemPreviewRect.Contains(pos) && !string.IsNullOrWhiteSpace(_itemDialogueHoverPreviewId))
                {
                    var previewDialogue = _data.DialogueList.FirstOrDefault(d => string.Equals(d.Id, _itemDialogueHoverPreviewId, StringComparison.OrdinalIgnoreCase));
                    if (previewDialogue != null)
                    {
                        int previewContentHeight = previewDialogue.Speech.Count * OutlinerFooterHeight;
                        int previewVisibleHeight = itemPreviewRect.Height - 32;
                        int previewMaxScroll = Math.Max(0, previewContentHeight - previewVisibleHeight);
                        _itemDialoguePreviewScroll += wheelDelta > 0 ? -16 : OutlinerScrollThumbMinHeight;
                        _itemDialoguePreviewScroll = Math.Clamp(_itemDialoguePreviewScroll, 0, previewMaxScroll);
                        return true;
                    }
                }
            }

            var panelRect = GetTileInfoPanelRect();
            if (!panelRect.Contains(pos))
            {
                return false;
            }

            var layout = BuildTileInfoPanelLayout(panelRect);
            // Rows follow the selection priority: a tile wins over an item, and an item over an
            // animated entity. An item with no matching entity id falls through to the next case,
            // and the list is empty if no case applies.
            var entity = _selectedItem == null
                ? null
                : _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
            var animData = _selectedAnimatedEntity?.Data;
            var rows = _selectedTile != null
                ? BuildTileInfoRows(_selectedTile)
                : entity != null && _selectedItem != null
                    ? BuildItemInfoRows(_selectedItem, entity)
                    : animData != null && _selectedAnimatedEntity != null
                        ? BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animData)
                        : new List<TileInfoRow>();

            if (_colorReplacePopupOpen)
            {
                // The popup is positioned from the row whose label starts with "Color Replace (";
                // without that row it is not scrolled. Its scroll counts whole rows of
                // OutlinerIndent height, one row per wheel step.
                int colorReplaceRowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
                if (colorReplaceRowIndex >= 0)
                {
                    var popupRect = GetColorReplacePopupRect(layout, colorReplaceRowIndex);
                    var listRect = GetColorReplaceListRect(popupRect);
                    if (listRect.Contains(pos))
                    {
                        int colorCount = BuildCurrentColorReplaceSourceColors().Count;
                        int visibleRows = Math.Max(1, listRect.Height / OutlinerIndent);
                        int maxScroll = Math.Max(0, colorCount - visibleRows);
                        _colorReplacePopupScroll += wheelDelta > 0 ? -1 : 1;
                        _colorReplacePopupScroll = Math.Clamp(_colorReplacePopupScroll, 0, maxScroll);
                        return true;
                    }
                }
            }

            if (_selectedItem != null && entity != null)
            {
                if (_itemDialogueDropdownOpen)
                {
                    TryGetItemInfoRowIndices(
                        rows,
                        out var dialoguePickupRowIndex,
                        out var dialogueAssignedRowIndex,
                        out _,
                        out _,
                        out _
                    );

                    var orderedForScroll = GetOrderedDialogueIds();
                    // The anchoring row depends on whether the dropdown was opened for the pickup
                    // dialogue or the assigned one.
                    int rowIndex = _itemDialogueDropdownForPickup ? dialoguePickupRowIndex : dialogueAssignedRowIndex;
                    var listRect = GetItemDialogueDropdownRect(layout, rowIndex, orderedForScroll.Count);
                    if (listRect.Contains(pos))
                    {
                        // Dropdowns show 8 entries, and their scroll counts entries. Example: 12
                        // dialogue ids give a maximum scroll of 4.
                        int maxVisibleItems = 8;
                        int maxScroll = Math.Max(0, orderedForScroll.Count - maxVisibleItems);
                        _itemDialogueDropdownScroll += wheelDelta > 0 ? -1 : 1;
                        _itemDialogueDropdownScroll = Math.Clamp(_itemDialogueDropdownScroll, 0, maxScroll);
                        return true;
                    }
                }

                if (_attachedTriggerDropdownOpen && _attachedTriggerDropdownForItem)
                {
                    TryGetTriggerSectionInfo(
                        rows,
                        out var attachRowIndex,
                        out _,
                        out _
                    );

                    if (attachRowIndex >= 0)
                    {
                        // The option count, and with it the list height and scroll range, comes
                        // from the triggers available given the item's current attachments.
                        var options = GetAvailableTriggerIdsForAttach(entity.AttachedTriggerIds);
                        var listRect = GetAttachedTriggerDropdownRect(layout, attachRowIndex, options.Count);
                        if (listRect.Contains(pos))
                        {
                            int maxVisibleItems = 8;
                            int maxScroll = Math.Max(0, options.Count - maxVisibleItems);
                            _attachedTriggerDropdownScroll += wheelDelta > 0 ? -1 : 1;
                            _attachedTriggerDropdownScroll = Math.Clamp(_attachedTriggerDropdownScroll, 0, maxScroll);
                            return true;
                        }
                    }
                }
            }

            // The animated-entity dropdown shares _attachedTriggerDropdownOpen with the item
            // dropdown; _attachedTriggerDropdownForItem tells them apart, so only one of the two
            // branches can scroll.
            if (_selectedAnimatedEntity != null && _attachedTriggerDropdownOpen && !_attachedTriggerDropdownForItem && animData != null)
            {
                TryGetTriggerSectionInfo(
                    rows,
                    out var attachRowIndex,
                    out _,
                    out _
                );

                if (attachRowIndex >= 0)
                {
                    var options = GetAvailableTriggerIdsForAttach(animData.AttachedTriggerIds);
                    var listRect = GetAttachedTriggerDropdownRect(layout, attachRowIndex, options.Count);
                    if (listRect.Contains(pos))
                    {
                        int maxVisibleItems = 8;
                        int maxScroll = Math.Max(0, options.Count - maxVisibleItems);
                        _attachedTriggerDropdownScroll += wheelDelta > 0 ? -1 : 1;
                        _attachedTriggerDropdownScroll = Math.Clamp(_attachedTriggerDropdownScroll, 0, maxScroll);
                        return true;
                    }
                }
            }

            // The visible height runs from the first row to 4 pixels above the buttons. Example:
            // 30 rows of 18 pixels make 540; with 300 visible, the scroll tops out at 240. Any
            // wheel event inside the panel is consumed here, even when nothing can scroll.
            int visibleHeight = layout.SendBackRect.Top - layout.RowsStartY - 4;
            int contentHeight = rows.Count * layout.RowHeight;
            int scrollMax = Math.Max(0, contentHeight - visibleHeight);
            _tileInfoScroll += wheelDelta > 0 ? -24 : PaletteScrollStep;
            _tileInfoScroll = Math.Clamp(_tileInfoScroll, 0, scrollMax);
            return true;
        }

        private void CycleSelectedTile(int delta)
        {
            var list = GetSpriteCycleList();
            if (list.Count == 0)
            {
                return;
            }

            // With no selection, or a selection missing from the list, cycling starts from index
            // 0.
            int currentIndex = list.IndexOf(_editorSelectedSprite ?? list[0]);
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }

            // An index that passes either end jumps to the opposite end rather than wrapping by
            // the remainder. Example: in a 5-item list, index 4 with delta +1 goes to 0, and index
            // 0 with delta -1 goes to 4.
            currentIndex += delta;
            if (currentIndex < 0)
            {
                currentIndex = list.Count - 1;
            }

            if (currentIndex >= list.Count)
            {
                currentIndex = 0;
            }

            _editorSelectedSprite = list[currentIndex];
            _editorTileTool = EditorTileTool.Sprite;
            // _editorSelectedIndex changes only when the sprite is also in _editorSprites;
            // otherwise it keeps its old value.
            var idx = _editorSprites.IndexOf(_editorSelectedSprite);
            if (idx >= 0)
            {
                _editorSelectedIndex = idx;
            }
        }

        /// <summary>
        /// Computes all six handle rectangles in screen space. A sprite tile without its sprite
        /// returns false, with every handle Empty. Bounds are shifted by drawOffset in world space
        /// before ToScreenRect applies origin, and only the tiling handle also receives the bounds
        /// covering all repeats.
        /// </summary>
        private bool TryGetTileScreenHandleRects(TileInstance tile, SpriteDefinition? sprite, Vector2 drawOffset, Vector2 origin,
            out Rectangle stretchHandle, out Rectangle skewHandle, out Rectangle tilingHandle, out Rectangle rotationHandle, out Rectangle flipHHandle, out Rectangle flipVHandle)
        {
            stretchHandle = Rectangle.Empty;
            skewHandle = Rectangle.Empty;
            tilingHandle = Rectangle.Empty;
            rotationHandle = Rectangle.Empty;
            flipHHandle = Rectangle.Empty;
            flipVHandle = Rectangle.Empty;

            if (tile.Kind == TileKind.Sprite && sprite == null)
            {
                return false;
            }

            var baseBounds = GetTileBaseBounds(tile, sprite);
            var tiledBounds = GetTileTiledBounds(tile, sprite);
            var screenBounds = ToScreenRect(OffsetRect(baseBounds, drawOffset), origin);
            var screenTiled = ToScreenRect(OffsetRect(tiledBounds, drawOffset), origin);
            stretchHandle = GetTileStretchHandleRectScreen(screenBounds);
            skewHandle = GetTileSkewHandleRectScreen(screenBounds);
            tilingHandle = GetTileTilingHandleRectScreen(screenTiled, screenBounds);
            rotationHandle = GetTileRotationHandleRectScreen(screenBounds);
            flipHHandle = GetTileFlipHHandleRectScreen(screenBounds);
            flipVHandle = GetTileFlipVHandleRectScreen(screenBounds);
            return true;
        }

        /// <summary>Single-instance bounds (includes rotation); matches rotated sprite pixels and outline.</summary>
        private static Rectangle GetTileBaseBounds(TileInstance tile, SpriteDefinition? sprite)
        {
            return GetTileBaseBoundsAt(tile, sprite, tile.X, tile.Y);
        }

        /// <summary>
        /// For a sprite with a non-empty cropped source, the four source corners are scaled to the
        /// base size and turned about the source centre. The pivot is the rounded tile position
        /// plus half the rounded source size, and the result is the floor/ceil bounding box, at
        /// least 1×1. Other rotated tiles use TileRenderUtils.GetRotatedAABB. Rotations under 0.001
        /// degrees count as none, and the tile position is truncated in that case.
        /// </summary>
        private static Rectangle GetTileBaseBoundsAt(TileInstance tile, SpriteDefinition? sprite, float tileX, float tileY)
        {
            var size = TileRenderUtils.GetBaseSize(tile, sprite);
            var axisAligned = new Rectangle((int)tileX, (int)tileY, size.X, size.Y);
            if (Math.Abs(tile.RotationDeg) < 0.001f)
            {
                return axisAligned;
            }

            if (tile.Kind == TileKind.Sprite && sprite != null)
            {
                var src = TileRenderUtils.GetCroppedSourceRect(tile, sprite);
                if (src.Width > 0 && src.Height > 0)
                {
                    // Example, taking Rotate as a plain turn by the angle: a 32×16 source drawn at
                    // its own size at (100, 50) and turned 90 degrees pivots at (116, 58) and
                    // yields (108, 42, 16, 32).
                    float radians = MathHelper.ToRadians(tile.RotationDeg);
                    float scaleX = size.X / (float)src.Width;
                    float scaleY = size.Y / (float)src.Height;
                    float ox = (float)Math.Round(src.Width / 2f);
                    float oy = (float)Math.Round(src.Height / 2f);
                    float oxInt = (float)Math.Round(tileX);
                    float oyInt = (float)Math.Round(tileY);
                    var position = new Vector2(oxInt + ox, oyInt + oy);

                    Vector2 TransformCorner(float px, float py)
                    {
                        var local = new Vector2((px - ox) * scaleX, (py - oy) * scaleY);
                        return position + Rotate(local, radians);
                    }

                    var p0 = TransformCorner(0, 0);
                    var p1 = TransformCorner(src.Width, 0);
                    var p2 = TransformCorner(src.Width, src.Height);
                    var p3 = TransformCorner(0, src.Height);
                    float minX = Math.Min(Math.Min(p0.X, p1.X), Math.Min(p2.X, p3.X));
                    float minY = Math.Min(Math.Min(p0.Y, p1.Y), Math.Min(p2.Y, p3.Y));
                    float maxX = Math.Max(Math.Max(p0.X, p1.X), Math.Max(p2.X, p3.X));
                    float maxY = Math.Max(Math.Max(p0.Y, p1.Y), Math.Max(p2.Y, p3.Y));
                    int ix = (int)Math.Floor(minX);
                    int iy = (int)Math.Floor(minY);
                    int iw = (int)Math.Ceiling(maxX) - ix;
                    int ih = (int)Math.Ceiling(maxY) - iy;
                    return new Rectangle(ix, iy, Math.Max(1, iw), Math.Max(1, ih));
                }
            }

            return TileRenderUtils.GetRotatedAABB(axisAligned, tile.RotationDeg);
        }

        /// <summary>World corners of one rotated sprite instance placed at the given tile position.</summary>
        private static bool TryGetRotatedSpriteInstanceCorners(TileInstance tile, SpriteDefinition? sprite, float tileX, float tileY,
            out Vector2 p0, out Vector2 p1, out Vector2 p2, out Vector2 p3)
        {
            // Uses the same pivot, scale and rounding as GetTileBaseBoundsAt, so the quad lies
            // inside the bounds computed for that instance. Unrotated tiles, non-sprite tiles and
            // empty sources return false with all corners at default.
            p0 = p1 = p2 = p3 = default;
            if (tile.Kind != TileKind.Sprite || Math.Abs(tile.RotationDeg) < 0.001f)
            {
                return false;
            }

            var src = TileRenderUtils.GetCroppedSourceRect(tile, sprite);
            if (src.Width <= 0 || src.Height <= 0)
            {
                return false;
            }

            var size = TileRenderUtils.GetBaseSize(tile, sprite);
            float radians = MathHelper.ToRadians(tile.RotationDeg);
            float scaleX = size.X / (float)src.Width;
            float scaleY = size.Y / (float)src.Height;
            float ox = (float)Math.Round(src.Width / 2f);
            float oy = (float)Math.Round(src.Height / 2f);
            float oxInt = (float)Math.Round(tileX);
            float oyInt = (float)Math.Round(tileY);
            var position = new Vector2(oxInt + ox, oyInt + oy);

            Vector2 TransformCorner(float px, float py)
            {
                var local = new Vector2((px - ox) * scaleX, (py - oy) * scaleY);
                return position + Rotate(local, radians);
            }

            p0 = TransformCorner(0, 0);
            p1 = TransformCorner(src.Width, 0);
            p2 = TransformCorner(src.Width, src.Height);
            p3 = TransformCorner(0, src.Height);
            return true;
        }

        private static bool PointInConvexQuad(Vector2 p, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            // Uses the 2D cross product to find which side of each edge the point is on. The point
            // is inside when all four signs agree, so either winding order works, and points on an
            // edge count as inside. Example: for the square (0,0), (10,0), (10,10), (0,10), point
            // (5,5) gives 50 on every edge and is inside, while (15,5) gives -50 on the right edge
            // and is outside.
            static float CrossSign(Vector2 a, Vector2 b, Vector2 c)
            {
                return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            }

            float d0 = CrossSign(p0, p1, p);
            float d1 = CrossSign(p1, p2, p);
            float d2 = CrossSign(p2, p3, p);
            float d3 = CrossSign(p3, p0, p);
            bool allSameSign = (d0 >= 0f && d1 >= 0f && d2 >= 0f && d3 >= 0f)
                || (d0 <= 0f && d1 <= 0f && d2 <= 0f && d3 <= 0f);
            return allSameSign;
        }

        private static bool TileSelectionContainsPoint(TileInstance tile, SpriteDefinition? sprite, Vector2 pos)
        {
            // Skewed, unrotated or non-sprite tiles, and tiles with no sprite, use a rectangle
            // test on the selection bounds with the point truncated to int. A rotated, unskewed
            // sprite is tested against each repeated instance's exact quad, so clicks in the empty
            // corners of its bounding box miss.
            var bounds = GetTileSelectionBounds(tile, sprite);
            bool rotated = Math.Abs(tile.RotationDeg) >= 0.001f;
            if ((tile.SkewH != 0 || tile.SkewV != 0 || !rotated || tile.Kind != TileKind.Sprite || sprite == null))
            {
                return bounds.Contains((int)pos.X, (int)pos.Y);
            }

            // RepeatX and RepeatY count extra copies, so the loops run from 0 to the repeat value
            // inclusive, and negative values act as 0. Each copy steps by the base size plus the
            // repeat offset. Example: base width 32, RepeatX 2 and offset 4 place copies at X, X +
            // 36 and X + 72.
            int repeatXCount = Math.Max(0, tile.RepeatX);
            int repeatYCount = Math.Max(0, tile.RepeatY);
            var baseSize = TileRenderUtils.GetBaseSize(tile, sprite);
            int stepX = baseSize.X + tile.RepeatOffsetX;
            int stepY = baseSize.Y + tile.RepeatOffsetY;
            for (int ry = 0; ry <= repeatYCount; ry++)
            {
                for (int rx = 0; rx <= repeatXCount; rx++)
                {
                    float px = tile.X + rx * stepX;
                    float py = tile.Y + ry * stepY;
                    if (!TryGetRotatedSpriteInstanceCorners(tile, sprite, px, py, out var p0, out var p1, out var p2, out var p3))
                    {
                        continue;
                    }

                    if (PointInConvexQuad(pos, p0, p1, p2, p3))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static Rectangle GetTileTiledBounds(TileInstance tile, SpriteDefinition? sprite)
        {
            // Uses the same instance layout as the hit test and unions each instance's bounds,
            // which already include rotation. Both loops always run at least once.
            int repeatXCount = Math.Max(0, tile.RepeatX);
            int repeatYCount = Math.Max(0, tile.RepeatY);
            var baseSize = TileRenderUtils.GetBaseSize(tile, sprite);
            int stepX = baseSize.X + tile.RepeatOffsetX;
            int stepY = baseSize.Y + tile.RepeatOffsetY;
            var bounds = Rectangle.Empty;
            bool hasBounds = false;
            for (int ry = 0; ry <= repeatYCount; ry++)
            {
                for (int rx = 0; rx <= repeatXCount; rx++)
                {
                    float px = tile.X + rx * stepX;
                    float py = tile.Y + ry * stepY;
                    var instance = GetTileBaseBoundsAt(tile, sprite, px, py);
                    bounds = hasBounds ? Rectangle.Union(bounds, instance) : instance;
                    hasBounds = true;
                }
            }

            return hasBounds ? bounds : GetTileBaseBounds(tile, sprite);
        }

        private static Rectangle GetTileSelectionBounds(TileInstance tile, SpriteDefinition? sprite)
        {
            // Skewed tiles are bounded by TileRenderUtils.GetTiledSkewedBounds from the base size;
            // unskewed tiles use the union of all repeated instances.
            if (tile.SkewH == 0 && tile.SkewV == 0)
            {
                return GetTileTiledBounds(tile, sprite);
            }

            var baseSize = TileRenderUtils.GetBaseSize(tile, sprite);
            return TileRenderUtils.GetTiledSkewedBounds(tile, baseSize);
        }
    }
}
