/*
 * Groups one room's map, triggers, entities, animated entities and checkpoints into one object.
 * The lists start empty rather than null.
 */
using System.Collections.Generic;
using Selvador.Data;

namespace Selvador.Editor;

/// <summary>JSON body for one undo snapshot (affects the current editor room only).</summary>
public sealed class RoomEditorUndoPayload
{
    public int RoomId { get; set; }
    public RoomMapData? Map { get; set; }
    public TriggerSetData? Triggers { get; set; }
    public List<EntityData> Entities { get; set; } = new();
    public List<AnimatedEntityData> AnimatedEntities { get; set; } = new();
    public List<CheckpointData> Checkpoints { get; set; } = new();
}
