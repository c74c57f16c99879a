/*
 * Edits the tint colors, color-replacement mappings, item flags and attached trigger slots of
 * whichever tile, item or animated entity is selected in the tile info panel. Picker geometry is
 * recomputed from the same info rows the panel builds, located by row text prefix, so hit
 * rectangles line up with the drawn row. Tint drags preview on the runtime object, and
 * CommitTileTintPickerChanges copies item and entity tints into their data records and calls
 * HandleTileInfoRowResult. Color-replace edits go through SetColorReplacementForSource, which
 * edits the current list, copies it into the selected data record and syncs the runtime list.
 * Trigger slot edits change the data's AttachedTriggerIds and then rebuild the runtime list
 * without blank slots.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
	/// <summary>
	/// Rebuilds the panel's row list with a tile taking precedence over an item and an item over an
	/// animated entity. The picker is then anchored to the target's color row. Returns false with
	/// empty rectangles when the picker is closed or the anchor row is not in the current rows.
	/// </summary>
	bool TryGetOpenTintPickerGeometry(out Rectangle pickerRect, out Rectangle paletteRect, out Rectangle noneRect)
	{
		pickerRect = Rectangle.Empty;
		paletteRect = Rectangle.Empty;
		noneRect = Rectangle.Empty;
		if (!_tileTintPickerOpen)
		{
			return false;
		}

		Rectangle infoRect = GetTileInfoPanelRect();
		TileInfoPanelLayout layout = BuildTileInfoPanelLayout(infoRect);
		EntityData? itemData = GetSelectedItemData();
		AnimatedEntityData? animatedData = _selectedAnimatedEntity?.Data;
		List<TileInfoRow> rows = _selectedTile != null
			? BuildTileInfoRows(_selectedTile)
			: itemData != null && _selectedItem != null
				? BuildItemInfoRows(_selectedItem, itemData)
				: animatedData != null && _selectedAnimatedEntity != null
					? BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animatedData)
					: new List<TileInfoRow>();

		// Tile, item, animated entity and any other target all anchor on the "Tint:" row. Only
		// fill and stroke have their own rows.
		int pickerRowIndex = _tileTintPickerTarget switch
		{
			TileInfoTintTarget.Tile => FindRowIndexByPrefix(rows, "Tint:"),
			TileInfoTintTarget.Item => FindRowIndexByPrefix(rows, "Tint:"),
			TileInfoTintTarget.AnimatedEntity => FindRowIndexByPrefix(rows, "Tint:"),
			TileInfoTintTarget.TileFill => FindRowIndexByPrefix(rows, "Fill Color:"),
			TileInfoTintTarget.TileStroke => FindRowIndexByPrefix(rows, "Stroke Color:"),
			_ => FindRowIndexByPrefix(rows, "Tint:")
		};
		// A fill target with no "Fill Color:" row falls back to the "Water Color:" row before
		// giving up.
		if (_tileTintPickerTarget == TileInfoTintTarget.TileFill && pickerRowIndex < 0)
		{
			pickerRowIndex = FindRowIndexByPrefix(rows, "Water Color:");
		}
		if (pickerRowIndex < 0)
		{
			return false;
		}

		pickerRect = GetTileTintPickerRect(layout, pickerRowIndex);
		paletteRect = GetTileTintPaletteRect(pickerRect);
		noneRect = GetTileTintNoneRect(pickerRect);
		return true;
	}

	/// <summary>
	/// X maps linearly to hue 0..360 across the palette. The top half of Y raises saturation from 0
	/// to 1 at full value, and the bottom half lowers value from 1 to 0 at full saturation.
	/// Example: a 101x101 palette at (0,0) sampled at (50,75) gives hue 50/100*360 = 180 and shade
	/// 0.75, so saturation 1 and value 0.5.
	/// </summary>
	static Color SampleTintColorFromPaletteRect(Rectangle paletteRect, Point pos)
	{
		// Clamping to Right-1 and Bottom-1 keeps a drag that leaves the palette sampling its
		// nearest edge pixel, so the normalized values stay within 0..1.
		int clampedX = Math.Clamp(pos.X, paletteRect.Left, paletteRect.Right - 1);
		int clampedY = Math.Clamp(pos.Y, paletteRect.Top, paletteRect.Bottom - 1);
		// Palettes one pixel wide or tall use 0 instead of dividing by zero.
		float hueNormalized = paletteRect.Width <= 1 ? 0f : (float)(clampedX - paletteRect.X) / (paletteRect.Width - 1);
		float shadeNormalized = paletteRect.Height <= 1 ? 0f : (float)(clampedY - paletteRect.Y) / (paletteRect.Height - 1);
		float hue = Math.Clamp(hueNormalized, 0f, 1f) * 360f;
		shadeNormalized = Math.Clamp(shadeNormalized, 0f, 1f);
		float saturation;
		float value;
		if (shadeNormalized <= 0.5f)
		{
			saturation = 2f * shadeNormalized;
			value = 1f;
		}
		else
		{
			saturation = 1f;
			value = 2f * (1f - shadeNormalized);
		}
		return ColorizeHelper.ColorFromHsv(hue, saturation, value);
	}

	/// <summary>
	/// Linear search of all entity definitions by the selected item's Id. Returns null when no item
	/// is selected or no definition matches.
	/// </summary>
	EntityData? GetSelectedItemData()
	{
		if (_selectedItem == null)
		{
			return null;
		}

		return _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
	}

	/// <summary>
	/// For items and animated entities, the runtime tint overrides the tint stored in the data
	/// record. Fill and stroke read the tile's own colors, and a tile with no stroke yields null.
	/// </summary>
	Color? GetCurrentTintForTarget(TileInfoTintTarget target, EntityData? itemData, AnimatedEntityData? animatedData)
	{
		return target switch
		{
			TileInfoTintTarget.Tile => _selectedTile?.TintColor,
			TileInfoTintTarget.Item => _selectedItem?.TintColor ?? itemData?.TintColor?.ToColor(),
			TileInfoTintTarget.AnimatedEntity => _selectedAnimatedEntity?.TintColor ?? animatedData?.TintColor?.ToColor(),
			TileInfoTintTarget.TileFill => _selectedTile?.FillColor,
			TileInfoTintTarget.TileStroke => _selectedTile?.StrokeColor,
			_ => null
		};
	}

	/// <summary>
	/// Writes only the runtime objects, never the data records, so a drag can be previewed frame by
	/// frame. Persisting is left to the commit. For fill and stroke, a null color is ignored and
	/// the existing alpha is kept.
	/// </summary>
	void ApplyTintPreview(TileInfoTintTarget target, Color? selectedColor)
	{
		switch (target)
		{
			case TileInfoTintTarget.Tile:
				if (_selectedTile != null)
				{
					_selectedTile.TintColor = selectedColor;
				}
				break;
			case TileInfoTintTarget.Item:
				if (_selectedItem != null)
				{
					_selectedItem.TintColor = selectedColor;
				}
				break;
			case TileInfoTintTarget.AnimatedEntity:
				if (_selectedAnimatedEntity != null)
				{
					_selectedAnimatedEntity.TintColor = selectedColor;
				}
				break;
			case TileInfoTintTarget.TileFill:
				if (_selectedTile != null && selectedColor.HasValue)
				{
					// Only RGB comes from the picker, so a semi-transparent fill stays just as
					// transparent.
					_selectedTile.FillColor = new Color(selectedColor.Value.R, selectedColor.Value.G, selectedColor.Value.B, _selectedTile.FillColor.A);
				}
				break;
			case TileInfoTintTarget.TileStroke:
				if (_selectedTile != null && selectedColor.HasValue)
				{
					// When the tile has no stroke yet, the fill's alpha is used, so a first stroke
					// color matches the fill's transparency.
					Color existingStroke = _selectedTile.StrokeColor ?? _selectedTile.FillColor;
					_selectedTile.StrokeColor = new Color(selectedColor.Value.R, selectedColor.Value.G, selectedColor.Value.B, existingStroke.A);
				}
				break;
		}
	}

	/// <summary>
	/// Applies a picked color at once and returns true only when something changed. Item and entity
	/// tints are written to both the runtime object and the data record, and a null color clears
	/// the data tint. Unlike ApplyTintPreview, the stroke case needs an existing stroke and will
	/// not create one.
	/// </summary>
	bool ApplyTintSelection(Color? selectedColor, EntityData? itemData, AnimatedEntityData? animatedData)
	{
		switch (_tileTintPickerTarget)
		{
			case TileInfoTintTarget.Tile:
				if (_selectedTile == null)
				{
					return false;
				}
				// Comparison is full RGBA, and two nulls count as equal, so picking "none" on an
				// untinted tile is a no-op.
				if (AreTintColorsEqual(_selectedTile.TintColor, selectedColor))
				{
					return false;
				}
				_selectedTile.TintColor = selectedColor;
				return true;
			case TileInfoTintTarget.Item:
				if (_selectedItem == null || itemData == null)
				{
					return false;
				}
				if (AreTintColorsEqual(_selectedItem.TintColor, selectedColor))
				{
					return false;
				}
				_selectedItem.TintColor = selectedColor;
				itemData.TintColor = selectedColor.HasValue ? ColorData.FromColor(selectedColor.Value) : null;
				return true;
			case TileInfoTintTarget.AnimatedEntity:
				if (_selectedAnimatedEntity == null || animatedData == null)
				{
					return false;
				}
				if (AreTintColorsEqual(_selectedAnimatedEntity.TintColor, selectedColor))
				{
					return false;
				}
				_selectedAnimatedEntity.TintColor = selectedColor;
				animatedData.TintColor = selectedColor.HasValue ? ColorData.FromColor(selectedColor.Value) : null;
				return true;
			case TileInfoTintTarget.TileFill:
				if (_selectedTile == null || !selectedColor.HasValue)
				{
					return false;
				}
				Color currentFill = _selectedTile.FillColor;
				// Only RGB is compared, because alpha is always carried over from the current
				// fill.
				if (currentFill.R == selectedColor.Value.R && currentFill.G == selectedColor.Value.G && currentFill.B == selectedColor.Value.B)
				{
					return false;
				}
				_selectedTile.FillColor = new Color(selectedColor.Value.R, selectedColor.Value.G, selectedColor.Value.B, currentFill.A);
				return true;
			case TileInfoTintTarget.TileStroke:
				if (_selectedTile == null || !_selectedTile.StrokeColor.HasValue || !selectedColor.HasValue)
				{
					return false;
				}
				Color currentStroke = _selectedTile.StrokeColor.Value;
				if (currentStroke.R == selectedColor.Value.R && currentStroke.G == selectedColor.Value.G && currentStroke.B == selectedColor.Value.B)
				{
					return false;
				}
				_selectedTile.StrokeColor = new Color(selectedColor.Value.R, selectedColor.Value.G, selectedColor.Value.B, currentStroke.A);
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Compares the target's current color with the color captured when the drag began. Tile, fill
	/// and stroke changes already live on the tile, so only item and entity tints need copying into
	/// their data records. Returns true without refreshing the panel when nothing changed.
	/// </summary>
	bool CommitTileTintPickerChanges(Room? room, EntityData? itemData, AnimatedEntityData? animatedData)
	{
		Color? currentColor = GetCurrentTintForTarget(_tileTintPickerTarget, itemData, animatedData);
		bool changed = !AreTintColorsEqual(_tileTintDragStartColor, currentColor);
		if (changed)
		{
			if (_tileTintPickerTarget == TileInfoTintTarget.Item && itemData != null)
			{
				itemData.TintColor = currentColor.HasValue ? ColorData.FromColor(currentColor.Value) : null;
			}
			else if (_tileTintPickerTarget == TileInfoTintTarget.AnimatedEntity && animatedData != null)
			{
				animatedData.TintColor = currentColor.HasValue ? ColorData.FromColor(currentColor.Value) : null;
			}
		}
		// Picker state is cleared whether or not the color changed, so every commit closes the
		// picker and ends any drag or hex edit.
		_tileTintDragActive = false;
		_tileTintDragStartColor = null;
		_tileTintHexEditing = false;
		_tileTintPickerOpen = false;
		_tileTintPickerTarget = TileInfoTintTarget.None;

		if (!changed)
		{
			return true;
		}

		return HandleTileInfoRowResult(room, rebuildTranslocators: true);
	}

	/// <summary>
	/// While the left button is held, each call resamples the palette at the cursor, updates the
	/// mapping for the source being edited and refreshes the hex label. The input is consumed even
	/// if the geometry cannot be resolved. On release only the picker closes, the popup stays open,
	/// and the panel is refreshed with translocators rebuilt.
	/// </summary>
	bool UpdateColorReplacePickerDrag(Point pos, Room? room, MouseState mouse)
	{
		if (!_colorReplacePickerDragActive)
		{
			return false;
		}

		if (mouse.LeftButton == ButtonState.Pressed)
		{
			if (TryGetOpenColorReplacePickerGeometry(out _, out Rectangle paletteRect, out _))
			{
				Color sampled = SampleTintColorFromPaletteRect(paletteRect, pos);
				SetColorReplacementForSource(_colorReplaceEditingSource, sampled);
				_colorReplaceHexText = ColorToHexLabel(sampled);
			}
			return true;
		}

		_colorReplacePickerDragActive = false;
		_colorReplacePickerOpen = false;
		_colorReplaceHexEditing = false;

		return HandleTileInfoRowResult(room, rebuildTranslocators: true);
	}

	/// <summary>
	/// Resolves the picker card inside the color-replace popup, which is anchored on the "Color
	/// Replace (" row. It reuses the tint picker's palette and none sub-rectangles. Both the popup
	/// and the picker must be open.
	/// </summary>
	bool TryGetOpenColorReplacePickerGeometry(
		out Rectangle pickerRect,
		out Rectangle paletteRect,
		out Rectangle noneRect)
	{
		pickerRect = Rectangle.Empty;
		paletteRect = Rectangle.Empty;
		noneRect = Rectangle.Empty;
		if (!_colorReplacePopupOpen || !_colorReplacePickerOpen)
		{
			return false;
		}
		Rectangle infoRect = GetTileInfoPanelRect();
		TileInfoPanelLayout layout = BuildTileInfoPanelLayout(infoRect);
		EntityData? itemData = GetSelectedItemData();
		AnimatedEntityData? animatedData = _selectedAnimatedEntity?.Data;
		List<TileInfoRow> rows = _selectedTile != null
			? BuildTileInfoRows(_selectedTile)
			: itemData != null && _selectedItem != null
				? BuildItemInfoRows(_selectedItem, itemData)
				: animatedData != null && _selectedAnimatedEntity != null
					? BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animatedData)
					: new List<TileInfoRow>();
		int colorReplaceRowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
		if (colorReplaceRowIndex < 0)
		{
			return false;
		}
		Rectangle popupRect = GetColorReplacePopupRect(layout, colorReplaceRowIndex);
		Rectangle pickerCardRect = GetColorReplacePickerRect(popupRect);
		pickerRect = pickerCardRect;
		paletteRect = GetTileTintPaletteRect(pickerCardRect);
		noneRect = GetTileTintNoneRect(pickerCardRect);
		return true;
	}

	/// <summary>
	/// Hit tests run in a fixed order: copy, paste, picker card, outside the popup, close button,
	/// then source list. Copy and paste are checked before the popup bounds. Returns true when the
	/// click was consumed and false when the popup is closed, so the caller can route the click
	/// elsewhere.
	/// </summary>
	bool TryHandleColorReplacePopupClick(
		Point pos,
		Room? room,
		TileInfoPanelLayout layout,
		IReadOnlyList<TileInfoRow> rows)
	{
		if (!_colorReplacePopupOpen)
		{
			return false;
		}

		int colorReplaceRowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
		if (colorReplaceRowIndex < 0)
		{
			// The row is gone, for example after the selection changed, so the popup and picker
			// are closed instead of being drawn at a stale position.
			_colorReplacePopupOpen = false;
			_colorReplacePickerOpen = false;
			return false;
		}

		Rectangle popupRect = GetColorReplacePopupRect(layout, colorReplaceRowIndex);
		Rectangle closeRect = GetColorReplaceCloseRect(popupRect);
		Rectangle listRect = GetColorReplaceListRect(popupRect);
		Rectangle copyRect = GetColorReplaceCopyRect(popupRect);
		Rectangle pasteRect = GetColorReplacePasteRect(popupRect);
		List<Color> sourceColors = BuildCurrentColorReplaceSourceColors();
		Rectangle pickerRect = GetColorReplacePickerRect(popupRect);
		Rectangle paletteRect = GetTileTintPaletteRect(pickerRect);
		Rectangle noneRect = GetTileTintNoneRect(pickerRect);

		// Copy colors
		if (copyRect.Contains(pos))
		{
			// Each From and To is copied into new ColorData, so later edits to the live list do
			// not change the copied set.
			_colorReplaceCopyReference.Clear();
			foreach (ColorReplaceData r in GetCurrentColorReplacementList())
			{
				_colorReplaceCopyReference.Add(new ColorReplaceData
				{
					From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
					To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
				});
			}
			// Starts an eight-frame flash counter for the copy button.
			_colorReplaceCopyFlashFrames = 8;
			return true;
		}

		// Paste colors
		if (pasteRect.Contains(pos))
		{
			// Colors are keyed by packed 24-bit RGB with alpha ignored, so (255,128,0) becomes
			// 0xFF8000. Only copied entries whose source color occurs in the current target are
			// pasted, and the rest are skipped.
			List<Color> targetColors = BuildCurrentColorReplaceSourceColors();
			var targetSet = new HashSet<int>(targetColors.Count);
			foreach (Color c in targetColors) targetSet.Add(c.R << 16 | c.G << 8 | c.B);

			bool pasted = false;
			foreach (ColorReplaceData replace in _colorReplaceCopyReference)
			{
				int key = replace.From.R << 16 | replace.From.G << 8 | replace.From.B;
				if (targetSet.Contains(key))
				{
					Color sourceColor = replace.From.ToColor();
					Color replacementColor = replace.To.ToColor();
					if (SetColorReplacementForSource(sourceColor, replacementColor))
					{
						pasted = true;
					}
				}
			}
			_colorReplacePasteFlashFrames = 8;
			// The panel rebuild is requested only when at least one pasted mapping actually
			// changed.
			return HandleTileInfoRowResult(room, pasted);
		}

		// Any click inside the open picker card is consumed, even one that misses the palette,
		// none and hex areas.
		if (_colorReplacePickerOpen && pickerRect.Contains(pos))
		{
			Rectangle hexRect = GetTileTintHexRect(pickerRect);
			if (paletteRect.Contains(pos))
			{
				// Starts a drag that UpdateColorReplacePickerDrag continues while the button stays
				// down. This first click samples immediately.
				_colorReplacePickerDragActive = true;
				Color sampled = SampleTintColorFromPaletteRect(paletteRect, pos);
				SetColorReplacementForSource(_colorReplaceEditingSource, sampled);
				_colorReplaceHexText = ColorToHexLabel(sampled);
				_colorReplaceHexEditing = false;
				return true;
			}

			if (noneRect.Contains(pos))
			{
				// "None" removes the mapping for the edited source and closes the picker.
				// Translocators are rebuilt only if a mapping existed.
				bool changed = SetColorReplacementForSource(_colorReplaceEditingSource, null);
				_colorReplacePickerOpen = false;
				_colorReplacePickerDragActive = false;
				_colorReplaceHexEditing = false;
				return HandleTileInfoRowResult(room, rebuildTranslocators: changed);
			}

			if (hexRect.Contains(pos))
			{
				_colorReplaceHexEditing = true;
				_colorReplaceHexReplaceOnType = true;
				return true;
			}

			return true;
		}

		// A click outside the popup closes it and returns false so the click can reach whatever is
		// underneath.
		if (!popupRect.Contains(pos))
		{
			_colorReplacePopupOpen = false;
			_colorReplacePickerOpen = false;
			_colorReplacePickerDragActive = false;
			return false;
		}

		if (closeRect.Contains(pos))
		{
			_colorReplacePopupOpen = false;
			_colorReplacePickerOpen = false;
			_colorReplacePickerDragActive = false;
			return true;
		}

		if (sourceColors.Count == 0)
		{
			return true;
		}

		// Each list row is OutlinerIndent pixels tall. The stored scroll is clamped so a shorter
		// list cannot leave it past the end. Example: a 100px list with 20px rows shows 5 rows, so
		// 12 source colors allow a scroll of at most 7.
		int rowHeight = OutlinerIndent;
		int visibleRows = Math.Max(1, listRect.Height / rowHeight);
		int maxScroll = Math.Max(0, sourceColors.Count - visibleRows);
		_colorReplacePopupScroll = Math.Clamp(_colorReplacePopupScroll, 0, maxScroll);

		if (listRect.Contains(pos))
		{
			// Example: a click 45px below the list top with 20px rows is row 2, and with scroll 3
			// that selects source index 5.
			int row = (pos.Y - listRect.Y) / rowHeight;
			int sourceIndex = _colorReplacePopupScroll + row;
			if (sourceIndex >= 0 && sourceIndex < sourceColors.Count)
			{
				_colorReplaceEditingSource = sourceColors[sourceIndex];
				_colorReplacePickerOpen = true;
				Color? currentReplacement = FindColorReplacement(GetCurrentColorReplacementList(), _colorReplaceEditingSource);
				// The hex field starts from the existing replacement, or white when the source has
				// none yet.
				_colorReplaceHexText = ColorToHexLabel(currentReplacement ?? Color.White);
				_colorReplaceHexEditing = false;
				_colorReplaceHexReplaceOnType = false;
				return true;
			}
		}

		return true;
	}

	/// <summary>
	/// Finds the first entry whose source matches, then removes it (null), updates its target or
	/// appends a new entry. Returns false when removing an absent mapping or setting the same RGB.
	/// Otherwise the whole list is copied into the selected item's data, or failing that the
	/// animated entity's data, and then synced to the runtime list.
	/// </summary>
	bool SetColorReplacementForSource(Color sourceColor, Color? replacementColor)
	{
		List<ColorReplaceData> replacements = GetCurrentColorReplacementList();
		int existingIndex = -1;
		for (int i = 0; i < replacements.Count; i++)
		{
			if (replacements[i].MatchesSource(sourceColor))
			{
				existingIndex = i;
				break;
			}
		}
		if (!replacementColor.HasValue)
		{
			if (existingIndex < 0)
			{
				return false;
			}
			replacements.RemoveAt(existingIndex);
		}
		else
		{
			Color resolvedReplacement = replacementColor.Value;
			if (existingIndex >= 0)
			{
				ColorReplaceData existing = replacements[existingIndex];
				// Only RGB is compared, because stored replacement targets always carry alpha 255.
				if (existing.To.R == resolvedReplacement.R
					&& existing.To.G == resolvedReplacement.G
					&& existing.To.B == resolvedReplacement.B)
				{
					return false;
				}
				existing.To = new ColorData
				{
					R = resolvedReplacement.R,
					G = resolvedReplacement.G,
					B = resolvedReplacement.B,
					A = 255
				};
				replacements[existingIndex] = existing;
			}
			else
			{
				// The three-argument Color constructor yields an opaque color, so new targets are
				// stored with alpha 255, matching the update branch.
				replacements.Add(new ColorReplaceData
				{
					From = ColorData.FromColor(sourceColor),
					To = ColorData.FromColor(new Color(resolvedReplacement.R, resolvedReplacement.G, resolvedReplacement.B))
				});
			}
		}
		// An item takes precedence over an animated entity. The data list is rebuilt entry by
		// entry with new ColorData objects before the runtime replacements are synced from it.
		if (_selectedItem != null)
		{
			EntityData? itemData = GetSelectedItemData();
			if (itemData != null)
			{
				itemData.ColorReplacements = replacements.Select(r => new ColorReplaceData
				{
					From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
					To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
				}).ToList();
				SyncRuntimeColorReplacements(_selectedItem.ColorReplacements, itemData.ColorReplacements);
			}
		}
		else if (_selectedAnimatedEntity != null)
		{
			AnimatedEntityData animatedData = _selectedAnimatedEntity.Data;
			animatedData.ColorReplacements = replacements.Select(r => new ColorReplaceData
			{
				From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
				To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
			}).ToList();
			SyncRuntimeColorReplacements(_selectedAnimatedEntity.ColorReplacements, animatedData.ColorReplacements);
		}
		return true;
	}

	/// <summary>
	/// Null equals only null, and otherwise the comparison covers all four channels including
	/// alpha.
	/// </summary>
	static bool AreTintColorsEqual(Color? left, Color? right)
	{
		if (!left.HasValue && !right.HasValue)
		{
			return true;
		}
		if (left.HasValue != right.HasValue)
		{
			return false;
		}
		return left.Value == right.Value;
	}

	/// <summary>
	/// Returns "-" for a blank id, and returns the raw id when no trigger matches it ignoring case.
	/// A name that differs from the id is shown with the id appended: Name "Open Door" and Id
	/// "door1" give "Open Door [door1]".
	/// </summary>
	string ResolveTriggerLabel(string triggerId)
	{
		if (string.IsNullOrWhiteSpace(triggerId))
		{
			return "-";
		}
		var trigger = _data.Triggers.Triggers.FirstOrDefault(t => string.Equals(t.Id, triggerId, StringComparison.OrdinalIgnoreCase));
		if (trigger == null)
		{
			return triggerId;
		}
		string display = string.IsNullOrWhiteSpace(trigger.Name) ? trigger.Id : trigger.Name;
		if (string.Equals(display, trigger.Id, StringComparison.OrdinalIgnoreCase))
		{
			return display;
		}
		return $"{display} [{trigger.Id}]";
	}

	/// <summary>
	/// Flips the named flag on the data record and mirrors the new value to the runtime item when
	/// one is passed. Names match case-sensitively, and an unknown name returns false with nothing
	/// changed.
	/// </summary>
	bool ToggleItemFlag(EntityData data, string flagName, ItemEntity? runtime = null)
	{
		switch (flagName)
		{
			case "Pickable":
				data.Pickable = !data.Pickable;
				if (runtime != null) runtime.Pickable = data.Pickable;
				return true;
			case "Droppable":
				data.Droppable = !data.Droppable;
				if (runtime != null) runtime.Droppable = data.Droppable;
				return true;
			case "Visible":
				data.Visible = !data.Visible;
				if (runtime != null) runtime.Visible = data.Visible;
				return true;
			case "ItemSolid":
				data.ItemSolid = !data.ItemSolid;
				if (runtime != null) runtime.ItemSolid = data.ItemSolid;
				return true;
			case "Consumable":
				data.Consumable = !data.Consumable;
				if (runtime != null) runtime.Consumable = data.Consumable;
				return true;
			case "ConsumeOnUse":
				data.ConsumeOnUse = !data.ConsumeOnUse;
				if (runtime != null) runtime.ConsumeOnUse = data.ConsumeOnUse;
				return true;
			case "ImmediatelyConsumable":
				data.ImmediatelyConsumable = !data.ImmediatelyConsumable;
				if (runtime != null) runtime.ImmediatelyConsumable = data.ImmediatelyConsumable;
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Records the first row for each prefix. Because of the else-if chain, each row is assigned to
	/// at most one prefix. Success needs only the pickup and drop rows, so the teleport indices may
	/// still be -1.
	/// </summary>
	static bool TryGetItemInfoRowIndices(IReadOnlyList<TileInfoRow> rows, out int pickupRow, out int dropRow, out int tpRoomRow, out int tpXRow, out int tpYRow)
	{
		pickupRow = -1;
		dropRow = -1;
		tpRoomRow = -1;
		tpXRow = -1;
		tpYRow = -1;
		for (int i = 0; i < rows.Count; i++)
		{
			string text = rows[i].Text ?? string.Empty;
			if (pickupRow < 0 && text.StartsWith("Pickup Dialogue:", StringComparison.Ordinal))
			{
				pickupRow = i;
			}
			else if (dropRow < 0 && text.StartsWith("Drop Dialogue:", StringComparison.Ordinal))
			{
				dropRow = i;
			}
			else if (tpRoomRow < 0 && text.StartsWith("Teleport Room:", StringComparison.Ordinal))
			{
				tpRoomRow = i;
			}
			else if (tpXRow < 0 && text.StartsWith("Teleport X:", StringComparison.Ordinal))
			{
				tpXRow = i;
			}
			else if (tpYRow < 0 && text.StartsWith("Teleport Y:", StringComparison.Ordinal))
			{
				tpYRow = i;
			}
		}
		return pickupRow >= 0 && dropRow >= 0;
	}

	/// <summary>
	/// Counts the consecutive rows starting with "  [" right after the first "Triggers:" header,
	/// stopping at the first row that does not. firstTriggerRow is header+1 even when the count is
	/// 0.
	/// </summary>
	static bool TryGetTriggerSectionInfo(IReadOnlyList<TileInfoRow> rows, out int triggerHeaderRow, out int firstTriggerRow, out int triggerCount)
	{
		triggerHeaderRow = -1;
		firstTriggerRow = -1;
		triggerCount = 0;
		for (int i = 0; i < rows.Count; i++)
		{
			string text = rows[i].Text ?? string.Empty;
			if (triggerHeaderRow < 0 && text.StartsWith("Triggers:", StringComparison.Ordinal))
			{
				triggerHeaderRow = i;
				firstTriggerRow = i + 1;
			}
			else if (triggerHeaderRow >= 0)
			{
				if (!text.StartsWith("  [", StringComparison.Ordinal))
				{
					break;
				}
				triggerCount++;
			}
		}
		return triggerHeaderRow >= 0;
	}

	/// <summary>
	/// Pads with empty placeholder slots up to minCount and never removes slots.
	/// </summary>
	static void EnsureAttachedTriggerSlots(EntityData data, int minCount)
	{
		while (data.AttachedTriggerIds.Count < minCount)
		{
			data.AttachedTriggerIds.Add(string.Empty);
		}
	}

	/// <summary>
	/// Cycles one slot through the ordered trigger ids with wraparound. Example: with 3 ids and the
	/// slot at index 0, delta -1 gives (0-1+3)%3 = 2. Stepping backward from a blank slot removes
	/// the slot instead.
	/// </summary>
	bool AdjustAttachedTriggerSlot(EntityData data, ItemEntity runtime, int slot, int delta)
	{
		if (slot < 0 || slot >= data.AttachedTriggerIds.Count)
		{
			return false;
		}
		List<string> orderedIds = GetOrderedTriggerIds();
		string current = data.AttachedTriggerIds[slot] ?? string.Empty;
		if (orderedIds.Count == 0)
		{
			// With no triggers defined, only a backward step on a blank slot does anything, and it
			// removes that slot.
			return delta < 0 && string.IsNullOrWhiteSpace(current) && RemoveAttachedTriggerSlot(data, runtime, slot);
		}
		int index = orderedIds.FindIndex(id => string.Equals(id, current, StringComparison.OrdinalIgnoreCase));
		if (index < 0)
		{
			// An unknown or blank id starts at -1 when stepping forward, so +1 lands on the first
			// id. Stepping backward it starts at 0, so a non-blank unknown id wraps to the last
			// id.
			index = delta > 0 ? -1 : 0;
		}
		if (delta < 0 && index == 0 && string.IsNullOrWhiteSpace(current))
		{
			return RemoveAttachedTriggerSlot(data, runtime, slot);
		}
		// Adding Count before the modulo keeps the index non-negative when delta is -1.
		index = (index + delta + orderedIds.Count) % orderedIds.Count;
		data.AttachedTriggerIds[slot] = orderedIds[index];
		SyncRuntimeTriggers(data, runtime);
		return true;
	}

	/// <summary>
	/// Appends a blank slot. It shows in the data list but is filtered out of the runtime list by
	/// the sync.
	/// </summary>
	bool AddAttachedTriggerSlot(EntityData data, ItemEntity runtime)
	{
		data.AttachedTriggerIds.Add(string.Empty);
		SyncRuntimeTriggers(data, runtime);
		return true;
	}

	bool RemoveAttachedTriggerSlot(EntityData data, ItemEntity runtime, int slot)
	{
		if (slot < 0 || slot >= data.AttachedTriggerIds.Count)
		{
			return false;
		}
		data.AttachedTriggerIds.RemoveAt(slot);
		SyncRuntimeTriggers(data, runtime);
		return true;
	}

	/// <summary>
	/// Rebuilds the runtime list from the data and skips blank or whitespace ids. Data may keep
	/// placeholder slots, but the runtime only holds real trigger ids.
	/// </summary>
	void SyncRuntimeTriggers(EntityData data, ItemEntity runtime)
	{
		runtime.AttachedTriggerIds.Clear();
		foreach (string triggerId in data.AttachedTriggerIds)
		{
			if (!string.IsNullOrWhiteSpace(triggerId))
			{
				runtime.AttachedTriggerIds.Add(triggerId);
			}
		}
	}

	/// <summary>
	/// Same cycling and removal rules as the item overload, applied to an animated entity's data
	/// and runtime object.
	/// </summary>
	bool AdjustAttachedTriggerSlot(AnimatedEntityData data, AnimatedEntity runtime, int slot, int delta)
	{
		if (slot < 0 || slot >= data.AttachedTriggerIds.Count)
		{
			return false;
		}
		List<string> orderedIds = GetOrderedTriggerIds();
		string current = data.AttachedTriggerIds[slot] ?? string.Empty;
		if (orderedIds.Count == 0)
		{
			return delta < 0 && string.IsNullOrWhiteSpace(current) && RemoveAttachedTriggerSlot(data, runtime, slot);
		}
		int index = orderedIds.FindIndex(id => string.Equals(id, current, StringComparison.OrdinalIgnoreCase));
		if (index < 0)
		{
			index = delta > 0 ? -1 : 0;
		}
		if (delta < 0 && index == 0 && string.IsNullOrWhiteSpace(current))
		{
			return RemoveAttachedTriggerSlot(data, runtime, slot);
		}
		index = (index + delta + orderedIds.Count) % orderedIds.Count;
		data.AttachedTriggerIds[slot] = orderedIds[index];
		SyncRuntimeTriggers(data, runtime);
		return true;
	}

	/// <summary>
	/// Appends a blank placeholder slot, which the sync leaves out of the runtime list.
	/// </summary>
	bool AddAttachedTriggerSlot(AnimatedEntityData data, AnimatedEntity runtime)
	{
		data.AttachedTriggerIds.Add(string.Empty);
		SyncRuntimeTriggers(data, runtime);
		return true;
	}

	/// <summary>
	/// Rejects out-of-range slots before removing and resyncing.
	/// </summary>
	bool RemoveAttachedTriggerSlot(AnimatedEntityData data, AnimatedEntity runtime, int slot)
	{
		if (slot < 0 || slot >= data.AttachedTriggerIds.Count)
		{
			return false;
		}
		data.AttachedTriggerIds.RemoveAt(slot);
		SyncRuntimeTriggers(data, runtime);
		return true;
	}

	/// <summary>
	/// Rebuilds the entity's runtime trigger list without blank slots, as the item overload does.
	/// </summary>
	void SyncRuntimeTriggers(AnimatedEntityData data, AnimatedEntity runtime)
	{
		runtime.AttachedTriggerIds.Clear();
		foreach (string triggerId in data.AttachedTriggerIds)
		{
			if (!string.IsNullOrWhiteSpace(triggerId))
			{
				runtime.AttachedTriggerIds.Add(triggerId);
			}
		}
	}
}
