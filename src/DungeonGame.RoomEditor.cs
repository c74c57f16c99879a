/*
 * Draws and edits the current room's title, turns each editor mouse click into entity, item or
 * tile selection, placement or a new lasso, and saves room tile maps and tile groups into the game
 * data. HandleRoomEditor hit-tests the click once and hands the resulting flags to the
 * animated-entity, item and tile editors, always in that order, before it tries a lasso. Saving
 * writes tile placements and groups to Data/game.json and records an undo snapshot. Loading groups
 * maps the saved tile indices back onto the room's tile list, so both sides must see the tiles in
 * the same order. Every way of changing rooms (neighbour moves, Ctrl+click on another room, the
 * player crossing an edge) goes through EnsureRoomExists, which builds a missing room from its map
 * data and refreshes the grid links.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Text.Json;
using Selvador.Data;
using Selvador.DialogueBubbles;
using Selvador.Entities;
using Selvador.UI;
using Selvador.World;



namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Draws the title row just under the tiles dropdown button. While editing, it shows the room
    /// label, the typed name, a blinking caret, a length counter and one button per language.
    /// Otherwise it shows the stored name, or a yellow prompt if there is none, followed by an Edit
    /// title button placed by GetRoomTitleEditButtonRect.
    /// </summary>
    private void DrawRoomTitle(Room room, GameTime gameTime)
    {
        // Nothing is drawn without the one-pixel texture, because the caret is drawn with it.
        if (_pixel == null) return;
        var plusRect = GetTilesDropdownButtonRect();
        int titleX = plusRect.X;
        int titleY = plusRect.Bottom + 4;
        GetTilesDropdownButtonWidth();
        int editButtonHeight = GetTilesDropdownRowHeight();
        int editButtonSpacing = 8;
        // The hit width starts at 50 px and grows to the measured label width plus 12 px of
        // padding; a 60 px label gives 72.
        int editButtonHitWidth = 50;
        if (TryMeasureEditorText("Edit title", out var editLabelSize))
            editButtonHitWidth = Math.Max(50, editLabelSize.X + 12);

        // Room ids are row-major on the grid. With GridWidth 10, id 23 is column 3, row 2, and the
        // label reads "Room (23: 3, 2) ". The trailing space keeps the name apart from the label.
        var roomX = room.Id % GridWidth;
        var roomY = room.Id / GridWidth;
        var roomLabel = $"Room ({room.Id}: {roomX}, {roomY}) ";
        var textPos = new Vector2(titleX + 6, titleY + 2);

        if (_roomNameEditing)
        {
            DrawEditorText(roomLabel, textPos, Color.White);
            if (TryMeasureEditorText(roomLabel, out var labelSize))
            {
                // The name is drawn right after the measured label, so it starts at titleX + 6 +
                // label width.
                var text = _roomNameText;
                DrawEditorText(text, new Vector2(titleX + 6 + labelSize.X, titleY + 2), GetEditorRoomTitleColor());

                // Blinking caret
                _roomNameCaretBlinkTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
                // The caret shows for 0.5 s and then hides for 0.5 s: the timer divided by 0.5 is
                // truncated and an even result shows it, so at 1.2 s (2) it is visible and at 0.7
                // s (1) it is hidden. Its x comes from measuring the text up to the caret, clamped
                // to the text length. Its height is at least 12 px, so the caret still shows at
                // position 0.
                if ((int)(_roomNameCaretBlinkTimer / RoomNameCaretBlinkInterval) % 2 == 0
                    && TryMeasureEditorText(text.Substring(0, Math.Min(_roomNameCaretPosition, text.Length)), out var caretSize))
                {
                    int caretX = titleX + 6 + labelSize.X + caretSize.X;
                    _spriteBatch.Draw(_pixel, new Rectangle(caretX, titleY + 2, 1, Math.Max(12, caretSize.Y)), Color.White);
                }

                // Length counter
                var lengthText = $"{_roomNameText.Length}/64";
                if (TryMeasureEditorText(text, out var textSize))
                {
                    int lengthX = titleX + 6 + labelSize.X + textSize.X + OutlinerScrollThumbMinHeight;
                    DrawEditorText(lengthText, new Vector2(lengthX, titleY + 2), Color.Gray);
                }
            }

            // Language selector buttons
            int langY = titleY + 20;
            int langX = titleX + 6;
            var languages = Selvador.UI.PauseMenu.GameOptionsData.SupportedLanguages;
            var languageLabels = new[] { "EN", "FR", "DE", "ES", "IT" };
            for (int i = 0; i < languages.Length && i < languageLabels.Length; i++)
            {
                var buttonRect = new Rectangle(langX + i * 26, langY, PaletteScrollStep, 18);
                bool selected = string.Equals(_roomNameEditLanguage, languages[i], StringComparison.OrdinalIgnoreCase);
                DrawSmallButton(buttonRect, languageLabels[i], selected);
            }
        }
        else
        {
            // A whitespace-only name counts as unset and gets the yellow prompt.
            if (string.IsNullOrWhiteSpace(room.Name))
            {
                DrawEditorText(roomLabel + "<no room name defined, click to set one>", textPos, Color.Yellow);
            }
            else
            {
                DrawEditorText(roomLabel, textPos, Color.White);
                if (TryMeasureEditorText(roomLabel, out var labelSize))
                {
                    DrawEditorText(room.Name, new Vector2(titleX + 6 + labelSize.X, titleY + 2), GetEditorRoomTitleColor());
                }
            }

            // The button is placed by the same helper that lays it out from the drawn text. When
            // measuring fails it returns null and no button is drawn.
            var editRect = GetRoomTitleEditButtonRect(room, titleX, titleY, editButtonHitWidth,
                editButtonHeight, editButtonSpacing);
            if (editRect.HasValue)
            {
                DrawSmallButton(editRect.Value, "Edit title");
            }
        }
    }
    /// <summary>
    /// Rebuilds the same label text that DrawRoomTitle draws and places the button right after it,
    /// spacing px further, on row y. The prompt string here must match the drawn one character for
    /// character, or the button and the text will not line up. It returns null whenever the editor
    /// text cannot be measured.
    /// </summary>
    private Rectangle? GetRoomTitleEditButtonRect(
        Room room,
        int x,
        int y,
        int editButtonWidth,
        int editButtonHeight,
        int editButtonSpacing)
    {
        var roomX = room.Id % GridWidth;
        var roomY = room.Id / GridWidth;
        var roomLabel = $"Room ({room.Id}: {roomX}, {roomY}) ";

        if (string.IsNullOrWhiteSpace(room.Name))
        {
            var suffix = roomLabel + "<no room name defined, click to set one>";
            if (TryMeasureEditorText(suffix, out var suffixSize))
            {
                return new Rectangle(
                    x + 6 + suffixSize.X + editButtonSpacing,
                    y,
                    editButtonWidth,
                    editButtonHeight);
            }

            return null;
        }

        if (TryMeasureEditorText(roomLabel, out var roomLabelSize) &&
            TryMeasureEditorText(room.Name, out var titleSize))
        {
            return new Rectangle(
                x + 6 + roomLabelSize.X + titleSize.X + editButtonSpacing,
                y,
                editButtonWidth,
                editButtonHeight);
        }

        return null;
    }
    /// <summary>
    /// Checks in priority order: place mode in the animated entity editor wins, then any active
    /// tile tool, then a selected sprite whose source is "items" (case-insensitive) means Item.
    /// Every other case, including no selection at all, falls back to Tile.
    /// </summary>
    private RoomPlacementKind GetRoomPlacementKind()
    {
        if (_animatedEntityEditor != null && _animatedEntityEditor.PlaceMode)
            return RoomPlacementKind.AnimatedEntity;
        if (_editorTileTool != EditorTileTool.Sprite)
            return RoomPlacementKind.Tile;
        if (_editorSelectedSprite != null
            && _editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase))
            return RoomPlacementKind.Item;
        return RoomPlacementKind.Tile;
    }
/// <summary>
/// Grows the rectangle by margin on every side; (10, 10, 4, 4) with margin 3 becomes (7, 7, 10,
/// 10).
/// </summary>
private static Rectangle InflateRect(Rectangle r, int margin)
    {
        return new Rectangle(r.X - margin, r.Y - margin, r.Width + 2 * margin, r.Height + 2 * margin);
    }
/// <summary>
/// Handles the room editor's mouse input for one frame, in this order: placement drag, UI checks,
/// guard reset, mapping the mouse into the world, Ctrl+click navigation to another room,
/// hit-testing, tile handle test, mode flags, the three sub-editors, and finally the lasso.
/// </summary>
private void HandleRoomEditor(
        Room room,
        MouseState mouse,
        KeyboardState keyboard,
        bool mouseOverUi,
        bool uiClickConsumed)
    {
        // An active placement drag is handled before the UI checks, so it keeps working while the
        // mouse is over UI. When the drag handles the frame, nothing else runs.
        if (_placementDragActive && HandlePlacementDrag(room, mouse))
            return;

        if (mouseOverUi || uiClickConsumed || _uiMouseCapture)
            return;

        // Reset per-frame guards
        _tileHandleClickConsumed = false;
        _ctrlClickHandled = false;

        if (!TryGetMouseWorldPosition(mouse, room, out var mouseWorldPosition))
            return;

        // A click is a press edge only (pressed now, released last frame), so holding the button
        // never repeats a click.
        var leftClick = mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released;

        // === VOID CLICK: Ctrl+Click on empty space in another room navigates to it ===
        {
            bool ctrlDown = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl);
            // Ctrl+click moves to another room only when the clicked spot in that room holds no
            // animated entity, item or tile. Clicks on content fall through to normal handling.
            // Unsaved edits are saved first, and all selection and bezier state is reset so
            // nothing from the old room stays selected.
            if (leftClick && ctrlDown && _world != null)
            {
                if (TryGetRoomAtWorldPosition(mouseWorldPosition, out var clickedId, out var clickedPosInRoom) && clickedId != room.Id)
                {
                    EnsureRoomExists(clickedId, room.PixelWidth, room.PixelHeight, addToData: false);
                    if (_world.TryGetRoom(clickedId, out var targetRoom))
                    {
                        // The clicked room position goes through the same editor-to-room mapping
                        // used for hit tests in the current room.
                        var clickedPosForVoid = EditorToRoomPosition(clickedPosInRoom);
                        if (GetAnimatedEntityAtPosition(targetRoom, clickedPosForVoid) == null
                            && GetItemAtPosition(targetRoom, clickedPosForVoid) == null
                            && GetTilesAtPositionForSelection(targetRoom, clickedPosForVoid).Count == 0)
                        {
                            if (_editorDirty)
                            {
                                SaveCurrentRoomMap(room);
                                _editorDirty = false;
                            }
                            _world.SetCurrentRoom(clickedId);
                            _lastRoomId = clickedId;
                            _layer1NeedsCache = true;
                            _editorDirty = false;
                            _selectedTile = null;
                            _selectionStack.Clear();
                            _tileInfoScroll = 0;
                            _selectedBezierPointIndex = -1;
                            _bezierHandleMode = BezierHandleMode.None;
                            _bezierDragging = false;
                            ClearRoomSelection();
                            return;
                        }
                    }
                }
            }
        }

        // Hit-test entities/tiles at mouse click position in EditorToRoomSpace
        AnimatedEntity? children = null;
        // The hit test goes in priority order: animated entity, then item only if no entity was
        // hit, then tiles only if neither was hit. So at most one of the three results is set.
        ItemEntity? itemChildrenForCurrentTile = null;
        bool tilesClickedAtPosition = false;
        if (leftClick && TryGetPositionInRoom(room, mouseWorldPosition, out var posInRoom))
        {
            var editorLocalPos = EditorToRoomPosition(posInRoom);
            children = GetAnimatedEntityAtPosition(room, editorLocalPos);
            if (children == null)
                itemChildrenForCurrentTile = GetItemAtPosition(room, editorLocalPos);
            if (children == null && itemChildrenForCurrentTile == null)
                tilesClickedAtPosition = GetTilesAtPositionForSelection(room, editorLocalPos).Count > 0;
        }

        // === ALL TILE HANDLE HIT-TESTING: do once here ===
        if (leftClick && _selectedTile != null && !mouseOverUi && !uiClickConsumed
            && TryGetMouseVirtualPosition(mouse, out var virtualMouse))
        {
            var editorDrawOffset = GetRoomDrawOffset(room);
            var editorOrigin = GetEditorRoomOrigin(room, _editorZoom);
            if (TryGetTileSprite(_selectedTile, out var editorHandleSprite)
                || _selectedTile.Kind != default)
            {
                if (TryGetTileScreenHandleRects(
                        _selectedTile, editorHandleSprite, editorDrawOffset, editorOrigin,
                        out var move, out var scaleX, out var scaleY, out var scaleUniform, out var rotate, out var anchor))
                {
                    // Inflate each handle by 3px for a comfortable grab zone
                    if (InflateRect(rotate, 3).Contains(virtualMouse)
                        || InflateRect(anchor, 3).Contains(virtualMouse)
                        || InflateRect(scaleUniform, 3).Contains(virtualMouse)
                        || InflateRect(scaleX, 3).Contains(virtualMouse)
                        || InflateRect(scaleY, 3).Contains(virtualMouse)
                        || InflateRect(move, 3).Contains(virtualMouse))
                    {
                        _tileHandleClickConsumed = true;
                    }
                }
            }
        }

        // Use unified placement kind to decide placement mode
        var placementKind = GetRoomPlacementKind();

        // True only for a click on empty space that missed every handle; below, it decides only
        // whether a lasso starts.
        var placeAnimatedCandidate = leftClick && children == null && itemChildrenForCurrentTile == null && !tilesClickedAtPosition
            && !_tileHandleClickConsumed;
        var placeEditorCandidate = (_editorTileTool != EditorTileTool.Sprite) || _editorSelectedSprite != null;

        // Determine placement mode based on unified placement kind
        var placeAnimated = placementKind == RoomPlacementKind.AnimatedEntity
            && !tilesClickedAtPosition && !_tileHandleClickConsumed;
        var placeItem = placementKind == RoomPlacementKind.Item
            && !tilesClickedAtPosition && !_tileHandleClickConsumed;
        // None of these three mode flags checks leftClick. The animated and item flags are only
        // blocked when the click hit tiles or a handle, and the tile flag needs a tile tool or a
        // selected sprite.
        var placeTile = placementKind == RoomPlacementKind.Tile && placeEditorCandidate;

        // Both tile flags mean the click hit no entity and no item. Entity and item selection are
        // also suppressed when a handle took the click.
        var tileSelectDoubleClick = leftClick && children == null && itemChildrenForCurrentTile == null;
        var animatedSelect = leftClick && children != null && !_tileHandleClickConsumed;
        var itemSelect = leftClick && children == null && itemChildrenForCurrentTile != null && !_tileHandleClickConsumed;
        var tileSelect = leftClick && children == null;

        // --- AnimatedEntityEditor: float-precision drag & place for animated entities ---
        HandleAnimatedEntityEditor(room, mouse, keyboard, mouseOverUi, uiClickConsumed,
            animatedSelect, tileSelect, placeAnimated);

        // --- ItemEditor: place & drag items using room-coordinate preview of selected item ---
        HandleItemEditor(room, mouse, keyboard, mouseOverUi, uiClickConsumed,
            itemSelect, placeItem);

        // --- TileEditor: tiles, rect/bezier drag, collision shapes, bezier points ---
        HandleTileEditor(room, mouse, keyboard, mouseOverUi, uiClickConsumed,
            tileSelectDoubleClick, placeTile);

        // Lasso select: start on left-drag over empty space
        if (placeAnimatedCandidate && !_tileHandleClickConsumed && !_placementDragActive && !_ctrlClickHandled)
        {
            // A lasso starts only from a click on empty space, with no handle hit, no placement
            // drag and no Ctrl-click handled. The start point is truncated to whole room pixels,
            // and the layer active at that moment is recorded. A click outside the room clears the
            // selection instead.
            if (TryGetPositionInRoom(room, mouseWorldPosition, out var lassoPos))
            {
                var lassoRoomPos = EditorToRoomPosition(lassoPos);
                _lassoStart = new Point((int)lassoRoomPos.X, (int)lassoRoomPos.Y);
                _lassoEnd = _lassoStart;
                _lassoActive = true;
                _lassoLayer = _editorLayer;
                // Clear multi-selection before starting new lasso
                ClearMultiSelection();
                return;
            }
            else
            {
                ClearRoomSelection();
            }
        }
    }
    /// <summary>
    /// Drops every kind of selection: tile state, the single item and the single entity with their
    /// drag offsets, and the multi-selection lists. Each list is cleared together with its offset
    /// list so the two stay paired.
    /// </summary>
    private void ClearRoomSelection()
    {
        ClearTileSelectionState();
        _selectedItem = null;
        _selectedItemDragOffset = Vector2.Zero;
        _itemDragActive = false;
        _selectedAnimatedEntity = null;
        _selectedAnimatedDragOffset = Vector2.Zero;
        _selectedItems.Clear();
        _selectedItemsDragOffsets.Clear();
        _selectedAnimatedEntities.Clear();
        _selectedAnimatedDragOffsets.Clear();
    }
    private void ClearCurrentRoom(Room room)
    {
        // Moving platforms are unregistered from a ToList snapshot taken before the removals
        // below. Only entities whose RoomId matches this room are touched.
        foreach (var entity in room.Entities.Where(e => e.RoomId == room.Id).ToList())
        {
            if (entity is AnimatedEntity animatedEntity)
            {
                _movingPlatformManager?.UnregisterPlatform(animatedEntity);
            }
        }

        // The same filter is applied to the data lists and to the live room, so the saved data and
        // the room in play stay in step.
        _data.Entities.RemoveAll(e => e.RoomId == room.Id);
        room.Entities.RemoveAll(e => e.RoomId == room.Id);
        _data.AnimatedEntities.RemoveAll(e => e.RoomId == room.Id);
        room.Map.Tiles.Clear();

        // The map entry is created if absent, so the empty tile list is always written to the
        // data.
        var mapData = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
        if (mapData == null)
        {
            mapData = new RoomMapData
            {
                RoomId = room.Id,
                Width = room.PixelWidth,
                Height = room.PixelHeight
            };
            _data.RoomMaps.Add(mapData);
        }

        mapData.SetTiles(new List<TilePlacementData>(), GameDataSaver.GetOptions());

        // Clear group tile definitions for this room
        _tileGroups.Remove(room.Id);

        // Groups are removed before the save, so SaveGroupsForRoom finds no entry and writes
        // GroupsRaw as null.
        ClearRoomSelection();
        SaveCurrentRoomMap(room);
        // The room is still marked dirty after this save, so the next room change saves once more.
        _editorDirty = true;
    }
    /// <summary>
    /// Invalidates the room's collision mask, cloud mask and layer-1 cache so they are rebuilt from
    /// the edited tiles. It then copies the size, tiles and groups into the map data, writes the
    /// whole game data to Data/game.json, and records an undo snapshot when the editor is enabled.
    /// Pass recordMapUndo false to save without adding an undo entry.
    /// </summary>
    private void SaveCurrentRoomMap(Room room, bool recordMapUndo = true)
    {
        room.InvalidateLayer2CollisionMask();
        room.InvalidateCloudMask();
        room.InvalidateLayer1Cache();
        _layer1NeedsCache = true;
        var mapData = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
        if (mapData == null)
        {
            mapData = new RoomMapData
            {
                RoomId = room.Id,
                Width = room.PixelWidth,
                Height = room.PixelHeight
            };
            _data.RoomMaps.Add(mapData);
        }

        mapData.Width = room.PixelWidth;
        mapData.Height = room.PixelHeight;
        // Tiles are converted in room order. Saved groups refer to tiles by index (TileIndices,
        // read back in LoadGroupsForRoom), so this order must match room.Map.Tiles.
        var tiles = room.Map.Tiles.Select(BuildTilePlacementData).ToList();
        mapData.SetTiles(tiles, GameDataSaver.GetOptions());

        // Save group tile definitions
        SaveGroupsForRoom(room, mapData);

        GameDataSaver.SaveToFile(_data, "Data/game.json");

        // Ctrl+Z/Y map layout undo: record after each successful save.
        if (recordMapUndo && _editorEnabled)
        {
            EnsureMapEditorUndoHistoryInitialized(room);
            // The snapshot is captured after the save, so each undo entry matches a state that was
            // written to disk.
            var payload = CaptureRoomEditorUndoPayloadBytes(room);
            _mapEditorUndoHistory.RecordCommitted(payload);
        }
    }
    /// <summary>
    /// Flattens the groups of every layer in this room into one list of JSON elements, dropping any
    /// group SerializeGroup returns null for. A room with no entry, or with no groups left, gets
    /// GroupsRaw null rather than an empty list.
    /// </summary>
    private void SaveGroupsForRoom(Room room, RoomMapData mapData)
    {
        if (!_tileGroups.ContainsKey(room.Id))
        {
            mapData.GroupsRaw = null;
            return;
        }

        var groups = new List<TileGroupData>();
        var jsonOptions = GameDataSaver.GetOptions();

        foreach (var layerGroups in _tileGroups[room.Id].Values)
        {
            foreach (var group in layerGroups)
            {
                var groupData = SerializeGroup(group, room.Map.Tiles);
                if (groupData != null)
                    groups.Add(groupData);
            }
        }

        if (groups.Count > 0)
        {
            mapData.GroupsRaw = groups.Select(g => JsonSerializer.SerializeToElement(g, jsonOptions)).ToList();
        }
        else
        {
            mapData.GroupsRaw = null;
        }
    }
    /// <summary>
    /// Reads each raw element on its own, so a malformed entry is skipped without losing the rest.
    /// Empty groups, and groups whose first index falls outside the tile list, are skipped too.
    /// Each group is filed under the layer of its first tile and added to any groups already held
    /// for the room.
    /// </summary>
    private void LoadGroupsForRoom(Room room, RoomMapData mapData)
    {
        if (mapData.GroupsRaw == null || mapData.GroupsRaw.Count == 0)
            return;

        if (!_tileGroups.ContainsKey(room.Id))
            _tileGroups[room.Id] = new Dictionary<int, List<TileGroup>>();

        var newTiles = room.Map.Tiles;
        var jsonOptions = GameDataSaver.GetOptions();

        foreach (var groupElement in mapData.GroupsRaw)
        {
            try
            {
                var groupData = JsonSerializer.Deserialize<TileGroupData>(groupElement.GetRawText(), jsonOptions);
                if (groupData == null) continue;
                if (groupData.TileIndices.Count == 0) continue;

                // Determine layer from the first tile in the group
                var firstIdx = groupData.TileIndices[0];
                if (firstIdx < 0 || firstIdx >= newTiles.Count) continue;
                var firstTile = newTiles[firstIdx];
                var layerIndex = GetTileLayerGroup(firstTile);

                if (!_tileGroups[room.Id].ContainsKey(layerIndex))
                    _tileGroups[room.Id][layerIndex] = new List<TileGroup>();

                var group = DeserializeGroup(groupData, newTiles, layerIndex);
                if (group != null)
                {
                    _tileGroups[room.Id][layerIndex].Add(group);
                    // Update _nextGroupId to avoid ID collisions
                    if (int.TryParse(group.Id.Replace("group_", ""), out var groupNum))
                        _nextGroupId = Math.Max(_nextGroupId, groupNum + 1);
                }
            }
            catch
            {
                // Skip malformed group data
            }
        }
    }
/// <summary>
/// Saves pending edits before looking for a neighbour, so the save happens even when the move
/// fails. The destination is created without adding it to the data, made current, panned into view,
/// and the tile and bezier selection is reset.
/// </summary>
private void TryMoveRoom(Direction direction)
    {
        if (_world == null)
        {
            return;
        }

        var current = _world.CurrentRoom;
        if (_editorDirty)
        {
            SaveCurrentRoomMap(current);
            _editorDirty = false;
        }

        if (!TryGetNeighborId(current.Id, direction, out var nextId))
        {
            return;
        }

        EnsureRoomExists(nextId, current.PixelWidth, current.PixelHeight, false);
        if (!_world.TryGetRoom(nextId, out var destination))
        {
            return;
        }

        _world.SetCurrentRoom(nextId);

        EnsureRoomFullyVisibleInEditor(destination);
        _lastRoomId = nextId;
        _layer1NeedsCache = true;
        _editorDirty = false;
        _selectedTile = null;
        _selectionStack.Clear();
        _tileInfoScroll = 0;
        _selectedBezierPointIndex = -1;
        _bezierHandleMode = BezierHandleMode.None;
        _bezierDragging = false;
    }
/// <summary>
/// Computes the room's screen rectangle on the editor grid: each cell is GameplayRect sized and
/// scaled by zoom, offset from the editor origin. It pans by the smallest amount that brings the
/// rectangle inside the visible area, whose top 64 virtual pixels are excluded. For example, a room
/// at x = -50 gets a pan of +50. An axis is never panned when the room is larger than the visible
/// span on that axis.
/// </summary>
private void EnsureRoomFullyVisibleInEditor(Room room)
    {
        var zoom = _editorZoom;
        var scaledWidth = (float)GameplayRect.Width;
        var scaledHeight = (float)GameplayRect.Height;
        var roomX = room.Id % GridWidth;
        var roomY = room.Id / GridWidth;
        var baseOrigin = GetEditorRoomOrigin(room, zoom);
        var roomScreenX = baseOrigin.X + roomX * scaledWidth * zoom;
        var roomScreenY = baseOrigin.Y + roomY * scaledHeight * zoom;
        var roomScreenW = scaledWidth * zoom;
        var roomScreenH = scaledHeight * zoom;

        // Visible bounds: left >= 0, right <= VirtualWidth, top >= 64, bottom <= VirtualHeight
        const float visibleLeft = 0f;
        const float visibleTop = 64f;
        var visibleRight = _vr.VirtualWidth;
        var visibleBottom = _vr.VirtualHeight;

        // Horizontal: pan only if the room fits across the visible width
        var panDeltaX = 0f;
        if (roomScreenW <= visibleRight - visibleLeft)
        {
            if (roomScreenX < visibleLeft)
                panDeltaX = visibleLeft - roomScreenX;
            else if (roomScreenX + roomScreenW > visibleRight)
                panDeltaX = visibleRight - (roomScreenX + roomScreenW);
        }

        // Vertical: pan only if the room fits between the visible top and bottom
        var panDeltaY = 0f;
        if (roomScreenH <= visibleBottom - visibleTop)
        {
            if (roomScreenY < visibleTop)
                panDeltaY = visibleTop - roomScreenY;
            else if (roomScreenY + roomScreenH > visibleBottom)
                panDeltaY = visibleBottom - (roomScreenY + roomScreenH);
        }

        if (panDeltaX != 0 || panDeltaY != 0)
        {
            _editorPan += new Vector2(panDeltaX, panDeltaY);
        }
    }
/// <summary>
/// Runs only when the data holds exactly one room map and its id is 0. It renumbers that room to
/// the grid's centre cell, makes it the start room, and rebuilds the world and every system built
/// on it. Bubble dialogue also needs a player, and triggers need a player and an inventory.
/// </summary>
private void EnsureCenteredStartRoom()
    {
        if (_data.RoomMaps.Count != 1)
            return;

        RoomMapData mapData = _data.RoomMaps[0];
        if (mapData.RoomId != 0)
            return;

        // The centre cell in row-major order: GridWidth 10 and GridHeight 8 give 4 * 10 + 5 = 45.
        int newRoomId = (GridHeight / 2) * GridWidth + (GridWidth / 2);
        mapData.RoomId = newRoomId;
        _data.Settings.StartRoomId = newRoomId;
        var (rooms, _, _) = WorldBuilder.Build(_data, _textures, _spriteLookupById, _flags);
        _world = new WorldManager(rooms, newRoomId);
        _dialogue = new DialogueSystem(_data.ChatLines, _data.DialogueLinks, _world);
        _dialogueUI = _pixel != null ? new DialogueUI(_pixel, _dialogue, _bitmapFont) : null;
        if (_player != null)
        {
            _bubbleDialogue = new BubbleDialogueSystem(_data.DialogueList, _data.DialogueSources, _world, _player);
            IBubbleTextRenderer? bubbleTextRenderer = CreateBubbleTextRenderer();
            Texture2D tilesTexture = GetTextureOrThrow("Textures/tiles");
            _bubbleDialogueUI = _pixel != null && bubbleTextRenderer != null
                ? new BubbleDialogueUI(_pixel, bubbleTextRenderer, _bubbleDialogue, tilesTexture, _spriteLookup)
                : null;
            // Demo dialogue ids are the ones starting with "demo_" (case-insensitive), with
            // duplicates removed.
            _demoDialogueIds = _data.DialogueList
                .Where(d => d.Id.StartsWith("demo_", StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        if (_player != null && _inventory != null)
        {
            _triggerActionHandler ??= new TriggerActionHandler(this);
            _triggerSystem = new Selvador.Triggers.TriggerSystem(
                _data.Triggers, _world, _player, _inventory,
                _dialogue, _bubbleDialogue, _flags, _input, _soundManager,
                _triggerActionHandler);
            // The new trigger system runs its game-start actions now, because it replaces any
            // earlier one built on the old world.
            _triggerSystem.OnGameStart();
        }
        _lastRoomId = _world.CurrentRoomId;
        _layer1NeedsCache = true;
    }
/// <summary>
/// The player leaves the room when the hitbox passes more than 8 px beyond the gameplay rect. West,
/// east, north and south are checked in that order and the first match wins. A direction with no
/// neighbour lets the later ones be checked, but a neighbour that cannot be created returns false
/// at once.
/// </summary>
private bool TryGetRoomBoundsTransition(Vector2 playerPos, Rectangle playerHitbox, out int? newRoomId, out Vector2? newPos)
    {
        newRoomId = null;
        newPos = null;

        if (_world == null)
            return false;

        var room = _world.CurrentRoom;
        var roomId = room.Id;
        var left = GameplayRect.Left - 8;
        var right = GameplayRect.Right + 8;
        var top = GameplayRect.Top - 8;
        var bottom = GameplayRect.Bottom + 8;

        if (playerHitbox.Left < left && TryGetNeighborId(roomId, Direction.West, out var westId))
        {
            EnsureRoomExists(westId, room.PixelWidth, room.PixelHeight, false);
            if (!_world.TryGetRoom(westId, out _))
                return false;

            newRoomId = westId;
            // The player enters just inside the opposite edge and keeps the other coordinate. With
            // GameplayRect.Right 320 and a hitbox 16 wide, a west exit gives x = 320 - 2 - 8 =
            // 310.
            newPos = new Vector2(GameplayRect.Right - 2f - playerHitbox.Width * 0.5f, playerPos.Y);
            return true;
        }

        if (playerHitbox.Right > right && TryGetNeighborId(roomId, Direction.East, out var eastId))
        {
            EnsureRoomExists(eastId, room.PixelWidth, room.PixelHeight, false);
            if (!_world.TryGetRoom(eastId, out _))
                return false;

            newRoomId = eastId;
            newPos = new Vector2(GameplayRect.Left + 2f + playerHitbox.Width * 0.5f, playerPos.Y);
            return true;
        }

        if (playerHitbox.Top < top && TryGetNeighborId(roomId, Direction.North, out var northId))
        {
            EnsureRoomExists(northId, room.PixelWidth, room.PixelHeight, false);
            if (!_world.TryGetRoom(northId, out _))
                return false;

            newRoomId = northId;
            // Entering from the north keeps 18 px from the bottom edge, while the other three
            // edges keep 2 px.
            newPos = new Vector2(playerPos.X, GameplayRect.Bottom - 18f - playerHitbox.Height * 0.5f);
            return true;
        }

        if (playerHitbox.Bottom > bottom && TryGetNeighborId(roomId, Direction.South, out var southId))
        {
            EnsureRoomExists(southId, room.PixelWidth, room.PixelHeight, false);
            if (!_world.TryGetRoom(southId, out _))
                return false;

            newRoomId = southId;
            newPos = new Vector2(playerPos.X, GameplayRect.Top + 2f + playerHitbox.Height * 0.5f);
            return true;
        }

        return false;
    }
/// <summary>
/// Does nothing when there is no world or the room already exists. Otherwise it builds the room
/// from its map data when present: valid placements are converted, null conversions are dropped,
/// and positive saved sizes replace the given width and height. Without map data, addToData decides
/// whether an empty map entry is added; the room itself is built either way.
/// </summary>
private void EnsureRoomExists(int roomId, int width, int height, bool addToData)
    {
        if (_world == null)
        {
            return;
        }

        if (_world.TryGetRoom(roomId, out _))
        {
            return;
        }

        var mapData = _data.RoomMaps.FirstOrDefault(m => m.RoomId == roomId);
        var tiles = new List<TileInstance>();
        var roomWidth = width;
        var roomHeight = height;

        if (mapData != null)
        {
            tiles = mapData.Tiles
                .Where(t => t != null && t.IsValid())
                .Select(t => CreateTileInstanceFromPlacementData(t, _data.Settings.TileSize))
                .Where(t => t != null)
                .ToList();
            if (mapData.Width > 0)
            {
                roomWidth = mapData.Width;
            }
            if (mapData.Height > 0)
            {
                roomHeight = mapData.Height;
            }
        }
        else if (addToData)
        {
            mapData = new RoomMapData
            {
                RoomId = roomId,
                Width = width,
                Height = height
            };
            mapData.SetTiles(new List<TilePlacementData>(), GameDataSaver.GetOptions());
            _data.RoomMaps.Add(mapData);
        }

        var cachedRenderer = new Selvador.World.Tilemap(tiles);

        // Read room name from map data if present
        string roomName = mapData != null && !string.IsNullOrWhiteSpace(mapData.Description)
            ? mapData.Description
            : $"ROOM {roomId}";

        var room = new Room(roomId, roomName, -1, -1, -1, -1, cachedRenderer, roomWidth, roomHeight);
        // Entities already in the world whose RoomId matches are attached to the new room.
        foreach (var entity in _world.AllEntities())
        {
            if (entity.RoomId == roomId)
            {
                room.Entities.Add(entity);
            }
        }

        _world.AddRoom(room);

        // Groups are loaded after the room is added, so their tile indices refer to this room's
        // tilemap.
        if (mapData != null)
        {
            LoadGroupsForRoom(room, mapData);
        }

        // Links are refreshed for the new room and for each existing neighbour, so the neighbours
        // also link back to it.
        UpdateGridLinksForRoom(roomId);
        foreach (Direction dir in Enum.GetValues<Direction>())
        {
            if (TryGetNeighborId(roomId, dir, out var neighborId) && _world.TryGetRoom(neighborId, out _))
            {
                UpdateGridLinksForRoom(neighborId);
            }
        }
    }
   
}
