/*
 * Gathers every choice list the trigger editor offers from the loaded game data, the live world
 * when one exists, the Data/Audio folder on disk, the input action enum and fixed name lists. Ids
 * are cleaned the same way throughout: blank ids are dropped, duplicates that differ only in case
 * collapse to their first occurrence, and results are sorted with ordinal ignore-case comparison.
 * Any list still empty at the end receives one placeholder entry, so the editor always has at
 * least one selectable value. All lists are passed positionally into one TriggerEditorLists.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Audio;
using Selvador.Data;
using Selvador.Entities;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
    private UI.TriggerEditor.TriggerEditorLists BuildTriggerEditorLists()
    {
        // An entity definition counts as an item if it is pickable, droppable or has an item tile,
        // or if its id starts with "item" in any case. For example, "ItemKey" qualifies by its id
        // alone.
        bool IsItemEntity(Selvador.Data.EntityData e)
        {
            return e.Pickable || e.Droppable || !string.IsNullOrWhiteSpace(e.ItemTile) ||
                   e.Id.StartsWith("item", StringComparison.OrdinalIgnoreCase);
        }

        // Maps each non-blank id to its first definition, with case-insensitive keys, so "Box" and
        // "box" share one entry.
        Dictionary<string, Selvador.Data.EntityData> entityDataById = _data.Entities
            .Where(e => !string.IsNullOrWhiteSpace(e.Id))
            .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Live world entities come first, labelled by HumanizeEntityId with their name, room and
        // position. When there is no world, _world?.AllEntities() yields nothing and the empty
        // sequence is used instead.
        var entitySelectorOptions = (_world?.AllEntities() ?? Enumerable.Empty<Entity>())
            .Where(e => !string.IsNullOrWhiteSpace(e.Id))
            .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .Select(e => new UI.TriggerEditor.SelectorOption(e.Id, HumanizeEntityId(e.Id, e.Name, e.RoomId, e.Position.X, e.Position.Y)))
            .ToList();
        // Falls back to the data definitions when the world supplied no entity with an id. This
        // path sorts by name, or by id when the name is blank, so the order differs from the world
        // path, which sorts by id.
        if (entitySelectorOptions.Count == 0)
        {
            entitySelectorOptions = _data.Entities
                .Where(e => !string.IsNullOrWhiteSpace(e.Id))
                .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(e => string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => new UI.TriggerEditor.SelectorOption(e.Id, HumanizeEntityId(e.Id, e.Name, e.RoomId, e.X, e.Y)))
                .ToList();
        }

        // Animated entities are read only from the live world and have no data fallback. Without a
        // world this list stays empty and later gets the placeholder.
        List<AnimatedEntity> animatedRuntimeEntities = (_world?.AllEntities() ?? Enumerable.Empty<Entity>())
            .OfType<AnimatedEntity>()
            .Where(e => !string.IsNullOrWhiteSpace(e.Id))
            .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        var animatedEntityOptions = animatedRuntimeEntities
            .OrderBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .Select(e => new UI.TriggerEditor.SelectorOption(e.Id, e.Id))
            .ToList();

        // Follows whichever source filled entitySelectorOptions above, but is re-sorted by id
        // alone.
        var entityIds = entitySelectorOptions
            .Select(option => option.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The insert runs after sorting, so "player" always sits first whatever the other ids are.
        entityIds.Insert(0, "player");

        // Items come only from the data definitions, never from the world, and are ordered by
        // display name.
        var itemDefinitionEntities = _data.Entities
            .Where(e => !string.IsNullOrWhiteSpace(e.Id))
            .Where(IsItemEntity)
            .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(e => string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // itemIds and itemEntityOptions are projected from the same ordered list, so index i in
        // one matches index i in the other until the empty-list placeholders are added.
        var itemIds = itemDefinitionEntities
            .Select(e => e.Id)
            .ToList();

        var itemEntityOptions = itemDefinitionEntities
            .Select(e => new UI.TriggerEditor.SelectorOption(e.Id, HumanizeItemEntity(e)))
            .ToList();

        var dialogueIds = _data.DialogueList
            .Select(d => d.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Animation ids combine the animated entity definitions with the templates. A null
        // template list counts as empty.
        var animationIds = _data.AnimatedEntities
            .Concat(_data.AnimatedEntityTemplates ?? new List<AnimatedEntityData>())
            .SelectMany(a => a.Animations)
            .Select(a => a.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Keyed by runtime entity id, ignoring case, so the editor can look up the animations of
        // the entity it has selected.
        var animationOptionsByEntityId = new Dictionary<string, IReadOnlyList<UI.TriggerEditor.SelectorOption>>(StringComparer.OrdinalIgnoreCase);
        foreach (AnimatedEntity entity in animatedRuntimeEntities)
        {
            var opts = entity.Data.Animations
                .Select(a => a.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .Select(id => new UI.TriggerEditor.SelectorOption(id, id))
                .ToList();
            // An entity with no named animations still maps to a one-entry list, so a lookup by
            // its id never returns an empty list.
            if (opts.Count == 0)
                opts.Add(new UI.TriggerEditor.SelectorOption(string.Empty, "-"));
            animationOptionsByEntityId[entity.Id] = opts;
        }

        var audioFileNames = new List<string>();
        try
        {
            // The folder is resolved against the executable's directory, not the working
            // directory. Only bare file names are kept, without paths.
            string audioDir = Path.Combine(AppContext.BaseDirectory, "Data", "Audio");
            if (Directory.Exists(audioDir))
            {
                audioFileNames = Directory.GetFiles(audioDir)
                    .Select(Path.GetFileName)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => name!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
        catch
        {
            // Any exception while listing the folder leaves an empty list instead of stopping the
            // editor build. The placeholder added below then fills it.
            audioFileNames = new List<string>();
        }

        var keyNameList = BuildKeyNameList();

        var presentationIds = _data.Presentations
            .Select(p => p.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var triggerIds = _data.Triggers.Triggers
            .Select(t => t.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Uses the same id cleanup as triggerIds but sorts by name, falling back to id, so the two
        // trigger lists can differ in order.
        var triggerRefOptions = _data.Triggers.Triggers
            .Where(t => !string.IsNullOrWhiteSpace(t.Id))
            .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(t => string.IsNullOrWhiteSpace(t.Name) ? t.Id : t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t => new UI.TriggerEditor.SelectorOption(t.Id, HumanizeTriggerId(t)))
            .ToList();

        // Trims and lowercases the kind, and treats a blank kind as "sprite". For example, "
        // Horizon " becomes "horizon", and null becomes "sprite".
        string ResolveTileKindKey(Selvador.Data.TilePlacementData tileData)
        {
            string rawKind = (tileData.Kind ?? string.Empty).Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(rawKind))
                return rawKind;
            return "sprite";
        }

        // Every tile gets 17 common attributes. Sprites add 4 crop fields, while every other kind
        // adds 10 shape and colour fields. Horizon adds 4 more and climbable adds 1. So a sprite
        // gets 21 options, a horizon 31 and a climbable 28. Labels note allowed values, such as
        // (0/1).
        List<UI.TriggerEditor.SelectorOption> BuildTileAttributeOptions(Selvador.Data.TilePlacementData tileData)
        {
            var options = new List<UI.TriggerEditor.SelectorOption>();
            void Add(string id, string label)
            {
                options.Add(new UI.TriggerEditor.SelectorOption(id, label));
            }

            Add("x", "x");
            Add("y", "y");
            Add("layer", "layer");
            Add("stretch_x", "stretch_x");
            Add("stretch_y", "stretch_y");
            Add("skew_v", "skew_v");
            Add("skew_h", "skew_h");
            Add("repeat_x", "repeat_x");
            Add("repeat_y", "repeat_y");
            Add("repeat_offset_x", "repeat_offset_x");
            Add("repeat_offset_y", "repeat_offset_y");
            Add("rotation_deg", "rotation_deg");
            Add("flip_h", "flip_h (0/1)");
            Add("flip_v", "flip_v (0/1)");
            Add("locked", "locked (0/1)");
            Add("modifiable", "modifiable (0/1)");
            Add("lighting_mode", "lighting_mode (0-2)");

            string kind = ResolveTileKindKey(tileData);
            if (kind == "sprite")
            {
                Add("crop_x", "crop_x");
                Add("crop_y", "crop_y");
                Add("crop_width", "crop_width");
                Add("crop_height", "crop_height");
            }
            else
            {
                Add("shape_width", "shape_width");
                Add("shape_height", "shape_height");
                Add("fill_color.r", "fill_color.r");
                Add("fill_color.g", "fill_color.g");
                Add("fill_color.b", "fill_color.b");
                Add("fill_color.a", "fill_color.a");
                Add("stroke_color.r", "stroke_color.r");
                Add("stroke_color.g", "stroke_color.g");
                Add("stroke_color.b", "stroke_color.b");
                Add("stroke_color.a", "stroke_color.a");
            }

            if (kind == "horizon")
            {
                Add("horizon_seed", "horizon_seed");
                Add("horizon_flatness", "horizon_flatness");
                Add("horizon_roughness", "horizon_roughness");
                Add("horizon_crevices", "horizon_crevices");
            }
            else if (kind == "climbable")
            {
                Add("climb_kind", "climb_kind (0-2)");
            }

            return options;
        }

        // Prefers the sprite name and otherwise uses the kind key from ResolveTileKindKey.
        string BuildTileDisplayName(Selvador.Data.TilePlacementData tileData)
        {
            if (!string.IsNullOrWhiteSpace(tileData.SpriteName))
                return tileData.SpriteName;
            string kind = ResolveTileKindKey(tileData);
            if (!string.IsNullOrWhiteSpace(kind))
                return kind;
            return "tile";
        }

        var tileRefOptions = new List<UI.TriggerEditor.SelectorOption>();
        var tileAttributeOptionsByTileKey = new Dictionary<string, IReadOnlyList<UI.TriggerEditor.SelectorOption>>(StringComparer.OrdinalIgnoreCase);
        // Rooms are visited in ascending RoomId order, and only tiles whose Modifiable is exactly
        // 1 are offered.
        foreach (Selvador.Data.RoomMapData map in _data.RoomMaps.OrderBy(m => m.RoomId))
        {
            List<Selvador.Data.TilePlacementData> tiles = map.Tiles;
            for (int i = 0; i < tiles.Count; i++)
            {
                Selvador.Data.TilePlacementData tileData = tiles[i];
                if (tileData.Modifiable != 1)
                    continue;

                // A tile with an Id gets "tile:<Id>". Otherwise its key uses its position in the
                // room's tile list, so the third unnamed tile of room 4 becomes "room:4:tile:2".
                // Reordering a room's tiles changes these positional keys.
                string tileKey = !string.IsNullOrWhiteSpace(tileData.Id)
                    ? "tile:" + tileData.Id
                    : $"room:{map.RoomId}:tile:{i}";

                // Positions are rounded for display only. A sprite "rock" in room 3 at (12.6,
                // 40.2) with Id "door1" is labelled "R3 - rock (13,40) [door1]".
                string label = $"R{map.RoomId} - {BuildTileDisplayName(tileData)} ({MathF.Round(tileData.X)},{MathF.Round(tileData.Y)})";
                if (!string.IsNullOrWhiteSpace(tileData.Id))
                    label += " [" + tileData.Id + "]";

                tileRefOptions.Add(new UI.TriggerEditor.SelectorOption(tileKey, label));
                // Assignment by key means a later tile with the same key replaces the earlier
                // tile's attribute list in the dictionary, while both still appear in
                // tileRefOptions.
                tileAttributeOptionsByTileKey[tileKey] = BuildTileAttributeOptions(tileData);
            }
        }

        // Input action choices are the enum member names, so they track the enum automatically.
        var inputActionNames = Enum
            .GetValues(typeof(Input.InputAction))
            .Cast<Input.InputAction>()
            .Select(a => a.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var cameraFilterOptions = new List<string>
        {
            "OldMovie",
            "Overexposed",
            "none"
        };

        // Each empty list gets a single entry. Plain string lists get an empty string, and option
        // lists get an empty id labelled "-". This matches the placeholder ids used elsewhere.
        if (entityIds.Count == 0) entityIds.Add("player");
        if (itemIds.Count == 0) itemIds.Add(string.Empty);
        if (itemEntityOptions.Count == 0) itemEntityOptions.Add(new UI.TriggerEditor.SelectorOption(string.Empty, "-"));
        if (entitySelectorOptions.Count == 0) entitySelectorOptions.Add(new UI.TriggerEditor.SelectorOption(string.Empty, "-"));
        if (animatedEntityOptions.Count == 0) animatedEntityOptions.Add(new UI.TriggerEditor.SelectorOption(string.Empty, "-"));
        if (dialogueIds.Count == 0) dialogueIds.Add(string.Empty);
        if (animationIds.Count == 0) animationIds.Add(string.Empty);
        if (audioFileNames.Count == 0) audioFileNames.Add(string.Empty);
        if (keyNameList.Count == 0) keyNameList.Add(string.Empty);
        if (presentationIds.Count == 0) presentationIds.Add(string.Empty);
        if (inputActionNames.Count == 0) inputActionNames.Add(string.Empty);
        if (triggerIds.Count == 0) triggerIds.Add(string.Empty);
        if (triggerRefOptions.Count == 0) triggerRefOptions.Add(new UI.TriggerEditor.SelectorOption(string.Empty, "-"));
        if (tileRefOptions.Count == 0) tileRefOptions.Add(new UI.TriggerEditor.SelectorOption(string.Empty, "-"));
        // Gives the placeholder tile key ("") its own "-" attribute list, so selecting the
        // placeholder tile still resolves to an attribute list.
        if (!tileAttributeOptionsByTileKey.ContainsKey(string.Empty))
            tileAttributeOptionsByTileKey[string.Empty] = new[] { new UI.TriggerEditor.SelectorOption(string.Empty, "-") };

        // Each room is named by its Description, or "Room <id>" when that is blank. A later map
        // with the same RoomId overwrites the earlier name.
        var roomIdNameMap = new Dictionary<int, string>();
        foreach (var map in _data.RoomMaps)
        {
            string name = map.Description;
            if (string.IsNullOrWhiteSpace(name))
                name = $"Room {map.RoomId}";
            roomIdNameMap[map.RoomId] = name;
        }

        // Known trigger event names
        var eventList = new List<string>
        {
            "on_game_load",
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
            "on_game_start",
            "on_game_over",
            "on_key_press",
            "on_input_action",
            "entity_touches_entity"
        };

        // Known condition names
        var conditionList = new List<string>
        {
            "player_has_item",
            "player_lacks_item",
            "dialogue_id",
            "room_id",
            "entity_id",
            "flag",
            "flag_set"
        };

        // Known action names
        var actionList = new List<string>
        {
            "give_item",
            "take_item",
            "consume item",
            "spawn item fall",
            "move_item",
            "trigger_dialogue",
            "kill_entity",
            "hurt_entity",
            "kick_entity",
            "set_entity_animation",
            "set_entity_movement",
            "set_flag",
            "play-music",
            "stop-music",
            "play_sound",
            "change-music-volume",
            "roll down film strip",
            "roll up film strip",
            "show presentation",
            "show_game_over_presentation",
            "next_presentation",
            "start demo",
            "start_recording",
            "stop_recording",
            "play_recorded_video",
            "set_game_area_filter",
            "start_end_game_projector",
            "set_player_position",
            "spawn_entity",
            "set_visibility",
            "set_tile_attributes",
            "wait",
            "loop start",
            "loop",
            "stop sequences",
            "stop presentation",
            "stop demo",
            "enable trigger",
            "disable trigger",
            "set inventory max slots"
        };

        // Arguments are positional and many share the same type, so they must stay in the
        // constructor's parameter order. Swapping two string lists would still compile but would
        // feed the wrong choices to the editor.
        return new UI.TriggerEditor.TriggerEditorLists(
            eventList,
            conditionList,
            actionList,
            entityIds,
            itemIds,
            dialogueIds,
            animationIds,
            audioFileNames,
            keyNameList,
            presentationIds,
            inputActionNames,
            cameraFilterOptions,
            triggerIds,
            itemEntityOptions,
            entitySelectorOptions,
            animatedEntityOptions,
            triggerRefOptions,
            animationOptionsByEntityId,
            tileRefOptions,
            tileAttributeOptionsByTileKey,
            roomIdNameMap);
    }
}
