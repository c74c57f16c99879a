/*
 * Describes one animated entity as stored in JSON: its animations, movements, room position, hurt
 * value and optional color and travel-boundary settings. Serialization attributes leave out the
 * optional blocks when they are null and leave out Hue when it is zero, so saved files list them
 * only when set. Two JSON-ignored properties scan the nested animation and movement data on every
 * read instead of caching a result.
 */
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class AnimatedEntityData
{
    public string Id { get; set; } = string.Empty;
    public List<string> AttachedTriggerIds { get; set; } = [];
    public List<AnimationData> Animations { get; set; } = [];

    [JsonConverter(typeof(StringOrNumberConverter))]
    public string ActiveAnimationId { get; set; } = string.Empty;

    public List<MovementData> Movements { get; set; } = [];
    
    public int Type { get; set; }
    public int RoomId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }

    public byte HurtValue { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public float Hue { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ColorData? TintColor { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ColorReplaceData>? ColorReplacements { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TravelBoundaryOffsetsData? TravelBoundaryOffsets { get; set; }

	// True if any animation frame holds a sprite with the Solid flag set.
	[JsonIgnore]
	public bool HasAnySolidSprite
		=> Animations.Exists(a => a.Frames.Exists(f => f.Sprites.Exists(s => s.Solid)));

	// True if any movement has a travel frame crossing a room boundary.
	[JsonIgnore]
	public bool HasCrossRoomMovement
	{
		get
		{
			foreach (MovementData movement in Movements)
				foreach (MovementFrameData frame in movement.MovementFrames)
				{
					if (!string.Equals(frame.Type, "travel",
						StringComparison.OrdinalIgnoreCase)) continue;
					// A travel frame without a numeric fromRoom starts in the entity's own room,
					// and one without a numeric toRoom stays in its start room, so it never
					// counts. Example: with RoomId 4 and only toRoom 5, the frame goes from 4 to 5
					// and the property returns true.
					int fromRoom = frame.Variables.TryGetValue("fromRoom", out System.Text.Json.JsonElement fEl)
						&& fEl.ValueKind == System.Text.Json.JsonValueKind.Number ? fEl.GetInt32() : RoomId;
					int toRoom = frame.Variables.TryGetValue("toRoom", out System.Text.Json.JsonElement tEl)
						&& tEl.ValueKind == System.Text.Json.JsonValueKind.Number ? tEl.GetInt32() : fromRoom;
					if (fromRoom != toRoom) return true;
				}
			return false;
		}
	}
	public bool Locked { get; set; }
}
