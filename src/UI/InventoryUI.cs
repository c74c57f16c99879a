/*
 * Draws the inventory row from an InventoryModel, which it only reads. Draw renders items sitting
 * in their slots, and DrawAnimatingItems renders items in the model's slot animations at an eased,
 * interpolated x with an optional fade. The two calls share a slot layout where index -1 and
 * MaxSlots map to positions just outside the row. An item is drawn by only one of them at a time
 * because Draw skips items with a running slot animation.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Entities;

namespace Selvador.UI
{
    /// <summary>
    /// Inventory drawing only (slots + animated items). All state and rules live
    /// in InventoryModel, which has no MonoGame graphics dependencies.
    /// </summary>
    public sealed class InventoryUI
    {
        private readonly Texture2D _pixel;
        private readonly InventoryModel _inventory;
        /// <summary>
        /// Top-left of slot 0 in screen pixels.
        /// </summary>
        private readonly int SlotStartX;
        private readonly int SlotStartY;

        /// <summary>
        /// Slots are laid out every SlotSize + SlotPadding = 20 pixels.
        /// </summary>
        private const int SlotSize = 18;
        private const int SlotPadding = 2;

        public InventoryUI(Texture2D pixel, InventoryModel inventory, int startX = 4, int startY = 4)
        {
            _pixel = pixel;
            _inventory = inventory;
            SlotStartX = startX;
            SlotStartY = startY;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // Only draw static items (those not currently animating).
            for (int i = 0; i < _inventory.MaxSlots; i++)
            {
                // Items with a slot animation are left to DrawAnimatingItems so they are not drawn
                // twice.
                var item = _inventory.GetSlot(i);
                if (item != null && !IsItemAnimating(item))
                {
                    int slotX = GetSlotX(i);
                    int itemY = SlotStartY + 5;
                    DrawItem(spriteBatch, slotX, itemY, item, 1f);
                }
            }
        }

        public void DrawAnimatingItems(SpriteBatch spriteBatch)
        {
            // Draw items based on their animation state (called after room tiles so
            // scrolling-out items appear over the room background but under Seymour).
            foreach (var anim in _inventory.Animations)
            {
                // Progress runs from 0 to 1 and is eased before interpolating between the two slot
                // positions.
                float eased = EaseInOutCubic(anim.Progress);

                int fromX = GetSlotX(anim.FromSlot);
                int toX = GetSlotX(anim.ToSlot);

                float currentX = Lerp(fromX, toX, eased);
                float alpha = 1f;

                // Items sliding out of the row fade from fully opaque to invisible as the eased
                // progress reaches 1.
                if (anim.IsScrollingOut)
                {
                    // Fade out while scrolling
                    alpha = 1f - eased;
                }

                DrawItem(spriteBatch, (int)currentX, SlotStartY + 5, anim.Item, alpha);
            }
        }

        private void DrawItem(SpriteBatch spriteBatch, int x, int y, ItemEntity item, float alpha)
        {
            // Scales the sprite to fit a 16x16 box keeping its aspect ratio; a 32x16 source gets
            // scale 0.5, is drawn at 16x8 and is offset 4 px down to centre it.
            Rectangle source = item.SourceRect;
            int targetSlotSize = 16;
            
            float scaleX = (float)targetSlotSize / source.Width;
            float scaleY = (float)targetSlotSize / source.Height;
            float scale = Math.Min(scaleX, scaleY);
            
            int scaledW = (int)(source.Width * scale);
            int scaledH = (int)(source.Height * scale);

            // The extra pixel centres the 16 px box inside the 18 px slot.
            int drawX = x + 1 + (targetSlotSize - scaledW) / 2;
            int drawY = y + 1 + (targetSlotSize - scaledH) / 2;
            Rectangle dest = new Rectangle(drawX, drawY, scaledW, scaledH);
            
            spriteBatch.Draw(item.Texture, dest, source, Color.White * alpha);
        }

        private bool IsItemAnimating(ItemEntity item)
        {
            // Checks only slot animations; items that are falling into the room are not in the
            // slots.
            foreach (var anim in _inventory.Animations)
            {
                if (anim.Item == item) return true;
            }
            return false;
        }

        private int GetSlotX(int slotIndex)
        {
            // Handle off-screen slots for animation
            if (slotIndex < 0)
                return SlotStartX - SlotSize - SlotPadding; // -1 = left of slot 0
            if (slotIndex >= _inventory.MaxSlots)
                return SlotStartX + _inventory.MaxSlots * (SlotSize + SlotPadding); // MaxSlots = right of last slot

            // With SlotStartX 4 and 3 slots, slot 0 is at 4, slot 2 at 44, index -1 at -16 and
            // index 3 at 64.
            return SlotStartX + slotIndex * (SlotSize + SlotPadding);
        }

        private float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        private float EaseInOutCubic(float t)
        {
            // Slow at both ends and fastest in the middle, for example 0.25 maps to 0.0625 and
            // 0.75 to 0.9375.
            if (t < 0.5f)
                return 4f * t * t * t;
            return 1f - (float)Math.Pow(-2f * t + 2f, 3) / 2f;
        }
    }
}
