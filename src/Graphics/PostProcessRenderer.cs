/*
 * Draws a finished game frame centred and aspect-fitted into the window's back buffer. It can
 * first pass the frame through a chain of offscreen passes in a fixed order: gameplay-area filter,
 * phosphor persistence, VHS, then Scale2x. The CRT effect, when enabled, is applied in the final
 * draw rather than as a separate pass. Each pass renders into a render target owned by this class,
 * and that target becomes the next pass's input. The static flags and tunables are read on every
 * call. A pass runs only if its effect was supplied through LoadEffects. The gameplay filter set
 * by SetGameAreaFilter stays active until it is set again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Graphics;

// Manages post-processing effect chain and scaling for rendering to window.
public sealed class PostProcessRenderer
{
    private GraphicsDevice _device;
    private SpriteBatch _spriteBatch;

    // Effect programs (loaded externally)
    private Effect? _crtEffect;
    private Effect? _phosphorEffect;
    private Effect? _scale2xEffect;
    private Effect? _vhsEffect;
    private Effect? _oldMovieGameAreaEffect;
    private Effect? _overexposedGameAreaEffect;

    // Filter applied to the gameplay area only (set each frame by SetGameAreaFilter)
    private string _gameAreaFilter = string.Empty;
    /// <summary>
    /// Gameplay rectangle in virtual-frame pixels, already clipped; an empty rectangle disables the
    /// gameplay-area pass.
    /// </summary>
    private Rectangle _gameArea;

    // Render targets for intermediate passes
    private RenderTarget2D? _phosphorA;
    /// <summary>
    /// Ping-pong pair: A holds the latest phosphor output, which is the history read by the next
    /// frame, and B is the scratch target written each frame before the two are swapped.
    /// </summary>
    private RenderTarget2D? _phosphorB;
    private RenderTarget2D? _scale2xRT;
    private RenderTarget2D? _vhsRT;
    private RenderTarget2D? _gameAreaRT;
    /// <summary>
    /// False after the phosphor targets are (re)created, so the next frame seeds the history
    /// instead of blending against stale or blank contents.
    /// </summary>
    private bool _phosphorInit;
    /// <summary>
    /// Passed to the VHS shader as Frame and incremented once per VHS pass, so the first pass sees
    /// 0.
    /// </summary>
    private uint _vhsFrame;
    /// <summary>
    /// Xorshift state for Next01; it must stay non-zero, because xorshift maps zero to zero
    /// forever. The fixed seed gives the same noise-seed sequence on every run.
    /// </summary>
    private uint _vhsRng = 0x12345678;

    // User-facing options
    public static bool UseGreenMonitor = false;
    public static bool UseScale2x = false;
    public static bool UseCrt = true;
    public static bool UsePhosphor = false;
    public static bool UseVhs = false;

    // Effect tunables
    public static float PhosphorDecay = 0.55f;
    public static float CrtCurvature = 0.005f;
    public static float CrtBleed = 0.30f;
    public static float CrtScanlineIntensity = 0.35f;
    public static float CrtVignette = 0.25f;
    public static float CrtCornerRadius = 0.06f;
    public static float CrtCornerFeather = 0.022f;
    /// <summary>
    /// Measured in output pixels and converted to texture coordinates in SetupCrtParameters; the
    /// other tunables are passed to the shaders unchanged.
    /// </summary>
    public static float CrtEdgeFeather = 3.0f;
    public static float CrtBorderGlow = 1.0f;
    public static float CrtNoiseIntensity = 0.01f;
    public static float VhsStrength = 0.25f;
    public static float VhsChromaShift = 0.25f;
    public static float VhsLumaSmear = 0.30f;
    public static float VhsJitter = 0.05f;
    public static float VhsWobble = 0.12f;
    public static float VhsNoise = 0.22f;
    public static float VhsDropouts = 0.10f;
    public static float VhsHeadSwitch = 0.35f;

    public PostProcessRenderer(GraphicsDevice device, SpriteBatch spriteBatch)
    {
        _device = device;
        _spriteBatch = spriteBatch;
    }

    /// <summary>
    /// Passing null for an effect disables its pass. Each call replaces all six references, so
    /// omitted gameplay-area effects become null again.
    /// </summary>
    public void LoadEffects(Effect? crtEffect, Effect? phosphorEffect, Effect? scale2xEffect, Effect? vhsEffect, Effect? oldMovieGameAreaEffect = null, Effect? overexposedGameAreaEffect = null)
    {
        _crtEffect = crtEffect;
        _phosphorEffect = phosphorEffect;
        _scale2xEffect = scale2xEffect;
        _vhsEffect = vhsEffect;
        _oldMovieGameAreaEffect = oldMovieGameAreaEffect;
        _overexposedGameAreaEffect = overexposedGameAreaEffect;
    }

    /// <summary>
    /// Sets the filter ("OldMovie", "Overexposed", or empty for none) that RenderToWindow applies to
    /// the gameplay rectangle of the virtual frame, clipped to the virtual size.
    /// </summary>
    public void SetGameAreaFilter(string filterName, Rectangle gameArea, int virtualWidth, int virtualHeight)
    {
        // A null name is treated like the empty string, meaning no filter.
        _gameAreaFilter = filterName ?? string.Empty;
        // Example: gameArea (300,0,100,200) in a 320x180 frame clips to (300,0,20,180); a
        // rectangle lying wholly outside becomes empty, which skips the pass.
        _gameArea = Rectangle.Intersect(gameArea, new Rectangle(0, 0, virtualWidth, virtualHeight));
    }

    /// <summary>
    /// Render a game frame to the window with optional post-processing.
    /// </summary>
    public void RenderToWindow(
        Texture2D sourceTexture,
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight,
        float totalSeconds)
    {
        // A null source returns before the back buffer is even cleared.
        if (sourceTexture == null)
            return;

        _device.SetRenderTarget(null);
        _device.Clear(Color.Black);

        Texture2D workingTexture = sourceTexture;
        int workingWidth = sourceWidth;
        int workingHeight = sourceHeight;

        // Apply the gameplay-area filter
        Effect? gameAreaEffect = _gameAreaFilter == "OldMovie" ? _oldMovieGameAreaEffect
            : _gameAreaFilter == "Overexposed" ? _overexposedGameAreaEffect : null;
        if (gameAreaEffect != null && !_gameArea.IsEmpty)
        {
            workingTexture = ApplyGameAreaFilter(gameAreaEffect, workingTexture, workingWidth, workingHeight, totalSeconds);
        }

        // Apply phosphor persistence effect
        if (UsePhosphor && _phosphorEffect != null)
        {
            workingTexture = ApplyPhosphor(workingTexture, workingWidth, workingHeight);
        }

        // Apply VHS effect
        if (UseVhs && _vhsEffect != null)
        {
            workingTexture = ApplyVhs(workingTexture, workingWidth, workingHeight, totalSeconds);
        }

        // Apply Scale2x if enabled
        if (UseScale2x && _scale2xEffect != null)
        {
            // The working size is doubled so that the destination rectangle, the source rectangle
            // and the CRT SourceSize all describe the enlarged texture.
            workingTexture = ApplyScale2x(workingTexture, workingWidth, workingHeight);
            workingWidth *= 2;
            workingHeight *= 2;
        }

        // Use point sampling when the scale is close to a whole number.
        // Pillarboxing is supported when aspect ratio doesn't match target.
        Rectangle destRect = GetDestinationRectangle(workingWidth, workingHeight, targetWidth, targetHeight);
        Rectangle srcRect = new Rectangle(0, 0, workingWidth, workingHeight);

        // Example: 320x180 into 1280x720 gives a scale of exactly 4, so point sampling is used.
        // Into 1366x768, the destination width is 1365, giving a scale of 4.2656, which is more
        // than 0.01 from 4, so linear sampling is used. Downscales round below 1 and always use
        // linear.
        float renderScale = (float)destRect.Width / workingWidth;
        float roundedScale = (float)Math.Round(renderScale);
        SamplerState samplerState = (roundedScale >= 1f && Math.Abs(renderScale - roundedScale) < 0.01f)
            ? SamplerState.PointClamp
            : SamplerState.LinearClamp;

        Effect? activeEffect = null;
        if (UseCrt && _crtEffect != null)
        {
            activeEffect = _crtEffect;
            SetupCrtParameters(workingWidth, workingHeight, destRect.Width, destRect.Height);
        }

        // The back buffer is cleared again because the passes above switched render targets in
        // between.
        _device.Clear(Color.Black);

        _spriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.Opaque,
            samplerState,
            DepthStencilState.None,
            RasterizerState.CullNone,
            activeEffect);

        // With BlendState.Opaque the frame replaces the cleared black; the area outside destRect
        // stays black as letterbox or pillarbox bars.
        _spriteBatch.Draw(workingTexture, destRect, srcRect, Color.White);
        _spriteBatch.End();
    }

    /// <summary>
    /// Loads the CRT shader parameters for one frame; the null-conditional calls skip any parameter
    /// the effect does not declare.
    /// </summary>
    private void SetupCrtParameters(int sourceWidth, int sourceHeight, int outputWidth, int outputHeight)
    {
        if (_crtEffect == null)
            return;

        _crtEffect.Parameters["SourceSize"]?.SetValue(new Vector2(sourceWidth, sourceHeight));
        _crtEffect.Parameters["OutputSize"]?.SetValue(new Vector2(outputWidth, outputHeight));

        // Calculate edge feather in texture coordinates
        float minOutputDim = Math.Min(outputWidth, outputHeight);
        // Example: with the default of 3 pixels and a 1280x720 output, the feather is 3 / 720 ≈
        // 0.0042 in texture coordinates.
        float edgeFeatherUV = CrtEdgeFeather / minOutputDim;
        _crtEffect.Parameters["EdgeFeather"]?.SetValue(edgeFeatherUV);

        // Halved when Scale2x is on, because SourceSize is then twice the original frame size.
        _crtEffect.Parameters["ScanlineScale"]?.SetValue(UseScale2x ? 0.5f : 1f);
        _crtEffect.Parameters["Curvature"]?.SetValue(CrtCurvature);
        _crtEffect.Parameters["Bleed"]?.SetValue(CrtBleed);
        _crtEffect.Parameters["ScanlineIntensity"]?.SetValue(CrtScanlineIntensity);
        _crtEffect.Parameters["Vignette"]?.SetValue(CrtVignette);
        _crtEffect.Parameters["CornerRadius"]?.SetValue(CrtCornerRadius);
        _crtEffect.Parameters["CornerFeather"]?.SetValue(CrtCornerFeather);
        _crtEffect.Parameters["BorderGlow"]?.SetValue(CrtBorderGlow);
        // UseGreenMonitor switches the border colour, Monochrome, MonoGamma and MonoGain together;
        // MonoTint is sent unchanged in both modes.
        _crtEffect.Parameters["BorderColor"]?.SetValue(
            UseGreenMonitor
                ? new Vector3(0.005f, 0.02f, 0.006f)
                : new Vector3(0.02f, 0.02f, 0.025f));
        _crtEffect.Parameters["Monochrome"]?.SetValue(UseGreenMonitor ? 1f : 0f);
        _crtEffect.Parameters["MonoGamma"]?.SetValue(UseGreenMonitor ? 1.65f : 0.95f);
        _crtEffect.Parameters["MonoGain"]?.SetValue(UseGreenMonitor ? 1.45f : 1.0f);
        _crtEffect.Parameters["MonoTint"]?.SetValue(new Vector3(0.25f, 1.05f, 0.35f));
        _crtEffect.Parameters["NoiseIntensity"]?.SetValue(CrtNoiseIntensity);
    }

    /// <summary>
    /// Runs a two-frame history. The first frame after target creation is copied into A unfiltered
    /// and returned, since no history exists yet. Every later frame draws into B through the
    /// effect, with A bound as HistoryTexture, and then swaps the two. The history therefore holds
    /// already-blended output, not raw frames.
    /// </summary>
    private Texture2D ApplyPhosphor(Texture2D currentFrame, int w, int h)
    {
        EnsurePhosphorTargets(w, h);

        if (!_phosphorInit)
        {
            _device.SetRenderTarget(_phosphorA!);
            _device.Clear(Color.Black);

            _spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.Opaque,
                SamplerState.PointClamp,
                DepthStencilState.None,
                RasterizerState.CullNone,
                null);
            _spriteBatch.Draw(currentFrame, new Rectangle(0, 0, w, h), Color.White);
            _spriteBatch.End();

            _device.SetRenderTarget(null);
            _phosphorInit = true;
            return _phosphorA!;
        }

        // Rendering into B while sampling A keeps the target being written separate from the
        // texture being read.
        _device.SetRenderTarget(_phosphorB!);
        _device.Clear(Color.Black);

        if (_phosphorEffect != null)
        {
            _phosphorEffect.Parameters["HistoryTexture"]?.SetValue(_phosphorA);
            _phosphorEffect.Parameters["Decay"]?.SetValue(PhosphorDecay);
            _phosphorEffect.Parameters["CurrentGain"]?.SetValue(1f);
        }

        _spriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.Opaque,
            SamplerState.PointClamp,
            DepthStencilState.None,
            RasterizerState.CullNone,
            _phosphorEffect);
        _spriteBatch.Draw(currentFrame, new Rectangle(0, 0, w, h), Color.White);
        _spriteBatch.End();

        _device.SetRenderTarget(null);

        // Swap A <-> B
        var tmp = _phosphorB!;
        _phosphorB = _phosphorA;
        _phosphorA = tmp;
        return _phosphorA;
    }

    /// <summary>
    /// Renders the source stretched into a target of twice its size through the Scale2x effect;
    /// point sampling keeps the source texels exact for the shader.
    /// </summary>
    private Texture2D ApplyScale2x(Texture2D src, int w, int h)
    {
        EnsureScale2xTarget(w, h);

        _device.SetRenderTarget(_scale2xRT!);
        _device.Clear(Color.Black);

        if (_scale2xEffect != null)
        {
            _scale2xEffect.Parameters["SourceSize"]?.SetValue(new Vector2(w, h));
            _scale2xEffect.Parameters["OutputSize"]?.SetValue(new Vector2(w * 2, h * 2));
        }

        _spriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.Opaque,
            SamplerState.PointClamp,
            DepthStencilState.None,
            RasterizerState.CullNone,
            _scale2xEffect);
        _spriteBatch.Draw(src, new Rectangle(0, 0, w * 2, h * 2), Color.White);
        _spriteBatch.End();

        _device.SetRenderTarget(null);
        return _scale2xRT!;
    }

    /// <summary>
    /// Applies the VHS shader at the source size. Each call advances Frame and draws two fresh
    /// values in [0,1) from Next01 as NoiseSeed.
    /// </summary>
    private Texture2D ApplyVhs(Texture2D src, int w, int h, float timeSeconds)
    {
        EnsureVhsTarget(w, h);

        _device.SetRenderTarget(_vhsRT!);
        _device.Clear(Color.Black);

        if (_vhsEffect != null)
        {
            _vhsEffect.Parameters["SourceSize"]?.SetValue(new Vector2(w, h));
            _vhsEffect.Parameters["Strength"]?.SetValue(VhsStrength);
            _vhsEffect.Parameters["ChromaShift"]?.SetValue(VhsChromaShift);
            _vhsEffect.Parameters["LumaSmear"]?.SetValue(VhsLumaSmear);
            _vhsEffect.Parameters["Jitter"]?.SetValue(VhsJitter);
            _vhsEffect.Parameters["Wobble"]?.SetValue(VhsWobble);
            _vhsEffect.Parameters["Noise"]?.SetValue(VhsNoise);
            _vhsEffect.Parameters["Dropouts"]?.SetValue(VhsDropouts);
            _vhsEffect.Parameters["HeadSwitch"]?.SetValue(VhsHeadSwitch);
            _vhsEffect.Parameters["Frame"]?.SetValue((float)(_vhsFrame++));
            var noiseSeed = new Vector2(Next01(), Next01());
            _vhsEffect.Parameters["NoiseSeed"]?.SetValue(noiseSeed);
            _vhsEffect.Parameters["Time"]?.SetValue(timeSeconds);
        }

        _spriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.Opaque,
            SamplerState.LinearClamp,
            DepthStencilState.None,
            RasterizerState.CullNone,
            _vhsEffect);
        _spriteBatch.Draw(src, new Rectangle(0, 0, w, h), Color.White);
        _spriteBatch.End();

        _device.SetRenderTarget(null);
        return _vhsRT!;
    }

    /// <summary>
    /// Produces a full-size copy of the frame in which only the gameplay rectangle is drawn through
    /// the effect. The target is recreated whenever the frame size changes.
    /// </summary>
    private Texture2D ApplyGameAreaFilter(Effect effect, Texture2D src, int w, int h, float timeSeconds)
    {
        if (_gameAreaRT == null || _gameAreaRT.Width != w || _gameAreaRT.Height != h)
        {
            _gameAreaRT?.Dispose();
            _gameAreaRT = new RenderTarget2D(_device, w, h, false, SurfaceFormat.Color, DepthFormat.None);
        }

        _device.SetRenderTarget(_gameAreaRT);
        _device.Clear(Color.Black);

        // Copy the whole frame, then redraw the gameplay area through the filter.
        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null);
        // The first draw copies the whole frame unfiltered, so everything outside the gameplay
        // rectangle survives.
        _spriteBatch.Draw(src, new Rectangle(0, 0, w, h), Color.White);
        _spriteBatch.End();

        // SourceSize is the gameplay rectangle's size, not the frame's.
        effect.Parameters["SourceSize"]?.SetValue(new Vector2(_gameArea.Width, _gameArea.Height));
        effect.Parameters["Time"]?.SetValue(timeSeconds);
        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
        // _gameArea is used as pixel coordinates in both the source and the target, so it lands
        // correctly only when the frame has the virtual size given to SetGameAreaFilter. The
        // opaque blend makes the filtered pixels replace the copied ones.
        _spriteBatch.Draw(src, _gameArea, _gameArea, Color.White);
        _spriteBatch.End();

        _device.SetRenderTarget(null);
        return _gameAreaRT;
    }

    /// <summary>
    /// Both phosphor targets are replaced together on any size change, and the history is reset so
    /// the next frame reseeds it.
    /// </summary>
    private void EnsurePhosphorTargets(int w, int h)
    {
        if (_phosphorA != null && _phosphorA.Width == w && _phosphorA.Height == h)
            return;

        _phosphorA?.Dispose();
        _phosphorB?.Dispose();

        _phosphorA = new RenderTarget2D(_device, w, h, false, SurfaceFormat.Color, DepthFormat.None);
        _phosphorB = new RenderTarget2D(_device, w, h, false, SurfaceFormat.Color, DepthFormat.None);
        _phosphorInit = false;
    }

    /// <summary>
    /// Compares against the doubled size, because that is what the Scale2x target holds.
    /// </summary>
    private void EnsureScale2xTarget(int w, int h)
    {
        int outW = w * 2;
        int outH = h * 2;
        if (_scale2xRT != null && _scale2xRT.Width == outW && _scale2xRT.Height == outH)
            return;

        _scale2xRT?.Dispose();
        _scale2xRT = new RenderTarget2D(_device, outW, outH, false, SurfaceFormat.Color, DepthFormat.None);
    }

    private void EnsureVhsTarget(int w, int h)
    {
        if (_vhsRT != null && _vhsRT.Width == w && _vhsRT.Height == h)
            return;

        _vhsRT?.Dispose();
        _vhsRT = new RenderTarget2D(_device, w, h, false, SurfaceFormat.Color, DepthFormat.None);
    }

    /// <summary>
    /// Xorshift32 step using shifts of 13, 17 and 5. It keeps the low 24 bits and divides by 2^24,
    /// which gives a value in [0,1) that a float represents exactly. For example, 0x00FFFFFF maps
    /// to about 0.99999994.
    /// </summary>
    private float Next01()
    {
        _vhsRng ^= _vhsRng << 13;
        _vhsRng ^= _vhsRng >> 17;
        _vhsRng ^= _vhsRng << 5;
        return (_vhsRng & 0x00FFFFFF) / 16777216.0f;
    }

    /// <summary>
    /// Fits the source using the smaller of the two axis scales and centres it. Example: 320x180
    /// into 1920x1200 gives scales of 6 and 6.67, so the result is 1920x1080 at (0,60), a
    /// letterbox. A 4:3 source in a 16:9 window instead gets pillarbox bars. Truncation can leave
    /// the image one pixel off centre.
    /// </summary>
    private Rectangle GetDestinationRectangle(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        float scaleX = (float)targetWidth / sourceWidth;
        float scaleY = (float)targetHeight / sourceHeight;
        float scale = Math.Min(scaleX, scaleY);

        int destinationWidth = (int)(sourceWidth * scale);
        int destinationHeight = (int)(sourceHeight * scale);
        int destinationX = (targetWidth - destinationWidth) / 2;
        int destinationY = (targetHeight - destinationHeight) / 2;

        return new Rectangle(destinationX, destinationY, destinationWidth, destinationHeight);
    }

    /// <summary>
    /// Releases only the render targets; the effects, device and SpriteBatch are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _phosphorA?.Dispose();
        _phosphorB?.Dispose();
        _scale2xRT?.Dispose();
        _vhsRT?.Dispose();
        _gameAreaRT?.Dispose();
    }
}
