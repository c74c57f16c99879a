/*
 * Holds the room editor's small value types and enums, plus the adapter that lets scripted
 * triggers act on the running game. The layout struct turns a few stored measurements into per-row
 * button rectangles. Row, menu-entry, group and message types carry data that the editor code
 * builds and reads. TriggerActionHandler keeps only a reference to the game and reads or writes
 * its private fields directly, so trigger calls change the same film-strip, presenter, demo,
 * recording and platform state that the game loop uses. Most of its calls check first that the
 * needed subsystem exists, and return false or do nothing when it does not.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Input;
using Selvador.UI;
using Selvador.Triggers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        private readonly partial struct TileInfoPanelLayout
        {
            /// <summary>
            /// Stores geometry that the caller has already computed; nothing is checked here. Every
            /// per-row button rectangle is later derived from RowsStartY, RowHeight and ButtonSize,
            /// so those three must agree for the buttons to line up with the rows.
            /// </summary>
            public TileInfoPanelLayout(Rectangle panelRect, Rectangle headerRect, Rectangle previewRect, int rowsStartY, int rowHeight, int minusX, int plusX, int buttonSize, Rectangle sendBackRect, Rectangle sendFrontRect)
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

            public Rectangle GetRowMinus(int rowIndex)
            {
                // Centers the square button vertically inside its row. For example, with
                // RowsStartY 100, RowHeight 24, ButtonSize 16 and row 2, y = 100 + 48 + 4 = 152.
                // Integer division rounds an odd gap down, so any spare pixel falls below the
                // button.
                var y = RowsStartY + RowHeight * rowIndex + (RowHeight - ButtonSize) / 2;
                return new Rectangle(MinusX, y, ButtonSize, ButtonSize);
            }

            public Rectangle GetRowPlus(int rowIndex)
            {
                // Uses the same y formula as GetRowMinus, so the two buttons on a row differ only
                // in x and always share a baseline.
                var y = RowsStartY + RowHeight * rowIndex + (RowHeight - ButtonSize) / 2;
                return new Rectangle(PlusX, y, ButtonSize, ButtonSize);
            }
        }

        /// <summary>
        /// One editable line of the tile info panel: display text plus two delegates, each
        /// returning a bool, supplied by whoever builds the row.
        /// </summary>
        private readonly struct TileInfoRow
        {
            public string Text { get; }
            public Func<bool> Decrement { get; }
            public Func<bool> Increment { get; }

            public TileInfoRow(string text, Func<bool>? decrement = null, Func<bool>? increment = null)
            {
                Text = text;
                Decrement = decrement;
                Increment = increment;
            }
        }

        /// <summary>
        /// Immutable context menu item; Enabled travels with the action so a menu can list an entry
        /// while marking it unavailable.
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
        /// Groups form a tree through Parent and NestedGroups, but this class does not link the
        /// two; code that nests or unnests a group must update both sides itself. Id is fixed at
        /// construction while Name and Locked can change, and the two lists are get-only but their
        /// contents are mutable.
        /// </summary>
        private sealed class TileGroup
        {
            public string Id { get; }
            public string Name { get; set; }
            public TileGroup? Parent { get; set; }
            public bool Locked { get; set; }
            public List<TileInstance> Tiles { get; } = new();
            public List<TileGroup> NestedGroups { get; } = new();

            public TileGroup(string id, string name)
            {
                Id = id;
                Name = name;
            }
        }

        /// <summary>
        /// Mutable so the owner can count TimeRemaining down in place; it starts equal to the
        /// requested duration.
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

        /// <summary>
        /// Holds no state of its own; as a nested class it can reach the game's private fields, and
        /// every member forwards to or edits them.
        /// </summary>
        private sealed class TriggerActionHandler : ITriggerActionHandler
        {
            private readonly Take1Game _game;

            public TriggerActionHandler(Take1Game game)
            {
                _game = game;
            }

            public void StartFilmStripDown()
            {
                // Returns only when the strip is idle and already down. A call during an animation
                // reverses it to lowering, and a call while retracted starts lowering; the offset
                // is left for the animation to move.
                if (!_game._filmStripAnimating && !_game._filmStripIsRetracted)
                    return;

                _game._filmStripAnimating = true;
                _game._filmStripRetracting = false;
            }

            public void InstantCompleteFilmStripDown()
            {
                // Offset 0 with the retracted flag cleared is the fully-down resting state,
                // reached at once with no animation.
                _game._filmStripAnimationOffset = 0f;
                _game._filmStripAnimating = false;
                _game._filmStripIsRetracted = false;
            }

            public void StartFilmStripUp()
            {
                // Mirror of StartFilmStripDown: does nothing only when idle and already retracted;
                // otherwise sets the animation to retract, reversing any lowering in progress.
                if (!_game._filmStripAnimating && _game._filmStripIsRetracted)
                    return;

                _game._filmStripAnimating = true;
                _game._filmStripRetracting = true;
            }

            public bool IsFilmStripAnimating => _game._filmStripAnimating;

            public bool IsFilmStripRetracted => _game._filmStripIsRetracted;

            public bool StartPresentation(string id)
                => _game._presenterSystem != null && _game._presenterSystem.StartPresentation(id, false);

            /// <summary>
            /// Returns true whenever the presenter system exists, because the game method it calls
            /// reports no result.
            /// </summary>
            public bool StartGameOverPresentation(string id)
            {
                if (_game._presenterSystem == null)
                    return false;

                _game.StartGameOverPresentation(id);
                return true;
            }

            /// <summary>
            /// A missing presenter system counts as no active presentation.
            /// </summary>
            public bool IsPresentationActive => _game._presenterSystem?.IsActive ?? false;

            public void StopPresentation()
            {
                _game._presenterSystem?.Stop();
            }

            public bool NextPresentation()
                => _game._presenterSystem != null && _game._presenterSystem.NextPresentation();

            public bool StartDemo(int roomId, float x, float y, float durationSeconds)
            {
                // A demo needs world, player and inventory; if any is missing, nothing starts and
                // false is returned.
                if (_game._world == null || _game._player == null || _game._inventory == null)
                    return false;

                var startPosition = new Vector2(x, y);
                // The isolated demo gets the live player, world, inventory, input and dialogue
                // objects, and its own result becomes the return value.
                return _game._isolatedDemo.Start(roomId, durationSeconds, _game._player, _game._world, _game._inventory, _game._demoMode, _game._input, startPosition, _game._bubbleDialogue, _game._dialogue);
            }

            public bool IsDemoActive => _game._isolatedDemo.IsActive;

            public void StopDemo()
            {
                // Uses the same precondition as StartDemo, so a stop with missing objects is
                // silently ignored.
                if (_game._world == null || _game._player == null || _game._inventory == null)
                    return;

                _game._isolatedDemo.Stop(_game._player, _game._world, _game._inventory, _game._demoMode, _game._input, _game._bubbleDialogue, _game._dialogue);
            }

            public bool StartRoomRecording(int roomId, float seconds)
            {
                _game._roomRecordingSystem.StartRecording(roomId, seconds);
                // Success is read back from IsRecording rather than assumed, since StartRecording
                // itself returns nothing.
                return _game._roomRecordingSystem.IsRecording;
            }

            public void StopRoomRecording()
            {
                _game._roomRecordingSystem.StopRecording();
            }

            /// <summary>
            /// Order matters: any recording or playback is stopped first, then the method bails out
            /// if there is nothing to play. The current gameplay state is saved and energy refill
            /// stopped before playback starts. The room is switched only once IsPlaying confirms
            /// playback actually began.
            /// </summary>
            public bool StartPlaybackOnce()
            {
                var recording = _game._roomRecordingSystem;
                if (recording.IsRecording)
                    recording.StopRecording();
                if (recording.IsPlaying)
                    recording.StopPlayback();
                if (!recording.HasRecording)
                    return false;

                // The current room comes through a null-conditional, so a missing world passes a
                // null room instead of throwing here.
                recording.SaveGameplayState(_game._world?.CurrentRoom, _game._player, _game._world, _game._inventory, _game._dialogue, _game._bubbleDialogue);
                _game.StopEnergyRefill();
                recording.StartPlaybackOnce();
                if (!recording.IsPlaying)
                    return false;

                _game.SwitchToPlaybackRoom();
                return true;
            }

            /// <summary>
            /// Polled by a trigger sequence that waits on its replay. Once the replay has ended, the
            /// game switches back from the playback room and restores the state StartPlaybackOnce
            /// saved, as the projector's replay does, before the sequence goes on.
            /// </summary>
            public bool IsPlaybackActive
            {
                get
                {
                    if (_game._roomRecordingSystem.IsPlaying)
                        return true;
                    _game.SwitchBackFromPlayback();
                    _game._roomRecordingSystem.RestoreGameplayState(_game._world?.CurrentRoom, _game._player, _game._world, _game._movingPlatformManager, _game._inventory, _game._dialogue, _game._bubbleDialogue);
                    return false;
                }
            }

            /// <summary>
            /// Pure pass-through; the optional defaults (zero position, zero duration, empty outro
            /// id) reach the game unchanged.
            /// </summary>
            public void StartEndGameProjector(string presentationId, string musicFile, int demoRoomId, float demoX = 0f, float demoY = 0f, int demoDurationMs = 0, string outroPresentationId = "")
            {
                _game.StartEndGameProjector(presentationId, musicFile, demoRoomId, demoX, demoY, demoDurationMs, outroPresentationId);
            }

            public void StartPlatformMovement(string entityId, string? movementId = null)
            {
                // This and the other platform calls do nothing when no moving platform manager
                // exists.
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

            public void SetGameAreaFilter(string filterName)
            {
                // The name is normalized before it is stored, so triggers may pass it in any form
                // that NormalizeGameAreaFilter accepts.
                _game._triggerGameAreaFilter = NormalizeGameAreaFilter(filterName);
            }

            public void RequestRoomChange(int roomId, Vector2 position)
            {
                _game.RequestRoomChange(roomId, position);
            }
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

        private enum BezierHandleMode
        {
            None,
            Point,
            HandleIn,
            HandleOut
        }

        private enum Direction { West, East, North, South }
        /// <summary>
        /// Explicit values pin each mode to a fixed integer, so reordering members does not change
        /// their numbers.
        /// </summary>
        private enum EditorPlacementMode
        {
            Room = 0,
            Triggers = 1,
            Weather = 2,
            Character = 3,
            Dialogues = 4,
            Presentations = 5,
            GeneralSettings = 6
        }
        /// <summary>
        /// Numbered explicitly like EditorPlacementMode; a new tool should take a new value instead
        /// of reusing one.
        /// </summary>
        private enum EditorTileTool
        {
            Sprite = 0,
            Rect = 1,
            Ellipse = 2,
            Bezier = 3,
            Water = 4,
            Climbable = 5,
            Horizon = 6,
            Light = 7,
            Video = 8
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

        private enum OutlinerEntryKind
        {
            Header,
            Tile,
            Item,
            AnimatedEntity,
            Group
        }

        private enum OutlinerRenameKind
        {
            Tile,
            Item,
            AnimatedEntity
        }

        private enum PauseFadePhase
        {
            None,
            FadingIn,
            Full,
            FadingOut
        }

        private enum PlacementDragKind
        {
            None,
            Tile,
            Item,
            AnimatedEntity
        }

        /// <summary>
        /// Stages of the end-game projector sequence that StartEndGameProjector begins; the member
        /// order lists presentation, demo, outro, then waiting for a key.
        /// </summary>
        private enum ProjectorState
        {
            None,
            ShowingPresentation,
            DemoMode,
            ShowingOutro,
            WaitingForKey
        }

        private enum RoomPlacementKind
        {
            Tile,
            Item,
            AnimatedEntity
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
        /// The value stored in TileContextMenuEntry.Action. Several members come in opposite pairs
        /// (Lock/Unlock, Group/Ungroup, SetModifiable/ClearModifiable).
        /// </summary>
        private enum TileContextMenuAction
        {
            SendToBack,
            BringToFront,
            SendBackward,
            BringForward,
            Copy,
            Paste,
            TriggersInfo,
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
    }
}
