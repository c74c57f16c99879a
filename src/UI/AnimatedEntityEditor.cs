/*
 * Runs an in-game editor panel for animated entity data. It lays the panel out as rectangles,
 * turns clicks and keystrokes into edits of either the held template or the selected entity's
 * data, and draws everything, including a clipped scrolling content area, a zoomable sprite
 * preview and a template list. Every input and draw method rebuilds the same Layout from Bounds
 * and the content scroll, so hit tests and drawing agree on positions. The cursor fields for
 * animation, frame, sprite, movement and segment are shared by all methods and are clamped before
 * each indexing, chiefly by EnsureDefaults. Movement settings live as JSON values in each movement
 * frame's Variables; path frames are decoded into typed objects for editing and written back by
 * SyncPathFrameToVariables.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;

namespace Selvador.UI
{
    /// <summary>
    /// Sprite lookup supplied by the caller; every preview, draw and handle method skips or gives
    /// up on a sprite entry whose id this callback cannot resolve, so an unknown id draws nothing
    /// instead of throwing.
    /// </summary>
    public delegate bool TryGetSpriteById(int id, out SpriteDefinition sprite);

    /// <summary>
    /// All editor state sits in instance fields, but no data object is stored: GetActiveData picks
    /// the template or the selected entity's data anew on each call, so switching EditSelected
    /// takes effect immediately in every method.
    /// </summary>
    public sealed class AnimatedEntityEditor
    {
        /// <summary>
        /// Requests HandleClick reports back instead of carrying out. NewTemplate is the one that
        /// is also acted on here, since HandleClick replaces Template before returning it; the rest
        /// leave all work to whoever reads the UiResult.
        /// </summary>
        public enum Command
        {
            None,
            NewTemplate,
            UseSelectedAsTemplate,
            ApplyTemplateToSelected,
            SaveAsTemplate,
            UpdateTemplate
        }

        /// <summary>
        /// Outcome of one click. Consumed is false only when the click was not a fresh press or
        /// fell outside Bounds, which lets the caller pass it on. DataChanged is also raised for
        /// view-only changes such as paging frames, zooming or pausing. HandleClick always sets
        /// SelectedEntityIndex to -1.
        /// </summary>
        public readonly struct UiResult
        {
            public bool Consumed { get; }
            public bool DataChanged { get; }
            public Command Command { get; }
            public int SelectedEntityIndex { get; }

            public UiResult(bool consumed, bool dataChanged, Command command, int selectedEntityIndex)
            {
                Consumed = consumed;
                DataChanged = dataChanged;
                Command = command;
                SelectedEntityIndex = selectedEntityIndex;
            }
        }

        /// <summary>
        /// Texture stretched over rectangles for fills, outlines and carets; it is also handed to
        /// the preview handle helper.
        /// </summary>
        private readonly Texture2D _pixel;
        /// <summary>
        /// Source texture for every sprite draw; each SpriteDefinition supplies the SourceRect cut
        /// from it.
        /// </summary>
        private readonly Texture2D _tileset;
        /// <summary>
        /// May be null, in which case DrawText draws nothing and carets are skipped, but layout and
        /// input keep working.
        /// </summary>
        private readonly BitmapFont _bitmapFont;
        /// <summary>
        /// Setting this moves the whole panel; BuildLayout derives every rectangle from it on each
        /// call, so nothing else needs updating.
        /// </summary>
        public Rectangle Bounds { get; set; }
        public bool PlaceMode { get; set; }
        public bool EditSelected { get; set; }
        public bool ApplySpriteMode { get; set; }
        /// <summary>
        /// Index of the highlighted template row, or -1 for none; the Delete button is drawn
        /// highlighted only while this is 0 or more.
        /// </summary>
        public int SelectedEntityIndex { get; private set; } = -1;
        /// <summary>
        /// Data edited while EditSelected is off, or while it is on but no entity is selected.
        /// </summary>
        public AnimatedEntityData Template { get; private set; }
        /// <summary>
        /// Cursor into Animations of the active data. EnsureDefaults overrides it with the position
        /// of ActiveAnimationId whenever that id is found, so HandleClick writes the id back after
        /// changing it.
        /// </summary>
        private int _animIndex;
        /// <summary>
        /// Frame being edited inside the current animation; UpdatePreview keeps it equal to
        /// _previewFrameIndex, so edits follow the frame on screen.
        /// </summary>
        private int _frameIndex;
        /// <summary>
        /// Sprite entry being edited inside the current frame; paging frames resets it to 0.
        /// </summary>
        private int _spriteIndex;
        /// <summary>
        /// Animation index seen by the last UpdatePreview; -1 forces the next call to treat the
        /// animation as new and rewind the preview to frame 0.
        /// </summary>
        private int _lastAnimIndex = -1;
        /// <summary>
        /// Frame shown by the preview; may point past the end after frames are removed, so every
        /// reader clamps it first.
        /// </summary>
        private int _previewFrameIndex;
        /// <summary>
        /// Milliseconds spent on the current preview frame; the remainder carries over when
        /// UpdatePreview advances.
        /// </summary>
        private float _previewElapsedMs;
        private int _previewHeight = 120;
        /// <summary>
        /// Entity and EditSelected value from the previous UpdatePreview; a change in either
        /// rewinds the preview and frame cursor.
        /// </summary>
        private AnimatedEntity _lastSelectedEntity;
        private bool _lastEditSelected;
        private bool _dragging;
        /// <summary>
        /// Distance from the panel's top-left corner to the grab point, so the panel keeps the same
        /// spot under the cursor while dragged.
        /// </summary>
        private Point _dragOffset;
        /// <summary>
        /// Top visible row of the template list, counted in rows, not pixels.
        /// </summary>
        private int _entityListScroll;
        private const int EntityListRowHeight = 18;
        private const int EntityListPadding = 4;
        private bool _previewPaused;
        private float _previewZoom = 1f;
        /// <summary>
        /// Vertical pixel scroll of the content rows, kept between 0 and MaxContentScroll in steps
        /// of ContentScrollStep; BuildLayout subtracts it from the row positions.
        /// </summary>
        private int _contentScroll;
        private const int ContentScrollStep = 24;
        private const int MaxContentScroll = 560;
        /// <summary>
        /// Draws and drags the adjust handles of the selected sprite in the paused preview; it gets
        /// zoom, pan and centre from this class on each call.
        /// </summary>
        private readonly SpritePreviewHandles _previewHandles;
        private const float MinZoom = 0.25f;
        private const float MaxZoom = 8f;
        private const float ZoomStep = 0.25f;
        private bool _previewPanning;
        private Point _previewPanStart;
        private Vector2 _previewPanStartOffset;
        /// <summary>
        /// World point shown at the centre of the preview rectangle; the draw mapping is screen =
        /// centre + (world - pan) * zoom.
        /// </summary>
        private Vector2 _previewPan = Vector2.Zero;
        /// <summary>
        /// One rasterizer state reused by every clipped pass (content rows, preview, template
        /// list); only scissor testing is switched on.
        /// </summary>
        private readonly RasterizerState _scissorRasterizerState = new RasterizerState { ScissorTestEnable = true };
        // Movement
        private static readonly string[] EasingOptions = new[] { "Linear", "InQuad", "OutQuad", "InOutQuad", "InSine", "OutSine", "InOutSine", "InCubic", "OutCubic", "InOutCubic" };
        /// <summary>
        /// Cycle for a path frame's StartMode; an unknown stored value is treated as the first
        /// entry.
        /// </summary>
        private static readonly string[] StartModeOptions = new[] { "autoStart", "idle" };
        /// <summary>
        /// Cycle for the movement type toggle; with two entries, both &lt; and &gt; flip between
        /// path and travel.
        /// </summary>
        private static readonly string[] MovementTypeOptions = new[] { "path", "travel" };
        /// <summary>
        /// Cursor into Movements; clamped before each use because the list may shrink to zero.
        /// </summary>
        private int _movementIndex;
        /// <summary>
        /// Cursor into the segments of the current path frame; reset to 0 whenever the movement
        /// changes.
        /// </summary>
        private int _segmentIndex;
        /// <summary>
        /// Null until SetCheckpoints is called; checkpoint cycling on segment endpoints does
        /// nothing while this is null or empty.
        /// </summary>
        private IReadOnlyList<CheckpointData> _checkpoints;
        // Movement numeric field editing
        private enum MovementNumericField { None, FromRoom, FromX, FromY, ToRoom, ToX, ToY }
        private MovementNumericField _movementNumericField = MovementNumericField.None;
        /// <summary>
        /// Text being typed; it is parsed only on commit, so it may hold an invalid number while
        /// editing.
        /// </summary>
        private string _movementNumericText = string.Empty;
        private int _movementNumericCaret;
        private float _movementNumericCaretBlinkTimer;
        /// <summary>
        /// Back or Delete key being held for auto-repeat, with the time it has been held; shares
        /// the repeat timing constants with template renaming.
        /// </summary>
        private Keys? _movementNumericKeyHeld;
        private float _movementNumericKeyHoldTime;
        // Template renaming
        private bool _templateRenaming;
        /// <summary>
        /// Index from the template list entry being renamed, used later as a position in the
        /// templates list; -1 when not renaming.
        /// </summary>
        private int _templateRenamingIndex = -1;
        private string _templateRenameText = string.Empty;
        private int _templateRenameCaretPosition;
        private float _templateRenameCaretBlinkTimer;
        private Keys? _templateRenameKeyHeld;
        private float _templateRenameKeyHoldTime;
        /// <summary>
        /// Hold time in seconds before Back or Delete starts repeating; both text editors use it.
        /// </summary>
        private const float TemplateRenameKeyRepeatInitialDelay = 0.5f;
        /// <summary>
        /// Seconds between repeats once the initial delay has passed.
        /// </summary>
        private const float TemplateRenameKeyRepeatInterval = 0.05f;
        private bool _draggingFromPreview;
        private Point _previewDragStart;
        /// <summary>
        /// True while either text editor owns the keyboard, so the host can hold back its own key
        /// handling.
        /// </summary>
        public bool IsAnyTextEditing => _templateRenaming || _movementNumericField != MovementNumericField.None;

        /// <summary>
        /// The starting template uses sprite id 0 because no palette sprite is known yet; pass a
        /// real one later through SetTemplate or the New button.
        /// </summary>
        public AnimatedEntityEditor(Texture2D pixel, Texture2D tileset, BitmapFont bitmapFont, Rectangle bounds)
        {
            _pixel = pixel;
            _tileset = tileset;
            _bitmapFont = bitmapFont;
            Bounds = bounds;
            Template = CreateDefaultTemplate(0);
            _previewHandles = new SpritePreviewHandles(pixel);
        }

        public bool Contains(Point pos) => Bounds.Contains(pos);

        /// <summary>
        /// Includes the Delete button above the list, so a click there also counts as being over
        /// the list.
        /// </summary>
        public bool IsOverEntityList(Point pos)
        {
            var layout = BuildLayout();
            return layout.EntityListRect.Contains(pos) || layout.EntityListDelete.Contains(pos);
        }

        /// <summary>
        /// Moves the list one row per wheel event whatever the wheel amount. The list rectangle is
        /// 90 px high; with 4 px padding and 18 px rows that is 86 / 18 = 4 visible rows, so ten
        /// entries allow a scroll of up to 6. Positive deltas scroll toward the top.
        /// </summary>
        public void ScrollEntityList(int wheelDelta, IReadOnlyList<EntityListEntry> entries)
        {
            var layout = BuildLayout();
            int visibleCount = CalculateVisibleCount(layout.EntityListRect);
            int maxScroll = Math.Max(0, entries.Count - visibleCount);
            if (wheelDelta > 0)
                _entityListScroll = Math.Max(0, _entityListScroll - 1);
            else if (wheelDelta < 0)
                _entityListScroll = Math.Min(maxScroll, _entityListScroll + 1);
            // Re-clamps even when the delta is zero, so a list that shrank since the last scroll
            // pulls the offset back in range.
            _entityListScroll = Math.Clamp(_entityListScroll, 0, maxScroll);
        }

        /// <summary>
        /// Routes the wheel by position: over the preview it zooms, over the template list it does
        /// nothing (ScrollEntityList handles that), elsewhere it scrolls the content rows by 24 px.
        /// Over the preview any delta that is not positive, zero included, zooms out.
        /// </summary>
        public void ScrollContent(int wheelDelta, Point mousePos)
        {
            var layout = BuildLayout();
            if (layout.PreviewRect.Contains(mousePos))
            {
                ZoomPreview(wheelDelta > 0 ? 1 : -1, mousePos, layout.PreviewRect);
                return;
            }
            if (layout.EntityListRect.Contains(mousePos))
                return;
            if (wheelDelta > 0)
                _contentScroll = Math.Max(0, _contentScroll - ContentScrollStep);
            else if (wheelDelta < 0)
                _contentScroll = Math.Min(MaxContentScroll, _contentScroll + ContentScrollStep);
        }

        /// <summary>
        /// Zooms in 0.25 steps between 0.25 and 8, and moves the pan so the world point under the
        /// mouse stays put. Example: centre (100,60), mouse (140,60), zoom 1, pan 0: the world
        /// point is 40; at zoom 1.25 the pan becomes 40 - 40 / 1.25 = 8, and mapping back gives 40
        /// / 1.25 + 8 = 40.
        /// </summary>
        private void ZoomPreview(int delta, Point mousePos, Rectangle previewRect)
        {
            float oldZoom = _previewZoom;
            _previewZoom += delta * ZoomStep;
            _previewZoom = Math.Clamp(_previewZoom, MinZoom, MaxZoom);
            // At a zoom limit the clamp leaves the zoom unchanged, and the pan is left alone as
            // well.
            if (Math.Abs(oldZoom - _previewZoom) > 0.001f)
            {
                Vector2 previewCenter = new Vector2(previewRect.X + previewRect.Width / 2f, previewRect.Y + previewRect.Height / 2f);
                Vector2 mousePosVec = new Vector2(mousePos.X, mousePos.Y);
                Vector2 worldBeforeZoom = (mousePosVec - previewCenter) / oldZoom + _previewPan;
                _previewPan = worldBeforeZoom - (mousePosVec - previewCenter) / _previewZoom;
            }
        }

        /// <summary>
        /// Inverse of the draw mapping used by DrawAnimationPreview: turns a screen point into
        /// preview world units with the current zoom and pan.
        /// </summary>
        private Vector2 ScreenToPreviewWorld(Point screenPos, Rectangle previewRect)
        {
            Vector2 previewCenter = new Vector2(previewRect.X + previewRect.Width / 2f, previewRect.Y + previewRect.Height / 2f);
            Vector2 mousePosVec = new Vector2(screenPos.X, screenPos.Y);
            return (mousePosVec - previewCenter) / _previewZoom + _previewPan;
        }

        /// <summary>
        /// Starts panning only on the frame the button goes down inside the preview, and records
        /// the pan at that moment so UpdatePreviewPan can work from the start point instead of
        /// adding up per-frame deltas.
        /// </summary>
        public bool StartPreviewPan(Point pos, bool justPressed)
        {
            if (!justPressed) return false;
            var layout = BuildLayout();
            if (layout.PreviewRect.Contains(pos))
            {
                _previewPanning = true;
                _previewPanStart = pos;
                _previewPanStartOffset = _previewPan;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Divides the mouse travel by the zoom and subtracts it, so the content follows the
        /// cursor. Example: at zoom 2, dragging 20 px right lowers pan.X by 10, which moves the
        /// content 10 * 2 = 20 px right on screen.
        /// </summary>
        public void UpdatePreviewPan(Point pos)
        {
            if (!_previewPanning) return;
            var delta = new Point(pos.X - _previewPanStart.X, pos.Y - _previewPanStart.Y);
            _previewPan = _previewPanStartOffset - new Vector2(delta.X, delta.Y) / _previewZoom;
        }

        public void EndPreviewPan()
        {
            _previewPanning = false;
        }

        /// <summary>
        /// Starts a handle drag only on a fresh press inside the preview while it is paused, which
        /// matches when DrawAnimationPreview shows the handles. It targets sprite _spriteIndex of
        /// the frame the preview shows; dataChanged comes from the handle helper.
        /// </summary>
        public bool HandlePreviewHandleDown(Point pos, bool justPressed, AnimatedEntity selected, TryGetSpriteById tryGetSprite, out bool dataChanged)
        {
            dataChanged = false;
            if (!justPressed || !_previewPaused)
                return false;
            var layout = BuildLayout();
            if (!layout.PreviewRect.Contains(pos))
                return false;
            var data = GetActiveData(selected);
            // May add a default animation, frame or sprite to the data, so this hit test can
            // change the data it looks at.
            EnsureDefaults(data, 0);
            var animation = data.Animations[_animIndex];
            if (animation.Frames.Count == 0)
                return false;
            // The preview index is clamped here because frames may have been removed since
            // UpdatePreview last ran.
            var frame = animation.Frames[Math.Clamp(_previewFrameIndex, 0, animation.Frames.Count - 1)];
            if (_spriteIndex < 0 || _spriteIndex >= frame.Sprites.Count)
                return false;
            var entry = frame.Sprites[_spriteIndex];
            // A sprite id that cannot be resolved has no size to place handles on, so the press is
            // not taken.
            if (!tryGetSprite(entry.SpriteId, out var spriteDef))
                return false;
            var previewCenter = new Vector2(layout.PreviewRect.X + layout.PreviewRect.Width / 2f, layout.PreviewRect.Y + layout.PreviewRect.Height / 2f);
            return _previewHandles.HandleMouseDown(pos, entry, spriteDef, previewCenter, _previewZoom, _previewPan, out dataChanged);
        }

        /// <summary>
        /// Looks up the same frame and sprite again on every move, so a drag follows whatever the
        /// cursors now point at. Only the zoom is passed; centre and pan are handed to the helper
        /// at mouse-down.
        /// </summary>
        public bool UpdatePreviewHandleDrag(Point pos, AnimatedEntity selected, TryGetSpriteById tryGetSprite)
        {
            if (!_previewHandles.IsDragging)
                return false;
            var data = GetActiveData(selected);
            EnsureDefaults(data, 0);
            var animation = data.Animations[_animIndex];
            if (animation.Frames.Count == 0)
                return false;
            var frame = animation.Frames[Math.Clamp(_previewFrameIndex, 0, animation.Frames.Count - 1)];
            if (_spriteIndex < 0 || _spriteIndex >= frame.Sprites.Count)
                return false;
            var entry = frame.Sprites[_spriteIndex];
            if (!tryGetSprite(entry.SpriteId, out var spriteDef))
                return false;
            return _previewHandles.UpdateDrag(pos, entry, spriteDef, _previewZoom);
        }

        public void EndPreviewHandleDrag()
        {
            _previewHandles.EndDrag();
        }

        public bool IsHandleDragging => _previewHandles.IsDragging;

        /// <summary>
        /// Leaves the pan as it is, unlike ResetPreviewView, which also re-centres.
        /// </summary>
        public void ResetPreviewZoom()
        {
            _previewZoom = 1f;
        }

        public void ResetPreviewView()
        {
            _previewZoom = 1f;
            _previewPan = Vector2.Zero;
        }

        /// <summary>
        /// Rows that fit after the top padding, never fewer than one, so scroll limits stay valid
        /// for a very short rectangle.
        /// </summary>
        private int CalculateVisibleCount(Rectangle rect)
        {
            int availableHeight = rect.Height - EntityListPadding;
            return Math.Max(1, availableHeight / EntityListRowHeight);
        }

        /// <summary>
        /// Only records that a press began in the preview; panning, handle drags and this flag are
        /// separate, and each starter checks the same rectangle.
        /// </summary>
        public bool StartPreviewDrag(Point pos, bool justPressed)
        {
            if (!justPressed)
                return false;
            var layout = BuildLayout();
            if (layout.PreviewRect.Contains(pos))
            {
                _draggingFromPreview = true;
                _previewDragStart = pos;
                return true;
            }
            return false;
        }

        public bool IsDraggingFromPreview => _draggingFromPreview;

        public void EndPreviewDrag()
        {
            _draggingFromPreview = false;
        }

        public Rectangle GetPreviewRect()
        {
            var layout = BuildLayout();
            return layout.PreviewRect;
        }

        /// <summary>
        /// Dragging starts only with a fresh press on the 22 px header strip. While dragging, every
        /// call moves Bounds so the grab offset stays under the cursor. The call that sees the
        /// button released still returns true, so that frame is also consumed. The panel is not
        /// kept on screen.
        /// </summary>
        public bool HandleDrag(Point pos, bool leftDown, bool justPressed)
        {
            var header = GetHeaderRect();
            if (justPressed && header.Contains(pos))
            {
                _dragging = true;
                _dragOffset = new Point(pos.X - Bounds.X, pos.Y - Bounds.Y);
                return true;
            }
            if (_dragging)
            {
                if (!leftDown)
                {
                    _dragging = false;
                    return true;
                }
                int newX = pos.X - _dragOffset.X;
                int newY = pos.Y - _dragOffset.Y;
                Bounds = new Rectangle(newX, newY, Bounds.Width, Bounds.Height);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rewinds every cursor except movement and segment, and drops any open numeric edit
        /// without committing it. Setting _lastAnimIndex to -1 makes the next UpdatePreview restart
        /// the preview as well.
        /// </summary>
        public void ResetSelection()
        {
            _animIndex = 0;
            _frameIndex = 0;
            _spriteIndex = 0;
            _previewFrameIndex = 0;
            _previewElapsedMs = 0f;
            _lastAnimIndex = -1;
            CancelMovementNumericEdit();
        }

        public void SetSelectedEntityIndex(int index) => SelectedEntityIndex = index;

        /// <summary>
        /// The new data is used as given; EnsureDefaults fills in missing animations, frames or
        /// sprites on the next call that touches it.
        /// </summary>
        public void SetTemplate(AnimatedEntityData data)
        {
            Template = data;
            ResetSelection();
        }

        public void SetCheckpoints(IReadOnlyList<CheckpointData> checkpoints)
        {
            _checkpoints = checkpoints;
        }

        /// <summary>
        /// Editing the selected entity needs both EditSelected and a non-null entity; otherwise
        /// edits silently go to Template.
        /// </summary>
        public AnimatedEntityData GetActiveData(AnimatedEntity selected)
            => EditSelected && selected != null ? selected.Data : Template;

        /// <summary>
        /// Used when a palette tile is clicked in Apply mode. EnsureDefaults gets the palette id so
        /// that any entry it has to create already carries it, then the current sprite entry takes
        /// the id.
        /// </summary>
        public bool ApplyPaletteSprite(SpriteDefinition sprite, AnimatedEntity selected)
        {
            if (!ApplySpriteMode)
                return false;
            var data = GetActiveData(selected);
            EnsureDefaults(data, sprite.Id);
            data.Animations[_animIndex].Frames[_frameIndex].Sprites[_spriteIndex].SpriteId = sprite.Id;
            return true;
        }

        /// <summary>
        /// Handles one press on the panel in a fixed order. Mode toggles and command buttons return
        /// at once, without touching a pending numeric edit. Everything else first commits that
        /// edit, then ignores presses outside the content area unless they hit a preview control,
        /// then opens a numeric field or tests each edit button in turn. The returned result
        /// reports whether anything changed.
        /// </summary>
        public UiResult HandleClick(Point pos, bool justPressed, AnimatedEntity selected, SpriteDefinition paletteSprite, TryGetSpriteById tryGetSprite)
        {
            if (!justPressed || !Bounds.Contains(pos))
                return new UiResult(false, false, Command.None, -1);

            // Cursors and lists must be valid before indexing below; the palette id seeds any
            // default entries created here.
            var data = GetActiveData(selected);
            EnsureDefaults(data, paletteSprite?.Id ?? 0);
            var layout = BuildLayout();

            // These three flags are only stored and drawn here; the host reads PlaceMode,
            // EditSelected and ApplySpriteMode to decide what other clicks mean.
            if (layout.PlaceToggle.Contains(pos))
            {
                PlaceMode = !PlaceMode;
                return new UiResult(true, false, Command.None, -1);
            }

            if (layout.EditSelectedToggle.Contains(pos))
            {
                EditSelected = !EditSelected;
                return new UiResult(true, false, Command.None, -1);
            }

            if (layout.ApplySpriteModeToggle.Contains(pos))
            {
                ApplySpriteMode = !ApplySpriteMode;
                return new UiResult(true, false, Command.None, -1);
            }

            // Replaces Template even while EditSelected is on, then returns, so the local data
            // reference, which may point at the old template, is not used afterwards.
            if (layout.NewTemplate.Contains(pos))
            {
                Template = CreateDefaultTemplate(paletteSprite?.Id ?? 0);
                ResetSelection();
                return new UiResult(true, false, Command.NewTemplate, -1);
            }

            // These four only report a Command; copying between the template and the selected
            // entity is the caller's job.
            if (layout.UseSelected.Contains(pos))
                return new UiResult(true, false, Command.UseSelectedAsTemplate, -1);

            if (layout.ApplyToSelected.Contains(pos))
                return new UiResult(true, false, Command.ApplyTemplateToSelected, -1);

            if (layout.SaveAsTemplate.Contains(pos))
                return new UiResult(true, false, Command.SaveAsTemplate, -1);

            if (layout.UpdateTemplate.Contains(pos))
                return new UiResult(true, false, Command.UpdateTemplate, -1);

            // Commit pending numeric movement edit when clicking elsewhere
            bool changed = CommitMovementNumericEdit(data);

            // The preview column lies outside the content area, since the area stops 220 px short
            // of the right edge and the preview starts 210 px from it, so preview buttons need
            // their own test.
            var contentRegion = GetContentScrollRegion();
            // The preview rectangle itself is not listed, so a press on the sprite preview returns
            // below without editing; the separate pan, drag and handle methods deal with it.
            bool onPreviewControl = layout.PreviewPause.Contains(pos) || layout.PreviewPlay.Contains(pos) || layout.PreviewPrev.Contains(pos)
                || layout.PreviewNext.Contains(pos) || layout.ResetView.Contains(pos) || layout.PreviewZoomIn.Contains(pos) || layout.PreviewZoomOut.Contains(pos);
            // Still Consumed, so a press anywhere on the panel never reaches the world behind it;
            // changed reports whether the numeric commit above wrote anything.
            if (!contentRegion.Contains(pos) && !onPreviewControl)
                return new UiResult(true, changed, Command.None, -1);

            // Check for movement numeric field clicks (start editing)
            var numericField = HitTestMovementNumericField(layout, pos);
            // A press on a coordinate box opens it for typing and ends the click, so no other
            // button is tested on the same press.
            if (numericField != MovementNumericField.None)
            {
                StartMovementNumericEdit(numericField, data);
                return new UiResult(true, changed, Command.None, -1);
            }

            // Cancel movement edit if clicking elsewhere
            CancelMovementNumericEdit();

            // These references are taken before any branch runs, so a branch that adds, removes or
            // copies entries leaves them on the entries chosen when the click began.
            var animation = data.Animations[_animIndex];
            var frame = animation.Frames[_frameIndex];
            var spriteEntry = frame.Sprites[_spriteIndex];

            // Type never drops below 0 and has no upper limit here.
            if (layout.TypeMinus.Contains(pos)) { data.Type = Math.Max(0, data.Type - 1); changed = true; }
            if (layout.TypePlus.Contains(pos)) { data.Type += 1; changed = true; }

            // Changing _animIndex here only sticks because ActiveAnimationId is rewritten from it
            // at the end of this method; UpdatePreview then sees a new index and rewinds frames.
            if (layout.AnimPrev.Contains(pos)) { _animIndex = CycleIndex(_animIndex, data.Animations.Count, -1); changed = true; }
            if (layout.AnimNext.Contains(pos)) { _animIndex = CycleIndex(_animIndex, data.Animations.Count, 1); changed = true; }
            // New animations get the id anim_N from NextFreeIndex. Example: with only "idle", the
            // count is 1, so N starts at 2 and the id is anim_2. The new animation becomes
            // current, and frame, sprite and preview are rewound.
            if (layout.AnimAdd.Contains(pos))
            {
                data.Animations.Add(CreateDefaultAnimation(paletteSprite?.Id ?? 0, NextFreeIndex(data.Animations, a => a.Id, "anim_")));
                _animIndex = data.Animations.Count - 1;
                _frameIndex = 0;
                _spriteIndex = 0;
                _previewFrameIndex = 0;
                _previewElapsedMs = 0f;
                changed = true;
            }
            // At least one animation must remain. Removing the last one in the list moves the
            // cursor back one through the clamp.
            if (layout.AnimRemove.Contains(pos) && data.Animations.Count > 1)
            {
                data.Animations.RemoveAt(_animIndex);
                _animIndex = Math.Clamp(_animIndex, 0, data.Animations.Count - 1);
                _frameIndex = 0;
                _spriteIndex = 0;
                _previewFrameIndex = 0;
                _previewElapsedMs = 0f;
                changed = true;
            }
            // CloneAnimation keeps the source id, so the copy is renamed to the next free anim_N
            // before it is added; otherwise EnsureDefaults could match the original's id.
            if (layout.AnimCopy.Contains(pos))
            {
                var copy = CloneAnimation(animation, paletteSprite?.Id ?? 0);
                copy.Id = $"anim_{NextFreeIndex(data.Animations, a => a.Id, "anim_")}";
                data.Animations.Add(copy);
                _animIndex = data.Animations.Count - 1;
                _frameIndex = 0;
                _spriteIndex = 0;
                _previewFrameIndex = 0;
                _previewElapsedMs = 0f;
                changed = true;
            }

            // Animation loop count has a floor of 0 and no ceiling.
            if (layout.LoopMinus.Contains(pos)) { animation.Loop = Math.Max(0, animation.Loop - 1); changed = true; }
            if (layout.LoopPlus.Contains(pos)) { animation.Loop += 1; changed = true; }

            // Paging frames also moves the preview to that frame and zeroes its timer, so the
            // preview shows what is being edited; while playing, UpdatePreview carries on from
            // there.
            if (layout.FramePrev.Contains(pos)) { _frameIndex = CycleIndex(_frameIndex, animation.Frames.Count, -1); _spriteIndex = 0; _previewFrameIndex = _frameIndex; _previewElapsedMs = 0f; changed = true; }
            if (layout.FrameNext.Contains(pos)) { _frameIndex = CycleIndex(_frameIndex, animation.Frames.Count, 1); _spriteIndex = 0; _previewFrameIndex = _frameIndex; _previewElapsedMs = 0f; changed = true; }
            // Pausing copies the shown frame into the edit cursor, so later edits and handle drags
            // act on the frame visible in the preview.
            if (layout.PreviewPause.Contains(pos)) { _previewPaused = true; _frameIndex = _previewFrameIndex; _spriteIndex = 0; changed = true; }
            if (layout.PreviewPlay.Contains(pos)) { _previewPaused = false; changed = true; }
            // Stepping the preview works only while paused; while playing, UpdatePreview would
            // move it again on the next frame.
            if (layout.PreviewPrev.Contains(pos) && _previewPaused) { _previewFrameIndex = CycleIndex(_previewFrameIndex, animation.Frames.Count, -1); _frameIndex = _previewFrameIndex; _spriteIndex = 0; _previewElapsedMs = 0f; changed = true; }
            if (layout.PreviewNext.Contains(pos) && _previewPaused) { _previewFrameIndex = CycleIndex(_previewFrameIndex, animation.Frames.Count, 1); _frameIndex = _previewFrameIndex; _spriteIndex = 0; _previewElapsedMs = 0f; changed = true; }
            if (layout.ResetView.Contains(pos)) { ResetPreviewView(); changed = true; }
            // Zooming around the preview centre leaves the pan unchanged, because the
            // mouse-to-centre distance is zero in ZoomPreview's formula.
            if (layout.PreviewZoomIn.Contains(pos)) { ZoomPreview(1, new Point(layout.PreviewRect.X + layout.PreviewRect.Width / 2, layout.PreviewRect.Y + layout.PreviewRect.Height / 2), layout.PreviewRect); changed = true; }
            if (layout.PreviewZoomOut.Contains(pos)) { ZoomPreview(-1, new Point(layout.PreviewRect.X + layout.PreviewRect.Width / 2, layout.PreviewRect.Y + layout.PreviewRect.Height / 2), layout.PreviewRect); changed = true; }

            // The new frame goes to the end of the list and becomes the frame being edited and
            // shown.
            if (layout.FrameAdd.Contains(pos))
            {
                animation.Frames.Add(CreateDefaultFrame(paletteSprite?.Id ?? 0));
                _frameIndex = animation.Frames.Count - 1;
                _spriteIndex = 0;
                _previewFrameIndex = _frameIndex;
                _previewElapsedMs = 0f;
                changed = true;
            }
            // At least one frame must remain in the animation.
            if (layout.FrameRemove.Contains(pos) && animation.Frames.Count > 1)
            {
                animation.Frames.RemoveAt(_frameIndex);
                _frameIndex = Math.Clamp(_frameIndex, 0, animation.Frames.Count - 1);
                _spriteIndex = 0;
                _previewFrameIndex = _frameIndex;
                _previewElapsedMs = 0f;
                changed = true;
            }
            // The copy is appended at the end, not inserted after the frame it was copied from.
            if (layout.FrameCopy.Contains(pos))
            {
                var copy = CloneFrame(frame, paletteSprite?.Id ?? 0);
                animation.Frames.Add(copy);
                _frameIndex = animation.Frames.Count - 1;
                _spriteIndex = 0;
                _previewFrameIndex = _frameIndex;
                _previewElapsedMs = 0f;
                changed = true;
            }

            // Frame time moves in 10 ms steps with a floor of 0. A time of 0 makes UpdatePreview
            // stop on that frame.
            if (layout.TimeMinus.Contains(pos)) { frame.Time = Math.Max(0, frame.Time - 10); changed = true; }
            if (layout.TimePlus.Contains(pos)) { frame.Time += 10; changed = true; }
            // Hold switches between 0 (stay on this frame) and 200 ms; any other time also becomes
            // 0.
            if (layout.TimeHold.Contains(pos)) { frame.Time = frame.Time == 0 ? 200 : 0; changed = true; }

            if (layout.SpritePrev.Contains(pos)) { _spriteIndex = CycleIndex(_spriteIndex, frame.Sprites.Count, -1); changed = true; }
            if (layout.SpriteNext.Contains(pos)) { _spriteIndex = CycleIndex(_spriteIndex, frame.Sprites.Count, 1); changed = true; }
            if (layout.SpriteAdd.Contains(pos))
            {
                frame.Sprites.Add(CreateDefaultSprite(paletteSprite?.Id ?? 0));
                _spriteIndex = frame.Sprites.Count - 1;
                changed = true;
            }
            // At least one sprite must remain in the frame.
            if (layout.SpriteRemove.Contains(pos) && frame.Sprites.Count > 1)
            {
                frame.Sprites.RemoveAt(_spriteIndex);
                _spriteIndex = Math.Clamp(_spriteIndex, 0, frame.Sprites.Count - 1);
                changed = true;
            }
            // Does nothing when no palette sprite is selected.
            if (layout.UsePalette.Contains(pos) && paletteSprite != null)
            {
                spriteEntry.SpriteId = paletteSprite.Id;
                changed = true;
            }

            // Offsets move one unit per press in the sprite entry's local space; for finer or
            // larger moves the preview handles or other tools are needed.
            if (layout.OffsetXMinus.Contains(pos)) { spriteEntry.X -= 1f; changed = true; }
            if (layout.OffsetXPlus.Contains(pos)) { spriteEntry.X += 1f; changed = true; }
            if (layout.OffsetYMinus.Contains(pos)) { spriteEntry.Y -= 1f; changed = true; }
            if (layout.OffsetYPlus.Contains(pos)) { spriteEntry.Y += 1f; changed = true; }

            if (layout.FlipH.Contains(pos)) { spriteEntry.FlipH = !spriteEntry.FlipH; changed = true; }
            if (layout.FlipV.Contains(pos)) { spriteEntry.FlipV = !spriteEntry.FlipV; changed = true; }
            // C# % keeps the sign, so rotation stays between -360 and 360 but can be negative.
            // Example: 0 - 15 gives -15, and 350 + 15 = 365 % 360 gives 5.
            if (layout.RotMinus.Contains(pos)) { spriteEntry.Rotation = (spriteEntry.Rotation - 15f) % 360f; changed = true; }
            if (layout.RotPlus.Contains(pos)) { spriteEntry.Rotation = (spriteEntry.Rotation + 15f) % 360f; changed = true; }
            // Tile repeat counts stay at 1 or more.
            if (layout.TileHMinus.Contains(pos)) { spriteEntry.TileH = Math.Max(1, spriteEntry.TileH - 1); changed = true; }
            if (layout.TileHPlus.Contains(pos)) { spriteEntry.TileH += 1; changed = true; }
            if (layout.TileVMinus.Contains(pos)) { spriteEntry.TileV = Math.Max(1, spriteEntry.TileV - 1); changed = true; }
            if (layout.TileVPlus.Contains(pos)) { spriteEntry.TileV += 1; changed = true; }

            // Flag id has a floor of 0.
            if (layout.FlagMinus.Contains(pos)) { spriteEntry.FlagId = Math.Max(0, spriteEntry.FlagId - 1); changed = true; }
            if (layout.FlagPlus.Contains(pos)) { spriteEntry.FlagId += 1; changed = true; }

            // Stretch, added to each tile's step in pixels, is kept between 0 and 1024.
            if (layout.StretchXMinus.Contains(pos)) { spriteEntry.StretchX = Math.Max(0, spriteEntry.StretchX - 1); changed = true; }
            if (layout.StretchXPlus.Contains(pos)) { spriteEntry.StretchX = Math.Min(1024, spriteEntry.StretchX + 1); changed = true; }
            if (layout.StretchYMinus.Contains(pos)) { spriteEntry.StretchY = Math.Max(0, spriteEntry.StretchY - 1); changed = true; }
            if (layout.StretchYPlus.Contains(pos)) { spriteEntry.StretchY = Math.Min(1024, spriteEntry.StretchY + 1); changed = true; }

            if (layout.CollisionToggle.Contains(pos)) { spriteEntry.Solid = !spriteEntry.Solid; changed = true; }

            // The byte is widened to int before the arithmetic and clamped back to 0..255, so it
            // never wraps. Example: 253 + 5 = 258, which becomes 255.
            if (layout.HurtValueMinus.Contains(pos)) { data.HurtValue = (byte)Math.Max(0, data.HurtValue - 5); changed = true; }
            if (layout.HurtValuePlus.Contains(pos)) { data.HurtValue = (byte)Math.Min(255, data.HurtValue + 5); changed = true; }

            // Travel boundary offsets
            changed = HandleTravelBoundaryOffsetClicks(pos, layout, data, changed);

            // Movement
            changed = HandleMovementClicks(pos, layout, data, changed);

            // Stores the current animation's id so that EnsureDefaults, which moves _animIndex to
            // ActiveAnimationId, keeps the selection. Example: with "idle" and "anim_2", pressing
            // > sets the index to 1; without this write the next EnsureDefaults would find "idle"
            // and return to 0.
            data.ActiveAnimationId = data.Animations[_animIndex].Id;
            // Runs again after the edits so that removals or additions leave valid cursors and
            // non-empty frame and sprite lists before the next draw.
            EnsureDefaults(data, paletteSprite?.Id ?? 0);
            return new UiResult(true, changed, Command.None, -1);
        }

        /// <summary>
        /// Updates the movement cursor and list, then passes the press to the travel or path editor
        /// according to the current movement's type. changed comes in from earlier edits and is
        /// passed through so the result reflects the whole click.
        /// </summary>
        private bool HandleMovementClicks(Point pos, Layout layout, AnimatedEntityData data, bool changed)
        {
            if (layout.MovementPrev.Contains(pos) && data.Movements.Count > 0)
            {
                _movementIndex = CycleIndex(_movementIndex, data.Movements.Count, -1);
                _segmentIndex = 0;
                changed = true;
            }

            if (layout.MovementNext.Contains(pos) && data.Movements.Count > 0)
            {
                _movementIndex = CycleIndex(_movementIndex, data.Movements.Count, 1);
                _segmentIndex = 0;
                changed = true;
            }

            // New movements are named movement_N by NextFreeIndex and start as an empty path that
            // loops forever (-1).
            if (layout.MovementAdd.Contains(pos))
            {
                data.Movements.Add(CreateDefaultMovement(NextFreeIndex(data.Movements, m => m.Id, "movement_")));
                _movementIndex = data.Movements.Count - 1;
                _segmentIndex = 0;
                changed = true;
            }

            // Unlike animations, the movement list may become empty.
            if (layout.MovementRemove.Contains(pos) && data.Movements.Count > 0)
            {
                data.Movements.RemoveAt(_movementIndex);
                // Max(0, ...) keeps the upper bound from dropping below the lower one when the
                // list is now empty, since Math.Clamp throws when min exceeds max.
                _movementIndex = Math.Clamp(_movementIndex, 0, Math.Max(0, data.Movements.Count - 1));
                _segmentIndex = 0;
                changed = true;
            }

            if (data.Movements.Count > 0)
            {
                // Clamped again because removal or the data itself may have moved the cursor out
                // of range.
                _movementIndex = Math.Clamp(_movementIndex, 0, data.Movements.Count - 1);
                var movement = data.Movements[_movementIndex];

                // Movement type toggle handling
                if (layout.MovementTypePrev.Contains(pos) || layout.MovementTypeNext.Contains(pos))
                {
                    // Unknown or empty types count as path, which sits at position 0 of the type
                    // list.
                    var currentType = GetMovementFrameType(movement);

                    int currentTypeIndex = Array.IndexOf(MovementTypeOptions, currentType);
                    if (currentTypeIndex < 0) currentTypeIndex = 0;

                    if (layout.MovementTypePrev.Contains(pos))
                        currentTypeIndex = (currentTypeIndex - 1 + MovementTypeOptions.Length) % MovementTypeOptions.Length;
                    else
                        currentTypeIndex = (currentTypeIndex + 1) % MovementTypeOptions.Length;

                    string newType = MovementTypeOptions[currentTypeIndex];
                    // Switching type discards the movement's frames and their settings and builds
                    // fresh defaults; nothing is carried between path and travel.
                    ConvertMovementType(movement, newType, data);
                    changed = true;
                }

                // Now handle the appropriate editing section based on determined type
                if (IsMovementTravel(movement))
                {
                    // Both sub-editors test the speed and easing buttons, but only one of them
                    // runs for a given movement, so each button has one meaning per movement type.
                    changed = HandleTravelMovementClicks(pos, layout, movement, data, changed);
                }
                else
                {
                    changed = HandlePathMovementClicks(pos, layout, movement, data, changed);
                }
            }

            return changed;
        }

        /// <summary>
        /// Edits a travel movement, whose settings are all stored in the first frame's Variables.
        /// Loop lives on the movement itself here, not on the frame.
        /// </summary>
        private bool HandleTravelMovementClicks(Point pos, Layout layout, MovementData movement, AnimatedEntityData data, bool changed)
        {
            var frame = movement.MovementFrames.Count > 0 ? movement.MovementFrames[0] : null;
            if (frame == null) return changed;

            // Loop
            if (layout.MovementLoopMinus.Contains(pos))
            {
                // -1 is the lowest loop value and is shown as "inf" when drawn.
                movement.Loop = Math.Max(-1, movement.Loop - 1);
                changed = true;
            }
            if (layout.MovementLoopPlus.Contains(pos))
            {
                movement.Loop += 1;
                changed = true;
            }

            // Speed
            float speed = GetFrameVariableFloat(frame, "speed", 50f);
            if (layout.SegmentSpeedMinus.Contains(pos))
            {
                SetFrameVariable(frame, "speed", Math.Max(1f, speed - 5f));
                changed = true;
            }
            if (layout.SegmentSpeedPlus.Contains(pos))
            {
                SetFrameVariable(frame, "speed", speed + 5f);
                changed = true;
            }

            // Easing
            if (layout.SegmentEasingPrev.Contains(pos) || layout.SegmentEasingNext.Contains(pos))
            {
                // A missing or non-string easing reads as Linear.
                string currentEasing = GetFrameVariableString(frame, "easing", "Linear");
                int currentIdx = Array.IndexOf(EasingOptions, currentEasing);
                if (currentIdx < 0) currentIdx = 0;

                if (layout.SegmentEasingPrev.Contains(pos))
                    currentIdx = (currentIdx - 1 + EasingOptions.Length) % EasingOptions.Length;
                else
                    currentIdx = (currentIdx + 1) % EasingOptions.Length;

                SetFrameVariable(frame, "easing", EasingOptions[currentIdx]);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Edits a path movement through a typed copy decoded from the frame's Variables. Changes
        /// go to that copy and reach the data only through SyncPathFrameToVariables, which runs
        /// only when something in this click set changed.
        /// </summary>
        private bool HandlePathMovementClicks(Point pos, Layout layout, MovementData movement, AnimatedEntityData data, bool changed)
        {
            var pathFrame = GetOrCreatePathFrame(movement);

            // Loop
            if (layout.MovementLoopMinus.Contains(pos))
            {
                // Path loop lives on the decoded frame, unlike the travel loop stored on the
                // movement.
                pathFrame.Loop = Math.Max(-1, pathFrame.Loop - 1);
                changed = true;
            }
            if (layout.MovementLoopPlus.Contains(pos))
            {
                pathFrame.Loop += 1;
                changed = true;
            }

            // Start Mode
            if (layout.MovementStartModePrev.Contains(pos) || layout.MovementStartModeNext.Contains(pos))
            {
                int currentIdx = Array.IndexOf(StartModeOptions, pathFrame.StartMode);
                if (currentIdx < 0) currentIdx = 0;
                
                if (layout.MovementStartModePrev.Contains(pos))
                    currentIdx = (currentIdx - 1 + StartModeOptions.Length) % StartModeOptions.Length;
                else
                    currentIdx = (currentIdx + 1) % StartModeOptions.Length;
                
                pathFrame.StartMode = StartModeOptions[currentIdx];
                changed = true;
            }

            // Segment selection
            if (layout.SegmentPrev.Contains(pos) && pathFrame.Segments.Count > 0)
            {
                _segmentIndex = CycleIndex(_segmentIndex, pathFrame.Segments.Count, -1);
                changed = true;
            }
            if (layout.SegmentNext.Contains(pos) && pathFrame.Segments.Count > 0)
            {
                _segmentIndex = CycleIndex(_segmentIndex, pathFrame.Segments.Count, 1);
                changed = true;
            }
            // A new segment runs from the entity's own position to a point 50 units above it (Y -
            // 50), in the entity's room, at speed 50 with Linear easing.
            if (layout.SegmentAdd.Contains(pos))
            {
                pathFrame.Segments.Add(CreateDefaultSegment(data.X, data.Y, data.RoomId));
                _segmentIndex = pathFrame.Segments.Count - 1;
                changed = true;
            }
            if (layout.SegmentRemove.Contains(pos) && pathFrame.Segments.Count > 0)
            {
                pathFrame.Segments.RemoveAt(_segmentIndex);
                // Math.Max keeps the clamp range valid once the last segment is gone.
                _segmentIndex = Math.Clamp(_segmentIndex, 0, Math.Max(0, pathFrame.Segments.Count - 1));
                changed = true;
            }

            // Segment editing
            if (pathFrame.Segments.Count > 0)
            {
                _segmentIndex = Math.Clamp(_segmentIndex, 0, pathFrame.Segments.Count - 1);
                var seg = pathFrame.Segments[_segmentIndex];

                // From checkpoint cycling
                if (layout.SegmentFromPrev.Contains(pos) || layout.SegmentFromNext.Contains(pos))
                {
                    // Endpoint cycling needs a checkpoint list; without one these buttons do
                    // nothing and leave changed as it was.
                    if (_checkpoints != null && _checkpoints.Count > 0)
                    {
                        int delta = layout.SegmentFromPrev.Contains(pos) ? -1 : 1;
                        // CycleCheckpoint returns a new point holding only a checkpoint id, so any
                        // inline coordinates on the endpoint are replaced.
                        seg.From = CycleCheckpoint(seg.From, delta);
                        changed = true;
                    }
                }

                // To checkpoint cycling
                if (layout.SegmentToPrev.Contains(pos) || layout.SegmentToNext.Contains(pos))
                {
                    if (_checkpoints != null && _checkpoints.Count > 0)
                    {
                        int delta = layout.SegmentToPrev.Contains(pos) ? -1 : 1;
                        seg.To = CycleCheckpoint(seg.To, delta);
                        changed = true;
                    }
                }

                // Speed

                if (layout.SegmentSpeedMinus.Contains(pos))
                {
                    // A missing speed is treated as 50; the floor is 1.
                    seg.Speed = Math.Max(1f, (seg.Speed ?? 50f) - 5f);
                    changed = true;
                }
                if (layout.SegmentSpeedPlus.Contains(pos))
                {
                    seg.Speed = (seg.Speed ?? 50f) + 5f;
                    changed = true;
                }

                // Easing

                if (layout.SegmentEasingPrev.Contains(pos) || layout.SegmentEasingNext.Contains(pos))
                {
                    // A missing easing counts as Linear, and an unknown one restarts the cycle
                    // from the first option.
                    int idx = Array.IndexOf(EasingOptions, seg.PosEasing ?? "Linear");
                    if (idx < 0) idx = 0;
                    idx = layout.SegmentEasingPrev.Contains(pos)
                            ? (idx - 1 + EasingOptions.Length) % EasingOptions.Length
                            : (idx + 1) % EasingOptions.Length;
                    seg.PosEasing = EasingOptions[idx];
                    changed = true;
                }

                // Wait start

                if (layout.SegmentWaitStartMinus.Contains(pos))
                {
                    // Wait times move in steps of 100 with a floor of 0; a missing value counts as
                    // 0.
                    seg.WaitMsAtStart = Math.Max(0f, (seg.WaitMsAtStart ?? 0f) - 100f);
                    changed = true;
                }
                if (layout.SegmentWaitStartPlus.Contains(pos))
                {
                    seg.WaitMsAtStart = (seg.WaitMsAtStart ?? 0f) + 100f;
                    changed = true;
                }

                // Wait end

                if (layout.SegmentWaitEndMinus.Contains(pos))
                {
                    seg.WaitMsAtEnd = Math.Max(0f, (seg.WaitMsAtEnd ?? 0f) - 100f);
                    changed = true;
                }
                if (layout.SegmentWaitEndPlus.Contains(pos))
                {
                    seg.WaitMsAtEnd = (seg.WaitMsAtEnd ?? 0f) + 100f;
                    changed = true;
                }

                // Sync back to variables
                if (changed)
                {
                    // Writes into the first movement frame; changed may also be true from edits
                    // earlier in this click, so the frame is sometimes rewritten with unchanged
                    // values.
                    SyncPathFrameToVariables(movement.MovementFrames[0], pathFrame);
                }
            }
            else if (changed)
            {
                // Also writes back when no segments remain, so that removing the last segment, or
                // changing loop or start mode on an empty path, reaches the stored variables.
                SyncPathFrameToVariables(movement.MovementFrames[0], pathFrame);
            }

            return changed;
        }

        /// <summary>
        /// Creates the offset containers on first use; because DrawTravelBoundaryOffsetsSection
        /// calls these too, merely drawing the panel fills them in on the data.
        /// </summary>
        private static DirectionOffsetsData GetExitOffsets(AnimatedEntityData data)
        {
            data.TravelBoundaryOffsets ??= new TravelBoundaryOffsetsData();
            data.TravelBoundaryOffsets.Exit ??= new DirectionOffsetsData();
            return data.TravelBoundaryOffsets.Exit;
        }

        private static DirectionOffsetsData GetSpawnOffsets(AnimatedEntityData data)
        {
            data.TravelBoundaryOffsets ??= new TravelBoundaryOffsetsData();
            data.TravelBoundaryOffsets.Spawn ??= new DirectionOffsetsData();
            return data.TravelBoundaryOffsets.Spawn;
        }

        /// <summary>
        /// Each button moves one exit or spawn offset for one side by 1 unit; changed passes
        /// through from earlier edits in the same click.
        /// </summary>
        private bool HandleTravelBoundaryOffsetClicks(Point pos, Layout layout, AnimatedEntityData data, bool changed)
        {
            var exit = GetExitOffsets(data);
            var spawn = GetSpawnOffsets(data);

            if (layout.BoundaryNExitMinus.Contains(pos)) { exit.N -= 1f; changed = true; }
            if (layout.BoundaryNExitPlus.Contains(pos)) { exit.N += 1f; changed = true; }
            if (layout.BoundaryNSpawnMinus.Contains(pos)) { spawn.N -= 1f; changed = true; }
            if (layout.BoundaryNSpawnPlus.Contains(pos)) { spawn.N += 1f; changed = true; }

            if (layout.BoundaryEExitMinus.Contains(pos)) { exit.E -= 1f; changed = true; }
            if (layout.BoundaryEExitPlus.Contains(pos)) { exit.E += 1f; changed = true; }
            if (layout.BoundaryESpawnMinus.Contains(pos)) { spawn.E -= 1f; changed = true; }
            if (layout.BoundaryESpawnPlus.Contains(pos)) { spawn.E += 1f; changed = true; }

            if (layout.BoundarySExitMinus.Contains(pos)) { exit.S -= 1f; changed = true; }
            if (layout.BoundarySExitPlus.Contains(pos)) { exit.S += 1f; changed = true; }
            if (layout.BoundarySSpawnMinus.Contains(pos)) { spawn.S -= 1f; changed = true; }
            if (layout.BoundarySSpawnPlus.Contains(pos)) { spawn.S += 1f; changed = true; }

            if (layout.BoundaryWExitMinus.Contains(pos)) { exit.W -= 1f; changed = true; }
            if (layout.BoundaryWExitPlus.Contains(pos)) { exit.W += 1f; changed = true; }
            if (layout.BoundaryWSpawnMinus.Contains(pos)) { spawn.W -= 1f; changed = true; }
            if (layout.BoundaryWSpawnPlus.Contains(pos)) { spawn.W += 1f; changed = true; }

            return changed;
        }

        /// <summary>
        /// Serializes the typed path frame back into the frame's Variables. Segment property names
        /// are written in camelCase; ConvertToPathFrame reads them case-insensitively, so the two
        /// round-trip. When DefaultPosEasing is empty, any earlier defaultPosEasing value is left
        /// in place.
        /// </summary>
        private static void SyncPathFrameToVariables(MovementFrameData frame, PathMovementFrameData pathFrame)
        {
            var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            frame.Variables["startMode"] = JsonSerializer.SerializeToElement(pathFrame.StartMode, jsonOptions);
            frame.Variables["loop"] = JsonSerializer.SerializeToElement(pathFrame.Loop, jsonOptions);
            frame.Variables["segments"] = JsonSerializer.SerializeToElement(pathFrame.Segments, jsonOptions);
            if (!string.IsNullOrEmpty(pathFrame.DefaultPosEasing))
                frame.Variables["defaultPosEasing"] = JsonSerializer.SerializeToElement(pathFrame.DefaultPosEasing, jsonOptions);
        }

        /// <summary>
        /// Only the frame's Type is set; its Variables start empty, so ConvertToPathFrame reads the
        /// defaults (autoStart, loop -1, no segments).
        /// </summary>
        private static MovementData CreateDefaultMovement(int index)
        {
            return new MovementData
            {
                Id = $"movement_{index}",
                Loop = -1,
                MovementFrames = new List<MovementFrameData>
                {
                    new MovementFrameData { Type = "path" }
                }
            };
        }

        /// <summary>
        /// Only the first frame decides the type, ignoring case; a movement with no frames is not
        /// travel.
        /// </summary>
        private static bool IsMovementTravel(MovementData movement)
        {
            return movement.MovementFrames.Count > 0 &&
                   string.Equals(movement.MovementFrames[0].Type, "travel", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lower-cased for display and lookup in MovementTypeOptions; a null type and an empty
        /// frame list both give "path".
        /// </summary>
        private static string GetMovementFrameType(MovementData movement)
        {
            return movement.MovementFrames.Count > 0
                ? movement.MovementFrames[0].Type?.ToLowerInvariant() ?? "path"
                : "path";
        }

        /// <summary>
        /// Rebuilds the movement from scratch. Travel starts at the entity's own position and room
        /// and ends 50 units above it (Y - 50), at speed 50 with Linear easing, and Loop is set to
        /// 1. Path gets one empty path frame and Loop -1.
        /// </summary>
        private static void ConvertMovementType(MovementData movement, string newType, AnimatedEntityData data)
        {
            movement.MovementFrames.Clear();

            if (string.Equals(newType, "travel", StringComparison.OrdinalIgnoreCase))
            {
                var travelFrame = new MovementFrameData { Type = "travel" };
                SetFrameVariable(travelFrame, "fromRoom", data.RoomId);
                SetFrameVariable(travelFrame, "fromX", data.X);
                SetFrameVariable(travelFrame, "fromY", data.Y);
                SetFrameVariable(travelFrame, "toRoom", data.RoomId);
                SetFrameVariable(travelFrame, "toX", data.X);
                SetFrameVariable(travelFrame, "toY", data.Y - 50f);
                SetFrameVariable(travelFrame, "speed", 50f);
                SetFrameVariable(travelFrame, "easing", "Linear");
                movement.MovementFrames.Add(travelFrame);
                movement.Loop = 1;
            }
            else
            {
                // path
                movement.MovementFrames.Add(new MovementFrameData { Type = "path" });
                movement.Loop = -1;
            }
        }

        /// <summary>
        /// Accepts a JSON number, or a string parsed with the invariant culture; anything else
        /// gives the fallback. Example: "12.5" reads as 12.5, while "12,5" fails because
        /// NumberStyles.Float does not allow group separators, so the fallback is returned.
        /// </summary>
        private static float GetFrameVariableFloat(MovementFrameData frame, string key, float fallback)
        {
            if (frame.Variables.TryGetValue(key, out var el))
            {
                if (el.ValueKind == JsonValueKind.Number && el.TryGetSingle(out float f))
                    return f;
                if (el.ValueKind == JsonValueKind.String && float.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f2))
                    return f2;
            }
            return fallback;
        }

        /// <summary>
        /// A number that does not fit an Int32, such as 3.5, fails TryGetInt32 and gives the
        /// fallback, as does a non-integer string.
        /// </summary>
        private static int GetFrameVariableInt(MovementFrameData frame, string key, int fallback)
        {
            if (frame.Variables.TryGetValue(key, out var el))
            {
                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int v))
                    return v;
                if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v2))
                    return v2;
            }
            return fallback;
        }

        /// <summary>
        /// Only a JSON string counts; a number stored under the key still gives the fallback.
        /// </summary>
        private static string GetFrameVariableString(MovementFrameData frame, string key, string fallback)
        {
            if (frame.Variables.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String)
                return el.GetString() ?? fallback;
            return fallback;
        }

        /// <summary>
        /// Default serializer options are enough for single values; naming policies matter only for
        /// objects such as segments.
        /// </summary>
        private static void SetFrameVariable(MovementFrameData frame, string key, float value)
        {
            frame.Variables[key] = JsonSerializer.SerializeToElement(value);
        }

        private static void SetFrameVariable(MovementFrameData frame, string key, int value)
        {
            frame.Variables[key] = JsonSerializer.SerializeToElement(value);
        }

        private static void SetFrameVariable(MovementFrameData frame, string key, string value)
        {
            frame.Variables[key] = JsonSerializer.SerializeToElement(value);
        }

        /// <summary>
        /// Returns a decoded copy of the first frame typed "path". When none exists, every frame is
        /// replaced by one empty path frame, and the returned defaults are not linked to it until
        /// something syncs them back. DrawPathMovementDetails calls this too, so drawing can
        /// rebuild the frame list.
        /// </summary>
        private static PathMovementFrameData GetOrCreatePathFrame(MovementData movement)
        {
            foreach (var frame in movement.MovementFrames)
            {
                if (string.Equals(frame.Type, "path", StringComparison.OrdinalIgnoreCase))
                    return ConvertToPathFrame(frame);
            }
            var pathFrame = new PathMovementFrameData
            {
                Type = "path",
                StartMode = "autoStart",
                Loop = -1
            };
            movement.MovementFrames.Clear();
            movement.MovementFrames.Add(new MovementFrameData { Type = "path" });
            return pathFrame;
        }

        /// <summary>
        /// Reads each value with its default; a segments value that fails to parse is dropped,
        /// leaving an empty segment list.
        /// </summary>
        private static PathMovementFrameData ConvertToPathFrame(MovementFrameData frame)
        {
            var pathFrame = new PathMovementFrameData
            {
                Type = "path",
                StartMode = TryGetVariable(frame.Variables, "startMode", "autoStart"),
                Loop = TryGetVariable(frame.Variables, "loop", -1),
                DefaultPosEasing = TryGetVariable<string>(frame.Variables, "defaultPosEasing", null)
            };
            if (frame.Variables.TryGetValue("segments", out var segValue))
            {
                try
                {
                    // Segment keys are matched ignoring case, so camelCase from
                    // SyncPathFrameToVariables and PascalCase both load.
                    var segments = JsonSerializer.Deserialize<List<PathSegmentData>>(segValue.GetRawText(),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (segments != null) pathFrame.Segments = segments;
                }
                catch { }
            }
            return pathFrame;
        }

        /// <summary>
        /// Deserializes one stored value to T with default options, giving defaultValue when the
        /// key is missing, the value is JSON null or parsing fails. Example: loop stored as the
        /// string "3" does not parse as an int, so -1 is used.
        /// </summary>
        private static T TryGetVariable<T>(Dictionary<string, JsonElement> variables, string key, T defaultValue)
        {
            if (variables.TryGetValue(key, out var value))
            {
                try { return JsonSerializer.Deserialize<T>(value.GetRawText()) ?? defaultValue; }
                catch { }
            }
            return defaultValue;
        }

        private static PathSegmentData CreateDefaultSegment(float entityX, float entityY, int roomId)
        {
            return new PathSegmentData
            {
                From = new PathPointData
                {
                    RoomId = roomId,
                    X = entityX,
                    Y = entityY
                },
                To = new PathPointData
                {
                    RoomId = roomId,
                    X = entityX,
                    Y = entityY - 50f
                },
                Speed = 50f,
                PosEasing = "Linear"
            };
        }

        /// <summary>
        /// Steps an endpoint through the checkpoint list and wraps around. Example: with three
        /// checkpoints and the endpoint on index 0, delta -1 gives (0 - 1 + 3) % 3 = 2. An inline
        /// endpoint, or one naming an id not in the list, jumps to the first checkpoint whichever
        /// way is pressed.
        /// </summary>
        private PathPointData CycleCheckpoint(PathPointData current, int delta)
        {
            if (_checkpoints == null || _checkpoints.Count == 0)
                return current;

            int currentIndex = -1;
            if (current.IsCheckpointRef)
            {
                for (int i = 0; i < _checkpoints.Count; i++)
                {
                    if (string.Equals(_checkpoints[i].Id, current.CheckpointId, StringComparison.OrdinalIgnoreCase))
                    {
                        currentIndex = i;
                        break;
                    }
                }
            }

            int newIndex = currentIndex < 0 ? 0 : (currentIndex + delta + _checkpoints.Count) % _checkpoints.Count;
            var cp = _checkpoints[newIndex];
            // The result holds only the checkpoint id; room and coordinates come from the
            // checkpoint wherever the point is later resolved.
            return new PathPointData { CheckpointId = cp.Id };
        }

        /// <summary>
        /// Gives a point with concrete room and coordinates. Inline points are filled in place from
        /// the entity where values are missing, so the original object changes. Checkpoint
        /// references become a new inline copy of that checkpoint's position, or of the entity's
        /// position when the id is not found.
        /// </summary>
        private PathPointData EnsureInlinePoint(PathPointData point, AnimatedEntityData entityData)
        {
            if (!point.IsCheckpointRef)
            {
                point.RoomId ??= entityData.RoomId;
                point.X ??= entityData.X;
                point.Y ??= entityData.Y;
                return point;
            }

            if (_checkpoints != null)
            {
                for (int i = 0; i < _checkpoints.Count; i++)
                {
                    var cp = _checkpoints[i];
                    if (string.Equals(cp.Id, point.CheckpointId, StringComparison.OrdinalIgnoreCase))
                    {
                        return new PathPointData
                        {
                            RoomId = cp.RoomId,
                            X = cp.X,
                            Y = cp.Y
                        };
                    }
                }
            }

            return new PathPointData
            {
                RoomId = entityData.RoomId,
                X = entityData.X,
                Y = entityData.Y
            };
        }

        /// <summary>
        /// Returns the first coordinate box containing the point; these boxes exist in both travel
        /// and path layouts.
        /// </summary>
        private MovementNumericField HitTestMovementNumericField(Layout layout, Point pos)
        {
            if (layout.FromRoomValue.Contains(pos)) return MovementNumericField.FromRoom;
            if (layout.FromXValue.Contains(pos)) return MovementNumericField.FromX;
            if (layout.FromYValue.Contains(pos)) return MovementNumericField.FromY;
            if (layout.ToRoomValue.Contains(pos)) return MovementNumericField.ToRoom;
            if (layout.ToXValue.Contains(pos)) return MovementNumericField.ToX;
            if (layout.ToYValue.Contains(pos)) return MovementNumericField.ToY;
            return MovementNumericField.None;
        }

        /// <summary>
        /// Opens a coordinate box for typing, seeded with the current value in invariant culture so
        /// the commit parse accepts it, and puts the caret at the end. With no movement, or a path
        /// movement without segments, nothing opens even though the click is still consumed.
        /// </summary>
        private void StartMovementNumericEdit(MovementNumericField field, AnimatedEntityData data)
        {
            if (data.Movements.Count == 0) return;
            _movementIndex = Math.Clamp(_movementIndex, 0, data.Movements.Count - 1);
            var movement = data.Movements[_movementIndex];
            string value;

            if (IsMovementTravel(movement))
            {
                var frame = movement.MovementFrames[0];
                value = field switch
                {
                    MovementNumericField.FromRoom => GetFrameVariableInt(frame, "fromRoom", data.RoomId).ToString(CultureInfo.InvariantCulture),
                    MovementNumericField.FromX => GetFrameVariableFloat(frame, "fromX", data.X).ToString(CultureInfo.InvariantCulture),
                    MovementNumericField.FromY => GetFrameVariableFloat(frame, "fromY", data.Y).ToString(CultureInfo.InvariantCulture),
                    MovementNumericField.ToRoom => GetFrameVariableInt(frame, "toRoom", data.RoomId).ToString(CultureInfo.InvariantCulture),
                    MovementNumericField.ToX => GetFrameVariableFloat(frame, "toX", data.X).ToString(CultureInfo.InvariantCulture),
                    MovementNumericField.ToY => GetFrameVariableFloat(frame, "toY", data.Y).ToString(CultureInfo.InvariantCulture),
                    _ => string.Empty
                };
            }
            else
            {
                // Uses the same fallbacks as the path drawing code, so the text shown at the start
                // of editing matches the value on screen, apart from the F0 rounding used on
                // screen.
                if (!TryGetCurrentPathSegment(data, out _, out _, out var segment))
                    return;
                value = GetMovementNumericFieldValueText(field, segment, data);
            }

            _movementNumericField = field;
            _movementNumericText = value;
            _movementNumericCaret = _movementNumericText.Length;
            _movementNumericCaretBlinkTimer = 0f;
            _movementNumericKeyHeld = null;
            _movementNumericKeyHoldTime = 0f;
        }

        /// <summary>
        /// Closes the editor without writing anything; used both after a commit and to abandon an
        /// edit.
        /// </summary>
        private void CancelMovementNumericEdit()
        {
            _movementNumericField = MovementNumericField.None;
            _movementNumericText = string.Empty;
            _movementNumericCaret = 0;
            _movementNumericKeyHeld = null;
            _movementNumericKeyHoldTime = 0f;
        }

        /// <summary>
        /// Parses the typed text and writes it to the current movement, then closes the editor
        /// either way. Text that does not parse leaves the value unchanged. Travel frames are
        /// written even when the value is equal; path points are written only when the value
        /// differs, by more than 0.001 for coordinates, and only then is the frame synced.
        /// </summary>
        private bool CommitMovementNumericEdit(AnimatedEntityData data)
        {
            if (_movementNumericField == MovementNumericField.None)
                return false;
            if (data.Movements.Count == 0)
            {
                CancelMovementNumericEdit();
                return false;
            }

            _movementIndex = Math.Clamp(_movementIndex, 0, data.Movements.Count - 1);
            var movement = data.Movements[_movementIndex];
            // Trimmed so stray spaces do not make the parse fail.
            string text = _movementNumericText.Trim();
            bool changed = false;

            if (IsMovementTravel(movement))
            {
                var frame = movement.MovementFrames[0];
                switch (_movementNumericField)
                {
                    case MovementNumericField.FromRoom:
                        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v1))
                        { SetFrameVariable(frame, "fromRoom", v1); changed = true; }
                        break;
                    case MovementNumericField.FromX:
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v2))
                        { SetFrameVariable(frame, "fromX", v2); changed = true; }
                        break;
                    case MovementNumericField.FromY:
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v3))
                        { SetFrameVariable(frame, "fromY", v3); changed = true; }
                        break;
                    case MovementNumericField.ToRoom:
                        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v4))
                        { SetFrameVariable(frame, "toRoom", v4); changed = true; }
                        break;
                    case MovementNumericField.ToX:
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v5))
                        { SetFrameVariable(frame, "toX", v5); changed = true; }
                        break;
                    case MovementNumericField.ToY:
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v6))
                        { SetFrameVariable(frame, "toY", v6); changed = true; }
                        break;
                }
            }
            else
            {
                if (!TryGetCurrentPathSegment(data, out _, out var pathFrame, out var segment))
                {
                    CancelMovementNumericEdit();
                    return false;
                }

                // For a checkpoint endpoint these are new inline copies of the checkpoint's
                // position, so committing a change turns the endpoint into an inline point.
                // Example: From names a checkpoint at room 1 (10,20); typing 15 into From X stores
                // an inline room 1 (15,20).
                var fromPoint = EnsureInlinePoint(segment.From, data);
                var toPoint = EnsureInlinePoint(segment.To, data);

                switch (_movementNumericField)
                {
                    case MovementNumericField.FromRoom:
                        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v1))
                        { if (fromPoint.RoomId != v1) { fromPoint.RoomId = v1; changed = true; } }
                        break;
                    case MovementNumericField.FromX:
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v2))
                        { if (Math.Abs((fromPoint.X ?? data.X) - v2) > 0.001f) { fromPoint.X = v2; changed = true; } }
                        break;
                    case MovementNumericField.FromY:
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v3))
                        { if (Math.Abs((fromPoint.Y ?? data.Y) - v3) > 0.001f) { fromPoint.Y = v3; changed = true; } }
                        break;
                    case MovementNumericField.ToRoom:
                        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v4))
                        { if (toPoint.RoomId != v4) { toPoint.RoomId = v4; changed = true; } }
                        break;
                    case MovementNumericField.ToX:
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v5))
                        { if (Math.Abs((toPoint.X ?? data.X) - v5) > 0.001f) { toPoint.X = v5; changed = true; } }
                        break;
                    case MovementNumericField.ToY:
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v6))
                        { if (Math.Abs((toPoint.Y ?? data.Y) - v6) > 0.001f) { toPoint.Y = v6; changed = true; } }
                        break;
                }

                if (changed)
                {
                    // Assigned back because EnsureInlinePoint may have returned new objects rather
                    // than changing the stored ones.
                    segment.From = fromPoint;
                    segment.To = toPoint;
                    SyncPathFrameToVariables(movement.MovementFrames[0], pathFrame);
                }
            }

            CancelMovementNumericEdit();
            return changed;
        }

        /// <summary>
        /// Feeds one frame of keyboard input to the open coordinate box and returns true when the
        /// input was used. Enter commits and Escape cancels, each on its first down frame only.
        /// Back and Delete auto-repeat. Arrows, Home and End move the caret, and the typed
        /// character is inserted if allowed.
        /// </summary>
        public bool HandleMovementNumericInput(char character, Keys key,
            KeyboardState currentKeyboardState, KeyboardState previousKeyboardState,
            GameTime gameTime, AnimatedEntity selected)
        {
            if (_movementNumericField == MovementNumericField.None)
                return false;

            var data = GetActiveData(selected);
            // Without a GameTime the repeat timer assumes about one 60 Hz frame.
            float dt = gameTime != null ? (float)gameTime.ElapsedGameTime.TotalSeconds : 0.016f;

            if (key == Keys.Enter && !previousKeyboardState.IsKeyDown(Keys.Enter))
            {
                CommitMovementNumericEdit(data);
                return true;
            }
            if (key == Keys.Escape && !previousKeyboardState.IsKeyDown(Keys.Escape))
            {
                CancelMovementNumericEdit();
                return true;
            }

            bool isBackspace = currentKeyboardState.IsKeyDown(Keys.Back);
            bool isDelete = currentKeyboardState.IsKeyDown(Keys.Delete);

            bool shouldRepeat = false;
            if (isBackspace || isDelete)
            {
                Keys activeKey = isBackspace ? Keys.Back : Keys.Delete;
                // A new press, or a switch between Back and Delete, acts once at once and restarts
                // the hold timer.
                if (!previousKeyboardState.IsKeyDown(activeKey) || _movementNumericKeyHeld != activeKey)
                {
                    _movementNumericKeyHeld = activeKey;
                    _movementNumericKeyHoldTime = 0f;
                    shouldRepeat = true;
                }
                else
                {
                    _movementNumericKeyHoldTime += dt;
                    // While under the initial delay the repeat threshold is that delay; later
                    // presses subtract one interval each. Example: at 0.5 s the first repeat fires
                    // and the timer drops to 0.45, still under the delay, so the next repeat fires
                    // when it reaches 0.5 again, 0.05 s later.
                    float requiredTime = _movementNumericKeyHoldTime < TemplateRenameKeyRepeatInitialDelay
                        ? TemplateRenameKeyRepeatInitialDelay
                        : TemplateRenameKeyRepeatInterval;
                    if (_movementNumericKeyHoldTime >= requiredTime)
                    {
                        shouldRepeat = true;
                        _movementNumericKeyHoldTime -= TemplateRenameKeyRepeatInterval;
                    }
                }
            }
            else
            {
                _movementNumericKeyHeld = null;
                _movementNumericKeyHoldTime = 0f;
            }

            if (shouldRepeat && isBackspace)
            {
                if (_movementNumericCaret > 0)
                {
                    _movementNumericText = _movementNumericText.Remove(_movementNumericCaret - 1, 1);
                    _movementNumericCaret--;
                }
                return true;
            }
            if (shouldRepeat && isDelete)
            {
                if (_movementNumericCaret < _movementNumericText.Length)
                {
                    _movementNumericText = _movementNumericText.Remove(_movementNumericCaret, 1);
                }
                return true;
            }
            // A held key whose repeat is not yet due is still consumed, so it does not fall
            // through to the character handling.
            if (isBackspace || isDelete)
                return true;

            if (key == Keys.Left && !previousKeyboardState.IsKeyDown(Keys.Left))
            {
                if (_movementNumericCaret > 0) _movementNumericCaret--;
                return true;
            }
            if (key == Keys.Right && !previousKeyboardState.IsKeyDown(Keys.Right))
            {
                if (_movementNumericCaret < _movementNumericText.Length) _movementNumericCaret++;
                return true;
            }
            if (key == Keys.Home && !previousKeyboardState.IsKeyDown(Keys.Home))
            {
                _movementNumericCaret = 0;
                return true;
            }
            if (key == Keys.End && !previousKeyboardState.IsKeyDown(Keys.End))
            {
                _movementNumericCaret = _movementNumericText.Length;
                return true;
            }

            // Only digits, '-' and '.' can be typed, in any position and any number; whether the
            // text is a valid number is decided by the parse at commit.
            if (character != '\0' && IsValidMovementNumericChar(character))
            {
                _movementNumericText = _movementNumericText.Insert(_movementNumericCaret, character.ToString());
                _movementNumericCaret++;
                return true;
            }

            return false;
        }

        private static bool IsValidMovementNumericChar(char ch)
        {
            return char.IsDigit(ch) || ch == '-' || ch == '.';
        }

        /// <summary>
        /// Missing values on an endpoint show the entity's own room or position, matching the
        /// fallbacks in DrawPathMovementDetails.
        /// </summary>
        private string GetMovementNumericFieldValueText(MovementNumericField field, PathSegmentData segment, AnimatedEntityData data)
        {
            return field switch
            {
                MovementNumericField.FromRoom => (segment.From.RoomId ?? data.RoomId).ToString(CultureInfo.InvariantCulture),
                MovementNumericField.FromX => (segment.From.X ?? data.X).ToString(CultureInfo.InvariantCulture),
                MovementNumericField.FromY => (segment.From.Y ?? data.Y).ToString(CultureInfo.InvariantCulture),
                MovementNumericField.ToRoom => (segment.To.RoomId ?? data.RoomId).ToString(CultureInfo.InvariantCulture),
                MovementNumericField.ToX => (segment.To.X ?? data.X).ToString(CultureInfo.InvariantCulture),
                MovementNumericField.ToY => (segment.To.Y ?? data.Y).ToString(CultureInfo.InvariantCulture),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Finds the segment under the movement and segment cursors, clamping both. The out values
        /// are never null, even on failure, so callers can ignore the result without null checks.
        /// pathFrame is the decoded copy, so changes to it need SyncPathFrameToVariables to
        /// persist.
        /// </summary>
        private bool TryGetCurrentPathSegment(AnimatedEntityData data,
            out MovementData movement, out PathMovementFrameData pathFrame, out PathSegmentData segment)
        {
            movement = new MovementData();
            pathFrame = new PathMovementFrameData();
            segment = new PathSegmentData();

            if (data.Movements.Count == 0) return false;
            _movementIndex = Math.Clamp(_movementIndex, 0, data.Movements.Count - 1);
            movement = data.Movements[_movementIndex];
            pathFrame = GetOrCreatePathFrame(movement);
            if (pathFrame.Segments.Count == 0) return false;
            _segmentIndex = Math.Clamp(_segmentIndex, 0, pathFrame.Segments.Count - 1);
            segment = pathFrame.Segments[_segmentIndex];
            return true;
        }

        /// <summary>
        /// Checkpoint points show their id, or "?" when it is missing; inline points show room and
        /// whole-number coordinates. Example: room 3 at (12.4, 80) gives "R3(12,80)".
        /// </summary>
        private static string FormatPathPoint(PathPointData point)
        {
            if (point.IsCheckpointRef)
                return point.CheckpointId ?? "?";
            return $"R{point.RoomId}({point.X:F0},{point.Y:F0})";
        }

        /// <summary>
        /// Draws the whole panel. The SpriteBatch must already be begun, because this ends and
        /// restarts it: once with the content area as the scissor region for the scrolled rows,
        /// then with the earlier scissor and rasterizer state for the preview column, help lines
        /// and template list. Both restarts use point sampling and alpha blending. EnsureDefaults
        /// and several helpers it calls can add entries to the data while drawing.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, AnimatedEntity selected, SpriteDefinition paletteSprite, TryGetSpriteById tryGetSprite, IReadOnlyList<EntityListEntry> entries)
        {
            var data = GetActiveData(selected);
            EnsureDefaults(data, paletteSprite?.Id ?? 0);
            var layout = BuildLayout();
            // Panel background and header controls are drawn before clipping starts, so they never
            // scroll.
            spriteBatch.Draw(_pixel, Bounds, Color.Black * 0.8f);
            DrawRectOutline(spriteBatch, Bounds, Color.White * 0.6f);
            DrawLabel(spriteBatch, layout.Title, "Animated Entity Editor");
            DrawLabel(spriteBatch, layout.TargetLabel, EditSelected ? "Target: Selected" : "Target: Template");
            DrawButton(spriteBatch, layout.PlaceToggle, PlaceMode ? "Place: On" : "Place: Off", PlaceMode);
            DrawButton(spriteBatch, layout.EditSelectedToggle, EditSelected ? "Edit: Sel" : "Edit: Tmpl", EditSelected);
            DrawButton(spriteBatch, layout.ApplySpriteModeToggle, ApplySpriteMode ? "Apply: On" : "Apply: Off", ApplySpriteMode);
            DrawButton(spriteBatch, layout.NewTemplate, "New");
            DrawButton(spriteBatch, layout.UseSelected, "Use Sel");
            DrawButton(spriteBatch, layout.ApplyToSelected, "Apply");
            DrawButton(spriteBatch, layout.SaveAsTemplate, "Save Tmpl");
            DrawButton(spriteBatch, layout.UpdateTemplate, "Upd Tmpl");

            // Scrollable content: compute visible region
            var scrollRegion = GetContentScrollRegion();
            // Saved so the footer pass can put back exactly the scissor and rasterizer state the
            // caller had.
            var savedScissor = spriteBatch.GraphicsDevice.ScissorRectangle;
            var savedRs = spriteBatch.GraphicsDevice.RasterizerState;
            spriteBatch.End();
            var scrollRs = _scissorRasterizerState;
            spriteBatch.GraphicsDevice.ScissorRectangle = scrollRegion;
            // From here until End, anything outside the content area is clipped, which hides rows
            // scrolled above or below it.
            spriteBatch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend, rasterizerState: scrollRs);

            DrawLabel(spriteBatch, layout.AnimHeader, "Animations");
            DrawLabel(spriteBatch, layout.TypeLabel, $"Type {data.Type}");
            DrawButton(spriteBatch, layout.TypeMinus, "-");
            DrawButton(spriteBatch, layout.TypePlus, "+");
            DrawLabel(spriteBatch, layout.AnimLabel, $"Anim {_animIndex + 1}/{data.Animations.Count} ({data.ActiveAnimationId})");
            DrawButton(spriteBatch, layout.AnimPrev, "<");
            DrawButton(spriteBatch, layout.AnimNext, ">");
            DrawButton(spriteBatch, layout.AnimAdd, "+");
            DrawButton(spriteBatch, layout.AnimRemove, "-");
            DrawButton(spriteBatch, layout.AnimCopy, "Copy");
            DrawLabel(spriteBatch, layout.LoopLabel, $"Loop {data.Animations[_animIndex].Loop}");
            DrawButton(spriteBatch, layout.LoopMinus, "-");
            DrawButton(spriteBatch, layout.LoopPlus, "+");

            var animation = data.Animations[_animIndex];
            DrawLabel(spriteBatch, layout.FrameHeader, "Frames");
            DrawLabel(spriteBatch, layout.FrameLabel, $"Frame {_frameIndex + 1}/{animation.Frames.Count}");
            DrawButton(spriteBatch, layout.FramePrev, "<");
            DrawButton(spriteBatch, layout.FrameNext, ">");
            DrawButton(spriteBatch, layout.FrameAdd, "+");
            DrawButton(spriteBatch, layout.FrameRemove, "-");
            DrawButton(spriteBatch, layout.FrameCopy, "Copy");
            DrawLabel(spriteBatch, layout.TimeLabel, $"Time {animation.Frames[_frameIndex].Time}ms");
            DrawButton(spriteBatch, layout.TimeMinus, "-");
            DrawButton(spriteBatch, layout.TimePlus, "+");
            DrawButton(spriteBatch, layout.TimeHold, "Hold");

            var frame = animation.Frames[_frameIndex];
            DrawLabel(spriteBatch, layout.SpriteHeader, "Sprites");
            DrawLabel(spriteBatch, layout.SpriteLabel, $"Sprite {_spriteIndex + 1}/{frame.Sprites.Count}");
            DrawButton(spriteBatch, layout.SpritePrev, "<");
            DrawButton(spriteBatch, layout.SpriteNext, ">");
            DrawButton(spriteBatch, layout.SpriteAdd, "+");
            DrawButton(spriteBatch, layout.SpriteRemove, "-");
            DrawButton(spriteBatch, layout.UsePalette, "Use");
            var spriteEntry = frame.Sprites[_spriteIndex];
            DrawLabel(spriteBatch, layout.SpriteInfo, $"ID {spriteEntry.SpriteId} Flag {spriteEntry.FlagId}");
            DrawButton(spriteBatch, layout.OffsetXMinus, "X-");
            DrawButton(spriteBatch, layout.OffsetXPlus, "X+");
            DrawButton(spriteBatch, layout.OffsetYMinus, "Y-");
            DrawButton(spriteBatch, layout.OffsetYPlus, "Y+");
            DrawButton(spriteBatch, layout.FlipH, spriteEntry.FlipH ? "H On" : "H Off", spriteEntry.FlipH);
            DrawButton(spriteBatch, layout.FlipV, spriteEntry.FlipV ? "V On" : "V Off", spriteEntry.FlipV);
            DrawButton(spriteBatch, layout.RotMinus, "Rot-");
            DrawButton(spriteBatch, layout.RotPlus, "Rot+");
            DrawButton(spriteBatch, layout.TileHMinus, "TH-");
            DrawButton(spriteBatch, layout.TileHPlus, "TH+");
            DrawButton(spriteBatch, layout.TileVMinus, "TV-");
            DrawButton(spriteBatch, layout.TileVPlus, "TV+");
            DrawButton(spriteBatch, layout.FlagMinus, "F-");
            DrawButton(spriteBatch, layout.FlagPlus, "F+");
            DrawButton(spriteBatch, layout.StretchXMinus, "SX-");
            DrawButton(spriteBatch, layout.StretchXPlus, "SX+");
            DrawButton(spriteBatch, layout.StretchYMinus, "SY-");
            DrawButton(spriteBatch, layout.StretchYPlus, "SY+");
            DrawCollisionToggle(spriteBatch, layout.CollisionToggle, spriteEntry.Solid);
            DrawLabel(spriteBatch, layout.HurtHeader, "Hurt");
            DrawLabel(spriteBatch, layout.HurtValueLabel, $"Value: {data.HurtValue}");
            DrawButton(spriteBatch, layout.HurtValueMinus, "-");
            DrawButton(spriteBatch, layout.HurtValuePlus, "+");
            DrawTravelBoundaryOffsetsSection(spriteBatch, layout, data);
            DrawMovementSection(spriteBatch, layout, data);
            // Ends the clipped pass before the device scissor is restored; changing it while the
            // batch is open would not affect the batched sprites.
            spriteBatch.End();

            // Restore non-scissored state for footer/preview controls
            spriteBatch.GraphicsDevice.ScissorRectangle = savedScissor;
            spriteBatch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend, rasterizerState: savedRs);

            DrawLabel(spriteBatch, layout.PreviewLabel, "Preview");
            DrawAnimationPreview(spriteBatch, layout.PreviewRect, data, tryGetSprite);
            // The frame counter is shown only while paused, when stepping is allowed.
            if (_previewPaused)
                DrawLabel(spriteBatch, layout.PreviewFrameInfo, $"Frame {_previewFrameIndex + 1}/{animation.Frames.Count}");
            // Pause is highlighted while playing; Play and the step buttons are drawn greyed out
            // until the preview is paused.
            DrawButton(spriteBatch, layout.PreviewPause, "II", !_previewPaused);
            DrawButton(spriteBatch, layout.PreviewPlay, "PL", false, _previewPaused);
            DrawButton(spriteBatch, layout.PreviewPrev, "<", false, _previewPaused);
            DrawButton(spriteBatch, layout.PreviewNext, ">", false, _previewPaused);
            DrawButton(spriteBatch, layout.ResetView, "Reset View");
            DrawButton(spriteBatch, layout.PreviewZoomIn, "+");
            DrawButton(spriteBatch, layout.PreviewZoomOut, "-");
            DrawLabel(spriteBatch, layout.PreviewZoomLabel, $"{_previewZoom:F2}x");

            // Drawn only after the user has scrolled, as a reminder that rows are hidden above.
            if (_contentScroll > 0)
                DrawLabel(spriteBatch, new Rectangle(Bounds.X + 8, Bounds.Bottom - 48, 200, EntityListRowHeight),
                    $"[Scroll: {_contentScroll}px - wheel to scroll]");

            DrawLabel(spriteBatch, layout.HelpLine1, "Edit sprite: pick Anim/Frame/Sprite, select tile in palette, click Use. Or press A for Apply mode, then click palette tiles.");
            DrawLabel(spriteBatch, layout.HelpLine2, "Apply: On = palette clicks set current sprite. Toggle: click button (editor in front) or press A.");
            // Drawn last, after the help text, with its own scissor pass.
            DrawEntityList(spriteBatch, layout, entries);
        }

        /// <summary>
        /// Advances the preview once per update. A change of selected entity, edit target or
        /// animation first rewinds the preview and frame cursor to frame 0. While playing, elapsed
        /// time moves through frames, and the edit cursor is then set to the shown frame.
        /// </summary>
        public void UpdatePreview(GameTime gameTime, AnimatedEntity selected)
        {
            var data = GetActiveData(selected);
            EnsureDefaults(data, 0);

            if (_lastSelectedEntity != selected || _lastEditSelected != EditSelected)
            {
                _lastSelectedEntity = selected;
                _lastEditSelected = EditSelected;
                _lastAnimIndex = -1;
                _previewFrameIndex = 0;
                _frameIndex = 0;
                _previewElapsedMs = 0f;
            }

            // Catches animation changes made anywhere, including EnsureDefaults following
            // ActiveAnimationId.
            if (_lastAnimIndex != _animIndex)
            {
                _lastAnimIndex = _animIndex;
                _previewFrameIndex = 0;
                _frameIndex = 0;
                _previewElapsedMs = 0f;
            }

            var animation = data.Animations[_animIndex];
            if (animation.Frames.Count == 0)
                return;

            _previewFrameIndex = Math.Clamp(_previewFrameIndex, 0, animation.Frames.Count - 1);
            if (!_previewPaused)
            {
                var frame = animation.Frames[_previewFrameIndex];
                // A frame with time 0 holds: no time is added, so the preview stays on it until
                // stepped or unpaused elsewhere.
                if (frame.Time > 0)
                {
                    _previewElapsedMs += (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                    // The loop allows several frames to pass in one update. Example: frames of 100
                    // ms each, 50 ms already elapsed and an update of 180 ms gives 230;
                    // subtracting 100 twice moves two frames ahead (wrapping past the last) and
                    // leaves 30 ms.
                    while (_previewElapsedMs >= frame.Time)
                    {
                        _previewElapsedMs -= frame.Time;
                        _previewFrameIndex++;
                        if (_previewFrameIndex >= animation.Frames.Count)
                            _previewFrameIndex = 0;
                        frame = animation.Frames[_previewFrameIndex];
                        // Landing on a holding frame drops the leftover time and stops, so it does
                        // not spin forever on a zero time.
                        if (frame.Time <= 0)
                        {
                            _previewElapsedMs = 0f;
                            break;
                        }
                    }
                }
            }
            // Keeps edits on the frame being shown, even while playing.
            _frameIndex = _previewFrameIndex;
        }

        /// <summary>
        /// Draws the template's current preview frame at pos with a tint, without the zoom or pan
        /// of the panel preview. It draws Template, never the selected entity's data. The
        /// SpriteBatch must already be begun.
        /// </summary>
        public void DrawPreview(SpriteBatch spriteBatch, Vector2 pos, Color color, TryGetSpriteById tryGetSprite)
        {
            EnsureDefaults(Template, 0);
            var animation = Template.Animations[_animIndex];
            var frame = animation.Frames[Math.Clamp(_previewFrameIndex, 0, animation.Frames.Count - 1)];
            foreach (var entry in frame.Sprites)
            {
                if (!tryGetSprite(entry.SpriteId, out var def))
                    continue;
                // Each entry is drawn as a grid of TileH by TileV copies; each copy's step is the
                // sprite size plus the stretch, and the scale widens the sprite to fill that step
                // so copies touch. Example: a 16 px sprite with StretchX 4 steps 20 px with scale
                // 1.25.
                int tileH = Math.Max(1, entry.TileH);
                int tileV = Math.Max(1, entry.TileV);
                int stretchX = Math.Max(0, entry.StretchX);
                int stretchY = Math.Max(0, entry.StretchY);
                int stepWidth = def.Width + stretchX;
                int stepHeight = def.Height + stretchY;
                SpriteEffects effects = SpriteEffects.None;
                if (entry.FlipH)
                    effects |= SpriteEffects.FlipHorizontally;
                if (entry.FlipV)
                    effects |= SpriteEffects.FlipVertically;
                float rotation = MathHelper.ToRadians(entry.Rotation);
                // Origin is the sprite centre in source pixels, so rotation and flips turn each
                // tile about its own centre.
                var origin = new Vector2(def.Width / 2f, def.Height / 2f);
                float scaleX = (float)stepWidth / def.Width;
                float scaleY = (float)stepHeight / def.Height;
                for (int ty = 0; ty < tileV; ty++)
                {
                    for (int tx = 0; tx < tileH; tx++)
                    {
                        var offset = new Vector2(entry.X + (tx * stepWidth), entry.Y + (ty * stepHeight));
                        var drawPos = pos + offset;
                        var originScaled = new Vector2(origin.X * scaleX, origin.Y * scaleY);
                        // The tile's top-left corner is cut to whole pixels, then the origin
                        // offset is added back, so point-sampled tiles do not blur or shimmer at
                        // fractional positions.
                        var alignedPos = drawPos - originScaled;
                        alignedPos = new Vector2((int)alignedPos.X, (int)alignedPos.Y);
                        drawPos = alignedPos + originScaled;
                        spriteBatch.Draw(_tileset, drawPos, def.SourceRect, color, rotation, origin, new Vector2(scaleX, scaleY), effects, 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Draws one frame of the active data inside the preview rectangle with zoom and pan,
        /// clipped to that rectangle, and restores the batch state it found afterwards. Handles for
        /// the selected sprite are added only while paused and only when that sprite resolves.
        /// </summary>
        private void DrawAnimationPreview(SpriteBatch spriteBatch, Rectangle rect, AnimatedEntityData data, TryGetSpriteById tryGetSprite)
        {
            // The background and outline are drawn before the clip starts, so the border is never
            // cut off.
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.5f);
            EnsureDefaults(data, 0);
            var animation = data.Animations[_animIndex];
            if (animation.Frames.Count == 0)
                return;
            var frame = animation.Frames[Math.Clamp(_previewFrameIndex, 0, animation.Frames.Count - 1)];
            var oldScissor = spriteBatch.GraphicsDevice.ScissorRectangle;
            var oldRs = spriteBatch.GraphicsDevice.RasterizerState;
            spriteBatch.End();
            var rs = _scissorRasterizerState;
            spriteBatch.GraphicsDevice.ScissorRectangle = rect;
            spriteBatch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend, rasterizerState: rs);
            var previewOrigin = new Vector2(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);
            bool isPreviewPaused = _previewPaused;
            var selectedEntry = isPreviewPaused && _spriteIndex >= 0 && _spriteIndex < frame.Sprites.Count
                ? frame.Sprites[_spriteIndex]
                : null;
            SpriteDefinition selectedDef = null;
            if (isPreviewPaused && selectedEntry != null)
            {
                // When the selected sprite cannot be resolved, handles are switched off for this
                // draw only; the field itself stays paused.
                if (!tryGetSprite(selectedEntry.SpriteId, out var tmp))
                    isPreviewPaused = false;
                else
                    selectedDef = tmp;
            }
            foreach (var entry in frame.Sprites)
            {
                if (!tryGetSprite(entry.SpriteId, out var def))
                    continue;
                int tileH = Math.Max(1, entry.TileH);
                int tileV = Math.Max(1, entry.TileV);
                int stretchX = Math.Max(0, entry.StretchX);
                int stretchY = Math.Max(0, entry.StretchY);
                int stepWidth = def.Width + stretchX;
                int stepHeight = def.Height + stretchY;
                SpriteEffects effects = SpriteEffects.None;
                if (entry.FlipH)
                    effects |= SpriteEffects.FlipHorizontally;
                if (entry.FlipV)
                    effects |= SpriteEffects.FlipVertically;
                float rotation = MathHelper.ToRadians(entry.Rotation);
                var origin = new Vector2(def.Width / 2f, def.Height / 2f);
                // Zoom is folded into the scale, so one Draw call per tile gives size and zoom
                // together.
                float scaleX = (float)stepWidth / def.Width * _previewZoom;
                float scaleY = (float)stepHeight / def.Height * _previewZoom;
                for (int ty = 0; ty < tileV; ty++)
                {
                    for (int tx = 0; tx < tileH; tx++)
                    {
                        var offset = new Vector2(entry.X + (tx * stepWidth), entry.Y + (ty * stepHeight));
                        // The same mapping ScreenToPreviewWorld inverts: the entry's world offset
                        // minus the pan, times the zoom, from the rectangle's centre.
                        var baseDrawPos = previewOrigin + (offset - _previewPan) * _previewZoom;
                        var originScaled = new Vector2(origin.X * scaleX, origin.Y * scaleY);
                        var alignedPos = baseDrawPos - originScaled;
                        // Rounding here, where DrawPreview truncates, keeps tiles from jumping by
                        // a pixel when zoomed positions sit just below a whole number.
                        alignedPos = new Vector2((int)System.Math.Round(alignedPos.X), (int)System.Math.Round(alignedPos.Y));
                        var drawPos = alignedPos + originScaled;
                        spriteBatch.Draw(_tileset, drawPos, def.SourceRect, Color.White, rotation, origin, new Vector2(scaleX, scaleY), effects, 0f);
                    }
                }
            }
            if (isPreviewPaused && selectedEntry != null && selectedDef != null)
            {
                // Drawn after all sprites so the handles sit on top.
                _previewHandles.Draw(spriteBatch, selectedEntry, selectedDef, previewOrigin, _previewZoom, _previewPan);
            }
            spriteBatch.End();
            spriteBatch.GraphicsDevice.ScissorRectangle = oldScissor;
            spriteBatch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend, rasterizerState: oldRs);
        }

        /// <summary>
        /// Draws the movement list controls and, for the current movement, the travel or path
        /// details. Drawing clamps _movementIndex, so a shrunken list is also corrected here.
        /// </summary>
        private void DrawMovementSection(SpriteBatch spriteBatch, Layout layout, AnimatedEntityData data)
        {
            DrawLabel(spriteBatch, layout.MovementHeader, "Movement");
            int movCount = data.Movements.Count;
            // An empty list shows "Mov 0/0" instead of a one-based index.
            DrawLabel(spriteBatch, layout.MovementLabel, $"Mov {(movCount > 0 ? _movementIndex + 1 : 0)}/{movCount}");
            DrawButton(spriteBatch, layout.MovementPrev, "<");
            DrawButton(spriteBatch, layout.MovementNext, ">");
            DrawButton(spriteBatch, layout.MovementAdd, "+");
            DrawButton(spriteBatch, layout.MovementRemove, "-");

            if (movCount > 0)
            {
                _movementIndex = Math.Clamp(_movementIndex, 0, movCount - 1);
                var movement = data.Movements[_movementIndex];
                bool isTravel = IsMovementTravel(movement);
                string currentType = GetMovementFrameType(movement);

                DrawLabel(spriteBatch, layout.MovementIdLabel, "ID: " + movement.Id);
                DrawLabel(spriteBatch, layout.MovementTypeLabel, "Type: " + currentType);
                DrawButton(spriteBatch, layout.MovementTypePrev, "<");
                DrawButton(spriteBatch, layout.MovementTypeNext, ">");

                if (isTravel)
                {
                    DrawTravelMovementDetails(spriteBatch, layout, movement, data);
                }
                else
                {
                    DrawPathMovementDetails(spriteBatch, layout, movement, data);
                }
            }
        }

        /// <summary>
        /// Each row shows one side's exit and spawn offsets rounded to whole numbers, followed by
        /// their two pairs of -/+ buttons.
        /// </summary>
        private void DrawTravelBoundaryOffsetsSection(SpriteBatch spriteBatch, Layout layout, AnimatedEntityData data)
        {
            var exit = GetExitOffsets(data);
            var spawn = GetSpawnOffsets(data);

            DrawLabel(spriteBatch, layout.BoundaryHeader, "Travel Room Offsets");
            DrawLabel(spriteBatch, layout.BoundaryExitHeader, "Exit");
            DrawLabel(spriteBatch, layout.BoundarySpawnHeader, "Spawn");

            DrawLabel(spriteBatch, layout.BoundaryNLabel, $"N  {exit.N:F0}  {spawn.N:F0}");
            DrawButton(spriteBatch, layout.BoundaryNExitMinus, "-");
            DrawButton(spriteBatch, layout.BoundaryNExitPlus, "+");
            DrawButton(spriteBatch, layout.BoundaryNSpawnMinus, "-");
            DrawButton(spriteBatch, layout.BoundaryNSpawnPlus, "+");

            DrawLabel(spriteBatch, layout.BoundaryELabel, $"E  {exit.E:F0}  {spawn.E:F0}");
            DrawButton(spriteBatch, layout.BoundaryEExitMinus, "-");
            DrawButton(spriteBatch, layout.BoundaryEExitPlus, "+");
            DrawButton(spriteBatch, layout.BoundaryESpawnMinus, "-");
            DrawButton(spriteBatch, layout.BoundaryESpawnPlus, "+");

            DrawLabel(spriteBatch, layout.BoundarySLabel, $"S  {exit.S:F0}  {spawn.S:F0}");
            DrawButton(spriteBatch, layout.BoundarySExitMinus, "-");
            DrawButton(spriteBatch, layout.BoundarySExitPlus, "+");
            DrawButton(spriteBatch, layout.BoundarySSpawnMinus, "-");
            DrawButton(spriteBatch, layout.BoundarySSpawnPlus, "+");

            DrawLabel(spriteBatch, layout.BoundaryWLabel, $"W  {exit.W:F0}  {spawn.W:F0}");
            DrawButton(spriteBatch, layout.BoundaryWExitMinus, "-");
            DrawButton(spriteBatch, layout.BoundaryWExitPlus, "+");
            DrawButton(spriteBatch, layout.BoundaryWSpawnMinus, "-");
            DrawButton(spriteBatch, layout.BoundaryWSpawnPlus, "+");
        }

        /// <summary>
        /// Shows a travel movement; every value is read from the first frame's Variables with the
        /// entity's position, speed 50 or Linear as fallbacks. Shown values are rounded with F0,
        /// while editing starts from the full value.
        /// </summary>
        private void DrawTravelMovementDetails(SpriteBatch spriteBatch, Layout layout, MovementData movement, AnimatedEntityData data)
        {
            // A negative loop shows as "inf".
            string loopStr = movement.Loop < 0 ? "inf" : movement.Loop.ToString();
            DrawLabel(spriteBatch, layout.MovementLoopLabel, "Loop: " + loopStr);
            DrawButton(spriteBatch, layout.MovementLoopMinus, "-");
            DrawButton(spriteBatch, layout.MovementLoopPlus, "+");

            var frame = movement.MovementFrames.Count > 0 ? movement.MovementFrames[0] : null;
            if (frame == null) return;

            int fromRoom = GetFrameVariableInt(frame, "fromRoom", data.RoomId);
            float fromX = GetFrameVariableFloat(frame, "fromX", data.X);
            float fromY = GetFrameVariableFloat(frame, "fromY", data.Y);
            int toRoom = GetFrameVariableInt(frame, "toRoom", data.RoomId);
            float toX = GetFrameVariableFloat(frame, "toX", data.X);
            float toY = GetFrameVariableFloat(frame, "toY", data.Y);
            float speed = GetFrameVariableFloat(frame, "speed", 50f);
            string easing = GetFrameVariableString(frame, "easing", "Linear");

            DrawLabel(spriteBatch, layout.FromCoordsLabel, "From:");
            DrawLabel(spriteBatch, layout.FromRoomLabel, "R");
            // The coordinate boxes double as click targets for HitTestMovementNumericField and
            // show the typed text while being edited.
            DrawMovementNumericField(spriteBatch, layout.FromRoomValue, fromRoom.ToString(CultureInfo.InvariantCulture), MovementNumericField.FromRoom);
            DrawLabel(spriteBatch, layout.FromXLabel, "X");
            DrawMovementNumericField(spriteBatch, layout.FromXValue, fromX.ToString("F0", CultureInfo.InvariantCulture), MovementNumericField.FromX);
            DrawLabel(spriteBatch, layout.FromYLabel, "Y");
            DrawMovementNumericField(spriteBatch, layout.FromYValue, fromY.ToString("F0", CultureInfo.InvariantCulture), MovementNumericField.FromY);

            DrawLabel(spriteBatch, layout.ToCoordsLabel, "To:");
            DrawLabel(spriteBatch, layout.ToRoomLabel, "R");
            DrawMovementNumericField(spriteBatch, layout.ToRoomValue, toRoom.ToString(CultureInfo.InvariantCulture), MovementNumericField.ToRoom);
            DrawLabel(spriteBatch, layout.ToXLabel, "X");
            DrawMovementNumericField(spriteBatch, layout.ToXValue, toX.ToString("F0", CultureInfo.InvariantCulture), MovementNumericField.ToX);
            DrawLabel(spriteBatch, layout.ToYLabel, "Y");
            DrawMovementNumericField(spriteBatch, layout.ToYValue, toY.ToString("F0", CultureInfo.InvariantCulture), MovementNumericField.ToY);

            DrawLabel(spriteBatch, layout.SegmentSpeedLabel, $"Speed: {speed:F0}");
            DrawButton(spriteBatch, layout.SegmentSpeedMinus, "-");
            DrawButton(spriteBatch, layout.SegmentSpeedPlus, "+");
            DrawLabel(spriteBatch, layout.SegmentEasingLabel, "Ease: " + easing);
            DrawButton(spriteBatch, layout.SegmentEasingPrev, "<");
            DrawButton(spriteBatch, layout.SegmentEasingNext, ">");
        }

        /// <summary>
        /// Shows a path movement through a decoded copy of its path frame. Note that
        /// GetOrCreatePathFrame may replace the movement's frames when no path frame exists, so
        /// this draw can change data.
        /// </summary>
        private void DrawPathMovementDetails(SpriteBatch spriteBatch, Layout layout, MovementData movement, AnimatedEntityData data)
        {
            var pathFrame = GetOrCreatePathFrame(movement);

            string loopStr = pathFrame.Loop < 0 ? "inf" : pathFrame.Loop.ToString();
            DrawLabel(spriteBatch, layout.MovementLoopLabel, "Loop: " + loopStr);
            DrawButton(spriteBatch, layout.MovementLoopMinus, "-");
            DrawButton(spriteBatch, layout.MovementLoopPlus, "+");

            DrawLabel(spriteBatch, layout.MovementStartModeLabel, "Start: " + pathFrame.StartMode);
            DrawButton(spriteBatch, layout.MovementStartModePrev, "<");
            DrawButton(spriteBatch, layout.MovementStartModeNext, ">");

            int segCount = pathFrame.Segments.Count;
            DrawLabel(spriteBatch, layout.SegmentHeader, "Segment");
            DrawLabel(spriteBatch, layout.SegmentLabel, $"{(segCount > 0 ? _segmentIndex + 1 : 0)}/{segCount}");
            DrawButton(spriteBatch, layout.SegmentPrev, "<");
            DrawButton(spriteBatch, layout.SegmentNext, ">");
            DrawButton(spriteBatch, layout.SegmentAdd, "+");
            DrawButton(spriteBatch, layout.SegmentRemove, "-");

            if (segCount > 0)
            {
                // Clamped here as well because segments may have been removed since the last
                // click.
                _segmentIndex = Math.Clamp(_segmentIndex, 0, segCount - 1);
                var seg = pathFrame.Segments[_segmentIndex];
                string fromStr = FormatPathPoint(seg.From);
                string toStr = FormatPathPoint(seg.To);
                DrawLabel(spriteBatch, layout.SegmentFromLabel, "From: " + fromStr);
                DrawButton(spriteBatch, layout.SegmentFromPrev, "<");
                DrawButton(spriteBatch, layout.SegmentFromNext, ">");
                DrawLabel(spriteBatch, layout.SegmentToLabel, "To: " + toStr);
                DrawButton(spriteBatch, layout.SegmentToPrev, "<");
                DrawButton(spriteBatch, layout.SegmentToNext, ">");

                DrawLabel(spriteBatch, layout.FromCoordsLabel, "From:");
                DrawLabel(spriteBatch, layout.FromRoomLabel, "R");
                DrawMovementNumericField(spriteBatch, layout.FromRoomValue, (seg.From.RoomId ?? data.RoomId).ToString(CultureInfo.InvariantCulture), MovementNumericField.FromRoom);
                DrawLabel(spriteBatch, layout.FromXLabel, "X");
                DrawMovementNumericField(spriteBatch, layout.FromXValue, (seg.From.X ?? data.X).ToString("F0", CultureInfo.InvariantCulture), MovementNumericField.FromX);
                DrawLabel(spriteBatch, layout.FromYLabel, "Y");
                DrawMovementNumericField(spriteBatch, layout.FromYValue, (seg.From.Y ?? data.Y).ToString("F0", CultureInfo.InvariantCulture), MovementNumericField.FromY);

                DrawLabel(spriteBatch, layout.ToCoordsLabel, "To:");
                DrawLabel(spriteBatch, layout.ToRoomLabel, "R");
                DrawMovementNumericField(spriteBatch, layout.ToRoomValue, (seg.To.RoomId ?? data.RoomId).ToString(CultureInfo.InvariantCulture), MovementNumericField.ToRoom);
                DrawLabel(spriteBatch, layout.ToXLabel, "X");
                DrawMovementNumericField(spriteBatch, layout.ToXValue, (seg.To.X ?? data.X).ToString("F0", CultureInfo.InvariantCulture), MovementNumericField.ToX);
                DrawLabel(spriteBatch, layout.ToYLabel, "Y");
                DrawMovementNumericField(spriteBatch, layout.ToYValue, (seg.To.Y ?? data.Y).ToString("F0", CultureInfo.InvariantCulture), MovementNumericField.ToY);

                DrawLabel(spriteBatch, layout.SegmentSpeedLabel, $"Speed: {seg.Speed ?? 50f}");
                DrawButton(spriteBatch, layout.SegmentSpeedMinus, "-");
                DrawButton(spriteBatch, layout.SegmentSpeedPlus, "+");
                DrawLabel(spriteBatch, layout.SegmentEasingLabel, "Ease: " + (seg.PosEasing ?? "Linear"));
                DrawButton(spriteBatch, layout.SegmentEasingPrev, "<");
                DrawButton(spriteBatch, layout.SegmentEasingNext, ">");
                DrawLabel(spriteBatch, layout.SegmentWaitStartLabel, $"WaitStart: {seg.WaitMsAtStart ?? 0f}");
                DrawButton(spriteBatch, layout.SegmentWaitStartMinus, "-");
                DrawButton(spriteBatch, layout.SegmentWaitStartPlus, "+");
                DrawLabel(spriteBatch, layout.SegmentWaitEndLabel, $"WaitEnd: {seg.WaitMsAtEnd ?? 0f}");
                DrawButton(spriteBatch, layout.SegmentWaitEndMinus, "-");
                DrawButton(spriteBatch, layout.SegmentWaitEndPlus, "+");
            }
        }

        /// <summary>
        /// Greyed fill and text when disabled, orange when active, dark otherwise; text is inset 4
        /// px.
        /// </summary>
        private void DrawButton(SpriteBatch spriteBatch, Rectangle rect, string text, bool active = false, bool enabled = true)
        {
            var fill = !enabled ? Color.Black * 0.4f : (active ? Color.DarkOrange * 0.8f : Color.Black * 0.75f);
            var textColor = !enabled ? Color.Gray : Color.White;
            spriteBatch.Draw(_pixel, rect, fill);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.6f);
            DrawText(spriteBatch, text, new Vector2(rect.X + 4, rect.Y + 3), textColor);
        }

        /// <summary>
        /// Green fill and outline when solid; the label also changes, so the state reads without
        /// colour.
        /// </summary>
        private void DrawCollisionToggle(SpriteBatch spriteBatch, Rectangle rect, bool solid)
        {
            var fill = solid ? (new Color(0, 160, 0) * 0.9f) : (Color.Black * 0.75f);
            var textColor = solid ? Color.White : Color.Gray;
            spriteBatch.Draw(_pixel, rect, fill);
            DrawRectOutline(spriteBatch, rect, solid ? Color.LightGreen * 0.8f : Color.White * 0.6f);
            DrawText(spriteBatch, solid ? "Collision" : "No Collis", new Vector2(rect.X + 4, rect.Y + 3), textColor);
        }

        /// <summary>
        /// Draws one coordinate box, orange and showing the typed text while it is the open field.
        /// The caret blinks every half second: floor(timer * 2) is even in the first half of each
        /// second, when the caret shows. Its x assumes fixed-width glyphs one pixel apart. Example:
        /// a glyph cell of 5 and 3 characters before the caret put it at rect.X + 3 + 18.
        /// </summary>
        private void DrawMovementNumericField(SpriteBatch spriteBatch, Rectangle rect, string value, MovementNumericField field)
        {
            bool isEditing = _movementNumericField == field;
            var fill = isEditing ? (Color.DarkOrange * 0.6f) : (Color.Black * 0.75f);
            spriteBatch.Draw(_pixel, rect, fill);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.6f);
            string displayText = isEditing ? _movementNumericText : value;
            DrawText(spriteBatch, displayText, new Vector2(rect.X + 3, rect.Y + 2), Color.White);

            if (!isEditing || _bitmapFont == null)
                return;

            if ((int)(_movementNumericCaretBlinkTimer * 2) % 2 != 0)
                return;

            string textBeforeCaret = displayText.Substring(0, Math.Min(_movementNumericCaret, displayText.Length));
            float caretX = rect.X + 3 + textBeforeCaret.Length * (_bitmapFont.GlyphCellWidth + 1);
            float caretY = rect.Y + 2;
            spriteBatch.Draw(_pixel, new Rectangle((int)caretX, (int)caretY, 1, 14), Color.White);
        }

        private void DrawLabel(SpriteBatch spriteBatch, Rectangle rect, string text)
        {
            DrawText(spriteBatch, text, new Vector2(rect.X, rect.Y), Color.White);
        }

        /// <summary>
        /// Four one-pixel strips along the inside edges, so the outline stays within rect.
        /// </summary>
        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
        }

        /// <summary>
        /// Draws the template list with its own scissor pass so rows never spill out. The scroll is
        /// clamped for drawing but not stored; ScrollEntityList stores it. Rows are 16 px high on
        /// an 18 px pitch starting 4 px from the top. The row being renamed shows the edit text and
        /// blinking caret.
        /// </summary>
        private void DrawEntityList(SpriteBatch spriteBatch, Layout layout, IReadOnlyList<EntityListEntry> entries)
        {
            DrawLabel(spriteBatch, layout.EntityListLabel, $"Templates: {entries.Count}");
            spriteBatch.Draw(_pixel, layout.EntityListRect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, layout.EntityListRect, Color.White * 0.4f);
            DrawButton(spriteBatch, layout.EntityListDelete, "Del", SelectedEntityIndex >= 0);

            int visibleCount = CalculateVisibleCount(layout.EntityListRect);
            int maxScroll = Math.Max(0, entries.Count - visibleCount);
            int clampedScroll = Math.Clamp(_entityListScroll, 0, maxScroll);
            int endIndex = Math.Min(entries.Count, clampedScroll + visibleCount);

            spriteBatch.End();
            var prevRs = spriteBatch.GraphicsDevice.RasterizerState;
            var prevScissor = spriteBatch.GraphicsDevice.ScissorRectangle;
            spriteBatch.GraphicsDevice.ScissorRectangle = layout.EntityListRect;
            spriteBatch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend, rasterizerState: _scissorRasterizerState);

            int y = layout.EntityListRect.Y + 4;
            for (int i = clampedScroll; i < endIndex; i++)
            {
                var entry = entries[i];
                var row = new Rectangle(layout.EntityListRect.X + 4, y, layout.EntityListRect.Width - 8, 16);
                // The clip would hide a partial row, but stopping here also skips drawing rows
                // that would not show.
                if (row.Bottom > layout.EntityListRect.Bottom)
                    break;
                if (entry.Index == SelectedEntityIndex)
                {
                    spriteBatch.Draw(_pixel, row, Color.DarkOrange * 0.5f);
                }
                if (_templateRenaming && _templateRenamingIndex == entry.Index)
                {
                    DrawText(spriteBatch, _templateRenameText, new Vector2(row.X + 2, row.Y + 1), Color.White);
                    if (_bitmapFont != null)
                    {
                        string textBeforeCaret = _templateRenameText.Substring(0, Math.Min(_templateRenameCaretPosition, _templateRenameText.Length));
                        float caretX = row.X + 2 + textBeforeCaret.Length * (_bitmapFont.GlyphCellWidth + 1);
                        float caretY = row.Y + 1;
                        if (((int)(_templateRenameCaretBlinkTimer * 2) % 2) == 0)
                        {
                            spriteBatch.Draw(_pixel, new Rectangle((int)caretX, (int)caretY, 1, 16), Color.White);
                        }
                    }
                }
                else
                {
                    DrawText(spriteBatch, entry.Label, new Vector2(row.X + 2, row.Y + 1), Color.White);
                }
                y += EntityListRowHeight;
            }

            spriteBatch.End();
            spriteBatch.GraphicsDevice.ScissorRectangle = prevScissor;
            spriteBatch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend, rasterizerState: prevRs);
        }

        /// <summary>
        /// Maps a click to a list entry and returns that entry's Index field, not its position, or
        /// -1. Example: a click 44 px below the list's top gives (44 - 4) / 18 = 2, the third
        /// visible row. A click in the 4 px top padding divides to 0 because integer division
        /// rounds toward zero, so it picks the first row.
        /// </summary>
        public int HandleEntityListClick(Point pos, IReadOnlyList<EntityListEntry> entries, bool isDoubleClick)
        {
            var layout = BuildLayout();
            if (!layout.EntityListRect.Contains(pos))
                return -1;
            int relativeIndex = (pos.Y - layout.EntityListRect.Y - 4) / EntityListRowHeight;
            int visibleCount = CalculateVisibleCount(layout.EntityListRect);
            int maxScroll = Math.Max(0, entries.Count - visibleCount);
            int clampedScroll = Math.Clamp(_entityListScroll, 0, maxScroll);
            int listIndex = clampedScroll + relativeIndex;
            if (listIndex >= 0 && listIndex < entries.Count)
            {
                // A double click starts renaming instead of selecting, seeded with the label text
                // after its first ". ", or the whole label when there is none.
                if (isDoubleClick)
                {
                    _templateRenaming = true;
                    _templateRenamingIndex = entries[listIndex].Index;
                    var label = entries[listIndex].Label;
                    int dotIndex = label.IndexOf(". ");
                    _templateRenameText = dotIndex > 0 ? label.Substring(dotIndex + 2) : label;
                    _templateRenameCaretPosition = _templateRenameText.Length;
                    _templateRenameCaretBlinkTimer = 0f;
                }
                else
                {
                    SelectedEntityIndex = entries[listIndex].Index;
                }
                return entries[listIndex].Index;
            }
            return -1;
        }

        public bool IsDeleteClick(Point pos)
        {
            var layout = BuildLayout();
            return layout.EntityListDelete.Contains(pos);
        }

        /// <summary>
        /// Feeds one frame of keyboard input to the template rename box and returns true when used.
        /// It works like the numeric editor, but any character can be typed up to 100 characters.
        /// Enter commits through FinishTemplateRenaming and Escape discards.
        /// </summary>
        public bool HandleTemplateRenameInput(char character, Keys key, KeyboardState currentKeyboardState, KeyboardState previousKeyboardState, GameTime gameTime,
            IReadOnlyList<AnimatedEntityData> templates)
        {
            if (!_templateRenaming)
                return false;

            var kb = currentKeyboardState;
            var prev = previousKeyboardState;

            float dt = gameTime != null ? (float)gameTime.ElapsedGameTime.TotalSeconds : 0.016f;

            if (key == Keys.Enter && !prev.IsKeyDown(Keys.Enter))
            {
                FinishTemplateRenaming(templates);
                return true;
            }

            if (key == Keys.Escape && !prev.IsKeyDown(Keys.Escape))
            {
                _templateRenaming = false;
                _templateRenamingIndex = -1;
                _templateRenameText = string.Empty;
                _templateRenameCaretPosition = 0;
                _templateRenameKeyHeld = null;
                _templateRenameKeyHoldTime = 0f;
                return true;
            }

            bool isBackspace = kb.IsKeyDown(Keys.Back);
            bool isDelete = kb.IsKeyDown(Keys.Delete);

            bool shouldRepeat = false;
            bool isHeld = false;

            if (isBackspace || isDelete)
            {
                isHeld = true;
                var currentKey = isBackspace ? Keys.Back : Keys.Delete;

                // A new press is seen only when the held key differs from the remembered one; the
                // remembered key is cleared on any call where neither Back nor Delete is down.
                if (_templateRenameKeyHeld == currentKey)
                {
                    _templateRenameKeyHoldTime += dt;
                    float requiredTime = _templateRenameKeyHoldTime < TemplateRenameKeyRepeatInitialDelay
                        ? TemplateRenameKeyRepeatInitialDelay
                        : TemplateRenameKeyRepeatInterval;
                    
                    if (_templateRenameKeyHoldTime >= requiredTime)
                    {
                        shouldRepeat = true;
                        _templateRenameKeyHoldTime -= TemplateRenameKeyRepeatInterval;
                    }
                }
                else
                {
                    _templateRenameKeyHeld = currentKey;
                    _templateRenameKeyHoldTime = 0f;
                    shouldRepeat = true;
                }
            }
            else
            {
                _templateRenameKeyHeld = null;
                _templateRenameKeyHoldTime = 0f;
            }

            // Backspace at the start, or Delete at the end, falls through to the isHeld return, so
            // the key is consumed without changing the text.
            if (shouldRepeat && isBackspace && _templateRenameCaretPosition > 0)
            {
                _templateRenameText = _templateRenameText.Remove(_templateRenameCaretPosition - 1, 1);
                _templateRenameCaretPosition--;
                return true;
            }

            if (shouldRepeat && isDelete && _templateRenameCaretPosition < _templateRenameText.Length)
            {
                _templateRenameText = _templateRenameText.Remove(_templateRenameCaretPosition, 1);
                return true;
            }

            if (isHeld)
                return true;

            if (key == Keys.Left && !prev.IsKeyDown(Keys.Left))
            {
                if (_templateRenameCaretPosition > 0)
                    _templateRenameCaretPosition--;
                return true;
            }

            if (key == Keys.Right && !prev.IsKeyDown(Keys.Right))
            {
                if (_templateRenameCaretPosition < _templateRenameText.Length)
                    _templateRenameCaretPosition++;
                return true;
            }

            if (key == Keys.Home && !prev.IsKeyDown(Keys.Home))
            {
                _templateRenameCaretPosition = 0;
                return true;
            }

            if (key == Keys.End && !prev.IsKeyDown(Keys.End))
            {
                _templateRenameCaretPosition = _templateRenameText.Length;
                return true;
            }

            if (character != '\0' && _templateRenameText.Length < 100)
            {
                _templateRenameText = _templateRenameText.Insert(_templateRenameCaretPosition, character.ToString());
                _templateRenameCaretPosition++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the trimmed text into the ActiveAnimationId of the template at
        /// _templateRenamingIndex, treating that index as a position in templates. Empty or
        /// whitespace-only text leaves the value alone. An index out of range just closes the
        /// editor.
        /// </summary>
        private void FinishTemplateRenaming(IReadOnlyList<AnimatedEntityData> templates)
        {
            if (!_templateRenaming || _templateRenamingIndex < 0 || _templateRenamingIndex >= templates.Count)
            {
                _templateRenaming = false;
                _templateRenamingIndex = -1;
                _templateRenameText = string.Empty;
                _templateRenameCaretPosition = 0;
                return;
            }

            string newName = _templateRenameText.Trim();
            if (!string.IsNullOrWhiteSpace(newName))
            {
                templates[_templateRenamingIndex].ActiveAnimationId = newName;
            }

            _templateRenaming = false;
            _templateRenamingIndex = -1;
            _templateRenameText = string.Empty;
            _templateRenameCaretPosition = 0;
            _templateRenameKeyHeld = null;
            _templateRenameKeyHoldTime = 0f;
        }

        /// <summary>
        /// Advances the blink timers of whichever editors are open; each timer is reset to 0 when
        /// its edit starts, so the caret shows at once.
        /// </summary>
        public void UpdateTemplateRenameCaret(GameTime gameTime)
        {
            if (gameTime == null) return;
            var seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_templateRenaming)
                _templateRenameCaretBlinkTimer += seconds;
            if (_movementNumericField != MovementNumericField.None)
                _movementNumericCaretBlinkTimer += seconds;
        }

        /// <summary>
        /// Every piece of panel text goes through here, so a missing font silences all labels at
        /// once.
        /// </summary>
        private void DrawText(SpriteBatch spriteBatch, string text, Vector2 pos, Color color)
        {
            if (_bitmapFont == null)
                return;
            _bitmapFont.DrawString(spriteBatch, text, pos.X, pos.Y, color, 0, 0, Color.Black, 0);
        }

        /// <summary>
        /// Makes the data safe to index and clamps the cursors. It adds a default animation when
        /// there is none, moves _animIndex to the animation named by ActiveAnimationId (ignoring
        /// case) when found, and adds a default frame or sprite only to the current animation and
        /// frame when they are empty. Other animations and frames are left as they are. It changes
        /// the data it is given.
        /// </summary>
        private void EnsureDefaults(AnimatedEntityData data, int fallbackSpriteId)
        {
            if (data.Animations.Count == 0)
            {
                // Created with index 1, so the fresh animation is named idle and becomes the
                // active one.
                data.Animations.Add(CreateDefaultAnimation(fallbackSpriteId, 1));
                data.ActiveAnimationId = data.Animations[0].Id;
            }
            if (!string.IsNullOrWhiteSpace(data.ActiveAnimationId))
            {
                int found = data.Animations.FindIndex(a => a.Id.Equals(data.ActiveAnimationId, StringComparison.OrdinalIgnoreCase));
                if (found >= 0)
                    _animIndex = found;
            }
            _animIndex = Math.Clamp(_animIndex, 0, data.Animations.Count - 1);
            var animation = data.Animations[_animIndex];
            if (animation.Frames.Count == 0)
                animation.Frames.Add(CreateDefaultFrame(fallbackSpriteId));
            _frameIndex = Math.Clamp(_frameIndex, 0, animation.Frames.Count - 1);
            var frame = animation.Frames[_frameIndex];
            if (frame.Sprites.Count == 0)
                frame.Sprites.Add(CreateDefaultSprite(fallbackSpriteId));
            _spriteIndex = Math.Clamp(_spriteIndex, 0, frame.Sprites.Count - 1);
        }

        /// <summary>
        /// The 22 px top strip used as the drag handle; it overlaps the title row.
        /// </summary>
        private Rectangle GetHeaderRect()
        {
            return new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, 22);
        }

        /// <summary>
        /// One idle animation with one frame using spriteId, placed in room 0 at the origin, with
        /// no movements.
        /// </summary>
        private static AnimatedEntityData CreateDefaultTemplate(int spriteId)
        {
            return new AnimatedEntityData
            {
                Type = 0,
                RoomId = 0,
                X = 0,
                Y = 0,
                ActiveAnimationId = "idle",
                Animations = new List<AnimationData> { CreateDefaultAnimation(spriteId, 1) },
                Movements = new List<MovementData>()
            };
        }

        /// <summary>
        /// Index 1 is named idle; any other index is named anim_N. The single default frame lasts
        /// 200 ms.
        /// </summary>
        private static AnimationData CreateDefaultAnimation(int spriteId, int index)
        {
            return new AnimationData
            {
                Id = index == 1 ? "idle" : $"anim_{index}",
                Loop = 0,
                Frames = new List<AnimationFrameData> { CreateDefaultFrame(spriteId) }
            };
        }

        /// <summary>
        /// Deep copy of frames and sprites, so editing the copy never touches the source; the id is
        /// copied as is and callers rename it.
        /// </summary>
        private static AnimationData CloneAnimation(AnimationData source, int fallbackSpriteId)
        {
            var copy = new AnimationData
            {
                Id = source.Id,
                Loop = source.Loop,
                Frames = new List<AnimationFrameData>()
            };
            foreach (var frame in source.Frames)
                copy.Frames.Add(CloneFrame(frame, fallbackSpriteId));
            if (copy.Frames.Count == 0)
                copy.Frames.Add(CreateDefaultFrame(fallbackSpriteId));
            return copy;
        }

        /// <summary>
        /// Copies each sprite field one by one; a field added to AnimationSpriteData later must be
        /// added here too or copies will lose it. An empty source frame gets one default sprite so
        /// the copy is never empty.
        /// </summary>
        private static AnimationFrameData CloneFrame(AnimationFrameData source, int fallbackSpriteId)
        {
            var copy = new AnimationFrameData
            {
                Time = source.Time,
                Sprites = new List<AnimationSpriteData>()
            };
            foreach (var sprite in source.Sprites)
            {
                copy.Sprites.Add(new AnimationSpriteData
                {
                    SpriteId = sprite.SpriteId,
                    FlagId = sprite.FlagId,
                    X = sprite.X,
                    Y = sprite.Y,
                    FlipH = sprite.FlipH,
                    FlipV = sprite.FlipV,
                    TileH = sprite.TileH,
                    TileV = sprite.TileV,
                    Rotation = sprite.Rotation,
                    StretchX = sprite.StretchX,
                    StretchY = sprite.StretchY,
                    Solid = sprite.Solid
                });
            }
            if (copy.Sprites.Count == 0)
                copy.Sprites.Add(CreateDefaultSprite(fallbackSpriteId));
            return copy;
        }

        private static AnimationFrameData CreateDefaultFrame(int spriteId)
        {
            return new AnimationFrameData
            {
                Time = 200,
                Sprites = new List<AnimationSpriteData> { CreateDefaultSprite(spriteId) }
            };
        }

        /// <summary>
        /// Only the listed fields are set; stretch and collision keep the defaults of
        /// AnimationSpriteData.
        /// </summary>
        private static AnimationSpriteData CreateDefaultSprite(int spriteId)
        {
            return new AnimationSpriteData
            {
                SpriteId = spriteId,
                FlagId = 0,
                X = 0,
                Y = 0,
                FlipH = false,
                FlipV = false,
                TileH = 1,
                TileV = 1,
                Rotation = 0f
            };
        }

        /// <summary>
        /// Steps one place and wraps; a count of 0 gives 0. Example: current 0, delta -1, count 3
        /// gives 2. A step past either end by more than one still lands on count - 1 or 0 rather
        /// than wrapping by the remainder.
        /// </summary>
        private static int CycleIndex(int current, int count, int delta)
        {
            if (count <= 0)
                return 0;
            int next = current + delta;
            if (next < 0)
                next = count - 1;
            if (next >= count)
                next = 0;
            return next;
        }

        /// <summary>
        /// Starts at count + 1 and counts up until prefix plus number is unused, ignoring case.
        /// Example: ids anim_2 and anim_3 with a count of 2 try 3, which is taken, then return 4.
        /// </summary>
        private static int NextFreeIndex<T>(List<T> items, Func<T, string> getId, string prefix)
        {
            int index = items.Count + 1;
            while (items.Any(item => string.Equals(getId(item), $"{prefix}{index}", StringComparison.OrdinalIgnoreCase)))
                index++;
            return index;
        }

        /// <summary>
        /// The scrolled content area that Draw clips to; clicks outside it reach no content row.
        /// </summary>
        private Rectangle GetContentScrollRegion()
        {
            // Leaves 70 px for the fixed header rows, 50 px for the footer and 220 px on the right
            // for the preview column and list. Example: Bounds 800 by 600 at (0,0) gives (0, 70,
            // 580, 480).
            int contentY = Bounds.Y + 70;
            int footerReserve = 50;
            return new Rectangle(Bounds.X, contentY, Bounds.Width - 220, Bounds.Height - 70 - footerReserve);
        }

        /// <summary>
        /// Builds every rectangle from Bounds each time it is called. Rows are stacked downward
        /// from the top-left. The two header rows are fixed, and every later row is shifted up by
        /// _contentScroll. The preview column is anchored to the bottom-right and the template list
        /// to the top-right; neither scrolls.
        /// </summary>
        private Layout BuildLayout()
        {
            int x = Bounds.X + 8;
            int y = Bounds.Y + 8;
            int buttonW = 72;
            int buttonH = EntityListRowHeight;
            int gap = 6;
            int smallW = 32;

            var layout = new Layout();
            layout.Title = new Rectangle(x, y, 220, buttonH);
            layout.TargetLabel = new Rectangle(x + 230, y, 160, buttonH);
            y += buttonH + gap;
            layout.PlaceToggle = new Rectangle(x, y, buttonW, buttonH);
            layout.EditSelectedToggle = new Rectangle(x + buttonW + gap, y, buttonW, buttonH);
            layout.ApplySpriteModeToggle = new Rectangle(x + (buttonW + gap) * 2, y, buttonW + 12, buttonH);
            layout.NewTemplate = new Rectangle(layout.ApplySpriteModeToggle.Right + gap, y, buttonW, buttonH);
            layout.UseSelected = new Rectangle(layout.NewTemplate.Right + gap, y, buttonW, buttonH);
            layout.ApplyToSelected = new Rectangle(layout.UseSelected.Right + gap, y, buttonW, buttonH);
            y += buttonH + gap;
            layout.SaveAsTemplate = new Rectangle(x, y, buttonW + EntityListRowHeight, buttonH);
            layout.UpdateTemplate = new Rectangle(layout.SaveAsTemplate.Right + gap, y, buttonW + 22, buttonH);
            // From here on, row positions subtract the content scroll, which is how scrolling
            // moves both drawing and hit testing together.
            y += buttonH + gap - _contentScroll;

            layout.AnimHeader = new Rectangle(x, y, 120, buttonH);
            y += buttonH + gap;
            layout.TypeLabel = new Rectangle(x, y, 140, buttonH);
            layout.TypeMinus = new Rectangle(x + 120, y, smallW, buttonH);
            layout.TypePlus = new Rectangle(x + 120 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap;
            layout.AnimLabel = new Rectangle(x, y, 240, buttonH);
            layout.AnimPrev = new Rectangle(x + 200, y, smallW, buttonH);
            layout.AnimNext = new Rectangle(x + 200 + smallW + 4, y, smallW, buttonH);
            layout.AnimAdd = new Rectangle(x + 200 + (smallW + 4) * 2, y, smallW, buttonH);
            layout.AnimRemove = new Rectangle(x + 200 + (smallW + 4) * 3, y, smallW, buttonH);
            layout.AnimCopy = new Rectangle(x + 200 + (smallW + 4) * 4, y, buttonW, buttonH);
            layout.LoopLabel = new Rectangle(x + 200 + (smallW + 4) * 4, y, 80, buttonH);
            // This second assignment is the one that takes effect, placing the loop label just
            // right of the Copy button.
            layout.LoopLabel = new Rectangle(layout.AnimCopy.Right + 6, y, 70, buttonH);
            layout.LoopMinus = new Rectangle(layout.LoopLabel.Right + 2, y, smallW, buttonH);
            layout.LoopPlus = new Rectangle(layout.LoopMinus.Right + 4, y, smallW, buttonH);
            y += buttonH + gap;
            layout.FrameHeader = new Rectangle(x, y, 120, buttonH);
            y += buttonH + gap;
            layout.FrameLabel = new Rectangle(x, y, 160, buttonH);
            layout.FramePrev = new Rectangle(x + 130, y, smallW, buttonH);
            layout.FrameNext = new Rectangle(x + 130 + smallW + 4, y, smallW, buttonH);
            layout.FrameAdd = new Rectangle(x + 130 + (smallW + 4) * 2, y, smallW, buttonH);
            layout.FrameRemove = new Rectangle(x + 130 + (smallW + 4) * 3, y, smallW, buttonH);
            layout.FrameCopy = new Rectangle(x + 130 + (smallW + 4) * 4, y, buttonW, buttonH);
            layout.TimeLabel = new Rectangle(layout.FrameCopy.Right + 6, y, 110, buttonH);
            layout.TimeMinus = new Rectangle(layout.TimeLabel.Right + 2, y, smallW, buttonH);
            layout.TimePlus = new Rectangle(layout.TimeMinus.Right + 4, y, smallW, buttonH);
            layout.TimeHold = new Rectangle(layout.TimePlus.Right + 4, y, buttonW, buttonH);
            y += buttonH + gap;
            layout.SpriteHeader = new Rectangle(x, y, 120, buttonH);
            y += buttonH + gap;
            layout.SpriteLabel = new Rectangle(x, y, 160, buttonH);
            layout.SpritePrev = new Rectangle(x + 130, y, smallW, buttonH);
            layout.SpriteNext = new Rectangle(x + 130 + smallW + 4, y, smallW, buttonH);
            layout.SpriteAdd = new Rectangle(x + 130 + (smallW + 4) * 2, y, smallW, buttonH);
            layout.SpriteRemove = new Rectangle(x + 130 + (smallW + 4) * 3, y, smallW, buttonH);
            layout.UsePalette = new Rectangle(x + 130 + (smallW + 4) * 4, y, buttonW, buttonH);
            layout.SpriteInfo = new Rectangle(x + 130 + (smallW + 4) * 4 + buttonW + 6, y, 140, buttonH);
            y += buttonH + gap;
            layout.OffsetXMinus = new Rectangle(x, y, buttonW, buttonH);
            layout.OffsetXPlus = new Rectangle(x + buttonW + 4, y, buttonW, buttonH);
            layout.OffsetYMinus = new Rectangle(x + (buttonW + 4) * 2, y, buttonW, buttonH);
            layout.OffsetYPlus = new Rectangle(x + (buttonW + 4) * 3, y, buttonW, buttonH);
            layout.FlipH = new Rectangle(x + (buttonW + 4) * 4, y, buttonW, buttonH);
            layout.FlipV = new Rectangle(x + (buttonW + 4) * 5, y, buttonW, buttonH);
            y += buttonH + gap;
            layout.RotMinus = new Rectangle(x, y, buttonW, buttonH);
            layout.RotPlus = new Rectangle(x + buttonW + 4, y, buttonW, buttonH);
            layout.TileHMinus = new Rectangle(x + (buttonW + 4) * 2, y, buttonW, buttonH);
            layout.TileHPlus = new Rectangle(x + (buttonW + 4) * 3, y, buttonW, buttonH);
            layout.TileVMinus = new Rectangle(x + (buttonW + 4) * 4, y, buttonW, buttonH);
            layout.TileVPlus = new Rectangle(x + (buttonW + 4) * 5, y, buttonW, buttonH);
            layout.FlagMinus = new Rectangle(x + (buttonW + 4) * 6, y, buttonW, buttonH);
            layout.FlagPlus = new Rectangle(x + (buttonW + 4) * 7, y, buttonW, buttonH);
            y += buttonH + gap;
            layout.StretchXMinus = new Rectangle(x, y, buttonW, buttonH);
            layout.StretchXPlus = new Rectangle(x + buttonW + 4, y, buttonW, buttonH);
            layout.StretchYMinus = new Rectangle(x + (buttonW + 4) * 2, y, buttonW, buttonH);
            layout.StretchYPlus = new Rectangle(x + (buttonW + 4) * 3, y, buttonW, buttonH);
            layout.CollisionToggle = new Rectangle(x + (buttonW + 4) * 4, y, buttonW + 12, buttonH);
            y += buttonH + gap + 4;
            layout.HurtHeader = new Rectangle(x, y, 120, buttonH);
            layout.HurtValueLabel = new Rectangle(x + 80, y, 100, buttonH);
            layout.HurtValueMinus = new Rectangle(x + 180, y, smallW, buttonH);
            layout.HurtValuePlus = new Rectangle(x + 180 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap + 4;
            layout.BoundaryHeader = new Rectangle(x, y, 180, buttonH);
            layout.BoundaryExitHeader = new Rectangle(x + 250, y, 60, buttonH);
            layout.BoundarySpawnHeader = new Rectangle(x + 360, y, 70, buttonH);
            y += buttonH + gap;
            layout.BoundaryNLabel = new Rectangle(x, y, 180, buttonH);
            layout.BoundaryNExitMinus = new Rectangle(x + 240, y, smallW, buttonH);
            layout.BoundaryNExitPlus = new Rectangle(x + 240 + smallW + 4, y, smallW, buttonH);
            layout.BoundaryNSpawnMinus = new Rectangle(x + 350, y, smallW, buttonH);
            layout.BoundaryNSpawnPlus = new Rectangle(x + 350 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap;
            layout.BoundaryELabel = new Rectangle(x, y, 180, buttonH);
            layout.BoundaryEExitMinus = new Rectangle(x + 240, y, smallW, buttonH);
            layout.BoundaryEExitPlus = new Rectangle(x + 240 + smallW + 4, y, smallW, buttonH);
            layout.BoundaryESpawnMinus = new Rectangle(x + 350, y, smallW, buttonH);
            layout.BoundaryESpawnPlus = new Rectangle(x + 350 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap;
            layout.BoundarySLabel = new Rectangle(x, y, 180, buttonH);
            layout.BoundarySExitMinus = new Rectangle(x + 240, y, smallW, buttonH);
            layout.BoundarySExitPlus = new Rectangle(x + 240 + smallW + 4, y, smallW, buttonH);
            layout.BoundarySSpawnMinus = new Rectangle(x + 350, y, smallW, buttonH);
            layout.BoundarySSpawnPlus = new Rectangle(x + 350 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap;
            layout.BoundaryWLabel = new Rectangle(x, y, 180, buttonH);
            layout.BoundaryWExitMinus = new Rectangle(x + 240, y, smallW, buttonH);
            layout.BoundaryWExitPlus = new Rectangle(x + 240 + smallW + 4, y, smallW, buttonH);
            layout.BoundaryWSpawnMinus = new Rectangle(x + 350, y, smallW, buttonH);
            layout.BoundaryWSpawnPlus = new Rectangle(x + 350 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap + 4;
            layout.MovementHeader = new Rectangle(x, y, 100, buttonH);
            layout.MovementLabel = new Rectangle(x + 100, y, 120, buttonH);
            layout.MovementPrev = new Rectangle(x + 220, y, smallW, buttonH);
            layout.MovementNext = new Rectangle(x + 220 + smallW + 4, y, smallW, buttonH);
            layout.MovementAdd = new Rectangle(x + 220 + (smallW + 4) * 2, y, smallW, buttonH);
            layout.MovementRemove = new Rectangle(x + 220 + (smallW + 4) * 3, y, smallW, buttonH);
            y += buttonH + gap;
            layout.MovementIdLabel = new Rectangle(x, y, 200, buttonH);
            layout.MovementTypeLabel = new Rectangle(x + 210, y, 110, buttonH);
            layout.MovementTypePrev = new Rectangle(x + 320, y, smallW, buttonH);
            layout.MovementTypeNext = new Rectangle(x + 320 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap;
            layout.MovementLoopLabel = new Rectangle(x, y, 80, buttonH);
            layout.MovementLoopMinus = new Rectangle(x + 80, y, smallW, buttonH);
            layout.MovementLoopPlus = new Rectangle(x + 80 + smallW + 4, y, smallW, buttonH);
            layout.MovementStartModeLabel = new Rectangle(x + 160, y, 140, buttonH);
            layout.MovementStartModePrev = new Rectangle(x + 290, y, smallW, buttonH);
            layout.MovementStartModeNext = new Rectangle(x + 290 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap;
            layout.SegmentHeader = new Rectangle(x, y, 80, buttonH);
            layout.SegmentLabel = new Rectangle(x + 80, y, 100, buttonH);
            layout.SegmentPrev = new Rectangle(x + 180, y, smallW, buttonH);
            layout.SegmentNext = new Rectangle(x + 180 + smallW + 4, y, smallW, buttonH);
            layout.SegmentAdd = new Rectangle(x + 180 + (smallW + 4) * 2, y, smallW, buttonH);
            layout.SegmentRemove = new Rectangle(x + 180 + (smallW + 4) * 3, y, smallW, buttonH);
            y += buttonH + gap;
            layout.SegmentFromLabel = new Rectangle(x, y, 200, buttonH);
            layout.SegmentFromPrev = new Rectangle(x + 200, y, smallW, buttonH);
            layout.SegmentFromNext = new Rectangle(x + 200 + smallW + 4, y, smallW, buttonH);
            layout.SegmentToLabel = new Rectangle(x + 280, y, 200, buttonH);
            layout.SegmentToPrev = new Rectangle(x + 480, y, smallW, buttonH);
            layout.SegmentToNext = new Rectangle(x + 480 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap;
            layout.FromCoordsLabel = new Rectangle(x, y, 60, buttonH);
            layout.FromRoomLabel = new Rectangle(x + 62, y, 12, buttonH);
            layout.FromRoomValue = new Rectangle(x + 74, y, 44, buttonH);
            layout.FromXLabel = new Rectangle(x + 124, y, 12, buttonH);
            layout.FromXValue = new Rectangle(x + 136, y, 68, buttonH);
            layout.FromYLabel = new Rectangle(x + 210, y, 12, buttonH);
            layout.FromYValue = new Rectangle(x + 222, y, 68, buttonH);
            y += buttonH + gap;
            layout.ToCoordsLabel = new Rectangle(x, y, 60, buttonH);
            layout.ToRoomLabel = new Rectangle(x + 62, y, 12, buttonH);
            layout.ToRoomValue = new Rectangle(x + 74, y, 44, buttonH);
            layout.ToXLabel = new Rectangle(x + 124, y, 12, buttonH);
            layout.ToXValue = new Rectangle(x + 136, y, 68, buttonH);
            layout.ToYLabel = new Rectangle(x + 210, y, 12, buttonH);
            layout.ToYValue = new Rectangle(x + 222, y, 68, buttonH);
            y += buttonH + gap;
            layout.SegmentSpeedLabel = new Rectangle(x, y, 100, buttonH);
            layout.SegmentSpeedMinus = new Rectangle(x + 100, y, smallW, buttonH);
            layout.SegmentSpeedPlus = new Rectangle(x + 100 + smallW + 4, y, smallW, buttonH);
            layout.SegmentEasingLabel = new Rectangle(x + 180, y, 150, buttonH);
            layout.SegmentEasingPrev = new Rectangle(x + 320, y, smallW, buttonH);
            layout.SegmentEasingNext = new Rectangle(x + 320 + smallW + 4, y, smallW, buttonH);
            y += buttonH + gap;
            layout.SegmentWaitStartLabel = new Rectangle(x, y, 120, buttonH);
            layout.SegmentWaitStartMinus = new Rectangle(x + 120, y, smallW, buttonH);
            layout.SegmentWaitStartPlus = new Rectangle(x + 120 + smallW + 4, y, smallW, buttonH);
            layout.SegmentWaitEndLabel = new Rectangle(x + 200, y, 120, buttonH);
            layout.SegmentWaitEndMinus = new Rectangle(x + 320, y, smallW, buttonH);
            layout.SegmentWaitEndPlus = new Rectangle(x + 320 + smallW + 4, y, smallW, buttonH);
            // The preview sits 210 px from the right edge and its top is 120 + 88 = 208 px above
            // the bottom, leaving room for the controls stacked beneath it.
            int previewW = 200;
            int previewX = Bounds.Right - previewW - 10;
            int previewY = Bounds.Bottom - _previewHeight - 88;
            layout.PreviewLabel = new Rectangle(previewX, previewY - buttonH - 4, previewW, buttonH);
            layout.PreviewRect = new Rectangle(previewX, previewY, previewW, _previewHeight);
            int resetW = 82;
            layout.ResetView = new Rectangle(previewX + (previewW - resetW) / 2, previewY + _previewHeight + 2, resetW, buttonH);
            layout.PreviewFrameInfo = new Rectangle(previewX, layout.ResetView.Bottom + 4, previewW, buttonH);
            int previewTopY = layout.PreviewFrameInfo.Bottom + 4;
            // Four playback buttons share the 200 px width: 200 / 4 - 2 = 48 px each with 2 px
            // gaps.
            int previewButtonW = previewW / 4 - 2;
            layout.PreviewPause = new Rectangle(previewX, previewTopY, previewButtonW, buttonH);
            layout.PreviewPlay = new Rectangle(previewX + previewButtonW + 2, previewTopY, previewButtonW, buttonH);
            layout.PreviewPrev = new Rectangle(previewX + (previewButtonW + 2) * 2, previewTopY, previewButtonW, buttonH);
            layout.PreviewNext = new Rectangle(previewX + (previewButtonW + 2) * 3, previewTopY, previewButtonW, buttonH);
            int previewZoomY = previewTopY + buttonH + 4;
            int zoomButtonW = previewW / 3 - 2;
            layout.PreviewZoomIn = new Rectangle(previewX, previewZoomY, zoomButtonW, buttonH);
            layout.PreviewZoomOut = new Rectangle(previewX + zoomButtonW + 2, previewZoomY, zoomButtonW, buttonH);
            layout.PreviewZoomLabel = new Rectangle(previewX + (zoomButtonW + 2) * 2, previewZoomY, zoomButtonW, buttonH);
            // Help lines sit at fixed distances from the bottom and are not shifted by the content
            // scroll.
            layout.HelpLine1 = new Rectangle(x, Bounds.Bottom - 32, MaxContentScroll, buttonH);
            layout.HelpLine2 = new Rectangle(x, Bounds.Bottom - EntityListRowHeight, MaxContentScroll, buttonH);
            int listX = previewX;
            layout.EntityListLabel = new Rectangle(listX, Bounds.Y + 28, 120, buttonH);
            // Fixed 200 by 90 rectangle at the top of the right column; CalculateVisibleCount gets
            // 4 rows from this height.
            layout.EntityListRect = new Rectangle(listX, Bounds.Y + 48, 200, 90);
            int deleteW = 40;
            layout.EntityListDelete = new Rectangle(listX + 200 - deleteW, Bounds.Y + 28, deleteW, buttonH);
            return layout;
        }

        /// <summary>
        /// Plain value bag of rectangles rebuilt on each BuildLayout call; nothing keeps it between
        /// calls, so a stale copy never outlives a move or scroll.
        /// </summary>
        private struct Layout
        {
            public Rectangle Title;
            public Rectangle TargetLabel;
            public Rectangle PlaceToggle;
            public Rectangle EditSelectedToggle;
            public Rectangle ApplySpriteModeToggle;
            public Rectangle NewTemplate;
            public Rectangle UseSelected;
            public Rectangle ApplyToSelected;
            public Rectangle SaveAsTemplate;
            public Rectangle UpdateTemplate;
            public Rectangle AnimHeader;
            public Rectangle TypeLabel;
            public Rectangle TypeMinus;
            public Rectangle TypePlus;
            public Rectangle AnimLabel;
            public Rectangle AnimPrev;
            public Rectangle AnimNext;
            public Rectangle AnimAdd;
            public Rectangle AnimRemove;
            public Rectangle AnimCopy;
            public Rectangle LoopLabel;
            public Rectangle LoopMinus;
            public Rectangle LoopPlus;
            public Rectangle FrameHeader;
            public Rectangle FrameLabel;
            public Rectangle FramePrev;
            public Rectangle FrameNext;
            public Rectangle FrameAdd;
            public Rectangle FrameRemove;
            public Rectangle FrameCopy;
            public Rectangle TimeLabel;
            public Rectangle TimeMinus;
            public Rectangle TimePlus;
            public Rectangle TimeHold;
            public Rectangle SpriteHeader;
            public Rectangle SpriteLabel;
            public Rectangle SpritePrev;
            public Rectangle SpriteNext;
            public Rectangle SpriteAdd;
            public Rectangle SpriteRemove;
            public Rectangle UsePalette;
            public Rectangle SpriteInfo;
            public Rectangle OffsetXMinus;
            public Rectangle OffsetXPlus;
            public Rectangle OffsetYMinus;
            public Rectangle OffsetYPlus;
            public Rectangle FlipH;
            public Rectangle FlipV;
            public Rectangle RotMinus;
            public Rectangle RotPlus;
            public Rectangle TileHMinus;
            public Rectangle TileHPlus;
            public Rectangle TileVMinus;
            public Rectangle TileVPlus;
            public Rectangle FlagMinus;
            public Rectangle FlagPlus;
            public Rectangle StretchXMinus;
            public Rectangle StretchXPlus;
            public Rectangle StretchYMinus;
            public Rectangle StretchYPlus;
            public Rectangle CollisionToggle;
            public Rectangle HurtHeader;
            public Rectangle HurtValueLabel;
            public Rectangle HurtValueMinus;
            public Rectangle HurtValuePlus;
            public Rectangle BoundaryHeader;
            public Rectangle BoundaryExitHeader;
            public Rectangle BoundarySpawnHeader;
            public Rectangle BoundaryNLabel;
            public Rectangle BoundaryNExitMinus;
            public Rectangle BoundaryNExitPlus;
            public Rectangle BoundaryNSpawnMinus;
            public Rectangle BoundaryNSpawnPlus;
            public Rectangle BoundaryELabel;
            public Rectangle BoundaryEExitMinus;
            public Rectangle BoundaryEExitPlus;
            public Rectangle BoundaryESpawnMinus;
            public Rectangle BoundaryESpawnPlus;
            public Rectangle BoundarySLabel;
            public Rectangle BoundarySExitMinus;
            public Rectangle BoundarySExitPlus;
            public Rectangle BoundarySSpawnMinus;
            public Rectangle BoundarySSpawnPlus;
            public Rectangle BoundaryWLabel;
            public Rectangle BoundaryWExitMinus;
            public Rectangle BoundaryWExitPlus;
            public Rectangle BoundaryWSpawnMinus;
            public Rectangle BoundaryWSpawnPlus;
            public Rectangle MovementHeader;
            public Rectangle MovementLabel;
            public Rectangle MovementPrev;
            public Rectangle MovementNext;
            public Rectangle MovementAdd;
            public Rectangle MovementRemove;
            public Rectangle MovementIdLabel;
            public Rectangle MovementTypeLabel;
            public Rectangle MovementTypePrev;
            public Rectangle MovementTypeNext;
            public Rectangle MovementLoopLabel;
            public Rectangle MovementLoopMinus;
            public Rectangle MovementLoopPlus;
            public Rectangle MovementStartModeLabel;
            public Rectangle MovementStartModePrev;
            public Rectangle MovementStartModeNext;
            public Rectangle SegmentHeader;
            public Rectangle SegmentLabel;
            public Rectangle SegmentPrev;
            public Rectangle SegmentNext;
            public Rectangle SegmentAdd;
            public Rectangle SegmentRemove;
            public Rectangle SegmentFromLabel;
            public Rectangle SegmentFromPrev;
            public Rectangle SegmentFromNext;
            public Rectangle SegmentToLabel;
            public Rectangle SegmentToPrev;
            public Rectangle SegmentToNext;
            public Rectangle FromCoordsLabel;
            public Rectangle FromRoomLabel;
            public Rectangle FromRoomValue;
            public Rectangle FromXLabel;
            public Rectangle FromXValue;
            public Rectangle FromYLabel;
            public Rectangle FromYValue;
            public Rectangle ToCoordsLabel;
            public Rectangle ToRoomLabel;
            public Rectangle ToRoomValue;
            public Rectangle ToXLabel;
            public Rectangle ToXValue;
            public Rectangle ToYLabel;
            public Rectangle ToYValue;
            public Rectangle SegmentSpeedLabel;
            public Rectangle SegmentSpeedMinus;
            public Rectangle SegmentSpeedPlus;
            public Rectangle SegmentEasingLabel;
            public Rectangle SegmentEasingPrev;
            public Rectangle SegmentEasingNext;
            public Rectangle SegmentWaitStartLabel;
            public Rectangle SegmentWaitStartMinus;
            public Rectangle SegmentWaitStartPlus;
            public Rectangle SegmentWaitEndLabel;
            public Rectangle SegmentWaitEndMinus;
            public Rectangle SegmentWaitEndPlus;
            public Rectangle PreviewLabel;
            public Rectangle PreviewRect;
            public Rectangle PreviewFrameInfo;
            public Rectangle PreviewPause;
            public Rectangle PreviewPlay;
            public Rectangle PreviewPrev;
            public Rectangle PreviewNext;
            public Rectangle ResetView;
            public Rectangle PreviewZoomIn;
            public Rectangle PreviewZoomOut;
            public Rectangle PreviewZoomLabel;
            public Rectangle HelpLine1;
            public Rectangle HelpLine2;
            public Rectangle EntityListLabel;
            public Rectangle EntityListRect;
            public Rectangle EntityListDelete;
        }
    }
}
