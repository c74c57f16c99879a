/*
 * Handles tile placement in the room editor and the editing of curved (Bezier) tiles.
 * HandleBezierHandleInteractions starts a drag when a click lands on a point or handle found by
 * TryHitBezierHandleScreen. On later frames it maps the cursor back into tile-local space with
 * WorldToBezierLocal and applies it with ApplyBezierLocalDrag. The drag state (_bezierDragging,
 * _selectedBezierPointIndex, _bezierHandleMode) persists across frames and is compared with
 * _prevMouseState to detect press and release edges. TryAddBezierPointAt inserts a point on the
 * closed curve nearest a position. CreatePlacementTile builds a tile for the active tool with
 * kind-specific defaults, and PlaceTileAt adds that tile to the room.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System;
using System.IO;
using System.Linq;
using Selvador.Data;
using Selvador.Video;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Returns true when the mouse input was consumed by Bezier editing, so the caller should
        /// skip other editor handling. The branches run in order: continue an active drag, end it
        /// on the release edge, then start a new drag on the press edge.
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
                // The index is range-checked because the point list can change between frames. An
                // out-of-range index still consumes the input while the button is held.
                if (_selectedBezierPointIndex >= 0 && _selectedBezierPointIndex < _selectedTile.BezierPoints.Count)
                {
                    // The room-space cursor is converted to the tile's unrotated, unscaled shape
                    // coordinates, which are the units BezierPoints are stored in.
                    Vector2 local = WorldToBezierLocal(_selectedTile, new Vector2(roomPoint.X, roomPoint.Y));
                    ApplyBezierLocalDrag(_selectedTile, _selectedBezierPointIndex, _bezierHandleMode, local);
                    _editorDirty = true;
                }
                return true;
            }

            // This fires only on the frame the button goes from pressed to released, which clears
            // the drag so the next press can start a new hit test.
            if (_bezierDragging && _prevMouseState.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released)
            {
                _bezierDragging = false;
                _bezierHandleMode = BezierHandleMode.None;
                return true;
            }

            // A new drag begins only on the press edge, so holding the button over a handle
            // without an active drag does nothing here.
            if (mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released)
            {
                Vector2 drawOffset = GetRoomDrawOffset(room);
                Vector2 origin = GetEditorRoomOrigin(room, _editorZoom);

                // Hit testing happens in screen space using the UI mouse position, so the hit
                // radii are in screen pixels at any zoom.
                if (TryHitBezierHandleScreen(_selectedTile, uiMousePos, drawOffset, origin, out int handleIndex, out BezierHandleMode mode))
                {
                    _selectedBezierPointIndex = handleIndex;
                    _bezierHandleMode = mode;
                    _bezierDragging = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the closest point or handle whose screen position lies within its hit radius. A
        /// candidate replaces the current best only at a strictly smaller squared distance. When a
        /// handle sits exactly on its point, as with newly inserted points whose handles equal the
        /// position, the point is tried first and wins the tie.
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
            // Shape coordinates run from 0 to ShapeWidth and are stretched to the rendered base
            // size. Example: a base width of 256 with ShapeWidth 128 gives scaleX 2, so local x 32
            // maps to 64. Math.Max guards against a zero shape size.
            float scaleX = baseSize.X / (float)Math.Max(1, tile.ShapeWidth);
            float scaleY = baseSize.Y / (float)Math.Max(1, tile.ShapeHeight);
            // The center is in scaled units and is the pivot for RotationDeg, so rotation turns
            // the tile about its middle rather than its top-left corner.
            Vector2 centerLocal = new Vector2(tile.ShapeWidth * 0.5f * scaleX, tile.ShapeHeight * 0.5f * scaleY);
            Vector2 tileTopLeft = new Vector2(tile.X, tile.Y);
            Vector2 testPos = new Vector2(uiMousePos.X, uiMousePos.Y);

            float bestDist = float.MaxValue;

            // Local shape point to screen: scale, rotate about the center, offset by the tile
            // position and room draw offset, then map through the editor origin.
            Vector2 TransformBezierPoint(Vector2 local)
            {
                Vector2 scaled = new Vector2(local.X * scaleX, local.Y * scaleY);
                Vector2 rotated = Rotate(scaled - centerLocal, rotation) + centerLocal;
                Vector2 roomPos = tileTopLeft + rotated + drawOffset;
                return ToScreenPos(roomPos, origin);
            }

            for (int i = 0; i < tile.BezierPoints.Count; i++)
            {
                BezierPoint point = tile.BezierPoints[i];
                Vector2 world = TransformBezierPoint(point.Position);
                Vector2 inWorld = TransformBezierPoint(point.HandleIn);
                Vector2 outWorld = TransformBezierPoint(point.HandleOut);

                void TryHandle(Vector2 candidate, BezierHandleMode handleMode, float hitRadius)
                {
                    float dist = Vector2.DistanceSquared(candidate, testPos);
                    if (dist <= hitRadius * hitRadius && dist < bestDist)
                    {
                        bestDist = dist;
                        bestIndex = i;
                        bestMode = handleMode;
                    }
                }

                // The anchor point gets a 7-pixel radius and the handles 6, so the anchor is
                // slightly easier to grab.
                TryHandle(world, BezierHandleMode.Point, 7f);
                TryHandle(inWorld, BezierHandleMode.HandleIn, 6f);
                TryHandle(outWorld, BezierHandleMode.HandleOut, 6f);
            }

            hitIndex = bestIndex;
            mode = bestMode;
            return hitIndex >= 0;
        }

        /// <summary>
        /// Reverses the scale and rotation steps used in TryHitBezierHandleScreen: it subtracts the
        /// tile position and center, rotates by the negative angle, re-adds the center, and divides
        /// by the scale. The draw offset and screen mapping are not part of this inverse, so the
        /// input must already be in room coordinates.
        /// </summary>
        private Vector2 WorldToBezierLocal(TileInstance tile, Vector2 world)
        {
            float rotation = MathHelper.ToRadians(tile.RotationDeg);
            Point baseSize = TileRenderUtils.GetBaseSize(tile, null);
            float scaleX = baseSize.X / (float)Math.Max(1, tile.ShapeWidth);
            float scaleY = baseSize.Y / (float)Math.Max(1, tile.ShapeHeight);
            Vector2 centerLocal = new Vector2(tile.ShapeWidth * 0.5f * scaleX, tile.ShapeHeight * 0.5f * scaleY);
            Vector2 origin = new Vector2(tile.X, tile.Y);
            Vector2 rotatedBack = Rotate(world - origin - centerLocal, -rotation) + centerLocal;
            return new Vector2(rotatedBack.X / scaleX, rotatedBack.Y / scaleY);
        }

        private void ApplyBezierLocalDrag(TileInstance tile, int index, BezierHandleMode mode, Vector2 local)
        {
            BezierPoint point = tile.BezierPoints[index];
            switch (mode)
            {
                // Anchor points are clamped to the shape rectangle from 0 to
                // ShapeWidth/ShapeHeight. Handles are stored unclamped and may extend outside the
                // tile.
                case BezierHandleMode.Point:
                    point.Position = new Vector2(
                        MathHelper.Clamp(local.X, 0, tile.ShapeWidth),
                        MathHelper.Clamp(local.Y, 0, tile.ShapeHeight));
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
        /// Inserts a point on the curve segment nearest roomPos. It returns false when the tile
        /// isn't a Bezier, the curve is farther than 6 room units away, or an existing anchor
        /// already lies within 6 units.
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

            // Same mapping as in TryHitBezierHandleScreen but stopping at room space, without the
            // draw offset or screen transform.
            Vector2 Transform(Vector2 local)
            {
                Vector2 scaled = new Vector2(local.X * scaleX, local.Y * scaleY);
                Vector2 rotated = Rotate(scaled - centerLocal, rotation) + centerLocal;
                return tileTopLeft + rotated;
            }

            float bestDist = float.MaxValue;
            int bestSegment = -1;
            Vector2 bestWorld = Vector2.Zero;

            for (int i = 0; i < tile.BezierPoints.Count; i++)
            {
                BezierPoint a = tile.BezierPoints[i];
                // The modulo closes the loop, so the last point connects back to the first. With a
                // single point, that segment starts and ends at the same point.
                BezierPoint b = tile.BezierPoints[(i + 1) % tile.BezierPoints.Count];

                Vector2 a0 = Transform(a.Position);
                Vector2 a1 = Transform(a.HandleOut);
                Vector2 b0 = Transform(b.HandleIn);
                Vector2 b1 = Transform(b.Position);

                // Each segment is sampled at 25 evenly spaced t values, including both ends, so
                // the nearest sample approximates the nearest curve position. With 24 steps, t
                // advances by 1/24 ≈ 0.042.
                const int Steps = 24;
                for (int s = 0; s <= Steps; s++)
                {
                    float t = s / (float)Steps;
                    Vector2 p = EvaluateCubic(a0, a1, b0, b1, t);
                    float d = Vector2.DistanceSquared(p, roomPos);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestSegment = i;
                        bestWorld = p;
                    }
                }
            }

            // bestSegment stays -1 only when the tile has no points. Distances are compared
            // squared, so 6f * 6f means a 6-unit radius.
            if (bestSegment < 0 || bestDist > 6f * 6f)
            {
                return false;
            }

            // This rejects clicks on or near an existing anchor, so a click meant to select or
            // drag a point doesn't also add one.
            foreach (BezierPoint existing in tile.BezierPoints)
            {
                if (Vector2.DistanceSquared(Transform(existing.Position), roomPos) <= 6f * 6f)
                {
                    return false;
                }
            }

            Vector2 local = WorldToBezierLocal(tile, bestWorld);
            local = new Vector2(
                MathHelper.Clamp(local.X, 0, tile.ShapeWidth),
                MathHelper.Clamp(local.Y, 0, tile.ShapeHeight));

            // The new point's handles sit on its position, which makes the inserted joint sharp
            // until its handles are dragged out.
            var newPoint = new BezierPoint { Position = local, HandleIn = local, HandleOut = local };
            // Inserting after bestSegment puts the point between that segment's two ends. For the
            // wrap-around segment, this index equals Count and the point is appended, which is
            // still between the last and first points.
            tile.BezierPoints.Insert(bestSegment + 1, newPoint);
            _selectedBezierPointIndex = bestSegment + 1;
            return true;
        }

        /// <summary>
        /// Draws the selected sprite at its native pixel size from the shared tiles texture.
        /// Nothing is drawn when no sprite is selected.
        /// </summary>
        private void DrawTilePreview(Vector2 pos, Color color)
        {
            if (_editorSelectedSprite == null)
            {
                return;
            }

            SpriteDefinition sprite = _editorSelectedSprite;
            var dest = new Rectangle((int)pos.X, (int)pos.Y, sprite.Width, sprite.Height);
            _spriteBatch.Draw(GetTextureOrThrow("Textures/tiles"), dest, sprite.SourceRect, color);
        }

        /// <summary>
        /// CreatePlacementTile returns null when the Sprite tool has no sprite selected, and in
        /// that case nothing is added to the room.
        /// </summary>
        private void PlaceTileAt(Room room, Vector2 pos)
        {
            TileInstance tile = CreatePlacementTile(pos, true);
            if (tile == null)
            {
                return;
            }

            room.Map.AddTile(tile);
        }

        /// <summary>
        /// Builds a new tile for the current tool at the truncated integer position. When
        /// updateSelectionState is false, the selected Bezier point index is left unchanged, so a
        /// caller can build a tile without changing editor state.
        /// </summary>
        private TileInstance CreatePlacementTile(Vector2 pos, bool updateSelectionState)
        {
            int px = (int)pos.X;
            int py = (int)pos.Y;
            // Light tiles always go on layer 4 regardless of the active editor layer. All other
            // tools use _editorLayer.
            int placeLayer = _editorTileTool == EditorTileTool.Light ? 4 : _editorLayer;

            if (_editorTileTool == EditorTileTool.Video)
            {
                // If no video file is found near the program, the path falls back to
                // DefaultVideoPathForTesting.
                string videoPath = GetDefaultVideoPath() ?? DefaultVideoPathForTesting;
                int videoWidth = _data.Settings.TileSize;
                int videoHeight = _data.Settings.TileSize;
                // The video starts as a square tile of TileSize and takes the video's own
                // dimensions only when the service exists and reports a positive width and height.
                if (_videoPlaybackService != null &&
                    _videoPlaybackService.TryGetVideoSize(videoPath, out Point videoSize) &&
                    videoSize.X > 0 &&
                    videoSize.Y > 0)
                {
                    videoWidth = videoSize.X;
                    videoHeight = videoSize.Y;
                }

                return new TileInstance(string.Empty, px, py, placeLayer, 0, 0, 0, 0, 0, 0, 0f)
                {
                    Kind = TileKind.Video,
                    VideoPath = videoPath,
                    VideoLoop = true,
                    ShapeWidth = videoWidth,
                    ShapeHeight = videoHeight,
                    VideoPlaylist = VideoPlaylistData.FromLegacy(videoPath, true)
                };
            }

            if (_editorTileTool == EditorTileTool.Sprite)
            {
                if (_editorSelectedSprite == null)
                {
                    return null;
                }

                return new TileInstance(_editorSelectedSprite.Name, px, py, placeLayer, 0, 0, 0, 0, 0, 0, 0f);
            }
            var tile = new TileInstance(string.Empty, px, py, placeLayer, 0, 0, 0, 0, 0, 0, 0f);

            tile.Kind = _editorTileTool switch
            {
                EditorTileTool.Rect => TileKind.Rect,
                EditorTileTool.Ellipse => TileKind.Ellipse,
                EditorTileTool.Bezier => TileKind.Bezier,
                EditorTileTool.Water => TileKind.Water,
                EditorTileTool.Climbable => TileKind.Climbable,
                EditorTileTool.Horizon => TileKind.Horizon,
                EditorTileTool.Light => TileKind.Rect,
                EditorTileTool.Video => TileKind.Video,
                _ => TileKind.Rect
            };

            // Bezier tiles start at 128×128 shape units, lights at 8×8, and every other kind at
            // one TileSize square.
            tile.ShapeWidth = _editorTileTool == EditorTileTool.Bezier ? 128 : (_editorTileTool == EditorTileTool.Light ? 8 : _data.Settings.TileSize);
            tile.ShapeHeight = _editorTileTool == EditorTileTool.Bezier ? 128 : (_editorTileTool == EditorTileTool.Light ? 8 : _data.Settings.TileSize);
            tile.FillColor = _editorTileTool switch
            {
                EditorTileTool.Water => new Color(40, 120, 200, 70),
                EditorTileTool.Climbable => new Color(160, 110, 200, 90),
                EditorTileTool.Horizon => new Color(90, 110, 120, 255),
                EditorTileTool.Light => new Color(255, 245, 210, 255),
                _ => Color.White
            };
            tile.StrokeColor = null;

            // Light uses the Rect kind, so its light-specific settings are applied later by
            // checking the tool rather than the kind.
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
            if (tile.Kind == TileKind.Horizon)
            {
                tile.HorizonSeed = 1;
                tile.HorizonFlatness = 20;
                tile.HorizonRoughness = 50;
                tile.HorizonCrevices = 0;
            }

            if (_editorTileTool == EditorTileTool.Light)
            {
                tile.IsDynamicLight = true;
                tile.IsDynamicLightSource = true;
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
        /// Searches for the asset first under the program's base directory, then under the current
        /// working directory. The result of the last search is returned, so it may be null or empty
        /// when nothing is found.
        /// </summary>
        private static string GetDefaultVideoPath()
        {
            string withCwd = FindTestVideoPath(AppContext.BaseDirectory);
            if (!string.IsNullOrEmpty(withCwd))
            {
                return withCwd;
            }

            // AppContext.BaseDirectory normally ends with a directory separator while
            // CurrentDirectory does not, so the trailing separator is trimmed before comparing.
            // This avoids searching the same folder twice.
            if (!string.IsNullOrEmpty(Environment.CurrentDirectory) &&
                Environment.CurrentDirectory != AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                withCwd = FindTestVideoPath(Environment.CurrentDirectory);
            }

            return withCwd;
        }
    }
}
