/*
 * Holds a room's captured state at one moment, stamped with a time and room id. The player,
 * weather, inventory and dialogue parts are optional and may be null. Entities, animated entities
 * and platforms are kept in lists. WeatherStateSnapshot carries no data.
 */
using System.Collections.Generic;

namespace Selvador.Core;

public sealed class RoomStateSnapshot
{
    public float Timestamp { get; set; }
    public int RoomId { get; set; }
    public PlayerStateSnapshot? PlayerState { get; set; }
    public WeatherStateSnapshot? WeatherState { get; set; }
    public InventoryStateSnapshot? InventoryState { get; set; }
    public DialogueStateSnapshot? DialogueState { get; set; }
    public BubbleDialogueStateSnapshot? BubbleDialogueState { get; set; }
    /// <summary>
    /// Each list starts empty rather than null, so callers can add items without first checking for
    /// null.
    /// </summary>
    public List<EntityStateSnapshot> Entities { get; set; } = new();
    public List<AnimatedEntityStateSnapshot> AnimatedEntities { get; set; } = new();
    public List<PlatformStateSnapshot> Platforms { get; set; } = new();
}

public sealed class WeatherStateSnapshot
{
}
