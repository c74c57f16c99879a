/*
 * Phases of a path follower, from idle through waits at each end to completion.
 */
namespace Selvador.Core;

public enum PathMovementState
{
    Idle,
    WaitingAtStart,
    Moving,
    WaitingAtEnd,
    Completed
}
