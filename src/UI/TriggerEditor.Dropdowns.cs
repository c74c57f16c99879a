/*
 * Provides the drawing and option-choosing helpers for the trigger editor panel: fitting text to a
 * width, drawing two kinds of dropdown, picking the option list that applies to an event or
 * action, and repairing action fields so they point at options that exist. Each type check
 * compares the result of Normalize against fixed type names. The repair methods call the same
 * pickers the dropdowns use, then rewrite Value, EntityId, TileId or the tile attribute changes to
 * the first option when the current one is missing. EnsureSetTileAttributesDefaults also keeps
 * _selectedTileAttributeIndex inside the change list. Drawing shares the _pixel texture,
 * RowHeight, DrawText and Label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;

namespace Selvador.UI;

public sealed partial class TriggerEditor
{
    /// <summary>
    /// Returns the longest prefix of text that MeasureTextWidth reports as fitting in maxWidth,
    /// found by a binary search over prefix length; this relies on width never shrinking as
    /// characters are added.
    /// </summary>
    private string TruncateToWidth(string text, int maxWidth)
    {
        if (string.IsNullOrEmpty(text) || maxWidth <= 0)
        {
            return string.Empty;
        }

        if (MeasureTextWidth(text) <= maxWidth)
        {
            return text;
        }

        // A prefix of lo characters is known to fit, and hi caps the search. Example: "abcdef"
        // where 4 characters fit tests prefix lengths 4 (fits, lo=4), 6 (too wide, hi=5) and 5
        // (too wide, hi=4), then returns "abcd". If not even one character fits, the result is
        // empty.
        var lo = 0;
        var hi = text.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            var candidate = text.Substring(0, mid + 1);
            if (MeasureTextWidth(candidate) <= maxWidth)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        // lo ends between 0 and hi, which starts at text.Length, so the clamp only guards the
        // range.
        return text.Substring(0, Math.Clamp(lo, 0, text.Length));
    }

    /// <summary>
    /// The box is at least 200 pixels wide and at most 144 pixels tall, placed 2 pixels below the
    /// label. With zero items its height is 0.
    /// </summary>
    private Rectangle GetTypeDropdownRect(Rectangle labelRect, int itemCount)
    {
        var width = Math.Max(200, labelRect.Width);
        var height = Math.Min(144, itemCount * RowHeight);
        return new Rectangle(labelRect.X, labelRect.Bottom + 2, width, height);
    }

    private void DrawTypeDropdown(SpriteBatch spriteBatch, Rectangle labelRect, IReadOnlyList<string> options, string currentValue, ref int scroll)
    {
        var dropdown = GetTypeDropdownRect(labelRect, options.Count);
        spriteBatch.Draw(_pixel, dropdown, Color.Black * 0.95f);
        DrawRectOutline(spriteBatch, dropdown, Color.White * 0.8f);
        // Draws at most 8 options, starting at the scroll offset.
        var visible = Math.Min(options.Count, scroll + 8);
        var first = Math.Max(0, scroll);
        for (var i = first; i < visible; i++)
        {
            // Subtracting first puts the first visible option in the top row, inset 2 pixels from
            // the box edge.
            var row = new Rectangle(dropdown.X + 2, dropdown.Y + 2 + (i - first) * RowHeight, dropdown.Width - 4, RowHeight);
            var selected = string.Equals(options[i], currentValue, StringComparison.OrdinalIgnoreCase);
            if (selected)
            {
                spriteBatch.Draw(_pixel, row, Color.DarkBlue * 0.7f);
            }

            DrawText(spriteBatch, Label(options[i]), new Vector2(row.X + 4, row.Y + 2), selected ? Color.Yellow : Color.White);
        }
    }

    private static Rectangle GetSelectorDropdownRect(Rectangle labelRect, int itemCount)
    {
        var width = Math.Max(260, labelRect.Width);
        // The height never drops below one row, so an empty list still shows a box.
        var height = Math.Max(RowHeight, Math.Min(144, itemCount * RowHeight));
        return new Rectangle(labelRect.X, labelRect.Bottom + 2, width, height);
    }

    /// <summary>
    /// Gives the label for an id using a case-insensitive match. A blank id shows "-", and an id
    /// with no matching option is shown as the raw id, so stale ids stay visible.
    /// </summary>
    private static string ResolveOptionLabel(IReadOnlyList<SelectorOption> options, string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return "-";
        }

        for (var i = 0; i < options.Count; i++)
        {
            if (string.Equals(options[i].Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return options[i].Label;
            }
        }

        return id;
    }

    /// <summary>
    /// Falls back from Name to Id to a fixed placeholder, skipping values that are only whitespace.
    /// </summary>
    private static string ResolveTriggerDisplayName(TriggerData trigger)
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
    /// Picks the list for an event's target picker. Both entity events use EntityOptions, the three
    /// item events use ItemOptions, and any other event gets an empty list.
    /// </summary>
    private static IReadOnlyList<SelectorOption> GetTargetSelectorOptions(TriggerEventData triggerEvent, TriggerEditorLists lists)
    {
        var triggerEventType = Normalize(triggerEvent.TriggerEvent);
        if (triggerEventType == "action_entity")
        {
            return lists.EntityOptions;
        }

        if (triggerEventType == "approach_entity")
        {
            return lists.EntityOptions;
        }

        if (triggerEventType == "player_gets_item" || triggerEventType == "player_loses_item" || triggerEventType == "player_has_item")
        {
            return lists.ItemOptions;
        }

        return Array.Empty<SelectorOption>();
    }

    private static bool ConditionUsesItemDropdown(TriggerConditionData cond)
    {
        var t = Normalize(cond.Type);
        return t == "player_has_item" || t == "player_lacks_item";
    }

    private static bool ActionUsesItemDropdown(TriggerActionData act)
    {
        var t = Normalize(act.Type);
        return t == "give_item" || t == "take_item" || t == "move_item" || t == "consume_item" || t == "spawn_item_fall";
    }

    private static bool ActionUsesEntityDropdown(TriggerActionData act)
    {
        var t = Normalize(act.Type);
        return t == "set_entity_animation" || t == "set_tile_attributes";
    }

    private static bool ActionUsesTriggerDropdown(TriggerActionData act)
    {
        var t = Normalize(act.Type);
        return t == "enable_trigger" || t == "disable_trigger";
    }

    private static bool ActionUsesAnimationValueDropdown(TriggerActionData act)
    {
        var t = Normalize(act.Type);
        return t == "set_entity_animation" || t == "set_tile_attributes";
    }

    /// <summary>
    /// The order of checks matters: ActionUsesEntityDropdown also returns true for
    /// set_tile_attributes, so testing the tile type first is what gives tiles
    /// ModifiableTileOptions and not AnimatedEntityOptions.
    /// </summary>
    private static IReadOnlyList<SelectorOption> GetActionEntitySelectorOptions(TriggerActionData act, TriggerEditorLists lists)
    {
        if (Normalize(act.Type) == "set_tile_attributes")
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

    private static IReadOnlyList<SelectorOption> GetActionValueSelectorOptions(TriggerActionData act, TriggerEditorLists lists)
    {
        if (Normalize(act.Type) == "set_tile_attributes")
        {
            // TileId wins, with EntityId as the fallback, so an action whose TileId has not been
            // filled yet still finds its attribute list.
            var tileId = string.IsNullOrWhiteSpace(act.TileId) ? act.EntityId : act.TileId;
            if (!string.IsNullOrWhiteSpace(tileId) && lists.ModifiableTileAttributeOptions.TryGetValue(tileId, out var options))
            {
                return options;
            }

            return Array.Empty<SelectorOption>();
        }

        // Only set_entity_animation gets here, because set_tile_attributes returned above.
        if (ActionUsesAnimationValueDropdown(act))
        {
            return GetEntityAnimationSelectorOptions(lists, act.EntityId);
        }

        if (Normalize(act.Type) == "set_game_area_filter")
        {
            // An empty filter id gets the label "none/off". A new list is built on every call.
            return lists.GameAreaFilterValues
                .Select(id => new SelectorOption(id, string.IsNullOrWhiteSpace(id) ? "none/off" : id))
                .ToList();
        }

        return Array.Empty<SelectorOption>();
    }

    /// <summary>
    /// Uses the entity's own animation list when it has a non-empty one. Otherwise it offers every
    /// id in AnimationIds, with the id also used as the label.
    /// </summary>
    private static IReadOnlyList<SelectorOption> GetEntityAnimationSelectorOptions(TriggerEditorLists lists, string entityId)
    {
        if (!string.IsNullOrWhiteSpace(entityId)
            && lists.EntityAnimationOptions.TryGetValue(entityId, out var perEntity)
            && perEntity.Count > 0)
        {
            return perEntity;
        }

        return lists.AnimationIds
            .Select(id => new SelectorOption(id, id))
            .ToList();
    }

    /// <summary>
    /// Also runs for set_tile_attributes, because the type check covers both types; for that type
    /// the options are the tile's attribute list. A Value missing from the list becomes the first
    /// option's id, and an empty list clears Value.
    /// </summary>
    private static void EnsureSetEntityAnimationValueIsValid(TriggerActionData act, TriggerEditorLists lists)
    {
        if (!ActionUsesAnimationValueDropdown(act))
        {
            return;
        }

        var options = GetActionValueSelectorOptions(act, lists);
        if (options.Count == 0)
        {
            act.Value = string.Empty;
            return;
        }

        var hasCurrent = options.Any(option => string.Equals(option.Id, act.Value, StringComparison.OrdinalIgnoreCase));
        if (!hasCurrent)
        {
            act.Value = options[0].Id;
        }
    }

    /// <summary>
    /// The steps must run in this order. TileId is first seeded from EntityId, then checked against
    /// the modifiable tiles, then copied back into EntityId. Only after that is the attribute list
    /// looked up for that tile.
    /// </summary>
    private void EnsureSetTileAttributesDefaults(TriggerActionData act, TriggerEditorLists lists)
    {
        if (Normalize(act.Type) != "set_tile_attributes")
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(act.TileId))
        {
            act.TileId = act.EntityId;
        }

        var tileOptions = GetActionEntitySelectorOptions(act, lists);
        if (tileOptions.Count == 0)
        {
            act.TileId = string.Empty;
            act.TileAttributeChanges.Clear();
            // With no tile to edit, the changes are dropped and the selection is reset so it
            // cannot point into an empty list.
            _selectedTileAttributeIndex = 0;
            return;
        }

        var hasTile = tileOptions.Any(option => string.Equals(option.Id, act.TileId, StringComparison.OrdinalIgnoreCase));
        if (!hasTile)
        {
            act.TileId = tileOptions[0].Id;
        }

        // Copying TileId into EntityId keeps both fields naming the same tile after a fallback to
        // the first option.
        act.EntityId = act.TileId;

        var attributeOptions = GetActionValueSelectorOptions(act, lists);
        if (attributeOptions.Count == 0)
        {
            act.TileAttributeChanges.Clear();
            _selectedTileAttributeIndex = 0;
            return;
        }

        // Seeds one change using the first attribute and target "0", so a valid tile never has an
        // empty change list.
        if (act.TileAttributeChanges.Count == 0)
        {
            act.TileAttributeChanges.Add(new TileAttributeChangeData
            {
                AttributePath = attributeOptions[0].Id,
                TargetValue = "0",
            });
        }

        // Repairs each change in place. An unknown path becomes the first attribute, and a blank
        // target becomes "0".
        for (var i = 0; i < act.TileAttributeChanges.Count; i++)
        {
            var change = act.TileAttributeChanges[i];
            var hasAttribute = attributeOptions.Any(option => string.Equals(option.Id, change.AttributePath, StringComparison.OrdinalIgnoreCase));
            if (!hasAttribute)
            {
                change.AttributePath = attributeOptions[0].Id;
            }

            if (string.IsNullOrWhiteSpace(change.TargetValue))
            {
                change.TargetValue = "0";
            }
        }

        // Keeps the selected row valid after changes were removed. For example, index 5 with two
        // changes becomes 1.
        _selectedTileAttributeIndex = Math.Clamp(_selectedTileAttributeIndex, 0, Math.Max(0, act.TileAttributeChanges.Count - 1));
    }

    /// <summary>
    /// This method is static, so for set_tile_attributes it only copies EntityId into TileId. The
    /// list checks and the selection index are handled by EnsureSetTileAttributesDefaults.
    /// </summary>
    private static void ApplyActionTypeDefaults(TriggerActionData act, TriggerEditorLists lists)
    {
        if (Normalize(act.Type) == "set_tile_attributes")
        {
            if (string.IsNullOrWhiteSpace(act.TileId))
            {
                act.TileId = act.EntityId;
            }
            return;
        }

        if (Normalize(act.Type) == "set_inventory_max_slots")
        {
            if (string.IsNullOrWhiteSpace(act.Value))
            {
                act.Value = "3";
            }
            return;
        }

        if (Normalize(act.Type) == "set_game_area_filter")
        {
            if (string.IsNullOrWhiteSpace(act.Value))
            {
                // A blank filter first gets this default. The check below swaps it for the first
                // listed filter if the default is not in GameAreaFilterValues, and keeps it if
                // that list is empty.
                act.Value = "OldMovie";
            }

            var areaOptions = GetActionValueSelectorOptions(act, lists);
            var hasArea = areaOptions.Any(option => string.Equals(option.Id, act.Value, StringComparison.OrdinalIgnoreCase));
            if (!hasArea && areaOptions.Count > 0)
            {
                act.Value = areaOptions[0].Id;
            }
            return;
        }

        // Only set_entity_animation gets past here, since the tile type returned earlier.
        if (!ActionUsesEntityDropdown(act))
        {
            return;
        }

        var options = GetActionEntitySelectorOptions(act, lists);
        var hasCurrent = options.Any(option => string.Equals(option.Id, act.EntityId, StringComparison.OrdinalIgnoreCase));
        if (!hasCurrent)
        {
            // With no animated entities, EntityId becomes empty, which then makes the animation
            // Value empty too.
            act.EntityId = options.FirstOrDefault().Id ?? string.Empty;
        }

        // This runs after EntityId is settled, because the valid animation values depend on which
        // entity is chosen.
        EnsureSetEntityAnimationValueIsValid(act, lists);
    }

    private void DrawSelectorDropdown(SpriteBatch spriteBatch, Rectangle labelRect, IReadOnlyList<SelectorOption> options, string currentId, ref int scroll)
    {
        var dropdown = GetSelectorDropdownRect(labelRect, options.Count);
        spriteBatch.Draw(_pixel, dropdown, Color.Black * 0.95f);
        DrawRectOutline(spriteBatch, dropdown, Color.White * 0.8f);

        // Uses the same 8-row window as DrawTypeDropdown, but highlights by option Id and shows
        // the option's Label.
        const int visibleRows = 8;
        var first = Math.Max(0, scroll);
        var last = Math.Min(options.Count, scroll + visibleRows);
        for (var i = first; i < last; i++)
        {
            var row = new Rectangle(dropdown.X + 2, dropdown.Y + 2 + (i - first) * RowHeight, dropdown.Width - 4, RowHeight);
            var selected = string.Equals(options[i].Id, currentId, StringComparison.OrdinalIgnoreCase);
            if (selected)
            {
                spriteBatch.Draw(_pixel, row, Color.DarkBlue * 0.7f);
            }

            DrawText(spriteBatch, Label(options[i].Label), new Vector2(row.X + 4, row.Y + 2), selected ? Color.Yellow : Color.White);
        }
    }

    /// <summary>
    /// Draws four 1-pixel strips along the inside edges of rect, so the outline never goes outside
    /// the given bounds.
    /// </summary>
    private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
    {
        spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
        spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
        spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
        spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
    }
}
