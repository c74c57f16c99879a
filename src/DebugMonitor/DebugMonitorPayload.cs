/*
 * Plain snapshot of player, inventory and flag state. Publish serializes it in camelCase, so
 * PlayerRoomId appears as playerRoomId. The lists default to empty, so they serialize as [] rather
 * than null when not set.
 */
namespace Selvador.DebugMonitor;

/// <summary>Snapshot pushed to the debug monitor UI (serialized in camelCase).</summary>
public sealed class DebugMonitorPayload
{
    public int PlayerRoomId { get; init; }
    public double PlayerX { get; init; }
    public double PlayerY { get; init; }
    public string PlayerRoomDescription { get; init; } = string.Empty;
    public int Lives { get; init; }
    public double Energy { get; init; }
    public double MaxEnergy { get; init; }
    public int InventoryMaxSlots { get; init; }
    public List<DebugMonitorInventoryEntry> InventoryItems { get; init; } = new();
    public List<DebugMonitorFlagRow> Flags { get; init; } = new();
}

/// <summary>
/// One occupied inventory slot; the builder skips empty slots.
/// </summary>
public sealed class DebugMonitorInventoryEntry
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

/// <summary>
/// One flag and whether it is set. Key is a decimal flag number or a trimmed flag name.
/// </summary>
public sealed class DebugMonitorFlagRow
{
    public string Key { get; init; } = string.Empty;
    public bool Value { get; init; }
}
