/*
 * Defines the JSON model for animated entities. Each entity owns animations made of timed frames
 * of positioned sprites, and movements made of typed frames whose other settings stay raw JSON.
 * System.Text.Json fills the classes, and a converter keeps the movement type as text whether it
 * was written as a number or a name. Computed helpers read these lists directly and are excluded
 * from serialization. GameFlagReferenceIndex also walks the sprites for their FlagId values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class AnimatedEntityData
{
    public string Id { get; set; } = string.Empty;
    public int Type { get; set; }
    /// <summary>
    /// Also serves as the default fromRoom for travel frames in HasCrossRoomMovement.
    /// </summary>
    public int RoomId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public byte HurtValue { get; set; }
    /// <summary>
    /// Omitted from written JSON while it is 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float Hue { get; set; }

    /// <summary>
    /// When present, forces the rendered sprite to draw as a solid tint. Use for
    /// translucent overlays (shadow mask, flash, fade effects).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ColorData? TintColor { get; set; }

    /// <summary>
    /// Per-sprite palette swaps, evaluated in order.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ColorReplaceData>? ColorReplacements { get; set; }

    /// <summary>
    /// Per-entity overrides for where room-change boundaries are placed. Null
    /// means "follow <c>HitboxData.json</c>" (computed at load time by
    /// <c>AnimatedEntityRuntime</c>); an authored entry wins over the hitbox bbox.
    /// See <c>.cursor/AnimatedEntities.md</c> ("Travel boundary offsets").
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TravelBoundaryOffsetsData? TravelBoundaryOffsets { get; set; }

    /// <summary>
    /// When true, no arrow button (or thumbstick chord) can take control away
    /// from this entity's movement scheduler. Used for Seymour's walker so a
    /// stray button press doesn't interrupt scripted walking moments.
    /// </summary>
    public bool Locked { get; set; }

    [JsonConverter(typeof(StringOrNumberConverter))]
    public string ActiveAnimationId { get; set; } = string.Empty;
    public List<string> AttachedTriggerIds { get; set; } = new();
    /// <summary>
    /// The lists start empty, so an entity whose JSON omits them can be iterated without null
    /// checks.
    /// </summary>
    public List<AnimationData> Animations { get; set; } = new();
    public List<MovementData> Movements { get; set; } = new();

    /// <summary>Convenience: does any state have at least one solid sprite?</summary>
    [JsonIgnore]
    public bool HasAnySolidSprite => Animations.Exists(a =>
        a.Frames.Exists(f => f.Sprites.Exists(s => s.Solid)));

    /// <summary>
    /// True when at least one movement frame is a <c>"travel"</c> with
    /// <c>fromRoom</c> != <c>toRoom</c>.  Each crossing queues
    /// <c>ActorTransferQueue</c> so the film transition can move the actor between
    /// loaded rooms. Authored in Room Studio via <c>_tmp_add_room_crossing.py</c>
    /// or manually in <c>AnimatedEntities/JSON/entities-locked.json</c>.
    /// </summary>
    [JsonIgnore]
    public bool HasCrossRoomMovement
    {
        get
        {
            foreach (var m in Movements)
            {
                foreach (var fr in m.MovementFrames)
                {
                    // Only frames typed "travel", matched without case, are considered; numeric
                    // movement types never count.
                    if (!string.Equals(fr.Type, "travel", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A missing or non-numeric fromRoom falls back to RoomId, and toRoom falls
                    // back to fromRoom. With RoomId 5, {"toRoom":6} counts as a crossing, while
                    // {"fromRoom":5} alone does not. A fractional number such as 6.5 makes
                    // GetInt32 throw.
                    int fromRoom = fr.Variables.TryGetValue("fromRoom", out var fv) && fv.ValueKind == JsonValueKind.Number ? fv.GetInt32() : RoomId;
                    int toRoom = fr.Variables.TryGetValue("toRoom", out var tv) && tv.ValueKind == JsonValueKind.Number ? tv.GetInt32() : fromRoom;
                    if (fromRoom != toRoom)
                        return true;
                }
            }
            return false;
        }
    }
    
}

/// <summary>
/// One named animation; Loop and the optional HurtValue apply to its whole frame list.
/// </summary>
public sealed class AnimationData
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// <c>0</c> (or absent) = play once.
    /// <c>&gt; 0</c> = play exactly that many times.
    /// <c>-1</c> (or any negative) = loop forever.
    /// </summary>
    public int Loop { get; set; }

    /// <summary>
    /// When set, hurtbox targeting only honors this healthState while the entity is
    /// playing this animation. Null = targetable in any animation that includes the
    /// state (legacy behavior). Set via <see cref="Selvador.Entities.AnimatedEntity.SetHurtValue"/>
    /// to scope a healthState (e.g. shield) to a specific pose (e.g. "defend").
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte? HurtValue { get; set; }

    public List<AnimationFrameData> Frames { get; set; } = new();
}

/// <summary>
/// Per-entity overrides for the cross-room travel boundaries.  Each side
/// (<see cref="Exit"/>, <see cref="Spawn"/>) lets an authored entity define where it
/// triggers a transition (and where its walker spawns, for the Spawn side) as a
/// signed center-distance from the room edge — see <c>.cursor/AnimatedEntities.md</c>
/// ("Travel boundary offsets").
/// </summary>
public sealed class TravelBoundaryOffsetsData
{
    /// <summary>
    /// How far past the producing room's edge the entity must walk before the
    /// transition trigger fires (signed: positive = past the edge, negative = before
    /// it within the walkable rail).
    /// </summary>
    public DirectionOffsetsData Exit { get; set; } = new();

    /// <summary>
    /// Where the entity spawns in the consuming room (signed distance from that
    /// room's near edge, measured from the center of the unmodified Spawn sprite).
    /// </summary>
    public DirectionOffsetsData Spawn { get; set; } = new();
}

/// <summary>
/// Per-cardinal-direction signed offsets (in room-relative pixels). Only the
/// element whose direction matches the crossing is consulted; the others are
/// inert. <c>null</c> on a side (or any element left at its default <c>0</c>)
/// means "use the hitbox-bbox default" for that direction.
/// </summary>
public sealed class DirectionOffsetsData
{
    public float N { get; set; }
    public float E { get; set; }
    public float S { get; set; }
    public float W { get; set; }
}

public sealed class AnimationFrameData
{
    public int Time { get; set; }
    /// <summary>
    /// Both HasAnySolidSprite and GameFlagReferenceIndex walk every sprite listed here.
    /// </summary>
    public List<AnimationSpriteData> Sprites { get; set; } = new();
}

public sealed class AnimationSpriteData
{
    public int SpriteId { get; set; }
    /// <summary>
    /// GameFlagReferenceIndex collects positive values as numeric flag keys and ignores 0 or below.
    /// </summary>
    public int FlagId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public float Rotation { get; set; }
    /// <summary>
    /// Horizontal destretch in source pixels. Positive narrows/crops from both
    /// left and right while preserving the sprite's footprint. Negative widens by
    /// tiling.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int StretchX { get; set; }

    /// <summary>
    /// Vertical destretch in source pixels. Positive narrows/crops from both
    /// top and bottom while preserving the sprite's footprint. Negative widens by
    /// tiling, which keeps hitboxes aligned with the visible sprite.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int StretchY { get; set; }
    /// <summary>
    /// Horizontal tile multiplier. The sprite's source region is drawn this many
    /// times left-to-right, stretching the footprint. Default 1.
    /// </summary>
    public int TileH { get; set; } = 1;

    /// <summary>
    /// Vertical tile multiplier. The sprite's source region is drawn this many
    /// times top-to-bottom, stretching the footprint. Default 1.
    /// </summary>
    public int TileV { get; set; } = 1;
    /// <summary>
    /// When true this sprite participates in room fg/bg drawer tests and solid
    /// vertical walls.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Solid { get; set; }
}

/// <summary>
/// A named movement sequence; HasCrossRoomMovement scans every frame of every movement on the
/// entity.
/// </summary>
public sealed class MovementData
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Same semantics as <see cref="AnimationData.Loop"/>.
    /// </summary>
    public int Loop { get; set; }

    public List<MovementFrameData> MovementFrames { get; set; } = new();
}

/// <summary>
/// Type defaults to "0" when the JSON omits it. Every other property of the frame object goes into
/// Variables under its authored name, and lookups there are case-sensitive, so code must ask for
/// "fromRoom" spelled exactly as written.
/// </summary>
public sealed class MovementFrameData
{
    /// <summary>
    /// Numeric index form of <see cref="Type"/>, or <c>-1</c> when <see cref="Type"/> is
    /// a named string (e.g. <c>"travel"</c>) that has no int mapping.
    /// </summary>
    [JsonIgnore]
    public int TypeInt => int.TryParse(Type, out int n) ? n : -1;

    /// <summary>
    /// On-the-wire <c>"type"</c> string. Numeric values are preserved verbatim (so
    /// numeric entries round-trip unchanged); authored frames
    /// may supply a named string like <c>"travel"</c>.
    /// </summary>
    [JsonConverter(typeof(MovementTypeConverter))]
    public string Type { get; set; } = "0";

    /// <summary>
    /// All other variables specific to the type are stored here via JSON extension data, e.g. speed, distance, direction, x, y.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Variables { get; set; } = new();
}

/// <summary>
/// Keeps MovementFrameData.Type as text whatever token type the JSON used, and writes it back in
/// the matching form.
/// </summary>
public sealed class MovementTypeConverter : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Strings are kept verbatim and an integer becomes its text, such as "3". A fraction or a
        // value outside int range becomes "0", and so does null. Objects, arrays and booleans
        // throw JsonException.
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? "0",
            JsonTokenType.Number => reader.TryGetInt32(out int n) ? n.ToString() : "0",
            JsonTokenType.Null => "0",
            _ => throw new JsonException($"Unsupported token type {reader.TokenType} for movement type."),
        };
    }

    /// <summary>
    /// Any string that parses as an int is rewritten on output, so "007" comes back as the number
    /// 7.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        // Round-trip integer types as JSON numbers so existing files don't churn;
        // emit named strings (e.g. "travel") as JSON strings.
        if (int.TryParse(value, out int n))
            writer.WriteNumberValue(n);
        else
            writer.WriteStringValue(value);
    }
}

/// <summary>
/// JsonPropertyName pins each key, so these fields read and write the same names whatever naming
/// policy the serializer options set.
/// </summary>
public sealed class BezierPointData
{
    [JsonPropertyName("x")]
    public float X { get; set; }

    [JsonPropertyName("y")]
    public float Y { get; set; }

    [JsonPropertyName("inX")]
    public float InX { get; set; }

    [JsonPropertyName("inY")]
    public float InY { get; set; }

    [JsonPropertyName("outX")]
    public float OutX { get; set; }

    [JsonPropertyName("outY")]
    public float OutY { get; set; }
}
