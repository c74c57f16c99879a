/*
 * Set of direction and button states used to drive the player during a demo.
 */
namespace Selvador.Player;

public struct DemoInput
{
    public bool MoveLeft, MoveRight, Jump, Interact, Up, Down;
}
