/*
 * Builds the rows of an editor info panel for a selected tile, an item entity or an animated
 * entity, plus a few static helpers that format colors and strings for those rows. Each
 * TileInfoRow holds a label and, optionally, a pair of decrement/increment callbacks that change
 * the object in place and return a bool; the inline callbacks here always return true. A label is
 * formatted once, when the row is built, so after a callback runs the list has to be rebuilt
 * before the new value shows. The item and animated builders also copy color replacements from the
 * live entity into its data when the data has none.
 */
using System;
using System.Collections.Generic;
using Selvador.Data;
using Selvador.Entities;
using Selvador.World;
using MonoFFmpeg = FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Linq;
using System.Text.Json;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Rows appear in a fixed order: type, light-only rows, bloom, rows for specific kinds,
        /// shape and stroke rows, then the transform rows that every tile gets. Each callback
        /// captures the tile and changes it directly.
        /// </summary>
        private List<TileInfoRow> BuildTileInfoRows(TileInstance tile)
        {
            var rows = new List<TileInfoRow>();
            // A dynamic light is labelled "Light" whatever its Kind, and its light rows below take
            // the place of the shape rows.
            rows.Add(new TileInfoRow($"Type: {(tile.IsDynamicLight ? "Light" : GetTileKindLabel(tile))}"));
            if (tile.IsDynamicLight)
            {
                rows.Add(new TileInfoRow($"Fill Color: {ColorToHexLabel(tile.FillColor)}"));
                // Intensity moves in steps of 0.1 within 0.1 to 40 and is shown to two decimals;
                // from 0.15, a decrement gives max(0.1, 0.05) = 0.1.
                rows.Add(new TileInfoRow(
                    $"Intensity: {MathF.Round(tile.LightIntensity, 2)}",
                    () => { tile.LightIntensity = MathF.Max(0.1f, tile.LightIntensity - 0.1f); return true; },
                    () => { tile.LightIntensity = MathF.Min(40f, tile.LightIntensity + 0.1f); return true; }));
                // Range moves in steps of 8 within 8 to 2000.
                rows.Add(new TileInfoRow(
                    $"Range: {MathF.Round(tile.LightRange, 1)}",
                    () => { tile.LightRange = MathF.Max(8f, tile.LightRange - 8f); return true; },
                    () => { tile.LightRange = MathF.Min(2000f, tile.LightRange + 8f); return true; }));
                // Angle moves in steps of 5 within 1 to 360; from 3, a decrement gives max(1, -2)
                // = 1.
                rows.Add(new TileInfoRow(
                    $"Angle: {MathF.Round(tile.LightAngleDeg, 1)}",
                    () => { tile.LightAngleDeg = MathF.Max(1f, tile.LightAngleDeg - 5f); return true; },
                    () => { tile.LightAngleDeg = MathF.Min(360f, tile.LightAngleDeg + 5f); return true; }));
                // Light rotation has no clamp, so repeated steps can carry it past 360 or below 0.
                rows.Add(new TileInfoRow(
                    $"Rotation: {MathF.Round(tile.LightRotationDeg, 1)}",
                    () => { tile.LightRotationDeg -= TileRotationStep; return true; },
                    () => { tile.LightRotationDeg += TileRotationStep; return true; }));
                // Core width and height move in steps of 4 within 0 to 2000, so zero is allowed.
                rows.Add(new TileInfoRow(
                    $"Core Width: {MathF.Round(tile.LightCoreWidth, 1)}",
                    () => { tile.LightCoreWidth = MathF.Max(0f, tile.LightCoreWidth - 4f); return true; },
                    () => { tile.LightCoreWidth = MathF.Min(2000f, tile.LightCoreWidth + 4f); return true; }));
                rows.Add(new TileInfoRow(
                    $"Core Height: {MathF.Round(tile.LightCoreHeight, 1)}",
                    () => { tile.LightCoreHeight = MathF.Max(0f, tile.LightCoreHeight - 4f); return true; },
                    () => { tile.LightCoreHeight = MathF.Min(2000f, tile.LightCoreHeight + 4f); return true; }));
            }
            // Every tile gets a bloom row. Bloom is an integer in 0 to 255 that moves in steps of
            // 5; 253 + 5 clamps to 255.
            rows.Add(new TileInfoRow(
                $"Bloom: {tile.BloomIntensity}",
                () => { tile.BloomIntensity = Math.Max(0, tile.BloomIntensity - 5); return true; },
                () => { tile.BloomIntensity = Math.Min(255, tile.BloomIntensity + 5); return true; }));
            // The climb mode cycles through AdjustClimbKind with a direction of -1 or +1.
            if (tile.Kind == TileKind.Climbable)
            {
                rows.Add(new TileInfoRow(
                    $"Climb: {GetClimbKindLabel(tile.ClimbKind)}",
                    () => AdjustClimbKind(tile, -1),
                    () => AdjustClimbKind(tile, 1)));
            }
            if (tile.Kind == TileKind.Water)
            {
                // Water shows its fill RGB as read-only hex, and only its alpha can be adjusted,
                // in steps of 5.
                rows.Add(new TileInfoRow($"Water Color: {ColorToHexLabel(tile.FillColor)}"));
                rows.Add(new TileInfoRow(
                    $"Water A: {tile.FillColor.A}",
                    () => AdjustFillColor(tile, 0, 0, 0, -5),
                    () => AdjustFillColor(tile, 0, 0, 0, 5)));
            }
            // Image tiles and lights skip the shape size, fill and stroke rows.
            if (tile.Kind != TileKind.Image && !tile.IsDynamicLight)
            {
                rows.Add(new TileInfoRow(
                    $"Width: {tile.ShapeWidth}",
                    () => AdjustShapeSize(tile, -1, 0),
                    () => AdjustShapeSize(tile, 1, 0)));
                rows.Add(new TileInfoRow(
                    $"Height: {tile.ShapeHeight}",
                    () => AdjustShapeSize(tile, 0, -1),
                    () => AdjustShapeSize(tile, 0, 1)));
                // Water is left out because it already has its own fill rows above, and video gets
                // no fill rows.
                if (tile.Kind != TileKind.Water && tile.Kind != TileKind.Video)
                {
                    rows.Add(new TileInfoRow($"Fill Color: {ColorToHexLabel(tile.FillColor)}"));
                    rows.Add(new TileInfoRow(
                        $"Fill A: {tile.FillColor.A}",
                        () => AdjustFillColor(tile, 0, 0, 0, -5),
                        () => AdjustFillColor(tile, 0, 0, 0, 5)));
                }
                // The two callbacks pass false or true, so the left control turns the stroke off
                // and the right one turns it on.
                bool strokeOn = tile.StrokeColor.HasValue;
                rows.Add(new TileInfoRow(
                    $"Stroke: {(strokeOn ? "On" : "Off")}",
                    () => ToggleStroke(tile, false),
                    () => ToggleStroke(tile, true)));
                // The stroke color rows depend on whether a stroke exists when the list is built.
                // Toggling the stroke on makes them appear only on the next rebuild.
                if (tile.StrokeColor.HasValue)
                {
                    var stroke = tile.StrokeColor.Value;
                    rows.Add(new TileInfoRow($"Stroke Color: {ColorToHexLabel(stroke)}"));
                    rows.Add(new TileInfoRow(
                        $"Stroke A: {stroke.A}",
                        () => AdjustStrokeColor(tile, 0, 0, 0, -5),
                        () => AdjustStrokeColor(tile, 0, 0, 0, 5)));
                }
            }
            if (tile.Kind == TileKind.Video)
            {
                // When VideoPlaylist or its Playlists is null, the lifted comparison is false, so
                // "none" is shown, as it is for an empty list. Otherwise only the first playlist's
                // name is shown.
                string playlistName = tile.VideoPlaylist?.Playlists?.Count > 0
                    ? tile.VideoPlaylist.Playlists[0].Name
                    : "none";
                rows.Add(new TileInfoRow($"Playlist: {playlistName}"));
            }
            if (tile.Kind == TileKind.Horizon)
            {
                // Each horizon parameter moves one step up or down through its own Adjust method.
                rows.Add(new TileInfoRow(
                    $"Seed: {tile.HorizonSeed}",
                    () => AdjustHorizonSeed(tile, -1),
                    () => AdjustHorizonSeed(tile, 1)));
                rows.Add(new TileInfoRow(
                    $"Flatness: {tile.HorizonFlatness}",
                    () => AdjustHorizonFlatness(tile, -1),
                    () => AdjustHorizonFlatness(tile, 1)));
                rows.Add(new TileInfoRow(
                    $"Roughness: {tile.HorizonRoughness}",
                    () => AdjustHorizonRoughness(tile, -1),
                    () => AdjustHorizonRoughness(tile, 1)));
                rows.Add(new TileInfoRow(
                    $"Crevices: {tile.HorizonCrevices}",
                    () => AdjustHorizonCrevices(tile, -1),
                    () => AdjustHorizonCrevices(tile, 1)));
            }
            if (tile.Kind == TileKind.Bezier)
            {
                // Defaults are ensured before the point list is read, so the count and the
                // indexing below work on a prepared list.
                EnsureBezierDefaults(tile);
                int totalPoints = tile.BezierPoints.Count;
                // Clamps the shared selection field into range. -1 becomes 0 when points exist,
                // and an index past the end becomes the last point. With no points the second
                // check leaves it at -1.
                if (_selectedBezierPointIndex < 0 && totalPoints > 0)
                {
                    _selectedBezierPointIndex = 0;
                }
                if (_selectedBezierPointIndex >= totalPoints)
                {
                    _selectedBezierPointIndex = totalPoints - 1;
                }
                // displayIndex is never negative. The point-selection callbacks capture it along
                // with the count and pass it ±1, leaving range handling to SelectBezierPoint.
                int displayIndex = Math.Max(0, _selectedBezierPointIndex);
                rows.Add(new TileInfoRow(
                    $"Point: {displayIndex + 1}/{totalPoints}",
                    () => SelectBezierPoint(displayIndex - 1, totalPoints),
                    () => SelectBezierPoint(displayIndex + 1, totalPoints)));
                // The per-point rows are added only when a point exists, so the list is never
                // indexed when empty.
                if (totalPoints > 0)
                {
                    var point = tile.BezierPoints[displayIndex];
                    // Each coordinate is nudged by 1 unit. The BezierHandleMode says whether the
                    // anchor position, the in handle or the out handle moves.
                    rows.Add(new TileInfoRow(
                        $"P X: {MathF.Round(point.Position.X, 1)}",
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.Point, -1f, 0f),
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.Point, 1f, 0f)));
                    rows.Add(new TileInfoRow(
                        $"P Y: {MathF.Round(point.Position.Y, 1)}",
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.Point, 0f, -1f),
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.Point, 0f, 1f)));
                    rows.Add(new TileInfoRow(
                        $"In X: {MathF.Round(point.HandleIn.X, 1)}",
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleIn, -1f, 0f),
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleIn, 1f, 0f)));
                    rows.Add(new TileInfoRow(
                        $"In Y: {MathF.Round(point.HandleIn.Y, 1)}",
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleIn, 0f, -1f),
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleIn, 0f, 1f)));
                    rows.Add(new TileInfoRow(
                        $"Out X: {MathF.Round(point.HandleOut.X, 1)}",
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleOut, -1f, 0f),
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleOut, 1f, 0f)));
                    rows.Add(new TileInfoRow(
                        $"Out Y: {MathF.Round(point.HandleOut.Y, 1)}",
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleOut, 0f, -1f),
                        () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleOut, 0f, 1f)));
                }
            }
            // Crop rows need a resolved sprite, because the crop limits are taken from its pixel
            // size.
            if (tile.Kind == TileKind.Image && TryGetTileSprite(tile, out var spriteForCrop))
            {
                int spriteWidth = spriteForCrop.Width;
                int spriteHeight = spriteForCrop.Height;
                // Unset crop values fall back to the whole sprite: origin 0,0 and the sprite's
                // full width and height.
                int cropX = tile.CropX ?? 0;
                int cropY = tile.CropY ?? 0;
                int cropW = tile.CropWidth ?? spriteWidth;
                int cropH = tile.CropHeight ?? spriteHeight;

                // Crop X stays within 0 to spriteWidth - 1, and EnsureCropBounds then re-checks
                // the whole rectangle against the sprite.
                rows.Add(new TileInfoRow(
                    $"Crop X: {cropX}",
                    () => { tile.CropX = Math.Max(0, (tile.CropX ?? 0) - 1); EnsureCropBounds(tile, spriteForCrop); return true; },
                    () => { tile.CropX = Math.Min(spriteWidth - 1, (tile.CropX ?? 0) + 1); EnsureCropBounds(tile, spriteForCrop); return true; }));
                rows.Add(new TileInfoRow(
                    $"Crop Y: {cropY}",
                    () => { tile.CropY = Math.Max(0, (tile.CropY ?? 0) - 1); EnsureCropBounds(tile, spriteForCrop); return true; },
                    () => { tile.CropY = Math.Min(spriteHeight - 1, (tile.CropY ?? 0) + 1); EnsureCropBounds(tile, spriteForCrop); return true; }));
                // Width is at least 1 and at most what fits right of CropX. For a sprite 64 wide
                // with CropX 10 and no width set, an increment gives min(54, 65) = 54.
                rows.Add(new TileInfoRow(
                    $"Crop W: {cropW}",
                    () => { tile.CropWidth = Math.Max(1, (tile.CropWidth ?? spriteWidth) - 1); EnsureCropBounds(tile, spriteForCrop); return true; },
                    () => { tile.CropWidth = Math.Min(spriteWidth - (tile.CropX ?? 0), (tile.CropWidth ?? spriteWidth) + 1); EnsureCropBounds(tile, spriteForCrop); return true; }));
                // Height works like width, limited to what fits below CropY.
                rows.Add(new TileInfoRow(
                    $"Crop H: {cropH}",
                    () => { tile.CropHeight = Math.Max(1, (tile.CropHeight ?? spriteHeight) - 1); EnsureCropBounds(tile, spriteForCrop); return true; },
                    () => { tile.CropHeight = Math.Min(spriteHeight - (tile.CropY ?? 0), (tile.CropHeight ?? spriteHeight) + 1); EnsureCropBounds(tile, spriteForCrop); return true; }));
            }
            // Shows only the number of color replacements; this row has no callbacks.
            rows.Add(new TileInfoRow($"Color Replace ({tile.ColorReplacements.Count})"));
            // Hue moves in steps of 5 through AdjustTileHue.
            rows.Add(new TileInfoRow(
                $"Hue: {MathF.Round(tile.Hue, 1)}",
                () => AdjustTileHue(tile, -5f),
                () => AdjustTileHue(tile, 5f)));
            // Tint is read-only here; GetTintLabel shows "None" when no tint is set.
            rows.Add(new TileInfoRow($"Tint: {GetTintLabel(tile.TintColor)}"));
            // The stretch, skew, repeat and offset values move by 1 in each direction, with no
            // clamp in these callbacks.
            rows.Add(new TileInfoRow(
                $"Stretch X: {tile.StretchX}",
                () => { tile.StretchX -= 1; return true; },
                () => { tile.StretchX += 1; return true; }));
            rows.Add(new TileInfoRow(
                $"Stretch Y: {tile.StretchY}",
                () => { tile.StretchY -= 1; return true; },
                () => { tile.StretchY += 1; return true; }));
            rows.Add(new TileInfoRow(
                $"Skew V: {tile.SkewV}",
                () => { tile.SkewV -= 1; return true; },
                () => { tile.SkewV += 1; return true; }));
            rows.Add(new TileInfoRow(
                $"Skew H: {tile.SkewH}",
                () => { tile.SkewH -= 1; return true; },
                () => { tile.SkewH += 1; return true; }));
            // Skew easing steps through its modes with PreviousSkewEasing and NextSkewEasing
            // instead of a numeric step.
            rows.Add(new TileInfoRow(
                $"Skew Easing: {GetSkewEasingLabel(tile.SkewEasing)}",
                () => { tile.SkewEasing = PreviousSkewEasing(tile.SkewEasing); return true; },
                () => { tile.SkewEasing = NextSkewEasing(tile.SkewEasing); return true; }));
            // Tile rotation uses the same unclamped TileRotationStep as light rotation.
            rows.Add(new TileInfoRow(
                $"Rotation: {MathF.Round(tile.RotationDeg, 1)}",
                () => { tile.RotationDeg -= TileRotationStep; return true; },
                () => { tile.RotationDeg += TileRotationStep; return true; }));
            rows.Add(new TileInfoRow(
                $"Repeat X: {tile.RepeatX}",
                () => { tile.RepeatX -= 1; return true; },
                () => { tile.RepeatX += 1; return true; }));
            rows.Add(new TileInfoRow(
                $"Repeat Y: {tile.RepeatY}",
                () => { tile.RepeatY -= 1; return true; },
                () => { tile.RepeatY += 1; return true; }));
            rows.Add(new TileInfoRow(
                $"Offset X: {tile.RepeatOffsetX}",
                () => { tile.RepeatOffsetX -= 1; return true; },
                () => { tile.RepeatOffsetX += 1; return true; }));
            rows.Add(new TileInfoRow(
                $"Offset Y: {tile.RepeatOffsetY}",
                () => { tile.RepeatOffsetY -= 1; return true; },
                () => { tile.RepeatOffsetY += 1; return true; }));
            return rows;
        }
        /// <summary>
        /// Builds the item panel from both the live ItemEntity and its EntityData. The flags and
        /// teleport fields are read from the data, and some callbacks also receive the entity.
        /// </summary>
        private List<TileInfoRow> BuildItemInfoRows(ItemEntity item, EntityData data)
        {
            var rows = new List<TileInfoRow>();
            // Building the rows has a side effect: data with no replacements takes a copy of the
            // entity's, channel by channel, in new ColorReplaceData objects. Data that already has
            // replacements is left unchanged.
            if (data.ColorReplacements == null || data.ColorReplacements.Count == 0)
            {
                if (item.ColorReplacements.Count > 0)
                {
                    data.ColorReplacements = item.ColorReplacements.Select(r => new ColorReplaceData
                    {
                        From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                        To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
                    }).ToList();
                }
            }
            // Both callbacks toggle the same flag, so either direction flips it. Pickable and
            // Droppable pass null for the entity, while the later flags pass the item.
            rows.Add(new TileInfoRow($"Pickable: {data.Pickable}", () => ToggleItemFlag(data, nameof(data.Pickable), null), () => ToggleItemFlag(data, nameof(data.Pickable), null)));
            rows.Add(new TileInfoRow($"Droppable: {data.Droppable}", () => ToggleItemFlag(data, nameof(data.Droppable), null), () => ToggleItemFlag(data, nameof(data.Droppable), null)));
            rows.Add(new TileInfoRow($"Visible: {data.Visible}", () => ToggleItemFlag(data, nameof(data.Visible), item), () => ToggleItemFlag(data, nameof(data.Visible), item)));
            rows.Add(new TileInfoRow($"Solid when dropped: {data.ItemSolid}", () => ToggleItemFlag(data, nameof(data.ItemSolid), item), () => ToggleItemFlag(data, nameof(data.ItemSolid), item)));
            rows.Add(new TileInfoRow($"Consumable: {data.Consumable}", () => ToggleItemFlag(data, nameof(data.Consumable), item), () => ToggleItemFlag(data, nameof(data.Consumable), item)));
            rows.Add(new TileInfoRow($"Consume On Use: {data.ConsumeOnUse}", () => ToggleItemFlag(data, nameof(data.ConsumeOnUse), item), () => ToggleItemFlag(data, nameof(data.ConsumeOnUse), item)));
            rows.Add(new TileInfoRow($"Immediate Consume: {data.ImmediatelyConsumable}", () => ToggleItemFlag(data, nameof(data.ImmediatelyConsumable), item), () => ToggleItemFlag(data, nameof(data.ImmediatelyConsumable), item)));
            // Uses ?? 0 because ColorReplacements can still be null when neither the data nor the
            // entity had any.
            rows.Add(new TileInfoRow($"Color Replace ({data.ColorReplacements?.Count ?? 0})"));
            rows.Add(new TileInfoRow(
                $"Hue: {MathF.Round(data.Hue, 1)}",
                () => AdjustEntityHue(data, item, -5f),
                () => AdjustEntityHue(data, item, 5f)));
            // ToColor is called only when a tint is stored, and a null tint is shown as "None".
            rows.Add(new TileInfoRow($"Tint: {GetTintLabel(data.TintColor?.ToColor())}"));
            // Empty or whitespace dialogue ids are shown as "-".
            rows.Add(new TileInfoRow($"Pickup Dialogue: {LabelValue(data.PickupDialogueId)}"));
            rows.Add(new TileInfoRow($"Drop Dialogue: {LabelValue(data.DropDialogueId)}"));
            // Edit fields 1, 2 and 3 map to room, X and Y. While a field is being edited it shows
            // the edit buffer with a "|" caret inserted, so text "12" with the caret at 1 reads
            // "1|2"; otherwise it shows the stored value.
            string dispRoom = _itemTeleportEditing && _itemTeleportEditingField == 1 
                ? _itemTeleportEditText.Insert(_itemTeleportCaretPosition, "|") 
                : data.TeleportRoom.ToString();
            string dispTx = _itemTeleportEditing && _itemTeleportEditingField == 2
                ? _itemTeleportEditText.Insert(_itemTeleportCaretPosition, "|")
                : data.Tx.ToString();
            string dispTy = _itemTeleportEditing && _itemTeleportEditingField == 3
                ? _itemTeleportEditText.Insert(_itemTeleportCaretPosition, "|")
                : data.Ty.ToString();
            
            rows.Add(new TileInfoRow($"Teleport Room: {dispRoom}"));
            rows.Add(new TileInfoRow($"Teleport X: {dispTx}"));
            rows.Add(new TileInfoRow($"Teleport Y: {dispTy}"));
            rows.Add(new TileInfoRow("Triggers:"));
            // Attached triggers are listed one per row, numbered from 1, with each id turned into
            // a label by ResolveTriggerLabel.
            for (int i = 0; i < data.AttachedTriggerIds.Count; i++)
            {
                rows.Add(new TileInfoRow($"  [{i + 1}] {ResolveTriggerLabel(data.AttachedTriggerIds[i])}"));
            }
            return rows;
        }
        /// <summary>
        /// Builds a shorter panel for animated entities, with color replacement, hue, tint and
        /// triggers only.
        /// </summary>
        private List<TileInfoRow> BuildAnimatedEntityInfoRows(AnimatedEntity animated, AnimatedEntityData data)
        {
            var rows = new List<TileInfoRow>();
            // Uses the same seeding as for items: when the data has no replacements, it takes a
            // copy of the animated entity's.
            if (data.ColorReplacements == null || data.ColorReplacements.Count == 0)
            {
                if (animated.ColorReplacements.Count > 0)
                {
                    data.ColorReplacements = animated.ColorReplacements.Select(r => new ColorReplaceData
                    {
                        From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                        To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
                    }).ToList();
                }
            }
            rows.Add(new TileInfoRow($"Color Replace ({data.ColorReplacements?.Count ?? 0})"));
            // Hue changes go through AdjustAnimatedHue, which receives both the data and the live
            // entity.
            rows.Add(new TileInfoRow(
                $"Hue: {MathF.Round(data.Hue, 1)}",
                () => AdjustAnimatedHue(data, animated, -5f),
                () => AdjustAnimatedHue(data, animated, 5f)));
            rows.Add(new TileInfoRow($"Tint: {GetTintLabel(data.TintColor?.ToColor())}"));
            rows.Add(new TileInfoRow("Triggers:"));
            for (int i = 0; i < data.AttachedTriggerIds.Count; i++)
            {
                rows.Add(new TileInfoRow($"  [{i + 1}] {ResolveTriggerLabel(data.AttachedTriggerIds[i])}"));
            }
            return rows;
        }
        /// <summary>
        /// Null, empty or whitespace-only values become "-".
        /// </summary>
        private static string LabelValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }
        /// <summary>
        /// Formats the tint as decimal "R,G,B" without alpha, for example "255,128,0", or as "None"
        /// when no tint is set.
        /// </summary>
        private static string GetTintLabel(Color? tint)
        {
            return tint.HasValue ? $"{tint.Value.R},{tint.Value.G},{tint.Value.B}" : "None";
        }
        /// <summary>
        /// Formats the color as two-digit uppercase hex per channel without alpha, so R=255, G=128,
        /// B=0 gives "FF8000".
        /// </summary>
        private static string ColorToHexLabel(Color color)
        {
            return $"{color.R:X2}{color.G:X2}{color.B:X2}";
        }
        /// <summary>
        /// Shifts the tile tint's RGB by the given deltas, leaving alpha alone, and starts from
        /// white when no tint is set. The return value tells whether anything changed.
        /// </summary>
        private static bool AdjustTileTintChannel(TileInstance tile, int dr, int dg, int db)
        {
            Color currentTint = tile.TintColor ?? Color.White;
            Color newTint = AdjustColor(currentTint, dr, dg, db, 0);
            // Returns false only when the color is unchanged and a tint already existed. With no
            // tint, deltas that leave white as it is still store White and return true, because
            // setting a tint is itself a change.
            if (currentTint == newTint && tile.TintColor.HasValue) return false;
            tile.TintColor = newTint;
            return true;
        }
    }
}
