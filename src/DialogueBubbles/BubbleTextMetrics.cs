/*
 * Immutable result of a bubble text measurement: the wrapped text's pixel width and height, and
 * its line count.
 */
namespace Selvador.DialogueBubbles;

public readonly struct BubbleTextMetrics
{
    public readonly int Width;
    public readonly int Height;
    public readonly int Lines;

    public BubbleTextMetrics(int width, int height, int lines)
    {
        Width = width;
        Height = height;
        Lines = lines;
    }
}
