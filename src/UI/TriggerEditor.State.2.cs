/*
 * Holds the trigger editor's window state and routes keyboard, drag and mouse-wheel input to it.
 * Selection indices, scroll offsets, open dropdowns and the active text field live in fields
 * shared with the other partial files. HandleTextInput checks its editors in a fixed order:
 * condition room id, set_flag value, set_player_position field, trigger name, condition flag name,
 * then action flag name. Each editor turns keys into changes to a text buffer through the shared
 * line-edit helpers and writes the result into the selected trigger data. HandleDrag moves Bounds
 * from the title bar, and HandleMouseWheel scrolls the first list or dropdown under the cursor.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Graphics;

namespace Selvador.UI;

public sealed partial class TriggerEditor
{
    /// <summary>
    /// Single texture passed in by the caller; it is only stored here, and this class does not
    /// create or dispose it.
    /// </summary>
    private readonly Texture2D _pixel;
    private readonly BitmapFont _bitmapFont;

    /// <summary>
    /// Index of the first visible row in the trigger list; changed only through ScrollList, which
    /// keeps it between 0 and the count of rows that can't be shown.
    /// </summary>
    private int _listScroll;
    /// <summary>
    /// Selected rows in the selected trigger's lists. HandleTextInput checks these against the list
    /// counts before using them, so a stale index does nothing.
    /// </summary>
    private int _selectedEventIndex;
    private int _selectedConditionIndex;
    private int _selectedActionIndex;
    private int _selectedTileAttributeIndex;
    /// <summary>
    /// Per-list scroll offsets, each kept between 0 and count minus ItemListVisibleCount by
    /// ScrollItemList.
    /// </summary>
    private int _eventListScroll;
    private int _conditionListScroll;
    private int _actionListScroll;
    private const int ListVisibleCount = 7;
    /// <summary>
    /// Page size for ScrollItemList: with 10 items the offset can reach 4, and with 6 or fewer it
    /// stays at 0.
    /// </summary>
    private const int ItemListVisibleCount = 6;
    /// <summary>
    /// Also the height of the draggable title bar in HandleDrag.
    /// </summary>
    private const int RowHeight = 18;
    private const int Padding = 6;

    /// <summary>
    /// True between a press on the title bar and the next time HandleDrag sees the left button up;
    /// _dragOffset is the cursor's offset from the window corner at that press.
    /// </summary>
    private bool _dragging;
    private Point _dragOffset;

    public Rectangle Bounds { get; set; }
    /// <summary>
    /// Checks the same six editing flags as the early exit in HandleTextInput, so the two must
    /// change together when an editor is added.
    /// </summary>
    public bool IsTextEditing => _editingConditionFlagName || _editingActionFlagName || _editingActionFlagValue || _editingTriggerName || _editingPlayerPosField != PlayerPosField.None || _editingConditionRoomId;
    /// <summary>
    /// -1 means no trigger is selected; every editor below checks the range before reading
    /// data.Triggers.
    /// </summary>
    private int _selectedTriggerIndex = -1;
    /// <summary>
    /// Edit buffers are kept apart from the data so that partial input such as "-" can be held.
    /// _flagNameEditText is shared by the condition and action flag-name editors.
    /// </summary>
    private string _flagNameEditText = string.Empty;
    private string _flagValueEditText = string.Empty;
    private string _roomIdEditText = string.Empty;
    private string _playerPosEditText = string.Empty;
    private string _helpWindowCategory = "";

    // UI state
    private bool _editingConditionFlagName;
    /// <summary>
    /// The condition and action flag-name editors also share this caret.
    /// </summary>
    private bool _editingActionFlagName;
    private int _flagNameCaretPosition;

    private bool _editingActionFlagValue;
    private int _flagValueCaretPosition;

    private bool _editingConditionRoomId;
    private int _roomIdCaretPosition;

    /// <summary>
    /// Names which set_player_position field is being edited; None means no field is. The typed
    /// text is applied only when the edit finishes.
    /// </summary>
    private PlayerPosField _editingPlayerPosField;
    private int _playerPosCaretPosition;

    /// <summary>
    /// Only one type dropdown is tested per wheel event (the else-if chain in HandleMouseWheel),
    /// and all three share _typeDropdownScroll.
    /// </summary>
    private bool _eventTypeDropdownOpen;
    private bool _condTypeDropdownOpen;
    private bool _actTypeDropdownOpen;
    private int _typeDropdownScroll;

    /// <summary>
    /// Says which selector dropdown is open; all kinds share _selectorDropdownScroll.
    /// </summary>
    private SelectorDropdownKind _selectorDropdownOpen;
    private int _selectorDropdownScroll;

    private bool _helpWindowOpen;
    /// <summary>
    /// Built with an ordinal ignore-case comparer, so "Events" and "events" find the same text.
    /// </summary>
    private Dictionary<string, string> _helpTexts;

    /// <summary>
    /// Trigger whose name is being edited; reset to -1 when the edit finishes.
    /// </summary>
    private int _renamingTriggerIndex = -1;
    private bool _editingTriggerName;
    private int _triggerNameCaretPosition;
    private string _triggerNameEditText = string.Empty;

    /// <summary>
    /// Stores the drawing resources and starting bounds, then fills the help dictionary so help is
    /// ready before the first input arrives.
    /// </summary>
    public TriggerEditor(Texture2D pixel, BitmapFont bitmapFont, Rectangle bounds)
    {
        _pixel = pixel;
        _bitmapFont = bitmapFont;
        Bounds = bounds;
        _helpTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        InitializeHelpTexts();
    }

    /// <summary>
    /// Fills the three help categories; each verbatim string keeps its line breaks exactly as
    /// written, including the trailing newline.
    /// </summary>
    private void InitializeHelpTexts()
    {
        // Key "events": the event types with the field each one reads.
        _helpTexts["events"] = @"EVENT TYPES

Events define when a trigger activates. A trigger can have multiple events, and it will fire when ANY of them occur.

on_game_load - Fires once when the game is loaded/saved game is loaded.
action_entity - Fires when the player interacts with a specific entity (use Target field to specify entity ID).
approach_entity - Fires when the player gets close to a specific entity (use Target field to specify entity ID).
on_enter_room - Fires when the player enters a specific room (use Room field to specify room ID, or -1 for any room).
on_exit_room - Fires when the player exits a specific room (use Room field to specify room ID, or -1 for any room).
on_enter_rectangle - Fires when the player enters the trigger's rectangle area.
on_exit_rectangle - Fires when the player exits the trigger's rectangle area.
touches_rectangle - Fires continuously while the player is touching the trigger's rectangle area.
on_dialogue_end - Fires when a specific dialogue ends (use Target field to specify dialogue ID).
on_dialogue_start - Fires when a specific dialogue starts (use Target field to specify dialogue ID).
player_gets_item - Fires when the player receives a specific item (use Target field to specify item ID).
player_loses_item - Fires when the player loses a specific item (use Target field to specify item ID).
player_has_item - Fires continuously while the player has a specific item (use Target field to specify item ID).
on_timer_end - Fires when the trigger's timer expires (use Timer field to set duration in seconds).
on_game_start - Fires once when the game first starts.
on_game_over - Fires when the game ends.
entity_touches_entity - Fires when one entity's bounds touch another (use Entity for first entity ID, Target for second entity ID).
on_key_press - Fires when a specific key is pressed (use Key field to specify key name).
on_input_action - Fires when a specific input action is performed (use Target field to specify action name).
";

        // Key "conditions": states that all conditions must hold, and lists each condition type
        // with its fields.
        _helpTexts["conditions"] = @"CONDITION TYPES

Conditions define requirements that must be met for the trigger to fire. ALL conditions must be true for the trigger to activate.

player_has_item - Checks if the player currently has a specific item in their inventory (use Entity field to specify item ID, Value field for expected state).
player_lacks_item - Checks if the player does NOT have a specific item (use Entity field to specify item ID).
dialogue_id - Checks if a specific dialogue has been completed or is in a certain state (use Entity field to specify dialogue ID, Value field for expected state).
room_id - Checks if the player is in a specific room (use Entity field to specify room ID, or leave empty for current room).
entity_id - Checks if a specific entity exists or is in a certain state (use Entity field to specify entity ID, Value field for expected state).
flag - Checks if a custom game flag has a specific value (use Name field to specify flag name, Expected field for the value to check). Flags are custom boolean or string values you can set and check throughout the game.
flag_set - Checks if a custom game flag is set (true) or not set (false) (use Name field to specify flag name, Expected field should be 'true' or 'false').
";

        // Key "actions": states that actions run in order, and lists each action type with its
        // fields.
        _helpTexts["actions"] = @"ACTION TYPES

Actions define what happens when the trigger fires. Actions execute in order, and multiple actions can be chained together.

give_item - Gives an item to the player (use Entity field to specify item ID).
take_item - Removes an item from the player's inventory (use Entity field to specify item ID).
consume item - Consumes/uses an item from the player's inventory (use Entity field to specify item ID).
spawn item fall - Spawns an item that falls from a position (use Entity field for item ID, X/Y for position, Room for room ID).
move_item - Moves an item to a new position (use Entity field for item ID, X/Y for position, Room for room ID).
trigger_dialogue - Starts a dialogue conversation (use Entity field to specify dialogue ID).
kill_entity - Destroys/kills a specific entity (use Entity field to specify entity ID).
hurt_entity - Damages a specific entity (use Entity field to specify entity ID, Value field for damage amount).
kick_entity - Pushes/kicks a specific entity (use Entity field to specify entity ID, X/Y for direction/force).
set_entity_animation - Changes the animation of an entity (use Entity field for entity ID, Value field for animation ID).
set_entity_movement - Changes the active movement of an entity (use Entity field for entity ID, Value field for movement ID). An empty Value stops/resets movement.
set_flag - Sets a game flag (use Entity field for flag name, Value field for true/false).
set_tile_attributes - Modifies one or more numeric attributes on a modifiable tile (select tile, add attributes, set target values and optional tween time).
play-music - Starts playing background music (use Entity field to specify audio file name, Volume field for volume 0.0-1.0).
stop-music - Stops the currently playing background music.
change-music-volume - Changes the volume of currently playing music (use X field for volume 0.0-1.0).
roll down film strip - Plays a film strip animation rolling down (use Entity field for film strip entity ID).
roll up film strip - Plays a film strip animation rolling up (use Entity field for film strip entity ID).
show presentation - Displays a presentation/slideshow (use Entity field to specify presentation ID).
show_game_over_presentation - Shows a game-over presentation (hold until any button, then fade out and reset game; use Value for presentation ID e.g. end_player_died or end_actress_injured).
next_presentation - Advances to the next card in the current presentation.
start demo - Starts a demo sequence (use Entity field for demo ID, Value field for duration in seconds).
start_recording - Starts room recording (Room field for room, Value for duration seconds).
stop_recording - Stops active room recording.
play_recorded_video - Plays back the recorded video once (waits for completion before continuing).
start_end_game_projector - Starts the end-game projector sequence (Value = presentation ID e.g. end_well_done, DialogueId = music file e.g. endGame-Win.ogg, Room = demo room for win endings or -1 for loss).
set_player_position - Teleports the player to a new position (use Room field for room ID, X/Y for coordinates).
spawn_entity - Places an entity into the world at X/Y and Room.
set_visibility - Shows or hides an entity (Value should be true/false).
play_sound - Plays a one-shot sound effect (Entity is sound file, Value is volume).
wait - Pauses execution for a specified time (use Value field for milliseconds to wait).
loop start - Marks the start of a loop that can be repeated (use with 'loop' action).
loop - Jumps back to the most recent 'loop start' action, creating a repeating sequence.
stop sequences - Stops all currently running action sequences.
stop presentation - Stops the currently displayed presentation.
stop demo - Stops the currently running demo sequence.
enable trigger - Enables a specific trigger (use Entity field to specify trigger ID).
disable trigger - Disables a specific trigger (use Entity field to specify trigger ID).
";
    }

    /// <summary>
    /// Hit test in screen coordinates, using the current Bounds, which a drag may have moved.
    /// </summary>
    public bool Contains(Point pos) => Bounds.Contains(pos);

    /// <summary>
    /// Returns true when a key was used by a text editor, so the caller can stop other handling of
    /// that key. Input is offered to the editors in a fixed order, and the first one that takes it
    /// returns. An editor whose line edit rejects the key falls through to the next block, and the
    /// method ends with false.
    /// </summary>
    public bool HandleTextInput(char character, Keys key, TriggerSetData data)
    {
        // No editor active: the key is not claimed.
        if (!_editingConditionFlagName && !_editingActionFlagName && !_editingActionFlagValue && !_editingTriggerName && _editingPlayerPosField == PlayerPosField.None && !_editingConditionRoomId)
        {
            return false;
        }

        // Condition room_id value
        if (_editingConditionRoomId
            && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
        {
            // The room-id editor applies only when the selected condition has type room_id after
            // Normalize.
            var trigger = data.Triggers[_selectedTriggerIndex];
            if (trigger.Conditions.Count > 0
                && _selectedConditionIndex >= 0 && _selectedConditionIndex < trigger.Conditions.Count)
            {
                var cond = trigger.Conditions[_selectedConditionIndex];
                if (Normalize(cond.Type) == "room_id")
                {
                    // The integer editor accepts only digits and one leading minus, so the buffer
                    // is empty, "-", a digit string or a signed digit string.
                    if (HandleIntegerLineEdit(ref _roomIdEditText, ref _roomIdCaretPosition, character, key, out var finished))
                    {
                        // Parse on the fly
                        if (int.TryParse(_roomIdEditText, out var v))
                        {
                            // Writes back the parsed form, so "007" is stored as "7" and "-0" as
                            // "0".
                            cond.Value = v.ToString();
                        }
                        else if (_roomIdEditText == "-" || string.IsNullOrEmpty(_roomIdEditText))
                        {
                            // An empty buffer is stored as "0" and a lone "-" as "-1". That keeps
                            // Value numeric while the user is between keystrokes.
                            cond.Value = _roomIdEditText.Length == 0 ? "0" : "-1";
                        }
                        else
                        {
                            // Reached by a digit string that int.TryParse rejects, such as one too
                            // long for an int; it is stored as typed.
                            cond.Value = _roomIdEditText;
                        }

                        // Enter or Escape end the edit. The value was already written on each
                        // keystroke, so Escape keeps it as well.
                        if (finished)
                        {
                            _editingConditionRoomId = false;
                        }
                        return true;
                    }
                    // The key was not used by the line edit, but it is still claimed while this
                    // field is active.
                    return true;
                }
            }
            // Whenever room-id editing is active and the trigger index is valid, every key stops
            // here, even if the selected condition is not room_id; later editors never see it.
            if (_editingConditionRoomId)
            {
                return true;
            }
        }

        // Action set_flag value
        if (_editingActionFlagValue
            && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
        {
            var trigger = data.Triggers[_selectedTriggerIndex];
            if (trigger.Actions.Count > 0
                && _selectedActionIndex >= 0 && _selectedActionIndex < trigger.Actions.Count)
            {
                var action = trigger.Actions[_selectedActionIndex];
                // Both spellings "set_flag" and "set flag" are accepted after Normalize.
                if (Normalize(action.Type) == "set_flag" || Normalize(action.Type) == "set flag")
                {
                    if (HandleSingleLineEdit(ref _flagValueEditText, ref _flagValueCaretPosition, character, key, out var finished))
                    {
                        // Value is updated on every key the editor uses, including caret moves, so
                        // the data always matches the buffer.
                        action.Value = _flagValueEditText;
                        if (finished)
                        {
                            _editingActionFlagValue = false;
                        }
                        return true;
                    }
                }
            }
        }

        // Action set_player_position spawn fields
        if (_editingPlayerPosField != PlayerPosField.None
            && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
        {
            var trigger = data.Triggers[_selectedTriggerIndex];
            if (trigger.Actions.Count > 0
                && _selectedActionIndex >= 0 && _selectedActionIndex < trigger.Actions.Count)
            {
                var action = trigger.Actions[_selectedActionIndex];
                if (Normalize(action.Type) == "set_player_position")
                {
                    // The buffer is not written to the action while typing; only when the edit
                    // finishes is ApplyPlayerPosEdit called and the field cleared.
                    if (HandleSingleLineEdit(ref _playerPosEditText, ref _playerPosCaretPosition, character, key, out var finished))
                    {
                        if (finished)
                        {
                            ApplyPlayerPosEdit(action);
                            _editingPlayerPosField = PlayerPosField.None;
                        }
                        return true;
                    }
                }
            }
        }

        // Checks the renaming index rather than _selectedTriggerIndex, so a rename goes on even if
        // the selection changes during it.
        if (_editingTriggerName && _renamingTriggerIndex >= 0 && _renamingTriggerIndex < data.Triggers.Count)
        {
            if (HandleSingleLineEdit(ref _triggerNameEditText, ref _triggerNameCaretPosition, character, key, out var firstFinished))
            {
                // The name updates live; finishing clears both the flag and the index.
                data.Triggers[_renamingTriggerIndex].Name = _triggerNameEditText;
                if (firstFinished)
                {
                    _editingTriggerName = false;
                    _renamingTriggerIndex = -1;
                }
                return true;
            }
        }

        // A condition flag name is stored in the condition's EntityId, and only for type "flag".
        if (_editingConditionFlagName
            && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
        {
            var trigger = data.Triggers[_selectedTriggerIndex];
            if (trigger.Conditions.Count > 0
                && _selectedConditionIndex >= 0 && _selectedConditionIndex < trigger.Conditions.Count)
            {
                var cond = trigger.Conditions[_selectedConditionIndex];
                if (Normalize(cond.Type) == "flag")
                {
                    if (HandleSingleLineEdit(ref _flagNameEditText, ref _flagNameCaretPosition, character, key, out var finished))
                    {
                        cond.EntityId = _flagNameEditText;
                        if (finished)
                        {
                            _editingConditionFlagName = false;
                        }
                        return true;
                    }
                }
            }
        }

        if (_editingActionFlagName
            && _selectedTriggerIndex >= 0 && _selectedTriggerIndex < data.Triggers.Count)
        {
            var trigger = data.Triggers[_selectedTriggerIndex];
            if (trigger.Actions.Count > 0
                && _selectedActionIndex >= 0 && _selectedActionIndex < trigger.Actions.Count)
            {
                var action = trigger.Actions[_selectedActionIndex];
                var normalizedType = Normalize(action.Type);
                // An action flag name goes to EntityId, while the set_flag value editor above
                // writes to Value.
                if (normalizedType == "set_flag" || normalizedType == "set flag")
                {
                    if (HandleSingleLineEdit(ref _flagNameEditText, ref _flagNameCaretPosition, character, key, out var finished))
                    {
                        action.EntityId = _flagNameEditText;
                        if (finished)
                        {
                            _editingActionFlagName = false;
                        }
                        return true;
                    }
                }
            }
        }

        // Either no editor took the key, or the selected item no longer fits the active editor.
        return false;
    }

    /// <summary>
    /// Applies one key to a text buffer and caret. caret must lie between 0 and text.Length,
    /// because Remove and Insert depend on it. Returns true when the key was used; finished is set
    /// by Enter or Escape.
    /// </summary>
    private static bool HandleSingleLineEdit(ref string text, ref int caret, char character, Keys key, out bool finished)
    {
        finished = false;

        // Navigation & Editing
        if (key == Keys.Back)
        {
            // Backspace deletes the character before the caret: "abc" with caret 2 becomes "ac"
            // with caret 1. At caret 0 control falls through to the checks below, so the result
            // then depends on the character.
            if (caret > 0)
            {
                text = text.Remove(caret - 1, 1);
                caret--;
                return true;
            }
        }
        else if (key == Keys.Delete)
        {
            // Delete removes the character at the caret and leaves the caret where it is.
            if (caret < text.Length)
            {
                text = text.Remove(caret, 1);
                return true;
            }
        }
        else if (key == Keys.Left)
        {
            if (caret > 0)
            {
                caret--;
                return true;
            }
        }
        else if (key == Keys.Right)
        {
            // Left and Right stop at the ends of the text. Home and End always report the key as
            // used, even when the caret does not move.
            if (caret < text.Length)
            {
                caret++;
                return true;
            }
        }
        else if (key == Keys.Home)
        {
            caret = 0;
            return true;
        }
        else if (key == Keys.End)
        {
            caret = text.Length;
            return true;
        }

        // Finish
        if (key == Keys.Enter)
        {
            // Enter and Escape both finish with the same effect; neither one restores the earlier
            // text.
            finished = true;
            return true;
        }
        if (key == Keys.Escape)
        {
            finished = true;
            return true;
        }

        // Character Input
        if (character >= 32 && character < 127)
        {
            // Only printable ASCII (32 to 126) is inserted at the caret; any other character is
            // rejected with false.
            text = text.Insert(caret, character.ToString());
            caret++;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Works the same as HandleSingleLineEdit for navigation and finishing, but inserts only digits
    /// and a leading minus sign.
    /// </summary>
    private static bool HandleIntegerLineEdit(ref string text, ref int caret, char character, Keys key, out bool finished)
    {
        finished = false;

        // Navigation & Editing
        if (key == Keys.Back)
        {
            if (caret > 0)
            {
                text = text.Remove(caret - 1, 1);
                caret--;
                return true;
            }
        }
        else if (key == Keys.Delete)
        {
            if (caret < text.Length)
            {
                text = text.Remove(caret, 1);
                return true;
            }
        }
        else if (key == Keys.Left)
        {
            if (caret > 0)
            {
                caret--;
                return true;
            }
        }
        else if (key == Keys.Right)
        {
            if (caret < text.Length)
            {
                caret++;
                return true;
            }
        }
        else if (key == Keys.Home)
        {
            caret = 0;
            return true;
        }
        else if (key == Keys.End)
        {
            caret = text.Length;
            return true;
        }

        // Finish
        if (key == Keys.Enter || key == Keys.Escape)
        {
            finished = true;
            return true;
        }

        // Character Input — integer-only: digits and optional leading minus
        if (character >= 32 && character < 127)
        {
            // Digits are inserted at the caret; any other printable character except a leading
            // minus falls through to false.
            var c = character;
            if (c >= '0' && c <= '9')
            {
                text = text.Insert(caret, c.ToString());
                caret++;
                return true;
            }
            // A minus is accepted only with the caret at 0 and no minus already there: "12" with
            // caret 0 becomes "-12" with caret 1, and a second "-" is rejected.
            if (c == '-' && caret == 0)
            {
                if (text.Length == 0 || text[0] != '-')
                {
                    text = text.Insert(0, "-");
                    caret = 1;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Moves the window by its title bar. Returns true while a drag starts, continues or ends, so
    /// the caller can skip other mouse handling.
    /// </summary>
    public bool HandleDrag(Point pos, bool leftDown, bool justPressed)
    {
        BuildLayout();
        // The title bar is the top RowHeight (18) pixels across the full width of Bounds.
        var titleBar = new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, RowHeight);

        if (justPressed && titleBar.Contains(pos))
        {
            _dragging = true;
            // Keeping the grab offset stops the window jumping: a press at (130,105) on a window
            // at (100,100) stores (30,5), and the cursor at (200,300) then puts the window at
            // (170,295).
            _dragOffset = new Point(pos.X - Bounds.X, pos.Y - Bounds.Y);
            return true;
        }

        if (_dragging)
        {
            // The release is reported once as used, then dragging stops.
            if (!leftDown)
            {
                _dragging = false;
                return true;
            }

            var nx = pos.X - _dragOffset.X;
            var ny = pos.Y - _dragOffset.Y;
            // Only the position changes; the size is kept.
            Bounds = new Rectangle(nx, ny, Bounds.Width, Bounds.Height);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scrolls the first region under the cursor, in this order: event, condition and action item
    /// lists, then the open type dropdown, then the open selector dropdown, then the trigger list.
    /// Returns false if none of them contains the cursor.
    /// </summary>
    public bool HandleMouseWheel(Point pos, int wheelDelta, TriggerSetData data, TriggerEditorLists lists)
    {
        var layout = BuildLayout();
        // With no trigger selected, only the trigger list can scroll.
        var trigger = GetSelectedTrigger(data);

        if (trigger != null)
        {
            // Runs before Events.Count is read, so the scroll range is based on the events after
            // NormalizeEvents.
            trigger.NormalizeEvents();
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

            // The dropdown rectangle is worked out from its label and option count, so the wheel
            // is caught only over the visible option area.
            if (_eventTypeDropdownOpen)
            {
                var eddRect = GetTypeDropdownRect(layout.EventTypeLabel, lists.Events.Count);
                if (eddRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, lists.Events.Count, ref _typeDropdownScroll);
                    return true;
                }
            }
            else if (_condTypeDropdownOpen)
            {
                var cdedRect = GetTypeDropdownRect(layout.CondTypeLabel, lists.ConditionTypes.Count);
                if (cdedRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, lists.ConditionTypes.Count, ref _typeDropdownScroll);
                    return true;
                }
            }
            else if (_actTypeDropdownOpen)
            {
                var actdedRect = GetTypeDropdownRect(layout.ActTypeLabel, lists.ActionTypes.Count);
                if (actdedRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, lists.ActionTypes.Count, ref _typeDropdownScroll);
                    return true;
                }
            }

            // Each selector kind asks for its own option list to size the scroll range. Kinds that
            // read the selected event or action first check that the trigger has one.
            if (_selectorDropdownOpen == SelectorDropdownKind.Recipe)
            {
                var selectorDropdownRect = GetSelectorDropdownRect(GetRecipeDropdownButtonRect(), RecipeOptionIds.Count);
                if (selectorDropdownRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, RecipeOptionIds.Count, ref _selectorDropdownScroll);
                    return true;
                }
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.EventTarget && trigger.Events.Count > 0)
            {
                var options = GetTargetSelectorOptions(EnsureEvent(trigger), lists);
                var selectorDropdownRect = GetSelectorDropdownRect(layout.TargetLabel, options.Count);
                if (selectorDropdownRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, options.Count, ref _selectorDropdownScroll);
                    return true;
                }
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.ConditionValue)
            {
                var selectorDropdownRect = GetSelectorDropdownRect(layout.CondValueLabel, lists.ItemOptions.Count);
                if (selectorDropdownRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, lists.ItemOptions.Count, ref _selectorDropdownScroll);
                    return true;
                }
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.ActionEntity && trigger.Actions.Count > 0)
            {
                var options = GetActionEntitySelectorOptions(EnsureAction(trigger), lists);
                var selectorDropdownRect = GetSelectorDropdownRect(layout.ActEntityLabel, options.Count);
                if (selectorDropdownRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, options.Count, ref _selectorDropdownScroll);
                    return true;
                }
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.ActionValue && trigger.Actions.Count > 0)
            {
                var options = GetActionValueSelectorOptions(EnsureAction(trigger), lists);
                var selectorDropdownRect = GetSelectorDropdownRect(layout.ActValueLabel, options.Count);
                if (selectorDropdownRect.Contains(pos))
                {
                    ScrollItemList(wheelDelta, options.Count, ref _selectorDropdownScroll);
                    return true;
                }
            }
        }

        if (layout.ListRect.Contains(pos))
        {
            var count = data.Triggers.Count;
            // The trigger list's page size comes from the layout through GetVisibleRowCount, not
            // from a constant.
            ScrollList(wheelDelta, count, GetVisibleRowCount(layout.ListRect));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Moves _listScroll by one row per wheel event whatever the size of wheelDelta; positive
    /// scrolls up and zero does nothing.
    /// </summary>
    public void ScrollList(int wheelDelta, int totalCount, int visibleCount)
    {
        // With 10 triggers and 7 visible rows, maxScroll is 3. An offset already above maxScroll,
        // for example after triggers were removed, snaps down to maxScroll on the next downward
        // scroll.
        var maxScroll = Math.Max(0, totalCount - visibleCount);
        if (wheelDelta > 0)
        {
            _listScroll = Math.Max(0, _listScroll - 1);
        }
        else if (wheelDelta < 0)
        {
            _listScroll = Math.Min(maxScroll, _listScroll + 1);
        }
    }

    /// <summary>
    /// Same one-row-per-event rule as ScrollList, applied to the offset passed by reference, with a
    /// fixed page of ItemListVisibleCount rows.
    /// </summary>
    private void ScrollItemList(int wheelDelta, int totalCount, ref int scroll)
    {
        // With 4 items, maxScroll is 0, so the offset stays at 0 in both directions.
        var maxScroll = Math.Max(0, totalCount - ItemListVisibleCount);
        if (wheelDelta > 0)
        {
            scroll = Math.Max(0, scroll - 1);
        }
        else if (wheelDelta < 0)
        {
            scroll = Math.Min(maxScroll, scroll + 1);
        }
    }
}
