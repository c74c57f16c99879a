/*
 * Logical player and editor actions, independent of physical keys.
 */
namespace Selvador.Input;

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
    Drop,
}
