/*
 * Runs one frame of the room editor. It sends keystrokes to whichever single-line field is open,
 * advances previews and weather, and folds the first connected gamepad into a synthetic mouse. It
 * then routes wheel, click, drag and key input through a fixed priority order: modal dialog,
 * context menu, window drags, editor windows, text input, right-click menus, palettes and
 * dropdowns. It returns as soon as one of them claims the event. Input that nothing claims falls
 * through to HandleRoomEditor, outliner sync, the Delete shortcut and middle-button panning. Every
 * exit first stores the mouse and keyboard into _prevMouseState and _prevEditorKeyboard, because
 * the next frame detects presses by comparing against them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO.Compression;
using Selvador.Data;
using Selvador.UI;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Edge detection depends on state carried between calls: _prevMouseState, _prevEditorKeyboard,
    /// and the virtual gamepad buttons and scroll. Each call therefore assumes the previous one
    /// stored its input before returning.
    /// </summary>
    private void UpdateEditor(GameTime gameTime)
    {
        // Without a world or a tilemap renderer there is nothing to edit. The method returns
        // before touching any input state, so the previous-frame snapshots stay as they were.
        if (_world == null || _tilemapRenderer == null) return;

        // Video playback advances by the real elapsed seconds even in the editor. For example, a
        // 60 Hz frame passes about 0.0167.
        _videoPlaybackService?.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        // Stored for later use within this frame: double-click timing in the template list and
        // caret blinking in the animated entity editor both read _currentGameTime.
        _currentGameTime = gameTime;
        Room room = _world.CurrentRoom;
        // The undo history is set up for the current room before any input can modify it, so the
        // first edit after switching rooms has a baseline to undo to.
        EnsureMapEditorUndoHistoryInitialized(room);
        // Pending editor data is flushed at the start of every frame, so changes flagged during
        // the previous frame are written even if this frame exits early.
        SaveEditorDataIfChanged();
        // Each open single-line field below reads its own keyboard snapshot and passes
        // _prevEditorKeyboard so HandleBasicTextEditing can tell new presses from held keys. The
        // last argument is the maximum length: 64 characters for the room name.
        if (_roomNameEditing)
        {
            KeyboardState roomNameKeyboard = Keyboard.GetState();
            TextEditResult roomNameResult = HandleBasicTextEditing(roomNameKeyboard, _prevEditorKeyboard, ref _roomNameText, ref _roomNameCaretPosition, RoomNameMaxLength);
            if (roomNameResult == TextEditResult.Committed)
            {
                // Commit path. The trimmed text becomes the room's name in the language being
                // edited. If no RoomMapData exists yet for this room, one is created at the room's
                // pixel size with an empty tile list, so the name has somewhere to be stored and
                // saved.
                string name = _roomNameText.Trim();
                var roomMap = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
                if (roomMap != null)
                {
                    // An existing map stores names per language. The room then gets the whole
                    // refreshed name set, not just the one edited string.
                    roomMap.SetDescription(_roomNameEditLanguage, name);
                    room.SetNamesByLanguage(roomMap.GetNamesByLanguage());
                }
                else
                {
                    room.SetName(name);
                    roomMap = new RoomMapData { RoomId = room.Id, Width = room.PixelWidth, Height = room.PixelHeight, Description = name };
                    roomMap.SetTiles(new List<TilePlacementData>(), GameDataSaver.GetOptions());
                    _data.RoomMaps.Add(roomMap);
                }
                // The room is marked dirty and the game data is saved right away, so a renamed
                // room survives even if the editor is closed before the next save.
                _editorDirty = true;
                _roomNameEditing = false;
                SaveGameData();
            }
            else if (roomNameResult == TextEditResult.Cancelled)
            {
                _roomNameEditing = false;
            }
            // Overwriting _prevEditorKeyboard with this snapshot makes the keys typed here look
            // already held to the per-key loops further down. Those loops skip keys down in
            // _prevEditorKeyboard, so typed characters are not also sent to other windows.
            _prevEditorKeyboard = roomNameKeyboard;
        }

        // The group name field follows the same pattern with a 64-character limit. Committing
        // hands off to FinishGroupNameEditing, which receives the current room.
        if (_groupNameEditing)
        {
            KeyboardState groupKeyboard = Keyboard.GetState();
            TextEditResult result = HandleBasicTextEditing(groupKeyboard, _prevEditorKeyboard, ref _groupNameText, ref _groupNameCaretPosition, 64);
            if (result == TextEditResult.Committed)
            {
                FinishGroupNameEditing(room);
            }
            else if (result == TextEditResult.Cancelled)
            {
                _groupNameEditing = false;
            }
            _prevEditorKeyboard = groupKeyboard;
        }

        // Outliner renaming reads the keyboard inside HandleOutlinerRenaming instead of following
        // the inline pattern used by the other fields.
        if (_outlinerRenaming)
        {
            HandleOutlinerRenaming(room);
        }

        // Map width and height fields allow at most 4 characters. Parsing and applying the value
        // happen in the Finish methods, only on commit; cancelling just closes the field.
        if (_mapWidthEditing)
        {
            KeyboardState widthKeyboard = Keyboard.GetState();
            TextEditResult result = HandleBasicTextEditing(widthKeyboard, _prevEditorKeyboard, ref _mapWidthText, ref _mapWidthCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishMapWidthEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _mapWidthEditing = false;
            }
            _prevEditorKeyboard = widthKeyboard;
        }

        if (_mapHeightEditing)
        {
            KeyboardState heightKeyboard = Keyboard.GetState();
            TextEditResult result = HandleBasicTextEditing(heightKeyboard, _prevEditorKeyboard, ref _mapHeightText, ref _mapHeightCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishMapHeightEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _mapHeightEditing = false;
            }
            _prevEditorKeyboard = heightKeyboard;
        }

        // The start room id field allows 6 characters. The start X and Y fields below allow 4.
        if (_startRoomIdEditing)
        {
            KeyboardState startKeyboard = Keyboard.GetState();
            TextEditResult result = HandleBasicTextEditing(startKeyboard, _prevEditorKeyboard, ref _startRoomIdText, ref _startRoomIdCaretPosition, 6);
            if (result == TextEditResult.Committed)
            {
                FinishStartRoomIdEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _startRoomIdEditing = false;
            }
            _prevEditorKeyboard = startKeyboard;
        }

        if (_startXEditing)
        {
            KeyboardState startXKeyboard = Keyboard.GetState();
            TextEditResult result = HandleBasicTextEditing(startXKeyboard, _prevEditorKeyboard, ref _startXText, ref _startXCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishStartXEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _startXEditing = false;
            }
            _prevEditorKeyboard = startXKeyboard;
        }

        if (_startYEditing)
        {
            KeyboardState startYKeyboard = Keyboard.GetState();
            TextEditResult result = HandleBasicTextEditing(startYKeyboard, _prevEditorKeyboard, ref _startYText, ref _startYCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishStartYEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _startYEditing = false;
            }
            _prevEditorKeyboard = startYKeyboard;
        }

        // The screen change fade field allows 4 characters and applies through
        // FinishScreenChangeFadeEditing on commit.
        if (_screenChangeFadeEditing)
        {
            KeyboardState screenChangeKeyboard = Keyboard.GetState();
            TextEditResult result = HandleBasicTextEditing(screenChangeKeyboard, _prevEditorKeyboard, ref _screenChangeFadeText, ref _screenChangeFadeCaretPosition, 4);
            if (result == TextEditResult.Committed)
            {
                FinishScreenChangeFadeEditing();
            }
            else if (result == TextEditResult.Cancelled)
            {
                _screenChangeFadeEditing = false;
            }
            _prevEditorKeyboard = screenChangeKeyboard;
        }

        // The title colour field uses the hex-only editor with a 6-character limit, one per hex
        // digit. Commit and cancel both close the colour picker as well as the field; only commit
        // applies the colour first.
        if (_generalSettingsRoomTitleColorHexEditing)
        {
            KeyboardState hexKeyboard = Keyboard.GetState();
            TextEditResult hexResult = HandleHexTextEditing(hexKeyboard, _prevEditorKeyboard, ref _generalSettingsRoomTitleColorHexText, ref _generalSettingsRoomTitleColorHexCaret, 6);
            if (hexResult == TextEditResult.Committed)
            {
                ApplyGeneralSettingsRoomTitleColorPicker();
                _generalSettingsRoomTitleColorPickerOpen = false;
                _generalSettingsRoomTitleColorHexEditing = false;
            }
            else if (hexResult == TextEditResult.Cancelled)
            {
                _generalSettingsRoomTitleColorPickerOpen = false;
                _generalSettingsRoomTitleColorHexEditing = false;
            }
            _prevEditorKeyboard = hexKeyboard;
        }

        // Weather keeps simulating in the editor so effects can be previewed. It runs in editor
        // mode, with the player's hitbox passed for collision, and only when the weather system,
        // collision and player all exist.
        if (_weatherSystem != null && _collision != null && _player != null)
        {
            _weatherSystem.IsEditorMode = true;
            _weatherSystem.Update(gameTime, room, _collision, _player.Hitbox);
        }

        // Animated entities in the world, the selected entity's preview and the open editor
        // windows advance every frame, whether or not the mouse is over them.
        UpdateAnimatedEntities(_world, gameTime);
        _animatedEntityEditor?.UpdatePreview(gameTime, _selectedAnimatedEntity);
        _characterEditor?.Update(gameTime);
        _dialogueEditor?.Update(gameTime);
        _presenterEditor?.Update(gameTime);
        var keyboard = Keyboard.GetState();
        MouseState mouse = Mouse.GetState();

        // While the game window is inactive, the last known mouse state stands in for the live
        // one. Clicks or movement made in other applications then produce no changes here.
        if (!IsActive)
        {
            mouse = _prevMouseState;
        }

        GamePadState? activeGamePad = null;
        // Only the first connected pad of the four player slots drives the cursor. Later pads are
        // ignored even if they are also connected.
        for (int i = 0; i < 4; i++)
        {
            var gs = GamePad.GetState((PlayerIndex)i);
            if (gs.IsConnected)
            {
                activeGamePad = gs;
                break;
            }
        }

        MouseState effectiveMouse = mouse;
        if (activeGamePad.HasValue)
        {
            var gp = activeGamePad.Value;
            float rightX = gp.ThumbSticks.Right.X;
            // Both stick Y values are negated because the stick reports up as positive while
            // screen Y grows downward.
            float rightY = -gp.ThumbSticks.Right.Y;
            float leftY = -gp.ThumbSticks.Left.Y;
            // Despite its name, this is true when either trigger is pulled past 0.3.
            bool rightTriggerHeld = gp.Triggers.Left > GamepadTriggerThreshold || gp.Triggers.Right > GamepadTriggerThreshold;

            // EditorZoomStep doubles as the stick dead zone here: the sticks count as moved only
            // when an axis exceeds it.
            bool rightStickMoved = Math.Abs(rightX) > EditorZoomStep || Math.Abs(rightY) > EditorZoomStep;
            bool leftStickScrolled = Math.Abs(leftY) > EditorZoomStep;

            // The first gamepad input after mouse use starts gamepad mode. The virtual cursor
            // begins where the real mouse is, or at the centre of the virtual screen if the mouse
            // maps outside it. The current wheel value is copied so the first scroll delta starts
            // from zero.
            if (!_gamepadMouseActive && (rightStickMoved || rightTriggerHeld || leftStickScrolled))
            {
                if (TryGetMouseVirtualPosition(effectiveMouse, out var realPos))
                {
                    _virtualMousePosition = realPos;
                    // The activation point is stored so that later real-mouse movement can be
                    // measured against it to hand control back.
                    _realMousePositionAtActivation = realPos;
                }
                else
                {
                    _virtualMousePosition = new Point(_vr.VirtualWidth / 2, _vr.VirtualHeight / 2);
                    _realMousePositionAtActivation = _virtualMousePosition;
                }

                _virtualMouseScroll = effectiveMouse.ScrollWheelValue;
                _prevVirtualMouseScroll = _virtualMouseScroll;

                _gamepadMouseActive = true;
            }

            if (rightStickMoved && _gamepadMouseActive)
            {
                // The cursor moves up to 5 virtual pixels per frame per axis, truncated toward
                // zero. For example, a deflection of 0.6 gives (int)3.0 = 3 pixels. It is then
                // clamped to 0 through VirtualWidth−1 and VirtualHeight−1.
                _virtualMousePosition.X += (int)(rightX * GamepadMouseSpeed);
                _virtualMousePosition.Y += (int)(rightY * GamepadMouseSpeed);

                _virtualMousePosition.X = Math.Max(0, Math.Min(_vr.VirtualWidth - 1, _virtualMousePosition.X));
                _virtualMousePosition.Y = Math.Max(0, Math.Min(_vr.VirtualHeight - 1, _virtualMousePosition.Y));
            }

            if (leftStickScrolled && _gamepadMouseActive)
            {
                // The left stick acts as a wheel of up to 3 units per frame. Truncation means 0.9
                // gives 2 and 0.3 gives 0. The old value is kept first, so a delta exists for this
                // frame.
                _prevVirtualMouseScroll = _virtualMouseScroll;
                _virtualMouseScroll += (int)(leftY * GamepadScrollSpeed);
            }
            else if (_gamepadMouseActive)
            {
                _prevVirtualMouseScroll = _virtualMouseScroll;
            }
            else
            {
                _prevVirtualMouseScroll = _virtualMouseScroll;
            }

            // The previous virtual button states are saved before being updated, so the end of the
            // frame can still build a previous-state mouse from them.
            _prevVirtualLeftButton = _virtualLeftButton;
            _prevVirtualRightButton = _virtualRightButton;

            // The left trigger is read as the left button. While the gamepad cursor is active and
            // the trigger is released, the button is forced released, so the real mouse's buttons
            // cannot click at the virtual cursor. The right trigger below works the same way for
            // the right button.
            if (gp.Triggers.Left > GamepadTriggerThreshold)
            {
                _virtualLeftButton = ButtonState.Pressed;
            }
            else
            {
                if (!_gamepadMouseActive)
                    _virtualLeftButton = effectiveMouse.LeftButton;
                else
                    _virtualLeftButton = ButtonState.Released;
            }

            if (gp.Triggers.Right > GamepadTriggerThreshold)
            {
                _virtualRightButton = ButtonState.Pressed;
            }
            else
            {
                if (!_gamepadMouseActive)
                    _virtualRightButton = effectiveMouse.RightButton;
                else
                    _virtualRightButton = ButtonState.Released;
            }

            // While every gamepad control is idle, moving the real mouse more than 10 virtual
            // pixels on either axis from the activation point returns control to the mouse. For
            // example, a 12-pixel horizontal move switches back; an 8 by 8 move does not. The
            // wheel baseline is resynced so no scroll jump appears.
            if (_gamepadMouseActive && !rightStickMoved && !rightTriggerHeld && !leftStickScrolled)
            {
                if (TryGetMouseVirtualPosition(effectiveMouse, out var curReal))
                {
                    int dx = Math.Abs(curReal.X - _realMousePositionAtActivation.X);
                    int dy = Math.Abs(curReal.Y - _realMousePositionAtActivation.Y);
                    if (dx > 10 || dy > 10)
                    {
                        _gamepadMouseActive = false;
                        _virtualMouseScroll = effectiveMouse.ScrollWheelValue;
                        _prevVirtualMouseScroll = _virtualMouseScroll;
                    }
                }
            }

            // The placement mode is reset to Room on this path, and again unconditionally further
            // down. The Room checks later in this frame therefore always pass.
            _editorMode = EditorPlacementMode.Room;

            // The synthetic mouse is built when the gamepad cursor is active, or when a trigger is
            // held even in mouse mode. This lets triggers click at the real mouse position.
            bool shouldOverride = _gamepadMouseActive || rightTriggerHeld;
            if (shouldOverride)
            {
                var pp = GraphicsDevice.PresentationParameters;
                var dest = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight);

                int screenX, screenY;
                if (_gamepadMouseActive)
                {
                    // The virtual point is mapped into the letterboxed destination rectangle,
                    // which puts it in the same back-buffer coordinates as a real mouse. For
                    // example, virtual X 320 of width 640 with dest X 80 and width 1120 gives 80 +
                    // 560 = 640.
                    screenX = dest.X + (int)((_virtualMousePosition.X / (float)_vr.VirtualWidth) * dest.Width);
                    screenY = dest.Y + (int)((_virtualMousePosition.Y / (float)_vr.VirtualHeight) * dest.Height);
                }
                else
                {
                    if (TryGetMouseVirtualPosition(effectiveMouse, out var actualVirtual))
                    {
                        screenX = dest.X + (int)((actualVirtual.X / (float)_vr.VirtualWidth) * dest.Width);
                        screenY = dest.Y + (int)((actualVirtual.Y / (float)_vr.VirtualHeight) * dest.Height);
                    }
                    else
                    {
                        // If the real mouse does not map into the virtual screen, its raw
                        // coordinates are kept unchanged.
                        screenX = effectiveMouse.X;
                        screenY = effectiveMouse.Y;
                    }
                }

                // The wheel comes from the virtual scroll while the gamepad cursor is active and
                // from the real wheel otherwise. The middle and X buttons always come from the
                // real mouse.
                mouse = new MouseState(
                    screenX, screenY,
                    _gamepadMouseActive ? _virtualMouseScroll : effectiveMouse.ScrollWheelValue,
                    _virtualLeftButton, effectiveMouse.MiddleButton,
                    _virtualRightButton, effectiveMouse.XButton1, effectiveMouse.XButton2,
                    _gamepadMouseActive ? _virtualMouseScroll : effectiveMouse.ScrollWheelValue);
            }

            // This effective state is published for code outside this method. The local mouse
            // variable is what the rest of this frame uses.
            _effectiveMouseState = mouse;
            _prevGamepadState = gp;
        }
        else
        {
            // When the pad disconnects, gamepad mode ends and the wheel baseline is resynced to
            // the real mouse, so no false scroll appears on the next frame.
            if (_gamepadMouseActive)
            {
                _gamepadMouseActive = false;
                _virtualMouseScroll = effectiveMouse.ScrollWheelValue;
                _prevVirtualMouseScroll = _virtualMouseScroll;
            }

            _effectiveMouseState = effectiveMouse;
        }

        // The drawn cursor position is updated only while the window is active. If the real mouse
        // maps outside the virtual screen, the last position is kept.
        if (IsActive)
        {
            if (_gamepadMouseActive)
            {
                _currentCursorPosition = _virtualMousePosition;
            }
            else
            {
                if (TryGetMouseVirtualPosition(effectiveMouse, out var cp))
                {
                    _currentCursorPosition = cp;
                }
            }
        }

        // The file browser is modal. While it is open it gets all input, and the method returns
        // without reaching any editor window, hotkey or map handler.
        if (_fileBrowserDialog.IsOpen)
        {
            if (TryGetMouseVirtualPosition(mouse, out var fbMousePos))
            {
                // The dialog is a fixed 500×400 rectangle centred in the virtual screen. For
                // example, 1280×720 places it at (390, 160).
                const int dlgWidth = 500;
                const int dlgHeight = 400;
                int dlgX = (_vr.VirtualWidth - dlgWidth) / 2;
                int dlgY = (_vr.VirtualHeight - dlgHeight) / 2;
                var dlgBounds = new Rectangle(dlgX, dlgY, dlgWidth, dlgHeight);

                _fileBrowserDialog.Update(keyboard, _prevEditorKeyboard, mouse, _prevMouseState, fbMousePos, dlgBounds);

                // The dialog closing with a result path is what triggers the action. Save mode
                // exports the current room; any other mode imports into it. Closing without a path
                // does nothing.
                if (!_fileBrowserDialog.IsOpen && _fileBrowserDialog.ResultPath != null)
                {
                    if (_fileBrowserDialog.Mode == FileBrowserMode.Save)
                        HandleRoomExport(room);
                    else
                        HandleRoomImport(room);
                }
            }

            _prevMouseState = mouse;
            _prevEditorKeyboard = keyboard;
            return;
        }

        if (_editorMode == EditorPlacementMode.Room)
            SyncQuickPaletteSelection();

        if (_editorMode == EditorPlacementMode.Room && _animatedEntityEditor != null)
            EnsureAnimatedEntityTemplates();

        // Keyboard capture is true when any visible editor window has an active text field. It
        // suppresses the layer, tile-cycle, room-move and Delete hotkeys below, so typing digits
        // or letters does not also trigger them.
        bool keyboardCaptured = (_visibleWindows.Contains(EditorWindowKind.DialogueEditor) && _dialogueEditor != null && _dialogueEditor.IsTextEditing)
            || (_visibleWindows.Contains(EditorWindowKind.PresenterEditor) && _presenterEditor != null && _presenterEditor.IsTextEditing)
            || (_visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor) && _animatedEntityEditor != null && _animatedEntityEditor.IsAnyTextEditing)
            || (_visibleWindows.Contains(EditorWindowKind.PlaylistEditor) && _videoPlaylistEditor != null && _videoPlaylistEditor.IsTextEditing)
            || (_visibleWindows.Contains(EditorWindowKind.TriggerEditor) && _triggerEditor != null && _triggerEditor.IsTextEditing)
            ;

        // Undo and redo hotkeys are checked separately through IsMapEditorUndoHotkeyBlocked, which
        // receives both the capture flag and the keyboard.
        bool mapEditorUndoHotkeyBlocked = IsMapEditorUndoHotkeyBlocked(keyboardCaptured, keyboard);

        if (_editorMode == EditorPlacementMode.Room && !mapEditorUndoHotkeyBlocked)
            TryHandleMapEditorUndoRedoHotkeys(room, keyboard);

        // Number keys 1 to 5 select the editing layer, each on its first frame down. Values above
        // 5 are cut back to 5; no lower bound is applied here.
        if (!keyboardCaptured && IsKeyJustPressed(Keys.D1, keyboard)) _editorLayer = 1;
        if (!keyboardCaptured && IsKeyJustPressed(Keys.D2, keyboard)) _editorLayer = 2;
        if (!keyboardCaptured && IsKeyJustPressed(Keys.D3, keyboard)) _editorLayer = 3;
        if (!keyboardCaptured && IsKeyJustPressed(Keys.D4, keyboard)) _editorLayer = 4;
        if (!keyboardCaptured && IsKeyJustPressed(Keys.D5, keyboard)) _editorLayer = 5;
        if (_editorLayer > 5) _editorLayer = 5;

        _editorMode = EditorPlacementMode.Room;

        // Q and E step the selected tile backward and forward by one.
        if (!keyboardCaptured && IsKeyJustPressed(Keys.Q, keyboard)) CycleSelectedTile(-1);
        if (!keyboardCaptured && IsKeyJustPressed(Keys.E, keyboard)) CycleSelectedTile(1);

        // The wheel delta is measured against last frame's stored mouse. With a gamepad this is
        // the virtual scroll, since mouse was replaced above.
        int scroll = mouse.ScrollWheelValue - _prevMouseState.ScrollWheelValue;
        if (scroll != 0)
        {
            // Ctrl+wheel zooms by a fraction of the current zoom, so steps are proportional.
            // Scrolling out at zoom 2 gives −0.1 × 2 = −0.2, so the new zoom is 1.8. The result is
            // clamped between EditorZoomMin and 8.
            bool ctrlHeld = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl);
            if (ctrlHeld)
            {
                var editorRoom = _world?.CurrentRoom;
                if (editorRoom != null && TryGetMouseVirtualPosition(mouse, out var zoomMousePos) && TryGetMouseWorldPosition(mouse, editorRoom, out var worldPos))
                {
                    float zoomDelta = (scroll > 0 ? EditorZoomStep : -EditorZoomStep) * _editorZoom;
                    float newZoom = Math.Clamp(_editorZoom + zoomDelta, EditorZoomMin, EditorZoomMax);

                    // The view centre is the middle of the area below a 64-pixel top strip. For
                    // example, a 360-high virtual screen gives 64 + 148 = 212.
                    float centerX = _vr.VirtualWidth / 2f;
                    float centerY = 64f + (_vr.VirtualHeight - 64) / 2f;

                    float oldCameraX = centerX - (_editorWorldCenter.X - GameplayRect.X) * newZoom;
                    float oldCameraY = centerY - (_editorWorldCenter.Y - GameplayRect.Y) * newZoom;

                    float screenOffsetX = zoomMousePos.X - (worldPos.X - GameplayRect.X) * newZoom;
                    float screenOffsetY = zoomMousePos.Y - (worldPos.Y - GameplayRect.Y) * newZoom;

                    // The pan is chosen so that centre + pan + (world − _editorWorldCenter) ×
                    // newZoom lands on the cursor. Only the X terms are traced here. With centre
                    // 320, cursor 400, the world point 10 right of _editorWorldCenter and zoom 2:
                    // pan = 400 − 320 − 20 = 60, and 320 + 60 + 20 = 400.
                    _editorPan = new Vector2(screenOffsetX - oldCameraX, screenOffsetY - oldCameraY);
                    _editorZoom = newZoom;
                }
                else
                {
                    // When the cursor maps to no world position, the zoom still changes, but the
                    // pan is left alone.
                    float zoomDelta = (scroll > 0 ? EditorZoomStep : -EditorZoomStep) * _editorZoom;
                    _editorZoom = Math.Clamp(_editorZoom + zoomDelta, EditorZoomMin, EditorZoomMax);
                }
            }
            else if (TryGetMouseVirtualPosition(mouse, out var scrollMousePos))
            {
                // A wheel without Ctrl goes to the first window under the cursor, in this order.
                // The order decides which of two overlapping windows scrolls.
                if (_editorMode == EditorPlacementMode.Room && _animatedEntityEditor != null && _animatedEntityEditor.IsOverEntityList(scrollMousePos))
                {
                    _animatedEntityEditor.ScrollEntityList(scroll, BuildAnimatedEntityListEntries());
                }
                else if (_visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor)
                         && _animatedEntityEditor != null
                         && _animatedEntityEditor.Contains(scrollMousePos))
                {
                    _animatedEntityEditor.ScrollContent(scroll, scrollMousePos);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.TriggerEditor)
                         && _triggerEditor != null
                         && _triggerEditor.Contains(scrollMousePos))
                {
                    // A trigger editor scroll that reports a change flushes the editor data
                    // immediately.
                    if (_triggerEditor.HandleMouseWheel(scrollMousePos, scroll, _data.Triggers, BuildTriggerEditorLists()))
                        SaveEditorDataIfChanged();
                }
                else if (_visibleWindows.Contains(EditorWindowKind.WeatherEditor)
                         && _weatherEditor != null
                         && _weatherEditor.Contains(scrollMousePos))
                {
                    _weatherEditor.ScrollList(scroll, _data.Weather.Effects.Count);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.CharacterEditor)
                         && _characterEditor != null
                         && _characterEditor.Contains(scrollMousePos))
                {
                    _characterEditor.Scroll(scroll);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.DialogueEditor)
                         && _dialogueEditor != null
                         && _dialogueEditor.Contains(scrollMousePos))
                {
                    _dialogueEditor.HandleScroll(scrollMousePos, scroll);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.PresenterEditor)
                         && _presenterEditor != null
                         && _presenterEditor.Contains(scrollMousePos))
                {
                    _presenterEditor.HandleScroll(scrollMousePos, scroll);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.PlaylistEditor) && _videoPlaylistEditor != null && _videoPlaylistEditor.IsOpen
                         && _videoPlaylistEditor.Contains(scrollMousePos))
                {
                    _videoPlaylistEditor.HandleScroll(scrollMousePos, scroll);
                }
                else if (_visibleWindows.Contains(EditorWindowKind.Flags)
                         && _flagsWindowBounds.Contains(scrollMousePos))
                {
                    HandleFlagsWindowScroll(scrollMousePos, scroll);
                }
                else if (!TryScrollTilesDropdown(scrollMousePos, scroll)
                         && !TryScrollToolsDropdown(scrollMousePos, scroll)
                         && !TryScrollTilesPreview(scrollMousePos, scroll)
                         && !TryScrollOutliner(room, scrollMousePos, scroll)
                         && !TryScrollTileInfoPanel(scrollMousePos, scroll)
                         && !TryScrollQuickPalette(scrollMousePos, scroll)
                         )
                {
                    TryScrollPaletteWindow(scrollMousePos, scroll);
                }
            }
        }

        // Arrow keys move to the neighbouring room only when no tile, item or animated entity is
        // selected and no text field has focus. This leaves the arrows free for other uses when
        // something is selected.
        if (_editorMode == EditorPlacementMode.Room
            && _selectedTile == null
            && _selectedItem == null
            && _selectedAnimatedEntity == null
            && !keyboardCaptured)
        {
            if (IsKeyJustPressed(Keys.Left, keyboard)) TryMoveRoom(Direction.West);
            if (IsKeyJustPressed(Keys.Right, keyboard)) TryMoveRoom(Direction.East);
            if (IsKeyJustPressed(Keys.Up, keyboard)) TryMoveRoom(Direction.North);
            if (IsKeyJustPressed(Keys.Down, keyboard)) TryMoveRoom(Direction.South);
        }

        // UI capture lasts only while the left button is held. Releasing it lets the next press
        // reach the map again.
        if (mouse.LeftButton == ButtonState.Released)
        {
            _uiMouseCapture = false;
        }

        // A right-button press during a placement drag cancels the drag and ends the frame, so the
        // same right click opens no menu.
        if (_editorMode == EditorPlacementMode.Room && _placementDragActive
            && mouse.RightButton == ButtonState.Pressed && _prevMouseState.RightButton == ButtonState.Released)
        {
            CancelPlacementDrag();
            _prevMouseState = mouse;
            _prevEditorKeyboard = keyboard;
            return;
        }

        bool mouseOverUi = false;
        bool mouseDownRelease = false;

        // While the left button is held, the unclamped position is tried first, so drags keep
        // tracking when the cursor leaves the virtual area. Otherwise, or if that fails, the
        // normal mapping is used. The whole UI section is skipped when neither mapping succeeds.
        if ((mouse.LeftButton == ButtonState.Pressed && TryGetMouseVirtualPositionUnclamped(mouse, out var mousePos)) || TryGetMouseVirtualPosition(mouse, out mousePos))
        {
            UpdateTilesDropdownHover(mousePos);
            UpdateSpecialDropdownHover(mousePos);
            UpdateToolsDropdownHover(mousePos);
            mouseOverUi = IsMouseOverEditorUI(mousePos);

            // A press that starts over UI sets mouseDownRelease and capture. HandleRoomEditor
            // receives these flags later so it can tell the press belongs to the UI.
            if (mouseOverUi && mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released)
            {
                mouseDownRelease = true;
                _uiMouseCapture = true;
            }

            // While the tile context menu is open, every fresh left press is consumed. Either the
            // menu handles it, or the press closes the menu and the frame ends.
            if (_editorMode == EditorPlacementMode.Room && _tileContextMenuOpen && mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released)
            {
                if (TryHandleTileContextMenuClick(mousePos, room, mouse))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }

                // Clicks on the map should close the context menu without modifying tiles.
                CloseTileContextMenu();
                _uiMouseCapture = true;
                _prevMouseState = mouse;
                _prevEditorKeyboard = keyboard;
                return;
            }

            // A window mid-drag or mid-resize keeps the drag handlers below running even on frames
            // where the button states alone would skip them.
            bool windowsBusy = _outlinerWindow.Dragging
                || _outlinerWindow.Resizing
                || _outlinerScrollDragging
                || _editorPaletteWindows.Any(w => w.Dragging || w.Resizing)
                || _quickPaletteDragging || _quickPaletteResizing;
            UpdatePaletteHover(mousePos);
            UpdateTileHoverPreview(mousePos);
            // Entered while the button is down, on the frame it is released, or while a window is
            // busy. The release frame lets drags and pickers finish.
            if (mouse.LeftButton == ButtonState.Pressed || windowsBusy || _prevMouseState.LeftButton == ButtonState.Pressed)
            {
                // Colour picker drags are checked first. Palette, quick palette, outliner and
                // editor window moves come next, then window clicks on fresh presses. The first
                // one to claim the mouse ends the frame.
                if (UpdateTileTintPickerDrag(mousePos, room, mouse))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }

                if (UpdateColorReplacePickerDrag(mousePos, room, mouse))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }

                if (UpdatePaletteDragOrResize(mousePos, mouse)
                    || UpdateQuickPaletteDragOrResize(mousePos, mouse)
                    || UpdateOutlinerDragOrResize(mousePos, mouse)
                    || UpdateEditorWindowDrag(mousePos, mouse, _prevMouseState))
                {
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }

                // A click reaches the topmost editor window only on the frame the button goes
                // down. Held frames are left to the drag handlers above.
                if (_prevMouseState.LeftButton == ButtonState.Released && TryHandleTopmostEditorWindowClick(mousePos, room, keyboard, mouse, _prevMouseState))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }

                // A press over an open editor window's area that nothing above claimed is
                // swallowed, so it does not fall through to the map underneath. For window kinds
                // not listed in this switch, execution continues.
                if (IsMouseOverEditorUiExcludingOutliner(mousePos))
                {
                    var uiTopKind = GetTopmostEditorWindowKindAt(mousePos);
                    if (uiTopKind.HasValue)
                    {
                        switch (uiTopKind.Value)
                        {
                            case EditorWindowKind.AnimatedEntityEditor:
                                if (_animatedEntityEditor != null && _animatedEntityEditor.Contains(mousePos))
                                {
                                    _prevMouseState = mouse;
                                    _prevEditorKeyboard = keyboard;
                                    return;
                                }

                                break;
                            case EditorWindowKind.TriggerEditor:
                                if (_triggerEditor != null && _triggerEditor.Contains(mousePos))
                                {
                                    _prevMouseState = mouse;
                                    _prevEditorKeyboard = keyboard;
                                    return;
                                }

                                break;
                            case EditorWindowKind.WeatherEditor:
                                if (_weatherEditor != null && _weatherEditor.Contains(mousePos))
                                {
                                    _prevMouseState = mouse;
                                    _prevEditorKeyboard = keyboard;
                                    return;
                                }

                                break;
                            case EditorWindowKind.CharacterEditor:
                                if (_characterEditor != null && _characterEditor.Contains(mousePos))
                                {
                                    _prevMouseState = mouse;
                                    _prevEditorKeyboard = keyboard;
                                    return;
                                }

                                break;
                            case EditorWindowKind.DialogueEditor:
                                if (_dialogueEditor != null && _dialogueEditor.Contains(mousePos))
                                {
                                    _prevMouseState = mouse;
                                    _prevEditorKeyboard = keyboard;
                                    return;
                                }

                                break;
                            case EditorWindowKind.PresenterEditor:
                                if (_presenterEditor != null && _presenterEditor.Contains(mousePos))
                                {
                                    _prevMouseState = mouse;
                                    _prevEditorKeyboard = keyboard;
                                    return;
                                }

                                break;
                            case EditorWindowKind.GeneralSettings:
                            {
                                var gsRect = GetGeneralSettingsPanelRect();
                                if (gsRect.Contains(mousePos))
                                {
                                    _prevMouseState = mouse;
                                    _prevEditorKeyboard = keyboard;
                                    return;
                                }

                                break;
                            }
                        }
                    }
                }
            }

            if (_editorMode == EditorPlacementMode.Room && _animatedEntityEditor != null)
            {
                // The rest of the animated entity handling applies only when that editor is the
                // topmost window under the cursor.
                var clickWindowKind = GetTopmostEditorWindowKindAt(mousePos);
                if (clickWindowKind == EditorWindowKind.AnimatedEntityEditor)
                {
                    if (mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released)
                    {
                        var entries = BuildAnimatedEntityListEntries();
                        // A delete click removes the selected template and ends the frame. With no
                        // template selected (index below 0), the click continues to the list.
                        if (_animatedEntityEditor.IsDeleteClick(mousePos))
                        {
                            int deleteIdx = _animatedEntityEditor.SelectedEntityIndex;
                            if (deleteIdx >= 0)
                            {
                                DeleteAnimatedTemplateByIndexSafe(deleteIdx);
                                _prevMouseState = mouse;
                                _prevEditorKeyboard = keyboard;
                                return;
                            }
                        }

                        // A double click needs the second press on exactly the same virtual pixel
                        // within 0.3 seconds. For example, (100,50) at 2.00 s and again at 2.25 s
                        // qualifies. If game time is missing, time counts as 0.
                        float nowSec = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
                        bool isDoubleClick = mousePos == _templateListLastClickPos
                            && (nowSec - _templateListLastClickTime) < TemplateDoubleClickTime;
                        int clickedIndex = _animatedEntityEditor.HandleEntityListClick(mousePos, entries, isDoubleClick);
                        if (clickedIndex >= 0)
                        {
                            if (!isDoubleClick)
                            {
                                _templateListLastClickPos = mousePos;
                                _templateListLastClickTime = nowSec;
                            }
                            else
                            {
                                // After a double click the stored position and time are reset, so
                                // a third quick click starts a new pair.
                                _templateListLastClickPos = Point.Zero;
                                _templateListLastClickTime = 0f;
                            }

                            SelectAnimatedTemplateByIndex(clickedIndex);
                            mouseOverUi = true;
                            mouseDownRelease = true;
                            _prevMouseState = mouse;
                            _prevEditorKeyboard = keyboard;
                            return;
                        }

                        bool capturedHandle;
                        // Pressing a preview handle ends the frame. If the handle was captured in
                        // edit mode with an instance selected, that instance's animation cache is
                        // rebuilt and its active animation reapplied, and the room is marked
                        // dirty. Otherwise template data is marked dirty and saved.
                        if (_animatedEntityEditor.HandlePreviewHandleDown(mousePos, true, _selectedAnimatedEntity, TryGetSpriteById, out capturedHandle))
                        {
                            if (capturedHandle)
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
                                    SaveGameData();
                                }
                            }

                            mouseOverUi = true;
                            mouseDownRelease = true;
                            _prevMouseState = mouse;
                            _prevEditorKeyboard = keyboard;
                            return;
                        }

                        // Outside edit mode, dragging from the preview starts placing a new
                        // entity. Place mode is switched on and the current instance selection is
                        // cleared.
                        if (!_animatedEntityEditor.EditSelected && _animatedEntityEditor.StartPreviewDrag(mousePos, true))
                        {
                            _animatedEntityEditor.PlaceMode = true;
                            _selectedAnimatedEntity = null;
                            BeginPlacementDrag(PlacementDragKind.AnimatedEntity, null);
                            mouseOverUi = true;
                            mouseDownRelease = true;
                            _prevMouseState = mouse;
                            _prevEditorKeyboard = keyboard;
                            return;
                        }
                    }

                    // While a handle is held, each frame applies the drag and only flags changes.
                    // On the release frame the drag ends, and template data is saved once if
                    // anything was flagged.
                    if (_animatedEntityEditor.IsHandleDragging)
                    {
                        if (mouse.LeftButton == ButtonState.Pressed)
                        {
                            bool handleChanged = _animatedEntityEditor.UpdatePreviewHandleDrag(mousePos, _selectedAnimatedEntity, TryGetSpriteById);
                            if (handleChanged)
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

                            _prevMouseState = mouse;
                            _prevEditorKeyboard = keyboard;
                            return;
                        }

                        _animatedEntityEditor.EndPreviewHandleDrag();
                        if (_editorDataDirty) SaveGameData();
                    }

                    if (_animatedEntityEditor != null)
                    {
                        var panWindowKind = GetTopmostEditorWindowKindAt(mousePos);
                        if (panWindowKind == EditorWindowKind.AnimatedEntityEditor)
                        {
                            // In the preview, a middle or right press starts a pan, a held button
                            // continues it, and releasing after a held frame ends it. Each active
                            // pan frame ends the frame.
                            bool panStartedButton = (mouse.MiddleButton == ButtonState.Pressed && _prevMouseState.MiddleButton == ButtonState.Released)
                                                 || (mouse.RightButton == ButtonState.Pressed && _prevMouseState.RightButton == ButtonState.Released);
                            bool panHeld = mouse.MiddleButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed;

                            if (panStartedButton)
                            {
                                if (_animatedEntityEditor.StartPreviewPan(mousePos, justPressed: true))
                                {
                                    _prevMouseState = mouse;
                                    _prevEditorKeyboard = keyboard;
                                    return;
                                }
                            }
                            else if (panHeld)
                            {
                                _animatedEntityEditor.UpdatePreviewPan(mousePos);
                                _prevMouseState = mouse;
                                _prevEditorKeyboard = keyboard;
                                return;
                            }
                            else if (_prevMouseState.MiddleButton == ButtonState.Pressed ||
                                     _prevMouseState.RightButton == ButtonState.Pressed)
                            {
                                _animatedEntityEditor.EndPreviewPan();
                            }
                        }
                    }

                    // Window drags are skipped while a lasso selection is active, so the lasso
                    // keeps the mouse. The character, dialogue and presenter editors below follow
                    // the same rule.
                    if (!_lassoActive)
                    {
                        var clickedWindow = GetTopmostEditorWindowKindAt(mousePos);
                        if (clickedWindow == EditorWindowKind.AnimatedEntityEditor && _animatedEntityEditor != null && _animatedEntityEditor.HandleDrag(
                                mousePos,
                                leftDown: mouse.LeftButton == ButtonState.Pressed,
                                justPressed: mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released))
                        {
                            _prevMouseState = mouse;
                            _prevEditorKeyboard = keyboard;
                            return;
                        }
                    }
                }
            }

            if (_visibleWindows.Contains(EditorWindowKind.CharacterEditor)
                && _characterEditor != null
                && !_lassoActive)
            {
                var charWindowKind = GetTopmostEditorWindowKindAt(mousePos);
                if (charWindowKind == EditorWindowKind.CharacterEditor &&
                    _characterEditor.HandleDrag(
                        mousePos,
                        leftDown: mouse.LeftButton == ButtonState.Pressed,
                        justPressed: mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released))
                {
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }
            }

            if (_visibleWindows.Contains(EditorWindowKind.DialogueEditor)
                && _dialogueEditor != null
                && !_lassoActive)
            {
                var dialWindowKind = GetTopmostEditorWindowKindAt(mousePos);
                if (dialWindowKind == EditorWindowKind.DialogueEditor &&
                    _dialogueEditor.HandleDrag(
                        mousePos,
                        leftDown: mouse.LeftButton == ButtonState.Pressed,
                        justPressed: mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released))
                {
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }
            }

            if (_visibleWindows.Contains(EditorWindowKind.PresenterEditor)
                && _presenterEditor != null
                && !_lassoActive)
            {
                var presWindowKind = GetTopmostEditorWindowKindAt(mousePos);
                if (presWindowKind == EditorWindowKind.PresenterEditor &&
                    _presenterEditor.HandleDrag(
                        mousePos,
                        leftDown: mouse.LeftButton == ButtonState.Pressed,
                        justPressed: mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released))
                {
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }
            }

            if (_editorMode == EditorPlacementMode.Room)
            {
                var tileInfoWindowKind = GetTopmostEditorWindowKindAt(mousePos);
                if (tileInfoWindowKind == EditorWindowKind.TileInfo)
                {
                    // With the tile info window under the cursor, each newly pressed key goes to
                    // the item teleport text handler. Keys with no character are passed as '\0'
                    // along with the key. The first key it accepts ends the frame.
                    foreach (var key in keyboard.GetPressedKeys())
                    {
                        if (_prevEditorKeyboard.IsKeyDown(key)) continue;
                        char? ch = KeyToChar(key, keyboard);
                        char c = ch ?? '\0';
                        if (HandleItemTeleportTextInput(c, key, room))
                        {
                            _prevMouseState = mouse;
                            _prevEditorKeyboard = keyboard;
                            return;
                        }
                    }
                }
            }

            if (_visibleWindows.Contains(EditorWindowKind.DialogueEditor) && _dialogueEditor != null)
            {
                var dialogueTextWindow = GetTopmostEditorWindowKindAt(mousePos);
                if (dialogueTextWindow == EditorWindowKind.DialogueEditor)
                {
                    // Keys handled by the dialogue editor are saved one by one. Several new keys
                    // in one frame cause several saves.
                    foreach (var key in keyboard.GetPressedKeys())
                    {
                        if (_prevEditorKeyboard.IsKeyDown(key)) continue;
                        char? ch = KeyToChar(key, keyboard);
                        char c = ch ?? '\0';
                        if (_dialogueEditor.HandleTextInput(c, key))
                        {
                            _editorDataDirty = true;
                            SaveGameData();
                        }
                    }
                }
            }

            if (_visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor) && _animatedEntityEditor != null)
            {
                EnsureAnimatedEntityTemplates();

                // The A key toggles sprite-apply mode, unless one of this editor's own text fields
                // is being edited.
                if (!_animatedEntityEditor.IsAnyTextEditing && IsKeyJustPressed(Keys.A, keyboard))
                    _animatedEntityEditor.ApplySpriteMode = !_animatedEntityEditor.ApplySpriteMode;

                _animatedEntityEditor.UpdateTemplateRenameCaret(_currentGameTime);
                bool backspaceHeld = keyboard.IsKeyDown(Keys.Back);
                bool deleteHeld = keyboard.IsKeyDown(Keys.Delete);
                // Backspace and Delete are passed every frame they are held, not just when first
                // pressed, together with the previous keyboard and game time. The loop below skips
                // them so they are not handled twice.
                if (backspaceHeld || deleteHeld)
                {
                    Keys editKey = backspaceHeld ? Keys.Back : Keys.Delete;

                    if (_animatedEntityEditor.HandleMovementNumericInput('\0', editKey, keyboard, _prevEditorKeyboard, _currentGameTime, _selectedAnimatedEntity))
                    {
                        SaveGameData();
                        _prevMouseState = mouse;
                        _prevEditorKeyboard = keyboard;
                        return;
                    }

                    if (_animatedEntityEditor.HandleTemplateRenameInput('\0', editKey, keyboard, _prevEditorKeyboard, _currentGameTime, _data.AnimatedEntityTemplates))
                    {
                        SaveGameData();
                        _prevMouseState = mouse;
                        _prevEditorKeyboard = keyboard;
                        return;
                    }
                }

                // Other keys go to the numeric movement fields first, then to template renaming,
                // only when newly pressed. The first handler that accepts a key saves and ends the
                // frame.
                foreach (var key in keyboard.GetPressedKeys())
                {
                    if (key == Keys.Back || key == Keys.Delete) continue;
                    if (_prevEditorKeyboard.IsKeyDown(key)) continue;

                    char? animChar = KeyToChar(key, keyboard);
                    char animC = animChar ?? '\0';
                    if (_animatedEntityEditor.HandleMovementNumericInput(animC, key, keyboard, _prevEditorKeyboard, _currentGameTime, _selectedAnimatedEntity))
                    {
                        SaveGameData();
                        _prevMouseState = mouse;
                        _prevEditorKeyboard = keyboard;
                        return;
                    }

                    if (_animatedEntityEditor.HandleTemplateRenameInput(animC, key, keyboard, _prevEditorKeyboard, _currentGameTime, _data.AnimatedEntityTemplates))
                    {
                        SaveGameData();
                        _prevMouseState = mouse;
                        _prevEditorKeyboard = keyboard;
                        return;
                    }
                }
            }

            if (_visibleWindows.Contains(EditorWindowKind.PresenterEditor) && _presenterEditor != null)
            {
                var presWindow = GetTopmostEditorWindowKindAt(mousePos);
                // Presenter text input is also accepted when the cursor is elsewhere, as long as
                // one of its fields is being edited.
                if (presWindow == EditorWindowKind.PresenterEditor || _presenterEditor.IsTextEditing)
                {
                    foreach (var key in keyboard.GetPressedKeys())
                    {
                        if (_prevEditorKeyboard.IsKeyDown(key)) continue;
                        char? ch = KeyToChar(key, keyboard);
                        char c = ch ?? '\0';
                        if (_presenterEditor.HandleTextInput(c, key))
                        {
                            _editorDataDirty = true;
                            SaveGameData();
                        }
                    }
                }
            }

            if (_visibleWindows.Contains(EditorWindowKind.TriggerEditor) && _triggerEditor != null)
            {
                var trigWindow = GetTopmostEditorWindowKindAt(mousePos);
                if (trigWindow == EditorWindowKind.TriggerEditor)
                {
                    foreach (var key in keyboard.GetPressedKeys())
                    {
                        if (_prevEditorKeyboard.IsKeyDown(key)) continue;
                        char? ch = KeyToChar(key, keyboard);
                        char c = ch ?? '\0';
                        if (_triggerEditor.HandleTextInput(c, key, _data.Triggers))
                        {
                            _editorDataDirty = true;
                            SaveGameData();
                        }
                    }
                }
            }

            // Playlist input goes through only while a playlist field is being edited. Its result
            // sets no dirty flag and triggers no save here.
            if (_visibleWindows.Contains(EditorWindowKind.PlaylistEditor) && _videoPlaylistEditor != null
                && _videoPlaylistEditor.IsOpen && _videoPlaylistEditor.IsTextEditing)
            {
                foreach (var key in keyboard.GetPressedKeys())
                {
                    if (_prevEditorKeyboard.IsKeyDown(key)) continue;
                    char? ch = KeyToChar(key, keyboard);
                    char c = ch ?? '\0';
                    _videoPlaylistEditor.HandleTextInput(c, key);
                }
            }

            // A fresh right press tries the outliner, the tile context menu, the tiles preview and
            // the palette window, in that order. The first one that claims it ends the frame.
            if (_editorMode == EditorPlacementMode.Room
                && mouse.RightButton == ButtonState.Pressed
                && _prevMouseState.RightButton == ButtonState.Released
                && (TryHandleOutlinerRightClick(room, mousePos, mouse)
                    || TryHandleTileContextMenuRightClick(room, mousePos, mouseOverUi, mouse)
                    || TryHandleTilesPreviewRightClick(mousePos)
                    || TryHandlePaletteWindowRightClick(mousePos)))
            {
                _prevMouseState = mouse;
                _prevEditorKeyboard = keyboard;
                return;
            }

            if (_editorMode == EditorPlacementMode.Room
                && mouse.LeftButton == ButtonState.Pressed
                && _prevMouseState.LeftButton == ButtonState.Released)
            {
                // A fresh left press on the tile info panel or the quick palette is consumed and
                // captures the mouse.
                if (TryHandleTileInfoPanelClick(mousePos, room)
                    || TryHandleQuickPaletteClick(mousePos))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }
            }

            if (mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released)
            {
                // While the room name is being edited, a click on the title area is handled there.
                // A click outside the title panel commits the trimmed name exactly as Enter does.
                if (_roomNameEditing)
                {
                    if (TryHandleRoomTitleClick(mousePos, room))
                    {
                        _uiMouseCapture = true;
                        _prevMouseState = mouse;
                        _prevEditorKeyboard = keyboard;
                        return;
                    }

                    {
                        Rectangle toolsButton = GetTilesDropdownButtonRect();
                        int x = toolsButton.X;
                        int y = toolsButton.Bottom + 4;

                        // The edit button is 50 wide or the measured label width plus 12,
                        // whichever is larger. For example, a 60-pixel label gives 72. The panel
                        // spans from the dropdown's X to the button's right edge, and is one row
                        // plus 38 pixels high.
                        int editButtonWidth = 50;
                        Point txt;
                        if (TryMeasureEditorText("Edit title", out txt))
                            editButtonWidth = Math.Max(50, txt.X + 12);

                        int editButtonHeight = GetTilesDropdownRowHeight();
                        int editButtonPadding = 8;

                        Rectangle? editBtn = GetRoomTitleEditButtonRect(room, x, y, editButtonWidth, editButtonHeight, editButtonPadding);
                        int rowW = editBtn.HasValue ? editBtn.Value.Right - x : GetTilesDropdownButtonWidth();
                        int panelH = GetTilesDropdownRowHeight() + 20 + 18;
                        var panelRect = new Rectangle(x, y, rowW, panelH);

                        if (!panelRect.Contains(mousePos))
                        {
                            string name = _roomNameText.Trim();
                            var roomMap = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
                            if (roomMap != null)
                            {
                                roomMap.SetDescription(_roomNameEditLanguage, name);
                                room.SetNamesByLanguage(roomMap.GetNamesByLanguage());
                            }
                            else
                            {
                                room.SetName(name);
                                roomMap = new RoomMapData { RoomId = room.Id, Width = room.PixelWidth, Height = room.PixelHeight, Description = name };
                                roomMap.SetTiles(new List<TilePlacementData>(), GameDataSaver.GetOptions());
                                _data.RoomMaps.Add(roomMap);
                            }

                            _editorDirty = true;
                            _roomNameEditing = false;
                            SaveGameData();
                        }
                    }
                }

                // Dropdowns, the tools menu, the room title and the palette window get the
                // remaining fresh left presses. The first one that claims the press captures the
                // mouse and ends the frame.
                if (TryHandleSpecialDropdownClick(mousePos)
                    || TryHandleTilesDropdownClick(mousePos)
                    || TryHandleToolsDropdownClick(mousePos)
                    || TryHandleToolsMenuDropdownClick(mousePos)
                    || TryHandleRoomTitleClick(mousePos, room)
                    || TryHandlePaletteWindowClick(mousePos, mouse))
                {
                    _uiMouseCapture = true;
                    _prevMouseState = mouse;
                    _prevEditorKeyboard = keyboard;
                    return;
                }
            }
        }

        if (_editorMode == EditorPlacementMode.Room)
        {
            // Map editing proper happens only here, after every UI handler has had a chance to
            // claim the input. The UI flags tell it which presses belong to the UI.
            HandleRoomEditor(room, mouse, keyboard, mouseOverUi, mouseDownRelease);
        }

        // The outliner's highlighted entries are synced after HandleRoomEditor, so selections made
        // on the map this frame appear there.
        if (_editorMode == EditorPlacementMode.Room)
            SyncOutlinerSelection(room);

        if (_editorMode == EditorPlacementMode.Room)
        {
            // Delete runs only when no text field, room name or group name has focus, and only
            // while the cursor is over UI or the mouse is captured by it.
            if (!(keyboardCaptured || _roomNameEditing || _groupNameEditing))
            {
                if (mouseOverUi || mouseDownRelease || _uiMouseCapture)
                {
                    if (IsKeyJustPressed(Keys.Delete, keyboard))
                    {
                        bool deleted = false;
                        // Only one kind is deleted per press, in this priority: a multi-selection,
                        // then a selected tile, then an item, then an animated entity. The entity
                        // selection is cleared because the instance no longer exists.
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
                            RemoveItem(room, _selectedItem);
                            deleted = true;
                        }
                        else if (_selectedAnimatedEntity != null)
                        {
                            RemoveAnimatedEntity(room, _selectedAnimatedEntity);
                            _selectedAnimatedEntity = null;
                            deleted = true;
                        }

                        if (deleted)
                        {
                            _editorDirty = true;
                            // The room map is saved with history recorded, so the deletion can be
                            // undone. The dirty flag is cleared because the save just wrote it.
                            SaveCurrentRoomMap(room, recordMapUndo: true);
                            _editorDirty = false;
                        }
                    }
                }
            }
        }

        if (TryGetMouseVirtualPosition(mouse, out var freePanPos))
        {
            bool middleDown = mouse.MiddleButton == ButtonState.Pressed;
            bool middlePressedThisFrame = middleDown && _prevMouseState.MiddleButton == ButtonState.Released;

            // Middle-button panning stores the cursor and pan when the button goes down. While
            // held, the pan is the stored offset plus the cursor's movement. For example, starting
            // at (100,100) with pan (0,0) and moving to (130,90) gives a pan of (30,−10).
            if (middlePressedThisFrame)
            {
                _editorPanning = true;
                _editorPanStartMouse = freePanPos;
                _editorPanStartOffset = _editorPan;
            }
            else if (_editorPanning && middleDown)
            {
                var delta = freePanPos - _editorPanStartMouse;
                _editorPan = _editorPanStartOffset + new Vector2(delta.X, delta.Y);
            }
            else if (_editorPanning && !middleDown)
            {
                _editorPanning = false;
            }
        }

        if (IsActive)
        {
            // In gamepad mode, the stored previous mouse is built at the virtual cursor's screen
            // position. It uses this frame's virtual scroll and button values, with the middle and
            // X buttons taken from the synthetic state used this frame.
            if (_gamepadMouseActive)
            {
                var pp = GraphicsDevice.PresentationParameters;
                var dest = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight);
                int screenX = dest.X + (int)((_virtualMousePosition.X / (float)_vr.VirtualWidth) * dest.Width);
                int screenY = dest.Y + (int)((_virtualMousePosition.Y / (float)_vr.VirtualHeight) * dest.Height);

                _prevMouseState = new MouseState(
                    screenX, screenY,
                    _virtualMouseScroll,
                    _virtualLeftButton, mouse.MiddleButton,
                    _virtualRightButton, mouse.XButton1, mouse.XButton2,
                    _virtualMouseScroll);
            }
            else
            {
                // In mouse mode the frame's mouse is stored as is. While the window is inactive
                // _prevMouseState is left untouched, since mouse already equalled it.
                _prevMouseState = mouse;
            }
        }

        // The keyboard is stored last so the next frame's new-key checks compare against this
        // frame's final state.
        _prevEditorKeyboard = keyboard;
    }
}
