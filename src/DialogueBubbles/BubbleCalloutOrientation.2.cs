/*
 * Directions a bubble's callout can point, with None meaning no direction.
 */
namespace Selvador.DialogueBubbles;

public enum BubbleCalloutOrientation
{
    None,
    North,
    South,
    NorthWest,
    NorthEast,
    SouthWest,
    SouthEast,
}
