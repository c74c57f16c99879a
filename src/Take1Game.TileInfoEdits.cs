/*
 * Supports the editor's info panel for the selected tile, item or animated entity. It does this
 * through a colour picker, a colour-replacement popup, item flag toggles, row lookup by text
 * prefix and attached-trigger slot editing. Picker geometry is never stored: it is rebuilt on each
 * call from the panel layout and from the index of a labelled row in the freshly built info rows,
 * so picker and popup positions follow the row layout. The tint picker previews colours on the
 * runtime object while dragging, and CommitTileTintPickerChanges writes the result to the saved
 * data, clears the picker state and reports through HandleTileInfoRowResult. Colour replacements
 * and trigger lists are edited on the data side first and then copied into the runtime entity, so
 * both hold the same entries.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

    using Selvador.Data;
    using Selvador.Entities;
    using Selvador.Graphics;
using Selvador.World;
#endregion

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Returns false with all three rectangles empty when the tint picker is closed or its anchor
    /// row is not in the current rows. The rows are built for the tile if one is selected,
    /// otherwise for the item, otherwise for the animated entity, so a selected tile always wins.
    /// </summary>
    private bool TryGetOpenTintPickerGeometry(out Rectangle pickerRect, out Rectangle paletteRect, out Rectangle noneRect)
    {
        pickerRect = Rectangle.Empty;
        paletteRect = Rectangle.Empty;
        noneRect = Rectangle.Empty;
        if (!_tileTintPickerOpen)
            return false;

        var panelRect = GetTileInfoPanelRect();
        var panelLayout = BuildTileInfoPanelLayout(panelRect);
        var itemData = GetSelectedItemData();
        var animatedData = _selectedAnimatedEntity?.Data;
        var rows = _selectedTile != null
            ? BuildTileInfoRows(_selectedTile)
            : itemData != null && _selectedItem != null
                ? BuildItemInfoRows(_selectedItem, itemData)
                : animatedData != null && _selectedAnimatedEntity != null
                    ? BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animatedData)
                    : new List<TileInfoRow>();

        // Tile, Item and AnimatedEntity targets all fall to the default arm and anchor on the
        // "Tint:" row; only fill and stroke have their own rows.
        var rowIndex = _tileTintPickerTarget switch
        {
            TileInfoTintTarget.TileFill => FindRowIndexByPrefix(rows, "Fill Color:"),
            TileInfoTintTarget.TileStroke => FindRowIndexByPrefix(rows, "Stroke Color:"),
            _ => FindRowIndexByPrefix(rows, "Tint:")
        };
        // A tile with no "Fill Color:" row can still host the fill picker on a "Water Color:" row.
        // If neither row exists, the method returns false.
        if (_tileTintPickerTarget == TileInfoTintTarget.TileFill && rowIndex < 0)
            rowIndex = FindRowIndexByPrefix(rows, "Water Color:");
        if (rowIndex < 0)
            return false;

        // The palette and "none" rectangles are placed inside the picker rectangle, so they move
        // with the anchor row.
        pickerRect = GetTileTintPickerRect(panelLayout, rowIndex);
        paletteRect = GetTileTintPaletteRect(pickerRect);
        noneRect = GetTileTintNoneRect(pickerRect);
        return true;
    }

    /// <summary>
    /// Maps a point to a colour: the horizontal fraction picks the hue from 0 to 360, and the
    /// vertical fraction runs from white at the top through full colour in the middle to black at
    /// the bottom. Points outside the rectangle are clamped to its edge pixels first.
    /// </summary>
    private static Color SampleTintColorFromPaletteRect(Rectangle paletteRect, Point pos)
    {
        var clampedX = Math.Clamp(pos.X, paletteRect.Left, paletteRect.Right - 1);
        var clampedY = Math.Clamp(pos.Y, paletteRect.Top, paletteRect.Bottom - 1);
        // Dividing by Width - 1 lets the right-most pixel reach exactly 1. For example, with a
        // width of 101 and a point 50 pixels in, u = 0.5 and the hue is 180. A rectangle one pixel
        // wide or less yields 0 instead of dividing by zero.
        var u = paletteRect.Width > 1 ? (float)(clampedX - paletteRect.X) / (paletteRect.Width - 1) : 0f;
        var vNorm = paletteRect.Height > 1 ? (float)(clampedY - paletteRect.Y) / (paletteRect.Height - 1) : 0f;
        var s = Math.Clamp(u, 0f, 1f);
        var v = Math.Clamp(vNorm, 0f, 1f);
        var h = s * 360f;
        float hsvS;
        float hsvV;
        // For the top half, v = 0.25 gives saturation 0.5 at full value (a pale colour). For the
        // bottom half, v = 0.75 gives full saturation at value 0.5 (a darker colour). At v = 0.5
        // both branches meet at saturation 1 and value 1.
        if (v <= 0.5f)
        {
            hsvS = 2f * v;
            hsvV = 1f;
        }
        else
        {
            hsvS = 1f;
            hsvV = 2f * (1f - v);
        }

        return ColorizeHelper.ColorFromHsv(h, hsvS, hsvV);
    }

    /// <summary>
    /// Looks up the saved entity definition by the selected item's Id. It returns the first match,
    /// or null when no item is selected or no entity has that Id.
    /// </summary>
    private EntityData? GetSelectedItemData()
    {
        if (_selectedItem == null)
            return null;

        return _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
    }

    /// <summary>
    /// For items and animated entities, the runtime tint takes precedence, and the saved data tint
    /// is used only when the runtime tint is null. Fill and stroke read only the tile, and None
    /// yields null.
    /// </summary>
    private Color? GetCurrentTintForTarget(TileInfoTintTarget target, EntityData? itemData, AnimatedEntityData? animatedData)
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
    /// Writes a colour to the runtime object only, for live feedback while dragging; saved data is
    /// not touched here. Tint targets accept null, which clears the tint. Fill and stroke ignore
    /// null.
    /// </summary>
    private void ApplyTintPreview(TileInfoTintTarget target, Color? selectedColor)
    {
        switch (target)
        {
            case TileInfoTintTarget.Tile:
                if (_selectedTile != null)
                    _selectedTile.TintColor = selectedColor;
                break;
            case TileInfoTintTarget.Item:
                if (_selectedItem != null)
                    _selectedItem.TintColor = selectedColor;
                break;
            case TileInfoTintTarget.AnimatedEntity:
                if (_selectedAnimatedEntity != null)
                    _selectedAnimatedEntity.TintColor = selectedColor;
                break;
            case TileInfoTintTarget.TileFill:
                if (_selectedTile != null && selectedColor != null)
                {
                    // Only RGB comes from the picker; the tile keeps its existing fill alpha, so
                    // picking never changes transparency.
                    _selectedTile.FillColor = new Color(
                        selectedColor.Value.R,
                        selectedColor.Value.G,
                        selectedColor.Value.B,
                        _selectedTile.FillColor.A);
                }
                break;
            case TileInfoTintTarget.TileStroke:
                if (_selectedTile != null && selectedColor != null)
                {
                    // A tile without a stroke takes its alpha from the fill. A preview can
                    // therefore give a stroke to a tile that had none.
                    var strokeAlpha = _selectedTile.StrokeColor?.A ?? _selectedTile.FillColor.A;
                    _selectedTile.StrokeColor = new Color(
                        selectedColor.Value.R,
                        selectedColor.Value.G,
                        selectedColor.Value.B,
                        strokeAlpha);
                }
                break;
        }
    }

    /// <summary>
    /// Returns true only when something actually changed, so callers can skip redundant change
    /// handling. Tint targets compare all four channels through AreTintColorsEqual, while fill and
    /// stroke compare RGB only because alpha is preserved.
    /// </summary>
    private bool ApplyTintSelection(Color? selectedColor, EntityData? itemData, AnimatedEntityData? animatedData)
    {
        switch (_tileTintPickerTarget)
        {
            case TileInfoTintTarget.Tile:
                if (_selectedTile == null)
                    return false;
                if (AreTintColorsEqual(_selectedTile.TintColor, selectedColor))
                    return false;

                _selectedTile.TintColor = selectedColor;
                return true;
            case TileInfoTintTarget.Item:
                if (_selectedItem == null || itemData == null)
                    return false;
                if (AreTintColorsEqual(_selectedItem.TintColor, selectedColor))
                    return false;

                _selectedItem.TintColor = selectedColor;
                // Items and animated entities store their tint twice: on the runtime object and as
                // ColorData on the definition. Both are updated together so the definition matches
                // what is drawn.
                itemData.TintColor = selectedColor.HasValue ? ColorData.FromColor(selectedColor.Value) : null;
                return true;
            case TileInfoTintTarget.AnimatedEntity:
                if (_selectedAnimatedEntity == null || animatedData == null)
                    return false;
                if (AreTintColorsEqual(_selectedAnimatedEntity.TintColor, selectedColor))
                    return false;

                _selectedAnimatedEntity.TintColor = selectedColor;
                animatedData.TintColor = selectedColor.HasValue ? ColorData.FromColor(selectedColor.Value) : null;
                return true;
            case TileInfoTintTarget.TileFill:
                if (_selectedTile == null || selectedColor == null)
                    return false;
                var fill = _selectedTile.FillColor;
                if (fill.R == selectedColor.Value.R && fill.G == selectedColor.Value.G && fill.B == selectedColor.Value.B)
                    return false;

                _selectedTile.FillColor = new Color(
                    selectedColor.Value.R,
                    selectedColor.Value.G,
                    selectedColor.Value.B,
                    fill.A);
                return true;
            case TileInfoTintTarget.TileStroke:
                // Unlike the preview, a committed stroke change needs an existing StrokeColor. A
                // null selection or a tile without a stroke returns false with no change.
                if (_selectedTile == null || _selectedTile.StrokeColor == null || selectedColor == null)
                    return false;
                var stroke = _selectedTile.StrokeColor.Value;
                if (stroke.R == selectedColor.Value.R && stroke.G == selectedColor.Value.G && stroke.B == selectedColor.Value.B)
                    return false;

                _selectedTile.StrokeColor = new Color(
                    selectedColor.Value.R,
                    selectedColor.Value.G,
                    selectedColor.Value.B,
                    stroke.A);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Compares the colour recorded when the drag started with the current runtime colour, which
    /// the preview has already modified. Only item and animated-entity tints are then written back
    /// to data; tile tint, fill and stroke live on the tile itself.
    /// </summary>
    private bool CommitTileTintPickerChanges(Room room, EntityData? itemData, AnimatedEntityData? animatedData)
    {
        var currentColor = GetCurrentTintForTarget(_tileTintPickerTarget, itemData, animatedData);
        var changed = !AreTintColorsEqual(_tileTintDragStartColor, currentColor);
        if (changed)
        {
            if (_tileTintPickerTarget == TileInfoTintTarget.Item && itemData != null)
                itemData.TintColor = currentColor.HasValue ? ColorData.FromColor(currentColor.Value) : null;
            else if (_tileTintPickerTarget == TileInfoTintTarget.AnimatedEntity && animatedData != null)
                animatedData.TintColor = currentColor.HasValue ? ColorData.FromColor(currentColor.Value) : null;
        }
        // All picker state is reset before HandleTileInfoRowResult runs, so the result handler
        // sees a closed picker whether or not anything changed.
        _tileTintDragActive = false;
        _tileTintDragStartColor = null;
        _tileTintHexEditing = false;
        _tileTintPickerOpen = false;
        _tileTintPickerTarget = TileInfoTintTarget.None;

        // An unchanged colour still consumes the input (returns true) but skips the change-result
        // handling.
        if (!changed)
            return true;

        return HandleTileInfoRowResult(room, true);
    }

    /// <summary>
    /// Returns false when no palette drag is active, so other handlers can take the input. While
    /// the left button is held, every call resamples the palette and writes the replacement
    /// immediately.
    /// </summary>
    private bool UpdateColorReplacePickerDrag(Point pos, Room room, MouseState mouse)
    {
        if (!_colorReplacePickerDragActive)
            return false;

        if (mouse.LeftButton == ButtonState.Pressed)
        {
            if (TryGetOpenColorReplacePickerGeometry(out _, out var paletteRect, out _))
            {
                var color = SampleTintColorFromPaletteRect(paletteRect, pos);
                SetColorReplacementForSource(_colorReplaceEditingSource, color);
                _colorReplaceHexText = ColorToHexLabel(color);
            }
            return true;
        }

        // On release, the picker closes and the change is always reported as true, even if the
        // last sample matched the previous colour.
        _colorReplacePickerDragActive = false;
        _colorReplacePickerOpen = false;
        _colorReplaceHexEditing = false;
        return HandleTileInfoRowResult(room, true);
    }

    /// <summary>
    /// Needs both the popup and its inner picker open. The picker is anchored to the popup, which
    /// is anchored to the "Color Replace (" row, using the same row-building precedence as the tint
    /// picker.
    /// </summary>
    private bool TryGetOpenColorReplacePickerGeometry(out Rectangle pickerRect, out Rectangle paletteRect, out Rectangle noneRect)
    {
        pickerRect = Rectangle.Empty;
        paletteRect = Rectangle.Empty;
        noneRect = Rectangle.Empty;
        if (!_colorReplacePopupOpen || !_colorReplacePickerOpen)
            return false;

        var panelRect = GetTileInfoPanelRect();
        var panelLayout = BuildTileInfoPanelLayout(panelRect);
        var itemData = GetSelectedItemData();
        var animatedData = _selectedAnimatedEntity?.Data;
        var rows = _selectedTile != null
            ? BuildTileInfoRows(_selectedTile)
            : itemData != null && _selectedItem != null
                ? BuildItemInfoRows(_selectedItem, itemData)
                : animatedData != null && _selectedAnimatedEntity != null
                    ? BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animatedData)
                    : new List<TileInfoRow>();
        var rowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
        if (rowIndex < 0)
            return false;

        var popupRect = GetColorReplacePopupRect(panelLayout, rowIndex);
        pickerRect = GetColorReplacePickerRect(popupRect);
        paletteRect = GetTileTintPaletteRect(pickerRect);
        noneRect = GetTileTintNoneRect(pickerRect);
        return true;
    }

    /// <summary>
    /// Click handling inside the colour-replacement popup. The order of tests matters: copy, paste
    /// and the open picker are checked before the outside-popup test, so those clicks are handled
    /// even when the point lies outside popupRect. Returns false only when the popup is closed, its
    /// row is missing, or the click closes it from outside, so the click can fall through to other
    /// handlers.
    /// </summary>
    private bool TryHandleColorReplacePopupClick(
        Point pos,
        Room room,
        TileInfoPanelLayout layout,
        IReadOnlyList<TileInfoRow> rows)
    {
        if (!_colorReplacePopupOpen)
            return false;

        var rowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
        // If the anchor row is gone (for example, the selection changed), the popup state is
        // cleared rather than drawn at a stale position.
        if (rowIndex < 0)
        {
            _colorReplacePopupOpen = false;
            _colorReplacePickerOpen = false;
            return false;
        }

        var popupRect = GetColorReplacePopupRect(layout, rowIndex);
        var closeRect = GetColorReplaceCloseRect(popupRect);
        var listRect = GetColorReplaceListRect(popupRect);
        var copyRect = GetColorReplaceCopyRect(popupRect);
        var pasteRect = GetColorReplacePasteRect(popupRect);
        var sourceColors = BuildCurrentColorReplaceSourceColors();
        var pickerRect = GetColorReplacePickerRect(popupRect);
        var paletteRect = GetTileTintPaletteRect(pickerRect);
        var noneRect = GetTileTintNoneRect(pickerRect);
        if (copyRect.Contains(pos))
        {
            // Copy replaces the whole clipboard with new ColorData objects built channel by
            // channel, so later edits to the object's list do not change what was copied.
            _colorReplaceCopyReference.Clear();
            foreach (var entry in GetCurrentColorReplacementList())
            {
                _colorReplaceCopyReference.Add(new ColorReplaceData
                {
                    From = new ColorData { R = entry.From.R, G = entry.From.G, B = entry.From.B, A = entry.From.A },
                    To = new ColorData { R = entry.To.R, G = entry.To.G, B = entry.To.B, A = entry.To.A }
                });
            }
            _colorReplaceCopyFlashFrames = 8;
            return true;
        }

        if (pasteRect.Contains(pos))
        {
            var sourceColorsForPaste = BuildCurrentColorReplaceSourceColors();
            // Pasting applies only entries whose source colour exists on the current object. Keys
            // pack RGB and ignore alpha; for example, (1, 2, 3) becomes 0x010203.
            var availableSourceKeys = new HashSet<int>(sourceColorsForPaste.Count);
            foreach (var sourceColor in sourceColorsForPaste)
            {
                availableSourceKeys.Add((sourceColor.R << 16) | (sourceColor.G << 8) | sourceColor.B);
            }

            var pasteChanged = false;
            foreach (var pasteEntry in _colorReplaceCopyReference)
            {
                var sourceKey = (pasteEntry.From.R << 16) | (pasteEntry.From.G << 8) | pasteEntry.From.B;
                if (!availableSourceKeys.Contains(sourceKey))
                    continue;

                var sourceColor = pasteEntry.From.ToColor();
                var replacementColor = pasteEntry.To.ToColor();
                // pasteChanged becomes true if at least one SetColorReplacementForSource call
                // reports a change. A paste where every entry was skipped or already matched
                // reports no change.
                if (SetColorReplacementForSource(sourceColor, replacementColor))
                    pasteChanged = true;
            }

            _colorReplacePasteFlashFrames = 8;
            return HandleTileInfoRowResult(room, pasteChanged);
        }

        if (_colorReplacePickerOpen && pickerRect.Contains(pos))
        {
            var hexRect = GetTileTintHexRect(pickerRect);
            // Pressing on the palette starts a drag that UpdateColorReplacePickerDrag continues on
            // later frames. The first sample is applied right away so the click alone sets a
            // colour.
            if (paletteRect.Contains(pos))
            {
                _colorReplacePickerDragActive = true;
                var color = SampleTintColorFromPaletteRect(paletteRect, pos);
                SetColorReplacementForSource(_colorReplaceEditingSource, color);
                _colorReplaceHexText = ColorToHexLabel(color);
                _colorReplaceHexEditing = false;
                return true;
            }

            // The "none" button deletes the replacement for the source being edited and closes the
            // picker.
            if (noneRect.Contains(pos))
            {
                var removeChanged = SetColorReplacementForSource(_colorReplaceEditingSource, null);
                _colorReplacePickerOpen = false;
                _colorReplacePickerDragActive = false;
                _colorReplaceHexEditing = false;
                return HandleTileInfoRowResult(room, removeChanged);
            }

            if (hexRect.Contains(pos))
            {
                _colorReplaceHexEditing = true;
                // Typing after this click replaces the hex text instead of appending to it.
                _colorReplaceHexReplaceOnType = true;
                return true;
            }

            // Any other click inside the picker is consumed so it cannot reach the list or close
            // the popup.
            return true;
        }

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
            return true;

        // Clamps the stored scroll in case the source list shrank. For example, with 8 sources and
        // room for 5 rows, maxScroll is 3 and a stored scroll of 6 becomes 3. Math.Max(1, …) keeps
        // at least one visible row when the list is shorter than a row.
        var visibleCount = Math.Max(1, listRect.Height / OutlinerIndent);
        var maxScroll = Math.Max(0, sourceColors.Count - visibleCount);
        _colorReplacePopupScroll = Math.Clamp(_colorReplacePopupScroll, 0, maxScroll);

        if (listRect.Contains(pos))
        {
            // The clicked row is the offset from the list top divided by the row height, plus the
            // scroll. Clicks below the last source fail the range check and do nothing.
            var rowInView = (pos.Y - listRect.Y) / OutlinerIndent;
            var sourceIndex = _colorReplacePopupScroll + rowInView;
            if (sourceIndex >= 0 && sourceIndex < sourceColors.Count)
            {
                _colorReplaceEditingSource = sourceColors[sourceIndex];
                _colorReplacePickerOpen = true;
                // Seeds the hex field with the existing replacement, or white when the source has
                // none yet.
                _colorReplaceHexText = ColorToHexLabel(FindColorReplacement(GetCurrentColorReplacementList(), _colorReplaceEditingSource) ?? Color.White);
                _colorReplaceHexEditing = false;
                _colorReplaceHexReplaceOnType = false;
            }
            return true;
        }

        return true;
    }

    /// <summary>
    /// Adds, updates or removes the replacement entry for one source colour. It returns false when
    /// the list is already in the requested state, and true otherwise. The first entry matching the
    /// source is the one affected.
    /// </summary>
    private bool SetColorReplacementForSource(Color sourceColor, Color? replacementColor)
    {
        var list = GetCurrentColorReplacementList();
        var foundIndex = -1;
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i].MatchesSource(sourceColor))
            {
                foundIndex = i;
                break;
            }
        }

        if (replacementColor == null)
        {
            if (foundIndex < 0)
                return false;
            list.RemoveAt(foundIndex);
        }
        else
        {
            var color = replacementColor.Value;
            if (foundIndex >= 0)
            {
                var existing = list[foundIndex];
                // Only RGB is compared, so a request that differs from the existing entry only in
                // alpha counts as no change. Stored targets always get alpha 255.
                if (existing.To.R == color.R && existing.To.G == color.G && existing.To.B == color.B)
                    return false;
                existing.To = new ColorData { R = color.R, G = color.G, B = color.B, A = 255 };
                list[foundIndex] = existing;
            }
            else
            {
                list.Add(new ColorReplaceData
                {
                    From = ColorData.FromColor(sourceColor),
                    To = ColorData.FromColor(new Color(color.R, color.G, color.B))
                });
            }
        }

        // The saved data receives a freshly copied list, and the runtime entity's replacements are
        // then synced from that data. An item selection takes precedence over an animated entity.
        // The method still returns true when neither is selected.
        if (_selectedItem != null)
        {
            var currentData = GetSelectedItemData();
            if (currentData != null)
            {
                currentData.ColorReplacements = list
                    .Select(r => new ColorReplaceData
                    {
                        From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                        To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
                    })
                    .ToList();
                SyncRuntimeColorReplacements(_selectedItem.ColorReplacements, currentData.ColorReplacements);
            }
        }
        else if (_selectedAnimatedEntity != null)
        {
            var currentData = _selectedAnimatedEntity.Data;
            currentData.ColorReplacements = list
                .Select(r => new ColorReplaceData
                {
                    From = new ColorData { R = r.From.R, G = r.From.G, B = r.From.B, A = r.From.A },
                    To = new ColorData { R = r.To.R, G = r.To.G, B = r.To.B, A = r.To.A }
                })
                .ToList();
            SyncRuntimeColorReplacements(_selectedAnimatedEntity.ColorReplacements, currentData.ColorReplacements);
        }

        return true;
    }

    /// <summary>
    /// Both null counts as equal, exactly one null as unequal; otherwise all four channels,
    /// including alpha, must match.
    /// </summary>
    private static bool AreTintColorsEqual(Color? left, Color? right)
    {
        if (left == null && right == null)
            return true;
        if (left == null || right == null)
            return false;
        return left.Value == right.Value;
    }

    /// <summary>
    /// Blank ids show as "-", and an id with no matching trigger is shown as is. A trigger named
    /// "Door" with id "t1" shows as "Door [t1]". A blank name, or a name equal to the id (ignoring
    /// case), shows just the label. Id matching ignores case.
    /// </summary>
    private string ResolveTriggerLabel(string triggerId)
    {
        if (string.IsNullOrWhiteSpace(triggerId))
            return "-";

        var trigger = _data.Triggers.Triggers.FirstOrDefault(t => string.Equals(t.Id, triggerId, StringComparison.OrdinalIgnoreCase));
        if (trigger == null)
            return triggerId;

        var label = string.IsNullOrWhiteSpace(trigger.Name) ? trigger.Id : trigger.Name;
        return string.Equals(label, trigger.Id, StringComparison.OrdinalIgnoreCase)
            ? label
            : $"{label} [{trigger.Id}]";
    }

    /// <summary>
    /// Flips one named flag on the saved definition and, when a runtime item is given, copies the
    /// new value to it so both agree. Names are matched exactly and case-sensitively. An unknown
    /// name returns false without changing anything.
    /// </summary>
    private bool ToggleItemFlag(EntityData data, string flagName, ItemEntity? runtime = null)
    {
        switch (flagName)
        {
            case "Pickable":
                data.Pickable = !data.Pickable;
                if (runtime != null)
                    runtime.Pickable = data.Pickable;
                return true;
            case "Droppable":
                data.Droppable = !data.Droppable;
                if (runtime != null)
                    runtime.Droppable = data.Droppable;
                return true;
            case "Visible":
                data.Visible = !data.Visible;
                if (runtime != null)
                    runtime.Visible = data.Visible;
                return true;
            case "ItemSolid":
                data.ItemSolid = !data.ItemSolid;
                if (runtime != null)
                    runtime.ItemSolid = data.ItemSolid;
                return true;
            case "Consumable":
                data.Consumable = !data.Consumable;
                if (runtime != null)
                    runtime.Consumable = data.Consumable;
                return true;
            case "ConsumeOnUse":
                data.ConsumeOnUse = !data.ConsumeOnUse;
                if (runtime != null)
                    runtime.ConsumeOnUse = data.ConsumeOnUse;
                return true;
            case "ImmediatelyConsumable":
                data.ImmediatelyConsumable = !data.ImmediatelyConsumable;
                if (runtime != null)
                    runtime.ImmediatelyConsumable = data.ImmediatelyConsumable;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Records the first row starting with each label. The continue statements keep one row from
    /// being claimed by two labels. Returns true only when both dialogue rows exist; teleport
    /// indices may stay -1 and must be checked separately.
    /// </summary>
    private static bool TryGetItemInfoRowIndices(
        IReadOnlyList<TileInfoRow> rows,
        out int pickupRow,
        out int dropRow,
        out int tpRoomRow,
        out int tpXRow,
        out int tpYRow)
    {
        pickupRow = -1;
        dropRow = -1;
        tpRoomRow = -1;
        tpXRow = -1;
        tpYRow = -1;

        for (var i = 0; i < rows.Count; i++)
        {
            var text = rows[i].Text ?? string.Empty;
            if (pickupRow < 0 && text.StartsWith("Pickup Dialogue:", StringComparison.Ordinal))
            {
                pickupRow = i;
                continue;
            }

            if (dropRow < 0 && text.StartsWith("Drop Dialogue:", StringComparison.Ordinal))
            {
                dropRow = i;
                continue;
            }

            if (tpRoomRow < 0 && text.StartsWith("Teleport Room:", StringComparison.Ordinal))
            {
                tpRoomRow = i;
                continue;
            }

            if (tpXRow < 0 && text.StartsWith("Teleport X:", StringComparison.Ordinal))
            {
                tpXRow = i;
                continue;
            }

            if (tpYRow < 0 && text.StartsWith("Teleport Y:", StringComparison.Ordinal))
                tpYRow = i;
        }

        return pickupRow >= 0 && dropRow >= 0;
    }

    /// <summary>
    /// firstTriggerRow is the row after the "Triggers:" header even when no trigger rows follow.
    /// triggerCount counts the consecutive rows that start with two spaces and "[", stopping at the
    /// first row that does not. Returns false, with -1 indices and a count of 0, when there is no
    /// header.
    /// </summary>
    private static bool TryGetTriggerSectionInfo(
        IReadOnlyList<TileInfoRow> rows,
        out int triggerHeaderRow,
        out int firstTriggerRow,
        out int triggerCount)
    {
        triggerHeaderRow = -1;
        firstTriggerRow = -1;
        triggerCount = 0;

        for (var i = 0; i < rows.Count; i++)
        {
            var text = rows[i].Text ?? string.Empty;
            if (triggerHeaderRow < 0 && text.StartsWith("Triggers:", StringComparison.Ordinal))
            {
                triggerHeaderRow = i;
                firstTriggerRow = i + 1;
                continue;
            }

            if (triggerHeaderRow >= 0)
            {
                if (!text.StartsWith("  [", StringComparison.Ordinal))
                    break;
                triggerCount++;
            }
        }

        return triggerHeaderRow >= 0;
    }

    /// <summary>
    /// Pads the list with empty-string placeholders up to minCount. It never shrinks the list, so a
    /// list already that long is left unchanged.
    /// </summary>
    private static void EnsureAttachedTriggerSlots(EntityData data, int minCount)
    {
        while (data.AttachedTriggerIds.Count < minCount)
            data.AttachedTriggerIds.Add(string.Empty);
    }

    /// <summary>
    /// Cycles one slot through the ordered trigger ids. With ["a","b","c"], stepping "b" by -1
    /// gives (1 - 1 + 3) % 3 = 0, which is "a", and stepping "c" by +1 wraps to "a". Adding Count
    /// keeps the sum non-negative for delta down to minus the count.
    /// </summary>
    private bool AdjustAttachedTriggerSlot(EntityData data, ItemEntity runtime, int slot, int delta)
    {
        if (slot < 0 || slot >= data.AttachedTriggerIds.Count)
            return false;

        var sortedTriggers = GetOrderedTriggerIds();
        // With no triggers defined, the only possible edit is removing an empty slot with a
        // negative step; anything else returns false.
        if (sortedTriggers.Count == 0)
            return delta < 0 && string.IsNullOrWhiteSpace(data.AttachedTriggerIds[slot])
                ? RemoveAttachedTriggerSlot(data, runtime, slot)
                : false;

        var current = data.AttachedTriggerIds[slot] ?? string.Empty;
        var index = sortedTriggers.FindIndex(id => string.Equals(id, current, StringComparison.OrdinalIgnoreCase));
        // An empty or unknown id starts before index 0 when stepping forward, so it lands on the
        // first trigger.
        if (index < 0)
            index = delta > 0 ? -1 : 0;

        // Stepping back from an empty slot removes the slot instead of wrapping to the last
        // trigger. This gives the user a way to delete placeholders.
        if (delta < 0 && index == 0 && string.IsNullOrWhiteSpace(current))
            return RemoveAttachedTriggerSlot(data, runtime, slot);

        index = (index + delta + sortedTriggers.Count) % sortedTriggers.Count;
        data.AttachedTriggerIds[slot] = sortedTriggers[index];
        SyncRuntimeTriggers(data, runtime);
        return true;
    }

    /// <summary>
    /// The new slot is blank, so the runtime list rebuilt by the sync gains no entry until a
    /// trigger is chosen.
    /// </summary>
    private bool AddAttachedTriggerSlot(EntityData data, ItemEntity runtime)
    {
        data.AttachedTriggerIds.Add(string.Empty);
        SyncRuntimeTriggers(data, runtime);
        return true;
    }

    private bool RemoveAttachedTriggerSlot(EntityData data, ItemEntity runtime, int slot)
    {
        if (slot < 0 || slot >= data.AttachedTriggerIds.Count)
            return false;

        data.AttachedTriggerIds.RemoveAt(slot);
        SyncRuntimeTriggers(data, runtime);
        return true;
    }

    /// <summary>
    /// Rebuilds the runtime list from the data in order, skipping blank slots. The data keeps its
    /// placeholders for editing, while the runtime holds only assigned ids.
    /// </summary>
    private void SyncRuntimeTriggers(EntityData data, ItemEntity runtime)
    {
        runtime.AttachedTriggerIds.Clear();
        foreach (var triggerId in data.AttachedTriggerIds)
        {
            if (!string.IsNullOrWhiteSpace(triggerId))
                runtime.AttachedTriggerIds.Add(triggerId);
        }
    }

    /// <summary>
    /// Same cycling rules as the item overload, applied to animated-entity data and its runtime
    /// entity.
    /// </summary>
    private bool AdjustAttachedTriggerSlot(AnimatedEntityData data, AnimatedEntity runtime, int slot, int delta)
    {
        if (slot < 0 || slot >= data.AttachedTriggerIds.Count)
            return false;

        var sortedTriggers = GetOrderedTriggerIds();
        if (sortedTriggers.Count == 0)
            return delta < 0 && string.IsNullOrWhiteSpace(data.AttachedTriggerIds[slot])
                ? RemoveAttachedTriggerSlot(data, runtime, slot)
                : false;

        var current = data.AttachedTriggerIds[slot] ?? string.Empty;
        var index = sortedTriggers.FindIndex(id => string.Equals(id, current, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            index = delta > 0 ? -1 : 0;

        if (delta < 0 && index == 0 && string.IsNullOrWhiteSpace(current))
            return RemoveAttachedTriggerSlot(data, runtime, slot);

        index = (index + delta + sortedTriggers.Count) % sortedTriggers.Count;
        data.AttachedTriggerIds[slot] = sortedTriggers[index];
        SyncRuntimeTriggers(data, runtime);
        return true;
    }

    private bool AddAttachedTriggerSlot(AnimatedEntityData data, AnimatedEntity runtime)
    {
        data.AttachedTriggerIds.Add(string.Empty);
        SyncRuntimeTriggers(data, runtime);
        return true;
    }

    /// <summary>
    /// Returns false for an out-of-range slot; otherwise removes the slot and resyncs the runtime
    /// list.
    /// </summary>
    private bool RemoveAttachedTriggerSlot(AnimatedEntityData data, AnimatedEntity runtime, int slot)
    {
        if (slot < 0 || slot >= data.AttachedTriggerIds.Count)
            return false;

        data.AttachedTriggerIds.RemoveAt(slot);
        SyncRuntimeTriggers(data, runtime);
        return true;
    }

    /// <summary>
    /// Rebuilds the animated entity's runtime trigger list from the data, skipping blank
    /// placeholder slots.
    /// </summary>
    private void SyncRuntimeTriggers(AnimatedEntityData data, AnimatedEntity runtime)
    {
        runtime.AttachedTriggerIds.Clear();
        foreach (var triggerId in data.AttachedTriggerIds)
        {
            if (!string.IsNullOrWhiteSpace(triggerId))
                runtime.AttachedTriggerIds.Add(triggerId);
        }
    }
}
