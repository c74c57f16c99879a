/*
 * Renders the dialogue system's current line as a comic-style bubble over the gameplay area. Draw
 * pulls the line, its localized text, its style and an optional emitter position, then has the
 * nested layout engine measure the text at a range of sizes, size the bubble and place it beside
 * the emitter inside the gameplay rectangle. It then paints the bubble body, a tail aimed at the
 * emitter for non-narration styles, and finally the text. Solid shapes are the one-pixel texture
 * stretched over rectangles; the cloud and jagged bodies are rasterized from point-inside tests,
 * filled row by row as spans and outlined wherever a pixel has an outside neighbour. The tail
 * anchor is walked onto the edge with those same inside tests, so the shape constants and seed
 * formula used for drawing and for snapping have to stay identical. Line colours come from
 * strings, read as hex or looked up in a small name table.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Selvador.Data;
using Selvador.DialogueBubbles;

namespace Selvador.DialogueBubbles
{
    /// <summary>
    /// Holds nothing between calls beyond the constructor's references, so Draw recomputes the
    /// whole layout from the current line on each call and can be invoked every frame between
    /// SpriteBatch Begin and End.
    /// </summary>
    public sealed class BubbleDialogueUI
    {
        /// <summary>
        /// Gap in pixels between the bubble rectangle and the text rectangle on every side; the
        /// layout engine adds twice this to the measured text and insets the text rectangle by it,
        /// so both uses must agree.
        /// </summary>
        private const int Padding = 9;
        /// <summary>
        /// Minimum distance kept between a bubble and each side of the gameplay rectangle when
        /// placing, clamping and scoring placements.
        /// </summary>
        private const int ScreenMargin = 6;
        /// <summary>
        /// Length of the procedural triangle tail, and also the margin GetAnchorPoint keeps between
        /// the tail anchor and the bubble's left and right corners.
        /// </summary>
        private const int CalloutLength = 14;
        /// <summary>
        /// Width of the procedural triangle tail's base, split evenly on both sides of the anchor.
        /// </summary>
        private const int CalloutBase = 10;
        /// <summary>
        /// Puff radius for the cloud shape; each use clamps it to 4..12 and derives the puff
        /// spacing as max(4, radius), so the value 6 gives radius 6 and spacing 6.
        /// </summary>
        private const int BubbleSegmentRadius = 6;
        private const int BubbleSegmentOverlap = 3;
        /// <summary>
        /// Largest pixel offset of a jagged edge from the rectangle; each use raises it to at least
        /// 2, so 7 stays 7.
        /// </summary>
        private const int RoughEdgeAmplitude = 7;
        /// <summary>
        /// Length of one jagged-edge segment; each use raises it to at least 6, so the value 5
        /// yields 6-pixel segments.
        /// </summary>
        private const int RoughEdgeSegment = 5;

        /// <summary>
        /// Stretched over destination rectangles and tinted for every solid primitive; SpriteBatch
        /// multiplies the texture by the tint, so the colours come out as given only when the
        /// texture is white.
        /// </summary>
        private readonly Texture2D _pixel;
        /// <summary>
        /// The texture and the lookup are both needed for a sprite tail; if either is null
        /// DrawCallout draws the procedural triangle instead.
        /// </summary>
        private readonly Texture2D? _tilesTexture;
        private readonly Dictionary<string, SpriteDefinition>? _spriteLookup;
        /// <summary>
        /// Measures text for the layout search and draws it into the final text rectangle.
        /// </summary>
        private readonly IBubbleTextRenderer _textRenderer;
        private readonly BubbleDialogueSystem _dialogue;

        public BubbleDialogueUI(Texture2D pixel, IBubbleTextRenderer textRenderer, BubbleDialogueSystem dialogue, 
            Texture2D? tilesTexture = null, Dictionary<string, SpriteDefinition>? spriteLookup = null)
        {
            _pixel = pixel;
            _tilesTexture = tilesTexture;
            _spriteLookup = spriteLookup;
            _textRenderer = textRenderer;
            _dialogue = dialogue;
        }

        public void Draw(SpriteBatch spriteBatch, Rectangle gameplayRect, string? language = null)
        {
            if (!_dialogue.IsActive || _dialogue.CurrentLine == null)
            {
                return;
            }

            var line = _dialogue.CurrentLine;
            // The language key defaults to "ENGLISH"; if this result is empty, the layout engine
            // falls back to the line's own Text.
            string text = line.GetText(language ?? "ENGLISH");
            BubbleStyle style = _dialogue.GetStyle(line);
            // A null emitter still lets the bubble be placed, around the gameplay centre, but
            // DrawCallout then draws no tail.
            Vector2? emitter = _dialogue.GetEmitterPosition(line);

            BubbleLayout layout = BubbleLayoutEngine.Compute(line, style, emitter, _textRenderer, gameplayRect, text);

            // Unset or unrecognised colour strings fall back to white fill and black text.
            Color fill = ResolveColor(line.BkColor, Color.White);
            Color textColor = ResolveColor(line.TextColor, Color.Black);
            // Dialogue bubbles always use a black outline
            Color outline = Color.Black;

            // Order matters: the tail is drawn after the body so its fill-coloured base can cover
            // the body outline where they join, and the text goes last so nothing covers it.
            DrawBubbleShape(spriteBatch, layout, style, fill, outline);

            // Narration gets no tail; its layout also carries orientation None, which DrawCallout
            // would reject anyway.
            if (style != BubbleStyle.Narration)
            {
                DrawCallout(spriteBatch, layout, style, fill, outline);
            }

            _textRenderer.Draw(spriteBatch, text, layout.TextRect, textColor);
        }

        /// <summary>
        /// Chooses the body painter by style; Speech and any style not listed get an 8-pixel
        /// rounded rectangle.
        /// </summary>
        private void DrawBubbleShape(SpriteBatch spriteBatch, BubbleLayout layout, BubbleStyle style, Color fill, Color outline)
        {
            Rectangle rect = layout.BubbleRect;

            switch (style)
            {
                case BubbleStyle.Narration:
                    DrawRectWithOutline(spriteBatch, rect, fill, outline);
                    break;
                case BubbleStyle.Thought:
                    DrawThoughtBubble(spriteBatch, rect, fill, outline);
                    break;
                case BubbleStyle.Yell:
                    DrawYellBubble(spriteBatch, rect, fill, outline);
                    break;
                default:
                    DrawRoundedRect(spriteBatch, rect, radius: 8, fill: fill, outline: outline);
                    break;
            }
        }

        /// <summary>
        /// Finds the tail's root and direction, then draws either the style's sprite or a plain
        /// fill-coloured triangle. The anchor starts on the rectangle edge and is moved onto the
        /// drawn shape's edge, and the direction is recomputed from the moved point so the tail
        /// still aims at the emitter.
        /// </summary>
        private void DrawCallout(SpriteBatch spriteBatch, BubbleLayout layout, BubbleStyle style, Color fill, Color outline)
        {
            // No callout without an orientation or an emitter to point at
            if (layout.Callout == BubbleCalloutOrientation.None || layout.Emitter == null)
            {
                return;
            }

            Rectangle rect = layout.BubbleRect;
            Vector2 emitter = layout.Emitter.Value;

            // Determine anchor point on the bubble edge
            Vector2 anchor = GetAnchorPoint(layout, emitter);

            // Points from the bubble toward the speaker.
            Vector2 direction = emitter - anchor;
            
            // Normalizing a zero vector gives NaN components, so an emitter sitting on the anchor
            // gets a straight-down direction instead.
            if (direction.LengthSquared() < 0.001f)
            {
                // Emitter too close or on bubble edge - use default direction
                direction = Vector2.UnitY;
            }
            
            direction.Normalize();

            // Move the anchor onto the actual edge of the styled bubble shape
            anchor = SnapAnchorToBubbleEdge(style, rect, anchor, direction);
            
            // Recalculate direction after snapping
            direction = emitter - anchor;
            // Snapping can move the anchor onto the emitter, so the zero-length guard is repeated
            // before normalizing again.
            if (direction.LengthSquared() < 0.001f)
            {
                direction = Vector2.UnitY;
            }
            direction.Normalize();

            // Look up sprite from lookup based on style
            string? spriteName = style switch
            {
                BubbleStyle.Speech => "dialogue_callouts_tile_0",
                BubbleStyle.Thought => "dialogue_callouts_tile_1",
                BubbleStyle.Yell => "dialogue_callouts_tile_2",
                _ => null
            };

            // The sprite path needs a sprite name for the style, the texture, the lookup and an
            // entry under that name; a missing entry drops to the triangle, and Narration or
            // unlisted styles have no sprite name at all.
            if (spriteName != null && _tilesTexture != null && _spriteLookup != null && _spriteLookup.TryGetValue(spriteName, out var sprite))
            {
                DrawSpriteCallout(spriteBatch, anchor, direction, sprite, fill, outline, style);
            }
            else
            {
                // Fallback to procedural callout
                Vector2 perp = new Vector2(-direction.Y, direction.X);
                // Example: direction (0,1) at anchor (100,50) gives perp (-1,0), tip (100,64) and
                // base corners (95,50) and (105,50), a 10-wide triangle hanging 14 pixels below
                // the anchor.
                Vector2 tip = anchor + direction * CalloutLength;
                Vector2 baseLeft = anchor + perp * (CalloutBase / 2f);
                Vector2 baseRight = anchor - perp * (CalloutBase / 2f);

                // Inset 1 trims a row at the top and bottom and a pixel from each end of every
                // row; this triangle is fill only, with no outline.
                DrawFilledTriangle(spriteBatch, baseLeft, baseRight, tip, fill, inset: 1);
            }
        }

        /// <summary>
        /// Picks the tail root on the top or bottom row of the bubble rectangle. The x range stays
        /// CalloutLength pixels from each corner, or 8 pixels when the bubble is under 29 pixels
        /// wide. Example: Left 100 and width 200 give minX 114 and maxX 285; North and South clamp
        /// the emitter's x into that range, so an emitter at x 50 yields 114, while the diagonal
        /// orientations take minX or maxX directly.
        /// </summary>
        private Vector2 GetAnchorPoint(BubbleLayout layout, Vector2 emitter)
        {
            Rectangle rect = layout.BubbleRect;
            
            // Keep the anchor away from the corners
            int edgeMargin = CalloutLength;
            int minX = rect.Left + edgeMargin;
            int maxX = rect.Right - edgeMargin - 1;
            if (maxX < minX)
            {
                minX = rect.Left + 8;
                maxX = rect.Right - 9;
            }

            float anchorX = MathHelper.Clamp(emitter.X, minX, maxX);
            int topY = rect.Top;
            // Rectangle.Bottom is one past the last row, so the bottom anchor sits on Bottom - 1,
            // the bubble's last pixel row.
            int bottomY = rect.Bottom - 1;
            
            // Orientation None or any unlisted value falls back to the bubble centre.
            return layout.Callout switch
            {
                BubbleCalloutOrientation.North => new Vector2(anchorX, topY),
                BubbleCalloutOrientation.South => new Vector2(anchorX, bottomY),
                BubbleCalloutOrientation.NorthWest => new Vector2(minX, topY),
                BubbleCalloutOrientation.NorthEast => new Vector2(maxX, topY),
                BubbleCalloutOrientation.SouthWest => new Vector2(minX, bottomY),
                BubbleCalloutOrientation.SouthEast => new Vector2(maxX, bottomY),
                _ => new Vector2(rect.Center.X, rect.Center.Y)
            };
        }

        /// <summary>
        /// Walks the anchor pixel by pixel until it is the last pixel of the styled shape in the
        /// callout's direction, using the same inside tests as the drawing code. Each step moves
        /// one pixel on each axis by the sign of the direction, so a diagonal direction steps
        /// diagonally rather than along the exact vector.
        /// </summary>
        private Vector2 SnapAnchorToBubbleEdge(BubbleStyle style, Rectangle bubbleRect, Vector2 anchor, Vector2 outwardDir)
        {
            // Moves the anchor along the callout direction until it sits on the last pixel
            // of the styled bubble shape (cloud, jagged or plain rectangle).

            bool Inside(int px, int py)
            {
                // These parameters mirror the drawing code: the cloud gets radius 6 and spacing 6,
                // the jagged shape gets amplitude 7, segment 6 and the same rectangle-based seed,
                // so the snapped point matches the drawn pixels; changing one side without the
                // other detaches the tail from the body.
                return style switch
                {
                    BubbleStyle.Thought => IsPointInsideCloudBubble(px, py, bubbleRect, MathHelper.Clamp(BubbleSegmentRadius, 4, 12), Math.Max(4, MathHelper.Clamp(BubbleSegmentRadius, 4, 12))),
                    BubbleStyle.Yell => IsPointInsideRoughBubble(px, py, bubbleRect,
                        amplitude: Math.Max(2, RoughEdgeAmplitude),
                        segment: Math.Max(6, RoughEdgeSegment),
                        seed: bubbleRect.X * 73856093 ^ bubbleRect.Y * 19349663 ^ bubbleRect.Width * 83492791 ^ bubbleRect.Height * 297657976),
                    _ => bubbleRect.Contains(px, py)
                };
            }

            // Step direction follows the sign of the callout direction on each axis
            int inwardDy = Math.Sign(outwardDir.Y);
            int inwardDx = Math.Sign(outwardDir.X);
            // Only a zero vector gives no step on either axis; a downward step is used then.
            if (inwardDx == 0 && inwardDy == 0)
            {
                inwardDy = 1; // Default: assume emitter below
            }

            // Rounded to whole pixels because the inside tests work on integer coordinates.
            int px0 = (int)MathF.Round(anchor.X);
            int py0 = (int)MathF.Round(anchor.Y);

            // If anchor is outside, step back against the callout direction
            for (int i = 0; i < 32 && !Inside(px0, py0); i++)
            {
                // Backs off against the direction, for at most 32 steps, until the pixel is
                // inside; this matters where the jagged edge dents in past the rectangle edge. If
                // nothing inside is found, the last point stepped to is kept.
                px0 -= inwardDx;
                py0 -= inwardDy;
            }

            // Step toward the emitter while still inside, stopping on the edge
            for (int i = 0; i < 64; i++)
            {
                // Then advances, for at most 64 steps, while the next pixel is still inside.
                // Example: a South tail on a plain rectangle stays on Bottom - 1 because Bottom is
                // outside, but on a jagged shape whose bottom edge sticks out 5 pixels at that
                // column it moves down 5 pixels.
                int nx = px0 + inwardDx;
                int ny = py0 + inwardDy;
                if (!Inside(nx, ny))
                {
                    break; // Next step would leave the shape
                }
                px0 = nx;
                py0 = ny;
            }

            return new Vector2(px0, py0);
        }

        /// <summary>
        /// Paints a 1-pixel border by covering the whole rectangle in the outline colour and then
        /// the interior in the fill; rectangles 2 pixels or thinner in either direction end up
        /// entirely outline-coloured.
        /// </summary>
        private void DrawRectWithOutline(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            // Outline color covers the whole rect, then the fill covers the interior.
            spriteBatch.Draw(_pixel, rect, outline);
            Rectangle inner = new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);
            if (inner.Width > 0 && inner.Height > 0)
            {
                spriteBatch.Draw(_pixel, inner, fill);
            }
        }

        /// <summary>
        /// Same overpaint trick with rounded shapes: the full shape in the outline colour, then the
        /// fill shape inset by one pixel with the radius reduced by one (not below 0), leaving a
        /// border about one pixel wide.
        /// </summary>
        private void DrawRoundedRect(SpriteBatch spriteBatch, Rectangle rect, int radius, Color fill, Color outline)
        {
            DrawRoundedRectFilled(spriteBatch, rect, radius, outline);
            Rectangle inner = new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);
            DrawRoundedRectFilled(spriteBatch, inner, radius: Math.Max(0, radius - 1), color: fill);
        }

        /// <summary>
        /// Builds the rounded shape from a full-height centre strip, two side columns between the
        /// corner centres, and four filled circles centred radius pixels in from each corner.
        /// Example: radius 8 on (0,0,100,50) gives a strip at x 8 with width 84, columns 8 by 34
        /// starting at y 8, and circles centred at (8,8), (92,8), (8,42) and (92,42). A radius of 0
        /// or less draws a plain rectangle.
        /// </summary>
        private void DrawRoundedRectFilled(SpriteBatch spriteBatch, Rectangle rect, int radius, Color color)
        {
            if (radius <= 0)
            {
                spriteBatch.Draw(_pixel, rect, color);
                return;
            }

            Rectangle centerRow = new Rectangle(rect.X + radius, rect.Y, rect.Width - radius * 2, rect.Height);
            spriteBatch.Draw(_pixel, centerRow, color);
            Rectangle leftColumn = new Rectangle(rect.X, rect.Y + radius, radius, rect.Height - radius * 2);
            Rectangle rightColumn = new Rectangle(rect.Right - radius, rect.Y + radius, radius, rect.Height - radius * 2);
            spriteBatch.Draw(_pixel, leftColumn, color);
            spriteBatch.Draw(_pixel, rightColumn, color);

            DrawFilledCircle(spriteBatch, new Vector2(rect.X + radius, rect.Y + radius), radius, color);
            DrawFilledCircle(spriteBatch, new Vector2(rect.Right - radius, rect.Y + radius), radius, color);
            DrawFilledCircle(spriteBatch, new Vector2(rect.X + radius, rect.Bottom - radius), radius, color);
            DrawFilledCircle(spriteBatch, new Vector2(rect.Right - radius, rect.Bottom - radius), radius, color);
        }

        private void DrawThoughtBubble(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            DrawCloudBubbleFillAndOutline(spriteBatch, rect, fill, outline);
        }

        private void DrawYellBubble(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            DrawRoughBubbleFillAndOutline(spriteBatch, rect, fill, outline);
        }

        // Cloud shape: a rectangular core with circular puffs spaced along each edge.
        private void DrawCloudBubbleFillAndOutline(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            // With the current constant this is radius 6 and spacing 6, the same values
            // SnapAnchorToBubbleEdge passes to its inside test.
            int r = MathHelper.Clamp(BubbleSegmentRadius, 4, 12);
            int step = Math.Max(4, r);

            // A bubble under 16 pixels (2r + 4) in either direction falls back to the rounded
            // rectangle.
            if (rect.Width < r * 2 + 4 || rect.Height < r * 2 + 4)
            {
                DrawRoundedRect(spriteBatch, rect, radius: 8, fill: fill, outline: outline);
                return;
            }

            // Fill via horizontal spans (runs of true/false) instead of per-pixel rectangles.
            // This dramatically reduces SpriteBatch.Draw call count when the bubble is large.
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                // Each row emits one 1-pixel-high rectangle per run of inside pixels; a run still
                // open at the row's end is flushed after the loop, since no outside pixel closed
                // it.
                bool inRun = false;
                int runStartX = rect.Left;

                for (int x = rect.Left; x < rect.Right; x++)
                {
                    bool inside = IsPointInsideCloudBubble(x, y, rect, r, step);
                    if (inside && !inRun)
                    {
                        inRun = true;
                        runStartX = x;
                    }
                    else if (!inside && inRun)
                    {
                        int w = x - runStartX;
                        if (w > 0)
                        {
                            spriteBatch.Draw(_pixel, new Rectangle(runStartX, y, w, 1), fill);
                        }
                        inRun = false;
                    }
                }

                if (inRun)
                {
                    int w = rect.Right - runStartX;
                    if (w > 0)
                    {
                        spriteBatch.Draw(_pixel, new Rectangle(runStartX, y, w, 1), fill);
                    }
                }
            }

            // Outline: draw 1px pixels where a cell belongs to the fill and has at least one 4-neighbor outside.
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    // The outline pass runs after the fill so its pixels land on top; it costs
                    // five inside tests per pixel of the rectangle on every call.
                    if (IsPointInsideCloudBubble(x, y, rect, r, step))
                    {
                        bool leftInside = IsPointInsideCloudBubble(x - 1, y, rect, r, step);
                        bool rightInside = IsPointInsideCloudBubble(x + 1, y, rect, r, step);
                        bool upInside = IsPointInsideCloudBubble(x, y - 1, rect, r, step);
                        bool downInside = IsPointInsideCloudBubble(x, y + 1, rect, r, step);
                        // A pixel counts as border when any of its four direct neighbours is
                        // outside the shape.
                        if (!(leftInside && rightInside && upInside && downInside))
                        {
                            spriteBatch.Draw(_pixel, new Rectangle(x, y, 1, 1), outline);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tests one pixel against the cloud: a core rectangle inset r pixels from each side is
        /// solid, and outside it a pixel is inside when it lies within r of a puff centre placed on
        /// the core's edges every step pixels, starting at the core's first coordinate and clamped
        /// to its last. Pixels outside the rectangle are rejected first, so puffs never reach past
        /// the rectangle.
        /// </summary>
        private bool IsPointInsideCloudBubble(int x, int y, Rectangle rect, int r, int step)
        {
            // Quick rect rejection
            if (x < rect.Left || x >= rect.Right || y < rect.Top || y >= rect.Bottom)
            {
                return false;
            }

            // Core bounds are inclusive: for rect (0,0,100,60) with r 6 they are x 6..93 and y
            // 6..53.
            int cxMin = rect.Left + r;
            int cxMax = rect.Right - r - 1;
            int cyMin = rect.Top + r;
            int cyMax = rect.Bottom - r - 1;

            // If the bubble is too small for interior cores, just use a plain rect test.
            if (cxMax <= cxMin || cyMax <= cyMin)
            {
                // A core with no width or height leaves only the plain rectangle test.
                return rect.Contains(x, y);
            }

            // Inside the core => always filled.
            if (x >= cxMin && x <= cxMax && y >= cyMin && y <= cyMax)
            {
                return true;
            }

            int rr = r * r;

            bool InCircle(int cx, int cy)
            {
                int dx = x - cx;
                int dy = y - cy;
                return (dx * dx + dy * dy) <= rr;
            }

            // Snaps a coordinate to the closest puff centre on the step grid counted from min,
            // clamped into min..max; MathF.Round rounds halves to even. The callers also test the
            // centres one step to either side, since a pixel can fall inside a neighbouring puff.
            int Nearest(int t, int min, int max)
            {
                float f = (t - min) / (float)step;
                int snapped = (int)MathF.Round(f) * step;
                return MathHelper.Clamp(min + snapped, min, max);
            }

            // Top bulges only on the horizontal segments.
            if (y < cyMin)
            {
                // Example with the rectangle above: pixel (20,2) snaps to centre 18, and (20 -
                // 18)² + (2 - 6)² = 20 ≤ 36, so it is inside; pixel (21,0) also snaps to 18 (2.5
                // rounds to 2), and centres 18, 12 and 24 give 45 or more, so it is a notch
                // between puffs on the top row.
                int cx = Nearest(x, cxMin, cxMax);
                if (InCircle(cx, cyMin) || InCircle(MathHelper.Clamp(cx - step, cxMin, cxMax), cyMin) || InCircle(MathHelper.Clamp(cx + step, cxMin, cxMax), cyMin))
                {
                    return true;
                }
            }

            // Bottom bulges only on the horizontal segments.
            if (y > cyMax)
            {
                int cx = Nearest(x, cxMin, cxMax);
                if (InCircle(cx, cyMax) || InCircle(MathHelper.Clamp(cx - step, cxMin, cxMax), cyMax) || InCircle(MathHelper.Clamp(cx + step, cxMin, cxMax), cyMax))
                {
                    return true;
                }
            }

            // Left bulges only on the vertical segments.
            if (x < cxMin)
            {
                // Left and right puffs use the same grid along y, centred on the core's left or
                // right column.
                int cy = Nearest(y, cyMin, cyMax);
                if (InCircle(cxMin, cy) || InCircle(cxMin, MathHelper.Clamp(cy - step, cyMin, cyMax)) || InCircle(cxMin, MathHelper.Clamp(cy + step, cyMin, cyMax)))
                {
                    return true;
                }
            }

            // Right bulges only on the vertical segments.
            if (x > cxMax)
            {
                int cy = Nearest(y, cyMin, cyMax);
                if (InCircle(cxMax, cy) || InCircle(cxMax, MathHelper.Clamp(cy - step, cyMin, cyMax)) || InCircle(cxMax, MathHelper.Clamp(cy + step, cyMin, cyMax)))
                {
                    return true;
                }
            }

            // A pixel in a corner band is checked by both a horizontal and a vertical branch,
            // whose centres are clamped to the core's corners.
            return false;
        }

        /// <summary>
        /// Draws a rough, jagged bubble. Each edge is offset per segment by a seeded hash,
        /// so the spikes are stable for a given bubble rectangle.
        /// </summary>
        private void DrawRoughBubbleFillAndOutline(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            // Amplitude 7 and segment 6 with the current constants; SnapAnchorToBubbleEdge repeats
            // these values and the seed formula.
            int amplitude = Math.Max(2, RoughEdgeAmplitude);
            int segment = Math.Max(6, RoughEdgeSegment);
            // The seed depends only on the rectangle, so the spike pattern holds still while the
            // bubble keeps its position and size and changes whenever either changes. The products
            // wrap in the default unchecked context.
            int seed = rect.X * 73856093 ^ rect.Y * 19349663 ^ rect.Width * 83492791 ^ rect.Height * 297657976;

            // Survey region: bubble + amplitude margin.
            int margin = amplitude + 2;
            // Edges can stick out up to amplitude pixels, so the scan covers the rectangle plus
            // amplitude + 2 on each side, 9 pixels here.
            int yMin = rect.Top - margin;
            int yMax = rect.Bottom + margin;
            int xMin = rect.Left - margin;
            int xMax = rect.Right + margin;

            // Fill via horizontal spans (runs of true/false) to minimize SpriteBatch.Draw calls.
            for (int y = yMin; y <= yMax; y++)
            {
                bool inRun = false;
                int runStartX = xMin;

                for (int x = xMin; x <= xMax; x++)
                {
                    bool inside = IsPointInsideRoughBubble(x, y, rect, amplitude, segment, seed);
                    if (inside && !inRun)
                    {
                        inRun = true;
                        runStartX = x;
                    }
                    else if (!inside && inRun)
                    {
                        int w = x - runStartX;
                        if (w > 0)
                        {
                            spriteBatch.Draw(_pixel, new Rectangle(runStartX, y, w, 1), fill);
                        }
                        inRun = false;
                    }
                }

                if (inRun)
                {
                    // The scan includes xMax, so a run still open at the row's end extends through
                    // xMax + 1.
                    int w = (xMax + 1) - runStartX;
                    if (w > 0)
                    {
                        spriteBatch.Draw(_pixel, new Rectangle(runStartX, y, w, 1), fill);
                    }
                }
            }

            // Outline
            for (int y = yMin; y <= yMax; y++)
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    // Same four-neighbour border rule as the cloud, over the enlarged scan area.
                    if (IsPointInsideRoughBubble(x, y, rect, amplitude, segment, seed))
                    {
                        bool leftInside = IsPointInsideRoughBubble(x - 1, y, rect, amplitude, segment, seed);
                        bool rightInside = IsPointInsideRoughBubble(x + 1, y, rect, amplitude, segment, seed);
                        bool upInside = IsPointInsideRoughBubble(x, y - 1, rect, amplitude, segment, seed);
                        bool downInside = IsPointInsideRoughBubble(x, y + 1, rect, amplitude, segment, seed);

                        if (!(leftInside && rightInside && upInside && downInside))
                        {
                            spriteBatch.Draw(_pixel, new Rectangle(x, y, 1, 1), outline);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves each of the four rectangle edges by a hashed offset and tests the pixel against
        /// them: the top and bottom offsets vary with the pixel's column, the left and right with
        /// its row. Each edge adds its own constant to the seed so the four sides differ, and
        /// outwardSign marks which sign moves that edge away from the centre, negative for top and
        /// left.
        /// </summary>
        private bool IsPointInsideRoughBubble(int x, int y, Rectangle rect, int amplitude, int segment, int seed)
        {
            // Local coordinates
            int tx = x - rect.Left;
            int ty = y - rect.Top;

            // Calculate edge positions as int (hard edges, no smoothing)
            int topY = rect.Top;
            // Right and bottom start from the last pixel inside the rectangle, since Right and
            // Bottom are exclusive.
            int bottomY = rect.Bottom - 1;
            int leftX = rect.Left;
            int rightX = rect.Right - 1;

            int top = topY + JaggedStepOffset(tx, segment, amplitude, seed + 11, outwardSign: -1);
            int bottom = bottomY + JaggedStepOffset(tx, segment, amplitude, seed + 23, outwardSign: 1);
            int left = leftX + JaggedStepOffset(ty, segment, amplitude, seed + 37, outwardSign: -1);
            int right = rightX + JaggedStepOffset(ty, segment, amplitude, seed + 41, outwardSign: 1);

            // Ensure left <= right and top <= bottom
            if (bottom < top)
            {
                (top, bottom) = (bottom, top);
            }
            // Swapping keeps the bounds ordered when offsets cross on a very small rectangle, so
            // pixels between the crossed edges still count as inside.
            if (right < left)
            {
                (left, right) = (right, left);
            }

            // All four bounds are inclusive.
            return x >= left && x <= right && y >= top && y <= bottom;
        }

        // Edge offset at position t: interpolates between hashed per-segment offsets, damping inward ones.
        private int JaggedStepOffset(int t, int segment, int amplitude, int seed, int outwardSign)
        {
            // Floor gives negative segment indices for negative t, which arises for pixels left of
            // or above the rectangle.
            int seg = (int)MathF.Floor(t / (float)segment);
            // a is this segment's offset and b the next segment's, both drawn from
            // -amplitude..amplitude before damping.
            int a = HashToRange(seg, seed, -amplitude, amplitude);
            // Bias segment offsets outward by reducing inward offsets
            if (a * outwardSign < 0)
            {
                // With amplitude 7 an inward 7 becomes 3 (7 × 0.4 = 2.8), so edges bulge out much
                // further than they dent in.
                a = (int)MathF.Round(a * 0.4f);
            }

            int seg2 = seg + 1;
            int b = HashToRange(seg2, seed, -amplitude, amplitude);
            // Bias second segment outward too
            if (b * outwardSign < 0)
            {
                b = (int)MathF.Round(b * 0.4f);
            }

            // Linear interpolation
            float frac = (t % segment) / (float)segment;
            // Example with segment 6 and outwardSign -1: at t = 9 the segment is 1 and frac is
            // 0.5; if the hashes give a = -7 (outward, kept) and b = 3 (inward, damped to 1), the
            // offset is round(-7 + 8 × 0.5) = -3, moving that top or left edge 3 pixels out.
            int value = (int)MathF.Round(a + (b - a) * frac);

            // Occasional spike creation for roughness
            if (HashToRange(seg, seed + 201, 0, 4) == 0 && Math.Abs(a) >= amplitude - 1)
            {
                // About one segment in five passes the hash check, and with amplitude 7 damping
                // caps inward values at 3, so only outward values of 6 or 7 qualify; the 20% boost
                // is clamped back to the amplitude, and the -3 above would become -4.
                value = (int)MathF.Round(value * 1.2f);
                value = MathHelper.Clamp(value, -amplitude, amplitude);
            }

            return value;
        }

        /// <summary>
        /// Deterministic integer hash: the same x and seed give the same value on every call, which
        /// keeps the jagged edges from changing between frames. Inputs are mixed with large
        /// multipliers and xor-shifts, with overflow wrapping inside unchecked, then reduced modulo
        /// the inclusive range size (15 for -7..7) and shifted to start at minInclusive.
        /// </summary>
        private int HashToRange(int x, int seed, int minInclusive, int maxInclusive)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + seed * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                h = h ^ (h >> 16);
                int range = maxInclusive - minInclusive + 1;
                int idx = (int)(h % (uint)range);
                return minInclusive + idx;
            }
        }

        /// <summary>
        /// Same mixing as HashToRange, scaled to a float from -1 to 1.
        /// </summary>
        private float HashToUnit(int x, int seed)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + seed * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                h = h ^ (h >> 16);
                return ((float)h / uint.MaxValue) * 2f - 1f;
            }
        }

        /// <summary>
        /// Draws a sine-edged bubble: for each row of the rectangle plus a margin of amplitude + 2,
        /// it finds the first and last inside pixel and fills everything between them with one
        /// span, so any gap within a row is filled too, then draws the outline on top. The wave
        /// advances 0.3 radians per pixel; the thinking variant uses amplitude 3, the other 5.
        /// </summary>
        private void DrawWavyBubbleFillAndOutline(SpriteBatch spriteBatch, Rectangle rect, bool thinking, Color fill, Color outline)
        {
            float frequency = 0.3f;
            int amplitude = thinking ? 3 : 5;

            // Define survey region around the bubble (include amplitude margin)
            int margin = amplitude + 2;
            int yMin = rect.Top - margin;
            int yMax = rect.Bottom + margin;
            int xMin = rect.Left - margin;
            int xMax = rect.Right + margin;

            // Fill via spans: find first and last inside x per row, then render one Draw per row.
            for (int y = yMin; y <= yMax; y++)
            {
                int? firstInsideX = null;
                int? lastInsideX = null;

                for (int x = xMin; x <= xMax; x++)
                {
                    if (IsPointInsideWavyBubble(x, y, rect, frequency, amplitude, thinking))
                    {
                        if (firstInsideX == null)
                        {
                            firstInsideX = x;
                        }

                        lastInsideX = x;
                    }
                }

                if (firstInsideX != null && lastInsideX != null)
                {
                    int spanLen = lastInsideX.Value - firstInsideX.Value + 1;
                    spriteBatch.Draw(_pixel, new Rectangle(firstInsideX.Value, y, spanLen, 1), fill);
                }
            }

            DrawWavyOutlineOnly(spriteBatch, rect, frequency, amplitude, thinking, outline);
        }

        /// <summary>
        /// Two shapes share this test. Without thinking, edges only dent inward: the wave pushes
        /// each bound into the rectangle where the sine is positive, and nothing outside the
        /// rectangle counts. With thinking, edges move out where the sine is positive and in where
        /// it is negative, forming lobes. Both shapes round the four corners with radius 8.
        /// </summary>
        private bool IsPointInsideWavyBubble(int x, int y, Rectangle rect, float frequency, int amplitude, bool thinking)
        {
            // Non-thinking shape: edges wave inward within the rect.
            if (!thinking && x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom)
            {
                // Example: 5 columns in, sin(1.5) × 5 ≈ 4.99, which the int cast truncates to 4,
                // so the top edge starts 4 rows down at that column.
                float topOffset = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                int topBound = rect.Top + (int)(topOffset * 1f);
                if (y < topBound) return false;
                float bottomOffset = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                int bottomBound = rect.Bottom + (int)(bottomOffset * -1f);
                if (y > bottomBound) return false;
                float leftOffset = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                int leftBound = rect.Left + (int)(leftOffset * 1f);
                if (x < leftBound) return false;
                float rightOffset = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                int rightBound = rect.Right + (int)(rightOffset * -1f);
                if (x > rightBound) return false;
            }

            // Inside the rect: rounded corners, plus wave cutoffs near the edges for the thinking shape.
            if (x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom)
            {
                // The 8-by-8 corner squares are decided by the circle alone, so the thinking-shape
                // cutoffs below are skipped there.
                int cornerR = 8;

                // NW corner
                if (x < rect.Left + cornerR && y < rect.Top + cornerR)
                {
                    int dx = x - (rect.Left + cornerR);
                    int dy = y - (rect.Top + cornerR);
                    return dx * dx + dy * dy <= cornerR * cornerR;
                }

                // NE corner
                if (x >= rect.Right - cornerR && y < rect.Top + cornerR)
                {
                    int dx = x - (rect.Right - cornerR);
                    int dy = y - (rect.Top + cornerR);
                    return dx * dx + dy * dy <= cornerR * cornerR;
                }

                // SW corner
                if (x < rect.Left + cornerR && y >= rect.Bottom - cornerR)
                {
                    int dx = x - (rect.Left + cornerR);
                    int dy = y - (rect.Bottom - cornerR);
                    return dx * dx + dy * dy <= cornerR * cornerR;
                }

                // SE corner
                if (x >= rect.Right - cornerR && y >= rect.Bottom - cornerR)
                {
                    int dx = x - (rect.Right - cornerR);
                    int dy = y - (rect.Bottom - cornerR);
                    return dx * dx + dy * dy <= cornerR * cornerR;
                }

                if (thinking)
                {
                    // The inward cutoffs apply only within amplitude + 2 pixels of each edge and
                    // use the same signs as the outward lobes below, so one sine curve gives a
                    // lobe where it is positive and a dent where it is negative.
                    int cutoffOffset = amplitude + 2;

                    if (y < rect.Top + cutoffOffset)
                    {
                        float wave = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                        int topBound = rect.Top + (int)(wave * -1f);
                        if (y < topBound) return false;
                    }

                    if (y >= rect.Bottom - cutoffOffset)
                    {
                        float wave = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                        int bottomBound = rect.Bottom + (int)(wave * 1f);
                        if (y > bottomBound) return false;
                    }

                    if (x < rect.Left + cutoffOffset)
                    {
                        float wave = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                        int leftBound = rect.Left + (int)(wave * -1f);
                        if (x < leftBound) return false;
                    }

                    if (x >= rect.Right - cutoffOffset)
                    {
                        float wave = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                        int rightBound = rect.Right + (int)(wave * 1f);
                        if (x > rightBound) return false;
                    }
                }

                return true;
            }

            // Outward wave lobes are only for the thinking shape.
            if (thinking)
            {
                // These locals only hold the signs, -1 for the top and left edges and +1 for the
                // bottom and right.
                int centerY = -1;
                int centerX = 1;
                int diagY = -1;
                int diagX = 1;

                // Top edge bump (outward when wave offset is negative).
                if (x >= rect.Left && x < rect.Right && y < rect.Top)
                {
                    float wave = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                    int topBound = rect.Top + (int)(wave * centerY);
                    if (y >= topBound) return true;
                }

                // Bottom edge bump (outward when wave offset is positive).
                if (x >= rect.Left && x < rect.Right && y >= rect.Bottom)
                {
                    float wave = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                    int bottomBound = rect.Bottom + (int)(wave * centerX);
                    if (y <= bottomBound) return true;
                }

                // Left edge bump (outward when wave offset is negative).
                if (y >= rect.Top && y < rect.Bottom && x < rect.Left)
                {
                    float wave = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                    int leftBound = rect.Left + (int)(wave * diagY);
                    if (x >= leftBound) return true;
                }

                // Right edge bump (outward when wave offset is positive).
                if (y >= rect.Top && y < rect.Bottom && x >= rect.Right)
                {
                    float wave = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                    int rightBound = rect.Right + (int)(wave * diagX);
                    if (x <= rightBound) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Draws one outline pixel per column along the top and bottom and one per row along the
        /// sides, offset by the same sine as the inside test: for thinking, top and left move by
        /// -wave and bottom and right by +wave, and the other shape reverses those signs. The
        /// bottom and right lines sit on Bottom and Right, one past the last inside row and column
        /// at zero offset.
        /// </summary>
        private void DrawWavyOutlineOnly(SpriteBatch spriteBatch, Rectangle rect, float frequency, int amplitude, bool thinking, Color outline)
        {
            int centerY = thinking ? -1 : 1;
            int diagY = thinking ? 1 : -1;
            int centerX = thinking ? -1 : 1;
            int diagX = thinking ? 1 : -1;

            for (int i = 0; i < rect.Width; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int topY = rect.Top + (int)(wave * centerY);
                spriteBatch.Draw(_pixel, new Rectangle(rect.Left + i, topY, 1, 1), outline);
            }

            for (int i = 0; i < rect.Width; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int bottomY = rect.Bottom + (int)(wave * diagY);
                spriteBatch.Draw(_pixel, new Rectangle(rect.Left + i, bottomY, 1, 1), outline);
            }

            for (int i = 0; i < rect.Height; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int leftX = rect.Left + (int)(wave * centerX);
                spriteBatch.Draw(_pixel, new Rectangle(leftX, rect.Top + i, 1, 1), outline);
            }

            for (int i = 0; i < rect.Height; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int rightX = rect.Right + (int)(wave * diagX);
                spriteBatch.Draw(_pixel, new Rectangle(rightX, rect.Top + i, 1, 1), outline);
            }
        }

        /// <summary>
        /// Same per-column and per-row outline as DrawWavyOutlineOnly, with signs derived from one
        /// direction value: thinking gives -1 for top and left and +1 for bottom and right; the
        /// other shape gives +1 for top, left and right and -1 for bottom.
        /// </summary>
        private void DrawWavyOutline(SpriteBatch spriteBatch, Rectangle rect, float frequency, int amplitude, bool thinking, Color outline)
        {
            int centerYDirection = thinking ? -1 : 1;
            int lobeXDirection = thinking ? -centerYDirection : centerYDirection;

            for (int i = 0; i < rect.Width; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int topY = rect.Top + (int)(wave * centerYDirection);
                spriteBatch.Draw(_pixel, new Rectangle(rect.Left + i, topY, 1, 1), outline);
            }

            for (int i = 0; i < rect.Width; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int bottomY = rect.Bottom + (int)(wave * -centerYDirection);
                spriteBatch.Draw(_pixel, new Rectangle(rect.Left + i, bottomY, 1, 1), outline);
            }

            for (int i = 0; i < rect.Height; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int leftX = rect.Left + (int)(wave * centerYDirection);
                spriteBatch.Draw(_pixel, new Rectangle(leftX, rect.Top + i, 1, 1), outline);
            }

            for (int i = 0; i < rect.Height; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int rightX = rect.Right + (int)(wave * lobeXDirection);
                spriteBatch.Draw(_pixel, new Rectangle(rightX, rect.Top + i, 1, 1), outline);
            }
        }

        /// <summary>
        /// Draws a sine line from startX to endX around baseY, offset by +wave when bulgeOutward
        /// and -wave otherwise, and fills pixels beside it in each column. rectTop and rectBottom
        /// of 0 mean not supplied, so the outward fill happens only when baseY equals a supplied,
        /// non-zero top or bottom.
        /// </summary>
        private void DrawWavyLineHorizontal(SpriteBatch spriteBatch, int startX, int endX, int baseY, float frequency, int amplitude, bool bulgeOutward, Color fill, Color outline, int rectTop = 0, int rectBottom = 0)
        {
            int length = endX - startX;
            if (length <= 0) return;
            int direction = bulgeOutward ? 1 : -1;
            for (int i = 0; i < length; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int y = baseY + (int)(wave * direction);
                spriteBatch.Draw(_pixel, new Rectangle(startX + i, y, 1, 1), outline);
                
                // Only fill between outline and BUBBLE RECT boundary when bulging outward
                if (bulgeOutward)
                {
                    // Check if outline actually deviated from base position at a boundary
                    const int epsilon = 0;
                    // A top edge fills only where the wave rises above it and a bottom edge only
                    // where it drops below; only pixels strictly between the base row and the
                    // outline pixel are filled, so a 1-pixel deviation qualifies but fills
                    // nothing, and 2 pixels is the smallest that fills one.
                    bool atTop = rectTop > 0 && baseY == rectTop;
                    bool atBottom = rectBottom > 0 && baseY == rectBottom;
                    
                    bool shouldFill = false;
                    if (atTop && y < baseY - epsilon)
                    {
                        shouldFill = true;
                    }
                    else if (atBottom && y > baseY + epsilon)
                    {
                        shouldFill = true;
                    }
                    
                    if (shouldFill)
                    {
                        int startFillY = Math.Min(baseY, y);
                        int endFillY = Math.Max(baseY, y);
                        for (int j = startFillY; j <= endFillY; j++)
                        {
                            if (j != y && j != baseY)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(startX + i, j, 1, 1), fill);
                            }
                        }
                    }
                }
                else
                {
                    // Fill on the side of the base line opposite the wave.
                    if (y > baseY)
                    {
                        // Without the outward bulge, a column whose wave falls below the base
                        // fills amplitude pixels above the base, and any other column fills
                        // amplitude pixels below it, skipping the base row and the outline pixel.
                        for (int j = baseY; j >= baseY - amplitude; j--)
                        {
                            if (j != baseY && j != y)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(startX + i, j, 1, 1), fill);
                            }
                        }
                    }
                    else
                    {
                        for (int j = baseY; j <= baseY + amplitude; j++)
                        {
                            if (j != baseY && j != y)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(startX + i, j, 1, 1), fill);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Vertical counterpart: the line moves by +wave for thinking and -wave otherwise, and
        /// flipHorizontal switches the thinking case to -wave while having no effect on the other.
        /// Thinking fills from the base column to the outline pixel, including the base column but
        /// not the outline pixel; the other shape fills amplitude pixels on the side of the base
        /// opposite the wave.
        /// </summary>
        private void DrawWavyLineVertical(SpriteBatch spriteBatch, int startY, int endY, int baseX, float frequency, int amplitude, bool thinking, Color fill, Color outline, bool flipHorizontal = false)
        {
            int length = endY - startY;
            if (length <= 0) return;
            int direction = thinking ? 1 : -1;
            if (flipHorizontal && thinking) direction = -1;
            for (int i = 0; i < length; i++)
            {
                float wave = MathF.Sin(i * frequency) * amplitude;
                int x = baseX + (int)(wave * direction);
                spriteBatch.Draw(_pixel, new Rectangle(x, startY + i, 1, 1), outline);
                
                if (thinking)
                {
                    // Fill the gap between the base line and the outline pixel
                    int minX = Math.Min(baseX, x);
                    int maxX = Math.Max(baseX, x);
                    for (int dx = minX; dx <= maxX; dx++)
                    {
                        if (dx != x) // Don't overlap the outline pixel
                        {
                            spriteBatch.Draw(_pixel, new Rectangle(dx, startY + i, 1, 1), fill);
                        }
                    }
                }
                else
                {
                    // Fill on the side of the base line opposite the wave
                    if (x > baseX)
                    {
                        for (int dx = baseX; dx >= baseX - amplitude; dx--)
                        {
                            if (dx != baseX && dx != x)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(dx, startY + i, 1, 1), fill);
                            }
                        }
                    }
                    else
                    {
                        for (int dx = baseX; dx <= baseX + amplitude; dx++)
                        {
                            if (dx != baseX && dx != x)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(dx, startY + i, 1, 1), fill);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the tail sprite rotated toward the emitter and hung from its top-centre origin. A
        /// straight-down direction gives rotation 0, so the unrotated art is what extends toward
        /// +Y; direction (1,0) gives atan2(0,1) - π/2 = -π/2, which turns that downward extent to
        /// point right. Before the sprite, a thin fill-coloured strip is laid across the tail root
        /// to cover the bubble outline there.
        /// </summary>
        private void DrawSpriteCallout(SpriteBatch spriteBatch, Vector2 anchor, Vector2 direction, 
            SpriteDefinition sprite, Color fillColor, Color outlineColor, BubbleStyle style)
        {
            if (_tilesTexture == null) return;

            // Sprite is drawn pointing UP by default, so rotate it from UP toward the direction
            float rotation = MathF.Atan2(direction.Y, direction.X) - MathHelper.PiOver2;

            // Pull the sprite slightly into the bubble so it overlaps the edge
            float cornerInsetOffset = style == BubbleStyle.Yell ? 3f : 2f;
            // The sprite is pulled 2 pixels (3 for Yell) back from the anchor into the bubble so
            // its top overlaps the edge.
            Vector2 spritePosition = anchor - direction * cornerInsetOffset;

            Vector2 origin = new Vector2(sprite.Width / 2f, 0);  // Top center of sprite

            // Calculate perpendicular direction to direction vector
            Vector2 perpendicular = new Vector2(-direction.Y, direction.X);

            // Solid strip across the base of the tail that covers the bubble outline where the tail joins
            float baseWidth = sprite.Width * (style == BubbleStyle.Yell ? 0.7f : 0.5f);
            // The strip is half the sprite width (70% for Yell) and 1 pixel thick (3 for Yell),
            // centred half the pull-back distance inside the anchor, and is drawn as two triangles
            // forming a quad; baseNormal lies along the tail direction, so the thickness runs
            // along the tail.
            float baseHalfThickness = style == BubbleStyle.Yell ? 1.5f : 0.5f;

            Vector2 baseLeft = anchor - perpendicular * (baseWidth * 0.5f) - direction * (cornerInsetOffset * 0.5f);
            Vector2 baseRight = anchor + perpendicular * (baseWidth * 0.5f) - direction * (cornerInsetOffset * 0.5f);
            Vector2 baseAxis = baseRight - baseLeft;

            // A sprite of width 0 makes the strip zero-length, and normalizing it would give NaN.
            if (baseAxis.LengthSquared() > 0.001f)
            {
                baseAxis.Normalize();
                Vector2 baseNormal = new Vector2(-baseAxis.Y, baseAxis.X);

                Vector2 corner1 = baseLeft - baseNormal * baseHalfThickness;
                Vector2 corner2 = baseLeft + baseNormal * baseHalfThickness;
                Vector2 corner3 = baseRight + baseNormal * baseHalfThickness;
                Vector2 corner4 = baseRight - baseNormal * baseHalfThickness;

                DrawFilledTriangle(spriteBatch, corner1, corner2, corner3, fillColor);
                DrawFilledTriangle(spriteBatch, corner1, corner3, corner4, fillColor);
            }

            // Draw the callout sprite with fill color (rotated)
            spriteBatch.Draw(
                _tilesTexture,
                spritePosition,
                sprite.SourceRect,
                fillColor,  // Use fill color as the sprite tint
                rotation,
                origin,
                1.0f,
                SpriteEffects.None,
                0
            );
        }

        /// <summary>
        /// One-pixel frame drawn inside the rectangle: the bottom and right edges sit on Bottom - 1
        /// and Right - 1, and the corner pixels are drawn twice.
        /// </summary>
        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            // Draw top edge
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            // Draw bottom edge
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            // Draw left edge
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            // Draw right edge
            spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
        }

        /// <summary>
        /// Three fill-coloured circles at 6, 12 and 18 pixels along the direction with radii 4, 3
        /// and 2, so the smallest lies furthest from the anchor.
        /// </summary>
        private void DrawThoughtCalloutDots(SpriteBatch spriteBatch, Vector2 anchor, Vector2 direction, Color fill)
        {
            Vector2 dot1 = anchor + direction * 6f;
            Vector2 dot2 = anchor + direction * 12f;
            Vector2 dot3 = anchor + direction * 18f;

            DrawFilledCircle(spriteBatch, dot1, radius: 4, fill);
            DrawFilledCircle(spriteBatch, dot2, radius: 3, fill);
            DrawFilledCircle(spriteBatch, dot3, radius: 2, fill);
        }

        private void DrawJaggedEdge(SpriteBatch spriteBatch, Vector2 p1, Vector2 p2, Vector2 tip, Color outline)
        {
            Vector2 mid1 = Vector2.Lerp(p1, tip, 0.6f);
            Vector2 mid2 = Vector2.Lerp(p2, tip, 0.6f);
            DrawFilledTriangle(spriteBatch, p1, mid1, tip, outline);
            DrawFilledTriangle(spriteBatch, p2, mid2, tip, outline);
        }

        /// <summary>
        /// Scanline triangle fill: for each pixel row spanned by the vertices it intersects the row
        /// with the three edges, sorts the crossings and draws one 1-pixel-high span between the
        /// first two. Inset shrinks the row range and each span by that many pixels. Example:
        /// vertices (95,50), (105,50), (100,64) with inset 1 cover rows 51 to 63; row 57 crosses at
        /// 102.5 and 97.5, the flat top edge adds nothing, and the span runs from 98.5 to 101.5,
        /// drawn at x 98 with width 3.
        /// </summary>
        private void DrawFilledTriangle(SpriteBatch spriteBatch, Vector2 p1, Vector2 p2, Vector2 p3, Color color, int inset = 0)
        {
            float minY = MathF.Min(p1.Y, MathF.Min(p2.Y, p3.Y));
            float maxY = MathF.Max(p1.Y, MathF.Max(p2.Y, p3.Y));

            int startY = (int)MathF.Floor(minY) + inset;
            int endY = (int)MathF.Ceiling(maxY) - inset;

            for (int y = startY; y <= endY; y++)
            {
                // Three slots, because a row passing exactly through a vertex is counted by both
                // edges that meet there.
                Span<float> nodes = stackalloc float[3];
                int nodeCount = 0;

                AddNode(y, p1, p2, ref nodes, ref nodeCount);
                AddNode(y, p2, p3, ref nodes, ref nodeCount);
                AddNode(y, p3, p1, ref nodes, ref nodeCount);

                // Rows that touch fewer than two edges draw nothing; the int casts truncate the
                // span's start and width.
                if (nodeCount >= 2)
                {
                    SortNodes(ref nodes, nodeCount);
                    float startX = nodes[0] + inset;
                    float endX = nodes[1] - inset;
                    if (endX > startX)
                    {
                        spriteBatch.Draw(_pixel, new Rectangle((int)startX, y, (int)(endX - startX), 1), color);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the row's crossing with edge a–b by linear interpolation. Edges lying wholly above
        /// or below the row are skipped, endpoints count as touching, and near-horizontal edges
        /// (height under 0.001) are skipped because the division would blow up; the two sloped
        /// edges still bound such a row.
        /// </summary>
        private void AddNode(int y, Vector2 a, Vector2 b, ref Span<float> nodes, ref int count)
        {
            if ((a.Y < y && b.Y < y) || (a.Y > y && b.Y > y) || MathF.Abs(a.Y - b.Y) < 0.001f)
            {
                return;
            }
            float x = a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
            nodes[count++] = x;
        }

        /// <summary>
        /// Exchange sort into ascending order, enough for at most three crossings.
        /// </summary>
        private void SortNodes(ref Span<float> nodes, int count)
        {
            for (int i = 0; i < count - 1; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    if (nodes[j] < nodes[i])
                    {
                        float temp = nodes[i];
                        nodes[i] = nodes[j];
                        nodes[j] = temp;
                    }
                }
            }
        }

        /// <summary>
        /// Rounds the centre to a pixel and draws one row for each dy from -radius to radius, with
        /// half-width floor(sqrt(r² - dy²)), giving 2r + 1 rows. Example radius 4: the middle row
        /// is 9 wide, rows ±3 are 5 wide (sqrt 7 ≈ 2.6), and the top and bottom rows are single
        /// pixels. A radius of 0 or less draws nothing.
        /// </summary>
        private void DrawFilledCircle(SpriteBatch spriteBatch, Vector2 center, int radius, Color color)
        {
            if (radius <= 0)
            {
                return;
            }

            int radiusSquared = radius * radius;
            int cx = (int)Math.Round(center.X);
            int cy = (int)Math.Round(center.Y);

            for (int y = -radius; y <= radius; y++)
            {
                int span = (int)MathF.Sqrt(radiusSquared - y * y);
                spriteBatch.Draw(_pixel, new Rectangle(cx - span, cy + y, span * 2 + 1, 1), color);
            }
        }

        /// <summary>
        /// Turns a colour string from line data into a Color: blank gives the fallback, hex is
        /// tried first on the trimmed text, then a case-insensitive name table, and anything else
        /// gives the fallback. "blue" maps to CornflowerBlue rather than pure blue.
        /// </summary>
        private Color ResolveColor(string? name, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return fallback;
            }

            string trimmed = name.Trim();
            string lower = trimmed.ToLowerInvariant();

            // Six-letter names such as "yellow" and "orange" pass the length check in
            // TryParseHexColor, fail the hex conversion, and reach the name table only because
            // that failure is caught and returned as false.
            if (TryParseHexColor(trimmed, out Color hexColor))
            {
                return hexColor;
            }

            return lower switch
            {
                "white" => Color.White,
                "black" => Color.Black,
                "yellow" => Color.Yellow,
                "orange" => Color.Orange,
                "blue" => Color.CornflowerBlue,
                "lightblue" => new Color(173, 216, 230),
                "red" => Color.Red,
                "green" => Color.Green,
                "gray" => Color.Gray,
                "beige" => new Color(255, 238, 214),
                "cream" => new Color(255, 245, 224),
                "tan" => new Color(210, 180, 140),
                _ => fallback
            };
        }

        /// <summary>
        /// Accepts an optional '#', then an optional "0x" in any case, then exactly 6 or 8 hex
        /// digits. Six digits are opaque RRGGBB, and eight after '#' are RRGGBBAA. Eight without
        /// '#' are read as AARRGGBB only when the first byte is 00 or FF and the last is neither,
        /// otherwise as RRGGBBAA: "FF336699" gives alpha FF with 33, 66, 99, "336699FF" gives 33,
        /// 66, 99 with alpha FF, and "00FF00FF" is opaque green.
        /// </summary>
        private bool TryParseHexColor(string value, out Color color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string hex = value.Trim();
            bool hasHashPrefix = hex.StartsWith("#", StringComparison.Ordinal);
            if (hasHashPrefix)
            {
                hex = hex.Substring(1);
            }

            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                hex = hex.Substring(2);
            }

            if (hex.Length != 6 && hex.Length != 8)
            {
                return false;
            }

            try
            {
                // Alpha stays fully opaque for the six-digit form.
                byte a = 255;
                byte r, g, b;

                if (hex.Length == 6)
                {
                    r = Convert.ToByte(hex.Substring(0, 2), 16);
                    g = Convert.ToByte(hex.Substring(2, 2), 16);
                    b = Convert.ToByte(hex.Substring(4, 2), 16);
                    color = new Color(r, g, b, a);
                    return true;
                }

                if (hasHashPrefix)
                {
                    // #RRGGBBAA
                    r = Convert.ToByte(hex.Substring(0, 2), 16);
                    g = Convert.ToByte(hex.Substring(2, 2), 16);
                    b = Convert.ToByte(hex.Substring(4, 2), 16);
                    a = Convert.ToByte(hex.Substring(6, 2), 16);
                    color = new Color(r, g, b, a);
                    return true;
                }

                // 0x... or plain 8 digits: treat as AARRGGBB if the leading byte is fully 00 or FF while the last is not.
                byte lead = Convert.ToByte(hex.Substring(0, 2), 16);
                byte tail = Convert.ToByte(hex.Substring(6, 2), 16);
                bool leadIsAlpha = (lead == 0x00 || lead == 0xFF) && (tail != 0x00 && tail != 0xFF);

                if (leadIsAlpha)
                {
                    // AARRGGBB
                    a = lead;
                    r = Convert.ToByte(hex.Substring(2, 2), 16);
                    g = Convert.ToByte(hex.Substring(4, 2), 16);
                    b = tail;
                    color = new Color(r, g, b, a);
                    return true;
                }

                // RRGGBBAA
                r = Convert.ToByte(hex.Substring(0, 2), 16);
                g = Convert.ToByte(hex.Substring(2, 2), 16);
                b = Convert.ToByte(hex.Substring(4, 2), 16);
                a = tail;
                color = new Color(r, g, b, a);
                return true;
            }
            catch
            {
                // Convert.ToByte throws on characters that are not hex digits; catching it turns
                // such input into a plain false.
                return false;
            }
        }

        /// <summary>
        /// Immutable result of one layout pass. TextRect is BubbleRect inset by Padding on every
        /// side; Emitter is carried through so the tail code can aim at it, and a null Emitter
        /// means no tail.
        /// </summary>
        private readonly struct BubbleLayout
        {
            public readonly Rectangle BubbleRect;
            public readonly Rectangle TextRect;
            public readonly BubbleCalloutOrientation Callout;
            public readonly Vector2? Emitter;

            public BubbleLayout(Rectangle bubbleRect, Rectangle textRect, BubbleCalloutOrientation callout, Vector2? emitter)
            {
                BubbleRect = bubbleRect;
                TextRect = textRect;
                Callout = callout;
                Emitter = emitter;
            }
        }

        /// <summary>
        /// Stateless layout: measures the text at a range of size values, sizes the bubble from the
        /// best measurement plus padding and minimums, then places it.
        /// </summary>
        private static class BubbleLayoutEngine
        {
            public static BubbleLayout Compute(
                DialogueLineData line,
                BubbleStyle style,
                Vector2? emitter,
                IBubbleTextRenderer textRenderer,
                Rectangle gameplayRect,
                string? resolvedText = null)
            {
                // The resolved localized text wins when non-empty; otherwise the line's own Text
                // is used, or an empty string.
                string text = string.IsNullOrEmpty(resolvedText) ? (line.Text ?? string.Empty) : resolvedText;

                int initialMaxWidth = gameplayRect.Width;
                int gameplayH = gameplayRect.Height;

                float targetRatio = GetTargetRatio(line.Ratio);

                // The search runs from min(80, maxBubbleWidth) up to maxBubbleWidth in steps of 8,
                // where maxBubbleWidth is the gameplay width minus 12 but at least 120. Example: a
                // 320-wide gameplay area gives 308, so values 80, 88, ... 304 are measured, 29
                // candidates.
                int maxBubbleWidth = Math.Max(120, initialMaxWidth - 12);
                int bestFontSize = Math.Min(80, maxBubbleWidth);
                int chosenFontSize = bestFontSize;
                BubbleTextMetrics chosenMetrics = textRenderer.Measure(text, bestFontSize);

                float bestError = float.MaxValue;
                for (int size = bestFontSize; size <= maxBubbleWidth; size += 8)
                {
                    BubbleTextMetrics metrics = textRenderer.Measure(text, size);

                    int widthWithPadding = metrics.Width + Padding * 2;
                    int heightWithPadding = metrics.Height + Padding * 2;
                    float ratio = widthWithPadding / (float)Math.Max(1, heightWithPadding);
                    float areaPenalty = (widthWithPadding * heightWithPadding) / (float)(initialMaxWidth * gameplayH);
                    // Each candidate scores by how far its padded width-to-height ratio is from
                    // the target, plus a small term for its share of the gameplay area, at most
                    // 0.002 while the bubble is no larger than that area. Example: a padded 218 by
                    // 78 has ratio about 2.79, an error of about 1.46 against the default 4/3.
                    float error = MathF.Abs(ratio - targetRatio) + (areaPenalty * 0.002f);

                    // Strict comparison, so on equal error the earlier, smaller value is kept.
                    if (error < bestError)
                    {
                        bestError = error;
                        chosenFontSize = size;
                        chosenMetrics = metrics;
                    }
                }

                // For wide targets (ratio above 1) the bubble is made at least as wide as the
                // chosen size value even when the measured text is narrower.
                int minBubbleWidth = targetRatio > 1.0f ? Math.Max(chosenMetrics.Width, chosenFontSize) : chosenMetrics.Width;
                // Bubbles never drop below 60 by 40 pixels; any extra space widens the text
                // rectangle beyond the measured text.
                int bubbleWidth = Math.Max(60, minBubbleWidth + Padding * 2);
                int bubbleHeight = Math.Max(40, chosenMetrics.Height + Padding * 2);
                BubbleCalloutOrientation orientation;
                Rectangle bubbleRect = PlaceBubble(line, style, emitter, bubbleWidth, bubbleHeight, gameplayRect, out orientation);

                Rectangle textRect = new Rectangle(
                    bubbleRect.X + Padding,
                    bubbleRect.Y + Padding,
                    bubbleRect.Width - Padding * 2,
                    bubbleRect.Height - Padding * 2);

                return new BubbleLayout(bubbleRect, textRect, orientation, emitter);
            }

            /// <summary>
            /// Narration is placed from the line's X and Y when present and gets orientation None.
            /// Other styles sit beside the emitter, or beside the gameplay centre when there is
            /// none, on the side ChoosePlacement picks, and the orientation names the bubble corner
            /// or edge facing back toward that point.
            /// </summary>
            private static Rectangle PlaceBubble(
                DialogueLineData line,
                BubbleStyle style,
                Vector2? emitter,
                int bubbleWidth,
                int bubbleHeight,
                Rectangle gameplayRect,
                out BubbleCalloutOrientation orientation)
            {
                orientation = BubbleCalloutOrientation.None;

                int x;
                int y;

                if (style == BubbleStyle.Narration)
                {
                    // Without explicit coordinates narration is centred horizontally, ScreenMargin
                    // pixels below the gameplay top.
                    int targetX = line.X ?? gameplayRect.X + (gameplayRect.Width - bubbleWidth) / 2;
                    int targetY = line.Y ?? gameplayRect.Y + ScreenMargin;

                    x = MathHelper.Clamp(targetX, gameplayRect.Left + ScreenMargin, gameplayRect.Right - bubbleWidth - ScreenMargin);
                    y = MathHelper.Clamp(targetY, gameplayRect.Top + ScreenMargin, gameplayRect.Bottom - bubbleHeight - ScreenMargin);

                    return new Rectangle(x, y, bubbleWidth, bubbleHeight);
                }

                Vector2 origin = emitter ?? new Vector2(gameplayRect.Center.X, gameplayRect.Center.Y);
                BubblePlacement placement = ChoosePlacement(origin, bubbleWidth, bubbleHeight, gameplayRect);

                // Gap between the emitter and the bubble
                const int CalloutDistance = 14;
                // Example: emitter (200,150), bubble 120 by 60, UpLeft: x = 200 - 120 - 14 - 15 =
                // 51 and y = 150 - 60 - 14 - 12 = 64, with the tail on the SouthEast corner; the
                // vertical gap is 26 pixels and the horizontal one 14 before the leftward bias of
                // 15.
                const int CalloutGap = 12;

                // Slight bias to shift all bubbles left by 15 pixels
                const int BubbleLeftBias = -15;
                (int px, int py, BubbleCalloutOrientation cc) = placement switch
                {
                    BubblePlacement.UpLeft => ((int)(origin.X - bubbleWidth - CalloutDistance + BubbleLeftBias), (int)(origin.Y - bubbleHeight - CalloutDistance - CalloutGap), BubbleCalloutOrientation.SouthEast),
                    BubblePlacement.UpRight => ((int)(origin.X + CalloutDistance + BubbleLeftBias), (int)(origin.Y - bubbleHeight - CalloutDistance - CalloutGap), BubbleCalloutOrientation.SouthWest),
                    BubblePlacement.DownLeft => ((int)(origin.X - bubbleWidth - CalloutDistance + BubbleLeftBias), (int)(origin.Y + CalloutDistance + CalloutGap), BubbleCalloutOrientation.NorthEast),
                    BubblePlacement.DownRight => ((int)(origin.X + CalloutDistance + BubbleLeftBias), (int)(origin.Y + CalloutDistance + CalloutGap), BubbleCalloutOrientation.NorthWest),
                    BubblePlacement.Up => ((int)(origin.X - bubbleWidth / 2f + BubbleLeftBias), (int)(origin.Y - bubbleHeight - CalloutDistance - CalloutGap), BubbleCalloutOrientation.South),
                    _ => ((int)(origin.X - bubbleWidth / 2f + BubbleLeftBias), (int)(origin.Y + CalloutDistance + CalloutGap), BubbleCalloutOrientation.North),
                };

                // Clamp the bubble so it stays on-screen.
                int clampedX = MathHelper.Clamp(px, gameplayRect.Left + ScreenMargin, gameplayRect.Right - bubbleWidth - ScreenMargin);
                // Clamping can shift the bubble off its intended offset without changing the
                // orientation; the tail direction is recomputed from the emitter at draw time, so
                // it still aims at it.
                int clampedY = MathHelper.Clamp(py, gameplayRect.Top + ScreenMargin, gameplayRect.Bottom - bubbleHeight - ScreenMargin);
                orientation = cc;
                return new Rectangle(clampedX, clampedY, bubbleWidth, bubbleHeight);
            }

            /// <summary>
            /// Scores each of six placements by the room between the origin and the gameplay edges
            /// on that side, as width times height, adding 1,000,000 when the bubble fits in both
            /// dimensions; Up and Down count the full width minus margins. Example: a 320 by 240
            /// area at (0,0), origin (200,150) and a 120 by 60 bubble: UpRight is only 114 wide and
            /// does not fit, and Up's 308 by 144 = 44,352 plus the bonus beats UpLeft's 194 by 144
            /// and Down's 308 by 84.
            /// </summary>
            private static BubblePlacement ChoosePlacement(
                Vector2 origin,
                int bubbleWidth,
                int bubbleHeight,
                Rectangle gameplayRect)
            {
                var options = new[]
                {
                    (BubblePlacement.UpLeft, (int)(origin.X - gameplayRect.Left - ScreenMargin), (int)(origin.Y - gameplayRect.Top - ScreenMargin)),
                    (BubblePlacement.UpRight, (int)(gameplayRect.Right - origin.X - ScreenMargin), (int)(origin.Y - gameplayRect.Top - ScreenMargin)),
                    (BubblePlacement.DownLeft, (int)(origin.X - gameplayRect.Left - ScreenMargin), (int)(gameplayRect.Bottom - origin.Y - ScreenMargin)),
                    (BubblePlacement.DownRight, (int)(gameplayRect.Right - origin.X - ScreenMargin), (int)(gameplayRect.Bottom - origin.Y - ScreenMargin)),
                    (BubblePlacement.Up, gameplayRect.Width - ScreenMargin * 2, (int)(origin.Y - gameplayRect.Top - ScreenMargin)),
                    (BubblePlacement.Down, gameplayRect.Width - ScreenMargin * 2, (int)(gameplayRect.Bottom - origin.Y - ScreenMargin)),
                };

                BubblePlacement best = BubblePlacement.Down;
                int bestScore = -1;

                foreach (var option in options)
                {
                    int available = option.Item2 * option.Item3;
                    int fitScore = option.Item2 >= bubbleWidth && option.Item3 >= bubbleHeight ? available + 1000000 : available;
                    // Strict comparison, so ties keep the earlier entry in the list; since best
                    // starts as Down with score -1, Down is kept without being scored only when
                    // every score is negative.
                    if (fitScore > bestScore)
                    {
                        bestScore = fitScore;
                        best = option.Item1;
                    }
                }

                return best;
            }

            /// <summary>
            /// Maps the line's 0–100 setting to a target width-to-height ratio: null gives 4/3,
            /// values are clamped to 0..100, 0..50 runs linearly from 0.25 to 1 and 50..100 from 1
            /// to 4. Example: 25 gives 0.625 and 75 gives 2.5.
            /// </summary>
            private static float GetTargetRatio(int? ratio)
            {
                if (ratio == null)
                {
                    return 4f / 3f;
                }

                int value = Math.Clamp(ratio.Value, 0, 100);
                const float minRatio = 0.25f;
                const float maxRatio = 4f;

                if (value <= 50)
                {
                    float t = value / 50f;
                    return MathHelper.Lerp(minRatio, 1f, t);
                }

                float tw = (value - 50f) / 50f;
                return MathHelper.Lerp(1f, maxRatio, tw);
            }

            /// <summary>
            /// Down is both the fallback arm in PlaceBubble's switch and the starting choice in
            /// ChoosePlacement.
            /// </summary>
            private enum BubblePlacement
            {
                UpLeft,
                UpRight,
                DownLeft,
                DownRight,
                Up,
                Down
            }
        }
    }
}
