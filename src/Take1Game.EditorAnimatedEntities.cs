/*
 * Handles the animated entities of the room being edited, and the switch between editing and play.
 * HandleAnimatedEntityEditor runs once per frame. It turns mouse clicks into placement drags,
 * selection, template copies and drags, and turns arrow keys, the DPad and Delete into nudges and
 * removal, saving the room map after each change. It shares selection state (the primary entity,
 * its drag offset and the multi-selection set) with the toggle and range helpers. Every hit test
 * goes through GetAnimatedEntityAtPosition and GetAnimatedEntityBounds. Placing an entity adds its
 * data to _data.AnimatedEntities and its runtime entity to the room, removal undoes both, and
 * SetEditorMode saves pending edits before swapping window size, renderers, music and
 * moving-platform registration.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Audio;
using Selvador.Core;
using Selvador.Data;
using Selvador.Editor;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.World;
using Action = System.Action;
using Keyboard = Microsoft.Xna.Framework.Input.Keyboard;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Mouse = Microsoft.Xna.Framework.Input.Mouse;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Handles mouse and keyboard interactions for animated entity editing in the map editor.
    /// Supports placement, selection, and manipulation of animated entities in the current room.
    /// </summary>
    /// <param name="room">The current game room being edited.</param>
    /// <param name="mouse">Current mouse state for input detection.</param>
    /// <param name="keyboard">Current keyboard state for input detection.</param>
    /// <param name="mouseOverUi">True if mouse is currently over UI elements.</param>
    /// <param name="uiClickConsumed">True if a UI click was already processed.</param>
    /// <param name="allowSelection">True to allow selecting existing entities.</param>
    /// <param name="allowDeselection">True to allow deselecting when clicking empty space.</param>
    /// <param name="allowPlacement">True to allow placing new entities.</param>
    private void HandleAnimatedEntityEditor(Room room, MouseState mouse, KeyboardState keyboard,
        bool mouseOverUi, bool uiClickConsumed, bool allowSelection, bool allowDeselection, bool allowPlacement)
    {
        // Nothing below works without the editor panel, because every later step reads or sets its
        // PlaceMode, EditSelected or template.
        if (_animatedEntityEditor == null)
        {
            return;
        }

        // While a panel text field is being typed into, the arrow keys and Delete belong to that
        // field, so keyboard nudging and deletion are skipped below; mouse handling still runs.
        var allowTextInput = _animatedEntityEditor.IsAnyTextEditing;
        // Mouse handling needs all three conditions: the cursor is over the room view, no UI
        // widget took the click, and the cursor maps to a world position.
        if (!mouseOverUi && !uiClickConsumed && TryGetMouseWorldPosition(mouse, room, out var mouseWorld))
        {
            // Edge test against the previous frame's state, so holding the button counts as one
            // press rather than one press per frame.
            var leftPressed = mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released;
            var altHeld = keyboard.IsKeyDown(Keys.LeftAlt) || keyboard.IsKeyDown(Keys.RightAlt);

            // A click outside the room bounds skips this block, but the drag and release handling
            // below still runs.
            if (leftPressed && TryGetPositionInRoom(room, mouseWorld, out var screenPos))
            {
                var pos = EditorToRoomPosition(screenPos);
                // The hit test returns the last unlocked entity in the room's list whose sprite
                // bounds contain the point, or null.
                var existingAnimated = GetAnimatedEntityAtPosition(room, pos);

                // Placement wins only on empty space; clicking an existing entity in place mode
                // falls through to selection. The placement drag, not this click, creates the
                // entity.
                if (allowPlacement && _animatedEntityEditor.PlaceMode && existingAnimated == null)
                {
                    BeginPlacementDrag(PlacementDragKind.AnimatedEntity, null);
                    return;
                }

                // Alt is checked before plain selection, so an Alt+click never selects the entity.
                if (allowSelection && altHeld && existingAnimated != null)
                {
                    // Alt+click enters placement mode with this entity's settings as a template.
                    var templateData = CloneAnimatedEntityData(existingAnimated.Data);
                    _animatedEntityEditor.SetTemplate(templateData);
                    _animatedEntityEditor.PlaceMode = true;
                    _animatedEntityEditor.EditSelected = false;
                    _selectedAnimatedEntity = null;
                    BeginPlacementDrag(PlacementDragKind.AnimatedEntity, null);
                    return;
                }

                if (allowSelection && existingAnimated != null)
                {
                    _selectedAnimatedEntity = existingAnimated;
                    // Stores where inside the entity the cursor grabbed it, so a drag keeps that
                    // grip instead of snapping the entity's origin to the cursor. For example, a
                    // click at (105,60) on an entity at (100,50) stores (5,10).
                    _selectedAnimatedDragOffset = new Vector2(pos.X - existingAnimated.Position.X, pos.Y - existingAnimated.Position.Y);
                    // Selecting an entity takes the panel out of place mode and into editing this
                    // entity, and drops any tile or item selection, so only one kind of thing is
                    // selected at a time.
                    _animatedEntityEditor.ResetSelection();
                    _animatedEntityEditor.PlaceMode = false;
                    _animatedEntityEditor.EditSelected = true;
                    ClearTileSelectionState();
                    _selectedItem = null;
                }
                else if (allowDeselection && existingAnimated == null && _selectedAnimatedEntity != null)
                {
                    // Clicking empty space clears the selection only when deselection is allowed;
                    // in place mode the click has already returned through the placement branch.
                    _selectedAnimatedEntity = null;
                }
            }

            // This runs on every frame the button is held, not just on the press, so the entity
            // follows the cursor; locked entities are not moved.
            if (mouse.LeftButton == ButtonState.Pressed && !_animatedEntityEditor.PlaceMode && _selectedAnimatedEntity != null && !_selectedAnimatedEntity.Data.Locked)
            {
                if (TryGetPositionInRoom(room, mouseWorld, out var dragPos))
                {
                    // With a stored grip offset of (5,10), a cursor at (120,70) puts the entity at
                    // (115,60).
                    var posDrag = EditorToRoomPosition(dragPos);
                    var newPos = new Vector2(
                        posDrag.X - _selectedAnimatedDragOffset.X,
                        posDrag.Y - _selectedAnimatedDragOffset.Y);
                    // The runtime base position and the stored data are updated together, so the
                    // move shows at once and is written by the next save.
                    _selectedAnimatedEntity.SetBasePosition(newPos);
                    _selectedAnimatedEntity.Data.X = newPos.X;
                    _selectedAnimatedEntity.Data.Y = newPos.Y;
                    // The change is only marked dirty here; the map is written once when the
                    // button is released, not on every frame of the drag.
                    _editorDirty = true;
                }
            }
            else if (_prevMouseState.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released && _editorDirty)
            {
                // The drag ended this frame (the button was pressed last frame and is released
                // now) and something moved, so the room is persisted once.
                SaveCurrentRoomMap(room, true);
                _editorDirty = false;
            }

            // Right-click: copy the hovered entity's configuration as template in place mode.
            if (mouse.RightButton == ButtonState.Pressed && _prevMouseState.RightButton == ButtonState.Released)
            {
                // Right-click acts like Alt+click but starts no placement drag, so the next
                // left-click on empty space places the copy.
                if (TryGetPositionInRoom(room, mouseWorld, out var rightPos))
                {
                    var pos = EditorToRoomPosition(rightPos);
                    var hoverEnemy = GetAnimatedEntityAtPosition(room, pos);
                    if (hoverEnemy != null && _animatedEntityEditor != null)
                    {
                        // The template is a deep copy, so later edits to the template do not alter
                        // the entity it was taken from.
                        var templateData = CloneAnimatedEntityData(hoverEnemy.Data);
                        _animatedEntityEditor.SetTemplate(templateData);
                        _animatedEntityEditor.PlaceMode = true;
                        _animatedEntityEditor.EditSelected = false;
                        _selectedAnimatedEntity = null;
                    }
                }
            }
        }

        // Keyboard movement (supports Shift for 10px step).
        if (_selectedAnimatedEntity != null && !mouseOverUi && !uiClickConsumed && !_selectedAnimatedEntity.Data.Locked && !allowTextInput)
        {
            // Keyboard and DPad presses in the same frame add up. For example, Left and Up
            // together move the entity by (-1,-1), or by (-10,-10) with Shift held.
            bool moved = false;
            var newPos = _selectedAnimatedEntity.Position;
            // Shift picks a 10 pixel step, otherwise the step is 1; the same step applies to DPad
            // moves.
            int step = (keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift)) ? 10 : 1;
            // These are just-pressed checks, so holding a key moves the entity once, not on every
            // frame.
            if (IsKeyJustPressed(Keys.Left, keyboard))
            {
                newPos.X -= step;
                moved = true;
            }

            if (IsKeyJustPressed(Keys.Right, keyboard))
            {
                newPos.X += step;
                moved = true;
            }

            if (IsKeyJustPressed(Keys.Up, keyboard))
            {
                newPos.Y -= step;
                moved = true;
            }

            if (IsKeyJustPressed(Keys.Down, keyboard))
            {
                newPos.Y += step;
                moved = true;
            }

            // Gamepad: DPad moves selected entity.
            GamePadState? anyGamepad = null;
            // Only the first connected pad among the four player slots is read.
            for (int i = 0; i < 4; i++)
            {
                var gp = GamePad.GetState((PlayerIndex)i);
                if (gp.IsConnected)
                {
                    anyGamepad = gp;
                    break;
                }
            }

            if (anyGamepad != null)
            {
                var gp = anyGamepad.Value;
                // Button edges are measured against _prevGamepadState, which this method does not
                // update.
                bool gpLeft = gp.DPad.Left == ButtonState.Pressed && _prevGamepadState.DPad.Left == ButtonState.Released;
                bool gpRight = gp.DPad.Right == ButtonState.Pressed && _prevGamepadState.DPad.Right == ButtonState.Released;
                bool gpUp = gp.DPad.Up == ButtonState.Pressed && _prevGamepadState.DPad.Up == ButtonState.Released;
                bool gpDown = gp.DPad.Down == ButtonState.Pressed && _prevGamepadState.DPad.Down == ButtonState.Released;

                // DPad nudges selected entity.
                if (gpLeft) { newPos.X -= step; moved = true; }
                if (gpRight) { newPos.X += step; moved = true; }
                if (gpUp) { newPos.Y -= step; moved = true; }
                if (gpDown) { newPos.Y += step; moved = true; }
            }

            // Unlike a mouse drag, each nudge saves the map at once, because there is no release
            // event to wait for.
            if (moved)
            {
                _selectedAnimatedEntity.SetBasePosition(newPos);
                _selectedAnimatedEntity.Data.X = newPos.X;
                _selectedAnimatedEntity.Data.Y = newPos.Y;
                _editorDirty = true;
                SaveCurrentRoomMap(room, true);
                _editorDirty = false;
            }
        }

        // Delete selected enemy.
        if (_selectedAnimatedEntity != null && !allowTextInput && IsKeyJustPressed(Keys.Delete, keyboard))
        {
            // The selected entity itself is taken out of the room, the data list and the platform
            // manager; locked entities are kept.
            RemoveAnimatedEntity(room, _selectedAnimatedEntity);
            _editorDirty = true;
            SaveCurrentRoomMap(room, true);
            _editorDirty = false;
            _selectedAnimatedEntity = null;
        }
    }

    /// <summary>
    /// Places a new animated entity at the specified position using the given template data.
    /// The entity is cloned from the template, positioned, and added to the current room.
    /// </summary>
    /// <param name="room">The room where the entity will be placed.</param>
    /// <param name="pos">The world position for the new entity.</param>
    /// <param name="template">The template data to clone for the new entity.</param>
    private void PlaceAnimatedEntityAt(Room room,
        Vector2 pos,
        AnimatedEntityData template)
    {
        // The template is cloned so the placed entity and the template never share lists or colour
        // objects.
        var data = CloneAnimatedEntityData(template);
        // The clone takes its room id and position from this call, not from the template.
        data.RoomId = room.Id;
        data.X = pos.X;
        data.Y = pos.Y;

        // The data goes into _data.AnimatedEntities, the same list RemoveAnimatedEntity later
        // removes it from.
        _data.AnimatedEntities.Add(data);

        // The factory receives the room's pixel size and GridWidth along with the textures, sprite
        // lookup and flags.
        var animated = AnimatedEntityFactory.Create(data, _textures, _spriteLookupById, _flags, room.PixelWidth, room.PixelHeight, GridWidth);
        // When the entity reports a room change, the world is asked to transfer it between the two
        // room ids; without a world, nothing happens.
        animated.OnRoomChanged = (oldRoomId, newRoomId) =>
        {
            _world?.TransferEntity(animated, oldRoomId, newRoomId);
        };

        room.Entities.Add(animated);

        // The new entity becomes the selection with a zero offset, and the panel leaves place
        // mode, so each placement is followed by editing that entity.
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

    /// <summary>
    /// Removes the given animated entity from the room.
    /// Also removes it from game data and clears selection if it was selected. A locked entity is
    /// kept.
    /// </summary>
    /// <param name="room">The room containing the entity to remove.</param>
    /// <param name="target">The entity to remove.</param>
    private void RemoveAnimatedEntity(Room room, AnimatedEntity target)
    {
        if (target.Data.Locked)
        {
            return;
        }

        // The entity is unregistered first, so the platform manager keeps no entry for an entity
        // that is leaving the room.
        _movingPlatformManager?.UnregisterPlatform(target);
        room.Entities.Remove(target);
        // The data is removed by reference, which matches the object that PlaceAnimatedEntityAt
        // added.
        _data.AnimatedEntities.Remove(target.Data);

        if (_selectedAnimatedEntity == target)
        {
            _selectedAnimatedEntity = null;
        }
    }

    /// <summary>
    /// Checks if there is an animated entity at the specified world position.
    /// </summary>
    /// <param name="room">The room to search in.</param>
    /// <param name="pos">The world position to check.</param>
    /// <returns>The animated entity at the position, or null if none found.</returns>
    private AnimatedEntity GetAnimatedEntityAtPosition(Room room, Vector2 pos)
    {
        // The loop walks backwards, so the entity latest in the list wins when several overlap.
        for (var i = room.Entities.Count - 1; i >= 0; i--)
        {
            var entity = room.Entities[i];

            // Entities whose RoomId differs from this room are skipped even when they sit in its
            // list.
            if (entity.RoomId != room.Id || entity is not AnimatedEntity animated)
            {
                continue;
            }

            // Locked entities are ignored by the hit test, so clicking cannot select, drag,
            // template or delete them.
            if (animated.Data.Locked)
            {
                continue;
            }

            // The point is truncated to whole pixels; Rectangle.Contains includes the left and top
            // edges and excludes the right and bottom.
            if (GetAnimatedEntityBounds(animated).Contains((int)pos.X, (int)pos.Y))
            {
                return animated;
            }
        }

        return null;
    }

    /// <summary>
    /// Ensures the animated entity template list exists and contains at least
    /// one template. On first use with empty data, saves the current editor
    /// template and adds it as the first entry.
    /// </summary>
    private void EnsureAnimatedEntityTemplates()
    {
        // A null list becomes an empty one, so the count check below can run.
        _data.AnimatedEntityTemplates ??= new List<AnimatedEntityData>();
        // The list is seeded only when it is empty and the panel exists; otherwise existing
        // templates are left as they are.
        if (_data.AnimatedEntityTemplates.Count == 0 && _animatedEntityEditor != null)
        {
            // The stored copy is also handed back to the panel as its template and index 0 is
            // selected, so the panel and the list hold the same object; the game data is saved
            // right away.
            var template = CloneAnimatedEntityData(_animatedEntityEditor.Template);
            _data.AnimatedEntityTemplates.Add(template);
            _animatedEntityEditor.SetTemplate(template);
            _animatedEntityEditor.SetSelectedEntityIndex(0);
            SaveGameData();
        }
    }

    /// <summary>
    /// Finds the runtime entity that owns a given data object across every room in the world, by
    /// reference identity, so a clone with equal values never matches. Returns null when there is
    /// no world or no owner.
    /// </summary>
    private AnimatedEntity FindAnimatedEntityByData(AnimatedEntityData data)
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
    /// Gets the bounding rectangle of an animated entity based on its current animation frame sprites.
    /// Falls back to a 1x1 rectangle at the entity position if no sprites are available.
    /// </summary>
    /// <param name="entity">The animated entity to get bounds for.</param>
    /// <returns>A rectangle representing the entity's visual bounds.</returns>
    private Rectangle GetAnimatedEntityBounds(AnimatedEntity entity)
    {
        // With no current frame or an empty sprite list, a 1x1 box at the entity position keeps
        // the entity clickable.
        if (!entity.TryGetCurrentFrameData(out var frame) || frame.Sprites.Count == 0)
        {
            return new Rectangle((int)entity.Position.X, (int)entity.Position.Y, 1, 1);
        }

        // The extremes start at the opposite int limits so the first sprite sets them; if no
        // sprite is counted, left stays int.MaxValue and the check below falls back.
        var left = int.MaxValue;
        var top = int.MaxValue;
        var right = int.MinValue;
        var bottom = int.MinValue;

        foreach (var spriteData in frame.Sprites)
        {
            // Sprites whose id is not in the lookup add nothing to the box.
            if (!_spriteLookupById.TryGetValue(spriteData.SpriteId, out var sprite))
            {
                continue;
            }

            // Tile counts are raised to at least 1 and stretch values to at least 0, so zero or
            // negative values cannot shrink the box.
            var tileH = System.Math.Max(1, spriteData.TileH);
            var tileV = System.Math.Max(1, spriteData.TileV);
            var stretchX = System.Math.Max(0, spriteData.StretchX);
            var stretchY = System.Math.Max(0, spriteData.StretchY);
            var spanX = sprite.Width + stretchX;
            var spanY = sprite.Height + stretchY;
            // Sprite offsets mark centres: each tile spans its width plus stretch, with half of
            // that on each side. For example, a 16px sprite at offset 0 with TileH 3 on an entity
            // at X 100 gives spanX 16, minX 92 and maxX 100 + 2*16 + 8 = 140, a box 48px wide.
            var halfMissingWidth = spanX / 2f;
            var halfMissingHeight = spanY / 2f;
            var minX = entity.Position.X + spriteData.X - halfMissingWidth;
            var minY = entity.Position.Y + spriteData.Y - halfMissingHeight;
            var maxX = entity.Position.X + spriteData.X + ((tileH - 1) * spanX) + halfMissingWidth;
            var maxY = entity.Position.Y + spriteData.Y + ((tileV - 1) * spanY) + halfMissingHeight;

            // Floor on the minimum and ceiling on the maximum round outward, so a fractional
            // half-span never cuts off a pixel.
            left = System.Math.Min(left, (int)System.Math.Floor(minX));
            top = System.Math.Min(top, (int)System.Math.Floor(minY));
            right = System.Math.Max(right, (int)System.Math.Ceiling(maxX));
            bottom = System.Math.Max(bottom, (int)System.Math.Ceiling(maxY));
        }

        if (left == int.MaxValue)
        {
            return new Rectangle((int)entity.Position.X, (int)entity.Position.Y, 1, 1);
        }

        // Width and height are kept at 1 or more even when every sprite collapses to a point.
        return new Rectangle(left, top, System.Math.Max(1, right - left), System.Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Creates a deep copy of an animated entity data template including
    /// animations, movements, color replacements, and attached triggers.
    /// </summary>
    /// <param name="source">The source data to clone.</param>
    /// <returns>A new deep-copied instance.</returns>
    private AnimatedEntityData CloneAnimatedEntityData(AnimatedEntityData source)
    {
        // Colours, colour replacements, trigger ids and boundary offsets all get new objects. A
        // null TintColor or ColorReplacements stays null, and a null AttachedTriggerIds becomes an
        // empty list. Animations and Movements must be non-null, because Select runs on them
        // directly, and each of their elements is copied by CloneAnimation or CloneMovement. A
        // null TravelBoundaryOffsets stays null, but a present one with a missing Exit or Spawn
        // gets an empty DirectionOffsetsData for that side.
        var clone = new AnimatedEntityData
        {
            Type = source.Type,
            RoomId = source.RoomId,
            X = source.X,
            Y = source.Y,
            Hue = source.Hue,
            TintColor = source.TintColor == null
                ? null
                : new ColorData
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
            TravelBoundaryOffsets = source.TravelBoundaryOffsets == null
            ? null
                : new TravelBoundaryOffsetsData
                {
                    Exit = source.TravelBoundaryOffsets.Exit == null
                        ? new DirectionOffsetsData()
                        : new DirectionOffsetsData
                        {
                            N = source.TravelBoundaryOffsets.Exit.N,
                            E = source.TravelBoundaryOffsets.Exit.E,
                            S = source.TravelBoundaryOffsets.Exit.S,
                            W = source.TravelBoundaryOffsets.Exit.W
                        },
                    Spawn = source.TravelBoundaryOffsets.Spawn == null
                        ? new DirectionOffsetsData()
                        : new DirectionOffsetsData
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
    /// Copies data from a source animated entity to a target, preserving RoomId.
    /// </summary>
    /// <param name="target">The destination data.</param>
    /// <param name="source">The source data to copy from.</param>
    private void CopyAnimatedEntityData(AnimatedEntityData target, AnimatedEntityData source)
    {
        // Preserve RoomId of target (don't change room).
        var roomId = target.RoomId;

        // This is the same field-by-field copy as CloneAnimatedEntityData, but into an existing
        // object, so anything already holding the target reference, such as an entity's Data, sees
        // the new values.
        target.Type = source.Type;
        target.RoomId = roomId;
        target.X = source.X;
        target.Y = source.Y;
        target.Hue = source.Hue;
        target.TintColor = source.TintColor == null
            ? null
            : new ColorData
            {
                R = source.TintColor.R,
                G = source.TintColor.G,
                B = source.TintColor.B,
                A = source.TintColor.A
            };
        // A null ColorReplacements on the source makes the target's null too; the From and To
        // colours of each entry must be non-null.
        target.ColorReplacements = source.ColorReplacements?.Select(r => new ColorReplaceData
        {
            From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
            To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
        }).ToList();
        // Trigger ids are copied into a new list, and a null source list gives an empty list
        // rather than null.
        target.AttachedTriggerIds = source.AttachedTriggerIds?.ToList() ?? new List<string>();
        target.ActiveAnimationId = source.ActiveAnimationId;
        target.Animations = source.Animations.Select(CloneAnimation).ToList();
        target.Movements = source.Movements.Select(CloneMovement).ToList();
        // A null offsets object stays null, while a present one with a missing Exit or Spawn gets
        // an empty DirectionOffsetsData for that side.
        target.TravelBoundaryOffsets = source.TravelBoundaryOffsets == null
        ? null
            : new TravelBoundaryOffsetsData
            {
                Exit = source.TravelBoundaryOffsets.Exit == null
                    ? new DirectionOffsetsData()
                    : new DirectionOffsetsData
                    {
                        N = source.TravelBoundaryOffsets.Exit.N,
                        E = source.TravelBoundaryOffsets.Exit.E,
                        S = source.TravelBoundaryOffsets.Exit.S,
                        W = source.TravelBoundaryOffsets.Exit.W
                    },
                Spawn = source.TravelBoundaryOffsets.Spawn == null
                    ? new DirectionOffsetsData()
                    : new DirectionOffsetsData
                    {
                        N = source.TravelBoundaryOffsets.Spawn.N,
                        E = source.TravelBoundaryOffsets.Spawn.E,
                        S = source.TravelBoundaryOffsets.Spawn.S,
                        W = source.TravelBoundaryOffsets.Spawn.W
                    }
            };
    }

    /// <summary>
    /// Toggles an animated entity in the multi-selection set.
    /// Adds it if not present, removes it if already selected.
    /// </summary>
    /// <param name="room">The current room.</param>
    /// <param name="animated">The entity to toggle.</param>
    private void ToggleAnimatedEntitySelection(Room room, AnimatedEntity animated)
    {
        // Removing an entity also drops its stored drag offset, so no offset remains for an entity
        // that is no longer selected.
        if (_selectedAnimatedEntities.Contains(animated))
        {
            _selectedAnimatedEntities.Remove(animated);
            _selectedAnimatedDragOffsets.Remove(animated);

            // If the removed entity was the primary, pick a new primary.
            if (_selectedAnimatedEntity == animated)
            {
                // The new primary is the set's First(), or nothing when the set is empty.
                if (_selectedAnimatedEntities.Count > 0)
                {
                    _selectedAnimatedEntity = _selectedAnimatedEntities.First();
                }
                else
                {
                    _selectedAnimatedEntity = null;
                }
            }
        }
        else
        {
            // Adding never replaces an existing primary; only the first entity added to an empty
            // selection becomes primary, which also clears the tile and item selection.
            _selectedAnimatedEntities.Add(animated);
            if (_selectedAnimatedEntity == null)
            {
                _selectedAnimatedEntity = animated;
                ClearTileSelectionState();
                _selectedItem = null;
            }
        }
    }

    /// <summary>
    /// Range-selects all animated entities between the current primary selection
    /// and the target entity (by list index order).
    /// </summary>
    /// <param name="room">The current room.</param>
    /// <param name="animated">The target entity to select range to.</param>
    private void SelectAnimatedEntityRange(Room room, AnimatedEntity animated)
    {
        // Range order is the order of this room's animated entities in its entity list, and locked
        // entities are included.
        var allAnimated = room.Entities
            .Where(e => e.RoomId == room.Id && e is AnimatedEntity)
            .Cast<AnimatedEntity>().ToList();

        // With nothing selected there is no anchor, so the click selects only the target.
        if (_selectedAnimatedEntities.Count == 0 && _selectedAnimatedEntity == null)
        {
            // No current selection - just select the target.
            _selectedAnimatedEntities.Add(animated);
            _selectedAnimatedEntity = animated;
            ClearTileSelectionState();
            _selectedItem = null;
            return;
        }

        // The primary entity is the anchor when there is one; otherwise any member of the set is
        // used.
        var anchor = _selectedAnimatedEntity ?? _selectedAnimatedEntities.FirstOrDefault();
        if (anchor == null)
        {
            _selectedAnimatedEntities.Add(animated);
            _selectedAnimatedEntity = animated;
            return;
        }

        var anchorIndex = allAnimated.IndexOf(anchor);
        var targetIndex = allAnimated.IndexOf(animated);

        // If either entity is missing from this room's list, the selection is left untouched.
        if (anchorIndex < 0 || targetIndex < 0)
        {
            return;
        }

        (int start, int end) = anchorIndex <= targetIndex
            ? (anchorIndex, targetIndex)
            : (targetIndex, anchorIndex);

        // The range replaces the previous selection and its drag offsets. For example, an anchor
        // at index 4 and a target at index 1 select indices 1 through 4.
        _selectedAnimatedEntities.Clear();
        _selectedAnimatedDragOffsets.Clear();

        for (int i = start; i <= end; i++)
        {
            _selectedAnimatedEntities.Add(allAnimated[i]);
        }

        // The clicked target becomes the primary, so the next range click measures from it.
        _selectedAnimatedEntity = animated;
        ClearTileSelectionState();
        _selectedItem = null;
    }

    /// <summary>
    /// Centers the editor camera on an animated entity's position in the room.
    /// </summary>
    /// <param name="room">The current room.</param>
    /// <param name="animated">The entity to center on.</param>
    private void FocusEditorOnAnimatedEntity(Room room, AnimatedEntity animated)
    {
        // The view centres on the middle of the sprite bounds rather than on the entity origin;
        // the two differ when sprites are offset.
        var bounds = GetAnimatedEntityBounds(animated);
        CenterEditorOnWorldPosition(room, new Vector2(bounds.Center.X, bounds.Center.Y));
    }

    /// <summary>
    /// Toggles between editor and gameplay mode. Handles camera setup, resolution switching,
    /// layer cache management, and moving platform registration.
    /// </summary>
    /// <param name="enabled">True to enable editor mode, false for gameplay mode.</param>
    private void SetEditorMode(bool enabled)
    {
        // Calling with the current mode does nothing, so saves, resizes and renderer rebuilds
        // never run twice.
        if (_editorEnabled == enabled)
        {
            return;
        }

        // Save any pending map changes before switching modes.
        if (_editorDirty && _world != null)
        {
            // Pending map edits are written before any mode state changes.
            SaveCurrentRoomMap(_world.CurrentRoom, enabled);
            _editorDirty = false;
        }

        if (_editorDataDirty)
        {
            // Unsaved game data is also flushed before the switch.
            SaveGameData();
        }

        if (!enabled)
        {
            // Leaving the editor commits every field still being typed into, so a half-entered map
            // width, map height, start room, start position or fade value is finished before play
            // begins.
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

        // The flag flips only after the saves and field commits above.
        _editorEnabled = enabled;
        if (!enabled)
        {
            // Leaving the editor discards the undo history, so undo steps do not carry across a
            // play session.
            _mapEditorUndoHistory?.Dispose();
            _mapEditorUndoHistory = null;
        }

        // Register/unregister moving platforms based on mode.
        if (!enabled && _movingPlatformManager != null && _world != null)
        {
            // Entering gameplay mode - register all room moving platforms with entities
            _movingPlatformManager.Clear();
            // The manager starts empty and every animated entity with a solid sprite, in every
            // room, is registered, so the registration reflects the editor's latest changes.
            foreach (var entity in _world.AllEntities())
            {
                if (entity is AnimatedEntity animated && animated.HasAnySolidSprite())
                {
                    _movingPlatformManager.RegisterPlatform(animated);
                }
            }
        }

        if (enabled)
        {
            // Music is paused on entering the editor and resumed on leaving it.
            _soundManager?.PauseMusic();
            // Ensure the start room is centered in the editor.
            EnsureCenteredStartRoom();

            // Only resize window if not in fullscreen - window is already configured for editor in fullscreen.
            if (!_isFullscreen)
            {
                // The window switches to the editor back buffer size; in fullscreen the size is
                // kept.
                _graphics.PreferredBackBufferWidth = _editorBackBufferWidth;
                _graphics.PreferredBackBufferHeight = _editorBackBufferHeight;
                _graphics.ApplyChanges();
            }

            // Update VirtualResolutionRenderer for editor (full window, stretch mode).
            var pp = GraphicsDevice.PresentationParameters;
            // The editor renderer uses the actual back buffer size, read after ApplyChanges, and
            // stretches, so the editor draws at window resolution.
            _vr = new VirtualResolutionRenderer(pp.BackBufferWidth, pp.BackBufferHeight)
            {
                Mode = VideoMode.Stretch
            };

            // LayerRenderer not needed in editor - skip allocation.

            _prevMouseState = Mouse.GetState();
            // Mouse and keyboard history are reset to the current state, so a button or key held
            // during the switch is not read as a fresh press in the first editor frame.
            _prevEditorKeyboard = Keyboard.GetState();
            _effectiveMouseState = _prevMouseState;

            // Ensure windows are visible with valid bounds (only if not already set).
            if (_outlinerWindow.Bounds.Width <= 0 || _outlinerWindow.Bounds.Height <= 0)
            {
                // The outliner gets default bounds only when its bounds are missing or empty, so a
                // size set earlier in the session is kept.
                _outlinerWindow.Bounds = new Rectangle(8, 72, OutlinerDefaultWidth, OutlinerDefaultHeight);
            }

            if (_flagsWindowBounds.Width <= 0 || _flagsWindowBounds.Height <= 0)
            {
                // The default flags window sits 8px from the right edge of the editor buffer; for
                // example, a 1920px wide buffer gives X 1112 for an 800px window.
                _flagsWindowBounds = new Rectangle(_editorBackBufferWidth - 808, 72, 800, 600);
            }

            // Then the saved editor values override each part separately: a negative stored X or Y,
            // or a non-positive width or height, keeps the current value.
            _flagsWindowBounds = new Rectangle(
                _editorData.FlagsWindowX >= 0 ? _editorData.FlagsWindowX : _flagsWindowBounds.X,
                _editorData.FlagsWindowY >= 0 ? _editorData.FlagsWindowY : _flagsWindowBounds.Y,
                _editorData.FlagsWindowWidth > 0 ? _editorData.FlagsWindowWidth : _flagsWindowBounds.Width,
                _editorData.FlagsWindowHeight > 0 ? _editorData.FlagsWindowHeight : _flagsWindowBounds.Height);

            // Focused flags are rebuilt from editor data each time the editor opens, which drops
            // any flag not stored there.
            _focusedFlags.Clear();
            foreach (var focus in _editorData.FocusedFlags)
            {
                _focusedFlags.Add(focus);
            }
        }
        else
        {
            // Leaving the editor mirrors entering it: music resumes, the window returns to the
            // game size outside fullscreen, and both renderers are rebuilt at the gameplay virtual
            // resolution.
            _soundManager?.ResumeMusic();

            // Only resize window if not in fullscreen - keep window fixed in fullscreen.
            if (!_isFullscreen)
            {
                _graphics.PreferredBackBufferWidth = _gameBackBufferWidth;
                _graphics.PreferredBackBufferHeight = _gameBackBufferHeight;
                _graphics.ApplyChanges();
            }

            // Restore gameplay virtual resolution renderer.
            _vr = new VirtualResolutionRenderer(_gameVirtualWidth, _gameVirtualHeight);

            // Reinitialize _layerRenderer with gameplay dimensions.
            _layerRenderer = new LayerRenderer(GraphicsDevice, _gameVirtualWidth, _gameVirtualHeight);
            // The new layer renderer starts with nothing cached, so layer 1 must be drawn into it
            // again before use.
            _layer1NeedsCache = true;  // Force re-cache for new layer renderer
        }
    }
}
