/*
 * Draws one frame into a virtual-resolution render target, then presents it through
 * post-processing or a plain copy to the back buffer. There are three paths: the editor view, a
 * fading loading screen, and gameplay. Gameplay renders six transparent layers in turn, then
 * composites them with bloom, collision debug, multiplied lighting, weather and a fade. When
 * paused it adds an overlay, a save thumbnail capture and the pause menu with slot previews. The
 * two helpers at the end turn elapsed time into fade alphas for the loading screen and the pause
 * overlay.
 */
using System;
using System.Linq;
using Selvador.Core;
using Selvador.Data;
using Selvador.UI;
using Selvador.UI.PauseMenu;
using Selvador.Editor;
using Selvador.Graphics;
using Selvador.World;
using Selvador.Entities;
using Selvador.SaveLoad;
using Selvador.Audio;
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Selvador;

public partial class Take1Game : Game {
    private BlendState? _lightingMultiplyBlendState;

    /// <summary>
    /// Nothing is drawn until both the sprite batch and the layer renderer exist. Every branch
    /// except the editor reaches the shared tail, which draws the standalone playback dialogue,
    /// presents the frame, takes any requested screenshot and then calls base.Draw.
    /// </summary>
    private void DrawGame(GameTime gameTime) {
        if (_spriteBatch == null || _layerRenderer == null)
            return;
        // In the editor the clear colour is a grey whose three channels all take
        // OutlinerFooterHeight; gameplay and loading clear to black.
        var bgColor = _editorEnabled ? new Color(OutlinerFooterHeight, OutlinerFooterHeight, OutlinerFooterHeight) : Color.Black;
        if (_editorEnabled) {
            var pp = GraphicsDevice.PresentationParameters;
            // The editor draws at the window's own size, so the virtual renderer is rebuilt in
            // Stretch mode whenever the back buffer size changes. Editor data is marked dirty only
            // when the size also differs from the last size recorded for the editor.
            if (_vr.VirtualWidth != pp.BackBufferWidth || _vr.VirtualHeight != pp.BackBufferHeight) {
                _vr = new VirtualResolutionRenderer(pp.BackBufferWidth, pp.BackBufferHeight) { Mode = VideoMode.Stretch };
                if (_editorBackBufferWidth != pp.BackBufferWidth || _editorBackBufferHeight != pp.BackBufferHeight) {
                    _editorBackBufferWidth = pp.BackBufferWidth;
                    _editorBackBufferHeight = pp.BackBufferHeight;
                    _editorDataDirty = true;
                }
            }
        }
        // From here until EndToBackbuffer or RenderToWindow, every draw lands in the virtual
        // render target rather than the window.
        _vr.BeginToTarget(GraphicsDevice, bgColor);
        
        if (_editorEnabled) {
            // The editor path presents directly and returns early, so it skips the loading screen,
            // gameplay layers, post-processing and screenshot handling.
            DrawEditor();
            _vr.EndToBackbuffer(GraphicsDevice, _spriteBatch);
            base.Draw(gameTime);
            return;
        }
        
        // Draw loading screen
        if (_loadingScreenActive && _loadingScreenTexture != null) {
            double totalTime = gameTime.TotalGameTime.TotalSeconds;
            float alpha = GetLoadingScreenAlpha(totalTime);
            
            // Use Point sampler with Begin/End for efficient single sprite rendering
            _spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp);
            // Simple: just fill the virtual resolution with the loading screen
            _spriteBatch.Draw(_loadingScreenTexture, new Rectangle(0, 0, _vr.VirtualWidth, _vr.VirtualHeight), Color.White * alpha);
            
            // Draw progress bar
            if (_pixel != null)
                DrawLoadingBar(_spriteBatch, alpha);
            
            // Draw version at bottom left (light blue)
            if (_smallBitmapFont != null) {
                var version = GetApplicationVersion();
                var (versionWidth, versionHeight, _) = _smallBitmapFont.MeasureText(version);
                int versionX = 2;
                // The version string sits 2 pixels above the bottom edge. For example, with a
                // virtual height of 270 and text 7 pixels high, it is drawn at y = 261.
                int versionY = _vr.VirtualHeight - versionHeight - 2;
                var lightBlue = new Color(173, 216, 230);
                DrawVersionString(_spriteBatch, version, versionX, versionY, lightBlue, alpha);
            }
            _spriteBatch.End();
        } else if (_world != null && _tilemapRenderer != null && _player != null) {
            var room = _world.CurrentRoom;
            
            // Render to separate layers and composite in order: Layer 1 → Layer 2 → Layer 3 → Layer 4 → Layer 5 → Layer 6
            // Save original render target so we can restore it
            var originalRenderTargets = GraphicsDevice.GetRenderTargets();
            
            // Both tile lists are built once per frame and reused. The lighting layer uses them,
            // the bloom overlay uses the second one, and both decide whether the multiply pass
            // runs at all.
            var dynamicLights = room.Map.Tiles.Where(t => t.Layer == 5 || t.IsDynamicLight).ToList();
            var lightSourceTiles = room.Map.Tiles.Where(t => t.BloomIntensity > 0).ToList();
            
            // Layer 1: Render to RenderTarget for compositing
            _layerRenderer.SetRenderTarget(1);
            // On the first pass the rendered layer is copied pixel by pixel into a separate
            // Texture2D handed to the room, so the cached image does not depend on the layer
            // target that is cleared again next frame. The flag stays false until something else
            // sets it.
            if (_layer1NeedsCache) {
                // First time rendering Layer 1 for this room - render and cache it
                GraphicsDevice.Clear(Color.Transparent);
                _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
                room.DrawLayer(_spriteBatch, _tilemapRenderer, 1, GraphicsDevice);
                _spriteBatch.End();
                
                // Cache the rendered Layer 1 texture
                var layer1RenderTarget = _layerRenderer.GetLayer(1);
                var cachedTexture = new Texture2D(GraphicsDevice, layer1RenderTarget.Width, layer1RenderTarget.Height);
                var colorData = new Color[layer1RenderTarget.Width * layer1RenderTarget.Height];
                layer1RenderTarget.GetData(colorData);
                cachedTexture.SetData(colorData);
                room.SetCachedLayer1(cachedTexture);
                
                _layer1NeedsCache = false;
            } else {
                // Use cached Layer 1 - no need to re-render
                GraphicsDevice.Clear(Color.Transparent);
                _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
                room.DrawLayer(_spriteBatch, _tilemapRenderer, 1, GraphicsDevice); // This will use cached version
                _spriteBatch.End();
            }
            
            // Layer 2: Render to RenderTarget for compositing
            _layerRenderer.SetRenderTarget(2);
            // Every layer target is cleared to transparent so that only the drawn pixels cover
            // lower layers when compositing.
            GraphicsDevice.Clear(Color.Transparent);
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            room.DrawLayer(_spriteBatch, _tilemapRenderer, 2, GraphicsDevice);
            _spriteBatch.End();
            
            // Layer 3: Render to RenderTarget for compositing
            _layerRenderer.SetRenderTarget(3);
            GraphicsDevice.Clear(Color.Transparent);
            // Draw layer 3 tiles, entities and player into layer 3.
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            // Layer 3 draws tiles straight from the tilemap renderer, then animated entities,
            // items and the player. With Deferred sorting, later draws appear on top, so the
            // player covers items and entities.
            _tilemapRenderer.DrawLayer(_spriteBatch, room.Map, 3);
            DrawAnimatedEntities(_spriteBatch, room);
            DrawItemEntities(_spriteBatch, room);
            // Hide player during playback if character is phased
            if (!_roomRecordingSystem.IsPlaying || _roomRecordingSystem.IsPlayerVisibleDuringPlayback) {
                _player.Draw(_spriteBatch);
            }
            _spriteBatch.End();
            
            // Layer 4: Render to RenderTarget for compositing (includes banner bar above it)
            _layerRenderer.SetRenderTarget(4);
            GraphicsDevice.Clear(Color.Transparent);
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            room.DrawLayer(_spriteBatch, _tilemapRenderer, 4, GraphicsDevice);
            // Banner bar above layer 4
            if (_pixel != null) {
                // The banner rectangle is fixed at 480 by 32 pixels starting at y = 3, whatever
                // the virtual width is.
                var barRect = new Rectangle(0, 3, 480, 32);
                var bannerBgColor = new Color(64, 64, 64);
                _spriteBatch.Draw(_pixel, barRect, bannerBgColor);
            }
            // Draw animating items (from inventory icon to player) in Layer 4
            _inventoryUI?.DrawAnimatingItems(_spriteBatch);
            _spriteBatch.End();
            
            // Layer 5: Lighting - light sources, dynamic lights and glows
            _layerRenderer.SetRenderTarget(5);
            GraphicsDevice.Clear(Color.Transparent);
            
            // With no lighting renderer, layer 5 stays as the transparent clear. Passing null
            // instead of an empty list tells the lighting pass there are no bloom sources.
            if (_lightingRenderer != null) {
                _lightingRenderer.RenderLightingLayer(
                    _spriteBatch,
                    dynamicLights,
                    _layerRenderer.GetLayer(5),
                    _vr.VirtualWidth,
                    _vr.VirtualHeight,
                    room,
                    lightSourceTiles.Count > 0 ? lightSourceTiles : null,
                    _tilemapRenderer,
                    _bloomEffect
                );
            }
            
            // Layer 6: Render UI to RenderTarget for compositing (frames, banners, dialogue)
            _layerRenderer.SetRenderTarget(6);
            GraphicsDevice.Clear(Color.Transparent);
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            DrawUIFrame(_spriteBatch);
            _inventoryUI?.Draw(_spriteBatch);
            // Language for dialogue typing
            var dialogueLanguage = _gameOptions?.Language ?? "ENGLISH";
            _dialogueUI?.Draw(_spriteBatch, _vr.VirtualWidth, _vr.VirtualHeight, dialogueLanguage);
            _bubbleDialogueUI?.Draw(_spriteBatch, GameplayRect, dialogueLanguage);
            if (_bitmapFont != null && _world != null) {
                // The description comes from the first room map whose id matches the current room.
                // Nothing is drawn if no map matches or the text for the language is empty.
                var roomMap = _data.RoomMaps.FirstOrDefault(rm => rm.RoomId == _world.CurrentRoomId);
                if (roomMap != null) {
                    var descriptionColorBit = new Color(173, 216, 230);
                    var description = roomMap.GetDescription(_gameOptions?.Language ?? "ENGLISH");
                    if (!string.IsNullOrEmpty(description)) {
                        _bitmapFont.DrawString(_spriteBatch, description, 6, 38, descriptionColorBit, 415, 8, Color.Black, 0);
                    }
                }
            }
            // Draw seymour location if enabled
            if (_editorData.ShowSeymourLocation) {
                // Draw room/position coordinates (smaller text)
                if (_smallBitmapFont != null && _world != null && _player != null) {
                    int playerX = (int)_player.Position.X;
                    int playerY = (int)_player.Position.Y;
                    // Coordinates are truncated toward zero by the int casts; for example, X =
                    // 37.8 is shown as 37.
                    var positionText = $"R: {_world.CurrentRoomId} X: {playerX} Y: {playerY}";
                    _smallBitmapFont.DrawString(_spriteBatch, positionText, 160, 15, Color.Black, 0, 0, Color.Black, 0);
                }
                
                // Draw version number (small text)
                if (_smallBitmapFont != null) {
                    var version = GetApplicationVersion();
                    DrawVersionString(_spriteBatch, version, 160, 22, Color.Black);
                }
            }
            // Draw UI overlays (lives and energy bar) - part of UI theme (Layer 6)
            if (_player != null && _pixel != null) {
                DrawLivesDisplay(_spriteBatch, _player.Lives);
                DrawEnergyBar(_spriteBatch, _player.Energy, _data.CharacterCustomization.MaxEnergy);
            }
            if (_smallBitmapFont != null) {
                // Draw toggle message at top of screen
                if (_toggleMessageQueue.Count > 0) {
                    // Only the head of the queue is shown each frame.
                    var msg = _toggleMessageQueue[0];
                    var (msgWidth, msgHeight, _) = _smallBitmapFont.MeasureText(msg.Text);
                    // The message is centred horizontally. For example, with width 480 and a
                    // 100-pixel message, x = 190, and the backing rectangle starts at 186 with
                    // width 108.
                    var msgX = (_vr.VirtualWidth - msgWidth) / 2;
                    var msgY = 50; // Top of screen
                    if (_pixel != null) {
                        var bgRect = new Rectangle(msgX - 4, msgY - 2, msgWidth + 8, msgHeight + 4);
                        _spriteBatch.Draw(_pixel, bgRect, Color.Black * 0.7f);
                    }
                    _smallBitmapFont.DrawString(_spriteBatch, msg.Text, msgX, msgY, Color.White, 0, 0, Color.Black);
                }
            }
            // Presenters begin and end their own batches, so the UI batch is closed first and
            // reopened afterwards, keeping the End below matched with a Begin.
            if (_presenterSystem != null && _presenterSystem.IsActive) {
                _spriteBatch.End(); // End UI layer batch
                _presenterSystem.SetCurrentLanguage(dialogueLanguage);
                _presenterSystem.Draw(_spriteBatch, GraphicsDevice); // Presenters manage their own SpriteBatch
                _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp); // Resume UI layer batch
            }
            _spriteBatch.End();
            
            
            // Compositing order:
            // 1. Layer 1 (static background, may use cached version)
            // 2. Layer 2 (dynamic background)
            // 3. Bloom overlay
            // 4. Layer 3 (props, entities, player)
            // 5. Layer 4 (foreground tiles and banner)
            // 6. Layer 5 (lighting, multiplied over the scene)
            // 7. Layer 6 (UI overlays - frames, banners, dialogue)
            // 8. Weather overlay and screen fade
            
            // Restore original render targets
            _layerRenderer.RestoreRenderTarget(originalRenderTargets);
            
            // Draw composited result to current render target
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            
            // Layers are stacked bottom to top with plain alpha blending into the restored target.
            _spriteBatch.Draw(_layerRenderer.GetLayer(1), Vector2.Zero, Color.White);
            _spriteBatch.Draw(_layerRenderer.GetLayer(2), Vector2.Zero, Color.White);
            
            // Draw bloom overlay if present (blurred, colored light)
            if (lightSourceTiles.Count > 0 && _lightingRenderer != null && _tilemapRenderer != null && _bloomEffect != null) {
                // End current batch, draw bloom, then restart
                _spriteBatch.End();
                _lightingRenderer.RenderBloomOverlay(
                    _spriteBatch,
                    lightSourceTiles,
                    _tilemapRenderer,
                    _bloomEffect,
                    room);
                _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            }
            
            _spriteBatch.Draw(_layerRenderer.GetLayer(3), Vector2.Zero, Color.White);
            _spriteBatch.Draw(_layerRenderer.GetLayer(4), Vector2.Zero, Color.White);
            if (_collisionDebugEnabled && _pixel != null) {
                int pixelWidth = room.PixelWidth;
                int pixelHeight = room.PixelHeight;
                int pixelCount = pixelWidth * pixelHeight;
                // The texture and pixel buffer are reallocated only when the room's pixel area
                // changes; otherwise the same buffer is refilled and uploaded every frame.
                if (_collisionDebugPixelBuffer.Length != pixelCount) {
                    _collisionDebugTexture?.Dispose();
                    _collisionDebugTexture = new Texture2D(GraphicsDevice, pixelWidth, pixelHeight);
                    _collisionDebugPixelBuffer = new Color[pixelCount];
                    _collisionDebugTextureWidth = pixelWidth;
                    _collisionDebugTextureHeight = pixelHeight;
                }
                room.FillCollisionDebugPixels(_collisionDebugPixelBuffer);
                Texture2D? collisionDebugTexture = _collisionDebugTexture;
                if (collisionDebugTexture != null) {
                    collisionDebugTexture.SetData(_collisionDebugPixelBuffer);
                    double t = gameTime.TotalGameTime.TotalSeconds;
                    // Sin ranges from -1 to 1, so pulse ranges from 0 to 1 with a period of about
                    // 1.57 seconds. At t = 0, pulse is 0.5 and alpha is 127.
                    float pulse = 0.5f + 0.5f * (float)Math.Sin(t * 4);
                    byte alpha = (byte)(255 * pulse);
                    var debugColor = new Color((byte)255, (byte)0, (byte)0, alpha);
                    _spriteBatch.Draw(collisionDebugTexture, Vector2.Zero, debugColor);
                }
                if (_movingPlatformManager != null && _world != null) {
                    double t = gameTime.TotalGameTime.TotalSeconds;
                    float pulse = 0.5f + 0.5f * (float)Math.Sin(t * 4);
                    byte alpha = (byte)(255 * pulse);
                    var debugColor = new Color((byte)255, (byte)0, (byte)0, alpha);
                    // Each moving platform collider in the current room is outlined as a solid
                    // pulsing red rectangle using the same alpha as the tile overlay.
                    foreach (var (_, pr) in _movingPlatformManager.GetPlatformColliders(_world.CurrentRoomId)) {
                        _spriteBatch.Draw(_pixel, pr, debugColor);
                    }
                }
            }
            
            // Layer 5: lighting multiplied over the scene
            if (dynamicLights.Count > 0 || lightSourceTiles.Count > 0) {
                _spriteBatch.End();
                _spriteBatch.Begin(SpriteSortMode.Deferred, _lightingMultiplyBlendState ??= new BlendState {
                    ColorSourceBlend = Blend.DestinationColor,
                    ColorDestinationBlend = Blend.Zero, // Multiply
                    ColorBlendFunction = BlendFunction.Add,
                    AlphaSourceBlend = Blend.One,
                    AlphaDestinationBlend = Blend.InverseSourceAlpha,
                    AlphaBlendFunction = BlendFunction.Add
                }, SamplerState.PointClamp);
                _spriteBatch.Draw(_layerRenderer.GetLayer(5), Vector2.Zero, Color.White);
                _spriteBatch.End();
                _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            }
            
            // UI layer
            _spriteBatch.Draw(_layerRenderer.GetLayer(6), Vector2.Zero, Color.White);
            
            // Weather overlay
            if (_weatherSystem != null && _pixel != null) {
                // Weather draws over the UI layer, in the order rain, snow, heat.
                _weatherSystem.DrawRain(_spriteBatch, _pixel);
                _weatherSystem.DrawSnow(_spriteBatch, _pixel);
                _weatherSystem.DrawHeat(_spriteBatch, _pixel);
            }
            
            // Screen fade overlay
            var flashAlpha = GetScreenFadeAlpha();

            // The black fade covers only GameplayRect, not the whole virtual screen.
            if (flashAlpha > 0 && _pixel != null) {
                _spriteBatch.Draw(_pixel, GameplayRect, Color.Black * flashAlpha);
            }
            // Draw UI banner/frame overlay if playback UI should be shown
            if (_roomRecordingSystem.IsShowingPlaybackDialogue) {
                DrawPlaybackDialogueOverlay();
            }
            
            // End final SpriteBatch
            _spriteBatch.End();
            
            // Capture gameplay area for save thumbnails while paused.
            if (_stateManager.State == GameState.Paused && _vr.RenderTarget != null && _pendingSaveScreenshot == null) {
                _pendingSaveScreenshot = CaptureGameplayAreaToPngBytes();
            }

            if (_stateManager.State == GameState.Paused
                && _vr.RenderTarget != null) {
                float overlayAlpha = GetPauseOverlayAlpha();
                // Near-zero alphas are skipped so an almost invisible overlay costs no extra pass.
                if (overlayAlpha > 0.001f) {
                    float pauseRippleTime = (float)gameTime.TotalGameTime.TotalSeconds;
                    if (_pauseMenuState != null) {
                        _pauseRippleTracker?.Update(_pauseMenuState, gameTime.TotalGameTime.TotalSeconds);
                    }
                    if (_pauseOverlayRenderer != null) {
                        // The overlay renderer receives the virtual target as both input and
                        // output, along with the ripple tracker updated just above.
                        _pauseOverlayRenderer.Apply(
                            _vr.RenderTarget,
                            _vr.RenderTarget,
                            overlayAlpha,
                            GameplayRect,
                            pauseRippleTime,
                            _pauseRippleTracker);
                    } else if (_pixel != null) {
                        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
                        var overlayColor = Selvador.UI.PauseMenu.PauseMenuConstants.PauseOverlayFallbackColor * overlayAlpha;
                        _spriteBatch.Draw(_pixel, GameplayRect, overlayColor);
                        _spriteBatch.End();
                    }
                }
                if (_pauseMenuView != null && _pauseMenuState != null && _gameOptions != null) {
                    Texture2D? loadSlotPreview = null;
                    // A preview is shown only for slot indices 0 to 5 in the Load submenu. The
                    // decoded texture is kept per slot and rebuilt only when the selection
                    // changes.
                    if (_pauseMenuState.Submenu == PauseSubmenuKind.Load
                        && _pauseMenuState.SubmenuIndex >= 0 && _pauseMenuState.SubmenuIndex < 6) {
                        int selIdx = _pauseMenuState.SubmenuIndex;
                        if (_loadSlotScreenshotSlotIndex != selIdx) {
                            _loadSlotScreenshotTexture?.Dispose();
                            _loadSlotScreenshotTexture = null;
                            _loadSlotScreenshotSlotIndex = -1;
                            var slotForThumb = SaveLoadService.GetSlotInfo(selIdx, true);
                            if (slotForThumb.Exists && slotForThumb.ScreenshotPng != null && slotForThumb.ScreenshotPng.Length > 0) {
                                try {
                                    using (var stream = new MemoryStream(slotForThumb.ScreenshotPng)) {
                                        _loadSlotScreenshotTexture = Texture2D.FromStream(GraphicsDevice, stream);
                                        _loadSlotScreenshotSlotIndex = selIdx;
                                    }
                                } catch {
                                    // ignore decode errors
                                }
                            }
                        }
                        loadSlotPreview = _loadSlotScreenshotTexture;
                    } else if (_pauseMenuState.Submenu != PauseSubmenuKind.Load) {
                        _loadSlotScreenshotTexture?.Dispose();
                        _loadSlotScreenshotTexture = null;
                        _loadSlotScreenshotSlotIndex = -1;
                    }
                    SaveLoadService.SlotInfo[]? saveSlots = null;
                    if (_pauseMenuState.Submenu == PauseSubmenuKind.Save || _pauseMenuState.Submenu == PauseSubmenuKind.Load) {
                        // While the Save or Load submenu is open, all six slots are queried again
                        // on every frame.
                        saveSlots = new SaveLoadService.SlotInfo[6];
                        for (int i = 0; i < saveSlots.Length; i++) {
                            saveSlots[i] = SaveLoadService.GetSlotInfo(i, false);
                        }
                    }
                    // The scissor rectangle, used together with the scissor rasterizer state,
                    // clips the menu to the gameplay area; the previous rectangle is restored
                    // afterwards.
                    var prevScissor = GraphicsDevice.ScissorRectangle;
                    GraphicsDevice.ScissorRectangle = GameplayRect;
                    _spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, _uiScissorRasterizer);
                    _pauseMenuView.Draw(_spriteBatch, _pauseMenuState, _gameOptions, gameTime.TotalGameTime.TotalSeconds, loadSlotPreview, saveSlots, _pixel, _uiScissorRasterizer);
                    _spriteBatch.End();
                    GraphicsDevice.ScissorRectangle = prevScissor;
                }
            }
        }
        
        // When a world is loaded the playback overlay has already been drawn inside the composite,
        // so this branch covers only the state with no world, such as the loading screen.
        if (_roomRecordingSystem.IsShowingPlaybackDialogue) {
            if (_world == null || _tilemapRenderer == null || _player == null) {
                _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
                DrawPlaybackDialogueOverlay();
                _spriteBatch.End();
            }
        }

        // Post-processing receives the game-area filter and gameplay rectangle before scaling the
        // virtual target to the back buffer size. Without it, the target is simply copied to the
        // back buffer.
        if (_postProcessRenderer != null && _vr.RenderTarget != null) {
            // Draw composited RenderTarget to backbuffer with post-processing
            var pp = GraphicsDevice.PresentationParameters;
            float totalTime = (float)gameTime.TotalGameTime.TotalSeconds;
            _postProcessRenderer.SetGameAreaFilter(GetEffectiveGameAreaFilter(), GameplayRect, _vr.VirtualWidth, _vr.VirtualHeight);
            _postProcessRenderer.RenderToWindow(_vr.RenderTarget, _vr.VirtualWidth, _vr.VirtualHeight, pp.BackBufferWidth, pp.BackBufferHeight, totalTime);
        } else {
            // Fallback: No post-processing, just draw normally
            _vr.EndToBackbuffer(GraphicsDevice, _spriteBatch);
        }
        
        // Take screenshot if requested
        if (_takeScreenshot) {
            // The screenshot is taken after the frame has been presented to the back buffer, and
            // the request flag is cleared so it fires only once.
            TakeScreenshot();
            _takeScreenshot = false;
        }
        
        base.Draw(gameTime);
    }

    /// <summary>
    /// Before the jingle ends, the alpha fades in over 0.5 s of _loadingScreenElapsed; for example,
    /// 0.25 s gives 0.5. After it ends, the alpha holds at 1 for 0.5 s and then fades out: 0.75 s
    /// after the end gives (1 - 0.75) / 0.5 = 0.5, and from 1 s on it is 0.
    /// </summary>
    private float GetLoadingScreenAlpha(double totalTime) {
        if (!_loadingJingleEndedAt.HasValue) {
            if (_loadingScreenElapsed <= 0) return 0f;
            if (_loadingScreenElapsed < LoadingScreenFadeInDuration)
                return (float)(_loadingScreenElapsed / LoadingScreenFadeInDuration);
            return 1f;
        }
        double elapsed = totalTime - _loadingJingleEndedAt.Value;
        if (elapsed >= 1.0) return 0f;
        if (elapsed >= 0.5)
            return (float)((1.0 - elapsed) / 0.5);
        return 1f;
    }

    /// <summary>
    /// Fades take 100 ms and are clamped to 0–1. Fading in at 50 ms gives 0.5. Any other fading
    /// phase counts down, so 25 ms gives 0.75.
    /// </summary>
    private float GetPauseOverlayAlpha() {
        if (_pauseFadePhase == PauseFadePhase.None)
            return 0f;
        if (_pauseFadePhase == PauseFadePhase.Full)
            return 1f;
        float totalMs = 100f;
        if (_pauseFadePhase == PauseFadePhase.FadingIn) {
            return totalMs <= 0f ? 1f : (float)Math.Clamp(_pauseFadeElapsedMs / totalMs, 0.0, 1.0);
        }
        return totalMs <= 0f ? 0f : (float)Math.Clamp(1.0 - _pauseFadeElapsedMs / totalMs, 0.0, 1.0);
    }
}
