/*
 * Builds the rows of the editor's outliner panel and handles its mouse input. The AddOutliner*
 * methods append OutlinerEntry rows to a shared list. The input handlers rebuild that list through
 * BuildOutlinerEntries to map a pointer position to a row, using a fixed row height of 18 pixels
 * plus the window's Scroll offset. Clicks, right-clicks, wheel moves and drag updates edit
 * _outlinerWindow and the shared selection fields, and ClampOutlinerScroll keeps Scroll between
 * zero and the content height minus the visible height whenever the row count or window size can
 * change. SyncOutlinerSelection reacts to selection changes made elsewhere by expanding the needed
 * sections and scrolling the selected row into view.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Assets;
using Selvador.Engine;
using Selvador.Entities;
using Selvador.Progress;
using Selvador.State;
using Selvador.UI;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Header rows carry only a section, label and indent; they are never drawn as selected and
    /// hold no tile, item, entity or group, so click handling identifies them only by Kind and
    /// Section.
    /// </summary>
    private void AddOutlinerHeader(List<OutlinerEntry> entries, OutlinerSection section, string label, bool expanded, int indent)
        => entries.Add(new OutlinerEntry(
            OutlinerEntryKind.Header,
            section,
            BuildOutlinerHeaderLabel(label, expanded),
            indent,
            Color.White,
            false,
            null,
            null,
            null,
            null));

    /// <summary>
    /// The "[-]" or "[+]" prefix shows expanded or collapsed state, and TryHandleOutlinerClick
    /// treats the first PaletteHeaderHeight pixels of a group row as the hit area for this toggle.
    /// </summary>
    private static string BuildOutlinerHeaderLabel(string label, bool expanded)
        => expanded ? $"[-] {label}" : $"[+] {label}";

    /// <summary>
    /// Lists the groups for one layer group of a room first, each followed by its contents when
    /// expanded, and then every tile of that layer group that belongs to no group, at the given
    /// indent.
    /// </summary>
    private void AddOutlinerTiles(List<OutlinerEntry> entries, Room room, int layerGroup, int indent)
    {
        var allGroups = new List<TileGroup>();
        // A room with no group table, or no entry for this layer group, keeps the empty list, so
        // only ungrouped tiles are emitted.
        if (_tileGroups.ContainsKey(room.Id) && _tileGroups[room.Id].ContainsKey(layerGroup))
        {
            allGroups = _tileGroups[room.Id][layerGroup];
        }

        // Every tile reachable from any group is collected first so that the later scan over the
        // room's tiles can skip them and no tile is listed twice.
        var ungroupedTiles = new List<TileInstance>();
        var allGroupedTiles = new HashSet<TileInstance>();
        foreach (var group in allGroups)
        {
            var tilesInGroup = GetAllTilesFromGroup(group);
            allGroupedTiles.UnionWith(tilesInGroup);
        }

        // Only tiles whose layer group matches are taken here; tiles inside groups are shown under
        // their group without this layer check.
        foreach (var tile in room.Map.Tiles)
        {
            if (GetTileLayerGroup(tile) == layerGroup && !allGroupedTiles.Contains(tile))
            {
                ungroupedTiles.Add(tile);
            }
        }

        foreach (var group in allGroups)
        {
            // Groups that have never been toggled count as expanded, because missing ids default
            // to true.
            var expanded = _groupExpanded.GetValueOrDefault(group.Id, true);
            var isSelected = IsGroupSelected(group);
            var label = group.Name != group.Id
                ? group.Name
                : group.Name;

            entries.Add(new OutlinerEntry(
                OutlinerEntryKind.Group,
                OutlinerSection.None,
                BuildOutlinerHeaderLabel(label, expanded),
                indent,
                Color.Purple,
                isSelected,
                null,
                null,
                null,
                group));

            // A collapsed group emits only its own row, which shortens the list and can leave
            // Scroll past the end until it is clamped.
            if (expanded)
            {
                // Nested groups are emitted before the group's own tiles, one level deeper,
                // through AddGroupEntries.
                foreach (var nestedGroup in group.NestedGroups)
                {
                    AddGroupEntries(entries, nestedGroup, indent + 1);
                }

                foreach (var tile in group.Tiles)
                {
                    var displayName = GetTileOutlinerLabel(tile);
                    var color = GetOutlinerTileColor(tile);
                    // A tile counts as selected if it is the single selected tile or is in the
                    // multi-selection set, so several rows can show as selected at once.
                    var isSel = _selectedTile == tile || _selectedTiles.Contains(tile);
                    entries.Add(new OutlinerEntry(
                        OutlinerEntryKind.Tile,
                        OutlinerSection.None,
                        displayName,
                        indent + 1,
                        color,
                        isSel,
                        tile,
                        null,
                        null,
                        null));
                }
            }
        }

        // Ungrouped tiles sit at the caller's indent, one level shallower than tiles shown inside
        // a group.
        foreach (var tile in ungroupedTiles)
        {
            var displayName = GetTileOutlinerLabel(tile);
            var color = GetOutlinerTileColor(tile);
            var isSel = _selectedTile == tile || _selectedTiles.Contains(tile);
            entries.Add(new OutlinerEntry(
                OutlinerEntryKind.Tile,
                OutlinerSection.None,
                displayName,
                indent,
                color,
                isSel,
                tile,
                null,
                null,
                null));
        }
    }

    /// <summary>
    /// Emits one orange row per item entity in the room, in the order of room.Entities.
    /// </summary>
    private void AddOutlinerItems(List<OutlinerEntry> entries, Room room, int indent)
    {
        foreach (var entity in room.Entities)
        {
            // Entities whose RoomId differs from the room being listed are skipped even when
            // present in room.Entities.
            if (entity.RoomId != room.Id)
                continue;

            if (entity is ItemEntity item)
            {
                var label = GetItemOutlinerLabel(item);
                var isSelected = _selectedItem == item || _selectedItems.Contains(item);
                entries.Add(new OutlinerEntry(
                    OutlinerEntryKind.Item,
                    OutlinerSection.None,
                    label,
                    indent,
                    Color.Orange,
                    isSelected,
                    null,
                    item,
                    null,
                    null));
            }
        }
    }

    /// <summary>
    /// Same scan as AddOutlinerItems but for animated entities, drawn in cyan.
    /// </summary>
    private void AddOutlinerAnimatedEntities(List<OutlinerEntry> entries, Room room, int indent)
    {
        foreach (var entity in room.Entities)
        {
            if (entity.RoomId != room.Id)
                continue;

            if (entity is AnimatedEntity animated)
            {
                var label = GetAnimatedEntityOutlinerLabel(animated);
                var isSelected = _selectedAnimatedEntity == animated || _selectedAnimatedEntities.Contains(animated);
                entries.Add(new OutlinerEntry(
                    OutlinerEntryKind.AnimatedEntity,
                    OutlinerSection.None,
                    label,
                    indent,
                    Color.Cyan,
                    isSelected,
                    null,
                    null,
                    animated,
                    null));
            }
        }
    }

    /// <summary>
    /// Builds "name (x, y)" for a tile row. Dynamic lights are always named "Light", sprites use
    /// SpriteName, other kinds fall back to GetTileKindLabel when SpriteName is blank, and any
    /// still-blank name becomes "Tile".
    /// </summary>
    private string GetTileOutlinerLabel(TileInstance tile)
    {
        string name;
        if (tile.IsDynamicLight) name = "Light";
        else if (tile.Kind == TileKind.Sprite) name = tile.SpriteName;
        else name = string.IsNullOrWhiteSpace(tile.SpriteName) ? GetTileKindLabel(tile) : tile.SpriteName;
        if (string.IsNullOrWhiteSpace(name)) name = "Tile";
        // Coordinates are cast to int, which truncates toward zero: a tile at (12.7, -3.9) shows
        // as (12, -3).
        var coords = $"({(int)tile.X}, {(int)tile.Y})";
        var layerGroup = GetTileLayerGroup(tile);
        // Tiles in layer group 5 with a lighting mode get a suffix; any mode other than Darken is
        // shown as Lighten, giving for example "Light (12, 40) [Darken]".
        if (layerGroup == 5 && tile.LightingMode != LightingMode.None)
        {
            var mode = tile.LightingMode == LightingMode.Darken ? "Darken" : "Lighten";
            return $"{name} {coords} [{mode}]";
        }
        return $"{name} {coords}";
    }

    /// <summary>
    /// Cloud tiles are checked first, so a cloud tile is white even when it is not modifiable;
    /// other non-modifiable tiles are lime green.
    /// </summary>
    private Color GetOutlinerTileColor(TileInstance tile)
    {
        if (IsCloudTile(tile))
            return Color.White;
        if (!tile.Modifiable)
            return Color.LimeGreen;
        return new Color(PaletteHeaderHeight, 100, PaletteHeaderHeight);
    }

    /// <summary>
    /// An item with a blank name is labelled by its Id, followed by its position truncated to whole
    /// pixels.
    /// </summary>
    private static string GetItemOutlinerLabel(ItemEntity item)
    {
        var name = string.IsNullOrWhiteSpace(item.Name) ? item.Id : item.Name;
        return $"{name} ({(int)item.Position.X}, {(int)item.Position.Y})";
    }

    private static string GetAnimatedEntityOutlinerLabel(AnimatedEntity animated)
    {
        // Animated entities are labelled by their active animation id, or by their own Id when no
        // animation is active.
        var name = string.IsNullOrWhiteSpace(animated.Data.ActiveAnimationId)
            ? animated.Id
            : animated.Data.ActiveAnimationId;
        return $"{name} ({(int)animated.Position.X}, {(int)animated.Position.Y})";
    }

    /// <summary>
    /// Handles a left click at pos. It returns false only when the click falls outside the outliner
    /// window, so that callers can pass the click on; every click inside is consumed, even on empty
    /// space. Hit tests run in order: resize handle, title bar, scrollbar, footer, then list rows.
    /// </summary>
    private bool TryHandleOutlinerClick(Point pos, Room room, KeyboardState keyboard, MouseState mouse)
    {
        var window = _outlinerWindow;
        if (!window.Bounds.Contains(pos))
            return false;

        // Any click inside the window raises it above the other editor windows before the click is
        // acted on.
        BringWindowToFront(EditorWindowKind.Outliner);

        var titleBar = new Rectangle(window.Bounds.X, window.Bounds.Y, window.Bounds.Width, PaletteHeaderHeight);
        var resizeHandle = GetOutlinerResizeHandleRect(window);
        var content = GetOutlinerContentRect(window);
        var listRect = GetOutlinerListRect(content);
        var scrollRect = GetOutlinerScrollbarRect(content);

        // The resize handle is tested before the title bar, so it wins where the two overlap. The
        // start size and start mouse position are stored so UpdateOutlinerDragOrResize can size
        // the window relative to the press point.
        if (resizeHandle.Contains(pos))
        {
            window.Resizing = true;
            window.ResizeStartMouse = pos;
            window.ResizeStartSize = new Point(window.Bounds.Width, window.Bounds.Height);
            _outlinerWindow = window;
            return true;
        }

        if (titleBar.Contains(pos))
        {
            window.Dragging = true;
            // Dragging records both the window-relative offset and the screen-space mouse position
            // and bounds at press time; UpdateOutlinerDragOrResize moves the window from these
            // start values.
            window.DragOffset = new Point(pos.X - window.Bounds.X, pos.Y - window.Bounds.Y);
            window.DragStartScreenPos = new Point(mouse.X, mouse.Y);
            window.DragStartBounds = window.Bounds;
            _outlinerWindow = window;
            return true;
        }

        if (scrollRect.Contains(pos))
        {
            // The thumb size depends on the total row count, so the entries are rebuilt to get the
            // content height.
            var entries = BuildOutlinerEntries(room);
            var contentHeight = entries.Count * 18;
            var thumb = GetOutlinerScrollThumbRect(window, contentHeight, scrollRect);
            // Pressing on the thumb starts a drag and remembers how far below the thumb's top the
            // press was, so the thumb does not jump under the cursor.
            if (thumb != Rectangle.Empty && thumb.Contains(pos))
            {
                _outlinerScrollDragging = true;
                _outlinerScrollDragOffset = pos.Y - thumb.Y;
                _outlinerWindow = window;
                return true;
            }

            // A click on the track jumps the scroll so the thumb centres on the pointer. When all
            // rows fit there is nothing to scroll, but the click is still consumed.
            if (contentHeight > scrollRect.Height)
            {
                // Thumb height is the track height times the visible fraction, floored at
                // OutlinerScrollThumbMinHeight. With a 200 px track and 800 px of rows: 200 * 0.25
                // = 50, maxScroll = 600 and scrollRange = 150.
                var thumbHeight = Math.Max(OutlinerScrollThumbMinHeight, (int)(scrollRect.Height * (scrollRect.Height / (float)contentHeight)));
                var maxScroll = Math.Max(0, contentHeight - scrollRect.Height);
                var scrollRange = Math.Max(1, scrollRect.Height - thumbHeight);
                // Continuing that example with the track at Y = 100, a click at Y = 200 gives
                // thumbY = 175, ratio = 75 / 150 = 0.5 and Scroll = 300, assuming the minimum
                // thumb height is no more than 50.
                var thumbY = Math.Clamp(pos.Y - thumbHeight / 2, scrollRect.Y, scrollRect.Y + scrollRange);
                var ratio = scrollRange <= 0 ? 0f : (thumbY - scrollRect.Y) / (float)scrollRange;
                window.Scroll = (int)MathF.Round(ratio * maxScroll);
                _outlinerWindow = window;
            }
            return true;
        }

        var footer = GetOutlinerFooterRect(window);
        if (footer.Contains(pos))
        {
            var exportRect = GetOutlinerExportButtonRect(footer);
            var importRect = GetOutlinerImportButtonRect(footer);
            var clearRect = GetOutlinerClearButtonRect(footer);
            // Footer buttons fire only on the frame the left button goes from released to pressed,
            // so holding the button does not repeat an export, import or clear.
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
                if (clearRect.Contains(pos))
                {
                    // Clear does not empty the room here; it opens a confirmation state for this
                    // room id and records whether the room was already empty.
                    _outlinerClearRoomEmptyMessage = IsRoomEmpty(room);
                    _outlinerClearRoomConfirmOpen = true;
                    _outlinerClearRoomTargetId = room.Id;
                    return true;
                }
            }
            // Clicks anywhere in the footer, including between buttons, are consumed so they never
            // reach the list or the world.
            return true;
        }

        if (!listRect.Contains(pos))
            return true;

        var entryList = BuildOutlinerEntries(room);
        // Row index is the pointer's offset into the list plus the scroll offset, divided by the
        // 18 px row height: with listRect.Y = 100, Scroll = 36 and pos.Y = 130, (30 + 36) / 18 =
        // 3.
        var index = (pos.Y - listRect.Y + window.Scroll) / 18;
        if (index < 0 || index >= entryList.Count)
            return true;

        var entry = entryList[index];

        var ctrlDown = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl);
        var shiftDown = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);
        // Time falls back to zero before the first game time is known.
        var now = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
        var isDoubleClick = false;
        // Only tile, item and animated-entity rows can be double-clicked, and only without Ctrl or
        // Shift. A second click counts only at exactly the same pixel within 0.3 seconds.
        if (entry.Kind != OutlinerEntryKind.Header && entry.Kind != OutlinerEntryKind.Group && !ctrlDown && !shiftDown)
        {
            if (pos == _outlinerLastClickPos && now - _outlinerLastClickTime < 0.3f)
            {
                isDoubleClick = true;
            }
        }

        // After a double-click starts renaming, the stored time is reset so a third quick click is
        // not taken as another double-click. Other clicks record the position and time for the
        // next comparison.
        if (isDoubleClick)
        {
            StartOutlinerRenaming(entry, index);
            _outlinerLastClickTime = 0f;
        }
        else
        {
            _outlinerLastClickPos = pos;
            _outlinerLastClickTime = now;
        }

        switch (entry.Kind)
        {
            case OutlinerEntryKind.Header:
                // Toggling a header can remove or add many rows, so the scroll is clamped to the
                // new content height straight away.
                ToggleOutlinerSection(entry.Section);
                ClampOutlinerScroll(room);
                break;
            case OutlinerEntryKind.Group:
                if (entry.Group != null)
                {
                    // The toggle zone of a group row starts at its indented left edge and spans
                    // PaletteHeaderHeight pixels. Clicks there without modifiers expand or
                    // collapse the group; clicks elsewhere select it, and Ctrl adds it to or
                    // removes it from the selection.
                    var groupIndentX = listRect.X + entry.Indent * OutlinerIndent;
                    var groupToggleX = groupIndentX + PaletteHeaderHeight;
                    var groupToggleHit = pos.X >= groupIndentX && pos.X < groupToggleX;
                    if (groupToggleHit && !ctrlDown && !shiftDown)
                    {
                        var groupId = entry.Group.Id;
                        var isExpanded = _groupExpanded.GetValueOrDefault(groupId, true);
                        _groupExpanded[groupId] = !isExpanded;
                        ClampOutlinerScroll(room);
                    }
                    else if (ctrlDown)
                        ToggleGroupSelection(room, entry.Group);
                    else
                        SelectGroup(entry.Group);
                }
                break;
            case OutlinerEntryKind.Tile:
                // A double-click on a row starts renaming and skips the selection change.
                // Otherwise Ctrl toggles the row in the multi-selection, Shift selects a range up
                // to it, and a plain click makes it the only selection.
                if (entry.Tile != null && !isDoubleClick)
                {
                    if (ctrlDown)
                        ToggleTileSelection(room, entry.Tile);
                    else if (shiftDown)
                        SelectTileRange(room, entry.Tile);
                    else
                        SelectOutlinerTile(room, entry.Tile);
                }
                break;
            case OutlinerEntryKind.Item:
                if (entry.Item != null && !isDoubleClick)
                {
                    if (ctrlDown)
                        ToggleItemSelection(room, entry.Item);
                    else if (shiftDown)
                        SelectItemRange(room, entry.Item);
                    else
                        SelectOutlinerItem(room, entry.Item);
                }
                break;
            case OutlinerEntryKind.AnimatedEntity:
                if (entry.AnimatedEntity != null && !isDoubleClick)
                {
                    if (ctrlDown)
                        ToggleAnimatedEntitySelection(room, entry.AnimatedEntity);
                    else if (shiftDown)
                        SelectAnimatedEntityRange(room, entry.AnimatedEntity);
                    else
                        SelectOutlinerAnimatedEntity(room, entry.AnimatedEntity);
                }
                break;
        }

        return true;
    }

    /// <summary>
    /// Opens the shared tile context menu for the row under a right-click. It returns false when
    /// the pointer is outside the list, past the last row, or on a header, so the caller can handle
    /// the click elsewhere.
    /// </summary>
    private bool TryHandleOutlinerRightClick(Room room, Point pos, MouseState mouse)
    {
        var window = _outlinerWindow;
        if (!window.Bounds.Contains(pos))
            return false;

        var content = GetOutlinerContentRect(window);
        var listRect = GetOutlinerListRect(content);
        if (!listRect.Contains(pos))
            return false;

        var entries = BuildOutlinerEntries(room);
        var index = (pos.Y - listRect.Y + window.Scroll) / 18;
        if (index < 0 || index >= entries.Count)
            return false;

        var entry = entries[index];
        // All context-menu targets are cleared first so that exactly one of them is set for the
        // chosen row. The menu is not tied to a room position when opened from the outliner.
        _tileContextMenuTile = null;
        _tileContextMenuItem = null;
        _tileContextMenuAnimatedEntity = null;
        _tileContextMenuGroup = null;
        _tileContextMenuHasRoomPos = false;

        switch (entry.Kind)
        {
            case OutlinerEntryKind.Tile:
            {
                if (entry.Tile != null)
                {
                    _tileContextMenuTile = entry.Tile;
                    // Right-clicking also makes the row the single primary selection by clearing
                    // the other primary selection fields; the multi-selection sets are left as
                    // they are.
                    _selectedTile = entry.Tile;
                    _selectedItem = null;
                    _selectedAnimatedEntity = null;
                }
                break;
            }
            case OutlinerEntryKind.Item:
            {
                if (entry.Item != null)
                {
                    _tileContextMenuItem = entry.Item;
                    _selectedItem = entry.Item;
                    _selectedTile = null;
                    _selectedAnimatedEntity = null;
                }
                break;
            }
            case OutlinerEntryKind.AnimatedEntity:
            {
                if (entry.AnimatedEntity != null)
                {
                    _tileContextMenuAnimatedEntity = entry.AnimatedEntity;
                    _selectedAnimatedEntity = entry.AnimatedEntity;
                    _selectedTile = null;
                    _selectedItem = null;
                }
                break;
            }
            case OutlinerEntryKind.Group:
            {
                if (entry.Group != null)
                {
                    _tileContextMenuGroup = entry.Group;
                    _selectedGroup = entry.Group;
                    _selectedTile = null;
                    _selectedItem = null;
                    _selectedAnimatedEntity = null;
                }
                break;
            }
            // Headers open no menu. The targets cleared above stay cleared.
            default:
                return false;
        }

        _tileContextMenuPos = pos;
        _tileContextMenuOpen = true;
        return true;
    }

    /// <summary>
    /// Called each frame to continue a window drag, window resize or scrollbar-thumb drag. It
    /// returns true while one of these is in progress so the caller can skip other mouse handling,
    /// and false once the button is released or nothing is active.
    /// </summary>
    private bool UpdateOutlinerDragOrResize(Point pos, MouseState mouse)
    {
        // While a placement mode is active, the outliner does not track drags at all.
        if (_editorMode != EditorPlacementMode.None)
            return false;

        var window = _outlinerWindow;
        // Releasing the button ends a drag or resize and returns false at once, so the release
        // frame is passed on to other handlers.
        if (window.Dragging && mouse.LeftButton == ButtonState.Released)
        {
            window.Dragging = false;
            _outlinerWindow = window;
            return false;
        }
        if (window.Resizing && mouse.LeftButton == ButtonState.Released)
        {
            window.Resizing = false;
            _outlinerWindow = window;
            return false;
        }

        if (!window.Dragging && !window.Resizing && !_outlinerScrollDragging)
            return false;

        if (window.Dragging)
        {
            if (mouse.LeftButton == ButtonState.Pressed)
            {
                // The new position comes from the screen-space mouse movement since the press,
                // added to the bounds at press time, so moving the window never shifts the
                // reference point.
                var delta = new Point(mouse.X - window.DragStartScreenPos.X, mouse.Y - window.DragStartScreenPos.Y);
                var x = window.DragStartBounds.X + delta.X;
                var y = window.DragStartBounds.Y + delta.Y;
                window.Bounds = new Rectangle(x, y, window.Bounds.Width, window.Bounds.Height);
                _outlinerWindow = window;
                return true;
            }
            window.Dragging = false;
            _outlinerWindow = window;
            return false;
        }

        if (window.Resizing)
        {
            if (mouse.LeftButton == ButtonState.Released)
            {
                window.Resizing = false;
                _outlinerWindow = window;
                return false;
            }
            // Width and height grow by the mouse movement since the press, with a floor of 200 px
            // wide and OutlinerMinHeight tall.
            var width = Math.Max(200, window.ResizeStartSize.X + (pos.X - window.ResizeStartMouse.X));
            var height = Math.Max(OutlinerMinHeight, window.ResizeStartSize.Y + (pos.Y - window.ResizeStartMouse.Y));
            window.Bounds = new Rectangle(window.Bounds.X, window.Bounds.Y, width, height);
            _outlinerWindow = window;
            // A taller window shows more rows, so the scroll is clamped against the current room
            // to remove any space left past the last row.
            if (_world != null)
                ClampOutlinerScroll(_world.CurrentRoom);
            return true;
        }

        if (_outlinerScrollDragging)
        {
            if (mouse.LeftButton == ButtonState.Released)
            {
                // Unlike a window drag, releasing the scrollbar thumb still returns true, so the
                // release frame is consumed.
                _outlinerScrollDragging = false;
                return true;
            }
            if (_world != null)
            {
                var content = GetOutlinerContentRect(window);
                var scrollRect = GetOutlinerScrollbarRect(content);
                var entries = BuildOutlinerEntries(_world.CurrentRoom);
                var contentHeight = entries.Count * 18;
                if (contentHeight > scrollRect.Height)
                {
                    var thumbHeight = Math.Max(OutlinerScrollThumbMinHeight, (int)(scrollRect.Height * (scrollRect.Height / (float)contentHeight)));
                    var maxScroll = Math.Max(0, contentHeight - scrollRect.Height);
                    var scrollRange = Math.Max(1, scrollRect.Height - thumbHeight);
                    // Same mapping as a track click, except the stored grab offset is subtracted
                    // instead of half the thumb height, so the thumb keeps its position under the
                    // cursor.
                    var thumbY = Math.Clamp(pos.Y - _outlinerScrollDragOffset, scrollRect.Y, scrollRect.Y + scrollRange);
                    var ratio = scrollRange <= 0 ? 0f : (thumbY - scrollRect.Y) / (float)scrollRange;
                    _outlinerWindow.Scroll = (int)MathF.Round(ratio * maxScroll);
                }
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scrolls by one PaletteScrollStep per wheel event whatever the delta's size: a positive delta
    /// scrolls up and a negative or zero delta scrolls down. The result is clamped between zero and
    /// the content height minus the visible height.
    /// </summary>
    private bool TryScrollOutliner(Room room, Point pos, int wheelDelta)
    {
        if (_editorMode != EditorPlacementMode.None)
            return false;

        var content = GetOutlinerContentRect(_outlinerWindow);
        if (!content.Contains(pos))
            return false;

        var entries = BuildOutlinerEntries(room);
        var contentHeight = entries.Count * 18;
        int maxScroll = Math.Max(0, contentHeight - content.Height);
        _outlinerWindow.Scroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
        _outlinerWindow.Scroll = Math.Clamp(_outlinerWindow.Scroll, 0, maxScroll);
        return true;
    }

    /// <summary>
    /// Cached copies of the three primary selections make this cheap to call every frame. Sections
    /// are expanded and the list scrolled only when one of these selections has changed since the
    /// last call.
    /// </summary>
    private void SyncOutlinerSelection(Room room)
    {
        if (_outlinerSelectedTile == _selectedTile && _outlinerSelectedItem == _selectedItem && _outlinerSelectedAnimated == _selectedAnimatedEntity)
            return;

        _outlinerSelectedTile = _selectedTile;
        _outlinerSelectedItem = _selectedItem;
        _outlinerSelectedAnimated = _selectedAnimatedEntity;
        EnsureOutlinerExpandedForSelection();
        ScrollOutlinerToSelection(room);
    }

    /// <summary>
    /// Opens the sections needed for the current primary selection to be visible. A selected tile
    /// takes precedence over an item, and an item over an animated entity. Layer 3 has separate
    /// Tiles, Items and Animations subsections, which are opened as well.
    /// </summary>
    private void EnsureOutlinerExpandedForSelection()
    {
        if (_selectedTile != null)
        {
            var group = GetTileLayerGroup(_selectedTile);
            if (group == 1)
                _outlinerLayer1Expanded = true;
            if (group == 2)
                _outlinerLayer2Expanded = true;
            if (group == 3)
            {
                _outlinerLayer3Expanded = true;
                _outlinerLayer3TilesExpanded = true;
            }
            if (group == 4)
                _outlinerLayer4Expanded = true;
            if (group == 5)
                _outlinerLayer5Expanded = true;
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
    /// Scrolls by the smallest amount that brings the first selected row fully into view. With
    /// content height 200, Scroll = 100 and the row at 360 to 378, the row bottom exceeds 300, so
    /// Scroll becomes 378 - 200 = 178.
    /// </summary>
    private void ScrollOutlinerToSelection(Room room)
    {
        var entries = BuildOutlinerEntries(room);
        // When nothing in the list is selected, for example because its section is still
        // collapsed, the scroll is only clamped.
        var selectionIndex = entries.FindIndex(entry => entry.IsSelected);
        if (selectionIndex < 0)
        {
            ClampOutlinerScroll(room);
            return;
        }

        var content = GetOutlinerContentRect(_outlinerWindow);
        var rowTop = selectionIndex * 18;
        var rowBottom = rowTop + 18;
        var viewTop = _outlinerWindow.Scroll;
        var viewBottom = viewTop + content.Height;
        if (rowTop < viewTop)
            _outlinerWindow.Scroll = rowTop;
        else if (rowBottom > viewBottom)
            _outlinerWindow.Scroll = rowBottom - content.Height;

        ClampOutlinerScroll(room);
    }

    /// <summary>
    /// Rebuilds the entries to measure the content height. Short lists clamp to zero, so Scroll is
    /// never negative.
    /// </summary>
    private void ClampOutlinerScroll(Room room)
    {
        var content = GetOutlinerContentRect(_outlinerWindow);
        var entries = BuildOutlinerEntries(room);
        var contentHeight = entries.Count * 18;
        var maxScroll = Math.Max(0, contentHeight - content.Height);
        _outlinerWindow.Scroll = Math.Clamp(_outlinerWindow.Scroll, 0, maxScroll);
    }

    /// <summary>
    /// Sections not listed here, such as OutlinerSection.None, leave all expansion flags as they
    /// are.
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
    /// Makes the tile the only selection and resets the tile editing state: drag offset, handle
    /// mode, offset panel and info scroll. The selection stack holds just this tile.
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
        // The editor tool follows the tile's kind, so later edits use the matching tool; any kind
        // not listed falls back to the Sprite tool.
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

        // Bezier tiles get default data before use and start with their first control point
        // selected, or -1 when they have none. Other kinds clear the Bezier point selection and
        // any Bezier drag.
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
    /// Makes the item the only selection. ClearTileSelectionState is relied on to drop the tile
    /// selection, and the animated-entity selection is cleared here.
    /// </summary>
    private void SelectOutlinerItem(Room room, ItemEntity item)
    {
        ClearMultiSelection();
        _selectedItem = item;
        _selectedItemDragOffset = Vector2.Zero;
        ClearTileSelectionState();
        _selectedAnimatedEntity = null;
    }

    private void SelectOutlinerAnimatedEntity(Room room, AnimatedEntity animated)
    {
        ClearMultiSelection();
        _selectedAnimatedEntity = animated;
        _selectedAnimatedDragOffset = Vector2.Zero;
        ClearTileSelectionState();
        _selectedItem = null;
        // When the animated-entity editor exists, it is reset and switched from placing to editing
        // the selected entity.
        if (_animatedEntityEditor != null)
        {
            _animatedEntityEditor.ResetSelection();
            _animatedEntityEditor.PlaceMode = false;
            _animatedEntityEditor.EditSelected = true;
        }
    }
}
