/*
 * Holds the state of one inventory item moving from FromSlot to ToSlot. The constructor starts
 * Progress at 0, and nothing in this class changes Progress or reads IsScrollingOut; the public
 * setters carry all updates.
 */
using System;
using Selvador.Entities;

namespace Selvador.UI
{
    /// <summary>
    /// Represents an animating item in the inventory (for scroll animation).
    /// </summary>
    public class InventoryItemAnimation
    {
        public ItemEntity Item { get; set; }
        public int FromSlot { get; set; }
        public int ToSlot { get; set; }
        public float Progress { get; set; }
        public bool IsScrollingOut { get; set; }

        public InventoryItemAnimation(ItemEntity item, int fromSlot, int toSlot, bool isScrollingOut = false)
        {
            Item = item;
            FromSlot = fromSlot;
            ToSlot = toSlot;
            Progress = 0f;
            IsScrollingOut = isScrollingOut;
        }
    }
}
