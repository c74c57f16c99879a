/*
 * Builds every list of choices the trigger editor offers and returns them as one
 * TriggerEditorLists. It starts with three fixed vocabularies: events, conditions and actions. It
 * then adds ids and labelled options drawn from _data, from the live _world when it is present,
 * and from the audio folder on disk. Most derived lists drop blank ids, treat ids that differ only
 * in case as duplicates (keeping the first), and sort without regard to case. Near the end, each
 * list that is still empty gets a placeholder entry, so the editor never receives an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador;
using Selvador.Audio;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Input;
using Selvador.Interaction;
using Selvador.Persistence;
using Selvador.Rendering;
using Selvador.UI;
using Selvador.UI.FuncEditor;
using Selvador.UI.TriggerEditor;
using Selvador.Utils;
using Selvador.World;

namespace Selvador
{
	public partial class Take1Game : Game
	{
		/// <summary>
		/// Live world; may be null, in which case entity and animated-entity lists come only from
		/// _data or stay empty.
		/// </summary>
		private WorldManager _world;
		/// <summary>
		/// Loaded game definitions; read here without a null check, so it must be set before
		/// BuildTriggerEditorLists runs.
		/// </summary>
		private GameData _data;
		private TriggerEditorLists BuildTriggerEditorLists()
		{
			// Any one of these makes an entry an item: it is pickable, it is droppable, it has a
			// non-blank ItemTile, or its id starts with "item" in any case (so "ItemKey"
			// qualifies).
			static bool IsItemEntity(EntityData e)
			{
				if (e.Pickable || e.Droppable || !string.IsNullOrWhiteSpace(e.ItemTile))
				{
					return true;
				}

				return e.Id.StartsWith("item", StringComparison.OrdinalIgnoreCase);
			}

			// The event, condition and action names are passed on exactly as written, mixed spaces
			// and hyphens included, so changing the spelling here changes the strings the editor
			// offers.
			var triggerEvents = new List<string>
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

			var conditions = new List<string>
			{
				"player_has_item",
				"player_lacks_item",
				"dialogue_id",
				"room_id",
				"entity_id",
				"flag",
				"flag_set"
			};

			var actions = new List<string>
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

			var entityDataById = _data.Entities
				.Where(e => !string.IsNullOrWhiteSpace(e.Id))
				.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

			// Uses placed runtime entities first. Each label comes from the id, name, room and
			// position, and the list is sorted by name, or by id when the name is blank.
			var entityOptions = (_world?.AllEntities() ?? Enumerable.Empty<Entity>())
				.Where(e => !string.IsNullOrWhiteSpace(e.Id))
				.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
				.Select(g => g.First())
				.OrderBy(e => string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name, StringComparer.OrdinalIgnoreCase)
				.Select(e => new SelectorOption(e.Id, BuildTriggerEntityDisplayName(e.Id, e.Name, e.RoomId, e.X, e.Y)))
				.ToList();

			// Falls back to the data definitions when the world is null or holds no entity with an
			// id.
			if (entityOptions.Count == 0)
			{
				entityOptions = _data.Entities
					.Where(e => !string.IsNullOrWhiteSpace(e.Id))
					.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
					.Select(g => g.First())
					.OrderBy(e => string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name, StringComparer.OrdinalIgnoreCase)
					.Select(e => new SelectorOption(e.Id, BuildTriggerEntityDisplayName(e.Id, e.Name, e.RoomId, e.X, e.Y)))
					.ToList();
			}

			// Only animated runtime entities; the same deduplicated list feeds both the selector
			// below and the per-entity animation map.
			var animatedRuntimeDefinitions = (_world?.AllEntities() ?? Enumerable.Empty<Entity>())
				.OfType<AnimatedEntity>()
				.Where(e => !string.IsNullOrWhiteSpace(e.Id))
				.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
				.Select(g => g.First())
				.ToList();

			// Passes the id as both arguments, so the label is built from the id alone.
			var animatedEntities = animatedRuntimeDefinitions
				.OrderBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
				.Select(e => new SelectorOption(e.Id, BuildTriggerEntityDisplayName(e.Id, e.Id)))
				.ToList();

			// Derived from entityOptions, so it follows whichever source (world or data) filled
			// that list.
			var entityIdOptions = entityOptions
				.Select(option => option.Id)
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
				.ToList();
			// Inserted after sorting, so "player" always stays first.
			entityIdOptions.Insert(0, "player");

			// Items come only from data definitions, never from the live world.
			var itemEntities = _data.Entities
				.Where(e => !string.IsNullOrWhiteSpace(e.Id))
				.Where(IsItemEntity)
				.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
				.Select(g => g.First())
				.OrderBy(e => string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name, StringComparer.OrdinalIgnoreCase)
				.ToList();

			// itemIdOptions and itemOptions come from the same ordered list, so their entries line
			// up index by index until placeholders are added.
			var itemIdOptions = itemEntities
				.Select(e => e.Id)
				.ToList();

			var itemOptions = itemEntities
				.Select(e => new SelectorOption(e.Id, BuildTriggerItemDisplayName(e)))
				.ToList();

			var dialogueIdOptions = _data.DialogueList
				.Select(d => d.Id)
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
				.ToList();

			// Merges animation ids from definitions and templates; a null template list counts as
			// empty.
			var animationIdOptions = _data.AnimatedEntities
				.Concat(_data.AnimatedEntityTemplates ?? new List<AnimatedEntityData>())
				.SelectMany(a => a.Animations)
				.Select(a => a.Id)
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
				.ToList();

			// Maps a runtime entity id, matched without regard to case, to the animations defined
			// on that entity's own data.
			var animatedEntityAnimations = new Dictionary<string, IReadOnlyList<SelectorOption>>(StringComparer.OrdinalIgnoreCase);

			foreach (var animatedEntity in animatedRuntimeDefinitions)
			{
				var options = animatedEntity.Data.Animations
					.Select(a => a.Id)
					.Where(id => !string.IsNullOrWhiteSpace(id))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
					.Select(id => new SelectorOption(id, id))
					.ToList();

				// An entity without named animations still gets a one-entry "-" list, so looking
				// up its id returns something selectable.
				if (options.Count == 0)
				{
					options.Add(new SelectorOption(string.Empty, "-"));
				}

				animatedEntityAnimations[animatedEntity.Id] = options;
			}

			// Audio choices are the bare file names, extensions included, of every file in
			// Data/Audio under the application's base directory.
			var audioTrackOptions = new List<string>();
			try
			{
				var audioDir = Path.Combine(AppContext.BaseDirectory, "Data", "Audio");
				if (Directory.Exists(audioDir))
				{
					audioTrackOptions = Directory.GetFiles(audioDir)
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
				// Any failure while reading the folder leaves the list empty instead of
				// propagating.
				audioTrackOptions = new List<string>();
			}

			var keyNameOptions = BuildKeyNameList();
			var presentationOptions = _data.Presentations
				.Select(p => p.Id)
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
				.ToList();

			// Trigger ids double as sequence ids; sequenceOptions below pairs each with a display
			// name and sorts by name, or by id when the name is blank.
			var sequenceIdOptions = _data.Triggers.Triggers
				.Select(t => t.Id)
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
				.ToList();

			var sequenceOptions = _data.Triggers.Triggers
				.Where(t => !string.IsNullOrWhiteSpace(t.Id))
				.GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
				.Select(g => g.First())
				.OrderBy(t => string.IsNullOrWhiteSpace(t.Name) ? t.Id : t.Name, StringComparer.OrdinalIgnoreCase)
				.Select(t => new SelectorOption(t.Id, BuildTriggerDisplayName(t)))
				.ToList();

			static string ResolveTileKindKey(TilePlacementData tileData)
			{
				// Trims and lowercases the kind, so " Horizon " becomes "horizon"; a null or blank
				// kind becomes "sprite".
				var kind = (tileData.Kind ?? string.Empty).Trim().ToLowerInvariant();
				if (!string.IsNullOrWhiteSpace(kind))
				{
					return kind;
				}

				return "sprite";
			}

			// Every tile gets the shared transform and flag attributes. Sprite tiles add crop
			// fields, and all other kinds add shape size plus fill and stroke colour channels.
			// Horizon and climbable tiles add their own extra fields on top of these.
			static List<SelectorOption> BuildTileAttributeOptions(TilePlacementData tileData)
			{
				var options = new List<SelectorOption>();
				void Add(string key, string label)
				{
					options.Add(new SelectorOption(key, label));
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

				var kind = ResolveTileKindKey(tileData);
				// A tile with no Kind resolves to "sprite" here, so it gets the crop fields.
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

				// A horizon tile is not a sprite, so it already has the shape and colour fields
				// before these four are added.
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

			static string BuildTileDisplayName(TilePlacementData tileData)
			{
				if (!string.IsNullOrWhiteSpace(tileData.SpriteName))
				{
					return tileData.SpriteName;
				}

				var kind = ResolveTileKindKey(tileData);
				if (!string.IsNullOrWhiteSpace(kind))
				{
					return kind;
				}

				return "tile";
			}

			var modifiableTileOptions = new List<SelectorOption>();
			var modifiableTileAttributes = new Dictionary<string, IReadOnlyList<SelectorOption>>(StringComparer.OrdinalIgnoreCase);
			// Rooms are visited in RoomId order, and only tiles with Modifiable exactly 1 are
			// listed. For room 3, tile index 7, the token is "room:3:tile:7". The token depends on
			// the tile's position in Tiles, so reordering that list changes which tile a token
			// names.
			foreach (var roomMap in _data.RoomMaps.OrderBy(m => m.RoomId))
			{
				for (int tileIndex = 0; tileIndex < roomMap.Tiles.Count; tileIndex++)
				{
					var tileData = roomMap.Tiles[tileIndex];
					if (tileData.Modifiable != 1)
					{
						continue;
					}

					var token = $"room:{roomMap.RoomId}:tile:{tileIndex}";
					// MathF.Round uses banker's rounding, so X = 2.5 displays as 2 and 3.5 as 4.
					var label = $"R{roomMap.RoomId} - {BuildTileDisplayName(tileData)} ({MathF.Round(tileData.X)},{MathF.Round(tileData.Y)})";
					modifiableTileOptions.Add(new SelectorOption(token, label));
					// Each tile's attribute list is stored under the same token as its selector
					// option, so choosing the option finds the attributes for that tile's kind.
					modifiableTileAttributes[token] = BuildTileAttributeOptions(tileData);
				}
			}

			// Enum members that share a value print the same name, so Distinct removes those
			// repeats.
			var inputActionOptions = Enum.GetValues(typeof(InputAction))
				.Cast<InputAction>()
				.Select(a => a.ToString())
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
				.ToList();

			if (entityIdOptions.Count == 0)
			{
				entityIdOptions.Add("player");
			}

			// Plain string lists get an empty-string placeholder, and option lists get ("", "-").
			if (itemIdOptions.Count == 0)
			{
				itemIdOptions.Add(string.Empty);
			}

			if (itemOptions.Count == 0)
			{
				itemOptions.Add(new SelectorOption(string.Empty, "-"));
			}

			if (entityOptions.Count == 0)
			{
				entityOptions.Add(new SelectorOption(string.Empty, "-"));
			}

			if (animatedEntities.Count == 0)
			{
				animatedEntities.Add(new SelectorOption(string.Empty, "-"));
			}

			if (dialogueIdOptions.Count == 0)
			{
				dialogueIdOptions.Add(string.Empty);
			}

			if (animationIdOptions.Count == 0)
			{
				animationIdOptions.Add(string.Empty);
			}

			if (audioTrackOptions.Count == 0)
			{
				audioTrackOptions.Add(string.Empty);
			}

			if (keyNameOptions.Count == 0)
			{
				keyNameOptions.Add(string.Empty);
			}

			if (presentationOptions.Count == 0)
			{
				presentationOptions.Add(string.Empty);
			}

			if (inputActionOptions.Count == 0)
			{
				inputActionOptions.Add(string.Empty);
			}

			if (sequenceIdOptions.Count == 0)
			{
				sequenceIdOptions.Add(string.Empty);
			}

			if (sequenceOptions.Count == 0)
			{
				sequenceOptions.Add(new SelectorOption(string.Empty, "-"));
			}

			if (modifiableTileOptions.Count == 0)
			{
				modifiableTileOptions.Add(new SelectorOption(string.Empty, "-"));
			}

			// Gives the empty token, used by the placeholder tile option, a "-" attribute list of
			// its own.
			if (!modifiableTileAttributes.ContainsKey(string.Empty))
			{
				modifiableTileAttributes[string.Empty] = new List<SelectorOption>
				{
					new SelectorOption(string.Empty, "-")
				};
			}

			// Arguments are positional and must stay in the constructor's parameter order: plain
			// string lists first, then option lists, then the two dictionaries.
			return new TriggerEditorLists(
				triggerEvents,
				conditions,
				actions,
				entityIdOptions,
				itemIdOptions,
				dialogueIdOptions,
				animationIdOptions,
				audioTrackOptions,
				keyNameOptions,
				presentationOptions,
				inputActionOptions,
				sequenceIdOptions,
				itemOptions,
				entityOptions,
				animatedEntities,
				sequenceOptions,
				animatedEntityAnimations,
				modifiableTileOptions,
				modifiableTileAttributes);
		}
	}
}
