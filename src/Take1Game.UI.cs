/*
 * Renders editor interface pieces into the shared _spriteBatch by stretching the one-pixel _pixel
 * texture into fills and outlines, so every drawing method returns early while _pixel is null.
 * Selection overlays shift room-local rectangles by the room's draw offset into world space, then
 * map them to screen space with the caller's origin. Both dropdowns draw a button and then, only
 * while open, a list whose rows are clipped by briefly narrowing GraphicsDevice.ScissorRectangle
 * and restoring it afterwards. AddGroupEntries builds outliner rows recursively. The general
 * settings panel shows each numeric field either from its in-progress edit text and caret or from
 * the stored setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Audio;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.World;
using Selvador.Entities;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Draws everything selection-related for one room in a fixed order: the lasso with its label
    /// box, orange outlines for multi-selected items, cyan outlines for multi-selected animated
    /// entities, and finally yellow outlines for the single selected item or entity, so the yellow
    /// ones land on top.
    /// </summary>
    private void DrawSelectionOverlaysUi(Room room, Vector2 origin)
    {
        if (_pixel == null) return;
        
        // Every rectangle below is room-local until this offset is added, and ToScreenRect and
        // ToScreenPos expect the offset-adjusted position.
        Vector2 roomOffset = GetRoomDrawOffset(room);
        var mouse = _currentCursorPosition;
        
        // The lasso and its label are drawn only while the lasso is active and both corners are
        // set; if either corner is missing the whole block is skipped.
        if (_lassoActive && _lassoStart.HasValue && _lassoEnd.HasValue)
        {
            var start = _lassoStart.Value;
            var end = _lassoEnd.Value;
            // Normalising the corners keeps width and height non-negative when dragging up or
            // left; for example, start (40,30) and end (10,50) give minX 10, minY 30, width 30 and
            // height 20.
            var minX = Math.Min(start.X, end.X);
            var minY = Math.Min(start.Y, end.Y);
            var maxX = Math.Max(start.X, end.X);
            var maxY = Math.Max(start.Y, end.Y);
            var width = maxX - minX;
            var height = maxY - minY;
            
            var lassoRect = new Rectangle(minX, minY, width, height);
            var worldLassoRect = OffsetRect(lassoRect, roomOffset);
            var screenLassoRect = ToScreenRect(worldLassoRect, origin);
            
            // Draw the lasso rectangle outline
            DrawRectOutline(screenLassoRect, Color.Cyan * 0.8f);
            
            // Show lasso dimensions as black text with white background
            var dims = new[] { $"X: {end.X}", $"Y: {end.Y}", $"W: {width}", $"H: {height}" };
            // The label is drawn only if all four lines can be measured. X and Y show the end
            // corner, where the drag currently is, not the rectangle's top-left, while W and H
            // show the normalised size.
            if (TryMeasureEditorText(dims[0], out var d0) && TryMeasureEditorText(dims[1], out var d1) &&
                TryMeasureEditorText(dims[2], out var d2) && TryMeasureEditorText(dims[3], out var d3) &&
                _pixel != null)
            {
                // Every row uses the tallest line's height. Four rows with three 2-pixel gaps give
                // lineH*4+6; with lineH 10 the block is 46 pixels high and as wide as the widest
                // line plus 4.
                var dimLineH = Math.Max(Math.Max(d0.Y, d1.Y), Math.Max(d2.Y, d3.Y));
                var dimHeight = dimLineH * 4 + 6;
                var dimWidth = Math.Max(Math.Max(d0.X, d1.X), Math.Max(d2.X, d3.X)) + 4;
                // Position text near the end point (where mouse is), offset upward
                var textWorldPos = new Vector2(end.X + roomOffset.X, end.Y + roomOffset.Y);
                var textScreenPos = ToScreenPos(textWorldPos, origin);
                var posX = (int)textScreenPos.X;
                // The label box sits above the end point, leaving an 8-pixel gap; an end point at
                // screen y 200 with a 46-pixel block puts the first line at y 146.
                var posY = (int)textScreenPos.Y - dimHeight - 8;
                // White background
                var bgRect = new Rectangle(posX - 2, posY - 1, dimWidth + 4, dimHeight + 2);
                _spriteBatch!.Draw(_pixel, bgRect, Color.White);
                // Outline for clarity
                DrawRectOutline(bgRect, Color.Gray * 0.6f);
                // Black text
                var ty = posY;
                // Each step of lineH+2 matches the gaps counted in dimHeight, so the fourth line
                // ends inside the background box.
                DrawEditorText(dims[0], new Vector2(posX, ty), Color.Black); ty += dimLineH + 2;
                DrawEditorText(dims[1], new Vector2(posX, ty), Color.Black); ty += dimLineH + 2;
                DrawEditorText(dims[2], new Vector2(posX, ty), Color.Black); ty += dimLineH + 2;
                DrawEditorText(dims[3], new Vector2(posX, ty), Color.Black);
            }
        }
        
        // Draw selection rectangles for actors only (tiles handled in DrawSelectedTileOverlayUi)
        foreach (var item in _selectedItems)
        {
            // Only selections belonging to the room being drawn are outlined; the others are drawn
            // when their own room is passed in.
            if (item.RoomId != room.Id) continue;
            // The outline takes its size from the item's SourceRect at the item's position, so it
            // frames the sprite's frame size. Fractional positions are truncated by the int casts.
            var itemRect = new Rectangle(
                (int)(item.Position.X + roomOffset.X),
                (int)(item.Position.Y + roomOffset.Y),
                item.SourceRect.Width,
                item.SourceRect.Height);
            DrawRectOutline(ToScreenRect(itemRect, origin), Color.Orange * 0.7f);
        }
        
        foreach (var animatedEntity in _selectedAnimatedEntities)
        {
            if (animatedEntity.RoomId != room.Id) continue;
            var entityBounds = GetAnimatedEntityBounds(animatedEntity);
            // Rectangle is a struct, so Offset changes only this local copy of the bounds. The
            // room offset is truncated to whole pixels first.
            entityBounds.Offset((int)roomOffset.X, (int)roomOffset.Y);
            DrawRectOutline(ToScreenRect(entityBounds, origin), Color.Cyan * 0.7f);
        }
        
        // Draw single selection overlays
        if (_selectedTile != null)
        {
            // No room check is made here for the tile; the room offset and the cursor position are
            // passed on.
            DrawSelectedTileOverlayUi(roomOffset, origin, mouse);
        }
        
        // The yellow single-selection outline is skipped when the item is already in the
        // multi-selection, so each object gets exactly one outline.
        if (_selectedItem != null && _selectedItem.RoomId == room.Id && !_selectedItems.Contains(_selectedItem))
        {
            var itemRect = new Rectangle(
                (int)(_selectedItem.Position.X + roomOffset.X),
                (int)(_selectedItem.Position.Y + roomOffset.Y),
                _selectedItem.SourceRect.Width,
                _selectedItem.SourceRect.Height);
            DrawRectOutline(ToScreenRect(itemRect, origin), Color.Yellow);
        }
        
        if (_selectedAnimatedEntity != null && _selectedAnimatedEntity.RoomId == room.Id && 
            !_selectedAnimatedEntities.Contains(_selectedAnimatedEntity))
        {
            var entityBounds = GetAnimatedEntityBounds(_selectedAnimatedEntity);
            entityBounds.Offset((int)roomOffset.X, (int)roomOffset.Y);
            DrawRectOutline(ToScreenRect(entityBounds, origin), Color.Yellow);
        }
        
    }

    /// <summary>
    /// Draws the plain, unhighlighted form of the button.
    /// </summary>
    private void DrawSmallButton(Rectangle rect, string label)
    {
        DrawSmallButton(rect, label, false);
    }

    /// <summary>
    /// A highlighted button gets a yellowish fill and a yellow outline; otherwise it gets a
    /// translucent black fill with a faint white outline. When the label can be measured it is
    /// centred vertically by integer division, so a 21-pixel-high rect with 12-pixel text puts the
    /// text 4 pixels down. Otherwise a fixed 4-pixel inset is used.
    /// </summary>
    private void DrawSmallButton(Rectangle rect, string label, bool highlighted)
    {
        if (_pixel == null)
            return;
        if (highlighted)
        {
            _spriteBatch!.Draw(_pixel, rect, new Color(180, 180, 100, 220));
            DrawRectOutline(rect, Color.Yellow);
        }
        else
        {
            _spriteBatch!.Draw(_pixel, rect, Color.Black * 0.6f);
            DrawRectOutline(rect, Color.White * 0.6f);
        }
        if (TryMeasureEditorText(label, out var size))
        {
            var textY = rect.Y + (rect.Height - size.Y) / 2;
            DrawEditorText(label, new Vector2(rect.X + 4, textY), Color.White);
        }
        else
        {
            DrawEditorText(label, new Vector2(rect.X + 4, rect.Y + 4), Color.White);
        }
    }

    /// <summary>
    /// The casts truncate toward zero, so an offset of (12.7, -3.5) moves the rectangle by (12,
    /// -3); width and height are kept.
    /// </summary>
    private static Rectangle OffsetRect(Rectangle rect, Vector2 offset)
    {
        return new Rectangle(
            rect.X + (int)offset.X,
            rect.Y + (int)offset.Y,
            rect.Width,
            rect.Height);
    }

    /// <summary>
    /// The special-shape dropdown exists only in the Tiles placement mode; in other modes neither
    /// the button nor the list is drawn.
    /// </summary>
    private void DrawSpecialDropdown()
    {
        if (_pixel == null) return;
        if (_editorMode != EditorPlacementMode.Room) return; // only in Tiles tab
        // Button
        var label = GetSpecialDropdownButtonLabel();
        var btn = GetSpecialDropdownButtonRect();
        _spriteBatch!.Draw(_pixel, btn, Color.Black * 0.85f);
        DrawRectOutline(btn, Color.White * 0.6f);
        DrawEditorText(label, new Vector2(btn.X + 6, btn.Y + 6), Color.White);

        // Only the button is drawn while the list is closed.
        if (!_specialDropdownOpen) return;
        // Dropdown list
        var listRect = GetSpecialDropdownListRect();
        _spriteBatch.Draw(_pixel, listRect, Color.Black * 0.9f);
        DrawRectOutline(listRect, Color.White * 0.6f);
        var items = GetSpecialDropdownItemLayout(listRect);
        // The current scissor is saved so it can be restored after the rows; without that,
        // everything drawn later would stay clipped to the list.
        var scissorSpecial = GraphicsDevice.ScissorRectangle;
        // The clip area is inset by 1 pixel so that row text cannot draw over the list's outline.
        var listViewportSpecial = new Rectangle(listRect.X + 1, listRect.Y + 1, listRect.Width - 2, listRect.Height - 2);
        GraphicsDevice.ScissorRectangle = listViewportSpecial;
        foreach (var (tool, text, bounds) in items)
        {
            // Rows lying wholly outside the list's inner area are skipped, while rows that are
            // partly visible are drawn and cut off by the scissor.
            if (bounds.Bottom <= listRect.Top + 1 || bounds.Top >= listRect.Bottom - 1)
                continue;
            var isActive = _editorTileTool == tool;
            Color baseColor = isActive ? EditorYellowButtonText : Color.White;
            // Hover takes precedence over the active-tool colour, so the row under the cursor is
            // light blue even when it is the current tool.
            var textColor = _specialDropdownHoverTool == tool ? Color.LightBlue : baseColor;
            DrawEditorText(text, new Vector2(bounds.X + 4, bounds.Y + 1), textColor);
        }
        GraphicsDevice.ScissorRectangle = scissorSpecial;
    }

    /// <summary>
    /// Unlike the special dropdown, the View button is drawn in every editor mode. Its list follows
    /// the same save, clip and restore pattern for the scissor.
    /// </summary>
    private void DrawToolsDropdown()
    {
        if (_pixel == null)
            return;
        
        // Draw button
        var buttonRect = GetToolsDropdownButtonRect();
        _spriteBatch!.Draw(_pixel, buttonRect, Color.Black * 0.85f);
        DrawRectOutline(buttonRect, Color.White * 0.6f);
        DrawEditorText("View", new Vector2(buttonRect.X + 6, buttonRect.Y + 6), Color.White);
        
        // Draw dropdown list if open
        if (!_toolsDropdownOpen)
            return;
        
        var listRect = GetToolsDropdownListRect();
        _spriteBatch.Draw(_pixel, listRect, Color.Black * 0.9f);
        DrawRectOutline(listRect, Color.White * 0.6f);
        
        var items = GetToolsDropdownItemLayout(listRect);
        var scissorTools = GraphicsDevice.ScissorRectangle;
        var listViewportTools = new Rectangle(listRect.X + 1, listRect.Y + 1, listRect.Width - 2, listRect.Height - 2);
        GraphicsDevice.ScissorRectangle = listViewportTools;
        foreach (var (kind, bounds) in items)
        {
            if (bounds.Bottom <= listRect.Top + 1 || bounds.Top >= listRect.Bottom - 1)
                continue;
            
            // The colour priority is hover, then open window (yellow), then white. A hovered entry
            // therefore hides whether its window is already visible.
            var isVisible = _visibleWindows.Contains(kind);
            var isHovered = _toolsDropdownHoverWindow.HasValue && _toolsDropdownHoverWindow.Value == kind;
            
            // Use highlighted color (like toolbar buttons) when window is visible, unless hovered
            Color itemColor;
            if (isHovered)
            {
                itemColor = Color.LightBlue;
            }
            else if (isVisible)
            {
                itemColor = EditorYellowButtonText; // Highlighted when visible
            }
            else
            {
                itemColor = Color.White;
            }
            
            var label = GetToolsWindowLabel(kind);
            DrawEditorText(label, new Vector2(bounds.X + 4, bounds.Y + 1), itemColor);
        }
        GraphicsDevice.ScissorRectangle = scissorTools;
    }
    
    /// <summary>
    /// Window kinds without an explicit label fall back to their enum name.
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
    /// The button text comes from the ShapeToolButtons table. A tool that is not found there falls
    /// back to "Special: NONE", just like EditorTileTool.None.
    /// </summary>
    private string GetSpecialDropdownButtonLabel()
    {
        if (_editorTileTool == EditorTileTool.Sprite)
            return "Special: NONE";
        foreach (var (tool, name) in ShapeToolButtons)
        {
            if (tool == _editorTileTool)
                return "Special: " + name;
        }
        return "Special: NONE";
    }

    /// <summary>
    /// A group with no entry in _groupExpanded counts as expanded. The header row goes first, then
    /// each nested group recursively, then the group's own tiles at one deeper indent, so subgroups
    /// always list above a group's direct tiles. Collapsed groups add only their header row.
    /// </summary>
    private void AddGroupEntries(List<OutlinerEntry> entries, TileGroup group, int indent)
    {
        var expanded = _groupExpanded.GetValueOrDefault(group.Id, true);
        var isSelected = IsGroupSelected(group);
        
        entries.Add(new OutlinerEntry(
            OutlinerEntryKind.Group,
            OutlinerSection.None,
            BuildOutlinerHeaderLabel(group.Name, expanded),
            indent,
            Color.Purple,
            isSelected,
            null,
            null,
            null,
            group));

        if (expanded)
        {
            // Add nested groups
            foreach (var nestedGroup in group.NestedGroups)
            {
                AddGroupEntries(entries, nestedGroup, indent + 1);
            }
            
            // Add tiles in this group (matching tiles tab style)
            foreach (var tile in group.Tiles)
            {
                var tileLabel = GetTileOutlinerLabel(tile);
                var tileColor = IsCloudTile(tile) ? Color.White : Color.LimeGreen; // Match tiles tab colors
                // A tile is marked selected when it is either the single selected tile or part of
                // the multi-selection.
                var isTileSelected = _selectedTile == tile || _selectedTiles.Contains(tile);
                entries.Add(new OutlinerEntry(
                    OutlinerEntryKind.Tile,
                    OutlinerSection.None,
                    tileLabel,
                    indent + 1,
                    tileColor,
                    isTileSelected,
                    tile,
                    null,
                    null,
                    null));
            }
        }
    }
    
    /// <summary>
    /// All() returns true for an empty collection, so the Count check keeps a group with no tiles
    /// from reading as selected. Otherwise every tile that GetAllTilesFromGroup returns, nested
    /// ones included, must be in _selectedTiles.
    /// </summary>
    private bool IsGroupSelected(TileGroup group)
    {
        var allTiles = GetAllTilesFromGroup(group);
        return allTiles.All(t => _selectedTiles.Contains(t)) && allTiles.Count > 0;
    }


    /// <summary>
    /// Labels follow the running y, which starts 10 pixels below the 20-pixel header and mostly
    /// steps by 20. The input boxes and checkboxes take their positions from the
    /// GetGeneralSettings*Rect helpers instead, so changing a y step moves a label but not its box.
    /// </summary>
    private void DrawGeneralSettingsPanel()
    {
        if (_pixel == null) return;
        var panelRect = GetGeneralSettingsPanelRect();
        var headerRect = new Rectangle(panelRect.X, panelRect.Y, panelRect.Width, 20);

        // Panel
        _spriteBatch!.Draw(_pixel, panelRect, Color.Black * 0.75f);
        _spriteBatch.Draw(_pixel, headerRect, Color.Black * 0.9f);
        DrawRectOutline(panelRect, Color.White * 0.6f);

        DrawEditorText("General Settings", new Vector2(panelRect.X + 6, panelRect.Y + 2), Color.White);

        int y = headerRect.Bottom + 10;
        var cloudLabel = $"Cloud tilesheet: {GetCloudTilesheetLabel()}";
        DrawEditorText(cloudLabel, new Vector2(panelRect.X + 6, y), Color.White);
        DrawSmallButton(GetGeneralSettingsCloudPrevRect(panelRect), "<");
        DrawSmallButton(GetGeneralSettingsCloudNextRect(panelRect), ">");
        y += 20;

        DrawEditorText("Map width:", new Vector2(panelRect.X + 6, y), Color.White);
        var mapWidthRect = GetGeneralSettingsMapWidthRect(panelRect);
        _spriteBatch.Draw(_pixel, mapWidthRect, _mapWidthEditing ? Color.DarkBlue : Color.DarkGray);
        DrawRectOutline(mapWidthRect, Color.White * 0.6f);
        // While editing, the raw text being typed is shown in light blue on a dark blue box;
        // otherwise the stored setting is formatted fresh every frame.
        var mapWidthDraw = _mapWidthEditing ? _mapWidthText : _data.Settings.MapWidth.ToString();
        var widthColor = _mapWidthEditing ? Color.LightBlue : Color.White;
        DrawEditorText(mapWidthDraw, new Vector2(mapWidthRect.X + 4, mapWidthRect.Y + 2), widthColor);
        // The caret is placed after the measured width of the text before it; with "320" and caret
        // 2, "32" is measured. Clamping to the text length keeps Substring from throwing when the
        // caret lies past the end. The caret is at least 12 pixels high.
        if (_mapWidthEditing && TryMeasureEditorText(mapWidthDraw.Substring(0, Math.Min(_mapWidthCaretPosition, mapWidthDraw.Length)), out var cw))
        {
            var cx = mapWidthRect.X + 4 + cw.X;
            var cy = mapWidthRect.Y + 2;
            var cellHeight = Math.Max(12, mapWidthRect.Height - 4);
            _spriteBatch.Draw(_pixel, new Rectangle(cx, cy, 1, cellHeight), Color.White);
        }
        y += 20;

        DrawEditorText("Map height:", new Vector2(panelRect.X + 6, y), Color.White);
        var mapHeightRect = GetGeneralSettingsMapHeightRect(panelRect);
        _spriteBatch.Draw(_pixel, mapHeightRect, _mapHeightEditing ? Color.DarkBlue : Color.DarkGray);
        DrawRectOutline(mapHeightRect, Color.White * 0.6f);
        // Same field pattern as map width: edit text or stored value, then a caret measured from
        // the prefix before the caret position.
        var mapHeightDraw = _mapHeightEditing ? _mapHeightText : _data.Settings.MapHeight.ToString();
        var heightColor = _mapHeightEditing ? Color.LightBlue : Color.White;
        DrawEditorText(mapHeightDraw, new Vector2(mapHeightRect.X + 4, mapHeightRect.Y + 2), heightColor);
        if (_mapHeightEditing && TryMeasureEditorText(mapHeightDraw.Substring(0, Math.Min(_mapHeightCaretPosition, mapHeightDraw.Length)), out var ch))
        {
            var cx = mapHeightRect.X + 4 + ch.X;
            var cy = mapHeightRect.Y + 2;
            var cellHeight = Math.Max(12, mapHeightRect.Height - 4);
            _spriteBatch.Draw(_pixel, new Rectangle(cx, cy, 1, cellHeight), Color.White);
        }
        y += 20;

        DrawEditorText("Start room ID:", new Vector2(panelRect.X + 6, y), Color.White);
        var startRoomRect = GetGeneralSettingsStartRoomIdRect(panelRect);
        _spriteBatch.Draw(_pixel, startRoomRect, _startRoomIdEditing ? Color.DarkBlue : Color.DarkGray);
        DrawRectOutline(startRoomRect, Color.White * 0.6f);
        // Start room ID is shown from _data.Settings.StartRoomId unless it is being edited.
        var startRoomDraw = _startRoomIdEditing ? _startRoomIdText : _data.Settings.StartRoomId.ToString();
        var startRoomColor = _startRoomIdEditing ? Color.LightBlue : Color.White;
        DrawEditorText(startRoomDraw, new Vector2(startRoomRect.X + 4, startRoomRect.Y + 2), startRoomColor);
        if (_startRoomIdEditing && TryMeasureEditorText(startRoomDraw.Substring(0, Math.Min(_startRoomIdCaretPosition, startRoomDraw.Length)), out var cr))
        {
            var cx = startRoomRect.X + 4 + cr.X;
            var cy = startRoomRect.Y + 2;
            var cellHeight = Math.Max(12, startRoomRect.Height - 4);
            _spriteBatch.Draw(_pixel, new Rectangle(cx, cy, 1, cellHeight), Color.White);
        }
        y += 20;

        DrawEditorText("Start X:", new Vector2(panelRect.X + 6, y), Color.White);
        var startXRect = GetGeneralSettingsStartXRect(panelRect);
        _spriteBatch.Draw(_pixel, startXRect, _startXEditing ? Color.DarkBlue : Color.DarkGray);
        DrawRectOutline(startXRect, Color.White * 0.6f);
        // Start X and Start Y below repeat the same editable-field pattern, reading StartX and
        // StartY from _data.Settings.
        var startXDraw = _startXEditing ? _startXText : _data.Settings.StartX.ToString();
        var startXColor = _startXEditing ? Color.LightBlue : Color.White;
        DrawEditorText(startXDraw, new Vector2(startXRect.X + 4, startXRect.Y + 2), startXColor);
        if (_startXEditing && TryMeasureEditorText(startXDraw.Substring(0, Math.Min(_startXCaretPosition, startXDraw.Length)), out var startXCaretSize))
        {
            var cx = startXRect.X + 4 + startXCaretSize.X;
            var cy = startXRect.Y + 2;
            var cellHeight = Math.Max(12, startXRect.Height - 4);
            _spriteBatch.Draw(_pixel, new Rectangle(cx, cy, 1, cellHeight), Color.White);
        }
        y += 20;

        DrawEditorText("Start Y:", new Vector2(panelRect.X + 6, y), Color.White);
        var startYRect = GetGeneralSettingsStartYRect(panelRect);
        _spriteBatch.Draw(_pixel, startYRect, _startYEditing ? Color.DarkBlue : Color.DarkGray);
        DrawRectOutline(startYRect, Color.White * 0.6f);
        var startYDraw = _startYEditing ? _startYText : _data.Settings.StartY.ToString();
        var startYColor = _startYEditing ? Color.LightBlue : Color.White;
        DrawEditorText(startYDraw, new Vector2(startYRect.X + 4, startYRect.Y + 2), startYColor);
        if (_startYEditing && TryMeasureEditorText(startYDraw.Substring(0, Math.Min(_startYCaretPosition, startYDraw.Length)), out var startYCaretSize))
        {
            var cx = startYRect.X + 4 + startYCaretSize.X;
            var cy = startYRect.Y + 2;
            var cellHeight = Math.Max(12, startYRect.Height - 4);
            _spriteBatch.Draw(_pixel, new Rectangle(cx, cy, 1, cellHeight), Color.White);
        }
        y += 20;

        DrawEditorText("Screen change fade:", new Vector2(panelRect.X + 6, y), Color.White);
        var screenChangeFadeRect = GetGeneralSettingsScreenChangeFadeRect(panelRect);
        _spriteBatch.Draw(_pixel, screenChangeFadeRect, _screenChangeFadeEditing ? Color.DarkBlue : Color.DarkGray);
        DrawRectOutline(screenChangeFadeRect, Color.White * 0.6f);
        // The clamp changes only what is shown: a stored 1500 shows as 1000 and a negative value
        // shows as 0. While editing, the unclamped text is shown instead.
        var fadeValue = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
        var screenChangeFadeDraw = _screenChangeFadeEditing ? _screenChangeFadeText : fadeValue.ToString();
        var screenChangeFadeColor = _screenChangeFadeEditing ? Color.LightBlue : Color.White;
        DrawEditorText(screenChangeFadeDraw, new Vector2(screenChangeFadeRect.X + 4, screenChangeFadeRect.Y + 2), screenChangeFadeColor);
        // The unit hint sits just right of the input box, so its position follows the box and not
        // the running y.
        DrawEditorText("ms (0=off)", new Vector2(screenChangeFadeRect.Right + 4, screenChangeFadeRect.Y + 2), Color.Gray);
        if (_screenChangeFadeEditing && TryMeasureEditorText(screenChangeFadeDraw.Substring(0, Math.Min(_screenChangeFadeCaretPosition, screenChangeFadeDraw.Length)), out var cfade))
        {
            var cx = screenChangeFadeRect.X + 4 + cfade.X;
            var cy = screenChangeFadeRect.Y + 2;
            var cellHeight = Math.Max(12, screenChangeFadeRect.Height - 4);
            _spriteBatch.Draw(_pixel, new Rectangle(cx, cy, 1, cellHeight), Color.White);
        }
        // A larger 30-pixel step separates the numeric fields from the post-processing section.
        y += 30;

        // Post-Processing section
        DrawEditorText("Post-Processing:", new Vector2(panelRect.X + 6, y), Color.White);
        y += 18;

        // Checkbox for Green Monitor effect
        var greenRect = GetGeneralSettingsCheckboxRect(panelRect, 0);
        // The effect checkboxes read the static flags on PostProcessRenderer directly, so they
        // show the renderer's current state each frame.
        DrawCheckbox(greenRect, Selvador.Graphics.PostProcessRenderer.UseGreenMonitor);
        DrawEditorText("Green Monitor", new Vector2(panelRect.X + 26, y - 4), Color.White);
        y += OutlinerScrollThumbMinHeight;

        // Checkbox for Scale2x effect
        var scale2xRect = GetGeneralSettingsCheckboxRect(panelRect, 1);
        DrawCheckbox(scale2xRect, Selvador.Graphics.PostProcessRenderer.UseScale2x);
        DrawEditorText("Scale 2x", new Vector2(panelRect.X + 26, y - 4), Color.White);
        y += OutlinerScrollThumbMinHeight;

        // Checkbox for CRT effect
        var crtRect = GetGeneralSettingsCheckboxRect(panelRect, 2);
        DrawCheckbox(crtRect, Selvador.Graphics.PostProcessRenderer.UseCrt);
        DrawEditorText("CRT", new Vector2(panelRect.X + 26, y - 4), Color.White);
        y += OutlinerScrollThumbMinHeight;

        // Checkbox for Phosphor effect
        var phosphorRect = GetGeneralSettingsCheckboxRect(panelRect, 3);
        DrawCheckbox(phosphorRect, Selvador.Graphics.PostProcessRenderer.UsePhosphor);
        DrawEditorText("Phosphor", new Vector2(panelRect.X + 26, y - 4), Color.White);
        y += OutlinerScrollThumbMinHeight;

        // Checkbox for VHS effect
        var vhsRect = GetGeneralSettingsCheckboxRect(panelRect, 4);
        DrawCheckbox(vhsRect, Selvador.Graphics.PostProcessRenderer.UseVhs);
        DrawEditorText("VHS", new Vector2(panelRect.X + 26, y - 4), Color.White);
        y += OutlinerScrollThumbMinHeight;

        // Checkbox for Show Seymour
        var showSeymourRect = GetGeneralSettingsCheckboxRect(panelRect, 5);
        // This option is read from _editorData, not from _data.Settings as the other values are.
        DrawCheckbox(showSeymourRect, _editorData.ShowSeymourLocation);
        DrawEditorText("Show Seymour location", new Vector2(panelRect.X + 26, y - 4), Color.White);
        y += OutlinerScrollThumbMinHeight;

        DrawEditorText("Room title color:", new Vector2(panelRect.X + 6, y), Color.White);
        var colorSwatchRect = GetGeneralSettingsRoomTitleColorSwatchRect(panelRect);
        // The swatch is filled with the colour returned by GetEditorRoomTitleColor and outlined
        // like the other boxes.
        var swatchColor = GetEditorRoomTitleColor();
        _spriteBatch.Draw(_pixel, colorSwatchRect, swatchColor);
        DrawRectOutline(colorSwatchRect, Color.White * 0.6f);
        // The colour picker is drawn last, so it appears above the rest of the panel whenever it
        // is open.
        if (_generalSettingsRoomTitleColorPickerOpen)
            DrawGeneralSettingsRoomTitleColorPicker();
    }
}
