/*
 * Shows presentations, which are ordered sequences of text cards, inside a fixed screen rectangle,
 * one card at a time. Each card's text goes through two steps: ParseMarkup turns the markup (line
 * breaks, alignment, colour tags and tile images) into raw lines, and WrapLine word-wraps those
 * raw lines to the padded width. Update advances a per-card phase machine that either fades in,
 * holds and fades out, or scrolls the text upward and then waits. Draw renders the background, an
 * optional speech-card texture and the prepared lines, clipped to the bounds. StartPresentation
 * must be called first; Update and Draw do nothing while the presenter is inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.Graphics;

namespace Selvador.UI
{
    /// <summary>
    /// Holds the whole playback state for one presentation at a time, so starting a new one
    /// replaces whatever was playing.
    /// </summary>
    public sealed class PresenterSystem
    {
        private static readonly Color DefaultBackground = new Color(10, 10, 10);
        private static readonly Color DefaultText = Color.White;
        /// <summary>
        /// Colour that text and tiles blend from while fading, so faded content passes through this
        /// tint on its way to or from transparency.
        /// </summary>
        private static readonly Color FadeTint = new Color(96, 64, 192);

        private readonly Texture2D _pixel;
        private readonly BitmapFont _largeFont;
        private readonly BitmapFont _smallFont;
        private readonly Texture2D _tilesTexture;
        private readonly Dictionary<string, SpriteDefinition> _spriteLookup;
        private readonly Dictionary<int, SpriteDefinition> _spriteLookupById;
        private readonly Texture2D _speechCardTexture;
        private readonly Rectangle _bounds;
        private readonly List<PresentationData> _presentations;
        /// <summary>
        /// Scissor testing must be switched on in the rasterizer state, or the ScissorRectangle
        /// that Draw assigns would not clip anything.
        /// </summary>
        private readonly RasterizerState _scissorState = new RasterizerState { ScissorTestEnable = true };

        private PresentationData _currentPresentation;
        private PresentationSequenceData _currentCard;
        /// <summary>
        /// -1 means no card is selected; StartPresentation sets it to 0 and AdvanceOrStop moves it
        /// forward.
        /// </summary>
        private int _sequenceIndex = -1;
        private readonly List<PresenterLine> _currentLines = new();
        /// <summary>
        /// Pixel height of one text line, which is the active font's cell height plus one pixel of
        /// spacing; it is recalculated for each card because the card can switch fonts.
        /// </summary>
        private int _lineHeight = 1;

        /// <summary>
        /// When true, the Hold and ScrollWait phases never time out, so only NextPresentation or
        /// Stop moves past the card.
        /// </summary>
        private bool _holdIndefinitely;
        private PresenterPhase _phase = PresenterPhase.Inactive;
        /// <summary>
        /// Seconds spent in the current phase; every phase change resets it to 0.
        /// </summary>
        private float _phaseTimer;
        /// <summary>
        /// Pixels the text block has moved up from the bottom edge of the bounds during Scroll.
        /// </summary>
        private float _scrollOffset;
        /// <summary>
        /// Sum of the heights of every wrapped line, used both to centre faded text and to detect
        /// the end of a scroll.
        /// </summary>
        private int _wrappedTextHeight;
        private int _currentPadding;

        private Color _currentBkColor = DefaultBackground;
        private Color _currentTextColor = DefaultText;

        /// <summary>
        /// Only the speech-card texture is optional. The line height starts from the large font
        /// until the first card picks its own font.
        /// </summary>
        public PresenterSystem(
            Texture2D pixel,
            BitmapFont largeFont,
            BitmapFont smallFont,
            Rectangle bounds,
            List<PresentationData> presentations,
            Texture2D tilesTexture,
            Dictionary<string, SpriteDefinition> spriteLookup,
            Dictionary<int, SpriteDefinition> spriteLookupById,
            Texture2D speechCardTexture = null)
        {
            _pixel = pixel;
            _largeFont = largeFont;
            _smallFont = smallFont;
            _bounds = bounds;
            _presentations = presentations;
            _tilesTexture = tilesTexture;
            _spriteLookup = spriteLookup;
            _spriteLookupById = spriteLookupById;
            _speechCardTexture = speechCardTexture;
            _lineHeight = _largeFont.GlyphCellHeight + 1;
        }

        /// <summary>
        /// The small font is used only when the card asks for it and a small font was supplied; in
        /// every other case the large font is used.
        /// </summary>
        private BitmapFont GetActiveFont()
        {
            return (_currentCard?.UseSmallFont ?? false) && _smallFont != null ? _smallFont : _largeFont;
        }

        public bool IsActive => _phase != PresenterPhase.Inactive;

        private string _currentLanguage = "ENGLISH";

        /// <summary>
        /// Null or empty falls back to ENGLISH. The comparison ignores case, so a call that only
        /// changes case does nothing. When the language really changes while a card is showing, the
        /// lines are rebuilt at once in the new language, and the phase and scroll position are
        /// kept.
        /// </summary>
        public void SetCurrentLanguage(string language)
        {
            string normalised = string.IsNullOrEmpty(language) ? "ENGLISH" : language;
            if (!string.Equals(_currentLanguage, normalised, StringComparison.OrdinalIgnoreCase))
            {
                _currentLanguage = normalised;
                if (_currentCard != null)
                    RebuildLines();
            }
        }

        /// <summary>
        /// Resets playback at once without any fade. The colours from the last card stay set, but
        /// nothing is drawn while the presenter is inactive.
        /// </summary>
        public void Stop()
        {
            _phase = PresenterPhase.Inactive;
            _holdIndefinitely = false;
            _currentPresentation = null;
            _currentCard = null;
            _currentLines.Clear();
            _sequenceIndex = -1;
            _phaseTimer = 0f;
            _scrollOffset = 0f;
        }

        /// <summary>
        /// Returns false and leaves the current state untouched when the id is blank, when no
        /// presentation matches, or when the match has no cards. If it succeeds, it replaces any
        /// presentation already playing.
        /// </summary>
        public bool StartPresentation(string id, bool holdIndefinitely = false)
        {
            if (string.IsNullOrWhiteSpace(id))
                return false;

            // The lookup ignores case and takes the first match, so when ids are duplicated the
            // earlier entry in the list wins.
            PresentationData presentation = _presentations.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            if (presentation == null || presentation.Sequence == null || presentation.Sequence.Count == 0)
                return false;

            _holdIndefinitely = holdIndefinitely;
            _currentPresentation = presentation;
            _sequenceIndex = 0;
            StartCurrentCard();
            return true;
        }

        public bool IsHoldIndefinitely => _holdIndefinitely;

        /// <summary>
        /// Skips straight to the next card whatever the current phase, even partway through a fade
        /// or scroll. It returns true only if another card is now showing, and false once the last
        /// card has been passed.
        /// </summary>
        public bool NextPresentation()
        {
            if (!IsActive || _currentPresentation == null)
                return false;

            AdvanceOrStop();
            return IsActive;
        }

        /// <summary>
        /// Fade cards go FadeIn, Hold, FadeOut, then the next card. Scroll cards go Scroll,
        /// ScrollWait, then the next card. Time left over past a threshold is dropped, because the
        /// timer is reset to 0 and not reduced by the threshold.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (!IsActive || _currentCard == null)
                return;

            float delta = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _phaseTimer += delta;

            switch (_phase)
            {
                case PresenterPhase.FadeIn:
                    // Speed is the fade duration in seconds, with a floor of 0.01 so a zero or
                    // negative value still gives a valid duration and GetFadeAlpha never divides
                    // by zero.
                    if (_phaseTimer >= MathF.Max(0.01f, _currentCard.Speed))
                    {
                        _phase = PresenterPhase.Hold;
                        _phaseTimer = 0f;
                    }
                    break;

                case PresenterPhase.Hold:
                    // A negative WaitTime counts as 0, so the card begins fading out on the next
                    // update.
                    if (!_holdIndefinitely && _phaseTimer >= MathF.Max(0f, _currentCard.WaitTime))
                    {
                        _phase = PresenterPhase.FadeOut;
                        _phaseTimer = 0f;
                    }
                    break;

                case PresenterPhase.FadeOut:
                    if (_phaseTimer >= MathF.Max(0.01f, _currentCard.Speed))
                    {
                        AdvanceOrStop();
                    }
                    break;

                case PresenterPhase.Scroll:
                    // For scrolling, Speed is read as lines per second. For example, Speed 2 with
                    // a 9-pixel line height scrolls 18 pixels per second.
                    float scrollSpeed = MathF.Max(0f, _currentCard.Speed) * _lineHeight;
                    _scrollOffset += scrollSpeed * delta;
                    // The scroll ends once the block's top edge has travelled the whole bounds
                    // height plus the text height, which puts the last line above the top edge.
                    // With bounds 200 high, 90 pixels of text and 18 pixels per second, that takes
                    // about 16.1 seconds.
                    if (_scrollOffset >= _bounds.Height + _wrappedTextHeight)
                    {
                        _phase = PresenterPhase.ScrollWait;
                        _phaseTimer = 0f;
                    }
                    break;

                case PresenterPhase.ScrollWait:
                    if (!_holdIndefinitely && _phaseTimer >= MathF.Max(0f, _currentCard.WaitTime))
                    {
                        AdvanceOrStop();
                    }
                    break;
            }
        }

        /// <summary>
        /// Opens and closes its own SpriteBatch, so it must not be called between another Begin and
        /// End on the same batch.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, GraphicsDevice graphicsDevice)
        {
            if (!IsActive || _currentCard == null)
                return;

            // The device's previous scissor is saved here and restored after End so that later
            // drawing is not clipped to these bounds.
            Rectangle previousScissor = graphicsDevice.ScissorRectangle;

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, _scissorState);
            // The scissor is set after Begin. In Deferred mode nothing is sent to the device until
            // End, so the rectangle still applies to every draw below.
            graphicsDevice.ScissorRectangle = _bounds;

            // Background (hard edge)
            spriteBatch.Draw(_pixel, _bounds, _currentBkColor);

            // Speech card overlay (scales to bounds)
            if (_currentCard.UseSpeechCard && _speechCardTexture != null)
            {
                spriteBatch.Draw(_speechCardTexture, _bounds, Color.White);
            }

            // Text
            if (_currentLines.Count > 0)
            {
                // The background and speech card are always drawn at full strength; only the text
                // and tiles below fade.
                if (_phase == PresenterPhase.Scroll || _phase == PresenterPhase.ScrollWait)
                {
                    // Lines start at the bottom edge and move up as the offset grows. During
                    // ScrollWait the offset stays at its final value, so the text remains above
                    // the visible area.
                    float startY = _bounds.Bottom - _scrollOffset;
                    DrawLines(spriteBatch, startY, 1f);
                }
                else
                {
                    float alpha = GetFadeAlpha();
                    float totalHeight = _wrappedTextHeight;
                    // Centres the text block vertically. With a height of 200 and 60 pixels of
                    // text, the first line starts 70 pixels below the top. Text taller than the
                    // bounds gets a negative offset and is clipped at both ends.
                    float startY = _bounds.Y + (_bounds.Height - totalHeight) / 2f;
                    DrawLines(spriteBatch, startY, alpha);
                }
            }

            spriteBatch.End();
            graphicsDevice.ScissorRectangle = previousScissor;
        }

        /// <summary>
        /// An out-of-range index deactivates the presenter instead of throwing. Padding, colours
        /// and line height must be set before RebuildLines, because wrapping and parsing read them.
        /// </summary>
        private void StartCurrentCard()
        {
            if (_currentPresentation == null || _sequenceIndex < 0 || _sequenceIndex >= _currentPresentation.Sequence.Count)
            {
                _phase = PresenterPhase.Inactive;
                return;
            }

            _currentCard = _currentPresentation.Sequence[_sequenceIndex];
            _currentPadding = Math.Max(0, _currentCard.Padding);
            _currentBkColor = StringToColor(_currentCard.BkColor, DefaultBackground);
            _currentTextColor = StringToColor(_currentCard.TextColor, DefaultText);
            _lineHeight = GetActiveFont().GlyphCellHeight + 1;
            RebuildLines();

            _phaseTimer = 0f;
            _scrollOffset = 0f;
            // Only a card whose style matches the scroll style scrolls; any other style, including
            // none, fades.
            _phase = IsScrollStyle(_currentCard.Style) ? PresenterPhase.Scroll : PresenterPhase.FadeIn;
        }

        /// <summary>
        /// Clears and rebuilds the lines from the card's text in the current language, so it also
        /// serves language changes in the middle of a card. With no card, empty text is parsed.
        /// </summary>
        private void RebuildLines()
        {
            _currentLines.Clear();

            List<RawLine> rawLines = ParseMarkup(_currentCard != null ? _currentCard.GetText(_currentLanguage) : string.Empty, _currentTextColor);
            // Padding is taken from both sides; bounds narrower than twice the padding give 0, and
            // WrapLine treats 0 as no wrapping.
            int maxWidth = Math.Max(0, _bounds.Width - (_currentPadding * 2));

            foreach (RawLine rawLine in rawLines)
            {
                List<PresenterLine> wrapped = WrapLine(rawLine, maxWidth);
                _currentLines.AddRange(wrapped);
            }

            _wrappedTextHeight = _currentLines.Sum(line => line.Height);
        }

        /// <summary>
        /// Moving past the last card clears the presentation and its lines and deactivates the
        /// presenter; otherwise the next card starts in its first phase.
        /// </summary>
        private void AdvanceOrStop()
        {
            if (_currentPresentation == null)
            {
                _phase = PresenterPhase.Inactive;
                return;
            }

            _sequenceIndex++;
            if (_sequenceIndex >= _currentPresentation.Sequence.Count)
            {
                _phase = PresenterPhase.Inactive;
                _currentPresentation = null;
                _currentCard = null;
                _currentLines.Clear();
                return;
            }

            StartCurrentCard();
        }

        /// <summary>
        /// Alpha rises linearly from 0 to 1 over FadeIn and falls from 1 to 0 over FadeOut. For
        /// example, with Speed 2, 0.5 seconds into FadeIn gives 0.25. Every other phase draws at
        /// full alpha.
        /// </summary>
        private float GetFadeAlpha()
        {
            if (_currentCard == null)
                return 1f;

            float speed = MathF.Max(0.01f, _currentCard.Speed);
            if (_phase == PresenterPhase.FadeIn)
                return MathF.Min(1f, Math.Max(0f, _phaseTimer / speed));
            if (_phase == PresenterPhase.FadeOut)
                return MathF.Min(1f, Math.Max(0f, 1f - (_phaseTimer / speed)));

            return 1f;
        }

        /// <summary>
        /// Each line's x comes from its alignment inside the padded width, and y grows by each
        /// line's own height, so tile lines take up their sprite height.
        /// </summary>
        private void DrawLines(SpriteBatch spriteBatch, float startY, float alpha)
        {
            float maxWidth = Math.Max(0, _bounds.Width - (_currentPadding * 2));
            float y = startY;
            foreach (PresenterLine line in _currentLines)
            {
                float x = _bounds.X + _currentPadding;
                // Left alignment needs no adjustment. Lines wider than the padded width give a
                // negative shift and spill past the padding.
                if (line.Alignment == LineAlignment.Center)
                    x += (maxWidth - line.Width) / 2f;
                else if (line.Alignment == LineAlignment.Right)
                    x += maxWidth - line.Width;

                if (line.Tile.HasValue)
                {
                    TileRenderInfo tile = line.Tile.Value;
                    // A tile is drawn in white, so it keeps its texture colours apart from the
                    // fade, and its offset moves it sideways from the centred position.
                    Color tint = ApplyFadeColor(Color.White, alpha);
                    float drawX = x + tile.OffsetX;
                    spriteBatch.Draw(_tilesTexture, new Vector2(drawX, y), tile.Sprite.SourceRect, tint);
                }
                else
                {
                    BitmapFont activeFont = GetActiveFont();
                    foreach (TextRun run in line.Runs)
                    {
                        Color runColor = ApplyFadeColor(run.Color, alpha);
                        activeFont.DrawString(spriteBatch, run.Text, x, y, runColor);
                        // Runs are drawn one after another on one baseline, with x moved on by
                        // each run's measured width so that colour changes sit flush.
                        x += MeasureTextWidth(run.Text);
                    }
                }

                y += line.Height;
            }
        }

        /// <summary>
        /// Widths come from the active font, so the same font must be in effect for wrapping and
        /// drawing, which holds because both read the current card.
        /// </summary>
        private float MeasureTextWidth(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;

            BitmapFont activeFont = GetActiveFont();
            // Only the first item of the returned measurement is used, as the width.
            return activeFont.MeasureText(text, 0, 0).Item1;
        }

        /// <summary>
        /// Surrounding whitespace is trimmed and case is ignored before comparing with the scroll
        /// style name.
        /// </summary>
        private static bool IsScrollStyle(string style)
        {
            return string.Equals(style?.Trim(), StyleScroll, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts #rrggbb in either case, or one of a small set of names; anything else, including
        /// #rgb or a hex string that fails to parse, returns the fallback. For example, #FF8000
        /// gives red 255, green 128, blue 0.
        /// </summary>
        private static Color StringToColor(string colorStr, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(colorStr))
                return fallback;

            string lower = colorStr.Trim().ToLowerInvariant();
            if (lower.StartsWith("#") && lower.Length == 7)
            {
                if (int.TryParse(lower.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int r)
                    && int.TryParse(lower.Substring(3, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int g)
                    && int.TryParse(lower.Substring(5, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int b))
                {
                    return new Color(r, g, b);
                }
            }

            // Names are matched after lowercasing, so Red and RED both work; note that blue maps
            // to CornflowerBlue rather than pure blue.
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
                _ => fallback
            };
        }

        /// <summary>
        /// Splits card text into raw lines of coloured runs, plus separate tile lines. Colour
        /// carries over across line breaks, while alignment goes back to centre at the start of
        /// every line.
        /// </summary>
        private static List<RawLine> ParseMarkup(string text, Color defaultColor)
        {
            var lines = new List<RawLine>();
            var currentRuns = new List<TextRun>();
            string buffer = string.Empty;
            Stack<Color> colorStack = new();
            Color currentColor = defaultColor;
            // Each line starts centred unless a left or right tag appears in it.
            LineAlignment alignment = LineAlignment.Center;

            void FlushBuffer()
            {
                if (string.IsNullOrEmpty(buffer))
                    return;
                currentRuns.Add(new TextRun(buffer, currentColor));
                buffer = string.Empty;
            }

            // A line is always added, even with no runs, so consecutive breaks produce blank
            // lines. The runs are copied before Clear so the stored line keeps its own list.
            void FlushLine()
            {
                FlushBuffer();
                lines.Add(new RawLine(alignment, currentRuns.ToList(), null));
                currentRuns.Clear();
                alignment = LineAlignment.Center;
            }

            // Carriage returns are stripped so that CRLF text breaks lines only on the newline.
            string source = (text ?? string.Empty).Replace("\r", string.Empty);
            for (int i = 0; i < source.Length; i++)
            {
                if (source[i] == '<')
                {
                    int close = source.IndexOf('>', i);
                    // When no closing bracket follows, IndexOf returns -1, this test fails, and
                    // the '<' is kept as ordinary text.
                    if (close > i)
                    {
                        // The tag keeps its original case, so colour and tile values are read as
                        // written, while matching uses the lowercased copy.
                        string tag = source.Substring(i, close - i + 1);
                        string tagLower = tag.ToLowerInvariant();

                        // Both <n> and a real newline end the current line.
                        if (tagLower == "<n>")
                        {
                            FlushLine();
                            i = close;
                            continue;
                        }
                        if (tagLower == "<left>")
                        {
                            alignment = LineAlignment.Left;
                            i = close;
                            continue;
                        }
                        // Closing alignment tags are consumed but change nothing, since alignment
                        // already resets at the next line.
                        if (tagLower == "</left>")
                        {
                            i = close;
                            continue;
                        }
                        if (tagLower == "<right>")
                        {
                            alignment = LineAlignment.Right;
                            i = close;
                            continue;
                        }
                        if (tagLower == "</right>")
                        {
                            i = close;
                            continue;
                        }
                        if (tagLower.StartsWith("<c=") && tagLower.EndsWith(">"))
                        {
                            FlushBuffer();
                            // Strips the leading <c= and the trailing >, then any quotes. For
                            // example, <c="#ff8000"> gives #ff8000.
                            string colorStr = tag.Substring(3, tag.Length - 4).Trim('"', '\'');
                            colorStack.Push(currentColor);
                            // The previous colour is pushed even when the value is not recognised,
                            // in which case the current colour stays. This keeps every later </c>
                            // paired with its opening tag.
                            currentColor = StringToColor(colorStr, currentColor);
                            i = close;
                            continue;
                        }
                        if (tagLower.StartsWith("<tile") && tagLower.EndsWith(">"))
                        {
                            // A tile always ends the line before it and sits on a line of its own.
                            // A tag with no usable id adds nothing, but the line break still
                            // happens.
                            FlushLine();
                            if (TryParseTileTag(tag, out string tileId, out int offsetX))
                            {
                                lines.Add(new RawLine(LineAlignment.Center, new List<TextRun>(), new TileTag(tileId, offsetX)));
                            }
                            i = close;
                            continue;
                        }
                        if (tagLower == "</c>")
                        {
                            FlushBuffer();
                            // An unmatched </c> returns to the card's default text colour instead
                            // of failing.
                            currentColor = colorStack.Count > 0 ? colorStack.Pop() : defaultColor;
                            i = close;
                            continue;
                        }
                    }
                }

                // Any tag not recognised above reaches this point with i still on '<', so the
                // whole tag is kept as literal text, one character at a time.
                if (source[i] == '\n')
                {
                    FlushLine();
                    continue;
                }

                buffer += source[i];
            }

            // The last line is flushed even when it is empty, so empty text still produces one
            // blank line.
            FlushLine();
            return lines;
        }

        /// <summary>
        /// Greedy word wrap: words go onto the current line until the next one would pass maxWidth.
        /// A single word wider than maxWidth is never split and sits alone on an overlong line.
        /// </summary>
        private List<PresenterLine> WrapLine(RawLine rawLine, int maxWidth)
        {
            var result = new List<PresenterLine>();

            // A tile line is never wrapped. An unknown tile leaves a blank line one text line high
            // so that the vertical layout stays in place.
            if (rawLine.Tile.HasValue)
            {
                var tag = rawLine.Tile.Value;
                SpriteDefinition sprite = ResolveTile(tag.TileId);
                if (sprite != null)
                {
                    result.Add(new PresenterLine(
                        LineAlignment.Center,
                        new List<TextRun>(),
                        sprite.Width,
                        sprite.Height,
                        new TileRenderInfo(sprite, tag.OffsetX)));
                }
                else
                {
                    result.Add(new PresenterLine(LineAlignment.Center, new List<TextRun>(), 0, _lineHeight, null));
                }
                return result;
            }

            List<Token> tokens = TokenizeRuns(rawLine.Runs);
            // A raw line with no text still becomes one empty line of normal height, which keeps
            // blank lines in the output.
            if (tokens.Count == 0)
            {
                result.Add(new PresenterLine(rawLine.Alignment, new List<TextRun>(), 0, _lineHeight, null));
                return result;
            }

            var currentRuns = new List<TextRun>();
            float currentWidth = 0f;
            bool pendingSpace = false;

            void CommitLine()
            {
                result.Add(new PresenterLine(rawLine.Alignment, currentRuns.ToList(), (int)Math.Round(currentWidth), _lineHeight, null));
                currentRuns.Clear();
                currentWidth = 0f;
                pendingSpace = false;
            }

            // The space that joins two words takes the colour of the last space seen, so a
            // coloured gap is drawn in its own colour.
            Color lastSpaceColor = DefaultText;

            foreach (Token token in tokens)
            {
                // A run of spaces becomes one pending space. Spaces at the start of a line are
                // dropped, because one is only written between two words on the same line, and
                // spaces at the end are dropped too.
                if (token.IsSpace)
                {
                    pendingSpace = true;
                    lastSpaceColor = token.Color;
                    continue;
                }

                float wordWidth = MeasureTextWidth(token.Text);
                float spaceWidth = pendingSpace ? MeasureTextWidth(" ") : 0f;
                // The pending space counts toward the width only when the line already holds a
                // word, which matches the append step below.
                float projectedWidth = currentWidth + (currentRuns.Count > 0 ? spaceWidth : 0f) + wordWidth;

                // With maxWidth 0 this never wraps, and an empty line always takes its first word,
                // however wide it is.
                if (currentRuns.Count > 0 && maxWidth > 0 && projectedWidth > maxWidth)
                {
                    CommitLine();
                }

                // After a wrap the line is empty, so the space that came before the word is
                // dropped and the new line starts with the word itself.
                if (pendingSpace && currentRuns.Count > 0)
                {
                    AppendRunText(currentRuns, " ", lastSpaceColor);
                    currentWidth += MeasureTextWidth(" ");
                }

                AppendRunText(currentRuns, token.Text, token.Color);
                currentWidth += wordWidth;
                pendingSpace = false;
            }

            // Commits the last partial line. It also covers text made only of spaces, which would
            // otherwise produce no line at all.
            if (currentRuns.Count > 0 || result.Count == 0)
                CommitLine();

            return result;
        }

        /// <summary>
        /// Tries the id first as a sprite name, then as a numeric sprite id; if neither finds a
        /// match, it returns null.
        /// </summary>
        private SpriteDefinition ResolveTile(string tileId)
        {
            if (string.IsNullOrWhiteSpace(tileId))
                return null;

            if (_spriteLookup.TryGetValue(tileId, out SpriteDefinition sprite))
                return sprite;

            if (int.TryParse(tileId, out int id) && _spriteLookupById.TryGetValue(id, out SpriteDefinition sprById))
                return sprById;

            return null;
        }

        /// <summary>
        /// Reads quoted attribute values such as tile="grass" and offsetx="4". A missing or
        /// non-numeric offset leaves 0, and the tag counts as valid only when a non-blank tile id
        /// was found.
        /// </summary>
        private static bool TryParseTileTag(string tag, out string tileId, out int offsetX)
        {
            tileId = string.Empty;
            offsetX = 0;
            if (string.IsNullOrWhiteSpace(tag))
                return false;

            // Values must be in double quotes; an unquoted attribute value is not matched, so the
            // tag is treated as having no id.
            var tileMatch = System.Text.RegularExpressions.Regex.Match(tag, @"tile\s*=\s*""([^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (tileMatch.Success)
                tileId = tileMatch.Groups[1].Value.Trim();

            var offsetMatch = System.Text.RegularExpressions.Regex.Match(tag, @"offsetx\s*=\s*""([^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (offsetMatch.Success && int.TryParse(offsetMatch.Groups[1].Value.Trim(), out int parsed))
                offsetX = parsed;

            return !string.IsNullOrWhiteSpace(tileId);
        }

        /// <summary>
        /// Blends from the fade tint toward the base colour and then scales every channel, alpha
        /// included, by alpha. At 0.5, white becomes roughly (88, 80, 112) at half opacity; at 0
        /// the result is fully transparent.
        /// </summary>
        private static Color ApplyFadeColor(Color baseColor, float alpha)
        {
            float clamped = MathF.Min(1f, Math.Max(0f, alpha));
            return Color.Lerp(FadeTint, baseColor, clamped) * clamped;
        }

        /// <summary>
        /// Splits runs into tokens, one per space and one per longest stretch of non-space
        /// characters, each keeping its run's colour. Only the space character separates words, so
        /// tabs stay inside words.
        /// </summary>
        private static List<Token> TokenizeRuns(List<TextRun> runs)
        {
            var tokens = new List<Token>();
            foreach (TextRun run in runs)
            {
                if (string.IsNullOrEmpty(run.Text))
                    continue;

                int start = 0;
                while (start < run.Text.Length)
                {
                    // Each space becomes its own token; WrapLine later collapses runs of them.
                    if (run.Text[start] == ' ')
                    {
                        tokens.Add(new Token(" ", run.Color, true));
                        start++;
                        continue;
                    }

                    int end = start;
                    while (end < run.Text.Length && run.Text[end] != ' ')
                        end++;

                    string word = run.Text.Substring(start, end - start);
                    tokens.Add(new Token(word, run.Color, false));
                    start = end;
                }
            }

            return tokens;
        }

        /// <summary>
        /// Adds to the previous run when the colour matches, so "a", " " and "b" in one colour
        /// become the single run "a b" and are drawn in one call.
        /// </summary>
        private static void AppendRunText(List<TextRun> runs, string text, Color color)
        {
            if (string.IsNullOrEmpty(text))
                return;

            if (runs.Count > 0)
            {
                TextRun last = runs[runs.Count - 1];
                if (last.Color == color)
                {
                    runs[runs.Count - 1] = new TextRun(last.Text + text, color);
                    return;
                }
            }

            runs.Add(new TextRun(text, color));
        }

        /// <summary>
        /// A stretch of text drawn in one colour.
        /// </summary>
        private readonly record struct TextRun
        {
            public TextRun(string Text, Color Color)
            {
                this.Text = Text;
                this.Color = Color;
            }

            public string Text { get; init; }
            public Color Color { get; init; }

            public void Deconstruct(out string Text, out Color Color)
            {
                Text = this.Text;
                Color = this.Color;
            }
        }

        /// <summary>
        /// One finished display line. Width is the rounded pixel width of its runs, or the sprite
        /// width for a tile; Height is the line height or the sprite height. Tile is set only for
        /// tile lines, which carry no runs.
        /// </summary>
        private readonly record struct PresenterLine
        {
            public PresenterLine(LineAlignment Alignment, List<TextRun> Runs, int Width, int Height, TileRenderInfo? Tile)
            {
                this.Alignment = Alignment;
                this.Runs = Runs;
                this.Width = Width;
                this.Height = Height;
                this.Tile = Tile;
            }

            public LineAlignment Alignment { get; init; }
            public List<TextRun> Runs { get; init; }
            public int Width { get; init; }
            public int Height { get; init; }
            public TileRenderInfo? Tile { get; init; }

            public void Deconstruct(out LineAlignment Alignment, out List<TextRun> Runs, out int Width, out int Height, out TileRenderInfo? Tile)
            {
                Alignment = this.Alignment;
                Runs = this.Runs;
                Width = this.Width;
                Height = this.Height;
                Tile = this.Tile;
            }
        }

        /// <summary>
        /// One line straight from markup, before wrapping; Tile is set only for lines made from a
        /// tile tag.
        /// </summary>
        private readonly record struct RawLine
        {
            public RawLine(LineAlignment Alignment, List<TextRun> Runs, TileTag? Tile)
            {
                this.Alignment = Alignment;
                this.Runs = Runs;
                this.Tile = Tile;
            }

            public LineAlignment Alignment { get; init; }
            public List<TextRun> Runs { get; init; }
            public TileTag? Tile { get; init; }

            public void Deconstruct(out LineAlignment Alignment, out List<TextRun> Runs, out TileTag? Tile)
            {
                Alignment = this.Alignment;
                Runs = this.Runs;
                Tile = this.Tile;
            }
        }

        /// <summary>
        /// A word or a single space from a run, as fed to the wrapper.
        /// </summary>
        private readonly record struct Token
        {
            public Token(string Text, Color Color, bool IsSpace)
            {
                this.Text = Text;
                this.Color = Color;
                this.IsSpace = IsSpace;
            }

            public string Text { get; init; }
            public Color Color { get; init; }
            public bool IsSpace { get; init; }

            public void Deconstruct(out string Text, out Color Color, out bool IsSpace)
            {
                Text = this.Text;
                Color = this.Color;
                IsSpace = this.IsSpace;
            }
        }

        /// <summary>
        /// Tile id and horizontal offset as read from markup, before the sprite is looked up.
        /// </summary>
        private readonly record struct TileTag
        {
            public TileTag(string TileId, int OffsetX)
            {
                this.TileId = TileId;
                this.OffsetX = OffsetX;
            }

            public string TileId { get; init; }
            public int OffsetX { get; init; }

            public void Deconstruct(out string TileId, out int OffsetX)
            {
                TileId = this.TileId;
                OffsetX = this.OffsetX;
            }
        }

        /// <summary>
        /// A resolved sprite together with the pixel offset to add to its centred x position.
        /// </summary>
        private readonly record struct TileRenderInfo
        {
            public TileRenderInfo(SpriteDefinition Sprite, int OffsetX)
            {
                this.Sprite = Sprite;
                this.OffsetX = OffsetX;
            }

            public SpriteDefinition Sprite { get; init; }
            public int OffsetX { get; init; }

            public void Deconstruct(out SpriteDefinition Sprite, out int OffsetX)
            {
                Sprite = this.Sprite;
                OffsetX = this.OffsetX;
            }
        }

        /// <summary>
        /// Inactive is the only phase in which Update and Draw do nothing; FadeIn, Hold and FadeOut
        /// serve fade cards, and Scroll and ScrollWait serve scroll cards.
        /// </summary>
        private enum PresenterPhase
        {
            Inactive,
            FadeIn,
            Hold,
            FadeOut,
            Scroll,
            ScrollWait
        }

        /// <summary>
        /// Horizontal placement of a line within the padded width.
        /// </summary>
        private enum LineAlignment
        {
            Left,
            Center,
            Right
        }

        private const string StyleFade = "fade in-out";
        /// <summary>
        /// Style name that selects scrolling, compared after trimming and without regard to case.
        /// </summary>
        private const string StyleScroll = "scroll-up";
    }
}
