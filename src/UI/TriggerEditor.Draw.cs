/*
 * Renders the trigger editor panel each frame from the shared trigger set and option lists. It
 * draws the backdrop, the title, the trigger list, and then the selected trigger's events,
 * conditions and actions. Each of those three sections has a six-row scrolling list plus detail
 * rows, and the labels and button glyphs in those rows depend on the selected item's normalized
 * type. Drawing also changes editor state: it clamps the selected trigger index, moves list scroll
 * offsets so the selection stays visible, normalizes events, fills tile-attribute defaults and
 * clamps the tile attribute index. Text fields being edited show their edit buffer with a "|"
 * caret in place of the stored value. Type dropdowns, selector dropdowns and the help window are
 * drawn last, so they appear over everything else.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Editor;
using Selvador.Graphics;

namespace Selvador.UI;

public sealed partial class TriggerEditor
{
    /// <summary>
    /// Draws in a fixed order: panel chrome and trigger list, then trigger details, then dropdowns,
    /// then help. If there is no trigger to show, it returns right after drawing the list.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, TriggerSetData data, TriggerEditorLists lists)
    {
        // The layout is rebuilt on every call, and every control rectangle below comes from this
        // single layout instance.
        var layout = BuildLayout();
        spriteBatch.Draw(_pixel, Bounds, Color.Black * 0.85f);
        DrawRectOutline(spriteBatch, Bounds, Color.White * 0.6f);
        string title = "Trigger Editor";
        // GetSelectedTrigger clamps _selectedTriggerIndex as a side effect, so the title and the
        // body drawn below use the same in-range index.
        var triggerForTitle = GetSelectedTrigger(data);
        if (triggerForTitle != null)
            title = "Trigger Editor - " + ResolveTriggerDisplayName(triggerForTitle);
        DrawLabel(spriteBatch, layout.TitleRect, title);

        DrawButton(spriteBatch, layout.AddTrigger, "Add", false);
        DrawButton(spriteBatch, layout.DuplicateTrigger, "Duplicate", false);
        DrawButton(spriteBatch, layout.DeleteTrigger, "Del", false);
        // The Recipe button's rectangle comes from GetRecipeDropdownButtonRect, not from the
        // layout. The recipe dropdown further down is anchored to that same rectangle.
        DrawButton(spriteBatch, GetRecipeDropdownButtonRect(), "Recipe", false);

        // The list is drawn before the null check, so it still appears when the trigger set is
        // empty.
        DrawList(spriteBatch, data, layout.ListRect, lists);

        // This second lookup returns the same trigger as the title lookup, because the index was
        // already clamped there.
        var trigger = GetSelectedTrigger(data);
        if (trigger == null)
        {
            DrawLabel(spriteBatch, layout.BodyRect, "No trigger selected.");
            return;
        }
        // Runs before any read of Events, so the counts, indexes and labels below all see the
        // normalized list.
        trigger.NormalizeEvents();

        // Shows a one-based position: index 0 with 3 events reads "Events (1 of 3)". This label
        // uses the raw field, while the item lookup below clamps it.
        string eventLabel = trigger.Events.Count > 0 ? $"Events ({_selectedEventIndex + 1} of {trigger.Events.Count})" : "Events (0)";
        DrawLabel(spriteBatch, layout.EventLabel, eventLabel);
        DrawButton(spriteBatch, layout.EventPrev, "<", false);
        DrawButton(spriteBatch, layout.EventNext, ">", false);
        DrawButton(spriteBatch, layout.EventAdd, "+", false);
        DrawButton(spriteBatch, layout.EventRemove, "-", false);
        if (trigger.Events.Count > 0)
        {
            // Keeps the selection inside a six-row window. With index 8 and scroll 0, 8 >= 6, so
            // scroll becomes 3 and rows 3 to 8 are shown. With index 1 and scroll 3, scroll drops
            // to 1.
            if (_selectedEventIndex < _eventListScroll) _eventListScroll = _selectedEventIndex;
            if (_selectedEventIndex >= _eventListScroll + 6) _eventListScroll = _selectedEventIndex - 6 + 1;
            DrawItemList(spriteBatch, trigger.Events, layout.EventListRect, _selectedEventIndex, _eventListScroll, FormatEventName);
            DrawButton(spriteBatch, layout.EventUp, "^", false);
            DrawButton(spriteBatch, layout.EventDown, "v", false);
            // Clamping keeps the lookup in range even if the stored index points past the end of
            // the list.
            var selectedEvent = trigger.Events[Math.Clamp(_selectedEventIndex, 0, trigger.Events.Count - 1)];
            DrawLabel(spriteBatch, layout.EventTypeLabel, "Type: " + Label(selectedEvent.TriggerEvent), Color.Orange);
            DrawButton(spriteBatch, layout.EventTypeHelp, "?", false);
            // For key-press events the target field holds a key, so the row is labelled Key
            // instead of Target.
            bool isKeyPress = Normalize(selectedEvent.TriggerEvent) == "on_key_press";
            string targetLabel = isKeyPress ? "Key" : "Target";
            // When the event type offers selector options, the preview shows the option's label
            // and both buttons show "v" to mark a dropdown. Otherwise the raw id is shown with "<"
            // and ">" stepping buttons.
            var selectorOptions = GetTargetSelectorOptions(selectedEvent, lists);
            string selectorPreview = selectorOptions.Count > 0
                ? ResolveOptionLabel(selectorOptions, selectedEvent.TargetEntityId)
                : Label(selectedEvent.TargetEntityId);
            DrawLabel(spriteBatch, layout.TargetLabel, targetLabel + ": " + selectorPreview);
            DrawButton(spriteBatch, layout.TargetPrev, selectorOptions.Count > 0 ? "v" : "<", false);
            DrawButton(spriteBatch, layout.TargetNext, selectorOptions.Count > 0 ? "v" : ">", false);
        }
        else
        {
            // An empty list with index -1 highlights no row, but the list frame and up/down
            // buttons are still drawn so the panel layout stays the same.
            DrawItemList(spriteBatch, new List<TriggerEventData>(), layout.EventListRect, -1, 0, FormatEventName);
            DrawButton(spriteBatch, layout.EventUp, "^", false);
            DrawButton(spriteBatch, layout.EventDown, "v", false);
            DrawLabel(spriteBatch, layout.EventTypeLabel, "Type: -", Color.Orange);
            DrawLabel(spriteBatch, layout.TargetLabel, "Target: -");
        }

        // The last argument highlights the toggle while the trigger is enabled.
        DrawButton(spriteBatch, layout.EnabledToggle, trigger.Enabled ? "Enabled" : "Disabled", trigger.Enabled);

        DrawLabel(spriteBatch, layout.RoomLabel, $"Room: {trigger.RoomId}");
        DrawButton(spriteBatch, layout.RoomMinus, "-", false);
        DrawButton(spriteBatch, layout.RoomPlus, "+", false);

        // A null Rect is shown as 0,0 32x32, the same as the default trigger's rect. This only
        // affects the display: trigger.Rect itself stays null.
        RectData rect = trigger.Rect ?? new RectData { X = 0, Y = 0, W = 32, H = 32 };
        DrawLabel(spriteBatch, layout.RectLabel, $"Rect {rect.X},{rect.Y} {rect.W}x{rect.H}");
        DrawButton(spriteBatch, layout.RectXMinus, "X-", false);
        DrawButton(spriteBatch, layout.RectXPlus, "X+", false);
        DrawButton(spriteBatch, layout.RectYMinus, "Y-", false);
        DrawButton(spriteBatch, layout.RectYPlus, "Y+", false);
        DrawButton(spriteBatch, layout.RectWMinus, "W-", false);
        DrawButton(spriteBatch, layout.RectWPlus, "W+", false);
        DrawButton(spriteBatch, layout.RectHMinus, "H-", false);
        DrawButton(spriteBatch, layout.RectHPlus, "H+", false);

        // Shown with one decimal place: 1.5 displays as "Timer: 1.5s" and 0 as "Timer: 0.0s".
        DrawLabel(spriteBatch, layout.TimerLabel, $"Timer: {trigger.TimerSeconds:0.0}s");
        DrawButton(spriteBatch, layout.TimerMinus, "-", false);
        DrawButton(spriteBatch, layout.TimerPlus, "+", false);

        string condLabel = trigger.Conditions.Count > 0 ? $"Conditions ({_selectedConditionIndex + 1} of {trigger.Conditions.Count})" : "Conditions (0)";
        DrawLabel(spriteBatch, layout.CondLabel, condLabel);
        DrawButton(spriteBatch, layout.CondPrev, "<", false);
        DrawButton(spriteBatch, layout.CondNext, ">", false);
        DrawButton(spriteBatch, layout.CondAdd, "+", false);
        DrawButton(spriteBatch, layout.CondRemove, "-", false);
        if (trigger.Conditions.Count > 0)
        {
            // Uses the same six-row window rule as the events list, with its own scroll field.
            if (_selectedConditionIndex < _conditionListScroll) _conditionListScroll = _selectedConditionIndex;
            if (_selectedConditionIndex >= _conditionListScroll + 6) _conditionListScroll = _selectedConditionIndex - 6 + 1;
            DrawItemList(spriteBatch, trigger.Conditions, layout.CondListRect, _selectedConditionIndex, _conditionListScroll, FormatConditionName);
            DrawButton(spriteBatch, layout.CondUp, "^", false);
            DrawButton(spriteBatch, layout.CondDown, "v", false);
            var selectedCond = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
            string normalizedConditionType = Normalize(selectedCond.Type);
            // For flag conditions the entity field holds the flag name and the value field holds
            // the expected value, so both rows are relabelled.
            string entityLabel = normalizedConditionType == "flag" ? "Name" : "Entity";
            DrawLabel(spriteBatch, layout.CondTypeLabel, "Type: " + Label(selectedCond.Type), Color.Orange);
            DrawButton(spriteBatch, layout.CondTypeHelp, "?", false);
            // While the flag name is being edited, the buffer is shown with a caret: "door" with
            // caret 2 displays as "do|or". The same _flagNameEditText buffer is also used for
            // action flag names.
            if (normalizedConditionType == "flag" && _editingConditionFlagName)
            {
                string editText = _flagNameEditText.Insert(_flagNameCaretPosition, "|");
                DrawLabel(spriteBatch, layout.CondEntityLabel, entityLabel + ": " + editText);
            }
            else
            {
                DrawLabel(spriteBatch, layout.CondEntityLabel, entityLabel + ": " + Label(selectedCond.EntityId));
            }
            // Flag conditions get an Edit button for free-text entry instead of stepping buttons.
            if (normalizedConditionType == "flag")
                DrawButton(spriteBatch, layout.CondEntityEdit, "Edit", false);
            else
            {
                DrawButton(spriteBatch, layout.CondEntityPrev, "<", false);
                DrawButton(spriteBatch, layout.CondEntityNext, ">", false);
            }
            string valueLabel = normalizedConditionType == "flag" ? "Expected" : "Value";
            string displayValue;
            // room_id values are entered as text, so while editing, the room edit buffer with its
            // caret replaces the stored value.
            if (normalizedConditionType == "room_id" && _editingConditionRoomId)
                displayValue = _roomIdEditText.Insert(_roomIdCaretPosition, "|");
            else if (normalizedConditionType == "room_id")
                displayValue = Label(selectedCond.Value);
            else if (ConditionUsesItemDropdown(selectedCond))
                displayValue = ResolveOptionLabel(lists.ItemOptions, selectedCond.Value);
            else
                displayValue = Label(selectedCond.Value);
            DrawLabel(spriteBatch, layout.CondValueLabel, valueLabel + ": " + displayValue);
            // room_id has no value buttons because its value is typed in, not stepped.
            if (normalizedConditionType != "room_id")
            {
                DrawButton(spriteBatch, layout.CondValuePrev, ConditionUsesItemDropdown(selectedCond) ? "v" : "<", false);
                DrawButton(spriteBatch, layout.CondValueNext, ConditionUsesItemDropdown(selectedCond) ? "v" : ">", false);
            }
        }
        else
        {
            // Placeholder rows keep the section's shape when there are no conditions.
            DrawItemList(spriteBatch, new List<TriggerConditionData>(), layout.CondListRect, -1, 0, FormatConditionName);
            DrawButton(spriteBatch, layout.CondUp, "^", false);
            DrawButton(spriteBatch, layout.CondDown, "v", false);
            DrawLabel(spriteBatch, layout.CondTypeLabel, "Type: -", Color.Orange);
            DrawLabel(spriteBatch, layout.CondEntityLabel, "Entity: -");
            DrawLabel(spriteBatch, layout.CondValueLabel, "Value: -");
        }

        string actLabel = trigger.Actions.Count > 0 ? $"Actions ({_selectedActionIndex + 1} of {trigger.Actions.Count})" : "Actions (0)";
        DrawLabel(spriteBatch, layout.ActLabel, actLabel);
        DrawButton(spriteBatch, layout.ActPrev, "<", false);
        DrawButton(spriteBatch, layout.ActNext, ">", false);
        DrawButton(spriteBatch, layout.ActAdd, "+", false);
        DrawButton(spriteBatch, layout.ActRemove, "-", false);
        if (trigger.Actions.Count > 0)
        {
            // Uses the same six-row window rule as the other lists, with the action scroll field.
            if (_selectedActionIndex < _actionListScroll) _actionListScroll = _selectedActionIndex;
            if (_selectedActionIndex >= _actionListScroll + 6) _actionListScroll = _selectedActionIndex - 6 + 1;
            DrawItemList(spriteBatch, trigger.Actions, layout.ActListRect, _selectedActionIndex, _actionListScroll, FormatActionName);
            DrawButton(spriteBatch, layout.ActUp, "^", false);
            DrawButton(spriteBatch, layout.ActDown, "v", false);
            var selectedAct = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
            // trigger_dialogue keeps its value in DialogueId rather than Value, so that field is
            // shown instead. play-music also reads DialogueId, but as its volume further down.
            string displayActionValue = Normalize(selectedAct.Type) == "trigger_dialogue" ? selectedAct.DialogueId : selectedAct.Value;
            string normalizedActionType = Normalize(selectedAct.Type);
            // "set flag" with a space is matched alongside set_flag. These literals must match
            // exactly what Normalize returns, including hyphens versus underscores.
            string entityFieldNameAct = normalizedActionType switch
            {
                "play-music" or "stop-music" or "change-music-volume" => "Music",
                "play_sound" => "Sound",
                "enable_trigger" or "disable_trigger" => "Trigger",
                "set_flag" or "set flag" => "Name",
                "trigger_dialogue" => "Dialogue",
                _ => "Entity"
            };
            // Picks the value row's caption per action type; any type not listed falls back to
            // "Value".
            string valueFieldNameAct = normalizedActionType switch
            {
                "set_entity_animation" => "Animation",
                "show_presentation" => "Presentation",
                "play-music" => "Loops",
                "change-music-volume" => "Volume",
                "play_sound" => "Volume",
                "start_demo" => "Duration s",
                "start_recording" => "Seconds",
                "set_visibility" => "Visible",
                "wait" => "Wait ms",
                "set_inventory_max_slots" => "Slots",
                _ => "Value"
            };
            DrawLabel(spriteBatch, layout.ActTypeLabel, "Type: " + Label(selectedAct.Type), Color.Orange);
            DrawButton(spriteBatch, layout.ActTypeHelp, "?", false);
            // set_tile_attributes reuses the generic action rows for other purposes. The entity
            // row is the tile, the value row is the attribute, the volume row is the change count,
            // and the position row shows target value and duration. The X, Y and room buttons
            // become V, A and T controls.
            if (normalizedActionType == "set_tile_attributes")
            {
                // Defaults are ensured before TileAttributeChanges is read, so the count and
                // indexing below work on the prepared list.
                EnsureSetTileAttributesDefaults(selectedAct, lists);
                int tileChangeCount = selectedAct.TileAttributeChanges.Count;
                // Clamps the attribute index and writes it back. With 2 changes and index 5 it
                // becomes 1; with no changes it becomes 0.
                int selectedChangeIndex = tileChangeCount == 0
                    ? 0
                    : Math.Clamp(_selectedTileAttributeIndex, 0, tileChangeCount - 1);
                _selectedTileAttributeIndex = selectedChangeIndex;

                // TileId is preferred; EntityId is used only when TileId is null or whitespace.
                string selectedTileId = string.IsNullOrWhiteSpace(selectedAct.TileId)
                    ? selectedAct.EntityId
                    : selectedAct.TileId;
                string tileLabel = ResolveOptionLabel(lists.ModifiableTileOptions, selectedTileId);
                DrawLabel(spriteBatch, layout.ActEntityLabel, "Tile: " + tileLabel);
                DrawButton(spriteBatch, layout.ActEntityPrev, "v", false);
                DrawButton(spriteBatch, layout.ActEntityNext, "v", false);

                string attributePath = tileChangeCount > 0
                    ? selectedAct.TileAttributeChanges[selectedChangeIndex].AttributePath
                    : string.Empty;
                var attributeOptions = GetActionValueSelectorOptions(selectedAct, lists);
                string attributeLabel = ResolveOptionLabel(attributeOptions, attributePath);
                // Math.Max(1, …) makes an empty change list display "(1/1)" rather than "(1/0)".
                DrawLabel(spriteBatch, layout.ActValueLabel, $"Attribute ({selectedChangeIndex + 1}/{Math.Max(1, tileChangeCount)}): {Label(attributeLabel)}");
                DrawButton(spriteBatch, layout.ActValuePrev, "v", false);
                DrawButton(spriteBatch, layout.ActValueNext, "v", false);

                // When there are no changes, the target shows "0".
                string targetValue = tileChangeCount > 0
                    ? selectedAct.TileAttributeChanges[selectedChangeIndex].TargetValue
                    : "0";
                // The volume row's "-" and "+" buttons are reused here to remove and add attribute
                // changes, and the row shows the count.
                DrawLabel(spriteBatch, layout.ActVolumeLabel, $"Attributes: {tileChangeCount}");
                DrawButton(spriteBatch, layout.ActVolumePrev, "-", false);
                DrawButton(spriteBatch, layout.ActVolumeNext, "+", false);
                DrawLabel(spriteBatch, layout.ActPosLabel, $"Target: {Label(targetValue)} | Time: {selectedAct.DurationMs}ms");
                DrawButton(spriteBatch, layout.ActXMinus, "V-", false);
                DrawButton(spriteBatch, layout.ActXPlus, "V+", false);
                DrawButton(spriteBatch, layout.ActYMinus, "A-", false);
                DrawButton(spriteBatch, layout.ActYPlus, "A+", false);
                DrawButton(spriteBatch, layout.ActRoomMinus, "T-", false);
                DrawButton(spriteBatch, layout.ActRoomPlus, "T+", false);
            }
            else if (normalizedActionType == "set_player_position")
            {
                // set_player_position shows three text fields. Only the field named by
                // _editingPlayerPosField shows the shared _playerPosEditText buffer with its
                // caret; the others show stored values. X and Y use F0, so 12.6 shows as "13".
                string roomText = (_editingPlayerPosField == PlayerPosField.Room)
                    ? _playerPosEditText.Insert(_playerPosCaretPosition, "|")
                    : selectedAct.RoomId.ToString();
                DrawEditableField(spriteBatch, layout.ActEntityLabel, "Room: " + roomText, _editingPlayerPosField == PlayerPosField.Room);
                string xText = (_editingPlayerPosField == PlayerPosField.X)
                    ? _playerPosEditText.Insert(_playerPosCaretPosition, "|")
                    : selectedAct.X.ToString("F0");
                DrawEditableField(spriteBatch, layout.ActValueLabel, "X: " + xText, _editingPlayerPosField == PlayerPosField.X);
                string yText = (_editingPlayerPosField == PlayerPosField.Y)
                    ? _playerPosEditText.Insert(_playerPosCaretPosition, "|")
                    : selectedAct.Y.ToString("F0");
                DrawEditableField(spriteBatch, layout.ActPosLabel, "Y: " + yText, _editingPlayerPosField == PlayerPosField.Y);
            }
            else if (normalizedActionType == "set_inventory_max_slots")
            {
                // A parsed slot count of zero or below is displayed as 3. Value itself is left
                // unchanged.
                int slots = ParseInt(selectedAct.Value);
                if (slots <= 0) slots = 3;
                DrawLabel(spriteBatch, layout.ActValueLabel, $"Slots: {slots}");
                DrawButton(spriteBatch, layout.ActValuePrev, "-", false);
                DrawButton(spriteBatch, layout.ActValueNext, "+", false);
            }
            else
            {
                // While an action flag name is being edited, the shared flag-name buffer and caret
                // replace the stored name.
                if ((normalizedActionType == "set_flag" || normalizedActionType == "set flag") && _editingActionFlagName) {
                    string editText = _flagNameEditText.Insert(_flagNameCaretPosition, "|");
                    DrawLabel(spriteBatch, layout.ActEntityLabel, entityFieldNameAct + ": " + editText);
                } else {
                    // The entity label's option list is chosen by the first dropdown check that
                    // matches: animated entity, then item, then trigger. Otherwise the raw id is
                    // shown.
                    string resolvedEntity = Label(selectedAct.EntityId);
                    if (ActionUsesEntityDropdown(selectedAct))
                        resolvedEntity = ResolveOptionLabel(lists.AnimatedEntityOptions, selectedAct.EntityId);
                    else if (ActionUsesItemDropdown(selectedAct))
                        resolvedEntity = ResolveOptionLabel(lists.ItemOptions, selectedAct.EntityId);
                    else if (ActionUsesTriggerDropdown(selectedAct))
                        resolvedEntity = ResolveOptionLabel(lists.TriggerOptions, selectedAct.EntityId);
                    DrawLabel(spriteBatch, layout.ActEntityLabel, entityFieldNameAct + ": " + resolvedEntity);
                }
                if (normalizedActionType == "set_flag" || normalizedActionType == "set flag") {
                    DrawButton(spriteBatch, layout.ActEntityEdit, "Edit", false);
                } else {
                    // "v" on both buttons marks the entity as picked from a dropdown; "<" and ">"
                    // mark stepping.
                    bool enableDropdownForEntity = ActionUsesEntityDropdown(selectedAct) || ActionUsesItemDropdown(selectedAct) || ActionUsesTriggerDropdown(selectedAct);
                    DrawButton(spriteBatch, layout.ActEntityPrev, enableDropdownForEntity ? "v" : "<", false);
                    DrawButton(spriteBatch, layout.ActEntityNext, enableDropdownForEntity ? "v" : ">", false);
                }
                // Starts from displayActionValue, which is already DialogueId for dialogue
                // actions.
                string effectiveActValue = displayActionValue;
                if ((normalizedActionType == "set_flag" || normalizedActionType == "set flag") && _editingActionFlagValue) {
                    effectiveActValue = _flagValueEditText.Insert(_flagValueCaretPosition, "|");
                } else if (Normalize(selectedAct.Type) == "set_entity_animation") {
                    // For animations, the stored value is shown as its label from the value
                    // selector options.
                    effectiveActValue = ResolveOptionLabel(GetActionValueSelectorOptions(selectedAct, lists), displayActionValue);
                }
                bool isSetFlagOrLegacy = (normalizedActionType == "set_flag" || normalizedActionType == "set flag");
                // The value field is highlighted only while a set-flag value is being edited.
                DrawEditableField(spriteBatch, layout.ActValueLabel, valueFieldNameAct + ": " + Label(effectiveActValue), isSetFlagOrLegacy && _editingActionFlagValue);
                // Set-flag values are typed in, so no stepping or dropdown buttons are drawn for
                // them.
                if (normalizedActionType != "set_flag" && normalizedActionType != "set flag") {
                    bool enableDropdownForValue = Normalize(selectedAct.Type) == "set_entity_animation";
                    DrawButton(spriteBatch, layout.ActValuePrev, enableDropdownForValue ? "v" : "<", false);
                    DrawButton(spriteBatch, layout.ActValueNext, enableDropdownForValue ? "v" : ">", false);
                }
                if (normalizedActionType == "play-music")
                {
                    // play-music keeps its volume in DialogueId, parsed with the invariant
                    // culture. A blank or unparsable value displays as 1.00, and "0.5" displays as
                    // "Volume: 0.50".
                    float musicVolume = 1f;
                    if (!string.IsNullOrWhiteSpace(selectedAct.DialogueId) &&
                        float.TryParse(selectedAct.DialogueId, NumberStyles.Float, CultureInfo.InvariantCulture, out float storedVolume))
                        musicVolume = storedVolume;
                    DrawLabel(spriteBatch, layout.ActVolumeLabel, $"Volume: {musicVolume:F2}");
                    DrawButton(spriteBatch, layout.ActVolumePrev, "<", false);
                    DrawButton(spriteBatch, layout.ActVolumeNext, ">", false);
                }
                if (normalizedActionType == "change-music-volume")
                {
                    DrawLabel(spriteBatch, layout.ActPosLabel, $"Pos {selectedAct.X},{selectedAct.Y} Room {selectedAct.RoomId}");
                    DrawButton(spriteBatch, layout.ActXMinus, "X-", false);
                    DrawButton(spriteBatch, layout.ActXPlus, "X+", false);
                    DrawButton(spriteBatch, layout.ActYMinus, "Y-", false);
                    DrawButton(spriteBatch, layout.ActYPlus, "Y+", false);
                    DrawButton(spriteBatch, layout.ActRoomMinus, "R-", false);
                    DrawButton(spriteBatch, layout.ActRoomPlus, "R+", false);
                }
                else
                {
                    DrawLabel(spriteBatch, layout.ActPosLabel, $"Pos {selectedAct.X},{selectedAct.Y} Room {selectedAct.RoomId}");
                    DrawButton(spriteBatch, layout.ActXMinus, "X-", false);
                    DrawButton(spriteBatch, layout.ActXPlus, "X+", false);
                    DrawButton(spriteBatch, layout.ActYMinus, "Y-", false);
                    DrawButton(spriteBatch, layout.ActYPlus, "Y+", false);
                    DrawButton(spriteBatch, layout.ActRoomMinus, "R-", false);
                    DrawButton(spriteBatch, layout.ActRoomPlus, "R+", false);
                }
            }
        }
        else
        {
            // Placeholder rows keep the actions section's shape when there are none.
            DrawItemList(spriteBatch, new List<TriggerActionData>(), layout.ActListRect, -1, 0, FormatActionName);
            DrawButton(spriteBatch, layout.ActUp, "^", false);
            DrawButton(spriteBatch, layout.ActDown, "v", false);
            DrawLabel(spriteBatch, layout.ActTypeLabel, "Type: -", Color.Orange);
            DrawLabel(spriteBatch, layout.ActEntityLabel, "Entity: -");
            DrawLabel(spriteBatch, layout.ActValueLabel, "Value: -");
        }

        // Type dropdowns drawn last so they appear on top of all other controls.
        if (trigger != null)
        {
            // Type dropdowns are drawn after every other control. All three share
            // _typeDropdownScroll, passed by ref so DrawTypeDropdown can update it.
            if (trigger.Events.Count > 0 && _eventTypeDropdownOpen)
            {
                var selectedEvent = trigger.Events[Math.Clamp(_selectedEventIndex, 0, trigger.Events.Count - 1)];
                DrawTypeDropdown(spriteBatch, layout.EventTypeLabel, lists.Events, selectedEvent.TriggerEvent, ref _typeDropdownScroll);
            }
            if (trigger.Conditions.Count > 0 && _condTypeDropdownOpen)
            {
                var selectedCond = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
                DrawTypeDropdown(spriteBatch, layout.CondTypeLabel, lists.ConditionTypes, selectedCond.Type, ref _typeDropdownScroll);
            }
            if (trigger.Actions.Count > 0 && _actTypeDropdownOpen)
            {
                var selectedAct = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
                DrawTypeDropdown(spriteBatch, layout.ActTypeLabel, lists.ActionTypes, selectedAct.Type, ref _typeDropdownScroll);
            }
            // _selectorDropdownOpen holds a single enum value, so at most one selector dropdown is
            // drawn. Recipe options are rebuilt every frame from RecipeOptionIds, and an empty
            // selected id is passed for them.
            if (_selectorDropdownOpen == SelectorDropdownKind.Recipe)
            {
                var recipeOptions = RecipeOptionIds.Select(id => new SelectorOption(id, GetRecipeOptionLabel(id))).ToList();
                DrawSelectorDropdown(spriteBatch, GetRecipeDropdownButtonRect(), recipeOptions, string.Empty, ref _selectorDropdownScroll);
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.EventTarget && trigger.Events.Count > 0)
            {
                var selectedEvent = trigger.Events[Math.Clamp(_selectedEventIndex, 0, trigger.Events.Count - 1)];
                var options = GetTargetSelectorOptions(selectedEvent, lists);
                DrawSelectorDropdown(spriteBatch, layout.TargetLabel, options, selectedEvent.TargetEntityId, ref _selectorDropdownScroll);
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.ConditionValue && trigger.Conditions.Count > 0)
            {
                var selectedCond = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
                // The condition value dropdown always lists ItemOptions, which matches the
                // item-based label shown in the value row.
                DrawSelectorDropdown(spriteBatch, layout.CondValueLabel, lists.ItemOptions, selectedCond.Value, ref _selectorDropdownScroll);
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.ActionEntity && trigger.Actions.Count > 0)
            {
                var selectedAct = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
                // The options come from GetActionEntitySelectorOptions, and the current EntityId
                // is passed as the selected value.
                var options = GetActionEntitySelectorOptions(selectedAct, lists);
                DrawSelectorDropdown(spriteBatch, layout.ActEntityLabel, options, selectedAct.EntityId, ref _selectorDropdownScroll);
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.ActionValue && trigger.Actions.Count > 0)
            {
                var selectedAct = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
                var options = GetActionValueSelectorOptions(selectedAct, lists);
                DrawSelectorDropdown(spriteBatch, layout.ActValueLabel, options, selectedAct.Value, ref _selectorDropdownScroll);
            }
        }

        // Help is drawn last, above the dropdowns. It needs an entry for the current category in
        // _helpTexts and a non-null text.
        if (_helpWindowOpen && _helpTexts.TryGetValue(_helpWindowCategory, out var helpText) && helpText != null)
            DrawHelpWindow(spriteBatch, helpText);
    }

    /// <summary>
    /// Centers an 800-wide window within Bounds. With a font and help text, the height is the
    /// measured wrapped text height plus 44 px, capped at 600, so a measured height of 200 gives
    /// 244. Otherwise the window is a fixed 800x500.
    /// </summary>
    private Rectangle GetHelpWindowRect()
    {
        if (_helpWindowOpen && _helpTexts.TryGetValue(_helpWindowCategory, out var helpText) && _bitmapFont != null)
        {
            const int width = 800;
            // 24 px is reserved on each side, leaving 752 px for wrapping; 16 is passed as the
            // line height.
            int textW = width - 24 - 24;
            var (_, totalH, _) = _bitmapFont.MeasureText(helpText, textW, 16);
            int height = Math.Min(600, totalH + 24 + 20);
            // Centering offsets by half the spare space: Bounds at X 0 with width 1000 gives x =
            // 100.
            int x = Bounds.X + (Bounds.Width - width) / 2;
            int y = Bounds.Y + (Bounds.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }
        int w = 800;
        int h = 500;
        int cx = Bounds.X + (Bounds.Width - w) / 2;
        int cy = Bounds.Y + (Bounds.Height - h) / 2;
        return new Rectangle(cx, cy, w, h);
    }

    private void DrawHelpWindow(SpriteBatch spriteBatch, string text)
    {
        // Uses the same rectangle computation as GetHelpWindowRect, so the window's size matches
        // the text measured there.
        var rect = GetHelpWindowRect();
        // Text starts ListIndentPixels in from the window's top-left corner.
        int pad = ListIndentPixels;
        int textW = rect.Width - 24 - 24;
        spriteBatch.Draw(_pixel, rect, Color.Black * 0.98f);
        DrawRectOutline(spriteBatch, rect, Color.White * 0.9f);
        // The close button is 20 px wide, sits 24 px in from the right edge and 2 px below the
        // top, and is one row tall.
        var closeHelp = new Rectangle(rect.Right - 24, rect.Y + 2, 20, RowHeight);
        DrawButton(spriteBatch, closeHelp, "X", false);
        if (_bitmapFont != null)
        {
            // The bitmap font wraps the text to textW with 16 px lines and a black shadow colour.
            _bitmapFont.DrawString(spriteBatch, FitHelpTextToHeight(text, textW, rect.Height - pad * 2), rect.X + pad, rect.Y + pad, Color.White, textW, 16, Color.Black, 0);
        }
        else
        {
            // Without the bitmap font, the text is split only on '\n' and not wrapped. Drawing
            // stops before any 16 px line that would pass the bottom padding.
            int lineY = rect.Y + pad;
            foreach (var lineStr in text.Split('\n'))
            {
                if (lineY + 16 > rect.Bottom - pad) break;
                DrawText(spriteBatch, lineStr, new Vector2(rect.X + pad, lineY), Color.White);
                lineY += 16;
            }
        }
    }

    private string FitHelpTextToHeight(string text, int maxWidth, int maxHeight)
    {
        while (text.Length > 0)
        {
            var (_, height, _) = _bitmapFont!.MeasureText(text, maxWidth, 16);
            if (height <= maxHeight) break;
            int cut = text.TrimEnd().LastIndexOfAny(new[] { ' ', '\n' });
            text = cut > 0 ? text.Substring(0, cut) : string.Empty;
        }
        return text;
    }

    /// <summary>
    /// Returns null for an empty set without touching the index. Otherwise it clamps the stored
    /// index into range, writes it back and returns that trigger: index 5 with 3 triggers becomes
    /// 2.
    /// </summary>
    private TriggerData? GetSelectedTrigger(TriggerSetData data)
    {
        if (data.Triggers.Count == 0)
            return null;
        if (_selectedTriggerIndex < 0)
            _selectedTriggerIndex = 0;
        if (_selectedTriggerIndex >= data.Triggers.Count)
            _selectedTriggerIndex = data.Triggers.Count - 1;
        return data.Triggers[_selectedTriggerIndex];
    }

    /// <summary>
    /// Builds a new trigger with a generated id, RoomId -1, a 32x32 rect at the origin, no timer,
    /// enabled, and one action_entity event with an empty target, so its event list starts with one
    /// entry.
    /// </summary>
    private static TriggerData CreateDefaultTrigger(TriggerSetData data)
    {
        string id = GenerateTriggerId(data.Triggers);
        return new TriggerData
        {
            Id = id,
            RoomId = -1,
            Rect = new RectData { X = 0, Y = 0, W = 32, H = 32 },
            TimerSeconds = 0f,
            Enabled = true,
            Events = { new TriggerEventData { TriggerEvent = "action_entity", TargetEntityId = string.Empty } }
        };
    }
}
