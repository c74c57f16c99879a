/*
 * Holds editor drawing and editing helpers for the game class. It draws a selected group's info
 * panel and small handle glyphs, using a pixel texture stretched into rectangles and lines. It
 * also cycles skew easing modes and adjusts tile colors, stroke and shape size. It runs a
 * placement drag in three steps: BeginPlacementDrag records what is dragged, HandlePlacementDrag
 * reads mouse edges against _prevMouseState each frame and on left release places, saves and
 * resets, and CancelPlacementDrag clears the state. Other parts draw and update animated entities,
 * clamp sprite crop bounds and manage the multi-selection lists. Most drawing helpers return
 * without drawing when _pixel is null.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Entities;
using Selvador.World;

namespace Selvador
{
public partial class Take1Game : Game
    {
    /// <summary>
    /// Stacks rows down the panel: the group name, the tile count from GetAllTilesFromGroup, the
    /// nested group count and the room id. The name shows an outlined edit box with a blinking
    /// caret while editing. It draws nothing when no group is selected.
    /// </summary>
    private void DrawGroupInfo(Room room, Rectangle panelRect, TileInfoPanelLayout layout)
        {
        if (_selectedGroup == null)
            return;

        // Rows start 10 px below the header. The name row then advances 20 px and each count row
        // 14 px.
        int y = layout.HeaderRect.Bottom + 10;

        // Group name (editable)
        string nameText = _groupNameEditing ? _groupNameText : _selectedGroup.Name;
        // The name box spans the panel width less an 8 px margin on each side and is 18 px tall.
        var nameRect = new Rectangle(panelRect.X + 8, y, panelRect.Width - 16, 18);
        if (_groupNameEditing)
            {
            DrawRectOutline(nameRect, Color.White * 0.8f);
            DrawEditorText(nameText, new Vector2(nameRect.X + 2, nameRect.Y + 2), Color.White);

            // Caret blink
            if (_currentGameTime != null)
                {
                // The timer advances only when this draw runs and wraps back into [0, 1), so the
                // blink follows the frames in which the panel is drawn.
                _groupNameCaretBlinkTimer += (float)_currentGameTime.ElapsedGameTime.TotalSeconds;
                if (_groupNameCaretBlinkTimer >= 1f) _groupNameCaretBlinkTimer -= 1f;
                // This gives a one-second cycle with the caret shown in the first half. For
                // example, timer 0.3 gives 0.6, which is below 1, so the caret shows; timer 0.7
                // gives 1.4, so it is hidden.
                bool caretOn = (_groupNameCaretBlinkTimer / 0.5f) % 2f < 1f;
                if (caretOn)
                    {
                    // The caret position is capped at the text length, so a position past the end
                    // still measures the whole string instead of making Substring throw.
                    string beforeCaret = _groupNameText.Substring(0, Math.Min(_groupNameCaretPosition, _groupNameText.Length));
                    // The caret is drawn only when the prefix can be measured. It is a 1x14 bar at
                    // the prefix width plus the same 2 px inset as the text.
                    if (TryMeasureEditorText(beforeCaret, out var caretSize))
                        {
                        int caretX = nameRect.X + 2 + caretSize.X;
                        _spriteBatch.Draw(_pixel, new Rectangle(caretX, nameRect.Y + 2, 1, 14), Color.White);
                        }
                    }
                }
            }
        else
            {
            // Outside editing mode the name is shown with a "Name: " prefix and no outline box.
            DrawEditorText("Name: " + nameText, new Vector2(nameRect.X, nameRect.Y), Color.White);
            }
        y += 20;

        // All tiles within group
        var allTiles = GetAllTilesFromGroup(_selectedGroup);
        DrawEditorText($"Tiles: {allTiles.Count}", new Vector2(panelRect.X + 8, y), Color.White);
        y += 14;

        // Nested groups
        DrawEditorText($"Nested groups: {_selectedGroup.NestedGroups.Count}", new Vector2(panelRect.X + 8, y), Color.White);
        y += 14;

        // Room info
        DrawEditorText($"Room: {room.Id}", new Vector2(panelRect.X + 8, y), Color.White);
        }

    #region Helpers

    /// <summary>
    /// Returns the display label for each easing. Any value not listed, including plain Linear,
    /// falls to "Linear".
    /// </summary>
    private static string GetSkewEasingLabel(TileSkewEasing easing)
        {
        return easing switch
            {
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
    /// Steps forward through a fixed cycle: Linear, Linear2 to Linear6, Linear8, Linear10,
    /// Logarithmic, EaseIn, EaseOut, EaseInOut, then back to Linear. PreviousSkewEasing walks the
    /// same ring backwards, so a new easing value needs an entry in both switches and in
    /// GetSkewEasingLabel to stay in the cycle.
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
            TileSkewEasing.EaseInOut => TileSkewEasing.Linear,
            _ => TileSkewEasing.Linear
            };
        }

    /// <summary>
    /// Steps backward through the ring, so Linear wraps to EaseInOut. Unlisted values go to Linear,
    /// the same as in NextSkewEasing.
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
    /// Always reports a change, even when clamping leaves the color as it was, such as R at 255
    /// with dr +10. The bool return matches AdjustStrokeColor, so callers can handle both the same
    /// way.
    /// </summary>
    private static bool AdjustFillColor(TileInstance tile, int dr, int dg, int db, int da)
        {
        tile.FillColor = AdjustColor(tile.FillColor, dr, dg, db, da);
        return true;
        }

    /// <summary>
    /// Returns false and leaves the tile unchanged when it has no stroke, so color adjustment never
    /// turns a stroke on.
    /// </summary>
    private static bool AdjustStrokeColor(TileInstance tile, int dr, int dg, int db, int da)
        {
        if (!tile.StrokeColor.HasValue)
            return false;
        tile.StrokeColor = AdjustColor(tile.StrokeColor.Value, dr, dg, db, da);
        return true;
        }

    /// <summary>
    /// Enabling sets an opaque white stroke and disabling sets it to null. It returns true only
    /// when the state actually flips, so enabling a tile that already has a stroke keeps its color.
    /// </summary>
    private static bool ToggleStroke(TileInstance tile, bool enabled)
        {
        if (enabled && tile.StrokeColor == null)
            {
            tile.StrokeColor = new Color(255, 255, 255, 255);
            return true;
            }

        if (!enabled && tile.StrokeColor != null)
            {
            tile.StrokeColor = null;
            return true;
            }

        return false;
        }

    /// <summary>
    /// Adds signed deltas to each channel and passes each sum through Clamp before building the new
    /// color.
    /// </summary>
    private static Color AdjustColor(Color color, int dr, int dg, int db, int da)
        {
        return new Color(
            Clamp(color.R + dr),
            Clamp(color.G + dg),
            Clamp(color.B + db),
            Clamp(color.A + da));
        }

    /// <summary>
    /// Changes width and height by the deltas with a floor of 1 on each axis, and returns false
    /// when neither changes, as with width 1 and dx -1. Bezier tiles also have their points and
    /// handles scaled from the local origin so the curve keeps its fit. For example, width 20 to 30
    /// gives scaleX 1.5, so a point at x 10 moves to 15.
    /// </summary>
    private bool AdjustShapeSize(TileInstance tile, int dx, int dy)
        {
        int newWidth = Math.Max(1, tile.ShapeWidth + dx);
        int newHeight = Math.Max(1, tile.ShapeHeight + dy);
        if (newWidth == tile.ShapeWidth && newHeight == tile.ShapeHeight)
            return false;

        // The positive-size checks avoid dividing by zero. A tile with a stored size of 0 still
        // gets its new size, but its points are not rescaled.
        if (tile.Kind == TileKind.Bezier && tile.ShapeWidth > 0 && tile.ShapeHeight > 0)
            {
            float scaleX = newWidth / (float)tile.ShapeWidth;
            float scaleY = newHeight / (float)tile.ShapeHeight;
            foreach (var point in tile.BezierPoints)
                {
                point.Position = new Vector2(point.Position.X * scaleX, point.Position.Y * scaleY);
                point.HandleIn = new Vector2(point.HandleIn.X * scaleX, point.HandleIn.Y * scaleY);
                point.HandleOut = new Vector2(point.HandleOut.X * scaleX, point.HandleOut.Y * scaleY);
                }
            }

        tile.ShapeWidth = newWidth;
        tile.ShapeHeight = newHeight;
        return true;
        }
    /// <summary>
    /// Draws a square handle centred on pos in world space: 4 px, or 6 px with a white world
    /// outline when selected. For example, pos (10,10) at size 6 gives the rectangle (7,7,6,6).
    /// </summary>
    private void DrawHandleRect(Vector2 pos, Color color, bool selected)
        {
        if (_pixel == null)
            return;
        int size = selected ? 6 : 4;
        var rect = new Rectangle((int)(pos.X - size / 2f), (int)(pos.Y - size / 2f), size, size);
        _spriteBatch.Draw(_pixel, rect, color);
        if (selected)
            {
            DrawWorldRectOutline(rect, Color.White);
            }
        }

    /// <summary>
    /// This is the screen-space form, with larger 8 or 10 px squares and a screen outline. It also
    /// adds the red hover dot when the mouse is inside the square.
    /// </summary>
    private void DrawHandleRectScreen(Vector2 pos, Color color, bool selected, Point mousePos)
        {
        if (_pixel == null)
            return;
        int size = selected ? 10 : 8;
        var rect = new Rectangle((int)(pos.X - size / 2f), (int)(pos.Y - size / 2f), size, size);
        _spriteBatch.Draw(_pixel, rect, color);
        if (selected)
            {
            DrawRectOutline(rect, Color.White);
            }
        DrawHandleHoverIndicator(rect, mousePos);
        }

    /// <summary>
    /// Draws a segment by rotating the pixel texture with atan2 and scaling it to the segment
    /// length by GetWorldLineThickness. The origin (0, 0.5) centres the thickness on the line when
    /// the source is one texel tall. Segments under 0.001 long are skipped because they have no
    /// usable angle.
    /// </summary>
    private void DrawLine(Vector2 start, Vector2 end, Color color)
        {
        if (_pixel == null)
            return;
        var edge = end - start;
        float length = edge.Length();
        if (length < 0.001f)
            return;
        float angle = MathF.Atan2(edge.Y, edge.X);
        float thickness = GetWorldLineThickness();
        _spriteBatch.Draw(
            _pixel,
            start,
            null,
            color,
            angle,
            new Vector2(0f, 0.5f),
            new Vector2(length, thickness),
            SpriteEffects.None,
            0f);
        }

    /// <summary>
    /// Works the same as DrawLine but with a fixed thickness of 1 instead of the world thickness,
    /// for lines in screen coordinates.
    /// </summary>
    private void DrawLineScreen(Vector2 start, Vector2 end, Color color)
        {
        if (_pixel == null)
            return;
        var edge = end - start;
        float length = edge.Length();
        if (length < 0.001f)
            return;
        float angle = MathF.Atan2(edge.Y, edge.X);
        _spriteBatch.Draw(
            _pixel,
            start,
            null,
            color,
            angle,
            new Vector2(0f, 0.5f),
            new Vector2(length, 1f),
            SpriteEffects.None,
            0f);
        }

    /// <summary>
    /// Puts a 2x2 red dot at the rectangle's integer centre, only while the mouse point lies inside
    /// it. For example, an 8-wide rect at x 4 has centre 8, so the dot covers x 7 to 8.
    /// </summary>
    private void DrawHandleHoverIndicator(Rectangle rect, Point mousePos)
        {
        if (_pixel == null)
            return;
        if (!rect.Contains(mousePos))
            return;

        int centerX = rect.X + rect.Width / 2;
        int centerY = rect.Y + rect.Height / 2;
        var indicatorRect = new Rectangle(centerX - 1, centerY - 1, 2, 2);
        _spriteBatch.Draw(_pixel, indicatorRect, Color.Red);
        }

    /// <summary>
    /// Fills a disc of radius Width/2 one 1x1 draw at a time, then overdraws a ring of pixels
    /// within 1.5 of the edge at 60% white. Height is ignored. The cost grows with the radius
    /// squared: width 10 gives radius 5, or 121 tested pixels in each pass.
    /// </summary>
    private void DrawRotationHandleCircle(Rectangle rect)
        {
        if (_pixel == null)
            return;

        int centerX = rect.X + rect.Width / 2;
        int centerY = rect.Y + rect.Height / 2;
        int radius = rect.Width / 2;

        // Draw filled circle
        for (int dy = -radius; dy <= radius; dy++)
            {
            for (int dx = -radius; dx <= radius; dx++)
                {
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                if (dist <= radius)
                    {
                    _spriteBatch.Draw(_pixel, new Rectangle(centerX + dx, centerY + dy, 1, 1), Color.CornflowerBlue);
                    }
                }
            }

        // Draw outline
        for (int dy = -radius; dy <= radius; dy++)
            {
            for (int dx = -radius; dx <= radius; dx++)
                {
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                if (dist > radius - 1.5f && dist <= radius)
                    {
                    _spriteBatch.Draw(_pixel, new Rectangle(centerX + dx, centerY + dy, 1, 1), Color.White * 0.6f);
                    }
                }
            }
        }

    /// <summary>
    /// Places four 2x2 orange dots 1 px in from each corner. Right and Bottom are exclusive edges,
    /// so subtracting dotSize keeps the far dots inside. For example, rect (0,0,10,10) puts dots at
    /// x and y of 1 and 7.
    /// </summary>
    private void DrawTilingHandleDots(Rectangle rect)
        {
        if (_pixel == null)
            return;

        // Draw 4 small dots in corners for resize handle
        int dotSize = 2;
        int inset = 1;

        // Top-left dot
        int dot1X = rect.X + inset;
        int dot1Y = rect.Y + inset;
        _spriteBatch.Draw(_pixel, new Rectangle(dot1X, dot1Y, dotSize, dotSize), Color.Orange);

        // Top-right dot
        int dot2X = rect.Right - inset - dotSize;
        int dot2Y = rect.Y + inset;
        _spriteBatch.Draw(_pixel, new Rectangle(dot2X, dot2Y, dotSize, dotSize), Color.Orange);

        // Bottom-left dot
        int dot3X = rect.X + inset;
        int dot3Y = rect.Bottom - inset - dotSize;
        _spriteBatch.Draw(_pixel, new Rectangle(dot3X, dot3Y, dotSize, dotSize), Color.Orange);

        // Bottom-right dot
        int dot4X = rect.Right - inset - dotSize;
        int dot4Y = rect.Bottom - inset - dotSize;
        _spriteBatch.Draw(_pixel, new Rectangle(dot4X, dot4Y, dotSize, dotSize), Color.Orange);
        }

    /// <summary>
    /// Joins the midpoints of the rectangle's edges into a purple diamond with world-thickness
    /// lines, then adds a 2x2 dot at the centre.
    /// </summary>
    private void DrawSkewHandleDiamond(Rectangle rect)
        {
        if (_pixel == null)
            return;
        var center = new Vector2(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);
        var top = new Vector2(center.X, rect.Y);
        var right = new Vector2(rect.Right, center.Y);
        var bottom = new Vector2(center.X, rect.Bottom);
        var left = new Vector2(rect.X, center.Y);

        var color = Color.MediumPurple;
        DrawLine(top, right, color);
        DrawLine(right, bottom, color);
        DrawLine(bottom, left, color);
        DrawLine(left, top, color);

        // Center dot
        _spriteBatch.Draw(_pixel, new Rectangle((int)center.X - 1, (int)center.Y - 1, 2, 2), color);
        }

    /// <summary>
    /// Draws an arrowed line across the handle, horizontal or vertical, with the arrowhead at the
    /// right or bottom end. The glyph is light green when flipped and light gray otherwise, with a
    /// 60% outline in the same color, all in world space.
    /// </summary>
    private void DrawFlipHandle(Rectangle rect, bool horizontal, bool isFlipped)
        {
        if (_pixel == null)
            return;

        int centerX = rect.X + rect.Width / 2;
        int centerY = rect.Y + rect.Height / 2;
        var color = isFlipped ? Color.LightGreen : Color.LightGray;

        if (horizontal)
            {
            // Horizontal flip: draw a horizontal line with vertical arrow indicators
            DrawLine(new Vector2(rect.X + 2, centerY), new Vector2(rect.Right - 2, centerY), color);
            // Right arrow (pointing to flipped direction)
            DrawLine(new Vector2(rect.Right - 4, centerY - 2), new Vector2(rect.Right - 2, centerY), color);
            DrawLine(new Vector2(rect.Right - 4, centerY + 2), new Vector2(rect.Right - 2, centerY), color);
            // Left end marker
            DrawLine(new Vector2(rect.X + 2, centerY), new Vector2(rect.X + 4, centerY - 2), color);
            DrawLine(new Vector2(rect.X + 2, centerY), new Vector2(rect.X + 4, centerY + 2), color);
            }
        else
            {
            // Vertical flip: draw a vertical line with horizontal arrow indicators
            DrawLine(new Vector2(centerX, rect.Y + 2), new Vector2(centerX, rect.Bottom - 2), color);
            // Bottom arrow (pointing to flipped direction)
            DrawLine(new Vector2(centerX - 2, rect.Bottom - 4), new Vector2(centerX, rect.Bottom - 2), color);
            DrawLine(new Vector2(centerX + 2, rect.Bottom - 4), new Vector2(centerX, rect.Bottom - 2), color);
            // Top end marker
            DrawLine(new Vector2(centerX, rect.Y + 2), new Vector2(centerX - 2, rect.Y + 4), color);
            DrawLine(new Vector2(centerX, rect.Y + 2), new Vector2(centerX + 2, rect.Y + 4), color);
            }

        // Draw border for the flip handle
        DrawWorldRectOutline(rect, color * 0.6f);
        }

    /// <summary>
    /// Rotates by the angle in radians with the standard 2D matrix. For example, (1,0) rotated by
    /// π/2 gives (0,1), which appears clockwise when y points down.
    /// </summary>
    private static Vector2 Rotate(Vector2 v, float rotation)
        {
        float cos = MathF.Cos(rotation);
        float sin = MathF.Sin(rotation);
        return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }

    /// <summary>
    /// Evaluates a cubic Bézier in Bernstein form. t = 0 gives p0, t = 1 gives p3, and t = 0.5
    /// gives (p0 + 3p1 + 3p2 + p3) / 8.
    /// </summary>
    private static Vector2 EvaluateCubic(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
        float inv = 1f - t;
        float inv2 = inv * inv;
        float t2 = t * t;
        float inv3 = inv2 * inv;
        float t3 = t2 * t;

        return inv3 * p0 + 3f * inv2 * t * p1 + 3f * inv * t2 * p2 + t3 * p3;
        }

    /// <summary>
    /// Draws five square layer buttons PaletteHeaderHeight wide and 6 px apart at y 22, starting
    /// 132 px left of the virtual right edge. The square matching _editorLayer is yellow and the
    /// rest are dark. An _editorLayer outside 1 to 5 highlights none of them.
    /// </summary>
    private void DrawLayerIndicator()
        {
        if (_pixel == null)
            return;

        int panelWidth = 128;
        var originVirtual = _vr.VirtualWidth - panelWidth - 4;

        int headerSize = PaletteHeaderHeight;
        int gap = 6;
        for (int layer = 1; layer <= 5; layer++)
            {
            var rect = new Rectangle(originVirtual + (layer - 1) * (headerSize + gap), 22, headerSize, headerSize);
            var color = layer == _editorLayer ? Color.Yellow : (Color.Black * 0.6f);
            _spriteBatch.Draw(_pixel, rect, color);
            DrawRectOutline(rect, Color.White);
            }
        }

    /// <summary>
    /// Draws a 70% opacity preview at the cursor. For a tile it reuses the dragged tile, or else
    /// builds a new one through CreatePlacementTile on every frame. The dragged tile's X and Y are
    /// written here as well as when it is dropped.
    /// </summary>
    private void DrawPlacementDragPreview(Room room, Vector2 editorPos)
        {
        var roomPos = EditorToRoomPosition(editorPos);
        switch (_placementDragKind)
            {
            case PlacementDragKind.Tile:
                if (_tilemapRenderer == null)
                    return;
                var tile = _placementDragTile ?? CreatePlacementTile(roomPos, false);
                if (tile == null)
                    return;
                tile.X = roomPos.X;
                tile.Y = roomPos.Y;
                var offset = GetRoomDrawOffset(room);
                _tilemapRenderer.DrawTile(_spriteBatch, tile, offset, Color.White * 0.7f, true, true, false);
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
    /// Skips any entity in room.Entities whose RoomId differs from the room and draws only animated
    /// entities.
    /// </summary>
    private void DrawAnimatedEntities(SpriteBatch spriteBatch, Room room)
        {
        foreach (var entity in room.Entities)
            {
            if (entity.RoomId != room.Id)
                continue;
            if (entity is AnimatedEntity animatedEntity)
                {
                animatedEntity.Draw(spriteBatch);
                }
            }
        }

    /// <summary>
    /// Shifts each entity's Position by the offset for the draw call and then restores it, so its
    /// stored position is the same after the call as before.
    /// </summary>
    private void DrawAnimatedEntities(SpriteBatch spriteBatch, Room room, Vector2 offset, Color color)
        {
        foreach (var entity in room.Entities)
            {
            if (entity.RoomId != room.Id)
                continue;
            if (entity is AnimatedEntity animatedEntity)
                {
                var basePos = animatedEntity.Position;
                animatedEntity.Position = new Vector2(basePos.X + offset.X, basePos.Y + offset.Y);
                animatedEntity.Draw(spriteBatch, color);
                animatedEntity.Position = basePos;
                }
            }
        }

    /// <summary>
    /// Advances every visible animated entity in the whole world, not just the current room, by the
    /// frame time in seconds. Hidden entities do not advance.
    /// </summary>
    private void UpdateAnimatedEntities(WorldManager? world, GameTime gameTime)
        {
        if (world == null)
            return;

        var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        foreach (var entity in world.AllEntities())
            {
            if (entity is AnimatedEntity animatedEntity && animatedEntity.Visible)
                {
                animatedEntity.Update(dt);
                }
            }
        }

    /// <summary>
    /// The tile may be null, in which case a drop places a new tile through PlaceTileAt instead of
    /// adding this instance.
    /// </summary>
    private void BeginPlacementDrag(PlacementDragKind kind, TileInstance? tile)
        {
        _placementDragActive = true;
        _placementDragKind = kind;
        _placementDragTile = tile;
        }

    /// <summary>
    /// Also ends any preview drag in the animated entity editor, so the entity preview stops along
    /// with the drag.
    /// </summary>
    private void CancelPlacementDrag()
        {
        _placementDragActive = false;
        _placementDragKind = PlacementDragKind.None;
        _placementDragTile = null;
        _animatedEntityEditor?.EndPreviewDrag();
        }

    /// <summary>
    /// Returns true for the whole time a drag is active, so the caller treats the mouse as
    /// consumed, and false only when there is no drag. A right-button press cancels the drag. A
    /// left release drops the object: over editor UI the drag is cancelled, and outside the room
    /// nothing is placed but the drag still ends.
    /// </summary>
    private bool HandlePlacementDrag(Room room, MouseState mouse)
        {
        if (!_placementDragActive)
            return false;

        // Comparing with _prevMouseState makes each button change act once, not on every frame the
        // button is held.
        if (mouse.RightButton == ButtonState.Pressed && _prevMouseState.RightButton == ButtonState.Released)
            {
            CancelPlacementDrag();
            return true;
            }

        if (_prevMouseState.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released)
            {
            if (TryGetMouseVirtualPosition(mouse, out var mouseVirtual) && IsMouseOverEditorUI(mouseVirtual))
                {
                CancelPlacementDrag();
                return true;
                }
            if (TryGetMouseWorldPosition(mouse, room, out var world) &&
                TryGetPositionInRoom(room, world, out var localPos))
                {
                // Local room coordinates go through EditorToRoomPosition, the same conversion the
                // preview uses, so the object lands where it was drawn.
                var roomPos = EditorToRoomPosition(localPos);
                switch (_placementDragKind)
                    {
                    case PlacementDragKind.Tile:
                        if (_placementDragTile != null)
                            {
                            _placementDragTile.X = roomPos.X;
                            _placementDragTile.Y = roomPos.Y;
                            room.Map.AddTile(_placementDragTile);
                            // The dropped tile becomes the only selection. The item and entity
                            // selections and the selection stack are cleared.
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
                        // The dirty flag is set before saving and cleared after, so
                        // SaveCurrentRoomMap sees a pending change and the drop is written at
                        // once.
                        _editorDirty = true;
                        SaveCurrentRoomMap(room);
                        _editorDirty = false;
                        break;
                    case PlacementDragKind.Item:
                        PlaceItemAt(room, roomPos);
                        _editorDirty = true;
                        SaveCurrentRoomMap(room);
                        _editorDirty = false;
                        break;
                    case PlacementDragKind.AnimatedEntity:
                        // An entity is placed only while the editor is in place mode; otherwise
                        // the drop ends the drag with nothing added.
                        if (_animatedEntityEditor != null && _animatedEntityEditor.PlaceMode)
                            {
                            PlaceAnimatedEntityAt(room, roomPos, _animatedEntityEditor.Template!);
                            _editorDirty = true;
                            SaveCurrentRoomMap(room);
                            _editorDirty = false;
                            }
                        break;
                    }
                }

            CancelPlacementDrag();
            return true;
            }

        return true;
        }

    /// <summary>
    /// Keeps crop values inside the sprite: X in [0, W-1] and width in [1, W-X], and the same for Y
    /// and height. X is clamped first, so the width limit uses the clamped X; an unset X counts as
    /// 0. For example, a 32-wide sprite with CropX 40 and CropWidth 10 ends with CropX 31 and
    /// CropWidth 1.
    /// </summary>
    private void EnsureCropBounds(TileInstance tile, SpriteDefinition sprite)
        {
        int maxW = sprite.Width;
        int maxH = sprite.Height;

        if (tile.CropX.HasValue)
            tile.CropX = Math.Clamp(tile.CropX.Value, 0, maxW - 1);
        if (tile.CropY.HasValue)
            tile.CropY = Math.Clamp(tile.CropY.Value, 0, maxH - 1);

        if (tile.CropWidth.HasValue)
            {
            int cropX = tile.CropX ?? 0;
            int maxCropW = maxW - cropX;
            tile.CropWidth = Math.Clamp(tile.CropWidth.Value, 1, maxCropW);
            }

        if (tile.CropHeight.HasValue)
            {
            int cropY = tile.CropY ?? 0;
            int maxCropH = maxH - cropY;
            tile.CropHeight = Math.Clamp(tile.CropHeight.Value, 1, maxCropH);
            }
        }

    /// <summary>Returns true if any multi-select is active (tiles or items selected).</summary>
    private bool HasMultiSelection()
        {
        // Because && binds tighter than ||, this is true for two or more of one kind, or for at
        // least one each of two kinds. A single tile, item or entity on its own gives false.
        return _selectedTiles.Count > 1
            || _selectedItems.Count > 1
            || _selectedAnimatedEntities.Count > 1
            || _selectedTiles.Count > 0 && _selectedItems.Count > 0
            || _selectedTiles.Count > 0 && _selectedAnimatedEntities.Count > 0
            || _selectedItems.Count > 0 && _selectedAnimatedEntities.Count > 0;
        }

    private int GetMultiSelectionCount()
        {
        return _selectedTiles.Count + _selectedItems.Count + _selectedAnimatedEntities.Count;
        }

    /// <summary>
    /// Clears the three selection lists and their drag offset lists together, and drops the
    /// selected group, so DrawGroupInfo then draws nothing.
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

    #endregion
    }
}
