/*
 * Holds the core gameplay routines of the game class: rebuilding the world for a new game, the
 * interact button, line-of-sight and hurt checks, screenshots, the inventory frame resize
 * animation, energy refill with its tick sounds, the pause menu and its fades, fullscreen
 * switching and saving on exit. ResetGame rebuilds the world, dialogue, trigger and
 * moving-platform systems from the initial data and rewires their room-transfer callbacks. Energy
 * refill keeps its state in _energyRefillActive, _energyRefillElapsed and
 * _deferInitialEnergyRefillUntilIntroEnd, and holds back the player's zero-energy death while it
 * runs. The pause state itself is toggled only after the 100 ms pause fade-out completes.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Core;
using Selvador.Data;
using Selvador.DialogueBubbles;
using Selvador.Entities;
using Selvador.Input;
using Selvador.SaveLoad;
using Selvador.Triggers;
using Selvador.UI.PauseMenu;
using Selvador.UI;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    // ── Screen fade on room transition ──────────────────────────────────────


    /// <summary>
    /// Does nothing unless data, world, player and inventory all exist.
    /// </summary>
    private void ResetGame()
    {
        if (_data == null || _world == null || _player == null || _inventory == null)
            return;

        // Flags are cleared before WorldBuilder.Build because the build receives _flags.
        _flags.ClearAll();
        // Builds from a DeepCopy of the initial data when it exists, otherwise of the current
        // data, so the new world starts from its data state.
        GameData data = GameDataLoader.DeepCopy(_initialGameData ?? _data);
        var (rooms, _, animatedEntities) = WorldBuilder.Build(data, _textures, _spriteLookupById, _flags);
        _world = new WorldManager(rooms, data.Settings.StartRoomId);

        foreach (var animated in animatedEntities)
            animated.ResetToDataState();

        // The film strip is put back into its retracted, non-animating state.
        _filmStripAnimationOffset = _filmStripExtendedPosition - _filmStripRetractedLimit;
        _filmStripAnimating = false;
        _filmStripRetracting = false;
        _filmStripIsRetracted = true;

        // This lambda reads the _world field when it runs, so item transfers go to whichever world
        // is current then, not the one built here.
        _inventory.OnItemRoomChanged = (oldRoomId, newRoomId, item) => _world.TransferEntity(item, oldRoomId, newRoomId);

        foreach (var room in rooms)
        {
            RoomMapData? map = data.RoomMaps?.FirstOrDefault(m => m.RoomId == room.Id);
            if (map != null)
                LoadGroupsForRoom(room, map);
        }

        // The player starts at the configured start position and room with zero energy. The refill
        // is deferred until the intro flag clears.
        _player.ResetForNewGame(new Vector2(data.Settings.StartX, data.Settings.StartY), data.Settings.StartRoomId);
        PrepareInitialEnergyRefillForAfterIntro();
        _inventory.ClearForNewGame();

        _dialogue = new DialogueSystem(data.ChatLines, data.DialogueLinks, _world);
        _dialogueUI = new DialogueUI(_pixel, _dialogue, _bitmapFont);
        _bubbleDialogue = new BubbleDialogueSystem(data.DialogueList, data.DialogueSources, _world, _player);
        IBubbleTextRenderer? bubbleTextRenderer = CreateBubbleTextRenderer();
        // GetTextureOrThrow is called even when no bubble UI is built. The bubble UI is null when
        // either the pixel texture or the text renderer is missing.
        Texture2D tilesTexture = GetTextureOrThrow("Textures/tiles");
        _bubbleDialogueUI = _pixel != null && bubbleTextRenderer != null
            ? new BubbleDialogueUI(_pixel, bubbleTextRenderer, _bubbleDialogue, tilesTexture, _spriteLookup)
            : null;
        // The trigger system is created after dialogue, bubble dialogue and inventory are rebuilt,
        // because it is constructed with them.
        _triggerSystem = new TriggerSystem(data.Triggers, _world, _player, _inventory, _dialogue, _bubbleDialogue, _flags, _input, _soundManager, _triggerActionHandler);

        Room? currentRoom = _world.CurrentRoom;
        // The platform manager uses the current room's pixel size, or 454 by 190 when there is no
        // current room. Its trigger callback goes through _triggerSystem, so it reaches the system
        // built here.
        _movingPlatformManager = new MovingPlatformManager(_checkpointLookup, currentRoom?.PixelWidth ?? 454, currentRoom?.PixelHeight ?? 190, _data.Settings.MapWidth,
            triggerId => _triggerSystem?.FireTriggerById(triggerId));
        _movingPlatformManager.OnEntityRoomChanged = (oldRoomId, newRoomId, entity) => _world.TransferEntity(entity, oldRoomId, newRoomId);

        foreach (var animatedEntity in animatedEntities)
        {
            animatedEntity.OnRoomChanged = (oldRoomId, newRoomId) => _world?.TransferEntity(animatedEntity, oldRoomId, newRoomId);
            animatedEntity.OnTravelArrive = triggerId => _triggerSystem?.FireTriggerById(triggerId);
            // Only animated entities with at least one solid sprite are registered as moving
            // platforms. All of them get room-change and travel-arrival callbacks.
            if (animatedEntity.HasAnySolidSprite())
                _movingPlatformManager.RegisterPlatform(animatedEntity);
        }

        // Game-over, projector, playback and filter state are all reset so nothing from the
        // previous run carries over.
        _gameOverFired = false;
        _gameOverActive = false;
        _playerDeathNotified = false;
        _projectorState = ProjectorState.None;
        _pendingProjectorReplay = false;
        _playbackSourceRoomId = -1;
        _triggerGameAreaFilter = string.Empty;
        _lastRoomId = _world.CurrentRoomId;
        _layer1NeedsCache = true;
        _soundManager?.StopMusic(null, false);
        // OnGameLoad is fired before OnGameStart, after every system above has been wired.
        _triggerSystem.OnGameLoad();
        _triggerSystem.OnGameStart();
    }

    internal float GetScreenFadeAlpha()
    {
        // The fade length is clamped to 1–1000 ms, which also avoids division by zero. Example:
        // 200 ms with 50 ms elapsed gives alpha 0.25 while fading out and 0.75 while fading in.
        int fadeMs = Math.Clamp(_data.Settings.ScreenChangeFadeMs, 1, 1000);
        if (_screenFadeState == ScreenFadeState.FadeOut)
            return Math.Clamp(_screenFadeElapsedMs / fadeMs, 0f, 1f);
        if (_screenFadeState == ScreenFadeState.FadeIn)
            return Math.Clamp(1f - _screenFadeElapsedMs / fadeMs, 0f, 1f);
        return 0f;
    }
    private void HandleInteract(Room room)
    {
        if (_player == null || _inventory == null || _dialogue == null || _world == null)
            return;

        // The interaction box grows 2 px on each side and 6 px above and below. Example: a hitbox
        // at (10,20) sized 8x16 becomes (8,14) sized 12x28.
        Rectangle interactionHitbox = _player.Hitbox;
        interactionHitbox.X -= 2;
        interactionHitbox.Width += 4;
        interactionHitbox.Y -= 6;
        interactionHitbox.Height += 12;

        // The first interaction that succeeds wins, in this order: entities with attached triggers
        // (fewest triggers first), other entities' triggers or dialogue, pickable items,
        // teleporters, then dropping the top inventory item.
        foreach (var e in room.Entities.Where(e => e.AttachedTriggerIds.Count > 0).OrderBy(e => e.AttachedTriggerIds.Count))
        {
            if (e.RoomId != room.Id || !e.Visible || !interactionHitbox.Intersects(e.Bounds)) continue;
            if (_triggerSystem != null && _triggerSystem.OnActionEntity(e)) return;
        }

        foreach (var e in room.Entities)
        {
            if (e.RoomId != room.Id || !e.Visible || e.AttachedTriggerIds.Count > 0) continue;

            if (!interactionHitbox.Intersects(e.Bounds)) continue;
            if (_triggerSystem != null && _triggerSystem.OnActionEntity(e)) return;
            // Dialogue is tried only for non-pickable entities, so pickable items fall through to
            // pickup below.
            if (!e.Pickable && _dialogue.TryStart(e.Id)) return;
        }

        foreach (var e in room.Entities)
        {
            if (e.RoomId != room.Id || !e.Visible || !e.Pickable) continue;
            if (!interactionHitbox.Intersects(e.Bounds)) continue;

            if (e is ItemEntity item)
            {
                // Falling items and items behind a layer-2 wall are skipped, so the next pickable
                // item can be taken instead.
                if (_inventory?.IsItemFalling(item) == true)
                    continue;
                
                if (!HasLineOfSight(room, _player.Hitbox, item.Bounds, true))
                    continue; // Wall between them — item is at distance, skip it
                
                if (_inventory!.TryPickup(item, room, _player.Position))
                {
                    _triggerSystem?.OnPlayerGetsItem(item);
                    // Items marked ImmediatelyConsumable are removed right after pickup, and both
                    // the get and lose triggers fire.
                    if (item.ImmediatelyConsumable)
                    {
                        _ = _inventory!.TryRemoveItem(item.Id, room, _player.Position, spawnDrop: false, out _);
                        _triggerSystem?.OnPlayerLosesItem(item);
                    }
                }

                // The pickup bubble is tried even when TryPickup failed, and the method returns
                // after the first reachable item either way. A dialogue id of "-1" counts as none.
                if (!string.IsNullOrWhiteSpace(item.PickupDialogueId) && item.PickupDialogueId != "-1")
                    _bubbleDialogue?.TryStart(item.PickupDialogueId!);

                return;
            }
        }

        foreach (var e in room.Entities)
        {
            if (e.RoomId != room.Id || !e.Visible || e.TeleportRoom < 0) continue;
            if (!interactionHitbox.Intersects(e.Bounds)) continue;

            if (_world!.TryGetRoom(e.TeleportRoom, out _))
            {
                Vector2 targetPos = _player!.Position;
                // A negative Tx or Ty keeps the player's current coordinate on that axis. A
                // teleporter always ends the interaction, even when its room does not exist.
                if (e.Tx >= 0) targetPos.X = e.Tx;
                if (e.Ty >= 0) targetPos.Y = e.Ty;
                RequestRoomChange(e.TeleportRoom, targetPos);
            }
            return;
        }

        // Drop happens only when nothing else in reach handled the press.
        if (_inventory!.TryDropTop(room, _player.Position, out var dropped) && dropped != null)
        {
            _triggerSystem?.OnPlayerLosesItem(dropped);
            if (!string.IsNullOrWhiteSpace(dropped.DropDialogueId) && dropped.DropDialogueId != "-1")
                _bubbleDialogue?.TryStart(dropped.DropDialogueId!);
        }
    }

    private bool HasLineOfSight(Room room, Rectangle playerHitbox, Rectangle itemBounds, bool allowItemCollision = false)
    {
        // Checks the straight line between the two box centres, using integer maths.
        int playerCenterX = (playerHitbox.Left + playerHitbox.Right) / 2;
        int playerCenterY = (playerHitbox.Top + playerHitbox.Bottom) / 2;
        int itemCenterX = (itemBounds.Left + itemBounds.Right) / 2;
        int itemCenterY = (itemBounds.Top + itemBounds.Bottom) / 2;
        
        int deltaX = itemCenterX - playerCenterX;
        int deltaY = itemCenterY - playerCenterY;
        int distance = (int)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        
        // Centres within 20 px always count as visible.
        if (distance <= 20) return true;
        
        // At least 10 sample intervals are used, otherwise one per 2 px. Example: a distance of 60
        // gives 30 intervals and samples 29 points between the centres.
        int checkInterval = Math.Max(10, distance / 2);
        
        for (int i = 1; i < checkInterval; i++)
        {
            float t = (float)i / checkInterval;
            int checkX = playerCenterX + (int)(deltaX * t);
            int checkY = playerCenterY + (int)(deltaY * t);
            
            // Skip if checking within player body or item body
            if (playerHitbox.Contains(checkX, checkY)) continue;
            if (allowItemCollision && itemBounds.Contains(checkX, checkY)) continue;
            
            // Any layer-2 solid pixel on the line blocks sight.
            if (room.IsLayer2SolidPixel(checkX, checkY)) return false;
        }
        
        return true;
    }
    
    private void TakeScreenshot()
    {
        // Saves the virtual render target as a PNG in Data/screenshots, named by the local time to
        // the second. Without a render target nothing is saved.
        if (_vr?.RenderTarget == null)
            return;

        try
        {
            string screenshotPath = Path.Combine("Data", "screenshots");
            Directory.CreateDirectory(screenshotPath);

            DateTime now = DateTime.Now;
            string timestamp = now.ToString("yyyyMMdd_HHmmss");
            string filename = $"screenshot_{timestamp}.png";
            string filepath = Path.Combine(screenshotPath, filename);

            var rt = _vr.RenderTarget;
            using var stream = File.Create(filepath);
            rt.SaveAsPng(stream, rt.Width, rt.Height);
        }
        catch (Exception)
        {
            // Silently fail to avoid interrupting gameplay
        }
    }

    /// <summary>
    /// A visible animated entity with a non-zero hurt value drains energy for every frame its
    /// collision bounds overlap the player.
    /// </summary>
    private void CheckAnimatedEntityHurtCollisions(Room room, float dt)
    {
        if (_player == null)
            return;

        Rectangle playerHitbox = _player.Hitbox;
        
        foreach (var entity in room.Entities)
        {
            if (entity.RoomId != room.Id || !entity.Visible)
                continue;
            
            if (entity is not AnimatedEntity animEnt)
                continue;

            byte hurtValue = animEnt.GetEffectiveHurtValue();
            if (hurtValue == 0)
                continue;

            Rectangle entityBounds = animEnt.GetCollisionBounds();
            
            if (playerHitbox.Intersects(entityBounds))
            {
                // hurtValue times LoadingBarRampToFullDuration is a per-second rate, and
                // multiplying by dt gives this frame's share. Example: hurt 2 over dt 0.5 deals
                // LoadingBarRampToFullDuration energy.
                float totalEnergyLoss = hurtValue * LoadingBarRampToFullDuration;
                _player.ApplyDamage(totalEnergyLoss * dt);
            }
        }
    }

    // ==================== INVENTORY SLOT RESIZE ANIMATION ====================
    private void InitializeInventoryFrameResizeAnimation()
    {
        // Snaps the frame to the current slot count, clamped to 1–7. Elapsed 1 marks the animation
        // as finished.
        int maxSlots = _inventory != null ? Math.Clamp(_inventory.MaxSlots, 1, 7) : 7;
        _inventoryFrameDisplayedSlots = maxSlots;
        _inventoryFrameStartSlots = maxSlots;
        _inventoryFrameTargetSlots = maxSlots;
        _inventoryFrameResizeElapsed = InventoryFrameResizeDurationSeconds;
    }

    private void UpdateInventoryFrameResizeAnimation(float dt)
    {
        // A change in the clamped slot count restarts a 1-second animation from the width
        // currently displayed, so a change during an animation continues smoothly.
        int targetMaxSlots = _inventory != null ? Math.Clamp(_inventory.MaxSlots, 1, 7) : 7;

        // If target changed, start new animation
        if (Math.Abs(_inventoryFrameTargetSlots - targetMaxSlots) > 0.001f)
        {
            _inventoryFrameStartSlots = _inventoryFrameDisplayedSlots;
            _inventoryFrameTargetSlots = targetMaxSlots;
            _inventoryFrameResizeElapsed = 0f;
        }

        // Animate towards target
        if (_inventoryFrameResizeElapsed < InventoryFrameResizeDurationSeconds)
        {
            _inventoryFrameResizeElapsed = Math.Min(InventoryFrameResizeDurationSeconds, _inventoryFrameResizeElapsed + dt);
            float t = _inventoryFrameResizeElapsed / InventoryFrameResizeDurationSeconds;
            // Ease-in-out curve
            t = t * t * (3f - 2f * t);
            _inventoryFrameDisplayedSlots = MathHelper.Lerp(_inventoryFrameStartSlots, _inventoryFrameTargetSlots, t);
        }
        else
        {
            _inventoryFrameDisplayedSlots = _inventoryFrameTargetSlots;
        }
    }

    private void ApplyGameOptionsToSound()
    {
        if (_gameOptions == null)
            return;

        // Option volumes are divided by 100 before being passed on. The language is applied here
        // as well, so any options change also refreshes the world's language.
        _soundManager?.SetGlobalMusicVolume(_gameOptions.MusicVolume / 100f);
        _soundManager?.SetGlobalSfxVolume(_gameOptions.SfxVolume / 100f);
        _world?.SetCurrentLanguage(_gameOptions.Language);
    }

    /// <summary>
    /// Drops energy to zero and refills it over 2 seconds. DeferZeroEnergyDeath keeps the player
    /// from dying at zero while it runs.
    /// </summary>
    private void StartEnergyRefill()
    {
        if (_player == null)
            return;

        _deferInitialEnergyRefillUntilIntroEnd = false;
        _energyRefillActive = true;
        _energyRefillElapsed = 0f;
        _player.SetEnergy(0f);
        _player.DeferZeroEnergyDeath = true;
    }

    /// <summary>
    /// Sets up the same zero-energy, deferred-death state but does not start the ramp.
    /// TryBeginDeferredInitialEnergyRefillAfterIntro starts it once the intro flag clears.
    /// </summary>
    private void PrepareInitialEnergyRefillForAfterIntro()
    {
        if (_player == null)
            return;

        _energyRefillActive = false;
        _energyRefillElapsed = 0f;
        _player.SetEnergy(0f);
        _player.DeferZeroEnergyDeath = true;
        _deferInitialEnergyRefillUntilIntroEnd = true;
    }

    /// <summary>
    /// Cancels both a running and a deferred refill and lets zero energy kill the player again.
    /// </summary>
    private void StopEnergyRefill()
    {
        _energyRefillActive = false;
        _energyRefillElapsed = 0f;
        _deferInitialEnergyRefillUntilIntroEnd = false;
        if (_player != null)
            _player.DeferZeroEnergyDeath = false;
    }

    private void TryBeginDeferredInitialEnergyRefillAfterIntro()
    {
        // Polled each frame: it starts the refill only while a deferral is pending, no refill is
        // running and the intro flag is clear.
        if (_player == null || !_deferInitialEnergyRefillUntilIntroEnd || _energyRefillActive)
            return;

        if (_flags.IsSet(IntroActiveFlagId))
            return;

        _deferInitialEnergyRefillUntilIntroEnd = false;
        StartEnergyRefill();
    }

    private void UpdateEnergyRefill(float dt)
    {
        if (_player == null || !_energyRefillActive)
            return;

        _energyRefillElapsed += dt;
        // Linear ramp over 2 s. Example: at 0.5 s energy is 25% of max. At 2 s it is set to
        // exactly max and death deferral ends.
        float factor = Math.Min(1f, _energyRefillElapsed / EnergyRefillDurationSeconds);

        if (factor >= 1f)
        {
            _player.SetEnergy(_player.MaxEnergy);
            _energyRefillActive = false;
            _player.DeferZeroEnergyDeath = false;
        }
        else
        {
            _player.SetEnergy(_player.MaxEnergy * factor);
        }
    }

    private void PlayEnergyTicksForChange(float previousEnergy, float currentEnergy, float maxEnergy)
    {
        if (_soundManager == null)
            return;

        // Plays one tick for each multiple of 5 energy crossed, in the direction of the change.
        // Example: 12 to 27 plays steps 3, 4, 5 (15, 20, 25); 27 to 12 plays steps 4, 3, 2 (20,
        // 15, 10).
        float previous = Math.Clamp(previousEnergy, 0f, maxEnergy);
        float current = Math.Clamp(currentEnergy, 0f, maxEnergy);
        if (Math.Abs(current - previous) < 0.0001f)
            return;

        int startStep = (int)Math.Floor(previous / EnergyTickStep);
        int endStep = (int)Math.Floor(current / EnergyTickStep);
        if (startStep == endStep)
            return;

        int direction = endStep > startStep ? 1 : -1;
        // The loop stops one step past endStep, so it works the same for rising and falling
        // energy.
        for (int step = startStep + direction; step != endStep + direction; step += direction)
            PlayEnergyTickForStep(step, maxEnergy);
    }

    private void PlayEnergyTickForStep(int step, float maxEnergy)
    {
        // Each step is turned back into an energy value and then into one of 20 sound bands. A
        // band file that is not loaded is skipped silently.
        float steppedEnergy = Math.Clamp(step * 5f, 0f, maxEnergy);
        int bandIndex = GetEnergySoundBandIndex(steppedEnergy, maxEnergy);
        string soundFile = $"energy/energy_{bandIndex:D2}.wav";
        // Only play if sound exists
        if (_soundManager!.IsSoundLoaded(soundFile))
        {
            _soundManager.PlaySound(soundFile, EnergyTickVolume);
        }
    }

    /// <summary>
    /// Splits energy into 20 equal bands numbered 1–20. Example: with max 100, energy 15 gives band
    /// 4, so energy_04.wav. Full energy would give 21, so it is capped at 20. A max of zero or less
    /// gives 1.
    /// </summary>
    private static int GetEnergySoundBandIndex(float energy, float maxEnergy)
    {
        if (maxEnergy <= 0f)
            return 1;

        energy = Math.Clamp(energy, 0f, maxEnergy);
        float bandSize = maxEnergy / EnergyTickBandCount;
        int bandIndex = (int)Math.Floor(energy / bandSize);
        if (bandIndex >= EnergyTickBandCount)
            bandIndex = 19;
        return bandIndex + 1;
    }

    /// <summary>
    /// Pause fades take 100 ms. Fading in reaches Full, and only the end of fading out actually
    /// unpauses and removes the muffle.
    /// </summary>
    private void UpdatePauseMenu(GameTime gameTime)
    {
        float ms = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

        if (_pauseFadePhase == PauseFadePhase.FadingIn)
        {
            _pauseFadeElapsedMs += ms;
            if (_pauseFadeElapsedMs >= 100f)
                _pauseFadePhase = PauseFadePhase.Full;
        }
        else if (_pauseFadePhase == PauseFadePhase.FadingOut)
        {
            _pauseFadeElapsedMs += ms;
            if (_pauseFadeElapsedMs >= 100f)
            {
                _pauseFadePhase = PauseFadePhase.None;
                _stateManager.TogglePause();
                _soundManager?.SetPauseMuffle(false);
            }
        }

        // Pause-menu input stays responsive while the visual fade plays.
        if (_pauseFadePhase == PauseFadePhase.Full || _pauseFadePhase == PauseFadePhase.FadingIn)
        {
            if (_pauseMenuController != null)
            {
                // The SFX volume from before the update is kept so that a change on settings row 1
                // can play a jump sound as a sample.
                int previousSfxVolume = _gameOptions?.SfxVolume ?? -1;

                bool resumed = _pauseMenuController.Update(_input, out var quitRequested, out var newGameRequested, out var loadRequested, out var loadSlot);

                // Volume preview is active while the Settings submenu has row 0 or 1 selected, and
                // the options are applied every frame so changes are heard at once.
                bool previewVolumes = _pauseMenuState is { Submenu: PauseSubmenuKind.Settings,
                    SubmenuIndex: 0 or 1 };
                _soundManager?.SetPauseMenuVolumePreviewActive(previewVolumes);
                ApplyGameOptionsToSound();

                if (previousSfxVolume >= 0 && _gameOptions != null &&
                    _pauseMenuState != null &&
                    _pauseMenuState.Submenu == PauseSubmenuKind.Settings &&
                    _pauseMenuState.SubmenuIndex == 1 &&
                    _gameOptions.SfxVolume != previousSfxVolume)
                {
                    _soundManager?.PlaySound("Seymour_jump.wav");
                }

                if (quitRequested)
                {
                    Exit();
                    return;
                }

                if (loadRequested)
                {
                    // A load that returns no matching tuple leaves the menu open. A successful
                    // load applies the saved state and resumes.
                    var loaded = SaveLoadService.Load(loadSlot);
                    if (loaded is (var state, _))
                    {
                        ApplySavedState(state);
                        resumed = true;
                    }
                }

                // Resuming starts the fade-out, drops any pending save screenshot and saves the
                // options to storage.
                if (resumed)
                {
                    _pauseFadePhase = PauseFadePhase.FadingOut;
                    _pauseFadeElapsedMs = 0f;
                    _pendingSaveScreenshot = null;

                    if (_gameOptions != null)
                        GameOptionsStorage.Save(_gameOptions);
                }
            }
        }

        // Worked out again after the phase may have changed, so volume preview turns off as soon
        // as the fade-out begins.
        bool previewVolumesAfter = (_pauseFadePhase == PauseFadePhase.Full || _pauseFadePhase == PauseFadePhase.FadingIn) &&
                                    _pauseMenuState is { Submenu: PauseSubmenuKind.Settings, SubmenuIndex: 0 or 1 };
        _soundManager?.SetPauseMenuVolumePreviewActive(previewVolumesAfter);
    }

    private void ToggleFullscreen()
    {
        // Full screen here is borderless at the monitor's resolution. The windowed size is
        // recorded only when the graphics manager is not already in full-screen mode.
        if (!_isFullscreen)
        {
            // If we are currently in plain windowed mode, remember the windowed
            // back-buffer so we can restore it later.
            if (!_graphics.IsFullScreen)
            {
                _gameBackBufferWidth = _graphics.PreferredBackBufferWidth;
                _gameBackBufferHeight = _graphics.PreferredBackBufferHeight;
            }

            // Borderless: back-buffer matches the monitor, no hardware mode switch.
            _graphics.PreferredBackBufferWidth = GraphicsDevice.DisplayMode.Width;
            _graphics.PreferredBackBufferHeight = GraphicsDevice.DisplayMode.Height;
            _graphics.HardwareModeSwitch = false;
            _graphics.IsFullScreen = true;
            _isFullscreen = true;
        }
        else
        {
            // Restores the back-buffer size recorded when full screen was entered.
            _graphics.IsFullScreen = false;
            _graphics.PreferredBackBufferWidth = _gameBackBufferWidth;
            _graphics.PreferredBackBufferHeight = _gameBackBufferHeight;
            _isFullscreen = false;
        }

        _graphics.ApplyChanges();
    }

    private void HandleExiting(object? sender, ExitingEventArgs args)
    {
        // Unsaved room map edits and game data edits are written before the editor undo history
        // and debug monitor are disposed. The base exit handling runs last.
        if (_editorDirty && _world != null)
        {
            SaveCurrentRoomMap(_world.CurrentRoom, recordMapUndo: false);
            _editorDirty = false;
        }
        if (_editorDataDirty)
            SaveGameData();
        // Flush the map-editor undo/redo session store (still-open records).
        _mapEditorUndoHistory?.Dispose();
        _mapEditorUndoHistory = null;
        _debugMonitorHost?.Dispose();
        _debugMonitorHost = null;
        base.OnExiting(sender, args);
    }
}
