/*
 * Holds the whole recording state as plain data: timing, pause status, the target room, one
 * RoomStateSnapshot per recorded room, and timed dialogue entries for playback.
 */
using System.Collections.Generic;

namespace Selvador.Core
{
    /// <summary>
    /// Snapshot of the entire recording state
    /// </summary>
    public sealed class RecordingStateSnapshot
    {
        public float RecordingDuration { get; set; }
        public float CurrentRecordingTime { get; set; }
        /// <summary>
        /// The lists start empty rather than null, so callers can add entries to a new snapshot at
        /// once.
        /// </summary>
        public List<RoomStateSnapshot> Snapshots { get; set; } = new List<RoomStateSnapshot>();
        /// <summary>
        /// This starts at -1 rather than 0, so a fresh snapshot does not point at room 0.
        /// </summary>
        public int TargetRoomId { get; set; } = -1;
        public bool IsRecording { get; set; }
        public bool IsRecordingPaused { get; set; }
        public float RecordingPauseTime { get; set; }
        public List<PlaybackDialogueEntry> PlaybackDialogues { get; set; } = new List<PlaybackDialogueEntry>();
    }

    /// <summary>
    /// A dialogue shown at a given time during playback
    /// </summary>
    public sealed class PlaybackDialogueEntry
    {
        public float Timestamp { get; set; }
        public string Text { get; set; } = string.Empty;
        public bool IsBubbleDialogue { get; set; }
        public float DisplayDuration { get; set; }
    }
}
