/*
 * Editor-side support for the game class: it hit-tests a room's tiles for selection, rebuilds live
 * tiles from saved placement data, and drives a per-room undo/redo history of JSON snapshots.
 * Selection walks the room's tile list from the end, so later entries (drawn on top) come first.
 * Loading goes through CreateTileInstanceFromPlacementData and the Parse helpers, which map
 * missing or unknown text to defaults. For undo, CaptureRoomEditorUndoPayloadBytes serializes deep
 * copies of one room's map, entities, animated entities and checkpoints, plus the whole trigger
 * set. ApplyRoomEditorUndoPayloadBytes writes such a snapshot back into both the saved data and
 * the live room, then resets selection and caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Selvador.Core;
using Selvador.Data;
using Selvador.Editor;
using Selvador.Entities;
using Selvador.UI;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Tile hits gathered for selection; the restore path clears it together with
        /// _selectionStackIndex because it would otherwise point at tile objects no longer in the
        /// room.
        /// </summary>
        private List<TileInstance> _selectionStack = new();

        /// <summary>
        /// Returns every tile on the given layer whose selection area contains pos, top-most first,
        /// because the loop runs from the end of the tile list.
        /// </summary>
        private List<TileInstance> GetTilesAtPosition(Room room, Vector2 pos, int layer)
        {
            var tiles = new List<TileInstance>();
            // Iterate in reverse to find top-most tiles first
            for (int i = room.Map.Tiles.Count - 1; i >= 0; i--)
            {
                var t = room.Map.Tiles[i];
                if (t.Layer != layer) continue;
                SpriteDefinition def;
                // Sprite tiles whose sprite cannot be resolved are skipped, but shape tiles (rect,
                // water, bezier and so on) are still hit-tested even when the lookup fails, since
                // they need no sprite.
                if (!TryGetTileSprite(t, out def) && t.Kind == TileKind.Sprite) continue;

                if (TileSelectionContainsPoint(t, def, pos))
                    tiles.Add(t);
            }
            return tiles;
        }

        /// <summary>
        /// Same as GetTilesAtPosition, but in Tile mode, hit-tests all non-protected tiles
        /// (not just the active editor layer). Tiles on the active editor layer are listed first,
        /// followed by hits on other layers. Other modes unchanged.
        /// </summary>
        private List<TileInstance> GetTilesAtPositionForSelection(Room room, Vector2 pos)
        {
            // Outside Tile mode only the active editor layer is searched, exactly as
            // GetTilesAtPosition does.
            if (_editorMode != EditorPlacementMode.Room)
                return GetTilesAtPosition(room, pos, _editorLayer);

            var tiles = new List<TileInstance>();
            for (int i = room.Map.Tiles.Count - 1; i >= 0; i--)
            {
                var t = room.Map.Tiles[i];
                // Locked tiles can never be picked here, whatever their layer.
                if (t.Locked) continue;
                SpriteDefinition def;
                if (!TryGetTileSprite(t, out def) && t.Kind == TileKind.Sprite) continue;
                if (TileSelectionContainsPoint(t, def, pos))
                    tiles.Add(t);
            }

            // With zero or one hit there is nothing to reorder.
            if (tiles.Count <= 1)
                return tiles;

            // Stable reorder: hits on the active layer keep their top-most-first order and come
            // first, then the other hits follow in their own order. Example with editor layer 2
            // and hits [A(2), B(1), C(2)]: fromLayer is [A, C], then B is appended, giving [A, C,
            // B].
            var fromLayer = tiles.Where(tile => tile.Layer == _editorLayer).ToList();
            if (fromLayer.Count == tiles.Count)
                return fromLayer;
            foreach (var t in tiles)
            {
                if (t.Layer != _editorLayer)
                    fromLayer.Add(t);
            }
            return fromLayer;
        }

        /// <summary>
        /// Builds a live tile from saved placement data; returns null for null input, and the
        /// restore loop drops such entries. Fields shared by all kinds are set first, and sprite
        /// tiles return before any shape-only field is touched. defaultSize is used when a shape
        /// has no positive width or height.
        /// </summary>
        private TileInstance CreateTileInstanceFromPlacementData(TilePlacementData t, int defaultSize)
        {
            if (t == null) return null;
            var kind = ParseTileKind(t.Kind);
            var tile = new TileInstance(t.SpriteName, t.X, t.Y, t.Layer,
                t.StretchX, t.StretchY, t.RepeatX, t.RepeatY,
                t.RepeatOffsetX, t.RepeatOffsetY, t.RotationDeg)
            {
                TileId = t.Id?.Trim() ?? string.Empty,
                FlipH = t.FlipH,
                FlipV = t.FlipV,
                Hue = t.Hue,
                CropX = t.CropX,
                CropY = t.CropY,
                CropWidth = t.CropWidth,
                CropHeight = t.CropHeight,
                TintColor = t.TintColor?.ToColor(),
            };
            // Copies each color replacement channel by channel into new objects, so the tile never
            // shares them with the saved data; a missing list becomes an empty one.
            tile.ColorReplacements = t.ColorReplacements?.Select(r => new ColorReplaceData
            {
                From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                To   = new ColorData { R = r.To.R,   G = r.To.G,   B = r.To.B,   A = r.To.A   },
            }).ToList() ?? new List<ColorReplaceData>();
            tile.SkewV = t.SkewV;
            tile.SkewH = t.SkewH;
            tile.SkewEasing = ParseTileSkewEasing(t.SkewEasing);
            tile.Locked = t.Locked;
            // The saved flag is an integer; any nonzero value counts as modifiable.
            tile.Modifiable = t.Modifiable != 0;
            tile.LightingMode = ParseLightingMode(t.LightingMode);
            tile.IsDynamicLight = t.IsDynamicLight;
            // Non-positive saved light values mean "not set" and get defaults: intensity 0 becomes
            // 1.0, range 0 becomes 160, angle 0 becomes 360 (a full circle).
            tile.LightIntensity = t.LightIntensity > 0.0f ? t.LightIntensity : 1.0f;
            tile.LightRange = t.LightRange > 0.0f ? t.LightRange : 160.0f;
            tile.LightAngleDeg = t.LightAngleDeg > 0.0f ? t.LightAngleDeg : 360.0f;
            tile.LightRotationDeg = t.LightRotationDeg;
            // Core size is only floored: a negative value becomes 0, while 0 and positive values
            // are kept.
            tile.LightCoreWidth = t.LightCoreWidth >= 0.0f ? t.LightCoreWidth : 0.0f;
            tile.LightCoreHeight = t.LightCoreHeight >= 0.0f ? t.LightCoreHeight : 0.0f;
            tile.LightIgnoreCollision = t.LightIgnoreCollision;
            // Bloom is forced into 0..255; for example 300 becomes 255 and -5 becomes 0.
            tile.BloomIntensity = Math.Clamp(t.BloomIntensity, 0, 255);
            if (kind == TileKind.Sprite)
                return tile;
            tile.Kind = kind;
            // A shape saved with width 0 and a tile size of 16 gets a 16-wide shape.
            tile.ShapeWidth = t.Width > 0 ? t.Width : defaultSize;
            tile.ShapeHeight = t.Height > 0 ? t.Height : defaultSize;
            // Shapes default to opaque white when no fill was saved; the water and climbable
            // checks below replace that default with their own translucent colors, but only when
            // the save had no fill of its own.
            tile.FillColor = (t.FillColor ?? new ColorData { R = 255, G = 255, B = 255, A = 255 }).ToColor();
            tile.StrokeColor = t.StrokeColor?.ToColor();
            tile.ClimbKind = ParseClimbableKind(t.ClimbKind);
            if (kind == TileKind.Water && t.FillColor == null)
                tile.FillColor = new Color(40, 120, 200, 70);
            if (kind == TileKind.Climbable && t.FillColor == null)
                tile.FillColor = new Color(160, 110, 200, 90);
            if (kind == TileKind.Horizon)
            {
                // A null saved value keeps the tile's own initial horizon value; the three shape
                // parameters are then clamped to 0..100.
                tile.HorizonSeed = t.HorizonSeed ?? tile.HorizonSeed;
                tile.HorizonFlatness = Math.Clamp(t.HorizonFlatness ?? tile.HorizonFlatness, 0, 100);
                tile.HorizonRoughness = Math.Clamp(t.HorizonRoughness ?? tile.HorizonRoughness, 0, 100);
                tile.HorizonCrevices = Math.Clamp(t.HorizonCrevices ?? tile.HorizonCrevices, 0, 100);
            }
            if (kind == TileKind.Bezier)
            {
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
                    // Without saved points, eight corner points of a chamfered rectangle are
                    // generated, each point's handles set to its previous and next neighbor. Width
                    // and height are floored at 8 and the chamfer is a quarter of the smaller
                    // side. Example: width 32, height 16 gives k = 4 and points (0,4), (4,0),
                    // (28,0), (32,4), (32,12), (28,16), (4,16), (0,12).
                    float s = Math.Max(8, tile.ShapeWidth);
                    float h = Math.Max(8, tile.ShapeHeight);
                    float k = MathF.Min(s, h) * 0.25f;
                    var p0 = new Vector2(0, k);
                    var p1 = new Vector2(k, 0);
                    var p2 = new Vector2(s - k, 0);
                    var p3 = new Vector2(s, k);
                    var p4 = new Vector2(s, h - k);
                    var p5 = new Vector2(s - k, h);
                    var p6 = new Vector2(k, h);
                    var p7 = new Vector2(0, h - k);
                    tile.BezierPoints = new List<BezierPoint>
                    {
                        new BezierPoint { Position = p0, HandleIn = p7, HandleOut = p1 },
                        new BezierPoint { Position = p1, HandleIn = p0, HandleOut = p2 },
                        new BezierPoint { Position = p2, HandleIn = p1, HandleOut = p3 },
                        new BezierPoint { Position = p3, HandleIn = p2, HandleOut = p4 },
                        new BezierPoint { Position = p4, HandleIn = p3, HandleOut = p5 },
                        new BezierPoint { Position = p5, HandleIn = p4, HandleOut = p6 },
                        new BezierPoint { Position = p6, HandleIn = p5, HandleOut = p7 },
                        new BezierPoint { Position = p7, HandleIn = p6, HandleOut = p0 },
                    };
                }
            }
            // Decided from the raw saved values, not the defaulted ones above, so a tile is a
            // dynamic light source only if it is flagged as one or has a positive saved range or
            // intensity.
            tile.IsDynamicLightSource = t.IsDynamicLight || t.LightRange > 0f || t.LightIntensity > 0f;
            return tile;
        }

        /// <summary>
        /// Case- and whitespace-insensitive; empty or unrecognised text falls back to Sprite, so
        /// unknown kinds load as sprite tiles.
        /// </summary>
        private static TileKind ParseTileKind(string kind)
        {
            if (string.IsNullOrWhiteSpace(kind)) return TileKind.Sprite;
            switch (kind.Trim().ToLowerInvariant())
            {
                case "rect": return TileKind.Rect;
                case "ellipse": return TileKind.Ellipse;
                case "bezier": return TileKind.Bezier;
                case "water": return TileKind.Water;
                case "climbable": return TileKind.Climbable;
                case "horizon": return TileKind.Horizon;
                default: return TileKind.Sprite;
            }
        }

        /// <summary>
        /// Only "sider" and "sidel" (any case, trimmed) select a side; anything else, including
        /// empty text, is Back.
        /// </summary>
        private static ClimbableKind ParseClimbableKind(string kind)
        {
            if (string.IsNullOrWhiteSpace(kind)) return ClimbableKind.Back;
            return kind.Trim().ToLowerInvariant() switch
            {
                "sider" => ClimbableKind.SideR,
                "sidel" => ClimbableKind.SideL,
                _ => ClimbableKind.Back,
            };
        }

        private static TileSkewEasing ParseTileSkewEasing(string? easing)
        {
            if (string.IsNullOrWhiteSpace(easing))
                return TileSkewEasing.Linear;

            // All characters other than letters and digits are removed before matching, so
            // "Linear-2 px" becomes "linear2px" (Linear2) and "Ease_In_Out" becomes "easeinout"
            // (EaseInOut); anything unmatched is Linear.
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
                _ => TileSkewEasing.Linear,
            };
        }

        /// <summary>
        /// The history only exists while the editor is enabled and is created lazily with the
        /// default session file path. It follows one room at a time: when the current room differs
        /// from the tracked one, a fresh snapshot of this room becomes the new baseline and the
        /// history is reset to it.
        /// </summary>
        private void EnsureMapEditorUndoHistoryInitialized(Room room)
        {
            if (!_editorEnabled)
                return;
            _mapEditorUndoHistory ??= new MapEditorUndoHistory(MapEditorUndoHistory.GetDefaultSessionFilePath());
            if (_mapEditorUndoHistory.TrackedRoomId != room.Id)
            {
                var bytes = CaptureRoomEditorUndoPayloadBytes(room);
                _mapEditorUndoHistory.ResetRoom(room.Id, bytes);
            }
        }

        /// <summary>
        /// True while any text field or the file browser has focus, so the Ctrl+Z and Ctrl+Y
        /// hotkeys do not fire while the user is typing.
        /// </summary>
        private bool IsMapEditorUndoHotkeyBlocked(bool anyTextEditingFromWindows, KeyboardState keyboard)
        {
            if (anyTextEditingFromWindows || _roomNameEditing || _groupNameEditing || _outlinerRenaming || _mapWidthEditing
                || _mapHeightEditing || _startRoomIdEditing || _startXEditing || _startYEditing || _screenChangeFadeEditing
                || _generalSettingsRoomTitleColorHexEditing || _tileTintHexEditing || _colorReplaceHexEditing || _itemTeleportEditing)
                return true;
            if (_fileBrowserDialog.IsOpen)
                return true;
            return false;
        }

        private void TryHandleMapEditorUndoRedoHotkeys(Room room, KeyboardState keyboard)
        {
            if (_world == null || room == null)
                return;
            // Either Control key must be held; with nothing recorded there is nothing to do.
            if (!keyboard.IsKeyDown(Keys.LeftControl) && !keyboard.IsKeyDown(Keys.RightControl))
                return;
            if (_mapEditorUndoHistory == null)
                return;
            bool undo = IsKeyJustPressed(Keys.Z, keyboard);
            bool redo = IsKeyJustPressed(Keys.Y, keyboard);
            if (!undo && !redo)
                return;
            // If Z and Y are both pressed in the same frame, undo wins.
            if (undo)
            {
                if (!_mapEditorUndoHistory.TryUndo(out var p) || p == null)
                    return;
                ApplyRoomEditorUndoPayloadBytes(room, p);
            }
            else
            {
                if (!_mapEditorUndoHistory.TryRedo(out var p) || p == null)
                    return;
                ApplyRoomEditorUndoPayloadBytes(room, p);
            }
            // The room now matches a stored snapshot, so the unsaved-changes flag is cleared.
            _editorDirty = false;
        }

        /// <summary>
        /// Each part is serialized and deserialized again with the saver's options, which gives
        /// independent copies that later edits cannot change. Only the room's map, entities,
        /// animated entities and checkpoints are kept, but the whole trigger set is captured, so
        /// restoring also replaces triggers for every room.
        /// </summary>
        private byte[] CaptureRoomEditorUndoPayloadBytes(Room room)
        {
            var opt = GameDataSaver.GetOptions();
            int rid = room.Id;
            // A room with no saved map is stored as a null map; the restore path then creates an
            // empty map sized to the room.
            var mapSrc = _data.RoomMaps.FirstOrDefault(m => m.RoomId == rid);
            var map = mapSrc == null
                ? null
                : JsonSerializer.Deserialize<RoomMapData>(JsonSerializer.Serialize(mapSrc, opt), opt);
            var ents = JsonSerializer.Deserialize<List<EntityData>>(
                JsonSerializer.Serialize(_data.Entities.Where(e => e.RoomId == rid).ToList(), opt), opt) ?? new List<EntityData>();
            var anims = JsonSerializer.Deserialize<List<AnimatedEntityData>>(
                JsonSerializer.Serialize(_data.AnimatedEntities.Where(a => a.RoomId == rid).ToList(), opt), opt) ?? new List<AnimatedEntityData>();
            // Makes sure the checkpoint list exists before filtering it; this also changes the
            // shared data.
            _data.Checkpoints ??= new List<CheckpointData>();
            var cps = JsonSerializer.Deserialize<List<CheckpointData>>(
                JsonSerializer.Serialize(_data.Checkpoints.Where(c => c.RoomId == rid).ToList(), opt), opt) ?? new List<CheckpointData>();
            var trig = JsonSerializer.Deserialize<TriggerSetData>(
                JsonSerializer.Serialize(_data.Triggers ?? new TriggerSetData(), opt), opt) ?? new TriggerSetData();
            var payload = new RoomEditorUndoPayload
            {
                RoomId = rid,
                Map = map,
                Entities = ents,
                AnimatedEntities = anims,
                Checkpoints = cps,
                Triggers = trig,
            };
            return JsonSerializer.SerializeToUtf8Bytes(payload, opt);
        }

        /// <summary>
        /// Snapshots are ignored when they fail to parse or belong to another room, and nothing is
        /// changed in that case. After that the order matters: platforms are unregistered while the
        /// old entities are still listed, data lists are replaced before live objects are rebuilt
        /// from them, and selection and caches are reset last.
        /// </summary>
        private void ApplyRoomEditorUndoPayloadBytes(Room room, ReadOnlySpan<byte> utf8Json)
        {
            var opt = GameDataSaver.GetOptions();
            var payload = JsonSerializer.Deserialize<RoomEditorUndoPayload>(utf8Json, opt);
            if (payload == null || payload.RoomId != room.Id)
                return;

            // Old animated entities are removed from the moving-platform manager before they leave
            // the room, so no stale platforms stay registered.
            foreach (var e in room.Entities.ToList())
            {
                if (e.RoomId != room.Id) continue;
                if (e is AnimatedEntity oldAnimForUnreg)
                    _movingPlatformManager?.UnregisterPlatform(oldAnimForUnreg);
            }

            _data.Triggers ??= new TriggerSetData();
            // The global trigger list is cleared and refilled with copies from the snapshot, with
            // their events normalized.
            _data.Triggers.Triggers.Clear();
            if (payload.Triggers?.Triggers != null)
            {
                foreach (var t in payload.Triggers.Triggers)
                {
                    var copy = JsonSerializer.Deserialize<TriggerData>(
                        JsonSerializer.Serialize(t, opt), opt);
                    if (copy != null)
                    {
                        copy.NormalizeEvents();
                        _data.Triggers.Triggers.Add(copy);
                    }
                }
            }

            _data.Checkpoints ??= new List<CheckpointData>();
            _data.Checkpoints.RemoveAll(c => c.RoomId == room.Id);
            foreach (var c in payload.Checkpoints)
            {
                var copy = JsonSerializer.Deserialize<CheckpointData>(
                    JsonSerializer.Serialize(c, opt), opt);
                if (copy != null)
                    _data.Checkpoints.Add(copy);
            }

            // The room's entries are removed from both the data lists and the live entity list;
            // they are all recreated from the snapshot below.
            _data.Entities.RemoveAll(e => e.RoomId == room.Id);
            room.Entities.RemoveAll(e => e.RoomId == room.Id);
            _data.AnimatedEntities.RemoveAll(a => a.RoomId == room.Id);

            RoomMapData mapNew;
            if (payload.Map != null)
            {
                mapNew = JsonSerializer.Deserialize<RoomMapData>(
                        JsonSerializer.Serialize(payload.Map, opt), opt)
                    ?? new RoomMapData { RoomId = room.Id, Width = room.PixelWidth, Height = room.PixelHeight };
            }
            else
            {
                mapNew = new RoomMapData { RoomId = room.Id, Width = room.PixelWidth, Height = room.PixelHeight };
                mapNew.SetTiles(new List<TilePlacementData>(), opt);
            }
            // The map's room id is forced to this room. An existing map entry is replaced in place
            // so list order is kept; otherwise the map is added.
            mapNew.RoomId = room.Id;
            int mapIdx = _data.RoomMaps.FindIndex(m => m.RoomId == room.Id);
            if (mapIdx >= 0)
                _data.RoomMaps[mapIdx] = mapNew;
            else
                _data.RoomMaps.Add(mapNew);

            // Live tiles are rebuilt from the map data, using the configured tile size as the
            // default shape size.
            room.Map.Tiles.Clear();
            int ts = _data.Settings.TileSize;
            foreach (var t in mapNew.Tiles)
            {
                var tile = CreateTileInstanceFromPlacementData(t, ts);
                if (tile != null)
                    room.Map.Tiles.Add(tile);
            }

            room.SetNamesByLanguage(mapNew.GetNamesByLanguage());

            // The cached tile groups for this room are dropped and reloaded from the restored map.
            if (_tileGroups.ContainsKey(room.Id))
                _tileGroups.Remove(room.Id);
            LoadGroupsForRoom(room, mapNew);

            foreach (var entData in payload.Entities)
            {
                var copy = JsonSerializer.Deserialize<EntityData>(
                    JsonSerializer.Serialize(entData, opt), opt);
                if (copy == null) continue;
                // Restored entities are forced onto this room, mirroring the room filter used when
                // the snapshot was captured.
                copy.RoomId = room.Id;
                _data.Entities.Add(copy);
                var entity = EntityFactory.Create(copy, _textures, _spriteLookupById);
                room.Entities.Add(entity);
            }

            foreach (var animData in payload.AnimatedEntities)
            {
                var copy = JsonSerializer.Deserialize<AnimatedEntityData>(
                    JsonSerializer.Serialize(animData, opt), opt);
                if (copy == null) continue;
                copy.RoomId = room.Id;
                _data.AnimatedEntities.Add(copy);
                AnimatedEntity animEntity = AnimatedEntityFactory.Create(copy, _textures, _spriteLookupById, _flags, room.PixelWidth, room.PixelHeight, Math.Max(1, _data.Settings.MapWidth));
                // Moving to another room is handed to the world so the entity is moved between
                // rooms; entities with any solid sprite are registered as moving platforms again.
                animEntity.OnRoomChanged = (oldRoomId, newRoomId) => _world?.TransferEntity(animEntity, oldRoomId, newRoomId);
                room.Entities.Add(animEntity);
                if (animEntity.HasAnySolidSprite())
                    _movingPlatformManager?.RegisterPlatform(animEntity);
            }

            // Selection, bezier edit state and the info scroll are cleared because they refer to
            // tile objects that were just replaced.
            ClearRoomSelection();
            _selectionStack.Clear();
            _selectionStackIndex = 0;
            _selectedBezierPointIndex = -1;
            _bezierHandleMode = BezierHandleMode.None;
            _bezierDragging = false;
            _tileInfoScroll = 0;

            // Collision, cloud and layer-1 caches were built from the old tiles, so they are
            // marked for rebuilding.
            room.InvalidateLayer2CollisionMask();
            room.InvalidateCloudMask();
            room.InvalidateLayer1Cache();
            _layer1NeedsCache = true;

            SaveCurrentRoomMap(room, false);

            // The checkpoint lookup is rebuilt case-insensitively from all checkpoints, skipping
            // entries without an id, and the animated entity editor gets the new list.
            _checkpointLookup = _data.Checkpoints?
                .Where(c => !string.IsNullOrEmpty(c.Id))
                .ToDictionary(c => c.Id, c => c, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, CheckpointData>(StringComparer.OrdinalIgnoreCase);
            _animatedEntityEditor?.SetCheckpoints(_data.Checkpoints);
        }

        /// <summary>
        /// Grid size falls back to 256 when data or settings are not loaded.
        /// </summary>
        private int GridWidth => _data?.Settings?.MapWidth ?? 256;
        private int GridHeight => _data?.Settings?.MapHeight ?? 256;
    }
}
