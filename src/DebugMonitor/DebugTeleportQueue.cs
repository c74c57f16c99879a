/*
 * Passes teleport requests from the HTTP thread to the game loop through one locked slot. Enqueue
 * overwrites any pending request, and TryDequeue takes and clears it in one step, so two POSTs
 * before the next frame give one teleport, to the second target.
 */
namespace Selvador.DebugMonitor;

/// <summary>
/// Thread-safe single-slot queue for dev teleport from the HTTP monitor (last request wins).
/// </summary>
public static class DebugTeleportQueue
{
    private static readonly object s_lock = new();
    private static (int roomId, float x, float y)? s_pending;

    public static void Enqueue(int roomId, float x, float y)
    {
        lock (s_lock)
            s_pending = (roomId, x, y);
    }

    public static bool TryDequeue(out int roomId, out float x, out float y)
    {
        lock (s_lock)
        {
            if (!s_pending.HasValue)
            {
                roomId = 0;
                x = 0;
                y = 0;
                return false;
            }

            (int r, float px, float py) = s_pending.Value;
            s_pending = null;
            roomId = r;
            x = px;
            y = py;
            return true;
        }
    }
}

/// <summary>
/// Body shape of POST /api/teleport; properties missing from the JSON stay 0.
/// </summary>
public sealed class DebugTeleportRequest
{
    public int RoomId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}
