/*
 * Draws the fixed screen chrome around the play area and converts game state to and from save
 * data. The frame painters read shared animation fields (film-strip offset and extended position,
 * displayed inventory slots, loaded tile sprites), so they must run after those fields are updated
 * for the frame. DrawUIFrame calls DrawInventoryCapacityMask itself, which puts the mask over the
 * top clapper and under the rails. Version text is read from files, reshaped by ApplyDisplayPrefix
 * and drawn in two colours. BuildCurrentGameSaveState records only changeable entity fields per
 * room, and ApplySavedState rebuilds the world from data, lays those fields over it, then rewires
 * every callback and subsystem onto the new world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Audio;
using Selvador.Core;
using Selvador.Data;
using Selvador.DialogueBubbles;
using Selvador.Graphics;
using Selvador.Player;
using Selvador.SaveLoad;
using Selvador.Triggers;
using Selvador.UI;
using Selvador.UI.PauseMenu;
using Selvador.Entities;
using Selvador.World;
using XnaColor = Microsoft.Xna.Framework.Color;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Centres the bar horizontally on the 480-pixel-wide screen with its bottom edge at y=258;
        /// the fill sits one pixel inside the border. Progress is clamped to 0..1 and truncated, so
        /// 0.5 gives half of LoadingBarFillWidth rounded down, and any progress that truncates to
        /// zero width draws the border alone.
        /// </summary>
        private void DrawLoadingBar(SpriteBatch spriteBatch, float alpha)
        {
            int borderX = (480 - LoadingBarBorderWidth) / 2;
            int borderY = 258 - LoadingBarBorderHeight;
            Rectangle borderRect = new Rectangle(borderX, borderY, LoadingBarBorderWidth, LoadingBarBorderHeight);
            int fillX = borderX + 1;
            int fillY = borderY + 1;
            // Clamping keeps an out-of-range progress value from making the fill wider than the
            // border or negative.
            int progressWidth = (int)(LoadingBarFillWidth * MathHelper.Clamp(_loadingBarProgress, 0f, 1f));
            if (progressWidth <= 0)
            {
                XnaColor borderColor = new XnaColor(100, 90, 50);
                spriteBatch.Draw(_pixel, borderRect, borderColor * alpha);
                return;
            }

            Rectangle fillRect = new Rectangle(fillX, fillY, progressWidth, LoadingBarFillHeight);
            XnaColor fillColor = new XnaColor(200, 180, 90);
            XnaColor borderOutlineColor = new XnaColor(100, 90, 50);
            spriteBatch.Draw(_pixel, borderRect, borderOutlineColor * alpha);
            spriteBatch.Draw(_pixel, fillRect, fillColor * alpha);
        }

        /// <summary>
        /// Looks for version.txt next to the executable first, then in the working directory. Any
        /// read failure falls through to the built-in "0.2.0". Every path goes through
        /// ApplyDisplayPrefix, so an empty file still yields something like "1.1.0" rather than a
        /// blank label.
        /// </summary>
        private string GetApplicationVersion()
        {
            try
            {
                string versionPath = Path.Combine(AppContext.BaseDirectory, "version.txt");
                if (File.Exists(versionPath))
                {
                    return ApplyDisplayPrefix(File.ReadAllText(versionPath).Trim());
                }

                string cwdVersionPath = Path.Combine(Directory.GetCurrentDirectory(), "version.txt");
                if (File.Exists(cwdVersionPath))
                {
                    return ApplyDisplayPrefix(File.ReadAllText(cwdVersionPath).Trim());
                }
            }
            catch (Exception)
            {
                // Ignore and use fallback
            }

            return ApplyDisplayPrefix("0.2.0");
        }

        private void DrawVersionString(SpriteBatch spriteBatch, string version, float x, float y, XnaColor bodyColor, float alpha = 1f)
        {
            if (_smallBitmapFont == null || string.IsNullOrEmpty(version))
            {
                return;
            }

            // Splits at the first dot so the leading number gets VersionMajorColor and the rest
            // gets bodyColor. For "1.1.17" that is "1" and ".1.17", with the second part drawn at
            // x plus the measured width of "1". A string with no dot, or one starting with a dot,
            // is drawn whole in the major colour.
            int firstDotIndex = version.IndexOf('.');
            string majorPart = firstDotIndex > 0 ? version.Substring(0, firstDotIndex) : version;
            string remainderPart = firstDotIndex > 0 ? version.Substring(firstDotIndex) : string.Empty;

            _smallBitmapFont.DrawString(spriteBatch, majorPart, x, y, VersionMajorColor * alpha, 0, 0, XnaColor.Black);
            if (remainderPart.Length == 0)
            {
                return;
            }

            int majorWidth = _smallBitmapFont.MeasureText(majorPart, 0, 0).Width;
            _smallBitmapFont.DrawString(spriteBatch, remainderPart, x + majorWidth, y, bodyColor * alpha, 0, 0, XnaColor.Black);
        }

        /// <summary>
        /// Removes a trailing " beta" in any letter case, so "2.5.17 Beta" becomes "2.5.17". The
        /// leading space is part of the match, so "2.5.17beta" is returned unchanged.
        /// </summary>
        private static string StripBetaSuffix(string versionText)
        {
            const string betaSuffix = " beta";
            if (versionText.EndsWith(betaSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return versionText[..^betaSuffix.Length].TrimEnd();
            }

            return versionText;
        }

        private string ApplyDisplayPrefix(string versionText)
        {
            versionText = StripBetaSuffix(versionText);
            string prefix = GetConfiguredVersionPrefix();
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return versionText;
            }

            // A prefix file containing "3.0" is treated as "3.0." so the joined result keeps a
            // separator.
            if (!prefix.EndsWith("."))
            {
                prefix += ".";
            }

            if (string.IsNullOrWhiteSpace(versionText))
            {
                return $"{prefix}0";
            }

            int firstDotIndex = versionText.IndexOf('.');
            if (firstDotIndex < 0)
            {
                return prefix + versionText;
            }

            int secondDotIndex = versionText.IndexOf('.', firstDotIndex + 1);
            if (secondDotIndex < 0 || secondDotIndex + 1 >= versionText.Length)
            {
                return prefix + versionText;
            }

            string fromTail = versionText[(secondDotIndex + 1)..];
            return prefix + fromTail;
        }

        /// <summary>
        /// Uses the same lookup order as GetApplicationVersion. A file that exists but is blank
        /// after trimming is skipped, so the working-directory copy or the "1.1." default is used
        /// instead.
        /// </summary>
        private string GetConfiguredVersionPrefix()
        {
            try
            {
                string prefixPath = Path.Combine(AppContext.BaseDirectory, "version-prefix.txt");
                if (File.Exists(prefixPath))
                {
                    string prefixText = File.ReadAllText(prefixPath).Trim();
                    if (!string.IsNullOrWhiteSpace(prefixText))
                    {
                        return prefixText;
                    }
                }

                string cwdPrefixPath = Path.Combine(Directory.GetCurrentDirectory(), "version-prefix.txt");
                if (File.Exists(cwdPrefixPath))
                {
                    string prefixText = File.ReadAllText(cwdPrefixPath).Trim();
                    if (!string.IsNullOrWhiteSpace(prefixText))
                    {
                        return prefixText;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore and use fallback
            }

            return "1.1.";
        }

        /// <summary>
        /// The draw order sets the layering: top clapper, then the capacity mask, then the top rail
        /// at y=53, the black backfill, the left rail, the bottom rail with the black caption area,
        /// the right rail, and the corner caps last so they cover the rail ends. Without the tiles
        /// texture nothing is drawn at all.
        /// </summary>
        private void DrawUIFrame(SpriteBatch spriteBatch)
        {
            if (!_textures.TryGetValue("Textures/tiles", out var tilesTexture))
                return;
            int filmStripOffset = (int)_filmStripAnimationOffset;
            // The extended film strip position is what's actually displayed (animated by DrawInventoryIcons)
            int filmStripStartY = (int)(_filmStripExtendedPosition - filmStripOffset);
            int verticalTileX = 467;

            if (_uiTopClapperTile is { } topClapper)
            {
                var src = new Rectangle(topClapper.X, topClapper.Y, topClapper.Width, topClapper.Height);
                spriteBatch.Draw(tilesTexture, new Vector2(0, 0), src, XnaColor.White);
            }

            DrawInventoryCapacityMask(spriteBatch);

            // Full width (0-479) horizontal tiling at Y=53
            if (_uiFilmStripHorizontalTile is { } hTile)
            {
                int tileWidth = hTile.Width;
                int tileHeight = hTile.Height;
                var src = new Rectangle(hTile.X, hTile.Y, tileWidth, tileHeight);
                for (int x = 0; x < 480; x += tileWidth)
                {
                    spriteBatch.Draw(tilesTexture, new Vector2(x, 53), src, XnaColor.White);
                }
            }

            // Black background fill when film strip is fully extended/animating to kill garbage
            if (_pixel != null && (_filmStripAnimating || _filmStripAnimationOffset > 0f || (_presenterSystem?.IsActive ?? false)))
            {
                // Fill gap between top rail and strip base
                int bgBottomY = filmStripStartY - GameplayRect.Y;
                if (bgBottomY > 0)
                {
                    var rail = new Rectangle(GameplayRect.X, GameplayRect.Y, GameplayRect.Width, bgBottomY);
                    spriteBatch.Draw(_pixel, rail, XnaColor.Black);
                }
            }

            // Left vertical boundary, scrolling with the film strip, down to the film strip base
            if (_uiFilmStripVerticalTile is { } vTile)
            {
                int tileWidth = vTile.Width;
                int tileHeight = vTile.Height;
                int bottomY = filmStripStartY;
                // The left rail scrolls at twice the strip offset, wrapped to one tile. With
                // offset 5 and an 8-pixel tile, 10 % 8 = 2, so the first tile starts at y=52 and
                // loses its top two rows to the clip at 54.
                int filmOffsetDouble = (filmStripOffset * 2) % tileHeight;
                int y = 54 - filmOffsetDouble;
                var src = new Rectangle(vTile.X, vTile.Y, tileWidth, tileHeight);

                // Left boundary
                while (y < bottomY)
                {
                    // Top-limit clip
                    if (y + tileHeight > 54)
                    {
                        int safeTop = Math.Max(y, 54);
                        int clipTop = safeTop - y;
                        // The drawn height is limited both by the part of the tile left after the
                        // top clip and by the distance to the strip base, so the rail never runs
                        // past filmStripStartY.
                        int drawHeight = Math.Min(tileHeight - clipTop, bottomY - safeTop);

                        if (drawHeight > 0)
                        {
                            var crop = new Rectangle(vTile.X, vTile.Y + clipTop, tileWidth, drawHeight);
                            // Drawn at x=-1, one pixel left of the screen edge.
                            spriteBatch.Draw(tilesTexture, new Vector2(-1, safeTop), crop, XnaColor.White);
                        }
                    }
                    y += tileHeight;
                }
            }

            // Wrap-around horizontal tiling at Y=filmStripStartY using modulo offset
            if (_uiFilmStripHorizontalTile is { } hTile2)
            {
                int tileWidth = hTile2.Width;
                int tileHeight = hTile2.Height;
                // The bottom rail scrolls left by the offset wrapped to one tile width. With
                // offset 5 and a 16-pixel tile, the first tile starts at x=-5 and is cropped to
                // its right 11 pixels at x=0, and the last tile is cropped at x=480.
                int modOffset = filmStripOffset % tileWidth;
                int xPos = 0 - modOffset;
                var src = new Rectangle(hTile2.X, hTile2.Y, tileWidth, tileHeight);

                while (xPos < 480)
                {
                    if (xPos + tileWidth > 0)
                    {
                        int safeLeft = Math.Max(xPos, 0);
                        int clipLeft = safeLeft - xPos;
                        int drawWidth = Math.Min(tileWidth - clipLeft, 480 - safeLeft);

                        if (drawWidth > 0)
                        {
                            var crop = new Rectangle(hTile2.X + clipLeft, hTile2.Y, drawWidth, tileHeight);
                            spriteBatch.Draw(tilesTexture, new Vector2(safeLeft, filmStripStartY), crop, XnaColor.White);
                        }
                    }
                    xPos += tileWidth;
                }

                // Solid black fill below the film strip base down to the bottom of the screen
                if (_pixel != null)
                {
                    // Everything from the bottom of the strip base to y=270 is painted black. Once
                    // the base sits at or below that line, the height is not positive and nothing
                    // is drawn.
                    int captionY = filmStripStartY + tileHeight;
                    int captionHeight = 270 - captionY;
                    if (captionHeight > 0)
                    {
                        var fill = new Rectangle(0, captionY, 480, captionHeight);
                        spriteBatch.Draw(_pixel, fill, XnaColor.Black);
                    }
                }
            }

            // Right vertical boundary down to the film strip base
            if (_uiFilmStripVerticalTile is { } rightRailTile)
            {
                // The right rail does not scroll: tiles start at y=54 and only the last one is
                // shortened to end at the strip base. Reassigning src is harmless because that
                // shortened tile is always the final pass of the loop.
                int tileHeight = rightRailTile.Height;
                int drawEndY = filmStripStartY; // Never draw past the strip base
                var src = new Rectangle(rightRailTile.X, rightRailTile.Y, rightRailTile.Width, tileHeight);

                int y = 54;
                while (y < drawEndY)
                {
                    int remainingHeight = Math.Min(tileHeight, drawEndY - y);
                    if (remainingHeight < tileHeight)
                    {
                        src = new Rectangle(rightRailTile.X, rightRailTile.Y, rightRailTile.Width, remainingHeight);
                    }
                    spriteBatch.Draw(tilesTexture, new Vector2(verticalTileX, y), src, XnaColor.White);
                    y += tileHeight;
                }
            }

            // Corner caps: bottom corners follow the film strip base, the top-right corner is fixed
            if (_uiFilmStripBottomLeftCorner is { } bl)
            {
                var src = new Rectangle(bl.X, bl.Y, bl.Width, bl.Height);
                spriteBatch.Draw(tilesTexture, new Vector2(0, filmStripStartY), src, XnaColor.White);
            }

            if (_uiFilmStripBottomRightCorner is { } br)
            {
                var src = new Rectangle(br.X, br.Y, br.Width, br.Height);
                // The bottom-right and top-right caps sit one pixel right of the right rail's
                // column (468). The top-right cap is fixed at y=51 while both bottom caps follow
                // the strip base.
                spriteBatch.Draw(tilesTexture, new Vector2(verticalTileX + 1, filmStripStartY), src, XnaColor.White);
            }

            if (_uiFilmStripTopRightCorner is { } tr)
            {
                var src = new Rectangle(tr.X, tr.Y, tr.Width, tr.Height);
                spriteBatch.Draw(tilesTexture, new Vector2(verticalTileX + 1, 51), src, XnaColor.White);
            }
        }

        /// <summary>
        /// Covers the unused part of the inventory strip. The displayed slot count is clamped to
        /// 1..7 and may be fractional, so the mask slides smoothly while that value animates. Its
        /// right edge is always at x=157. With 4 slots shown, 3 are hidden: (3-1)*20 = 40, so the
        /// mask starts at x=94 and is 63 wide. With 6 shown it starts at x=134 and is 23 wide. With
        /// all 7 shown nothing is drawn.
        /// </summary>
        private void DrawInventoryCapacityMask(SpriteBatch spriteBatch)
        {
            if (_pixel == null)
            {
                return;
            }

            float displayedSlots = MathHelper.Clamp(_inventoryFrameDisplayedSlots, 1f, 7f);
            float hiddenSlots = 7f - displayedSlots;
            if (hiddenSlots <= 0.001f)
            {
                return;
            }

            // Subtracting one slot keeps a single hidden slot at the base 23-pixel width. A
            // fractional value below one slot, such as 0.5, gives -10 and narrows the mask to 13
            // pixels at x=144.
            float hiddenPixels = (hiddenSlots - 1f) * 20f;
            float maskX = 134f - hiddenPixels;
            float maskWidth = 23f + hiddenPixels;
            int drawX = (int)MathF.Round(maskX);
            int drawWidth = (int)MathF.Round(maskWidth);
            if (drawWidth <= 0)
            {
                return;
            }

            // The filmstrip capacity mask (the portion behind/ahead of the current fill point)
            // is a solid white column: white behind the edge, black right at the boundary.
            Rectangle whiteMask = new Rectangle(drawX, 13, drawWidth, 21);
            spriteBatch.Draw(_pixel, whiteMask, XnaColor.White);
            // 19px black boundary line, immediately at the mask edge
            Rectangle blackEdge = new Rectangle(drawX, 14, 1, 19);
            spriteBatch.Draw(_pixel, blackEdge, XnaColor.Black);
        }

        // Draws lives remaining as life tile icons at the right edge of the filmstrip chrome.
        private void DrawLivesDisplay(SpriteBatch spriteBatch, int lives)
        {
            if (!_textures.TryGetValue("Textures/tiles", out Texture2D? tilesTexture)) return;
            string spriteName = _data.CharacterCustomization.LifeTileSpriteName;
            if (!_spriteLookup.TryGetValue(spriteName, out SpriteDefinition? lifeTile)) return;
            int tileW = lifeTile.Width;
            const int spacing = 2;

            const int rightEdge = 412;
            int baseY = OutlinerIndent;

            int maxShown = Math.Min(lives, 10);
            for (int i = 0; i < maxShown; i++)
            {
                int x = rightEdge - i * (tileW + spacing);
                var src = new Rectangle(lifeTile.X, lifeTile.Y, lifeTile.Width, lifeTile.Height);
                spriteBatch.Draw(tilesTexture, new Vector2(x, baseY), src, XnaColor.White);
            }
        }

        /// <summary>
        /// The bar occupies x=368..421 and y=25..32 with a black shadow one pixel wider on every
        /// side. The black border fills the same inner area, so the unfilled part of the bar shows
        /// as black. The fill width is the clamped energy ratio times 52, truncated: 30 of 60
        /// energy gives 26 columns.
        /// </summary>
        private void DrawEnergyBar(SpriteBatch spriteBatch, float energy, float maxEnergy)
        {
            if (_pixel == null)
                return;

            const int barWidth = 52;
            const int barHeight = 6;
            const int shadowThickness = 1;
            int barX = 421 - barWidth - shadowThickness;
            int barY = 25;

            Rectangle shadow = new Rectangle(barX, barY, barWidth + (shadowThickness * 2), barHeight + (shadowThickness * 2));
            spriteBatch.Draw(_pixel, shadow, XnaColor.Black);

            Rectangle border = new Rectangle(barX + shadowThickness, barY + shadowThickness, barWidth, barHeight);
            spriteBatch.Draw(_pixel, border, XnaColor.Black);

            float energyRatio = Math.Clamp(energy / maxEnergy, 0, 1);
            int filledWidth = (int)(barWidth * energyRatio);
            if (filledWidth > 0)
            {
                int fillX = barX + shadowThickness;
                int fillY = barY + shadowThickness;
                // Each column is coloured by its fixed position across the full 52-pixel bar, not
                // across the filled part, so a low bar shows only the red-to-orange end of the
                // gradient.
                for (int i = 0; i < filledWidth; i++)
                {
                    float position = (float)i / (barWidth - 1);
                    XnaColor color = GetEnergyBarGradientColor(position);
                    Rectangle pixel = new Rectangle(fillX + i, fillY, 1, barHeight);
                    spriteBatch.Draw(_pixel, pixel, color);
                }
            }
        }

        /// <summary>
        /// Goes from red at 0 through yellow at 0.5 to green at 1. At 0.25 green is 127, giving
        /// orange. At 0.75 red falls to 127 with green at 255.
        /// </summary>
        private static XnaColor GetEnergyBarGradientColor(float position)
        {
            if (position <= 0.5f)
            {
                float t = position * 2f;
                int greenChannel = (int)(255f * t);
                return new XnaColor(255, greenChannel, 0);
            }
            float t2 = (position - 0.5f) * 2f;
            return new XnaColor((int)(255f * (1f - t2)), 255, 0);
        }

        /// <summary>
        /// Shows the dialogue line of the current playback on a black 454x190 box at (13,67). The
        /// speech-card texture is stretched over the box when loaded. Nothing is drawn when there
        /// is no text, no font or no pixel texture. It draws through the shared _spriteBatch, so it
        /// must be called between that batch's Begin and End.
        /// </summary>
        private void DrawPlaybackDialogueOverlay()
        {
            string text = _roomRecordingSystem.GetCurrentPlaybackDialogueText();
            // The presenter font is preferred and the regular bitmap font is the fallback.
            BitmapFont? font = _presenterBitmapFont ?? _bitmapFont;
            if (string.IsNullOrEmpty(text) || font == null || _pixel == null)
            {
                return;
            }

            Rectangle textBox = new Rectangle(13, 67, 454, 190);
            _spriteBatch.Draw(_pixel, textBox, XnaColor.Black);
            // Overlay speech-card.png (shares all presenter geometry/colors/palette) over the
            // black box; falls back silently to the plain black box.
            if (_textures.TryGetValue("Textures/speech-card", out Texture2D? speechCard))
            {
                _spriteBatch.Draw(speechCard, textBox, XnaColor.White);
            }

            const int presenterHeight = 400;
            byte lineHeight = PaletteScrollStep;
            int textHeight = font.MeasureText(text, presenterHeight, lineHeight).Height;
            // The text is centred vertically by its measured height and horizontally as a
            // 400-pixel span, so textX = 13 + (454 - 400) / 2 = 40.
            int textX = textBox.X + (textBox.Width - presenterHeight) / 2;
            int textY = textBox.Y + (textBox.Height - textHeight) / 2;
            font.DrawString(
                _spriteBatch,
                text,
                textX,
                textY,
                new XnaColor(207, 178, 132),
                presenterHeight,
                lineHeight,
                XnaColor.Black);
        }

        /// <summary>
        /// Each subsystem that is null leaves its snapshot null, and with no world the room id is
        /// 0. Animated entities provide their own snapshot; every other entity stores only its
        /// changeable fields. Rooms with no entities are left out, and ApplySavedState keeps the
        /// freshly built state for any room without a snapshot.
        /// </summary>
        public GameSaveState BuildCurrentGameSaveState()
        {
            var state = new GameSaveState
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
                    var roomSnapshot = new RoomStateSnapshot { RoomId = room.Id, Timestamp = 0f };
                    foreach (var entity in room.Entities)
                    {
                        if (entity is AnimatedEntity animatedEntity)
                        {
                            roomSnapshot.AnimatedEntities.Add(animatedEntity.GetStateSnapshot());
                        }
                        else
                        {
                            roomSnapshot.Entities.Add(new EntityStateSnapshot
                            {
                                EntityId = entity.Id,
                                Position = entity.Position,
                                RoomId = entity.RoomId,
                                // Only frequently-changing fields are saved here.
                                // Template properties are loaded from data.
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

                    // Since every entity produces one snapshot, only rooms with no entities at all
                    // are skipped here.
                    if (roomSnapshot.Entities.Count > 0 || roomSnapshot.AnimatedEntities.Count > 0)
                    {
                        state.RoomSnapshots.Add(roomSnapshot);
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Captures the current gameplay area render target to PNG bytes.
        /// Crops the full render target to GameplayRect to exclude UI chrome.
        /// </summary>
        public byte[]? CaptureGameplayAreaToPngBytes()
        {
            if (_vr?.RenderTarget == null || GraphicsDevice == null)
                return null;

            try
            {
                var renderTarget = _vr.RenderTarget;
                int cropWidth = GameplayRect.Width;
                int cropHeight = GameplayRect.Height;

                // Read the gameplay area from the render target
                var pixelData = new XnaColor[cropWidth * cropHeight];
                renderTarget.GetData(0, GameplayRect, pixelData, 0, pixelData.Length);

                // Convert to PNG
                using var croppedTexture = new Texture2D(GraphicsDevice, cropWidth, cropHeight);
                croppedTexture.SetData(pixelData);

                using var stream = new MemoryStream();
                croppedTexture.SaveAsPng(stream, cropWidth, cropHeight);
                return stream.ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the world from game data and then overlays the saved state, so the order of
        /// steps matters. Flags are restored before WorldBuilder.Build because the builder receives
        /// the flag set. Entities are patched before the inventory restore so its lookup finds
        /// restored items. The trigger system is created before the platform manager and
        /// animated-entity callbacks that fire triggers. OnGameLoad runs last, once everything
        /// exists. A null state leaves the game untouched.
        /// </summary>
        public void ApplySavedState(GameSaveState? state)
        {
            if (state == null)
                return;

            // A save without game data falls back to an empty GameData, and everything built below
            // is built from that.
            _data = state.GameData ?? new GameData();
            _weatherSystem?.UpdateData(_data.Weather);
            _flags?.RestoreSnapshot(state.Flags);

            var (rooms, _, animatedEntities) = WorldBuilder.Build(_data, _textures, _spriteLookupById, _flags);
            _world = new WorldManager(rooms, state.CurrentRoomId);

            if (_inventory != null)
            {
                // The new handler replaces any earlier one and reads _world when it runs, so item
                // moves go to the rebuilt world rather than the one being discarded.
                _inventory.OnItemRoomChanged = (oldRoomId, newRoomId, item) =>
                {
                    _world.TransferEntity(item, oldRoomId, newRoomId);
                };
            }

            foreach (Room room in rooms)
            {
                RoomMapData? roomMap = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
                if (roomMap != null)
                    LoadGroupsForRoom(room, roomMap);
            }

            // Snapshots are matched by room id and then entity id. Rooms or entities that no
            // longer exist in the rebuilt world are skipped, and missing lists are treated as
            // empty.
            foreach (RoomStateSnapshot roomSnapshot in state.RoomSnapshots ?? new List<RoomStateSnapshot>())
            {
                if (!_world.TryGetRoom(roomSnapshot.RoomId, out Room? room))
                    continue;

                foreach (EntityStateSnapshot entitySnapshot in roomSnapshot.Entities ?? new List<EntityStateSnapshot>())
                {
                    // An item carried to another room is found where the rebuild put it and moved back.
                    Entity? entity = room.Entities.FirstOrDefault(e => e.Id == entitySnapshot.EntityId)
                        ?? _world.Rooms.SelectMany(r => r.Entities).OfType<ItemEntity>().FirstOrDefault(e => e.Id == entitySnapshot.EntityId);
                    if (entity == null)
                        continue;
                    if (!room.Entities.Contains(entity))
                        _world.TransferEntity(entity, entity.RoomId, room.Id);

                    // Restore only the state fields (not template properties which come from files)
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

                foreach (AnimatedEntityStateSnapshot animatedSnapshot in roomSnapshot.AnimatedEntities ?? new List<AnimatedEntityStateSnapshot>())
                {
                    AnimatedEntity? entity = room.Entities.OfType<AnimatedEntity>().FirstOrDefault(e => e.Id == animatedSnapshot.EntityId);
                    entity?.RestoreStateSnapshot(animatedSnapshot);
                }
            }

            if (_player != null && state.Player != null)
            {
                _player.RestoreStateSnapshot(state.Player);
                // The player's room is set from the save's top-level room id after the player
                // snapshot, so both agree with the world's current room set below.
                _player.CurrentRoomId = state.CurrentRoomId;
            }

            _world.SetCurrentRoom(state.CurrentRoomId);

            if (_inventory != null && state.Inventory != null)
            {
                // The resolver searches every room of the rebuilt world for an item entity whose
                // id matches exactly, case included, and returns null when none does.
                _inventory.RestoreStateSnapshot(state.Inventory, id =>
                {
                    foreach (Room room in _world.Rooms)
                    {
                        foreach (Entity entity in room.Entities)
                        {
                            if (entity is ItemEntity item && string.Equals(item.Id, id, StringComparison.Ordinal))
                                return item;
                        }
                    }
                    return null;
                });
                // Held items leave the room the rebuild put them in, as a pickup does.
                foreach (ItemEntity held in _inventory.Slots.OfType<ItemEntity>())
                {
                    _world.TransferEntity(held, held.RoomId, -1);
                    held.RoomId = -1;
                }
            }

            _dialogue?.RestoreStateSnapshot(state.Dialogue);
            _bubbleDialogue?.RestoreStateSnapshot(state.BubbleDialogue);
            _roomRecordingSystem?.RestoreRecordingSnapshot(state.Recording);

            // Created anew so its references point at the rebuilt world and the current
            // subsystems.
            _triggerSystem = new TriggerSystem(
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

            Room? currentRoom = _world.CurrentRoom;
            // The old manager is cleared before being replaced. The current room's pixel size
            // seeds the new one, with 454x190 used when there is no current room. Its trigger
            // callback reads _triggerSystem when it runs.
            _movingPlatformManager?.Clear();
            _movingPlatformManager = new MovingPlatformManager(
                _checkpointLookup,
                currentRoom?.PixelWidth ?? 454,
                currentRoom?.PixelHeight ?? 190,
                _data.Settings.MapWidth,
                triggerId => _triggerSystem?.FireTriggerById(triggerId));
            _movingPlatformManager.OnEntityRoomChanged = (oldRoomId, newRoomId, entity) =>
            {
                _world.TransferEntity(entity, oldRoomId, newRoomId);
            };

            // Every animated entity from the build gets room-transfer and travel-arrival
            // callbacks. Those with any solid sprite are also registered as moving platforms.
            foreach (AnimatedEntity animatedEntity in animatedEntities)
            {
                animatedEntity.OnRoomChanged = (oldRoomId, newRoomId) =>
                {
                    _world?.TransferEntity(animatedEntity, oldRoomId, newRoomId);
                };
                animatedEntity.OnTravelArrive = triggerId =>
                {
                    _triggerSystem?.FireTriggerById(triggerId);
                };
                if (animatedEntity.HasAnySolidSprite())
                {
                    _movingPlatformManager.RegisterPlatform(animatedEntity);
                }
            }

            // The last room id is set to the restored room so it matches the world's current room.
            // The layer-1 cache is flagged for rebuilding before the first frame draws the new
            // world.
            _lastRoomId = _world.CurrentRoomId;
            _layer1NeedsCache = true;
            _triggerSystem.OnGameLoad();
            StopEnergyRefill();
        }
    }
}
