/*
 * Actions that triggers can invoke, grouped into film strip, presentations, demos, room recording
 * and playback, platform motion and room changes. The Is... properties let callers poll whether an
 * effect they started is still running, and bool-returning starts report whether the effect began.
 */
using Microsoft.Xna.Framework;

namespace Selvador.Triggers;

public interface ITriggerActionHandler
{
    // Film strip
    void StartFilmStripDown();
    void StartFilmStripUp();
    void InstantCompleteFilmStripDown();

    bool IsFilmStripAnimating { get; }
    bool IsFilmStripRetracted { get; }

    // Presentation
    bool StartPresentation(string id);
    bool StartGameOverPresentation(string id);
    bool IsPresentationActive { get; }
    void StopPresentation();
    bool NextPresentation();

    // Demo
    bool StartDemo(int roomId, float x, float y, float durationSeconds);
    bool IsDemoActive { get; }
    void StopDemo();

    // Recording
    bool StartRoomRecording(int roomId, float seconds);
    void StopRoomRecording();
    bool StartPlaybackOnce();
    bool IsPlaybackActive { get; }

    // Composite helpers
    void StartEndGameProjector(string presentationId, string musicFile, int demoRoomId, float demoX = 0f, float demoY = 0f);

    // Platform motion control
    void StartPlatformMovement(string entityId, string? movementId = null);
    void StopPlatformMovement(string entityId);
    void PausePlatformMovement(string entityId);
    void ResumePlatformMovement(string entityId);
    void SetPlatformTargetCheckpoint(string entityId, string checkpointId);

    // Room change
    void RequestRoomChange(int roomId, Vector2 position);
}
