/*
 * Describes a rectangular light by its half-extents and finds how far a ray from its centre
 * travels before it leaves the rectangle.
 */
using System;
using Xna = Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Graphics;

internal readonly struct LightBounds
{
    public readonly float HalfWidth;
    public readonly float HalfHeight;

    public LightBounds(float halfWidth, float halfHeight)
    {
        HalfWidth = MathF.Max(0f, halfWidth);
        HalfHeight = MathF.Max(0f, halfHeight);
    }

    public bool IsPoint => HalfWidth <= 0f && HalfHeight <= 0f;

    public float DistanceToBoundaryAlongRay(Xna.Vector2 dir)
    {
        if (IsPoint)
        {
            return 0f;
        }

        float lenSq = dir.LengthSquared();
        if (lenSq < 1e-10f)
        {
            return 0f;
        }

        float invLen = 1f / MathF.Sqrt(lenSq);
        float absX = MathF.Abs(dir.X * invLen);
        float absY = MathF.Abs(dir.Y * invLen);

        // The ray exits through whichever side it reaches first, and an axis the direction barely
        // moves along never limits it. For half-extents 2 by 1 and direction (1,1), tx is about
        // 2.83 and ty about 1.41, so the result is 1.41.
        float tx = absX < 1e-6f ? float.MaxValue : HalfWidth / absX;
        float ty = absY < 1e-6f ? float.MaxValue : HalfHeight / absY;
        return MathF.Min(tx, ty);
    }
}
