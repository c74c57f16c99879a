/*
 * What CheckCrossRoomCarry decides: whether the player must follow a platform into another room,
 * which room, and where the player stands there. None means no carry.
 */
using Microsoft.Xna.Framework;

namespace Selvador.Core
{
    public sealed class CrossRoomCarryResult
    {
        public static readonly CrossRoomCarryResult None = new CrossRoomCarryResult();

        public bool ShouldCarry { get; }
        public int NewRoomId { get; }
        public Vector2? NewPlayerPosition { get; }

        private CrossRoomCarryResult()
        {
        }

        public CrossRoomCarryResult(int newRoomId, Vector2 newPlayerPosition)
        {
            ShouldCarry = true;
            NewRoomId = newRoomId;
            NewPlayerPosition = newPlayerPosition;
        }
    }
}
