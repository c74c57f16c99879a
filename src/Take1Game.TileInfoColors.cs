/*
 * These helpers and editor widgets recolor the selected tile, item or animated entity. They also
 * draw and handle the tint picker and the color-replace popup. Tint and hue adjusters write the
 * runtime object and its saved data together, so both stay in step. The picker's draw and click
 * code each rebuild the same rectangles from the panel row whose label matches the target, so any
 * layout change must be made in both. A palette click stores the starting color and begins a drag.
 * UpdateTileTintPickerDrag then previews new colors while the button is held and commits once it
 * is released.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Selvador;
using Selvador.Editor;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.World;

namespace Selvador;

/// <summary>
/// Core Monogame PC Gameplay loop and Game Engine
/// </summary>
public partial class Take1Game : Game
{
    #region HSV Helpers
    /// <summary>
    /// The current color comes from the runtime override, then the saved data, then white. It
    /// returns false only when the color is unchanged and a tint already existed. If neither side
    /// had a tint, even an unchanged white is written, so the entity gains an explicit tint.
    /// </summary>
    private static bool AdjustItemTintChannel(EntityData data, Entities.ItemEntity runtime, int dr, int dg, int db)
    {
        Color current = runtime.TintColor ?? data.TintColor?.ToColor() ?? Color.White;
        Color adjusted = AdjustColor(current, dr, dg, db, 0);
        // Both conditions are needed: without the null checks, the first adjustment of an untinted
        // item could be skipped and no tint would be stored.
        if (current == adjusted && (runtime.TintColor != null || data.TintColor != null))
        {
            return false;
        }

        // The runtime and data copies are set to the same color, so drawing and saving agree.
        runtime.TintColor = adjusted;
        data.TintColor = ColorData.FromColor(adjusted);
        return true;
    }

    /// <summary>
    /// Uses the same fallback chain and no-change rule as the item version, but for animated
    /// entities.
    /// </summary>
    private static bool AdjustAnimatedTintChannel(AnimatedEntityData data, AnimatedEntity runtime, int dr, int dg, int db)
    {
        Color current = runtime.TintColor ?? data.TintColor?.ToColor() ?? Color.White;
        Color adjusted = AdjustColor(current, dr, dg, db, 0);
        if (current == adjusted && (runtime.TintColor != null || data.TintColor != null))
        {
            return false;
        }

        runtime.TintColor = adjusted;
        data.TintColor = ColorData.FromColor(adjusted);
        return true;
    }

    /// <summary>
    /// Tile hue lives only on the tile instance. A delta whose normalized result lands within 0.001
    /// of the old hue counts as no change and returns false.
    /// </summary>
    private static bool AdjustTileHue(TileInstance tile, float delta)
    {
        float newHue = ColorizeHelper.NormalizeHue(tile.Hue + delta);
        if (Math.Abs(newHue - tile.Hue) < 0.001f)
        {
            return false;
        }

        tile.Hue = newHue;
        return true;
    }

    /// <summary>
    /// The new hue is computed from the data hue, not the runtime hue, and then written to both.
    /// Any difference on the runtime side is overwritten.
    /// </summary>
    private static bool AdjustEntityHue(EntityData data, Entity runtime, float delta)
    {
        float newHue = ColorizeHelper.NormalizeHue(data.Hue + delta);
        if (Math.Abs(newHue - data.Hue) < 0.001f)
        {
            return false;
        }

        data.Hue = newHue;
        runtime.Hue = newHue;
        return true;
    }

    private static bool AdjustAnimatedHue(AnimatedEntityData data, AnimatedEntity runtime, float delta)
    {
        float newHue = ColorizeHelper.NormalizeHue(data.Hue + delta);
        if (Math.Abs(newHue - data.Hue) < 0.001f)
        {
            return false;
        }

        data.Hue = newHue;
        runtime.Hue = newHue;
        return true;
    }
    #endregion

    #region Tint Picker UI
    /// <summary>
    /// Returns the first row whose text starts with the prefix, using a case-sensitive ordinal
    /// match. Null text counts as empty. It returns -1 when nothing matches, and callers treat that
    /// as a signal to close the widget.
    /// </summary>
    private static int FindRowIndexByPrefix(IReadOnlyList<TileInfoRow> rows, string prefix)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            if ((rows[i].Text ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The 154x148 picker is right-aligned to the label's right edge and sits 2 px below it. It is
    /// then clamped to stay 4 px inside the panel and below the header. Example: label right 300,
    /// panel X 100 and right 280 gives rowX 146, clamped down to 280-154-4 = 122.
    /// </summary>
    private Rectangle GetTileTintPickerRect(TileInfoPanelLayout layout, int rowIndex)
    {
        Rectangle labelRect = GetTileInfoRowLabelRect(layout, rowIndex);
        int width = 154;
        int height = 148;
        int rowX = labelRect.Right - width;
        int x = Math.Clamp(rowX, layout.PanelRect.X + 4, layout.PanelRect.Right - width - 4);
        int y = Math.Clamp(labelRect.Bottom + 2, layout.PanelRect.Y + layout.HeaderRect.Height + 2, layout.PanelRect.Bottom - height - 4);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// The palette is inset 8 px on each side. It leaves 26 px above for the swatch and label, and
    /// 44 px below for the None and hex row. A 154x148 picker yields a 138x78 palette.
    /// </summary>
    private static Rectangle GetTileTintPaletteRect(Rectangle pickerRect)
    {
        return new Rectangle(pickerRect.X + 8, pickerRect.Y + 26, pickerRect.Width - 16, pickerRect.Height - 70);
    }

    /// <summary>
    /// The None button sits at the bottom-left, 18 px above the picker's bottom edge.
    /// </summary>
    private static Rectangle GetTileTintNoneRect(Rectangle pickerRect)
    {
        return new Rectangle(pickerRect.X + 8, pickerRect.Bottom - 18, 42, 12);
    }

    /// <summary>
    /// The hex field starts at 54 px, which is the None button's 8 px inset plus its 42 px width
    /// and a 4 px gap. It fills the rest of the row, so a 154-wide picker gives a 92-wide field.
    /// </summary>
    private static Rectangle GetTileTintHexRect(Rectangle pickerRect)
    {
        return new Rectangle(pickerRect.X + 54, pickerRect.Bottom - 20, pickerRect.Width - 62, 14);
    }

    /// <summary>
    /// This is drawn in three passes. First come 1-px columns of full-saturation hue across the
    /// width. Then white overlays fade out over the top half and black overlays fade in over the
    /// bottom half. So the top row is white, the middle is pure hue and the bottom row is black.
    /// </summary>
    private void DrawPaletteRect(Rectangle paletteRect)
    {
        for (int x = 0; x < paletteRect.Width; x++)
        {
            // The width check avoids dividing by zero for a 1-px palette. The last column reaches
            // hue 360, which is the same red as column 0.
            float hue = paletteRect.Width > 1 ? (float)x / (paletteRect.Width - 1) : 0f;
            Color hueColor = ColorizeHelper.ColorFromHsv(hue * 360f, 1f, 1f);
            Rectangle column = new Rectangle(paletteRect.X + x, paletteRect.Y, 1, paletteRect.Height);
            _spriteBatch.Draw(_pixel, column, hueColor);
        }

        for (int y = 0; y < paletteRect.Height; y++)
        {
            float normalized = paletteRect.Height > 1 ? (float)y / (paletteRect.Height - 1) : 0f;
            if (normalized <= 0.5f)
            {
                // Example, height 78: row 0 gives value 1 (opaque white), and row 19 gives
                // normalized 19/77 ≈ 0.247, so white alpha ≈ 0.51.
                float value = 1f - (normalized * 2f);
                Rectangle whiteOverlay = new Rectangle(paletteRect.X, paletteRect.Y + y, paletteRect.Width, 1);
                _spriteBatch.Draw(_pixel, whiteOverlay, Color.White * value);
            }
        }

        for (int y = 0; y < paletteRect.Height; y++)
        {
            float normalized = paletteRect.Height > 1 ? (float)y / (paletteRect.Height - 1) : 0f;
            if (normalized >= 0.5f)
            {
                // Darkness starts at 0 for the middle row and rises to 1 at the bottom row. The
                // middle row gets zero-alpha overlays from both loops, so it shows the pure hue.
                float darkness = (normalized - 0.5f) * 2f;
                Rectangle blackOverlay = new Rectangle(paletteRect.X, paletteRect.Y + y, paletteRect.Width, 1);
                _spriteBatch.Draw(_pixel, blackOverlay, Color.Black * darkness);
            }
        }
    }

    /// <summary>
    /// The popup is at least 150 wide and otherwise spans the panel minus OutlinerIndent. It is
    /// left-aligned to the label and clamped inside the panel the same way the tint picker is.
    /// </summary>
    private Rectangle GetColorReplacePopupRect(TileInfoPanelLayout layout, int rowIndex)
    {
        Rectangle labelRect = GetTileInfoRowLabelRect(layout, rowIndex);
        int width = Math.Max(150, layout.PanelRect.Width - OutlinerIndent);
        int height = 156;
        int x = Math.Clamp(labelRect.X, layout.PanelRect.X + 4, layout.PanelRect.Right - width - 4);
        int y = Math.Clamp(labelRect.Bottom + 2, layout.PanelRect.Y + layout.HeaderRect.Height + 2, layout.PanelRect.Bottom - height - 4);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// The 12x12 close box sits 4 px from the top, inset from the right edge by
    /// OutlinerScrollThumbMinHeight.
    /// </summary>
    private static Rectangle GetColorReplaceCloseRect(Rectangle popupRect)
    {
        return new Rectangle(popupRect.Right - OutlinerScrollThumbMinHeight, popupRect.Y + 4, 12, 12);
    }

    /// <summary>
    /// The list starts 22 px down, under the title. Its height leaves 22 px for buttons and 6 px of
    /// spacing. For the 156-high popup this gives 106.
    /// </summary>
    private static Rectangle GetColorReplaceListRect(Rectangle popupRect)
    {
        int buttonHeight = 22;
        int spacing = 6;
        int listHeight = popupRect.Height - 22 - buttonHeight - spacing;
        return new Rectangle(popupRect.X + 6, popupRect.Y + 22, popupRect.Width - 12, listHeight);
    }

    /// <summary>
    /// Copy and Paste share the row just under the list. Each is half the list width minus a 4 px
    /// gap. Example: list width 138 gives 67-wide buttons, with Paste starting 71 px in.
    /// </summary>
    private static Rectangle GetColorReplaceCopyRect(Rectangle popupRect)
    {
        Rectangle listRect = GetColorReplaceListRect(popupRect);
        int buttonHeight = 20;
        int spacing = 4;
        int y = listRect.Bottom;
        int width = (listRect.Width - spacing) / 2;
        return new Rectangle(listRect.X, y, width, buttonHeight);
    }

    private static Rectangle GetColorReplacePasteRect(Rectangle popupRect)
    {
        Rectangle listRect = GetColorReplaceListRect(popupRect);
        int buttonHeight = 20;
        int spacing = 4;
        int y = listRect.Bottom;
        int width = (listRect.Width - spacing) / 2;
        return new Rectangle(listRect.X + width + spacing, y, width, buttonHeight);
    }

    /// <summary>
    /// The picker opens 4 px to the right of the popup and is clamped to the virtual screen with a
    /// 2 px margin. Near the right edge it can therefore overlap the popup.
    /// </summary>
    private Rectangle GetColorReplacePickerRect(Rectangle popupRect)
    {
        int width = 154;
        int height = 148;
        int x = Math.Clamp(popupRect.Right + 4, 2, _vr.VirtualWidth - width - 2);
        int y = Math.Clamp(popupRect.Y, 2, _vr.VirtualHeight - height - 2);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Draws the popup once per frame while it is open. Both the list contents and the replacement
    /// list are rebuilt on every call.
    /// </summary>
    private void DrawColorReplacePopup(TileInfoPanelLayout layout, IReadOnlyList<TileInfoRow> rows)
    {
        if (!_colorReplacePopupOpen || _pixel == null)
        {
            return;
        }

        // If the "Color Replace (" row is gone, for example after the selection changed, both the
        // popup and its picker are closed. This keeps the popup from drawing against a missing
        // row.
        int rowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
        if (rowIndex < 0)
        {
            _colorReplacePopupOpen = false;
            _colorReplacePickerOpen = false;
            return;
        }

        Rectangle popupRect = GetColorReplacePopupRect(layout, rowIndex);
        Rectangle closeRect = GetColorReplaceCloseRect(popupRect);
        Rectangle listRect = GetColorReplaceListRect(popupRect);

        List<Color> sourceColors = BuildCurrentColorReplaceSourceColors();
        // This call also overwrites the selected item's or animated entity's runtime replacement
        // list from its saved data, so drawing has a side effect.
        List<ColorReplaceData> replacements = GetCurrentColorReplacementList();

        _spriteBatch.Draw(_pixel, popupRect, Color.Black * 0.95f);
        DrawRectOutline(popupRect, Color.White * 0.8f);
        DrawEditorText("Color Replace", new Vector2(popupRect.X + 6, popupRect.Y + 4), Color.White);
        DrawSmallButton(closeRect, "X");

        if (sourceColors.Count == 0)
        {
            DrawEditorText("No colors detected.", new Vector2(listRect.X + 2, listRect.Y + 2), Color.White * 0.75f);
        }
        else
        {
            // The scroll range is the color count minus the visible row count, where at least one
            // row is always visible. Example: 30 colors in a 106-high list with
            // OutlinerIndent-high rows. The stored scroll is re-clamped every frame because the
            // color count changes with the selection.
            int maxScroll = Math.Max(0, sourceColors.Count - Math.Max(1, listRect.Height / OutlinerIndent));
            _colorReplacePopupScroll = Math.Clamp(_colorReplacePopupScroll, 0, maxScroll);
            int start = _colorReplacePopupScroll;
            int visibleRows = Math.Max(1, listRect.Height / OutlinerIndent);
            int end = Math.Min(sourceColors.Count, start + visibleRows);
            for (int i = start; i < end; i++)
            {
                int y = listRect.Y + ((i - start) * OutlinerIndent);
                Rectangle rowRect = new Rectangle(listRect.X, y, listRect.Width, OutlinerIndent);
                Color sourceColor = sourceColors[i];
                // Only the first matching replacement is shown for each source color.
                Color? mapped = FindColorReplacement(replacements, sourceColor);

                // Alternating shades separate the rows, based on the absolute index so stripes
                // stay fixed while scrolling.
                _spriteBatch.Draw(_pixel, rowRect, i % 2 == 0 ? Color.Black * 0.2f : Color.Black * 0.35f);
                Rectangle fromSwatch = new Rectangle(rowRect.X + 2, rowRect.Y + 2, 10, 10);
                _spriteBatch.Draw(_pixel, fromSwatch, sourceColor);
                DrawRectOutline(fromSwatch, Color.White * 0.45f);
                DrawEditorText("->", new Vector2(fromSwatch.Right + 6, rowRect.Y - 1), Color.White * 0.8f);

                Rectangle toSwatch = new Rectangle(fromSwatch.Right + 24, rowRect.Y + 2, 10, 10);
                if (mapped.HasValue)
                {
                    _spriteBatch.Draw(_pixel, toSwatch, mapped.Value);
                    DrawRectOutline(toSwatch, Color.White * 0.45f);
                }
                else
                {
                    _spriteBatch.Draw(_pixel, toSwatch, Color.Black * 0.5f);
                    DrawRectOutline(toSwatch, Color.White * 0.25f);
                    DrawEditorText("NONE", new Vector2(toSwatch.Right + 4, rowRect.Y - 1), Color.White * 0.75f);
                }
            }
        }

        Rectangle copyButton = GetColorReplaceCopyRect(popupRect);
        Rectangle pasteButton = GetColorReplacePasteRect(popupRect);
        DrawSmallButton(copyButton, "Copy", _colorReplaceCopyFlashFrames > 0);
        DrawSmallButton(pasteButton, "Paste", _colorReplacePasteFlashFrames > 0);
        // The flash counters are decremented here in the draw path. A flash therefore lasts a
        // number of drawn frames and only counts down while the popup is open.
        if (_colorReplaceCopyFlashFrames > 0)
        {
            _colorReplaceCopyFlashFrames--;
        }
        if (_colorReplacePasteFlashFrames > 0)
        {
            _colorReplacePasteFlashFrames--;
        }

        // The picker is drawn last so it appears above the popup.
        DrawColorReplacePicker(popupRect, replacements);
    }

    /// <summary>
    /// Reuses the tint picker's geometry helpers, but places itself beside the popup and always
    /// shows None. The swatch shows the current replacement for _colorReplaceEditingSource, or
    /// white if there is none.
    /// </summary>
    private void DrawColorReplacePicker(Rectangle popupRect, IReadOnlyList<ColorReplaceData> replacements)
    {
        if (!_colorReplacePickerOpen || _pixel == null)
        {
            return;
        }

        Rectangle pickerRect = GetColorReplacePickerRect(popupRect);
        Rectangle paletteRect = GetTileTintPaletteRect(pickerRect);
        Rectangle noneRect = GetTileTintNoneRect(pickerRect);
        Rectangle hexRect = GetTileTintHexRect(pickerRect);

        _spriteBatch.Draw(_pixel, pickerRect, Color.Black * 0.95f);
        DrawRectOutline(pickerRect, Color.White * 0.85f);

        Color? current = FindColorReplacement(replacements, _colorReplaceEditingSource);
        Rectangle sourceSwatch = new Rectangle(pickerRect.X + 6, pickerRect.Y + 6, OutlinerIndent, OutlinerIndent);
        _spriteBatch.Draw(_pixel, sourceSwatch, current ?? Color.White);
        DrawRectOutline(sourceSwatch, Color.White * 0.7f);
        DrawEditorText("Replace color", new Vector2(sourceSwatch.Right + 4, sourceSwatch.Y - 1), Color.White);

        DrawPaletteRect(paletteRect);
        DrawRectOutline(paletteRect, Color.White * 0.55f);

        _spriteBatch.Draw(_pixel, noneRect, Color.Black * 0.8f);
        DrawRectOutline(noneRect, Color.White * 0.45f);
        DrawEditorText("None", new Vector2(noneRect.X + 4, noneRect.Y - 1), Color.White);

        _spriteBatch.Draw(_pixel, hexRect, Color.Black * 0.85f);
        DrawRectOutline(hexRect, _colorReplaceHexEditing ? Color.Yellow * 0.85f : Color.White * 0.45f);
        DrawEditorText(_colorReplaceHexText, new Vector2(hexRect.X + 3, hexRect.Y - 1), Color.White);
    }

    /// <summary>
    /// Gathers the distinct colors of the selected sprite, with priority tile, then item, then
    /// animated entity. A selected tile that is not TileKind.Sprite, or has no sprite, falls through
    /// to the item check. The value 1024 is passed through to ExtractUniqueColors unchanged.
    /// </summary>
    private List<Color> BuildCurrentColorReplaceSourceColors()
    {
        if (_selectedTile != null && _selectedTile.Kind == TileKind.Sprite && TryGetTileSprite(_selectedTile, out SpriteDefinition spriteDefinition))
        {
            Rectangle source = TileRenderUtils.GetCroppedSourceRect(_selectedTile, spriteDefinition);
            Texture2D tileTexture = GetTextureOrThrow("Textures/tiles");
            return SpriteColorReplaceCache.ExtractUniqueColors(tileTexture, source, 1024);
        }

        if (_selectedItem != null)
        {
            return SpriteColorReplaceCache.ExtractUniqueColors(_selectedItem.Texture, _selectedItem.SourceRect, 1024);
        }

        // An animated entity can draw several sprites in its current frame, so their color sets
        // are merged into one list.
        if (_selectedAnimatedEntity != null && _selectedAnimatedEntity.TryGetCurrentFrameData(out AnimationFrameData frameData))
        {
            List<Color> combined = new List<Color>();
            HashSet<int> seen = new HashSet<int>();
            foreach (AnimationSpriteData spriteData in frameData.Sprites)
            {
                // Sprite ids missing from _spriteLookupById are skipped rather than failing the
                // whole list.
                if (!_spriteLookupById.TryGetValue(spriteData.SpriteId, out SpriteDefinition definition))
                {
                    continue;
                }

                List<Color> colors = SpriteColorReplaceCache.ExtractUniqueColors(_selectedAnimatedEntity.Texture, definition.SourceRect, 1024);
                foreach (Color color in colors)
                {
                    // Colors are deduplicated on RGB packed into 24 bits, with alpha ignored.
                    // Example: (10,20,30) gives key 0x0A141E. Of two colors differing only in
                    // alpha, the first one seen is kept.
                    int key = (color.R << 16) | (color.G << 8) | color.B;
                    if (seen.Add(key))
                    {
                        combined.Add(color);
                    }
                }
            }

            // Sorting by R, then G, then B keeps the merged list in a stable order from frame to
            // frame, so scroll positions stay meaningful.
            combined.Sort((a, b) =>
            {
                int compareR = a.R.CompareTo(b.R);
                if (compareR != 0)
                {
                    return compareR;
                }

                int compareG = a.G.CompareTo(b.G);
                if (compareG != 0)
                {
                    return compareG;
                }

                return a.B.CompareTo(b.B);
            });
            return combined;
        }

        // With nothing usable selected, an empty list makes the popup show "No colors detected."
        return new List<Color>();
    }

    /// <summary>
    /// Returns the list the editor should read and change. For a tile it is the tile's own list.
    /// For an item or animated entity the saved data list is used, created if missing, and the
    /// runtime list is rebuilt from it. An item with no saved data falls back to its runtime list.
    /// </summary>
    private List<ColorReplaceData> GetCurrentColorReplacementList()
    {
        if (_selectedTile != null)
        {
            return _selectedTile.ColorReplacements;
        }

        if (_selectedItem != null)
        {
            EntityData itemData = GetSelectedItemData();
            if (itemData == null)
            {
                return _selectedItem.ColorReplacements;
            }

            itemData.ColorReplacements ??= new List<ColorReplaceData>();
            SyncRuntimeColorReplacements(_selectedItem.ColorReplacements, itemData.ColorReplacements);
            return itemData.ColorReplacements;
        }

        if (_selectedAnimatedEntity != null)
        {
            AnimatedEntityData animatedData = _selectedAnimatedEntity.Data;
            animatedData.ColorReplacements ??= new List<ColorReplaceData>();
            SyncRuntimeColorReplacements(_selectedAnimatedEntity.ColorReplacements, animatedData.ColorReplacements);
            return animatedData.ColorReplacements;
        }

        return new List<ColorReplaceData>();
    }

    /// <summary>
    /// The runtime list is cleared and refilled with field-by-field copies, so runtime entries
    /// never share objects with data entries. Later data edits reach the runtime only when this
    /// runs again.
    /// </summary>
    private static void SyncRuntimeColorReplacements(List<ColorReplaceData> runtime, List<ColorReplaceData> data)
    {
        runtime.Clear();
        foreach (ColorReplaceData item in data)
        {
            runtime.Add(new ColorReplaceData
            {
                From = new ColorData { R = item.From.R, G = item.From.G, B = item.From.B, A = item.From.A },
                To = new ColorData { R = item.To.R, G = item.To.G, B = item.To.B, A = item.To.A }
            });
        }
    }

    /// <summary>
    /// This is a linear search where the first entry whose MatchesSource accepts the color wins.
    /// The result ignores To.A and is built as an opaque color.
    /// </summary>
    private static Color? FindColorReplacement(IReadOnlyList<ColorReplaceData> replacements, Color sourceColor)
    {
        for (int i = 0; i < replacements.Count; i++)
        {
            if (replacements[i].MatchesSource(sourceColor))
            {
                ColorData to = replacements[i].To;
                return new Color(to.R, to.G, to.B);
            }
        }

        return null;
    }

    /// <summary>
    /// The picker is tied to the panel row for its target. A fill target falls back to the "Water
    /// Color:" row. If no row matches, every picker field is reset, including the drag and hex
    /// state, and the picker closes without drawing.
    /// </summary>
    private void DrawTileTintPicker(TileInfoPanelLayout layout, IReadOnlyList<TileInfoRow> rows)
    {
        if (!_tileTintPickerOpen || _pixel == null)
        {
            return;
        }

        int rowIndex = _tileTintPickerTarget switch
        {
            TileInfoTintTarget.Tile => FindRowIndexByPrefix(rows, "Tint:"),
            TileInfoTintTarget.Item => FindRowIndexByPrefix(rows, "Tint:"),
            TileInfoTintTarget.AnimatedEntity => FindRowIndexByPrefix(rows, "Tint:"),
            TileInfoTintTarget.TileFill => FindRowIndexByPrefix(rows, "Fill Color:"),
            TileInfoTintTarget.TileStroke => FindRowIndexByPrefix(rows, "Stroke Color:"),
            _ => FindRowIndexByPrefix(rows, "Tint:")
        };

        if (_tileTintPickerTarget == TileInfoTintTarget.TileFill && rowIndex < 0)
        {
            rowIndex = FindRowIndexByPrefix(rows, "Water Color:");
        }
        if (rowIndex < 0)
        {
            _tileTintDragActive = false;
            _tileTintDragStartColor = null;
            _tileTintHexEditing = false;
            _tileTintPickerOpen = false;
            _tileTintPickerTarget = TileInfoTintTarget.None;
            return;
        }

        Rectangle pickerRect = GetTileTintPickerRect(layout, rowIndex);
        _spriteBatch.Draw(_pixel, pickerRect, Color.Black * 0.95f);
        DrawRectOutline(pickerRect, Color.White * 0.85f);

        Rectangle paletteRect = GetTileTintPaletteRect(pickerRect);
        Rectangle noneRect = GetTileTintNoneRect(pickerRect);
        Rectangle hexRect = GetTileTintHexRect(pickerRect);
        // Only tint targets can be cleared with None, so fill and stroke colors always keep a
        // value.
        bool showNone = _tileTintPickerTarget == TileInfoTintTarget.Tile || _tileTintPickerTarget == TileInfoTintTarget.Item || _tileTintPickerTarget == TileInfoTintTarget.AnimatedEntity;

        // The swatch reads live runtime colors, so it reflects any drag preview already applied.
        Color? current = _tileTintPickerTarget switch
        {
            TileInfoTintTarget.Tile => _selectedTile?.TintColor,
            TileInfoTintTarget.Item => _selectedItem?.TintColor,
            TileInfoTintTarget.AnimatedEntity => _selectedAnimatedEntity?.TintColor,
            TileInfoTintTarget.TileFill => _selectedTile?.FillColor,
            TileInfoTintTarget.TileStroke => _selectedTile?.StrokeColor,
            _ => null
        };

        Rectangle swatchRect = new Rectangle(pickerRect.X + 6, pickerRect.Y + 6, OutlinerIndent, OutlinerIndent);
        _spriteBatch.Draw(_pixel, swatchRect, current ?? Color.White);
        DrawRectOutline(swatchRect, Color.White * 0.7f);
        string targetLabel = _tileTintPickerTarget switch
        {
            TileInfoTintTarget.TileFill => "Fill color",
            TileInfoTintTarget.TileStroke => "Stroke color",
            _ => "Tint color"
        };
        DrawEditorText(targetLabel, new Vector2(swatchRect.Right + 4, swatchRect.Y - 1), Color.White);

        DrawPaletteRect(paletteRect);
        DrawRectOutline(paletteRect, Color.White * 0.55f);

        if (showNone)
        {
            _spriteBatch.Draw(_pixel, noneRect, Color.Black * 0.8f);
            DrawRectOutline(noneRect, Color.White * 0.45f);
            DrawEditorText("None", new Vector2(noneRect.X + 4, noneRect.Y - 1), Color.White);
        }

        _spriteBatch.Draw(_pixel, hexRect, Color.Black * 0.85f);
        DrawRectOutline(hexRect, _tileTintHexEditing ? Color.Yellow * 0.85f : Color.White * 0.45f);
        DrawEditorText(_tileTintHexText, new Vector2(hexRect.X + 3, hexRect.Y - 1), Color.White);
    }

    /// <summary>
    /// Handles a click while the picker is open and returns true when the click was used. It
    /// rebuilds the same row lookup and rectangles as DrawTileTintPicker, so both methods must stay
    /// in sync.
    /// </summary>
    private bool TryHandleTileTintPickerClick(Point pos, Room room, TileInfoPanelLayout layout, IReadOnlyList<TileInfoRow> rows, EntityData itemData, AnimatedEntityData animatedData)
    {
        if (!_tileTintPickerOpen)
        {
            return false;
        }

        int rowIndex = _tileTintPickerTarget switch
        {
            TileInfoTintTarget.Tile => FindRowIndexByPrefix(rows, "Tint:"),
            TileInfoTintTarget.Item => FindRowIndexByPrefix(rows, "Tint:"),
            TileInfoTintTarget.AnimatedEntity => FindRowIndexByPrefix(rows, "Tint:"),
            TileInfoTintTarget.TileFill => FindRowIndexByPrefix(rows, "Fill Color:"),
            TileInfoTintTarget.TileStroke => FindRowIndexByPrefix(rows, "Stroke Color:"),
            _ => FindRowIndexByPrefix(rows, "Tint:")
        };

        if (_tileTintPickerTarget == TileInfoTintTarget.TileFill && rowIndex < 0)
        {
            rowIndex = FindRowIndexByPrefix(rows, "Water Color:");
        }
        // Unlike the draw path, this only closes the picker and leaves the drag and hex fields as
        // they are.
        if (rowIndex < 0)
        {
            _tileTintPickerOpen = false;
            _tileTintPickerTarget = TileInfoTintTarget.None;
            return false;
        }

        Rectangle pickerRect = GetTileTintPickerRect(layout, rowIndex);
        Rectangle paletteRect = GetTileTintPaletteRect(pickerRect);
        Rectangle noneRect = GetTileTintNoneRect(pickerRect);
        Rectangle hexRect = GetTileTintHexRect(pickerRect);
        bool showNone = _tileTintPickerTarget == TileInfoTintTarget.Tile || _tileTintPickerTarget == TileInfoTintTarget.Item || _tileTintPickerTarget == TileInfoTintTarget.AnimatedEntity;

        // A click outside the picker ends hex editing and dragging and commits pending changes.
        // CommitTileTintPickerChanges decides the result.
        if (!pickerRect.Contains(pos))
        {
            _tileTintHexEditing = false;
            _tileTintDragActive = false;
            return CommitTileTintPickerChanges(room, itemData, animatedData);
        }

        if (paletteRect.Contains(pos))
        {
            // The starting color is captured only when none is stored, so repeated palette clicks
            // within one session keep the original color.
            if (_tileTintDragStartColor == null)
            {
                _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, itemData, animatedData);
            }

            _tileTintDragActive = true;
            // The preview is applied right away and the hex label follows it. Hex editing is
            // cancelled so the typed text does not overwrite the sampled color.
            Color selected = SampleTintColorFromPaletteRect(paletteRect, pos);
            ApplyTintPreview(_tileTintPickerTarget, selected);
            _tileTintHexText = ColorToHexLabel(selected);
            _tileTintHexEditing = false;
            return true;
        }

        if (showNone && noneRect.Contains(pos))
        {
            // None applies a null tint immediately instead of previewing it. It then resets all
            // picker state, closes the picker, and reports the change through
            // HandleTileInfoRowResult.
            bool changed = ApplyTintSelection(null, itemData, animatedData);
            _tileTintDragActive = false;
            _tileTintDragStartColor = null;
            _tileTintHexEditing = false;
            _tileTintPickerOpen = false;
            _tileTintPickerTarget = TileInfoTintTarget.None;
            return HandleTileInfoRowResult(room, changed);
        }

        if (hexRect.Contains(pos))
        {
            _tileTintHexEditing = true;
            // Sets the replace-on-type flag along with starting hex editing.
            _tileTintHexReplaceOnType = true;
            return true;
        }

        // Any other click inside the picker is consumed, so it does not reach the panel rows
        // underneath.
        return true;
    }

    /// <summary>
    /// Called while a drag is active. As long as the left button is held it resamples the palette
    /// at the mouse position and returns true, even when no picker geometry is found. On release it
    /// commits using the current item data and animated data.
    /// </summary>
    private bool UpdateTileTintPickerDrag(Point pos, Room room, MouseState mouse)
    {
        if (!_tileTintDragActive)
        {
            return false;
        }

        if (mouse.LeftButton == ButtonState.Pressed)
        {
            if (TryGetOpenTintPickerGeometry(out Rectangle _, out Rectangle paletteRect, out Rectangle _))
            {
                Color selected = SampleTintColorFromPaletteRect(paletteRect, pos);
                ApplyTintPreview(_tileTintPickerTarget, selected);
                _tileTintHexText = ColorToHexLabel(selected);
            }

            return true;
        }

        return CommitTileTintPickerChanges(room, GetSelectedItemData(), _selectedAnimatedEntity?.Data);
    }
    #endregion
}
