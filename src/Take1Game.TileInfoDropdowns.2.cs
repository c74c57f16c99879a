/*
 * Supports the editor's tile info panel. It builds the sorted dialogue and trigger id lists that
 * its dropdowns offer, and attaches or detaches triggers on item and animated entities. After each
 * such change it copies the stored data to the runtime entity and moves a per-kind selection
 * index. It also computes the scrolled row, button and dropdown rectangles, and draws the
 * dropdowns and a dialogue preview. The item dialogue dropdown writes _itemDialogueHoverPreviewId
 * while drawing, and DrawItemDialogueHoverPreview reads that id afterwards. The rest adjusts tile
 * properties (climb kind, horizon noise values, Bezier points) and draws Bezier handles in world
 * or screen space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Returns the options for the item dialogue dropdown, with an empty string at index 0
        /// standing for no dialogue and the real ids after it.
        /// </summary>
        private List<string> GetOrderedDialogueIds()
        {
            var ids = new List<string>();
            ids.Add(string.Empty); // "(none)"

            // Blank ids are dropped, and ids that differ only in case collapse to the first
            // occurrence's spelling. The rest are sorted ignoring case, so "b" and "A" come out as
            // "A", "b".
            var datasets = _data.DialogueList
                .Select(d => d.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase);

            ids.AddRange(datasets);
            return ids;
        }

        /// <summary>
        /// Same filtering and case-insensitive de-duplication as the dialogue list, but with no
        /// leading empty entry, so an empty trigger list yields an empty result.
        /// </summary>
        private List<string> GetOrderedTriggerIds()
        {
            return _data.Triggers.Triggers
                .Select(t => t.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lists every known trigger id not already in attachedTriggerIds, comparing
        /// case-insensitively, so an attached "Door" also hides "door". The result keeps the sorted
        /// order of GetOrderedTriggerIds.
        /// </summary>
        private List<string> GetAvailableTriggerIdsForAttach(IReadOnlyList<string> attachedTriggerIds)
        {
            var attachedSet = attachedTriggerIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return GetOrderedTriggerIds()
                .Where(id => !attachedSet.Contains(id))
                .ToList();
        }

        /// <summary>
        /// Attaches a trigger to an item entity. It returns false for a blank id or one already
        /// attached in any casing, and true after appending the id, syncing the runtime triggers
        /// and selecting the new last entry.
        /// </summary>
        private bool AddAttachedTrigger(EntityData data, ItemEntity runtime, string triggerId)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
                return false;

            if (data.AttachedTriggerIds.Any(id => string.Equals(id, triggerId, StringComparison.OrdinalIgnoreCase)))
                return false;

            data.AttachedTriggerIds.Add(triggerId);
            SyncRuntimeTriggers(data, runtime);
            _selectedItemAttachedTriggerIndex = data.AttachedTriggerIds.Count - 1;
            return true;
        }

        /// <summary>
        /// Detaches the trigger at _selectedItemAttachedTriggerIndex and returns false if that
        /// index is out of range.
        /// </summary>
        private bool RemoveSelectedAttachedTrigger(EntityData data, ItemEntity runtime)
        {
            if (_selectedItemAttachedTriggerIndex < 0 || _selectedItemAttachedTriggerIndex >= data.AttachedTriggerIds.Count)
                return false;

            data.AttachedTriggerIds.RemoveAt(_selectedItemAttachedTriggerIndex);
            // Keeps the selection at the same position, or on the new last entry when the removed
            // one was last. Removing the only entry leaves the index at -1, so a second remove
            // returns false.
            _selectedItemAttachedTriggerIndex = Math.Min(_selectedItemAttachedTriggerIndex, data.AttachedTriggerIds.Count - 1);
            SyncRuntimeTriggers(data, runtime);
            return true;
        }

        /// <summary>
        /// Animated-entity counterpart of the item overload; it tracks its own selection in
        /// _selectedAnimatedAttachedTriggerIndex.
        /// </summary>
        private bool AddAttachedTrigger(AnimatedEntityData data, AnimatedEntity runtime, string triggerId)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
                return false;

            if (data.AttachedTriggerIds.Any(id => string.Equals(id, triggerId, StringComparison.OrdinalIgnoreCase)))
                return false;

            data.AttachedTriggerIds.Add(triggerId);
            SyncRuntimeTriggers(data, runtime);
            _selectedAnimatedAttachedTriggerIndex = data.AttachedTriggerIds.Count - 1;
            return true;
        }

        /// <summary>
        /// Animated-entity counterpart of the item removal, with the same clamping, which can also
        /// leave the index at -1.
        /// </summary>
        private bool RemoveSelectedAttachedTrigger(AnimatedEntityData data, AnimatedEntity runtime)
        {
            if (_selectedAnimatedAttachedTriggerIndex < 0 || _selectedAnimatedAttachedTriggerIndex >= data.AttachedTriggerIds.Count)
                return false;

            data.AttachedTriggerIds.RemoveAt(_selectedAnimatedAttachedTriggerIndex);
            _selectedAnimatedAttachedTriggerIndex = Math.Min(_selectedAnimatedAttachedTriggerIndex, data.AttachedTriggerIds.Count - 1);
            SyncRuntimeTriggers(data, runtime);
            return true;
        }

        /// <summary>
        /// Limits _tileInfoScroll so the last row can scroll up to the bottom of the visible area
        /// and no further.
        /// </summary>
        private void ClampTileInfoScroll(TileInfoPanelLayout layout, int rowCount)
        {
            // The visible area runs from the first row to 4 px above the send-back button. With
            // RowsStartY 100 and the button top at 404 it is 300 px high, so 20 rows of 20 px give
            // a maximum scroll of 100. When the content is shorter than the viewport, the scroll
            // is pinned to 0.
            int viewportHeight = layout.SendBackRect.Top - layout.RowsStartY - 4;
            int contentHeight = rowCount * layout.RowHeight;
            int maxScroll = Math.Max(0, contentHeight - viewportHeight);
            _tileInfoScroll = Math.Clamp(_tileInfoScroll, 0, maxScroll);
        }

        private Rectangle GetTileInfoRowMinus(TileInfoPanelLayout layout, int rowIndex)
        {
            // Rows are laid out from RowsStartY and shifted up by the scroll, and the button is
            // centred vertically in its row. With RowHeight 20 and ButtonSize 14 it sits 3 px
            // below the row top.
            int y = layout.RowsStartY + layout.RowHeight * rowIndex - _tileInfoScroll + (layout.RowHeight - layout.ButtonSize) / 2;
            return new Rectangle(layout.MinusX, y, layout.ButtonSize, layout.ButtonSize);
        }

        private Rectangle GetTileInfoRowPlus(TileInfoPanelLayout layout, int rowIndex)
        {
            int y = layout.RowsStartY + layout.RowHeight * rowIndex - _tileInfoScroll + (layout.RowHeight - layout.ButtonSize) / 2;
            return new Rectangle(layout.PlusX, y, layout.ButtonSize, layout.ButtonSize);
        }

        /// <summary>
        /// The label spans from 6 px inside the panel's left edge to 4 px before the minus button,
        /// and is at least 1 px wide so a narrow panel never yields a zero-width rectangle.
        /// </summary>
        private Rectangle GetTileInfoRowLabelRect(TileInfoPanelLayout layout, int rowIndex)
        {
            int y = layout.RowsStartY + layout.RowHeight * rowIndex - _tileInfoScroll;
            int x = layout.PanelRect.X + 6;
            int width = Math.Max(1, (layout.MinusX - x) - 4);
            return new Rectangle(x, y, width, layout.RowHeight);
        }

        /// <summary>
        /// Places the dropdown under the given row, at least 200 px wide, showing between one and
        /// eight rows plus a 2 px border on each side.
        /// </summary>
        private Rectangle GetItemDialogueDropdownRect(TileInfoPanelLayout layout, int rowIndex, int optionsCount)
        {
            Rectangle rowRect = GetTileInfoRowLabelRect(layout, rowIndex);
            int width = Math.Max(200, layout.PanelRect.Width - 16);
            int visibleRows = Math.Min(8, Math.Max(1, optionsCount));
            int height = visibleRows * layout.RowHeight + 4;
            // The left edge is kept inside the panel where it fits. With a 150 px panel the 200 px
            // dropdown's upper bound falls below the lower one, so the Math.Max makes x settle at
            // PanelRect.X + 4.
            int x = Math.Clamp(rowRect.X, layout.PanelRect.X + 4, Math.Max(layout.PanelRect.X + 4, layout.PanelRect.Right - width - 4));
            // The dropdown opens 2 px below the row, but is lifted so that its bottom stays 4 px
            // above the panel's bottom.
            int y = Math.Min(rowRect.Bottom + 2, layout.PanelRect.Bottom - height - 4);
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Uses the same geometry as the dialogue dropdown, so both dropdowns line up when opened
        /// on the same row.
        /// </summary>
        private Rectangle GetAttachedTriggerDropdownRect(TileInfoPanelLayout layout, int rowIndex, int optionsCount)
        {
            Rectangle rowRect = GetTileInfoRowLabelRect(layout, rowIndex);
            int width = Math.Max(200, layout.PanelRect.Width - 16);
            int visibleRows = Math.Min(8, Math.Max(1, optionsCount));
            int height = visibleRows * layout.RowHeight + 4;
            int x = Math.Clamp(rowRect.X, layout.PanelRect.X + 4, Math.Max(layout.PanelRect.X + 4, layout.PanelRect.Right - width - 4));
            int y = Math.Min(rowRect.Bottom + 2, layout.PanelRect.Bottom - height - 4);
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// A fixed-size 280 px wide panel, as tall as OutlinerMinHeight, centred in the virtual
        /// resolution. DrawItemDialogueDropdown also uses it to test whether the cursor is over the
        /// preview.
        /// </summary>
        private Rectangle GetItemDialoguePreviewRect()
        {
            const int width = 280;
            const int height = OutlinerMinHeight;
            int x = (_vr.VirtualWidth - width) / 2;
            int y = (_vr.VirtualHeight - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Draws up to eight dialogue options starting at _itemDialogueDropdownScroll, highlighting
        /// the row under the cursor. It also records which dialogue the preview should show.
        /// </summary>
        private void DrawItemDialogueDropdown(TileInfoPanelLayout layout, int rowIndex, IReadOnlyList<string> options)
        {
            if (!_itemDialogueDropdownOpen || options.Count == 0)
                return;

            Rectangle dropdownRect = GetItemDialogueDropdownRect(layout, rowIndex, options.Count);
            _spriteBatch.Draw(_pixel, dropdownRect, Color.Black * 0.95f);
            DrawRectOutline(dropdownRect, Color.White * 0.8f);

            // Clamps the scroll to the last full page. With 12 options, maxScroll is 4 and the
            // last page shows options 4 to 11.
            int maxScroll = Math.Max(0, options.Count - 8);
            _itemDialogueDropdownScroll = Math.Clamp(_itemDialogueDropdownScroll, 0, maxScroll);

            int start = _itemDialogueDropdownScroll;
            int end = Math.Min(options.Count, start + 8);
            Point mousePos = _currentCursorPosition;
            // The empty string means no row is hovered. Hovering the "(none)" entry, which is also
            // empty, gives the same result.
            string? hoveredOption = string.Empty;

            for (int optionIndex = start; optionIndex < end; optionIndex++)
            {
                int localIndex = optionIndex - start;
                var rowRect = new Rectangle(
                    dropdownRect.X + 2,
                    dropdownRect.Y + 2 + localIndex * layout.RowHeight,
                    dropdownRect.Width - 4,
                    layout.RowHeight);

                if (rowRect.Contains(mousePos))
                {
                    _spriteBatch.Draw(_pixel, rowRect, Color.DarkSlateBlue * 0.85f);
                    hoveredOption = options[optionIndex];
                }

                // Labels are shortened to fit the dropdown width minus padding, using the first
                // speech line as a hint.
                string label = BuildDialogueOptionLabel(options[optionIndex], dropdownRect.Width - 8);
                DrawEditorText(label, new Vector2(rowRect.X + 2, rowRect.Y + 1), Color.White);
            }

            // When no real option is hovered but the cursor is over the preview panel, the
            // previous preview id is kept so the preview stays up while the cursor moves onto it.
            // Otherwise the preview id is cleared.
            if (string.IsNullOrWhiteSpace(hoveredOption) && GetItemDialoguePreviewRect().Contains(mousePos))
                hoveredOption = _itemDialogueHoverPreviewId;

            _itemDialogueHoverPreviewId = hoveredOption;
        }

        /// <summary>
        /// Same paging and hover highlight as the dialogue dropdown, but it keeps no hover state
        /// and shows each trigger's resolved label instead of its raw id.
        /// </summary>
        private void DrawAttachedTriggerDropdown(TileInfoPanelLayout layout, int rowIndex, IReadOnlyList<string> options)
        {
            if (!_attachedTriggerDropdownOpen || options.Count == 0)
                return;

            Rectangle dropdownRect = GetAttachedTriggerDropdownRect(layout, rowIndex, options.Count);
            _spriteBatch.Draw(_pixel, dropdownRect, Color.Black * 0.95f);
            DrawRectOutline(dropdownRect, Color.White * 0.8f);

            int maxScroll = Math.Max(0, options.Count - 8);
            _attachedTriggerDropdownScroll = Math.Clamp(_attachedTriggerDropdownScroll, 0, maxScroll);

            int start = _attachedTriggerDropdownScroll;
            int end = Math.Min(options.Count, start + 8);
            Point mousePos = _currentCursorPosition;

            for (int optionIndex = start; optionIndex < end; optionIndex++)
            {
                int localIndex = optionIndex - start;
                var rowRect = new Rectangle(
                    dropdownRect.X + 2,
                    dropdownRect.Y + 2 + localIndex * layout.RowHeight,
                    dropdownRect.Width - 4,
                    layout.RowHeight);

                if (rowRect.Contains(mousePos))
                    _spriteBatch.Draw(_pixel, rowRect, Color.DarkSlateBlue * 0.85f);

                DrawEditorText(ResolveTriggerLabel(options[optionIndex]), new Vector2(rowRect.X + 2, rowRect.Y + 1), Color.White);
            }
        }

        /// <summary>
        /// Shows the speech lines of the dialogue whose id the dialogue dropdown recorded, looking
        /// the id up without regard to case. It returns early when no id is set, no dialogue
        /// matches, or the dialogue has no lines.
        /// </summary>
        private void DrawItemDialogueHoverPreview()
        {
            if (string.IsNullOrWhiteSpace(_itemDialogueHoverPreviewId))
                return;

            DialogueSetData? dialogue = _data.DialogueList.FirstOrDefault(d => string.Equals(d.Id, _itemDialogueHoverPreviewId, StringComparison.OrdinalIgnoreCase));
            if (dialogue == null || dialogue.Speech == null || dialogue.Speech.Count == 0)
                return;

            Rectangle panel = GetItemDialoguePreviewRect();
            _spriteBatch.Draw(_pixel, panel, Color.Black * 0.92f);
            DrawRectOutline(panel, Color.White * 0.75f);

            DrawEditorText($"Preview: {dialogue.Id}", new Vector2(panel.X + 6, panel.Y + 4), Color.Yellow);

            // The first 24 px hold the title and the last 8 px are padding. Each speech line takes
            // OutlinerFooterHeight, and _itemDialoguePreviewScroll is clamped so the last line can
            // reach the bottom of the content area.
            int contentTop = panel.Y + 24;
            int contentBottom = panel.Bottom - 8;
            int contentHeight = dialogue.Speech.Count * OutlinerFooterHeight;
            int viewportHeight = contentBottom - contentTop;
            int maxPreviewScroll = Math.Max(0, contentHeight - viewportHeight);
            _itemDialoguePreviewScroll = Math.Clamp(_itemDialoguePreviewScroll, 0, maxPreviewScroll);

            for (int i = 0; i < dialogue.Speech.Count; i++)
            {
                int rowY = contentTop + i * OutlinerFooterHeight - _itemDialoguePreviewScroll;
                // Skips lines lying wholly above the content area or starting below it. Partly
                // visible lines are still drawn and may overlap the title or border.
                if (rowY + OutlinerFooterHeight < contentTop || rowY > contentBottom)
                    continue;

                DialogueLineData line = dialogue.Speech[i];
                var rowRect = new Rectangle(panel.X + 8, rowY, panel.Width - 16, OutlinerFooterHeight - 4);
                // Speaker lines default to a white background and all other sources to yellow,
                // with black text, unless the line supplies its own colour in the #RRGGBB form.
                Color rowBackColor = ParseDialogueColor(line.BkColor, line.Source == DialogueLineSource.Speaker ? Color.White : Color.Yellow);
                Color rowTextColor = ParseDialogueColor(line.TextColor, Color.Black);

                _spriteBatch.Draw(_pixel, rowRect, rowBackColor * 0.95f);
                DrawRectOutline(rowRect, Color.Black * 0.8f);

                // Bubble types other than Thought, Yell and Narration are shown as "Talk".
                string modeText = line.Type switch
                {
                    DialogueBubbleType.Thought => "Thought",
                    DialogueBubbleType.Yell => "Yell",
                    DialogueBubbleType.Narration => "Narration",
                    _ => "Talk"
                };

                DrawEditorText($"[{modeText}] {line.Text}", new Vector2(rowRect.X + 4, rowRect.Y + 2), rowTextColor);
            }
        }

        /// <summary>
        /// Builds a dropdown label of the form "id - first line". It returns "(none)" for the empty
        /// id, and the bare id when the dialogue is unknown or its first line is blank.
        /// </summary>
        private string BuildDialogueOptionLabel(string dialogueId, int maxPixelWidth)
        {
            if (string.IsNullOrWhiteSpace(dialogueId))
                return "(none)";

            DialogueSetData? dialogue = _data.DialogueList.FirstOrDefault(d => string.Equals(d.Id, dialogueId, StringComparison.OrdinalIgnoreCase));
            string firstLine = dialogue?.Speech?.FirstOrDefault()?.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(firstLine))
                return dialogueId;

            // Carriage returns and newlines become spaces, so multi-line text stays on one
            // dropdown row.
            string singleLine = firstLine.Replace("\r", " ").Replace("\n", " ").Trim();
            string full = $"{dialogueId} - {singleLine}";

            if (MeasureEditorTextWidth(full) <= maxPixelWidth)
                return full;

            const string ellipsis = "...";
            string prefix = $"{dialogueId} - ";
            string remainder = singleLine;

            // Removes one character at a time from the end of the speech text, re-measuring with
            // the "..." suffix each pass, until the label fits.
            while (remainder.Length > 0 && MeasureEditorTextWidth($"{prefix}{remainder}{ellipsis}") > maxPixelWidth)
                remainder = remainder.Substring(0, remainder.Length - 1);

            // When not even one character fits beside the prefix and ellipsis, only the id is
            // shown.
            return remainder.Length == 0
                ? dialogueId
                : $"{prefix}{remainder}{ellipsis}";
        }

        /// <summary>
        /// Uses the bitmap font's measured width, the first tuple item, when that font is loaded.
        /// Otherwise it estimates 6 px per character, so "Hello" counts as 30 px.
        /// </summary>
        private int MeasureEditorTextWidth(string text)
        {
            if (_editorBitmapFont != null)
                return _editorBitmapFont.MeasureText(text, 0, 0).Item1;

            return text.Length * 6;
        }

        /// <summary>
        /// Accepts only a seven-character "#RRGGBB" value after trimming; "#FF8000" gives red 255,
        /// green 128, blue 0. Any other form, such as "#F80" or one with an alpha pair, returns the
        /// fallback colour.
        /// </summary>
        private static Color ParseDialogueColor(string? value, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            string hex = value.Trim();
            if (hex.StartsWith("#", StringComparison.Ordinal) && hex.Length == 7 &&
                int.TryParse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int r) &&
                int.TryParse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int g) &&
                int.TryParse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int b))
            {
                return new Color(r, g, b);
            }

            return fallback;
        }

        /// <summary>
        /// Short display name for the tile's kind; kinds not listed, sprites included, are labelled
        /// "Sprite".
        /// </summary>
        private static string GetTileKindLabel(TileInstance tile)
        {
            return tile.Kind switch
            {
                TileKind.Rect => "Rect",
                TileKind.Ellipse => "Ellipse",
                TileKind.Bezier => "Bezier",
                TileKind.Water => "Water",
                TileKind.Climbable => "Climbable",
                TileKind.Horizon => "Horizon",
                TileKind.Video => "Video",
                _ => "Sprite"
            };
        }

        /// <summary>
        /// A dynamic light is always edited with the Light tool, whatever its kind; every other
        /// tile maps from its kind, with unlisted kinds using the Sprite tool.
        /// </summary>
        private static EditorTileTool GetEditorToolForTile(TileInstance tile)
        {
            if (tile.IsDynamicLight)
                return EditorTileTool.Light;

            return tile.Kind switch
            {
                TileKind.Rect => EditorTileTool.Rect,
                TileKind.Ellipse => EditorTileTool.Ellipse,
                TileKind.Bezier => EditorTileTool.Bezier,
                TileKind.Water => EditorTileTool.Water,
                TileKind.Climbable => EditorTileTool.Climbable,
                TileKind.Horizon => EditorTileTool.Horizon,
                TileKind.Video => EditorTileTool.Video,
                _ => EditorTileTool.Sprite
            };
        }

        private static string GetClimbKindLabel(ClimbableKind kind)
        {
            return kind switch
            {
                ClimbableKind.Back => "Back",
                ClimbableKind.SideR => "SideR",
                ClimbableKind.SideL => "SideL",
                _ => "Back"
            };
        }

        /// <summary>
        /// Steps a climbable tile through Back, SideR and SideL, wrapping at both ends. Tiles of
        /// any other kind are left alone and the method returns false.
        /// </summary>
        private static bool AdjustClimbKind(TileInstance tile, int delta)
        {
            if (tile.Kind != TileKind.Climbable)
                return false;

            var values = new[] { ClimbableKind.Back, ClimbableKind.SideR, ClimbableKind.SideL };
            // A ClimbKind missing from the cycle is treated as Back before stepping.
            int index = Array.IndexOf(values, tile.ClimbKind);
            if (index < 0)
                index = 0;

            // Adding values.Length keeps a negative step in range: from Back (index 0) with delta
            // -1, (0 - 1 + 3) % 3 = 2, which is SideL.
            int next = (index + delta + values.Length) % values.Length;
            tile.ClimbKind = values[next];
            return true;
        }

        /// <summary>
        /// The seed has no bounds, unlike the flatness, roughness and crevice values below, which
        /// are clamped to 0 to 100. Each adjuster returns true to report a change.
        /// </summary>
        private static bool AdjustHorizonSeed(TileInstance tile, int delta)
        {
            tile.HorizonSeed += delta;
            return true;
        }

        private static bool AdjustHorizonFlatness(TileInstance tile, int delta)
        {
            tile.HorizonFlatness = Math.Clamp(tile.HorizonFlatness + delta, 0, 100);
            return true;
        }

        private static bool AdjustHorizonRoughness(TileInstance tile, int delta)
        {
            tile.HorizonRoughness = Math.Clamp(tile.HorizonRoughness + delta, 0, 100);
            return true;
        }

        private static bool AdjustHorizonCrevices(TileInstance tile, int delta)
        {
            tile.HorizonCrevices = Math.Clamp(tile.HorizonCrevices + delta, 0, 100);
            return true;
        }

        /// <summary>
        /// Gives a Bezier tile a default outline only when it has no points, so existing shapes are
        /// never overwritten.
        /// </summary>
        private static void EnsureBezierDefaults(TileInstance tile)
        {
            if (tile.BezierPoints.Count > 0)
                return;

            // Builds an eight-point rectangle with cut corners, each side at least 8. The cut is a
            // quarter of the shorter side, so a 100 by 60 shape gets pad 15.
            float w = Math.Max(8, tile.ShapeWidth);
            float h = Math.Max(8, tile.ShapeHeight);
            float pad = MathF.Min(w, h) * 0.25f;

            // Points go clockwise from the left edge. Each point's HandleIn lies on the previous
            // point's position and its HandleOut on the next point's position, which makes every
            // edge straight until a handle is moved.
            tile.BezierPoints = new List<BezierPoint>
            {
                MakeBezierPoint(new Vector2(0, pad), new Vector2(0, h - pad), new Vector2(pad, 0)),
                MakeBezierPoint(new Vector2(pad, 0), new Vector2(0, pad), new Vector2(w - pad, 0)),
                MakeBezierPoint(new Vector2(w - pad, 0), new Vector2(pad, 0), new Vector2(w, pad)),
                MakeBezierPoint(new Vector2(w, pad), new Vector2(w - pad, 0), new Vector2(w, h - pad)),
                MakeBezierPoint(new Vector2(w, h - pad), new Vector2(w, pad), new Vector2(w - pad, h)),
                MakeBezierPoint(new Vector2(w - pad, h), new Vector2(w, h - pad), new Vector2(pad, h)),
                MakeBezierPoint(new Vector2(pad, h), new Vector2(w - pad, h), new Vector2(0, h - pad)),
                MakeBezierPoint(new Vector2(0, h - pad), new Vector2(pad, h), new Vector2(0, pad))
            };
        }

        private static BezierPoint MakeBezierPoint(Vector2 pos, Vector2 handleIn, Vector2 handleOut)
        {
            return new BezierPoint
            {
                Position = pos,
                HandleIn = handleIn,
                HandleOut = handleOut
            };
        }

        /// <summary>
        /// Selects a Bezier point, wrapping -1 to the last index and count to 0. It leaves the
        /// selection unchanged when count is zero or less, and returns false on every path.
        /// </summary>
        private bool SelectBezierPoint(int index, int count)
        {
            if (count <= 0)
                return false;

            if (index < 0)
                index = count - 1;
            if (index >= count)
                index = 0;

            _selectedBezierPointIndex = index;
            return false;
        }

        /// <summary>
        /// Moves the point or one of its handles, as chosen by mode, of the Bezier point at index,
        /// and returns false for an out-of-range index.
        /// </summary>
        private bool AdjustBezierPoint(TileInstance tile, int index, BezierHandleMode mode, float dx, float dy)
        {
            if (index < 0 || index >= tile.BezierPoints.Count)
                return false;

            var point = tile.BezierPoints[index];
            switch (mode)
            {
                // Point positions stay inside the shape's width and height, while handles may be
                // moved anywhere.
                case BezierHandleMode.Point:
                    point.Position = new Vector2(
                        Math.Clamp(point.Position.X + dx, 0, tile.ShapeWidth),
                        Math.Clamp(point.Position.Y + dy, 0, tile.ShapeHeight));
                    break;
                case BezierHandleMode.HandleIn:
                    point.HandleIn = new Vector2(point.HandleIn.X + dx, point.HandleIn.Y + dy);
                    break;
                case BezierHandleMode.HandleOut:
                    point.HandleOut = new Vector2(point.HandleOut.X + dx, point.HandleOut.Y + dy);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Draws each Bezier point and its two handles in world space, mapping shape coordinates
        /// through the tile's scale, rotation and position.
        /// </summary>
        private void DrawBezierHandles(TileInstance tile, Vector2 drawOffset)
        {
            if (_pixel == null || tile.BezierPoints.Count == 0)
                return;

            float rotation = MathHelper.ToRadians(tile.RotationDeg);
            Point baseSize = TileRenderUtils.GetBaseSize(tile, null);
            // Shape coordinates are scaled to the tile's base render size, with the divisor held
            // at least 1 so a zero-sized shape cannot divide by zero.
            float scaleX = baseSize.X / (float)Math.Max(1, tile.ShapeWidth);
            float scaleY = baseSize.Y / (float)Math.Max(1, tile.ShapeHeight);
            var centerLocal = new Vector2(tile.ShapeWidth * 0.5f * scaleX, tile.ShapeHeight * 0.5f * scaleY);
            var tileTopLeft = new Vector2(tile.X, tile.Y);
            // Scales the local point, rotates it about the tile's centre, then moves it by the
            // tile's top-left corner and the caller's drawOffset.
            Vector2 Transform(Vector2 local)
            {
                Vector2 localScaled = new Vector2((local.X * scaleX) - centerLocal.X, (local.Y * scaleY) - centerLocal.Y);
                var rotated = Rotate(localScaled, rotation) + centerLocal;
                return tileTopLeft + rotated + drawOffset;
            }

            for (int i = 0; i < tile.BezierPoints.Count; i++)
            {
                BezierPoint point = tile.BezierPoints[i];
                Vector2 worldPos = Transform(point.Position);
                Vector2 worldIn = Transform(point.HandleIn);
                Vector2 worldOut = Transform(point.HandleOut);

                // Connector lines are drawn first and the point square last, so the point sits on
                // top of its handles. Only the element matching both the selected index and
                // _bezierHandleMode is highlighted.
                DrawLine(worldPos, worldIn, Color.LightBlue);
                DrawLine(worldPos, worldOut, Color.LightBlue);

                DrawHandleRect(worldIn, Color.CornflowerBlue, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.HandleIn);
                DrawHandleRect(worldOut, Color.CornflowerBlue, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.HandleOut);
                DrawHandleRect(worldPos, Color.Yellow, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.Point);
            }
        }

        /// <summary>
        /// Same transform as DrawBezierHandles, but each result is converted to screen coordinates
        /// with origin and drawn with the screen-space helpers. The helpers also receive the mouse
        /// position.
        /// </summary>
        private void DrawBezierHandlesUi(TileInstance tile, Vector2 drawOffset, Vector2 origin, Point mousePos)
        {
            if (_pixel == null || tile.BezierPoints.Count == 0)
                return;

            float rotation = MathHelper.ToRadians(tile.RotationDeg);
            Point baseSize = TileRenderUtils.GetBaseSize(tile, null);
            float scaleX = baseSize.X / (float)Math.Max(1, tile.ShapeWidth);
            float scaleY = baseSize.Y / (float)Math.Max(1, tile.ShapeHeight);
            var centerLocal = new Vector2(tile.ShapeWidth * 0.5f * scaleX, tile.ShapeHeight * 0.5f * scaleY);
            var tileTopLeft = new Vector2(tile.X, tile.Y);
            Vector2 Transform(Vector2 local)
            {
                Vector2 localScaled = new Vector2((local.X * scaleX) - centerLocal.X, (local.Y * scaleY) - centerLocal.Y);
                var rotated = Rotate(localScaled, rotation) + centerLocal;
                return tileTopLeft + rotated + drawOffset;
            }

            for (int i = 0; i < tile.BezierPoints.Count; i++)
            {
                BezierPoint point = tile.BezierPoints[i];
                Vector2 worldPos = ToScreenPos(Transform(point.Position), origin);
                Vector2 worldIn = ToScreenPos(Transform(point.HandleIn), origin);
                Vector2 worldOut = ToScreenPos(Transform(point.HandleOut), origin);

                DrawLineScreen(worldPos, worldIn, Color.LightBlue);
                DrawLineScreen(worldPos, worldOut, Color.LightBlue);

                DrawHandleRectScreen(worldIn, Color.CornflowerBlue, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.HandleIn, mousePos);
                DrawHandleRectScreen(worldOut, Color.CornflowerBlue, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.HandleOut, mousePos);
                DrawHandleRectScreen(worldPos, Color.Yellow, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.Point, mousePos);
            }
        }
    }
}
