/*
 * Runs the editor tools for animated entities in the current room. Mouse clicks select, drag,
 * place or copy entities as templates, arrow keys and the D-pad nudge the selection, and Delete
 * removes it. Placement and removal keep room.Entities, _data.AnimatedEntities and the
 * moving-platform manager in step. Hit-testing and camera focus both use a bounding box built from
 * the sprites of the entity's current animation frame. Switching editor mode saves pending work,
 * commits open text fields and rebuilds the renderers for the new mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Microsoft.Xna.Framework.Media;
using Selvador.Input;
using Selvador.Interactions;
using Selvador.Scripting;
using Selvador.Core;
using Selvador.UI;
using Selvador.Video;
using Selvador.World;
using Selvador.Utils;
using Selvador.Audio;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Handles one frame of animated-entity editing. The allow* flags control which mouse actions
    /// may act. Mouse handling is skipped while the pointer is over UI or a UI click was consumed.
    /// Press edges are found by comparing against _prevMouseState and _prevGamepadState, which this
    /// method reads but never updates.
    /// </summary>
    private void HandleAnimatedEntityEditor(Room room, MouseState mouse, KeyboardState keyboard, bool mouseOverUi, bool uiClickConsumed, bool allowSelection, bool allowDeselection, bool allowPlacement)
    {
        if (_animatedEntityEditor == null)
        {
            return;
        }

        // Read once, so arrow keys and Delete are ignored while a text field is being typed into;
        // otherwise typing would move or delete the selected entity.
        var isUiTextInputActive = _animatedEntityEditor.IsAnyTextEditing;

        if (!mouseOverUi && !uiClickConsumed && TryGetMouseWorldPosition(mouse, room, out var worldPos))
        {
            // Only the press edge counts as a click. While the button stays held on later frames,
            // control reaches the drag branch below instead.
            var mouseClicked = mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released;
            var altHeld = keyboard.IsKeyDown(Keys.LeftAlt) || keyboard.IsKeyDown(Keys.RightAlt);

            if (mouseClicked && TryGetPositionInRoom(room, worldPos, out var editorPos))
            {
                var roomPos = EditorToRoomPosition(editorPos);
                // The hit-test works in room coordinates and never returns locked entities, so a
                // locked entity can't be clicked, selected or copied here.
                var clicked = GetAnimatedEntityAtPosition(room, roomPos);

                // In place mode, a click on empty space starts a placement drag and returns, which
                // skips selection and dragging for this frame. A click on an existing entity falls
                // through and selects it, which also leaves place mode.
                if (allowPlacement && _animatedEntityEditor.PlaceMode && clicked == null)
                {
                    BeginPlacementDrag(PlacementDragKind.AnimatedEntity, null);
                    return;
                }

                // Alt+click copies the clicked entity's data as the template, enters place mode
                // and starts a placement drag at once. It also clears the single selection.
                if (allowSelection && altHeld && clicked != null)
                {
                    var template = CloneAnimatedEntityData(clicked.Data);
                    _animatedEntityEditor.SetTemplate(template);
                    _animatedEntityEditor.PlaceMode = true;
                    _animatedEntityEditor.EditSelected = false;
                    _selectedAnimatedEntity = null;
                    BeginPlacementDrag(PlacementDragKind.AnimatedEntity, null);
                    return;
                }

                if (allowSelection && clicked != null)
                {
                    _selectedAnimatedEntity = clicked;
                    // Offset from the entity origin to the click point, so a drag does not snap
                    // the origin to the cursor. For example, a click at (110, 45) on an entity at
                    // (100, 40) stores (10, 5).
                    _selectedAnimatedDragOffset = new Vector2(roomPos.X - clicked.Position.X, roomPos.Y - clicked.Position.Y);
                    _animatedEntityEditor.ResetSelection();
                    _animatedEntityEditor.PlaceMode = false;
                    _animatedEntityEditor.EditSelected = true;
                    // Selecting an entity clears the tile and item selections, so only one kind of
                    // selection stays active.
                    ClearTileSelectionState();
                    _selectedItem = null;
                }
                else if (allowDeselection && clicked == null && _selectedAnimatedEntity != null)
                {
                    _selectedAnimatedEntity = null;
                }
            }

            // Dragging runs on every frame the button is held, not only on the press edge. On the
            // click frame itself the entity stays put, because the offset was just measured from
            // its position.
            if (mouse.LeftButton == ButtonState.Pressed && !_animatedEntityEditor.PlaceMode)
            {
                if (_selectedAnimatedEntity != null && !_selectedAnimatedEntity.Data.Locked && TryGetPositionInRoom(room, worldPos, out var dragEditorPos))
                {
                    var dragRoomPos = EditorToRoomPosition(dragEditorPos);
                    // Continuing the example, a cursor at (130, 60) minus the offset (10, 5) puts
                    // the origin at (120, 55).
                    var newPos = new Vector2(dragRoomPos.X - _selectedAnimatedDragOffset.X, dragRoomPos.Y - _selectedAnimatedDragOffset.Y);
                    // Both the live entity and its data record are updated, so the move shows at
                    // once and is written out by the next save.
                    _selectedAnimatedEntity.SetBasePosition(newPos);
                    _selectedAnimatedEntity.Data.X = newPos.X;
                    _selectedAnimatedEntity.Data.Y = newPos.Y;
                    _editorDirty = true;
                }
            }
            else if (_prevMouseState.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released && _editorDirty)
            {
                SaveCurrentRoomMap(room);
                _editorDirty = false;
            }

            // Right-click on an entity loads a copy of it as the template and enters place mode.
            // Unlike Alt+click, it starts no placement drag.
            if (mouse.RightButton == ButtonState.Pressed && _prevMouseState.RightButton == ButtonState.Released && TryGetPositionInRoom(room, worldPos, out var rightClickPos))
            {
                var roomPos = EditorToRoomPosition(rightClickPos);
                var right = GetAnimatedEntityAtPosition(room, roomPos);
                if (right != null && _animatedEntityEditor != null)
                {
                    var cloned = CloneAnimatedEntityData(right.Data);
                    _animatedEntityEditor.SetTemplate(cloned);
                    _animatedEntityEditor.PlaceMode = true;
                    _animatedEntityEditor.EditSelected = false;
                    _selectedAnimatedEntity = null;
                }
            }
        }

        // Nudging needs an unlocked selection, a pointer away from the UI, no consumed UI click
        // and no active text input.
        if (_selectedAnimatedEntity != null && !mouseOverUi && !uiClickConsumed && !_selectedAnimatedEntity.Data.Locked && !isUiTextInputActive)
        {
            var moved = false;
            var newPos = _selectedAnimatedEntity.Position;
            // Holding Shift moves 10 units per press; otherwise each press moves 1.
            var step = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift) ? 10 : 1;

            // Each key press edge moves the entity once. Opposite keys pressed on the same frame
            // cancel each other out.
            if (IsKeyJustPressed(Keys.Left, keyboard)) { newPos.X -= step; moved = true; }
            if (IsKeyJustPressed(Keys.Right, keyboard)) { newPos.X += step; moved = true; }
            if (IsKeyJustPressed(Keys.Up, keyboard)) { newPos.Y -= step; moved = true; }
            if (IsKeyJustPressed(Keys.Down, keyboard)) { newPos.Y += step; moved = true; }

            // Only the first connected gamepad among the four player indices is read; the others
            // are ignored.
            GamePadState? gamepadState = null;
            for (int i = 0; i < 4; i++)
            {
                var playerIndex = (PlayerIndex)i;
                var state = GamePad.GetState(playerIndex);
                if (state.IsConnected)
                {
                    gamepadState = state;
                    break;
                }
            }

            if (gamepadState.HasValue)
            {
                var currentGamepadState = gamepadState.Value;
                // D-pad presses use the same edge test as the keys, compared against
                // _prevGamepadState.
                var dpadLeft = currentGamepadState.DPad.Left == ButtonState.Pressed && _prevGamepadState.DPad.Left == ButtonState.Released;
                var dpadRight = currentGamepadState.DPad.Right == ButtonState.Pressed && _prevGamepadState.DPad.Right == ButtonState.Released;
                var dpadUp = currentGamepadState.DPad.Up == ButtonState.Pressed && _prevGamepadState.DPad.Up == ButtonState.Released;
                var dpadDown = currentGamepadState.DPad.Down == ButtonState.Pressed && _prevGamepadState.DPad.Down == ButtonState.Released;

                if (dpadLeft) { newPos.X -= step; moved = true; }
                if (dpadRight) { newPos.X += step; moved = true; }
                if (dpadUp) { newPos.Y -= step; moved = true; }
                if (dpadDown) { newPos.Y += step; moved = true; }
            }

            // A nudge saves the map at once, so every arrow or D-pad press causes one map write.
            if (moved)
            {
                _selectedAnimatedEntity.SetBasePosition(newPos);
                _selectedAnimatedEntity.Data.X = newPos.X;
                _selectedAnimatedEntity.Data.Y = newPos.Y;
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
            }
        }

        // Delete removes a locked entity from nothing. Even so, the map is still saved and the
        // selection is cleared.
        if (_selectedAnimatedEntity != null && !isUiTextInputActive && IsKeyJustPressed(Keys.Delete, keyboard))
        {
            var entity = _selectedAnimatedEntity;
            if (!entity.Data.Locked)
            {
                // The entity is removed from the platform manager, the room's entity list and the
                // game data list, so no stale copy stays in any of them.
                _movingPlatformManager?.UnregisterPlatform(entity);
                room.Entities.Remove(entity);
                _data.AnimatedEntities.Remove(entity.Data);
            }
            _editorDirty = true;
            SaveCurrentRoomMap(room);
            _editorDirty = false;
            _selectedAnimatedEntity = null;
        }
    }

    /// <summary>
    /// Places a copy of the template, so later template edits do not affect the placed entity. The
    /// copy's RoomId and position are overwritten. The new entity becomes the selection with a zero
    /// drag offset, and the editor leaves place mode. Nothing is saved here.
    /// </summary>
    private void PlaceAnimatedEntityAt(Room room, Vector2 pos, AnimatedEntityData template)
    {
        var data = CloneAnimatedEntityData(template);
        data.RoomId = room.Id;
        data.X = pos.X;
        data.Y = pos.Y;
        _data.AnimatedEntities.Add(data);

        // Builds the runtime entity from the data record, which was already added to _data, so
        // both refer to the same AnimatedEntityData.
        var entity = AnimatedEntityFactory.Create(data, _textures, _spriteLookupById, _flags, room.PixelWidth, room.PixelHeight, GridWidth);
        // When the entity reports a room change, both room ids are passed to
        // _world.TransferEntity. Nothing happens while _world is null.
        entity.OnRoomChanged = (oldRoomId, newRoomId) =>
        {
            _world?.TransferEntity(entity, oldRoomId, newRoomId);
        };
        room.Entities.Add(entity);
        _selectedAnimatedEntity = entity;
        // The offset is zero because no click point inside the new entity is known.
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

    /// <summary>
    /// Removes whatever GetAnimatedEntityAtPosition finds, so locked entities and entities of other
    /// rooms are never removed. The map is not saved here.
    /// </summary>
    private void RemoveAnimatedEntityAt(Room room, Vector2 pos)
    {
        var entity = GetAnimatedEntityAtPosition(room, pos);
        if (entity == null)
        {
            return;
        }

        _movingPlatformManager?.UnregisterPlatform(entity);
        room.Entities.Remove(entity);
        _data.AnimatedEntities.Remove(entity.Data);
        if (ReferenceEquals(_selectedAnimatedEntity, entity))
        {
            _selectedAnimatedEntity = null;
        }
    }

    /// <summary>
    /// Walks the list from the end, so the most recently added matching entity wins when several
    /// overlap. Entities whose RoomId is not this room are skipped. The position is truncated to
    /// integers before the bounds test.
    /// </summary>
    private AnimatedEntity? GetAnimatedEntityAtPosition(Room room, Vector2 pos)
    {
        for (var i = room.Entities.Count - 1; i >= 0; i--)
        {
            var entity = room.Entities[i];
            if (entity.RoomId != room.Id)
            {
                continue;
            }

            if (entity is AnimatedEntity animated && !animated.Data.Locked && GetAnimatedEntityBounds(animated).Contains((int)pos.X, (int)pos.Y))
            {
                return animated;
            }
        }

        return null;
    }

    /// <summary>
    /// Creates the template list if it is null. If the list is empty and an editor exists, the
    /// editor's current template is copied in, selected as index 0, and the game data is saved.
    /// </summary>
    private void EnsureAnimatedEntityTemplates()
    {
        _data.AnimatedEntityTemplates ??= new List<AnimatedEntityData>();
        if (_data.AnimatedEntityTemplates.Count == 0 && _animatedEntityEditor != null)
        {
            var template = CloneAnimatedEntityData(_animatedEntityEditor.Template);
            _data.AnimatedEntityTemplates.Add(template);
            _animatedEntityEditor.SetTemplate(template);
            _animatedEntityEditor.SetSelectedEntityIndex(0);
            SaveGameData();
        }
    }

    /// <summary>
    /// Linear search over every world entity for the one whose Data is this exact object; an equal
    /// copy does not match.
    /// </summary>
    private AnimatedEntity? FindAnimatedEntityByData(AnimatedEntityData data)
    {
        if (_world == null)
        {
            return null;
        }

        foreach (var entity in _world.AllEntities())
        {
            if (entity is AnimatedEntity animated && ReferenceEquals(animated.Data, data))
            {
                return animated;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the room-space box around the current frame's sprites. Each sprite is centred on its
    /// offset and tiles to the right and downward. Example: a 16-wide sprite with StretchX 4 and
    /// TileH 3, at sprite X 10 on an entity at X 100, gives effectiveW 20 and left 100. Right is
    /// 110 + 40 + 10 = 160, so the width is 60.
    /// </summary>
    private Rectangle GetAnimatedEntityBounds(AnimatedEntity entity)
    {
        // Without a frame or sprites, a 1x1 box at the entity position still gives hit-testing and
        // focus something to use.
        if (!entity.TryGetCurrentFrameData(out var frame) || frame.Sprites.Count == 0)
        {
            return new Rectangle((int)entity.Position.X, (int)entity.Position.Y, 1, 1);
        }

        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = int.MinValue;
        var maxY = int.MinValue;

        foreach (var sprite in frame.Sprites)
        {
            // Sprites whose id is missing from the lookup add nothing to the box.
            if (!_spriteLookupById.TryGetValue(sprite.SpriteId, out var def))
            {
                continue;
            }

            // Tile counts are clamped to at least 1 and stretches to at least 0, so bad data can't
            // shrink or invert the box.
            var tileH = Math.Max(1, sprite.TileH);
            var tileV = Math.Max(1, sprite.TileV);
            var stretchX = Math.Max(0, sprite.StretchX);
            var stretchY = Math.Max(0, sprite.StretchY);
            var effectiveW = def.Width + stretchX;
            var effectiveH = def.Height + stretchY;
            var halfW = effectiveW / 2f;
            var halfH = effectiveH / 2f;
            var drawX = entity.Position.X + sprite.X;
            var drawY = entity.Position.Y + sprite.Y;
            var left = drawX - halfW;
            var top = drawY - halfH;
            var right = drawX + ((tileH - 1) * effectiveW) + halfW;
            var bottom = drawY + ((tileV - 1) * effectiveH) + halfH;
            // Floor and Ceiling round outward, so fractional edges stay inside the integer box.
            minX = Math.Min(minX, (int)Math.Floor(left));
            minY = Math.Min(minY, (int)Math.Floor(top));
            maxX = Math.Max(maxX, (int)Math.Ceiling(right));
            maxY = Math.Max(maxY, (int)Math.Ceiling(bottom));
        }

        // If every sprite was skipped, the bounds still hold their starting values, and the same
        // 1x1 fallback is used.
        if (minX == int.MaxValue)
        {
            return new Rectangle((int)entity.Position.X, (int)entity.Position.Y, 1, 1);
        }

        // Width and height are kept at least 1 so the rectangle is never empty.
        return new Rectangle(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
    }

    /// <summary>
    /// Builds a new record with the same values. Tint, colour replacements, trigger ids and travel
    /// offsets become new objects, and animations and movements are rebuilt through CloneAnimation
    /// and CloneMovement. A null trigger list becomes empty, and a null Exit or Spawn inside
    /// existing travel offsets becomes an empty DirectionOffsetsData.
    /// </summary>
    private AnimatedEntityData CloneAnimatedEntityData(AnimatedEntityData source)
    {
        var clone = new AnimatedEntityData
        {
            Type = source.Type,
            RoomId = source.RoomId,
            X = source.X,
            Y = source.Y,
            Hue = source.Hue,
            TintColor = source.TintColor == null ? null : new ColorData
            {
                R = source.TintColor.R,
                G = source.TintColor.G,
                B = source.TintColor.B,
                A = source.TintColor.A
            },
            ColorReplacements = source.ColorReplacements?.Select(r => new ColorReplaceData
            {
                From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
            }).ToList(),
            AttachedTriggerIds = source.AttachedTriggerIds?.ToList() ?? new List<string>(),
            ActiveAnimationId = source.ActiveAnimationId,
            Animations = source.Animations.Select(CloneAnimation).ToList(),
            Movements = source.Movements.Select(CloneMovement).ToList(),
            TravelBoundaryOffsets = source.TravelBoundaryOffsets == null ? null : new TravelBoundaryOffsetsData
            {
                Exit = source.TravelBoundaryOffsets.Exit == null ? new DirectionOffsetsData() : new DirectionOffsetsData
                {
                    N = source.TravelBoundaryOffsets.Exit.N,
                    E = source.TravelBoundaryOffsets.Exit.E,
                    S = source.TravelBoundaryOffsets.Exit.S,
                    W = source.TravelBoundaryOffsets.Exit.W
                },
                Spawn = source.TravelBoundaryOffsets.Spawn == null ? new DirectionOffsetsData() : new DirectionOffsetsData
                {
                    N = source.TravelBoundaryOffsets.Spawn.N,
                    E = source.TravelBoundaryOffsets.Spawn.E,
                    S = source.TravelBoundaryOffsets.Spawn.S,
                    W = source.TravelBoundaryOffsets.Spawn.W
                }
            }
        };
        return clone;
    }

    /// <summary>
    /// Applies source's values to an existing record, using the same rules as
    /// CloneAnimatedEntityData. Target keeps its own RoomId, so applying data never moves an entity
    /// to another room; X and Y are still copied.
    /// </summary>
    private void CopyAnimatedEntityData(AnimatedEntityData target, AnimatedEntityData source)
    {
        var roomId = target.RoomId;
        target.Type = source.Type;
        target.RoomId = roomId;
        target.X = source.X;
        target.Y = source.Y;
        target.Hue = source.Hue;
        target.TintColor = source.TintColor == null ? null : new ColorData
        {
            R = source.TintColor.R,
            G = source.TintColor.G,
            B = source.TintColor.B,
            A = source.TintColor.A
        };
        target.ColorReplacements = source.ColorReplacements?.Select(r => new ColorReplaceData
        {
            From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
            To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
        }).ToList();
        target.AttachedTriggerIds = source.AttachedTriggerIds?.ToList() ?? new List<string>();
        target.ActiveAnimationId = source.ActiveAnimationId;
        target.Animations = source.Animations.Select(CloneAnimation).ToList();
        target.Movements = source.Movements.Select(CloneMovement).ToList();
        target.TravelBoundaryOffsets = source.TravelBoundaryOffsets == null ? null : new TravelBoundaryOffsetsData
        {
            Exit = source.TravelBoundaryOffsets.Exit == null ? new DirectionOffsetsData() : new DirectionOffsetsData
            {
                N = source.TravelBoundaryOffsets.Exit.N,
                E = source.TravelBoundaryOffsets.Exit.E,
                S = source.TravelBoundaryOffsets.Exit.S,
                W = source.TravelBoundaryOffsets.Exit.W
            },
            Spawn = source.TravelBoundaryOffsets.Spawn == null ? new DirectionOffsetsData() : new DirectionOffsetsData
            {
                N = source.TravelBoundaryOffsets.Spawn.N,
                E = source.TravelBoundaryOffsets.Spawn.E,
                S = source.TravelBoundaryOffsets.Spawn.S,
                W = source.TravelBoundaryOffsets.Spawn.W
            }
        };
    }

    /// <summary>
    /// Adds the entity to the multi-selection or removes it if present. When the removed entity was
    /// the primary selection, the first element the collection yields becomes primary, or null if
    /// none remain.
    /// </summary>
    private void ToggleAnimatedEntitySelection(Room room, AnimatedEntity animated)
    {
        if (_selectedAnimatedEntities.Contains(animated))
        {
            _selectedAnimatedEntities.Remove(animated);
            _selectedAnimatedDragOffsets.Remove(animated);
            if (ReferenceEquals(_selectedAnimatedEntity, animated))
            {
                if (_selectedAnimatedEntities.Count > 0)
                {
                    _selectedAnimatedEntity = _selectedAnimatedEntities.First();
                }
                else
                {
                    _selectedAnimatedEntity = null;
                }
            }

            return;
        }

        // A newly added entity becomes primary only when there is no primary yet; only then are
        // tile and item selections cleared.
        _selectedAnimatedEntities.Add(animated);
        if (_selectedAnimatedEntity == null)
        {
            _selectedAnimatedEntity = animated;
            ClearTileSelectionState();
            _selectedItem = null;
        }
    }

    /// <summary>
    /// Range selection follows the order of this room's animated entities in room.Entities, locked
    /// ones included. Example: with the anchor at index 5 and the clicked entity at 2, the indices
    /// are swapped and entities 2 to 5 are selected.
    /// </summary>
    private void SelectAnimatedEntityRange(Room room, AnimatedEntity animated)
    {
        var list = room.Entities
            .Where(e => e.RoomId == room.Id && e is AnimatedEntity)
            .Cast<AnimatedEntity>()
            .ToList();

        // With nothing selected, the clicked entity alone starts a new selection.
        if (_selectedAnimatedEntities.Count == 0 && _selectedAnimatedEntity == null)
        {
            _selectedAnimatedEntities.Add(animated);
            _selectedAnimatedEntity = animated;
            ClearTileSelectionState();
            _selectedItem = null;
            return;
        }

        // The anchor is the primary selection, or else any existing member.
        var anchor = _selectedAnimatedEntity ?? _selectedAnimatedEntities.FirstOrDefault();
        if (anchor == null)
        {
            _selectedAnimatedEntities.Add(animated);
            _selectedAnimatedEntity = animated;
            return;
        }

        var start = list.IndexOf(anchor);
        var end = list.IndexOf(animated);
        // If either entity is missing from this room's list, the selection stays as it was.
        if (start < 0 || end < 0)
        {
            return;
        }

        if (start > end)
        {
            (start, end) = (end, start);
        }

        // The range replaces the old selection. Drag offsets are cleared too, because they
        // belonged to the old members.
        _selectedAnimatedEntities.Clear();
        _selectedAnimatedDragOffsets.Clear();
        for (var i = start; i <= end; i++)
        {
            _selectedAnimatedEntities.Add(list[i]);
        }

        // The clicked entity becomes primary, so the next range selection extends from it.
        _selectedAnimatedEntity = animated;
        ClearTileSelectionState();
        _selectedItem = null;
    }

    /// <summary>
    /// Centres the editor view on the middle of the entity's bounds, so the whole current frame is
    /// taken into account.
    /// </summary>
    private void FocusEditorOnAnimatedEntity(Room room, AnimatedEntity animated)
    {
        var bounds = GetAnimatedEntityBounds(animated);
        var roomCenter = new Vector2(bounds.Center.X, bounds.Center.Y);
        CenterEditorOnWorldPosition(room, roomCenter);
    }

    /// <summary>
    /// Does nothing if the mode is unchanged. Pending map and game-data changes are saved before
    /// any state switches.
    /// </summary>
    private void SetEditorMode(bool enabled)
    {
        if (_editorEnabled == enabled)
        {
            return;
        }

        if (_editorDirty && _world != null)
        {
            SaveCurrentRoomMap(_world.CurrentRoom);
            _editorDirty = false;
        }

        if (_editorDataDirty)
        {
            SaveGameData();
        }

        // When leaving the editor, map and start-setting fields still being edited are committed,
        // so typed values are kept.
        if (!enabled)
        {
            if (_mapWidthEditing)
            {
                FinishMapWidthEditing();
            }

            if (_mapHeightEditing)
            {
                FinishMapHeightEditing();
            }

            if (_startRoomIdEditing)
            {
                FinishStartRoomIdEditing();
            }

            if (_startXEditing)
            {
                FinishStartXEditing();
            }

            if (_startYEditing)
            {
                FinishStartYEditing();
            }

            if (_screenChangeFadeEditing)
            {
                FinishScreenChangeFadeEditing();
            }
        }

        _editorEnabled = enabled;

        // On leaving, platform registration is rebuilt from scratch. Every world entity with a
        // solid sprite is registered again, reflecting all edits made in the editor.
        if (!enabled && _movingPlatformManager != null && _world != null)
        {
            _movingPlatformManager.Clear();

            foreach (var entity in _world.AllEntities())
            {
                if (entity is AnimatedEntity animated && animated.HasAnySolidSprite())
                {
                    _movingPlatformManager.RegisterPlatform(animated);
                }
            }
        }

        // Entering the editor pauses music, centres the start room and, when windowed, switches to
        // the editor back-buffer size. The renderer is then recreated to stretch over the actual
        // back buffer.
        if (enabled)
        {
            _soundManager?.PauseMusic();
            EnsureCenteredStartRoom();
            if (!_isFullscreen)
            {
                _graphics.PreferredBackBufferWidth = _editorBackBufferWidth;
                _graphics.PreferredBackBufferHeight = _editorBackBufferHeight;
                _graphics.ApplyChanges();
            }

            var pp = GraphicsDevice.PresentationParameters;
            _vr = new VirtualResolutionRenderer(pp.BackBufferWidth, pp.BackBufferHeight)
            {
                Mode = VideoMode.Stretch
            };

            // Input history is reset to the current state, so the first editor frame doesn't treat
            // a held button or key as a new press.
            _prevMouseState = Mouse.GetState();
            _prevEditorKeyboard = Keyboard.GetState();
            _effectiveMouseState = _prevMouseState;

            // The outliner gets default bounds if it has no size yet. The flags window gets a
            // default 800x600 box near the right edge when unsized. Otherwise each saved value
            // replaces the current one only when it is valid.
            if (_outlinerWindow.Bounds.Width <= 0 || _outlinerWindow.Bounds.Height <= 0)
            {
                _outlinerWindow.Bounds = new Rectangle(8, 72, 260, OutlinerDefaultHeight);
            }
            _flagsWindowBounds = _flagsWindowBounds.Width <= 0 || _flagsWindowBounds.Height <= 0
                ? new Rectangle(_editorBackBufferWidth - 808, 72, 800, 600)
                : new Rectangle(
                    _editorData.FlagsWindowX >= 0 ? _editorData.FlagsWindowX : _flagsWindowBounds.X,
                    _editorData.FlagsWindowY >= 0 ? _editorData.FlagsWindowY : _flagsWindowBounds.Y,
                    _editorData.FlagsWindowWidth > 0 ? _editorData.FlagsWindowWidth : _flagsWindowBounds.Width,
                    _editorData.FlagsWindowHeight > 0 ? _editorData.FlagsWindowHeight : _flagsWindowBounds.Height);

            // Focused flags are reloaded from editor data, replacing whatever was held before.
            _focusedFlags.Clear();
            foreach (var name in _editorData.FocusedFlags)
            {
                _focusedFlags.Add(name);
            }
        }
        else
        {
            _soundManager?.ResumeMusic();
            if (!_isFullscreen)
            {
                _graphics.PreferredBackBufferWidth = _gameBackBufferWidth;
                _graphics.PreferredBackBufferHeight = _gameBackBufferHeight;
                _graphics.ApplyChanges();
            }

            // Leaving the editor restores the game's virtual-resolution renderer and layer
            // renderer, and marks layer 1 to be cached again.
            _vr = new VirtualResolutionRenderer(_gameVirtualWidth, _gameVirtualHeight);
            _layerRenderer = new LayerRenderer(GraphicsDevice, _gameVirtualWidth, _gameVirtualHeight);
            _layer1NeedsCache = true;
        }
    }
}
