/*
 * Editor code for the right-click context menu on tiles, items and animated entities, the
 * tilesheet dropdown with its hover preview grid, the draggable tile info panel and the cloud
 * tilesheet setting. The context menu keeps its targets in the _tileContextMenu* fields: the
 * right-click handler fills them, the click handler maps a point to an entry and runs
 * ApplyTileContextMenuAction, and CloseTileContextMenu clears them. BuildTileContextMenuEntries is
 * called again on every draw and click, so enabled flags follow the targets' current lock,
 * modifiable and group state. The dropdown geometry methods build on each other: the list sits
 * below the button and the preview beside the list, so changing one size moves the others. Most
 * sizes come from measuring editor text, with fixed minimums when measuring fails.
 */
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Path = System.IO.Path;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using Directory = System.IO.Directory;
using FileStream = System.IO.Stream;
using StreamWriter = System.IO.StreamWriter;
using StringWriter = System.IO.StringWriter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework.Audio;
using Selvador.Entities;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.IO;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Accepts exactly six hex digits with no leading '#', read as RR GG BB; for example
        /// "FF8000" gives 255, 128, 0 with full alpha. On any failure color stays White and false
        /// is returned. HexNumber also allows surrounding white space, so a slice such as " F"
        /// parses too.
        /// </summary>
        private static bool TryParseRgbHex(string text, out Color color)
        {
            color = Color.White;
            if (string.IsNullOrWhiteSpace(text) || text.Length != 6)
                return false;

            if (!int.TryParse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r))
                return false;
            if (!int.TryParse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g))
                return false;
            if (!int.TryParse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                return false;

            color = new Color(r, g, b);
            return true;
        }

        private string GetCloudTilesheetLabel()
        {
            // A blank or empty setting is shown as "None" instead of an empty label.
            if (string.IsNullOrWhiteSpace(_data.Settings.CloudTilesheet))
                return "None";
            return _data.Settings.CloudTilesheet;
        }

        private List<string> BuildCloudTilesheetOptions()
        {
            // Index 0 is the empty string, which stands for no cloud tilesheet; every editor
            // source follows in its stored order.
            var options = new List<string> { string.Empty };
            foreach (var source in _editorSources)
                options.Add(source);
            return options;
        }

        private bool AdjustCloudTilesheet(int delta)
        {
            var options = BuildCloudTilesheetOptions();
            if (options.Count == 0)
                return false;

            // A null setting counts as the empty entry; matching ignores case, and a stored value
            // not in the list falls back to index 0.
            var current = _data.Settings.CloudTilesheet ?? string.Empty;
            var currentIndex = options.FindIndex(s => s.Equals(current, StringComparison.OrdinalIgnoreCase));
            if (currentIndex < 0)
                currentIndex = 0;

            // Adding Count before the modulo lets a step of -1 wrap: with 4 options and current
            // index 0, (0 - 1 + 4) % 4 = 3, the last source.
            var nextIndex = (currentIndex + delta + options.Count) % options.Count;
            // With no editor sources there is one option, so any step lands on the same index;
            // then nothing is saved and false is returned.
            if (nextIndex == currentIndex)
                return false;

            _data.Settings.CloudTilesheet = options[nextIndex];
            SaveGameData();

            // The current room's layer 2 collision mask and cloud mask are invalidated so they do
            // not keep values computed from the previous tilesheet.
            if (_world != null)
            {
                _world.CurrentRoom.InvalidateLayer2CollisionMask();
                _world.CurrentRoom.InvalidateCloudMask();
            }

            return true;
        }

        /// <summary>
        /// Clearing every target and the room-position flag means a later build finds no object, so
        /// no action can run against a stale target.
        /// </summary>
        private void CloseTileContextMenu()
        {
            _tileContextMenuOpen = false;
            _tileContextMenuTile = null;
            _tileContextMenuItem = null;
            _tileContextMenuAnimatedEntity = null;
            _tileContextMenuGroup = null;
            _tileContextMenuHasRoomPos = false;
        }

        private bool TryHandleTileContextMenuRightClick(Room room, Point pos, bool mouseOverUi, MouseState mouse)
        {
            // A right-click inside an open menu closes it and is consumed, so it does not also
            // select whatever lies under the menu.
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

            // Right-clicks over other editor UI, or outside the room, are left for other handlers.
            if (mouseOverUi)
                return false;
            if (!TryGetMouseWorldPosition(mouse, room, out var worldPos))
                return false;
            if (!TryGetPositionInRoom(room, worldPos, out var roomPos))
                return false;

            var roomPos0 = EditorToRoomPosition(roomPos);
            var stackTiles = GetTilesAtPositionForSelection(room, roomPos0);
            var tile = stackTiles.Count > 0 ? stackTiles[0] : null;
            // Tiles are checked first; the animated entity and the item are only looked up when no
            // tile is at the spot, and both may be found together.
            var animatedEntity = tile == null ? GetAnimatedEntityAtPosition(room, roomPos0) : null;
            var item = tile == null ? GetItemAtPosition(room, roomPos0) : null;
            // With nothing under the cursor the menu still opens when either clipboard holds
            // something, so only Paste can be enabled; otherwise the click falls through.
            if (tile == null && animatedEntity == null && item == null)
            {
                if (_tileClipboardTiles.Count == 0 && _animatedEntityClipboard == null)
                    return false;
            }

            // Right-clicking an object also selects it, replacing any group or other selection;
            // when nothing is hit the earlier selection is kept. An animated entity wins the
            // selection over an item at the same spot, though both are stored as menu targets.
            if (tile != null)
            {
                _selectedTile = tile;
                _selectedGroup = null;
                _selectedItem = null;
                _selectedAnimatedEntity = null;
                _selectionStack = stackTiles;
                // The whole stack under the cursor becomes the selection stack, with the index on
                // the chosen tile, which is its first entry.
                _selectionStackIndex = stackTiles.IndexOf(tile);
                _selectedTileDragOffset = new Vector2(float.MinValue, float.MinValue);
                _tileInfoScroll = 0;

                // The tool switches to match the tile's kind. A Bezier tile gets its defaults
                // ensured and its first point selected, or -1 when it has none; for every kind any
                // Bezier handle drag in progress is cancelled.
                _editorTileTool = GetEditorToolForTile(_selectedTile);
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
            else if (animatedEntity != null)
            {
                _selectedAnimatedEntity = animatedEntity;
                _selectedTile = null;
                _selectedItem = null;
                _selectedGroup = null;
                ClearTileSelectionState();
            }
            else if (item != null)
            {
                _selectedItem = item;
                _selectedTile = null;
                _selectedAnimatedEntity = null;
                _selectedGroup = null;
                ClearTileSelectionState();
            }

            _tileContextMenuTile = tile;
            _tileContextMenuItem = item;
            _tileContextMenuAnimatedEntity = animatedEntity;
            _tileContextMenuGroup = null;
            // The screen point, used to place the menu, and the room point are both recorded
            // before the menu is marked open.
            _tileContextMenuPos = pos;
            _tileContextMenuRoomPos = roomPos0;
            _tileContextMenuHasRoomPos = true;
            _tileContextMenuOpen = true;
            return true;
        }

        private bool TryHandleTileContextMenuClick(Point pos, Room room, MouseState mouse)
        {
            if (!_tileContextMenuOpen)
                return false;

            var entries = BuildTileContextMenuEntries();
            if (entries.Count == 0)
                return false;

            var menuRect = GetTileContextMenuRect(entries);
            if (!menuRect.Contains(pos))
                return false;

            // Entries sit 18 pixels apart below a 6 pixel top pad: with the menu at y 100, a click
            // at y 130 gives (130 - 106) / 18 = 1, the second entry. Integer division truncates
            // toward zero, so a click in the top pad also gives 0, and one in the bottom pad gives
            // Count and is ignored.
            var itemIndex = (pos.Y - menuRect.Y - 6) / 18;
            if (itemIndex >= 0 && itemIndex < entries.Count)
            {
                var entry = entries[itemIndex];
                // A disabled entry does nothing, but the click is still consumed and the menu
                // closes.
                if (entry.Enabled)
                    ApplyTileContextMenuAction(entry.Action, room, mouse);
            }

            CloseTileContextMenu();
            return true;
        }

        private void ApplyTileContextMenuAction(TileContextMenuAction action, Room room, MouseState mouse)
        {
            // Copy, Ungroup, lock, modifiable and lighting actions act on the targets stored by
            // the right-click handler; the ordering and Group actions call methods that take only
            // the room.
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
                // Targets are tried in the order tile, item, animated entity, group, and only the
                // first one found is copied.
                case TileContextMenuAction.Copy:
                    if (_tileContextMenuTile != null)
                        CopySelectedTile();
                    else if (_tileContextMenuItem != null)
                        CopyItem(_tileContextMenuItem);
                    else if (_tileContextMenuAnimatedEntity != null)
                        CopyAnimatedEntity(_tileContextMenuAnimatedEntity);
                    else if (_tileContextMenuGroup != null)
                        CopyGroup(_tileContextMenuGroup);
                    return;
                case TileContextMenuAction.Paste:
                    // An animated entity in the clipboard takes precedence over copied tiles when
                    // both are held.
                    if (_animatedEntityClipboard != null)
                        PasteAnimatedEntityAtContextPosition(room, mouse);
                    else
                        PasteTileAtContextPosition(room, mouse);
                    return;
                case TileContextMenuAction.Group:
                    GroupSelectedTiles(room);
                    return;
                case TileContextMenuAction.Ungroup:
                    if (_tileContextMenuTile != null)
                        UngroupTile(_tileContextMenuTile, room);
                    return;
                case TileContextMenuAction.Lock:
                    if (_tileContextMenuTile != null)
                        _tileContextMenuTile.Locked = true;
                    else if (_tileContextMenuItem != null)
                    {
                        // An item's lock is set on its entry in _data.Entities, found by Id, not
                        // on the context-menu object; if no entry has that Id nothing changes,
                        // though the room is still saved.
                        var item = _data.Entities.FirstOrDefault(e => e.Id == _tileContextMenuItem.Id);
                        if (item != null)
                            item.Locked = true;
                    }
                    else if (_tileContextMenuAnimatedEntity != null)
                        _tileContextMenuAnimatedEntity.Data.Locked = true;
                    else if (_tileContextMenuGroup != null)
                        _tileContextMenuGroup.Locked = true;
                    // The change is written at once through SaveCurrentRoomMap and the dirty flag
                    // ends false; Unlock and the tile-only actions below write the same way.
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                    return;
                case TileContextMenuAction.Unlock:
                    if (_tileContextMenuTile != null)
                        _tileContextMenuTile.Locked = false;
                    else if (_tileContextMenuItem != null)
                    {
                        var item = _data.Entities.FirstOrDefault(e => e.Id == _tileContextMenuItem.Id);
                        if (item != null)
                            item.Locked = false;
                    }
                    else if (_tileContextMenuAnimatedEntity != null)
                        _tileContextMenuAnimatedEntity.Data.Locked = false;
                    else if (_tileContextMenuGroup != null)
                        _tileContextMenuGroup.Locked = false;
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                    return;
                // The modifiable and lighting actions apply only to a tile target; without one
                // they return without saving.
                case TileContextMenuAction.SetModifiable:
                    if (_tileContextMenuTile != null)
                    {
                        _tileContextMenuTile.Modifiable = true;
                        _editorDirty = true;
                        SaveCurrentRoomMap(room);
                        _editorDirty = false;
                        return;
                    }
                    return;
                case TileContextMenuAction.ClearModifiable:
                    if (_tileContextMenuTile != null)
                    {
                        _tileContextMenuTile.Modifiable = false;
                        _editorDirty = true;
                        SaveCurrentRoomMap(room);
                        _editorDirty = false;
                        return;
                    }
                    return;
                case TileContextMenuAction.SetDarken:
                    if (_tileContextMenuTile != null)
                    {
                        _tileContextMenuTile.LightingMode = LightingMode.Darken;
                        _editorDirty = true;
                        SaveCurrentRoomMap(room);
                        _editorDirty = false;
                        return;
                    }
                    return;
                case TileContextMenuAction.SetLighten:
                    if (_tileContextMenuTile != null)
                    {
                        _tileContextMenuTile.LightingMode = LightingMode.Lighten;
                        _editorDirty = true;
                        SaveCurrentRoomMap(room);
                        _editorDirty = false;
                        return;
                    }
                    return;
                case TileContextMenuAction.SetLightingNone:
                    if (_tileContextMenuTile != null)
                    {
                        _tileContextMenuTile.LightingMode = LightingMode.None;
                        _editorDirty = true;
                        SaveCurrentRoomMap(room);
                        _editorDirty = false;
                        return;
                    }
                    return;
                case TileContextMenuAction.ShowTilesheet:
                    // Its entry is enabled only when TryGetTileSprite finds a sprite for the tile
                    // target.
                    OpenTilesheetForTile(_tileContextMenuTile);
                    return;
                case TileContextMenuAction.Rename:
                    StartOutlinerRenaming(null, -1);
                    return;
            }
        }

        private List<TileContextMenuEntry> BuildTileContextMenuEntries()
        {
            var hasTile = _tileContextMenuTile != null;
            var hasItem = _tileContextMenuItem != null;
            var hasAnimatedEntity = _tileContextMenuAnimatedEntity != null;
            var hasGroup = _tileContextMenuGroup != null;
            var hasOutlinerObject = hasTile || hasItem || hasAnimatedEntity || hasGroup;
            var canPaste = _tileClipboardTiles.Count > 0 || _animatedEntityClipboard != null;
            // Grouping depends on a multi-selection of more than one tile, not on what was
            // right-clicked.
            var canGroup = HasMultiSelection() && _selectedTiles.Count > 1;
            // Ungroup is offered only for a tile that _tileToGroup maps to a group.
            var canUngroup = hasTile && _tileContextMenuTile != null && _tileToGroup.ContainsKey(_tileContextMenuTile);
            // Lighting modes are offered only for tiles whose layer group is 5.
            var canLighting = hasTile && _tileContextMenuTile != null && GetTileLayerGroup(_tileContextMenuTile) == 5;
            var tileModifiable = hasTile && _tileContextMenuTile != null && _tileContextMenuTile.Modifiable;
            // Lock state is read from the first target present, in the order tile, item, animated
            // entity, group; an item with no entry in _data.Entities counts as unlocked, so Lock
            // is offered for it.
            var objectLocked = false;
            if (hasTile && _tileContextMenuTile != null)
                objectLocked = _tileContextMenuTile.Locked;
            else if (hasItem && _tileContextMenuItem != null)
                objectLocked = _data.Entities.FirstOrDefault(e => e.Id == _tileContextMenuItem.Id)?.Locked ?? false;
            else if (hasAnimatedEntity && _tileContextMenuAnimatedEntity != null)
                objectLocked = _tileContextMenuAnimatedEntity.Data.Locked;
            else if (hasGroup && _tileContextMenuGroup != null)
                objectLocked = _tileContextMenuGroup.Locked;
            // With no target and nothing to paste the list is empty, which makes the click handler
            // ignore clicks and DrawTileContextMenu close the menu.
            if (!hasOutlinerObject && !canPaste)
                return new List<TileContextMenuEntry>();

            var entries = new List<TileContextMenuEntry>(TileContextMenuItems.Length);
            // Every entry from TileContextMenuItems is listed in that order whether enabled or
            // not, so positions stay fixed and disabled ones are only dimmed.
            foreach (var (action, label) in TileContextMenuItems)
            {
                // Lock and Unlock, and SetModifiable and ClearModifiable, take opposite
                // conditions, so at most one of each pair is enabled. Any action not named here is
                // listed disabled.
                var enabled = action switch
                {
                    TileContextMenuAction.Paste => canPaste,
                    TileContextMenuAction.Copy => hasOutlinerObject,
                    TileContextMenuAction.SendToBack => hasTile,
                    TileContextMenuAction.BringToFront => hasTile,
                    TileContextMenuAction.SendBackward => hasTile,
                    TileContextMenuAction.BringForward => hasTile,
                    TileContextMenuAction.Group => canGroup,
                    TileContextMenuAction.Ungroup => canUngroup,
                    TileContextMenuAction.Lock => hasOutlinerObject && !objectLocked,
                    TileContextMenuAction.Unlock => hasOutlinerObject && objectLocked,
                    TileContextMenuAction.SetModifiable => hasTile && !tileModifiable,
                    TileContextMenuAction.ClearModifiable => hasTile && tileModifiable,
                    TileContextMenuAction.SetDarken => canLighting,
                    TileContextMenuAction.SetLighten => canLighting,
                    TileContextMenuAction.SetLightingNone => canLighting,
                    TileContextMenuAction.ShowTilesheet => hasTile && _tileContextMenuTile != null && TryGetTileSprite(_tileContextMenuTile, out _),
                    TileContextMenuAction.Rename => hasOutlinerObject,
                    _ => false
                };

                entries.Add(new TileContextMenuEntry(label, action, enabled));
            }

            return entries;
        }

        private Rectangle GetTileContextMenuRect(IReadOnlyList<TileContextMenuEntry> entries)
        {
            // Width starts at 120 and grows to the widest measured label plus 12; a label that
            // cannot be measured does not widen it.
            var labelWidth = 120;
            foreach (var entry in entries)
            {
                if (TryMeasureEditorText(entry.Label, out var size))
                    labelWidth = Math.Max(labelWidth, size.X + 12);
            }

            // Each entry takes 18 pixels plus 12 of padding in total; 18 entries give 18 * 18 + 12
            // = 336.
            var height = entries.Count * 18 + 12;
            // The menu is clamped onto the virtual screen: with a virtual width of 640, a 150 wide
            // menu opened at x 600 lands at 640 - 150 = 490. A menu larger than the screen is
            // pinned to the left or top edge.
            var maxX = Math.Max(0, _vr.VirtualWidth - labelWidth);
            var maxY = Math.Max(0, _vr.VirtualHeight - height);
            var x = Math.Clamp(_tileContextMenuPos.X, 0, maxX);
            var y = Math.Clamp(_tileContextMenuPos.Y, 0, maxY);
            return new Rectangle(x, y, labelWidth, height);
        }

        private void DrawTileContextMenu()
        {
            // Nothing is drawn without the one-pixel texture.
            if (!_tileContextMenuOpen || _pixel == null)
                return;

            var entries = BuildTileContextMenuEntries();
            if (entries.Count == 0)
            {
                CloseTileContextMenu();
                return;
            }

            var menuRect = GetTileContextMenuRect(entries);
            _spriteBatch.Draw(_pixel, menuRect, Color.Black * 0.9f);
            DrawRectOutline(menuRect, Color.White * 0.6f);

            // Hover is read directly from the current mouse state here, not from the point given
            // to the click handlers.
            var mouse = Mouse.GetState();
            var hasMouse = TryGetMouseVirtualPosition(mouse, out var mousePos);

            for (var i = 0; i < entries.Count; i++)
            {
                var itemRect = GetTileContextMenuItemRect(menuRect, i);
                // Only enabled entries highlight under the mouse; disabled labels are drawn at 45
                // percent opacity.
                if (hasMouse && itemRect.Contains(mousePos))
                {
                    if (entries[i].Enabled)
                        _spriteBatch.Draw(_pixel, itemRect, Color.White * 0.15f);
                }

                var textColor = entries[i].Enabled ? Color.White : Color.White * 0.45f;
                DrawEditorText(entries[i].Label, new Vector2(itemRect.X + 2, itemRect.Y + 2), textColor);
            }
        }

        private bool TryGetTilesPreviewSprite(Point pos, out SpriteDefinition sprite)
        {
            sprite = null;
            // A closed preview, a missing source or a source without sprites finds nothing.
            if (!_tilesPreviewOpen || _tilesPreviewSource == null)
                return false;

            if (!_editorSpritesBySource.TryGetValue(_tilesPreviewSource, out var sprites) || sprites.Count == 0)
                return false;

            var previewRect = GetTilesPreviewRect();
            if (!previewRect.Contains(pos))
                return false;

            var contentRect = GetTilesPreviewContentRect(previewRect);
            if (!contentRect.Contains(pos))
                return false;

            // Cells run left to right in rows of cellSize, shifted by the scroll: with cell 32 and
            // content width 200 (6 columns), a point 70 right and 40 below the content corner at
            // scroll 64 gives column 2, row (40 + 64) / 32 = 3, index 3 * 6 + 2 = 20.
            var cellSize = GetPaletteCellSize(_tilesPreviewSource);
            // At least one column is used even when a cell is wider than the content area.
            var columns = Math.Max(1, contentRect.Width / cellSize);
            var localX = pos.X - contentRect.X;
            var localY = (pos.Y - contentRect.Y) + _tilesPreviewScroll;
            var col = localX / cellSize;
            var row = localY / cellSize;
            var index = row * columns + col;
            // Points past the last sprite, in the empty end of the final row, find nothing.
            if (index < 0 || index >= sprites.Count)
                return false;

            sprite = sprites[index];
            return true;
        }
        
        private bool TryHandleTileInfoDrag(Point pos, MouseState mouse, MouseState prevMouse, bool justPressed)
        {
            var panelRect = GetTileInfoPanelRect();
            var headerRect = new Rectangle(panelRect.X, panelRect.Y, panelRect.Width, PaletteHeaderHeight);
            // A press on the header starts a drag, recording the mouse and the panel bounds at
            // that moment.
            if (justPressed && headerRect.Contains(pos))
            {
                _tileInfoDragging = true;
                _tileInfoDragStartMouse = new Point(mouse.X, mouse.Y);
                _tileInfoDragStartBounds = panelRect;
                return true;
            }

            if (_tileInfoDragging)
            {
                // Releasing the button ends the drag, and the release is still consumed.
                if (mouse.LeftButton == ButtonState.Released)
                {
                    _tileInfoDragging = false;
                    return true;
                }

                // The offset is measured from the drag start rather than the previous frame, so
                // the panel follows the mouse without accumulating error. Only left and top are
                // clamped to 0; the panel can move past the right or bottom edge.
                var dx = mouse.X - _tileInfoDragStartMouse.X;
                var dy = mouse.Y - _tileInfoDragStartMouse.Y;
                var newX = Math.Max(0, _tileInfoDragStartBounds.X + dx);
                var newY = Math.Max(0, _tileInfoDragStartBounds.Y + dy);
                _tileInfoPanelX = newX;
                _tileInfoPanelY = newY;
                // Every dragged frame flags editor data as changed, so the new position counts as
                // an unsaved edit.
                _editorDataDirty = true;
                return true;
            }

            return false;
        }

        private Rectangle GetTilesDropdownButtonRect()
        {
            // The button sits at the fixed point (6, 4) and is 4 pixels taller than a list row.
            var height = GetTilesDropdownRowHeight() + 4;
            var width = GetTilesDropdownButtonWidth();
            return new Rectangle(6, 4, width, height);
        }

        private Rectangle GetTilesDropdownListRect()
        {
            var width = GetTilesDropdownListWidth();
            var rowHeight = GetTilesDropdownRowHeight();
            // Height is rows plus 12 of padding, capped at 260: 10 sources at row height 22 give
            // 232, while 15 give 342 and are cut to 260.
            var height = Math.Min(260, rowHeight * _editorSources.Count + 12);
            var button = GetTilesDropdownButtonRect();
            return new Rectangle(button.X, button.Bottom + 2, width, height);
        }

        private int GetTilesDropdownButtonWidth()
        {
            if (!TryMeasureEditorText("Tiles", out var size))
                return 140;

            // Width is at least 140, or the measured "Tiles" text plus one header height.
            return Math.Max(140, size.X + PaletteHeaderHeight);
        }

        private int GetTilesDropdownListWidth()
        {
            var widest = 0;
            foreach (var source in _editorSources)
            {
                if (TryMeasureEditorText(source, out var size))
                    widest = Math.Max(widest, size.X);
            }

            return Math.Max(140, widest + PaletteHeaderHeight);
        }

        private int GetTilesDropdownRowHeight()
        {
            // Measuring "Ag" gives a height spanning tall letters and descenders; the row is that
            // height plus 6, at most 64, or 18 when measuring fails.
            if (TryMeasureEditorText("Ag", out var size))
                return Math.Min(64, size.Y + 6);

            return Math.Min(64, 18);
        }

        private int GetTilesDropdownSafeAreaWidth()
        {
            return GetTilesDropdownListWidth() + 12;
        }

        private Rectangle GetTilesPreviewRect()
        {
            var listRect = GetTilesDropdownListRect();
            var previewX = listRect.Right + 6;
            var previewY = listRect.Y;
            var width = 260;
            var height = TilesPreviewHeight;
            // The preview opens 6 pixels right of the list; if that overflows the virtual width it
            // moves to the list's left side, but not past x 0.
            if (previewX + width > _vr.VirtualWidth)
                previewX = Math.Max(0, listRect.Left - width - 6);
            // If it overflows the bottom it is raised to end 2 pixels above the screen's bottom
            // edge, but never above y 66.
            if (previewY + height > _vr.VirtualHeight)
                previewY = Math.Max(66, _vr.VirtualHeight - height - 2);

            return new Rectangle(previewX, previewY, width, height);
        }

        private Rectangle GetTilesPreviewContentRect(Rectangle previewRect)
        {
            var inset = 6;
            var x = previewRect.X + inset;
            var y = previewRect.Y + PaletteHeaderHeight + inset;
            // The content area is inset 6 pixels inside the frame and below the header, kept at
            // least 1 pixel wide and tall, then shrunk by one more pixel on each side.
            var width = Math.Max(1, previewRect.Width - (inset * 2));
            var height = Math.Max(1, previewRect.Height - PaletteHeaderHeight - (inset * 2));
            var rect = new Rectangle(x, y, width, height);
            rect.Inflate(-1, -1);
            return rect;
        }
        
        private Rectangle GetTileInfoPanelRect()
        {
            int x;
            int y;
            // A negative stored coordinate means no saved position, and then the panel docks 8
            // pixels from the right edge at y 70, for example x = 640 - 240 - 8 = 392 on a 640
            // wide screen. Dragging clamps both to 0, so a dragged position is always used.
            if (_tileInfoPanelX >= 0 && _tileInfoPanelY >= 0)
            {
                x = _tileInfoPanelX;
                y = _tileInfoPanelY;
            }
            else
            {
                x = _vr.VirtualWidth - 240 - 8;
                y = 70;
            }
            return new Rectangle(x, y, 240, TileInfoPanelHeight);
        }

        private TileInfoPanelLayout BuildTileInfoPanelLayout(Rectangle panelRect)
        {
            const int paletteInset = 6;
            const int previewSize = 48;
            const int scrollHeight = OutlinerScrollThumbMinHeight;
            const int itemListGap = 4;
            const int scrollbarWidth = 12;
            const int textButtonHeight = OutlinerScrollThumbMinHeight;

            var header = new Rectangle(panelRect.X, panelRect.Y, panelRect.Width, PaletteHeaderHeight);
            var preview = new Rectangle(panelRect.X + paletteInset, header.Bottom + paletteInset, previewSize, previewSize);
            var itemListY = preview.Bottom + paletteInset;
            // The scrollbar column ends at the right inset; the item list column starts one
            // scrollbar width plus a 4 pixel gap further left.
            var itemListScrollX = panelRect.Right - paletteInset - scrollbarWidth;
            var itemListX = itemListScrollX - scrollbarWidth - itemListGap;
            // Two equal buttons share the bottom edge with 6 pixel insets: a 240 wide panel gives
            // each (240 - 18) / 2 = 111 pixels.
            var actionButtonW = (panelRect.Width - (paletteInset * 3)) / 2;
            var actionButtonY = panelRect.Bottom - paletteInset - textButtonHeight;
            var modStaticButton = new Rectangle(panelRect.X + paletteInset, actionButtonY, actionButtonW, textButtonHeight);
            var changeTextButton = new Rectangle(modStaticButton.Right + paletteInset, actionButtonY, actionButtonW, textButtonHeight);

            // The list's top, the minimum scroll thumb height and the scrollbar width become the
            // layout's row start, row height and button size, and the list and scrollbar x
            // positions become its minus and plus x, which is where GetRowMinus and GetRowPlus
            // place their square buttons.
            return new TileInfoPanelLayout(panelRect, header, preview, itemListY, scrollHeight, itemListX, itemListScrollX, scrollbarWidth, modStaticButton, changeTextButton);
        
        }
        
        private void UpdateTilesDropdownHover(Point pos)
        {
            // Hover is cleared on each call and set again only when the mouse is over a list item.
            _tilesDropdownHoverSource = null;
            // A closed dropdown closes the preview as well.
            if (!_tilesDropdownOpen)
            {
                _tilesPreviewOpen = false;
                _tilesPreviewSource = null;
                return;
            }

            var listRect = GetTilesDropdownListRect();
            var inList = listRect.Contains(pos);
            var previewRect = GetTilesPreviewRect();
            var inPreview = _tilesPreviewOpen && previewRect.Contains(pos);
            if (inList)
            {
                foreach (var (source, itemRect) in GetTilesDropdownItemLayout(listRect))
                {
                    if (!itemRect.Contains(pos))
                        continue;

                    _tilesDropdownHoverSource = source;
                    // Moving to another source resets the preview scroll; hovering the same source
                    // again, in any letter case, keeps it.
                    if (_tilesPreviewSource == null || !_tilesPreviewSource.Equals(source, StringComparison.OrdinalIgnoreCase))
                    {
                        _tilesPreviewSource = source;
                        _tilesPreviewScroll = 0;
                    }

                    _tilesPreviewOpen = true;
                    return;
                }
            }

            // Leaving the list keeps the preview open while the mouse is inside it, so the pointer
            // can cross from the list into the preview; anywhere else closes it.
            if (!inPreview)
            {
                _tilesPreviewOpen = false;
                _tilesPreviewSource = null;
            }
        }
        
        private bool TryScrollTilesPreview(Point pos, int wheelDelta)
        {
            if (!_tilesPreviewOpen || _tilesPreviewSource == null)
                return false;

            var previewRect = GetTilesPreviewRect();
            if (!previewRect.Contains(pos))
                return false;

            // Over a preview with no sprites the wheel is still consumed, but nothing scrolls.
            if (!_editorSpritesBySource.TryGetValue(_tilesPreviewSource, out var sprites) || sprites.Count == 0)
                return true;

            var contentRect = GetTilesPreviewContentRect(previewRect);
            var cellSize = GetPaletteCellSize(_tilesPreviewSource);
            var columns = Math.Max(1, contentRect.Width / cellSize);
            // The scroll limit is the full grid height less the visible height: 20 sprites in 6
            // columns make 4 rows of 32, 128 pixels, so with 100 visible maxScroll is 28.
            var rows = (int)Math.Ceiling(sprites.Count / (float)columns);
            var totalHeight = rows * cellSize;
            var maxScroll = Math.Max(0, totalHeight - contentRect.Height);
            // A positive wheel delta scrolls up by PaletteScrollStep and any other value scrolls
            // down, whatever its size; the result is then clamped.
            _tilesPreviewScroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
            _tilesPreviewScroll = Math.Clamp(_tilesPreviewScroll, 0, maxScroll);
            return true;
        }
        
    }
}
