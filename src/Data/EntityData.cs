/*
 * A placed entity as stored in game.json: an item or prop with its room, position, sprite
 * rectangle on a sheet and item settings. Defaults match a fresh entity: visible, consumable and
 * with no teleport target (room and position -1).
 */
namespace Selvador.Data;

public sealed class EntityData
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Inf { get; set; } = string.Empty;
    public string Desc { get; set; } = string.Empty;
    public int RoomId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public SpriteData Sprite { get; set; } = new();
    public string? ItemTile { get; set; }
    public bool Pickable { get; set; }
    public bool Droppable { get; set; }
    public int InvFlag { get; set; }
    public int Flag { get; set; }
    public int DialogueStatus { get; set; }
    public string PickupDialogueId { get; set; } = string.Empty;
    public string DropDialogueId { get; set; } = string.Empty;
    public string ItemDescription { get; set; } = string.Empty;
    public bool ItemSolid { get; set; }
    public bool Consumable { get; set; } = true;
    public bool ConsumeOnUse { get; set; }
    public bool ImmediatelyConsumable { get; set; }
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public List<string> AttachedTriggerIds { get; set; } = new();
    public int TeleportRoom { get; set; } = -1;
    public int Tx { get; set; } = -1;
    public int Ty { get; set; } = -1;
    public int HurtDps { get; set; }
    public int Anim { get; set; }
    public float Hue { get; set; }
    public ColorData? TintColor { get; set; }
    public List<ColorReplaceData>? ColorReplacements { get; set; }
}

/// <summary>The texture key of a sheet and the source rectangle on it.</summary>
public sealed class SpriteData
{
    public string Sheet { get; set; } = "Textures/tiles";
    public RectData Src { get; set; } = new();
}

public sealed class RectData
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
}
