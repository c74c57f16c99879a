/*
 * Builds a monitor snapshot from the player, flag memory, game data and inventory, and tolerates a
 * null player or inventory. Flag rows merge the referenced keys with every flag held in memory,
 * drop duplicates, sort with CompareKeys, and look up each key's current value.
 */
using System.Globalization;
using Selvador.Core;
using Selvador.Data;

namespace Selvador.DebugMonitor;

public static class DebugMonitorPayloadBuilder
{
    public static DebugMonitorPayload Build(
        Player.Player? player,
        FlagMemory flags,
        GameData data,
        IReadOnlyList<string> referenceKeys,
        UI.InventoryModel? inventory)
    {
        // Without a player the room is -1, which also skips the description lookup, and position,
        // lives and energy report 0.
        int roomId = player?.CurrentRoomId ?? -1;
        double px = player?.Position.X ?? 0;
        double py = player?.Position.Y ?? 0;
        string roomDesc = string.Empty;
        if (roomId >= 0)
        {
            // The first room map with a matching id supplies the description.
            foreach (var m in data.RoomMaps)
            {
                if (m.RoomId == roomId)
                {
                    roomDesc = m.Description ?? string.Empty;
                    break;
                }
            }
        }

        var keySet = new HashSet<string>(referenceKeys, StringComparer.Ordinal);
        var snap = flags.GetSnapshot();
        foreach (var kv in snap.IntFlags)
        {
            // Integer flags become decimal keys, so flag 12 merges with a referenced "12". Ids of
            // 0 or less are left out.
            if (kv.Key > 0)
                keySet.Add(kv.Key.ToString(CultureInfo.InvariantCulture));
        }

        foreach (var kv in snap.NamedFlags)
        {
            if (string.IsNullOrWhiteSpace(kv.Key))
                continue;
            keySet.Add(kv.Key.Trim());
        }

        var sortedKeys = new List<string>(keySet);
        sortedKeys.Sort(GameFlagReferenceIndex.CompareKeys);

        var flagRows = new List<DebugMonitorFlagRow>(sortedKeys.Count);
        foreach (string key in sortedKeys)
        {
            // Keys that parse as integers are read through the numeric overload; all others are
            // read by name.
            bool val = int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                ? flags.IsSet(n)
                : flags.IsSet(key);
            flagRows.Add(new DebugMonitorFlagRow { Key = key, Value = val });
        }

        var invEntries = new List<DebugMonitorInventoryEntry>();
        int invMax = 0;
        if (inventory != null)
        {
            invMax = inventory.MaxSlots;
            foreach (var it in inventory.Slots)
            {
                // Null slots are skipped, so the list holds only items, while InventoryMaxSlots
                // still reports capacity.
                if (it == null)
                    continue;
                invEntries.Add(new DebugMonitorInventoryEntry { Id = it.Id, Name = it.Name ?? string.Empty });
            }
        }

        return new DebugMonitorPayload
        {
            PlayerRoomId = roomId,
            PlayerX = px,
            PlayerY = py,
            PlayerRoomDescription = roomDesc,
            Lives = player?.Lives ?? 0,
            Energy = player?.Energy ?? 0,
            MaxEnergy = player?.MaxEnergy ?? 0,
            InventoryMaxSlots = invMax,
            InventoryItems = invEntries,
            Flags = flagRows,
        };
    }
}
