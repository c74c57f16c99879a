/*
 * Turns trigger action data and the editor's lookup lists into dropdown choices, keeps an action's
 * entity, tile, attribute and value fields pointing at choices that exist, and computes the pixel
 * rectangles for every panel and button in the editor. The option helpers run in a fixed order:
 * the entity or tile list is picked first, and the value list is then looked up from the id just
 * chosen, so callers must settle the entity or tile before the value. BuildLayout derives every
 * rectangle from Bounds alone, and drawing and hit-testing code elsewhere in the class reads the
 * resulting Layout. The player-position helpers share the _editingPlayerPosField,
 * _playerPosEditText and _playerPosCaretPosition fields: StartPlayerPosEdit fills them and
 * ApplyPlayerPosEdit parses them back into the action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;

namespace Selvador.UI
{
    public sealed partial class TriggerEditor
    {
        /// <summary>
        /// One dropdown entry: Id is the value written into the data, and Label is the text shown
        /// in the list.
        /// </summary>
        public readonly struct SelectorOption
        {
            public string Id { get; }
            public string Label { get; }

            /// <summary>
            /// A null id becomes an empty string, and a null or whitespace label falls back to the
            /// id, so an option never draws as blank unless its id is also empty.
            /// </summary>
            public SelectorOption(string id, string label)
            {
                Id = id ?? string.Empty;
                Label = string.IsNullOrWhiteSpace(label) ? Id : label;
            }
        }
        /// <summary>
        /// Result of one input pass: whether the input was handled, whether trigger data was
        /// edited, and which trigger index is selected afterwards.
        /// </summary>
        public readonly struct UiResult
        {
            public bool Consumed { get; }
            public bool DataChanged { get; }
            public int SelectedTriggerIndex { get; }

            public UiResult(bool consumed, bool dataChanged, int selectedTriggerIndex)
            {
                Consumed = consumed;
                DataChanged = dataChanged;
                SelectedTriggerIndex = selectedTriggerIndex;
            }
        }

        public readonly partial struct TriggerEditorLists
        {
            /// <summary>
            /// Plain string lists feed the text-based pickers. The SelectorOption lists and
            /// dictionaries below feed the id/label dropdowns, and the dictionaries are keyed by
            /// entity id or tile id.
            /// </summary>
            public IReadOnlyList<string> Events { get; }
            public IReadOnlyList<string> ConditionTypes { get; }
            public IReadOnlyList<string> ActionTypes { get; }
            public IReadOnlyList<string> EntityIds { get; }
            public IReadOnlyList<string> ItemIds { get; }
            public IReadOnlyList<string> DialogueIds { get; }
            public IReadOnlyList<string> AnimationIds { get; }
            public IReadOnlyList<string> AudioFiles { get; }
            public IReadOnlyList<string> KeyNames { get; }
            public IReadOnlyList<string> PresentationIds { get; }
            public IReadOnlyList<string> InputActions { get; }
            public IReadOnlyList<string> TriggerIds { get; }
            public IReadOnlyList<SelectorOption> ItemOptions { get; }
            public IReadOnlyList<SelectorOption> EntityOptions { get; }
            public IReadOnlyList<SelectorOption> AnimatedEntityOptions { get; }
            public IReadOnlyList<SelectorOption> TriggerOptions { get; }
            public IReadOnlyDictionary<string, IReadOnlyList<SelectorOption>> EntityAnimationOptions { get; }
            public IReadOnlyList<SelectorOption> ModifiableTileOptions { get; }
            public IReadOnlyDictionary<string, IReadOnlyList<SelectorOption>> ModifiableTileAttributeOptions { get; }
        }

        /// <summary>
        /// Picks the entity-slot dropdown list for an action. The checks run in order and the first
        /// match wins: set_tile_attributes always gets tiles, even if one of the dropdown
        /// predicates would also match it. An action that matches none of the cases gets an empty
        /// array, which callers treat as "no choices".
        /// </summary>
        private static IReadOnlyList<SelectorOption> GetActionEntitySelectorOptions(TriggerActionData act, TriggerEditorLists lists)
        {
            var actionType = Normalize(act.Type);
            if (actionType == "set_tile_attributes")
            {
                return lists.ModifiableTileOptions;
            }

            if (ActionUsesEntityDropdown(act))
            {
                return lists.AnimatedEntityOptions;
            }

            if (ActionUsesTriggerDropdown(act))
            {
                return lists.TriggerOptions;
            }

            if (ActionUsesItemDropdown(act))
            {
                return lists.ItemOptions;
            }

            return Array.Empty<SelectorOption>();
        }

        /// <summary>
        /// Picks the value-slot dropdown list. For set_tile_attributes it uses the attribute list
        /// of the chosen tile, and for animation-value actions it uses the chosen entity's
        /// animations.
        /// </summary>
        private static IReadOnlyList<SelectorOption> GetActionValueSelectorOptions(TriggerActionData act, TriggerEditorLists lists)
        {
            if (Normalize(act.Type) == "set_tile_attributes")
            {
                // TileId takes priority, and EntityId is used only while TileId is still blank, so
                // an action whose tile was never set can still find its attribute list.
                var tileId = string.IsNullOrWhiteSpace(act.TileId) ? act.EntityId : act.TileId;
                // A blank id or a tile with no entry in the dictionary gives an empty list rather
                // than an exception.
                if (!string.IsNullOrWhiteSpace(tileId) &&
                    lists.ModifiableTileAttributeOptions.TryGetValue(tileId, out var options))
                {
                    return options;
                }
                return Array.Empty<SelectorOption>();
            }

            if (ActionUsesAnimationValueDropdown(act))
            {
                return GetEntityAnimationSelectorOptions(lists, act.EntityId);
            }

            return Array.Empty<SelectorOption>();
        }

        /// <summary>
        /// Returns the entity's own animation list only when it exists and has at least one entry.
        /// Otherwise it falls back to every id in AnimationIds.
        /// </summary>
        private static IReadOnlyList<SelectorOption> GetEntityAnimationSelectorOptions(TriggerEditorLists lists, string? entityId)
        {
            if (!string.IsNullOrWhiteSpace(entityId) &&
                lists.EntityAnimationOptions.TryGetValue(entityId, out var options) &&
                options.Count > 0)
            {
                return options;
            }

            // Fallback options use each animation id as both id and label, and a new list is built
            // on each call.
            return lists.AnimationIds.Select(id => new SelectorOption(id, id)).ToList();
        }

        /// <summary>
        /// Makes sure the Value of an animation-value action names one of its current options.
        /// Because the options depend on EntityId, the entity must already be valid when this runs.
        /// </summary>
        private static void EnsureSetEntityAnimationValueIsValid(TriggerActionData act, TriggerEditorLists lists)
        {
            if (!ActionUsesAnimationValueDropdown(act))
            {
                return;
            }

            var options = GetActionValueSelectorOptions(act, lists);
            // With no options at all, the value is cleared instead of keeping a name that cannot
            // be picked.
            if (options.Count == 0)
            {
                act.Value = string.Empty;
                return;
            }

            // The match ignores case, so "Walk" keeps the value when the option is "walk". A value
            // that matches nothing is replaced by the first option: with options [idle, walk] and
            // Value "run", Value becomes "idle".
            if (!options.Any(option => string.Equals(option.Id, act.Value, StringComparison.OrdinalIgnoreCase)))
            {
                act.Value = options[0].Id;
            }
        }

        /// <summary>
        /// Full validation for set_tile_attributes actions. It is an instance method because it
        /// also clamps _selectedTileAttributeIndex, the row chosen in the attribute change list.
        /// The steps are: pick the tile, snap it to a known tile, mirror it into EntityId, then
        /// snap every attribute change to that tile's attribute list.
        /// </summary>
        private void EnsureSetTileAttributesDefaults(TriggerActionData act, TriggerEditorLists lists)
        {
            if (Normalize(act.Type) != "set_tile_attributes")
            {
                return;
            }

            // Seeds TileId from EntityId so that data which stored the tile only in EntityId keeps
            // its choice.
            if (string.IsNullOrWhiteSpace(act.TileId))
            {
                act.TileId = act.EntityId;
            }

            var tileOptions = GetActionEntitySelectorOptions(act, lists);
            // With no modifiable tiles at all, the tile and every pending change are dropped and
            // the selection resets to row 0.
            if (tileOptions.Count == 0)
            {
                act.TileId = string.Empty;
                act.TileAttributeChanges.Clear();
                _selectedTileAttributeIndex = 0;
                return;
            }

            // An unknown tile (matched ignoring case) is replaced by the first tile option.
            if (!tileOptions.Any(option => string.Equals(option.Id, act.TileId, StringComparison.OrdinalIgnoreCase)))
            {
                act.TileId = tileOptions[0].Id;
            }

            // EntityId is kept equal to TileId so that code reading either field sees the same
            // tile. The attribute lookup below must run after this, because it reads the tile id
            // just settled.
            act.EntityId = act.TileId;
            var attributeOptions = GetActionValueSelectorOptions(act, lists);
            // If the chosen tile has no editable attributes, the change list is emptied, because
            // none of its entries could be valid.
            if (attributeOptions.Count == 0)
            {
                act.TileAttributeChanges.Clear();
                _selectedTileAttributeIndex = 0;
                return;
            }

            // An empty change list gets one starter entry, the first attribute with target "0", so
            // the editor always has a row to show.
            if (act.TileAttributeChanges.Count == 0)
            {
                act.TileAttributeChanges.Add(new TileAttributeChangeData
                {
                    AttributePath = attributeOptions[0].Id,
                    TargetValue = "0"
                });
            }

            for (int i = 0; i < act.TileAttributeChanges.Count; i++)
            {
                var change = act.TileAttributeChanges[i];
                // Each change whose path is not an attribute of this tile is moved to the first
                // attribute. Its target value is left as it was unless it is blank.
                if (!attributeOptions.Any(option => string.Equals(option.Id, change.AttributePath, StringComparison.OrdinalIgnoreCase)))
                {
                    change.AttributePath = attributeOptions[0].Id;
                }

                if (string.IsNullOrWhiteSpace(change.TargetValue))
                {
                    change.TargetValue = "0";
                }
            }

            // Keeps the selected row inside the list. With 3 changes and index 5, it clamps to 2.
            // The Math.Max guard keeps the upper bound at 0 when the list is empty, so the clamp
            // never receives a max below its min.
            _selectedTileAttributeIndex = Math.Clamp(_selectedTileAttributeIndex, 0, Math.Max(0, act.TileAttributeChanges.Count - 1));
        }

        /// <summary>
        /// Light defaults applied when an action's type changes. Unlike
        /// EnsureSetTileAttributesDefaults, it only fills in fields and does no tile or attribute
        /// validation.
        /// </summary>
        private static void ApplyActionTypeDefaults(TriggerActionData act, TriggerEditorLists lists)
        {
            var actionType = Normalize(act.Type);
            if (actionType == "set_tile_attributes")
            {
                // Only seeds TileId here. Snapping to a real tile and attribute happens in
                // EnsureSetTileAttributesDefaults.
                if (string.IsNullOrWhiteSpace(act.TileId))
                {
                    act.TileId = act.EntityId;
                }
                return;
            }

            if (actionType == "set_inventory_max_slots")
            {
                // A blank slot count defaults to "3". A value that is already set is kept as it
                // is, even if it is not a number.
                if (string.IsNullOrWhiteSpace(act.Value))
                {
                    act.Value = "3";
                }
                return;
            }

            if (!ActionUsesEntityDropdown(act))
            {
                return;
            }

            // For entity-dropdown actions the entity is snapped to the option list (matched
            // ignoring case) before the animation value is checked, because the value options
            // depend on the entity.
            var options = GetActionEntitySelectorOptions(act, lists);
            if (!options.Any(option => string.Equals(option.Id, act.EntityId, StringComparison.OrdinalIgnoreCase)))
            {
                // FirstOrDefault on an empty list yields a default SelectorOption whose Id is
                // null, since the constructor never ran. The ?? turns that into an empty string.
                act.EntityId = options.FirstOrDefault().Id ?? string.Empty;
            }

            EnsureSetEntityAnimationValueIsValid(act, lists);
        }

        /// <summary>
        /// Draws an open dropdown list below or around labelRect, as sized by
        /// GetSelectorDropdownRect for the option count. It shows up to eight options starting at
        /// the scroll index. scroll is passed by ref but only read here.
        /// </summary>
        private void DrawSelectorDropdown(SpriteBatch spriteBatch, Rectangle labelRect, IReadOnlyList<SelectorOption> options, string currentId, ref int scroll)
        {
            var dropdown = GetSelectorDropdownRect(labelRect, options.Count);
            spriteBatch.Draw(_pixel, dropdown, Color.Black * 0.95f);
            DrawRectOutline(spriteBatch, dropdown, Color.White * 0.8f);

            const int entryHeight = TriggerEditor.RowHeight;
            // The first drawn option is never below index 0, and the last is capped at the option
            // count. With 20 options and scroll 4, options 4 through 11 are drawn.
            int start = Math.Max(0, scroll);
            int visible = 8;
            int endIndex = Math.Min(options.Count, scroll + visible);
            for (int i = start; i < endIndex; i++)
            {
                // Rows are placed relative to the first visible option, so the option at index
                // start always sits 2 pixels inside the top edge.
                int ry = dropdown.Y + 2 + (i - start) * entryHeight;
                var row = new Rectangle(dropdown.X + 2, ry, dropdown.Width - 4, entryHeight);
                // The current id is highlighted with a case-insensitive match, the same comparison
                // the validation helpers use.
                bool selected = string.Equals(options[i].Id, currentId, StringComparison.OrdinalIgnoreCase);
                if (selected)
                {
                    spriteBatch.Draw(_pixel, row, Color.DarkBlue * 0.7f);
                }
                DrawText(spriteBatch, Label(options[i].Label), new Vector2(row.X + 4, row.Y + 2), selected ? Color.Yellow : Color.White);
            }
        }

        /// <summary>
        /// Draws a 1-pixel border as four strips: top, bottom, left and right. The bottom and right
        /// strips sit on the last pixel inside the rectangle, so the outline never spills outside
        /// rect.
        /// </summary>
        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X + rect.Width - 1, rect.Y, 1, rect.Height), color);
        }

        /// <summary>
        /// Computes every editor rectangle from Bounds. A 200-pixel trigger list sits on the left
        /// under the header and the prev/next buttons. To its right, the body stacks the name and
        /// field rows, then three sections: conditions, condition entities and actions. Each
        /// section has a 280×112 list with stacked prev/next buttons to its right and an edit
        /// column that starts 50 pixels past the list. For Bounds (0,0,800,600): listRect is
        /// (6,50,200,544), bodyX is 212, bodyWidth is 582, and the edit columns start at x 542.
        /// </summary>
        private Layout BuildLayout()
        {
            const int colW = 200;
            const int rightWrap = 280;
            const int smallRowH = TriggerEditor.RowHeight;
            const int smallGap = 4;
            int bodyX;
            int bodyWidth;
            int rowY;

            int px = Bounds.X + 6;
            int py = Bounds.Y + 6;

            var header = new Rectangle(px, py, Bounds.Width - 12, smallRowH);
            var prevBtnRect = new Rectangle(px, py + 22, 44, smallRowH);
            var nextBtnRect = new Rectangle(px + 50, py + 22, 44, smallRowH);

            int listY = py + 44;
            // The list height never drops below 22 pixels, so a very short Bounds still leaves a
            // clickable list.
            int listH = Math.Max(22, Bounds.Bottom - 6 - listY);
            var listRect = new Rectangle(px, listY, colW, listH);
            bodyX = listRect.Right + 6;
            bodyWidth = Bounds.Width - (bodyX - Bounds.X) - 6;
            // rowY is shared state for the local Row function, so nameRow and fieldRow stack
            // downward from the top of the list in the order they are requested.
            rowY = listY;

            var selectedInfo = new Rectangle(bodyX, rowY, bodyWidth, Bounds.Bottom - rowY - 6);

            var nameRow = Row(smallRowH);
            var fieldRow = Row(smallRowH);
            // The four small field-row buttons are 20 pixels wide and anchored to the row's right
            // edge, at offsets 84, 62, 40 and RowHeight.
            var fieldTextRect = new Rectangle(fieldRow.Right - 84, fieldRow.Y, 20, smallRowH);
            var toggleEditRect = new Rectangle(fieldRow.Right - 62, fieldRow.Y, 20, smallRowH);
            var evtNextRect = new Rectangle(fieldRow.Right - 40, fieldRow.Y, 20, smallRowH);
            var evtPrevRect = new Rectangle(fieldRow.Right - smallRowH, fieldRow.Y, 20, smallRowH);

            int condRowY = fieldRow.Bottom + smallGap;
            var condListRect = new Rectangle(bodyX, condRowY, rightWrap, 112);
            var condPrevRect = new Rectangle(condListRect.Right + 4, condRowY, 30, smallRowH);
            var condNextRect = new Rectangle(condListRect.Right + 4, condRowY + 22, 30, smallRowH);
            int condEditX = condListRect.Right + 50;
            // The type editor is 24 pixels narrower than the column so the next button at Right +
            // 2 still fits inside the body. Prev and delete are drawn over the editor's own right
            // end.
            var condTypeEditRect = new Rectangle(condEditX, condRowY, bodyWidth - (condEditX - bodyX) - 24, smallRowH);
            var condTypeNextRect = new Rectangle(condTypeEditRect.Right + 2, condTypeEditRect.Y, 20, smallRowH);
            var condTypePrevRect = new Rectangle(condTypeEditRect.Right - 44, condTypeEditRect.Y, 20, smallRowH);
            var condTypeDeleteRect = new Rectangle(condTypeEditRect.Right - 20, condTypeEditRect.Y, 20, smallRowH);

            condRowY = condTypeEditRect.Bottom + smallGap;

            var condKeyMainRect = new Rectangle(condEditX, condRowY, bodyWidth - (condEditX - bodyX), smallRowH);
            var condKeyNextRect = new Rectangle(condKeyMainRect.Right - 44, condKeyMainRect.Y, 20, smallRowH);
            var condKeyPrevRect = new Rectangle(condKeyMainRect.Right - 20, condKeyMainRect.Y, 20, smallRowH);

            // Each following section starts 12 pixels below the previous section's list. Its
            // position therefore depends only on the list heights, not on how many edit rows the
            // section above has.
            rowY = condListRect.Bottom + 12;
            var condEntityHeaderRect = new Rectangle(bodyX, rowY, bodyWidth, smallRowH);
            var condEntityHeaderBtn1Rect = new Rectangle(condEntityHeaderRect.Right - 84, condEntityHeaderRect.Y, 20, smallRowH);
            var condEntityHeaderBtn2Rect = new Rectangle(condEntityHeaderRect.Right - 62, condEntityHeaderRect.Y, 20, smallRowH);
            var condEntityHeaderBtn3Rect = new Rectangle(condEntityHeaderRect.Right - 40, condEntityHeaderRect.Y, 20, smallRowH);
            var condEntityHeaderBtn4Rect = new Rectangle(condEntityHeaderRect.Right - smallRowH, condEntityHeaderRect.Y, 20, smallRowH);

            int condEntityRowY = condEntityHeaderRect.Bottom + smallGap;
            var condEntityListRect = new Rectangle(bodyX, condEntityRowY, rightWrap, 112);
            var condEntityPrevRect = new Rectangle(condEntityListRect.Right + 4, condEntityRowY, 30, smallRowH);
            var condEntityNextRect = new Rectangle(condEntityListRect.Right + 4, condEntityRowY + 22, 30, smallRowH);
            int condEntityEditX = condEntityListRect.Right + 50;
            var condEntityEditRect = new Rectangle(condEntityEditX, condEntityRowY, bodyWidth - (condEntityEditX - bodyX) - 24, smallRowH);
            var condEntityNextRectBtn = new Rectangle(condEntityEditRect.Right + 2, condEntityEditRect.Y, 20, smallRowH);
            var condEntityPrevRectBtn = new Rectangle(condEntityEditRect.Right - 44, condEntityEditRect.Y, 20, smallRowH);
            var condEntityDeleteRect = new Rectangle(condEntityEditRect.Right - 20, condEntityEditRect.Y, 20, smallRowH);

            condEntityRowY = condEntityEditRect.Bottom + smallGap;
            var condFlagRect = new Rectangle(condEntityEditX, condEntityRowY, bodyWidth - (condEntityEditX - bodyX), smallRowH);
            var condFlagPrevRect = new Rectangle(condFlagRect.Right - 44, condFlagRect.Y, 20, smallRowH);
            var condFlagNextRect = new Rectangle(condFlagRect.Right - 20, condFlagRect.Y, 20, smallRowH);
            // The flag toggle is 44 pixels wide and starts 50 pixels from the right edge, so it
            // overlaps the prev/next pair in the same row.
            var condFlagToggleRect = new Rectangle(condFlagRect.Right - 50, condFlagRect.Y, 44, smallRowH);

            condEntityRowY = condFlagRect.Bottom + smallGap;
            var condRoomEditRect = new Rectangle(condEntityEditX, condEntityRowY, bodyWidth - (condEntityEditX - bodyX), smallRowH);
            var condRoomNextRect = new Rectangle(condRoomEditRect.Right - 44, condRoomEditRect.Y, 20, smallRowH);
            var condRoomPrevRect = new Rectangle(condRoomEditRect.Right - 20, condRoomEditRect.Y, 20, smallRowH);

            rowY = condEntityListRect.Bottom + 12;
            var actHeaderRect = new Rectangle(bodyX, rowY, bodyWidth, smallRowH);
            var actHeaderBtn1Rect = new Rectangle(actHeaderRect.Right - 84, actHeaderRect.Y, 20, smallRowH);
            var actHeaderBtn2Rect = new Rectangle(actHeaderRect.Right - 62, actHeaderRect.Y, 20, smallRowH);
            var actHeaderBtn3Rect = new Rectangle(actHeaderRect.Right - 40, actHeaderRect.Y, 20, smallRowH);
            var actHeaderBtn4Rect = new Rectangle(actHeaderRect.Right - smallRowH, actHeaderRect.Y, 20, smallRowH);

            int actRowY = actHeaderRect.Bottom + smallGap;
            var actListRect = new Rectangle(bodyX, actRowY, rightWrap, 112);
            var actListPrevRect = new Rectangle(actListRect.Right + 4, actRowY, 30, smallRowH);
            var actListNextRect = new Rectangle(actListRect.Right + 4, actRowY + 22, 30, smallRowH);
            int actionListLeft = actListRect.Right + 50;
            var actTypeMainRect = new Rectangle(actionListLeft, actRowY, bodyWidth - (actionListLeft - bodyX) - 24, smallRowH);
            var actTypeNextRect = new Rectangle(actTypeMainRect.Right + 2, actTypeMainRect.Y, 20, smallRowH);
            var actTypePrevRect = new Rectangle(actTypeMainRect.Right - 44, actTypeMainRect.Y, 20, smallRowH);
            var actTypeDeleteRect = new Rectangle(actTypeMainRect.Right - 20, actTypeMainRect.Y, 20, smallRowH);

            actRowY = actTypeMainRect.Bottom + smallGap;
            var actEntityRowRect = new Rectangle(actionListLeft, actRowY, bodyWidth - (actionListLeft - bodyX), smallRowH);
            var actEntityPrevRect = new Rectangle(actEntityRowRect.Right - 44, actEntityRowRect.Y, 20, smallRowH);
            var actEntityNextRect = new Rectangle(actEntityRowRect.Right - 20, actEntityRowRect.Y, 20, smallRowH);
            // The trigger-value box shares the entity row with the prev/next pair and covers the
            // same right-hand span.
            var actTriggerValueRect = new Rectangle(actEntityRowRect.Right - 50, actEntityRowRect.Y, 44, smallRowH);

            actRowY = actEntityRowRect.Bottom + smallGap;
            var actValueRowRect = new Rectangle(actionListLeft, actRowY, bodyWidth - (actionListLeft - bodyX), smallRowH);
            var actValuePrevRect = new Rectangle(actValueRowRect.Right - 44, actValueRowRect.Y, 20, smallRowH);
            var actValueNextRect = new Rectangle(actValueRowRect.Right - 20, actValueRowRect.Y, 20, smallRowH);

            actRowY = actValueRowRect.Bottom + smallGap;
            var actOptionRowRect = new Rectangle(actionListLeft, actRowY, bodyWidth - (actionListLeft - bodyX), smallRowH);
            var actOptionPrevRect = new Rectangle(actOptionRowRect.Right - 44, actOptionRowRect.Y, 20, smallRowH);
            var actOptionNextRect = new Rectangle(actOptionRowRect.Right - 20, actOptionRowRect.Y, 20, smallRowH);

            actRowY = actOptionRowRect.Bottom + smallGap;
            var actAnimRowRect = new Rectangle(actionListLeft, actRowY, bodyWidth - (actionListLeft - bodyX), smallRowH);
            // The frame-adjust buttons sit 20 pixels below the animation row's top, in three
            // dec/inc pairs at x offsets 0/26, 60/86 and 120/146.
            var animFrameDecBtnRect = new Rectangle(actAnimRowRect.X, actAnimRowRect.Y + 20, 24, smallRowH);
            var animFrameIncBtnRect = new Rectangle(actAnimRowRect.X + 26, actAnimRowRect.Y + 20, 24, smallRowH);
            var animFrameDecXBtnRect = new Rectangle(actAnimRowRect.X + 60, actAnimRowRect.Y + 20, 24, smallRowH);
            var animFrameIncXBtnRect = new Rectangle(actAnimRowRect.X + 86, actAnimRowRect.Y + 20, 24, smallRowH);
            var animFrameDecYBtnRect = new Rectangle(actAnimRowRect.X + 120, actAnimRowRect.Y + 20, 24, smallRowH);
            var animFrameIncYBtnRect = new Rectangle(actAnimRowRect.X + 146, actAnimRowRect.Y + 20, 24, smallRowH);

            rowY = actAnimRowRect.Y + 42;
            // The X row starts 42 pixels below the animation row, but never above 4 pixels past
            // the bottom of the condition list.
            rowY = Math.Max(rowY, condListRect.Bottom + 4);
            var actXRowRect = new Rectangle(actionListLeft, rowY, bodyWidth - (actionListLeft - bodyX), smallRowH);
            var actXDecBtnRect = new Rectangle(actXRowRect.Right - 44, actXRowRect.Y, 20, smallRowH);
            var actXIncBtnRect = new Rectangle(actXRowRect.Right - 20, actXRowRect.Y, 20, smallRowH);
            rowY = actXRowRect.Bottom + 4;
            var actOffsetRowRect = new Rectangle(actionListLeft, rowY, bodyWidth - (actionListLeft - bodyX), smallRowH);
            // The offset row uses the same pattern as the animation row, but with four dec/inc
            // pairs (A to D), the last pair at offsets 180/206.
            var offsetDecABtnRect = new Rectangle(actOffsetRowRect.X, actOffsetRowRect.Y + 20, 24, smallRowH);
            var offsetIncABtnRect = new Rectangle(actOffsetRowRect.X + 26, actOffsetRowRect.Y + 20, 24, smallRowH);
            var offsetDecBBtnRect = new Rectangle(actOffsetRowRect.X + 60, actOffsetRowRect.Y + 20, 24, smallRowH);
            var offsetIncBBtnRect = new Rectangle(actOffsetRowRect.X + 86, actOffsetRowRect.Y + 20, 24, smallRowH);
            var offsetDecCBtnRect = new Rectangle(actOffsetRowRect.X + 120, actOffsetRowRect.Y + 20, 24, smallRowH);
            var offsetIncCBtnRect = new Rectangle(actOffsetRowRect.X + 146, actOffsetRowRect.Y + 20, 24, smallRowH);
            var offsetDecDBtnRect = new Rectangle(actOffsetRowRect.X + 180, actOffsetRowRect.Y + 20, 24, smallRowH);
            var offsetIncDBtnRect = new Rectangle(actOffsetRowRect.X + 206, actOffsetRowRect.Y + 20, 24, smallRowH);
            rowY = actOffsetRowRect.Y + 42;
            var actYRowRect = new Rectangle(actionListLeft, rowY, bodyWidth - (actionListLeft - bodyX), smallRowH);
            var actYDecBtnRect = new Rectangle(actYRowRect.Right - 44, actYRowRect.Y, 20, smallRowH);
            var actYIncBtnRect = new Rectangle(actYRowRect.Right - 20, actYRowRect.Y, 20, smallRowH);

            // The arguments are matched to the Layout constructor by position, so their order here
            // must follow that constructor's parameter order. nameRow, for example, comes after
            // the condition key buttons, not first.
            return new Layout(
                    header,
                    prevBtnRect,
                    nextBtnRect,
                    listRect,
                    selectedInfo,
                    fieldRow,
                    fieldTextRect,
                    toggleEditRect,
                    evtNextRect,
                    evtPrevRect,
                    condListRect,
                    condPrevRect,
                    condNextRect,
                    condTypeEditRect,
                    condTypeNextRect,
                    condTypePrevRect,
                    condTypeDeleteRect,
                    condKeyMainRect,
                    condKeyNextRect,
                    condKeyPrevRect,
                    nameRow,
                    actXRowRect,
                    actXDecBtnRect,
                    actXIncBtnRect,
                    actOffsetRowRect,
                    offsetDecABtnRect,
                    offsetIncABtnRect,
                    offsetDecBBtnRect,
                    offsetIncBBtnRect,
                    offsetDecCBtnRect,
                    offsetIncCBtnRect,
                    offsetDecDBtnRect,
                    offsetIncDBtnRect,
                    actYRowRect,
                    actYDecBtnRect,
                    actYIncBtnRect,
                    condEntityHeaderRect,
                    condEntityHeaderBtn1Rect,
                    condEntityHeaderBtn2Rect,
                    condEntityHeaderBtn3Rect,
                    condEntityHeaderBtn4Rect,
                    condEntityListRect,
                    condEntityPrevRect,
                    condEntityNextRect,
                    condEntityEditRect,
                    condEntityNextRectBtn,
                    condEntityPrevRectBtn,
                    condEntityDeleteRect,
                    condFlagRect,
                    condFlagPrevRect,
                    condFlagNextRect,
                    condFlagToggleRect,
                    condRoomEditRect,
                    condRoomNextRect,
                    condRoomPrevRect,
                    actHeaderRect,
                    actHeaderBtn1Rect,
                    actHeaderBtn2Rect,
                    actHeaderBtn3Rect,
                    actHeaderBtn4Rect,
                    actListRect,
                    actListPrevRect,
                    actListNextRect,
                    actTypeMainRect,
                    actTypeNextRect,
                    actTypePrevRect,
                    actTypeDeleteRect,
                    actEntityRowRect,
                    actEntityPrevRect,
                    actEntityNextRect,
                    actTriggerValueRect,
                    actValueRowRect,
                    actValuePrevRect,
                    actValueNextRect,
                    actOptionRowRect,
                    actOptionPrevRect,
                    actOptionNextRect,
                    actAnimRowRect,
                    animFrameDecBtnRect,
                    animFrameIncBtnRect,
                    animFrameDecXBtnRect,
                    animFrameIncXBtnRect,
                    animFrameDecYBtnRect,
                    animFrameIncYBtnRect);

            // Local helper that returns a full-width body row at the current rowY and then moves
            // rowY down by the row height plus a 4-pixel gap.
            Rectangle Row(int height = RowHeight)
            {
                var r = new Rectangle(bodyX, rowY, bodyWidth, height);
                rowY += (height + 4);
                return r;
            }
        }

        /// <summary>
        /// Number of whole rows that fit inside rect after a 4-pixel inset. The integer division
        /// drops any partial row, and the result is at least 1 even for a tiny or empty rectangle.
        /// </summary>
        private static int GetVisibleRowCount(Rectangle rect)
        {
            return Math.Max(1, (rect.Height - 4) / TriggerEditor.RowHeight);
        }

        /// <summary>
        /// Starts editing one player-position field: it stores the field and its starting text and
        /// puts the caret at the end. Every other text-edit flag is cleared so only one field takes
        /// typing at a time.
        /// </summary>
        private void StartPlayerPosEdit(PlayerPosField field, string initialValue)
        {
            _editingPlayerPosField = field;
            _playerPosEditText = initialValue;
            _playerPosCaretPosition = _playerPosEditText.Length;
            _editingActionFlagName = false;
            _editingActionFlagValue = false;
            _editingConditionFlagName = false;
            _editingConditionRoomId = false;
            _editingTriggerName = false;
        }

        /// <summary>
        /// Writes the edited text back into the action for whichever field is being edited. Text
        /// that fails to parse leaves the old value untouched, and any other field value changes
        /// nothing.
        /// </summary>
        private void ApplyPlayerPosEdit(TriggerActionData act)
        {
            switch (_editingPlayerPosField)
            {
                case PlayerPosField.Room:
                // The room id is parsed as an integer and negative numbers are clamped to 0, so
                // "-3" stores 0.
                if (int.TryParse(_playerPosEditText, out var room))
                    act.RoomId = Math.Max(0, room);
                break;
                case PlayerPosField.X:
                // Coordinates are parsed with the invariant culture, so "1.5" reads as one and a
                // half whatever the system locale is.
                if (float.TryParse(_playerPosEditText, NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
                    act.X = x;
                break;
                case PlayerPosField.Y:
                if (float.TryParse(_playerPosEditText, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    act.Y = y;
                break;
            }
        }

        /// <summary>
        /// Draws a text box whose fill, outline and text colour switch to a highlighted style while
        /// editing is true.
        /// </summary>
        private void DrawEditableField(SpriteBatch spriteBatch, Rectangle rect, string text, bool editing)
        {
            var fill = editing ? Color.DarkSlateGray : Color.Black * 0.6f;
            spriteBatch.Draw(_pixel, rect, fill);
            DrawRectOutline(spriteBatch, rect, editing ? Color.Yellow * 0.8f : Color.White * 0.4f);
            DrawLabel(spriteBatch, rect, text, editing ? Color.Yellow : Color.White);
        }
        /// <summary>
        /// Fixed list of the three recipe option ids.
        /// </summary>
        private static readonly IReadOnlyList<string> RecipeOptionIds = new[] { "recipe_use_item", "recipe_item_branch", "recipe_move_anim" };
    }
}
