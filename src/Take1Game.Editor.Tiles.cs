/*
 * Turns each frame's mouse, keyboard and gamepad input into tile edits for one room.
 * HandleTileEditor runs the checks in a fixed order: lasso tracking first, then transform handles
 * on the selected tile through HandleTileHandleInteractions, then tile placement, alt-drag copies,
 * click selection, dragging, arrow and D-pad nudging, delete, and right-click actions. Presses and
 * releases are detected by comparing the current mouse with _prevMouseState, so the caller must
 * keep that field at the previous frame's state. Edits set _editorDirty, and SaveCurrentRoomMap
 * clears it again. A drag offset of float.MinValue marks that no drag is in progress.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Entities;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Per-frame entry for tile editing; each branch that finishes an action returns early, so at
    /// most one of placement, copy or selection starts on a given press. If the mouse is outside
    /// the world or the room, the method returns before the keyboard code, so nudging and Delete
    /// only work while the cursor is over the room.
    /// </summary>
    private void HandleTileEditor(
        Selvador.World.Room room,
        MouseState mouse,
        KeyboardState keyboard,
        bool mouseOverUi,
        bool uiClickConsumed,
        bool allowSelection,
        bool allowPlacement)
    {
        // Lasso selection handling (runs first to avoid conflicts)
        if (_lassoActive)
        {
            // Update lasso end point
            if (TryGetMouseWorldPosition(mouse, room, out var worldPos) &&
                TryGetPositionInRoom(room, worldPos, out var pos))
            {
                // The lasso end is kept in room coordinates truncated to whole units; when the
                // cursor leaves the room the last valid end point is kept.
                var roomPos = EditorToRoomPosition(pos);
                _lassoEnd = new Microsoft.Xna.Framework.Point((int)roomPos.X, (int)roomPos.Y);
            }
            
            // Complete lasso selection on mouse release
            if (mouse.LeftButton == ButtonState.Released && _prevMouseState.LeftButton == ButtonState.Pressed)
            {
                // The lasso is closed on the release edge, the frame where the button goes from
                // pressed to released.
                FinalizeLassoSelection(room);
            }
            
            // Returning here stops handles, selection and placement from acting on the same drag
            // that is drawing the lasso.
            return; // Don't process other interactions while lasso is active
        }

        // Any UI hover, UI-consumed click or UI mouse capture gives the UI priority, and the tile
        // editor ignores the mouse entirely.
        if (mouseOverUi || uiClickConsumed || _uiMouseCapture)
        {
            return;
        }

        // Without a world position there is nothing to hit-test, so the rest of the frame is
        // skipped.
        if (!TryGetMouseWorldPosition(mouse, room, out var worldPosition))
        {
            return;
        }

        if (!TryGetPositionInRoom(room, worldPosition, out var posValue))
        {
            return;
        }

        // roomPoint is the integer room position that the handle adjusters use while a handle drag
        // is active.
        var roomPosValue = EditorToRoomPosition(posValue);
        var roomPoint = new Point((int)roomPosValue.X, (int)roomPosValue.Y);
        var altDown = keyboard.IsKeyDown(Keys.LeftAlt) || keyboard.IsKeyDown(Keys.RightAlt);

        // Handles are checked before placement and selection, so dragging a handle across other
        // tiles neither selects them nor creates new tiles.
        var handledByHandles = HandleTileHandleInteractions(room, mouse, roomPoint);
        if (handledByHandles)
        {
            // This release frame ends a handle edit; the transform changes from all the held
            // frames are written in a single save here.
            if (mouse.LeftButton == ButtonState.Released &&
                _prevMouseState.LeftButton == ButtonState.Pressed)
            {
                if (_editorDirty)
                {
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                }

                // HandleTileHandleInteractions also resets the mode on release; resetting it here
                // as well leaves no handle mode active after the save.
                _tileHandleMode = TileHandleMode.None;
            }

            return;
        }

        // Placement should win over selecting an existing tile so we don't require selecting first.
        if (allowPlacement &&
            _editorTileTool != EditorTileTool.Select &&
            mouse.LeftButton == ButtonState.Pressed &&
            _prevMouseState.LeftButton == ButtonState.Released)
        {
            if (TryGetPositionInRoom(room, worldPosition, out var placePos))
            {
                var roomPos = EditorToRoomPosition(placePos);
                // New tiles are only created on empty spots; a press on an existing tile falls
                // through to the selection code instead.
                var existing = GetTilesAtPositionForSelection(room, roomPos);
                if (existing.Count == 0)
                {
                    // If no tile can be created (null), the press falls through to the later
                    // branches.
                    var created = CreatePlacementTile(roomPos, snap: false);
                    if (created != null)
                    {
                        // The new tile is handed to the placement drag, which moves it with the
                        // cursor from here on.
                        BeginPlacementDrag(PlacementDragKind.Tile, created);
                        return;
                    }
                }
            }
        }

        // Alt-drag to create a copy
        if (allowSelection && altDown &&
            mouse.LeftButton == ButtonState.Pressed &&
            _prevMouseState.LeftButton == ButtonState.Released)
        {
            if (TryGetPositionInRoom(room, worldPosition, out var pos))
            {
                var roomPos = EditorToRoomPosition(pos);
                // Only the first tile returned for the point is copied, even when several tiles
                // overlap there.
                var tiles = GetTilesAtPositionForSelection(room, roomPos);
                if (tiles.Count > 0)
                {
                    // Create a copy immediately
                    var original = tiles[0];
                    var copy = CloneTileInstance(original);
                    // The copy is moved to the click point instead of keeping the original's
                    // position, so its origin jumps to the cursor before the drag starts.
                    copy.X = roomPos.X;
                    copy.Y = roomPos.Y;
                    
                    BeginPlacementDrag(PlacementDragKind.Tile, copy);
                    return;
                }
            }
        }

        // Selection runs on the press edge only; holding the button is handled by the drag code
        // further down.
        if (allowSelection &&
            mouse.LeftButton == ButtonState.Pressed &&
            _prevMouseState.LeftButton == ButtonState.Released)
        {
            if (TryGetPositionInRoom(room, worldPosition, out var selectPosition))
            {
                // point stays in editor space, unlike roomPos, and is stored in
                // _lastSelectionPoint for the click-distance test that decides whether to cycle
                // through overlapping tiles.
                var point = new Point((int)selectPosition.X, (int)selectPosition.Y);
                var roomPos = EditorToRoomPosition(selectPosition);
                var clickedOnHandle = false;
                if (!TryGetMouseVirtualPosition(mouse, out var virtualPoint))
                {
                    return;
                }
                var drawOffset = GetRoomDrawOffset(room);
                var origin = GetEditorRoomOrigin(room, _editorZoom);

                // Sprite tiles need a sprite definition to compute handle rectangles; other kinds
                // go ahead with spriteDef left at its default value.
                if (_selectedTile != null &&
                    (TryGetTileSprite(_selectedTile, out var spriteDef) || _selectedTile.Kind != TileKind.Sprite) &&
                    TryGetTileScreenHandleRects(
                        _selectedTile,
                        spriteDef,
                        drawOffset,
                        origin,
                        out var stretchRect,
                        out var skewRect,
                        out var tilingRect,
                        out var rotRect,
                        out var flipH,
                        out var flipV))
                {
                    // The handle rectangles are tested in a fixed order, flip H, flip V, rotation,
                    // stretch, skew, tiling, so where two overlap the earlier one wins.
                    if (flipH.Contains(virtualPoint))
                    {
                        _selectedTile.FlipH = !_selectedTile.FlipH;
                        _editorDirty = true;
                        clickedOnHandle = true;
                    }
                    else if (flipV.Contains(virtualPoint))
                    {
                        _selectedTile.FlipV = !_selectedTile.FlipV;
                        _editorDirty = true;
                        clickedOnHandle = true;
                    }
                    else if (rotRect.Contains(virtualPoint))
                    {
                        _tileHandleMode = TileHandleMode.Rotation;
                        clickedOnHandle = true;
                    }
                    else if (stretchRect.Contains(virtualPoint))
                    {
                        _tileHandleMode = TileHandleMode.Stretch;
                        clickedOnHandle = true;
                    }
                    else if (skewRect.Contains(virtualPoint))
                    {
                        _tileHandleMode = TileHandleMode.Skew;
                        clickedOnHandle = true;
                    }
                    else if (tilingRect.Contains(virtualPoint))
                    {
                        _tileHandleMode = TileHandleMode.Tiling;
                        clickedOnHandle = true;
                    }
                }

                // A click on a handle of the already selected tile keeps the selection and starts
                // or applies that handle instead of reselecting.
                if (clickedOnHandle)
                {
                    _tileHandleClickConsumed = true;
                    // Reset drag offset to prevent snapping when releasing mouse after handle edit
                    _selectedTileDragOffset = new Vector2(float.MinValue, float.MinValue);
                    _lastSelectionPoint = point;
                    return;
                }

                var tiles = GetTilesAtPositionForSelection(room, roomPos);

                // With nothing selected, a click on a handle of a tile under the cursor selects
                // that tile directly. Only tiles found at the click point are tested, so a handle
                // lying outside its tile's bounds is not found this way.
                if (_selectedTile == null)
                {
                    foreach (var tile in tiles)
                    {
                        // Skips sprite tiles whose sprite definition cannot be resolved, because
                        // their handle rectangles cannot be computed.
                        if (!TryGetTileSprite(tile, out var tileSpriteDef) && tile.Kind == TileKind.Sprite)
                        {
                            continue;
                        }

                        if (TryGetTileScreenHandleRects(
                                tile,
                                tileSpriteDef,
                                drawOffset,
                                origin,
                                out var tileStretchRect,
                                out var tileSkewRect,
                                out var tileTilingRect,
                                out var tileRotRect,
                                out var tileFlipH,
                                out var tileFlipV))
                        {
                            if (tileFlipH.Contains(virtualPoint) ||
                                tileFlipV.Contains(virtualPoint) ||
                                tileRotRect.Contains(virtualPoint) ||
                                tileStretchRect.Contains(virtualPoint) ||
                                tileSkewRect.Contains(virtualPoint) ||
                                tileTilingRect.Contains(virtualPoint))
                            {
                                clickedOnHandle = true;
                                _tileHandleClickConsumed = true;
                                _selectedTile = tile;
                                _selectedGroup = null;
                                _selectedItem = null;
                                _selectedAnimatedEntity = null;
                                // The hit list becomes the selection stack, so later plain clicks
                                // at the same spot cycle on from this tile.
                                _selectionStack = tiles;
                                _selectionStackIndex = tiles.IndexOf(tile);
                                _selectedTileDragOffset = new Vector2(float.MinValue, float.MinValue);
                                _tileInfoScroll = 0;
                                // The active tool is switched to match the kind of the newly
                                // selected tile.
                                _editorTileTool = GetEditorToolForTile(_selectedTile);
                                if (_selectedTile.Kind == TileKind.Bezier)
                                {
                                    EnsureBezierDefaults(_selectedTile);
                                    // Bezier tiles get default data, then the first control point
                                    // is selected, or -1 when the curve has no points.
                                    _selectedBezierPointIndex = _selectedTile.BezierPoints.Count > 0 ? 0 : -1;
                                    _bezierHandleMode = BezierHandleMode.None;
                                    _bezierDragging = false;
                                }
                                break;
                            }
                        }
                    }
                }

                // Ordinary selection path; it also runs when the loop above found no handle under
                // the cursor.
                if (!clickedOnHandle)
                {
                    // Ctrl+click adds/removes from multi-selection
                    if (keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl))
                    {
                        _ctrlClickHandled = true;
                        if (tiles.Count > 0)
                        {
                            // Ctrl+click toggles only the first tile under the cursor in or out of
                            // the multi-selection and resets the cycle stack to this hit list.
                            ToggleTileSelection(room, tiles[0]);
                            _selectionStack = tiles;
                            _selectionStackIndex = 0;
                            _selectedTileDragOffset = new Vector2(float.MinValue, float.MinValue);
                            _lastSelectionPoint = point;
                            _tileInfoScroll = 0;

                            // Tool and bezier state are only refreshed when a primary tile is
                            // still set after the toggle.
                            if (_selectedTile != null)
                            {
                                _editorTileTool = GetEditorToolForTile(_selectedTile);
                                if (_selectedTile.Kind == TileKind.Bezier)
                                {
                                    EnsureBezierDefaults(_selectedTile);
                                    _selectedBezierPointIndex = _selectedTile.BezierPoints.Count > 0 ? 0 : -1;
                                    _bezierHandleMode = BezierHandleMode.None;
                                    _bezierDragging = false;
                                }
                            }

                            return;
                        }

                        // Clear multi-selection when ctrl+clicking empty space
                        ClearMultiSelection();
                        _selectedTile = null;
                        _selectedGroup = null;
                        _selectedItem = null;
                        _selectedAnimatedEntity = null;
                        _selectionStack.Clear();
                        _selectionStackIndex = 0;
                        _lastSelectionPoint = point;
                        // _lastPlacedPos is reset to its float.MinValue sentinel together with the
                        // selection.
                        _lastPlacedPos = new Vector2(float.MinValue, float.MinValue);
                        _tileInfoScroll = 0;
                        _selectedBezierPointIndex = -1;
                        _bezierHandleMode = BezierHandleMode.None;
                        _bezierDragging = false;
                        return;
                    }
                    else if (tiles.Count > 0)
                    {
                        // Repeated clicks within 3 units (distance squared at most 9) on the same
                        // set of tiles step through that set; a larger move or a different set
                        // restarts at index 0. Example: a click at (10,10) followed by one at
                        // (12,12) gives 8, so the index advances, and with three tiles it goes 0,
                        // 1, 2, 0; a click at (14,10) gives 16 and restarts.
                        if (DistanceSquared(point, _lastSelectionPoint) > 9 || !IsSameSelectionStack(tiles))
                        {
                            _selectionStack = tiles;
                            _selectionStackIndex = 0;
                        }
                        else
                        {
                            _selectionStackIndex = (_selectionStackIndex + 1) % _selectionStack.Count;
                        }

                        // The tile chosen from the stack replaces any selected group, item or
                        // animated entity.
                        _selectedTile = _selectionStack[_selectionStackIndex];
                        _selectedGroup = null;
                        _selectedItem = null;
                        _selectedAnimatedEntity = null;

                        // Check if clicked on a tile in multi-selection
                        if (_selectedTiles.Contains(_selectedTile) && _selectedTiles.Count > 1)
                        {
                            // Start multi-select drag for all selected tiles
                            _selectedTileDragOffset = new Vector2(
                                roomPos.X - _selectedTile.X,
                                roomPos.Y - _selectedTile.Y);
                            // Each selected tile stores its offset from the cursor so the group
                            // keeps its spacing while dragged. Example: cursor at (100,50) and a
                            // tile at (90,40) give an offset of (10,10); moving the cursor to
                            // (120,50) puts that tile at (110,40).
                            _selectedTilesDragOffsets.Clear();
                            foreach (var tile in _selectedTiles)
                            {
                                _selectedTilesDragOffsets[tile] = new Vector2(
                                    roomPos.X - tile.X,
                                    roomPos.Y - tile.Y);
                            }
                        }
                        else
                        {
                            // Clear multi-selection and select single tile
                            _selectedTiles.Clear();
                            // A click on a tile outside the multi-selection collapses it to that
                            // one tile; with the offset map cleared, the drag code below uses the
                            // single-tile path.
                            _selectedTiles.Add(_selectedTile);
                            _selectedTilesDragOffsets.Clear();
                            _selectedTileDragOffset = new Vector2(
                                roomPos.X - _selectedTile.X,
                                roomPos.Y - _selectedTile.Y);
                        }

                        _tileInfoScroll = 0;
                        _editorTileTool = GetEditorToolForTile(_selectedTile);
                        // Bezier tiles get the same point and handle reset as in the
                        // handle-selection path.
                        if (_selectedTile.Kind == TileKind.Bezier)
                        {
                            EnsureBezierDefaults(_selectedTile);
                            _selectedBezierPointIndex = _selectedTile.BezierPoints.Count > 0 ? 0 : -1;
                            _bezierHandleMode = BezierHandleMode.None;
                            _bezierDragging = false;
                        }

                        _lastSelectionPoint = point;
                    }
                    else
                    {
                        // A plain click on empty space clears the tile selection and the cycle
                        // stack; items and animated entities are not cleared here.
                        _selectedTile = null;
                        _selectedGroup = null;
                        _selectedTiles.Clear();
                        _selectedTilesDragOffsets.Clear();
                        _selectionStack.Clear();
                        _selectionStackIndex = 0;
                        _lastSelectionPoint = point;
                        _lastPlacedPos = new Vector2(float.MinValue, float.MinValue);
                        _tileInfoScroll = 0;
                        _selectedBezierPointIndex = -1;
                        _bezierHandleMode = BezierHandleMode.None;
                        _bezierDragging = false;
                    }
                }
                else
                {
                    // Reached only after the loop above selected a tile through one of its
                    // handles; if that click landed on a flip button, the flip is applied right
                    // away.
                    if (_selectedTile != null && 
                        (TryGetTileSprite(_selectedTile, out var handleSpriteDef) || _selectedTile.Kind != TileKind.Sprite))
                    {
                        // The virtual position is read again and the rectangles recomputed for the
                        // newly selected tile, whose handles differ from those tested in the loop.
                        if (!TryGetMouseVirtualPosition(mouse, out var currentVirtualPoint))
                        {
                            return;
                        }

                        var drawOffset2 = GetRoomDrawOffset(room);
                        var origin2 = GetEditorRoomOrigin(room, _editorZoom);
                        if (!TryGetTileScreenHandleRects(
                                _selectedTile,
                                handleSpriteDef,
                                drawOffset2,
                                origin2,
                                out _,
                                out _,
                                out _,
                                out _,
                                out var handleFlipH,
                                out var handleFlipV))
                        {
                            return;
                        }

                        if (handleFlipH.Contains(currentVirtualPoint))
                        {
                            _selectedTile.FlipH = !_selectedTile.FlipH;
                            _editorDirty = true;
                        }
                        else if (handleFlipV.Contains(currentVirtualPoint))
                        {
                            _selectedTile.FlipV = !_selectedTile.FlipV;
                            _editorDirty = true;
                        }
                    }
                    // The click point is recorded so the next nearby click is measured against it
                    // for cycling.
                    _lastSelectionPoint = point;
                    return;
                }
            }
        }

        // Held-button dragging; it also runs on the press frame itself, right after the selection
        // code has set up the offsets.
        if (mouse.LeftButton == ButtonState.Pressed &&
            !handledByHandles)
        {
            // Check if user is editing the selected tile's transforms
            var isEditingSelectedTile = false;
            // The handle hit test is repeated so that pressing on a handle of the selected tile
            // does not also move the tile.
            if (_selectedTile != null &&
                (TryGetTileSprite(_selectedTile, out var spriteDef) || _selectedTile.Kind != TileKind.Sprite))
            {
                if (TryGetMouseVirtualPosition(mouse, out var virtualMousePoint))
                {
                    var drawOffset = GetRoomDrawOffset(room);
                    var origin = GetEditorRoomOrigin(room, _editorZoom);
                    if (TryGetTileScreenHandleRects(
                            _selectedTile,
                            spriteDef,
                            drawOffset,
                            origin,
                            out var stretchRect,
                            out var skewRect,
                            out var tilingRect,
                            out var rotRect,
                            out var flipH,
                            out var flipV))
                    {
                        isEditingSelectedTile = flipH.Contains(virtualMousePoint) ||
                                              flipV.Contains(virtualMousePoint) ||
                                              rotRect.Contains(virtualMousePoint) ||
                                              stretchRect.Contains(virtualMousePoint) ||
                                              skewRect.Contains(virtualMousePoint) ||
                                              tilingRect.Contains(virtualMousePoint);
                    }
                }
            }

            // Only move tile(s) if not editing the selected tile's transforms
            if (!isEditingSelectedTile &&
                TryGetPositionInRoom(room, worldPosition, out var dragPos))
            {
                // Dragged tile positions are derived from the cursor's room position minus the
                // offsets stored when the drag began.
                var roomPos = EditorToRoomPosition(dragPos);

                // Handle multi-select drag
                if (HasMultiSelection() && _selectedTiles.Count > 0 && _selectedTilesDragOffsets.Count > 0)
                {
                    // Locked tiles, and tiles with no stored offset, stay where they are during a
                    // group drag.
                    foreach (var tile in _selectedTiles)
                    {
                        if (!tile.Locked && _selectedTilesDragOffsets.TryGetValue(tile, out var offset))
                        {
                            tile.X = roomPos.X - offset.X;
                            tile.Y = roomPos.Y - offset.Y;
                        }
                    }
                    // Only the dirty flag is set while dragging; the save happens once, on
                    // release.
                    _editorDirty = true;
                }
                // Handle single tile drag
                else if (_selectedTile != null &&
                    !_selectedTile.Locked &&
                    _selectedTileDragOffset.X != float.MinValue &&
                    _selectedTileDragOffset.Y != float.MinValue)
                {
                    // The single-tile drag needs a real offset; the float.MinValue sentinel set by
                    // handle clicks or ctrl-clicks keeps the tile still.
                    _selectedTile.X = roomPos.X - _selectedTileDragOffset.X;
                    _selectedTile.Y = roomPos.Y - _selectedTileDragOffset.Y;
                    _editorDirty = true;
                }
            }
        }
        else if (_prevMouseState.LeftButton == ButtonState.Pressed &&
                 mouse.LeftButton == ButtonState.Released)
        {
            // The release edge writes all accumulated drag edits in one save.
            if (_editorDirty)
            {
                SaveCurrentRoomMap(room);
                _editorDirty = false;
            }

            // Clear drag offsets after releasing, but keep selection
            _selectedTilesDragOffsets.Clear();
            _selectedItemsDragOffsets.Clear();
            _selectedAnimatedDragOffsets.Clear();
            // Placement tracking is reset to its sentinels (-1,-1) and float.MinValue, ready for
            // the next drag.
            _lastPlacedCell = new Point(-1, -1);
            _lastPlacedPos = new Vector2(float.MinValue, float.MinValue);
        }

        // Arrow key movement for multi-select
        if (HasMultiSelection())
        {
            var movedMulti = false;
            // Shift makes each nudge 10 units instead of 1; keyboard nudges move one step per key
            // press.
            var amount = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift) ? 10 : 1;
            // Tiles, items and animated entities in the multi-selection all move together, and
            // locked ones are skipped.
            if (IsKeyJustPressed(Keys.Left, keyboard))
            {
                foreach (var tile in _selectedTiles)
                {
                    if (!tile.Locked) tile.X -= amount;
                }
                foreach (var item in _selectedItems)
                {
                    // An item's lock flag is read from the entity data with the same Id; when no
                    // match exists, ?.Locked is null, which is not true, so the item still moves.
                    if (_data.Entities.FirstOrDefault(e => e.Id == item.Id)?.Locked != true)
                    {
                        item.Position = new Vector2(item.Position.X - amount, item.Position.Y);
                    }
                }
                foreach (var animEntity in _selectedAnimatedEntities)
                {
                    if (!animEntity.Data.Locked)
                    {
                        animEntity.Position = new Vector2(animEntity.Position.X - amount, animEntity.Position.Y);
                    }
                }
                movedMulti = true;
            }
            if (IsKeyJustPressed(Keys.Right, keyboard))
            {
                foreach (var tile in _selectedTiles)
                {
                    if (!tile.Locked) tile.X += amount;
                }
                foreach (var item in _selectedItems)
                {
                    if (_data.Entities.FirstOrDefault(e => e.Id == item.Id)?.Locked != true)
                    {
                        item.Position = new Vector2(item.Position.X + amount, item.Position.Y);
                    }
                }
                foreach (var animEntity in _selectedAnimatedEntities)
                {
                    if (!animEntity.Data.Locked)
                    {
                        animEntity.Position = new Vector2(animEntity.Position.X + amount, animEntity.Position.Y);
                    }
                }
                movedMulti = true;
            }
            if (IsKeyJustPressed(Keys.Up, keyboard))
            {
                foreach (var tile in _selectedTiles)
                {
                    if (!tile.Locked) tile.Y -= amount;
                }
                foreach (var item in _selectedItems)
                {
                    if (_data.Entities.FirstOrDefault(e => e.Id == item.Id)?.Locked != true)
                    {
                        item.Position = new Vector2(item.Position.X, item.Position.Y - amount);
                    }
                }
                foreach (var animEntity in _selectedAnimatedEntities)
                {
                    if (!animEntity.Data.Locked)
                    {
                        animEntity.Position = new Vector2(animEntity.Position.X, animEntity.Position.Y - amount);
                    }
                }
                movedMulti = true;
            }
            if (IsKeyJustPressed(Keys.Down, keyboard))
            {
                foreach (var tile in _selectedTiles)
                {
                    if (!tile.Locked) tile.Y += amount;
                }
                foreach (var item in _selectedItems)
                {
                    if (_data.Entities.FirstOrDefault(e => e.Id == item.Id)?.Locked != true)
                    {
                        item.Position = new Vector2(item.Position.X, item.Position.Y + amount);
                    }
                }
                foreach (var animEntity in _selectedAnimatedEntities)
                {
                    if (!animEntity.Data.Locked)
                    {
                        animEntity.Position = new Vector2(animEntity.Position.X, animEntity.Position.Y + amount);
                    }
                }
                movedMulti = true;
            }

            // Every nudge frame saves immediately instead of waiting for a mouse release.
            if (movedMulti)
            {
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
            }

            // Delete removes the whole multi-selection, saves, and ends the frame.
            if (IsKeyJustPressed(Keys.Delete, keyboard))
            {
                RemoveSelectedItems(room);
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
                return;
            }
        }
        else if (_selectedTile != null)
        {
            // Single-selection nudging works the same way, and the first connected gamepad's D-pad
            // can also move the tile.
            var movedSelected = false;
            var amount = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift) ? 10 : 1;
            // A locked tile ignores keyboard and D-pad moves, but Delete below still removes it.
            if (!_selectedTile.Locked)
            {
                if (IsKeyJustPressed(Keys.Left, keyboard))
                {
                    _selectedTile.X -= amount;
                    movedSelected = true;
                }

                if (IsKeyJustPressed(Keys.Right, keyboard))
                {
                    _selectedTile.X += amount;
                    movedSelected = true;
                }

                if (IsKeyJustPressed(Keys.Up, keyboard))
                {
                    _selectedTile.Y -= amount;
                    movedSelected = true;
                }

                if (IsKeyJustPressed(Keys.Down, keyboard))
                {
                    _selectedTile.Y += amount;
                    movedSelected = true;
                }
            }

            GamePadState? gamepadState = null;
            // Only the first connected gamepad out of the four player slots is used.
            for (var i = 0; i < 4; i++)
            {
                var state = GamePad.GetState((PlayerIndex)i);
                if (state.IsConnected)
                {
                    gamepadState = state;
                    break;
                }
            }

            if (gamepadState is { } pad && !_selectedTile.Locked)
            {
                // D-pad presses use edge detection against _prevGamepadState, and the Shift-based
                // step size applies to them too.
                var left = pad.DPad.Left == ButtonState.Pressed && _prevGamepadState.DPad.Left == ButtonState.Released;
                var right = pad.DPad.Right == ButtonState.Pressed && _prevGamepadState.DPad.Right == ButtonState.Released;
                var up = pad.DPad.Up == ButtonState.Pressed && _prevGamepadState.DPad.Up == ButtonState.Released;
                var down = pad.DPad.Down == ButtonState.Pressed && _prevGamepadState.DPad.Down == ButtonState.Released;

                if (left)
                {
                    _selectedTile.X -= amount;
                    movedSelected = true;
                }

                if (right)
                {
                    _selectedTile.X += amount;
                    movedSelected = true;
                }

                if (up)
                {
                    _selectedTile.Y -= amount;
                    movedSelected = true;
                }

                if (down)
                {
                    _selectedTile.Y += amount;
                    movedSelected = true;
                }
            }

            // Delete is handled before the move save and returns, so a nudge and a delete in the
            // same frame lead to a single save.
            if (IsKeyJustPressed(Keys.Delete, keyboard))
            {
                RemoveSelectedTile(room);
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
                return;
            }

            if (movedSelected)
            {
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
            }
        }

        // A right click on a bezier tile first tries to add a control point; if that fails, it
        // picks the sprite of the first tile under the cursor.
        if (mouse.RightButton == ButtonState.Pressed &&
            _prevMouseState.RightButton == ButtonState.Released &&
            TryGetPositionInRoom(room, worldPosition, out var rightPos))
        {
            var roomPos = EditorToRoomPosition(rightPos);
            var tiles = GetTilesAtPositionForSelection(room, roomPos);

            if (_selectedTile != null && _selectedTile.Kind == TileKind.Bezier)
            {
                // A successful point insert saves and ends the frame, so the sprite pick below is
                // skipped.
                if (TryAddBezierPointAt(_selectedTile, roomPos))
                {
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                    return;
                }
            }
            // This sets the editor's current sprite to the sprite of the first tile at the click,
            // for later placement.
            if (tiles.Count > 0 && TryGetTileSprite(tiles[0], out var spriteDef))
            {
                SetEditorSelectedSprite(spriteDef);
            }
        }
    }

    /// <summary>
    /// Returns true whenever the selected tile's handles took the mouse this frame, which makes
    /// HandleTileEditor skip placement and selection. A press on a handle sets _tileHandleMode,
    /// held frames apply that mode, and release clears it.
    /// </summary>
    private bool HandleTileHandleInteractions(Selvador.World.Room room, MouseState mouse, Point roomPoint)
    {
        if (_selectedTile == null)
        {
            return false;
        }

        // Sprite tiles without a resolvable sprite have no handles; other tile kinds continue with
        // a default spriteDef.
        if (!TryGetTileSprite(_selectedTile, out var spriteDef) && _selectedTile.Kind == TileKind.Sprite)
        {
            return false;
        }

        if (!TryGetMouseVirtualPosition(mouse, out var virtualPoint))
        {
            return false;
        }

        // Bezier control points are tested before the generic handles, so they win where both
        // overlap.
        if (_selectedTile.Kind == TileKind.Bezier)
        {
            if (HandleBezierHandleInteractions(mouse, roomPoint, virtualPoint, room))
            {
                return true;
            }
        }

        var drawOffset = GetRoomDrawOffset(room);
        var origin = GetEditorRoomOrigin(room, _editorZoom);
        if (!TryGetTileScreenHandleRects(
                _selectedTile,
                spriteDef,
                drawOffset,
                origin,
                out var stretchRect,
                out var skewRect,
                out var tilingRect,
                out var rotRect,
                out var flipHRect,
                out var flipVRect))
        {
            return false;
        }

        // Hit tests only run on the press edge; the flip buttons act at once, and the other
        // handles just set the mode applied on later frames.
        if (mouse.LeftButton == ButtonState.Pressed &&
            _prevMouseState.LeftButton == ButtonState.Released)
        {
            // Flip buttons toggle immediately
            if (flipHRect.Contains(virtualPoint))
            {
                _selectedTile.FlipH = !_selectedTile.FlipH;
                _editorDirty = true;
                _tileHandleClickConsumed = true;
                return true;
            }
            if (flipVRect.Contains(virtualPoint))
            {
                _selectedTile.FlipV = !_selectedTile.FlipV;
                _editorDirty = true;
                _tileHandleClickConsumed = true;
                return true;
            }

            if (rotRect.Contains(virtualPoint))
            {
                _tileHandleMode = TileHandleMode.Rotation;
                _tileHandleClickConsumed = true;
                return true;
            }

            if (stretchRect.Contains(virtualPoint))
            {
                _tileHandleMode = TileHandleMode.Stretch;
                _tileHandleClickConsumed = true;
                return true;
            }

            if (skewRect.Contains(virtualPoint))
            {
                _tileHandleMode = TileHandleMode.Skew;
                _tileHandleClickConsumed = true;
                return true;
            }

            if (tilingRect.Contains(virtualPoint))
            {
                _tileHandleMode = TileHandleMode.Tiling;
                _tileHandleClickConsumed = true;
                return true;
            }
        }

        // With no active mode and no handle pressed, the mouse is left to the rest of the editor.
        if (_tileHandleMode == TileHandleMode.None)
        {
            return false;
        }

        // While the button is held, the active mode is applied again from the current room point
        // each frame, then the transform is normalized. Only the dirty flag is set; the caller
        // saves on release.
        if (mouse.LeftButton == ButtonState.Pressed)
        {
            if (_tileHandleMode == TileHandleMode.Stretch)
            {
                AdjustTileStretch(_selectedTile, spriteDef, roomPoint);
            }
            else if (_tileHandleMode == TileHandleMode.Skew)
            {
                AdjustTileSkew(_selectedTile, spriteDef, roomPoint);
            }
            else if (_tileHandleMode == TileHandleMode.Rotation)
            {
                AdjustTileRotation(_selectedTile, spriteDef, roomPoint);
            }
            else if (_tileHandleMode == TileHandleMode.Tiling)
            {
                AdjustTileTiling(_selectedTile, spriteDef, roomPoint);
            }

            NormalizeTileTransform(_selectedTile);
            _editorDirty = true;
            return true;
        }

        // Returning true on release lets the caller save the accumulated edit and reset its own
        // state.
        if (_prevMouseState.LeftButton == ButtonState.Pressed &&
            mouse.LeftButton == ButtonState.Released)
        {
            _tileHandleMode = TileHandleMode.None;
            return true;
        }

        // The mode is still set but the button is neither held nor just released, so the frame is
        // not consumed.
        return false;
    }
}
