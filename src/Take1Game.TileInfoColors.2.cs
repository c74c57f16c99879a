/*
 * Provides the color editing behind the editor's tile info panel. Tint and hue adjusters update a
 * selected tile, item or animated entity, writing both the saved data and the live runtime object.
 * Two overlays are laid out and drawn here: a tint picker anchored under a panel row, and a
 * color-replace popup with its own picker beside it. Each frame, both overlays find their anchor
 * row by text prefix and close themselves if the row has gone. Click and drag handlers share the
 * picker fields (open flag, target, hex text, drag start color) with the draw methods, so hit
 * areas match what was drawn.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Takes the effective tint from the runtime value first, then the saved data, then white.
        /// It returns false only when the color is unchanged and a tint already existed. With no
        /// tint anywhere and zero deltas, white is still written and true is returned, so the item
        /// gains an explicit tint.
        /// </summary>
        private static bool AdjustItemTintChannel(EntityData data, ItemEntity runtime, int dr, int dg, int db)
        {
            Color before = runtime.TintColor ?? data.TintColor?.ToColor() ?? Color.White;
            Color adjusted = AdjustColor(before, dr, dg, db, 0);
            if (before == adjusted && (runtime.TintColor.HasValue || data.TintColor != null))
            {
                return false;
            }

            runtime.TintColor = adjusted;
            data.TintColor = ColorData.FromColor(adjusted);
            return true;
        }

        /// <summary>
        /// Does the same for animated entities: it writes the runtime value and the saved data
        /// together, so the two stay equal after any change.
        /// </summary>
        private static bool AdjustAnimatedTintChannel(AnimatedEntityData data, AnimatedEntity runtime, int dr, int dg, int db)
        {
            Color before = runtime.TintColor ?? data.TintColor?.ToColor() ?? Color.White;
            Color adjusted = AdjustColor(before, dr, dg, db, 0);
            if (before == adjusted && (runtime.TintColor.HasValue || data.TintColor != null))
            {
                return false;
            }

            runtime.TintColor = adjusted;
            data.TintColor = ColorData.FromColor(adjusted);
            return true;
        }

        /// <summary>
        /// Compares normalized values, so any delta that NormalizeHue maps back to within 0.001 of
        /// the current hue counts as no change.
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
        /// Reads only the saved data's hue, then copies the new value onto the runtime entity, so
        /// any separate runtime hue is overwritten rather than adjusted.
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

        /// <summary>
        /// Mirrors AdjustEntityHue for animated entities: the data hue is the base, and both
        /// objects receive the result.
        /// </summary>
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

        /// <summary>
        /// The first matching row wins when several rows share a prefix. Null row text is treated
        /// as empty, and -1 means no row matched, which callers use to close their overlays.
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
        /// Aligns the picker's right edge with the row label's right edge, just below the label. It
        /// is then clamped inside the panel with 4px margins and below the header. Example: label
        /// right 300, panel X 100, right 400 gives x = 146, which lies inside [104, 242].
        /// </summary>
        private Rectangle GetTileTintPickerRect(TileInfoPanelLayout layout, int rowIndex)
        {
            Rectangle labelRect = GetTileInfoRowLabelRect(layout, rowIndex);
            const int pickerWidth = 154;
            const int pickerHeight = 148;
            int x = Math.Clamp(labelRect.Right - pickerWidth, layout.PanelRect.X + 4, layout.PanelRect.Right - pickerWidth - 4);
            // Keeps the picker below the header and at least 4px above the panel bottom, so near
            // the bottom it may overlap the label row.
            int y = Math.Clamp(labelRect.Bottom + 2, layout.PanelRect.Y + layout.HeaderRect.Height + 2, layout.PanelRect.Bottom - pickerHeight - 4);
            return new Rectangle(x, y, pickerWidth, pickerHeight);
        }

        private static Rectangle GetTileTintPaletteRect(Rectangle pickerRect)
        {
            // Insets 8px on each side, leaves 26px on top for the swatch and label, and 44px below
            // for None and hex. A 154x148 picker yields a 138x78 palette.
            return new Rectangle(pickerRect.X + 8, pickerRect.Y + 26, pickerRect.Width - 16, pickerRect.Height - 70);
        }

        private static Rectangle GetTileTintNoneRect(Rectangle pickerRect)
        {
            // Pins the None button to the bottom-left corner, 18px above the bottom edge; the hex
            // field sits to its right.
            return new Rectangle(pickerRect.X + 8, pickerRect.Bottom - 18, 42, 12);
        }

        private static Rectangle GetTileTintHexRect(Rectangle pickerRect)
        {
            // Starts at x+54, just right of the 42px None button plus a gap. For the 154px picker
            // it is 92px wide and ends 8px from the right edge.
            return new Rectangle(pickerRect.X + 54, pickerRect.Bottom - 20, pickerRect.Width - 62, 14);
        }

        /// <summary>
        /// Paints in three passes: hue columns left to right, then a white fade over the top half,
        /// then a black fade over the bottom half. The top is pale, the middle row fully saturated
        /// and the bottom dark.
        /// </summary>
        private void DrawPaletteRect(Rectangle paletteRect)
        {
            for (int x = 0; x < paletteRect.Width; x++)
            {
                // Spreads hue from 0 at the left column to 360 at the right. For width 138, x=0
                // gives 0 and x=137 gives 360; a 1px width avoids dividing by zero.
                float hue = paletteRect.Width > 1 ? (x / (float)(paletteRect.Width - 1)) * 360f : 0f;
                Color hueColor = ColorizeHelper.ColorFromHsv(hue, 1f, 1f);
                Rectangle column = new Rectangle(paletteRect.X + x, paletteRect.Y, 1, paletteRect.Height);
                _spriteBatch.Draw(_pixel, column, hueColor);
            }

            for (int y = 0; y < paletteRect.Height; y++)
            {
                // Top row t=0 gets full white, falling to zero white at t=0.5. For height 78, row
                // 0 has alpha 1 and row 39 has about 0.01.
                float t = paletteRect.Height > 1 ? y / (float)(paletteRect.Height - 1) : 0f;
                if (t <= 0.5f)
                {
                    float alpha = (0.5f - t) * 2f;
                    Rectangle row = new Rectangle(paletteRect.X, paletteRect.Y + y, paletteRect.Width, 1);
                    _spriteBatch.Draw(_pixel, row, Color.White * alpha);
                }
            }

            // Runs as a separate pass so black is drawn after white. A row at exactly t=0.5 gets
            // zero alpha from both passes.
            for (int y = 0; y < paletteRect.Height; y++)
            {
                float t = paletteRect.Height > 1 ? y / (float)(paletteRect.Height - 1) : 0f;
                if (t >= 0.5f)
                {
                    float alpha = (t - 0.5f) * 2f;
                    Rectangle row = new Rectangle(paletteRect.X, paletteRect.Y + y, paletteRect.Width, 1);
                    _spriteBatch.Draw(_pixel, row, Color.Black * alpha);
                }
            }
        }

        /// <summary>
        /// Left-aligns with the row label and spans the panel width minus 14, but never under
        /// 150px. Height is a fixed 156px, clamped vertically like the tint picker.
        /// </summary>
        private Rectangle GetColorReplacePopupRect(TileInfoPanelLayout layout, int rowIndex)
        {
            Rectangle labelRect = GetTileInfoRowLabelRect(layout, rowIndex);
            const int popupHeight = 156;
            int width = Math.Max(150, layout.PanelRect.Width - 14);
            int height = popupHeight;
            int x = Math.Clamp(labelRect.X, layout.PanelRect.X + 4, layout.PanelRect.Right - width - 4);
            int y = Math.Clamp(labelRect.Bottom + 2, layout.PanelRect.Y + layout.HeaderRect.Height + 2, layout.PanelRect.Bottom - height - 4);
            return new Rectangle(x, y, width, height);
        }

        private static Rectangle GetColorReplaceCloseRect(Rectangle popupRect)
        {
            // Places a 12x12 close button 4px in from the popup's top-right corner.
            return new Rectangle(popupRect.Right - 16, popupRect.Y + 4, 12, 12);
        }

        private static Rectangle GetColorReplaceListRect(Rectangle popupRect)
        {
            int buttonHeight = 22;
            // Leaves 22px for the title and 22+6px for the buttons. A 156px popup gives a 106px
            // list, which fits 7 rows of 14px.
            int listHeight = popupRect.Height - 22 - buttonHeight - 6;
            return new Rectangle(popupRect.X + 6, popupRect.Y + 22, popupRect.Width - 12, listHeight);
        }

        private static Rectangle GetColorReplaceCopyRect(Rectangle popupRect)
        {
            Rectangle list = GetColorReplaceListRect(popupRect);
            int y = list.Bottom;
            // Splits the list width, minus a 4px gap, into two equal buttons placed directly under
            // the list; Paste starts after the gap.
            int width = (list.Width - 4) / 2;
            return new Rectangle(list.X, y, width, 20);
        }

        private static Rectangle GetColorReplacePasteRect(Rectangle popupRect)
        {
            Rectangle list = GetColorReplaceListRect(popupRect);
            int y = list.Bottom;
            int width = (list.Width - 4) / 2;
            return new Rectangle(list.X + width + 4, y, width, 20);
        }

        private Rectangle GetColorReplacePickerRect(Rectangle popupRect)
        {
            const int pickerWidth = 154;
            const int pickerHeight = 148;
            // Opens the picker 4px to the right of the popup, clamped to the virtual screen with a
            // 2px margin. Near the right screen edge it therefore slides back over the popup.
            int x = Math.Clamp(popupRect.Right + 4, 2, _vr.VirtualWidth - pickerWidth - 2);
            int y = Math.Clamp(popupRect.Y, 2, _vr.VirtualHeight - pickerHeight - 2);
            return new Rectangle(x, y, pickerWidth, pickerHeight);
        }

        private void DrawColorReplacePopup(TileInfoPanelLayout layout, IReadOnlyList<TileInfoRow> rows)
        {
            if (!_colorReplacePopupOpen || _pixel == null)
            {
                return;
            }

            // Closes the popup and its picker when the panel no longer shows the color-replace
            // row, for example after the selection changes.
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

            // Rebuilt on every draw. Fetching the replacement list also rewrites the runtime
            // replacement lists of items and animated entities from their saved data.
            List<Color> sourceColors = BuildCurrentColorReplaceSourceColors();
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
                // Clamps scroll so the last page is full and stores it back, correcting
                // out-of-range scroll input. Example: 20 colors and 7 visible rows give max scroll
                // 13.
                int pageRows = Math.Max(1, listRect.Height / 14);
                int maxScroll = Math.Max(0, sourceColors.Count - pageRows);
                _colorReplacePopupScroll = Math.Clamp(_colorReplacePopupScroll, 0, maxScroll);
                int start = _colorReplacePopupScroll;
                int rowHeight = 14;
                int visibleRows = Math.Max(1, listRect.Height / rowHeight);
                int end = Math.Min(sourceColors.Count, start + visibleRows);

                for (int i = start; i < end; i++)
                {
                    int y = listRect.Y + (i - start) * rowHeight;
                    Rectangle row = new Rectangle(listRect.X, y, listRect.Width, rowHeight);
                    Color source = sourceColors[i];
                    // Looks up the replacement for this source color; if several replacements
                    // match, the earliest in the list is used.
                    Color? replacement = FindColorReplacement(replacements, source);

                    // Striping uses the absolute index, so a stripe stays with its color entry
                    // when the list scrolls.
                    _spriteBatch.Draw(_pixel, row, i % 2 == 0 ? Color.Black * 0.2f : Color.Black * 0.35f);

                    Rectangle fromSwatch = new Rectangle(row.X + 2, row.Y + 2, 10, 10);
                    _spriteBatch.Draw(_pixel, fromSwatch, source);
                    DrawRectOutline(fromSwatch, Color.White * 0.45f);
                    DrawEditorText("->", new Vector2(fromSwatch.Right + 6, row.Y - 1), Color.White * 0.8f);

                    // Sits 24px right of the source swatch to leave room for the arrow text.
                    Rectangle toSwatch = new Rectangle(fromSwatch.Right + 24, row.Y + 2, 10, 10);
                    if (replacement.HasValue)
                    {
                        _spriteBatch.Draw(_pixel, toSwatch, replacement.Value);
                        DrawRectOutline(toSwatch, Color.White * 0.45f);
                    }
                    else
                    {
                        _spriteBatch.Draw(_pixel, toSwatch, Color.Black * 0.5f);
                        DrawRectOutline(toSwatch, Color.White * 0.25f);
                        DrawEditorText("NONE", new Vector2(toSwatch.Right + 4, row.Y - 1), Color.White * 0.75f);
                    }
                }
            }

            Rectangle copyRect = GetColorReplaceCopyRect(popupRect);
            Rectangle pasteRect = GetColorReplacePasteRect(popupRect);
            // The flash counters are set elsewhere and count down once per draw call, so a button
            // stays highlighted for that many drawn frames.
            DrawSmallButton(copyRect, "Copy", _colorReplaceCopyFlashFrames > 0);
            DrawSmallButton(pasteRect, "Paste", _colorReplacePasteFlashFrames > 0);
            if (_colorReplaceCopyFlashFrames > 0)
            {
                _colorReplaceCopyFlashFrames--;
            }
            if (_colorReplacePasteFlashFrames > 0)
            {
                _colorReplacePasteFlashFrames--;
            }

            // Drawn last so the picker overlays the popup and its list.
            DrawColorReplacePicker(popupRect, replacements);
        }

        /// <summary>
        /// Reuses the tint picker's palette, None and hex layout. The swatch shows the current
        /// replacement for the source color being edited, or white if there is none, and None is
        /// always offered here.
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

            Color? existing = FindColorReplacement(replacements, _colorReplaceEditingSource);
            Rectangle swatch = new Rectangle(pickerRect.X + 6, pickerRect.Y + 6, 14, 14);
            _spriteBatch.Draw(_pixel, swatch, existing ?? Color.White);
            DrawRectOutline(swatch, Color.White * 0.7f);
            DrawEditorText("Replace color", new Vector2(swatch.Right + 4, swatch.Y - 1), Color.White);

            DrawPaletteRect(paletteRect);
            DrawRectOutline(paletteRect, Color.White * 0.55f);

            _spriteBatch.Draw(_pixel, noneRect, Color.Black * 0.8f);
            DrawRectOutline(noneRect, Color.White * 0.45f);
            DrawEditorText("None", new Vector2(noneRect.X + 4, noneRect.Y - 1), Color.White);

            _spriteBatch.Draw(_pixel, hexRect, Color.Black * 0.85f);
            DrawRectOutline(hexRect, _colorReplaceHexEditing ? Color.Yellow * 0.85f : Color.White * 0.45f);
            DrawEditorText(_colorReplaceHexText, new Vector2(hexRect.X + 3, hexRect.Y - 1), Color.White);
        }

        private List<Color> BuildCurrentColorReplaceSourceColors()
        {
            // Checks selections in a fixed order: a solid tile with a sprite, then an item, then
            // an animated entity's current frame. A non-solid tile falls through to the later
            // checks.
            if (_selectedTile != null && _selectedTile.Kind == TileKind.Solid &&
                TryGetTileSprite(_selectedTile, out SpriteDefinition tileSprite))
            {
                Rectangle tileSourceRect = TileRenderUtils.GetCroppedSourceRect(_selectedTile, tileSprite);
                // Colors come from the tile's cropped source rectangle on the shared tiles
                // texture, in the order ExtractUniqueColors returns them.
                return SpriteColorReplaceCache.ExtractUniqueColors(GetTextureOrThrow("Textures/tiles"), tileSourceRect);
            }

            if (_selectedItem != null)
            {
                return SpriteColorReplaceCache.ExtractUniqueColors(_selectedItem.Texture, _selectedItem.SourceRect);
            }

            if (_selectedAnimatedEntity != null &&
                _selectedAnimatedEntity.TryGetCurrentFrameData(out AnimationFrameData frame))
            {
                // A frame can combine several sprites, so the unique colors of each are merged
                // without duplicates. Sprites missing from the lookup are skipped.
                List<Color> allColors = new List<Color>();
                HashSet<int> seen = new HashSet<int>();

                foreach (AnimationSpriteData spriteRef in frame.Sprites)
                {
                    if (!_spriteLookupById.TryGetValue(spriteRef.SpriteId, out SpriteDefinition sprite))
                    {
                        continue;
                    }

                    List<Color> uniqueColors = SpriteColorReplaceCache.ExtractUniqueColors(
                        _selectedAnimatedEntity.Texture,
                        sprite.SourceRect);
                    foreach (Color color in uniqueColors)
                    {
                        // Packs RGB into one int, for example (255,128,0) becomes 0xFF8000. Alpha
                        // is dropped, so colors differing only in alpha merge and the first one
                        // seen is kept.
                        int key = (color.R << 16) | (color.G << 8) | color.B;
                        if (seen.Add(key))
                        {
                            allColors.Add(color);
                        }
                    }
                }

                // Sorts by R, then G, then B, so the merged list has a stable order whichever
                // sprite supplied each color.
                allColors.Sort((left, right) =>
                {
                    int rCompare = left.R.CompareTo(right.R);
                    if (rCompare != 0) return rCompare;
                    int gCompare = left.G.CompareTo(right.G);
                    if (gCompare != 0) return gCompare;
                    return left.B.CompareTo(right.B);
                });

                return allColors;
            }

            return new List<Color>();
        }

        private List<ColorReplaceData> GetCurrentColorReplacementList()
        {
            // Any selected tile wins here, even a non-solid one, and its live list is returned
            // directly. The source-color lookup above instead falls through for non-solid tiles.
            if (_selectedTile != null)
            {
                return _selectedTile.ColorReplacements;
            }

            if (_selectedItem != null)
            {
                EntityData data = GetSelectedItemData();
                if (data == null)
                {
                    // With no saved item data, the runtime list itself is returned and edited.
                    return _selectedItem.ColorReplacements;
                }

                // Creates the saved list if absent, so edits made through the returned list
                // persist with the data.
                data.ColorReplacements ??= new List<ColorReplaceData>();
                // The saved data is the authority: the runtime list is rebuilt from it before the
                // saved list is handed back for editing.
                SyncRuntimeColorReplacements(_selectedItem.ColorReplacements, data.ColorReplacements);
                return data.ColorReplacements;
            }

            if (_selectedAnimatedEntity != null)
            {
                AnimatedEntityData data = _selectedAnimatedEntity.Data;
                data.ColorReplacements ??= new List<ColorReplaceData>();
                SyncRuntimeColorReplacements(_selectedAnimatedEntity.ColorReplacements, data.ColorReplacements);
                return data.ColorReplacements;
            }

            return new List<ColorReplaceData>();
        }

        /// <summary>
        /// Discards the runtime entries and refills them with copies of each From and To, so the
        /// runtime and saved lists share no ColorData objects.
        /// </summary>
        private static void SyncRuntimeColorReplacements(List<ColorReplaceData> runtime, List<ColorReplaceData> data)
        {
            runtime.Clear();
            foreach (ColorReplaceData replacement in data)
            {
                runtime.Add(new ColorReplaceData
                {
                    From = new ColorData { R = replacement.From.R, G = replacement.From.G, B = replacement.From.B, A = replacement.From.A },
                    To = new ColorData { R = replacement.To.R, G = replacement.To.G, B = replacement.To.B, A = replacement.To.A }
                });
            }
        }

        /// <summary>
        /// Returns the To color of the first replacement matching the source. Only RGB is carried
        /// over, so the result is opaque; null means no replacement exists.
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

        private void DrawTileTintPicker(TileInfoPanelLayout layout, IReadOnlyList<TileInfoRow> rows)
        {
            if (!_tileTintPickerOpen || _pixel == null)
            {
                return;
            }

            // Each target anchors to its own row: Fill and Stroke use their color rows, and the
            // tint targets use the Tint row.
            int rowIndex = _tileTintPickerTarget switch
            {
                TileInfoTintTarget.TileFill => FindRowIndexByPrefix(rows, "Fill Color:"),
                TileInfoTintTarget.TileStroke => FindRowIndexByPrefix(rows, "Stroke Color:"),
                _ => FindRowIndexByPrefix(rows, "Tint:")
            };
            // Tiles that show a water color row instead of a fill row still anchor the fill picker
            // there.
            if (_tileTintPickerTarget == TileInfoTintTarget.TileFill && rowIndex < 0)
            {
                rowIndex = FindRowIndexByPrefix(rows, "Water Color:");
            }

            // Clears drag state as well as the open flag, so a stale drag start color is not
            // carried into the next time the picker opens.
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
            // Only the tint targets can be cleared to no color; fill and stroke pickers hide None.
            bool showNoneOption = _tileTintPickerTarget == TileInfoTintTarget.Tile ||
                                  _tileTintPickerTarget == TileInfoTintTarget.Item ||
                                  _tileTintPickerTarget == TileInfoTintTarget.AnimatedEntity;
            // Reads from the runtime objects, so the swatch follows previews applied while
            // dragging.
            Color? activeTint = _tileTintPickerTarget switch
            {
                TileInfoTintTarget.Tile => _selectedTile?.TintColor,
                TileInfoTintTarget.Item => _selectedItem?.TintColor,
                TileInfoTintTarget.AnimatedEntity => _selectedAnimatedEntity?.TintColor,
                TileInfoTintTarget.TileFill => _selectedTile?.FillColor,
                TileInfoTintTarget.TileStroke => _selectedTile?.StrokeColor,
                _ => null
            };
            Rectangle swatch = new Rectangle(pickerRect.X + 6, pickerRect.Y + 6, 14, 14);
            _spriteBatch.Draw(_pixel, swatch, activeTint ?? Color.White);
            DrawRectOutline(swatch, Color.White * 0.7f);
            string swatchLabel = _tileTintPickerTarget switch
            {
                TileInfoTintTarget.TileFill => "Fill color",
                TileInfoTintTarget.TileStroke => "Stroke color",
                _ => "Tint color"
            };
            DrawEditorText(swatchLabel, new Vector2(swatch.Right + 4, swatch.Y - 1), Color.White);

            DrawPaletteRect(paletteRect);
            DrawRectOutline(paletteRect, Color.White * 0.55f);

            if (showNoneOption)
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
        /// Returns true when the click was consumed by the picker. It repeats the draw method's row
        /// lookup so hit areas match the drawn rectangles.
        /// </summary>
        private bool TryHandleTileTintPickerClick(
            Point pos,
            Room room,
            TileInfoPanelLayout layout,
            IReadOnlyList<TileInfoRow> rows,
            EntityData itemData,
            AnimatedEntityData animatedData)
        {
            if (!_tileTintPickerOpen)
            {
                return false;
            }

            int rowIndex = _tileTintPickerTarget switch
            {
                TileInfoTintTarget.TileFill => FindRowIndexByPrefix(rows, "Fill Color:"),
                TileInfoTintTarget.TileStroke => FindRowIndexByPrefix(rows, "Stroke Color:"),
                _ => FindRowIndexByPrefix(rows, "Tint:")
            };
            if (_tileTintPickerTarget == TileInfoTintTarget.TileFill && rowIndex < 0)
            {
                rowIndex = FindRowIndexByPrefix(rows, "Water Color:");
            }

            // Closes without touching drag or hex state, unlike the draw method's reset for the
            // same case.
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
            bool showNoneOption = _tileTintPickerTarget == TileInfoTintTarget.Tile ||
                                  _tileTintPickerTarget == TileInfoTintTarget.Item ||
                                  _tileTintPickerTarget == TileInfoTintTarget.AnimatedEntity;
            // A click outside ends hex editing and dragging, and passes the result of
            // CommitTileTintPickerChanges back as the handled flag.
            if (!pickerRect.Contains(pos))
            {
                _tileTintHexEditing = false;
                _tileTintDragActive = false;
                return CommitTileTintPickerChanges(room, itemData, animatedData);
            }

            if (paletteRect.Contains(pos))
            {
                // The color from before the first palette press is kept while set; later presses
                // and drags do not overwrite it.
                _tileTintDragStartColor ??= GetCurrentTintForTarget(_tileTintPickerTarget, itemData, animatedData);
                _tileTintDragActive = true;
                Color hueTint = SampleTintColorFromPaletteRect(paletteRect, pos);
                // Previews the sampled color and mirrors it into the hex text; nothing is
                // committed until release or an outside click.
                ApplyTintPreview(_tileTintPickerTarget, hueTint);
                _tileTintHexText = ColorToHexLabel(hueTint);
                _tileTintHexEditing = false;
                return true;
            }

            if (showNoneOption && noneRect.Contains(pos))
            {
                // Clears the tint through the same selection path as a committed color, then fully
                // closes the picker.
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
                // Focuses the hex field and flags that the first keystroke replaces the shown
                // text.
                _tileTintHexEditing = true;
                _tileTintHexReplaceOnType = true;
                return true;
            }

            // Other clicks inside the picker are swallowed so they don't reach the panel or the
            // room underneath.
            return true;
        }

        /// <summary>
        /// While a palette drag is active, each update with the button held resamples the palette
        /// at the cursor and previews it. Input stays consumed even when no picker geometry is
        /// available.
        /// </summary>
        private bool UpdateTileTintPickerDrag(Point pos, Room room, MouseState mouse)
        {
            if (!_tileTintDragActive)
            {
                return false;
            }

            if (mouse.LeftButton == ButtonState.Pressed)
            {
                if (TryGetOpenTintPickerGeometry(out Rectangle pickerRect, out Rectangle paletteRect, out Rectangle noneRect))
                {
                    Color hueColor = SampleTintColorFromPaletteRect(paletteRect, pos);
                    ApplyTintPreview(_tileTintPickerTarget, hueColor);
                    _tileTintHexText = ColorToHexLabel(hueColor);
                }

                return true;
            }

            // On release, changes are committed using the item and animated data of the current
            // selection, not the objects captured when the drag began.
            return CommitTileTintPickerChanges(room, GetSelectedItemData(), _selectedAnimatedEntity?.Data);
        }
    }
}
