/*
 * Turns loaded game data into runtime rooms, tiles and entities. Build walks each room map,
 * converts its tile placements through CreateTileInstance and the Parse helpers, and derives each
 * room's size, grid neighbours and localized names. It then creates plain and animated entities
 * through their factories and attaches each one to the room whose id it names. Rooms sit on a
 * row-major grid MapWidth columns wide, so neighbour ids are computed from the room id. The three
 * returned lists hold the same entity objects that the rooms hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;

namespace Selvador.World;

public static class WorldBuilder
{
    /// <summary>
    /// Builds every room before any entity, because attaching entities needs the finished rooms
    /// looked up by id.
    /// </summary>
    public static (List<Room> rooms, List<Entity> entities, List<AnimatedEntity> animatedEntities) Build(GameData data, IReadOnlyDictionary<string, Texture2D> textures, IReadOnlyDictionary<int, SpriteDefinition> spritesById, FlagMemory flags)
    {
        var rooms = new List<Room>();
        // Holds every room id for the neighbour checks, so a neighbour is only linked when a map
        // with that id exists; duplicate ids collapse into one entry here.
        var roomIds = data.RoomMaps.Select(m => m.RoomId).ToHashSet();

        foreach (var map in data.RoomMaps)
        {
            // Null placements are dropped; the settings' TileSize becomes the default size for
            // shape tiles that give no width or height.
            var tiles = map.Tiles.Where(t => t is not null).Select(t => CreateTileInstance(t, data.Settings.TileSize)).ToList();
            var tilemap = new Tilemap(tiles);

            // A non-positive stored size falls back to the largest tile coordinate plus 100, or to
            // 800 by 600 when the room has no tiles; for example, tiles at X 0 and 350 give width
            // 450.
            var width = map.Width > 0 ? map.Width : (int)(tiles.Any() ? tiles.Max(t => t.X + 100) : 800);
            var height = map.Height > 0 ? map.Height : (int)(tiles.Any() ? tiles.Max(t => t.Y + 100) : 600);

            var roomId = map.RoomId;
            var gridWidth = data.Settings.MapWidth;
            var gridHeight = data.Settings.MapHeight;

            // Each direction is -1 when the grid step leaves the grid or lands on an id with no
            // map.
            var west = TryGetNeighborId(roomId, -1, 0, roomIds, gridWidth, gridHeight, out var westId) ? westId : -1;
            var east = TryGetNeighborId(roomId, 1, 0, roomIds, gridWidth, gridHeight, out var eastId) ? eastId : -1;
            var north = TryGetNeighborId(roomId, 0, -1, roomIds, gridWidth, gridHeight, out var northId) ? northId : -1;
            var south = TryGetNeighborId(roomId, 0, 1, roomIds, gridWidth, gridHeight, out var southId) ? southId : -1;

            var name = string.IsNullOrWhiteSpace(map.Description) ? $"ROOM {roomId}" : map.Description;

            var room = new Room(roomId, name, east, west, north, south, tilemap, width, height);
            // Keys are compared ignoring case, so "english" finds the ENGLISH entry; every blank
            // translation falls back to the English name.
            var localized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ENGLISH"] = string.IsNullOrWhiteSpace(map.Description) ? $"ROOM {roomId}" : map.Description,
                ["FRENCH"] = string.IsNullOrWhiteSpace(map.DescriptionFrench) ? name : map.DescriptionFrench,
                ["GERMAN"] = string.IsNullOrWhiteSpace(map.DescriptionGerman) ? name : map.DescriptionGerman,
                ["SPANISH"] = string.IsNullOrWhiteSpace(map.DescriptionSpanish) ? name : map.DescriptionSpanish,
                ["ITALIAN"] = string.IsNullOrWhiteSpace(map.DescriptionItalian) ? name : map.DescriptionItalian
            };
            room.SetNamesByLanguage(localized);
            rooms.Add(room);
        }

        var entities = new List<Entity>();
        foreach (var entityData in data.Entities)
        {
            // Every entity record produces an entity, whether or not its room exists.
            var entity = EntityFactory.Create(entityData, textures, spritesById);
            entities.Add(entity);
        }

        var animatedEntities = new List<AnimatedEntity>();
        // A null list skips animated entities entirely, and the returned list stays empty.
        if (data.AnimatedEntities != null)
        {
            // Called once, before any animated entity in this build is created.
            AnimatedEntityFactory.ResetIdGeneration();
            // Use virtual screen dimensions for screen-space sprites
            var virtualWidth = data.Settings.VirtualWidth > 0 ? data.Settings.VirtualWidth : 480;
            var virtualHeight = data.Settings.VirtualHeight > 0 ? data.Settings.VirtualHeight : 270;

            foreach (var animEntityData in data.AnimatedEntities)
            {
                // MapWidth is raised to at least 1 before it is passed on.
                var animEntity = AnimatedEntityFactory.Create(
                    animEntityData,
                    textures,
                    spritesById,
                    flags,
                    virtualWidth,
                    virtualHeight,
                    Math.Max(1, data.Settings.MapWidth));
                animatedEntities.Add(animEntity);
            }
        }

        // ToDictionary throws on duplicate keys, so two maps sharing a RoomId make Build fail
        // here.
        var roomsById = rooms.ToDictionary(r => r.Id);
        foreach (var entity in entities)
        {
            // Entities naming a missing room stay in the returned list but belong to no room.
            if (roomsById.TryGetValue(entity.RoomId, out var room))
                room.Entities.Add(entity);
        }

        // Add animated entities to their rooms
        foreach (var animEntity in animatedEntities)
        {
            // Animated entities are appended after the plain ones, so in each room's list they
            // come later.
            if (roomsById.TryGetValue(animEntity.RoomId, out var room))
                room.Entities.Add(animEntity);
        }

        return (rooms, entities, animatedEntities);
    }

    /// <summary>
    /// Treats room ids as row-major grid cells; with gridWidth 10, room 23 is column 3, row 2, so
    /// its east neighbour is 24 and its north neighbour is 13.
    /// </summary>
    private static bool TryGetNeighborId(int roomId, int dx, int dy, HashSet<int> roomIds, int gridWidth, int gridHeight, out int neighborId)
    {
        neighborId = -1;
        // A non-positive grid size gives no neighbours at all, and it also keeps the modulo and
        // division below from dividing by zero.
        if (gridWidth <= 0 || gridHeight <= 0)
            return false;
        var col = roomId % gridWidth;
        var row = roomId / gridWidth;
        col += dx;
        row += dy;
        // Rejects steps off the grid edge, so column 9 never wraps into column 0 of the next row.
        if (col < 0 || row < 0 || col >= gridWidth || row >= gridHeight)
            return false;
        var candidate = row * gridWidth + col;
        if (!roomIds.Contains(candidate))
            return false;
        neighborId = candidate;
        return true;
    }

    /// <summary>
    /// Builds one runtime tile from a placement record; sprite tiles keep only the shared
    /// properties, and shape kinds also get size, colours, climb kind and any kind-specific data.
    /// </summary>
    private static TileInstance CreateTileInstance(TilePlacementData t, int defaultSize)
    {
        var kind = ParseKind(t.Kind);
        // Non-positive light intensity, range and angle fall back to 1, 160 and 360; negative core
        // sizes become 0; bloom is clamped to 0 through 255; missing colour replacements become an
        // empty list.
        var baseTile = new TileInstance(t.SpriteName, t.X, t.Y, t.Layer, t.StretchX, t.StretchY, t.RepeatX, t.RepeatY, t.RepeatOffsetX, t.RepeatOffsetY, t.RotationDeg)
        {
            FlipH = t.FlipH,
            FlipV = t.FlipV,
            Hue = t.Hue,
            CropX = t.CropX,
            CropY = t.CropY,
            CropWidth = t.CropWidth,
            CropHeight = t.CropHeight,
            TintColor = t.TintColor?.ToColor(),
            ColorReplacements = t.ColorReplacements?.Select(r => new ColorReplaceData
            {
                From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
            }).ToList() ?? new List<ColorReplaceData>(),
            SkewV = t.SkewV,
            SkewH = t.SkewH,
            SkewEasing = ParseSkewEasing(t.SkewEasing),
            LightingMode = ParseLightingMode(t.LightingMode),
            IsDynamicLight = t.IsDynamicLight,
            LightIntensity = t.LightIntensity > 0 ? t.LightIntensity : 1f,
            LightRange = t.LightRange > 0 ? t.LightRange : 160f,
            LightAngleDeg = t.LightAngleDeg > 0 ? t.LightAngleDeg : 360f,
            LightRotationDeg = t.LightRotationDeg,
            LightCoreWidth = t.LightCoreWidth >= 0 ? t.LightCoreWidth : 0f,
            LightCoreHeight = t.LightCoreHeight >= 0 ? t.LightCoreHeight : 0f,
            BloomIntensity = Math.Clamp(t.BloomIntensity, 0, 255)
        };

        // Unknown or blank kind strings also land here, because ParseKind maps them to Sprite.
        if (kind == TileKind.Sprite)
        {
            baseTile.Locked = t.Locked;
            baseTile.Modifiable = t.Modifiable != 0;
            return baseTile;
        }

        // Repeats the shared property mapping and adds the shape fields: size defaults to the tile
        // size and the fill colour defaults to opaque white.
        var shapeTile = new TileInstance(t.SpriteName, t.X, t.Y, t.Layer, t.StretchX, t.StretchY, t.RepeatX, t.RepeatY, t.RepeatOffsetX, t.RepeatOffsetY, t.RotationDeg)
        {
            Kind = kind,
            FlipH = t.FlipH,
            FlipV = t.FlipV,
            Hue = t.Hue,
            CropX = t.CropX,
            CropY = t.CropY,
            CropWidth = t.CropWidth,
            CropHeight = t.CropHeight,
            TintColor = t.TintColor?.ToColor(),
            ColorReplacements = t.ColorReplacements?.Select(r => new ColorReplaceData
            {
                From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
            }).ToList() ?? new List<ColorReplaceData>(),
            SkewV = t.SkewV,
            SkewH = t.SkewH,
            SkewEasing = ParseSkewEasing(t.SkewEasing),
            ShapeWidth = t.Width > 0 ? t.Width : defaultSize,
            ShapeHeight = t.Height > 0 ? t.Height : defaultSize,
            FillColor = (t.FillColor ?? new ColorData { R = 255, G = 255, B = 255, A = 255 }).ToColor(),
            StrokeColor = t.StrokeColor?.ToColor(),
            ClimbKind = ParseClimbKind(t.ClimbKind),
            LightingMode = ParseLightingMode(t.LightingMode),
            IsDynamicLight = t.IsDynamicLight,
            LightIntensity = t.LightIntensity > 0 ? t.LightIntensity : 1f,
            LightRange = t.LightRange > 0 ? t.LightRange : 160f,
            LightAngleDeg = t.LightAngleDeg > 0 ? t.LightAngleDeg : 360f,
            LightRotationDeg = t.LightRotationDeg,
            LightCoreWidth = t.LightCoreWidth >= 0 ? t.LightCoreWidth : 0f,
            LightCoreHeight = t.LightCoreHeight >= 0 ? t.LightCoreHeight : 0f,
            BloomIntensity = Math.Clamp(t.BloomIntensity, 0, 255)
        };

        // Water and climbable tiles replace the white default with their own translucent fill, but
        // only when the data gave no fill colour.
        if (kind == TileKind.Water && t.FillColor == null)
        {
            shapeTile.FillColor = new Microsoft.Xna.Framework.Color(40, 120, 200, 70);
        }
        if (kind == TileKind.Climbable && t.FillColor == null)
        {
            shapeTile.FillColor = new Microsoft.Xna.Framework.Color(160, 110, 200, 90);
        }

        // Missing horizon values keep the tile's own defaults; every value ends up clamped to 0
        // through 100.
        if (kind == TileKind.Horizon)
        {
            shapeTile.HorizonSeed = t.HorizonSeed ?? shapeTile.HorizonSeed;
            shapeTile.HorizonFlatness = Math.Clamp(t.HorizonFlatness ?? shapeTile.HorizonFlatness, 0, 100);
            shapeTile.HorizonRoughness = Math.Clamp(t.HorizonRoughness ?? shapeTile.HorizonRoughness, 0, 100);
            shapeTile.HorizonCrevices = Math.Clamp(t.HorizonCrevices ?? shapeTile.HorizonCrevices, 0, 100);
        }

        // An explicit playlist wins; otherwise a non-blank path becomes a one-item playlist with
        // the loop flag; with neither, the playlist stays as the tile made it.
        if (kind == TileKind.Video)
        {
            shapeTile.VideoPath = t.VideoPath ?? string.Empty;
            shapeTile.VideoLoop = t.VideoLoop;
            if (t.Playlist != null)
                shapeTile.VideoPlaylist = t.Playlist;
            else if (!string.IsNullOrWhiteSpace(shapeTile.VideoPath))
                shapeTile.VideoPlaylist = VideoPlaylistData.FromLegacy(shapeTile.VideoPath, shapeTile.VideoLoop);
        }

        // Stored points are copied as absolute positions with their in and out handles.
        if (kind == TileKind.Bezier)
        {
            if (t.BezierPoints != null && t.BezierPoints.Count > 0)
            {
                shapeTile.BezierPoints = t.BezierPoints.Select(p => new BezierPoint
                {
                    Position = new Microsoft.Xna.Framework.Vector2(p.X, p.Y),
                    HandleIn = new Microsoft.Xna.Framework.Vector2(p.InX, p.InY),
                    HandleOut = new Microsoft.Xna.Framework.Vector2(p.OutX, p.OutY)
                }).ToList();
            }
            else
            {
                // An empty or missing point list gets a default rounded rectangle that fits the
                // shape size.
                shapeTile.BezierPoints = BuildDefaultBezierPoints(shapeTile.ShapeWidth, shapeTile.ShapeHeight);
            }
        }

        // Modifiable is stored as a number, and any non-zero value counts as true.
        shapeTile.Locked = t.Locked;
        shapeTile.Modifiable = t.Modifiable != 0;
        return shapeTile;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; anything unrecognised becomes a sprite tile.
    /// </summary>
    private static TileKind ParseKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
            return TileKind.Sprite;
        return kind.Trim().ToLowerInvariant() switch
        {
            "rect" => TileKind.Rect,
            "ellipse" => TileKind.Ellipse,
            "bezier" => TileKind.Bezier,
            "water" => TileKind.Water,
            "climbable" => TileKind.Climbable,
            "horizon" => TileKind.Horizon,
            "video" => TileKind.Video,
            _ => TileKind.Sprite
        };
    }

    /// <summary>
    /// Only "sider" and "sidel" pick a side kind; blank or any other text gives Back.
    /// </summary>
    private static ClimbableKind ParseClimbKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
            return ClimbableKind.Back;
        return kind.Trim().ToLowerInvariant() switch
        {
            "sider" => ClimbableKind.SideR,
            "sidel" => ClimbableKind.SideL,
            _ => ClimbableKind.Back
        };
    }

    private static TileSkewEasing ParseSkewEasing(string? easing)
    {
        if (string.IsNullOrWhiteSpace(easing))
            return TileSkewEasing.Linear;

        // Drops every character that is not a letter or digit before matching, so "Ease-In Out"
        // becomes "easeinout" and "linear 4 px" becomes "linear4px".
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

    /// <summary>
    /// Only darken and lighten switch lighting on; blank or unknown text gives None.
    /// </summary>
    private static LightingMode ParseLightingMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
            return LightingMode.None;
        return mode.Trim().ToLowerInvariant() switch
        {
            "darken" => LightingMode.Darken,
            "lighten" => LightingMode.Lighten,
            _ => LightingMode.None
        };
    }

    /// <summary>
    /// Produces eight points around a rectangle with cut corners, and each point's handles are its
    /// ring neighbours.
    /// </summary>
    private static List<BezierPoint> BuildDefaultBezierPoints(int width, int height)
    {
        // Sides are raised to at least 8 so the corner inset stays positive.
        var w = Math.Max(8, width);
        var h = Math.Max(8, height);
        // With width 40 and height 20, smooth is 5, giving points (0,5), (5,0), (35,0), (40,5),
        // (40,15), (35,20), (5,20) and (0,15).
        var smooth = MathF.Min(w, h) * 0.25f;
        var tl = new Microsoft.Xna.Framework.Vector2(0, smooth);
        var tr = new Microsoft.Xna.Framework.Vector2(smooth, 0);
        var tr2 = new Microsoft.Xna.Framework.Vector2(w - smooth, 0);
        var r = new Microsoft.Xna.Framework.Vector2(w, smooth);
        var br = new Microsoft.Xna.Framework.Vector2(w, h - smooth);
        var br2 = new Microsoft.Xna.Framework.Vector2(w - smooth, h);
        var bl = new Microsoft.Xna.Framework.Vector2(smooth, h);
        var l = new Microsoft.Xna.Framework.Vector2(0, h - smooth);
        // Listed clockwise; each point takes the previous point as HandleIn and the next as
        // HandleOut, wrapping from the last point back to the first.
        return new List<BezierPoint>
        {
            MakeBezierPoint(tl, l, tr),
            MakeBezierPoint(tr, tl, tr2),
            MakeBezierPoint(tr2, tr, r),
            MakeBezierPoint(r, tr2, br),
            MakeBezierPoint(br, r, br2),
            MakeBezierPoint(br2, br, bl),
            MakeBezierPoint(bl, br2, l),
            MakeBezierPoint(l, bl, tl)
        };
    }

    /// <summary>
    /// The handles are stored as given, as absolute positions.
    /// </summary>
    private static BezierPoint MakeBezierPoint(Microsoft.Xna.Framework.Vector2 pos, Microsoft.Xna.Framework.Vector2 inPos, Microsoft.Xna.Framework.Vector2 outPos)
    {
        return new BezierPoint
        {
            Position = pos,
            HandleIn = inPos,
            HandleOut = outPos
        };
    }
}
