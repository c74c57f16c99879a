/*
 * Handles one frame of mouse, keyboard and gamepad input for editing the tiles of a room, and
 * includes the helper that turns a stretch-handle drag into tile stretch values. HandleTileEditor
 * runs a fixed priority chain, and the first stage that claims the input returns early. The stages
 * are: an active lasso, then UI hover or capture, then handle drags on the selected tile through
 * HandleTileHandleInteractions, then placing a new tile, Alt-copy, click selection, mouse
 * dragging, saving on release, nudging and deleting with arrow keys or D-pad, and finally
 * right-click. Selection, drag offsets, the handle mode and _editorDirty live in fields that carry
 * over between frames. Every press or release edge is found by comparing against _prevMouseState
 * or _prevGamepadState, so those must still hold the previous frame's input when this runs. Mouse
 * edits only set _editorDirty and are written by SaveCurrentRoomMap when the button is released,
 * while nudges and deletes save at once.
 */
namespace Selvador;

public partial class Take1Game : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Called once per frame with the current room and input. mouseOverUi, uiClickConsumed and
    /// _uiMouseCapture stop all work except an active lasso. allowSelection gates only the
    /// click-to-select and Alt-copy paths, and allowPlacement gates only the tool placement path;
    /// dragging, nudging, deleting and right-click are not gated by either flag.
    /// </summary>
    private void HandleTileEditor(Selvador.World.Room room, Microsoft.Xna.Framework.Input.MouseState mouse, Microsoft.Xna.Framework.Input.KeyboardState keyboard, bool mouseOverUi, bool uiClickConsumed, bool allowSelection, bool allowPlacement)
    {
        // Lasso in progress? Update endpoint Track and commit.
        if (_lassoActive)
        {
            // The lasso end point moves only while the cursor maps into the room; outside it, the
            // last valid end point is kept. The position is converted to room coordinates and
            // truncated to whole units.
            if (TryGetMouseWorldPosition(mouse, room, out var lassoWorld) && TryGetPositionInRoom(room, lassoWorld, out var lassoRoomPos))
            {
                var lassoEditor = EditorToRoomPosition(lassoRoomPos);
                _lassoEnd = new Microsoft.Xna.Framework.Point((int)lassoEditor.X, (int)lassoEditor.Y);
            }
            // The lasso is committed on the frame the left button goes from pressed to released.
            // The return below means a lasso in progress blocks every other editor action, even
            // over the UI.
            if (mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released && _prevMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
            {
                FinalizeLassoSelection(room);
            }
            return;
        }

        if (mouseOverUi || uiClickConsumed || _uiMouseCapture)
        {
            return;
        }

        if (!TryGetMouseWorldPosition(mouse, room, out var worldPosition))
        {
            return;
        }

        if (!TryGetPositionInRoom(room, worldPosition, out var roomPosition))
        {
            return;
        }

        // Editor-space position converted to room coordinates and truncated toward zero (12.7
        // becomes 12). The resulting roomPoint is what handle drags use to compute stretch, skew,
        // rotation and tiling.
        var rotatedRoomPosition = EditorToRoomPosition(roomPosition);
        var roomPoint = new Microsoft.Xna.Framework.Point((int)rotatedRoomPosition.X, (int)rotatedRoomPosition.Y);
        var hasCopyModifier = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftAlt)
            || keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightAlt);
        // Handle interactions are checked before placement and selection, so a click on a handle
        // of the selected tile, or an active handle drag, never also selects or moves a tile.
        var tileHandleConsumed = HandleTileHandleInteractions(room, mouse, roomPoint);
        if (tileHandleConsumed)
        {
            // The handle routine also clears the mode on release and returns true. The save
            // therefore happens here, once per handle drag, instead of on every frame of the drag.
            if (mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released && _prevMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
            {
                if (_editorDirty)
                {
                    SaveCurrentRoomMap(room, recordMapUndo: true);
                    _editorDirty = false;
                }
                _tileHandleMode = TileHandleMode.None;
            }
            return;
        }

        // Placement tool: clicking an empty spot starts dragging a new tile.
        if (allowPlacement && (_editorTileTool != EditorTileTool.Sprite || _editorSelectedSprite != null)
            && mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed
            && _prevMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released
            && TryGetPositionInRoom(room, worldPosition, out var toolRoomPosition))
        {
            // A new tile is placed only on empty ground. If a tile is under the cursor, or
            // CreatePlacementTile returns null, input falls through to the copy and selection
            // checks below.
            var toolEditor = EditorToRoomPosition(toolRoomPosition);
            var existingTiles = GetTilesAtPositionForSelection(room, toolEditor);
            if (existingTiles.Count == 0)
            {
                var newTile = CreatePlacementTile(toolEditor, false);
                if (newTile != null)
                {
                    BeginPlacementDrag(PlacementDragKind.Tile, newTile);
                    return;
                }
            }
        }
        // Alt plus a fresh click copies the first tile in the hit list. The clone's X and Y are
        // set to the cursor position, so it starts at the click point rather than at the source
        // tile's origin, and then rides a placement drag.
        if (allowSelection && hasCopyModifier && mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed
            && _prevMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released
            && TryGetPositionInRoom(room, worldPosition, out var copyRoomPosition))
        {
            var copyEditorPosition = EditorToRoomPosition(copyRoomPosition);
            var copySourceTiles = GetTilesAtPositionForSelection(room, copyEditorPosition);
            if (copySourceTiles.Count > 0)
            {
                var clone = CloneTileInstance(copySourceTiles[0]);
                clone.X = copyEditorPosition.X;
                clone.Y = copyEditorPosition.Y;
                BeginPlacementDrag(PlacementDragKind.Tile, clone);
                return;
            }
        }

        // A fresh left click, meaning pressed this frame and released last frame, either hits a
        // handle, selects or toggles tiles, or clears the selection.
        if (allowSelection && mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed
            && _prevMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released)
        {
            if (TryGetPositionInRoom(room, worldPosition, out roomPosition))
            {
                // selectionPoint is taken from the unconverted position, while tiles are
                // hit-tested with rotatedPosition. selectionPoint only measures how far apart
                // consecutive clicks are when deciding whether to cycle.
                var selectionPoint = new Microsoft.Xna.Framework.Point((int)roomPosition.X, (int)roomPosition.Y);
                var rotatedPosition = EditorToRoomPosition(roomPosition);
                var tileClickConsumed = false;
                // Handle rectangles are in virtual-screen space, so the hit tests below need the
                // virtual mouse position rather than room coordinates.
                if (!TryGetMouseVirtualPosition(mouse, out var virtualMousePosition))
                {
                    return;
                }
                var drawOffset = GetRoomDrawOffset(room);
                var roomOrigin = GetEditorRoomOrigin(room, _editorZoom);

                // Handles exist for any tile that has a sprite and for any non-Path tile. A Path
                // tile without a sprite has no handles and is skipped.
                if (_selectedTile != null && (TryGetTileSprite(_selectedTile, out var clickSelSprite) || _selectedTile.Kind != Selvador.World.TileKind.Sprite))
                {
                    if (TryGetTileScreenHandleRects(_selectedTile, clickSelSprite, drawOffset, roomOrigin,
                            out var clickBoundsRect, out var clickSkewRect, out var clickTilingRect,
                            out var clickRotateRect, out var clickFlipHRect, out var clickFlipVRect))
                    {
                        // The checks run in this order: flip H, flip V, rotate, bounds, skew,
                        // tiling. Where rectangles overlap, the first match wins, so a flip button
                        // sitting inside the bounds rectangle still flips.
                        if (clickFlipHRect.Contains(virtualMousePosition))
                        {
                            _selectedTile.FlipH = !_selectedTile.FlipH;
                            _editorDirty = true;
                            tileClickConsumed = true;
                        }
                        else if (clickFlipVRect.Contains(virtualMousePosition))
                        {
                            _selectedTile.FlipV = !_selectedTile.FlipV;
                            _editorDirty = true;
                            tileClickConsumed = true;
                        }
                        else if (clickRotateRect.Contains(virtualMousePosition))
                        {
                            // Only the mode is set here. The actual rotating, stretching, skewing
                            // or tiling happens on later frames in HandleTileHandleInteractions
                            // while the button stays held.
                            _tileHandleMode = TileHandleMode.Rotation;
                            tileClickConsumed = true;
                        }
                        else if (clickBoundsRect.Contains(virtualMousePosition))
                        {
                            _tileHandleMode = TileHandleMode.Stretch;
                            tileClickConsumed = true;
                        }
                        else if (clickSkewRect.Contains(virtualMousePosition))
                        {
                            _tileHandleMode = TileHandleMode.Skew;
                            tileClickConsumed = true;
                        }
                        else if (clickTilingRect.Contains(virtualMousePosition))
                        {
                            _tileHandleMode = TileHandleMode.Tiling;
                            tileClickConsumed = true;
                        }
                    }
                }

                // float.MinValue in the drag offset is a sentinel meaning "do not drag". The drag
                // code below skips the tile until a plain selection click records a real offset,
                // so grabbing a handle never moves the tile.
                if (tileClickConsumed)
                {
                    _tileHandleClickConsumed = true;
                    _selectedTileDragOffset = new Microsoft.Xna.Framework.Vector2(float.MinValue, float.MinValue);
                    _lastSelectionPoint = selectionPoint;
                    return;
                }
                else
                {
                    // Every tile under the cursor, in the order GetTilesAtPositionForSelection
                    // returns them. Index 0 is the one chosen by plain and Ctrl clicks.
                    var tilesAtPosition = GetTilesAtPositionForSelection(room, rotatedPosition);
                    // With nothing selected, a click that lands in any handle rectangle of a tile
                    // under the cursor selects that tile directly. This is treated as a consumed
                    // click, so it sets the sentinel offset and does not start a drag.
                    if (_selectedTile == null)
                    {
                        foreach (var candidate in tilesAtPosition)
                        {
                            // Same rule as for the selected tile: a Path tile without a sprite has
                            // no handle rectangles to hit.
                            if (!TryGetTileSprite(candidate, out var candidateSprite) && candidate.Kind == Selvador.World.TileKind.Sprite)
                            {
                                continue;
                            }

                            if (TryGetTileScreenHandleRects(candidate, candidateSprite, drawOffset, roomOrigin,
                                    out var candidateBounds,
                                    out var candidateSkew,
                                    out var candidateTiling,
                                    out var candidateRotate,
                                    out var candidateFlipH,
                                    out var candidateFlipV))
                            {
                                if (candidateFlipV.Contains(virtualMousePosition)
                                    || candidateFlipH.Contains(virtualMousePosition)
                                    || candidateRotate.Contains(virtualMousePosition)
                                    || candidateBounds.Contains(virtualMousePosition)
                                    || candidateSkew.Contains(virtualMousePosition)
                                    || candidateTiling.Contains(virtualMousePosition))
                                {
                                    tileClickConsumed = true;
                                    _tileHandleClickConsumed = true;
                                    _selectedTile = candidate;
                                    _selectedGroup = null;
                                    _selectedItem = null;
                                    _selectedAnimatedEntity = null;
                                    _selectionStack = tilesAtPosition;
                                    // The stack index points at the chosen tile, so a following
                                    // nearby click cycles onward from it instead of restarting at
                                    // the first tile.
                                    _selectionStackIndex = tilesAtPosition.IndexOf(candidate);
                                    _selectedTileDragOffset = new Microsoft.Xna.Framework.Vector2(float.MinValue, float.MinValue);
                                    _tileInfoScroll = 0;
                                    _editorTileTool = GetEditorToolForTile(_selectedTile);
                                    if (_selectedTile.Kind == Selvador.World.TileKind.Bezier)
                                    {
                                        // Defaults are ensured before BezierPoints is read. The
                                        // first point is selected, or -1 when the curve has no
                                        // points.
                                        EnsureBezierDefaults(_selectedTile);
                                        _selectedBezierPointIndex = _selectedTile.BezierPoints.Count > 0 ? 0 : -1;
                                        _bezierHandleMode = BezierHandleMode.None;
                                        _bezierDragging = false;
                                    }
                                    break;
                                }
                            }
                        }
                    }

                    if (!tileClickConsumed)
                    {
                        var ctrlHeld = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl)
                            || keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightControl);
                        // Ctrl-click toggles the first hit tile in or out of the multi-selection,
                        // or clears everything on empty ground. _ctrlClickHandled is set in both
                        // cases, and the return keeps the click from also starting a drag.
                        if (ctrlHeld)
                        {
                            _ctrlClickHandled = true;
                            if (tilesAtPosition.Count > 0)
                            {
                                var candidate = tilesAtPosition[0];
                                ToggleTileSelection(room, candidate);
                                _selectionStack = tilesAtPosition;
                                _selectionStackIndex = 0;
                                _selectedTileDragOffset = new Microsoft.Xna.Framework.Vector2(float.MinValue, float.MinValue);
                                _lastSelectionPoint = selectionPoint;
                                _tileInfoScroll = 0;
                                // ToggleTileSelection can leave _selectedTile null, for example
                                // after toggling a tile off, so the tool and bezier state are
                                // refreshed only when a tile remains selected.
                                if (_selectedTile != null)
                                {
                                    _editorTileTool = GetEditorToolForTile(_selectedTile);
                                    if (_selectedTile.Kind == Selvador.World.TileKind.Bezier)
                                    {
                                        EnsureBezierDefaults(_selectedTile);
                                        _selectedBezierPointIndex = _selectedTile.BezierPoints.Count > 0 ? 0 : -1;
                                        _bezierHandleMode = BezierHandleMode.None;
                                        _bezierDragging = false;
                                    }
                                }
                            }
                            else
                            {
                                ClearMultiSelection();
                                _selectedTile = null;
                                _selectedGroup = null;
                                _selectedItem = null;
                                _selectedAnimatedEntity = null;
                                _selectionStack.Clear();
                                _selectionStackIndex = 0;
                                _lastSelectionPoint = selectionPoint;
                                _lastPlacedPos = new Microsoft.Xna.Framework.Vector2(float.MinValue, float.MinValue);
                                _tileInfoScroll = 0;
                                _selectedBezierPointIndex = -1;
                                _bezierHandleMode = BezierHandleMode.None;
                                _bezierDragging = false;
                            }
                            return;
                        }

                        // Repeated clicks near the same spot cycle through overlapping tiles. When
                        // DistanceSquared to the last click is at most 9 and the hit list matches
                        // the current stack, the index advances with wrap-around: with three
                        // tiles, index 2 goes back to 0. Any farther click, or a different set of
                        // tiles, restarts at index 0.
                        if (tilesAtPosition.Count > 0)
                        {
                            if (DistanceSquared(selectionPoint, _lastSelectionPoint) > 9
                                || !IsSameSelectionStack(tilesAtPosition))
                            {
                                _selectionStack = tilesAtPosition;
                                _selectionStackIndex = 0;
                            }
                            else
                            {
                                _selectionStackIndex = (_selectionStackIndex + 1) % _selectionStack.Count;
                            }

                            _selectedTile = _selectionStack[_selectionStackIndex];
                            _selectedGroup = null;
                            _selectedItem = null;
                            _selectedAnimatedEntity = null;

                            // Clicking a tile that is already part of a multi-selection keeps the
                            // group and records each tile's offset from the cursor. For example,
                            // cursor (100,50) and tile (90,40) give offset (10,10); dragging the
                            // cursor to (120,60) later puts that tile at (110,50).
                            if (_selectedTiles.Contains(_selectedTile) && _selectedTiles.Count > 1)
                            {
                                _selectedTileDragOffset = new Microsoft.Xna.Framework.Vector2(
                                    rotatedPosition.X - _selectedTile.X,
                                    rotatedPosition.Y - _selectedTile.Y);
                                _selectedTilesDragOffsets.Clear();
                                foreach (var t in _selectedTiles)
                                {
                                    _selectedTilesDragOffsets[t] = new Microsoft.Xna.Framework.Vector2(
                                        rotatedPosition.X - t.X,
                                        rotatedPosition.Y - t.Y);
                                }
                            }
                            else
                            {
                                // Otherwise the clicked tile replaces the whole multi-selection.
                                // Only the single-tile offset is recorded, so the multi-drag
                                // branch below stays inactive.
                                _selectedTiles.Clear();
                                _selectedTiles.Add(_selectedTile);
                                _selectedTilesDragOffsets.Clear();
                                _selectedTileDragOffset = new Microsoft.Xna.Framework.Vector2(
                                    rotatedPosition.X - _selectedTile.X,
                                    rotatedPosition.Y - _selectedTile.Y);
                            }

                            _tileInfoScroll = 0;
                            _editorTileTool = GetEditorToolForTile(_selectedTile);
                            if (_selectedTile.Kind == Selvador.World.TileKind.Bezier)
                            {
                                EnsureBezierDefaults(_selectedTile);
                                _selectedBezierPointIndex = _selectedTile.BezierPoints.Count > 0 ? 0 : -1;
                                _bezierHandleMode = BezierHandleMode.None;
                                _bezierDragging = false;
                            }

                            // Stored so the next click can tell whether it is near enough to cycle
                            // the stack.
                            _lastSelectionPoint = selectionPoint;
                        }
                        else
                        {
                            // A plain click on empty ground drops the tile selection and resets
                            // the cycling stack, the placement marker and the bezier editing
                            // state.
                            _selectedTile = null;
                            _selectedGroup = null;
                            _selectedTiles.Clear();
                            _selectedTilesDragOffsets.Clear();
                            _selectionStack.Clear();
                            _selectionStackIndex = 0;
                            _lastSelectionPoint = selectionPoint;
                            _lastPlacedPos = new Microsoft.Xna.Framework.Vector2(float.MinValue, float.MinValue);
                            _tileInfoScroll = 0;
                            _selectedBezierPointIndex = -1;
                            _bezierHandleMode = BezierHandleMode.None;
                            _bezierDragging = false;
                        }
                    }
                    else
                    {
                        // This branch runs after a tile was picked by hitting its handle area. If
                        // that same click lies on the new tile's flip buttons, the flip is applied
                        // now. roomPoint is reused to hold the virtual mouse position, because the
                        // flip rectangles are in screen space.
                        if (_selectedTile != null && (TryGetTileSprite(_selectedTile, out clickSelSprite) || _selectedTile.Kind != Selvador.World.TileKind.Sprite))
                        {
                            if (!TryGetMouseVirtualPosition(mouse, out roomPoint))
                            {
                                return;
                            }
                            drawOffset = GetRoomDrawOffset(room);
                            roomOrigin = GetEditorRoomOrigin(room, _editorZoom);
                            if (!TryGetTileScreenHandleRects(_selectedTile, clickSelSprite!, drawOffset, roomOrigin,
                                    out _,
                                    out _,
                                    out _,
                                    out _,
                                    out var flipHClickRect,
                                    out var flipVClickRect))
                            {
                                return;
                            }

                            if (flipHClickRect.Contains(roomPoint))
                            {
                                _selectedTile.FlipH = !_selectedTile.FlipH;
                                _editorDirty = true;
                            }
                            else if (flipVClickRect.Contains(roomPoint))
                            {
                                _selectedTile.FlipV = !_selectedTile.FlipV;
                                _editorDirty = true;
                            }
                        }
                        // Returning ends the frame here, so selecting a tile by its handle area
                        // never also drags it.
                        _lastSelectionPoint = selectionPoint;
                        return;
                    }
                }
            }
        }

        // While the button is held, selected tiles follow the cursor, unless the cursor is over a
        // handle of the selected tile, which belongs to handle dragging.
        if (mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed && !tileHandleConsumed)
        {
            var hoveringHandle = false;
            if (_selectedTile != null)
            {
                var selectedTile = _selectedTile;
                if (TryGetTileSprite(selectedTile, out var selectedSprite) || selectedTile.Kind != Selvador.World.TileKind.Sprite)
                {
                    if (TryGetMouseVirtualPosition(mouse, out var virtualMousePosition))
                    {
                        var drawOffset = GetRoomDrawOffset(room);
                        var roomOrigin = GetEditorRoomOrigin(room, _editorZoom);
                        if (TryGetTileScreenHandleRects(selectedTile, selectedSprite, drawOffset, roomOrigin,
                                out var stretchHandle,
                                out var skewHandle,
                                out var tilingHandle,
                                out var rotationHandle,
                                out var flipHHandle,
                                out var flipVHandle))
                        {
                            hoveringHandle = flipVHandle.Contains(virtualMousePosition)
                                || flipHHandle.Contains(virtualMousePosition)
                                || rotationHandle.Contains(virtualMousePosition)
                                || stretchHandle.Contains(virtualMousePosition)
                                || skewHandle.Contains(virtualMousePosition)
                                || tilingHandle.Contains(virtualMousePosition);
                        }
                    }
                }
            }

            if (!hoveringHandle && TryGetPositionInRoom(room, worldPosition, out roomPosition))
            {
                var rotatedPosition = EditorToRoomPosition(roomPosition);
                // A multi-drag uses the per-tile offsets recorded on the selecting click. Locked
                // tiles and tiles without a stored offset stay put. The map is marked dirty even
                // if every tile was locked.
                if (HasMultiSelection() && _selectedTiles.Count > 0 && _selectedTilesDragOffsets.Count > 0)
                {
                    foreach (var selectedTile in _selectedTiles)
                    {
                        if (selectedTile.Locked)
                        {
                            continue;
                        }
                        if (!_selectedTilesDragOffsets.TryGetValue(selectedTile, out var offset)) continue;
                        selectedTile.X = rotatedPosition.X - offset.X;
                        selectedTile.Y = rotatedPosition.Y - offset.Y;
                    }
                    _editorDirty = true;
                }
                else if (_selectedTile != null && !_selectedTile.Locked
                    && _selectedTileDragOffset.X != float.MinValue
                    && _selectedTileDragOffset.Y != float.MinValue)
                {
                    // Reached only when a real offset was recorded; the float.MinValue sentinel
                    // blocks the move. The tile keeps the same offset from the cursor for the
                    // whole drag.
                    _selectedTile.X = rotatedPosition.X - _selectedTileDragOffset.X;
                    _selectedTile.Y = rotatedPosition.Y - _selectedTileDragOffset.Y;
                    _editorDirty = true;
                }
            }
        }
        else if (_prevMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed
            && mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released)
        {
            // On release, a drag is saved once. All drag offsets and placement markers are then
            // reset, so the next press starts from a clean state; (-1,-1) and float.MinValue serve
            // as "none" markers.
            if (_editorDirty)
            {
                SaveCurrentRoomMap(room, recordMapUndo: true);
                _editorDirty = false;
            }
            _selectedTilesDragOffsets.Clear();
            _selectedTileDragOffset = new Microsoft.Xna.Framework.Vector2(float.MinValue, float.MinValue);
            _selectedItemsDragOffsets.Clear();
            _selectedAnimatedDragOffsets.Clear();
            _lastPlacedCell = new Microsoft.Xna.Framework.Point(-1, -1);
            _lastPlacedPos = new Microsoft.Xna.Framework.Vector2(float.MinValue, float.MinValue);
        }

        // Arrow keys nudge every member of a multi-selection: 10 units with Shift held, otherwise
        // 1. Each key is checked on its own, so two arrows first pressed in the same frame move
        // diagonally. The result is saved right away.
        if (HasMultiSelection())
        {
            var movedTiles = false;
            var keyFine = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift) || keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightShift)
                ? 10 : 1;
            if (IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Left, keyboard))
            {
                foreach (var t in _selectedTiles)
                {
                    if (!t.Locked) t.X -= keyFine;
                }
                foreach (var item in _selectedItems)
                {
                    // An item's lock flag is read from the entity with the same Id in
                    // _data.Entities. An item with no matching entity is treated as unlocked and
                    // still moves.
                    var entity = _data.Entities.FirstOrDefault(e => e.Id == item.Id);
                    if (entity?.Locked != true)
                        item.Position = new Microsoft.Xna.Framework.Vector2(item.Position.X - keyFine, item.Position.Y);
                }
                foreach (var animated in _selectedAnimatedEntities)
                {
                    if (!animated.Data.Locked)
                        animated.Position = new Microsoft.Xna.Framework.Vector2(animated.Position.X - keyFine, animated.Position.Y);
                }
                movedTiles = true;
            }
            if (IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Right, keyboard))
            {
                foreach (var t in _selectedTiles)
                {
                    if (!t.Locked) t.X += keyFine;
                }
                foreach (var item in _selectedItems)
                {
                    var entity = _data.Entities.FirstOrDefault(e => e.Id == item.Id);
                    if (entity?.Locked != true)
                        item.Position = new Microsoft.Xna.Framework.Vector2(item.Position.X + keyFine, item.Position.Y);
                }
                foreach (var animated in _selectedAnimatedEntities)
                {
                    if (!animated.Data.Locked)
                        animated.Position = new Microsoft.Xna.Framework.Vector2(animated.Position.X + keyFine, animated.Position.Y);
                }
                movedTiles = true;
            }
            if (IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Up, keyboard))
            {
                foreach (var t in _selectedTiles)
                {
                    if (!t.Locked) t.Y -= keyFine;
                }
                foreach (var item in _selectedItems)
                {
                    var entity = _data.Entities.FirstOrDefault(e => e.Id == item.Id);
                    if (entity?.Locked != true)
                        item.Position = new Microsoft.Xna.Framework.Vector2(item.Position.X, item.Position.Y - keyFine);
                }
                foreach (var animated in _selectedAnimatedEntities)
                {
                    if (!animated.Data.Locked)
                        animated.Position = new Microsoft.Xna.Framework.Vector2(animated.Position.X, animated.Position.Y - keyFine);
                }
                movedTiles = true;
            }
            if (IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Down, keyboard))
            {
                foreach (var t in _selectedTiles)
                {
                    if (!t.Locked) t.Y += keyFine;
                }
                foreach (var item in _selectedItems)
                {
                    var entity = _data.Entities.FirstOrDefault(e => e.Id == item.Id);
                    if (entity?.Locked != true)
                        item.Position = new Microsoft.Xna.Framework.Vector2(item.Position.X, item.Position.Y + keyFine);
                }
                foreach (var animated in _selectedAnimatedEntities)
                {
                    if (!animated.Data.Locked)
                        animated.Position = new Microsoft.Xna.Framework.Vector2(animated.Position.X, animated.Position.Y + keyFine);
                }
                movedTiles = true;
            }
            if (movedTiles)
            {
                _editorDirty = true;
                SaveCurrentRoomMap(room, recordMapUndo: true);
                _editorDirty = false;
            }
            // Delete removes the whole multi-selection and saves. The return skips the single-tile
            // and right-click handling for this frame.
            if (IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Delete, keyboard))
            {
                RemoveSelectedItems(room);
                _editorDirty = true;
                SaveCurrentRoomMap(room, recordMapUndo: true);
                _editorDirty = false;
                return;
            }
        }

        // Single-tile nudging with the same step sizes. A locked tile ignores both keyboard and
        // D-pad nudges.
        if (_selectedTile != null && !HasMultiSelection())
        {
            var movedTile = false;
            var keyFine = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift) || keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightShift)
                ? 10 : 1;
            if (!_selectedTile.Locked && IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Left, keyboard))
            {
                _selectedTile.X -= keyFine;
                movedTile = true;
            }
            if (!_selectedTile.Locked && IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Right, keyboard))
            {
                _selectedTile.X += keyFine;
                movedTile = true;
            }
            if (!_selectedTile.Locked && IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Up, keyboard))
            {
                _selectedTile.Y -= keyFine;
                movedTile = true;
            }
            if (!_selectedTile.Locked && IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Down, keyboard))
            {
                _selectedTile.Y += keyFine;
                movedTile = true;
            }

            // Only the first connected gamepad among player indices 0 to 3 is used. D-pad edges
            // are compared with _prevGamepadState, and the keyboard's Shift state still chooses
            // the 10-unit step.
            Microsoft.Xna.Framework.Input.GamePadState? projGp = null;
            for (var gi = 0; gi < 4; gi++)
            {
                var gs = Microsoft.Xna.Framework.Input.GamePad.GetState((Microsoft.Xna.Framework.PlayerIndex)gi);
                if (gs.IsConnected) { projGp = gs; break; }
            }
            if (projGp != null && !_selectedTile.Locked)
            {
                var gp = projGp.Value;
                var projLeftPress = gp.DPad.Left == Microsoft.Xna.Framework.Input.ButtonState.Pressed && _prevGamepadState.DPad.Left == Microsoft.Xna.Framework.Input.ButtonState.Released;
                var projRightPress = gp.DPad.Right == Microsoft.Xna.Framework.Input.ButtonState.Pressed && _prevGamepadState.DPad.Right == Microsoft.Xna.Framework.Input.ButtonState.Released;
                var projUpPress = gp.DPad.Up == Microsoft.Xna.Framework.Input.ButtonState.Pressed && _prevGamepadState.DPad.Up == Microsoft.Xna.Framework.Input.ButtonState.Released;
                var projDownPress = gp.DPad.Down == Microsoft.Xna.Framework.Input.ButtonState.Pressed && _prevGamepadState.DPad.Down == Microsoft.Xna.Framework.Input.ButtonState.Released;
                if (projLeftPress)
                {
                    _selectedTile.X -= keyFine;
                    movedTile = true;
                }
                if (projRightPress)
                {
                    _selectedTile.X += keyFine;
                    movedTile = true;
                }
                if (projUpPress)
                {
                    _selectedTile.Y -= keyFine;
                    movedTile = true;
                }
                if (projDownPress)
                {
                    _selectedTile.Y += keyFine;
                    movedTile = true;
                }
            }
            // Delete is checked before the movement save; the save after removal also writes any
            // nudge made earlier in this frame.
            if (IsKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Delete, keyboard))
            {
                RemoveSelectedTile(room);
                _editorDirty = true;
                SaveCurrentRoomMap(room, recordMapUndo: true);
                _editorDirty = false;
                return;
            }
            if (movedTile)
            {
                _editorDirty = true;
                SaveCurrentRoomMap(room, recordMapUndo: true);
                _editorDirty = false;
            }
        }

        // Right-click adds a point to a selected bezier tile; otherwise it
        // picks the sprite of the tile under the cursor as the editor selection.
        if (mouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed
            && _prevMouseState.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Released
            && TryGetPositionInRoom(room, worldPosition, out var rightClickWorld))
        {
            // A right-click on a selected bezier tile first tries to add a point. Only when
            // TryAddBezierPointAt returns false does the sprite of the first hit tile become the
            // editor's selected sprite, and only if that tile has one.
            var rcRoomPos = EditorToRoomPosition(rightClickWorld);
            var rcTiles = GetTilesAtPositionForSelection(room, rcRoomPos);
            if (_selectedTile != null
                && _selectedTile.Kind == Selvador.World.TileKind.Bezier
                && TryAddBezierPointAt(_selectedTile, rcRoomPos))
            {
                _editorDirty = true;
                SaveCurrentRoomMap(room, recordMapUndo: true);
                _editorDirty = false;
                return;
            }
            if (rcTiles.Count > 0 && TryGetTileSprite(rcTiles[0], out var rcSprite))
            {
                SetEditorSelectedSprite(rcSprite);
            }
        }
    }
    /// <summary>
    /// Returns true whenever it took the mouse input this frame, which tells HandleTileEditor to
    /// skip placement, selection and dragging. Bezier handles come first. Next, a fresh click on a
    /// flip button toggles that flip, while a click on the rotate, bounds, skew or tiling handle
    /// sets _tileHandleMode. After that, the active mode is applied on every frame the button is
    /// held and is cleared on release.
    /// </summary>
    private bool HandleTileHandleInteractions(Selvador.World.Room room, Microsoft.Xna.Framework.Input.MouseState mouse, Microsoft.Xna.Framework.Point roomPoint)
    {
        if (_selectedTile == null)
        {
            return false;
        }

        var selectedTile = _selectedTile;
        Selvador.Data.SpriteDefinition? sprite;
        // A Path tile without a sprite has no handles. For every other kind, sprite may still be
        // null, and the adjust methods receive it as it is.
        if (!TryGetTileSprite(selectedTile, out sprite) && selectedTile.Kind == Selvador.World.TileKind.Sprite)
        {
            return false;
        }

        if (!TryGetMouseVirtualPosition(mouse, out var virtualMousePosition))
        {
            return false;
        }

        // Bezier point and control handles take priority over the generic handles, so the point
        // editor wins where they overlap.
        if (selectedTile.Kind == Selvador.World.TileKind.Bezier
            && HandleBezierHandleInteractions(mouse, roomPoint, virtualMousePosition, room))
        {
            return true;
        }

        var drawOffset = GetRoomDrawOffset(room);
        var roomOrigin = GetEditorRoomOrigin(room, _editorZoom);
        if (!TryGetTileScreenHandleRects(
                selectedTile,
                sprite!,
                drawOffset,
                roomOrigin,
                out var boundsRect,
                out var skewRect,
                out var tilingRect,
                out var rotateRect,
                out var flipHRect,
                out var flipVRect))
        {
            return false;
        }

        // Handles respond only to the press edge, so holding the button over a flip button flips
        // once instead of once per frame.
        if (mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed
            && _prevMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released)
        {
            if (flipHRect.Contains(virtualMousePosition))
            {
                selectedTile.FlipH = !selectedTile.FlipH;
                _editorDirty = true;
                _tileHandleClickConsumed = true;
                return true;
            }

            if (flipVRect.Contains(virtualMousePosition))
            {
                selectedTile.FlipV = !selectedTile.FlipV;
                _editorDirty = true;
                _tileHandleClickConsumed = true;
                return true;
            }

            if (rotateRect.Contains(virtualMousePosition))
            {
                _tileHandleMode = TileHandleMode.Rotation;
                _tileHandleClickConsumed = true;
                return true;
            }

            if (boundsRect.Contains(virtualMousePosition))
            {
                _tileHandleMode = TileHandleMode.Stretch;
                _tileHandleClickConsumed = true;
                return true;
            }

            if (skewRect.Contains(virtualMousePosition))
            {
                _tileHandleMode = TileHandleMode.Skew;
                _tileHandleClickConsumed = true;
                return true;
            }

            if (tilingRect.Contains(virtualMousePosition))
            {
                _tileHandleMode = TileHandleMode.Tiling;
                _tileHandleClickConsumed = true;
                return true;
            }
        }
        // Once a mode is set, the cursor does not need to stay over the handle. Each held frame
        // recomputes the transform from roomPoint and then normalizes it.
        if (_tileHandleMode != TileHandleMode.None)
        {
            if (mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
            {
                if (_tileHandleMode == TileHandleMode.Stretch)
                {
                    AdjustTileStretch(selectedTile, sprite!, roomPoint);
                }
                else if (_tileHandleMode == TileHandleMode.Skew)
                {
                    AdjustTileSkew(selectedTile, sprite!, roomPoint);
                }
                else if (_tileHandleMode == TileHandleMode.Rotation)
                {
                    AdjustTileRotation(selectedTile, sprite!, roomPoint);
                }
                else if (_tileHandleMode == TileHandleMode.Tiling)
                {
                    AdjustTileTiling(selectedTile, sprite!, roomPoint);
                }

                // Normalizing after every adjustment keeps the tile's transform values in the form
                // the rest of the editor expects before the map is saved.
                NormalizeTileTransform(selectedTile);
                _editorDirty = true;
                return true;
            }

            // Clearing the mode and returning true lets the caller see a consumed release and save
            // the map once for the whole drag.
            if (_prevMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                && mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released)
            {
                _tileHandleMode = TileHandleMode.None;
                return true;
            }
        }

        // False when nothing was hit and no handle drag is active, so normal selection and
        // dragging proceed.
        return false;
    }
    /// <summary>
    /// Turns the cursor position into StretchX and StretchY. The cursor is rotated by the inverse
    /// of the tile's rotation around the center of its base-size box, which expresses it in the
    /// tile's unrotated frame. Width and height are measured from the tile origin to that point,
    /// inclusive. The base size is a Path tile's sprite size (1 if the sprite is null) or, for
    /// other kinds, the shape size (at least 1), and stretch is whatever exceeds it.
    /// </summary>
    private void AdjustTileStretch(Selvador.World.TileInstance tile, Selvador.Data.SpriteDefinition sprite, Microsoft.Xna.Framework.Point roomPoint)
    {
        var spriteWidth = tile.Kind == Selvador.World.TileKind.Sprite ? sprite?.Width ?? 1 : Math.Max(1, tile.ShapeWidth);
        var spriteHeight = tile.Kind == Selvador.World.TileKind.Sprite ? sprite?.Height ?? 1 : Math.Max(1, tile.ShapeHeight);
        var rotationRadians = Microsoft.Xna.Framework.MathHelper.ToRadians(tile.RotationDeg);
        var baseSize = Selvador.World.TileRenderUtils.GetBaseSize(tile, sprite);
        var center = new Microsoft.Xna.Framework.Vector2(tile.X + baseSize.X * 0.5f, tile.Y + baseSize.Y * 0.5f);
        // Undoing the rotation makes dragging along the tile's own axes stretch that axis even
        // when the tile is turned. At 0 degrees the point is unchanged.
        var rotatedPoint = Rotate(new Microsoft.Xna.Framework.Vector2(roomPoint.X, roomPoint.Y) - center, -rotationRadians) + center;
        // The +1 makes the size inclusive of the cursor's unit. For example, tile X = 100 and
        // rotated cursor X = 130.4 give floor(30.4) + 1 = 31. A cursor left of or above the origin
        // gives 1.
        var newWidth = Math.Max(1, (int)MathF.Floor(rotatedPoint.X - tile.X) + 1);
        var newHeight = Math.Max(1, (int)MathF.Floor(rotatedPoint.Y - tile.Y) + 1);

        // Stretch never shrinks below the base size and is capped at 1024. With a shape width of
        // 16 and a new width of 31, StretchX becomes 15; a new width of 10 gives 0.
        tile.StretchX = Math.Clamp(newWidth - spriteWidth, 0, TileStretchMax);
        tile.StretchY = Math.Clamp(newHeight - spriteHeight, 0, TileStretchMax);
    }
}
