/*
 * The game's flags: numbered flags (set by triggers and tested by animated-entity sprites) and
 * named flags such as "intro_active". A flag never set reads as false. Snapshots copy both maps,
 * for the flags window, the debug monitor and save games.
 */
namespace Selvador.Data;

public sealed class FlagMemory
{
    private readonly Dictionary<int, bool> _intFlags = new();
    private readonly Dictionary<string, bool> _namedFlags = new(StringComparer.OrdinalIgnoreCase);

    public bool IsSet(int id) => _intFlags.TryGetValue(id, out bool value) && value;

    public bool IsSet(string name) => _namedFlags.TryGetValue(name, out bool value) && value;

    public void Set(int id, bool value) => _intFlags[id] = value;

    public void Set(string name, bool value) => _namedFlags[name] = value;

    public void ClearAll()
    {
        _intFlags.Clear();
        _namedFlags.Clear();
    }

    public FlagMemorySnapshot GetSnapshot() => new FlagMemorySnapshot
    {
        IntFlags = new Dictionary<int, bool>(_intFlags),
        NamedFlags = new Dictionary<string, bool>(_namedFlags, StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>Replaces every flag with the snapshot's; a null snapshot clears them all.</summary>
    public void RestoreSnapshot(FlagMemorySnapshot? snapshot)
    {
        ClearAll();
        if (snapshot == null)
            return;
        foreach (var kv in snapshot.IntFlags)
            _intFlags[kv.Key] = kv.Value;
        foreach (var kv in snapshot.NamedFlags)
            _namedFlags[kv.Key] = kv.Value;
    }
}

public sealed class FlagMemorySnapshot
{
    public Dictionary<int, bool> IntFlags { get; set; } = new();
    public Dictionary<string, bool> NamedFlags { get; set; } = new();
}
