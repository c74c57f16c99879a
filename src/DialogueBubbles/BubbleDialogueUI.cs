/*
 * Renders the dialogue system's current line as a comic bubble on every frame. Draw asks the
 * dialogue system for the line, its style and the speaker position, and hands them to the nested
 * layout engine. The engine picks a text wrap size and a bubble rectangle with a tail orientation,
 * and Draw then paints the bubble body, the tail and the text in that order, so each layer covers
 * the one before it. Bubble bodies are built from one stretched texture as rectangles, rounded
 * rectangles, or per-pixel scalloped and jagged silhouettes; the tail-snapping code reuses the
 * same inside tests so the tail meets the painted edge. Tails come from a sprite sheet when one is
 * supplied and are a filled triangle otherwise. Nothing is cached between frames, so layout and
 * silhouettes are recomputed on every call.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;

namespace Selvador.DialogueBubbles
{
    /// <summary>
    /// Keeps no per-frame state: every field is set once in the constructor, so one instance can
    /// draw whichever line the dialogue system reports as current.
    /// </summary>
    public sealed class BubbleDialogueUI
    {
        /// <summary>
        /// Gap in pixels between the bubble border and the text on each side; layout adds it twice
        /// to each measured dimension and TextRect takes it off again.
        /// </summary>
        private const int Padding = 9;
        /// <summary>
        /// Minimum gap between a bubble and each edge of the play area, used by every placement
        /// clamp; placement also doubles it as extra vertical distance between the speaker and the
        /// bubble.
        /// </summary>
        private const int ScreenMargin = 6;
        /// <summary>
        /// Length of the fallback triangle tail. It is also the spacing between speaker and bubble
        /// during placement and the inset that keeps tail anchors away from bubble corners.
        /// </summary>
        private const int CalloutLength = 14;
        /// <summary>
        /// Width of the fallback triangle tail's base, spread half to each side of the anchor.
        /// </summary>
        private const int CalloutBase = 10;

        /// <summary>
        /// Radius of each scallop circle on thought bubbles; every use clamps it to 4..12 and also
        /// uses it, with a floor of 4, as the spacing between circle centres.
        /// </summary>
        private const int BubbleSegmentRadius = 6;
        private const int BubbleSegmentOverlap = 3;
        /// <summary>
        /// Largest distance in pixels that a yell edge may move in or out from the rectangle side.
        /// </summary>
        private const int RoughEdgeAmplitude = 7;
        /// <summary>
        /// Length of one jag along a yell edge; every use raises it to at least 6, so with the
        /// current value each jag is 6 px long.
        /// </summary>
        private const int RoughEdgeSegment = 5;

        /// <summary>
        /// Stretched over each destination rectangle and tinted; every fill, outline pixel, circle
        /// row and triangle row is drawn with it.
        /// </summary>
        private readonly Texture2D _pixel;
        /// <summary>
        /// Sprite sheet for tails; when this or the lookup is null, DrawCallout draws a triangle
        /// instead.
        /// </summary>
        private readonly Texture2D? _tilesTexture;
        /// <summary>
        /// Maps sprite keys to source rectangles in the tile texture; only the three callout keys
        /// are read here.
        /// </summary>
        private readonly Dictionary<string, SpriteDefinition>? _spriteLookup;
        /// <summary>
        /// Measures text at a candidate size during layout and draws the final text into the text
        /// rectangle.
        /// </summary>
        private readonly IBubbleTextRenderer _textRenderer;
        /// <summary>
        /// Source of the current line, its style and the speaker position; Draw reads it on every
        /// frame and never changes it.
        /// </summary>
        private readonly BubbleDialogueSystem _dialogue;

        /// <summary>
        /// Stores its arguments as given; the tile texture and sprite lookup are optional and
        /// affect only how tails are drawn.
        /// </summary>
        public BubbleDialogueUI(Texture2D pixel, IBubbleTextRenderer textRenderer, BubbleDialogueSystem dialogue, Texture2D? tilesTexture = null, Dictionary<string, SpriteDefinition>? spriteLookup = null)
        {
            _pixel = pixel;
            _tilesTexture = tilesTexture;
            _spriteLookup = spriteLookup;
            _textRenderer = textRenderer;
            _dialogue = dialogue;
        }

        /// <summary>
        /// Trailing <c>\r</c> / <c>\n</c> characters are removed so word-wrap does not leave an extra empty line below the text inside the bubble.
        /// Leading and embedded newlines are preserved.
        /// </summary>
        private static string NormalizeBubbleDisplayText(string text)
        {
            // Null and empty input both give an empty string, so layout and drawing never receive
            // null.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Draws nothing unless the dialogue is active and has a current line. Otherwise layout is
        /// computed from scratch on each call, so a change to the line's text, colours or speaker
        /// position shows up on the next frame.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Rectangle gameplayRect, string? language = null)
        {
            if (!_dialogue.IsActive || _dialogue.CurrentLine == null)
            {
                return;
            }

            DialogueLineData line = _dialogue.CurrentLine;
            // A null language falls back to "ENGLISH". The text is normalised before layout, so
            // measuring and drawing use exactly the same string.
            string text = NormalizeBubbleDisplayText(line.GetText(language ?? "ENGLISH"));
            BubbleStyle style = _dialogue.GetStyle(line);

            Vector2? emitter = _dialogue.GetEmitterPosition(line);
            // Layout has to come before any drawing, because both the body and the tail read the
            // rectangle and tail orientation it picks.
            BubbleLayout layout = BubbleLayoutEngine.Compute(line, style, emitter, _textRenderer, gameplayRect, text);
            // Missing or unrecognised colour values fall back to a white fill and black text.
            Color fillColor = ResolveColor(line.BkColor, Color.White);
            Color textColor = ResolveColor(line.TextColor, Color.Black);
            // The outline is always black; only the fill and text colours come from the line.
            Color outlineColor = Color.Black;

            // The body is drawn before the tail, so the tail sprite and its filler patch can paint
            // over the body outline where the two join.
            DrawBubbleShape(spriteBatch, layout, style, fillColor, outlineColor);

            // Narration boxes never get a tail; placement also gives them no tail orientation.
            if (style != BubbleStyle.Narration)
            {
                DrawCallout(spriteBatch, layout, style, fillColor, outlineColor);
            }

            // Text goes last so it sits above the fill. The wrap width comes from layout rather
            // than from the width of the text rectangle.
            _textRenderer.Draw(spriteBatch, text, layout.TextRect, textColor, layout.LineWrapWidth);
        }

        /// <summary>
        /// Picks the body shape by style: narration gets a square-cornered box, thought a scalloped
        /// cloud and yell a jagged outline, while speech and any other style get a rounded box with
        /// radius 8.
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
                    DrawRoundedRect(spriteBatch, rect, 8, fill, outline);
                    break;
            }
        }

        /// <summary>
        /// Places the tail in three steps: it finds an anchor on the bubble border facing the
        /// speaker, moves that anchor onto the painted silhouette, then draws either the style's
        /// tail sprite or a triangle pointing at the speaker. Nothing is drawn when there is no
        /// tail orientation or no speaker position.
        /// </summary>
        private void DrawCallout(SpriteBatch spriteBatch, BubbleLayout layout, BubbleStyle style, Color fill, Color outline)
        {
            if (layout.Callout == BubbleCalloutOrientation.None || !layout.Emitter.HasValue)
            {
                return;
            }

            Rectangle bubble = layout.BubbleRect;
            Vector2 emitter = layout.Emitter.Value;
            // The anchor lies on the top or bottom row of the bubble, chosen by the tail
            // orientation.
            Vector2 anchor = GetAnchorPoint(layout, emitter);
            Vector2 direction = emitter - anchor;
            // When the speaker sits exactly on the anchor, the direction has no length and cannot
            // be normalised, so straight down is used instead.
            if (direction.LengthSquared() < 0.001f)
            {
                direction = Vector2.UnitY;
            }

            direction.Normalize();
            // Snapping can move the anchor, so the direction toward the speaker is computed again
            // from the new point and guarded against zero length a second time.
            anchor = SnapAnchorToBubbleEdge(style, bubble, anchor, direction);
            direction = emitter - anchor;
            if (direction.LengthSquared() < 0.001f)
            {
                direction = Vector2.UnitY;
            }

            direction.Normalize();

            // Load and draw the appropriate callout sprite based on bubble type
            string? spriteKey = style switch
            {
                BubbleStyle.Speech => "dialogue_callouts_tile_0",
                BubbleStyle.Thought => "dialogue_callouts_tile_1",
                BubbleStyle.Yell => "dialogue_callouts_tile_2",
                _ => null,
            };

            // The sprite path needs a key for the style, both the sheet and the lookup, and that
            // key present in the lookup. Narration and unknown styles have no key and always get
            // the triangle.
            if (spriteKey != null && _tilesTexture != null && _spriteLookup != null && _spriteLookup.TryGetValue(spriteKey, out SpriteDefinition? sprite))
            {
                DrawSpriteCallout(spriteBatch, anchor, sprite, fill, outline, style, layout.Callout, emitter, bubble);
                return;
            }

            // Fallback to triangle if sprite not available
            Vector2 baseCenter = anchor;
            // This is perpendicular to the direction: the base corners sit 5 px to either side of
            // the anchor and the tip sits 14 px toward the speaker.
            Vector2 orthogonal = new Vector2(-direction.Y, direction.X);
            Vector2 left = baseCenter + orthogonal * (CalloutBase / 2f);
            Vector2 right = baseCenter - orthogonal * (CalloutBase / 2f);
            Vector2 tip = baseCenter + direction * CalloutLength;

            // An inset of 1 shaves one pixel off both ends of every row, and off the top and
            // bottom rows.
            DrawFilledTriangle(spriteBatch, left, right, tip, fill, 1);
        }

        /// <summary>
        /// Chooses where on the border the tail starts. X is kept between Left+14 and Right-15 so
        /// the tail stays clear of the corners; a bubble at X=100 with width 120 gives 114..205.
        /// North and South tails follow the speaker's X within that range. Diagonal tails sit at
        /// the end of the range on the named side, on the top or the last row. If the bubble is too
        /// narrow for that range, the insets shrink to 8 and 9 px.
        /// </summary>
        private Vector2 GetAnchorPoint(BubbleLayout layout, Vector2 emitter)
        {
            Rectangle bubble = layout.BubbleRect;
            int callout = CalloutLength;
            int xMin = bubble.Left + callout;
            int xMax = bubble.Right - callout - 1;
            if (xMax < xMin)
            {
                xMin = bubble.Left + 8;
                xMax = bubble.Right - 9;
            }

            float clampedX = Math.Clamp(emitter.X, xMin, xMax);
            int top = bubble.Top;
            // This is the last pixel row inside the rectangle, since Rectangle.Bottom is one past
            // it.
            int bottom = bubble.Bottom - 1;

            return layout.Callout switch
            {
                BubbleCalloutOrientation.North => new Vector2(Math.Clamp(clampedX, xMin, xMax), top),
                BubbleCalloutOrientation.South => new Vector2(Math.Clamp(clampedX, xMin, xMax), bottom),
                BubbleCalloutOrientation.NorthWest => new Vector2(xMin, top),
                BubbleCalloutOrientation.NorthEast => new Vector2(xMax, top),
                BubbleCalloutOrientation.SouthWest => new Vector2(xMin, bottom),
                BubbleCalloutOrientation.SouthEast => new Vector2(xMax, bottom),
                _ => new Vector2(bubble.Center.X, bubble.Center.Y)
            };
        }

        /// <summary>
        /// Cloud, thought, and yell bubbles use wiggly/jagged perimeters; the rectangle corner stays outside
        /// the shape so the tail starts detached. Snap the anchor inward toward the emitter along the same
        /// axis-aligned direction until the point lies inside the drawn silhouette (with a tiny inward ring for contact).
        /// </summary>
        private Vector2 SnapAnchorToBubbleEdge(BubbleStyle style, Rectangle bubbleRect, Vector2 anchor, Vector2 outwardDir)
        {
            // Uses the same shape values as the drawing code: radius 6 with spacing 6 for clouds,
            // and amplitude 7, segment 6 and the same rectangle-derived seed for yells. That keeps
            // the tested silhouette identical to the painted one. All other styles test the plain
            // rectangle.
            bool Inside(int px, int py) => style switch
            {
                BubbleStyle.Thought => IsPointInsideCloudBubble(
                    px,
                    py,
                    bubbleRect,
                    Math.Clamp(BubbleSegmentRadius, 4, 12),
                    Math.Max(4, Math.Clamp(BubbleSegmentRadius, 4, 12))),
                BubbleStyle.Yell => IsPointInsideRoughBubble(
                    px,
                    py,
                    bubbleRect,
                    Math.Max(2, RoughEdgeAmplitude),
                    Math.Max(6, RoughEdgeSegment),
                    bubbleRect.X * 73856093 ^ bubbleRect.Y * 19349663 ^ bubbleRect.Width * 83492791 ^ bubbleRect.Height * 297657976),
                _ => bubbleRect.Contains(px, py),
            };

            // Only the signs of the direction are used, so the walk moves one pixel per step along
            // an axis or a 45-degree diagonal, not along the exact direction. For example,
            // direction (0.6, 0.8) becomes (+1, +1).
            int signX = Math.Sign(outwardDir.X);
            int signY = Math.Sign(outwardDir.Y);
            if (signX == 0 && signY == 0)
            {
                signY = 1;
            }

            // The walk works on whole pixels, so the anchor is rounded first.
            int cx = (int)MathF.Round(anchor.X);
            int cy = (int)MathF.Round(anchor.Y);

            // The first phase steps back against the outward direction, at most 32 pixels, until
            // the point lies inside the silhouette; if it never gets inside, the last point
            // reached is kept.
            for (int step = 0; step < 32 && !Inside(cx, cy); step++)
            {
                cx -= signX;
                cy -= signY;
            }

            // The second phase steps outward, at most 64 pixels, while the next point is still
            // inside. The result is the last inside pixel on the outward side, which is the border
            // pixel where the tail should attach.
            for (int step = 0; step < 64; step++)
            {
                int nx = cx + signX;
                int ny = cy + signY;
                if (!Inside(nx, ny))
                {
                    break;
                }

                cx = nx;
                cy = ny;
            }

            return new Vector2(cx, cy);
        }

        /// <summary>
        /// Paints a solid outline-coloured rectangle, then the fill one pixel in from every side,
        /// leaving a 1-px border; if either dimension is 2 px or less, only the outline colour
        /// shows.
        /// </summary>
        private void DrawRectWithOutline(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            spriteBatch.Draw(_pixel, rect, outline);
            Rectangle inner = new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);
            if (inner.Width > 0 && inner.Height > 0)
            {
                spriteBatch.Draw(_pixel, inner, fill);
            }
        }

        /// <summary>
        /// Builds the border by layering: a full rounded shape in the outline colour, then a shape
        /// 1 px smaller with a radius one less in the fill colour, so the ring left over is the
        /// outline. Swapping the two calls would hide the outline.
        /// </summary>
        private void DrawRoundedRect(SpriteBatch spriteBatch, Rectangle rect, int radius, Color fill, Color outline)
        {
            DrawRoundedRectFilled(spriteBatch, rect, radius, outline);
            Rectangle innerRect = new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);
            DrawRoundedRectFilled(spriteBatch, innerRect, Math.Max(0, radius - 1), fill);
        }

        /// <summary>
        /// Covers the shape with a full-height centre strip, two side strips between the corners,
        /// and a filled circle at each corner. Corner circles are centred radius pixels in from
        /// each edge, using Right-1 and Bottom-1 so they reach the last column and row. With radius
        /// 8 on a rectangle at X=0 and width 100, the corner centres sit at X=8 and X=91. A radius
        /// of 0 or less draws a plain rectangle.
        /// </summary>
        private void DrawRoundedRectFilled(SpriteBatch spriteBatch, Rectangle rect, int radius, Color color)
        {
            if (radius <= 0)
            {
                spriteBatch.Draw(_pixel, rect, color);
                return;
            }

            Rectangle horizontal = new Rectangle(rect.X + radius, rect.Y, rect.Width - radius * 2, rect.Height);
            spriteBatch.Draw(_pixel, horizontal, color);
            Rectangle vertical = new Rectangle(rect.X, rect.Y + radius, radius, rect.Height - radius * 2);
            Rectangle verticalRight = new Rectangle(rect.Right - radius, rect.Y + radius, radius, rect.Height - radius * 2);
            spriteBatch.Draw(_pixel, vertical, color);
            spriteBatch.Draw(_pixel, verticalRight, color);

            DrawFilledCircle(spriteBatch, new Vector2(rect.X + radius, rect.Y + radius), radius, color);
            DrawFilledCircle(spriteBatch, new Vector2(rect.Right - 1 - radius, rect.Y + radius), radius, color);
            DrawFilledCircle(spriteBatch, new Vector2(rect.X + radius, rect.Bottom - 1 - radius), radius, color);
            DrawFilledCircle(spriteBatch, new Vector2(rect.Right - 1 - radius, rect.Bottom - 1 - radius), radius, color);
        }

        private void DrawThoughtBubble(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            DrawCloudBubbleFillAndOutline(spriteBatch, rect, fill, outline);
        }

        private void DrawYellBubble(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            DrawRoughBubbleFillAndOutline(spriteBatch, rect, fill, outline);
        }

        /// <summary>
        /// Draws a scalloped bubble pixel by pixel from IsPointInsideCloudBubble. The fill goes
        /// first, as horizontal runs; then every inside pixel with an outside four-neighbour gets
        /// an outline pixel, so the outline lies on the shape's own border pixels. Each pixel is
        /// tested up to five times, so the cost grows with bubble area.
        /// </summary>
        private void DrawCloudBubbleFillAndOutline(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            // With the current constant, r and step are both 6: scallops of radius 6 with centres
            // 6 px apart.
            int r = Math.Clamp(BubbleSegmentRadius, 4, 12);
            int step = Math.Max(4, r);

            // Fallback for tiny bubbles
            if (rect.Width < r * 2 + 4 || rect.Height < r * 2 + 4)
            {
                // Bubbles under 2r+4 = 16 px in either dimension get a rounded box instead,
                // because there is no room for scallops.
                DrawRoundedRect(spriteBatch, rect, 8, fill, outline);
                return;
            }

            // Draw fill: for each row, draw one horizontal rect per run of inside pixels
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                // Each row is scanned left to right. A run opens at the first inside pixel and
                // closes at the next outside one, so each run becomes one 1-px-high rectangle
                // rather than one draw per pixel.
                bool inRun = false;
                int startX = rect.Left;
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    bool inside = IsPointInsideCloudBubble(x, y, rect, r, step);
                    if (inside && !inRun)
                    {
                        inRun = true;
                        startX = x;
                    }
                    else if (!inside && inRun)
                    {
                        int w = x - startX;
                        if (w > 0)
                        {
                            spriteBatch.Draw(_pixel, new Rectangle(startX, y, w, 1), fill);
                        }

                        inRun = false;
                    }
                }

                // A run still open at the end of the row closes at rect.Right.
                if (inRun)
                {
                    int w = rect.Right - startX;
                    if (w > 0)
                    {
                        spriteBatch.Draw(_pixel, new Rectangle(startX, y, w, 1), fill);
                    }
                }
            }

            // Draw outline: for each inside pixel draw 1x1 where neighbor is outside
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    if (!IsPointInsideCloudBubble(x, y, rect, r, step))
                    {
                        continue;
                    }

                    bool left = IsPointInsideCloudBubble(x - 1, y, rect, r, step);
                    bool right = IsPointInsideCloudBubble(x + 1, y, rect, r, step);
                    bool up = IsPointInsideCloudBubble(x, y - 1, rect, r, step);
                    bool down = IsPointInsideCloudBubble(x, y + 1, rect, r, step);
                    // Any outside neighbour marks a border pixel. Neighbours beyond the rectangle
                    // always count as outside, so pixels on the rectangle's own edge also get
                    // outline.
                    if (!left || !right || !up || !down)
                    {
                        spriteBatch.Draw(_pixel, new Rectangle(x, y, 1, 1), outline);
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a pixel belongs to the scalloped shape. The shape is a solid core
        /// rectangle inset by r on every side, plus rows of radius-r circles centred along the
        /// core's top and bottom edges and columns of circles along its left and right edges,
        /// spaced step apart. With Left=0, Right=100 and r=step=6, the core spans X 6..93 and the
        /// top circle centres fall at 6, 12, ... 90, plus a clamped one at 93. Halfway between two
        /// centres the circles reach 5 px above the core rather than 6, which forms the scallop.
        /// </summary>
        private bool IsPointInsideCloudBubble(int x, int y, Rectangle rect, int r, int step)
        {
            if (x < rect.Left || x >= rect.Right || y < rect.Top || y >= rect.Bottom)
            {
                return false;
            }

            int cornerMinX = rect.Left + r;
            int cornerMaxX = rect.Right - r - 1;
            int cornerMinY = rect.Top + r;
            int cornerMaxY = rect.Bottom - r - 1;

            // A core with no width or height leaves no room for circles, so the plain rectangle is
            // used.
            if (cornerMaxX <= cornerMinX || cornerMaxY <= cornerMinY)
            {
                return rect.Contains(x, y);
            }

            // Central rectangle
            if (x >= cornerMinX && x <= cornerMaxX && y >= cornerMinY && y <= cornerMaxY)
            {
                return true;
            }

            int rr = r * r;
            // True when (cx, cy) is the center of a circle of radius r and (x,y) is inside it.
            bool InCircle(int cx, int cy)
            {
                int ddx = x - cx;
                int ddy = y - cy;
                return ddx * ddx + ddy * ddy <= rr;
            }

            // Rounds t to the nearest multiple of step counted from min, then clamps it into
            // min..max. For example, t=40, min=6 and step=6 give (40-6)/6 ≈ 5.67, which rounds to
            // 6, so the centre is 42.
            static int NearestCenter(int t, int min, int max, int step)
            {
                float approxCenter = (t - min) / (float)step;
                int idx = (int)MathF.Round(approxCenter);
                return Math.Clamp(min + idx * step, min, max);
            }

            // Top band (x in [cornerMinX, cornerMaxX]): row of circles centered on [left, right]; test nearest center plus neighbors
            if (y < cornerMinY)
            {
                // Only the nearest centre and one on each side are tested. With step and r both 6,
                // a pixel is at most 3 px from its nearest centre along the band, so a centre two
                // steps away is at least 9 px off and cannot contain it. Clamping at the ends may
                // test the same centre twice, which changes nothing.
                int cx = NearestCenter(x, cornerMinX, cornerMaxX, step);
                if (InCircle(cx, cornerMinY) ||
                    InCircle(Math.Clamp(cx - step, cornerMinX, cornerMaxX), cornerMinY) ||
                    InCircle(Math.Clamp(cx + step, cornerMinX, cornerMaxX), cornerMinY))
                {
                    return true;
                }
            }

            // Bottom band (x in [cornerMinX, cornerMaxX]): row of circles centered on [left, right]
            if (y > cornerMaxY)
            {
                int cx = NearestCenter(x, cornerMinX, cornerMaxX, step);
                if (InCircle(cx, cornerMaxY) ||
                    InCircle(Math.Clamp(cx - step, cornerMinX, cornerMaxX), cornerMaxY) ||
                    InCircle(Math.Clamp(cx + step, cornerMinX, cornerMaxX), cornerMaxY))
                {
                    return true;
                }
            }

            // Left column: column of circles centered on [top, bottom]
            if (x < cornerMinX)
            {
                // Corner pixels go through both the top or bottom check and this one. Their
                // nearest centre clamps to the core's corner point, so each corner of the shape
                // becomes a quarter circle of radius r.
                int cy = NearestCenter(y, cornerMinY, cornerMaxY, step);
                if (InCircle(cornerMinX, cy) ||
                    InCircle(cornerMinX, Math.Clamp(cy - step, cornerMinY, cornerMaxY)) ||
                    InCircle(cornerMinX, Math.Clamp(cy + step, cornerMinY, cornerMaxY)))
                {
                    return true;
                }
            }

            // Right column: column of circles centered on [top, bottom]
            if (x > cornerMaxX)
            {
                int cy = NearestCenter(y, cornerMinY, cornerMaxY, step);
                if (InCircle(cornerMaxX, cy) ||
                    InCircle(cornerMaxX, Math.Clamp(cy - step, cornerMinY, cornerMaxY)) ||
                    InCircle(cornerMaxX, Math.Clamp(cy + step, cornerMinY, cornerMaxY)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Draws the jagged yell shape the same way as the cloud: fill runs per row, then border
        /// pixels that have an outside neighbour. It scans a box grown by amplitude+2 = 9 px on
        /// every side, because jags can push the silhouette up to amplitude pixels beyond the
        /// rectangle.
        /// </summary>
        private void DrawRoughBubbleFillAndOutline(SpriteBatch spriteBatch, Rectangle rect, Color fill, Color outline)
        {
            int amplitude = Math.Max(2, RoughEdgeAmplitude);
            int segment = Math.Max(6, RoughEdgeSegment);
            // The seed depends only on the rectangle's position and size. The jag pattern
            // therefore stays fixed while the bubble stays put and changes when it moves or
            // resizes. SnapAnchorToBubbleEdge computes the same value, so both see one silhouette.
            int seed = rect.X * 73856093 ^ rect.Y * 19349663 ^ rect.Width * 83492791 ^ rect.Height * 297657976;

            int pad = amplitude + 2;
            int left0 = rect.Left - pad;
            int top0 = rect.Top - pad;
            int right0 = rect.Right + pad;
            int bottom0 = rect.Bottom + pad;

            // Fill: per row, draw one horizontal rect per run of inside pixels
            for (int wy = top0; wy <= bottom0; wy++)
            {
                bool inRun = false;
                int startX = left0;
                for (int wx = left0; wx <= right0; wx++)
                {
                    bool inside = IsPointInsideRoughBubble(wx, wy, rect, amplitude, segment, seed);
                    if (inside && !inRun)
                    {
                        inRun = true;
                        startX = wx;
                    }
                    else if (!inside && inRun)
                    {
                        int w = wx - startX;
                        if (w > 0)
                        {
                            spriteBatch.Draw(_pixel, new Rectangle(startX, wy, w, 1), fill);
                        }

                        inRun = false;
                    }
                }

                if (inRun)
                {
                    // The scan bounds include right0, so a run still open at the end of the row
                    // closes at right0 + 1.
                    int w = right0 + 1 - startX;
                    if (w > 0)
                    {
                        spriteBatch.Draw(_pixel, new Rectangle(startX, wy, w, 1), fill);
                    }
                }
            }

            // Outline: for each inside pixel draw 1x1 where any of the four neighbors is outside
            for (int wy = top0; wy <= bottom0; wy++)
            {
                for (int wx = left0; wx <= right0; wx++)
                {
                    if (!IsPointInsideRoughBubble(wx, wy, rect, amplitude, segment, seed))
                    {
                        continue;
                    }

                    bool left = IsPointInsideRoughBubble(wx - 1, wy, rect, amplitude, segment, seed);
                    bool right = IsPointInsideRoughBubble(wx + 1, wy, rect, amplitude, segment, seed);
                    bool up = IsPointInsideRoughBubble(wx, wy - 1, rect, amplitude, segment, seed);
                    bool down = IsPointInsideRoughBubble(wx, wy + 1, rect, amplitude, segment, seed);
                    if (!left || !right || !up || !down)
                    {
                        spriteBatch.Draw(_pixel, new Rectangle(wx, wy, 1, 1), outline);
                    }
                }
            }
        }

        /// <summary>
        /// Jagged bubble interior: each edge is offset by hashed per-segment values interpolated along the edge,
        /// so fill and outline share one silhouette.
        /// </summary>
        private bool IsPointInsideRoughBubble(int x, int y, Rectangle rect, int amplitude, int segment, int seed)
        {
            // Positions along each edge are measured from the rectangle's top-left corner, so the
            // jag pattern moves with the bubble.
            int localX = x - rect.Left;
            int localY = y - rect.Top;

            int rectTop = rect.Top;
            int rectBottom = rect.Bottom - 1;
            int rectLeft = rect.Left;
            int rectRight = rect.Right - 1;

            // Outward offsets: negative = extend left/up, positive = extend right/down (t = position along edge)
            int topOffset = rectTop + JaggedStepOffset(localX, segment, amplitude, seed + 11, outwardSign: -1);
            // Each edge gets its own seed offset, so the four sides show different patterns. Top
            // and bottom vary with the pixel's column and left and right with its row, so each
            // pixel is compared with the edge positions of its own column and row.
            int bottomOffset = rectBottom + JaggedStepOffset(localX, segment, amplitude, seed + 23, outwardSign: +1);
            int leftOffset = rectLeft + JaggedStepOffset(localY, segment, amplitude, seed + 37, outwardSign: -1);
            int rightOffset = rectRight + JaggedStepOffset(localY, segment, amplitude, seed + 41, outwardSign: +1);

            // On a very thin rectangle the top and bottom jags can cross; swapping keeps the test
            // an ordinary range check instead of rejecting every pixel in that column.
            if (bottomOffset < topOffset)
            {
                int t = bottomOffset;
                bottomOffset = topOffset;
                topOffset = t;
            }

            if (rightOffset < leftOffset)
            {
                int t = rightOffset;
                rightOffset = leftOffset;
                leftOffset = t;
            }

            // Both ends of each range are inclusive, so the offset edge rows and columns
            // themselves count as inside.
            return x >= leftOffset && x <= rightOffset && y >= topOffset && y <= bottomOffset;
        }

        /// <summary>
        /// Gives the edge offset at position t along an edge. Hashed values at the start of this
        /// segment and the next are blended linearly, so the edge becomes a chain of straight
        /// slanted pieces. Values pointing inward, with sign opposite to outwardSign, are cut to
        /// 40%, so edges mostly bulge outward. Example with amplitude 7 and segment 6 on the top
        /// edge (outwardSign -1) at t=14: i=2 and u=2/6; if a=-7 is kept and b=4 becomes
        /// round(1.6)=2, the offset is round(-7 + 9 × 0.333) = -4, four pixels above the top.
        /// </summary>
        private int JaggedStepOffset(int t, int segment, int amplitude, int seed, int outwardSign)
        {
            int i = (int)MathF.Floor(t / (float)segment);
            int a = HashToRange(i, seed, -amplitude, amplitude);
            if (a * outwardSign < 0)
            {
                a = (int)MathF.Round(a * 0.4f);
            }

            int nextI = i + 1;
            int b = HashToRange(nextI, seed, -amplitude, amplitude);
            if (b * outwardSign < 0)
            {
                b = (int)MathF.Round(b * 0.4f);
            }

            float u = (t % segment) / (float)segment;
            int offset = (int)MathF.Round(a + (b - a) * u);

            // About one segment in five, chosen by a second hash, whose start value is at or next
            // to full amplitude has its offset stretched by 1.2. The result is clamped back to
            // ±amplitude, which gives an occasional sharper spike.
            if (HashToRange(i, seed + 201, 0, 4) == 0 && Math.Abs(a) >= amplitude - 1)
            {
                offset = (int)MathF.Round(offset * 1.2f);
                offset = Math.Clamp(offset, -amplitude, amplitude);
            }

            return offset;
        }

        /// <summary>Stable hash of integer x and seed to an integer in [minInclusive, maxInclusive].</summary>
        private int HashToRange(int x, int seed, int minInclusive, int maxInclusive)
        {
            // Mixes x and seed with multiplies, unsigned right shifts and xors, then takes the
            // unsigned result modulo the size of the range. The same inputs always give the same
            // output, which keeps jag patterns steady from frame to frame. For -7..7 the range
            // size is 15, so v is 0..14 and the result is -7..7.
            int h = x * 374761393 + seed * 668265263;
            h = (h ^ (h >>> 13)) * 1274126177;
            h = h ^ (h >>> 16);
            int range = maxInclusive - minInclusive + 1;
            int v = (int)((uint)h % (uint)range);
            return minInclusive + v;
        }

        /// <summary>Stable hash of integer x and seed to a float in [-1, 1).</summary>
        private float HashToUnit(int x, int seed)
        {
            int h = x * 374761393 + seed * 668265263;
            h = (h ^ (h >>> 13)) * 1274126177;
            h = h ^ (h >>> 16);
            return ((float)(uint)h / (float)uint.MaxValue) * 2f - 1f;
        }

        /// <summary>
        /// Legacy wavy fill/outline; kept for reference but no longer used by the dialogue bubbles.
        /// </summary>
        private void DrawWavyBubbleFillAndOutline(SpriteBatch spriteBatch, Rectangle rect, bool thinking, Color fill, Color outline)
        {
            int amplitude = thinking ? 3 : 5;
            int pad = amplitude + 2;
            int left = rect.Left - pad;
            int top = rect.Top - pad;
            int right = rect.Right + pad;
            int bottom = rect.Bottom + pad;

            // First pass: fill by horizontal runs (fewer draw calls)
            for (int wy = top; wy <= bottom; wy++)
            {
                int? runStart = null;
                int? runEnd = null;
                for (int wx = left; wx <= right; wx++)
                {
                    if (IsPointInsideWavyBubble(wx, wy, rect, 0.3f, amplitude, thinking))
                    {
                        if (!runStart.HasValue)
                        {
                            runStart = wx;
                        }

                        runEnd = wx;
                    }
                }

                if (runStart.HasValue && runEnd.HasValue)
                {
                    int w = runEnd.Value - runStart.Value + 1;
                    spriteBatch.Draw(_pixel, new Rectangle(runStart.Value, wy, w, 1), fill);
                }
            }

            // Second pass: one-pixel outline
            DrawWavyOutlineOnly(spriteBatch, rect, 0.3f, amplitude, thinking, outline);
        }

        private bool IsPointInsideWavyBubble(int x, int y, Rectangle rect, float frequency, int amplitude, bool thinking)
        {
            // Check edges first (wavy region)
            if (!thinking && x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom)
            {
                float topDeflection = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                int topY = rect.Top + (int)(topDeflection * 1);
                if (y < topY)
                {
                    return false;
                }

                float bottomDeflection = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                int bottomY = rect.Bottom + (int)(bottomDeflection * (-1));
                if (y > bottomY)
                {
                    return false;
                }

                float leftDeflection = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                int leftX = rect.Left + (int)(leftDeflection * 1);
                if (x < leftX)
                {
                    return false;
                }

                float rightDeflection = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                int rightX = rect.Right + (int)(rightDeflection * (-1));
                if (x > rightX)
                {
                    return false;
                }
            }

            // Within or on wavy edge
            if (x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom)
            {
                // Round the four corners so the ellipse envelope (rect-based ends) still reads as rounded.
                int cornerRad = 8;
                if (x < rect.Left + cornerRad && y < rect.Top + cornerRad)
                {
                    int dx = x - (rect.Left + cornerRad);
                    int dy = y - (rect.Top + cornerRad);
                    return dx * dx + dy * dy <= cornerRad * cornerRad;
                }

                if (x >= rect.Right - cornerRad && y < rect.Top + cornerRad)
                {
                    int dx = x - (rect.Right - cornerRad);
                    int dy = y - (rect.Top + cornerRad);
                    return dx * dx + dy * dy <= cornerRad * cornerRad;
                }

                if (x < rect.Left + cornerRad && y >= rect.Bottom - cornerRad)
                {
                    int dx = x - (rect.Left + cornerRad);
                    int dy = y - (rect.Bottom - cornerRad);
                    return dx * dx + dy * dy <= cornerRad * cornerRad;
                }

                if (x >= rect.Right - cornerRad && y >= rect.Bottom - cornerRad)
                {
                    int dx = x - (rect.Right - cornerRad);
                    int dy = y - (rect.Bottom - cornerRad);
                    return dx * dx + dy * dy <= cornerRad * cornerRad;
                }

                // Extra safety for thought bubbles: pull the outer band inward so fill/outline never
                // bleed into the gameplay rectangle (prevents brown specks and missing edge pixels).
                // This clamps points that are within just a few pixels of the rect border using the
                // same wavy deflection as the outer envelope.
                if (thinking)
                {
                    int innerBand = amplitude + 2;

                    // Top
                    if (y < rect.Top + innerBand)
                    {
                        float topDeflection = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                        int topInset = rect.Top + (int)(topDeflection * -1);
                        if (y < topInset)
                        {
                            return false;
                        }
                    }

                    // Bottom
                    if (y >= rect.Bottom - innerBand)
                    {
                        float bottomDeflection = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                        int bottomInset = rect.Bottom + (int)(bottomDeflection * 1);
                        if (y > bottomInset)
                        {
                            return false;
                        }
                    }

                    // Left
                    if (x < rect.Left + innerBand)
                    {
                        float leftDeflection = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                        int leftInset = rect.Left + (int)(leftDeflection * -1);
                        if (x < leftInset)
                        {
                            return false;
                        }
                    }

                    // Right
                    if (x >= rect.Right - innerBand)
                    {
                        float rightDeflection = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                        int rightInset = rect.Right + (int)(rightDeflection * 1);
                        if (x > rightInset)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            // Must be inside the outer wavy envelope around the bubble,
            // so we never fill pixels that would line up with the gameplay rectangle.
            if (thinking)
            {
                const int topSign = -1;
                const int bottomSign = 1;
                const int leftSign = -1;
                const int rightSign = 1;

                // Top outer edge: above rect, at least some deflection, and below/equal to inner edge
                if (x >= rect.Left && x < rect.Right && y < rect.Top)
                {
                    float topDeflection = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                    int outerY = rect.Top + (int)(topDeflection * topSign);
                    if (y >= outerY)
                    {
                        return true;
                    }
                }

                // Bottom outer edge
                if (x >= rect.Left && x < rect.Right && y >= rect.Bottom)
                {
                    float bottomDeflection = MathF.Sin((x - rect.Left) * frequency) * amplitude;
                    int outerY = rect.Bottom + (int)(bottomDeflection * bottomSign);
                    if (y <= outerY)
                    {
                        return true;
                    }
                }

                // Left outer edge
                if (y >= rect.Top && y < rect.Bottom && x < rect.Left)
                {
                    float leftDeflection = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                    int outerX = rect.Left + (int)(leftDeflection * leftSign);
                    if (x >= outerX)
                    {
                        return true;
                    }
                }

                // Right outer edge
                if (y >= rect.Top && y < rect.Bottom && x >= rect.Right)
                {
                    float rightDeflection = MathF.Sin((y - rect.Top) * frequency) * amplitude;
                    int outerX = rect.Right + (int)(rightDeflection * rightSign);
                    if (x <= outerX)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void DrawWavyOutlineOnly(SpriteBatch spriteBatch, Rectangle rect, float frequency, int amplitude, bool thinking, Color outline)
        {
            int topSign = thinking ? -1 : 1;
            int bottomSign = thinking ? 1 : -1;
            int leftSign = thinking ? -1 : 1;
            int rightSign = thinking ? 1 : -1;

            // Top outline
            for (int px = 0; px < rect.Width; px++)
            {
                float deflection = MathF.Sin(px * frequency) * amplitude;
                int y = rect.Top + (int)(deflection * topSign);
                spriteBatch.Draw(_pixel, new Rectangle(rect.Left + px, y, 1, 1), outline);
            }

            // Bottom outline
            for (int px = 0; px < rect.Width; px++)
            {
                float deflection = MathF.Sin(px * frequency) * amplitude;
                int y = rect.Bottom + (int)(deflection * bottomSign);
                spriteBatch.Draw(_pixel, new Rectangle(rect.Left + px, y, 1, 1), outline);
            }

            // Left outline
            for (int py = 0; py < rect.Height; py++)
            {
                float deflection = MathF.Sin(py * frequency) * amplitude;
                int x = rect.Left + (int)(deflection * leftSign);
                spriteBatch.Draw(_pixel, new Rectangle(x, rect.Top + py, 1, 1), outline);
            }

            // Right outline
            for (int py = 0; py < rect.Height; py++)
            {
                float deflection = MathF.Sin(py * frequency) * amplitude;
                int x = rect.Right + (int)(deflection * rightSign);
                spriteBatch.Draw(_pixel, new Rectangle(x, rect.Top + py, 1, 1), outline);
            }
        }

        private void DrawWavyOutline(SpriteBatch spriteBatch, Rectangle rect, float frequency, int amplitude, bool thinking, Color outline)
        {
            int sign = thinking ? -1 : 1;

            // Top outline
            for (int px = 0; px < rect.Width; px++)
            {
                float deflection = MathF.Sin(px * frequency) * amplitude;
                int y = rect.Top + (int)(deflection * sign);
                spriteBatch.Draw(_pixel, new Rectangle(rect.Left + px, y, 1, 1), outline);
            }

            // Bottom outline
            for (int px = 0; px < rect.Width; px++)
            {
                float deflection = MathF.Sin(px * frequency) * amplitude;
                int y = rect.Bottom + (int)(deflection * (-sign));
                spriteBatch.Draw(_pixel, new Rectangle(rect.Left + px, y, 1, 1), outline);
            }

            // Left outline
            for (int py = 0; py < rect.Height; py++)
            {
                float deflection = MathF.Sin(py * frequency) * amplitude;
                int x = rect.Left + (int)(deflection * sign);
                spriteBatch.Draw(_pixel, new Rectangle(x, rect.Top + py, 1, 1), outline);
            }

            // Right outline
            int rightSign = thinking ? -sign : sign;
            for (int py = 0; py < rect.Height; py++)
            {
                float deflection = MathF.Sin(py * frequency) * amplitude;
                int x = rect.Right + (int)(deflection * rightSign);
                spriteBatch.Draw(_pixel, new Rectangle(x, rect.Top + py, 1, 1), outline);
            }
        }

        private void DrawWavyLineHorizontal(SpriteBatch spriteBatch, int startX, int endX, int baseY, float frequency, int amplitude, bool bulgeOutward, Color fill, Color outline, int rectTop = 0, int rectBottom = 0)
        {
            int width = endX - startX;
            if (width <= 0)
            {
                return;
            }

            int sign = bulgeOutward ? 1 : -1;

            for (int px = 0; px < width; px++)
            {
                float deflection = MathF.Sin(px * frequency) * amplitude;
                int y = baseY + (int)(deflection * sign);
                spriteBatch.Draw(_pixel, new Rectangle(startX + px, y, 1, 1), outline);

                if (bulgeOutward)
                {
                    bool isTopEdge = rectTop > 0 && baseY == rectTop;
                    bool isBottomEdge = rectBottom > 0 && baseY == rectBottom;
                    bool needsFill = false;

                    if (isTopEdge && y < baseY)
                    {
                        needsFill = true;
                    }
                    else if (isBottomEdge && y > baseY)
                    {
                        needsFill = true;
                    }

                    if (needsFill)
                    {
                        int startFill = Math.Min(baseY, y);
                        int endFill = Math.Max(baseY, y);
                        for (int fy = startFill; fy <= endFill; fy++)
                        {
                            if (fy != y && fy != baseY)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(startX + px, fy, 1, 1), fill);
                            }
                        }
                    }
                }
                else
                {
                    if (y > baseY)
                    {
                        for (int fy = baseY; fy >= baseY - amplitude; fy--)
                        {
                            if (fy != baseY && fy != y)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(startX + px, fy, 1, 1), fill);
                            }
                        }
                    }
                    else
                    {
                        for (int fy = baseY; fy <= baseY + amplitude; fy++)
                        {
                            if (fy != baseY && fy != y)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(startX + px, fy, 1, 1), fill);
                            }
                        }
                    }
                }
            }
        }

        private void DrawWavyLineVertical(SpriteBatch spriteBatch, int startY, int endY, int baseX, float frequency, int amplitude, bool thinking, Color fill, Color outline, bool flipHorizontal = false)
        {
            int height = endY - startY;
            if (height <= 0)
            {
                return;
            }

            int sign = thinking ? 1 : -1;

            // Flip horizontally for left side
            if (flipHorizontal && thinking)
            {
                sign = -1;
            }

            for (int py = 0; py < height; py++)
            {
                float deflection = MathF.Sin(py * frequency) * amplitude;
                int x = baseX + (int)(deflection * sign);
                spriteBatch.Draw(_pixel, new Rectangle(x, startY + py, 1, 1), outline);

                if (thinking)
                {
                    int startFill = Math.Min(baseX, x);
                    int endFill = Math.Max(baseX, x);
                    for (int fx = startFill; fx <= endFill; fx++)
                    {
                        if (fx != x)
                        {
                            spriteBatch.Draw(_pixel, new Rectangle(fx, startY + py, 1, 1), fill);
                        }
                    }
                }
                else
                {
                    if (x > baseX)
                    {
                        for (int fx = baseX; fx >= baseX - amplitude; fx--)
                        {
                            if (fx != baseX && fx != x)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(fx, startY + py, 1, 1), fill);
                            }
                        }
                    }
                    else
                    {
                        for (int fx = baseX; fx <= baseX + amplitude; fx++)
                        {
                            if (fx != baseX && fx != x)
                            {
                                spriteBatch.Draw(_pixel, new Rectangle(fx, startY + py, 1, 1), fill);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a tail orientation into a unit vector pointing out of the bubble: North is up
        /// (negative Y on screen), the four diagonals are at 45 degrees, and None gives straight
        /// down.
        /// </summary>
        private static Vector2 DiscreteCalloutDirection(BubbleCalloutOrientation callout)
        {
            return callout switch
            {
                BubbleCalloutOrientation.North => new Vector2(0, -1),
                BubbleCalloutOrientation.South => new Vector2(0, 1),
                BubbleCalloutOrientation.NorthWest => Vector2.Normalize(new Vector2(-1, -1)),
                BubbleCalloutOrientation.NorthEast => Vector2.Normalize(new Vector2(1, -1)),
                BubbleCalloutOrientation.SouthWest => Vector2.Normalize(new Vector2(-1, 1)),
                BubbleCalloutOrientation.SouthEast => Vector2.Normalize(new Vector2(1, 1)),
                _ => Vector2.UnitY
            };
        }

        /// <summary>
        /// Chooses the sprite flips for each orientation. The unflipped tile serves South and
        /// SouthEast, and SouthWest mirrors it horizontally. North orientations flip it vertically:
        /// NorthWest also mirrors it, and straight North mirrors it only when the speaker is left
        /// of the bubble centre.
        /// </summary>
        private static SpriteEffects CalloutSpriteEffects(BubbleCalloutOrientation callout, Vector2 emitter, Rectangle bubble)
        {
            switch (callout)
            {
                case BubbleCalloutOrientation.North:
                {
                    SpriteEffects flip = SpriteEffects.FlipVertically;
                    if (emitter.X < bubble.Center.X)
                    {
                        flip |= SpriteEffects.FlipHorizontally;
                    }

                    return flip;
                }
                case BubbleCalloutOrientation.NorthEast:
                    return SpriteEffects.FlipVertically;
                case BubbleCalloutOrientation.NorthWest:
                    return SpriteEffects.FlipVertically | SpriteEffects.FlipHorizontally;
                case BubbleCalloutOrientation.South:
                    return SpriteEffects.None;
                case BubbleCalloutOrientation.SouthEast:
                    return SpriteEffects.None;
                case BubbleCalloutOrientation.SouthWest:
                    return SpriteEffects.FlipHorizontally;
                default:
                    return SpriteEffects.None;
            }
        }

        /// <summary>
        /// Draws the tail sprite at the anchor, plus a small fill-coloured patch across the bubble
        /// wall, so the sprite and the body join without an outline line between them.
        /// </summary>
        private void DrawSpriteCallout(SpriteBatch spriteBatch, Vector2 anchor, SpriteDefinition sprite, Color fillColor, Color outlineColor, BubbleStyle style, BubbleCalloutOrientation callout, Vector2 emitter, Rectangle bubble)
        {
            if (_tilesTexture == null)
            {
                return;
            }

            Vector2 d = DiscreteCalloutDirection(callout);
            SpriteEffects effects = CalloutSpriteEffects(callout, emitter, bubble);

            Rectangle sourceRect = sprite.SourceRect;
            // South-facing orientations read the source rectangle one pixel further right within
            // the sheet.
            if (callout == BubbleCalloutOrientation.South || callout == BubbleCalloutOrientation.SouthEast || callout == BubbleCalloutOrientation.SouthWest)
            {
                sourceRect.X += 1;
            }

            // The sprite is pulled back into the bubble by 3 px for yells and 2 px otherwise, so
            // its root overlaps the body.
            float outDist = style == BubbleStyle.Yell ? 3f : 2f;
            Vector2 anchorPixel = new Vector2(MathF.Round(anchor.X), MathF.Round(anchor.Y));
            Vector2 drawPosition = anchorPixel - d * outDist;
            // A vertically flipped sprite is moved up by its height so that it still grows out of
            // the top edge. Example: anchor (150, 80) with a NorthWest tail gives d ≈ (-0.71,
            // -0.71), so pulling back 2 px lands near (151.4, 81.4); a 16-px-high source then
            // moves Y to about 65.4, which rounds to (151, 65).
            if ((effects & SpriteEffects.FlipVertically) != 0)
            {
                drawPosition.Y -= sourceRect.Height;
            }

            drawPosition.X = MathF.Round(drawPosition.X);
            drawPosition.Y = MathF.Round(drawPosition.Y);
            // The origin is the horizontal centre of the sprite's top edge, so the draw X is the
            // centre line of the tail.
            Vector2 origin = new Vector2(sprite.Width / 2f, 0);

            // The patch spans 70% of the sprite's width on yells and 50% otherwise, and stubOut
            // sets its half-thickness. It is centred half of outDist inside the anchor.
            float overlapScale = style == BubbleStyle.Yell ? 0.7f : 0.5f;
            float widthAlongEdge = sprite.Width * overlapScale;
            float halfWidth = widthAlongEdge * 0.5f;
            float stubOut = style == BubbleStyle.Yell ? 1.5f : 0.5f;
            Vector2 orthoOnWall = new Vector2(-d.Y, d.X);
            Vector2 wallPointLeft = anchorPixel - orthoOnWall * halfWidth - d * (outDist * 0.5f);
            Vector2 wallPointRight = anchorPixel + orthoOnWall * halfWidth - d * (outDist * 0.5f);

            Vector2 tangentAcross = wallPointRight - wallPointLeft;
            // The two wall points are 2 × halfWidth apart along the wall, so this check fails only
            // for a zero-width sprite. The patch is drawn as two triangles sharing a diagonal.
            if (tangentAcross.LengthSquared() > 0.001f)
            {
                tangentAcross.Normalize();
                Vector2 outward = new Vector2(-tangentAcross.Y, tangentAcross.X);
                Vector2 stubA = wallPointLeft - outward * stubOut;
                Vector2 stubB = wallPointLeft + outward * stubOut;
                Vector2 stubC = wallPointRight + outward * stubOut;
                Vector2 stubD = wallPointRight - outward * stubOut;

                DrawFilledTriangle(spriteBatch, stubA, stubB, stubC, fillColor);
                DrawFilledTriangle(spriteBatch, stubA, stubC, stubD, fillColor);
            }

            // The sprite is tinted with the fill colour.
            spriteBatch.Draw(_tilesTexture, drawPosition, sourceRect, fillColor, 0f, origin, Vector2.One, effects, 0f);
        }

        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
        }

        private void DrawThoughtCalloutDots(SpriteBatch spriteBatch, Vector2 anchor, Vector2 direction, Color fill)
        {
            Vector2 dot1 = anchor + direction * 6;
            Vector2 dot2 = anchor + direction * 12;
            Vector2 dot3 = anchor + direction * 18;
            DrawFilledCircle(spriteBatch, dot1, 4, fill);
            DrawFilledCircle(spriteBatch, dot2, 3, fill);
            DrawFilledCircle(spriteBatch, dot3, 2, fill);
        }

        private void DrawJaggedEdge(SpriteBatch spriteBatch, Vector2 p1, Vector2 p2, Vector2 tip, Color outline)
        {
            Vector2 mid = Vector2.Lerp(p1, tip, 0.6f);
            Vector2 mid2 = Vector2.Lerp(p2, tip, 0.6f);
            DrawFilledTriangle(spriteBatch, p1, mid, tip, outline);
            DrawFilledTriangle(spriteBatch, p2, mid2, tip, outline);
        }

        /// <summary>
        /// <paramref name="inset"/> erodes the triangle by a pixel or two on every row/edge (same inset on all three sides),
        /// which rounds over small sub-pixel corners that otherwise fill background gaps around pixel-art sprites.
        /// </summary>
        private void DrawFilledTriangle(SpriteBatch spriteBatch, Vector2 p1, Vector2 p2, Vector2 p3, Color color, int inset = 0)
        {
            // Scan-converts the triangle row by row. For each whole y from the floored top to the
            // ceiled bottom, AddNode collects where the edges cross that row, and the span between
            // the two leftmost crossings is filled.
            float minY = MathF.Min(p1.Y, MathF.Min(p2.Y, p3.Y));
            float maxY = MathF.Max(p1.Y, MathF.Max(p2.Y, p3.Y));

            int y0 = (int)MathF.Floor(minY) + inset;
            int y1 = (int)MathF.Ceiling(maxY) - inset;
            for (int y = y0; y <= y1; y++)
            {
                // A row can cross at most three edge lines, so three slots are enough; fewer than
                // two crossings means the row misses the triangle.
                Span<float> nodes = stackalloc float[3];
                int count = 0;
                AddNode(y, p1, p2, ref nodes, ref count);
                AddNode(y, p2, p3, ref nodes, ref count);
                AddNode(y, p3, p1, ref nodes, ref count);
                if (count < 2)
                {
                    continue;
                }

                SortNodes(ref nodes, count);
                float startX = nodes[0] + inset;
                float endX = nodes[count - 1] - inset;
                if (endX > startX)
                {
                    // Start and width are cut to whole numbers by truncation, so partial pixels at
                    // the span ends are dropped.
                    spriteBatch.Draw(_pixel, new Rectangle((int)startX, y, (int)(endX - startX), 1), color);
                }
            }
        }

        private void AddNode(int y, Vector2 a, Vector2 b, ref Span<float> nodes, ref int count)
        {
            // Adds the x where edge a–b crosses row y, found by linear interpolation. Edges wholly
            // above or below the row add nothing, and so do horizontal edges, which would
            // otherwise divide by zero. Example: a=(0,0), b=(10,10) and y=4 give x=4.
            if ((a.Y < y && b.Y < y) || (a.Y > y && b.Y > y) || MathF.Abs(a.Y - b.Y) < 0.001f)
            {
                return;
            }

            float x = a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
            nodes[count++] = x;
        }

        private void SortNodes(ref Span<float> nodes, int count)
        {
            // A plain exchange sort; there are never more than three values.
            for (int i = 0; i < count - 1; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    if (nodes[j] < nodes[i])
                    {
                        float tmp = nodes[i];
                        nodes[i] = nodes[j];
                        nodes[j] = tmp;
                    }
                }
            }
        }

        /// <summary>
        /// Fills a disc row by row: row dy, from -radius to radius, is 2·floor(sqrt(r²−dy²))+1
        /// pixels wide around the rounded centre. With radius 6 the middle row is 13 px wide and
        /// the top and bottom rows 1 px. A radius of 0 or less draws nothing.
        /// </summary>
        private void DrawFilledCircle(SpriteBatch spriteBatch, Vector2 center, int radius, Color color)
        {
            if (radius <= 0)
            {
                return;
            }

            int radiusSq = radius * radius;
            int cx = (int)Math.Round(center.X);
            int cy = (int)Math.Round(center.Y);

            for (int dy = -radius; dy <= radius; dy++)
            {
                int halfWidth = (int)MathF.Sqrt(radiusSq - dy * dy);
                spriteBatch.Draw(_pixel, new Rectangle(cx - halfWidth, cy + dy, halfWidth * 2 + 1, 1), color);
            }
        }

        /// <summary>
        /// Tries hex on the trimmed text first, then the names below in any letter case; anything
        /// else, and null or blank input, returns the fallback. Because hex is tried first, a name
        /// of 6 or 8 letters that are all hex digits would be read as hex. None of the listed names
        /// is.
        /// </summary>
        private Color ResolveColor(string? name, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return fallback;
            }

            string trimmed = name.Trim();
            string normalized = trimmed.ToLowerInvariant();

            if (TryParseHexColor(trimmed, out Color hex))
            {
                return hex;
            }

            switch (normalized)
            {
                case "white":
                    return Color.White;
                case "black":
                    return Color.Black;
                case "yellow":
                    return Color.Yellow;
                case "orange":
                    return Color.Orange;
                case "blue":
                    // "blue" maps to MonoGame's CornflowerBlue, not to Color.Blue.
                    return Color.CornflowerBlue;
                case "lightblue":
                    return new Color(173, 216, 230);
                case "red":
                    return Color.Red;
                case "green":
                    return Color.Green;
                case "gray":
                    return Color.Gray;
                case "beige":
                    return new Color(255, 238, 214);
                case "cream":
                    return new Color(255, 245, 224);
                case "tan":
                    return new Color(210, 180, 140);
                default:
                    return fallback;
            }
        }

        /// <summary>
        /// Accepts an optional leading '#', then an optional "0x" in any case, then exactly 6 or 8
        /// hex digits; anything else returns false and leaves color at its default.
        /// </summary>
        private bool TryParseHexColor(string value, out Color color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string text = value.Trim();
            bool prefix = text.StartsWith("#", StringComparison.Ordinal);
            if (prefix)
            {
                text = text.Substring(1);
            }

            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }

            if (text.Length != 6 && text.Length != 8)
            {
                return false;
            }

            try
            {
                // Alpha defaults to fully opaque, so six digits read as RRGGBB with alpha 255.
                byte a = 255;
                if (text.Length == 6)
                {
                    byte r = Convert.ToByte(text.Substring(0, 2), 16);
                    byte g = Convert.ToByte(text.Substring(2, 2), 16);
                    byte b = Convert.ToByte(text.Substring(4, 2), 16);
                    color = new Color(r, g, b, a);
                    return true;
                }

                // With a leading '#', eight digits are read as RRGGBBAA.
                if (prefix)
                {
                    byte r = Convert.ToByte(text.Substring(0, 2), 16);
                    byte g = Convert.ToByte(text.Substring(2, 2), 16);
                    byte b = Convert.ToByte(text.Substring(4, 2), 16);
                    a = Convert.ToByte(text.Substring(6, 2), 16);
                    color = new Color(r, g, b, a);
                    return true;
                }

                // Without '#', eight digits are read as AARRGGBB when the first byte is 00 or FF
                // and the last byte is neither, and as RRGGBBAA otherwise. Example: FF336699 gives
                // alpha FF with R 33, G 66, B 99, while 336699FF gives R 33, G 66, B 99 with alpha
                // FF.
                byte first = Convert.ToByte(text.Substring(0, 2), 16);
                byte last = Convert.ToByte(text.Substring(6, 2), 16);
                if ((first == 0 || first == 255) && last != 0 && last != 255)
                {
                    a = first;
                    byte r = Convert.ToByte(text.Substring(2, 2), 16);
                    byte g = Convert.ToByte(text.Substring(4, 2), 16);
                    byte b = last;
                    color = new Color(r, g, b, a);
                    return true;
                }

                {
                    byte r = Convert.ToByte(text.Substring(0, 2), 16);
                    byte g = Convert.ToByte(text.Substring(2, 2), 16);
                    byte b = Convert.ToByte(text.Substring(4, 2), 16);
                    byte alpha = last;
                    color = new Color(r, g, b, alpha);
                    return true;
                }
            }
            catch
            {
                // Convert.ToByte throws on a character that is not a hex digit; that counts as not
                // hex, so ResolveColor goes on to try the names.
                return false;
            }
        }

        /// <summary>
        /// Result of one layout pass: the bubble rectangle, the text area inset by Padding, the
        /// tail orientation (None for narration), the speaker position it was computed for, and the
        /// wrap width to hand to the text renderer.
        /// </summary>
        private readonly struct BubbleLayout
        {
            public readonly Rectangle BubbleRect;
            public readonly Rectangle TextRect;
            public readonly BubbleCalloutOrientation Callout;
            public readonly Vector2? Emitter;
            public readonly int LineWrapWidth;

            public BubbleLayout(Rectangle bubbleRect, Rectangle textRect, BubbleCalloutOrientation callout, Vector2? emitter, int lineWrapWidth)
            {
                BubbleRect = bubbleRect;
                TextRect = textRect;
                Callout = callout;
                Emitter = emitter;
                LineWrapWidth = lineWrapWidth;
            }
        }

        /// <summary>
        /// Stateless layout. It first chooses a wrap size whose padded text box best matches the
        /// line's target aspect ratio, then places that box next to the speaker inside the play
        /// area.
        /// </summary>
        private static class BubbleLayoutEngine
        {
            private enum BubblePlacement
            {
                UpLeft,
                UpRight,
                DownLeft,
                DownRight,
                Up,
                Down
            }

            /// <summary>
            /// Falls back to line.Text when no resolved text is passed. Every call measures the
            /// text at many sizes: a play area 640 px wide gives sizes 80 to 624 in steps of 8,
            /// which is 69 Measure calls, and Draw calls this on every frame.
            /// </summary>
            public static BubbleLayout Compute(DialogueLineData line, BubbleStyle style, Vector2? emitter, IBubbleTextRenderer textRenderer, Rectangle gameplayRect, string? resolvedText = null)
            {
                string text = resolvedText ?? line.Text ?? string.Empty;
                int screenW = gameplayRect.Width;
                int screenH = gameplayRect.Height;

                float targetRatio = GetTargetRatio(line.Ratio);
                // The upper bound is never below 120, so minFontSize is always 80.
                int maxFontSize = Math.Max(120, screenW - 12);
                int minFontSize = Math.Min(80, maxFontSize);
                int fontSize = minFontSize;
                BubbleTextMetrics bestMetrics = textRenderer.Measure(text, minFontSize);
                float bestScore = float.MaxValue;

                for (int size = minFontSize; size <= maxFontSize; size += 8)
                {
                    BubbleTextMetrics metrics = textRenderer.Measure(text, size);
                    int boxW = metrics.Width + Padding * 2;
                    int boxH = metrics.Height + Padding * 2;
                    // Math.Max keeps the division valid even if a measurement reports zero height.
                    float ratio = (float)boxW / Math.Max(1, boxH);
                    float ratioErr = MathF.Abs(ratio - targetRatio);
                    float sizeRatio = (boxW * boxH) / (float)(screenW * screenH);
                    // The score is the distance from the target ratio plus a small penalty for
                    // covering more of the play area, so ratio dominates and area only separates
                    // near-equal ratios. Example on a 640×360 area with target 4/3: a 200×150 box
                    // has ratio error 0 and an area penalty of 30000/230400 × 0.002 ≈ 0.00026.
                    float score = ratioErr + sizeRatio * 0.002f;
                    // A new size must beat the best score by more than 0.00001. Since sizes are
                    // tried in ascending order, scores within that margin keep the earlier,
                    // smaller size.
                    if (score < bestScore - 0.00001f)
                    {
                        bestScore = score;
                        fontSize = size;
                        bestMetrics = metrics;
                    }
                    else if (MathF.Abs(score - bestScore) < 0.00001f && size < fontSize)
                    {
                        fontSize = size;
                        bestMetrics = metrics;
                    }
                }

                // The chosen size doubles as the wrap width. For single-line text the measured
                // width is used instead, so the renderer is given exactly the width the text
                // needs.
                int lineWrapWidth = fontSize;
                if (bestMetrics.Lines == 1)
                {
                    lineWrapWidth = Math.Max(1, bestMetrics.Width);
                }

                // Boxes are at least 60 × 40 even for short text, and TextRect keeps the padding,
                // so the text area can be larger than the measured text.
                int boxWidth = Math.Max(60, bestMetrics.Width + Padding * 2);
                int boxHeight = Math.Max(40, bestMetrics.Height + Padding * 2);
                Rectangle bubbleRect = PlaceBubble(line, style, emitter, boxWidth, boxHeight, gameplayRect, out BubbleCalloutOrientation callout);
                Rectangle textRect = new Rectangle(bubbleRect.X + Padding, bubbleRect.Y + Padding, bubbleRect.Width - Padding * 2, bubbleRect.Height - Padding * 2);
                return new BubbleLayout(bubbleRect, textRect, callout, emitter, lineWrapWidth);
            }

            /// <summary>
            /// Narration boxes sit at the line's X and Y when given; otherwise they are centred
            /// horizontally at the top margin, and they get no tail. Other styles go beside the
            /// speaker, or the play-area centre when there is none, on the side ChoosePlacement
            /// picks, with the tail orientation pointing back at the speaker. Both paths end by
            /// clamping the box inside the play area less ScreenMargin.
            /// </summary>
            private static Rectangle PlaceBubble(DialogueLineData line, BubbleStyle style, Vector2? emitter, int bubbleWidth, int bubbleHeight, Rectangle gameplayRect, out BubbleCalloutOrientation orientation)
            {
                orientation = BubbleCalloutOrientation.None;
                int x;
                int y;

                if (style == BubbleStyle.Narration)
                {
                    x = line.X ?? (gameplayRect.X + (gameplayRect.Width - bubbleWidth) / 2);
                    y = line.Y ?? (gameplayRect.Y + ScreenMargin);
                    int clampedX = Math.Clamp(x, gameplayRect.Left + ScreenMargin, gameplayRect.Right - bubbleWidth - ScreenMargin);
                    int clampedY = Math.Clamp(y, gameplayRect.Top + ScreenMargin, gameplayRect.Bottom - bubbleHeight - ScreenMargin);
                    return new Rectangle(clampedX, clampedY, bubbleWidth, bubbleHeight);
                }

                Vector2 origin = emitter ?? new Vector2(gameplayRect.Center.X, gameplayRect.Center.Y);
                BubblePlacement placement = ChoosePlacement(origin, bubbleWidth, bubbleHeight, gameplayRect);
                // Every placement is shifted 15 px left. For UpRight with the speaker at (300,
                // 200) and a 120 × 60 box: x = 300 + 14 − 15 = 299 and y = 200 − 60 − 14 − 12 =
                // 114, with a SouthWest tail.
                int calloutOverlapPx = -15;
                switch (placement)
                {
                    case BubblePlacement.UpLeft:
                        x = (int)(origin.X - bubbleWidth - CalloutLength + calloutOverlapPx);
                        y = (int)(origin.Y - bubbleHeight - CalloutLength - ScreenMargin * 2);
                        orientation = BubbleCalloutOrientation.SouthEast;
                        break;
                    case BubblePlacement.UpRight:
                        x = (int)(origin.X + CalloutLength + calloutOverlapPx);
                        y = (int)(origin.Y - bubbleHeight - CalloutLength - ScreenMargin * 2);
                        orientation = BubbleCalloutOrientation.SouthWest;
                        break;
                    case BubblePlacement.DownLeft:
                        x = (int)(origin.X - bubbleWidth - CalloutLength + calloutOverlapPx);
                        y = (int)(origin.Y + CalloutLength + ScreenMargin * 2);
                        orientation = BubbleCalloutOrientation.NorthEast;
                        break;
                    case BubblePlacement.DownRight:
                        x = (int)(origin.X + CalloutLength + calloutOverlapPx);
                        y = (int)(origin.Y + CalloutLength + ScreenMargin * 2);
                        orientation = BubbleCalloutOrientation.NorthWest;
                        break;
                    case BubblePlacement.Up:
                        x = (int)(origin.X - bubbleWidth / 2f + calloutOverlapPx);
                        y = (int)(origin.Y - bubbleHeight - CalloutLength - ScreenMargin * 2);
                        orientation = BubbleCalloutOrientation.South;
                        break;
                    default:
                        x = (int)(origin.X - bubbleWidth / 2f + calloutOverlapPx);
                        y = (int)(origin.Y + CalloutLength + ScreenMargin * 2);
                        orientation = BubbleCalloutOrientation.North;
                        break;
                }

                // Clamping can move the box away from the side it was placed on, for example near
                // an edge of the play area; the tail orientation stays as chosen.
                int clampedX2 = Math.Clamp(x, gameplayRect.Left + ScreenMargin, gameplayRect.Right - bubbleWidth - ScreenMargin);
                int clampedY2 = Math.Clamp(y, gameplayRect.Top + ScreenMargin, gameplayRect.Bottom - bubbleHeight - ScreenMargin);
                return new Rectangle(clampedX2, clampedY2, bubbleWidth, bubbleHeight);
            }

            /// <summary>
            /// Scores each placement by the room between the speaker and the play-area edges, less
            /// the margin, on that side. The score is width times height, plus 1,000,000 when the
            /// box fits. The highest score wins, and an exact tie keeps the earlier entry. Up and
            /// Down use the full width, so they score at least as much as the corner placements on
            /// the same side.
            /// </summary>
            private static BubblePlacement ChoosePlacement(Vector2 origin, int bubbleWidth, int bubbleHeight, Rectangle gameplayRect)
            {
                (BubblePlacement, int, int)[] directions =
                {
                    (BubblePlacement.UpLeft, (int)(origin.X - gameplayRect.Left - ScreenMargin), (int)(origin.Y - gameplayRect.Top - ScreenMargin)),
                    (BubblePlacement.UpRight, (int)(gameplayRect.Right - origin.X - ScreenMargin), (int)(origin.Y - gameplayRect.Top - ScreenMargin)),
                    (BubblePlacement.DownLeft, (int)(origin.X - gameplayRect.Left - ScreenMargin), (int)(gameplayRect.Bottom - origin.Y - ScreenMargin)),
                    (BubblePlacement.DownRight, (int)(gameplayRect.Right - origin.X - ScreenMargin), (int)(gameplayRect.Bottom - origin.Y - ScreenMargin)),
                    (BubblePlacement.Up, (int)(gameplayRect.Width - ScreenMargin * 2), (int)(origin.Y - gameplayRect.Top - ScreenMargin)),
                    (BubblePlacement.Down, (int)(gameplayRect.Width - ScreenMargin * 2), (int)(gameplayRect.Bottom - origin.Y - ScreenMargin))
                };

                // The starting best is below zero, so the first non-negative score always replaces
                // the default.
                BubblePlacement best = BubblePlacement.Down;
                int bestArea = -1;
                foreach ((BubblePlacement placement, int width, int height) in directions)
                {
                    // Example in a 640 × 360 area at the origin, with the speaker at (300, 100)
                    // and a 120 × 60 box: Up scores 628 × 94 + 1,000,000 = 1,059,032 and Down
                    // scores 628 × 254 + 1,000,000 = 1,159,512, so the bubble goes below the
                    // speaker.
                    int area = width * height;
                    int scored = width >= bubbleWidth && height >= bubbleHeight ? area + 1000000 : area;
                    if (scored > bestArea)
                    {
                        bestArea = scored;
                        best = placement;
                    }
                }

                return best;
            }

            /// <summary>
            /// Maps the line's ratio setting to a target width-to-height ratio. No value gives 4/3;
            /// 0..50 runs linearly from 0.25 to 1 and 50..100 from 1 to 4, with values outside
            /// 0..100 clamped first. Example: 75 gives 2.5 and 25 gives 0.625.
            /// </summary>
            private static float GetTargetRatio(int? ratio)
            {
                if (!ratio.HasValue)
                {
                    return 4 / 3f;
                }

                int clamped = Math.Clamp(ratio.Value, 0, 100);
                if (clamped <= 50)
                {
                    float t = clamped / 50f;
                    return MathHelper.Lerp(0.25f, 1f, t);
                }

                float t2 = (clamped - 50f) / 50f;
                return MathHelper.Lerp(1f, 4f, t2);
            }
        }
    }
}
