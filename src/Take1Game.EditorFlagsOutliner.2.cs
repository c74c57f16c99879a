/*
 * Draws and handles mouse input for two editor panels: a flags window with a full flag list on the
 * left and a "focused" subset on the right, and a room outliner that lists tiles, items and
 * animated entities by layer, with Export/Import/Clear buttons and a clear-room confirmation
 * dialog. GetAllFlagsForDisplay rebuilds one sorted list on every call, and drawing, wheel
 * scrolling and click handling all use it, so a row index means the same flag in each. The pixel
 * scroll offsets _flagsWindowScrollLeft/Right and _outlinerWindow.Scroll are shared between
 * drawing and input handling. The clear dialog keeps its state in three fields that every close
 * path resets together.
 */
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Selvador.Core;
using Selvador.World;
using Selvador.Data;
using Selvador.Editor;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Draws the right pane: a header, a background, and one row per current flag whose name is
        /// in _focusedFlags, clipped to the list. A focused name with no matching flag in the
        /// snapshot gets no row.
        /// </summary>
        private void DrawFocusedFlagsPane(FlagsWindowLayout layout)
        {
            // Everything here is drawn with the 1x1 pixel texture, so without it the method
            // returns before the scissor rectangle is touched.
            if (_pixel == null)
                return;

            // Header
            _spriteBatch.Draw(_pixel, layout.RightHeaderRect, Color.DarkGray * 0.7f);
            DrawEditorText("Focused", new Vector2(layout.RightHeaderRect.X + 4, layout.RightHeaderRect.Y + 4), Color.White);

            // List background
            _spriteBatch.Draw(_pixel, layout.RightListRect, Color.Black * 0.5f);
            DrawRectOutline(layout.RightListRect, Color.White * 0.4f);

            var allFlags = GetAllFlagsForDisplay();

            // Saves the scissor so it can be restored after the rows. The clip is inset 1 px on
            // each side, so the outline drawn just above stays visible while rows scrolled past an
            // edge are cut off.
            var prevScissor = GraphicsDevice.ScissorRectangle;
            GraphicsDevice.ScissorRectangle = new Rectangle(
                layout.RightListRect.X + 1,
                layout.RightListRect.Y + 1,
                layout.RightListRect.Width - 2,
                layout.RightListRect.Height - 2);

            // Rows start 4 px below the list top and shift up by the scroll offset. For example,
            // with a scroll of 40 the first row starts 36 px above the list's top edge and is
            // clipped.
            int y = layout.RightListRect.Y + 4 - _flagsWindowScrollRight;

            foreach (var kvp in allFlags)
            {
                // Walking the sorted full list, not _focusedFlags, draws focused rows in
                // alphabetical order. HandleFocusedFlagsListClick builds its rows the same way, so
                // a clicked row index names the flag drawn there.
                if (!_focusedFlags.Contains(kvp.Key))
                    continue;

                var rowRect = new Rectangle(
                    layout.RightListRect.X + 4,
                    y,
                    layout.RightListRect.Width - 8,
                    PaletteHeaderHeight - 2);

                // Boolean-looking values get green or red. Any other text is white.
                Color valueColor = GetFlagValueColor(kvp.Value);

                // Draw name in orange
                DrawEditorText($"{kvp.Key}: ", new Vector2(rowRect.X, rowRect.Y), Color.Orange);
                
                // Measure name to position value
                if (TryMeasureEditorText($"{kvp.Key}: ", out var nameSize))
                {
                    // The value starts at the measured width of the "name: " prefix. If measuring
                    // fails, only the name is drawn.
                    DrawEditorText(kvp.Value, new Vector2(rowRect.X + nameSize.X, rowRect.Y), valueColor);
                }

                // Each row takes exactly PaletteHeaderHeight pixels. The click handlers divide by
                // the same amount to turn a Y position into a row.
                y += PaletteHeaderHeight;
            }

            // Restores the scissor before the scrollbar, so the scrollbar and later drawing are
            // not clipped to the list interior.
            GraphicsDevice.ScissorRectangle = prevScissor;

            // Draw scrollbar for right pane
            DrawFocusedFlagsScrollbar(layout, _focusedFlags.Count);
        }

        /// <summary>
        /// Draws an 8 px track and thumb at the right edge of the left list. It draws only when
        /// there are more items than whole rows fit. Hypothetically, with a 200 px list and 20 px
        /// rows, 10 rows fit. With 40 items, maxScroll is 800-200=600 and the thumb is max(20,
        /// 200*10/40)=50 px. At a scroll of 300, scrollPercent is 0.5, so the thumb sits 0.5*150=75
        /// px below the top.
        /// </summary>
        private void DrawFlagsListScrollbar(FlagsWindowLayout layout, int totalItems)
        {
            if (_pixel == null || totalItems <= 0)
                return;

            int visibleRows = layout.LeftListRect.Height / PaletteHeaderHeight;
            // visibleRows uses integer division, so a partly visible last row does not count. A
            // list one item longer than the whole rows can still get a scrollbar.
            if (totalItems <= visibleRows)
                return; // No scrolling needed

            // Scrollbar track on right edge of list
            Rectangle trackRect = new Rectangle(
                layout.LeftListRect.Right - 8,
                layout.LeftListRect.Y,
                8,
                layout.LeftListRect.Height);
            _spriteBatch.Draw(_pixel, trackRect, Color.Gray * 0.3f);

            // Thumb position
            int maxScroll = Math.Max(0, totalItems * PaletteHeaderHeight - layout.LeftListRect.Height);
            // The scroll offset and maxScroll are both in pixels, so their ratio runs from 0 at
            // the top to 1 at the bottom.
            float scrollPercent = maxScroll > 0 ? (float)_flagsWindowScrollLeft / maxScroll : 0f;
            int thumbHeight = Math.Max(PaletteHeaderHeight, (int)(layout.LeftListRect.Height * visibleRows / (float)totalItems));
            // The thumb travels only the track height minus its own height, so at 100% its bottom
            // lines up with the list's bottom.
            int thumbY = layout.LeftListRect.Y + (int)(scrollPercent * (layout.LeftListRect.Height - thumbHeight));

            Rectangle thumbRect = new Rectangle(
                layout.LeftListRect.Right - 8,
                thumbY,
                8,
                thumbHeight);
            _spriteBatch.Draw(_pixel, thumbRect, Color.Gray * 0.7f);
        }

        /// <summary>
        /// Uses the same thumb maths as the left list, but with the right rectangle and
        /// _flagsWindowScrollRight. The caller passes the size of _focusedFlags as the item count.
        /// </summary>
        private void DrawFocusedFlagsScrollbar(FlagsWindowLayout layout, int totalItems)
        {
            if (_pixel == null || totalItems <= 0)
                return;

            int visibleRows = layout.RightListRect.Height / PaletteHeaderHeight;
            if (totalItems <= visibleRows)
                return; // No scrolling needed

            // Scrollbar track on right edge of list
            Rectangle trackRect = new Rectangle(
                layout.RightListRect.Right - 8,
                layout.RightListRect.Y,
                8,
                layout.RightListRect.Height);
            _spriteBatch.Draw(_pixel, trackRect, Color.Gray * 0.3f);

            // Thumb position
            int maxScroll = Math.Max(0, totalItems * PaletteHeaderHeight - layout.RightListRect.Height);
            float scrollPercent = maxScroll > 0 ? (float)_flagsWindowScrollRight / maxScroll : 0f;
            int thumbHeight = Math.Max(PaletteHeaderHeight, (int)(layout.RightListRect.Height * visibleRows / (float)totalItems));
            int thumbY = layout.RightListRect.Y + (int)(scrollPercent * (layout.RightListRect.Height - thumbHeight));

            Rectangle thumbRect = new Rectangle(
                layout.RightListRect.Right - 8,
                thumbY,
                8,
                thumbHeight);
            _spriteBatch.Draw(_pixel, thumbRect, Color.Gray * 0.7f);
        }

        /// <summary>
        /// Builds the layout fresh from _flagsWindowBounds on each call. Drawing, scrolling and
        /// clicking therefore agree on rectangles as long as the bounds do not change between them.
        /// </summary>
        private FlagsWindowLayout GetFlagsWindowLayout()
        {
            return new FlagsWindowLayout(_flagsWindowBounds);
        }

        /// <summary>
        /// bool.ToString() yields "True" or "False", and the case-insensitive match also accepts
        /// other casings. Numbers and anything else fall through to white.
        /// </summary>
        private static Color GetFlagValueColor(string value)
        {
            if (string.Equals(value, "True", StringComparison.OrdinalIgnoreCase))
                return Color.LimeGreen;
            if (string.Equals(value, "False", StringComparison.OrdinalIgnoreCase))
                return Color.Red;
            return Color.White;
        }

        /// <summary>
        /// Merges the snapshot's integer-keyed and named flags into one list of display strings. A
        /// null _flags yields an empty list, so every caller sees zero rows.
        /// </summary>
        private List<KeyValuePair<string, string>> GetAllFlagsForDisplay()
        {
            if (_flags == null)
                return new List<KeyValuePair<string, string>>();

            var flagsList = new List<KeyValuePair<string, string>>();

                // Works from a snapshot, so the list reflects the flags at the moment of the call.
                // The list is rebuilt on every draw, scroll and click.
                var snapshot = _flags.GetSnapshot();

                foreach (var kvp in snapshot.IntFlags)
                {
                    flagsList.Add(new KeyValuePair<string, string>(kvp.Key.ToString(), kvp.Value.ToString()));
                }

                foreach (var kvp in snapshot.NamedFlags)
                {
                    flagsList.Add(new KeyValuePair<string, string>(kvp.Key, kvp.Value.ToString()));
                }

            // Integer keys are sorted as text, not numerically. For example, keys 2, 10 and "door"
            // order as "10", "2", "door", because '1' sorts before '2' and digits sort before
            // letters.
            flagsList.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            return flagsList;
        }

        /// <summary>
        /// Each wheel event moves 40 px whatever the delta's size. A positive delta (wheel up)
        /// lowers the offset toward the top. A pointer outside both lists changes nothing.
        /// </summary>
        private void HandleFlagsWindowScroll(Point pos, int wheelDelta)
        {
            var layout = GetFlagsWindowLayout();
            int scrollSpeed = wheelDelta > 0 ? -40 : 40;

            if (layout.LeftListRect.Contains(pos))
            {
                var filtered = GetAllFlagsForDisplay();
                // The limit is total row height minus list height, floored at 0. A list that fits
                // therefore always clamps the offset back to 0.
                int maxScroll = Math.Max(0, filtered.Count * PaletteHeaderHeight - layout.LeftListRect.Height);
                _flagsWindowScrollLeft = Math.Clamp(_flagsWindowScrollLeft + scrollSpeed, 0, maxScroll);
                return;
            }

            if (layout.RightListRect.Contains(pos))
            {
                // The right list's limit counts every name in _focusedFlags, including names with
                // no matching flag drawn.
                int maxScroll = Math.Max(0, _focusedFlags.Count * PaletteHeaderHeight - layout.RightListRect.Height);
                _flagsWindowScrollRight = Math.Clamp(_flagsWindowScrollRight + scrollSpeed, 0, maxScroll);
            }
        }

        /// <summary>
        /// Sends a click to whichever list contains the point. A point in neither list is ignored.
        /// </summary>
        private void HandleFlagsWindowClick(Point pos, KeyboardState keyboard, MouseState mouse)
        {
            var layout = GetFlagsWindowLayout();

            if (layout.LeftListRect.Contains(pos))
            {
                HandleFlagsListClick(pos, layout, keyboard);
                return;
            }

            if (layout.RightListRect.Contains(pos))
            {
                HandleFocusedFlagsListClick(pos, layout, keyboard);
                return;
            }
        }

        /// <summary>
        /// Turns the click into a row with the same 4 px top offset and scroll used for drawing.
        /// Hypothetically, with the list top at 100, a scroll of 40, 20 px rows and a click at
        /// y=150: relative=150-104+40=86, so row 4. A second click on the same row within 0.3 s
        /// toggles that flag's focus.
        /// </summary>
        private void HandleFlagsListClick(Point pos, FlagsWindowLayout layout, KeyboardState keyboard)
        {
            var filtered = GetAllFlagsForDisplay();
            if (filtered.Count == 0)
                return;

            int relative = pos.Y - (layout.LeftListRect.Y + 4) + _flagsWindowScrollLeft;
            // Integer division truncates toward zero. A click in the 4 px margin above the first
            // row gives a small negative relative, which still maps to row 0 rather than being
            // rejected.
            int row = relative / PaletteHeaderHeight;
            if (row < 0 || row >= filtered.Count)
                return;

            string name = filtered[row].Key;

            // Uses total game time in seconds, or 0 before any game time is recorded.
            float now = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0.0);
            bool isDoubleClick = row == _flagsListLastClickRow &&
                                 now - _flagsListLastClickTime < 0.3f;

            if (!isDoubleClick)
            {
                _flagsListLastClickRow = row;
                _flagsListLastClickTime = now;
                return;
            }

            // Clearing the remembered row after a double click means a third quick click starts a
            // new pair instead of toggling again.
            _flagsListLastClickRow = -1;
            _flagsListLastClickTime = 0f;

            // Toggle focus in focused list
            if (_focusedFlags.Contains(name))
                _focusedFlags.Remove(name);
            else
                _focusedFlags.Add(name);

            // Focus changes are marked as editor data changes.
            _editorDataDirty = true;
        }

        /// <summary>
        /// Rebuilds the focused rows in the same filtered, sorted order used for drawing, then
        /// removes a flag from focus on a double click. This list's click state is kept apart from
        /// the left list's, so clicks in one list never pair with clicks in the other.
        /// </summary>
        private void HandleFocusedFlagsListClick(Point pos, FlagsWindowLayout layout, KeyboardState keyboard)
        {
            var allFlags = GetAllFlagsForDisplay();
            var focusedList = new List<string>();
            foreach (var kvp in allFlags)
            {
                if (_focusedFlags.Contains(kvp.Key))
                    focusedList.Add(kvp.Key);
            }

            // Focused names with no current flag have no row here, so they cannot be removed by
            // clicking.
            if (focusedList.Count == 0)
                return;

            // Same row maths as the left list, using the right list's top and scroll offset.
            int relative = pos.Y - (layout.RightListRect.Y + 4) + _flagsWindowScrollRight;
            int row = relative / PaletteHeaderHeight;
            if (row < 0 || row >= focusedList.Count)
                return;

            string name = focusedList[row];

            float now = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0.0);
            bool isDoubleClick = row == _focusedListLastClickRow &&
                                 now - _focusedListLastClickTime < 0.3f;

            if (!isDoubleClick)
            {
                _focusedListLastClickRow = row;
                _focusedListLastClickTime = now;
                return;
            }

            _focusedListLastClickRow = -1;
            _focusedListLastClickTime = 0f;

            // Remove from focused list
            _focusedFlags.Remove(name);
            _editorDataDirty = true;
        }

        /// <summary>
        /// Draws the outliner window: background, title, and a footer with three buttons. It
        /// rebuilds the flattened entry list each frame, clamps the scroll, then draws the visible
        /// 18 px rows with the selection highlight, the inline rename editor and lock markers. It
        /// then draws the scrollbar and the resize handle.
        /// </summary>
        private void DrawOutliner(Room room)
        {
            if (_pixel == null)
                return;

            var window = _outlinerWindow;
            var bounds = window.Bounds;
            var titleRect = new Rectangle(bounds.X, bounds.Y, bounds.Width, PaletteHeaderHeight);
            var footerRect = GetOutlinerFooterRect(window);
            var contentRect = GetOutlinerContentRect(window);

            // Main window background
            _spriteBatch.Draw(_pixel, bounds, Color.Black * 0.75f);
            _spriteBatch.Draw(_pixel, titleRect, Color.Black * 0.9f);
            _spriteBatch.Draw(_pixel, footerRect, Color.Black * 0.85f);
            DrawRectOutline(bounds, Color.White * 0.6f);

            // Title bar
            DrawEditorText($"Outliner (room: {room.Id})",
                new Vector2(bounds.X + 6, bounds.Y + 2),
                Color.White);

            // Build hierarchical entries
            var entries = BuildOutlinerEntries(room);
            // Rows are a fixed 18 px. For example, 30 entries give 540 px, and with a 400 px
            // content area the scroll is clamped to 0..140.
            int contentHeight = entries.Count * 18;
            int maxScroll = Math.Max(0, contentHeight - contentRect.Height);
            // Writing the clamped value back pulls the scroll into range after the window shrinks
            // or sections collapse.
            _outlinerWindow.Scroll = Math.Clamp(_outlinerWindow.Scroll, 0, maxScroll);

            // List rect (inside content area, leaving space for scrollbar)
            var listRect = GetOutlinerListRect(contentRect);

            // Vertical scrollbar on the right
            var scrollRect = GetOutlinerScrollbarRect(contentRect);
            var thumbRect = GetOutlinerScrollThumbRect(_outlinerWindow, contentHeight, scrollRect);

            // Clip list contents
            var prevScissor = GraphicsDevice.ScissorRectangle;
            // The clip covers the whole content area, scrollbar column included.
            GraphicsDevice.ScissorRectangle = contentRect;

            int startY = listRect.Y - window.Scroll;

            for (int i = 0; i < entries.Count; i++)
            {
                int y = startY + i * 18;
                var rowRect = new Rectangle(listRect.X, y, listRect.Width, 18);
                // Skips rows lying fully outside the list. Partly visible rows are drawn and
                // clipped by the scissor.
                if (rowRect.Bottom < listRect.Top || rowRect.Top > listRect.Bottom)
                    continue; // entirely outside

                var entry = entries[i];

                // Selection highlight
                if (entry.IsSelected)
                {
                    _spriteBatch.Draw(_pixel, rowRect, Color.White * 0.15f);
                }

                // Row text
                int textX = rowRect.X + entry.Indent * OutlinerIndent + 2;
                
                // Check if this entry is being renamed
                if (_outlinerRenaming && _outlinerRenamingEntryIndex == i)
                {
                    // Draw rename text with border indicating edit mode
                    DrawRectOutline(rowRect, Color.White * 0.8f);
                    DrawEditorText(_outlinerRenameText, new Vector2(textX, rowRect.Y + 2), Color.White);

                    // Draw blinking caret
                    if (_currentGameTime != null)
                    {
                        // The blink timer advances by frame time only while the edited row is
                        // drawn, and wraps into 0..1 s. The caret shows while the timer is under
                        // 0.5 s. For example, at 0.7 s, 0.7/0.5=1.4, and 1.4 % 2 is not below 1,
                        // so the caret is hidden.
                        _outlinerRenameCaretBlinkTimer += (float)_currentGameTime.ElapsedGameTime.TotalSeconds;
                        if (_outlinerRenameCaretBlinkTimer >= 1f)
                            _outlinerRenameCaretBlinkTimer -= 1f;

                        bool caretVisible = (_outlinerRenameCaretBlinkTimer / 0.5f) % 2 < 1f;
                        if (caretVisible && _bitmapFont != null)
                        {
                            // Calculate caret position based on text width
                            string textBeforeCaret = _outlinerRenameText.Substring(0, Math.Min(_outlinerRenameCaretPosition, _outlinerRenameText.Length));
                            var textSize = _bitmapFont.MeasureText(textBeforeCaret, 0, 0);
                            int caretX = textX + textSize.Width;
                            _spriteBatch.Draw(_pixel, new Rectangle(caretX, rowRect.Y + 2, 1, OutlinerIndent), Color.White);
                        }
                    }
                }
                else
                {
                    DrawEditorText(entry.Label, new Vector2(textX, rowRect.Y + 2), entry.Color);
                }

                // Lock icon for entries with locked state
                bool isLocked = false;
                // Reads the lock state by entry kind. Items are looked up by id in _data.Entities
                // with a linear search per visible item row, and an item with no match counts as
                // unlocked. Header rows carry no object and stay unlocked.
                if (entry.Tile != null) isLocked = entry.Tile.Locked;
                else if (entry.Item != null) 
                {
                    var itemData = _data.Entities.FirstOrDefault(e => e.Id == entry.Item.Id);
                    isLocked = itemData?.Locked ?? false;
                }
                else if (entry.AnimatedEntity != null) isLocked = entry.AnimatedEntity.Data.Locked;
                else if (entry.Group != null) isLocked = entry.Group.Locked;

                if (isLocked)
                {
                    // The lock marker is an 8 px yellow square with an orange outline, 18 px in
                    // from the row's right edge and 5 px below its top.
                    int iconX = rowRect.Right - 18;
                    int iconY = rowRect.Y + 5;
                    var lockIconRect = new Rectangle(iconX, iconY, 8, 8);
                    _spriteBatch.Draw(_pixel, lockIconRect, Color.Yellow);
                    DrawRectOutline(lockIconRect, Color.Orange);
                }
            }

            GraphicsDevice.ScissorRectangle = prevScissor;

            // Draw scrollbar if needed
            if (contentHeight > contentRect.Height)
            {
                _spriteBatch.Draw(_pixel, scrollRect, Color.Black * 0.4f);
                if (thumbRect != Rectangle.Empty)
                {
                    _spriteBatch.Draw(_pixel, thumbRect, Color.White * 0.6f);
                }
            }

            // Resize handle
            var resizeRect = GetOutlinerResizeHandleRect(window);
            _spriteBatch.Draw(_pixel, resizeRect, Color.White * 0.4f);

            // Footer with export/import/clear buttons
            var exportRect = GetOutlinerExportButtonRect(footerRect);
            var importRect = GetOutlinerImportButtonRect(footerRect);
            var clearRect = GetOutlinerClearButtonRect(footerRect);

            DrawSmallButton(exportRect, "Export");
            DrawSmallButton(importRect, "Import");
            DrawSmallButton(clearRect, "Clear");
        }

        /// <summary>
        /// A strip OutlinerFooterHeight tall along the window's bottom edge, spanning its full
        /// width.
        /// </summary>
        private static Rectangle GetOutlinerFooterRect(OutlinerWindow window)
        {
            return new Rectangle(window.Bounds.X,
                window.Bounds.Bottom - OutlinerFooterHeight,
                window.Bounds.Width,
                OutlinerFooterHeight);
        }

        /// <summary>
        /// A 10 px square inset 6 px from the window's bottom-right corner.
        /// </summary>
        private static Rectangle GetOutlinerResizeHandleRect(OutlinerWindow window)
        {
            int size = 10;
            int rx = window.Bounds.Right - size - 6;
            int ry = window.Bounds.Bottom - size - 6;
            return new Rectangle(rx, ry, size, size);
        }

        /// <summary>
        /// Leaves 6 px margins inside the window, below the title bar and above the footer. Width
        /// and height are floored at 1, so a tiny window still yields a usable rectangle.
        /// </summary>
        private static Rectangle GetOutlinerContentRect(OutlinerWindow window)
        {
            int x = window.Bounds.X + 6;
            int y = window.Bounds.Y + PaletteHeaderHeight + 6;
            int width = Math.Max(1, window.Bounds.Width - 12);
            int height = Math.Max(1, window.Bounds.Height - PaletteHeaderHeight - OutlinerFooterHeight - 12);
            return new Rectangle(x, y, width, height);
        }

        // Dedicated 60px wide rect for the Export action button.
        private static Rectangle GetOutlinerExportButtonRect(Rectangle footerRect)
        {
            int buttonWidth = 60;
            int buttonHeight = 18;
            int spacing = 6;
            int x = footerRect.X + spacing;
            // Vertically centres the 18 px button. For example, a 30 px footer puts it 6 px below
            // the footer top.
            int y = footerRect.Y + (footerRect.Height - buttonHeight) / 2;
            return new Rectangle(x, y, buttonWidth, buttonHeight);
        }

        // Dedicated 60px wide rect for the Import action button.
        private static Rectangle GetOutlinerImportButtonRect(Rectangle footerRect)
        {
            int buttonWidth = 60;
            int buttonHeight = 18;
            int spacing = 4;
            var export = GetOutlinerExportButtonRect(footerRect);
            // Starts 4 px right of Export. For example, with the footer at X=100, Export spans
            // 106..166, Import 170..230 and Clear 234..284.
            int x = export.Right + spacing;
            int y = footerRect.Y + (footerRect.Height - buttonHeight) / 2;
            return new Rectangle(x, y, buttonWidth, buttonHeight);
        }

        // Dedicated 50px wide rect for the Clear action button.
        private static Rectangle GetOutlinerClearButtonRect(Rectangle footerRect)
        {
            int buttonWidth = 50;
            int buttonHeight = 18;
            int spacing = 4;
            var import = GetOutlinerImportButtonRect(footerRect);
            int x = import.Right + spacing;
            int y = footerRect.Y + (footerRect.Height - buttonHeight) / 2;
            return new Rectangle(x, y, buttonWidth, buttonHeight);
        }

        /// <summary>
        /// A 320x130 dialog centred in the virtual resolution. Drawing and hit testing both call
        /// this, so they always agree.
        /// </summary>
        private Rectangle GetOutlinerClearConfirmDialogRect()
        {
            int dialogW = 320;
            int dialogH = 130;
            int dx = (_vr.VirtualWidth - dialogW) / 2;
            int dy = (_vr.VirtualHeight - dialogH) / 2;
            return new Rectangle(dx, dy, dialogW, dialogH);
        }

        private Rectangle GetOutlinerClearConfirmYesRect(Rectangle dialogRect)
        {
            int btnW = 56, btnH = 22;
            int gap = 4;
            // Yes ends 4 px left of the dialog's centre and No starts 4 px right of it, both 12 px
            // above the bottom. For example, with X=0, Yes spans 100..156 and No 164..220.
            int btnX = dialogRect.X + dialogRect.Width / 2 - btnW - gap;
            int btnY = dialogRect.Bottom - btnH - 12;
            return new Rectangle(btnX, btnY, btnW, btnH);
        }

        private Rectangle GetOutlinerClearConfirmNoRect(Rectangle dialogRect)
        {
            int btnW = 56, btnH = 22;
            int gap = 4;
            int btnX = dialogRect.X + dialogRect.Width / 2 + gap;
            int btnY = dialogRect.Bottom - btnH - 12;
            return new Rectangle(btnX, btnY, btnW, btnH);
        }

        private Rectangle GetOutlinerClearConfirmOkRect(Rectangle dialogRect)
        {
            int btnW = 56, btnH = 22;
            // The lone OK button is centred. With a dialog at X=0, it starts at (320-56)/2=132.
            int btnX = dialogRect.X + (dialogRect.Width - btnW) / 2;
            int btnY = dialogRect.Bottom - btnH - 12;
            return new Rectangle(btnX, btnY, btnW, btnH);
        }

        /// <summary>
        /// A room counts as empty only if its map has no tiles and none of its entities has a
        /// RoomId equal to the room's own Id.
        /// </summary>
        private bool IsRoomEmpty(Selvador.World.Room room)
        {
            if (room.Map.Tiles.Count > 0)
                return false;
            foreach (var e in room.Entities)
            {
                if (e.RoomId == room.Id)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Greedy word wrap by measured width. Each word is added to the current line while the
        /// joined text fits, otherwise the line is flushed. Splitting on single spaces turns runs
        /// of spaces into empty words. For example, "a bb ccc", with room only for "a bb", yields
        /// "a bb" and "ccc". Zero width or empty text returns no lines.
        /// </summary>
        private List<string> WrapEditorText(string text, int maxWidth)
        {
            var lines = new List<string>();
            if (maxWidth <= 0 || string.IsNullOrEmpty(text))
                return lines;

            var words = text.Split(' ');
            var current = string.Empty;
            foreach (var word in words)
            {
                string candidate = string.IsNullOrEmpty(current) ? word : current + " " + word;
                // If measuring fails, the candidate is treated as not fitting. With a font that
                // cannot measure at all, every word ends up on its own line.
                if (TryMeasureEditorText(candidate, out var size) && size.X <= maxWidth)
                {
                    current = candidate;
                    continue;
                }

                if (!string.IsNullOrEmpty(current))
                {
                    lines.Add(current);
                    current = string.Empty;
                }

                // A single word wider than the limit becomes its own line unbroken and may
                // overflow the dialog.
                if (TryMeasureEditorText(word, out var wordSize) && wordSize.X > maxWidth)
                {
                    lines.Add(word);
                    continue;
                }

                current = word;
            }

            if (!string.IsNullOrEmpty(current))
                lines.Add(current);

            return lines;
        }

        /// <summary>
        /// Dims the whole virtual screen with a 60% black overlay, then draws the dialog over it.
        /// The empty-room variant shows one message and an OK button. Otherwise it shows the
        /// wrapped warning with Yes and No buttons, the same layout the click handler tests
        /// against.
        /// </summary>
        private void DrawOutlinerClearRoomConfirmDialog()
        {
            if (_pixel == null || !_outlinerClearRoomConfirmOpen)
                return;

            var dialogRect = GetOutlinerClearConfirmDialogRect();

            _spriteBatch.Draw(_pixel, new Rectangle(0, 0, _vr.VirtualWidth, _vr.VirtualHeight), Color.Black * 0.6f);
            _spriteBatch.Draw(_pixel, dialogRect, Color.Black * 0.95f);
            DrawRectOutline(dialogRect, Color.White * 0.8f);

            int textX = dialogRect.X + 10;
            // Text starts 10 px in from the left, and wrapping is limited to the dialog width
            // minus PaletteHeaderHeight.
            int textMaxWidth = dialogRect.Width - PaletteHeaderHeight;

            int textY = dialogRect.Y + 10;
            if (_outlinerClearRoomEmptyMessage)
            {
                DrawEditorText("Room empty, nothing to clear", new Vector2(textX, textY), Color.White);
                var okEmptyRect = GetOutlinerClearConfirmOkRect(dialogRect);
                DrawSmallButton(okEmptyRect, "OK");
                return;
            }

            string msg = "Clear this room? This will delete all tiles, entities and items on all layers. This cannot be undone.";
            var lines = WrapEditorText(msg, textMaxWidth);
            foreach (var line in lines)
            {
                DrawEditorText(line, new Vector2(textX, textY), Color.White);
                // Wrapped lines are spaced OutlinerIndent pixels apart.
                textY += OutlinerIndent;
            }

            var yesRect = GetOutlinerClearConfirmYesRect(dialogRect);
            var noRect = GetOutlinerClearConfirmNoRect(dialogRect);
            DrawSmallButton(yesRect, "Yes");
            DrawSmallButton(noRect, "No");
        }

        /// <summary>
        /// Acts only on the frame the left button goes down. While the dialog is open, it returns
        /// true for every such press, even inside the dialog but off a button, so the caller treats
        /// the click as used and nothing behind the dialog reacts. Each closing path resets the
        /// open flag, the target id to -1 and the empty-message flag together.
        /// </summary>
        private bool TryHandleOutlinerClearConfirmClick(Point pos, MouseState mouse)
        {
            if (!_outlinerClearRoomConfirmOpen || mouse.LeftButton != ButtonState.Pressed || _prevMouseState.LeftButton != ButtonState.Released)
                return false;

            var dialogRect = GetOutlinerClearConfirmDialogRect();

            if (_outlinerClearRoomEmptyMessage)
            {
                var okEmptyRect = GetOutlinerClearConfirmOkRect(dialogRect);
                if (okEmptyRect.Contains(pos))
                {
                    _outlinerClearRoomConfirmOpen = false;
                    _outlinerClearRoomTargetId = -1;
                    _outlinerClearRoomEmptyMessage = false;
                    return true;
                }
                // In the empty-room variant, a click outside the dialog dismisses it just as OK
                // does.
                if (!dialogRect.Contains(pos))
                {
                    _outlinerClearRoomConfirmOpen = false;
                    _outlinerClearRoomTargetId = -1;
                    _outlinerClearRoomEmptyMessage = false;
                    return true;
                }
                return true;
            }

            var yesRect = GetOutlinerClearConfirmYesRect(dialogRect);
            var noRect = GetOutlinerClearConfirmNoRect(dialogRect);

            if (yesRect.Contains(pos))
            {
                // Looks up the target room at click time. If the world is null or no room has that
                // id, the dialog closes without clearing anything.
                if (_world != null && _world.TryGetRoom(_outlinerClearRoomTargetId, out var roomToClear))
                {
                    ClearCurrentRoom(roomToClear);
                }
                _outlinerClearRoomConfirmOpen = false;
                _outlinerClearRoomTargetId = -1;
                _outlinerClearRoomEmptyMessage = false;
                return true;
            }

            // No, or any click outside the dialog, cancels without clearing.
            if (noRect.Contains(pos) || !dialogRect.Contains(pos))
            {
                _outlinerClearRoomConfirmOpen = false;
                _outlinerClearRoomTargetId = -1;
                _outlinerClearRoomEmptyMessage = false;
                return true;
            }

            return true;
        }

        /// <summary>
        /// Leaves a 10 px scrollbar column plus a 2 px gap on the right. The width is floored at 1.
        /// </summary>
        private static Rectangle GetOutlinerListRect(Rectangle contentRect)
        {
            int scrollbarWidth = 10;
            int gap = 2;
            int listWidth = Math.Max(1, contentRect.Width - scrollbarWidth - gap);
            return new Rectangle(contentRect.X, contentRect.Y, listWidth, contentRect.Height);
        }

        private static Rectangle GetOutlinerScrollbarRect(Rectangle contentRect)
        {
            return new Rectangle(contentRect.Right - 10, contentRect.Y, 10, contentRect.Height);
        }

        /// <summary>
        /// Thumb height follows the visible share of the content, with OutlinerScrollThumbMinHeight
        /// as the minimum. For example, a 200 px track over 800 px of content gives a 0.25 ratio
        /// and a 50 px thumb. maxScroll is 600 and the travel is 150, so a scroll of 300 puts the
        /// thumb 75 px down. If content fits, the result is Rectangle.Empty.
        /// </summary>
        private static Rectangle GetOutlinerScrollThumbRect(OutlinerWindow window, int contentHeight, Rectangle scrollRect)
        {
            if (contentHeight <= scrollRect.Height)
                return Rectangle.Empty;

            float thumbRatio = scrollRect.Height / (float)contentHeight;
            int thumbHeight = Math.Max(OutlinerScrollThumbMinHeight, (int)(scrollRect.Height * thumbRatio));
            int maxScroll = contentHeight - scrollRect.Height;
            // A travel of at least 1 px keeps the position maths valid when the minimum thumb
            // height fills the whole track.
            int trackRange = Math.Max(1, scrollRect.Height - thumbHeight);
            float scrollPercent = maxScroll <= 0 ? 0f : window.Scroll / (float)maxScroll;
            int thumbY = scrollRect.Y + (int)MathF.Round(trackRange * scrollPercent);

            return new Rectangle(scrollRect.X, thumbY, scrollRect.Width, thumbHeight);
        }

        /// <summary>
        /// Flattens the room into outliner rows in a fixed order: layers 1 to 5, with layer 3 split
        /// into Tiles, Items and Animated entities. Headers are always listed. Their children are
        /// added only while the matching expanded flag is set. Headers sit at indent 0, layer
        /// children at 1, and layer 3 sub-section children at 2.
        /// </summary>
        private List<OutlinerEntry> BuildOutlinerEntries(Room room)
        {
            var entries = new List<OutlinerEntry>();

            // Layer 1
            AddOutlinerHeader(entries, OutlinerSection.Layer1, "Far background (layer 1)", _outlinerLayer1Expanded, 0);
            if (_outlinerLayer1Expanded)
            {
                AddOutlinerTiles(entries, room, layerId: 1, indent: 1);
            }

            // Layer 2
            AddOutlinerHeader(entries, OutlinerSection.Layer2, "Collision (layer 2)", _outlinerLayer2Expanded, 0);
            if (_outlinerLayer2Expanded)
            {
                AddOutlinerTiles(entries, room, layerId: 2, indent: 1);
            }

            // Layer 3
            AddOutlinerHeader(entries, OutlinerSection.Layer3, "Gameplay (layer 3)", _outlinerLayer3Expanded, 0);
            if (_outlinerLayer3Expanded)
            {
                AddOutlinerHeader(entries, OutlinerSection.Layer3Tiles, "Tiles", _outlinerLayer3TilesExpanded, 1);
                if (_outlinerLayer3TilesExpanded)
                {
                    AddOutlinerTiles(entries, room, layerId: 3, indent: 2);
                }

                AddOutlinerHeader(entries, OutlinerSection.Layer3Items, "Items", _outlinerLayer3ItemsExpanded, 1);
                if (_outlinerLayer3ItemsExpanded)
                {
                    AddOutlinerItems(entries, room, indent: 2);
                }

                AddOutlinerHeader(entries, OutlinerSection.Layer3Animations, "Animated entities", _outlinerLayer3AnimationsExpanded, 1);
                if (_outlinerLayer3AnimationsExpanded)
                {
                    AddOutlinerAnimatedEntities(entries, room, indent: 2);
                }
            }

            // Layer 4
            AddOutlinerHeader(entries, OutlinerSection.Layer4, "Foreground (layer 4)", _outlinerLayer4Expanded, 0);
            if (_outlinerLayer4Expanded)
            {
                AddOutlinerTiles(entries, room, layerId: 4, indent: 1);
            }

            // Layer 5
            AddOutlinerHeader(entries, OutlinerSection.Layer5, "Lighting (layer 5)", _outlinerLayer5Expanded, 0);
            if (_outlinerLayer5Expanded)
            {
                AddOutlinerTiles(entries, room, layerId: 5, indent: 1);
            }

            // "Selection" section has no expander
            if (HasMultiSelection())
            {
                // The Selection block appears only with a multi-selection, is always drawn
                // expanded, and marks every entry as selected. A selected tile, item or entity can
                // therefore appear both here and under its own layer.
                AddOutlinerHeader(entries, OutlinerSection.Selection, "Selection", true, 0);
                foreach (var tile in _selectedTiles)
                {
                    string label = GetTileOutlinerLabel(tile);
                    var color = GetOutlinerTileColor(tile);
                    entries.Add(new OutlinerEntry(OutlinerEntryKind.Tile, OutlinerSection.None, label, 1, color, true, tile: tile));
                }
                foreach (var item in _selectedItems)
                {
                    string label = GetItemOutlinerLabel(item);
                    entries.Add(new OutlinerEntry(OutlinerEntryKind.Item, OutlinerSection.None, label, 1, Color.Orange, true, item: item));
                }
                foreach (var ae in _selectedAnimatedEntities)
                {
                    string label = GetAnimatedEntityOutlinerLabel(ae);
                    entries.Add(new OutlinerEntry(OutlinerEntryKind.AnimatedEntity, OutlinerSection.None, label, 1, Color.Cyan, true, animatedEntity: ae));
                }
            }

            return entries;
        }
    }
}
