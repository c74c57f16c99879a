/*
 * Dialogue bubble styles; Speech is the zero default value.
 */
namespace Selvador.DialogueBubbles
{
    public enum BubbleStyle
    {
        Speech,
        Thought,
        Yell,
        Narration
    }
}
