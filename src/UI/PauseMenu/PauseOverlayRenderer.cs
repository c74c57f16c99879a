/*
 * Builds the pause-screen image by running the scene through the supplied shader and writing the
 * result into the caller's render target. Apply sets the shader's fade, desaturation, tint, blur
 * and texel parameters, plus ripple data from a PauseRippleTracker when one is given. It then
 * draws the scene through the effect into a cached work target and copies that target to the
 * output. When a region is given, the scene is first copied into a second cached target, and only
 * that rectangle of the shaded image is laid over the unshaded scene. Both cached targets are
 * reallocated only when the output size changes or the target has been disposed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.UI.PauseMenu
{
    /// <summary>
    /// Overlay pipeline for the in-game pause: render the captured world, desaturate with blue tint,
    /// fade, and submit for display.
    /// </summary>
    public sealed class PauseOverlayRenderer
    {
        private readonly GraphicsDevice _device;
        private readonly SpriteBatch _batch;
        private readonly Effect _effect;

        /// <summary>
        /// Holds the shader's output each call; _tempRT is allocated only once a region has been
        /// requested.
        /// </summary>
        private RenderTarget2D? _workRT;
        private RenderTarget2D? _tempRT;
        private int _width;
        private int _height;

        public PauseOverlayRenderer(GraphicsDevice device, SpriteBatch batch, Effect effect)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _batch = batch ?? throw new ArgumentNullException(nameof(batch));
            _effect = effect ?? throw new ArgumentNullException(nameof(effect));
        }

        /// <summary>
        /// Applies the overlay effect. If region is set, applies effect only to that rectangle.
        /// When rippleTracker is set, passes ripple data to the shader for water-like ripple effect.
        /// </summary>
        public void Apply(Texture2D sceneTexture, RenderTarget2D outputRT, float fadeAlpha, Rectangle? region = null,
            float currentTimeSeconds = 0f, PauseRippleTracker? rippleTracker = null)
        {
            // Returns before any parameter is set or any render target is bound, so nothing is
            // drawn.
            if (sceneTexture == null || outputRT == null)
            {
                return;
            }

            // All sizes come from the output target, so a scene texture of another size is
            // stretched to w by h.
            int w = outputRT.Width;
            int h = outputRT.Height;
            EnsureWorkRT(w, h);
            if (region.HasValue)
            {
                EnsureTempRT(w, h);
            }

            // Parameters are looked up by name and set through ?., so a shader without one of them
            // simply skips it. The fade value is clamped, so 1.5 becomes 1 and -0.2 becomes 0.
            _effect.Parameters["FadeAlpha"]?.SetValue(Math.Clamp(fadeAlpha, 0f, 1f));
            _effect.Parameters["DesatAmount"]?.SetValue(0.8f);
            _effect.Parameters["BlueTint"]?.SetValue(PauseMenuConstants.PauseBlueTint);
            // For a 1920x1080 output this is about (0.00052, 0.00093), the size of one pixel in
            // texture coordinates.
            _effect.Parameters["TexelSize"]?.SetValue(new Vector2(1f / w, 1f / h));
            _effect.Parameters["BlurRadius"]?.SetValue(1f);

            if (rippleTracker != null)
            {
                _effect.Parameters["RippleCurrentTime"]?.SetValue(currentTimeSeconds);
                _effect.Parameters["SourceSize"]?.SetValue(new Vector2(w, h));
                _effect.Parameters["RippleCount"]?.SetValue(0f);
                _effect.Parameters["RippleSpeed"]?.SetValue(180f);
                _effect.Parameters["RippleRingWidth"]?.SetValue(28f);
                _effect.Parameters["RippleAmplitude"]?.SetValue(1f);
                // The eight slots match the eight numbered center and start-time parameters, and
                // the tracker keeps at most eight ripples. The arrays are new on each call, so
                // slots past rippleCount stay zero.
                const int maxRipples = 8;
                var cx = new float[maxRipples];
                var cy = new float[maxRipples];
                var st = new float[maxRipples];
                // The centers come back as fractions in [0,1), because the tracker draws them from
                // NextDouble.
                rippleTracker.GetRippleData(currentTimeSeconds, cx, cy, st, out int rippleCount);
                _effect.Parameters["RippleCount"]?.SetValue((float)rippleCount);
                _effect.Parameters["RippleCenter0"]?.SetValue(new Vector2(cx[0], cy[0]));
                _effect.Parameters["RippleCenter1"]?.SetValue(new Vector2(cx[1], cy[1]));
                _effect.Parameters["RippleCenter2"]?.SetValue(new Vector2(cx[2], cy[2]));
                _effect.Parameters["RippleCenter3"]?.SetValue(new Vector2(cx[3], cy[3]));
                _effect.Parameters["RippleCenter4"]?.SetValue(new Vector2(cx[4], cy[4]));
                _effect.Parameters["RippleCenter5"]?.SetValue(new Vector2(cx[5], cy[5]));
                _effect.Parameters["RippleCenter6"]?.SetValue(new Vector2(cx[6], cy[6]));
                _effect.Parameters["RippleCenter7"]?.SetValue(new Vector2(cx[7], cy[7]));
                _effect.Parameters["RippleStartTime0"]?.SetValue(st[0]);
                _effect.Parameters["RippleStartTime1"]?.SetValue(st[1]);
                _effect.Parameters["RippleStartTime2"]?.SetValue(st[2]);
                _effect.Parameters["RippleStartTime3"]?.SetValue(st[3]);
                _effect.Parameters["RippleStartTime4"]?.SetValue(st[4]);
                _effect.Parameters["RippleStartTime5"]?.SetValue(st[5]);
                _effect.Parameters["RippleStartTime6"]?.SetValue(st[6]);
                _effect.Parameters["RippleStartTime7"]?.SetValue(st[7]);
            }

            if (region.HasValue)
            {
                Rectangle r = region.Value;
                // The scene is copied unchanged so that one texture serves both as the shader's
                // input and as the untouched background.
                _device.SetRenderTarget(_tempRT);
                _device.Clear(Color.Transparent);
                _batch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
                _batch.Draw(sceneTexture, new Rectangle(0, 0, w, h), Color.White);
                _batch.End();

                _device.SetRenderTarget(_workRT);
                _device.Clear(Color.Transparent);
                // The shader runs over the whole frame, even though only rectangle r is kept.
                _batch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null, _effect);
                _batch.Draw(_tempRT!, new Rectangle(0, 0, w, h), Color.White);
                _batch.End();

                // The output is not cleared, and SpriteBatch blends with alpha by default when
                // given null, so its earlier contents show through any pixels that are not opaque.
                _device.SetRenderTarget(outputRT);
                _batch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
                _batch.Draw(_tempRT!, new Rectangle(0, 0, w, h), Color.White);
                // The source and destination rectangles are the same, so the shaded pixels land
                // where they came from. For example, r = (100,50,200,100) replaces only that
                // 200x100 patch.
                _batch.Draw(_workRT!, r, r, Color.White);
                _batch.End();
            }
            else
            {
                _device.SetRenderTarget(_workRT);
                _device.Clear(Color.Transparent);
                _batch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null, _effect);
                _batch.Draw(sceneTexture, new Rectangle(0, 0, w, h), Color.White);
                _batch.End();

                _device.SetRenderTarget(outputRT);
                _batch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
                _batch.Draw(_workRT!, new Rectangle(0, 0, w, h), Color.White);
                _batch.End();
            }
        }

        /// <summary>
        /// The target is kept while its size matches and it is not disposed. It is created with
        /// DiscardContents, which is why each pass clears it and redraws it in full.
        /// </summary>
        private void EnsureWorkRT(int width, int height)
        {
            if (_workRT != null && _workRT.Width == width && _workRT.Height == height && !_workRT.IsDisposed)
            {
                return;
            }

            _workRT?.Dispose();
            _workRT = new RenderTarget2D(_device, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
            _width = width;
            _height = height;
        }

        /// <summary>
        /// Follows the same reuse rule as the work target, but runs only on calls that pass a
        /// region. Once created, the target is kept for later calls.
        /// </summary>
        private void EnsureTempRT(int width, int height)
        {
            if (_tempRT != null && _tempRT.Width == width && _tempRT.Height == height && !_tempRT.IsDisposed)
            {
                return;
            }

            _tempRT?.Dispose();
            _tempRT = new RenderTarget2D(_device, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
        }
    }
}
