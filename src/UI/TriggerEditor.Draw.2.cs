/*
 * Draws the trigger editor panel. Each frame it fills the background, then draws the trigger
 * buttons, the trigger list and the selected trigger's events, enabled toggle, room, rect, timer,
 * conditions and actions, all placed by the same BuildLayout rectangles that HandleClick
 * hit-tests. The action rows change their labels and buttons with the action type. Any open
 * dropdown is drawn after the body and the help window last, so each sits on top of what came
 * before. Drawing also writes editor state: it clamps the selected trigger and tile-attribute
 * indexes and moves the event, condition and action list scroll offsets so the selected item stays
 * visible. Helper methods size the help window, trim its text to fit, and create new triggers with
 * a free id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.Graphics;

namespace Selvador.UI;

public sealed partial class TriggerEditor
{
    /// <summary>
    /// Draw is not read-only. GetSelectedTrigger clamps _selectedTriggerIndex, the three list
    /// scrolls are adjusted, and _selectedTileAttributeIndex is clamped. The dropdown scroll fields
    /// are also passed by ref to the dropdown drawers, and HandleDropdownClick later maps a press
    /// to a row from those same fields.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, TriggerSetData data, TriggerEditorLists lists)
    {
        // Built once per frame. A control drawn at a rectangle not taken from this layout would
        // not match what HandleClick tests.
        Layout layout = BuildLayout();
        // A black fill at 85% opacity, so the game view behind the panel stays faintly visible.
        spriteBatch.Draw(_pixel, Bounds, Color.Black * 0.85f);
        DrawRectOutline(spriteBatch, Bounds, Color.White * 0.6f);
        DrawLabel(spriteBatch, layout.TitleRect, "Trigger Editor");
        DrawButton(spriteBatch, layout.AddTrigger, "Add", false);
        DrawButton(spriteBatch, layout.DeleteTrigger, "Del", false);
        // This rectangle is the button HandleClick tests to open the Recipe selector, and also the
        // anchor of that selector's dropdown further down.
        DrawButton(spriteBatch, GetRecipeDropdownButtonRect(), "Recipe", false);
        DrawList(spriteBatch, data.Triggers, layout.ListRect);

        // GetSelectedTrigger returns null only when there are no triggers. Otherwise it clamps the
        // stored index into range before returning the trigger.
        TriggerData trigger = GetSelectedTrigger(data);
        if (trigger == null)
        {
            DrawLabel(spriteBatch, layout.BodyRect, "No trigger selected.");
            return;
        }

        // Called before the counts are read, just as HandleBodyClick does, so the labels and the
        // click handling work on the same event list.
        trigger.NormalizeEvents();
        // The position is shown one-based. Selected index 0 of 3 events reads "Events (1 of 3)".
        string eventsLabel = trigger.Events.Count > 0
            ? $"Events ({_selectedEventIndex + 1} of {trigger.Events.Count})"
            : "Events (0)";
        DrawLabel(spriteBatch, layout.EventLabel, eventsLabel);
        DrawButton(spriteBatch, layout.EventPrev, "<", false);
        DrawButton(spriteBatch, layout.EventNext, ">", false);
        DrawButton(spriteBatch, layout.EventAdd, "+", false);
        DrawButton(spriteBatch, layout.EventRemove, "-", false);

        if (trigger.Events.Count > 0)
        {
            // The list shows a six-row window. If the selection is above the window, the window
            // moves up to start at it. If it is at or below the window's end, the window moves so
            // the selection is the last row. Example: selection 8 with scroll 0 gives 8 >= 6, so
            // scroll becomes 3 and rows 3 to 8 are shown.
            if (_selectedEventIndex < _eventListScroll) _eventListScroll = _selectedEventIndex;
            if (_selectedEventIndex >= _eventListScroll + 6) _eventListScroll = _selectedEventIndex - 6 + 1;
            DrawItemList(spriteBatch, trigger.Events, layout.EventListRect, _selectedEventIndex, _eventListScroll, FormatEventName);
            DrawButton(spriteBatch, layout.EventUp, "^", false);
            DrawButton(spriteBatch, layout.EventDown, "v", false);

            // Clamped here because the stored index may be outside the list.
            TriggerEventData currentEvent = trigger.Events[Math.Clamp(_selectedEventIndex, 0, trigger.Events.Count - 1)];
            DrawLabel(spriteBatch, layout.EventTypeLabel, "Type: " + Label(currentEvent.TriggerEvent), Color.Orange);
            DrawButton(spriteBatch, layout.EventTypeHelp, "?", false);

            // Key-press events use the target row for a key, so only the row's label changes.
            string eventTargetLabel = Normalize(currentEvent.TriggerEvent) == "on_key_press" ? "Key" : "Target";
            IReadOnlyList<SelectorOption> targetOptions = GetTargetSelectorOptions(currentEvent, lists);
            // With selector options the stored id is shown through its option label. Without
            // options the raw id is shown through Label.
            string resolvedTargetLabel = targetOptions.Count > 0 ? ResolveOptionLabel(targetOptions, currentEvent.TargetEntityId) : Label(currentEvent.TargetEntityId);
            DrawLabel(spriteBatch, layout.TargetLabel, eventTargetLabel + ": " + resolvedTargetLabel);
            // "v" marks buttons that open the EventTarget dropdown in HandleBodyClick. "<" and ">"
            // mark buttons that step through the id list.
            DrawButton(spriteBatch, layout.TargetPrev, targetOptions.Count > 0 ? "v" : "<", false);
            DrawButton(spriteBatch, layout.TargetNext, targetOptions.Count > 0 ? "v" : ">", false);
        }
        else
        {
            // An empty list with selection -1, so no row is highlighted.
            DrawItemList(spriteBatch, new List<TriggerEventData>(), layout.EventListRect, -1, 0, FormatEventName);
            DrawButton(spriteBatch, layout.EventUp, "^", false);
            DrawButton(spriteBatch, layout.EventDown, "v", false);
            DrawLabel(spriteBatch, layout.EventTypeLabel, "Type: -", Color.Orange);
            DrawLabel(spriteBatch, layout.TargetLabel, "Target: -");
        }

        DrawButton(spriteBatch, layout.EnabledToggle, trigger.Enabled ? "Enabled" : "Disabled", trigger.Enabled);
        DrawLabel(spriteBatch, layout.RoomLabel, $"Room: {trigger.RoomId}");
        DrawButton(spriteBatch, layout.RoomMinus, "-", false);
        DrawButton(spriteBatch, layout.RoomPlus, "+", false);

        // This fallback rect is display-only and is never stored. A rect is written only when
        // HandleBodyClick's EnsureRect runs on the first X, Y, W or H press.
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

        // One decimal place, enough for the 0.5-second steps the timer buttons make.
        DrawLabel(spriteBatch, layout.TimerLabel, $"Timer: {trigger.TimerSeconds:0.0}s");
        DrawButton(spriteBatch, layout.TimerMinus, "-", false);
        DrawButton(spriteBatch, layout.TimerPlus, "+", false);

        string condLabel = trigger.Conditions.Count > 0
            ? $"Conditions ({_selectedConditionIndex + 1} of {trigger.Conditions.Count})"
            : "Conditions (0)";
        DrawLabel(spriteBatch, layout.CondLabel, condLabel);
        DrawButton(spriteBatch, layout.CondPrev, "<", false);
        DrawButton(spriteBatch, layout.CondNext, ">", false);
        DrawButton(spriteBatch, layout.CondAdd, "+", false);
        DrawButton(spriteBatch, layout.CondRemove, "-", false);
        if (trigger.Conditions.Count > 0)
        {
            // The same six-row window as for events. Example: selection 6 with scroll 0 gives
            // scroll 1.
            if (_selectedConditionIndex < _conditionListScroll) _conditionListScroll = _selectedConditionIndex;
            if (_selectedConditionIndex >= _conditionListScroll + 6) _conditionListScroll = _selectedConditionIndex - 6 + 1;
            DrawItemList(spriteBatch, trigger.Conditions, layout.CondListRect, _selectedConditionIndex, _conditionListScroll, FormatConditionName);
            DrawButton(spriteBatch, layout.CondUp, "^", false);
            DrawButton(spriteBatch, layout.CondDown, "v", false);
            TriggerConditionData currentCondition = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
            string currentConditionType = Normalize(currentCondition.Type);
            // For flag conditions the entity row holds a flag name, so it is labelled "Name".
            string conditionEntityLabel = currentConditionType == "flag" ? "Name" : "Entity";
            DrawLabel(spriteBatch, layout.CondTypeLabel, "Type: " + Label(currentCondition.Type), Color.Orange);
            DrawButton(spriteBatch, layout.CondTypeHelp, "?", false);
            
            // While the flag name is being edited, the row shows the edit buffer with "|" at the
            // caret instead of the stored id. For "door" with the caret at 2 it shows "do|or".
            if (currentConditionType == "flag" && _editingConditionFlagName)
            {
                string editText = _flagNameEditText.Insert(_flagNameCaretPosition, "|");
                DrawLabel(spriteBatch, layout.CondEntityLabel, conditionEntityLabel + ": " + editText);
            }
            else
            {
                DrawLabel(spriteBatch, layout.CondEntityLabel, conditionEntityLabel + ": " + Label(currentCondition.EntityId));
            }
            
            // Flag conditions get an Edit button and other types get step buttons. This matches
            // the two branches in HandleBodyClick that test CondEntityEdit or CondEntityPrev and
            // CondEntityNext.
            if (currentConditionType == "flag")
            {
                DrawButton(spriteBatch, layout.CondEntityEdit, "Edit", false);
            }
            else
            {
                DrawButton(spriteBatch, layout.CondEntityPrev, "<", false);
                DrawButton(spriteBatch, layout.CondEntityNext, ">", false);
            }

            string conditionValueLabel = currentConditionType == "flag" ? "Expected" : "Value";
            string conditionValueText;
            // Room-id conditions show the typed buffer while editing. Otherwise they show the
            // stored value.
            if (currentConditionType == "room_id" && _editingConditionRoomId)
            {
                conditionValueText = _roomIdEditText.Insert(_roomIdCaretPosition, "|");
            }
            else if (currentConditionType == "room_id")
            {
                conditionValueText = Label(currentCondition.Value);
            }
            else if (ConditionUsesItemDropdown(currentCondition))
            {
                conditionValueText = ResolveOptionLabel(lists.ItemOptions, currentCondition.Value);
            }
            else
            {
                conditionValueText = Label(currentCondition.Value);
            }
            DrawLabel(spriteBatch, layout.CondValueLabel, conditionValueLabel + ": " + conditionValueText);
            // Room-id conditions get no step buttons, because HandleBodyClick starts a text edit
            // on a press on the value label instead.
            if (currentConditionType != "room_id")
            {
                DrawButton(spriteBatch, layout.CondValuePrev, ConditionUsesItemDropdown(currentCondition) ? "v" : "<", false);
                DrawButton(spriteBatch, layout.CondValueNext, ConditionUsesItemDropdown(currentCondition) ? "v" : ">", false);
            }
        }
        else
        {
            DrawItemList(spriteBatch, new List<TriggerConditionData>(), layout.CondListRect, -1, 0, FormatConditionName);
            DrawButton(spriteBatch, layout.CondUp, "^", false);
            DrawButton(spriteBatch, layout.CondDown, "v", false);
            DrawLabel(spriteBatch, layout.CondTypeLabel, "Type: -", Color.Orange);
            DrawLabel(spriteBatch, layout.CondEntityLabel, "Entity: -");
            DrawLabel(spriteBatch, layout.CondValueLabel, "Value: -");
        }

        string actLabel = trigger.Actions.Count > 0
            ? $"Actions ({_selectedActionIndex + 1} of {trigger.Actions.Count})"
            : "Actions (0)";
        DrawLabel(spriteBatch, layout.ActLabel, actLabel);
        DrawButton(spriteBatch, layout.ActPrev, "<", false);
        DrawButton(spriteBatch, layout.ActNext, ">", false);
        DrawButton(spriteBatch, layout.ActAdd, "+", false);
        DrawButton(spriteBatch, layout.ActRemove, "-", false);
        if (trigger.Actions.Count > 0)
        {
            if (_selectedActionIndex < _actionListScroll) _actionListScroll = _selectedActionIndex;
            if (_selectedActionIndex >= _actionListScroll + 6) _actionListScroll = _selectedActionIndex - 6 + 1;
            DrawItemList(spriteBatch, trigger.Actions, layout.ActListRect, _selectedActionIndex, _actionListScroll, FormatActionName);
            DrawButton(spriteBatch, layout.ActUp, "^", false);
            DrawButton(spriteBatch, layout.ActDown, "v", false);
            TriggerActionData currentAction = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
            string currentActionType = Normalize(currentAction.Type);
            // Dialogue actions keep their chosen id in DialogueId, so the value row shows that
            // field instead of Value.
            string actionValueText = currentActionType == "trigger_dialogue"
                ? currentAction.DialogueId
                : currentAction.Value;
            // The entity row's label depends on the action type. "set_flag" and "set flag" are
            // both matched, as they are in HandleActionFieldClick.
            string entityLabelPrefix = currentActionType switch
            {
                "play_sound" => "Sound",
                "play-music" or "stop-music" => "Music",
                "change-music-volume" => "Music",
                "enable_trigger" or "disable_trigger" => "Trigger",
                "set_flag" or "set flag"   => "Name",
                "trigger_dialogue" => "Dialogue",
                _ => "Entity"
            };
            // Types not listed here fall back to "Value".
            string actionValueLabelPrefix = currentActionType switch
            {
                "play_sound" => "Volume",
                "play-music" => "Loops",
                "wait" => "Wait ms",
                "change-music-volume" => "Volume",
                "set_entity_animation" => "Animation",
                "set_visibility" => "Visible",
                "start_recording" => "Seconds",
                "start_demo" => "Duration s",
                "show_presentation" => "Presentation",
                "set_inventory_max_slots" => "Slots",
                _ => "Value"
            };
            DrawLabel(spriteBatch, layout.ActTypeLabel, "Type: " + Label(currentAction.Type), Color.Orange);
            DrawButton(spriteBatch, layout.ActTypeHelp, "?", false);
            // For this type the entity, value, volume and position rows are reused for tile,
            // attribute, change count and target/time.
            if (currentActionType == "set_tile_attributes")
            {
                // Applies defaults before the change list is read.
                EnsureSetTileAttributesDefaults(currentAction, lists);
                int changeCount = currentAction.TileAttributeChanges.Count;
                // The clamped index is written back, so HandleActionFieldClick's A-/A+ buttons and
                // the ActionValue dropdown address an existing change. With 2 changes and a stored
                // index of 5 it becomes 1. With no changes it becomes 0.
                int changeIndex = changeCount == 0 ? 0 : Math.Clamp(_selectedTileAttributeIndex, 0, changeCount - 1);
                _selectedTileAttributeIndex = changeIndex;
                // A blank TileId falls back to EntityId. The ActionEntity dropdown writes both
                // fields for this type.
                string tileTargetValue = string.IsNullOrWhiteSpace(currentAction.TileId)
                    ? currentAction.EntityId
                    : currentAction.TileId;
                string resolvedTileTarget = ResolveOptionLabel(lists.ModifiableTileOptions, tileTargetValue);
                DrawLabel(spriteBatch, layout.ActEntityLabel, "Tile: " + resolvedTileTarget);
                DrawButton(spriteBatch, layout.ActEntityPrev, "v", false);
                DrawButton(spriteBatch, layout.ActEntityNext, "v", false);

                string attributePath = changeCount > 0
                    ? currentAction.TileAttributeChanges[changeIndex].AttributePath
                    : string.Empty;
                string attributeLabel = ResolveOptionLabel(GetActionValueSelectorOptions(currentAction, lists), attributePath);
                // Reads "Attribute (2/3): ..." for the second of three changes. Math.Max keeps an
                // empty list shown as "(1/1)" rather than "(1/0)".
                DrawLabel(spriteBatch, layout.ActValueLabel, $"Attribute ({changeIndex + 1}/{Math.Max(1, changeCount)}): {Label(attributeLabel)}");
                DrawButton(spriteBatch, layout.ActValuePrev, "v", false);
                DrawButton(spriteBatch, layout.ActValueNext, "v", false);

                // When there are no changes, "0" is shown as the target.
                string targetValue = changeCount > 0
                    ? currentAction.TileAttributeChanges[changeIndex].TargetValue
                    : "0";
                DrawLabel(spriteBatch, layout.ActVolumeLabel, $"Attributes: {changeCount}");
                DrawButton(spriteBatch, layout.ActVolumePrev, "-", false);
                DrawButton(spriteBatch, layout.ActVolumeNext, "+", false);

                // V-/V+ call AdjustActionValue, A-/A+ step the selected change, and T-/T+ change
                // DurationMs in 100 ms steps in HandleActionFieldClick.
                DrawLabel(spriteBatch, layout.ActPosLabel, $"Target: {Label(targetValue)} | Time: {currentAction.DurationMs}ms");
                DrawButton(spriteBatch, layout.ActXMinus, "V-", false);
                DrawButton(spriteBatch, layout.ActXPlus, "V+", false);
                DrawButton(spriteBatch, layout.ActYMinus, "A-", false);
                DrawButton(spriteBatch, layout.ActYPlus, "A+", false);
                DrawButton(spriteBatch, layout.ActRoomMinus, "T-", false);
                DrawButton(spriteBatch, layout.ActRoomPlus, "T+", false);
            }
            else if (currentActionType == "set_player_position")
            {
                // Room ID
                string roomText = _editingPlayerPosField == PlayerPosField.Room
                    ? _playerPosEditText.Insert(_playerPosCaretPosition, "|")
                    : $"{currentAction.RoomId}";
                // A press on this row starts the Room edit through StartPlayerPosEdit. The buffer
                // with its caret is shown only for the field being edited, and that field alone is
                // drawn highlighted.
                DrawEditableField(spriteBatch, layout.ActEntityLabel, "Room: " + roomText, _editingPlayerPosField == PlayerPosField.Room);

                // X
                string xText = _editingPlayerPosField == PlayerPosField.X
                    ? _playerPosEditText.Insert(_playerPosCaretPosition, "|")
                    : $"{currentAction.X:F0}";
                DrawEditableField(spriteBatch, layout.ActValueLabel, "X: " + xText, _editingPlayerPosField == PlayerPosField.X);

                // Y
                string yText = _editingPlayerPosField == PlayerPosField.Y
                    ? _playerPosEditText.Insert(_playerPosCaretPosition, "|")
                    : $"{currentAction.Y:F0}";
                DrawEditableField(spriteBatch, layout.ActPosLabel, "Y: " + yText, _editingPlayerPosField == PlayerPosField.Y);
            }
            else if (currentActionType == "set_inventory_max_slots")
            {
                // A slot count of zero or below is shown as 3.
                int slots = ParseInt(currentAction.Value);
                if (slots <= 0) slots = 3;
                DrawLabel(spriteBatch, layout.ActValueLabel, $"Slots: {slots}");
                DrawButton(spriteBatch, layout.ActValuePrev, "-", false);
                DrawButton(spriteBatch, layout.ActValueNext, "+", false);
            }
            else
            {
                string actionEntityLabel;
                // While the flag name is being edited, the entity row shows the buffer with its
                // caret.
                if ((currentActionType == "set_flag" || currentActionType == "set flag") && _editingActionFlagName)
                {
                    actionEntityLabel = _flagNameEditText.Insert(_flagNameCaretPosition, "|");
                }
                else
                {
                    actionEntityLabel = Label(currentAction.EntityId);
                    // Dropdown-backed actions show the option label from their own list: animated
                    // entities, items or triggers. These are tested in that order and the first
                    // match wins.
                    if (ActionUsesEntityDropdown(currentAction))
                    {
                        actionEntityLabel = ResolveOptionLabel(lists.AnimatedEntityOptions, currentAction.EntityId);
                    }
                    else if (ActionUsesItemDropdown(currentAction))
                    {
                        actionEntityLabel = ResolveOptionLabel(lists.ItemOptions, currentAction.EntityId);
                    }
                    else if (ActionUsesTriggerDropdown(currentAction))
                    {
                        actionEntityLabel = ResolveOptionLabel(lists.TriggerOptions, currentAction.EntityId);
                    }
                }
                DrawLabel(spriteBatch, layout.ActEntityLabel, entityLabelPrefix + ": " + actionEntityLabel);
                if (currentActionType == "set_flag" || currentActionType == "set flag")
                {
                    DrawButton(spriteBatch, layout.ActEntityEdit, "Edit", false);
                }
                else
                {
                    // This is the same test HandleActionFieldClick uses to open the ActionEntity
                    // selector instead of stepping, so the "v" marks match what a press does.
                    bool useDropdownNav = ActionUsesEntityDropdown(currentAction) || ActionUsesItemDropdown(currentAction) || ActionUsesTriggerDropdown(currentAction);
                    DrawButton(spriteBatch, layout.ActEntityPrev, useDropdownNav ? "v" : "<", false);
                    DrawButton(spriteBatch, layout.ActEntityNext, useDropdownNav ? "v" : ">", false);
                }
                
                string valueDisplayText = actionValueText;
                if ((currentActionType == "set_flag" || currentActionType == "set flag") && _editingActionFlagValue)
                {
                    valueDisplayText = _flagValueEditText.Insert(_flagValueCaretPosition, "|");
                }
                else if (Normalize(currentAction.Type) == "set_entity_animation")
                {
                    valueDisplayText = ResolveOptionLabel(GetActionValueSelectorOptions(currentAction, lists), actionValueText);
                }
                // The value row is highlighted only while a flag value is being typed.
                bool isEditingFlagValue = (currentActionType == "set_flag" || currentActionType == "set flag") && _editingActionFlagValue;
                DrawEditableField(spriteBatch, layout.ActValueLabel, actionValueLabelPrefix + ": " + Label(valueDisplayText), isEditingFlagValue);
                // Flag values are typed directly into the field, so no step buttons are drawn.
                if (currentActionType != "set_flag" && currentActionType != "set flag")
                {
                    bool useAnimNav = Normalize(currentAction.Type) == "set_entity_animation";
                    DrawButton(spriteBatch, layout.ActValuePrev, useAnimNav ? "v" : "<", false);
                    DrawButton(spriteBatch, layout.ActValueNext, useAnimNav ? "v" : ">", false);
                }
                
                // Show volume for play-music
                if (currentActionType == "play-music")
                {
                    // The play-music volume is stored in DialogueId as an invariant-culture
                    // number. A blank or unparsable value is shown as 1.00, and "0.5" shows as
                    // 0.50.
                    float volume = 1.0f;
                    if (!string.IsNullOrWhiteSpace(currentAction.DialogueId))
                    {
                        if (float.TryParse(currentAction.DialogueId, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedVolume))
                        {
                            volume = parsedVolume;
                        }
                    }
                    DrawLabel(spriteBatch, layout.ActVolumeLabel, $"Volume: {volume:F2}");
                    DrawButton(spriteBatch, layout.ActVolumePrev, "<", false);
                    DrawButton(spriteBatch, layout.ActVolumeNext, ">", false);
                }
                
                // Both branches draw the same position row and buttons. X-/X+, Y-/Y+ and R-/R+ map
                // to X, Y and a RoomId floored at -1 in HandleActionFieldClick.
                if (currentActionType == "change-music-volume")
                {
                    DrawLabel(spriteBatch, layout.ActPosLabel, $"Pos {currentAction.X},{currentAction.Y} Room {currentAction.RoomId}");
                    DrawButton(spriteBatch, layout.ActXMinus, "X-", false);
                    DrawButton(spriteBatch, layout.ActXPlus, "X+", false);
                    DrawButton(spriteBatch, layout.ActYMinus, "Y-", false);
                    DrawButton(spriteBatch, layout.ActYPlus, "Y+", false);
                    DrawButton(spriteBatch, layout.ActRoomMinus, "R-", false);
                    DrawButton(spriteBatch, layout.ActRoomPlus, "R+", false);
                }
                else
                {
                    DrawLabel(spriteBatch, layout.ActPosLabel, $"Pos {currentAction.X},{currentAction.Y} Room {currentAction.RoomId}");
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
            DrawItemList(spriteBatch, new List<TriggerActionData>(), layout.ActListRect, -1, 0, FormatActionName);
            DrawButton(spriteBatch, layout.ActUp, "^", false);
            DrawButton(spriteBatch, layout.ActDown, "v", false);
            DrawLabel(spriteBatch, layout.ActTypeLabel, "Type: -", Color.Orange);
            DrawLabel(spriteBatch, layout.ActEntityLabel, "Entity: -");
            DrawLabel(spriteBatch, layout.ActValueLabel, "Value: -");
        }

        if (trigger != null)
        {
            // Dropdowns are drawn after the whole body so they cover the rows beneath them. The
            // three type dropdowns share _typeDropdownScroll, which CloseDropdowns resets to 0.
            if (trigger.Events.Count > 0 && _eventTypeDropdownOpen)
            {
                TriggerEventData currentEvent = trigger.Events[Math.Clamp(_selectedEventIndex, 0, trigger.Events.Count - 1)];
                DrawTypeDropdown(spriteBatch, layout.EventTypeLabel, lists.Events, currentEvent.TriggerEvent, ref _typeDropdownScroll);
            }

            if (trigger.Conditions.Count > 0 && _condTypeDropdownOpen)
            {
                TriggerConditionData currentCondition = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
                DrawTypeDropdown(spriteBatch, layout.CondTypeLabel, lists.ConditionTypes, currentCondition.Type, ref _typeDropdownScroll);
            }

            if (trigger.Actions.Count > 0 && _actTypeDropdownOpen)
            {
                TriggerActionData currentAction = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
                DrawTypeDropdown(spriteBatch, layout.ActTypeLabel, lists.ActionTypes, currentAction.Type, ref _typeDropdownScroll);
            }

            // _selectorDropdownOpen holds a single kind, so at most one selector dropdown is
            // drawn. Its scroll is shared in the same way through _selectorDropdownScroll.
            if (_selectorDropdownOpen == SelectorDropdownKind.Recipe)
            {
                List<SelectorOption> options = RecipeOptionIds
                    .Select(id => new SelectorOption(id, GetRecipeOptionLabel(id)))
                    .ToList();
                // Passed an empty current id.
                DrawSelectorDropdown(spriteBatch, GetRecipeDropdownButtonRect(), options, string.Empty, ref _selectorDropdownScroll);
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.EventTarget && trigger.Events.Count > 0)
            {
                TriggerEventData currentEvent = trigger.Events[Math.Clamp(_selectedEventIndex, 0, trigger.Events.Count - 1)];
                IReadOnlyList<SelectorOption> options = GetTargetSelectorOptions(currentEvent, lists);
                DrawSelectorDropdown(spriteBatch, layout.TargetLabel, options, currentEvent.TargetEntityId, ref _selectorDropdownScroll);
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.ConditionValue && trigger.Conditions.Count > 0)
            {
                TriggerConditionData currentCondition = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
                DrawSelectorDropdown(spriteBatch, layout.CondValueLabel, lists.ItemOptions, currentCondition.Value, ref _selectorDropdownScroll);
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.ActionEntity && trigger.Actions.Count > 0)
            {
                TriggerActionData currentAction = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
                IReadOnlyList<SelectorOption> options = GetActionEntitySelectorOptions(currentAction, lists);
                DrawSelectorDropdown(spriteBatch, layout.ActEntityLabel, options, currentAction.EntityId, ref _selectorDropdownScroll);
            }
            else if (_selectorDropdownOpen == SelectorDropdownKind.ActionValue && trigger.Actions.Count > 0)
            {
                TriggerActionData currentAction = trigger.Actions[Math.Clamp(_selectedActionIndex, 0, trigger.Actions.Count - 1)];
                IReadOnlyList<SelectorOption> options = GetActionValueSelectorOptions(currentAction, lists);
                DrawSelectorDropdown(spriteBatch, layout.ActValueLabel, options, currentAction.Value, ref _selectorDropdownScroll);
            }
        }

        // Draw help window overlay (always last, on top of everything)
        if (_helpWindowOpen && _helpTexts.TryGetValue(_helpWindowCategory, out string helpTextToDraw) && helpTextToDraw != null)
        {
            // Skipped when the category has no text entry, although _helpWindowOpen stays set.
            DrawHelpWindow(spriteBatch, helpTextToDraw);
        }
    }

    /// <summary>
    /// The window is 800 wide and centred in Bounds. Its height is the measured text height plus 24
    /// for the title and 20 for the close button, capped at 600. Without an open window, a text
    /// entry for the category or a font, it is a fixed 800 by 500. HandleClick uses this rectangle
    /// to catch presses, so it must be computed the same way as when drawn.
    /// </summary>
    private Rectangle GetHelpWindowRect()
    {
        if (_helpWindowOpen && _helpTexts.TryGetValue(_helpWindowCategory, out string helpText) && _bitmapFont != null)
        {
            int helpWindowW = 800;
            int padding = 12;
            int titleHeight = 24;
            int closeButtonSize = 20;
            // Twice the padding is taken from each side: 800 - 48 gives 752 pixels of text width.
            int textInnerW = helpWindowW - padding * 2 - padding * 2;
            var (_, totalHeight, _) = _bitmapFont.MeasureText(helpText, textInnerW, 16);
            // Text that measures 300 pixels tall gives 300 + 24 + 20 = 344. Text 700 tall is
            // capped at 600.
            int helpWindowH = Math.Min(600, totalHeight + titleHeight + closeButtonSize);
            int helpWindowX = Bounds.X + (Bounds.Width - helpWindowW) / 2;
            int helpWindowY = Bounds.Y + (Bounds.Height - helpWindowH) / 2;
            return new Rectangle(helpWindowX, helpWindowY, helpWindowW, helpWindowH);
        }
        int fallbackW = 800;
        int fallbackH = 500;
        int fallbackX = Bounds.X + (Bounds.Width - fallbackW) / 2;
        int fallbackY = Bounds.Y + (Bounds.Height - fallbackH) / 2;
        return new Rectangle(fallbackX, fallbackY, fallbackW, fallbackH);
    }

    private void DrawHelpWindow(SpriteBatch spriteBatch, string text)
    {
        // This is the whole window rectangle, not only its title.
        Rectangle titleRect = GetHelpWindowRect();
        int padding = 12;
        int closeButtonSize = 20;
        int textInnerW = titleRect.Width - padding * 2 - padding * 2;

        // Draw background for help window
        spriteBatch.Draw(_pixel, titleRect, Color.Black * 0.98f);
        DrawRectOutline(spriteBatch, titleRect, Color.White * 0.9f);

        // Draw close X button in top right
        Rectangle closeButtonRect = new Rectangle(
            titleRect.Right - closeButtonSize - 4,
            titleRect.Y + 2,
            closeButtonSize,
            RowHeight);
        // This matches the close rectangle HandleClick tests: Right - 24, Y + 2, 20 wide and
        // RowHeight tall.
        DrawButton(spriteBatch, closeButtonRect, "X", false);

        if (_bitmapFont != null)
        {
            // The text is first cut to the window height minus top and bottom padding, so long
            // help never draws past the border.
            _bitmapFont.DrawString(
                spriteBatch,
                FitHelpTextToHeight(text, textInnerW, titleRect.Height - padding * 2),
                titleRect.X + padding,
                titleRect.Y + padding,
                Color.White,
                textInnerW,
                16,
                Color.Black,
                0);
            return;
        }

        // Without a bitmap font, lines are split only on newlines, with no wrapping, and drawn 16
        // pixels apart.
        string[] lines = text.Split('\n');
        int y = titleRect.Y + padding;
        
        foreach (string line in lines)
        {
            // Stops before a line would cross the bottom padding. For a window of height 500 at Y
            // 0, lines start at 12, 28, and so on, and the last fits at 472, giving 29 lines.
            if (y + 16 > titleRect.Bottom - padding) break;
            DrawText(spriteBatch, line, new Vector2(titleRect.X + padding, y), Color.White);
            y += 16;
        }
    }

    /// <summary>
    /// Removes the last word, together with the space or newline before it, until the measured
    /// height fits. Trailing whitespace is trimmed only for the search; since TrimEnd removes only
    /// trailing characters, the cut index is still valid in the untrimmed text. Each pass shortens
    /// the text, so the loop ends, at worst with an empty string when no separator is found past
    /// position 0. Only called when _bitmapFont is set.
    /// </summary>
    private string FitHelpTextToHeight(string text, int maxWidth, int maxHeight)
    {
        while (text.Length > 0)
        {
            var (_, height, _) = _bitmapFont.MeasureText(text, maxWidth, 16);
            if (height <= maxHeight) break;
            int cut = text.TrimEnd().LastIndexOfAny(new[] { ' ', '\n' });
            text = cut > 0 ? text.Substring(0, cut) : string.Empty;
        }
        return text;
    }

    /// <summary>
    /// The clamped index is written back. With 3 triggers, a stored index of 5 becomes 2. An empty
    /// list returns null and leaves the index alone, so it can stay at -1 after HandleClick deletes
    /// the last trigger. A negative index is raised to 0 on the next call that finds triggers.
    /// </summary>
    private TriggerData GetSelectedTrigger(TriggerSetData data)
    {
        if (data.Triggers.Count == 0) return null;

        if (_selectedTriggerIndex < 0)
        {
            _selectedTriggerIndex = 0;
        }
        if (_selectedTriggerIndex >= data.Triggers.Count)
        {
            _selectedTriggerIndex = data.Triggers.Count - 1;
        }
        return data.Triggers[_selectedTriggerIndex];
    }

    /// <summary>
    /// A new trigger gets room -1, a 32 by 32 rect at the origin, is enabled, and has one
    /// action_entity event with an empty target. This is the same event shape that the events
    /// list's "+" button adds.
    /// </summary>
    private static TriggerData CreateDefaultTrigger(TriggerSetData data)
    {
        string newId = GenerateTriggerId(data.Triggers);
        return new TriggerData
        {
            Id = newId,
            RoomId = -1,
            Rect = new RectData { X = 0, Y = 0, W = 32, H = 32 },
            TimerSeconds = 0f,
            Enabled = true,
            Events =
            {
                new TriggerEventData { TriggerEvent = "action_entity", TargetEntityId = string.Empty }
            }
        };
    }
    
    /// <summary>
    /// Returns the first "trigger_N" not already used, comparing case-insensitively. With ids
    /// "trigger_1" and "TRIGGER_2" it returns "trigger_3". The list is finite, so a free number is
    /// always reached.
    /// </summary>
    private static string GenerateTriggerId(IReadOnlyList<TriggerData> triggers)
    {
        int iteration = 1;
        while (true)
        {
            string candidate = $"trigger_{iteration}";
            if (!triggers.Any(t => t.Id.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }
            iteration++;
        }
    }
}
