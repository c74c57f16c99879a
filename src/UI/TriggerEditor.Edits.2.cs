/*
 * Handles the trigger editor's stepwise edits, list drawing and preset recipes. Each Adjust or
 * Cycle method picks the selected event, condition or action by clamping an index, normalizes its
 * type, and routes to a per-type rule that either walks a list with CycleValue or steps a number
 * parsed from a string field. The Ensure methods add a default event, action or rect, so the panel
 * always has an element to edit. The recipe methods clear a trigger and rebuild it from the first
 * non-blank ids in the editor lists. The drawing and formatting helpers share _pixel, RowHeight
 * and DrawText to render the trigger list, item lists, buttons and dropdowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.Graphics;

namespace Selvador.UI
{
    public sealed partial class TriggerEditor
    {
        /// <summary>
        /// Calls NormalizeEvents, then adds a default action_entity event with an empty target if
        /// none exist. This keeps trigger.Events.Count - 1 at 0 or more; Math.Clamp throws when its
        /// maximum is below its minimum.
        /// </summary>
        private Data.TriggerEventData EnsureEvent(Data.TriggerData trigger)
        {
            trigger.NormalizeEvents();
            if (trigger.Events.Count == 0)
            {
                trigger.Events.Add(new Data.TriggerEventData
                {
                    TriggerEvent = "action_entity",
                    TargetEntityId = string.Empty
                });
            }

            // The clamped index is written back to the field, so a selection left over from a
            // larger trigger is repaired. For example, index 4 with two events becomes 1.
            _selectedEventIndex = Math.Clamp(_selectedEventIndex, 0, trigger.Events.Count - 1);
            return trigger.Events[_selectedEventIndex];
        }

        /// <summary>
        /// Works like EnsureEvent but for actions, with trigger_dialogue as the seeded type. It
        /// does not call NormalizeEvents, and it writes the clamped index back to
        /// _selectedActionIndex.
        /// </summary>
        private Data.TriggerActionData EnsureAction(Data.TriggerData trigger)
        {
            if (trigger.Actions.Count == 0)
            {
                trigger.Actions.Add(new Data.TriggerActionData { Type = "trigger_dialogue" });
            }
            _selectedActionIndex = Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1);
            return trigger.Actions[_selectedActionIndex];
        }

        /// <summary>
        /// Only a trigger with no rect gets a 32 by 32 box at the origin. Only in that case, and
        /// only when RoomId is negative, is the trigger also moved into currentRoomId. A trigger
        /// that already has a rect keeps its RoomId as it is.
        /// </summary>
        private static Data.RectData EnsureRect(Data.TriggerData trigger, int currentRoomId)
        {
            if (trigger.Rect == null)
            {
                trigger.Rect = new Data.RectData { X = 0, Y = 0, W = 32, H = 32 };
                if (trigger.RoomId < 0)
                {
                    trigger.RoomId = currentRoomId;
                }
            }
            return trigger.Rect;
        }

        /// <summary>
        /// Returns plain id strings for an event's target. Key and input events get KeyNames and
        /// InputActions, item events get ItemIds, and dialogue events get DialogueIds. Every other
        /// event, action_entity included, falls back to EntityIds. approach_entity builds a new id
        /// list from EntityOptions on each call.
        /// </summary>
        private static IReadOnlyList<string> GetTargetOptions(Data.TriggerEventData triggerEvent, TriggerEditorLists lists)
        {
            string normalized = Normalize(triggerEvent.TriggerEvent);
            if (normalized == "on_key_press")
            {
                return lists.KeyNames;
            }
            if (normalized == "on_input_action")
            {
                return lists.InputActions;
            }
            if (normalized == "approach_entity")
            {
                return lists.EntityOptions.Select(option => option.Id).ToList();
            }
            if (normalized == "player_gets_item" || normalized == "player_loses_item" || normalized == "player_has_item")
            {
                return lists.ItemIds;
            }
            if (normalized == "on_dialogue_start" || normalized == "on_dialogue_end")
            {
                return lists.DialogueIds;
            }
            return lists.EntityIds;
        }

        /// <summary>
        /// Steps only the Type field through ConditionTypes and leaves Value and EntityId as they
        /// were for the old type. The clamped index is used locally and is not stored back in
        /// _selectedConditionIndex.
        /// </summary>
        private void CycleConditionType(Data.TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Conditions.Count == 0)
            {
                return;
            }

            Data.TriggerConditionData condition = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
            string value = condition.Type;
            CycleValue(ref value, lists.ConditionTypes, delta);
            condition.Type = value;
        }

        /// <summary>
        /// For flag conditions this does not cycle. It starts text editing of the flag name, which
        /// is stored in EntityId, and switches off action flag editing so that only one flag-name
        /// editor is active. The caret is placed at the end of the text. If editing is already
        /// active, the call does nothing.
        /// </summary>
        private void AdjustConditionEntityId(Data.TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Conditions.Count == 0)
            {
                return;
            }

            Data.TriggerConditionData condition = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
            if (Normalize(condition.Type) == "flag")
            {
                if (!_editingConditionFlagName)
                {
                    _editingConditionFlagName = true;
                    _editingActionFlagName = false;
                    _flagNameEditText = condition.EntityId ?? string.Empty;
                    _flagNameCaretPosition = _flagNameEditText.Length;
                }
                return;
            }

            string value = condition.EntityId;
            // allowEmpty is true, so an empty EntityIds list clears EntityId instead of leaving a
            // stale id.
            CycleValue(ref value, lists.EntityIds, delta, true);
            condition.EntityId = value;
        }

        private void AdjustConditionValue(Data.TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Conditions.Count == 0)
            {
                return;
            }

            Data.TriggerConditionData condition = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
            string normalized = Normalize(condition.Type);
            if (normalized == "room_id" || normalized == "flag_set")
            {
                // room_id and flag_set hold integers, and a value that does not parse reads as 0.
                // Only room_id has a floor, at -1. For example, room_id "0" with delta -2 gives
                // -2, which is raised to -1.
                int value = ParseInt(condition.Value);
                value += delta;
                if (normalized == "room_id")
                {
                    value = Math.Max(-1, value);
                }
                condition.Value = value.ToString();
                return;
            }
            if (normalized == "flag")
            {
                // A missing or unparsable flag value counts as true, so the first toggle writes
                // "false". Lowercasing stores "true" or "false" instead of bool's "True" or
                // "False".
                bool current = condition.Value != null && bool.TryParse(condition.Value, out bool pVal) ? pVal : true;
                condition.Value = (!current).ToString().ToLowerInvariant();
                return;
            }
            if (normalized == "player_has_item" || normalized == "player_lacks_item")
            {
                string value = condition.Value;
                CycleValue(ref value, lists.ItemIds, delta);
                condition.Value = value;
                return;
            }
            if (normalized == "dialogue_id")
            {
                string value = condition.Value;
                CycleValue(ref value, lists.DialogueIds, delta);
                condition.Value = value;
                return;
            }
            if (normalized == "entity_id")
            {
                string value = condition.Value;
                CycleValue(ref value, lists.EntityIds, delta);
                condition.Value = value;
                return;
            }

            {
                // Any other type cycles Value through EntityIds. allowEmpty is not passed, so an
                // empty list leaves Value unchanged.
                string value = condition.Value;
                CycleValue(ref value, lists.EntityIds, delta);
                condition.Value = value;
            }
        }

        /// <summary>
        /// After the type changes, ApplyActionTypeDefaults fills or repairs the fields the new type
        /// reads. For example, set_inventory_max_slots gets "3" when its Value is blank.
        /// </summary>
        private void CycleActionType(Data.TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Actions.Count == 0)
            {
                return;
            }

            Data.TriggerActionData action = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
            string value = action.Type;
            CycleValue(ref value, lists.ActionTypes, delta);
            action.Type = value;
            ApplyActionTypeDefaults(action, lists);
        }

        /// <summary>
        /// Steps the field that names what the selected action works on, which is EntityId for most
        /// types and TileId for tiles. Each type uses its own source list. Flag actions open the
        /// name editor instead, and set_player_position has nothing to step.
        /// </summary>
        private void AdjustActionEntity(Data.TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Actions.Count == 0)
            {
                return;
            }

            Data.TriggerActionData action = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
            string normalized = Normalize(action.Type);
            if (normalized == "set_tile_attributes")
            {
                // The first call moves TileId onto a listed tile, so CycleValue steps from a known
                // position. The second call repairs the attribute changes for the newly chosen
                // tile. Both TileId and EntityId receive the new value so they name the same tile.
                EnsureSetTileAttributesDefaults(action, lists);
                List<string> modifiableTileIds = lists.ModifiableTileOptions
                    .Select(option => option.Id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
                string tileValue = action.TileId;
                CycleValue(ref tileValue, modifiableTileIds, delta, true);
                action.TileId = tileValue;
                action.EntityId = tileValue;
                EnsureSetTileAttributesDefaults(action, lists);
                return;
            }
            if (normalized == "set_entity_animation")
            {
                string value = action.EntityId;
                // The ids come from AnimatedEntityOptions through GetActionEntitySelectorOptions,
                // with blanks removed. The animation Value is checked again afterwards because the
                // valid animations depend on the entity.
                List<string> entityIds = GetActionEntitySelectorOptions(action, lists)
                    .Select(option => option.Id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
                CycleValue(ref value, entityIds, delta, true);
                action.EntityId = value;
                EnsureSetEntityAnimationValueIsValid(action, lists);
                return;
            }
            if (normalized == "set_player_position")
            {
                return;
            }
            if (normalized == "enable_trigger" || normalized == "disable_trigger")
            {
                string value = action.EntityId;
                // Triggers, dialogues and audio files pass allowEmpty, so an empty source list
                // clears EntityId. Item actions below do not, so with no items their EntityId is
                // kept.
                CycleValue(ref value, lists.TriggerIds, delta, true);
                action.EntityId = value;
                return;
            }
            if (normalized == "give_item" || normalized == "take_item" || normalized == "move_item" || normalized == "consume_item" || normalized == "spawn_item_fall")
            {
                string value = action.EntityId;
                CycleValue(ref value, lists.ItemIds, delta);
                action.EntityId = value;
                return;
            }
            if (normalized == "trigger_dialogue")
            {
                string value = action.EntityId;
                CycleValue(ref value, lists.DialogueIds, delta, true);
                action.EntityId = value;
                return;
            }
            // Opens flag-name editing on the action's EntityId. It also clears condition room-id
            // editing, which the condition path leaves alone.
            if (normalized == "set_flag" || normalized == "set flag" )
            {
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
            // For music and sound actions, EntityId holds an audio file name from AudioFiles.
            if (normalized == "play-music" || normalized == "stop-music" || normalized == "change-music-volume" || normalized == "play_sound")
            {
                string value = action.EntityId;
                CycleValue(ref value, lists.AudioFiles, delta, true);
                action.EntityId = value;
                return;
            }

            {
                // Types not matched above cycle EntityId through EntityIds and may become empty.
                string value = action.EntityId;
                CycleValue(ref value, lists.EntityIds, delta, true);
                action.EntityId = value;
            }
        }

        /// <summary>
        /// Steps the value field of the selected action: numbers move by delta or a scaled delta
        /// within per-type bounds, flags and visibility toggle, and id values cycle through their
        /// list. Types with no value return unchanged.
        /// </summary>
        private void AdjustActionValue(Data.TriggerData trigger, TriggerEditorLists lists, int delta)
        {
            if (trigger.Actions.Count == 0)
            {
                return;
            }

            Data.TriggerActionData action = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
            string normalized = Normalize(action.Type);
            if (normalized == "set_tile_attributes")
            {
                EnsureSetTileAttributesDefaults(action, lists);
                if (action.TileAttributeChanges.Count > 0)
                {
                    // The index is clamped only for this call. ParseFloat reads a non-number as 1,
                    // and "0.##" drops trailing zeros. For example, "1.5" with delta 1 gives
                    // "2.5", and a blank target with delta 1 gives "2".
                    int index = Math.Clamp(_selectedTileAttributeIndex, 0, action.TileAttributeChanges.Count - 1);
                    float current = ParseFloat(action.TileAttributeChanges[index].TargetValue);
                    action.TileAttributeChanges[index].TargetValue = (current + delta).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                }
                return;
            }
            if (normalized == "set_flag" || normalized == "set flag")
            {
                return;
            }
            if (normalized == "set_player_position")
            {
                return;
            }
            if (normalized == "trigger_dialogue")
            {
                // trigger_dialogue keeps its dialogue in DialogueId, not in Value.
                string value = action.DialogueId;
                CycleValue(ref value, lists.DialogueIds, delta);
                action.DialogueId = value;
                return;
            }
            if (normalized == "set_entity_animation")
            {
                string value = action.Value;
                // Cycles through the entity's own animations, or through every AnimationIds entry
                // when the entity has none listed. Blank ids are removed first.
                List<string> animationIds = GetActionValueSelectorOptions(action, lists)
                    .Select(option => option.Id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
                CycleValue(ref value, animationIds, delta, true);
                action.Value = value;
                return;
            }
            if (normalized == "show_presentation")
            {
                string value = action.Value;
                CycleValue(ref value, lists.PresentationIds, delta);
                action.Value = value;
                return;
            }
            if (normalized == "set_visibility")
            {
                // Any value other than "false" counts as visible, so blank or "true" toggles to
                // "false", and "false" toggles to "true".
                bool visible = !string.Equals(action.Value, "false", StringComparison.OrdinalIgnoreCase);
                action.Value = (!visible).ToString().ToLowerInvariant();
                return;
            }
            if (normalized == "play-music")
            {
                // play-music stores a non-negative integer index in Value.
                int index = ParseInt(action.Value);
                index = Math.Max(0, index + delta);
                action.Value = index.ToString();
                return;
            }
            if (normalized == "stop-music")
            {
                return;
            }
            if (normalized == "change-music-volume")
            {
                // Each step is 0.1, kept within 0 to 1 and written with two decimals. An
                // unparsable value reads as 1, so delta -1 gives "0.90".
                float vol = ParseFloat(action.Value);
                vol = Math.Clamp(vol + delta * 0.1f, 0f, 1f);
                action.Value = vol.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            if (normalized == "wait")
            {
                // wait holds milliseconds and moves 100 per step, floored at 0. For example, "250"
                // with delta -3 gives 0.
                int ms = ParseInt(action.Value);
                ms = Math.Max(0, ms + delta * 100);
                action.Value = ms.ToString();
                return;
            }
            if (normalized == "set_inventory_max_slots")
            {
                // A zero, negative or unparsable count starts from 3 before the step, and the
                // result stays between 1 and 20. For example, a blank Value with delta 1 gives
                // "4".
                int count = ParseInt(action.Value);
                if (count <= 0) count = 3;
                count = Math.Clamp(count + delta, 1, 20);
                action.Value = count.ToString();
                return;
            }
            if (normalized == "start_demo")
            {
                // Seconds move one per step and are written with one decimal. ParseFloat makes a
                // blank value start from 1, so blank with delta 1 gives "2.0".
                float seconds = ParseFloat(action.Value);
                seconds = Math.Max(0f, seconds + delta);
                action.Value = seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            if (normalized == "start_recording")
            {
                float seconds = ParseFloat(action.Value);
                seconds = Math.Max(0f, seconds + delta);
                action.Value = seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            if (normalized == "play_sound")
            {
                // Same 0.1-step volume rule as change-music-volume, stored in this action's Value.
                float vol = ParseFloat(action.Value);
                vol = Math.Clamp(vol + delta * 0.1f, 0f, 1f);
                action.Value = vol.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            // These types carry no value that the arrows can change.
            if (normalized == "roll_down_film_strip"
                || normalized == "roll_up_film_strip"
                || normalized == "loop"
                || normalized == "loop_start"
                || normalized == "stop_sequences"
                || normalized == "stop_demo"
                || normalized == "stop_presentation"
                || normalized == "next_presentation"
                || normalized == "stop_recording")
            {
                return;
            }
            if (normalized == "hurt_entity")
            {
                // hurt_entity damage is an integer floored at 0.
                int damage = ParseInt(action.Value);
                damage = Math.Max(0, damage + delta);
                action.Value = damage.ToString();
                return;
            }

            {
                // Types not matched above cycle Value through EntityIds and may become empty.
                string value = action.Value;
                CycleValue(ref value, lists.EntityIds, delta, true);
                action.Value = value;
            }
        }

        /// <summary>
        /// Finds current by a case-insensitive match and moves delta places. A value not in the
        /// list starts from -1 when stepping forward, so delta 1 gives the first item, and from 0
        /// when stepping backward, so delta -1 gives the last. Any index past the end goes to the
        /// first item and any negative index goes to the last; no remainder is taken. For example,
        /// delta 5 from index 0 in a three-item list lands on index 0. An empty or null list clears
        /// current only when allowEmpty is set.
        /// </summary>
        private static void CycleValue(ref string current, IReadOnlyList<string> list, int delta, bool allowEmpty = false)
        {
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
        /// Uses the current culture and returns 0 for null or non-numeric text.
        /// </summary>
        private static int ParseInt(string value)
        {
            return int.TryParse(value, out int parsed) ? parsed : 0;
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same everywhere. A failed parse
        /// returns 1, not 0, which is why blank volumes and durations step from 1.
        /// </summary>
        private static float ParseFloat(string value)
        {
            return float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed) ? parsed : 1f;
        }

        /// <summary>
        /// Reads the volume from DialogueId, moves it by delta within 0 to 1, and writes two
        /// decimals back to DialogueId. A blank DialogueId skips parsing and stays at 1.
        /// </summary>
        private static void AdjustMusicVolume(Data.TriggerActionData action, float delta)
        {
            float volume = 1f;
            if (!string.IsNullOrWhiteSpace(action.DialogueId) && !float.TryParse(action.DialogueId, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out volume))
            {
                // A failed TryParse sets volume to 0, so it is reset to 1 here.
                volume = 1f;
            }
            volume = Math.Clamp(volume + delta, 0f, 1f);
            action.DialogueId = volume.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null becomes empty, then the text is trimmed, lowercased with the invariant culture and
        /// has spaces turned into underscores. For example, " Set Flag " becomes "set_flag".
        /// Hyphens are kept, so "play-music" only matches in its hyphen form.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
        }

        /// <summary>
        /// Blank or null text is shown as "-", so a row is never drawn empty.
        /// </summary>
        private static string Label(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        /// <summary>
        /// Gives "type -&gt; target", or the bare type when there is no target.
        /// </summary>
        private static string FormatEventName(Data.TriggerEventData evt)
        {
            string type = evt.TriggerEvent;
            string target = evt.TargetEntityId;
            if (string.IsNullOrWhiteSpace(target))
            {
                return type;
            }
            return $"{type} -> {target}";
        }

        /// <summary>
        /// Flag conditions show the name from EntityId and the value from Value, giving for example
        /// "flag: door_open = true". Other types show Value, or EntityId when Value is blank, and
        /// the bare type when both are blank.
        /// </summary>
        private static string FormatConditionName(Data.TriggerConditionData cond)
        {
            string type = cond.Type;
            string value = cond.Value;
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

            if (string.IsNullOrWhiteSpace(value))
            {
                value = cond.EntityId;
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                return type;
            }
            return $"{type}: {value}";
        }

        /// <summary>
        /// Tile actions show the tile, the change count and DurationMs. For trigger_dialogue, type
        /// is compared unnormalized, so only that exact spelling shows its DialogueId. Other types
        /// show "target = value", then the target alone, then the value alone, then the bare type.
        /// </summary>
        private static string FormatActionName(Data.TriggerActionData action)
        {
            string type = action.Type;
            string target = action.EntityId;
            string value = action.Value;
            string dialogue = action.DialogueId;
            if (Normalize(type) == "set_tile_attributes")
            {
                string tileTarget = string.IsNullOrWhiteSpace(action.TileId) ? action.EntityId : action.TileId;
                // A null change list counts as 0 here.
                int changeCount = action.TileAttributeChanges?.Count ?? 0;
                if (!string.IsNullOrWhiteSpace(tileTarget))
                {
                    return $"{type}: {tileTarget} ({changeCount} attrs, {action.DurationMs}ms)";
                }

                return $"{type}: ({changeCount} attrs, {action.DurationMs}ms)";
            }
            if (type == "trigger_dialogue" && !string.IsNullOrWhiteSpace(dialogue))
            {
                return $"{type}: {dialogue}";
            }
            if (!string.IsNullOrWhiteSpace(target) && !string.IsNullOrWhiteSpace(value))
            {
                return $"{type}: {target} = {value}";
            }
            if (!string.IsNullOrWhiteSpace(target))
            {
                return $"{type}: {target}";
            }
            if (!string.IsNullOrWhiteSpace(value))
            {
                return $"{type}: {value}";
            }
            return type;
        }


        /// <summary>
        /// Maps the three recipe ids to menu text. Any other id, null included, shows "Recipe: -".
        /// </summary>
        private static string GetRecipeOptionLabel(string recipeId)
        {
            return recipeId switch
            {
                "recipe_use_item" => "Recipe: Use Item",
                "recipe_item_branch" => "Recipe: Item Branch",
                "recipe_move_anim" => "Recipe: Move+Anim",
                _ => "Recipe: -",
            };
        }

        /// <summary>
        /// Sits at a fixed offset from the panel's top-left corner, 110 pixels right and 28 down,
        /// and is 180 pixels wide and one row tall.
        /// </summary>
        private Rectangle GetRecipeDropdownButtonRect()
        {
            return new Rectangle(Bounds.X + 6 + 104, Bounds.Y + 6 + 22, 180, RowHeight);
        }

        /// <summary>
        /// Skips blank entries, so a list whose first entry is empty still yields a real id.
        /// Returns empty when every entry is blank or the list is empty.
        /// </summary>
        private static string FirstOrEmpty(IReadOnlyList<string> items)
        {
            return items.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        }

        /// <summary>
        /// Replaces every existing event, condition and action. The same itemId feeds the condition
        /// and the consume_item action, so the item that is consumed is the one that was checked.
        /// </summary>
        private static void ApplyRecipeUseItem(Data.TriggerData trigger, TriggerEditorLists lists)
        {
            trigger.NormalizeEvents();
            trigger.Events.Clear();
            trigger.Conditions.Clear();
            trigger.Actions.Clear();

            trigger.Events.Add(new Data.TriggerEventData
            {
                TriggerEvent = "action_entity",
                TargetEntityId = FirstOrEmpty(lists.EntityIds)
            });
            string itemId = FirstOrEmpty(lists.ItemIds);
            trigger.Conditions.Add(new Data.TriggerConditionData
            {
                Type = "player_has_item",
                Value = itemId
            });
            trigger.Actions.Add(new Data.TriggerActionData
            {
                Type = "trigger_dialogue",
                DialogueId = FirstOrEmpty(lists.DialogueIds)
            });
            trigger.Actions.Add(new Data.TriggerActionData
            {
                Type = "consume_item",
                EntityId = itemId
            });
        }

        /// <summary>
        /// Same setup as ApplyRecipeUseItem but without the consume_item action, so the item stays
        /// with the player.
        /// </summary>
        private static void ApplyRecipeConditionalDialogue(Data.TriggerData trigger, TriggerEditorLists lists)
        {
            trigger.NormalizeEvents();
            trigger.Events.Clear();
            trigger.Conditions.Clear();
            trigger.Actions.Clear();

            trigger.Events.Add(new Data.TriggerEventData
            {
                TriggerEvent = "action_entity",
                TargetEntityId = FirstOrEmpty(lists.EntityIds)
            });
            trigger.Conditions.Add(new Data.TriggerConditionData
            {
                Type = "player_has_item",
                Value = FirstOrEmpty(lists.ItemIds)
            });
            trigger.Actions.Add(new Data.TriggerActionData
            {
                Type = "trigger_dialogue",
                DialogueId = FirstOrEmpty(lists.DialogueIds)
            });
        }

        /// <summary>
        /// One entity is the event target, the animated entity and the moved entity. Its animation
        /// is the first non-blank id from GetEntityAnimationSelectorOptions, and the move goes to
        /// 100, 100 with RoomId -1.
        /// </summary>
        private static void ApplyRecipeMoveAndAnimate(Data.TriggerData trigger, TriggerEditorLists lists)
        {
            trigger.NormalizeEvents();
            trigger.Events.Clear();
            trigger.Conditions.Clear();
            trigger.Actions.Clear();
            string entityId = FirstOrEmpty(lists.EntityIds);
            trigger.Events.Add(new Data.TriggerEventData
            {
                TriggerEvent = "action_entity",
                TargetEntityId = entityId
            });
            trigger.Actions.Add(new Data.TriggerActionData
            {
                Type = "set_entity_animation",
                EntityId = entityId,
                Value = FirstOrEmpty(GetEntityAnimationSelectorOptions(lists, entityId).Select(option => option.Id).ToList())
            });
            trigger.Actions.Add(new Data.TriggerActionData
            {
                Type = "move_item",
                EntityId = entityId,
                X = 100f,
                Y = 100f,
                RoomId = -1
            });
        }
        /// <summary>
        /// Matches the ids case-sensitively against the same three names that GetRecipeOptionLabel
        /// uses. An unknown id leaves the trigger unchanged.
        /// </summary>
        private static void ApplyRecipeById(string recipeId, Data.TriggerData trigger, TriggerEditorLists lists)
        {
            if (recipeId == "recipe_use_item")
            {
                ApplyRecipeUseItem(trigger, lists);
                return;
            }
            if (recipeId == "recipe_item_branch")
            {
                ApplyRecipeConditionalDialogue(trigger, lists);
                return;
            }
            if (recipeId == "recipe_move_anim")
            {
                ApplyRecipeMoveAndAnimate(trigger, lists);
            }
        }

        /// <summary>
        /// Clamps _listScroll while drawing, so the last page stays full. For example, 20 triggers
        /// with 8 visible rows allow a scroll of at most 12. Enabled triggers are drawn green and
        /// disabled ones red.
        /// </summary>
        private void DrawList(SpriteBatch spriteBatch, List<Data.TriggerData> triggers, Rectangle rect)
        {
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.5f);
            int visibleRows = GetVisibleRowCount(rect);
            int maxScroll = Math.Max(0, triggers.Count - visibleRows);
            _listScroll = Math.Clamp(_listScroll, 0, maxScroll);
            int start = _listScroll;
            int end = Math.Min(triggers.Count, start + visibleRows);
            for (int i = start; i < end; i++)
            {
                int row = i - start;
                Rectangle row1 = new Rectangle(rect.X + 2, rect.Y + 2 + row * RowHeight, rect.Width - 4, RowHeight);
                if (i == _selectedTriggerIndex)
                {
                    spriteBatch.Draw(_pixel, row1, Color.DarkSlateGray);
                }
                Data.TriggerData trigger = triggers[i];
                string name = ResolveTriggerDisplayName(trigger);
                if (_editingTriggerName && i == _renamingTriggerIndex)
                {
                    // The trigger being renamed shows the text being typed, with "|" at the caret,
                    // in place of its stored name.
                    name = _triggerNameEditText.Insert(_triggerNameCaretPosition, "|");
                }
                Color color = trigger.Enabled ? Color.LimeGreen : Color.Red;
                DrawLabel(spriteBatch, row1, name, color);
            }
        }

        /// <summary>
        /// Always shows up to 6 rows starting at scroll, which is not clamped here. A scroll at or
        /// past the end draws no rows, and the caller must pass a value of 0 or more.
        /// </summary>
        private void DrawItemList<T>(SpriteBatch spriteBatch, List<T> items, Rectangle rect, int selectedIndex, int scroll, Func<T, string> formatter)
        {
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.5f);
            int visibleRows = 6;
            int start = scroll;
            int end = Math.Min(items.Count, start + visibleRows);
            for (int i = start; i < end; i++)
            {
                int row = i - start;
                Rectangle row1 = new Rectangle(rect.X + 2, rect.Y + 2 + row * RowHeight, rect.Width - 4, RowHeight);
                if (i == selectedIndex)
                {
                    spriteBatch.Draw(_pixel, row1, Color.DarkSlateGray);
                }
                DrawLabel(spriteBatch, row1, formatter(items[i]));
            }
        }

        private void DrawLabel(SpriteBatch spriteBatch, Rectangle rect, string text)
        {
            DrawLabel(spriteBatch, rect, text, Color.White);
        }

        /// <summary>
        /// Text is inset 2 pixels from the rect's top-left corner.
        /// </summary>
        private void DrawLabel(SpriteBatch spriteBatch, Rectangle rect, string text, Color color)
        {
            DrawText(spriteBatch, text, new Vector2(rect.X + 2, rect.Y + 2), color);
        }

        /// <summary>
        /// An active button uses a solid dark fill, and an inactive one uses translucent black.
        /// </summary>
        private void DrawButton(SpriteBatch spriteBatch, Rectangle rect, string text, bool active = false)
        {
            spriteBatch.Draw(_pixel, rect, active ? Color.DarkSlateGray : Color.Black * 0.6f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.6f);
            DrawText(spriteBatch, text, new Vector2(rect.X + 4, rect.Y + 2), Color.White);
        }

        /// <summary>
        /// Draws nothing when no bitmap font is loaded, so every label helper is silent in that
        /// case.
        /// </summary>
        private void DrawText(SpriteBatch spriteBatch, string text, Vector2 pos, Color color)
        {
            if (_bitmapFont != null)
            {
                _bitmapFont.DrawString(spriteBatch, text, pos.X, pos.Y, color, 0, 0, Color.Black, 0);
            }
        }

        /// <summary>
        /// The height is capped at eight rows to match the eight options drawn, and zero items give
        /// a zero height.
        /// </summary>
        private Rectangle GetTypeDropdownRect(Rectangle labelRect, int itemCount)
        {
            int width = Math.Max(200, labelRect.Width);
            int height = Math.Min(RowHeight * 8, itemCount * RowHeight);
            return new Rectangle(labelRect.X, labelRect.Bottom + 2, width, height);
        }

        /// <summary>
        /// Draws up to eight options from scroll and highlights the one equal to currentValue,
        /// ignoring case. Blank options show as "-".
        /// </summary>
        private void DrawTypeDropdown(
            SpriteBatch spriteBatch,
            Rectangle labelRect,
            IReadOnlyList<string> options,
            string currentValue,
            ref int scroll)
        {
            Rectangle rect = GetTypeDropdownRect(labelRect, options.Count);
            spriteBatch.Draw(_pixel, rect, Color.Black * 0.95f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.8f);

            int start = Math.Max(0, scroll);
            int end = Math.Min(options.Count, scroll + 8);
            for (int i = start; i < end; i++)
            {
                int row = i - start;
                Rectangle optionRect = new Rectangle(rect.X + 2, rect.Y + 2 + row * RowHeight, rect.Width - 4, RowHeight);
                string option = options[i];
                bool selected = string.Equals(option, currentValue, StringComparison.OrdinalIgnoreCase);
                if (selected)
                {
                    spriteBatch.Draw(_pixel, optionRect, Color.DarkBlue * 0.7f);
                }
                DrawText(spriteBatch, Label(option), new Vector2(optionRect.X + 4, optionRect.Y + 2), selected ? Color.Yellow : Color.White);
            }
        }

        /// <summary>
        /// The box is at least 260 pixels wide, and its height is between one row and eight rows,
        /// so an empty selector still shows a box.
        /// </summary>
        private static Rectangle GetSelectorDropdownRect(Rectangle labelRect, int itemCount)
        {
            int width = Math.Max(260, labelRect.Width);
            int height = Math.Max(RowHeight, Math.Min(RowHeight * 8, itemCount * RowHeight));
            return new Rectangle(labelRect.X, labelRect.Bottom + 2, width, height);
        }

        /// <summary>
        /// A linear scan, so when ids differ only in case the first matching option's label wins.
        /// </summary>
        private static string ResolveOptionLabel(IReadOnlyList<SelectorOption> options, string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return "-";
            }

            for (int i = 0; i < options.Count; i++)
            {
                if (string.Equals(options[i].Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return options[i].Label;
                }
            }

            return id;
        }

        /// <summary>
        /// Name is used first, then Id, and values that are only whitespace are skipped.
        /// </summary>
        private static string ResolveTriggerDisplayName(Data.TriggerData trigger)
        {
            if (!string.IsNullOrWhiteSpace(trigger.Name))
            {
                return trigger.Name;
            }
            if (!string.IsNullOrWhiteSpace(trigger.Id))
            {
                return trigger.Id;
            }
            return "(unnamed trigger)";
        }
        /// <summary>
        /// Unlike GetTargetOptions, key, input and dialogue events get an empty list here, and only
        /// entity and item events get options.
        /// </summary>
        private static IReadOnlyList<SelectorOption> GetTargetSelectorOptions(Data.TriggerEventData triggerEvent, TriggerEditorLists lists)
        {
            string normalized = Normalize(triggerEvent.TriggerEvent);
            if (normalized == "action_entity")
            {
                return lists.EntityOptions;
            }
            if (normalized == "approach_entity")
            {
                return lists.EntityOptions;
            }
            if (normalized == "player_gets_item" || normalized == "player_loses_item" || normalized == "player_has_item")
            {
                return lists.ItemOptions;
            }
            return Array.Empty<SelectorOption>();
        }

        /// <summary>
        /// True for the two item conditions, whose Value is picked from items.
        /// </summary>
        private static bool ConditionUsesItemDropdown(Data.TriggerConditionData cond)
        {
            string normalized = Normalize(cond.Type);
            return normalized == "player_has_item" || normalized == "player_lacks_item";
        }

        private static bool ActionUsesItemDropdown(Data.TriggerActionData act)
        {
            string normalized = Normalize(act.Type);
            return normalized == "give_item" || normalized == "take_item" || normalized == "move_item" || normalized == "consume_item" || normalized == "spawn_item_fall";
        }

        /// <summary>
        /// Covers set_tile_attributes as well, which is why GetActionEntitySelectorOptions checks
        /// the tile type before this test.
        /// </summary>
        private static bool ActionUsesEntityDropdown(Data.TriggerActionData act)
        {
            string normalized = Normalize(act.Type);
            return normalized == "set_entity_animation" || normalized == "set_tile_attributes";
        }

        private static bool ActionUsesTriggerDropdown(Data.TriggerActionData act)
        {
            string normalized = Normalize(act.Type);
            return normalized == "enable_trigger" || normalized == "disable_trigger";
        }

        /// <summary>
        /// Returns the same set as ActionUsesEntityDropdown, so tile actions also go through the
        /// animation-value check.
        /// </summary>
        private static bool ActionUsesAnimationValueDropdown(Data.TriggerActionData act)
        {
            string normalized = Normalize(act.Type);
            return normalized == "set_entity_animation" || normalized == "set_tile_attributes";
        }
    }
}
