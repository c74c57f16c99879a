/*
 * Reads and writes Data/editor.json, the editor's window positions and list state, with the same
 * JSON options and path lookup as game.json. A missing or unreadable file gives default editor
 * data, since the game starts without one.
 */
using System.Text.Json;
using Selvador.Data;

namespace Selvador;

public static class EditorDataLoader
{
    public static EditorData LoadFromFile(string path)
    {
        try
        {
            string json = File.ReadAllText(GameDataLoader.ResolveReadPath(path));
            return JsonSerializer.Deserialize<EditorData>(json, GameDataSaver.GetOptions()) ?? new EditorData();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Editor data not loaded from {path}: {ex.Message}");
            return new EditorData();
        }
    }
}

public static class EditorDataSaver
{
    public static void SaveToFile(EditorData data, string path)
    {
        GameDataSaver.WriteJson(path, JsonSerializer.Serialize(data, GameDataSaver.GetOptions()));
    }
}
