/*
 * Implements a draggable editor window for a list of presentations, each holding an ordered list
 * of sequence entries, laid out as a presentation list, a sequence list, a field panel for the
 * selected sequence and a pop-up RGB color picker. The host feeds input through HandleDrag,
 * HandleScroll, HandleClick and HandleTextInput, calls Update for the caret blink and calls Draw
 * each frame. Every handler and Draw rebuild the same layout from Bounds, so hit tests always
 * match what was drawn. Selection indices, scroll offsets, focus flags and ID text buffers are
 * shared state; the Sync methods refill the buffers from the model after each selection change,
 * and edits are written straight into the model objects. Body text stores line breaks as a
 * three-character "<n>" token, which BuildDisplayText turns into '\n' so wrapping and caret math
 * work on display indices and are mapped back to raw indices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Graphics;

namespace Selvador.UI
{
    /// <summary>
    /// Works on the caller's own list and objects rather than a copy: Presentations is the list
    /// passed to the constructor, so every add, move, delete and field change is visible to the
    /// caller at once.
    /// </summary>
    public sealed class PresenterEditor
    {
        /// <summary>
        /// Every fill, outline, caret and color swatch is this one texture stretched over the
        /// target rectangle and tinted with the wanted color.
        /// </summary>
        private readonly Texture2D _pixel;
        /// <summary>
        /// Shared by both clipped list passes in Draw; with ScissorTestEnable set, the
        /// GraphicsDevice.ScissorRectangle assigned just before each Begin limits drawing to that
        /// list's rectangle.
        /// </summary>
        private readonly RasterizerState _scissorRasterizerState = new RasterizerState { ScissorTestEnable = true };
        /// <summary>
        /// Can be null: DrawText then draws nothing, GetLineHeight falls back to 12 pixels and
        /// MeasureTextWidth to 6 pixels per character.
        /// </summary>
        private readonly BitmapFont _bitmapFont;
        
        // Constants
        private const string StyleFade = "fade in-out";
        /// <summary>
        /// Values written into a sequence's Style; the toggle only tests for StyleScroll,
        /// case-insensitively and trimmed, so any other stored value counts as fade and toggles to
        /// scroll.
        /// </summary>
        private const string StyleScroll = "scroll-up";
        
        // Editor state
        private bool _dragging;
        /// <summary>
        /// Cursor position relative to the window's top-left corner at the moment the header was
        /// pressed, kept so the window moves with the cursor instead of snapping its corner to it.
        /// </summary>
        private Point _dragOffset;
        /// <summary>
        /// -1 means no presentation is selected; the constructor sets it to 0, and after that this
        /// class keeps it pointing at an existing entry.
        /// </summary>
        private int _selectedPresentationIndex = -1;
        /// <summary>
        /// -1 means no sequence is selected, which happens when the selected presentation has no
        /// sequences and also right after construction.
        /// </summary>
        private int _selectedSequenceIndex = -1;
        
        // Scroll state for virtual lists (incremento de 20px por clique de scroll)
        private int _presentationScrollOffset = 0;
        /// <summary>
        /// Pixel offsets into the two virtual lists; HandleScroll clamps them between 0 and the
        /// content height that overflows the list.
        /// </summary>
        private int _sequenceScrollOffset = 0;
        /// <summary>
        /// Also the height of one list row: click hit tests divide by it, Draw advances each row by
        /// it and BuildLayout uses it as the height of every control row, so changing it moves all
        /// of these together.
        /// </summary>
        private const int ScrollStep = 20;
        
        // Text field editing
        private bool _presentationIdEditing = false;
        /// <summary>
        /// Caret position as a character index into _presentationIdText, kept between 0 and the
        /// text length by HandleSingleLineEdit.
        /// </summary>
        private int _presentationIdCaret = 0;
        /// <summary>
        /// Working copy of the selected presentation's ID; each consumed key copies it back into
        /// the model through ApplyPresentationIdEdit.
        /// </summary>
        private string _presentationIdText = string.Empty;
        
        /// <summary>
        /// Same editing state as the presentation ID fields, for the selected sequence's ID; it is
        /// written back through ApplySequenceIdEdit.
        /// </summary>
        private bool _sequenceIdEditing = false;
        private int _sequenceIdCaret = 0;
        private string _sequenceIdText = string.Empty;
        
        // Text editor state
        private bool _textEditing = false;
        /// <summary>
        /// Raw index into sequence.Text, where each "&lt;n&gt;" break counts as three characters;
        /// caret drawing and vertical moves convert it to a display index first.
        /// </summary>
        private int _textCaretPosition = 0;
        /// <summary>
        /// Vertical pixel offset of the body text inside its box, kept between 0 and
        /// GetTextScrollMax.
        /// </summary>
        private int _textScrollOffset = 0;
        /// <summary>
        /// Grows only while a field has focus and is never reset; DrawTextEditor shows the caret
        /// while its fractional part is below 0.5, giving half a second on and half a second off.
        /// </summary>
        private float _caretBlinkTimer = 0f;
        private const float CaretBlinkInterval = 0.5f;
        /// <summary>
        /// Pixel height of both list boxes; after 4 pixels of padding at top and bottom, 332 pixels
        /// stay for rows, so about 16 rows of 20 pixels are in view.
        /// </summary>
        private const int ListHeight = 340;
        
        // Color picker state
        private bool _colorPickerOpen = false;
        /// <summary>
        /// Chooses which temporary color the picker edits and which sequence field ApplyColorPicker
        /// writes, background when true and text color when false.
        /// </summary>
        private bool _pickingBkColor = false;
        /// <summary>
        /// Working copies of the colors; changes reach the sequence only when ApplyColorPicker runs
        /// on a click outside the open picker.
        /// </summary>
        private Color _tempBkColor = Color.Black;
        private Color _tempTextColor = Color.White;
        /// <summary>
        /// Six hex digits with no leading '#', refreshed whenever a channel button changes the
        /// color or a preview opens the picker.
        /// </summary>
        private string _colorHexText = "FFFFFF";
        private bool _colorHexEditing = false;
        /// <summary>
        /// Set when the hex field is clicked, so the first hex digit typed clears the old text
        /// instead of being appended to a full six-digit value.
        /// </summary>
        private bool _colorHexReplaceOnType = false;

        /// <summary>
        /// Replaced by HandleDrag while dragging; BuildLayout derives every control rectangle from
        /// it on each call, so moving it needs no other update.
        /// </summary>
        public Rectangle Bounds { get; set; }
        public List<PresentationData> Presentations { get; private set; }
        public bool IsTextEditing => _presentationIdEditing || _sequenceIdEditing || _textEditing;

        /// <summary>
        /// Leaves the caller's list with at least one presentation, selects the first one and loads
        /// its ID into the edit buffer; no sequence is selected yet, so the field panel shows only
        /// the presentation ID until a sequence row is clicked.
        /// </summary>
        public PresenterEditor(Texture2D pixel, BitmapFont bitmapFont, Rectangle bounds, List<PresentationData> presentations)
        {
            _pixel = pixel;
            _bitmapFont = bitmapFont;
            Bounds = bounds;
            Presentations = presentations;
            // A new default presentation already holds one default sequence, so the editor never
            // starts with nothing to select.
            if (Presentations.Count == 0)
            {
                Presentations.Add(CreateDefaultPresentation(Presentations));
            }
            // The index still holds its initial -1 here and the list is non-empty, so this always
            // selects the first presentation.
            if (_selectedPresentationIndex < 0 && Presentations.Count > 0)
            {
                _selectedPresentationIndex = 0;
            }
            SyncPresentationIdEditor();
        }

        public bool Contains(Point pos)
        {
            return Bounds.Contains(pos);
        }

        public void Update(GameTime gameTime)
        {
            // Advances only while one of the three text fields has focus, so the caret phase stops
            // while nothing is being edited.
            if (_presentationIdEditing || _sequenceIdEditing || _textEditing)
            {
                _caretBlinkTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
            }
        }

        /// <summary>
        /// Returns true when the call consumed the mouse input. A press on the 25-pixel header
        /// starts a drag, each later call moves the window so the cursor keeps its grab offset, and
        /// the first call with the button up ends it; the host must call this every frame for the
        /// release to be seen. Example: Bounds at (100,50) and a press at (130,60) store offset
        /// (30,10); a cursor at (200,120) then moves Bounds to (170,110).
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
                // The release call ends the drag and still reports the input as consumed, so the
                // release does not fall through to other handlers.
                if (!leftDown)
                {
                    _dragging = false;
                    return true;
                }

                var newX = pos.X - _dragOffset.X;
                var newY = pos.Y - _dragOffset.Y;
                Bounds = new Rectangle(newX, newY, Bounds.Width, Bounds.Height);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scrolls whichever of the presentation list, sequence list or body text box is under the
        /// cursor and returns false when none is, so the host can pass the wheel on.
        /// </summary>
        public bool HandleScroll(Point pos, int wheelDelta)
        {
            if (!Bounds.Contains(pos))
            {
                return false;
            }

            var layout = BuildLayout();
            // wheelDelta normalmente vem em múltiplos de 120 (notch do mouse).
            // Cada notch = 1 linha de 20px (ScrollStep).
            int scrollClicks = wheelDelta / 120;
            // One wheel notch is 120 units and scrolls one 20-pixel row; a smaller nonzero delta,
            // such as 60 from a fine-grained device, would divide to 0, so its sign is used to
            // scroll a single row. Example: 240 gives 2 rows up, -360 gives 3 rows down.
            if (scrollClicks == 0)
            {
                scrollClicks = System.Math.Sign(wheelDelta);
            }
            if (scrollClicks == 0)
            {
                return false;
            }

            // Lista de presentations
            if (layout.PresentationListRect.Contains(pos))
            {
                // Content height is rows times 20, and visible height is the box height minus 8
                // pixels of padding. Example: 25 presentations give 500 - 332 = 168 pixels of
                // maximum scroll, while 16 or fewer give 0.
                int maxScroll = System.Math.Max(0, Presentations.Count * ScrollStep - (layout.PresentationListRect.Height - 8));
                // Subtrai porque wheelDelta positivo (girar pra cima) deve fazer o conteúdo ir pra cima (scroll diminui).
                _presentationScrollOffset = System.Math.Clamp(_presentationScrollOffset - (scrollClicks * ScrollStep), 0, maxScroll);
                return true;
            }

            // Lista de sequences
            if (layout.SequenceListRect.Contains(pos) && _selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
            {
                // The sequence list only scrolls when a valid presentation is selected, because
                // its row count comes from that presentation.
                var presentation = Presentations[_selectedPresentationIndex];
                int maxScroll = System.Math.Max(0, presentation.Sequence.Count * ScrollStep - (layout.SequenceListRect.Height - 8));
                _sequenceScrollOffset = System.Math.Clamp(_sequenceScrollOffset - (scrollClicks * ScrollStep), 0, maxScroll);
                return true;
            }

            // Área de texto
            if (layout.TextEditorRect.Contains(pos) && GetCurrentSequence() != null)
            {
                // The body box scroll limit depends on how the current text wraps, so it is
                // recomputed from the text on every wheel event.
                var sequence = GetCurrentSequence()!;
                int textScrollMax = GetTextScrollMax(sequence.Text ?? string.Empty, layout.TextEditorRect);
                _textScrollOffset = System.Math.Clamp(_textScrollOffset - (scrollClicks * ScrollStep), 0, textScrollMax);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tests the click against the controls in a fixed order, and the first match performs its
        /// action and returns true. Clicks outside Bounds, or on no control, return false. The body
        /// text focus is only dropped by the controls that clear it explicitly, while the ID fields
        /// lose focus on any click inside the window.
        /// </summary>
        public bool HandleClick(Point pos, bool justPressed, KeyboardState keyboard, MouseState mouse)
        {
            if (!justPressed || !Bounds.Contains(pos))
                return false;

            var layout = BuildLayout();

            // Clicando fora de um campo de texto desativa edição deles:
            _presentationIdEditing = false;
            // Both ID fields lose focus before any hit test, so clicking an ID field focuses it
            // again below while a click anywhere else leaves them unfocused; nothing is lost
            // because the buffer is written to the model on every key.
            _sequenceIdEditing = false;

            // Se a paleta de cores estiver aberta e clicar fora dela, confirma e fecha
            if (_colorPickerOpen && !layout.ColorPickerRect.Contains(pos))
            {
                // A click outside the open picker commits the temporary color and closes the
                // picker, and returning here keeps the same click from also triggering the control
                // under it; so clicking a color preview while the picker is open and the preview
                // lies outside it only closes the picker. Clicks inside go down the chain below
                // and reach HandleColorPickerClick only if no earlier control rectangle contains
                // the point.
                ApplyColorPicker();
                _colorHexEditing = false;
                _colorPickerOpen = false; // FECHA AO CLICAR FORA (UX FLUIDA)
                return true;
            }

            // Presentation list
            if (layout.PresentationListRect.Contains(pos))
            {
                // Row = (y - list top - 4 padding + scroll) / 20. Example: a click 46 pixels below
                // the list top with scroll 40 gives 82 / 20 = row 4, the fifth presentation. A
                // click in the 4-pixel top margin at scroll 0 gives a small negative value that
                // integer division truncates to 0, selecting the first row; clicks below the last
                // row match nothing and fall through.
                int localY = pos.Y - layout.PresentationListRect.Y - 4 + _presentationScrollOffset;
                int index = localY / ScrollStep;
                if (index >= 0 && index < Presentations.Count)
                {
                    SetSelectedPresentation(index);
                    return true;
                }
            }

            // Presentation add button
            if (layout.PresentationAdd.Contains(pos))
            {
                // The new presentation gets the first free "presentation_N" ID and becomes the
                // selection, which also resets the sequence selection and body editor state.
                Presentations.Add(CreateDefaultPresentation(Presentations));
                SetSelectedPresentation(Presentations.Count - 1);
                return true;
            }

            // Presentation move up
            if (layout.PresentationMoveUp.Contains(pos))
            {
                // Only acts when the selection is not already first; otherwise the click falls
                // through to the later checks.
                if (_selectedPresentationIndex > 0)
                {
                    MovePresentation(_selectedPresentationIndex, _selectedPresentationIndex - 1);
                    return true;
                }
            }

            // Presentation move down
            if (layout.PresentationMoveDown.Contains(pos))
            {
                if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count - 1)
                {
                    MovePresentation(_selectedPresentationIndex, _selectedPresentationIndex + 1);
                    return true;
                }
            }

            // Presentation delete
            if (layout.PresentationDelete.Contains(pos))
            {
                // Removes the selection and keeps both the list and the selection valid: an
                // emptied list gets a fresh default presentation, otherwise the same index is kept
                // or moved to the new last entry. Example: deleting index 3 of 4 entries leaves 3,
                // so index 2 is selected.
                if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
                {
                    Presentations.RemoveAt(_selectedPresentationIndex);
                    _textEditing = false;
                    _sequenceScrollOffset = 0;
                    _textScrollOffset = 0;
                    if (Presentations.Count == 0)
                    {
                        Presentations.Add(CreateDefaultPresentation(Presentations));
                        // A fresh default presentation holds exactly one sequence, so index 0 is a
                        // valid sequence selection.
                        _selectedPresentationIndex = 0;
                        _selectedSequenceIndex = 0;
                    }
                    else
                    {
                        _selectedPresentationIndex = Math.Min(_selectedPresentationIndex, Presentations.Count - 1);
                        // When the newly selected presentation has no sequences, index 0 is out of
                        // range and GetCurrentSequence returns null, so the field panel hides.
                        _selectedSequenceIndex = 0;
                    }
                    // Both buffers must be reloaded here, or they would still hold the deleted
                    // item's IDs and the next key would write them into the new selection.
                    SyncPresentationIdEditor();
                    SyncSequenceIdEditor();
                    return true;
                }
            }

            // Sequence list
            if (layout.SequenceListRect.Contains(pos))
            {
                // Same row arithmetic as the presentation list, using the sequence list's own
                // scroll offset.
                if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
                {
                    int localY = pos.Y - layout.SequenceListRect.Y - 4 + _sequenceScrollOffset;
                    int seqIndex = localY / ScrollStep;
                    var presentation = Presentations[_selectedPresentationIndex];
                    if (seqIndex >= 0 && seqIndex < presentation.Sequence.Count)
                    {
                        SetSelectedSequence(seqIndex);
                        return true;
                    }
                }
            }

            // Sequence add button
            if (layout.SequenceAdd.Contains(pos))
            {
                if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
                {
                    // The new sequence's ID is unique only among this presentation's sequences,
                    // since CreateDefaultSequence checks just the list it is given.
                    var presentation = Presentations[_selectedPresentationIndex];
                    presentation.Sequence.Add(CreateDefaultSequence(presentation.Sequence));
                    SetSelectedSequence(presentation.Sequence.Count - 1);
                    return true;
                }
            }

            // Sequence move up
            if (layout.SequenceMoveUp.Contains(pos))
            {
                if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
                {
                    // Moving up needs a selected sequence that is not the first; moving down needs
                    // one that is not the last.
                    var presentation = Presentations[_selectedPresentationIndex];
                    if (_selectedSequenceIndex > 0 && _selectedSequenceIndex < presentation.Sequence.Count)
                    {
                        MoveSequence(presentation, _selectedSequenceIndex, _selectedSequenceIndex - 1);
                        return true;
                    }
                }
            }

            // Sequence move down
            if (layout.SequenceMoveDown.Contains(pos))
            {
                if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
                {
                    var presentation = Presentations[_selectedPresentationIndex];
                    if (_selectedSequenceIndex >= 0 && _selectedSequenceIndex < presentation.Sequence.Count - 1)
                    {
                        MoveSequence(presentation, _selectedSequenceIndex, _selectedSequenceIndex + 1);
                        return true;
                    }
                }
            }

            // Sequence delete
            if (layout.SequenceDelete.Contains(pos))
            {
                if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
                {
                    // After removal the selection stays at the same index, moves to the new last
                    // entry or becomes -1 when the list is empty. Example: deleting index 2 of 3
                    // leaves 2 entries, so index 1 is selected.
                    var presentation = Presentations[_selectedPresentationIndex];
                    if (_selectedSequenceIndex >= 0 && _selectedSequenceIndex < presentation.Sequence.Count)
                    {
                        presentation.Sequence.RemoveAt(_selectedSequenceIndex);
                        _textEditing = false;
                        _textScrollOffset = 0;
                        if (presentation.Sequence.Count == 0)
                        {
                            _selectedSequenceIndex = -1;
                        }
                        else
                        {
                            _selectedSequenceIndex = Math.Min(_selectedSequenceIndex, presentation.Sequence.Count - 1);
                        }
                        SyncSequenceIdEditor();
                        return true;
                    }
                }
            }

            // Presentation ID editor
            if (layout.PresentationIdEditorRect.Contains(pos) && _selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
            {
                // Focuses the presentation ID field and drops body focus; the click's x, less 4
                // pixels of padding, is turned into a caret column in the buffer.
                _presentationIdEditing = true;
                _textEditing = false;
                int localX = pos.X - layout.PresentationIdEditorRect.X - 4;
                _presentationIdCaret = GetCaretColumnFromX(_presentationIdText, localX);
                return true;
            }

            // Sequence ID editor
            if (layout.SequenceIdEditorRect.Contains(pos) && GetCurrentSequence() != null)
            {
                // The sequence ID field only takes focus when a sequence is selected; the caret is
                // placed the same way as for the presentation ID.
                _sequenceIdEditing = true;
                _textEditing = false;
                int localX = pos.X - layout.SequenceIdEditorRect.X - 4;
                _sequenceIdCaret = GetCaretColumnFromX(_sequenceIdText, localX);
                return true;
            }

            // TextEditor click & focus (entrar em edição)
            if (layout.TextEditorRect.Contains(pos) && GetCurrentSequence() != null)
            {
                // Gives the body editor focus, turns the click point into a raw caret index across
                // wrapped rows and scrolls so that caret is in view.
                _textEditing = true;
                _presentationIdEditing = false;
                _sequenceIdEditing = false;
                var sequence = GetCurrentSequence()!;
                _textCaretPosition = GetCaretIndexFromClick(sequence.Text ?? string.Empty, layout.TextEditorRect, pos);
                EnsureCaretVisible(sequence.Text ?? string.Empty, layout.TextEditorRect);
                return true;
            }

            // The remaining field controls are only drawn when a sequence is selected, so with no
            // sequence their rectangles are ignored here.
            var curSequence = GetCurrentSequence();
            if (curSequence != null)
            {
                // Text Copy button
                if (layout.TextCopy.Contains(pos))
                {
                    // Copies the raw stored text, so line breaks go to the clipboard as "<n>"
                    // tokens.
                    ClipboardHelper.TrySetText(curSequence.Text ?? string.Empty);
                    return true;
                }

                // Text Paste button
                if (layout.TextPaste.Contains(pos))
                {
                    // A successful paste replaces the whole text and puts the caret at its end;
                    // when reading the clipboard fails nothing changes, but the click still counts
                    // as handled.
                    if (ClipboardHelper.TryGetText(out var clipboard))
                    {
                        curSequence.Text = clipboard;
                        _textCaretPosition = clipboard.Length;
                    }
                    return true;
                }

                // Style button (Alterna e já salva)
                if (layout.StyleButton.Contains(pos))
                {
                    // Toggling writes to the model at once; there is no separate confirm step.
                    curSequence.Style = IsScrollStyle(curSequence.Style) ? StyleFade : StyleScroll;
                    return true;
                }

                // SpeechCard checkbox
                if (layout.UseSpeechCardCheckbox.Contains(pos))
                {
                    curSequence.UseSpeechCard = !curSequence.UseSpeechCard;
                    return true;
                }

                // SmallFont checkbox
                if (layout.UseSmallFontCheckbox.Contains(pos))
                {
                    curSequence.UseSmallFont = !curSequence.UseSmallFont;
                    return true;
                }

                // Padding buttons
                if (layout.PaddingMinus.Contains(pos))
                {
                    // The two buttons keep Padding between 0 and 200 in steps of 1.
                    curSequence.Padding = Math.Max(0, curSequence.Padding - 1);
                    return true;
                }
                if (layout.PaddingPlus.Contains(pos))
                {
                    curSequence.Padding = Math.Min(200, curSequence.Padding + 1);
                    return true;
                }

                // Speed buttons
                if (layout.SpeedMinus.Contains(pos))
                {
                    // Rounding to two decimals stops float steps from drifting, so 1.0 minus 0.1
                    // is stored as 0.9 rather than a value slightly off it; decreases stop at 0,
                    // and increases have no upper bound.
                    curSequence.Speed = Math.Max(0f, (float)Math.Round(curSequence.Speed - 0.1f, 2));
                    return true;
                }
                if (layout.SpeedPlus.Contains(pos))
                {
                    curSequence.Speed = (float)Math.Round(curSequence.Speed + 0.1f, 2);
                    return true;
                }

                // Wait buttons
                if (layout.WaitMinus.Contains(pos))
                {
                    // Same stepping and rounding rules as Speed: steps of 0.1, floored at 0 and no
                    // upper bound.
                    curSequence.WaitTime = Math.Max(0f, (float)Math.Round(curSequence.WaitTime - 0.1f, 2));
                    return true;
                }
                if (layout.WaitPlus.Contains(pos))
                {
                    curSequence.WaitTime = (float)Math.Round(curSequence.WaitTime + 0.1f, 2);
                    return true;
                }

                // BkColor button
                if (layout.BkColorPreview.Contains(pos))
                {
                    // Opens the picker on the background color: the stored string is parsed into
                    // the temporary color, black if it cannot be parsed, and the hex field is
                    // reloaded from it with editing and replace-on-type cleared.
                    _colorPickerOpen = true;
                    _pickingBkColor = true;
                    _tempBkColor = StringToColor(curSequence.BkColor, Color.Black);
                    _colorHexText = $"{_tempBkColor.R:X2}{_tempBkColor.G:X2}{_tempBkColor.B:X2}";
                    _colorHexEditing = false;
                    _colorHexReplaceOnType = false;
                    return true;
                }

                // TextColor button
                if (layout.TextColorPreview.Contains(pos))
                {
                    // Same as the background preview but for the text color, falling back to white
                    // when the stored string cannot be parsed.
                    _colorPickerOpen = true;
                    _pickingBkColor = false;
                    _tempTextColor = StringToColor(curSequence.TextColor, Color.White);
                    _colorHexText = $"{_tempTextColor.R:X2}{_tempTextColor.G:X2}{_tempTextColor.B:X2}";
                    _colorHexEditing = false;
                    _colorHexReplaceOnType = false;
                    return true;
                }
            }

            // Color picker interior buttons
            if (_colorPickerOpen && layout.ColorPickerRect.Contains(pos))
            {
                // Reached only when no earlier control rectangle contains the point, and the click
                // is consumed even if it hits no picker button.
                HandleColorPickerClick(pos, layout);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes one key or character per call and routes it to the first focused field in this
        /// order: hex field, presentation ID, sequence ID, body text. Returns false when nothing
        /// took it, so the host may use the key elsewhere.
        /// </summary>
        public bool HandleTextInput(char character, Keys key)
        {
            // Edição do Hex na barra lateral
            if (_colorPickerOpen && _colorHexEditing)
            {
                // Escape and Enter only end hex typing; the temporary color has already been
                // updated live and is still committed only by a click outside the picker.
                if (key == Keys.Escape || key == Keys.Enter)
                {
                    _colorHexEditing = false;
                    return true;
                }

                // The hex field has no caret, so Backspace and Delete both remove the last digit
                // and turn off replace-on-type.
                if (key == Keys.Back || key == Keys.Delete)
                {
                    if (_colorHexText.Length > 0)
                    {
                        _colorHexText = _colorHexText.Substring(0, _colorHexText.Length - 1);
                        _colorHexReplaceOnType = false;
                        return true;
                    }
                }

                // After the field is clicked the first hex digit replaces the old text; digits
                // past six are ignored, and the temporary color only changes once exactly six
                // digits parse. Example: typing F, F, 8, 0, 0, 0 leaves the color unchanged until
                // the final 0 completes "FF8000".
                if (IsHexCharacter(character))
                {
                    if (_colorHexReplaceOnType)
                    {
                        _colorHexText = string.Empty;
                        _colorHexReplaceOnType = false;
                    }
                    if (_colorHexText.Length < 6)
                    {
                        _colorHexText += char.ToUpperInvariant(character);
                    }
                    // Modifica em tempo real conforme digita os 6 dígitos Exatos
                    if (TryParseHexRgb(_colorHexText, out var parsedColor))
                    {
                        if (_pickingBkColor)
                        {
                            _tempBkColor = parsedColor;
                        }
                        else
                        {
                            _tempTextColor = parsedColor;
                        }
                    }
                    return true;
                }
                // Any other key is swallowed while the hex field has focus, so it cannot reach the
                // ID or body fields behind it.
                return true;
            }

            // Edição do Presentation ID (exclusiva de uma linha)
            if (_presentationIdEditing && _selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
            {
                // Every consumed key, caret moves included, copies the buffer back into the model,
                // so the ID is live while typing; Enter only drops focus.
                if (HandleSingleLineEdit(ref _presentationIdText, ref _presentationIdCaret, character, key, out var finished))
                {
                    if (finished)
                    {
                        _presentationIdEditing = false;
                    }
                    ApplyPresentationIdEdit();
                    return true;
                }
                return false;
            }

            // Edição do Sequence ID (exclusiva de uma linha)
            if (_sequenceIdEditing && GetCurrentSequence() != null)
            {
                if (HandleSingleLineEdit(ref _sequenceIdText, ref _sequenceIdCaret, character, key, out var finished))
                {
                    if (finished)
                    {
                        _sequenceIdEditing = false;
                    }
                    ApplySequenceIdEdit();
                    return true;
                }
                return false;
            }

            // Edição do corpo do texto (Multilinha)
            if (!_textEditing || GetCurrentSequence() == null)
                return false;

            // From here on the body editor has focus and a sequence is selected; every change is
            // written straight back to sequence.Text.
            var sequence = GetCurrentSequence()!;
            var text = sequence.Text ?? string.Empty;

            // Backspace and Delete each remove one raw character before or after the caret, and
            // the caret index shifts only for Backspace.
            if (key == Keys.Back && _textCaretPosition > 0)
            {
                text = text.Remove(_textCaretPosition - 1, 1);
                _textCaretPosition--;
                sequence.Text = text;
                return true;
            }
            else if (key == Keys.Delete && _textCaretPosition < text.Length)
            {
                text = text.Remove(_textCaretPosition, 1);
                sequence.Text = text;
                return true;
            }
            else if (key == Keys.Left && _textCaretPosition > 0)
            {
                _textCaretPosition--;
                EnsureCaretVisible(text, BuildLayout().TextEditorRect);
                return true;
            }
            else if (key == Keys.Right && _textCaretPosition < text.Length)
            {
                _textCaretPosition++;
                EnsureCaretVisible(text, BuildLayout().TextEditorRect);
                return true;
            }
            else if (key == Keys.Up)
            {
                // Up and Down move between wrapped rows, not stored lines, and MoveCaretVertical
                // also scrolls the caret into view.
                MoveCaretVertical(text, -1, BuildLayout().TextEditorRect);
                return true;
            }
            else if (key == Keys.Down)
            {
                MoveCaretVertical(text, 1, BuildLayout().TextEditorRect);
                return true;
            }
            else if (key == Keys.Home)
            {
                _textCaretPosition = 0;
                EnsureCaretVisible(text, BuildLayout().TextEditorRect);
                return true;
            }
            else if (key == Keys.End)
            {
                _textCaretPosition = text.Length;
                EnsureCaretVisible(text, BuildLayout().TextEditorRect);
                return true;
            }
            else if (key == Keys.Enter)
            {
                // A line break is stored as the three-character token "<n>" rather than '\n', and
                // the caret skips past all three characters so it lands after the break.
                text = text.Insert(_textCaretPosition, "<n>");
                _textCaretPosition += 3;
                sequence.Text = text;
                EnsureCaretVisible(text, BuildLayout().TextEditorRect);
                return true;
            }
            else if (character >= 32 && character < 127) // Caracteres ASCII imprimíveis
            {
                // Only printable ASCII from space (32) to '~' (126) is inserted; other characters
                // fall through to return false.
                text = text.Insert(_textCaretPosition, character.ToString());
                _textCaretPosition++;
                sequence.Text = text;
                EnsureCaretVisible(text, BuildLayout().TextEditorRect);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expects the SpriteBatch to be already begun by the caller, since the first list pass
        /// starts with End, and leaves it begun with Deferred, AlphaBlend, PointClamp and the
        /// default rasterizer state, so the caller must End it. Only the two list contents are
        /// clipped; everything else is drawn without a scissor.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            var layout = BuildLayout();

            // Background da janela principal
            spriteBatch.Draw(_pixel, Bounds, Color.Black * 0.9f);
            // The window outline and header are drawn in the caller's batch before any state
            // change.
            DrawRectOutline(spriteBatch, Bounds, Color.White * 0.8f);

            // Header
            var header = GetHeaderRect();
            spriteBatch.Draw(_pixel, header, Color.DarkSlateGray);
            DrawRectOutline(spriteBatch, header, Color.White * 0.8f);
            DrawText(spriteBatch, "Presenter Editor", new Vector2(header.X + 6, header.Y + 6), Color.White);

            // ==== CLIPPED LISTS ====
            var gd = spriteBatch.GraphicsDevice;
            // Saved so each clipped pass can restore the scissor rectangle the caller had.
            var previousScissor = gd.ScissorRectangle;

            // 1. Labels e Botões de controle (Desenhados SEM CLIPES)
            DrawLabel(spriteBatch, layout.PresentationListHeader, "Presentations:");
            // The enabled flag only changes the button colors; HandleClick does its own range
            // checks and ignores clicks that cannot apply.
            DrawButton(spriteBatch, layout.PresentationAdd, "+", false, true);
            DrawButton(spriteBatch, layout.PresentationDelete, "-", false, _selectedPresentationIndex >= 0);
            DrawButton(spriteBatch, layout.PresentationMoveUp, "Up", false, _selectedPresentationIndex > 0);
            DrawButton(spriteBatch, layout.PresentationMoveDown, "Down", false, _selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count - 1);

            // The batch must end here so everything queued so far is drawn without the scissor;
            // with Deferred sorting nothing is drawn until End.
            spriteBatch.End();

            // 2. Presentation List Content (COM CLIPES)
            var scissor1 = _scissorRasterizerState;
            // Rows scrolled above or below this rectangle are cut off by the scissor test instead
            // of being skipped in the loop.
            gd.ScissorRectangle = layout.PresentationListRect;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, scissor1);

            spriteBatch.Draw(_pixel, layout.PresentationListRect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, layout.PresentationListRect, Color.White * 0.5f);

            // Rows are 18 pixels high with a 20-pixel stride, leaving a 2-pixel gap between
            // highlights, and start 4 pixels inside the box, shifted up by the scroll offset.
            int presY = layout.PresentationListRect.Y + 4 - _presentationScrollOffset;
            for (int i = 0; i < Presentations.Count; i++)
            {
                var pres = Presentations[i];
                var itemRect = new Rectangle(layout.PresentationListRect.X + 2, presY, layout.PresentationListRect.Width - 4, 18);
                if (i == _selectedPresentationIndex)
                {
                    spriteBatch.Draw(_pixel, itemRect, Color.DarkOrange * 0.7f);
                }
                string presIdStr = pres.Id ?? string.Empty;
                DrawText(spriteBatch, presIdStr, new Vector2(itemRect.X + 2, itemRect.Y + 2), Color.White);
                presY += ScrollStep;
            }

            spriteBatch.End();

            // 3. Restaura clipe global da janela
            gd.ScissorRectangle = previousScissor;
            // A null rasterizer state means the default one, with no scissor test, so drawing
            // after this point is not clipped again.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);

            // Sequence List Header and buttons (sem clipping)
            if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
            {
                // The sequence column is drawn only when a valid presentation is selected; its
                // header shows that presentation's ID.
                var pres = Presentations[_selectedPresentationIndex];
                DrawLabel(spriteBatch, layout.SequenceListHeader, $"Sequences in '{pres.Id}':");
                DrawButton(spriteBatch, layout.SequenceAdd, "+", false, true);
                DrawButton(spriteBatch, layout.SequenceDelete, "-", false, _selectedSequenceIndex >= 0 && _selectedSequenceIndex < pres.Sequence.Count);
                DrawButton(spriteBatch, layout.SequenceMoveUp, "Up", false, _selectedSequenceIndex > 0);
                DrawButton(spriteBatch, layout.SequenceMoveDown, "Down", false, _selectedSequenceIndex >= 0 && _selectedSequenceIndex < pres.Sequence.Count - 1);

                spriteBatch.End();

                // Sequence List Content (COM CLIPES)
                gd.ScissorRectangle = layout.SequenceListRect;
                // Same clipped pass as the presentation list, using the sequence list rectangle
                // and its own scroll offset.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, scissor1);

                spriteBatch.Draw(_pixel, layout.SequenceListRect, Color.Black * 0.6f);
                DrawRectOutline(spriteBatch, layout.SequenceListRect, Color.White * 0.5f);

                int seqY = layout.SequenceListRect.Y + 4 - _sequenceScrollOffset;
                for (int i = 0; i < pres.Sequence.Count; i++)
                {
                    var seq = pres.Sequence[i];
                    var itemRect = new Rectangle(layout.SequenceListRect.X + 2, seqY, layout.SequenceListRect.Width - 4, 18);
                    if (i == _selectedSequenceIndex)
                    {
                        spriteBatch.Draw(_pixel, itemRect, Color.DarkOrange * 0.7f);
                    }
                    string seqIdStr = seq.Id ?? string.Empty;
                    DrawText(spriteBatch, seqIdStr, new Vector2(itemRect.X + 2, itemRect.Y + 2), Color.White);
                    seqY += ScrollStep;
                }

                spriteBatch.End();

                // Restaura clipe global da janela
                gd.ScissorRectangle = previousScissor;
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
            }

            // === SEÇÃO DIREITA (Editor de campos, sem clipes) ===
            if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
            {
                // The ID fields show the edit buffers rather than the model, but the two match
                // because each edit is written back at once.
                DrawLabel(spriteBatch, layout.PresentationIdLabel, "Presentation Id:");
                DrawTextEditor(spriteBatch, layout.PresentationIdEditorRect, _presentationIdText, _presentationIdCaret, _presentationIdEditing);

                var sequence = GetCurrentSequence();
                if (sequence != null)
                {
                    DrawLabel(spriteBatch, layout.SequenceIdLabel, "Sequence Id:");
                    DrawTextEditor(spriteBatch, layout.SequenceIdEditorRect, _sequenceIdText, _sequenceIdCaret, _sequenceIdEditing);

                    // Shows the stored style string as it is, including any value other than the
                    // two constants.
                    DrawLabel(spriteBatch, layout.StyleLabel, $"Style: {sequence.Style}");
                    DrawButton(spriteBatch, layout.StyleButton, "Toggle", false, true);

                    DrawLabel(spriteBatch, layout.UseSpeechCardLabel, "Use speech-card:");
                    DrawButton(spriteBatch, layout.UseSpeechCardCheckbox, sequence.UseSpeechCard ? "[x]" : "[ ]", active: sequence.UseSpeechCard, enabled: true);

                    DrawLabel(spriteBatch, layout.UseSmallFontLabel, "Use small font:");
                    DrawButton(spriteBatch, layout.UseSmallFontCheckbox, sequence.UseSmallFont ? "[x]" : "[ ]", active: sequence.UseSmallFont, enabled: true);

                    DrawLabel(spriteBatch, layout.PaddingLabel, $"Padding: {sequence.Padding}");
                    DrawButton(spriteBatch, layout.PaddingMinus, "-", false, true);
                    DrawButton(spriteBatch, layout.PaddingPlus, "+", false, true);

                    // Shows one decimal place, while the +/- buttons store values rounded to two
                    // decimals.
                    DrawLabel(spriteBatch, layout.SpeedLabel, $"Speed: {sequence.Speed:0.0}");
                    DrawButton(spriteBatch, layout.SpeedMinus, "-", false, true);
                    DrawButton(spriteBatch, layout.SpeedPlus, "+", false, true);

                    DrawLabel(spriteBatch, layout.WaitLabel, $"Wait: {sequence.WaitTime:0.0}");
                    DrawButton(spriteBatch, layout.WaitMinus, "-", false, true);
                    DrawButton(spriteBatch, layout.WaitPlus, "+", false, true);

                    // Stored color strings are parsed on every frame, so a value that cannot be
                    // parsed is shown as black for the background and white for the text.
                    var bkColor = StringToColor(sequence.BkColor, Color.Black);
                    var textColor = StringToColor(sequence.TextColor, Color.White);
                    DrawLabel(spriteBatch, layout.BkColorLabel, "Bg:");
                    DrawColorPreview(spriteBatch, layout.BkColorPreview, bkColor);
                    DrawLabel(spriteBatch, layout.TextColorLabel, "Txt:");
                    DrawColorPreview(spriteBatch, layout.TextColorPreview, textColor);

                    DrawLabel(spriteBatch, layout.TextEditorLabel, "Text (click to edit):");
                    // Only the body editor gets a scroll offset; the one-line ID editors always
                    // draw from the top.
                    DrawTextEditor(spriteBatch, layout.TextEditorRect, sequence.Text ?? string.Empty, _textCaretPosition, _textEditing, _textScrollOffset);

                    DrawButton(spriteBatch, layout.TextCopy, "Copy", false, true);
                    DrawButton(spriteBatch, layout.TextPaste, "Paste", false, true);
                }
            }

            // Color picker popup
            if (_colorPickerOpen)
            {
                // Drawn last so the picker lies over any field panel controls it overlaps.
                DrawColorPicker(spriteBatch, layout);
            }
        }

        private Rectangle GetHeaderRect()
        {
            // The 25-pixel header is the drag handle; BuildLayout starts the controls at Bounds.Y
            // + 30, just below it.
            return new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, 25);
        }

        private PresentationSequenceData? GetCurrentSequence()
        {
            // Returns null whenever either selection index is out of range, which is the guard the
            // handlers and Draw use before touching sequence fields.
            if (_selectedPresentationIndex < 0 || _selectedPresentationIndex >= Presentations.Count)
                return null;
            var pres = Presentations[_selectedPresentationIndex];
            if (_selectedSequenceIndex < 0 || _selectedSequenceIndex >= pres.Sequence.Count)
                return null;
            return pres.Sequence[_selectedSequenceIndex];
        }

        private void SetSelectedPresentation(int index)
        {
            // The caller must pass an existing index. Selects the first sequence or -1 when there
            // is none, resets the sequence and text scroll, drops all text focus and reloads both
            // ID buffers; the presentation list scroll is kept.
            _selectedPresentationIndex = index;
            _selectedSequenceIndex = Presentations[index].Sequence.Count > 0 ? 0 : -1;
            _sequenceScrollOffset = 0;
            _textScrollOffset = 0;
            _textEditing = false;
            _presentationIdEditing = false;
            _sequenceIdEditing = false;
            SyncPresentationIdEditor();
            SyncSequenceIdEditor();
        }

        private void SetSelectedSequence(int index)
        {
            // Drops body and sequence ID focus, resets text scroll and puts the body caret at the
            // end of the new sequence's text, or 0 when it has none.
            _selectedSequenceIndex = index;
            _textEditing = false;
            _sequenceIdEditing = false;
            _textScrollOffset = 0;
            SyncSequenceIdEditor();
            var seq = GetCurrentSequence();
            _textCaretPosition = seq?.Text?.Length ?? 0;
        }

        private void MovePresentation(int fromIndex, int toIndex)
        {
            // Out-of-range indices make this a no-op; with adjacent indices, remove-then-insert
            // swaps two entries and the selection follows the moved presentation.
            if (fromIndex < 0 || fromIndex >= Presentations.Count || toIndex < 0 || toIndex >= Presentations.Count) return;
            var pres = Presentations[fromIndex];
            Presentations.RemoveAt(fromIndex);
            Presentations.Insert(toIndex, pres);
            _selectedPresentationIndex = toIndex;
            // The moved presentation keeps its sequences, so the current sequence index still
            // refers to the same entry and is kept unless that list is empty.
            _selectedSequenceIndex = Presentations[toIndex].Sequence.Count > 0 ? _selectedSequenceIndex : -1;
            SyncPresentationIdEditor();
            SyncSequenceIdEditor();
        }

        private void MoveSequence(PresentationData presentation, int fromIndex, int toIndex)
        {
            // Same remove-then-insert move as MovePresentation, inside one presentation's sequence
            // list, with the selection following the moved sequence.
            if (fromIndex < 0 || fromIndex >= presentation.Sequence.Count || toIndex < 0 || toIndex >= presentation.Sequence.Count) return;
            var seq = presentation.Sequence[fromIndex];
            presentation.Sequence.RemoveAt(fromIndex);
            presentation.Sequence.Insert(toIndex, seq);
            _selectedSequenceIndex = toIndex;
            SyncSequenceIdEditor();
        }

        private void SyncPresentationIdEditor()
        {
            // Reloads the buffer from the selected presentation and puts the caret at the end;
            // this must run after every selection change, or the next keystroke would copy the old
            // ID into the new presentation.
            if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
            {
                _presentationIdText = Presentations[_selectedPresentationIndex].Id ?? string.Empty;
            }
            else
            {
                _presentationIdText = string.Empty;
            }
            _presentationIdCaret = _presentationIdText.Length;
        }

        private void SyncSequenceIdEditor()
        {
            // Empty buffer when no sequence is selected, so a stale ID is never written into a
            // sequence chosen later.
            var seq = GetCurrentSequence();
            _sequenceIdText = seq?.Id ?? string.Empty;
            _sequenceIdCaret = _sequenceIdText.Length;
        }

        private void ApplyPresentationIdEdit()
        {
            if (_selectedPresentationIndex >= 0 && _selectedPresentationIndex < Presentations.Count)
            {
                Presentations[_selectedPresentationIndex].Id = _presentationIdText;
            }
        }

        private void ApplySequenceIdEdit()
        {
            var seq = GetCurrentSequence();
            if (seq != null)
            {
                seq.Id = _sequenceIdText;
            }
        }

        /// <summary>
        /// Shared by both ID fields. Handles Backspace, Delete, arrows, Home and End within
        /// 0..text.Length, sets finished on Enter without inserting anything, and inserts printable
        /// ASCII at the caret. Returns false for any key it does not use, including Backspace at
        /// column 0 or Delete at the end.
        /// </summary>
        private static bool HandleSingleLineEdit(ref string text, ref int caret, char character, Keys key, out bool finished)
        {
            finished = false;
            if (key == Keys.Back && caret > 0)
            {
                text = text.Remove(caret - 1, 1);
                caret--;
                return true;
            }
            else if (key == Keys.Delete && caret < text.Length)
            {
                text = text.Remove(caret, 1);
                return true;
            }
            else if (key == Keys.Left && caret > 0)
            {
                caret--;
                return true;
            }
            else if (key == Keys.Right && caret < text.Length)
            {
                caret++;
                return true;
            }
            else if (key == Keys.Home)
            {
                caret = 0;
                return true;
            }
            else if (key == Keys.End)
            {
                caret = text.Length;
                return true;
            }
            else if (key == Keys.Enter)
            {
                finished = true;
                return true;
            }
            else if (character >= 32 && character < 127)
            {
                text = text.Insert(caret, character.ToString());
                caret++;
                return true;
            }
            return false;
        }

        private void ApplyColorPicker()
        {
            // Writes the temporary color only to the field chosen when the picker opened, as a
            // color name or "#RRGGBB"; with no sequence selected nothing is written.
            var seq = GetCurrentSequence();
            if (seq == null) return;

            if (_pickingBkColor)
            {
                seq.BkColor = ColorToString(_tempBkColor);
            }
            else
            {
                seq.TextColor = ColorToString(_tempTextColor);
            }
        }

        /// <summary>
        /// Each button moves one channel of the color being edited by 5, clamped to 0..255, then
        /// reloads the hex text and stops hex typing. Example: R 253 plus 5 gives Min(255, 258) =
        /// 255, and R 3 minus 5 gives Max(0, -2) = 0. The temporary colors are struct fields, so
        /// setting a channel changes them in place.
        /// </summary>
        private void HandleColorPickerClick(Point pos, Layout layout)
        {
            // R buttons
            if (layout.ColorR_Minus.Contains(pos))
            {
                if (_pickingBkColor) _tempBkColor.R = (byte)Math.Max(0, _tempBkColor.R - 5);
                else _tempTextColor.R = (byte)Math.Max(0, _tempTextColor.R - 5);

                // Sincroniza Hex
                var col = _pickingBkColor ? _tempBkColor : _tempTextColor;
                _colorHexText = $"{col.R:X2}{col.G:X2}{col.B:X2}";
                _colorHexEditing = false;
                return;
            }
            if (layout.ColorR_Plus.Contains(pos))
            {
                if (_pickingBkColor) _tempBkColor.R = (byte)Math.Min(255, _tempBkColor.R + 5);
                else _tempTextColor.R = (byte)Math.Min(255, _tempTextColor.R + 5);

                var col = _pickingBkColor ? _tempBkColor : _tempTextColor;
                _colorHexText = $"{col.R:X2}{col.G:X2}{col.B:X2}";
                _colorHexEditing = false;
                return;
            }

            // G buttons
            if (layout.ColorG_Minus.Contains(pos))
            {
                if (_pickingBkColor) _tempBkColor.G = (byte)Math.Max(0, _tempBkColor.G - 5);
                else _tempTextColor.G = (byte)Math.Max(0, _tempTextColor.G - 5);

                var col = _pickingBkColor ? _tempBkColor : _tempTextColor;
                _colorHexText = $"{col.R:X2}{col.G:X2}{col.B:X2}";
                _colorHexEditing = false;
                return;
            }
            if (layout.ColorG_Plus.Contains(pos))
            {
                if (_pickingBkColor) _tempBkColor.G = (byte)Math.Min(255, _tempBkColor.G + 5);
                else _tempTextColor.G = (byte)Math.Min(255, _tempTextColor.G + 5);

                var col = _pickingBkColor ? _tempBkColor : _tempTextColor;
                _colorHexText = $"{col.R:X2}{col.G:X2}{col.B:X2}";
                _colorHexEditing = false;
                return;
            }

            // B buttons
            if (layout.ColorB_Minus.Contains(pos))
            {
                if (_pickingBkColor) _tempBkColor.B = (byte)Math.Max(0, _tempBkColor.B - 5);
                else _tempTextColor.B = (byte)Math.Max(0, _tempTextColor.B - 5);

                var col = _pickingBkColor ? _tempBkColor : _tempTextColor;
                _colorHexText = $"{col.R:X2}{col.G:X2}{col.B:X2}";
                _colorHexEditing = false;
                return;
            }
            if (layout.ColorB_Plus.Contains(pos))
            {
                if (_pickingBkColor) _tempBkColor.B = (byte)Math.Min(255, _tempBkColor.B + 5);
                else _tempTextColor.B = (byte)Math.Min(255, _tempTextColor.B + 5);

                var col = _pickingBkColor ? _tempBkColor : _tempTextColor;
                _colorHexText = $"{col.R:X2}{col.G:X2}{col.B:X2}";
                _colorHexEditing = false;
                return;
            }

            // Hex Editor Text Field focus
            if (layout.ColorHexRect.Contains(pos))
            {
                // Clicking the hex field starts typing with replace-on-type on, so the next digit
                // starts a new value.
                _colorHexEditing = true;
                _colorHexReplaceOnType = true;
                return;
            }
        }

        private void DrawColorPicker(SpriteBatch spriteBatch, Layout layout)
        {
            // Fundo da sidebar RGB
            spriteBatch.Draw(_pixel, layout.ColorPickerRect, Color.Black * 0.95f);
            // The preview and labels read the temporary color, so they show the value being picked
            // before it is committed to the sequence.
            DrawRectOutline(spriteBatch, layout.ColorPickerRect, Color.White * 0.9f);

            var currentColor = _pickingBkColor ? _tempBkColor : _tempTextColor;
            string colorName = _pickingBkColor ? "Background Color" : "Text Color";
            DrawLabel(spriteBatch, layout.ColorPickerTitle, colorName);

            DrawColorPreview(spriteBatch, layout.ColorPickerPreview, currentColor);

            // Botões R G B
            DrawLabel(spriteBatch, layout.ColorRLabel, $"R:{currentColor.R}");
            DrawButton(spriteBatch, layout.ColorR_Minus, "-");
            DrawButton(spriteBatch, layout.ColorR_Plus, "+");

            DrawLabel(spriteBatch, layout.ColorGLabel, $"G:{currentColor.G}");
            DrawButton(spriteBatch, layout.ColorG_Minus, "-");
            DrawButton(spriteBatch, layout.ColorG_Plus, "+");

            DrawLabel(spriteBatch, layout.ColorBLabel, $"B:{currentColor.B}");
            DrawButton(spriteBatch, layout.ColorB_Minus, "-");
            DrawButton(spriteBatch, layout.ColorB_Plus, "+");

            // Campo Hex Editor digitação de 6 caracteres
            spriteBatch.Draw(_pixel, layout.ColorHexRect, Color.Black * 0.85f);
            // A yellow outline marks the hex field while it takes typed digits.
            DrawRectOutline(spriteBatch, layout.ColorHexRect, _colorHexEditing ? Color.Yellow * 0.85f : Color.White * 0.6f);
            DrawLabel(spriteBatch, layout.ColorHexRect, _colorHexText);
        }

        /// <summary>
        /// Wraps the text into display rows, draws each row that overlaps the padded area whole,
        /// with no clipping, and draws a blinking caret at the pixel offset of caretPos, a raw
        /// index. The same wrap width (box width minus 8) is used by the click, scroll and caret
        /// helpers, so they all agree on the rows.
        /// </summary>
        private void DrawTextEditor(SpriteBatch spriteBatch, Rectangle rect, string text, int caretPos, bool editing, int scrollOffset = 0)
        {
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.95f);
            DrawRectOutline(spriteBatch, rect, editing ? Color.Yellow * 0.8f : Color.White * 0.5f);

            int padding = 4;
            int availableWidth = rect.Width - (padding * 2);
            int lineH = GetLineHeight();

            var wrappedLines = WrapTextForEditorWithMapping(text ?? string.Empty, availableWidth);
            int drawY = rect.Y + padding - scrollOffset;
            int visibleTop = rect.Y + padding;
            int visibleBottom = rect.Bottom - padding;

            foreach (var line in wrappedLines)
            {
                if (drawY + lineH >= visibleTop && drawY <= visibleBottom)
                {
                    DrawText(spriteBatch, line.Text, new Vector2(rect.X + padding, drawY), Color.White);
                }
                drawY += lineH;
            }

            // Caret vertical piscante
            if (editing && (_caretBlinkTimer % 1.0f) < 0.5f)
            {
                // Caret offsets are measured from the top of the wrapped content, so the scroll
                // offset is taken away to get the on-screen row.
                GetCaretPixelOffsetWrapped(text ?? string.Empty, caretPos, availableWidth, out int caretX, out int caretY);
                int drawX = rect.X + padding + caretX;
                int drawCaretY = rect.Y + padding + caretY - scrollOffset;
                if (drawCaretY + lineH >= visibleTop && drawCaretY <= visibleBottom)
                {
                    // A 2-pixel-wide bar the height of one line.
                    spriteBatch.Draw(_pixel, new Rectangle(drawX, drawCaretY, 2, lineH), Color.White);
                }
            }
        }

        private void DrawColorPreview(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(_pixel, rect, color);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.9f);
        }

        private void DrawButton(SpriteBatch spriteBatch, Rectangle rect, string text, bool active = false, bool enabled = true)
        {
            // Disabled wins over active: a disabled button is dim black with gray text whatever
            // the active flag says.
            var c = !enabled ? (Color.Black * 0.3f) : (active ? Color.DarkOrange * 0.9f : Color.DarkSlateGray * 0.8f);
            var tCol = !enabled ? (Color.Gray * 0.6f) : Color.White;
            spriteBatch.Draw(_pixel, rect, c);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.7f);
            int lh = GetLineHeight();
            // Centers the text vertically. Example: a 20-pixel button with a 13-pixel line height
            // puts the text 3.5 pixels below the top.
            float ty = rect.Y + (rect.Height - lh) / 2f;
            DrawText(spriteBatch, text, new Vector2(rect.X + 4, ty), tCol);
        }

        private void DrawLabel(SpriteBatch spriteBatch, Rectangle rect, string text)
        {
            DrawText(spriteBatch, text, new Vector2(rect.X, rect.Y), Color.White);
        }

        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            // Four 1-pixel strips along the inside of the rectangle's edges, so the outline never
            // grows past it.
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
        }

        private void DrawText(SpriteBatch spriteBatch, string? text, Vector2 pos, Color color)
        {
            _bitmapFont?.DrawString(spriteBatch, text, pos.X, pos.Y, color, 0, 0, Color.Black, 0);
        }

        private int GetLineHeight()
        {
            if (_bitmapFont != null)
            {
                // One pixel is added to the glyph cell height so wrapped rows do not touch.
                return _bitmapFont.GlyphCellHeight + 1;
            }
            return 12;
        }

        private float MeasureTextWidth(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;
            if (_bitmapFont != null)
                return _bitmapFont.MeasureText(text, 0, 0).Item1;
            return text.Length * 6f;
        }

        /// <summary>
        /// Returns the index the caret goes before: it walks the line and stops at the first
        /// character whose horizontal midpoint lies right of the click. Example with the 6-pixel
        /// fallback width and a click at x = 8: the first character's midpoint 3 is passed, the
        /// second's midpoint 9 is not, so the result is 1.
        /// </summary>
        private int GetCaretColumnFromX(string line, int clickX)
        {
            if (string.IsNullOrEmpty(line) || clickX <= 0)
                return 0;

            float prevWidth = 0;
            for (int i = 0; i < line.Length; i++)
            {
                // Each character's width is the difference between growing prefix widths, which
                // keeps it consistent with how the whole prefix measures.
                float chWidth = MeasureTextWidth(line.Substring(0, i + 1));
                float charWidth = chWidth - prevWidth;
                if (clickX < prevWidth + (charWidth * 0.5f))
                    return i;
                prevWidth = chWidth;
            }
            return line.Length;
        }

        /// <summary>
        /// Turns a click in the body box into a raw caret index: the row comes from the click
        /// height plus scroll, clamped to the existing rows so clicks below the text land on the
        /// last row, then the column within that row is mapped from display to raw indices.
        /// </summary>
        private int GetCaretIndexFromClick(string text, Rectangle rect, Point pos)
        {
            int padding = 4;
            int availableWidth = rect.Width - (padding * 2);
            var wrappedInfos = WrapTextForEditorWithMapping(text ?? string.Empty, availableWidth);
            int lineH = GetLineHeight();
            // Example: line height 13, a click 30 pixels below the box top and scroll 0 give (30 -
            // 4) / 13 = row 2.
            int clickRow = (pos.Y - rect.Y - padding + _textScrollOffset) / Math.Max(1, lineH);
            clickRow = Math.Clamp(clickRow, 0, Math.Max(0, wrappedInfos.Count - 1));

            int clickX = pos.X - rect.X - padding;

            // Returns the text end when the wrap produced no row at the clamped index.
            if (clickRow >= wrappedInfos.Count)
                return (text ?? string.Empty).Length;

            var lineInfo = wrappedInfos[clickRow];
            string line = lineInfo.Text;
            
            int localCaret = GetCaretColumnFromX(line, clickX);
            // The column is kept within the row's display span, so a click past a row's end puts
            // the caret at that row's end and not on the next row.
            int displayCaret = Math.Clamp(lineInfo.DisplayStartIndex + localCaret, lineInfo.DisplayStartIndex, lineInfo.DisplayEndIndex);
            int rawCaret = DisplayIndexToRawIndex(text ?? string.Empty, displayCaret);
            // The raw result is clamped to the row's raw range as well, since the conversion maps
            // a break position to the '<' of its token.
            rawCaret = Math.Clamp(rawCaret, lineInfo.StartCharIndex, lineInfo.EndCharIndex);
            return Math.Min(rawCaret, (text ?? string.Empty).Length);
        }

        /// <summary>
        /// One wrapped row: Text is its display text, StartCharIndex and EndCharIndex bound it in
        /// the stored raw text, and DisplayStartIndex and DisplayEndIndex bound it in the display
        /// string, where the end equals start plus the row's length.
        /// </summary>
        private class WrappedLineInfo
        {
            public string Text { get; set; } = string.Empty;
            public int StartCharIndex { get; set; }
            public int EndCharIndex { get; set; }
            public int DisplayStartIndex { get; set; }
            public int DisplayEndIndex { get; set; }
        }

        /// <summary>
        /// Converts the raw text to display form, splits it into paragraphs at '\n' and word-wraps
        /// each greedily on single spaces, recording display and raw ranges for every row. Empty
        /// text gives one empty row, so the caret always has a row to sit on.
        /// </summary>
        private List<WrappedLineInfo> WrapTextForEditorWithMapping(string text, int maxWidth)
        {
            var result = new List<WrappedLineInfo>();
            if (string.IsNullOrEmpty(text))
            {
                result.Add(new WrappedLineInfo { Text = string.Empty, StartCharIndex = 0, EndCharIndex = 0, DisplayStartIndex = 0, DisplayEndIndex = 0 });
                return result;
            }

            string display = BuildDisplayText(text, out var displayToRaw, out var rawToDisplay);
            var manualLines = display.Split('\n');
            int displayOffset = 0;

            for (int i = 0; i < manualLines.Length; i++)
            {
                string paragraphDisplay = manualLines[i];
                int paragraphStartDisplay = displayOffset;

                if (string.IsNullOrEmpty(paragraphDisplay))
                {
                    // An empty paragraph, from two breaks in a row or a break at the end, still
                    // gets an empty row; the offset then moves past its '\n'.
                    int rawStart = DisplayIndexToRawIndex(displayToRaw, text.Length, displayOffset);
                    result.Add(new WrappedLineInfo
                    {
                        Text = string.Empty,
                        StartCharIndex = rawStart,
                        EndCharIndex = rawStart,
                        DisplayStartIndex = displayOffset,
                        DisplayEndIndex = displayOffset
                    });
                    displayOffset += 1;
                    continue;
                }

                string[] words = paragraphDisplay.Split(' ');
                string current = "";
                int segmentStart = 0;

                foreach (var word in words)
                {
                    string test = string.IsNullOrEmpty(current) ? word : current + " " + word;
                    // A word is added when the row still fits or when the row is empty, so a word
                    // wider than the box is placed on its own row and overflows rather than being
                    // split.
                    if (MeasureTextWidth(test) <= maxWidth || string.IsNullOrEmpty(current))
                    {
                        current = test;
                    }
                    else
                    {
                        // The row's display range runs from segmentStart for the row's length.
                        // Example: for the paragraph "ab cd ef" where "ab cd ef" does not fit but
                        // "ab cd" does, the first row spans display 0..5, segmentStart moves to 5
                        // and then past the space to 6, and "ef" starts the next row.
                        int displayStart = paragraphStartDisplay + segmentStart;
                        int displayEnd = displayStart + current.Length;
                        int rawStart = DisplayIndexToRawIndex(displayToRaw, text.Length, displayStart);
                        int rawEnd = DisplayIndexToRawIndex(displayToRaw, text.Length, displayEnd);
                        result.Add(new WrappedLineInfo
                        {
                            Text = current,
                            StartCharIndex = rawStart,
                            EndCharIndex = Math.Max(rawStart, rawEnd),
                            DisplayStartIndex = displayStart,
                            DisplayEndIndex = displayEnd
                        });

                        segmentStart += current.Length;
                        // The one space where the row broke belongs to neither row, so it is
                        // skipped here and neither row shows it.
                        if (segmentStart < paragraphDisplay.Length && paragraphDisplay[segmentStart] == ' ')
                            segmentStart++;
                        current = word;
                    }
                }

                // Flushes the last row of the paragraph, which the loop never emits itself.
                if (!string.IsNullOrEmpty(current))
                {
                    int displayStart = paragraphStartDisplay + segmentStart;
                    int displayEnd = displayStart + current.Length;
                    int rawStart = DisplayIndexToRawIndex(displayToRaw, text.Length, displayStart);
                    int rawEnd = DisplayIndexToRawIndex(displayToRaw, text.Length, displayEnd);
                    result.Add(new WrappedLineInfo
                    {
                        Text = current,
                        StartCharIndex = rawStart,
                        EndCharIndex = Math.Max(rawStart, rawEnd),
                        DisplayStartIndex = displayStart,
                        DisplayEndIndex = displayEnd
                    });
                }

                // Moves past the paragraph and its '\n', except after the last paragraph, which
                // has no break after it.
                displayOffset += paragraphDisplay.Length;
                if (i < manualLines.Length - 1)
                {
                    displayOffset += 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the on-screen position of a raw caret index: it is mapped to a display index, then
        /// to the first wrapped row whose display range contains it; x is the measured width of
        /// that row's text before the caret and y is row times line height. When no row contains
        /// it, the caret goes at the end of the last row.
        /// </summary>
        private void GetCaretPixelOffsetWrapped(string text, int caretPos, int maxWidth, out int caretX, out int caretY)
        {
            string safe = text ?? string.Empty;
            caretPos = Math.Clamp(caretPos, 0, safe.Length);
            BuildDisplayText(safe, out _, out var rawToDisplay);
            // rawToDisplay has one entry more than the text length, so a caret at the very end of
            // the text is a valid index.
            int displayCaret = rawToDisplay[Math.Clamp(caretPos, 0, rawToDisplay.Length - 1)];
            var wrappedInfos = WrapTextForEditorWithMapping(safe, maxWidth);

            int row = 0;
            int localDisplayCaret = 0;

            for (int i = 0; i < wrappedInfos.Count; i++)
            {
                var info = wrappedInfos[i];
                // Both range ends are inclusive, so at a wrap boundary the earlier row matches
                // first and the caret is shown at that row's end.
                if (displayCaret >= info.DisplayStartIndex && displayCaret <= info.DisplayEndIndex)
                {
                    row = i;
                    localDisplayCaret = Math.Min(displayCaret - info.DisplayStartIndex, info.Text.Length);
                    break;
                }

                if (i == wrappedInfos.Count - 1)
                {
                    row = i;
                    localDisplayCaret = info.Text.Length;
                }
            }

            var activeInfo = wrappedInfos[row];
            localDisplayCaret = Math.Clamp(localDisplayCaret, 0, activeInfo.Text.Length);
            string beforeCaret = localDisplayCaret > 0 ? activeInfo.Text.Substring(0, localDisplayCaret) : string.Empty;

            caretX = (int)Math.Round(MeasureTextWidth(beforeCaret));
            caretY = row * GetLineHeight();
        }

        /// <summary>
        /// Moves the caret one wrapped row up or down while keeping its character column, clamped
        /// to the target row's length. Example: column 7 on row 2 moving up to a 4-character row 1
        /// lands at column 4. The new display index is mapped back to a raw index and scrolled into
        /// view.
        /// </summary>
        private void MoveCaretVertical(string text, int direction, Rectangle rect)
        {
            string safe = text ?? string.Empty;
            int padding = 4;
            int availableWidth = rect.Width - (padding * 2);
            var wrappedInfos = WrapTextForEditorWithMapping(safe, availableWidth);

            if (wrappedInfos.Count == 0)
                return;

            BuildDisplayText(safe, out _, out var rawToDisplay);
            int displayCaret = rawToDisplay[Math.Clamp(_textCaretPosition, 0, rawToDisplay.Length - 1)];

            int row = 0;
            int localDisplayCaret = 0;

            for (int i = 0; i < wrappedInfos.Count; i++)
            {
                var info = wrappedInfos[i];
                if (displayCaret >= info.DisplayStartIndex && displayCaret <= info.DisplayEndIndex)
                {
                    row = i;
                    localDisplayCaret = Math.Clamp(displayCaret - info.DisplayStartIndex, 0, info.Text.Length);
                    break;
                }
            }

            // On the first or last row the target row is the same row, so the caret keeps its
            // place instead of moving past the text.
            int targetRow = Math.Clamp(row + direction, 0, wrappedInfos.Count - 1);
            var targetInfo = wrappedInfos[targetRow];

            int targetLocalDisplayCaret = Math.Clamp(localDisplayCaret, 0, targetInfo.Text.Length);
            int targetDisplayCaret = targetInfo.DisplayStartIndex + targetLocalDisplayCaret;
            _textCaretPosition = DisplayIndexToRawIndex(safe, targetDisplayCaret);
            EnsureCaretVisible(safe, rect);
        }

        /// <summary>
        /// Scrolls the least amount needed to show the caret's whole row. Example: visible height
        /// 112, line height 13, caret row top at 117 and scroll 0: 117 + 13 = 130 is past 112, so
        /// the scroll becomes 18, then it is clamped to the text's scroll limit.
        /// </summary>
        private void EnsureCaretVisible(string text, Rectangle rect)
        {
            int padding = 4;
            int lineH = GetLineHeight();
            int availableWidth = rect.Width - (padding * 2);

            GetCaretPixelOffsetWrapped(text ?? string.Empty, _textCaretPosition, availableWidth, out int caretX, out int caretY);

            int visibleHeight = rect.Height - (padding * 2);
            int maxScroll = GetTextScrollMax(text ?? string.Empty, rect);

            if (caretY < _textScrollOffset)
            {
                _textScrollOffset = caretY;
            }
            else if (caretY + lineH > _textScrollOffset + visibleHeight)
            {
                _textScrollOffset = (caretY + lineH) - visibleHeight;
            }
            _textScrollOffset = Math.Clamp(_textScrollOffset, 0, maxScroll);
        }

        /// <summary>
        /// Total wrapped height minus the padded visible height. Example: the 120-pixel body box
        /// leaves 112 pixels, so 10 rows of 13 pixels give a limit of 130 - 112 = 18, and 8 rows
        /// give 0.
        /// </summary>
        private int GetTextScrollMax(string text, Rectangle rect)
        {
            int padding = 4;
            int lineH = GetLineHeight();
            int availableWidth = rect.Width - (padding * 2);
            var lineCount = WrapTextForEditorWithMapping(text ?? string.Empty, availableWidth).Count;
            int totalContentH = lineCount * lineH;
            int visibleHeight = rect.Height - (padding * 2);
            return Math.Max(0, totalContentH - visibleHeight);
        }

        /// <summary>
        /// Builds the display string, with each "&lt;n&gt;" replaced by '\n', and two index maps:
        /// displayToRaw gives each display character's raw index, a break mapping to its '&lt;',
        /// and rawToDisplay has raw length + 1 entries, with all three characters of a token
        /// mapping to the break's display index. Example: "ab&lt;n&gt;c" becomes "ab\nc" with
        /// displayToRaw [0,1,2,5] and rawToDisplay [0,1,2,2,2,3,4].
        /// </summary>
        private static string BuildDisplayText(string raw, out List<int> displayToRaw, out int[] rawToDisplay)
        {
            if (raw == null)
                raw = string.Empty;

            displayToRaw = new List<int>();
            rawToDisplay = new int[raw.Length + 1];

            var sb = new System.Text.StringBuilder();
            int displayIndex = 0;
            int i = 0;

            while (i < raw.Length)
            {
                // The token is tested before the single-character case, so a complete "<n>" is
                // never copied as three visible characters.
                if (IsTokenAt(raw, i, "<n>"))
                {
                    for (int t = 0; t < 3 && i + t <= raw.Length; t++)
                    {
                        rawToDisplay[i + t] = displayIndex;
                    }
                    sb.Append('\n');
                    displayToRaw.Add(i);
                    displayIndex++;
                    i += 3;
                    continue;
                }

                rawToDisplay[i] = displayIndex;
                sb.Append(raw[i]);
                displayToRaw.Add(i);
                displayIndex++;
                i++;
            }

            // The end position of the raw text maps to the display length, which is what lets a
            // caret sit after the last character.
            rawToDisplay[raw.Length] = displayIndex;
            return sb.ToString();
        }

        private static bool IsTokenAt(string text, int index, string token)
        {
            // Bounds are checked first so a token that would run past the end of the text is never
            // indexed.
            if (index + token.Length > text.Length)
                return false;
            for (int i = 0; i < token.Length; i++)
            {
                if (text[index + i] != token[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Display index 0 or below maps to raw 0 and any index past the last display character
        /// maps to the raw length. Example with "ab&lt;n&gt;c": display 2 gives raw 2, the '&lt;',
        /// so the caret sits before the break; display 3 gives raw 5; display 4 gives raw 6, the
        /// end.
        /// </summary>
        private static int DisplayIndexToRawIndex(List<int> displayToRaw, int rawLength, int displayIndex)
        {
            if (displayIndex <= 0)
                return 0;
            if (displayIndex >= displayToRaw.Count)
                return rawLength;
            return Math.Clamp(displayToRaw[Math.Clamp(displayIndex, 0, displayToRaw.Count - 1)], 0, rawLength);
        }

        private static int DisplayIndexToRawIndex(string raw, int displayIndex)
        {
            // Rebuilds the mapping from the raw text on every call, for callers that hold only the
            // string.
            BuildDisplayText(raw, out var displayToRaw, out _);
            return DisplayIndexToRawIndex(displayToRaw, raw.Length, displayIndex);
        }

        private static bool IsScrollStyle(string? style)
        {
            return string.Equals(style?.Trim(), StyleScroll, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the first free "presentation_N", counting from 0 and comparing IDs
        /// case-insensitively. Example: existing "presentation_0" and "presentation_2" give
        /// "presentation_1". The new presentation holds one sequence, created against an empty list
        /// so it is always "sequence_0".
        /// </summary>
        private static PresentationData CreateDefaultPresentation(List<PresentationData> existing)
        {
            string newId;
            int count = 0;
            var prefix = "presentation_";
            do
            {
                newId = $"{prefix}{count}";
                count++;
            } while (existing.Any(p => string.Equals(p.Id, newId, StringComparison.OrdinalIgnoreCase)));

            return new PresentationData
            {
                Id = newId,
                Sequence = new List<PresentationSequenceData> { CreateDefaultSequence(new List<PresentationSequenceData>()) }
            };
        }

        /// <summary>
        /// Picks the first free "sequence_N" in the given list by the same rule and returns a
        /// sequence with empty text, fade style, padding 10, speed and wait 1.0 and hex colors for
        /// background and text.
        /// </summary>
        private static PresentationSequenceData CreateDefaultSequence(List<PresentationSequenceData> existing)
        {
            string newId;
            int count = 0;
            var prefix = "sequence_";
            do
            {
                newId = $"{prefix}{count}";
                count++;
            } while (existing.Any(s => string.Equals(s.Id, newId, StringComparison.OrdinalIgnoreCase)));

            return new PresentationSequenceData
            {
                Id = newId,
                Text = string.Empty,
                Style = StyleFade,
                UseSpeechCard = false,
                UseSmallFont = false,
                Padding = 10,
                Speed = 1.0f,
                WaitTime = 1.0f,
                BkColor = "#0A0A0A",
                TextColor = "#FFFFFF"
            };
        }

        /// <summary>
        /// Accepts "#rrggbb", case-insensitive after trimming, or one of a fixed set of color
        /// names; anything else, including bad hex digits, returns the fallback. "blue" maps to
        /// CornflowerBlue.
        /// </summary>
        private static Color StringToColor(string? colorStr, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(colorStr))
                return fallback;

            var normalized = colorStr.Trim().ToLowerInvariant();
            if (normalized.StartsWith("#") && normalized.Length == 7)
            {
                try
                {
                    // Convert.ToInt32 throws on a non-hex pair, and the catch turns that into the
                    // fallback.
                    int r = Convert.ToInt32(normalized.Substring(1, 2), 16);
                    int g = Convert.ToInt32(normalized.Substring(3, 2), 16);
                    int b = Convert.ToInt32(normalized.Substring(5, 2), 16);
                    return new Color(r, g, b);
                }
                catch
                {
                    return fallback;
                }
            }

            return normalized switch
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
        /// Inverse of StringToColor: an exact match with one of its named colors is stored as the
        /// name, so picking 255,255,255 stores "white". Alpha is dropped, and for the opaque colors
        /// the picker produces, the two functions round-trip.
        /// </summary>
        private static string ColorToString(Color color)
        {
            if (color == Color.White) return "white";
            if (color == Color.Black) return "black";
            if (color == Color.Yellow) return "yellow";
            if (color == Color.Orange) return "orange";
            if (color == Color.CornflowerBlue) return "blue";
            if (color == new Color(173, 216, 230)) return "lightblue";
            if (color == Color.Red) return "red";
            if (color == Color.Green) return "green";
            if (color == Color.Gray) return "gray";
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private static bool IsHexCharacter(char character)
        {
            // Only ASCII hex digits count, which keeps the hex field's text always parseable by
            // TryParseHexRgb.
            return (character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f')
                || (character >= 'A' && character <= 'F');
        }

        private static bool TryParseHexRgb(string text, out Color color)
        {
            color = Color.White;
            // Exactly six characters are needed; shorter partial input returns false and leaves
            // the out color white.
            if (string.IsNullOrWhiteSpace(text) || text.Length != 6)
                return false;

            if (!int.TryParse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r)
                || !int.TryParse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g)
                || !int.TryParse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b))
                return false;

            color = new Color(r, g, b);
            return true;
        }

        /// <summary>
        /// Screen-space rectangles for every control, rebuilt by each BuildLayout call from Bounds;
        /// handlers and Draw each build their own copy, so nothing cached goes stale when the
        /// window moves.
        /// </summary>
        private struct Layout
        {
            // Presentations e Sequences Geral
            public Rectangle PresentationListHeader;
            public Rectangle PresentationListRect;
            public Rectangle PresentationAdd;
            public Rectangle PresentationDelete;
            public Rectangle PresentationMoveUp;
            public Rectangle PresentationMoveDown;

            public Rectangle SequenceListHeader;
            public Rectangle SequenceListRect;
            public Rectangle SequenceAdd;
            public Rectangle SequenceDelete;
            public Rectangle SequenceMoveUp;
            public Rectangle SequenceMoveDown;

            // Painel Direito
            public Rectangle PresentationIdLabel;
            public Rectangle PresentationIdEditorRect;

            public Rectangle SequenceIdLabel;
            public Rectangle SequenceIdEditorRect;

            public Rectangle StyleLabel;
            public Rectangle StyleButton;

            public Rectangle UseSpeechCardLabel;
            public Rectangle UseSpeechCardCheckbox;

            public Rectangle UseSmallFontLabel;
            public Rectangle UseSmallFontCheckbox;

            public Rectangle PaddingLabel;
            public Rectangle PaddingMinus;
            public Rectangle PaddingPlus;

            public Rectangle SpeedLabel;
            public Rectangle SpeedMinus;
            public Rectangle SpeedPlus;

            public Rectangle WaitLabel;
            public Rectangle WaitMinus;
            public Rectangle WaitPlus;

            public Rectangle BkColorLabel;
            public Rectangle BkColorPreview;
            public Rectangle TextColorLabel;
            public Rectangle TextColorPreview;

            public Rectangle TextEditorLabel;
            public Rectangle TextEditorRect;

            public Rectangle TextCopy;
            public Rectangle TextPaste;

            // Color Picker Popup RGB
            public Rectangle ColorPickerRect;
            public Rectangle ColorPickerTitle;
            public Rectangle ColorPickerPreview;

            // Linha R
            public Rectangle ColorRLabel;
            public Rectangle ColorR_Minus;
            public Rectangle ColorR_Plus;

            // Linha G
            public Rectangle ColorGLabel;
            public Rectangle ColorG_Minus;
            public Rectangle ColorG_Plus;

            // Linha B
            public Rectangle ColorBLabel;
            public Rectangle ColorB_Minus;
            public Rectangle ColorB_Plus;

            // Hex Editor Field
            public Rectangle ColorHexRect;
        }

        /// <summary>
        /// Places three columns from the window's top-left corner: presentations at X + 8 (220
        /// wide), sequences at X + 238 (240 wide) and the field panel at X + 488, each starting at
        /// Y + 30 below the header, with 20-pixel rows and 4-pixel gaps. The color picker is
        /// anchored to the window's right edge instead.
        /// </summary>
        private Layout BuildLayout()
        {
            int startX = Bounds.X + 8;
            int startY = Bounds.Y + 30;
            int btnH = 30;
            int lineH = ScrollStep;
            int gap = 4;
            int margin = 10;

            // === SEÇÃO DA ESQUERDA: Presentations List ===
            var layout = new Layout();
            layout.PresentationListHeader = new Rectangle(startX, startY, 150, lineH);
            // The add and delete buttons sit right of the 150-pixel header label, 30 pixels wide
            // with a 2-pixel gap between them.
            layout.PresentationAdd = new Rectangle(startX + 155, startY, btnH, lineH);
            layout.PresentationDelete = new Rectangle(startX + 155 + btnH + 2, startY, btnH, lineH);
            startY += lineH + gap;

            // The list starts at Y + 54 after the header row and gap; its Up and Down buttons go
            // just below its bottom.
            layout.PresentationListRect = new Rectangle(startX, startY, 220, ListHeight);
            layout.PresentationMoveUp = new Rectangle(startX, layout.PresentationListRect.Bottom + gap, 50, lineH);
            layout.PresentationMoveDown = new Rectangle(startX + 55, layout.PresentationListRect.Bottom + gap, 70, lineH);

            // === SEÇÃO DO MEIO: Sequences List ===
            int midX = startX + 220 + margin;
            int midY = Bounds.Y + 30;

            // Placed at the same Y + 54 as the presentation list so both lists line up.
            layout.SequenceListRect = new Rectangle(midX, midY + lineH + gap, 240, ListHeight);
            // The header label leaves room at the right for two 30-pixel buttons and their 2-pixel
            // gap, 62 pixels in all, so it is 178 pixels wide.
            layout.SequenceListHeader = new Rectangle(midX, midY, layout.SequenceListRect.Width - (btnH * 2 + 2), lineH);
            layout.SequenceAdd = new Rectangle(layout.SequenceListRect.Right - (btnH * 2 + 2), midY, btnH, lineH);
            layout.SequenceDelete = new Rectangle(layout.SequenceListRect.Right - btnH, midY, btnH, lineH);
            layout.SequenceMoveUp = new Rectangle(midX, layout.SequenceListRect.Bottom + gap, 50, lineH);
            layout.SequenceMoveDown = new Rectangle(midX + 55, layout.SequenceListRect.Bottom + gap, 70, lineH);

            // === SEÇÃO DA DIREITA: Detalhes ===
            int rightX = midX + 240 + margin;
            int rightY = Bounds.Y + 30;

            layout.PresentationIdLabel = new Rectangle(rightX, rightY, 120, lineH);
            layout.PresentationIdEditorRect = new Rectangle(rightX + 125, rightY, 240, lineH);
            rightY += lineH + gap;

            layout.SequenceIdLabel = new Rectangle(rightX, rightY, 120, lineH);
            layout.SequenceIdEditorRect = new Rectangle(rightX + 125, rightY, 240, lineH);
            rightY += lineH + gap;

            layout.StyleLabel = new Rectangle(rightX, rightY, 200, lineH);
            layout.StyleButton = new Rectangle(rightX + 205, rightY, 80, lineH);
            rightY += lineH + gap;

            layout.UseSpeechCardLabel = new Rectangle(rightX, rightY, 200, lineH);
            layout.UseSpeechCardCheckbox = new Rectangle(rightX + 205, rightY, 80, lineH);
            rightY += lineH + gap;

            layout.UseSmallFontLabel = new Rectangle(rightX, rightY, 200, lineH);
            layout.UseSmallFontCheckbox = new Rectangle(rightX + 205, rightY, 80, lineH);
            rightY += lineH + gap;

            layout.PaddingLabel = new Rectangle(rightX, rightY, 100, lineH);
            layout.PaddingMinus = new Rectangle(rightX + 105, rightY, btnH, lineH);
            layout.PaddingPlus = new Rectangle(rightX + 105 + btnH + 2, rightY, btnH, lineH);
            rightY += lineH + gap;

            layout.SpeedLabel = new Rectangle(rightX, rightY, 100, lineH);
            layout.SpeedMinus = new Rectangle(rightX + 105, rightY, btnH, lineH);
            layout.SpeedPlus = new Rectangle(rightX + 105 + btnH + 2, rightY, btnH, lineH);
            rightY += lineH + gap;

            layout.WaitLabel = new Rectangle(rightX, rightY, 100, lineH);
            layout.WaitMinus = new Rectangle(rightX + 105, rightY, btnH, lineH);
            layout.WaitPlus = new Rectangle(rightX + 105 + btnH + 2, rightY, btnH, lineH);
            rightY += lineH + gap;

            layout.BkColorLabel = new Rectangle(rightX, rightY, 30, lineH);
            layout.BkColorPreview = new Rectangle(rightX + 35, rightY, lineH, lineH);
            layout.TextColorLabel = new Rectangle(rightX + 70, rightY, 30, lineH);
            layout.TextColorPreview = new Rectangle(rightX + 105, rightY, lineH, lineH);
            // Six extra pixels separate the color row from the text label.
            rightY += lineH + gap + 6;

            layout.TextEditorLabel = new Rectangle(rightX, rightY, 200, lineH);
            rightY += lineH + gap;
            // The body box is 360 by 120, which leaves 352 pixels of wrap width and 112 pixels of
            // visible height after the 4-pixel padding on each side.
            layout.TextEditorRect = new Rectangle(rightX, rightY, 360, 120);
            rightY += 120 + gap;

            layout.TextCopy = new Rectangle(rightX, rightY, 80, lineH);
            layout.TextPaste = new Rectangle(rightX + 85, rightY, 80, lineH);

            // === COLOR PICKER POPUP SIDEBAR SUPERIOR DIREITA ===
            layout.ColorPickerRect = new Rectangle(Bounds.Right - 200, Bounds.Y + 60, 190, 160);
            layout.ColorPickerTitle = new Rectangle(layout.ColorPickerRect.X + 8, layout.ColorPickerRect.Y + 8, 150, lineH);
            layout.ColorPickerPreview = new Rectangle(layout.ColorPickerRect.X + 8, layout.ColorPickerRect.Y + 32, 40, 40);

            // The channel controls start 55 pixels in, right of the 40-pixel preview.
            int pickerX = layout.ColorPickerRect.X + 55;
            int pickerY = layout.ColorPickerRect.Y + 32;

            // R line
            layout.ColorRLabel = new Rectangle(pickerX, pickerY, 30, lineH);
            layout.ColorR_Minus = new Rectangle(pickerX + 32, pickerY, btnH, lineH);
            layout.ColorR_Plus = new Rectangle(pickerX + 32 + btnH + 2, pickerY, btnH, lineH);
            // Rows are 22 pixels apart, so R, G, B and the hex field sit 32, 54, 76 and 98 pixels
            // below the picker top, and the hex field ends at 118 inside the 160-pixel panel.
            pickerY += lineH + 2;

            // G line
            layout.ColorGLabel = new Rectangle(pickerX, pickerY, 30, lineH);
            layout.ColorG_Minus = new Rectangle(pickerX + 32, pickerY, btnH, lineH);
            layout.ColorG_Plus = new Rectangle(pickerX + 32 + btnH + 2, pickerY, btnH, lineH);
            pickerY += lineH + 2;

            // B line
            layout.ColorBLabel = new Rectangle(pickerX, pickerY, 30, lineH);
            layout.ColorB_Minus = new Rectangle(pickerX + 32, pickerY, btnH, lineH);
            layout.ColorB_Plus = new Rectangle(pickerX + 32 + btnH + 2, pickerY, btnH, lineH);
            pickerY += lineH + 2;

            // Hex Representation text field RGB Hex
            layout.ColorHexRect = new Rectangle(pickerX, pickerY, 96, lineH);

            return layout;
        }
    }
}
