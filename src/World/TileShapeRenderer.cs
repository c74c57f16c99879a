/*
 * Draws tile shapes onto a caller's SpriteBatch, between its Begin and End calls, by stretching,
 * tinting and rotating the single `_pixel` texture. Rectangles are drawn directly as scaled
 * sprites. Ellipses, closed cubic Bezier loops and generated horizon silhouettes are first built
 * as lists of screen-space polygon vertices. Those polygons are filled by a scanline routine that
 * emits one-pixel-tall rectangles, and an optional stroke traces each edge with a rotated
 * one-pixel line. Horizon heights come from layered sine octaves plus hash-based value noise
 * driven by the tile's seed, so the same tile settings always give the same profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.World
{
    public sealed class TileShapeRenderer
    {
        /// <summary>
        /// Texture used for every draw; each scale passed with it is a pixel size, which gives that
        /// size on screen when the texture is one texel.
        /// </summary>
        private readonly Texture2D _pixel;

        public TileShapeRenderer(Texture2D pixel)
        {
            _pixel = pixel;
        }

        /// <summary>
        /// Draws the sprite about the rectangle's center, so rotation turns it around its middle.
        /// With a stroke, a full-size stroke quad is drawn first and a fill quad 2 px smaller is
        /// laid on top, leaving a 1 px border. For example, a 10x6 dest gives a 10x6 stroke and an
        /// 8x4 fill. If either side is 2 px or less, only the stroke colour appears.
        /// </summary>
        public void DrawRect(SpriteBatch spriteBatch, Rectangle dest, float rotation, Color fill, Color? stroke)
        {
            if (dest.Width <= 0 || dest.Height <= 0)
            {
                return;
            }

            var origin = new Vector2(dest.X + dest.Width / 2f, dest.Y + dest.Height / 2f);
            // Origin in texel space; on a one-texel texture, 0.5,0.5 is its center, which matches
            // the center position passed as the draw location.
            var pivot = new Vector2(0.5f, 0.5f);
            var scale = new Vector2(dest.Width, dest.Height);

            if (stroke.HasValue)
            {
                spriteBatch.Draw(_pixel, origin, null, stroke.Value, rotation, pivot, scale, SpriteEffects.None, 0f);
                if (dest.Width > 2 && dest.Height > 2)
                {
                    var innerScale = new Vector2(Math.Max(1, dest.Width - 2), Math.Max(1, dest.Height - 2));
                    spriteBatch.Draw(_pixel, origin, null, fill, rotation, pivot, innerScale, SpriteEffects.None, 0f);
                }
            }
            else
            {
                spriteBatch.Draw(_pixel, origin, null, fill, rotation, pivot, scale, SpriteEffects.None, 0f);
            }
        }

        /// <summary>
        /// Approximates the ellipse with a fixed 32-vertex polygon, fills it, then optionally
        /// outlines the same vertices.
        /// </summary>
        public void DrawEllipse(SpriteBatch spriteBatch, Rectangle dest, float rotation, Color fill, Color? stroke)
        {
            if (dest.Width <= 0 || dest.Height <= 0)
            {
                return;
            }

            var ellipse = BuildEllipsePoints(dest, rotation, 32);
            DrawFilledPolygon(spriteBatch, ellipse, fill);

            if (stroke.HasValue)
            {
                DrawPolygonOutline(spriteBatch, ellipse, stroke.Value);
            }
        }

        /// <summary>
        /// Needs at least two control points to form a closed loop. The sampled polygon is checked
        /// again because the fill needs three vertices.
        /// </summary>
        public void DrawBezierShape(SpriteBatch spriteBatch, TileInstance tile, Rectangle dest, float rotation, Color fill, Color? stroke)
        {
            if (tile.BezierPoints == null || tile.BezierPoints.Count < 2)
            {
                return;
            }

            var curvePolygon = BuildBezierPolygon(tile, dest, rotation);
            if (curvePolygon.Count < 3)
            {
                return;
            }

            DrawFilledPolygon(spriteBatch, curvePolygon, fill);

            if (stroke.HasValue)
            {
                DrawPolygonOutline(spriteBatch, curvePolygon, stroke.Value);
            }
        }

        public void DrawHorizonShape(SpriteBatch spriteBatch, TileInstance tile, Rectangle dest, float rotation, Color fill, Color? stroke)
        {
            if (dest.Width <= 0 || dest.Height <= 0)
            {
                return;
            }

            var polygon = BuildHorizonPolygon(tile, dest, rotation);
            if (polygon.Count < 3)
            {
                return;
            }

            DrawFilledPolygon(spriteBatch, polygon, fill);

            if (stroke.HasValue)
            {
                DrawPolygonOutline(spriteBatch, polygon, stroke.Value);
            }
        }

        /// <summary>
        /// Samples the parametric ellipse at evenly spaced angles and rotates each point about the
        /// rectangle's center. For example, a 20x10 dest at 0,0 with no rotation gives its first
        /// point at t=0, local 10,0, and screen 20,5.
        /// </summary>
        private List<Vector2> BuildEllipsePoints(Rectangle dest, float rotation, int segments)
        {
            var points = new List<Vector2>(segments);
            float rx = dest.Width * 0.5f;
            float ry = dest.Height * 0.5f;
            var center = new Vector2(dest.X + rx, dest.Y + ry);

            float cos = MathF.Cos(rotation);
            float sin = MathF.Sin(rotation);

            for (int i = 0; i < segments; i++)
            {
                float t = MathHelper.TwoPi * i / segments;
                float lx = MathF.Cos(t) * rx;
                float ly = MathF.Sin(t) * ry;

                float rxp = lx * cos - ly * sin;
                float ryp = lx * sin + ly * cos;
                points.Add(new Vector2(center.X + rxp, center.Y + ryp));
            }

            return points;
        }

        /// <summary>
        /// Control points live in a ShapeWidth by ShapeHeight local space. They are scaled to dest,
        /// rotated about the scaled center, then offset to dest's top-left. Segments wrap with
        /// modulo, so the last point curves back to the first and closes the loop. Each segment
        /// adds steps+1 samples including both ends, so shared endpoints appear twice. Those
        /// repeats are harmless: a zero-length edge is skipped by both the fill test and DrawLine.
        /// </summary>
        private List<Vector2> BuildBezierPolygon(TileInstance tile, Rectangle dest, float rotation)
        {
            var curvePolygon = new List<Vector2>();
            if (tile.BezierPoints.Count < 2)
            {
                return curvePolygon;
            }

            // Clamping to 1 avoids dividing by zero when the shape size is 0.
            float sourceW = MathF.Max(1, tile.ShapeWidth);
            float sourceH = MathF.Max(1, tile.ShapeHeight);
            float scaleX = dest.Width / sourceW;
            float scaleY = dest.Height / sourceH;
            // Equals half of dest's size, so rotation happens about the middle of the destination
            // rectangle.
            var centerLocal = new Vector2(sourceW * 0.5f * scaleX, sourceH * 0.5f * scaleY);
            var destTopLeft = new Vector2(dest.X, dest.Y);

            Vector2 Transform(Vector2 t)
            {
                var scaled = new Vector2(t.X * scaleX, t.Y * scaleY);
                var rotated = Rotate(scaled - centerLocal, rotation) + centerLocal;
                return destTopLeft + rotated;
            }

            int count = tile.BezierPoints.Count;
            for (int segment = 0; segment < count; segment++)
            {
                var p0 = tile.BezierPoints[segment];
                var p3 = tile.BezierPoints[(segment + 1) % count];

                var a = Transform(p0.Position);
                var b = Transform(p0.HandleOut);
                var c = Transform(p3.HandleIn);
                var d = Transform(p3.Position);

                // Sample density follows the straight-line distance between segment ends, one step
                // per 6 px, kept within 6..32. For example, endpoints 90 px apart give 15 steps
                // and 16 points.
                int steps = Math.Clamp((int)(Vector2.Distance(a, d) / 6f), 6, 32);
                for (int step = 0; step <= steps; step++)
                {
                    float t = step / (float)steps;
                    curvePolygon.Add(EvaluateCubic(a, b, c, d, t));
                }
            }

            return curvePolygon;
        }

        // Normalized horizon: fixed count equal to tile width (w), rotates about tile center.
        private List<Vector2> BuildHorizonPolygon(TileInstance tile, Rectangle dest, float rotation)
        {
            // Builds one vertex per pixel column along the horizon, then adds two base corners so
            // the polygon encloses the area below the horizon, or above it when flipped.
            int w = Math.Max(1, dest.Width);
            int h = Math.Max(1, dest.Height);

            // Tile settings are percentages; values outside 0..100 are clamped to the 0..1 range.
            float flatnessT = Math.Clamp(tile.HorizonFlatness / 100f, 0f, 1f);
            float roughness = Math.Clamp(tile.HorizonRoughness / 100f, 0f, 1f);

            var points = new List<Vector2>(w + 3);

            var center = new Vector2(dest.X + w * 0.5f, dest.Y + h * 0.5f);

            Vector2 Transform(Vector2 local)
            {
                // Near-zero rotation returns the point unchanged, keeping column vertices on exact
                // pixel positions.
                if (MathF.Abs(rotation) < 0.0001f)
                {
                    return local;
                }

                return Rotate(local - center, rotation) + center;
            }

            float crevices = Math.Clamp(tile.HorizonCrevices / 100f, 0f, 1f);
            float[] heights = GenerateHorizonHeights(w, h, tile.HorizonSeed, flatnessT, roughness, crevices);
            for (int i = 0; i < w; i++)
            {
                // FlipH reads the height array backwards. FlipV reflects each height within
                // 0..h-1.
                int sourceX = tile.FlipH ? w - 1 - i : i;
                float hy = heights[sourceX];
                if (tile.FlipV)
                {
                    hy = h - 1f - hy;
                }

                var local = new Vector2(dest.X + i, dest.Y + hy);
                points.Add(Transform(local));
            }

            // The base edge sits at the bottom of dest, or at the top when FlipV is set, so the
            // fill reaches the opposite side. The right corner uses w-1 to line up with the last
            // column.
            float edgeY = tile.FlipV ? 0f : h;
            var bottomRight = new Vector2(dest.X + w - 1, dest.Y + edgeY);
            var bottomLeft = new Vector2(dest.X, dest.Y + edgeY);
            points.Add(Transform(bottomRight));
            points.Add(Transform(bottomLeft));

            return points;
        }

        /// <summary>
        /// Produces a Y offset from dest's top for each column, clamped to 0..height-1. Zero or
        /// negative sizes return the zero-filled array.
        /// </summary>
        private static float[] GenerateHorizonHeights(int width, int height, int seed, float flatnessT, float roughness = 0.5f, float crevices = 0f)
        {
            var heights = new float[width];
            if (width <= 0 || height <= 0)
            {
                return heights;
            }

            flatnessT = Math.Clamp(flatnessT, 0f, 1f);
            crevices = Math.Clamp(crevices, 0f, 1f);

            // Roughness is a simple scalar: it effectively scales octave gain.
            float roughnessGainScale = MathHelper.Lerp(0.10f, 2.00f, roughness);

            // Only the first random value is used, as a phase shift, so different seeds sample
            // different stretches of the same sine waves.
            float phaseOffset = (float)new Random(seed).NextDouble() * 10000f;
            // The profile centers 55% down the tile. Amplitude grows from 0.02 px at flatnessT 0
            // to 45% of the height at 1. For example, height 100 gives centerY 55 and a maximum
            // amplitude of 45.
            float centerY = height * 0.55f;
            float availableSlope = height * 0.45f;
            float effectiveAmp = MathHelper.Lerp(0.02f, availableSlope, flatnessT);

            for (int x = 0; x < width; x++)
            {
                float xf = x + phaseOffset;

                // Fractal-ish composition using multiple sin octaves.
                float baseFreq = MathHelper.Lerp(0.002f, 0.01f, flatnessT);
                float value = 0f;
                float freq = baseFreq;
                float amp = 1f;
                float ampSum = 0f;

                for (int oct = 0; oct < 4; oct++)
                {
                    float s = MathF.Sin(xf * freq);

                    // Flatten features at high flatness by bending each octave's waveform.
                    if (flatnessT > 0.7f)
                    {
                        float bend = (flatnessT - 0.7f) / 0.3f;
                        // This maps s=0 to 1 and s=±1 to -0.5, folding each wave into cusped
                        // ridges. The blend goes from none at flatnessT 0.7 to full replacement at
                        // 1.
                        float xf2 = (1f - MathF.Abs(s)) * 1.5f - 0.5f;
                        s = MathHelper.Lerp(s, xf2, bend);
                    }

                    value += s * amp;
                    ampSum += amp;
                    freq *= 2f;
                    amp *= 0.5f * roughnessGainScale;
                }

                // The first octave's amplitude is 1, so ampSum is at least 1 and this keeps the
                // sum roughly within -1..1.
                value /= ampSum;

                // Optional narrow V-crevices, modeled as repeated "troughs" with varying widths.
                if (crevices > 0f)
                {
                    // Smoothstep eases the crevice strength. For example, 0.25 becomes 0.15625 and
                    // 0.5 stays 0.5.
                    float crevicesT = crevices * crevices * (3f - 2f * crevices);

                    // Varying crevice widths: drive a per-x local wavelength using low-frequency noise.
                    float wNoise = SmoothValueNoise1D(xf * 0.05f, seed + 7000);
                    wNoise = (wNoise + 1f) * 0.5f; // 0..1
                    // Low-frequency noise picks a local wavelength between 10 px and 2 px, so
                    // crevice spacing varies along the horizon.
                    float wavelen = MathHelper.Lerp(10f, 2f, wNoise);
                    float baseW = (MathF.PI * 2f) / wavelen;

                    float dipSum = 0f;
                    float weightSum = 0f;
                    float freqW = baseW;
                    float ampW = crevicesT * 1.2f;

                    for (int oct = 0; oct < 4; oct++)
                    {
                        float vn = SmoothValueNoise1D(xf * freqW, seed + 5000 + oct * 1013);
                        // Mixes hashed value noise with a seed-phased sine, using a different seed
                        // offset per octave so the octaves do not repeat one another.
                        float sn = MathF.Sin(xf * freqW + seed % 100 * 0.1f);
                        float blended = vn * 0.7f + sn * 0.3f;

                        dipSum += blended * ampW;
                        weightSum += ampW;

                        freqW *= 2.4f;
                        ampW *= 0.5f;
                    }

                    if (weightSum > 0f)
                    {
                        dipSum /= weightSum;
                        // The crevice term is scaled by crevicesT a second time, so its weight
                        // rises roughly with the square of the setting.
                        value += dipSum * crevicesT * 0.9f;
                    }
                }

                // Screen Y grows downward, so a larger value raises the horizon. The clamp keeps
                // every height inside the tile.
                float heightValue = centerY - value * effectiveAmp;
                heights[x] = Math.Clamp(heightValue, 0f, height - 1);
            }

            return heights;
        }

        /// <summary>
        /// Adds two sines of different frequency and phase. Dividing by 1.5, their largest possible
        /// combined magnitude, keeps the result within -1..1.
        /// </summary>
        private static float OctaveNoise(float x, float freq)
        {
            float v = MathF.Sin(x * freq);
            float v2 = MathF.Sin(x * freq * 2.5f + 1.2f) * 0.5f;
            return (v + v2) / 1.5f;
        }

        /// <summary>
        /// Maps the 0..1 hash to -1..1, giving one fixed value per integer lattice position and
        /// seed.
        /// </summary>
        private static float ValueNoise1D(int ix, int seed)
        {
            // Stateless integer hash -> [-1, 1]
            return HashToUnit(seed, ix) * 2f - 1f;
        }

        /// <summary>
        /// Interpolates the lattice values at floor(x) and floor(x)+1 using a smoothstep weight.
        /// For example, x=2.5 gives t=0.5 and the midpoint. For x=-0.3, the floor gives xi -1 and t
        /// 0.7.
        /// </summary>
        private static float SmoothValueNoise1D(float x, int seed)
        {
            int xi = (int)MathF.Floor(x);
            int xi1 = xi + 1;
            float t = x - xi;

            float v0 = ValueNoise1D(xi, seed);
            float v1 = ValueNoise1D(xi1, seed);

            // Smoothstep interpolation for C1-ish continuity.
            float uu = t * t * (3f - 2f * t);
            return MathHelper.Lerp(v0, v1, uu);
        }

        /// <summary>
        /// Sums octaves whose frequency multiplies by lacunarity and whose weight multiplies by
        /// gain. Each octave uses its own seed offset, and the result is normalized by the total
        /// weight. Zero or negative octave counts return 0.
        /// </summary>
        private static float Fbm1D(float x, int seed, int octaves, float lacunarity, float gain)
        {
            float value = 0f;
            float amp = 1f;
            float freq = 1f;
            float sum = 0f;

            for (int i = 0; i < octaves; i++)
            {
                float n = SmoothValueNoise1D(x * freq, seed + i * 1013);
                value += n * amp;
                sum += amp;

                freq *= lacunarity;
                amp *= gain;
            }

            return sum > 0 ? value / sum : 0f;
        }

        /// <summary>
        /// Folds each octave into a ridge with 1-|n|, then squares it and maps it back to -1..1.
        /// Because of the final normalization, the 0.9 starting weight only matters relative to
        /// gain.
        /// </summary>
        private static float RidgedFbm1D(float x, int seed, int octaves, float lacunarity, float gain)
        {
            float value = 0f;
            float amp = 0.9f;
            float freq = 1f;
            float sum = 0f;

            for (int i = 0; i < octaves; i++)
            {
                float n = SmoothValueNoise1D(x * freq, seed + i * 1619);
                float ridge = 1f - MathF.Abs(n);
                float ridged = ridge * ridge * 2f - 1f;

                value += ridged * amp;
                sum += amp;

                freq *= lacunarity;
                amp *= gain;
            }

            return sum > 0 ? value / sum : 0f;
        }

        private static float SampleMultiOctaveNoise(int x, int seed, float baseFrequency, float flatnessT)
        {
            // More octaves at low flatness, fewer at high flatness
            int octaveCount = Math.Max(1, (int)(4f - flatnessT * 3f));
            float value = 0f;
            float amplitude = 1f;
            float sumAmp = 0f;
            float freq = baseFrequency;

            for (int oct = 0; oct < octaveCount; oct++)
            {
                float xOct = x * freq;
                float sample = SampleSmoothNoise(xOct, seed + oct * 1000);
                value += sample * amplitude;
                sumAmp += amplitude;

                amplitude *= 0.5f;
                freq *= 2f;
            }

            return sumAmp > 0 ? value / sumAmp : 0f;
        }

        /// <summary>
        /// Same smoothstep lattice interpolation as SmoothValueNoise1D, using HashToNoise for the
        /// lattice values.
        /// </summary>
        private static float SampleSmoothNoise(float x, int seed)
        {
            int xi = (int)MathF.Floor(x);
            int xi1 = xi + 1;

            float t = x - xi;

            float v0 = HashToNoise(xi, seed);
            float v1 = HashToNoise(xi1, seed);

            // Smoothstep-ish interpolation gives less jagged results.
            t = t * t * (3f - 2f * t);
            return MathHelper.Lerp(v0, v1, t);
        }

        private static float HashToNoise(int x, int seed)
        {
            return HashToUnit(seed, x) * 2f - 1f;
        }

        /// <summary>
        /// The bit-mixing runs unchecked so shifts and additions wrap instead of throwing in a
        /// checked build. Masking off the sign bit and dividing by int.MaxValue yields 0..1.
        /// </summary>
        private static float HashToUnit(int seed, int x)
        {
            unchecked
            {
                int h = seed;
                h ^= x + (h << 6) + (h >> 2);
                h ^= (h << 13);
                h ^= (h >> 17);
                h ^= (h << 5);
                return (uint)(h & int.MaxValue) / (float)int.MaxValue;
            }
        }

        /// <summary>
        /// Standard 2D rotation: 1,0 maps to cos,sin. With screen Y pointing down, positive angles
        /// turn clockwise, the same direction SpriteBatch uses.
        /// </summary>
        private static Vector2 Rotate(Vector2 v, float rotation)
        {
            float cos = MathF.Cos(rotation);
            float sin = MathF.Sin(rotation);
            return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }

        /// <summary>
        /// Cubic Bezier in Bernstein form, returning p0 at t=0 and p3 at t=1. For example, t=0.5
        /// weights the points 0.125, 0.375, 0.375 and 0.125.
        /// </summary>
        private static Vector2 EvaluateCubic(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            float it = 1f - t;
            float t2 = t * t;
            float it2 = it * it;

            float oneMinus3_0 = it2 * it;
            float threeTimesT_0 = 3f * it2 * t;
            float threeTimesT2_1 = 3f * it * t2;
            float ttt_1 = t2 * t;

            return oneMinus3_0 * p0 + threeTimesT_0 * p1 + threeTimesT2_1 * p2 + ttt_1 * p3;
        }

        /// <summary>
        /// Even-odd scanline fill: for each integer row, every edge that crosses the row
        /// contributes an X. The sorted X values are then paired into horizontal spans. The
        /// half-open test counts a vertex lying exactly on a row for only one of its two edges. For
        /// example, the square 0,0 to 10,10 at row 5 yields X values 10 and 0, which sort into one
        /// span of width 10.
        /// </summary>
        private void DrawFilledPolygon(SpriteBatch spriteBatch, List<Vector2> points, Color fill)
        {
            if (points.Count < 3)
            {
                return;
            }

            float minY = points[0].Y;
            float maxY = points[0].Y;
            for (int i = 1; i < points.Count; i++)
            {
                minY = MathF.Min(minY, points[i].Y);
                maxY = MathF.Max(maxY, points[i].Y);
            }

            int start = (int)MathF.Floor(minY);
            int end = (int)MathF.Ceiling(maxY);

            var intersections = new List<float>(points.Count);
            for (int y = start; y <= end; y++)
            {
                intersections.Clear();

                for (int i = 0; i < points.Count; i++)
                {
                    var a = points[i];
                    var b = points[(i + 1) % points.Count];

                    if ((a.Y <= y) == (b.Y <= y))
                    {
                        continue;
                    }

                    // Guards the division below against a nearly horizontal edge.
                    if (MathF.Abs(a.Y - b.Y) < 0.0001f)
                    {
                        continue;
                    }

                    float intersectX = a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    intersections.Add(intersectX);
                }

                if (intersections.Count < 2)
                {
                    continue;
                }

                intersections.Sort();
                for (int i = 0; i < intersections.Count - 1; i += 2)
                {
                    float x0 = intersections[i];
                    float x1 = intersections[i + 1];
                    if (x1 <= x0)
                    {
                        continue;
                    }

                    // Casting truncates both the start and the width, so spans can lose up to a
                    // pixel at their right end.
                    spriteBatch.Draw(_pixel, new Rectangle((int)x0, y, (int)(x1 - x0), 1), fill);
                }
            }
        }

        /// <summary>
        /// Connects each point to the next and wraps the last back to the first, closing the
        /// outline.
        /// </summary>
        private void DrawPolygonOutline(SpriteBatch spriteBatch, List<Vector2> points, Color color)
        {
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                DrawLine(spriteBatch, a, b, color);
            }
        }

        /// <summary>
        /// Stretches the pixel along the segment and rotates it with atan2. The 0,0.5 pivot centers
        /// the 1 px thickness on the line from a. Segments shorter than 0.001 are skipped.
        /// </summary>
        private void DrawLine(SpriteBatch spriteBatch, Vector2 a, Vector2 b, Color color)
        {
            var d = b - a;
            float len = d.Length();
            if (len < 0.001f)
            {
                return;
            }

            float angle = MathF.Atan2(d.Y, d.X);
            var pivot = new Vector2(0f, 0.5f);
            spriteBatch.Draw(_pixel, a, null, color, angle, pivot, new Vector2(len, 1f), SpriteEffects.None, 0f);
        }
    }
}
