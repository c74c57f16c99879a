/*
 * Runs the end-of-game projector as a state machine that UpdateProjectorState advances once per
 * frame. A presentation plays first; then the game waits for a key, replays the recorded room
 * footage, or hands control to an isolated demo run. When the demo run finishes, an outro
 * presentation plays, and the outro loops back into the demo when it ends. Leaving the projector
 * to end the game sets _projectorState to None and calls StartGameOverFadeOut. A replay instead
 * moves the world into the recording's room and keeps the previous room in _playbackSourceRoomId
 * so SwitchBackFromPlayback can return there.
 */
using System;
using Microsoft.Xna.Framework;
using Selvador.Core;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Each state handles its own input checks, so a key press is handled only by the branch
    /// matching the current state on that frame.
    /// </summary>
    private void UpdateProjectorState(GameTime gameTime)
    {
        switch (_projectorState)
        {
            case ProjectorState.ShowingPresentation:
                _presenterSystem?.Update(gameTime);

                // On the winning ending the presentation can be left early: Interact replays the
                // recording and Jump starts the demo. On other endings any game input stops it and
                // waits for a key.
                if (_projectorIsWinEnding)
                {
                    if (_input.ConsumeJustPressed(Input.InputAction.Interact))
                    {
                        _presenterSystem?.Stop();
                        ReplayProjectorVideo();
                    }
                    else if (_input.ConsumeJustPressed(Input.InputAction.Jump))
                    {
                        _presenterSystem?.Stop();
                        StartProjectorDemoMode();
                    }
                }
                else if (AnyGameInputJustPressed())
                {
                    _presenterSystem?.Stop();
                    _projectorState = ProjectorState.WaitingForKey;
                }
                break;

            // Interact or Jump ends the demo at once. The isolated demo is stopped before the
            // fade-out so it receives the player, world, inventory and dialogue systems it was
            // started with.
            case ProjectorState.DemoMode:
                if (_input.ConsumeJustPressed(Input.InputAction.Interact) || _input.ConsumeJustPressed(Input.InputAction.Jump))
                {
                    if (_isolatedDemo.IsActive)
                        _isolatedDemo.Stop(_player!, _world!, _inventory!, _demoMode, _input, _bubbleDialogue, _dialogue);
                    _projectorState = ProjectorState.None;
                    StartGameOverFadeOut();
                }
                else if (_world != null && _player != null && _inventory != null)
                {
                    float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
                    Room room = _world.CurrentRoom;

                    // The layer-2 collision mask and cloud mask are ensured before the room and
                    // player update, because both need a tilemap renderer and sprite batch to be
                    // built.
                    if (_tilemapRenderer != null && _spriteBatch != null)
                    {
                        room.EnsureLayer2CollisionMask(_tilemapRenderer, GraphicsDevice, _spriteBatch, _data.Settings.CloudTilesheet);
                        room.EnsureCloudMask(_tilemapRenderer, GraphicsDevice, _spriteBatch, _data.Settings.CloudTilesheet);
                    }

                    room.Update(gameTime);

                    // A true result means the demo run has finished. The outro falls back to the
                    // main presentation id when no outro id is set, and the second argument false
                    // is passed to StartPresentation for it.
                    if (_isolatedDemo.Update(dt, _player, _world, _inventory, _demoMode, _input, _bubbleDialogue, _dialogue))
                    {
                        string outroId = _projectorOutroPresentationId ?? _projectorPresentationId;
                        _projectorState = ProjectorState.ShowingOutro;
                        _layer1NeedsCache = true;
                        _presenterSystem?.StartPresentation(outroId, false);
                    }
                    else
                    {
                        // Bubble dialogue advances on its own every 3 seconds of demo time,
                        // because nobody is pressing keys. Example: a bubble open for 3.1 s
                        // advances at 3.0 s and the timer restarts from 0.
                        if (_bubbleDialogue?.IsActive ?? false)
                        {
                            _projectorBubbleTimer += dt;
                            if (_projectorBubbleTimer >= 3f)
                            {
                                _projectorBubbleTimer = 0f;
                                // If TryAdvance returns false there is no next line, so the bubble
                                // is ended. With no bubble system the null-conditional makes the
                                // expression true, and End on null does nothing.
                                if (!_bubbleDialogue?.TryAdvance() ?? true)
                                    _bubbleDialogue?.End();
                            }
                        }
                        else
                        {
                            _projectorBubbleTimer = 0f;
                        }

                        // The demo driver reads the current dialogue and bubble text and fills a
                        // DemoInput struct plus an optional bubble id. That input is pushed into
                        // _input, so the player update below moves as if keys were pressed.
                        if (_demoMode.IsActive)
                        {
                            bool bubbleActive = _bubbleDialogue?.IsActive ?? false;
                            bool dialogueActive = _dialogue?.IsActive ?? false;
                            var demoInput = new Player.DemoInput();
                            string dialogueText = _dialogue?.CurrentLine?.Text ?? string.Empty;
                            string bubbleText = _bubbleDialogue?.CurrentLine?.Text ?? string.Empty;
                            string pendingBubbleId = string.Empty;
                            _demoMode.Update(dt, _player, room, _world, _collision, dialogueActive, dialogueText, bubbleActive, bubbleText, _demoDialogueIds, ref pendingBubbleId, ref demoInput);
                            _input.SetDemoInput(demoInput);

                            // A bubble requested by the demo starts only when no bubble is already
                            // showing, so a running bubble is not cut off.
                            if (!string.IsNullOrEmpty(pendingBubbleId) && _bubbleDialogue?.IsActive != true)
                                _bubbleDialogue?.TryStart(pendingBubbleId);
                        }

                        // The player's room id is synced to the world before Update so collision
                        // runs against the room just fetched.
                        _player.CurrentRoomId = _world.CurrentRoomId;
                        _player.Update(dt, _input, room, _collision);
                    }
                }
                break;

            // Interact or Jump ends the game from the outro. When the outro finishes by itself the
            // demo starts again, so without input the demo and outro alternate.
            case ProjectorState.ShowingOutro:
                _presenterSystem?.Update(gameTime);
                if (_input.ConsumeJustPressed(Input.InputAction.Interact) || _input.ConsumeJustPressed(Input.InputAction.Jump))
                {
                    _presenterSystem?.Stop();
                    _projectorState = ProjectorState.None;
                    StartGameOverFadeOut();
                }
                else if (_presenterSystem != null && !_presenterSystem.IsActive)
                {
                    StartProjectorDemoMode();
                }
                break;

            // Interact replays the recording. Jump, Pause or Drop end the game. Other input leaves
            // the projector waiting.
            case ProjectorState.WaitingForKey:
                if (_input.JustPressed(Input.InputAction.Interact))
                {
                    ReplayProjectorVideo();
                }
                else if (AnyNonActionInputJustPressed())
                {
                    _projectorState = ProjectorState.None;
                    StartGameOverFadeOut();
                }
                break;
        }
    }

    private void StartProjectorDemoMode()
    {
        _projectorState = ProjectorState.DemoMode;
        _layer1NeedsCache = true;
        // A demo start of exactly (0,0) means no position is configured, so null is passed.
        // Example: X=0, Y=40 still gives (0,40), and the isolated demo then picks its own start
        // for the null case.
        Vector2? demoStart = !(_projectorDemoX == 0f && _projectorDemoY == 0f)
            ? new Vector2(_projectorDemoX, _projectorDemoY)
            : null;
        _isolatedDemo.Start(_projectorDemoRoomId, _projectorDemoDurationSec, _player!, _world!, _inventory!, _demoMode, _input, demoStart, _bubbleDialogue, _dialogue);
    }

    private void ReplayProjectorVideo()
    {
        // The state is cleared first, so without a recording this returns to no projector state
        // and starts no fade-out.
        _projectorState = ProjectorState.None;
        if (_roomRecordingSystem.HasRecording)
        {
            // Gameplay state is saved before the room switch so it holds the room the player was
            // really in. Energy refill is stopped so it does not run during playback.
            _roomRecordingSystem.SaveGameplayState(_world?.CurrentRoom, _player, _world, _inventory, _dialogue, _bubbleDialogue);
            StopEnergyRefill();
            _roomRecordingSystem.StartPlaybackOnce();
            SwitchToPlaybackRoom();
            // Marks that playback came from the projector, for code that handles the end of the
            // replay.
            _pendingProjectorReplay = true;
        }
    }

    /// <summary>
    /// Jump, Pause and Drop count as leaving the projector, while Interact is kept for replay.
    /// </summary>
    private bool AnyNonActionInputJustPressed()
    {
        return _input.JustPressed(Input.InputAction.Jump)
            || _input.JustPressed(Input.InputAction.Pause)
            || _input.JustPressed(Input.InputAction.Drop);
    }

    /// <summary>
    /// Accepts loose spellings of the two known filters and returns an empty string for everything
    /// else, including off words. Example: " Old_Movie " becomes "oldmovie" and returns "OldMovie";
    /// "sepia" returns empty.
    /// </summary>
    private static string NormalizeGameAreaFilter(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        string normalized = value.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", string.Empty);
        if (normalized is "none" or "off" or "disabled" or "clear")
            return string.Empty;
        if (normalized == "oldmovie")
            return "OldMovie";
        if (normalized == "overexposed")
            return "Overexposed";
        return string.Empty;
    }

    private string GetEffectiveGameAreaFilter()
    {
        // During recording playback the filter always comes from the film_void flag, overriding
        // any trigger-set filter: Overexposed when set, otherwise OldMovie.
        if (_roomRecordingSystem.IsPlaying)
            return _flags.IsSet("film_void") ? "Overexposed" : "OldMovie";

        return _triggerGameAreaFilter;
    }

    private void SwitchToPlaybackRoom()
    {
        if (_world == null)
            return;

        // A negative target id or a room missing from the world leaves everything unchanged and
        // _playbackSourceRoomId untouched.
        int targetRoomId = _roomRecordingSystem.TargetRoomId;
        if (targetRoomId < 0 || !_world.TryGetRoom(targetRoomId, out _))
            return;

        _playbackSourceRoomId = _world.CurrentRoomId;
        _world.SetCurrentRoom(targetRoomId);
        if (_player != null)
            _player.CurrentRoomId = targetRoomId;
        // Layer 1 is marked for re-caching because the visible room changed.
        _layer1NeedsCache = true;
    }

    private void SwitchBackFromPlayback()
    {
        // -1 marks that no playback switch is pending, so calling this twice or without a prior
        // switch does nothing.
        if (_world == null || _playbackSourceRoomId < 0)
            return;

        if (!_world.TryGetRoom(_playbackSourceRoomId, out _))
            return;

        _world.SetCurrentRoom(_playbackSourceRoomId);
        if (_player != null)
            _player.CurrentRoomId = _playbackSourceRoomId;
        _layer1NeedsCache = true;
        // Cleared only after a successful return, so a failed room lookup keeps the source id.
        _playbackSourceRoomId = -1;
    }
}
