/*
 * Describes one item falling from StartPosition to TargetPosition; GetCurrentPosition eases the
 * externally set Progress along a quadratic curve and lerps between the two points.
 */
using System;
using Microsoft.Xna.Framework;
using Selvador.Entities;

namespace Selvador.UI
{
    /// <summary>
    /// Represents an animating item falling to the ground.
    /// </summary>
    public class ItemDropAnimation
    {
        public ItemEntity Item { get; set; }
        public Vector2 StartPosition { get; set; }
        public Vector2 TargetPosition { get; set; }
        public float Progress { get; set; }

        public ItemDropAnimation(ItemEntity item, Vector2 startPosition, Vector2 targetPosition)
        {
            Item = item;
            StartPosition = startPosition;
            TargetPosition = targetPosition;
            Progress = 0f;
        }

        public Vector2 GetCurrentPosition()
        {
            // Ease-in-out quadratic interpolation
            float t = EaseInOutQuad(Progress);
            return Vector2.Lerp(StartPosition, TargetPosition, t);
        }

        private float EaseInOutQuad(float t)
        {
            // Below 0.5 the curve is 2t², and above it is 1 − (2 − 2t)²/2; for example 0.25 gives
            // 0.125 and 0.75 gives 0.875, and both halves meet at 0.5. Progress is not clamped
            // here.
            return t < 0.5f ? 2 * t * t : 1f - MathF.Pow(-2f * t + 2f, 2f) / 2f;
        }
    }
}
