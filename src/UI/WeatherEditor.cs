/*
 * Weather editor: a draggable tool window over WeatherData.Effects. The toolbar adds a Rain, Snow
 * or Heat effect or stops the running weather. Each effect row toggles Enabled and steps the
 * chance per minute, the duration min/max and the intensity of its type (rain and snow 1-12,
 * heat 0-1); its Test button asks the caller to start that effect now, Del removes it. The list
 * scrolls one row per wheel notch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.Graphics;

namespace Selvador.UI
{
    /// <summary>
    /// The editor does not store the WeatherData; HandleClick and Draw take it on each call and
    /// edit data.Effects in place. The caller acts on the returned UiResult, for example to start a
    /// test effect or stop the weather.
    /// </summary>
    public sealed class WeatherEditor
    {
        private const int HeaderHeight = 22;
        private const int ListTop = 50;
        private const int RowHeight = 78;
        private const int LineHeight = 18;

        private enum Control { AddRain, AddSnow, AddHeat, Stop, Enabled, Test, Delete, ChanceMinus, ChancePlus, DurationMinMinus, DurationMinPlus, DurationMaxMinus, DurationMaxPlus, IntensityMinus, IntensityPlus }

        // Toolbar buttons: x offset and width, at y 26 inside the window.
        private static readonly (Control Control, int X, int Width, string Text)[] ToolbarButtons =
        {
            (Control.AddRain, 6, 60, "+Rain"),
            (Control.AddSnow, 70, 60, "+Snow"),
            (Control.AddHeat, 134, 60, "+Heat"),
            (Control.Stop, 198, 60, "Stop")
        };

        // Row buttons: line inside the row, x offset and width.
        private static readonly (Control Control, int Line, int X, int Width, string Text)[] RowButtons =
        {
            (Control.Enabled, 0, 6, 16, ""),
            (Control.Test, 0, 290, 50, "Test"),
            (Control.Delete, 0, 344, 44, "Del"),
            (Control.ChanceMinus, 1, 170, 20, "-"),
            (Control.ChancePlus, 1, 194, 20, "+"),
            (Control.DurationMinMinus, 2, 110, 20, "-"),
            (Control.DurationMinPlus, 2, 134, 20, "+"),
            (Control.DurationMaxMinus, 2, 290, 20, "-"),
            (Control.DurationMaxPlus, 2, 314, 20, "+"),
            (Control.IntensityMinus, 3, 170, 20, "-"),
            (Control.IntensityPlus, 3, 194, 20, "+")
        };

        /// <summary>
        /// Only the drag state and the scroll index live here; all effect values are read from the
        /// WeatherData passed in.
        /// </summary>
        private readonly Texture2D _pixel;
        private readonly BitmapFont? _bitmapFont;
        private bool _dragging;
        private Point _dragOffset;
        /// <summary>
        /// Index of the first visible effect row. Row positions are computed relative to it.
        /// </summary>
        private int _scrollIndex;

        /// <summary>What a click did: Consumed, DataChanged, an effect to start now, or a stop.</summary>
        public readonly record struct UiResult(bool Consumed, bool DataChanged = false, WeatherEffectData? TestEffect = null, bool StopWeather = false);

        /// <summary>
        /// Public and settable, so the caller can also place the window. Header drags move it as
        /// well.
        /// </summary>
        public Rectangle Bounds { get; set; }

        public WeatherEditor(Texture2D pixel, BitmapFont? bitmapFont, Rectangle bounds)
        {
            _pixel = pixel;
            _bitmapFont = bitmapFont;
            Bounds = bounds;
        }

        public bool Contains(Point pos) => Bounds.Contains(pos);

        /// <summary>
        /// A press on the 22-pixel header starts a drag. While dragging, the grab offset stays
        /// fixed under the cursor until the button is released, and every handled call returns
        /// true.
        /// </summary>
        public bool HandleDrag(Point pos, bool leftDown, bool justPressed)
        {
            if (justPressed && new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, HeaderHeight).Contains(pos))
            {
                _dragging = true;
                _dragOffset = new Point(pos.X - Bounds.X, pos.Y - Bounds.Y);
                return true;
            }

            if (_dragging)
            {
                if (!leftDown)
                {
                    _dragging = false;
                    return true;
                }
                Bounds = new Rectangle(pos.X - _dragOffset.X, pos.Y - _dragOffset.Y, Bounds.Width, Bounds.Height);
                return true;
            }
            return false;
        }

        /// <summary>One row per wheel notch; wheel up shows earlier rows.</summary>
        public void ScrollList(int wheelDelta, int effectCount)
        {
            // The editor does not hold the effect list, so the caller passes in its count to set
            // the scroll limit. Example: 6 effects with 4 visible rows clamp the scroll to 0..2.
            _scrollIndex = Math.Clamp(_scrollIndex - Math.Sign(wheelDelta), 0, Math.Max(0, effectCount - VisibleRows));
        }

        public UiResult HandleClick(Point pos, bool justPressed, WeatherData data)
        {
            // Presses outside the window report Consumed false. Any press inside reports Consumed
            // true, even when it misses every control, so it does not reach whatever lies
            // underneath.
            if (!justPressed || !Bounds.Contains(pos))
                return new UiResult(false);

            foreach (var button in ToolbarButtons)
            {
                if (!ToolbarRect(button.X, button.Width).Contains(pos))
                    continue;
                if (button.Control == Control.Stop)
                    return new UiResult(true, StopWeather: true);
                data.Effects.Add(CreateEffect(button.Control == Control.AddRain ? WeatherType.Rain : button.Control == Control.AddSnow ? WeatherType.Snow : WeatherType.Heat));
                // Scrolls so the new effect is in view. Example: 5 effects with 4 visible rows
                // gives a scroll of 1.
                _scrollIndex = Math.Max(0, data.Effects.Count - VisibleRows);
                return new UiResult(true, true);
            }

            // Only visible rows are hit-tested. Each row's buttons are placed from the same rowTop
            // that Draw uses.
            for (int i = _scrollIndex; i < data.Effects.Count && i < _scrollIndex + VisibleRows; i++)
            {
                int rowTop = Bounds.Y + ListTop + (i - _scrollIndex) * RowHeight;
                foreach (var button in RowButtons)
                {
                    if (RowRect(rowTop, button.Line, button.X, button.Width).Contains(pos))
                        return ApplyRowControl(data, i, button.Control);
                }
            }
            return new UiResult(true);
        }

        public void Draw(SpriteBatch spriteBatch, WeatherData data)
        {
            spriteBatch.Draw(_pixel, Bounds, Color.Black * 0.8f);
            DrawRectOutline(spriteBatch, Bounds, Color.White * 0.6f);
            spriteBatch.Draw(_pixel, new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, HeaderHeight), Color.DarkSlateGray * 0.9f);
            DrawText(spriteBatch, "Weather Editor", Bounds.X + 6, Bounds.Y + 6, Color.White);

            foreach (var button in ToolbarButtons)
                DrawButton(spriteBatch, ToolbarRect(button.X, button.Width), button.Text);

            if (data.Effects.Count == 0)
                DrawText(spriteBatch, "No effects. Add one above.", Bounds.X + 6, Bounds.Y + ListTop + 4, Color.Gray);

            // The data may have a different effect count than at the last scroll or delete, so the
            // scroll is clamped again before rows are drawn.
            _scrollIndex = Math.Clamp(_scrollIndex, 0, Math.Max(0, data.Effects.Count - VisibleRows));
            for (int i = _scrollIndex; i < data.Effects.Count && i < _scrollIndex + VisibleRows; i++)
            {
                var effect = data.Effects[i];
                int rowTop = Bounds.Y + ListTop + (i - _scrollIndex) * RowHeight;
                DrawRectOutline(spriteBatch, new Rectangle(Bounds.X + 2, rowTop - 2, Bounds.Width - 4, RowHeight - 2), Color.White * 0.25f);

                foreach (var button in RowButtons)
                {
                    var rect = RowRect(rowTop, button.Line, button.X, button.Width);
                    // The Enabled box shows "x" while the effect is on and is empty otherwise.
                    DrawButton(spriteBatch, rect, button.Control == Control.Enabled && effect.Enabled ? "x" : button.Text);
                }

                // Shows only the intensity field that matches the effect's type. Heat is a
                // fraction and is printed with one decimal.
                string intensity = effect.Type switch
                {
                    WeatherType.Rain => effect.RainIntensity.ToString(),
                    WeatherType.Snow => effect.SnowIntensity.ToString(),
                    _ => effect.HeatIntensity.ToString("0.0")
                };
                DrawText(spriteBatch, $"{effect.Type} #{i + 1}", Bounds.X + 28, rowTop + 4, effect.Enabled ? Color.White : Color.Gray);
                DrawText(spriteBatch, $"Chance/min: {effect.ChancePerMinute:0.00}", Bounds.X + 6, rowTop + 4 + LineHeight, Color.White);
                DrawText(spriteBatch, $"Min: {effect.DurationMin:0}s", Bounds.X + 6, rowTop + 4 + 2 * LineHeight, Color.White);
                DrawText(spriteBatch, $"Max: {effect.DurationMax:0}s", Bounds.X + 186, rowTop + 4 + 2 * LineHeight, Color.White);
                DrawText(spriteBatch, $"Intensity: {intensity}", Bounds.X + 6, rowTop + 4 + 3 * LineHeight, Color.White);
            }
        }

        /// <summary>
        /// Number of whole rows that fit below ListTop, at least 1. Example: a height of 400 gives
        /// (400 - 50) / 78 = 4.
        /// </summary>
        private int VisibleRows => Math.Max(1, (Bounds.Height - ListTop) / RowHeight);

        private Rectangle ToolbarRect(int x, int width) => new Rectangle(Bounds.X + x, Bounds.Y + 26, width, 18);

        /// <summary>
        /// Button rectangles are 16 pixels high and start 1 pixel into their line, while text sits
        /// 4 pixels into its line.
        /// </summary>
        private Rectangle RowRect(int rowTop, int line, int x, int width) => new Rectangle(Bounds.X + x, rowTop + 1 + line * LineHeight, width, 16);

        /// <summary>
        /// All three intensity fields are set, but only the one matching Type is shown and stepped.
        /// </summary>
        private static WeatherEffectData CreateEffect(WeatherType type)
        {
            return new WeatherEffectData
            {
                Type = type,
                Enabled = true,
                ChancePerMinute = 0.1f,
                DurationMin = 30f,
                DurationMax = 60f,
                RainIntensity = 6,
                SnowIntensity = 6,
                HeatIntensity = 0.5f
            };
        }

        private UiResult ApplyRowControl(WeatherData data, int index, Control control)
        {
            var effect = data.Effects[index];
            switch (control)
            {
                case Control.Test:
                    // Testing returns the effect itself and leaves DataChanged false, since
                    // nothing is edited.
                    return new UiResult(true, TestEffect: effect);
                case Control.Delete:
                    data.Effects.RemoveAt(index);
                    // After a delete, the scroll is clamped to the shorter list so the view does
                    // not run past its end.
                    _scrollIndex = Math.Clamp(_scrollIndex, 0, Math.Max(0, data.Effects.Count - VisibleRows));
                    break;
                case Control.Enabled:
                    effect.Enabled = !effect.Enabled;
                    break;
                case Control.ChanceMinus:
                case Control.ChancePlus:
                    // Rounding to two decimals stops float drift from building up over many steps,
                    // for example 0.1 + 0.05 giving 0.15000001 instead of 0.15. The value stays
                    // within 0..1.
                    effect.ChancePerMinute = MathF.Round(Math.Clamp(effect.ChancePerMinute + (control == Control.ChancePlus ? 0.05f : -0.05f), 0f, 1f), 2);
                    break;
                case Control.DurationMinMinus:
                case Control.DurationMinPlus:
                    // Min never passes Max: raising it pushes Max along.
                    effect.DurationMin = Math.Clamp(effect.DurationMin + (control == Control.DurationMinPlus ? 5f : -5f), 5f, 600f);
                    effect.DurationMax = Math.Max(effect.DurationMax, effect.DurationMin);
                    break;
                case Control.DurationMaxMinus:
                case Control.DurationMaxPlus:
                    // Lowering Max drags Min down with it. Example: Min 65 and Max 65, then Max -
                    // gives Max 60 and pulls Min to 60. Both stay within 5..600 seconds.
                    effect.DurationMax = Math.Clamp(effect.DurationMax + (control == Control.DurationMaxPlus ? 5f : -5f), 5f, 600f);
                    effect.DurationMin = Math.Min(effect.DurationMin, effect.DurationMax);
                    break;
                default:
                    // Only IntensityMinus and IntensityPlus reach this branch; every other row
                    // control has its own case above.
                    int step = control == Control.IntensityPlus ? 1 : -1;
                    if (effect.Type == WeatherType.Rain)
                        effect.RainIntensity = Math.Clamp(effect.RainIntensity + step, 1, 12);
                    else if (effect.Type == WeatherType.Snow)
                        effect.SnowIntensity = Math.Clamp(effect.SnowIntensity + step, 1, 12);
                    else
                        effect.HeatIntensity = MathF.Round(Math.Clamp(effect.HeatIntensity + step * 0.1f, 0f, 1f), 1);
                    break;
            }
            // Every control except Test reaches this point and reports a data change.
            return new UiResult(true, true);
        }

        private void DrawButton(SpriteBatch spriteBatch, Rectangle rect, string text)
        {
            // Unlike the playlist editor's buttons, these have no hover highlight.
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.75f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.6f);
            DrawText(spriteBatch, text, rect.X + 4, rect.Y + 3, Color.White);
        }

        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
        }

        private void DrawText(SpriteBatch spriteBatch, string text, int x, int y, Color color)
        {
            // Draws nothing when no font was supplied.
            _bitmapFont?.DrawString(spriteBatch, text, x, y, color, 0, 0, Color.Black, 0);
        }
    }
}
