using System;
using System.Collections.Generic;

namespace Selvador.UI.PauseMenu
{
    /// <summary>
    /// Tracks menu change events and exposes ripple data for the overlay shader.
    /// Ripples spawn from random points on the overlay when the selected menu item or submenu changes.
    /// </summary>
    public sealed class PauseRippleTracker
    {
        private readonly Random _rnd = new();
        private readonly List<Ripple> _ripples = new();
        private int _prevMainIndex = -1;
        private PauseSubmenuKind _prevSubmenu;
        private int _prevSubmenuIndex = -1;
        private bool _initialized;

        private struct Ripple
        {
            public float CenterX;
            public float CenterY;
            public float StartTime;
        }

        /// <summary>
        /// Updates ripple state. Call each frame when the pause overlay is active.
        /// </summary>
        public void Update(PauseMenuState? state, double totalTimeSeconds)
        {
            if (state == null)
            {
                return;
            }

            float now = (float)totalTimeSeconds;
            bool changed = _initialized && (
                state.MainIndex != _prevMainIndex ||
                state.Submenu != _prevSubmenu ||
                state.SubmenuIndex != _prevSubmenuIndex);

            _initialized = true;
            _prevMainIndex = state.MainIndex;
            _prevSubmenu = state.Submenu;
            _prevSubmenuIndex = state.SubmenuIndex;

            if (changed)
            {
                const int maxRipples = 8;
                if (_ripples.Count < maxRipples)
                {
                    _ripples.Add(new Ripple
                    {
                        CenterX = (float)_rnd.NextDouble(),
                        CenterY = (float)_rnd.NextDouble(),
                        StartTime = now
                    });
                }
            }

            // Remove ripples older than the maximum age
            const float maxAge = 1.4f;
            for (int i = _ripples.Count - 1; i >= 0; i--)
            {
                float age = now - _ripples[i].StartTime;
                if (age > maxAge)
                {
                    _ripples.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Copies the active ripples into the given arrays, limited by the shortest array, and returns how many were written.
        /// </summary>
        public void GetRippleData(float currentTime, float[] centerX, float[] centerY, float[] startTime, out int count)
        {
            count = Math.Min(_ripples.Count, centerX?.Length ?? 0);
            if (centerX == null || centerY == null || startTime == null)
            {
                count = 0;
                return;
            }

            count = Math.Min(count, Math.Min(centerY.Length, startTime.Length));
            for (int i = 0; i < count; i++)
            {
                var r = _ripples[i];
                centerX[i] = r.CenterX;
                centerY[i] = r.CenterY;
                startTime[i] = r.StartTime;
            }
        }
    }
}
