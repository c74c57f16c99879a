/*
 * A plain mutable holder of editor UI state, covering quick-palette contents and geometry, panel
 * and window positions and sizes, focused flags, a title colour and trigger-list state. Each
 * property carries its own default and the class has no behaviour.
 */
using System.Collections.Generic;

namespace Selvador.Data
{
    /// <summary>
    /// Represents UI state data that persists across project sessions.
    /// </summary>
    public sealed class EditorData
    {
        // Quick Palette settings
        public int QuickPaletteScroll { get; set; } = 0;
        public int QuickPaletteX { get; set; } = 0;
        public int QuickPaletteY { get; set; } = 0;
        // 0 until saved: the palette then takes its default place under the tile info panel.
        public int QuickPaletteWidth { get; set; } = 0;
        public int QuickPaletteHeight { get; set; } = 0;
        /// <summary>
        /// Lists start empty rather than null, so a fresh instance can be read or appended to at
        /// once, though a setter can still replace them.
        /// </summary>
        public List<string> QuickPaletteSprites { get; set; } = new();
        public string QuickPaletteSelected { get; set; } = string.Empty;

        // Panel positions
        public int TileInfoPanelX { get; set; } = -1;
        /// <summary>
        /// Every panel and window coordinate defaults to -1, which no non-negative screen position
        /// can equal; the properties themselves do not limit the range.
        /// </summary>
        public int TileInfoPanelY { get; set; } = -1;
        public int GeneralSettingsPanelX { get; set; } = -1;
        public int GeneralSettingsPanelY { get; set; } = -1;
        public int AnimatedEntityEditorX { get; set; } = -1;
        public int AnimatedEntityEditorY { get; set; } = -1;
        public int TriggerEditorX { get; set; } = -1;
        public int TriggerEditorY { get; set; } = -1;
        public int WeatherEditorX { get; set; } = -1;
        public int WeatherEditorY { get; set; } = -1;
        public int CharacterEditorX { get; set; } = -1;
        public int CharacterEditorY { get; set; } = -1;
        public int DialogueEditorX { get; set; } = -1;
        public int DialogueEditorY { get; set; } = -1;
        public int PresenterEditorX { get; set; } = -1;
        public int PresenterEditorY { get; set; } = -1;

        // Flags Window
        public int FlagsWindowX { get; set; } = -1;
        public int FlagsWindowY { get; set; } = -1;
        /// <summary>
        /// Unlike the positions, the flags window size gets concrete defaults of 800 by 600 instead
        /// of a sentinel.
        /// </summary>
        public int FlagsWindowWidth { get; set; } = 800;
        public int FlagsWindowHeight { get; set; } = 600;
        public List<string> FocusedFlags { get; set; } = new();

        // Editor Window
        public int EditorWindowX { get; set; } = -1;
        public int EditorWindowY { get; set; } = -1;
        /// <summary>
        /// The main editor window defaults to 1600 by 900.
        /// </summary>
        public int EditorWindowWidth { get; set; } = 1600;
        public int EditorWindowHeight { get; set; } = 900;

        public bool ShowSeymourLocation { get; set; } = true;

        /// <summary>
        /// Hex-encoded RGB color for the room title bar.
        /// </summary>
        public string RoomTitleColor { get; set; } = "#ADD8E6"; // Light Blue

        // Trigger editor list
        public string TriggerEditorSelectedTriggerId { get; set; } = string.Empty;
        /// <summary>
        /// A plain list, so nothing stops the same path from being stored twice.
        /// </summary>
        public List<string> TriggerListCollapsedPaths { get; set; } = new();
        public int TriggerListScroll { get; set; } = 0;
    }
}
