/*
 * Editor-side helpers for the room editor: lasso and group selection over tiles, items and
 * animated entities; tile-group removal and loading; animated-entity template commands with
 * deep-clone helpers; dropdown click and scroll handling; and committing text-field edits for map
 * and start settings. Selection helpers share the
 * _selectedTiles/_selectedItems/_selectedAnimatedEntities collections and their single "primary"
 * fields, and group helpers keep _tileToGroup in step with each group tree. Template commands
 * change _data.AnimatedEntityTemplates and persist through SaveGameData, while ResizeMap drops
 * rooms outside the new grid and rebuilds the world from _data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.World;
namespace Selvador
{
    public partial class Take1Game : Game
    {
        private void FinalizeLassoSelection(Room room)
        {
            // If the lasso never got both corners and a layer, all lasso state is cleared anyway,
            // so a stale corner can't carry into the next drag.
            if (!_lassoActive || !_lassoStart.HasValue || !_lassoEnd.HasValue || !_lassoLayer.HasValue)
            {
                _lassoActive = false;
                _lassoStart = null;
                _lassoEnd = null;
                _lassoLayer = null;
                return;
            }

            var start = _lassoStart.Value;
            var end = _lassoEnd.Value;

            // Normalizes the two drag corners into a rectangle, e.g. start (120,40) and end
            // (20,90) give X=20, Y=40, Width=100, Height=50, whichever direction the user dragged.
            var selectionRect = new Rectangle(
                Math.Min(start.X, end.X),
                Math.Min(start.Y, end.Y),
                Math.Abs(end.X - start.X),
                Math.Abs(end.Y - start.Y)
            );

            // The lasso replaces the current multi-selection rather than adding to it.
            ClearMultiSelection();

            // Only tiles on the layer group the lasso began on are considered; tiles on other
            // layers are skipped even when they overlap.
            int targetLayerGroup = _lassoLayer.Value;

            foreach (var tile in room.Map.Tiles)
            {
                int tileLayerGroup = GetTileLayerGroup(tile);
                if (tileLayerGroup != targetLayerGroup)
                    continue;

                // Tiles with a sprite, and any non-regular tile, are tested by overlap with their
                // skewed on-screen bounds; other tiles are tested only by whether their origin
                // point lies inside the rectangle.
                if (TryGetTileSprite(tile, out var tileSprite) || tile.Kind != TileKind.Regular)
                {
                    var baseSize = TileRenderUtils.GetBaseSize(tile, tileSprite);
                    var tileBounds = TileRenderUtils.GetTiledSkewedBounds(tile, baseSize);
                    if (selectionRect.Intersects(new Rectangle(tileBounds.X, tileBounds.Y, tileBounds.Width, tileBounds.Height)))
                    {
                        _selectedTiles.Add(tile);
                        // The first tile hit becomes the primary selected tile if none is set yet.
                        if (_selectedTile == null)
                            _selectedTile = tile;
                    }
                }
                else
                {
                    var tilePoint = new Point((int)tile.X, (int)tile.Y);
                    if (selectionRect.Contains(tilePoint))
                    {
                        _selectedTiles.Add(tile);
                        if (_selectedTile == null)
                            _selectedTile = tile;
                    }
                }
            }

            foreach (var entity in room.Entities)
            {
                // Entities whose RoomId differs from the room being edited are ignored even though
                // they are in its list.
                if (entity.RoomId != room.Id)
                    continue;
                if (entity is ItemEntity itemEntity)
                {
                    // An item's hit box is its position with the size of its source rectangle, so
                    // scale and rotation are not taken into account.
                    var entityBounds = new Rectangle((int)(itemEntity.Position.X), (int)(itemEntity.Position.Y), itemEntity.SourceRect.Width, itemEntity.SourceRect.Height);
                    if (selectionRect.Intersects(entityBounds))
                    {
                        _selectedItems.Add(itemEntity);
                        if (_selectedItem == null)
                            _selectedItem = itemEntity;
                    }
                }
            }

            // A second pass over the same entity list gathers animated entities, whose bounds come
            // from GetAnimatedEntityBounds instead of a source rectangle.
            foreach (var entity in room.Entities)
            {
                if (entity.RoomId != room.Id)
                    continue;
                if (entity is AnimatedEntity animatedEntity)
                {
                    var entityBounds = GetAnimatedEntityBounds(animatedEntity);
                    if (selectionRect.Intersects(entityBounds))
                    {
                        _selectedAnimatedEntities.Add(animatedEntity);
                        if (_selectedAnimatedEntity == null)
                            _selectedAnimatedEntity = animatedEntity;
                    }
                }
            }

            // Lasso state is cleared only after all three passes, because they all read the
            // rectangle built from it.
            _lassoActive = false;
            _lassoStart = null;
            _lassoEnd = null;
            _lassoLayer = null;
        }

        /// <summary>
        /// Removes a group but keeps its tiles on the map. A nested group hands its tiles and child
        /// groups up to its parent; a top-level group is dropped from the room's per-layer lists,
        /// and its tiles and those of every nested group lose their group mapping.
        /// </summary>
        private void RemoveGroup(TileGroup group, Room room)
        {
            foreach (var tile in group.Tiles)
                _tileToGroup.Remove(tile);
            // For a top-level group there is no parent to take the children over, so the whole
            // subtree is removed from the tile lookup.
            if (group.Parent == null)
                foreach (var nested in group.NestedGroups)
                    RemoveGroupFromLookup(nested);

            if (group.Parent != null)
            {
                group.Parent.NestedGroups.Remove(group);
               
                // Each tile is re-pointed at the parent in _tileToGroup after the earlier loop
                // removed its mapping, so grouped tiles stay reachable through the lookup.
                foreach (var tile in group.Tiles)
                {
                    group.Parent.Tiles.Add(tile);
                    _tileToGroup[tile] = group.Parent;
                }
                // Child groups are moved up one level and not discarded, which keeps the rest of
                // the tree intact.
                foreach (var nested in group.NestedGroups)
                {
                    nested.Parent = group.Parent;
                    group.Parent.NestedGroups.Add(nested);
                }
            }
            else
            {
                // The group is removed from every layer list of the room, since this method is not
                // told which layer it lives on.
                if (_tileGroups.ContainsKey(room.Id))
                {
                    foreach (var layerGroups in _tileGroups[room.Id].Values)
                        layerGroups.Remove(group);
                }
            }

            // Dropping the expanded flag keeps the tree view's state from holding on to an id that
            // no longer exists.
            _groupExpanded.Remove(group.Id);
        }

        /// <summary>
        /// Recursively drops the tile-to-group mapping for a group and all its descendants, without
        /// changing the groups themselves.
        /// </summary>
        private void RemoveGroupFromLookup(TileGroup group)
        {
            foreach (var tile in group.Tiles)
                _tileToGroup.Remove(tile);
            foreach (var nested in group.NestedGroups)
                RemoveGroupFromLookup(nested);
        }

        private void CopyGroup(TileGroup group)
        {
            
        }

        /// <summary>
        /// Falls back to the first editor sprite when nothing is selected, and keeps
        /// _editorSelectedIndex in line with it; with an empty sprite list the selection stays
        /// null.
        /// </summary>
        private void EnsureAnySpriteSelected()
        {
            if (_editorSelectedSprite != null)
                return;

            _editorSelectedSprite = _editorSprites.FirstOrDefault();
            if (_editorSelectedSprite == null)
                return;

            int index = _editorSprites.IndexOf(_editorSelectedSprite);
            if (index >= 0)
                _editorSelectedIndex = index;
        }

        /// <summary>
        /// Copies an entity's live room and position back into its saved data record matched by Id;
        /// entities with no record are left alone.
        /// </summary>
        private void SyncEntityData(Entity entity)
        {
            var data = _data.Entities.FirstOrDefault(e => e.Id == entity.Id);
            if (data == null)
                return;

            data.RoomId = entity.RoomId;
            data.X = entity.Position.X;
            data.Y = entity.Position.Y;
        }

        private bool TryGetSpriteById(int id, out SpriteDefinition sprite)
        {
            // The null-forgiving operator only silences the nullable warning; on a miss the out
            // value is the dictionary's default.
            return _spriteLookupById.TryGetValue(id, out sprite!);
        }

        /// <summary>
        /// Loads the template at the given index into the animated editor and switches it to
        /// placing new entities from that template instead of editing the selected one.
        /// </summary>
        private void SelectAnimatedTemplateByIndex(int index)
        {
            EnsureAnimatedEntityTemplates();
            // An index out of range, or a missing editor, makes this a no-op after the template
            // list has been ensured.
            if (index < 0 || index >= _data.AnimatedEntityTemplates.Count || _animatedEntityEditor == null)
                return;

            var template = _data.AnimatedEntityTemplates[index];
            // Clearing the selected entity keeps later edits aimed at the template and not at an
            // entity in the room.
            _selectedAnimatedEntity = null;
            _animatedEntityEditor.SetTemplate(template);
            _animatedEntityEditor.SetSelectedEntityIndex(index);
            _animatedEntityEditor.PlaceMode = true;
            _animatedEntityEditor.EditSelected = false;
            _animatedEntityEditor.ResetSelection();
        }

        /// <summary>
        /// Deletes a template by index after a bounds check and saves at once.
        /// </summary>
        private void DeleteAnimatedTemplateByIndexSafe(int index)
        {
            EnsureAnimatedEntityTemplates();
            if (index < 0 || index >= _data.AnimatedEntityTemplates.Count)
                return;

            _data.AnimatedEntityTemplates.RemoveAt(index);
            // The editor's template index is reset to -1 because the indices after the removed one
            // have shifted.
            _animatedEntityEditor?.SetSelectedEntityIndex(-1);
            SaveGameData();
        }

        /// <summary>
        /// Builds 56 key names: 26 letters, D0 to D9 for the digits, eight named keys and F1 to
        /// F12, spelled like MonoGame's Keys members.
        /// </summary>
        private static List<string> BuildKeyNameList()
        {
            var names = new List<string>();
            for (char c = 'A'; c <= 'Z'; c++)
                names.Add(c.ToString());
            for (int i = 0; i <= 9; i++)
                names.Add($"D{i}");
            names.AddRange(new[]
            {
                "Space", "Enter", "Tab", "Escape",
                "Left", "Right", "Up", "Down"
            });
            for (int i = 1; i <= 12; i++)
                names.Add($"F{i}");
            return names;
        }

        /// <summary>
        /// Carries out a command raised by the animated entity editor; the template-changing cases
        /// save game data at once, while applying a template to a room entity only marks the editor
        /// dirty.
        /// </summary>
        private void HandleAnimatedEditorCommand(AnimatedEntityEditor.Command command)
        {
            if (_animatedEntityEditor == null)
                return;

            switch (command)
            {
                case AnimatedEntityEditor.Command.NewTemplate:
                    {
                        EnsureAnimatedEntityTemplates();
                        // The editor's current template object is added to the list as it is, and
                        // the new last index becomes the editor's selected template.
                        _data.AnimatedEntityTemplates.Add(_animatedEntityEditor.Template);
                        _animatedEntityEditor.SetSelectedEntityIndex(_data.AnimatedEntityTemplates.Count - 1);
                        SaveGameData();
                        break;
                    }
                case AnimatedEntityEditor.Command.UseSelectedAsTemplate:
                    {
                        // This command needs an animated entity selected in the room; without one
                        // nothing happens.
                        if (_selectedAnimatedEntity == null)
                            break;
                        EnsureAnimatedEntityTemplates();
                        int sel = _animatedEntityEditor.SelectedEntityIndex;
                        // With a valid template index, the selected entity's data is copied into
                        // that template; otherwise a deep clone of the entity's data is appended
                        // as a new template and selected.
                        if (sel >= 0 && sel < _data.AnimatedEntityTemplates.Count)
                        {
                            CopyAnimatedEntityData(_data.AnimatedEntityTemplates[sel], _selectedAnimatedEntity.Data);
                            _animatedEntityEditor.SetTemplate(_data.AnimatedEntityTemplates[sel]);
                        }
                        else
                        {
                            var cloned = CloneAnimatedEntityData(_selectedAnimatedEntity.Data);
                            _data.AnimatedEntityTemplates.Add(cloned);
                            _animatedEntityEditor.SetSelectedEntityIndex(_data.AnimatedEntityTemplates.Count - 1);
                            _animatedEntityEditor.SetTemplate(cloned);
                        }
                        SaveGameData();
                        break;
                    }
                case AnimatedEntityEditor.Command.ApplyTemplateToSelected:
                    {
                        if (_selectedAnimatedEntity == null)
                            break;
                        // The selected entity takes the template's data, then its animation cache
                        // is rebuilt and its active animation set again, so the change shows
                        // without reloading the room.
                        CopyAnimatedEntityData(_selectedAnimatedEntity.Data, _animatedEntityEditor.Template);
                        _selectedAnimatedEntity.RebuildAnimationCache();
                        _selectedAnimatedEntity.SetActiveAnimation(_selectedAnimatedEntity.Data.ActiveAnimationId);
                        // Only the room's editor state is marked dirty here; the template list
                        // itself is unchanged, so no save of game data is needed.
                        _editorDirty = true;
                        break;
                    }
                case AnimatedEntityEditor.Command.SaveAsTemplate:
                    {
                        // The source is the selected entity's data in edit-selected mode, or the
                        // editor's template otherwise.
                        var source = GetAnimatedEditorActiveData();
                        if (source == null)
                            break;
                        EnsureAnimatedEntityTemplates();
                        // A clone is stored so later edits to the source don't change the saved
                        // template through a shared reference.
                        var cloned = CloneAnimatedEntityData(source);
                        _data.AnimatedEntityTemplates.Add(cloned);
                        _animatedEntityEditor.SetTemplate(cloned);
                        _animatedEntityEditor.SetSelectedEntityIndex(_data.AnimatedEntityTemplates.Count - 1);
                        SaveGameData();
                        break;
                    }
                case AnimatedEntityEditor.Command.UpdateTemplate:
                    {
                        var source = GetAnimatedEditorActiveData();
                        if (source == null)
                            break;
                        EnsureAnimatedEntityTemplates();
                        // Updating needs an existing template index; with none selected, for
                        // example -1 after a delete, the command does nothing and nothing is
                        // saved.
                        int current = _animatedEntityEditor.SelectedEntityIndex;
                        if (current >= 0 && current < _data.AnimatedEntityTemplates.Count)
                        {
                            CopyAnimatedEntityData(_data.AnimatedEntityTemplates[current], source);
                            _animatedEntityEditor.SetTemplate(_data.AnimatedEntityTemplates[current]);
                            SaveGameData();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns the data the editor is working on: the live selected entity when edit-selected
        /// mode is on and an entity exists, else the editor's template, and null when there is no
        /// editor.
        /// </summary>
        private AnimatedEntityData? GetAnimatedEditorActiveData()
        {
            if (_animatedEntityEditor == null)
                return null;
            if (_animatedEntityEditor.EditSelected && _selectedAnimatedEntity != null)
                return _selectedAnimatedEntity.Data;
            return _animatedEntityEditor.Template;
        }

        /// <summary>
        /// Deep copy of an animation: each frame and each frame's sprite list are rebuilt, so the
        /// clone shares no lists with the source.
        /// </summary>
        private static AnimationData CloneAnimation(AnimationData source)
        {
            return new AnimationData
            {
                Id = source.Id,
                Loop = source.Loop,
                Frames = source.Frames.Select(CloneFrame).ToList()
            };
        }

        private static AnimationFrameData CloneFrame(AnimationFrameData source)
        {
            return new AnimationFrameData
            {
                Time = source.Time,
                Sprites = source.Sprites.Select(CloneSprite).ToList()
            };
        }

        private static AnimationSpriteData CloneSprite(AnimationSpriteData source)
        {
            return new AnimationSpriteData
            {
                SpriteId = source.SpriteId,
                FlagId = source.FlagId,
                X = source.X,
                Y = source.Y,
                FlipH = source.FlipH,
                FlipV = source.FlipV,
                TileH = source.TileH,
                TileV = source.TileV,
                Rotation = source.Rotation,
                StretchX = source.StretchX,
                StretchY = source.StretchY,
                Solid = source.Solid
            };
        }

        private static MovementData CloneMovement(MovementData source)
        {
            return new MovementData
            {
                Id = source.Id,
                Loop = source.Loop,
                MovementFrames = source.MovementFrames.Select(CloneMovementFrame).ToList()
            };
        }

        /// <summary>
        /// The variables dictionary is rebuilt so the clone can change keys on its own; the values
        /// themselves are carried over as they are.
        /// </summary>
        private static MovementFrameData CloneMovementFrame(MovementFrameData source)
        {
            return new MovementFrameData
            {
                Type = source.Type,
                Variables = source.Variables.ToDictionary(kv => kv.Key, kv => kv.Value)
            };
        }

        /// <summary>
        /// Returns the first free id of the form prefix_N counting from 1, compared
        /// case-insensitively; with "door_1" and "DOOR_2" taken, "door" gives "door_3".
        /// </summary>
        private string GenerateEntityId(string prefix)
        {
            int counter = 1;
            string candidate = $"{prefix}_{counter}";
            while (_data.Entities.Any(e => e.Id.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            {
                counter++;
                candidate = $"{prefix}_{counter}";
            }
            return candidate;
        }

        /// <summary>
        /// Rebuilds a saved group tree for one layer group. Tile indices point into allTiles, and
        /// out-of-range indices or tiles on another layer are skipped quietly.
        /// </summary>
        private TileGroup DeserializeGroup(TileGroupData groupData, List<TileInstance> allTiles, int layerGroup)
        {
            var group = new TileGroup(groupData.Id, groupData.Name)
            {
                Locked = groupData.Locked
            };

            foreach (var tileIndex in groupData.TileIndices)
            {
                if (tileIndex >= 0 && tileIndex < allTiles.Count)
                {
                    var tile = allTiles[tileIndex];
                    if (GetTileLayerGroup(tile) == layerGroup)
                    {
                        group.Tiles.Add(tile);
                        // Nested groups are loaded after the parent's tiles, so a tile listed in
                        // both ends up mapped to the deepest group that lists it.
                        _tileToGroup[tile] = group;
                    }
                }
            }

            if (groupData.NestedGroups != null)
            {
                foreach (var nestedData in groupData.NestedGroups)
                {
                    var nestedGroup = DeserializeGroup(nestedData, allTiles, layerGroup);
                    if (nestedGroup != null)
                    {
                        // Links each child back to its parent, which RemoveGroup relies on to
                        // decide how to remove it.
                        nestedGroup.Parent = group;
                        group.NestedGroups.Add(nestedGroup);
                    }
                }
            }

            return group;
        }

        /// <summary>
        /// Room ids are laid out row by row on the grid: id = y * GridWidth + x. With GridWidth 4,
        /// room 6 is at (2,1); East gives (3,1) and id 7, while East from room 7 reaches x=4 and
        /// fails.
        /// </summary>
        private bool TryGetNeighborId(int roomId, Direction direction, out int neighborId)
        {
            neighborId = -1;
            int roomX = roomId % GridWidth;
            int roomY = roomId / GridWidth;
            switch (direction)
            {
                case Direction.West:
                    roomX--;
                    break;
                case Direction.East:
                    roomX++;
                    break;
                case Direction.North:
                    roomY--;
                    break;
                case Direction.South:
                    roomY++;
                    break;
            }

            // The move is checked against both grid sides, so there is no wrapping from one row's
            // edge into the next row.
            if (roomX < 0 || roomY < 0 || roomX >= GridWidth || roomY >= GridHeight)
                return false;

            neighborId = roomY * GridWidth + roomX;
            return true;
        }

        /// <summary>
        /// Moves a window kind to the end of the z-order list, the front position in this method;
        /// kinds not in the list are ignored.
        /// </summary>
        private void BringWindowToFront(EditorWindowKind kind)
        {
            int index = _windowZOrder.IndexOf(kind);
            if (index < 0)
                return;

            _windowZOrder.RemoveAt(index);
            _windowZOrder.Add(kind);
        }

        /// <summary>
        /// Returns true when the click belongs to the tools dropdown: the button toggles it, a row
        /// toggles that window's visibility, and any other click while it is open closes it and is
        /// still consumed.
        /// </summary>
        private bool TryHandleToolsDropdownClick(Point pos)
        {
            var buttonRect = GetToolsDropdownButtonRect();
            if (buttonRect.Contains(pos))
            {
                _toolsDropdownOpen = !_toolsDropdownOpen;
                return true;
            }

            if (_toolsDropdownOpen)
            {
                var listRect = GetToolsDropdownListRect();
                if (listRect.Contains(pos))
                {
                    foreach (var (kind, itemRect) in GetToolsDropdownItemLayout(listRect))
                    {
                        if (!itemRect.Contains(pos))
                            continue;

                        if (_visibleWindows.Contains(kind))
                        {
                            _visibleWindows.Remove(kind);
                        }
                        else
                        {
                            _visibleWindows.Add(kind);
                            // A newly shown window is added to the z-order if it was never there,
                            // since BringWindowToFront ignores unknown kinds.
                            if (!_windowZOrder.Contains(kind))
                                _windowZOrder.Add(kind);
                            BringWindowToFront(kind);
                        }
                        return true;
                    }

                    // Consume click inside dropdown panel even if not directly on a row.
                    return true;
                }

                // A click outside the open list closes it and is swallowed, so it doesn't also act
                // on the editor behind it.
                _toolsDropdownOpen = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles the special-tool dropdown, which responds only in sprite placement mode; outside
        /// that mode every click passes through.
        /// </summary>
        private bool TryHandleSpecialDropdownClick(Point pos)
        {
            if (_editorMode != EditorPlacementMode.Sprite)
                return false;

            var buttonRect = GetSpecialDropdownButtonRect();
            if (buttonRect.Contains(pos))
            {
                _specialDropdownOpen = !_specialDropdownOpen;
                return true;
            }

            if (_specialDropdownOpen)
            {
                var listRect = GetSpecialDropdownListRect();
                if (listRect.Contains(pos))
                {
                    foreach (var (tool, _, itemRect) in GetSpecialDropdownItemLayout(listRect))
                    {
                        if (!itemRect.Contains(pos))
                            continue;
                        // Choosing the tool already active switches back to the plain Sprite tool,
                        // so the same row turns the tool on and off.
                        _editorTileTool = _editorTileTool == tool ? EditorTileTool.Sprite : tool;
                        _selectedTile = null;
                        // The tile selection and the selection cycling stack are reset so that
                        // what was picked with the previous tool isn't kept.
                        _selectionStack.Clear();
                        _selectionStackIndex = 0;
                        _specialDropdownOpen = false;
                        return true;
                    }
                    return true;
                }
                _specialDropdownOpen = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Selects every tile GetAllTilesFromGroup returns for the group, replacing any earlier
        /// multi-selection, and makes the first of them the primary tile.
        /// </summary>
        private void SelectGroup(TileGroup group)
        {
            ClearMultiSelection();

            _selectedGroup = group;
            var groupTiles = GetAllTilesFromGroup(group);
            foreach (var tile in groupTiles)
            {
                _selectedTiles.Add(tile);
            }

            // Item and animated-entity selection are cleared only when the group has tiles; an
            // empty group leaves only _selectedGroup set.
            if (groupTiles.Count > 0)
            {
                _selectedTile = groupTiles.First();
                _selectedItem = null;
                _selectedAnimatedEntity = null;
            }

            _tileInfoScroll = 0;
        }

        /// <summary>
        /// Adds a group's tiles to the selection, or removes them all if every one is already
        /// selected. An empty group counts as all selected, so it takes the removal branch and
        /// changes nothing.
        /// </summary>
        private void ToggleGroupSelection(Room room, TileGroup group)
        {
            var groupTiles = GetAllTilesFromGroup(group);
            bool allSelected = groupTiles.All(t => _selectedTiles.Contains(t));
            
            if (allSelected)
            {
                foreach (var tile in groupTiles)
                {
                    _selectedTiles.Remove(tile);
                    // Removed tiles also lose their drag offsets so a later drag won't move them.
                    _selectedTilesDragOffsets.Remove(tile);
                }
                if (_selectedTile != null && groupTiles.Contains(_selectedTile))
                {
                    // When the primary tile was in the removed group, another selected tile takes
                    // its place, or the tile selection state is cleared when nothing is left.
                    if (_selectedTiles.Count > 0)
                    {
                        _selectedTile = _selectedTiles.First();
                    }
                    else
                    {
                        _selectedTile = null;
                        ClearTileSelectionState();
                    }
                }
            }
            else
            {
                // Tiles are added only if they share the layer group of the group's first tile;
                // the fallback to the room's first tile is reached only when the group is empty.
                int groupLayerGroup = GetTileLayerGroup(groupTiles.FirstOrDefault() ?? room.Map.Tiles.First());
                foreach (var tile in groupTiles)
                {
                    if (GetTileLayerGroup(tile) == groupLayerGroup)
                    {
                        _selectedTiles.Add(tile);
                        if (_selectedTile == null)
                            _selectedTile = tile;
                    }
                }
            }
        }

        /// <summary>
        /// Pans so the world point is centered: the pan is the offset from the editor's world
        /// center scaled by zoom, e.g. point (200,100), center (160,90) and zoom 2 give a pan of
        /// (80,20).
        /// </summary>
        private void CenterEditorOnWorldPosition(Room room, Vector2 worldPos)
        {
            float zoom = _editorZoom;
            _editorPan = new Vector2((worldPos.X - _editorWorldCenter.X) * zoom, (worldPos.Y - _editorWorldCenter.Y) * zoom);
        }

        private bool TryScrollToolsDropdown(Point pos, int wheelDelta)
        {
            if (_toolsDropdownOpen)
            {
                var listRect = GetToolsDropdownListRect();
                if (listRect.Contains(pos))
                {
                    int rowHeight = GetTilesDropdownRowHeight();
                    var windowKindEntries = GetToolsWindowKinds();
                    // The scroll range is the row total plus 12 pixels of padding less the visible
                    // height; with 24-pixel rows, 5 window kinds and a 100-pixel list, content is
                    // 132 and the range is 0 to 32.
                    int contentHeight = rowHeight * windowKindEntries.Count + 12;
                    int maxScroll = Math.Max(0, contentHeight - listRect.Height);
                    // A positive wheel delta scrolls up by one step, anything else scrolls down,
                    // and the result is clamped to that range.
                    _toolsDropdownScroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
                    _toolsDropdownScroll = Math.Clamp(_toolsDropdownScroll, 0, maxScroll);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Commits the group name being edited; a blank or whitespace name falls back to the
        /// group's id, and the room map is saved at once.
        /// </summary>
        private void FinishGroupNameEditing(Room room)
        {
            if (!_groupNameEditing || _selectedGroup == null)
                return;
            var name = _groupNameText.Trim();
            if (string.IsNullOrWhiteSpace(name))
                name = _selectedGroup.Id;
            _selectedGroup.Name = name;
            _groupNameEditing = false;
            _editorDirty = true;
            SaveCurrentRoomMap(room);
            // The dirty flag is set only for the save and cleared after it, since the room map has
            // just been written.
            _editorDirty = false;
        }

        /// <summary>
        /// Applies the typed map height, clamped to 1..256; text that isn't a number ends editing
        /// with no change, and an unchanged height skips the resize.
        /// </summary>
        private void FinishMapHeightEditing()
        {
            if (!_mapHeightEditing)
                return;

            if (int.TryParse(_mapHeightText.Trim(), out int newHeight))
            {
                newHeight = Math.Clamp(newHeight, 1, 256);
                if (newHeight != _data.Settings.MapHeight)
                {
                    ResizeMap(_data.Settings.MapWidth, newHeight);
                }
            }

            _mapHeightEditing = false;
        }

        /// <summary>
        /// Commits the typed start room id and saves only when it differs; unlike the map height,
        /// no range check is made.
        /// </summary>
        private void FinishStartRoomIdEditing()
        {
            if (!_startRoomIdEditing)
                return;

            if (int.TryParse(_startRoomIdText.Trim(), out int newRoomId))
            {
                if (newRoomId != _data.Settings.StartRoomId)
                {
                    _data.Settings.StartRoomId = newRoomId;
                    SaveGameData();
                }
            }
            _startRoomIdEditing = false;
        }

        private void FinishStartXEditing()
        {
            if (!_startXEditing)
                return;

            if (int.TryParse(_startXText.Trim(), out int newX))
            {
                if (newX != _data.Settings.StartX)
                {
                    _data.Settings.StartX = newX;
                    SaveGameData();
                }
            }
            _startXEditing = false;
        }

        private void FinishStartYEditing()
        {
            if (!_startYEditing)
                return;

            if (int.TryParse(_startYText.Trim(), out int newY))
            {
                if (newY != _data.Settings.StartY)
                {
                    _data.Settings.StartY = newY;
                    SaveGameData();
                }
            }
            _startYEditing = false;
        }

        /// <summary>
        /// The fade time is clamped to 0..1000 milliseconds, so typing 1500 stores 1000, and game
        /// data is saved only when the stored value changes.
        /// </summary>
        private void FinishScreenChangeFadeEditing()
        {
            if (!_screenChangeFadeEditing)
                return;

            if (int.TryParse(_screenChangeFadeText.Trim(), out int fadeMs))
            {
                int clamped = Math.Clamp(fadeMs, 0, 1000);
                if (clamped != _data.Settings.ScreenChangeFadeMs)
                {
                    _data.Settings.ScreenChangeFadeMs = clamped;
                    SaveGameData();
                }
            }
            _screenChangeFadeEditing = false;
        }

        /// <summary>
        /// Changes the map grid size, deletes each room that falls outside it along with its
        /// entities and animated entities, then rebuilds the live world from the changed data and
        /// saves.
        /// </summary>
        private void ResizeMap(int newWidth, int newHeight)
        {
            int oldWidth = _data.Settings.MapWidth;

            _data.Settings.MapWidth = newWidth;
            _data.Settings.MapHeight = newHeight;

            var roomIdsToDelete = new List<int>();
            foreach (var roomMap in _data.RoomMaps.ToList())
            {
                // Room coordinates are decoded with the old width, since the ids were laid out
                // with it; with old width 4 and new width 2, room 6 is at x=2 and is deleted.
                int roomX = roomMap.RoomId % oldWidth;
                int roomY = roomMap.RoomId / oldWidth;

                if (roomX >= newWidth || roomY >= newHeight)
                {
                    roomIdsToDelete.Add(roomMap.RoomId);
                }
            }

            foreach (int roomId in roomIdsToDelete)
            {
                // Deleting by room id removes the room's map and all entities and animated
                // entities placed in it, so none are left pointing at a missing room.
                _data.RoomMaps.RemoveAll(m => m.RoomId == roomId);
                _data.Entities.RemoveAll(e => e.RoomId == roomId);
                _data.AnimatedEntities.RemoveAll(e => e.RoomId == roomId);
            }

            if (_world != null)
            {
                int currentRoomId = _world.CurrentRoomId;
                // The whole world is rebuilt from game data, so the room lists and entities in
                // play are replaced with fresh objects.
                var (rooms, entities, animatedEntities) = WorldBuilder.Build(_data, _textures, _spriteLookupById, _flags);

                // The current room is kept if it still exists, otherwise the first rebuilt room is
                // used, or id 0 when there are no rooms.
                int newCurrentRoomId = rooms.Any(r => r.Id == currentRoomId) ? currentRoomId : (rooms.Count > 0 ? rooms[0].Id : 0);
                _world = new WorldManager(rooms, newCurrentRoomId);

                var roomById = rooms.ToDictionary(r => r.Id);

                foreach (var entity in entities)
                {
                    if (roomById.TryGetValue(entity.RoomId, out var room))
                    {
                        // Entities are attached to their rooms only if not already there, which
                        // avoids duplicates if the built rooms already hold them; entities whose
                        // room is gone are left unattached.
                        if (!room.Entities.Contains(entity))
                            room.Entities.Add(entity);
                    }
                }

                foreach (var animatedEntity in animatedEntities)
                {
                    if (roomById.TryGetValue(animatedEntity.RoomId, out var room))
                    {
                        if (!room.Entities.Contains(animatedEntity))
                            room.Entities.Add(animatedEntity);
                    }
                }
            }

            _editorDirty = true;
            SaveGameData();
        }
    }
}
