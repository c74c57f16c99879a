namespace Selvador.Core
{
    /// <summary>
    /// Movement state for path-based platforms.
    /// </summary>
    public enum PathMovementState
    {
        /// <summary>
        /// Platform is idle (no movement assigned or movement completed).
        /// </summary>
        Idle,

        /// <summary>
        /// Platform is waiting at the start checkpoint before beginning movement.
        /// </summary>
        WaitingAtStart,

        /// <summary>
        /// Platform is actively moving along the path.
        /// </summary>
        Moving,

        /// <summary>
        /// Platform is waiting at the end checkpoint before completing movement.
        /// </summary>
        WaitingAtEnd,

        /// <summary>
        /// Movement has completed (platform has reached the end checkpoint).
        /// </summary>
        Completed
    }
}
