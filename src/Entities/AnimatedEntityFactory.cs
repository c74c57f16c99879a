/*
 * Builds animated world objects from their data records and gives each one an id that is unique
 * for the whole run. Create looks up the shared tiles texture and asks GetOrCreateStableId for an
 * id. That method keeps the record's own trimmed id if it has not been seen yet. Otherwise it
 * generates a fresh "animated_N" id and writes it back into the record. The counter and the set of
 * used ids are static and last until ResetIdGeneration, so loading the same records twice without
 * a reset treats the second copies as duplicates and renames them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using Selvador.Core;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.World;

namespace Selvador.Entities;

public static class AnimatedEntityFactory
{
    public static void ResetIdGeneration()
    {
        _nextId = 1;
        _usedIds.Clear();
    }

    public static AnimatedEntity Create(AnimatedEntityData data, IReadOnlyDictionary<string, Texture2D> textures, IReadOnlyDictionary<int, SpriteDefinition> spritesById, FlagMemory flags, float roomWidth = 480f, float roomHeight = 270f, int roomGridWidth = 30)
    {
        if (!textures.TryGetValue("Textures/tiles", out var texture))
            throw new InvalidOperationException("Missing Textures/tiles texture for animated entities.");
        var position = new Vector2(data.X, data.Y);
        return new AnimatedEntity(GetOrCreateStableId(data), data, data.RoomId, position, texture, spritesById, flags, roomWidth, roomHeight, roomGridWidth);
    }

    private static string GetOrCreateStableId(AnimatedEntityData data)
    {
        // A null id counts as empty, and trimming plus the case-insensitive set make " Door" and
        // "door" collide.
        var normalized = (data.Id ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(normalized) && _usedIds.Add(normalized))
        {
            // Keeping an explicit "animated_7" moves the counter to 8, so later generated ids
            // cannot reuse it.
            SyncNextIdFromExisting(normalized);
            return normalized;
        }

        string generated;
        // Loops until a generated name is not already in the used set.
        do
        {
            generated = $"animated_{_nextId++}";
        } while (!_usedIds.Add(generated));

        // Written back into the record so that saving the data keeps the assigned id.
        data.Id = generated;
        return generated;
    }

    private static void SyncNextIdFromExisting(string id)
    {
        const string prefix = "animated_";
        if (!id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return;
        if (int.TryParse(id[prefix.Length..], out var num) && num >= _nextId)
            _nextId = num + 1;
    }

    private static int _nextId = 1;
    private static readonly HashSet<string> _usedIds = new(StringComparer.OrdinalIgnoreCase);
}
