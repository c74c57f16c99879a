/*
 * Reads and writes the options file Data/options.json. The path is relative, so it resolves
 * against the process's current directory, like the game's other saves. A missing or broken file
 * gives the default options; values out of range are brought back into range.
 */
using System.IO;
using System.Text.Json;
using Selvador.Data;

namespace Selvador.UI.PauseMenu
{
    public static class GameOptionsStorage
    {
        private const string OptionsPath = "Data/options.json";

        public static GameOptionsData Load()
        {
            GameOptionsData? options = null;
            try
            {
                if (File.Exists(OptionsPath))
                {
                    options = JsonSerializer.Deserialize<GameOptionsData>(File.ReadAllText(OptionsPath), GameDataSaver.GetOptions());
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                Console.WriteLine($"[Options] {OptionsPath} unreadable, using defaults: {ex.Message}");
            }

            options ??= new GameOptionsData();
            int language = Array.FindIndex(GameOptionsData.SupportedLanguages,
                l => string.Equals(l, options.Language, StringComparison.OrdinalIgnoreCase));
            options.Language = GameOptionsData.SupportedLanguages[Math.Max(language, 0)];
            options.MusicVolume = Math.Clamp(options.MusicVolume, 0, 100);
            options.SfxVolume = Math.Clamp(options.SfxVolume, 0, 100);
            return options;
        }

        public static void Save(GameOptionsData options)
        {
            try
            {
                GameDataSaver.WriteJson(OptionsPath, JsonSerializer.Serialize(options, GameDataSaver.GetOptions()));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Console.WriteLine($"[Options] could not write {OptionsPath}: {ex.Message}");
            }
        }
    }
}
