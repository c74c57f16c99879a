/*
 * Provides a draggable, scrollable editing panel that changes a character customization object in
 * place: glove and shoe colors, a list of idle face animations, an optional sad face animation,
 * and life and energy limits. BuildLayout computes every control rectangle from Bounds and the
 * scroll offset. HandleClick and Draw both call it, so for the same bounds and scroll the hit
 * areas match what is drawn. Update advances the two animation previews from frame durations,
 * HandleClick edits Data and the selection indices, and Draw renders the contents clipped to the
 * panel. Draw expects a SpriteBatch that has already been begun and leaves it begun.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.Graphics;

namespace Selvador.UI
{
    /// <summary>
    /// Draggable in-game panel for customizing Seymour's appearance and behavior.
    /// Renders on top of the game with a dimmed backdrop.
    /// </summary>
    public sealed class CharacterEditor
    {
        /// <summary>
        /// Texture stretched over rectangles and tinted to draw the panel background, button fills,
        /// outlines and color swatches.
        /// </summary>
        private readonly Texture2D _pixel;
        /// <summary>
        /// Sheet that every sprite SourceRect indexes into; all sprites drawn in the previews and
        /// the life tile preview come from it.
        /// </summary>
        private readonly Texture2D _tileset;
        /// <summary>
        /// May be null; DrawText then draws nothing, and the panel still renders its boxes without
        /// any text.
        /// </summary>
        private readonly Selvador.Graphics.BitmapFont _bitmapFont;
        /// <summary>
        /// Optional name-to-sprite table, used only for the faint body underlay in previews and for
        /// the life tile preview; when it is null both are skipped.
        /// </summary>
        private readonly Dictionary<string, SpriteDefinition> _spriteLookup;
        /// <summary>
        /// Single rasterizer with scissor testing on, held for the editor's lifetime and passed to
        /// the clipped Begin in Draw so that content outside Bounds is cut off.
        /// </summary>
        private readonly RasterizerState _clipRasterizer = new RasterizerState { ScissorTestEnable = true };

        /// <summary>
        /// Set when a press lands in the header strip and cleared on release; while it is set,
        /// HandleDrag moves the panel and reports the input as consumed.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Cursor position relative to the panel's top-left at the moment of grabbing, so the panel
        /// keeps the grab point under the cursor instead of snapping its corner to it.
        /// </summary>
        private Point _dragOffset;

        /// <summary>
        /// Index into Data.IdleFaceAnimations; the constructor and the remove guard in HandleClick
        /// keep that list from becoming empty.
        /// </summary>
        private int _selectedAnimIndex;
        /// <summary>
        /// Frame shown in the edit controls; while the preview plays, Update overwrites it with the
        /// preview frame so the controls follow playback.
        /// </summary>
        private int _selectedFrameIndex;
        /// <summary>
        /// Frame currently shown in the idle preview.
        /// </summary>
        private int _previewFrameIndex;
        /// <summary>
        /// Milliseconds accumulated toward the current preview frame's TimeMs; time left over after
        /// a frame change carries into the next frame.
        /// </summary>
        private float _previewElapsedMs;
        /// <summary>
        /// When true, Update stops advancing the idle preview and the preview step buttons become
        /// usable.
        /// </summary>
        private bool _previewPaused;

        /// <summary>
        /// These four fields play the same roles as the idle selection and preview fields above,
        /// but for Data.SadFaceAnimation.
        /// </summary>
        private int _sadSelectedFrameIndex;
        private int _sadPreviewFrameIndex;
        private float _sadPreviewElapsedMs;
        private bool _sadPreviewPaused;

        /// <summary>
        /// Zero or negative vertical shift added to every layout row; a more negative value moves
        /// the content further up.
        /// </summary>
        private int _scrollOffset;
        /// <summary>
        /// Pixels moved per wheel event; Scroll uses only the sign of the delta, not its size.
        /// </summary>
        private const int ScrollStep = 20;

        /// <summary>
        /// Setting this moves or resizes the whole panel, because the layout is rebuilt from it on
        /// every click and every draw.
        /// </summary>
        public Rectangle Bounds { get; set; }
        /// <summary>
        /// Edited in place by HandleClick; the object passed to the constructor is the one changed,
        /// unless null was passed and a new one was created.
        /// </summary>
        public CharacterCustomizationData Data { get; private set; }

        /// <summary>
        /// Stores the rendering resources and bounds, swaps in a new customization object for null
        /// data, and adds one idle animation if there is none, so selection index 0 refers to a
        /// real entry. spriteLookup may be omitted; the previews then skip the body underlay and
        /// the life tile image.
        /// </summary>
        public CharacterEditor(
            Texture2D pixel,
            Texture2D tileset,
            BitmapFont bitmapFont,
            Rectangle bounds,
            CharacterCustomizationData data,
            Dictionary<string, SpriteDefinition> spriteLookup = null)
        {
            _pixel = pixel;
            _tileset = tileset;
            _bitmapFont = bitmapFont;
            _spriteLookup = spriteLookup;
            Bounds = bounds;
            // Data is assigned only here, so after construction it is never null.
            Data = data ?? new();

            // At least one default animation
            if (Data.IdleFaceAnimations.Count == 0)
            {
                // Without this the idle section would have nothing to select and its counter would
                // read Anim 1/0.
                Data.IdleFaceAnimations.Add(CreateDefaultIdleFaceAnimation());
            }
        }

        /// <summary>
        /// True for any point inside the panel rectangle, header included, whatever the scroll
        /// offset.
        /// </summary>
        public bool Contains(Point pos) => Bounds.Contains(pos);

        /// <summary>
        /// Returns true whenever the input was used for dragging: on the press that grabs the
        /// header, on every call while the button is held, and once on release. Call it each frame;
        /// justPressed should be true only on the frame the button went down. Example: with the
        /// panel at (100,50), a press at (130,60) gives offset (30,10), and moving to (200,100)
        /// places the panel at (170,90).
        /// </summary>
        public bool HandleDrag(Point pos, bool leftDown, bool justPressed)
        {
            // The header strip is fixed to the top of Bounds and ignores scrolling, so the panel
            // can be grabbed however far its content is scrolled.
            var header = GetHeaderRect();
            if (justPressed && header.Contains(pos))
            {
                _dragging = true;
                _dragOffset = new Point(pos.X - Bounds.X, pos.Y - Bounds.Y);
                return true;
            }

            if (_dragging)
            {
                // Releasing ends the drag but still returns true for that frame.
                if (!leftDown)
                {
                    _dragging = false;
                    return true;
                }

                // Subtracting the stored offset keeps the grab point under the cursor; width and
                // height are left unchanged.
                int newX = pos.X - _dragOffset.X;
                int newY = pos.Y - _dragOffset.Y;
                Bounds = new Rectangle(newX, newY, Bounds.Width, Bounds.Height);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Positive wheelDelta moves the offset up toward 0 and negative moves it down by
        /// ScrollStep. Example: offset -40 with a positive delta becomes -20, and at -2000 a
        /// further negative delta stays at -2000.
        /// </summary>
        public void Scroll(int wheelDelta)
        {
            if (wheelDelta > 0)
            {
                // Min(0, ...) stops scrolling past the top of the content.
                _scrollOffset = Math.Min(0, _scrollOffset + ScrollStep);
            }
            else if (wheelDelta < 0)
            {
                _scrollOffset -= ScrollStep;
            }

            // Clamp scroll - rough estimate based on number of frames
            int maxScroll = -2000;
            // The lower bound is a constant; no content height is measured here.
            _scrollOffset = Math.Clamp(_scrollOffset, maxScroll, 0);
        }

        /// <summary>
        /// Advances both previews by the elapsed game time; call it once per frame before Draw so
        /// the frames shown are current. A paused preview or one whose animation has no frames is
        /// left untouched.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Update preview animations
            if (Data.IdleFaceAnimations.Count > 0 && _selectedAnimIndex < Data.IdleFaceAnimations.Count && !_previewPaused)
            {
                var anim = Data.IdleFaceAnimations[_selectedAnimIndex];
                // An animation with no frames is skipped, and the preview indices keep their
                // values.
                if (anim.Frames.Count > 0)
                {
                    // The clamp keeps the index valid if the list now has fewer frames; for
                    // example, index 4 on a three-frame list becomes 2.
                    _previewFrameIndex = Math.Clamp(_previewFrameIndex, 0, anim.Frames.Count - 1);
                    var frame = anim.Frames[_previewFrameIndex];
                    
                    // A frame with TimeMs of zero or less holds the preview on that frame;
                    // skipping accumulation for it also keeps the loop below from running forever.
                    if (frame.TimeMs > 0)
                    {
                        _previewElapsedMs += (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                        // The loop consumes as many whole frame durations as fit, so a long frame
                        // time skips frames instead of slowing playback. Example: three 200 ms
                        // frames at index 0 with 450 ms accumulated advance to index 2 with 50 ms
                        // left over.
                        while (_previewElapsedMs >= frame.TimeMs)
                        {
                            _previewElapsedMs -= frame.TimeMs;
                            _previewFrameIndex++;
                            // Playback loops from the last frame back to the first.
                            if (_previewFrameIndex >= anim.Frames.Count)
                                _previewFrameIndex = 0;
                            frame = anim.Frames[_previewFrameIndex];
                            // Landing on a frame with no positive duration stops advancing there
                            // and discards the remaining time; later calls stay on that frame
                            // because the TimeMs check above fails.
                            if (frame.TimeMs <= 0)
                            {
                                _previewElapsedMs = 0f;
                                break;
                            }
                        }
                    }
                    // While playing, the edit controls track the preview, so edits made during
                    // playback apply to whichever frame was last shown.
                    _selectedFrameIndex = _previewFrameIndex;
                }
            }

            // Update sad animation preview
            if (Data.SadFaceAnimation != null && !_sadPreviewPaused)
            {
                // The sad preview steps the same way as the idle preview; sad frames can be
                // lowered to 0 ms through the editor, so the case that holds on a zero-length
                // frame can occur here.
                var anim = Data.SadFaceAnimation;
                if (anim.Frames.Count > 0)
                {
                    _sadPreviewFrameIndex = Math.Clamp(_sadPreviewFrameIndex, 0, anim.Frames.Count - 1);
                    var frame = anim.Frames[_sadPreviewFrameIndex];
                    
                    if (frame.TimeMs > 0)
                    {
                        _sadPreviewElapsedMs += (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                        while (_sadPreviewElapsedMs >= frame.TimeMs)
                        {
                            _sadPreviewElapsedMs -= frame.TimeMs;
                            _sadPreviewFrameIndex++;
                            if (_sadPreviewFrameIndex >= anim.Frames.Count)
                                _sadPreviewFrameIndex = 0;
                            frame = anim.Frames[_sadPreviewFrameIndex];
                            if (frame.TimeMs <= 0)
                            {
                                _sadPreviewElapsedMs = 0f;
                                break;
                            }
                        }
                    }
                    // Keeps the sad edit selection in step with its preview, as for the idle
                    // animation.
                    _sadSelectedFrameIndex = _sadPreviewFrameIndex;
                }
            }
        }

        /// <summary>
        /// Handles one press: only the frame where the button went down counts, and only inside
        /// Bounds. Controls are tested in a fixed order and the first rectangle containing the
        /// point wins; it changes Data or the selection state and returns true, while false means
        /// no control was hit. paletteSprite, when not null, supplies every Use button and the
        /// sprite of newly added frames.
        /// </summary>
        public bool HandleClick(Point pos, bool justPressed, TryGetSpriteById tryGetSprite, SpriteDefinition paletteSprite)
        {
            // Held buttons and releases are ignored, so one press makes at most one change.
            if (!justPressed) return false;
            // Drawing is clipped to Bounds, so rejecting points outside it also keeps rows
            // scrolled out of view from being clicked.
            if (!Bounds.Contains(pos)) return false;

            // Rebuilt from the current Bounds and scroll offset, so hit areas match the positions
            // Draw uses.
            var layout = BuildLayout();

            // Color control buttons
            if (layout.GloveDarkR_Minus.Contains(pos)) { Data.GloveColorDark.R = (byte)Math.Max(0, Data.GloveColorDark.R - 5); return true; }
            // Each color button steps one channel by 5 and saturates at 0 and 255: R of 253 plus 5
            // gives 258, clamped to 255, and R of 3 minus 5 gives -2, clamped to 0.
            if (layout.GloveDarkR_Plus.Contains(pos)) { Data.GloveColorDark.R = (byte)Math.Min(255, Data.GloveColorDark.R + 5); return true; }
            if (layout.GloveDarkG_Minus.Contains(pos)) { Data.GloveColorDark.G = (byte)Math.Max(0, Data.GloveColorDark.G - 5); return true; }
            if (layout.GloveDarkG_Plus.Contains(pos)) { Data.GloveColorDark.G = (byte)Math.Min(255, Data.GloveColorDark.G + 5); return true; }
            if (layout.GloveDarkB_Minus.Contains(pos)) { Data.GloveColorDark.B = (byte)Math.Max(0, Data.GloveColorDark.B - 5); return true; }
            if (layout.GloveDarkB_Plus.Contains(pos)) { Data.GloveColorDark.B = (byte)Math.Min(255, Data.GloveColorDark.B + 5); return true; }
            
            if (layout.GloveLightR_Minus.Contains(pos)) { Data.GloveColorLight.R = (byte)Math.Max(0, Data.GloveColorLight.R - 5); return true; }
            if (layout.GloveLightR_Plus.Contains(pos)) { Data.GloveColorLight.R = (byte)Math.Min(255, Data.GloveColorLight.R + 5); return true; }
            if (layout.GloveLightG_Minus.Contains(pos)) { Data.GloveColorLight.G = (byte)Math.Max(0, Data.GloveColorLight.G - 5); return true; }
            if (layout.GloveLightG_Plus.Contains(pos)) { Data.GloveColorLight.G = (byte)Math.Min(255, Data.GloveColorLight.G + 5); return true; }
            if (layout.GloveLightB_Minus.Contains(pos)) { Data.GloveColorLight.B = (byte)Math.Max(0, Data.GloveColorLight.B - 5); return true; }
            if (layout.GloveLightB_Plus.Contains(pos)) { Data.GloveColorLight.B = (byte)Math.Min(255, Data.GloveColorLight.B + 5); return true; }
            
            if (layout.ShoeDarkR_Minus.Contains(pos)) { Data.ShoeColorDark.R = (byte)Math.Max(0, Data.ShoeColorDark.R - 5); return true; }
            if (layout.ShoeDarkR_Plus.Contains(pos)) { Data.ShoeColorDark.R = (byte)Math.Min(255, Data.ShoeColorDark.R + 5); return true; }
            if (layout.ShoeDarkG_Minus.Contains(pos)) { Data.ShoeColorDark.G = (byte)Math.Max(0, Data.ShoeColorDark.G - 5); return true; }
            if (layout.ShoeDarkG_Plus.Contains(pos)) { Data.ShoeColorDark.G = (byte)Math.Min(255, Data.ShoeColorDark.G + 5); return true; }
            if (layout.ShoeDarkB_Minus.Contains(pos)) { Data.ShoeColorDark.B = (byte)Math.Max(0, Data.ShoeColorDark.B - 5); return true; }
            if (layout.ShoeDarkB_Plus.Contains(pos)) { Data.ShoeColorDark.B = (byte)Math.Min(255, Data.ShoeColorDark.B + 5); return true; }
            
            if (layout.ShoeLightR_Minus.Contains(pos)) { Data.ShoeColorLight.R = (byte)Math.Max(0, Data.ShoeColorLight.R - 5); return true; }
            if (layout.ShoeLightR_Plus.Contains(pos)) { Data.ShoeColorLight.R = (byte)Math.Min(255, Data.ShoeColorLight.R + 5); return true; }
            if (layout.ShoeLightG_Minus.Contains(pos)) { Data.ShoeColorLight.G = (byte)Math.Max(0, Data.ShoeColorLight.G - 5); return true; }
            if (layout.ShoeLightG_Plus.Contains(pos)) { Data.ShoeColorLight.G = (byte)Math.Min(255, Data.ShoeColorLight.G + 5); return true; }
            if (layout.ShoeLightB_Minus.Contains(pos)) { Data.ShoeColorLight.B = (byte)Math.Max(0, Data.ShoeColorLight.B - 5); return true; }
            if (layout.ShoeLightB_Plus.Contains(pos)) { Data.ShoeColorLight.B = (byte)Math.Min(255, Data.ShoeColorLight.B + 5); return true; }
            
            // Replaces all four colors at once with fixed default values.
            if (layout.ResetColors.Contains(pos))
            {
                Data.GloveColorDark = new ColorData { R = 157, G = 163, B = 0 };
                Data.GloveColorLight = new ColorData { R = 195, G = 207, B = 0 };
                Data.ShoeColorDark = new ColorData { R = 0, G = 157, B = 115 };
                Data.ShoeColorLight = new ColorData { R = 0, G = 207, B = 151 };
                return true;
            }

            // Idle face animation controls
            if (layout.AnimPrev.Contains(pos)) { _selectedAnimIndex = CycleIndex(_selectedAnimIndex, Data.IdleFaceAnimations.Count, -1); _selectedFrameIndex = 0; _previewFrameIndex = 0; _previewElapsedMs = 0f; return true; }
            // Switching animations wraps around the list and restarts the preview at frame 0; the
            // paused state is kept.
            if (layout.AnimNext.Contains(pos)) { _selectedAnimIndex = CycleIndex(_selectedAnimIndex, Data.IdleFaceAnimations.Count, 1); _selectedFrameIndex = 0; _previewFrameIndex = 0; _previewElapsedMs = 0f; return true; }
            // A new animation is appended with one default frame and becomes the selection.
            if (layout.AnimAdd.Contains(pos)) { Data.IdleFaceAnimations.Add(CreateDefaultIdleFaceAnimation()); _selectedAnimIndex = Data.IdleFaceAnimations.Count - 1; _selectedFrameIndex = 0; _previewFrameIndex = 0; _previewElapsedMs = 0f; return true; }
            // Removing is refused while only one animation remains, so the list never empties
            // here. Example: with three animations and index 2 selected, two remain and the clamp
            // moves the selection to index 1.
            if (layout.AnimRemove.Contains(pos) && Data.IdleFaceAnimations.Count > 1)
            {
                Data.IdleFaceAnimations.RemoveAt(_selectedAnimIndex);
                _selectedAnimIndex = Math.Clamp(_selectedAnimIndex, 0, Data.IdleFaceAnimations.Count - 1);
                _selectedFrameIndex = 0;
                _previewFrameIndex = 0;
                _previewElapsedMs = 0f;
                return true;
            }

            // Per-animation controls run only when the selection index points into the list.
            if (Data.IdleFaceAnimations.Count > 0 && _selectedAnimIndex < Data.IdleFaceAnimations.Count)
            {
                var anim = Data.IdleFaceAnimations[_selectedAnimIndex];
                
                // These buttons keep Occurrence within 1 to 100.
                if (layout.OccurrenceMinus.Contains(pos)) { anim.Occurrence = Math.Max(1, anim.Occurrence - 1); return true; }
                if (layout.OccurrencePlus.Contains(pos)) { anim.Occurrence = Math.Min(100, anim.Occurrence + 1); return true; }

                // Frame stepping moves the edit selection and the preview together and restarts
                // the frame's timer.
                if (layout.FramePrev.Contains(pos)) { _selectedFrameIndex = CycleIndex(_selectedFrameIndex, anim.Frames.Count, -1); _previewFrameIndex = _selectedFrameIndex; _previewElapsedMs = 0f; return true; }
                if (layout.FrameNext.Contains(pos)) { _selectedFrameIndex = CycleIndex(_selectedFrameIndex, anim.Frames.Count, 1); _previewFrameIndex = _selectedFrameIndex; _previewElapsedMs = 0f; return true; }
                // New frames take the palette sprite's Id, or 0 when no palette sprite is given,
                // and are selected at once.
                if (layout.FrameAdd.Contains(pos)) { anim.Frames.Add(CreateDefaultIdleFaceFrame(paletteSprite?.Id ?? 0)); _selectedFrameIndex = anim.Frames.Count - 1; _previewFrameIndex = _selectedFrameIndex; _previewElapsedMs = 0f; return true; }
                // An idle animation's last frame cannot be removed; sad animation frames, handled
                // below, can.
                if (layout.FrameRemove.Contains(pos) && anim.Frames.Count > 1)
                {
                    anim.Frames.RemoveAt(_selectedFrameIndex);
                    _selectedFrameIndex = Math.Clamp(_selectedFrameIndex, 0, anim.Frames.Count - 1);
                    _previewFrameIndex = _selectedFrameIndex;
                    _previewElapsedMs = 0f;
                    return true;
                }

                if (anim.Frames.Count > 0 && _selectedFrameIndex < anim.Frames.Count)
                {
                    // Frame edits act on the selected frame, which during playback is the frame
                    // the preview last showed.
                    var frame = anim.Frames[_selectedFrameIndex];
                    // Use copies only the sprite Id; the frame's offsets and duration stay as they
                    // were.
                    if (layout.UsePalette.Contains(pos) && paletteSprite != null) { frame.SpriteId = paletteSprite.Id; return true; }
                    // Offsets step by one pixel and are added to the preview box center in
                    // DrawAnimationPreview.
                    if (layout.FrameXMinus.Contains(pos)) { frame.X -= 1f; return true; }
                    if (layout.FrameXPlus.Contains(pos)) { frame.X += 1f; return true; }
                    if (layout.FrameYMinus.Contains(pos)) { frame.Y -= 1f; return true; }
                    if (layout.FrameYPlus.Contains(pos)) { frame.Y += 1f; return true; }
                    // Idle durations step by 10 ms with a floor of 10 and no ceiling, so these
                    // buttons never leave an idle frame at zero duration.
                    if (layout.FrameTimeMinus.Contains(pos)) { frame.TimeMs = Math.Max(10, frame.TimeMs - 10); return true; }
                    if (layout.FrameTimePlus.Contains(pos)) { frame.TimeMs += 10; return true; }
                }

                // Pausing copies the playing frame into the edit selection, so the controls act on
                // the frame being viewed.
                if (layout.PreviewPause.Contains(pos)) { _previewPaused = true; _selectedFrameIndex = _previewFrameIndex; return true; }
                if (layout.PreviewPlay.Contains(pos)) { _previewPaused = false; return true; }
                // Preview stepping works only while paused; while playing, these clicks fall
                // through and return false unless another control matches.
                if (layout.PreviewPrev.Contains(pos) && _previewPaused) { _previewFrameIndex = CycleIndex(_previewFrameIndex, anim.Frames.Count, -1); _selectedFrameIndex = _previewFrameIndex; _previewElapsedMs = 0f; return true; }
                if (layout.PreviewNext.Contains(pos) && _previewPaused) { _previewFrameIndex = CycleIndex(_previewFrameIndex, anim.Frames.Count, 1); _selectedFrameIndex = _previewFrameIndex; _previewElapsedMs = 0f; return true; }
            }

            // Sad face animation controls
            if (layout.CreateSadAnim.Contains(pos) && Data.SadFaceAnimation == null) { Data.SadFaceAnimation = CreateDefaultIdleFaceAnimation(); Data.SadFaceAnimation.Id = "sad_face"; _sadSelectedFrameIndex = 0; _sadPreviewFrameIndex = 0; return true; }
            // Create and delete share one rectangle: with no sad animation the create test above
            // matches first, otherwise this delete test does, so the button toggles. The created
            // animation is a default idle animation with its Id replaced.
            if (layout.DeleteSadAnim.Contains(pos)) { Data.SadFaceAnimation = null; _sadSelectedFrameIndex = 0; _sadPreviewFrameIndex = 0; return true; }

            if (Data.SadFaceAnimation != null)
            {
                var anim = Data.SadFaceAnimation;
                if (layout.SadFramePrev.Contains(pos)) { _sadSelectedFrameIndex = CycleIndex(_sadSelectedFrameIndex, anim.Frames.Count, -1); _sadPreviewFrameIndex = _sadSelectedFrameIndex; _sadPreviewElapsedMs = 0f; return true; }
                if (layout.SadFrameNext.Contains(pos)) { _sadSelectedFrameIndex = CycleIndex(_sadSelectedFrameIndex, anim.Frames.Count, 1); _sadPreviewFrameIndex = _sadSelectedFrameIndex; _sadPreviewElapsedMs = 0f; return true; }
                if (layout.SadFrameAdd.Contains(pos)) { anim.Frames.Add(CreateDefaultIdleFaceFrame(paletteSprite?.Id ?? 0)); _sadSelectedFrameIndex = anim.Frames.Count - 1; _sadPreviewFrameIndex = _sadSelectedFrameIndex; return true; }
                // Sad frames can be removed down to none; the selection then rests at 0, and the
                // frame-specific controls below are skipped because the count check fails.
                if (layout.SadFrameRemove.Contains(pos) && anim.Frames.Count > 0)
                {
                    anim.Frames.RemoveAt(_sadSelectedFrameIndex);
                    if (_sadSelectedFrameIndex >= anim.Frames.Count)
                        _sadSelectedFrameIndex = Math.Max(0, anim.Frames.Count - 1);
                    _sadPreviewFrameIndex = _sadSelectedFrameIndex;
                    return true;
                }

                if (anim.Frames.Count > 0 && _sadSelectedFrameIndex < anim.Frames.Count)
                {
                    var frame = anim.Frames[_sadSelectedFrameIndex];
                    if (layout.SadUsePalette.Contains(pos) && paletteSprite != null) { frame.SpriteId = paletteSprite.Id; return true; }
                    if (layout.SadFrameXMinus.Contains(pos)) { frame.X -= 1f; return true; }
                    if (layout.SadFrameXPlus.Contains(pos)) { frame.X += 1f; return true; }
                    if (layout.SadFrameYMinus.Contains(pos)) { frame.Y -= 1f; return true; }
                    if (layout.SadFrameYPlus.Contains(pos)) { frame.Y += 1f; return true; }
                    // Sad durations can reach 0 ms, which holds the sad preview on that frame in
                    // Update.
                    if (layout.SadFrameTimeMinus.Contains(pos)) { frame.TimeMs = Math.Max(0, frame.TimeMs - 10); return true; }
                    if (layout.SadFrameTimePlus.Contains(pos)) { frame.TimeMs += 10; return true; }
                }

                // Pause, play and step behave as for the idle preview.
                if (layout.SadPreviewPause.Contains(pos)) { _sadPreviewPaused = true; _sadSelectedFrameIndex = _sadPreviewFrameIndex; return true; }
                if (layout.SadPreviewPlay.Contains(pos)) { _sadPreviewPaused = false; return true; }
                if (layout.SadPreviewPrev.Contains(pos) && _sadPreviewPaused) { _sadPreviewFrameIndex = CycleIndex(_sadPreviewFrameIndex, anim.Frames.Count, -1); _sadSelectedFrameIndex = _sadPreviewFrameIndex; _sadPreviewElapsedMs = 0f; return true; }
                if (layout.SadPreviewNext.Contains(pos) && _sadPreviewPaused) { _sadPreviewFrameIndex = CycleIndex(_sadPreviewFrameIndex, anim.Frames.Count, 1); _sadSelectedFrameIndex = _sadPreviewFrameIndex; _sadPreviewElapsedMs = 0f; return true; }
            }

            // Lives & Energy controls
            if (layout.LifeTileUsePalette.Contains(pos) && paletteSprite != null) { Data.LifeTileSpriteName = paletteSprite.Name; return true; }
            // The life tile test above stores the palette sprite's name rather than its Id,
            // matching the name-keyed lookup Draw uses for its preview. Max lives stays within 1
            // to 100.
            if (layout.MaxLivesMinus.Contains(pos)) { Data.MaxLives = Math.Max(1, Data.MaxLives - 1); return true; }
            if (layout.MaxLivesPlus.Contains(pos)) { Data.MaxLives = Math.Min(100, Data.MaxLives + 1); return true; }
            // Max energy moves in steps of 5 within 1 to 100: 3 minus 5 gives -2, raised to 1, and
            // 98 plus 5 gives 103, lowered to 100.
            if (layout.MaxEnergyMinus.Contains(pos)) { Data.MaxEnergy = Math.Max(1f, Data.MaxEnergy - 5f); return true; }
            if (layout.MaxEnergyPlus.Contains(pos)) { Data.MaxEnergy = Math.Min(100f, Data.MaxEnergy + 5f); return true; }

            return false;
        }

        /// <summary>
        /// Must be called between Begin and End on spriteBatch. It draws the backdrop in the
        /// caller's batch, ends it, and begins a clipped batch for the contents. It then ends that
        /// batch and begins again with the saved rasterizer state. tryGetSprite resolves frame
        /// sprite Ids for the previews.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, TryGetSpriteById tryGetSprite)
        {
            // Same layout that HandleClick builds for the current Bounds and scroll offset.
            var layout = BuildLayout();

            // Background
            spriteBatch.Draw(_pixel, Bounds, Color.Black * 0.8f);
            // The background and outline go into the caller's batch before clipping starts, so
            // they are not clipped.
            DrawRectOutline(spriteBatch, Bounds, Color.White * 0.6f);

            // Setup scissor rect for clipping
            var device = spriteBatch.GraphicsDevice;
            // Saved so the device can be put back after the clipped pass; only the scissor
            // rectangle and rasterizer state are restored, while the reopened batch uses the fixed
            // sort, blend and sampler settings below.
            var previousScissorRect = device.ScissorRectangle;
            var previousRasterizerState = device.RasterizerState;
            
            // Ending the batch first flushes already queued sprites under the old clip before the
            // scissor rectangle changes.
            spriteBatch.End();
            var clipRasterizer = _clipRasterizer;
            // Clips to the panel; when the content is scrolled, rows beyond its top or bottom edge
            // are cut off.
            device.ScissorRectangle = Bounds;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, 
                null, clipRasterizer, null, null);

            // Title
            DrawLabel(spriteBatch, layout.Title, "Character Editor");

            // Color Controls Section
            DrawLabel(spriteBatch, layout.ColorSectionHeader, "Colors");

            // Glove Dark
            DrawLabel(spriteBatch, layout.GloveDarkLabel, $"Glove Dark: #{Data.GloveColorDark.R:X2}{Data.GloveColorDark.G:X2}{Data.GloveColorDark.B:X2}");
            // The label above prints each channel as two uppercase hex digits, so R=255, G=0, B=10
            // reads #FF000A; each button pair beside it steps one channel as HandleClick does.
            DrawButton(spriteBatch, layout.GloveDarkR_Minus, "R-");
            DrawButton(spriteBatch, layout.GloveDarkR_Plus, "R+");
            DrawButton(spriteBatch, layout.GloveDarkG_Minus, "G-");
            DrawButton(spriteBatch, layout.GloveDarkG_Plus, "G+");
            DrawButton(spriteBatch, layout.GloveDarkB_Minus, "B-");
            DrawButton(spriteBatch, layout.GloveDarkB_Plus, "B+");
            DrawColorPreview(spriteBatch, layout.GloveDarkPreview, Data.GloveColorDark);

            // Glove Light
            DrawLabel(spriteBatch, layout.GloveLightLabel, $"Glove Light: #{Data.GloveColorLight.R:X2}{Data.GloveColorLight.G:X2}{Data.GloveColorLight.B:X2}");
            DrawButton(spriteBatch, layout.GloveLightR_Minus, "R-");
            DrawButton(spriteBatch, layout.GloveLightR_Plus, "R+");
            DrawButton(spriteBatch, layout.GloveLightG_Minus, "G-");
            DrawButton(spriteBatch, layout.GloveLightG_Plus, "G+");
            DrawButton(spriteBatch, layout.GloveLightB_Minus, "B-");
            DrawButton(spriteBatch, layout.GloveLightB_Plus, "B+");
            DrawColorPreview(spriteBatch, layout.GloveLightPreview, Data.GloveColorLight);

            // Shoe Dark
            DrawLabel(spriteBatch, layout.ShoeDarkLabel, $"Shoe Dark: #{Data.ShoeColorDark.R:X2}{Data.ShoeColorDark.G:X2}{Data.ShoeColorDark.B:X2}");
            DrawButton(spriteBatch, layout.ShoeDarkR_Minus, "R-");
            DrawButton(spriteBatch, layout.ShoeDarkR_Plus, "R+");
            DrawButton(spriteBatch, layout.ShoeDarkG_Minus, "G-");
            DrawButton(spriteBatch, layout.ShoeDarkG_Plus, "G+");
            DrawButton(spriteBatch, layout.ShoeDarkB_Minus, "B-");
            DrawButton(spriteBatch, layout.ShoeDarkB_Plus, "B+");
            DrawColorPreview(spriteBatch, layout.ShoeDarkPreview, Data.ShoeColorDark);

            // Shoe Light
            DrawLabel(spriteBatch, layout.ShoeLightLabel, $"Shoe Light: #{Data.ShoeColorLight.R:X2}{Data.ShoeColorLight.G:X2}{Data.ShoeColorLight.B:X2}");
            DrawButton(spriteBatch, layout.ShoeLightR_Minus, "R-");
            DrawButton(spriteBatch, layout.ShoeLightR_Plus, "R+");
            DrawButton(spriteBatch, layout.ShoeLightG_Minus, "G-");
            DrawButton(spriteBatch, layout.ShoeLightG_Plus, "G+");
            DrawButton(spriteBatch, layout.ShoeLightB_Minus, "B-");
            DrawButton(spriteBatch, layout.ShoeLightB_Plus, "B+");
            DrawColorPreview(spriteBatch, layout.ShoeLightPreview, Data.ShoeColorLight);

            DrawButton(spriteBatch, layout.ResetColors, "Reset Colors");

            // Idle Face Animations
            DrawLabel(spriteBatch, layout.IdleFaceHeader, "Idle Face Animations");
            // Shown one-based, so index 0 of 3 reads Anim 1/3.
            DrawLabel(spriteBatch, layout.AnimLabel, $"Anim {_selectedAnimIndex + 1}/{Data.IdleFaceAnimations.Count}");
            DrawButton(spriteBatch, layout.AnimPrev, "<");
            DrawButton(spriteBatch, layout.AnimNext, ">");
            DrawButton(spriteBatch, layout.AnimAdd, "+");
            DrawButton(spriteBatch, layout.AnimRemove, "-");

            // Same guard as in HandleClick, so only controls that a click can reach are drawn.
            if (Data.IdleFaceAnimations.Count > 0 && _selectedAnimIndex < Data.IdleFaceAnimations.Count)
            {
                var anim = Data.IdleFaceAnimations[_selectedAnimIndex];
                DrawLabel(spriteBatch, layout.OccurrenceLabel, $"Occurrence: {anim.Occurrence}");
                DrawButton(spriteBatch, layout.OccurrenceMinus, "-");
                DrawButton(spriteBatch, layout.OccurrencePlus, "+");

                // Uses the edit selection, which during playback follows the preview.
                DrawLabel(spriteBatch, layout.FrameLabel, $"Frame {_selectedFrameIndex + 1}/{anim.Frames.Count}");
                DrawButton(spriteBatch, layout.FramePrev, "<");
                DrawButton(spriteBatch, layout.FrameNext, ">");
                DrawButton(spriteBatch, layout.FrameAdd, "+");
                DrawButton(spriteBatch, layout.FrameRemove, "-");

                // Frame-specific controls are drawn only when the selection points at a real
                // frame, matching the click guard.
                if (anim.Frames.Count > 0 && _selectedFrameIndex < anim.Frames.Count)
                {
                    var frame = anim.Frames[_selectedFrameIndex];
                    DrawLabel(spriteBatch, layout.FrameInfoLabel, $"Sprite: {frame.SpriteId}");
                    DrawButton(spriteBatch, layout.UsePalette, "Use");
                    DrawLabel(spriteBatch, layout.FrameXLabel, $"X: {frame.X:F0}");
                    DrawButton(spriteBatch, layout.FrameXMinus, "X-");
                    DrawButton(spriteBatch, layout.FrameXPlus, "X+");
                    DrawLabel(spriteBatch, layout.FrameYLabel, $"Y: {frame.Y:F0}");
                    DrawButton(spriteBatch, layout.FrameYMinus, "Y-");
                    DrawButton(spriteBatch, layout.FrameYPlus, "Y+");
                    DrawLabel(spriteBatch, layout.FrameTimeLabel, $"Time: {frame.TimeMs}ms");
                    DrawButton(spriteBatch, layout.FrameTimeMinus, "-");
                    DrawButton(spriteBatch, layout.FrameTimePlus, "+");
                }

                DrawLabel(spriteBatch, layout.PreviewLabel, "Preview");
                DrawAnimationPreview(spriteBatch, layout.PreviewRect, anim, _previewFrameIndex, tryGetSprite);
                if (_previewPaused)
                {
                    DrawLabel(spriteBatch, layout.PreviewFrameInfo, $"Frame {_previewFrameIndex + 1}/{anim.Frames.Count}");
                }
                // The pause button is highlighted while playing; play and the step buttons are
                // drawn disabled until paused, matching the paused-only stepping in HandleClick.
                DrawButton(spriteBatch, layout.PreviewPause, "II", !_previewPaused);
                DrawButton(spriteBatch, layout.PreviewPlay, "PL", false, _previewPaused);
                DrawButton(spriteBatch, layout.PreviewPrev, "<", false, _previewPaused);
                DrawButton(spriteBatch, layout.PreviewNext, ">", false, _previewPaused);
            }

            // Sad Face Animation
            DrawLabel(spriteBatch, layout.SadFaceHeader, "Sad Face (Rain/Snow)");
            // Only one of create and delete is drawn, although both occupy the same rectangle.
            if (Data.SadFaceAnimation == null)
            {
                DrawButton(spriteBatch, layout.CreateSadAnim, "Create Sad Animation");
            }
            else
            {
                var anim = Data.SadFaceAnimation;
                DrawButton(spriteBatch, layout.DeleteSadAnim, "Delete Sad Animation");
                DrawLabel(spriteBatch, layout.SadFrameLabel, $"Frame {_sadSelectedFrameIndex + 1}/{anim.Frames.Count}");
                DrawButton(spriteBatch, layout.SadFramePrev, "<");
                DrawButton(spriteBatch, layout.SadFrameNext, ">");
                DrawButton(spriteBatch, layout.SadFrameAdd, "+");
                DrawButton(spriteBatch, layout.SadFrameRemove, "-");

                if (anim.Frames.Count > 0 && _sadSelectedFrameIndex < anim.Frames.Count)
                {
                    var frame = anim.Frames[_sadSelectedFrameIndex];
                    DrawLabel(spriteBatch, layout.SadFrameInfoLabel, $"Sprite: {frame.SpriteId}");
                    DrawButton(spriteBatch, layout.SadUsePalette, "Use");
                    DrawLabel(spriteBatch, layout.SadFrameXLabel, $"X: {frame.X:F0}");
                    DrawButton(spriteBatch, layout.SadFrameXMinus, "X-");
                    DrawButton(spriteBatch, layout.SadFrameXPlus, "X+");
                    DrawLabel(spriteBatch, layout.SadFrameYLabel, $"Y: {frame.Y:F0}");
                    DrawButton(spriteBatch, layout.SadFrameYMinus, "Y-");
                    DrawButton(spriteBatch, layout.SadFrameYPlus, "Y+");
                    DrawLabel(spriteBatch, layout.SadFrameTimeLabel, $"Time: {frame.TimeMs}ms");
                    DrawButton(spriteBatch, layout.SadFrameTimeMinus, "-");
                    DrawButton(spriteBatch, layout.SadFrameTimePlus, "+");
                }

                DrawLabel(spriteBatch, layout.SadPreviewLabel, "Preview");
                DrawAnimationPreview(spriteBatch, layout.SadPreviewRect, anim, _sadPreviewFrameIndex, tryGetSprite);
                if (_sadPreviewPaused)
                {
                    DrawLabel(spriteBatch, layout.SadPreviewFrameInfo, $"Frame {_sadPreviewFrameIndex + 1}/{anim.Frames.Count}");
                }
                DrawButton(spriteBatch, layout.SadPreviewPause, "II", !_sadPreviewPaused);
                DrawButton(spriteBatch, layout.SadPreviewPlay, "PL", false, _sadPreviewPaused);
                DrawButton(spriteBatch, layout.SadPreviewPrev, "<", false, _sadPreviewPaused);
                DrawButton(spriteBatch, layout.SadPreviewNext, ">", false, _sadPreviewPaused);
            }

            // Lives & Energy
            DrawLabel(spriteBatch, layout.LivesEnergyHeader, "Lives & Energy");
            DrawLabel(spriteBatch, layout.LifeTileLabel, "Life Tile: " + Data.LifeTileSpriteName);
            DrawButton(spriteBatch, layout.LifeTileUsePalette, "Use");
            // The life tile image is drawn only when a lookup table exists and contains the stored
            // name; otherwise only the label and Use button show.
            if (_spriteLookup != null && _spriteLookup.TryGetValue(Data.LifeTileSpriteName, out var lifeTileSprite))
            {
                var previewRect = layout.LifeTilePreview;
                spriteBatch.Draw(_pixel, previewRect, Color.Black * 0.6f);
                DrawRectOutline(spriteBatch, previewRect, Color.White * 0.5f);
                // Drawing at the box center with the sprite's own center as origin centers the
                // sprite in its 24-pixel box.
                var center = new Vector2(previewRect.X + previewRect.Width / 2f, previewRect.Y + previewRect.Height / 2f);
                var origin = new Vector2(lifeTileSprite.Width / 2f, lifeTileSprite.Height / 2f);
                // Drawn from the tileset at its source rectangle, unscaled and untinted.
                spriteBatch.Draw(_tileset, center, lifeTileSprite.SourceRect, Color.White, 0f, origin, 1f, SpriteEffects.None, 0f);
            }

            DrawLabel(spriteBatch, layout.MaxLivesLabel, $"Max Lives: {Data.MaxLives}");
            DrawButton(spriteBatch, layout.MaxLivesMinus, "-");
            DrawButton(spriteBatch, layout.MaxLivesPlus, "+");

            DrawLabel(spriteBatch, layout.MaxEnergyLabel, $"Max Energy: {Data.MaxEnergy:F0}");
            DrawButton(spriteBatch, layout.MaxEnergyMinus, "-");
            DrawButton(spriteBatch, layout.MaxEnergyPlus, "+");

            // Help text
            DrawLabel(spriteBatch, layout.HelpLine1, "Idle animations play when Seymour is still for 3 seconds.");
            DrawLabel(spriteBatch, layout.HelpLine2, "Sad face shows 10sec after rain/snow exposure.");

            // Ends the clipped batch, restores the saved scissor rectangle and reopens a batch, so
            // the caller can keep drawing and end it as usual.
            spriteBatch.End();
            device.ScissorRectangle = previousScissorRect;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, 
                null, previousRasterizerState, null, null);
        }

        /// <summary>
        /// Draws a dark box, a faint body sprite centered in it as a reference, and the chosen
        /// frame's sprite offset from the box center by the frame's X and Y. frameIndex is clamped,
        /// so an out-of-range index shows the nearest end frame; an empty animation, or an Id that
        /// tryGetSprite cannot resolve, leaves only the box and body.
        /// </summary>
        private void DrawAnimationPreview(SpriteBatch spriteBatch, Rectangle rect, IdleFaceAnimationData animation, int frameIndex, TryGetSpriteById tryGetSprite)
        {
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.5f);

            // Center of the preview box; both the body underlay and the frame sprite are placed
            // from it.
            var basePos = new Vector2(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);

            // The body underlay is fetched by a fixed sprite name and drawn at 30 percent opacity
            // before the frame, so it sits behind the frame sprite.
            if (_spriteLookup != null && _spriteLookup.TryGetValue("seymour_jump_tile_0", out var idleBody))
            {
                var snappedBaseCenter = basePos;
                var snappedBaseTopLeft = snappedBaseCenter - new Vector2(idleBody.Width / 2f, idleBody.Height / 2f);
                // Truncating the top-left corner to whole pixels and then rebuilding the center
                // from it puts odd-sized sprites on exact pixel boundaries. Example: center 58.0
                // with width 7 gives top-left 54.5, truncated to 54, so the sprite is drawn
                // centered at 57.5 with its left edge on pixel 54.
                snappedBaseTopLeft = new Vector2((int)snappedBaseTopLeft.X, (int)snappedBaseTopLeft.Y);
                snappedBaseCenter = snappedBaseTopLeft + new Vector2(idleBody.Width / 2f, idleBody.Height / 2f);
                spriteBatch.Draw(_tileset, snappedBaseCenter, idleBody.SourceRect, Color.White * 0.3f, 0f, 
                    new Vector2(idleBody.Width / 2f, idleBody.Height / 2f), 1f, SpriteEffects.None, 0f);
            }

            // An empty frame list leaves only the box and the body underlay.
            if (animation.Frames.Count == 0) return;

            var frame = animation.Frames[Math.Clamp(frameIndex, 0, animation.Frames.Count - 1)];

            // A false result means no sprite exists for the frame's Id, and nothing more is drawn.
            if (!tryGetSprite(frame.SpriteId, out var sprite)) return;

            // Frame offsets are added before snapping, so fractional offsets are truncated too;
            // the int cast rounds toward zero, which moves negative coordinates right or down
            // rather than left or up.
            var pos = basePos + new Vector2(frame.X, frame.Y);
            var snappedCenter = pos;
            var snappedTopLeft = snappedCenter - new Vector2(sprite.Width / 2f, sprite.Height / 2f);
            snappedTopLeft = new Vector2((int)snappedTopLeft.X, (int)snappedTopLeft.Y);
            snappedCenter = snappedTopLeft + new Vector2(sprite.Width / 2f, sprite.Height / 2f);
            
            spriteBatch.Draw(_tileset, snappedCenter, sprite.SourceRect, Color.White, 0f, 
                new Vector2(sprite.Width / 2f, sprite.Height / 2f), 1f, SpriteEffects.None, 0f);
        }

        private void DrawColorPreview(SpriteBatch spriteBatch, Rectangle rect, ColorData color)
        {
            // The int overload of Color takes channels in the 0 to 255 range, and the swatch is
            // fully opaque.
            var xnaColor = new Color((int)color.R, (int)color.G, (int)color.B);
            spriteBatch.Draw(_pixel, rect, xnaColor);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.8f);
        }

        private void DrawButton(SpriteBatch spriteBatch, Rectangle rect, string text, bool active = false, bool enabled = true)
        {
            // Disabled wins over active: a disabled button is dim with gray text whatever the
            // active flag, an enabled active button is orange, and any other button gets the
            // normal dark fill.
            var fill = !enabled ? Color.Black * 0.4f : active ? Color.DarkOrange * 0.8f : Color.Black * 0.75f;
            var textColor = !enabled ? Color.Gray : Color.White;
            
            spriteBatch.Draw(_pixel, rect, fill);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.6f);
            // Text is inset 4 pixels right and 3 down from the button's corner and is not fitted
            // or clipped to the button.
            DrawText(spriteBatch, text, new Vector2(rect.X + 4, rect.Y + 3), textColor);
        }

        private void DrawLabel(SpriteBatch spriteBatch, Rectangle rect, string text)
        {
            // Labels draw their text at the rectangle's top-left; the rectangle's size does not
            // limit the text.
            DrawText(spriteBatch, text, new Vector2(rect.X, rect.Y), Color.White);
        }

        /// <summary>
        /// Four one-pixel strips drawn inside the rectangle: Bottom - 1 and Right - 1 keep the
        /// lines within its area, so a box 10 wide at x is outlined from x through x + 9.
        /// </summary>
        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
        }

        private void DrawText(SpriteBatch spriteBatch, string text, Vector2 pos, Color color)
        {
            // Null-conditional call: without a font nothing is drawn and no error occurs.
            _bitmapFont?.DrawString(spriteBatch, text, pos.X, pos.Y, color, 0, 0, Color.Black, 0);
        }

        /// <summary>
        /// A 22-pixel strip across the top of Bounds that starts a drag; it ignores the scroll
        /// offset.
        /// </summary>
        private Rectangle GetHeaderRect()
        {
            return new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, 22);
        }

        /// <summary>
        /// New animations get an Id built from the current clock ticks, an Occurrence of 10, and
        /// one default frame using sprite Id 0.
        /// </summary>
        private static IdleFaceAnimationData CreateDefaultIdleFaceAnimation()
        {
            return new IdleFaceAnimationData
            {
                Id = $"idle_{DateTime.Now.Ticks}",
                Occurrence = 10,
                Frames = new List<IdleFaceFrameData> { CreateDefaultIdleFaceFrame(0) }
            };
        }

        /// <summary>
        /// The default frame sits at the preview center with a positive 200 ms duration, so a
        /// preview can step through it.
        /// </summary>
        private static IdleFaceFrameData CreateDefaultIdleFaceFrame(int spriteId)
        {
            return new IdleFaceFrameData
            {
                SpriteId = spriteId,
                X = 0,
                Y = 0,
                TimeMs = 200
            };
        }

        /// <summary>
        /// Steps an index by delta and wraps: below 0 lands on the last index, and count or more
        /// lands on 0, so current 0, count 3, delta -1 gives 2. Returns 0 when count is zero or
        /// negative. A step past either end lands on the opposite end rather than at a modular
        /// position.
        /// </summary>
        private static int CycleIndex(int current, int count, int delta)
        {
            if (count <= 0) return 0;
            int next = current + delta;
            if (next < 0) next = count - 1;
            if (next >= count) next = 0;
            return next;
        }

        /// <summary>
        /// Lays out every control top to bottom from Bounds.X + 8 and Bounds.Y + 8 plus the scroll
        /// offset; each row advances top by its height plus a gap, with extra space between
        /// sections. Rectangles are produced for every control whether or not it gets drawn, and
        /// the sad create and delete buttons share one. Only the two help lines ignore scrolling.
        /// </summary>
        private Layout BuildLayout()
        {
            int left = Bounds.X + 8;
            // _scrollOffset is zero or negative, so scrolling shifts every row up by the same
            // amount.
            int top = Bounds.Y + 8 + _scrollOffset;
            int btnW = 40;
            int btnH = 18;
            int gap = 4;
            int labelW = 200;

            var l = new Layout();

            // Title
            l.Title = new Rectangle(left, top, labelW, btnH);
            top += btnH + gap + 4;

            // Colors Section
            l.ColorSectionHeader = new Rectangle(left, top, labelW, btnH);
            top += btnH + gap;

            // Glove Dark
            l.GloveDarkLabel = new Rectangle(left, top, labelW, btnH);
            // Color buttons start just after the 200-pixel label and are spaced 42 pixels apart
            // (40 wide plus 2), so the square swatch after the sixth button sits at x + 252.
            int x = left + labelW + gap;
            l.GloveDarkR_Minus = new Rectangle(x, top, btnW, btnH);
            l.GloveDarkR_Plus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            l.GloveDarkG_Minus = new Rectangle(x + (btnW + 2) * 2, top, btnW, btnH);
            l.GloveDarkG_Plus = new Rectangle(x + (btnW + 2) * 3, top, btnW, btnH);
            l.GloveDarkB_Minus = new Rectangle(x + (btnW + 2) * 4, top, btnW, btnH);
            l.GloveDarkB_Plus = new Rectangle(x + (btnW + 2) * 5, top, btnW, btnH);
            l.GloveDarkPreview = new Rectangle(x + (btnW + 2) * 6, top, btnH, btnH);
            top += btnH + gap;

            // Glove Light
            l.GloveLightLabel = new Rectangle(left, top, labelW, btnH);
            // Reuses x from the glove dark row, so all four color rows share the same button
            // columns.
            l.GloveLightR_Minus = new Rectangle(x, top, btnW, btnH);
            l.GloveLightR_Plus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            l.GloveLightG_Minus = new Rectangle(x + (btnW + 2) * 2, top, btnW, btnH);
            l.GloveLightG_Plus = new Rectangle(x + (btnW + 2) * 3, top, btnW, btnH);
            l.GloveLightB_Minus = new Rectangle(x + (btnW + 2) * 4, top, btnW, btnH);
            l.GloveLightB_Plus = new Rectangle(x + (btnW + 2) * 5, top, btnW, btnH);
            l.GloveLightPreview = new Rectangle(x + (btnW + 2) * 6, top, btnH, btnH);
            top += btnH + gap;

            // Shoe Dark
            l.ShoeDarkLabel = new Rectangle(left, top, labelW, btnH);
            l.ShoeDarkR_Minus = new Rectangle(x, top, btnW, btnH);
            l.ShoeDarkR_Plus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            l.ShoeDarkG_Minus = new Rectangle(x + (btnW + 2) * 2, top, btnW, btnH);
            l.ShoeDarkG_Plus = new Rectangle(x + (btnW + 2) * 3, top, btnW, btnH);
            l.ShoeDarkB_Minus = new Rectangle(x + (btnW + 2) * 4, top, btnW, btnH);
            l.ShoeDarkB_Plus = new Rectangle(x + (btnW + 2) * 5, top, btnW, btnH);
            l.ShoeDarkPreview = new Rectangle(x + (btnW + 2) * 6, top, btnH, btnH);
            top += btnH + gap;

            // Shoe Light
            l.ShoeLightLabel = new Rectangle(left, top, labelW, btnH);
            l.ShoeLightR_Minus = new Rectangle(x, top, btnW, btnH);
            l.ShoeLightR_Plus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            l.ShoeLightG_Minus = new Rectangle(x + (btnW + 2) * 2, top, btnW, btnH);
            l.ShoeLightG_Plus = new Rectangle(x + (btnW + 2) * 3, top, btnW, btnH);
            l.ShoeLightB_Minus = new Rectangle(x + (btnW + 2) * 4, top, btnW, btnH);
            l.ShoeLightB_Plus = new Rectangle(x + (btnW + 2) * 5, top, btnW, btnH);
            l.ShoeLightPreview = new Rectangle(x + (btnW + 2) * 6, top, btnH, btnH);
            top += btnH + gap;

            l.ResetColors = new Rectangle(left, top, 100, btnH);
            // Sections are separated by an extra 8 pixels on top of the usual gap.
            top += btnH + gap + 8;

            // Idle Face Animations
            l.IdleFaceHeader = new Rectangle(left, top, labelW, btnH);
            top += btnH + gap;
            l.AnimLabel = new Rectangle(left, top, 120, btnH);
            // x is recomputed for each row whose label width differs from the previous one.
            x = left + 120 + gap;
            l.AnimPrev = new Rectangle(x, top, btnW, btnH);
            l.AnimNext = new Rectangle(x + btnW + 2, top, btnW, btnH);
            l.AnimAdd = new Rectangle(x + (btnW + 2) * 2, top, btnW, btnH);
            l.AnimRemove = new Rectangle(x + (btnW + 2) * 3, top, btnW, btnH);
            top += btnH + gap;

            l.OccurrenceLabel = new Rectangle(left, top, 140, btnH);
            x = left + 140 + gap;
            l.OccurrenceMinus = new Rectangle(x, top, btnW, btnH);
            l.OccurrencePlus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            top += btnH + gap;

            l.FrameLabel = new Rectangle(left, top, 120, btnH);
            x = left + 120 + gap;
            l.FramePrev = new Rectangle(x, top, btnW, btnH);
            l.FrameNext = new Rectangle(x + btnW + 2, top, btnW, btnH);
            l.FrameAdd = new Rectangle(x + (btnW + 2) * 2, top, btnW, btnH);
            l.FrameRemove = new Rectangle(x + (btnW + 2) * 3, top, btnW, btnH);
            top += btnH + gap;

            l.FrameInfoLabel = new Rectangle(left, top, 100, btnH);
            l.UsePalette = new Rectangle(left + 100 + gap, top, 60, btnH);
            top += btnH + gap;

            l.FrameXLabel = new Rectangle(left, top, 60, btnH);
            x = left + 60 + gap;
            l.FrameXMinus = new Rectangle(x, top, btnW, btnH);
            l.FrameXPlus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            // The Y controls share the X row, starting 180 pixels from the left edge, so Y- begins
            // at left + 244.
            l.FrameYLabel = new Rectangle(left + 180, top, 60, btnH);
            x = left + 180 + 60 + gap;
            l.FrameYMinus = new Rectangle(x, top, btnW, btnH);
            l.FrameYPlus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            top += btnH + gap;

            l.FrameTimeLabel = new Rectangle(left, top, 100, btnH);
            x = left + 100 + gap;
            l.FrameTimeMinus = new Rectangle(x, top, btnW, btnH);
            l.FrameTimePlus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            top += btnH + gap + 4;

            // Animation Preview
            int previewSize = 100;
            l.PreviewLabel = new Rectangle(left, top, labelW, btnH);
            top += btnH + gap;
            l.PreviewRect = new Rectangle(left, top, previewSize, previewSize);
            top += previewSize + gap;
            l.PreviewFrameInfo = new Rectangle(left, top, previewSize, btnH);
            top += btnH + gap;
            // Four buttons fit the 100-pixel preview width with three 2-pixel gaps: (100 - 6) / 4
            // is 23 by integer division, and 4 times 23 plus 6 is 98.
            int previewButtonW = (previewSize - 6) / 4;
            l.PreviewPause = new Rectangle(left, top, previewButtonW, btnH);
            l.PreviewPlay = new Rectangle(left + previewButtonW + 2, top, previewButtonW, btnH);
            l.PreviewPrev = new Rectangle(left + (previewButtonW + 2) * 2, top, previewButtonW, btnH);
            l.PreviewNext = new Rectangle(left + (previewButtonW + 2) * 3, top, previewButtonW, btnH);
            top += btnH + gap + 8;

            // Sad Face Animation
            l.SadFaceHeader = new Rectangle(left, top, labelW, btnH);
            top += btnH + gap;
            // Create and delete occupy the same rectangle; HandleClick and Draw choose between
            // them according to whether a sad animation exists.
            l.CreateSadAnim = new Rectangle(left, top, 150, btnH);
            l.DeleteSadAnim = new Rectangle(left, top, 150, btnH);
            top += btnH + gap;
            l.SadFrameLabel = new Rectangle(left, top, 120, btnH);
            x = left + 120 + gap;
            l.SadFramePrev = new Rectangle(x, top, btnW, btnH);
            l.SadFrameNext = new Rectangle(x + btnW + 2, top, btnW, btnH);
            l.SadFrameAdd = new Rectangle(x + (btnW + 2) * 2, top, btnW, btnH);
            l.SadFrameRemove = new Rectangle(x + (btnW + 2) * 3, top, btnW, btnH);
            top += btnH + gap;

            l.SadFrameInfoLabel = new Rectangle(left, top, 100, btnH);
            // The sad Use button is btnW (40) wide, narrower than the idle one at 60.
            l.SadUsePalette = new Rectangle(left + 100 + gap, top, btnW, btnH);
            top += btnH + gap;

            // Unlike the idle section, the sad X and Y controls take separate rows.
            l.SadFrameXLabel = new Rectangle(left, top, 60, btnH);
            x = left + 60 + gap;
            l.SadFrameXMinus = new Rectangle(x, top, btnW, btnH);
            l.SadFrameXPlus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            top += btnH + gap;

            l.SadFrameYLabel = new Rectangle(left, top, 60, btnH);
            x = left + 60 + gap;
            l.SadFrameYMinus = new Rectangle(x, top, btnW, btnH);
            l.SadFrameYPlus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            top += btnH + gap;

            l.SadFrameTimeLabel = new Rectangle(left, top, 100, btnH);
            x = left + 100 + gap;
            l.SadFrameTimeMinus = new Rectangle(x, top, btnW, btnH);
            l.SadFrameTimePlus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            top += btnH + gap + 4;

            l.SadPreviewLabel = new Rectangle(left, top, labelW, btnH);
            top += btnH + gap;
            l.SadPreviewRect = new Rectangle(left, top, previewSize, previewSize);
            top += previewSize + gap;
            l.SadPreviewFrameInfo = new Rectangle(left, top, previewSize, btnH);
            top += btnH + gap;
            int sadPreviewButtonW = (previewSize - 6) / 4;
            l.SadPreviewPause = new Rectangle(left, top, sadPreviewButtonW, btnH);
            l.SadPreviewPlay = new Rectangle(left + sadPreviewButtonW + 2, top, sadPreviewButtonW, btnH);
            l.SadPreviewPrev = new Rectangle(left + (sadPreviewButtonW + 2) * 2, top, sadPreviewButtonW, btnH);
            l.SadPreviewNext = new Rectangle(left + (sadPreviewButtonW + 2) * 3, top, sadPreviewButtonW, btnH);
            top += btnH + gap + 8;

            // Lives & Energy
            l.LivesEnergyHeader = new Rectangle(left, top, labelW, btnH);
            top += btnH + gap;
            l.LifeTileLabel = new Rectangle(left, top, 180, btnH);
            l.LifeTileUsePalette = new Rectangle(left + 180 + gap, top, 60, btnH);
            // The 24-pixel preview box starts at left + 254, just past the Use button, which ends
            // at left + 244.
            l.LifeTilePreview = new Rectangle(left + 250 + gap, top, 24, 24);
            top += btnH + gap;

            l.MaxLivesLabel = new Rectangle(left, top, 120, btnH);
            x = left + 120 + gap;
            l.MaxLivesMinus = new Rectangle(x, top, btnW, btnH);
            l.MaxLivesPlus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            top += btnH + gap;

            l.MaxEnergyLabel = new Rectangle(left, top, 120, btnH);
            x = left + 120 + gap;
            l.MaxEnergyMinus = new Rectangle(x, top, btnW, btnH);
            l.MaxEnergyPlus = new Rectangle(x + btnW + 2, top, btnW, btnH);
            top += btnH + gap + 8;

            // Help text
            l.HelpLine1 = new Rectangle(left, Bounds.Bottom - 32, Bounds.Width - 16, btnH);
            // The help lines are placed from Bounds.Bottom, 32 and 18 pixels up, so they stay at
            // the bottom of the panel while everything else scrolls.
            l.HelpLine2 = new Rectangle(left, Bounds.Bottom - 18, Bounds.Width - 16, btnH);

            return l;
        }

        /// <summary>
        /// Value type holding one rectangle per control; a fresh copy is built on every BuildLayout
        /// call, and nothing keeps it between calls.
        /// </summary>
        private struct Layout
        {
            public Rectangle Title;
            public Rectangle ColorSectionHeader;
            public Rectangle GloveDarkLabel, GloveDarkR_Minus, GloveDarkR_Plus, GloveDarkG_Minus, GloveDarkG_Plus, GloveDarkB_Minus, GloveDarkB_Plus, GloveDarkPreview;
            public Rectangle GloveLightLabel, GloveLightR_Minus, GloveLightR_Plus, GloveLightG_Minus, GloveLightG_Plus, GloveLightB_Minus, GloveLightB_Plus, GloveLightPreview;
            public Rectangle ShoeDarkLabel, ShoeDarkR_Minus, ShoeDarkR_Plus, ShoeDarkG_Minus, ShoeDarkG_Plus, ShoeDarkB_Minus, ShoeDarkB_Plus, ShoeDarkPreview;
            public Rectangle ShoeLightLabel, ShoeLightR_Minus, ShoeLightR_Plus, ShoeLightG_Minus, ShoeLightG_Plus, ShoeLightB_Minus, ShoeLightB_Plus, ShoeLightPreview;
            public Rectangle ResetColors;
            public Rectangle IdleFaceHeader, AnimLabel, AnimPrev, AnimNext, AnimAdd, AnimRemove;
            public Rectangle OccurrenceLabel, OccurrenceMinus, OccurrencePlus;
            public Rectangle FrameLabel, FramePrev, FrameNext, FrameAdd, FrameRemove;
            public Rectangle FrameInfoLabel, UsePalette;
            public Rectangle FrameXLabel, FrameXMinus, FrameXPlus, FrameYLabel, FrameYMinus, FrameYPlus;
            public Rectangle FrameTimeLabel, FrameTimeMinus, FrameTimePlus;
            public Rectangle PreviewLabel, PreviewRect, PreviewFrameInfo;
            public Rectangle PreviewPause, PreviewPlay, PreviewPrev, PreviewNext;
            public Rectangle SadFaceHeader, CreateSadAnim, DeleteSadAnim;
            public Rectangle SadFrameLabel, SadFramePrev, SadFrameNext, SadFrameAdd, SadFrameRemove;
            public Rectangle SadFrameInfoLabel, SadUsePalette;
            public Rectangle SadFrameXLabel, SadFrameXMinus, SadFrameXPlus, SadFrameYLabel, SadFrameYMinus, SadFrameYPlus;
            public Rectangle SadFrameTimeLabel, SadFrameTimeMinus, SadFrameTimePlus;
            public Rectangle SadPreviewLabel, SadPreviewRect, SadPreviewFrameInfo;
            public Rectangle SadPreviewPause, SadPreviewPlay, SadPreviewPrev, SadPreviewNext;
            public Rectangle LivesEnergyHeader, LifeTileLabel, LifeTileUsePalette, LifeTilePreview;
            public Rectangle MaxLivesLabel, MaxLivesMinus, MaxLivesPlus;
            public Rectangle MaxEnergyLabel, MaxEnergyMinus, MaxEnergyPlus;
            public Rectangle HelpLine1, HelpLine2;
        }
    }
}
