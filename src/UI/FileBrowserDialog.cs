/*
 * Modal file picker for exporting and importing rooms as JSON, drawn from a single-pixel texture
 * and a bitmap font. Open resets the selection and lists the starting directory. Update runs each
 * frame: in Save mode it turns newly pressed keys into the filename, then maps a fresh left click
 * to a list row (navigate or pick a file) or to the Cancel or confirm button, and finally keeps
 * the scroll in range. Draw paints the same layout. Both methods derive the list, input and button
 * rectangles from the shared constants and the dialogRect they receive, so they must be passed the
 * same rectangle. Close sets ResultPath to a full path, or to null when cancelled or when nothing
 * was chosen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selvador.Graphics;

namespace Selvador.UI
{
    /// <summary>
    /// Modal file browser dialog for selecting save/load paths.
    /// Supports directory navigation and file selection with filtering.
    /// </summary>
    public sealed class FileBrowserDialog
    {
        private const int ItemsPerPage = 15;
        /// <summary>
        /// Row pitch shared by hit-testing in Update and row layout in Draw.
        /// </summary>
        private const int RowHeight = 18;
        private const int DialogWidth = 500;
        private const int DialogHeight = 400;
        private const int Padding = 8;
        private const int ButtonHeight = 20;
        private const int ButtonWidth = 80;
        private const int InputHeight = 20;

        private string _currentDirectory;
        /// <summary>
        /// Holds ".." first when a parent exists, then subdirectory names in sorted order; rows of
        /// the list are indexed with directories first and files after.
        /// </summary>
        private List<string> _directories = new List<string>();
        /// <summary>
        /// File names only (no path) that match Filter, sorted.
        /// </summary>
        private List<string> _files = new List<string>();
        /// <summary>
        /// Set only by clicking a file row and cleared on every refresh; it is what an Open-mode
        /// confirm returns.
        /// </summary>
        private string _selectedFile;
        private string _filenameInput;
        /// <summary>
        /// Index into the combined directory-then-file list, not into _files.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Index of the first visible row.
        /// </summary>
        private int _scrollOffset;

        public bool IsOpen { get; private set; }
        public FileBrowserMode Mode { get; private set; }
        public string ResultPath { get; private set; }
        /// <summary>
        /// Search pattern handed to Directory.GetFiles; a change shows only at the next refresh.
        /// Save mode appends ".json" whatever the filter is.
        /// </summary>
        public string Filter { get; set; } = "*.json";

        public FileBrowserDialog()
        {
            _currentDirectory = GetDefaultDirectory();
            _filenameInput = string.Empty;
            _selectedFile = string.Empty;
        }

        /// <summary>
        /// Gets the default directory – first trying "<see cref="AppContext.BaseDirectory"/>/Data", falling back to the 
        /// executable's root directory (where the executable is located) if it doesn't exist.
        /// </summary>
        private static string GetDefaultDirectory()
        {
            string exeDir = AppContext.BaseDirectory;
            string dataDir = Path.Combine(exeDir, "Data");

            // Try Data folder first
            if (Directory.Exists(dataDir))
            {
                return dataDir;
            }

            // Fall back to executable root
            return exeDir;
        }

        /// <summary>
        /// Opens the dialog in the specified mode.
        /// </summary>
        public void Open(FileBrowserMode mode, string initialDirectory = null, string defaultFilename = null)
        {
            Mode = mode;
            IsOpen = true;
            // Cleared so that a result from a previous session is not read as this one.
            ResultPath = null;
            _selectedIndex = 0;
            _scrollOffset = 0;
            _selectedFile = string.Empty;

            // A missing or nonexistent directory quietly falls back to the default.
            if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
            {
                _currentDirectory = initialDirectory;
            }
            else
            {
                _currentDirectory = GetDefaultDirectory();
            }

            _filenameInput = defaultFilename ?? string.Empty;

            // Lists the directory and resets selection and scroll a second time.
            RefreshDirectory();
        }

        /// <summary>
        /// Closes the dialog. If confirmed is true, the current selection/filename is captured as ResultPath.
        /// </summary>
        public void Close(bool confirmed = false)
        {
            IsOpen = false;

            // Save mode: a blank or whitespace-only name gives null, but the dialog still closes.
            if (confirmed && Mode == FileBrowserMode.Save)
            {
                if (string.IsNullOrWhiteSpace(_filenameInput))
                {
                    ResultPath = null;
                    return;
                }

                string filename = _filenameInput;
                // The check ignores case: "room1" becomes "room1.json", while "Room.JSON" is kept
                // as it is.
                if (!filename.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    filename += ".json";
                }

                ResultPath = Path.Combine(_currentDirectory, filename);
            }
            else if (confirmed && Mode == FileBrowserMode.Open)
            {
                // Open mode needs a clicked file; because every refresh clears _selectedFile,
                // moving to another folder after picking a file means picking again.
                if (!string.IsNullOrEmpty(_selectedFile))
                {
                    ResultPath = Path.Combine(_currentDirectory, _selectedFile);
                }
                else
                {
                    ResultPath = null;
                }
            }
            else
            {
                ResultPath = null;
            }
        }

        private void RefreshDirectory()
        {
            // Cleared before the try, so a file-system error leaves either an empty list or
            // whatever entries were added before it.
            _directories.Clear();
            _files.Clear();

            try
            {
                // Add parent directory option
                if (!string.IsNullOrEmpty(_currentDirectory))
                {
                    // ".." is offered only when a parent exists, so a root directory has no up
                    // entry.
                    var parent = Directory.GetParent(_currentDirectory);
                    if (parent != null && parent.Exists)
                    {
                        _directories.Add("..");
                    }
                }

                // Add subdirectories
                if (Directory.Exists(_currentDirectory))
                {
                    // Full paths are cut to bare names and sorted with the default string
                    // comparer.
                    var subDirs = Directory.GetDirectories(_currentDirectory)
                        .Select(Path.GetFileName)
                        .Where(d => d != null)
                        .OrderBy(d => d);
                    _directories.AddRange(subDirs);

                    // Add files matching filter
                    var files = Directory.GetFiles(_currentDirectory, Filter)
                        .Select(Path.GetFileName)
                        .Where(f => f != null)
                        .OrderBy(f => f);
                    _files.AddRange(files);
                }
            }
            catch
            {
                // Ignore file system errors for robustness
            }

            // Old indices refer to the previous listing, so selection and scroll start over.
            _selectedFile = string.Empty;
            _selectedIndex = 0;
            _scrollOffset = 0;
        }

        /// <summary>
        /// Updates the dialog state with input.
        /// </summary>
        public void Update(KeyboardState keyboard, KeyboardState prevKeyboard, MouseState mouse, MouseState prevMouse, Point mousePos, Rectangle dialogRect)
        {
            if (!IsOpen) return;

            // Handle keyboard input for filename
            if (Mode == FileBrowserMode.Save)
            {
                // GetPressedKeys lists every key held; the check against the previous frame keeps
                // only new presses, so holding a key types it once.
                foreach (Keys key in keyboard.GetPressedKeys())
                {
                    if (prevKeyboard.IsKeyDown(key)) continue;

                    if (key == Keys.Back && _filenameInput.Length > 0)
                    {
                        _filenameInput = _filenameInput.Substring(0, _filenameInput.Length - 1);
                    }
                    else if (key >= Keys.A && key <= Keys.Z)
                    {
                        // Letters are always lower case because Shift is not consulted: Keys.A
                        // gives "a".
                        _filenameInput += key.ToString().ToLower();
                    }
                    else if (key >= Keys.D0 && key <= Keys.D9)
                    {
                        // Top-row digits map by offset: Keys.D3 − Keys.D0 = 3, giving '3'. Numpad
                        // keys are not matched.
                        _filenameInput += ((char)('0' + (key - Keys.D0))).ToString();
                    }
                    else if (key == Keys.Space)
                    {
                        _filenameInput += " ";
                    }
                    else if (key == Keys.OemMinus)
                    {
                        _filenameInput += "-";
                    }
                    else if (key == Keys.OemPeriod)
                    {
                        _filenameInput += ".";
                    }
                    else if (key == Keys.OemTilde)
                    {
                        // The tilde key is mapped to an underscore.
                        _filenameInput += "_";
                    }
                }
            }

            // Handle mouse clicks
            int totalItems = _directories.Count + _files.Count;
            // The list starts 40 pixels below the top padding, leaving room for the title row and
            // the directory row.
            int contentY = dialogRect.Y + Padding + 40; // After title + directory display
            // For a 400-pixel-tall dialogRect this is 400 − 24 − 20 − 20 − 40 = 296, which gives
            // 16 full rows. The list then ends 56 pixels above the dialog bottom, exactly where
            // the input box starts, so a click cannot hit both the list and a button.
            int contentHeight = dialogRect.Height - Padding * 3 - ButtonHeight - InputHeight - 40;

            // Clicks on list items
            if (mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released)
            {
                // Check if click is in list area
                Rectangle listRect = new Rectangle(
                    dialogRect.X + Padding,
                    contentY,
                    dialogRect.Width - Padding * 2,
                    contentHeight
                );

                if (listRect.Contains(mousePos))
                {
                    // Example: a click 40 pixels below the list top with _scrollOffset 3 falls in
                    // row 2, which is item 5.
                    int clickedIndex = (mousePos.Y - listRect.Y) / RowHeight + _scrollOffset;
                    // The row test rejects the partial strip under the last full row: with a
                    // height of 296, a click at offset 290 is row 16, which is not below 16.
                    if (clickedIndex >= 0 && clickedIndex < totalItems && (mousePos.Y - listRect.Y) / RowHeight < contentHeight / RowHeight)
                    {
                        _selectedIndex = clickedIndex;

                        // Handle selection
                        if (clickedIndex < _directories.Count)
                        {
                            // Directory selected
                            string selectedDir = _directories[clickedIndex];
                            if (selectedDir == "..")
                            {
                                // The trailing separator is trimmed because GetParent of a path
                                // ending in one returns that same directory, not its parent.
                                var parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(_currentDirectory));
                                if (parent != null && parent.Exists)
                                {
                                    _currentDirectory = parent.FullName;
                                    RefreshDirectory();
                                }
                            }
                            else
                            {
                                // The subfolder is entered without checking that it still exists;
                                // if it is gone, the refresh lists nothing.
                                _currentDirectory = Path.Combine(_currentDirectory, selectedDir);
                                RefreshDirectory();
                            }
                        }
                        else
                        {
                            // File selected
                            int fileIndex = clickedIndex - _directories.Count;
                            if (fileIndex >= 0 && fileIndex < _files.Count)
                            {
                                _selectedFile = _files[fileIndex];
                                if (Mode == FileBrowserMode.Save)
                                {
                                    // In Save mode, clicking a file copies its name without
                                    // extension into the input, so confirming writes to that file
                                    // again with ".json" re-added.
                                    _filenameInput = Path.GetFileNameWithoutExtension(_selectedFile);
                                }
                            }
                        }
                    }
                }

                // Check button clicks
                int buttonY = dialogRect.Bottom - Padding - ButtonHeight;

                Rectangle cancelBtn = new Rectangle(
                    dialogRect.Right - Padding - ButtonWidth,
                    buttonY,
                    ButtonWidth,
                    ButtonHeight
                );

                Rectangle confirmBtn = new Rectangle(
                    cancelBtn.Left - Padding - ButtonWidth,
                    buttonY,
                    ButtonWidth,
                    ButtonHeight
                );

                if (cancelBtn.Contains(mousePos))
                {
                    Close(false);
                }
                else if (confirmBtn.Contains(mousePos))
                {
                    // Close(true) may still give a null ResultPath, for example an empty filename
                    // in Save mode; the rest of Update still runs after closing.
                    Close(true);
                }
            }

            // Calculate maximum scroll offset and clamp scroll position
            int visibleRows = contentHeight / RowHeight;
            // Math.Max keeps the upper bound at zero or more, so the clamp below always has max ≥
            // min.
            int maxScroll = Math.Max(0, totalItems - visibleRows);

            // Adjust scroll when selected index goes off screen
            if (_selectedIndex < _scrollOffset)
            {
                _scrollOffset = _selectedIndex;
            }
            // Example: 20 items, 16 visible rows, offset 0 and selection 17 give an offset of 2,
            // which is within the maximum of 4.
            if (_selectedIndex >= _scrollOffset + visibleRows)
            {
                _scrollOffset = _selectedIndex - visibleRows + 1;
            }

            // Clamp scroll offset to valid range
            _scrollOffset = Math.Clamp(_scrollOffset, 0, maxScroll);
        }

        /// <summary>
        /// Draws the dialog.
        /// </summary>
        public void Draw(
            SpriteBatch spriteBatch,
            Texture2D pixel,
            Rectangle dialogRect,
            BitmapFont font
            )
        {
            if (!IsOpen) return;

            // Draw background
            spriteBatch.Draw(pixel, dialogRect, Color.Black * 0.9f);
            DrawRectOutline(spriteBatch, pixel, dialogRect, Color.White * 0.8f);

            // Draw title
            string title = Mode == FileBrowserMode.Save ? "Export Room" : "Import Room";
            // Arguments after the colour are passed as zeros with a black colour; every text call
            // in this class uses the same pattern.
            font.DrawString(spriteBatch, title, dialogRect.X + Padding, dialogRect.Y + Padding, Color.White, 0, 0, Color.Black, 0);


            // Draw current directory
            string dirDisplay = _currentDirectory;
            // Long paths keep their last 57 characters behind "...", for 60 characters in total,
            // so the end of the path stays visible.
            if (dirDisplay.Length > 60)
            {
                dirDisplay = "..." + dirDisplay.Substring(dirDisplay.Length - 57);
            }
            font.DrawString(spriteBatch, dirDisplay, dialogRect.X + Padding, dialogRect.Y + Padding + RowHeight, Color.LightGray, 0, 0, Color.Black, 0);

            // Draw list area

            int contentY = dialogRect.Y + Padding + 40;
            int contentHeight = dialogRect.Height - Padding * 3 - ButtonHeight - InputHeight - 40;

            Rectangle listRect = new Rectangle(
                dialogRect.X + Padding,
                contentY,
                dialogRect.Width - Padding * 2,
                contentHeight
            );

            spriteBatch.Draw(pixel, listRect, Color.Black * 0.5f);
            DrawRectOutline(spriteBatch, pixel, listRect, Color.White * 0.4f);

            // Draw items
            int totalItems = _directories.Count + _files.Count;
            int visibleRows = contentHeight / RowHeight;

            // Draws at most visibleRows items from the scroll offset, stopping early when the list
            // is shorter.
            for (int i = _scrollOffset; i < Math.Min(_scrollOffset + visibleRows, totalItems); i++)
            {
                int itemY = contentY + (i - _scrollOffset) * RowHeight;
                Rectangle itemRect = new Rectangle(listRect.X + 2, itemY, listRect.Width - 4, RowHeight - 1);

                // The highlight shows only when the selected index is inside the visible window.
                if (i == _selectedIndex)
                {
                    spriteBatch.Draw(pixel, itemRect, Color.White * 0.2f);
                }

                // Draw item text
                string itemText;
                Color itemColor;

                // Directory rows, ".." included, are tagged "[DIR] " and shown in cyan so they
                // stand apart from files.
                if (i < _directories.Count)
                {
                    itemText = "[DIR] " + _directories[i];
                    itemColor = Color.Cyan;
                }
                else
                {
                    itemText = _files[i - _directories.Count];
                    itemColor = Color.White;
                }

                font.DrawString(spriteBatch, itemText, itemRect.X + 4, itemRect.Y + 2, itemColor, 0, 0, Color.Black, 0);
            }

            // Draw filename input for Save mode
            if (Mode == FileBrowserMode.Save)
            {
                // The input box sits one padding above the buttons, directly under the list area.
                int inputY = dialogRect.Bottom - Padding - ButtonHeight - InputHeight - Padding;

                Rectangle inputRect = new Rectangle(
                    dialogRect.X + Padding,
                    inputY,
                    dialogRect.Width - Padding * 2,
                    InputHeight
                );

                spriteBatch.Draw(pixel, inputRect, Color.Black * 0.7f);
                DrawRectOutline(spriteBatch, pixel, inputRect, Color.White * 0.6f);

                // Draw input text with cursor
                string displayText = "Filename: " + _filenameInput + "_";
                font.DrawString(spriteBatch, displayText, inputRect.X + 4, inputRect.Y + 2, Color.White, 0, 0, Color.Black, 0);
            }

            // Draw buttons
            int buttonY = dialogRect.Bottom - Padding - ButtonHeight;

            Rectangle cancelBtn = new Rectangle(
                dialogRect.Right - Padding - ButtonWidth,
                buttonY,
                ButtonWidth,
                ButtonHeight
            );

            Rectangle confirmBtn = new Rectangle(
                cancelBtn.Left - Padding - ButtonWidth,
                buttonY,
                ButtonWidth,
                ButtonHeight
            );

            DrawButton(spriteBatch, pixel, font, cancelBtn, "Cancel", Color.Gray);
            DrawButton(spriteBatch, pixel, font, confirmBtn, Mode == FileBrowserMode.Save ? "Save" : "Open", Color.White);
        }

        /// <summary>
        /// Draws the edges as four 1-pixel strips lying inside the rectangle, so the outline does
        /// not grow its bounds.
        /// </summary>
        private static void DrawRectOutline(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, Color color)
        {
            spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            spriteBatch.Draw(pixel, new Rectangle(rect.X + rect.Width - 1, rect.Y, 1, rect.Height), color);
        }

        private static void DrawButton(SpriteBatch spriteBatch, Texture2D pixel, BitmapFont font, Rectangle rect, string label, Color color)
        {
            spriteBatch.Draw(pixel, rect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, pixel, rect, color * 0.6f);

            // The first two values of the measurement are used as the label's width and height.
            // Example: a 36-pixel-wide label in an 80-pixel button starts 22 pixels in.
            var (w, h, _) = font.MeasureText(label, 0, 0);
            int textX = rect.X + (rect.Width - w) / 2;
            int textY = rect.Y + (rect.Height - h) / 2;
            font.DrawString(spriteBatch, label, textX, textY, color, 0, 0, Color.Black, 0);
        }
    }
}
