/*
 * Export and import of one room through the file browser, started by the outliner's Export and
 * Import buttons. The file is a RoomEditorUndoPayload in JSON holding the room's map, entities and
 * animated entities; triggers and checkpoints stay out, since they are shared or must keep unique
 * ids. Importing replaces the target room's map and entities with the file's, through the same
 * path as an undo step, then saves and records the result for undo. A file that can't be read or
 * parsed, or holds no room map, leaves the room unchanged.
 */
using System.IO;
using System.Text.Json;
using Selvador.Editor;
using Selvador.UI;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    private void StartRoomExport(Room room)
    {
        _fileBrowserDialog.Open(FileBrowserMode.Save, null, $"room_{room.Id}");
    }

    private void StartRoomImport(Room room)
    {
        _fileBrowserDialog.Open(FileBrowserMode.Open);
    }

    /// <summary>Writes the room to the path chosen in the file browser, saving pending edits first.</summary>
    private void HandleRoomExport(Room room)
    {
        if (_editorDirty)
        {
            SaveCurrentRoomMap(room);
            _editorDirty = false;
        }

        var opt = GameDataSaver.GetOptions();
        var payload = JsonSerializer.Deserialize<RoomEditorUndoPayload>(CaptureRoomEditorUndoPayloadBytes(room), opt);
        if (payload == null)
        {
            return;
        }

        payload.Triggers = null;
        payload.Checkpoints.Clear();
        try
        {
            File.WriteAllText(_fileBrowserDialog.ResultPath, JsonSerializer.Serialize(payload, opt));
        }
        catch (Exception)
        {
            // An unwritable path exports nothing.
        }
    }

    /// <summary>
    /// Loads the chosen file into the room: the current snapshot keeps the room's triggers and
    /// checkpoints, and its map, entities and animated entities are swapped for the file's.
    /// </summary>
    private void HandleRoomImport(Room room)
    {
        var opt = GameDataSaver.GetOptions();
        RoomEditorUndoPayload? imported;
        try
        {
            imported = JsonSerializer.Deserialize<RoomEditorUndoPayload>(File.ReadAllText(_fileBrowserDialog.ResultPath), opt);
        }
        catch (Exception)
        {
            return;
        }

        var payload = JsonSerializer.Deserialize<RoomEditorUndoPayload>(CaptureRoomEditorUndoPayloadBytes(room), opt);
        // A file without a room map (options, game.json, ...) is no room: nothing is replaced.
        if (imported?.Map == null || payload == null)
        {
            return;
        }

        payload.Map = imported.Map;
        payload.Entities = imported.Entities ?? new();
        payload.AnimatedEntities = imported.AnimatedEntities ?? new();
        ApplyRoomEditorUndoPayloadBytes(room, JsonSerializer.SerializeToUtf8Bytes(payload, opt));
        SaveCurrentRoomMap(room);
        _editorDirty = false;
    }
}
