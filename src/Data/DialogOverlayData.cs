/*
 * Holds chat lines that carry an English speaker and text plus French, German, Spanish and Italian
 * variants, and checkpoints given by a room and a position. GetSpeaker and GetText follow one
 * lookup rule: the language key is upper-cased and a known key picks its variant. An empty
 * variant, an empty key or an unknown key returns the English field.
 */
namespace Selvador.Data;

public sealed class ChatLineData
{
    public int Id { get; set; }
    public int Type { get; set; }
    public string Speaker { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    // Per-language variants; when empty the English Speaker/Text is used as fallback
    public string SpeakerFrench { get; set; } = string.Empty;
    public string TextFrench { get; set; } = string.Empty;
    public string SpeakerGerman { get; set; } = string.Empty;
    public string TextGerman { get; set; } = string.Empty;
    public string SpeakerSpanish { get; set; } = string.Empty;
    public string TextSpanish { get; set; } = string.Empty;
    public string SpeakerItalian { get; set; } = string.Empty;
    public string TextItalian { get; set; } = string.Empty;

    /// <summary>
    /// Returns the speaker name for a language key string, falling back to English.
    /// </summary>
    public string GetSpeaker(string language)
    {
        // The ?? guards cover a null assigned through the setter, such as a JSON null, so callers
        // get a string on every path.
        if (string.IsNullOrEmpty(language)) return Speaker ?? string.Empty;

        // Matching is case-insensitive: "german" becomes "GERMAN" and returns SpeakerGerman, or
        // Speaker when that is empty, and "ENGLISH" falls to the default arm.
        return language.ToUpperInvariant() switch
        {
            "FRENCH"  => string.IsNullOrEmpty(SpeakerFrench)  ? Speaker ?? string.Empty : SpeakerFrench,
            "GERMAN"  => string.IsNullOrEmpty(SpeakerGerman)  ? Speaker ?? string.Empty : SpeakerGerman,
            "SPANISH" => string.IsNullOrEmpty(SpeakerSpanish) ? Speaker ?? string.Empty : SpeakerSpanish,
            "ITALIAN" => string.IsNullOrEmpty(SpeakerItalian) ? Speaker ?? string.Empty : SpeakerItalian,
            _         => Speaker ?? string.Empty
        };
    }

    /// <summary>
    /// Returns the line text for a language key string, falling back to English.
    /// </summary>
    public string GetText(string language)
    {
        if (string.IsNullOrEmpty(language)) return Text ?? string.Empty;

        // Follows the same rule as GetSpeaker on the text fields, so "italian" with an empty
        // TextItalian returns Text.
        return language.ToUpperInvariant() switch
        {
            "FRENCH"  => string.IsNullOrEmpty(TextFrench)  ? Text ?? string.Empty : TextFrench,
            "GERMAN"  => string.IsNullOrEmpty(TextGerman)  ? Text ?? string.Empty : TextGerman,
            "SPANISH" => string.IsNullOrEmpty(TextSpanish) ? Text ?? string.Empty : TextSpanish,
            "ITALIAN" => string.IsNullOrEmpty(TextItalian) ? Text ?? string.Empty : TextItalian,
            _         => Text ?? string.Empty
        };
    }
}

public sealed class CheckpointData
{
    public string Id { get; set; } = string.Empty;
    public int RoomId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}
