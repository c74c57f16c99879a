/*
 * Handles mouse interaction and layout for the editor's floating windows. It covers clicks inside
 * the General Settings panel (numeric field focus, post-process toggles and a room title color
 * picker), dragging of tool windows walked through the shared z-order list, restoring a saved
 * layout from _editorData, and the geometry of the toolbar dropdowns. Clicks write to
 * _data.Settings, PostProcessRenderer's static flags or _editorData and save at once through
 * SaveGameData or EditorDataSaver, while drag moves only set _editorDataDirty. Dropdown rectangles
 * are recomputed on every call, each button placed 8 pixels right of the previous one, starting
 * from the Tiles button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.Level;
using Selvador.Video;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Returns false only when the click lies outside the General Settings panel. Any click
        /// inside it returns true, even one that hits no control, so a panel click is always
        /// consumed. Controls are tested in a fixed order: cloud arrows, the six numeric fields,
        /// commit of a pending edit, the checkboxes, the color swatch, then the open color picker.
        /// </summary>
        private bool TryHandleGeneralSettingsClick(Point pos)
        {
            Rectangle panel = GetGeneralSettingsPanelRect();
            if (!panel.Contains(pos))
                return false;
            // Raises the panel before any control is tested, so even a click on empty panel space
            // brings it to the front.
            BringWindowToFront(EditorWindowKind.GeneralSettings);

            Rectangle prevRect = GetGeneralSettingsCloudPrevRect(panel);
            if (prevRect.Contains(pos))
                return AdjustCloudTilesheet(-1);
            Rectangle nextRect = GetGeneralSettingsCloudNextRect(panel);
            if (nextRect.Contains(pos))
                return AdjustCloudTilesheet(1);

            Rectangle mapWidthRect = GetGeneralSettingsMapWidthRect(panel);
            if (mapWidthRect.Contains(pos))
            {
                // The six numeric fields are mutually exclusive: focusing one clears the other
                // five edit flags, so at most one field receives typed text.
                _mapWidthEditing = true;
                _mapHeightEditing = false;
                _startRoomIdEditing = false;
                _startXEditing = false;
                _startYEditing = false;
                _screenChangeFadeEditing = false;
                // The edit buffer is seeded from the stored setting and the caret is put at its
                // end, so typing appends to the current value.
                _mapWidthText = _data.Settings.MapWidth.ToString();
                _mapWidthCaretPosition = _mapWidthText.Length;
                return true;
            }
            Rectangle mapHeightRect = GetGeneralSettingsMapHeightRect(panel);
            if (mapHeightRect.Contains(pos))
            {
                _mapHeightEditing = true;
                _mapWidthEditing = false;
                _startRoomIdEditing = false;
                _startXEditing = false;
                _startYEditing = false;
                _screenChangeFadeEditing = false;
                _mapHeightText = _data.Settings.MapHeight.ToString();
                _mapHeightCaretPosition = _mapHeightText.Length;
                return true;
            }
            Rectangle startRoomIdRect = GetGeneralSettingsStartRoomIdRect(panel);
            if (startRoomIdRect.Contains(pos))
            {
                _startRoomIdEditing = true;
                _mapWidthEditing = false;
                _mapHeightEditing = false;
                _startXEditing = false;
                _startYEditing = false;
                _screenChangeFadeEditing = false;
                _startRoomIdText = _data.Settings.StartRoomId.ToString();
                _startRoomIdCaretPosition = _startRoomIdText.Length;
                return true;
            }
            Rectangle startXRect = GetGeneralSettingsStartXRect(panel);
            if (startXRect.Contains(pos))
            {
                _startXEditing = true;
                _mapWidthEditing = false;
                _mapHeightEditing = false;
                _startRoomIdEditing = false;
                _startYEditing = false;
                _screenChangeFadeEditing = false;
                _startXText = _data.Settings.StartX.ToString();
                _startXCaretPosition = _startXText.Length;
                return true;
            }
            Rectangle startYRect = GetGeneralSettingsStartYRect(panel);
            if (startYRect.Contains(pos))
            {
                _startYEditing = true;
                _mapWidthEditing = false;
                _mapHeightEditing = false;
                _startRoomIdEditing = false;
                _startXEditing = false;
                _screenChangeFadeEditing = false;
                _startYText = _data.Settings.StartY.ToString();
                _startYCaretPosition = _startYText.Length;
                return true;
            }
            Rectangle screenChangeFadeRect = GetGeneralSettingsScreenChangeFadeRect(panel);
            if (screenChangeFadeRect.Contains(pos))
            {
                _screenChangeFadeEditing = true;
                _mapWidthEditing = false;
                _mapHeightEditing = false;
                _startRoomIdEditing = false;
                _startXEditing = false;
                _startYEditing = false;
                // The displayed fade is clamped to 0..1000 ms. A stored 1500 is shown as 1000, and
                // a stored -20 is shown as 0.
                int currentFade = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
                _screenChangeFadeText = currentFade.ToString();
                _screenChangeFadeCaretPosition = _screenChangeFadeText.Length;
                return true;
            }
            // This runs when the click hit none of the numeric fields while one was being edited.
            // Only the fade field is parsed and saved on this path; the other five flags are just
            // cleared.
            if (_mapWidthEditing || _mapHeightEditing || _startRoomIdEditing || _startXEditing || _startYEditing || _screenChangeFadeEditing)
            {
                _mapWidthEditing = false;
                _mapHeightEditing = false;
                _startRoomIdEditing = false;
                _startXEditing = false;
                _startYEditing = false;
                // This test must run before _screenChangeFadeEditing is cleared below. Text that
                // does not parse as an integer is dropped without saving, and a parsed value is
                // clamped, so "2500" is stored as 1000.
                if (_screenChangeFadeEditing && int.TryParse(_screenChangeFadeText.Trim(), out int value))
                {
                    _data.Settings.ScreenChangeFadeMs = Math.Clamp(value, 0, 1000);
                    SaveGameData();
                }
                _screenChangeFadeEditing = false;
            }

            // Checkbox rows are addressed by index 0..5. Checking them comes after the commit
            // above, so toggling a box also ends any field edit.
            Rectangle filterRect = GetGeneralSettingsCheckboxRect(panel, 0);
            if (filterRect.Contains(pos))
            {
                // The static renderer flag is flipped first and then copied into the persisted
                // settings, so the live effect and the saved value stay equal.
                PostProcessRenderer.UseGreenMonitor = !PostProcessRenderer.UseGreenMonitor;
                _data.Settings.UseGreenMonitor = PostProcessRenderer.UseGreenMonitor;
                SaveGameData();
                return true;
            }
            Rectangle scaleRect = GetGeneralSettingsCheckboxRect(panel, 1);
            if (scaleRect.Contains(pos))
            {
                PostProcessRenderer.UseScale2x = !PostProcessRenderer.UseScale2x;
                _data.Settings.UseScale2x = PostProcessRenderer.UseScale2x;
                SaveGameData();
                return true;
            }
            Rectangle crtRect = GetGeneralSettingsCheckboxRect(panel, 2);
            if (crtRect.Contains(pos))
            {
                PostProcessRenderer.UseCrt = !PostProcessRenderer.UseCrt;
                _data.Settings.UseCrt = PostProcessRenderer.UseCrt;
                SaveGameData();
                return true;
            }
            Rectangle phosphorRect = GetGeneralSettingsCheckboxRect(panel, 3);
            if (phosphorRect.Contains(pos))
            {
                PostProcessRenderer.UsePhosphor = !PostProcessRenderer.UsePhosphor;
                _data.Settings.UsePhosphor = PostProcessRenderer.UsePhosphor;
                SaveGameData();
                return true;
            }
            Rectangle vhsRect = GetGeneralSettingsCheckboxRect(panel, 4);
            if (vhsRect.Contains(pos))
            {
                PostProcessRenderer.UseVhs = !PostProcessRenderer.UseVhs;
                _data.Settings.UseVhs = PostProcessRenderer.UseVhs;
                SaveGameData();
                return true;
            }
            Rectangle seymourRect = GetGeneralSettingsCheckboxRect(panel, 5);
            if (seymourRect.Contains(pos))
            {
                // This toggle is an editor preference, so it goes to Data/editor.json rather than
                // through SaveGameData.
                _editorData.ShowSeymourLocation = !_editorData.ShowSeymourLocation;
                EditorDataSaver.SaveToFile(_editorData, "Data/editor.json");
                return true;
            }

            // Room title color picker
            Rectangle roomColorSwatchRect = GetGeneralSettingsRoomTitleColorSwatchRect(panel);
            if (roomColorSwatchRect.Contains(pos))
            {
                // Opening the picker copies the current room title color into the hex buffer. Hex
                // editing starts off, so typing needs a second click on the hex box.
                _generalSettingsRoomTitleColorPickerOpen = true;
                _generalSettingsRoomTitleColorHexText = EditorColorToHexString(GetEditorRoomTitleColor());
                _generalSettingsRoomTitleColorHexCaret = _generalSettingsRoomTitleColorHexText.Length;
                _generalSettingsRoomTitleColorHexEditing = false;
                return true;
            }
            // Reached only when the click missed the swatch and everything above it.
            if (_generalSettingsRoomTitleColorPickerOpen)
            {
                Rectangle pickerRect = GetGeneralSettingsRoomTitleColorPickerRect();
                // Any click outside the picker rectangle commits the hex text, saves it and closes
                // the picker. Clicking away is the only path shown here that applies picker edits.
                if (!pickerRect.Contains(pos))
                {
                    // Close and apply on outside click
                    ApplyGeneralSettingsRoomTitleColorPicker();
                    _generalSettingsRoomTitleColorPickerOpen = false;
                    _generalSettingsRoomTitleColorHexEditing = false;
                    return true;
                }

                // Picker hit areas are laid out by hand. Taking pickerRect at (X, Y): the label
                // row ends at Y+24, the hex box is at (X+38, Y+24) and 80 wide, and the R, G and B
                // arrow pairs start at Y+40, Y+56 and Y+72.
                int pickerPadding = 8;
                int py = pickerRect.Y + 6;
                int rowHeight = 18 + 0;
                int arrowSize = 18;
                int cellHeight = OutlinerIndent;

                int px = pickerRect.X + pickerPadding;
                py += rowHeight; // Label row

                // Clicking the hex box turns on text editing with the caret at the end of the
                // buffer.
                Rectangle hexRect = new Rectangle(px + 30, py, 80, OutlinerScrollThumbMinHeight);
                if (hexRect.Contains(pos))
                {
                    _generalSettingsRoomTitleColorHexEditing = true;
                    _generalSettingsRoomTitleColorHexCaret = _generalSettingsRoomTitleColorHexText.Length;
                    return true;
                }
                py += rowHeight;

                // R channel row
                Rectangle rDec = new Rectangle(px + 28, py - 2, arrowSize, cellHeight);
                Rectangle rInc = new Rectangle(px + 48, py - 2, arrowSize, cellHeight);
                if (rDec.Contains(pos)) { AdjustGeneralSettingsRoomTitleColorChannel(0, -1); return true; }
                if (rInc.Contains(pos)) { AdjustGeneralSettingsRoomTitleColorChannel(0, 1); return true; }
                py += rowHeight;

                // G channel row
                Rectangle gDec = new Rectangle(px + 28, py - 2, arrowSize, cellHeight);
                Rectangle gInc = new Rectangle(px + 48, py - 2, arrowSize, cellHeight);
                if (gDec.Contains(pos)) { AdjustGeneralSettingsRoomTitleColorChannel(1, -1); return true; }
                if (gInc.Contains(pos)) { AdjustGeneralSettingsRoomTitleColorChannel(1, 1); return true; }
                py += rowHeight;

                // B channel row
                Rectangle bDec = new Rectangle(px + 28, py - 2, arrowSize, cellHeight);
                Rectangle bInc = new Rectangle(px + 48, py - 2, arrowSize, cellHeight);
                if (bDec.Contains(pos)) { AdjustGeneralSettingsRoomTitleColorChannel(2, -1); return true; }
                if (bInc.Contains(pos)) { AdjustGeneralSettingsRoomTitleColorChannel(2, 1); return true; }

                // Clicks inside the picker that miss every control are still consumed, so the
                // picker stays open.
                return true; // Consume click inside picker
            }

            return true;
        }

        /// <summary>
        /// Apply the picker hex value to the editor data and save.
        /// </summary>
        private void ApplyGeneralSettingsRoomTitleColorPicker()
        {
            // If the hex text does not parse, the current room title color is used instead. The
            // value is normalised through EditorColorToHexString, prefixed with "#" and written to
            // Data/editor.json.
            var c = ParseEditorColorString(_generalSettingsRoomTitleColorHexText, GetEditorRoomTitleColor());
            _editorData.RoomTitleColor = "#" + EditorColorToHexString(c);
            EditorDataSaver.SaveToFile(_editorData, "Data/editor.json");
        }

        /// <summary>
        /// Steps one channel of the color in the hex buffer by delta. Channel 0 is red, 1 is green,
        /// and any other value is blue. The result is clamped to 0..255, so red 255 plus 1 stays
        /// 255. Only the buffer changes; nothing is saved until the picker closes.
        /// </summary>
        private void AdjustGeneralSettingsRoomTitleColorChannel(int channel, int delta)
        {
            var c = ParseEditorColorString(_generalSettingsRoomTitleColorHexText, GetEditorRoomTitleColor());
            int r = c.R, g = c.G, b = c.B;
            if (channel == 0) r = Math.Clamp(r + delta, 0, 255);
            else if (channel == 1) g = Math.Clamp(g + delta, 0, 255);
            else b = Math.Clamp(b + delta, 0, 255);
            _generalSettingsRoomTitleColorHexText = EditorColorToHexString(new Color(r, g, b));
            // Stepping a channel rewrites the whole buffer, so hex text editing is turned off to
            // keep the caret from pointing into replaced text.
            _generalSettingsRoomTitleColorHexEditing = false;
        }

        /// <summary>
        /// Copies saved editor preferences into live fields. Saved values that are out of range
        /// leave the current value in place: a size of zero or less, or a negative panel
        /// coordinate.
        /// </summary>
        private void ApplyEditorData()
        {
            // Names with no loaded sprite are dropped first, then duplicates are removed ignoring
            // case. ["Tree", "tree", "Gone"] becomes ["Tree"] when "Gone" is not in _spriteLookup.
            _quickPaletteSprites = _editorData.QuickPaletteSprites
                .Where(name => _spriteLookup.ContainsKey(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A negative saved scroll becomes 0. The upper bound is applied by
            // ClampQuickPaletteScroll at the end, once the filtered list length is known.
            _quickPaletteScroll = Math.Max(0, _editorData.QuickPaletteScroll);
            if (_editorData.QuickPaletteWidth > 0 && _editorData.QuickPaletteHeight > 0)
            {
                _quickPaletteBounds = new Rectangle(
                    _editorData.QuickPaletteX,
                    _editorData.QuickPaletteY,
                    _editorData.QuickPaletteWidth,
                    _editorData.QuickPaletteHeight);
            }
            if (_editorData.TileInfoPanelX >= 0 && _editorData.TileInfoPanelY >= 0)
            {
                _tileInfoPanelX = _editorData.TileInfoPanelX;
                _tileInfoPanelY = _editorData.TileInfoPanelY;
            }
            if (_editorData.GeneralSettingsPanelX >= 0 && _editorData.GeneralSettingsPanelY >= 0)
            {
                _generalSettingsPanelX = _editorData.GeneralSettingsPanelX;
                _generalSettingsPanelY = _editorData.GeneralSettingsPanelY;
            }

            // The selection is reset before the lookup, so a saved name that was filtered out or
            // is blank leaves nothing selected.
            _quickPaletteSelectedIndex = -1;
            if (!string.IsNullOrWhiteSpace(_editorData.QuickPaletteSelected))
            {
                int idx = _quickPaletteSprites.FindIndex(s => s.Equals(_editorData.QuickPaletteSelected, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    _quickPaletteSelectedIndex = idx;
                    // The saved palette selection becomes the editor sprite only when no sprite is
                    // selected yet, so an existing choice is not overridden.
                    if (_editorSelectedSprite == null && _spriteLookup.TryGetValue(_quickPaletteSprites[idx], out var sprite))
                        SetEditorSelectedSprite(sprite);
                }
            }
            ClampQuickPaletteScroll();
        }

        /// <summary>
        /// Moves each tool window that exists to its saved position while keeping its current width
        /// and height. A window is moved only when both saved coordinates are non-negative.
        /// </summary>
        private void ApplyEditorWindowPositions()
        {
            if (_animatedEntityEditor != null &&
                _editorData.AnimatedEntityEditorX >= 0 &&
                _editorData.AnimatedEntityEditorY >= 0)
            {
                var bounds = _animatedEntityEditor.Bounds;
                _animatedEntityEditor.Bounds = new Rectangle(
                    _editorData.AnimatedEntityEditorX,
                    _editorData.AnimatedEntityEditorY,
                    bounds.Width,
                    bounds.Height);
            }
            if (_triggerEditor != null &&
                _editorData.TriggerEditorX >= 0 &&
                _editorData.TriggerEditorY >= 0)
            {
                var tBounds = _triggerEditor.Bounds;
                _triggerEditor.Bounds = new Rectangle(
                    _editorData.TriggerEditorX,
                    _editorData.TriggerEditorY,
                    tBounds.Width,
                    tBounds.Height);
            }
            if (_weatherEditor != null &&
                _editorData.WeatherEditorX >= 0 &&
                _editorData.WeatherEditorY >= 0)
            {
                var wBounds = _weatherEditor.Bounds;
                _weatherEditor.Bounds = new Rectangle(
                    _editorData.WeatherEditorX,
                    _editorData.WeatherEditorY,
                    wBounds.Width,
                    wBounds.Height);
            }
            if (_characterEditor != null &&
                _editorData.CharacterEditorX >= 0 &&
                _editorData.CharacterEditorY >= 0)
            {
                var cBounds = _characterEditor.Bounds;
                _characterEditor.Bounds = new Rectangle(
                    _editorData.CharacterEditorX,
                    _editorData.CharacterEditorY,
                    cBounds.Width,
                    cBounds.Height);
            }
            if (_dialogueEditor != null &&
                _editorData.DialogueEditorX >= 0 &&
                _editorData.DialogueEditorY >= 0)
            {
                var dBounds = _dialogueEditor.Bounds;
                _dialogueEditor.Bounds = new Rectangle(
                    _editorData.DialogueEditorX,
                    _editorData.DialogueEditorY,
                    dBounds.Width,
                    dBounds.Height);
            }
            if (_presenterEditor != null &&
                _editorData.PresenterEditorX >= 0 &&
                _editorData.PresenterEditorY >= 0)
            {
                var prBounds = _presenterEditor.Bounds;
                _presenterEditor.Bounds = new Rectangle(
                    _editorData.PresenterEditorX,
                    _editorData.PresenterEditorY,
                    prBounds.Width,
                    prBounds.Height);
            }
            // The stored back buffer size is updated whenever both saved dimensions are positive.
            // The graphics device is resized only when _graphics exists.
            if (_editorData.EditorWindowWidth > 0 && _editorData.EditorWindowHeight > 0)
            {
                _editorBackBufferWidth = _editorData.EditorWindowWidth;
                _editorBackBufferHeight = _editorData.EditorWindowHeight;
                if (_graphics != null)
                {
                    _graphics.PreferredBackBufferWidth = _editorBackBufferWidth;
                    _graphics.PreferredBackBufferHeight = _editorBackBufferHeight;
                    _graphics.ApplyChanges();
                }
            }
        }

        /// <summary>
        /// Compares the lists element by element in order, ignoring case. ["Tree", "rock"] equals
        /// ["tree", "Rock"], but ["a", "b"] does not equal ["b", "a"].
        /// </summary>
        private static bool AreSpriteListsEqual(List<string> a, List<string> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!a[i].Equals(b[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gives each visible window a chance to start or continue a drag. The loop walks
        /// _windowZOrder from the end backward, and the first window that claims the mouse is
        /// raised and ends the call with true. Returns false when no window claims the mouse.
        /// </summary>
        private bool UpdateEditorWindowDrag(Point pos, MouseState mouse, MouseState prevMouse)
        {
            // The press is counted only on the frame where the left button goes from released to
            // pressed; holding the button keeps this false.
            bool justPressed = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;
            for (int i = _windowZOrder.Count - 1; i >= 0; i--)
            {
                var kind = _windowZOrder[i];
                if (kind == EditorWindowKind.AnimatedEntityEditor &&
                    _visibleWindows.Contains(kind) &&
                    _animatedEntityEditor != null &&
                    _animatedEntityEditor.Contains(pos))
                {
                    var toolCloseRect = GetToolWindowCloseRect(kind);
                    // A fresh press on a window's close button is skipped, so a drag cannot start
                    // from it. The loop moves on to the next window in the order.
                    if (justPressed && toolCloseRect.Width > 0 && toolCloseRect.Contains(pos))
                        continue;
                    // HandleDrag receives whether the button is held and whether it was just
                    // pressed. True means the window took the mouse, either by starting or
                    // continuing a drag.
                    if (_animatedEntityEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }
                if (kind == EditorWindowKind.CharacterEditor &&
                    _visibleWindows.Contains(kind) &&
                    _characterEditor != null &&
                    _characterEditor.Contains(pos))
                {
                    var toolCloseRect = GetToolWindowCloseRect(kind);
                    if (justPressed && toolCloseRect.Width > 0 && toolCloseRect.Contains(pos))
                        continue;
                    if (_characterEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }
                if (kind == EditorWindowKind.DialogueEditor &&
                    _visibleWindows.Contains(kind) &&
                    _dialogueEditor != null &&
                    _dialogueEditor.Contains(pos))
                {
                    var toolCloseRect = GetToolWindowCloseRect(kind);
                    if (justPressed && toolCloseRect.Width > 0 && toolCloseRect.Contains(pos))
                        continue;
                    if (_dialogueEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }
                if (kind == EditorWindowKind.PresenterEditor &&
                    _visibleWindows.Contains(kind) &&
                    _presenterEditor != null &&
                    _presenterEditor.Contains(pos))
                {
                    var toolCloseRect = GetToolWindowCloseRect(kind);
                    if (justPressed && toolCloseRect.Width > 0 && toolCloseRect.Contains(pos))
                        continue;
                    if (_presenterEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }
                if (kind == EditorWindowKind.TriggerEditor &&
                    _visibleWindows.Contains(kind) &&
                    _triggerEditor != null &&
                    _triggerEditor.Contains(pos))
                {
                    var toolCloseRect = GetToolWindowCloseRect(kind);
                    if (justPressed && toolCloseRect.Width > 0 && toolCloseRect.Contains(pos))
                        continue;
                    if (_triggerEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }
                if (kind == EditorWindowKind.WeatherEditor &&
                    _visibleWindows.Contains(kind) &&
                    _weatherEditor != null &&
                    _weatherEditor.Contains(pos))
                {
                    var toolCloseRect = GetToolWindowCloseRect(kind);
                    if (justPressed && toolCloseRect.Width > 0 && toolCloseRect.Contains(pos))
                        continue;
                    if (_weatherEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }
                // The playlist editor also has to report IsOpen before it is considered.
                if (kind == EditorWindowKind.PlaylistEditor &&
                    _visibleWindows.Contains(kind) &&
                    _videoPlaylistEditor != null &&
                    _videoPlaylistEditor.IsOpen &&
                    _videoPlaylistEditor.Contains(pos))
                {
                    var toolCloseRect = GetToolWindowCloseRect(kind);
                    if (justPressed && toolCloseRect.Width > 0 && toolCloseRect.Contains(pos))
                        continue;
                    if (_videoPlaylistEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }
                if (kind == EditorWindowKind.TileInfo &&
                    _visibleWindows.Contains(kind))
                {
                    // The tile info panel can be dragged only by its header strip, which is
                    // PaletteHeaderHeight tall. Once a drag is active it continues wherever the
                    // pointer goes.
                    var rect = GetTileInfoPanelRect();
                    var headerRect = new Rectangle(rect.X, rect.Y, rect.Width, PaletteHeaderHeight);
                    if (_tileInfoDragging || (justPressed && headerRect.Contains(pos)))
                    {
                        BringWindowToFront(kind);
                        if (TryHandleTileInfoDrag(pos, mouse, prevMouse, justPressed))
                            return true;
                    }
                }
                if (kind == EditorWindowKind.GeneralSettings &&
                    _visibleWindows.Contains(kind))
                {
                    var rect = GetGeneralSettingsPanelRect();
                    var closeRect = GetToolWindowCloseRect(EditorWindowKind.GeneralSettings);
                    // The close rectangle must have a positive width and height before it blocks a
                    // drag start.
                    if (justPressed && closeRect.Width > 0 && closeRect.Height > 0 && closeRect.Contains(pos))
                        continue;
                    var headerRect = new Rectangle(rect.X, rect.Y, rect.Width, PaletteHeaderHeight);
                    if (_generalSettingsDragging || (justPressed && headerRect.Contains(pos)))
                    {
                        BringWindowToFront(kind);
                        if (TryHandleGeneralSettingsDrag(pos, mouse, prevMouse, justPressed))
                            return true;
                    }
                }
                if (kind == EditorWindowKind.Flags &&
                    _visibleWindows.Contains(kind))
                {
                    // The Flags window drags inline, with a 22-pixel header, and stores the grab
                    // offset from its corner. Its new corner is the pointer minus that offset, so
                    // a grab at (10,5) inside the window with the pointer now at (300,200) puts
                    // the window at (290,195).
                    if (_flagsWindowDragging || _flagsWindowBounds.Contains(pos))
                    {
                        var toolCloseRect = GetToolWindowCloseRect(kind);
                        if (!(justPressed && toolCloseRect.Width > 0 && toolCloseRect.Contains(pos)))
                        {
                            var fh = new Rectangle(_flagsWindowBounds.X, _flagsWindowBounds.Y, _flagsWindowBounds.Width, 22);
                            if (_flagsWindowDragging)
                            {
                                BringWindowToFront(kind);
                                // Releasing the button ends the drag. That frame still returns
                                // true, so the release is consumed.
                                if (mouse.LeftButton == ButtonState.Released)
                                    _flagsWindowDragging = false;
                                else
                                {
                                    int nx = pos.X - _flagsWindowDragOffset.X;
                                    int ny = pos.Y - _flagsWindowDragOffset.Y;
                                    _flagsWindowBounds = new Rectangle(nx, ny, _flagsWindowBounds.Width, _flagsWindowBounds.Height);
                                    // Moving only marks editor data dirty instead of writing the
                                    // file on every frame of the drag.
                                    _editorDataDirty = true;
                                }
                                return true;
                            }
                            if (justPressed && fh.Contains(pos))
                            {
                                _flagsWindowDragging = true;
                                _flagsWindowDragOffset = new Point(pos.X - _flagsWindowBounds.X, pos.Y - _flagsWindowBounds.Y);
                                BringWindowToFront(kind);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Starts a General Settings drag on a header press, or moves the panel while the drag is
        /// active. The new position is the panel's bounds at the press plus the total mouse
        /// movement since then. A panel at (100,50) pressed at (120,55) with the mouse now at
        /// (150,80) gets a delta of (30,25) and moves to (130,75).
        /// </summary>
        private bool TryHandleGeneralSettingsDrag(Point pos, MouseState mouse, MouseState prevMouse, bool justPressed)
        {
            var panel = GetGeneralSettingsPanelRect();
            var headerRect = new Rectangle(panel.X, panel.Y, panel.Width, PaletteHeaderHeight);
            if (justPressed && headerRect.Contains(pos))
            {
                _generalSettingsDragging = true;
                _generalSettingsDragOffset = new Point(pos.X - panel.X, pos.Y - panel.Y);
                _generalSettingsDragStartMouse = new Point(mouse.X, mouse.Y);
                _generalSettingsDragStartBounds = panel;
                return true;
            }
            if (_generalSettingsDragging)
            {
                // On release the drag ends, and the call returns true so the releasing frame is
                // consumed.
                if (mouse.LeftButton == ButtonState.Released)
                {
                    _generalSettingsDragging = false;
                    return true;
                }
                var delta = new Point(mouse.X - _generalSettingsDragStartMouse.X, mouse.Y - _generalSettingsDragStartMouse.Y);
                int nx = _generalSettingsDragStartBounds.X + delta.X;
                int ny = _generalSettingsDragStartBounds.Y + delta.Y;
                // Only the stored X and Y change. GetGeneralSettingsPanelRect reads them on later
                // calls.
                _generalSettingsPanelX = nx;
                _generalSettingsPanelY = ny;
                _editorDataDirty = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always switches the tile tool to Sprite. _editorSelectedIndex is updated only when the
        /// sprite is found in _editorSprites; otherwise the previous index stays.
        /// </summary>
        private void SetEditorSelectedSprite(SpriteDefinition sprite)
        {
            _editorSelectedSprite = sprite;
            _editorTileTool = EditorTileTool.Sprite;
            int idx = _editorSprites.IndexOf(sprite);
            if (idx >= 0)
                _editorSelectedIndex = idx;
        }

        private SpriteDefinition? FindSpriteBySourceRect(Rectangle sourceRect)
        {
            // Matches on exact rectangle equality and returns the first match, or null when no
            // sprite uses that source rectangle.
            return _editorSprites.FirstOrDefault(s => s.SourceRect == sourceRect);
        }

        private Rectangle GetSpecialDropdownButtonRect()
        {
            var tilesButton = GetTilesDropdownButtonRect();
            int x = tilesButton.Right + 8;
            int y = tilesButton.Y;
            int height = tilesButton.Height;
            // The Special button sits 8 pixels right of the Tiles button and shares its top and
            // height.
            int width = GetSpecialDropdownButtonWidth();
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// The width fits the widest of "Special: NONE" and every "Special: &lt;label&gt;" text,
        /// plus PaletteHeaderHeight of padding, and is never below 140. Texts that cannot be
        /// measured are skipped.
        /// </summary>
        private int GetSpecialDropdownButtonWidth()
        {
            int width = 0;
            if (TryMeasureEditorText("Special: NONE", out var noneSize))
                width = noneSize.X;
            foreach (var entry in ShapeToolButtons)
            {
                string label = $"Special: {entry.Label}";
                if (TryMeasureEditorText(label, out var size))
                    width = Math.Max(width, size.X);
            }
            return Math.Max(140, width + PaletteHeaderHeight);
        }

        private Rectangle GetSpecialDropdownListRect()
        {
            int listWidth = GetSpecialDropdownListWidth();
            int itemHeight = GetTilesDropdownRowHeight();
            int itemCount = ShapeToolButtons.Length;
            // The height is 12 pixels of padding plus one row per shape tool, capped at 260. With
            // 20-pixel rows, 8 tools give 172, while 13 tools would need 272 and are capped at
            // 260.
            int listHeight = Math.Min(260, itemHeight * itemCount + 12);
            var button = GetSpecialDropdownButtonRect();
            return new Rectangle(button.X, button.Bottom + 2, listWidth, listHeight);
        }

        private int GetSpecialDropdownListWidth()
        {
            int width = 0;
            foreach (var entry in ShapeToolButtons)
            {
                if (TryMeasureEditorText(entry.Label, out var size))
                    width = Math.Max(width, size.X);
            }
            return Math.Max(140, width + PaletteHeaderHeight);
        }

        private List<(EditorTileTool Tool, string Label, Rectangle Rect)> GetSpecialDropdownItemLayout(Rectangle listRect)
        {
            var items = new List<(EditorTileTool Tool, string Label, Rectangle Rect)>();
            int itemHeight = GetTilesDropdownRowHeight();
            // Items start 6 pixels below the list top, which matches half of the 12-pixel padding
            // above, and are shifted up by _specialDropdownScroll. Scrolled items can get
            // rectangles outside listRect.
            int y = listRect.Y + 6 - _specialDropdownScroll;
            foreach (var entry in ShapeToolButtons)
            {
                // Each item is inset 2 pixels from both sides of the list, so its width is
                // listRect.Width minus 4.
                var itemRect = new Rectangle(listRect.X + 2, y, listRect.Width - 4, itemHeight);
                items.Add((entry.Tool, entry.Label, itemRect));
                y += itemHeight;
            }
            return items;
        }

        private Rectangle GetToolsDropdownButtonRect()
        {
            // Start after the Special button.
            var specialButton = GetSpecialDropdownButtonRect();
            int x = specialButton.Right + 8;
            int y = specialButton.Y;
            int height = specialButton.Height;
            int width = GetToolsDropdownButtonWidth();
            return new Rectangle(x, y, width, height);
        }

        private int GetToolsDropdownButtonWidth()
        {
            // The button width is measured on the fixed label "View", padded by
            // PaletteHeaderHeight, and is at least 140. If measuring fails it is exactly 140.
            if (TryMeasureEditorText("View", out var size))
                return Math.Max(140, size.X + PaletteHeaderHeight);
            return 140;
        }

        private Rectangle GetToolsDropdownListRect()
        {
            int listWidth = GetToolsDropdownListWidth();
            int itemHeight = GetTilesDropdownRowHeight();
            var items = GetToolsWindowKinds();
            // The list height uses the same rule as the Special list: rows times item count plus
            // 12, capped at 260.
            int listHeight = Math.Min(260, itemHeight * items.Count + 12);
            var button = GetToolsDropdownButtonRect();
            return new Rectangle(button.X, button.Bottom + 2, listWidth, listHeight);
        }

        /// <summary>
        /// Fits the widest label returned by GetToolsWindowLabel over the listed kinds, padded and
        /// at least 140.
        /// </summary>
        private int GetToolsDropdownListWidth()
        {
            int width = 0;
            foreach (var kind in GetToolsWindowKinds())
            {
                var label = GetToolsWindowLabel(kind);
                if (TryMeasureEditorText(label, out var size))
                    width = Math.Max(width, size.X);
            }
            return Math.Max(140, width + PaletteHeaderHeight);
        }

        /// <summary>
        /// A new list is built on each call. Its order sets the menu order, and it holds eight
        /// kinds; PlaylistEditor and TileInfo are not among them.
        /// </summary>
        private List<EditorWindowKind> GetToolsWindowKinds()
        {
            return new List<EditorWindowKind>
            {
                EditorWindowKind.AnimatedEntityEditor,
                EditorWindowKind.TriggerEditor,
                EditorWindowKind.WeatherEditor,
                EditorWindowKind.CharacterEditor,
                EditorWindowKind.DialogueEditor,
                EditorWindowKind.PresenterEditor,
                EditorWindowKind.GeneralSettings,
                EditorWindowKind.Flags
            };
        }

        /// <summary>
        /// This button follows the Tools button by 8 pixels, continuing the chain from Tiles to
        /// Special to Tools, so a width change in any earlier button moves it.
        /// </summary>
        private Rectangle GetToolsMenuDropdownButtonRect()
        {
            var toolsButton = GetToolsDropdownButtonRect();
            int x = toolsButton.Right + 8;
            int y = toolsButton.Y;
            int height = toolsButton.Height;
            int width = GetToolsMenuDropdownButtonWidth();
            return new Rectangle(x, y, width, height);
        }
    }
}
