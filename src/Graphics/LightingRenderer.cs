/*
 * Renders the lighting layer into a caller-supplied render target and then restores whatever
 * targets were bound before. The target is cleared to white, darken shapes are multiplied in, and
 * lighten shapes, ray-marched dynamic lights and their core masks are added in one additive batch.
 * Bloom tiles are optionally added through a shader on top. RenderBloomOverlay is a separate entry
 * point that draws glow into whichever target is current, with offset copies that stop at solid
 * room pixels. Sprite-shaped lighting tiles draw only when a tileset and sprite lookup were passed
 * to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.World;

namespace Selvador.Graphics
{
    /// <summary>
    /// Lighting effect renderer for darken and lighten layers.
    /// </summary>
    public sealed class LightingRenderer
    {
        /// <summary>
        /// Texture stretched by destination rectangles and scales to draw every solid shape, ray
        /// segment and core mask; when it is null, RenderLightingLayer draws nothing.
        /// </summary>
        private readonly Texture2D _pixel;
        /// <summary>
        /// Optional; sprite lighting tiles are skipped when this or the lookup is null.
        /// </summary>
        private BlendState _multiplyBlend;
        private BlendState _additiveBlend;
        private BlendState _bloomBlend;
        private readonly Texture2D _tileset;
        /// <summary>
        /// Keyed by tile.SpriteName; a tile whose name has no entry draws nothing.
        /// </summary>
        private readonly Dictionary<string, SpriteDefinition> _spriteLookup;
        /// <summary>
        /// Used only to save, switch and restore render targets in RenderLightingLayer.
        /// </summary>
        private readonly GraphicsDevice _graphicsDevice;

public LightingRenderer(Texture2D pixel, GraphicsDevice graphicsDevice, Texture2D tileset = null, Dictionary<string, SpriteDefinition> spriteLookup = null)
{
    _pixel = pixel;
    _tileset = tileset;
    _spriteLookup = spriteLookup;
    _graphicsDevice = graphicsDevice;
}

        /// <summary>
        /// Renders lighting effects to a render target.
        /// Handles both Darken and Lighten lighting modes.
        /// </summary>
        public void RenderLightingLayer(SpriteBatch spriteBatch, IEnumerable<TileInstance> lightingTiles, RenderTarget2D targetLayer, int width, int height, World.Room room = null, IEnumerable<TileInstance> bloomTiles = null, TilemapRenderer tilemapRenderer = null, Effect bloomEffect = null)
        {
            // Returns before touching the device, so the caller's render target stays bound.
            if (_pixel == null)
            {
                return;
            }

            // Saved before switching so the caller's bindings can be put back at the end, even
            // after the bloom pass.
            var prevTargets = _graphicsDevice.GetRenderTargets();
            _graphicsDevice.SetRenderTarget(targetLayer);
            // White is the identity for the multiply pass below: a darken colour of (1,1,1) leaves
            // a pixel unchanged, and black makes it fully dark.
            _graphicsDevice.Clear(Color.White);

            // Pass 1: Multiply darken shapes into the layer
            // Destination stays white where no darken shapes are drawn
            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: _multiplyBlend ??= new BlendState
                {
                    ColorSourceBlend = Blend.Zero,
                    ColorDestinationBlend = Blend.SourceColor,   // Multiply dest by shape color
                    ColorBlendFunction = BlendFunction.Add,
                    AlphaSourceBlend = Blend.One,
                    AlphaDestinationBlend = Blend.InverseSourceAlpha,
                    AlphaBlendFunction = BlendFunction.Add
                },
                samplerState: SamplerState.PointClamp
            );

            // lightingTiles is enumerated three times (darken, lighten, dynamic), so it must be a
            // collection that can be enumerated repeatedly with the same result.
            foreach (var tile in lightingTiles)
            {
                if (tile.LightingMode == LightingMode.Darken)
                {
                    DrawLightingShape(spriteBatch, tile);
                }
            }
            spriteBatch.End();

            // Pass 2: Add lighten shapes on top of the darkened layer
            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: _additiveBlend ??= new BlendState
                {
                    ColorSourceBlend = Blend.SourceAlpha,
                    ColorDestinationBlend = Blend.One,         // Keep existing dest
                    ColorBlendFunction = BlendFunction.Add,
                    AlphaSourceBlend = Blend.One,
                    AlphaDestinationBlend = Blend.InverseSourceAlpha,
                    AlphaBlendFunction = BlendFunction.Add
                },
                samplerState: SamplerState.PointClamp
            );

            // This batch stays open through the dynamic-light loop and ends after it, so lighten
            // shapes, light rays and core masks all share this additive blend.
            foreach (var tile in lightingTiles)
            {
                if (tile.LightingMode == LightingMode.Lighten)
                {
                    DrawLightingShape(spriteBatch, tile);
                }
            }

            // Pass 3: Dynamic light rays (additive) - drawn after darken/lighten base layers
            foreach (var tile in lightingTiles)
            {
                // A tile that is both Lighten and dynamic is drawn twice: once as a shape above
                // and once as rays here.
                if (tile.IsDynamicLight)
                {
                    DrawDynamicLight(spriteBatch, tile, room, width, height);
                }
            }

            spriteBatch.End();

            // Pass 4: Bloom stack — bright-pass bloom layers added on top of the lighting
            if (bloomEffect != null && tilemapRenderer != null && bloomTiles != null)
            {
                // Materialised so the filter runs once and the empty case can skip Begin/End
                // entirely.
                var bloomList = bloomTiles.Where(t => t.BloomIntensity > 0).ToList();
                if (bloomList.Count > 0)
                {
                    // Called after SetRenderTarget, so the projection uses the viewport of
                    // targetLayer.
                    SetBloomEffectMatrix(bloomEffect);
                    spriteBatch.Begin(
                        sortMode: SpriteSortMode.Immediate,
                        blendState: _bloomBlend ??= new BlendState
                        {
                            ColorSourceBlend = Blend.SourceAlpha,
                            ColorDestinationBlend = Blend.One,
                            ColorBlendFunction = BlendFunction.Add,
                            AlphaSourceBlend = Blend.One,
                            AlphaDestinationBlend = Blend.One,
                            AlphaBlendFunction = BlendFunction.Add
                        },
                        samplerState: SamplerState.PointClamp,
                        effect: bloomEffect
                    );
                    foreach (var tile in bloomList)
                    {
                        // BloomIntensity is scaled to a shader strength of 0 to 6 for values up to
                        // 255, e.g. 255 gives 6 and 128 gives about 3.01; a missing parameter is
                        // skipped by the null-conditional.
                        bloomEffect.Parameters["BloomIntensity"]?.SetValue(tile.BloomIntensity / 255f * 6f);
                        bloomEffect.Parameters["LuminanceThreshold"]?.SetValue(0.15f);
                        bloomEffect.CurrentTechnique.Passes[0].Apply();
                        // A zero offset draws the tile at its own position; only the shader turns
                        // it into glow.
                        tilemapRenderer.DrawTile(spriteBatch, tile, Vector2.Zero, Color.White, withBorder: true);
                    }
                    spriteBatch.End();
                }
            }

            // With no saved bindings, the back buffer is rebound.
            if (prevTargets != null && prevTargets.Length > 0)
            {
                _graphicsDevice.SetRenderTargets(prevTargets);
            }
            else
            {
                _graphicsDevice.SetRenderTarget(null);
            }
        }

        /// <summary>Draws bloom glow for tiles, with short rays that stop at solid pixels of the room.</summary>
        public void RenderBloomOverlay(SpriteBatch spriteBatch, IEnumerable<TileInstance> bloomTiles, TilemapRenderer tilemapRenderer, Effect bloomEffect, Room room = null)
        {
            // Returns before Begin, so nothing is drawn and no batch is left open.
            if (spriteBatch == null || tilemapRenderer == null || bloomEffect == null)
            {
                return;
            }

            // Materialised so the list is walked once and an empty list returns before Begin.
            var list = bloomTiles.Where(t => t.BloomIntensity > 0).ToList();
            if (list.Count == 0)
            {
                return;
            }

            // Uses the viewport of whatever target the caller has bound, since this method does
            // not switch targets.
            SetBloomEffectMatrix(bloomEffect);

            // Immediate mode sends each Draw as it is made, so each parameter change and Apply
            // affects only the draws that follow it.
            spriteBatch.Begin(
                sortMode: SpriteSortMode.Immediate,
                blendState: _bloomBlend ??= new BlendState
                {
                    ColorSourceBlend = Blend.SourceAlpha,
                    ColorDestinationBlend = Blend.One,
                    ColorBlendFunction = BlendFunction.Add,
                    AlphaSourceBlend = Blend.One,
                    AlphaDestinationBlend = Blend.One,
                    AlphaBlendFunction = BlendFunction.Add
                },
                samplerState: SamplerState.PointClamp,
                effect: bloomEffect
            );

            // Order matters: index r here is the same index checked against stopAfter in the draw
            // calls below (0 right, 1 left, 2 down, 3 up, then the four diagonals).
            var rayDirs = new (int dx, int dy)[] { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (-1, 1), (1, -1), (-1, -1) };
            foreach (var tile in list)
            {
                // Same 0 to 6 scale as the lighting pass, with a lower threshold of 0.08 here
                // instead of 0.15.
                float intensity = tile.BloomIntensity / 255f * 6f;
                bloomEffect.Parameters["LuminanceThreshold"]?.SetValue(0.08f);
                bloomEffect.Parameters["BloomIntensity"]?.SetValue(intensity);
                bloomEffect.CurrentTechnique.Passes[0].Apply();
                tilemapRenderer.DrawTile(spriteBatch, tile, Vector2.Zero, Color.White, withBorder: true);

                // Ray length in pixels grows with intensity: intensity 3.01 gives ceiling(12.05) =
                // 13, intensity 6 gives 24 clamped to 16, and any tiny intensity still gives 1.
                int rayLen = Math.Clamp((int)MathF.Ceiling(intensity * 4), 1, 16);
                int bx = (int)tile.X;
                int by = (int)tile.Y;
                // Stays null without a room, in which case every direction is drawn to full
                // length.
                int[] stopAfter = null;
                if (room != null)
                {
                    stopAfter = new int[8];
                    for (int r = 0; r < 8; r++)
                    {
                        int dx = rayDirs[r].dx;
                        int dy = rayDirs[r].dy;
                        int i = 1;
                        for (; i <= rayLen; i++)
                        {
                            int px = bx + i * dx;
                            int py = by + i * dy;
                            // Steps are checked against the room's pixel size, not the render
                            // target, and leaving the room ends the ray like a solid pixel does.
                            if (px < 0 || py < 0 || px >= room.PixelWidth || py >= room.PixelHeight)
                            {
                                break;
                            }
                            if (room.IsLayer2SolidPixel(px, py))
                            {
                                break;
                            }
                        }

                        // Stores the last clear step: a solid pixel at step 3 breaks with i = 3
                        // and stores 2, while a clear path leaves i = rayLen + 1 and stores
                        // rayLen.
                        stopAfter[r] = i - 1;
                    }
                }

                // The outer loop is by distance, so all eight directions at one offset share one
                // intensity setting and one Apply.
                for (int offset = 1; offset <= rayLen; offset++)
                {
                    // Each ring fades as 0.55/offset: with intensity 3, offset 1 gets 1.65, offset
                    // 2 gets 0.825 and offset 3 gets 0.55.
                    float layerIntensity = intensity * (0.55f / offset);
                    bloomEffect.Parameters["BloomIntensity"]?.SetValue(layerIntensity);
                    bloomEffect.CurrentTechnique.Passes[0].Apply();
                    if (stopAfter == null)
                    {
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(offset, 0), Color.White, withBorder: true);
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-offset, 0), Color.White, withBorder: true);
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(0, offset), Color.White, withBorder: true);
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(0, -offset), Color.White, withBorder: true);
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(offset, offset), Color.White, withBorder: true);
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-offset, offset), Color.White, withBorder: true);
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(offset, -offset), Color.White, withBorder: true);
                        tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-offset, -offset), Color.White, withBorder: true);
                    }
                    else
                    {
                        // A direction whose stopAfter is 0 draws no copies at all, because offsets
                        // start at 1.
                        if (offset <= stopAfter[0])
                        {
                            tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(offset, 0), Color.White, withBorder: true);
                        }
                        if (offset <= stopAfter[1])
                        {
                            tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-offset, 0), Color.White, withBorder: true);
                        }
                        if (offset <= stopAfter[2])
                        {
                            tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(0, offset), Color.White, withBorder: true);
                        }
                        if (offset <= stopAfter[3])
                        {
                            tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(0, -offset), Color.White, withBorder: true);
                        }
                        if (offset <= stopAfter[4])
                        {
                            tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(offset, offset), Color.White, withBorder: true);
                        }
                        if (offset <= stopAfter[5])
                        {
                            tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-offset, offset), Color.White, withBorder: true);
                        }
                        if (offset <= stopAfter[6])
                        {
                            tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(offset, -offset), Color.White, withBorder: true);
                        }
                        if (offset <= stopAfter[7])
                        {
                            tilemapRenderer.DrawTile(spriteBatch, tile, new Vector2(-offset, -offset), Color.White, withBorder: true);
                        }
                    }
                }
            }

            spriteBatch.End();
        }

        /// <summary>Sets the sprite projection on the bloom effect when it has a MatrixTransform parameter.</summary>
        private static void SetBloomEffectMatrix(Effect bloomEffect)
        {
            // Effects without this parameter keep whatever vertex transform they already use.
            var p = bloomEffect.Parameters["MatrixTransform"];
            if (p == null)
            {
                return;
            }

            var vp = bloomEffect.GraphicsDevice.Viewport;
            // Maps pixel coordinates to clip space with y growing downward, from 0 at the top to
            // the viewport height at the bottom, matching the coordinates passed to the draws.
            var proj = Matrix.CreateOrthographicOffCenter(0, vp.Width, vp.Height, 0, 0, -1);
            p.SetValue(proj);
        }

        private void DrawLightingShape(SpriteBatch spriteBatch, TileInstance tile)
        {
            // Sprite tiles skip the colour conversion below and draw in their own texture colours
            // in both the darken and lighten passes.
            if (tile.Kind == TileKind.Sprite)
            {
                DrawSpriteTile(spriteBatch, tile);
                return;
            }

            // Tiles with a zero or negative size draw nothing.
            var baseSize = TileRenderUtils.GetBaseSize(tile);
            if (baseSize.X <= 0 || baseSize.Y <= 0)
            {
                return;
            }

            // Starts from the tile colour; both modes below replace it with an opaque colour whose
            // effect grows with alpha.
            Color drawColor = tile.FillColor;

            // Modify color based on lighting mode and intensity.
            if (tile.LightingMode == LightingMode.Darken)
            {
                // Example (128, 64, 0, 255): lum = 192/765 ≈ 0.251 and strength ≈ 0.251; dividing
                // by the largest channel gives hue (1, 0.5, 0), so the multiply colour is about
                // (0.251, 0.125, 0). A brighter fill multiplies by more and darkens less, and
                // white leaves the layer unchanged; a lower alpha moves the colour towards white.
                float lum = (drawColor.R + drawColor.G + drawColor.B) / 765f;
                float a = drawColor.A / 255f;
                float maxComp = Math.Max(Math.Max(drawColor.R, drawColor.G), drawColor.B);
                // A pure black fill has no channel to normalise by, so it darkens the area by its
                // alpha alone.
                if (maxComp > 0)
                {
                    float rr = drawColor.R / maxComp;
                    float gg = drawColor.G / maxComp;
                    float bb = drawColor.B / maxComp;
                    float r = 1f - a + rr * lum * a;
                    float g = 1f - a + gg * lum * a;
                    float b = 1f - a + bb * lum * a;
                    drawColor = new Color(r, g, b, 1f);
                }
                else
                {
                    drawColor = new Color(1f - a, 1f - a, 1f - a, 1f);
                }
            }
            else if (tile.LightingMode == LightingMode.Lighten)
            {
                // Example (200, 100, 0, 255): lum = 300/765 ≈ 0.392, so the added colour is about
                // (0.784·0.392, 0.392·0.392, 0) ≈ (0.307, 0.154, 0). Each channel is scaled by
                // both its own value and the overall brightness.
                float lum = (drawColor.R + drawColor.G + drawColor.B) / 765f;
                float a = drawColor.A / 255f;
                float strength = lum * a;
                float r = (drawColor.R / 255f) * strength;
                float g = (drawColor.G / 255f) * strength;
                float b = (drawColor.B / 255f) * strength;
                r = MathHelper.Clamp(r, 0f, 1f);
                g = MathHelper.Clamp(g, 0f, 1f);
                b = MathHelper.Clamp(b, 0f, 1f);
                drawColor = new Color(r, g, b, 1f);
            }

            // Calculate rotated bounds
            foreach (var dest in TileRenderUtils.EnumerateTileDestinations(tile, baseSize))
            {
                // Degrees are converted per destination, but every destination of one tile gets
                // the same angle.
                float rotationRad = MathHelper.ToRadians(tile.RotationDeg);
                var destRect = new Rectangle(dest.X, dest.Y, dest.Width, dest.Height);

                // Kinds other than Rect and Ellipse reach this switch and draw nothing.
                switch (tile.Kind)
                {
                    case TileKind.Rect:
                        DrawRect(spriteBatch, destRect, rotationRad, drawColor);
                        break;
                    case TileKind.Ellipse:
                        DrawEllipse(spriteBatch, destRect, rotationRad, drawColor);
                        break;
                }
            }
        }

        /// <summary>Dynamic, direction-tinted light core with mask-aware ray falloff.</summary>
        private void DrawDynamicLight(SpriteBatch spriteBatch, TileInstance tile, Room room, int width, int height)
        {
            // Guards the radius clamp below, whose upper bound is the larger target dimension.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Range is kept between 8 pixels and the larger target dimension, power between 0 and
            // 12, and the cone angle between 1 and 360 degrees; 359.5 or more counts as a full
            // circle.
            float radius = MathHelper.Clamp(tile.LightRange, 8f, Math.Max(width, height));
            float power = MathHelper.Clamp(tile.LightIntensity, 0f, 12f);
            float fov = MathHelper.Clamp(tile.LightAngleDeg, 1f, 360f);
            bool isFullCircle = fov >= 359.5f;
            float centerAngle = tile.LightRotationDeg;
            // The negated centre angle in radians is used to turn screen-space ray directions back
            // into the light's own axes.
            float ccwCenterAngle = MathHelper.ToRadians(-centerAngle);

            // Skip lights without power or opacity.
            float alpha = MathHelper.Clamp(tile.FillColor.A / 255f, 0f, 1f);
            // Zero power or a fully transparent fill colour draws neither rays nor a core mask.
            if (power <= 0f || alpha <= 0f)
            {
                return;
            }

            var size = TileRenderUtils.GetBaseSize(tile);
            float rectW = MathF.Max(0f, size.X);
            float rectH = MathF.Max(0f, size.Y);
            // A core size of zero or less falls back to the tile's base size.
            float coreW = tile.LightCoreWidth > 0f ? tile.LightCoreWidth : rectW;
            float coreH = tile.LightCoreHeight > 0f ? tile.LightCoreHeight : rectH;
            // Source lights use zero-size bounds, so their rays start at the emitter centre; other
            // lights start at the edge of the core box.
            var bounds = tile.IsDynamicLightSource
                ? new LightBounds(0f, 0f)
                : new LightBounds(coreW * 0.5f, coreH * 0.5f);

            // Full circle uses constant angular spacing (360 deg span) so no gap appears around 359/360.
            int rayCount = Math.Clamp((int)MathF.Ceiling(MathHelper.ToRadians(isFullCircle ? 360f : fov) * radius / 1.15f), 64, 2600);
            // Rays are spaced about 1.15 pixels apart at full range, e.g. a full circle of radius
            // 100 gives ceiling(2π·100/1.15) = 547 rays at about 0.658° each, and a 90° cone of
            // radius 20 gives 28, raised to the minimum of 64.
            float stepDeg = isFullCircle ? (360f / rayCount) : (fov / rayCount);
            float stepRad = MathHelper.ToRadians(stepDeg);
            // The cone is centred on LightRotationDeg, e.g. fov 90 and centre 0 sweep from -45° to
            // 45°; a full circle ignores this and starts at 0°.
            float startAngle = centerAngle - fov * 0.5f;
            // Scale per-ray energy down as the ray count grows, so more rays don't brighten the light.
            float rayEnergy = MathF.Min(1f, 96f / rayCount);
            // Rays leave from the centre of the tile's base rectangle, not its corner.
            float dynamicOriginX = tile.X + rectW * 0.5f;
            float dynamicOriginY = tile.Y + rectH * 0.5f;
            Vector2 emitterCenter = new Vector2(dynamicOriginX, dynamicOriginY);
            // Compensate the rotated bounds sample below so the visible core mask stays aligned with the tile.
            float maskCos = MathF.Cos(ccwCenterAngle);
            float maskSin = MathF.Sin(ccwCenterAngle);

            // The loop runs to rayCount inclusive, so a cone has a ray on both of its edges.
            for (int i = 0; i <= rayCount; i++)
            {
                float angleDeg = isFullCircle ? (i * stepDeg) : (startAngle + i * stepDeg);
                float screenAngleRad = MathHelper.ToRadians(angleDeg);
                Vector2 dir = new Vector2(MathF.Cos(screenAngleRad), MathF.Sin(screenAngleRad));
                if (dir.LengthSquared() < 0.0001f)
                {
                    continue;
                }

                // Rotate the screen-space ray into the light's local axes, where the core bounds are defined.
                Vector2 rayDirWorld = new Vector2(dir.X * maskCos - dir.Y * maskSin, dir.X * maskSin + dir.Y * maskCos);
                // Distance from the centre to the core edge along this ray; the gradient starts
                // there, so rays do not draw over the core.
                float boundaryDist = bounds.DistanceToBoundaryAlongRay(rayDirWorld);
                // Rays march against the render target size rather than the room size, and
                // collision is skipped when the tile asks for it.
                float hitDistance = CastLightRay(emitterCenter, dir, radius, room, width, height, tile.LightIgnoreCollision);

                // Only a ray whose very first step leaves the target returns 0 here; a ray blocked
                // at its first step returns 1 and is still drawn.
                if (hitDistance <= 0.5f)
                {
                    continue;
                }

                DrawRayGradient(
                    spriteBatch,
                    emitterCenter,
                    dir,
                    boundaryDist,
                    hitDistance,
                    radius,
                    tile.FillColor,
                    rayEnergy,
                    power,
                    stepRad);

                // Micro samples between ray centers smooth low-angular-resolution ends.
                if (i < rayCount)
                {
                    // A half-step ray at 0.55 of the energy fills the gap between neighbouring
                    // rays; none is added after the last ray, since it would fall outside a cone.
                    float midAngleDeg = angleDeg + stepDeg * 0.5f;
                    float midAngleRad = MathHelper.ToRadians(midAngleDeg);
                    Vector2 midDir = new Vector2(MathF.Cos(midAngleRad), MathF.Sin(midAngleRad));
                    Vector2 midRayDirWorld = new Vector2(midDir.X * maskCos - midDir.Y * maskSin, midDir.X * maskSin + midDir.Y * maskCos);
                    float midBoundaryDist = bounds.DistanceToBoundaryAlongRay(midRayDirWorld);
                    float midHit = CastLightRay(emitterCenter, midDir, radius, room, width, height, tile.LightIgnoreCollision);
                    if (midHit > 0.5f)
                    {
                        DrawRayGradient(
                            spriteBatch,
                            emitterCenter,
                            midDir,
                            midBoundaryDist,
                            midHit,
                            radius,
                            tile.FillColor,
                            rayEnergy * 0.55f,
                            power,
                            stepRad);
                    }
                }
            }

            // Source lights stop after their rays and draw no core mask.
            if (tile.IsDynamicLightSource)
            {
                return;
            }

            // Draw the light core, tinted by the fill color.
            float visibilityOverlayStrength = MathHelper.Clamp(alpha * 0.35f, 0.02f, 1f);
            // The core colour is the fill colour scaled by 0.35·alpha, with a floor of 0.02, e.g.
            // fill (255, 200, 100) at full alpha gives (89, 70, 35); it is opaque, so the additive
            // pass adds it as is.
            byte maskR = (byte)Math.Clamp((int)MathF.Round(tile.FillColor.R * visibilityOverlayStrength), 0, 255);
            byte maskG = (byte)Math.Clamp((int)MathF.Round(tile.FillColor.G * visibilityOverlayStrength), 0, 255);
            byte maskB = (byte)Math.Clamp((int)MathF.Round(tile.FillColor.B * visibilityOverlayStrength), 0, 255);
            var hardShadowMaskColor = new Color(maskR, maskG, maskB, (byte)255);
            if (!bounds.IsPoint)
            {
                // The rectangular core is the core size, at least 1×1, centred on the rounded
                // emitter centre and turned by the light's rotation.
                int maskW = Math.Max(1, (int)MathF.Round(coreW));
                int maskH = Math.Max(1, (int)MathF.Round(coreH));
                var maskRect = new Rectangle(
                    (int)MathF.Round(emitterCenter.X) - (maskW / 2),
                    (int)MathF.Round(emitterCenter.Y) - (maskH / 2),
                    maskW,
                    maskH);
                float maskRot = MathHelper.ToRadians(centerAngle);
                DrawRect(spriteBatch, maskRect, maskRot, hardShadowMaskColor);
            }
            else
            {
                // A point core is a square whose side grows with power, e.g. power 3 gives 6,
                // power 0.4 gives the minimum of 2, and power 12 is capped at 12.
                int maskWH = Math.Clamp((int)MathF.Round(MathF.Max(1f, power) * 2f), 2, 12);
                var maskRect = new Rectangle(
                    (int)MathF.Round(emitterCenter.X) - (maskWH / 2),
                    (int)MathF.Round(emitterCenter.Y) - (maskWH / 2),
                    maskWH,
                    maskWH);
                spriteBatch.Draw(_pixel, maskRect, hardShadowMaskColor);
            }
        }

        /// <summary>
        /// Returns the free distance along a ray by stepping one pixel at a time and rounding each
        /// sample to the nearest pixel.
        /// </summary>
        private float CastLightRay(Vector2 center, Vector2 dir, float maxRadius, Room room, int width, int height, bool ignoreCollision)
        {
            // Steps run to the rounded-up radius, so a radius of 40.3 samples 41 pixels.
            int maxSteps = (int)MathF.Ceiling(maxRadius);
            for (int step = 1; step <= maxSteps; step++)
            {
                int px = (int)MathF.Round(center.X + dir.X * step);
                int py = (int)MathF.Round(center.Y + dir.Y * step);

                // Leaving the target returns the last step that was still inside, which is 0 when
                // the first step is already outside.
                if (px < 0 || py < 0 || px >= width || py >= height)
                {
                    return step - 1;
                }

                // A solid hit returns the step before it, but at least 1, so a light right next to
                // a wall still draws a one-pixel stub; with no room, only the target edges stop
                // the ray.
                if (!ignoreCollision && room != null && room.IsLayer2SolidPixel(px, py))
                {
                    return Math.Max(1, step - 1);
                }
            }

            // A clear path returns the unrounded radius, not the step count.
            return maxRadius;
        }

        // Draws a ray as segments whose brightness fades out toward the maximum radius instead of ending at a hard cut.
        private void DrawRayGradient(SpriteBatch spriteBatch, Vector2 center, Vector2 dir, float coreStart, float hitDistance, float maxRadius, Color color, float rayEnergy, float lightPower, float rayStepRad)
        {
            // The ray starts at the core boundary and runs to the hit point.
            float safeStart = coreStart;
            // The drawn length runs from the core edge to the hit point, and lengths of a quarter
            // pixel or less draw nothing.
            float safeEnd = Math.Max(0f, hitDistance - safeStart);
            if (safeEnd <= 0.25f)
            {
                return;
            }

            // Each segment is a stretched pixel rotated to the ray direction.
            float angle = MathF.Atan2(dir.Y, dir.X);
            const int sampleCount = 7;

            // Fading is measured against the full radius, not the hit distance, so a ray cut short
            // by a wall keeps the brightness it had at that distance; the floor avoids division by
            // zero when the core reaches the radius.
            float extinctionRange = System.Math.Max(0.001f, maxRadius - safeStart);
            for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                // The drawn length is split into 7 equal segments, each shaded by its own
                // midpoint.
                float t0 = sampleIndex / (float)sampleCount;
                float t1 = (sampleIndex + 1) / (float)sampleCount;
                float start = safeStart + safeEnd * t0;
                float end = safeStart + safeEnd * t1;
                float segmentLen = end - start;
                if (segmentLen <= 0.25f)
                {
                    continue;
                }

                float mid = (start + end) * 0.5f;
                // Example with core start 0 and radius 100: a midpoint at 5 gives distNorm 0.05
                // and extinction 0.95^1.45 ≈ 0.93, while a midpoint at 65 gives 0.35^1.45 ≈ 0.22.
                float distNorm = MathHelper.Clamp((mid - safeStart) / extinctionRange, 0f, 1f);
                // Beam thickness follows the gap between neighbouring rays at that distance, kept
                // between 1 and 2.75 pixels.
                float beamHalfWidth = MathHelper.Clamp(mid * rayStepRad * 1.2f, 1f, 2.75f);
                float extinction = MathF.Pow(1f - distNorm, 1.45f);
                // Light power scales every segment by 0.55 per unit, e.g. power 12 gives 6.6, with
                // a floor of 0.1 so weak lights still show.
                float perRayEnergyScale = MathHelper.Clamp(lightPower * 0.55f, 0.1f, 20f);
                float segmentEnergy = rayEnergy * extinction * perRayEnergyScale;
                // Fade the segment out as it nears the hit point.
                float closeFeather = MathHelper.Clamp(MathF.Max(0f, hitDistance - mid) / MathF.Max(2.5f, beamHalfWidth * 2.5f), 0f, 1f);
                // The feather is 1 once the midpoint is at least max(2.5, 2.5·thickness) pixels
                // short of the hit and falls to 0 at the hit itself.
                segmentEnergy *= closeFeather;
                // Segments below 1% energy are skipped rather than drawn as near-black.
                if (segmentEnergy < 0.01f)
                {
                    continue;
                }

                // Capped at 1, so a strong light cannot push a segment past the fill colour
                // itself.
                segmentEnergy = MathHelper.Clamp(segmentEnergy, 0f, 1f);

                float energyAlpha = segmentEnergy;
                // Energy is baked into the colour with alpha 255; under the additive blend this
                // scaled colour is exactly what gets added.
                byte r = (byte)Math.Clamp((int)MathF.Round(color.R * energyAlpha), 0, 255);
                byte g = (byte)Math.Clamp((int)MathF.Round(color.G * energyAlpha), 0, 255);
                byte b = (byte)Math.Clamp((int)MathF.Round(color.B * energyAlpha), 0, 255);
                var segColor = new Color(r, g, b, (byte)255);
                Vector2 segStart = center + dir * start;
                // The origin (0, 0.5) places the start of the segment on the ray, and the scale
                // stretches it to the segment length and beam thickness.
                spriteBatch.Draw(
                    _pixel,
                    segStart,
                    null,
                    segColor,
                    angle,
                    new Vector2(0f, 0.5f),
                    new Vector2(segmentLen, beamHalfWidth),
                    SpriteEffects.None,
                    0f);
            }
        }

        private void DrawRect(SpriteBatch spriteBatch, Rectangle rect, float rotation, Color color)
        {
            // Angles below 0.001 radians are treated as unrotated and use the rectangle overload,
            // which stretches the texture over the rectangle exactly.
            if (Math.Abs(rotation) < 0.001f)
            {
                spriteBatch.Draw(_pixel, rect, color);
                return;
            }

            // With rotation
            Vector2 origin = new Vector2(0.5f, 0.5f);
            // On the rotated path the position is the rectangle centre and the scale is the
            // rectangle size.
            Vector2 position = new Vector2(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);
            Vector2 scale = new Vector2(rect.Width, rect.Height);

            spriteBatch.Draw(
                _pixel,
                position,
                sourceRectangle: null,
                color: color,
                rotation: rotation,
                origin: origin,
                scale: scale,
                effects: SpriteEffects.None,
                layerDepth: 0f
            );
        }

        /// <summary>
        /// Fills the ellipse inscribed in the rectangle one horizontal row at a time.
        /// </summary>
        private void DrawEllipse(SpriteBatch spriteBatch, Rectangle rect, float rotation, Color color)
        {
            // Approximate ellipse with scanlines (per-pixel rows)
            int centerX = rect.X + rect.Width / 2;
            int centerY = rect.Y + rect.Height / 2;
            float radiusX = rect.Width / 2f;
            float radiusY = rect.Height / 2f;
            float cos = MathF.Cos(rotation);
            float sin = MathF.Sin(rotation);
            Vector2 ellipseCenter = new Vector2(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);

            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                // Each row's offset from the centre is normalised by the vertical radius, and rows
                // outside -1 to 1 are skipped.
                float dy = (y - centerY) / radiusY;
                if (dy > 1f || dy < -1f) continue;

                // Row width is 2·radiusX·sqrt(1 − dy²): for a 10×10 rect at the origin, row 2 has
                // dy = -0.6 and width 8 starting at x = 1, and row 0 has width 0 and is skipped.
                int dx = (int)(MathF.Sqrt(1f - dy * dy) * radiusX * 2f);
                if (dx > 0)
                {
                    int x = centerX - dx / 2;
                    var lineRect = new Rectangle(x, y, dx, 1);
                    if (Math.Abs(rotation) < 0.001f)
                    {
                        spriteBatch.Draw(_pixel, lineRect, color);
                    }
                    else
                    {
                        float ox = x + dx / 2f - ellipseCenter.X;
                        float oy = y + 0.5f - ellipseCenter.Y;
                        var linePos = ellipseCenter + new Vector2(ox * cos - oy * sin, ox * sin + oy * cos);
                        spriteBatch.Draw(_pixel, linePos, null, color, rotation, new Vector2(0.5f, 0.5f), new Vector2(dx, 1f), SpriteEffects.None, 0f);
                    }
                }
            }
        }

        private void DrawSpriteTile(SpriteBatch spriteBatch, TileInstance tile)
        {
            // Sprite tiles need both the tileset and the lookup; without either they silently draw
            // nothing.
            if (_tileset == null || _spriteLookup == null)
            {
                return;
            }

            if (!_spriteLookup.TryGetValue(tile.SpriteName, out var spriteDef))
            {
                return;
            }

            Rectangle sourceRect = TileRenderUtils.GetCroppedSourceRect(tile, spriteDef);
            Point baseSize = TileRenderUtils.GetBaseSize(tile, spriteDef);
            if (baseSize.X <= 0 || baseSize.Y <= 0)
            {
                return;
            }

            // Drawn untinted, so the sprite's own colours are what get multiplied or added in the
            // current pass.
            Color drawColor = Color.White;

            foreach (var dest in TileRenderUtils.EnumerateTileDestinations(tile, spriteDef))
            {
                // Skewed tiles are drawn strip by strip
                if (tile.SkewV != 0 || tile.SkewH != 0)
                {
                    // Any skew at all sends the tile through the piece-by-piece path, which also
                    // handles rotation and flips itself.
                    DrawSkewedSprite(spriteBatch, tile, spriteDef, dest, drawColor);
                }
                else
                {
                    float rotationRad = MathHelper.ToRadians(tile.RotationDeg);
                    // Scale maps the cropped source onto the destination, e.g. a 16-pixel-wide
                    // source into a 32-pixel destination gives 2.
                    var scale = new Vector2((float)dest.Width / sourceRect.Width, (float)dest.Height / sourceRect.Height);
                    var origin = new Vector2(sourceRect.Width / 2f, sourceRect.Height / 2f);

                    Vector2 pos;
                    // When rotated, the corner and origin are rounded to whole pixels and the
                    // position is corner plus scaled origin, so the sprite pivots on a pixel-aligned
                    // centre.
                    if (Math.Abs(rotationRad) > 0.001f)
                    {
                        float destCenterX = (float)Math.Round((float)dest.X);
                        float destCenterY = (float)Math.Round((float)dest.Y);
                        float originCenterX = (float)Math.Round(origin.X);
                        float originCenterY = (float)Math.Round(origin.Y);
                        pos = new Vector2(destCenterX + originCenterX * scale.X, destCenterY + originCenterY * scale.Y);
                        origin = new Vector2(originCenterX, originCenterY);
                    }
                    else
                    {
                        // Unrotated sprites are placed at the exact destination centre, which
                        // matches the source-centre origin.
                        pos = new Vector2(dest.X + dest.Width / 2f, dest.Y + dest.Height / 2f);
                    }

                    // Flips are applied by SpriteBatch here; the skewed path mirrors source
                    // coordinates and flips only its full-length strips.
                    var flip = SpriteEffects.None;
                    if (tile.FlipH) flip |= SpriteEffects.FlipHorizontally;
                    if (tile.FlipV) flip |= SpriteEffects.FlipVertically;

                    spriteBatch.Draw(
                        _tileset,
                        pos,
                        sourceRectangle: sourceRect,
                        color: drawColor,
                        rotation: rotationRad,
                        origin: origin,
                        scale: scale,
                        effects: flip,
                        layerDepth: 0f
                    );
                }
            }
        }

        /// <summary>
        /// Draws a skewed sprite as separate pieces that all share the destination centre as their
        /// anchor and rotation pivot, with each piece's origin shifted so it lands at its skewed
        /// place.
        /// </summary>
        private void DrawSkewedSprite(SpriteBatch spriteBatch, TileInstance tile, SpriteDefinition spriteDef, Rectangle dest, Color color)
        {
            Rectangle sourceRect = TileRenderUtils.GetCroppedSourceRect(tile, spriteDef);

            // An empty cropped source draws nothing, which also protects the step divisions below.
            int spriteWidth = sourceRect.Width;
            int spriteHeight = sourceRect.Height;
            if (spriteWidth <= 0 || spriteHeight <= 0)
            {
                return;
            }

            float destWidth = dest.Width;
            float destHeight = dest.Height;
            // Destination pixels per source pixel; skew amounts are divided by these to turn
            // destination offsets into source offsets.
            float stepX = destWidth / spriteWidth;
            float stepY = destHeight / spriteHeight;

            // Rotation only (NO flip here - we handle that in the source coordinate mapping)
            Vector2 destAnchor = new Vector2(dest.X + destWidth / 2f, dest.Y + destHeight / 2f);
            // Every piece rotates by the tile angle around the shared anchor, so the skewed shape
            // rotates as a whole.
            float rotationRad = MathHelper.ToRadians(tile.RotationDeg);

            bool hasSkewV = tile.SkewV != 0;
            bool hasSkewH = tile.SkewH != 0;
            // With both skews, every source pixel is drawn on its own; flipping mirrors each
            // pixel's position, which is a complete mirror because each piece is one pixel.
            if (hasSkewV && hasSkewH)
            {
                for (int row = 0; row < spriteHeight; row++)
                {
                    // Calculate horizontal skew based on destination row
                    float destY = row * stepY;
                    float skewHProgress = destHeight > 1 ? destY / (destHeight - 1) : 0f;
                    float easedSkewHProgress = ApplySkewEasing(skewHProgress, tile.SkewEasing, destY, destHeight - 1);
                    // Example: a 16×16 source in a 32×32 destination with SkewH 0.5 and linear
                    // easing; row 8 has destY 16 and progress 16/31, so the shift is
                    // 0.5·31·(16/31)/2 = 4 source pixels, or 8 destination pixels.
                    float skewHPixels = (tile.SkewH * (destHeight - 1) * easedSkewHProgress) / stepX;

                    for (int col = 0; col < spriteWidth; col++)
                    {
                        // Calculate vertical skew based on destination column
                        float destX = col * stepX;
                        float skewVProgress = destWidth > 1 ? destX / (destWidth - 1) : 0f;
                        float easedSkewVProgress = ApplySkewEasing(skewVProgress, tile.SkewEasing, destX, destWidth - 1);
                        float skewVPixels = (tile.SkewV * (destWidth - 1) * easedSkewVProgress) / stepY;

                        // Calculate source coordinates
                        float sourceX = col + skewHPixels;
                        float sourceY = row + skewVPixels;

                        // Apply horizontal flip if needed (after skew calculation)
                        if (tile.FlipH)
                        {
                            int pixelWidth = 1;
                            sourceX = spriteWidth - pixelWidth - sourceX;
                        }
                        // Apply vertical flip if needed (after skew calculation)
                        if (tile.FlipV)
                        {
                            int pixelHeight = 1;
                            sourceY = spriteHeight - pixelHeight - sourceY;
                        }

                        // Source origin is relative to cropped source rect center.
                        Vector2 sourceOriginForRotation = new Vector2(spriteWidth / 2f - sourceX, spriteHeight / 2f - sourceY);

                        // Source rect is always the raw source position (zoom is handled by scale, not source position)
                        var pixelSourceRect = new Rectangle(sourceRect.X + col, sourceRect.Y + row, 1, 1);

                        // The origin is the piece's skewed source position relative to the source
                        // centre, so with the anchor at the destination centre the scale by step
                        // puts the piece at its skewed place.
                        spriteBatch.Draw(
                            _tileset,
                            destAnchor,
                            sourceRectangle: pixelSourceRect,
                            color: color,
                            rotation: rotationRad,
                            origin: sourceOriginForRotation,
                            scale: new Vector2(stepX, stepY),
                            effects: SpriteEffects.None,
                            layerDepth: 0f
                        );
                    }
                }
                return;
            }

            // Vertical skew only: each source column is drawn as a full-height strip, shifted
            // vertically by the skew at that column.
            if (hasSkewV)
            {
                // Columns are walked in source pixels, and each one's shift is measured at its
                // destination x.
                for (int col = 0; col < spriteWidth; col++)
                {
                    float destX = col * stepX;
                    float skewVProgress = destWidth > 1 ? destX / (destWidth - 1) : 0f;
                    float easedSkewVProgress = ApplySkewEasing(skewVProgress, tile.SkewEasing, destX, destWidth - 1);
                    float skewVPixels = (tile.SkewV * (destWidth - 1) * easedSkewVProgress) / stepY;

                    float sourceX = col;
                    float sourceY = skewVPixels;

                    // Apply horizontal flip if needed (after skew calculation)
                    if (tile.FlipH)
                    {
                        int pixelWidth = 1;
                        sourceX = spriteWidth - pixelWidth - sourceX;
                    }
                    // Apply vertical flip if needed (after skew calculation)
                    if (tile.FlipV)
                    {
                        int pixelHeight = spriteHeight;
                        sourceY = spriteHeight - pixelHeight - sourceY;
                    }

                    // Source origin is relative to cropped source rect center.
                    Vector2 sourceOriginForRotation = new Vector2(spriteWidth / 2f - sourceX, spriteHeight / 2f - sourceY);

                    // Source rect is always the raw source position (zoom is handled by scale, not source position)
                    var pixelSourceRect = new Rectangle(sourceRect.X + col, sourceRect.Y, 1, spriteHeight);

                    spriteBatch.Draw(
                        _tileset,
                        destAnchor,
                        sourceRectangle: pixelSourceRect,
                        color: color,
                        rotation: rotationRad,
                        origin: sourceOriginForRotation,
                        scale: new Vector2(stepX, stepY),
                        effects: tile.FlipV ? SpriteEffects.FlipVertically : SpriteEffects.None,
                        layerDepth: 0f
                    );
                }
                return;
            }

            // Horizontal skew only: each source row is drawn as a full-width strip, shifted
            // horizontally by the skew at that row.
            if (hasSkewH)
            {
                // Continuing the earlier example, row 8 has sourceX 4 and origin (4, 0), so its
                // left edge lands 8 destination pixels to the right of the destination's left
                // edge.
                for (int row = 0; row < spriteHeight; row++)
                {
                    float destY = row * stepY;
                    float skewHProgress = destHeight > 1 ? destY / (destHeight - 1) : 0f;
                    float easedSkewHProgress = ApplySkewEasing(skewHProgress, tile.SkewEasing, destY, destHeight - 1);
                    float skewHPixels = (tile.SkewH * (destHeight - 1) * easedSkewHProgress) / stepX;

                    float sourceX = skewHPixels;
                    float sourceY = row;

                    // Apply horizontal flip if needed (after skew calculation)
                    if (tile.FlipH)
                    {
                        int pixelWidth = spriteWidth;
                        sourceX = spriteWidth - pixelWidth - sourceX;
                    }
                    // Apply vertical flip if needed (after skew calculation)
                    if (tile.FlipV)
                    {
                        int pixelHeight = 1;
                        sourceY = spriteHeight - pixelHeight - sourceY;
                    }

                    // Source origin is relative to cropped source rect center.
                    Vector2 sourceOriginForRotation = new Vector2(spriteWidth / 2f - sourceX, spriteHeight / 2f - sourceY);

                    // Source rect is always the raw source position (zoom is handled by scale, not source position)
                    var pixelSourceRect = new Rectangle(sourceRect.X, sourceRect.Y + row, spriteWidth, 1);

                    spriteBatch.Draw(
                        _tileset,
                        destAnchor,
                        sourceRectangle: pixelSourceRect,
                        color: color,
                        rotation: rotationRad,
                        origin: sourceOriginForRotation,
                        scale: new Vector2(stepX, stepY),
                        effects: tile.FlipH ? SpriteEffects.FlipHorizontally : SpriteEffects.None,
                        layerDepth: 0f
                    );
                }
            }
        }

        /// <summary>
        /// Maps skew progress t from 0 to 1 onto a curve whose ends stay at 0 and 1, so only the
        /// shape of the skew changes, not its total amount.
        /// </summary>
        private static float ApplySkewEasing(float t, TileSkewEasing easing, float pixelPos, float pixelRange)
        {
            // Sample values at t = 0.5: Linear 0.5, Linear2 and EaseIn 0.25, Logarithmic
            // log10(5.5) ≈ 0.74, EaseOut 0.75; EaseInOut gives 0.125 at t = 0.25 and 0.875 at t =
            // 0.75.
            return easing switch
            {
                TileSkewEasing.Linear => t,

                TileSkewEasing.Linear2 => t * t,

                TileSkewEasing.Linear3 => t * t * t,

                TileSkewEasing.Linear4 => t * t * t * t,

                TileSkewEasing.Linear5 => t * t * t * t * t,

                TileSkewEasing.Linear6 => t * t * t * t * t * t,

                TileSkewEasing.Linear8 => t * t * t * t * t * t * t * t,

                TileSkewEasing.Linear10 => MathF.Pow(t, 10f),

                TileSkewEasing.Logarithmic =>
                    // Logarithmic = inverse exponential (steep start, gentle end)
                    MathF.Log10(1f + t * 9f), // log base 10 from 0 to 1

                TileSkewEasing.EaseIn =>
                    // Ease-in: slow start, fast end
                    t * t,  // Quadratic ease-in

                TileSkewEasing.EaseOut =>
                    // Ease-out: fast start, slow end
                    1f - (1f - t) * (1f - t), // Quadratic ease-out

                TileSkewEasing.EaseInOut =>
                    // S-curve: slow start and end
                    t < 0.5f ? 2f * t * t : 1f - MathF.Pow(-2f * t + 2f, 2f) / 2f,

                _ => t // Default to linear
            };
        }

        /// <summary>
        /// Releases its cached blend states; the textures and device it uses are passed in through
        /// the constructor.
        /// </summary>
        public void Dispose()
        {
            // Texture2D instances are content-managed; no manual disposal.
            _multiplyBlend?.Dispose();
            _additiveBlend?.Dispose();
            _bloomBlend?.Dispose();
        }
    }
}
