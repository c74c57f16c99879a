/*
 * Renders one frame of the game into the virtual-resolution target and then presents it to the
 * window. The editor draws its own view and returns early; otherwise either the loading screen is
 * drawn, or the room is drawn into six separate layer render targets (background, wind, play
 * layer, foreground, lighting and the UI), which are then composited back into the virtual target
 * in a fixed order with bloom, lighting, debug, weather and fade passes in between. While paused,
 * the scene is captured once as a PNG for saving, blurred or dimmed, and covered by the pause menu
 * with save-slot data from SaveLoadService. The result goes out either through the post-process
 * renderer or a plain scale to the backbuffer, after which an optional screenshot is taken.
 */
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selvador.Audio;
using Selvador.Content.Maps;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.Systems;
using Selvador.UI;
using Selvador.UI.Effects;
using Selvador.UI.PauseMenu;
using Selvador.SaveLoad;
using Selvador.World;
using static FFmpeg.AutoGen.ffmpeg;
using Color = Microsoft.Xna.Framework.Color;


namespace Selvador
{
    public partial class Take1Game : Game
    {
                /// <summary>
                /// Multiply blend state used to composite the lighting layer. It is created on the
                /// first frame that has light or bloom tiles and is reused on every later frame.
                /// </summary>
                private BlendState? _lightingMultiplyBlendState;

                /// <summary>
                /// The order of SpriteBatch Begin and End calls below must stay paired. Each
                /// render-target switch, custom blend state or external renderer (bloom, presenter,
                /// pause overlay) needs the current batch to be ended first and a new one begun
                /// afterwards.
                /// </summary>
                private void DrawGame(GameTime gameTime)
        {
            // Without a sprite batch or layer renderer nothing at all is drawn, and base.Draw is
            // not called either.
            if (_spriteBatch == null || _layerRenderer == null) return;

            // VR clear color: grey when the editor is enabled, otherwise black.
            // This only affects colors drawn into the virtual framebuffer (letterbox bars).
            Color vrBgColor = _editorEnabled ? new Color(OutlinerFooterHeight, OutlinerFooterHeight, OutlinerFooterHeight) : Color.Black;
            // Editor-specific: if editor is enabled, rebuild VR for current backbuffer size
            if (_editorEnabled)
            {
                // In the editor the virtual resolution follows the window. Recreating the renderer
                // at the backbuffer size with Stretch mode maps the virtual target one to one onto
                // the window.
                var pp = GraphicsDevice.PresentationParameters;
                // A new renderer is built only when the size has changed, so a steady window keeps
                // the same render target from frame to frame.
                if (_vr.VirtualWidth != pp.BackBufferWidth ||
                    _vr.VirtualHeight != pp.BackBufferHeight)
                {
                    // The previous renderer is replaced, not disposed, by this assignment.
                    _vr = new VirtualResolutionRenderer(pp.BackBufferWidth, pp.BackBufferHeight)
                    {
                        Mode = VideoMode.Stretch
                    };

                    // Track editor resize for deferred data loading
                    if (_editorBackBufferWidth != pp.BackBufferWidth || _editorBackBufferHeight != pp.BackBufferHeight)
                    {
                        // The last handled size is kept separately, so the dirty flag is raised
                        // once per real resize and not on every rebuild.
                        _editorBackBufferWidth = pp.BackBufferWidth;
                        _editorBackBufferHeight = pp.BackBufferHeight;
                        // Tells other code that editor data depending on the window size needs
                        // refreshing.
                        _editorDataDirty = true;
                    }
                }
            }
            // Binds the virtual render target and clears it. Every pass below draws into it until
            // it is resolved to the window at the end.
            _vr.BeginToTarget(GraphicsDevice, vrBgColor);
            

            // Editor mode
            if (_editorEnabled)
            {
                // The editor replaces the whole game draw path and resolves straight to the
                // backbuffer, skipping post-processing and the screenshot step.
                DrawEditor();
                _vr.EndToBackbuffer(GraphicsDevice, _spriteBatch);
                base.Draw(gameTime);
                return;
            }
            
            // Loading screen: draw the loading texture fullscreen stretched
            if (_loadingScreenActive && _loadingScreenTexture != null)
            {
                // The loading texture, the loading bar and the version text all share a single
                // fade alpha taken from the total game time.
                var now = gameTime.TotalGameTime.TotalSeconds;
                float loadingScreenAlpha = GetLoadingScreenAlpha(now);
                // The loading texture is stretched over the full virtual area, letterbox region
                // included, rather than just the gameplay rectangle.
                _spriteBatch.Begin(samplerState: SamplerState.PointClamp);
                _spriteBatch.Draw(
                    _loadingScreenTexture,
                    new Rectangle(0, 0, _vr.VirtualWidth, _vr.VirtualHeight),
                    Color.White * loadingScreenAlpha
                );

                // The bar is drawn only when the one-pixel texture exists, because it is built
                // from it.
                if (_pixel != null)
                    DrawLoadingBar(_spriteBatch, loadingScreenAlpha);

                // Version: bottom left in light blue
                if (_smallBitmapFont != null)
                {
                    // For a single line, MeasureText returns a height of one glyph cell.
                    // Subtracting that plus 2 keeps a 2 px margin above the bottom edge.
                    string version = GetApplicationVersion();
                    var versionSize = _smallBitmapFont.MeasureText(version);
                    int versionX = 2;
                    int versionY = _vr.VirtualHeight - versionSize.Height - 2;
                    Color versionColor = new Color(173, 216, 230);
                    // Outline size 0 skips the eight offset outline passes in
                    // BitmapFont.DrawString, so only one pass of glyphs is drawn.
                    _smallBitmapFont.DrawString(_spriteBatch, version, versionX, versionY, versionColor * loadingScreenAlpha, outlineSize: 0);
                }
                // This closes the loading batch. The code then skips the world path and goes on to
                // the playback check and the resolve.
                _spriteBatch.End();
            }
            // Draw the game world if it is loaded
            else if (_world != null && _tilemapRenderer != null && _player != null)
            {
                // Cache references to minimize allocations
                var currentRoom = _world.CurrentRoom;
                // Remembers the virtual target bound by BeginToTarget, so it can be re-bound after
                // the layer passes and the layers composited into it.
                var originalRenderTargets = GraphicsDevice.GetRenderTargets();

                // Cache light and bloom tiles for this frame (avoid repeated LINQ)
                var lightTilesForFrame = currentRoom.Map.Tiles
                    .Where(t => t.Layer == 5 || t.IsDynamicLight)
                    .ToList();
                // Both tile lists are built once per frame. Their counts decide further down
                // whether the bloom and lighting composite passes run at all.
                var bloomTiles = currentRoom.Map.Tiles
                    .Where(t => t.BloomIntensity > 0)
                    .ToList();

                // --- Draw Pipeline ---
                // To draw bloom behind the player but in front of foliage, we interleave the passes.
                // Layer 1: background
                // Layer 2: wind layer
                // Layer 3: tiles, entities, items and player
                // Layer 4: foreground layer

                _layerRenderer.SetRenderTarget(1);
                // When the room's layer 1 must be cached, it is drawn as usual and then copied
                // into a standalone texture that the room keeps.
                if (_layer1NeedsCache)
                {
                    // Each layer target is cleared to transparent so the layers can be stacked
                    // over each other with alpha blending later.
                    GraphicsDevice.Clear(Color.Transparent);
                    _spriteBatch!.Begin(samplerState: SamplerState.PointClamp);
                    currentRoom.DrawLayer(_spriteBatch, _tilemapRenderer, 1, GraphicsDevice);
                    _spriteBatch.End();
                    
                    // Cache layer 1 as a Texture2D copy of the render target
                    var rt = _layerRenderer.GetLayer(1);
                    // GetData reads the render target back to the CPU and SetData fills a new
                    // Texture2D with it, so the cached copy stays valid when the render target is
                    // redrawn.
                    var cachedTex = new Texture2D(GraphicsDevice, rt.Width, rt.Height);
                    var pixelData = new Color[rt.Width * rt.Height];
                    rt.GetData(pixelData);
                    cachedTex.SetData(pixelData);
                    // The room takes the new texture. Clearing the flag on the next line makes
                    // this copy happen only once, until the flag is set again.
                    currentRoom.SetCachedLayer1(cachedTex);
                    _layer1NeedsCache = false;
                }
                else
                {
                    GraphicsDevice.Clear(Color.Transparent);
                    _spriteBatch!.Begin(samplerState: SamplerState.PointClamp);
                    currentRoom.DrawLayer(_spriteBatch, _tilemapRenderer, 1, GraphicsDevice);
                    _spriteBatch.End();
                }

                // Layer 2 holds the wind layer drawn by the room itself.
                _layerRenderer.SetRenderTarget(2);
                GraphicsDevice.Clear(Color.Transparent);
                _spriteBatch!.Begin(samplerState: SamplerState.PointClamp);
                currentRoom.DrawLayer(_spriteBatch, _tilemapRenderer, 2, GraphicsDevice);
                _spriteBatch.End();

                // Layer 3 is the play layer. Its tiles are drawn first, then animated entities,
                // items and the player, so the player appears in front of tiles and entities on
                // this layer.
                _layerRenderer.SetRenderTarget(3);
                GraphicsDevice.Clear(Color.Transparent);
                _spriteBatch!.Begin(samplerState: SamplerState.PointClamp);
                _tilemapRenderer.DrawLayer(_spriteBatch, currentRoom.Map, 3);
                DrawAnimatedEntities(_spriteBatch, currentRoom);
                DrawItemEntities(_spriteBatch, currentRoom);
                
                // --- PLAYBACK GHOST PLAYER RENDERING ---
                // Don't draw player if in playback mode and player is not visible during playback
                if (!_roomRecordingSystem.IsPlaying || _roomRecordingSystem.IsPlayerVisibleDuringPlayback)
                {
                    // The player is skipped only while a recording is playing back and that
                    // playback hides the player.
                    _player.Draw(_spriteBatch);
                }
                
                _spriteBatch.End();

                // Layer 4 drawn to its own RenderTarget
                _layerRenderer.SetRenderTarget(4);
                // Layer 4 is the foreground. Anything drawn here covers the player after
                // compositing.
                GraphicsDevice.Clear(Color.Transparent);
                _spriteBatch!.Begin(samplerState: SamplerState.PointClamp);
                currentRoom.DrawLayer(_spriteBatch, _tilemapRenderer, 4, GraphicsDevice);
                if (_pixel != null)
                {
                    // A dark grey bar at y 3 and 32 px tall, 480 px wide, placed in the foreground
                    // layer so that it covers the play layer.
                    Rectangle powerBarBg = new Rectangle(0, 3, 480, 32);
                    Color darkGray = new Color(64, 64, 64);
                    _spriteBatch.Draw(_pixel, powerBarBg, darkGray);
                }
                // Draw animating items into this layer so they appear above power bar
                _inventoryUI?.DrawAnimatingItems(_spriteBatch);
                // Animating inventory items were drawn after the bar in this batch, so they appear
                // on top of it.
                _spriteBatch.End();

                // Layer 5: lighting and bloom mask
                _layerRenderer.SetRenderTarget(5);
                // The lighting layer is cleared even when no lighting renderer exists. It is only
                // composited later if the room has light or bloom tiles.
                GraphicsDevice.Clear(Color.Transparent);
                if (_lightingRenderer != null)
                {
                    // An empty bloom list is passed as null, letting the lighting renderer tell
                    // apart a room that has no bloom.
                    _lightingRenderer.RenderLightingLayer(_spriteBatch, lightTilesForFrame, _layerRenderer.GetLayer(5), 
                        _vr.VirtualWidth, _vr.VirtualHeight, currentRoom,
                        bloomTiles.Count > 0 ? bloomTiles : null,
                        _tilemapRenderer, _bloomEffect);
                }

                // Layer 6: UI Layer
                _layerRenderer.SetRenderTarget(6);
                // Layer 6 collects all HUD and dialogue UI. It is composited after the lighting
                // pass, so lighting never darkens it.
                GraphicsDevice.Clear(Color.Transparent);
                _spriteBatch!.Begin(samplerState: SamplerState.PointClamp);
                DrawUIFrame(_spriteBatch);
                
                // Draw modular inventory UI (below dialogue)
                _inventoryUI?.Draw(_spriteBatch);

                // Dialogue UI
                var language = _gameOptions?.Language ?? "ENGLISH";
                // The dialogue UI gets the whole virtual size, while the bubble dialogue below
                // gets only the gameplay rectangle.
                _dialogueUI?.Draw(_spriteBatch, _vr.VirtualWidth, _vr.VirtualHeight, language);
                
                // Bubble dialogue
                _bubbleDialogueUI?.Draw(
                    _spriteBatch,
                    GameplayRect,
                    language
                );

                // Room description (top-left)
                if (_bitmapFont != null && _world != null) 
                {
                    // Finds the room map entry for the current room by id. With no match, no
                    // description is drawn.
                    var roomMap = _data.RoomMaps.FirstOrDefault(rm => rm.RoomId == _world.CurrentRoomId);
                    if (roomMap != null)
                    {
                        // This light blue matches the version text on the loading screen.
                        Color descriptionColor = new Color(173, 216, 230); // Light blue
                        string description = roomMap.GetDescription(_gameOptions?.Language ?? "ENGLISH");
                        // Only draw description if it's localized for the active language
                        if (!string.IsNullOrEmpty(description))
                        {
                            // Drawn at (6, 38) and wrapped at 415 px, so a long description breaks
                            // onto several lines.
                            _bitmapFont.DrawString(_spriteBatch, description, 6f, 38f, descriptionColor, 
                                415, waveOffsetX: 8);
                        }
                    }
                }
                
                // Seymour location display (only if ShowSeymourLocation is enabled)
                // Shows room ID, player position, and version
                if (_editorData.ShowSeymourLocation)
                {
                    // Room ID and position on line 1
                    if (_smallBitmapFont != null && _world != null && _player != null)
                    {
                        // The position is truncated to whole pixels for display.
                        int playerX = (int)_player.Position.X;
                        int playerY = (int)_player.Position.Y;
                        string roomAndPos = $"R: {_world.CurrentRoomId} X: {playerX} Y: {playerY}";
                        // Outline size 0 means the black outline colour is not used. The text is
                        // drawn once in black.
                        _smallBitmapFont.DrawString(_spriteBatch, roomAndPos, 160f, 15f, Color.Black, outlineSize: 0, outlineColor: Color.Black);
                    }
                    // Version on line 2
                    if (_smallBitmapFont != null)
                    {
                        // The version goes on the line below, 7 px lower than the room and
                        // position line.
                        var version = GetApplicationVersion();
                        _smallBitmapFont.DrawString(_spriteBatch, version, 160f, 22f, Color.Black, outlineSize: 0, outlineColor: Color.Black);
                    }
                }
                
                // Lives counter (top-left corner)
                if (_player != null && _pixel != null)
                {
                    // The lives display and the energy bar both need the one-pixel texture, so
                    // neither is drawn without it.
                    DrawLivesDisplay(_spriteBatch, _player.Lives);
                    
                    // Energy bar
                    DrawEnergyBar(_spriteBatch, _player.Energy, _data.CharacterCustomization.MaxEnergy);
                }
                
                // Recording/Playback status display
                if (_smallBitmapFont != null)
                {
                    // An empty status text means neither recording nor playback is active, and
                    // nothing is drawn.
                    string statusText = string.Empty;
                    Color statusColor = Color.White;
                    
                    if (_roomRecordingSystem.IsRecording)
                    {
                        // Shows the seconds left. For example, with a 10 s duration and 3.25 s
                        // already recorded, the text reads 6.8s.
                        float remainingTime = _roomRecordingSystem.RecordingDuration - _roomRecordingSystem.CurrentRecordingTime;
                        statusText = $"RECORDING Room {_roomRecordingSystem.TargetRoomId} ({remainingTime:F1}s)";
                        statusColor = Color.Red;
                    }
                    else if (_roomRecordingSystem.IsPlaying)
                    {
                        // Playback shows the elapsed time against the total, each with one
                        // decimal.
                        float totalDuration = _roomRecordingSystem.TotalRecordingDuration;
                        statusText = $"PLAYBACK Room {_roomRecordingSystem.TargetRoomId} ({_roomRecordingSystem.CurrentPlaybackTime:F1}s / {totalDuration:F1}s)";
                        statusColor = Color.Green;
                    }
                    
                    // Only one status is ever drawn, because recording is checked before playback.
                    if (!string.IsNullOrEmpty(statusText))
                    {
                        // Centred horizontally and placed just above y 270. For example, a
                        // one-line text 8 px tall lands at y 258.
                        var statusSize = _smallBitmapFont.MeasureText(statusText);
                        int statusX = (_vr.VirtualWidth - statusSize.Width) / 2;
                        int statusY = 270 - statusSize.Height - 4;
                        
                        // Background for status display
                        if (_pixel != null)
                        {
                            // The backdrop extends 4 px on each side and 2 px above and below the
                            // text.
                            var bgRect = new Rectangle(statusX - 4, statusY - 2, statusSize.Width + 8, statusSize.Height + 4);
                            _spriteBatch.Draw(_pixel, bgRect, Color.Black * 0.8f);
                        }
                        
                        // Draw status text
                        _smallBitmapFont.DrawString(_spriteBatch, statusText, statusX, statusY, statusColor, outlineSize: 0, outlineColor: Color.Black);
                    }
                }
                
                // Draw toggle message
                if (_smallBitmapFont != null && _toggleMessageQueue.Count > 0)
                {
                    // Only the first message in the queue is drawn. This code does not advance or
                    // remove entries from the queue.
                    var currentMessage = _toggleMessageQueue[0];
                    var textSize = _smallBitmapFont.MeasureText(currentMessage.Text);
                    // For example, a 100 px wide message in a 480 px wide virtual area starts at x
                    // 190.
                    int textX = (_vr.VirtualWidth - textSize.Width) / 2; // Center horizontally
                    int textY = 50;
                    
                    // Draw background for better readability
                    if (_pixel != null)
                    {
                        // The same padding as the status backdrop, but at 0.7 opacity instead of
                        // 0.8.
                        var bgRect = new Rectangle(textX - 4, textY - 2, textSize.Width + 8, textSize.Height + 4);
                        _spriteBatch.Draw(_pixel, bgRect, Color.Black * 0.7f);
                    }
                    
                    // Draw message text
                    _smallBitmapFont.DrawString(
                        _spriteBatch,
                        currentMessage.Text,
                        textX,
                        textY,
                        Color.White,
                        outlineSize: 0,
                        outlineColor: Color.Black
                    );
                }
                
                // Draw presenter on top of the UI layer
                if (_presenterSystem != null && _presenterSystem.IsActive)
                {
                    // Temporarily end current SpriteBatch to draw presentation with its own state
                    _spriteBatch.End();
                    
                    // Set language for presenter text rendering
                    _presenterSystem.SetCurrentLanguage(language);
                    
                    // Draw presentation tiles
                    _presenterSystem.Draw(_spriteBatch, GraphicsDevice);
                    
                    // Restart SpriteBatch for remaining UI layer content
                    _spriteBatch.Begin(samplerState: SamplerState.PointClamp);
                }
                
                // Closes either the original UI batch or the one restarted after the presenter.
                _spriteBatch.End();

                // Re-binds the virtual target saved earlier, so everything from here on composites
                // into it instead of a layer target.
                _layerRenderer.RestoreRenderTarget(originalRenderTargets);

                // Composite the layers to the main render target
                // Layer 1
                _spriteBatch.Begin(samplerState: SamplerState.PointClamp);
                // Layers are drawn at the origin at their own size, so each layer lines up pixel
                // for pixel with the virtual target.
                _spriteBatch.Draw(_layerRenderer.GetLayer(1), Vector2.Zero, Color.White);
                // Layer 2: wind layer
                _spriteBatch.Draw(_layerRenderer.GetLayer(2), Vector2.Zero, Color.White);
                
                // Bloom overlay - immediately after wind layer so player can walk in front
                if (bloomTiles.Count > 0 && _lightingRenderer != null && _tilemapRenderer != null && _bloomEffect != null)
                {
                    // The bloom overlay runs its own drawing, so the batch holding layers 1 and 2
                    // is ended first. This places bloom behind the play layer.
                    _spriteBatch.End(); // End Layer 2 batch
                    _lightingRenderer.RenderBloomOverlay(_spriteBatch, bloomTiles, _tilemapRenderer, _bloomEffect, currentRoom);
                    // A new default batch carries on with layers 3 and 4.
                    _spriteBatch.Begin(samplerState: SamplerState.PointClamp); // Begin Layer 3 batch
                }
                
                // Layer 3, then layer 4, gives the foreground above the player.
                _spriteBatch.Draw(_layerRenderer.GetLayer(3), Vector2.Zero, Color.White);
                // The foreground layer is drawn on top of the play layer.
                _spriteBatch.Draw(_layerRenderer.GetLayer(4), Vector2.Zero, Color.White); // Layer 4 drawn above player

                // Fast debug overlay: rasterize collision grid into a Texture2D and draw once (red, pulsing)
                if (_collisionDebugEnabled && _pixel != null)
                {
                    // The debug texture covers the room's pixel size and is drawn at the origin
                    // over the composited scene.
                    int w = currentRoom.PixelWidth;
                    int h = currentRoom.PixelHeight;
                    // The buffer and texture are rebuilt only when the pixel count changes.
                    // Otherwise they are reused from frame to frame.
                    int needed = w * h;
                    if (_collisionDebugPixelBuffer.Length != needed)
                    {
                        // The old texture is disposed before a new one of the new size replaces
                        // it.
                        _collisionDebugTexture?.Dispose();
                        _collisionDebugTexture = new Texture2D(GraphicsDevice, w, h);
                        _collisionDebugPixelBuffer = new Color[needed];
                        _collisionDebugTextureWidth = w;
                        _collisionDebugTextureHeight = h;
                    }
                    // The room writes its collision cells into the buffer, which is then uploaded
                    // to the texture each frame.
                    currentRoom.FillCollisionDebugPixels(_collisionDebugPixelBuffer);
                    if (_collisionDebugTexture != null)
                    {
                        _collisionDebugTexture.SetData(_collisionDebugPixelBuffer);
                        double t = gameTime.TotalGameTime.TotalSeconds;
                        // The pulse is 0.5 + 0.5·sin(4t), which runs from 0 to 1 once every 2π/4 ≈
                        // 1.57 s. At t = 0 the alpha is 127.
                        float pulse = 0.5f + 0.5f * (float)Math.Sin(t * 4.0);
                        byte alphaByte = (byte)(255f * pulse);
                        // The red tint multiplies the texture's colours, so only its red channel
                        // shows, with the pulsing alpha.
                        var debugTint = new Color((byte)255, (byte)0, (byte)0, alphaByte);
                        _spriteBatch.Draw(_collisionDebugTexture, Vector2.Zero, debugTint);
                    }

                    // Moving platform overlays: pulsing red rects for all platform colliders
                    if (_movingPlatformManager != null && _world != null)
                    {
                        // The same pulse formula as the collision grid, so platforms and grid
                        // pulse in step.
                        double t2 = gameTime.TotalGameTime.TotalSeconds;
                        float pulse2 = 0.5f + 0.5f * (float)Math.Sin(t2 * 4.0);
                        byte alpha2 = (byte)(255f * pulse2);
                        var platTint = new Color((byte)255, (byte)0, (byte)0, alpha2);
                        // Each collider rectangle for the current room is filled with the
                        // one-pixel texture. The first tuple element is ignored.
                        foreach (var (_, rect) in _movingPlatformManager.GetPlatformColliders(_world.CurrentRoomId))
                        {
                            _spriteBatch.Draw(_pixel, rect, platTint);
                        }
                    }
                }

                // Lighting - use BlendState to draw only lightness
                if (lightTilesForFrame.Count > 0 || bloomTiles.Count > 0)
                {
                    // The default batch is ended so the lighting layer can be drawn with its own
                    // blend state.
                    _spriteBatch.End();
                    
                    // Layer 5 (lighting) - multiplied with the scene
                    var additiveBlendState = _lightingMultiplyBlendState ??= new BlendState
                    {
                        ColorSourceBlend = Blend.DestinationColor,
                        ColorDestinationBlend = Blend.Zero,
                        ColorBlendFunction = BlendFunction.Add,
                        AlphaSourceBlend = Blend.One,
                        AlphaDestinationBlend = Blend.InverseSourceAlpha,
                        AlphaBlendFunction = BlendFunction.Add
                    };
                    // The lighting layer goes over layers 1 to 4 and the debug overlay, but is
                    // drawn before the UI layer so the HUD stays unlit.
                    _spriteBatch.Begin(samplerState: SamplerState.PointClamp, blendState: additiveBlendState);
                    _spriteBatch.Draw(_layerRenderer.GetLayer(5), Vector2.Zero, Color.White);
                    _spriteBatch.End();
                    // Reopens a default batch for the UI layer and everything after it.
                    _spriteBatch.Begin(samplerState: SamplerState.PointClamp);
                }

                // The UI layer sits above the lighting but below weather, fade and the playback
                // dialogue.
                _spriteBatch.Draw(_layerRenderer.GetLayer(6), Vector2.Zero, Color.White); // UI layer

                // Screen-wide weather effects: rain, snow, and heat
                if (_weatherSystem != null && _pixel != null)
                {
                    // Rain, snow and heat are drawn in this order, after the UI, so they cover the
                    // HUD as well.
                    _weatherSystem.DrawRain(_spriteBatch, _pixel);
                    _weatherSystem.DrawSnow(_spriteBatch, _pixel);
                    _weatherSystem.DrawHeat(_spriteBatch, _pixel);
                }

                // Screen fade overlay (fade to/from black)
                float screenFadeTintAlpha = GetScreenFadeAlpha(); // 0 = transparent, 1 = fully black
                // The fade covers only the gameplay rectangle, so letterbox areas outside it are
                // not darkened.
                if (screenFadeTintAlpha > 0f && _pixel != null)
                {
                    _spriteBatch.Draw(_pixel, GameplayRect, Color.Black * screenFadeTintAlpha);
                }

                // Playback dialogue overlay
                if (_roomRecordingSystem.IsShowingPlaybackDialogue)
                {
                    // This runs inside the open default batch, so the overlay is part of the same
                    // final pass.
                    DrawPlaybackDialogueOverlay();
                }

                // Ends the composite batch. The virtual target now holds the finished, unpaused
                // frame.
                _spriteBatch.End();

                // Pause: capture the gameplay area to PNG bytes once.
                if (_stateManager.State == GameState.Paused && _vr.RenderTarget != null && _pendingSaveScreenshot == null)
                {
                    // This captures the scene before the blur and the menu are added, so the save
                    // screenshot shows plain gameplay. It happens only while the pending capture
                    // is null, so once per pause until that field is cleared.
                    _pendingSaveScreenshot = CaptureGameplayAreaToPngBytes();
                }

                // Both pause steps need the virtual render target, since the overlay reads from it
                // and writes back into it.
                bool applyPauseOverlay = _stateManager.State == GameState.Paused &&
                    _vr.RenderTarget != null;
                if (applyPauseOverlay)
                {
                    float overlayAlpha = GetPauseOverlayAlpha();
                    // Near-zero alphas skip the blur or dim pass entirely.
                    if (overlayAlpha > 0.001f)
                    {
                        float time = (float)gameTime.TotalGameTime.TotalSeconds;
                        if (_pauseMenuState != null)
                        {
                            // The ripple tracker is updated from the menu state before the overlay
                            // uses it for this frame.
                            _pauseRippleTracker?.Update(_pauseMenuState, gameTime.TotalGameTime.TotalSeconds);
                        }

                        // The overlay renderer reads and writes the same target, blurring the
                        // finished scene inside the gameplay rectangle. Without it, a flat
                        // fallback colour is drawn over that rectangle instead.
                        if (_pauseOverlayRenderer != null)
                        {
                            // In-place overlay: blur composited scene, draw into same target
                            _pauseOverlayRenderer.Apply(
                                _vr.RenderTarget,
                                _vr.RenderTarget,
                                overlayAlpha,
                                GameplayRect,
                                time,
                                _pauseRippleTracker);
                        }
                        else if (_pixel != null)
                        {
                            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, transformMatrix: null);
                            var bgColor = PauseMenuConstants.PauseOverlayFallbackColor * overlayAlpha;
                            _spriteBatch.Draw(_pixel, GameplayRect, bgColor);
                            _spriteBatch.End();
                        }
                    }

                    if (_pauseMenuView != null && _pauseMenuState != null && _gameOptions != null)
                    {
                        // Load submenu screenshot (slot 0-5): load on demand; null for all others
                        Texture2D? screenshotTex = null;
                        // Slot indices 0 to 5 match the six save slots. When the Load submenu has
                        // an index outside that range, neither branch runs and the texture is
                        // kept.
                        if (_pauseMenuState.Submenu == PauseSubmenuKind.Load &&
                            _pauseMenuState.SubmenuIndex >= 0 && _pauseMenuState.SubmenuIndex < 6)
                        {
                            int slotIndex = _pauseMenuState.SubmenuIndex;
                            // The decoded texture is kept while the same slot stays selected, so
                            // the PNG is decoded once per selection and not on every frame.
                            if (_loadSlotScreenshotSlotIndex != slotIndex)
                            {
                                // The old texture is released and the index reset before the new
                                // slot is looked up.
                                _loadSlotScreenshotTexture?.Dispose();
                                _loadSlotScreenshotTexture = null;
                                _loadSlotScreenshotSlotIndex = -1;
                                // GetSlotInfo keeps slot data cached until the slot file changes,
                                // and logging is switched on here for the selected slot.
                                var slotInfo = SaveLoadService.GetSlotInfo(slotIndex, true);
                                if (slotInfo.Exists && slotInfo.ScreenshotPng != null && slotInfo.ScreenshotPng.Length > 0)
                                {
                                    try
                                    {
                                        using var ms = new MemoryStream(slotInfo.ScreenshotPng);
                                        // The slot index is recorded only after a successful
                                        // decode. If decoding fails, the index stays -1 and the
                                        // texture stays null.
                                        _loadSlotScreenshotTexture = Texture2D.FromStream(GraphicsDevice, ms);
                                        _loadSlotScreenshotSlotIndex = slotIndex;
                                    }
                                    catch { /* leave null on decode failure */ }
                                }
                            }
                            // Null when the slot has no usable screenshot.
                            screenshotTex = _loadSlotScreenshotTexture;
                        }
                        else if (_pauseMenuState.Submenu != PauseSubmenuKind.Load)
                        {
                            // Leaving the Load submenu releases the preview texture, so it is
                            // reloaded the next time Load opens.
                            _loadSlotScreenshotTexture?.Dispose();
                            _loadSlotScreenshotTexture = null;
                            _loadSlotScreenshotSlotIndex = -1;
                        }

                        SaveLoadService.SlotInfo[]? slotInfos = null;
                        // Slot info is only needed by the Save and Load submenus. For them, all
                        // six slots are queried every frame, which the per-slot cache in
                        // SaveLoadService keeps cheap.
                        if (_pauseMenuState.Submenu == PauseSubmenuKind.Save || _pauseMenuState.Submenu == PauseSubmenuKind.Load)
                        {
                            slotInfos = new SaveLoadService.SlotInfo[6];
                            for (int i = 0; i < slotInfos.Length; i++)
                                slotInfos[i] = SaveLoadService.GetSlotInfo(i, logInfo: false);
                        }

                        // Clip submenu content to game area so it never draws over horizontal letterbox bars.
                        // Uses GraphicsDevice.ScissorRectangle + _uiScissorRasterizer.
                        var prevScissor = GraphicsDevice.ScissorRectangle;
                        // The previous scissor rectangle is restored after the menu draw, so later
                        // passes are not clipped.
                        GraphicsDevice.ScissorRectangle = GameplayRect;
                        _spriteBatch.Begin(
                            SpriteSortMode.Deferred,
                            BlendState.AlphaBlend,
                            SamplerState.PointClamp,
                            depthStencilState: null,
                            rasterizerState: _uiScissorRasterizer,
                            effect: null,
                            transformMatrix: null);
                        // The menu view gets the preview texture and slot infos (either may be
                        // null), the one-pixel texture and the scissor rasterizer.
                        _pauseMenuView.Draw(_spriteBatch, _pauseMenuState, _gameOptions, gameTime.TotalGameTime.TotalSeconds, screenshotTex, slotInfos, _pixel, _uiScissorRasterizer);
                        _spriteBatch.End();
                        GraphicsDevice.ScissorRectangle = prevScissor;
                    }
                }
            }

            // Playback dialogue must still show when the world draw path is skipped
            if (_roomRecordingSystem.IsShowingPlaybackDialogue)
            {
                // This repeats the world-path condition. When the world path did not run, no batch
                // is open, so the overlay gets its own batch.
                bool worldDraw = _world != null && _tilemapRenderer != null && _player != null;
                if (!worldDraw)
                {
                    _spriteBatch.Begin(samplerState: SamplerState.PointClamp);
                    DrawPlaybackDialogueOverlay();
                    _spriteBatch.End();
                }
            }

            // Resolve VR to window using the shared post-process pass.
            if (_postProcessRenderer != null && _vr.RenderTarget != null)
            {
                // Post-processing scales the virtual frame to the current backbuffer size and gets
                // the time for time-based effects.
                var pp = GraphicsDevice.PresentationParameters;
                float screenTime = (float)gameTime.TotalGameTime.TotalSeconds;
                _postProcessRenderer.RenderToWindow(
                    _vr.RenderTarget,
                    _vr.VirtualWidth, _vr.VirtualHeight,
                    pp.BackBufferWidth, pp.BackBufferHeight,
                    screenTime);
            }
            else
            {
                // Without a post-process renderer, or without a virtual target, the plain scale to
                // the backbuffer is used.
                _vr.EndToBackbuffer(GraphicsDevice, _spriteBatch);
            }

            // Take screenshot if requested
            if (_takeScreenshot)
            {
                // The screenshot is taken after the frame has been resolved to the window, and the
                // flag is cleared so it is taken only once per request.
                TakeScreenshot();
                _takeScreenshot = false;
            }

            // Called on both the game and loading paths. Only the editor path calls it earlier and
            // returns.
            base.Draw(gameTime);
        }

    }
}
