/*
 * Holds a fixed row of item slots and the timed animations that move items into, along and out of
 * that row, without drawing anything. Pickups insert at slot 0 and push the others right, and may
 * eject the last one. Drops and removals take items out, shift the rest left and start a fall into
 * the room. Falls end at a resting spot that FindSafeDropPosition picks from the room's solid and
 * cloud pixels. Every change of an item's RoomId is reported through OnItemRoomChanged. Update
 * must be called each frame so animations advance and IsAnimating clears, since most mutating
 * calls are refused while it is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Selvador.Entities;
using Selvador.World;

namespace Selvador.UI
{
    /// <summary>
    /// Inventory state and rules (slots, animations, pickups/drops).
    /// This class has no MonoGame graphics dependencies, making it unit-testable.
    /// </summary>
    public sealed class InventoryModel
    {
        /// <summary>
        /// Slot 0 is the leftmost slot and a null entry is an empty slot; the array length is kept
        /// equal to _maxSlots.
        /// </summary>
        private ItemEntity[] _slots;
        private int _maxSlots;
        /// <summary>
        /// Progress units per second, so a slot animation runs from 0 to 1 in 0.25 seconds.
        /// </summary>
        private const float AnimationSpeed = 4f;
        /// <summary>
        /// A world drop takes 0.5 seconds to go from its start to its resting position.
        /// </summary>
        private const float DropAnimationSpeed = 2f;
        private const float DropXOffsetPerItem = 24f;  // 16px item + 8px gap for horizontal stacking

        /// <summary>
        /// Called with the previous room id, the new room id and the item; -1 is used when the item
        /// is held in the inventory or discarded.
        /// </summary>
        public Action<int, int, ItemEntity> OnItemRoomChanged { get; set; }

        public int MaxSlots => _maxSlots;
        public IReadOnlyList<ItemEntity> Slots => _slots;
        public IReadOnlyList<InventoryItemAnimation> Animations => _animations;
        public IReadOnlyList<ItemDropAnimation> DropAnimations => _dropAnimations;
        /// <summary>
        /// Used as a guard by TryPickup, TryDropTop, SpawnItemDrop and TryRemoveItem with
        /// spawnDrop, so those calls are refused until Update has finished every running animation.
        /// </summary>
        public bool IsAnimating => _animations.Count > 0 || _dropAnimations.Count > 0;

        private readonly List<InventoryItemAnimation> _animations = new();
        private readonly List<ItemDropAnimation> _dropAnimations = new();

        public InventoryModel(int maxSlots = 3)
        {
            // At least one slot always exists, so slot 0 can be indexed without a length check.
            _maxSlots = Math.Max(1, maxSlots);
            _slots = new ItemEntity[_maxSlots];
        }

        public void ClearForNewGame()
        {
            for (int i = 0; i < _maxSlots; i++) _slots[i] = null;
            _animations.Clear();
            _dropAnimations.Clear();
        }

        /// <summary>
        /// Resizes the slot array, keeping the leftmost slots; if shrinking below the held item
        /// count, the surplus items fall into the room when a room and drop point are given.
        /// </summary>
        public void SetMaxSlots(int value, Room currentRoom = null, Vector2? dropPos = null)
        {
            int newMax = Math.Max(1, value);
            int currentItems = _slots.Count(s => s != null);

            // Surplus items are dropped only when both a room and a drop point are known;
            // otherwise the else branch raises newMax so no held item is removed.
            if (newMax < currentItems && currentRoom != null && dropPos.HasValue)
            {
                // Drop extra items to the world
                for (int i = 0; i < currentItems - newMax; i++)
                {
                    // Takes surplus items from index newMax onward; for example 3 items shrunk to
                    // 1 slot drops slot 1 at offset 0 and slot 2 at offset 24 px.
                    int slotIndex = newMax + i;
                    if (slotIndex < _maxSlots && _slots[slotIndex] != null)
                    {
                        var item = _slots[slotIndex];
                        _slots[slotIndex] = null;

                        // Spread items out horizontally so they don't stack on top of each other
                        Vector2 target = dropPos.Value + new Vector2(i * DropXOffsetPerItem, 0);
                        // The drop point is a centre, so half the sprite size is subtracted to get
                        // the top-left corner the fall starts from.
                        Vector2 targetTopLeft = new Vector2(target.X - item.SourceRect.Width / 2f, target.Y - item.SourceRect.Height / 2f);
                        Vector2 safeDropTopLeft = FindSafeDropPosition(currentRoom, target, item);

                        int oldId = item.RoomId;
                        item.RoomId = currentRoom.Id;
                        OnItemRoomChanged?.Invoke(oldId, currentRoom.Id, item);

                        // The item is placed at its start point before the animation is queued so
                        // it is never drawn at its old position for a frame.
                        item.Position = targetTopLeft;
                        _dropAnimations.Add(new ItemDropAnimation(item, targetTopLeft, safeDropTopLeft));
                    }
                }
            }
            else if (newMax < currentItems)
            {
                // If not able to drop (room unknown), just allow visual overflow or keep max
                newMax = currentItems;
            }

            // No resize is needed when the effective size is unchanged, including the case where
            // it was raised back to the current item count.
            if (newMax == _maxSlots) return;

            // Copies only the first Math.Min(old, new) slots; shrinking keeps the leftmost items
            // and growing leaves the new slots empty.
            var newSlots = new ItemEntity[newMax];
            for (int i = 0; i < Math.Min(_maxSlots, newMax); i++)
                newSlots[i] = _slots[i];

            _slots = newSlots;
            _maxSlots = newMax;
        }

        /// <summary>
        /// Out-of-range indices return null instead of throwing, which lets callers probe any
        /// index.
        /// </summary>
        public ItemEntity GetSlot(int index)
        {
            if (index < 0 || index >= _slots.Length) return null;
            return _slots[index];
        }
        
        public bool HasItem(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return false;
            // Ids are matched case-insensitively, and a null, empty or whitespace id never
            // matches.
            return _slots.Any(item => item != null && item.Id.Equals(itemId, StringComparison.OrdinalIgnoreCase));
        }

        public ItemEntity FindItem(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return null;
            return _slots.FirstOrDefault(item => item != null && item.Id.Equals(itemId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Advances every animation by deltaTime and removes the finished ones.
        /// </summary>
        public void Update(float deltaTime)
        {
            // Iterates backwards so RemoveAt does not shift the next unvisited element into the
            // current index.
            for (int i = _animations.Count - 1; i >= 0; i--)
            {
                var anim = _animations[i];
                anim.Progress += AnimationSpeed * deltaTime;
                if (anim.Progress >= 1f)
                {
                    anim.Progress = 1f;
                    _animations.RemoveAt(i);
                }
            }

            for (int i = _dropAnimations.Count - 1; i >= 0; i--)
            {
                var anim = _dropAnimations[i];
                anim.Progress += DropAnimationSpeed * deltaTime;
                if (anim.Progress >= 1f)
                {
                    anim.Progress = 1f;
                    // Snaps the item to its exact resting point when the animation ends, so
                    // rounding in the interpolation leaves no offset.
                    anim.Item.Position = anim.TargetPosition;
                    _dropAnimations.RemoveAt(i);
                }
                else
                {
                    // During the fall the item's world position is written every frame from the
                    // animation.
                    anim.Item.Position = anim.GetCurrentPosition();
                }
            }
        }

        /// <summary>
        /// Returns true if the specified item is currently animating via a world drop.
        /// </summary>
        public bool IsItemFalling(ItemEntity item)
        {
            return _dropAnimations.Any(anim => anim.Item == item);
        }

        /// <summary>
        /// Pick up an item and push existing items right. The rightmost item that
        /// would go off-screen gets dropped to the world. No-op while animating.
        /// </summary>
        public bool TryPickup(ItemEntity item, Room currentRoom, Vector2 dropPos)
        {
            // Refuses while anything animates, and refuses an item that is still falling from an
            // earlier drop.
            if (IsAnimating) return false;
            if (IsItemFalling(item)) return false; // Guard against picking up items that are falling

            // Example with 3 slots holding A,B,C and picking up D: C is ejected, the row becomes
            // D,A,B, and animations run D from -1 to 0, A 0 to 1, B 1 to 2 and C 2 to 3 while
            // fading.
            int itemCount = _slots.Count(s => s != null);
            ItemEntity droppedItem = null;
            int droppedIndex = -1;

            // If inventory is already full, drop the rightmost item
            if (itemCount >= MaxSlots)
            {
                // When full, the rightmost occupied slot is emptied; currentRoom is only
                // dereferenced on this path, when an item is displaced.
                for (int i = MaxSlots - 1; i >= 0; i--)
                {
                    if (_slots[i] != null)
                    {
                        droppedItem = _slots[i];
                        droppedIndex = i;
                        _slots[i] = null;
                        break;
                    }
                }
            }

            // Shift existing items right
            var itemsToAnimate = new List<(ItemEntity item, int from, int to)>();
            var existingItems = new List<ItemEntity>();
            var existingIndices = new List<int>();

            // Collects the remaining items in order so gaps are closed before the shift right.
            for (int i = 0; i < MaxSlots; i++)
            {
                if (_slots[i] != null)
                {
                    existingItems.Add(_slots[i]);
                    existingIndices.Add(i);
                }
            }

            for (int i = 0; i < MaxSlots; i++)
                _slots[i] = null;

            // After at most one ejection the item count is below MaxSlots, so every collected item
            // fits at its index plus one; the i + 1 bound keeps indices inside the array.
            for (int i = 0; i < existingItems.Count && i + 1 < MaxSlots; i++)
            {
                int newIdx = i + 1;
                _slots[newIdx] = existingItems[i];
                itemsToAnimate.Add((existingItems[i], existingIndices[i], newIdx));
            }

            // Slot 0 was cleared above, so the new item always takes the leftmost slot.
            _slots[0] = item;

            // The old room id is captured before overwriting so the callback can report where the
            // item came from.
            int oldId = item.RoomId;
            item.RoomId = -1; // Held in pocket
            OnItemRoomChanged?.Invoke(oldId, -1, item);

            // From-slot -1 makes the new item slide in from the position left of slot 0.
            _animations.Add(new InventoryItemAnimation(item, -1, 0, isScrollingOut: false));

            foreach (var (itm, from, to) in itemsToAnimate)
                _animations.Add(new InventoryItemAnimation(itm, from, to));

            if (droppedItem != null)
            {
                // ToSlot MaxSlots is the position just right of the last slot, so the ejected item
                // slides off the row while fading.
                _animations.Add(new InventoryItemAnimation(droppedItem, droppedIndex, MaxSlots, isScrollingOut: true));

                // Drop the displaced item to world, trying to avoid Layer 2
                Vector2 target = dropPos;
                // The displaced item uses the same centre-to-top-left conversion and safe landing
                // search as the other drop paths.
                Vector2 targetTopLeft = new Vector2(target.X - droppedItem.SourceRect.Width / 2f, target.Y - droppedItem.SourceRect.Height / 2f);
                Vector2 safeDropTopLeft = FindSafeDropPosition(currentRoom, target, droppedItem);

                int oldDroppedId = droppedItem.RoomId;
                droppedItem.RoomId = currentRoom.Id;
                OnItemRoomChanged?.Invoke(oldDroppedId, currentRoom.Id, droppedItem);

                droppedItem.Position = targetTopLeft;
                _dropAnimations.Add(new ItemDropAnimation(droppedItem, targetTopLeft, safeDropTopLeft));
            }

            return true;
        }

        public bool TryRemoveItem(string itemId, Room currentRoom, Vector2 dropPos, bool spawnDrop, out ItemEntity removed)
        {
            removed = null;
            if (string.IsNullOrWhiteSpace(itemId)) return false;
            // Consuming an item without a drop is allowed even during animations; only a world
            // drop needs the animation guard.
            if (spawnDrop && IsAnimating) return false;

            int idx = -1;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] != null && _slots[i].Id.Equals(itemId, StringComparison.OrdinalIgnoreCase))
                {
                    idx = i;
                    break;
                }
            }

            if (idx < 0) return false;

            removed = _slots[idx];
            // The first case-insensitive match is removed; later duplicates stay in their slots.
            if (removed == null) return false;

            int oldId = removed.RoomId;

            if (spawnDrop)
            {
                // The fall starts centred on dropPos and ends at the spot FindSafeDropPosition
                // chooses below it.
                Vector2 targetTopLeft = new Vector2(dropPos.X - removed.SourceRect.Width / 2f, dropPos.Y - removed.SourceRect.Height / 2f);
                Vector2 safeDropTopLeft = FindSafeDropPosition(currentRoom, dropPos, removed);

                removed.RoomId = currentRoom.Id;
                OnItemRoomChanged?.Invoke(oldId, currentRoom.Id, removed);

                removed.Position = targetTopLeft;
                _dropAnimations.Add(new ItemDropAnimation(removed, targetTopLeft, safeDropTopLeft));
            }
            else
            {
                // Discard immediately — item is consumed/lost
                removed.RoomId = -1;
                OnItemRoomChanged?.Invoke(oldId, -1, removed);
            }

            // Shifts later slots left over the removed one and clears the last slot; this shift is
            // not animated, so items jump to their new slots.
            for (int i = idx; i < _slots.Length - 1; i++)
                _slots[i] = _slots[i + 1];
            _slots[_slots.Length - 1] = null;

            return true;
        }

        /// <summary>
        /// Forcibly spawn an item at start position and let it fall to safe ground.
        /// </summary>
        public bool SpawnItemDrop(ItemEntity item, Room currentRoom, Vector2 startPos)
        {
            // Does not touch the slots; it only moves an item into the room and starts a fall,
            // refused for null, already falling items or while anything animates.
            if (item == null) return false;
            if (IsItemFalling(item)) return false;
            if (IsAnimating) return false;

            int oldId = item.RoomId;
            item.RoomId = currentRoom.Id;
            OnItemRoomChanged?.Invoke(oldId, currentRoom.Id, item);

            item.Position = startPos;

            // Simulate landing center for Seymour overlaps
            Vector2 landingCenter = new Vector2(startPos.X + item.SourceRect.Width / 2f, startPos.Y + item.SourceRect.Height / 2f);
            // startPos is a top-left corner, so it is converted to a centre because
            // FindSafeDropPosition expects a centre point.
            Vector2 targetTopLeft = FindSafeDropPosition(currentRoom, landingCenter, item);

            // Unlike the other drops, the fall starts exactly at startPos rather than at a centred
            // point.
            _dropAnimations.Add(new ItemDropAnimation(item, startPos, targetTopLeft));
            return true;
        }

        /// <summary>
        /// Drop the first slot item to the world. No-op while animating or if the slot
        /// is empty or non-droppable.
        /// </summary>
        public bool TryDropTop(Room currentRoom, Vector2 dropPos, out ItemEntity dropped)
        {
            dropped = null;
            if (IsAnimating) return false;

            var top = _slots[0];
            // An empty first slot or an item whose Droppable is false leaves everything unchanged
            // and returns false.
            if (top == null || !top.Droppable) return false;

            var itemsToShift = new List<(ItemEntity item, int from, int to)>();
            // Records each item's move from slot i to i - 1 before the array is shifted, because
            // the shift overwrites those indices.
            for (int i = 1; i < MaxSlots; i++)
            {
                if (_slots[i] != null)
                    itemsToShift.Add((_slots[i], i, i - 1));
            }

            for (int i = 0; i < MaxSlots - 1; i++)
                _slots[i] = _slots[i + 1];
            _slots[MaxSlots - 1] = null;

            // Slot -1 is the position left of slot 0, so the dropped item slides out to the left
            // and fades.
            _animations.Add(new InventoryItemAnimation(top, 0, -1, isScrollingOut: true));

            foreach (var (itm, from, to) in itemsToShift)
                _animations.Add(new InventoryItemAnimation(itm, from, to));

            // Drop the top item, ensuring it doesn't spawn on Layer 2
            Vector2 target = dropPos;
            Vector2 targetTopLeft = new Vector2(target.X - top.SourceRect.Width / 2f, target.Y - top.SourceRect.Height / 2f);
            Vector2 safeDropTopLeft = FindSafeDropPosition(currentRoom, target, top);

            int oldId = top.RoomId;
            top.RoomId = currentRoom.Id;
            OnItemRoomChanged?.Invoke(oldId, currentRoom.Id, top);

            top.Position = targetTopLeft;
            _dropAnimations.Add(new ItemDropAnimation(top, targetTopLeft, safeDropTopLeft));
            dropped = top;
            return true;
        }

        // --- Safe drop position heuristic ---

        /// <summary>
        /// Finds a valid drop spot for an item. If the item would land in Layer2 (e.g. ice),
        /// push it straight down until it hits the floor or cloud.
        /// </summary>
        private Vector2 FindSafeDropPosition(Room currentRoom, Vector2 seymourCenter, ItemEntity item)
        {
            // Searches downward from the centre for a spot where the item overlaps no Layer 2
            // solid pixel, then lets it fall onto the first solid or cloud pixel under it.
            int itemW = item.SourceRect.Width;
            int itemH = item.SourceRect.Height;
            // Top-left that centres the item on the given point; a 16x16 item centred at (100, 50)
            // starts at (92, 42).
            Vector2 ideal = new Vector2(seymourCenter.X - itemW / 2f, seymourCenter.Y - itemH / 2f);

            // 1. Find first empty space below Seymour's center
            for (int dy = 0; dy < 100; dy++)
            {
                // Tries up to 100 one-pixel steps down, stopping early once the rectangle passes
                // the room's bottom or right edge.
                Vector2 pos = new Vector2(ideal.X, ideal.Y + dy);
                Rectangle rect = new Rectangle((int)pos.X, (int)pos.Y, itemW, itemH);

                // Stop if out of bounds
                if (rect.Bottom > currentRoom.PixelHeight || rect.Right > currentRoom.PixelWidth)
                    break;

                // Is this space empty in Layer 2?
                bool inSolid = false;
                // Checks every pixel of the item rectangle, so the cost grows with the item area
                // for each step tried.
                for (int px = rect.Left; px < rect.Right && !inSolid; px++)
                {
                    for (int py = rect.Top; py < rect.Bottom && !inSolid; py++)
                    {
                        if (currentRoom.IsLayer2SolidPixel(px, py)) inSolid = true;
                    }
                }

                if (!inSolid)
                {
                    // 2. Empty space found! Push it straight down until it hits Layer 2 or Layer 3 (cloud)
                    int floorY = currentRoom.PixelHeight;
                    bool hitFloor = false;
                    // Scans rows below the item, across its width, for the first Layer 2 solid or
                    // cloud pixel; with the (92, 42) example and solid ground first met at y =
                    // 120, the item rests at y = 104.
                    for (int y = rect.Bottom; y < currentRoom.PixelHeight && !hitFloor; y++)
                    {
                        for (int x = rect.Left; x < rect.Right; x++)
                        {
                            if (currentRoom.IsLayer2SolidPixel(x, y) || currentRoom.IsCloudPixel(x, y))
                            {
                                floorY = y;
                                hitFloor = true;
                                break;
                            }
                        }
                    }

                    // With no floor found below, the item stays at the empty spot it was found in.
                    int finalY = hitFloor ? floorY - itemH : rect.Top;
                    int finalX = (int)pos.X;

                    // Also verify the final resting spot isn't somehow sinking into a solid wall
                    Rectangle falledRect = new Rectangle(finalX, finalY, itemW, itemH);
                    bool fallInSolid = false;
                    for (int px = falledRect.Left; px < falledRect.Right && !fallInSolid; px++)
                    {
                        for (int py = falledRect.Top; py < falledRect.Bottom && !fallInSolid; py++)
                        {
                            if (currentRoom.IsLayer2SolidPixel(px, py)) fallInSolid = true;
                        }
                    }

                    if (fallInSolid)
                    {
                        // If the fall lands weird, fall back to the empty drop spot
                        finalX = rect.Left;
                        finalY = rect.Top;
                    }

                    // Keeps the result inside the room, so the item's rectangle never starts left
                    // of or above the room or extends past its right or bottom edge.
                    finalX = Math.Clamp(finalX, 0, currentRoom.PixelWidth - itemW);
                    finalY = Math.Clamp(finalY, 0, currentRoom.PixelHeight - itemH);
                    return new Vector2(finalX, finalY);
                }
            }

            // Fallback: Just drop by 100 pixels, kept inside the room (should never normally hit this)
            int fallbackX = Math.Clamp((int)ideal.X, 0, currentRoom.PixelWidth - itemW);
            // Used only when no empty spot was found within 100 steps; places the item 100 px
            // below the ideal point, clamped into the room.
            int fallbackY = Math.Clamp((int)Math.Min(ideal.Y + 100f, currentRoom.PixelHeight - itemH), 0, currentRoom.PixelHeight - itemH);
            return new Vector2(fallbackX, fallbackY);
        }

        // --- Save/Load ---

        public Core.InventoryStateSnapshot GetStateSnapshot()
        {
            // Empty slots are saved as empty strings and every animation is saved by item id with
            // its progress, so a restore can resume them mid-way.
            var snapshot = new Core.InventoryStateSnapshot();
            for (int i = 0; i < _slots.Length; i++)
                snapshot.SlotItemIds.Add(_slots[i]?.Id ?? string.Empty);
            foreach (var anim in _animations)
            {
                snapshot.Animations.Add(new Core.InventoryAnimationSnapshot
                {
                    ItemId = anim.Item?.Id ?? string.Empty,
                    FromSlot = anim.FromSlot,
                    ToSlot = anim.ToSlot,
                    Progress = anim.Progress,
                    IsScrollingOut = anim.IsScrollingOut
                });
            }
            foreach (var anim in _dropAnimations)
            {
                snapshot.DropAnimations.Add(new Core.ItemDropAnimationSnapshot
                {
                    ItemId = anim.Item?.Id ?? string.Empty,
                    StartPosition = anim.StartPosition,
                    TargetPosition = anim.TargetPosition,
                    Progress = anim.Progress
                });
            }
            return snapshot;
        }

        public void RestoreStateSnapshot(Core.InventoryStateSnapshot snapshot, Func<string, ItemEntity> findItemById)
        {
            // Restores into the current slot array; the slot count is not part of the snapshot, so
            // only as many slots as both sides have are filled.
            if (snapshot == null || findItemById == null) return;

            // Slots beyond the saved count keep their current contents.
            for (int i = 0; i < _slots.Length && i < snapshot.SlotItemIds.Count; i++)
            {
                string itemId = snapshot.SlotItemIds[i];
                _slots[i] = string.IsNullOrEmpty(itemId) ? null : findItemById(itemId);
            }

            // Animations are replaced wholesale; any whose item id does not resolve through
            // findItemById is skipped.
            _animations.Clear();
            foreach (var animSnapshot in snapshot.Animations)
            {
                var item = findItemById(animSnapshot.ItemId);
                if (item != null)
                {
                    var anim = new InventoryItemAnimation(item, animSnapshot.FromSlot, animSnapshot.ToSlot, animSnapshot.IsScrollingOut)
                    {
                        Progress = animSnapshot.Progress
                    };
                    _animations.Add(anim);
                }
            }

            _dropAnimations.Clear();
            foreach (var animSnapshot in snapshot.DropAnimations)
            {
                var item = findItemById(animSnapshot.ItemId);
                if (item != null)
                {
                    var anim = new ItemDropAnimation(item, animSnapshot.StartPosition, animSnapshot.TargetPosition)
                    {
                        Progress = animSnapshot.Progress
                    };
                    _dropAnimations.Add(anim);
                }
            }
        }
    }
}
