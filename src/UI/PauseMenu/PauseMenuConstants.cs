/*
 * Fixed values of the pause menu: the overlay tint and fallback colour, the main-menu rows, the
 * Settings rows and the volume step.
 */
using Microsoft.Xna.Framework;

namespace Selvador.UI.PauseMenu
{
    public static class PauseMenuConstants
    {
        /// <summary>Tint passed to the pause overlay shader's BlueTint parameter.</summary>
        public static readonly Vector3 PauseBlueTint = new Vector3(0.75f, 0.85f, 1.15f);

        /// <summary>Flat overlay drawn over the play area when the overlay shader is missing.</summary>
        public static readonly Color PauseOverlayFallbackColor = new Color(8, 16, 48, 176);

        /// <summary>Main-menu rows. Rows 1 to 4 open the submenu of the same number in PauseSubmenuKind.</summary>
        public static readonly string[] MainMenuItems = { "RESUME", "SAVE GAME", "LOAD GAME", "STATS", "SETTINGS", "QUIT" };
        public const int ResumeIndex = 0;
        public const int QuitIndex = 5;

        /// <summary>Settings rows: 0 music volume, 1 SFX volume, 2 language.</summary>
        public const int SettingsRowCount = 3;
        public const int VolumeStep = 10;
    }
}
