/*
 * Builds a lighting layer in a caller-supplied render target and draws bloom glow over a scene.
 * RenderLightingLayer clears the target to white, multiplies darkening shapes into it, adds
 * lightening shapes and ray-cast dynamic lights, optionally adds per-tile bloom through an effect,
 * and then rebinds whichever render targets were bound before. RenderBloomOverlay draws each bloom
 * tile plus offset copies in eight directions, and each direction is cut short at the room's solid
 * pixels. Rectangles, ellipse rows, ray segments and core dots are drawn by stretching the shared
 * pixel texture, while sprite lighting tiles come from the optional tileset and sprite lookup. The
 * blend states are created on first use, cached in fields and released by Dispose.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.World;

namespace Selvador.Graphics;

public sealed partial class LightingRenderer
{
    /// <summary>
    /// Stretched for every rectangle, ellipse row, ray segment and core dot; RenderLightingLayer
    /// returns at once when it is null.
    /// </summary>
    private readonly Texture2D? _pixel;
    /// <summary>
    /// Source texture for sprite-kind lighting tiles; DrawSpriteTile draws nothing unless both this
    /// and the sprite lookup are set.
    /// </summary>
    private readonly Texture2D? _tileset;
    /// <summary>
    /// Maps a tile's SpriteName to the SpriteDefinition that gives its crop and size; a name
    /// missing from it makes the tile draw nothing.
    /// </summary>
    private readonly Dictionary<string, SpriteDefinition>? _spriteLookup;
    private readonly GraphicsDevice _graphicsDevice;
    /// <summary>
    /// Created on first use by RenderLightingLayer and reused on every later call, so each blend
    /// state is built once per renderer; Dispose releases them.
    /// </summary>
    private BlendState? _darkenBlend;
    private BlendState? _lightenBlend;
    /// <summary>
    /// Shared by the bloom stage of RenderLightingLayer and by RenderBloomOverlay; whichever runs
    /// first creates it.
    /// </summary>
    private BlendState? _bloomBlend;

    /// <summary>
    /// Only stores references; no blend state is created until the first render call.
    /// </summary>
    public LightingRenderer(Texture2D pixel, GraphicsDevice graphicsDevice, Texture2D? tileset = null, Dictionary<string, SpriteDefinition>? spriteLookup = null)
    {
        _pixel = pixel;
        _tileset = tileset;
        _spriteLookup = spriteLookup;
        _graphicsDevice = graphicsDevice;
    }

    /// <summary>
    /// Fills targetLayer with a light map in three stages, each a Begin, a pass over the matching
    /// tiles and an End. width and height bound the dynamic-light rays in target pixels, room
    /// supplies the solid pixels that stop them, and bloom is added only when bloomEffect,
    /// tilemapRenderer and bloomTiles are all given.
    /// </summary>
    public void RenderLightingLayer(SpriteBatch spriteBatch, IEnumerable<TileInstance> lightingTiles, RenderTarget2D targetLayer, int width, int height, Room? room = null, IEnumerable<TileInstance>? bloomTiles = null, TilemapRenderer? tilemapRenderer = null, Effect? bloomEffect = null)
    {
        // Checked before any render target is touched, so an early return leaves the device
        // bindings as the caller had them.
        if (_pixel == null)
        {
            return;
        }

        // Back up current render target bindings (MRT-capable) so binding to MRT doesn't leave us with a null target.
        var prevTargets = _graphicsDevice.GetRenderTargets();

        // Set render target and clear to white (neutral for multiplication)
        _graphicsDevice.SetRenderTarget(targetLayer);
        _graphicsDevice.Clear(Color.White);

        // Stage 1: Render darkening tiles (shadows) by multiplying the destination with the source color
        var darkenBlend = _darkenBlend ??= new BlendState
        {
            ColorSourceBlend = Blend.Zero,
            ColorDestinationBlend = Blend.SourceColor,
            ColorBlendFunction = BlendFunction.Add,
            AlphaSourceBlend = Blend.One,
            AlphaDestinationBlend = Blend.InverseSourceAlpha,
            AlphaBlendFunction = BlendFunction.Add
        };

        // The darken blend computes destination × source colour, so overlapping shadows compound:
        // two shapes of 0.5 over the white clear leave 0.25. Deferred sort submits the shapes in
        // enumeration order.
        spriteBatch.Begin(SpriteSortMode.Deferred, darkenBlend, SamplerState.PointClamp, null, null, null);

        // lightingTiles is enumerated three times, once per loop, so it has to yield the same
        // tiles each time it is walked.
        foreach (var tile in lightingTiles)
        {
            if (tile.LightingMode != LightingMode.Darken)
            {
                continue;
            }
 
            // DrawLightingShape turns the fill colour into a multiplier first, so the colour drawn
            // here is not the tile's raw FillColor.
            DrawLightingShape(spriteBatch, tile);
        }

        spriteBatch.End();

		// Stage 2: Render lightening tiles (glow) using additive blending
		var lightenBlend = _lightenBlend ??= new BlendState
		{
			ColorSourceBlend = Blend.SourceAlpha,
			ColorDestinationBlend = Blend.One, // Additive
			ColorBlendFunction = BlendFunction.Add,
			AlphaSourceBlend = Blend.One,
			AlphaDestinationBlend = Blend.InverseSourceAlpha,
			AlphaBlendFunction = BlendFunction.Add
		};

		// The result is destination + source × sourceAlpha. The shape and ray colours are built
		// with alpha 1, so they add in full; for example, a 0.3 glow over a 0.4 shadow gives 0.7.
		spriteBatch.Begin(SpriteSortMode.Deferred, lightenBlend, SamplerState.PointClamp, null, null, null);

		foreach (var tile in lightingTiles)
		{
			if (tile.LightingMode != LightingMode.Lighten)
			{
				continue;
			}

			DrawLightingShape(spriteBatch, tile);
		}

		// Stage 2b (still additive): dynamic shadow-casting point lights drawn as rays.
		foreach (var tile in lightingTiles)
		{
			// IsDynamicLight is checked independently of LightingMode, so a tile that is both
			// Lighten and dynamic gets its shape from the loop above and its rays here.
			if (!tile.IsDynamicLight)
			{
				continue;
			}

			// width and height are passed on as the bounds a ray may not leave.
			DrawDynamicLight(spriteBatch, tile, room, width, height);
		}

		// One End closes both the lighten shapes and the rays, which share the additive state.
		spriteBatch.End();

        // Stage 3: bloom tiles glow into the lighting layer
        if (bloomEffect != null && tilemapRenderer != null && bloomTiles != null)
        {
            // ToList enumerates bloomTiles once, so the empty check and the draw loop see the same
            // tiles; zero or negative intensities draw nothing.
            var bloomList = bloomTiles.Where(t => t.BloomIntensity > 0).ToList();
            if (bloomList.Count > 0)
            {
                // Set before Begin because the matrix depends on the viewport, which the
                // SetRenderTarget call above sized to targetLayer.
                SetBloomEffectMatrix(bloomEffect);

                // Immediate sort lets each tile's parameter change reach its own draw. The blend
                // adds source × sourceAlpha to the colour and adds alpha outright, so bloom only
                // brightens the layer.
                spriteBatch.Begin(SpriteSortMode.Immediate, _bloomBlend ??= new BlendState
                {
                    ColorSourceBlend = Blend.SourceAlpha,
                    ColorDestinationBlend = Blend.One,
                    ColorBlendFunction = BlendFunction.Add,
                    AlphaSourceBlend = Blend.One,
                    AlphaDestinationBlend = Blend.One,
                    AlphaBlendFunction = BlendFunction.Add
                }, SamplerState.PointClamp, null, null, bloomEffect);

                foreach (var tile in bloomList)
                {
                    // Byte intensity 0–255 maps to 0–6: 255 gives 6, and 128 gives about 3.01.
                    bloomEffect.Parameters["BloomIntensity"]?.SetValue(tile.BloomIntensity / 255f * 6f);
                    // This stage uses 0.15, higher than the 0.08 that RenderBloomOverlay sets.
                    bloomEffect.Parameters["LuminanceThreshold"]?.SetValue(0.15f);
                    // Re-applied after every SetValue so the next DrawTile uses the new values.
                    bloomEffect.CurrentTechnique.Passes[0].Apply();
                    // A zero offset puts only the tile's own glow into the layer here, without the
                    // radial copies that RenderBloomOverlay adds.
                    tilemapRenderer.DrawTile(spriteBatch, tile, Vector2.Zero, Color.White, isOverlay: true, isBloomGlow: true);
                }

                spriteBatch.End();
            }
        }

        // Restore previous render targets (if any)
        if (prevTargets != null && prevTargets.Length > 0)
        {
            // Rebinds the targets captured at the start, including several bound at once.
            _graphicsDevice.SetRenderTargets(prevTargets);
        }
        else
        {
            // An empty capture means the back buffer was bound, which null restores.
            _graphicsDevice.SetRenderTarget(null);
        }
    }

    /// <summary>
    /// Draws the bloom overlay (bright tiles outlined in glow) on top of the scene. Call this after lighting is applied.
    /// Uses Immediate sort so each effect parameter change applies to the following draw. Outlines stop at solid pixels.
    /// </summary>
    public void RenderBloomOverlay(
        SpriteBatch spriteBatch,
        IEnumerable<TileInstance> bloomTiles,
        TilemapRenderer tilemapRenderer,
        Effect bloomEffect,
        Room? room = null)
    {
        // When any of these is null, nothing is begun, so the batch is left as it was.
        if (spriteBatch == null || tilemapRenderer == null || bloomEffect == null)
        {
            return;
        }

        // Materialised once so the count check and the loop share one enumeration; non-positive
        // intensities are dropped.
        var toRender = bloomTiles.Where(t => t.BloomIntensity > 0).ToList();
        // An empty list returns before SetBloomEffectMatrix and Begin, so neither the effect nor
        // the batch is touched.
        if (toRender.Count == 0)
        {
            return;
        }

        // The projection is built from the viewport that is current at this call.
        SetBloomEffectMatrix(bloomEffect);

        spriteBatch.Begin(SpriteSortMode.Immediate, _bloomBlend ??= new BlendState
        {
            ColorSourceBlend = Blend.SourceAlpha,
            ColorDestinationBlend = Blend.One,
            ColorBlendFunction = BlendFunction.Add,
            AlphaSourceBlend = Blend.One,
            AlphaDestinationBlend = Blend.One,
            AlphaBlendFunction = BlendFunction.Add
        }, SamplerState.PointClamp, null, null, bloomEffect);

        // The order here must match the offset order in the drawing loop below: index 0 is +x, 1
        // is −x, 2 is +y and 3 is −y, followed by +x+y, −x+y, +x−y and −x−y. stepsPerDir[d] limits
        // the copy drawn at that same offset.
        var dirs = new (int dx, int dy)[]
        {
            (1, 0), (-1, 0), (0, 1), (0, -1),
            (1, 1), (-1, 1), (1, -1), (-1, -1)
        };

        foreach (var tile in toRender)
        {
            // Normalises the byte intensity, then scales it by 6; BloomIntensity 64 gives about
            // 0.251, and t is about 1.506.
            float intensity = tile.BloomIntensity / 255f;
            float t = intensity * 6f;
            bloomEffect.Parameters["LuminanceThreshold"]?.SetValue(0.08f);
            bloomEffect.Parameters["BloomIntensity"]?.SetValue(t);
            bloomEffect.CurrentTechnique.Passes[0].Apply();
            // The tile is drawn once unshifted before any offset copies.
            tilemapRenderer.DrawTile(spriteBatch, tile, Vector2.Zero, Color.White, isOverlay: true, isBloomGlow: true);

            // Copies spread up to four pixels per unit of t, clamped to 1..16. t 1.506 gives
            // ceil(6.02) = 7, t 6 (intensity 255) gives 24 clamped to 16, and intensity 1 gives
            // ceil(0.094) = 1.
            int maxRadius = Math.Clamp((int)MathF.Ceiling(t * 4f), 1, 16);
            // The tile's position is truncated to a whole pixel and used as the start of each
            // march through the room's pixels.
            int tx = (int)tile.X;
            int ty = (int)tile.Y;
            int[]? stepsPerDir = null;
            // Without a room, the array stays null and every direction gets the full radius.
            if (room != null)
            {
                stepsPerDir = new int[8];
                for (int d = 0; d < 8; d++)
                {
                    var (dx, dy) = dirs[d];
                    int steps = 1;
                    // Marches one pixel at a time in direction d. The loop ends at the first step
                    // outside the room, on a solid layer-2 pixel, or after maxRadius clear steps.
                    while (steps <= maxRadius)
                    {
                        int sx = tx + steps * dx;
                        int sy = ty + steps * dy;
                        // The bounds are the room's pixel size, not the lighting layer's width and
                        // height.
                        if (sx < 0 || sy < 0 || sx >= room.PixelWidth || sy >= room.PixelHeight)
                        {
                            break;
                        }

                        if (room.IsLayer2SolidPixel(sx, sy))
                        {
                            break;
                        }

                        steps++;
                    }

                    // steps − 1 is the number of clear pixels before the stop: a solid pixel at
                    // step 3 gives 2, and a clear path ends with steps = maxRadius + 1, giving
                    // maxRadius.
                    stepsPerDir[d] = steps - 1;
                }
            }

            // Each radius draws one ring of up to eight copies, all at the same intensity.
            for (int r = 1; r <= maxRadius; r++)
            {
                // Intensity falls as 1/r: with t = 6, radius 1 gets 3.3 and radius 10 gets 0.33.
                float b = t * (0.55f / r);
                bloomEffect.Parameters["BloomIntensity"]?.SetValue(b);
                // Applied once per ring, since all copies in a ring share b.
                bloomEffect.CurrentTechnique.Passes[0].Apply();
                // With no room, all eight copies are drawn at every radius.
                if (stepsPerDir == null)
                {
                    tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(r, 0), Color.White, isOverlay: true, isBloomGlow: true);
                    tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-r, 0), Color.White, isOverlay: true, isBloomGlow: true);
                    tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(0, r), Color.White, isOverlay: true, isBloomGlow: true);
                    tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(0, -r), Color.White, isOverlay: true, isBloomGlow: true);
                    tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(r, r), Color.White, isOverlay: true, isBloomGlow: true);
                    tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-r, r), Color.White, isOverlay: true, isBloomGlow: true);
                    tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(r, -r), Color.White, isOverlay: true, isBloomGlow: true);
                    tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-r, -r), Color.White, isOverlay: true, isBloomGlow: true);
                }
                else
                {
                    // A direction blocked at its first step has stepsPerDir 0, so no copy is ever
                    // drawn that way.
                    if (r <= stepsPerDir[0])
                    {
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(r, 0), Color.White, isOverlay: true, isBloomGlow: true);
                    }

                    if (r <= stepsPerDir[1])
                    {
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-r, 0), Color.White, isOverlay: true, isBloomGlow: true);
                    }

                    if (r <= stepsPerDir[2])
                    {
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(0, r), Color.White, isOverlay: true, isBloomGlow: true);
                    }

                    if (r <= stepsPerDir[3])
                    {
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(0, -r), Color.White, isOverlay: true, isBloomGlow: true);
                    }

                    if (r <= stepsPerDir[4])
                    {
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(r, r), Color.White, isOverlay: true, isBloomGlow: true);
                    }

                    if (r <= stepsPerDir[5])
                    {
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-r, r), Color.White, isOverlay: true, isBloomGlow: true);
                    }

                    if (r <= stepsPerDir[6])
                    {
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(r, -r), Color.White, isOverlay: true, isBloomGlow: true);
                    }

                    if (r <= stepsPerDir[7])
                    {
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-r, -r), Color.White, isOverlay: true, isBloomGlow: true);
                    }
                }
            }
        }

        spriteBatch.End();
    }

    /// <summary>
    /// Gives the effect a projection that maps viewport pixels to clip space with the origin at the
    /// top left and y growing downward, as SpriteBatch positions are given. Effects without a
    /// MatrixTransform parameter are left unchanged.
    /// </summary>
    private static void SetBloomEffectMatrix(Effect bloomEffect)
    {
        var mtx = bloomEffect.Parameters["MatrixTransform"];
        if (mtx == null)
        {
            return;
        }

        // Read from the effect's device at call time, so the projection follows whichever render
        // target and viewport are current.
        var vp = bloomEffect.GraphicsDevice.Viewport;
        // Left 0, right width, bottom height and top 0 flip y; near 0 and far −1 keep sprites at
        // depth 0 inside the clip range.
        var matrix = Matrix.CreateOrthographicOffCenter(0, vp.Width, vp.Height, 0, 0, -1);
        mtx.SetValue(matrix);
    }

    /// <summary>
    /// Draws one lighting tile into the batch that is already begun. Sprite tiles go to
    /// DrawSpriteTile, while Rect and Ellipse tiles get a colour derived from FillColor and
    /// LightingMode and are drawn at each destination the tile expands to.
    /// </summary>
    private void DrawLightingShape(SpriteBatch spriteBatch, TileInstance tile)
    {
        if (tile.Kind == TileKind.Sprite)
        {
            DrawSpriteTile(spriteBatch, tile);
            return;
        }

        // No sprite definition is passed, so the size comes from the tile itself; a zero or
        // negative size draws nothing.
        var baseSize = TileRenderUtils.GetBaseSize(tile, null);
        if (baseSize.X <= 0 || baseSize.Y <= 0)
        {
            return;
        }

        var destinations = TileRenderUtils.EnumerateTileDestinations(tile, baseSize);
        Color color = tile.FillColor;
        
        // For darkening, convert color to shadow intensity (0=black shadow, 1=no shadow)
        if (tile.LightingMode == LightingMode.Darken)
        {
            // Calculate brightness (0-765 range) then normalize to 0-1
            float brightness = (color.R + color.G + color.B) / 765f;
            // Worked example: FillColor (128,128,128,128) gives brightness and alpha of about
            // 0.502 and ratios of 1, so each channel is Lerp(1, 0.502, 0.502) ≈ 0.75 and the
            // shadow keeps three quarters of the light.
            float alphaNorm = color.A / 255f;
            
            // For darkening: higher brightness = less darkening, lower brightness = more darkening
            // When brightness=0 (black), alpha=1 should fully darken; when brightness=1 (white), alpha=1 should have minimal effect
            float darkeningFactor = brightness;
            
            // Preserve hue by using the brightest channel as reference
            float maxChannel = Math.Max(Math.Max(color.R, color.G), color.B);
            // Opaque red (255,0,0,255) gives brightness 1/3 and ratios (1,0,0), so the output is
            // (0.333,0,0): it keeps a third of the red behind it and removes green and blue.
            // Opaque white gives (1,1,1) and changes nothing. Black takes the else branch, where
            // alpha 255 gives full black and alpha 128 leaves about 0.498.
            if (maxChannel > 0)
            {
                float rRatio = color.R / maxChannel;
                float gRatio = color.G / maxChannel;
                float bRatio = color.B / maxChannel;
                
                // Apply darkening by reducing intensity while preserving hue ratios
                float r = MathHelper.Lerp(1f, rRatio * darkeningFactor, alphaNorm);
                float g = MathHelper.Lerp(1f, gRatio * darkeningFactor, alphaNorm);
                float b = MathHelper.Lerp(1f, bRatio * darkeningFactor, alphaNorm);
                
                // Alpha 1 keeps the darken blend's alpha result at 1.
                color = new Color(r, g, b, 1f);
            }
            else
            {
                // Black input = darkening scaled by alpha (shadow)
                color = new Color(1f - alphaNorm, 1f - alphaNorm, 1f - alphaNorm, 1f);
            }
        }
        else if (tile.LightingMode == LightingMode.Lighten)
        {
		// For lightening, adjust intensity based on alpha while preserving hue

            // Calculate perceived brightness (0-765 range)
            float brightness = (color.R + color.G + color.B) / 765f; // normalize to 0-1
            // Brightness is the mean channel on a 0–1 scale. Multiplied by alpha, it scales the
            // colour a second time, so dim colours fall off faster than linearly.
            float alphaNorm = color.A / 255f;
            
            // Scale the original color by brightness and alpha
            // This preserves full-bright colors at high alpha while applying appropriate intensity
            float intensity = brightness * alphaNorm;
            
            // Example: opaque (255,128,0) has brightness 383/765 ≈ 0.5007 and gives (0.50, 0.25,
            // 0), while opaque white stays (1,1,1).
            float r = (color.R / 255f) * intensity;
            float g = (color.G / 255f) * intensity;
            float b = (color.B / 255f) * intensity;
            
            // Clamp to valid range
            r = MathHelper.Clamp(r, 0f, 1f);
            g = MathHelper.Clamp(g, 0f, 1f);
            b = MathHelper.Clamp(b, 0f, 1f);
            
            // Alpha 1 makes the lighten blend's SourceAlpha factor 1, so the full colour is added.
            color = new Color(r, g, b, 1f);
        }

        foreach (var dest in destinations)
        {
            float rotation = MathHelper.ToRadians(tile.RotationDeg);
            var rect = new Rectangle(dest.X, dest.Y, dest.Width, dest.Height);

            // Only Rect and Ellipse draw here; sprites returned above, and any other kind draws
            // nothing.
            switch (tile.Kind)
            {
                case TileKind.Rect:
                    DrawRect(spriteBatch, rect, rotation, color);
                    break;
                case TileKind.Ellipse:
                    DrawEllipse(spriteBatch, rect, rotation, color);
                    break;
            }
        }
    }

    /// <summary>
    /// Casts a fan of rays from the tile's centre and draws each as a fading gradient, then adds a
    /// faint fill at the light's core. Rays stop at the layer edge or at solid room pixels.
    /// </summary>
    private void DrawDynamicLight(SpriteBatch spriteBatch, TileInstance tile, Room? room, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Range is clamped from 8 up to the larger layer side, e.g. 8..320 for a 320×180 layer.
        float range = MathHelper.Clamp(tile.LightRange, 8f, Math.Max(width, height));
        float power = MathHelper.Clamp(tile.LightIntensity, 0.1f, 12f);
        float coneAngle = MathHelper.Clamp(tile.LightAngleDeg, 1f, 360f);
        // Angles of 359.5 and above count as a full circle, which switches the ray layout below.
        bool fullCircle = coneAngle >= 359.5f;
        float rotationDeg = tile.LightRotationDeg;
        // Negated so that the cos and sin below rotate world ray directions into the core's
        // unrotated frame.
        float coreRotation = MathHelper.ToRadians(-rotationDeg);
        // Only the core fill uses this value, and it is floored at 0.05.
        float alphaNorm = MathHelper.Clamp(tile.FillColor.A / 255f, 0.05f, 1f);

        var baseSize = TileRenderUtils.GetBaseSize(tile, null);
        float tileW = MathF.Max(0f, baseSize.X);
        float tileH = MathF.Max(0f, baseSize.Y);
        // A core size of zero or less falls back to the tile's base size.
        float coreW = tile.LightCoreWidth > 0f ? tile.LightCoreWidth : tileW;
        float coreH = tile.LightCoreHeight > 0f ? tile.LightCoreHeight : tileH;
        // Holds the core's half-extents. Rays begin where they leave the core, and its IsPoint
        // case switches the core fill to a dot.
        var bounds = new LightBounds(coreW * 0.5f, coreH * 0.5f);

        // Gives about one ray per 1.15 pixels of arc at full range, clamped to 64..2600. A full
        // circle of range 100 gives ceil(546.4) = 547 rays, range 320 gives 1749, and a 90° cone
        // of range 20 gives 28, which is raised to 64.
        int rayCount = Math.Clamp((int)MathF.Ceiling(MathHelper.ToRadians(fullCircle ? 360f : coneAngle) * range / 1.15f), 64, 2600);
        float stepDeg = fullCircle ? 360f / rayCount : coneAngle / rayCount;
        float stepRad = MathHelper.ToRadians(stepDeg);
        // Centres a cone on rotationDeg; a full circle ignores this and starts at 0°.
        float startDeg = rotationDeg - coneAngle * 0.5f;
        // Keeps total ray brightness roughly fixed as the count changes: 547 rays get 96/547 ≈
        // 0.176 each, and counts of 96 or fewer get 1.
        float rayEnergy = MathF.Min(1f, 96f / rayCount);
        // The light centre is the middle of the tile's base size, not its top-left position.
        var center = new Vector2(tile.X + tileW * 0.5f, tile.Y + tileH * 0.5f);
        float cos = MathF.Cos(coreRotation);
        float sin = MathF.Sin(coreRotation);

        // The inclusive bound gives rayCount + 1 rays, so a cone gets a ray on both edges; in a
        // full circle, the last ray at 360° repeats the first at 0°.
        for (int i = 0; i <= rayCount; i++)
        {
            float angleDeg = fullCircle ? i * stepDeg : startDeg + i * stepDeg;
            float angle = MathHelper.ToRadians(angleDeg);
            var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            if (dir.LengthSquared() < 0.0001f)
            {
                continue;
            }

            // Rotate the ray into the core's local space to find where it leaves the core
            var localDir = new Vector2(dir.X * cos - dir.Y * sin, dir.X * sin + dir.Y * cos);
            float coreStart = bounds.DistanceToBoundaryAlongRay(localDir);
            // Cast from the centre, not from the core edge, so solid pixels inside the core also
            // stop the ray.
            float hitDistance = CastLightRay(center, dir, range, room, width, height);
            // A ray that leaves the layer on its first step returns 0 and is skipped. One that
            // hits a solid pixel on its first step returns 1 and still goes to DrawRayGradient,
            // which drops it when less than a quarter pixel lies beyond the core.
            if (hitDistance <= 0.5f)
            {
                continue;
            }

            DrawRayGradient(spriteBatch, center, dir, coreStart, hitDistance, range, tile.FillColor, rayEnergy, power, stepRad);

            // Every gap between two main rays gets one half-step ray at 0.55 of the energy; the
            // last main ray has no gap after it.
            if (i < rayCount)
            {
                // Weaker in-between ray to fill gaps between neighbouring rays
                float midAngle = MathHelper.ToRadians(angleDeg + stepDeg * 0.5f);
                var midDir = new Vector2(MathF.Cos(midAngle), MathF.Sin(midAngle));
                var midLocalDir = new Vector2(midDir.X * cos - midDir.Y * sin, midDir.X * sin + midDir.Y * cos);
                float midCoreStart = bounds.DistanceToBoundaryAlongRay(midLocalDir);
                float midHitDistance = CastLightRay(center, midDir, range, room, width, height);
                if (midHitDistance > 0.5f)
                {
                    DrawRayGradient(spriteBatch, center, midDir, midCoreStart, midHitDistance, range, tile.FillColor, rayEnergy * 0.55f, power, stepRad);
                }
            }
        }

        // Faint core fill at the light's source
        float coreIntensity = MathHelper.Clamp(alphaNorm * 0.35f, 0.02f, 1f);
        // coreIntensity is alpha × 0.35 clamped to 0.02..1, so an opaque FillColor (200,160,80)
        // gives a core of (70,56,28).
        byte cr = (byte)Math.Clamp((int)MathF.Round(tile.FillColor.R * coreIntensity), 0, 255);
        byte cg = (byte)Math.Clamp((int)MathF.Round(tile.FillColor.G * coreIntensity), 0, 255);
        byte cb = (byte)Math.Clamp((int)MathF.Round(tile.FillColor.B * coreIntensity), 0, 255);
        var coreColor = new Color(cr, cg, cb, (byte)255);

        // A sized core is filled as a rectangle turned by +rotationDeg, and the method then
        // returns; only a point core gets the dot.
        if (!bounds.IsPoint)
        {
            int coreRectW = Math.Max(1, (int)MathF.Round(coreW));
            int coreRectH = Math.Max(1, (int)MathF.Round(coreH));
            // Centred on the rounded centre; for even sizes, integer halving puts the extra pixel
            // on the left and top.
            var coreRect = new Rectangle((int)MathF.Round(center.X) - coreRectW / 2, (int)MathF.Round(center.Y) - coreRectH / 2, coreRectW, coreRectH);
            DrawRect(spriteBatch, coreRect, MathHelper.ToRadians(rotationDeg), coreColor);
            return;
        }

        // Dot size is twice the power, clamped to 2..12: power 3 gives 6 pixels, and powers of 1
        // or less give 2.
        int dotSize = Math.Clamp((int)MathF.Round(MathF.Max(1f, power) * 2f), 2, 12);
        var dotRect = new Rectangle((int)MathF.Round(center.X) - dotSize / 2, (int)MathF.Round(center.Y) - dotSize / 2, dotSize, dotSize);
        spriteBatch.Draw(_pixel!, dotRect, coreColor);
    }

    /// <summary>
    /// Marches from the centre in one-pixel steps, rounding each sample to the nearest pixel, and
    /// returns how far the light gets.
    /// </summary>
    private float CastLightRay(Vector2 center, Vector2 dir, float maxRadius, Room? room, int width, int height)
    {
        // A range of 50.5 takes 51 samples.
        int steps = (int)MathF.Ceiling(maxRadius);
        for (int s = 1; s <= steps; s++)
        {
            int px = (int)MathF.Round(center.X + dir.X * s);
            int py = (int)MathF.Round(center.Y + dir.Y * s);

            if (px < 0 || py < 0 || px >= width || py >= height)
            {
                // Leaving the layer returns the last in-bounds step, which is 0 when the very
                // first sample is outside.
                return s - 1;
            }

            if (room != null && room.IsLayer2SolidPixel(px, py))
            {
                // A solid pixel stops the ray just before it, but never below 1: a solid pixel at
                // step 12 gives 11, and one at step 1 gives 1.
                return Math.Max(1, s - 1);
            }
        }

        // A clear ray returns the unrounded range, e.g. 50.5 rather than 51.
        return maxRadius;
    }

    /// <summary>
    /// Draws the part of one ray between the core edge and its hit point as seven equal segments.
    /// Each segment is a stretched pixel whose brightness fades with distance from the core,
    /// measured against the full range.
    /// </summary>
    private void DrawRayGradient(
        SpriteBatch spriteBatch,
        Vector2 center,
        Vector2 dir,
        float coreStart,
        float hitDistance,
        float maxRadius,
        Color color,
        float rayEnergy,
        float lightPower,
        float rayStepRad)
    {
        float visibleStart = coreStart;
        float visibleLength = MathF.Max(0f, hitDistance - visibleStart);
        if (visibleLength <= 0.25f)
        {
            return;
        }

        float rot = MathF.Atan2(dir.Y, dir.X);
        // Fade is measured against the full range, not the hit distance, so a blocked ray is cut
        // off where it stops rather than fading over a shorter length. The 0.001 floor avoids
        // dividing by zero when the core reaches the range.
        float rangeTail = MathF.Max(0.001f, maxRadius - visibleStart);
        const int shadedSegments = 7;

        for (int b = 0; b < shadedSegments; b++)
        {
            float t0 = (float)b / shadedSegments;
            float t1 = (float)(b + 1) / shadedSegments;
            float d0 = visibleStart + visibleLength * t0;
            float d1 = visibleStart + visibleLength * t1;
            float segLen = d1 - d0;
            if (segLen <= 0.25f)
            {
                continue;
            }

            float dMid = (d0 + d1) * 0.5f;
            float norm = MathHelper.Clamp((dMid - visibleStart) / rangeTail, 0f, 1f);
            // Beam width is roughly the spacing between neighbouring rays at that distance plus
            // 20%, kept within 1..2.75 pixels. With 547 rays (stepRad ≈ 0.0115), a midpoint 100
            // pixels out gives about 1.38.
            float beamThick = MathHelper.Clamp(dMid * rayStepRad * 1.2f, 1f, 2.75f);

            // With core 0, range 100 and a clear ray, segment 0 is centred at 7.14 (falloff ≈
            // 0.90) and segment 6 at 92.86 (falloff ≈ 0.022).
            float falloff = MathF.Pow(1f - norm, 1.45f);
            // Power 12 gives 6.6, while 0.1 gives 0.055, which is raised to 0.1.
            float lp = MathHelper.Clamp(lightPower * 0.55f, 0.1f, 20f);
            float intensity = rayEnergy * falloff * lp;

            float coneEnd = MathF.Max(0f, hitDistance - dMid);
            const float coneFadeLen = 2.5f;
            // Segments whose midpoint lies within 2.5 beam widths (at least 2.5 pixels) of the hit
            // point fade toward it. A 7-pixel ray cut into 1-pixel segments has its last midpoint
            // 0.5 from the hit; with a 1-pixel beam, that segment keeps 0.5/2.5 = 0.2 of its
            // brightness.
            float hitFade = MathHelper.Clamp(coneEnd / MathF.Max(coneFadeLen, beamThick * coneFadeLen), 0f, 1f);
            intensity *= hitFade;

            // Near-black segments are skipped, since they would add almost nothing.
            if (intensity < 0.01f)
            {
                continue;
            }

            intensity = MathHelper.Clamp(intensity, 0f, 1f);
            // The colour is scaled per channel and drawn opaque, so FillColor's own alpha has no
            // effect on ray brightness.
            byte ir = (byte)Math.Clamp((int)MathF.Round(color.R * intensity), 0, 255);
            byte ig = (byte)Math.Clamp((int)MathF.Round(color.G * intensity), 0, 255);
            byte ib = (byte)Math.Clamp((int)MathF.Round(color.B * intensity), 0, 255);
            Color segColor = new Color(ir, ig, ib, (byte)255);

            Vector2 drawStart = center + dir * d0;
            // With a one-texel pixel texture, origin (0, 0.5) pivots the segment on its left edge
            // at mid-height. The segment then starts at drawStart, straddles the ray line, and is
            // stretched to segLen by beamThick.
            spriteBatch.Draw(
                _pixel!,
                drawStart,
                null,
                segColor,
                rot,
                origin: new Vector2(0f, 0.5f),
                scale: new Vector2(segLen, beamThick),
                effects: SpriteEffects.None,
                layerDepth: 0f);
        }
    }

    private void DrawRect(SpriteBatch spriteBatch, Rectangle rect, float rotation, Color color)
    {
        // Rotations under 0.001 radians take the rectangle overload and draw axis-aligned.
        if (Math.Abs(rotation) < 0.001f)
        {
            spriteBatch.Draw(_pixel!, rect, color);
            return;
        }

        var origin = new Vector2(rect.Width / 2f, rect.Height / 2f);
        var position = new Vector2(rect.X + origin.X, rect.Y + origin.Y);
        var scale = new Vector2(rect.Width, rect.Height);
        spriteBatch.Draw(_pixel!, position, null, color, rotation, origin, scale, SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Fills the ellipse inscribed in rect as horizontal one-pixel rows, each as wide as the
    /// ellipse at that row's height.
    /// </summary>
    private void DrawEllipse(SpriteBatch spriteBatch, Rectangle rect, float rotation, Color color)
    {
        // Draw ellipse manually since MonoGame doesn't have ellipse primitive
        int cx = rect.X + rect.Width / 2;
        int cy = rect.Y + rect.Height / 2;
        float rx = rect.Width / 2f;
        float ry = rect.Height / 2f;

        for (int y = rect.Top; y < rect.Bottom; y++)
        {
            // dy is the row's offset from the integer centre, measured in radii; rows outside
            // −1..1 are skipped.
            float dy = (y - cy) / ry;
            if (dy > 1f || dy < -1f)
            {
                continue;
            }

            // Row width is 2·rx·√(1−dy²). For a 10×6 rect at the origin (cx 5, cy 3), row 0 has dy
            // −1 and width 0 and is skipped. Row 1 has dy −0.667 and width 7.45, so it is drawn 7
            // wide from x 2, and row 3 spans the full 10.
            float dx = MathF.Sqrt(1f - dy * dy) * rx * 2f;
            if (dx <= 0)
            {
                continue;
            }

            // Subtracting half the truncated width centres the row on cx.
            int rowX = cx - (int)(dx / 2f);
            // With rotation, each row's centre is rotated about the rect centre and the row is
            // drawn rotated by the same angle, so together the rows form the rotated ellipse.
            if (Math.Abs(rotation) >= 0.001f)
            {
                var pivot = new Vector2(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);
                var offset = new Vector2(rowX + (int)dx / 2f - pivot.X, y + 0.5f - pivot.Y);
                var rowCenter = pivot + Vector2.Transform(offset, Matrix.CreateRotationZ(rotation));
                spriteBatch.Draw(_pixel!, rowCenter, null, color, rotation, new Vector2(0.5f, 0.5f), new Vector2((int)dx, 1f), SpriteEffects.None, 0f);
                continue;
            }

            var rowRect = new Rectangle(rowX, y, (int)dx, 1);
            spriteBatch.Draw(_pixel!, rowRect, color);
        }
    }

    /// <summary>
    /// Draws a sprite lighting tile with a white tint at each of its destinations, switching to
    /// piecewise drawing when the tile is skewed.
    /// </summary>
    private void DrawSpriteTile(SpriteBatch spriteBatch, TileInstance tile)
    {
        // For sprite-based lighting tiles, draw them like normal sprites but with lighting mode applied
        if (_tileset == null || _spriteLookup == null)
        {
            return;
        }

        // An unknown sprite name draws nothing.
        if (!_spriteLookup.TryGetValue(tile.SpriteName, out var spriteDef))
        {
            return;
        }

        // The cropped source rect sets both the sampled area and the scale to each destination.
        var sourceRect = TileRenderUtils.GetCroppedSourceRect(tile, spriteDef);
        var baseSize = TileRenderUtils.GetBaseSize(tile, spriteDef);
        if (baseSize.X <= 0 || baseSize.Y <= 0)
        {
            return;
        }

        var destinations = TileRenderUtils.EnumerateTileDestinations(tile, spriteDef);
        
        // For sprite lighting, use white tint to preserve colors
        Color color = Color.White;
        
        foreach (var dest in destinations)
        {
            // Check if skew is needed and apply it
            if (tile.SkewV != 0 || tile.SkewH != 0)
            {
                DrawSkewedSprite(spriteBatch, tile, spriteDef, dest, color);
            }
            else
            {
                float rotation = MathHelper.ToRadians(tile.RotationDeg);
                // Scale stretches the crop to the destination; for example, a 16-pixel crop drawn
                // into a 32-pixel destination gives 2.
                Vector2 scale = new Vector2((float)dest.Width / sourceRect.Width, 
                                           (float)dest.Height / sourceRect.Height);
                Vector2 origin = new Vector2(sourceRect.Width / 2f, sourceRect.Height / 2f);
                Vector2 position;

                // When rotated, the position and pivot are rounded to whole pixels.
                if (Math.Abs(rotation) > 0.001f)
                {
                    float px = MathF.Round(dest.X);
                    float py = MathF.Round(dest.Y);
                    float ox = MathF.Round(origin.X);
                    float oy = MathF.Round(origin.Y);
                    position = new Vector2(px + ox, py + oy);
                    origin = new Vector2(ox, oy);
                }
                else
                {
                    position = new Vector2(dest.X + dest.Width / 2f, dest.Y + dest.Height / 2f);
                }

                // Both flips can combine into one flag set.
                SpriteEffects effects = SpriteEffects.None;
                if (tile.FlipH) effects |= SpriteEffects.FlipHorizontally;
                if (tile.FlipV) effects |= SpriteEffects.FlipVertically;

                spriteBatch.Draw(_tileset, position, sourceRect, color, rotation, origin, scale, effects, 0f);
            }
        }
    }

    /// <summary>
    /// Draws a skewed sprite as many small pieces: single texels, columns or rows, depending on
    /// which skews are set. All pieces are placed at the destination centre with the tile's
    /// rotation and shifted through their origins, so the skew turns with the sprite.
    /// </summary>
    private void DrawSkewedSprite(SpriteBatch spriteBatch, TileInstance tile, SpriteDefinition spriteDef, Rectangle dest, Color color)
    {
        var sourceRect = TileRenderUtils.GetCroppedSourceRect(tile, spriteDef);
        int cropW = sourceRect.Width;
        int cropH = sourceRect.Height;

        if (cropW <= 0 || cropH <= 0)
        {
            return;
        }

        float width = dest.Width;
        float height = dest.Height;
        // Destination pixels per source texel; each piece is drawn at this scale.
        float pixW = width / cropW;
        float pixH = height / cropH;

        // Every piece shares this position; only their origins spread them out.
        Vector2 position = new Vector2(dest.X + width / 2f, dest.Y + height / 2f);
        float rotation = MathHelper.ToRadians(tile.RotationDeg);

        bool hasVSkew = tile.SkewV != 0;
        bool hasHSkew = tile.SkewH != 0;

        if (hasVSkew && hasHSkew)
        {
            // Both V and H skew: slant the quad to form a parallelogram
            for (int py = 0; py < cropH; py++)
            {
                // The row offset in destination pixels is SkewH × (height − 1) × the eased
                // fraction, which is then divided by pixW to give texels.
                float pixY = py * pixH;
                // With a destination one pixel tall or less, the fraction is 0 and no row is
                // shifted.
                float hT = height > 1f ? pixY / (height - 1f) : 0f;
                float hE = ApplySkewEasing(hT, tile.SkewEasing, pixY, height - 1f);
                float hOffsetPx = tile.SkewH * (height - 1f) * hE;
                float hOffsetTex = hOffsetPx / pixW;

                for (int px = 0; px < cropW; px++)
                {
                    float pixX = px * pixW;
                    float wT = width > 1f ? pixX / (width - 1f) : 0f;
                    float wE = ApplySkewEasing(wT, tile.SkewEasing, pixX, width - 1f);
                    // SkewV acts as a slope: with width 16, one pixel per texel and linear easing,
                    // SkewV 0.5 moves the last column (t = 1) by 7.5 pixels and the first column
                    // not at all.
                    float vOffsetPx = tile.SkewV * (width - 1f) * wE;
                    float vOffsetTex = vOffsetPx / pixH;

                    float currentTexX = px + hOffsetTex;
                    float currentTexY = py + vOffsetTex;

                    // Apply flips
                    int texSwatchW = 1;
                    int texSwatchH = 1;
                    if (tile.FlipH)
                    {
                        // Mirrors the swatch's place across the crop: a 1-texel swatch at 3 in a
                        // 16-wide crop moves to 16 − 1 − 3 = 12.
                        currentTexX = cropW - texSwatchW - currentTexX;
                    }
                    if (tile.FlipV)
                    {
                        currentTexY = cropH - texSwatchH - currentTexY;
                    }

                    // The origin is the crop centre minus the texel's offset, so the piece lands
                    // at that offset, times the scale, from the shared position.
                    Vector2 origin = new Vector2(cropW / 2f - currentTexX, cropH / 2f - currentTexY);
                    var pixelSource = new Rectangle(sourceRect.X + px, sourceRect.Y + py, 1, 1);

                    spriteBatch.Draw(_tileset!, position, pixelSource, color, rotation, origin,
                        new Vector2(pixW, pixH), SpriteEffects.None, 0f);
                }
            }
        }
        else if (hasVSkew)
        {
            // Vertical offset only
            for (int px = 0; px < cropW; px++)
            {
                // Each source column moves vertically as a whole, using the same offset formula as
                // the combined branch but with whole-column swatches.
                float pixX = px * pixW;
                float wT = width > 1f ? pixX / (width - 1f) : 0f;
                float wE = ApplySkewEasing(wT, tile.SkewEasing, pixX, width - 1f);
                float vOffsetPx = tile.SkewV * (width - 1f) * wE;
                float vOffsetTex = vOffsetPx / pixH;

                int texSwatchW = 1;
                int texSwatchH = cropH;
                float texOfsX = px;
                float texOfsY = vOffsetTex;

                if (tile.FlipH)
                {
                    texOfsX = cropW - texSwatchW - texOfsX;
                }
                if (tile.FlipV)
                {
                    texOfsY = cropH - texSwatchH - texOfsY;
                }

                Vector2 origin = new Vector2(cropW / 2f - texOfsX, cropH / 2f - texOfsY);
                var columnSource = new Rectangle(sourceRect.X + px, sourceRect.Y, 1, cropH);

                spriteBatch.Draw(_tileset!, position, columnSource, color, rotation, origin,
                    new Vector2(pixW, pixH), SpriteEffects.None, 0f);
            }
        }
        else if (hasHSkew)
        {
            // Horizontal offset only
            for (int py = 0; py < cropH; py++)
            {
                // Each source row moves horizontally as a whole, using the same formula as the
                // combined branch.
                float pixY = py * pixH;
                float hT = height > 1f ? pixY / (height - 1f) : 0f;
                float hE = ApplySkewEasing(hT, tile.SkewEasing, pixY, height - 1f);
                float hOffsetPx = tile.SkewH * (height - 1f) * hE;
                float hOffsetTex = hOffsetPx / pixW;

                int texSwatchW = cropW;
                int texSwatchH = 1;
                float texOfsX = hOffsetTex;
                float texOfsY = py;

                if (tile.FlipH)
                {
                    texOfsX = cropW - texSwatchW - texOfsX;
                }
                if (tile.FlipV)
                {
                    texOfsY = cropH - texSwatchH - texOfsY;
                }

                Vector2 origin = new Vector2(cropW / 2f - texOfsX, cropH / 2f - texOfsY);
                var rowSource = new Rectangle(sourceRect.X, sourceRect.Y + py, cropW, 1);

                spriteBatch.Draw(_tileset!, position, rowSource, color, rotation, origin,
                    new Vector2(pixW, pixH), SpriteEffects.None, 0f);
            }
        }
    }

    /// <summary>
    /// Maps a 0..1 fraction to an eased fraction, and every listed curve gives 0 at 0 and 1 at 1.
    /// At t = 0.5, Linear gives 0.5, Linear2 and EaseIn give 0.25, Logarithmic gives log10(5.5) ≈
    /// 0.74, EaseOut gives 0.75 and EaseInOut gives 0.5. Unlisted values fall back to linear.
    /// </summary>
    private static float ApplySkewEasing(float t, TileSkewEasing easing, float pixelPos, float pixelRange)
    {
        return easing switch
        {
            TileSkewEasing.Linear => t,
            TileSkewEasing.Linear2 => t * t,
            TileSkewEasing.Linear3 => t * t * t,
            TileSkewEasing.Linear4 => t * t * t * t,
            TileSkewEasing.Linear5 => t * t * t * t * t,
            TileSkewEasing.Linear6 => t * t * t * t * t * t,
            TileSkewEasing.Linear8 => t * t * t * t * t * t * t * t,
            TileSkewEasing.Linear10 => MathF.Pow(t, 10),
            TileSkewEasing.Logarithmic => MathF.Log10(1f + t * 9f),
            TileSkewEasing.EaseIn => t * t,
            TileSkewEasing.EaseOut => 1f - (1f - t) * (1f - t),
            TileSkewEasing.EaseInOut => t < 0.5f ? 2f * t * t : 1f - MathF.Pow(-2f * t + 2f, 2f) / 2f,
            _ => t
        };
    }

    /// <summary>
    /// Releases only the cached blend states; the textures and sprite lookup belong to the caller.
    /// The fields keep their references, so a render call after this would reuse the disposed
    /// states through ??=.
    /// </summary>
    public void Dispose()
    {
        _darkenBlend?.Dispose();
        _lightenBlend?.Dispose();
        _bloomBlend?.Dispose();
    }
}
