/*
 * Presentations shown by the presenter: each is an ordered sequence of cards with a style
 * ("fade" or "scroll"), padding, colours as "#RRGGBB", speed, wait time, font and speech-card
 * choices, and text in English with optional translations.
 */
namespace Selvador.Data;

public sealed class PresentationData
{
    public string Id { get; set; } = string.Empty;
    public List<PresentationSequenceData> Sequence { get; set; } = new();
}

public sealed class PresentationSequenceData
{
    public string Id { get; set; } = string.Empty;
    public string Style { get; set; } = string.Empty;
    public int Padding { get; set; }
    public string BkColor { get; set; } = string.Empty;
    public string TextColor { get; set; } = string.Empty;
    public float Speed { get; set; }
    public float WaitTime { get; set; }
    public bool UseSmallFont { get; set; }
    public bool UseSpeechCard { get; set; }
    public string Text { get; set; } = string.Empty;
    public string TextFrench { get; set; } = string.Empty;
    public string TextGerman { get; set; } = string.Empty;
    public string TextSpanish { get; set; } = string.Empty;
    public string TextItalian { get; set; } = string.Empty;

    /// <summary>
    /// Returns the text for a language key, falling back to the English text when the
    /// translation is empty.
    /// </summary>
    public string GetText(string language)
    {
        string? text = (language ?? string.Empty).ToUpperInvariant() switch
        {
            "FRENCH" => TextFrench,
            "GERMAN" => TextGerman,
            "SPANISH" => TextSpanish,
            "ITALIAN" => TextItalian,
            _ => null
        };
        return string.IsNullOrEmpty(text) ? Text ?? string.Empty : text;
    }
}
