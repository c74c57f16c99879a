/*
 * Provides the map editor's Tools menu, the General Settings panel layout and its room-title color
 * picker, hover tracking for two other dropdowns, tool-window close boxes, coordinate conversions,
 * outline drawing and the Flags window's list pane. Rectangle getters recompute layout from shared
 * constants on every call. Draw and click code call the same getters, so hit areas line up with
 * what is drawn. Click and hover handlers change open and hover fields that later draw calls read.
 * Mouse input moves from back-buffer pixels through the virtual-resolution destination rectangle
 * into virtual coordinates, then through the editor origin and zoom into world coordinates.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Gameplay;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// The width is the measured "Tools" label plus PaletteHeaderHeight as padding, with 140 as
        /// the minimum. If measuring fails, the width is exactly 140.
        /// </summary>
        private int GetToolsMenuDropdownButtonWidth()
        {
            Point labelSize;
            return TryMeasureEditorText("Tools", out labelSize) ? Math.Max(140, labelSize.X + PaletteHeaderHeight) : 140;
        }

        private Rectangle GetToolsMenuDropdownListRect()
        {
            int listWidth = GetToolsMenuDropdownListWidth();
            int rowHeight = GetTilesDropdownRowHeight();
            int itemCount = ToolsMenuItems.Length;
            // There is one row per menu item plus 12 pixels of padding, capped at 260. For
            // example, 3 items at 20-pixel rows give 3*20+12 = 72.
            int height = Math.Min(260, rowHeight * itemCount + 12);
            var buttonRect = GetToolsMenuDropdownButtonRect();
            // The list opens 2 pixels below the button and shares its left edge, so it hangs
            // directly under it.
            return new Rectangle(buttonRect.X, buttonRect.Bottom + 2, listWidth, height);
        }

        private int GetToolsMenuDropdownListWidth()
        {
            // Labels that fail to measure add nothing here, so the 140 minimum still applies when
            // none can be measured.
            int max = 0;
            foreach (var (_, label) in ToolsMenuItems)
            {
                if (TryMeasureEditorText(label, out var size))
                    max = Math.Max(max, size.X);
            }
            return Math.Max(140, max + PaletteHeaderHeight);
        }

        private List<(string Key, string Label, Rectangle ItemRect)>
            GetToolsMenuDropdownItemLayout(Rectangle listRect)
        {
            var list = new List<(string Key, string Label, Rectangle ItemRect)>();
            int rowHeight = GetTilesDropdownRowHeight();
            // Rows start 6 pixels below the list top, which is half of the 12 pixels of padding
            // added in GetToolsMenuDropdownListRect.
            int y = listRect.Y + 6;

            foreach (var (key, label) in ToolsMenuItems)
            {
                // Each row is inset 2 pixels on both sides. Rows stack in ToolsMenuItems order, so
                // the drawing and the click hit-testing both see the same row for the same key.
                var rect = new Rectangle(
                    listRect.X + 2,
                    y,
                    listRect.Width - 4,
                    rowHeight);
                list.Add((key, label, rect));
                y += rowHeight;
            }

            return list;
        }

        private void DrawToolsMenuDropdown()
        {
            // _pixel is the texture stretched for every filled rectangle and outline here; until
            // it exists nothing can be drawn, so the whole menu is skipped.
            if (_pixel == null)
                return;

            var buttonRect = GetToolsMenuDropdownButtonRect();
            _spriteBatch.Draw(_pixel, buttonRect, Color.Black * 0.85f);
            DrawRectOutline(buttonRect, Color.White * 0.6f);
            DrawEditorText(
                "Tools",
                new Vector2(buttonRect.X + 6, buttonRect.Y + 6),
                Color.White);

            // The button is drawn every frame; the list is drawn only while the menu is open.
            if (!_toolsMenuDropdownOpen)
                return;

            var listRect = GetToolsMenuDropdownListRect();
            _spriteBatch.Draw(_pixel, listRect, Color.Black * 0.9f);
            DrawRectOutline(listRect, Color.White * 0.6f);

            foreach (var (_, label, itemRect) in GetToolsMenuDropdownItemLayout(listRect))
            {
                DrawEditorText(
                    label,
                    new Vector2(itemRect.X + 4, itemRect.Y + 1),
                    Color.White);
            }
        }

        /// <summary>
        /// Returns true when the click is consumed. The button toggles the menu first. While the
        /// menu is open, any click is consumed: a row closes the menu and runs its action, padding
        /// inside the list does nothing, and a click outside only closes it. False comes back only
        /// when the menu is closed and the button was missed, so callers can pass the click on.
        /// </summary>
        private bool TryHandleToolsMenuDropdownClick(Point pos)
        {
            var buttonRect = GetToolsMenuDropdownButtonRect();

            if (buttonRect.Contains(pos))
            {
                _toolsMenuDropdownOpen = !_toolsMenuDropdownOpen;
                return true;
            }

            if (_toolsMenuDropdownOpen)
            {
                var listRect = GetToolsMenuDropdownListRect();

                if (listRect.Contains(pos))
                {
                    foreach (var (key, _, itemRect) in GetToolsMenuDropdownItemLayout(listRect))
                    {
                        if (!itemRect.Contains(pos))
                            continue;

                        _toolsMenuDropdownOpen = false;

                        // Only the "RoomToPng" key triggers an action here; choosing any other row
                        // just closes the menu.
                        if (key == "RoomToPng")
                            ExportRoomToPng();

                        return true;
                    }

                    // The click landed inside the list but between rows, in the top padding or
                    // below the last row. It is swallowed and the menu stays open.
                    return true;
                }

                // A click outside an open menu closes it and is consumed, so it does not also act
                // on the editor underneath.
                _toolsMenuDropdownOpen = false;
                return true;
            }

            return false;
        }

        private Rectangle GetGeneralSettingsPanelRect()
        {
            var width = 240;
            int x, y;
            // A stored position is used only when both coordinates are non-negative; otherwise the
            // panel docks 8 pixels from the right edge at y 70. For example, with VirtualWidth
            // 1280 and width 240, x = 1280-240-8 = 1032.
            if (_generalSettingsPanelX >= 0 && _generalSettingsPanelY >= 0)
            {
                x = _generalSettingsPanelX;
                y = _generalSettingsPanelY;
            }
            else
            {
                x = _vr.VirtualWidth - width - 8;
                y = 70;
            }
            return new Rectangle(x, y, width, GeneralSettingsPanelHeight);
        }

        private static Rectangle GetGeneralSettingsCloudPrevRect(Rectangle panelRect)
        {
            // The previous-cloud arrow sits on the first row, PaletteHeaderHeight+8 below the
            // panel top. Its left edge is a fixed 40 pixels from the panel's right edge, and it is
            // square with side OutlinerScrollThumbMinHeight.
            int y = panelRect.Y + PaletteHeaderHeight + 8;
            int size = OutlinerScrollThumbMinHeight;
            return new Rectangle(panelRect.Right - 32 - 8, y, size, size);
        }

        private static Rectangle GetGeneralSettingsCloudNextRect(Rectangle panelRect)
        {
            // The next-cloud arrow shares the previous arrow's row and size but sits 4 pixels in
            // from the panel's right edge.
            int y = panelRect.Y + PaletteHeaderHeight + 8;
            int size = OutlinerScrollThumbMinHeight;
            return new Rectangle(panelRect.Right - size - 4, y, size, size);
        }

        private static Rectangle GetGeneralSettingsMapWidthRect(Rectangle panelRect)
        {
            // The numeric fields form one column at x+100, with map width first at
            // PaletteHeaderHeight+30. Map height, start room, start X, start Y and the fade field
            // follow at 20-pixel steps in that order.
            int innerX = panelRect.X + 100;
            int innerY = panelRect.Y + PaletteHeaderHeight + 30;
            int w = 60;
            int h = OutlinerScrollThumbMinHeight;
            return new Rectangle(innerX, innerY, w, h);
        }

        private static Rectangle GetGeneralSettingsMapHeightRect(Rectangle panelRect)
        {
            int innerX = panelRect.X + 100;
            int innerY = panelRect.Y + PaletteHeaderHeight + 50;
            int w = 60;
            int h = OutlinerScrollThumbMinHeight;
            return new Rectangle(innerX, innerY, w, h);
        }

        private static Rectangle GetGeneralSettingsStartRoomIdRect(Rectangle panelRect)
        {
            int innerX = panelRect.X + 100;
            int innerY = panelRect.Y + PaletteHeaderHeight + 70;
            int w = 60;
            int h = OutlinerScrollThumbMinHeight;
            return new Rectangle(innerX, innerY, w, h);
        }

        private static Rectangle GetGeneralSettingsStartXRect(Rectangle panelRect)
        {
            int innerX = panelRect.X + 100;
            int innerY = panelRect.Y + PaletteHeaderHeight + 90;
            int w = 60;
            int h = OutlinerScrollThumbMinHeight;
            return new Rectangle(innerX, innerY, w, h);
        }

        private static Rectangle GetGeneralSettingsStartYRect(Rectangle panelRect)
        {
            int innerX = panelRect.X + 100;
            int innerY = panelRect.Y + PaletteHeaderHeight + 110;
            int w = 60;
            int h = OutlinerScrollThumbMinHeight;
            return new Rectangle(innerX, innerY, w, h);
        }

         private static Rectangle GetGeneralSettingsScreenChangeFadeRect(Rectangle panelRect)
        {
            int innerX = panelRect.X + 100;
            int innerY = panelRect.Y + PaletteHeaderHeight + 130;
            // The fade field is the only one in the column that is 48 wide instead of 60.
            int w = 48;
            int h = OutlinerScrollThumbMinHeight;
            return new Rectangle(innerX, innerY, w, h);
        }

        /// <summary>Checkbox rectangles for General Settings.</summary>
        private static Rectangle GetGeneralSettingsCheckboxRect(Rectangle panelRect, int index)
        {
            // Checkboxes begin 168 pixels below the header, which is below the numeric column.
            // Index 0 is the top box, and each later index moves down by
            // OutlinerScrollThumbMinHeight.
            int checkboxStartY = panelRect.Y + PaletteHeaderHeight + 168;
            
            int y = checkboxStartY + index * OutlinerScrollThumbMinHeight;
            
            return new Rectangle(panelRect.X + 8, y, OutlinerIndent, OutlinerIndent);
        }

        private static Rectangle GetGeneralSettingsRoomTitleColorSwatchRect(Rectangle panelRect)
        {
            // The swatch row is offset a further 96+2 pixels past the start of the checkboxes, so
            // the swatch sits below the checkbox rows.
            int y = panelRect.Y + PaletteHeaderHeight + 168 + 96 + 2;
            return new Rectangle(panelRect.X + 110, y, OutlinerFooterHeight, OutlinerScrollThumbMinHeight);
        }

        private Rectangle GetGeneralSettingsRoomTitleColorPickerRect()
        {
            var panelRect = GetGeneralSettingsPanelRect();
            int x = panelRect.X;
            // The picker opens 4 pixels below the panel's bottom edge, left-aligned with the
            // panel, with a fixed height of 100.
            int y = panelRect.Bottom + 4;
            int w = OutlinerMinHeight;
            int h = 100;
            return new Rectangle(x, y, w, h);
        }

        private void DrawGeneralSettingsRoomTitleColorPicker()
        {
            if (_pixel == null)
                return;

            var rect = GetGeneralSettingsRoomTitleColorPickerRect();
            _spriteBatch.Draw(_pixel, rect, Color.Black * 0.95f);
            DrawRectOutline(rect, Color.White * 0.9f);

            // The preview parses the hex text being edited and falls back to the saved room title
            // color. Partial or invalid input therefore shows the last saved color until the text
            // becomes parseable.
            var current = ParseEditorColorString(_generalSettingsRoomTitleColorHexText, GetEditorRoomTitleColor());
            int x = rect.X + 8;
            int y = rect.Y + 6;
            const int sliderW = 18;
            int h = OutlinerIndent;
            // Rows advance 18 pixels each: the title, then the swatch with the hex field, then the
            // R, G and B rows.
            const int lineH = 18;

            DrawEditorText("Room title color", new Vector2(x, y), Color.White);
            y += lineH;
            var swatch = new Rectangle(x, y, PaletteScrollStep, OutlinerScrollThumbMinHeight);
            _spriteBatch.Draw(_pixel, swatch, current);
            DrawRectOutline(swatch, Color.White * 0.6f);
            var hexRect = new Rectangle(x + 30, y, 80, OutlinerScrollThumbMinHeight);
            _spriteBatch.Draw(_pixel, hexRect, Color.DarkGray);
            // A yellow outline marks the hex field while it is being edited; otherwise it has the
            // usual dim white border.
            DrawRectOutline(hexRect, _generalSettingsRoomTitleColorHexEditing ? Color.Yellow * 0.85f : Color.White * 0.6f);
            DrawEditorText(_generalSettingsRoomTitleColorHexText, new Vector2(hexRect.X + 2, hexRect.Y + 2), Color.White);
            y += lineH;
            DrawEditorText($"R:{current.R}", new Vector2(x, y), Color.White);
            // These button rectangles exist only in this method. Anything that hit-tests them has
            // to use the same x+28 and x+48 offsets and the y-2 per row.
            DrawSmallButton(new Rectangle(x + 28, y - 2, sliderW, h), "-");
            DrawSmallButton(new Rectangle(x + 48, y - 2, sliderW, h), "+");
            y += lineH;
            DrawEditorText($"G:{current.G}", new Vector2(x, y), Color.White);
            DrawSmallButton(new Rectangle(x + 28, y - 2, sliderW, h), "-");
            DrawSmallButton(new Rectangle(x + 48, y - 2, sliderW, h), "+");
            y += lineH;
            DrawEditorText($"B:{current.B}", new Vector2(x, y), Color.White);
            DrawSmallButton(new Rectangle(x + 28, y - 2, sliderW, h), "-");
            DrawSmallButton(new Rectangle(x + 48, y - 2, sliderW, h), "+");
        }

        private void DrawCheckbox(Rectangle rect, bool isChecked)
        {
            if (_pixel == null)
                return;
            // Background
            Color bgColor = isChecked ? Color.White * 0.6f : Color.White * LoadingBarRampToFullDuration;
            // A checked box gets a lighter background and a black square inset 3 pixels on every
            // side.
            _spriteBatch.Draw(_pixel, rect, bgColor);
            // Border
            DrawRectOutline(rect, Color.White * 0.8f);
            // Checkmark
            if (isChecked)
            {
                int innerPad = 3;
                var checkRect = new Rectangle(
                    rect.X + innerPad,
                    rect.Y + innerPad,
                    rect.Width - (innerPad * 2),
                    rect.Height - (innerPad * 2));
                _spriteBatch.Draw(_pixel, checkRect, Color.Black);
            }
        }

        private Color GetEditorRoomTitleColor()
        {
            // The stored setting goes through the same parser as the picker's text, with light
            // blue (173,216,230) used when it is empty or unrecognized.
            return ParseEditorColorString(_editorData.RoomTitleColor, new Color(173, 216, 230));
        }

private static Color ParseEditorColorString(string value, Color fallback)
        {
            // A null, empty or whitespace-only value returns the fallback at once, before any
            // trimming.
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            string s = value.Trim().ToLowerInvariant();
            if (s.StartsWith("#"))
                s = s.Substring(1);
            // This branch accepts exactly six hex digits after trimming, lowercasing and removing
            // one leading '#'. For example, " #FF8000 " becomes (255,128,0). Three- or eight-digit
            // forms fall through to the name lookup and so return the fallback. The result is
            // always opaque.
            if (s.Length == 6 &&
                int.TryParse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out int rr) &&
                int.TryParse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out int gg) &&
                int.TryParse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out int bb))
                return new Color(rr, gg, bb);

            // Only these seven names are recognized. Any other text, including unparseable hex,
            // returns the fallback.
            return s switch
            {
                "white" => Color.White,
                "black" => Color.Black,
                "yellow" => Color.Yellow,
                "lightblue" => new Color(173, 216, 230),
                "red" => Color.Red,
                "green" => Color.Green,
                "gray" => Color.Gray,
                _ => fallback
            };
        }

        private static string EditorColorToHexString(Color color)
        {
            // This is the inverse of the hex branch in ParseEditorColorString: six uppercase
            // digits with no '#', and alpha dropped. For example, (255,128,0) gives "FF8000",
            // which parses back to the same color.
            return $"{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private void UpdateToolsDropdownHover(Point pos)
        {
            // The hover is cleared first so that closing the list or moving off it removes the
            // highlight. The first row containing the point wins.
            _toolsDropdownHoverWindow = null;
            if (!_toolsDropdownOpen)
                return;
            var listRect = GetToolsDropdownListRect();
            if (!listRect.Contains(pos))
                return;
            foreach (var (windowKind, itemRect) in GetToolsDropdownItemLayout(listRect))
            {
                if (itemRect.Contains(pos))
                {
                    _toolsDropdownHoverWindow = windowKind;
                    return;
                }
            }
        }

        private void UpdateSpecialDropdownHover(Point pos)
        {
            // Works the same way as the Tools hover above, but for the special-tools dropdown:
            // cleared first, then set to the first row under the cursor.
            _specialDropdownHoverTool = null;
            if (!_specialDropdownOpen)
                return;
            var listRect = GetSpecialDropdownListRect();
            if (!listRect.Contains(pos))
                return;
            foreach (var (kind, _, itemRect) in GetSpecialDropdownItemLayout(listRect))
            {
                if (itemRect.Contains(pos))
                {
                    _specialDropdownHoverTool = kind;
                    return;
                }
            }
        }

        private void DrawToolWindowCloseButton(EditorWindowKind windowKind)
        {
            if (_pixel == null)
                return;
            var closeRect = GetToolWindowCloseRect(windowKind);
            // A zero-size close rectangle means the window has no bounds yet, so no button is
            // drawn.
            if (closeRect.Width == 0 || closeRect.Height == 0)
                return;
            DrawPaletteCloseButton(closeRect);
        }

        private Rectangle GetToolWindowCloseRect(EditorWindowKind windowKind)
        {
            // Bounds stay empty when the editor object for that kind is null, or when the kind is
            // not listed below. The empty bounds make the method return Rectangle.Empty.
            var bounds = Rectangle.Empty;
            switch (windowKind)
            {
                case EditorWindowKind.AnimatedEntityEditor:
                    if (_animatedEntityEditor != null) bounds = _animatedEntityEditor.Bounds;
                    break;
                case EditorWindowKind.TriggerEditor:
                    if (_triggerEditor != null) bounds = _triggerEditor.Bounds;
                    break;
                case EditorWindowKind.WeatherEditor:
                    if (_weatherEditor != null) bounds = _weatherEditor.Bounds;
                    break;
                case EditorWindowKind.CharacterEditor:
                    if (_characterEditor != null) bounds = _characterEditor.Bounds;
                    break;
                case EditorWindowKind.DialogueEditor:
                    if (_dialogueEditor != null) bounds = _dialogueEditor.Bounds;
                    break;
                case EditorWindowKind.PresenterEditor:
                    if (_presenterEditor != null) bounds = _presenterEditor.Bounds;
                    break;
                case EditorWindowKind.GeneralSettings:
                    // General Settings and Flags have no editor object, so their bounds come from
                    // the panel layout and the stored window rectangle.
                    bounds = GetGeneralSettingsPanelRect();
                    break;
                case EditorWindowKind.PlaylistEditor:
                    if (_videoPlaylistEditor != null) bounds = _videoPlaylistEditor.Bounds;
                    break;
                case EditorWindowKind.Flags:
                    bounds = _flagsWindowBounds;
                    break;
            }

            if (bounds.Width == 0 || bounds.Height == 0)
                return Rectangle.Empty;
            // The close box is 12x12, inset 4 pixels from the window's top-right corner. For
            // example, bounds with Right 500 and Y 100 give (484,104,12,12).
            return new Rectangle(bounds.Right - 12 - 4, bounds.Y + 4, 12, 12);
        }

        private List<SpriteDefinition> GetSpriteCycleList()
        {
            // When the selected sprite comes from the "items" source and that group has sprites,
            // cycling stays inside items. Otherwise it runs over the full sprite list.
            if (_editorSelectedSprite != null &&
                _editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase) &&
                _editorSpritesBySource.TryGetValue("items", out var itemSprites) &&
                itemSprites.Count > 0)
            {
                return itemSprites;
            }
            return _editorSprites;
        }

        private Point GetVirtualDeltaFromScreenDelta(Point screenDelta)
        {
            var pp = GraphicsDevice.PresentationParameters;
            var destRect = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight, integerScale: false);
            // The scale is virtual size divided by displayed size. For example, a 320-wide virtual
            // view shown 1280 pixels wide gives 0.25, so a 40-pixel drag becomes 10. A zero-size
            // destination falls back to a scale of 1.
            float scaleX = destRect.Width > 0 ? (float)_vr.VirtualWidth / destRect.Width : 1f;
            float scaleY = destRect.Height > 0 ? (float)_vr.VirtualHeight / destRect.Height : 1f;
            // The cast truncates toward zero, so a delta smaller than one virtual unit becomes 0.
            return new Point((int)(screenDelta.X * scaleX), (int)(screenDelta.Y * scaleY));
        }

        private bool TryGetMouseVirtualPosition(MouseState mouse, out Point pos)
        {
            pos = Point.Zero;
            var pp = GraphicsDevice.PresentationParameters;
            var destRect = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight, integerScale: false);
            // Returns false when the cursor is outside the scaled game image, for example on
            // letterbox bars, so those positions never map to virtual coordinates.
            if (!destRect.Contains(mouse.X, mouse.Y))
                return false;

            // The mapping is linear from the destination rectangle to the virtual size. For
            // example, mouse X 740 with destination X 100, width 1280 and virtual width 320 gives
            // (640/1280)*320 = 160.
            float vx = (mouse.X - destRect.X) / (float)destRect.Width * _vr.VirtualWidth;
            float vy = (mouse.Y - destRect.Y) / (float)destRect.Height * _vr.VirtualHeight;
            pos = new Point((int)vx, (int)vy);
            return true;
        }

        private bool TryGetMouseVirtualPositionUnclamped(MouseState mouse, out Point pos)
        {
            pos = Point.Zero;
            var pp = GraphicsDevice.PresentationParameters;
            var destRect = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight, integerScale: false);

            // Same mapping as TryGetMouseVirtualPosition but without the containment test, so it
            // always succeeds. Drags can keep tracking after the cursor leaves the game image.
            float vx = (mouse.X - destRect.X) / (float)destRect.Width * _vr.VirtualWidth;
            float vy = (mouse.Y - destRect.Y) / (float)destRect.Height * _vr.VirtualHeight;

            // Clamp only to a large bounded range to avoid huge values during fast drags.
            int max = 500;
            // Results are limited to 500 virtual units beyond each edge. For example, with
            // VirtualWidth 320, X stays within -500..820.
            vx = Math.Clamp(vx, -max, _vr.VirtualWidth + max);
            vy = Math.Clamp(vy, -max, _vr.VirtualHeight + max);
            pos = new Point((int)vx, (int)vy);
            return true;
        }

        private Vector2 ToScreenPos(Vector2 editorPos, Vector2 origin)
        {
            // Editor coordinates are scaled by the zoom, then shifted by the screen origin.
            // TryGetMouseWorldPosition undoes this step.
            return new Vector2(
                editorPos.X * _editorZoom + origin.X,
                editorPos.Y * _editorZoom + origin.Y);
        }

        private Rectangle ToScreenRect(Rectangle editorRect, Vector2 origin)
        {
            float x = editorRect.X * _editorZoom + origin.X;
            float y = editorRect.Y * _editorZoom + origin.Y;
            float w = editorRect.Width * _editorZoom;
            float h = editorRect.Height * _editorZoom;
            // Position and size are rounded separately, and the size is kept at least 1 pixel. For
            // example, a 3-wide rectangle at zoom 0.25 is 0.75 wide and still draws 1 pixel wide.
            int left = (int)MathF.Round(x);
            int top = (int)MathF.Round(y);
            int width = Math.Max(1, (int)MathF.Round(w));
            int height = Math.Max(1, (int)MathF.Round(h));
            return new Rectangle(left, top, width, height);
        }

        private bool TryGetMouseWorldPosition(MouseState mouse, Selvador.World.Room room, out Vector2 pos)
        {
            pos = Vector2.Zero;
            // The bounded mapping is used, so clicks on the letterbox bars never produce a world
            // position.
            if (!TryGetMouseVirtualPosition(mouse, out var vpos))
                return false;

            var origin = GetEditorRoomOrigin(room, _editorZoom);
            // This inverts ToScreenPos, then adds the GameplayRect offset. For example, virtual X
            // 260 with origin X 100 at zoom 2 and GameplayRect.X 16 gives (160/2)+16 = 96.
            float worldX = (vpos.X - origin.X) / _editorZoom + GameplayRect.X;
            float worldY = (vpos.Y - origin.Y) / _editorZoom + GameplayRect.Y;
            pos = new Vector2(worldX, worldY);
            return true;
        }

        private static int DistanceSquared(Point a, Point b)
        {
            int dx = a.X - b.X;
            int dy = a.Y - b.Y;
            // Squared distance is enough for comparing which point is nearer and avoids a square
            // root.
            return dx * dx + dy * dy;
        }

        private bool IsSameSelectionStack(List<TileInstance> hits)
        {
            // Stacks match only when they have the same length and the same instances in the same
            // order. Equal-looking copies or a reordered list count as different.
            if (_selectionStack.Count != hits.Count)
                return false;

            for (int i = 0; i < hits.Count; i++)
            {
                if (!ReferenceEquals(_selectionStack[i], hits[i]))
                    return false;
            }

            return true;
        }

        private bool IsKeyJustPressed(Keys key, KeyboardState current)
        {
            // Detects the first frame a key is down by comparing with _prevEditorKeyboard. This
            // depends on that field holding the previous frame's editor keyboard state.
            return current.IsKeyDown(key) && _prevEditorKeyboard.IsKeyDown(key) == false;
        }
       
  
        private void DrawRectOutline(Vector2 origin, int width, int height, Color color)
        {
            if (_pixel == null)
                return;

            var rect = new Rectangle((int)origin.X, (int)origin.Y, width, height);
            DrawRectOutline(rect, color);
        }

        private void DrawRectOutline(Rectangle rect, Color color)
        {
            DrawRectOutline(rect, color, 1);
        }

        private void DrawRectOutline(Rectangle rect, Color color, int thickness)
        {
            if (_pixel == null)
                return;

            // The four strips lie inside the rectangle, so a thick outline grows inward and never
            // goes past the bounds. A thickness below 1 is treated as 1.
            var t = Math.Max(1, thickness);
            _spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, t), color);
            _spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - t, rect.Width, t), color);
            _spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, t, rect.Height), color);
            _spriteBatch.Draw(_pixel, new Rectangle(rect.Right - t, rect.Y, t, rect.Height), color);
        }

        private int GetWorldLineThickness()
        {
            // Keep world-space outlines visible at low zoom.
            if (_editorZoom >= 1f)
                return 1;
            // The line grows as the zoom drops so it stays visible after scaling. For example,
            // zoom 0.4 gives ceil(2.5) = 3, and zoom 0.25 gives 4.
            return Math.Max(1, (int)MathF.Ceiling(1f / _editorZoom));
        }

        private void DrawWorldRectOutline(Vector2 origin, int width, int height, Color color)
        {
            var rect = new Rectangle((int)origin.X, (int)origin.Y, width, height);
            DrawWorldRectOutline(rect, color);
        }

        private void DrawWorldRectOutline(Rectangle rect, Color color)
        {
            DrawRectOutline(rect, color, GetWorldLineThickness());
        }

        private void DrawFlagsWindow()
        {
            if (_pixel == null)
                return;

            // The layout is computed once and passed to both panes, so the frame, header, splitter
            // and panes share one set of rectangles.
            var layout = GetFlagsWindowLayout();

            _spriteBatch.Draw(_pixel, layout.WindowRect, Color.Black * 0.9f);
            DrawRectOutline(layout.WindowRect, Color.White * 0.6f);

            _spriteBatch.Draw(_pixel, layout.HeaderRect, Color.Black * 0.8f);
            DrawRectOutline(layout.HeaderRect, Color.White * 0.6f);
            DrawEditorText("Flags", new Vector2(layout.HeaderRect.X + 4, layout.HeaderRect.Y + 4), Color.White);

            _spriteBatch.Draw(_pixel, layout.SplitterRect, Color.White * 0.3f);

                DrawFlagsListPane(layout);
                DrawFocusedFlagsPane(layout);
        }

        private void DrawFlagsListPane(FlagsWindowLayout layout)
        {
            if (_pixel == null || _flags == null)
                return;

            // List header
            _spriteBatch.Draw(_pixel, layout.LeftHeaderRect, Color.DarkGray * 0.7f);
            // The list header is filled dark gray behind its caption and, unlike the list area
            // below, is drawn without an outline.
            DrawEditorText("All Flags", new Vector2(layout.LeftHeaderRect.X + 4, layout.LeftHeaderRect.Y + 4), Color.White);

            // List area
            _spriteBatch.Draw(_pixel, layout.LeftListRect, Color.Black * 0.5f);
            DrawRectOutline(layout.LeftListRect, Color.White * 0.4f);

            var allFlags = GetAllFlagsForDisplay();
            // Rows are clipped to the list interior, 1 pixel inside the outline. The previous
            // scissor rectangle is saved so it can be restored after the loop.
            var savedScissor = GraphicsDevice.ScissorRectangle;
            GraphicsDevice.ScissorRectangle = new Rectangle(
                layout.LeftListRect.X + 1,
                layout.LeftListRect.Y + 1,
                layout.LeftListRect.Width - 2,
                layout.LeftListRect.Height - 2);

            // The first row starts 4 pixels below the list top and moves up by the scroll offset.
            // Each later row steps by PaletteHeaderHeight.
            int y = layout.LeftListRect.Y + 4 - _flagsWindowScrollLeft;
            foreach (var kvp in allFlags)
            {
                // Keys of focused flags are drawn in orange and all others in white. The value
                // gets its own color from GetFlagValueColor.
                var itemRect = new Rectangle(layout.LeftListRect.X + 4, y, layout.LeftListRect.Width - 8, 18);
                
                // Highlight focused flags
                var bgColor = _focusedFlags.Contains(kvp.Key) ? Color.Orange : Color.White;
                var valueColor = GetFlagValueColor(kvp.Value);

                DrawEditorText(kvp.Key + ": ", new Vector2(itemRect.X, itemRect.Y), bgColor);
                // The value is placed right after the measured "key: " prefix. If measuring fails,
                // only the key is drawn for that row.
                if (TryMeasureEditorText(kvp.Key + ": ", out var prefixSize))
                    DrawEditorText(kvp.Value, new Vector2(itemRect.X + prefixSize.X, itemRect.Y), valueColor);

                y += PaletteHeaderHeight;
            }

            // The scissor is restored before the scrollbar is drawn so the bar, which gets the
            // total flag count, is not clipped by the list interior.
            GraphicsDevice.ScissorRectangle = savedScissor;
            DrawFlagsListScrollbar(layout, allFlags.Count);
        }
    }
}
