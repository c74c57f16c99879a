/*
 * Holds a saved snapshot of one room: a timestamp, the room id, snapshots of the player, weather,
 * inventory, dialogue and bubble dialogue, and lists of entities, animated entities and platforms.
 * Every member has a public getter and setter.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.DialogueBubbles;
using Selvador.Input;
using Selvador.Player;
using Selvador.Triggers;
using Selvador.World;

namespace Selvador.Core
{
    public sealed class RoomStateSnapshot
    {
        public float Timestamp { get; set; }
        public int RoomId { get; set; }
        public PlayerStateSnapshot PlayerState { get; set; }
        public WeatherStateSnapshot WeatherState { get; set; }
        public InventoryStateSnapshot InventoryState { get; set; }
        public DialogueStateSnapshot DialogueState { get; set; }
        public BubbleDialogueStateSnapshot BubbleDialogueState { get; set; }
        /// <summary>
        /// The three lists start out empty, while the single snapshot references stay null until
        /// they are assigned.
        /// </summary>
        public List<EntityStateSnapshot> Entities { get; set; } = new List<EntityStateSnapshot>();
        public List<AnimatedEntityStateSnapshot> AnimatedEntities { get; set; } = new List<AnimatedEntityStateSnapshot>();
        public List<PlatformStateSnapshot> Platforms { get; set; } = new List<PlatformStateSnapshot>();
    }
}
