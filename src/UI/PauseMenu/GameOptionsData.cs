/*
 * The player's options, stored in Data/options.json: the language (one of SupportedLanguages),
 * music and SFX volume from 0 to 100, whether Tab may open the map editor and whether the loading
 * screen is skipped.
 */
namespace Selvador.UI.PauseMenu
{
    public sealed class GameOptionsData
    {
        /// <summary>In the order of the editors' EN, FR, DE, ES, IT buttons.</summary>
        public static readonly string[] SupportedLanguages = { "ENGLISH", "FRENCH", "GERMAN", "SPANISH", "ITALIAN" };

        public string Language { get; set; } = "ENGLISH";
        public int MusicVolume { get; set; } = 100;
        public int SfxVolume { get; set; } = 100;
        public bool AllowMapEditor { get; set; }
        public bool SkipLoadingScreen { get; set; }
    }
}
