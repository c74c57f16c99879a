/*
 * Demo input flags, one per movement or action button; all default to false.
 */
namespace Selvador.Player
{
    public struct DemoInput
    {
        public bool MoveLeft;
        public bool MoveRight;
        public bool Jump;
        public bool Interact;
        public bool Up;
        public bool Down;
    }
}
