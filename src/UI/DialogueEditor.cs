/*
 * Runs a draggable panel for editing dialogue speeches, each an ordered list of messages with
 * per-language text, source, bubble type, ratio, position and colors. The input handlers hit-test
 * the same rectangles that Draw renders, because each of them rebuilds the geometry from Bounds
 * through BuildLayout. Selection is a speech index and a message index, with -1 meaning none, and
 * every reader re-checks both against the live lists. Edits change the given lists, entities and
 * triggers in place, and while the preview is on each edit restarts it at the selected message.
 * Draw needs a SpriteBatch already begun, which it ends and restarts around its clipped lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.DialogueBubbles;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.UI.PauseMenu;

namespace Selvador.UI
{
    /// <summary>
    /// Selection state is only indices into DialogueList and into the selected speech's Speech
    /// list, so any code that adds, removes or reorders entries must also adjust
    /// _selectedSpeechIndex and _selectedMessageIndex, as the click handlers below do after each
    /// change.
    /// </summary>
    public sealed class DialogueEditor
    {
        private readonly Texture2D _pixel;
        /// <summary>
        /// Shared by every clipped batch. A batch begun with this state cuts its sprites to
        /// GraphicsDevice.ScissorRectangle, which Draw and DrawUsedColorsStrip point at the list
        /// being drawn.
        /// </summary>
        private readonly RasterizerState _scissorRasterizerState = new RasterizerState { ScissorTestEnable = true };
        private readonly BitmapFont _bitmapFont;
        /// <summary>
        /// The bubble UI draws the preview, and the preview dialogue system is reloaded, restarted
        /// and advanced by RefreshPreviewIfActive. Both are null-checked at each use.
        /// </summary>
        private readonly BubbleDialogueUI _bubbleDialogueUI;
        private readonly BubbleDialogueSystem _previewDialogueSystem;
        /// <summary>
        /// Entities and triggers are only touched by UpdateDialogueIdReferences, which rewrites
        /// their dialogue ids when a speech Id is renamed.
        /// </summary>
        private readonly List<EntityData> _entities;
        private readonly TriggerSetData _triggers;

        /// <summary>
        /// While _dragging is set, HandleDrag claims every pointer event until the left button is
        /// released.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Offset from the Bounds top-left to the pointer at press time, so the grabbed point stays
        /// under the cursor. Pressing at (130,60) with Bounds at (100,50) stores (30,10); the
        /// pointer at (200,90) then moves Bounds to (170,80).
        /// </summary>
        private Point _dragOffset = Point.Zero;

        /// <summary>
        /// Serves as the wheel distance per notch, as the row pitch of both lists (18 px rows plus
        /// a 2 px gap) and as the row height in BuildLayout. The click-to-row math divides by it,
        /// so changing it moves hit rows and drawn rows together.
        /// </summary>
        private const int ScrollStep = 20;

        /// <summary>
        /// Pixels the speech list is scrolled down. HandleScroll keeps it between 0 and the content
        /// height minus the viewport height.
        /// </summary>
        private int _speechListScrollOffset;
        private int _selectedSpeechIndex = -1;
        private int _selectedMessageIndex = -1;

        // Speech Id editor state
        private bool _speechIdEditing;
        /// <summary>
        /// Caret position as a character index into _speechIdEditText, from 0 to its length.
        /// </summary>
        private int _speechIdCaretPosition;
        /// <summary>
        /// Working copy of the selected speech's Id. It is kept apart from the model so that an
        /// empty or duplicate Id can be typed without being written to the speech.
        /// </summary>
        private string _speechIdEditText = string.Empty;
        /// <summary>
        /// These three flags pick the warning line that Draw shows under the Id field, and
        /// SyncSpeechIdEditor clears all of them whenever the selection changes.
        /// </summary>
        private bool _speechIdWarningDuplicate;
        private bool _speechIdWarningEmpty;
        private bool _speechIdWarningNoRefs;

        // Text editor state
        private bool _textEditing;
        /// <summary>
        /// Caret index into the current message's text in _editorLanguage. Each language holds its
        /// own string, so switching language moves the caret to the end of the new text.
        /// </summary>
        private int _textCaretPosition;
        /// <summary>
        /// Seconds accumulated by Update while a field is focused; DrawTextEditor shows the caret
        /// during the first half of each whole second.
        /// </summary>
        private float _caretBlinkTimer;
        private const float CaretBlinkInterval = 0.5f;

        /// <summary>
        /// Language key handed to GetText and SetText. Draw compares it case-insensitively against
        /// the five names to highlight the active button.
        /// </summary>
        private string _editorLanguage = "ENGLISH";

        private bool _previewActive;
        private bool _colorPickerOpen;
        private bool _pickingBkColor;
        /// <summary>
        /// Pending picker colors. They are written back to the message only when a click lands
        /// outside the open picker, so Enter or Escape in the hex field leave them pending.
        /// </summary>
        private Color _tempBkColor = Color.White;
        private Color _tempTextColor = Color.Black;
        private bool _colorHexEditing;
        /// <summary>
        /// Up to six hex digits without '#'; only a full six-digit value changes the pending color.
        /// </summary>
        private string _colorHexText = "FFFFFF";
        /// <summary>
        /// Set when the hex field is clicked, so that the first typed digit clears the old value
        /// instead of appending to it.
        /// </summary>
        private bool _colorHexReplaceOnType;
        /// <summary>
        /// Pixels the used-colors strip is scrolled. It is reset on each picker opening and clamped
        /// again on every draw.
        /// </summary>
        private int _colorUsedListScrollOffset;

        /// <summary>
        /// Every control rectangle is derived from this value on each call, so replacing it while
        /// dragging moves the whole panel at once.
        /// </summary>
        public Rectangle Bounds { get; set; }
        public List<DialogueSetData> DialogueList { get; private set; }
        public List<string> DialogueSources { get; private set; }

        /// <summary>
        /// True while either the message text field or the Speech Id field has keyboard focus; the
        /// hex field is not counted.
        /// </summary>
        public bool IsTextEditing => _textEditing || _speechIdEditing;

        public DialogueEditor(
            Texture2D pixel,
            BitmapFont bitmapFont,
            BubbleDialogueUI bubbleDialogueUI,
            BubbleDialogueSystem previewDialogueSystem,
            Rectangle bounds,
            List<DialogueSetData> dialogueList,
            List<string> dialogueSources,
            List<EntityData> entities,
            TriggerSetData triggers)
        {
            // DialogueList must be assigned before CreateDefaultSpeech runs, because that method
            // scans the list for ids already in use.
            _pixel = pixel;
            _bitmapFont = bitmapFont;
            _bubbleDialogueUI = bubbleDialogueUI;
            _previewDialogueSystem = previewDialogueSystem;
            Bounds = bounds;
            DialogueList = dialogueList;
            DialogueSources = dialogueSources;
            _entities = entities;
            _triggers = triggers;

            // The list is kept non-empty from here on: the delete handler also re-adds a default
            // speech when the last one is removed.
            if (DialogueList.Count == 0)
            {
                DialogueList.Add(CreateDefaultSpeech());
            }

            // _selectedSpeechIndex still holds its initial -1 here, so the first speech is
            // selected. No message is selected, which leaves the detail editor showing only the
            // Speech Id field until a message row is clicked.
            if (_selectedSpeechIndex < 0 && DialogueList.Count > 0)
            {
                _selectedSpeechIndex = 0;
            }

            SyncSpeechIdEditor();
        }

        public bool Contains(Point pos) => Bounds.Contains(pos);

        /// <summary>
        /// Returns true whenever it consumed the pointer: the press on the header, each frame of an
        /// active drag, and the release that ends it. Bounds is not clamped, so the panel can be
        /// moved partly off screen.
        /// </summary>
        public bool HandleDrag(Point pos, bool leftDown, bool justPressed)
        {
            var headerRect = GetHeaderRect();

            if (justPressed && headerRect.Contains(pos))
            {
                _dragging = true;
                _dragOffset = new Point(pos.X - Bounds.X, pos.Y - Bounds.Y);
                return true;
            }

            if (_dragging)
            {
                // The release frame only ends the drag; Bounds keeps the position from the
                // previous frame.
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

        public void Scroll(int wheelDelta)
        {
            // Wheel handling lives in HandleScroll.
        }

        /// <summary>
        /// Returns false when the pointer is outside the panel or over neither scrollable area, and
        /// true once an offset has been changed. The picker strip is tested first, so while the
        /// picker is open it gets the wheel ahead of the speech list.
        /// </summary>
        public bool HandleScroll(Point pos, int wheelDelta)
        {
            if (!Bounds.Contains(pos))
                return false;

            var layout = BuildLayout();

            // Scroll color-picker used colors strip if pointer over it and picker open
            if (_colorPickerOpen && layout.ColorPickerUsedColorsRect.Contains(pos))
            {
                var colors = _pickingBkColor ? BuildAllBkColors() : BuildAllTextColors();
                if (colors != null && colors.Count > 0)
                {
                    // Swatches are 14 px with a 2 px gap, so each one takes 16 px, and the +2
                    // allows for the last swatch having no trailing gap. The 164 px strip fits
                    // 166/16 = 10 per row; 25 colors need 3 rows, or 46 px, which is under the 58
                    // px strip, so the maximum offset is 0.
                    int colorsPerRow = Math.Max(1, (layout.ColorPickerUsedColorsRect.Width + 2) / 16);
                    int totalRows = (colors.Count + colorsPerRow - 1) / colorsPerRow;
                    int totalContentHeight = totalRows * 16 - 2;
                    int maxUsedOffset = Math.Max(0, totalContentHeight - layout.ColorPickerUsedColorsRect.Height);
                    // Each wheel notch reports 120, so step counts notches, and a partial delta
                    // still moves one step through Math.Sign. A delta of -240 gives step -2 and
                    // adds 40 px to the offset, scrolling the content up.
                    int step = wheelDelta / 120;
                    if (step == 0) step = Math.Sign(wheelDelta);
                    _colorUsedListScrollOffset -= step * ScrollStep;
                    _colorUsedListScrollOffset = Math.Clamp(_colorUsedListScrollOffset, 0, maxUsedOffset);
                    return true;
                }
            }

            if (!layout.SpeechListRect.Contains(pos))
                return false;

            // The same notch conversion as the strip above. A zero delta is reported as unhandled
            // rather than consumed.
            int direction = wheelDelta / 120;
            if (direction == 0)
                direction = Math.Sign(wheelDelta);
            if (direction == 0)
                return false;

            // With 25 speeches the content is 500 px and the viewport is 392 px, so the offset can
            // reach 108.
            int totalHeight = DialogueList.Count * ScrollStep;
            // Viewport height = strip height minus top/bottom inset (4+4)
            int viewportHeight = layout.SpeechListRect.Height - 8;
            int maxOffset = Math.Max(0, totalHeight - viewportHeight);

            _speechListScrollOffset -= direction * ScrollStep;
            _speechListScrollOffset = Math.Clamp(_speechListScrollOffset, 0, maxOffset);
            return true;
        }

        private Rectangle GetHeaderRect()
        {
            // A 25 px band across the top of the panel serves as both the drag handle and the
            // drawn title bar.
            return new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, 25);
        }

        /// <summary>
        /// Only the caret timer advances here. It is never reset, so after refocusing, the blink
        /// resumes in whatever phase the timer reached.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Update caret blink timer when editing text or speech Id
            if (_textEditing || _speechIdEditing)
            {
                _caretBlinkTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
            }
        }

        /// <summary>
        /// Only a fresh press inside Bounds is handled. The branches test one rectangle each in a
        /// fixed order and return on the first hit, so where areas overlap the earlier branch wins.
        /// A click that hits no control returns false.
        /// </summary>
        public bool HandleClick(Point pos, bool justPressed, KeyboardState keyboard, MouseState mouse)
        {
            if (!justPressed || !Bounds.Contains(pos))
                return false;

            var layout = BuildLayout();

            // blur speech Id editor when clicking elsewhere
            _speechIdEditing = false;

            // If color picker is open and user clicked outside it, apply and close
            if (_colorPickerOpen && !layout.ColorPickerRect.Contains(pos))
            {
                // ColorToString writes a named color when one matches and #RRGGBB otherwise, so a
                // stored "#FFFFFF" comes back as "white". The closing click is consumed, so no
                // control under the pointer reacts to it.
                if (_pickingBkColor && GetCurrentMessage() != null)
                {
                    GetCurrentMessage().BkColor = ColorToString(_tempBkColor);
                }
                else if (!_pickingBkColor && GetCurrentMessage() != null)
                {
                    GetCurrentMessage().TextColor = ColorToString(_tempTextColor);
                }
                _colorHexEditing = false;
                _colorPickerOpen = false;
                return true;
            }

            // Speech list: select
            if (layout.SpeechListRect.Contains(pos))
            {
                // Rows begin 4 px below the list top, one every 20 px, shifted by the scroll
                // offset. A click 50 px down with offset 20 gives (50-4+20)/20 = 3. A click in the
                // 2 px gap maps to the row above, and one in the top inset truncates toward zero
                // to row 0.
                int index = (pos.Y - layout.SpeechListRect.Y - 4 + _speechListScrollOffset) / ScrollStep;
                if (index >= 0 && index < DialogueList.Count)
                {
                    SetSelectedSpeech(index);
                    return true;
                }
            }

            // Speech add/delete
            if (layout.SpeechAdd.Contains(pos))
            {
                // The new speech is appended and selected; SetSelectedSpeech also selects its
                // single default message.
                DialogueList.Add(CreateDefaultSpeech());
                SetSelectedSpeech(DialogueList.Count - 1);
                return true;
            }

            if (layout.SpeechDelete.Contains(pos) && _selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                // After removal, the selection stays on the same index, so the following speech
                // slides into it; if the last item was deleted, the new last item is selected
                // instead.
                DialogueList.RemoveAt(_selectedSpeechIndex);

                // Re-adding a default speech keeps the list from ever being empty, and the new
                // speech's one message becomes selected.
                if (DialogueList.Count == 0)
                {
                    DialogueList.Add(CreateDefaultSpeech());
                    _selectedSpeechIndex = 0;
                    _selectedMessageIndex = 0;
                }
                else
                {
                    _selectedSpeechIndex = Math.Min(_selectedSpeechIndex, DialogueList.Count - 1);
                    // Pick a sensible message row
                    if (_selectedSpeechIndex >= 0 && DialogueList[_selectedSpeechIndex].Speech.Count > 0)
                    {
                        _selectedMessageIndex = 0;
                    }
                    else
                    {
                        _selectedMessageIndex = -1;
                    }
                }

                // The Id field must show the newly selected speech, and the preview must drop the
                // deleted one.
                SyncSpeechIdEditor();
                RefreshPreviewIfActive();
                return true;
            }

            // Message list: select
            if (layout.MessageListRect.Contains(pos) && _selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                var speech = DialogueList[_selectedSpeechIndex];
                // The message list has no scroll offset, so rows map directly from the 4 px inset
                // and the 20 px pitch.
                int index = (pos.Y - layout.MessageListRect.Y - 4) / ScrollStep;
                if (index >= 0 && index < speech.Speech.Count)
                {
                    SetSelectedMessage(index);
                    return true;
                }
            }

            // Message reorder / add / delete
            if (layout.MessageUp.Contains(pos) && _selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                var speech = DialogueList[_selectedSpeechIndex];
                // A tuple swap moves the selected message one place up, and the selection follows
                // it, so repeated clicks keep moving the same message.
                if (speech.Speech.Count >= 2 && _selectedMessageIndex > 0)
                {
                    var list = speech.Speech;
                    var idx = _selectedMessageIndex;
                    (list[idx], list[idx - 1]) = (list[idx - 1], list[idx]);
                    _selectedMessageIndex = idx - 1;
                    RefreshPreviewIfActive();
                    return true;
                }
            }

            if (layout.MessageDown.Contains(pos) && _selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                var speech = DialogueList[_selectedSpeechIndex];
                // Mirrors the move-up case. The last message cannot move down, and this matches
                // the canMoveDown test Draw uses to grey out the button.
                if (speech.Speech.Count >= 2 && _selectedMessageIndex >= 0 && _selectedMessageIndex < speech.Speech.Count - 1)
                {
                    var list = speech.Speech;
                    var idx = _selectedMessageIndex;
                    (list[idx], list[idx + 1]) = (list[idx + 1], list[idx]);
                    _selectedMessageIndex = idx + 1;
                    RefreshPreviewIfActive();
                    return true;
                }
            }

            if (layout.MessageAdd.Contains(pos) && _selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                var speech = DialogueList[_selectedSpeechIndex];
                // The default message is appended at the end and selected, which puts the caret at
                // the end of its empty text.
                speech.Speech.Add(CreateDefaultMessage());
                SetSelectedMessage(speech.Speech.Count - 1);
                return true;
            }

            if (layout.MessageDelete.Contains(pos) && _selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                var speech = DialogueList[_selectedSpeechIndex];
                if (_selectedMessageIndex >= 0 && _selectedMessageIndex < speech.Speech.Count)
                {
                    // After removal, the next message takes the selected slot; if the last one was
                    // removed, the new last is selected, and an emptied speech leaves nothing
                    // selected.
                    speech.Speech.RemoveAt(_selectedMessageIndex);
                    if (speech.Speech.Count == 0)
                    {
                        _selectedMessageIndex = -1;
                    }
                    else
                    {
                        _selectedMessageIndex = Math.Min(_selectedMessageIndex, speech.Speech.Count - 1);
                    }
                    RefreshPreviewIfActive();
                    return true;
                }
            }

            // Speech Id editor click: start editing, place caret
            if (layout.SpeechIdEditorRect.Contains(pos) && _selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                // Focus moves from the message text to the Id field. The 4 px offset is the text
                // padding used by DrawTextEditor, so the caret lands between the characters
                // nearest the click.
                _speechIdEditing = true;
                _textEditing = false;

                int localX = pos.X - layout.SpeechIdEditorRect.X - 4;
                _speechIdCaretPosition = GetCaretColumnFromX(_speechIdEditText, localX);
                return true;
            }

            // Language buttons
            var languages = Selvador.UI.PauseMenu.GameOptionsData.SupportedLanguages;

            // Each language button takes an entry of SupportedLanguages by position. The caret
            // moves to the end of that language's text, because an index from another language's
            // string could be past its end.
            if (layout.LanguageEn.Contains(pos))
            {
                _editorLanguage = languages[0];
                _textCaretPosition = GetCurrentMessage()?.GetText(_editorLanguage)?.Length ?? 0;
                return true;
            }

            if (layout.LanguageFr.Contains(pos))
            {
                _editorLanguage = languages[1];
                _textCaretPosition = GetCurrentMessage()?.GetText(_editorLanguage)?.Length ?? 0;
                return true;
            }

            if (layout.LanguageDe.Contains(pos))
            {
                _editorLanguage = languages[2];
                _textCaretPosition = GetCurrentMessage()?.GetText(_editorLanguage)?.Length ?? 0;
                return true;
            }

            if (layout.LanguageEs.Contains(pos))
            {
                _editorLanguage = languages[3];
                _textCaretPosition = GetCurrentMessage()?.GetText(_editorLanguage)?.Length ?? 0;
                return true;
            }

            if (layout.LanguageIt.Contains(pos))
            {
                _editorLanguage = languages[4];
                _textCaretPosition = GetCurrentMessage()?.GetText(_editorLanguage)?.Length ?? 0;
                return true;
            }

            // Text editor click: start editing, place caret
            if (layout.TextEditorRect.Contains(pos) && GetCurrentMessage() != null)
            {
                // Focus moves to the message text. The caret comes from the wrapped line under the
                // click, using the same wrap width that DrawTextEditor uses.
                _textEditing = true;
                _speechIdEditing = false;

                var current = GetCurrentMessage()!;
                var text = current.GetText(_editorLanguage) ?? string.Empty;
                _textCaretPosition = GetCaretIndexFromClick(text, layout.TextEditorRect, pos);
                return true;
            }

            // Text case / paste / test / source / type / ratio / x / y / colors
            if (layout.TextNormalCase.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                var text = msg.GetText(_editorLanguage) ?? string.Empty;

                // Each space-separated word gets an upper-case first letter and a lower-cased
                // rest, so "hELLO wORLD" becomes "Hello World". Blank text is left unchanged.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    var words = text.Split(' ');
                    for (int i = 0; i < words.Length; i++)
                    {
                        if (words[i].Length > 0)
                        {
                            words[i] = char.ToUpper(words[i][0]) + (words[i].Length > 1 ? words[i].Substring(1).ToLower() : "");
                        }
                    }
                    msg.SetText(_editorLanguage, string.Join(" ", words));
                }
                return true;
            }

            if (layout.TextUpperCase.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                // Both case buttons use the invariant culture and rewrite only the text of the
                // current editor language.
                msg.SetText(_editorLanguage, (msg.GetText(_editorLanguage) ?? string.Empty).ToUpperInvariant());
                return true;
            }

            if (layout.TextLowerCase.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                msg.SetText(_editorLanguage, (msg.GetText(_editorLanguage) ?? string.Empty).ToLowerInvariant());
                return true;
            }

            if (layout.TextPaste.Contains(pos) && GetCurrentMessage() != null)
            {
                // Paste replaces the whole text in the current language rather than inserting at
                // the caret, and puts the caret at its end. Nothing changes when the clipboard
                // read fails.
                if (ClipboardHelper.TryGetText(out var clipboard))
                {
                    GetCurrentMessage()!.SetText(_editorLanguage, clipboard);
                    _textCaretPosition = clipboard.Length;
                }
                return true;
            }

            if (layout.TestButton.Contains(pos) && GetCurrentMessage() != null)
            {
                // The same button starts and stops the preview. Starting it goes through
                // RefreshPreviewIfActive, which jumps to the selected message.
                _previewActive = !_previewActive;
                if (_previewActive)
                {
                    RefreshPreviewIfActive();
                }
                else
                {
                    _previewDialogueSystem?.End();
                }
                return true;
            }

            if (layout.SourceMinus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                // Source stays within 0 and the last index of DialogueSources, so with an empty or
                // single-entry list it stays 0. UpdateAutoColors then re-derives a default
                // background for the new source.
                msg.Source = Math.Max(0, msg.Source - 1);

                UpdateAutoColors(msg);
                return true;
            }

            if (layout.SourcePlus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                msg.Source = Math.Min(Math.Max(0, DialogueSources.Count - 1), msg.Source + 1);

                UpdateAutoColors(msg);
                return true;
            }

            if (layout.TypeMinus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                // Type cycles through four values in both directions: from 0, minus gives
                // (0-1+4)%4 = 3, and from 3, plus gives 0.
                msg.Type = (msg.Type - 1 + 4) % 4;
                return true;
            }

            if (layout.TypePlus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                msg.Type = (msg.Type + 1) % 4;
                return true;
            }

            if (layout.RatioMinus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                // A null Ratio counts as 50, so the first click stores 45 (or 55 for plus). Both
                // directions step by 5 and stay within 0 to 100.
                msg.Ratio = Math.Max(0, (msg.Ratio ?? 50) - 5);
                return true;
            }

            if (layout.RatioPlus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                msg.Ratio = Math.Min(100, (msg.Ratio ?? 50) + 5);
                return true;
            }

            if (layout.XMinus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                // X and Y step by 10 from a null treated as 0, with no range limit. Draw only
                // shows these controls for type 3.
                msg.X = (msg.X ?? 0) - 10;
                return true;
            }

            if (layout.XPlus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                msg.X = (msg.X ?? 0) + 10;
                return true;
            }

            if (layout.YMinus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                msg.Y = (msg.Y ?? 0) - 10;
                return true;
            }

            if (layout.YPlus.Contains(pos) && GetCurrentMessage() != null)
            {
                var msg = GetCurrentMessage()!;
                msg.Y = (msg.Y ?? 0) + 10;
                return true;
            }

            if (layout.BkColorPreview.Contains(pos) && GetCurrentMessage() != null)
            {
                _colorPickerOpen = true;
                _pickingBkColor = true;
                _colorUsedListScrollOffset = 0;

                var msg = GetCurrentMessage()!;
                // The pending color starts from the stored string, using the same source-based
                // fallback as Draw: white for source 0 and yellow otherwise. The hex field shows
                // its six digits without focus.
                _tempBkColor = StringToColor(msg.BkColor, (msg.Source == 0) ? Color.White : Color.Yellow);
                _colorHexText = $"{_tempBkColor.R:X2}{_tempBkColor.G:X2}{_tempBkColor.B:X2}";
                _colorHexEditing = false;
                _colorHexReplaceOnType = false;
                return true;
            }

            if (layout.TextColorPreview.Contains(pos) && GetCurrentMessage() != null)
            {
                _colorPickerOpen = true;
                _pickingBkColor = false;
                _colorUsedListScrollOffset = 0;

                var msg = GetCurrentMessage()!;
                // Same setup as the background picker, with black as the fallback for a missing or
                // unknown text color.
                _tempTextColor = StringToColor(msg.TextColor, Color.Black);
                _colorHexText = $"{_tempTextColor.R:X2}{_tempTextColor.G:X2}{_tempTextColor.B:X2}";
                _colorHexEditing = false;
                _colorHexReplaceOnType = false;
                return true;
            }

            // Click inside the open color picker
            if (_colorPickerOpen && layout.ColorPickerRect.Contains(pos))
            {
                // This is reached only after every earlier rectangle has been tested.
                HandleColorPickerClick(pos, layout);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The hex field, the Speech Id field and the message text are tried in that order, and
        /// only the first focused one gets the key. Returns true when the key or character changed
        /// something or moved focus.
        /// </summary>
        public bool HandleTextInput(char character, Keys key)
        {
            // Color-picker HEX field takes priority over other text editors
            if (_colorPickerOpen && _colorHexEditing)
            {
                // These keys only end hex typing; the pending color stays until the picker closes
                // on an outside click.
                if (key == Keys.Escape || key == Keys.Enter)
                {
                    _colorHexEditing = false;
                    return true;
                }

                if (key == Keys.Back || key == Keys.Delete)
                {
                    if (_colorHexText.Length > 0)
                    {
                        _colorHexText = _colorHexText.Substring(0, _colorHexText.Length - 1);
                        _colorHexReplaceOnType = false;
                        return true;
                    }
                }

                // Digits are stored upper-case, and typing stops at six. Only a complete six-digit
                // value updates the pending color, so after typing "FF8" the previous color is
                // kept.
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

                    if (TryParseHexRgb(_colorHexText, out Color parsed))
                    {
                        if (_pickingBkColor)
                        {
                            _tempBkColor = parsed;
                        }
                        else
                        {
                            _tempTextColor = parsed;
                        }
                    }

                    return true;
                }
            }

            // Every edit in the Id field goes straight to ApplySpeechIdEdit, so the model Id and
            // its references follow each keystroke.
            if (_speechIdEditing && _selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                var id = _speechIdEditText ?? string.Empty;
                if (key == Keys.Back && _speechIdCaretPosition > 0)
                {
                    id = id.Remove(_speechIdCaretPosition - 1, 1);
                    _speechIdCaretPosition--;
                    _speechIdEditText = id;
                    ApplySpeechIdEdit();
                    return true;
                }

                if (key == Keys.Delete && _speechIdCaretPosition < id.Length)
                {
                    id = id.Remove(_speechIdCaretPosition, 1);
                    _speechIdEditText = id;
                    ApplySpeechIdEdit();
                    return true;
                }

                if (key == Keys.Left && _speechIdCaretPosition > 0)
                {
                    _speechIdCaretPosition--;
                    return true;
                }

                if (key == Keys.Right && _speechIdCaretPosition < id.Length)
                {
                    _speechIdCaretPosition++;
                    return true;
                }

                if (key == Keys.Home)
                {
                    _speechIdCaretPosition = 0;
                    return true;
                }

                if (key == Keys.End)
                {
                    _speechIdCaretPosition = id.Length;
                    return true;
                }

                if (key == Keys.Enter)
                {
                    _speechIdEditing = false;
                    return true;
                }

                // Only printable ASCII from space to '~' is inserted; other characters fall
                // through as unhandled.
                if (character >= ' ' && character < 127)
                {
                    id = id.Insert(_speechIdCaretPosition, character.ToString());
                    _speechIdCaretPosition++;
                    _speechIdEditText = id;
                    ApplySpeechIdEdit();
                    return true;
                }

                return false;
            }

            // The message text is read fresh for each key, and the change is written back to the
            // current language with SetText.
            if (!_textEditing || GetCurrentMessage() == null)
                return false;

            var message = GetCurrentMessage()!;
            var text = message.GetText(_editorLanguage) ?? string.Empty;

            if (key == Keys.Back && _textCaretPosition > 0)
            {
                text = text.Remove(_textCaretPosition - 1, 1);
                _textCaretPosition--;
                message.SetText(_editorLanguage, text);
                RefreshPreviewIfActive();
                return true;
            }

            if (key == Keys.Delete && _textCaretPosition < text.Length)
            {
                text = text.Remove(_textCaretPosition, 1);
                message.SetText(_editorLanguage, text);
                RefreshPreviewIfActive();
                return true;
            }

            if (key == Keys.Left && _textCaretPosition > 0)
            {
                _textCaretPosition--;
                return true;
            }

            if (key == Keys.Right && _textCaretPosition < text.Length)
            {
                _textCaretPosition++;
                return true;
            }

            if (key == Keys.Home)
            {
                _textCaretPosition = 0;
                return true;
            }

            if (key == Keys.End)
            {
                _textCaretPosition = text.Length;
                return true;
            }

            if (key == Keys.Enter)
            {
                // Enter adds a line break in message text, while in the Id field it only ends
                // editing. WrapTextForEditorWithMapping later treats the break as a paragraph
                // boundary.
                text = text.Insert(_textCaretPosition, "\n");
                _textCaretPosition++;
                message.SetText(_editorLanguage, text);
                RefreshPreviewIfActive();
                return true;
            }

            if (character >= ' ' && character < 127)
            {
                text = text.Insert(_textCaretPosition, character.ToString());
                _textCaretPosition++;
                message.SetText(_editorLanguage, text);
                RefreshPreviewIfActive();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles the palette, the hex field and the swatch strip; clicks on the title or the
        /// preview square change nothing.
        /// </summary>
        private void HandleColorPickerClick(Point pos, Layout layout)
        {
            if (layout.ColorPickerPaletteRect.Contains(pos))
            {
                // Picking from the palette also rewrites the hex field to match and takes it out
                // of typing mode.
                var clickedColor = SampleColorFromPaletteRect(layout.ColorPickerPaletteRect, pos);
                if (_pickingBkColor)
                    _tempBkColor = clickedColor;
                else
                    _tempTextColor = clickedColor;

                _colorHexText = ColorToHexLabel(_pickingBkColor ? _tempBkColor : _tempTextColor);
                _colorHexEditing = false;
                return;
            }

            if (layout.ColorPickerHexRect.Contains(pos))
            {
                // The field has no caret. Typing appends to the end unless the replace flag is
                // set, and it is set here so the first digit starts over.
                _colorHexEditing = true;
                _colorHexReplaceOnType = true;
                return;
            }

            if (layout.ColorPickerUsedColorsRect.Contains(pos))
            {
                var allColors = _pickingBkColor ? BuildAllBkColors() : BuildAllTextColors();
                if (TryGetUsedColorSwatchAt(pos, layout.ColorPickerUsedColorsRect, allColors, out Color clickedColor))
                {
                    if (_pickingBkColor)
                        _tempBkColor = clickedColor;
                    else
                        _tempTextColor = clickedColor;

                    _colorHexText = ColorToHexLabel(clickedColor);
                    _colorHexEditing = false;
                }
                return;
            }
        }

        /// <summary>
        /// Maps a pointer to a swatch using the same 16 px pitch and scroll offset as
        /// DrawUsedColorsStrip. On the 10-per-row strip, local x 37 and local y 5 with offset 16
        /// give column 2, row 1 and index 12. A 2 px gap counts toward the swatch before it.
        /// </summary>
        private bool TryGetUsedColorSwatchAt(Point pos, Rectangle usedRect, List<Color> colors, out Color color)
        {
            color = default;

            if (colors == null || colors.Count == 0)
                return false;

            int colorsPerRow = Math.Max(1, (usedRect.Width + 2) / 16);

            int localX = pos.X - usedRect.X;
            int localY = (pos.Y - usedRect.Y) + _colorUsedListScrollOffset;

            int col = localX / 16;
            int row = localY / 16;

            if (col < 0 || col >= colorsPerRow)
                return false;

            int index = row * colorsPerRow + col;
            if (index < 0 || index >= colors.Count)
                return false;

            color = colors[index];
            return true;
        }

        // =========================================================
        // Speech / message model + selection / editors
        // =========================================================

        private DialogueLineData? GetCurrentMessage()
        {
            // Returns null unless both indices fall inside the live lists. Callers fetch it again
            // after each change rather than keeping the result.
            if (_selectedSpeechIndex < 0 || _selectedSpeechIndex >= DialogueList.Count)
                return null;

            var speech = DialogueList[_selectedSpeechIndex];
            if (_selectedMessageIndex < 0 || _selectedMessageIndex >= speech.Speech.Count)
                return null;

            return speech.Speech[_selectedMessageIndex];
        }

        /// <summary>
        /// Ends both text editors, selects the first message or none for an empty speech, reloads
        /// the Id field and restarts the preview. Indices outside the list leave no message
        /// selected.
        /// </summary>
        private void SetSelectedSpeech(int index)
        {
            _selectedSpeechIndex = index;
            _textEditing = false;
            _speechIdEditing = false;

            if (_selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                // Auto-select first message when entering a speech
                _selectedMessageIndex = DialogueList[_selectedSpeechIndex].Speech.Count > 0 ? 0 : -1;
            }
            else
            {
                _selectedMessageIndex = -1;
            }

            SyncSpeechIdEditor();
            RefreshPreviewIfActive();
        }

        /// <summary>
        /// Callers pass only indices already checked against the speech. The caret goes to the end
        /// of the text, and editing stays off until the text field is clicked.
        /// </summary>
        private void SetSelectedMessage(int index)
        {
            _selectedMessageIndex = index;
            _textEditing = false;
            _textCaretPosition = GetCurrentMessage()?.GetText(_editorLanguage)?.Length ?? 0;

            RefreshPreviewIfActive();
        }

        /// <summary>
        /// Copies the selected speech's Id, or an empty string, into the buffer with the caret at
        /// its end, and clears the warnings and Id focus.
        /// </summary>
        private void SyncSpeechIdEditor()
        {
            if (_selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                _speechIdEditText = DialogueList[_selectedSpeechIndex].Id ?? string.Empty;
            }
            else
            {
                _speechIdEditText = string.Empty;
            }

            _speechIdCaretPosition = _speechIdEditText.Length;
            _speechIdWarningDuplicate = false;
            _speechIdWarningEmpty = false;
            _speechIdWarningNoRefs = false;
            _speechIdEditing = false;
        }

        /// <summary>
        /// Writes the buffer to the model only when it is non-blank and unique. Otherwise the model
        /// keeps its last valid Id, and the next valid edit renames from that. Renaming "door" to
        /// "doors" by typing one letter rewrites references to "door" at once. A change of letter
        /// case only writes the Id and skips the reference pass.
        /// </summary>
        private void ApplySpeechIdEdit()
        {
            if (_selectedSpeechIndex < 0 || _selectedSpeechIndex >= DialogueList.Count)
                return;

            _speechIdWarningEmpty = string.IsNullOrWhiteSpace(_speechIdEditText);
            _speechIdWarningDuplicate = !_speechIdWarningEmpty && !IsSpeechIdUnique(_speechIdEditText, _selectedSpeechIndex);
            _speechIdWarningNoRefs = false;

            if (!_speechIdWarningEmpty && !_speechIdWarningDuplicate)
            {
                var oldId = DialogueList[_selectedSpeechIndex].Id ?? string.Empty;
                DialogueList[_selectedSpeechIndex].Id = _speechIdEditText;

                if (!string.Equals(oldId, _speechIdEditText, StringComparison.OrdinalIgnoreCase))
                {
                    int updatedRefs = UpdateDialogueIdReferences(oldId, _speechIdEditText);
                    _speechIdWarningNoRefs = (updatedRefs == 0);
                }

                // The preview system is reloaded with the renamed list before the restart, which
                // looks the speech up by its new Id.
                RefreshPreviewDialogues();
                RefreshPreviewIfActive();
            }
        }

        /// <summary>
        /// Rewrites entity PickupDialogueId values, "trigger_dialogue" action DialogueId values and
        /// "dialogue_id" condition values that match oldId case-insensitively, and returns how many
        /// it changed. Blank ids and exactly equal ids return 0 without touching anything.
        /// </summary>
        private int UpdateDialogueIdReferences(string oldId, string newId)
        {
            if (string.IsNullOrWhiteSpace(oldId) || string.IsNullOrWhiteSpace(newId))
                return 0;

            // A rename that changes only letter case passes this guard and still rewrites matching
            // references.
            if (string.Equals(oldId, newId, StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(oldId, newId, StringComparison.Ordinal))
                    return 0;
            }

            int updated = 0;

            if (_entities != null)
            {
                foreach (var entity in _entities)
                {
                    if (string.Equals(entity.PickupDialogueId, oldId, StringComparison.OrdinalIgnoreCase))
                    {
                        entity.PickupDialogueId = newId;
                        updated++;
                    }
                }
            }

            if (_triggers?.Triggers != null)
            {
                foreach (var trigger in _triggers.Triggers)
                {
                    if (trigger.Actions != null)
                    {
                        foreach (var action in trigger.Actions)
                        {
                            if (string.Equals(action.Type, "trigger_dialogue", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(action.DialogueId, oldId, StringComparison.OrdinalIgnoreCase))
                            {
                                action.DialogueId = newId;
                                updated++;
                            }
                        }
                    }

                    if (trigger.Conditions != null)
                    {
                        foreach (var condition in trigger.Conditions)
                        {
                            if (string.Equals(condition.Type, "dialogue_id", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(condition.Value, oldId, StringComparison.OrdinalIgnoreCase))
                            {
                                condition.Value = newId;
                                updated++;
                            }
                        }
                    }
                }
            }

            return updated;
        }

        /// <summary>
        /// Ids are compared case-insensitively and the edited speech is skipped, so "Intro"
        /// collides with another speech's "intro" but not with its own old value.
        /// </summary>
        private bool IsSpeechIdUnique(string id, int ignoreIndex)
        {
            for (int i = 0; i < DialogueList.Count; i++)
            {
                if (i == ignoreIndex)
                    continue;

                if (string.Equals(DialogueList[i].Id, id, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        private void RefreshPreviewDialogues()
        {
            _previewDialogueSystem?.ReloadDialogues(DialogueList);
        }

        /// <summary>
        /// With the preview on, this reloads the dialogues, starts the selected speech by Id and
        /// advances to the selected message. An invalid selection or a failed start ends the
        /// preview instead.
        /// </summary>
        private void RefreshPreviewIfActive()
        {
            if (!_previewActive || _previewDialogueSystem == null)
                return;

            // Need valid selection both for speech and message
            if (_selectedSpeechIndex < 0 || _selectedSpeechIndex >= DialogueList.Count)
            {
                _previewDialogueSystem.End();
                return;
            }

            var speech = DialogueList[_selectedSpeechIndex];
            if (_selectedMessageIndex < 0 || _selectedMessageIndex >= speech.Speech.Count)
            {
                _previewDialogueSystem.End();
                return;
            }

            RefreshPreviewDialogues();

            if (!_previewDialogueSystem.TryStart(speech.Id))
            {
                _previewDialogueSystem.End();
                return;
            }

            // Advancing once per earlier message shows the selected one: with message index 2 it
            // advances twice. If the system cannot advance, it stays on the last message it
            // reached.
            for (int i = 0; i < _selectedMessageIndex; i++)
            {
                if (!_previewDialogueSystem.TryAdvance())
                    break;
            }
        }

        private void UpdateAutoColors(DialogueLineData msg)
        {
            // Only a missing color or one of the two automatic names is replaced, so a custom
            // background survives source changes. Source 0 gets "white" and every other source
            // gets "yellow".
            if (string.IsNullOrWhiteSpace(msg.BkColor) || msg.BkColor == "white" || msg.BkColor == "yellow")
            {
                msg.BkColor = msg.Source == 0 ? "white" : "yellow";
            }
        }

        // =========================================================
        // Helpers
        // =========================================================

        private DialogueSetData CreateDefaultSpeech()
        {
            string newId;
            int id = 0;
            string prefix = "speech_";

            // Counts up until a "speech_N" Id is free, comparing case-sensitively. With "speech_0"
            // and "speech_1" present, the new speech gets "speech_2".
            do
            {
                newId = $"{prefix}{id}";
                id++;
            }
            while (DialogueList.Any(d => d.Id == newId));

            return new DialogueSetData
            {
                Id = newId,
                Speech = new List<DialogueLineData>
                {
                    CreateDefaultMessage()
                }
            };
        }

        private static DialogueLineData CreateDefaultMessage()
        {
            // Null Ratio, X and Y are shown in the editor as 50, 0 and 0.
            return new DialogueLineData
            {
                Source = 0,
                Type = 0,
                BkColor = "white",
                TextColor = "black",
                Text = string.Empty,
                Ratio = null,
                X = null,
                Y = null
            };
        }

        /// <summary>
        /// Accepts "#rrggbb" in any case and with surrounding spaces, or one of the names listed
        /// below. Anything else, including blank input, returns the fallback.
        /// </summary>
        private static Color StringToColor(string? colorStr, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(colorStr))
                return fallback;

            var normalized = colorStr.Trim().ToLowerInvariant();
            // Exactly seven characters are required, so "#ff8800" parses to (255,136,0). An
            // invalid hex digit makes Convert.ToInt32 throw, and the fallback is returned.
            if (normalized.StartsWith("#") && normalized.Length == 7)
            {
                try
                {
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
        /// The inverse of the name table in StringToColor. Any other color becomes upper-case
        /// "#RRGGBB", which StringToColor reads back as the same RGB.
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

        private static string ColorToHexLabel(Color color)
        {
            // The same six digits as ColorToString without the '#', matching the hex field's
            // format.
            return $"{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private List<Color> BuildAllBkColors()
        {
            // Collects the distinct background colors across all messages, with missing or unknown
            // values counting as white. The strip and its click lookup each rebuild this list, and
            // swatch positions are indices into it.
            var set = new HashSet<Color>();

            foreach (var speech in DialogueList)
            {
                if (speech.Speech == null) continue;

                foreach (var msg in speech.Speech)
                {
                    var raw = msg?.BkColor ?? string.Empty;
                    var col = StringToColor(raw, Color.White);
                    set.Add(col);
                }
            }

            return set.ToList();
        }

        private List<Color> BuildAllTextColors()
        {
            // Same as BuildAllBkColors for text colors, with black as the fallback.
            var set = new HashSet<Color>();

            foreach (var speech in DialogueList)
            {
                if (speech.Speech == null) continue;

                foreach (var msg in speech.Speech)
                {
                    var raw = msg?.TextColor ?? string.Empty;
                    var col = StringToColor(raw, Color.Black);
                    set.Add(col);
                }
            }

            return set.ToList();
        }

        private static Color SampleColorFromPaletteRect(Rectangle paletteRect, Point pos)
        {
            // The pointer is clamped into the palette and normalized to 0..1 on both axes. x
            // becomes hue 0..360. In the top half, y raises saturation from 0 to 1 at full value;
            // in the bottom half, value falls from 1 to 0 at full saturation. On a 164x74 palette,
            // local (0,18) gives hue 0, saturation about 0.49 and value 1.
            var clampedX = Math.Clamp(pos.X, paletteRect.Left, paletteRect.Right - 1);
            var clampedY = Math.Clamp(pos.Y, paletteRect.Top, paletteRect.Bottom - 1);

            float x = paletteRect.Width > 1 ? (float)(clampedX - paletteRect.X) / (paletteRect.Width - 1) : 0f;
            float y = paletteRect.Height > 1 ? (float)(clampedY - paletteRect.Y) / (paletteRect.Height - 1) : 0f;

            float h = Math.Clamp(x, 0f, 1f);
            y = Math.Clamp(y, 0f, 1f);

            float hue = h * 360f;

            float saturation;
            float value;
            if (y <= 0.5f)
            {
                saturation = 2f * y;
                value = 1f;
            }
            else
            {
                saturation = 1f;
                value = 2f * (1f - y);
            }

            return ColorizeHelper.ColorFromHsv(hue, saturation, value);
        }

        private void DrawPaletteRect(SpriteBatch spriteBatch, Rectangle paletteRect)
        {
            // Three passes: a column of pure hue for each x, then a white overlay whose strength
            // falls from 1 at the top to 0 at mid-height, then a black overlay rising from 0 at
            // mid-height to 1 at the bottom. This is the same y mapping that
            // SampleColorFromPaletteRect reads back.
            for (int x = 0; x < paletteRect.Width; x++)
            {
                var hueColor = ColorizeHelper.ColorFromHsv(
                    (paletteRect.Width > 1 ? (float)x / (paletteRect.Width - 1) : 0f) * 360f,
                    1f,
                    1f);

                var column = new Rectangle(paletteRect.X + x, paletteRect.Y, 1, paletteRect.Height);
                spriteBatch.Draw(_pixel, column, hueColor);
            }

            for (int y = 0; y < paletteRect.Height; y++)
            {
                var normalizedY = paletteRect.Height > 1 ? (float)y / (paletteRect.Height - 1) : 0f;

                if (normalizedY <= 0.5f)
                {
                    float whiteAmount = 1f - (2f * normalizedY);
                    var whiteRow = new Rectangle(paletteRect.X, paletteRect.Y + y, paletteRect.Width, 1);
                    spriteBatch.Draw(_pixel, whiteRow, Color.White * whiteAmount);
                }
            }

            for (int y = 0; y < paletteRect.Height; y++)
            {
                var normalizedY = paletteRect.Height > 1 ? (float)y / (paletteRect.Height - 1) : 0f;

                if (normalizedY >= 0.5f)
                {
                    float blackAmount = 2f * (normalizedY - 0.5f);
                    var blackRow = new Rectangle(paletteRect.X, paletteRect.Y + y, paletteRect.Width, 1);
                    spriteBatch.Draw(_pixel, blackRow, Color.Black * blackAmount);
                }
            }
        }

        private static bool IsHexCharacter(char character)
        {
            // Only ASCII digits and the letters a to f in either case are accepted.
            return (character >= '0' && character <= '9') ||
                   (character >= 'a' && character <= 'f') ||
                   (character >= 'A' && character <= 'F');
        }

        private static bool TryParseHexRgb(string text, out Color color)
        {
            // Requires exactly six characters and parses each pair with the invariant culture. On
            // failure the output is white and the caller keeps its previous color.
            color = Color.White;

            if (string.IsNullOrWhiteSpace(text) || text.Length != 6)
                return false;

            if (!int.TryParse(text.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int r)) return false;
            if (!int.TryParse(text.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int g)) return false;
            if (!int.TryParse(text.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int b)) return false;

            color = new Color(r, g, b);
            return true;
        }

        // =========================================================
        // Drawing
        // =========================================================

        public void Draw(SpriteBatch spriteBatch, Rectangle gameplayRect)
        {
            // Expects the caller's SpriteBatch to be begun, because the clipped lists end it and
            // restart it. On return a batch is open again with Deferred sorting, AlphaBlend and
            // PointClamp, whatever the caller had begun with.
            var layout = BuildLayout();

            spriteBatch.Draw(_pixel, Bounds, Color.Black * 0.9f);
            DrawRectOutline(spriteBatch, Bounds, Color.White * 0.8f);

            var headerRect = GetHeaderRect();
            spriteBatch.Draw(_pixel, headerRect, Color.DarkSlateGray);
            DrawRectOutline(spriteBatch, headerRect, Color.White * 0.8f);
            DrawText(spriteBatch, "Dialogue Editor", new Vector2(headerRect.X + 6, headerRect.Y + 6), Color.White);

            // Store original scissor so it can be restored after clipped lists
            var gd = spriteBatch.GraphicsDevice;
            var originalScissor = gd.ScissorRectangle;

            // Draw Speeches list and controls (split batch to enable per-list clipping)
            DrawLabel(spriteBatch, layout.SpeechListHeader, "Speeches:");
            DrawButton(spriteBatch, layout.SpeechAdd, "+");
            DrawButton(spriteBatch, layout.SpeechDelete, "-", enabled: _selectedSpeechIndex >= 0);

            // The batch is ended before the scissor changes, so that sprites drawn so far are not
            // clipped. With Deferred sorting, sprites reach the GPU at End, so the list's scissor
            // rectangle must stay set until that End.
            spriteBatch.End();

            var rs = _scissorRasterizerState;
            gd.ScissorRectangle = layout.SpeechListRect;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, rs);

            spriteBatch.Draw(_pixel, layout.SpeechListRect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, layout.SpeechListRect, Color.White * 0.5f);

            // Rows start 4 px inside the list and shift up by the scroll offset, matching the
            // click math in HandleClick.
            int y = layout.SpeechListRect.Y + 4 - _speechListScrollOffset;
            for (int i = 0; i < DialogueList.Count; i++)
            {
                var speech = DialogueList[i];
                var row = new Rectangle(layout.SpeechListRect.X + 2, y, layout.SpeechListRect.Width - 4, 18);

                // Rows wholly outside the list are skipped, and the scissor trims those that are
                // only partly visible.
                if (row.Bottom >= layout.SpeechListRect.Y && row.Y <= layout.SpeechListRect.Bottom)
                {
                    if (i == _selectedSpeechIndex)
                    {
                        spriteBatch.Draw(_pixel, row, Color.DarkOrange * 0.7f);
                    }
                    var idText = speech.Id ?? string.Empty;
                    var previewText = GetSpeechPreviewText(speech, row.Width - 4, idText, out Color previewColor);
                    DrawText(spriteBatch, idText, new Vector2(row.X + 2, row.Y + 2), Color.White);
                    // The colon is drawn on its own, and the preview starts after the measured
                    // width of the id plus ": ", the same width GetSpeechPreviewText subtracts.
                    var colonWidth = MeasureTextWidth(idText + ": ");
                    DrawText(spriteBatch, ":", new Vector2(row.X + 2 + MeasureTextWidth(idText), row.Y + 2), Color.White);
                    if (!string.IsNullOrEmpty(previewText))
                    {
                        DrawText(spriteBatch, previewText, new Vector2(row.X + 2 + colonWidth, row.Y + 2), previewColor);
                    }
                }

                y += ScrollStep;
            }

            spriteBatch.End();

            // The default state has no scissor test, so restoring the rectangle only matters to
            // whatever draws later on this device.
            gd.ScissorRectangle = originalScissor;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);

            // Draw Messages list and controls (split batch again)
            if (_selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                var speech = DialogueList[_selectedSpeechIndex];
                int messageCount = speech.Speech.Count;
                // The same conditions that guard the up and down clicks, so disabled buttons are
                // exactly those that would do nothing.
                bool canMoveUp = messageCount >= 2 && _selectedMessageIndex > 0;
                bool canMoveDown = messageCount >= 2 && _selectedMessageIndex >= 0 && _selectedMessageIndex < messageCount - 1;

                DrawLabel(spriteBatch, layout.MessageListHeader, $"Messages in '{speech.Id}':");
                DrawButton(spriteBatch, layout.MessageUp, "^", enabled: canMoveUp);
                DrawButton(spriteBatch, layout.MessageDown, "v", enabled: canMoveDown);
                DrawButton(spriteBatch, layout.MessageAdd, "+");
                DrawButton(spriteBatch, layout.MessageDelete, "-", enabled: _selectedMessageIndex >= 0 && _selectedMessageIndex < messageCount);

                spriteBatch.End();

                gd.ScissorRectangle = layout.MessageListRect;
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, rs);

                spriteBatch.Draw(_pixel, layout.MessageListRect, Color.Black * 0.6f);
                DrawRectOutline(spriteBatch, layout.MessageListRect, Color.White * 0.5f);

                // No scroll offset is applied, so rows past the list's 400 px height are cut off
                // by the scissor.
                int msgY = layout.MessageListRect.Y + 4;
                for (int i = 0; i < speech.Speech.Count; i++)
                {
                    var msg = speech.Speech[i];
                    var row = new Rectangle(layout.MessageListRect.X + 2, msgY, layout.MessageListRect.Width - 4, 18);
                    if (i == _selectedMessageIndex)
                    {
                        spriteBatch.Draw(_pixel, row, Color.DarkOrange * 0.7f);
                    }

                    // Row labels use the short "Story" for type 3, while the detail panel spells
                    // out "Storyteller".
                    string typeName = (int)msg.Type switch
                    {
                        1 => "Think",
                        2 => "Yell",
                        3 => "Story",
                        _ => "Talk"
                    };

                    var prefixText = $"{i + 1}. {typeName}: ";
                    var prefixWidth = MeasureTextWidth(prefixText);
                    // The text after the number and type is flattened to one line and cut to the
                    // room left after the prefix.
                    int maxRowContentWidth = Math.Max(0, row.Width - 4 - (int)prefixWidth);
                    var sanitized = (msg.GetText(_editorLanguage) ?? string.Empty).Replace("\r", string.Empty).Replace("\n", " ").Trim();
                    var displayed = TruncateToWidth(sanitized, maxRowContentWidth);

                    DrawText(spriteBatch, prefixText, new Vector2(row.X + 2, row.Y + 2), Color.White);
                    DrawText(spriteBatch, displayed, new Vector2(row.X + 2 + (int)prefixWidth, row.Y + 2), Color.White);

                    msgY += ScrollStep;
                }

                spriteBatch.End();

                // Restore the original scissor and reopen a default batch for the rest
                gd.ScissorRectangle = originalScissor;
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            }

            // Continue with the rest of the detail editor
            if (_selectedSpeechIndex >= 0 && _selectedSpeechIndex < DialogueList.Count)
            {
                // Speech Id editor controls
                DrawLabel(spriteBatch, layout.SpeechIdLabel, "Speech Id:");
                DrawTextEditor(spriteBatch, layout.SpeechIdEditorRect, _speechIdEditText, _speechIdCaretPosition, _speechIdEditing);

                // Only one warning shows at a time: duplicate over empty, and empty over no
                // references found.
                if (_speechIdWarningDuplicate)
                {
                    DrawText(spriteBatch, "Id already exists.", new Vector2(layout.SpeechIdWarning.X, layout.SpeechIdWarning.Y), Color.OrangeRed);
                }
                else if (_speechIdWarningEmpty)
                {
                    DrawText(spriteBatch, "Id cannot be empty.", new Vector2(layout.SpeechIdWarning.X, layout.SpeechIdWarning.Y), Color.OrangeRed);
                }
                else if (_speechIdWarningNoRefs)
                {
                    DrawText(spriteBatch, "No references found to update.", new Vector2(layout.SpeechIdWarning.X, layout.SpeechIdWarning.Y), Color.Gold);
                }

                var message = GetCurrentMessage();
                if (message != null)
                {
                    // A source index outside DialogueSources is shown as "Src N" instead of a
                    // name.
                    var sourceName = (message.Source >= 0 && message.Source < DialogueSources.Count) ? DialogueSources[message.Source] : $"Src {message.Source}";
                    DrawLabel(spriteBatch, layout.SourceLabel, $"Source: {sourceName}");
                    DrawButton(spriteBatch, layout.SourceMinus, "-");
                    DrawButton(spriteBatch, layout.SourcePlus, "+");

                    string typeName = (int)message.Type switch
                    {
                        1 => "Think",
                        2 => "Yell",
                        3 => "Storyteller",
                        _ => "Talk"
                    };
                    DrawLabel(spriteBatch, layout.TypeLabel, $"Type: {typeName}");
                    DrawButton(spriteBatch, layout.TypeMinus, "-");
                    DrawButton(spriteBatch, layout.TypePlus, "+");

                    DrawLabel(spriteBatch, layout.RatioLabel, $"Ratio: {message.Ratio ?? 50}");
                    DrawButton(spriteBatch, layout.RatioMinus, "-");
                    DrawButton(spriteBatch, layout.RatioPlus, "+");

                    // X and Y controls are drawn only for type 3.
                    if (message.Type == 3)
                    {
                        DrawLabel(spriteBatch, layout.XLabel, $"X: {message.X ?? 0}");
                        DrawButton(spriteBatch, layout.XMinus, "-");
                        DrawButton(spriteBatch, layout.XPlus, "+");

                        DrawLabel(spriteBatch, layout.YLabel, $"Y: {message.Y ?? 0}");
                        DrawButton(spriteBatch, layout.YMinus, "-");
                        DrawButton(spriteBatch, layout.YPlus, "+");
                    }

                    // Previews use the same fallbacks as the picker, so the swatch shows what the
                    // picker will open with.
                    var bkColor = StringToColor(message.BkColor, (message.Source == 0) ? Color.White : Color.Yellow);
                    var textColor = StringToColor(message.TextColor, Color.Black);

                    DrawLabel(spriteBatch, layout.BkColorLabel, "Bg:");
                    DrawColorPreview(spriteBatch, layout.BkColorPreview, bkColor);
                    DrawLabel(spriteBatch, layout.TextColorLabel, "Txt:");
                    DrawColorPreview(spriteBatch, layout.TextColorPreview, textColor);

                    DrawLabel(spriteBatch, layout.TextEditorLabel, "Text (click to edit):");
                    DrawLabel(spriteBatch, layout.LanguageLabel, "Lang:");
                    DrawButton(spriteBatch, layout.LanguageEn, "EN", active: string.Equals(_editorLanguage, "ENGLISH", StringComparison.OrdinalIgnoreCase));
                    DrawButton(spriteBatch, layout.LanguageFr, "FR", active: string.Equals(_editorLanguage, "FRENCH", StringComparison.OrdinalIgnoreCase));
                    DrawButton(spriteBatch, layout.LanguageDe, "DE", active: string.Equals(_editorLanguage, "GERMAN", StringComparison.OrdinalIgnoreCase));
                    DrawButton(spriteBatch, layout.LanguageEs, "ES", active: string.Equals(_editorLanguage, "SPANISH", StringComparison.OrdinalIgnoreCase));
                    DrawButton(spriteBatch, layout.LanguageIt, "IT", active: string.Equals(_editorLanguage, "ITALIAN", StringComparison.OrdinalIgnoreCase));
                    DrawTextEditor(spriteBatch, layout.TextEditorRect, message.GetText(_editorLanguage) ?? string.Empty, _textCaretPosition, _textEditing);

                    DrawButton(spriteBatch, layout.TextNormalCase, "NormCase");
                    DrawButton(spriteBatch, layout.TextUpperCase, "UPPER");
                    DrawButton(spriteBatch, layout.TextLowerCase, "lower");
                    DrawButton(spriteBatch, layout.TextPaste, "Paste");

                    DrawButton(spriteBatch, layout.TestButton, _previewActive ? "Hide Preview" : "Test Preview", active: _previewActive);
                }
            }

            // Color picker overlay
            if (_colorPickerOpen)
            {
                // The picker is drawn after the detail controls so that it covers them.
                DrawColorPicker(spriteBatch, layout);
            }

            // Preview dialogue UI
            if (_previewActive && _bubbleDialogueUI != null)
            {
                // The preview bubble is drawn last, inside gameplayRect rather than the panel, in
                // the editor's current language.
                _bubbleDialogueUI.Draw(spriteBatch, gameplayRect, _editorLanguage);
            }
        }

        private void DrawTextEditor(SpriteBatch spriteBatch, Rectangle rect, string text, int caretPos, bool editing)
        {
            // Draws a wrapped text field whose outline turns yellow while it has focus. Lines are
            // laid out by WrapTextForEditorWithMapping with 4 px padding, and nothing clips them
            // to the rectangle's height.
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.95f);
            DrawRectOutline(spriteBatch, rect, editing ? Color.Yellow * 0.8f : Color.White * 0.5f);

            int padding = 4;
            int available = rect.Width - padding * 2;
            int lineHeight = GetLineHeight();

            var wrapped = WrapTextForEditorWithMapping(text ?? string.Empty, available);
            int textY = rect.Y + padding;
            foreach (var w in wrapped)
            {
                DrawText(spriteBatch, w.Text, new Vector2(rect.X + padding, textY), Color.White);
                textY += lineHeight;
            }

            // The caret shows while the timer's fractional part is under 0.5, giving half a second
            // on and half a second off. It is 2 px wide and one line tall.
            if (editing && (_caretBlinkTimer % 1.0f) < 0.5f)
            {
                GetCaretPixelOffsetWrapped(text ?? string.Empty, caretPos, available, out int caretXOffset, out int caretYOffset);
                int caretX = rect.X + padding + caretXOffset;
                int caretY = rect.Y + padding + caretYOffset;
                spriteBatch.Draw(_pixel, new Rectangle(caretX, caretY, 2, lineHeight), Color.White);
            }
        }

        private void DrawColorPicker(SpriteBatch spriteBatch, Layout layout)
        {
            // Draws the preview square and title, the palette, the hex field, and the strip of
            // colors already used by messages for the channel being picked.
            spriteBatch.Draw(_pixel, layout.ColorPickerRect, Color.Black * 0.95f);
            DrawRectOutline(spriteBatch, layout.ColorPickerRect, Color.White * 0.9f);

            var currentColor = _pickingBkColor ? _tempBkColor : _tempTextColor;
            var title = _pickingBkColor ? "Background Color" : "Text Color";

            DrawColorPreview(spriteBatch, layout.ColorPickerPreview, currentColor);
            DrawLabel(spriteBatch, layout.ColorPickerTitle, title);

            DrawPaletteRect(spriteBatch, layout.ColorPickerPaletteRect);
            DrawRectOutline(spriteBatch, layout.ColorPickerPaletteRect, Color.White * 0.55f);

            spriteBatch.Draw(_pixel, layout.ColorPickerHexRect, Color.Black * 0.85f);
            DrawRectOutline(spriteBatch, layout.ColorPickerHexRect, _colorHexEditing ? Color.Yellow * 0.85f : Color.White * 0.6f);
            DrawLabel(spriteBatch, layout.ColorPickerHexRect, _colorHexText);

            DrawLabel(spriteBatch, layout.ColorPickerUsedColorsLabel, "Used in dialogues:");
            var colors = _pickingBkColor ? BuildAllBkColors() : BuildAllTextColors();
            DrawUsedColorsStrip(spriteBatch, layout.ColorPickerUsedColorsRect, colors);
        }

        private void DrawUsedColorsStrip(SpriteBatch spriteBatch, Rectangle usedRect, List<Color> colors)
        {
            // Clamping here keeps the offset valid when the list of used colors has shrunk since
            // the last scroll.
            if (colors == null || colors.Count == 0)
            {
                DrawLabel(spriteBatch, usedRect, "(none)");
                return;
            }

            int colorsPerRow = Math.Max(1, (usedRect.Width + 2) / 16);
            int totalRows = (colors.Count + colorsPerRow - 1) / colorsPerRow;
            int totalContentHeight = totalRows * 16 - 2;
            int maxOffset = Math.Max(0, totalContentHeight - usedRect.Height);
            _colorUsedListScrollOffset = Math.Clamp(_colorUsedListScrollOffset, 0, maxOffset);

            // Flush current batch, draw clipped strip, resume batch
            var gd = spriteBatch.GraphicsDevice;
            var originalScissor = gd.ScissorRectangle;
            // Setting the rectangle before ending the current batch is harmless, because that
            // batch was begun without scissor testing.
            gd.ScissorRectangle = usedRect;
            var rs = _scissorRasterizerState;

            spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, rs);

            spriteBatch.Draw(_pixel, usedRect, Color.Black * 0.5f);

            for (int i = 0; i < colors.Count; i++)
            {
                int row = i / colorsPerRow;
                int colIdx = i % colorsPerRow;
                var x = usedRect.X + colIdx * 16;
                var y = usedRect.Y + (row * 16) - _colorUsedListScrollOffset;

                var swatchRect = new Rectangle(x, y, 14, 14);
                spriteBatch.Draw(_pixel, swatchRect, colors[i]);
                DrawRectOutline(spriteBatch, swatchRect, Color.White * 0.6f);
            }

            spriteBatch.End();

            gd.ScissorRectangle = originalScissor;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        }

        private void DrawColorPreview(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(_pixel, rect, color);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.9f);
        }

        private void DrawButton(SpriteBatch spriteBatch, Rectangle rect, string text, bool active = false, bool enabled = true)
        {
            // A disabled button gets a faint background and grey text; an active one is orange.
            // Its text is centered vertically: a 20 px button with 10 px lines puts the text 5 px
            // down.
            var bg = !enabled
                ? Color.Black * 0.3f
                : (active ? Color.DarkOrange * 0.9f : Color.DarkSlateGray * 0.8f);

            var textColor = enabled ? Color.White : Color.Gray * 0.6f;

            spriteBatch.Draw(_pixel, rect, bg);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.7f);

            int lineH = GetLineHeight();
            float textY = rect.Y + (rect.Height - lineH) / 2f;
            DrawText(spriteBatch, text, new Vector2(rect.X + 4, textY), textColor);
        }

        private void DrawLabel(SpriteBatch spriteBatch, Rectangle rect, string text)
        {
            DrawText(spriteBatch, text, new Vector2(rect.X, rect.Y), Color.White);
        }

        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            // Four 1 px strips along the inside edges, so the outline stays within the rectangle.
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
        }

        private void DrawText(SpriteBatch spriteBatch, string text, Vector2 pos, Color color)
        {
            // Nothing is drawn when the font is missing.
            _bitmapFont?.DrawString(
                spriteBatch,
                text,
                pos.X,
                pos.Y,
                color,
                0,
                0,
                Color.Black,
                0
            );
        }

        private string GetSpeechPreviewText(DialogueSetData speech, int maxRowWidth, string id, out Color color)
        {
            color = Color.Green;
            string preview = string.Empty;

            if (speech.Speech == null || speech.Speech.Count == 0 || speech.Speech[0] == null)
            {
                color = Color.Red;
                preview = "<none>";
            }
            else
            {
                preview = (speech.Speech[0].GetText(_editorLanguage) ?? string.Empty).Replace("\r", string.Empty).Replace("\n", " ").Trim();
                if (string.IsNullOrEmpty(preview))
                {
                    color = Color.Red;
                    preview = "<none>";
                }
            }

            int availableWidth = Math.Max(0, maxRowWidth - (int)MeasureTextWidth(id + ": "));
            return TruncateToWidth(preview, availableWidth);
        }

        private string TruncateToWidth(string text, int maxWidth)
        {
            // Binary search for the longest prefix that fits, assuming width grows with length.
            // With 6 px characters and a 20 px limit on 10 characters, mid 5 (36 px) lowers high
            // to 5, mid 2 (18 px) raises low to 3, mids 4 and 3 fail, and 3 characters are
            // returned.
            if (string.IsNullOrEmpty(text) || maxWidth <= 0)
                return string.Empty;

            if (MeasureTextWidth(text) <= maxWidth)
                return text;

            int low = 0;
            int high = text.Length;

            while (low < high)
            {
                int mid = (low + high) / 2;
                string sub = text.Substring(0, mid + 1);
                if (MeasureTextWidth(sub) <= maxWidth)
                    low = mid + 1;
                else
                    high = mid;
            }

            int end = Math.Clamp(low, 0, text.Length);
            return text.Substring(0, end);
        }

        private int GetLineHeight()
        {
            // One pixel is added to the font's glyph cell height for line spacing; 12 px is used
            // when there is no font.
            if (_bitmapFont != null)
                return _bitmapFont.GlyphCellHeight + 1;

            return 12;
        }

        private float MeasureTextWidth(string text)
        {
            // Without a font, the width is estimated at 6 px per character.
            if (string.IsNullOrEmpty(text))
                return 0f;

            if (_bitmapFont != null)
            {
                var (w, _) = _bitmapFont.MeasureText(text, 0, 0);
                return w;
            }

            return text.Length * 6f;
        }

        private int GetCaretColumnFromX(string line, int clickX)
        {
            // Puts the caret before the first character whose midpoint lies right of the click.
            // With 6 px characters, x = 8 passes character 0 (midpoint 3) and stops at character 1
            // (midpoint 9), returning 1. A click past the end returns the length.
            if (string.IsNullOrEmpty(line) || clickX <= 0)
                return 0;

            float prevWidth = 0;
            for (int i = 0; i < line.Length; i++)
            {
                float w = MeasureTextWidth(line.Substring(0, i + 1));
                float charWidth = w - prevWidth;
                if (clickX < prevWidth + (charWidth / 2f))
                    return i;
                prevWidth = w;
            }

            return line.Length;
        }

        private int GetCaretIndexFromClick(string text, Rectangle rect, Point pos)
        {
            string normalized = (text ?? string.Empty).Replace("\r", string.Empty);

            int availableWidth = rect.Width - 8;
            var wrapped = WrapTextForEditorWithMapping(normalized, availableWidth);

            int lineHeight = GetLineHeight();
            int padding = 4;
            int lineIndex = Math.Clamp((pos.Y - rect.Y - padding) / Math.Max(1, lineHeight), 0, Math.Max(0, wrapped.Count - 1));

            int localX = pos.X - rect.X - padding;

            if (lineIndex >= wrapped.Count)
                return normalized.Length;

            var info = wrapped[lineIndex];
            string line = info.Text;
            int inLine = GetCaretColumnFromX(line, localX);
            int absolute = info.StartCharIndex + inLine;

            // The column is clamped to the line's own span, so a click right of a line's end lands
            // at that end and not on the following space.
            return Math.Min(Math.Clamp(absolute, info.StartCharIndex, info.EndCharIndex), normalized.Length);
        }

        private List<WrappedLineInfo> WrapTextForEditorWithMapping(string text, int maxWidth)
        {
            // Greedy word wrap that records where each line starts and ends in the '\r'-stripped
            // text. For "ab cd\nef", when only "ab" fits, the lines are "ab" [0,2], "cd" [3,5] and
            // "ef" [6,8]. The space at a break and the '\n' belong to no line.
            var result = new List<WrappedLineInfo>();
            if (string.IsNullOrEmpty(text))
            {
                result.Add(new WrappedLineInfo { Text = string.Empty, StartCharIndex = 0, EndCharIndex = 0 });
                return result;
            }

            var paragraphs = text.Replace("\r", string.Empty).Split('\n');
            int cumulative = 0;

            for (int p = 0; p < paragraphs.Length; p++)
            {
                var paragraph = paragraphs[p];
                int paragraphStart = cumulative;

                // An empty paragraph still yields one empty line and takes up one index for its
                // '\n'.
                if (string.IsNullOrEmpty(paragraph))
                {
                    result.Add(new WrappedLineInfo { Text = string.Empty, StartCharIndex = cumulative, EndCharIndex = cumulative });
                    cumulative += 1;
                }
                else
                {
                    var words = paragraph.Split(' ');
                    var current = "";
                    int positionInParagraph = 0;

                    foreach (var word in words)
                    {
                        var test = (string.IsNullOrEmpty(current) ? word : current + " " + word);
                        // A word wider than maxWidth is kept whole on its own line rather than
                        // broken.
                        if (MeasureTextWidth(test) <= maxWidth || string.IsNullOrEmpty(current))
                        {
                            current = test;
                        }
                        else
                        {
                            int startAbs = paragraphStart + positionInParagraph;
                            int endAbs = startAbs + current.Length;
                            result.Add(new WrappedLineInfo { Text = current, StartCharIndex = startAbs, EndCharIndex = endAbs });

                            positionInParagraph += current.Length;
                            // The space at the break is skipped so that the next line's start
                            // index points at its first letter.
                            if (positionInParagraph < paragraph.Length && paragraph[positionInParagraph] == ' ')
                                positionInParagraph += 1;

                            current = word;
                        }
                    }

                    if (!string.IsNullOrEmpty(current))
                    {
                        int startAbs = paragraphStart + positionInParagraph;
                        int endAbs = startAbs + current.Length;
                        result.Add(new WrappedLineInfo { Text = current, StartCharIndex = startAbs, EndCharIndex = endAbs });
                    }

                    cumulative += paragraph.Length;
                    if (p < paragraphs.Length - 1)
                        cumulative += 1;
                }
            }

            return result;
        }

        private void GetCaretPixelOffsetWrapped(string text, int caretPos, int maxWidth, out int caretX, out int caretY)
        {
            // Finds the first line whose span holds the caret and measures the text before it on
            // that line. For "ab cd\nef" laid out as above, caret 2 sits at the end of "ab", caret
            // 3 at the start of "cd", and caret 6 at the start of "ef". If no span matches, the
            // caret goes to the end of the last line.
            string normalized = (text ?? string.Empty).Replace("\r", string.Empty);
            caretPos = Math.Clamp(caretPos, 0, normalized.Length);
            var info = WrapTextForEditorWithMapping(normalized, maxWidth);

            int lineIndex = 0;
            int inLineIndex = 0;
            for (int i = 0; i < info.Count; i++)
            {
                var li = info[i];
                if (caretPos >= li.StartCharIndex && caretPos <= li.EndCharIndex)
                {
                    lineIndex = i;
                    inLineIndex = Math.Min(caretPos - li.StartCharIndex, li.Text.Length);
                    break;
                }
                if (i == info.Count - 1)
                {
                    lineIndex = i;
                    inLineIndex = li.Text.Length;
                }
            }

            var currentLine = info[lineIndex];
            inLineIndex = Math.Clamp(inLineIndex, 0, currentLine.Text.Length);
            var prefix = (inLineIndex > 0) ? currentLine.Text.Substring(0, inLineIndex) : string.Empty;

            caretX = (int)Math.Round(MeasureTextWidth(prefix));
            caretY = lineIndex * GetLineHeight();
        }

        /// <summary>
        /// One laid-out line of editor text. Start is the index of its first character in the
        /// '\r'-stripped text, and End is Start plus the line's length.
        /// </summary>
        private class WrappedLineInfo
        {
            public string Text { get; set; } = string.Empty;
            public int StartCharIndex { get; set; }
            public int EndCharIndex { get; set; }
        }

        /// <summary>
        /// Rebuilds every control rectangle from Bounds on each call. There are three columns:
        /// speeches at x+8 (220 px wide), messages 230 px further (250 px) and details 260 px
        /// beyond that. The color picker is anchored to the right edge of the panel.
        /// </summary>
        private Layout BuildLayout()
        {
            int left = Bounds.X + 8;
            int top = Bounds.Y + 30;
            int buttonW = 30;
            int rowH = ScrollStep;
            int gapY = 4;
            int sectionGap = 10;

            var layout = new Layout
            {
                SpeechListHeader = new Rectangle(left, top, 150, rowH),
                SpeechAdd = new Rectangle(left + 150 + 5, top, buttonW, rowH),
                SpeechDelete = new Rectangle(left + 150 + 5 + buttonW + 2, top, buttonW, rowH)
            };
            top += rowH + gapY;

            // The list is 400 px tall; with the 8 px inset this leaves the 392 px viewport used by
            // HandleScroll.
            layout.SpeechListRect = new Rectangle(left, top, 220, 400);

            // Messages of the selected speech (middle column).
            int messageLeft = left + 220 + sectionGap;
            int messageTop = Bounds.Y + 30;

            // Reserve space for header + buttons above the message list
            layout.MessageListRect = new Rectangle(messageLeft, messageTop + rowH + gapY, 250, 400);
            // The header is shortened by the width of four 30 px buttons and their gaps, so the
            // label stops where the buttons begin.
            layout.MessageListHeader = new Rectangle(messageLeft, messageTop, layout.MessageListRect.Width - (buttonW * 4 + 6), rowH);

            // Four 30 px buttons with 2 px gaps are packed against the list's right edge: up at
            // Right-126, down at Right-94, add at Right-62 and delete at Right-30.
            layout.MessageUp = new Rectangle(layout.MessageListRect.Right - (buttonW * 4 + 6), messageTop, buttonW, rowH);
            layout.MessageDown = new Rectangle(layout.MessageListRect.Right - (buttonW * 3 + 4), messageTop, buttonW, rowH);
            layout.MessageAdd = new Rectangle(layout.MessageListRect.Right - (buttonW * 2 + 2), messageTop, buttonW, rowH);
            layout.MessageDelete = new Rectangle(layout.MessageListRect.Right - buttonW, messageTop, buttonW, rowH);

            // Right column (detail editor for currently selected message)
            int rightLeft = messageLeft + 250 + sectionGap;
            int detailTop = Bounds.Y + 30;

            layout.SpeechIdLabel = new Rectangle(rightLeft, detailTop, 70, rowH);
            layout.SpeechIdEditorRect = new Rectangle(rightLeft + 75, detailTop, 265, rowH);
            detailTop += rowH + gapY;

            layout.SpeechIdWarning = new Rectangle(rightLeft, detailTop, 320, rowH);
            detailTop += rowH + gapY;

            layout.SourceLabel = new Rectangle(rightLeft, detailTop, 120, rowH);
            layout.SourceMinus = new Rectangle(rightLeft + 125, detailTop, buttonW, rowH);
            layout.SourcePlus = new Rectangle(rightLeft + 125 + buttonW + 2, detailTop, buttonW, rowH);
            detailTop += rowH + gapY;

            layout.TypeLabel = new Rectangle(rightLeft, detailTop, 120, rowH);
            layout.TypeMinus = new Rectangle(rightLeft + 125, detailTop, buttonW, rowH);
            layout.TypePlus = new Rectangle(rightLeft + 125 + buttonW + 2, detailTop, buttonW, rowH);
            detailTop += rowH + gapY;

            layout.RatioLabel = new Rectangle(rightLeft, detailTop, 80, rowH);
            layout.RatioMinus = new Rectangle(rightLeft + 85, detailTop, buttonW, rowH);
            layout.RatioPlus = new Rectangle(rightLeft + 85 + buttonW + 2, detailTop, buttonW, rowH);
            detailTop += rowH + gapY;

            layout.XLabel = new Rectangle(rightLeft, detailTop, 50, rowH);
            layout.XMinus = new Rectangle(rightLeft + 55, detailTop, buttonW, rowH);
            layout.XPlus = new Rectangle(rightLeft + 55 + buttonW + 2, detailTop, buttonW, rowH);

            // Y is rendered on the same row, to the right of X
            layout.YLabel = new Rectangle(rightLeft + 140, detailTop, 50, rowH);
            layout.YMinus = new Rectangle(rightLeft + 195, detailTop, buttonW, rowH);
            layout.YPlus = new Rectangle(rightLeft + 195 + buttonW + 2, detailTop, buttonW, rowH);
            detailTop += rowH + gapY;

            layout.BkColorLabel = new Rectangle(rightLeft, detailTop, 30, rowH);
            layout.BkColorPreview = new Rectangle(rightLeft + 35, detailTop, rowH, rowH);
            layout.TextColorLabel = new Rectangle(rightLeft + 70, detailTop, 30, rowH);
            layout.TextColorPreview = new Rectangle(rightLeft + 105, detailTop, rowH, rowH);
            // The extra 6 px separates the color row from the text editor block below.
            detailTop += rowH + gapY + 6;

            layout.TextEditorLabel = new Rectangle(rightLeft, detailTop, 200, rowH);
            detailTop += rowH + gapY;

            layout.LanguageLabel = new Rectangle(rightLeft, detailTop, 40, rowH);
            int langW = 32;
            layout.LanguageEn = new Rectangle(rightLeft + 44, detailTop, langW, rowH);
            layout.LanguageFr = new Rectangle(rightLeft + 44 + langW + 2, detailTop, langW, rowH);
            layout.LanguageDe = new Rectangle(rightLeft + 44 + ((langW + 2) * 2), detailTop, langW, rowH);
            layout.LanguageEs = new Rectangle(rightLeft + 44 + ((langW + 2) * 3), detailTop, langW, rowH);
            layout.LanguageIt = new Rectangle(rightLeft + 44 + ((langW + 2) * 4), detailTop, langW, rowH);
            detailTop += rowH + gapY;

            // Text editor 340 px wide and 100 px tall; after padding, DrawTextEditor and
            // GetCaretIndexFromClick wrap at 332 px.
            layout.TextEditorRect = new Rectangle(rightLeft, detailTop, 340, 100);
            detailTop += 100 + gapY;

            layout.TextNormalCase = new Rectangle(rightLeft, detailTop, 80, rowH);
            layout.TextUpperCase = new Rectangle(rightLeft + 85, detailTop, 80, rowH);
            layout.TextLowerCase = new Rectangle(rightLeft + 170, detailTop, 80, rowH);
            layout.TextPaste = new Rectangle(rightLeft + 255, detailTop, 80, rowH);
            detailTop += rowH + gapY + 4;

            layout.TestButton = new Rectangle(rightLeft, detailTop, 340, rowH);

            // Color picker popup area on the far right side
            int pickerLeft = Bounds.Right - 180 - 8;
            // The picker is 180x200 px, placed 188 px in from the panel's right edge and 60 px
            // below its top.
            int pickerTop = Bounds.Y + 60;

            layout.ColorPickerRect = new Rectangle(pickerLeft, pickerTop, 180, 200);

            int preferredMainHeight = 120;
            layout.ColorPickerMainRect = new Rectangle(pickerLeft, pickerTop, 180, preferredMainHeight);

            layout.ColorPickerPreview = new Rectangle(pickerLeft + 8, pickerTop + 6, 14, 14);
            layout.ColorPickerTitle = new Rectangle(pickerLeft + 8 + 14 + 4, pickerTop + 6, 100, rowH);
            // The palette is 164x74 px; the 14 px hex field sits 4 px below it.
            layout.ColorPickerPaletteRect = new Rectangle(pickerLeft + 8, pickerTop + 26, 180 - 16, 74);

            int hexRectY = pickerTop + 26 + 74 + 4;
            layout.ColorPickerHexRect = new Rectangle(pickerLeft + 8, hexRectY, 180 - 16, 14);

            // The swatch strip starts below the 120 px main area and a 18 px label and is 58 px
            // tall, so it ends exactly at the picker's 200 px bottom.
            int usedLabelY = pickerTop + preferredMainHeight + 4;
            layout.ColorPickerUsedColorsLabel = new Rectangle(pickerLeft + 8, usedLabelY, 180 - 16, 18);

            int usedRectY = usedLabelY + 18;
            layout.ColorPickerUsedColorsRect = new Rectangle(pickerLeft + 8, usedRectY, 180 - 16, 58);

            return layout;
        }

        /// <summary>
        /// A plain value type built fresh by BuildLayout. Each handler holds its own snapshot of
        /// the rectangles for the Bounds at the time of the call.
        /// </summary>
        private struct Layout
        {
            public Rectangle SpeechListHeader;
            public Rectangle SpeechListRect;
            public Rectangle SpeechAdd;
            public Rectangle SpeechDelete;

            public Rectangle MessageListHeader;
            public Rectangle MessageListRect;
            public Rectangle MessageUp;
            public Rectangle MessageDown;
            public Rectangle MessageAdd;
            public Rectangle MessageDelete;

            public Rectangle SpeechIdLabel;
            public Rectangle SpeechIdEditorRect;
            public Rectangle SpeechIdWarning;

            public Rectangle SourceLabel;
            public Rectangle SourceMinus;
            public Rectangle SourcePlus;

            public Rectangle TypeLabel;
            public Rectangle TypeMinus;
            public Rectangle TypePlus;

            public Rectangle RatioLabel;
            public Rectangle RatioMinus;
            public Rectangle RatioPlus;

            public Rectangle XLabel;
            public Rectangle XMinus;
            public Rectangle XPlus;

            public Rectangle YLabel;
            public Rectangle YMinus;
            public Rectangle YPlus;

            public Rectangle BkColorLabel;
            public Rectangle BkColorPreview;

            public Rectangle TextColorLabel;
            public Rectangle TextColorPreview;

            public Rectangle TextEditorLabel;
            public Rectangle LanguageLabel;
            public Rectangle LanguageEn;
            public Rectangle LanguageFr;
            public Rectangle LanguageDe;
            public Rectangle LanguageEs;
            public Rectangle LanguageIt;
            public Rectangle TextEditorRect;
            public Rectangle TextNormalCase;
            public Rectangle TextUpperCase;
            public Rectangle TextLowerCase;
            public Rectangle TextPaste;
            public Rectangle TestButton;

            public Rectangle ColorPickerRect;
            public Rectangle ColorPickerMainRect;
            public Rectangle ColorPickerTitle;
            public Rectangle ColorPickerPreview;
            public Rectangle ColorPickerPaletteRect;
            public Rectangle ColorPickerHexRect;
            public Rectangle ColorPickerUsedColorsLabel;
            public Rectangle ColorPickerUsedColorsRect;
        }
    }
}
