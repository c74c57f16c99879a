/*
 * Runs several per-frame parts of the game loop: the projector ending sequence, a full in-place
 * restart, the interact key, screen and pause fades, the inventory frame resize, fullscreen
 * switching and saving on exit. The projector sequence moves from a presentation either into an
 * isolated demo (win ending) or a wait-for-key stage. Both of those stages end by replaying the
 * recording or by starting the game over fade. ResetGame rebuilds the world and every dialogue,
 * trigger and platform system from a fresh copy of the loaded data. The methods share the class's
 * fields, so values set here, such as _projectorState, _playbackSourceRoomId and
 * _layer1NeedsCache, are read again on later frames.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Player;
using Selvador.Data;
using Selvador.Core;
using Selvador.Entities;
using Selvador.UI;
using Selvador.DialogueBubbles;
using Selvador.World;
using Selvador.Input;
using Selvador.Graphics;
using Selvador.Audio;
using Selvador.Triggers;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Advances the projector state machine once per frame, reading input only through
        /// JustPressed. None is the resting state, and no case here handles it, so once a branch
        /// sets None this method does nothing until another state is assigned.
        /// </summary>
        private void UpdateProjectorState(GameTime gameTime)
        {
            switch (_projectorState)
            {
                case ProjectorState.ShowingPresentation:
                    _presenterSystem?.Update(gameTime);
                    if (AnyGameInputJustPressed())
                    {
                        // The presenter is stopped before the state changes, so the presentation
                        // ends in both the win and non-win branches.
                        _presenterSystem?.Stop();
                        // If this was a win ending, go to demo mode
                        if (_projectorIsWinEnding)
                        {
                            _projectorState = ProjectorState.DemoMode;
                    // Marks the layer-1 cache as stale before the isolated demo starts in
                    // _projectorDemoRoomId.
                    _layer1NeedsCache = true;
                            // Start isolated demo in the demo mode room
                            Microsoft.Xna.Framework.Vector2? demoPos = (_projectorDemoX != 0 || _projectorDemoY != 0)
                                ? new Microsoft.Xna.Framework.Vector2(_projectorDemoX, _projectorDemoY)
                                : null;
                            // A demo position of (0,0) counts as unset and is passed as null. The
                            // duration argument is float.MaxValue, and the DemoMode branch below
                            // stops the demo explicitly.
                            _isolatedDemo.Start(
                                _projectorDemoRoomId,
                                float.MaxValue,
                                _player, _world, _inventory, _demoMode, _input, demoPos, _bubbleDialogue, _dialogue
                            );
                        }
                        else
                        {
                            // Non-win endings skip the demo and wait for Interact (replay) or
                            // Jump, Pause or Drop (game over).
                            _projectorState = ProjectorState.WaitingForKey;
                        }
                    }
                    break;

                case ProjectorState.DemoMode:
                    // Update game physics + demo
                    if (_world != null && _player != null && _inventory != null)
                    {
                        // dt is in seconds here, while UpdatePauseMenu measures its fades in
                        // milliseconds.
                        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
                        var projectorRoom = _world.CurrentRoom;

                        // Update cloud mask before Room.Update (which may remove masked items)
                        if (_tilemapRenderer != null && _spriteBatch != null)
                        {
                            // Both masks are prepared from the cloud tilesheet, and both are
                            // skipped when the tile renderer or sprite batch is missing.
                            projectorRoom.EnsureLayer2CollisionMask(_tilemapRenderer, GraphicsDevice, _spriteBatch, _data.Settings.CloudTilesheet);
                            projectorRoom.EnsureCloudMask(_tilemapRenderer, GraphicsDevice, _spriteBatch, _data.Settings.CloudTilesheet);
                        }

                        // The order is room, then isolated demo, then demo-mode input, then
                        // player. The demo's generated input must reach _input through
                        // SetDemoInput before _player.Update reads it in the same frame.
                        projectorRoom.Update(gameTime);
                        _isolatedDemo.Update(dt, _player, _world, _inventory, _demoMode, _input, _bubbleDialogue, _dialogue);
                        if (_demoMode.IsActive)
                        {
                            bool bubbleDemoActive = _bubbleDialogue?.IsActive ?? false;
                            bool lineDemoActive = _dialogue?.IsActive ?? false;
                            // output and startedDemoDialogueId start empty and are filled by
                            // _demoMode.Update through ref. When no line is showing, the current
                            // dialogue texts are passed as empty strings.
                            DemoInput output = default;
                            var currentDialogueLine = _dialogue?.CurrentLine?.Text ?? string.Empty;
                            var currentBubbleDialogueLine = _bubbleDialogue?.CurrentLine?.Text ?? string.Empty;
                            string startedDemoDialogueId = string.Empty;
                            _demoMode.Update(
                                dt,
                                _player,
                                projectorRoom,
                                _world,
                                _collision,
                                lineDemoActive,
                                currentDialogueLine,
                                bubbleDemoActive,
                                currentBubbleDialogueLine,
                                _demoDialogueIds,
                                ref startedDemoDialogueId,
                                ref output
                            );
                            // Hands the demo's simulated input to the input system for this
                            // frame's player update.
                            _input.SetDemoInput(output);
                            if (!string.IsNullOrEmpty(startedDemoDialogueId))
                            {
                                // A dialogue requested by the demo starts only when no bubble
                                // dialogue is running; otherwise that request is dropped rather
                                // than interrupting the current bubble.
                                if (_bubbleDialogue?.IsActive != true)
                                {
                                    _bubbleDialogue?.TryStart(startedDemoDialogueId);
                                }
                            }
                        }
                        // Copies the world's current room id to the player before updating it
                        // against projectorRoom.
                        _player.CurrentRoomId = _world.CurrentRoomId;
                        _player.Update(dt, _input, projectorRoom, _collision, false);
                    }

                    // Interact key → restart video from beginning
                    if (_input.JustPressed(InputAction.Interact))
                    {
                        // The demo is stopped before ReplayProjectorVideo runs, so
                        // SaveGameplayState records the state left after Stop.
                        if (_isolatedDemo.IsActive)
                        {
                            _isolatedDemo.Stop(_player, _world, _inventory, _demoMode, _input, _bubbleDialogue, _dialogue);
                        }
                        ReplayProjectorVideo();
                        // This break skips the exit check below, so a single frame never both
                        // replays and starts the game over fade.
                        break;
                    }
                    // Other keys (Jump, Pause, Drop) → exit demo mode and start game over fadeout
                    if (AnyNonActionInputJustPressed())
                    {
                        if (_isolatedDemo.IsActive)
                        {
                            _isolatedDemo.Stop(_player, _world, _inventory, _demoMode, _input, _bubbleDialogue, _dialogue);
                        }
                        // Clearing the state first ends projector handling, because the None state
                        // has no branch here.
                        _projectorState = ProjectorState.None;
                        StartGameOverFadeOut();
                    }
                    break;

                // Waiting state after a non-win presentation. Interact wins over an exit key
                // pressed in the same frame, because its break returns before the exit check.
                case ProjectorState.WaitingForKey:
                    // Interact key → restart video from beginning
                    if (_input.JustPressed(InputAction.Interact))
                    {
                        ReplayProjectorVideo();
                        break;
                    }
                    // Any other game key → end presentation
                    if (AnyNonActionInputJustPressed())
                    {
                        _projectorState = ProjectorState.None;
                        StartGameOverFadeOut();
                    }
                    break;
            }
        }

        /// <summary>
        /// Replay the projector video from the beginning.
        /// </summary>
        private void ReplayProjectorVideo()
        {
            // The state is cleared first. Without a recording the method ends here, leaving the
            // projector sequence stopped in None.
            _projectorState = ProjectorState.None;
            if (_roomRecordingSystem.HasRecording)
            {
                // Save gameplay state before switching
                _roomRecordingSystem.SaveGameplayState(
                    _world?.CurrentRoom, _player, _world, _inventory, _dialogue, _bubbleDialogue);
                // Playback is started, then the room is switched, then _pendingProjectorReplay is
                // set. ResetGame clears that flag again.
                _roomRecordingSystem.StartPlaybackOnce();
                SwitchToPlaybackRoom();
                _pendingProjectorReplay = true;
            }
        }

        /// <summary>
        /// Returns true if any game input key (except Interact, handled separately) was just pressed.
        /// </summary>
        private bool AnyNonActionInputJustPressed()
        {
            // Interact is left out because each projector state checks it first and replays
            // instead of exiting.
            return _input.JustPressed(InputAction.Jump) ||
                   _input.JustPressed(InputAction.Pause) ||
                   _input.JustPressed(InputAction.Drop);
        }

        /// <summary>
        /// Switch to the recording's target room.
        /// </summary>
        void SwitchToPlaybackRoom()
        {
            // Returns without changes when the world is missing or the recording's target room is
            // negative or not found.
            if (_world == null) return;
            int targetRoomId = _roomRecordingSystem.TargetRoomId;
            if (targetRoomId < 0 || !_world.TryGetRoom(targetRoomId, out _)) return;

            // Stores the room being viewed so SwitchBackFromPlayback can return to it. Each
            // successful switch overwrites the stored id.
            _playbackSourceRoomId = _world.CurrentRoomId;
            _world.SetCurrentRoom(targetRoomId);
            if (_player != null)
            {
                _player.CurrentRoomId = targetRoomId;
            }
            _layer1NeedsCache = true;
        }

        /// <summary>
        /// Switch back to the room the player was viewing before the projector replay started.
        /// </summary>
        private void SwitchBackFromPlayback()
        {
            // -1 means no source room is stored, so a call without a preceding switch does
            // nothing.
            if (_world == null || _playbackSourceRoomId < 0) return;
            if (!_world.TryGetRoom(_playbackSourceRoomId, out _)) return;

            _world.SetCurrentRoom(_playbackSourceRoomId);
            if (_player != null)
            {
                _player.CurrentRoomId = _playbackSourceRoomId;
            }
            _layer1NeedsCache = true;
            // Reset to -1 so the return happens at most once per switch.
            _playbackSourceRoomId = -1;
        }

        /// <summary>
        /// Restarts the game in place, and returns without changes unless data, world, player and
        /// inventory all exist.
        /// </summary>
        private void ResetGame()
        {
            if (_data == null || _world == null || _player == null || _inventory == null)
            {
                return;
            }

            // Clear all flags
            _flags.ClearAll();

            // Clone the original loaded data again to get fresh copy
            var newData = GameDataLoader.DeepCopy(_initialGameData ?? _data);

            // Rebuild world from fresh data
            var (rooms, entities, animatedEntities) = WorldBuilder.Build(
                newData,
                _textures,
                _spriteLookupById,
                _flags
            );
            // Replaces _world with a new WorldManager for the fresh rooms. The lambdas below read
            // the _world field when called, so they reach this new instance.
            _world = new WorldManager(rooms, newData.Settings.StartRoomId);

            // Reset all animated entities to their initial data state (visible = startState)
            foreach (var ae in animatedEntities)
            {
                ae.ResetToDataState();
            }

            // The film strip is put back into its retracted state with no animation running; its
            // offset becomes the extended position minus the retracted limit.
            _filmStripAnimationOffset = _filmStripExtendedPosition - _filmStripRetractedLimit;
            _filmStripAnimating = false;
            _filmStripRetracting = false;
            _filmStripIsRetracted = true;

            // Rewire inventory item room transfers
            _inventory.OnItemRoomChanged = (oldRoomId, newRoomId, item) =>
                _world.TransferEntity(item, oldRoomId, newRoomId);
            // Load groups for each room
            foreach (var room in rooms)
            {
                // A room with no matching RoomMaps entry, or a null RoomMaps, loads no groups.
                var roomMapData = newData.RoomMaps
                    ?.FirstOrDefault(m => m.RoomId == room.Id);
                if (roomMapData != null)
                {
                    LoadGroupsForRoom(room, roomMapData);
                }
            }

            // The respawn position and room come from the copied settings.
            Microsoft.Xna.Framework.Vector2 respawnPosition = new Microsoft.Xna.Framework.Vector2(newData.Settings.StartX, newData.Settings.StartY);
            int respawnRoomId = newData.Settings.StartRoomId;

            // Respawn player at start position
            _player.ResetForNewGame(respawnPosition, respawnRoomId);
            _inventory.ClearForNewGame();

            // Recreate dialogue systems with new data
            _dialogue = new DialogueSystem(newData.ChatLines, newData.DialogueLinks, _world);
            // DialogueUI is rebuilt because it takes the dialogue instance as an argument and that
            // instance has just been replaced.
            _dialogueUI = new DialogueUI(_pixel, _dialogue);
            _bubbleDialogue = new BubbleDialogueSystem(newData.DialogueList, newData.DialogueSources, _world, _player);
            // Recreate bubble UI and text renderer with new tiles
            var bubbleTextRenderer = CreateBubbleTextRenderer();
            var tilesTexture = GetTextureOrThrow("Textures/tiles");
            // Without a pixel texture or bubble text renderer, _bubbleDialogueUI is set to null.
            _bubbleDialogueUI = _pixel != null && bubbleTextRenderer != null
                ? new BubbleDialogueUI(_pixel, bubbleTextRenderer, _bubbleDialogue, tilesTexture, _spriteLookup)
                : null;

            // Recreate trigger system with new data

            _triggerSystem = new TriggerSystem(
                newData.Triggers,
                _world,
                _player,
                _inventory,
                _dialogue,
                _bubbleDialogue,
                _flags,
                _input,
                _soundManager,
                _triggerActionHandler
            );

            // Recreate moving platform manager with fresh data
            var mpCamera = _world.CurrentRoom;
            // Built after _triggerSystem. Its trigger callback reads that field when invoked. 454
            // and 190 are fallback sizes used only when the world has no current room.
            _movingPlatformManager = new MovingPlatformManager(
                _checkpointLookup,
                mpCamera?.PixelWidth ?? 454,
                mpCamera?.PixelHeight ?? 190,
                _data.Settings.MapWidth,
                (triggerId) => _triggerSystem?.FireTriggerById(triggerId));

            // Platform entities that cross rooms are moved between room lists in the same way as
            // inventory items.
            _movingPlatformManager.OnEntityRoomChanged = (oldRoomId, newRoomId, entity) =>
                _world.TransferEntity(entity, oldRoomId, newRoomId);

            // Wire animated entity callbacks and register solid ones as platforms
            foreach (var animatedEntity in animatedEntities)
            {
                // Each lambda captures its own animatedEntity, because foreach gives every
                // iteration a fresh variable.
                animatedEntity.OnRoomChanged = (oldRoomId, newRoomId) =>
                {
                    _world?.TransferEntity(animatedEntity, oldRoomId, newRoomId);
                };
                animatedEntity.OnTravelArrive = (triggerId) =>
                {
                    _triggerSystem?.FireTriggerById(triggerId);
                };
                // Only entities with at least one solid sprite are registered as moving platforms.
                if (animatedEntity.HasAnySolidSprite())
                {
                    _movingPlatformManager.RegisterPlatform(animatedEntity);
                }
            }

            // Clears game-over, projector and playback state so no ending sequence carries over
            // into the new game.
            _gameOverFired = false;
            _gameOverActive = false;
            _gameOverPlayerDiedTimer = -1;
            _projectorState = ProjectorState.None;
            _pendingProjectorReplay = false;
            _playbackSourceRoomId = -1;
            _lastRoomId = _world.CurrentRoomId;
            _layer1NeedsCache = true;

            // Music stops immediately without a fade. OnGameLoad and then OnGameStart run last,
            // after every system they can reach has been rebuilt.
            _soundManager?.StopMusic(fadeOut: false);
            _triggerSystem.OnGameLoad();
            _triggerSystem.OnGameStart();
        }

        /// <summary>
        /// Get the current screen fade alpha (0.0 = no overlay, 1.0 = fully covered).
        /// </summary>
        internal float GetScreenFadeAlpha()
        {
            // The fade length comes from settings, clamped to 1..1000 ms; the lower bound keeps
            // the division defined. Example: with 250 ms and 100 ms elapsed, FadeOut gives 0.4 and
            // FadeIn gives 0.6. Any other state gives 0.
            var durationMs = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 1, 1000);
            if (_screenFadeState == ScreenFadeState.FadeOut)
            {
                return Math.Clamp(_screenFadeElapsedMs / durationMs, 0f, 1f);
            }
            if (_screenFadeState == ScreenFadeState.FadeIn)
            {
                return Math.Clamp(1f - (_screenFadeElapsedMs / durationMs), 0f, 1f);
            }
            return 0f;
        }

        /// <summary>
        /// Handles an interact press in priority order: triggered entities, other overlapping
        /// entities (trigger, then dialogue), pickup, teleport, drop. The first stage that acts
        /// returns, so one press performs at most one of these.
        /// </summary>
        private void HandleInteract(Room room)
        {
            if (_player == null || _inventory == null || _dialogue == null || _world == null)
            {
                return;
            }

            // Expand player hitbox for generous pickup detection (2px horizontal, 6px vertical on each side)
            var hitbox = _player.Hitbox;
            // Example: a 16×24 hitbox at (100,50) becomes 20×36 at (98,44).
            hitbox.X -= 2;
            hitbox.Width += 4;
            hitbox.Y -= 6;
            hitbox.Height += 12;

            // Entities with attached triggers first, fewest attached triggers first
            foreach (var entity in room.Entities.Where(e => e.AttachedTriggerIds.Count > 0).OrderBy(e => e.AttachedTriggerIds.Count))
            {
                // Entities in the room's list whose RoomId is a different room are skipped here
                // and in every later loop, as are invisible ones.
                if (entity.RoomId != room.Id) continue;
                if (!entity.Visible) continue;
                if (!hitbox.Intersects(entity.Bounds)) continue;

                // Only a trigger that reports it handled the entity ends the search; otherwise
                // later entities and stages are tried.
                if (_triggerSystem != null && _triggerSystem.OnActionEntity(entity))
                {
                    return;
                }
            }

            // Overlapping entities without attached triggers

            foreach (var entity in room.Entities)
            {
                if (entity.RoomId != room.Id) continue;
                if (!entity.Visible) continue;
                // Entities with attached triggers were handled by the first loop and are skipped
                // here.
                if (entity.AttachedTriggerIds.Count > 0) continue;
                if (!hitbox.Intersects(entity.Bounds)) continue;

                // Fire trigger if available
                bool fired = _triggerSystem != null && _triggerSystem.OnActionEntity(entity);
                // A fired trigger wins. Otherwise a non-pickable entity tries dialogue keyed by
                // its id, and pickable entities are left for the pickup loop.
                if (fired)
                {
                    return;
                }

                // Non-pickable entities fall back to dialogue
                if (!entity.Pickable && _dialogue.TryStart(entity.Id))
                {
                    return;
                }
            }

            // Try pickup on pickable entities (first overlapping)
            foreach (var entity in room.Entities)
            {
                if (entity.RoomId != room.Id) continue;
                if (!entity.Visible) continue;
                // Pickable entities that are not ItemEntity pass these checks but are passed over
                // by the type test below.
                if (!entity.Pickable) continue;

                if (!hitbox.Intersects(entity.Bounds)) continue;

                if (entity is ItemEntity item)
                {
                    // Block pickup while the item is still falling (e.g. dropped by trigger)
                    if (_inventory != null && _inventory.IsItemFalling(item))
                    {
                        // A falling item moves the search on to the next entity instead of ending
                        // the interaction.
                        continue;
                    }

                    // Raycast: verify no solid pixels between player center and item center
                    if (!HasLineOfSight(room, _player.Hitbox, item.Bounds, true))
                    {
                        // The line-of-sight check uses the unexpanded hitbox. Passing true lets
                        // sample points inside the item's own bounds through.
                        continue;
                    }

                    // Successful pickup
                    if (_inventory.TryPickup(item, room, _player.Position))
                    {
                        // A successful pickup fires the get-item trigger.
                        _triggerSystem?.OnPlayerGetsItem(item);
                        // For immediately consumable items: fire pickup then immediately fire drop/remove.
                        if (item.ImmediatelyConsumable)
                        {
                            // Immediately consumable items are removed right after pickup and the
                            // lose-item trigger fires, so both triggers run on the same press.
                            _inventory.TryRemoveItem(item.Id, room, _player.Position, false, out _);
                            _triggerSystem?.OnPlayerLosesItem(item);
                        }
                    }

                    // Item pickup dialogue fallback; "-1" means no dialogue.
                    if (!string.IsNullOrWhiteSpace(item.PickupDialogueId) && item.PickupDialogueId != "-1")
                    {
                        // This dialogue is tried even when TryPickup returned false. The method
                        // returns after the first item that passed the falling and sight checks.
                        _bubbleDialogue?.TryStart(item.PickupDialogueId);
                    }
                    return;
                }
            }

            // Try teleport entities
            foreach (var entity in room.Entities)
            {
                if (entity.RoomId != room.Id) continue;
                if (!entity.Visible) continue;
                // A negative TeleportRoom marks an entity that does not teleport.
                if (entity.TeleportRoom < 0) continue;

                if (!hitbox.Intersects(entity.Bounds)) continue;

                // Teleport player to target room with optional pixel offset
                if (_world.TryGetRoom(entity.TeleportRoom, out var targetRoom))
                {
                    var targetPos = _player.Position;
                    // A negative Tx or Ty keeps the player's current coordinate on that axis. For
                    // example, Tx=40 and Ty=-1 moves the player to x=40 at the current y.
                    if (entity.Tx >= 0) targetPos.X = entity.Tx;
                    if (entity.Ty >= 0) targetPos.Y = entity.Ty;

                    RequestRoomChange(entity.TeleportRoom, targetPos);
                }
                // Returns after the first overlapping teleporter even when its target room is not
                // found, so the drop stage is skipped.
                return;
            }

            // Try item drop
            if (_inventory.TryDropTop(room, _player.Position, out var droppedItem) && droppedItem != null)
            {
                // Fire drop trigger
                _triggerSystem?.OnPlayerLosesItem(droppedItem);

                // Drop dialogue fallback (item.drop_dialogue_id).
                if (!string.IsNullOrWhiteSpace(droppedItem.DropDialogueId) && droppedItem.DropDialogueId != "-1")
                {
                    // The drop stage runs only when no earlier stage acted. The lose-item trigger
                    // fires before the drop dialogue.
                    _bubbleDialogue?.TryStart(droppedItem.DropDialogueId);
                }
            }
        }

        /// <summary>
        /// Check if there is a line-of-sight from the player's center to the item's center.
        /// Walks along the line between the two points and checks for Layer 2 solid pixels.
        /// </summary>
        private bool HasLineOfSight(Room room, Rectangle playerHitbox, Rectangle itemBounds, bool allowItemCollision = false)
        {
            // Centers use integer division, so a span from 10 to 15 has center 12.
            int px = (playerHitbox.Left + playerHitbox.Right) / 2;
            int py = (playerHitbox.Top + playerHitbox.Bottom) / 2;
            int ix = (itemBounds.Left + itemBounds.Right) / 2;
            int iy = (itemBounds.Top + itemBounds.Bottom) / 2;

            int dx = ix - px;
            int dy = iy - py;
            // The distance is truncated to an int. At or below PaletteHeaderHeight, the line
            // counts as clear without sampling.
            int dist = (int)Math.Sqrt((double)(dx * dx + dy * dy));
            if (dist <= PaletteHeaderHeight)
            {
                return true; // Close enough
            }

            // Example: centers (10,10) and (40,50) give dx=30, dy=40, dist=50 and steps=25. Points
            // at steps 1..24 are tested, about 2 px apart; the centers themselves are not. Short
            // lines still get at least 10 steps.
            int steps = Math.Max(10, dist / 2); // Sample every 2 pixels

            for (int step = 1; step < steps; step++)
            {
                float t = (float)step / steps;
                int checkX = px + (int)(dx * t);
                int checkY = py + (int)(dy * t);
                // Points inside the player hitbox are never tested against solid pixels. When
                // allowItemCollision is set, points inside the item bounds are not tested either.
                if (playerHitbox.Contains(checkX, checkY))
                {
                    continue;
                }

                if (allowItemCollision && itemBounds.Contains(checkX, checkY))
                {
                    continue;
                }

                // A single solid layer-2 pixel at any tested point blocks the line.
                if (room.IsLayer2SolidPixel(checkX, checkY))
                {
                    return false; // Blocked by solid pixel
                }
            }

            return true;
        }

        private void TakeScreenshot()
        {
            // Without a render target there is nothing to save.
            if (_vr?.RenderTarget == null) return;
            try
            {
                // Files go under Data/screenshots relative to the working directory, named with
                // local time to the second. File.Create replaces an existing file with the same
                // name.
                var dir = Path.Combine("Data", "screenshots");
                Directory.CreateDirectory(dir);
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var filename = $"screenshot_{timestamp}.png";
                using var stream = File.Create(Path.Combine(dir, filename));
                // Writes a PNG at the render target's full size. The catch discards any exception
                // from the directory, file or encoding step, so the method always returns
                // normally.
                _vr.RenderTarget.SaveAsPng(stream, _vr.RenderTarget.Width, _vr.RenderTarget.Height);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies damage over time to the player for each hurting animated entity in the room. A
        /// hurt value of 0 is harmless; otherwise damage is hurtValue×0.2 per second scaled by dt.
        /// Example: hurt value 5 gives 1.0 per second, about 0.0167 per frame at 60 fps.
        /// </summary>
        private void CheckAnimatedEntityHurtCollisions(Room room, float dt)
        {
            if (_player == null)
            {
                return;
            }

            var playerHitbox = _player.Hitbox;

            foreach (var entity in room.Entities)
            {
                if (entity.RoomId != room.Id) continue;
                if (!entity.Visible) continue;
                if (entity is not AnimatedEntity animatedEntity) continue;

                byte hurtValue = animatedEntity.GetEffectiveHurtValue();
                if (hurtValue == 0) continue;

                // Check collision between player hitbox and entity's collision bounds
                // (entity may have moved from start position)
                var entityCollisionBounds = animatedEntity.GetCollisionBounds();
                if (playerHitbox.Intersects(entityCollisionBounds))
                {
                    // Apply damage based on hurt value
                    float damagePerSecond = hurtValue * 0.2f;
                    _player.ApplyDamage(damagePerSecond * dt);
                }
            }
        }

        /// <summary>
        /// Snaps every frame field to the current slot count, clamped to 1..7 (7 when there is no
        /// inventory). Elapsed is set to 1 so the first update finds the animation already
        /// finished.
        /// </summary>
        private void InitializeInventoryFrameResizeAnimation()
        {
            // Start with instant sizing at game starting state.
            var targetSlots = _inventory != null ? Math.Clamp(_inventory.MaxSlots, 1, 7) : 7;
            _inventoryFrameDisplayedSlots = targetSlots;
            _inventoryFrameStartSlots = targetSlots;
            _inventoryFrameTargetSlots = targetSlots;
            _inventoryFrameResizeElapsed = 1.0f; // At end to skip animation
        }

        private void UpdateInventoryFrameResizeAnimation(float dt)
        {
            // Uses the same clamp as the initializer, so a MaxSlots of 0 or 9 shows as 1 or 7
            // slots.
            var newTargetSlots = _inventory != null ? Math.Clamp(_inventory.MaxSlots, 1, 7) : 7;

            // If target changed, start new animation
            if (Math.Abs(_inventoryFrameTargetSlots - newTargetSlots) > 0.001f)
            {
                // A change that arrives mid-animation restarts from the currently displayed,
                // possibly fractional, size, so the frame never jumps.
                _inventoryFrameStartSlots = _inventoryFrameDisplayedSlots;
                _inventoryFrameTargetSlots = newTargetSlots;
                _inventoryFrameResizeElapsed = 0f;
            }

            // Update animation progress
            if (_inventoryFrameResizeElapsed < 1f)
            {
                // Progress runs from 0 to 1 in dt units, then SmoothStep applies 3t²−2t³. Example:
                // going from 3 to 5 slots, t=0.25 eases to 0.15625 and shows 3.3125 slots; t=0.5
                // shows 4.0.
                _inventoryFrameResizeElapsed = Math.Min(1f,
                    _inventoryFrameResizeElapsed + dt);

                // Calculate interpolated slot count with SmoothStep easing
                float t = _inventoryFrameResizeElapsed / 1f;
                // SmoothStep easing
                t = t * t * (3.0f - 2.0f * t);
                _inventoryFrameDisplayedSlots = MathHelper.Lerp(
                    _inventoryFrameStartSlots,
                    _inventoryFrameTargetSlots,
                    t);
            }
            else
            {
                // Once finished, the displayed value equals the target exactly.
                _inventoryFrameDisplayedSlots = _inventoryFrameTargetSlots;
            }
        }

        /// <summary>
        /// Option volumes are divided by 100, so 75 becomes 0.75. The language is applied as well.
        /// UpdatePauseMenu calls this after every controller update, so changes take effect while
        /// the menu is open.
        /// </summary>
        private void ApplyGameOptionsToSound()
        {
            if (_gameOptions == null) return;
            _soundManager?.SetGlobalMusicVolume(_gameOptions.MusicVolume / 100f);
            _soundManager?.SetGlobalSfxVolume(_gameOptions.SfxVolume / 100f);
            _world?.SetCurrentLanguage(_gameOptions.Language);
        }

        private void UpdatePauseMenu(GameTime gameTime)
        {
            // dt is in milliseconds here; both fades last 100 ms.
            float dt = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

            if (_pauseFadePhase == PauseFadePhase.FadingIn)
            {
                _pauseFadeElapsedMs += dt;
                const float pauseFadeInDurationMs = 100f;
                if (_pauseFadeElapsedMs >= pauseFadeInDurationMs)
                {
                    _pauseFadePhase = PauseFadePhase.Full;
                }
            }
            else if (_pauseFadePhase == PauseFadePhase.FadingOut)
            {
                _pauseFadeElapsedMs += dt;
                const float pauseFadeOutDurationMs = 100f;
                if (_pauseFadeElapsedMs >= pauseFadeOutDurationMs)
                {
                    // The game is unpaused and the muffle removed only when the fade-out
                    // completes, not when it starts.
                    _pauseFadePhase = PauseFadePhase.None;
                    _stateManager.TogglePause();
                    _soundManager?.SetPauseMuffle(false);
                }
            }

            // Menu input is handled during the fade-in and while fully shown, but ignored during
            // the fade-out.
            if (_pauseFadePhase == PauseFadePhase.Full || _pauseFadePhase == PauseFadePhase.FadingIn)
            {
                // The pause key closes the menu through a fade-out and saves the options.
                if (_input.ConsumeJustPressed(InputAction.Pause))
                {
                    _pauseFadePhase = PauseFadePhase.FadingOut;
                    _pauseFadeElapsedMs = 0f;
                    if (_gameOptions != null)
                    {
                        Selvador.UI.PauseMenu.GameOptionsStorage.Save(_gameOptions);
                    }
                }
                else if (_pauseMenuController != null)
                {
                    bool shouldExit = _pauseMenuController.Update(_input,
                        out bool requestExitToDesktop, out _, out bool requestLoadGame, out int loadSlot);

                    ApplyGameOptionsToSound();

                    if (requestExitToDesktop)
                    {
                        Exit();
                        return;
                    }

                    if (requestLoadGame)
                    {
                        // A null result keeps the menu open. A successful load applies the first
                        // tuple element and then closes the menu like a normal exit.
                        var loadResult = Selvador.SaveLoad.SaveLoadService.Load(loadSlot);
                        if (loadResult != null)
                        {
                            ApplySavedState(loadResult.Value.Item1);
                            shouldExit = true;
                        }
                    }

                    // Unpause from pause menu: play short fade-out before unpausing
                    if (shouldExit)
                    {
                        _pauseFadePhase = PauseFadePhase.FadingOut;
                        _pauseFadeElapsedMs = 0f;
                        // Closing the menu also drops any pending save screenshot and saves the
                        // options.
                        _pendingSaveScreenshot = null;
                        if (_gameOptions != null)
                        {
                            Selvador.UI.PauseMenu.GameOptionsStorage.Save(_gameOptions);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Switches between windowed mode and borderless fullscreen at the display resolution;
        /// setting HardwareModeSwitch to false keeps the display mode unchanged.
        /// </summary>
        private void ToggleFullscreen()
        {
            if (!_isFullscreen)
            {
                // Save current windowed back buffer dimensions
                if (!_graphics.IsFullScreen)
                {
                    // The windowed size is stored only while not fullscreen, so leaving fullscreen
                    // restores the last windowed size.
                    _gameBackBufferWidth = _graphics.PreferredBackBufferWidth;
                    _gameBackBufferHeight = _graphics.PreferredBackBufferHeight;
                }
                _graphics.PreferredBackBufferWidth = GraphicsDevice.DisplayMode.Width;
                _graphics.PreferredBackBufferHeight = GraphicsDevice.DisplayMode.Height;
                _graphics.HardwareModeSwitch = false;
                _graphics.IsFullScreen = true;
                _isFullscreen = true;
            }
            else
            {
                _graphics.IsFullScreen = false;
                _graphics.PreferredBackBufferWidth = _gameBackBufferWidth;
                _graphics.PreferredBackBufferHeight = _gameBackBufferHeight;
                _isFullscreen = false;
            }
            // ApplyChanges commits all the preferred settings in one step.
            _graphics.ApplyChanges();
        }

        private void HandleExiting(object? sender, ExitingEventArgs args)
        {
            // Pending editor changes are written on exit: the current room's map when it is dirty
            // and a world exists, and the game data when its own flag is set.
            if (_editorDirty && _world != null)
            {
                SaveCurrentRoomMap(_world.CurrentRoom);
                _editorDirty = false;
            }
            if (_editorDataDirty)
            {
                SaveGameData();
            }
            base.OnExiting(sender, args);
        }
    }
}
