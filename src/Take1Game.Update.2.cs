/*
 * Runs one frame of the game. Audio and video services tick first. Debug hotkeys are then
 * edge-detected against the previous frame's key state. After that, the loading screen, editor,
 * projector, pending projector replay, presenter, reset fade and pause menu can each take the
 * frame and return early, checked in that order. Normal gameplay then updates the room, recording
 * playback, demos, platforms, player, hazards, inventory and dialogue. It fires trigger events by
 * comparing dialogue and room state with values captured at the start of the frame. Room changes
 * go through RequestRoomChange, which either applies the change at once or starts a fade-out.
 * UpdateScreenFade finishes that fade with ApplyRoomChange or, when a game reset is pending, with
 * ResetGame.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Collision;
using Selvador.Content;
using Selvador.Core;
using Selvador.Data;
using Selvador.Debugging;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.Graphics.Transitions;
using Selvador.Graphics.Weather;
using Selvador.Input;
using Selvador.Items;
using Selvador.Map;
using Selvador.Projector;
using Selvador.Player;
using Selvador.UI.BlackWindow;
using Selvador.UI.PauseMenu;
using Selvador.Support;
using Selvador.Tilemaps;
using Selvador.Triggers;
using Selvador.Audio;
using Selvador.Video;
using Selvador.World;
using RoomModel = Selvador.World.Room;

namespace Selvador;

public partial class Take1Game : Game
{
    // Grid size from settings (default to 256 if not available yet)
    private int GridWidth => _data?.Settings?.MapWidth ?? 256;
    /// <summary>
    /// Both sizes fall back to 256 while data or settings are not loaded. They are read on every
    /// access, so they follow later changes to the settings.
    /// </summary>
    private int GridHeight => _data?.Settings?.MapHeight ?? 256;

    /// <summary>
    /// Most systems receive deltaTime in seconds, while moving platforms get milliseconds. Every
    /// path except the loading screen ends by calling base.Update, which in MonoGame updates the
    /// registered game components.
    /// </summary>
    private void UpdateGame(GameTime gameTime)
    {
        var deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        double currentTime = gameTime.TotalGameTime.TotalSeconds;
        // Sound and video advance before any early return, so music and video keep running during
        // loading, the editor, pause and presentations.
        _soundManager?.Update(deltaTime);
        _videoPlaybackService?.Update(deltaTime);

        // Polls the four MonoGame gamepad slots. Back on any connected pad requests exit, and the
        // loop breaks so Exit is called once. The rest of this frame still runs after the request.
        for (int i = 0; i < 4; i++)
        {
            if (GamePad.GetState((PlayerIndex)i).IsConnected)
            {
                if (GamePad.GetState((PlayerIndex)i).Buttons.Back == ButtonState.Pressed)
                {
                    Exit();
                    break;
                }
            }
        }

        // Alt+Enter: Toggle fullscreen
        var keyboardState = Keyboard.GetState();
        // The hotkeys below share one edge pattern. An action fires only when the key is down now
        // and was up at the previous call, and the stored flag is updated every frame. Holding a
        // key therefore fires once, and releasing it re-arms the key.
        var isAltDown = keyboardState.IsKeyDown(Keys.LeftAlt) || keyboardState.IsKeyDown(Keys.RightAlt);
        var isEnterDown = keyboardState.IsKeyDown(Keys.Enter);
        var isAltEnter = isAltDown && isEnterDown;

        if (isAltEnter && !_wasAltEnterPressed)
        {
            ToggleFullscreen();
        }
        _wasAltEnterPressed = isAltEnter;

        // F1: Take screenshot (again available in gameplay)
        var isF1Down = keyboardState.IsKeyDown(Keys.F1);
        if (isF1Down && !_wasF1Pressed)
        {
            // Only requests a screenshot through the flag. The capture happens wherever
            // _takeScreenshot is read.
            _takeScreenshot = true;
        }
        _wasF1Pressed = isF1Down;

        // F4: End game slide (Presenter test)
        var isF4Down = keyboardState.IsKeyDown(Keys.F4);
        if (isF4Down && !_wasF4Pressed)
        {
            // Passes false as the second argument and sets no game-over flags, unlike
            // StartGameOverPresentation, which passes true and sets _gameOverActive.
            _presenterSystem?.StartPresentation("end_player_died", false);
        }
        _wasF4Pressed = isF4Down;

        // F2: Record current room while moving
        var isF2Down = keyboardState.IsKeyDown(Keys.F2);
        // The same key stops an active recording or starts a new one for the current room. The key
        // does nothing until both world and player exist.
        if (isF2Down && !_wasF2Pressed && _world != null && _player != null)
        {
            if (_roomRecordingSystem.IsRecording)
            {
                _roomRecordingSystem.StopRecording();
                // The elapsed time is read after StopRecording, so the message reports how much
                // was captured.
                _toggleMessageQueue.Add(new ToggleMessage($"Recording stopped ({_roomRecordingSystem.CurrentRecordingTime:F1}s recorded)", 2f));
            }
            else
            {
                var roomId = _world.CurrentRoomId;
                var recordingDuration = 30f; // Fixed 30 seconds
                _roomRecordingSystem.StartRecording(roomId, recordingDuration);
                _toggleMessageQueue.Add(new ToggleMessage($"Recording room {roomId} for {recordingDuration}s", 2f));
            }
        }
        _wasF2Pressed = isF2Down;

        // F3: Play back recording
        var isF3Down = keyboardState.IsKeyDown(Keys.F3);
        // Three cases follow: stop a running playback and restore gameplay, start playback of an
        // existing recording, or report that no recording exists.
        if (isF3Down && !_wasF3Pressed && _world != null && _player != null && _world.CurrentRoom != null)
        {
            var currentRoom = _world.CurrentRoom;
            if (_roomRecordingSystem.IsPlaying)
            {
                // Stop playback
                _roomRecordingSystem.StopPlayback();
                // Puts back the player, inventory and dialogue state captured by SaveGameplayState
                // when this playback began.
                _roomRecordingSystem.RestoreGameplayState(currentRoom, _player, _world, _movingPlatformManager, _inventory, _dialogue, _bubbleDialogue);
                _toggleMessageQueue.Add(new ToggleMessage("Playback stopped", 2f));
            }
            else if (_roomRecordingSystem.HasRecording)
            {
                // Save current gameplay state before switching to playback
                _roomRecordingSystem.SaveGameplayState(currentRoom, _player, _world, _inventory, _dialogue, _bubbleDialogue);
                _roomRecordingSystem.StartPlayback();
                _toggleMessageQueue.Add(new ToggleMessage($"Playing back recording (room {_roomRecordingSystem.TargetRoomId})", 2f));
            }
            else
            {
                _toggleMessageQueue.Add(new ToggleMessage("No recording available. Press F2 to record.", 2f));
            }
        }
        _wasF3Pressed = isF3Down;

        // =: Toggle collision debug
        bool isPlusDown = keyboardState.IsKeyDown(Keys.OemPlus);
        // Collision debug toggles only while playing with the editor off. The key is checked as
        // Keys.OemPlus.
        if (isPlusDown && !_wasEqualsPressed && !_editorEnabled && _stateManager.State == GameState.Playing)
        {
            _collisionDebugEnabled = !_collisionDebugEnabled;
        }
        _wasEqualsPressed = isPlusDown;

        // F7: Start isolated demo (Room 0, 100px, 25s, same position on room load)
        var isF7Down = keyboardState.IsKeyDown(Keys.F7);
        // Start returns false when the demo cannot begin, and only a message is shown then.
        if (isF7Down && !_wasF7Pressed && _world != null && _player != null && _inventory != null)
        {
            var demoRoomId = 0;
            var startX = 100f;
            var startY = 100f;
            var demoDuration = 25f;

            var startPosition = new Vector2(startX, startY);
            if (_isolatedDemo.Start(demoRoomId, demoDuration, _player, _world, _inventory, _demoMode, _input, startPosition, _bubbleDialogue, _dialogue))
            {
                _toggleMessageQueue.Add(new ToggleMessage($"Isolated Demo: Room {demoRoomId} at ({startX}, {startY}) for {demoDuration}s", 2f));
            }
            else
            {
                _toggleMessageQueue.Add(new ToggleMessage($"Failed to start isolated demo (room {demoRoomId} may not exist)", 2f));
            }
        }
        _wasF7Pressed = isF7Down;

        // F5: Toggle FilmStrip animation
        var isF5Down = keyboardState.IsKeyDown(Keys.F5);
        if (isF5Down && !_wasF5Pressed)
        {
            // Each press starts the animation and flips its direction. A press mid-animation
            // therefore reverses the strip from its current offset instead of restarting.
            _filmStripAnimating = true;
            _filmStripRetracting = !_filmStripRetracting;
        }
        _wasF5Pressed = isF5Down;

        // F8–F12: Post-process test toggles (Green, Scale2X, CRT, Phosphor, VHS)
        var isF8Down = keyboardState.IsKeyDown(Keys.F8);
        // F8 to F12 each flip one PostProcessRenderer flag and queue a 2-second message that names
        // the new state.
        if (isF8Down && !_wasF8Pressed)
        {
            PostProcessRenderer.UseGreenMonitor = !PostProcessRenderer.UseGreenMonitor;
            _toggleMessageQueue.Add(new ToggleMessage($"Green Monitor {(PostProcessRenderer.UseGreenMonitor ? "enabled" : "disabled")}", 2f));
        }
        _wasF8Pressed = isF8Down;

        var isF9Down = keyboardState.IsKeyDown(Keys.F9);
        if (isF9Down && !_wasF9Pressed)
        {
            PostProcessRenderer.UseScale2x = !PostProcessRenderer.UseScale2x;
            _toggleMessageQueue.Add(new ToggleMessage($"Scale2X {(PostProcessRenderer.UseScale2x ? "enabled" : "disabled")}", 2f));
        }
        _wasF9Pressed = isF9Down;

        var isF10Down = keyboardState.IsKeyDown(Keys.F10);
        if (isF10Down && !_wasF10Pressed)
        {
            PostProcessRenderer.UseCrt = !PostProcessRenderer.UseCrt;
            _toggleMessageQueue.Add(new ToggleMessage($"CRT {(PostProcessRenderer.UseCrt ? "enabled" : "disabled")}", 2f));
        }
        _wasF10Pressed = isF10Down;

        var isF11Down = keyboardState.IsKeyDown(Keys.F11);
        if (isF11Down && !_wasF11Pressed)
        {
            PostProcessRenderer.UsePhosphor = !PostProcessRenderer.UsePhosphor;
            _toggleMessageQueue.Add(new ToggleMessage($"Phosphor {(PostProcessRenderer.UsePhosphor ? "enabled" : "disabled")}", 2f));
        }
        _wasF11Pressed = isF11Down;

        var isF12Down = keyboardState.IsKeyDown(Keys.F12);
        if (isF12Down && !_wasF12Pressed)
        {
            PostProcessRenderer.UseVhs = !PostProcessRenderer.UseVhs;
            _toggleMessageQueue.Add(new ToggleMessage($"VHS {(PostProcessRenderer.UseVhs ? "enabled" : "disabled")}", 2f));
        }
        _wasF12Pressed = isF12Down;

        // Update toggle message queue
        for (int i = _toggleMessageQueue.Count - 1; i >= 0; i--)
        {
            _toggleMessageQueue[i].TimeRemaining -= deltaTime;
            if (_toggleMessageQueue[i].TimeRemaining <= 0)
            {
                _toggleMessageQueue.RemoveAt(i);
            }
        }

        // While the loading screen is up, nothing after this block runs, and the method returns
        // without calling base.Update.
        if (_loadingScreenActive)
        {
            // Loading bars fill at a randomly varying speed while the jingle plays;
            // at jingle end we animate to 100% in the first 0.20s, then wait 1s and start the game.
            _loadingScreenElapsed += deltaTime;

            // When jingle ends, record time and progress so we can lerp toward 100% over the first 0.20s after jingle.
            if (!_loadingJingleEndedAt.HasValue && (_soundManager?.MusicFinished ?? false))
            {
                // The HasValue guard records the jingle end only once. ClearMusicFinished resets
                // the sound manager's flag so that a later music end is not read as this one.
                _loadingJingleEndedAt = currentTime;
                _loadingBarProgressAtJingleEnd = _loadingBarProgress;
                _soundManager?.ClearMusicFinished();
            }

            if (!_loadingJingleEndedAt.HasValue)
            {
                // During jingle: random phase durations and speed multipliers; cap at 100%.
                if (currentTime >= _loadingBarPhaseEndTime)
                {
                    // Picks one of seven multipliers uniformly, and 0 stalls the bar for the whole
                    // phase. A phase lasts 0.25 + [0,1) × 1.25 seconds, which is between 0.25 and
                    // just under 1.5.
                    float[] multipliers = [0f, LoadingBarRampToFullDuration, 0.4f, 0.7f, 1f, 1.3f, 1.6f];
                    _loadingBarSpeedMultiplier = multipliers[Random.Shared.Next(multipliers.Length)];
                    float phaseDuration = 0.25f + Random.Shared.NextSingle() * 1.25f;
                    _loadingBarPhaseEndTime = currentTime + phaseDuration;
                }
                // Progress grows by base speed × multiplier × seconds and is capped at 1. The bar
                // can reach full before the jingle ends.
                _loadingBarProgress += LoadingBarBaseSpeedPerSecond * _loadingBarSpeedMultiplier * deltaTime;
                if (_loadingBarProgress > 1f)
                {
                    _loadingBarProgress = 1f;
                }
            }
            else
            {
                // After jingle: lerp 0.20s to 100%.
                double elapsedSinceJingleEnd = currentTime - _loadingJingleEndedAt.Value;
                // For example, if the jingle ended at progress 0.6, then 0.1 s later lerpT is 0.5
                // and progress is 0.8. From 0.2 s on it stays at 1. A missing start value counts
                // as 0.
                float lerpT = (float)Math.Min(1.0, elapsedSinceJingleEnd / 0.2f);
                _loadingBarProgress = MathHelper.Lerp(_loadingBarProgressAtJingleEnd ?? 0f, 1f, lerpT);
                if (_loadingBarProgress > 1f) _loadingBarProgress = 1f;
            }

            // One second after the (loading) jingle ends: start game, remove loading screen.
            if (_loadingJingleEndedAt.HasValue && currentTime - _loadingJingleEndedAt.Value >= 1.0)
            {
                // Clearing the loading flag first means OnGameLoad and then OnGameStart run
                // exactly once, in that order. The jingle fields are reset for any later loading
                // screen.
                _loadingScreenActive = false;
                _loadingJingleEndedAt = null;
                _loadingBarProgressAtJingleEnd = null;
                _triggerSystem?.OnGameLoad();
                _triggerSystem?.OnGameStart();
            }
            return;
        }

        // Update FilmStrip animation
        if (_filmStripAnimating)
        {
            // The offset grows while retracting and shrinks while extending, by
            // _filmStripAnimationSpeed per call rather than per second.
            if (_filmStripRetracting)
            {
                // Retracting: moving upward (hiding)
                _filmStripAnimationOffset += _filmStripAnimationSpeed;
                // Check if we've reached the retracted limit
                // The limit is when position = _filmStripExtendedPosition - _filmStripRetractedLimit
                // This means only _filmStripRetractedLimit pixels remain visible at the bottom
                if (_filmStripAnimationOffset >= _filmStripExtendedPosition - _filmStripRetractedLimit)
                {
                    // Reached retracted limit
                    _filmStripAnimationOffset = _filmStripExtendedPosition - _filmStripRetractedLimit;
                    // The offset is clamped to the limit, so the strip stops exactly at its end.
                    // For example, with an extended position of 100 and a limit of 20, the offset
                    // stops at 80.
                    _filmStripAnimating = false;
                    _filmStripIsRetracted = true;
                }
            }
            else
            {
                // Extending: moving downward (showing)
                _filmStripAnimationOffset -= _filmStripAnimationSpeed;
                // Check if we've reached the extended limit
                if (_filmStripAnimationOffset <= 0)
                {
                    // Reached extended limit (fully visible)
                    _filmStripAnimationOffset = 0;
                    _filmStripAnimating = false;
                    _filmStripIsRetracted = false;
                }
            }
        }

        // Input updates after the hotkeys, which read Keyboard directly, and before every
        // ConsumeJustPressed call in this frame.
        _input.Update();

        if (_input.ConsumeJustPressed(InputAction.Pause))
        {
            if (_stateManager.State == GameState.Playing)
            {
                // Pausing works only from Playing. It starts the pause fade-in, muffles sound and
                // drops any pending save screenshot.
                _stateManager.TogglePause();
                _pauseFadePhase = PauseFadePhase.FadingIn;
                _pauseFadeElapsedMs = 0f;
                _soundManager?.SetPauseMuffle(true);
                _pendingSaveScreenshot = null;
            }
        }

        if (_stateManager.State == GameState.Paused && _input.ConsumeJustPressed(InputAction.Pause))
        {
            // Closing the menu starts the fade-out and clears the pending save screenshot. Options
            // are saved only when they exist.
            _pauseFadePhase = PauseFadePhase.FadingOut;
            _pauseFadeElapsedMs = 0f;
            _pendingSaveScreenshot = null;

            // Save game options when closing pause menu
            if (_gameOptions != null)
            {
                GameOptionsStorage.Save(_gameOptions);
            }
        }

        // The editor toggles from either the keyboard action or a right-stick click, and only when
        // the options allow the map editor.
        bool allowEditorToggle = _gameOptions?.AllowMapEditor == true;
        if (allowEditorToggle && _input.ConsumeJustPressed(InputAction.EditorToggle))
        {
            SetEditorMode(!_editorEnabled);
        }

        // Only the lowest-index connected pad is used. _prevGamepadStateGameplay updates only
        // while a pad is connected, so after a reconnect the comparison uses the state from before
        // the disconnect.
        GamePadState? connectedGamepad = null;
        for (int i = 0; i < 4; i++)
        {
            var state = GamePad.GetState((PlayerIndex)i);
            if (state.IsConnected)
            {
                connectedGamepad = state;
                break;
            }
        }

        if (connectedGamepad.HasValue)
        {
            var state = connectedGamepad.Value;
            if (allowEditorToggle && state.IsButtonDown(Buttons.RightStick) && !_prevGamepadStateGameplay.IsButtonDown(Buttons.RightStick))
            {
                SetEditorMode(!_editorEnabled);
            }

            _prevGamepadStateGameplay = state;
        }

        if (_editorEnabled)
        {
            // The editor takes the whole frame, and gameplay, triggers and fades do not advance.
            UpdateEditor(gameTime);
            base.Update(gameTime);
            return;
        }

        if (_projectorState != ProjectorState.Idle)
        {
            // While the projector sequence runs, only it updates.
            UpdateProjectorState(gameTime);
            base.Update(gameTime);
            return;
        }

        // Handle pending projector replay after playback finishes
        if (_pendingProjectorReplay && !_roomRecordingSystem.IsPlaying)
        {
            // Waits until recording playback has ended, then leaves playback, restores the saved
            // gameplay state and starts the end-game projector from the stored fields.
            _pendingProjectorReplay = false;
            // Playback finished — switch back and replay
            SwitchBackFromPlayback();
            var currentRoom = _world?.CurrentRoom;
            _roomRecordingSystem.RestoreGameplayState(currentRoom, _player, _world, _movingPlatformManager, _inventory, _dialogue, _bubbleDialogue);
            StartEndGameProjectorCore();
            base.Update(gameTime);
            return;
        }

        // Presenter takes priority over all other game updates
        if (_presenterSystem != null && _presenterSystem.IsActive)
        {
            // After a game over, any press of Jump, Interact, Pause or Drop stops the presenter
            // and starts the fade-out that ends in ResetGame.
            if (_gameOverActive)
            {
                // Game Over: when user presses any action, fade out and reset the game
                _presenterSystem.Update(gameTime);
                if (AnyGameInputJustPressed())
                {
                    _presenterSystem.Stop();
                    _gameOverActive = false;
                    StartGameOverFadeOut();
                }
            }
            else
            {
                _presenterSystem.Update(gameTime);
            }
            // Still update triggers so ShowPresentation actions can run
            _triggerSystem?.Update(gameTime);
            base.Update(gameTime);
            return;
        }

        // Continue fade-out even when paused (so screen can be captured)
        if (_pendingGameReset && _screenFadeState != ScreenFadeState.None)
        {
            // Only the reset fade runs here until the fade-out calls ResetGame. That call clears
            // _pendingGameReset, and the fade-in then continues from the gameplay path.
            UpdateScreenFade(gameTime);
            base.Update(gameTime);
            return;
        }

        if (_stateManager.State == GameState.Paused)
        {
            // The pause menu takes the frame, so the world, player and triggers stay frozen.
            UpdatePauseMenu(gameTime);
            base.Update(gameTime);
            return;
        }

        // Until every core gameplay object exists, nothing below runs, but base.Update still does.
        if (_world == null || _collision == null || _player == null || _inventory == null || _dialogue == null)
        {
            base.Update(gameTime);
            return;
        }

        deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

        if (_stateManager.State == GameState.Playing)
        {
            // Captured before any update, so the comparison at the end of the frame catches room
            // changes from any source, including fades, platforms, respawns, demos and triggers.
            var previousRoomId = _world.CurrentRoom.Id;

            // Track dialogue start/end for trigger conditions
            var wasBubbleDialogueActive = _bubbleDialogue?.IsActive ?? false;
            // These frame-start values drive the rest of the frame. For example, a bubble dialogue
            // that was active at the start skips player movement and hazards for the whole frame,
            // even if it ends mid-frame.
            var wasDialogueActive = _dialogue.IsActive;

            // Update room recording system first (it may take over room and player updates)
            var currentRoom = _world.CurrentRoom;
            // Runs first. When playback is active, it replaces everything below, triggers and room
            // events included.
            _roomRecordingSystem.Update(gameTime, currentRoom, _player, _world, _movingPlatformManager, _inventory, _dialogue, _bubbleDialogue, _gameOptions?.Language);

            // If playback is active, skip normal gameplay updates
            if (_roomRecordingSystem.IsPlaying)
            {
                base.Update(gameTime);
                return;
            }

            // The room updates before the fade. The fade may call ApplyRoomChange, so currentRoom
            // is read again afterwards.
            currentRoom.Update(gameTime);
            UpdateScreenFade(gameTime);

            currentRoom = _world.CurrentRoom;
            // Animated entities in other rooms keep animating while they are visible. The current
            // room is passed so they are told apart.
            UpdateOffscreenAnimatedEntities(gameTime, currentRoom.Id);

            // Ensure Layer2 collision mask is generated (if not already)
            if (_tilemapRenderer != null && _spriteBatch != null)
            {
                // Both masks are requested every frame with the cloud tilesheet from settings, but
                // only when a renderer and sprite batch exist.
                currentRoom.EnsureLayer2CollisionMask(_tilemapRenderer, GraphicsDevice, _spriteBatch, _data.Settings.CloudTilesheet);
                currentRoom.EnsureCloudMask(_tilemapRenderer, GraphicsDevice, _spriteBatch, _data.Settings.CloudTilesheet);
            }

            // Update weather system (needs player hitbox)
            if (_weatherSystem != null && _collision != null)
            {
                _weatherSystem.IsEditorMode = false; // Always update weather in gameplay
                _weatherSystem.Update(gameTime, currentRoom, _collision, _player.Hitbox);
            }

            // Update isolated demo (F7)
            if (_isolatedDemo.IsActive && _world != null && _player != null && _inventory != null)
            {
                // The room is captured before the demo update, so a room switch made by the demo,
                // finished or not, refreshes the layer-1 cache.
                var previousRoomIdForDemo = _world.CurrentRoomId;
                if (_isolatedDemo.Update(deltaTime, _player, _world, _inventory, _demoMode, _input, _bubbleDialogue, _dialogue))
                {
                    _toggleMessageQueue.Add(new ToggleMessage("Isolated Demo completed - returned to original position", 2f));
                    // Update room cache if needed
                    currentRoom = _world.CurrentRoom;
                    if (_lastRoomId != _world.CurrentRoomId)
                    {
                        currentRoom.InvalidateLayer1Cache();
                        _lastRoomId = _world.CurrentRoomId;
                        _layer1NeedsCache = true;
                    }
                }
                else if (previousRoomIdForDemo != _world.CurrentRoomId)
                {
                    // Update room cache if position was set during demo
                    currentRoom = _world.CurrentRoom;
                    if (_lastRoomId != _world.CurrentRoomId)
                    {
                        currentRoom.InvalidateLayer1Cache();
                        _lastRoomId = _world.CurrentRoomId;
                        _layer1NeedsCache = true;
                    }
                }
            }

            // This check catches room changes made earlier in the frame. When ApplyRoomChange made
            // the change, _lastRoomId already matches and only currentRoom is refreshed.
            if (currentRoom.Id != _world.CurrentRoomId)
            {
                currentRoom = _world.CurrentRoom;
                if (_lastRoomId != _world.CurrentRoomId)
                {
                    currentRoom.InvalidateLayer1Cache();
                    _lastRoomId = _world.CurrentRoomId;
                    _layer1NeedsCache = true;
                }
            }

            if (_demoMode.IsActive)
            {
                // The demo fills demoInput and demoDialogueAction through ref, working from the
                // dialogue state at the start of the frame. The input is injected before the
                // player reads it. A requested dialogue starts only when no bubble dialogue is
                // active.
                DemoInput demoInput = default;
                var currentLine = _dialogue?.CurrentLine?.Text ?? string.Empty;
                var currentBubbleLine = _bubbleDialogue?.CurrentLine?.Text ?? string.Empty;
                string demoDialogueAction = string.Empty;
                _demoMode.Update(deltaTime, _player, currentRoom, _world, _collision, wasDialogueActive, currentLine, wasBubbleDialogueActive, currentBubbleLine, _demoDialogueIds, ref demoDialogueAction, ref demoInput);
                _input.SetDemoInput(demoInput);
                
                // Start dialogue from demo mode if requested
                if (!string.IsNullOrEmpty(demoDialogueAction))
                {
                    if (_bubbleDialogue?.IsActive != true)
                    {
                        _bubbleDialogue?.TryStart(demoDialogueAction);
                    }
                }
            }

            // Keeps the player's room id in step with the world before platforms and movement use
            // it.
            _player.CurrentRoomId = _world.CurrentRoomId;

            // Update moving platforms and player grounding
            if (_movingPlatformManager != null)
            {
                var deltaTimeMs = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                // The platform manager is given milliseconds, unlike the other systems here, which
                // use seconds.
                _movingPlatformManager.Update(deltaTimeMs, _world.CurrentRoomId);

                // Check for cross-room carry (connected platforms that extend beyond room)
                var crossRoomResult = _movingPlatformManager.CheckCrossRoomCarry(_player.Position, _world.CurrentRoomId);
                // A cross-room carry goes through RequestRoomChange, so it may fade or be ignored
                // while another fade runs.
                if (crossRoomResult.ShouldCarry)
                {
                    // Player is on a connected platform that extends into another room
                    RequestRoomChange(crossRoomResult.NewRoomId, crossRoomResult.NewPlayerPosition);
                }

                // Platform colliders for the current room are supplied again every frame. Each
                // collider is the second item of its tuple.
                _player.SetPlatformColliders(_movingPlatformManager.GetPlatformColliders(_world.CurrentRoomId).Select(p => p.Item2));
                _player.SetPlatformCollisionProvider(_movingPlatformManager);
            }
            else
            {
                _player.ClearPlatformColliders();
                _player.SetPlatformCollisionProvider(null);
            }

            // Skipped while a bubble dialogue was active at the start of the frame: player
            // movement, platform carry, safe-position saving and respawn.
            if (!wasBubbleDialogueActive)
            {
                var isHitByWeather = _weatherSystem?.IsPlayerHitByWeather ?? false;
                _player.Update(deltaTime, _input, currentRoom, _collision, isHitByWeather);
                
                // Update player position if standing on moving platform
                if (_movingPlatformManager != null)
                {
                    // Returns the platform's displacement for this frame, and Vector2.Zero means
                    // no carry. It is added after the player's own movement.
                    var carriedPosition = _movingPlatformManager.UpdatePlayerGrounded(_player.Hitbox, _world.CurrentRoomId);
                    if (carriedPosition != Vector2.Zero)
                    {
                        _player.Position += carriedPosition;
                    }
                }
                
                // Save safe position when player is on ground
                if (_player.OnGround && _player.Energy > 0)
                {
                    // A safe position is saved only when the player is on the ground with energy
                    // above zero, so a spot reached with no energy is never stored.
                    _player.SetSafePosition(_player.Position, _world.CurrentRoomId);
                }
                
                // Handle respawn request (when lives > 1)
                if (_player.RespawnRequested && _player.Lives > 1)
                {
                    // Respawning needs more than one life, and a death on the last life goes
                    // through the game-over timer below instead. If the safe position lies in
                    // another room, the room change is requested with the restored position.
                    var respawnRoomId = _player.RespawnToLastSafePosition();
                    if (respawnRoomId != _world.CurrentRoomId)
                    {
                        RequestRoomChange(respawnRoomId, _player.Position);
                    }
                }
            }

            // Skipped while the player stands on a cross-room platform or a fade runs. In those
            // cases the player is also not clamped.
            if (_movingPlatformManager?.IsPlayerOnCrossRoomPlatform != true && !IsScreenFadeActive())
            {
                var playerPosition = _player.Position;
                if (TryGetRoomBoundsTransition(playerPosition, _player.Hitbox, out var nextRoomId, out var roomPlayerPos) &&
                    nextRoomId.HasValue && roomPlayerPos.HasValue)
                {
                    RequestRoomChange(nextRoomId.Value, roomPlayerPos.Value);
                }
                else
                {
                    // Keep player within current room bounds
                    var halfWidth = _player.SpriteWidth * 0.5f;
                    // Clamps the centre so the sprite stays inside the room. For example, with a
                    // 32-pixel sprite in a 320-pixel room, X stays between 16 and 304.
                    var halfHeight = _player.SpriteHeight * 0.5f;
                    _player.Position = new Vector2(
                        Math.Clamp(_player.Position.X, halfWidth, currentRoom.PixelWidth - halfWidth),
                        Math.Clamp(_player.Position.Y, halfHeight, currentRoom.PixelHeight - halfHeight));
                }
            }

            if (!wasBubbleDialogueActive)
            {
                foreach (var entity in currentRoom.Entities)
                {
                    // Skips entities whose RoomId differs from the room that lists them, as well
                    // as hidden or harmless ones.
                    if (entity.RoomId != currentRoom.Id) continue;
                    if (!entity.Visible) continue;
                    if (entity.HurtDps <= 0) continue;

                    if (_player.Hitbox.Intersects(entity.Bounds))
                    {
                        // Damage scales with deltaTime, so HurtDps is per second. For example,
                        // HurtDps 10 over 0.5 s of overlap deals 5.
                        _player.ApplyDamage(entity.HurtDps * deltaTime);
                    }
                }

                CheckAnimatedEntityHurtCollisions(currentRoom, deltaTime);
            }

            // Fire game over presentation once when player has died in last life, after a short delay.
            if (_player.IsDeadAndWaitingForRespawn && _player.Lives == 1)
            {
                // A negative timer means it is not running. The first dead frame sets it to 2 s
                // and then it counts down. At zero it returns to -1 and the "end_player_died"
                // presentation starts.
                if (_gameOverPlayerDiedTimer < 0f)
                {
                    _gameOverPlayerDiedTimer = 2f;
                }
                _gameOverPlayerDiedTimer -= deltaTime;
                if (_gameOverPlayerDiedTimer <= 0f)
                {
                    _gameOverPlayerDiedTimer = -1f;
                    _gameOverFired = true;
                    StartGameOverPresentation("end_player_died");
                }
            }

            if (_inventory != null)
            {
                _inventory.Update(deltaTime);
            }

            UpdateInventoryFrameResizeAnimation(deltaTime);

            if (wasBubbleDialogueActive)
            {
                // Interact is checked first, and the || short-circuits, so Jump is consumed only
                // when Interact was not pressed.
                if (_input.ConsumeJustPressed(InputAction.Interact) || _input.ConsumeJustPressed(InputAction.Jump))
                {
                    _bubbleDialogue?.TryAdvance();
                }
            }
            else if (_input.ConsumeJustPressed(InputAction.Interact))
            {
                if (_dialogue.IsActive)
                {
                    _dialogue.TryAdvance();
                }
                else
                {
                    // Without an active dialogue, Interact is handled against the current room.
                    HandleInteract(currentRoom);
                }
            }

            // Track dialogue state changes for trigger conditions
            var isBubbleDialogueActive = _bubbleDialogue?.IsActive ?? false;

            // Starts and ends are detected against the fields saved at the end of the previous
            // frame, not the frame-start locals. Bubble dialogues are reported with the owner
            // "player".
            if (!_wasBubbleDialogueActive && isBubbleDialogueActive)
            {
                _lastBubbleDialogueId = _bubbleDialogue?.ActiveDialogueId;
                _triggerSystem?.OnDialogueStart("player", _lastBubbleDialogueId);
            }
            else if (_wasBubbleDialogueActive && !isBubbleDialogueActive)
            {
                _triggerSystem?.OnDialogueEnd("player", _lastBubbleDialogueId);
                _lastBubbleDialogueId = null;
            }

            var isDialogueActive = _dialogue.IsActive;

            if (!_wasDialogueActive && isDialogueActive)
            {
                // The owner and first line id are stored at the start, so the end event reports
                // the same values after the dialogue has cleared.
                _lastDialogueOwnerId = _dialogue.ActiveOwnerId ?? string.Empty;
                _lastDialogueLineId = _dialogue.CurrentLine?.Id.ToString();
                _triggerSystem?.OnDialogueStart(_lastDialogueOwnerId, _lastDialogueLineId);
            }
            else if (_wasDialogueActive && !isDialogueActive)
            {
                _triggerSystem?.OnDialogueEnd(_lastDialogueOwnerId, _lastDialogueLineId);
                _lastDialogueOwnerId = string.Empty;
                _lastDialogueLineId = null;
            }

            _wasBubbleDialogueActive = isBubbleDialogueActive;
            _wasDialogueActive = isDialogueActive;

            // Update triggers BEFORE room change handling.
            _triggerSystem?.Update(gameTime);

            // Exit fires before enter, and both come after the trigger update. They are skipped
            // while recording playback runs.
            if (_world.CurrentRoomId != previousRoomId)
            {
                if (!_roomRecordingSystem.IsPlaying)
                {
                    _triggerSystem?.OnExitRoom(previousRoomId);
                    _triggerSystem?.OnEnterRoom(_world.CurrentRoomId);
                }
            }
        }

        base.Update(gameTime);
    }


    /// <summary>
    /// Entities in the current room are excluded here. Hidden entities do not advance at all.
    /// </summary>
    private void UpdateOffscreenAnimatedEntities(GameTime gameTime, int currentRoomId)
    {
        if (_world == null)
        {
            return;
        }

        var deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        foreach (var entity in _world.AllEntities())
        {
            if (entity is AnimatedEntity animated && animated.Visible && animated.RoomId != currentRoomId)
            {
                animated.Update(deltaTime);
            }
        }
    }

    /// <summary>
    /// The request is ignored without a world or player, for an unknown room, or for the room
    /// already active. The fade is clamped to 0–1000 ms, so 1500 becomes 1000, and 0 applies the
    /// change at once. A request made while any fade is running is dropped, not queued.
    /// </summary>
    public void RequestRoomChange(int roomId, Vector2? playerPosition = null)
    {
        if (_world == null || _player == null || !_world.TryGetRoom(roomId, out _))
        {
            return;
        }

        if (roomId == _world.CurrentRoomId)
        {
            return;
        }

        var fadeMs = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
        if (fadeMs <= 0)
        {
            ApplyRoomChange(roomId, playerPosition);
            return;
        }

        if (_screenFadeState != ScreenFadeState.None)
        {
            return;
        }

        _pendingRoomId = roomId;
        _pendingPlayerPosition = playerPosition;
        _screenFadeState = ScreenFadeState.FadeOut;
        _screenFadeElapsedMs = 0f;
    }

    /// <summary>
    /// A null position leaves the player's coordinates unchanged. A given position is followed by
    /// SyncJumpToPosition, and the layer-1 and platform caches are rebuilt for the new room.
    /// </summary>
    private void ApplyRoomChange(int roomId, Vector2? playerPosition)
    {
        if (_world == null || _player == null)
        {
            return;
        }

        _world.SetCurrentRoom(roomId);
        _player.CurrentRoomId = roomId;
        if (playerPosition != null)
        {
            _player.Position = playerPosition.Value;
            _player.SyncJumpToPosition();
        }

        _world.CurrentRoom.InvalidateLayer1Cache();
        _lastRoomId = roomId;
        _layer1NeedsCache = true;
        _movingPlatformManager?.ForceRebuildCollisionCaches(roomId);
        // OnEnterRoom is called from Update when CurrentRoomId changes
    }

    /// <summary>
    /// Works as a state machine: None, then FadeOut, then FadeIn, then None. At the end of the
    /// fade-out it either resets the game or applies the pending room change. For example, with 300
    /// ms at about 16.7 ms per frame, each half takes about 18 frames, and any overshoot is dropped
    /// when elapsed resets to 0.
    /// </summary>
    private void UpdateScreenFade(GameTime gameTime)
    {
        if (_screenFadeState == ScreenFadeState.None)
        {
            return;
        }

        var deltaTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
        var fadeMs = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
        if (fadeMs <= 0)
        {
            return;
        }

        _screenFadeElapsedMs += deltaTime;
        if (_screenFadeState == ScreenFadeState.FadeOut)
        {
            if (_screenFadeElapsedMs >= fadeMs)
            {
                if (_pendingGameReset)
                {
                    _pendingGameReset = false;
                    ResetGame();
                    _screenFadeState = ScreenFadeState.FadeIn;
                    _screenFadeElapsedMs = 0f;
                    return;
                }

                ApplyRoomChange(_pendingRoomId, _pendingPlayerPosition);
                _screenFadeState = ScreenFadeState.FadeIn;
                _screenFadeElapsedMs = 0f;
            }
        }
        else if (_screenFadeState == ScreenFadeState.FadeIn)
        {
            if (_screenFadeElapsedMs >= fadeMs)
            {
                _screenFadeState = ScreenFadeState.None;
            }
        }
    }

    private bool IsScreenFadeActive()
    {
        return _screenFadeState != ScreenFadeState.None;
    }

    /// <summary>
    /// Checks JustPressed rather than the ConsumeJustPressed calls used elsewhere in the frame.
    /// </summary>
    private bool AnyGameInputJustPressed()
    {
        return _input.JustPressed(InputAction.Jump) || _input.JustPressed(InputAction.Interact) ||
               _input.JustPressed(InputAction.Pause) || _input.JustPressed(InputAction.Drop);
    }

    private void StartGameOverFadeOut()
    {
        // With a zero fade the game resets at once. Otherwise _pendingGameReset makes UpdateGame
        // run only the fade until the fade-out calls ResetGame.
        var fadeMs = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
        if (fadeMs <= 0)
        {
            ResetGame();
            return;
        }
        _pendingGameReset = true;
        _screenFadeState = ScreenFadeState.FadeOut;
        _screenFadeElapsedMs = 0f;
    }

    internal void StartGameOverPresentation(string id)
    {
        // Sets _gameOverActive, so that UpdateGame waits for a game input before the reset fade.
        // It also crossfades to the loss music.
        _gameOverFired = true;
        _gameOverActive = true;
        _soundManager?.CrossFadeTo("endGame-Lost.ogg", 1.0f, 0, 1.0f);
        _presenterSystem?.StartPresentation(id, true);
    }

    internal void StartEndGameProjector(string presentationId, string musicFile, int demoRoomId, float demoX = 0, float demoY = 0)
    {
        // The arguments are kept in fields so that StartEndGameProjectorCore can run again later
        // from the pending-replay path without them.
        _projectorPresentationId = presentationId;
        _projectorMusicFile = musicFile;
        _projectorDemoRoomId = demoRoomId;
        _projectorDemoX = demoX;
        _projectorDemoY = demoY;
        StartEndGameProjectorCore();
    }

    private void StartEndGameProjectorCore()
    {
        // Stop any active playback first
        if (_roomRecordingSystem.IsPlaying)
        {
            // Stops playback, switches back and restores state, in that order, so the presentation
            // starts from the saved gameplay state. The music file and presentation id must
            // already be set by StartEndGameProjector.
            _roomRecordingSystem.StopPlayback();
        }
        
        // Switch back to original room
        SwitchBackFromPlayback();
        
        // Now restore gameplay state
        var currentRoom = _world?.CurrentRoom;
        _roomRecordingSystem.RestoreGameplayState(currentRoom, _player, _world, _movingPlatformManager, _inventory, _dialogue, _bubbleDialogue);

        // Determine win vs normal ending
        bool isWin = _projectorDemoRoomId >= 0;
        // A negative demo room id means a normal ending, and 0 or more means a win. For example,
        // -1 is normal and 0 is a win.
        _projectorIsWinEnding = isWin;

        // Go straight to presentation.
        _projectorState = ProjectorState.ShowingPresentation;
        _gameOverFired = true;  // Prevent game-over presentation from also firing

        // Crossfade to ending music
        _soundManager?.CrossFadeTo(_projectorMusicFile!, 1.0f, 0, 1.0f);

        _presenterSystem?.StartPresentation(_projectorPresentationId!, true);
    }
}
