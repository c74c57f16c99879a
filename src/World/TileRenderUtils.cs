/*
 * Computes pixel geometry for placed tiles: the cropped sprite source rectangle, the base size
 * after stretching, and axis-aligned bounds for rotated, skewed, repeated, ellipse and Bezier
 * tiles. GetCroppedSourceRect feeds GetBaseSize for sprite tiles, and most other methods start
 * from GetBaseSize's size. The repeat methods share one layout rule: RepeatX and RepeatY count
 * extra copies, clamped at zero, and copies are placed every size plus RepeatOffset pixels, so
 * RepeatX 2 gives three columns. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Selvador.Data;

namespace Selvador.World;

public static class TileRenderUtils
{
    /// <summary>
    /// Crop values are offsets and sizes relative to the sprite's own source rect, and missing ones
    /// default to the full extent. Clamping keeps the origin inside the sprite and the size between
    /// 1 and the distance to its right or bottom edge. Example: a source 32 wide at X 64 with CropX
    /// 40 and CropWidth 10 gives cx 31, then cw clamped to 1, so the result is X 95, width 1.
    /// </summary>
    public static Rectangle GetCroppedSourceRect(TileInstance tile, SpriteDefinition sprite)
    {
        Rectangle src = sprite.SourceRect;
        // With no crop fields set, the sprite rect is returned untouched and is not clamped.
        if (tile.CropX == null && tile.CropY == null && tile.CropWidth == null && tile.CropHeight == null)
            return src;
        int cx = tile.CropX ?? 0;
        int cy = tile.CropY ?? 0;
        int cw = tile.CropWidth ?? src.Width;
        int ch = tile.CropHeight ?? src.Height;
        cx = Math.Clamp(cx, 0, Math.Max(0, src.Width - 1));
        cy = Math.Clamp(cy, 0, Math.Max(0, src.Height - 1));
        cw = Math.Clamp(cw, 1, Math.Max(1, src.Width - cx));
        ch = Math.Clamp(ch, 1, Math.Max(1, src.Height - cy));
        return new Rectangle(src.X + cx, src.Y + cy, cw, ch);
    }

    /// <summary>
    /// Negative stretch is clamped to zero, so stretching only grows a tile. Sprite tiles use the
    /// cropped sprite size, or 1x1 when no sprite is given. Other kinds use ShapeWidth and
    /// ShapeHeight, with non-positive values treated as 1. Example: a 16x16 crop with StretchX 4
    /// gives 20x16.
    /// </summary>
    public static Point GetBaseSize(TileInstance tile, SpriteDefinition? sprite = null)
    {
        int stretchX = Math.Max(0, tile.StretchX);
        int stretchY = Math.Max(0, tile.StretchY);
        if (tile.Kind == TileKind.Sprite)
        {
            int srcW = sprite?.Width ?? 1;
            int srcH = sprite?.Height ?? 1;
            if (sprite != null)
            {
                Rectangle cropped = GetCroppedSourceRect(tile, sprite);
                srcW = cropped.Width; srcH = cropped.Height;
            }
            int w = Math.Max(1, srcW + stretchX);
            int h = Math.Max(1, srcH + stretchY);
            return new Point(w, h);
        }
        else
        {
            int baseW = tile.ShapeWidth > 0 ? tile.ShapeWidth : 1;
            int baseH = tile.ShapeHeight > 0 ? tile.ShapeHeight : 1;
            return new Point(Math.Max(1, baseW + stretchX), Math.Max(1, baseH + stretchY));
        }
    }

    /// <summary>
    /// Unrotated and unrepeated; the float position is truncated toward zero by the int casts.
    /// </summary>
    public static Rectangle GetBaseRect(TileInstance tile, SpriteDefinition? sprite)
    {
        Point size = GetBaseSize(tile, sprite);
        return new Rectangle((int)tile.X, (int)tile.Y, size.X, size.Y);
    }

    /// <summary>
    /// Box of the rect rotated about its centre. Taking absolute cos and sin makes the width
    /// formula hold in every quadrant. Angles under 0.001 degrees return the input unchanged.
    /// Example: 10x20 at 90 degrees is about 20 wide and 10 tall around (5,10), so near X -5, Y 5.
    /// Floor on the origin and Ceiling on the size round outward, so float error can add a pixel.
    /// </summary>
    public static Rectangle GetRotatedAABB(Rectangle rect, float rotationDeg)
    {
        if (Math.Abs(rotationDeg) < 0.001f)
            return rect;

        float rad = MathHelper.ToRadians(rotationDeg);
        float cos = MathF.Abs(MathF.Cos(rad));
        float sin = MathF.Abs(MathF.Sin(rad));

        float w = rect.Width * cos + rect.Height * sin;
        float h = rect.Width * sin + rect.Height * cos;

        float centerX = rect.X + rect.Width * 0.5f;
        float centerY = rect.Y + rect.Height * 0.5f;

        int newX = (int)MathF.Floor(centerX - w * 0.5f);
        int newY = (int)MathF.Floor(centerY - h * 0.5f);
        int newW = (int)MathF.Ceiling(w);
        int newH = (int)MathF.Ceiling(h);

        return new Rectangle(newX, newY, Math.Max(1, newW), Math.Max(1, newH));
    }

    /// <summary>
    /// Bounds of every repeated copy. It takes the rotated box of one copy at the origin, then
    /// extends it by stepX*rx toward the side the copies run. Example: size 16, RepeatX 3, offset 0
    /// gives step 16, min 0 and max 64. Offset -32 gives step -16, so copies run left: min -48, max
    /// 16, width 64 starting 48 left of the tile.
    /// </summary>
    public static Rectangle GetTiledBounds(TileInstance tile, Point size)
    {
        int rx = Math.Max(0, tile.RepeatX);
        int ry = Math.Max(0, tile.RepeatY);
        int stepX = size.X + tile.RepeatOffsetX;
        int stepY = size.Y + tile.RepeatOffsetY;

        Rectangle buildRect = new Rectangle(0, 0, size.X, size.Y);
        Rectangle rotated = GetRotatedAABB(buildRect, tile.RotationDeg);

        int rotX = rotated.X;
        int rotY = rotated.Y;
        int rotW = rotated.Width;
        int rotH = rotated.Height;

        int minOffsetX;
        int maxOffsetX;
        if (stepX >= 0)
        {
            minOffsetX = rotX;
            maxOffsetX = rotX + rotW + stepX * rx;
        }
        else
        {
            minOffsetX = rotX + stepX * rx;
            maxOffsetX = rotX + rotW;
        }

        int minOffsetY;
        int maxOffsetY;
        if (stepY >= 0)
        {
            minOffsetY = rotY;
            maxOffsetY = rotY + rotH + stepY * ry;
        }
        else
        {
            minOffsetY = rotY + stepY * ry;
            maxOffsetY = rotY + rotH;
        }

        return new Rectangle((int)tile.X + minOffsetX, (int)tile.Y + minOffsetY, Math.Max(1, maxOffsetX - minOffsetX), Math.Max(1, maxOffsetY - minOffsetY));
    }
    /// <summary>
    /// Same extension as GetTiledBounds, but each copy's box comes from GetSkewedAABB, so skew is
    /// included. With no skew the two give the same result.
    /// </summary>
    public static Rectangle GetTiledSkewedBounds(TileInstance tile, Point size)
    {
        int rx = Math.Max(0, tile.RepeatX);
        int ry = Math.Max(0, tile.RepeatY);
        int stepX = size.X + tile.RepeatOffsetX;
        int stepY = size.Y + tile.RepeatOffsetY;

        Rectangle skewedRotated = GetSkewedAABB(tile, size);

        int rotX = skewedRotated.X;
        int rotY = skewedRotated.Y;
        int rotW = skewedRotated.Width;
        int rotH = skewedRotated.Height;

        int minOffsetX;
        int maxOffsetX;
        if (stepX >= 0)
        {
            minOffsetX = rotX;
            maxOffsetX = rotX + rotW + stepX * rx;
        }
        else
        {
            minOffsetX = rotX + stepX * rx;
            maxOffsetX = rotX + rotW;
        }

        int minOffsetY;
        int maxOffsetY;
        if (stepY >= 0)
        {
            minOffsetY = rotY;
            maxOffsetY = rotY + rotH + stepY * ry;
        }
        else
        {
            minOffsetY = rotY + stepY * ry;
            maxOffsetY = rotY + rotH;
        }

        return new Rectangle((int)tile.X + minOffsetX, (int)tile.Y + minOffsetY, Math.Max(1, maxOffsetX - minOffsetX), Math.Max(1, maxOffsetY - minOffsetY));
    }

    /// <summary>
    /// Box of one copy at the origin, skewed first and then rotated. SkewH moves x by that many
    /// pixels per row and SkewV moves y per column. Multiplying by size minus one means a 1-pixel
    /// side has no displacement. Example: 10x10 with SkewH 2 and no rotation puts p11 at (28,10),
    /// giving box 0,0,28,10.
    /// </summary>
    public static Rectangle GetSkewedAABB(TileInstance tile, Point size)
    {
        Rectangle buildRect = new Rectangle(0, 0, size.X, size.Y);
        // Without skew it defers to GetRotatedAABB, including its near-zero angle shortcut.
        if (tile.SkewH == 0 && tile.SkewV == 0)
            return GetRotatedAABB(buildRect, tile.RotationDeg);

        float width = Math.Max(1, size.X);
        float height = Math.Max(1, size.Y);
        float xDiv = Math.Max(0f, width - 1f);
        float yDiv = Math.Max(0f, height - 1f);

        float skewH = tile.SkewH;
        float skewV = tile.SkewV;

        Vector2 p00 = new Vector2(0f, 0f);
        Vector2 p10 = new Vector2(width, skewV * xDiv);
        Vector2 p11 = new Vector2(width + skewH * yDiv, height + skewV * xDiv);
        Vector2 p01 = new Vector2(skewH * yDiv, height);

        // The pivot is the centre of the unskewed rect, not of the skewed shape.
        Vector2 center = new Vector2(width * 0.5f, height * 0.5f);
        float rotation = MathHelper.ToRadians(tile.RotationDeg);

        Vector2 RotateAroundCenter(Vector2 p)
        {
            return Rotate(p - center, rotation) + center;
        }

        Vector2 rp00 = RotateAroundCenter(p00);
        Vector2 rp10 = RotateAroundCenter(p10);
        Vector2 rp11 = RotateAroundCenter(p11);
        Vector2 rp01 = RotateAroundCenter(p01);

        float minX = MathF.Min(MathF.Min(rp00.X, rp10.X), MathF.Min(rp11.X, rp01.X));
        float minY = MathF.Min(MathF.Min(rp00.Y, rp10.Y), MathF.Min(rp11.Y, rp01.Y));
        float maxX = MathF.Max(MathF.Max(rp00.X, rp10.X), MathF.Max(rp11.X, rp01.X));
        float maxY = MathF.Max(MathF.Max(rp00.Y, rp10.Y), MathF.Max(rp11.Y, rp01.Y));

        int x = (int)MathF.Floor(minX);
        int y = (int)MathF.Floor(minY);
        int w = (int)MathF.Ceiling(maxX) - x;
        int h = (int)MathF.Ceiling(maxY) - y;

        return new Rectangle(x, y, Math.Max(1, w), Math.Max(1, h));
    }

    public static Rectangle GetTiledBounds(TileInstance tile, SpriteDefinition? sprite)
    {
        Point size = GetBaseSize(tile, sprite);
        return GetTiledBounds(tile, size);
    }

    /// <summary>
    /// Yields (RepeatX+1)*(RepeatY+1) unrotated rects, x varying fastest. Example: size 16 at (0,0)
    /// with both repeats 1 and offsets 0 gives (0,0), (16,0), (0,16), (16,16). As an iterator it
    /// reads the tile's fields only while it is being enumerated.
    /// </summary>
    public static IEnumerable<Rectangle> EnumerateTileDestinations(TileInstance tile, Point size)
    {
        int rx = Math.Max(0, tile.RepeatX);
        int ry = Math.Max(0, tile.RepeatY);
        int stepX = size.X + tile.RepeatOffsetX;
        int stepY = size.Y + tile.RepeatOffsetY;
        for (int y = 0; y <= ry; y++)
        {
            for (int x = 0; x <= rx; x++)
            {
                yield return new Rectangle((int)tile.X + x * stepX, (int)tile.Y + y * stepY, size.X, size.Y);
            }
        }
    }

    public static IEnumerable<Rectangle> EnumerateTileDestinations(TileInstance tile, SpriteDefinition? sprite)
    {
        Point size = GetBaseSize(tile, sprite);
        return EnumerateTileDestinations(tile, size);
    }

    /// <summary>
    /// Same placement as EnumerateTileDestinations, but each copy is rotated about its own centre
    /// by GetRotatedAABB. Skew is not applied here.
    /// </summary>
    public static IEnumerable<Rectangle> EnumerateCollisionRects(TileInstance tile, Point size)
    {
        int rx = Math.Max(0, tile.RepeatX);
        int ry = Math.Max(0, tile.RepeatY);
        int stepX = size.X + tile.RepeatOffsetX;
        int stepY = size.Y + tile.RepeatOffsetY;

        for (int y = 0; y <= ry; y++)
        {
            for (int x = 0; x <= rx; x++)
            {
                Rectangle buildRect = new Rectangle((int)tile.X + x * stepX, (int)tile.Y + y * stepY, size.X, size.Y);
                yield return GetRotatedAABB(buildRect, tile.RotationDeg);
            }
        }
    }

    /// <summary>
    /// The base size is computed when this is called, while the copies themselves are produced
    /// lazily.
    /// </summary>
    public static IEnumerable<Rectangle> EnumerateCollisionRects(TileInstance tile, SpriteDefinition? sprite)
    {
        Point size = GetBaseSize(tile, sprite);
        return EnumerateCollisionRects(tile, size);
    }

    /// <summary>
    /// No sprite is passed, so for non-sprite kinds the size is the shape size plus stretch.
    /// Repeats are ignored.
    /// </summary>
    public static Rectangle GetEllipseBounds(TileInstance tile)
    {
        Point size = GetBaseSize(tile, null);
        Rectangle r = new Rectangle((int)tile.X, (int)tile.Y, size.X, size.Y);
        return GetRotatedAABB(r, tile.RotationDeg);
    }

    public static Rectangle GetBezierBounds(TileInstance tile)
    {
        // With no points it falls back to the unrotated base rect.
        if (tile.BezierPoints == null || tile.BezierPoints.Count == 0)
        {
            Point s = GetBaseSize(tile, null);
            return new Rectangle((int)tile.X, (int)tile.Y, s.X, s.Y);
        }

        // Points are stored in unstretched shape space and scaled to the stretched size. Example:
        // ShapeWidth 20 with StretchX 10 gives scaleX 1.5, so a point at X 10 lands at 15.
        float baseW = Math.Max(1, tile.ShapeWidth);
        float baseH = Math.Max(1, tile.ShapeHeight);
        int stretchX = Math.Max(0, tile.StretchX);
        int stretchY = Math.Max(0, tile.StretchY);
        float scaleX = (float)(baseW + stretchX) / baseW;
        float scaleY = (float)(baseH + stretchY) / baseH;

        float rotation = MathHelper.ToRadians(tile.RotationDeg);

        // Rotation pivots on the centre of the stretched box.
        Vector2 center = new Vector2((baseW + stretchX) * 0.5f, (baseH + stretchY) * 0.5f);

        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;

        foreach (BezierPoint bp in tile.BezierPoints)
        {
            Vector2 p = new Vector2(bp.Position.X * scaleX, bp.Position.Y * scaleY);
            p = Rotate(p - center, rotation) + center;
            Vector2 worldP = new Vector2(tile.X, tile.Y) + p;

            minX = MathF.Min(minX, worldP.X); minY = MathF.Min(minY, worldP.Y);
            maxX = MathF.Max(maxX, worldP.X); maxY = MathF.Max(maxY, worldP.Y);

            // Handles are scaled and rotated exactly like positions, so they are treated as
            // coordinates in the same shape space, and they widen the box too.
            Vector2 hIn = new Vector2(bp.HandleIn.X * scaleX, bp.HandleIn.Y * scaleY);
            Vector2 hOut = new Vector2(bp.HandleOut.X * scaleX, bp.HandleOut.Y * scaleY);

            hIn = Rotate(hIn - center, rotation) + center;
            hOut = Rotate(hOut - center, rotation) + center;

            Vector2 worldHIn = new Vector2(tile.X, tile.Y) + hIn;
            Vector2 worldHOut = new Vector2(tile.X, tile.Y) + hOut;

            minX = MathF.Min(minX, MathF.Min(worldHIn.X, worldHOut.X));
            minY = MathF.Min(minY, MathF.Min(worldHIn.Y, worldHOut.Y));
            maxX = MathF.Max(maxX, MathF.Max(worldHIn.X, worldHOut.X));
            maxY = MathF.Max(maxY, MathF.Max(worldHIn.Y, worldHOut.Y));
        }

        // Floor and Ceiling round outward, and the size is kept at least 1.
        int x = (int)MathF.Floor(minX);
        int y = (int)MathF.Floor(minY);
        int w = (int)MathF.Ceiling(maxX) - x;
        int h = (int)MathF.Ceiling(maxY) - y;

        return new Rectangle(x, y, Math.Max(1, w), Math.Max(1, h));
    }

    /// <summary>
    /// This is the standard 2D rotation matrix. With y pointing down on screen, positive angles
    /// turn clockwise.
    /// </summary>
    private static Vector2 Rotate(Vector2 v, float rotation)
    {
        float cos = MathF.Cos(rotation);
        float sin = MathF.Sin(rotation);
        return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }
}
