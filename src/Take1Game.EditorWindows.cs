/*
 * Reacts to editor mouse input and lays out editor chrome, all as members of the game class that
 * share its fields. TryHandleGeneralSettingsClick sends a click inside the settings panel to cloud
 * arrows, numeric text fields, checkboxes or the colour picker, keeping at most one numeric field
 * in edit mode. UpdateEditorWindowDrag walks the window z-order list and lets the first matching
 * window start or continue a drag. ApplyEditorData and ApplyEditorWindowPositions copy saved
 * editor state back into live fields. The dropdown helpers place each toolbar button 8 pixels
 * right of the one before it, starting from the tiles button.
 */
using System;
using Selvador.Audio;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.Video;
using Selvador.UI;
using System.IO.Compression;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MouseState = Microsoft.Xna.Framework.Input.MouseState;
using Color = Microsoft.Xna.Framework.Color;
using Console = System.Console;
using KeyboardState = Microsoft.Xna.Framework.Input.KeyboardState;
using Path = System.IO.Path;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using WebUtility = System.Net.WebUtility;

namespace Selvador
{
    public partial class Take1Game : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Returns false only when the click lies outside the panel. Any click inside the panel is
        /// consumed, even one that hits no control, because the method ends by returning true. The
        /// checks run in a fixed order: cloud arrows, the six numeric fields, the commit of a
        /// pending fade edit, the checkboxes, the colour swatch, then the open picker. The first
        /// control that contains the point handles the click.
        /// </summary>
        private bool TryHandleGeneralSettingsClick(Point pos)
        {
            var panel = GetGeneralSettingsPanelRect();
            if (!panel.Contains(pos))
                return false;

            // The panel is raised on any click inside it, before the code looks at which control
            // was hit.
            BringWindowToFront(EditorWindowKind.GeneralSettings);

            var cloudPrevRect = GetGeneralSettingsCloudPrevRect(panel);
            if (cloudPrevRect.Contains(pos))
            {
                // AdjustCloudTilesheet's return value becomes this handler's result, so the click
                // counts as handled only if that call reports it.
                return AdjustCloudTilesheet(-1);
            }

            var cloudNextRect = GetGeneralSettingsCloudNextRect(panel);
            if (cloudNextRect.Contains(pos))
            {
                return AdjustCloudTilesheet(1);
            }

            var mapWidthRect = GetGeneralSettingsMapWidthRect(panel);
            if (mapWidthRect.Contains(pos))
            {
                // Each field click turns on its own edit flag and clears the other five, so only
                // one field ever holds the caret. The text is reseeded from the stored setting and
                // the caret is placed after the last character, which drops any unsaved text typed
                // earlier into that field.
                _mapWidthEditing = true;
                _mapHeightEditing = false;
                _startRoomIdEditing = false;
                _startXEditing = false;
                _startYEditing = false;
                _screenChangeFadeEditing = false;
                _mapWidthText = _data.Settings.MapWidth.ToString();
                _mapWidthCaretPosition = _mapWidthText.Length;
                return true;
            }

            var mapHeightRect = GetGeneralSettingsMapHeightRect(panel);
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

            var startRoomIdRect = GetGeneralSettingsStartRoomIdRect(panel);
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

            var startXRect = GetGeneralSettingsStartXRect(panel);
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

            var startYRect = GetGeneralSettingsStartYRect(panel);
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

            var fadeRect = GetGeneralSettingsScreenChangeFadeRect(panel);
            if (fadeRect.Contains(pos))
            {
                _screenChangeFadeEditing = true;
                _mapWidthEditing = false;
                _mapHeightEditing = false;
                _startRoomIdEditing = false;
                _startXEditing = false;
                _startYEditing = false;
                // The fade value is clamped to 0..1000 before it is shown. A stored 1500 appears
                // as "1000", and a stored -20 appears as "0".
                var ms = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
                _screenChangeFadeText = ms.ToString();
                _screenChangeFadeCaretPosition = _screenChangeFadeText.Length;
                return true;
            }

            // Reached when the click missed every field, including clicks on checkboxes and the
            // swatch, so those clicks also end edit mode. Only the fade text is parsed and saved
            // here. The other fields simply leave edit mode.
            if (_mapWidthEditing || _mapHeightEditing || _startRoomIdEditing || _startXEditing || _startYEditing || _screenChangeFadeEditing)
            {
                _mapWidthEditing = false;
                _mapHeightEditing = false;
                _startRoomIdEditing = false;
                _startXEditing = false;
                _startYEditing = false;

                // The text is trimmed before parsing, so " 250 " is stored as 250 and "-5" is
                // clamped to 0. Text that fails to parse, such as "abc" or an empty string, leaves
                // the saved value unchanged, but edit mode still ends.
                if (_screenChangeFadeEditing && int.TryParse(_screenChangeFadeText.Trim(), out var fadeMsValue))
                {
                    _data.Settings.ScreenChangeFadeMs = Math.Clamp(fadeMsValue, 0, 1000);
                    SaveGameData();
                }

                _screenChangeFadeEditing = false;
            }

            // Checkbox slots 0 to 4 each flip a static PostProcessRenderer flag, copy the new
            // value into _data.Settings and save the game data. The live renderer and the saved
            // settings therefore stay in step.
            var gmRect = GetGeneralSettingsCheckboxRect(panel, 0);
            if (gmRect.Contains(pos))
            {
                PostProcessRenderer.UseGreenMonitor = !PostProcessRenderer.UseGreenMonitor;
                _data.Settings.UseGreenMonitor = PostProcessRenderer.UseGreenMonitor;
                SaveGameData();
                return true;
            }

            var scale2xRect = GetGeneralSettingsCheckboxRect(panel, 1);
            if (scale2xRect.Contains(pos))
            {
                PostProcessRenderer.UseScale2x = !PostProcessRenderer.UseScale2x;
                _data.Settings.UseScale2x = PostProcessRenderer.UseScale2x;
                SaveGameData();
                return true;
            }

            var crtRect = GetGeneralSettingsCheckboxRect(panel, 2);
            if (crtRect.Contains(pos))
            {
                PostProcessRenderer.UseCrt = !PostProcessRenderer.UseCrt;
                _data.Settings.UseCrt = PostProcessRenderer.UseCrt;
                SaveGameData();
                return true;
            }

            var phosphorRect = GetGeneralSettingsCheckboxRect(panel, 3);
            if (phosphorRect.Contains(pos))
            {
                PostProcessRenderer.UsePhosphor = !PostProcessRenderer.UsePhosphor;
                _data.Settings.UsePhosphor = PostProcessRenderer.UsePhosphor;
                SaveGameData();
                return true;
            }

            var vhsRect = GetGeneralSettingsCheckboxRect(panel, 4);
            if (vhsRect.Contains(pos))
            {
                PostProcessRenderer.UseVhs = !PostProcessRenderer.UseVhs;
                _data.Settings.UseVhs = PostProcessRenderer.UseVhs;
                SaveGameData();
                return true;
            }

            // Slot 5 differs from the other checkboxes: it toggles ShowSeymourLocation in the
            // editor data and saves Data/editor.json rather than the game settings.
            var seymourRect = GetGeneralSettingsCheckboxRect(panel, 5);
            if (seymourRect.Contains(pos))
            {
                _editorData.ShowSeymourLocation = !_editorData.ShowSeymourLocation;
                EditorDataSaver.SaveToFile(_editorData, "Data/editor.json");
                return true;
            }

            // The swatch is checked before the open-picker branch. Clicking it while the picker is
            // already open reseeds the hex text from the saved colour, which throws away unapplied
            // channel changes.
            var swatchRect = GetGeneralSettingsRoomTitleColorSwatchRect(panel);
            if (swatchRect.Contains(pos))
            {
                _generalSettingsRoomTitleColorPickerOpen = true;
                _generalSettingsRoomTitleColorHexText = EditorColorToHexString(GetEditorRoomTitleColor());
                _generalSettingsRoomTitleColorHexCaret = _generalSettingsRoomTitleColorHexText.Length;
                _generalSettingsRoomTitleColorHexEditing = false;
                return true;
            }

            // An open picker takes every remaining click inside the panel. A click outside the
            // picker's rectangle applies the hex text, saves it and closes the picker.
            if (_generalSettingsRoomTitleColorPickerOpen)
            {
                var pickerRect = GetGeneralSettingsRoomTitleColorPickerRect();
                if (!pickerRect.Contains(pos))
                {
                    ApplyGeneralSettingsRoomTitleColorPicker();
                    _generalSettingsRoomTitleColorPickerOpen = false;
                    _generalSettingsRoomTitleColorHexEditing = false;
                    return true;
                }

                // This layout must stay in step with whatever draws the picker. With a picker top
                // of 100, the hex field row sits at 124 and the R, G and B rows at 142, 160 and
                // 178. Their step buttons start 2 pixels higher and sit at picker X+36 (minus) and
                // X+56 (plus), each 18 pixels wide.
                int padding = 8;
                int rowHeight = 18;
                int stepBtnWidth = 18;
                int stepBtnHeight = OutlinerIndent;
                int rowY = pickerRect.Y + 6;
                rowY += rowHeight;
                var hexFieldRect = new Rectangle(pickerRect.X + padding + 30, rowY, 80, OutlinerScrollThumbMinHeight);
                if (hexFieldRect.Contains(pos))
                {
                    // A click on the hex field only starts text editing and moves the caret to the
                    // end. The colour is not parsed until the picker closes.
                    _generalSettingsRoomTitleColorHexEditing = true;
                    _generalSettingsRoomTitleColorHexCaret = _generalSettingsRoomTitleColorHexText.Length;
                    return true;
                }

                rowY += rowHeight;
                var rMinus = new Rectangle(pickerRect.X + padding + 28, rowY - 2, stepBtnWidth, stepBtnHeight);
                var rPlus = new Rectangle(pickerRect.X + padding + 48, rowY - 2, stepBtnWidth, stepBtnHeight);
                if (rMinus.Contains(pos))
                {
                    AdjustGeneralSettingsRoomTitleColorChannel(0, -1);
                    return true;
                }
                if (rPlus.Contains(pos))
                {
                    AdjustGeneralSettingsRoomTitleColorChannel(0, 1);
                    return true;
                }

                rowY += rowHeight;
                var gMinus = new Rectangle(pickerRect.X + padding + 28, rowY - 2, stepBtnWidth, stepBtnHeight);
                var gPlus = new Rectangle(pickerRect.X + padding + 48, rowY - 2, stepBtnWidth, stepBtnHeight);
                if (gMinus.Contains(pos))
                {
                    AdjustGeneralSettingsRoomTitleColorChannel(1, -1);
                    return true;
                }
                if (gPlus.Contains(pos))
                {
                    AdjustGeneralSettingsRoomTitleColorChannel(1, 1);
                    return true;
                }

                rowY += rowHeight;
                var bMinus = new Rectangle(pickerRect.X + padding + 28, rowY - 2, stepBtnWidth, stepBtnHeight);
                var bPlus = new Rectangle(pickerRect.X + padding + 48, rowY - 2, stepBtnWidth, stepBtnHeight);
                if (bMinus.Contains(pos))
                {
                    AdjustGeneralSettingsRoomTitleColorChannel(2, -1);
                    return true;
                }
                if (bPlus.Contains(pos))
                {
                    AdjustGeneralSettingsRoomTitleColorChannel(2, 1);
                    return true;
                }

                // A click inside the picker that misses every control is still consumed, so the
                // picker stays open.
                return true;
            }

            return true;
        }

        /// <summary>
        /// Parses the current hex text, passing the saved room title colour as the second argument.
        /// The result is stored prefixed with "#" and Data/editor.json is written straight away.
        /// This is the only place in this code where picker edits are saved.
        /// </summary>
        private void ApplyGeneralSettingsRoomTitleColorPicker()
        {
            var parsed = ParseEditorColorString(_generalSettingsRoomTitleColorHexText, GetEditorRoomTitleColor());
            _editorData.RoomTitleColor = "#" + EditorColorToHexString(parsed);
            EditorDataSaver.SaveToFile(_editorData, "Data/editor.json");
        }

        /// <summary>
        /// Channel 0 is red, 1 is green, and any other value is treated as blue. The text is parsed
        /// afresh on every step, each channel is clamped to 0..255, and the text is rewritten. Red
        /// at 255 plus 1 stays 255. Nothing is saved here; the change is kept until
        /// ApplyGeneralSettingsRoomTitleColorPicker runs, and hex editing is switched off so that
        /// typing does not continue over the rewritten text.
        /// </summary>
        private void AdjustGeneralSettingsRoomTitleColorChannel(int channel, int delta)
        {
            var current = ParseEditorColorString(_generalSettingsRoomTitleColorHexText, GetEditorRoomTitleColor());
            int r = current.R;
            int g = current.G;
            int b = current.B;
            if (channel == 0) r = Math.Clamp(r + delta, 0, 255);
            else if (channel == 1) g = Math.Clamp(g + delta, 0, 255);
            else b = Math.Clamp(b + delta, 0, 255);
            _generalSettingsRoomTitleColorHexText = EditorColorToHexString(new Color(r, g, b));
            _generalSettingsRoomTitleColorHexEditing = false;
        }

        /// <summary>
        /// Restores the quick palette and panel positions from _editorData. This must run after
        /// _spriteLookup is filled, because palette names are filtered against it.
        /// </summary>
        private void ApplyEditorData()
        {
            // Names that have no sprite are dropped, and case-insensitive duplicates keep their
            // first occurrence. For example, "Rock", "rock" and "Missing" become just "Rock".
            _quickPaletteSprites = _editorData.QuickPaletteSprites
                .Where(name => _spriteLookup.ContainsKey(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _quickPaletteScroll = Math.Max(0, _editorData.QuickPaletteScroll);
            // Saved bounds are used only when both width and height are positive. Otherwise the
            // current palette rectangle is kept.
            if (_editorData.QuickPaletteWidth > 0 && _editorData.QuickPaletteHeight > 0)
            {
                _quickPaletteBounds = new Rectangle(
                    _editorData.QuickPaletteX,
                    _editorData.QuickPaletteY,
                    _editorData.QuickPaletteWidth,
                    _editorData.QuickPaletteHeight);
            }
            // A negative saved coordinate leaves the current panel position in place. Both
            // coordinates must be non-negative for either one to be applied.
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
            // The lookup searches the filtered list, so a saved selection whose sprite was dropped
            // leaves the index at -1.
            _quickPaletteSelectedIndex = -1;
            if (!string.IsNullOrWhiteSpace(_editorData.QuickPaletteSelected))
            {
                var paletteIndex = _quickPaletteSprites.FindIndex(s =>
                    s.Equals(_editorData.QuickPaletteSelected, StringComparison.OrdinalIgnoreCase));
                if (paletteIndex >= 0)
                {
                    _quickPaletteSelectedIndex = paletteIndex;
                    // A sprite that is already selected is not replaced, so only a fresh editor
                    // picks up the saved palette selection.
                    if (_editorSelectedSprite == null && _spriteLookup.TryGetValue(_quickPaletteSprites[paletteIndex], out var sprite))
                        SetEditorSelectedSprite(sprite);
                }
            }
            // Runs last, once the list length is final, so that a scroll value restored from a
            // longer saved list is brought back into range.
            ClampQuickPaletteScroll();
        }

        /// <summary>
        /// Moves each existing tool window to its saved position while keeping its current size. A
        /// null window, or a negative saved X or Y, is skipped.
        /// </summary>
        private void ApplyEditorWindowPositions()
        {
            if (_animatedEntityEditor != null && _editorData.AnimatedEntityEditorX >= 0 && _editorData.AnimatedEntityEditorY >= 0)
            {
                var bounds = _animatedEntityEditor.Bounds;
                _animatedEntityEditor.Bounds = new Rectangle(
                    _editorData.AnimatedEntityEditorX,
                    _editorData.AnimatedEntityEditorY,
                    bounds.Width,
                    bounds.Height);
            }
            if (_triggerEditor != null && _editorData.TriggerEditorX >= 0 && _editorData.TriggerEditorY >= 0)
            {
                var bounds = _triggerEditor.Bounds;
                _triggerEditor.Bounds = new Rectangle(
                    _editorData.TriggerEditorX,
                    _editorData.TriggerEditorY,
                    bounds.Width,
                    bounds.Height);
            }
            // The trigger editor's list state is loaded whether or not a saved position exists, as
            // long as the editor exists.
            if (_triggerEditor != null)
                _triggerEditor.LoadListEditorState(_editorData, _data.Triggers, BuildTriggerEditorLists());
            if (_weatherEditor != null && _editorData.WeatherEditorX >= 0 && _editorData.WeatherEditorY >= 0)
            {
                var bounds = _weatherEditor.Bounds;
                _weatherEditor.Bounds = new Rectangle(
                    _editorData.WeatherEditorX,
                    _editorData.WeatherEditorY,
                    bounds.Width,
                    bounds.Height);
            }
            if (_characterEditor != null && _editorData.CharacterEditorX >= 0 && _editorData.CharacterEditorY >= 0)
            {
                var bounds = _characterEditor.Bounds;
                _characterEditor.Bounds = new Rectangle(
                    _editorData.CharacterEditorX,
                    _editorData.CharacterEditorY,
                    bounds.Width,
                    bounds.Height);
            }
            if (_dialogueEditor != null && _editorData.DialogueEditorX >= 0 && _editorData.DialogueEditorY >= 0)
            {
                var bounds = _dialogueEditor.Bounds;
                _dialogueEditor.Bounds = new Rectangle(
                    _editorData.DialogueEditorX,
                    _editorData.DialogueEditorY,
                    bounds.Width,
                    bounds.Height);
            }
            if (_presenterEditor != null && _editorData.PresenterEditorX >= 0 && _editorData.PresenterEditorY >= 0)
            {
                var bounds = _presenterEditor.Bounds;
                _presenterEditor.Bounds = new Rectangle(
                    _editorData.PresenterEditorX,
                    _editorData.PresenterEditorY,
                    bounds.Width,
                    bounds.Height);
            }
            // The saved window size is recorded even when _graphics is null. The back buffer is
            // resized and ApplyChanges is called only when the graphics manager is present and the
            // editor is on (play keeps the 1280x720 game size).
            if (_editorData.EditorWindowWidth > 0 && _editorData.EditorWindowHeight > 0)
            {
                _editorBackBufferWidth = _editorData.EditorWindowWidth;
                _editorBackBufferHeight = _editorData.EditorWindowHeight;
                if (_graphics != null && _editorEnabled)
                {
                    _graphics.PreferredBackBufferWidth = _editorBackBufferWidth;
                    _graphics.PreferredBackBufferHeight = _editorBackBufferHeight;
                    _graphics.ApplyChanges();
                }
            }
        }

        /// <summary>
        /// Compares element by element, case-insensitively and with order mattering.
        /// ["Rock","tree"] equals ["rock","Tree"], but ["a","b"] does not equal ["b","a"]. Lists of
        /// different lengths return false at once.
        /// </summary>
        private static bool AreSpriteListsEqual(List<string> a, List<string> b)
        {
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!a[i].Equals(b[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks windows from the last z-order entry down to the first, so later entries get the
        /// first chance at the mouse. It returns true as soon as one window takes the drag. A
        /// window that contains the point but declines the drag does not stop the loop, so windows
        /// lower in the list are still checked.
        /// </summary>
        private bool UpdateEditorWindowDrag(Point pos, MouseState mouse, MouseState prevMouse)
        {
            // True only on the frame the left button goes from released to pressed. Held frames
            // are false, which keeps a drag from restarting every frame.
            bool justPressed = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;

            for (int zi = _windowZOrder.Count - 1; zi >= 0; zi--)
            {
                var kind = _windowZOrder[zi];
                if (kind == EditorWindowKind.AnimatedEntityEditor && _visibleWindows.Contains(kind) && _animatedEntityEditor != null && _animatedEntityEditor.Contains(pos))
                {
                    var closeRect = GetToolWindowCloseRect(kind);
                    // A fresh press on a visible close button skips this window, so the close
                    // button's own handler can take the click instead of it starting a drag.
                    if (justPressed && closeRect.Width > 0 && closeRect.Contains(pos))
                        continue;
                    if (_animatedEntityEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }

                if (kind == EditorWindowKind.CharacterEditor && _visibleWindows.Contains(kind) && _characterEditor != null && _characterEditor.Contains(pos))
                {
                    var closeRect = GetToolWindowCloseRect(kind);
                    if (justPressed && closeRect.Width > 0 && closeRect.Contains(pos))
                        continue;
                    if (_characterEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }

                if (kind == EditorWindowKind.DialogueEditor && _visibleWindows.Contains(kind) && _dialogueEditor != null && _dialogueEditor.Contains(pos))
                {
                    var closeRect = GetToolWindowCloseRect(kind);
                    if (justPressed && closeRect.Width > 0 && closeRect.Contains(pos))
                        continue;
                    if (_dialogueEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }

                if (kind == EditorWindowKind.PresenterEditor && _visibleWindows.Contains(kind) && _presenterEditor != null && _presenterEditor.Contains(pos))
                {
                    var closeRect = GetToolWindowCloseRect(kind);
                    if (justPressed && closeRect.Width > 0 && closeRect.Contains(pos))
                        continue;
                    if (_presenterEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }

                if (kind == EditorWindowKind.TriggerEditor && _visibleWindows.Contains(kind) && _triggerEditor != null && _triggerEditor.Contains(pos))
                {
                    var closeRect = GetToolWindowCloseRect(kind);
                    if (justPressed && closeRect.Width > 0 && closeRect.Contains(pos))
                        continue;
                    if (_triggerEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }

                if (kind == EditorWindowKind.WeatherEditor && _visibleWindows.Contains(kind) && _weatherEditor != null && _weatherEditor.Contains(pos))
                {
                    var closeRect = GetToolWindowCloseRect(kind);
                    if (justPressed && closeRect.Width > 0 && closeRect.Contains(pos))
                        continue;
                    if (_weatherEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }

                // The playlist editor must also report IsOpen. Being in the visible set is not
                // enough for it.
                if (kind == EditorWindowKind.PlaylistEditor && _visibleWindows.Contains(kind) && _videoPlaylistEditor != null && _videoPlaylistEditor.IsOpen && _videoPlaylistEditor.Contains(pos))
                {
                    var closeRect = GetToolWindowCloseRect(kind);
                    if (justPressed && closeRect.Width > 0 && closeRect.Contains(pos))
                        continue;
                    if (_videoPlaylistEditor.HandleDrag(pos, mouse.LeftButton == ButtonState.Pressed, justPressed))
                    {
                        BringWindowToFront(kind);
                        return true;
                    }
                }

                if (kind == EditorWindowKind.TileInfo && _editorMode == EditorPlacementMode.Room)
                {
                    var panel = GetTileInfoPanelRect();
                    var panelHeaderRect = new Rectangle(panel.X, panel.Y, panel.Width, 20);
                    // A drag already in progress keeps going even after the pointer leaves the
                    // 20-pixel header. A new drag needs a fresh press inside that header. The
                    // window is raised before TryHandleTileInfoDrag runs, whatever that call
                    // returns.
                    if (_tileInfoDragging || (justPressed && panelHeaderRect.Contains(pos)))
                    {
                        BringWindowToFront(kind);
                        if (TryHandleTileInfoDrag(pos, mouse, prevMouse, justPressed))
                            return true;
                    }
                }

                if (kind == EditorWindowKind.GeneralSettings && _visibleWindows.Contains(kind))
                {
                    var panel = GetGeneralSettingsPanelRect();
                    var closeRect = GetToolWindowCloseRect(EditorWindowKind.GeneralSettings);
                    // Unlike the other windows, this close-button test also requires a positive
                    // height.
                    if (justPressed && closeRect.Width > 0 && closeRect.Height > 0 && closeRect.Contains(pos))
                        continue;
                    var panelHeaderRect = new Rectangle(panel.X, panel.Y, panel.Width, 20);
                    if (_generalSettingsDragging || (justPressed && panelHeaderRect.Contains(pos)))
                    {
                        BringWindowToFront(kind);
                        if (TryHandleGeneralSettingsDrag(pos, mouse, prevMouse, justPressed))
                            return true;
                    }
                }

                // The flags window does its dragging inline rather than through a helper. An
                // ongoing drag is handled even when the pointer is outside the bounds, and the
                // header is 22 pixels tall.
                if (kind == EditorWindowKind.Flags && _visibleWindows.Contains(kind))
                {
                    if (_flagsWindowDragging || _flagsWindowBounds.Contains(pos))
                    {
                        var closeRect = GetToolWindowCloseRect(kind);
                        if (!justPressed || closeRect.Width <= 0 || !closeRect.Contains(pos))
                        {
                            var headerRect = new Rectangle(_flagsWindowBounds.X, _flagsWindowBounds.Y, _flagsWindowBounds.Width, 22);
                            if (_flagsWindowDragging)
                            {
                                BringWindowToFront(kind);
                                // Releasing the button ends the drag. The frame still returns
                                // true, so the release does not fall through to other handlers.
                                if (mouse.LeftButton != ButtonState.Pressed)
                                {
                                    _flagsWindowDragging = false;
                                }
                                else
                                {
                                    // Subtracting the grab offset keeps the same point of the
                                    // window under the cursor. With bounds at (100,50) and a press
                                    // at (130,60), the offset is (30,10), so moving to (200,90)
                                    // puts the window at (170,80). Each move marks the editor data
                                    // as changed.
                                    int newX = pos.X - _flagsWindowDragOffset.X;
                                    int newY = pos.Y - _flagsWindowDragOffset.Y;
                                    _flagsWindowBounds = new Rectangle(newX, newY, _flagsWindowBounds.Width, _flagsWindowBounds.Height);
                                    _editorDataDirty = true;
                                }
                                return true;
                            }

                            if (justPressed && headerRect.Contains(pos))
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
        /// Starts a drag on a header press and, while the button is held, moves the panel by the
        /// total mouse delta from where the drag began. It returns false only when no drag is
        /// active and the press was not in the header.
        /// </summary>
        private bool TryHandleGeneralSettingsDrag(Point pos, MouseState mouse, MouseState prevMouse, bool justPressed)
        {
            var panel = GetGeneralSettingsPanelRect();
            var headerRect = new Rectangle(panel.X, panel.Y, panel.Width, 20);

            if (justPressed && headerRect.Contains(pos))
            {
                _generalSettingsDragging = true;
                _generalSettingsDragOffset = new Point(pos.X - panel.X, pos.Y - panel.Y);
                // The drag start stores the raw mouse position and the panel rectangle. Later
                // frames add the mouse delta to these saved values instead of adding small steps
                // each frame.
                _generalSettingsDragStartMouse = new Point(mouse.X, mouse.Y);
                _generalSettingsDragStartBounds = panel;
                return true;
            }

            if (_generalSettingsDragging)
            {
                if (mouse.LeftButton != ButtonState.Pressed)
                {
                    _generalSettingsDragging = false;
                    return true;
                }

                // Worked example: the drag starts with the panel at (300,40) and the mouse at
                // (320,45). With the mouse now at (400,100), the delta is (80,55) and the panel
                // moves to (380,95).
                var delta = new Point(mouse.X - _generalSettingsDragStartMouse.X, mouse.Y - _generalSettingsDragStartMouse.Y);
                int newX = Math.Max(0, _generalSettingsDragStartBounds.X + delta.X);
                int newY = Math.Max(0, _generalSettingsDragStartBounds.Y + delta.Y);
                _generalSettingsPanelX = newX;
                _generalSettingsPanelY = newY;
                _editorDataDirty = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Selecting a sprite always switches the tile tool to Sprite. The list index changes only
        /// when the sprite is found in _editorSprites; otherwise the previous index is kept.
        /// </summary>
        private void SetEditorSelectedSprite(SpriteDefinition sprite)
        {
            _editorSelectedSprite = sprite;
            _editorTileTool = EditorTileTool.Sprite;
            var index = _editorSprites.IndexOf(sprite);
            if (index >= 0)
                _editorSelectedIndex = index;
        }

        /// <summary>
        /// Returns the first sprite whose source rectangle equals the given one exactly, or null
        /// when none matches.
        /// </summary>
        private SpriteDefinition? FindSpriteBySourceRect(Rectangle sourceRect)
        {
            return _editorSprites.FirstOrDefault(s => s.SourceRect == sourceRect);
        }

        /// <summary>
        /// Sits 8 pixels right of the tiles button, with the same top and height. Changing the
        /// tiles button therefore shifts this button and every button chained after it.
        /// </summary>
        private Rectangle GetSpecialDropdownButtonRect()
        {
            var tilesToolButton = GetTilesDropdownButtonRect();
            int x = tilesToolButton.Right + 8;
            int y = tilesToolButton.Y;
            int h = tilesToolButton.Height;
            int w = GetSpecialDropdownButtonWidth();
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// The button is wide enough for its longest possible caption, from "Special: NONE" through
        /// "Special: " plus each shape label. Labels that cannot be measured add nothing, and the
        /// width never goes below 140. For example, a widest label of 150 pixels gives a width of
        /// 170.
        /// </summary>
        private int GetSpecialDropdownButtonWidth()
        {
            var maxLabel = 0;
            if (TryMeasureEditorText("Special: NONE", out var size))
                maxLabel = size.X;
            foreach (var (_, label) in ShapeToolButtons)
            {
                if (TryMeasureEditorText("Special: " + label, out var specialSize))
                    maxLabel = Math.Max(maxLabel, specialSize.X);
            }
            return Math.Max(140, maxLabel + 20);
        }

        /// <summary>
        /// The list opens 2 pixels below its button. Its height is the row height times the number
        /// of rows, plus 12, capped at 260. With 20-pixel rows, 8 items give 172 and 14 items would
        /// give 292, which is capped to 260.
        /// </summary>
        private Rectangle GetSpecialDropdownListRect()
        {
            int width = GetSpecialDropdownListWidth();
            int rowHeight = GetTilesDropdownRowHeight();
            int rows = ShapeToolButtons.Length;
            int height = Math.Min(260, rowHeight * rows + 12);
            var button = GetSpecialDropdownButtonRect();
            return new Rectangle(button.X, button.Bottom + 2, width, height);
        }

        private int GetSpecialDropdownListWidth()
        {
            var maxLabel = 0;
            foreach (var (_, label) in ShapeToolButtons)
            {
                if (TryMeasureEditorText(label, out var size))
                    maxLabel = Math.Max(maxLabel, size.X);
            }
            return Math.Max(140, maxLabel + 20);
        }

        /// <summary>
        /// Every item gets a rectangle, including items scrolled outside the list. Rows begin 6
        /// pixels below the list top, are shifted up by _specialDropdownScroll, and are inset 2
        /// pixels on each side. With the list at Y 100, a scroll of 30 and 20-pixel rows, the first
        /// item starts at Y 76.
        /// </summary>
        private List<(EditorTileTool Tool, string Label, Rectangle Rect)> GetSpecialDropdownItemLayout(Rectangle listRect)
        {
            var items = new List<(EditorTileTool, string, Rectangle)>();
            int rowHeight = GetTilesDropdownRowHeight();
            int y = listRect.Y + 6 - _specialDropdownScroll;
            foreach (var (tool, label) in ShapeToolButtons)
            {
                var itemRect = new Rectangle(listRect.X + 2, y, listRect.Width - 4, rowHeight);
                items.Add((tool, label, itemRect));
                y += rowHeight;
            }
            return items;
        }

        private Rectangle GetToolsDropdownButtonRect()
        {
            var specialToolButton = GetSpecialDropdownButtonRect();
            int x = specialToolButton.Right + 8;
            int y = specialToolButton.Y;
            int h = specialToolButton.Height;
            int w = GetToolsDropdownButtonWidth();
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// The width is measured from the fixed caption "View" and is at least 140. It falls back
        /// to exactly 140 when measuring fails.
        /// </summary>
        private int GetToolsDropdownButtonWidth()
        {
            if (TryMeasureEditorText("View", out var size))
                return Math.Max(140, size.X + 20);
            return 140;
        }

        private Rectangle GetToolsDropdownListRect()
        {
            int width = GetToolsDropdownListWidth();
            int rowHeight = GetTilesDropdownRowHeight();
            var items = GetToolsWindowKinds();
            int rows = items.Count;
            int height = Math.Min(260, rowHeight * rows + 12);
            var button = GetToolsDropdownButtonRect();
            return new Rectangle(button.X, button.Bottom + 2, width, height);
        }

        private int GetToolsDropdownListWidth()
        {
            var maxLabel = 0;
            foreach (var kind in GetToolsWindowKinds())
            {
                var label = GetToolsWindowLabel(kind);
                if (TryMeasureEditorText(label, out var size))
                    maxLabel = Math.Max(maxLabel, size.X);
            }
            return Math.Max(140, maxLabel + 20);
        }

        /// <summary>
        /// A new list is built on every call. Its order sets the order of the menu rows and the
        /// list's height.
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
        /// The last link in the toolbar chain, placed 8 pixels right of the tools button and
        /// matching its top and height.
        /// </summary>
        private Rectangle GetToolsMenuDropdownButtonRect()
        {
            var toolsMenuButton = GetToolsDropdownButtonRect();
            int x = toolsMenuButton.Right + 8;
            int y = toolsMenuButton.Y;
            int h = toolsMenuButton.Height;
            int w = GetToolsMenuDropdownButtonWidth();
            return new Rectangle(x, y, w, h);
        }
    }
}
