/*
 * Supports tile editing in the room editor. It copies and pastes tiles, turns a tile into a
 * placement-data record, handles clicks and wheel scrolling on the tiles dropdown, and manages
 * tile selection. The methods share selection state through `_selectedTiles`, the primary
 * `_selectedTile`, the selection stack and the drag-offset fields, so each one updates these
 * together. Pasting clones the clipboard tiles, adds them to the room map, makes them the current
 * selection and saves the map at once. The toggle and range selection paths keep a multi-selection
 * inside a single layer group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.ECS;
using Selvador.UI;
using Selvador.Entities;
using Selvador.World;
using Selvador.Paths;
using Color = Microsoft.Xna.Framework.Color;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Builds a new list from the multi-selection if there is one, otherwise from the single
    /// selected tile, otherwise it stays empty. Changing the returned list does not change
    /// `_selectedTiles`.
    /// </summary>
    private List<TileInstance> GetTilesForCopy()
    {
        List<TileInstance> tiles = new List<TileInstance>();
        if (_selectedTiles.Count > 0)
        {
            foreach (TileInstance tile in _selectedTiles)
            {
                tiles.Add(tile);
            }
        }
        else if (_selectedTile != null)
        {
            tiles.Add(_selectedTile);
        }
        return tiles;
    }

    /// <summary>
    /// Does nothing when the clipboard is empty, so at least one tile is pasted whenever the method
    /// goes on past this check.
    /// </summary>
    private void PasteTileAtContextPosition(Room room, MouseState mouse)
    {
        if (_tileClipboardTiles.Count == 0) return;

        // Calculate paste position (use stored context menu position or mouse position)
        Vector2 roomPos;
        // A stored context-menu position takes priority. Otherwise the mouse is converted to
        // world, then editor, then room coordinates. The paste is dropped without notice if any
        // step fails, for example when the pointer is outside the room.
        if (_tileContextMenuHasRoomPos)
        {
            roomPos = _tileContextMenuRoomPos;
        }
        else
        {
            if (!TryGetMouseWorldPosition(mouse, room, out var worldPos))
            {
                return;
            }

            if (!TryGetPositionInRoom(room, worldPos, out var editorPos))
            {
                return;
            }

            roomPos = EditorToRoomPosition(editorPos);
        }

        // Calculate offset from the clipboard's top-left corner to paste position
        float minX = _tileClipboardTiles.Min(t => t.x);
        float minY = _tileClipboardTiles.Min(t => t.y);

        var newSelection = new List<TileInstance>();
        foreach (var (tile, oldX, oldY) in _tileClipboardTiles)
        {
            TileInstance clonedTile = CloneTileInstance(tile);
            clonedTile.X = roomPos.X + (oldX - minX);
            clonedTile.Y = roomPos.Y + (oldY - minY);
            clonedTile.Layer = _editorLayer; // Copied tiles use current editor layer

            NormalizeTileTransform(clonedTile);

            room.Map.AddTile(clonedTile);
            newSelection.Add(clonedTile);
        }

        // Set selection
        _selectedTiles.Clear();
        foreach (var tile in newSelection)
        {
            _selectedTiles.Add(tile);
        }
        // The first pasted tile becomes the primary selection. That tile decides the editor tool
        // and the Bezier state below.
        _selectedTile = newSelection[0];
        _selectionStack = new List<TileInstance>(newSelection);
        _selectionStackIndex = 0;
        _selectedTileDragOffset = new Vector2(float.MinValue, float.MinValue);
        _selectedTilesDragOffsets.Clear();

        _tileInfoScroll = 0;

        _editorTileTool = GetEditorToolForTile(_selectedTile);
        // Bezier tiles get their defaults, and their first point is selected if one exists. Other
        // kinds use point index -1. Both branches reset the handle mode and the dragging flag.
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

        // The dirty flag is raised only around the save, so the paste is written to the room map
        // right away and the editor is left clean.
        _editorDirty = true;
        SaveCurrentRoomMap(room);
        _editorDirty = false;
    }

    /// <summary>
    /// Only Sprite-kind tiles can resolve a sprite. The method returns false for other kinds, for a
    /// name missing from the lookup, or for a null entry. The lookup must already be loaded before
    /// this is called.
    /// </summary>
    private bool TryGetTileSprite(TileInstance tile, out SpriteDefinition? sprite)
    {
        sprite = null;
        if (tile.Kind != TileKind.Sprite) return false;
        if (_spriteLookup!.TryGetValue(tile.SpriteName, out var found) && found != null)
        {
            sprite = found;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Default values are written as null so they can be left out: linear skew easing, no tint, no
    /// color replacements, and the Affected lighting mode.
    /// </summary>
    private static TilePlacementData BuildTilePlacementData(TileInstance tile)
    {
        var data = new TilePlacementData
        {
            SpriteName = tile.SpriteName,
            X = tile.X,
            Y = tile.Y,
            Layer = tile.Layer,
            StretchX = tile.StretchX,
            StretchY = tile.StretchY,
            SkewV = tile.SkewV,
            SkewH = tile.SkewH,
            SkewEasing = tile.SkewEasing == EasingType.linear ? null : tile.SkewEasing.ToString(),
            RepeatX = tile.RepeatX,
            RepeatY = tile.RepeatY,
            RepeatOffsetX = tile.RepeatOffsetX,
            RepeatOffsetY = tile.RepeatOffsetY,
            FlipH = tile.FlipH,
            FlipV = tile.FlipV,
            RotationDeg = tile.RotationDeg,
            Hue = tile.Hue,
            CropX = tile.CropX,
            CropY = tile.CropY,
            CropWidth = tile.CropWidth,
            CropHeight = tile.CropHeight,
            TintColor = tile.TintColor.HasValue ? ColorData.FromColor(tile.TintColor.Value) : null,
            ColorReplacements = tile.ColorReplacements.Count > 0
                ? tile.ColorReplacements.Select(r => new ColorReplaceData
                {
                    From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                    To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
                }).ToList()
                : null
        };
        // Every kind other than Sprite is written with its label, size and fill and stroke colors.
        // Climbable, Bezier, Horizon and Video tiles then add their own fields on top of these.
        if (tile.Kind != TileKind.Sprite)
        {
            data.Kind = GetTileKindLabel(tile).ToLowerInvariant();
            data.Width = tile.ShapeWidth;
            data.Height = tile.ShapeHeight;
            data.FillColor = ColorData.FromColor(tile.FillColor);
            data.StrokeColor = tile.StrokeColor.HasValue ? ColorData.FromColor(tile.StrokeColor.Value) : null;
        }
        if (tile.Kind == TileKind.Climbable)
        {
            data.ClimbKind = GetClimbKindLabel(tile.ClimbKind).ToLowerInvariant();
        }
        if (tile.Kind == TileKind.Bezier)
        {
            data.BezierPoints = tile.BezierPoints.Select(p => new BezierPointData
            {
                X = p.Position.X,
                Y = p.Position.Y,
                InX = p.HandleIn.X,
                InY = p.HandleIn.Y,
                OutX = p.HandleOut.X,
                OutY = p.HandleOut.Y
            }).ToList();
        }
        if (tile.Kind == TileKind.Horizon)
        {
            data.HorizonSeed = tile.HorizonSeed;
            data.HorizonFlatness = tile.HorizonFlatness;
            data.HorizonRoughness = tile.HorizonRoughness;
            data.HorizonCrevices = tile.HorizonCrevices;
        }
        if (tile.Kind == TileKind.Video)
        {
            data.VideoPath = tile.VideoPath;
            data.VideoLoop = tile.VideoLoop;
            data.Playlist = tile.VideoPlaylist;
        }
        data.Locked = tile.Locked;
        // Modifiable is stored as the integer 1 or 0, not as a boolean.
        data.Modifiable = tile.Modifiable ? 1 : 0;
        data.LightingMode = tile.LightingMode == TileLightingMode.Affected ? null : tile.LightingMode.ToString().ToLowerInvariant();
        data.IsDynamicLight = tile.IsDynamicLight;
        // When the tile is not a dynamic light, all light parameters are written as zero.
        // BloomIntensity is written either way.
        data.LightIntensity = tile.IsDynamicLight ? tile.LightIntensity : 0f;
        data.LightRange = tile.IsDynamicLight ? tile.LightRange : 0f;
        data.LightAngleDeg = tile.IsDynamicLight ? tile.LightAngleDeg : 0f;
        data.LightRotationDeg = tile.IsDynamicLight ? tile.LightRotationDeg : 0f;
        data.LightCoreWidth = tile.IsDynamicLight ? tile.LightCoreWidth : 0f;
        data.LightCoreHeight = tile.IsDynamicLight ? tile.LightCoreHeight : 0f;
        data.BloomIntensity = tile.BloomIntensity;
        return data;
    }


    /// <summary>
    /// Returns true whenever the click belongs to the dropdown. A click on the button toggles the
    /// dropdown. A click on a list row opens or closes that source's palette window. A click in the
    /// list's empty space is still consumed. A click outside the open list closes the dropdown and
    /// its preview, and is consumed too. The method returns false only when the dropdown is closed
    /// and the button was missed.
    /// </summary>
    private bool TryHandleTilesDropdownClick(Point pos)
    {
        Rectangle buttonRect = GetTilesDropdownButtonRect();
        if (buttonRect.Contains(pos))
        {
            _tilesDropdownOpen = !_tilesDropdownOpen;
            if (!_tilesDropdownOpen)
            {
                _tilesPreviewOpen = false;
                _tilesPreviewSource = null;
            }
            return true;
        }

        if (_tilesDropdownOpen)
        {
            Rectangle listRect = GetTilesDropdownListRect();
            if (listRect.Contains(pos))
            {
                foreach ((string source, Rectangle rect) in GetTilesDropdownItemLayout(listRect))
                {
                    if (rect.Contains(pos))
                    {
                        if (IsPaletteOpen(source))
                        {
                            ClosePaletteWindow(source);
                        }
                        else
                        {
                            OpenPaletteWindow(source);
                        }
                        return true;
                    }
                }
                return true;
            }
            _tilesDropdownOpen = false;
            _tilesPreviewOpen = false;
            _tilesPreviewSource = null;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false when no preview sprite is under the pointer, so the right-click can reach
    /// other handlers.
    /// </summary>
    private bool TryHandleTilesPreviewRightClick(Point pos)
    {
        if (!TryGetTilesPreviewSprite(pos, out SpriteDefinition sprite)) return false;
        AddToQuickPalette(sprite);
        return true;
    }

    /// <summary>
    /// Removing the primary tile promotes the first remaining tile, or clears the selection state
    /// when none remain. Adding a tile from another layer group discards the current
    /// multi-selection and starts a new one with that tile. New selections drop any selected item
    /// or animated entity.
    /// </summary>
    private void ToggleTileSelection(Room room, TileInstance tile)
    {
        int layerGroup = GetTileLayerGroup(tile);
        if (_selectedTiles.Contains(tile))
        {
            _selectedTiles.Remove(tile);
            _selectedTilesDragOffsets.Remove(tile);
            if (ReferenceEquals(_selectedTile, tile))
            {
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
        else if (_selectedTiles.Count > 0)
        {
            int existingLayer = GetTileLayerGroup(_selectedTiles.First());
            if (existingLayer != layerGroup)
            {
                ClearMultiSelection();
                _selectedTile = tile;
                _selectedTiles.Add(tile);
                _selectedItem = null;
                _selectedAnimatedEntity = null;
                return;
            }
            _selectedTiles.Add(tile);
            // The primary tile is replaced only when none is set, so adding tiles keeps the
            // existing anchor.
            if (_selectedTile == null)
            {
                _selectedTile = tile;
            }
        }
        else
        {
            _selectedTiles.Add(tile);
            _selectedTile = tile;
            _selectedItem = null;
            _selectedAnimatedEntity = null;
        }
    }

    /// <summary>
    /// The range follows the tiles' order in `room.Map.Tiles` within the clicked tile's layer
    /// group, not their screen position. For example, an anchor at index 5 and a click at index 2
    /// are swapped, and indices 2 to 5 are selected, which is four tiles. If the anchor belongs to
    /// another group, its index is -1 and the selection stays as it was.
    /// </summary>
    private void SelectTileRange(Room room, TileInstance tile)
    {
        int layerGroup = GetTileLayerGroup(tile);
        List<TileInstance> tilesInLayer = room.Map.Tiles
            .Where(t => GetTileLayerGroup(t) == layerGroup)
            .ToList();

        // With nothing selected, a range click just selects the clicked tile.
        if (_selectedTiles.Count == 0 && _selectedTile == null)
        {
            _selectedTiles.Add(tile);
            _selectedTile = tile;
            _selectedItem = null;
            _selectedAnimatedEntity = null;
            return;
        }

        TileInstance? anchor = _selectedTile ?? _selectedTiles.FirstOrDefault();
        if (anchor == null)
        {
            _selectedTiles.Add(tile);
            _selectedTile = tile;
            return;
        }

        int anchorIndex = tilesInLayer.IndexOf(anchor);
        int targetIndex = tilesInLayer.IndexOf(tile);
        if (anchorIndex < 0 || targetIndex < 0) return;

        if (anchorIndex > targetIndex)
        {
            (anchorIndex, targetIndex) = (targetIndex, anchorIndex);
        }

        _selectedTiles.Clear();
        _selectedTilesDragOffsets.Clear();
        for (int i = anchorIndex; i <= targetIndex; i++)
        {
            _selectedTiles.Add(tilesInLayer[i]);
        }
        // The clicked tile becomes the primary selection, so the next range click uses it as the
        // anchor.
        _selectedTile = tile;
        _selectedItem = null;
        _selectedAnimatedEntity = null;
    }

    /// <summary>
    /// Sprite tiles with a known sprite, and all non-sprite tiles, are centered on their selection
    /// bounds. For non-sprite tiles the sprite passed in is null. A sprite tile whose sprite is
    /// missing falls back to its own X and Y.
    /// </summary>
    private void FocusEditorOnTile(Room room, TileInstance tile)
    {
        Vector2 worldPos = new Vector2(tile.X, tile.Y);
        if (TryGetTileSprite(tile, out SpriteDefinition? sprite) || tile.Kind != TileKind.Sprite)
        {
            Rectangle bounds = GetTileSelectionBounds(tile, sprite);
            worldPos = new Vector2(bounds.Center.X, bounds.Center.Y);
        }
        CenterEditorOnWorldPosition(room, worldPos);
    }

    /// <summary>
    /// Each wheel event moves the list by one fixed `PaletteScrollStep`, whatever the size of the
    /// delta; a positive delta scrolls up. Content height is rows times row height plus 12. For
    /// example, 10 sources with 20-pixel rows give 212, so a 150-pixel list can scroll by at most
    /// 62. The method returns false when the dropdown is closed or the pointer is outside the list.
    /// </summary>
    private bool TryScrollTilesDropdown(Point pos, int wheelDelta)
    {
        if (!_tilesDropdownOpen) return false;
        Rectangle listRect = GetTilesDropdownListRect();
        if (!listRect.Contains(pos)) return false;
        int rowHeight = GetTilesDropdownRowHeight();
        int contentHeight = rowHeight * _editorSources.Count + 12;
        int maxScroll = Math.Max(0, contentHeight - listRect.Height);
        _tilesDropdownScroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
        _tilesDropdownScroll = Math.Clamp(_tilesDropdownScroll, 0, maxScroll);
        return true;
    }
}
