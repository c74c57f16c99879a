/*
 * Handles in-editor editing of bezier-shaped tiles and builds new tiles for each editor placement
 * tool. Mouse input goes through HandleBezierHandleInteractions: a fresh left press is hit-tested
 * in screen space by TryHitBezierHandleScreen, each held frame maps the room-space mouse into
 * shape-local coordinates with WorldToBezierLocal and applies it with ApplyBezierLocalDrag, and
 * the release ends the drag. These steps share _selectedTile, _selectedBezierPointIndex,
 * _bezierHandleMode, _bezierDragging and _prevMouseState across frames. Bezier coordinates are in
 * shape units, scaled to the tile's base pixel size and rotated about its center.
 * CreatePlacementTile fills in per-tool defaults, and PlaceTileAt adds the result to the room map.
 */
using FFmpeg.AutoGen;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Audio;
using Selvador.Data;
using Selvador.Platforming;
using Selvador.Support;
using Selvador.Util;
using Selvador.Video;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Returns true when the bezier editor consumed this frame's mouse input, so the caller should
    /// not treat it as another click. A held button during a drag is checked first, then the
    /// release edge, then a new press.
    /// </summary>
    private bool HandleBezierHandleInteractions(MouseState mouse, Point roomPoint, Point uiMousePos, Room room)
    {
        if (_selectedTile == null || _selectedTile.Kind != TileKind.Bezier)
        {
            return false;
        }

        EnsureBezierDefaults(_selectedTile);
        if (_bezierDragging && mouse.LeftButton == ButtonState.Pressed)
        {
            // The index is rechecked each frame; with an out-of-range index the drag still
            // swallows input but moves nothing.
            if (_selectedBezierPointIndex >= 0 && _selectedBezierPointIndex < _selectedTile.BezierPoints.Count)
            {
                Vector2 local = WorldToBezierLocal(_selectedTile, new Vector2(roomPoint.X, roomPoint.Y));
                ApplyBezierLocalDrag(_selectedTile, _selectedBezierPointIndex, _bezierHandleMode, local);
                _editorDirty = true;
            }

            return true;
        }

        // Reached only on the frame the button goes up, because a held button during a drag
        // already returned above.
        if (_bezierDragging && _prevMouseState.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released)
        {
            _bezierDragging = false;
            _bezierHandleMode = BezierHandleMode.None;
            return true;
        }

        // Only the press edge starts a drag, so a button held since an earlier frame cannot grab a
        // handle.
        if (mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released)
        {
            Vector2 drawOffset = GetRoomDrawOffset(room);
            Vector2 origin = GetEditorRoomOrigin(room, _editorZoom);
            // Hit testing uses the UI mouse position in screen space, while dragging uses the
            // room-space point.
            if (TryHitBezierHandleScreen(_selectedTile, uiMousePos, drawOffset, origin, out int hitIndex, out BezierHandleMode hitMode))
            {
                _selectedBezierPointIndex = hitIndex;
                _bezierHandleMode = hitMode;
                _bezierDragging = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the closest anchor or handle within its pick radius across all points; -1 means
    /// nothing was hit.
    /// </summary>
    private bool TryHitBezierHandleScreen(
        TileInstance tile,
        Point uiMousePos,
        Vector2 drawOffset,
        Vector2 origin,
        out int hitIndex,
        out BezierHandleMode mode)
    {
        int bestIndex = -1;
        BezierHandleMode bestMode = BezierHandleMode.None;
        float rotation = MathHelper.ToRadians(tile.RotationDeg);
        Point baseSize = TileRenderUtils.GetBaseSize(tile, null);
        // Maps shape units to base pixels; Max(1, ...) keeps a zero shape size from dividing by
        // zero. Example: base width 64 and ShapeWidth 128 give scaleX 0.5.
        float scaleX = baseSize.X / (float)Math.Max(1, tile.ShapeWidth);
        float scaleY = baseSize.Y / (float)Math.Max(1, tile.ShapeHeight);
        Vector2 centerLocal = new Vector2(tile.ShapeWidth * 0.5f * scaleX, tile.ShapeHeight * 0.5f * scaleY);
        Vector2 tileTopLeft = new Vector2(tile.X, tile.Y);
        Vector2 testPos = new Vector2(uiMousePos.X, uiMousePos.Y);
        float bestDist = float.MaxValue;

        // Scale to pixels, rotate about the tile center, then add the tile position and draw
        // offset before converting to screen space.
        Vector2 TransformBezierPoint(Vector2 local)
        {
            Vector2 localRotated = Rotate(new Vector2(local.X * scaleX, local.Y * scaleY) - centerLocal, rotation) + centerLocal;
            Vector2 worldPoint = tileTopLeft + localRotated + drawOffset;
            return ToScreenPos(worldPoint, origin);
        }

        for (int i = 0; i < tile.BezierPoints.Count; i++)
        {
            BezierPoint point = tile.BezierPoints[i];
            Vector2 screenPoint = TransformBezierPoint(point.Position);
            Vector2 screenHandleIn = TransformBezierPoint(point.HandleIn);
            Vector2 screenHandleOut = TransformBezierPoint(point.HandleOut);

            void TryHandle(Vector2 candidate, BezierHandleMode handleMode, float radius)
            {
                float d = Vector2.DistanceSquared(candidate, testPos);
                // Squared distances avoid a square root; radius 7 compares against 49. The strict
                // less-than keeps the earlier candidate on ties.
                if (d <= radius * radius && d < bestDist)
                {
                    bestDist = d;
                    bestIndex = i;
                    bestMode = handleMode;
                }
            }

            // Anchors get a slightly larger radius than handles. When a handle sits on its anchor,
            // as on a freshly inserted point, the anchor is tested first and wins the tie.
            TryHandle(screenPoint, BezierHandleMode.Point, 7f);
            TryHandle(screenHandleIn, BezierHandleMode.HandleIn, 6f);
            TryHandle(screenHandleOut, BezierHandleMode.HandleOut, 6f);
        }

        hitIndex = bestIndex;
        mode = bestMode;
        return hitIndex >= 0;
    }

    /// <summary>
    /// Inverse of the bezier-to-room transform, without draw offset or screen conversion: subtract
    /// tile position and center, rotate by the negative angle, add the center back, divide by the
    /// scale.
    /// </summary>
    private Vector2 WorldToBezierLocal(TileInstance tile, Vector2 world)
    {
        float rotation = MathHelper.ToRadians(tile.RotationDeg);
        Point baseSize = TileRenderUtils.GetBaseSize(tile, null);
        float scaleX = baseSize.X / (float)Math.Max(1, tile.ShapeWidth);
        float scaleY = baseSize.Y / (float)Math.Max(1, tile.ShapeHeight);
        Vector2 center = new Vector2(tile.ShapeWidth * 0.5f * scaleX, tile.ShapeHeight * 0.5f * scaleY);
        // Example with no rotation, tile at (100,50), scale 0.5 and center (32,32): world (132,66)
        // gives (32,16), divided by 0.5 is (64,32).
        Vector2 local = Rotate(world - new Vector2(tile.X, tile.Y) - center, -rotation) + center;
        return new Vector2(local.X / scaleX, local.Y / scaleY);
    }

    private void ApplyBezierLocalDrag(TileInstance tile, int index, BezierHandleMode mode, Vector2 local)
    {
        BezierPoint point = tile.BezierPoints[index];
        switch (mode)
        {
            // Only the anchor is clamped to the shape bounds; handles may sit outside it, and
            // moving an anchor leaves its handles where they were.
            case BezierHandleMode.Point:
                point.Position = new Vector2(
                    Math.Clamp(local.X, 0, tile.ShapeWidth),
                    Math.Clamp(local.Y, 0, tile.ShapeHeight));
                break;
            case BezierHandleMode.HandleIn:
                point.HandleIn = local;
                break;
            case BezierHandleMode.HandleOut:
                point.HandleOut = local;
                break;
        }
    }

    /// <summary>
    /// Inserts a point on the curve near roomPos, treating the points as a closed loop; returns
    /// false when the click is not within 6 units of the curve or lands on an existing anchor.
    /// </summary>
    private bool TryAddBezierPointAt(TileInstance tile, Vector2 roomPos)
    {
        if (tile.Kind != TileKind.Bezier)
        {
            return false;
        }

        EnsureBezierDefaults(tile);
        float rotation = MathHelper.ToRadians(tile.RotationDeg);
        Point baseSize = TileRenderUtils.GetBaseSize(tile, null);
        float scaleX = baseSize.X / (float)Math.Max(1, tile.ShapeWidth);
        float scaleY = baseSize.Y / (float)Math.Max(1, tile.ShapeHeight);
        Vector2 centerLocal = new Vector2(tile.ShapeWidth * 0.5f * scaleX, tile.ShapeHeight * 0.5f * scaleY);
        Vector2 tileTopLeft = new Vector2(tile.X, tile.Y);

        Vector2 Transform(Vector2 local)
        {
            Vector2 rotated = Rotate(new Vector2(local.X * scaleX, local.Y * scaleY) - centerLocal, rotation) + centerLocal;
            return tileTopLeft + rotated;
        }

        float bestDistance = float.MaxValue;
        int bestInsertIndex = -1;
        Vector2 bestLocalPoint = Vector2.Zero;
        for (int i = 0; i < tile.BezierPoints.Count; i++)
        {
            BezierPoint start = tile.BezierPoints[i];
            // The modulo closes the loop, so the last point's segment runs back to the first.
            BezierPoint end = tile.BezierPoints[(i + 1) % tile.BezierPoints.Count];
            Vector2 p0 = Transform(start.Position);
            // A segment's inner control points are the start's outgoing handle and the end's
            // incoming handle.
            Vector2 p1 = Transform(start.HandleOut);
            Vector2 p2 = Transform(end.HandleIn);
            Vector2 p3 = Transform(end.Position);

            const int steps = 24;
            // 25 samples per segment (t = 0, 1/24, ..., 1) approximate the nearest curve point.
            for (int step = 0; step <= steps; step++)
            {
                float t = step / (float)steps;
                Vector2 point = EvaluateCubic(p0, p1, p2, p3, t);
                float d = Vector2.DistanceSquared(point, roomPos);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    bestInsertIndex = i;
                    bestLocalPoint = point;
                }
            }
        }

        if (bestInsertIndex < 0 || bestDistance > (6f * 6f))
        {
            return false;
        }

        // A click near an existing anchor is refused so two anchors are not stacked on one spot.
        foreach (BezierPoint existing in tile.BezierPoints)
        {
            if (Vector2.DistanceSquared(Transform(existing.Position), roomPos) <= (6f * 6f))
            {
                return false;
            }
        }

        // The best sample is in room coordinates and is mapped back to shape units, then clamped
        // like a dragged anchor.
        Vector2 localInsert = WorldToBezierLocal(tile, bestLocalPoint);
        localInsert = new Vector2(
            Math.Clamp(localInsert.X, 0, tile.ShapeWidth),
            Math.Clamp(localInsert.Y, 0, tile.ShapeHeight));
        // All three vectors start equal, so the new point has zero-length handles.
        var newPoint = new BezierPoint
        {
            Position = localInsert,
            HandleIn = localInsert,
            HandleOut = localInsert
        };
        // Inserting after the segment start places it between start and end; for the closing
        // segment (i = Count - 1) it goes at the end of the list, still between last and first.
        tile.BezierPoints.Insert(bestInsertIndex + 1, newPoint);
        _selectedBezierPointIndex = bestInsertIndex + 1;
        return true;
    }

    /// <summary>
    /// Draws the selected sprite at its native width and height from the tile atlas.
    /// </summary>
    private void DrawTilePreview(Vector2 pos, Color color)
    {
        if (_editorSelectedSprite == null)
        {
            return;
        }

        SpriteDefinition def = _editorSelectedSprite;
        Rectangle dest = new Rectangle((int)pos.X, (int)pos.Y, def.Width, def.Height);
        _spriteBatch.Draw(GetTextureOrThrow("Textures/tiles"), dest, def.SourceRect, color);
    }

    /// <summary>
    /// Nothing is added when CreatePlacementTile returns null, which happens for the sprite tool
    /// with no sprite selected.
    /// </summary>
    private void PlaceTileAt(Room room, Vector2 pos)
    {
        TileInstance? tile = CreatePlacementTile(pos, updateSelectionState: true);
        if (tile == null)
        {
            return;
        }

        room.Map.AddTile(tile);
    }

    /// <summary>
    /// updateSelectionState false builds a tile without changing the selected bezier point index.
    /// </summary>
    private TileInstance? CreatePlacementTile(Vector2 pos, bool updateSelectionState)
    {
        float x = pos.X;
        float y = pos.Y;
        // Light tiles always go on layer 4, whatever layer is selected.
        int placementLayer = _editorTileTool == Take1Game.EditorTileTool.Light ? 4 : _editorLayer;

        // Video tiles take the video's reported size when it is positive in both dimensions,
        // otherwise one tile square.
        if (_editorTileTool == Take1Game.EditorTileTool.Video)
        {
            string videoPath = GetDefaultVideoPath() ?? DefaultVideoPathForTesting;
            int placementWidth = _data!.Settings.TileSize;
            int placementHeight = _data.Settings.TileSize;
            if (_videoPlaybackService != null && _videoPlaybackService.TryGetVideoSize(videoPath, out Point videoSize) && videoSize.X > 0 && videoSize.Y > 0)
            {
                placementWidth = videoSize.X;
                placementHeight = videoSize.Y;
            }

            return new TileInstance(string.Empty, x, y, placementLayer)
            {
                Kind = TileKind.Video,
                VideoPath = videoPath,
                VideoLoop = true,
                ShapeWidth = placementWidth,
                ShapeHeight = placementHeight,
                VideoPlaylist = VideoPlaylistData.FromLegacy(videoPath, true)
            };
        }

        // Sprite tiles carry only the sprite name and position; shape fields keep the
        // constructor's values.
        if (_editorTileTool == Take1Game.EditorTileTool.Sprite)
        {
            if (_editorSelectedSprite == null)
            {
                return null;
            }

            return new TileInstance(
                _editorSelectedSprite.Name,
                x,
                y,
                placementLayer);
        }

        // Bezier shapes default to 128 by 128 units and lights to 8 by 8; the other kinds use the
        // tile size.
        TileInstance tile = new TileInstance(string.Empty, x, y, placementLayer)
        {
            Kind = _editorTileTool switch
            {
                Take1Game.EditorTileTool.Rect => TileKind.Rect,
                Take1Game.EditorTileTool.Ellipse => TileKind.Ellipse,
                Take1Game.EditorTileTool.Bezier => TileKind.Bezier,
                Take1Game.EditorTileTool.Water => TileKind.Water,
                Take1Game.EditorTileTool.Climbable => TileKind.Climbable,
                Take1Game.EditorTileTool.Horizon => TileKind.Horizon,
                Take1Game.EditorTileTool.Light => TileKind.Rect,
                Take1Game.EditorTileTool.Video => TileKind.Video,
                _ => TileKind.Rect
            },
            ShapeWidth = _editorTileTool == Take1Game.EditorTileTool.Bezier
                ? 128
                : (_editorTileTool == Take1Game.EditorTileTool.Light ? 8 : _data!.Settings.TileSize),
            ShapeHeight = _editorTileTool == Take1Game.EditorTileTool.Bezier
                ? 128
                : (_editorTileTool == Take1Game.EditorTileTool.Light ? 8 : _data!.Settings.TileSize),
            FillColor = _editorTileTool == Take1Game.EditorTileTool.Water
                ? new Color(40, 120, 200, 70)
                : _editorTileTool == Take1Game.EditorTileTool.Climbable
                    ? new Color(160, 110, 200, 90)
                    : (_editorTileTool == Take1Game.EditorTileTool.Horizon
                        ? new Color(90, 110, 120, 255)
                        : _editorTileTool == Take1Game.EditorTileTool.Light
                            ? new Color(255, 245, 210, 255)
                            : Color.White),
            StrokeColor = null
        };

        // New climbable tiles start as the Back kind.
        if (tile.Kind == TileKind.Climbable)
        {
            tile.ClimbKind = ClimbableKind.Back;
        }

        if (tile.Kind == TileKind.Bezier)
        {
            EnsureBezierDefaults(tile);
            if (updateSelectionState)
            {
                _selectedBezierPointIndex = tile.BezierPoints.Count > 0 ? 0 : -1;
            }
        }

        // Horizon tiles get fixed starting terrain parameters.
        if (tile.Kind == TileKind.Horizon)
        {
            tile.HorizonSeed = 1;
            tile.HorizonFlatness = 20;
            tile.HorizonRoughness = 50;
            tile.HorizonCrevices = 0;
        }

        // A light is a Rect-kind tile flagged as dynamic, with a full 360-degree cone and no core
        // area.
        if (_editorTileTool == Take1Game.EditorTileTool.Light)
        {
            tile.IsDynamicLight = true;
            tile.LightIntensity = 2f;
            tile.LightRange = 160f;
            tile.LightAngleDeg = 360f;
            tile.LightRotationDeg = 0f;
            tile.LightCoreWidth = 0f;
            tile.LightCoreHeight = 0f;
        }

        return tile;
    }

    /// <summary>
    /// Looks for a bundled video under the app base directory, then under the current directory
    /// when it differs; returns null or empty if neither yields one.
    /// </summary>
    private static string? GetDefaultVideoPath()
    {
        string? candidate = TryResolveBundledVideoPath(AppContext.BaseDirectory);
        if (!string.IsNullOrEmpty(candidate))
        {
            return candidate;
        }

        // BaseDirectory usually ends with a separator, so it is trimmed before comparing with the
        // current directory.
        if (!string.IsNullOrEmpty(Environment.CurrentDirectory)
            && Environment.CurrentDirectory != AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            candidate = TryResolveBundledVideoPath(Environment.CurrentDirectory);
        }

        return candidate;
    }
}
