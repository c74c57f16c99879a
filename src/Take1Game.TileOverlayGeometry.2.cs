/*
 * Handles several map-editor tasks. It routes mouse-wheel scrolling to the info panel or to
 * whichever of its popups sits under the pointer, cycles the editor's selected sprite, and
 * computes world and screen bounds and editing handles for tiles with rotation, repeat and skew.
 * It also hit-tests the mouse against those tiles and builds tile instances from placement data.
 * Picking runs from GetTilesAtPositionForSelection or GetTilesAtPosition into
 * TileSelectionContainsPoint. That call uses either GetTileSelectionBounds (and through it
 * GetTileTiledBounds and GetTileBaseBoundsAt) or, for rotated unskewed sprites, per-instance quads
 * from TryGetRotatedSpriteInstanceCorners tested by PointInConvexQuad. The instance methods read
 * and write the shared editor fields, such as the selection, the scroll offsets and the popup-open
 * flags.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Audio;
using Selvador.Data;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Entities;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Returns true when the wheel event is consumed, and changes only one scroll field: the
        /// first matching popup wins, and the panel body comes last. It returns false outside Map
        /// mode, when nothing is selected, or when the pointer is outside the panel and not over
        /// the dialogue preview. Only the sign of wheelDelta is used: a positive delta scrolls
        /// toward the top by lowering the offset.
        /// </summary>
        private bool TryScrollTileInfoPanel(Point pos, int wheelDelta)
        {
            if (_editorMode != EditorPlacementMode.Map)
                return false;
            if (_selectedTile == null && _selectedItem == null && _selectedAnimatedEntity == null)
                return false;

            // The dialogue preview is tested before the panel rect, so it can scroll even where it
            // lies outside the panel. If the hovered id matches no dialogue, control falls through
            // to the panel checks.
            if (_selectedItem != null)
            {
                var previewRect = GetItemDialoguePreviewRect();
                if (previewRect.Contains(pos) && !string.IsNullOrWhiteSpace(_itemDialogueHoverPreviewId))
                {
                    var previewDialogue = _data.DialogueList.FirstOrDefault(d => string.Equals(d.Id, _itemDialogueHoverPreviewId, StringComparison.OrdinalIgnoreCase));
                    if (previewDialogue != null)
                    {
                        // Each speech entry counts as 40 px, and 32 px of the preview are not
                        // scrollable. Example: 10 entries give 400 px of content; a 232 px preview
                        // leaves a 200 px viewport, so maxScroll is 200, reached in 16 px steps.
                        var previewContentHeight = previewDialogue.Speech.Count * 40;
                        var previewViewportHeight = previewRect.Height - 32;
                        var maxScroll = Math.Max(0, previewContentHeight - previewViewportHeight);
                        _itemDialoguePreviewScroll += wheelDelta > 0 ? -16 : 16;
                        _itemDialoguePreviewScroll = Math.Clamp(_itemDialoguePreviewScroll, 0, maxScroll);
                        return true;
                    }
                }
            }

            var outlinerRect = GetTileInfoPanelRect();
            if (!outlinerRect.Contains(pos))
                return false;

            // Rows are chosen in priority order: tile, then item (only when an entity with the
            // same Id exists), then animated entity. With none of these the list is empty, and
            // only the panel scroll below applies, clamped to zero.
            var layout = BuildTileInfoPanelLayout(outlinerRect);
            var matchingEntity = _selectedItem != null
                ? _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id)
                : null;
            var animData = _selectedAnimatedEntity?.Data;

            var rows = _selectedTile != null
                ? BuildTileInfoRows(_selectedTile)
                : matchingEntity != null && _selectedItem != null
                    ? BuildItemInfoRows(_selectedItem, matchingEntity)
                    : animData != null && _selectedAnimatedEntity != null
                        ? BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animData)
                        : new List<TileInfoRow>();

            // Color replace popup list
            if (_colorReplacePopupOpen)
            {
                // The popup is positioned from the row whose text starts with "Color Replace (";
                // without that row the popup scroll is skipped.
                var replaceSectionIndex = FindRowIndexByPrefix(rows, "Color Replace (");
                if (replaceSectionIndex >= 0)
                {
                    var popupRect = GetColorReplacePopupRect(layout, replaceSectionIndex);
                    var listRect = GetColorReplaceListRect(popupRect);
                    if (listRect.Contains(pos))
                    {
                        var replaceColors = BuildCurrentColorReplaceSourceColors();
                        // The list scrolls in whole entries of 14 px. Max(1) keeps at least one
                        // visible entry on a tiny rect. Example: a 70 px list shows 5 entries, so
                        // 12 colors give maxScroll 7.
                        var visibleCount = Math.Max(1, listRect.Height / 14);
                        var maxScroll = Math.Max(0, replaceColors.Count - visibleCount);
                        _colorReplacePopupScroll += wheelDelta > 0 ? -1 : 1;
                        _colorReplacePopupScroll = Math.Clamp(_colorReplacePopupScroll, 0, maxScroll);
                        return true;
                    }
                }
            }

            // Dialogue dropdown (item dialogue set) scroll
            if (_selectedItem != null && matchingEntity != null)
            {
                // This block and the attached-trigger block after it run only for an item whose
                // entity definition was found, so matchingEntity is non-null inside.
                if (_itemDialogueDropdownOpen)
            {
                TryGetItemInfoRowIndices(
                    rows,
                    out var pickupSetRow,
                    out var talkSetRow,
                    out _,
                    out _,
                    out _);

                var dialogueIds = GetOrderedDialogueIds();
                // One dropdown serves both the pickup and the talk dialogue set, and the flag
                // picks which row it hangs from. Eight entries are visible, so 20 ids give
                // maxScroll 12.
                var activeSetRow = _itemDialogueDropdownForPickup ? pickupSetRow : talkSetRow;
                var dropdownRect = GetItemDialogueDropdownRect(layout, activeSetRow, dialogueIds.Count);
                if (dropdownRect.Contains(pos))
                {
                    var visibleCount = 8;
                    var maxScroll = Math.Max(0, dialogueIds.Count - visibleCount);
                    _itemDialogueDropdownScroll += wheelDelta > 0 ? -1 : 1;
                    _itemDialogueDropdownScroll = Math.Clamp(_itemDialogueDropdownScroll, 0, maxScroll);
                    return true;
                }
            }

            // The item and animated-entity trigger dropdowns share _attachedTriggerDropdownScroll,
            // and _attachedTriggerDropdownForItem decides which owner's AttachedTriggerIds feed
            // the list. A negative section start means the rows have no trigger section, so there
            // is nothing to scroll.
            if (_attachedTriggerDropdownOpen && _attachedTriggerDropdownForItem)
            {
                TryGetTriggerSectionInfo(rows, out var attachedSectionStart, out _, out _);
                if (attachedSectionStart >= 0)
                {
                    var ids = GetAvailableTriggerIdsForAttach(matchingEntity.AttachedTriggerIds);
                    var dropRect = GetAttachedTriggerDropdownRect(layout, attachedSectionStart, ids.Count);
                    if (dropRect.Contains(pos))
                    {
                        var visibleCount = 8;
                        var maxScroll = Math.Max(0, ids.Count - visibleCount);
                        _attachedTriggerDropdownScroll += wheelDelta > 0 ? -1 : 1;
                        _attachedTriggerDropdownScroll = Math.Clamp(_attachedTriggerDropdownScroll, 0, maxScroll);
                        return true;
                    }
                }
            }
            }

            // Same scroll rule as the item branch, but the list is built from the animated
            // entity's data. It is reached only when the dropdown is flagged as not belonging to
            // an item.
            if (_selectedAnimatedEntity != null && _attachedTriggerDropdownOpen && !_attachedTriggerDropdownForItem
                && animData != null)
            {
                TryGetTriggerSectionInfo(rows, out var sectionStart, out _, out _);
                if (sectionStart >= 0)
                {
                    var ids = GetAvailableTriggerIdsForAttach(animData.AttachedTriggerIds);
                    var dropRect = GetAttachedTriggerDropdownRect(layout, sectionStart, ids.Count);
                    if (dropRect.Contains(pos))
                    {
                        var visibleCount = 8;
                        var maxScroll = Math.Max(0, ids.Count - visibleCount);
                        _attachedTriggerDropdownScroll += wheelDelta > 0 ? -1 : 1;
                        _attachedTriggerDropdownScroll = Math.Clamp(_attachedTriggerDropdownScroll, 0, maxScroll);
                        return true;
                    }
                }
            }

            // The scrollable area runs from the first row down to 4 px above the send-back button.
            // Example: 30 rows of 20 px make 600 px; a 400 px viewport gives maxScroll 200.
            // Scrolling up moves 24 px, while scrolling down moves PaletteScrollStep.
            var viewportHeight = layout.SendBackRect.Top - layout.RowsStartY - 4;
            var contentHeight = rows.Count * layout.RowHeight;
            var globalMaxScroll = Math.Max(0, contentHeight - viewportHeight);
            _tileInfoScroll += wheelDelta > 0 ? -24 : PaletteScrollStep;
            _tileInfoScroll = Math.Clamp(_tileInfoScroll, 0, globalMaxScroll);
            return true;
        }

        /// <summary>
        /// Moves the selection through the cycle list and wraps at both ends. Any result below zero
        /// jumps to the last entry and any result past the end jumps to the first, so a delta
        /// larger than one is not wrapped modularly. Example: with 5 entries, index 4 plus 1 gives
        /// 0, and index 0 minus 1 gives 4.
        /// </summary>
        private void CycleSelectedTile(int delta)
        {
            var cycle = GetSpriteCycleList();
            if (cycle.Count == 0)
                return;

            // With no current sprite the first entry is the starting point, and a sprite missing
            // from the cycle list is also treated as index 0.
            var currentIndex = cycle.IndexOf(_editorSelectedSprite ?? cycle[0]);
            if (currentIndex < 0)
                currentIndex = 0;

            currentIndex += delta;
            if (currentIndex < 0)
                currentIndex = cycle.Count - 1;
            if (currentIndex >= cycle.Count)
                currentIndex = 0;

            _editorSelectedSprite = cycle[currentIndex];
            _editorTileTool = EditorTileTool.Sprite;

            var selectedSprite = _editorSelectedSprite;
            // Keeps _editorSelectedIndex in step with the full sprite list. If the sprite is not
            // in _editorSprites, the old index stays.
            var globalIndex = _editorSprites.IndexOf(selectedSprite);
            if (globalIndex >= 0)
                _editorSelectedIndex = globalIndex;
        }

        /// <summary>
        /// Every handle comes out Empty, and the method returns false, when a sprite tile has no
        /// resolved sprite. Each world rect is shifted by drawOffset and converted with origin. The
        /// tiling handle needs both the repeated extent and the base tile, while the other handles
        /// hang off the base tile only.
        /// </summary>
        private bool TryGetTileScreenHandleRects(
            TileInstance tile,
            SpriteDefinition? sprite,
            Vector2 drawOffset,
            Vector2 origin,
            out Rectangle stretchHandle,
            out Rectangle skewHandle,
            out Rectangle tilingHandle,
            out Rectangle rotationHandle,
            out Rectangle flipHHandle,
            out Rectangle flipVHandle)
        {
            stretchHandle = Rectangle.Empty;
            skewHandle = Rectangle.Empty;
            tilingHandle = Rectangle.Empty;
            rotationHandle = Rectangle.Empty;
            flipHHandle = Rectangle.Empty;
            flipVHandle = Rectangle.Empty;

            if (tile.Kind == TileKind.Sprite && sprite == null)
                return false;

            var baseTileWorld = GetTileBaseBounds(tile, sprite);
            var tiledWorld = GetTileTiledBounds(tile, sprite);
            var baseTileScreen = ToScreenRect(OffsetRect(baseTileWorld, drawOffset), origin);
            var tiledScreen = ToScreenRect(OffsetRect(tiledWorld, drawOffset), origin);

            stretchHandle = GetTileStretchHandleRectScreen(baseTileScreen);
            skewHandle = GetTileSkewHandleRectScreen(baseTileScreen);
            tilingHandle = GetTileTilingHandleRectScreen(tiledScreen, baseTileScreen);
            rotationHandle = GetTileRotationHandleRectScreen(baseTileScreen);
            flipHHandle = GetTileFlipHHandleRectScreen(baseTileScreen);
            flipVHandle = GetTileFlipVHandleRectScreen(baseTileScreen);
            return true;
        }

        private static Rectangle GetTileBaseBounds(
            TileInstance tile,
            SpriteDefinition? sprite)
        {
            return GetTileBaseBoundsAt(tile, sprite, tile.X, tile.Y);
        }

        /// <summary>
        /// Rotated sprite AABB at a specific tile origin (same math as <see cref="TileRenderUtils.GetRotatedAABB"/>, without reading <see cref="TileInstance.X"/> for multi-instance skew).
        /// </summary>
        private static Rectangle GetTileBaseBoundsAt(
            TileInstance tile,
            SpriteDefinition? sprite,
            float tileX,
            float tileY)
        {
            // The position is truncated to int. An unrotated tile (under 0.001°) returns this rect
            // as is.
            var size = TileRenderUtils.GetBaseSize(tile, sprite);
            var baseRect = new Rectangle((int)tileX, (int)tileY, size.X, size.Y);

            if (Math.Abs(tile.RotationDeg) < 0.001f)
                return baseRect;

            // For sprites, the draw transform is repeated. The origin is the rounded centre of the
            // cropped source in source pixels, the scale maps the source onto the base size, and
            // the four corners are rotated about that point. The result is the enclosing integer
            // rect, at least 1 px each way. Example: a 16×16 source drawn at 32×32 at (10,10) and
            // rotated 90° has its pivot at (18,18) and local corners at ±16, which gives
            // Rectangle(2,2,32,32).
            if (tile.Kind == TileKind.Sprite && sprite != null)
            {
                var src = TileRenderUtils.GetCroppedSourceRect(tile, sprite);
                if (src.Width > 0 && src.Height > 0)
                {
                    var rotation = MathHelper.ToRadians(tile.RotationDeg);
                    var scaleX = baseRect.Width / (float)src.Width;
                    var scaleY = baseRect.Height / (float)src.Height;
                    var originX = (float)Math.Round(src.Width / 2f);
                    var originY = (float)Math.Round(src.Height / 2f);
                    var drawX = (float)Math.Round(tileX);
                    var drawY = (float)Math.Round(tileY);
                    var position = new Vector2(drawX + originX, drawY + originY);

                    Vector2 TransformCorner(float px, float py)
                    {
                        var local = new Vector2((px - originX) * scaleX, (py - originY) * scaleY);
                        return position + Rotate(local, rotation);
                    }

                    var c0 = TransformCorner(0f, 0f);
                    var c1 = TransformCorner(src.Width, 0f);
                    var c2 = TransformCorner(src.Width, src.Height);
                    var c3 = TransformCorner(0f, src.Height);

                    var minX = MathF.Min(MathF.Min(c0.X, c1.X), MathF.Min(c2.X, c3.X));
                    var minY = MathF.Min(MathF.Min(c0.Y, c1.Y), MathF.Min(c2.Y, c3.Y));
                    var maxX = MathF.Max(MathF.Max(c0.X, c1.X), MathF.Max(c2.X, c3.X));
                    var maxY = MathF.Max(MathF.Max(c0.Y, c1.Y), MathF.Max(c2.Y, c3.Y));
                    var floorX = (int)MathF.Floor(minX);
                    var floorY = (int)MathF.Floor(minY);
                    var w = (int)MathF.Ceiling(maxX) - floorX;
                    var h = (int)MathF.Ceiling(maxY) - floorY;
                    return new Rectangle(floorX, floorY, Math.Max(1, w), Math.Max(1, h));
                }
            }

            // Shape tiles, and sprites with an empty cropped source, fall back to the generic
            // rotated box of the base rect.
            return TileRenderUtils.GetRotatedAABB(baseRect, tile.RotationDeg);
        }

        /// <summary>
        /// Four corners of one rotated+scaled sprite instance in world space (quad), not an AABB.
        /// </summary>
        private static bool TryGetRotatedSpriteInstanceCorners(
            TileInstance tile,
            SpriteDefinition? sprite,
            float tileX,
            float tileY,
            out Vector2 p0,
            out Vector2 p1,
            out Vector2 p2,
            out Vector2 p3)
        {
            // Uses the same transform as GetTileBaseBoundsAt but returns the quad itself, in
            // source order top-left, top-right, bottom-right, bottom-left. This order walks the
            // edges consistently, which PointInConvexQuad relies on. The method returns false with
            // all-zero corners for non-sprite kinds, unrotated tiles or an empty source.
            p0 = p1 = p2 = p3 = Vector2.Zero;
            if (tile.Kind != TileKind.Sprite || Math.Abs(tile.RotationDeg) < 0.001f)
                return false;

            var src = TileRenderUtils.GetCroppedSourceRect(tile, sprite);
            if (src.Width <= 0 || src.Height <= 0)
                return false;

            var size = TileRenderUtils.GetBaseSize(tile, sprite);
            var rotation = MathHelper.ToRadians(tile.RotationDeg);
            var scaleX = size.X / (float)src.Width;
            var scaleY = size.Y / (float)src.Height;
            var originX = (float)Math.Round(src.Width / 2f);
            var originY = (float)Math.Round(src.Height / 2f);
            var drawX = (float)Math.Round(tileX);
            var drawY = (float)Math.Round(tileY);
            var position = new Vector2(drawX + originX, drawY + originY);

            Vector2 TransformCorner(float px, float py)
            {
                var local = new Vector2((px - originX) * scaleX, (py - originY) * scaleY);
                return position + Rotate(local, rotation);
            }

            p0 = TransformCorner(0f, 0f);
            p1 = TransformCorner(src.Width, 0f);
            p2 = TransformCorner(src.Width, src.Height);
            p3 = TransformCorner(0f, src.Height);
            return true;
        }

        /// <summary>
        /// A point is inside when it lies on the same side of all four edges. Either sign is
        /// accepted, so both windings work, and with eps 0 points exactly on an edge count as
        /// inside. Example: for the square (0,0),(10,0),(10,10),(0,10), the point (5,5) gives c0 =
        /// 50 and c1 = 50, with all four positive.
        /// </summary>
        private static bool PointInConvexQuad(Vector2 p, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            static float CrossSign(Vector2 a, Vector2 b, Vector2 c)
            {
                return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            }

            var c0 = CrossSign(p0, p1, p);
            var c1 = CrossSign(p1, p2, p);
            var c2 = CrossSign(p2, p3, p);
            var c3 = CrossSign(p3, p0, p);
            const float eps = 0f;
            return (c0 >= -eps && c1 >= -eps && c2 >= -eps && c3 >= -eps) ||
                   (c0 <= eps && c1 <= eps && c2 <= eps && c3 <= eps);
        }

        private static bool TileSelectionContainsPoint(TileInstance tile, SpriteDefinition? sprite, Vector2 pos)
        {
            var aabb = GetTileSelectionBounds(tile, sprite);
            var hasRotation = Math.Abs(tile.RotationDeg) >= 0.001f;
            // Only rotated, unskewed sprite tiles get exact quad tests; every other tile uses its
            // integer bounding box with pos truncated. With exact tests, a point in the empty
            // corners of a rotated box does not hit.
            var usesRadialRepeat = tile.SkewH == 0 && tile.SkewV == 0 && hasRotation && tile.Kind == TileKind.Sprite && sprite != null;
            if (!usesRadialRepeat)
                return aabb.Contains((int)pos.X, (int)pos.Y);

            // Negative repeat counts act as zero, so there are (RepeatX+1)×(RepeatY+1) instances,
            // each one size-plus-offset apart.
            var repeatX = Math.Max(0, tile.RepeatX);
            var repeatY = Math.Max(0, tile.RepeatY);
            var size = TileRenderUtils.GetBaseSize(tile, sprite);
            var stepX = size.X + tile.RepeatOffsetX;
            var stepY = size.Y + tile.RepeatOffsetY;

            for (var y = 0; y <= repeatY; y++)
            {
                for (var x = 0; x <= repeatX; x++)
                {
                    var drawX = tile.X + x * stepX;
                    var drawY = tile.Y + y * stepY;
                    if (sprite != null &&
                        TryGetRotatedSpriteInstanceCorners(tile, sprite, drawX, drawY, out var p0, out var p1, out var p2, out var p3) &&
                        PointInConvexQuad(pos, p0, p1, p2, p3))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// World-space AABB of base + related tiles only (rotation + repeat), excluding skew — for stretch/rotation/flip handles and tiling center.
        /// </summary>
        private static Rectangle GetTileTiledBounds(TileInstance tile, SpriteDefinition? sprite)
        {
            var repeatX = Math.Max(0, tile.RepeatX);
            var repeatY = Math.Max(0, tile.RepeatY);
            var size = TileRenderUtils.GetBaseSize(tile, sprite);
            var stepX = size.X + tile.RepeatOffsetX;
            var stepY = size.Y + tile.RepeatOffsetY;
            var initUnion = false;
            var bounds = Rectangle.Empty;

            for (var y = 0; y <= repeatY; y++)
            {
                for (var x = 0; x <= repeatX; x++)
                {
                    var drawX = tile.X + x * stepX;
                    var drawY = tile.Y + y * stepY;
                    var tileBounds = GetTileBaseBoundsAt(tile, sprite, drawX, drawY);
                    bounds = initUnion ? Rectangle.Union(bounds, tileBounds) : tileBounds;
                    initUnion = true;
                }
            }

            if (!initUnion)
                return GetTileBaseBounds(tile, sprite);

            return bounds;
        }

        /// <summary>
        /// Full hit/selection bounds: includes skew and all repeat instances (slope frames).
        /// </summary>
        private static Rectangle GetTileSelectionBounds(TileInstance tile, SpriteDefinition? sprite)
        {
            // Unskewed tiles use the repeated, rotated union. Skewed tiles get their bounds from
            // TileRenderUtils, built from the base size.
            if (tile.SkewH == 0 && tile.SkewV == 0)
                return GetTileTiledBounds(tile, sprite);

            var size = TileRenderUtils.GetBaseSize(tile, sprite);
            return TileRenderUtils.GetTiledSkewedBounds(tile, size);
        }

        /// <summary>
        /// Walks the tile list from the end, so later tiles come first in the result. A sprite tile
        /// whose sprite cannot be resolved is skipped. Shape tiles are tested even without a
        /// sprite.
        /// </summary>
        private List<TileInstance> GetTilesAtPosition(Room room, Vector2 pos, int layer)
        {
            var result = new List<TileInstance>();
            for (var i = room.Map.Tiles.Count - 1; i >= 0; i--)
            {
                var tile = room.Map.Tiles[i];
                if (tile.Layer != layer)
                    continue;
                if (!TryGetTileSprite(tile, out var sprite) && tile.Kind == TileKind.Sprite)
                    continue;
                if (TileSelectionContainsPoint(tile, sprite, pos))
                    result.Add(tile);
            }
            return result;
        }

        /// <summary>
        /// Layer-aware picking in Tile edit mode, player-friendly picking in Map edit mode.
        /// </summary>
        private List<TileInstance> GetTilesAtPositionForSelection(Room room, Vector2 pos)
        {
            // Outside Map mode picking is limited to the editor layer and does not check Locked.
            // In Map mode every layer is searched, but locked tiles are skipped.
            if (_editorMode != EditorPlacementMode.Map)
                return GetTilesAtPosition(room, pos, _editorLayer);

            var hits = new List<TileInstance>();
            for (var i = room.Map.Tiles.Count - 1; i >= 0; i--)
            {
                var tile = room.Map.Tiles[i];
                if (tile.Locked)
                    continue;

                if (!TryGetTileSprite(tile, out var sprite) && tile.Kind == TileKind.Sprite)
                    continue;
                if (TileSelectionContainsPoint(tile, sprite, pos))
                    hits.Add(tile);
            }

            if (hits.Count <= 1)
                return hits;

            // Keep current-layer tiles first so overlapping solids across layers
            // do not prevent editing/animating the intended tile.
            var preferred = hits.Where(tile => tile.Layer == _editorLayer).ToList();
            if (preferred.Count == hits.Count)
                return preferred;

            foreach (var tile in hits)
            {
                if (tile.Layer != _editorLayer)
                    preferred.Add(tile);
            }

            return preferred;
        }

        /// <summary>
        /// Returns null for null data. Color replacements are rebuilt channel by channel into new
        /// ColorData objects. Light values fall back when they are not positive: intensity 1, range
        /// 160, angle 360. Negative core sizes become 0, bloom is clamped to 0–255, and any
        /// non-zero Modifiable means true.
        /// </summary>
        private TileInstance? CreateTileInstanceFromPlacementData(TilePlacementData t, int defaultSize)
        {
            if (t == null)
                return null;

            var kind = ParseTileKind(t.Kind);
            var tile = new TileInstance(
                t.SpriteName,
                t.X,
                t.Y,
                t.Layer,
                t.StretchX,
                t.StretchY,
                t.RepeatX,
                t.RepeatY,
                t.RepeatOffsetX,
                t.RepeatOffsetY,
                t.RotationDeg)
            {
                FlipH = t.FlipH,
                FlipV = t.FlipV,
                Hue = t.Hue,
                TintColor = t.TintColor?.ToColor(),
                ColorReplacements = t.ColorReplacements?.Select(r => new ColorReplaceData
                {
                    From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                    To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
                }).ToList() ?? new List<ColorReplaceData>(),
                SkewV = t.SkewV,
                SkewH = t.SkewH,
                SkewEasing = ParseTileSkewEasing(t.SkewEasing),
                Locked = t.Locked,
                Modifiable = t.Modifiable != 0,
                LightingMode = ParseLightingMode(t.LightingMode),
                IsDynamicLight = t.IsDynamicLight,
                LightIntensity = t.LightIntensity > 0f ? t.LightIntensity : 1f,
                LightRange = t.LightRange > 0f ? t.LightRange : 160f,
                LightAngleDeg = t.LightAngleDeg > 0f ? t.LightAngleDeg : 360f,
                LightRotationDeg = t.LightRotationDeg,
                LightCoreWidth = t.LightCoreWidth >= 0f ? t.LightCoreWidth : 0f,
                LightCoreHeight = t.LightCoreHeight >= 0f ? t.LightCoreHeight : 0f,
                BloomIntensity = Math.Clamp(t.BloomIntensity, 0, 255)
            };

            // Sprite tiles return here, so the shape fields below keep their constructor values.
            if (kind == TileKind.Sprite)
                return tile;

            tile.Kind = kind;
            // A non-positive width or height takes defaultSize. A missing fill becomes opaque
            // white first, and the Water and Climbable checks below then replace it with their
            // translucent defaults, so the order of these lines matters.
            tile.ShapeWidth = t.Width > 0 ? t.Width : defaultSize;
            tile.ShapeHeight = t.Height > 0 ? t.Height : defaultSize;
            tile.FillColor = (t.FillColor ?? new ColorData { R = 255, G = 255, B = 255, A = 255 }).ToColor();
            tile.StrokeColor = t.StrokeColor?.ToColor();
            tile.ClimbKind = ParseClimbableKind(t.ClimbKind);

            if (kind == TileKind.Water && t.FillColor == null)
                tile.FillColor = new Color(40, 120, 200, 70);

            if (kind == TileKind.Climbable && t.FillColor == null)
                tile.FillColor = new Color(160, 110, 200, 90);

            if (kind == TileKind.Horizon)
            {
                // Each missing horizon value keeps the tile's existing value. Flatness, roughness
                // and crevices are clamped to 0–100.
                tile.HorizonSeed = t.HorizonSeed ?? tile.HorizonSeed;
                tile.HorizonFlatness = Math.Clamp(t.HorizonFlatness ?? tile.HorizonFlatness, 0, 100);
                tile.HorizonRoughness = Math.Clamp(t.HorizonRoughness ?? tile.HorizonRoughness, 0, 100);
                tile.HorizonCrevices = Math.Clamp(t.HorizonCrevices ?? tile.HorizonCrevices, 0, 100);
            }

            if (kind == TileKind.Bezier)
            {
                // Saved points are copied. Otherwise a closed eight-anchor outline of a rounded
                // rectangle is built, with sides inset by a quarter of the shorter side and each
                // handle set to the neighbouring anchor.
                if (t.BezierPoints != null && t.BezierPoints.Count > 0)
                {
                    tile.BezierPoints = t.BezierPoints.Select(p => new BezierPoint
                    {
                        Position = new Vector2(p.X, p.Y),
                        HandleIn = new Vector2(p.InX, p.InY),
                        HandleOut = new Vector2(p.OutX, p.OutY)
                    }).ToList();
                }
                else
                {
                    // Sizes under 8 are raised to 8 for this outline only; ShapeWidth and
                    // ShapeHeight keep their values. Example: w 40 and h 20 give rx 5, with
                    // anchors (0,5), (5,0), (35,0), (40,5), (40,15), (35,20), (5,20) and (0,15).
                    var w = Math.Max(8, tile.ShapeWidth);
                    var h = Math.Max(8, tile.ShapeHeight);
                    var rx = MathF.Min(w, h) * 0.25f;
                    var p0 = new Vector2(0, rx);
                    var p1 = new Vector2(rx, 0);
                    var p2 = new Vector2(w - rx, 0);
                    var p3 = new Vector2(w, rx);
                    var p4 = new Vector2(w, h - rx);
                    var p5 = new Vector2(w - rx, h);
                    var p6 = new Vector2(rx, h);
                    var p7 = new Vector2(0, h - rx);
                    tile.BezierPoints = new List<BezierPoint>
                    {
                        new() { Position = p0, HandleIn = p7, HandleOut = p1 },
                        new() { Position = p1, HandleIn = p0, HandleOut = p2 },
                        new() { Position = p2, HandleIn = p1, HandleOut = p3 },
                        new() { Position = p3, HandleIn = p2, HandleOut = p4 },
                        new() { Position = p4, HandleIn = p3, HandleOut = p5 },
                        new() { Position = p5, HandleIn = p4, HandleOut = p6 },
                        new() { Position = p6, HandleIn = p5, HandleOut = p7 },
                        new() { Position = p7, HandleIn = p6, HandleOut = p0 }
                    };
                }
            }

            return tile;
        }

        private static TileKind ParseTileKind(string? kind)
        {
            if (string.IsNullOrWhiteSpace(kind))
                return TileKind.Sprite;

            // The match ignores case and surrounding spaces, so " Water " gives Water. Empty or
            // unknown text gives Sprite.
            return kind.Trim().ToLowerInvariant() switch
            {
                "rect" => TileKind.Rect,
                "ellipse" => TileKind.Ellipse,
                "bezier" => TileKind.Bezier,
                "water" => TileKind.Water,
                "climbable" => TileKind.Climbable,
                "horizon" => TileKind.Horizon,
                _ => TileKind.Sprite
            };
        }

        private static ClimbableKind ParseClimbableKind(string? kind)
        {
            if (string.IsNullOrWhiteSpace(kind))
                return ClimbableKind.Back;

            // Only "sider" and "sidel" are recognised, in any case and with surrounding spaces;
            // anything else, including empty text, gives Back.
            return kind.Trim().ToLowerInvariant() switch
            {
                "sider" => ClimbableKind.SideR,
                "sidel" => ClimbableKind.SideL,
                _ => ClimbableKind.Back
            };
        }

        private static TileSkewEasing ParseTileSkewEasing(string? easing)
        {
            if (string.IsNullOrWhiteSpace(easing))
                return TileSkewEasing.Linear;

            // Every character that is not a letter or digit is removed before matching, so
            // "Ease-In-Out" and "ease in out" both become "easeinout", and "Linear 2 px" becomes
            // "linear2px". Empty or unrecognised text gives Linear.
            var normalized = new string(easing.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            return normalized switch
            {
                "linear2" or "linear2px" => TileSkewEasing.Linear2,
                "linear3" or "linear3px" => TileSkewEasing.Linear3,
                "linear4" or "linear4px" => TileSkewEasing.Linear4,
                "linear5" or "linear5px" => TileSkewEasing.Linear5,
                "linear6" or "linear6px" => TileSkewEasing.Linear6,
                "linear8" or "linear8px" => TileSkewEasing.Linear8,
                "linear10" or "linear10px" => TileSkewEasing.Linear10,
                "log" or "logarithmic" => TileSkewEasing.Logarithmic,
                "easein" => TileSkewEasing.EaseIn,
                "easeout" => TileSkewEasing.EaseOut,
                "easeinout" => TileSkewEasing.EaseInOut,
                "linear" => TileSkewEasing.Linear,
                _ => TileSkewEasing.Linear
            };
        }
    }
}
