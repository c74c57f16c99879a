/*
 * Runs a timed, self-contained demo in a given room and then puts the player back as they were.
 * Start saves the player's position, room, inventory items and any active dialogue. It then moves
 * the player into the demo room and turns on both the DemoModeController and the
 * DemoInputManager's demo mode. Update counts the duration down, and Restore, reached from Update
 * on timeout or from Stop, undoes those changes. Only one demo runs at a time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Selvador.Data;
using Selvador.Entities;
using Selvador.UI;
using Selvador.World;
using Selvador.DialogueBubbles;

namespace Selvador.Player
{
    public sealed class IsolatedDemoSystem
    {
        private struct SavedPlayerState
        {
            public Vector2 Position;
            public int RoomId;
            public List<ItemEntity> InventoryItems;
            public bool BubbleDialogueWasActive;
            public string? BubbleDialogueId;
            public bool DialogueWasActive;
            public string? DialogueOwnerId;
        }

        /// <summary>
        /// Snapshot taken by Start and read once by Restore; it is null whenever no demo is active.
        /// </summary>
        private SavedPlayerState? _savedState;
        private bool _isActive;
        private float _remainingTime;
        private float _duration;
        /// <summary>
        /// Stays -1 when no demo runs. Restore sends items gained during the demo into this room.
        /// </summary>
        private int _targetRoomId = -1;
        private readonly Random _random = new();

        public bool IsActive => _isActive;

        public bool Start(int roomId, float durationSeconds, Player player, WorldManager world, InventoryModel inventory, DemoModeController demoMode, DemoInputManager input, Vector2? spawnPosition = null, BubbleDialogueSystem? bubbleDialogue = null, DialogueSystem? dialogue = null)
        {
            // The call is refused while a demo runs or for an unknown room, and nothing is changed
            // in either case.
            if (_isActive) return false;

            if (!world.TryGetRoom(roomId, out var room))
                return false;

            _savedState = new SavedPlayerState
            {
                Position = player.Position,
                RoomId = player.CurrentRoomId,
                InventoryItems = new List<ItemEntity>(),
                BubbleDialogueWasActive = bubbleDialogue?.IsActive ?? false,
                BubbleDialogueId = bubbleDialogue?.ActiveDialogueId,
                DialogueWasActive = dialogue?.IsActive ?? false,
                DialogueOwnerId = dialogue?.ActiveOwnerId
            };

            for (int i = 0; i < inventory.MaxSlots; i++)
            {
                var item = inventory.GetSlot(i);
                // Empty slots are skipped, so the saved list holds only items, in slot order.
                // Adding through Value works because the list is a reference shared with the
                // stored copy of the struct.
                if (item != null)
                    _savedState.Value.InventoryItems.Add(item);
            }

            // End any active dialogue during demo
            bubbleDialogue?.End();
            dialogue?.End();

            // Use provided spawn position or find a safe position
            Vector2 demoSpawnPos;
            if (spawnPosition.HasValue)
            {
                float halfWidth = player.SpriteWidth * 0.5f;
                float halfHeight = player.SpriteHeight * 0.5f;
                // Keeps the whole sprite inside the room. For example, a 32 px wide sprite in a
                // 320 px wide room has X clamped to 16..304.
                demoSpawnPos = new Vector2(
                    Math.Clamp(spawnPosition.Value.X, halfWidth, room.PixelWidth - halfWidth),
                    Math.Clamp(spawnPosition.Value.Y, halfHeight, room.PixelHeight - halfHeight));
            }
            else
            {
                demoSpawnPos = FindSafeSpawnPosition(room, player);
            }

            // Set room and position
            world.SetCurrentRoom(roomId);
            player.CurrentRoomId = roomId;
            player.Position = demoSpawnPos;

            // Enable demo mode
            if (!demoMode.IsActive)
                demoMode.Toggle();
            
            input.SetDemoMode(true);

            _targetRoomId = roomId;
            _duration = durationSeconds;
            _remainingTime = durationSeconds;
            _isActive = true;

            return true;
        }

        public bool Update(float dt, Player player, WorldManager world, InventoryModel inventory, DemoModeController demoMode, DemoInputManager input, BubbleDialogueSystem? bubbleDialogue = null, DialogueSystem? dialogue = null)
        {
            if (!_isActive) return false;

            _remainingTime -= dt;
            
            // Returns true only on the frame the timer runs out and the restore happens.
            if (_remainingTime <= 0f)
            {
                Restore(player, world, inventory, demoMode, input, bubbleDialogue, dialogue);
                return true;
            }
            
            return false;
        }

        public void Stop(Player player, WorldManager world, InventoryModel inventory, DemoModeController demoMode, DemoInputManager input, BubbleDialogueSystem? bubbleDialogue = null, DialogueSystem? dialogue = null)
        {
            if (!_isActive) return;
            Restore(player, world, inventory, demoMode, input, bubbleDialogue, dialogue);
        }

        private void Restore(Player player, WorldManager world, InventoryModel inventory, DemoModeController demoMode, DemoInputManager input, BubbleDialogueSystem? bubbleDialogue, DialogueSystem? dialogue)
        {
            if (!_savedState.HasValue) return;

            var state = _savedState.Value;

            if (demoMode.IsActive)
                demoMode.Toggle();
            
            input.SetDemoMode(false);

            // End any demo dialogue before restoring
            bubbleDialogue?.End();
            dialogue?.End();

            player.ResetToIdle();
            world.SetCurrentRoom(state.RoomId);
            player.CurrentRoomId = state.RoomId;
            player.Position = state.Position;

            // Write back the inventory and dialogues saved at Start: an item the demo picked up
            // goes back to the demo room where it lay, one it dropped goes back to the pocket.
            foreach (var item in inventory.Slots)
            {
                if (item == null || state.InventoryItems.Contains(item)) continue;
                item.RoomId = _targetRoomId;
                world.TransferEntity(item, -1, _targetRoomId);
            }
            var savedSlots = new Core.InventoryStateSnapshot();
            // Saved items fill the first slots in the order they were saved, so gaps between
            // occupied slots at Start are not kept. The lookup passed along resolves ids only
            // among the saved items.
            for (int i = 0; i < inventory.MaxSlots; i++)
                savedSlots.SlotItemIds.Add(i < state.InventoryItems.Count ? state.InventoryItems[i].Id : string.Empty);
            inventory.RestoreStateSnapshot(savedSlots, id => state.InventoryItems.Find(item => item.Id == id)!);
            foreach (var item in state.InventoryItems)
            {
                // Each saved item is moved from the room it now records into room -1 and marked as
                // held there, which brings back items dropped during the demo.
                world.TransferEntity(item, item.RoomId, -1);
                item.RoomId = -1;
            }
            if (state.BubbleDialogueWasActive)
                bubbleDialogue?.TryStart(state.BubbleDialogueId);
            // The conversation restarts only if it was active at Start and an owner id was saved.
            if (state.DialogueWasActive && state.DialogueOwnerId != null)
                dialogue?.TryStart(state.DialogueOwnerId);

            _savedState = null;
            _isActive = false;
            _remainingTime = 0f;
            _targetRoomId = -1;
            _duration = 0f;
        }

        private Vector2 FindSafeSpawnPosition(Room room, Player player)
        {
            // Up to 50 random tries, each keeping X 16 px and Y 32 px away from the room edges.
            for (int i = 0; i < 50; i++)
            {
                float x = (float)(_random.NextDouble() * (room.PixelWidth - 32) + 16);
                float y = (float)(_random.NextDouble() * (room.PixelHeight - 64) + 32);

                if (IsWalkableAt(room, (int)x, (int)y))
                {
                    int groundY = FindGroundBelow(room, (int)x, (int)y);
                    if (groundY > 0)
                    {
                        // Treats Position as the sprite centre, as Start's clamp does, and sits
                        // the sprite's bottom one pixel above the ground. Ground at y 200 with a
                        // 32 px tall sprite gives 183.
                        float spawnY = groundY - 1 - player.SpriteHeight * 0.5f;
                        return new Vector2(x, spawnY);
                    }
                }
            }

            // Fallback when no try succeeds: the horizontal centre, 40 percent of the way down the
            // room.
            return new Vector2(room.PixelWidth * 0.5f, room.PixelHeight * 0.4f);
        }

        private bool IsWalkableAt(Room room, int x, int y)
        {
            // A spot is walkable when its pixel is not solid on IsLayer2SolidPixel and the pixel
            // 20 px lower, clamped to the last row, is solid. That guarantees FindGroundBelow
            // meets ground within those 20 px.
            if (room.IsLayer2SolidPixel(x, y)) return false;
            int groundY = Math.Min(room.PixelHeight - 1, y + 20);
            return room.IsLayer2SolidPixel(x, groundY);
        }

        private int FindGroundBelow(Room room, int x, int startY)
        {
            for (int y = startY; y < room.PixelHeight; y++)
                if (room.IsLayer2SolidPixel(x, y)) return y;
            return -1;
        }
    }
}
