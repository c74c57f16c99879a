/*
 * Trigger data as stored under "triggers" in game.json: a set of triggers, each with its events,
 * conditions and actions. A trigger from older data may hold a single TriggerEvent and
 * TargetEntityId of its own; NormalizeEvents moves that event into the Events list, so all
 * readers see every event through Events.
 */
using System.Text.Json.Serialization;

namespace Selvador.Data;

public sealed class TriggerSetData
{
    public List<TriggerData> Triggers { get; set; } = new();
}

public sealed class TriggerData
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    // -1 means any room; a room id restricts the trigger to that room.
    public int RoomId { get; set; } = -1;
    public RectData? Rect { get; set; }
    public float TimerSeconds { get; set; }
    public string TargetEntityId { get; set; } = string.Empty;
    // Legacy single event; moved into Events by NormalizeEvents.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TriggerEvent { get; set; }
    public List<TriggerEventData> Events { get; set; } = new();
    public List<TriggerConditionData> Conditions { get; set; } = new();
    public List<TriggerActionData> Actions { get; set; } = new();

    /// <summary>
    /// Makes sure Events exists and, when it is empty, turns a legacy TriggerEvent with its
    /// TargetEntityId into the first event. The legacy field is cleared so the event is not added
    /// again after the list is edited.
    /// </summary>
    public void NormalizeEvents()
    {
        Events ??= new List<TriggerEventData>();
        if (Events.Count == 0 && !string.IsNullOrWhiteSpace(TriggerEvent))
        {
            Events.Add(new TriggerEventData
            {
                TriggerEvent = TriggerEvent,
                TargetEntityId = TargetEntityId ?? string.Empty
            });
        }
        TriggerEvent = null;
    }
}

public sealed class TriggerEventData
{
    public string TriggerEvent { get; set; } = string.Empty;
    public string TargetEntityId { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
}

public sealed class TriggerConditionData
{
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
}

public sealed class TriggerActionData
{
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string DialogueId { get; set; } = string.Empty;
    // -1 means the current room.
    public int RoomId { get; set; } = -1;
    public string TileId { get; set; } = string.Empty;
    public int DurationMs { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public List<TileAttributeChangeData> TileAttributeChanges { get; set; } = new();
}

public sealed class TileAttributeChangeData
{
    public string AttributePath { get; set; } = string.Empty;
    public string TargetValue { get; set; } = string.Empty;
}
