/*
 * Turns the selected editor object into a list of inspector rows, each holding a label and
 * optional decrement and increment callbacks. The labels are built once from the current values,
 * while the callbacks capture the object and change it in place, returning whether something
 * changed. Because of that, the rows have to be rebuilt after any edit before the new values show.
 * Tile rows read and clamp the shared _selectedBezierPointIndex field. Item rows read the teleport
 * text-edit fields to draw a caret. The item and animated builders first copy the live entity's
 * color replacements into their data objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Selvador.Data;
using Selvador.Entities;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Rows come out in a fixed order: the type row, the light-only block, bloom, rows for the
    /// tile's kind, crop for sprite tiles, and then the hue, tint, stretch, skew, rotation and
    /// repeat rows that every tile gets. Callers that map a row index to a row therefore see
    /// different indices for different kinds.
    /// </summary>
    private List<TileInfoRow> BuildTileInfoRows(TileInstance tile)
    {
        List<TileInfoRow> rows = new();
        // A dynamic light is labelled "Light" whatever its Kind, so the kind label is only asked
        // for when the tile is not a light.
        rows.Add(new TileInfoRow($"Type: {(tile.IsDynamicLight ? "Light" : GetTileKindLabel(tile))}"));
        if (tile.IsDynamicLight)
        {
            rows.Add(new TileInfoRow($"Light ID: {(string.IsNullOrWhiteSpace(tile.TileId) ? "<none>" : tile.TileId)}"));
            rows.Add(new TileInfoRow($"Fill Color: {ColorToHexLabel(tile.FillColor)}"));
            // Intensity moves in steps of 0.1 inside [0.1, 40]. For example, 0.15 - 0.1 gives
            // 0.05, which is raised to 0.1. The float steps drift, so the label rounds to two
            // places.
            rows.Add(new TileInfoRow($"Intensity: {MathF.Round(tile.LightIntensity, 2)}", () =>
            {
                tile.LightIntensity = MathF.Max(0.1f, tile.LightIntensity - 0.1f);
                return true;
            }, () =>
            {
                tile.LightIntensity = MathF.Min(40f, tile.LightIntensity + 0.1f);
                return true;
            }));
            // Range moves in steps of 8 and stays within [8, 2000]. For example, 1996 + 8 is
            // capped at 2000.
            rows.Add(new TileInfoRow($"Range: {MathF.Round(tile.LightRange, 1)}", () =>
            {
                tile.LightRange = MathF.Max(8f, tile.LightRange - 8f);
                return true;
            }, () =>
            {
                tile.LightRange = MathF.Min(2000f, tile.LightRange + 8f);
                return true;
            }));
            // The cone angle moves by 5 degrees within [1, 360]. For example, 358 + 5 gives 360,
            // and 4 - 5 gives 1.
            rows.Add(new TileInfoRow($"Angle: {MathF.Round(tile.LightAngleDeg, 1)}", () =>
            {
                tile.LightAngleDeg = MathF.Max(1f, tile.LightAngleDeg - 5f);
                return true;
            }, () =>
            {
                tile.LightAngleDeg = MathF.Min(360f, tile.LightAngleDeg + 5f);
                return true;
            }));
            // Light rotation is not clamped or wrapped here, so repeated steps carry it past 360
            // or below 0.
            rows.Add(new TileInfoRow($"Rotation: {MathF.Round(tile.LightRotationDeg, 1)}", () =>
            {
                tile.LightRotationDeg -= TileRotationStep;
                return true;
            }, () =>
            {
                tile.LightRotationDeg += TileRotationStep;
                return true;
            }));
            // Both core dimensions move by 4, stay within [0, 2000] and may reach zero.
            rows.Add(new TileInfoRow($"Core Width: {MathF.Round(tile.LightCoreWidth, 1)}", () =>
            {
                tile.LightCoreWidth = MathF.Max(0f, tile.LightCoreWidth - 4f);
                return true;
            }, () =>
            {
                tile.LightCoreWidth = MathF.Min(2000f, tile.LightCoreWidth + 4f);
                return true;
            }));
            rows.Add(new TileInfoRow($"Core Height: {MathF.Round(tile.LightCoreHeight, 1)}", () =>
            {
                tile.LightCoreHeight = MathF.Max(0f, tile.LightCoreHeight - 4f);
                return true;
            }, () =>
            {
                tile.LightCoreHeight = MathF.Min(2000f, tile.LightCoreHeight + 4f);
                return true;
            }));
            // The two buttons set the flag rather than toggle it: decrement always turns it off
            // and increment turns it on. Both report a change even when the flag already had that
            // value.
            rows.Add(new TileInfoRow($"Ignore Collision: {(tile.LightIgnoreCollision ? "On" : "Off")}", () =>
            {
                tile.LightIgnoreCollision = false;
                return true;
            }, () =>
            {
                tile.LightIgnoreCollision = true;
                return true;
            }));
        }
        // Bloom applies to every tile, lights included, and is an integer within [0, 255] stepped
        // by 5. For example, 253 + 5 gives 255.
        rows.Add(new TileInfoRow($"Bloom: {tile.BloomIntensity}", () =>
        {
            tile.BloomIntensity = Math.Max(0, tile.BloomIntensity - 5);
            return true;
        }, () =>
        {
            tile.BloomIntensity = Math.Min(255, tile.BloomIntensity + 5);
            return true;
        }));
        if (tile.Kind == TileKind.Climbable)
        {
            // The result of the climb helper is passed back unchanged, so that helper decides
            // whether the step counted as a change.
            rows.Add(new TileInfoRow($"Climb: {GetClimbKindLabel(tile.ClimbKind)}", () => AdjustClimbKind(tile, -1), () => AdjustClimbKind(tile, 1)));
        }
        if (tile.Kind == TileKind.Water)
        {
            // The water color is shown read-only as hex, and only its alpha can be stepped, by 5,
            // through the alpha argument of AdjustFillColor.
            rows.Add(new TileInfoRow($"Water Color: {ColorToHexLabel(tile.FillColor)}"));
            rows.Add(new TileInfoRow($"Water A: {tile.FillColor.A}", () => AdjustFillColor(tile, 0, 0, 0, -5), () => AdjustFillColor(tile, 0, 0, 0, 5)));
        }
        // Shape rows are for every kind except plain tiles and lights. Water and video skip the
        // generic fill rows below: water already has its own and video has none.
        if (tile.Kind != TileKind.Sprite && !tile.IsDynamicLight)
        {
            rows.Add(new TileInfoRow($"Width: {tile.ShapeWidth}", () => AdjustShapeSize(tile, -1, 0), () => AdjustShapeSize(tile, 1, 0)));
            rows.Add(new TileInfoRow($"Height: {tile.ShapeHeight}", () => AdjustShapeSize(tile, 0, -1), () => AdjustShapeSize(tile, 0, 1)));
            if (tile.Kind != TileKind.Water && tile.Kind != TileKind.Video)
            {
                rows.Add(new TileInfoRow($"Fill Color: {ColorToHexLabel(tile.FillColor)}"));
                rows.Add(new TileInfoRow($"Fill A: {tile.FillColor.A}", () => AdjustFillColor(tile, 0, 0, 0, -5), () => AdjustFillColor(tile, 0, 0, 0, 5)));
            }
            bool stroked = tile.StrokeColor.HasValue;
            // As with the light collision flag, the left button turns the stroke off and the right
            // button turns it on.
            rows.Add(new TileInfoRow($"Stroke: {(stroked ? "On" : "Off")}", () => ToggleStroke(tile, false), () => ToggleStroke(tile, true)));
            // The stroke color and alpha rows exist only while a stroke color is set, so turning
            // the stroke off removes them on the next rebuild.
            if (tile.StrokeColor.HasValue)
            {
                Color stroke = tile.StrokeColor.Value;
                rows.Add(new TileInfoRow($"Stroke Color: {ColorToHexLabel(stroke)}"));
                rows.Add(new TileInfoRow($"Stroke A: {stroke.A}", () => AdjustStrokeColor(tile, 0, 0, 0, -5), () => AdjustStrokeColor(tile, 0, 0, 0, 5)));
            }
        }
        if (tile.Kind == TileKind.Video)
        {
            // The null-conditional count yields null when VideoPlaylist or Playlists is missing,
            // and the comparison is then false. Missing, null and empty lists therefore all show
            // "none". Only the first playlist's name is shown.
            string playlistName = tile.VideoPlaylist?.Playlists?.Count > 0 ? tile.VideoPlaylist.Playlists[0].Name : "none";
            rows.Add(new TileInfoRow($"Playlist: {playlistName}"));
        }
        if (tile.Kind == TileKind.Horizon)
        {
            rows.Add(new TileInfoRow($"Seed: {tile.HorizonSeed}", () => AdjustHorizonSeed(tile, -1), () => AdjustHorizonSeed(tile, 1)));
            rows.Add(new TileInfoRow($"Flatness: {tile.HorizonFlatness}", () => AdjustHorizonFlatness(tile, -1), () => AdjustHorizonFlatness(tile, 1)));
            rows.Add(new TileInfoRow($"Roughness: {tile.HorizonRoughness}", () => AdjustHorizonRoughness(tile, -1), () => AdjustHorizonRoughness(tile, 1)));
            rows.Add(new TileInfoRow($"Crevices: {tile.HorizonCrevices}", () => AdjustHorizonCrevices(tile, -1), () => AdjustHorizonCrevices(tile, 1)));
        }
        if (tile.Kind == TileKind.Bezier)
        {
            // Defaults are applied before the point count is read, so count reflects any points
            // that EnsureBezierDefaults adds.
            EnsureBezierDefaults(tile);
            int count = tile.BezierPoints.Count;
            // The shared selection is clamped into range. An unset index of -1 becomes 0 when
            // points exist, and an index past the end is pulled back: count 3 with index 5 gives
            // 2. With no points the index ends at -1.
            if (_selectedBezierPointIndex < 0 && count > 0)
            {
                _selectedBezierPointIndex = 0;
            }
            if (_selectedBezierPointIndex >= count)
            {
                _selectedBezierPointIndex = count - 1;
            }
            // displayIndex is never negative, so it can index the list when count > 0. With no
            // points the label reads "1/0" and no point rows follow. The lambdas capture this
            // build-time value, and SelectBezierPoint receives count to bound the new selection.
            int displayIndex = Math.Max(0, _selectedBezierPointIndex);
            rows.Add(new TileInfoRow($"Point: {displayIndex + 1}/{count}", () => SelectBezierPoint(displayIndex - 1, count), () => SelectBezierPoint(displayIndex + 1, count)));
            if (count > 0)
            {
                // Each of the six rows below moves one axis of the point, its in handle or its out
                // handle by 1 unit at displayIndex.
                var point = tile.BezierPoints[displayIndex];
                rows.Add(new TileInfoRow($"P X: {MathF.Round(point.Position.X, 1)}", () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.Point, -1f, 0f), () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.Point, 1f, 0f)));
                rows.Add(new TileInfoRow($"P Y: {MathF.Round(point.Position.Y, 1)}", () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.Point, 0f, -1f), () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.Point, 0f, 1f)));
                rows.Add(new TileInfoRow($"In X: {MathF.Round(point.HandleIn.X, 1)}", () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleIn, -1f, 0f), () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleIn, 1f, 0f)));
                rows.Add(new TileInfoRow($"In Y: {MathF.Round(point.HandleIn.Y, 1)}", () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleIn, 0f, -1f), () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleIn, 0f, 1f)));
                rows.Add(new TileInfoRow($"Out X: {MathF.Round(point.HandleOut.X, 1)}", () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleOut, -1f, 0f), () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleOut, 1f, 0f)));
                rows.Add(new TileInfoRow($"Out Y: {MathF.Round(point.HandleOut.Y, 1)}", () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleOut, 0f, -1f), () => AdjustBezierPoint(tile, displayIndex, BezierHandleMode.HandleOut, 0f, 1f)));
            }
        }
        // Crop rows appear only for plain tiles whose sprite can be found, because the bounds come
        // from the sprite's size.
        if (tile.Kind == TileKind.Sprite && TryGetTileSprite(tile, out SpriteDefinition spriteForCrop))
        {
            int spriteWidth = spriteForCrop.Width;
            int spriteHeight = spriteForCrop.Height;
            // A null crop field means the full sprite: X and Y default to 0, and width and height
            // default to the sprite's size.
            int cropX = tile.CropX ?? 0;
            int cropY = tile.CropY ?? 0;
            int cropWidth = tile.CropWidth ?? spriteWidth;
            int cropHeight = tile.CropHeight ?? spriteHeight;
            // Each step clamps its own field first, and EnsureCropBounds then checks the whole
            // rectangle against the sprite. For example, with a sprite 32 wide and CropX at 31,
            // increment keeps 31.
            rows.Add(new TileInfoRow($"Crop X: {cropX}", () => { tile.CropX = Math.Max(0, (tile.CropX ?? 0) - 1); EnsureCropBounds(tile, spriteForCrop); return true; }, () => { tile.CropX = Math.Min(spriteWidth - 1, (tile.CropX ?? 0) + 1); EnsureCropBounds(tile, spriteForCrop); return true; }));
            rows.Add(new TileInfoRow($"Crop Y: {cropY}", () => { tile.CropY = Math.Max(0, (tile.CropY ?? 0) - 1); EnsureCropBounds(tile, spriteForCrop); return true; }, () => { tile.CropY = Math.Min(spriteHeight - 1, (tile.CropY ?? 0) + 1); EnsureCropBounds(tile, spriteForCrop); return true; }));
            // The width may not pass the sprite's right edge measured from CropX. For a 32-wide
            // sprite with CropX 10 and width 22, increment stays at 22. Decrement never goes below
            // 1.
            rows.Add(new TileInfoRow($"Crop W: {cropWidth}", () => { tile.CropWidth = Math.Max(1, (tile.CropWidth ?? spriteWidth) - 1); EnsureCropBounds(tile, spriteForCrop); return true; }, () => { tile.CropWidth = Math.Min(spriteWidth - (tile.CropX ?? 0), (tile.CropWidth ?? spriteWidth) + 1); EnsureCropBounds(tile, spriteForCrop); return true; }));
            rows.Add(new TileInfoRow($"Crop H: {cropHeight}", () => { tile.CropHeight = Math.Max(1, (tile.CropHeight ?? spriteHeight) - 1); EnsureCropBounds(tile, spriteForCrop); return true; }, () => { tile.CropHeight = Math.Min(spriteHeight - (tile.CropY ?? 0), (tile.CropHeight ?? spriteHeight) + 1); EnsureCropBounds(tile, spriteForCrop); return true; }));
        }
        // This row only reports how many replacements exist and has no step callbacks.
        rows.Add(new TileInfoRow($"Color Replace ({tile.ColorReplacements.Count})"));
        rows.Add(new TileInfoRow($"Hue: {MathF.Round(tile.Hue, 1)}", () => AdjustTileHue(tile, -TileHueStep), () => AdjustTileHue(tile, TileHueStep)));
        rows.Add(new TileInfoRow($"Tint: {GetTintLabel(tile.TintColor)}"));
        // Stretch, skew, repeat and offset values step by 1 with no clamp in these callbacks, so
        // any limits are applied wherever the values are used.
        rows.Add(new TileInfoRow($"Stretch X: {tile.StretchX}", () => { tile.StretchX -= 1; return true; }, () => { tile.StretchX += 1; return true; }));
        rows.Add(new TileInfoRow($"Stretch Y: {tile.StretchY}", () => { tile.StretchY -= 1; return true; }, () => { tile.StretchY += 1; return true; }));
        rows.Add(new TileInfoRow($"Skew V: {tile.SkewV}", () => { tile.SkewV -= 1; return true; }, () => { tile.SkewV += 1; return true; }));
        rows.Add(new TileInfoRow($"Skew H: {tile.SkewH}", () => { tile.SkewH -= 1; return true; }, () => { tile.SkewH += 1; return true; }));
        // The easing cycles through the Previous and Next helpers, so the order and wrap-around
        // come from those helpers.
        rows.Add(new TileInfoRow($"Skew Easing: {GetSkewEasingLabel(tile.SkewEasing)}", () => { tile.SkewEasing = PreviousSkewEasing(tile.SkewEasing); return true; }, () => { tile.SkewEasing = NextSkewEasing(tile.SkewEasing); return true; }));
        rows.Add(new TileInfoRow($"Rotation: {MathF.Round(tile.RotationDeg, 1)}", () => { tile.RotationDeg -= TileRotationStep; return true; }, () => { tile.RotationDeg += TileRotationStep; return true; }));
        rows.Add(new TileInfoRow($"Repeat X: {tile.RepeatX}", () => { tile.RepeatX -= 1; return true; }, () => { tile.RepeatX += 1; return true; }));
        rows.Add(new TileInfoRow($"Repeat Y: {tile.RepeatY}", () => { tile.RepeatY -= 1; return true; }, () => { tile.RepeatY += 1; return true; }));
        rows.Add(new TileInfoRow($"Offset X: {tile.RepeatOffsetX}", () => { tile.RepeatOffsetX -= 1; return true; }, () => { tile.RepeatOffsetX += 1; return true; }));
        rows.Add(new TileInfoRow($"Offset Y: {tile.RepeatOffsetY}", () => { tile.RepeatOffsetY -= 1; return true; }, () => { tile.RepeatOffsetY += 1; return true; }));
        return rows;
    }

    /// <summary>
    /// Edits are written to data. The flags and hue rows that also receive item let those helpers
    /// update the live entity, while Pickable and Droppable change only data.
    /// </summary>
    private List<TileInfoRow> BuildItemInfoRows(ItemEntity item, EntityData data)
    {
        List<TileInfoRow> rows = new();
        // When data has no replacements, the entity's list is copied channel by channel into new
        // ColorReplaceData objects. Existing data entries are never overwritten, and the count row
        // below reflects the copy.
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
        // Both buttons call the same toggle, so either direction flips the flag.
        rows.Add(new TileInfoRow($"Pickable: {data.Pickable}", () => ToggleItemFlag(data, "Pickable"), () => ToggleItemFlag(data, "Pickable")));
        rows.Add(new TileInfoRow($"Droppable: {data.Droppable}", () => ToggleItemFlag(data, "Droppable"), () => ToggleItemFlag(data, "Droppable")));
        rows.Add(new TileInfoRow($"Visible: {data.Visible}", () => ToggleItemFlag(data, "Visible", item), () => ToggleItemFlag(data, "Visible", item)));
        rows.Add(new TileInfoRow($"Solid when dropped: {data.ItemSolid}", () => ToggleItemFlag(data, "ItemSolid", item), () => ToggleItemFlag(data, "ItemSolid", item)));
        rows.Add(new TileInfoRow($"Consumable: {data.Consumable}", () => ToggleItemFlag(data, "Consumable", item), () => ToggleItemFlag(data, "Consumable", item)));
        rows.Add(new TileInfoRow($"Consume On Use: {data.ConsumeOnUse}", () => ToggleItemFlag(data, "ConsumeOnUse", item), () => ToggleItemFlag(data, "ConsumeOnUse", item)));
        rows.Add(new TileInfoRow($"Immediate Consume: {data.ImmediatelyConsumable}", () => ToggleItemFlag(data, "ImmediatelyConsumable", item), () => ToggleItemFlag(data, "ImmediatelyConsumable", item)));
        rows.Add(new TileInfoRow($"Color Replace ({(data.ColorReplacements?.Count ?? 0)})"));
        rows.Add(new TileInfoRow($"Hue: {MathF.Round(data.Hue, 1)}", () => AdjustEntityHue(data, item, -TileHueStep), () => AdjustEntityHue(data, item, TileHueStep)));
        rows.Add(new TileInfoRow($"Tint: {GetTintLabel(data.TintColor?.ToColor())}"));
        rows.Add(new TileInfoRow($"Pickup Dialogue: {LabelValue(data.PickupDialogueId)}"));
        rows.Add(new TileInfoRow($"Drop Dialogue: {LabelValue(data.DropDialogueId)}"));
        // While field 1, 2 or 3 is being edited, that row shows the edit buffer with "|" inserted
        // at the caret instead of the stored value. The caret must lie between 0 and the buffer
        // length, since string.Insert throws outside that range.
        string teleportRoomText = _itemTeleportEditing && _itemTeleportEditingField == 1 ? _itemTeleportEditText.Insert(_itemTeleportCaretPosition, "|") : data.TeleportRoom.ToString();
        string teleportXText = _itemTeleportEditing && _itemTeleportEditingField == 2 ? _itemTeleportEditText.Insert(_itemTeleportCaretPosition, "|") : data.Tx.ToString();
        string teleportYText = _itemTeleportEditing && _itemTeleportEditingField == 3 ? _itemTeleportEditText.Insert(_itemTeleportCaretPosition, "|") : data.Ty.ToString();
        rows.Add(new TileInfoRow($"Teleport Room: {teleportRoomText}"));
        rows.Add(new TileInfoRow($"Teleport X: {teleportXText}"));
        rows.Add(new TileInfoRow($"Teleport Y: {teleportYText}"));
        // The header is followed by one row per attached trigger id, numbered from 1 in list order
        // and labelled through ResolveTriggerLabel.
        rows.Add(new TileInfoRow("Triggers:"));
        for (int i = 0; i < data.AttachedTriggerIds.Count; i++)
        {
            rows.Add(new TileInfoRow($"  [{i + 1}] {ResolveTriggerLabel(data.AttachedTriggerIds[i])}"));
        }
        return rows;
    }

    /// <summary>
    /// Animated objects get only the color, hue, tint and trigger rows, built the same way as for
    /// items.
    /// </summary>
    private List<TileInfoRow> BuildAnimatedEntityInfoRows(AnimatedEntity animated, AnimatedEntityData data)
    {
        List<TileInfoRow> rows = new();
        // This seeds the data's replacements from the live entity only when the data has none, as
        // the item builder does.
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
        rows.Add(new TileInfoRow($"Color Replace ({(data.ColorReplacements?.Count ?? 0)})"));
        rows.Add(new TileInfoRow($"Hue: {MathF.Round(data.Hue, 1)}", () => AdjustAnimatedHue(data, animated, -TileHueStep), () => AdjustAnimatedHue(data, animated, TileHueStep)));
        rows.Add(new TileInfoRow($"Tint: {GetTintLabel(data.TintColor?.ToColor())}"));
        rows.Add(new TileInfoRow("Triggers:"));
        for (int i = 0; i < data.AttachedTriggerIds.Count; i++)
        {
            rows.Add(new TileInfoRow($"  [{i + 1}] {ResolveTriggerLabel(data.AttachedTriggerIds[i])}"));
        }
        return rows;
    }

    /// <summary>
    /// A null, empty or whitespace-only id is shown as "-".
    /// </summary>
    private static string LabelValue(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;

    /// <summary>
    /// A missing tint shows "None". Otherwise the label gives decimal R,G,B and leaves out alpha.
    /// </summary>
    private static string GetTintLabel(Color? tint)
    {
        if (!tint.HasValue)
        {
            return "None";
        }
        Color color = tint.Value;
        return $"{color.R},{color.G},{color.B}";
    }

    /// <summary>
    /// The label is six uppercase hex digits for RGB with alpha left out, so (255, 128, 0) becomes
    /// "FF8000".
    /// </summary>
    private static string ColorToHexLabel(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// An untinted tile starts from white. The method returns false only when the tile already had
    /// a tint and AdjustColor left it unchanged. An untinted tile always gets an explicit tint and
    /// reports a change, even when all deltas are zero.
    /// </summary>
    private static bool AdjustTileTintChannel(TileInstance tile, int dr, int dg, int db)
    {
        Color current = tile.TintColor ?? Color.White;
        Color updated = AdjustColor(current, dr, dg, db, 0);
        if (current == updated && tile.TintColor.HasValue)
        {
            return false;
        }
        tile.TintColor = updated;
        return true;
    }
}
