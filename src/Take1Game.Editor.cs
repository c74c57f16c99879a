/*
 * Runs one update frame of the level editor. It first drives whichever inline text field is being
 * edited: room name, group name, map width and height, start room and position, fade time, or the
 * title colour hex. It then advances previews, weather and animations, and merges a connected
 * gamepad into a synthetic mouse state. Wheel, keyboard and mouse input then pass through a
 * priority chain of modal dialogs, context menus, window drags, per-window handlers and finally
 * the room canvas. Almost every exit stores the current input in _prevMouseState and
 * _prevEditorKeyboard, because every "just pressed" test next frame compares against those two
 * fields.
 */
using Selvador.Data;
using Selvador.UI;
using Selvador.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Handles one frame of editor input and state. The order of the checks is the priority order:
    /// the first handler that claims a click, key or wheel event usually ends the frame, so
    /// anything further down never sees that input.
    /// </summary>
    private void UpdateEditor(GameTime gameTime)
    {
        // Without a world or a tilemap renderer there is nothing to edit. The frame does nothing
        // at all, and neither previous input state is updated either.
        if (_world == null || _tilemapRenderer == null)
        {
            return;
        }

        // Video playback is optional, so the null-conditional call skips it when no service
        // exists. It is advanced by elapsed seconds as a float, so a 60 fps frame passes about
        // 0.0167.
        _videoPlaybackService?.Update((float)gameTime.ElapsedGameTime.TotalSeconds);

        // Kept in a field because later code, such as template double-click timing and the rename
        // caret, reads _currentGameTime instead of taking the GameTime as a parameter.
        _currentGameTime = gameTime;
        var room = _world.CurrentRoom;

        // Runs before any of this frame's edits are applied. Changes made below are persisted
        // either by the explicit SaveGameData calls or by this call on a later frame.
        SaveEditorDataIfChanged();

        // Every inline field below follows the same pattern. It reads the keyboard, passes the
        // current and previous state plus a maximum length to the editing helper, acts on
        // Committed or Cancelled, and then stores the current state as previous so a held key is
        // not seen again as a new press.
        if (_roomNameEditing)
        {
            var currentKeyboardState = Keyboard.GetState();
            // The text and caret are passed by ref so the helper edits them in place. Room names
            // are capped at 64 characters.
            var result = HandleBasicTextEditing(currentKeyboardState, _prevEditorKeyboard, ref _roomNameText, ref _roomNameCaretPosition, 64);
            if (result == TextEditResult.Committed)
            {
                // Commit: Save the room name
                string newRoomName = _roomNameText.Trim();

                // Looks up the persisted map record for this room by id; the first match wins.
                var roomMap = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
                if (roomMap != null)
                {
                    // When a record exists, only the language being edited gets the new name. The
                    // room then takes the whole per-language table from the record, so its other
                    // translations are kept.
                    roomMap.SetDescription(_roomNameEditLanguage, newRoomName);
                    room.SetNamesByLanguage(roomMap.GetNamesByLanguage());
                }
                else
                {
                    // Without a record the room just gets a plain name. A new record is created
                    // sized to the room's pixel dimensions, with an empty tile list, and added to
                    // the game data so later saves have something to write into.
                    room.SetName(newRoomName);
                    roomMap = new RoomMapData
                    {
                        RoomId = room.Id,
                        Width = room.PixelWidth,
                        Height = room.PixelHeight,
                        Description = newRoomName,
                    };
                    roomMap.SetTiles(new List<TilePlacementData>(), GameDataSaver.GetOptions());
                    _data.RoomMaps.Add(roomMap);
                }

                // A committed name is both marked dirty and saved at once, then edit mode ends.
                _editorDirty = true;
                _roomNameEditing = false;
                SaveGameData();
            }
            else if (result == TextEditResult.Cancelled)
            {
                // Cancelling only leaves edit mode. The room and its map record stay unchanged,
                // and _roomNameText still holds whatever was typed.
                _roomNameEditing = false;
            }

            // If a second field's block also ran this frame, it would compare the keyboard against
            // this same snapshot and see no new presses.
            _prevEditorKeyboard = currentKeyboardState;
        }

        if (_groupNameEditing)
        {
            var currentKeyboardState = Keyboard.GetState();
            var result = HandleBasicTextEditing(currentKeyboardState, _prevEditorKeyboard, ref _groupNameText, ref _groupNameCaretPosition, 64);
            if (result == TextEditResult.Committed)
            {
                // Commit logic for group names lives in FinishGroupNameEditing, which is given the
                // current room. Cancel only drops the editing flag.
                FinishGroupNameEditing(room);
            }
            else if (result == TextEditResult.Cancelled)
            {
                _groupNameEditing = false;
            }

            _prevEditorKeyboard = currentKeyboardState;
        }

        if (_outlinerRenaming)
        {
            // Outliner renaming is handed off entirely. This block does not update
            // _prevEditorKeyboard itself.
            HandleOutlinerRenaming(room);
        }

        if (_mapWidthEditing)
        {
            var currentKeyboardState = Keyboard.GetState();
            // Width input is limited to four characters, so at most 9999 can be typed. Parsing and
            // applying the value happen in FinishMapWidthEditing.
            var result = HandleBasicTextEditing(currentKeyboardState, _prevEditorKeyboard, ref _mapWidthText, ref _mapWidthCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishMapWidthEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _mapWidthEditing = false;
            }

            _prevEditorKeyboard = currentKeyboardState;
        }

        if (_mapHeightEditing)
        {
            var currentKeyboardState = Keyboard.GetState();
            // Same four-character limit for height; FinishMapHeightEditing applies it.
            var result = HandleBasicTextEditing(currentKeyboardState, _prevEditorKeyboard, ref _mapHeightText, ref _mapHeightCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishMapHeightEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _mapHeightEditing = false;
            }

            _prevEditorKeyboard = currentKeyboardState;
        }

        if (_startRoomIdEditing)
        {
            var currentKeyboardState = Keyboard.GetState();
            // The start room id allows six characters, more than the four allowed for the
            // coordinates and fade fields.
            var result = HandleBasicTextEditing(currentKeyboardState, _prevEditorKeyboard, ref _startRoomIdText, ref _startRoomIdCaretPosition, 6);
            if (result == TextEditResult.Committed)
            {
                FinishStartRoomIdEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _startRoomIdEditing = false;
            }

            _prevEditorKeyboard = currentKeyboardState;
        }

        if (_startXEditing)
        {
            var currentKeyboardState = Keyboard.GetState();
            // Start X and start Y are edited separately, each limited to four characters and
            // committed by its own Finish method.
            var result = HandleBasicTextEditing(currentKeyboardState, _prevEditorKeyboard, ref _startXText, ref _startXCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishStartXEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _startXEditing = false;
            }

            _prevEditorKeyboard = currentKeyboardState;
        }

        if (_startYEditing)
        {
            var currentKeyboardState = Keyboard.GetState();
            var result = HandleBasicTextEditing(currentKeyboardState, _prevEditorKeyboard, ref _startYText, ref _startYCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishStartYEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _startYEditing = false;
            }

            _prevEditorKeyboard = currentKeyboardState;
        }

        if (_screenChangeFadeEditing)
        {
            var currentKeyboardState = Keyboard.GetState();
            // The screen-change fade value is limited to four characters and applied by
            // FinishScreenChangeFadeEditing.
            var result = HandleBasicTextEditing(currentKeyboardState, _prevEditorKeyboard, ref _screenChangeFadeText, ref _screenChangeFadeCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishScreenChangeFadeEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _screenChangeFadeEditing = false;
            }

            _prevEditorKeyboard = currentKeyboardState;
        }

        // Room-title hex editor (set/clear) for the General Settings window
        if (_generalSettingsRoomTitleColorHexEditing)
        {
            var ks = Keyboard.GetState();
            // Hex input uses its own helper and accepts at most six characters.
            var res = HandleHexTextEditing(ks, _prevEditorKeyboard, ref _generalSettingsRoomTitleColorHexText, ref _generalSettingsRoomTitleColorHexCaret, 6);
            if (res == TextEditResult.Committed)
            {
                // Commit applies the colour and then closes both the picker and the hex field.
                // Cancel closes both without applying anything.
                ApplyGeneralSettingsRoomTitleColorPicker();
                _generalSettingsRoomTitleColorPickerOpen = false;
                _generalSettingsRoomTitleColorHexEditing = false;
            }
            else if (res == TextEditResult.Cancelled)
            {
                _generalSettingsRoomTitleColorPickerOpen = false;
                _generalSettingsRoomTitleColorHexEditing = false;
            }
            _prevEditorKeyboard = ks;
        }

        // Weather system editor mode: show weather preview in editor
        if (_weatherSystem != null && _collision != null && _player != null)
        {
            // IsEditorMode is set every frame before Update so the weather preview runs in editor
            // mode. The block needs collision and a player because Update takes the player's
            // hitbox.
            _weatherSystem.IsEditorMode = true;
            _weatherSystem.Update(gameTime, room, _collision, _player.Hitbox);
        }

        // Placed animated entities keep animating while editing, so the canvas shows them moving.
        UpdateAnimatedEntities(_world, gameTime);

        // Update animated entity editor preview
        _animatedEntityEditor?.UpdatePreview(gameTime, _selectedAnimatedEntity);
        _characterEditor?.Update(gameTime);
        _dialogueEditor?.Update(gameTime);
        _presenterEditor?.Update(gameTime);

        // This snapshot is the keyboard state for the rest of the frame. It is separate from the
        // snapshots taken by the inline field blocks above.
        var keyboardState = Keyboard.GetState();

        var rawMouseState = Mouse.GetState();
        // While the game window is not focused, last frame's mouse state is reused. Moves and
        // clicks made in other applications therefore do not reach the editor.
        if (!IsActive)
        {
            rawMouseState = _prevMouseState;
        }

        // --- Gamepad mouse input integration ---
        GamePadState? gamePadState = null;
        // Scans player indices 0 to 3 and uses only the first connected pad; any others are
        // ignored.
        for (int i = 0; i < 4; i++)
        {
            var gs = GamePad.GetState((PlayerIndex)i);
            if (gs.IsConnected)
            {
                gamePadState = gs;
                break;
            }
        }

        var mouseState = rawMouseState;

        if (gamePadState != null)
        {
            var gp = gamePadState.Value;
            float axisRX = gp.ThumbSticks.Right.X;
            // Both vertical stick axes are negated because stick-up is positive while screen Y and
            // this scroll value grow the other way.
            float axisRY = -gp.ThumbSticks.Right.Y;
            float axisLY = -gp.ThumbSticks.Left.Y;
            // A trigger past 0.3 counts as a held button: left trigger for the left mouse button,
            // right trigger for the right.
            bool buttonActive = gp.Triggers.Left > 0.3f || gp.Triggers.Right > 0.3f;

            // An axis counts as moving only when its magnitude exceeds EditorZoomStep. The right
            // stick steers the pointer and the left stick's vertical axis scrolls.
            bool rightStickMoving = Math.Abs(axisRX) > EditorZoomStep || Math.Abs(axisRY) > EditorZoomStep;
            bool leftStickMoving = Math.Abs(axisLY) > EditorZoomStep;

            // Activate gamepad mouse when stick is moved
            if (!_gamepadMouseActive && (rightStickMoving || buttonActive || leftStickMoving))
            {
                // On activation the virtual pointer starts where the real mouse is, so it does not
                // jump. If the mouse is outside the virtual area, it starts at the centre instead,
                // for example (160, 90) on a 320 by 180 virtual screen.
                if (TryGetMouseVirtualPosition(rawMouseState, out var currentMousePos))
                {
                    _virtualMousePosition = currentMousePos;
                    _realMousePositionAtActivation = currentMousePos;
                }
                else
                {
                    _virtualMousePosition = new Point(_vr.VirtualWidth / 2, _vr.VirtualHeight / 2);
                    _realMousePositionAtActivation = _virtualMousePosition;
                }

                // Scroll is seeded from the real wheel value, so switching to the pad does not
                // produce a sudden scroll delta.
                _virtualMouseScroll = rawMouseState.ScrollWheelValue;
                _prevVirtualMouseScroll = _virtualMouseScroll;
                _gamepadMouseActive = true;
            }

            if (rightStickMoving && _gamepadMouseActive)
            {
                // At full deflection the pointer moves 5 virtual pixels per frame. The cast
                // truncates, so axis 0.6 moves 3 pixels and 0.19 moves 0. Both axes are then
                // clamped to 0 through size minus 1.
                _virtualMousePosition.X += (int)(axisRX * 5f);
                _virtualMousePosition.Y += (int)(axisRY * 5f);
                _virtualMousePosition.X = Math.Max(0, Math.Min(_vr.VirtualWidth - 1, _virtualMousePosition.X));
                _virtualMousePosition.Y = Math.Max(0, Math.Min(_vr.VirtualHeight - 1, _virtualMousePosition.Y));
            }

            if (leftStickMoving && _gamepadMouseActive)
            {
                // The previous scroll value is saved before stepping; it is what goes into the
                // rebuilt _prevMouseState at the end of the frame.
                _prevVirtualMouseScroll = _virtualMouseScroll;
                // The left stick scrolls up to 3 units per frame. Fully down gives axisLY 1 and
                // adds 3; fully up subtracts 3.
                _virtualMouseScroll += (int)(axisLY * 3f);
            }
            else
            {
                if (_gamepadMouseActive)
                    _prevVirtualMouseScroll = _virtualMouseScroll;
                else
                    _prevVirtualMouseScroll = _virtualMouseScroll;
            }

            // Last frame's virtual buttons are kept so the _prevMouseState rebuilt at the end can
            // carry them.
            _prevVirtualLeftButton = _virtualLeftButton;
            _prevVirtualRightButton = _virtualRightButton;

            // A held trigger presses the virtual button. When the pointer is not pad-driven, the
            // real mouse button passes through; otherwise the button is released.
            if (gp.Triggers.Left > 0.3f)  _virtualLeftButton = Microsoft.Xna.Framework.Input.ButtonState.Pressed;
            else if (!_gamepadMouseActive)  _virtualLeftButton = rawMouseState.LeftButton;
            else  _virtualLeftButton = Microsoft.Xna.Framework.Input.ButtonState.Released;

            if (gp.Triggers.Right > 0.3f) _virtualRightButton = Microsoft.Xna.Framework.Input.ButtonState.Pressed;
            else if (!_gamepadMouseActive) _virtualRightButton = rawMouseState.RightButton;
            else _virtualRightButton = Microsoft.Xna.Framework.Input.ButtonState.Released;

            // Deactivate if real mouse moves significantly
            if (_gamepadMouseActive && !rightStickMoving && !buttonActive && !leftStickMoving)
            {
                if (TryGetMouseVirtualPosition(rawMouseState, out var realMousePos))
                {
                    int dx = Math.Abs(realMousePos.X - _realMousePositionAtActivation.X);
                    int dy = Math.Abs(realMousePos.Y - _realMousePositionAtActivation.Y);
                    if (dx > 10 || dy > 10)
                    {
                        _gamepadMouseActive = false;
                        _virtualMouseScroll = rawMouseState.ScrollWheelValue;
                        _prevVirtualMouseScroll = _virtualMouseScroll;
                    }
                }
            }

            bool dialogueTextEditing = _editorMode == EditorPlacementMode.Dialogues && _dialogueEditor != null && _dialogueEditor.IsTextEditing;

            bool presenterTextEditing = _visibleWindows.Contains(EditorWindowKind.PresenterEditor) && _presenterEditor != null && _presenterEditor.IsTextEditing;

            // Placement mode is forced to Room here and again further down.
            _editorMode = EditorPlacementMode.Room;

            // A synthetic mouse state is built only when the pad drives the pointer or a trigger
            // is held. Otherwise mouseState stays the raw mouse.
            if (_gamepadMouseActive || gp.Triggers.Left > 0.3f || gp.Triggers.Right > 0.3f)
            {
                var pp = base.GraphicsDevice.PresentationParameters;
                // MouseState holds back-buffer pixels, so virtual coordinates are mapped back
                // through the letterboxed destination rectangle. For example, with destination X
                // 80 and width 640 on a 320-wide virtual screen, virtual X 160 maps to 80 + 0.5 ×
                // 640 = 400.
                var mouseDest = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight, false);
                int mx, my;
                if (_gamepadMouseActive)
                {
                    mx = mouseDest.X + (int)((_virtualMousePosition.X / (float)_vr.VirtualWidth) * mouseDest.Width);
                    my = mouseDest.Y + (int)((_virtualMousePosition.Y / (float)_vr.VirtualHeight) * mouseDest.Height);
                }
                else
                {
                    if (TryGetMouseVirtualPosition(rawMouseState, out var currentMousePos))
                    {
                        mx = mouseDest.X + (int)((currentMousePos.X / (float)_vr.VirtualWidth) * mouseDest.Width);
                        my = mouseDest.Y + (int)((currentMousePos.Y / (float)_vr.VirtualHeight) * mouseDest.Height);
                    }
                    else
                    {
                        // If the real mouse cannot be mapped into the virtual area, its raw
                        // back-buffer coordinates are used as they are.
                        mx = rawMouseState.X;
                        my = rawMouseState.Y;
                    }
                }

                // The arguments are x, y and scroll wheel, then the left, middle and right
                // buttons, then the two X buttons, then the horizontal wheel. The triggers replace
                // the left and right buttons, while middle and X buttons come from the real mouse.
                mouseState = new MouseState(
                    mx, my,
                    _gamepadMouseActive ? _virtualMouseScroll : (int)rawMouseState.ScrollWheelValue,
                    _virtualLeftButton,
                    rawMouseState.MiddleButton,
                    _virtualRightButton,
                    rawMouseState.XButton1,
                    rawMouseState.XButton2,
                    _gamepadMouseActive ? _virtualMouseScroll : (int)rawMouseState.ScrollWheelValue
                );
            }

            // The merged state is kept in a field so it is available beyond this method, alongside
            // the pad state.
            _effectiveMouseState = mouseState;
            _prevGamepadState = gp;
        }
        else
        {
            // No gamepad connected: deactivate virtual mouse
            if (_gamepadMouseActive)
            {
                _gamepadMouseActive = false;
                _virtualMouseScroll = rawMouseState.ScrollWheelValue;
                _prevVirtualMouseScroll = _virtualMouseScroll;
            }
            _effectiveMouseState = rawMouseState;
        }
        // --- End gamepad mouse input integration ---

        if (IsActive)
        {
            if (_gamepadMouseActive)
            {
                _currentCursorPosition = _virtualMousePosition;
            }
            else if (TryGetMouseVirtualPosition(rawMouseState, out var realPos))
            {
                _currentCursorPosition = realPos;
            }
        }

        // An open file browser is modal: it gets all input and the frame returns afterwards. Its
        // bounds are a centred 500 by 400 rectangle, for example (390, 160) on a 1280 by 720
        // virtual screen.
        if (_fileBrowserDialog.IsOpen)
        {
            if (TryGetMouseVirtualPosition(mouseState, out var dialogMousePos))
            {
                int dialogWidth = 500;
                int dialogHeight = 400;
                int dialogX = (_vr.VirtualWidth - dialogWidth) / 2;
                int dialogY = (_vr.VirtualHeight - dialogHeight) / 2;
                var dialogBounds = new Rectangle(dialogX, dialogY, dialogWidth, dialogHeight);

                _fileBrowserDialog.Update(keyboardState, _prevEditorKeyboard, mouseState, _prevMouseState, dialogMousePos, dialogBounds);

                // When the dialog closes this frame with a path, SaveAs mode exports the room and
                // any other mode imports into it. Closing without a path does nothing.
                if (!_fileBrowserDialog.IsOpen && _fileBrowserDialog.ResultPath != null)
                {
                    if (_fileBrowserDialog.Mode == FileBrowserDialogMode.SaveAs)
                        HandleRoomExport(room);
                    else
                        HandleRoomImport(room);
                }
            }

            // The previous states are stored before returning so the click that closed the dialog
            // is not seen again as a fresh press.
            _prevMouseState = mouseState;
            _prevEditorKeyboard = keyboardState;
            return;
        }

        if (_editorMode == EditorPlacementMode.Room)
        {
            // Brings the quick palette's highlight in line with the current selection before input
            // is handled.
            SyncQuickPaletteSelection();
        }

        // Ensure animated entity templates are loaded when AnimatedEntity mode starts
        if (_editorMode == EditorPlacementMode.Room && _animatedEntityEditor != null)
        {
            // Animated entity templates are loaded when first needed, before anything reads the
            // template list.
            EnsureAnimatedEntityTemplates();
        }

        // These flags collect every focused text field in the visible windows. While any is set,
        // single-key shortcuts (layers, Q/E, arrows, Delete) are suppressed, so typing "1" or "q"
        // edits text instead.
        bool characterTextEditing = _editorMode == EditorPlacementMode.Dialogues && _dialogueEditor != null && _dialogueEditor.IsTextEditing;
        bool presenterTextEditing2 = _visibleWindows.Contains(EditorWindowKind.PresenterEditor) && _presenterEditor != null && _presenterEditor.IsTextEditing;
        bool animatedEntityTextEditing = _visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor) && _animatedEntityEditor != null && _animatedEntityEditor.IsAnyTextEditing;
        bool playlistTextEditing = _visibleWindows.Contains(EditorWindowKind.PlaylistEditor) && _videoPlaylistEditor != null && _videoPlaylistEditor.IsTextEditing;
        bool triggerTextEditing = _visibleWindows.Contains(EditorWindowKind.TriggerEditor) && _triggerEditor != null && _triggerEditor.IsTextEditing;
        bool anyTextEditing2 = characterTextEditing || presenterTextEditing2 || animatedEntityTextEditing || playlistTextEditing || triggerTextEditing;

        // Digit keys 1 to 5 select the editing layer directly.
        if (!anyTextEditing2 && IsKeyJustPressed(Keys.D1, keyboardState))
        {
            _editorLayer = 1;
        }
        if (!anyTextEditing2 && IsKeyJustPressed(Keys.D2, keyboardState))
        {
            _editorLayer = 2;
        }
        if (!anyTextEditing2 && IsKeyJustPressed(Keys.D3, keyboardState))
        {
            _editorLayer = 3;
        }
        if (!anyTextEditing2 && IsKeyJustPressed(Keys.D4, keyboardState))
        {
            _editorLayer = 4;
        }
        if (!anyTextEditing2 && IsKeyJustPressed(Keys.D5, keyboardState))
        {
            _editorLayer = 5;
        }
        // Values above 5 are pulled back to 5; values below 1 are not adjusted here.
        if (_editorLayer > 5) _editorLayer = 5;

        _editorMode = EditorPlacementMode.Room;

        // Q and E step the selected tile backwards and forwards.
        if (!anyTextEditing2 && IsKeyJustPressed(Keys.Q, keyboardState))
        {
            CycleSelectedTile(-1);
        }

        if (!anyTextEditing2 && IsKeyJustPressed(Keys.E, keyboardState))
        {
            CycleSelectedTile(1);
        }

        // A positive delta means the wheel moved up; the gamepad scroll feeds the same value
        // through mouseState.
        int scrollDelta = mouseState.ScrollWheelValue - _prevMouseState.ScrollWheelValue;
        if (scrollDelta != 0)
        {
            // Ctrl plus the wheel zooms the canvas. Without Ctrl, the wheel scrolls whatever panel
            // is under the cursor.
            bool ctrlHeld = keyboardState.IsKeyDown(Keys.LeftControl) || keyboardState.IsKeyDown(Keys.RightControl);

            if (ctrlHeld)
            {
                var currentRoom = _world?.CurrentRoom;
                if (currentRoom != null && TryGetMouseVirtualPosition(mouseState, out var ctrlMousePos) &&
                    TryGetMouseWorldPosition(mouseState, currentRoom, out var worldPosBeforeZoom))
                {
                    // Keep the world point under the cursor stationary while zooming.
                    var step = (scrollDelta > 0 ? EditorZoomStep : -EditorZoomStep) * _editorZoom;
                    var newZoom = Math.Clamp(_editorZoom + step, EditorZoomMin, 8f);
                    float centerX = _vr.VirtualWidth / 2f;
                    // The view centre is the horizontal middle, and vertically the middle of the
                    // area below a 64-pixel top band. A 360-high virtual screen gives 64 + 148 =
                    // 212.
                    float centerY = 64f + (_vr.VirtualHeight - 64) / 2f;
                    // This is where the GameplayRect origin would land on screen at the new zoom
                    // with zero pan.
                    float oldScreenX = centerX - (_editorWorldCenter.X - GameplayRect.X) * newZoom;
                    float oldScreenY = centerY - (_editorWorldCenter.Y - GameplayRect.Y) * newZoom;
                    float worldOffsetX = worldPosBeforeZoom.X - GameplayRect.X;
                    float worldOffsetY = worldPosBeforeZoom.Y - GameplayRect.Y;
                    // This is where the origin must land so that the world point under the cursor
                    // lands on the cursor. The pan is the gap between the two positions. For
                    // example, centre 160, view offset 100, cursor 200, world offset 110 and zoom
                    // 2 give -40 and -20, so the pan is 20.
                    float newScreenX = ctrlMousePos.X - worldOffsetX * newZoom;
                    float newScreenY = ctrlMousePos.Y - worldOffsetY * newZoom;
                    _editorPan = new Vector2(newScreenX - oldScreenX, newScreenY - oldScreenY);
                    _editorZoom = newZoom;
                }
                else
                {
                    // When the cursor is not over the room, the zoom changes but the pan stays as
                    // it was.
                    var step = (scrollDelta > 0 ? EditorZoomStep : -EditorZoomStep) * _editorZoom;
                    _editorZoom = Math.Clamp(_editorZoom + step, EditorZoomMin, 8f);
                }
            }
            else if (TryGetMouseVirtualPosition(mouseState, out var wheelPos))
            {
                // Wheel routing checks the animated entity list first and then the visible windows
                // in this fixed order. It tests visibility and bounds, not stacking order, so
                // where windows overlap, the one earlier in this chain receives the scroll.
                if (_editorMode == EditorPlacementMode.Room && _animatedEntityEditor != null && _animatedEntityEditor.IsOverEntityList(wheelPos))
                {
                    _animatedEntityEditor.ScrollEntityList(scrollDelta, BuildAnimatedEntityListEntries());
                }
                else if (_visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor)
                    && _animatedEntityEditor != null && _animatedEntityEditor.Contains(wheelPos))
                {
                    _animatedEntityEditor.ScrollContent(scrollDelta, wheelPos);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.TriggerEditor)
                    && _triggerEditor != null && _triggerEditor.Contains(wheelPos))
                {
                    _triggerEditor.HandleMouseWheel(wheelPos, scrollDelta, _data.Triggers, BuildTriggerEditorLists());
                }
                else if (_visibleWindows.Contains(EditorWindowKind.WeatherEditor)
                    && _weatherEditor != null && _weatherEditor.Contains(wheelPos))
                {
                    _weatherEditor.ScrollList(scrollDelta, _data.Weather.Effects.Count);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.CharacterEditor)
                    && _characterEditor != null && _characterEditor.Contains(wheelPos))
                {
                    _characterEditor.Scroll(scrollDelta);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.DialogueEditor)
                    && _dialogueEditor != null && _dialogueEditor.Contains(wheelPos))
                {
                    _dialogueEditor.HandleScroll(wheelPos, scrollDelta);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.PresenterEditor)
                    && _presenterEditor != null && _presenterEditor.Contains(wheelPos))
                {
                    _presenterEditor.HandleScroll(wheelPos, scrollDelta);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.PlaylistEditor)
                    && _videoPlaylistEditor != null && _videoPlaylistEditor.IsOpen && _videoPlaylistEditor.Contains(wheelPos))
                {
                    _videoPlaylistEditor.HandleScroll(wheelPos, scrollDelta);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.Flags)
                    && _flagsWindowBounds.Contains(wheelPos))
                {
                    HandleFlagsWindowScroll(wheelPos, scrollDelta);
                }
                else if (!TryScrollTilesDropdown(wheelPos, scrollDelta)
                    && !TryScrollToolsDropdown(wheelPos, scrollDelta)
                    && !TryScrollTilesPreview(wheelPos, scrollDelta)
                    && !TryScrollOutliner(room, wheelPos, scrollDelta)
                    && !TryScrollTileInfoPanel(wheelPos, scrollDelta)
                    && !TryScrollQuickPalette(wheelPos, scrollDelta))
                {
                    TryScrollPaletteWindow(wheelPos, scrollDelta);
                }
            }
        }

        // Arrow keys move to the neighbouring room only when no tile, item or animated entity is
        // selected and no text field has focus.
        if (_editorMode == EditorPlacementMode.Room && _selectedTile == null && _selectedItem == null && _selectedAnimatedEntity == null && !anyTextEditing2)
        {
            if (IsKeyJustPressed(Keys.Left, keyboardState))
            {
                TryMoveRoom(Direction.West);
            }

            if (IsKeyJustPressed(Keys.Right, keyboardState))
            {
                TryMoveRoom(Direction.East);
            }

            if (IsKeyJustPressed(Keys.Up, keyboardState))
            {
                TryMoveRoom(Direction.North);
            }

            if (IsKeyJustPressed(Keys.Down, keyboardState))
            {
                TryMoveRoom(Direction.South);
            }
        }

        // Releasing the left button ends any UI capture that began with a press over a panel.
        if (mouseState.LeftButton == ButtonState.Released)
        {
            _uiMouseCapture = false;
        }

        // Cancel multi-placement drag on right-click
        if (_editorMode == EditorPlacementMode.Room && _placementDragActive && mouseState.RightButton == ButtonState.Pressed && _prevMouseState.RightButton != ButtonState.Pressed)
        {
            CancelPlacementDrag();
            _prevMouseState = mouseState;
            _prevEditorKeyboard = keyboardState;
            return;
        }

        bool isMouseOverUi = false;
        bool uiClickStarted = false;
        var mousePosition = new Point();
        // While the left button is held, the unclamped position is tried first so drags can go
        // past the virtual edge. Otherwise, or if that fails, the clamped position is written into
        // mousePosition.
        if ((mouseState.LeftButton == ButtonState.Pressed && TryGetMouseVirtualPositionUnclamped(mouseState, out mousePosition)) || (TryGetMouseVirtualPosition(mouseState, out mousePosition)))
        {
            UpdateTilesDropdownHover(mousePosition);
            UpdateSpecialDropdownHover(mousePosition);
            UpdateToolsDropdownHover(mousePosition);
            isMouseOverUi = IsMouseOverEditorUI(mousePosition);
            // A press that begins over the UI sets capture, so the canvas handler can ignore a
            // drag that started on a panel.
            if (isMouseOverUi && mouseState.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton != ButtonState.Pressed)
            {
                uiClickStarted = true;
                _uiMouseCapture = true;
            }

            // Tile context menu click handling (right-click menu for tiles/buttons)
            if (_editorMode == EditorPlacementMode.Room && _tileContextMenuOpen && mouseState.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton != ButtonState.Pressed)
            {
                if (TryHandleTileContextMenuClick(mousePosition, room, mouseState))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouseState;
                    _prevEditorKeyboard = keyboardState;
                    return;
                }

                // Click outside context menu - close it
                CloseTileContextMenu();
                _uiMouseCapture = true;
                _prevMouseState = mouseState;
                _prevEditorKeyboard = keyboardState;
                return;
            }

            // An active drag or resize of the outliner, a palette window or the quick palette
            // keeps the handlers below running even when the button state alone would not.
            bool popupResizing = _outlinerWindow.Dragging || _outlinerWindow.Resizing || _outlinerScrollDragging
                || _editorPaletteWindows.Any(w => w.Dragging || w.Resizing) || _quickPaletteDragging
                || _quickPaletteResizing;
            UpdatePaletteHover(mousePosition);
            UpdateTileHoverPreview(mousePosition);

            // The handlers run while the button is held, during a drag or resize, and on the frame
            // of release (previous state pressed), so they can finish what they started.
            if (mouseState.LeftButton == ButtonState.Pressed || popupResizing || _prevMouseState.LeftButton == ButtonState.Pressed)
            {
                // The tint and colour-replace pickers take drags ahead of any window move or
                // resize.
                if (UpdateTileTintPickerDrag(mousePosition, room, mouseState))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouseState;
                    _prevEditorKeyboard = keyboardState;
                    return;
                }

                if (UpdateColorReplacePickerDrag(mousePosition, room, mouseState))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouseState;
                    _prevEditorKeyboard = keyboardState;
                    return;
                }

                // Palette, quick palette, outliner and generic window drag are tried in that
                // order, and the first that claims the mouse ends the frame.
                if (UpdatePaletteDragOrResize(mousePosition, mouseState) || UpdateQuickPaletteDragOrResize(mousePosition, mouseState) || UpdateOutlinerDragOrResize(mousePosition, mouseState) || UpdateEditorWindowDrag(mousePosition, mouseState, _prevMouseState))
                {
                    _prevMouseState = mouseState;
                    _prevEditorKeyboard = keyboardState;
                    return;
                }

                // Bring a window to front on the initial press over its title bar.
                // Done after drag-claim so children (e.g. the outliner row Lock button) get first chance.
                if (_prevMouseState.LeftButton != ButtonState.Pressed && TryHandleTopmostEditorWindowClick(mousePosition, room, keyboardState, mouseState, _prevMouseState))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouseState;
                    _prevEditorKeyboard = keyboardState;
                    return;
                }

                // While the button is down or just released over one of the listed windows, the
                // frame stops here so the input cannot fall through to the room canvas.
                // GeneralSettings is tested against its panel rectangle and falls through when the
                // press is outside it.
                if (IsMouseOverEditorUiExcludingOutliner(mousePosition))
                {
                    EditorWindowKind? hitKind = GetTopmostEditorWindowKindAt(mousePosition);
                    if (hitKind.HasValue)
                    {
                        switch (hitKind.Value)
                        {
                            case EditorWindowKind.AnimatedEntityEditor when _animatedEntityEditor != null && _animatedEntityEditor.Contains(mousePosition):
                                _prevMouseState = mouseState;
                                _prevEditorKeyboard = keyboardState;
                                return;
                            case EditorWindowKind.TriggerEditor when _triggerEditor != null && _triggerEditor.Contains(mousePosition):
                                _prevMouseState = mouseState;
                                _prevEditorKeyboard = keyboardState;
                                return;
                            case EditorWindowKind.WeatherEditor when _weatherEditor != null && _weatherEditor.Contains(mousePosition):
                                _prevMouseState = mouseState;
                                _prevEditorKeyboard = keyboardState;
                                return;
                            case EditorWindowKind.CharacterEditor when _characterEditor != null && _characterEditor.Contains(mousePosition):
                                _prevMouseState = mouseState;
                                _prevEditorKeyboard = keyboardState;
                                return;
                            case EditorWindowKind.DialogueEditor when _dialogueEditor != null && _dialogueEditor.Contains(mousePosition):
                                _prevMouseState = mouseState;
                                _prevEditorKeyboard = keyboardState;
                                return;
                            case EditorWindowKind.PresenterEditor when _presenterEditor != null && _presenterEditor.Contains(mousePosition):
                                _prevMouseState = mouseState;
                                _prevEditorKeyboard = keyboardState;
                                return;
                            case EditorWindowKind.GeneralSettings:
                                var gsRect = GetGeneralSettingsPanelRect();
                                if (gsRect.Contains(mousePosition))
                                {
                                    _prevMouseState = mouseState;
                                    _prevEditorKeyboard = keyboardState;
                                    return;
                                }
                                break;
                        }
                    }
                }
            }

            // Animated entity editor interaction
            if (_editorMode == EditorPlacementMode.Room && _animatedEntityEditor != null)
            {
                // Only the window on top at the cursor receives this input; windows underneath it
                // are skipped.
                var editorKind = GetTopmostEditorWindowKindAt(mousePosition);
                if (editorKind == EditorWindowKind.AnimatedEntityEditor)
                {
                    // Template list click
                    if (mouseState.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton != ButtonState.Pressed)
                    {
                        var templateEntries = BuildAnimatedEntityListEntries();
                        // A delete click removes the selected template. When no template is
                        // selected (index below 0), the click goes on to the list instead.
                        if (_animatedEntityEditor.IsDeleteClick(mousePosition))
                        {
                            int deleteScroll = _animatedEntityEditor.SelectedEntityIndex;
                            if (deleteScroll >= 0)
                            {
                                DeleteAnimatedTemplateByIndexSafe(deleteScroll);
                                _prevMouseState = mouseState;
                                _prevEditorKeyboard = keyboardState;
                                return;
                            }
                        }

                        float now = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
                        // A double-click requires the exact same pixel within 0.3 seconds. For
                        // example, a click stored at 10.00 s and a second click at the same point
                        // at 10.25 s counts.
                        bool isDoubleClick = mousePosition == _templateListLastClickPos && now - _templateListLastClickTime < 0.3f;

                        int clicked = _animatedEntityEditor.HandleEntityListClick(
                            mousePosition, templateEntries, isDoubleClick);

                        if (clicked >= 0)
                        {
                            // After a double-click the record is reset, so a third quick click
                            // starts a new pair instead of forming another double.
                            if (!isDoubleClick)
                            {
                                _templateListLastClickPos = mousePosition;
                                _templateListLastClickTime = now;
                            }
                            else
                            {
                                _templateListLastClickPos = Point.Zero;
                                _templateListLastClickTime = 0f;
                            }
                            SelectAnimatedTemplateByIndex(clicked);
                            uiClickStarted = true;
                            isMouseOverUi = true;
                            _prevMouseState = mouseState;
                            _prevEditorKeyboard = keyboardState;
                            return;
                        }

                        if (_animatedEntityEditor.HandlePreviewHandleDown(mousePosition, true, _selectedAnimatedEntity, TryGetSpriteById, out bool movementApplied))
                        {
                            if (movementApplied)
                            {
                                // When a placed entity is being edited, its animation cache is
                                // rebuilt and its active animation reapplied so the change shows,
                                // and the room is marked dirty. Template edits instead mark game
                                // data dirty and save at once.
                                if (_animatedEntityEditor.EditSelected && _selectedAnimatedEntity != null)
                                {
                                    _selectedAnimatedEntity.RebuildAnimationCache();
                                    _selectedAnimatedEntity.SetActiveAnimation(_selectedAnimatedEntity.Data.ActiveAnimationId);
                                    _editorDirty = true;
                                }
                                else
                                {
                                    _editorDataDirty = true;
                                    SaveGameData();
                                }
                            }
                            uiClickStarted = true;
                            isMouseOverUi = true;
                            _prevMouseState = mouseState;
                            _prevEditorKeyboard = keyboardState;
                            return;
                        }

                        // Dragging from the preview while not editing a placed instance starts
                        // placement. It turns on place mode, clears the selection and begins an
                        // AnimatedEntity placement drag.
                        if (!_animatedEntityEditor.EditSelected && _animatedEntityEditor.StartPreviewDrag(mousePosition, true))
                        {
                            _animatedEntityEditor.PlaceMode = true;
                            _selectedAnimatedEntity = null;
                            BeginPlacementDrag(PlacementDragKind.AnimatedEntity);
                            uiClickStarted = true;
                            isMouseOverUi = true;
                            _prevMouseState = mouseState;
                            _prevEditorKeyboard = keyboardState;
                            return;
                        }
                    }

                    // Preview handle drag (continue / end)
                    if (_animatedEntityEditor != null && _animatedEntityEditor.IsHandleDragging)
                    {
                        if (mouseState.LeftButton == ButtonState.Pressed)
                        {
                            if (_animatedEntityEditor.UpdatePreviewHandleDrag(mousePosition, _selectedAnimatedEntity, TryGetSpriteById))
                            {
                                if (_animatedEntityEditor.EditSelected && _selectedAnimatedEntity != null)
                                {
                                    _selectedAnimatedEntity.RebuildAnimationCache();
                                    _selectedAnimatedEntity.SetActiveAnimation(_selectedAnimatedEntity.Data.ActiveAnimationId);
                                    _editorDirty = true;
                                }
                                else
                                {
                                    _editorDataDirty = true;
                                }
                            }
                            _prevMouseState = mouseState;
                            _prevEditorKeyboard = keyboardState;
                            return;
                        }
                        else
                        {
                            _animatedEntityEditor.EndPreviewHandleDrag();
                            if (_editorDataDirty) SaveGameData();
                        }
                    }

                    // Preview pan (middle/right drag)
                    if (_animatedEntityEditor != null && GetTopmostEditorWindowKindAt(mousePosition) == EditorWindowKind.AnimatedEntityEditor)
                    {
                        // A fresh middle or right press starts a preview pan, holding either
                        // button continues it, and releasing both ends it.
                        var pmButton = mouseState.MiddleButton == ButtonState.Pressed && _prevMouseState.MiddleButton != ButtonState.Pressed;
                        var prButton = mouseState.RightButton == ButtonState.Pressed && _prevMouseState.RightButton != ButtonState.Pressed;
                        var panPressed = mouseState.MiddleButton == ButtonState.Pressed || mouseState.RightButton == ButtonState.Pressed;
                        if (pmButton || prButton)
                        {
                            if (_animatedEntityEditor.StartPreviewPan(mousePosition, true))
                            {
                                _prevMouseState = mouseState;
                                _prevEditorKeyboard = keyboardState;
                                return;
                            }
                        }
                        else if (panPressed)
                        {
                            _animatedEntityEditor.UpdatePreviewPan(mousePosition);
                            _prevMouseState = mouseState;
                            _prevEditorKeyboard = keyboardState;
                            return;
                        }
                        else if (_prevMouseState.MiddleButton == ButtonState.Pressed || _prevMouseState.RightButton == ButtonState.Pressed)
                        {
                            _animatedEntityEditor.EndPreviewPan();
                        }
                    }
                }

                // Animated entity editor: drag tiles/items/entities into spritesheet for editing
                if (!_lassoActive && editorKind == EditorWindowKind.AnimatedEntityEditor && _animatedEntityEditor != null)
                {
                    // The booleans passed are "button held now" and "button was up last frame", so
                    // the handler can tell a new press from a continued drag. A lasso in progress
                    // disables this.
                    if (_animatedEntityEditor.HandleDrag(mousePosition, mouseState.LeftButton == ButtonState.Pressed, _prevMouseState.LeftButton == ButtonState.Released))
                    {
                        _prevMouseState = mouseState;
                        _prevEditorKeyboard = keyboardState;
                        return;
                    }
                }
            }

            // Character editor drag handling
            if (_visibleWindows.Contains(EditorWindowKind.CharacterEditor) && _characterEditor != null && !_lassoActive)
            {
                var editorKind = GetTopmostEditorWindowKindAt(mousePosition);
                if (editorKind == EditorWindowKind.CharacterEditor)
                {
                    // Same drag contract as the animated entity editor, applied to the character
                    // editor when it is topmost.
                    if (_characterEditor.HandleDrag(mousePosition, mouseState.LeftButton == ButtonState.Pressed, _prevMouseState.LeftButton == ButtonState.Released))
                    {
                        _prevMouseState = mouseState;
                        _prevEditorKeyboard = keyboardState;
                        return;
                    }
                }
            }

            // Dialogue editor drag and interactions
            if (_visibleWindows.Contains(EditorWindowKind.DialogueEditor) && _dialogueEditor != null && !_lassoActive)
            {
                var editorKind = GetTopmostEditorWindowKindAt(mousePosition);
                if (editorKind == EditorWindowKind.DialogueEditor)
                {
                    // Same drag contract for the dialogue editor.
                    if (_dialogueEditor.HandleDrag(mousePosition, mouseState.LeftButton == ButtonState.Pressed, _prevMouseState.LeftButton == ButtonState.Released))
                    {
                        _prevMouseState = mouseState;
                        _prevEditorKeyboard = keyboardState;
                        return;
                    }
                }
            }

            // Presenter editor drag handling
            if (_visibleWindows.Contains(EditorWindowKind.PresenterEditor) && _presenterEditor != null && !_lassoActive)
            {
                var editorKind = GetTopmostEditorWindowKindAt(mousePosition);
                if (editorKind == EditorWindowKind.PresenterEditor)
                {
                    // Same drag contract for the presenter editor.
                    if (_presenterEditor.HandleDrag(mousePosition, mouseState.LeftButton == ButtonState.Pressed, _prevMouseState.LeftButton == ButtonState.Released))
                    {
                        _prevMouseState = mouseState;
                        _prevEditorKeyboard = keyboardState;
                        return;
                    }
                }
            }

            // Tile Info field editing
            if (_editorMode == EditorPlacementMode.Room)
            {
                var editorKind = GetTopmostEditorWindowKindAt(mousePosition);
                if (editorKind == EditorWindowKind.TileInfo)
                {
                    // Filtering out keys that were already down leaves only keys pressed this
                    // frame. KeyToChar's null becomes '\0', so handlers still see non-character
                    // keys through the key argument.
                    foreach (Keys key in keyboardState.GetPressedKeys())
                    {
                        if (_prevEditorKeyboard.IsKeyDown(key)) continue;

                        char? ch = KeyToChar(key, keyboardState);
                        char c = ch ?? '\0';

                        // ItemTeleport numeric input
                        if (HandleItemTeleportTextInput(c, key, room))
                        {
                            _prevMouseState = mouseState;
                            _prevEditorKeyboard = keyboardState;
                            return;
                        }
                    }
                }
            }

            // Dialogues Editor Interactions
            if (_visibleWindows.Contains(EditorWindowKind.DialogueEditor) && _dialogueEditor != null)
            {
                var editorKind = GetTopmostEditorWindowKindAt(mousePosition);
                if (editorKind == EditorWindowKind.DialogueEditor)
                {
                    foreach (Keys key in keyboardState.GetPressedKeys())
                    {
                        if (_prevEditorKeyboard.IsKeyDown(key)) continue;

                        char? ch = KeyToChar(key, keyboardState);
                        char c = ch ?? '\0';
                        // Every key the dialogue editor accepts saves the game data immediately.
                        if (_dialogueEditor.HandleTextInput(c, key))
                        {
                            _editorDataDirty = true;
                            SaveGameData();
                        }
                    }
                }
            }

            // Animated entity editor text input
            if (_visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor) && _animatedEntityEditor != null)
            {
                // Templates are ensured first, because the rename handler below edits the template
                // list.
                EnsureAnimatedEntityTemplates();
                // A toggles ApplySpriteMode, but only while none of the window's text fields has
                // focus.
                if (!_animatedEntityEditor.IsAnyTextEditing && IsKeyJustPressed(Keys.A, keyboardState))
                {
                    _animatedEntityEditor.ApplySpriteMode = !_animatedEntityEditor.ApplySpriteMode;
                }

                _animatedEntityEditor.UpdateTemplateRenameCaret(_currentGameTime);
                // Backspace and Delete are passed on every frame they are held, not just when
                // first pressed, together with the previous keyboard and time. The loop below
                // skips them so they are not handled twice.
                var backspaceDown = keyboardState.IsKeyDown(Keys.Back);
                var deleteDown = keyboardState.IsKeyDown(Keys.Delete);
                if (backspaceDown || deleteDown)
                {
                    var nav = backspaceDown ? Keys.Back : Keys.Delete;
                    // Movement numeric fields take keys before template renaming. Whichever
                    // consumes a key saves the data and ends the frame.
                    if (_animatedEntityEditor.HandleMovementNumericInput('\0', nav, keyboardState, _prevEditorKeyboard, _currentGameTime, _selectedAnimatedEntity))
                    {
                        SaveGameData();
                        _prevMouseState = mouseState;
                        _prevEditorKeyboard = keyboardState;
                        return;
                    }
                    if (_animatedEntityEditor.HandleTemplateRenameInput('\0', nav, keyboardState, _prevEditorKeyboard, _currentGameTime, _data.AnimatedEntityTemplates))
                    {
                        SaveGameData();
                        _prevMouseState = mouseState;
                        _prevEditorKeyboard = keyboardState;
                        return;
                    }
                }

                foreach (Keys key in keyboardState.GetPressedKeys())
                {
                    if (key == Keys.Back || key == Keys.Delete) continue;
                    if (_prevEditorKeyboard.IsKeyDown(key)) continue;

                    char? ch = KeyToChar(key, keyboardState);
                    char c = ch ?? '\0';

                    if (_animatedEntityEditor.HandleMovementNumericInput(c, key, keyboardState, _prevEditorKeyboard, _currentGameTime, _selectedAnimatedEntity))
                    {
                        SaveGameData();
                        _prevMouseState = mouseState;
                        _prevEditorKeyboard = keyboardState;
                        return;
                    }

                    if (_animatedEntityEditor.HandleTemplateRenameInput(c, key, keyboardState, _prevEditorKeyboard, _currentGameTime, _data.AnimatedEntityTemplates))
                    {
                        SaveGameData();
                        _prevMouseState = mouseState;
                        _prevEditorKeyboard = keyboardState;
                        return;
                    }
                }
            }

            // Presenter editor text input
            if (_visibleWindows.Contains(EditorWindowKind.PresenterEditor) && _presenterEditor != null)
            {
                var editorKind = GetTopmostEditorWindowKindAt(mousePosition);
                // Presenter keys are also delivered while one of its text fields has focus, even
                // if the cursor is over another window.
                if (editorKind == EditorWindowKind.PresenterEditor || _presenterEditor.IsTextEditing)
                {
                    foreach (Keys key in keyboardState.GetPressedKeys())
                    {
                        if (_prevEditorKeyboard.IsKeyDown(key)) continue;

                        char? ch = KeyToChar(key, keyboardState);
                        char c = ch ?? '\0';
                        if (_presenterEditor.HandleTextInput(c, key))
                        {
                            _editorDataDirty = true;
                            SaveGameData();
                        }
                    }
                }
            }

            // Trigger editor text input
            if (_visibleWindows.Contains(EditorWindowKind.TriggerEditor) && _triggerEditor != null)
            {
                var editorKind = GetTopmostEditorWindowKindAt(mousePosition);
                if (editorKind == EditorWindowKind.TriggerEditor)
                {
                    foreach (Keys key in keyboardState.GetPressedKeys())
                    {
                        if (_prevEditorKeyboard.IsKeyDown(key)) continue;

                        char? ch = KeyToChar(key, keyboardState);
                        char c = ch ?? '\0';
                        // Trigger text input receives the trigger list, and each accepted key
                        // saves the game data.
                        if (_triggerEditor.HandleTextInput(c, key, _data.Triggers))
                        {
                            _editorDataDirty = true;
                            SaveGameData();
                        }
                    }
                }
            }

            // Playlist editor text input
            if (_visibleWindows.Contains(EditorWindowKind.PlaylistEditor) && _videoPlaylistEditor != null && _videoPlaylistEditor.IsOpen && _videoPlaylistEditor.IsTextEditing)
            {
                foreach (Keys key in keyboardState.GetPressedKeys())
                {
                    if (_prevEditorKeyboard.IsKeyDown(key)) continue;

                    char? ch = KeyToChar(key, keyboardState);
                    char c = ch ?? '\0';
                    _videoPlaylistEditor.HandleTextInput(c, key);
                }
            }

            // Right-click opens context menu for tiles and buttons (room editor only)
            if (_editorMode == EditorPlacementMode.Room && mouseState.RightButton == ButtonState.Pressed && _prevMouseState.RightButton != ButtonState.Pressed)
            {
                // Right-click targets are tried in order: outliner, tile context menu, tiles
                // preview, then palette window. The first that handles it ends the frame.
                if (TryHandleOutlinerRightClick(room, mousePosition, mouseState)
                    || TryHandleTileContextMenuRightClick(room, mousePosition, isMouseOverUi, mouseState)
                    || TryHandleTilesPreviewRightClick(mousePosition)
                    || TryHandlePaletteWindowRightClick(mousePosition))
                {
                    _prevMouseState = mouseState;
                    _prevEditorKeyboard = keyboardState;
                    return;
                }
            }

            if (_editorMode == EditorPlacementMode.Room && mouseState.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton != ButtonState.Pressed)
            {
                // Tile Info panel clicks are checked before quick palette clicks, and either one
                // captures the mouse.
                if (TryHandleTileInfoPanelClick(mousePosition, room) ||
                    TryHandleQuickPaletteClick(mousePosition))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouseState;
                    _prevEditorKeyboard = keyboardState;
                    return;
                }
            }

            if (mouseState.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton != ButtonState.Pressed)
            {
                // Handle room title editing confirmation (only when room title editing is active)
                if (_roomNameEditing && TryHandleRoomTitleClick(mousePosition, room))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouseState;
                    _prevEditorKeyboard = keyboardState;
                    return;
                }
                else if (_roomNameEditing)
                {
                    var buttonRect = GetTilesDropdownButtonRect();
                    int titleY = buttonRect.Bottom + 4;
                    int titleX = buttonRect.X;
                    int toolbarRowHeight = GetTilesDropdownRowHeight();
                    int editButtonHeight = GetTilesDropdownRowHeight();
                    int editButtonGap = 8;
                    int editButtonWidth = 50;
                    // The edit button is at least 50 pixels wide, or the label width plus 12; a
                    // 60-pixel label gives 72.
                    if (TryMeasureEditorText("Edit title", out var titleTextSize))
                        editButtonWidth = Math.Max(50, titleTextSize.X + 12);
                    var editButtonRect = GetRoomTitleEditButtonRect(room, titleX, titleY, editButtonWidth, editButtonHeight, editButtonGap);
                    // The card extends to the edit button's right edge, or to the dropdown
                    // button's width when there is no edit button. Its height is one toolbar row
                    // plus the palette header plus 18.
                    int titleCardWidth = editButtonRect.HasValue ? editButtonRect.Value.Right - titleX : GetTilesDropdownButtonWidth();
                    int titleCardHeight = toolbarRowHeight + PaletteHeaderHeight + 18;
                    var titleCardRect = new Rectangle(titleX, titleY, titleCardWidth, titleCardHeight);
                    if (!titleCardRect.Contains(mousePosition))
                    {
                        // This repeats the Enter commit: the name goes to the edited language of
                        // an existing record, or into a new empty record. The click is not
                        // consumed and continues to the toolbar handlers below.
                        string roomName = _roomNameText.Trim();
                        var roomMap = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
                        if (roomMap != null)
                        {
                            roomMap.SetDescription(_roomNameEditLanguage, roomName);
                            room.SetNamesByLanguage(roomMap.GetNamesByLanguage());
                        }
                        else
                        {
                            room.SetName(roomName);
                            roomMap = new RoomMapData
                            {
                                RoomId = room.Id,
                                Width = room.PixelWidth,
                                Height = room.PixelHeight,
                                Description = roomName,
                            };
                            roomMap.SetTiles(new List<TilePlacementData>(), GameDataSaver.GetOptions());
                            _data.RoomMaps.Add(roomMap);
                        }
                        _editorDirty = true;
                        _roomNameEditing = false;
                        SaveGameData();
                    }
                }

                // Toolbar targets are tried in order, and the first that handles the click
                // captures the mouse and ends the frame. The room title click is offered here
                // again for when no rename is in progress.
                if (TryHandleSpecialDropdownClick(mousePosition) ||
                    TryHandleTilesDropdownClick(mousePosition) ||
                    TryHandleToolsDropdownClick(mousePosition) ||
                    TryHandleToolsMenuDropdownClick(mousePosition) ||
                    TryHandleRoomTitleClick(mousePosition, room) ||
                    TryHandlePaletteWindowClick(mousePosition, mouseState))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouseState;
                    _prevEditorKeyboard = keyboardState;
                    return;
                }
            }
        }

        if (_editorMode == EditorPlacementMode.Room)
        {
            // The canvas handler gets the UI flags so it can ignore presses that began on a panel.
            HandleRoomEditor(room, mouseState, keyboardState, isMouseOverUi, uiClickStarted);
        }

        if (_editorMode == EditorPlacementMode.Room)
        {
            // Keeps the outliner's highlighted rows in line with the canvas selection after canvas
            // edits.
            SyncOutlinerSelection(room);
        }

        if (_editorMode == EditorPlacementMode.Room)
        {
            if (!(anyTextEditing2 || _roomNameEditing || _groupNameEditing))
            {
                // Delete acts only when no text field has focus and the mouse is over the UI, a UI
                // click started, or capture is held.
                if (isMouseOverUi || uiClickStarted || _uiMouseCapture)
                {
                    if (IsKeyJustPressed(Keys.Delete, keyboardState))
                    {
                        bool deleted = false;

                        // Only one kind is deleted per press, in this priority: multi-selection,
                        // then tile, then item (found by its position), then animated entity.
                        if (HasMultiSelection())
                        {
                            RemoveSelectedItems(room);
                            deleted = true;
                        }
                        else if (_selectedTile != null)
                        {
                            RemoveSelectedTile(room);
                            deleted = true;
                        }
                        else if (_selectedItem != null)
                        {
                            RemoveItemAt(room, _selectedItem.Position);
                            deleted = true;
                        }
                        else if (_selectedAnimatedEntity != null)
                        {
                            RemoveAnimatedEntityAt(room, _selectedAnimatedEntity.Position);
                            _selectedAnimatedEntity = null;
                            deleted = true;
                        }

                        if (deleted)
                        {
                            // A deletion writes the room map at once and then clears the dirty
                            // flag.
                            _editorDirty = true;
                            SaveCurrentRoomMap(room);
                            _editorDirty = false;
                        }
                    }
                }
            }
        }

        if (TryGetMouseVirtualPosition(mouseState, out var worldMousePosition))
        {
            // A middle press records the mouse and the current pan. While held, the pan becomes
            // the start pan plus the mouse displacement in virtual pixels: a start pan of (10, 0)
            // and a move 30 pixels right gives (40, 0). Release ends panning.
            if (mouseState.MiddleButton == ButtonState.Pressed && _prevMouseState.MiddleButton != ButtonState.Pressed)
            {
                _editorPanning = true;
                _editorPanStartMouse = worldMousePosition;
                _editorPanStartOffset = _editorPan;
            }
            else if (_editorPanning && mouseState.MiddleButton == ButtonState.Pressed)
            {
                var delta = worldMousePosition - _editorPanStartMouse;
                _editorPan = _editorPanStartOffset + new Vector2(delta.X, delta.Y);
            }
            else if (_editorPanning && mouseState.MiddleButton == ButtonState.Released)
            {
                _editorPanning = false;
            }
        }

        if (IsActive)
        {
            // While the pad drives the pointer, the previous mouse state is rebuilt from the
            // virtual pointer, the previous virtual buttons and the previous scroll value, with
            // the middle and X buttons released.
            if (_gamepadMouseActive)
            {
                var pp = base.GraphicsDevice.PresentationParameters;
                var mouseDest = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight, false);
                int mx = mouseDest.X + (int)((_virtualMousePosition.X / (float)_vr.VirtualWidth) * mouseDest.Width);
                int my = mouseDest.Y + (int)((_virtualMousePosition.Y / (float)_vr.VirtualHeight) * mouseDest.Height);

                _prevMouseState = new MouseState(
                    mx, my,
                    _prevVirtualMouseScroll,
                    _prevVirtualLeftButton,
                    Microsoft.Xna.Framework.Input.ButtonState.Released,
                    _prevVirtualRightButton,
                    Microsoft.Xna.Framework.Input.ButtonState.Released,
                    Microsoft.Xna.Framework.Input.ButtonState.Released,
                    _prevVirtualMouseScroll
                );
            }
            else
            {
                // When the window is not focused, _prevMouseState is not updated here, which
                // matches the reuse of the previous state at the top of the method.
                _prevMouseState = mouseState;
            }
        }
        // The previous keyboard is updated on this path whether or not the window has focus.
        _prevEditorKeyboard = keyboardState;
    }
}
