/*
 * Supplies the editor's tile-info panel with its dialogue and trigger option lists, and edits the
 * trigger ids attached to item and animated entities. It lays out the panel's scrolling rows, row
 * buttons and dropdowns, and draws those dropdowns, a centered dialogue preview and the Bezier
 * handle overlays. The item-dialogue dropdown decides which dialogue the preview shows, so it must
 * be drawn before DrawItemDialogueHoverPreview in the same frame. The remaining helpers change
 * tile settings (climb direction, horizon parameters, Bezier control points), keeping each value
 * within its allowed range. Scroll offsets are clamped each time they are used, so callers may
 * push them past either end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        /// Builds the item-dialogue choices: an empty entry first, then every non-blank dialogue id
        /// once, sorted ignoring case.
        /// </summary>
        private List<string> GetOrderedDialogueIds()
        {
            // The leading empty string means "no dialogue"; BuildDialogueOptionLabel shows it as
            // "(none)" and it clears the hover preview.
            var ids = new List<string> { string.Empty };
            ids.AddRange(_data.DialogueList
                .Select(d => d.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase));
            return ids;
        }

        /// <summary>
        /// Returns non-blank trigger ids, each once and sorted ignoring case, with no empty entry,
        /// so every choice names a real trigger.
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
        /// Builds the attach dropdown's choices: all known triggers except those already attached,
        /// compared ignoring case so a differently cased id still counts as attached.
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
        /// Attaches a trigger to an item. The data list is the record that gets edited, and
        /// SyncRuntimeTriggers then copies it onto the live entity. Returns false for a blank id or
        /// one already attached, ignoring case.
        /// </summary>
        private bool AddAttachedTrigger(EntityData data, ItemEntity runtime, string triggerId)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
            {
                return false;
            }

            if (data.AttachedTriggerIds.Any(id => string.Equals(id, triggerId, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // The sync must follow the Add; otherwise the running item would not see the new
            // trigger until the next sync.
            data.AttachedTriggerIds.Add(triggerId);
            SyncRuntimeTriggers(data, runtime);
            // Selects the new entry, which Add always puts at the end of the list.
            _selectedItemAttachedTriggerIndex = data.AttachedTriggerIds.Count - 1;
            return true;
        }

        /// <summary>
        /// Removes the selected trigger from an item. Returns false when nothing valid is selected,
        /// for example index -1.
        /// </summary>
        private bool RemoveSelectedAttachedTrigger(EntityData data, ItemEntity runtime)
        {
            if (_selectedItemAttachedTriggerIndex < 0 || _selectedItemAttachedTriggerIndex >= data.AttachedTriggerIds.Count)
            {
                return false;
            }

            data.AttachedTriggerIds.RemoveAt(_selectedItemAttachedTriggerIndex);
            // Keeps the selection on a valid row: with 3 entries and index 2 removed, Min(2, 1)
            // gives 1. Removing the only entry gives Min(0, -1) = -1, meaning no selection.
            _selectedItemAttachedTriggerIndex = Math.Min(_selectedItemAttachedTriggerIndex, data.AttachedTriggerIds.Count - 1);
            SyncRuntimeTriggers(data, runtime);
            return true;
        }

        /// <summary>
        /// Works like the item overload, but for animated entities, and it uses its own selection
        /// index.
        /// </summary>
        private bool AddAttachedTrigger(AnimatedEntityData data, AnimatedEntity runtime, string triggerId)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
            {
                return false;
            }

            if (data.AttachedTriggerIds.Any(id => string.Equals(id, triggerId, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            data.AttachedTriggerIds.Add(triggerId);
            SyncRuntimeTriggers(data, runtime);
            _selectedAnimatedAttachedTriggerIndex = data.AttachedTriggerIds.Count - 1;
            return true;
        }

        /// <summary>
        /// Works like the item overload, but clamps _selectedAnimatedAttachedTriggerIndex instead.
        /// </summary>
        private bool RemoveSelectedAttachedTrigger(AnimatedEntityData data, AnimatedEntity runtime)
        {
            if (_selectedAnimatedAttachedTriggerIndex < 0 || _selectedAnimatedAttachedTriggerIndex >= data.AttachedTriggerIds.Count)
            {
                return false;
            }

            data.AttachedTriggerIds.RemoveAt(_selectedAnimatedAttachedTriggerIndex);
            _selectedAnimatedAttachedTriggerIndex = Math.Min(_selectedAnimatedAttachedTriggerIndex, data.AttachedTriggerIds.Count - 1);
            SyncRuntimeTriggers(data, runtime);
            return true;
        }

        /// <summary>
        /// Limits the panel scroll so the last row can reach the bottom of the viewport and no
        /// further. The viewport runs from RowsStartY to 4 px above the send-back button. For
        /// example, 10 rows of 20 px give 200 px of content; in a 150 px viewport the maximum
        /// scroll is 50.
        /// </summary>
        private void ClampTileInfoScroll(TileInfoPanelLayout layout, int rowCount)
        {
            int viewportHeight = layout.SendBackRect.Top - layout.RowsStartY - 4;
            int contentHeight = rowCount * layout.RowHeight;
            int maxScroll = Math.Max(0, contentHeight - viewportHeight);
            _tileInfoScroll = Math.Clamp(_tileInfoScroll, 0, maxScroll);
        }

        /// <summary>
        /// Returns the minus button for a row. It sits at the row's scrolled y and is centered
        /// vertically: RowHeight 20 with ButtonSize 14 shifts it down 3 px.
        /// </summary>
        private Rectangle GetTileInfoRowMinus(TileInfoPanelLayout layout, int rowIndex)
        {
            int y = layout.RowsStartY + (layout.RowHeight * rowIndex) - _tileInfoScroll + (layout.RowHeight - layout.ButtonSize) / 2;
            return new Rectangle(layout.MinusX, y, layout.ButtonSize, layout.ButtonSize);
        }

        /// <summary>
        /// Returns the plus button for a row, using the same vertical math as the minus button, at
        /// PlusX.
        /// </summary>
        private Rectangle GetTileInfoRowPlus(TileInfoPanelLayout layout, int rowIndex)
        {
            int y = layout.RowsStartY + (layout.RowHeight * rowIndex) - _tileInfoScroll + (layout.RowHeight - layout.ButtonSize) / 2;
            return new Rectangle(layout.PlusX, y, layout.ButtonSize, layout.ButtonSize);
        }

        /// <summary>
        /// Returns the label area of a row: it spans from 6 px inside the panel's left edge to 4 px
        /// before the minus button, and is never less than 1 px wide.
        /// </summary>
        private Rectangle GetTileInfoRowLabelRect(TileInfoPanelLayout layout, int rowIndex)
        {
            int y = layout.RowsStartY + (layout.RowHeight * rowIndex) - _tileInfoScroll;
            // Math.Max keeps the width positive even when MinusX lies very close to the panel
            // edge.
            int width = Math.Max(1, layout.MinusX - (layout.PanelRect.X + 6) - 4);
            return new Rectangle(layout.PanelRect.X + 6, y, width, layout.RowHeight);
        }

        /// <summary>
        /// Places the dialogue dropdown 2 px below its row, at least 200 px wide and tall enough
        /// for at most 8 options. If it would run past the panel bottom it is lifted, so it can
        /// then cover the row above.
        /// </summary>
        private Rectangle GetItemDialogueDropdownRect(TileInfoPanelLayout layout, int rowIndex, int optionsCount)
        {
            var rowRect = GetTileInfoRowLabelRect(layout, rowIndex);
            int width = Math.Max(200, layout.PanelRect.Width - 16);
            // The cap of 8 matches the const visibleRows in the draw method, so the box always
            // fits the rows drawn into it. An empty list still reserves one row.
            int visibleRows = Math.Min(8, Math.Max(1, optionsCount));
            int height = visibleRows * layout.RowHeight + 4;
            int x = Math.Clamp(rowRect.X, layout.PanelRect.X + 4, layout.PanelRect.Right - width - 4);
            int y = Math.Min(rowRect.Bottom + 2, layout.PanelRect.Bottom - height - 4);
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Uses the same placement rules as the dialogue dropdown, so both popups appear in the
        /// same spot below their row.
        /// </summary>
        private Rectangle GetAttachedTriggerDropdownRect(TileInfoPanelLayout layout, int rowIndex, int optionsCount)
        {
            var rowRect = GetTileInfoRowLabelRect(layout, rowIndex);
            int width = Math.Max(200, layout.PanelRect.Width - 16);
            int visibleRows = Math.Min(8, Math.Max(1, optionsCount));
            int height = visibleRows * layout.RowHeight + 4;
            int x = Math.Clamp(rowRect.X, layout.PanelRect.X + 4, layout.PanelRect.Right - width - 4);
            int y = Math.Min(rowRect.Bottom + 2, layout.PanelRect.Bottom - height - 4);
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Returns a 280 px wide, OutlinerMinHeight tall box centered in virtual screen space. The
        /// dropdown also uses it to decide whether the cursor is over the preview.
        /// </summary>
        private Rectangle GetItemDialoguePreviewRect()
        {
            int width = 280;
            int height = OutlinerMinHeight;
            int x = (_vr.VirtualWidth - width) / 2;
            int y = (_vr.VirtualHeight - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Draws the open dialogue dropdown. It also sets _itemDialogueHoverPreviewId, which
        /// DrawItemDialogueHoverPreview reads afterwards.
        /// </summary>
        private void DrawItemDialogueDropdown(TileInfoPanelLayout layout, int rowIndex, IReadOnlyList<string> options)
        {
            if (!_itemDialogueDropdownOpen || options.Count == 0)
            {
                return;
            }

            var dropdownRect = GetItemDialogueDropdownRect(layout, rowIndex, options.Count);
            _spriteBatch.Draw(_pixel, dropdownRect, Color.Black * 0.95f);
            DrawRectOutline(dropdownRect, Color.White * 0.8f);

            const int visibleRows = 8;
            int maxScrollStart = Math.Max(0, options.Count - visibleRows);
            // Clamps the stored scroll here, so input code can change it freely. With 12 options
            // the start index stays between 0 and 4.
            _itemDialogueDropdownScroll = Math.Clamp(_itemDialogueDropdownScroll, 0, maxScrollStart);

            int startIndex = _itemDialogueDropdownScroll;
            int endExclusive = Math.Min(options.Count, startIndex + visibleRows);
            var mouse = _currentCursorPosition;
            // Starts empty, so if the cursor is over no option and not over the preview, the
            // preview closes.
            string? hoveredOptionId = string.Empty;
            // Saves the previous preview id before the loop, so it can be kept if the cursor has
            // moved onto the preview.
            string? previewIdCandidate = _itemDialogueHoverPreviewId;
            for (int optionIndex = startIndex; optionIndex < endExclusive; optionIndex++)
            {
                int visibleRow = optionIndex - startIndex;
                var optionRect = new Rectangle(
                    dropdownRect.X + 2,
                    dropdownRect.Y + 2 + (visibleRow * layout.RowHeight),
                    dropdownRect.Width - 4,
                    layout.RowHeight);

                // Option rectangles stack 2 px inside the dropdown box, one RowHeight apart,
                // counted from the first visible option.
                if (optionRect.Contains(mouse))
                {
                    _spriteBatch.Draw(_pixel, optionRect, Color.DarkSlateBlue * 0.85f);
                    hoveredOptionId = options[optionIndex];
                }

                // Labels are cut to 8 px less than the dropdown width, leaving room for the 2 px
                // margins on each side.
                var optionLabel = BuildDialogueOptionLabel(options[optionIndex], dropdownRect.Width - 8);
                DrawEditorText(optionLabel, new Vector2(optionRect.X + 2, optionRect.Y + 1), Color.White);
            }

            // Keeps the preview open while the cursor moves off the list and onto it, so the user
            // can read the preview; a blank hovered id only happens when no option row is under
            // the cursor.
            if (string.IsNullOrWhiteSpace(hoveredOptionId) && GetItemDialoguePreviewRect().Contains(mouse))
            {
                hoveredOptionId = previewIdCandidate;
            }

            _itemDialogueHoverPreviewId = hoveredOptionId;
        }

        /// <summary>
        /// Draws the trigger dropdown the same way as the dialogue one, with scroll clamping and
        /// hover highlight, but sets no preview state.
        /// </summary>
        private void DrawAttachedTriggerDropdown(TileInfoPanelLayout layout, int rowIndex, IReadOnlyList<string> options)
        {
            if (!_attachedTriggerDropdownOpen || options.Count == 0)
            {
                return;
            }

            var dropdownRect = GetAttachedTriggerDropdownRect(layout, rowIndex, options.Count);
            _spriteBatch.Draw(_pixel, dropdownRect, Color.Black * 0.95f);
            DrawRectOutline(dropdownRect, Color.White * 0.8f);

            const int visibleRows = 8;
            int maxScrollStart = Math.Max(0, options.Count - visibleRows);
            _attachedTriggerDropdownScroll = Math.Clamp(_attachedTriggerDropdownScroll, 0, maxScrollStart);

            int startIndex = _attachedTriggerDropdownScroll;
            int endExclusive = Math.Min(options.Count, startIndex + visibleRows);
            var mouse = _currentCursorPosition;

            for (int optionIndex = startIndex; optionIndex < endExclusive; optionIndex++)
            {
                int visibleRow = optionIndex - startIndex;
                var optionRect = new Rectangle(
                    dropdownRect.X + 2,
                    dropdownRect.Y + 2 + (visibleRow * layout.RowHeight),
                    dropdownRect.Width - 4,
                    layout.RowHeight);

                if (optionRect.Contains(mouse))
                {
                    _spriteBatch.Draw(_pixel, optionRect, Color.DarkSlateBlue * 0.85f);
                }

                DrawEditorText(ResolveTriggerLabel(options[optionIndex]), new Vector2(optionRect.X + 2, optionRect.Y + 1), Color.White);
            }
        }

        /// <summary>
        /// Draws the dialogue chosen by the dropdown hover as a scrollable stack of colored speech
        /// lines. Nothing is drawn when the id is blank, unknown, or the dialogue has no lines.
        /// </summary>
        private void DrawItemDialogueHoverPreview()
        {
            if (string.IsNullOrWhiteSpace(_itemDialogueHoverPreviewId))
            {
                return;
            }

            var dialoguePreview = _data.DialogueList.FirstOrDefault(d => string.Equals(d.Id, _itemDialogueHoverPreviewId, StringComparison.OrdinalIgnoreCase));
            if (dialoguePreview == null || dialoguePreview.Speech == null || dialoguePreview.Speech.Count == 0)
            {
                return;
            }

            var previewRect = GetItemDialoguePreviewRect();
            _spriteBatch.Draw(_pixel, previewRect, Color.Black * 0.92f);
            DrawRectOutline(previewRect, Color.White * 0.75f);
            DrawEditorText($"Preview: {dialoguePreview.Id}", new Vector2(previewRect.X + 6, previewRect.Y + 4), Color.Yellow);

            // Text starts 24 px below the box top, under the "Preview:" title, and the 8 px at the
            // bottom stay empty.
            int contentTop = previewRect.Y + 24;
            int contentBottom = previewRect.Bottom - 8;
            int lineHeight = 40;
            int contentHeight = dialoguePreview.Speech.Count * lineHeight;
            int viewportHeight = contentBottom - contentTop;
            // Each line is 40 px tall, so 10 lines in a 200 px viewport allow up to 200 px of
            // scroll.
            int maxScroll = Math.Max(0, contentHeight - viewportHeight);
            _itemDialoguePreviewScroll = Math.Clamp(_itemDialoguePreviewScroll, 0, maxScroll);

            for (int lineIndex = 0; lineIndex < dialoguePreview.Speech.Count; lineIndex++)
            {
                int lineYAbs = contentTop + (lineIndex * lineHeight) - _itemDialoguePreviewScroll;
                // Lines wholly outside the viewport are skipped. A line cut by either edge is
                // still drawn in full, since nothing clips it.
                if (lineYAbs + lineHeight < contentTop || lineYAbs > contentBottom)
                {
                    continue;
                }

                var line = dialoguePreview.Speech[lineIndex];
                var lineRect = new Rectangle(previewRect.X + 8, lineYAbs, previewRect.Width - 16, lineHeight - 4);
                // An explicit BkColor wins. Otherwise, lines whose Source is Original get white
                // and all others yellow, so the two kinds can be told apart.
                var bkColor = ParseDialogueColor(line.BkColor, line.Source == 0 ? Color.White : Color.Yellow);
                var textColor = ParseDialogueColor(line.TextColor, Color.Black);
                _spriteBatch.Draw(_pixel, lineRect, bkColor * 0.95f);
                DrawRectOutline(lineRect, Color.Black * 0.8f);

                // Type values other than 1, 2 and 3, including 0, are shown as Talk.
                string typeLabel = line.Type switch
                {
                    1 => "Thought",
                    2 => "Yell",
                    3 => "Narration",
                    _ => "Talk"
                };
                DrawEditorText($"[{typeLabel}] {line.Text}", new Vector2(lineRect.X + 4, lineRect.Y + 2), textColor);
            }
        }

        /// <summary>
        /// Builds a dropdown label of the form "id - first line". When that is too wide, it drops
        /// one character at a time from the end of the line and adds "..." until it fits. The empty
        /// id shows as "(none)".
        /// </summary>
        private string BuildDialogueOptionLabel(string dialogueId, int maxPixelWidth)
        {
            if (string.IsNullOrWhiteSpace(dialogueId))
            {
                return "(none)";
            }

            var dialogue = _data.DialogueList.FirstOrDefault(d => string.Equals(d.Id, dialogueId, StringComparison.OrdinalIgnoreCase));
            // Uses the first speech line only. An unknown id, missing speech, or blank first line
            // all give just the id.
            string firstLine = dialogue?.Speech?.FirstOrDefault()?.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(firstLine))
            {
                return dialogueId;
            }

            // Line breaks become spaces so the label stays on one row and its measured width is
            // correct.
            string normalized = firstLine.Replace("\r", " ").Replace("\n", " ").Trim();
            string full = $"{dialogueId} - {normalized}";
            if (MeasureEditorTextWidth(full) <= maxPixelWidth)
            {
                return full;
            }

            const string ellipsis = "...";
            string prefix = $"{dialogueId} - ";
            string candidate = normalized;
            // Each step measures the whole label again, so the cost grows with the square of the
            // text length; the loop ends when the text is empty.
            while (candidate.Length > 0 && MeasureEditorTextWidth(prefix + candidate + ellipsis) > maxPixelWidth)
            {
                candidate = candidate[..^1];
            }

            // If even "id - x..." is too wide, the plain id is returned instead of a bare prefix
            // with an ellipsis.
            return candidate.Length == 0
                ? dialogueId
                : prefix + candidate + ellipsis;
        }

        /// <summary>
        /// Measures with the editor bitmap font when one is loaded; otherwise it estimates 6 px per
        /// character, so a 10 character string counts as 60 px.
        /// </summary>
        private int MeasureEditorTextWidth(string text)
        {
            return _editorBitmapFont != null
                ? _editorBitmapFont.MeasureText(text).Width
                : text.Length * 6;
        }

        /// <summary>
        /// Accepts only "#RRGGBB" after trimming, for example "#FF8000" gives (255, 128, 0). Short
        /// forms, alpha forms, names and bad hex all return the fallback.
        /// </summary>
        private static Color ParseDialogueColor(string value, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            string trimmed = value.Trim();
            if (trimmed.StartsWith("#", StringComparison.Ordinal) && trimmed.Length == 7
                && int.TryParse(trimmed.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r)
                && int.TryParse(trimmed.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g)
                && int.TryParse(trimmed.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b))
            {
                return new Color(r, g, b);
            }

            return fallback;
        }

        /// <summary>
        /// Gives a display name for the tile kind. Any kind not listed shows as "Sprite".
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
                _ => "Sprite",
            };
        }

        /// <summary>
        /// Chooses the editor tool that matches a tile. A dynamic light tile always gets the Light
        /// tool, whatever its Kind.
        /// </summary>
        private static EditorTileTool GetEditorToolForTile(TileInstance tile)
        {
            if (tile.IsDynamicLight)
            {
                return EditorTileTool.Light;
            }

            return tile.Kind switch
            {
                TileKind.Rect => EditorTileTool.Rect,
                TileKind.Ellipse => EditorTileTool.Ellipse,
                TileKind.Bezier => EditorTileTool.Bezier,
                TileKind.Water => EditorTileTool.Water,
                TileKind.Climbable => EditorTileTool.Climbable,
                TileKind.Horizon => EditorTileTool.Horizon,
                TileKind.Video => EditorTileTool.Video,
                _ => EditorTileTool.Sprite,
            };
        }

        /// <summary>
        /// Any value other than the three listed shows as "Back", which matches AdjustClimbKind
        /// treating such values as the start of the cycle.
        /// </summary>
        private static string GetClimbKindLabel(ClimbableKind kind) => kind switch
        {
            ClimbableKind.Back => "Back",
            ClimbableKind.SideR => "SideR",
            ClimbableKind.SideL => "SideL",
            _ => "Back",
        };

        /// <summary>
        /// Steps a climbable tile's direction through Back, SideR, SideL and wraps at both ends.
        /// Returns false for any other kind, so no change is made.
        /// </summary>
        private static bool AdjustClimbKind(TileInstance tile, int delta)
        {
            if (tile.Kind != TileKind.Climbable)
            {
                return false;
            }

            var cycle = new[] { ClimbableKind.Back, ClimbableKind.SideR, ClimbableKind.SideL };
            int index = Array.IndexOf(cycle, tile.ClimbKind);
            if (index < 0)
            {
                index = 0;
            }

            // Adding cycle.Length keeps the index from going negative for a step of -1: from Back,
            // (0 - 1 + 3) % 3 = 2 gives SideL.
            int next = (index + delta + cycle.Length) % cycle.Length;
            tile.ClimbKind = cycle[next];
            return true;
        }

        /// <summary>
        /// The seed has no bounds; every integer is accepted.
        /// </summary>
        private static bool AdjustHorizonSeed(TileInstance tile, int delta)
        {
            tile.HorizonSeed += delta;
            return true;
        }

        /// <summary>
        /// Flatness, roughness and crevices are each held in 0..100, so pressing the button past
        /// either end does nothing.
        /// </summary>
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
        /// Fills an empty Bezier tile with eight points forming a rectangle with cut corners, in
        /// shape-local coordinates. Existing points are never replaced.
        /// </summary>
        private static void EnsureBezierDefaults(TileInstance tile)
        {
            if (tile.BezierPoints.Count > 0)
            {
                return;
            }

            // Sizes below 8 become 8. With w = 100 and h = 60, c = 15, so the points are (0,15),
            // (15,0), (85,0), (100,15) and so on clockwise.
            float w = Math.Max(8, tile.ShapeWidth);
            float h = Math.Max(8, tile.ShapeHeight);
            float c = MathF.Min(w, h) * 0.25f;
            // Each point's HandleIn sits on the previous point's position and its HandleOut on the
            // next point's, so every segment starts out straight.
            tile.BezierPoints = new List<BezierPoint>
            {
                MakeBezierPoint(new Vector2(0, c), new Vector2(0, h - c), new Vector2(c, 0)),
                MakeBezierPoint(new Vector2(c, 0), new Vector2(0, c), new Vector2(w - c, 0)),
                MakeBezierPoint(new Vector2(w - c, 0), new Vector2(c, 0), new Vector2(w, c)),
                MakeBezierPoint(new Vector2(w, c), new Vector2(w - c, 0), new Vector2(w, h - c)),
                MakeBezierPoint(new Vector2(w, h - c), new Vector2(w, c), new Vector2(w - c, h)),
                MakeBezierPoint(new Vector2(w - c, h), new Vector2(w, h - c), new Vector2(c, h)),
                MakeBezierPoint(new Vector2(c, h), new Vector2(w - c, h), new Vector2(0, h - c)),
                MakeBezierPoint(new Vector2(0, h - c), new Vector2(c, h), new Vector2(0, c))
            };
        }

        private static BezierPoint MakeBezierPoint(Vector2 pos, Vector2 handleIn, Vector2 handleOut) => new()
        {
            Position = pos,
            HandleIn = handleIn,
            HandleOut = handleOut
        };

        /// <summary>
        /// Moves the selection with wrap-around: -1 goes to the last point and count goes to 0. A
        /// count of zero leaves the selection unchanged.
        /// </summary>
        private bool SelectBezierPoint(int index, int count)
        {
            if (count <= 0)
            {
                return false;
            }

            if (index < 0)
            {
                index = count - 1;
            }

            if (index >= count)
            {
                index = 0;
            }

            _selectedBezierPointIndex = index;
            return false;
        }

        /// <summary>
        /// Nudges the point or one of its handles by (dx, dy), depending on mode. Returns false for
        /// an index outside the list.
        /// </summary>
        private bool AdjustBezierPoint(TileInstance tile, int index, BezierHandleMode mode, float dx, float dy)
        {
            if (index < 0 || index >= tile.BezierPoints.Count)
            {
                return false;
            }

            var point = tile.BezierPoints[index];
            switch (mode)
            {
                case BezierHandleMode.Point:
                    // The anchor point is kept inside the shape's 0..ShapeWidth and 0..ShapeHeight
                    // box.
                    point.Position = new Vector2(
                        Math.Clamp(point.Position.X + dx, 0, tile.ShapeWidth),
                        Math.Clamp(point.Position.Y + dy, 0, tile.ShapeHeight));
                    break;
                case BezierHandleMode.HandleIn:
                    // Handles are not clamped, so curves can bulge past the shape box.
                    point.HandleIn = new Vector2(point.HandleIn.X + dx, point.HandleIn.Y + dy);
                    break;
                case BezierHandleMode.HandleOut:
                    point.HandleOut = new Vector2(point.HandleOut.X + dx, point.HandleOut.Y + dy);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Draws every point and its two handles in world space, with lines from the point to each
        /// handle. The selected element, chosen by the index and _bezierHandleMode, is highlighted.
        /// </summary>
        private void DrawBezierHandles(TileInstance tile, Vector2 drawOffset)
        {
            if (_pixel == null || tile.BezierPoints.Count == 0)
            {
                return;
            }

            float rotation = MathHelper.ToRadians(tile.RotationDeg);
            Point baseSize = TileRenderUtils.GetBaseSize(tile, null);
            // Shape-local coordinates are scaled to the tile's drawn size: a ShapeWidth of 50
            // drawn 100 px wide gives scaleX 2. Math.Max avoids division by zero for zero-size
            // shapes.
            float scaleX = (float)baseSize.X / Math.Max(1, tile.ShapeWidth);
            float scaleY = (float)baseSize.Y / Math.Max(1, tile.ShapeHeight);
            Vector2 centerLocal = new Vector2(tile.ShapeWidth * 0.5f * scaleX, tile.ShapeHeight * 0.5f * scaleY);
            Vector2 tileTopLeft = new Vector2(tile.X, tile.Y);

            // Scales a local point, rotates it about the scaled shape center by the tile's
            // rotation, then moves it to the tile position plus drawOffset. This makes the handles
            // line up with the drawn shape.
            Vector2 Transform(Vector2 local)
            {
                Vector2 scaled = new Vector2(local.X * scaleX, local.Y * scaleY);
                Vector2 rotated = Rotate(scaled - centerLocal, rotation) + centerLocal;
                return tileTopLeft + rotated + drawOffset;
            }

            for (int i = 0; i < tile.BezierPoints.Count; i++)
            {
                var point = tile.BezierPoints[i];
                Vector2 p = Transform(point.Position);
                Vector2 hIn = Transform(point.HandleIn);
                Vector2 hOut = Transform(point.HandleOut);

                DrawLine(p, hIn, Color.LightBlue);
                DrawLine(p, hOut, Color.LightBlue);
                DrawHandleRect(hIn, Color.CornflowerBlue, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.HandleIn);
                DrawHandleRect(hOut, Color.CornflowerBlue, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.HandleOut);
                // The anchor is drawn last so that it sits on top of any handle that overlaps it.
                DrawHandleRect(p, Color.Yellow, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.Point);
            }
        }

        /// <summary>
        /// Works like DrawBezierHandles, but maps each point to screen space through ToScreenPos
        /// with origin, and passes the cursor to the handle drawing.
        /// </summary>
        private void DrawBezierHandlesUi(TileInstance tile, Vector2 drawOffset, Vector2 origin, Point mousePos)
        {
            if (_pixel == null || tile.BezierPoints.Count == 0)
            {
                return;
            }

            float rotation = MathHelper.ToRadians(tile.RotationDeg);
            Point baseSize = TileRenderUtils.GetBaseSize(tile, null);
            float scaleX = (float)baseSize.X / Math.Max(1, tile.ShapeWidth);
            float scaleY = (float)baseSize.Y / Math.Max(1, tile.ShapeHeight);
            Vector2 centerLocal = new Vector2(tile.ShapeWidth * 0.5f * scaleX, tile.ShapeHeight * 0.5f * scaleY);
            Vector2 tileTopLeft = new Vector2(tile.X, tile.Y);

            Vector2 Transform(Vector2 local)
            {
                Vector2 scaled = new Vector2(local.X * scaleX, local.Y * scaleY);
                Vector2 rotated = Rotate(scaled - centerLocal, rotation) + centerLocal;
                return tileTopLeft + rotated + drawOffset;
            }

            for (int i = 0; i < tile.BezierPoints.Count; i++)
            {
                var point = tile.BezierPoints[i];
                // The world-space transform is applied before ToScreenPos, so rotation and scale
                // behave exactly as in the world-space overlay.
                Vector2 p = ToScreenPos(Transform(point.Position), origin);
                Vector2 hIn = ToScreenPos(Transform(point.HandleIn), origin);
                Vector2 hOut = ToScreenPos(Transform(point.HandleOut), origin);

                DrawLineScreen(p, hIn, Color.LightBlue);
                DrawLineScreen(p, hOut, Color.LightBlue);
                DrawHandleRectScreen(hIn, Color.CornflowerBlue, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.HandleIn, mousePos);
                DrawHandleRectScreen(hOut, Color.CornflowerBlue, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.HandleOut, mousePos);
                DrawHandleRectScreen(p, Color.Yellow, i == _selectedBezierPointIndex && _bezierHandleMode == BezierHandleMode.Point, mousePos);
            }
        }
    }
}
