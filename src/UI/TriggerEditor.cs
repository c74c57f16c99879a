/*
 * Holds the trigger editor panel's interaction state: the selected trigger and its selected event,
 * condition and action, the collapsed folders of the trigger list, scroll offsets, open dropdowns
 * and the active text field. HandleTextInput sends each key to the one active field, edits a local
 * buffer with the single-line or integer-only helper, and writes the buffer back into the selected
 * trigger's condition, action or name. Mouse input goes through HandleDrag, which moves the panel,
 * and HandleMouseWheel, which scrolls whichever list or open dropdown is under the cursor and
 * falls back to the trigger list. Selection, scroll and collapsed folders can be loaded from and
 * saved to EditorData, and loading a saved selection opens its folder and scrolls it into view.
 * Trigger-list rows are rebuilt from the trigger data and the collapsed set each time they are
 * needed, so counts always match the current folders.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Graphics;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace Selvador.UI
{
    public sealed partial class TriggerEditor
    {
        /// <summary>
        /// Drawing resources handed in by the constructor; both fields are readonly, so the editor
        /// keeps the same texture and font for its lifetime.
        /// </summary>
        private readonly Texture2D _pixel;
        private readonly BitmapFont _bitmapFont;
        /// <summary>
        /// Keys of trigger-list folders the user has collapsed, compared ordinally so keys that
        /// differ only in case count as separate folders. The set is passed to
        /// TriggerEditorListTree.Build, and EnsureSelectedTriggerAncestorsExpanded removes keys
        /// from it to open folders.
        /// </summary>
        private readonly HashSet<string> _listCollapsedPaths = new(StringComparer.Ordinal);
        /// <summary>
        /// Index into data.Triggers, or -1 when no trigger is selected; the methods here check it
        /// against the current trigger count before indexing, because triggers can be added or
        /// removed after it was set.
        /// </summary>
        private int _selectedTriggerIndex = -1;
        /// <summary>
        /// Index of the first trigger-list row shown; ClampListScroll,
        /// ScrollSelectedTriggerIntoView and ScrollList keep it between 0 and the row count minus
        /// the visible row count.
        /// </summary>
        private int _listScroll;
        
        private const int ListIndentPixels = 12;

        // Selection state
        private int _selectedEventIndex = 0;
        /// <summary>
        /// Positions in the selected trigger's Conditions and Actions lists; HandleTextInput
        /// bounds-checks them before use, and SelectTriggerById resets them to 0 together with the
        /// event and tile attribute indices.
        /// </summary>
        private int _selectedConditionIndex = 0;
        private int _selectedActionIndex = 0;
        private int _selectedTileAttributeIndex = 0;

        // Item list scroll state
        private int _eventListScroll = 0;
        /// <summary>
        /// Top-row offsets for the event, condition and action item lists, each moved one row per
        /// wheel notch by ScrollItemList and capped at the list length minus ItemListVisibleCount.
        /// </summary>
        private int _conditionListScroll = 0;
        private int _actionListScroll = 0;

        // List constants
        private const int ListVisibleCount = 7;
        /// <summary>
        /// Number of rows an event, condition or action item list shows at once; ScrollItemList
        /// uses it for the scroll cap, so 10 conditions allow offsets 0 through 4.
        /// </summary>
        private const int ItemListVisibleCount = 6;
        /// <summary>
        /// Height of one row in pixels; it also sets the height of the strip at the top of Bounds
        /// that HandleDrag treats as the drag handle.
        /// </summary>
        private const int RowHeight = 18;
        private const int Padding = 6;
        public Rectangle Bounds { get; set; }

        // Dragging state
        private bool _dragging;
        /// <summary>
        /// Cursor position relative to the panel's top-left corner when the drag began, kept so the
        /// grabbed point stays under the cursor while the panel moves.
        /// </summary>
        private Point _dragOffset;

        // Text entry state for flag condition fields
        private bool _editingConditionFlagName;
        /// <summary>
        /// One buffer and caret serve flag names for both conditions and actions; the two booleans
        /// decide which item the buffer is written into.
        /// </summary>
        private bool _editingActionFlagName;
        private string _flagNameEditText = string.Empty;
        private int _flagNameCaretPosition;

        // Text entry state for flag value actions
        private bool _editingActionFlagValue;
        /// <summary>
        /// Buffer for a set_flag action's value; HandleTextInput copies it into action.Value after
        /// every accepted key, not only when editing finishes.
        /// </summary>
        private string _flagValueEditText = string.Empty;
        private int _flagValueCaretPosition;

        // Text entry state for room_id condition fields
        private bool _editingConditionRoomId;
        /// <summary>
        /// Buffer for the room_id condition, limited to digits and one leading minus by
        /// HandleIntegerLineEdit, and converted into the condition's Value after each key.
        /// </summary>
        private string _roomIdEditText = string.Empty;
        private int _roomIdCaretPosition;

        // Text entry state for set_player_position action fields
        /// <summary>
        /// Says which set_player_position field (Room, X or Y) the shared buffer belongs to, with
        /// None meaning no position field is being typed; unlike the other fields, this buffer
        /// reaches the action only when editing finishes.
        /// </summary>
        private PlayerPosField _editingPlayerPosField = PlayerPosField.None;
        private string _playerPosEditText = string.Empty;
        private int _playerPosCaretPosition;

        // Dropdown selection state (for Event, Condition, and Action type selectors)
        private bool _eventTypeDropdownOpen;
        /// <summary>
        /// Open flags for the three type dropdowns; HandleMouseWheel checks them as an if/else
        /// chain, so the single _typeDropdownScroll serves whichever one is open.
        /// </summary>
        private bool _condTypeDropdownOpen;
        private bool _actTypeDropdownOpen;
        private int _typeDropdownScroll;

        // Selector dropdown state (event, condition, and action selectors)
        /// <summary>
        /// Only one selector dropdown can be open because this is a single field; None means all
        /// are closed, and _selectorDropdownScroll is the offset of whichever one is open.
        /// </summary>
        private SelectorDropdownKind _selectorDropdownOpen = SelectorDropdownKind.None;
        private int _selectorDropdownScroll;

        // Help window state
        private bool _helpWindowOpen;
        private string _helpWindowCategory = "";
        /// <summary>
        /// Help text per category, filled once by the constructor under the keys events, conditions
        /// and actions; the case-insensitive comparer lets lookups ignore case.
        /// </summary>
        private Dictionary<string, string> _helpTexts;

        /// <summary>True while a text-entry field in the trigger editor is active.</summary>
        public bool IsTextEditing => _editingConditionFlagName || _editingActionFlagName || _editingActionFlagValue
            || _editingTriggerName || _editingPlayerPosField != PlayerPosField.None || _editingConditionRoomId;

        // Trigger rename state
        private bool _editingTriggerName;
        /// <summary>
        /// Rename buffer, caret and target; the rename writes to _renamingTriggerIndex rather than
        /// _selectedTriggerIndex, and -1 means there is no rename target.
        /// </summary>
        private string _triggerNameEditText = string.Empty;
        private int _triggerNameCaretPosition;
        private int _renamingTriggerIndex = -1;
        
        public TriggerEditor(Texture2D pixel, BitmapFont bitmapFont, Rectangle bounds)
        {
            _pixel = pixel;
            _bitmapFont = bitmapFont;
            Bounds = bounds;
            // The dictionary has to exist with its comparer before InitializeHelpTexts runs,
            // because that method writes straight into it.
            _helpTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            InitializeHelpTexts();
        }

        private void InitializeHelpTexts()
        {
            // Each category is a single string with lines separated by \n, and a blank line
            // follows the heading and the introduction.
            _helpTexts["events"] = "EVENT TYPES\n\nEvents define when a trigger activates. A trigger can have multiple events, and it will fire when ANY of them occur.\n\n" +
                "on_game_load - Fires once when the game is loaded/saved game is loaded.\n" +
                "action_entity - Fires when the player interacts with a specific entity (use Target field to specify entity ID).\n" +
                "approach_entity - Fires when the player gets close to a specific entity (use Target field to specify entity ID).\n" +
                "on_enter_room - Fires when the player enters a specific room (use Room field to specify room ID, or -1 for any room).\n" +
                "on_exit_room - Fires when the player exits a specific room (use Room field to specify room ID, or -1 for any room).\n" +
                "on_enter_rectangle - Fires when the player enters the trigger's rectangle area.\n" +
                "on_exit_rectangle - Fires when the player exits the trigger's rectangle area.\n" +
                "touches_rectangle - Fires continuously while the player is touching the trigger's rectangle area.\n" +
                "on_dialogue_end - Fires when a specific dialogue ends (use Target field to specify dialogue ID).\n" +
                "on_dialogue_start - Fires when a specific dialogue starts (use Target field to specify dialogue ID).\n" +
                "player_gets_item - Fires when the player receives a specific item (use Target field to specify item ID).\n" +
                "player_loses_item - Fires when the player loses a specific item (use Target field to specify item ID).\n" +
                "player_has_item - Fires continuously while the player has a specific item (use Target field to specify item ID).\n" +
                "on_timer_end - Fires when the trigger's timer expires (use Timer field to set duration in seconds).\n" +
                "on_game_start - Fires once when the game first starts.\n" +
                "on_game_over - Fires when the game ends.\n" +
                "entity_touches_entity - Fires when one entity's bounds touch another (use Entity for first entity ID, Target for second entity ID).\n" +
                "on_key_press - Fires when a specific key is pressed (use Key field to specify key name).\n" +
                "on_input_action - Fires when a specific input action is performed (use Target field to specify action name).\n";
            _helpTexts["conditions"] = "CONDITION TYPES\n\nConditions define requirements that must be met for the trigger to fire. ALL conditions must be true for the trigger to activate.\n\n" +
                "player_has_item - Checks if the player currently has a specific item in their inventory (use Entity field to specify item ID, Value field for expected state).\n" +
                "player_lacks_item - Checks if the player does NOT have a specific item (use Entity field to specify item ID).\n" +
                "dialogue_id - Checks if a specific dialogue has been completed or is in a certain state (use Entity field to specify dialogue ID, Value field for expected state).\n" +
                "room_id - Checks if the player is in a specific room (use Entity field to specify room ID, or leave empty for current room).\n" +
                "entity_id - Checks if a specific entity exists or is in a certain state (use Entity field to specify entity ID, Value field for expected state).\n" +
                "flag - Checks if a custom game flag has a specific value (use Name field to specify flag name, Expected field for the value to check). Flags are custom boolean or string values you can set and check throughout the game.\n" +
                "flag_set - Checks if a custom game flag is set (true) or not set (false) (use Name field to specify flag name, Expected field should be 'true' or 'false').\n";
            // Action names are listed exactly as written, mixing underscores, spaces and hyphens.
            _helpTexts["actions"] = "ACTION TYPES\n\nActions define what happens when the trigger fires. Actions execute in order, and multiple actions can be chained together.\n\n" +
                "give_item - Gives an item to the player (use Entity field to specify item ID).\n" +
                "take_item - Removes an item from the player's inventory (use Entity field to specify item ID).\n" +
                "consume item - Consumes/uses an item from the player's inventory (use Entity field to specify item ID).\n" +
                "spawn item fall - Spawns an item that falls from a position (use Entity field for item ID, X/Y for position, Room for room ID).\n" +
                "move_item - Moves an item to a new position (use Entity field for item ID, X/Y for position, Room for room ID).\n" +
                "trigger_dialogue - Starts a dialogue conversation (use Entity field to specify dialogue ID).\n" +
                "kill_entity - Destroys/kills a specific entity (use Entity field to specify entity ID).\n" +
                "hurt_entity - Damages a specific entity (use Entity field to specify entity ID, Value field for damage amount).\n" +
                "kick_entity - Pushes/kicks a specific entity (use Entity field to specify entity ID, X/Y for direction/force).\n" +
                "set_entity_animation - Changes the animation of an entity (use Entity field for entity ID, Value field for animation ID).\n" +
                "set_entity_movement - Changes the active movement of an entity (use Entity field for entity ID, Value field for movement ID). An empty Value stops/resets movement.\n" +
                "set_flag - Sets a game flag (use Entity field for flag name, Value field for true/false).\n" +
                "set_tile_attributes - Modifies one or more numeric attributes on a modifiable tile (select tile, add attributes, set target values and optional tween time).\n" +
                "play-music - Starts playing background music (use Entity field to specify audio file name, Volume field for volume 0.0-1.0).\n" +
                "stop-music - Stops the currently playing background music.\n" +
                "change-music-volume - Changes the volume of currently playing music (use X field for volume 0.0-1.0).\n" +
                "roll down film strip - Plays a film strip animation rolling down (use Entity field for film strip entity ID).\n" +
                "roll up film strip - Plays a film strip animation rolling up (use Entity field for film strip entity ID).\n" +
                "show presentation - Displays a presentation/slideshow (use Entity field to specify presentation ID).\n" +
                "show_game_over_presentation - Shows a game-over presentation (hold until any button, then fade out and reset game; use Value for presentation ID e.g. end_player_died or end_actress_injured).\n" +
                "next_presentation - Advances to the next card in the current presentation.\n" +
                "start demo - Starts a demo sequence (use Entity field for demo ID, Value field for duration in seconds).\n" +
                "start_recording - Starts room recording (Room field for room, Value for duration seconds).\n" +
                "stop_recording - Stops active room recording.\n" +
                "play_recorded_video - Plays back the recorded video once (waits for completion before continuing).\n" +
                "set_game_area_filter - Applies/removes a gameplay-area visual filter (Value can be OldMovie, Overexposed, or none/off).\n" +
                "start_end_game_projector - Starts the end-game projector sequence (Value = presentation ID e.g. end_well_done, DialogueId = music file e.g. endGame-Win.ogg, Room = demo room for win endings or -1 for loss).\n" +
                "set_player_position - Teleports the player to a new position (use Room field for room ID, X/Y for coordinates).\n" +
                "spawn_entity - Places an entity into the world at X/Y and Room.\n" +
                "set_visibility - Shows or hides an entity (Value should be true/false).\n" +
                "play_sound - Plays a one-shot sound effect (Entity is sound file, Value is volume).\n" +
                "wait - Pauses execution for a specified time (use Value field for milliseconds to wait).\n" +
                "loop start - Marks the start of a loop that can be repeated (use with 'loop' action).\n" +
                "loop - Jumps back to the most recent 'loop start' action, creating a repeating sequence.\n" +
                "stop sequences - Stops all currently running action sequences.\n" +
                "stop presentation - Stops the currently displayed presentation.\n" +
                "stop demo - Stops the currently running demo sequence.\n" +
                "enable trigger - Enables a specific trigger (use Entity field to specify trigger ID).\n" +
                "disable trigger - Disables a specific trigger (use Entity field to specify trigger ID).\n";
        }

        public bool Contains(Point pos)
        {
            // Hit test against the current Bounds, which shift while the panel is being dragged.
            return Bounds.Contains(pos);
        }

        /// <summary>
        /// Sends one key or character to the active text field and returns true when the editor
        /// used it. Branches are tried in a fixed order: room id, flag value, player position,
        /// trigger name, condition flag name, action flag name. Each branch first checks that the
        /// selected trigger and item still exist and have the expected type. When a helper rejects
        /// a key, the later branches get to try it, and a false result leaves the key for the
        /// caller.
        /// </summary>
        public bool HandleTextInput(char character, Keys key, TriggerSetData data)
        {
            // Early exit when no field is being edited, so ordinary keys go to the rest of the
            // editor.
            if (!_editingConditionFlagName && !_editingActionFlagName && !_editingActionFlagValue
                && !_editingTriggerName && _editingPlayerPosField == PlayerPosField.None && !_editingConditionRoomId)
                return false;

            // While room id editing is on, every key is swallowed: keys the integer helper rejects
            // and keys that arrive after the selected condition was removed or changed type also
            // return true, so nothing typed reaches other handlers.
            if (_editingConditionRoomId && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
            {
                TriggerData t = data.Triggers[_selectedTriggerIndex];
                if (t.Conditions.Count > 0 && _selectedConditionIndex >= 0 && _selectedConditionIndex < t.Conditions.Count)
                {
                    TriggerConditionData cond = t.Conditions[_selectedConditionIndex];
                    if (Normalize(cond.Type) == "room_id")
                    {
                        if (HandleIntegerLineEdit(ref _roomIdEditText, ref _roomIdCaretPosition, character, key, out bool done))
                        {
                            // Converts the buffer into the stored value: digits parse to their
                            // plain form, so 007 is stored as 7 and -05 as -5. A lone minus is
                            // stored as -1 and an empty buffer as 0, so partly typed input still
                            // stores a number.
                            if (int.TryParse(_roomIdEditText, out int roomNum))
                            {
                                cond.Value = roomNum.ToString();
                            }
                            else if (_roomIdEditText == "-" || string.IsNullOrEmpty(_roomIdEditText))
                            {
                                cond.Value = _roomIdEditText.Length == 0 ? "0" : "-1";
                            }
                            else
                            {
                                // Reached with text that int.TryParse rejects, such as
                                // 99999999999, which is stored exactly as typed.
                                cond.Value = _roomIdEditText;
                            }
                            // Enter and Escape both end editing, and the value written above stays
                            // in place either way.
                            if (done) _editingConditionRoomId = false;
                            return true;
                        }
                        return true;
                    }
                }
                if (_editingConditionRoomId) return true;
            }

            if (_editingActionFlagValue && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
            {
                TriggerData t = data.Triggers[_selectedTriggerIndex];
                if (t.Actions.Count > 0 && _selectedActionIndex >= 0 && _selectedActionIndex < t.Actions.Count)
                {
                    TriggerActionData action = t.Actions[_selectedActionIndex];
                    // Both spellings of the type are accepted, the same as in the action flag name
                    // branch below.
                    if (Normalize(action.Type) == "set_flag" || Normalize(action.Type) == "set flag")
                    {
                        if (HandleSingleLineEdit(ref _flagValueEditText, ref _flagValueCaretPosition, character, key, out bool done))
                        {
                            // Value changes on every keystroke, so the action holds partial text
                            // even if editing is never finished.
                            action.Value = _flagValueEditText;
                            if (done) _editingActionFlagValue = false;
                            return true;
                        }
                    }
                }
            }

            if (_editingPlayerPosField != PlayerPosField.None && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
            {
                TriggerData t = data.Triggers[_selectedTriggerIndex];
                if (t.Actions.Count > 0 && _selectedActionIndex >= 0 && _selectedActionIndex < t.Actions.Count)
                {
                    TriggerActionData action = t.Actions[_selectedActionIndex];
                    // The helper only runs for set_player_position actions, so keys for an action
                    // whose type has changed go on to the later branches.
                    if (Normalize(action.Type) == "set_player_position" &&
                        HandleSingleLineEdit(ref _playerPosEditText, ref _playerPosCaretPosition, character, key, out bool done))
                    {
                        // The buffer is applied through ApplyPlayerPosEdit only on Enter or
                        // Escape; keys before that change only the buffer. Escape commits in the
                        // same way as Enter.
                        if (done)
                        {
                            ApplyPlayerPosEdit(action);
                            _editingPlayerPosField = PlayerPosField.None;
                        }
                        return true;
                    }
                }
            }

            // Rename targets _renamingTriggerIndex rather than the selection and writes the name
            // on every accepted key.
            if (_editingTriggerName && _renamingTriggerIndex >= 0 && _renamingTriggerIndex < data.Triggers.Count)
            {
                if (HandleSingleLineEdit(ref _triggerNameEditText, ref _triggerNameCaretPosition, character, key, out bool done))
                {
                    data.Triggers[_renamingTriggerIndex].Name = _triggerNameEditText;
                    if (done)
                    {
                        // Finishing clears both the flag and the target index, so no later key
                        // writes to this trigger's name.
                        _editingTriggerName = false;
                        _renamingTriggerIndex = -1;
                    }
                    return true;
                }
            }

            // Check condition flag name editing
            if (_editingConditionFlagName && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
            {
                TriggerData t = data.Triggers[_selectedTriggerIndex];
                if (t.Conditions.Count > 0 && _selectedConditionIndex >= 0 && _selectedConditionIndex < t.Conditions.Count)
                {
                    TriggerConditionData cond = t.Conditions[_selectedConditionIndex];
                    if (Normalize(cond.Type) == "flag")
                    {
                        if (HandleSingleLineEdit(ref _flagNameEditText, ref _flagNameCaretPosition, character, key, out bool done))
                        {
                            // The flag condition keeps its flag name in EntityId.
                            cond.EntityId = _flagNameEditText;
                            if (done) _editingConditionFlagName = false;
                            return true;
                        }
                    }
                }
            }

            // Check action flag name editing
            if (_editingActionFlagName && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
            {
                TriggerData t = data.Triggers[_selectedTriggerIndex];
                if (t.Actions.Count > 0 && _selectedActionIndex >= 0 && _selectedActionIndex < t.Actions.Count)
                {
                    TriggerActionData action = t.Actions[_selectedActionIndex];
                    string actionType = Normalize(action.Type);
                    if (actionType == "set_flag" || actionType == "set flag")
                    {
                        if (HandleSingleLineEdit(ref _flagNameEditText, ref _flagNameCaretPosition, character, key, out bool done))
                        {
                            // The action's flag name also goes into EntityId, while the flag value
                            // branch above writes Value.
                            action.EntityId = _flagNameEditText;
                            if (done) _editingActionFlagName = false;
                            return true;
                        }
                    }
                }
            }

            // No branch used the key, for example a key none of the helpers handle, or an active
            // edit whose trigger or item no longer matches.
            return false;
        }

        /// <summary>
        /// Selects the trigger whose Id matches ignoring case and returns whether one was found. On
        /// success it points the item selections at the first entry and cancels every text edit, so
        /// no buffer writes into the newly selected trigger. It then opens the trigger's folder and
        /// scrolls to its row.
        /// </summary>
        public bool SelectTriggerById(TriggerSetData data, string triggerId, TriggerEditorLists lists)
        {
            if (data == null || string.IsNullOrWhiteSpace(triggerId))
                return false;

            // FindIndex returns the first match, so when several Ids differ only in case the
            // earliest trigger is chosen.
            int index = data.Triggers.FindIndex(t => string.Equals(t.Id, triggerId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return false;

            _selectedTriggerIndex = index;
            _selectedEventIndex = 0;
            _selectedConditionIndex = 0;
            _selectedActionIndex = 0;
            _selectedTileAttributeIndex = 0;
            _editingTriggerName = false;
            _renamingTriggerIndex = -1;
            _editingConditionFlagName = false;
            _editingConditionRoomId = false;
            _editingActionFlagName = false;
            _editingActionFlagValue = false;
            _editingPlayerPosField = PlayerPosField.None;
            // Folders must be opened first: the scroll step looks for the trigger's row in the
            // built rows, and a trigger inside a collapsed folder has no row to scroll to.
            EnsureSelectedTriggerAncestorsExpanded(data, lists);
            ScrollSelectedTriggerIntoView(data, lists);
            return true;
        }

        /// <summary>Expand ancestor folders for the primary event so the selected trigger row is visible.</summary>
        private void EnsureSelectedTriggerAncestorsExpanded(TriggerSetData data, TriggerEditorLists lists)
        {
            // An out-of-range selection leaves the collapsed set untouched.
            if (_selectedTriggerIndex < 0 || _selectedTriggerIndex >= data.Triggers.Count)
                return;

            TriggerData trigger = data.Triggers[_selectedTriggerIndex];
            // Events are normalized first so the count and the types used below come from the
            // normalized list.
            trigger.NormalizeEvents();
            if (trigger.Events.Count == 0)
            {
                // A trigger without events belongs under the (no events) folder, so that key is
                // removed.
                _listCollapsedPaths.Remove("type:(no events)");
                return;
            }

            if (trigger.Events.Count > 1)
            {
                // With several events the folder key is made from all event signatures, sorted
                // case-insensitively and joined with "; ", so the order of events in the trigger
                // does not change the key; signatures B and a give multi:a; B.
                var signatures = trigger.Events.Select(evt => TriggerEditorListTree.FormatEventSignature(trigger, evt, lists))
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
                _listCollapsedPaths.Remove("multi:" + string.Join("; ", signatures));
                return;
            }

            // A single event opens the folder named after its normalized type, for example
            // type:on_enter_room.
            string type = Normalize(trigger.Events[0].TriggerEvent);
            _listCollapsedPaths.Remove("type:" + type);
        }

        /// <summary>
        /// Restores scroll, collapsed folders and selection from editorData. A negative saved
        /// scroll becomes 0 and blank paths are skipped. When a saved selected id is found,
        /// SelectTriggerById positions the list and the method returns, so the final clamp runs
        /// only when no id is saved or the saved id no longer exists.
        /// </summary>
        public void LoadListEditorState(EditorData editorData, TriggerSetData triggers, TriggerEditorLists lists)
        {
            _listScroll = Math.Max(0, editorData.TriggerListScroll);
            // Clearing first makes the loaded paths replace the current folders instead of merging
            // with them.
            _listCollapsedPaths.Clear();
            if (editorData.TriggerListCollapsedPaths != null)
            {
                foreach (string path in editorData.TriggerListCollapsedPaths)
                {
                    if (!string.IsNullOrWhiteSpace(path))
                        _listCollapsedPaths.Add(path);
                }
            }

            if (!string.IsNullOrWhiteSpace(editorData.TriggerEditorSelectedTriggerId))
            {
                if (SelectTriggerById(triggers, editorData.TriggerEditorSelectedTriggerId, lists))
                    return;
            }

            ClampListScroll(triggers, lists);
        }

        public void SaveListEditorState(EditorData editorData, TriggerSetData triggers)
        {
            editorData.TriggerListScroll = _listScroll;
            // Paths are sorted ordinally so the same set of folders always saves in the same
            // order.
            editorData.TriggerListCollapsedPaths = _listCollapsedPaths
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToList();
            // Set to empty first so that no selection, or an out-of-range one, saves as an empty
            // id; a trigger with a null Id also saves as empty.
            editorData.TriggerEditorSelectedTriggerId = string.Empty;
            if (_selectedTriggerIndex >= 0 && _selectedTriggerIndex < triggers.Triggers.Count)
            {
                editorData.TriggerEditorSelectedTriggerId = triggers.Triggers[_selectedTriggerIndex].Id ?? string.Empty;
            }
        }

        /// <summary>True when in-memory list UI state differs from editorData (e.g. after collapsing folders).</summary>
        public bool ListEditorStateDiffersFrom(EditorData editorData, TriggerSetData triggers)
        {
            // Compares the cheapest value first and returns at the first difference found.
            if (editorData.TriggerListScroll != _listScroll)
                return true;

            string currentId = GetSelectedTriggerId(triggers);
            // A null saved id counts as empty, matching GetSelectedTriggerId when nothing is
            // selected, and ids are compared ignoring case as in SelectTriggerById.
            if (!string.Equals(editorData.TriggerEditorSelectedTriggerId ?? string.Empty, currentId, StringComparison.OrdinalIgnoreCase))
                return true;

            var saved = editorData.TriggerListCollapsedPaths ?? new List<string>();
            // Collapsed folders are compared as sets: equal counts, then every saved path must be
            // present in the current set.
            if (saved.Count != _listCollapsedPaths.Count)
                return true;

            foreach (string path in saved)
            {
                if (!_listCollapsedPaths.Contains(path))
                    return true;
            }

            return false;
        }

        private string GetSelectedTriggerId(TriggerSetData triggers)
        {
            // Returns empty when the index is out of range, and also when the selected trigger's
            // Id is null.
            if (_selectedTriggerIndex < 0 || _selectedTriggerIndex >= triggers.Triggers.Count)
                return string.Empty;
            return triggers.Triggers[_selectedTriggerIndex].Id ?? string.Empty;
        }

        /// <summary>
        /// Moves _listScroll by the smallest amount that brings the selected trigger's row into the
        /// visible window; when the trigger has no row, it only clamps.
        /// </summary>
        private void ScrollSelectedTriggerIntoView(TriggerSetData data, TriggerEditorLists lists)
        {
            var layout = BuildLayout();
            int visibleCount = GetVisibleRowCount(layout.ListRect);
            List<TriggerEditorListTree.Row> rows = TriggerEditorListTree.Build(
                data.Triggers, lists, _listCollapsedPaths);

            int rowIndex = rows.FindIndex(r =>
                r.Kind == TriggerEditorListTree.RowKind.Trigger && r.TriggerIndex == _selectedTriggerIndex);
            if (rowIndex < 0)
            {
                ClampListScroll(data, lists);
                return;
            }

            int maxScroll = Math.Max(0, rows.Count - visibleCount);
            // With 8 visible rows and scroll 0, a trigger on row 12 sets scroll to 5, making it
            // the last visible row; a trigger on row 3 while scroll is 6 sets scroll to 3, making
            // it the first.
            if (rowIndex < _listScroll)
                _listScroll = rowIndex;
            else if (rowIndex >= _listScroll + visibleCount)
                _listScroll = rowIndex - visibleCount + 1;

            // The final clamp handles short lists: 5 rows with 8 visible allow only scroll 0.
            _listScroll = Math.Clamp(_listScroll, 0, maxScroll);
        }

        /// <summary>
        /// Keeps _listScroll within range after folders or triggers change; 20 rows with 8 visible
        /// cap it at 12, and a shorter list pulls a stale offset back.
        /// </summary>
        private void ClampListScroll(TriggerSetData data, TriggerEditorLists lists)
        {
            var layout = BuildLayout();
            int visibleCount = GetVisibleRowCount(layout.ListRect);
            int rowCount = TriggerEditorListTree.Build(data.Triggers, lists, _listCollapsedPaths).Count;
            int maxScroll = Math.Max(0, rowCount - visibleCount);
            _listScroll = Math.Clamp(_listScroll, 0, maxScroll);
        }

        private List<TriggerEditorListTree.Row> BuildTriggerListRows(TriggerSetData data, TriggerEditorLists lists)
        {
            // Rows are rebuilt on every call from the current triggers and collapsed set, so
            // callers get counts that match the present folders.
            return TriggerEditorListTree.Build(data.Triggers, lists, _listCollapsedPaths);
        }

        /// <summary>
        /// Applies one key to a text buffer at the caret and returns true when the key was used;
        /// finished is set on Enter or Escape, and both leave the text as it is. Backspace at caret
        /// 0, Delete at the end of the text and arrows at either edge skip their own branch and
        /// reach the printable-character test.
        /// </summary>
        private static bool HandleSingleLineEdit(ref string text, ref int caret, char character, Keys key, out bool finished)
        {
            finished = false;
            if (key == Keys.Back && caret > 0)
            {
                // Removes the character before the caret and moves the caret left with it; Delete
                // below removes the character after the caret and leaves the caret where it is.
                text = text.Remove(caret - 1, 1);
                caret--;
                return true;
            }
            if (key == Keys.Delete && caret < text.Length)
            {
                text = text.Remove(caret, 1);
                return true;
            }
            if (key == Keys.Left && caret > 0)
            {
                caret--;
                return true;
            }
            if (key == Keys.Right && caret < text.Length)
            {
                caret++;
                return true;
            }
            if (key == Keys.Home)
            {
                caret = 0;
                return true;
            }
            if (key == Keys.End)
            {
                caret = text.Length;
                return true;
            }
            if (key == Keys.Enter)
            {
                finished = true;
                return true;
            }
            if (key == Keys.Escape)
            {
                finished = true;
                return true;
            }
            // Only characters 32 through 126 are inserted, so control codes never enter the
            // buffer.
            if (character >= ' ' && character < 127)
            {
                text = text.Insert(caret, character.ToString());
                caret++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles the same editing keys as HandleSingleLineEdit, but typed characters are limited
        /// to digits and a leading minus.
        /// </summary>
        private static bool HandleIntegerLineEdit(ref string text, ref int caret, char character, Keys key, out bool finished)
        {
            finished = false;
            if (key == Keys.Back && caret > 0)
            {
                text = text.Remove(caret - 1, 1);
                caret--;
                return true;
            }
            if (key == Keys.Delete && caret < text.Length)
            {
                text = text.Remove(caret, 1);
                return true;
            }
            if (key == Keys.Left && caret > 0)
            {
                caret--;
                return true;
            }
            if (key == Keys.Right && caret < text.Length)
            {
                caret++;
                return true;
            }
            if (key == Keys.Home)
            {
                caret = 0;
                return true;
            }
            if (key == Keys.End)
            {
                caret = text.Length;
                return true;
            }
            // Enter and Escape both finish without changing the text.
            if (key == Keys.Enter || key == Keys.Escape)
            {
                finished = true;
                return true;
            }
            if (character >= ' ' && character < 127)
            {
                char c = character;
                if (c >= '0' && c <= '9' && (caret > 0 || text.Length == 0 || text[0] != '-'))
                {
                    text = text.Insert(caret, c.ToString());
                    caret++;
                    return true;
                }
                // A minus is accepted only at caret 0 and only when the text does not already
                // start with one; text 12 with the caret at 0 becomes -12 with the caret after the
                // minus.
                if (c == '-' && caret == 0 && (text.Length == 0 || text[0] != '-'))
                {
                    text = text.Insert(0, "-");
                    caret = 1;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the panel while the left button is held after a press on its top strip, which is
        /// RowHeight pixels tall, and returns true whenever it used the mouse, including the
        /// release that ends a drag. With Bounds at 100,50, a press at 130,60 stores offset 30,10,
        /// and moving to 200,90 puts the panel at 170,80.
        /// </summary>
        public bool HandleDrag(Point pos, bool leftDown, bool justPressed)
        {
            var layout = BuildLayout();
            Rectangle titleBar = new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, RowHeight);
            // A drag starts only on the frame of the press, so holding the button and moving over
            // the title bar does not grab the panel.
            if (justPressed && titleBar.Contains(pos))
            {
                _dragging = true;
                _dragOffset = new Point(pos.X - Bounds.X, pos.Y - Bounds.Y);
                return true;
            }
            if (_dragging)
            {
                // Releasing the button ends the drag and is still reported as handled.
                if (!leftDown)
                {
                    _dragging = false;
                    return true;
                }
                int newX = pos.X - _dragOffset.X;
                int newY = pos.Y - _dragOffset.Y;
                // Only the position changes; width and height stay the same.
                Bounds = new Rectangle(newX, newY, Bounds.Width, Bounds.Height);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scrolls one row in whichever area is under the cursor and returns true if an area took
        /// the wheel. Areas are tried in order: the selected trigger's event, condition and action
        /// lists, then the open type dropdown, then the open selector dropdown, and last the
        /// trigger list. Only the trigger list is checked when no trigger is selected.
        /// </summary>
        public bool HandleMouseWheel(Point pos, int wheelDelta, TriggerSetData data, TriggerEditorLists lists)
        {
            var layout = BuildLayout();
            var trigger = GetSelectedTrigger(data);
            if (trigger != null)
            {
                // Normalized before counting so the event list's scroll cap uses the normalized
                // event count.
                trigger.NormalizeEvents();

                // Scroll based on which list contains the mouse cursor
                if (layout.EventListRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, trigger.Events.Count, ref _eventListScroll);
                    return true;
                }
                if (layout.CondListRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, trigger.Conditions.Count, ref _conditionListScroll);
                    return true;
                }
                if (layout.ActListRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, trigger.Actions.Count, ref _actionListScroll);
                    return true;
                }

                // Scroll dropdown if hovering
                if (_eventTypeDropdownOpen)
                {
                    // The else-if chain checks at most one type dropdown, and all three share
                    // _typeDropdownScroll, with the cap taken from the list the open dropdown
                    // shows.
                    var dropdownRect = GetTypeDropdownRect(layout.EventTypeLabel, lists.Events.Count);
                    if (dropdownRect.Contains(pos))
                    {
                        ScrollItemList(wheelDelta, lists.Events.Count, ref _typeDropdownScroll);
                        return true;
                    }
                }
                else if (_condTypeDropdownOpen)
                {
                    var dropdownRect = GetTypeDropdownRect(layout.CondTypeLabel, lists.ConditionTypes.Count);
                    if (dropdownRect.Contains(pos))
                    {
                        ScrollItemList(wheelDelta, lists.ConditionTypes.Count, ref _typeDropdownScroll);
                        return true;
                    }
                }
                else if (_actTypeDropdownOpen)
                {
                    var dropdownRect = GetTypeDropdownRect(layout.ActTypeLabel, lists.ActionTypes.Count);
                    if (dropdownRect.Contains(pos))
                    {
                        ScrollItemList(wheelDelta, lists.ActionTypes.Count, ref _typeDropdownScroll);
                        return true;
                    }
                }

                // Scroll selector dropdown if open and hovering
                if (_selectorDropdownOpen == SelectorDropdownKind.Recipe)
                {
                    // The recipe selector takes its anchor and options from
                    // GetRecipeDropdownButtonRect and RecipeOptionIds instead of a layout label.
                    Rectangle selectorRect = GetSelectorDropdownRect(GetRecipeDropdownButtonRect(), RecipeOptionIds.Count);
                    if (selectorRect.Contains(pos))
                    {
                        ScrollItemList(wheelDelta, RecipeOptionIds.Count, ref _selectorDropdownScroll);
                        return true;
                    }
                }
                else if (_selectorDropdownOpen == SelectorDropdownKind.EventTarget && trigger.Events.Count > 0)
                {
                    // Runs only when the trigger has events, and the option list it builds also
                    // supplies the dropdown's size and scroll cap.
                    TriggerEventData evt = EnsureEvent(trigger);
                    var targetOptions = GetTargetSelectorOptions(evt, lists);
                    Rectangle selectorRect = GetSelectorDropdownRect(layout.TargetLabel, targetOptions.Count);
                    if (selectorRect.Contains(pos))
                    {
                        ScrollItemList(wheelDelta, targetOptions.Count, ref _selectorDropdownScroll);
                        return true;
                    }
                }
                else if (_selectorDropdownOpen == SelectorDropdownKind.ConditionValue)
                {
                    Rectangle selectorRect = GetSelectorDropdownRect(layout.CondValueLabel, lists.ItemOptions.Count);
                    if (selectorRect.Contains(pos))
                    {
                        ScrollItemList(wheelDelta, lists.ItemOptions.Count, ref _selectorDropdownScroll);
                        return true;
                    }
                }
                else if (_selectorDropdownOpen == SelectorDropdownKind.ActionEntity && trigger.Actions.Count > 0)
                {
                    // Runs only when the trigger has actions; the option list is rebuilt for the
                    // current action, so the cap matches what the dropdown shows.
                    TriggerActionData action = EnsureAction(trigger);
                    var optionList = GetActionEntitySelectorOptions(action, lists);
                    Rectangle selectorRect = GetSelectorDropdownRect(layout.ActEntityLabel, optionList.Count);
                    if (selectorRect.Contains(pos))
                    {
                        ScrollItemList(wheelDelta, optionList.Count, ref _selectorDropdownScroll);
                        return true;
                    }
                }
                else if (_selectorDropdownOpen == SelectorDropdownKind.ActionValue && trigger.Actions.Count > 0)
                {
                    TriggerActionData action = EnsureAction(trigger);
                    var optionList = GetActionValueSelectorOptions(action, lists);
                    Rectangle selectorRect = GetSelectorDropdownRect(layout.ActValueLabel, optionList.Count);
                    if (selectorRect.Contains(pos))
                    {
                        ScrollItemList(wheelDelta, optionList.Count, ref _selectorDropdownScroll);
                        return true;
                    }
                }
            }

            // List scroll last so selector panels on the right are not overwritten when the list is short
            if (layout.ListRect.Contains(pos))
            {
                // Row count is rebuilt from the current folders, and the cap is that count minus
                // the visible row count.
                int rowCount = BuildTriggerListRows(data, lists).Count;
                ScrollList(wheelDelta, rowCount, GetVisibleRowCount(layout.ListRect));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves the trigger list one row per call whatever the wheel magnitude: a positive delta
        /// scrolls up, a negative one down, and zero does nothing. With 20 rows and 8 visible the
        /// cap is 12, and only the downward step is held to it.
        /// </summary>
        public void ScrollList(int wheelDelta, int totalCount, int visibleCount)
        {
            int maxScroll = Math.Max(0, totalCount - visibleCount);
            if (wheelDelta > 0)
            {
                // Scroll up
                _listScroll = Math.Max(0, _listScroll - 1);
            }
            else if (wheelDelta < 0)
            {
                // Scroll down
                _listScroll = Math.Min(maxScroll, _listScroll + 1);
            }
        }

        /// <summary>
        /// Same one-row step for item lists and dropdowns, applied to the offset passed by
        /// reference; the cap uses ItemListVisibleCount, so 4 items give a cap of 0 and never
        /// scroll, while 10 items allow offsets 0 through 4.
        /// </summary>
        private void ScrollItemList(int wheelDelta, int totalCount, ref int scroll)
        {
            int maxScroll = Math.Max(0, totalCount - ItemListVisibleCount);
            if (wheelDelta > 0)
            {
                // Scroll up
                scroll = Math.Max(0, scroll - 1);
            }
            else if (wheelDelta < 0)
            {
                // Scroll down
                scroll = Math.Min(maxScroll, scroll + 1);
            }
        }
    }
}
