/*
 * Keeps a linear undo list of UTF-8 snapshots for one room, with a cursor at the state currently
 * shown. ResetRoom must come first because it sets the room and the base snapshot at index 0.
 * RecordCommitted is called after each edit and cuts off any redo branch. TryUndo and TryRedo move
 * the cursor and hand back the snapshot to apply. Every change rewrites the whole history to the
 * session file as base64 JSON, and file errors are swallowed so editing goes on. Dispose clears
 * the history and deletes the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Selvador;

namespace Selvador.Editor;

/// <summary>
/// Undo/redo snapshots for the current editor room, persisted as session JSON under Data/.
/// </summary>
public sealed class MapEditorUndoHistory : System.IDisposable
{
    /// <summary>
    /// Caps the stored snapshots, base included. Past this limit the oldest are dropped, so the
    /// base snapshot is eventually lost too.
    /// </summary>
    public const int MaxSteps = 200;

    private readonly string _sessionFilePath;
    private readonly List<byte[]> _snapshots = new();
    private int _cursor;
    /// <summary>
    /// Stays at int.MinValue until ResetRoom sets a room, and returns to it on Dispose.
    /// </summary>
    private int _trackedRoomId = int.MinValue;

    public MapEditorUndoHistory(string? sessionFilePath = null) => _sessionFilePath = sessionFilePath ?? GetDefaultSessionFilePath();

    public static string GetDefaultSessionFilePath() =>
        Path.Combine(System.AppContext.BaseDirectory, "Data", "map_editor_undo.session.json");

    /// <summary>Remove the persisted undo session file.</summary>
    public static void DeleteStaleSessionFile() => DeleteStaleSessionFile(GetDefaultSessionFilePath());

    public int TrackedRoomId => _trackedRoomId;

    /// <summary>
    /// Index 0 is the oldest kept state, so undo stops there.
    /// </summary>
    public bool CanUndo => _snapshots.Count > 0 && _cursor > 0;
    public bool CanRedo => _snapshots.Count > 0 && _cursor < _snapshots.Count - 1;

    public static void DeleteStaleSessionFile(string sessionFilePath)
    {
        try
        {
            if (File.Exists(sessionFilePath))
                File.Delete(sessionFilePath);
        }
        catch
        {
            // ignored
        }
    }

    public void ResetRoom(int roomId, byte[] initialSnapshot)
    {
        _trackedRoomId = roomId;
        _snapshots.Clear();
        _snapshots.Add(initialSnapshot);
        _cursor = 0;
        PersistSessionFile();
    }

    public void RecordCommitted(byte[] snapshotUtf8)
    {
        // A snapshot byte-identical to the current one is ignored, so an edit that changed nothing
        // adds no undo step.
        if (_snapshots.Count > 0 && _cursor >= 0 && _cursor < _snapshots.Count &&
            System.MemoryExtensions.SequenceEqual<byte>(_snapshots[_cursor], snapshotUtf8))
            return;

        // Drops the redo branch. With 5 snapshots and the cursor at 2, indexes 3 and 4 go, then
        // the new one lands at index 3.
        while (_snapshots.Count > _cursor + 1)
            _snapshots.RemoveAt(_snapshots.Count - 1);

        _snapshots.Add(snapshotUtf8);
        _cursor = _snapshots.Count - 1;

        // Trims from the front and shifts the cursor with it. With 201 snapshots and the cursor at
        // 200, index 0 is removed and the cursor becomes 199.
        while (_snapshots.Count > MaxSteps)
        {
            _snapshots.RemoveAt(0);
            _cursor--;
        }

        PersistSessionFile();
    }

    public bool TryUndo(out byte[]? snapshotUtf8)
    {
        snapshotUtf8 = null;
        if (!CanUndo)
            return false;
        // The cursor moves before the read, so the returned snapshot is the previous state, not
        // the one being left.
        _cursor--;
        snapshotUtf8 = _snapshots[_cursor];
        PersistSessionFile();
        return true;
    }

    public bool TryRedo(out byte[]? snapshotUtf8)
    {
        snapshotUtf8 = null;
        if (!CanRedo)
            return false;
        _cursor++;
        snapshotUtf8 = _snapshots[_cursor];
        PersistSessionFile();
        return true;
    }

    public void Dispose()
    {
        _snapshots.Clear();
        _cursor = 0;
        _trackedRoomId = int.MinValue;
        try
        {
            if (File.Exists(_sessionFilePath))
                File.Delete(_sessionFilePath);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// The whole list is rewritten on every call, so write cost grows with history length. A failed
    /// write leaves the in-memory history unaffected.
    /// </summary>
    private void PersistSessionFile()
    {
        try
        {
            var dto = new UndoSessionFileDto
            {
                TrackedRoomId = _trackedRoomId,
                Cursor = _cursor,
                SnapshotsBase64 = _snapshots.Select(System.Convert.ToBase64String).ToList()
            };
            var json = JsonSerializer.Serialize(dto, UndoSessionFileJson.Options);
            var dir = Path.GetDirectoryName(_sessionFilePath);
            // The directory part is empty for a bare file name, and then no folder is created.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(_sessionFilePath, json, Encoding.UTF8);
        }
        catch
        {
            // ignored
        }
    }
}

/// <summary>
/// With the camelCase options, this is written as trackedRoomId, cursor and snapshotsBase64.
/// </summary>
internal sealed class UndoSessionFileDto
{
    public int TrackedRoomId { get; set; }

    public int Cursor { get; set; }

    public List<string> SnapshotsBase64 { get; set; } = new();
}

internal static class UndoSessionFileJson
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
}
