/*
 * Renders tilemap tiles with a SpriteBatch in three ways: sprite tiles cut from one shared tileset
 * (with optional colour replacement, rotation, flips and slice-based skew), video tiles whose
 * frames come from an optional playback service, and shape tiles drawn through a
 * TileShapeRenderer. The public draw methods each select a set of tiles by layer group, exact
 * layer or sprite source, and all of them end in DrawTiles. DrawTiles sorts the tiles by layer and
 * then branches on tile kind. Video tiles that have a playlist keep per-tile state between frames.
 * That state moves to the next video when the service's playthrough count for the watched video
 * rises, and callers clear or invalidate it through two public methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.Video;

namespace Selvador.World;

public sealed class TilemapRenderer
{
    /// <summary>
    /// Every sprite source rectangle indexes into this texture. Colour-replaced textures are
    /// compared with it by reference to decide whether a source rectangle must be rebased to the
    /// origin.
    /// </summary>
    private readonly Texture2D _tileset;
    private readonly Texture2D _pixel;
    /// <summary>
    /// Maps a tile's sprite name to its definition. A tile whose name is missing is skipped when
    /// drawn and never matches a source filter.
    /// </summary>
    private readonly Dictionary<string, SpriteDefinition> _spriteLookup;
    private readonly TileShapeRenderer _shapeRenderer;
    /// <summary>
    /// May be null. In that case video tiles draw nothing, because they are also kept out of the
    /// shape branch.
    /// </summary>
    private readonly Selvador.Video.IVideoPlaybackService _videoService;

    /// <summary>
    /// Playlist progress for one video tile. WatchedPath is the video whose completions are
    /// counted. BaselineCount is the service's playthrough count for that video when watching
    /// began, so any higher count means it has finished once more.
    /// </summary>
    private sealed class VideoTileState
    {
        public VideoPlaylistPlayer Player;
        public string WatchedPath = "";
        public int BaselineCount;
        public VideoTileState(VideoPlaylistPlayer player) { Player = player; }
    }

    /// <summary>
    /// Entries are created on the first draw of a video tile with a non-empty playlist. They remain
    /// until ClearVideoTileStates or InvalidateVideoTileState removes them.
    /// </summary>
    private readonly Dictionary<TileInstance, VideoTileState> _videoTileStates = new();

    public TilemapRenderer(Texture2D tileset, Texture2D pixel, Dictionary<string, SpriteDefinition> spriteLookup, Selvador.Video.IVideoPlaybackService videoService = null)
    {
        _tileset = tileset;
        _pixel = pixel;
        _spriteLookup = spriteLookup;
        _shapeRenderer = new TileShapeRenderer(pixel);
        _videoService = videoService;
    }

    /// <summary>
    /// Draws every tile on every layer, with no offset, a white tint, and water and climbable tiles
    /// included.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Tilemap map)
    {
        DrawLayer(spriteBatch, map, null, Vector2.Zero, Color.White, true);
    }

    public void DrawLayer(SpriteBatch spriteBatch, Tilemap map, int? targetLayer)
    {
        DrawLayer(spriteBatch, map, targetLayer, Vector2.Zero, Color.White, true);
    }

    /// <summary>
    /// targetLayer chooses a layer group through GetTilesForLayer; null draws all tiles.
    /// </summary>
    public void DrawLayer(SpriteBatch spriteBatch, Tilemap map, int? targetLayer, Vector2 offset, Color color, bool includeWater, bool includeClimbable = true, bool drawDynamicLightGlyph = false)
    {
        var tilesToDraw = GetTilesForLayer(map, targetLayer);

        DrawTiles(spriteBatch, tilesToDraw, offset, color, includeWater, includeClimbable, drawDynamicLightGlyph);
    }

    /// <summary>withBorder: shape tiles draw their stroke (border) colour as well as their fill.</summary>
    public void DrawTile(SpriteBatch spriteBatch, TileInstance tile, Vector2 offset, Color color, bool includeWater = true, bool includeClimbable = true, bool drawDynamicLightGlyph = false, bool withBorder = true)
    {
        // Wraps the single tile in an array. This is the only entry point that can turn borders
        // off; the other entry points use the default withBorder of true.
        DrawTiles(spriteBatch, new[] { tile }, offset, color, includeWater, includeClimbable, drawDynamicLightGlyph, withBorder);
    }

    public void DrawExactLayer(SpriteBatch spriteBatch, Tilemap map, int exactLayer, Vector2 offset, Color color, bool includeWater, bool includeClimbable = true, bool drawDynamicLightGlyph = false)
    {
        // Matches one layer number exactly, unlike the grouped selection in DrawLayer.
        var tilesToDraw = map.Tiles.Where(t => t.Layer == exactLayer);

        DrawTiles(spriteBatch, tilesToDraw, offset, color, includeWater, includeClimbable, drawDynamicLightGlyph);
    }

    public void DrawExactLayerExcludingSource(SpriteBatch spriteBatch, Tilemap map, int exactLayer, Vector2 offset, Color color, bool includeWater, bool includeClimbable, string excludedSource, bool drawDynamicLightGlyph = false)
    {
        var tilesToDraw = map.Tiles.Where(t => t.Layer == exactLayer);

        // A null or blank excludedSource applies no exclusion.
        if (!string.IsNullOrWhiteSpace(excludedSource))
        {
            // The match is case-insensitive. Non-sprite tiles and tiles with unknown sprite names
            // are always kept.
            tilesToDraw = tilesToDraw.Where(t => !IsSpriteSource(t, excludedSource));
        }

        DrawTiles(spriteBatch, tilesToDraw, offset, color, includeWater, includeClimbable, drawDynamicLightGlyph);
    }

    public void DrawExactLayerClouds(SpriteBatch spriteBatch, Tilemap map, int exactLayer, Vector2 offset, Color color, string cloudSource, bool drawDynamicLightGlyph = false)
    {
        if (string.IsNullOrWhiteSpace(cloudSource))
        {
            return;
        }

        // Only sprite tiles whose definition's Source matches cloudSource pass this filter.
        var tilesToDraw = map.Tiles.Where(t => t.Layer == exactLayer && IsSpriteSource(t, cloudSource));

        // Water and climbable are passed as true. Neither flag can exclude anything here, because
        // every tile that reaches this call is a sprite tile.
        DrawTiles(spriteBatch, tilesToDraw, offset, color, true, true, drawDynamicLightGlyph);
    }

    private IEnumerable<TileInstance> GetTilesForLayer(Tilemap map, int? targetLayer)
    {
        if (!targetLayer.HasValue)
        {
            return map.Tiles;
        }

        // Group mapping: 1 takes layers at or below 0 (negatives included); 2 takes layers 1 to 2;
        // 3 takes layer 3; 4 takes layers from 4 up to but not including 5; 5 takes layer 5; 6 and
        // any other value take nothing. A tile on layer 7 is therefore drawn only by Draw with a
        // null layer or by the exact-layer methods.
        return map.Tiles.Where(tile =>
        {
            var layer = tile.Layer;

            return targetLayer.Value switch
            {
                1 => layer <= 0,
                2 => layer >= 1 && layer <= 2,
                3 => layer == 3,
                4 => layer >= 4 && layer < 5,
                5 => layer == 5,
                6 => false,
                _ => false,
            };
        });
    }

    private void DrawTiles(SpriteBatch spriteBatch, IEnumerable<TileInstance> tilesToDraw, Vector2 offset, Color color, bool includeWater, bool includeClimbable, bool drawDynamicLightGlyph, bool withBorder = true)
    {
        // OrderBy is stable, so tiles on the same layer keep their order from the input and later
        // ones draw over earlier ones. ToList materialises the sequence before any drawing starts.
        foreach (var tile in tilesToDraw.OrderBy(t => t.Layer).ToList())
        {
            if (!includeWater && tile.Kind == TileKind.Water) continue;
            if (!includeClimbable && tile.Kind == TileKind.Climbable) continue;

            // Combines the caller's tint with the tile's hue and tint colour. All three kind
            // branches below use the result.
            var tileLayerColor = Selvador.Graphics.ColorizeHelper.ComposeColor(color, tile.Hue, tile.TintColor);

            if (tile.Kind == TileKind.Sprite)
            {
                // A sprite name missing from the lookup skips the tile without error.
                if (!_spriteLookup.TryGetValue(tile.SpriteName, out var sprite))
                {
                    continue;
                }

                // One tile can produce several destination rectangles. Each is drawn from the same
                // cropped source.
                foreach (var dest in TileRenderUtils.EnumerateTileDestinations(tile, sprite))
                {
                    // Any non-zero skew on either axis sends this destination through the
                    // slice-based DrawSkewedSprite instead of a single Draw call.
                    if (tile.SkewV != 0 || tile.SkewH != 0)
                    {
                        var sourceRect = TileRenderUtils.GetCroppedSourceRect(tile, sprite);
                        var skewTex = Selvador.Graphics.SpriteColorReplaceCache.GetReplacedTexture(_tileset, sourceRect, tile.ColorReplacements) ?? _tileset;
                        var skewSourceRect = ReferenceEquals(skewTex, _tileset) ? sourceRect : new Rectangle(0, 0, sourceRect.Width, sourceRect.Height);
                        DrawSkewedSprite(spriteBatch, skewTex, tile, skewSourceRect, dest, offset, tileLayerColor);
                        continue;
                    }

                    var rotation = MathHelper.ToRadians(tile.RotationDeg);
                    var sourceRect2 = TileRenderUtils.GetCroppedSourceRect(tile, sprite);
                    // GetReplacedTexture can return a separate texture that holds only the cropped
                    // region. In that case the source rectangle is rebased to (0,0) with the same
                    // size. A null return falls back to the tileset and the original rectangle.
                    var tileTexture = Selvador.Graphics.SpriteColorReplaceCache.GetReplacedTexture(_tileset, sourceRect2, tile.ColorReplacements) ?? _tileset;
                    var sourceRect3 = ReferenceEquals(tileTexture, _tileset) ? sourceRect2 : new Rectangle(0, 0, sourceRect2.Width, sourceRect2.Height);
                    // Stretches the source to fill the destination. For example, a 16x16 source in
                    // a 32x48 destination gives a scale of (2, 3).
                    var scale = new Vector2(dest.Width / (float)sourceRect3.Width, dest.Height / (float)sourceRect3.Height);
                    var origin = new Vector2(sourceRect3.Width / 2f, sourceRect3.Height / 2f);
                    Vector2 position;
                    // With a rotation, the destination corner and the pivot are rounded to whole
                    // pixels. The position is the rounded corner plus the rounded origin.
                    if (Math.Abs(rotation) > 0.001f)
                    {
                        var ox = (float)Math.Round(dest.X + offset.X);
                        var oy = (float)Math.Round(dest.Y + offset.Y);
                        var rotOx = (float)Math.Round(origin.X);
                        var rotOy = (float)Math.Round(origin.Y);
                        position = new Vector2(ox + rotOx, oy + rotOy);
                        origin = new Vector2(rotOx, rotOy);
                    }
                    else
                    {
                        // Without a rotation, the sprite is placed at the exact, unrounded centre
                        // of the destination, with its origin at the centre of the source.
                        position = new Vector2(dest.X + dest.Width / 2f + offset.X, dest.Y + dest.Height / 2f + offset.Y);
                    }

                    var effects = SpriteEffects.None;

                    if (tile.FlipH)
                    {
                        effects |= SpriteEffects.FlipHorizontally;
                    }

                    if (tile.FlipV)
                    {
                        effects |= SpriteEffects.FlipVertically;
                    }
                    spriteBatch.Draw(
                        tileTexture,
                        position,
                        sourceRect3,
                        tileLayerColor,
                        rotation,
                        origin,
                        scale,
                        effects,
                        0f
                    );
                }
            }
            
            else if (tile.Kind == TileKind.Video && _videoService != null)
            {
                string videoPath = tile.VideoPath ?? "";
                bool loop = tile.VideoLoop;

                // Only tiles with a non-empty playlist get state. Other video tiles use VideoPath
                // and VideoLoop directly.
                if (tile.VideoPlaylist?.Playlists != null && tile.VideoPlaylist.Playlists.Count > 0)
                {
                    // On first sight, a new player is created, and the baseline is read for the
                    // player's current video so that earlier playthroughs are not counted.
                    if (!_videoTileStates.TryGetValue(tile, out var state))
                    {
                        var player = new VideoPlaylistPlayer(tile.VideoPlaylist);
                        state = new VideoTileState(player)
                        {
                            WatchedPath = player.CurrentVideoPath,
                            BaselineCount = _videoService.GetPlaythroughCount(player.CurrentVideoPath),
                        };
                        _videoTileStates[tile] = state;
                    }

                    // Completion is detected by polling the playthrough count rather than by an
                    // event. The check is skipped once the player has finished or the watched path
                    // is empty.
                    if (!string.IsNullOrEmpty(state.WatchedPath) && !state.Player.IsFinished)
                    {
                        var currentCount = _videoService.GetPlaythroughCount(state.WatchedPath);
                        // For example, with a baseline of 3, a count of 4 means the watched video
                        // finished once since the baseline, so the player advances.
                        if (currentCount > state.BaselineCount)
                        {
                            state.Player.OnVideoFinished();
                            var newPath = state.Player.CurrentVideoPath;
                            // If advancing lands on the same path, the tile keeps watching it and
                            // moves the baseline up to currentCount, so the same completion is not
                            // counted again.
                            if (newPath != state.WatchedPath)
                            {
                                if (!string.IsNullOrEmpty(newPath))
                                {
                                    // Rewinds the newly selected video, so that it plays from its
                                    // start rather than from wherever the service last left it.
                                    _videoService.SeekToStart(newPath);
                                }

                                state.WatchedPath = newPath;
                                // An empty new path stores a baseline of 0. From then on the check
                                // above is skipped, because WatchedPath is empty.
                                state.BaselineCount = string.IsNullOrEmpty(newPath) ? 0 : _videoService.GetPlaythroughCount(newPath);
                            }
                            else
                            {
                                state.BaselineCount = currentCount;
                            }
                        }
                    }

                    videoPath = state.Player.CurrentVideoPath;
                    // The current playlist video loops until the player advances it. Once the
                    // player reports finished, looping stops.
                    loop = !state.Player.IsFinished;
                }

                if (!string.IsNullOrEmpty(videoPath))
                {
                    // Falls back to the thumbnail when no live frame is available or the frame has
                    // been disposed. If both are unusable, the tile draws nothing this frame.
                    var frame = _videoService.GetFrame(videoPath, loop);
                    if (frame == null || frame.IsDisposed)
                    {
                        frame = _videoService.GetThumbnail(videoPath);
                    }

                    if (frame != null && !frame.IsDisposed)
                    {
                        // The size comes from the tile, not from the frame. Each frame is
                        // stretched to fill its destination without keeping the frame's aspect
                        // ratio.
                        var baseSize = TileRenderUtils.GetBaseSize(tile, null);
                        foreach (var dest in TileRenderUtils.EnumerateTileDestinations(tile, baseSize))
                        {
                            // The offset is truncated to whole pixels here, whereas the sprite
                            // branch adds it as a float.
                            var videoDest = new Rectangle(dest.X + (int)offset.X, dest.Y + (int)offset.Y, dest.Width, dest.Height);
                            var rotation = MathHelper.ToRadians(tile.RotationDeg);
                            var origin = new Vector2(frame.Width / 2f, frame.Height / 2f);
                            var position = new Vector2(videoDest.X + videoDest.Width / 2f, videoDest.Y + videoDest.Height / 2f);
                            var scale = new Vector2(videoDest.Width / (float)frame.Width, videoDest.Height / (float)frame.Height);
                            // A null source rectangle draws the whole frame, rotated about the
                            // frame's centre.
                            spriteBatch.Draw(frame, position, null, tileLayerColor, rotation, origin, scale, SpriteEffects.None, 0f);
                        }
                    }
                }
            }
            else if (tile.Kind != TileKind.Video)
            {
                var baseSize = TileRenderUtils.GetBaseSize(tile, null);
                foreach (var dest in TileRenderUtils.EnumerateTileDestinations(tile, baseSize))
                {
                    var tileDest = new Rectangle(dest.X + (int)offset.X, dest.Y + (int)offset.Y, dest.Width, dest.Height);
                    var rotation = MathHelper.ToRadians(tile.RotationDeg);
                    // Multiplies the tile's own fill colour by the composed tint.
                    var fillColor = Selvador.Graphics.ColorizeHelper.Multiply(tile.FillColor, tileLayerColor);
                    // The stroke is null when withBorder is false or the tile has no stroke
                    // colour.
                    var strokeColor = withBorder && tile.StrokeColor.HasValue ? Selvador.Graphics.ColorizeHelper.Multiply(tile.StrokeColor.Value, tileLayerColor) : (Color?)null;

                    // A dynamic light never draws its shape. It shows only the bulb glyph, and
                    // only when the caller asks for it.
                    if (tile.IsDynamicLight)
                    {
                        if (drawDynamicLightGlyph)
                        {
                            DrawDynamicLightIcon(spriteBatch, tileDest, rotation, fillColor);
                        }
                    }
                    else
                    {
                        // Water and climbable tiles draw as plain rectangles. Kinds not listed in
                        // this switch draw nothing.
                        switch (tile.Kind)
                        {
                            case TileKind.Rect:
                                _shapeRenderer.DrawRect(spriteBatch, tileDest, rotation, fillColor, strokeColor);
                                break;
                            case TileKind.Ellipse:
                                _shapeRenderer.DrawEllipse(spriteBatch, tileDest, rotation, fillColor, strokeColor);
                                break;
                            case TileKind.Bezier:
                                _shapeRenderer.DrawBezierShape(spriteBatch, tile, tileDest, rotation, fillColor, strokeColor);
                                break;
                            case TileKind.Water:
                                _shapeRenderer.DrawRect(spriteBatch, tileDest, rotation, fillColor, strokeColor);
                                break;
                            case TileKind.Climbable:
                                _shapeRenderer.DrawRect(spriteBatch, tileDest, rotation, fillColor, strokeColor);
                                break;
                            case TileKind.Horizon:
                                _shapeRenderer.DrawHorizonShape(spriteBatch, tile, tileDest, rotation, fillColor, strokeColor);
                                break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds a bulb glyph from an ellipse over the top 72% of the bounds (at least 2 pixels) and a
    /// half-width base under it. For 20x20 bounds, the bulb is 14 high (14.4 rounded), and the base
    /// is 6 high, 10 wide and starts 5 pixels in.
    /// </summary>
    private void DrawDynamicLightIcon(SpriteBatch spriteBatch, Rectangle bounds, float rotation, Color fill)
    {
        var bulbHeight = Math.Max(2, (int)MathF.Round(bounds.Height * 0.72f));
        var baseHeight = Math.Max(1, bounds.Height - bulbHeight);

        var bulbRect = new Rectangle(bounds.X, bounds.Y, bounds.Width, bulbHeight);
        var baseRect = new Rectangle(
            bounds.X + Math.Max(0, bounds.Width / 4),
            bounds.Bottom - baseHeight,
            Math.Max(1, bounds.Width / 2),
            baseHeight
        );

        _shapeRenderer.DrawEllipse(spriteBatch, bulbRect, rotation, fill, null);
        // Multiplying the Color by 0.8 scales every channel, alpha included, so the base draws
        // dimmer than the bulb.
        _shapeRenderer.DrawRect(spriteBatch, baseRect, rotation, fill * 0.8f, null);
    }

    public bool TryGetSprite(string spriteName, out SpriteDefinition sprite)
    {
        return _spriteLookup.TryGetValue(spriteName, out sprite);
    }

    public void ClearVideoTileStates()
    {
        _videoTileStates.Clear();
    }

    public void InvalidateVideoTileState(TileInstance tile)
    {
        // The next draw of this tile builds a new player and reads a new baseline from the service
        // at that moment.
        _videoTileStates.Remove(tile);
    }

    /// <summary>
    /// True only for a sprite tile whose definition has a non-blank Source equal to the given
    /// source, ignoring case.
    /// </summary>
    private bool IsSpriteSource(TileInstance tile, string source)
    {
        if (tile.Kind != TileKind.Sprite)
        {
            return false;
        }

        if (!_spriteLookup.TryGetValue(tile.SpriteName, out var sprite))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(sprite.Source))
        {
            return false;
        }

        return string.Equals(sprite.Source, source, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Skews a sprite by drawing separate slices: one per source column for vertical skew, one per
    /// row for horizontal skew, or one per pixel when both axes are skewed. The both-axis case
    /// costs width times height draw calls. Every slice shares one position, rotation and scale.
    /// Each slice's origin is shifted so that the slice lands displaced from the sprite's centre by
    /// its skew offset.
    /// </summary>
    private void DrawSkewedSprite(SpriteBatch spriteBatch, Texture2D texture, TileInstance tile, Rectangle sourceRect, Rectangle dest, Vector2 offset, Color color)
    {
        int width = sourceRect.Width;
        int height = sourceRect.Height;
        // An empty source rectangle draws nothing and avoids dividing by zero in the scale.
        if (width <= 0 || height <= 0) return;

        float scaleX = dest.Width / (float)width;
        float scaleY = dest.Height / (float)height;

        float rotation = MathHelper.ToRadians(tile.RotationDeg);
        Vector2 origin = new Vector2(width / 2f, height / 2f);
        Vector2 position;
        // Uses the same pixel rounding for the rotation pivot as the unskewed path in DrawTiles.
        if (Math.Abs(rotation) > 0.001f)
        {
            var ox = (float)Math.Round(dest.X + offset.X);
            var oy = (float)Math.Round(dest.Y + offset.Y);
            var rotOx = (float)Math.Round(origin.X);
            var rotOy = (float)Math.Round(origin.Y);
            position = new Vector2(ox + rotOx, oy + rotOy);
            origin = new Vector2(rotOx, rotOy);
        }
        else
        {
            position = new Vector2(dest.X + dest.Width / 2f + offset.X, dest.Y + dest.Height / 2f + offset.Y);
        }

        bool isSkewY = tile.SkewV != 0;
        bool isSkewX = tile.SkewH != 0;
        float destWidth = dest.Width;
        float destHeight = dest.Height;

        if (isSkewY && isSkewX)
        {
            // Both-axis skew: Full 2D loop
            for (int cy = 0; cy < height; cy++)
            {
                float destY = cy * scaleY;
                float easedYDest = ApplySkewEasing(destHeight > 1f ? destY / (destHeight - 1f) : 0f, tile.SkewEasing, destY, destHeight - 1f);
                // The skew amount times the destination span times the eased fraction gives a
                // shift in destination pixels. Dividing by scaleX converts that shift into source
                // pixels, because the origin is measured in source units. For example, SkewH 0.5
                // on an 11-pixel-high destination at eased 1 shifts 5 pixels, which is 2.5 source
                // pixels at scaleX 2.
                float hOffset = tile.SkewH * (destHeight - 1) * easedYDest / scaleX;

                for (int cx = 0; cx < width; cx++)
                {
                    float destX = cx * scaleX;
                    float easedXDest = ApplySkewEasing(destWidth > 1f ? destX / (destWidth - 1f) : 0f, tile.SkewEasing, destX, destWidth - 1f);
                    float vOffset = tile.SkewV * (destWidth - 1) * easedXDest / scaleY;
                    float effectiveColX = cx + hOffset;
                    float effectiveRowY = cy + vOffset;
                    
                    int pixelW = 1;
                    int pixelH = 1;

                    float finalX = effectiveColX;
                    float finalY = effectiveRowY;

                    bool flipH = tile.FlipH;
                    bool flipV = tile.FlipV;

                    if (flipH)
                    {
                        // Flips are done by mirroring the slice's position rather than by
                        // SpriteEffects. For a 1-pixel slice, x becomes width - 1 - x.
                        finalX = width - pixelW - finalX;
                    }
                    if (flipV)
                    {
                        finalY = height - pixelH - finalY;
                    }

                    // SpriteBatch places the origin at the shared position. Setting the origin to
                    // the source centre minus the slice's shifted coordinates therefore draws the
                    // slice at its scaled offset from the sprite's centre.
                    Vector2 customOrigin = new Vector2(width / 2f - finalX, height / 2f - finalY);

                    var pixelSource = new Rectangle(sourceRect.X + cx, sourceRect.Y + cy, 1, 1);
                    
                    spriteBatch.Draw(
                        texture,
                        position,
                        pixelSource,
                        color,
                        rotation,
                        customOrigin,
                        new Vector2(scaleX, scaleY),
                        SpriteEffects.None,
                        0f
                    );
                }
            }
        }
        else if (isSkewY)
        {
            // Vertical-column-based skew: for each horizontal column cx, compute vOffset from destX
            for (int cx = 0; cx < width; cx++)
            {
                float destX = cx * scaleX;
                float easedXDest = ApplySkewEasing(destWidth > 1f ? destX / (destWidth - 1f) : 0f, tile.SkewEasing, destX, destWidth - 1f);
                // The vertical shift for this column depends on the column's horizontal position,
                // so columns further along the destination's width move further.
                float vOffset = tile.SkewV * (destWidth - 1) * easedXDest / scaleY;
                
                int drawRowY = 1;
                int pixelH = height;
                
                float effectiveColX = cx;
                float effectiveRowY = vOffset;
                bool flipH = tile.FlipH;
                bool flipV = tile.FlipV;

                if (flipH)
                {
                    // Mirrors the column index across the width, treating the slice as one pixel
                    // wide.
                    effectiveColX = width - drawRowY - effectiveColX;
                }
                if (flipV)
                {
                    // Because the slice covers the full height, this mirrors only the column's
                    // vertical shift, giving -vOffset.
                    effectiveRowY = height - pixelH - effectiveRowY;
                }
                
                Vector2 customOrigin = new Vector2(width / 2f - effectiveColX, height / 2f - effectiveRowY);
                
                var sliceSource = new Rectangle(sourceRect.X + cx, sourceRect.Y, 1, height);
                
                spriteBatch.Draw(
                    texture,
                    position,
                    sliceSource,
                    color,
                    rotation,
                    customOrigin,
                    new Vector2(scaleX, scaleY),
                    SpriteEffects.None,
                    0f
                );
            }
        }
        else
        {
            // Horizontal-row-based skew
            for (int cy = 0; cy < height; cy++)
            {
                float destY = cy * scaleY;
                float easedYDest = ApplySkewEasing(destHeight > 1f ? destY / (destHeight - 1f) : 0f, tile.SkewEasing, destY, destHeight - 1f);
                // The horizontal shift for this row depends on the row's vertical position,
                // converted to source pixels as in the both-axis case.
                float hOffset = tile.SkewH * (destHeight - 1) * easedYDest / scaleX;
                
                int pixelW = width; // width of source pixel row
                int drawColHeight = 1; // height of slice
                
                float effectiveColX = hOffset;
                float effectiveRowY = cy;
                
                bool flipH = tile.FlipH;
                bool flipV = tile.FlipV;
                
                if (flipH)
                {
                    // Because the slice covers the full width, this mirrors only the row's
                    // horizontal shift, giving -hOffset.
                    effectiveColX = width - pixelW - effectiveColX;
                }
                if (flipV)
                {
                    effectiveRowY = height - drawColHeight - effectiveRowY;
                }
                
                Vector2 customOrigin = new Vector2(width / 2f - effectiveColX, height / 2f - effectiveRowY);
                
                var sliceSource = new Rectangle(sourceRect.X, sourceRect.Y + cy, width, 1);
                
                spriteBatch.Draw(
                    texture,
                    position,
                    sliceSource,
                    color,
                    rotation,
                    customOrigin,
                    new Vector2(scaleX, scaleY),
                    SpriteEffects.None,
                    0f
                );
            }
        }
    }

    /// <summary>
    /// The eased fractions clamp t to 0..1 and all map 0 to 0 and 1 to 1. Logarithmic is log10(1 +
    /// 9t), which rises fastest at the start. EaseIn is t squared, EaseOut mirrors it, and
    /// EaseInOut joins the two at 0.5. The LinearN cases ignore t and quantise destPos instead.
    /// Unlisted values return t unchanged.
    /// </summary>
    private static float ApplySkewEasing(float t, TileSkewEasing easing, float destPos, float span)
    {
        t = Math.Clamp(t, 0f, 1f);
        return easing switch
        {
            TileSkewEasing.Linear2 => ApplyLinearStep(destPos, span, 2f),
            TileSkewEasing.Linear3 => ApplyLinearStep(destPos, span, 3f),
            TileSkewEasing.Linear4 => ApplyLinearStep(destPos, span, 4f),
            TileSkewEasing.Linear5 => ApplyLinearStep(destPos, span, 5f),
            TileSkewEasing.Linear6 => ApplyLinearStep(destPos, span, 6f),
            TileSkewEasing.Linear8 => ApplyLinearStep(destPos, span, 8f),
            TileSkewEasing.Linear10 => ApplyLinearStep(destPos, span, 10f),
            TileSkewEasing.Logarithmic => MathF.Log10(1f + 9f * t),
            TileSkewEasing.EaseIn => t * t,
            TileSkewEasing.EaseOut => 1f - (1f - t) * (1f - t),
            TileSkewEasing.EaseInOut => t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t),
            _ => t
        };
    }

    /// <summary>
    /// Snaps a destination position down to multiples of step and then normalises by span. For
    /// example, destPos 7, span 15 and step 4 give floor(7/4) * 4 / 15, which is about 0.267. A
    /// step below 1 is treated as 1. A span of 0 or less, as with a 1-pixel destination, returns 0.
    /// </summary>
    private static float ApplyLinearStep(float destPos, float span, float step)
    {
        if (span <= 0f)
        {
            return 0f;
        }

        var clampedPos = Math.Clamp(destPos, 0f, span);
        var normalizedStep = Math.Max(1f, step);
        return Math.Clamp(MathF.Floor(clampedPos / normalizedStep) * normalizedStep / span, 0f, 1f);
    }
}
