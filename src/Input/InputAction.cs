/*
 * Logical input actions, from movement and jumping to pause, editor toggle and drop.
 */
namespace Selvador.Input
{
    public enum InputAction
    {
        MoveLeft,
        MoveRight,
        Jump,
        Interact,
        Up,
        Down,
        Pause,
        EditorToggle,
        Drop
    }
}
