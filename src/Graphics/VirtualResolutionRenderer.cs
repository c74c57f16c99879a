/*
 * Renders a frame at a fixed virtual resolution into an offscreen target, then scales it onto the
 * back buffer. Callers use BeginToTarget, draw the game, then EndToBackbuffer. BeginToTarget
 * lazily creates the target and redirects drawing to it. EndToBackbuffer gets the placement from
 * ComputeDestinationRectangle, which stretches, scales smoothly or scales by whole numbers
 * depending on Mode and the smoothing flag, and picks point or linear sampling to match.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Graphics
{
    public sealed class VirtualResolutionRenderer
    {
        /// <summary>
        /// Null until the first EnsureRenderTarget call.
        /// </summary>
        private RenderTarget2D? _renderTarget;

        public int VirtualWidth { get; }
        public int VirtualHeight { get; }
        public VideoMode Mode { get; set; }
        public RenderTarget2D? RenderTarget => _renderTarget;

        public VirtualResolutionRenderer(int virtualWidth, int virtualHeight)
        {
            VirtualWidth = virtualWidth;
            VirtualHeight = virtualHeight;
        }

        public void EnsureRenderTarget(GraphicsDevice graphicsDevice)
        {
            // Keeps the existing target unless it is missing, disposed or the wrong size.
            if (_renderTarget != null &&
                _renderTarget.Width == VirtualWidth &&
                _renderTarget.Height == VirtualHeight &&
                !_renderTarget.IsDisposed)
            {
                return;
            }

            _renderTarget?.Dispose();

            // DiscardContents means the contents are not kept once another target is set, so each
            // frame must be fully redrawn between Begin and End.
            _renderTarget = new RenderTarget2D(
                graphicsDevice,
                VirtualWidth,
                VirtualHeight,
                false,
                SurfaceFormat.Color,
                DepthFormat.None,
                0,
                RenderTargetUsage.DiscardContents);
        }

        public void BeginToTarget(GraphicsDevice graphicsDevice, Color clearColor)
        {
            EnsureRenderTarget(graphicsDevice);
            graphicsDevice.SetRenderTarget(_renderTarget);
            graphicsDevice.Clear(clearColor);
        }

        public void EndToBackbuffer(GraphicsDevice graphicsDevice, SpriteBatch spriteBatch, bool useSmoothScaling = false)
        {
            graphicsDevice.SetRenderTarget(null);
            // Black clear fills any letterbox or pillarbox bars left around the destination
            // rectangle.
            graphicsDevice.Clear(Color.Black);

            // Nothing has been rendered if BeginToTarget never ran, so only the black clear is
            // shown.
            if (_renderTarget == null)
                return;

            var presentationParameters = graphicsDevice.PresentationParameters;
            int backBufferWidth = presentationParameters.BackBufferWidth;
            int backBufferHeight = presentationParameters.BackBufferHeight;

            Rectangle destination = ComputeDestinationRectangle(backBufferWidth, backBufferHeight, useSmoothScaling);

            // Sampler: Pixel Art = Point, Smooth = Linear
            SamplerState samplerState = SamplerState.PointClamp;

            // Only the width ratio is tested, e.g. 320 wide drawn 1280 wide gives exactly 4, so
            // point sampling stays, while 3.125 switches to linear.
            if (useSmoothScaling || Mode == VideoMode.Stretch)
            {
                // For Smooth or Stretch modes, use linear filtering for better quality
                float scale = (float)destination.Width / VirtualWidth;
                float nearestInteger = (float)System.Math.Round(scale);

                // Only use point sampling if we have an exact integer scale
                if (nearestInteger >= 1f && System.Math.Abs(scale - nearestInteger) < 0.01f)
                {
                    samplerState = SamplerState.PointClamp;
                }
                else
                {
                    samplerState = SamplerState.LinearClamp;
                }
            }

            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                samplerState,
                null,
                null);

            spriteBatch.Draw(_renderTarget, destination, Color.White);
            spriteBatch.End();
        }

        public Rectangle ComputeDestinationRectangle(int backBufferWidth, int backBufferHeight, bool useSmoothScaling = false)
        {
            if (Mode == VideoMode.Stretch)
            {
                return new Rectangle(0, 0, backBufferWidth, backBufferHeight);
            }

            // For Smooth mode: scale proportionally without rounding to integer
            if (useSmoothScaling)
            {
                // Calculate aspect-ratio preserving scale
                float scaleX = backBufferWidth / (float)VirtualWidth;
                float scaleY = backBufferHeight / (float)VirtualHeight;
                // The smaller axis ratio keeps the aspect ratio, e.g. 320x180 into 1000x600 gives
                // min(3.125, 3.33) = 3.125, a 1000x562 rectangle at (0, 19).
                float scale = System.Math.Min(scaleX, scaleY);

                // Use continuous scaling without rounding for smoothest option
                int scaledWidth = (int)(VirtualWidth * scale);
                int scaledHeight = (int)(VirtualHeight * scale);

                int x = (backBufferWidth - scaledWidth) / 2;
                int y = (backBufferHeight - scaledHeight) / 2;

                return new Rectangle(x, y, scaledWidth, scaledHeight);
            }

            // For Window mode (pixel perfect): use integer scaling
            int integerScaleX = backBufferWidth / VirtualWidth;
            int integerScaleY = backBufferHeight / VirtualHeight;
            // Integer division floors each ratio, e.g. 320x180 into 1366x768 gives 4, a 1280x720
            // rectangle at (43, 24). The floor of 1 keeps a 1x image even when the back buffer is
            // smaller, giving negative offsets that crop the edges.
            int integerScale = System.Math.Max(1, System.Math.Min(integerScaleX, integerScaleY));

            int finalWidth = VirtualWidth * integerScale;
            int finalHeight = VirtualHeight * integerScale;

            int posX = (backBufferWidth - finalWidth) / 2;
            int posY = (backBufferHeight - finalHeight) / 2;

            return new Rectangle(posX, posY, finalWidth, finalHeight);
        }
    }
}
