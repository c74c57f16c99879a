/*
 * Turns a list of triggers into a flat sequence of rows for a collapsible tree, and declares the
 * nested layout, cursor and enum types the editor uses. Build walks the triggers once and puts
 * each index into one of four buckets: no events, several events, a single event shown directly
 * under its type, or a single event under a type's sub-group. It then emits single-event sections
 * in the fixed EventTypeOrder, then any other types, then multi-event groups, then the no-events
 * group. Collapse state is read from the caller's set of PathId strings, and a collapsed header
 * hides every row below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Selvador.Data;
using Microsoft.Xna.Framework;

namespace Selvador.UI
{
    public sealed partial class TriggerEditor
    {
        private sealed partial class Layout
        {
            /// <summary>
            /// All parameters share the Rectangle type, so the call site must pass them in exactly
            /// this order; swapping two arguments still compiles but moves a control onto another's
            /// spot on screen.
            /// </summary>
            public Layout(
                Rectangle titleRect,
                Rectangle addTrigger,
                Rectangle duplicateTrigger,
                Rectangle deleteTrigger,
                Rectangle listRect,
                Rectangle bodyRect,
                Rectangle eventLabel,
                Rectangle eventPrev,
                Rectangle eventNext,
                Rectangle eventAdd,
                Rectangle eventRemove,
                Rectangle eventListRect,
                Rectangle eventUp,
                Rectangle eventDown,
                Rectangle eventTypeLabel,
                Rectangle eventTypeHelp,
                Rectangle eventTypePrev,
                Rectangle eventTypeNext,
                Rectangle targetLabel,
                Rectangle targetPrev,
                Rectangle targetNext,
                Rectangle enabledToggle,
                Rectangle roomLabel,
                Rectangle roomMinus,
                Rectangle roomPlus,
                Rectangle rectLabel,
                Rectangle rectXMinus,
                Rectangle rectXPlus,
                Rectangle rectYMinus,
                Rectangle rectYPlus,
                Rectangle rectWMinus,
                Rectangle rectWPlus,
                Rectangle rectHMinus,
                Rectangle rectHPlus,
                Rectangle timerLabel,
                Rectangle timerMinus,
                Rectangle timerPlus,
                Rectangle condLabel,
                Rectangle condPrev,
                Rectangle condNext,
                Rectangle condAdd,
                Rectangle condRemove,
                Rectangle condListRect,
                Rectangle condUp,
                Rectangle condDown,
                Rectangle condTypeLabel,
                Rectangle condTypeHelp,
                Rectangle condTypePrev,
                Rectangle condTypeNext,
                Rectangle condEntityLabel,
                Rectangle condEntityPrev,
                Rectangle condEntityNext,
                Rectangle condEntityEdit,
                Rectangle condValueLabel,
                Rectangle condValuePrev,
                Rectangle condValueNext,
                Rectangle actLabel,
                Rectangle actPrev,
                Rectangle actNext,
                Rectangle actAdd,
                Rectangle actRemove,
                Rectangle actListRect,
                Rectangle actUp,
                Rectangle actDown,
                Rectangle actTypeLabel,
                Rectangle actTypeHelp,
                Rectangle actTypePrev,
                Rectangle actTypeNext,
                Rectangle actEntityLabel,
                Rectangle actEntityPrev,
                Rectangle actEntityNext,
                Rectangle actEntityEdit,
                Rectangle actValueLabel,
                Rectangle actValuePrev,
                Rectangle actValueNext,
                Rectangle actVolumeLabel,
                Rectangle actVolumePrev,
                Rectangle actVolumeNext,
                Rectangle actPosLabel,
                Rectangle actXMinus,
                Rectangle actXPlus,
                Rectangle actYMinus,
                Rectangle actYPlus,
                Rectangle actRoomMinus,
                Rectangle actRoomPlus)
            {
                TitleRect = titleRect;
                AddTrigger = addTrigger;
                DuplicateTrigger = duplicateTrigger;
                DeleteTrigger = deleteTrigger;
                ListRect = listRect;
                BodyRect = bodyRect;
                EventLabel = eventLabel;
                EventPrev = eventPrev;
                EventNext = eventNext;
                EventAdd = eventAdd;
                EventRemove = eventRemove;
                EventListRect = eventListRect;
                EventUp = eventUp;
                EventDown = eventDown;
                EventTypeLabel = eventTypeLabel;
                EventTypeHelp = eventTypeHelp;
                EventTypePrev = eventTypePrev;
                EventTypeNext = eventTypeNext;
                TargetLabel = targetLabel;
                TargetPrev = targetPrev;
                TargetNext = targetNext;
                EnabledToggle = enabledToggle;
                RoomLabel = roomLabel;
                RoomMinus = roomMinus;
                RoomPlus = roomPlus;
                RectLabel = rectLabel;
                RectXMinus = rectXMinus;
                RectXPlus = rectXPlus;
                RectYMinus = rectYMinus;
                RectYPlus = rectYPlus;
                RectWMinus = rectWMinus;
                RectWPlus = rectWPlus;
                RectHMinus = rectHMinus;
                RectHPlus = rectHPlus;
                TimerLabel = timerLabel;
                TimerMinus = timerMinus;
                TimerPlus = timerPlus;
                CondLabel = condLabel;
                CondPrev = condPrev;
                CondNext = condNext;
                CondAdd = condAdd;
                CondRemove = condRemove;
                CondListRect = condListRect;
                CondUp = condUp;
                CondDown = condDown;
                CondTypeLabel = condTypeLabel;
                CondTypeHelp = condTypeHelp;
                CondTypePrev = condTypePrev;
                CondTypeNext = condTypeNext;
                CondEntityLabel = condEntityLabel;
                CondEntityPrev = condEntityPrev;
                CondEntityNext = condEntityNext;
                CondEntityEdit = condEntityEdit;
                CondValueLabel = condValueLabel;
                CondValuePrev = condValuePrev;
                CondValueNext = condValueNext;
                ActLabel = actLabel;
                ActPrev = actPrev;
                ActNext = actNext;
                ActAdd = actAdd;
                ActRemove = actRemove;
                ActListRect = actListRect;
                ActUp = actUp;
                ActDown = actDown;
                ActTypeLabel = actTypeLabel;
                ActTypeHelp = actTypeHelp;
                ActTypePrev = actTypePrev;
                ActTypeNext = actTypeNext;
                ActEntityLabel = actEntityLabel;
                ActEntityPrev = actEntityPrev;
                ActEntityNext = actEntityNext;
                ActEntityEdit = actEntityEdit;
                ActValueLabel = actValueLabel;
                ActValuePrev = actValuePrev;
                ActValueNext = actValueNext;
                ActVolumeLabel = actVolumeLabel;
                ActVolumePrev = actVolumePrev;
                ActVolumeNext = actVolumeNext;
                ActPosLabel = actPosLabel;
                ActXMinus = actXMinus;
                ActXPlus = actXPlus;
                ActYMinus = actYMinus;
                ActYPlus = actYPlus;
                ActRoomMinus = actRoomMinus;
                ActRoomPlus = actRoomPlus;
            }

            /// <summary>
            /// These properties are get-only, so a Layout is fixed once built and a new instance is
            /// needed whenever the positions change.
            /// </summary>
            public Rectangle ActValueLabel {
                get;
            }
            public Rectangle ActValuePrev {
                get;
            }
            public Rectangle ActValueNext {
                get;
            }
            public Rectangle ActVolumeLabel {
                get;
            }
            public Rectangle ActVolumePrev {
                get;
            }
            public Rectangle ActVolumeNext {
                get;
            }
            public Rectangle ActPosLabel {
                get;
            }
            public Rectangle ActXMinus {
                get;
            }
            public Rectangle ActXPlus {
                get;
            }
            public Rectangle ActYMinus {
                get;
            }
            public Rectangle ActYPlus {
                get;
            }
            public Rectangle ActRoomMinus {
                get;
            }
            public Rectangle ActRoomPlus {
                get;
            }
        }

        /// <summary>
        /// Auto layout lets the runtime reorder these fields, so nothing may depend on their order
        /// in memory.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct RowCursor
        {
            public int bodyX, rowY, bodyWidth;
        }

        /// <summary>
        /// None is the first member and so has value 0, which makes it the value of
        /// default(PlayerPosField).
        /// </summary>
        private enum PlayerPosField
        {
            None,
            Room,
            X,
            Y
        }

        /// <summary>
        /// As with PlayerPosField, default(SelectorDropdownKind) is None because it is the zero
        /// member.
        /// </summary>
        private enum SelectorDropdownKind
        {
            None,
            EventTarget,
            ConditionValue,
            ActionEntity,
            ActionValue,
            Recipe,
        }
    }

    internal static class TriggerEditorListTree
    {
        /// <summary>
        /// Sets the order of the single-event sections. The bucket dictionaries ignore case but
        /// Normalize turns spaces into underscores, so an entry here containing a space would never
        /// match a key. Types missing from this list are still shown, after all of these.
        /// </summary>
        private static readonly string[] EventTypeOrder = new[]
        {
            "on_game_load",
            "on_game_start",
            "action_entity",
            "approach_entity",
            "on_enter_room",
            "on_exit_room",
            "on_enter_rectangle",
            "on_exit_rectangle",
            "touches_rectangle",
            "on_dialogue_end",
            "on_dialogue_start",
            "player_gets_item",
            "player_loses_item",
            "player_has_item",
            "on_timer_end",
            "on_game_over",
            "on_key_press",
            "on_input_action",
            "entity_touches_entity",
        };

        /// <summary>One line of the collapsible group tree (event→sub-group→trigger).</summary>
        internal sealed class Row
        {
            /// <summary>
            /// PathId is set only on header rows ("type:..." or "multi:..."), and collapse lookups
            /// use it. Sub-group labels and trigger rows get an empty string.
            /// </summary>
            public RowKind Kind { get; }
            public string PathId { get; }
            public string Label { get; }
            public int Depth { get; }
            /// <summary>
            /// Index into the triggers list passed to Build. It is -1 on every non-trigger row.
            /// </summary>
            public int TriggerIndex { get; }

            public Row(RowKind kind, string pathId, string label, int depth, int triggerIndex = -1)
            {
                Kind = kind;
                PathId = pathId;
                Label = label;
                Depth = depth;
                TriggerIndex = triggerIndex;
            }
        }

        internal enum RowKind
        {
            EventTypeHeader,
            MultiEventHeader,
            SubGroupLabel,
            Trigger,
        }

        /// <summary>
        /// Builds left-list rows grouped by event type, with second-level groups
        /// for events that have a natural "target" detail (e.g. room id for
        /// on_enter_room, item id for player_gets_item).
        /// </summary>
        internal static List<Row> Build(IReadOnlyList<TriggerData> triggers, TriggerEditor.TriggerEditorLists lists, ISet<string> collapsedPaths)
        {
            // single-event triggers bucketed by event type (no sub-group)
            var byType = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

            // single-event triggers with a sub-group dimension
            // eventType → (subGroupKey → trigger indices)
            var subByType = new Dictionary<string, Dictionary<string, List<int>>>(StringComparer.OrdinalIgnoreCase);

            // multi-event triggers keyed by normalized event signature
            var multiByEventSig = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            var noEvents = new List<int>();

            // Each trigger index lands in exactly one bucket, so every trigger appears at most
            // once in the output.
            for (int i = 0; i < triggers.Count; i++)
            {
                var trigger = triggers[i];
                // Events is read only after NormalizeEvents runs, so the event count and the
                // grouping see the normalized list.
                trigger.NormalizeEvents();
                if (trigger.Events.Count == 0)
                {
                    noEvents.Add(i);
                    continue;
                }

                if (trigger.Events.Count > 1)
                {
                    // Each event is formatted and the parts are sorted ignoring case before
                    // joining, so two triggers with the same events in a different order share a
                    // bucket. For example, player_gets_item for "key" plus on_game_start gives
                    // "on_game_start; player_gets_item -> key" either way. The dictionary key is
                    // compared ordinally, though, so signatures that differ only in case stay
                    // separate groups.
                    string sig = string.Join("; ",
                        trigger.Events.Select(evt => FormatEventSignature(trigger, evt, lists))
                            .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                            .ToList());
                    if (!multiByEventSig.TryGetValue(sig, out var bucket))
                    {
                        bucket = new List<int>();
                        multiByEventSig[sig] = bucket;
                    }
                    bucket.Add(i);
                    continue;
                }

                var evt = trigger.Events[0];
                // For example, " On Enter Room" becomes "on_enter_room", so loosely typed event
                // names still fall into the same bucket.
                var type = Normalize(evt.TriggerEvent);
                // UsesSubGroup depends only on the type, so any given type ends up in byType or in
                // subByType, never in both.
                if (!UsesSubGroup(type))
                {
                    if (!byType.TryGetValue(type, out var list))
                        byType[type] = list = new List<int>();
                    list.Add(i);
                    continue;
                }

                if (!subByType.TryGetValue(type, out var bySub))
                {
                    bySub = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
                    subByType[type] = bySub;
                }

                string subKey = GetSubGroupKey(trigger, evt, lists);
                if (!bySub.TryGetValue(subKey, out var subList))
                    bySub[subKey] = subList = new List<int>();
                subList.Add(i);
            }

            var rows = new List<Row>();
            // Records which types the ordered pass already emitted, so the fallback loop below
            // does not emit them twice.
            var rendered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var eventType in EventTypeOrder)
            {
                // AppendEventTypeSection returns true when it emitted a header, even a collapsed
                // one, so a collapsed section still counts as rendered.
                if (AppendEventTypeSection(rows, eventType, byType, subByType, triggers, lists, collapsedPaths))
                    rendered.Add(eventType);
            }

            // Any event type not in EventTypeOrder — render after known types.
            foreach (var eventType in byType.Keys.Concat(subByType.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (rendered.Contains(eventType))
                    continue;
                AppendEventTypeSection(rows, eventType, byType, subByType, triggers, lists, collapsedPaths);
            }

            // Multi-event groups always follow every single-event section and are ordered by
            // signature, ignoring case.
            foreach (var sigGroup in multiByEventSig.OrderBy(static p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                string pathId = "multi:" + sigGroup.Key;
                // The header label is the whole signature, and its trigger rows sit at depth 1
                // with no sub-group level.
                rows.Add(new Row(RowKind.MultiEventHeader, pathId, sigGroup.Key, 0));
                if (collapsedPaths.Contains(pathId))
                    continue;
                foreach (int idx in SortTriggerIndices(triggers, sigGroup.Value))
                    rows.Add(new Row(RowKind.Trigger, string.Empty, string.Empty, 1, idx));
            }

            if (noEvents.Count > 0)
            {
                // Real event types pass through Normalize, which turns the space into an
                // underscore, so no trigger's type can become this exact key. Its collapse path
                // therefore cannot clash with a real section's path.
                const string eventType = "(no events)";
                string pathId = "type:" + eventType;
                rows.Add(new Row(RowKind.EventTypeHeader, pathId, eventType, 0));
                if (!collapsedPaths.Contains(pathId))
                {
                    foreach (int idx in SortTriggerIndices(triggers, noEvents))
                        rows.Add(new Row(RowKind.Trigger, string.Empty, string.Empty, 1, idx));
                }
            }

            return rows;
        }

        /// <summary>
        /// Emits one event-type header and, unless that header's path is collapsed, the rows under
        /// it: direct triggers at depth 1 first, then each sub-group label at depth 1 with its
        /// triggers at depth 2. Returns false and adds nothing when the type has no triggers in
        /// either dictionary.
        /// </summary>
        private static bool AppendEventTypeSection(
            List<Row> rows,
            string eventType,
            Dictionary<string, List<int>> directByType,
            Dictionary<string, Dictionary<string, List<int>>> subByType,
            IReadOnlyList<TriggerData> triggers,
            TriggerEditor.TriggerEditorLists lists,
            ISet<string> collapsedPaths)
        {
            bool hasDirect = directByType.TryGetValue(eventType, out var directList) && directList.Count > 0;
            bool hasSub = subByType.TryGetValue(eventType, out var subGroups) && subGroups.Count > 0;
            if (!hasDirect && !hasSub)
                return false;

            string pathId = "type:" + eventType;
            rows.Add(new Row(RowKind.EventTypeHeader, pathId, eventType, 0));
            if (collapsedPaths.Contains(pathId))
                return true;

            if (hasDirect)
            {
                foreach (int idx in SortTriggerIndices(triggers, directList!))
                    rows.Add(new Row(RowKind.Trigger, string.Empty, string.Empty, 1, idx));
            }

            if (hasSub)
            {
                foreach (var sub in subGroups!.OrderBy(static p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string subLabel = GetSubGroupLabel(eventType, sub.Key, lists);
                    // Sub-group labels get an empty PathId, so only the whole event-type section
                    // can be collapsed, not a single sub-group.
                    rows.Add(new Row(RowKind.SubGroupLabel, string.Empty, subLabel, 1));
                    foreach (int idx in SortTriggerIndices(triggers, sub.Value))
                        rows.Add(new Row(RowKind.Trigger, string.Empty, string.Empty, 2, idx));
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the text for one event: the normalized type, plus " -&gt; " and a detail when
        /// there is one. For example, player_gets_item with target "key" and resolved name "Old
        /// Key" gives "player_gets_item -&gt; key - Old Key".
        /// </summary>
        internal static string FormatEventSignature(TriggerData trigger, TriggerEventData evt, TriggerEditor.TriggerEditorLists lists)
        {
            var type = Normalize(evt.TriggerEvent);
            string? detail = GetEventDetail(trigger, evt, lists, forSubGroupLabel: false);
            return string.IsNullOrWhiteSpace(detail) ? type : type + " -> " + detail;
        }

        /// <summary>
        /// The switch compares strings exactly, so callers pass a value already run through
        /// Normalize. Types not listed here, such as the rectangle and timer events, list their
        /// triggers directly under the header.
        /// </summary>
        private static bool UsesSubGroup(string eventType)
        {
            return eventType switch
            {
                "action_entity"
                    or "on_enter_room"
                    or "approach_entity"
                    or "player_has_item"
                    or "on_input_action"
                    or "on_dialogue_end"
                    or "on_exit_room"
                    or "on_key_press"
                    or "player_gets_item"
                    or "player_loses_item"
                    or "on_dialogue_start"
                    or "entity_touches_entity" => true,
                _ => false,
            };
        }

        /// <summary>
        /// Room events key on the trigger's RoomId rather than on an event field. Item events and
        /// the default case key on the normalized target id, so an empty target gives the empty
        /// key. entity_touches_entity keys on "entity|target", for example "hero|door".
        /// </summary>
        private static string GetSubGroupKey(TriggerData trigger, TriggerEventData evt, TriggerEditor.TriggerEditorLists lists)
        {
            var type = Normalize(evt.TriggerEvent);
            if (type is "on_enter_room" or "on_exit_room")
                return trigger.RoomId.ToString();
            if (type is "player_gets_item" or "player_loses_item" or "player_has_item")
                return Normalize(evt.TargetEntityId);
            if (type is "entity_touches_entity")
            {
                var entity = Normalize(evt.EntityId);
                var target = Normalize(evt.TargetEntityId);
                return entity + "|" + target;
            }

            return Normalize(evt.TargetEntityId);
        }

        /// <summary>
        /// Reverses GetSubGroupKey for display. A room key "3" becomes "3: " plus the resolved room
        /// name, and "hero|door" becomes "hero + door". If an id itself holds '|', the split yields
        /// more than two parts and the raw key is shown. A blank key is shown as "-".
        /// </summary>
        private static string GetSubGroupLabel(string eventType, string subKey, TriggerEditor.TriggerEditorLists lists)
        {
            if (eventType is "on_enter_room" or "on_exit_room")
            {
                if (int.TryParse(subKey, out var id))
                    return $"{id}: {lists.ResolveRoomName(id)}";
                return subKey;
            }
            if (eventType is "player_gets_item" or "player_loses_item" or "player_has_item")
                return FormatItemLabel(subKey, lists);
            if (eventType == "entity_touches_entity")
            {
                var parts = subKey.Split('|');
                if (parts.Length == 2)
                    return parts[0] + " + " + parts[1];
            }

            return string.IsNullOrWhiteSpace(subKey) ? "-" : subKey;
        }

        /// <summary>
        /// forSubGroupLabel changes only the room case. With it set, room events return null, so
        /// the detail is omitted. Unlike sub-group keys, these details use the raw, un-normalized
        /// ids, so multi-event signatures keep the original case. Item events never return null,
        /// because a blank target comes back as "-".
        /// </summary>
        private static string? GetEventDetail(TriggerData trigger, TriggerEventData evt, TriggerEditor.TriggerEditorLists lists, bool forSubGroupLabel)
        {
            var type = Normalize(evt.TriggerEvent);
            if (type is "on_enter_room" or "on_exit_room")
            {
                if (forSubGroupLabel)
                    return null;
                return $"{trigger.RoomId}: {lists.ResolveRoomName(trigger.RoomId)}";
            }
            if (type is "player_gets_item" or "player_loses_item" or "player_has_item")
                return FormatItemLabel(evt.TargetEntityId, lists);
            if (type == "entity_touches_entity")
            {
                var entity = Label(evt.EntityId);
                var target = Label(evt.TargetEntityId);
                return entity + " + " + target;
            }

            var detail = evt.TargetEntityId;
            return string.IsNullOrWhiteSpace(detail) ? null : detail;
        }

        /// <summary>
        /// Shows the id alone unless the resolved name is non-blank and differs from the id
        /// ignoring case. For example, "key" with name "Key" stays "key", and with name "Old Key"
        /// it becomes "key - Old Key".
        /// </summary>
        private static string FormatItemLabel(string itemId, TriggerEditor.TriggerEditorLists lists)
        {
            if (string.IsNullOrWhiteSpace(itemId))
                return "-";
            var name = lists.ResolveItemName(itemId);
            if (!string.IsNullOrWhiteSpace(name) && !name.Equals(itemId, StringComparison.OrdinalIgnoreCase))
                return itemId + " - " + name;
            return itemId;
        }

        /// <summary>
        /// Sorts by display name ignoring case, with the original index as tie-breaker, so the
        /// order is always the same. For example, two triggers both named "Door" at indices 4 and 2
        /// come out as 2, 4. The result is lazy and is only evaluated when enumerated.
        /// </summary>
        private static IEnumerable<int> SortTriggerIndices(IReadOnlyList<TriggerData> triggers, List<int> indices)
        {
            return indices
                .OrderBy(i => ResolveTriggerSortName(triggers[i]), StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i);
        }

        /// <summary>
        /// Falls back from Name to Id to a fixed placeholder. '(' sorts before digits and letters
        /// ordinally, so triggers with neither name nor id sort ahead of named ones.
        /// </summary>
        private static string ResolveTriggerSortName(TriggerData trigger)
        {
            if (!string.IsNullOrWhiteSpace(trigger.Name))
                return trigger.Name;
            if (!string.IsNullOrWhiteSpace(trigger.Id))
                return trigger.Id;
            return "(unnamed trigger)";
        }

        /// <summary>
        /// A null value becomes empty. Only spaces are replaced, so tabs or hyphens inside a value
        /// stay as they are. For example, " Player Gets Item " becomes "player_gets_item".
        /// </summary>
        private static string Normalize(string? value) =>
            (value ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');

        /// <summary>
        /// Stands in "-" for a null or blank id, so an entity pair always shows both sides, for
        /// example "- + door".
        /// </summary>
        private static string Label(string? value) =>
            string.IsNullOrWhiteSpace(value) ? "-" : value;
    }
}
