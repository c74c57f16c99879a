/*
 * Renders and edits parts of the room editor inside the partial Take1Game class: a details panel
 * for the selected tile group with an inline name editor, gizmo handles and glyphs drawn by
 * stretching a single pixel texture, and a layer indicator. Small static helpers step through skew
 * easings, shift tile colours and strokes, resize shapes, and do rotation and cubic Bezier math. A
 * placement drag starts with BeginPlacementDrag and is previewed each frame by
 * DrawPlacementDragPreview. HandlePlacementDrag ends it by placing and saving on left release or
 * by cancelling, and CancelPlacementDrag resets the shared drag fields. Most drawing returns early
 * when _pixel is null, and all of it writes through _spriteBatch, so it must run between that
 * batch's Begin and End.
 */
using System;
using System.Linq;
using System.Text.Json;
using FFmpeg.AutoGen;
using Selvador.Entities;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Selvador
{
    public partial class Take1Game
    {
        // -----------------------------------------------------------------
        // Group info panel
        // -----------------------------------------------------------------

        private void DrawGroupInfo(Room room, Rectangle panelRect, TileInfoPanelLayout layout)
        {
            // Draws nothing when no group is selected. Rows start 10 px below the panel header:
            // first a 20 px name row, then the tile count, nested group count and room id, each 14
            // px below the last.
            if (_selectedGroup == null)
                return;

            int y = layout.HeaderRect.Bottom + 10;

            string nameToShow = _groupNameEditing ? _groupNameText : _selectedGroup.Name;

            Rectangle nameRect = new(panelRect.X + 8, y, panelRect.Width - 16, 18);
            // While editing, the typed buffer is shown in an outlined box; otherwise the group's
            // stored name is shown with a "Name:" prefix.
            if (_groupNameEditing)
            {
                DrawRectOutline(nameRect, Color.White * 0.8f);
                DrawEditorText(nameToShow, new Vector2(nameRect.X + 2, nameRect.Y + 2), Color.White);

                // Draw blinking caret at the end of the text.
                if (_currentGameTime != null)
                {
                    // The timer only advances while this code runs with a current game time, and
                    // it wraps at 1 second. The caret shows in the first half of each second and
                    // hides in the second half; e.g. a timer of 0.7 gives 1.4 % 2 = 1.4, so the
                    // caret is hidden.
                    _groupNameCaretBlinkTimer += (float)_currentGameTime.ElapsedGameTime.TotalSeconds;
                    if (_groupNameCaretBlinkTimer >= 1f) _groupNameCaretBlinkTimer -= 1f;
                    bool showCaret = (_groupNameCaretBlinkTimer / 0.5f) % 2 < 1f;
                    if (showCaret)
                    {
                        // The caret index is capped at the text length so Substring cannot run
                        // past the end. The measured width of the text before the caret sets the
                        // caret's x, and no caret is drawn if measuring fails.
                        string textBeforeCaret = _groupNameText.Substring(0, Math.Min(_groupNameCaretPosition, _groupNameText.Length));
                        if (TryMeasureEditorText(textBeforeCaret, out Point caretSize))
                        {
                            int caretX = nameRect.X + 2 + caretSize.X;
                            _spriteBatch.Draw(_pixel!, new Rectangle(caretX, nameRect.Y + 2, 1, 14), Color.White);
                        }
                    }
                }
            }
            else
            {
                DrawEditorText($"Name: {nameToShow}", new Vector2(nameRect.X, nameRect.Y), Color.White);
            }
            y += 20;

            // The tile count comes from GetAllTilesFromGroup, while the nested group count is only
            // the length of this group's own NestedGroups list.
            var allTiles = GetAllTilesFromGroup(_selectedGroup);
            string tilesLabel = $"Tiles: {allTiles.Count}";
            DrawEditorText(tilesLabel, new Vector2(panelRect.X + 8, y), Color.White);
            y += 14;
            string nestedLabel = $"Nested groups: {_selectedGroup.NestedGroups.Count}";
            DrawEditorText(nestedLabel, new Vector2(panelRect.X + 8, y), Color.White);
            y += 14;
            DrawEditorText($"Room: {room.Id}", new Vector2(panelRect.X + 8, y), Color.White);
        }

        // -----------------------------------------------------------------
        // Skew / attribute adjustment helpers
        // -----------------------------------------------------------------

        private static string GetSkewEasingLabel(TileSkewEasing easing)
        {
            // Maps each easing to its display label; any value not listed falls back to "Linear".
            return easing switch
            {
                TileSkewEasing.Linear => "Linear",
                TileSkewEasing.Linear2 => "Linear 2px",
                TileSkewEasing.Linear3 => "Linear 3px",
                TileSkewEasing.Linear4 => "Linear 4px",
                TileSkewEasing.Linear5 => "Linear 5px",
                TileSkewEasing.Linear6 => "Linear 6px",
                TileSkewEasing.Linear8 => "Linear 8px",
                TileSkewEasing.Linear10 => "Linear 10px",
                TileSkewEasing.Logarithmic => "Logarithmic",
                TileSkewEasing.EaseIn => "Ease In",
                TileSkewEasing.EaseOut => "Ease Out",
                TileSkewEasing.EaseInOut => "Ease In/Out",
                _ => "Linear"
            };
        }

        /// <summary>
        /// Steps forward through the cycle Linear, 2, 3, 4, 5, 6, 8 and 10 px, Logarithmic, Ease
        /// In, Ease Out, Ease In/Out. EaseInOut and any unlisted value reach the default arm and
        /// wrap to Linear.
        /// </summary>
        private static TileSkewEasing NextSkewEasing(TileSkewEasing easing)
        {
            return easing switch
            {
                TileSkewEasing.Linear => TileSkewEasing.Linear2,
                TileSkewEasing.Linear2 => TileSkewEasing.Linear3,
                TileSkewEasing.Linear3 => TileSkewEasing.Linear4,
                TileSkewEasing.Linear4 => TileSkewEasing.Linear5,
                TileSkewEasing.Linear5 => TileSkewEasing.Linear6,
                TileSkewEasing.Linear6 => TileSkewEasing.Linear8,
                TileSkewEasing.Linear8 => TileSkewEasing.Linear10,
                TileSkewEasing.Linear10 => TileSkewEasing.Logarithmic,
                TileSkewEasing.Logarithmic => TileSkewEasing.EaseIn,
                TileSkewEasing.EaseIn => TileSkewEasing.EaseOut,
                TileSkewEasing.EaseOut => TileSkewEasing.EaseInOut,
                _ => TileSkewEasing.Linear
            };
        }

        /// <summary>
        /// The exact reverse of NextSkewEasing, so Linear wraps back to EaseInOut; unlisted values
        /// map to Linear.
        /// </summary>
        private static TileSkewEasing PreviousSkewEasing(TileSkewEasing easing)
        {
            return easing switch
            {
                TileSkewEasing.Linear => TileSkewEasing.EaseInOut,
                TileSkewEasing.Linear2 => TileSkewEasing.Linear,
                TileSkewEasing.Linear3 => TileSkewEasing.Linear2,
                TileSkewEasing.Linear4 => TileSkewEasing.Linear3,
                TileSkewEasing.Linear5 => TileSkewEasing.Linear4,
                TileSkewEasing.Linear6 => TileSkewEasing.Linear5,
                TileSkewEasing.Linear8 => TileSkewEasing.Linear6,
                TileSkewEasing.Linear10 => TileSkewEasing.Linear8,
                TileSkewEasing.Logarithmic => TileSkewEasing.Linear10,
                TileSkewEasing.EaseIn => TileSkewEasing.Logarithmic,
                TileSkewEasing.EaseOut => TileSkewEasing.EaseIn,
                TileSkewEasing.EaseInOut => TileSkewEasing.EaseOut,
                _ => TileSkewEasing.Linear
            };
        }

        /// <summary>
        /// Always reports a change, because the fill colour is not nullable and is always
        /// rewritten.
        /// </summary>
        private static bool AdjustFillColor(TileInstance tile, int dr, int dg, int db, int da)
        {
            tile.FillColor = AdjustColor(tile.FillColor, dr, dg, db, da);
            return true;
        }

        /// <summary>
        /// Returns false and leaves the tile untouched when it has no stroke, so adjusting the
        /// colour never creates a stroke; ToggleStroke does that.
        /// </summary>
        private static bool AdjustStrokeColor(TileInstance tile, int dr, int dg, int db, int da)
        {
            if (!tile.StrokeColor.HasValue)
                return false;
            tile.StrokeColor = AdjustColor(tile.StrokeColor.Value, dr, dg, db, da);
            return true;
        }

        /// <summary>
        /// Returns true only when the stroke state actually changes. Enabling starts from opaque
        /// white, and disabling sets the colour to null. A request that matches the current state
        /// returns false.
        /// </summary>
        private static bool ToggleStroke(TileInstance tile, bool enabled)
        {
            if (enabled && !tile.StrokeColor.HasValue)
            {
                tile.StrokeColor = new Color(255, 255, 255, 255);
                return true;
            }
            if (!enabled && tile.StrokeColor.HasValue)
            {
                tile.StrokeColor = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a signed delta to each channel and passes the sum through ClampToByte. MonoGame's int
        /// Color constructor also keeps each channel within 0 to 255.
        /// </summary>
        private static Color AdjustColor(Color color, int dr, int dg, int db, int da)
        {
            int r = ClampToByte(color.R + dr);
            int g = ClampToByte(color.G + dg);
            int b = ClampToByte(color.B + db);
            int a = ClampToByte(color.A + da);
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Changes the shape width / height (used by arrow keys when a background is selected).
        /// For bezier backgrounds the control points are scaled to match the new bounding box
        /// (same approach as the mouse-resize gesture).
        /// </summary>
        private bool AdjustShapeSize(TileInstance tile, int dx, int dy)
        {
            // Each dimension has a floor of 1. If neither dimension changes (e.g. width 1 with dx
            // -3 and dy 0), nothing is touched and false is returned.
            int newW = Math.Max(1, tile.ShapeWidth + dx);
            int newH = Math.Max(1, tile.ShapeHeight + dy);
            if (newW == tile.ShapeWidth && newH == tile.ShapeHeight)
                return false;

            // Bezier points and handles are scaled by the ratio of new size to old size before the
            // new size is stored, so the curve stretches to fill the new box. For example, a width
            // going from 10 to 15 gives sx 1.5, and a point at x 4 moves to x 6. The positive-size
            // check keeps the divisions away from zero.
            if (tile.Kind == TileKind.Bezier && tile.ShapeWidth > 0 && tile.ShapeHeight > 0)
            {
                float sx = (float)newW / tile.ShapeWidth;
                float sy = (float)newH / tile.ShapeHeight;
                foreach (var pt in tile.BezierPoints)
                {
                    pt.Position = new Vector2(pt.Position.X * sx, pt.Position.Y * sy);
                    pt.HandleIn = new Vector2(pt.HandleIn.X * sx, pt.HandleIn.Y * sy);
                    pt.HandleOut = new Vector2(pt.HandleOut.X * sx, pt.HandleOut.Y * sy);
                }
            }

            tile.ShapeWidth = newW;
            tile.ShapeHeight = newH;
            return true;
        }

        // -----------------------------------------------------------------
        // Skew gizmo drawing helpers
        // -----------------------------------------------------------------

        private void DrawHandleRect(Vector2 pos, Color color, bool selected)
        {
            // Draws in world space, 4 px square (6 px when selected), centred on pos. For example,
            // a selected handle at pos (10,10) gives the rect (7,7,6,6) with a white world-space
            // outline.
            if (_pixel == null)
                return;
            int size = selected ? 6 : 4;
            var rect = new Rectangle((int)(pos.X - size / 2), (int)(pos.Y - size / 2), size, size);
            _spriteBatch.Draw(_pixel, rect, color);
            if (selected)
                DrawWorldRectOutline(rect, Color.White);
        }

        /// <summary>Draws a handle in screen space, remaining permanent after camera movement.</summary>
        private void DrawHandleRectScreen(Vector2 pos, Color color, bool selected, Point mousePos)
        {
            // Uses the same layout as DrawHandleRect but is larger, at 8 or 10 px. It is outlined
            // with the screen-space DrawRectOutline and adds the red hover dot when the mouse is
            // inside.
            if (_pixel == null) return;
            int size = selected ? 10 : 8;
            var rect = new Rectangle((int)(pos.X - size / 2), (int)(pos.Y - size / 2), size, size);
            _spriteBatch.Draw(_pixel, rect, color);
            if (selected) DrawRectOutline(rect, Color.White);
            DrawHandleHoverIndicator(rect, mousePos);
        }


        /// <summary>
        /// Stretches the 1-pixel texture to the segment's length and rotates it to the segment's
        /// angle. The origin (0, 0.5) centres the thickness from GetWorldLineThickness on the line.
        /// Segments shorter than 0.001 are skipped.
        /// </summary>
        private void DrawLine(Vector2 start, Vector2 end, Color color)
        {
            if (_pixel == null)
                return;
            var diff = end - start;
            float length = diff.Length();
            if (length < 0.001f)
                return;
            float angle = MathF.Atan2(diff.Y, diff.X);
            float thickness = GetWorldLineThickness();
            _spriteBatch.Draw(_pixel, start, null, color, angle, new Vector2(0, 0.5f), new Vector2(length, thickness), SpriteEffects.None, 0f);
        }

        /// <summary>Thin single-pixel line for screen-space draws; independent of camera zoom.</summary>
        private void DrawLineScreen(Vector2 start, Vector2 end, Color color)
        {
            // Uses the same stretch-and-rotate approach as DrawLine, except that the thickness is
            // fixed at 1 instead of coming from GetWorldLineThickness.
            if (_pixel == null) return;
            var diff = end - start;
            float length = diff.Length();
            if (length < 0.001f) return;
            float angle = MathF.Atan2(diff.Y, diff.X);
            _spriteBatch.Draw(_pixel, start, null, color, angle, new Vector2(0, 0.5f), new Vector2(length, 1f), SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Draws a red pixel-center indicator when the mouse hovers over a skew handle.
        /// </summary>
        private void DrawHandleHoverIndicator(Rectangle rect, Point mousePos)
        {
            // Draws a 2x2 dot at the rect centre. For an 8 px rect at (0,0) the centre is (4,4),
            // so the dot covers (3,3) to (4,4). mousePos must be in the same coordinate space as
            // rect.
            if (_pixel == null)
                return;
            if (!rect.Contains(mousePos))
                return;
            int cx = rect.X + rect.Width / 2;
            int cy = rect.Y + rect.Height / 2;
            var centerRect = new Rectangle(cx - 1, cy - 1, 2, 2);
            _spriteBatch.Draw(_pixel, centerRect, Color.Red);
        }

        /// <summary>
        /// Rasterises the circle pixel by pixel, with one draw per pixel and a radius of half the
        /// rect width. An 8 px rect gives radius 4 and checks 81 pixels per pass. The second pass
        /// overlays a ring where the distance is above radius minus 1.5, here between 2.5 and 4.
        /// </summary>
        private void DrawRotationHandleCircle(Rectangle rect)
        {
            if (_pixel == null)
                return;
            int cx = rect.X + rect.Width / 2;
            int cy = rect.Y + rect.Height / 2;
            int radius = rect.Width / 2;

            // Fill inner circle with a steel-blue tint
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                    if (MathF.Sqrt(dx * dx + dy * dy) <= radius)
                        _spriteBatch.Draw(_pixel, new Rectangle(cx + dx, cy + dy, 1, 1), Color.CornflowerBlue);

            // Bright outer edge to distinguish the handle
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    float d = MathF.Sqrt(dx * dx + dy * dy);
                    if (d > radius - 1.5f && d <= radius)
                        _spriteBatch.Draw(_pixel, new Rectangle(cx + dx, cy + dy, 1, 1), Color.White * 0.6f);
                }
        }

        /// <summary>
        /// Draws four small orange squares near the corners of the handle rect to indicate
        /// uniform-tiling mode is active.
        /// </summary>
        private void DrawTilingHandleDots(Rectangle rect)
        {
            // Each 2x2 dot sits 1 px inside a corner. For an 8x8 rect at (0,0) the dots start at
            // (1,1), (5,1), (1,5) and (5,5).
            if (_pixel == null)
                return;
            const int dotSize = 2;
            const int margin = 1;
            // Corner positions of the inner dot sub-rectangles
            int ox = rect.X + margin;
            int oy = rect.Y + margin;
            int ex = rect.Right - margin - dotSize;
            int ey = rect.Y + margin;
            int fx = rect.X + margin;
            int fy = rect.Bottom - margin - dotSize;
            int gx = rect.Right - margin - dotSize;
            int gy = rect.Bottom - margin - dotSize;

            _spriteBatch.Draw(_pixel, new Rectangle(ox, oy, dotSize, dotSize), Color.Orange);
            _spriteBatch.Draw(_pixel, new Rectangle(ex, ey, dotSize, dotSize), Color.Orange);
            _spriteBatch.Draw(_pixel, new Rectangle(fx, fy, dotSize, dotSize), Color.Orange);
            _spriteBatch.Draw(_pixel, new Rectangle(gx, gy, dotSize, dotSize), Color.Orange);
        }

        /// <summary>
        /// The diamond's vertices sit at the midpoints of the rect's edges. The edges are drawn
        /// through DrawLine, so their thickness follows the world line thickness, and a 2x2 dot
        /// marks the centre.
        /// </summary>
        private void DrawSkewHandleDiamond(Rectangle rect)
        {
            if (_pixel == null)
                return;
            // Draw a rough diamond by drawing a few short lines between the vertices.
            var center = new Vector2(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);
            // Diamond vertices.
            var v2 = new Vector2(center.X, rect.Y);
            var v3 = new Vector2(rect.Right, center.Y);
            var v4 = new Vector2(center.X, rect.Bottom);
            var v5 = new Vector2(rect.X, center.Y);
            var color = Color.MediumPurple;
            // Draw edges as thin lines.
            DrawLine(v2, v3, color);
            DrawLine(v3, v4, color);
            DrawLine(v4, v5, color);
            DrawLine(v5, v2, color);
			_spriteBatch.Draw(_pixel, new Rectangle((int)center.X - 1, (int)center.Y - 1, 2, 2), color);
        }

        /// <summary>
        /// Draws a horizontal double-arrow (⇔) when <paramref name="horizontal"/> is true, or a
        /// vertical double-arrow (⇅) when it is false, using LightGray lines (LightGreen when flipped).
        /// </summary>
        private void DrawFlipHandle(Rectangle rect, bool horizontal, bool isFlipped)
        {
            // The shaft runs 2 px inside the rect edges. Each arrowhead is two lines from the tip
            // to points 2 px back and 2 px to either side. The outline uses the same colour at 60
            // % opacity.
            if (_pixel == null)
                return;
            int cx = rect.X + rect.Width / 2;
            int cy = rect.Y + rect.Height / 2;
            Color c = isFlipped ? Color.LightGreen : Color.LightGray;
            if (horizontal)
            {
                // Horizontal shaft
                DrawLine(new Vector2(rect.X + 2, cy), new Vector2(rect.Right - 2, cy), c);
                // Right arrowhead
                DrawLine(new Vector2(rect.Right - 4, cy - 2), new Vector2(rect.Right - 2, cy), c);
                DrawLine(new Vector2(rect.Right - 4, cy + 2), new Vector2(rect.Right - 2, cy), c);
                // Left arrowhead
                DrawLine(new Vector2(rect.X + 2, cy), new Vector2(rect.X + 4, cy - 2), c);
                DrawLine(new Vector2(rect.X + 2, cy), new Vector2(rect.X + 4, cy + 2), c);
            }
            else
            {
                // Vertical shaft
                DrawLine(new Vector2(cx, rect.Y + 2), new Vector2(cx, rect.Bottom - 2), c);
                // Bottom arrowhead
                DrawLine(new Vector2(cx - 2, rect.Bottom - 4), new Vector2(cx, rect.Bottom - 2), c);
                DrawLine(new Vector2(cx + 2, rect.Bottom - 4), new Vector2(cx, rect.Bottom - 2), c);
                // Top arrowhead
                DrawLine(new Vector2(cx, rect.Y + 2), new Vector2(cx - 2, rect.Y + 4), c);
                DrawLine(new Vector2(cx, rect.Y + 2), new Vector2(cx + 2, rect.Y + 4), c);
            }
            DrawWorldRectOutline(rect, c * 0.6f);
        }

        /// <summary>
        /// Standard 2D rotation by an angle in radians. For example, rotating (1,0) by π/2 gives
        /// (0,1), which turns clockwise in y-down screen space.
        /// </summary>
        private static Vector2 Rotate(Vector2 v, float rotation)
        {
            float cos = MathF.Cos(rotation);
            float sin = MathF.Sin(rotation);
            return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }

        /// <summary>
        /// Bernstein form of a cubic Bezier: t 0 gives p0, t 1 gives p3, and t 0.5 gives (p0 + 3p1
        /// + 3p2 + p3) / 8. In general the curve does not pass through p1 and p2.
        /// </summary>
        private static Vector2 EvaluateCubic(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            float u = 1 - t;
            float tt = t * t;
            float uu = u * u;
            float uuu = uu * u;
            float ttt = tt * t;
            return uuu * p0 + 3 * uu * t * p1 + 3 * u * tt * p2 + ttt * p3;
        }

        /// <summary>
        /// Five 20 px boxes with 6 px gaps span 124 px, so starting 132 px from the virtual right
        /// edge leaves an 8 px margin. Box i is filled yellow when i equals _editorLayer, so values
        /// outside 1 to 5 highlight no box.
        /// </summary>
        private void DrawLayerIndicator()
        {
            if (_pixel == null)
                return;
            int x = _vr.VirtualWidth - 132;
            int y = 22;
            int size = 20;
            int gap = 6;
            for (int i = 1; i <= 5; i++)
            {
                var rect = new Rectangle(x + (i - 1) * (size + gap), y, size, size);
                var fill = (i == _editorLayer) ? Color.Yellow : Color.Black * 0.6f;
                _spriteBatch.Draw(_pixel, rect, fill);
                DrawRectOutline(rect, Color.White);
            }
        }

        private void DrawPlacementDragPreview(Room room, Vector2 editorPos)
        {
            // The preview uses the same editor-to-room conversion that HandlePlacementDrag applies
            // on release, so the preview matches where the drop lands.
            var roomPos = EditorToRoomPosition(editorPos);
            switch (_placementDragKind)
            {
                case PlacementDragKind.Tile:
                    if (_tilemapRenderer == null)
                        return;
                    // Without a dragged tile, a new one is built by CreatePlacementTile on every
                    // frame. Its position is overwritten either way, and it is drawn at 70 %
                    // opacity with outline and wireframe at the room's draw offset.
                    var tile = _placementDragTile ?? CreatePlacementTile(roomPos, updateSelectionState: false);
                    if (tile == null)
                        return;
                    tile.X = roomPos.X;
                    tile.Y = roomPos.Y;
                    var roomOffset = GetRoomDrawOffset(room);
                    _tilemapRenderer.DrawTile(_spriteBatch, tile, roomOffset, Color.White * 0.7f, withBorder: true, drawDynamicLightGlyph: true);
                    break;
                case PlacementDragKind.Item:
                    DrawItemPreview(editorPos, Color.White * 0.7f);
                    break;
                case PlacementDragKind.AnimatedEntity:
                    DrawAnimatedEntityPreview(editorPos, Color.White * 0.7f);
                    break;
            }
        }

        /// <summary>
        /// Draws only AnimatedEntity instances whose RoomId matches the room, skipping every other
        /// entity type.
        /// </summary>
        private void DrawAnimatedEntities(SpriteBatch spriteBatch, Room room)
        {
            foreach (var financialEntity in room.Entities.Where(e => e.RoomId == room.Id))
            {
                if (financialEntity is AnimatedEntity ae)
                    ae.Draw(spriteBatch);
            }
        }

        /// <summary>
        /// Draws animated entities offset by the given vector. Used to render entities
        /// for adjacent rooms in full-room-adjacent camera mode.
        /// </summary>
        private void DrawAnimatedEntities(SpriteBatch spriteBatch, Room room, Vector2 offset, Color color)
        {
            // The entity's Position is shifted only for this draw and then restored, so the offset
            // does not carry over into later logic or frames. For example, a position of (100,50)
            // with an offset of (320,0) draws at (420,50).
            foreach (var financialEntity in room.Entities.Where(e => e.RoomId == room.Id))
            {
                if (financialEntity is AnimatedEntity ae)
                {
                    var original = ae.Position;
                    ae.Position = new Vector2(original.X + offset.X, original.Y + offset.Y);
                    ae.Draw(spriteBatch, color);
                    ae.Position = original;
                }
            }
        }

        /// <summary>
        /// Advances every visible AnimatedEntity in every room by the frame's elapsed seconds.
        /// Hidden entities stay frozen, and a null world does nothing.
        /// </summary>
        private void UpdateAnimatedEntities(
            WorldManager world,
            GameTime gameTime
        )
        {
            if (world == null)
                return;

            float deltaSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;

            foreach (var financialEntity in world.AllEntities())
            {
                if (financialEntity is AnimatedEntity ae && ae.Visible)
                    ae.Update(deltaSeconds);
            }
        }

        /// <summary>
        /// Only records the drag state, which HandlePlacementDrag later resolves. A null tile makes
        /// the preview and the placement build their own tile.
        /// </summary>
        private void BeginPlacementDrag(PlacementDragKind kind, TileInstance? tile)
        {
            _placementDragActive = true;
            _placementDragKind = kind;
            _placementDragTile = tile;
        }

        /// <summary>
        /// Also ends any animated entity preview drag, so every path that ends a drag clears that
        /// editor's preview as well.
        /// </summary>
        private void CancelPlacementDrag()
        {
            _placementDragActive = false;
            _placementDragKind = PlacementDragKind.None;
            _placementDragTile = null;
            _animatedEntityEditor?.EndPreviewDrag();
        }

        /// <summary>
        /// Returns true on every frame a drag is active, so the caller can treat the mouse as
        /// consumed even when nothing changes; false means no drag is in progress. Presses and
        /// releases are detected by comparing with _prevMouseState.
        /// </summary>
        private bool HandlePlacementDrag(Room room, MouseState mouse)
        {
            // If we're currently dragging a placement preview...
            if (_placementDragActive)
            {
                // Cancel the placement if user right-clicks
                if (mouse.RightButton == ButtonState.Pressed && _prevMouseState.RightButton == ButtonState.Released)
                {
                    // The right-click edge is checked first, so it cancels the drag even if the
                    // left button is released in the same frame.
                    CancelPlacementDrag();
                    return true;
                }
                // Cancel the placement if user releases LMB while overlaying editor UI
                if (_prevMouseState.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released)
                {
                    // A release over editor UI cancels instead of placing. A release outside the
                    // room places nothing, but the drag still ends below.
                    if (TryGetMouseVirtualPosition(mouse, out var virtualPosition) && IsMouseOverEditorUI(virtualPosition))
                    {
                        CancelPlacementDrag();
                        return true;
                    }
                    // Place if LMB released and over the camera
                    if (TryGetMouseWorldPosition(mouse, room, out var placementWorldPos) && TryGetPositionInRoom(room, placementWorldPos, out var placementEditorPos))
                    {
                        // Each placed kind sets _editorDirty, saves the room with a backup and
                        // then clears the flag, so every successful drop is saved.
                        var roomPos = EditorToRoomPosition(placementEditorPos);
                        switch (_placementDragKind)
                        {
                            case PlacementDragKind.Tile:
                                // A prebuilt tile is added directly and becomes the only
                                // selection, clearing the item, entity and selection-stack state.
                                // Without one, PlaceTileAt builds and adds the tile.
                                if (_placementDragTile != null)
                                {
                                    _placementDragTile.X = roomPos.X;
                                    _placementDragTile.Y = roomPos.Y;
                                    room.Map.AddTile(_placementDragTile);
                                    _selectedTile = _placementDragTile;
                                    _selectedItem = null;
                                    _selectedAnimatedEntity = null;
                                    _selectionStack.Clear();
                                    _selectionStackIndex = 0;
                                }
                                else
                                {
                                    PlaceTileAt(room, roomPos);
                                }
                                _editorDirty = true;
                                SaveCurrentRoomMap(room, recordMapUndo: true);
                                _editorDirty = false;
                                break;
                            case PlacementDragKind.Item:
                                PlaceItemAt(room, roomPos);
                                _editorDirty = true;
                                SaveCurrentRoomMap(room, recordMapUndo: true);
                                _editorDirty = false;
                                break;
                            case PlacementDragKind.AnimatedEntity:
                                // Animated entities are placed only while the editor is in place
                                // mode, using its Template. Otherwise nothing is placed or saved.
                                if (_animatedEntityEditor != null && _animatedEntityEditor.PlaceMode)
                                {
                                    PlaceAnimatedEntityAt(room, roomPos, _animatedEntityEditor.Template);
                                    _editorDirty = true;
                                    SaveCurrentRoomMap(room, recordMapUndo: true);
                                    _editorDirty = false;
                                }
                                break;
                        }
                    }
                    // Reached on every left release, whether or not a placement happened.
                    CancelPlacementDrag();
                    return true;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clamps crop region to be within image bounds if they exist.
        /// </summary>
        private void EnsureCropBounds(TileInstance tile, SpriteDefinition sprite)
        {
            // X and Y are clamped first, so width and height are capped by the space left after
            // the clamped origin. For example, with a sprite width of 32, CropX 40 becomes 31 and
            // CropWidth 10 becomes 1. Null fields stay null and count as 0 for the origin. Expects
            // a sprite at least 1 pixel wide and tall, since Math.Clamp throws when its max is
            // below its min.
            int spriteW = sprite.Width;
            int spriteH = sprite.Height;
            if (tile.CropX.HasValue)
                tile.CropX = Math.Clamp(tile.CropX.Value, 0, spriteW - 1);
            if (tile.CropY.HasValue)
                tile.CropY = Math.Clamp(tile.CropY.Value, 0, spriteH - 1);
            if (tile.CropWidth.HasValue)
            {
                int maxW = spriteW - (tile.CropX ?? 0);
                tile.CropWidth = Math.Clamp(tile.CropWidth.Value, 1, maxW);
            }
            if (tile.CropHeight.HasValue)
            {
                int maxH = spriteH - (tile.CropY ?? 0);
                tile.CropHeight = Math.Clamp(tile.CropHeight.Value, 1, maxH);
            }
        }

        // -----------------------------------------------------------------
        // Multi-Select Helpers
        // -----------------------------------------------------------------

        private bool HasMultiSelection() => _selectedTiles.Count > 1 || _selectedItems.Count > 1 || _selectedAnimatedEntities.Count > 1
            || (_selectedTiles.Count > 0 && (_selectedItems.Count > 0 || _selectedAnimatedEntities.Count > 0))
            || (_selectedItems.Count > 0 && _selectedAnimatedEntities.Count > 0);

        /// <summary>
        /// Totals all three selection lists. HasMultiSelection above is true when any list holds
        /// more than one entry or at least two lists are non-empty, e.g. one tile plus one item; a
        /// single tile alone is not a multi-selection.
        /// </summary>
        private int GetMultiSelectionCount() => _selectedTiles.Count + _selectedItems.Count + _selectedAnimatedEntities.Count;

        /// <summary>
        /// Clears the selections and their drag offset lists together so no offsets outlive their
        /// selection, and also clears the selected group.
        /// </summary>
        private void ClearMultiSelection()
        {
            _selectedTiles.Clear();
            _selectedItems.Clear();
            _selectedAnimatedEntities.Clear();
            _selectedTilesDragOffsets.Clear();
            _selectedItemsDragOffsets.Clear();
            _selectedAnimatedDragOffsets.Clear();
            _selectedGroup = null;
        }
    }
}
