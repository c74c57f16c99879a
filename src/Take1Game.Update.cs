/*
 * Advances one frame of the game. It first ticks audio and video, publishes debug state, applies
 * one queued debug teleport and reads edge-triggered hotkeys. It then runs the first mode that
 * applies in a fixed priority chain (loading screen, editor, projector, pending replay, presenter,
 * game-reset fade, pause menu) and returns once that mode has run. Only when none of these applies
 * and the state is Playing does the full gameplay pass run: room recording, room and weather
 * updates, demo drivers, moving platforms, player physics, damage, dialogue hooks and triggers.
 * Room changes and game resets share one screen-fade state machine: RequestRoomChange and
 * StartGameOverFadeOut arm it, and UpdateScreenFade applies the pending change when the fade-out
 * ends.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using FFmpeg.AutoGen;
using System.Text.Json;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.Input;
using Selvador.Player;
using Selvador.Triggers;
using Selvador.UI;
using Selvador.UI.PauseMenu;
using Selvador.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Selvador
{
    public partial class Take1Game : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Every exit path calls base.Update except the loading-screen branch, which returns early.
        /// While loading, neither _input.Update nor base.Update runs for that frame.
        /// </summary>
        private void UpdateGame(GameTime gameTime)
        {
            // dt is this frame's length in seconds and feeds the per-frame accumulators. realTime
            // is total seconds since start, so absolute deadlines such as _loadingBarPhaseEndTime
            // and _loadingJingleEndedAt are compared against it.
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            double realTime = gameTime.TotalGameTime.TotalSeconds; // Use unscaled time for pause menu fade
            _soundManager?.Update(dt);
            _videoPlaybackService?.Update(dt);

            if (_debugMonitorHost != null && _debugFlagKeys != null)
            {
                // The accumulator is reset to zero rather than reduced by 0.5, so any excess is
                // dropped. At 60 fps (dt ≈ 0.0167) a payload is built and published about every 30
                // frames.
                _debugMonitorPublishAccum += dt;
                if (_debugMonitorPublishAccum >= 0.5f)
                {
                    _debugMonitorPublishAccum = 0f;
                    var payload = Selvador.DebugMonitor.DebugMonitorPayloadBuilder.Build(_player, _flags, _data, _debugFlagKeys, _inventory);
                    _debugMonitorHost.Publish(payload);
                }
            }
            // Only one queued teleport is taken per frame. This runs before any mode check, so a
            // teleport also applies while paused, in the editor or during the loading screen.
            if (Selvador.DebugMonitor.DebugTeleportQueue.TryDequeue(out int teleportRoomId, out float teleportX, out float teleportY))
            {
                ApplyDebugMonitorTeleport(teleportRoomId, teleportX, teleportY);
            }

            for (int i = 0; i < 4; i++)
            {
                // Back is read as a held level, not an edge, so holding it on any of the four pads
                // exits on the first frame it is seen.
                if (GamePad.GetState((PlayerIndex)i).IsConnected)
                {
                    if (GamePad.GetState((PlayerIndex)i).Buttons.Back == ButtonState.Pressed)
                    {
                        Exit();
                        break;
                    }
                }
            }

            // Alt+Enter toggles fullscreen/windowed
            var keyboard = Keyboard.GetState();
            bool isAltPressed = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftAlt) || 
                                keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightAlt);
            bool isEnterPressed = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter);
            // Edge detection: the toggle fires only on the frame the combination becomes held.
            // Without _wasAltEnterPressed, holding the keys would flip fullscreen every frame.
            bool isAltEnterPressed = isAltPressed && isEnterPressed;
            if (isAltEnterPressed && !_wasAltEnterPressed)
            {
                ToggleFullscreen();
            }
            _wasAltEnterPressed = isAltEnterPressed;

            // F1: Take screenshot (for testing)
            bool isF1Pressed = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.F1);
            if (isF1Pressed && !_wasF1Pressed)
            {
                // This only raises the request flag. Nothing in this method captures the image.
                _takeScreenshot = true;
            }
            _wasF1Pressed = isF1Pressed;

            // F8–F12: Post-Processing Effects
            bool isF8Pressed = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.F8);
            if (isF8Pressed && !_wasF8Pressed)
            {
                // Each of F8–F12 flips one independent static flag on PostProcessRenderer, so
                // several effects can be active together, and each queues a two-second status
                // message. The same edge pattern as Alt+Enter keeps one press from toggling
                // repeatedly.
                PostProcessRenderer.UseGreenMonitor = !PostProcessRenderer.UseGreenMonitor;
                _toggleMessageQueue.Add(new ToggleMessage($"Green Monitor {(PostProcessRenderer.UseGreenMonitor ? "enabled" : "disabled")}", ToggleMessageDuration));
            }
            _wasF8Pressed = isF8Pressed;

            bool isF9Pressed = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.F9);
            if (isF9Pressed && !_wasF9Pressed)
            {
                PostProcessRenderer.UseScale2x = !PostProcessRenderer.UseScale2x;
                _toggleMessageQueue.Add(new ToggleMessage($"Scale2X {(PostProcessRenderer.UseScale2x ? "enabled" : "disabled")}", ToggleMessageDuration));
            }
            _wasF9Pressed = isF9Pressed;

            bool isF10Pressed = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.F10);
            if (isF10Pressed && !_wasF10Pressed)
            {
                PostProcessRenderer.UseCrt = !PostProcessRenderer.UseCrt;
                _toggleMessageQueue.Add(new ToggleMessage($"CRT {(PostProcessRenderer.UseCrt ? "enabled" : "disabled")}", ToggleMessageDuration));
            }
            _wasF10Pressed = isF10Pressed;

            bool isF11Pressed = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.F11);
            if (isF11Pressed && !_wasF11Pressed)
            {
                PostProcessRenderer.UsePhosphor = !PostProcessRenderer.UsePhosphor;
                _toggleMessageQueue.Add(new ToggleMessage($"Phosphor {(PostProcessRenderer.UsePhosphor ? "enabled" : "disabled")}", ToggleMessageDuration));
            }
            _wasF11Pressed = isF11Pressed;

            bool isF12Pressed = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.F12);
            if (isF12Pressed && !_wasF12Pressed)
            {
                PostProcessRenderer.UseVhs = !PostProcessRenderer.UseVhs;
                _toggleMessageQueue.Add(new ToggleMessage($"VHS {(PostProcessRenderer.UseVhs ? "enabled" : "disabled")}", ToggleMessageDuration));
            }
            _wasF12Pressed = isF12Pressed;

            // Update toggle messages (fade out)
            for (int i = _toggleMessageQueue.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so that RemoveAt does not shift an unvisited element
                // into the current index. A message created with 2 s is removed after about 120
                // frames at 60 fps.
                _toggleMessageQueue[i].TimeRemaining -= dt;
                if (_toggleMessageQueue[i].TimeRemaining <= 0f)
                {
                    _toggleMessageQueue.RemoveAt(i);
                }
            }

            // Loading screen: show jingle; end after the music finishes
            if (_loadingScreenActive)
            {
                // The whole loading-screen branch ends in a return, so nothing below it runs until
                // the screen closes.
                _loadingScreenElapsed += dt;
                // Poll for music end (response callback may not run); capture progress when jingle ends
                if (!_loadingJingleEndedAt.HasValue && _soundManager != null && _soundManager.MusicFinished)
                {
                    // The jingle's end time and the bar position are captured once.
                    // ClearMusicFinished resets the flag so that the same ending is not seen again
                    // on the next frame.
                    _loadingJingleEndedAt = realTime;
                    _loadingBarProgressAtJingleEnd = _loadingBarProgress; // Capture where we are when jingle ends
                    _soundManager.ClearMusicFinished();
                }
                // While the jingle plays, progress moves in random phases. Each phase holds one
                // speed multiplier until _loadingBarPhaseEndTime.
                if (!_loadingJingleEndedAt.HasValue)
                {
                    // While loading: speed of smallest bar is controlled only by multiplier (0 = no movement, 1.6 = fastest).
                    if (realTime >= _loadingBarPhaseEndTime)
                    {
                        // The multiplier is one of seven values, and the phase lasts a random
                        // 0.25–1.5 s. For example, 0.4 held for 0.8 s advances the bar by
                        // LoadingBarBaseSpeedPerSecond × 0.32. A multiplier of 0 stalls the bar
                        // for the whole phase.
                        float[] speedMultipliers = { 0f, 0.2f, 0.4f, 0.7f, 1f, 1.3f, 1.6f };
                        _loadingBarSpeedMultiplier = speedMultipliers[System.Random.Shared.Next(speedMultipliers.Length)];
                        float duration = 0.25f + System.Random.Shared.NextSingle() * 1.25f;
                        _loadingBarPhaseEndTime = realTime + duration;
                    }
                    _loadingBarProgress += LoadingBarBaseSpeedPerSecond * _loadingBarSpeedMultiplier * dt;
                    // The bar may reach 1 and sit there before the jingle ends. It is clamped so
                    // it never goes past full.
                    if (_loadingBarProgress > 1f) _loadingBarProgress = 1f;
                }
                else
                {
                    // Jingle finished: always animate to 100% over 0.2 s, then hide
                    double elapsed = realTime - _loadingJingleEndedAt.Value;
                    // After the jingle ends, progress is interpolated from the captured value to 1
                    // over LoadingBarRampToFullDuration. With a capture of 0.6, halfway through
                    // the ramp the bar is at 0.8. The ?? 0f covers a capture that was never set.
                    float normalized = (float)Math.Min(1.0, elapsed / LoadingBarRampToFullDuration);
                    _loadingBarProgress = MathHelper.Lerp(_loadingBarProgressAtJingleEnd ?? 0f, 1f, normalized);
                    if (_loadingBarProgress > 1f) _loadingBarProgress = 1f;
                }
                // Finish 1 s after jingle end (after progress reaches 100% ~0.2 s)
                if (_loadingJingleEndedAt.HasValue && realTime - _loadingJingleEndedAt.Value >= 1.0)
                {
                    // One second after the jingle ends, the screen closes and both capture fields
                    // are cleared. OnGameLoad is then fired before OnGameStart, in that order,
                    // exactly once.
                    _loadingScreenActive = false;
                    _loadingJingleEndedAt = null;
                    _loadingBarProgressAtJingleEnd = null;
                    _triggerSystem?.OnGameLoad();
                    _triggerSystem?.OnGameStart();
                }
                return;
            }

            // Update filmstrip animations
            if (_filmStripAnimating)
            {
                if (_filmStripRetracting)
                {
                    // The offset moves by _filmStripAnimationSpeed on each call, independent of
                    // dt. When retracting, it snaps to the limit so it cannot overshoot. For
                    // example, with extended 100, limit 20 and speed 6, the offset stops at
                    // exactly 80.
                    _filmStripAnimationOffset += _filmStripAnimationSpeed;
                    if (_filmStripExtendedPosition - _filmStripAnimationOffset <= _filmStripRetractedLimit)
                    {
                        _filmStripAnimationOffset = _filmStripExtendedPosition - _filmStripRetractedLimit;
                        _filmStripAnimating = false;
                        _filmStripIsRetracted = true;
                    }
                }
                else
                {
                    _filmStripAnimationOffset -= _filmStripAnimationSpeed;
                    // Extending runs the offset back toward zero, then clamps it to 0 and clears
                    // the retracted flag.
                    if (_filmStripAnimationOffset <= 0f)
                    {
                        _filmStripAnimationOffset = 0f;
                        _filmStripAnimating = false;
                        _filmStripIsRetracted = false;
                    }
                }
            }

            // Poll input.
            _input.Update();

            // The one TriggerSystem update of the frame, at frame start (before state updates), so wait commands track frame-level elapsed time.
            if (!_editorEnabled)
                _triggerSystem?.Update(gameTime);

            // Both pause checks read the same action. If ConsumeJustPressed clears the press, the
            // Paused branch below cannot see it on this same frame and undo the pause straight
            // away.
            if (_stateManager.State == GameState.Playing && _input.ConsumeJustPressed(InputAction.Pause))
            {
                _stateManager.TogglePause();
                _pauseFadePhase = PauseFadePhase.FadingIn;
                _pauseFadeElapsedMs = 0f;
                _soundManager?.SetPauseMuffle(true);
                // Opening or leaving the pause menu discards any pending save screenshot.
                _pendingSaveScreenshot = null;
            }
            if (_stateManager.State == GameState.Paused && _input.ConsumeJustPressed(InputAction.Pause))
            {
                // In the pause menu, Pause first closes an open submenu. Only from the top level
                // does it start the fade-out, and the options are saved at that point. This branch
                // never changes _stateManager.State; it only sets the fade phase.
                if (_pauseMenuState != null && _pauseMenuState.Submenu != PauseSubmenuKind.None)
                {
                    _pauseMenuState.Submenu = PauseSubmenuKind.None;
                }
                else
                {
                    _pauseFadePhase = PauseFadePhase.FadingOut;
                    _pauseFadeElapsedMs = 0f;
                    _pendingSaveScreenshot = null;
                    if (_gameOptions != null)
                        GameOptionsStorage.Save(_gameOptions);
                }
            }
            // The editor hotkey works only when AllowMapEditor is set. If there are no options, it
            // is treated as off.
            bool editorModeEnabled = _gameOptions?.AllowMapEditor ?? false;
            if (editorModeEnabled && _input.ConsumeJustPressed(InputAction.EditorToggle))
            {
                SetEditorMode(!_editorEnabled);
            }
            // Gamepad right-stick click edge detection toggles the editor
            GamePadState? hotkeyGp = null;
            // Only the first connected pad drives the right-stick toggle.
            // _prevGamepadStateGameplay is updated only while a pad is connected, so edge
            // detection compares against the last connected reading.
            for (int i = 0; i < 4; i++)
            {
                var gp = GamePad.GetState((PlayerIndex)i);
                if (gp.IsConnected) { hotkeyGp = gp; break; }
            }
            if (hotkeyGp != null)
            {
                var gp = hotkeyGp.Value;
                if (editorModeEnabled && gp.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.RightStick) &&
                    !_prevGamepadStateGameplay.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.RightStick))
                {
                    SetEditorMode(!_editorEnabled);
                }

                _prevGamepadStateGameplay = gp;
            }
            // Editor mode replaces all gameplay for the frame. The trigger update above was
            // already skipped for it.
            if (_editorEnabled)
            {
                UpdateEditor(gameTime);
                base.Update(gameTime);
                return;
            }
            // Projector state machine takes priority over everything
            if (_projectorState != ProjectorState.None)
            {
                // While the projector state machine is not Inactive, it owns the frame ahead of
                // every later branch.
                UpdateProjectorState(gameTime);
                base.Update(gameTime);
                return;
            }
            // Pending projector replay: wait for recording to reach 0%, then transition to projector
            if (_pendingProjectorReplay && !_roomRecordingSystem.IsPlaying)
            {
                // The replay flag is cleared first so this runs once. It waits until recording
                // playback has stopped, then restores live gameplay state before starting the
                // projector.
                _pendingProjectorReplay = false;
                SwitchBackFromPlayback();
                Selvador.World.Room? replayRoom = _world?.CurrentRoom;
                _roomRecordingSystem.RestoreGameplayState(replayRoom, _player, _world, _movingPlatformManager, _inventory, _dialogue, _bubbleDialogue);
                StartEndGameProjectorCore();
                base.Update(gameTime);
                return;
            }
            // Presenter (ChatScript victory/game-over/intro): take priority over jingle and normal gameplay.
            // When active, update presenter then return; the frame-start TriggerSystem update keeps wait-times counting.
            if (_presenterSystem != null && _presenterSystem.IsActive)
            {
                // In game-over mode, any of Jump, Interact, Pause or Drop stops the presentation
                // and starts the fade that ends in ResetGame. Clearing _gameOverActive makes sure
                // this happens only once.
                if (_gameOverActive)
                {
                    _presenterSystem.Update(gameTime);
                    // Any key ends dialog, plays fade, then resets to initial state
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
                TryBeginDeferredInitialEnergyRefillAfterIntro();
                base.Update(gameTime);
                return;
            }
            // Game reset screen change (Back to Title / Play Again): apply FadeOut→reset/FadeIn until animation completes.
            if (_pendingGameReset && _screenFadeState != ScreenFadeState.None)
            {
                // While a reset is pending, only the fade runs. ResetGame is called from
                // UpdateScreenFade when the fade-out completes, and the fade-in then plays over
                // the reset world.
                UpdateScreenFade(gameTime);
                base.Update(gameTime);
                return;
            }
            if (_stateManager.State == GameState.Paused)
            {
                // The pause menu is updated only after the editor, projector, presenter and
                // reset-fade branches, so those take priority even while paused.
                UpdatePauseMenu(gameTime);
                base.Update(gameTime);
                return;
            }

            // Gameplay needs all five of these objects. Until they exist, the frame does nothing
            // beyond base.Update.
            if (_world == null || _collision == null || _player == null || _inventory == null || _dialogue == null)
            {
                base.Update(gameTime);
                return;
            }

            float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_stateManager.State == GameState.Playing)
            {
                // These values are snapshots from before this frame's effects. The room id drives
                // the exit/enter triggers, the energy drives the tick sounds, and the two dialogue
                // flags are used for the rest of the frame. A dialogue that starts mid-frame
                // therefore freezes the player only from the next frame on.
                var currentRoom = _world.CurrentRoom;
                var roomIdBeforeTriggers = currentRoom.Id;
                var playerEnergyBeforeEffects = _player.Energy;
                var bubbleActiveBeforeRecording = _bubbleDialogue?.IsActive ?? false;
                var dialogueActiveBeforeRecording = _dialogue.IsActive;
                _roomRecordingSystem.Update(
                    gameTime,
                    currentRoom,
                    _player,
                    _world,
                    _movingPlatformManager,
                    _inventory,
                    _dialogue,
                    _bubbleDialogue,
                    _gameOptions?.Language);
                // During recording playback, the recording system owns the frame and the rest of
                // gameplay is skipped.
                if (_roomRecordingSystem.IsPlaying)
                {
                    base.Update(gameTime);
                    return;
                }
                currentRoom.Update(gameTime);
                UpdateScreenFade(gameTime);
                // UpdateScreenFade can apply a pending room change when a fade-out ends, so the
                // room is read again.
                currentRoom = _world.CurrentRoom; // May have changed
                // Unified offscreen animation update (all rooms not currently visible)
                UpdateOffscreenAnimatedEntities(gameTime, currentRoom.Id);

                // Ensure collision mask is generated (after sprites are cached)
                if (_tilemapRenderer != null && _spriteBatch != null)
                {
                    // Both masks are requested every gameplay frame while a renderer and batch
                    // exist, and both use the cloud tilesheet from settings.
                    currentRoom.EnsureLayer2CollisionMask(_tilemapRenderer, GraphicsDevice, _spriteBatch, _data.Settings.CloudTilesheet);
                    currentRoom.EnsureCloudMask(_tilemapRenderer, GraphicsDevice, _spriteBatch, _data.Settings.CloudTilesheet);
                }

                if (_weatherSystem != null && _collision != null)
                {
                    _weatherSystem.IsEditorMode = false; // In gameplay, not editor mode
                    // The weather result computed here, IsPlayerHitByWeather, is read later in the
                    // same frame by the player update.
                    _weatherSystem.Update(gameTime, currentRoom, _collision, _player.Hitbox);
                }

                // Isolated demo updates BEFORE DemoModeController so specialInputs (Z/X) and unlock
                // flags are in place before ResolveMode reads them. Order: IsolatedDemo → DemoMode → _input.SetDemoInput.
                if (_isolatedDemo.IsActive && _world != null && _player != null && _inventory != null)
                {
                    var demoRoomIdBefore = _world.CurrentRoomId;
                    // The room is re-read and the layer-1 cache invalidated either when Update
                    // returns true or when the demo moved the player to another room. _lastRoomId
                    // keeps the invalidation to once per room change.
                    if (_isolatedDemo.Update(deltaTime, _player, _world, _inventory, _demoMode, _input, _bubbleDialogue, _dialogue))
                    {
                        currentRoom = _world.CurrentRoom;
                        if (_lastRoomId != _world.CurrentRoomId)
                        {
                            currentRoom.InvalidateLayer1Cache();
                            _lastRoomId = _world.CurrentRoomId;
                            _layer1NeedsCache = true;
                        }
                    }
                    else if (demoRoomIdBefore != _world.CurrentRoomId)
                    {
                        currentRoom = _world.CurrentRoom;
                        if (_lastRoomId != _world.CurrentRoomId)
                        {
                            currentRoom.InvalidateLayer1Cache();
                            _lastRoomId = _world.CurrentRoomId;
                            _layer1NeedsCache = true;
                        }
                    }
                }

                // A catch-all for a room change made by any earlier step of this frame, so
                // rendering uses the new room and the cache is refreshed once.
                if (currentRoom.Id != _world.CurrentRoomId)
                {
                    // Content switch accepted this frame; use new room for rendering only — rest of game logic uses _world.CurrentRoom until next frame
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
                    DemoInput demoInput = default;
                    string demoDialogueLineText = _dialogue?.CurrentLine?.Text ?? string.Empty;
                    string demoBubbleDialogueLineText = _bubbleDialogue?.CurrentLine?.Text ?? string.Empty;
                    string demoNewBubbleDialogueId = string.Empty;
                    // Demo mode receives the frame-start dialogue flags and current line texts. It
                    // fills demoInput, which is handed to _input before the player update so the
                    // player reads it this frame.
                    _demoMode.Update(deltaTime, _player, currentRoom, _world, _collision, dialogueActiveBeforeRecording, demoDialogueLineText, bubbleActiveBeforeRecording, demoBubbleDialogueLineText, _demoDialogueIds, ref demoNewBubbleDialogueId, ref demoInput);
                    _input.SetDemoInput(demoInput);
                    if (!string.IsNullOrEmpty(demoNewBubbleDialogueId))
                    {
                        // A bubble dialogue requested by demo mode starts only when none is
                        // already active. Otherwise the request is dropped.
                        if (_bubbleDialogue?.IsActive != true)
                        {
                            _bubbleDialogue?.TryStart(demoNewBubbleDialogueId);
                        }
                    }
                }

                _player.CurrentRoomId = _world.CurrentRoomId; // Keep player's room in sync with world
                // Update moving platforms and set player colliders
                if (_movingPlatformManager != null)
                {
                    // Update platform positions (time + running). Before try-start bubble/dialogue so platforms match reference.
                    var gameTimeMs = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                    // The platform manager takes elapsed milliseconds, whereas the player and the
                    // rest of this frame use seconds.
                    _movingPlatformManager.Update(gameTimeMs, _world.CurrentRoomId);
                    
                    // Check for cross-room platform carry
                    var carryResult = _movingPlatformManager.CheckCrossRoomCarry(_player.Position, _world.CurrentRoomId);
                    // The carry goes through RequestRoomChange, so it may run as a fade or be
                    // ignored while another fade is active.
                    if (carryResult.ShouldCarry)
                    {
                        // Request room change and update player position
                        RequestRoomChange(carryResult.NewRoomId, carryResult.NewPlayerPosition);
                    }
                    
                    // Colliders for the current room are re-supplied every frame after platforms
                    // have moved, and the manager is also handed over as the collision provider.
                    // Without a manager, both are cleared so stale colliders are not kept.
                    var platformColliders = _movingPlatformManager.GetPlatformColliders(_world.CurrentRoomId).Select(p => p.Item2);
                    _player.SetPlatformColliders(platformColliders);
                    _player.SetPlatformCollisionProvider(_movingPlatformManager);
                }
                else
                {
                    _player.ClearPlatformColliders();
                    _player.SetPlatformCollisionProvider(null);
                }
                // While a bubble dialogue was active at frame start, the player is frozen: no
                // physics, no platform ride, no safe-position recording and no respawn.
                if (!bubbleActiveBeforeRecording)
                {
                    bool playerHitByWeather = _weatherSystem?.IsPlayerHitByWeather ?? false;
                    _player.Update(deltaTime, _input, currentRoom, _collision, playerHitByWeather);
                    
                    // Move player with platform if they're riding one
                    if (_movingPlatformManager != null)
                    {
                        // The platform's movement is added after the player's own physics, so a
                        // rider moves with the platform on the same frame.
                        var platformMovement = _movingPlatformManager.UpdatePlayerGrounded(_player.Hitbox, _world.CurrentRoomId);
                        if (platformMovement != Vector2.Zero)
                        {
                            _player.Position += platformMovement;
                        }
                    }
                    
                    // Record safe position when player is on ground with energy
                    if (_player.OnGround && _player.Energy > 0f)
                    {
                        // A safe position is recorded on every grounded frame with energy left,
                        // which makes it the last such spot before a fall or hit.
                        _player.SetSafePosition(_player.Position, _world.CurrentRoomId);
                    }
                    
                    // With more than one life, a respawn request returns the player to the last
                    // safe position and refills energy. With one life or fewer, this branch leaves
                    // the request alone.
                    if (_player.RespawnRequested && _player.Lives > 1)
                    {
                        // Respawn at last safe position instead of death
                        var respawnRoomId = _player.RespawnToLastSafePosition();
                        StartEnergyRefill();
                        if (respawnRoomId != _world.CurrentRoomId)
                        {
                            // If the safe position is in another room, the change goes through the
                            // fade path with the already-restored position.
                            RequestRoomChange(respawnRoomId, _player.Position);
                        }
                    }
                }
                // While riding a cross-room platform or during a fade, both edge transitions and
                // clamping are skipped, so the carry or the fade decides where the player ends up.
                if ((_movingPlatformManager?.IsPlayerOnCrossRoomPlatform ?? false) ||
                    IsScreenFadeActive())
                {
                }
                else
                {
                    var playerPosition = _player.Position;
                    // An edge transition is taken only when the helper returns true and supplies
                    // both a room and a position.
                    if (TryGetRoomBoundsTransition(playerPosition, _player.Hitbox, out int? edgeRoomId, out Vector2? edgePosition) &&
                        edgeRoomId.HasValue && edgePosition.HasValue)
                    {
                        RequestRoomChange(edgeRoomId.Value, edgePosition.Value);
                    }
                    else
                    {
                        // The clamp keeps the sprite fully inside the room. With a 16-pixel-wide
                        // sprite in a 320-pixel room, X stays within 8..312.
                        float halfWidth = _player.SpriteWidth * 0.5f;
                        float halfHeight = _player.SpriteHeight * 0.5f;
                        _player.Position = new Vector2(
                            Math.Clamp(_player.Position.X, halfWidth, currentRoom.PixelWidth - halfWidth),
                            Math.Clamp(_player.Position.Y, halfHeight, currentRoom.PixelHeight - halfHeight));
                    }
                }
                if (!bubbleActiveBeforeRecording)
                {
                    foreach (var entity in currentRoom.Entities)
                    {
                        // Damage is per second, scaled by frame time. HurtDps 30 at 60 fps removes
                        // 0.5 energy per frame of overlap. Only visible entities of the current
                        // room with positive HurtDps can hurt the player.
                        if (entity.RoomId == currentRoom.Id && entity.Visible && entity.HurtDps > 0)
                        {
                            if (_player.Hitbox.Intersects(entity.Bounds))
                            {
                                _player.ApplyDamage(entity.HurtDps * deltaTime);
                            }
                        }
                    }
                    CheckAnimatedEntityHurtCollisions(currentRoom, deltaTime);
                }
                // The refill runs after damage, so both feed the energy difference that is turned
                // into tick sounds.
                UpdateEnergyRefill(deltaTime);

                // Play energy +/- sounds when energy changed (gameplay only; used for triggers)
                PlayEnergyTicksForChange(playerEnergyBeforeEffects, _player.Energy, _player.MaxEnergy);

                // Player death: fire onPlayerDeath trigger once when dead and waiting for respawn
                if (_player.IsDeadAndWaitingForRespawn)
                {
                    // The latch fires OnPlayerDeath once per death and re-arms only after the
                    // player leaves the dead-and-waiting state.
                    if (!_playerDeathNotified)
                    {
                        _playerDeathNotified = true;
                        _triggerSystem?.OnPlayerDeath();
                    }
                }
                else
                {
                    _playerDeathNotified = false;
                }

                if (_inventory != null)
                {
                    _inventory.Update(deltaTime);
                }
                UpdateInventoryFrameResizeAnimation(deltaTime);

                // This uses the frame-start bubble flag. Interact or Jump advances the bubble, and
                // while it is active those presses never reach normal interaction.
                if (bubbleActiveBeforeRecording)
                {
                    // Bubble dialogue: advance on Interact or Jump
                    if (_input.ConsumeJustPressed(InputAction.Interact) || _input.ConsumeJustPressed(InputAction.Jump))
                    {
                        _bubbleDialogue?.TryAdvance();
                    }
                    // Drop (X) does not advance bubble dialogue.
                }
                else
                {
                    if (_input.ConsumeJustPressed(InputAction.Interact))
                    {
                        // Interact advances an active dialogue. Otherwise it is passed to
                        // HandleInteract for the current room.
                        if (_dialogue.IsActive)
                            _dialogue.TryAdvance();
                        else
                            HandleInteract(currentRoom);
                    }
                }

                // Trigger hooks: dialogue and bubble dialogue start/end
                var currentBubbleActive = _bubbleDialogue?.IsActive ?? false;
                // Start and end are detected as edges against last frame's flags. The id is stored
                // at start so that OnDialogueEnd reports the same id after the dialogue has
                // already cleared it.
                if (!_wasBubbleDialogueActive && currentBubbleActive)
                {
                    _lastBubbleDialogueId = _bubbleDialogue?.ActiveDialogueId;
                    _triggerSystem?.OnDialogueStart("player", _lastBubbleDialogueId);
                }
                else if (_wasBubbleDialogueActive && !currentBubbleActive)
                {
                    _triggerSystem?.OnDialogueEnd("player", _lastBubbleDialogueId);
                    _lastBubbleDialogueId = null;
                }

                var currentDialogueActive = _dialogue.IsActive;
                if (!_wasDialogueActive && currentDialogueActive)
                {
                    // The owner falls back to an empty string and the line id to null when
                    // missing. Both are kept so the end event matches the start event.
                    _lastDialogueOwnerId = _dialogue.ActiveOwnerId ?? string.Empty;
                    _lastDialogueLineId = _dialogue.CurrentLine?.Id.ToString();
                    _triggerSystem?.OnDialogueStart(_lastDialogueOwnerId, _lastDialogueLineId);
                }
                else if (_wasDialogueActive && !currentDialogueActive)
                {
                    _triggerSystem?.OnDialogueEnd(_lastDialogueOwnerId, _lastDialogueLineId);
                    _lastDialogueOwnerId = string.Empty;
                    _lastDialogueLineId = null;
                }

                // These flags are updated only on gameplay frames, so dialogue changes during
                // pause or presentations are detected on the next gameplay frame.
                _wasBubbleDialogueActive = currentBubbleActive;
                _wasDialogueActive = currentDialogueActive;

                TryBeginDeferredInitialEnergyRefillAfterIntro();

                // Exit/Enter room triggers only on room change; not during recording playback
                if (_world.CurrentRoomId != roomIdBeforeTriggers && !_roomRecordingSystem.IsPlaying)
                {
                    // The comparison is against the room at frame start, so a deferred room change
                    // applied by the fade is still reported on the frame it happens. Exit is fired
                    // before Enter.
                    _triggerSystem?.OnExitRoom(roomIdBeforeTriggers);
                    _triggerSystem?.OnEnterRoom(_world.CurrentRoomId);
                }
            }

            // base.Update is reached here for every Playing frame that did not return early, and
            // for any other non-Playing state.
            base.Update(gameTime);
        }
        private void UpdateOffscreenAnimatedEntities(Microsoft.Xna.Framework.GameTime gameTime, int currentRoomId)
        {
            // Entities of rooms other than the current one keep animating while off screen. Those
            // in the current room are skipped here, as are hidden ones.
            if (_world == null) return;
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // World.AllEntities includes entities across rooms.
            foreach (var entity in _world.AllEntities())
            {
                if (entity is Entities.AnimatedEntity animEntity
                    && animEntity.Visible
                    && animEntity.RoomId != currentRoomId)
                {
                    animEntity.Update(dt);
                }
            }
        }
        /// <summary>Requests transition to another room (e.g. door). playerPosition: position in target room (0,0 = top-left of room).</summary>
        public void RequestRoomChange(int roomId, Vector2? playerPosition = null)
        {
            // A request is ignored when the world or player is missing, when the room id is
            // unknown, or when it targets the room already shown.
            if (_world == null || _player == null)
            {
                return;
            }

            if (!_world.TryGetRoom(roomId, out _))
            {
                return;
            }

            if (roomId == _world.CurrentRoomId)
            {
                return;
            }

            // The fade length is clamped to 0..1000 ms; a setting of 2500 becomes 1000. A value of
            // 0 applies the change at once, without a fade.
            int fadeMs = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
            if (fadeMs <= 0)
            {
                ApplyRoomChange(roomId, playerPosition);
                return;
            }

            // A request made while any fade is running is dropped, not queued, so the first
            // request wins.
            if (_screenFadeState != ScreenFadeState.None)
            {
                return;
            }

            // The target is stored for UpdateScreenFade, which applies it when the fade-out
            // completes.
            _pendingRoomId = roomId;
            _pendingPlayerPosition = playerPosition;
            _screenFadeState = ScreenFadeState.FadeOut;
            _screenFadeElapsedMs = 0f;
        }

        private void ApplyRoomChange(int roomId, Vector2? playerPosition)
        {
            if (_world == null || _player == null)
            {
                return;
            }

            // A null position keeps the player's current coordinates in the new room. Otherwise
            // the jump state is re-synced to the new position.
            _world.SetCurrentRoom(roomId);
            _player.CurrentRoomId = roomId;
            if (playerPosition.HasValue)
            {
                _player.Position = playerPosition.Value;
                _player.SyncJumpToPosition();
            }

            // The layer-1 cache and the platform collision caches are rebuilt for the new room,
            // and _lastRoomId is set so later frames do not invalidate the cache a second time.
            _world.CurrentRoom.InvalidateLayer1Cache();
            _lastRoomId = roomId;
            _layer1NeedsCache = true;
            _movingPlatformManager?.ForceRebuildCollisionCaches(roomId);
        }

        private void ApplyDebugMonitorTeleport(int roomId, float x, float y)
        {
            if (_world == null || _player == null)
            {
                return;
            }

            if (!_world.TryGetRoom(roomId, out _))
            {
                return;
            }

            // A teleport bypasses the fade. Within the same room it repeats the cache and collider
            // refresh without changing the room. The final SetSafePosition makes a later respawn
            // return here.
            var position = new Vector2(x, y);
            if (roomId != _world.CurrentRoomId)
            {
                ApplyRoomChange(roomId, position);
            }
            else
            {
                _player.Position = position;
                _player.CurrentRoomId = roomId;
                _player.SyncJumpToPosition();
                _world.CurrentRoom?.InvalidateLayer1Cache();
                _layer1NeedsCache = true;
                _movingPlatformManager?.ForceRebuildCollisionCaches(roomId);
            }

            _player.SetSafePosition(position, roomId);
        }

        private void UpdateScreenFade(GameTime gameTime)
        {
            if (_screenFadeState == ScreenFadeState.None)
            {
                return;
            }

            float elapsedMs = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            // The fade length is re-read each frame with the same clamp as in RequestRoomChange. A
            // full transition takes two fade lengths: fade-out, then the change or reset, then
            // fade-in.
            int fadeMs = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
            if (fadeMs <= 0)
            {
                return;
            }

            _screenFadeElapsedMs += elapsedMs;
            if (_screenFadeState == ScreenFadeState.FadeOut)
            {
                // At the end of the fade-out the elapsed time restarts at zero, so any overshoot
                // is not carried into the fade-in. A pending reset takes priority over a pending
                // room change.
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
                    return;
                }
            }
            else if (_screenFadeState == ScreenFadeState.FadeIn)
            {
                if (_screenFadeElapsedMs >= fadeMs)
                {
                    // The state returns to None only after the fade-in completes, so new room
                    // requests are ignored until then.
                    _screenFadeState = ScreenFadeState.None;
                }
            }
        }

        private bool IsScreenFadeActive() => _screenFadeState != ScreenFadeState.None;

        private bool AnyGameInputJustPressed()
        {
            // Uses JustPressed, not ConsumeJustPressed, so the press that ends the game-over
            // presentation stays available to other checks on the same frame.
            return _input.JustPressed(InputAction.Jump) || _input.JustPressed(InputAction.Interact) || _input.JustPressed(InputAction.Pause) || _input.JustPressed(InputAction.Drop);
        }

        private void StartGameOverFadeOut()
        {
            // With the fade disabled the game resets immediately. Otherwise _pendingGameReset
            // routes the end of the fade-out to ResetGame instead of a room change.
            int fadeMs = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 0, 1000);
            if (fadeMs <= 0)
            {
                ResetGame();
                return;
            }
            _pendingGameReset = true;
            _screenFadeState = ScreenFadeState.FadeOut;
            _screenFadeElapsedMs = 0f;
        }

        /// <summary>Internal: start ChatScript game-over presentation.</summary>
        internal void StartGameOverPresentation(string id)
        {
            // _gameOverActive makes the presenter branch of UpdateGame accept a key press to end
            // the presentation.
            _gameOverFired = true;
            _gameOverActive = true;
            // Gameover sound: cross-fade to "endGame-Lost.ogg" over 1 s
            _soundManager?.CrossFadeTo("endGame-Lost.ogg", 1f, 0, 1f);
            _presenterSystem?.StartPresentation(id, true);
        }

        /// <summary>Internal: start ChatScript projector (victory when demoRoomId &gt;= 0, game-over when -1).</summary>
        internal void StartEndGameProjector(string presentationId, string musicFile, int demoRoomId, float demoX = 0f, float demoY = 0f, int demoDurationMs = 0, string outroPresentationId = "")
        {
            // A blank outro id becomes null. The demo length defaults to 30 s when not positive;
            // 45000 ms becomes 45 s.
            _projectorPresentationId = presentationId;
            _projectorOutroPresentationId = string.IsNullOrWhiteSpace(outroPresentationId) ? null : outroPresentationId;
            _projectorMusicFile = musicFile;
            _projectorDemoRoomId = demoRoomId;
            _projectorDemoX = demoX;
            _projectorDemoY = demoY;
            _projectorDemoDurationSec = demoDurationMs > 0 ? demoDurationMs / 1000f : 30f;
            StartEndGameProjectorCore();
        }

        private void StartEndGameProjectorCore()
        {
            // Playback is stopped and the live state restored first, so the projector starts from
            // the gameplay world. A demo room id of 0 or more marks a win; -1 marks game over.
            if (_roomRecordingSystem.IsPlaying)
            {
                _roomRecordingSystem.StopPlayback();
            }
            SwitchBackFromPlayback();
            var projectorRoom = _world?.CurrentRoom;
            _roomRecordingSystem.RestoreGameplayState(projectorRoom, _player, _world, _movingPlatformManager, _inventory, _dialogue, _bubbleDialogue);
            bool isWin = _projectorDemoRoomId >= 0;
            _projectorIsWinEnding = isWin;
            // Setting ShowingPresentation makes the projector branch of UpdateGame take over on
            // the following frames, ahead of every other mode.
            _projectorState = ProjectorState.ShowingPresentation;
            _gameOverFired = true;

            // Start end-game music with fade to maximum volume over 1 s
            _soundManager?.CrossFadeTo(_projectorMusicFile, 1f, 0, 1f);

            _presenterSystem?.StartPresentation(_projectorPresentationId, true);
        }
    }
}
