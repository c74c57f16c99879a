/*
 * Implements the editor's tile operations for the current room. The Adjust methods convert a
 * cursor point in room coordinates into a tile's skew, rotation or repeat counts, and
 * NormalizeTileTransform clamps those fields back into range. The handle-rectangle helpers give
 * every handle the same 12-pixel hit and draw box, placed around the tile's base rectangle. The
 * draw-order methods move tiles only among tiles of the same layer in room.Map.Tiles and save the
 * room straight away. Grouping keeps group trees per room and layer group, with _tileToGroup as
 * the lookup from a tile to its group. Copying fills the clipboard with deep clones of the
 * selected tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvador.Audio;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Skew is measured from the centre of the skew handle below the tile and divided by one less
    /// than the base size, floored at 1. Example: for a 33x17 base, a cursor 50 px below the handle
    /// centre gives 50/32 = 1.5625, so SkewV = 2. Both results are clamped to ±1024, the same range
    /// NormalizeTileTransform enforces.
    /// </summary>
    private void AdjustTileSkew(TileInstance tile, SpriteDefinition sprite, Point roomPoint)
    {
        var baseRect = TileRenderUtils.GetBaseRect(tile, sprite);
        var handleRect = GetTileSkewHandleRect(baseRect);
        var handleCenter = new Vector2(handleRect.X + handleRect.Width / 2f, handleRect.Y + handleRect.Height / 2f);
        var deltaX = roomPoint.X - handleCenter.X;
        var deltaY = roomPoint.Y - handleCenter.Y;
        var baseSize = TileRenderUtils.GetBaseSize(tile, sprite);
        var scaleX = Math.Max(1, baseSize.X - 1);
        var scaleY = Math.Max(1, baseSize.Y - 1);
        tile.SkewV = Math.Clamp((int)MathF.Round(deltaY / scaleX), -TileSkewMax, TileSkewMax);
        tile.SkewH = Math.Clamp((int)MathF.Round(deltaX / scaleY), -TileSkewMax, TileSkewMax);
    }
    /// <summary>
    /// Rotation is the angle from the base centre to the cursor, snapped to TileRotationStep and
    /// kept in [0, 360).
    /// </summary>
    private void AdjustTileRotation(TileInstance tile, SpriteDefinition sprite, Point roomPoint)
    {
        var baseSize = TileRenderUtils.GetBaseSize(tile, sprite);
        var centerX = tile.X + baseSize.X / 2f;
        var centerY = tile.Y + baseSize.Y / 2f;
        var deltaX = roomPoint.X - centerX;
        var angleRad = MathF.Atan2(roomPoint.Y - centerY, deltaX);
        // Atan2 runs in screen coordinates with y pointing down, so a cursor straight above the
        // centre gives -90°; the +90 turns that into 0°, and a cursor to the right gives 90°.
        var angleDeg = angleRad * (180f / MathF.PI) + 90f;
        angleDeg = MathF.Round(angleDeg / TileRotationStep) * TileRotationStep;
        // The % operator keeps the sign of the dividend, so a cursor up and to the left gives -45
        // here, which the next step turns into 315.
        angleDeg %= 360f;
        if (angleDeg < 0f)
        {
            angleDeg += 360f;
        }
        tile.RotationDeg = angleDeg;
    }
    /// <summary>
    /// Repeat counts are extra copies beyond the base, each spaced by base size plus repeat offset.
    /// Example: base 32, offset 0, tile X 100, cursor X 195 gives deltaX = 96 and (96 - 32) / 32 =
    /// 2, so RepeatX = 2 and the copies span pixels 100 to 195.
    /// </summary>
    private void AdjustTileTiling(TileInstance tile, SpriteDefinition sprite, Point roomPoint)
    {
        var baseSize = TileRenderUtils.GetBaseSize(tile, sprite);
        var stepX = baseSize.X + tile.RepeatOffsetX;
        var stepY = baseSize.Y + tile.RepeatOffsetY;
        // The +1 counts the pixel under the cursor as covered, so a cursor on the tile's last
        // pixel gives exactly the base width.
        var deltaX = roomPoint.X - (int)tile.X + 1;
        var deltaY = roomPoint.Y - (int)tile.Y + 1;

        // If stepX is 0, repeatX has no visual effect, keep unchanged
        if (stepX != 0)
        {
            var extraTilesX = (float)(deltaX - baseSize.X) / stepX;
            // Floor rounds partial copies down, and when the cursor is left of the base's right
            // edge the negative result is clamped to 0.
            tile.RepeatX = Math.Clamp((int)Math.Floor(extraTilesX), 0, TileRepeatMax);
        }

        // If stepY is 0, repeatY has no visual effect, keep unchanged
        if (stepY != 0)
        {
            var extraTilesY = (float)(deltaY - baseSize.Y) / stepY;
            tile.RepeatY = Math.Clamp((int)Math.Floor(extraTilesY), 0, TileRepeatMax);
        }
    }

    private static bool HasTileTiling(TileInstance tile)
    {
        return tile.RepeatX > 0 || tile.RepeatY > 0;
    }
    /// <summary>
    /// Brings every transform field back into the range the Adjust methods and panel clicks assume.
    /// Offsets change freely in TryHandleTileOffsetPanelClick, so this clamp is what keeps them
    /// within TileRepeatOffsetMin and TileRepeatOffsetMax.
    /// </summary>
    private void NormalizeTileTransform(TileInstance tile)
    {
        tile.StretchX = Math.Clamp(tile.StretchX, 0, TileStretchMax);
        tile.StretchY = Math.Clamp(tile.StretchY, 0, TileStretchMax);
        tile.SkewV = Math.Clamp(tile.SkewV, -TileSkewMax, TileSkewMax);
        tile.SkewH = Math.Clamp(tile.SkewH, -TileSkewMax, TileSkewMax);
        tile.RepeatX = Math.Clamp(tile.RepeatX, 0, TileRepeatMax);
        tile.RepeatY = Math.Clamp(tile.RepeatY, 0, TileRepeatMax);
        tile.RotationDeg %= 360f;
        if (tile.RotationDeg < 0f)
        {
            tile.RotationDeg += 360f;
        }
        tile.Hue = ColorizeHelper.NormalizeHue(tile.Hue);
        // An offset only matters while its axis repeats, so it is zeroed when the repeat count is
        // 0, before the clamp runs.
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
    /// Copies every field into a new TileInstance. Colour replacements, Bezier points and the video
    /// playlist are rebuilt as new objects, so editing the clone's lists does not change the
    /// source's lists.
    /// </summary>
    private static TileInstance CloneTileInstance(TileInstance source)
    {
        var clone = new TileInstance(source.SpriteName, source.X, source.Y, source.Layer, source.StretchX, source.StretchY, source.RepeatX, source.RepeatY, source.RepeatOffsetX, source.RepeatOffsetY, source.RotationDeg)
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
            IsDynamicLightSource = source.IsDynamicLightSource,
            LightIntensity = source.LightIntensity,
            LightRange = source.LightRange,
            LightAngleDeg = source.LightAngleDeg,
            LightRotationDeg = source.LightRotationDeg,
            LightCoreWidth = source.LightCoreWidth,
            LightCoreHeight = source.LightCoreHeight,
            LightIgnoreCollision = source.LightIgnoreCollision,
            BloomIntensity = source.BloomIntensity,
            VideoPath = source.VideoPath,
            VideoLoop = source.VideoLoop,
            CropX = source.CropX,
            CropY = source.CropY,
            CropWidth = source.CropWidth,
            CropHeight = source.CropHeight
        };
        // When the source has no Bezier points, the clone keeps the BezierPoints list that
        // TileInstance gives it on construction.
        if (source.BezierPoints.Count > 0)
        {
            clone.BezierPoints = new List<BezierPoint>(source.BezierPoints.Count);
            foreach (var bp in source.BezierPoints)
            {
                clone.BezierPoints.Add(new BezierPoint
                {
                    Position = bp.Position,
                    HandleIn = bp.HandleIn,
                    HandleOut = bp.HandleOut
                });
            }
        }
        // Playlists or Videos that are null on the source stay null on the clone because of the ?.
        // operators.
        if (source.VideoPlaylist != null)
        {
            clone.VideoPlaylist = new VideoPlaylistData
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
        return clone;
    }
    /// <summary>
    /// The stretch handle sits inside the base rectangle's bottom-right corner. For a base of
    /// (0,0,32,32) it is (20,20,12,12).
    /// </summary>
    private Rectangle GetTileStretchHandleRect(Rectangle baseRect)
    {
        return new Rectangle(baseRect.Right - TileHandleSize, baseRect.Bottom - TileHandleSize, TileHandleSize, TileHandleSize);
    }

    /// <summary>
    /// Centred under the base with a 2-pixel gap, the same gap the rotation handle keeps above it.
    /// </summary>
    private Rectangle GetTileSkewHandleRect(Rectangle baseRect)
    {
        return new Rectangle(baseRect.X + (baseRect.Width - TileHandleSize) / 2, baseRect.Bottom + 2, TileHandleSize, TileHandleSize);
    }

    private Rectangle GetTileRotationHandleRect(Rectangle baseRect)
    {
        return new Rectangle(baseRect.X + (baseRect.Width - TileHandleSize) / 2, baseRect.Top - TileHandleSize - 2, TileHandleSize, TileHandleSize);
    }

    /// <summary>
    /// When the tile does not repeat, the tiled and base rectangles give the same corner, so the
    /// handle would cover the stretch handle. Shifting by 14 moves it 2 pixels past that corner, so
    /// with the earlier example it moves to (34,34).
    /// </summary>
    private Rectangle GetTileTilingHandleRect(Rectangle tiledRect, Rectangle baseRect)
    {
        var handleRect = new Rectangle(tiledRect.Right - TileHandleSize, tiledRect.Bottom - TileHandleSize, TileHandleSize, TileHandleSize);
        var stretchHandle = GetTileStretchHandleRect(baseRect);

        if (handleRect.Intersects(stretchHandle))
        {
            handleRect.Offset(14, 14);
        }

        return handleRect;
    }

    /// <summary>
    /// Left of the base, vertically centred; the vertical flip handle is stacked 2 pixels below it.
    /// </summary>
    private Rectangle GetTileFlipHHandleRect(Rectangle baseRect)
    {
        return new Rectangle(baseRect.Left - TileHandleSize - 2, baseRect.Y + (baseRect.Height - TileHandleSize) / 2, TileHandleSize, TileHandleSize);
    }

    private Rectangle GetTileFlipVHandleRect(Rectangle baseRect)
    {
        var flipH = GetTileFlipHHandleRect(baseRect);
        return new Rectangle(flipH.X, flipH.Bottom + 2, TileHandleSize, TileHandleSize);
    }


    /// <summary>
    /// The Screen variants use the same arithmetic as the instance versions above but take a
    /// rectangle already in screen space and need no instance state.
    /// </summary>
    private static Rectangle GetTileStretchHandleRectScreen(Rectangle baseRect)
    {
        return new Rectangle(baseRect.Right - TileHandleSize, baseRect.Bottom - TileHandleSize, TileHandleSize, TileHandleSize);
    }

    private static Rectangle GetTileSkewHandleRectScreen(Rectangle baseRect)
    {
        return new Rectangle(baseRect.X + (baseRect.Width - TileHandleSize) / 2, baseRect.Bottom + 2, TileHandleSize, TileHandleSize);
    }

    private static Rectangle GetTileRotationHandleRectScreen(Rectangle baseRect)
    {
        return new Rectangle(baseRect.X + (baseRect.Width - TileHandleSize) / 2, baseRect.Top - TileHandleSize - 2, TileHandleSize, TileHandleSize);
    }

    private static Rectangle GetTileTilingHandleRectScreen(Rectangle tiledRect, Rectangle baseRect)
    {
        var handleRect = new Rectangle(tiledRect.Right - TileHandleSize, tiledRect.Bottom - TileHandleSize, TileHandleSize, TileHandleSize);
        var stretchHandle = GetTileStretchHandleRectScreen(baseRect);
        if (handleRect.Intersects(stretchHandle))
        {
            handleRect.Offset(14, 14);
        }
        return handleRect;
    }

    private static Rectangle GetTileFlipHHandleRectScreen(Rectangle baseRect)
    {
        return new Rectangle(baseRect.Left - TileHandleSize - 2, baseRect.Y + (baseRect.Height - TileHandleSize) / 2, TileHandleSize, TileHandleSize);
    }

    private static Rectangle GetTileFlipVHandleRectScreen(Rectangle baseRect)
    {
        var flipH = GetTileFlipHHandleRectScreen(baseRect);
        return new Rectangle(flipH.X, flipH.Bottom + 2, TileHandleSize, TileHandleSize);
    }

    /// <summary>
    /// The repeat-offset panel opens 2 pixels to the right of the tiled rectangle and is aligned
    /// with its top.
    /// </summary>
    private Rectangle GetTileOffsetPanelRect(Rectangle tiledRect)
    {
        return new Rectangle(tiledRect.Right + 2, tiledRect.Top, TileOffsetPanelWidth, TileOffsetPanelHeight);
    }

    /// <summary>
    /// Returns true only when a +/- button consumed the click. A point inside the panel but off the
    /// buttons returns false, as does a point outside it. Each click changes the offset by one
    /// pixel without clamping; the clamp is left to NormalizeTileTransform.
    /// </summary>
    private bool TryHandleTileOffsetPanelClick(Rectangle tiledRect, Point roomPoint, TileInstance tile)
    {
        var panelRect = GetTileOffsetPanelRect(tiledRect);
        if (!panelRect.Contains(roomPoint))
        {
            return false;
        }

        var layout = BuildTileOffsetPanelLayout(panelRect);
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
    /// Splits the panel into two equal rows (X above Y), each inset by 4 pixels, with the minus and
    /// plus buttons right-aligned and centred in each row. Example: a 100x40 panel at the origin
    /// gives minus buttons at x 68 and plus buttons at x 84, with the X row's buttons at y 6 and
    /// the Y row's at y 26.
    /// </summary>
    private TileOffsetPanelLayout BuildTileOffsetPanelLayout(Rectangle panelRect)
    {
        var padding = 4;
        var rowHeight = panelRect.Height / 2;
        var buttonSize = 12;
        var buttonGap = 4;
        var rightMargin = panelRect.Right - padding;
        var minusX = rightMargin - (buttonSize * 2 + buttonGap);
        var plusX = rightMargin - buttonSize;
        var xRow = new Rectangle(panelRect.X + padding, panelRect.Y + padding, panelRect.Width - padding * 2, rowHeight - padding);
        var yRow = new Rectangle(panelRect.X + padding, panelRect.Y + rowHeight + padding, panelRect.Width - padding * 2, rowHeight - padding);
        var xCenter = xRow.Y + (xRow.Height - buttonSize) / 2;
        var yCenter = yRow.Y + (yRow.Height - buttonSize) / 2;
        var offsetXMinus = new Rectangle(minusX, xCenter, buttonSize, buttonSize);
        var offsetXPlus = new Rectangle(plusX, xCenter, buttonSize, buttonSize);
        var offsetYMinus = new Rectangle(minusX, yCenter, buttonSize, buttonSize);
        var offsetYPlus = new Rectangle(plusX, yCenter, buttonSize, buttonSize);
        return new TileOffsetPanelLayout(panelRect, offsetXMinus, offsetXPlus, offsetYMinus, offsetYPlus, xRow, yRow);
    }

    /// <summary>
    /// Only the first tile GetTilesAtPosition returns for the current editor layer is removed.
    /// Selection state is reset only when that tile was the selected one.
    /// </summary>
    private void RemoveTileAt(Room room, Vector2 pos)
    {
        var tilesAtPos = GetTilesAtPosition(room, pos, _editorLayer);
        if (tilesAtPos.Count > 0)
        {
            var tileToRemove = tilesAtPos[0];
            room.Map.Tiles.Remove(tileToRemove);

            if (tileToRemove == _selectedTile)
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
    /// Resets every piece of selection and handle-drag state so no handle, Bezier point or
    /// multi-selection refers to a tile that is gone; -1 means no Bezier point is selected.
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

    private void RemoveSelectedTile(Room room)
    {
        if (_selectedTile == null)
            return;

        room.Map.Tiles.Remove(_selectedTile);
        _selectedTile = null;
        _selectionStack.Clear();
        _selectionStackIndex = 0;
        _tileHandleMode = TileHandleMode.None;
        _tileOffsetPanelActive = false;
    }

    /// <summary>
    /// Moves tiles to the first slot their layer holds in the shared room.Map.Tiles list, leaving
    /// other layers' tiles where they are. Tiles not found in the list are skipped.
    /// </summary>
    private void SendSelectedTileToBack(Room room)
    {
        if (HasMultiSelection()
            && _selectedTiles.Count > 0)
        {
            var tiles = room.Map.Tiles;
            foreach (var layerGroup in _selectedTiles.GroupBy(t => t.Layer))
            {
                var layer = layerGroup.Key;
                foreach (var tile in _selectedTiles.Where(t => t.Layer == layer).ToList())
                {
                    var globalIdx = tiles.IndexOf(tile);
                    if (globalIdx >= 0)
                    {
                        // Each selected tile is moved separately, so the first index is looked up
                        // again for each one, since the previous move has changed it.
                        var minIdx = tiles.FindIndex(t => t.Layer == layer);
                        if (minIdx >= 0 && globalIdx != minIdx)
                        {
                            tiles.RemoveAt(globalIdx);
                            minIdx = tiles.FindIndex(t => t.Layer == layer);
                            if (minIdx < 0) minIdx = 0;
                            tiles.Insert(minIdx, tile);
                        }
                    }
                }
            }
            // The reorder is saved at once, and _editorDirty is false again once the save call
            // returns.
            _editorDirty = true;
            SaveCurrentRoomMap(room, true);
            _editorDirty = false;
        }
        else if (_selectedTile != null)
        {
            var tiles = room.Map.Tiles;
            var globalIndex = tiles.IndexOf(_selectedTile);
            if (globalIndex < 0) return;

            var layer = _selectedTile.Layer;
            // A tile that is already the first of its layer is left alone and nothing is saved.
            var minIndex = tiles.FindIndex(t => t.Layer == layer);
            if (minIndex < 0 || globalIndex == minIndex) return;

            tiles.RemoveAt(globalIndex);
            minIndex = tiles.FindIndex(t => t.Layer == layer);
            if (minIndex < 0) minIndex = 0;
            tiles.Insert(minIndex, _selectedTile);
            _editorDirty = true;
            SaveCurrentRoomMap(room, true);
            _editorDirty = false;
        }
    }

    /// <summary>
    /// Moves selected tiles just after the last tile of their layer. The multi-selection loop walks
    /// each layer's tiles from last to first.
    /// </summary>
    private void SendSelectedTileToFront(Room room)
    {
        if (HasMultiSelection()
            && _selectedTiles.Count > 0)
        {
            var tiles = room.Map.Tiles;
            foreach (var layerGroup in _selectedTiles.GroupBy(t => t.Layer))
            {
                var layer = layerGroup.Key;
                var layerTiles = _selectedTiles.Where(t => t.Layer == layer).ToList();
                for (int i = layerTiles.Count - 1; i >= 0; i--)
                {
                    var tile = layerTiles[i];
                    var globalIdx = tiles.IndexOf(tile);
                    if (globalIdx >= 0)
                    {
                        var maxIdx = tiles.FindLastIndex(t => t.Layer == layer);
                        if (maxIdx >= 0 && globalIdx != maxIdx)
                        {
                            tiles.RemoveAt(globalIdx);
                            // Removing the tile shifts later entries down by one, so the last
                            // index is looked up again. Example: [A1,B1,C2,D1] with A selected:
                            // removing A gives [B1,C2,D1], the last layer-1 index becomes 2, and A
                            // is inserted at 3.
                            maxIdx = tiles.FindLastIndex(t => t.Layer == layer);
                            tiles.Insert(maxIdx + 1, tile);
                        }
                    }
                }
            }
            _editorDirty = true;
            SaveCurrentRoomMap(room, true);
            _editorDirty = false;
        }
        else if (_selectedTile != null)
        {
            var tiles = room.Map.Tiles;
            var globalIndex = tiles.IndexOf(_selectedTile);
            if (globalIndex < 0) return;

            var layer = _selectedTile.Layer;
            var maxIndex = tiles.FindLastIndex(t => t.Layer == layer);
            if (maxIndex < 0 || globalIndex == maxIndex) return;

            tiles.RemoveAt(globalIndex);
            maxIndex = tiles.FindLastIndex(t => t.Layer == layer);
            tiles.Insert(maxIndex + 1, _selectedTile);
            _editorDirty = true;
            SaveCurrentRoomMap(room, true);
            _editorDirty = false;
        }
    }

    /// <summary>
    /// Swaps the selected tile with the nearest earlier tile on the same layer, so tiles on other
    /// layers between them keep their slots. Example: [A1,B2,C1] with C selected becomes
    /// [C1,A1,B2].
    /// </summary>
    private void SendSelectedTileBackward(Room room)
    {
        if (_selectedTile == null) return;

        var tiles = room.Map.Tiles;
        var globalIndex = tiles.IndexOf(_selectedTile);
        if (globalIndex < 0) return;

        var layer = _selectedTile.Layer;

        // 在同层中找到前一个tile的索引
        int targetIndex = -1;
        for (int i = globalIndex - 1; i >= 0; i--)
        {
            if (tiles[i].Layer == layer)
            {
                targetIndex = i;
                break;
            }
        }

        // 如果没有找到同层的前一个tile，说明已经是同层中最前面的了
        if (targetIndex < 0) return;

        // The target is before the removed index, so removing first does not shift it.
        tiles.RemoveAt(globalIndex);
        tiles.Insert(targetIndex, _selectedTile);
        _editorDirty = true;
        SaveCurrentRoomMap(room, true);
        _editorDirty = false;
    }

    /// <summary>
    /// Moves the selected tile just past the next tile on its own layer.
    /// </summary>
    private void SendSelectedTileForward(Room room)
    {
        if (_selectedTile == null) return;

        var tiles = room.Map.Tiles;
        var globalIndex = tiles.IndexOf(_selectedTile);
        if (globalIndex < 0) return;

        var layer = _selectedTile.Layer;

        // 在同层中找到后一个tile的索引
        int targetIndex = -1;
        for (int i = globalIndex + 1; i < tiles.Count; i++)
        {
            if (tiles[i].Layer == layer)
            {
                targetIndex = i;
                break;
            }
        }

        // 如果没有找到同层的后一个tile，说明已经是同层中最后面的了
        if (targetIndex < 0) return;

        // Removing first shifts the target down by one, so inserting at the old target index puts
        // the tile right after it. Example: [A1,B2,C1] with A selected becomes [B2,C1,A1].
        tiles.RemoveAt(globalIndex);
        tiles.Insert(targetIndex, _selectedTile);
        _editorDirty = true;
        SaveCurrentRoomMap(room, true);
        _editorDirty = false;
    }

    /// <summary>
    /// Builds a new top-level group from at least two selected tiles that share a layer group. A
    /// parent group whose tiles are all selected is nested whole; selected tiles from a partly
    /// selected parent are taken out of their own group and added directly. Example: group G holds
    /// a and b, and c is free; selecting a, b and c nests G and adds c.
    /// </summary>
    private void GroupSelectedTiles(Room room)
    {
        if (_selectedTiles.Count < 2) return;

        var firstTile = _selectedTiles.First();
        var layerGroup = GetTileLayerGroup(firstTile);

        // 确保所有选中的tile在同一层级
        if (_selectedTiles.Any(t => GetTileLayerGroup(t) != layerGroup))
            return;

        // 确保组存在
        if (!_tileGroups.ContainsKey(room.Id))
            _tileGroups[room.Id] = new Dictionary<int, List<TileGroup>>();
        if (!_tileGroups[room.Id].ContainsKey(layerGroup))
            _tileGroups[room.Id][layerGroup] = new List<TileGroup>();

        // 创建新组
        var groupId = $"group_{_nextGroupId++}";
        var group = new TileGroup(groupId, groupId);

        // 处理每个选中的tile，实现真正的嵌套组结构
        // 需要先收集所有要移动的tile，避免在遍历时修改集合
        var tilesToMove = new HashSet<TileInstance>();
        var groupsToMove = new List<TileGroup>();
        var parentGroupsToUpdate = new HashSet<TileGroup>();

        foreach (var tile in _selectedTiles)
        {
            if (_tileToGroup.TryGetValue(tile, out var parent))
            {
                // parentGroupsToUpdate makes sure each parent is checked once, however many of its
                // tiles are selected.
                if (!parentGroupsToUpdate.Contains(parent))
                {
                    parentGroupsToUpdate.Add(parent);

                    // 检查整个父组是否都被选中
                    var parentGroupTiles = GetAllTilesFromGroup(parent);
                    if (parentGroupTiles.All(t => _selectedTiles.Contains(t)))
                    {
                        // 整个父组都被选中，直接将父组作为嵌套组
                        if (!groupsToMove.Contains(parent))
                            groupsToMove.Add(parent);
                    }
                    else
                    {
                        // 只有部分tile被选中，从父组中移除这些tile，添加到新组
                        foreach (var groupTile in parentGroupTiles)
                        {
                            if (_selectedTiles.Contains(groupTile))
                            {
                                // 从直接父组中移除
                                var directParent = FindDirectGroupContainingTile(groupTile, parent);
                                if (directParent != null)
                                {
                                    directParent.Tiles.Remove(groupTile);
                                    _tileToGroup.Remove(groupTile);
                                }
                                tilesToMove.Add(groupTile);
                            }
                        }
                    }
                }
            }
            else
            {
                // 独立的tile，直接添加
                tilesToMove.Add(tile);
            }
        }

        // 添加直接的tiles
        foreach (var tile in tilesToMove)
        {
            group.Tiles.Add(tile);
            _tileToGroup[tile] = group;
        }

        // 添加整个父组作为嵌套组
        foreach (var parentGroup in groupsToMove)
        {
            // 移除父组中的所有tile的查找关系
            foreach (var tile in parentGroup.Tiles)
            {
                _tileToGroup.Remove(tile);
            }

            // 递归地从查找字典中移除父组的所有嵌套组
            foreach (var nested in parentGroup.NestedGroups)
            {
                RemoveGroupFromLookup(nested);
            }

            // 每个tile指向直接包含它的组（与DeserializeGroup一致）
            AddGroupToLookup(parentGroup);

            // 从原来的位置移除父组
            if (parentGroup.Parent != null)
                parentGroup.Parent.NestedGroups.Remove(parentGroup);
            else
                _tileGroups[room.Id][layerGroup].Remove(parentGroup);

            parentGroup.Parent = group;
            group.NestedGroups.Add(parentGroup);
        }

        // 将组添加到顶层
        _tileGroups[room.Id][layerGroup].Add(group);
        _groupExpanded[groupId] = true;
    }

    /// <summary>
    /// Does nothing when the tile has no entry in _tileToGroup. Otherwise it removes the group that
    /// directly holds the tile, starting the search from the looked-up group.
    /// </summary>
    private void UngroupTile(TileInstance tile, Room room)
    {
        if (!_tileToGroup.TryGetValue(tile, out var group))
            return;

        // 找到包含此tile的最后一级组（最下层的嵌套组）
        var targetGroup = FindLastLevelGroupContainingTile(tile, group);
        if (targetGroup == null)
            return;

        // 如果要解组的是当前选中的组，则清除选中状态
        if (_selectedGroup == targetGroup)
        {
            _selectedGroup = null;
        }

        RemoveGroup(targetGroup, room);
    }

    // 找到直接包含指定tile的组
    private TileGroup? FindDirectGroupContainingTile(TileInstance tile, TileGroup startGroup)
    {
        if (startGroup.Tiles.Contains(tile))
            return startGroup;

        foreach (var nested in startGroup.NestedGroups)
        {
            var result = FindDirectGroupContainingTile(tile, nested);
            if (result != null)
                return result;
        }

        return null;
    }

    // 找到包含指定tile的最后一级组（最下层的嵌套组）
    private TileGroup? FindLastLevelGroupContainingTile(TileInstance tile, TileGroup startGroup)
    {
        // 首先检查当前组是否直接包含这个tile
        if (startGroup.Tiles.Contains(tile))
            return startGroup;

        // 递归地在嵌套组中查找，找到包含这个tile的最内层组
        foreach (var nested in startGroup.NestedGroups)
        {
            var result = FindLastLevelGroupContainingTile(tile, nested);
            if (result != null)
                return result;
        }

        return null;
    }

    // 从组中获取所有tile（包括嵌套组中的）
    private HashSet<TileInstance> GetAllTilesFromGroup(TileGroup group)
    {
        var tiles = new HashSet<TileInstance>();

        // 添加直接的tiles
        foreach (var tile in group.Tiles)
        {
            tiles.Add(tile);
        }

        // 递归添加嵌套组中的tiles
        foreach (var nested in group.NestedGroups)
        {
            tiles.UnionWith(GetAllTilesFromGroup(nested));
        }

        return tiles;
    }

    /// <summary>
    /// An empty selection leaves the clipboard unchanged. Otherwise the tile clipboard is replaced
    /// and the animated-entity clipboard is cleared, so only tiles are held. Given tiles (a group's)
    /// are copied instead of the selection.
    /// </summary>
    private void CopySelectedTile(IEnumerable<TileInstance>? tiles = null)
    {
        var tilesToCopy = tiles?.ToList() ?? GetTilesForCopy();
        if (tilesToCopy.Count == 0)
            return;

        _tileClipboardTiles.Clear();
        _animatedEntityClipboard = null;

        foreach (var tile in tilesToCopy)
        {
            var cloned = CloneTileInstance(tile);
            // Each entry keeps the clone next to the source's position at copy time.
            _tileClipboardTiles.Add((cloned, tile.X, tile.Y));
        }

        // For backward compatibility, set _tileClipboard to first tile
        _tileClipboard = _tileClipboardTiles.Count > 0 ? _tileClipboardTiles[0].tile : null;
    }

    /// <summary>
    /// A multi-selection takes precedence over the single selected tile. A new list is returned, so
    /// later changes to _selectedTiles do not affect it.
    /// </summary>
    private List<TileInstance> GetTilesForCopy()
    {
        var result = new List<TileInstance>();

        if (_selectedTiles.Count > 0)
        {
            foreach (var tile in _selectedTiles)
            {
                result.Add(tile);
            }
        }
        else if (_selectedTile != null)
        {
            result.Add(_selectedTile);
        }

        return result;
    }
}
