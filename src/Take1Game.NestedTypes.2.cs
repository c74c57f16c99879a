/*
 * Holds the nested helper types that Take1Game uses in its editor and at runtime.
 * TileInfoPanelLayout stores the panel geometry and computes the minus and plus button rectangles
 * for each row. The row, context-menu entry and tile group types hold editor data, and the enums
 * name editor tools, windows, modes and runtime states. TriggerActionHandler turns trigger
 * requests into direct reads and writes of the game's private fields and calls on its subsystems,
 * and most of its methods do nothing or return false when a needed subsystem is null.
 * ToggleMessage pairs a text with the time it has left.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Content;
using Selvador.Core;
using Selvador.Data;
using Selvador.Dialogue;
using Selvador.Dialogue.Presentation;
using Selvador.Entities;
using Selvador.Input;
using Selvador.Rendering;
using Selvador.Scripting;
using Selvador.UI;
using Selvador.Video;
using Selvador.World;
using DialogueSystem = Selvador.Dialogue.DialogueSystem;

namespace Selvador;

public partial class Take1Game : Game
{
    private readonly partial struct TileInfoPanelLayout
    {
        /// <summary>
        /// Stores the panel's geometry once: RowsStartY is the top of row 0, each row is RowHeight
        /// tall, and MinusX and PlusX are the left edges of the two square button columns.
        /// </summary>
        public TileInfoPanelLayout(
            Rectangle panelRect,
            Rectangle headerRect,
            Rectangle previewRect,
            int rowsStartY,
            int rowHeight,
            int minusX,
            int plusX,
            int buttonSize,
            Rectangle sendBackRect,
            Rectangle sendFrontRect)
        {
            PanelRect = panelRect;
            HeaderRect = headerRect;
            PreviewRect = previewRect;
            RowsStartY = rowsStartY;
            RowHeight = rowHeight;
            MinusX = minusX;
            PlusX = plusX;
            ButtonSize = buttonSize;
            SendBackRect = sendBackRect;
            SendFrontRect = sendFrontRect;
        }

        /// <summary>
        /// Centers a ButtonSize square in the given row. With RowsStartY 100, RowHeight 24,
        /// ButtonSize 16 and rowIndex 2, Y = 100 + 48 + (8 / 2) = 152. The integer division rounds
        /// an odd gap down, and a button taller than the row gets a negative offset, so it sticks
        /// out above the row.
        /// </summary>
        public Rectangle GetRowMinus(int rowIndex) => new(
            MinusX,
            RowsStartY + RowHeight * rowIndex + ((RowHeight - ButtonSize) / 2),
            ButtonSize,
            ButtonSize);

        /// <summary>
        /// Uses the same Y formula as GetRowMinus, so the minus and plus buttons of a row always
        /// line up and differ only in X.
        /// </summary>
        public Rectangle GetRowPlus(int rowIndex) => new(
            PlusX,
            RowsStartY + RowHeight * rowIndex + ((RowHeight - ButtonSize) / 2),
            ButtonSize,
            ButtonSize);
    }

    /// <summary>
    /// One line of the tile info panel: the text to show plus the two callbacks for its decrement
    /// and increment buttons.
    /// </summary>
    private readonly struct TileInfoRow
    {
        public string Text { get; }
        public Func<bool> Decrement { get; }
        public Func<bool> Increment { get; }

        public TileInfoRow(string text, Func<bool> decrement, Func<bool> increment)
        {
            Text = text;
            Decrement = decrement;
            Increment = increment;
        }
    }
    /// <summary>
    /// A menu line that ties a label to the action it runs; Enabled is stored with the entry, so
    /// each menu build decides it per entry.
    /// </summary>
    private readonly struct TileContextMenuEntry
    {
        public string Label { get; }
        public TileContextMenuAction Action { get; }
        public bool Enabled { get; }

        public TileContextMenuEntry(string label, TileContextMenuAction action, bool enabled)
        {
            Label = label;
            Action = action;
            Enabled = enabled;
        }
    }

    /// <summary>
    /// A node in a tree of groups. Parent and NestedGroups are separate properties and nothing here
    /// keeps them in step, so code that moves a group must update both sides. Id is fixed at
    /// construction, while Name and Locked can change later.
    /// </summary>
    private sealed class TileGroup
    {
        public string Id { get; }
        public string Name { get; set; }
        public List<TileInstance> Tiles { get; } = new();
        public List<TileGroup> NestedGroups { get; } = new();
        public TileGroup? Parent { get; set; }
        public bool Locked { get; set; } = false;

        public TileGroup(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    private enum RoomPlacementKind
    {
        Tile,
        Item,
        AnimatedEntity
    }

    private enum OutlinerEntryKind
    {
        Header,
        Tile,
        Item,
        AnimatedEntity,
        Group
    }

    /// <summary>
    /// Layer3 has its own tile, item and animation subsections, while the other layers are single
    /// sections.
    /// </summary>
    private enum OutlinerSection
    {
        None,
        Layer1,
        Layer2,
        Layer3,
        Layer3Tiles,
        Layer3Items,
        Layer3Animations,
        Layer4,
        Layer5,
        Selection
    }

    private enum OutlinerRenameKind
    {
        Tile,
        Item,
        AnimatedEntity
    }

    private enum TileInfoTintTarget
    {
        None,
        Tile,
        Item,
        AnimatedEntity,
        TileFill,
        TileStroke
    }

    private enum EditorTileTool
    {
        Sprite,
        Rect,
        Ellipse,
        Bezier,
        Water,
        Climbable,
        Horizon,
        Light,
        Video
    }

    private enum BezierHandleMode
    {
        None,
        Point,
        HandleIn,
        HandleOut
    }

    private enum EditorWindowKind
    {
        PaletteWindows,
        Outliner,
        TileInfo,
        QuickPalette,
        AnimatedEntityEditor,
        TriggerEditor,
        WeatherEditor,
        CharacterEditor,
        DialogueEditor,
        PresenterEditor,
        GeneralSettings,
        PlaylistEditor,
        Flags
    }

    private enum EditorPlacementMode
    {
        Room,
        Triggers,
        Weather,
        Character,
        Dialogues,
        Presentations,
        GeneralSettings
    }

    private enum TileHandleMode
    {
        None,
        Stretch,
        Skew,
        Rotation,
        Tiling,
        FlipH,
        FlipV
    }

    private enum Direction
    {
        West,
        East,
        North,
        South
    }

    /// <summary>
    /// The phases a pause fade steps through, with None meaning no fade is running.
    /// </summary>
    private enum PauseFadePhase
    {
        None,
        FadingIn,
        Full,
        FadingOut
    }

    private enum ProjectorState
    {
        None,
        ShowingPresentation,
        DemoMode,
        WaitingForKey
    }

    private enum ScreenFadeState
    {
        None,
        FadeOut,
        FadeIn
    }

    private enum TextEditResult
    {
        None,
        Changed,
        Committed,
        Cancelled
    }

    /// <summary>
    /// Trigger scripts act on the game only through this handler, which holds the game instance and
    /// reaches its private state directly.
    /// </summary>
    private sealed class TriggerActionHandler : Triggers.ITriggerActionHandler
    {
        private readonly Take1Game _game;

        public TriggerActionHandler(Take1Game game) => _game = game;

        /// <summary>
        /// Only starts the down animation when the strip is already moving or is retracted.
        /// Clearing _filmStripRetracting turns a strip that is going up back downward
        /// mid-animation. A strip that is fully down and idle is left unchanged.
        /// </summary>
        public void StartFilmStripDown()
        {
            // Play down animation
            if (_game._filmStripAnimating || _game._filmStripIsRetracted)
            {
                _game._filmStripAnimating = true;
                _game._filmStripRetracting = false;
            }
        }

        /// <summary>
        /// Puts the strip straight into its lowered state with zero offset. It leaves
        /// _filmStripRetracting as it was, which has no effect while _filmStripAnimating is false.
        /// </summary>
        public void InstantCompleteFilmStripDown()
        {
            // Skip down animation
            _game._filmStripAnimationOffset = 0f;
            _game._filmStripAnimating = false;
            _game._filmStripIsRetracted = false;
        }

        /// <summary>
        /// Mirror of StartFilmStripDown: it starts or reverses the strip upward unless the strip is
        /// already retracted and idle.
        /// </summary>
        public void StartFilmStripUp()
        {
            if (_game._filmStripAnimating || !_game._filmStripIsRetracted)
            {
                _game._filmStripAnimating = true;
                _game._filmStripRetracting = true;
            }
        }

        public bool IsFilmStripAnimating => _game._filmStripAnimating;
        public bool IsFilmStripRetracted => _game._filmStripIsRetracted;

        /// <summary>
        /// Returns false when there is no presenter system; otherwise it returns the presenter's
        /// own result, with false as the second argument.
        /// </summary>
        public bool StartPresentation(string id) =>
            _game._presenterSystem != null && _game._presenterSystem.StartPresentation(id, false);

        /// <summary>
        /// Returns true whenever the presenter exists, whatever the game's
        /// StartGameOverPresentation then does.
        /// </summary>
        public bool StartGameOverPresentation(string id)
        {
            if (_game._presenterSystem == null) return false;
            _game.StartGameOverPresentation(id);
            return true;
        }

        /// <summary>
        /// Comparing to true turns a missing presenter into false rather than null.
        /// </summary>
        public bool IsPresentationActive => _game._presenterSystem?.IsActive == true;

        public void StopPresentation() => _game._presenterSystem?.Stop();

        public bool NextPresentation() =>
            _game._presenterSystem != null && _game._presenterSystem.NextPresentation();

        /// <summary>
        /// Needs world, player and inventory. If any is null it returns false and starts nothing,
        /// otherwise it passes the game's live subsystems to the isolated demo together with (x, y)
        /// as the start position.
        /// </summary>
        public bool StartDemo(int roomId, float x, float y, float durationSeconds)
        {
            if (_game._world == null || _game._player == null || _game._inventory == null)
                return false;

            var initialPosition = new Microsoft.Xna.Framework.Vector2(x, y);
            return _game._isolatedDemo.Start(
                roomId,
                durationSeconds,
                _game._player,
                _game._world,
                _game._inventory,
                _game._demoMode,
                _game._input,
                initialPosition,
                _game._bubbleDialogue,
                _game._dialogue);
        }

        public bool IsDemoActive => _game._isolatedDemo.IsActive;

        /// <summary>
        /// Uses the same null guard as StartDemo, so if world, player or inventory is null it
        /// returns without stopping the demo.
        /// </summary>
        public void StopDemo()
        {
            if (_game._world == null || _game._player == null || _game._inventory == null)
                return;

            _game._isolatedDemo.Stop(
                _game._player,
                _game._world,
                _game._inventory,
                _game._demoMode,
                _game._input,
                _game._bubbleDialogue,
                _game._dialogue);
        }

        /// <summary>
        /// Reports success by reading IsRecording after the start call, so a start that did not
        /// take reports false.
        /// </summary>
        public bool StartRoomRecording(int roomId, float seconds)
        {
            _game._roomRecordingSystem.StartRecording(roomId, seconds);
            return _game._roomRecordingSystem.IsRecording;
        }

        public void StopRoomRecording() => _game._roomRecordingSystem.StopRecording();

        /// <summary>
        /// Clears any recording or playback first, so the checks below start from an idle recorder.
        /// </summary>
        public bool StartPlaybackOnce()
        {
            // If currently recording, stop it first
            if (_game._roomRecordingSystem.IsRecording)
            {
                _game._roomRecordingSystem.StopRecording();
            }

            // If currently playing back, stop it first
            if (_game._roomRecordingSystem.IsPlaying)
            {
                _game._roomRecordingSystem.StopPlayback();
            }

            // Check if we have a valid recording
            if (!_game._roomRecordingSystem.HasRecording)
            {
                // Returns here before anything is saved, so with no recording the gameplay state
                // stays untouched.
                return false;
            }

            // Save current gameplay state before starting playback
            _game._roomRecordingSystem.SaveGameplayState(
                _game._world?.CurrentRoom,
                _game._player,
                _game._world,
                _game._inventory,
                _game._dialogue,
                _game._bubbleDialogue);

            // Start playback once
            _game._roomRecordingSystem.StartPlaybackOnce();

            // Switch to playback room
            if (_game._roomRecordingSystem.IsPlaying)
            {
                // Moves to the playback room only once playback has actually started; if it has
                // not, the saved state stays saved and the call returns false.
                _game.SwitchToPlaybackRoom();
                return true;
            }

            return false;
        }

        public bool IsPlaybackActive => _game._roomRecordingSystem.IsPlaying;

        /// <summary>
        /// Forwards to the game; if a trigger gives no demo position, it is (0, 0).
        /// </summary>
        public void StartEndGameProjector(string presentationId, string musicFile, int demoRoomId, float demoX = 0f, float demoY = 0f)
        {
            _game.StartEndGameProjector(presentationId, musicFile, demoRoomId, demoX, demoY);
        }

        /// <summary>
        /// This and the other platform methods do nothing when no moving platform manager exists.
        /// </summary>
        public void StartPlatformMovement(string entityId, string? movementId = null)
        {
            _game._movingPlatformManager?.StartMovement(entityId, movementId);
        }

        public void StopPlatformMovement(string entityId)
        {
            _game._movingPlatformManager?.StopMovement(entityId);
        }

        public void PausePlatformMovement(string entityId)
        {
            _game._movingPlatformManager?.PauseMovement(entityId);
        }

        public void ResumePlatformMovement(string entityId)
        {
            _game._movingPlatformManager?.ResumeMovement(entityId);
        }

        public void SetPlatformTargetCheckpoint(string entityId, string checkpointId)
        {
            _game._movingPlatformManager?.SetTargetCheckpoint(entityId, checkpointId);
        }

        /// <summary>
        /// Forwards straight to the game's own room-change request, with the same room id and
        /// position.
        /// </summary>
        public void RequestRoomChange(int roomId, Vector2 position)
        {
            _game.RequestRoomChange(roomId, position);
        }
    }
    private enum TileContextMenuAction
    {
        SendToBack,
        BringToFront,
        SendBackward,
        BringForward,
        Copy,
        Paste,
        Group,
        Ungroup,
        Lock,
        Unlock,
        SetModifiable,
        ClearModifiable,
        SetDarken,
        SetLighten,
        SetLightingNone,
        ShowTilesheet,
        Rename
    }

    private enum PlacementDragKind
    {
        None,
        Tile,
        Item,
        AnimatedEntity
    }

    /// <summary>
    /// A message with its remaining display time, which starts at the given duration. Both fields
    /// are public and writable, so whoever owns the message counts TimeRemaining down.
    /// </summary>
    private class ToggleMessage
    {
        public string Text;
        public float TimeRemaining;

        public ToggleMessage(string text, float duration)
        {
            Text = text;
            TimeRemaining = duration;
        }
    }
}
