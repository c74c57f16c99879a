/*
 * Runs the level editor's right-click context menu for tiles, items and animated entities, and
 * also cycles the cloud tile sheet setting. A right-click works out which object is under the
 * cursor, moves the selection onto it, and stores that target and the click's screen and room
 * positions in shared _tileContextMenu* fields. The entry list is rebuilt from those fields on
 * every query, so layout, hit testing and enabled states always follow the current state. A left
 * click is offered first to the triggers submenu, then to the main menu rows, which apply an
 * action and close the menu. The 18-pixel rows and 6-pixel padding appear in both the rectangle
 * code and the click-to-row math, so they must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.World;
using Selvador.UI;
namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Returns "None" when the setting is null, empty or whitespace, and otherwise the stored name
    /// unchanged.
    /// </summary>
    string GetCloudTilesheetLabel()
    {
        if (string.IsNullOrWhiteSpace(_data.Settings.CloudTilesheet))
        {
            return "None";
        }

        return _data.Settings.CloudTilesheet;
    }

    /// <summary>
    /// The empty string at index 0 stands for "no cloud sheet", so the options list always has at
    /// least one entry. The editor sources follow it in their enumeration order.
    /// </summary>
    private List<string> BuildCloudTilesheetOptions()
    {
        var options = new List<string>();
        options.Add(string.Empty);
        foreach (var source in _editorSources)
        {
            options.Add(source);
        }

        return options;
    }

    /// <summary>
    /// Moves the setting by delta steps through the options, wrapping at both ends. It returns true
    /// only when the value changed and was saved.
    /// </summary>
    private bool AdjustCloudTilesheet(int delta)
    {
        var options = BuildCloudTilesheetOptions();
        if (options.Count == 0)
        {
            return false;
        }

        // A null setting is treated as the empty "none" option. The match ignores case, and a name
        // not found among the options counts as index 0.
        var current = _data.Settings.CloudTilesheet ?? string.Empty;
        var index = options.FindIndex(value => value.Equals(current, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            index = 0;
        }

        // Adding Count keeps the dividend non-negative for steps down to -Count, because C# %
        // keeps the dividend's sign. With options ["", "a", "b"]: from index 2 with +1, (2+1+3)%3
        // = 0, which is ""; from index 0 with -1, (0-1+3)%3 = 2, which is "b".
        var next = (index + delta + options.Count) % options.Count;
        // With only the "none" option, or a delta that is a multiple of Count, the index lands
        // where it started and nothing is saved.
        if (next == index)
        {
            return false;
        }

        _data.Settings.CloudTilesheet = options[next];
        // The choice is persisted first. Then the current room's layer-2 collision mask and cloud
        // mask are invalidated so they are rebuilt with the new sheet; this step is skipped when
        // no world is loaded.
        SaveGameData();
        if (_world != null)
        {
            _world.CurrentRoom.InvalidateLayer2CollisionMask();
            _world.CurrentRoom.InvalidateCloudMask();
        }

        return true;
    }

    /// <summary>
    /// Accepts exactly six characters as three two-digit hex pairs, red, green and blue; for
    /// example "FF8000" gives (255, 128, 0). A leading '#' makes the length 7 and fails. On failure
    /// the out color is White.
    /// </summary>
    static bool TryParseRgbHex(string text, out Color color)
    {
        color = Color.White;
        if (string.IsNullOrWhiteSpace(text) || text.Length != 6)
        {
            return false;
        }

        if (!int.TryParse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)) return false;
        if (!int.TryParse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)) return false;
        if (!int.TryParse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) return false;
        color = new Color(r, g, b);
        return true;
    }

    /// <summary>
    /// Clears every context target and marks the stored room position invalid. The selection and
    /// the last menu screen position are left as they are.
    /// </summary>
    void CloseTileContextMenu()
    {
        _tileContextMenuOpen = false;
        _tileContextMenuTile = null;
        _tileContextMenuItem = null;
        _tileContextMenuAnimatedEntity = null;
        _tileContextMenuGroup = null;
        _tileContextMenuHasRoomPos = false;
    }

    /// <summary>
    /// Returns true when the right-click is consumed. It either closes an open menu or opens a new
    /// one on whatever lies under the cursor.
    /// </summary>
    bool TryHandleTileContextMenuRightClick(Room room, Point pos, bool mouseOverUi, MouseState mouse)
    {
        // A right-click inside the open menu only closes it. A right-click elsewhere falls through
        // and reopens the menu at the new spot.
        if (_tileContextMenuOpen)
        {
            var entries = BuildTileContextMenuEntries();
            if (entries.Count > 0)
            {
                var menuRect = GetTileContextMenuRect(entries);
                if (menuRect.Contains(pos))
                {
                    CloseTileContextMenu();
                    return true;
                }
            }
        }

        if (mouseOverUi)
        {
            return false;
        }

        if (!TryGetMouseWorldPosition(mouse, room, out var worldPos))
        {
            return false;
        }

        if (!TryGetPositionInRoom(room, worldPos, out var positionInRoom))
        {
            return false;
        }

        // The editor-space position is mapped to room coordinates. All hit tests and the stored
        // context position use these room coordinates.
        var roomPos = EditorToRoomPosition(positionInRoom);
        var tilesAtPoint = GetTilesAtPositionForSelection(room, roomPos);
        // By default the tile context is the first tile in the list GetTilesAtPositionForSelection
        // returns. The whole list is kept for the selection stack below.
        var tileAtPoint = tilesAtPoint.Count > 0 ? tilesAtPoint[0] : null;
        var animatedEntityAtPoint = GetAnimatedEntityAtPosition(room, roomPos);
        var itemAtPoint = GetItemAtPosition(room, roomPos);

        // Each selected object counts as hit only when it belongs to this room and its bounds
        // contain the click point.
        var selectedAnimatedEntityHit = _selectedAnimatedEntity != null &&
                                        _selectedAnimatedEntity.RoomId == room.Id &&
                                        GetAnimatedEntityBounds(_selectedAnimatedEntity).Contains((int)roomPos.X, (int)roomPos.Y);
        var selectedItemHit = _selectedItem != null &&
                              _selectedItem.RoomId == room.Id &&
                              _selectedItem.Bounds.Contains((int)roomPos.X, (int)roomPos.Y);
        var selectedTileHit = _selectedTile != null && tilesAtPoint.Contains(_selectedTile);

        // If the currently selected object is present at this point, keep context on that selected object.
        if (selectedAnimatedEntityHit)
        {
            animatedEntityAtPoint = _selectedAnimatedEntity;
            itemAtPoint = null;
            tileAtPoint = null;
        }
        else if (selectedItemHit)
        {
            itemAtPoint = _selectedItem;
            animatedEntityAtPoint = null;
            tileAtPoint = null;
        }
        else if (selectedTileHit && animatedEntityAtPoint == null && itemAtPoint == null)
        {
            tileAtPoint = _selectedTile;
            animatedEntityAtPoint = null;
            itemAtPoint = null;
        }
        else if (itemAtPoint != null)
        {
            animatedEntityAtPoint = null;
            tileAtPoint = null;
        }
        else if (animatedEntityAtPoint != null)
        {
            tileAtPoint = null;
        }

        // If there is nothing to act on and nothing to paste, the click is left to the caller. If
        // only a clipboard is held, the menu still opens with no target, and Paste is its one
        // enabled entry.
        if (tileAtPoint == null
            && animatedEntityAtPoint == null
            && itemAtPoint == null
            && _tileClipboardTiles.Count == 0
            && _animatedEntityClipboard == null)
        {
            return false;
        }

        if (tileAtPoint != null)
        {
            _selectedTile = tileAtPoint;
            _selectedGroup = null;
            _selectedItem = null;
            _selectedAnimatedEntity = null;
            // The stack holds every tile at the point, and the index points at the chosen tile.
            // The chosen tile is always in the list, so the index is never -1.
            _selectionStack = tilesAtPoint;
            _selectionStackIndex = tilesAtPoint.IndexOf(tileAtPoint);
            // Both components of the drag offset are set to float.MinValue.
            _selectedTileDragOffset = new Vector2(float.MinValue, float.MinValue);
            _tileInfoScroll = 0;
            _editorTileTool = GetEditorToolForTile(_selectedTile);
            // For a Bezier tile the defaults are ensured first, then the first control point is
            // selected if one exists; other tiles get no point selected. In both cases the handle
            // mode and dragging are reset.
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
        else if (animatedEntityAtPoint != null)
        {
            _selectedAnimatedEntity = animatedEntityAtPoint;
            _selectedTile = null;
            _selectedItem = null;
            _selectedGroup = null;
            ClearTileSelectionState();
        }
        else if (itemAtPoint != null)
        {
            _selectedItem = itemAtPoint;
            _selectedTile = null;
            _selectedAnimatedEntity = null;
            _selectedGroup = null;
            ClearTileSelectionState();
        }

        // The group target is always cleared here. _tileContextMenuPos is the screen point that
        // anchors the menu, and _tileContextMenuRoomPos is later used to resolve the room for tile
        // trigger ids.
        _tileContextMenuTile = tileAtPoint;
        _tileContextMenuItem = itemAtPoint;
        _tileContextMenuAnimatedEntity = animatedEntityAtPoint;
        _tileContextMenuGroup = null;
        _tileContextMenuPos = pos;
        _tileContextMenuRoomPos = roomPos;
        _tileContextMenuHasRoomPos = true;
        _tileContextMenuOpen = true;
        return true;
    }

    /// <summary>
    /// Returns true when the left click was used by the open menu or its triggers submenu.
    /// </summary>
    private bool TryHandleTileContextMenuClick(Point pos, Room room, MouseState mouse)
    {
        if (!_tileContextMenuOpen)
        {
            return false;
        }

        var entries = BuildTileContextMenuEntries();
        if (entries.Count == 0)
        {
            return false;
        }

        // The submenu is tested first because it sits to the right of the main menu, outside the
        // main rectangle. Picking a trigger there also closes the menu.
        if (TryHandleTileTriggersSubmenuClick(pos, room))
        {
            CloseTileContextMenu();
            return true;
        }

        var menuRect = GetTileContextMenuRect(entries);
        // A click outside both rectangles returns false and leaves the menu open, so the caller
        // decides what happens next.
        if (!menuRect.Contains(pos))
        {
            return false;
        }

        var lineHeight = TileContextMenuRowHeight;
        var padding = TileContextMenuPadding;
        // Maps the click's y to a row. With the menu at y=100, a click at y=130 gives
        // (130-100-6)/18 = 1, the second entry. A click in the bottom padding gives Count, which
        // is ignored, but the menu still closes.
        var index = (pos.Y - menuRect.Y - padding) / lineHeight;
        if (index >= 0 && index < entries.Count)
        {
            var entry = entries[index];
            // The triggers row only hosts the submenu, so clicking it keeps the menu open.
            if (entry.Action == TileContextMenuAction.TriggersInfo)
            {
                return true;
            }

            // A disabled entry does nothing, yet the menu is still closed below.
            if (entry.Enabled)
            {
                ApplyTileContextMenuAction(entry.Action, room, mouse);
            }
        }

        CloseTileContextMenu();
        return true;
    }

    /// <summary>
    /// Runs one menu action on the stored context target. The reorder, group and rename actions
    /// work on the current selection, which the right-click already set to the context tile.
    /// </summary>
    private void ApplyTileContextMenuAction(TileContextMenuAction action, Room room, MouseState mouse)
    {
        switch (action)
        {
            case TileContextMenuAction.SendToBack:
                SendSelectedTileToBack(room);
                return;
            case TileContextMenuAction.BringToFront:
                SendSelectedTileToFront(room);
                return;
            case TileContextMenuAction.SendBackward:
                SendSelectedTileBackward(room);
                return;
            case TileContextMenuAction.BringForward:
                SendSelectedTileForward(room);
                return;
            // Only the first non-null target is copied, in the order tile, item, animated entity,
            // group.
            case TileContextMenuAction.Copy:
                if (_tileContextMenuTile != null)
                {
                    CopySelectedTile();
                }
                else if (_tileContextMenuItem != null)
                {
                    CopyItem(_tileContextMenuItem);
                }
                else if (_tileContextMenuAnimatedEntity != null)
                {
                    CopyAnimatedEntity(_tileContextMenuAnimatedEntity);
                }
                else if (_tileContextMenuGroup != null)
                {
                    CopyGroup(_tileContextMenuGroup);
                }
                return;
            case TileContextMenuAction.Paste:
                // When both clipboards hold something, the animated entity is pasted and the tile
                // clipboard is ignored.
                if (_animatedEntityClipboard != null)
                {
                    PasteAnimatedEntityAtContextPosition(room, mouse);
                }
                else
                {
                    PasteTileAtContextPosition(room, mouse);
                }
                return;
            case TileContextMenuAction.Group:
                GroupSelectedTiles(room);
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
                return;
            case TileContextMenuAction.Ungroup:
                if (_tileContextMenuTile != null)
                {
                    UngroupTile(_tileContextMenuTile, room);
                }
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
                return;
            // For items the flag is set on the matching entry in _data.Entities, found by exact id
            // equality. If no entry matches, nothing is locked, but the room map is still saved.
            case TileContextMenuAction.Lock:
                if (_tileContextMenuTile != null)
                {
                    _tileContextMenuTile.Locked = true;
                }
                else if (_tileContextMenuItem != null)
                {
                    var itemData = _data.Entities.FirstOrDefault(e => e.Id == _tileContextMenuItem.Id);
                    if (itemData != null)
                    {
                        itemData.Locked = true;
                    }
                }
                else if (_tileContextMenuAnimatedEntity != null)
                {
                    _tileContextMenuAnimatedEntity.Data.Locked = true;
                }
                else if (_tileContextMenuGroup != null)
                {
                    _tileContextMenuGroup.Locked = true;
                }
                // The room map is saved even when no target was changed. _editorDirty is true only
                // during SaveCurrentRoomMap and is false after it.
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
                return;
            case TileContextMenuAction.Unlock:
                if (_tileContextMenuTile != null)
                {
                    _tileContextMenuTile.Locked = false;
                }
                else if (_tileContextMenuItem != null)
                {
                    var itemData = _data.Entities.FirstOrDefault(e => e.Id == _tileContextMenuItem.Id);
                    if (itemData != null)
                    {
                        itemData.Locked = false;
                    }
                }
                else if (_tileContextMenuAnimatedEntity != null)
                {
                    _tileContextMenuAnimatedEntity.Data.Locked = false;
                }
                else if (_tileContextMenuGroup != null)
                {
                    _tileContextMenuGroup.Locked = false;
                }
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
                return;
            // The modifiable and lighting actions save the room map only when a tile target
            // exists. Any other target leaves them as no-ops.
            case TileContextMenuAction.SetModifiable:
                if (_tileContextMenuTile != null)
                {
                    _tileContextMenuTile.Modifiable = true;
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                }
                return;
            case TileContextMenuAction.ClearModifiable:
                if (_tileContextMenuTile != null)
                {
                    _tileContextMenuTile.Modifiable = false;
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                }
                return;
            case TileContextMenuAction.SetDarken:
                if (_tileContextMenuTile != null)
                {
                    _tileContextMenuTile.LightingMode = LightingMode.Darken;
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                }
                return;
            case TileContextMenuAction.SetLighten:
                if (_tileContextMenuTile != null)
                {
                    _tileContextMenuTile.LightingMode = LightingMode.Lighten;
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                }
                return;
            case TileContextMenuAction.SetLightingNone:
                if (_tileContextMenuTile != null)
                {
                    _tileContextMenuTile.LightingMode = LightingMode.None;
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                }
                return;
            // The entry is enabled only when the tile has a sprite, so the tile passed here is
            // non-null when chosen from the menu.
            case TileContextMenuAction.ShowTilesheet:
                OpenTilesheetForTile(_tileContextMenuTile);
                return;
            case TileContextMenuAction.Rename:
                StartOutlinerRenaming(null, -1);
                return;
            // No-op here, because trigger selection is handled by the submenu click.
            case TileContextMenuAction.TriggersInfo:
                return;
        }
    }

    /// <summary>
    /// Returns one entry per TileContextMenuItems element, in that order, with disabled ones
    /// included. An empty list means no menu, and every caller then bails out. The list is rebuilt
    /// on each call, several times per click.
    /// </summary>
    private List<TileContextMenuEntry> BuildTileContextMenuEntries()
    {
        var hasTile = _tileContextMenuTile != null;
        var hasItem = _tileContextMenuItem != null;
        var hasAnimated = _tileContextMenuAnimatedEntity != null;
        var hasGroup = _tileContextMenuGroup != null;
        var associatedTriggers = BuildContextMenuAssociatedTriggers();
        var hasContext = hasTile || hasItem || hasAnimated || hasGroup;
        var hasClipboard = _tileClipboardTiles.Count > 0 || _animatedEntityClipboard != null;
        // Grouping needs a multi-selection with more than one tile.
        var hasGroupSelection = HasMultiSelection() && _selectedTiles.Count > 1;
        var canUngroup = hasTile && _tileContextMenuTile != null && _tileToGroup.ContainsKey(_tileContextMenuTile);
        // The three lighting entries are enabled only when GetTileLayerGroup returns 5 for the
        // tile.
        var isColorTile = hasTile && _tileContextMenuTile != null && GetTileLayerGroup(_tileContextMenuTile) == 5;
        var isModifiable = hasTile && _tileContextMenuTile != null && _tileContextMenuTile.Modifiable;
        // The lock state is read from the first non-null target in the same priority order the
        // lock actions use. An item counts as locked only when its data entry exists and has
        // Locked set.
        var isLocked = false;
        if (hasTile && _tileContextMenuTile != null)
        {
            isLocked = _tileContextMenuTile.Locked;
        }
        else if (hasItem && _tileContextMenuItem != null)
        {
            var itemData = _data.Entities.FirstOrDefault(e => e.Id == _tileContextMenuItem.Id);
            isLocked = itemData?.Locked == true;
        }
        else if (hasAnimated && _tileContextMenuAnimatedEntity != null)
        {
            isLocked = _tileContextMenuAnimatedEntity.Data.Locked;
        }
        else if (hasGroup && _tileContextMenuGroup != null)
        {
            isLocked = _tileContextMenuGroup.Locked;
        }
        if (!hasContext && !hasClipboard)
        {
            return new List<TileContextMenuEntry>();
        }

        var entries = new List<TileContextMenuEntry>(TileContextMenuItems.Length);
        foreach (var item in TileContextMenuItems)
        {
            // Every action not listed maps to false, so a new action stays disabled until a case
            // is added here.
            var enabled = item.Action switch
            {
                TileContextMenuAction.Paste => hasClipboard,
                TileContextMenuAction.Copy => hasContext,
                TileContextMenuAction.TriggersInfo => associatedTriggers.Count > 0,
                TileContextMenuAction.SendToBack => hasTile,
                TileContextMenuAction.BringToFront => hasTile,
                TileContextMenuAction.SendBackward => hasTile,
                TileContextMenuAction.BringForward => hasTile,
                TileContextMenuAction.Group => hasGroupSelection,
                TileContextMenuAction.Ungroup => canUngroup,
                TileContextMenuAction.Lock => hasContext && !isLocked,
                TileContextMenuAction.Unlock => hasContext && isLocked,
                TileContextMenuAction.SetModifiable => hasTile && !isModifiable,
                TileContextMenuAction.ClearModifiable => hasTile && isModifiable,
                TileContextMenuAction.SetDarken => isColorTile,
                TileContextMenuAction.SetLighten => isColorTile,
                TileContextMenuAction.SetLightingNone => isColorTile,
                TileContextMenuAction.ShowTilesheet => hasTile && _tileContextMenuTile != null && TryGetTileSprite(_tileContextMenuTile, out _),
                TileContextMenuAction.Rename => hasContext,
                _ => false
            };

            entries.Add(new TileContextMenuEntry(item.Label, item.Action, enabled));
        }

        return entries;
    }

    /// <summary>
    /// Collects the triggers linked to the current target, with ids compared without regard to
    /// case. The result is sorted by label, ignoring case, and drives both the enabled state of the
    /// triggers row and the submenu rows.
    /// </summary>
    private List<(string TriggerId, string Label)> BuildContextMenuAssociatedTriggers()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Items and animated entities combine their own attached ids with triggers that name their
        // id. Tiles match only through trigger actions that name the tile id string.
        if (_tileContextMenuItem != null)
        {
            foreach (var id in GetAttachedTriggerIdsForItem(_tileContextMenuItem))
            {
                ids.Add(id);
            }

            AddTriggerIdsMatchingEventTarget(_tileContextMenuItem.Id, ids);
        }
        else if (_tileContextMenuAnimatedEntity != null)
        {
            foreach (var id in GetAttachedTriggerIdsForAnimatedEntity(_tileContextMenuAnimatedEntity))
            {
                ids.Add(id);
            }

            AddTriggerIdsMatchingEventTarget(_tileContextMenuAnimatedEntity.Id, ids);
        }
        else if (_tileContextMenuTile != null)
        {
            var tileId = GetContextMenuTileId(_tileContextMenuTile);
            if (!string.IsNullOrWhiteSpace(tileId))
            {
                AddTriggerIdsMatchingTileTarget(tileId, ids);
            }
        }

        return ids
            .Select(id => (TriggerId: id, Label: ResolveTriggerLabel(id)))
            .DistinctBy(t => t.TriggerId, StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The item's data entry is found by a case-insensitive id match. Blank ids are dropped, the
    /// rest are trimmed and then deduplicated without regard to case.
    /// </summary>
    private List<string> GetAttachedTriggerIdsForItem(ItemEntity item)
    {
        var data = _data.Entities.FirstOrDefault(e => string.Equals(e.Id, item.Id, StringComparison.OrdinalIgnoreCase));
        if (data == null || data.AttachedTriggerIds == null)
        {
            return new List<string>();
        }

        return data.AttachedTriggerIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Uses the same filtering as for items, but reads the entity's own Data directly.
    /// </summary>
    private static List<string> GetAttachedTriggerIdsForAnimatedEntity(AnimatedEntity animated)
    {
        if (animated.Data.AttachedTriggerIds == null)
        {
            return new List<string>();
        }

        return animated.Data.AttachedTriggerIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds an id of the form "room:{roomId}:tile:{index}"; for example, tile 12 in room 3 gives
    /// "room:3:tile:12". The id depends on the tile's position in room.Map.Tiles, so reordering
    /// tiles changes which trigger actions match.
    /// </summary>
    private string GetContextMenuTileId(TileInstance tile)
    {
        // The room comes from the stored context position when it can be resolved, otherwise from
        // the current room, and is -1 when there is no world.
        var roomId = _tileContextMenuHasRoomPos && _world != null && TryGetRoomAtWorldPosition(_tileContextMenuRoomPos + GetRoomDrawOffset(_world.CurrentRoom) + new Vector2(GameplayRect.X, GameplayRect.Y), out var resolvedRoomId, out _)
            ? resolvedRoomId
            : _world?.CurrentRoomId ?? -1;

        // An empty string is returned when the room is missing or the tile is not in its map, and
        // the caller then skips tile matching.
        if (roomId < 0 || _world == null || !_world.TryGetRoom(roomId, out var room))
        {
            return string.Empty;
        }

        var tileIndex = room.Map.Tiles.IndexOf(tile);
        if (tileIndex < 0)
        {
            return string.Empty;
        }

        return $"room:{roomId}:tile:{tileIndex}";
    }

    /// <summary>
    /// Adds every trigger whose own TargetEntityId, or any event's TargetEntityId or EntityId,
    /// equals targetId, ignoring case. Triggers with a blank id are skipped.
    /// </summary>
    private void AddTriggerIdsMatchingEventTarget(string targetId, HashSet<string> triggerIds)
    {
        if (string.IsNullOrWhiteSpace(targetId))
        {
            return;
        }

        foreach (var trigger in _data.Triggers.Triggers)
        {
            if (string.IsNullOrWhiteSpace(trigger.Id))
            {
                continue;
            }

            // NormalizeEvents is called before Events is read, for each trigger checked.
            trigger.NormalizeEvents();
            var targetsById = !string.IsNullOrWhiteSpace(trigger.TargetEntityId)
                && string.Equals(trigger.TargetEntityId, targetId, StringComparison.OrdinalIgnoreCase);
            var hasSpawnEventTarget = trigger.Events.Any(evt =>
                string.Equals(evt.TargetEntityId, targetId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(evt.EntityId, targetId, StringComparison.OrdinalIgnoreCase));
            if (targetsById || hasSpawnEventTarget)
            {
                triggerIds.Add(trigger.Id);
            }
        }
    }

    /// <summary>
    /// An action matches when its TileId equals the tile id string. When TileId is blank, the
    /// action matches if its EntityId equals the tile id string.
    /// </summary>
    private void AddTriggerIdsMatchingTileTarget(string tileId, HashSet<string> triggerIds)
    {
        if (string.IsNullOrWhiteSpace(tileId))
        {
            return;
        }

        foreach (var trigger in _data.Triggers.Triggers)
        {
            if (string.IsNullOrWhiteSpace(trigger.Id))
            {
                continue;
            }

            var hasTileTarget = trigger.Actions.Any(action =>
                string.Equals(action.TileId, tileId, StringComparison.OrdinalIgnoreCase)
                || (string.IsNullOrWhiteSpace(action.TileId) && string.Equals(action.EntityId, tileId, StringComparison.OrdinalIgnoreCase)));
            if (hasTileTarget)
            {
                triggerIds.Add(trigger.Id);
            }
        }
    }

    /// <summary>
    /// Gives the submenu rectangle only while the menu is open and its triggers row is enabled. It
    /// builds the rectangle from the same layout as the click handler.
    /// </summary>
    private bool TryGetTileTriggersSubmenuRect(out Rectangle submenuRect)
    {
        submenuRect = Rectangle.Empty;
        if (!_tileContextMenuOpen)
        {
            return false;
        }

        var entries = BuildTileContextMenuEntries();
        if (entries.Count == 0)
        {
            return false;
        }

        var triggerIndex = entries.FindIndex(e => e.Action == TileContextMenuAction.TriggersInfo && e.Enabled);
        if (triggerIndex < 0)
        {
            return false;
        }

        var triggers = BuildContextMenuAssociatedTriggers()
            .Select(t => t.Label)
            .ToList();
        if (triggers.Count == 0)
        {
            return false;
        }

        var contextRect = GetTileContextMenuRect(entries);
        var triggerRowRect = GetTileContextMenuItemRect(contextRect, triggerIndex);
        submenuRect = GetTileTriggersSubmenuRect(triggerRowRect, triggers);
        return true;
    }

    /// <summary>
    /// The width is at least 120, or the widest measured label plus 12. The height is 18 per label
    /// plus 12; three labels give 66.
    /// </summary>
    private Rectangle GetTileTriggersSubmenuRect(Rectangle triggerRowRect, IReadOnlyList<string> triggerLabels)
    {
        var maxWidth = 120;
        foreach (var label in triggerLabels)
        {
            if (TryMeasureEditorText(label, out var size))
            {
                maxWidth = Math.Max(maxWidth, size.X + 12);
            }
        }

        var height = triggerLabels.Count * 18 + 12;
        // The submenu is placed 2 pixels right of the triggers row and 6 pixels above it, so with
        // the 6-pixel padding its first label lines up with the row.
        var desiredX = triggerRowRect.Right + 2;
        var desiredY = triggerRowRect.Y - 6;
        // Math.Max(0, …) keeps the clamp's upper bound from falling below zero on a small virtual
        // screen, where Math.Clamp would throw. The menu is pinned at 0 instead.
        var maxX = Math.Max(0, _vr.VirtualWidth - maxWidth);
        var maxY = Math.Max(0, _vr.VirtualHeight - height);
        var x = Math.Clamp(desiredX, 0, maxX);
        var y = Math.Clamp(desiredY, 0, maxY);
        return new Rectangle(x, y, maxWidth, height);
    }

    /// <summary>
    /// Does not check whether the menu is open; its caller does. It returns true for any click
    /// inside the submenu, padding included, and the caller then closes the menu.
    /// </summary>
    private bool TryHandleTileTriggersSubmenuClick(Point pos, Room room)
    {
        var entries = BuildTileContextMenuEntries();
        if (entries.Count == 0)
        {
            return false;
        }

        var triggerIndex = entries.FindIndex(e => e.Action == TileContextMenuAction.TriggersInfo && e.Enabled);
        if (triggerIndex < 0)
        {
            return false;
        }

        var triggers = BuildContextMenuAssociatedTriggers();
        if (triggers.Count == 0)
        {
            return false;
        }

        var contextRect = GetTileContextMenuRect(entries);
        var triggerRowRect = GetTileContextMenuItemRect(contextRect, triggerIndex);
        var submenuRect = GetTileTriggersSubmenuRect(
            triggerRowRect,
            triggers.Select(t => t.Label).ToList());
        if (!submenuRect.Contains(pos))
        {
            return false;
        }

        const int lineHeight = 18;
        const int padding = 6;
        // With the submenu at y=200, a click at y=230 gives (230-200-6)/18 = 1, the second trigger
        // in label order.
        var entryIndex = (pos.Y - submenuRect.Y - padding) / lineHeight;
        if (entryIndex < 0 || entryIndex >= triggers.Count)
        {
            return true;
        }

        FocusTriggerInEditor(triggers[entryIndex].TriggerId);
        return true;
    }

    /// <summary>
    /// Makes the trigger editor window visible and brings it to the front. It then selects the
    /// trigger there and saves editor data only if something changed. It does nothing for a blank
    /// id or when no trigger editor exists.
    /// </summary>
    private void FocusTriggerInEditor(string triggerId)
    {
        if (string.IsNullOrWhiteSpace(triggerId) || _triggerEditor == null)
        {
            return;
        }

        _visibleWindows.Add(EditorWindowKind.TriggerEditor);
        BringWindowToFront(EditorWindowKind.TriggerEditor);
        _triggerEditor.SelectTriggerById(_data.Triggers, triggerId, BuildTriggerEditorLists());
        SaveEditorDataIfChanged();
    }

    /// <summary>
    /// The menu is anchored at the right-click screen point and clamped to stay on the virtual
    /// screen. With a virtual width of 640, a menu 150 wide opened at x=600 moves to x=490.
    /// </summary>
    private Rectangle GetTileContextMenuRect(IReadOnlyList<TileContextMenuEntry> entries)
    {
        var maxWidth = TileContextMenuMinWidth;
        foreach (var entry in entries)
        {
            if (TryMeasureEditorText(entry.Label, out var size))
            {
                maxWidth = Math.Max(maxWidth, size.X + 12);
            }
        }

        var height = entries.Count * TileContextMenuRowHeight + 12;
        var maxX = Math.Max(0, _vr.VirtualWidth - maxWidth);
        var maxY = Math.Max(0, _vr.VirtualHeight - height);
        var x = Math.Clamp(_tileContextMenuPos.X, 0, maxX);
        var y = Math.Clamp(_tileContextMenuPos.Y, 0, maxY);
        return new Rectangle(x, y, maxWidth, height);
    }
}
