/*
 * Handles a mouse press on the trigger editor panel. The help window is tested first, then any
 * open type or selector dropdown (a press on one of its rows picks that option, a press anywhere
 * else only closes it), then the controls Draw shows, hit-tested against the same BuildLayout
 * rectangles: the trigger buttons and recipe picker, the folder tree (select a trigger, fold a
 * folder, double-click to rename), and the selected trigger's fields, events, conditions and
 * actions. A press ends any text edit unless it starts one. After a data change the selected
 * trigger's folder is opened and scrolled into view, since its event may have moved it to another
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Selvador.Data;

namespace Selvador.UI
{
    public sealed partial class TriggerEditor
    {
        /// <summary>
        /// Consumes every press inside Bounds. DataChanged asks the caller to save the trigger
        /// data; ListStateChanged marks a change of the selected trigger, folders or list scroll.
        /// </summary>
        public UiResult HandleClick(Point pos, bool justPressed, TriggerSetData data, TriggerEditorLists lists, int roomId, bool isDoubleClick)
        {
            if (!justPressed || !Contains(pos))
                return new UiResult(false, false, _selectedTriggerIndex);

            if (_helpWindowOpen)
            {
                Rectangle help = GetHelpWindowRect();
                if (new Rectangle(help.Right - 24, help.Y + 2, 20, RowHeight).Contains(pos))
                    _helpWindowOpen = false;
                if (help.Contains(pos))
                    return new UiResult(true, false, _selectedTriggerIndex);
            }

            EndTextEditing();
            var layout = BuildLayout();
            TriggerData? trigger = GetSelectedTrigger(data);
            bool dataChanged = false;
            bool listChanged = false;

            if (trigger == null)
                CloseDropdowns();
            if (trigger != null && HandleDropdownClick(pos, layout, trigger, lists, out dataChanged))
            {
                // The open dropdown took the press.
            }
            else if (layout.AddTrigger.Contains(pos))
            {
                TriggerData created = CreateDefaultTrigger(data);
                data.Triggers.Add(created);
                SelectTriggerById(data, created.Id, lists);
                dataChanged = true;
            }
            else if (layout.ListRect.Contains(pos))
                listChanged = HandleListClick(pos, layout.ListRect, data, lists, isDoubleClick);
            else if (trigger == null)
            {
                // Duplicate, Del, Recipe and the body need a selected trigger.
            }
            else if (layout.DuplicateTrigger.Contains(pos))
            {
                TriggerData copy = DuplicateTrigger(trigger, data);
                data.Triggers.Add(copy);
                SelectTriggerById(data, copy.Id, lists);
                dataChanged = true;
            }
            else if (layout.DeleteTrigger.Contains(pos))
            {
                data.Triggers.RemoveAt(_selectedTriggerIndex);
                SelectTriggerIndex(Math.Min(_selectedTriggerIndex, data.Triggers.Count - 1));
                dataChanged = true;
            }
            else if (GetRecipeDropdownButtonRect().Contains(pos))
                OpenSelector(SelectorDropdownKind.Recipe);
            else
                dataChanged = HandleBodyClick(pos, layout, trigger, lists, roomId);

            if (dataChanged)
            {
                EnsureSelectedTriggerAncestorsExpanded(data, lists);
                ScrollSelectedTriggerIntoView(data, lists);
                listChanged = true;
            }
            return new UiResult(true, dataChanged, _selectedTriggerIndex, listChanged);
        }

        /// <summary>
        /// Selects the trigger under the press, starts renaming it on a double click, or folds and
        /// unfolds a header; sub-group labels do nothing. Returns true when list state changed.
        /// </summary>
        private bool HandleListClick(Point pos, Rectangle listRect, TriggerSetData data, TriggerEditorLists lists, bool isDoubleClick)
        {
            List<TriggerEditorListTree.Row> rows = BuildTriggerListRows(data, lists);
            int index = _listScroll + (pos.Y - listRect.Y - 2) / RowHeight;
            if (pos.Y < listRect.Y + 2 || index >= rows.Count || index >= _listScroll + GetVisibleRowCount(listRect))
                return false;

            TriggerEditorListTree.Row row = rows[index];
            if (row.Kind == TriggerEditorListTree.RowKind.Trigger)
            {
                bool changed = row.TriggerIndex != _selectedTriggerIndex;
                if (changed)
                {
                    SelectTriggerIndex(row.TriggerIndex);
                    CloseDropdowns();
                }
                if (isDoubleClick)
                {
                    _editingTriggerName = true;
                    _renamingTriggerIndex = row.TriggerIndex;
                    _triggerNameEditText = data.Triggers[row.TriggerIndex].Name ?? string.Empty;
                    _triggerNameCaretPosition = _triggerNameEditText.Length;
                }
                return changed;
            }

            // The second press of a double click would fold the header straight back, so it is
            // ignored.
            if (string.IsNullOrEmpty(row.PathId) || isDoubleClick)
                return false;
            if (!_listCollapsedPaths.Remove(row.PathId))
                _listCollapsedPaths.Add(row.PathId);
            ClampListScroll(data, lists);
            return true;
        }

        /// <summary>
        /// Handles the controls right of the list, drawn only while a trigger is selected. Returns
        /// true when the trigger's data changed.
        /// </summary>
        private bool HandleBodyClick(Point pos, Layout layout, TriggerData trigger, TriggerEditorLists lists, int roomId)
        {
            trigger.NormalizeEvents();
            if (layout.EnabledToggle.Contains(pos))
            {
                trigger.Enabled = !trigger.Enabled;
                return true;
            }

            int d = Delta(pos, layout.RoomMinus, layout.RoomPlus);
            if (d != 0)
            {
                trigger.RoomId = Math.Max(-1, trigger.RoomId + d);
                return true;
            }
            int dx = Delta(pos, layout.RectXMinus, layout.RectXPlus);
            int dy = Delta(pos, layout.RectYMinus, layout.RectYPlus);
            int dw = Delta(pos, layout.RectWMinus, layout.RectWPlus);
            int dh = Delta(pos, layout.RectHMinus, layout.RectHPlus);
            if (dx != 0 || dy != 0 || dw != 0 || dh != 0)
            {
                // A trigger without a rect gets the default one first, in this room if it has none.
                RectData rect = EnsureRect(trigger, roomId);
                rect.X += dx;
                rect.Y += dy;
                rect.W = Math.Max(1, rect.W + dw);
                rect.H = Math.Max(1, rect.H + dh);
                return true;
            }
            if ((d = Delta(pos, layout.TimerMinus, layout.TimerPlus)) != 0)
            {
                trigger.TimerSeconds = Math.Max(0f, trigger.TimerSeconds + d * 0.5f);
                return true;
            }

            bool? listResult = HandleItemListClick(pos, trigger.Events, ref _selectedEventIndex, _eventListScroll,
                layout.EventPrev, layout.EventNext, layout.EventAdd, layout.EventRemove, layout.EventUp, layout.EventDown, layout.EventListRect,
                () => new TriggerEventData { TriggerEvent = "action_entity", TargetEntityId = string.Empty });
            listResult ??= HandleItemListClick(pos, trigger.Conditions, ref _selectedConditionIndex, _conditionListScroll,
                layout.CondPrev, layout.CondNext, layout.CondAdd, layout.CondRemove, layout.CondUp, layout.CondDown, layout.CondListRect,
                () => new TriggerConditionData { Type = FirstOrEmpty(lists.ConditionTypes) });
            listResult ??= HandleItemListClick(pos, trigger.Actions, ref _selectedActionIndex, _actionListScroll,
                layout.ActPrev, layout.ActNext, layout.ActAdd, layout.ActRemove, layout.ActUp, layout.ActDown, layout.ActListRect,
                () => new TriggerActionData { Type = "trigger_dialogue" });
            if (listResult.HasValue)
                return listResult.Value;

            if (trigger.Events.Count > 0)
            {
                TriggerEventData evt = EnsureEvent(trigger);
                if (layout.EventTypeHelp.Contains(pos))
                    return OpenHelp("events");
                if (layout.EventTypeLabel.Contains(pos))
                {
                    CloseDropdowns();
                    _eventTypeDropdownOpen = true;
                    return false;
                }
                if ((d = Delta(pos, layout.TargetPrev, layout.TargetNext)) != 0)
                {
                    // Targets with selector options show "v" and pick from a dropdown; the rest
                    // step through their id list.
                    if (GetTargetSelectorOptions(evt, lists).Count > 0)
                        return OpenSelector(SelectorDropdownKind.EventTarget);
                    string target = evt.TargetEntityId;
                    CycleValue(ref target, GetTargetOptions(evt, lists), d);
                    evt.TargetEntityId = target;
                    return true;
                }
            }

            if (trigger.Conditions.Count > 0)
            {
                TriggerConditionData cond = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
                string condType = Normalize(cond.Type);
                if (layout.CondTypeHelp.Contains(pos))
                    return OpenHelp("conditions");
                if (layout.CondTypeLabel.Contains(pos))
                {
                    CloseDropdowns();
                    _condTypeDropdownOpen = true;
                    return false;
                }
                if (condType == "flag")
                {
                    // The Edit button opens the flag-name text field.
                    if (layout.CondEntityEdit.Contains(pos))
                        AdjustConditionEntityId(trigger, lists, 0);
                }
                else if ((d = Delta(pos, layout.CondEntityPrev, layout.CondEntityNext)) != 0)
                {
                    AdjustConditionEntityId(trigger, lists, d);
                    return true;
                }
                if (condType == "room_id")
                {
                    if (layout.CondValueLabel.Contains(pos))
                    {
                        _editingConditionRoomId = true;
                        _roomIdEditText = cond.Value ?? string.Empty;
                        _roomIdCaretPosition = _roomIdEditText.Length;
                    }
                }
                else if ((d = Delta(pos, layout.CondValuePrev, layout.CondValueNext)) != 0)
                {
                    if (ConditionUsesItemDropdown(cond))
                        return OpenSelector(SelectorDropdownKind.ConditionValue);
                    AdjustConditionValue(trigger, lists, d);
                    return true;
                }
            }

            if (trigger.Actions.Count > 0)
                return HandleActionFieldClick(pos, layout, trigger, lists);
            return false;
        }

        /// <summary>
        /// The action rows change meaning with the action type, as in Draw: set_tile_attributes
        /// uses them for tile, attribute, change count, target (V), attribute index (A) and time
        /// (T); set_player_position has three text fields; set_flag has text fields for name and
        /// value.
        /// </summary>
        private bool HandleActionFieldClick(Point pos, Layout layout, TriggerData trigger, TriggerEditorLists lists)
        {
            TriggerActionData act = EnsureAction(trigger);
            string type = Normalize(act.Type);
            if (layout.ActTypeHelp.Contains(pos))
                return OpenHelp("actions");
            if (layout.ActTypeLabel.Contains(pos))
            {
                CloseDropdowns();
                _actTypeDropdownOpen = true;
                return false;
            }

            int d;
            if (type == "set_tile_attributes")
            {
                EnsureSetTileAttributesDefaults(act, lists);
                if (Delta(pos, layout.ActEntityPrev, layout.ActEntityNext) != 0)
                    return OpenSelector(SelectorDropdownKind.ActionEntity);
                if (Delta(pos, layout.ActValuePrev, layout.ActValueNext) != 0)
                    return OpenSelector(SelectorDropdownKind.ActionValue);
                if ((d = Delta(pos, layout.ActVolumePrev, layout.ActVolumeNext)) != 0)
                {
                    var attributes = GetActionValueSelectorOptions(act, lists);
                    if (d < 0 && act.TileAttributeChanges.Count > 0)
                        act.TileAttributeChanges.RemoveAt(Math.Clamp(_selectedTileAttributeIndex, 0, act.TileAttributeChanges.Count - 1));
                    else if (d > 0 && attributes.Count > 0)
                    {
                        act.TileAttributeChanges.Add(new TileAttributeChangeData { AttributePath = attributes[0].Id, TargetValue = "0" });
                        _selectedTileAttributeIndex = act.TileAttributeChanges.Count - 1;
                    }
                    EnsureSetTileAttributesDefaults(act, lists);
                    return true;
                }
                if ((d = Delta(pos, layout.ActXMinus, layout.ActXPlus)) != 0)
                {
                    AdjustActionValue(trigger, lists, d);
                    return true;
                }
                if ((d = Delta(pos, layout.ActYMinus, layout.ActYPlus)) != 0)
                {
                    _selectedTileAttributeIndex = StepIndex(_selectedTileAttributeIndex, d, act.TileAttributeChanges.Count);
                    return false;
                }
                if ((d = Delta(pos, layout.ActRoomMinus, layout.ActRoomPlus)) != 0)
                {
                    act.DurationMs = Math.Max(0, act.DurationMs + d * 100);
                    return true;
                }
                return false;
            }

            if (type == "set_player_position")
            {
                if (layout.ActEntityLabel.Contains(pos))
                    StartPlayerPosEdit(PlayerPosField.Room, act.RoomId.ToString());
                else if (layout.ActValueLabel.Contains(pos))
                    StartPlayerPosEdit(PlayerPosField.X, act.X.ToString(CultureInfo.InvariantCulture));
                else if (layout.ActPosLabel.Contains(pos))
                    StartPlayerPosEdit(PlayerPosField.Y, act.Y.ToString(CultureInfo.InvariantCulture));
                return false;
            }

            if (type == "set_inventory_max_slots")
            {
                if ((d = Delta(pos, layout.ActValuePrev, layout.ActValueNext)) == 0)
                    return false;
                AdjustActionValue(trigger, lists, d);
                return true;
            }

            if (type == "set_flag" || type == "set flag")
            {
                // Edit opens the flag-name field; the value field is typed into directly.
                if (layout.ActEntityEdit.Contains(pos))
                    AdjustActionEntity(trigger, lists, 0);
                else if (layout.ActValueLabel.Contains(pos))
                {
                    _editingActionFlagValue = true;
                    _flagValueEditText = act.Value ?? string.Empty;
                    _flagValueCaretPosition = _flagValueEditText.Length;
                }
            }
            else if ((d = Delta(pos, layout.ActEntityPrev, layout.ActEntityNext)) != 0)
            {
                if (ActionUsesEntityDropdown(act) || ActionUsesItemDropdown(act) || ActionUsesTriggerDropdown(act))
                    return OpenSelector(SelectorDropdownKind.ActionEntity);
                AdjustActionEntity(trigger, lists, d);
                return true;
            }
            else if ((d = Delta(pos, layout.ActValuePrev, layout.ActValueNext)) != 0)
            {
                if (type == "set_entity_animation")
                    return OpenSelector(SelectorDropdownKind.ActionValue);
                AdjustActionValue(trigger, lists, d);
                return true;
            }

            if (type == "play-music" && (d = Delta(pos, layout.ActVolumePrev, layout.ActVolumeNext)) != 0)
                AdjustMusicVolume(act, d * 0.1f);
            else if ((d = Delta(pos, layout.ActXMinus, layout.ActXPlus)) != 0)
                act.X += d;
            else if ((d = Delta(pos, layout.ActYMinus, layout.ActYPlus)) != 0)
                act.Y += d;
            else if ((d = Delta(pos, layout.ActRoomMinus, layout.ActRoomPlus)) != 0)
                act.RoomId = Math.Max(-1, act.RoomId + d);
            return d != 0;
        }

        /// <summary>
        /// The header and side buttons of one events, conditions or actions list: "&lt;" and
        /// "&gt;" step the selection, "+" appends a new item and selects it, "-" removes the
        /// selected one, "^" and "v" move the selected item one place up or down, and a press on a
        /// row selects it. Returns null when none of them was hit, else whether the list changed.
        /// </summary>
        private static bool? HandleItemListClick<T>(Point pos, List<T> items, ref int index, int scroll, Rectangle prev, Rectangle next,
            Rectangle add, Rectangle remove, Rectangle up, Rectangle down, Rectangle listRect, Func<T> create)
        {
            int d = Delta(pos, prev, next);
            if (d != 0)
            {
                index = StepIndex(index, d, items.Count);
                return false;
            }
            if (add.Contains(pos))
            {
                items.Add(create());
                index = items.Count - 1;
                return true;
            }
            if (remove.Contains(pos))
            {
                if (items.Count == 0)
                    return false;
                items.RemoveAt(Math.Clamp(index, 0, items.Count - 1));
                index = StepIndex(index, 0, items.Count);
                return true;
            }
            if ((d = Delta(pos, up, down)) != 0)
            {
                int from = Math.Clamp(index, 0, Math.Max(0, items.Count - 1));
                int to = from + d;
                if (to < 0 || to >= items.Count)
                    return false;
                (items[from], items[to]) = (items[to], items[from]);
                index = to;
                return true;
            }
            if (!listRect.Contains(pos))
                return null;
            int row = scroll + (pos.Y - listRect.Y - 2) / RowHeight;
            if (pos.Y >= listRect.Y + 2 && row < items.Count && row < scroll + ItemListVisibleCount)
                index = row;
            return false;
        }

        /// <summary>
        /// When a dropdown is open, a press on one of its rows applies that option and any press
        /// closes it; returns false only when no dropdown that Draw would show is open.
        /// </summary>
        private bool HandleDropdownClick(Point pos, Layout layout, TriggerData trigger, TriggerEditorLists lists, out bool changed)
        {
            changed = false;
            IReadOnlyList<string>? ids = null;
            Rectangle rect = Rectangle.Empty;
            int scroll = _typeDropdownScroll;
            Action<string>? apply = null;
            if (_eventTypeDropdownOpen && trigger.Events.Count > 0)
            {
                TriggerEventData evt = EnsureEvent(trigger);
                ids = lists.Events;
                rect = GetTypeDropdownRect(layout.EventTypeLabel, ids.Count);
                apply = id => evt.TriggerEvent = id;
            }
            else if (_condTypeDropdownOpen && trigger.Conditions.Count > 0)
            {
                TriggerConditionData cond = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
                ids = lists.ConditionTypes;
                rect = GetTypeDropdownRect(layout.CondTypeLabel, ids.Count);
                apply = id => cond.Type = id;
            }
            else if (_actTypeDropdownOpen && trigger.Actions.Count > 0)
            {
                TriggerActionData act = EnsureAction(trigger);
                ids = lists.ActionTypes;
                rect = GetTypeDropdownRect(layout.ActTypeLabel, ids.Count);
                apply = id =>
                {
                    act.Type = id;
                    ApplyActionTypeDefaults(act, lists);
                    EnsureSetTileAttributesDefaults(act, lists);
                };
            }
            else if (_selectorDropdownOpen != SelectorDropdownKind.None)
            {
                scroll = _selectorDropdownScroll;
                IReadOnlyList<SelectorOption>? options = null;
                Rectangle anchor = Rectangle.Empty;
                if (_selectorDropdownOpen == SelectorDropdownKind.Recipe)
                {
                    options = RecipeOptionIds.Select(id => new SelectorOption(id, GetRecipeOptionLabel(id))).ToList();
                    anchor = GetRecipeDropdownButtonRect();
                    apply = id =>
                    {
                        ApplyRecipeById(id, trigger, lists);
                        SelectTriggerIndex(_selectedTriggerIndex);
                    };
                }
                else if (_selectorDropdownOpen == SelectorDropdownKind.EventTarget && trigger.Events.Count > 0)
                {
                    TriggerEventData evt = EnsureEvent(trigger);
                    options = GetTargetSelectorOptions(evt, lists);
                    anchor = layout.TargetLabel;
                    apply = id => evt.TargetEntityId = id;
                }
                else if (_selectorDropdownOpen == SelectorDropdownKind.ConditionValue && trigger.Conditions.Count > 0)
                {
                    TriggerConditionData cond = trigger.Conditions[Math.Clamp(_selectedConditionIndex, 0, trigger.Conditions.Count - 1)];
                    options = lists.ItemOptions;
                    anchor = layout.CondValueLabel;
                    apply = id => cond.Value = id;
                }
                else if (_selectorDropdownOpen == SelectorDropdownKind.ActionEntity && trigger.Actions.Count > 0)
                {
                    TriggerActionData act = EnsureAction(trigger);
                    options = GetActionEntitySelectorOptions(act, lists);
                    anchor = layout.ActEntityLabel;
                    apply = id =>
                    {
                        // A tile action names its tile in both TileId and EntityId; a new entity
                        // re-checks the animation value against that entity's animations.
                        act.EntityId = id;
                        if (Normalize(act.Type) == "set_tile_attributes")
                        {
                            act.TileId = id;
                            EnsureSetTileAttributesDefaults(act, lists);
                        }
                        else
                            EnsureSetEntityAnimationValueIsValid(act, lists);
                    };
                }
                else if (_selectorDropdownOpen == SelectorDropdownKind.ActionValue && trigger.Actions.Count > 0)
                {
                    TriggerActionData act = EnsureAction(trigger);
                    options = GetActionValueSelectorOptions(act, lists);
                    anchor = layout.ActValueLabel;
                    apply = id =>
                    {
                        if (Normalize(act.Type) != "set_tile_attributes")
                            act.Value = id;
                        else if (act.TileAttributeChanges.Count > 0)
                            act.TileAttributeChanges[Math.Clamp(_selectedTileAttributeIndex, 0, act.TileAttributeChanges.Count - 1)].AttributePath = id;
                    };
                }
                if (options != null)
                {
                    ids = options.Select(option => option.Id).ToList();
                    rect = GetSelectorDropdownRect(anchor, options.Count);
                }
            }

            CloseDropdowns();
            if (ids == null || apply == null)
                return false;
            // Rows are laid out as DrawTypeDropdown and DrawSelectorDropdown draw them: eight at
            // most from the scroll offset, 2 pixels below the box's top.
            int first = Math.Max(0, scroll);
            int index = first + (pos.Y - rect.Y - 2) / RowHeight;
            if (rect.Contains(pos) && pos.Y >= rect.Y + 2 && index < Math.Min(ids.Count, first + 8))
            {
                apply(ids[index]);
                changed = true;
            }
            return true;
        }

        private bool OpenSelector(SelectorDropdownKind kind)
        {
            CloseDropdowns();
            _selectorDropdownOpen = kind;
            return false;
        }

        private bool OpenHelp(string category)
        {
            _helpWindowOpen = true;
            _helpWindowCategory = category;
            return false;
        }

        private void CloseDropdowns()
        {
            _eventTypeDropdownOpen = false;
            _condTypeDropdownOpen = false;
            _actTypeDropdownOpen = false;
            _typeDropdownScroll = 0;
            _selectorDropdownOpen = SelectorDropdownKind.None;
            _selectorDropdownScroll = 0;
        }

        /// <summary>
        /// Closes every text field. Fields other than player position have already written each
        /// key into the data; an unfinished player-position buffer is dropped, as it is applied
        /// only on Enter or Escape.
        /// </summary>
        private void EndTextEditing()
        {
            _editingConditionFlagName = false;
            _editingActionFlagName = false;
            _editingActionFlagValue = false;
            _editingConditionRoomId = false;
            _editingPlayerPosField = PlayerPosField.None;
            _editingTriggerName = false;
            _renamingTriggerIndex = -1;
        }

        private void SelectTriggerIndex(int index)
        {
            _selectedTriggerIndex = index;
            _selectedEventIndex = 0;
            _selectedConditionIndex = 0;
            _selectedActionIndex = 0;
            _selectedTileAttributeIndex = 0;
        }

        /// <summary>-1 for a press on minus, 1 for one on plus, else 0.</summary>
        private static int Delta(Point pos, Rectangle minus, Rectangle plus)
            => minus.Contains(pos) ? -1 : plus.Contains(pos) ? 1 : 0;

        private static int StepIndex(int index, int delta, int count)
            => Math.Clamp(index + delta, 0, Math.Max(0, count - 1));
    }
}
