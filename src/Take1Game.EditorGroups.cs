/*
 * Editor-side methods of the game class for selection, tile groups, animated-entity templates,
 * toolbar dropdowns, settings fields and grid resizing. A lasso drag ends in
 * FinalizeLassoSelection, which fills the shared selection sets that SelectGroup and
 * ToggleGroupSelection also use. Tile groups live in two linked structures that must stay in step:
 * the per-room, per-layer root lists in _tileGroups and the tile-to-group lookup _tileToGroup.
 * Settings fields follow one pattern: parse the text, clamp where a range applies, and save only
 * on a real change. ResizeMap rewrites the room list and rebuilds the world from the saved data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.UI;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
    private void FinalizeLassoSelection(Selvador.World.Room room)
    {
        // A lasso with any missing piece cannot be resolved, so all lasso state is reset and the
        // current selection is left untouched.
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
        // The rectangle is normalised from either drag direction: a start of (40,10) and an end of
        // (10,30) give X=10, Y=10, Width=30, Height=20.
        var lassoRect = new Rectangle(
            Math.Min(start.X, end.X),
            Math.Min(start.Y, end.Y),
            Math.Abs(end.X - start.X),
            Math.Abs(end.Y - start.Y)
        );

        // The lasso replaces the existing multi-selection rather than adding to it.
        ClearMultiSelection();

        // Only select tiles in the same layer as where lasso started
        var targetLayer = _lassoLayer.Value;
        foreach (var tile in room.Map.Tiles)
        {
            // Check if tile is in the same layer
            if (GetTileLayerGroup(tile) != targetLayer) continue;

            // Tiles with a resolvable sprite, and tiles that are not sprite-kind, are tested by
            // their full tiled and skewed bounds. A sprite-kind tile whose sprite lookup fails
            // only has its origin point tested.
            if (TryGetTileSprite(tile, out var sprite) || tile.Kind != TileKind.Sprite)
            {
                var baseSize = TileRenderUtils.GetBaseSize(tile, sprite);
                var tiledBounds = TileRenderUtils.GetTiledSkewedBounds(tile, baseSize);
                // The bounds' fields are copied into a Rectangle so the Intersects test can be
                // used.
                var tileBounds = new Rectangle(tiledBounds.X, tiledBounds.Y, tiledBounds.Width, tiledBounds.Height);
                if (lassoRect.Intersects(tileBounds))
                {
                    _selectedTiles.Add(tile);
                    // The first tile hit becomes the primary selection only when no primary tile
                    // is set yet.
                    if (_selectedTile == null) _selectedTile = tile;
                }
            }
            else
            {
                // Contains needs X <= p.X < X + Width, so a zero-width or zero-height lasso never
                // catches a tile this way.
                if (lassoRect.Contains(new Point((int)tile.X, (int)tile.Y)))
                {
                    _selectedTiles.Add(tile);
                    if (_selectedTile == null) _selectedTile = tile;
                }
            }
        }

        foreach (var entity in room.Entities)
        {
            // Entities whose RoomId differs from the room being edited are skipped even if they
            // are in its list.
            if (entity.RoomId != room.Id) continue;
            if (entity is ItemEntity itemEntity)
            {
                // Item bounds come from the position and the unscaled source-rectangle size.
                var entityRect = new Rectangle((int)itemEntity.Position.X, (int)itemEntity.Position.Y, itemEntity.SourceRect.Width, itemEntity.SourceRect.Height);
                if (lassoRect.Intersects(entityRect))
                {
                    _selectedItems.Add(itemEntity);
                    if (_selectedItem == null) _selectedItem = itemEntity;
                }
            }
        }

        // Animated entities are scanned in a second pass, so items are always added to the
        // selection before them.
        foreach (var entity in room.Entities)
        {
            if (entity.RoomId != room.Id) continue;
            if (entity is AnimatedEntity animatedEntity)
            {
                var entityRect = GetAnimatedEntityBounds(animatedEntity);
                if (lassoRect.Intersects(entityRect))
                {
                    _selectedAnimatedEntities.Add(animatedEntity);
                    if (_selectedAnimatedEntity == null) _selectedAnimatedEntity = animatedEntity;
                }
            }
        }

        // All lasso fields are cleared so the next drag starts fresh.
        _lassoActive = false;
        _lassoStart = null;
        _lassoEnd = null;
        _lassoLayer = null;
    }

    /// <summary>
    /// Dissolves a group. Its own tiles and nested groups are handed to its parent, or it is
    /// dropped from its room's root list when it has no parent. Its expanded-state entry is also
    /// removed.
    /// </summary>
    private void RemoveGroup(Take1Game.TileGroup group, Selvador.World.Room room)
    {
        // Remove all tiles from group lookup
        foreach (var tile in group.Tiles)
        {
            // Lookup entries are removed first. In the parent case they are rewritten to point at
            // the parent below.
            _tileToGroup.Remove(tile);
        }

        // Remove nested groups recursively
        foreach (var nested in group.NestedGroups)
        {
            // Tiles of all nested groups, at any depth, lose their lookup entries.
            RemoveGroupFromLookup(nested);
        }

        // If it has a parent, remove from parent's nested groups
        if (group.Parent != null)
        {
            group.Parent.NestedGroups.Remove(group);
            // Move tiles back to parent
            foreach (var tile in group.Tiles)
            {
                group.Parent.Tiles.Add(tile);
                _tileToGroup[tile] = group.Parent;
            }
            // Move nested groups to parent
            foreach (var nested in group.NestedGroups)
            {
                nested.Parent = group.Parent;
                group.Parent.NestedGroups.Add(nested);
                AddGroupToLookup(nested);
            }
        }
        else
        {
            // Remove from root groups (get from first tile)
            var firstTile = group.Tiles.FirstOrDefault() ?? room.Map.Tiles.First();
            var layerGroup = GetTileLayerGroup(firstTile);
            // Both dictionary levels are checked so a room or layer without groups is skipped
            // instead of raising KeyNotFoundException.
            if (_tileGroups.ContainsKey(room.Id) && _tileGroups[room.Id].ContainsKey(layerGroup))
            {
                _tileGroups[room.Id][layerGroup].Remove(group);
            }
        }

        // Remove from expanded dictionary
        _groupExpanded.Remove(group.Id);
    }

    /// <summary>
    /// Recursively removes the lookup entries for every tile in the group and its descendants,
    /// without changing the group objects themselves.
    /// </summary>
    private void RemoveGroupFromLookup(Take1Game.TileGroup group)
    {
        foreach (var tile in group.Tiles)
        {
            _tileToGroup.Remove(tile);
        }
        foreach (var nested in group.NestedGroups)
        {
            RemoveGroupFromLookup(nested);
        }
    }

    private void AddGroupToLookup(Take1Game.TileGroup group)
    {
        foreach (var tile in group.Tiles)
        {
            _tileToGroup[tile] = group;
        }
        foreach (var nested in group.NestedGroups)
        {
            AddGroupToLookup(nested);
        }
    }

    private void CopyGroup(Take1Game.TileGroup group)
    {
        CopySelectedTile(GetAllTilesFromGroup(group));
    }

    /// <summary>
    /// When no sprite is chosen and the list is not empty, the first sprite is chosen and the index
    /// is set to its position, which is 0. With an empty list, both stay as they are.
    /// </summary>
    private void EnsureAnySpriteSelected()
    {
        if (_editorSelectedSprite != null) return;
        _editorSelectedSprite = _editorSprites.FirstOrDefault();
        if (_editorSelectedSprite != null)
        {
            var idx = _editorSprites.IndexOf(_editorSelectedSprite);
            if (idx >= 0)
            {
                _editorSelectedIndex = idx;
            }
        }
    }

    /// <summary>
    /// Copies a live entity's room and position back onto the saved record with the same Id.
    /// Entities with no saved record are ignored, and nothing is written to disk here.
    /// </summary>
    private void SyncEntityData(Selvador.Entities.Entity entity)
    {
        var data = _data.Entities.FirstOrDefault(e => e.Id == entity.Id);
        if (data == null) return;
        data.RoomId = entity.RoomId;
        data.X = entity.Position.X;
        data.Y = entity.Position.Y;
    }

    private bool TryGetSpriteById(int id, out SpriteDefinition sprite)
    {
        // The null-forgiving operator only silences the nullable warning. On a miss, sprite is
        // left at its default.
        return _spriteLookupById.TryGetValue(id, out sprite!);
    }

    private void SelectAnimatedTemplateByIndex(int index)
    {
        EnsureAnimatedEntityTemplates();
        // Out-of-range indexes are ignored, so stale list clicks do nothing.
        if (index < 0 || index >= _data.AnimatedEntityTemplates.Count) return;
        if (_animatedEntityEditor == null) return;

        var template = _data.AnimatedEntityTemplates[index];
        // With the world selection cleared and EditSelected off, GetAnimatedEditorActiveData
        // returns the template rather than a placed entity.
        _selectedAnimatedEntity = null; // Clear world selection
        _animatedEntityEditor.SetTemplate(template);
        _animatedEntityEditor.SetSelectedEntityIndex(index);
        _animatedEntityEditor.PlaceMode = true; // Only enable place mode when template is clicked
        _animatedEntityEditor.EditSelected = false; // Disable edit mode when clicking template
        _animatedEntityEditor.ResetSelection();
    }

    /// <summary>
    /// Removes a template only when the index is valid, clears the editor's template index to -1,
    /// and saves at once.
    /// </summary>
    private void DeleteAnimatedTemplateByIndexSafe(int index)
    {
        EnsureAnimatedEntityTemplates();
        if (index < 0 || index >= _data.AnimatedEntityTemplates.Count) return;

        _data.AnimatedEntityTemplates.RemoveAt(index);
        _animatedEntityEditor?.SetSelectedEntityIndex(-1);
        SaveGameData();
    }

    /// <summary>
    /// Builds 56 key names in a fixed order: A–Z, D0–D9, eight named keys, and F1–F12. Each string
    /// matches the name of a member of MonoGame's Keys enum.
    /// </summary>
    private static List<string> BuildKeyNameList()
    {
        var names = new List<string>();
        for (char c = 'A'; c <= 'Z'; c++)
        {
            names.Add(c.ToString());
        }
        for (int i = 0; i <= 9; i++)
        {
            names.Add($"D{i}");
        }
        names.AddRange(new[] {"Space", "Enter", "Tab", "Escape", "Left", "Right", "Up", "Down"});
        for (int i = 1; i <= 12; i++)
        {
            names.Add($"F{i}");
        }
        return names;
    }

    /// <summary>
    /// Runs a button command from the animated-entity editor. Template changes are saved to disk
    /// straight away, while a change to a placed entity only marks the editor dirty.
    /// </summary>
    private void HandleAnimatedEditorCommand(AnimatedEntityEditor.Command command)
    {
        if (_animatedEntityEditor == null) return;
        switch (command)
        {
            case AnimatedEntityEditor.Command.NewTemplate:
                EnsureAnimatedEntityTemplates();
                _data.AnimatedEntityTemplates.Add(_animatedEntityEditor.Template);
                // The new template is appended, so its index is Count - 1. For example, with 3
                // existing templates it becomes index 3.
                _animatedEntityEditor.SetSelectedEntityIndex(_data.AnimatedEntityTemplates.Count - 1);
                SaveGameData();
                break;
            case AnimatedEntityEditor.Command.UseSelectedAsTemplate:
                if (_selectedAnimatedEntity != null)
                {
                    EnsureAnimatedEntityTemplates();
                    var index = _animatedEntityEditor.SelectedEntityIndex;
                    // With a valid template index, that template is overwritten by the selected
                    // entity's data. Otherwise a clone is appended as a new template and selected.
                    if (index >= 0 && index < _data.AnimatedEntityTemplates.Count)
                    {
                        CopyAnimatedEntityData(_data.AnimatedEntityTemplates[index], _selectedAnimatedEntity.Data);
                        _animatedEntityEditor.SetTemplate(_data.AnimatedEntityTemplates[index]);
                    }
                    else
                    {
                        var clone = CloneAnimatedEntityData(_selectedAnimatedEntity.Data);
                        _data.AnimatedEntityTemplates.Add(clone);
                        _animatedEntityEditor.SetSelectedEntityIndex(_data.AnimatedEntityTemplates.Count - 1);
                        _animatedEntityEditor.SetTemplate(clone);
                    }
                    SaveGameData();
                }
                break;
            case AnimatedEntityEditor.Command.ApplyTemplateToSelected:
                if (_selectedAnimatedEntity != null)
                {
                    CopyAnimatedEntityData(_selectedAnimatedEntity.Data, _animatedEntityEditor.Template);
                    // The animation cache is rebuilt and the active animation is reapplied after
                    // the data change, so the entity plays the copied animations.
                    _selectedAnimatedEntity.RebuildAnimationCache();
                    _selectedAnimatedEntity.SetActiveAnimation(_selectedAnimatedEntity.Data.ActiveAnimationId);
                    _editorDirty = true;
                }
                break;
            case AnimatedEntityEditor.Command.SaveAsTemplate:
            {
                // The source is the selected world entity in edit mode, or otherwise the editor's
                // template.
                var activeData = GetAnimatedEditorActiveData();
                if (activeData != null)
                {
                    EnsureAnimatedEntityTemplates();
                    var clone = CloneAnimatedEntityData(activeData);
                    _data.AnimatedEntityTemplates.Add(clone);
                    _animatedEntityEditor.SetTemplate(clone);
                    _animatedEntityEditor.SetSelectedEntityIndex(_data.AnimatedEntityTemplates.Count - 1);
                    SaveGameData();
                }
                break;
            }
            case AnimatedEntityEditor.Command.UpdateTemplate:
            {
                var activeData = GetAnimatedEditorActiveData();
                if (activeData != null)
                {
                    EnsureAnimatedEntityTemplates();
                    var index = _animatedEntityEditor.SelectedEntityIndex;
                    // Updating needs a valid selected template. With index -1, nothing is changed
                    // or saved.
                    if (index >= 0 && index < _data.AnimatedEntityTemplates.Count)
                    {
                        CopyAnimatedEntityData(_data.AnimatedEntityTemplates[index], activeData);
                        _animatedEntityEditor.SetTemplate(_data.AnimatedEntityTemplates[index]);
                        SaveGameData();
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    /// Returns null when the editor does not exist. It returns the selected entity's data only when
    /// the editor is in edit mode and an entity is selected.
    /// </summary>
    private AnimatedEntityData? GetAnimatedEditorActiveData()
    {
        if (_animatedEntityEditor == null) return null;
        if (_animatedEntityEditor.EditSelected && _selectedAnimatedEntity != null)
        {
            return _selectedAnimatedEntity.Data;
        }
        return _animatedEntityEditor.Template;
    }
    /// <summary>
    /// Deep-copies an animation by building new frame lists, which in turn build new sprite lists.
    /// Edits to the clone therefore do not change the source's lists.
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
    /// ToDictionary builds a new dictionary with the default key comparer, not the source's
    /// comparer. Keys and values are carried over as they are.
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
    /// Tries prefix_1, prefix_2 and so on, and returns the first id not used in _data.Entities,
    /// compared case-insensitively. With "coin_1" and "Coin_2" present, the prefix "coin" yields
    /// "coin_3".
    /// </summary>
    private string GenerateEntityId(string prefix)
    {
        int counter = 1;
        string id = $"{prefix}_{counter}";
        while (_data.Entities.Any(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
        {
            counter++;
            id = $"{prefix}_{counter}";
        }
        return id;
    }

    /// <summary>
    /// Rebuilds a group tree from saved data. Tile indices point into the room's tile list, and the
    /// lookup is updated as tiles are added.
    /// </summary>
    private Take1Game.TileGroup DeserializeGroup(TileGroupData groupData, List<TileInstance> allTiles, int layerGroup)
    {
        var group = new Take1Game.TileGroup(groupData.Id, groupData.Name)
        {
            Locked = groupData.Locked
        };

        // Add tiles
        foreach (var tileIndex in groupData.TileIndices)
        {
            // Indices outside the tile list are skipped silently, so a group can come back with
            // fewer tiles than were saved.
            if (tileIndex >= 0 && tileIndex < allTiles.Count)
            {
                var tile = allTiles[tileIndex];
                // Tiles from other layers are skipped, which keeps each group to the one layer it
                // is filed under.
                if (GetTileLayerGroup(tile) == layerGroup) // Only add if same layer
                {
                    group.Tiles.Add(tile);
                    _tileToGroup[tile] = group;
                }
            }
        }

        // Recursively handle nested groups
        if (groupData.NestedGroups != null)
        {
            foreach (var nestedData in groupData.NestedGroups)
            {
                // Nested groups are built after the parent's own tiles. A tile listed in both ends
                // up mapped to the nested group in _tileToGroup.
                var nested = DeserializeGroup(nestedData, allTiles, layerGroup);
                if (nested != null)
                {
                    nested.Parent = group;
                    group.NestedGroups.Add(nested);
                }
            }
        }

        return group;
    }

    /// <summary>
    /// Room ids are row-major: id = y * GridWidth + x. With GridWidth 4, room 6 is (2,1) and East
    /// gives 7. From room 7, East gives x=4, so the method returns false because there is no
    /// wrap-around.
    /// </summary>
    private bool TryGetNeighborId(int roomId, Direction direction, out int neighborId)
    {
        neighborId = -1;
        var x = roomId % GridWidth;
        var y = roomId / GridWidth;
        switch (direction)
        {
            case Direction.West:
                x--;
                break;
            case Direction.East:
                x++;
                break;
            case Direction.North:
                y--;
                break;
            case Direction.South:
                y++;
                break;
        }
        // Any other direction value leaves x and y unchanged, so neighborId becomes roomId itself.
        if (x < 0 || y < 0 || x >= GridWidth || y >= GridHeight)
        {
            return false;
        }
        neighborId = (y * GridWidth) + x;
        return true;
    }

    /// <summary>
    /// Moves the kind to the end of the z-order list. A kind not in the list is ignored.
    /// </summary>
    private void BringWindowToFront(EditorWindowKind kind)
    {
        var index = _windowZOrder.IndexOf(kind);
        if (index < 0) return;
        _windowZOrder.RemoveAt(index);
        _windowZOrder.Add(kind);
    }

    /// <summary>
    /// Returns true when the click was used by the dropdown, so callers should not pass it on.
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
                var items = GetToolsDropdownItemLayout(listRect);
                foreach (var (kind, r) in items)
                {
                    if (r.Contains(pos))
                    {
                        // Clicking an item toggles that window's visibility. The list stays open
                        // so several windows can be toggled in a row.
                        if (_visibleWindows.Contains(kind))
                        {
                            _visibleWindows.Remove(kind);
                        }
                        else
                        {
                            _visibleWindows.Add(kind);
                            // A window shown for the first time is added to the z-order before
                            // being raised.
                            if (!_windowZOrder.Contains(kind)) _windowZOrder.Add(kind);
                            BringWindowToFront(kind);
                        }
                        return true;
                    }
                }
                // clicked inside list but not on an item
                return true;
            }
            else
            {
                // A click outside an open list closes it and is still used, so it does not reach
                // the canvas.
                _toolsDropdownOpen = false;
                return true;
            }
        }

        return false;
    }

    private bool TryHandleSpecialDropdownClick(Point pos)
    {
        // The special-tools dropdown only reacts in Tiles placement mode.
        if (_editorMode != EditorPlacementMode.Room) return false;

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
                var items = GetSpecialDropdownItemLayout(listRect);
                foreach (var (tool, label, r) in items)
                {
                    if (r.Contains(pos))
                    {
                        // Choosing the tool that is already active switches back to the plain
                        // Sprite tool. The choice clears the selected tile and selection stack and
                        // closes the list.
                        _editorTileTool = _editorTileTool == tool ? EditorTileTool.Sprite : tool;
                        _selectedTile = null;
                        _selectionStack.Clear();
                        _selectionStackIndex = 0;
                        _specialDropdownOpen = false;
                        return true;
                    }
                }
                 // clicked inside list but not on an item
                return true;
            }
            else
            {
                _specialDropdownOpen = false;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces the selection with every tile of the group, including nested groups.
    /// </summary>
    private void SelectGroup(Take1Game.TileGroup group)
    {
        ClearMultiSelection();
        _selectedGroup = group;
        var allTiles = GetAllTilesFromGroup(group);
        foreach (var tile in allTiles)
        {
            _selectedTiles.Add(tile);
        }
        if (allTiles.Count > 0)
        {
            // Item and animated selections are cleared only when the group has tiles, so for an
            // empty group they are kept.
            _selectedTile = allTiles.First();
            _selectedItem = null;
            _selectedAnimatedEntity = null;
        }
        _tileInfoScroll = 0;
    }

    private void ToggleGroupSelection(Selvador.World.Room room, Take1Game.TileGroup group)
    {
        // Toggle logic per current behavior:
        // - If ALL tiles in the group are currently selected, deselect them.
        // - Otherwise, add all tiles of this layer's members to the selection (keep other layers).
        var allTiles = GetAllTilesFromGroup(group);
        // All returns true for an empty group, so an empty group takes the deselect branch, which
        // has nothing to remove.
        bool allSelected = allTiles.All(t => _selectedTiles.Contains(t));

        if (allSelected)
        {
            foreach (var tile in allTiles)
            {
                _selectedTiles.Remove(tile);
                // Drag offsets are dropped with the tiles so a later drag does not move them.
                _selectedTilesDragOffsets.Remove(tile);
            }
            if (_selectedTile != null && allTiles.Contains(_selectedTile))
            {
                // If the primary tile was in the group, another remaining tile takes its place.
                // When none is left, the tile selection state is cleared.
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
            // Only tiles on the first tile's layer are added, and selections on other layers are
            // kept.
            var targetLayerGroup = GetTileLayerGroup(allTiles.FirstOrDefault() ?? room.Map.Tiles.First());
            foreach (var tile in allTiles)
            {
                if (GetTileLayerGroup(tile) == targetLayerGroup)
                {
                    _selectedTiles.Add(tile);
                    if (_selectedTile == null) _selectedTile = tile;
                }
            }
        }
    }

    private void CenterEditorOnWorldPosition(Selvador.World.Room room, Vector2 worldPos)
    {
        var effectiveZoom = _editorZoom;
        // To center world position worldPos at screen center:
        // - Convert to screen pixels: Pan = (worldPos - worldCenter) * zoom (screen pixels per world unit)
        _editorPan = new Vector2((worldPos.X - _editorWorldCenter.X) * effectiveZoom, (worldPos.Y - _editorWorldCenter.Y) * effectiveZoom);
    }

    /// <summary>
    /// Returns true only when the list is open and the pointer is over it, so the wheel is used
    /// there and not by the canvas.
    /// </summary>
    private bool TryScrollToolsDropdown(Point pos, int wheelDelta)
    {
        if (!_toolsDropdownOpen) return false;
        var listRect = GetToolsDropdownListRect();
        if (!listRect.Contains(pos)) return false;

        var rowH = GetTilesDropdownRowHeight();
        var windowKinds = GetToolsWindowKinds();
        // Example: a 24-pixel row height with 10 window kinds gives 252. In a 200-pixel list,
        // maxScroll is then 52.
        var total = (rowH * windowKinds.Count) + 12; // Add padding

        var visH = listRect.Height;
        var maxScroll = Math.Max(0, total - visH);
        // Wheel up scrolls back by 24 pixels, and wheel down scrolls forward by PaletteScrollStep.
        // The clamp keeps the offset between 0 and maxScroll.
        _toolsDropdownScroll += (wheelDelta > 0) ? -24 : PaletteScrollStep;
        _toolsDropdownScroll = Math.Clamp(_toolsDropdownScroll, 0, maxScroll);
        return true;
    }

    // =========================
    // Property Panel Methods
    // =========================

    private void FinishGroupNameEditing(Selvador.World.Room room)
    {
        // Does nothing unless a name edit is active on a selected group.
        if (!_groupNameEditing || _selectedGroup == null) return;

        var newName = _groupNameText.Trim();
        if (string.IsNullOrWhiteSpace(newName))
        {
            // A blank name falls back to the group's Id, so a group never ends up with an empty
            // name.
            newName = _selectedGroup.Id; // Fallback to ID if empty
        }

        _selectedGroup.Name = newName;
        _groupNameEditing = false;
        _editorDirty = true;

        // Save immediately
        SaveCurrentRoomMap(room, recordMapUndo: true);
        // Dirty is cleared because the map was just written to the file.
        _editorDirty = false;
    }

    private void FinishMapHeightEditing()
    {
        if (!_mapHeightEditing) return;

        // Text that does not parse is discarded, and the old height stays.
        if (int.TryParse(_mapHeightText.Trim(), out int newHeight))
        {
            // Values are clamped to 1–256, so "300" becomes 256 and "0" becomes 1. The resize only
            // runs on a real change.
            newHeight = Math.Clamp(newHeight, 1, 256);
            if (newHeight != _data.Settings.MapHeight)
            {
                ResizeMap(_data.Settings.MapWidth, newHeight);
            }
        }
        _mapHeightEditing = false;
    }

    private void FinishStartRoomIdEditing()
    {
        if (!_startRoomIdEditing) return;

        // The start room id has no range check here. Any parsed integer is stored and saved if it
        // differs.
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
        if (!_startXEditing) return;

        if (int.TryParse(_startXText.Trim(), out int newStartX))
        {
            if (newStartX != _data.Settings.StartX)
            {
                _data.Settings.StartX = newStartX;
                SaveGameData();
            }
        }
        _startXEditing = false;
    }

    private void FinishStartYEditing()
    {
        if (!_startYEditing) return;

        if (int.TryParse(_startYText.Trim(), out int newStartY))
        {
            if (newStartY != _data.Settings.StartY)
            {
                _data.Settings.StartY = newStartY;
                SaveGameData();
            }
        }
        _startYEditing = false;
    }

    private void FinishScreenChangeFadeEditing()
    {
        if (!_screenChangeFadeEditing) return;

        if (int.TryParse(_screenChangeFadeText.Trim(), out int newFadeMs))
        {
            // The fade time is clamped to 0–1000 ms, so "-5" becomes 0 and "5000" becomes 1000.
            newFadeMs = Math.Clamp(newFadeMs, 0, 1000);
            if (newFadeMs != _data.Settings.ScreenChangeFadeMs)
            {
                _data.Settings.ScreenChangeFadeMs = newFadeMs;
                SaveGameData();
            }
        }
        _screenChangeFadeEditing = false;
    }

    // =========================
    // Map Resize Methods
    // =========================

    private void ResizeMap(int newWidth, int newHeight)
    {
        var oldWidth = _data.Settings.MapWidth;
        
        _data.Settings.MapWidth = newWidth;
        _data.Settings.MapHeight = newHeight;
        
        // Remove rooms outside new bounds
        var roomsToRemove = new List<int>();
        foreach (var roomMap in _data.RoomMaps.ToList())
        {
            // Positions are decoded with the old width because room ids were assigned with it.
            // With old width 4 and new size 3x2, room 7 at (3,1) is removed and room 5 at (1,1) is
            // kept.
            var roomX = roomMap.RoomId % oldWidth;
            var roomY = roomMap.RoomId / oldWidth;
            if (roomX >= newWidth || roomY >= newHeight)
            {
                roomsToRemove.Add(roomMap.RoomId);
            }
        }
        
        foreach (var roomId in roomsToRemove)
        {
            // The room's maps, entities and animated entities are removed together, so no saved
            // entity points at a room that no longer exists.
            _data.RoomMaps.RemoveAll(m => m.RoomId == roomId);
            _data.Entities.RemoveAll(e => e.RoomId == roomId);
            _data.AnimatedEntities.RemoveAll(e => e.RoomId == roomId);
        }
        
        // Reload world to reflect changes
        if (_world != null)
        {
            var currentRoomId = _world.CurrentRoomId;
            var (newRooms, newEntities, newAnimatedEntities) = WorldBuilder.Build(_data, _textures, _spriteLookupById, _flags);
            // Ensure current room still exists, otherwise use first room
            var newCurrentRoomId = newRooms.Any(r => r.Id == currentRoomId) ? currentRoomId : (newRooms.Count > 0 ? newRooms[0].Id : 0);
            _world = new WorldManager(newRooms, newCurrentRoomId);
            
            // Add entities to rooms
            var roomsById = newRooms.ToDictionary(r => r.Id);
            foreach (var entity in newEntities)
            {
                if (roomsById.TryGetValue(entity.RoomId, out var room))
                {
                    // Entities are attached to their rebuilt rooms by id and skipped if already
                    // present. Entities whose room was not rebuilt are not attached.
                    if (!room.Entities.Contains(entity)) room.Entities.Add(entity);
                }
            }
            foreach (var animatedEntity in newAnimatedEntities)
            {
                if (roomsById.TryGetValue(animatedEntity.RoomId, out var room))
                {
                    if (!room.Entities.Contains(animatedEntity)) room.Entities.Add(animatedEntity);
                }
            }
        }
        
        _editorDirty = true;
        SaveGameData();
    }
}
