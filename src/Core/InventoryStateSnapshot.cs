/*
 * Saved inventory state: the item id in each slot (empty string for an empty slot) and the
 * slot-scroll and drop animations that were running, each keyed by item id.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Selvador.Core
{
    public sealed class InventoryStateSnapshot
    {
        public List<string> SlotItemIds { get; set; } = new List<string>();
        public List<InventoryAnimationSnapshot> Animations { get; set; } = new List<InventoryAnimationSnapshot>();
        public List<ItemDropAnimationSnapshot> DropAnimations { get; set; } = new List<ItemDropAnimationSnapshot>();
    }

    public sealed class InventoryAnimationSnapshot
    {
        public string ItemId { get; set; } = string.Empty;
        public int FromSlot { get; set; }
        public int ToSlot { get; set; }
        public float Progress { get; set; }
        public bool IsScrollingOut { get; set; }
    }

    public sealed class ItemDropAnimationSnapshot
    {
        public string ItemId { get; set; } = string.Empty;
        public Vector2 StartPosition { get; set; }
        public Vector2 TargetPosition { get; set; }
        public float Progress { get; set; }
    }
}
