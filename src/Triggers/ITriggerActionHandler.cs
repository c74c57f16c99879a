/*
 * Operations that trigger actions can ask of the game: film strip animation, presentations, demos,
 * room recording and playback, an end-game projector sequence, path platform movement, area
 * filters and room changes. Calls that start something pair with Is... properties for polling and
 * Stop... calls for ending it.
 */
using Microsoft.Xna.Framework;

namespace Selvador.Triggers
{
    public interface ITriggerActionHandler
    {
        void StartFilmStripDown();
        void StartFilmStripUp();
        void InstantCompleteFilmStripDown();
        bool IsFilmStripAnimating { get; }
        bool IsFilmStripRetracted { get; }
        bool StartPresentation(string id);
        bool StartGameOverPresentation(string id);
        bool IsPresentationActive { get; }
        void StopPresentation();
        bool NextPresentation();
        bool StartDemo(int roomId, float x, float y, float durationSeconds);
        bool IsDemoActive { get; }
        void StopDemo();
        bool StartRoomRecording(int roomId, float seconds);
        void StopRoomRecording();
        bool StartPlaybackOnce();
        bool IsPlaybackActive { get; }
        /// <summary>
        /// Only the presentation id, music file and demo room are required here. Demo duration is
        /// given in whole milliseconds, while StartDemo takes seconds as a float.
        /// </summary>
        void StartEndGameProjector(string presentationId, string musicFile, int demoRoomId, float demoX = 0f, float demoY = 0f, int demoDurationMs = 0, string outroPresentationId = "");
        void StartPlatformMovement(string entityId, string? movementId = null);
        void StopPlatformMovement(string entityId);
        void PausePlatformMovement(string entityId);
        void ResumePlatformMovement(string entityId);
        void SetPlatformTargetCheckpoint(string entityId, string checkpointId);
        void SetGameAreaFilter(string filterName);
        void RequestRoomChange(int roomId, Vector2 position);
    }
}
