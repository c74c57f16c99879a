namespace Selvador.Core
{
    /// <summary>
    /// Interface for providing platform/world collision queries.
    /// This allows entities to remain independent of world implementation.
    /// </summary>
    public interface IPlatformCollisionProvider
    {
        /// <summary>
        /// Checks if there is a solid tile at the given point.
        /// </summary>
        /// <param name="x">World X coordinate</param>
        /// <param name="y">World Y coordinate</param>
        /// <param name="roomId">Room identifier</param>
        /// <returns>True if there is a blocking tile at this position</returns>
        bool IsSolidAtPoint(int x, int y, int roomId);

        /// <summary>
        /// Checks if there is a solid tile at the given point, with option to include/exclude one-way platforms.
        /// </summary>
        /// <param name="x">World X coordinate</param>
        /// <param name="y">World Y coordinate</param>
        /// <param name="roomId">Room identifier</param>
        /// <param name="includeOneWayPlatforms">If false, one-way platforms at this position will be ignored</param>
        /// <returns>True if there is a blocking tile at this position</returns>
        bool IsSolidAtPoint(int x, int y, int roomId, bool includeOneWayPlatforms);

        /// <summary>
        /// Tries to get the surface Y coordinate at a given X position.
        /// Returns true if a surface (solid tile) is found, false otherwise.
        /// </summary>
        /// <param name="x">World X coordinate</param>
        /// <param name="roomId">Room identifier</param>
        /// <param name="surfaceY">Output: The Y coordinate of the surface (top of solid tile)</param>
        /// <returns>True if a surface was found, false otherwise</returns>
        bool TryGetSurfaceYAt(int x, int roomId, out int surfaceY);
    }
}
