/*
 * Holds a flat, mutable copy of player state as logic-free auto-properties, so a snapshot can be
 * filled from a player and written back later. It covers movement and facing, energy and lives,
 * per-mode animation timers and frame indices, death and respawn data, and cross-room bookkeeping.
 * Every value is a copy of a primitive or Vector2 value type, so a snapshot shares no state with
 * the player it came from.
 */
using Microsoft.Xna.Framework;
using Selvador.Data;

namespace Selvador.Core
{
    /// <summary>
    /// Snapshot of player state for recording multiple rooms simultaneously
    /// </summary>
    public sealed class PlayerStateSnapshot
    {
        public Vector2 Position { get; set; }
        public Vector2 Velocity { get; set; }
        public bool OnGround { get; set; }
        /// <summary>
        /// Stored as a string rather than an enum, with "Idle" as the default, so a fresh snapshot
        /// never holds null here.
        /// </summary>
        public string MoveState { get; set; } = "Idle";
        public int CurrentRoomId { get; set; }
        public int Direction { get; set; }
        public int Pow { get; set; }
        public bool FacingLeft { get; set; }

        // Energy and lives
        public float Energy { get; set; }
        public int Lives { get; set; }
        public float AnimationTime { get; set; }
        public int CurrentFrame { get; set; }
        public bool WasMoving { get; set; }

        // Side jump animation state
        public bool JumpedSide { get; set; }
        public bool FellOffEdge { get; set; }
        public float SideJumpAnimationTime { get; set; }
        public float FallAnimationTime { get; set; }
        public float SideLandAnimationTime { get; set; }
        public int SideLandFrameIndex { get; set; }
        public bool PlayingSideLand { get; set; }

        // Climb animation state
        public float ClimbAnimationTime { get; set; }
        public int ClimbFrameIndex { get; set; }

        // Swim animation state
        public float SwimAnimationTime { get; set; }
        public int SwimFrameIndex { get; set; }
        public bool SwimHorizontal { get; set; }
        public bool SwimFacingLeft { get; set; }
        public bool WasInWater { get; set; }

        // Death and fall state
        public float DeathAnimationTime { get; set; }
        public float DeathFrameTimer { get; set; }
        public float DeathBottomY { get; set; }
        public bool IsDeadAnimationFinished { get; set; }
        /// <summary>
        /// The safe position and its room are stored separately, so restoring a respawn point needs
        /// both values.
        /// </summary>
        public Vector2 LastSafePosition { get; set; }
        public int LastSafeRoomId { get; set; }

        // Step-up detection for cross-room platform standing
        public bool SteppedUpThisFrame { get; set; }
        public bool WasOnGround { get; set; }
        public float AirborneCenterX { get; set; }
        public bool HasAirborneCenterX { get; set; }

        // Animation timing carry for cross-room recording
        public float JumpFallTickCarry { get; set; }
        public float CloudFallTickCarry { get; set; }
    }
}
