/*
 * Records the state of one chosen room once per 60 Hz step into an ordered list of snapshots, then
 * plays that list back either looping or once. Each frame, Update sends control to the recording
 * path or the playback path. The recording path captures the room's entities, the player, the
 * inventory and dialogue text. The playback path steps a clock through the snapshot timestamps,
 * holds on recorded dialogue entries, and writes each chosen snapshot back into the live entities
 * through ApplySnapshot. Capture and apply share a remembered item table so that items can be
 * found after they leave a room list. StopPlayback undoes the visibility changes and entity
 * transfers made during playback. SaveGameplayState and RestoreGameplayState keep a separate
 * one-off snapshot of the current room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Selvador.Entities;
using Selvador.Player;
using Selvador.UI;
using Selvador.World;

namespace Selvador.Core;

/// <summary>
/// Records the state of one selected room over time and plays it back.
/// Captures the room's entities together with player, inventory and dialogue state
/// instead of snapshotting complete Room instances.
/// </summary>
public sealed class RoomRecordingSystem
{
    /// <summary>
    /// Set by SaveGameplayState and read once by RestoreGameplayState, which then clears it; null
    /// means there is nothing to restore.
    /// </summary>
    private RoomStateSnapshot _savedGameplayState;

    /// <summary>
    /// Kept in capture order. Each timestamp is the list count at capture divided by 60, so entry i
    /// sits at i/60 seconds, and the playback scan depends on this ascending order.
    /// </summary>
    private readonly List<RoomStateSnapshot> _snapshots = new();
    private bool _isRecording;
    private bool _isPlaying;
    private float _currentRecordingTime;
    private float _playbackTime;
    /// <summary>
    /// Stays -1 until StartRecording or RestoreRecordingSnapshot assigns a room.
    /// </summary>
    private int _targetRoomId = -1;
    /// <summary>
    /// Defaults to 30 seconds. The property and StartRecording clamp it to at least 1, while
    /// RestoreRecordingSnapshot assigns the stored value directly.
    /// </summary>
    private float _recordingDuration = 30f;
    /// <summary>
    /// One sixtieth of a second, which allows at most one snapshot per frame at 60 frames per
    /// second.
    /// </summary>
    private const float SnapshotInterval = 1f / 60f;
    private float _timeSinceLastSnapshot;
    /// <summary>
    /// Grows only while recording is paused for dialogue and is read only through
    /// GetRecordingSnapshot.
    /// </summary>
    private float _recordingPauseTime;
    private bool _isRecordingPaused;
    /// <summary>
    /// Set by StartPlaybackOnce. When playback runs past the last snapshot it stops instead of
    /// looping back to zero.
    /// </summary>
    private bool _playOnce;
    private List<PlaybackDialogueEntry> _playbackDialogues = new();  // Dialogues to display during playback
    /// <summary>
    /// Index of the dialogue entry last shown; -1 means none yet, so the playback scan may pick any
    /// entry from 0 on.
    /// </summary>
    private int _currentPlaybackDialogueIndex = -1;
    /// <summary>
    /// Seconds the current entry has been on screen, compared against its DisplayDuration.
    /// </summary>
    private float _playbackDialogueDisplayTime;
    private bool _isShowingPlaybackDialogue;
    /// <summary>
    /// Refreshed each applied frame from whether that snapshot carried player state.
    /// </summary>
    private bool _playerVisibleDuringPlayback;
    /// <summary>
    /// False until the first playback frame stores the target room's visibility flags. It is reset
    /// on every start so the stored flags belong to the current run.
    /// </summary>
    private bool _playbackStateInitialized;
    /// <summary>
    /// Text of the normal dialogue line seen on the previous capture, or null if none was active.
    /// It keeps a line that stays up for many frames from becoming many playback entries.
    /// </summary>
    private string _activeRecordedDialogueText;
    /// <summary>
    /// Same role as the field above, tracked separately for bubble dialogue.
    /// </summary>
    private string _activeRecordedBubbleText;
    /// <summary>
    /// Every item met during capture or apply, keyed by id, so a restore can still reach items that
    /// have left every room list.
    /// </summary>
    private readonly Dictionary<string, ItemEntity> _knownItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Target room visibility per entity id, taken on the first playback frame and put back by
    /// StopPlayback.
    /// </summary>
    private readonly Dictionary<string, bool> _savedTargetRoomEntityVisibility = new(StringComparer.Ordinal);
    /// <summary>
    /// Animated entities that ApplySnapshot pulled into the target room, each paired with the room
    /// id StopPlayback must return it to.
    /// </summary>
    private readonly List<(AnimatedEntity entity, int originalRoomId)> _entitiesTransferredForPlayback = new();
    /// <summary>
    /// World seen on the latest playback frame. StopPlayback takes no world parameter, so it needs
    /// this stored reference.
    /// </summary>
    private WorldManager _playbackWorld;

    public bool IsRecording => _isRecording;
    public bool IsPlaying => _isPlaying;
    /// <summary>
    /// False whenever playback is off, whatever the last applied snapshot held.
    /// </summary>
    public bool IsPlayerVisibleDuringPlayback => _isPlaying && _playerVisibleDuringPlayback;
    public bool HasRecording => _snapshots.Count > 0;
    public int TargetRoomId => _targetRoomId;
    public float CurrentRecordingTime => _currentRecordingTime;
    public float CurrentPlaybackTime => _playbackTime;
    /// <summary>
    /// With n snapshots this is (n-1)/60; for example, 91 snapshots give 1.5 seconds.
    /// </summary>
    public float TotalRecordingDuration =>
        _snapshots.Count == 0 ? 0f : _snapshots[^1].Timestamp;

    public float RecordingDuration
    {
        get => _recordingDuration;
        // Values below one second are raised to one; 0.25 becomes 1.
        set => _recordingDuration = Math.Max(1f, value);
    }

    // ============================================================
    // RECORDING CONTROL
    // ============================================================

    public void StartRecording(int roomId, float durationSeconds)
    {
        // Ignored while a recording or playback is running, so an active playback never has its
        // snapshot list cleared under it.
        if (_isRecording || _isPlaying)
        {
            return;
        }

        _targetRoomId = roomId;
        _recordingDuration = Math.Max(1f, durationSeconds);
        _currentRecordingTime = 0f;
        _timeSinceLastSnapshot = 0f;
        _recordingPauseTime = 0f;
        _isRecordingPaused = false;
        // Starting a recording discards the previous snapshots, dialogue entries and item table,
        // but leaves any saved gameplay state alone.
        _snapshots.Clear();
        _playbackDialogues.Clear();
        _knownItems.Clear();
        _isRecording = true;
    }

    public void StopRecording()
    {
        if (!_isRecording)
        {
            return;
        }

        // The snapshots are kept, so HasRecording stays true and playback can begin.
        _isRecording = false;
    }

    public void StartPlayback()
    {
        // Does nothing without at least one snapshot or while another mode is active.
        if (_isRecording || _isPlaying || _snapshots.Count == 0)
        {
            return;
        }

        // Looping mode: UpdatePlayback wraps to time zero at the end.
        _playOnce = false;
        _playbackTime = 0f;
        _currentPlaybackDialogueIndex = -1;
        _playbackDialogueDisplayTime = 0f;
        _isShowingPlaybackDialogue = false;
        _playerVisibleDuringPlayback = false;
        _playbackStateInitialized = false;
        _savedTargetRoomEntityVisibility.Clear();
        _entitiesTransferredForPlayback.Clear();
        // Cleared here and set again by the first UpdatePlayback call.
        _playbackWorld = null;
        _isPlaying = true;
    }

    public void StartPlaybackOnce()
    {
        // Same guard and reset as StartPlayback; the two differ only in _playOnce.
        if (_isRecording || _isPlaying || _snapshots.Count == 0)
        {
            return;
        }

        _playOnce = true;
        _playbackTime = 0f;
        _currentPlaybackDialogueIndex = -1;
        _playbackDialogueDisplayTime = 0f;
        _isShowingPlaybackDialogue = false;
        _playerVisibleDuringPlayback = false;
        _playbackStateInitialized = false;
        _savedTargetRoomEntityVisibility.Clear();
        _entitiesTransferredForPlayback.Clear();
        _playbackWorld = null;
        _isPlaying = true;
    }

    public void StopPlayback()
    {
        if (!_isPlaying)
        {
            return;
        }

        // Flags are cleared before cleanup, so the state already reads as stopped even if the
        // world cannot be reached below.
        _isPlaying = false;
        _playerVisibleDuringPlayback = false;
        _playbackTime = 0f;

        // ========================================================
        // PLAYBACK CLEANUP
        // ========================================================

        if (_playbackWorld != null && _playbackWorld.TryGetRoom(_targetRoomId, out var targetRoom))
        {
            // Only entities stored on the first playback frame get their visibility back. Anything
            // added to the room afterwards keeps whatever ApplySnapshot last set.
            foreach (var entity in targetRoom.Entities)
            {
                if (_savedTargetRoomEntityVisibility.TryGetValue(entity.Id, out bool originalVisibility))
                {
                    entity.Visible = originalVisibility;
                }
            }

            // Each transferred entity is removed from the target room and given back its original
            // room id. It is re-added to that room only if the id is non-negative, the room exists
            // and the entity is not already listed there.
            foreach (var (animatedEntity, originalRoomId) in _entitiesTransferredForPlayback)
            {
                targetRoom.Entities.Remove(animatedEntity);
                animatedEntity.RoomId = originalRoomId;

                if (originalRoomId >= 0 && _playbackWorld.TryGetRoom(originalRoomId, out var originalRoom) && !originalRoom.Entities.Contains(animatedEntity))
                {
                    originalRoom.Entities.Add(animatedEntity);
                }
            }
        }

        // Cleared even when no world was available, so the next playback starts with empty maps.
        _savedTargetRoomEntityVisibility.Clear();
        _entitiesTransferredForPlayback.Clear();
        _playbackStateInitialized = false;
        _playbackWorld = null;
    }

    // ============================================================
    // UPDATE
    // ============================================================

    public void Update(
        GameTime gameTime,
        Room room,
        Player.Player player,
        WorldManager world,
        MovingPlatformManager platformManager,
        InventoryModel inventory = null,
        DialogueSystem dialogue = null,
        DialogueBubbles.BubbleDialogueSystem bubbleDialogue = null,
        string currentLanguage = null)
    {
        // Frame length in seconds, shared by both paths.
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Recording is checked first; the start methods each refuse while the other mode is
        // active.
        if (_isRecording)
        {
            UpdateRecording(dt, room, player, world, platformManager, inventory, dialogue, bubbleDialogue, currentLanguage);
        }
        else if (_isPlaying)
        {
            UpdatePlayback(dt, room, player, world, platformManager, inventory, dialogue, bubbleDialogue);
        }
    }

    private void UpdateRecording(float dt, Room room, Player.Player player, WorldManager world, MovingPlatformManager platformManager, InventoryModel inventory, DialogueSystem dialogue, DialogueBubbles.BubbleDialogueSystem bubbleDialogue, string currentLanguage = null)
    {
        // The dialogue pause applies only when the player stands in the recorded room.
        bool isTargetRoom = player != null && player.CurrentRoomId == _targetRoomId;

        // Check if dialogue is active in target room - pause recording if so
        bool dialogueActive = isTargetRoom &&
                             ((dialogue?.IsActive == true) ||
                              (bubbleDialogue?.IsActive == true));

        // The pause flag follows dialogue activity every frame: it is set while either dialogue
        // system is active and cleared the frame it ends.
        if (dialogueActive && !_isRecordingPaused)
        {
            _isRecordingPaused = true;
        }
        else if (!dialogueActive && _isRecordingPaused)
        {
            _isRecordingPaused = false;
        }

        // Always accumulate time since last snapshot (for smooth capture even when paused)
        _timeSinceLastSnapshot += dt;

        // The recording clock stops while paused, so the duration limit counts only unpaused time.
        // A 30-second recording with 5 seconds of dialogue therefore runs for about 35 seconds of
        // frames.
        if (!_isRecordingPaused)
        {
            _currentRecordingTime += dt;
        }
        else
        {
            _recordingPauseTime += dt;
        }

        // Checked before capture, so the frame that crosses the limit adds no snapshot.
        if (_currentRecordingTime >= _recordingDuration)
        {
            StopRecording();
            return;
        }

        // Capture snapshot whenever interval threshold is reached
        if (_timeSinceLastSnapshot >= SnapshotInterval)
        {
            // Capture still runs while paused. Because timestamps come from the snapshot count,
            // paused frames still get distinct, rising times.
            CaptureSnapshot(room, player, world, platformManager, inventory, dialogue, bubbleDialogue, currentLanguage);
            // Reset to zero rather than reduced by the interval, so any leftover time is dropped
            // and a single frame never yields two snapshots.
            _timeSinceLastSnapshot = 0f;
        }
    }

    private void UpdatePlayback(float dt, Room room, Player.Player player, WorldManager world, MovingPlatformManager platformManager, InventoryModel inventory, DialogueSystem dialogue, DialogueBubbles.BubbleDialogueSystem bubbleDialogue)
    {
        // Refreshed every frame for StopPlayback's use.
        _playbackWorld = world;

        // Runs once, on the first frame where the world has the target room. If the room is
        // missing, the attempt repeats on the next frame.
        if (!_playbackStateInitialized && world != null && world.TryGetRoom(_targetRoomId, out var targetRoom))
        {
            foreach (var entity in targetRoom.Entities)
            {
                _savedTargetRoomEntityVisibility[entity.Id] = entity.Visible;
            }
            _playbackStateInitialized = true;
        }

        // ========================================================
        // CHECK: Handle recorded dialogue display
        // ========================================================

        if (_isShowingPlaybackDialogue)
        {
            // Display time grows while the playback clock stays still, so no snapshot is applied
            // and the world holds its last applied state.
            _playbackDialogueDisplayTime += dt;

            // Check if current dialogue should end
            if (_currentPlaybackDialogueIndex >= 0 && _currentPlaybackDialogueIndex < _playbackDialogues.Count)
            {
                var dialogue_entry = _playbackDialogues[_currentPlaybackDialogueIndex];
                if (_playbackDialogueDisplayTime >= dialogue_entry.DisplayDuration)
                {
                    // Move to a dialogue recorded at nearly the same time, or resume playback
                    bool foundNextDialogue = false;
                    // Chains to a later entry recorded within 0.2 seconds of the current one. For
                    // example, a normal line at 3.0 and a bubble line at 3.1 show back to back.
                    // Only indices after the current one are searched.
                    for (int i = _currentPlaybackDialogueIndex + 1; i < _playbackDialogues.Count; i++)
                    {
                        if (Math.Abs(_playbackDialogues[i].Timestamp - dialogue_entry.Timestamp) < 0.2f)
                        {
                            _currentPlaybackDialogueIndex = i;
                            _playbackDialogueDisplayTime = 0f;
                            foundNextDialogue = true;
                            break;
                        }
                    }

                    // With no close follow-up, the dialogue ends on this frame and the clock
                    // resumes on the next one.
                    if (!foundNextDialogue)
                    {
                        _isShowingPlaybackDialogue = false;
                        // Don't advance playback time until dialogue completes
                        return;
                    }
                }
            }
            else
            {
                // An out-of-range index simply ends the dialogue state.
                _isShowingPlaybackDialogue = false;
            }

            // While showing dialogue, don't advance playback time
            return;
        }

        // Check if we should show a dialogue at current playback time
        if (!_isShowingPlaybackDialogue)
        {
            // Picks the first entry at or before the playback time with an index past the current
            // one. Entries are appended as capture proceeds, so this is the next unshown line.
            // Returning here freezes the clock for the frame the line appears.
            for (int i = 0; i < _playbackDialogues.Count; i++)
            {
                if (_playbackDialogues[i].Timestamp <= _playbackTime &&
                    i > _currentPlaybackDialogueIndex)
                {
                    _currentPlaybackDialogueIndex = i;
                    _playbackDialogueDisplayTime = 0f;
                    _isShowingPlaybackDialogue = true;
                    return;
                }
            }
        }

        // The clock advances only on frames where no dialogue is showing or starting.
        _playbackTime += dt;

        if (_snapshots.Count == 0)
        {
            StopPlayback();
            return;
        }

        // Find surrounding snapshots for interpolation
        RoomStateSnapshot snapshotA = null;
        RoomStateSnapshot snapshotB = null;

        // Linear scan: snapshotA ends as the last snapshot at or before the clock and snapshotB as
        // the one after it. At time 0.02 with 60 Hz snapshots, A is index 1 (0.0167) and B is
        // index 2 (0.0333).
        for (int i = 0; i < _snapshots.Count; i++)
        {
            if (_snapshots[i].Timestamp > _playbackTime)
            {
                break;
            }

            snapshotA = _snapshots[i];
            if (i + 1 < _snapshots.Count)
            {
                snapshotB = _snapshots[i + 1];
            }
        }

        // Handles a clock before the first or past the last timestamp. Once mode stops here.
        // Looping mode resets to zero and clears the dialogue index so the recorded lines show
        // again.
        if (snapshotA == null || _playbackTime > _snapshots[^1].Timestamp)
        {
            if (_playOnce)
            {
                StopPlayback();
                return;
            }
            _playbackTime = 0f;
            _currentPlaybackDialogueIndex = -1;
            snapshotA = _snapshots[0];
            if (_snapshots.Count > 1)
            {
                snapshotB = _snapshots[1];
            }
        }

        // Apply snapshot
        if (snapshotA != null)
        {
            // The player is shown only for frames recorded while the player was in the target
            // room.
            _playerVisibleDuringPlayback = snapshotA.PlayerState != null;
            // Writes the chosen snapshot's player, entity and inventory state into the live
            // objects.
            ApplySnapshot(snapshotA, snapshotB, _playbackTime, room, player, world, platformManager, inventory, dialogue, bubbleDialogue);
        }
    }

    // ============================================================
    // SNAPSHOT CAPTURE & APPLICATION
    // ============================================================

    private void RegisterKnownItem(ItemEntity item)
    {
        // Null items and empty ids are skipped; a later registration with the same id replaces the
        // earlier reference.
        if (item == null || string.IsNullOrEmpty(item.Id))
        {
            return;
        }

        _knownItems[item.Id] = item;
    }
    /// <summary>
    /// The timestamp equals the current count times 1/60. For example, with 90 snapshots already
    /// stored, the next one gets 1.5 seconds.
    /// </summary>
    private float MakeMonotonicSnapshotTimestamp(float baseTime)
    {
        // Recording pauses do not add recording time, so use the
        // snapshot index instead to force every frame's timestamp to
        // increase by a full snapshot interval. This prevents multiple
        // frames from getting the same paused timestamp and interfering.
        return _snapshots.Count * SnapshotInterval;
    }

    private void CaptureSnapshot(
        Room room, 
        Player.Player player, 
        WorldManager world, 
        MovingPlatformManager platformManager, 
        InventoryModel inventory = null, 
        DialogueSystem dialogue = null,
        DialogueBubbles.BubbleDialogueSystem bubbleDialogue = null,
        string currentLanguage = null)
    {
        // Language used for dialogue text lookups; null becomes "ENGLISH".
        string lang = currentLanguage ?? "ENGLISH";
        // If the world lacks the target room, this frame adds no snapshot. The next stored
        // snapshot then takes the timestamp this frame would have used.
        if (world == null || !world.TryGetRoom(_targetRoomId, out var recordedRoom))
        {
            return;
        }

        // Computed before the snapshot is appended, so the first snapshot is stamped 0.
        float timestamp = MakeMonotonicSnapshotTimestamp(_currentRecordingTime);

        var snapshot = new RoomStateSnapshot
        {
            Timestamp = timestamp,
            RoomId = _targetRoomId
        };

        // Snapshots made while the player is elsewhere carry no player state, which hides the
        // player at that point in playback.
        bool playerInRecordedRoom = player != null && player.CurrentRoomId == _targetRoomId;
        if (playerInRecordedRoom)
        {
            snapshot.PlayerState = player.GetStateSnapshot();
        }

        // Avoid duplicate entity ids when the same item is present in an inventory slot and
        // still also exists in the room's entity pool while being tracked for recording.
        var roomEntityIds = new HashSet<string>(StringComparer.Ordinal);
        // Animated entities store their own state object. All other entities get a flat copy of
        // their movable and flag properties.
        foreach (var entity in recordedRoom.Entities)
        {
            if (entity is AnimatedEntity animated)
            {
                snapshot.AnimatedEntities.Add(animated.GetStateSnapshot());
            }
            else
            {
                snapshot.Entities.Add(new EntityStateSnapshot
                {
                    EntityId = entity.Id,
                    Position = entity.Position,
                    RoomId = entity.RoomId,
                    Pickable = entity.Pickable,
                    Droppable = entity.Droppable,
                    InvFlag = entity.InvFlag,
                    Flag = entity.Flag,
                    DialogueStatus = entity.DialogueStatus,
                    TeleportRoom = entity.TeleportRoom,
                    HurtDps = entity.HurtDps,
                    Visible = entity.Visible
                });
                
                // Track item references for restoring inventory later
                if (entity is ItemEntity item)
                {
                    // Room items are noted by id so the inventory pass below does not add them
                    // twice.
                    roomEntityIds.Add(item.Id);
                    RegisterKnownItem(item);
                }
            }
        }

        // Capture items held in inventory even when they are no longer part of the room's entity list.
        if (playerInRecordedRoom && inventory != null)
        {
            // Held items missing from the room list are appended so a restore can place them. The
            // id set also stops one item held in two slots from being listed twice.
            for (int i = 0; i < inventory.MaxSlots; i++)
            {
                var heldItem = inventory.GetSlot(i);
                if (heldItem != null && !roomEntityIds.Contains(heldItem.Id))
                {
                    RegisterKnownItem(heldItem);
                    roomEntityIds.Add(heldItem.Id);
                    snapshot.Entities.Add(new EntityStateSnapshot
                    {
                        EntityId = heldItem.Id,
                        Position = heldItem.Position,
                        RoomId = heldItem.RoomId,
                        Pickable = heldItem.Pickable,
                        Droppable = heldItem.Droppable,
                        InvFlag = heldItem.InvFlag,
                        Flag = heldItem.Flag,
                        DialogueStatus = heldItem.DialogueStatus,
                        TeleportRoom = heldItem.TeleportRoom,
                        HurtDps = heldItem.HurtDps,
                        Visible = heldItem.Visible
                    });
                }
            }
        }

        // Capture global/UI state only for the actual recorded room. Recording another room
        // must not reset the current room's inventory or active dialogue.
        if (playerInRecordedRoom)
        {
            // Inventory and dialogue state are taken only when the player is in the recorded room.
            if (inventory != null)
            {
                snapshot.InventoryState = inventory.GetStateSnapshot();
            }

            if (dialogue != null)
            {
                // Full dialogue state goes into the snapshot. Playback never applies it; only
                // RestoreGameplayState restores the saved one.
                snapshot.DialogueState = dialogue.GetStateSnapshot(lang);
                // Clearing the tracker when no line is up means the same text spoken again later
                // becomes a new entry.
                if (!dialogue.IsActive || dialogue.CurrentLine == null)
                {
                    _activeRecordedDialogueText = null;
                }

                // Record dialogue start for playback - capture COMPLETE dialogue info
                if (dialogue.IsActive && dialogue.CurrentLine != null)
                {
                    string dialogueText = dialogue.CurrentLine.GetText(lang) ?? string.Empty;
                    
                    if (!string.IsNullOrEmpty(dialogueText))
                    {
                        // Check if this exact dialogue is still the one recorded on earlier snapshots
                        var existing = _playbackDialogues.LastOrDefault(d => !d.IsBubbleDialogue);
                        // A line counts as already recorded only if the last normal entry has this
                        // text and the previous capture saw this same text active, giving one
                        // entry per continuous showing.
                        bool alreadyRecorded = existing != null && 
                                             existing.Text == dialogueText && 
                                             _activeRecordedDialogueText == dialogueText;
                        _activeRecordedDialogueText = dialogueText;
                        
                        if (!alreadyRecorded)
                        {
                            // Calculate proper display duration based on text length
                            float displayDuration = Math.Max(2f, dialogueText.Length / 50f);
                            
                            // Display time is the larger of 2 seconds and length/50. A
                            // 60-character line gets 2 seconds; a 200-character line gets 4.
                            _playbackDialogues.Add(new PlaybackDialogueEntry
                            {
                                Timestamp = timestamp,
                                Text = dialogueText,
                                IsBubbleDialogue = false,
                                DisplayDuration = displayDuration
                            });
                        }
                    }
                }
            }

            // Track bubble dialogue separately - capture COMPLETE dialogue
            if (bubbleDialogue != null)
            {
                // Bubble lines follow the same capture and de-duplication rules, kept apart from
                // normal dialogue by their flag and tracker.
                snapshot.BubbleDialogueState = bubbleDialogue.GetStateSnapshot(lang);
                if (!bubbleDialogue.IsActive || bubbleDialogue.CurrentLine == null)
                {
                    _activeRecordedBubbleText = null;
                }

                // Record bubble dialogue start for playback
                if (bubbleDialogue.IsActive && bubbleDialogue.CurrentLine != null)
                {
                    string bubbleDialogueText = bubbleDialogue.CurrentLine.GetText(lang) ?? string.Empty;
                    if (!string.IsNullOrEmpty(bubbleDialogueText))
                    {
                        // Compares only against the most recent bubble entry, so a normal line
                        // recorded in between does not break the match.
                        var existing = _playbackDialogues.LastOrDefault(d => d.IsBubbleDialogue);
                        bool alreadyRecorded = existing != null && 
                                             existing.Text == bubbleDialogueText && 
                                             _activeRecordedBubbleText == bubbleDialogueText;
                        _activeRecordedBubbleText = bubbleDialogueText;
                        
                        if (!alreadyRecorded)
                        {
                            // Same duration rule: at least 2 seconds, or one second per 50
                            // characters.
                            float displayDuration = Math.Max(2f, bubbleDialogueText.Length / 50f);
                            
                            _playbackDialogues.Add(new PlaybackDialogueEntry
                            {
                                Timestamp = timestamp,
                                Text = bubbleDialogueText,
                                IsBubbleDialogue = true,
                                DisplayDuration = displayDuration
                            });
                        }
                    }
                }
            }
        }

        // Appended even when the player was elsewhere, so room entities keep advancing in time.
        _snapshots.Add(snapshot);
    }

    /// <summary>
    /// Returns room.Entities when it is not null. Otherwise it returns the first non-public
    /// instance field of Room that holds a non-null ICollection of Entity, or null if none is
    /// found.
    /// </summary>
    internal static System.Collections.Generic.ICollection<Entity> GetRoomEntityCollection(Room room)
    {
        var existing = room.Entities;
        if (existing != null)
        {
            return existing;
        }

        foreach (var field in typeof(Room).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
        {
            if (!typeof(System.Collections.Generic.ICollection<Entity>).IsAssignableFrom(field.FieldType))
            {
                continue;
            }

            if (field.GetValue(room) is System.Collections.Generic.ICollection<Entity> generated)
            {
                return generated;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds the item only when no item with the same id is already in the collection; does nothing
    /// if no collection can be found.
    /// </summary>
    internal static void EnsureItemExistsInRoom(ItemEntity item, Room desiredRoom)
    {
        var entities = GetRoomEntityCollection(desiredRoom);
        if (entities == null)
        {
            return;
        }

        if (!entities.Any(e => e is ItemEntity existing && existing.Id == item.Id))
        {
            entities.Add(item);
        }
    }

    /// <summary>
    /// Applies a snapshot to the world, player and inventory
    /// </summary>
    private void ApplySnapshot(RoomStateSnapshot snapshot, RoomStateSnapshot nextSnapshot, float playbackTime, Room room, Player.Player player, WorldManager world, MovingPlatformManager platformManager, InventoryModel inventory = null, DialogueSystem dialogue = null, DialogueBubbles.BubbleDialogueSystem bubbleDialogue = null)
    {
        // Without a world, nothing is applied, not even player or inventory state.
        if (world == null)
        {
            return;
        }

        // Built fresh on each call and seeded from the remembered items.
        var itemLookup = new Dictionary<string, ItemEntity>(StringComparer.Ordinal);

        // Keep a monotonic lookup of known items so restores can find entities even when
        // an item was dropped from current room entity lists or is only in inventory.
        foreach (var pair in _knownItems)
        {
            if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null)
            {
                itemLookup[pair.Key] = pair.Value;
            }
        }

        // Reads WorldManager's private _rooms dictionary by reflection. If the field is missing or
        // has another type, this is null and the cross-room lookup and purge steps are skipped.
        var roomTracker = typeof(WorldManager)
            .GetField("_rooms", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(world) as Dictionary<int, Room>;

        if (roomTracker != null)
        {
            // Live room instances overwrite remembered ones, and the remembered table is refreshed
            // with them.
            foreach (var trackedRoom in roomTracker.Values)
            {
                foreach (var entity in trackedRoom.Entities)
                {
                    if (entity is ItemEntity roomItem && !string.IsNullOrEmpty(roomItem.Id))
                    {
                        itemLookup[roomItem.Id] = roomItem;
                        _knownItems[roomItem.Id] = roomItem;
                    }
                }
            }
        }

        // Scanned last, so an inventory instance wins over a room instance with the same id.
        if (inventory != null)
        {
            for (int i = 0; i < inventory.MaxSlots; i++)
            {
                var held = inventory.GetSlot(i);
                if (held != null && !string.IsNullOrEmpty(held.Id))
                {
                    itemLookup[held.Id] = held;
                    _knownItems[held.Id] = held;
                }
            }
        }

        // Resolves an id in this order: the lookup, then world.FindEntityById, then each tracked
        // room, then the inventory slots. Later hits are cached in the lookup for this call; only
        // the world hit is also remembered across calls.
        ItemEntity ResolveItem(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return null;
            }

            if (itemLookup.TryGetValue(itemId, out var existing))
            {
                return existing;
            }

            if (world.FindEntityById(itemId) is ItemEntity global)
            {
                itemLookup[itemId] = global;
                _knownItems[itemId] = global;
                return global;
            }

            if (roomTracker != null)
            {
                foreach (var candidateRoom in roomTracker.Values)
                {
                    if (candidateRoom.Entities.FirstOrDefault(e => e is ItemEntity && e.Id == itemId) is ItemEntity item)
                    {
                        itemLookup[itemId] = item;
                        return item;
                    }
                }
            }

            if (inventory != null)
            {
                for (int i = 0; i < inventory.MaxSlots; i++)
                {
                    var held = inventory.GetSlot(i);
                    if (held != null && held.Id == itemId)
                    {
                        itemLookup[itemId] = held;
                        return held;
                    }
                }
            }

            return null;
        }

        // Removes every item with this id from every tracked room. Matches are copied first so
        // each collection is not changed while it is being enumerated.
        void PurgeItemFromRooms(ItemEntity item)
        {
            if (roomTracker == null)
            {
                return;
            }

            foreach (var trackedRoom in roomTracker.Values)
            {
                var entities = GetRoomEntityCollection(trackedRoom);
                if (entities == null)
                {
                    continue;
                }

                foreach (var e in entities.Where(e => e is ItemEntity i && i.Id == item.Id).ToList())
                {
                    entities.Remove(e);
                }
            }
        }

        // Restore player state if included in snapshot
        if (player != null && snapshot.PlayerState != null)
        {
            // The player is restored only when the snapshot carries player state; otherwise the
            // live player is left as it is.
            player.RestoreStateSnapshot(snapshot.PlayerState);
        }

        // Update this selected room's individual entities. Only entities that were actually
        // captured in the snapshot are touched; this avoids rebuilding every map tile/spawn/door.
        if (world.TryGetRoom(snapshot.RoomId, out Room desiredRoom))
        {
            // Ids from both lists are gathered before anything is applied, so the hide pass below
            // knows every entity this frame represents.
            var restoredIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in snapshot.Entities)
            {
                restoredIds.Add(e.EntityId);
            }
            foreach (var e in snapshot.AnimatedEntities)
            {
                restoredIds.Add(e.EntityId);
            }

            foreach (var entitySnapshot in snapshot.Entities)
            {
                // An entity already listed in the recorded room is updated in place.
                var existing = desiredRoom.Entities.FirstOrDefault(e => e.Id == entitySnapshot.EntityId);
                if (existing != null)
                {
                    existing.Position = entitySnapshot.Position;
                    existing.RoomId = entitySnapshot.RoomId;
                    existing.Pickable = entitySnapshot.Pickable;
                    existing.Droppable = entitySnapshot.Droppable;
                    existing.InvFlag = entitySnapshot.InvFlag;
                    existing.Flag = entitySnapshot.Flag;
                    existing.DialogueStatus = entitySnapshot.DialogueStatus;
                    existing.TeleportRoom = entitySnapshot.TeleportRoom;
                    existing.HurtDps = entitySnapshot.HurtDps;
                    existing.Visible = entitySnapshot.Visible;
                    continue;
                }

                // Otherwise the id is resolved elsewhere, which covers an item recorded while it
                // was held in the inventory.
                var trackedItem = ResolveItem(entitySnapshot.EntityId);
                if (trackedItem != null)
                {
                    trackedItem.Position = entitySnapshot.Position;
                    trackedItem.RoomId = entitySnapshot.RoomId;
                    trackedItem.Pickable = entitySnapshot.Pickable;
                    trackedItem.Droppable = entitySnapshot.Droppable;
                    trackedItem.InvFlag = entitySnapshot.InvFlag;
                    trackedItem.Flag = entitySnapshot.Flag;
                    trackedItem.DialogueStatus = entitySnapshot.DialogueStatus;
                    trackedItem.TeleportRoom = entitySnapshot.TeleportRoom;
                    trackedItem.HurtDps = entitySnapshot.HurtDps;
                    trackedItem.Visible = entitySnapshot.Visible;

                    // The item is purged from all rooms and then added only to its recorded room,
                    // so it ends up in exactly one list. A negative or unknown room id leaves it
                    // in no room list.
                    if (entitySnapshot.RoomId >= 0 && world.TryGetRoom(entitySnapshot.RoomId, out var currentRoomForItem))
                    {
                        PurgeItemFromRooms(trackedItem);
                        EnsureItemExistsInRoom(trackedItem, currentRoomForItem);
                    }
                    else
                    {
                        PurgeItemFromRooms(trackedItem);
                    }
                }
            }

            // Animated entities carry direct PhysicsState snapshots. Update their existing
            // instances instead of recreating entity graphs from static room data.
            foreach (var animatedSnapshot in snapshot.AnimatedEntities)
            {
                // Animated entities are matched by id within the recorded room first.
                var existingAnimated = desiredRoom.Entities.OfType<Entities.AnimatedEntity>()
                    .FirstOrDefault(e => e.Id == animatedSnapshot.EntityId);

                if (existingAnimated == null)
                {
                    // A missing animated entity is looked up globally and transferred into the
                    // recorded room. Only its first transfer is logged, with its original room, so
                    // StopPlayback can return it once.
                    var globalEntity = world.FindEntityById(animatedSnapshot.EntityId) as Entities.AnimatedEntity;
                    if (globalEntity != null)
                    {
                        int originalRoomId = globalEntity.RoomId;
                        world.TransferEntity(globalEntity, originalRoomId, snapshot.RoomId);
                        globalEntity.RoomId = snapshot.RoomId;

                        if (!_entitiesTransferredForPlayback.Any(t => t.entity.Id == globalEntity.Id))
                        {
                            _entitiesTransferredForPlayback.Add((globalEntity, originalRoomId));
                        }

                        existingAnimated = globalEntity;
                    }
                }

                if (existingAnimated != null)
                {
                    // Applies the stored animated state to the live instance; ids found nowhere
                    // are skipped.
                    existingAnimated.RestoreStateSnapshot(animatedSnapshot);
                }
            }

            // During playback, hide the selected room's entities that were not represented
            // in the current snapshot.
            if (_isPlaying)
            {
                // Only runs during playback, not when RestoreGameplayState applies. Unrepresented
                // entities are hidden, and StopPlayback restores their visibility from the stored
                // map.
                foreach (var entity in desiredRoom.Entities)
                {
                    if (!restoredIds.Contains(entity.Id))
                    {
                        entity.Visible = false;
                    }
                }
            }
        }

        // Inventory is restored last, after items have been repositioned, with ResolveItem turning
        // stored ids back into instances.
        if (inventory != null && snapshot.InventoryState != null)
        {
            inventory.RestoreStateSnapshot(snapshot.InventoryState, ResolveItem);
        }
    }

    // ============================================================
    // STATE MANAGEMENT FOR PLAYBACK
    // ============================================================

    public void SaveGameplayState(Room room, Player.Player player, WorldManager world, InventoryModel inventory = null, DialogueSystem dialogue = null, DialogueBubbles.BubbleDialogueSystem bubbleDialogue = null)
    {
        // Without a world, the earlier saved state is kept.
        if (world == null)
        {
            return;
        }

        // Uses the world's current room id rather than the recording target, so
        // RestoreGameplayState applies to whatever room was current here.
        var snapshot = new RoomStateSnapshot
        {
            Timestamp = 0f,
            RoomId = world.CurrentRoomId
        };

        // Save player state
        if (player != null)
        {
            // Unlike capture, player state is saved whenever a player exists, wherever it stands.
            snapshot.PlayerState = player.GetStateSnapshot();
        }

        // Save current room entities
        if (room != null)
        {
            var roomEntityIds = new HashSet<string>(StringComparer.Ordinal);

            // Same split as capture: animated entities store their own state, and every other
            // entity gets a property copy with items noted by id.
            foreach (var entity in room.Entities)
            {
                if (entity is AnimatedEntity animated)
                {
                    snapshot.AnimatedEntities.Add(animated.GetStateSnapshot());
                }
                else
                {
                    snapshot.Entities.Add(new EntityStateSnapshot
                    {
                        EntityId = entity.Id,
                        Position = entity.Position,
                        RoomId = entity.RoomId,
                        Pickable = entity.Pickable,
                        Droppable = entity.Droppable,
                        InvFlag = entity.InvFlag,
                        Flag = entity.Flag,
                        DialogueStatus = entity.DialogueStatus,
                        TeleportRoom = entity.TeleportRoom,
                        HurtDps = entity.HurtDps,
                        Visible = entity.Visible
                    });

                    if (entity is ItemEntity item)
                    {
                        roomEntityIds.Add(item.Id);
                        RegisterKnownItem(item);
                    }
                }
            }

            // Include inventory-held items that are no longer part of the room state.
            if (inventory != null)
            {
                // Adds held items missing from the room list, skipping ids already added.
                for (int i = 0; i < inventory.MaxSlots; i++)
                {
                    var heldItem = inventory.GetSlot(i);
                    if (heldItem != null && !roomEntityIds.Contains(heldItem.Id))
                    {
                        RegisterKnownItem(heldItem);
                        roomEntityIds.Add(heldItem.Id);
                        snapshot.Entities.Add(new EntityStateSnapshot
                        {
                            EntityId = heldItem.Id,
                            Position = heldItem.Position,
                            RoomId = heldItem.RoomId,
                            Pickable = heldItem.Pickable,
                            Droppable = heldItem.Droppable,
                            InvFlag = heldItem.InvFlag,
                            Flag = heldItem.Flag,
                            DialogueStatus = heldItem.DialogueStatus,
                            TeleportRoom = heldItem.TeleportRoom,
                            HurtDps = heldItem.HurtDps,
                            Visible = heldItem.Visible
                        });
                    }
                }
            }
        }

        // Save inventory
        if (inventory != null)
        {
            snapshot.InventoryState = inventory.GetStateSnapshot();
        }

        // Save dialogue state
        if (dialogue != null)
        {
            // Dialogue state is taken with a null language, not the default used during capture.
            snapshot.DialogueState = dialogue.GetStateSnapshot(null);
        }

        // Save bubble dialogue state
        if (bubbleDialogue != null)
        {
            snapshot.BubbleDialogueState = bubbleDialogue.GetStateSnapshot(null);
        }

        // Overwrites any earlier saved state.
        _savedGameplayState = snapshot;
    }

    public void RestoreGameplayState(Room room, Player.Player player, WorldManager world, MovingPlatformManager platformManager, InventoryModel inventory = null, DialogueSystem dialogue = null, DialogueBubbles.BubbleDialogueSystem bubbleDialogue = null)
    {
        if (_savedGameplayState == null || world == null)
        {
            return;
        }

        // Applied with no next snapshot and time zero; _isPlaying decides whether the hide pass
        // runs.
        ApplySnapshot(_savedGameplayState, null, 0f, room, player, world, platformManager, inventory, dialogue, bubbleDialogue);

        // Restore dialogue and bubble dialogue states - this needs to happen after ApplySnapshot
        // because ApplySnapshot doesn't handle dialogue state restoration
        if (dialogue != null && _savedGameplayState.DialogueState != null)
        {
            dialogue.RestoreStateSnapshot(_savedGameplayState.DialogueState);
        }

        if (bubbleDialogue != null && _savedGameplayState.BubbleDialogueState != null)
        {
            bubbleDialogue.RestoreStateSnapshot(_savedGameplayState.BubbleDialogueState);
        }

        // Consumed once, so a second call does nothing until the state is saved again.
        _savedGameplayState = null;
    }

    public void ClearRecording()
    {
        // Stops playback first, while _playbackWorld is still set, so visibility and transfers are
        // undone before everything is cleared.
        StopPlayback();
        _snapshots.Clear();
        _playbackDialogues.Clear();
        _knownItems.Clear();
        _savedGameplayState = null;
        _isRecording = false;
        _isPlaying = false;
        _playbackTime = 0f;
        _currentRecordingTime = 0f;
        _currentPlaybackDialogueIndex = -1;
        _playbackDialogueDisplayTime = 0f;
        _isShowingPlaybackDialogue = false;
        _savedTargetRoomEntityVisibility.Clear();
        _entitiesTransferredForPlayback.Clear();
        _playbackStateInitialized = false;
        _playbackWorld = null;
    }

    public bool IsShowingPlaybackDialogue => _isShowingPlaybackDialogue;

    /// <summary>
    /// Returns null unless a recorded dialogue is showing with a valid index.
    /// </summary>
    public string GetCurrentPlaybackDialogueText()
    {
        if (!_isShowingPlaybackDialogue || _currentPlaybackDialogueIndex < 0 ||
            _currentPlaybackDialogueIndex >= _playbackDialogues.Count)
        {
            return null;
        }
        return _playbackDialogues[_currentPlaybackDialogueIndex].Text;
    }

    // ============================================================
    // PERSISTENCE SUPPORT
    // ============================================================

    /// <summary>
    /// Get a snapshot of all recording data for persistence
    /// </summary>
    public RecordingStateSnapshot GetRecordingSnapshot()
    {
        // Return null if not recording and no snapshots
        if (_snapshots.Count == 0 && !_isRecording)
        {
            // Null only when there are no snapshots and no recording is active; an active
            // recording with zero snapshots still returns state.
            return null;
        }

        // The new lists copy the references, so the snapshot and entry objects are shared with
        // this instance.
        return new RecordingStateSnapshot
        {
            TargetRoomId = _targetRoomId,
            RecordingDuration = _recordingDuration,
            CurrentRecordingTime = _currentRecordingTime,
            IsRecording = _isRecording,
            IsRecordingPaused = _isRecordingPaused,
            RecordingPauseTime = _recordingPauseTime,
            Snapshots = new List<RoomStateSnapshot>(_snapshots),
            PlaybackDialogues = new List<PlaybackDialogueEntry>(_playbackDialogues)
        };
    }

    /// <summary>
    /// Restore recording from a persisted snapshot
    /// </summary>
    public void RestoreRecordingSnapshot(RecordingStateSnapshot snapshot)
    {
        // Clearing first means a null argument leaves the system empty and stopped.
        ClearRecording();

        if (snapshot == null)
        {
            return;
        }

        _targetRoomId = snapshot.TargetRoomId;
        // Assigned without the one-second minimum applied elsewhere.
        _recordingDuration = snapshot.RecordingDuration;
        _currentRecordingTime = snapshot.CurrentRecordingTime;
        // Can resume a recording directly; playback always stays off after a restore.
        _isRecording = snapshot.IsRecording;
        _isRecordingPaused = snapshot.IsRecordingPaused;
        _recordingPauseTime = snapshot.RecordingPauseTime;

        // Restore snapshots from persisted data
        _snapshots.AddRange(snapshot.Snapshots ?? new List<RoomStateSnapshot>());
        // Replaces the list itself with a copy of the stored entries; a null stored list yields an
        // empty one.
        _playbackDialogues = new List<PlaybackDialogueEntry>(snapshot.PlaybackDialogues ?? new List<PlaybackDialogueEntry>());
    }
}
