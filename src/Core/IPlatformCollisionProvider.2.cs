/*
 * Contract for asking whether a point in a given room is solid, optionally counting one-way
 * platforms, and where a surface lies at a given x.
 */
namespace Selvador.Core;

public interface IPlatformCollisionProvider
{
    bool IsSolidAtPoint(int x, int y, int roomId);
    bool IsSolidAtPoint(int x, int y, int roomId, bool includeOneWayPlatforms);
    bool TryGetSurfaceYAt(int x, int roomId, out int surfaceY);
}
