/*
 * Draws the framed HUD: the pause and loading fades, the loading bar, the film-strip frame and
 * inventory mask, lives, the energy bar and the playback dialogue card. It also builds the version
 * label from optional text files, captures the gameplay area as PNG bytes, and writes or reads a
 * full save state. DrawUIFrame reads the shared film-strip fields `_filmStripAnimationOffset` and
 * `_filmStripExtendedPosition` to place its moving bottom strip and its scrolling side strips.
 * BuildCurrentGameSaveState gathers snapshots from each subsystem and each room. ApplySavedState
 * must rebuild the world from GameData before it lays those snapshots over it, and only then can
 * it rewire the triggers, the platforms and the callbacks.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Selvador.Audio;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.Player;
using Selvador.UI;
using Selvador.UI.PauseMenu;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Maps the pause fade phase and `_pauseFadeElapsedMs` to an overlay alpha from 0 to 1,
        /// using a fixed 100 ms ramp each way. For example, 50 ms into FadingIn gives 0.5, and 25
        /// ms into FadingOut gives 0.75; any phase not listed gives 0.
        /// </summary>
        private float GetPauseOverlayAlpha()
        {
            switch (_pauseFadePhase)
            {
                case PauseFadePhase.FadingIn:
                    float fadeInMs = 100f;
                    if (fadeInMs <= 0f)
                    {
                        return 1f;
                    }

                    // The clamp holds the alpha at 1 if the elapsed time runs past the ramp before
                    // the phase changes.
                    return System.Math.Clamp(_pauseFadeElapsedMs / fadeInMs, 0f, 1f);
                case PauseFadePhase.FadingOut:
                    float fadeOutMs = 100f;
                    if (fadeOutMs <= 0f)
                    {
                        return 0f;
                    }

                    // This is the reverse of the fade-in ramp; the clamp stops at 0 once the
                    // elapsed time passes 100 ms.
                    return System.Math.Clamp(1f - (_pauseFadeElapsedMs / fadeOutMs), 0f, 1f);
                case PauseFadePhase.Full:
                    return 1f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Uses two stages, chosen by whether `_loadingJingleEndedAt` has a value. Before the
        /// jingle ends, the card fades in over 0.5 s of `_loadingScreenElapsed`, so 0.25 gives 0.5.
        /// After it ends, the card holds at 1 for 0.5 s of totalTime and then fades out linearly to
        /// 0 by 1 s. totalTime must be on the same clock as the stored end time.
        /// </summary>
        private float GetLoadingScreenAlpha(double totalTime)
        {
            // Let the title screen establish its own backdrop before the black loading card appears.
            if (!_loadingJingleEndedAt.HasValue)
            {
                if (_loadingScreenElapsed <= 0f)
                {
                    return 0f;
                }

                if (_loadingScreenElapsed < 0.5f)
                {
                    return (float)(_loadingScreenElapsed / 0.5f);
                }

                return 1f;
            }

            // Fade the loading card from the same backdrop into the gameplay screen once the jingle ends.

            double fadeOutElapsed = totalTime - _loadingJingleEndedAt.Value;
            // If the jingle ended a full second or more ago, the card is gone.
            if (fadeOutElapsed >= 1d)
            {
                return 0f;
            }

            if (fadeOutElapsed >= 0.5d)
            {
                // This is the linear fade over the second half second, for example 0.75 s after
                // the end gives (1 - 0.75) / 0.5 = 0.5.
                return (float)((1d - fadeOutElapsed) / 0.5d);
            }

            return 1f;
        }

        /// <summary>
        /// Centres the border on the 480-pixel-wide frame with its bottom edge at y=258, and insets
        /// the fill by 1 px at the top-left. The fill width is `LoadingBarFillWidth` scaled by the
        /// clamped progress. The border is drawn first so that the fill sits on top of it, and with
        /// no fill only the border is drawn.
        /// </summary>
        private void DrawLoadingBar(SpriteBatch spriteBatch, float alpha)
        {
            int fillX = (480 - LoadingBarBorderWidth) / 2;
            int fillY = 258 - LoadingBarBorderHeight;

            Rectangle border = new Rectangle(fillX, fillY, LoadingBarBorderWidth, LoadingBarBorderHeight);

            int loadingBarX = fillX + 1;
            int loadingBarY = fillY + 1;
            // The cast truncates, so a fill width of 100 at a progress of 0.499 gives 49 pixels,
            // and progress outside 0 to 1 is clamped first.
            int fillPixelWidth = (int)(LoadingBarFillWidth * MathHelper.Clamp(_loadingBarProgress, 0f, 1f));

            if (fillPixelWidth > 0)
            {
                Rectangle fill = new Rectangle(loadingBarX, loadingBarY, fillPixelWidth, LoadingBarFillHeight);
                Color borderColor = new Color(100, 90, 50);
                Color fillColor = new Color(200, 180, 90);
                spriteBatch.Draw(_pixel, border, borderColor * alpha);
                spriteBatch.Draw(_pixel, fill, fillColor * alpha);
            }
            else
            {
                Color borderColor = new Color(100, 90, 50);
                spriteBatch.Draw(_pixel, border, borderColor * alpha);
            }
        }

        /// <summary>
        /// Looks for version.txt next to the assembly first and then in the working directory; the
        /// first file found wins, and its trimmed text goes through ApplyDisplayPrefix. Any
        /// exception while probing or reading, and the case of no file at all, both fall through to
        /// the built-in default, which is also prefixed.
        /// </summary>
        private string GetApplicationVersion()
        {
            try
            {
                string assemblyDirVersionPath = Path.Combine(AppContext.BaseDirectory, "version.txt");
                if (File.Exists(assemblyDirVersionPath))
                {
                    return ApplyDisplayPrefix(File.ReadAllText(assemblyDirVersionPath).Trim());
                }

                string currentDirVersionPath = Path.Combine(Directory.GetCurrentDirectory(), "version.txt");
                if (File.Exists(currentDirVersionPath))
                {
                    return ApplyDisplayPrefix(File.ReadAllText(currentDirVersionPath).Trim());
                }
            }
            catch
            {
                // fall back to default version string
            }

            return ApplyDisplayPrefix("0.2.0 beta");
        }

        /// <summary>
        /// Replaces the first two dot-separated parts of versionText with the configured prefix. A
        /// trailing dot is added to the prefix when it lacks one, so "1" becomes "1.". For example,
        /// the prefix "0.5." and the text "0.2.0 beta" find the second dot at index 3, keep "0
        /// beta", and return "0.5.0 beta".
        /// </summary>
        private string ApplyDisplayPrefix(string versionText)
        {
            string prefix = GetConfiguredVersionPrefix();
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return versionText;
            }

            if (!prefix.EndsWith("."))
            {
                prefix += ".";
            }

            if (string.IsNullOrWhiteSpace(versionText))
            {
                // Empty or blank version text falls back to "0 beta" after the prefix.
                return prefix + "0 beta";
            }

            int firstDot = versionText.IndexOf('.');
            if (firstDot < 0)
            {
                // Text with no dot, such as "7", is appended whole and gives "0.5.7".
                return prefix + versionText;
            }

            int secondDot = versionText.IndexOf('.', firstDot + 1);
            if (secondDot < 0 || secondDot + 1 >= versionText.Length)
            {
                return prefix + versionText;
            }

            string suffix = versionText.Substring(secondDot + 1);
            return prefix + suffix;
        }

        /// <summary>
        /// Reads the prefix from version-prefix.txt, first next to the assembly and then in the
        /// working directory, and trims it. A blank file is skipped and the search goes on. An
        /// exception, or finding nothing, gives "0.5.".
        /// </summary>
        private string GetConfiguredVersionPrefix()
        {
            try
            {
                string assemblyDirPath = Path.Combine(AppContext.BaseDirectory, "version-prefix.txt");
                if (File.Exists(assemblyDirPath))
                {
                    string value = File.ReadAllText(assemblyDirPath).Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }

                string currentDirPath = Path.Combine(Directory.GetCurrentDirectory(), "version-prefix.txt");
                if (File.Exists(currentDirPath))
                {
                    string value = File.ReadAllText(currentDirPath).Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
                // ignore missing prefix file
            }

            return "0.5.";
        }

        // Build the fixed UI frame (clapper + film strip) from the UI-TILES tilemap
        private void DrawUIFrame(SpriteBatch spriteBatch)
        {
            // Without the tiles texture nothing is drawn, not even the inventory mask. After that,
            // the draw order is: clapper, mask, top strip, black fill over the gameplay area, left
            // strip, bottom strip with black below it, right strip, and corners. Later draws cover
            // earlier ones, so the corners sit over the ends of the strips.
            if (!_textures.TryGetValue("Textures/tiles", out var uiTex)) return;

            // Compute animated and extended offsets
            int animOffset = (int)_filmStripAnimationOffset;
            // The bottom strip's y is the extended position minus the animation offset, so the
            // strip rises as the offset grows. For example, an extended position of 250 and an
            // offset of 30 put it at y=220.
            int filmStripExtendedOffset = (int)(_filmStripExtendedPosition - animOffset);

            int filmStripYPosition = 53;
            int rightStripX = 467;

            // Top-left clapper notch
            if (_uiTopClapperTile != null)
            {
                var tile = new Rectangle(_uiTopClapperTile.X, _uiTopClapperTile.Y, _uiTopClapperTile.Width, _uiTopClapperTile.Height);
                spriteBatch.Draw(uiTex, new Vector2(0, 0), tile, Color.White);
            }

            // Inventory slot highlight mask (animated during transitions)
            DrawInventoryCapacityMask(spriteBatch);

            // Top strip: tiled across at a fixed position
            if (_uiFilmStripHorizontalTile != null)
            {
                int tileW = _uiFilmStripHorizontalTile.Width;
                int tileH = _uiFilmStripHorizontalTile.Height;
                var tile = new Rectangle(_uiFilmStripHorizontalTile.X, _uiFilmStripHorizontalTile.Y, tileW, tileH);
                
                // Draw normal top strip
                for (int x = 0; x < 480; x += tileW)
                {
                    spriteBatch.Draw(uiTex, new Vector2(x, filmStripYPosition), tile, Color.White);
                }
            }

            // Draw black pixels from the top of the gameplay area down to the extended film strip
            if (_pixel != null)
            {
                // The black fill covers the gameplay area from its top down to the bottom strip,
                // and only while the strip is moving, is offset, or the presenter is active. A
                // height of zero or less draws nothing.
                if (_filmStripAnimating || _filmStripAnimationOffset > 0f || (_presenterSystem?.IsActive ?? false))
                {
                    int blackPixelHeight = filmStripExtendedOffset - GameplayRect.Y;
                    
                    if (blackPixelHeight > 0)
                    {
                        var blackRect = new Rectangle(GameplayRect.X, GameplayRect.Y, GameplayRect.Width, blackPixelHeight);
                        spriteBatch.Draw(_pixel, blackRect, Color.Black);
                    }
                }
            }

            // Left side strip: interleaved tiles from y=54 down to the extended strip position
            if (_uiFilmStripVerticalTile != null)
            {
                int tileW = _uiFilmStripVerticalTile.Width;
                int tileH = _uiFilmStripVerticalTile.Height;
                
                // Interleaving offset based on animation offset (2x speed for upward movement)
                int interleaveOffset = ((int)_filmStripAnimationOffset * 2) % tileH;
                
                int downwardDrawStart = 54;
                int downwardDrawEnd = filmStripExtendedOffset;
                
                // First tile starts above y=54 by the interleave offset
                int downwardTileStart = downwardDrawStart - interleaveOffset;
                
                for (int y = downwardTileStart; y < downwardDrawEnd; y += tileH)
                {
                    // Check if this tile reaches below the top of the strip
                    if (y + tileH > downwardDrawStart)
                    {
                        // Each tile is clipped to the band from y=54 to the bottom strip. With a
                        // tile at y=52 and a height of 8, the visible part starts at 54, the
                        // source is cropped by 2 from its top, and 6 rows are drawn; the last tile
                        // is shortened at the bottom edge in the same way.
                        int visibleStart = Math.Max(y, downwardDrawStart);
                        int cropOffset = visibleStart - y;
                        int visibleHeight = Math.Min(tileH - cropOffset, downwardDrawEnd - visibleStart);
                        
                        if (visibleHeight > 0)
                        {
                            var croppedTile = new Rectangle(
                                _uiFilmStripVerticalTile.X, 
                                _uiFilmStripVerticalTile.Y + cropOffset,
                                tileW, 
                                visibleHeight);
                            // The left strip is drawn at x=-1, one pixel past the left screen
                            // edge.
                            spriteBatch.Draw(uiTex, new Vector2(-1, visibleStart), croppedTile, Color.White);
                        }
                    }
                }
            }

            // Bottom strip: tiled horizontally across, positioned at the extended strip position
            if (_uiFilmStripHorizontalTile != null)
            {
                int tileW = _uiFilmStripHorizontalTile.Width;
                int tileH = _uiFilmStripHorizontalTile.Height;
                
                // Tiled horizontal strip with interleaving
                int interleaveOffset = ((int)_filmStripAnimationOffset) % tileW;
                int tileStartX = -interleaveOffset;
                var tile = new Rectangle(_uiFilmStripHorizontalTile.X, _uiFilmStripHorizontalTile.Y, tileW, tileH);
                
                for (int x = tileStartX; x < 480; x += tileW)
                {
                    // Check if this tile needs cropping at screen edges
                    if (x + tileW > 0 && x < 480)
                    {
                        int cropX = Math.Max(x, 0);
                        int cropOffset = cropX - x;
                        int visibleWidth = Math.Min(tileW - cropOffset, 480 - cropX);
                        
                        if (visibleWidth > 0)
                        {
                            var croppedTile = new Rectangle(
                                _uiFilmStripHorizontalTile.X + cropOffset, 
                                _uiFilmStripHorizontalTile.Y, 
                                visibleWidth, 
                                tileH);
                            spriteBatch.Draw(uiTex, new Vector2(cropX, filmStripExtendedOffset), croppedTile, Color.White);
                        }
                    }
                }

                // Draw black pixel fill below extended bottom film strip to bottom of screen
                if (_pixel != null)
                {
                    // Fills from the bottom of the bottom strip down to y=270, so nothing behind
                    // shows below the strip while it is raised.
                    int bottomY = filmStripExtendedOffset + tileH;
                    int blackPixelHeight = 270 - bottomY;
                    
                    if (blackPixelHeight > 0)
                    {
                        var belowStripRect = new Rectangle(0, bottomY, 480, blackPixelHeight);
                        spriteBatch.Draw(_pixel, belowStripRect, Color.Black);
                    }
                }
            }

            // Right side strip: tiles from y=54 down to the extended strip position
            if (_uiFilmStripVerticalTile != null)
            {
                int tileW = _uiFilmStripVerticalTile.Width;
                int tileH = _uiFilmStripVerticalTile.Height;
                int rightStripTop = 54;
                int rightStripBottom = filmStripExtendedOffset;
                var rightTile = new Rectangle(_uiFilmStripVerticalTile.X, _uiFilmStripVerticalTile.Y, tileW, tileH);
                
                // The right strip does not scroll: full tiles start at y=54, and only the last one
                // is cut from the top of the source rows to end at the bottom strip.
                for (int y = rightStripTop; y < rightStripBottom; y += tileH)
                {
                    int drawHeight = Math.Min(tileH, rightStripBottom - y);
                    
                    if (drawHeight < tileH)
                    {
                        // Last partial tile
                        var croppedTile = new Rectangle(_uiFilmStripVerticalTile.X, _uiFilmStripVerticalTile.Y, tileW, drawHeight);
                        spriteBatch.Draw(uiTex, new Vector2(rightStripX, y), croppedTile, Color.White);
                    }
                    else
                    {
                        spriteBatch.Draw(uiTex, new Vector2(rightStripX, y), rightTile, Color.White);
                    }
                }
            }

            // Corners: Only bottom left, bottom right, and top right
            if (_uiFilmStripBottomLeftCorner != null)
            {
                var cornerTile = new Rectangle(_uiFilmStripBottomLeftCorner.X, _uiFilmStripBottomLeftCorner.Y, _uiFilmStripBottomLeftCorner.Width, _uiFilmStripBottomLeftCorner.Height);
                // The two bottom corners follow the moving bottom strip, while the top-right
                // corner stays at a fixed place.
                spriteBatch.Draw(uiTex, new Vector2(0, filmStripExtendedOffset), cornerTile, Color.White);
            }
            if (_uiFilmStripBottomRightCorner != null)
            {
                var cornerTile = new Rectangle(_uiFilmStripBottomRightCorner.X, _uiFilmStripBottomRightCorner.Y, _uiFilmStripBottomRightCorner.Width, _uiFilmStripBottomRightCorner.Height);
                spriteBatch.Draw(uiTex, new Vector2(rightStripX + 1, filmStripExtendedOffset), cornerTile, Color.White);
            }
            if (_uiFilmStripTopRightCorner != null)
            {
                var cornerTile = new Rectangle(_uiFilmStripTopRightCorner.X, _uiFilmStripTopRightCorner.Y, _uiFilmStripTopRightCorner.Width, _uiFilmStripTopRightCorner.Height);
                spriteBatch.Draw(uiTex, new Vector2(468, 51), cornerTile, Color.White); // top right corner
            }
        }

        /// <summary>
        /// Whites out the slots past `_inventoryFrameDisplayedSlots`, which is clamped to 1 to 7
        /// and may be fractional so that the mask can animate. The missing count is 7 minus that
        /// value, and at 7 slots nothing is drawn.
        /// </summary>
        private void DrawInventoryCapacityMask(SpriteBatch spriteBatch)
        {
            if (_pixel == null) return;

            float clampedSlots = MathHelper.Clamp(_inventoryFrameDisplayedSlots, 1f, 7f);
            float fractionalMissingAtStart = 7f - clampedSlots;
            if (fractionalMissingAtStart <= 0.001f) return;

            // Keep the inventory frame initially full at 7/7.
            // Every inventory item leaves from the right, exposing the right-most visible slot.
            float maskLeftPixels = 134f - (fractionalMissingAtStart - 1) * 20f;
            float maskWidthPixels = 23f + (fractionalMissingAtStart - 1) * 20f;

            int maskX = (int)MathF.Round(maskLeftPixels);
            int maskW = (int)MathF.Round(maskWidthPixels);
            if (maskW <= 0) return;

            Rectangle maskRect = new Rectangle(maskX, 13, maskW, 21);
            spriteBatch.Draw(_pixel, maskRect, Color.White);

            // Keep a 1px black separator on the left edge of the opening.
            Rectangle topBorder = new Rectangle(maskX, 14, 1, 19);
            spriteBatch.Draw(_pixel, topBorder, Color.Black);
        }

        private void DrawLivesDisplay(SpriteBatch spriteBatch, int lives)
        {
            // Draws nothing if the tiles texture or the life sprite named by the character
            // customization is missing.
            if (!_textures.TryGetValue("Textures/tiles", out var uiTex)) return;

            string lifeTileName = _data.CharacterCustomization.LifeTileSpriteName;
            if (!_spriteLookup.TryGetValue(lifeTileName, out var lifeTile)) return;

            int lifeTileWidth = lifeTile.Width;
            int lifeSpacing = 2; // 2px gap between life sprites
            int rightAlignedX = 412;
            int lifeTileY = 14;

            // At most 10 icons are shown, and zero or negative lives draw none.
            int visibleLives = System.Math.Min(lives, 10);

            for (int i = 0; i < visibleLives; i++)
            {
                // Look at UI-TILES tilemap layer for the life tile sprite
                // Right-align to x=412 and grow leftwards
                int lifeX = rightAlignedX - (i * (lifeTileWidth + lifeSpacing));
                var sourceRect = new Rectangle(lifeTile.X, lifeTile.Y, lifeTile.Width, lifeTile.Height);

                spriteBatch.Draw(uiTex, new Vector2(lifeX, lifeTileY), sourceRect, Color.White);
            }
        }

        /// <summary>
        /// Draws a 54×8 black block with a right edge at x=421, inside which the 52×6 interior
        /// starts at (369, 26). It then draws one 1 px column per filled pixel, each coloured by
        /// its position across the full bar width.
        /// </summary>
        private void DrawEnergyBar(SpriteBatch spriteBatch, float energy, float maxEnergy)
        {
            if (_pixel == null) return;

            // Energy bar dimensions: 54 pixels wide, 8 pixels tall (including outline)
            int barWidth = 52;
            int barHeight = 6;
            int outlineSize = 1;

            // Position: right edge of the outline at x=421
            int startX = 421 - barWidth - outlineSize;
            int startY = 25; // Position in UI outliner at top

            // Draw black outline around the energy bar
            Rectangle outlineBox = new Rectangle(startX, startY, barWidth + (outlineSize * 2), barHeight + (outlineSize * 2));
            spriteBatch.Draw(_pixel, outlineBox, Color.Black);

            // Draw the actual bar interior (black background)
            spriteBatch.Draw(_pixel, new Rectangle(startX + outlineSize, startY + outlineSize, barWidth, barHeight), Color.Black);

            // Calculate fill width based on energy percentage
            float energyPercent = System.Math.Clamp(energy / maxEnergy, 0f, 1f);
            // The energy fraction is clamped and then truncated, so 50 out of 100 fills 26 of the
            // 52 columns.
            int fillWidth = (int)(barWidth * energyPercent);

            if (fillWidth > 0)
            {
                // Draw gradient from left to right
                int fillStartX = startX + outlineSize;
                int fillStartY = startY + outlineSize;

                for (int x = 0; x < fillWidth; x++)
                {
                    // Calculate color position (0.0f = left, 1.0f = right)
                    float colorPosition = (float)x / (float)(barWidth - 1);

                    // Gradient from Green (0.0) to Yellow (0.5) to Red (1.0)
                    Color pixelColor = GetEnergyBarGradientColor(colorPosition);

                    spriteBatch.Draw(_pixel, new Rectangle(fillStartX + x, fillStartY, 1, barHeight), pixelColor);
                }
            }
        }

        /// <summary>
        /// Uses a two-stop linear blend. For example, 0.25 gives t = 0.5 and the colour (127, 255,
        /// 0), and 0.75 gives t = 0.5 and the colour (255, 127, 0).
        /// </summary>
        private static Color GetEnergyBarGradientColor(float position)
        {
            // Gradient stops: Green (0.0) -> Yellow (0.5) -> Red (1.0)
            if (position <= 0.5f)
            {
                // Green to Yellow transition
                float t = position * 2f; // 0 to 1
                return new Color((int)(255 * t), 255, 0);
            }
            else
            {
                // Yellow to Red transition
                float t = (position - 0.5f) * 2f; // 0 to 1
                return new Color(255, (int)(255 * (1f - t)), 0);
            }
        }

        /// <summary>
        /// Draws into `_spriteBatch`, so it must run while that batch is open. It prefers the
        /// presenter font over the base font and skips drawing when there is no dialogue text, no
        /// font, or no pixel texture.
        /// </summary>
        private void DrawPlaybackDialogueOverlay()
        {
            string playbackDialogueText = _roomRecordingSystem.GetCurrentPlaybackDialogueText();
            BitmapFont activeFont = _presenterBitmapFont ?? _bitmapFont;
            if (string.IsNullOrEmpty(playbackDialogueText) || activeFont == null || _pixel == null)
            {
                return;
            }

            Rectangle overlayRect = new Rectangle(13, 67, 454, 190);
            // A black fill goes under the speech-card texture so that the card still has a backing
            // when that texture is not loaded.
            _spriteBatch.Draw(_pixel, overlayRect, Color.Black);

            if (_textures.TryGetValue("Textures/speech-card", out var speechCardTexture))
            {
                _spriteBatch.Draw(speechCardTexture, overlayRect, Color.White);
            }

            byte targetSize = 24;
            int boxWidth = 400;
            var textSize = activeFont.MeasureText(playbackDialogueText, boxWidth, targetSize);
            int textHeight = textSize.Item2;
            // The 400 px wrap box is centred in the 454 px overlay, so x = 13 + 27 = 40. The text
            // is centred vertically by its measured height: 48 px of text gives y = 67 + (190 -
            // 48) / 2 = 138.
            int textX = overlayRect.X + (overlayRect.Width - boxWidth) / 2;
            int textY = overlayRect.Y + (overlayRect.Height - textHeight) / 2;

            activeFont.DrawString(
                _spriteBatch,
                playbackDialogueText,
                textX,
                textY,
                new Color(207, 178, 132),
                boxWidth,
                targetSize,
                Color.Black,
                0
            );
        }

        /// <summary>
        /// A missing subsystem leaves its field null, and with no world the room id is 0. The
        /// current language is passed to both dialogue snapshots. Rooms are then walked one by one:
        /// animated entities write their own snapshots, and other entities record a fixed set of
        /// fields.
        /// </summary>
        public SaveLoad.GameSaveState BuildCurrentGameSaveState()
        {
            var state = new SaveLoad.GameSaveState
            {
                GameData = _data,
                Flags = _flags?.GetSnapshot(),
                Player = _player?.GetStateSnapshot(),
                CurrentRoomId = _world?.CurrentRoomId ?? 0,
                Inventory = _inventory?.GetStateSnapshot(),
                Dialogue = _dialogue?.GetStateSnapshot(_gameOptions?.Language),
                BubbleDialogue = _bubbleDialogue?.GetStateSnapshot(_gameOptions?.Language),
                Recording = _roomRecordingSystem?.GetRecordingSnapshot()
            };

            if (_world != null)
            {
                foreach (var room in _world.Rooms)
                {
                    var roomSnapshot = new Core.RoomStateSnapshot
                    {
                        RoomId = room.Id,
                        Timestamp = 0f
                    };

                    foreach (var entity in room.Entities)
                    {
                        if (entity is AnimatedEntity animEntity)
                        {
                            roomSnapshot.AnimatedEntities.Add(animEntity.GetStateSnapshot());
                        }
                        else
                        {
                            roomSnapshot.Entities.Add(new Core.EntityStateSnapshot
                            {
                                EntityId = entity.Id,
                                Position = entity.Position,
                                RoomId = entity.RoomId,
                                Pickable = entity.Pickable,
                                Droppable = entity.Droppable,
                                InvFlag = entity.InvFlag,
                                Flag = entity.Flag,
                                DialogueStatus = entity.DialogueStatus,
                                TeleportRoom = entity.TeleportRoom,
                                HurtDps = entity.HurtDps
                            });
                        }
                    }

                    // Rooms with no entities are left out, so loading leaves them as WorldBuilder
                    // built them.
                    if (roomSnapshot.Entities.Count > 0 || roomSnapshot.AnimatedEntities.Count > 0)
                    {
                        state.RoomSnapshots.Add(roomSnapshot);
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Reads the GameplayRect region of `_vr`'s RenderTarget into a Color array, copies it into
        /// a temporary texture of the same size, and encodes that texture as PNG into memory.
        /// Without a render target or a device, or on any exception during reading or encoding, it
        /// returns null.
        /// </summary>
        public byte[] CaptureGameplayAreaToPngBytes()
        {
            if (_vr?.RenderTarget == null || GraphicsDevice == null)
            {
                return null;
            }

            try
            {
                RenderTarget2D renderTarget = _vr.RenderTarget;
                int width = GameplayRect.Width;
                int height = GameplayRect.Height;
                Color[] pixels = new Color[width * height];
                // The array holds exactly width × height entries, which matches the rectangle
                // passed to GetData.
                renderTarget.GetData(0, GameplayRect, pixels, 0, pixels.Length);

                using (Texture2D texture = new Texture2D(GraphicsDevice, width, height))
                {
                    texture.SetData(pixels);
                    using (MemoryStream stream = new MemoryStream())
                    {
                        texture.SaveAsPng(stream, width, height);
                        return stream.ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null state changes nothing. Flags are restored before WorldBuilder.Build because the
        /// builder receives `_flags`. The rooms are then rebuilt from scratch, and the saved room
        /// and entity values are laid over them.
        /// </summary>
        public void ApplySavedState(SaveLoad.GameSaveState state)
        {
            if (state == null)
            {
                return;
            }

            _data = state.GameData ?? new GameData();
            _flags?.RestoreSnapshot(state.Flags);
            // animEntities stays in use further down, where its callbacks are rewired and its
            // platforms registered.
            var (loadedRooms, roomEntities, animEntities) = WorldBuilder.Build(_data, _textures, _spriteLookupById, _flags);
            _world = new WorldManager(loadedRooms, state.CurrentRoomId);

            if (_inventory != null)
            {
                // The lambda reads the `_world` field at call time, so it always transfers items
                // within whichever world is current.
                _inventory.OnItemRoomChanged = (oldRoomId, newRoomId, item) => _world.TransferEntity(item, oldRoomId, newRoomId);
            }

            foreach (var room in loadedRooms)
            {
                var mapData = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
                if (mapData != null)
                {
                    LoadGroupsForRoom(room, mapData);
                }
            }

            // Snapshots for rooms not in the rebuilt world are skipped. Entities are matched by Id
            // using the first match, and entities with no snapshot keep the state they were built
            // with.
            foreach (var roomSnapshot in state.RoomSnapshots ?? new List<Core.RoomStateSnapshot>())
            {
                if (!_world.TryGetRoom(roomSnapshot.RoomId, out var room))
                {
                    continue;
                }

                foreach (var entitySnapshot in roomSnapshot.Entities ?? new List<Core.EntityStateSnapshot>())
                {
                    var entity = room.Entities.FirstOrDefault(e => e.Id == entitySnapshot.EntityId);
                    if (entity == null)
                    {
                        continue;
                    }

                    entity.Position = entitySnapshot.Position;
                    entity.RoomId = entitySnapshot.RoomId;
                    entity.Pickable = entitySnapshot.Pickable;
                    entity.Droppable = entitySnapshot.Droppable;
                    entity.InvFlag = entitySnapshot.InvFlag;
                    entity.Flag = entitySnapshot.Flag;
                    entity.DialogueStatus = entitySnapshot.DialogueStatus;
                    entity.TeleportRoom = entitySnapshot.TeleportRoom;
                    entity.HurtDps = entitySnapshot.HurtDps;
                }

                foreach (var animSnapshot in roomSnapshot.AnimatedEntities ?? new List<Core.AnimatedEntityStateSnapshot>())
                {
                    var animEntity = room.Entities.OfType<AnimatedEntity>().FirstOrDefault(e => e.Id == animSnapshot.EntityId);
                    animEntity?.RestoreStateSnapshot(animSnapshot);
                }
            }

            if (_player != null && state.Player != null)
            {
                _player.RestoreStateSnapshot(state.Player);
                _player.CurrentRoomId = state.CurrentRoomId;
            }

            // The inventory restore below looks items up by id with an ordinal search across every
            // room. It must run after the entity values are restored, and an id with no match
            // resolves to null.
            _world.SetCurrentRoom(state.CurrentRoomId);

            if (_inventory != null && state.Inventory != null)
            {
                _inventory.RestoreStateSnapshot(state.Inventory, id =>
                {
                    foreach (var room in _world.Rooms)
                    {
                        foreach (var entity in room.Entities)
                        {
                            if (entity is ItemEntity item && string.Equals(item.Id, id, StringComparison.Ordinal))
                            {
                                return item;
                            }
                        }
                    }

                    return null;
                });
            }

            _dialogue?.RestoreStateSnapshot(state.Dialogue);
            _bubbleDialogue?.RestoreStateSnapshot(state.BubbleDialogue);
            _roomRecordingSystem?.RestoreRecordingSnapshot(state.Recording);

            // The trigger system is rebuilt so that it points at the new world and at the restored
            // subsystems.
            _triggerSystem = new Triggers.TriggerSystem(
                _data.Triggers,
                _world,
                _player,
                _inventory,
                _dialogue,
                _bubbleDialogue,
                _flags,
                _input,
                _soundManager,
                _triggerActionHandler);
            var currentRoom = _world.CurrentRoom;
            // The old platform manager is cleared before it is replaced. The new one takes the
            // current room's pixel size, or 454×190 when there is no current room, and fires
            // triggers through the `_triggerSystem` field.
            _movingPlatformManager?.Clear();
            _movingPlatformManager = new MovingPlatformManager(_checkpointLookup, currentRoom?.PixelWidth ?? 454, currentRoom?.PixelHeight ?? 190, _data.Settings.MapWidth, triggerId => _triggerSystem?.FireTriggerById(triggerId));
            _movingPlatformManager.OnEntityRoomChanged = (oldRoomId, newRoomId, entity) => _world.TransferEntity(entity, oldRoomId, newRoomId);
            foreach (var animatedEntity in animEntities)
            {
                // Each foreach iteration has its own animatedEntity variable, so each callback
                // transfers its own entity. Only entities that have a solid sprite are registered
                // as platforms.
                animatedEntity.OnRoomChanged = (oldRoomId, newRoomId) => _world?.TransferEntity(animatedEntity, oldRoomId, newRoomId);
                animatedEntity.OnTravelArrive = (triggerId) => _triggerSystem?.FireTriggerById(triggerId);

                if (animatedEntity.HasAnySolidSprite())
                {
                    _movingPlatformManager.RegisterPlatform(animatedEntity);
                }
            }

            _lastRoomId = _world.CurrentRoomId;
            _layer1NeedsCache = true;
        }
    }
}
