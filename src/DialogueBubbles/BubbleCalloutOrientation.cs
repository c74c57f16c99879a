/*
 * Callout directions for dialogue bubbles, with None as the zero default.
 */
namespace Selvador.DialogueBubbles
{
    public enum BubbleCalloutOrientation
    {
        None,
        North,
        South,
        NorthWest,
        NorthEast,
        SouthWest,
        SouthEast
    }
}
