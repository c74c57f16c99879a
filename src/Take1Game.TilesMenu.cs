/*
 * Handles the editor side of tiles for the game class: pasting, selecting, focusing the view, the
 * tiles dropdown, and turning a tile into its saved record. Several methods share the same
 * selection fields (_selectedTiles, _selectedTile, _selectionStack and the drag offsets), so a
 * change to one selection path has to keep those fields consistent with the others. Pasting
 * rebuilds the selection from the new clones and writes the room map straight away. The dropdown
 * click and scroll handlers return true when they used the input, so the caller can stop passing
 * it on.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Does nothing when the clipboard is empty or no anchor point can be found. The smallest X
    /// offset and the smallest Y offset are taken separately, so the top-left corner of the copied
    /// group's bounding box lands on the anchor. For example, offsets (10,5) and (30,20) with
    /// anchor (100,100) place the clones at (100,100) and (120,115).
    /// </summary>
    private void PasteTileAtContextPosition(Room room, MouseState mouse)
    {
        if (_tileClipboardTiles.Count == 0)
        {
            return;
        }

        // Bevorzugt die gespeicherte RMB-Position aus dem Kontextmenü,
        // sonst einmalig die aktuelle Mausposition als vollständigen Fallback nutzen.
        Vector2 anchorRoom;
        if (_tileContextMenuHasRoomPos)
        {
            anchorRoom = _tileContextMenuRoomPos;
        }
        else
        {
            // The fallback quits without pasting if the mouse is not over the world or not inside
            // the room.
            if (!TryGetMouseWorldPosition(mouse, room, out var world))
            {
                return;
            }

            if (!TryGetPositionInRoom(room, world, out var fallbackEditor))
            {
                return;
            }

            anchorRoom = EditorToRoomPosition(fallbackEditor);
        }

        float minOffsetX = _tileClipboardTiles.Min(e => e.XOffset);
        float minOffsetY = _tileClipboardTiles.Min(e => e.YOffset);

        List<TileInstance> pasted = new();
        foreach ((TileInstance tile, float xOffset, float yOffset) in _tileClipboardTiles)
        {
            var clone = CloneTileInstance(tile);
            clone.X = anchorRoom.X + (xOffset - minOffsetX);
            clone.Y = anchorRoom.Y + (yOffset - minOffsetY);
            // Every clone goes onto the current editor layer, whatever layer the copied tile came
            // from.
            clone.Layer = _editorLayer;
            NormalizeTileTransform(clone);

            room.Map.AddTile(clone);
            pasted.Add(clone);
        }

        // The early return on an empty clipboard means pasted always has at least one entry here,
        // so pasted[0] exists.
        _selectedTiles.Clear();
        foreach (var t in pasted)
        {
            _selectedTiles.Add(t);
        }

        _selectedTile = pasted[0];
        _selectionStack = new List<TileInstance>(pasted);
        _selectionStackIndex = 0;
        // Both drag-offset stores are reset so that an earlier drag does not carry over onto the
        // pasted tiles.
        _selectedTileDragOffset = new Vector2(float.MinValue, float.MinValue);
        _selectedTilesDragOffsets.Clear();
        _tileInfoScroll = 0;
        _editorTileTool = GetEditorToolForTile(_selectedTile);
        if (_selectedTile.Kind == TileKind.Bezier)
        {
            EnsureBezierDefaults(_selectedTile);
            // A Bezier primary tile starts with its first point selected, or with no point (-1) if
            // it has none.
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

        // The save runs while the dirty flag is set. The flag is cleared afterwards because the
        // paste has already been written with the tilemap JSON.
        _editorDirty = true;
        SaveCurrentRoomMap(room, recordMapUndo: true);
        _editorDirty = false;
    }

    /// <summary>
    /// Succeeds only for sprite-kind tiles whose SpriteName maps to a non-null entry in
    /// _spriteLookup. On false, sprite holds null.
    /// </summary>
    private bool TryGetTileSprite(TileInstance tile, out SpriteDefinition sprite)
    {
        sprite = null!;

        if (tile.Kind != TileKind.Sprite)
        {
            return false;
        }

        if (_spriteLookup.TryGetValue(tile.SpriteName, out var s) &&
            s != null)
        {
            sprite = s;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Values that are at their default are written as null so they are left out of the record: a
    /// blank TileId, no skew easing, no tint, no colour replacements, and Normal lighting. Shape,
    /// climb, Bezier, horizon and video fields are only filled for the matching tile kind.
    /// </summary>
    private static TilePlacementData BuildTilePlacementData(TileInstance tile)
    {
        TilePlacementData data = new()
        {
            Id = string.IsNullOrWhiteSpace(tile.TileId) ? null : tile.TileId,
            SpriteName = tile.SpriteName,
            X = tile.X,
            Y = tile.Y,
            Layer = tile.Layer,
            StretchX = tile.StretchX,
            StretchY = tile.StretchY,
            SkewV = tile.SkewV,
            SkewH = tile.SkewH,
            SkewEasing = tile.SkewEasing == TileSkewEasing.Linear
                ? null
                : tile.SkewEasing.ToString(),
            RepeatX = tile.RepeatX,
            RepeatY = tile.RepeatY,
            RepeatOffsetX = tile.RepeatOffsetX,
            RepeatOffsetY = tile.RepeatOffsetY,
            FlipH = tile.FlipH,
            FlipV = tile.FlipV,
            RotationDeg = tile.RotationDeg,
            Hue = tile.Hue,
            TintColor = tile.TintColor.HasValue
                ? ColorData.FromColor(tile.TintColor.Value)
                : null,
            ColorReplacements = tile.ColorReplacements.Count == 0
                ? null
                : tile.ColorReplacements
                    .Select(r => new ColorReplaceData
                    {
                        From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                        To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
                    })
                    .ToList(),
            CropX = tile.CropX,
            CropY = tile.CropY,
            CropWidth = tile.CropWidth,
            CropHeight = tile.CropHeight
        };

        if (tile.Kind != TileKind.Sprite)
        {
            // Sprite tiles leave Kind, size and colours unset. Every other kind stores its label
            // in lowercase together with its shape size and fill colour.
            data.Kind = GetTileKindLabel(tile).ToLowerInvariant();
            data.Width = tile.ShapeWidth;
            data.Height = tile.ShapeHeight;
            data.FillColor = ColorData.FromColor(tile.FillColor);
            data.StrokeColor = tile.StrokeColor.HasValue
                ? ColorData.FromColor(tile.StrokeColor.Value)
                : null;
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
        // Modifiable is saved as the number 1 or 0, not as a bool.
        data.Modifiable = tile.Modifiable ? 1 : 0;

        data.LightingMode = tile.LightingMode == LightingMode.None
            ? null
            : tile.LightingMode.ToString().ToLowerInvariant();
        data.IsDynamicLight = tile.IsDynamicLight;
        // All light values are saved as zero or false unless the tile is a dynamic light, so light
        // settings left on an ordinary tile are dropped.
        data.LightIntensity = tile.IsDynamicLight ? tile.LightIntensity : 0f;
        data.LightRange = tile.IsDynamicLight ? tile.LightRange : 0f;
        data.LightAngleDeg = tile.IsDynamicLight ? tile.LightAngleDeg : 0f;
        data.LightRotationDeg = tile.IsDynamicLight ? tile.LightRotationDeg : 0f;
        data.LightCoreWidth = tile.IsDynamicLight ? tile.LightCoreWidth : 0f;
        data.LightCoreHeight = tile.IsDynamicLight ? tile.LightCoreHeight : 0f;
        data.LightIgnoreCollision = tile.IsDynamicLight && tile.LightIgnoreCollision;

        data.BloomIntensity = tile.BloomIntensity;

        return data;
    }

    /// <summary>
    /// Clicking the button toggles the list, and closing it also closes the preview. A click on an
    /// item toggles that source's palette window. Clicks between items in the list, and clicks
    /// outside the open list, are still used up; the outside click closes the list. The method
    /// returns false only when the list is closed and the button was missed.
    /// </summary>
    private bool TryHandleTilesDropdownClick(Point pos)
    {
        var button = GetTilesDropdownButtonRect();
        if (button.Contains(pos))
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
            var listRect = GetTilesDropdownListRect();
            if (listRect.Contains(pos))
            {
                foreach ((string source, Rectangle itemRect) in GetTilesDropdownItemLayout(listRect))
                {
                    if (!itemRect.Contains(pos))
                    {
                        continue;
                    }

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
    /// Returns false, letting the click pass on, when no preview sprite is under the cursor.
    /// </summary>
    private bool TryHandleTilesPreviewRightClick(Point pos)
    {
        if (!TryGetTilesPreviewSprite(pos, out var sprite))
        {
            return false;
        }

        AddToQuickPalette(sprite);
        return true;
    }

    /// <summary>
    /// Removing the primary tile promotes the first remaining selected tile, or clears the
    /// selection state entirely when none remain.
    /// </summary>
    private void ToggleTileSelection(Room room, TileInstance tile)
    {
        int targetLayerGroup = GetTileLayerGroup(tile);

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

            return;
        }

        // The selection never mixes layer groups. Ctrl-style adding of a tile from another group
        // replaces the whole multi-selection with just that tile.
        if (_selectedTiles.Count > 0)
        {
            int currentLayerGroup = GetTileLayerGroup(_selectedTiles.First());
            if (currentLayerGroup != targetLayerGroup)
            {
                ClearMultiSelection();
                _selectedTile = tile;
                _selectedTiles.Add(tile);
                _selectedItem = null;
                _selectedAnimatedEntity = null;
                return;
            }

            _selectedTiles.Add(tile);
            if (_selectedTile == null)
            {
                _selectedTile = tile;
            }
        }
        else
        {
            // Starting a new tile selection drops any selected item or animated entity.
            _selectedTiles.Add(tile);
            _selectedTile = tile;
            _selectedItem = null;
            _selectedAnimatedEntity = null;
        }
    }

    /// <summary>
    /// The range is taken from the map's tile order within the clicked tile's layer group, and both
    /// ends are included. For example, an anchor at index 5 and a click at index 2 select indices 2
    /// through 5.
    /// </summary>
    private void SelectTileRange(Room room, TileInstance tile)
    {
        int layerGroup = GetTileLayerGroup(tile);
        var tilesInLayer = room.Map.Tiles.Where(t => GetTileLayerGroup(t) == layerGroup).ToList();
        if (_selectedTiles.Count == 0 && _selectedTile == null)
        {
            _selectedTiles.Add(tile);
            _selectedTile = tile;
            _selectedItem = null;
            _selectedAnimatedEntity = null;
            return;
        }

        var anchor = _selectedTile ?? _selectedTiles.FirstOrDefault();
        if (anchor == null)
        {
            _selectedTiles.Add(tile);
            _selectedTile = tile;
            return;
        }

        int from = tilesInLayer.IndexOf(anchor);
        int to = tilesInLayer.IndexOf(tile);
        // An anchor from a different layer group is not in tilesInLayer, so IndexOf gives -1 and
        // the selection stays unchanged.
        if (from < 0 || to < 0)
        {
            return;
        }

        if (from > to)
        {
            (from, to) = (to, from);
        }

        _selectedTiles.Clear();
        _selectedTilesDragOffsets.Clear();
        for (int i = from; i <= to; i++)
        {
            _selectedTiles.Add(tilesInLayer[i]);
        }

        // The clicked tile becomes primary, so the next range extends from it.
        _selectedTile = tile;
        _selectedItem = null;
        _selectedAnimatedEntity = null;
    }

    private void FocusEditorOnTile(Room room, TileInstance tile)
    {
        var focusWorldPos = new Vector2(tile.X, tile.Y);
        // The view centres on the selection bounds for sprites that resolve and for all non-sprite
        // kinds, which pass a null sprite. A sprite tile whose sprite is missing falls back to its
        // raw X and Y.
        if (TryGetTileSprite(tile, out var sprite) || tile.Kind != TileKind.Sprite)
        {
            var bounds = GetTileSelectionBounds(tile, sprite);
            focusWorldPos = new Vector2(bounds.Center.X, bounds.Center.Y);
        }

        CenterEditorOnWorldPosition(room, focusWorldPos);
    }

    private bool TryScrollTilesDropdown(Point pos, int wheelDelta)
    {
        if (!_tilesDropdownOpen)
        {
            return false;
        }

        var listRect = GetTilesDropdownListRect();
        if (!listRect.Contains(pos))
        {
            return false;
        }

        int rowHeight = GetTilesDropdownRowHeight();
        // The 12 adds padding below the rows. For example, rows of 24 with 10 sources give 252;
        // with a list height of 200 the maximum scroll is 52.
        int totalHeight = (rowHeight * _editorSources.Count) + 12;
        int maxScroll = Math.Max(0, totalHeight - listRect.Height);
        // A positive wheel delta moves toward the top, and the result is clamped to the range 0 to
        // maxScroll.
        _tilesDropdownScroll += wheelDelta > 0 ? -PaletteScrollStep : PaletteScrollStep;
        _tilesDropdownScroll = Math.Clamp(_tilesDropdownScroll, 0, maxScroll);
        return true;
    }
}
