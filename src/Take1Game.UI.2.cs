/*
 * Draws the editor's screen-space interface: the lasso rectangle with its coordinate readout,
 * selection outlines for items, animated entities and tiles, small buttons, the "Special" and
 * "View" dropdowns, outliner rows for tile groups, and the General Settings panel. Every drawing
 * routine goes through `_spriteBatch` with the shared 1×1 `_pixel` texture and returns early when
 * `_pixel` is null, so these calls belong between the sprite batch's Begin and End. Room-local
 * positions are shifted by `GetRoomDrawOffset` into world space and then mapped to screen space by
 * `ToScreenRect`/`ToScreenPos` against the caller's `origin`. The dropdowns take their row
 * rectangles from layout helpers and narrow the graphics device's scissor rectangle while drawing
 * rows, then restore it. The settings panel shows an in-progress edit buffer and caret when a
 * field is being edited, and otherwise shows the saved value from `_data.Settings`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvador.Abilities;
using Selvador.Graphics;
using Selvador.Triggers;
using Selvador.World;
using Selvador.Dialogue;
using Selvador.Presentations;
using Selvador.Input;
using Selvador.Data;
using Selvador.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Draws every selection overlay for one room, in this order: lasso, multi-selection
        /// outlines, selected tile overlay, then the yellow single-selection outlines. Later
        /// outlines paint over earlier ones where they overlap.
        /// </summary>
        private void DrawSelectionOverlaysUi(Room room, Vector2 origin)
        {
            if (_pixel == null) return;
            var roomOffset = GetRoomDrawOffset(room);
            var cursor = _currentCursorPosition;
            // The lasso is drawn only while a drag is active and both corners are known.
            if (_lassoActive && _lassoStart.HasValue && _lassoEnd.HasValue)
            {
                var s = _lassoStart.Value;
                var e = _lassoEnd.Value;
                // Normalizes the two corners so width and height are never negative. Example:
                // start (50,40) and end (20,10) give X=20, Y=10, W=30, H=30, so dragging up and
                // left works like dragging down and right.
                var r = new Rectangle(
                    Math.Min(s.X, e.X),
                    Math.Min(s.Y, e.Y),
                    Math.Abs(e.X - s.X),
                    Math.Abs(e.Y - s.Y));
                var worldRect = OffsetRect(r, roomOffset);
                var screenRect = ToScreenRect(worldRect, origin);
                DrawRectOutline(screenRect, Color.Cyan * 0.8f);
                int w = r.Width;
                int h = r.Height;
                // The X/Y readout shows the drag's end corner, not the normalized rectangle's
                // top-left, while W/H come from the normalized size.
                string textLeft = $"X: {e.X}";
                string textTop = $"Y: {e.Y}";
                string textRight = $"W: {w}";
                string textBottom = $"H: {h}";
                // Measure text dimensions to size the box dynamically
                if (TryMeasureEditorText(textLeft, out var measLeft) &&
                    TryMeasureEditorText(textTop, out var measTop) &&
                    TryMeasureEditorText(textRight, out var measRight) &&
                    TryMeasureEditorText(textBottom, out var measBottom) &&
                    _pixel != null)
                {
                    // Max height of any single text line
                    int maxTextH = Math.Max(Math.Max(measLeft.Y, measTop.Y), Math.Max(measRight.Y, measBottom.Y));
                    // 4 lines stacked with 2px gap between them
                    int boxH = maxTextH * 4 + 6;
                    // Widest text row
                    int boxW = Math.Max(Math.Max(measLeft.X, measTop.X), Math.Max(measRight.X, measBottom.X)) + 4;
                    // Position to the right of and above the cursor
                    Vector2 cursorWorldPos = new Vector2(e.X + roomOffset.X, e.Y + roomOffset.Y);
                    Vector2 cursorScreenPos = ToScreenPos(cursorWorldPos, origin);
                    // Places the box 8px to the right of the end corner, with its bottom 4px above
                    // it, so it does not cover the point being dragged.
                    int boxX = (int)cursorScreenPos.X + 8;
                    int boxY = (int)cursorScreenPos.Y - boxH - 4; // Move above cursor
                    // Background box
                    var boxRect = new Rectangle(boxX - 2, boxY - 1, boxW + 4, boxH + 2);
                    _spriteBatch.Draw(_pixel, boxRect, Color.White);
                    DrawRectOutline(boxRect, Color.Gray * 0.6f);
                    // Draw four texts stacked vertically
                    int cy = boxY;
                    // Each row advances by the tallest label height plus the 2px gap, which
                    // matches the 6px added to boxH.
                    DrawEditorText(textLeft, new Vector2(boxX, cy), Color.Black); cy += maxTextH + 2;
                    DrawEditorText(textTop, new Vector2(boxX, cy), Color.Black); cy += maxTextH + 2;
                    DrawEditorText(textRight, new Vector2(boxX, cy), Color.Black); cy += maxTextH + 2;
                    DrawEditorText(textBottom, new Vector2(boxX, cy), Color.Black);
                }
            }

            // Multi-selected items from other rooms are skipped. An item's outline is its
            // room-local position shifted into world space, sized to its source rectangle.
            foreach (var item in _selectedItems)
            {
                if (item.RoomId != room.Id) continue;
                var worldRect = new Rectangle(
                    (int)(item.Position.X + roomOffset.X),
                    (int)(item.Position.Y + roomOffset.Y),
                    item.SourceRect.Width,
                    item.SourceRect.Height);
                DrawRectOutline(ToScreenRect(worldRect, origin), Color.Orange * 0.7f);
            }
            foreach (var animatedEntity in _selectedAnimatedEntities)
            {
                if (animatedEntity.RoomId != room.Id) continue;
                // Animated entity bounds are room-local here, which is why the room offset is
                // added before converting to screen space. The offset is truncated to int
                // separately from the bounds.
                var worldRect = GetAnimatedEntityBounds(animatedEntity);
                worldRect.Offset((int)roomOffset.X, (int)roomOffset.Y);
                DrawRectOutline(ToScreenRect(worldRect, origin), Color.Cyan * 0.7f);
            }
            // The tile overlay is drawn only when a single tile is selected. The cursor position
            // is passed on for that helper's own use.
            if (_selectedTile != null)
            {
                DrawSelectedTileOverlayUi(roomOffset, origin, cursor);
            }
            // Yellow outline for last single-selected item/entity
            if (_selectedItem != null && _selectedItem.RoomId == room.Id && !_selectedItems.Contains(_selectedItem))
            {
                var r = new Rectangle((int)(_selectedItem.Position.X + roomOffset.X), (int)(_selectedItem.Position.Y + roomOffset.Y), _selectedItem.SourceRect.Width, _selectedItem.SourceRect.Height);
                DrawRectOutline(ToScreenRect(r, origin), Color.Yellow);
            }
            if (_selectedAnimatedEntity != null && _selectedAnimatedEntity.RoomId == room.Id && !_selectedAnimatedEntities.Contains(_selectedAnimatedEntity))
            {
                var r = GetAnimatedEntityBounds(_selectedAnimatedEntity);
                r.Offset((int)roomOffset.X, (int)roomOffset.Y);
                DrawRectOutline(ToScreenRect(r, origin), Color.Yellow);
            }
        }

        /// <summary>
        /// Convenience overload that draws the normal, unhighlighted style.
        /// </summary>
        private void DrawSmallButton(Rectangle rect, string label)
        {
            DrawSmallButton(rect, label, false);
        }

        /// <summary>
        /// Highlighted buttons get an opaque yellowish fill with a yellow border, and normal
        /// buttons a translucent black fill with a faint white border. The label sits 4px in from
        /// the left edge.
        /// </summary>
        private void DrawSmallButton(Rectangle rect, string label, bool highlighted)
        {
            if (_pixel == null) return;
            if (highlighted)
            {
                _spriteBatch.Draw(_pixel, rect, new Color(180, 180, 100, 220));
                DrawRectOutline(rect, Color.Yellow);
            }
            else
            {
                _spriteBatch.Draw(_pixel, rect, Color.Black * 0.6f);
                DrawRectOutline(rect, Color.White * 0.6f);
            }
            if (TryMeasureEditorText(label, out var size))
            {
                // Centers the label vertically. Example: rect height 20 and text height 12 give
                // rect.Y + 4.
                int y = rect.Y + (rect.Height - size.Y) / 2;
                DrawEditorText(label, new Vector2(rect.X + 4, y), Color.White);
            }
            else
            {
                // If measuring fails, a fixed 4px top inset is used instead of centering.
                DrawEditorText(label, new Vector2(rect.X + 4, rect.Y + 4), Color.White);
            }
        }

        /// <summary>
        /// Moves a rectangle by a float offset. Each offset component is cast to int, which drops
        /// its fraction (toward zero), and the size is left unchanged.
        /// </summary>
        private static Rectangle OffsetRect(Rectangle rect, Vector2 offset)
        {
            return new Rectangle(rect.X + (int)offset.X, rect.Y + (int)offset.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// The Special tool dropdown exists only in tile placement mode. The button is always drawn
        /// in that mode, while the item list is drawn only while `_specialDropdownOpen` is set.
        /// </summary>
        private void DrawSpecialDropdown()
        {
            if (_pixel == null || _editorMode != EditorPlacementMode.Tiles) return;
            string buttonLabel = GetSpecialDropdownButtonLabel();
            var buttonRect = GetSpecialDropdownButtonRect();
            _spriteBatch.Draw(_pixel, buttonRect, Color.Black * 0.85f);
            DrawRectOutline(buttonRect, Color.White * 0.6f);
            DrawEditorText(buttonLabel, new Vector2(buttonRect.X + 6, buttonRect.Y + 6), Color.White);
            if (!_specialDropdownOpen) return;
            var listRect = GetSpecialDropdownListRect();
            _spriteBatch.Draw(_pixel, listRect, Color.Black * 0.9f);
            DrawRectOutline(listRect, Color.White * 0.6f);
            var items = GetSpecialDropdownItemLayout(listRect);
            // The scissor rectangle is narrowed to the list's interior, 1px inside the border,
            // while rows are drawn, and the previous rectangle is put back afterwards so later
            // drawing is not clipped.
            var previousScissor = GraphicsDevice.ScissorRectangle;
            var innerScissor = new Rectangle(listRect.X + 1, listRect.Y + 1, listRect.Width - 2, listRect.Height - 2);
            GraphicsDevice.ScissorRectangle = innerScissor;
            foreach (var item in items)
            {
                var tool = item.Tool;
                string label = item.Label;
                var rect = item.Rect;
                // Rows lying entirely outside the list interior, for example when the layout has
                // scrolled them out of view, are skipped instead of drawn.
                if (rect.Bottom <= listRect.Top + 1 || rect.Top >= listRect.Bottom - 1) continue;
                bool selected = (_editorTileTool == tool);
                // Hover color takes priority over the selected-tool color. Other rows are white.
                Color color = _specialDropdownHoverTool.HasValue && _specialDropdownHoverTool.Value == tool
                    ? Color.LightBlue
                    : selected ? EditorYellowButtonText : Color.White;
                DrawEditorText(label, new Vector2(rect.X + 4, rect.Y + 1), color);
            }
            GraphicsDevice.ScissorRectangle = previousScissor;
        }

        /// <summary>
        /// Draws the "View" dropdown, which lists editor windows. The list is shown only while
        /// `_toolsDropdownOpen` is set, and uses the same scissor-and-restore pattern as the
        /// Special dropdown.
        /// </summary>
        private void DrawToolsDropdown()
        {
            if (_pixel == null) return;
            var buttonRect = GetToolsDropdownButtonRect();
            _spriteBatch.Draw(_pixel, buttonRect, Color.Black * 0.85f);
            DrawRectOutline(buttonRect, Color.White * 0.6f);
            DrawEditorText("View", new Vector2(buttonRect.X + 6, buttonRect.Y + 6), Color.White);
            if (!_toolsDropdownOpen) return;
            var listRect = GetToolsDropdownListRect();
            _spriteBatch.Draw(_pixel, listRect, Color.Black * 0.9f);
            DrawRectOutline(listRect, Color.White * 0.6f);
            var items = GetToolsDropdownItemLayout(listRect);
            var previousScissor = GraphicsDevice.ScissorRectangle;
            var innerScissor = new Rectangle(listRect.X + 1, listRect.Y + 1, listRect.Width - 2, listRect.Height - 2);
            GraphicsDevice.ScissorRectangle = innerScissor;
            foreach (var item in items)
            {
                var kind = item.Kind;
                var rect = item.Rect;
                if (rect.Bottom <= listRect.Top + 1 || rect.Top >= listRect.Bottom - 1) continue;
                // A row is highlighted yellow when its window is currently in `_visibleWindows`.
                // Hover still takes precedence.
                bool isVisible = _visibleWindows.Contains(kind);
                Color color = (_toolsDropdownHoverWindow.HasValue && _toolsDropdownHoverWindow.Value == kind)
                    ? Color.LightBlue
                    : isVisible ? EditorYellowButtonText : Color.White;
                string label = GetToolsWindowLabel(kind);
                DrawEditorText(label, new Vector2(rect.X + 4, rect.Y + 1), color);
            }
            GraphicsDevice.ScissorRectangle = previousScissor;
        }

        /// <summary>
        /// Maps each window kind to its menu text. Any kind not listed falls back to the enum
        /// member's own name.
        /// </summary>
        private string GetToolsWindowLabel(EditorWindowKind kind)
        {
            return kind switch
            {
                EditorWindowKind.AnimatedEntityEditor => "Animated entity editor",
                EditorWindowKind.TriggerEditor => "Triggers",
                EditorWindowKind.WeatherEditor => "Weather",
                EditorWindowKind.CharacterEditor => "Character",
                EditorWindowKind.DialogueEditor => "Dialogues",
                EditorWindowKind.PresenterEditor => "Presentations",
                EditorWindowKind.GeneralSettings => "General",
                EditorWindowKind.Flags => "Flags",
                _ => kind.ToString()
            };
        }

        /// <summary>
        /// Builds the Special button caption from the first entry in `ShapeToolButtons` whose tool
        /// matches the current tile tool. It shows "NONE" both for `EditorTileTool.None` and for a
        /// tool that has no entry.
        /// </summary>
        private string GetSpecialDropdownButtonLabel()
        {
            if (_editorTileTool == EditorTileTool.None) return "Special: NONE";
            foreach (var (tool, label) in ShapeToolButtons)
            {
                if (tool == _editorTileTool) return "Special: " + label;
            }
            return "Special: NONE";
        }

        /// <summary>
        /// Appends outliner rows for a group depth-first: the group's header at `indent`, then each
        /// nested group recursively at `indent + 1`, then the group's own tiles at `indent + 1`.
        /// </summary>
        private void AddGroupEntries(List<OutlinerEntry> entries, TileGroup group, int indent)
        {
            // Groups with no stored state in `_groupExpanded` count as expanded. A collapsed group
            // adds only its header row.
            bool expanded = _groupExpanded.GetValueOrDefault(group.Id, true);
            bool groupSelected = IsGroupSelected(group);
            entries.Add(new OutlinerEntry(OutlinerEntryKind.Group, OutlinerSection.None,
                BuildOutlinerHeaderLabel(group.Name, expanded), indent, Color.Purple, groupSelected, group: group));
            if (expanded)
            {
                foreach (var subGroup in group.NestedGroups)
                    AddGroupEntries(entries, subGroup, indent + 1);
                foreach (var tile in group.Tiles)
                {
                    string label = GetTileOutlinerLabel(tile);
                    // Cloud tiles are listed in white and all other tiles in lime green.
                    Color color = IsCloudTile(tile) ? Color.White : Color.LimeGreen;
                    // A tile row is marked selected if it is the single selected tile or is in the
                    // multi-selection set.
                    bool isSelected = _selectedTile == tile || _selectedTiles.Contains(tile);
                    entries.Add(new OutlinerEntry(OutlinerEntryKind.Tile, OutlinerSection.None, label, indent + 1, color, isSelected, tile: tile));
                }
            }
        }

        private bool IsGroupSelected(TileGroup group)
        {
            // A group is selected if all its tiles are in _selectedTiles
            var tiles = GetAllTilesFromGroup(group);
            // `All` returns true for an empty sequence, so the count check keeps a group with no
            // tiles from showing as selected.
            return tiles.All(t => _selectedTiles.Contains(t)) && tiles.Count > 0;
        }

        /// <summary>
        /// Draws the General Settings panel from top to bottom. Label rows advance a local `y`,
        /// while each input box and checkbox gets its rectangle from its own
        /// `GetGeneralSettings...Rect` helper. Moving a row therefore means changing both the `y`
        /// step and the matching helper.
        /// </summary>
        private void DrawGeneralSettingsPanel()
        {
            if (_pixel == null) return;
            var rect = GetGeneralSettingsPanelRect();
            var headerRect = new Rectangle(rect.X, rect.Y, rect.Width, PaletteHeaderHeight);
            _spriteBatch.Draw(_pixel, rect, Color.Black * 0.75f);
            _spriteBatch.Draw(_pixel, headerRect, Color.Black * 0.9f);
            DrawRectOutline(rect, Color.White * 0.6f);
            DrawEditorText("General Settings", new Vector2(rect.X + 6, rect.Y + 2), Color.White);
            int y = headerRect.Bottom + 10;
            string label = "Cloud tilesheet: " + GetCloudTilesheetLabel();
            DrawEditorText(label, new Vector2(rect.X + 6, y), Color.White);
            // The "<" and ">" buttons step through the available cloud tilesheets. Their
            // rectangles come from helpers keyed to the panel rectangle.
            DrawSmallButton(GetGeneralSettingsCloudPrevRect(rect), "<");
            DrawSmallButton(GetGeneralSettingsCloudNextRect(rect), ">");
            y += 20;
            DrawEditorText("Map width:", new Vector2(rect.X + 6, y), Color.White);
            var mapWidthBoxRect = GetGeneralSettingsMapWidthRect(rect);
            // Each numeric field follows the same pattern. While it is being edited, it shows a
            // dark blue box with the light blue edit buffer and a caret. Otherwise it shows a dark
            // gray box with the saved setting in white.
            _spriteBatch.Draw(_pixel, mapWidthBoxRect, _mapWidthEditing ? Color.DarkBlue : Color.DarkGray);
            DrawRectOutline(mapWidthBoxRect, Color.White * 0.6f);
            string mapWidthDisplay = _mapWidthEditing ? _mapWidthText : _data.Settings.MapWidth.ToString();
            Color mapWidthColor = _mapWidthEditing ? Color.LightBlue : Color.White;
            
            DrawEditorText(mapWidthDisplay, new Vector2(mapWidthBoxRect.X + 4, mapWidthBoxRect.Y + 2), mapWidthColor);
            if (_mapWidthEditing)
            {
                // The caret position is clamped to the buffer length so `Substring` cannot run
                // past the end. The caret's x is the measured width of the text before it.
                // Example: caret at 2 in "640" measures "64".
                string beforeCaret = mapWidthDisplay.Substring(0, Math.Min(_mapWidthCaretPosition, mapWidthDisplay.Length));
                if (TryMeasureEditorText(beforeCaret, out var size))
                {
                    int caretX = mapWidthBoxRect.X + 4 + size.X;
                    int caretY = mapWidthBoxRect.Y + 2;
                    // The caret is 1px wide and at least 12px tall, even when the box is shorter.
                    int caretH = Math.Max(12, mapWidthBoxRect.Height - 4);
                    _spriteBatch.Draw(_pixel, new Rectangle(caretX, caretY, 1, caretH), Color.White);
                }
            }
            
            y += 20;
            DrawEditorText("Map height:", new Vector2(rect.X + 6, y), Color.White);
            var mapHeightBoxRect = GetGeneralSettingsMapHeightRect(rect);
            _spriteBatch.Draw(_pixel, mapHeightBoxRect, _mapHeightEditing ? Color.DarkBlue : Color.DarkGray);
            DrawRectOutline(mapHeightBoxRect, Color.White * 0.6f);
            string mapHeightDisplay = _mapHeightEditing ? _mapHeightText : _data.Settings.MapHeight.ToString();
            Color mapHeightColor = _mapHeightEditing ? Color.LightBlue : Color.White;
            
            DrawEditorText(mapHeightDisplay, new Vector2(mapHeightBoxRect.X + 4, mapHeightBoxRect.Y + 2), mapHeightColor);
            if (_mapHeightEditing)
            {
                string beforeCaret = mapHeightDisplay.Substring(0, Math.Min(_mapHeightCaretPosition, mapHeightDisplay.Length));
                if (TryMeasureEditorText(beforeCaret, out var size))
                {
                    int caretX = mapHeightBoxRect.X + 4 + size.X;
                    int caretY = mapHeightBoxRect.Y + 2;
                    int caretH = Math.Max(12, mapHeightBoxRect.Height - 4);
                    _spriteBatch.Draw(_pixel, new Rectangle(caretX, caretY, 1, caretH), Color.White);
                }
            }

            y += 20;
            DrawEditorText("Start room ID:", new Vector2(rect.X + 6, y), Color.White);
            var startRoomIdBoxRect = GetGeneralSettingsStartRoomIdRect(rect);
            _spriteBatch.Draw(_pixel, startRoomIdBoxRect, _startRoomIdEditing ? Color.DarkBlue : Color.DarkGray);
            DrawRectOutline(startRoomIdBoxRect, Color.White * 0.6f);
            string startRoomIdDisplay = _startRoomIdEditing ? _startRoomIdText : _data.Settings.StartRoomId.ToString();
            Color startRoomIdColor = _startRoomIdEditing ? Color.LightBlue : Color.White;
            
            DrawEditorText(startRoomIdDisplay, new Vector2(startRoomIdBoxRect.X + 4, startRoomIdBoxRect.Y + 2), startRoomIdColor);
            if (_startRoomIdEditing)
            {
                string beforeCaret = startRoomIdDisplay.Substring(0, Math.Min(_startRoomIdCaretPosition, startRoomIdDisplay.Length));
                if (TryMeasureEditorText(beforeCaret, out var size))
                {
                    int caretX = startRoomIdBoxRect.X + 4 + size.X;
                    int caretY = startRoomIdBoxRect.Y + 2;
                    int caretH = Math.Max(12, startRoomIdBoxRect.Height - 4);
                    _spriteBatch.Draw(_pixel, new Rectangle(caretX, caretY, 1, caretH), Color.White);
                }
            }

            y += 20;
            DrawEditorText("Start X:", new Vector2(rect.X + 6, y), Color.White);
            var startXBoxRect = GetGeneralSettingsStartXRect(rect);
            _spriteBatch.Draw(_pixel, startXBoxRect, _startXEditing ? Color.DarkBlue : Color.DarkGray);
            DrawRectOutline(startXBoxRect, Color.White * 0.6f);
            string startXDisplay = _startXEditing ? _startXText : _data.Settings.StartX.ToString();
            Color startXColor = _startXEditing ? Color.LightBlue : Color.White;
            
            DrawEditorText(startXDisplay, new Vector2(startXBoxRect.X + 4, startXBoxRect.Y + 2), startXColor);
            if (_startXEditing)
            {
                string beforeCaret = startXDisplay.Substring(0, Math.Min(_startXCaretPosition, startXDisplay.Length));
                if (TryMeasureEditorText(beforeCaret, out var size))
                {
                    int caretX = startXBoxRect.X + 4 + size.X;
                    int caretY = startXBoxRect.Y + 2;
                    int caretH = Math.Max(12, startXBoxRect.Height - 4);
                    _spriteBatch.Draw(_pixel, new Rectangle(caretX, caretY, 1, caretH), Color.White);
                }
            }

            y += 20;
            DrawEditorText("Start Y:", new Vector2(rect.X + 6, y), Color.White);
            var startYBoxRect = GetGeneralSettingsStartYRect(rect);
            _spriteBatch.Draw(_pixel, startYBoxRect, _startYEditing ? Color.DarkBlue : Color.DarkGray);
            DrawRectOutline(startYBoxRect, Color.White * 0.6f);
            string startYDisplay = _startYEditing ? _startYText : _data.Settings.StartY.ToString();
            Color startYColor = _startYEditing ? Color.LightBlue : Color.White;

            DrawEditorText(startYDisplay, new Vector2(startYBoxRect.X + 4, startYBoxRect.Y + 2), startYColor);
            if (_startYEditing)
            {
                string beforeCaret = startYDisplay.Substring(0, Math.Min(_startYCaretPosition, startYDisplay.Length));
                if (TryMeasureEditorText(beforeCaret, out var size))
                {
                    int caretX = startYBoxRect.X + 4 + size.X;
                    int caretY = startYBoxRect.Y + 2;
                    int caretH = Math.Max(12, startYBoxRect.Height - 4);
                    _spriteBatch.Draw(_pixel, new Rectangle(caretX, caretY, 1, caretH), Color.White);
                }
            }

            y += 20;
            DrawEditorText("Screen change fade:", new Vector2(rect.X + 6, y), Color.White);
            var screenChangeFadeBoxRect = GetGeneralSettingsScreenChangeFadeRect(rect);
            _spriteBatch.Draw(_pixel, screenChangeFadeBoxRect, _screenChangeFadeEditing ? Color.DarkBlue : Color.DarkGray);
            DrawRectOutline(screenChangeFadeBoxRect, Color.White * 0.6f);
            // The stored fade time is clamped to 0–1000 ms for display only. An edit in progress
            // shows the raw buffer unclamped.
            int effectiveFadeMs = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
            string screenChangeFadeDisplay = _screenChangeFadeEditing ? _screenChangeFadeText : effectiveFadeMs.ToString();
            Color screenChangeFadeColor = _screenChangeFadeEditing ? Color.LightBlue : Color.White;
            DrawEditorText(screenChangeFadeDisplay, new Vector2(screenChangeFadeBoxRect.X + 4, screenChangeFadeBoxRect.Y + 2), screenChangeFadeColor);
            // A unit hint is drawn just to the right of the box, where 0 means the fade is turned
            // off.
            DrawEditorText("ms (0=off)", new Vector2(screenChangeFadeBoxRect.Right + 4, screenChangeFadeBoxRect.Y + 2), Color.Gray);
            if (_screenChangeFadeEditing)
            {
                string beforeCaret = screenChangeFadeDisplay.Substring(0, Math.Min(_screenChangeFadeCaretPosition, screenChangeFadeDisplay.Length));
                if (TryMeasureEditorText(beforeCaret, out var size))
                {
                    int caretX = screenChangeFadeBoxRect.X + 4 + size.X;
                    int caretY = screenChangeFadeBoxRect.Y + 2;
                    int caretH = Math.Max(12, screenChangeFadeBoxRect.Height - 4);
                    _spriteBatch.Draw(_pixel, new Rectangle(caretX, caretY, 1, caretH), Color.White);
                }
            }

            // A wider 30px step separates the post-processing section from the numeric fields
            // above.
            y += 30;
            DrawEditorText("Post-Processing:", new Vector2(rect.X + 6, y), Color.White);
            y += 18;

            // Checkbox rectangles are looked up by row index 0–5. Each label is drawn 4px above
            // the running `y`, which advances 16px per row, so indices and `y` steps have to stay
            // in step.
            var greenCheckRect = GetGeneralSettingsCheckboxRect(rect, 0);
            // The first five checkboxes reflect `PostProcessRenderer`'s static flags. The sixth
            // reflects the editor's own data.
            DrawCheckbox(greenCheckRect, PostProcessRenderer.UseGreenMonitor);
            DrawEditorText("Green Monitor", new Vector2(rect.X + 26, y - 4), Color.White);
            y += 16;

            var scaleCheckRect = GetGeneralSettingsCheckboxRect(rect, 1);
            DrawCheckbox(scaleCheckRect, PostProcessRenderer.UseScale2x);
            DrawEditorText("Scale 2x", new Vector2(rect.X + 26, y - 4), Color.White);
            y += 16;

            var crtCheckRect = GetGeneralSettingsCheckboxRect(rect, 2);
            DrawCheckbox(crtCheckRect, PostProcessRenderer.UseCrt);
            DrawEditorText("CRT", new Vector2(rect.X + 26, y - 4), Color.White);
            y += 16;

            var phosphorCheckRect = GetGeneralSettingsCheckboxRect(rect, 3);
            DrawCheckbox(phosphorCheckRect, PostProcessRenderer.UsePhosphor);
            DrawEditorText("Phosphor", new Vector2(rect.X + 26, y - 4), Color.White);
            y += 16;

            var vhsCheckRect = GetGeneralSettingsCheckboxRect(rect, 4);
            DrawCheckbox(vhsCheckRect, PostProcessRenderer.UseVhs);
            DrawEditorText("VHS", new Vector2(rect.X + 26, y - 4), Color.White);
            y += 16;

            var seymourCheckRect = GetGeneralSettingsCheckboxRect(rect, 5);
            DrawCheckbox(seymourCheckRect, _editorData.ShowSeymourLocation);
            DrawEditorText("Show Seymour location", new Vector2(rect.X + 26, y - 4), Color.White);
            y += 16;

            // The room title color swatch is filled with the current color and outlined.
            DrawEditorText("Room title color:", new Vector2(rect.X + 6, y), Color.White);
            var swatchRect = GetGeneralSettingsRoomTitleColorSwatchRect(rect);
            var roomTitleColor = GetEditorRoomTitleColor();
            _spriteBatch.Draw(_pixel, swatchRect, roomTitleColor);
            DrawRectOutline(swatchRect, Color.White * 0.6f);
            // The color picker is drawn last, so it appears above everything else in the panel.
            if (_generalSettingsRoomTitleColorPickerOpen)
            {
                DrawGeneralSettingsRoomTitleColorPicker();
            }
        }
    }
}
