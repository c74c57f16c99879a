/*
 * Draws and edits the on-screen handles around one sprite in the animation preview. Every
 * rectangle is recomputed on each call from the sprite's data and the preview transform, so Draw
 * and HandleMouseDown share hit areas only if the caller passes them the same center, zoom and
 * pan. HandleMouseDown hit-tests the handles: flips toggle at once, and the other handles start a
 * drag by saving the active handle and the starting values. UpdateDrag then rewrites the sprite
 * from those saved values and the total mouse displacement until EndDrag or Cancel clears the
 * active handle.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;

namespace Selvador.UI;

/// <summary>
/// Handles rendering and interaction for the Rotate, Flip, Tile, and Stretch tools in the animator preview.
/// </summary>
public sealed class SpritePreviewHandles
{
    /// <summary>
    /// None means no drag is in progress. FlipH and FlipV are never stored as the active handle,
    /// because flips act on a single click.
    /// </summary>
    public enum HandleType
    {
        None,
        Rotation,
        FlipH,
        FlipV,
        Tiling,
        Stretch
    }

    private readonly Texture2D _pixel;
    /// <summary>
    /// Set only by HandleMouseDown and cleared by EndDrag or Cancel. IsDragging and UpdateDrag both
    /// read it.
    /// </summary>
    private HandleType _activeHandle = HandleType.None;

    /// <summary>
    /// Snapshot taken at mouse down. UpdateDrag always works from these plus the total
    /// displacement, not step by step, so repeated calls at the same mouse position give the same
    /// result.
    /// </summary>
    private Point _dragStart;
    private float _dragStartRotation;
    private int _dragStartTileH;
    private int _dragStartTileV;
    private int _dragStartStretchX;
    private int _dragStartStretchY;

    /// <summary>
    /// Handle sizes are in screen pixels and do not scale with zoom. StretchMax is the upper clamp
    /// for StretchX and StretchY in sprite pixels.
    /// </summary>
    private const int HandleSize = 10;
    private const int HandlePadding = 3;
    private const int StretchMax = 1024;

    public bool IsDragging => _activeHandle != HandleType.None;

    public SpritePreviewHandles(Texture2D pixel)
    {
        _pixel = pixel;
    }

    /// <summary>
    /// sprite.X/Y is the center of the unstretched sprite, and stretch grows the box only right and
    /// down. Example: def 32x16, sprite at (10,20), stretch (8,0), zoom 2, pan 0, center (400,300)
    /// gives world top-left (-6,12) and bottom-right (34,28), so the screen rect is
    /// (388,324,80,32).
    /// </summary>
    public static Rectangle GetBaseScreenBounds(AnimationSpriteData sprite, SpriteDefinition def, Vector2 previewCenter, float zoom, Vector2 pan)
    {
        float halfW = def.Width / 2f;
        float halfH = def.Height / 2f;

        float baseX = sprite.X - halfW;
        float baseY = sprite.Y - halfH;
        float baseW = def.Width + Math.Max(0, sprite.StretchX);
        float baseH = def.Height + Math.Max(0, sprite.StretchY);

        Vector2 tl = previewCenter + (new Vector2(baseX, baseY) - pan) * zoom;
        Vector2 br = previewCenter + (new Vector2(baseX + baseW, baseY + baseH) - pan) * zoom;

        // The int casts truncate, and width and height are floored at 1 so the rect is never empty
        // at tiny zoom.
        return new Rectangle((int)tl.X, (int)tl.Y, Math.Max(1, (int)(br.X - tl.X)), Math.Max(1, (int)(br.Y - tl.Y)));
    }

    /// <summary>
    /// Same origin as the base bounds, with the stretched size multiplied by the tile counts.
    /// Counts below 1 count as 1, so with one tile each way this matches GetBaseScreenBounds.
    /// </summary>
    public static Rectangle GetTiledScreenBounds(AnimationSpriteData sprite, SpriteDefinition def, Vector2 previewCenter, float zoom, Vector2 pan)
    {
        float halfW = def.Width / 2f;
        float halfH = def.Height / 2f;

        int tH = Math.Max(1, sprite.TileH);
        int tV = Math.Max(1, sprite.TileV);
        int stretchX = Math.Max(0, sprite.StretchX);
        int stretchY = Math.Max(0, sprite.StretchY);

        float baseW = def.Width + stretchX;
        float baseH = def.Height + stretchY;

        float baseX = sprite.X - halfW;
        float baseY = sprite.Y - halfH;

        float tiledW = baseW * tH;
        float tiledH = baseH * tV;

        Vector2 tl = previewCenter + (new Vector2(baseX, baseY) - pan) * zoom;
        Vector2 br = previewCenter + (new Vector2(baseX + tiledW, baseY + tiledH) - pan) * zoom;

        return new Rectangle((int)tl.X, (int)tl.Y, Math.Max(1, (int)(br.X - tl.X)), Math.Max(1, (int)(br.Y - tl.Y)));
    }

    // The base rect is the stretched sprite size (drawn yellow)
    private static Rectangle GetStretchHandleRect(Rectangle baseRect)
    {
        // Sits inside the bottom-right corner of the base rect.
        return new Rectangle(baseRect.Right - HandleSize, baseRect.Bottom - HandleSize, HandleSize, HandleSize);
    }

    private static Rectangle GetRotationHandleRect(Rectangle baseRect)
    {
        // Centered horizontally, floating HandlePadding pixels above the top edge.
        return new Rectangle(baseRect.X + (baseRect.Width - HandleSize) / 2, baseRect.Top - HandleSize - HandlePadding, HandleSize, HandleSize);
    }

    // The tiled rect is the repeated size (drawn orange)
    private static Rectangle GetTilingHandleRect(Rectangle tiledRect, Rectangle baseRect)
    {
        var rect = new Rectangle(tiledRect.Right - HandleSize, tiledRect.Bottom - HandleSize, HandleSize, HandleSize);
        var stretchRect = GetStretchHandleRect(baseRect);

        // If the tiled and base bounds collapse to the same visible box, offset the
        // repetition handle so it never overlaps the base resize handle.
        if (rect.Intersects(stretchRect))
        {
            // Moves the handle 13 pixels right and down, past the base rect's corner.
            rect.Offset(HandleSize + HandlePadding, HandleSize + HandlePadding);
        }
        return rect;
    }

    // Move flip handles outside the left edge to avoid conflict with Tiling/Stretch handles
    private static Rectangle GetFlipHHandleRect(Rectangle baseRect)
    {
        // Left of the base rect, vertically centered. The FlipV handle is stacked directly below
        // it.
        return new Rectangle(baseRect.Left - HandleSize - HandlePadding, baseRect.Y + (baseRect.Height - HandleSize) / 2, HandleSize, HandleSize);
    }

    private static Rectangle GetFlipVHandleRect(Rectangle baseRect)
    {
        var rect = GetFlipHHandleRect(baseRect);
        return new Rectangle(rect.X, rect.Bottom + HandlePadding, HandleSize, HandleSize);
    }

    public void Draw(SpriteBatch spriteBatch, AnimationSpriteData sprite, SpriteDefinition def, Vector2 previewCenter, float zoom, Vector2 pan)
    {
        var baseRect = GetBaseScreenBounds(sprite, def, previewCenter, zoom, pan);
        var tiledRect = GetTiledScreenBounds(sprite, def, previewCenter, zoom, pan);

        // 1. Draw Base Bounds (Yellow)
        DrawRectOutline(spriteBatch, baseRect, Color.Yellow);

        // 2. Draw Tiled Bounds (Orange)
        if (baseRect != tiledRect)
        {
            // Skipped when both rects are equal, for example when both tile counts are 1.
            DrawRectOutline(spriteBatch, tiledRect, Color.Orange);
        }

        // 3. Draw Stretch Handle (Yellow Square) at Base Bottom-Right
        var stretchRect = GetStretchHandleRect(baseRect);
        spriteBatch.Draw(_pixel, stretchRect, Color.Yellow);

        // 4. Draw Rotation Handle (Blue Circle) above Base Top
        var rotRect = GetRotationHandleRect(baseRect);
        DrawCircle(spriteBatch, rotRect, Color.CornflowerBlue);

        // 5. Draw Tiling Handle (Orange Quad/Dots) at Tiled Bottom-Right
        var tileRect = GetTilingHandleRect(tiledRect, baseRect);
        // Drawn even without tiling, in its offset spot, so the user can still drag tiling up from
        // 1.
        DrawDots(spriteBatch, tileRect, Color.Orange);

        // 6. Draw Flip Arrows outside the Base edges
        var flipHRect = GetFlipHHandleRect(baseRect);
        DrawFlipArrow(spriteBatch, flipHRect, horizontal: true, sprite.FlipH);

        var flipVRect = GetFlipVHandleRect(baseRect);
        DrawFlipArrow(spriteBatch, flipVRect, horizontal: false, sprite.FlipV);
    }

    /// <summary>
    /// Returns true when any handle was hit. changed is true only for flips, which change the
    /// sprite immediately. The check order decides overlaps: flips, then rotation, then stretch
    /// before tiling, so the base resize handle wins where the two overlap.
    /// </summary>
    public bool HandleMouseDown(Point screenPos, AnimationSpriteData sprite, SpriteDefinition def, Vector2 previewCenter, float zoom, Vector2 pan, out bool changed)
    {
        changed = false;
        
        var baseRect = GetBaseScreenBounds(sprite, def, previewCenter, zoom, pan);
        var tiledRect = GetTiledScreenBounds(sprite, def, previewCenter, zoom, pan);

        // 1. Check Flip buttons (Single click action)
        var flipHRect = GetFlipHHandleRect(baseRect);
        if (flipHRect.Contains(screenPos))
        {
            sprite.FlipH = !sprite.FlipH;
            changed = true;
            return true;
        }

        var flipVRect = GetFlipVHandleRect(baseRect);
        if (flipVRect.Contains(screenPos))
        {
            sprite.FlipV = !sprite.FlipV;
            changed = true;
            return true;
        }

        // 2. Check Rotation handle
        var rotRect = GetRotationHandleRect(baseRect);
        if (rotRect.Contains(screenPos))
        {
            // Starts a drag. From here on UpdateDrag rewrites Rotation until EndDrag or Cancel.
            _activeHandle = HandleType.Rotation;
            _dragStart = screenPos;
            _dragStartRotation = sprite.Rotation;
            return true;
        }

        // 3. Check Stretch handle and Tiling handle
        var stretchRect = GetStretchHandleRect(baseRect);
        if (stretchRect.Contains(screenPos))
        {
            _activeHandle = HandleType.Stretch;
            _dragStart = screenPos;
            _dragStartStretchX = sprite.StretchX;
            _dragStartStretchY = sprite.StretchY;
            return true;
        }

        var tileRect = GetTilingHandleRect(tiledRect, baseRect);
        if (tileRect.Contains(screenPos))
        {
            _activeHandle = HandleType.Tiling;
            _dragStart = screenPos;
            _dragStartTileH = sprite.TileH;
            _dragStartTileV = sprite.TileV;
            return true;
        }

        // No handle was hit, so the caller can treat the click as something else.
        return false;
    }

    /// <summary>
    /// Returns false only when no drag is active. zoom turns screen pixels into sprite pixels, and
    /// def supplies the tile size for tiling.
    /// </summary>
    public bool UpdateDrag(Point screenPos, AnimationSpriteData sprite, SpriteDefinition def, float zoom)
    {
        if (_activeHandle == HandleType.None)
            return false;

        int dx = screenPos.X - _dragStart.X;
        int dy = screenPos.Y - _dragStart.Y;

        switch (_activeHandle)
        {
            case HandleType.Rotation:
                // Add 15-degree snap and preserve continuity
                float angleOffset = dx / 4f; // Sensitivity
                float snappedDelta = MathF.Round(angleOffset) * 15f;
                sprite.Rotation = (_dragStartRotation + snappedDelta) % 360f;
                // C# % keeps the dividend's sign, so negative results are wrapped into [0,360).
                // Example: start 10, dx -8 gives -2 steps, so -20 becomes 340.
                if (sprite.Rotation < 0) sprite.Rotation += 360f;
                return true;

            case HandleType.Stretch:
                // Screen delta divided by zoom is the change in sprite pixels. At zoom 4 a
                // 10-pixel drag is 2.5, which MathF.Round takes to 2 (ties go to even).
                int deltaPixelsX = (int)MathF.Round(dx / zoom);
                int deltaPixelsY = (int)MathF.Round(dy / zoom);

                sprite.StretchX = Math.Clamp(_dragStartStretchX + deltaPixelsX, 0, StretchMax);
                sprite.StretchY = Math.Clamp(_dragStartStretchY + deltaPixelsY, 0, StretchMax);
                return true;

            case HandleType.Tiling:
                // Tile size on screen includes the current stretch. The Max(1, ...) keeps the
                // division below nonzero when the definition size is 0.
                int baseW = Math.Max(1, def.Width + Math.Max(0, sprite.StretchX));
                int baseH = Math.Max(1, def.Height + Math.Max(0, sprite.StretchY));

                float tileW = baseW * zoom;
                float tileH = baseH * zoom;

                // A drag of about one tile width adds one repetition. Example: width 32, no
                // stretch, zoom 2 gives tileW 64, and dx 100 gives 1.56, which rounds to +2 tiles.
                int tileDeltaH = (int)MathF.Round(dx / tileW);
                int tileDeltaV = (int)MathF.Round(dy / tileH);

                // Counts never go below 1, and there is no upper clamp.
                sprite.TileH = Math.Max(1, _dragStartTileH + tileDeltaH);
                sprite.TileV = Math.Max(1, _dragStartTileV + tileDeltaV);
                return true;

            default:
                return false;
        }
    }

    public void EndDrag()
    {
        _activeHandle = HandleType.None;
    }

    /// <summary>
    /// Like EndDrag, this only clears the active handle. Neither restores the snapshot, so the
    /// sprite keeps what the last UpdateDrag wrote.
    /// </summary>
    public void Cancel()
    {
        _activeHandle = HandleType.None;
    }

    // -------------------------------------------------------------------------
    // Shape Drawing Helpers
    // -------------------------------------------------------------------------

    private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
    {
        // Four 1-pixel strips lying inside the rect's edges.
        spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
        spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
        spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
        spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
    }

    /// <summary>
    /// Stretches the 1x1 pixel to len along its x axis and rotates it about its top-left corner.
    /// Segments shorter than half a pixel are skipped.
    /// </summary>
    private void DrawLine(SpriteBatch spriteBatch, Vector2 a, Vector2 b, Color color)
    {
        var d = b - a;
        float len = d.Length();
        if (len < 0.5f) return;
        float angle = MathF.Atan2(d.Y, d.X);
        spriteBatch.Draw(_pixel, a, null, color, angle, Vector2.Zero, new Vector2(len, 1f), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Filled per pixel with 1x1 draws. With HandleSize 10 the radius is 5, so each pass scans an
    /// 11x11 grid.
    /// </summary>
    private void DrawCircle(SpriteBatch spriteBatch, Rectangle rect, Color color)
    {
        int cx = rect.X + rect.Width / 2;
        int cy = rect.Y + rect.Height / 2;
        int radius = rect.Width / 2;

        // Draw smooth filled circle rasterized by distance
        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (MathF.Sqrt(dx * dx + dy * dy) <= radius)
                {
                    spriteBatch.Draw(_pixel, new Rectangle(cx + dx, cy + dy, 1, 1), color);
                }
            }
        }

        // Draw a subtle white border for premium look
        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                // Second pass draws a ring up to 1.5 pixels thick in translucent white over the
                // edge of the fill.
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                if (dist > radius - 1.5f && dist <= radius)
                {
                    spriteBatch.Draw(_pixel, new Rectangle(cx + dx, cy + dy, 1, 1), Color.White * 0.6f);
                }
            }
        }
    }

    private void DrawDots(SpriteBatch spriteBatch, Rectangle rect, Color color)
    {
        // Four 2-pixel dots, each inset 1 pixel into a corner of the handle.
        int dotSize = 2;
        int offset = 1;
        spriteBatch.Draw(_pixel, new Rectangle(rect.X + offset, rect.Y + offset, dotSize, dotSize), color);
        spriteBatch.Draw(_pixel, new Rectangle(rect.Right - offset - dotSize, rect.Y + offset, dotSize, dotSize), color);
        spriteBatch.Draw(_pixel, new Rectangle(rect.X + offset, rect.Bottom - offset - dotSize, dotSize, dotSize), color);
        spriteBatch.Draw(_pixel, new Rectangle(rect.Right - offset - dotSize, rect.Bottom - offset - dotSize, dotSize, dotSize), color);
    }

    private void DrawFlipArrow(SpriteBatch spriteBatch, Rectangle rect, bool horizontal, bool isFlipped)
    {
        int cx = rect.X + rect.Width / 2;
        int cy = rect.Y + rect.Height / 2;

        // Green shows that the flip is currently on.
        Color c = isFlipped ? Color.LightGreen : Color.LightGray;

        if (horizontal)
        {
            // Draw horizontal line with tiny arrowheads
            DrawLine(spriteBatch, new Vector2(rect.X + 2, cy), new Vector2(rect.Right - 2, cy), c);
            // Two short strokes meeting at each end of the shaft form the arrowheads.
            DrawLine(spriteBatch, new Vector2(rect.Right - 4, cy - 2), new Vector2(rect.Right - 2, cy), c);
            DrawLine(spriteBatch, new Vector2(rect.Right - 4, cy + 2), new Vector2(rect.Right - 2, cy), c);
            DrawLine(spriteBatch, new Vector2(rect.X + 2, cy), new Vector2(rect.X + 4, cy - 2), c);
            DrawLine(spriteBatch, new Vector2(rect.X + 2, cy), new Vector2(rect.X + 4, cy + 2), c);
        }
        else
        {
            // Draw vertical line with tiny arrowheads
            DrawLine(spriteBatch, new Vector2(cx, rect.Y + 2), new Vector2(cx, rect.Bottom - 2), c);
            DrawLine(spriteBatch, new Vector2(cx - 2, rect.Bottom - 4), new Vector2(cx, rect.Bottom - 2), c);
            DrawLine(spriteBatch, new Vector2(cx + 2, rect.Bottom - 4), new Vector2(cx, rect.Bottom - 2), c);
            DrawLine(spriteBatch, new Vector2(cx, rect.Y + 2), new Vector2(cx - 2, rect.Y + 4), c);
            DrawLine(spriteBatch, new Vector2(cx, rect.Y + 2), new Vector2(cx + 2, rect.Y + 4), c);
        }

        // Multiplying the color by 0.6 scales every channel, including alpha, so the frame is
        // dimmer than the arrow.
        DrawRectOutline(spriteBatch, rect, c * 0.6f);
    }
}
