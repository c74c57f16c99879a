/*
 * Builds the outliner's rows for a room and turns mouse input over the outliner window into
 * selection, renaming, context-menu, scroll, drag and resize actions. Rows are OutlinerEntry
 * values rebuilt from the room whenever a handler needs them. Hit tests map a pixel Y to a row by
 * adding the window's Scroll and dividing by the fixed 18-pixel row height, and content height is
 * the row count times 18. The window is read into a local, changed, and written back to
 * _outlinerWindow after every change. The primary selection fields and the multi-selection sets
 * decide each row's IsSelected flag, and SyncOutlinerSelection expands sections and scrolls when
 * the primary selection changes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Entities;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Appends the rows for one layer group. Each tile group recorded for this room and layer
    /// becomes a collapsible row, followed by its nested groups and tiles when it is expanded.
    /// Every remaining tile of the layer that belongs to no group comes after that. If _tileGroups
    /// has no entry for the room or the layer, the group list stays empty and all of the layer's
    /// tiles are listed ungrouped at the given indent.
    /// </summary>
    private void AddOutlinerTiles(List<OutlinerEntry> entries, Room room, int layerGroup, int indent)
    {
        var groups = new List<TileGroup>();
        if (_tileGroups.TryGetValue(room.Id, out var byRoom) && byRoom.TryGetValue(layerGroup, out var groupList))
        {
            groups = groupList;
        }

        var ungrouped = new List<TileInstance>();
        // Every tile that GetAllTilesFromGroup returns for any group is kept out of the top-level
        // list, so no tile appears twice. The HashSet makes each membership test cheap while the
        // room's tiles are scanned.
        var groupedTiles = new HashSet<TileInstance>();
        foreach (var group in groups)
        {
            var tiles = GetAllTilesFromGroup(group);
            groupedTiles.UnionWith(tiles);
        }

        // Ungrouped tiles keep the order of room.Map.Tiles, filtered to this layer group.
        foreach (var tile in room.Map.Tiles)
        {
            if (GetTileLayerGroup(tile) != layerGroup)
            {
                continue;
            }

            if (groupedTiles.Contains(tile))
            {
                continue;
            }

            ungrouped.Add(tile);
        }

        foreach (var group in groups)
        {
            // A group with no entry in _groupExpanded counts as expanded, so a new group shows its
            // contents until it is collapsed.
            var expanded = _groupExpanded.GetValueOrDefault(group.Id, true);
            var isGroupSelected = IsGroupSelected(group);
            var groupName = group.Name != group.Id ? group.Name : group.Name;
            // A group row carries only the group reference. Its tile, item and animated slots are
            // null, and the click handlers check those slots before acting.
            entries.Add(new OutlinerEntry(
                OutlinerEntryKind.Group,
                OutlinerSection.None,
                BuildOutlinerHeaderLabel(groupName, expanded),
                indent,
                Color.Purple,
                isGroupSelected,
                null,
                null,
                null,
                group));
            if (expanded)
            {
                // Nested groups first
                foreach (var nested in group.NestedGroups)
                {
                    // Nested groups sit one indent level deeper than their parent group's row.
                    AddGroupEntries(entries, nested, indent + 1);
                }

                // Then tiles in this group
                foreach (var tile in group.Tiles)
                {
                    var label = GetTileOutlinerLabel(tile);
                    var tileColor = GetOutlinerTileColor(tile);
                    // A tile counts as selected when it is either the primary selection or a
                    // member of the multi-selection set.
                    var isSelected = ReferenceEquals(_selectedTile, tile) || _selectedTiles.Contains(tile);
                    entries.Add(new OutlinerEntry(OutlinerEntryKind.Tile, OutlinerSection.None, label, indent + 1, tileColor, isSelected, tile, null, null, null));
                }
            }
        }

        // Ungrouped tiles follow all the groups, at the same indent as the group rows.
        foreach (var tile in ungrouped)
        {
            var label = GetTileOutlinerLabel(tile);
            var tileColor = GetOutlinerTileColor(tile);
            var isSelected = ReferenceEquals(_selectedTile, tile) || _selectedTiles.Contains(tile);
            entries.Add(new OutlinerEntry(OutlinerEntryKind.Tile, OutlinerSection.None, label, indent, tileColor, isSelected, tile, null, null, null));
        }
    }

    /// <summary>
    /// Lists every ItemEntity in room.Entities whose RoomId matches the room, in collection order,
    /// as orange rows. Entities of other types, or tagged with another room's id, are skipped.
    /// </summary>
    private void AddOutlinerItems(List<OutlinerEntry> entries, Room room, int indent)
    {
        foreach (var entity in room.Entities)
        {
            if (entity.RoomId != room.Id) continue;
            if (entity is not ItemEntity item) continue;
            {
                var label = GetItemOutlinerLabel(item);
                var isSelected = ReferenceEquals(_selectedItem, item) || _selectedItems.Contains(item);
                entries.Add(new OutlinerEntry(OutlinerEntryKind.Item, OutlinerSection.None, label, indent, Color.Orange, isSelected, null, item, null, null));
            }
        }
    }

    /// <summary>
    /// Lists every AnimatedEntity in room.Entities whose RoomId matches the room, as cyan rows, in
    /// the same way as the items.
    /// </summary>
    private void AddOutlinerAnimatedEntities(List<OutlinerEntry> entries, Room room, int indent)
    {
        foreach (var entity in room.Entities)
        {
            if (entity.RoomId != room.Id) continue;
            if (entity is not AnimatedEntity animated) continue;
            {
                var label = GetAnimatedEntityOutlinerLabel(animated);
                var isSelected = ReferenceEquals(_selectedAnimatedEntity, animated) || _selectedAnimatedEntities.Contains(animated);
                entries.Add(new OutlinerEntry(OutlinerEntryKind.AnimatedEntity, OutlinerSection.None, label, indent, Color.Cyan, isSelected, null, null, animated, null));
            }
        }
    }

    /// <summary>
    /// Picks the tile's name. Dynamic lights are always "Light", sprite tiles use their sprite
    /// name, and other kinds prefer a sprite name and fall back to GetTileKindLabel. A blank result
    /// becomes "Tile". Coordinates are truncated toward zero, so sprite "rock" at (12.7, -3.2)
    /// gives "rock (12, -3)".
    /// </summary>
    private string GetTileOutlinerLabel(TileInstance tile)
    {
        string label;
        if (tile.IsDynamicLight)
        {
            label = "Light";
        }
        else if (tile.Kind == TileKind.Sprite)
        {
            label = tile.SpriteName;
        }
        else
        {
            label = string.IsNullOrWhiteSpace(tile.SpriteName) ? GetTileKindLabel(tile) : tile.SpriteName;
        }

        if (string.IsNullOrWhiteSpace(label))
        {
            label = "Tile";
        }

        var coords = $"({(int)tile.X}, {(int)tile.Y})";
        // Only layer group 5 shows a lighting suffix, and only for a non-Normal mode. Any mode
        // other than Darken is shown as "Lighten".
        if (GetTileLayerGroup(tile) == 5 && tile.LightingMode != LightingMode.None)
        {
            var modeLabel = tile.LightingMode == LightingMode.Darken ? "Darken" : "Lighten";
            return $"{label} {coords} [{modeLabel}]";
        }

        return $"{label} {coords}";
    }

    /// <summary>
    /// Cloud tiles are drawn white. Otherwise modifiable tiles get dark green (20, 100, 20) and all
    /// other tiles get lime green.
    /// </summary>
    private Color GetOutlinerTileColor(TileInstance tile)
    {
        if (IsCloudTile(tile))
        {
            return Color.White;
        }

        return tile.Modifiable ? new Color(20, 100, 20) : Color.LimeGreen;
    }

    private static string GetItemOutlinerLabel(ItemEntity item)
    {
        // An item with a blank name is shown by its Id, followed by its truncated position.
        var label = string.IsNullOrWhiteSpace(item.Name) ? item.Id : item.Name;
        return $"{label} ({(int)item.Position.X}, {(int)item.Position.Y})";
    }

    private static string GetAnimatedEntityOutlinerLabel(AnimatedEntity animated)
    {
        // An animated entity with no active animation id is shown by its own Id.
        var label = string.IsNullOrWhiteSpace(animated.Data.ActiveAnimationId) ? animated.Id : animated.Data.ActiveAnimationId;
        return $"{label} ({(int)animated.Position.X}, {(int)animated.Position.Y})";
    }

    /// <summary>
    /// Returns false only when the point lies outside the window. Every click inside is consumed,
    /// even one that hits nothing, so it never reaches the world behind the panel. Hit tests run in
    /// priority order: resize handle, 20-pixel title bar, scrollbar, footer, then list rows.
    /// </summary>
    private bool TryHandleOutlinerClick(Point pos, Room room, KeyboardState keyboard, MouseState mouse)
    {
        var window = _outlinerWindow;
        if (!window.Bounds.Contains(pos)) return false;

        BringWindowToFront(EditorWindowKind.Outliner);
        var titleRect = new Rectangle(window.Bounds.X, window.Bounds.Y, window.Bounds.Width, 20);
        var resizeHandle = GetOutlinerResizeHandleRect(window);
        var contentRect = GetOutlinerContentRect(window);
        var listRect = GetOutlinerListRect(contentRect);
        var scrollbarRect = GetOutlinerScrollbarRect(contentRect);
        // The resize handle is tested before the title bar. The starting mouse point and size are
        // recorded, and UpdateOutlinerDragOrResize works out the new size from them.
        if (resizeHandle.Contains(pos))
        {
            window.Resizing = true;
            window.ResizeStartMouse = pos;
            window.ResizeStartSize = new Point(window.Bounds.Width, window.Bounds.Height);
            _outlinerWindow = window;
            return true;
        }

        // Dragging records the screen mouse position and the starting bounds.
        // UpdateOutlinerDragOrResize moves the window by the total mouse travel from that start.
        if (titleRect.Contains(pos))
        {
            window.Dragging = true;
            window.DragOffset = new Point(pos.X - window.Bounds.X, pos.Y - window.Bounds.Y);
            window.DragStartScreenPos = new Point(mouse.X, mouse.Y);
            window.DragStartBounds = window.Bounds;
            _outlinerWindow = window;
            return true;
        }

        if (scrollbarRect.Contains(pos))
        {
            var contentHeight = BuildOutlinerEntries(room).Count * 18;
            var thumbRect = GetOutlinerScrollThumbRect(window, contentHeight, scrollbarRect);
            // Grabbing the thumb starts a thumb drag. The saved gap between the pointer and the
            // thumb's top keeps the thumb from jumping under the cursor. An Empty thumb rectangle
            // can never be grabbed.
            if (thumbRect != Rectangle.Empty && thumbRect.Contains(pos))
            {
                _outlinerScrollDragging = true;
                _outlinerScrollDragOffset = pos.Y - thumbRect.Y;
                _outlinerWindow = window;
                return true;
            }

            // Clicking the track jumps the view. The thumb is centred on the pointer, clamped to
            // its travel, and mapped linearly to Scroll. For example, with a 200-pixel track and
            // 800 pixels of content, the thumb is 50 tall (unless the minimum is larger),
            // maxScroll is 600 and travel is 150. A click 100 pixels down the track gives thumbY
            // 75, ratio 0.5, and Scroll 300.
            if (contentHeight > scrollbarRect.Height)
            {
                var thumbHeight = Math.Max(OutlinerScrollThumbMinHeight, (int)(scrollbarRect.Height * ((float)scrollbarRect.Height / contentHeight)));
                var maxScroll = Math.Max(0, contentHeight - scrollbarRect.Height);
                var maxThumbTravel = Math.Max(1, scrollbarRect.Height - thumbHeight);
                var thumbY = Math.Clamp(pos.Y - (thumbHeight / 2), scrollbarRect.Y, scrollbarRect.Y + maxThumbTravel);
                var scrollRatio = maxThumbTravel <= 0 ? 0f : (thumbY - scrollbarRect.Y) / (float)maxThumbTravel;
                window.Scroll = (int)MathF.Round(scrollRatio * maxScroll);
                _outlinerWindow = window;
            }

            return true;
        }

        var footerRect = GetOutlinerFooterRect(window);
        if (footerRect.Contains(pos))
        {
            var exportRect = GetOutlinerExportButtonRect(footerRect);
            var importRect = GetOutlinerImportButtonRect(footerRect);
            var clearRect = GetOutlinerClearButtonRect(footerRect);
            // Footer buttons act only on the press edge (pressed now, released last frame), so
            // holding the button does not repeat an export or import.
            if (mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released)
            {
                if (exportRect.Contains(pos))
                {
                    StartRoomExport(room);
                    return true;
                }
                if (importRect.Contains(pos))
                {
                    StartRoomImport(room);
                    return true;
                }
                // Clear opens a confirmation instead of clearing at once. It records the target
                // room id and whether the room is already empty, so the dialog can say so.
                if (clearRect.Contains(pos))
                {
                    _outlinerClearRoomEmptyMessage = IsRoomEmpty(room);
                    _outlinerClearRoomConfirmOpen = true;
                    _outlinerClearRoomTargetId = room.Id;
                    return true;
                }
            }

            // Footer clicks that miss a button, or that are not a fresh press, are still consumed.
            return true;
        }

        if (!listRect.Contains(pos))
        {
            return true;
        }

        var entries = BuildOutlinerEntries(room);
        // The click's offset below the list top, plus Scroll, is divided by the row height. With
        // the list at Y 60, Scroll 36 and a click at Y 100, this gives (40 + 36) / 18 = 4, the
        // fifth row.
        var rowIndex = (pos.Y - listRect.Y + window.Scroll) / 18;
        if (rowIndex < 0 || rowIndex >= entries.Count)
        {
            return true;
        }

        var entry = entries[rowIndex];
        var ctrlHeld = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl);
        var shiftHeld = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);

        // Elapsed game time is used as the clock, or 0 before any game time has been recorded.
        var currentTime = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
        var isDoubleClick = false;
        // A double click needs no modifier keys, a row that is not a header or group, the exact
        // same pixel as the previous click, and less than 0.3 seconds between the two clicks.
        if (entry.Kind != OutlinerEntryKind.Header && entry.Kind != OutlinerEntryKind.Group &&
            !ctrlHeld && !shiftHeld &&
            pos == _outlinerLastClickPos &&
            currentTime - _outlinerLastClickTime < OutlinerDoubleClickTime)
        {
            isDoubleClick = true;
        }

        if (isDoubleClick)
        {
            StartOutlinerRenaming(entry, rowIndex);
            // Resetting the stored time stops a third quick click from starting another rename.
            _outlinerLastClickTime = 0f;
        }
        else
        {
            // Only single clicks update the position and time that the next double-click test
            // compares against.
            _outlinerLastClickPos = pos;
            _outlinerLastClickTime = currentTime;
        }

        switch (entry.Kind)
        {
            case OutlinerEntryKind.Header:
                // Toggling a section changes the row count, so the scroll is re-clamped to the new
                // content height.
                ToggleOutlinerSection(entry.Section);
                ClampOutlinerScroll(room);
                break;
            case OutlinerEntryKind.Group:
                if (entry.Group != null)
                {
                    // The expand toggle is a 20-pixel-wide strip starting at the row's indent.
                    // Only X is compared, because the row is already known.
                    var toggleRect = new Rectangle(listRect.X + (entry.Indent * OutlinerIndent), 0, 20, 1);
                    var clickedToggle = pos.X >= toggleRect.X && pos.X < toggleRect.Right;
                    // With Ctrl held, the toggle strip selects instead. Shift, or a click outside
                    // the strip, selects the group alone.
                    if (clickedToggle && !ctrlHeld && !shiftHeld)
                    {
                        var expanded = _groupExpanded.GetValueOrDefault(entry.Group.Id, true);
                        _groupExpanded[entry.Group.Id] = !expanded;
                        ClampOutlinerScroll(room);
                    }
                    else if (ctrlHeld)
                    {
                        ToggleGroupSelection(room, entry.Group);
                    }
                    else
                    {
                        SelectGroup(entry.Group);
                    }
                }
                break;
            case OutlinerEntryKind.Tile:
                // A double click has already started a rename, so the selection is left as it was.
                if (entry.Tile != null && !isDoubleClick)
                {
                    if (ctrlHeld)
                    {
                        ToggleTileSelection(room, entry.Tile);
                    }
                    else if (shiftHeld)
                    {
                        SelectTileRange(room, entry.Tile);
                    }
                    else
                    {
                        SelectOutlinerTile(room, entry.Tile);
                    }
                }
                break;
            case OutlinerEntryKind.Item:
                if (entry.Item != null && !isDoubleClick)
                {
                    if (ctrlHeld)
                    {
                        ToggleItemSelection(room, entry.Item);
                    }
                    else if (shiftHeld)
                    {
                        SelectItemRange(room, entry.Item);
                    }
                    else
                    {
                        SelectOutlinerItem(room, entry.Item);
                    }
                }
                break;
            case OutlinerEntryKind.AnimatedEntity:
                if (entry.AnimatedEntity != null && !isDoubleClick)
                {
                    if (ctrlHeld)
                    {
                        ToggleAnimatedEntitySelection(room, entry.AnimatedEntity);
                    }
                    else if (shiftHeld)
                    {
                        SelectAnimatedEntityRange(room, entry.AnimatedEntity);
                    }
                    else
                    {
                        SelectOutlinerAnimatedEntity(room, entry.AnimatedEntity);
                    }
                }
                break;
        }

        return true;
    }

    /// <summary>
    /// Returns false when the point is outside the window or list, below the last row, or on a
    /// header, which leaves the click to the caller. Otherwise it opens the context menu for the
    /// row's object and makes that object the primary selection. The multi-selection sets are left
    /// untouched.
    /// </summary>
    private bool TryHandleOutlinerRightClick(Room room, Point pos, MouseState mouse)
    {
        var window = _outlinerWindow;
        if (!window.Bounds.Contains(pos)) return false;

        var contentRect = GetOutlinerContentRect(window);
        var listRect = GetOutlinerListRect(contentRect);
        if (!listRect.Contains(pos)) return false;

        var entries = BuildOutlinerEntries(room);
        var rowIndex = (pos.Y - listRect.Y + window.Scroll) / 18;
        if (rowIndex < 0 || rowIndex >= entries.Count) return false;

        var entry = entries[rowIndex];

        // All menu targets are cleared first, so exactly one of them is set when the menu opens.
        // The menu is marked as having no room position.
        _tileContextMenuTile = null;
        _tileContextMenuItem = null;
        _tileContextMenuAnimatedEntity = null;
        _tileContextMenuGroup = null;
        _tileContextMenuHasRoomPos = false;

        switch (entry.Kind)
        {
            case OutlinerEntryKind.Tile:
                if (entry.Tile != null)
                {
                    _tileContextMenuTile = entry.Tile;
                    _selectedTile = entry.Tile;
                    _selectedItem = null;
                    _selectedAnimatedEntity = null;
                }
                break;
            case OutlinerEntryKind.Item:
                if (entry.Item != null)
                {
                    _tileContextMenuItem = entry.Item;
                    _selectedItem = entry.Item;
                    _selectedTile = null;
                    _selectedAnimatedEntity = null;
                }
                break;
            case OutlinerEntryKind.AnimatedEntity:
                if (entry.AnimatedEntity != null)
                {
                    _tileContextMenuAnimatedEntity = entry.AnimatedEntity;
                    _selectedAnimatedEntity = entry.AnimatedEntity;
                    _selectedTile = null;
                    _selectedItem = null;
                }
                break;
            case OutlinerEntryKind.Group:
                if (entry.Group != null)
                {
                    _tileContextMenuGroup = entry.Group;
                    _selectedGroup = entry.Group;
                    _selectedTile = null;
                    _selectedItem = null;
                    _selectedAnimatedEntity = null;
                }
                break;
            // Header rows open no menu. The targets have already been cleared.
            default:
                return false;
        }

        _tileContextMenuPos = pos;
        _tileContextMenuOpen = true;
        return true;
    }

    /// <summary>
    /// Advances an active window drag, resize or scrollbar-thumb drag from the current mouse state.
    /// It returns true while one of these uses the input. Nothing happens while a placement mode is
    /// active. Releasing the button ends a drag or resize and returns false on that same call.
    /// </summary>
    private bool UpdateOutlinerDragOrResize(Point pos, MouseState mouse)
    {
        if (_editorMode != EditorPlacementMode.Room) return false;

        var window = _outlinerWindow;
        if ((window.Dragging) && mouse.LeftButton == ButtonState.Released)
        {
            window.Dragging = false;
            _outlinerWindow = window;
            return false;
        }

        if ((window.Resizing) && mouse.LeftButton == ButtonState.Released)
        {
            window.Resizing = false;
            _outlinerWindow = window;
            return false;
        }

        if (!window.Dragging && !window.Resizing && !_outlinerScrollDragging) return false;

        if (window.Dragging)
        {
            if (mouse.LeftButton != ButtonState.Pressed)
            {
                window.Dragging = false;
                _outlinerWindow = window;
                return false;
            }
            // The new position is the start bounds plus the total mouse travel since the drag
            // began, so no per-frame error builds up. For example, start X 100 and mouse X moving
            // from 400 to 430 gives X 130.
            var mouseDelta = new Point(mouse.X - window.DragStartScreenPos.X, mouse.Y - window.DragStartScreenPos.Y);
            var newX = window.DragStartBounds.X + mouseDelta.X;
            var newY = window.DragStartBounds.Y + mouseDelta.Y;
            window.Bounds = new Rectangle(
                newX,
                newY,
                window.Bounds.Width,
                window.Bounds.Height);
            _outlinerWindow = window;
            return true;
        }

        if (window.Resizing)
        {
            if (mouse.LeftButton != ButtonState.Pressed)
            {
                window.Resizing = false;
                _outlinerWindow = window;
                return false;
            }
            // Width never drops below 200 and height never below OutlinerMinHeight. A 300-wide
            // start with the mouse moved 150 left gives max(200, 150) = 200.
            var minWidth = OutlinerMinWidth;
            var minHeight = OutlinerMinHeight;
            var width = Math.Max(minWidth, window.ResizeStartSize.X + (pos.X - window.ResizeStartMouse.X));
            var height = Math.Max(minHeight, window.ResizeStartSize.Y + (pos.Y - window.ResizeStartMouse.Y));
            window.Bounds = new Rectangle(window.Bounds.X, window.Bounds.Y, width, height);
            _outlinerWindow = window;
            // A taller window lowers the largest valid scroll, so Scroll is re-clamped against the
            // current room.
            if (_world != null)
            {
                ClampOutlinerScroll(_world.CurrentRoom);
            }
            return true;
        }

        if (_outlinerScrollDragging)
        {
            // Releasing the thumb still returns true, so the release is consumed too.
            if (mouse.LeftButton != ButtonState.Pressed)
            {
                _outlinerScrollDragging = false;
                return true;
            }

            if (_world != null)
            {
                var contentRect = GetOutlinerContentRect(window);
                var scrollbarRect = GetOutlinerScrollbarRect(contentRect);
                var contentHeight = BuildOutlinerEntries(_world.CurrentRoom).Count * 18;
                if (contentHeight > scrollbarRect.Height)
                {
                    var thumbHeight = Math.Max(OutlinerScrollThumbMinHeight, (int)(scrollbarRect.Height * ((float)scrollbarRect.Height / contentHeight)));
                    var maxScroll = Math.Max(0, contentHeight - scrollbarRect.Height);
                    var maxThumbTravel = Math.Max(1, scrollbarRect.Height - thumbHeight);
                    // Uses the same mapping as a track click, but the thumb top follows the
                    // pointer minus the gap saved when it was grabbed.
                    var thumbY = Math.Clamp(pos.Y - _outlinerScrollDragOffset, scrollbarRect.Y, scrollbarRect.Y + maxThumbTravel);
                    var scrollRatio = maxThumbTravel <= 0 ? 0f : (thumbY - scrollbarRect.Y) / (float)maxThumbTravel;
                    _outlinerWindow.Scroll = (int)MathF.Round(scrollRatio * maxScroll);
                }
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Each wheel event moves the list by one PaletteScrollStep, whatever its magnitude. A positive
    /// delta scrolls up. The limit is the content height minus the content area's height. Nothing
    /// happens during placement modes or when the pointer is outside the content area.
    /// </summary>
    private bool TryScrollOutliner(Room room, Point pos, int wheelDelta)
    {
        if (_editorMode != EditorPlacementMode.Room) return false;

        var contentRect = GetOutlinerContentRect(_outlinerWindow);
        if (!contentRect.Contains(pos)) return false;

        var contentHeight = BuildOutlinerEntries(room).Count * 18;
        var maxScroll = Math.Max(0, contentHeight - contentRect.Height);
        _outlinerWindow.Scroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
        _outlinerWindow.Scroll = Math.Clamp(_outlinerWindow.Scroll, 0, maxScroll);
        return true;
    }

    /// <summary>
    /// Compares the last-seen primary tile, item and animated selection with the current ones by
    /// reference. It expands and scrolls only when one of them changed, so the user can scroll away
    /// from a selection without being pulled back. Group and multi-selection changes are not
    /// tracked here.
    /// </summary>
    private void SyncOutlinerSelection(Room room)
    {
        if (!ReferenceEquals(_outlinerSelectedTile, _selectedTile) ||
            !ReferenceEquals(_outlinerSelectedItem, _selectedItem) ||
            !ReferenceEquals(_outlinerSelectedAnimated, _selectedAnimatedEntity))
        {
            _outlinerSelectedTile = _selectedTile;
            _outlinerSelectedItem = _selectedItem;
            _outlinerSelectedAnimated = _selectedAnimatedEntity;
            EnsureOutlinerExpandedForSelection();
            ScrollOutlinerToSelection(room);
        }
    }

    /// <summary>
    /// Opens the sections holding the primary selection, checking tile first, then item, then
    /// animated entity, and handling only the first found. Layer 3 also opens the matching
    /// subsection. Sections are never collapsed here.
    /// </summary>
    private void EnsureOutlinerExpandedForSelection()
    {
        if (_selectedTile != null)
        {
            var group = GetTileLayerGroup(_selectedTile);
            if (group == 1) _outlinerLayer1Expanded = true;
            if (group == 2) _outlinerLayer2Expanded = true;
            if (group == 3)
            {
                _outlinerLayer3Expanded = true;
                _outlinerLayer3TilesExpanded = true;
            }
            if (group == 4) _outlinerLayer4Expanded = true;
            if (group == 5) _outlinerLayer5Expanded = true;
            return;
        }

        if (_selectedItem != null)
        {
            _outlinerLayer3Expanded = true;
            _outlinerLayer3ItemsExpanded = true;
            return;
        }

        if (_selectedAnimatedEntity != null)
        {
            _outlinerLayer3Expanded = true;
            _outlinerLayer3AnimationsExpanded = true;
        }
    }

    /// <summary>
    /// Scrolls as little as possible to bring the first selected row into view. A row above the
    /// view is aligned to the top and a row below is aligned to the bottom. For example, with a
    /// 180-pixel view at Scroll 0, row 12 spans 216 to 234, so Scroll becomes 54. With no selected
    /// row, the scroll is only clamped.
    /// </summary>
    private void ScrollOutlinerToSelection(Room room)
    {
        var entries = BuildOutlinerEntries(room);
        var selectionIndex = entries.FindIndex(entry => entry.IsSelected);
        if (selectionIndex < 0)
        {
            ClampOutlinerScroll(room);
            return;
        }

        var contentRect = GetOutlinerContentRect(_outlinerWindow);
        var rowTop = selectionIndex * 18;
        var rowBottom = rowTop + 18;
        var visibleTop = _outlinerWindow.Scroll;
        var visibleBottom = visibleTop + contentRect.Height;
        if (rowTop < visibleTop)
        {
            _outlinerWindow.Scroll = rowTop;
        }
        else if (rowBottom > visibleBottom)
        {
            _outlinerWindow.Scroll = rowBottom - contentRect.Height;
        }

        ClampOutlinerScroll(room);
    }

    /// <summary>
    /// The largest scroll is content height minus visible height, never below 0. Ten rows (180
    /// pixels) in a 200-pixel area give a maximum of 0.
    /// </summary>
    private void ClampOutlinerScroll(Room room)
    {
        var contentRect = GetOutlinerContentRect(_outlinerWindow);
        var contentHeight = BuildOutlinerEntries(room).Count * 18;
        var maxScroll = Math.Max(0, contentHeight - contentRect.Height);
        _outlinerWindow.Scroll = Math.Clamp(_outlinerWindow.Scroll, 0, maxScroll);
    }

    /// <summary>
    /// Flips the expanded flag of the given section. Any section not listed, such as None, is
    /// ignored.
    /// </summary>
    private void ToggleOutlinerSection(OutlinerSection section)
    {
        switch (section)
        {
            case OutlinerSection.Layer1:
                _outlinerLayer1Expanded = !_outlinerLayer1Expanded;
                break;
            case OutlinerSection.Layer2:
                _outlinerLayer2Expanded = !_outlinerLayer2Expanded;
                break;
            case OutlinerSection.Layer3:
                _outlinerLayer3Expanded = !_outlinerLayer3Expanded;
                break;
            case OutlinerSection.Layer3Tiles:
                _outlinerLayer3TilesExpanded = !_outlinerLayer3TilesExpanded;
                break;
            case OutlinerSection.Layer3Items:
                _outlinerLayer3ItemsExpanded = !_outlinerLayer3ItemsExpanded;
                break;
            case OutlinerSection.Layer3Animations:
                _outlinerLayer3AnimationsExpanded = !_outlinerLayer3AnimationsExpanded;
                break;
            case OutlinerSection.Layer4:
                _outlinerLayer4Expanded = !_outlinerLayer4Expanded;
                break;
            case OutlinerSection.Layer5:
                _outlinerLayer5Expanded = !_outlinerLayer5Expanded;
                break;
        }
    }

    /// <summary>
    /// Makes the tile the only selection. It resets the selection stack to just that tile, clears
    /// the drag offset and handle modes, and resets the info scroll. The tile tool is switched to
    /// match the tile's kind, and kinds not listed use the Sprite tool.
    /// </summary>
    private void SelectOutlinerTile(Room room, TileInstance tile)
    {
        ClearMultiSelection();
        _selectedGroup = null;
        _selectedTile = tile;
        _selectedItem = null;
        _selectedAnimatedEntity = null;
        _selectionStack = new List<TileInstance> { tile };
        _selectionStackIndex = 0;
        _selectedTileDragOffset = Vector2.Zero;
        _tileHandleMode = TileHandleMode.None;
        _tileOffsetPanelActive = false;
        _tileInfoScroll = 0;
        _editorTileTool = _selectedTile.Kind switch
        {
            TileKind.Rect => EditorTileTool.Rect,
            TileKind.Ellipse => EditorTileTool.Ellipse,
            TileKind.Bezier => EditorTileTool.Bezier,
            TileKind.Water => EditorTileTool.Water,
            TileKind.Climbable => EditorTileTool.Climbable,
            TileKind.Horizon => EditorTileTool.Horizon,
            _ => EditorTileTool.Sprite
        };

        // Bezier defaults are ensured before the points are read. The first point is selected if
        // there is one, otherwise -1 means no point.
        if (_selectedTile.Kind == TileKind.Bezier)
        {
            EnsureBezierDefaults(_selectedTile);
            _selectedBezierPointIndex = _selectedTile.BezierPoints.Count > 0 ? 0 : -1;
            _bezierHandleMode = BezierHandleMode.None;
            _bezierDragging = false;
        }
        else
        {
            _selectedBezierPointIndex = -1;
            _bezierHandleMode = BezierHandleMode.None;
            _bezierDragging = false;
        }
    }

    /// <summary>
    /// Makes the item the only selection. Multi-selection and tile selection state are cleared, and
    /// the item's drag offset is reset.
    /// </summary>
    private void SelectOutlinerItem(Room room, ItemEntity item)
    {
        ClearMultiSelection();
        _selectedItem = item;
        _selectedItemDragOffset = Vector2.Zero;
        ClearTileSelectionState();
        _selectedAnimatedEntity = null;
    }

    /// <summary>
    /// Makes the animated entity the only selection. When the animated entity editor exists, its
    /// own selection is reset and it is switched from placing to editing the selected entity.
    /// </summary>
    private void SelectOutlinerAnimatedEntity(Room room, AnimatedEntity animated)
    {
        ClearMultiSelection();
        _selectedAnimatedEntity = animated;
        _selectedAnimatedDragOffset = Vector2.Zero;
        ClearTileSelectionState();
        _selectedItem = null;
        if (_animatedEntityEditor != null)
        {
            _animatedEntityEditor.ResetSelection();
            _animatedEntityEditor.PlaceMode = false;
            _animatedEntityEditor.EditSelected = true;
        }
    }
}
