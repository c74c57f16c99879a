/*
 * Implements the room editor's direct editing of tile instances. Dragged pointer positions in room
 * coordinates become stretch, skew, rotation and repeat values, and the code places the 12-pixel
 * handle squares around a tile and lays out the repeat-offset side panel. It also reorders the
 * room's tile list, moving tiles only relative to other tiles of the same layer and saving the map
 * straight after each change. It builds nested tile groups kept in step with the _tileGroups and
 * _tileToGroup lookups, and resets the selection fields whenever the selected tile goes away.
 * Copying deep-clones tiles into a clipboard together with their positions at copy time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Sets StretchX/StretchY so the tile's far corner follows the pointer. The pointer is first
    /// mapped into the tile's unrotated frame, then measured from the tile origin. Example: a 16x16
    /// sprite at (100,100), unrotated, dragged to (131,120), covers 32x21 pixels, giving StretchX
    /// 16 and StretchY 5. A pointer left of or above the origin yields a size of 1, and stretch
    /// clamps to 0.
    /// </summary>
    private void AdjustTileStretch(TileInstance tile, SpriteDefinition? sprite, Point roomPoint)
    {
        // Sprite tiles take their size from the sprite definition, falling back to 1 when it is
        // null. Shape tiles use ShapeWidth/ShapeHeight raised to at least 1.
        int baseWidth = tile.Kind == TileKind.Sprite ? sprite?.Width ?? 1 : Math.Max(1, tile.ShapeWidth);
        int baseHeight = tile.Kind == TileKind.Sprite ? sprite?.Height ?? 1 : Math.Max(1, tile.ShapeHeight);
        float radians = MathHelper.ToRadians(tile.RotationDeg);
        Point baseSize = TileRenderUtils.GetBaseSize(tile, sprite);
        Vector2 center = new(tile.X + baseSize.X * 0.5f, tile.Y + baseSize.Y * 0.5f);
        // The pointer's offset from the tile center goes through Rotate with the negated angle and
        // is then shifted back by the center. This makes a drag on a rotated tile measure along
        // the tile's own axes.
        Vector2 unrotated = Rotate(new Vector2(roomPoint.X, roomPoint.Y) - center, -radians) + center;
        // The +1 makes the pointer pixel itself part of the covered width, so clicking the origin
        // pixel gives a width of 1.
        int stretchWidth = Math.Max(1, (int)MathF.Floor(unrotated.X - tile.X) + 1);
        int stretchHeight = Math.Max(1, (int)MathF.Floor(unrotated.Y - tile.Y) + 1);
        tile.StretchX = Math.Clamp(stretchWidth - baseWidth, 0, 1024);
        tile.StretchY = Math.Clamp(stretchHeight - baseHeight, 0, 1024);
    }

    /// <summary>
    /// Derives skew from how far the pointer sits from the center of the skew handle, which lies
    /// centered below the tile. A pointer exactly on the handle center gives zero skew on both
    /// axes.
    /// </summary>
    private void AdjustTileSkew(TileInstance tile, SpriteDefinition? sprite, Point roomPoint)
    {
        Rectangle baseRect = TileRenderUtils.GetBaseRect(tile, sprite);
        Rectangle handleRect = GetTileSkewHandleRect(baseRect);
        Vector2 anchor = new Vector2(handleRect.X + handleRect.Width / 2f, handleRect.Y + handleRect.Height / 2f);
        float dx = roomPoint.X - anchor.X;
        float dy = roomPoint.Y - anchor.Y;
        
        Point tileSize = TileRenderUtils.GetBaseSize(tile, sprite);
        // Using size minus one as the divisor turns the pixel distance into a per-pixel slope.
        // Raising it to at least 1 prevents a division by zero on one-pixel tiles.
        int divisorH = Math.Max(1, tileSize.X - 1);
        int divisorV = Math.Max(1, tileSize.Y - 1);
        
        // Example: a tile 33 wide gives divisorH 32, so dragging 64 pixels below the anchor sets
        // SkewV to 2. The result is rounded to the nearest integer and limited to ±1024.
        tile.SkewV = Math.Clamp((int)MathF.Round(dy / divisorH), -1024, 1024);
        tile.SkewH = Math.Clamp((int)MathF.Round(dx / divisorV), -1024, 1024);
    }

    /// <summary>
    /// Turns the pointer's direction from the tile center into a rotation angle. It snaps the angle
    /// to TileRotationStep and stores it in the range [0, 360).
    /// </summary>
    private void AdjustTileRotation(TileInstance tile, SpriteDefinition? sprite, Point roomPoint)
    {
        Point tileSize = TileRenderUtils.GetBaseSize(tile, sprite);
        float cx = tile.X + tileSize.X / 2f;
        float cy = tile.Y + tileSize.Y / 2f;
        float dx = roomPoint.X - cx;
        float dy = roomPoint.Y - cy;
        // Atan2 gives 0 degrees for a pointer straight right of the center and -90 for straight
        // above. Adding 90 makes the above position 0, right 90, below 180 and left 270.
        float angle = MathF.Atan2(dy, dx) * (180f / MathF.PI) + 90f;
        angle = MathF.Round(angle / TileRotationStep) * TileRotationStep; // snap to 16 equal angles
        // Snapping can produce 360, which the modulo folds to 0. A negative angle such as -45
        // (pointer up and left) becomes 315 after the correction below.
        angle %= 360f;
        if (angle < 0) angle += 360f;
        tile.RotationDeg = angle;
    }

    /// <summary>
    /// Sets how many extra copies fit between the tile origin and the pointer on each axis. Each
    /// copy advances by the base size plus the repeat offset. Example: base width 16, offset 0,
    /// tile X 100 and pointer X 147 cover 48 pixels, so (48-16)/16 gives RepeatX 2.
    /// </summary>
    private void AdjustTileTiling(TileInstance tile, SpriteDefinition? sprite, Point roomPoint)
    {
        Point baseSize = TileRenderUtils.GetBaseSize(tile, sprite);
        int stepX = baseSize.X + tile.RepeatOffsetX;
        int stepY = baseSize.Y + tile.RepeatOffsetY;
        int totalX = roomPoint.X - (int)tile.X + 1;
        int totalY = roomPoint.Y - (int)tile.Y + 1;
        // A negative offset equal to the base size makes the step zero. In that case the axis is
        // skipped and its repeat count stays as it was.
        if (stepX != 0)
        {
            float repeatsFloat = (float)(totalX - baseSize.X) / stepX;
            // Floor keeps only whole copies that fit. A pointer before the first copy's end, or a
            // negative step, gives a negative count that clamps to 0.
            tile.RepeatX = Math.Clamp((int)Math.Floor(repeatsFloat), 0, 1024);
        }
        if (stepY != 0)
        {
            float repeatsFloat = (float)(totalY - baseSize.Y) / stepY;
            tile.RepeatY = Math.Clamp((int)Math.Floor(repeatsFloat), 0, 1024);
        }
    }

    /// <summary>
    /// A tile counts as tiled when it repeats on at least one axis.
    /// </summary>
    private static bool HasTileTiling(TileInstance tile)
    {
        return tile.RepeatX > 0 || tile.RepeatY > 0;
    }

    /// <summary>
    /// Brings every transform field back into its allowed range: stretch and repeats into 0..1024,
    /// skew into ±1024, rotation into [0, 360), and hue through ColorizeHelper.NormalizeHue.
    /// </summary>
    private void NormalizeTileTransform(TileInstance tile)
    {
        tile.StretchX = Math.Clamp(tile.StretchX, 0, 1024);
        tile.StretchY = Math.Clamp(tile.StretchY, 0, 1024);
        tile.SkewV = Math.Clamp(tile.SkewV, -1024, 1024);
        tile.SkewH = Math.Clamp(tile.SkewH, -1024, 1024);
        tile.RepeatX = Math.Clamp(tile.RepeatX, 0, 1024);
        tile.RepeatY = Math.Clamp(tile.RepeatY, 0, 1024);
        tile.RotationDeg %= 360f;
        if (tile.RotationDeg < 0) tile.RotationDeg += 360f;
        tile.Hue = ColorizeHelper.NormalizeHue(tile.Hue);

        // An axis with no repeats has no gap between copies, so its offset is reset before the
        // final range clamp.
        if (tile.RepeatX == 0)
        {
            tile.RepeatOffsetX = 0;
        }
        if (tile.RepeatY == 0)
        {
            tile.RepeatOffsetY = 0;
        }

        tile.RepeatOffsetX = Math.Clamp(tile.RepeatOffsetX, TileRepeatOffsetMin, TileRepeatOffsetMax);
        tile.RepeatOffsetY = Math.Clamp(tile.RepeatOffsetY, TileRepeatOffsetMin, TileRepeatOffsetMax);
    }

    /// <summary>
    /// Builds an independent copy of a tile. Scalar settings are copied directly, while colour
    /// replacements, Bezier points and the video playlist are rebuilt as new objects. Editing a
    /// clone's lists therefore leaves the source tile's lists unchanged.
    /// </summary>
    private static TileInstance CloneTileInstance(TileInstance source)
    {
        var copy = new TileInstance(
            source.SpriteName,
            source.X,
            source.Y,
            source.Layer,
            source.StretchX,
            source.StretchY,
            source.RepeatX,
            source.RepeatY,
            source.RepeatOffsetX,
            source.RepeatOffsetY,
            source.RotationDeg)
        {
            Kind = source.Kind,
            SkewV = source.SkewV,
            SkewH = source.SkewH,
            SkewEasing = source.SkewEasing,
            FlipH = source.FlipH,
            FlipV = source.FlipV,
            ShapeWidth = source.ShapeWidth,
            ShapeHeight = source.ShapeHeight,
            FillColor = source.FillColor,
            StrokeColor = source.StrokeColor,
            Hue = source.Hue,
            TintColor = source.TintColor,
            ColorReplacements = source.ColorReplacements.Select(r => new ColorReplaceData
            {
                From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
            }).ToList(),
            ClimbKind = source.ClimbKind,
            HorizonSeed = source.HorizonSeed,
            HorizonFlatness = source.HorizonFlatness,
            HorizonRoughness = source.HorizonRoughness,
            HorizonCrevices = source.HorizonCrevices,
            Locked = source.Locked,
            Modifiable = source.Modifiable,
            LightingMode = source.LightingMode,
            IsDynamicLight = source.IsDynamicLight,
            LightIntensity = source.LightIntensity,
            LightRange = source.LightRange,
            LightAngleDeg = source.LightAngleDeg,
            LightRotationDeg = source.LightRotationDeg,
            LightCoreWidth = source.LightCoreWidth,
            LightCoreHeight = source.LightCoreHeight,
            BloomIntensity = source.BloomIntensity,
            VideoPath = source.VideoPath,
            VideoLoop = source.VideoLoop,
            CropX = source.CropX,
            CropY = source.CropY,
            CropWidth = source.CropWidth,
            CropHeight = source.CropHeight
        };
        
        // Clone Bezier points
        if (source.BezierPoints.Count > 0)
        {
            // This only runs when the source has points. Otherwise the clone keeps whatever
            // BezierPoints the constructor gave it.
            copy.BezierPoints = new List<BezierPoint>(source.BezierPoints.Count);
            foreach (var point in source.BezierPoints)
            {
                copy.BezierPoints.Add(new BezierPoint
                {
                    Position = point.Position,
                    HandleIn = point.HandleIn,
                    HandleOut = point.HandleOut
                });
            }
        }
        
        // Clone video playlist
        if (source.VideoPlaylist != null)
        {
            // A null Playlists or Videos list in the source stays null in the copy because of the
            // ?. operators, rather than becoming an empty list.
            copy.VideoPlaylist = new VideoPlaylistData
            {
                LoopCount = source.VideoPlaylist.LoopCount,
                Playlists = source.VideoPlaylist.Playlists?.Select(g => new VideoPlaylistGroupData
                {
                    Name = g.Name,
                    Score = g.Score,
                    Videos = g.Videos?.Select(v => new VideoPlaylistEntryData
                    {
                        VideoPath = v.VideoPath,
                        Repeat = v.Repeat
                    }).ToList()
                }).ToList()
            };
        }
        
        return copy;
    }

    /// <summary>
    /// The stretch handle is a 12x12 square inside the bottom-right corner of the tile's base
    /// rectangle.
    /// </summary>
    private Rectangle GetTileStretchHandleRect(Rectangle baseRect)
    {
        return new Rectangle(baseRect.Right - 12, baseRect.Bottom - 12, 12, 12);
    }

    /// <summary>
    /// The skew handle is centered horizontally and sits 2 pixels below the base rectangle.
    /// AdjustTileSkew measures drag distance from its center.
    /// </summary>
    private Rectangle GetTileSkewHandleRect(Rectangle baseRect)
    {
        return new Rectangle(baseRect.X + (baseRect.Width - 12) / 2, baseRect.Bottom + 2, 12, 12);
    }

    /// <summary>
    /// The rotation handle is centered horizontally and placed 2 pixels above the top edge.
    /// </summary>
    private Rectangle GetTileRotationHandleRect(Rectangle baseRect)
    {
        return new Rectangle(baseRect.X + (baseRect.Width - 12) / 2, baseRect.Top - 12 - 2, 12, 12);
    }

    /// <summary>
    /// Places the tiling handle in the bottom-right corner of the full tiled area. If that square
    /// would overlap the stretch handle, it is shifted diagonally by OutlinerIndent so both stay
    /// clickable.
    /// </summary>
    private Rectangle GetTileTilingHandleRect(Rectangle tiledRect, Rectangle baseRect)
    {
        var rect = new Rectangle(tiledRect.Right - 12, tiledRect.Bottom - 12, 12, 12);
        Rectangle stretchRect = GetTileStretchHandleRect(baseRect);
        if (rect.Intersects(stretchRect))
        {
            rect.Offset(OutlinerIndent, OutlinerIndent);
        }
        return rect;
    }

    /// <summary>
    /// The horizontal-flip handle sits 2 pixels left of the base rectangle, centered vertically.
    /// </summary>
    private Rectangle GetTileFlipHHandleRect(Rectangle baseRect)
    {
        return new Rectangle(baseRect.Left - 12 - 2, baseRect.Y + (baseRect.Height - 12) / 2, 12, 12);
    }

    /// <summary>
    /// The vertical-flip handle is stacked 2 pixels below the horizontal-flip handle, in the same
    /// column.
    /// </summary>
    private Rectangle GetTileFlipVHandleRect(Rectangle baseRect)
    {
        var rect = GetTileFlipHHandleRect(baseRect);
        return new Rectangle(rect.X, rect.Bottom + 2, 12, 12);
    }

    /// <summary>
    /// The static screen-space variants repeat the same 12-pixel geometry as the room-space methods
    /// above, for rectangles already given in screen coordinates.
    /// </summary>
    private static Rectangle GetTileStretchHandleRectScreen(Rectangle baseRect)
    {
        return new Rectangle(baseRect.Right - 12, baseRect.Bottom - 12, 12, 12);
    }

    private static Rectangle GetTileSkewHandleRectScreen(Rectangle baseRect)
    {
        return new Rectangle(baseRect.X + (baseRect.Width - 12) / 2, baseRect.Bottom + 2, 12, 12);
    }

    private static Rectangle GetTileRotationHandleRectScreen(Rectangle baseRect)
    {
        return new Rectangle(baseRect.X + (baseRect.Width - 12) / 2, baseRect.Top - 12 - 2, 12, 12);
    }

    private static Rectangle GetTileTilingHandleRectScreen(Rectangle tiledRect, Rectangle baseRect)
    {
        var rect = new Rectangle(tiledRect.Right - 12, tiledRect.Bottom - 12, 12, 12);
        Rectangle stretchRect = GetTileStretchHandleRectScreen(baseRect);
        if (rect.Intersects(stretchRect))
        {
            rect.Offset(OutlinerIndent, OutlinerIndent);
        }
        return rect;
    }

    private static Rectangle GetTileFlipHHandleRectScreen(Rectangle baseRect)
    {
        return new Rectangle(baseRect.Left - 12 - 2, baseRect.Y + (baseRect.Height - 12) / 2, 12, 12);
    }

    private static Rectangle GetTileFlipVHandleRectScreen(Rectangle baseRect)
    {
        var rect = GetTileFlipHHandleRectScreen(baseRect);
        return new Rectangle(rect.X, rect.Bottom + 2, 12, 12);
    }


    /// <summary>
    /// The offset panel is attached 2 pixels to the right of the tiled area, aligned with its top
    /// edge.
    /// </summary>
    private Rectangle GetTileOffsetPanelRect(Rectangle tiledRect)
    {
        return new Rectangle(tiledRect.Right + 2, tiledRect.Top, TileOffsetPanelWidth, TileOffsetPanelHeight);
    }

    /// <summary>
    /// Returns true only when a click lands on one of the four arrow buttons. Each button nudges
    /// the X or Y repeat offset by 1, with no clamping here. A click elsewhere inside the panel, or
    /// outside it, returns false so the caller can handle it.
    /// </summary>
    private bool TryHandleTileOffsetPanelClick(Rectangle tiledRect, Point roomPoint, TileInstance tile)
    {
        Rectangle panelRect = GetTileOffsetPanelRect(tiledRect);
        if (!panelRect.Contains(roomPoint)) return false;

        // The layout is rebuilt from the panel rectangle on every click, so hit testing always
        // matches the current panel position.
        TileOffsetPanelLayout layout = BuildTileOffsetPanelLayout(panelRect);

        if (layout.OffsetXMinus.Contains(roomPoint))
        {
            tile.RepeatOffsetX -= 1;
            return true;
        }
        if (layout.OffsetXPlus.Contains(roomPoint))
        {
            tile.RepeatOffsetX += 1;
            return true;
        }
        if (layout.OffsetYMinus.Contains(roomPoint))
        {
            tile.RepeatOffsetY -= 1;
            return true;
        }
        if (layout.OffsetYPlus.Contains(roomPoint))
        {
            tile.RepeatOffsetY += 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits the panel into two rows, the first for the X offset buttons and the second for Y.
    /// Each row has a 4-pixel margin and two 12-pixel buttons right-aligned with 4 pixels between
    /// them. Example: a panel whose right edge is 200 puts the minus buttons at x 168 and the plus
    /// buttons at x 184.
    /// </summary>
    private TileOffsetPanelLayout BuildTileOffsetPanelLayout(Rectangle panelRect)
    {
        const int margin = 4;
        int halfHeight = panelRect.Height / 2;
        const int buttonSize = 12;
        const int buttonSpacing = 4;
        int rightEdge = panelRect.Right - margin;
        int arrowLeftX = rightEdge - (buttonSize * 2 + buttonSpacing);
        int arrowRightX = rightEdge - buttonSize;
        var row1Rect = new Rectangle(panelRect.X + margin, panelRect.Y + margin, panelRect.Width - margin * 2, halfHeight - margin);
        var row2Rect = new Rectangle(panelRect.X + margin, panelRect.Y + halfHeight + margin, panelRect.Width - margin * 2, halfHeight - margin);
        // Buttons are centered vertically within their row's height.
        int row1ButtonY = row1Rect.Y + (row1Rect.Height - buttonSize) / 2;
        int row2ButtonY = row2Rect.Y + (row2Rect.Height - buttonSize) / 2;

        return new TileOffsetPanelLayout(
            panelRect,
            new Rectangle(arrowLeftX, row1ButtonY, buttonSize, buttonSize),
            new Rectangle(arrowRightX, row1ButtonY, buttonSize, buttonSize),
            new Rectangle(arrowLeftX, row2ButtonY, buttonSize, buttonSize),
            new Rectangle(arrowRightX, row2ButtonY, buttonSize, buttonSize),
            row1Rect,
            row2Rect);
    }

    /// <summary>
    /// Deletes only the first tile that GetTilesAtPosition returns for the active editor layer. If
    /// that tile was selected, the single-selection and handle state are reset so nothing refers to
    /// the removed tile.
    /// </summary>
    private void RemoveTileAt(Room room, Vector2 pos)
    {
        // Find all tiles at position, considering only active layer
        var tilesAtPos = GetTilesAtPosition(room, pos, _editorLayer);
        if (tilesAtPos.Count > 0)
        {
            TileInstance topMost = tilesAtPos[0]; // First in list is topmost
            room.Map.Tiles.Remove(topMost);
            if (topMost == _selectedTile)
            {
                _selectedTile = null;
                _selectionStack.Clear();
                _selectionStackIndex = 0;
                _tileHandleMode = TileHandleMode.None;
                _tileOffsetPanelActive = false;
            }
        }
    }

    /// <summary>
    /// Resets every piece of tile selection state: single, group and multi-selection, drag offsets,
    /// active handles, the offset panel, info scroll, and Bezier editing. A Bezier point index of
    /// -1 means no point is selected.
    /// </summary>
    private void ClearTileSelectionState()
    {
        _selectedTile = null;
        _selectedGroup = null;
        _selectionStack.Clear();
        _selectionStackIndex = 0;
        _selectedTileDragOffset = Vector2.Zero;
        _tileHandleMode = TileHandleMode.None;
        _tileOffsetPanelActive = false;
        _tileInfoScroll = 0;
        _selectedBezierPointIndex = -1;
        _bezierHandleMode = BezierHandleMode.None;
        _bezierDragging = false;
        _selectedTiles.Clear();
        _selectedTilesDragOffsets.Clear();
    }

    /// <summary>
    /// Does nothing without a selection. Otherwise it removes the tile from the room and resets the
    /// single-selection and handle state.
    /// </summary>
    private void RemoveSelectedTile(Room room)
    {
        if (_selectedTile == null) return;
        room.Map.Tiles.Remove(_selectedTile);
        _selectedTile = null;
        _selectionStack.Clear();
        _selectionStackIndex = 0;
        _tileHandleMode = TileHandleMode.None;
        _tileOffsetPanelActive = false;
    }

    /// <summary>
    /// Within the shared tile list, a lower index counts as further back, and tiles of other layers
    /// may sit in between. Moves are made only relative to the first tile of the same layer.
    /// </summary>
    private void SendSelectedTileToBack(Room room)
    {
        // Support multi-selection: move all selected tiles to back
        if (HasMultiSelection() && _selectedTiles.Count > 0)
        {
            // Each selected tile is put in turn just before the first tile of its layer, so later
            // tiles in the selection end up further back. Example: layer order A,B,C,D with
            // selection C,D becomes D,C,A,B.
            var tiles = room.Map.Tiles;
            // Group by layer to handle each layer separately
            var tilesByLayer = _selectedTiles.GroupBy(t => t.Layer);
            foreach (var layerGroup in tilesByLayer)
            {
                int layer = layerGroup.Key;
                // Get all tiles from this layer in the selection
                var layerTiles = layerGroup.ToList();
                
                // Move each tile to back one at a time
                foreach (var tile in layerTiles)
                {
                    int index = tiles.IndexOf(tile);
                    if (index >= 0)
                    {
                        // Tiles of other layers before the layer's first tile stay where they are,
                        // because insertion happens at that tile's position, not at index 0.
                        int backmostIndex = tiles.FindIndex(t => t.Layer == layer);
                        if (backmostIndex >= 0 && index != backmostIndex)
                        {
                            tiles.RemoveAt(index);
                            // Recalculate backmostIndex after removal since indices shifted
                            backmostIndex = tiles.FindIndex(t => t.Layer == layer);
                            if (backmostIndex < 0)
                            {
                                backmostIndex = 0; // If no other tiles in layer, insert at beginning
                            }
                            tiles.Insert(backmostIndex, tile);
                        }
                    }
                }
            }
            // The dirty flag is raised around SaveCurrentRoomMap so the new order is written
            // immediately, then lowered again.
            _editorDirty = true;
            SaveCurrentRoomMap(room);
            _editorDirty = false;
        }
        else if (_selectedTile != null)
        {
            var tiles = room.Map.Tiles;
            int index = tiles.IndexOf(_selectedTile);
            if (index < 0) return;
            
            int layer = _selectedTile.Layer;
            // Stops when the tile is already its layer's backmost one, so nothing is saved
            // needlessly.
            int backmostIndex = tiles.FindIndex(t => t.Layer == layer);
            if (backmostIndex < 0 || index == backmostIndex) return;
            
            tiles.RemoveAt(index);
            // Recalculate backmostIndex after removal since indices shifted
            backmostIndex = tiles.FindIndex(t => t.Layer == layer);
            if (backmostIndex < 0)
            {
                backmostIndex = 0; // If no other tiles in layer, insert at beginning
            }
            tiles.Insert(backmostIndex, _selectedTile);
            _editorDirty = true;
            SaveCurrentRoomMap(room);
            _editorDirty = false;
        }
    }

    private void SendSelectedTileToFront(Room room)
    {
        // Support multi-selection: move all selected tiles to front
        if (HasMultiSelection() && _selectedTiles.Count > 0)
        {
            // Selected tiles are walked from last to first, and each is inserted right after its
            // layer's current last tile. Example: layer order A,B,C,D with selection A,B becomes
            // C,D,B,A.
            var tiles = room.Map.Tiles;
            // Group by layer to handle each layer separately
            var tilesByLayer = _selectedTiles.GroupBy(t => t.Layer);
            foreach (var layerGroup in tilesByLayer)
            {
                int layer = layerGroup.Key;
                // Get all tiles from this layer in the selection
                var layerTiles = layerGroup.ToList();
                
                // Move each tile to front one at a time, walking the selection list backwards
                for (int i = layerTiles.Count - 1; i >= 0; i--)
                {
                    var tile = layerTiles[i];
                    int index = tiles.IndexOf(tile);
                    if (index >= 0)
                    {
                        int frontmostIndex = tiles.FindLastIndex(t => t.Layer == layer);
                        if (frontmostIndex >= 0 && index != frontmostIndex)
                        {
                            tiles.RemoveAt(index);
                            // Recalculate frontmostIndex after removal since indices shifted
                            frontmostIndex = tiles.FindLastIndex(t => t.Layer == layer);
                            // Inserting at one past the last same-layer tile puts the moved tile
                            // in front of all of them without passing other-layer tiles that come
                            // later.
                            tiles.Insert(frontmostIndex + 1, tile);
                        }
                    }
                }
            }
            _editorDirty = true;
            SaveCurrentRoomMap(room);
            _editorDirty = false;
        }
        else if (_selectedTile != null)
        {
            var tiles = room.Map.Tiles;
            int index = tiles.IndexOf(_selectedTile);
            if (index < 0) return;
            
            int layer = _selectedTile.Layer;
            int frontmostIndex = tiles.FindLastIndex(t => t.Layer == layer);
            if (frontmostIndex < 0 || index == frontmostIndex) return;
            
            tiles.RemoveAt(index);
            // Recalculate frontmostIndex after removal since indices shifted
            frontmostIndex = tiles.FindLastIndex(t => t.Layer == layer);
            // Removal can lower the frontmost index by one, so it is looked up again before
            // inserting after it.
            tiles.Insert(frontmostIndex + 1, _selectedTile);
            _editorDirty = true;
            SaveCurrentRoomMap(room);
            _editorDirty = false;
        }
    }

    /// <summary>
    /// Swaps the selected tile with the nearest same-layer tile behind it, skipping tiles of other
    /// layers. Example: [A(L1), X(L2), B(L1)] with B selected becomes [B, A, X].
    /// </summary>
    private void SendSelectedTileBackward(Room room)
    {
        if (_selectedTile == null) return;
        var tiles = room.Map.Tiles;
        int index = tiles.IndexOf(_selectedTile);
        if (index < 0) return;
        
        // Find the next tile in the same layer going backward (lower index)
        int layer = _selectedTile.Layer;
        int targetIndex = -1;
        for (int i = index - 1; i >= 0; i--)
        {
            if (tiles[i].Layer == layer)
            {
                targetIndex = i;
                break;
            }
        }
        
        if (targetIndex < 0) return; // Already at backmost in layer
        
        // Remove from current position and insert just before the target
        tiles.RemoveAt(index);
        tiles.Insert(targetIndex, _selectedTile);
        _editorDirty = true;
        SaveCurrentRoomMap(room);
        _editorDirty = false;
    }

    /// <summary>
    /// Moves the selected tile past the nearest same-layer tile in front of it. After the removal,
    /// that tile's index drops by one, so inserting at the old target index lands just after it.
    /// Example: [A(L1), X(L2), B(L1)] with A selected becomes [X, B, A].
    /// </summary>
    private void SendSelectedTileForward(Room room)
    {
        if (_selectedTile == null) return;
        var tiles = room.Map.Tiles;
        int index = tiles.IndexOf(_selectedTile);
        if (index < 0) return;
        
        // Find the next tile in the same layer going forward (higher index)
        int layer = _selectedTile.Layer;
        int targetIndex = -1;
        for (int i = index + 1; i < tiles.Count; i++)
        {
            if (tiles[i].Layer == layer)
            {
                targetIndex = i;
                break;
            }
        }
        
        if (targetIndex < 0) return; // Already at frontmost in layer
        
        // Remove from current position and insert just after the target
        tiles.RemoveAt(index);
        tiles.Insert(targetIndex, _selectedTile);
        _editorDirty = true;
        SaveCurrentRoomMap(room);
        _editorDirty = false;
    }

    /// <summary>
    /// Builds a new group from at least two selected tiles that share one layer group. Groups whose
    /// tiles are all selected are nested whole, which keeps their structure. Tiles from partly
    /// selected groups are pulled out of their direct group and added individually, as are
    /// ungrouped tiles.
    /// </summary>
    private void GroupSelectedTiles(Room room)
    {
        if (_selectedTiles.Count < 2) return;
        
        // Get the layer group of the selected tiles (all should be in same layer)
        var firstTile = _selectedTiles.First();
        int layerGroup = GetTileLayerGroup(firstTile);
        
        // Verify all tiles are in the same layer group
        bool allSameLayer = _selectedTiles.All(t => GetTileLayerGroup(t) == layerGroup);
        if (!allSameLayer) return; // Don't group if tiles are in different layers
        
        // Initialize room and layer dictionaries if needed (preserve existing groups)
        if (!_tileGroups.ContainsKey(room.Id))
            _tileGroups[room.Id] = new Dictionary<int, List<TileGroup>>();
        if (!_tileGroups[room.Id].ContainsKey(layerGroup))
            _tileGroups[room.Id][layerGroup] = new List<TileGroup>();
        
        // The counter gives each group a unique "group_N" string, used as both its id and its
        // display name.
        string groupId = $"group_{_nextGroupId++}";
        var newGroup = new TileGroup(groupId, groupId);
        
        // Tiles to add directly and whole groups to nest in the new group
        var tilesToAdd = new HashSet<TileInstance>();
        var parentGroupsToNest = new List<TileGroup>();
        
        // Collect all unique parent groups of the selected tiles
        var uniqueParentGroups = new HashSet<TileGroup>();
        // uniqueParentGroups makes sure each existing group is examined once, even when several of
        // its tiles are selected.
        foreach (var tile in _selectedTiles)
        {
            if (_tileToGroup.TryGetValue(tile, out var existingGroup))
            {
                if (!uniqueParentGroups.Contains(existingGroup))
                {
                    uniqueParentGroups.Add(existingGroup);
                    
                    // Get all tiles from this group (including nested)
                    var allGroupTiles = GetAllTilesFromGroup(existingGroup);
                    
                    // Check if ALL tiles from this group are selected
                    bool allTilesSelected = allGroupTiles.All(t => _selectedTiles.Contains(t));
                    
                    if (allTilesSelected)
                    {
                        // All tiles selected - collect whole parent group to nest (preserves hierarchy)
                        if (!parentGroupsToNest.Contains(existingGroup))
                            parentGroupsToNest.Add(existingGroup);
                    }
                    else
                    {
                        // Partial selection - remove selected tiles from their direct groups
                        foreach (var groupTile in allGroupTiles)
                        {
                            if (_selectedTiles.Contains(groupTile))
                            {
                                // Remove from the group that directly contains this tile
                                var directGroup = FindDirectGroupContainingTile(groupTile, existingGroup);
                                if (directGroup != null)
                                {
                                    directGroup.Tiles.Remove(groupTile);
                                    _tileToGroup.Remove(groupTile);
                                }
                                tilesToAdd.Add(groupTile);
                            }
                        }
                    }
                }
            }
            else
            {
                // Tile is not in a group, add it directly
                tilesToAdd.Add(tile);
            }
        }
        
        // Add direct tiles to new group
        foreach (var tile in tilesToAdd)
        {
            newGroup.Tiles.Add(tile);
            _tileToGroup[tile] = newGroup;
        }
        
        // Add whole parent groups as nested groups (preserves their internal structure)
        foreach (var parentGroup in parentGroupsToNest)
        {
            // Remove old tile-to-group references before nesting
            foreach (var oldTile in parentGroup.Tiles)
            {
                _tileToGroup.Remove(oldTile);
            }
            // Also remove references to nested group tiles
            foreach (var nestedGroup in parentGroup.NestedGroups)
            {
                RemoveGroupFromLookup(nestedGroup);
            }
            // The nested group is linked both ways through Parent and NestedGroups. All its tiles,
            // however deep, are then mapped straight to the new outer group in _tileToGroup.
            parentGroup.Parent = newGroup;
            newGroup.NestedGroups.Add(parentGroup);
            foreach (var nestedTile in GetAllTilesFromGroup(parentGroup))
            {
                _tileToGroup[nestedTile] = newGroup;
            }
        }
        
        _tileGroups[room.Id][layerGroup].Add(newGroup);
        // The new group starts expanded, so its contents show at once.
        _groupExpanded[groupId] = true;
    }

    /// <summary>
    /// Removes the innermost group that directly holds the tile, found from the tile's recorded
    /// group. Tiles with no group, or no group that directly lists them, are left alone.
    /// </summary>
    private void UngroupTile(TileInstance tile, Room room)
    {
        if (!_tileToGroup.TryGetValue(tile, out var group))
            return;

        // Find the last level group (innermost group containing this tile)
        var lastLevelGroup = FindLastLevelGroupContainingTile(tile, group);
        if (lastLevelGroup == null)
            return;

        // Check if the selected group was being deleted
        bool wasSelectedGroupDeleted = _selectedGroup != null && lastLevelGroup == _selectedGroup;
        
        // Clear _selectedGroup if it's being deleted
        if (wasSelectedGroupDeleted)
        {
            // The selection is cleared before RemoveGroup runs so the editor does not keep a
            // selected group that has just been removed.
            _selectedGroup = null;
        }

        // Remove the last level group
        RemoveGroup(lastLevelGroup, room);
    }

    /// <summary>
    /// Depth-first search that checks the start group's own tiles first, then each nested group in
    /// order. Returns the first group that lists the tile directly, or null.
    /// </summary>
    private TileGroup? FindDirectGroupContainingTile(TileInstance tile, TileGroup startGroup)
    {
        // Check if this group directly contains the tile
        if (startGroup.Tiles.Contains(tile))
            return startGroup;
        
        // Recursively check nested groups
        foreach (var nested in startGroup.NestedGroups)
        {
            var result = FindDirectGroupContainingTile(tile, nested);
            if (result != null)
                return result;
        }
        
        return null;
    }

    /// <summary>
    /// Uses the same depth-first order as FindDirectGroupContainingTile. The result is the first
    /// group whose own Tiles list holds the tile.
    /// </summary>
    private TileGroup? FindLastLevelGroupContainingTile(TileInstance tile, TileGroup startGroup)
    {
        // Check if this group directly contains the tile
        if (startGroup.Tiles.Contains(tile))
            return startGroup;
        
        // Recursively check nested groups
        foreach (var nested in startGroup.NestedGroups)
        {
            var result = FindLastLevelGroupContainingTile(tile, nested);
            if (result != null)
                return result;
        }
        
        // If not found in this group or any nested groups, return null
        return null;
    }

    /// <summary>
    /// Collects the group's tiles and those of every nested group into a new set. The set removes
    /// duplicates, and callers can change it without affecting the group.
    /// </summary>
    private HashSet<TileInstance> GetAllTilesFromGroup(TileGroup group)
    {
        var result = new HashSet<TileInstance>();
        
        // Add direct tiles
        foreach (var tile in group.Tiles)
        {
            result.Add(tile);
        }
        
        // Add tiles from nested groups
        foreach (var nested in group.NestedGroups)
        {
            result.UnionWith(GetAllTilesFromGroup(nested));
        }
        
        return result;
    }

    /// <summary>
    /// Does nothing and keeps the old clipboard when there is nothing to copy. Otherwise it
    /// replaces the tile clipboard with clones paired with their source X and Y at copy time, and
    /// clears the animated-entity clipboard. _tileClipboard keeps the first clone for code that
    /// works with a single tile.
    /// </summary>
    private void CopySelectedTile()
    {
        var tilesToCopy = GetTilesForCopy();
        if (tilesToCopy.Count == 0) return;
        
        _tileClipboardTiles.Clear();
        _animatedEntityClipboard = null;
        
        // Clone all tiles and store with their original positions
        foreach (var tile in tilesToCopy)
        {
            var cloned = CloneTileInstance(tile);
            _tileClipboardTiles.Add((cloned, tile.X, tile.Y));
        }
        
        // Keep _tileClipboard as the first copied tile
        _tileClipboard = _tileClipboardTiles.Count > 0 ? _tileClipboardTiles[0].Tile : null;
    }
}
