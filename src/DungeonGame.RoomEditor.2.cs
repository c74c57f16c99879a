/*
 * Runs the room editor and moves between rooms of a grid whose ids are row-major (column = id %
 * GridWidth, row = id / GridWidth). DrawRoomTitle and GetRoomTitleEditButtonRect lay out the title
 * strip. HandleRoomEditor hit-tests each click, switches rooms on Ctrl-click, hands the click to
 * the animated-entity, item and tile sub-editors, and starts a lasso on empty space.
 * SaveCurrentRoomMap and SaveGroupsForRoom write the live room into _data and then to
 * Data/game.json; LoadGroupsForRoom reads the groups back. TryMoveRoom, TryGetRoomBoundsTransition
 * and EnsureCenteredStartRoom change rooms and rely on EnsureRoomExists to build a Room from map
 * data on first visit. They share _editorDirty, _layer1NeedsCache, the selection fields and
 * _tileGroups, keyed by room id and then by layer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Selvador.Audio;
using Selvador.Data;
using Selvador.DialogueBubbles;
using Selvador.Entities;
using Selvador.UI;
using Selvador.Triggers;
using Selvador.Video;
using Selvador.World;
using SystemPath = System.IO.Path;
using SystemFile = System.IO.File;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Draws the strip under the tiles dropdown. While _roomNameEditing it shows the prefix,
        /// the text being edited, a blinking caret, a length counter and the language buttons.
        /// Otherwise it shows the name, or a yellow placeholder when the name is blank, followed by
        /// the Edit title button. Nothing is drawn when _pixel is null.
        /// </summary>
        private void DrawRoomTitle(Room room, GameTime gameTime)
        {
            if (_pixel == null)
            {
                return;
            }

            // Layout from top-left, descending:
            // - Top dropdown/message strip
            // - Room title/edit strip
            // - Optional editor title-language strip
            var topRect = GetTilesDropdownButtonRect();
            int y = topRect.Bottom + 4;
            int x = topRect.X;
            GetTilesDropdownButtonWidth();
            int editButtonHeight = GetTilesDropdownRowHeight();
            int editButtonSpacing = 8;
            // The button is at least 50 px wide; when the label can be measured it is the text
            // width plus 12 px of padding, so a label 70 px wide gives 82.
            int measuredEditWidth = 50;
            if (TryMeasureEditorText("Edit title", out Point measuredEditTitle))
            {
                measuredEditWidth = Math.Max(50, measuredEditTitle.X + 12);
            }

            // The grid position comes from the row-major id: with GridWidth 10, id 23 is column 3,
            // row 2, so the prefix reads "Room (23: 3, 2) ".
            int roomX = room.Id % GridWidth;
            int roomY = room.Id / GridWidth;
            string prefix = $"Room ({room.Id}: {roomX}, {roomY}) ";

            // Check if we're editing the title
            if (_roomNameEditing)
            {
                // Draw the prefix
                DrawEditorText(prefix, new Vector2(x + 6, y + 2), Color.White);
                
                // Measure prefix width
                if (TryMeasureEditorText(prefix, out var measurePrefix))
                {
                    // Draw the editing text with a cursor
                    string displayText = _roomNameText;
                    // While editing, the text is drawn right after the measured prefix in the same
                    // colour the static title uses.
                    Color textColor = GetEditorRoomTitleColor();
                    DrawEditorText(displayText, new Vector2(x + 6 + measurePrefix.X, y + 2), textColor);
                    
                    // Draw blinking cursor
                    _roomNameCaretBlinkTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
                    // The timer counts seconds and is split into 0.5 s halves; even halves show
                    // the caret. At 0.3 s the caret shows, at 0.7 s it is hidden, and at 1.2 s it
                    // shows again.
                    if ((int)(_roomNameCaretBlinkTimer / 0.5f) % 2 == 0)
                    {
                        // The caret index is clamped to the text length so Substring cannot run
                        // past the end. The caret sits after the measured width of the text before
                        // it.
                        string cursorText = displayText.Substring(0, Math.Min(_roomNameCaretPosition, displayText.Length));
                        if (TryMeasureEditorText(cursorText, out var measureCursor))
                        {
                            int cursorX = x + 6 + measurePrefix.X + measureCursor.X;
                            int cursorY = y + 2;
                            // The caret is at least 12 px tall, so it stays visible when the text
                            // before it measures shorter, as an empty string may.
                            int cursorHeight = Math.Max(12, measureCursor.Y);
                            _spriteBatch.Draw(_pixel, new Rectangle(cursorX, cursorY, 1, cursorHeight), Color.White);
                        }
                    }

                    // The counter compares the current length with 64, for example "12/64". It is
                    // placed after the full title text, offset by OutlinerScrollThumbMinHeight.
                    string counter = $"{_roomNameText.Length}/{64}";
                    if (TryMeasureEditorText(displayText, out var measureTitle))
                    {
                        int counterX = x + 6 + measurePrefix.X + measureTitle.X + OutlinerScrollThumbMinHeight;
                        DrawEditorText(counter, new Vector2(counterX, y + 2), Color.Gray);
                    }

                }

                // Compact language selector keeps the editor inline with the title row.
                int controlsY = y + PaletteHeaderHeight;
                int controlsX = x + 6;
                // Languages are paired by index with the fixed short labels. The loop stops at the
                // shorter list, so any language past the fifth gets no button. Buttons are 26 px
                // apart, and the one matching _roomNameEditLanguage, ignoring case, is drawn as
                // active.
                var languages = Selvador.UI.PauseMenu.GameOptionsData.SupportedLanguages;
                string[] shortLabels = new[] { "EN", "FR", "DE", "ES", "IT" };
                for (int i = 0; i < languages.Length && i < shortLabels.Length; i++)
                {
                    var langRect = new Rectangle(controlsX + i * 26, controlsY, PaletteScrollStep, 18);
                    bool active = string.Equals(_roomNameEditLanguage, languages[i], StringComparison.OrdinalIgnoreCase);
                    DrawSmallButton(langRect, shortLabels[i], active);
                }
                // Editing mode returns here, so the Edit title button is not drawn while the name
                // is being edited.
                return;
            }

            // Normal display: show room name or prompt to create one
            if (string.IsNullOrWhiteSpace(room.Name))
            {
                // A blank or whitespace name shows the placeholder in yellow. The button helper
                // measures this same string to place the button after it.
                string emptyTitle = prefix + "<no room name defined, click to set one>";
                DrawEditorText(emptyTitle, new Vector2(x + 6, y + 2), Color.Yellow);
            }
            else
            {
                DrawEditorText(prefix, new Vector2(x + 6, y + 2), Color.White);
                if (TryMeasureEditorText(prefix, out var measureRoomPrefix))
                {
                    DrawEditorText(room.Name, new Vector2(x + 6 + measureRoomPrefix.X, y + 2), GetEditorRoomTitleColor());
                }
            }

            // The button is drawn only when every measurement in GetRoomTitleEditButtonRect
            // succeeds; otherwise no button appears this frame.
            var editButtonRect = GetRoomTitleEditButtonRect(room, x, y, measuredEditWidth, editButtonHeight, editButtonSpacing);
            if (editButtonRect.HasValue)
            {
                DrawSmallButton(editButtonRect.Value, "Edit title");
            }
        }

        /// <summary>
        /// Places the Edit title button after the visible title, at x + 6 plus the measured text
        /// plus the spacing, on the title row. For a blank name it measures the placeholder;
        /// otherwise it measures the prefix and the name separately. It returns null if any
        /// measurement fails. It rebuilds the same prefix and placeholder strings as DrawRoomTitle,
        /// so both must change together or the button will drift off the text.
        /// </summary>
        private Rectangle? GetRoomTitleEditButtonRect(Room room, int x, int y, int editButtonWidth, int editButtonHeight, int editButtonSpacing)
        {
            int roomX = room.Id % GridWidth;
            int roomY = room.Id / GridWidth;
            string prefix = $"Room ({room.Id}: {roomX}, {roomY}) ";

            if (string.IsNullOrWhiteSpace(room.Name))
            {
                string emptyTitle = prefix + "<no room name defined, click to set one>";
                if (TryMeasureEditorText(emptyTitle, out var measureEmptyTitle))
                {
                    return new Rectangle(x + 6 + measureEmptyTitle.X + editButtonSpacing, y, editButtonWidth, editButtonHeight);
                }
                return null;
            }

            if (TryMeasureEditorText(prefix, out var measureRoomPrefix) && TryMeasureEditorText(room.Name, out var measureRoomName))
            {
                return new Rectangle(x + 6 + measureRoomPrefix.X + measureRoomName.X + editButtonSpacing, y, editButtonWidth, editButtonHeight);
            }

            return null;
        }

        /// <summary>
        /// Decides what a click would place. An animated entity wins when its editor is in place
        /// mode; next comes a tile when any tile tool is active; then an item when the selected
        /// sprite's Source is "items", ignoring case. Every other case falls back to Tile.
        /// </summary>
        private RoomPlacementKind GetRoomPlacementKind()
        {
            if (_animatedEntityEditor != null && _animatedEntityEditor.PlaceMode) return RoomPlacementKind.AnimatedEntity;
            if (_editorTileTool != TileTool.None) return RoomPlacementKind.Tile;
            if (_editorSelectedSprite != null && _editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase))
                return RoomPlacementKind.Item;
            return RoomPlacementKind.Tile;
        }

        /// <summary>
        /// Grows the rectangle by margin on every side. For example, (10, 10, 4, 4) with margin 3
        /// becomes (7, 7, 10, 10).
        /// </summary>
        private static Rectangle InflateRect(Rectangle r, int margin)
        {
            return new Rectangle(r.X - margin, r.Y - margin, r.Width + 2 * margin, r.Height + 2 * margin);
        }

        /// <summary>
        /// Handles one frame of editor input for the current room. An active placement drag takes
        /// the whole frame. Hovering or consumed UI, or a UI mouse capture, stops all room
        /// handling. Then a Ctrl-click may switch rooms. Otherwise a hit-test decides which
        /// sub-editor may react, all three sub-editors run, and an empty left click starts a lasso.
        /// </summary>
        private void HandleRoomEditor(Room room, MouseState mouse, KeyboardState keyboard, bool mouseOverUi,bool uiClickConsumed)
        {
            if (_placementDragActive && HandlePlacementDrag(room, mouse))
            {
                return;
            }

            if (mouseOverUi || uiClickConsumed || _uiMouseCapture)
            {
                return;
            }

            // Both flags are reset each frame before the sub-editors run; they are read after them
            // to decide whether a lasso may start.
            _tileHandleClickConsumed = false;
            _ctrlClickHandled = false;

            if (!TryGetMouseWorldPosition(mouse, room, out Vector2 mouseWorld))
            {
                return;
            }

            // The press is compared with the previous frame's mouse state, so holding the button
            // counts only once.
            bool leftJustPressed = mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released;
            bool ctrlDown = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl);
            if (leftJustPressed && ctrlDown && _world != null)
            {
                // Ctrl-click jumps only to a different room that is already loaded or has stored
                // map data. EnsureRoomExists then builds it without adding new map data.
                if (TryGetRoomAtWorldPosition(mouseWorld, out int roomId, out Vector2 roomPos) && roomId != room.Id)
                {
                    if (_world.TryGetRoom(roomId, out Room linked) || _data.RoomMaps.Any(m => m.RoomId == roomId))
                    {
                        EnsureRoomExists(roomId, room.PixelWidth, room.PixelHeight, false);
                        if (_world.TryGetRoom(roomId, out var newRoom))
                        {
                            var clickPos = EditorToRoomPosition(roomPos);
                            // The switch happens only when the clicked spot in the target room has
                            // no animated entity, item or selectable tile. A Ctrl-click on an
                            // object there is not turned into a room switch.
                            if (GetAnimatedEntityAtPosition(newRoom, clickPos) == null
                                && GetItemAtPosition(newRoom, clickPos) == null
                                && GetTilesAtPositionForSelection(newRoom, clickPos).Count == 0)
                            {
                                // Pending edits are saved while room still refers to the room
                                // being left, because SaveCurrentRoomMap reads that room's live
                                // tiles.
                                if (_editorDirty)
                                {
                                    SaveCurrentRoomMap(room);
                                    _editorDirty = false;
                                }
                                // Switching resets the tile, bezier and room selection, as
                                // TryMoveRoom does, and returns so the click does nothing else
                                // this frame.
                                _world.SetCurrentRoom(roomId);
                                _lastRoomId = roomId;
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
          
            // Check whether the click lands on anything interactive
            AnimatedEntity? clickedAnimatedEntity = null;
            ItemEntity? clickedItem = null;
            bool clickedOnTile = false;

            // Hit-test priority is animated entity, then item, then tiles, so only the topmost
            // kind is recorded. An item lying over a tile leaves clickedOnTile false.
            if (leftJustPressed && TryGetPositionInRoom(room, mouseWorld, out var roomClickPos))
            {
                Vector2 clickPos = EditorToRoomPosition(roomClickPos);
                clickedAnimatedEntity = GetAnimatedEntityAtPosition(room, clickPos);
                if (clickedAnimatedEntity == null)
                    clickedItem = GetItemAtPosition(room, clickPos);
                if (clickedAnimatedEntity == null && clickedItem == null)
                    clickedOnTile = GetTilesAtPositionForSelection(room, clickPos).Count > 0;
            }

            // Stop a click on the selected tile's own handles (scale corners, bezier anchors)
            // from being interpreted as a tile (de)selection.
            if (leftJustPressed && _selectedTile != null && !mouseOverUi && !uiClickConsumed && TryGetMouseVirtualPosition(mouse, out var tileHandleMouse))
            {
                var tileHandleDrawOffset = GetRoomDrawOffset(room);
                var tileHandleOrigin = GetEditorRoomOrigin(room, _editorZoom);
                // Handles are tested for sprite tiles whose sprite resolves and for every
                // non-sprite kind.
                if (TryGetTileSprite(_selectedTile, out var tileSprite) || _selectedTile.Kind != TileRenderKind.Sprite)
                {
                    if (TryGetTileScreenHandleRects(_selectedTile, tileSprite, tileHandleDrawOffset, tileHandleOrigin,
                        out var scaleNW, out var scaleNE, out var scaleSW, out var scaleSE,
                        out var bezierAnchorRight, out var bezierAnchorLeft))
                    {
                        // Each of the six handle rectangles is grown by 3 px so small handles are
                        // easier to hit. A hit marks the click as a handle click, which later
                        // blocks placement and the lasso.
                        if (InflateRect(bezierAnchorLeft, 3).Contains(tileHandleMouse)
                            || InflateRect(bezierAnchorRight, 3).Contains(tileHandleMouse)
                            || InflateRect(scaleNW, 3).Contains(tileHandleMouse)
                            || InflateRect(scaleNE, 3).Contains(tileHandleMouse)
                            || InflateRect(scaleSW, 3).Contains(tileHandleMouse)
                            || InflateRect(scaleSE, 3).Contains(tileHandleMouse))
                        {
                            _tileHandleClickConsumed = true;
                        }
                    }
                }
            }

            var placeKind = GetRoomPlacementKind();
            // A click counts as empty only when nothing was hit and no handle was clicked.
            bool leftClickOnEmpty = leftJustPressed && clickedAnimatedEntity == null && clickedItem == null && !clickedOnTile && !_tileHandleClickConsumed;
            bool hasPlacementSelection = _editorTileTool != TileTool.None || _editorSelectedSprite != null;

            // Placing entities and items is blocked over tiles or handles. Tile placement needs a
            // tile tool or a selected sprite. The *RightClick flags are derived from this frame's
            // left press and the hit-test.
            bool allowAnimatedPlacement = placeKind == RoomPlacementKind.AnimatedEntity
                && !clickedOnTile
                && !_tileHandleClickConsumed;
            bool allowItemPlacement = placeKind == RoomPlacementKind.Item
                && !clickedOnTile
                && !_tileHandleClickConsumed;
            bool allowTilePlacement = placeKind == RoomPlacementKind.Tile && hasPlacementSelection;

            bool allowItemRightClick = leftJustPressed && clickedItem != null && !clickedOnTile && !_tileHandleClickConsumed;
            bool allowAnimatedRightClick = leftJustPressed && clickedAnimatedEntity != null && !_tileHandleClickConsumed;
            bool allowAnimatedSelection = leftJustPressed && clickedAnimatedEntity == null;
            bool allowTileRightClick = leftJustPressed && clickedItem == null && clickedAnimatedEntity == null;

            // All three sub-editors run every frame in this order. Each receives only its own
            // allow flags, so the hit-test decides which of them responds to the click.
            HandleAnimatedEntityEditor(room, mouse, keyboard, mouseOverUi, uiClickConsumed,
                allowAnimatedRightClick, allowAnimatedSelection, allowAnimatedPlacement);
            HandleItemEditor(room, mouse, keyboard, mouseOverUi, uiClickConsumed,
                allowItemRightClick, allowItemPlacement);
            HandleTileEditor(room, mouse, keyboard, mouseOverUi, uiClickConsumed,
                allowTileRightClick, allowTilePlacement);
			
            // Start lasso selection on left-click on empty space
            if (leftClickOnEmpty && !_tileHandleClickConsumed && !_placementDragActive && !_ctrlClickHandled)
            {
                if (TryGetPositionInRoom(room, mouseWorld, out var roomPos))
                {
                    Vector2 clickPos = EditorToRoomPosition(roomPos);
                    _lassoStart = new Point((int)clickPos.X, (int)clickPos.Y);
                    _lassoEnd = _lassoStart;
                    _lassoActive = true;
                    _lassoLayer = _editorLayer;
                    ClearMultiSelection();        // Clear previous selection
                }
                else
                {
                    ClearRoomSelection();
                }
            }
        }

        /// <summary>
        /// Resets all single and multi selections of tiles, items and animated entities, together
        /// with their drag offsets and the item drag flag.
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

        /// <summary>
        /// Empties the room in this order: moving platforms are unregistered while the entities
        /// still exist, working over a ToList snapshot; entities are removed from both the game
        /// data and the room; animated entity data, the live tiles, the stored tile list and the
        /// groups are cleared. The room is then saved and marked dirty.
        /// </summary>
        private void ClearCurrentRoom(Room room)
        {
            // Unregister any moving platforms in this room before removing them
            foreach (var entity in room.Entities.Where(e => e.RoomId == room.Id).ToList())
            {
                if (entity is AnimatedEntity animated)
                    _movingPlatformManager?.UnregisterPlatform(animated);
            }
            _data.Entities.RemoveAll(e => e.RoomId == room.Id);
            room.Entities.RemoveAll(e => e.RoomId == room.Id);
            _data.AnimatedEntities.RemoveAll(e => e.RoomId == room.Id);
            room.Map.Tiles.Clear();

            // Map data is created when the room has none, so the empty tile list is always stored.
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

            // Also clear groups for this room
            _tileGroups.Remove(room.Id);

            ClearRoomSelection();
            SaveCurrentRoomMap(room);
            // The dirty flag is set after the save, so the next room switch writes the map again.
            _editorDirty = true;
        }

        /// <summary>
        /// Copies the live room back into _data and writes the whole of _data to Data/game.json on
        /// every call. Caches derived from tiles are invalidated first. The stored size and tiles
        /// are replaced, with map data created if missing, and then the groups are stored.
        /// </summary>
        private void SaveCurrentRoomMap(Room room)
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
            // Tiles are written in the same order as room.Map.Tiles, so group tile indices stay
            // valid against the stored list.
            var tiles = room.Map.Tiles
                .Select(t => BuildTilePlacementData(t))
                .ToList();

            mapData.SetTiles(tiles, GameDataSaver.GetOptions());
            
            // Also save groups
            SaveGroupsForRoom(room, mapData);

            GameDataSaver.SaveToFile(_data, "Data/game.json");
        }
        
        /// <summary>
        /// Stores the groups as serialized JSON elements in GroupsRaw, built from _tileGroups for
        /// this room across every layer. GroupsRaw is null when the room has no group entry or when
        /// no group serializes. SerializeGroup receives the room's live tile list.
        /// </summary>
        private void SaveGroupsForRoom(Room room, RoomMapData mapData)
        {
            if (!_tileGroups.ContainsKey(room.Id))
            {
                mapData.GroupsRaw = null;
                return;
            }
            
            var groupsToSave = new List<TileGroupData>();
            var options = GameDataSaver.GetOptions();
            
            foreach (var layerGroups in _tileGroups[room.Id])
            {
                foreach (var group in layerGroups.Value)
                {
                    var groupData = SerializeGroup(group, room.Map.Tiles);
                    if (groupData != null)
                        groupsToSave.Add(groupData);
                }
            }
            
            if (groupsToSave.Count > 0)
            {
                mapData.GroupsRaw = groupsToSave
                    .Select(g => JsonSerializer.SerializeToElement(g, options))
                    .ToList();
            }
            else
                mapData.GroupsRaw = null;
        }
        
        /// <summary>
        /// Rebuilds groups from GroupsRaw against the room's tile list. A group with no indices, or
        /// whose first index is out of range, is skipped, and an exception on one group skips only
        /// that group. Each group's layer comes from its first tile. _nextGroupId is raised past
        /// every numeric id; for example, "group_7" makes it at least 8, while an id that is not
        /// numeric after removing "group_" leaves it unchanged.
        /// </summary>
        private void LoadGroupsForRoom(Room room, RoomMapData mapData)
        {
            if (mapData.GroupsRaw == null || mapData.GroupsRaw.Count == 0)
                return;
            
            // Initialize dictionary for this room if not exists
            if (!_tileGroups.ContainsKey(room.Id))
                _tileGroups[room.Id] = new Dictionary<int, List<TileGroup>>();
            
            var tiles = room.Map.Tiles;
            var options = GameDataSaver.GetOptions();
            
            foreach (var groupElement in mapData.GroupsRaw)
            {
                try
                {
                    var groupJson = groupElement.GetRawText();
                    var groupData = JsonSerializer.Deserialize<TileGroupData>(groupJson, options);
                    
                    if (groupData == null)
                        continue;
                    
                    // CRITICAL: Validate data integrity before deserialization
                    if (groupData.TileIndices.Count == 0)
                        continue;
                    
                    // Verify the first index is within bounds
                    int firstTileIndex = groupData.TileIndices[0];
                    if (firstTileIndex < 0 || firstTileIndex >= tiles.Count)
                        continue;
                    
                    // Only the first tile decides the layer the whole group is filed under.
                    int layer = GetTileLayerGroup(tiles[firstTileIndex]);
                    
                    // Initialize layer groups if needed
                    if (!_tileGroups[room.Id].ContainsKey(layer))
                        _tileGroups[room.Id][layer] = new List<TileGroup>();
                    
                    var group = DeserializeGroup(groupData, tiles, layer);
                    if (group != null)
                    {
                        _tileGroups[room.Id][layer].Add(group);
                        
                        // Update _nextGroupId to prevent collisions - SAFE PARSING
                        var idStr = group.Id.Replace("group_", "");
                        if (int.TryParse(idStr, out int parsedId))
                            _nextGroupId = Math.Max(_nextGroupId, parsedId + 1);
                    }
                }
                catch
                {
                    // Silently skip malformed group - don't break entire load
                }
            }
        }

        /// <summary>
        /// Moves the editor to the neighbor in the given direction. Dirty edits are saved first. If
        /// there is no neighbor, or the neighbor cannot be built, the editor stays in the current
        /// room. On success it switches rooms, pans to show the new room and clears the tile and
        /// bezier selection.
        /// </summary>
        private void TryMoveRoom(Direction direction)
        {
            if (_world == null)
            {
                return;
            }

            var currentRoom = _world.CurrentRoom;

            // Always save any pending edits before switching rooms so nothing is lost.
            if (_editorDirty)
            {
                SaveCurrentRoomMap(currentRoom);
                _editorDirty = false;
            }

            if (!TryGetNeighborId(currentRoom.Id, direction, out int neighborId))
            {
                return;
            }

            EnsureRoomExists(neighborId, currentRoom.PixelWidth, currentRoom.PixelHeight, addToData: false);
            if (!_world.TryGetRoom(neighborId, out var neighborRoom))
            {
                return;
            }

            _world.SetCurrentRoom(neighborId);
            EnsureRoomFullyVisibleInEditor(neighborRoom);
            _lastRoomId = neighborId;
            _layer1NeedsCache = true;
            // The new room starts with no pending edits.
            _editorDirty = false;
            _selectedTile = null;
            _selectionStack.Clear();
            _tileInfoScroll = 0;
            _selectedBezierPointIndex = -1;
            _bezierHandleMode = BezierHandleMode.None;
            _bezierDragging = false;
        }

        /// <summary>
        /// Pans the editor by the smallest offset that fits the room inside x 0 to VirtualWidth and
        /// y 64 to VirtualHeight. The room rectangle is the editor origin plus the grid position
        /// times the GameplayRect size times the zoom. An axis is left unchanged when the room is
        /// larger than the space available. For example, a room whose left edge is at -30 pans by
        /// +30.
        /// </summary>
        private void EnsureRoomFullyVisibleInEditor(Room room)
        {
            // Nudge the editor view just enough so the new room fits entirely on screen.
            float zoom = _editorZoom;
            float roomW = GameplayRect.Width;
            float roomH = GameplayRect.Height;
            int roomX = room.Id % GridWidth;
            int roomY = room.Id / GridWidth;
            Vector2 origin = GetEditorRoomOrigin(room, zoom);
            float roomLeft = origin.X + roomX * roomW * zoom;
            float roomTop = origin.Y + roomY * roomH * zoom;
            float roomRight = roomLeft + roomW * zoom;
            float roomBottom = roomTop + roomH * zoom;

            float minX = 0f;
            float minY = 64f;
            float maxX = _vr.VirtualWidth;
            float maxY = _vr.VirtualHeight;

            float offsetX = 0;
            float offsetY = 0;

            if (roomW * zoom <= (maxX - minX))
            {
                if (roomLeft < minX)
                {
                    offsetX = minX - roomLeft;
                }
                else if (roomRight > maxX)
                {
                    offsetX = maxX - roomRight;
                }
            }

            if (roomH * zoom <= (maxY - minY))
            {
                if (roomTop < minY)
                {
                    offsetY = minY - roomTop;
                }
                else if (roomBottom > maxY)
                {
                    offsetY = maxY - roomBottom;
                }
            }

            if (offsetX != 0 || offsetY != 0)
            {
                _editorPan += new Vector2(offsetX, offsetY);
            }
        }

        /// <summary>
        /// Runs only when the data holds exactly one room map and its id is 0. It moves that room
        /// to the grid centre and makes it the start room. For a 9 by 7 grid the new id is (7 / 2)
        /// * 9 + 9 / 2 = 3 * 9 + 4 = 31.
        /// </summary>
        private void EnsureCenteredStartRoom()
        {
            if (_data.RoomMaps.Count != 1)
            {
                return;
            }

            var map = _data.RoomMaps[0];
            if (map.RoomId != 0)
            {
                return;
            }

            int centeredId = (GridHeight / 2) * GridWidth + (GridWidth / 2);
            map.RoomId = centeredId;
            _data.Settings.StartRoomId = centeredId;

            // The world is rebuilt because the room id changed. The dialogue, bubble dialogue and
            // trigger systems are then recreated, since their constructors take the world.
            var (rooms, entities, animations) = WorldBuilder.Build(_data, _textures, _spriteLookupById, _flags);
            _world = new WorldManager(rooms, centeredId);
            _dialogue = new DialogueSystem(_data.ChatLines, _data.DialogueLinks, _world);
            _dialogueUI = _pixel != null ? new DialogueUI(_pixel, _dialogue) : null;
            if (_player != null)
            {
                _bubbleDialogue = new BubbleDialogueSystem(
                    _data.DialogueList,
                    _data.DialogueSources,
                    _world,
                    _player);

                var renderer = CreateBubbleTextRenderer();
                var fontTexture = GetTextureOrThrow("Textures/tiles");
                _bubbleDialogueUI = _pixel != null && renderer != null
                    ? new BubbleDialogueUI(_pixel, renderer, _bubbleDialogue, fontTexture, _spriteLookup)
                    : null;

                // The demo dialogue list holds the distinct ids, ignoring case, that start with
                // "demo_".
                _demoDialogueIds = _data.DialogueList
                    .Where(d => d.Id.StartsWith("demo_", StringComparison.OrdinalIgnoreCase))
                    .Select(d => d.Id)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            if (_player != null && _inventory != null)
            {
                // An existing trigger action handler is reused. OnGameStart fires once the new
                // trigger system is built.
                _triggerActionHandler ??= new TriggerActionHandler(this);
                _triggerSystem = new TriggerSystem(
                    _data.Triggers,
                    _world,
                    _player,
                    _inventory,
                    _dialogue,
                    _bubbleDialogue,
                    _flags,
                    _input,
                    _soundManager,
                    _triggerActionHandler
                );
                _triggerSystem.OnGameStart();
                
            }
            // The last room id follows the rebuilt world, and layer 1 is marked for recaching.
            _lastRoomId = _world.CurrentRoomId;
            _layer1NeedsCache = true;
        }

        /// <summary>
        /// Reports a gameplay room change when the player's hitbox passes more than 8 px beyond
        /// GameplayRect on a side that has a neighbor. Sides are checked west, east, north, south,
        /// and the first match wins. The spawn point is placed on the opposite side, about half the
        /// hitbox inside the edge. It returns false if the neighbor room cannot be built. For
        /// example, with GameplayRect.Left 0, a hitbox left of -9 passes the -8 limit and triggers
        /// west.
        /// </summary>
        private bool TryGetRoomBoundsTransition(Vector2 playerPos, Rectangle playerHitbox, out int? newRoomId, out Vector2? newPos)
        {
            newRoomId = null;
            newPos = null;

            if (_world == null)
            {
                return false;
            }

            var currentRoom = _world.CurrentRoom;

            int roomId = currentRoom.Id;
            const int DOOR_MARGIN = 8;
            int margin = DOOR_MARGIN;
            int roomWidth = currentRoom.PixelWidth;
            int roomHeight = currentRoom.PixelHeight;
            int doorMinX = GameplayRect.Left - margin;
            int doorMaxX = GameplayRect.Right + margin;
            int doorMinY = GameplayRect.Top - margin;
            int doorMaxY = GameplayRect.Bottom + margin;

            // Prefer strict door-path transitions so players must reach the actual doors.
            if (playerHitbox.Left < doorMinX && TryGetNeighborId(roomId, Direction.West, out int westId))
            {
                EnsureRoomExists(westId, roomWidth, roomHeight, addToData: false);
                if (!_world.TryGetRoom(westId, out var westRoom))
                {
                    return false;
                }

                newRoomId = westId;
                newPos = new Vector2(GameplayRect.Right - 2 - playerHitbox.Width * 0.5f, playerPos.Y);
                return true;
            }

            if (playerHitbox.Right > doorMaxX && TryGetNeighborId(roomId, Direction.East, out int eastId))
            {
                EnsureRoomExists(eastId, roomWidth, roomHeight, addToData: false);
                if (!_world.TryGetRoom(eastId, out var eastRoom))
                {
                    return false;
                }

                newRoomId = eastId;
                newPos = new Vector2(GameplayRect.Left + 2 + playerHitbox.Width * 0.5f, playerPos.Y);
                return true;
            }

            if (playerHitbox.Top < doorMinY && TryGetNeighborId(roomId, Direction.North, out int northId))
            {
                EnsureRoomExists(northId, roomWidth, roomHeight, addToData: false);
                if (!_world.TryGetRoom(northId, out var northRoom))
                {
                    return false;
                }

                newRoomId = northId;
                // Entering from the south edge of the north room uses an inset of 18 px rather
                // than 2.
                newPos = new Vector2(playerPos.X, GameplayRect.Bottom - 18 - playerHitbox.Height * 0.5f);
                return true;
            }

            if (playerHitbox.Bottom > doorMaxY && TryGetNeighborId(roomId, Direction.South, out int southId))
            {
                EnsureRoomExists(southId, roomWidth, roomHeight, addToData: false);
                if (!_world.TryGetRoom(southId, out var southRoom))
                {
                    return false;
                }

                newRoomId = southId;
                newPos = new Vector2(playerPos.X, GameplayRect.Top + 2 + playerHitbox.Height * 0.5f);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a Room for an id that is not yet loaded. Tiles come from the map data, skipping
        /// null, invalid or unconvertible entries. The size comes from the map data when it is
        /// positive, and from width and height otherwise. With addToData and no map data, an empty
        /// map entry is created first. The name is the Description or "ROOM id", and every world
        /// entity with this room id is attached.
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
            int roomWidth = width;
            int roomHeight = height;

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

            var tilemap = new Tilemap(tiles);
            string roomName = mapData != null && !string.IsNullOrWhiteSpace(mapData.Description)
                ? mapData.Description
                : $"ROOM {roomId}";

            // The four values after the name are passed as -1.
            var newRoom = new Room(roomId, roomName, -1, -1, -1, -1, tilemap, roomWidth, roomHeight);
            foreach (var entity in _world.AllEntities())
            {
                if (entity.RoomId == roomId)
                {
                    newRoom.Entities.Add(entity);
                }
            }

            // The room is added to the world before its groups load and before grid links update.
            // The loop that follows refreshes only neighbors that are already loaded.
            _world.AddRoom(newRoom);
            if (mapData != null)
            {
                LoadGroupsForRoom(newRoom, mapData);
            }

            UpdateGridLinksForRoom(roomId);

            // Update neighbors for grid links
            foreach (Direction dir in Enum.GetValues(typeof(Direction)))
            {
                if (TryGetNeighborId(roomId, dir, out int neighborId))
                {
                    if (_world.TryGetRoom(neighborId, out _))
                    {
                        UpdateGridLinksForRoom(neighborId);
                    }
                }
            }
        }
    }
}
