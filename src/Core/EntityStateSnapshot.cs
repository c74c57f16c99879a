/*
 * Saved state of one entity: the changeable fields of a plain entity, and for an animated entity
 * its position parts plus animation and movement progress.
 */
using Microsoft.Xna.Framework;

namespace Selvador.Core
{
    /// <summary>
    /// Holds only the entity fields that can change in play, not names, sprite or item settings,
    /// and packs EntityData's separate X and Y into one Vector2 Position.
    /// </summary>
    public sealed class EntityStateSnapshot
    {
        public string EntityId { get; set; } = string.Empty;
        public Vector2 Position { get; set; }
        public int RoomId { get; set; }
        public bool Pickable { get; set; }
        public bool Droppable { get; set; }
        public int InvFlag { get; set; }
        public int Flag { get; set; }
        public int DialogueStatus { get; set; }
        public int TeleportRoom { get; set; }
        public int HurtDps { get; set; }
        public bool Visible { get; set; }
    }

    /// <summary>
    /// Animation and movement each keep their own frame index, elapsed milliseconds and
    /// completed-loop count, so each sequence can be restored at its own point.
    /// </summary>
    public sealed class AnimatedEntityStateSnapshot
    {
        public string EntityId { get; set; } = string.Empty;
        public Vector2 Position { get; set; }
        /// <summary>
        /// BasePosition and MovementOffset are saved beside Position as separate values, so the
        /// snapshot holds all three.
        /// </summary>
        public Vector2 BasePosition { get; set; }
        public Vector2 MovementOffset { get; set; }
        public int RoomId { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null, as ActiveMovementId does.
        /// </summary>
        public string ActiveAnimationId { get; set; } = string.Empty;
        public int CurrentFrameIndex { get; set; }
        public float FrameElapsedMs { get; set; }
        public int LoopsCompleted { get; set; }
        public bool AnimationPaused { get; set; }
        public string ActiveMovementId { get; set; } = string.Empty;
        public int MovementFrameIndex { get; set; }
        public float MovementElapsedMs { get; set; }
        public int MovementLoopsCompleted { get; set; }
        public bool Visible { get; set; }
        public int Flag { get; set; }
    }
}
