/*
 * Draws and handles input for two editor panels: a flags window with a left list of every flag and
 * a right "Focused" list, and an outliner window with export, import and clear buttons and a
 * clear-room confirmation dialog. Flags are rebuilt from a snapshot into one sorted key/value list
 * on every draw, scroll and click. Drawing and click handling both index into that ordering, so
 * their row arithmetic (20 pixels per row, 4 pixels of top padding, minus the scroll offset) must
 * stay in step. Double-clicks add or remove keys in _focusedFlags and set _editorDataDirty. The
 * outliner rebuilds a flat entry list each frame from the expansion flags and the selection,
 * clamps its scroll, and draws only rows that overlap the list area. The dialog's drawing and
 * click handling use the same rectangle helpers, and every close path resets the open flag, target
 * id and empty-message mode together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Draws the right-hand pane, showing only flags whose key is in _focusedFlags. It walks
        /// the full sorted flag list, so focused entries keep the global sort order, which
        /// HandleFocusedFlagsListClick relies on to map a clicked row back to a key.
        /// </summary>
        private void DrawFocusedFlagsPane(FlagsWindowLayout layout)
        {
            // Every rectangle here is drawn with the one-pixel texture, so without it nothing can
            // be drawn.
            if (_pixel == null)
                return;

            _spriteBatch.Draw(_pixel, layout.RightHeaderRect, Color.DarkGray * 0.7f);
            DrawEditorText("Focused", new Vector2(layout.RightHeaderRect.X + 4, layout.RightHeaderRect.Y + 4), Color.White);

            _spriteBatch.Draw(_pixel, layout.RightListRect, Color.Black * 0.5f);
            DrawRectOutline(layout.RightListRect, Color.White * 0.4f);

            var allFlags = GetAllFlagsForDisplay();
            // The current scissor is saved so that the clip set just below can be undone once the
            // rows are drawn.
            var scissor = GraphicsDevice.ScissorRectangle;
            // Clips rows to the list interior, inset one pixel on each side, so scrolled rows do
            // not spill over the outline drawn above.
            GraphicsDevice.ScissorRectangle = new Rectangle(
                layout.RightListRect.X + 1,
                layout.RightListRect.Y + 1,
                layout.RightListRect.Width - 2,
                layout.RightListRect.Height - 2);

            // The first row starts 4 pixels below the list top and moves up by the right-pane
            // scroll offset. Each focused entry takes 20 pixels: an 18-pixel row plus a 2-pixel
            // gap.
            var y = layout.RightListRect.Y + 4 - _flagsWindowScrollRight;
            foreach (var flag in allFlags)
            {
                if (!_focusedFlags.Contains(flag.Key))
                    continue;

                var entryRect = new Rectangle(
                    layout.RightListRect.X + 4,
                    y,
                    layout.RightListRect.Width - 8,
                    18);
                // A value of "True" or "False", in any letter case, becomes green or red, and any
                // other value stays white.
                var valueColor = GetFlagValueColor(flag.Value);

                // Draw flag key in orange
                DrawEditorText(flag.Key + ": ", new Vector2(entryRect.X, entryRect.Y), Color.Orange);

                // Draw flag value with semantic color
                if (TryMeasureEditorText(flag.Key + ": ", out var valueOffset))
                {
                    // The value is placed right after the measured width of "key: ". If measuring
                    // fails, only the key is drawn for that row.
                    DrawEditorText(flag.Value, new Vector2(entryRect.X + valueOffset.X, entryRect.Y), valueColor);
                }
                y += 20;
            }

            // Puts back the saved scissor rectangle so later drawing is not clipped to this list.
            GraphicsDevice.ScissorRectangle = scissor;

            // Draw focused flags scrollbar if needed
            var focusedCount = _focusedFlags.Count;
            // Passes the number of focused keys as the row count. That is the same number of rows
            // drawn above only when every focused key still appears in the flag snapshot.
            DrawFocusedFlagsScrollbar(layout, focusedCount);
        }

        /// <summary>
        /// Draws the left list's scrollbar, and only when the rows overflow the list. The thumb
        /// size is the visible fraction of rows and its offset is the scroll fraction, in integer
        /// pixels.
        /// </summary>
        private void DrawFlagsListScrollbar(FlagsWindowLayout layout, int totalItems)
        {
            if (_pixel == null || totalItems <= 0)
                return;

            // Counts how many 20-pixel rows fit. For example, a 200-pixel list holds 10 rows, so
            // 10 or fewer flags draw no scrollbar.
            var visibleRows = layout.LeftListRect.Height / 20;
            if (totalItems <= visibleRows)
                return;

            // Draw scrollbar background
            var scrollbarRect = new Rectangle(
                layout.LeftListRect.Right - 8,
                layout.LeftListRect.Y,
                8,
                layout.LeftListRect.Height);
            _spriteBatch.Draw(_pixel, scrollbarRect, Color.Gray * 0.3f);

            // Calculate thumb position and size
            var maxScroll = totalItems * 20 - layout.LeftListRect.Height;
            var scrollProgress = maxScroll > 0 ? (float)_flagsWindowScrollLeft / maxScroll : 0;
            // Worked example: height 200, 10 visible rows and 40 flags give a thumb of 200 * 10 /
            // 40 = 50 pixels. The 20-pixel floor keeps the thumb clickable when there are very
            // many flags.
            var thumbHeight = Math.Max(20, (int)(layout.LeftListRect.Height * visibleRows / totalItems));
            // Continuing the example, maxScroll is 40 * 20 - 200 = 600. A scroll of 300 gives
            // progress 0.5, so the thumb sits 0.5 * (200 - 50) = 75 pixels down the track.
            var thumbY = layout.LeftListRect.Y + (int)(scrollProgress * (layout.LeftListRect.Height - thumbHeight));

            var thumbRect = new Rectangle(
                layout.LeftListRect.Right - 8,
                thumbY,
                8,
                thumbHeight);
            _spriteBatch.Draw(_pixel, thumbRect, Color.Gray * 0.7f);
        }

        /// <summary>
        /// Same computation as DrawFlagsListScrollbar, but it uses the right list rectangle and
        /// _flagsWindowScrollRight.
        /// </summary>
        private void DrawFocusedFlagsScrollbar(FlagsWindowLayout layout, int totalItems)
        {
            if (_pixel == null || totalItems <= 0)
                return;

            var visibleRows = layout.RightListRect.Height / 20;
            if (totalItems <= visibleRows)
                return;

            // Draw scrollbar background
            var scrollbarRect = new Rectangle(
                layout.RightListRect.Right - 8,
                layout.RightListRect.Y,
                8,
                layout.RightListRect.Height);
            _spriteBatch.Draw(_pixel, scrollbarRect, Color.Gray * 0.3f);

            // Calculate thumb position and size
            var maxScroll = totalItems * 20 - layout.RightListRect.Height;
            var scrollProgress = maxScroll > 0 ? (float)_flagsWindowScrollRight / maxScroll : 0;
            var thumbHeight = Math.Max(20, (int)(layout.RightListRect.Height * visibleRows / totalItems));
            var thumbY = layout.RightListRect.Y + (int)(scrollProgress * (layout.RightListRect.Height - thumbHeight));

            var thumbRect = new Rectangle(
                layout.RightListRect.Right - 8,
                thumbY,
                8,
                thumbHeight);
            _spriteBatch.Draw(_pixel, thumbRect, Color.Gray * 0.7f);
        }

        private FlagsWindowLayout GetFlagsWindowLayout()
        {
            // The layout is rebuilt from _flagsWindowBounds on every call, so draw and input code
            // always see rectangles for the window's current bounds.
            return new FlagsWindowLayout(_flagsWindowBounds);
        }

        // Helper methods to reduce duplication
        private static Color GetFlagValueColor(string value)
        {
            if (string.Equals(value, "True", StringComparison.OrdinalIgnoreCase))
                return Color.LimeGreen;
            if (string.Equals(value, "False", StringComparison.OrdinalIgnoreCase))
                return Color.Red;
            return Color.White;
        }

        /// <summary>
        /// Merges integer-keyed and named flags into one list of strings, sorted by key ignoring
        /// letter case. It returns an empty list when no flag store exists.
        /// </summary>
        private List<KeyValuePair<string, string>> GetAllFlagsForDisplay()
        {
            if (_flags == null)
                return new List<KeyValuePair<string, string>>();

            var result = new List<KeyValuePair<string, string>>();
            // Reads from a snapshot rather than the live store, and every caller rebuilds the
            // list, so row indexes are only valid for the current call.
            var flags = _flags.GetSnapshot();

            // Add int flags
            foreach (var flag in flags.IntFlags)
            {
                // Integer keys become their decimal text. Because the sort below compares strings,
                // key 10 lands before key 2.
                result.Add(new KeyValuePair<string, string>(flag.Key.ToString(), flag.Value.ToString()));
            }

            // Add named flags
            foreach (var flag in flags.NamedFlags)
            {
                result.Add(new KeyValuePair<string, string>(flag.Key, flag.Value.ToString()));
            }

            // Sort by key
            result.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));

            return result;
        }

        /// <summary>
        /// Applies a mouse-wheel step to whichever flag list is under the cursor. The result is
        /// clamped to between 0 and the content height minus the list height.
        /// </summary>
        private void HandleFlagsWindowScroll(Point pos, int wheelDelta)
        {
            var layout = GetFlagsWindowLayout();
            // A positive wheel delta, meaning wheel up, moves the list back 40 pixels, which is
            // two rows.
            var scrollDelta = wheelDelta > 0 ? -40 : 40;

            if (layout.LeftListRect.Contains(pos))
            {
                var allFlags = GetAllFlagsForDisplay();
                // Math.Max keeps the upper bound at zero when all rows fit. For example, 8 flags
                // in a 200-pixel list give 160 - 200, which becomes 0, so scroll stays at 0.
                var maxScroll = Math.Max(0, allFlags.Count * 20 - layout.LeftListRect.Height);
                _flagsWindowScrollLeft = Math.Clamp(_flagsWindowScrollLeft + scrollDelta, 0, maxScroll);
                return;
            }

            if (layout.RightListRect.Contains(pos))
            {
                var focusedCount = _focusedFlags.Count;
                var maxScroll = Math.Max(0, focusedCount * 20 - layout.RightListRect.Height);
                _flagsWindowScrollRight = Math.Clamp(_flagsWindowScrollRight + scrollDelta, 0, maxScroll);
            }
        }

        /// <summary>
        /// Sends a click to the handler for the list it falls in. A click elsewhere in the window
        /// is ignored.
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
        /// Resolves a clicked row of the all-flags list to a key. A second click on the same row
        /// within 0.3 seconds toggles that key in the focused set.
        /// </summary>
        private void HandleFlagsListClick(Point pos, FlagsWindowLayout layout, KeyboardState keyboard)
        {
            var allFlags = GetAllFlagsForDisplay();
            if (allFlags.Count == 0)
                return;

            // Converts the pointer y to a row index. The offset is pointer y minus (list top + 4)
            // plus the scroll. For example, a click 50 pixels below the list top with scroll 40
            // gives (46 + 40) / 20 = row 4.
            var row = (pos.Y - (layout.LeftListRect.Y + 4) + _flagsWindowScrollLeft) / 20;
            if (row < 0 || row >= allFlags.Count)
                return;

            var flagKey = allFlags[row].Key;

            // Double-click detection for toggling focus
            var currentTime = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
            // The double-click test compares row indexes, not keys, within a 0.3-second window.
            var isDoubleClick = row == _flagsListLastClickRow &&
                               (currentTime - _flagsListLastClickTime) < 0.3f;

            if (isDoubleClick)
            {
                // Reset timer for next double-click
                _flagsListLastClickRow = -1;
                _flagsListLastClickTime = 0f;
                if (_focusedFlags.Contains(flagKey))
                    _focusedFlags.Remove(flagKey);
                else
                    _focusedFlags.Add(flagKey);
                // Flags that the focused list changed, so the editor data needs to be persisted or
                // refreshed.
                _editorDataDirty = true;
            }
            else
            {
                // A first click only records the row and the time, with no visible effect.
                _flagsListLastClickRow = row;
                _flagsListLastClickTime = currentTime;
            }
        }

        /// <summary>
        /// Works like HandleFlagsListClick, but rows index the focused subset, and a double-click
        /// only removes the key from focus.
        /// </summary>
        private void HandleFocusedFlagsListClick(Point pos, FlagsWindowLayout layout, KeyboardState keyboard)
        {
            // Build list of focused flags for visual rows
            var allFlags = GetAllFlagsForDisplay();
            var focusedDisplayRows = new List<string>();

            // Rebuilds the focused rows in the same sorted order that DrawFocusedFlagsPane draws
            // them, so visual row N maps to the key shown on row N.
            foreach (var flag in allFlags)
            {
                if (_focusedFlags.Contains(flag.Key))
                    focusedDisplayRows.Add(flag.Key);
            }

            if (focusedDisplayRows.Count == 0)
                return;

            // Find which visual row was clicked, accounting for scroll
            var visualRow = (pos.Y - (layout.RightListRect.Y + 4) + _flagsWindowScrollRight) / 20;

            if (visualRow < 0 || visualRow >= focusedDisplayRows.Count)
                return;

            var flagKey = focusedDisplayRows[visualRow];

            // Double-click detection for removing focus
            var currentTime = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
            // Tracked separately from the left list's click state, so clicking one row in each
            // list does not count as a double-click.
            var isDoubleClick = visualRow == _focusedListLastClickRow &&
                               (currentTime - _focusedListLastClickTime) < 0.3f;

            if (isDoubleClick)
            {
                // Reset timer for next double-click
                _focusedListLastClickRow = -1;
                _focusedListLastClickTime = 0f;
                _focusedFlags.Remove(flagKey);
                _editorDataDirty = true;
            }
            else
            {
                _focusedListLastClickRow = visualRow;
                _focusedListLastClickTime = currentTime;
            }
        }

        /// <summary>
        /// Draws the outliner window: its frame and title, the scrolled and clipped entry list,
        /// lock markers, the scrollbar, the resize handle and the footer buttons. Calling it also
        /// clamps _outlinerWindow.Scroll and advances the rename caret blink timer.
        /// </summary>
        private void DrawOutliner(Room room)
        {
            if (_pixel == null)
                return;

            var window = _outlinerWindow;
            var bounds = window.Bounds;
            var titleRect = new Rectangle(bounds.X, bounds.Y, bounds.Width, 20);
            // Footer and content rectangles come from the static helpers, so drawing and any
            // hit-testing that uses them agree on positions.
            var footerRect = GetOutlinerFooterRect(window);
            var contentRect = GetOutlinerContentRect(window);
            var previousScissor = GraphicsDevice.ScissorRectangle;

            _spriteBatch.Draw(_pixel, bounds, Color.Black * 0.75f);
            _spriteBatch.Draw(_pixel, titleRect, Color.Black * 0.9f);
            _spriteBatch.Draw(_pixel, footerRect, Color.Black * 0.85f);
            DrawRectOutline(bounds, Color.White * 0.6f);
            DrawEditorText($"Outliner (room: {room.Id})", new Vector2(bounds.X + 6, bounds.Y + 2), Color.White);

            // Entries are rebuilt every frame from the expansion flags and the selection, so
            // collapsing a section changes both the count and the indexes.
            var entries = BuildOutlinerEntries(room);
            var contentHeight = entries.Count * 18;
            var maxScroll = Math.Max(0, contentHeight - contentRect.Height);
            // Clamping here pulls the scroll back when the list shrinks. For example, 30 entries
            // (540 pixels) in a 300-pixel area allow up to 240, and collapsing to 10 entries (180
            // pixels) forces the scroll to 0.
            _outlinerWindow.Scroll = Math.Clamp(_outlinerWindow.Scroll, 0, maxScroll);

            var listRect = GetOutlinerListRect(contentRect);
            var scrollRect = GetOutlinerScrollbarRect(contentRect);
            var scrollThumbRect = GetOutlinerScrollThumbRect(_outlinerWindow, contentHeight, scrollRect);

            // Rows are clipped to the content area, which includes the scrollbar strip. The saved
            // scissor is put back after the loop.
            GraphicsDevice.ScissorRectangle = contentRect;
            var y = listRect.Y - window.Scroll;
            for (var i = 0; i < entries.Count; i++)
            {
                var rowTop = y + i * 18;
                var rowRect = new Rectangle(listRect.X, rowTop, listRect.Width, 18);
                // Skips rows wholly outside the list area, so only rows that could be visible cost
                // a draw.
                if (rowRect.Bottom < listRect.Top || rowRect.Top > listRect.Bottom)
                    continue;
                var entry = entries[i];

                if (entry.IsSelected)
                {
                    _spriteBatch.Draw(_pixel, rowRect, Color.White * 0.15f);
                }

                // Each indent level moves the text right by OutlinerIndent pixels, plus a 2-pixel
                // margin.
                var textX = rowRect.X + entry.Indent * OutlinerIndent + 2;

                // Render rename text editor if this entry is being renamed (only for entities)
                if (_outlinerRenaming && _outlinerRenamingEntryIndex == i)
                {
                    DrawRectOutline(rowRect, Color.White * 0.8f);
                    DrawEditorText(_outlinerRenameText, new Vector2(textX, rowRect.Y + 2), Color.White);

                    // Draw caret
                    if (_currentGameTime != null)
                    {
                        // The blink timer only advances while a renamed row is drawn, and wraps at
                        // one second.
                        _outlinerRenameCaretBlinkTimer += (float)_currentGameTime.ElapsedGameTime.TotalSeconds;
                        if (_outlinerRenameCaretBlinkTimer >= 1f)
                        {
                            _outlinerRenameCaretBlinkTimer -= 1f;
                        }
                        // timer / 0.5 runs from 0 up to 2, so the caret shows while the timer is
                        // below 0.5 seconds and hides for the rest of each second.
                        var showCaret = (_outlinerRenameCaretBlinkTimer / 0.5f) % 2 < 1f;
                        if (showCaret && _bitmapFont != null)
                        {
                            // The caret position is capped at the text length, so a stale position
                            // past the end cannot make Substring throw.
                            var beforeCaret = _outlinerRenameText.Substring(0, Math.Min(_outlinerRenameCaretPosition, _outlinerRenameText.Length));
                            var size = _bitmapFont.MeasureText(beforeCaret, 0, 0);
                            var caretX = textX + size.Item1;
                            _spriteBatch.Draw(_pixel, new Rectangle(caretX, rowRect.Y + 2, 1, OutlinerIndent), Color.White);
                        }
                    }
                }
                else
                {
                    DrawEditorText(entry.Label, new Vector2(textX, rowRect.Y + 2), entry.Color);
                }

                // The lock state is read from whichever reference the entry carries, checked in
                // the order tile, item, animated entity, group. A header with none of these stays
                // unlocked.
                var isLocked = false;
                if (entry.Tile != null)
                {
                    isLocked = entry.Tile.Locked;
                }
                else if (entry.Item != null)
                {
                    // Items carry no lock flag here. The first entity data record with a matching
                    // Id supplies it, and no match counts as unlocked.
                    var itemData = _data.Entities.FirstOrDefault(e => e.Id == entry.Item.Id);
                    isLocked = itemData?.Locked ?? false;
                }
                else if (entry.AnimatedEntity != null)
                {
                    isLocked = entry.AnimatedEntity.Data.Locked;
                }
                else if (entry.Group != null)
                {
                    isLocked = entry.Group.Locked;
                }

                if (isLocked)
                {
                    var lockSize = 8;
                    var lockX = rowRect.Right - OutlinerScrollThumbMinHeight;
                    var lockY = rowRect.Y + 5;
                    var lockRect = new Rectangle(lockX, lockY, lockSize, lockSize);
                    _spriteBatch.Draw(_pixel, lockRect, Color.Yellow);
                    DrawRectOutline(lockRect, Color.Orange);
                }
            }
            GraphicsDevice.ScissorRectangle = previousScissor;

            // The scrollbar appears only when the rows are taller than the content area. That is
            // the same condition under which the thumb helper returns a non-empty rectangle.
            var needsScroll = contentHeight > contentRect.Height;
            if (needsScroll)
            {
                _spriteBatch.Draw(_pixel, scrollRect, Color.Black * 0.4f);
                if (scrollThumbRect != Rectangle.Empty)
                    _spriteBatch.Draw(_pixel, scrollThumbRect, Color.White * 0.6f);
            }

            var resizeRect = GetOutlinerResizeHandleRect(window);
            _spriteBatch.Draw(_pixel, resizeRect, Color.White * 0.4f);

            // Draw footer buttons
            var exportBtn = GetOutlinerExportButtonRect(footerRect);
            var importBtn = GetOutlinerImportButtonRect(footerRect);
            var clearBtn = GetOutlinerClearButtonRect(footerRect);
            DrawSmallButton(exportBtn, "Export");
            DrawSmallButton(importBtn, "Import");
            DrawSmallButton(clearBtn, "Clear");
        }

        /// <summary>
        /// The footer is a strip OutlinerFooterHeight tall along the window's bottom edge, across
        /// its full width.
        /// </summary>
        private static Rectangle GetOutlinerFooterRect(OutlinerWindow window)
        {
            return new Rectangle(window.Bounds.X, window.Bounds.Bottom - OutlinerFooterHeight, window.Bounds.Width, OutlinerFooterHeight);
        }

        /// <summary>
        /// The resize handle is a 10-pixel square inset 6 pixels from the window's bottom-right
        /// corner.
        /// </summary>
        private static Rectangle GetOutlinerResizeHandleRect(OutlinerWindow window)
        {
            var size = 10;
            var x = window.Bounds.Right - 6 - size;
            var y = window.Bounds.Bottom - 6 - size;
            return new Rectangle(x, y, size, size);
        }

        /// <summary>
        /// The content area sits below the 20-pixel title bar and above the footer, inset 6 pixels
        /// on every side. Math.Max keeps the width and height at least 1 when the window is very
        /// small.
        /// </summary>
        private static Rectangle GetOutlinerContentRect(OutlinerWindow window)
        {
            var x = window.Bounds.X + 6;
            var y = window.Bounds.Y + 20 + 6;
            var width = Math.Max(1, window.Bounds.Width - 6 * 2);
            var height = Math.Max(1, window.Bounds.Height - 20 - OutlinerFooterHeight - 6 * 2);
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Export is the leftmost footer button: 60 by 18, 6 pixels from the left, centred
        /// vertically by (footer height - 18) / 2.
        /// </summary>
        private static Rectangle GetOutlinerExportButtonRect(Rectangle footerRect)
        {
            var width = 60;
            var height = 18;
            var padding = 6;
            var x = footerRect.X + padding;
            var y = footerRect.Y + (footerRect.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Import is placed 4 pixels to the right of Export. It is derived from Export's rectangle,
        /// so moving Export moves it too.
        /// </summary>
        private static Rectangle GetOutlinerImportButtonRect(Rectangle footerRect)
        {
            var width = 60;
            var height = 18;
            var padding = 4;
            var exportBtn = GetOutlinerExportButtonRect(footerRect);
            var x = exportBtn.Right + padding;
            var y = footerRect.Y + (footerRect.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Clear is 50 pixels wide and chained 4 pixels after Import. With the footer at x = 0,
        /// Export spans 6 to 66, Import 70 to 130 and Clear 134 to 184.
        /// </summary>
        private static Rectangle GetOutlinerClearButtonRect(Rectangle footerRect)
        {
            var width = 50;
            var height = 18;
            var padding = 4;
            var importBtn = GetOutlinerImportButtonRect(footerRect);
            var x = importBtn.Right + padding;
            var y = footerRect.Y + (footerRect.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Centres the 320 by 130 dialog on the virtual resolution, not the window. That keeps it
        /// consistent with the backdrop drawn over the full virtual area.
        /// </summary>
        private Rectangle GetOutlinerClearConfirmDialogRect()
        {
            var dialogW = 320;
            var dialogH = 130;
            var x = (_vr.VirtualWidth - dialogW) / 2;
            var y = (_vr.VirtualHeight - dialogH) / 2;
            return new Rectangle(x, y, dialogW, dialogH);
        }

        /// <summary>
        /// Yes sits just left of the dialog's centre line with a 4-pixel gap, 12 pixels above the
        /// bottom. For a dialog at x = 0, Yes starts at 160 - 56 - 4 = 100.
        /// </summary>
        private Rectangle GetOutlinerClearConfirmYesRect(Rectangle dialogRect)
        {
            var w = 56;
            var h = 22;
            var x = dialogRect.X + dialogRect.Width / 2 - w - 4;
            var y = dialogRect.Bottom - h - 12;
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// No mirrors Yes on the right of the centre line, starting at 164 for a dialog at x = 0,
        /// which leaves 8 pixels between the buttons.
        /// </summary>
        private Rectangle GetOutlinerClearConfirmNoRect(Rectangle dialogRect)
        {
            var w = 56;
            var h = 22;
            var x = dialogRect.X + dialogRect.Width / 2 + 4;
            var y = dialogRect.Bottom - h - 12;
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// OK is centred horizontally and shares the bottom row with Yes and No. Only the
        /// empty-room message shows it.
        /// </summary>
        private Rectangle GetOutlinerClearConfirmOkRect(Rectangle dialogRect)
        {
            var w = 56;
            var h = 22;
            var x = dialogRect.X + (dialogRect.Width - w) / 2;
            var y = dialogRect.Bottom - h - 12;
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// A room is empty when its map has no tiles and none of its entities carry this room's id.
        /// </summary>
        private bool IsRoomEmpty(Room room)
        {
            // Check if there are no tiles or entities for this room
            if (room.Map.Tiles.Count > 0)
                return false;

            // Entities are filtered by RoomId, so entries in the collection tagged for another
            // room do not count.
            var entitiesInRoom = room.Entities.Where(e => e.RoomId == room.Id).Count() > 0;
            return !entitiesInRoom;
        }

        /// <summary>
        /// Greedy word wrap: each word joins the current line while the measured width fits in
        /// maxWidth. It returns no lines when the width is non-positive or the text is empty.
        /// </summary>
        private List<string> WrapEditorText(string text, int maxWidth)
        {
            var lines = new List<string>();
            if (maxWidth <= 0 || string.IsNullOrEmpty(text))
                return lines;

            // Splits on single spaces only, so runs of spaces yield empty words that are kept in
            // the candidate text.
            var words = text.Split(' ');
            var current = string.Empty;

            foreach (var word in words)
            {
                var candidate = string.IsNullOrEmpty(current) ? word : current + " " + word;
                if (TryMeasureEditorText(candidate, out var size) && size.X <= maxWidth)
                {
                    current = candidate;
                    continue;
                }

                // Once a word no longer fits, the line built so far is finished before the word is
                // placed.
                if (!string.IsNullOrEmpty(current))
                {
                    lines.Add(current);
                    current = string.Empty;
                }

                // A word wider than maxWidth on its own gets a line to itself, unbroken, rather
                // than being split.
                if (TryMeasureEditorText(word, out var wordSize) && wordSize.X > maxWidth)
                {
                    lines.Add(word);
                    continue;
                }

                // This branch is also reached when measuring fails, so each word then ends up on
                // its own line.
                current = word;
            }

            if (!string.IsNullOrEmpty(current))
                lines.Add(current);

            return lines;
        }

        /// <summary>
        /// Draws the clear-room dialog while it is open. It shows either the "room empty" notice
        /// with OK, or the wrapped warning with Yes and No, based on
        /// _outlinerClearRoomEmptyMessage.
        /// </summary>
        private void DrawOutlinerClearRoomConfirmDialog()
        {
            if (_pixel == null || !_outlinerClearRoomConfirmOpen)
                return;

            var dialogRect = GetOutlinerClearConfirmDialogRect();

            // Darken background
            _spriteBatch.Draw(_pixel, new Rectangle(0, 0, _vr.VirtualWidth, _vr.VirtualHeight), Color.Black * 0.6f);
            _spriteBatch.Draw(_pixel, dialogRect, Color.Black * 0.95f);
            DrawRectOutline(dialogRect, Color.White * 0.8f);

            // The text gets 10 pixels of margin on each side of the dialog.
            var textWidth = dialogRect.Width - 20;
            var textY = dialogRect.Y + 10;

            if (_outlinerClearRoomEmptyMessage)
            {
                // Show "Room empty" message
                DrawEditorText("Room empty, nothing to clear", new Vector2(dialogRect.X + 10, textY), Color.White);

                var okRect = GetOutlinerClearConfirmOkRect(dialogRect);
                DrawSmallButton(okRect, "OK");
            }
            else
            {
                // Show confirmation message
                var message = "Clear this room? This will delete all tiles, entities and items on all layers. This cannot be undone.";
                var lines = WrapEditorText(message, textWidth);
                foreach (var line in lines)
                {
                    DrawEditorText(line, new Vector2(dialogRect.X + 10, textY), Color.White);
                    textY += OutlinerIndent;
                }

                var yesRect = GetOutlinerClearConfirmYesRect(dialogRect);
                var noRect = GetOutlinerClearConfirmNoRect(dialogRect);
                DrawSmallButton(yesRect, "Yes");
                DrawSmallButton(noRect, "No");
            }
        }

        /// <summary>
        /// Handles clicks while the clear dialog is open and returns true for every fresh press, so
        /// the press does not reach controls underneath. It returns false when the dialog is closed
        /// or when this is not a new left press.
        /// </summary>
        private bool TryHandleOutlinerClearConfirmClick(Point pos, MouseState mouse)
        {
            // Only the frame where the left button changes from released to pressed counts, so
            // holding the button does not fire again.
            if (!_outlinerClearRoomConfirmOpen || mouse.LeftButton != ButtonState.Pressed || _prevMouseState.LeftButton != ButtonState.Released)
                return false;

            var dialogRect = GetOutlinerClearConfirmDialogRect();

            // In "Room empty" message mode, only OK button and outside click work
            if (_outlinerClearRoomEmptyMessage)
            {
                var okRect = GetOutlinerClearConfirmOkRect(dialogRect);
                // In notice mode, OK or any click outside the dialog closes it. A click inside but
                // off the button is swallowed.
                if (okRect.Contains(pos) || !dialogRect.Contains(pos))
                {
                    _outlinerClearRoomConfirmOpen = false;
                    _outlinerClearRoomTargetId = -1;
                    _outlinerClearRoomEmptyMessage = false;
                    return true;
                }
                return true; // Consume click but do nothing (OK mode)
            }

            // In normal confirmation mode, Yes/No/Outside work
            var yesRect = GetOutlinerClearConfirmYesRect(dialogRect);
            var noRect = GetOutlinerClearConfirmNoRect(dialogRect);

            if (yesRect.Contains(pos))
            {
                // The room is looked up again by the stored target id. If the world is missing or
                // the room no longer exists, the dialog just closes without clearing.
                if (_world != null && _world.TryGetRoom(_outlinerClearRoomTargetId, out var targetRoom))
                {
                    ClearCurrentRoom(targetRoom);
                }
                _outlinerClearRoomConfirmOpen = false;
                _outlinerClearRoomTargetId = -1;
                _outlinerClearRoomEmptyMessage = false;
                return true;
            }

            // No, or any click outside the dialog, cancels with the same reset that Yes performs.
            if (noRect.Contains(pos) || !dialogRect.Contains(pos))
            {
                _outlinerClearRoomConfirmOpen = false;
                _outlinerClearRoomTargetId = -1;
                _outlinerClearRoomEmptyMessage = false;
                return true;
            }

            return true; // Consume click even if in dialog area
        }
        /// <summary>
        /// The list area is the content width minus the 10-pixel scrollbar and a 2-pixel gap, and
        /// is always at least 1 pixel wide.
        /// </summary>
        private static Rectangle GetOutlinerListRect(Rectangle contentRect)
        {
            var width = Math.Max(1, contentRect.Width - 10 - 2);
            return new Rectangle(contentRect.X, contentRect.Y, width, contentRect.Height);
        }

        /// <summary>
        /// The scrollbar takes the rightmost 10 pixels of the content area, at full height.
        /// </summary>
        private static Rectangle GetOutlinerScrollbarRect(Rectangle contentRect)
        {
            return new Rectangle(contentRect.Right - 10, contentRect.Y, 10, contentRect.Height);
        }

        /// <summary>
        /// Sizes the thumb as the visible fraction of the content height, with
        /// OutlinerScrollThumbMinHeight as a floor. Its offset along the remaining track follows
        /// the scroll fraction, and it returns Rectangle.Empty when nothing overflows.
        /// </summary>
        private static Rectangle GetOutlinerScrollThumbRect(OutlinerWindow window, int contentHeight, Rectangle scrollRect)
        {
            if (contentHeight <= scrollRect.Height)
                return Rectangle.Empty;

            // Example: a 100-pixel track with 400 pixels of content gives a ratio of 0.25 and a
            // 25-pixel thumb, assuming the minimum is no larger.
            var ratio = (float)scrollRect.Height / contentHeight;
            var thumbHeight = Math.Max(OutlinerScrollThumbMinHeight, (int)(scrollRect.Height * ratio));
            var maxScroll = contentHeight - scrollRect.Height;
            // Continuing the example, maxScroll is 300 and travel is 75, so a scroll of 300 places
            // the thumb 75 pixels down, at the bottom. Math.Max keeps the travel at least 1.
            var maxTravel = Math.Max(1, scrollRect.Height - thumbHeight);
            var scrollRatio = maxScroll <= 0 ? 0f : (float)window.Scroll / maxScroll;
            var thumbY = scrollRect.Y + (int)MathF.Round(maxTravel * scrollRatio);
            return new Rectangle(scrollRect.X, thumbY, scrollRect.Width, thumbHeight);
        }

        /// <summary>
        /// Builds the flat, ordered entry list the outliner draws. Each layer header is always
        /// present, and its children are added only when that section is expanded.
        /// </summary>
        private List<OutlinerEntry> BuildOutlinerEntries(Room room)
        {
            var entries = new List<OutlinerEntry>();

            AddOutlinerHeader(entries, OutlinerSection.Layer1, "Far background (layer 1)", _outlinerLayer1Expanded, 0);
            if (_outlinerLayer1Expanded)
                AddOutlinerTiles(entries, room, 1, 1);

            AddOutlinerHeader(entries, OutlinerSection.Layer2, "Collision (layer 2)", _outlinerLayer2Expanded, 0);
            if (_outlinerLayer2Expanded)
                AddOutlinerTiles(entries, room, 2, 1);

            AddOutlinerHeader(entries, OutlinerSection.Layer3, "Gameplay (layer 3)", _outlinerLayer3Expanded, 0);
            // Layer 3 nests three sub-headers at indent 1, with their children at indent 2. The
            // other layers list tiles directly at indent 1.
            if (_outlinerLayer3Expanded)
            {
                AddOutlinerHeader(entries, OutlinerSection.Layer3Tiles, "Tiles", _outlinerLayer3TilesExpanded, 1);
                if (_outlinerLayer3TilesExpanded)
                    AddOutlinerTiles(entries, room, 3, 2);

                AddOutlinerHeader(entries, OutlinerSection.Layer3Items, "Items", _outlinerLayer3ItemsExpanded, 1);
                if (_outlinerLayer3ItemsExpanded)
                    AddOutlinerItems(entries, room, 2);

                AddOutlinerHeader(entries, OutlinerSection.Layer3Animations, "Animated entities", _outlinerLayer3AnimationsExpanded, 1);
                if (_outlinerLayer3AnimationsExpanded)
                    AddOutlinerAnimatedEntities(entries, room, 2);
            }

            AddOutlinerHeader(entries, OutlinerSection.Layer4, "Foreground (layer 4)", _outlinerLayer4Expanded, 0);
            if (_outlinerLayer4Expanded)
                AddOutlinerTiles(entries, room, 4, 1);

            AddOutlinerHeader(entries, OutlinerSection.Layer5, "Lighting (layer 5)", _outlinerLayer5Expanded, 0);
            if (_outlinerLayer5Expanded)
                AddOutlinerTiles(entries, room, 5, 1);

            // The Selection section appears only when more than one thing is selected, and is
            // always shown expanded. Its entries repeat objects that may already appear under
            // their layers, marked as selected.
            if (HasMultiSelection())
            {
                AddOutlinerHeader(entries, OutlinerSection.Selection, "Selection", true, 0);
                foreach (var selectedTile in _selectedTiles)
                {
                    var label = GetTileOutlinerLabel(selectedTile);
                    var color = GetOutlinerTileColor(selectedTile);
                    // Selected tiles keep their tile-specific colour, while selected items are
                    // orange and animated entities cyan.
                    entries.Add(new OutlinerEntry(OutlinerEntryKind.Tile, OutlinerSection.None, label, 1, color, true, selectedTile, null, null, null));
                }
                foreach (var selectedItem in _selectedItems)
                {
                    var label = GetItemOutlinerLabel(selectedItem);
                    entries.Add(new OutlinerEntry(OutlinerEntryKind.Item, OutlinerSection.None, label, 1, Color.Orange, true, null, selectedItem, null, null));
                }
                foreach (var selectedAnim in _selectedAnimatedEntities)
                {
                    var label = GetAnimatedEntityOutlinerLabel(selectedAnim);
                    entries.Add(new OutlinerEntry(OutlinerEntryKind.AnimatedEntity, OutlinerSection.None, label, 1, Color.Cyan, true, null, null, selectedAnim, null));
                }
            }

            return entries;
        }

        /// <summary>
        /// Adds a header row: it uses the Header kind, is white, is never selected and carries no
        /// object reference.
        /// </summary>
        private void AddOutlinerHeader(List<OutlinerEntry> entries, OutlinerSection section, string label, bool expanded, int indent)
        {
            var headerLabel = BuildOutlinerHeaderLabel(label, expanded);
            entries.Add(new OutlinerEntry(OutlinerEntryKind.Header, section, headerLabel, indent, Color.White, false, null, null, null, null));
        }

        /// <summary>
        /// Prefixes the label with "[-]" when expanded and "[+]" when collapsed, for example "[+]
        /// Tiles".
        /// </summary>
        private static string BuildOutlinerHeaderLabel(string label, bool expanded)
        {
            return $"[{(expanded ? "-" : "+")}] {label}";
        }
    }
}
