/*
 * Reads and writes Data/game.json. Names are camelCase when written and matched ignoring case when
 * read; comments and trailing commas are accepted. A relative path is looked up in the current
 * directory first, where the editor saves, and then under the program's own folder, where the
 * shipped data is copied. Saves go to the path as given, creating its folder when needed.
 */
using System.Text.Json;
using Selvador.Data;

namespace Selvador;

public static class GameDataLoader
{
    public static GameData LoadFromFile(string path)
    {
        string json = File.ReadAllText(ResolveReadPath(path));
        return JsonSerializer.Deserialize<GameData>(json, GameDataSaver.GetOptions()) ?? new GameData();
    }

    /// <summary>A copy that shares no object with the original, made through JSON.</summary>
    public static GameData DeepCopy(GameData data)
    {
        var options = GameDataSaver.GetOptions();
        return JsonSerializer.Deserialize<GameData>(JsonSerializer.Serialize(data, options), options) ?? new GameData();
    }

    /// <summary>
    /// The path itself when it is absolute or exists from the current directory; otherwise the
    /// same relative path under AppContext.BaseDirectory when a file is there; else unchanged.
    /// </summary>
    internal static string ResolveReadPath(string path)
    {
        if (Path.IsPathRooted(path) || File.Exists(path))
            return path;
        string underBase = Path.Combine(AppContext.BaseDirectory, path);
        return File.Exists(underBase) ? underBase : path;
    }
}

public static class GameDataSaver
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>The shared options for game data; copy them before changing anything.</summary>
    public static JsonSerializerOptions GetOptions() => Options;

    public static void SaveToFile(GameData data, string path)
    {
        WriteJson(path, JsonSerializer.Serialize(data, Options));
    }

    internal static void WriteJson(string path, string json)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        File.WriteAllText(path, json);
    }
}
