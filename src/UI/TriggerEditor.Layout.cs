/*
 * Computes the pixel rectangles of the trigger editor panel and holds the value types it exchanges
 * with callers. BuildLayout derives every control position from Bounds: a fixed-width trigger list
 * on the left, then a body column where the events, conditions and actions sub-lists stack
 * downward. Each sub-list has a selector column to its right, and the room, rectangle and timer
 * rows follow below them. TriggerEditorLists carries the option sets the selectors cycle through
 * and turns room and item ids into display names. The player-position pair works in order:
 * StartPlayerPosEdit opens one text field and closes the other edit flags, and ApplyPlayerPosEdit
 * later parses that text into an action, leaving the action untouched on bad input.
 */
namespace Selvador.UI
{
    public sealed partial class TriggerEditor
    {
        /// <summary>
        /// Every rectangle is computed from Bounds at call time, so a moved or resized panel needs
        /// a new Layout. Worked through for Bounds (0, 0, 1000, 600): the origin is (6, 6), the
        /// trigger buttons sit at y 28, the list starts at y 50 and is 544 tall, and the body
        /// column starts at x 412 and is 582 wide.
        /// </summary>
        private Layout BuildLayout()
        {
            var originX = Bounds.X + 6;
            var originY = Bounds.Y + 6;
            var titleRect = new Microsoft.Xna.Framework.Rectangle(originX, originY, Bounds.Width - 12, RowHeight);

            // The three trigger buttons share one row 22 pixels under the origin, left to right
            // with small gaps; their widths are fixed and do not scale with Bounds.
            var addTrigger = new Microsoft.Xna.Framework.Rectangle(originX, originY + 22, 44, 18);
            var duplicateTrigger = new Microsoft.Xna.Framework.Rectangle(originX + 50, originY + 22, 64, 18);
            var deleteTrigger = new Microsoft.Xna.Framework.Rectangle(originX + 118, originY + 22, 44, 18);

            var listTop = originY + 44;
            // The Max keeps the trigger list at least 22 pixels tall even when Bounds is too
            // short; for a 600-tall panel at y 0 it is 600 - 6 - 50 = 544.
            var listH = System.Math.Max(22, Bounds.Bottom - 6 - listTop);
            var listRect = new Microsoft.Xna.Framework.Rectangle(originX, listTop, 400, listH);
            var bodyX = listRect.Right + 6;
            // Whatever lies right of the 400-wide list, less a 6-pixel right margin: 1000 - 406 -
            // 6 = 582 in the example.
            var bodyWidth = Bounds.Width - (bodyX - Bounds.X) - 6;
            var rowY = listTop;
            var bodyRect = new Microsoft.Xna.Framework.Rectangle(bodyX, listTop, bodyWidth, Bounds.Height - (listTop - Bounds.Y) - 6);

            // Hands out full-width body rows from top to bottom, advancing the shared rowY by the
            // row height plus a 4-pixel gap, so calls must come in on-screen order. Later sections
            // assign rowY directly instead of calling it.
            Microsoft.Xna.Framework.Rectangle NextRow(int height = 18)
            {
                var r = new Microsoft.Xna.Framework.Rectangle(bodyX, rowY, bodyWidth, height);
                rowY += height + 4;
                return r;
            }

            // The first two NextRow calls give the enabled toggle at y 50 and the events header at
            // y 72 in the example, leaving rowY at 94.
            var enabledToggle = NextRow();
            var eventLabel = NextRow();
            // The four header buttons are right-aligned in 22-pixel steps back from the header's
            // right edge: with Right 994 they start at x 910, 932, 954 and 976. The conditions and
            // actions headers reuse the same offsets.
            var eventPrev = new Microsoft.Xna.Framework.Rectangle(eventLabel.Right - 84, eventLabel.Y, 20, 18);
            var eventNext = new Microsoft.Xna.Framework.Rectangle(eventLabel.Right - 62, eventLabel.Y, 20, 18);
            var eventAdd = new Microsoft.Xna.Framework.Rectangle(eventLabel.Right - 40, eventLabel.Y, 20, 18);
            var eventRemove = new Microsoft.Xna.Framework.Rectangle(eventLabel.Right - 18, eventLabel.Y, 20, 18);
            var eventListTop = eventLabel.Bottom + 4;
            // Each sub-list is a fixed 280 by 112 whatever the size of Bounds; its up and down
            // buttons stack in a 30-wide column 4 pixels to its right.
            var eventListRect = new Microsoft.Xna.Framework.Rectangle(bodyX, eventListTop, 280, 112);
            var eventUp = new Microsoft.Xna.Framework.Rectangle(eventListRect.Right + 4, eventListTop, 30, 18);
            var eventDown = new Microsoft.Xna.Framework.Rectangle(eventListRect.Right + 4, eventListTop + 22, 30, 18);

            // The selector column starts 50 pixels right of the list, past the up/down buttons,
            // and is shared by all three sub-lists so their selectors line up vertically; in the
            // example infoX is 742.
            var infoX = eventListRect.Right + 50;
            // The type label stops 24 pixels short of the body's right edge to leave room for the
            // 20-wide help button placed 2 pixels after it, while its prev/next arrows sit inside
            // the label's right end. Example width: 582 - 330 - 24 = 228.
            var eventTypeLabel = new Microsoft.Xna.Framework.Rectangle(infoX, eventListTop, bodyWidth - (infoX - bodyX) - 24, 18);
            var eventTypeHelp = new Microsoft.Xna.Framework.Rectangle(eventTypeLabel.Right + 2, eventTypeLabel.Y, 20, 18);
            var eventTypePrev = new Microsoft.Xna.Framework.Rectangle(eventTypeLabel.Right - 44, eventTypeLabel.Y, 20, 18);
            var eventTypeNext = new Microsoft.Xna.Framework.Rectangle(eventTypeLabel.Right - 20, eventTypeLabel.Y, 20, 18);
            // Rows without a help button run to the body's right edge, so their arrows land 24
            // pixels further right than the type row's arrows: 950 and 974 here against 926 and
            // 950.
            var targetLabel = new Microsoft.Xna.Framework.Rectangle(infoX, eventTypeLabel.Bottom + 4, bodyWidth - (infoX - bodyX), 18);
            var targetPrev = new Microsoft.Xna.Framework.Rectangle(targetLabel.Right - 44, targetLabel.Y, 20, 18);
            var targetNext = new Microsoft.Xna.Framework.Rectangle(targetLabel.Right - 20, targetLabel.Y, 20, 18);

            // Conditions sub-list (between Events and Actions)
            rowY = eventListRect.Bottom + 12;
            // The conditions block starts 12 pixels under the events list rather than at NextRow's
            // running rowY: 206 + 12 = 218 in the example.
            var condLabel = new Microsoft.Xna.Framework.Rectangle(bodyX, rowY, bodyWidth, 18);
            var condPrev = new Microsoft.Xna.Framework.Rectangle(condLabel.Right - 84, condLabel.Y, 20, 18);
            var condNext = new Microsoft.Xna.Framework.Rectangle(condLabel.Right - 62, condLabel.Y, 20, 18);
            var condAdd = new Microsoft.Xna.Framework.Rectangle(condLabel.Right - 40, condLabel.Y, 20, 18);
            var condRemove = new Microsoft.Xna.Framework.Rectangle(condLabel.Right - 18, condLabel.Y, 20, 18);
            var condListTop = condLabel.Bottom + 4;
            var condListRect = new Microsoft.Xna.Framework.Rectangle(bodyX, condListTop, 280, 112);
            var condUp = new Microsoft.Xna.Framework.Rectangle(condListRect.Right + 4, condListTop, 30, 18);
            var condDown = new Microsoft.Xna.Framework.Rectangle(condListRect.Right + 4, condListTop + 22, 30, 18);
            // Condition selectors start level with the top of the condition list, mirroring the
            // event type and target rows beside the event list.
            var condTypeLabel = new Microsoft.Xna.Framework.Rectangle(infoX, condListTop, bodyWidth - (infoX - bodyX) - 24, 18);
            var condTypeHelp = new Microsoft.Xna.Framework.Rectangle(condTypeLabel.Right + 2, condTypeLabel.Y, 20, 18);
            var condTypePrev = new Microsoft.Xna.Framework.Rectangle(condTypeLabel.Right - 44, condTypeLabel.Y, 20, 18);
            var condTypeNext = new Microsoft.Xna.Framework.Rectangle(condTypeLabel.Right - 20, condTypeLabel.Y, 20, 18);
            var condEntityLabel = new Microsoft.Xna.Framework.Rectangle(infoX, condTypeLabel.Bottom + 4, bodyWidth - (infoX - bodyX), 18);
            var condEntityPrev = new Microsoft.Xna.Framework.Rectangle(condEntityLabel.Right - 44, condEntityLabel.Y, 20, 18);
            var condEntityNext = new Microsoft.Xna.Framework.Rectangle(condEntityLabel.Right - 20, condEntityLabel.Y, 20, 18);
            var condEntityEdit = new Microsoft.Xna.Framework.Rectangle(condEntityLabel.Right - 50, condEntityLabel.Y, 44, 18);
            var condValueLabel = new Microsoft.Xna.Framework.Rectangle(infoX, condEntityLabel.Bottom + 4, bodyWidth - (infoX - bodyX), 18);
            var condValuePrev = new Microsoft.Xna.Framework.Rectangle(condValueLabel.Right - 44, condValueLabel.Y, 20, 18);
            var condValueNext = new Microsoft.Xna.Framework.Rectangle(condValueLabel.Right - 20, condValueLabel.Y, 20, 18);

            // Actions sub-list (after Conditions)
            rowY = condListRect.Bottom + 12;
            // Actions start 12 pixels under the conditions list, at y 364 in the example, and
            // repeat the same header, list and selector pattern.
            var actLabel = new Microsoft.Xna.Framework.Rectangle(bodyX, rowY, bodyWidth, 18);
            var actPrev = new Microsoft.Xna.Framework.Rectangle(actLabel.Right - 84, actLabel.Y, 20, 18);
            var actNext = new Microsoft.Xna.Framework.Rectangle(actLabel.Right - 62, actLabel.Y, 20, 18);
            var actAdd = new Microsoft.Xna.Framework.Rectangle(actLabel.Right - 40, actLabel.Y, 20, 18);
            var actRemove = new Microsoft.Xna.Framework.Rectangle(actLabel.Right - 18, actLabel.Y, 20, 18);
            var actListTop = actLabel.Bottom + 4;
            var actListRect = new Microsoft.Xna.Framework.Rectangle(bodyX, actListTop, 280, 112);
            var actUp = new Microsoft.Xna.Framework.Rectangle(actListRect.Right + 4, actListTop, 30, 18);
            var actDown = new Microsoft.Xna.Framework.Rectangle(actListRect.Right + 4, actListTop + 22, 30, 18);
            var actTypeLabel = new Microsoft.Xna.Framework.Rectangle(infoX, actListTop, bodyWidth - (infoX - bodyX) - 24, 18);
            var actTypeHelp = new Microsoft.Xna.Framework.Rectangle(actTypeLabel.Right + 2, actTypeLabel.Y, 20, 18);
            var actTypePrev = new Microsoft.Xna.Framework.Rectangle(actTypeLabel.Right - 44, actTypeLabel.Y, 20, 18);
            var actTypeNext = new Microsoft.Xna.Framework.Rectangle(actTypeLabel.Right - 20, actTypeLabel.Y, 20, 18);
            var actEntityLabel = new Microsoft.Xna.Framework.Rectangle(infoX, actTypeLabel.Bottom + 4, bodyWidth - (infoX - bodyX), 18);
            var actEntityPrev = new Microsoft.Xna.Framework.Rectangle(actEntityLabel.Right - 44, actEntityLabel.Y, 20, 18);
            var actEntityNext = new Microsoft.Xna.Framework.Rectangle(actEntityLabel.Right - 20, actEntityLabel.Y, 20, 18);
            var actEntityEdit = new Microsoft.Xna.Framework.Rectangle(actEntityLabel.Right - 50, actEntityLabel.Y, 44, 18);
            var actValueLabel = new Microsoft.Xna.Framework.Rectangle(infoX, actEntityLabel.Bottom + 4, bodyWidth - (infoX - bodyX), 18);
            var actValuePrev = new Microsoft.Xna.Framework.Rectangle(actValueLabel.Right - 44, actValueLabel.Y, 20, 18);
            var actValueNext = new Microsoft.Xna.Framework.Rectangle(actValueLabel.Right - 20, actValueLabel.Y, 20, 18);
            // Actions get two rows more than conditions, a secondary selector and a
            // player-position label, at y 452 and 474 in the example.
            var actSecondaryLabel = new Microsoft.Xna.Framework.Rectangle(infoX, actValueLabel.Bottom + 4, bodyWidth - (infoX - bodyX), 18);
            var actSecondaryPrev = new Microsoft.Xna.Framework.Rectangle(actSecondaryLabel.Right - 44, actSecondaryLabel.Y, 20, 18);
            var actSecondaryNext = new Microsoft.Xna.Framework.Rectangle(actSecondaryLabel.Right - 20, actSecondaryLabel.Y, 20, 18);
            var actPlayerPosLabel = new Microsoft.Xna.Framework.Rectangle(infoX, actSecondaryLabel.Bottom + 4, bodyWidth - (infoX - bodyX), 18);
            var actPlayerPosRoomMinus = new Microsoft.Xna.Framework.Rectangle(actPlayerPosLabel.X, actPlayerPosLabel.Y + 20, 24, 18);
            var actPlayerPosRoomPlus = new Microsoft.Xna.Framework.Rectangle(actPlayerPosLabel.X + 26, actPlayerPosLabel.Y + 20, 24, 18);
            var actPlayerPosXMinus = new Microsoft.Xna.Framework.Rectangle(actPlayerPosLabel.X + 60, actPlayerPosLabel.Y + 20, 24, 18);
            var actPlayerPosXPlus = new Microsoft.Xna.Framework.Rectangle(actPlayerPosLabel.X + 86, actPlayerPosLabel.Y + 20, 24, 18);
            var actPlayerPosYMinus = new Microsoft.Xna.Framework.Rectangle(actPlayerPosLabel.X + 120, actPlayerPosLabel.Y + 20, 24, 18);
            var actPlayerPosYPlus = new Microsoft.Xna.Framework.Rectangle(actPlayerPosLabel.X + 146, actPlayerPosLabel.Y + 20, 24, 18);
            // Skips both the label and its button line (18 + 2 + 18 plus a 4-pixel gap) so the
            // next row clears them: 474 + 42 = 516.
            rowY = actPlayerPosLabel.Y + 42;

            // Keeps the room row from starting above the event list's bottom; after the action
            // rows rowY is normally lower already, 516 against 210 in the example.
            rowY = System.Math.Max(rowY, eventListRect.Bottom + 4);
            var roomLabel = new Microsoft.Xna.Framework.Rectangle(infoX, rowY, bodyWidth - (infoX - bodyX), 18);
            var roomMinus = new Microsoft.Xna.Framework.Rectangle(roomLabel.Right - 44, roomLabel.Y, 20, 18);
            var roomPlus = new Microsoft.Xna.Framework.Rectangle(roomLabel.Right - 20, roomLabel.Y, 20, 18);
            rowY = roomLabel.Bottom + 4;
            // The rectangle row uses the same two-line pattern with four minus/plus pairs for X,
            // Y, W and H; the last pair ends 230 pixels right of the label's left edge.
            var rectLabel = new Microsoft.Xna.Framework.Rectangle(infoX, rowY, bodyWidth - (infoX - bodyX), 18);
            var rectXMinus = new Microsoft.Xna.Framework.Rectangle(rectLabel.X, rectLabel.Y + 20, 24, 18);
            var rectXPlus = new Microsoft.Xna.Framework.Rectangle(rectLabel.X + 26, rectLabel.Y + 20, 24, 18);
            var rectYMinus = new Microsoft.Xna.Framework.Rectangle(rectLabel.X + 60, rectLabel.Y + 20, 24, 18);
            var rectYPlus = new Microsoft.Xna.Framework.Rectangle(rectLabel.X + 86, rectLabel.Y + 20, 24, 18);
            var rectWMinus = new Microsoft.Xna.Framework.Rectangle(rectLabel.X + 120, rectLabel.Y + 20, 24, 18);
            var rectWPlus = new Microsoft.Xna.Framework.Rectangle(rectLabel.X + 146, rectLabel.Y + 20, 24, 18);
            var rectHMinus = new Microsoft.Xna.Framework.Rectangle(rectLabel.X + 180, rectLabel.Y + 20, 24, 18);
            var rectHPlus = new Microsoft.Xna.Framework.Rectangle(rectLabel.X + 206, rectLabel.Y + 20, 24, 18);
            rowY = rectLabel.Y + 42;
            // The timer row follows the rectangle's button line; in the example it spans y 580 to
            // 598, just inside the 600-high panel.
            var timerLabel = new Microsoft.Xna.Framework.Rectangle(infoX, rowY, bodyWidth - (infoX - bodyX), 18);
            var timerMinus = new Microsoft.Xna.Framework.Rectangle(timerLabel.Right - 44, timerLabel.Y, 20, 18);
            var timerPlus = new Microsoft.Xna.Framework.Rectangle(timerLabel.Right - 20, timerLabel.Y, 20, 18);

            // Arguments are positional and must match the Layout constructor's parameter order
            // exactly, since swapping two rectangles still compiles but moves the controls.
            return new Layout(
                titleRect,
                addTrigger, duplicateTrigger, deleteTrigger, listRect, bodyRect,
                eventLabel, eventPrev, eventNext, eventAdd, eventRemove, eventListRect, eventUp, eventDown,
                eventTypeLabel, eventTypeHelp, eventTypePrev, eventTypeNext,
                targetLabel, targetPrev, targetNext, enabledToggle,
                roomLabel, roomMinus, roomPlus,
                rectLabel, rectXMinus, rectXPlus, rectYMinus, rectYPlus, rectWMinus, rectWPlus, rectHMinus, rectHPlus,
                timerLabel, timerMinus, timerPlus,
                condLabel, condPrev, condNext, condAdd, condRemove, condListRect, condUp, condDown,
                condTypeLabel, condTypeHelp, condTypePrev, condTypeNext,
                condEntityLabel, condEntityPrev, condEntityNext, condEntityEdit,
                condValueLabel, condValuePrev, condValueNext,
                actLabel, actPrev, actNext, actAdd, actRemove, actListRect, actUp, actDown,
                actTypeLabel, actTypeHelp, actTypePrev, actTypeNext,
                actEntityLabel, actEntityPrev, actEntityNext, actEntityEdit,
                actValueLabel, actValuePrev, actValueNext,
                actSecondaryLabel, actSecondaryPrev, actSecondaryNext,
                actPlayerPosLabel, actPlayerPosRoomMinus, actPlayerPosRoomPlus, actPlayerPosXMinus, actPlayerPosXPlus, actPlayerPosYMinus, actPlayerPosYPlus);
        }

        /// <summary>
        /// Subtracts 4 pixels of padding, divides by RowHeight truncating any partial row, and
        /// never returns less than 1, so an undersized list still shows one row. If RowHeight were
        /// 20, a 112-tall list would give (112 - 4) / 20 = 5.
        /// </summary>
        private static int GetVisibleRowCount(Microsoft.Xna.Framework.Rectangle rect)
            => System.Math.Max(1, (rect.Height - 4) / RowHeight);

        /// <summary>
        /// As a readonly struct, default(SelectorOption) skips the constructor and has null Id and
        /// Label, unlike any constructed option.
        /// </summary>
        public readonly struct SelectorOption
        {
            public string Id { get; }
            public string Label { get; }

            /// <summary>
            /// Creates a selector option used by the trigger editor dropdowns.
            /// Id is the stable value that gets written into trigger data; Label is only text shown in the UI.
            /// If no label is supplied, the id is reused as the label so the value remains visible and editable.
            /// </summary>
            public SelectorOption(string id, string label)
            {
                // A null id is stored as an empty string, so Id is never null on a constructed
                // option, and a null or whitespace label then falls back to that empty text.
                Id = id ?? string.Empty;
                Label = string.IsNullOrWhiteSpace(label) ? Id : label;
            }
        }

        /// <summary>
        /// Result of handling one input: Consumed, DataChanged and ListStateChanged are independent
        /// flags, and SelectedTriggerIndex is stored as given with no range check.
        /// </summary>
        public readonly struct UiResult
        {
            public bool Consumed { get; }
            public bool DataChanged { get; }
            /// <summary>
            /// True when the click changed UI-only selection/filter state and should not dirty or save trigger data.
            /// </summary>
            public bool ListStateChanged { get; }
            public int SelectedTriggerIndex { get; }

            /// <summary>
            /// listStateChanged defaults to false, so three-argument calls leave ListStateChanged
            /// false.
            /// </summary>
            public UiResult(bool consumed, bool dataChanged, int selectedTriggerIndex, bool listStateChanged = false)
            {
                Consumed = consumed;
                DataChanged = dataChanged;
                ListStateChanged = listStateChanged;
                SelectedTriggerIndex = selectedTriggerIndex;
            }
        }

        /// <summary>
        /// Editor-facing option sets that should stay in sync with the runtime trigger model.
        /// </summary>
        public readonly struct TriggerEditorLists
        {
            public System.Collections.Generic.IReadOnlyList<string> Events { get; }
            public System.Collections.Generic.IReadOnlyList<string> ConditionTypes { get; }
            public System.Collections.Generic.IReadOnlyList<string> ActionTypes { get; }
            public System.Collections.Generic.IReadOnlyList<string> EntityIds { get; }
            public System.Collections.Generic.IReadOnlyList<string> ItemIds { get; }
            public System.Collections.Generic.IReadOnlyList<string> DialogueIds { get; }
            public System.Collections.Generic.IReadOnlyList<string> AnimationIds { get; }
            public System.Collections.Generic.IReadOnlyList<string> AudioFiles { get; }
            public System.Collections.Generic.IReadOnlyList<string> KeyNames { get; }
            public System.Collections.Generic.IReadOnlyList<string> PresentationIds { get; }
            public System.Collections.Generic.IReadOnlyList<string> InputActions { get; }
            public System.Collections.Generic.IReadOnlyList<string> GameAreaFilterValues { get; }
            public System.Collections.Generic.IReadOnlyList<string> TriggerIds { get; }
            /// <summary>
            /// Unlike the plain string lists above, these hold SelectorOption pairs whose Id is
            /// what gets written and whose Label is what gets shown.
            /// </summary>
            public System.Collections.Generic.IReadOnlyList<SelectorOption> ItemOptions { get; }
            public System.Collections.Generic.IReadOnlyList<SelectorOption> EntityOptions { get; }
            public System.Collections.Generic.IReadOnlyList<SelectorOption> AnimatedEntityOptions { get; }
            public System.Collections.Generic.IReadOnlyList<SelectorOption> TriggerOptions { get; }
            /// <summary>
            /// The two dictionaries map a string key to that key's own option list, and
            /// RoomNamesById maps room ids to names for ResolveRoomName.
            /// </summary>
            public System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<SelectorOption>> EntityAnimationOptions { get; }
            public System.Collections.Generic.IReadOnlyList<SelectorOption> ModifiableTileOptions { get; }
            public System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<SelectorOption>> ModifiableTileAttributeOptions { get; }
            public System.Collections.Generic.IReadOnlyDictionary<int, string> RoomNamesById { get; }

            /// <summary>
            /// Stores each reference as passed, with no null checks or copying; the resolve methods
            /// below need RoomNamesById and ItemOptions to be non-null, which a default-constructed
            /// struct does not meet.
            /// </summary>
            public TriggerEditorLists(
                System.Collections.Generic.IReadOnlyList<string> events,
                System.Collections.Generic.IReadOnlyList<string> conditionTypes,
                System.Collections.Generic.IReadOnlyList<string> actionTypes,
                System.Collections.Generic.IReadOnlyList<string> entityIds,
                System.Collections.Generic.IReadOnlyList<string> itemIds,
                System.Collections.Generic.IReadOnlyList<string> dialogueIds,
                System.Collections.Generic.IReadOnlyList<string> animationIds,
                System.Collections.Generic.IReadOnlyList<string> audioFiles,
                System.Collections.Generic.IReadOnlyList<string> keyNames,
                System.Collections.Generic.IReadOnlyList<string> presentationIds,
                System.Collections.Generic.IReadOnlyList<string> inputActions,
                System.Collections.Generic.IReadOnlyList<string> gameAreaFilterValues,
                System.Collections.Generic.IReadOnlyList<string> triggerIds,
                System.Collections.Generic.IReadOnlyList<SelectorOption> itemOptions,
                System.Collections.Generic.IReadOnlyList<SelectorOption> entityOptions,
                System.Collections.Generic.IReadOnlyList<SelectorOption> animatedEntityOptions,
                System.Collections.Generic.IReadOnlyList<SelectorOption> triggerOptions,
                System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<SelectorOption>> entityAnimationOptions,
                System.Collections.Generic.IReadOnlyList<SelectorOption> modifiableTileOptions,
                System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<SelectorOption>> modifiableTileAttributeOptions,
                System.Collections.Generic.IReadOnlyDictionary<int, string> roomNamesById)
            {
                Events = events;
                ConditionTypes = conditionTypes;
                ActionTypes = actionTypes;
                EntityIds = entityIds;
                ItemIds = itemIds;
                DialogueIds = dialogueIds;
                AnimationIds = animationIds;
                AudioFiles = audioFiles;
                KeyNames = keyNames;
                PresentationIds = presentationIds;
                InputActions = inputActions;
                GameAreaFilterValues = gameAreaFilterValues;
                TriggerIds = triggerIds;
                ItemOptions = itemOptions;
                EntityOptions = entityOptions;
                AnimatedEntityOptions = animatedEntityOptions;
                TriggerOptions = triggerOptions;
                EntityAnimationOptions = entityAnimationOptions;
                ModifiableTileOptions = modifiableTileOptions;
                ModifiableTileAttributeOptions = modifiableTileAttributeOptions;
                RoomNamesById = roomNamesById;
            }

            public string ResolveRoomName(int roomId)
            {
                // Negative ids mean no specific room and print as "any"; zero and above are looked
                // up.
                if (roomId < 0)
                    return "any";
                // Missing or blank names fall back to a numbered label: with {3: "Cellar"}, id 3
                // gives "Cellar", id 7 gives "Room 7", and -1 gives "any".
                return RoomNamesById.TryGetValue(roomId, out var name) && !string.IsNullOrWhiteSpace(name)
                    ? name
                    : $"Room {roomId}";
            }

            /// <summary>
            /// Returns a clean display name for the given item id by looking it up
            /// in ItemOptions. Strips the [level X] suffix so users see "Iron Key"
            /// instead of "key-iron [level 3]" wherever a preview or summary is shown.
            /// </summary>
            public string ResolveItemName(string itemId)
            {
                // Null, empty or whitespace ids return an empty string before any scan.
                if (string.IsNullOrWhiteSpace(itemId)) return string.Empty;
                // Linear scan where the first case-insensitive match wins, so "KEY-IRON" finds an
                // option whose id is "key-iron".
                foreach (var opt in ItemOptions)
                {
                    if (string.Equals(opt.Id, itemId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        var label = opt.Label;
                        var bracket = label.IndexOf('[');
                        // Cuts at the first '[' only when it lies past index 0: "Iron Key [level
                        // 3]" becomes "Iron Key", while a label starting with '[' is returned
                        // whole.
                        return bracket > 0 ? label.Substring(0, bracket).Trim() : label;
                    }
                }
                // Ids with no matching option come back unchanged, so the raw id stays visible.
                return itemId;
            }
        }

        /// <summary>
        /// Static and readonly, so every editor shares the same three ids in this order.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyList<string> RecipeOptionIds = new[]
        {
            "recipe_use_item",
            "recipe_item_branch",
            "recipe_move_anim",
        };

        private sealed partial class Layout
        {
            /// <summary>
            /// Every rectangle is get-only, so a Layout is fixed once built; values are in the same
            /// coordinates as Bounds, as produced by BuildLayout.
            /// </summary>
            public Microsoft.Xna.Framework.Rectangle TitleRect { get; }
            public Microsoft.Xna.Framework.Rectangle AddTrigger { get; }
            public Microsoft.Xna.Framework.Rectangle DuplicateTrigger { get; }
            public Microsoft.Xna.Framework.Rectangle DeleteTrigger { get; }
            public Microsoft.Xna.Framework.Rectangle ListRect { get; }
            public Microsoft.Xna.Framework.Rectangle BodyRect { get; }
            public Microsoft.Xna.Framework.Rectangle EventLabel { get; }
            public Microsoft.Xna.Framework.Rectangle EventPrev { get; }
            public Microsoft.Xna.Framework.Rectangle EventNext { get; }
            public Microsoft.Xna.Framework.Rectangle EventAdd { get; }
            public Microsoft.Xna.Framework.Rectangle EventRemove { get; }
            public Microsoft.Xna.Framework.Rectangle EventListRect { get; }
            public Microsoft.Xna.Framework.Rectangle EventUp { get; }
            public Microsoft.Xna.Framework.Rectangle EventDown { get; }
            public Microsoft.Xna.Framework.Rectangle EventTypeLabel { get; }
            /// <summary>
            /// Sits 2 pixels past the end of EventTypeLabel, while EventTypePrev and EventTypeNext
            /// lie inside that label's right end.
            /// </summary>
            public Microsoft.Xna.Framework.Rectangle EventTypeHelp { get; }
            public Microsoft.Xna.Framework.Rectangle EventTypePrev { get; }
            public Microsoft.Xna.Framework.Rectangle EventTypeNext { get; }
            public Microsoft.Xna.Framework.Rectangle TargetLabel { get; }
            public Microsoft.Xna.Framework.Rectangle TargetPrev { get; }
            public Microsoft.Xna.Framework.Rectangle TargetNext { get; }
            /// <summary>
            /// EnabledToggle is the first body row, above the events header.
            /// </summary>
            public Microsoft.Xna.Framework.Rectangle EnabledToggle { get; }
            public Microsoft.Xna.Framework.Rectangle RoomLabel { get; }
            public Microsoft.Xna.Framework.Rectangle RoomMinus { get; }
            public Microsoft.Xna.Framework.Rectangle RoomPlus { get; }
            public Microsoft.Xna.Framework.Rectangle RectLabel { get; }
            public Microsoft.Xna.Framework.Rectangle RectXMinus { get; }
            public Microsoft.Xna.Framework.Rectangle RectXPlus { get; }
            public Microsoft.Xna.Framework.Rectangle RectYMinus { get; }
            public Microsoft.Xna.Framework.Rectangle RectYPlus { get; }
            public Microsoft.Xna.Framework.Rectangle RectWMinus { get; }
            public Microsoft.Xna.Framework.Rectangle RectWPlus { get; }
            public Microsoft.Xna.Framework.Rectangle RectHMinus { get; }
            public Microsoft.Xna.Framework.Rectangle RectHPlus { get; }
            public Microsoft.Xna.Framework.Rectangle TimerLabel { get; }
            public Microsoft.Xna.Framework.Rectangle TimerMinus { get; }
            public Microsoft.Xna.Framework.Rectangle TimerPlus { get; }
            // Conditions sub-list (between Time and Actions)
            public Microsoft.Xna.Framework.Rectangle CondLabel { get; }
            public Microsoft.Xna.Framework.Rectangle CondPrev { get; }
            public Microsoft.Xna.Framework.Rectangle CondNext { get; }
            public Microsoft.Xna.Framework.Rectangle CondAdd { get; }
            public Microsoft.Xna.Framework.Rectangle CondRemove { get; }
            public Microsoft.Xna.Framework.Rectangle CondListRect { get; }
            public Microsoft.Xna.Framework.Rectangle CondUp { get; }
            public Microsoft.Xna.Framework.Rectangle CondDown { get; }
            public Microsoft.Xna.Framework.Rectangle CondTypeLabel { get; }
            public Microsoft.Xna.Framework.Rectangle CondTypeHelp { get; }
            public Microsoft.Xna.Framework.Rectangle CondTypePrev { get; }
            public Microsoft.Xna.Framework.Rectangle CondTypeNext { get; }
            public Microsoft.Xna.Framework.Rectangle CondEntityLabel { get; }
            public Microsoft.Xna.Framework.Rectangle CondEntityPrev { get; }
            public Microsoft.Xna.Framework.Rectangle CondEntityNext { get; }
            public Microsoft.Xna.Framework.Rectangle CondEntityEdit { get; }
            public Microsoft.Xna.Framework.Rectangle CondValueLabel { get; }
            public Microsoft.Xna.Framework.Rectangle CondValuePrev { get; }
            public Microsoft.Xna.Framework.Rectangle CondValueNext { get; }
            // Actions sub-list (after Conditions)
            public Microsoft.Xna.Framework.Rectangle ActLabel { get; }
            public Microsoft.Xna.Framework.Rectangle ActPrev { get; }
            public Microsoft.Xna.Framework.Rectangle ActNext { get; }
            public Microsoft.Xna.Framework.Rectangle ActAdd { get; }
            public Microsoft.Xna.Framework.Rectangle ActRemove { get; }
            public Microsoft.Xna.Framework.Rectangle ActListRect { get; }
            public Microsoft.Xna.Framework.Rectangle ActUp { get; }
            public Microsoft.Xna.Framework.Rectangle ActDown { get; }
            public Microsoft.Xna.Framework.Rectangle ActTypeLabel { get; }
            public Microsoft.Xna.Framework.Rectangle ActTypeHelp { get; }
            public Microsoft.Xna.Framework.Rectangle ActTypePrev { get; }
            public Microsoft.Xna.Framework.Rectangle ActTypeNext { get; }
            public Microsoft.Xna.Framework.Rectangle ActEntityLabel { get; }
            public Microsoft.Xna.Framework.Rectangle ActEntityPrev { get; }
            public Microsoft.Xna.Framework.Rectangle ActEntityNext { get; }
            public Microsoft.Xna.Framework.Rectangle ActEntityEdit { get; }
        }

        /// <summary>
        /// Opens a text edit on one player-position field with the caret after the initial text,
        /// and clears the action flag, condition flag, condition room and trigger name edit flags
        /// so none of them stays open alongside it. initialValue must be non-null, since its Length
        /// is read.
        /// </summary>
        private void StartPlayerPosEdit(PlayerPosField field, string initialValue)
        {
            _editingPlayerPosField = field;
            _playerPosEditText = initialValue;
            // Set after the text so the caret counts the new text: an initial "12.5" puts it at 4.
            _playerPosCaretPosition = _playerPosEditText.Length;

            _editingActionFlagName = false;
            _editingActionFlagValue = false;
            _editingConditionFlagName = false;
            _editingConditionRoomId = false;
            _editingTriggerName = false;
        }

        /// <summary>
        /// Writes the parsed edit text into the given action for whichever field is open;
        /// unparsable text leaves the action unchanged, and the edit is not closed and its text not
        /// cleared here.
        /// </summary>
        private void ApplyPlayerPosEdit(Data.TriggerActionData act)
        {
            // A field value outside these three cases matches nothing and writes nothing.
            switch (_editingPlayerPosField)
            {
                case PlayerPosField.Room:
                    // Room uses int.TryParse with the current culture, so "12.0" fails and RoomId
                    // keeps its value; negatives clamp to 0, so "-3" stores 0.
                    if (int.TryParse(_playerPosEditText, out var roomId))
                        act.RoomId = System.Math.Max(0, roomId);
                    break;
                case PlayerPosField.X:
                    // X and Y parse with the invariant culture and Float style, so "1.5" and "1e2"
                    // give 1.5 and 100, while "1,5" fails and the old value stays; no clamping is
                    // applied.
                    if (float.TryParse(
                            _playerPosEditText,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var x))
                        act.X = x;
                    break;
                case PlayerPosField.Y:
                    if (float.TryParse(
                            _playerPosEditText,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var y))
                        act.Y = y;
                    break;
            }
        }

        /// <summary>
        /// Draws a boxed text field whose fill, outline and text color all switch together when
        /// editing is true; no caret is drawn here.
        /// </summary>
        private void DrawEditableField(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, Microsoft.Xna.Framework.Rectangle rect, string text, bool editing)
        {
            // Multiplying a Color by a float scales all four channels, so Black * 0.6f gives a
            // translucent black fill and White * 0.4f a faint outline.
            var bg = editing ? Microsoft.Xna.Framework.Color.DarkSlateGray : Microsoft.Xna.Framework.Color.Black * 0.6f;
            spriteBatch.Draw(_pixel, rect, bg);
            DrawRectOutline(spriteBatch, rect, editing ? Microsoft.Xna.Framework.Color.Yellow * 0.8f : Microsoft.Xna.Framework.Color.White * 0.4f);

            DrawLabel(spriteBatch, rect, text, editing ? Microsoft.Xna.Framework.Color.Yellow : Microsoft.Xna.Framework.Color.White);
        }
    }
}
