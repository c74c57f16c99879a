/*
 * Edits trigger data in place for the editor panel: it makes deep copies of triggers, steps the
 * selected event, condition or action through the option lists in TriggerEditorLists, and
 * overwrites a trigger with one of three preset templates. Edits read the shared selection indices
 * (_selectedEventIndex, _selectedConditionIndex, _selectedActionIndex,
 * _selectedTileAttributeIndex) and clamp them to the current list length. The chosen string then
 * goes through CycleValue, which wraps around the list. Flag-name fields are not cycled; they
 * switch on a text-edit mode held in the _editing flags and _flagNameEditText. The drawing helpers
 * render the trigger tree, six-row item lists, labels and buttons with one pixel texture and an
 * optional bitmap font, which must be loaded for any text to appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Text.Json;
using Selvador.Data;
using Selvador.Graphics;

namespace Selvador.UI
{
    public sealed partial class TriggerEditor
    {
        /// <summary>
        /// Returns a deep copy of source with a fresh unused id and a derived name. The copy is not
        /// added to data.Triggers here, so the caller must insert it, and GenerateTriggerId only
        /// avoids ids already in that list.
        /// </summary>
        private static TriggerData DuplicateTrigger(TriggerData source, TriggerSetData data)
        {
            TriggerData copy = CloneTrigger(source);
            copy.Id = GenerateTriggerId(data.Triggers);
            // The name falls back to the source id and then to a fixed placeholder, so a trigger
            // with a blank name and id trigger_3 gives "trigger_3 - copy".
            string baseName = !string.IsNullOrWhiteSpace(source.Name)
                ? source.Name
                : (string.IsNullOrWhiteSpace(source.Id) ? "(unnamed trigger)" : source.Id);
            copy.Name = baseName + " - copy";
            return copy;
        }

        /// <summary>
        /// Builds a field-by-field deep copy: Rect, every event, condition and action, and each
        /// action's tile attribute changes become new objects, so editing the clone never changes
        /// the source. Null strings become empty strings in the copy. Id and Name are not copied;
        /// DuplicateTrigger assigns them.
        /// </summary>
        private static TriggerData CloneTrigger(TriggerData source)
        {
            // Runs on the source, not on the clone, before the source's Events are enumerated
            // below.
            source.NormalizeEvents();
            TriggerData clone = new()
            {
                TargetEntityId = source.TargetEntityId ?? string.Empty,
                TriggerEvent = source.TriggerEvent ?? string.Empty,
                RoomId = source.RoomId,
                TimerSeconds = source.TimerSeconds,
                Enabled = source.Enabled,
                Rect = source.Rect == null
                    ? null
                    : new RectData
                    {
                        X = source.Rect.X,
                        Y = source.Rect.Y,
                        W = source.Rect.W,
                        H = source.Rect.H
                    }
            };

            foreach (TriggerEventData evt in source.Events)
            {
                clone.Events.Add(new TriggerEventData
                {
                    TriggerEvent = evt.TriggerEvent ?? string.Empty,
                    EntityId = evt.EntityId ?? string.Empty,
                    TargetEntityId = evt.TargetEntityId ?? string.Empty
                });
            }

            foreach (TriggerConditionData condition in source.Conditions)
            {
                clone.Conditions.Add(new TriggerConditionData
                {
                    Type = condition.Type ?? string.Empty,
                    EntityId = condition.EntityId ?? string.Empty,
                    Value = condition.Value ?? string.Empty
                });
            }

            foreach (TriggerActionData action in source.Actions)
            {
                TriggerActionData clonedAction = new()
                {
                    Type = action.Type ?? string.Empty,
                    EntityId = action.EntityId ?? string.Empty,
                    TileId = action.TileId ?? string.Empty,
                    DurationMs = action.DurationMs,
                    Value = action.Value ?? string.Empty,
                    DialogueId = action.DialogueId ?? string.Empty,
                    RoomId = action.RoomId,
                    X = action.X,
                    Y = action.Y
                };
                // Tile attribute changes belong to each action, so they are copied inside the
                // action loop before the cloned action is appended.
                foreach (TileAttributeChangeData change in action.TileAttributeChanges)
                {
                    clonedAction.TileAttributeChanges.Add(new TileAttributeChangeData
                    {
                        AttributePath = change.AttributePath ?? string.Empty,
                        TargetValue = change.TargetValue ?? string.Empty
                    });
                }
                clone.Actions.Add(clonedAction);
            }

            return clone;
        }

        /// <summary>
        /// Probes upward for the smallest n whose "trigger_n" is not taken, comparing
        /// case-insensitively. With ids trigger_1, TRIGGER_2 and trigger_4, it tests 1, 2 and 3 and
        /// returns trigger_3, so gaps are reused. Every existing Id must be non-null, because
        /// Equals is called on it.
        /// </summary>
        private static string GenerateTriggerId(IReadOnlyList<TriggerData> triggers)
        {
            int n = 1;
            while (triggers.Any(t => t.Id.Equals($"trigger_{n}", StringComparison.OrdinalIgnoreCase)))
            {
                n++;
            }
            return $"trigger_{n}";
        }

        /// <summary>
        /// Makes sure the trigger has at least one event, adding an action_entity event with no
        /// target when the list is empty. It then clamps _selectedEventIndex into range and returns
        /// that event. The clamped index is written back, so a selection left over from a longer
        /// trigger is corrected.
        /// </summary>
        private TriggerEventData EnsureEvent(TriggerData trigger)
        {
            trigger.NormalizeEvents();
            if (trigger.Events.Count == 0)
            {
                trigger.Events.Add(new TriggerEventData { TriggerEvent = "action_entity", TargetEntityId = string.Empty });
            }

            // Count is at least 1 here, so the clamp range never inverts; index 5 on a 2-event
            // trigger becomes 1.
            _selectedEventIndex = Math.Clamp(_selectedEventIndex, 0, trigger.Events.Count - 1);
            return trigger.Events[_selectedEventIndex];
        }

        /// <summary>
        /// Same pattern as EnsureEvent, with a trigger_dialogue action as the default. Unlike
        /// EnsureEvent, it does not call NormalizeEvents first.
        /// </summary>
        private TriggerActionData EnsureAction(TriggerData trigger)
        {
            if (trigger.Actions.Count == 0)
            {
                trigger.Actions.Add(new TriggerActionData { Type = "trigger_dialogue" });
            }

            _selectedActionIndex = Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1);
            return trigger.Actions[_selectedActionIndex];
        }

        /// <summary>
        /// Creates a 32x32 area at the origin only when the trigger has none, and only then adopts
        /// currentRoomId if RoomId is negative. An existing Rect is returned untouched, and RoomId
        /// is left as it is.
        /// </summary>
        private static RectData EnsureRect(TriggerData trigger, int currentRoomId)
        {
            if (trigger.Rect == null)
            {
                trigger.Rect = new RectData { X = 0, Y = 0, W = 32, H = 32 };
                if (trigger.RoomId < 0)
                {
                    trigger.RoomId = currentRoomId;
                }
            }

            return trigger.Rect;
        }

        /// <summary>
        /// Picks the id list that an event's target cycles through, by normalized event name; for
        /// example "On Key Press" becomes on_key_press and gets KeyNames. Any other event,
        /// including action_entity, falls back to EntityIds.
        /// </summary>
        private static IReadOnlyList<string> GetTargetOptions(TriggerEventData triggerEvent, TriggerEditorLists lists)
        {
            string evt = Normalize(triggerEvent.TriggerEvent);
            if (evt == "on_key_press")
            {
                return lists.KeyNames;
            }

            if (evt == "on_input_action")
            {
                return lists.InputActions;
            }

            if (evt == "approach_entity")
            {
                // approach_entity takes the ids out of EntityOptions and builds a new list on
                // every call, while the other branches return the stored lists directly.
                return lists.EntityOptions.Select(option => option.Id).ToList();
            }

            if (evt == "player_gets_item" || evt == "player_loses_item" || evt == "player_has_item")
            {
                return lists.ItemIds;
            }

            if (evt == "on_dialogue_start" || evt == "on_dialogue_end")
            {
                return lists.DialogueIds;
            }
            return lists.EntityIds;
        }

        /// <summary>
        /// Steps the selected condition's Type through ConditionTypes by delta and does nothing
        /// when there are no conditions. The index is clamped only for this lookup and is not
        /// written back. Type is copied into a local because a property cannot be passed by ref.
        /// </summary>
        private void CycleConditionType(TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Conditions.Count == 0)
            {
                return;
            }

            TriggerConditionData condition = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
            string type = condition.Type;
            CycleValue(ref type, lists.ConditionTypes, delta);
            condition.Type = type;
        }

        /// <summary>
        /// For flag conditions, EntityId holds the flag name, so this opens the flag-name text
        /// editor instead of cycling. The editor starts with the current name and the caret at the
        /// end, and any action flag-name edit is closed. Calls made while editing is already on
        /// leave the buffer alone. Other condition types cycle EntityIds, which clears the field
        /// when that list is empty.
        /// </summary>
        private void AdjustConditionEntityId(TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Conditions.Count == 0)
            {
                return;
            }

            TriggerConditionData condition = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
            if (Normalize(condition.Type) == "flag")
            {
                // For flag conditions, enter edit mode instead
                if (!_editingConditionFlagName)
                {
                    _editingConditionFlagName = true;
                    _editingActionFlagName = false;
                    _flagNameEditText = condition.EntityId ?? string.Empty;
                    _flagNameCaretPosition = _flagNameEditText.Length;
                }

                return;
            }

            string id = condition.EntityId;
            CycleValue(ref id, lists.EntityIds, delta, allowEmpty: true);
            condition.EntityId = id;
        }

        /// <summary>
        /// Reads Value according to the normalized condition type: a number for room_id and
        /// flag_set, a boolean toggle for flag, and an item, dialogue or entity id otherwise.
        /// </summary>
        private void AdjustConditionValue(TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Conditions.Count == 0)
            {
                return;
            }

            TriggerConditionData condition = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
            string type = Normalize(condition.Type);
            if (type == "room_id" || type == "flag_set")
            {
                // Blank or non-numeric text counts as 0. room_id is held at -1 or above, so
                // stepping down from 0 gives -1 and stays there, while flag_set may go below -1.
                int value = ParseInt(condition.Value);
                value += delta;
                if (type == "room_id")
                {
                    value = Math.Max(-1, value);
                }
                condition.Value = value.ToString();
                return;
            }

            if (type == "flag")
            {
                // Value is read as a bool and inverted, and delta is ignored. Blank text and any
                // non-blank text that is not true or false both count as true, so "yes" and ""
                // both become "false". The result is always lower case.
                bool flag = true;
                if (bool.TryParse(condition.Value, out bool parsedFlag))
                {
                    flag = parsedFlag;
                }
                else if (string.IsNullOrWhiteSpace(condition.Value))
                {
                    flag = true;
                }
                else
                {
                    flag = !string.IsNullOrWhiteSpace(condition.Value);
                }

                flag = !flag;
                condition.Value = flag.ToString().ToLowerInvariant();
                return;
            }

            if (type == "player_has_item" || type == "player_lacks_item")
            {
                string value = condition.Value;
                CycleValue(ref value, lists.ItemIds, delta);
                condition.Value = value;
                return;
            }

            if (type == "dialogue_id")
            {
                string value = condition.Value;
                CycleValue(ref value, lists.DialogueIds, delta);
                condition.Value = value;
                return;
            }

            // Every remaining type, entity_id included, cycles EntityIds without allowEmpty, so an
            // empty EntityIds list leaves Value unchanged.
            string id = condition.Value;
            if (type == "entity_id")
            {
                CycleValue(ref id, lists.EntityIds, delta);
            }
            else
            {
                CycleValue(ref id, lists.EntityIds, delta);
            }

            condition.Value = id;
        }

        /// <summary>
        /// Cycles the selected action's Type, then passes the action, with its new type already
        /// set, to ApplyActionTypeDefaults.
        /// </summary>
        private void CycleActionType(TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Actions.Count == 0)
            {
                return;
            }

            TriggerActionData action = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
            string type = action.Type;
            CycleValue(ref type, lists.ActionTypes, delta);
            action.Type = type;
            ApplyActionTypeDefaults(action, lists);
        }

        /// <summary>
        /// Cycles the selected action's target field, choosing the list by normalized action type.
        /// The final unlabelled block cycles EntityIds for every type not matched above.
        /// </summary>
        private void AdjustActionEntity(TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Actions.Count == 0)
            {
                return;
            }

            TriggerActionData action = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
            string type = Normalize(action.Type);

            if (type == "set_tile_attributes")
            {
                // EnsureSetTileAttributesDefaults runs both before and after the change, so it
                // sees the action with the old tile and again with the new one. Blank ids are
                // filtered out, so the cycle never lands on an empty entry. The chosen id is
                // written to both TileId and EntityId.
                EnsureSetTileAttributesDefaults(action, lists);
                List<string> tileIds = lists.ModifiableTileOptions
                    .Select(option => option.Id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
                string tileId = action.TileId;
                // When there are no modifiable tiles, allowEmpty clears both TileId and EntityId.
                CycleValue(ref tileId, tileIds, delta, allowEmpty: true);
                action.TileId = tileId;
                action.EntityId = tileId;
                EnsureSetTileAttributesDefaults(action, lists);
                return;
            }

            if (type == "set_entity_animation")
            {
                string entityId = action.EntityId;
                List<string> entityIds = GetActionEntitySelectorOptions(action, lists)
                    .Select(option => option.Id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
                CycleValue(ref entityId, entityIds, delta, allowEmpty: true);
                action.EntityId = entityId;
                // Runs after EntityId changes, so the check on Value sees the newly chosen entity.
                EnsureSetEntityAnimationValueIsValid(action, lists);
                return;
            }

            // set_player_position has no selectable target on this field, so the input is ignored.
            if (type == "set_player_position")
            {
                return;
            }

            if (type == "enable_trigger" || type == "disable_trigger")
            {
                string id = action.EntityId;
                CycleValue(ref id, lists.TriggerIds, delta, allowEmpty: true);
                action.EntityId = id;
                return;
            }

            // Item actions cycle without allowEmpty, so an empty ItemIds list keeps the current id
            // instead of clearing it.
            if (type == "give_item" || type == "take_item" || type == "move_item" || type == "consume_item" || type == "spawn_item_fall")
            {
                string id = action.EntityId;
                CycleValue(ref id, lists.ItemIds, delta);
                action.EntityId = id;
                return;
            }

            if (type == "trigger_dialogue")
            {
                string id = action.EntityId;
                CycleValue(ref id, lists.DialogueIds, delta, allowEmpty: true);
                action.EntityId = id;
                return;
            }

            // Like flag conditions, set_flag keeps the flag name in EntityId and switches to text
            // editing. This branch also clears _editingConditionRoomId, so only one text field is
            // active at a time.
            if (type == "set_flag" || type == "set flag")
            {
                // Enter edit mode for flag name instead of cycling
                if (!_editingActionFlagName)
                {
                    _editingActionFlagName = true;
                    _editingConditionFlagName = false;
                    _editingConditionRoomId = false;
                    _flagNameEditText = action.EntityId ?? string.Empty;
                    _flagNameCaretPosition = _flagNameEditText.Length;
                }
                return;
            }

            // Music and sound actions pick an audio file into EntityId. The hyphenated names are
            // matched as written, because Normalize replaces only spaces.
            if (type == "play-music" || type == "stop-music" || type == "change-music-volume" || type == "play_sound")
            {
                string id = action.EntityId;
                CycleValue(ref id, lists.AudioFiles, delta, allowEmpty: true);
                action.EntityId = id;
                return;
            }

            {
                string id = action.EntityId;
                CycleValue(ref id, lists.EntityIds, delta, allowEmpty: true);
                action.EntityId = id;
            }
        }

        /// <summary>
        /// Steps the selected action's secondary field by delta. Each type picks its own field,
        /// list or numeric step and bounds, and types with nothing to adjust return unchanged.
        /// Unmatched types fall through to cycling EntityIds into Value.
        /// </summary>
        private void AdjustActionValue(TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Actions.Count == 0)
            {
                return;
            }

            TriggerActionData action = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
            string type = Normalize(action.Type);
            if (type == "set_tile_attributes")
            {
                EnsureSetTileAttributesDefaults(action, lists);
                if (action.TileAttributeChanges.Count > 0)
                {
                    // Only the selected attribute change moves, by a whole delta. ParseFloat reads
                    // unparseable text as 1, so "" stepped by +1 gives "2", and "1.25" stepped by
                    // -1 gives "0.25" through the 0.## format.
                    int changeIndex = Math.Clamp(_selectedTileAttributeIndex, 0, action.TileAttributeChanges.Count - 1);
                    float targetValue = ParseFloat(action.TileAttributeChanges[changeIndex].TargetValue);
                    action.TileAttributeChanges[changeIndex].TargetValue = (targetValue + delta).ToString("0.##", CultureInfo.InvariantCulture);
                }
                return;
            }

            if (type == "set_flag" || type == "set flag")
            {
                return;
            }

            if (type == "set_player_position")
            {
                return;
            }

            if (type == "trigger_dialogue")
            {
                // For trigger_dialogue the value field is DialogueId, not Value; FormatActionName
                // shows DialogueId whenever it is set.
                string id = action.DialogueId;
                CycleValue(ref id, lists.DialogueIds, delta);
                action.DialogueId = id;
                return;
            }

            if (type == "set_entity_animation")
            {
                string animation = action.Value;
                // The animation names come from GetActionValueSelectorOptions for this action,
                // with blanks removed. An empty result clears Value because of allowEmpty.
                List<string> animations = GetActionValueSelectorOptions(action, lists)
                    .Select(option => option.Id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
                CycleValue(ref animation, animations, delta, allowEmpty: true);
                action.Value = animation;
                return;
            }

            if (type == "show_presentation")
            {
                string value = action.Value;
                CycleValue(ref value, lists.PresentationIds, delta);
                action.Value = value;
                return;
            }

            if (type == "set_game_area_filter")
            {
                string filter = action.Value;
                CycleValue(ref filter, lists.GameAreaFilterValues, delta);
                action.Value = filter;
                return;
            }

            if (type == "set_visibility")
            {
                // Toggles whatever delta is. Anything other than "false", in any case, counts as
                // visible, so a blank Value becomes "false".
                bool visible = !string.Equals(action.Value, "false", StringComparison.OrdinalIgnoreCase);
                action.Value = (!visible).ToString().ToLowerInvariant();
                return;
            }

            if (type == "play-music")
            {
                // An integer stepped by delta and floored at 0; unparseable text starts from 0.
                int roomId = ParseInt(action.Value);
                roomId = Math.Max(0, roomId + delta);
                action.Value = roomId.ToString();
                return;
            }

            if (type == "stop-music")
            {
                return;
            }

            if (type == "change-music-volume")
            {
                // Moves in steps of 0.1 per delta within [0,1]. Blank text parses as 1, so one
                // step down from "" gives "0.90".
                float volume = ParseFloat(action.Value);
                volume = Math.Clamp(volume + delta * 0.1f, 0f, 1f);
                action.Value = volume.ToString("F2", CultureInfo.InvariantCulture);
                return;
            }

            if (type == "wait")
            {
                // Steps of 100 per delta, floored at 0: "250" with delta -3 becomes "0".
                int wait = ParseInt(action.Value);
                wait = Math.Max(0, wait + delta * 100);
                action.Value = wait.ToString();
                return;
            }

            if (type == "set_inventory_max_slots")
            {
                // A zero, negative or unparseable count first becomes 3 and is then stepped and
                // held in 1 to 20, so "" with delta +1 gives "4".
                int slots = ParseInt(action.Value);
                if (slots <= 0)
                {
                    slots = 3;
                }
                slots = Math.Clamp(slots + delta, 1, 20);
                action.Value = slots.ToString();
                return;
            }

            if (type == "start_demo")
            {
                // Floored at 0 and written with one decimal. ParseFloat's fallback of 1 means
                // blank text stepped by +1 becomes "2.0".
                float maxTotal = ParseFloat(action.Value);
                maxTotal = Math.Max(0f, maxTotal + delta);
                action.Value = maxTotal.ToString("0.0", CultureInfo.InvariantCulture);
                return;
            }

            if (type == "start_recording")
            {
                // Same rule as start_demo: floored at 0, one decimal, and blank text reads as 1.
                float maxTotal = ParseFloat(action.Value);
                maxTotal = Math.Max(0f, maxTotal + delta);
                action.Value = maxTotal.ToString("0.0", CultureInfo.InvariantCulture);
                return;
            }

            if (type == "play_sound")
            {
                // Value is a volume in [0,1], stepped like change-music-volume, while EntityId
                // holds the sound file chosen in AdjustActionEntity.
                float volume = ParseFloat(action.Value);
                volume = Math.Clamp(volume + delta * 0.1f, 0f, 1f);
                action.Value = volume.ToString("F2", CultureInfo.InvariantCulture);
                return;
            }

            // These action types have no value to edit on this field.
            if (type == "roll_down_film_strip" || type == "roll_up_film_strip" ||
                type == "loop" || type == "loop_start" || type == "stop_sequences" ||
                type == "stop_demo" || type == "stop_presentation" || type == "next_presentation" || type == "stop_recording")
            {
                return;
            }

            if (type == "hurt_entity")
            {
                // An integer floored at 0; unparseable text starts from 0, so delta -1 on "" stays
                // "0".
                int value = ParseInt(action.Value);
                value = Math.Max(0, value + delta);
                action.Value = value.ToString();
                return;
            }

            {
                // Fallback for every other type: cycles EntityIds into Value, and clears Value
                // when the list is empty.
                string id = action.Value;
                CycleValue(ref id, lists.EntityIds, delta, allowEmpty: true);
                action.Value = id;
            }
        }

        /// <summary>
        /// Moves current by delta through list, matching case-insensitively, and the result takes
        /// the list's spelling. A value not in the list counts as just before index 0 when stepping
        /// forward, so +1 from an unknown value lands on the first entry. Any step past the end goes to index 0
        /// and any step before the start goes to the last index, whatever the size of delta; with 4
        /// entries, index 1 plus 5 gives 0.
        /// </summary>
        private static void CycleValue(ref string current, IReadOnlyList<string> list, int delta, bool allowEmpty = false)
        {
            // With no options, allowEmpty decides whether the value is cleared or left as it is.
            if (list == null || list.Count == 0)
            {
                if (allowEmpty)
                {
                    current = string.Empty;
                }
                return;
            }

            int index = -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], current, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }

            if (index < 0)
            {
                index = delta > 0 ? -1 : 0;
            }

            index += delta;
            if (index < 0)
            {
                index = list.Count - 1;
            }
            if (index >= list.Count)
            {
                index = 0;
            }

            current = list[index];
        }

        /// <summary>
        /// Returns 0 for null, blank or non-numeric text, parsing with the current culture.
        /// </summary>
        private static int ParseInt(string value)
        {
            return int.TryParse(value, out int result) ? result : 0;
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same in every locale. It returns 1
        /// rather than 0 on failure, which is why blank volume, duration and attribute fields step
        /// from 1.
        /// </summary>
        private static float ParseFloat(string value)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result)
                ? result
                : 1f;
        }

        /// <summary>
        /// Treats DialogueId as a volume string: blank or unparseable text reads as 1, then delta
        /// is added, the result is clamped to [0,1] and written with two decimals. For example,
        /// "0.95" plus 0.1 gives "1.00".
        /// </summary>
        private static void AdjustMusicVolume(TriggerActionData action, float delta)
        {
            float value = 1f;
            if (!string.IsNullOrWhiteSpace(action.DialogueId) &&
                !float.TryParse(action.DialogueId, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                // A failed TryParse sets value to 0 through its out parameter, so value is put
                // back to 1 here.
                value = 1f;
            }

            value = Math.Clamp(value + delta, 0f, 1f);
            action.DialogueId = value.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Canonical form for type comparisons: null becomes empty, the text is trimmed,
        /// lower-cased invariantly, and inner spaces become underscores, so " Set Flag " becomes
        /// set_flag. Hyphens are kept as they are.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
        }

        /// <summary>
        /// Shows a dash for blank values so an empty field still draws something visible.
        /// </summary>
        private static string Label(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        /// <summary>
        /// on_key_press with target Space renders as "on_key_press -&gt; Space"; without a target
        /// only the event name is shown.
        /// </summary>
        private static string FormatEventName(TriggerEventData evt)
        {
            string triggerEvent = evt.TriggerEvent;
            string targetEntityId = evt.TargetEntityId;
            return string.IsNullOrWhiteSpace(targetEntityId) ? triggerEvent : $"{triggerEvent} -> {targetEntityId}";
        }

        /// <summary>
        /// Flag conditions show "name = value" from EntityId and Value, dropping the parts that are
        /// blank. Other conditions show Value, or EntityId when Value is blank, so player_has_item
        /// with Value key gives "player_has_item: key".
        /// </summary>
        private static string FormatConditionName(TriggerConditionData cond)
        {
            string type = cond.Type;
            if (Normalize(type) == "flag")
            {
                string flagName = cond.EntityId;
                string flagValue = cond.Value;
                if (string.IsNullOrWhiteSpace(flagName))
                {
                    return type;
                }

                if (string.IsNullOrWhiteSpace(flagValue))
                {
                    return $"{type}: {flagName}";
                }

                return $"{type}: {flagName} = {flagValue}";
            }

            string detail = cond.Value;
            if (string.IsNullOrWhiteSpace(detail))
            {
                detail = cond.EntityId;
            }
            return string.IsNullOrWhiteSpace(detail) ? type : $"{type}: {detail}";
        }

        /// <summary>
        /// Builds the list summary for an action. Tile attribute actions show the tile, the change
        /// count and the duration; other actions show the dialogue, then "entity = value", then
        /// whichever of the two is set, then the bare type.
        /// </summary>
        private static string FormatActionName(TriggerActionData action)
        {
            string type = action.Type;
            string entityId = action.EntityId;
            string value = action.Value;
            string dialogueId = action.DialogueId;

            if (Normalize(type) == "set_tile_attributes")
            {
                string tileId = string.IsNullOrWhiteSpace(action.TileId)
                    ? action.EntityId
                    : action.TileId;
                // A null TileAttributeChanges list counts as 0 changes.
                int changeCount = action.TileAttributeChanges?.Count ?? 0;
                if (!string.IsNullOrWhiteSpace(tileId))
                {
                    return $"{type}: {tileId} ({changeCount} attrs, {action.DurationMs}ms)";
                }

                return $"{type}: ({changeCount} attrs, {action.DurationMs}ms)";
            }

            // The raw Type is compared here, not the normalized one, so only the exact spelling
            // trigger_dialogue takes this form.
            if (type == "trigger_dialogue" && !string.IsNullOrWhiteSpace(dialogueId))
            {
                return $"{type}: {dialogueId}";
            }

            if (!string.IsNullOrWhiteSpace(entityId) && !string.IsNullOrWhiteSpace(value))
            {
                return $"{type}: {entityId} = {value}";
            }

            if (!string.IsNullOrWhiteSpace(entityId))
            {
                return $"{type}: {entityId}";
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                return $"{type}: {value}";
            }

            return type;
        }

        /// <summary>
        /// Dropdown text for the recipe ids that ApplyRecipeById handles; any other id, including a
        /// blank one, shows "Recipe: -".
        /// </summary>
        private static string GetRecipeOptionLabel(string recipeId)
        {
            return recipeId switch
            {
                "recipe_use_item" => "Recipe: Use Item",
                "recipe_item_branch" => "Recipe: Item Branch",
                "recipe_move_anim" => "Recipe: Move+Anim",
                _ => "Recipe: -"
            };
        }

        private Rectangle GetRecipeDropdownButtonRect()
        {
            // Fixed offsets from the panel's top-left corner: 174 px right, 28 px down, 180 px
            // wide and one row high.
            return new Rectangle(Bounds.X + 6 + 168, Bounds.Y + 6 + 22, 180, RowHeight);
        }

        /// <summary>
        /// Returns the first non-blank entry, or an empty string when there is none, so the
        /// templates never store null. items must itself be non-null.
        /// </summary>
        private static string FirstOrEmpty(IReadOnlyList<string> items)
        {
            return items.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        }

        /// <summary>
        /// Replaces all events, conditions and actions with: interact with the first entity,
        /// require the first item, play the first dialogue, then consume that same item. Other
        /// trigger fields such as Rect, RoomId and Enabled are kept. The item id is read once, so
        /// the condition and the consume action always name the same item.
        /// </summary>
        private static void ApplyRecipeUseItem(TriggerData trigger, TriggerEditorLists lists)
        {
            trigger.NormalizeEvents();
            trigger.Events.Clear();
            trigger.Conditions.Clear();
            trigger.Actions.Clear();

            trigger.Events.Add(new TriggerEventData
            {
                TriggerEvent = "action_entity",
                TargetEntityId = FirstOrEmpty(lists.EntityIds)
            });

            string consumedItemId = FirstOrEmpty(lists.ItemIds);
            trigger.Conditions.Add(new TriggerConditionData
            {
                Type = "player_has_item",
                Value = consumedItemId
            });
            trigger.Actions.Add(new TriggerActionData
            {
                Type = "trigger_dialogue",
                DialogueId = FirstOrEmpty(lists.DialogueIds)
            });
            trigger.Actions.Add(new TriggerActionData
            {
                Type = "consume_item",
                EntityId = consumedItemId
            });
        }

        /// <summary>
        /// Template for recipe_item_branch: the same event and item condition as the use-item
        /// template, but with only the dialogue action, so the item is not consumed.
        /// </summary>
        private static void ApplyRecipeConditionalDialogue(TriggerData trigger, TriggerEditorLists lists)
        {
            trigger.NormalizeEvents();
            trigger.Events.Clear();
            trigger.Conditions.Clear();
            trigger.Actions.Clear();

            trigger.Events.Add(new TriggerEventData
            {
                TriggerEvent = "action_entity",
                TargetEntityId = FirstOrEmpty(lists.EntityIds)
            });
            trigger.Conditions.Add(new TriggerConditionData
            {
                Type = "player_has_item",
                Value = FirstOrEmpty(lists.ItemIds)
            });
            trigger.Actions.Add(new TriggerActionData
            {
                Type = "trigger_dialogue",
                DialogueId = FirstOrEmpty(lists.DialogueIds)
            });
        }

        /// <summary>
        /// One entity is used for the event and for both actions. The first action sets that entity
        /// to its first available animation, and the second is a move_item to (100, 100) with
        /// RoomId -1. No condition is added.
        /// </summary>
        private static void ApplyRecipeMoveAndAnimate(TriggerData trigger, TriggerEditorLists lists)
        {
            trigger.NormalizeEvents();
            trigger.Events.Clear();
            trigger.Conditions.Clear();
            trigger.Actions.Clear();

            string entityId = FirstOrEmpty(lists.EntityIds);
            trigger.Events.Add(new TriggerEventData
            {
                TriggerEvent = "action_entity",
                TargetEntityId = entityId
            });
            trigger.Actions.Add(new TriggerActionData
            {
                Type = "set_entity_animation",
                EntityId = entityId,
                Value = FirstOrEmpty(GetEntityAnimationSelectorOptions(lists, entityId).Select(option => option.Id).ToList())
            });
            trigger.Actions.Add(new TriggerActionData
            {
                Type = "move_item",
                EntityId = entityId,
                X = 100f,
                Y = 100f,
                RoomId = -1
            });
        }

        /// <summary>
        /// Dispatches a recipe id to its template; unknown ids leave the trigger untouched. The ids
        /// here must match those in GetRecipeOptionLabel.
        /// </summary>
        private static void ApplyRecipeById(string recipeId, TriggerData trigger, TriggerEditorLists lists)
        {
            if (recipeId == "recipe_use_item")
            {
                ApplyRecipeUseItem(trigger, lists);
            }
            else if (recipeId == "recipe_item_branch")
            {
                ApplyRecipeConditionalDialogue(trigger, lists);
            }
            else if (recipeId == "recipe_move_anim")
            {
                ApplyRecipeMoveAndAnimate(trigger, lists);
            }
        }

        /// <summary>
        /// Draws the grouped trigger tree. Rows are rebuilt from BuildTriggerListRows on every
        /// call, and only the visible window starting at _listScroll is drawn. Trigger rows are
        /// indented by depth, highlighted when selected, and coloured green when enabled and red
        /// when disabled. Header rows show [+] when their path is collapsed.
        /// </summary>
        private void DrawList(SpriteBatch spriteBatch, TriggerSetData data, Rectangle rect, TriggerEditorLists lists)
        {
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.5f);
            List<TriggerEditorListTree.Row> rows = BuildTriggerListRows(data, lists);
            int visible = GetVisibleRowCount(rect);
            // The clamped scroll is written back, so a list that shrank can't stay scrolled past
            // its end. For example, 25 rows with 10 visible gives maxScroll 15, showing rows 15 to
            // 24.
            int maxScroll = Math.Max(0, rows.Count - visible);
            _listScroll = Math.Clamp(_listScroll, 0, maxScroll);
            int start = _listScroll;
            int end = Math.Min(rows.Count, start + visible);
            for (int i = start; i < end; i++)
            {
                int row = i - start;
                TriggerEditorListTree.Row r = rows[i];
                int indent = r.Depth * ListIndentPixels;
                Rectangle rowRect = new(rect.X + 2 + indent, rect.Y + 2 + row * RowHeight, rect.Width - 4 - indent, RowHeight);
                if (r.Kind == TriggerEditorListTree.RowKind.Trigger)
                {
                    if (r.TriggerIndex == _selectedTriggerIndex)
                    {
                        spriteBatch.Draw(_pixel, rowRect, Color.DarkSlateGray);
                    }

                    TriggerData t = data.Triggers[r.TriggerIndex];
                    string label = ResolveTriggerDisplayName(t);
                    // While renaming, the edit buffer with a bar at the caret replaces the stored
                    // name. _triggerNameCaretPosition must lie within the buffer, or Insert
                    // throws.
                    if (_editingTriggerName && r.TriggerIndex == _renamingTriggerIndex)
                    {
                        label = _triggerNameEditText.Insert(_triggerNameCaretPosition, "|");
                    }
                    label = TruncateToWidth(label, rowRect.Width - 4);
                    Color labelColor = t.Enabled ? Color.LimeGreen : Color.Red;
                    DrawLabel(spriteBatch, rowRect, label, labelColor);
                }
                else
                {
                    // Headers without a path id are always shown expanded. SubGroupLabel rows get
                    // no marker and grey text, while the other headers are orange.
                    string prefix = !string.IsNullOrEmpty(r.PathId) && _listCollapsedPaths.Contains(r.PathId) ? "[+] " : "[-] ";
                    string display = r.Kind == TriggerEditorListTree.RowKind.SubGroupLabel ? r.Label : prefix + r.Label;
                    Color headerColor = r.Kind == TriggerEditorListTree.RowKind.SubGroupLabel ? Color.Gray : Color.Orange;
                    display = TruncateToWidth(display, rowRect.Width - 4);
                    DrawLabel(spriteBatch, rowRect, display, headerColor);
                }
            }
        }

        /// <summary>
        /// Shows at most six rows starting at scroll. scroll is used as given, so the caller must
        /// keep it between 0 and the item count. The selected row is highlighted only when it falls
        /// inside the window.
        /// </summary>
        private void DrawItemList<T>(SpriteBatch spriteBatch, List<T> items, Rectangle rect, int selectedIndex, int scroll, Func<T, string> formatter)
        {
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.5f);
            int start = scroll;
            int end = Math.Min(items.Count, start + 6);
            for (int i = start; i < end; i++)
            {
                int row = i - start;
                Rectangle rowRect = new(rect.X + 2, rect.Y + 2 + row * RowHeight, rect.Width - 4, RowHeight);
                if (i == selectedIndex)
                {
                    spriteBatch.Draw(_pixel, rowRect, Color.DarkSlateGray);
                }

                DrawLabel(spriteBatch, rowRect, formatter(items[i]));
            }
        }

        private void DrawLabel(SpriteBatch spriteBatch, Rectangle rect, string text)
        {
            DrawLabel(spriteBatch, rect, text, Color.White);
        }

        private void DrawLabel(SpriteBatch spriteBatch, Rectangle rect, string text, Color color)
        {
            DrawText(spriteBatch, text, new Vector2(rect.X + 2, rect.Y + 2), color);
        }

        /// <summary>
        /// Active buttons use the same fill as a selected row. The text is inset 4 px, slightly
        /// more than the 2 px used for labels.
        /// </summary>
        private void DrawButton(SpriteBatch spriteBatch, Rectangle rect, string text, bool active = false)
        {
            spriteBatch.Draw(_pixel, rect, active ? Color.DarkSlateGray : Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.6f);
            DrawText(spriteBatch, text, new Vector2(rect.X + 4, rect.Y + 2), Color.White);
        }

        private void DrawText(SpriteBatch spriteBatch, string text, Vector2 pos, Color color)
        {
            // Nothing is drawn when no bitmap font is loaded.
            if (_bitmapFont != null)
            {
                _bitmapFont.DrawString(spriteBatch, text, pos.X, pos.Y, color);
            }
        }

        /// <summary>
        /// Without a font, the width is estimated at 6 px per character, so ten characters measure
        /// 60 px.
        /// </summary>
        private float MeasureTextWidth(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }

            if (_bitmapFont != null)
            {
                return _bitmapFont.MeasureText(text).Width;
            }

            return text.Length * 6f;
        }
    }
}
