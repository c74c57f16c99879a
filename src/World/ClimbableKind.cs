/*
 * Climbable kinds Back, SideR and SideL, numbered 0 to 2 by order.
 */
namespace Selvador.World
{
    public enum ClimbableKind
    {
        Back,
        SideR,
        SideL
    }
}
