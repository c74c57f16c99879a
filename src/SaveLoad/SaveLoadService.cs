/*
 * The six save slots. Slot N (0-5) is Data/Saves/slot{N+1}.json holding a GameSaveState, and
 * slot{N+1}.png holding the screenshot taken when it was saved. The paths are relative, so they
 * resolve against the process's current directory, like the game's other saves. Vector2 values
 * are fields, so the game's JSON options are copied with IncludeFields set. A slot whose state
 * file is missing or cannot be read counts as empty.
 */
using System.IO;
using System.Text.Json;
using Selvador.Data;

namespace Selvador.SaveLoad
{
    public static class SaveLoadService
    {
        public const int SlotCount = 6;
        private const string SavesFolder = "Data/Saves";

        private static JsonSerializerOptions? _jsonOptions;
        // Slot info by slot, kept while the state file's time and length stay the same: the menu
        // asks for all six slots on every frame.
        private static readonly Dictionary<int, (DateTime WriteTime, long Length, SlotInfo Info)> _slotCache = new();

        public sealed class SlotInfo
        {
            public bool Exists { get; init; }
            public DateTime SavedAt { get; init; }
            public byte[]? ScreenshotPng { get; init; }
        }

        private static JsonSerializerOptions JsonOptions =>
            _jsonOptions ??= new JsonSerializerOptions(GameDataSaver.GetOptions()) { IncludeFields = true };

        private static string StatePath(int slot) => Path.Combine(SavesFolder, $"slot{slot + 1}.json");
        private static string ScreenshotPath(int slot) => Path.Combine(SavesFolder, $"slot{slot + 1}.png");

        /// <summary>Writes the state and, when given, the PNG screenshot; a slot saved without one loses its old screenshot.</summary>
        public static void Save(int slot, GameSaveState state, byte[]? screenshotPng)
        {
            try
            {
                Directory.CreateDirectory(SavesFolder);
                File.WriteAllText(StatePath(slot), JsonSerializer.Serialize(state, JsonOptions));
                if (screenshotPng != null && screenshotPng.Length > 0)
                {
                    File.WriteAllBytes(ScreenshotPath(slot), screenshotPng);
                }
                else
                {
                    File.Delete(ScreenshotPath(slot));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Console.WriteLine($"[SaveLoad] could not save slot {slot + 1}: {ex.Message}");
            }
            _slotCache.Remove(slot);
        }

        /// <summary>Returns the saved state and screenshot, or null for an empty or unreadable slot.</summary>
        public static (GameSaveState State, byte[]? ScreenshotPng)? Load(int slot)
        {
            try
            {
                if (!File.Exists(StatePath(slot)))
                {
                    return null;
                }
                var state = JsonSerializer.Deserialize<GameSaveState>(File.ReadAllText(StatePath(slot)), JsonOptions);
                if (state == null)
                {
                    return null;
                }
                byte[]? png = File.Exists(ScreenshotPath(slot)) ? File.ReadAllBytes(ScreenshotPath(slot)) : null;
                return (state, png);
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
            {
                Console.WriteLine($"[SaveLoad] slot {slot + 1} unreadable: {ex.Message}");
                return null;
            }
        }

        /// <summary>Tells a used slot from an empty or unreadable one; logInfo writes what was found to the console.</summary>
        public static SlotInfo GetSlotInfo(int slot, bool logInfo)
        {
            var file = new FileInfo(StatePath(slot));
            DateTime writeTime = file.Exists ? file.LastWriteTimeUtc : DateTime.MinValue;
            long length = file.Exists ? file.Length : -1;
            if (!_slotCache.TryGetValue(slot, out var cached) || cached.WriteTime != writeTime || cached.Length != length)
            {
                var loaded = file.Exists ? Load(slot) : null;
                var info = loaded is (_, var png)
                    ? new SlotInfo { Exists = true, SavedAt = file.LastWriteTime, ScreenshotPng = png }
                    : new SlotInfo();
                cached = (writeTime, length, info);
                _slotCache[slot] = cached;
            }
            if (logInfo)
            {
                Console.WriteLine(cached.Info.Exists
                    ? $"[SaveLoad] slot {slot + 1}: saved {cached.Info.SavedAt:g}, screenshot {cached.Info.ScreenshotPng?.Length ?? 0} bytes"
                    : $"[SaveLoad] slot {slot + 1}: empty");
            }
            return cached.Info;
        }
    }
}
