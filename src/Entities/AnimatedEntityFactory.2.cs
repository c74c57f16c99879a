/*
 * Builds AnimatedEntity instances from level data, all drawn from the "Textures/tiles" sheet, and
 * gives each one a unique id. The id counter and the set of taken ids are static and shared across
 * every call. The set compares ids without regard to case. An unused id from the data is kept.
 * Otherwise a generated "animated_N" id is written back into the data. ResetIdGeneration clears
 * both fields, so ids from earlier calls no longer count as taken.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Core;
using Selvador.Data;

namespace Selvador.Entities
{
    /// <summary>
    /// Factory for creating AnimatedEntity instances from level data.
    /// </summary>
    public static class AnimatedEntityFactory
    {
        private static int _nextId = 1;
        private static readonly HashSet<string> _usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void ResetIdGeneration()
        {
            _nextId = 1;
            _usedIds.Clear();
        }

        public static AnimatedEntity Create(
            AnimatedEntityData data,
            IReadOnlyDictionary<string, Texture2D> textures,
            IReadOnlyDictionary<int, SpriteDefinition> spritesById,
            FlagMemory? flags,
            float roomWidth = 480f,
            float roomHeight = 270f,
            int roomGridWidth = 30)
        {
            // Throws rather than building an entity with no sprite sheet.
            if (!textures.TryGetValue("Textures/tiles", out var spriteSheet))
            {
                throw new InvalidOperationException("Missing Textures/tiles texture for animated entities.");
            }

            var position = new Vector2(data.X, data.Y);
            
            string stableId = GetOrCreateStableId(data);

            return new AnimatedEntity(
                stableId,
                data,
                data.RoomId,
                position,
                spriteSheet,
                spritesById,
                flags,
                roomWidth,
                roomHeight,
                roomGridWidth);
        }

        private static string GetOrCreateStableId(AnimatedEntityData data)
        {
            var existingId = (data.Id ?? string.Empty).Trim();
            // A trimmed data id is kept only if it is not blank and not yet taken. A duplicate id
            // gets a new generated one.
            if (!string.IsNullOrWhiteSpace(existingId) && _usedIds.Add(existingId))
            {
                SyncNextIdFromExisting(existingId);
                return existingId;
            }

            string newId;
            // Keeps counting past numbers that are already taken, such as "animated_3" read from
            // the data.
            do
            {
                newId = $"animated_{_nextId++}";
            }
            while (!_usedIds.Add(newId));

            data.Id = newId;
            return newId;
        }

        private static void SyncNextIdFromExisting(string id)
        {
            const string prefix = "animated_";
            if (!id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Example: with the counter at 5, a kept id "animated_12" moves the counter to 13. A
            // suffix that is not a number, or one lower than the counter, leaves it unchanged.
            if (int.TryParse(id.Substring(prefix.Length), out var numericId) && numericId >= _nextId)
            {
                _nextId = numericId + 1;
            }
        }
    }
}
