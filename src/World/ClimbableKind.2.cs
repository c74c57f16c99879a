/*
 * Climbable variants: back, or a right or left side.
 */
namespace Selvador.World;

public enum ClimbableKind
{
    Back,
    SideR,
    SideL,
}
