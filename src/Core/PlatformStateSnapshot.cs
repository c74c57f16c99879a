using Microsoft.Xna.Framework;

namespace Selvador.Core
{
    /// <summary>
    /// Snapshot of a platform's state at a single point in time
    /// </summary>
    public sealed class PlatformStateSnapshot
    {
        public string PlatformId { get; set; } = string.Empty;
        public Vector2 Position { get; set; }
        public Vector2 Delta { get; set; }
        public int RoomId { get; set; }
    }
}
