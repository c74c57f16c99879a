/*
 * Builds and hit-tests the editor's overlay controls: the Tools button and its list, the general
 * settings panel with its title colour picker and checkboxes, and tool window close buttons, and
 * maps mouse positions between window pixels, the letterboxed virtual canvas and zoomed room
 * coordinates. Layout helpers compute rectangles from panel or button positions on every call, so
 * drawing and click handling always agree without storing the layout. Open and hover state lives
 * in fields such as _toolsMenuDropdownOpen, which click and hover handlers set and draw methods
 * read. Outline drawing fills four edge strips with _pixel, and the world variant thickens lines
 * as zoom drops. The flags window draws a header, a splitter and two panes, and the left pane's
 * rows are clipped and shifted by a scroll offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Audio;
using Selvador.Core;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.Video;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// The button is at least 140 wide and grows to the measured "Tools" width plus 20 pixels of
    /// padding; if measuring fails the 140 minimum is used.
    /// </summary>
    private int GetToolsMenuDropdownButtonWidth()
    {
        if (TryMeasureEditorText("Tools", out var sz))
            return Math.Max(140, sz.X + 20);
        return 140;
    }

    private Rectangle GetToolsMenuDropdownListRect()
    {
        int listWidth = GetToolsMenuDropdownListWidth();
        int rowH = GetTilesDropdownRowHeight();
        int n = ToolsMenuItems.Length;
        // Height is one row per item plus 12 pixels of padding, capped at 260; for example a
        // 20-pixel row and one item give 32.
        int listHeight = Math.Min(260, rowH * n + 12);
        // The list hangs 2 pixels below the button and shares its left edge.
        var btn = GetToolsMenuDropdownButtonRect();
        return new Rectangle(btn.X, btn.Bottom + 2, listWidth, listHeight);
    }

    private int GetToolsMenuDropdownListWidth()
    {
        // Starts at zero so a list whose labels cannot be measured falls back to the 140 minimum.
        int w = 0;
        foreach (var (_, label) in ToolsMenuItems)
        {
            if (TryMeasureEditorText(label, out var sz))
                w = Math.Max(w, sz.X);
        }

        return Math.Max(140, w + 20);
    }

    private List<(string Id, string Label, Rectangle Rect)> GetToolsMenuDropdownItemLayout(Rectangle listRect)
    {
        var list = new List<(string Id, string Label, Rectangle Rect)>();
        int rowH = GetTilesDropdownRowHeight();
        // Rows start 6 pixels into the list and are inset 2 pixels on each side, stacking one row
        // height apart in ToolsMenuItems order, the same order the click handler walks.
        int y = listRect.Y + 6;
        foreach (var (id, label) in ToolsMenuItems)
        {
            var r = new Rectangle(listRect.X + 2, y, listRect.Width - 4, rowH);
            list.Add((id, label, r));
            y += rowH;
        }

        return list;
    }

    private void DrawToolsMenuDropdown()
    {
        // Without the 1x1 pixel texture nothing can be filled, so the whole menu is skipped.
        if (_pixel == null)
            return;
        var buttonRect = GetToolsMenuDropdownButtonRect();
        _spriteBatch!.Draw(_pixel, buttonRect, Color.Black * 0.85f);
        DrawRectOutline(buttonRect, Color.White * 0.6f);
        DrawEditorText("Tools", new Vector2(buttonRect.X + 6, buttonRect.Y + 6), Color.White);
        // The button is always drawn, and the list appears only while the open flag is set by the
        // click handler.
        if (!_toolsMenuDropdownOpen)
            return;
        var listRect = GetToolsMenuDropdownListRect();
        _spriteBatch.Draw(_pixel, listRect, Color.Black * 0.9f);
        DrawRectOutline(listRect, Color.White * 0.6f);
        var layout = GetToolsMenuDropdownItemLayout(listRect);
        foreach (var (_, label, rect) in layout)
            DrawEditorText(label, new Vector2(rect.X + 4, rect.Y + 1), Color.White);
    }

    /// <summary>
    /// Returns true whenever the click belongs to this menu, so the caller must not pass the same
    /// click on to other controls.
    /// </summary>
    private bool TryHandleToolsMenuDropdownClick(Point pos)
    {
        var buttonRect = GetToolsMenuDropdownButtonRect();
        // A click on the button toggles the list open or closed.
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
                var layout = GetToolsMenuDropdownItemLayout(listRect);
                foreach (var (id, _, rect) in layout)
                {
                    if (rect.Contains(pos))
                    {
                        // The list closes before the action runs, and only the "RoomToPng" id
                        // triggers an action; other ids just close the menu.
                        _toolsMenuDropdownOpen = false;
                        if (id == "RoomToPng")
                            ExportRoomToPng();
                        return true;
                    }
                }

                // A click on list padding between or around rows is consumed but leaves the menu
                // open.
                return true;
            }

            // A click anywhere outside while open closes the list and is still consumed, so it
            // does not also act on what lies beneath.
            _toolsMenuDropdownOpen = false;
            return true;
        }

        return false;
    }

    private Rectangle GetGeneralSettingsPanelRect()
    {
        int x, y;
        // A negative stored coordinate means no saved position, so the panel docks to the right
        // edge with an 8-pixel margin at y 70; with a virtual width of 640 that gives x = 392.
        if (_generalSettingsPanelX >= 0 && _generalSettingsPanelY >= 0)
        {
            x = _generalSettingsPanelX;
            y = _generalSettingsPanelY;
        }
        else
        {
            x = _vr.VirtualWidth - GeneralSettingsPanelWidth - 8;
            y = 70;
        }
        return new Rectangle(x, y, GeneralSettingsPanelWidth, GeneralSettingsPanelHeight);
    }

    private static Rectangle GetGeneralSettingsCloudPrevRect(Rectangle panelRect)
    {
        // Both cloud arrow buttons sit on the first row, 28 pixels below the panel top, as squares
        // of the shared height constant at the panel's right edge.
        int y = panelRect.Y + 20 + 8;
        return new Rectangle(panelRect.Right - 32 - 8, y, OutlinerScrollThumbMinHeight, OutlinerScrollThumbMinHeight);
    }

    private static Rectangle GetGeneralSettingsCloudNextRect(Rectangle panelRect)
    {
        int y = panelRect.Y + 20 + 8;
        return new Rectangle(panelRect.Right - OutlinerScrollThumbMinHeight - 4, y, OutlinerScrollThumbMinHeight, OutlinerScrollThumbMinHeight);
    }

    private static Rectangle GetGeneralSettingsMapWidthRect(Rectangle panelRect)
    {
        int x = panelRect.X + 100;
        // The numeric fields share the left offset of 100 and step down 20 pixels per row from 50
        // to 130 below the panel top; the fade field is narrower at 48.
        int y = panelRect.Y + 20 + 30;
        int w = 60;
        int h = OutlinerScrollThumbMinHeight;
        return new Rectangle(x, y, w, h);
    }

    private static Rectangle GetGeneralSettingsMapHeightRect(Rectangle panelRect)
    {
        int x = panelRect.X + 100;
        int y = panelRect.Y + 20 + 50;
        int w = 60;
        int h = OutlinerScrollThumbMinHeight;
        return new Rectangle(x, y, w, h);
    }

    private static Rectangle GetGeneralSettingsStartRoomIdRect(Rectangle panelRect)
    {
        int x = panelRect.X + 100;
        int y = panelRect.Y + 20 + 70;
        int w = 60;
        int h = OutlinerScrollThumbMinHeight;
        return new Rectangle(x, y, w, h);
    }

    private static Rectangle GetGeneralSettingsStartXRect(Rectangle panelRect)
    {
        int x = panelRect.X + 100;
        int y = panelRect.Y + 20 + 90;
        int w = 60;
        int h = OutlinerScrollThumbMinHeight;
        return new Rectangle(x, y, w, h);
    }

    private static Rectangle GetGeneralSettingsStartYRect(Rectangle panelRect)
    {
        int x = panelRect.X + 100;
        int y = panelRect.Y + 20 + 110;
        int w = 60;
        int h = OutlinerScrollThumbMinHeight;
        return new Rectangle(x, y, w, h);
    }

    private static Rectangle GetGeneralSettingsScreenChangeFadeRect(Rectangle panelRect)
    {
        int x = panelRect.X + 100;
        int y = panelRect.Y + 20 + 130;
        int w = 48;
        int h = OutlinerScrollThumbMinHeight;
        return new Rectangle(x, y, w, h);
    }

    private static Rectangle GetGeneralSettingsCheckboxRect(Rectangle panelRect, int index)
    {
        // Checkboxes stack from 188 pixels below the panel top, one per index, each spaced by the
        // same constant used for the field height.
        int y = panelRect.Y + 20 + 168 + index * OutlinerScrollThumbMinHeight;
        return new Rectangle(panelRect.X + 8, y, OutlinerIndent, OutlinerIndent);
    }

    private static Rectangle GetGeneralSettingsRoomTitleColorSwatchRect(Rectangle panelRect)
    {
        // The swatch sits 96 pixels below the first checkbox row plus 2, which leaves room for the
        // checkbox rows above it.
        int y = panelRect.Y + 20 + 168 + 96 + 2;
        return new Rectangle(panelRect.X + 110, y, OutlinerFooterHeight, OutlinerScrollThumbMinHeight);
    }

    private Rectangle GetGeneralSettingsRoomTitleColorPickerRect()
    {
        var panel = GetGeneralSettingsPanelRect();
        int x = panel.X;
        // The picker opens directly under the panel with a 4-pixel gap, so it follows the panel
        // when the panel moves.
        int y = panel.Bottom + 4;
        int w = OutlinerMinHeight;
        int h = 100;
        return new Rectangle(x, y, w, h);
    }

    private void DrawGeneralSettingsRoomTitleColorPicker()
    {
        if (_pixel == null)
            return;
        var pickerRect = GetGeneralSettingsRoomTitleColorPickerRect();
        _spriteBatch!.Draw(_pixel, pickerRect, Color.Black * 0.95f);
        DrawRectOutline(pickerRect, Color.White * 0.9f);
        // The colour is parsed from the hex text being edited, with the stored room title colour
        // as the fallback, so text that is unfinished or invalid shows the stored colour.
        var current = ParseEditorColorString(_generalSettingsRoomTitleColorHexText, GetEditorRoomTitleColor());
        int x = pickerRect.X + 8;
        int y = pickerRect.Y + 6;
        int swatchSize = 18;
        int btnW = OutlinerIndent;
        int lineH = 18;
        DrawEditorText("Room title color", new Vector2(x, y), Color.White);
        // Each line is 18 pixels tall: title, then swatch and hex field, then one row each for R,
        // G and B.
        y += lineH;
        var swatch = new Rectangle(x, y, PaletteScrollStep, OutlinerScrollThumbMinHeight);
        _spriteBatch.Draw(_pixel, swatch, current);
        DrawRectOutline(swatch, Color.White * 0.6f);
        var hexRect = new Rectangle(x + 30, y, 80, OutlinerScrollThumbMinHeight);
        _spriteBatch.Draw(_pixel, hexRect, Color.DarkGray);
        // The hex field's outline turns yellow while it is being edited.
        DrawRectOutline(hexRect, _generalSettingsRoomTitleColorHexEditing ? Color.Yellow * 0.85f : Color.White * 0.6f);
        DrawEditorText(_generalSettingsRoomTitleColorHexText, new Vector2(hexRect.X + 2, hexRect.Y + 2), Color.White);
        y += lineH;
        DrawEditorText($"R:{current.R}", new Vector2(x, y), Color.White);
        // Each minus and plus button starts 2 pixels above its text row so it lines up with the
        // label.
        DrawSmallButton(new Rectangle(x + 28, y - 2, swatchSize, btnW), "-");
        DrawSmallButton(new Rectangle(x + 48, y - 2, swatchSize, btnW), "+");
        y += lineH;
        DrawEditorText($"G:{current.G}", new Vector2(x, y), Color.White);
        DrawSmallButton(new Rectangle(x + 28, y - 2, swatchSize, btnW), "-");
        DrawSmallButton(new Rectangle(x + 48, y - 2, swatchSize, btnW), "+");
        y += lineH;
        DrawEditorText($"B:{current.B}", new Vector2(x, y), Color.White);
        DrawSmallButton(new Rectangle(x + 28, y - 2, swatchSize, btnW), "-");
        DrawSmallButton(new Rectangle(x + 48, y - 2, swatchSize, btnW), "+");
    }

    private void DrawCheckbox(Rectangle rect, bool isChecked)
    {
        if (_pixel == null)
            return;
        Color bg = isChecked ? Color.White * 0.6f : Color.White * LoadingBarRampToFullDuration;
        _spriteBatch!.Draw(_pixel, rect, bg);
        DrawRectOutline(rect, Color.White * 0.8f);
        // When checked, a black square inset 3 pixels on every side is drawn over the lighter
        // background as the tick.
        if (isChecked)
        {
            int inset = 3;
            var innerRect = new Rectangle(rect.X + inset, rect.Y + inset, rect.Width - inset * 2, rect.Height - inset * 2);
            _spriteBatch.Draw(_pixel, innerRect, Color.Black);
        }
    }

    /// <summary>Room title color from editor data (default light blue).</summary>
    private Color GetEditorRoomTitleColor()
    {
        return ParseEditorColorString(_editorData.RoomTitleColor, new Color(173, 216, 230)); // LightBlue
    }

    private static Color ParseEditorColorString(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        // Input is trimmed and lower-cased before matching, so " #FFaa00 " and "ffaa00" parse the
        // same; the leading '#' is optional.
        var s = value.Trim().ToLowerInvariant();
        if (s.StartsWith("#"))
            s = s[1..];
        // Exactly six hex digits are read as RR GG BB with alpha left opaque, so "#FF8000" gives
        // (255, 128, 0); three-digit or eight-digit forms fall through to the name lookup and then
        // to the fallback.
        if (s.Length == 6 &&
            int.TryParse(s.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r) &&
            int.TryParse(s.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g) &&
            int.TryParse(s.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b))
            return new Color(r, g, b);
        // Only these names are recognised; any other text, including malformed hex, returns the
        // caller's fallback.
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

    /// <summary>
    /// Writes uppercase RRGGBB with no '#' and drops alpha, a form ParseEditorColorString reads
    /// back to the same RGB.
    /// </summary>
    private static string EditorColorToHexString(Color color) =>
        $"{color.R:X2}{color.G:X2}{color.B:X2}";

    private void UpdateToolsDropdownHover(Point pos)
    {
        // Hover is cleared first, so it stays null whenever the list is closed or the pointer is
        // off every row.
        _toolsDropdownHoverWindow = null;
        if (!_toolsDropdownOpen)
            return;
        var listRect = GetToolsDropdownListRect();
        if (listRect.Contains(pos))
        {
            var layout = GetToolsDropdownItemLayout(listRect);
            foreach (var (kind, itemRect) in layout)
            {
                if (itemRect.Contains(pos))
                {
                    _toolsDropdownHoverWindow = kind;
                    return;
                }
            }
        }
    }

    private void UpdateSpecialDropdownHover(Point pos)
    {
        // Reset on every call, as with the tools list, so a stale highlight never survives the
        // pointer leaving the list.
        _specialDropdownHoverTool = null;
        if (!_specialDropdownOpen)
            return;
        var listRect = GetSpecialDropdownListRect();
        if (listRect.Contains(pos))
        {
            var layout = GetSpecialDropdownItemLayout(listRect);
            foreach (var (tool, _, itemRect) in layout)
            {
                if (itemRect.Contains(pos))
                {
                    _specialDropdownHoverTool = tool;
                    return;
                }
            }
        }
    }

    /// <summary>Draws a close (X) button at top-right of the given tool editor/panel window.</summary>
    private void DrawToolWindowCloseButton(EditorWindowKind windowKind)
    {
        if (_pixel == null)
            return;
        var r = GetToolWindowCloseRect(windowKind);
        // A zero-sized rectangle means the window is closed or has no bounds, so nothing is drawn.
        if (r.Width == 0 || r.Height == 0)
            return;
        DrawPaletteCloseButton(r);
    }

    private Rectangle GetToolWindowCloseRect(EditorWindowKind windowKind)
    {
        // Kinds with no case, and editors whose instance is null, leave this empty and so get no
        // close button.
        Rectangle bounds = Rectangle.Empty;
        switch (windowKind)
        {
            case EditorWindowKind.AnimatedEntityEditor:
                if (_animatedEntityEditor != null)
                    bounds = _animatedEntityEditor.Bounds;
                break;
            case EditorWindowKind.TriggerEditor:
                if (_triggerEditor != null)
                    bounds = _triggerEditor.Bounds;
                break;
            case EditorWindowKind.WeatherEditor:
                if (_weatherEditor != null)
                    bounds = _weatherEditor.Bounds;
                break;
            case EditorWindowKind.CharacterEditor:
                if (_characterEditor != null)
                    bounds = _characterEditor.Bounds;
                break;
            case EditorWindowKind.DialogueEditor:
                if (_dialogueEditor != null)
                    bounds = _dialogueEditor.Bounds;
                break;
            case EditorWindowKind.PresenterEditor:
                if (_presenterEditor != null)
                    bounds = _presenterEditor.Bounds;
                break;
            case EditorWindowKind.GeneralSettings:
                bounds = GetGeneralSettingsPanelRect();
                break;
            case EditorWindowKind.PlaylistEditor:
                if (_videoPlaylistEditor != null)
                    bounds = _videoPlaylistEditor.Bounds;
                break;
            case EditorWindowKind.Flags:
                bounds = _flagsWindowBounds;
                break;
        }
        if (bounds.Width == 0 || bounds.Height == 0)
            return Rectangle.Empty;
        // The close box is 12 pixels square, inset 4 from the top-right corner; bounds at X 100, Y
        // 50, width 200 give (284, 54, 12, 12).
        int size = 12;
        return new Rectangle(bounds.Right - size - 4, bounds.Y + 4, size, size);
    }

    /// <summary>List used for cycling sprites: when selected sprite is from items source, use only items; otherwise use main list.</summary>
    private List<SpriteDefinition> GetSpriteCycleList()
    {
        // The items list is used only when the selected sprite's source is "items", ignoring case,
        // and that source has entries; otherwise the full list is returned, and either way the
        // stored list object itself comes back.
        if (_editorSelectedSprite != null &&
            _editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase) &&
            _editorSpritesBySource.TryGetValue("items", out var itemsList) &&
            itemsList.Count > 0)
            return itemsList;
        return _editorSprites;
    }

    private Point GetVirtualDeltaFromScreenDelta(Point screenDelta)
    {
        var pp = GraphicsDevice.PresentationParameters;
        var destRect = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight, false);
        // Only the scale matters for a delta, since the letterbox offset cancels out in a
        // difference; a zero-sized destination falls back to scale 1 to avoid dividing by zero.
        float scaleX = destRect.Width > 0 ? (float)_vr.VirtualWidth / destRect.Width : 1f;
        float scaleY = destRect.Height > 0 ? (float)_vr.VirtualHeight / destRect.Height : 1f;
        // Results are truncated toward zero, so with a 320-wide virtual canvas drawn 960 wide a
        // 10-pixel screen move becomes 3.
        return new Point(
            (int)(screenDelta.X * scaleX),
            (int)(screenDelta.Y * scaleY));
    }

    private bool TryGetMouseVirtualPosition(MouseState mouse, out Point pos)
    {
        pos = Point.Zero;
        var pp = GraphicsDevice.PresentationParameters;
        var destRect = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight, false);
        // Positions in the letterbox bars outside the scaled canvas are rejected, so callers treat
        // them as not over the editor.
        if (!destRect.Contains(mouse.X, mouse.Y))
            return false;
        // Maps the window pixel into the destination rectangle, then scales to virtual size; a
        // mouse at 480 in a 960-wide rectangle starting at 0 gives 160 on a 320-wide canvas.
        float virtualX = (mouse.X - destRect.X) / (float)destRect.Width * _vr.VirtualWidth;
        float virtualY = (mouse.Y - destRect.Y) / (float)destRect.Height * _vr.VirtualHeight;
        pos = new Point((int)virtualX, (int)virtualY);
        return true;
    }

    private bool TryGetMouseVirtualPositionUnclamped(MouseState mouse, out Point pos)
    {
        pos = Point.Zero;
        var pp = GraphicsDevice.PresentationParameters;
        var destRect = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight, false);
        // The same mapping with no containment test, so drags that leave the canvas keep tracking,
        // and this method always returns true.
        float virtualX = (mouse.X - destRect.X) / (float)destRect.Width * _vr.VirtualWidth;
        float virtualY = (mouse.Y - destRect.Y) / (float)destRect.Height * _vr.VirtualHeight;
        const int maxPixelsBeyondEdge = 500;
        // Positions are limited to 500 virtual pixels beyond each edge, so far-off pointer
        // positions cannot produce unbounded coordinates.
        virtualX = Math.Clamp(virtualX, -maxPixelsBeyondEdge, _vr.VirtualWidth + maxPixelsBeyondEdge);
        virtualY = Math.Clamp(virtualY, -maxPixelsBeyondEdge, _vr.VirtualHeight + maxPixelsBeyondEdge);
        pos = new Point((int)virtualX, (int)virtualY);
        return true;
    }

    private Vector2 ToScreenPos(Vector2 editorPos, Vector2 origin)
    {
        return new Vector2(
            editorPos.X * _editorZoom + origin.X,
            editorPos.Y * _editorZoom + origin.Y);
    }

    private Rectangle ToScreenRect(Rectangle editorRect, Vector2 origin)
    {
        // Position and size are scaled separately and rounded, and width and height are held to at
        // least 1, so at zoom 0.25 a 3-wide rectangle still draws 1 pixel wide instead of
        // vanishing.
        float xF = editorRect.X * _editorZoom + origin.X;
        float yF = editorRect.Y * _editorZoom + origin.Y;
        float wF = editorRect.Width * _editorZoom;
        float hF = editorRect.Height * _editorZoom;
        int x = (int)MathF.Round(xF);
        int y = (int)MathF.Round(yF);
        int width = Math.Max(1, (int)MathF.Round(wF));
        int height = Math.Max(1, (int)MathF.Round(hF));
        return new Rectangle(x, y, width, height);
    }

    private bool TryGetMouseWorldPosition(MouseState mouse, Room room, out Vector2 pos)
    {
        pos = Vector2.Zero;
        if (!TryGetMouseVirtualPosition(mouse, out var virtualPos))
            return false;
        var origin = GetEditorRoomOrigin(room, _editorZoom);
        // Reverses the zoom and origin used by ToScreenPos, then shifts by GameplayRect's
        // top-left; a point 40 virtual pixels right of the origin at zoom 2 gives GameplayRect.X +
        // 20.
        float worldX = (virtualPos.X - origin.X) / _editorZoom + GameplayRect.X;
        float worldY = (virtualPos.Y - origin.Y) / _editorZoom + GameplayRect.Y;
        pos = new Vector2(worldX, worldY);
        return true;
    }

    private static int DistanceSquared(Point a, Point b)
    {
        int dx = a.X - b.X;
        int dy = a.Y - b.Y;
        // Squared distance avoids a square root and is enough for comparing which point is nearer.
        return dx * dx + dy * dy;
    }

    private bool IsSameSelectionStack(List<TileInstance> hits)
    {
        // The stacks match only if they hold the very same tile instances in the same order; equal
        // but separate instances count as different.
        if (_selectionStack.Count != hits.Count)
            return false;
        for (int i = 0; i < hits.Count; i++)
        {
            if (!ReferenceEquals(_selectionStack[i], hits[i]))
                return false;
        }

        return true;
    }

    /// <summary>
    /// True only on the frame the key goes down relative to _prevEditorKeyboard, so holding the key
    /// does not repeat the action.
    /// </summary>
    private bool IsKeyJustPressed(Keys key, KeyboardState current) =>
        current.IsKeyDown(key) && !_prevEditorKeyboard.IsKeyDown(key);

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

    /// <summary>Draws a rectangle outline by filling four edge strips with the _pixel texture.</summary>
    private void DrawRectOutline(Rectangle rect, Color color, int thickness)
    {
        if (_pixel == null)
            return;
        // Top and bottom strips span the full width and the side strips span the full height, so
        // the corners are covered twice; thickness is held to at least 1.
        int t = Math.Max(1, thickness);
        _spriteBatch!.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, t), color);
        _spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - t, rect.Width, t), color);
        _spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, t, rect.Height), color);
        _spriteBatch.Draw(_pixel, new Rectangle(rect.Right - t, rect.Y, t, rect.Height), color);
    }

    private int GetWorldLineThickness()
    {
        if (_editorZoom >= 1.0f)
            return 1;
        // Thickness grows as the inverse of zoom, rounded up: zoom 0.3 gives ceil(3.33) = 4, and 4
        // × 0.3 = 1.2, so the line stays at least one pixel wide once scaled by the zoom.
        return Math.Max(1, (int)MathF.Ceiling(1.0f / _editorZoom));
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
        var layout = GetFlagsWindowLayout();
        // Layers are drawn back to front: window background, header, splitter, then both panes on
        // top.
        _spriteBatch!.Draw(_pixel, layout.WindowRect, Color.Black * 0.9f);
        DrawRectOutline(layout.WindowRect, Color.White * 0.6f);
        
        // Header
        _spriteBatch.Draw(_pixel, layout.HeaderRect, Color.Black * 0.8f);
        DrawRectOutline(layout.HeaderRect, Color.White * 0.6f);
        DrawEditorText("Flags", new Vector2(layout.HeaderRect.X + 4, layout.HeaderRect.Y + 4), Color.White);
        
        // Splitter
        _spriteBatch.Draw(_pixel, layout.SplitterRect, Color.White * 0.3f);
        
        // Left pane: all flags
        DrawFlagsListPane(layout);
        
        // Right pane: focused flags
        DrawFocusedFlagsPane(layout);
    }

    private void DrawFlagsListPane(FlagsWindowLayout layout)
    {
        // With no flags store the left pane is left blank, though the window frame is still drawn.
        if (_pixel == null || _flags == null)
            return;
        
        // Pane header
        _spriteBatch!.Draw(_pixel, layout.LeftHeaderRect, Color.DarkGray * 0.7f);
        DrawEditorText("All Flags", new Vector2(layout.LeftHeaderRect.X + 4, layout.LeftHeaderRect.Y + 4), Color.White);
        
        // Pane background
        _spriteBatch.Draw(_pixel, layout.LeftListRect, Color.Black * 0.5f);
        DrawRectOutline(layout.LeftListRect, Color.White * 0.4f);
        
        // Get flags list for display
        var allFlags = GetAllFlagsForDisplay();
        
        // Draw flags (scrollable)
        var oldScissor = GraphicsDevice.ScissorRectangle;
        // The clip is inset 1 pixel so rows scrolled past the edge do not paint over the pane
        // outline; in MonoGame this clips only when the active rasterizer state enables scissor
        // testing.
        GraphicsDevice.ScissorRectangle = new Rectangle(
            layout.LeftListRect.X + 1,
            layout.LeftListRect.Y + 1,
            layout.LeftListRect.Width - 2,
            layout.LeftListRect.Height - 2);
        
        // Rows begin 4 pixels into the pane and are shifted up by the scroll offset, then placed
        // 20 pixels apart at 18 pixels tall, leaving a 2-pixel gap.
        int y = layout.LeftListRect.Y + 4 - _flagsWindowScrollLeft;
        foreach (var flag in allFlags)
        {
            var itemRect = new Rectangle(
                layout.LeftListRect.X + 4,
                y,
                layout.LeftListRect.Width - 8,
                18);
            
            // Highlight if focused
            bool isFocused = _focusedFlags.Contains(flag.Key);
            // Flags held in _focusedFlags get an orange name, and the value colour is chosen per
            // value by GetFlagValueColor.
            var nameColor = isFocused ? Color.Orange : Color.White;
            var valueColor = GetFlagValueColor(flag.Value);
            
            DrawEditorText($"{flag.Key}: ", new Vector2(itemRect.X, itemRect.Y), nameColor);
            
            // Draw value with appropriate color
            if (TryMeasureEditorText($"{flag.Key}: ", out var namePartSize))
                DrawEditorText(flag.Value, new Vector2(itemRect.X + namePartSize.X, itemRect.Y), valueColor);
            
            y += 20;
        }
        
        // The previous clip is restored so the scrollbar and later drawing are not confined to the
        // list area.
        GraphicsDevice.ScissorRectangle = oldScissor;
        
        // Scrollbar
        DrawFlagsListScrollbar(layout, allFlags.Count);
    }
}
