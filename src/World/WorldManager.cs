/*
 * Keeps the loaded rooms keyed by id, tracks which room is current, and moves entities and the
 * player between rooms. Room changes happen through SetCurrentRoom or HandleRoomBounds. Both only
 * accept ids that are present, and no member removes a room, so CurrentRoom always resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Selvador.World;

public sealed class WorldManager
{
    private readonly Dictionary<int, Room> _rooms = new();

    /// <summary>
    /// When ids repeat, the later room replaces the earlier one.
    /// </summary>
    public WorldManager(IEnumerable<Room> rooms, int startRoomId)
    {
        foreach (var r in rooms)
            _rooms[r.Id] = r;

        if (_rooms.Count == 0)
            throw new InvalidOperationException("No rooms available");

        if (!_rooms.ContainsKey(startRoomId))
        {
            // A missing start id falls back to the first room the dictionary enumerates.
            var first = _rooms.Values.First();
            CurrentRoomId = first.Id;
        }
        else
        {
            CurrentRoomId = startRoomId;
        }
    }

    public int CurrentRoomId { get; private set; }
    public Room CurrentRoom => _rooms[CurrentRoomId];

    public IEnumerable<Room> Rooms => _rooms.Values;

    public bool TryGetRoom(int id, out Room room) => _rooms.TryGetValue(id, out room!);

    public void SetCurrentRoom(int id)
    {
        if (!_rooms.ContainsKey(id))
            throw new InvalidOperationException($"Room {id} not found");
        CurrentRoomId = id;
    }

    /// <summary>
    /// Unlike the constructor, this throws on a duplicate id.
    /// </summary>
    public void AddRoom(Room room)
    {
        if (_rooms.ContainsKey(room.Id))
            throw new InvalidOperationException($"Room {room.Id} already exists");
        _rooms[room.Id] = room;
    }

    public void SetCurrentLanguage(string language)
    {
        foreach (var r in _rooms.Values)
            r.SetCurrentLanguage(language);
    }

    /// <summary>
    /// Entities whose room is unknown are ignored, and an entity is never added twice to one room.
    /// </summary>
    public void AddEntity(Entities.Entity entity)
    {
        if (!TryGetRoom(entity.RoomId, out var room))
            return;
        if (!room.Entities.Contains(entity))
            room.Entities.Add(entity);
    }

    public void TransferEntity(Entities.Entity entity, int oldRoomId, int newRoomId)
    {
        if (TryGetRoom(oldRoomId, out var oldRoom))
            oldRoom.Entities.Remove(entity);
        // A negative new id only removes the entity from its old room.
        if (newRoomId >= 0 && TryGetRoom(newRoomId, out var newRoom))
        {
            if (!newRoom.Entities.Contains(entity))
                newRoom.Entities.Add(entity);
        }
    }

    /// <summary>
    /// Switches rooms only when the hitbox lies wholly past an edge that has an existing neighbour.
    /// The sides are checked west, east, north, then south, and at most one switch happens per
    /// call.
    /// </summary>
    public bool HandleRoomBounds(ref Vector2 playerPos, Rectangle playerHitbox)
    {
        var room = CurrentRoom;
        if (playerHitbox.Right < 0 && room.West >= 0 && _rooms.ContainsKey(room.West))
        {
            CurrentRoomId = room.West;
            var newRoom = CurrentRoom;
            // Places the player 2 pixels inside the opposite edge; a new room width of 800 with
            // hitbox width 16 gives X 782.
            playerPos.X = newRoom.PixelWidth - 2 - playerHitbox.Width;
            return true;
        }
        if (playerHitbox.Left > room.PixelWidth && room.East >= 0 && _rooms.ContainsKey(room.East))
        {
            CurrentRoomId = room.East;
            playerPos.X = 2;
            return true;
        }
        if (playerHitbox.Bottom < 0 && room.North >= 0 && _rooms.ContainsKey(room.North))
        {
            CurrentRoomId = room.North;
            var newRoom = CurrentRoom;
            playerPos.Y = newRoom.PixelHeight - 2 - playerHitbox.Height;
            return true;
        }
        if (playerHitbox.Top > room.PixelHeight && room.South >= 0 && _rooms.ContainsKey(room.South))
        {
            CurrentRoomId = room.South;
            playerPos.Y = 2;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the first match in room enumeration order, or null when there is none.
    /// </summary>
    public Entities.Entity? FindEntityById(string id)
    {
        foreach (var room in _rooms.Values)
        {
            foreach (var e in room.Entities)
            {
                if (e.Id == id)
                    return e;
            }
        }
        return null;
    }

    public IEnumerable<Entities.Entity> AllEntities()
    {
        var seen = new HashSet<Entities.Entity>();
        foreach (var room in _rooms.Values)
        {
            // Iterate backwards to yield entities in z-order from front (last) to back (first)
            for (int i = room.Entities.Count - 1; i >= 0; i--)
            {
                var entity = room.Entities[i];
                // The set keeps an entity that is listed in several rooms from being yielded more
                // than once.
                if (seen.Add(entity))
                    yield return entity;
            }
        }
    }
}
