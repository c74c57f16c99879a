/*
 * Everything one save slot holds: the game data, the current room, snapshots of the player,
 * inventory, dialogue, bubble dialogue, flags and room recording, and one snapshot per room with
 * the changeable state of its entities.
 */
using Selvador.Core;
using Selvador.Data;

namespace Selvador.SaveLoad
{
    public sealed class GameSaveState
    {
        public GameData? GameData { get; set; }
        public int CurrentRoomId { get; set; }
        public PlayerStateSnapshot? Player { get; set; }
        public InventoryStateSnapshot? Inventory { get; set; }
        public DialogueStateSnapshot? Dialogue { get; set; }
        public BubbleDialogueStateSnapshot? BubbleDialogue { get; set; }
        public FlagMemorySnapshot? Flags { get; set; }
        public RecordingStateSnapshot? Recording { get; set; }
        public List<RoomStateSnapshot> RoomSnapshots { get; set; } = new List<RoomStateSnapshot>();
    }
}
