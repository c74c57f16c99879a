/*
 * Visual styles a dialogue bubble can take.
 */
namespace Selvador.DialogueBubbles;

public enum BubbleStyle
{
    Speech,
    Thought,
    Yell,
    Narration
}
