/*
 * Renders the level editor's frame and answers which editor window or control lies under a point.
 * DrawEditor draws in up to four SpriteBatch passes: the room world, scaled by the editor zoom and
 * shifted to the room origin; a screen-space UI layer clipped by a scissor rasterizer; an optional
 * centred file browser dialog; and finally the cursor sprite. DrawEditorWindows paints windows in
 * `_windowZOrder` order, so later entries cover earlier ones. GetTopmostEditorWindowKindAt walks
 * the same list backwards, so the window painted last wins a hit. The visibility rules for drawing
 * and for hit-testing are written out separately in each method: Tile mode for the outliner, tile
 * info and quick palette, and `_visibleWindows` membership for tool windows.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Returns without drawing if the sprite batch, tilemap renderer, pixel texture or world is
    /// missing. Each pass is ended before the next begins, so pass order is painting order.
    /// </summary>
    private void DrawEditor()
    {
        if (_spriteBatch == null || _tilemapRenderer == null || _pixel == null || _world == null)
            return;

        var room = _world.CurrentRoom;
        var cameraOffset = GetEditorRoomOrigin(room, _editorZoom);

        // Scale is applied before translation, so a world point p lands at p * zoom +
        // cameraOffset. For example, at zoom 2 with offset (100, 50), world point (16, 8) maps to
        // (132, 66).
        var worldMatrix = Matrix.CreateScale(_editorZoom, _editorZoom, 1f) * Matrix.CreateTranslation(cameraOffset.X, cameraOffset.Y, 0f);
        // Below zoom 1 the tiles are shrunk, and linear filtering smooths them. At 1 or above,
        // point sampling keeps texel edges sharp.
        var worldSampler = _editorZoom < 1f
            ? SamplerState.LinearClamp
            : SamplerState.PointClamp;

        _spriteBatch.Begin(
            transformMatrix: worldMatrix,
            sortMode: SpriteSortMode.Deferred,
            blendState: BlendState.AlphaBlend,
            samplerState: worldSampler
        );

        // Receives the same offset as the matrix so neighbouring rooms line up with the current
        // one.
        DrawVisibleRooms(room, cameraOffset);

        var mouse = _effectiveMouseState;
        // The drag preview appears only when both lookups succeed. The mouse must map to a world
        // position, and that position must fall inside a cell of the current room. Outside the
        // room, nothing is previewed.
        if (TryGetMouseWorldPosition(mouse, room, out var mouseWorld) && TryGetPositionInRoom(room, mouseWorld, out var currentCell))
        {
            if (_editorMode == EditorPlacementMode.Tile
                && _placementDragActive)
            {
                DrawPlacementDragPreview(room, currentCell);
            }
        }

        // Weather is drawn inside the world pass, so it shares the zoom transform and sits on top
        // of rooms and the drag preview.
        if (_weatherSystem != null && _pixel != null)
        {
            _weatherSystem.DrawRain(_spriteBatch, _pixel);
            _weatherSystem.DrawSnow(_spriteBatch, _pixel);
            _weatherSystem.DrawHeat(_spriteBatch, _pixel);
        }

        _spriteBatch.End();

        // This pass has no transform, so coordinates are virtual-screen pixels, and clipping comes
        // from the scissor rasterizer.
        _spriteBatch.Begin(
            transformMatrix: null,
            sortMode: SpriteSortMode.Deferred,
            blendState: BlendState.AlphaBlend,
            samplerState: SamplerState.PointClamp,
            rasterizerState: _uiScissorRasterizer
        );

        // The UI pass starts with clipping that covers the whole virtual screen.
        GraphicsDevice.ScissorRectangle = new Rectangle(0, 0, _vr.VirtualWidth, _vr.VirtualHeight);

        // Header bar, 64 virtual pixels tall and 85% opaque black. DrawEditorRoomId uses the same
        // 64 to place its text inside this bar.
        _spriteBatch.Draw(_pixel!, new Rectangle(0, 0, _vr.VirtualWidth, 64), Color.Black * 0.85f);

        // Falls back to a fresh GameTime, with zero elapsed and total time, when no frame time has
        // been stored.
        DrawRoomTitle(room, _currentGameTime ?? new GameTime());
        DrawLayerIndicator();
        DrawEditorModeIndicator();

        // Selection overlays receive the camera offset to convert room cells into screen
        // positions, and are shown only in Tile mode.
        if (_editorMode == EditorPlacementMode.Tile)
            DrawSelectionOverlaysUi(room, cameraOffset);

        // Windows are drawn after the header and overlays so they cover them.
        DrawEditorWindows(room, cameraOffset);

        // The hover preview, confirm dialog, context menu and dropdowns are drawn after the
        // windows, so they appear above every window.
        DrawTileHoverPreview();
        if (_outlinerClearRoomConfirmOpen)
            DrawOutlinerClearRoomConfirmDialog();

        if (_editorMode == EditorPlacementMode.Tile)
            DrawTileContextMenu();

        DrawTilesDropdown();
        DrawSpecialDropdown();
        DrawToolsDropdown();
        DrawToolsMenuDropdown();

        _spriteBatch.End();

        // The file browser gets its own pass after the UI pass ends, so the UI scissor rasterizer
        // does not clip it. Its 500 by 400 box is centred; on a 1280 by 720 virtual screen it
        // starts at (390, 160).
        if (_fileBrowserDialog.IsOpen && _pixel != null && _editorBitmapFont != null)
        {
            int width = 500;
            int height = 400;
            int x = (_vr.VirtualWidth - width) / 2;
            int y = (_vr.VirtualHeight - height) / 2;
            var dialogBounds = new Rectangle(x, y, width, height);
            // All states passed as null, so SpriteBatch uses its defaults, and with no matrix the
            // dialog is in unscaled coordinates.
            _spriteBatch.Begin(sortMode: SpriteSortMode.Deferred, blendState: null, samplerState: null, depthStencilState: null, rasterizerState: null, effect: null, transformMatrix: null);
            _fileBrowserDialog.Draw(_spriteBatch, _pixel, dialogBounds, _editorBitmapFont);
            _spriteBatch.End();
        }

        // The cursor is drawn last so it is above everything, using a source rectangle in the
        // "Textures/tiles" atlas. If that texture is not loaded, no cursor is drawn.
        if (_cursorSprite != null && _textures.TryGetValue("Textures/tiles", out var tilesTex))
        {
            _spriteBatch.Begin(SpriteSortMode.Deferred, blendState: null, samplerState: null, depthStencilState: null, rasterizerState: null, effect: null, transformMatrix: null);
            _spriteBatch.Draw(tilesTex, new Vector2(_currentCursorPosition.X, _currentCursorPosition.Y), _cursorSprite.SourceRect, Color.White, 0f, Vector2.Zero, 1f, SpriteEffects.None, 1f);
            _spriteBatch.End();
        }
    }

    /// <summary>
    /// Kinds outside the listed tool-window set always reach the switch, while listed kinds reach
    /// it only when in `_visibleWindows`. Flags is not listed, so its case checks visibility
    /// itself. Palette windows are drawn with no visibility check, and kinds with no case draw
    /// nothing.
    /// </summary>
    private void DrawEditorWindows(Room room, Vector2 origin)
    {
        foreach (var kind in _windowZOrder)
        {
            if (!(kind == EditorWindowKind.AnimatedEntityEditor
                  || kind == EditorWindowKind.TriggerEditor
                  || kind == EditorWindowKind.WeatherEditor
                  || kind == EditorWindowKind.CharacterEditor
                  || kind == EditorWindowKind.DialogueEditor
                  || kind == EditorWindowKind.PresenterEditor
                  || kind == EditorWindowKind.GeneralSettings
                  || kind == EditorWindowKind.PlaylistEditor)
                || _visibleWindows.Contains(kind))
            {
                switch (kind)
                {
                    case EditorWindowKind.PaletteWindows:
                        DrawPaletteWindows();
                        break;

                    case EditorWindowKind.Outliner:
                        // The outliner, tile info and quick palette are shown only in Tile mode,
                        // matching the checks in the two hit-test methods.
                        if (_editorMode != EditorPlacementMode.Tile)
                            break;
                        DrawOutliner(room);
                        break;

                    case EditorWindowKind.TileInfo:
                        if (_editorMode != EditorPlacementMode.Tile)
                            break;
                        DrawTileInfoPanel(room);
                        break;

                    case EditorWindowKind.QuickPalette:
                        if (_editorMode != EditorPlacementMode.Tile)
                            break;
                        DrawQuickPaletteWindow();
                        break;

                    case EditorWindowKind.AnimatedEntityEditor:
                        // The visibility test repeats the outer check. A missing editor object
                        // skips the window and its close button.
                        if (!_visibleWindows.Contains(kind) || _animatedEntityEditor == null)
                            break;

                        _animatedEntityEditor.Draw(
                            _spriteBatch,
                            _selectedAnimatedEntity,
                            _editorSelectedSprite,
                            TryGetSpriteById,
                            BuildAnimatedEntityListEntries());
                        // The close button is drawn after the editor's content so it sits on top
                        // of it.
                        DrawToolWindowCloseButton(EditorWindowKind.AnimatedEntityEditor);
                        break;

                    case EditorWindowKind.TriggerEditor:
                        if (!_visibleWindows.Contains(kind) || _triggerEditor == null)
                            break;

                        _triggerEditor.Draw(
                            _spriteBatch,
                            _data.Triggers,
                            BuildTriggerEditorLists());
                        DrawToolWindowCloseButton(EditorWindowKind.TriggerEditor);
                        break;

                    case EditorWindowKind.WeatherEditor:
                        if (!_visibleWindows.Contains(kind) || _weatherEditor == null)
                            break;

                        _weatherEditor.Draw(
                            _spriteBatch,
                            _data.Weather);
                        DrawToolWindowCloseButton(EditorWindowKind.WeatherEditor);
                        break;

                    case EditorWindowKind.CharacterEditor:
                        if (!_visibleWindows.Contains(kind) || _characterEditor == null)
                            break;

                        _characterEditor.Draw(_spriteBatch, TryGetSpriteById);
                        DrawToolWindowCloseButton(EditorWindowKind.CharacterEditor);
                        break;

                    case EditorWindowKind.GeneralSettings:
                        if (!_visibleWindows.Contains(kind))
                            break;

                        DrawGeneralSettingsPanel();
                        DrawToolWindowCloseButton(EditorWindowKind.GeneralSettings);
                        break;

                    case EditorWindowKind.DialogueEditor:
                        if (!_visibleWindows.Contains(kind) || _dialogueEditor == null)
                            break;

                        _dialogueEditor.Draw(_spriteBatch, GameplayRect);
                        DrawToolWindowCloseButton(EditorWindowKind.DialogueEditor);
                        break;

                    case EditorWindowKind.PresenterEditor:
                        if (!_visibleWindows.Contains(kind) || _presenterEditor == null)
                            break;

                        _presenterEditor.Draw(_spriteBatch);
                        DrawToolWindowCloseButton(EditorWindowKind.PresenterEditor);
                        break;

                    case EditorWindowKind.PlaylistEditor:
                        // Skipped unless the window is listed as visible, the editor exists and it
                        // reports itself open.
                        if (!_visibleWindows.Contains(kind) || _videoPlaylistEditor == null || !_videoPlaylistEditor.IsOpen)
                            break;

                        // Converts the raw mouse position from back-buffer pixels to virtual
                        // pixels using the letterboxed destination rectangle. For example, with
                        // dest (0, 40, 1280, 640) and a 1280 by 720 virtual size, mouse (640, 360)
                        // gives pVx = 640 and pVy = (320 / 640) * 720 = 360.
                        var pPres = GraphicsDevice.PresentationParameters;
                        var dest = _vr.ComputeDestinationRectangle(pPres.BackBufferWidth, pPres.BackBufferHeight);
                        var m = _effectiveMouseState;
                        int pVx = (int)(((float)(m.X - dest.X) / dest.Width) * _vr.VirtualWidth);
                        int pVy = (int)(((float)(m.Y - dest.Y) / dest.Height) * _vr.VirtualHeight);
                        // Hover is updated just before drawing so the highlight matches this
                        // frame's mouse position.
                        _videoPlaylistEditor.UpdateHover(new Point(pVx, pVy));
                        _videoPlaylistEditor.Draw(_spriteBatch);
                        DrawToolWindowCloseButton(EditorWindowKind.PlaylistEditor);
                        break;

                    case EditorWindowKind.Flags:
                        if (!_visibleWindows.Contains(kind))
                            break;

                        DrawFlagsWindow();
                        DrawToolWindowCloseButton(EditorWindowKind.Flags);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// The body is empty, so the call in DrawEditor draws nothing.
    /// </summary>
    private void DrawEditorModeIndicator()
    {
    }

    /// <summary>
    /// Places the text right-aligned with a 10-pixel margin, with its bottom 6 pixels above the
    /// header's 64-pixel edge. For example, a 120 by 16 label on a 1280-wide screen goes at (1150,
    /// 42). Returns without drawing when the text cannot be measured.
    /// </summary>
    private void DrawEditorRoomId(Room room)
    {
        string text = $"Room: {room.Id}";
        if (!TryMeasureEditorText(text, out var size))
            return;

        float x = _vr.VirtualWidth - size.X - 10;
        float y = 64 - size.Y - 6;

        DrawEditorText(text, new Vector2(x, y), Color.White);
    }

    /// <summary>
    /// Returns true as soon as any editor control contains the point, so check order matters only
    /// for cost. Dropdown buttons are always tested, and their lists only while open.
    /// </summary>
    private bool IsMouseOverEditorUI(Point pos)
    {
        if (GetTilesDropdownButtonRect().Contains(pos))
            return true;

        if (GetSpecialDropdownButtonRect().Contains(pos))
            return true;

        if (GetToolsDropdownButtonRect().Contains(pos))
            return true;

        if (GetToolsMenuDropdownButtonRect().Contains(pos))
            return true;

        if (_tilesDropdownOpen && GetTilesDropdownListRect().Contains(pos))
            return true;

        if (_specialDropdownOpen && GetSpecialDropdownListRect().Contains(pos))
            return true;

        if (_toolsDropdownOpen && GetToolsDropdownListRect().Contains(pos))
            return true;

        if (_toolsMenuDropdownOpen && GetToolsMenuDropdownListRect().Contains(pos))
            return true;

        if (_tilesPreviewOpen && GetTilesPreviewRect().Contains(pos))
            return true;

        if (_tileContextMenuOpen)
        {
            // Menu entries are rebuilt on each call because the menu rectangle is sized from them.
            var menuEntries = BuildTileContextMenuEntries();
            if (GetTileContextMenuRect(menuEntries).Contains(pos))
                return true;
        }

        // Tile-mode panels are counted only in Tile mode. Here they are tested by rectangle alone,
        // without `_visibleWindows`.
        if (_editorMode == EditorPlacementMode.Tile)
        {
            if (GetQuickPaletteRect().Contains(pos))
                return true;

            if (GetTileInfoPanelRect().Contains(pos))
                return true;

            if (_outlinerWindow.Bounds.Contains(pos))
                return true;
        }

        // Every palette window is tested. Since only a boolean is returned, the backward order
        // changes nothing but which window is checked first.
        for (int i = _editorPaletteWindows.Count - 1; i >= 0; i--)
        {
            if (_editorPaletteWindows[i].Bounds.Contains(pos))
                return true;
        }

        if (_visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor)
            && _animatedEntityEditor != null
            && _animatedEntityEditor.Contains(pos))
            return true;

        if (_visibleWindows.Contains(EditorWindowKind.TriggerEditor)
            && _triggerEditor != null
            && _triggerEditor.Contains(pos))
            return true;

        if (_visibleWindows.Contains(EditorWindowKind.WeatherEditor)
            && _weatherEditor != null
            && _weatherEditor.Contains(pos))
            return true;

        if (_visibleWindows.Contains(EditorWindowKind.CharacterEditor)
            && _characterEditor != null
            && _characterEditor.Contains(pos))
            return true;

        if (_visibleWindows.Contains(EditorWindowKind.DialogueEditor)
            && _dialogueEditor != null
            && _dialogueEditor.Contains(pos))
            return true;

        if (_visibleWindows.Contains(EditorWindowKind.PresenterEditor)
            && _presenterEditor != null
            && _presenterEditor.Contains(pos))
            return true;

        // Only the panel rectangle counts here. GetTopmostEditorWindowKindAt also counts the open
        // room-title colour picker.
        if (_visibleWindows.Contains(EditorWindowKind.GeneralSettings)
            && GetGeneralSettingsPanelRect().Contains(pos))
            return true;

        if (_visibleWindows.Contains(EditorWindowKind.PlaylistEditor)
            && _videoPlaylistEditor != null
            && _videoPlaylistEditor.IsOpen
            && _videoPlaylistEditor.Contains(pos))
            return true;

        if (_visibleWindows.Contains(EditorWindowKind.Flags)
            && _flagsWindowBounds.Contains(pos))
            return true;
        // False means the point lies on the world view, not on editor UI.
        return false;
    }

    /// <summary>
    /// Searches `_windowZOrder` from the end, the window drawn last, and returns the first kind
    /// whose area contains the point, or null if none does. For example, with [Outliner,
    /// TriggerEditor] overlapping at the point, TriggerEditor is returned. Dropdowns and the
    /// context menu are not considered.
    /// </summary>
    private EditorWindowKind? GetTopmostEditorWindowKindAt(Point pos)
    {
        for (int i = _windowZOrder.Count - 1; i >= 0; i--)
        {
            var kind = _windowZOrder[i];
            switch (kind)
            {
                case EditorWindowKind.PaletteWindows:
                    // A non-negative index means some palette window contains the point, and all
                    // palette windows share one z-order slot.
                    if (GetPaletteWindowIndexAt(pos) >= 0)
                        return kind;
                    break;

                case EditorWindowKind.Outliner:
                    if (_editorMode != EditorPlacementMode.Tile)
                        break;
                    if (_outlinerWindow.Bounds.Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.TileInfo:
                    if (_editorMode != EditorPlacementMode.Tile)
                        break;
                    if (GetTileInfoPanelRect().Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.QuickPalette:
                    if (_editorMode != EditorPlacementMode.Tile)
                        break;
                    if (GetQuickPaletteRect().Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.AnimatedEntityEditor:
                    if (_visibleWindows.Contains(kind) && _animatedEntityEditor != null && _animatedEntityEditor.Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.TriggerEditor:
                    if (_visibleWindows.Contains(kind) && _triggerEditor != null && _triggerEditor.Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.WeatherEditor:
                    if (_visibleWindows.Contains(kind) && _weatherEditor != null && _weatherEditor.Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.CharacterEditor:
                    if (_visibleWindows.Contains(kind) && _characterEditor != null && _characterEditor.Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.DialogueEditor:
                    if (_visibleWindows.Contains(kind) && _dialogueEditor != null && _dialogueEditor.Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.PresenterEditor:
                    if (_visibleWindows.Contains(kind) && _presenterEditor != null && _presenterEditor.Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.GeneralSettings:
                    // Counts both the panel and, while it is open, the colour picker, which can
                    // extend beyond the panel.
                    if (_visibleWindows.Contains(kind)
                        && (GetGeneralSettingsPanelRect().Contains(pos)
                            || (_generalSettingsRoomTitleColorPickerOpen && GetGeneralSettingsRoomTitleColorPickerRect().Contains(pos))))
                        return kind;
                    break;

                case EditorWindowKind.PlaylistEditor:
                    if (_visibleWindows.Contains(kind) && _videoPlaylistEditor != null && _videoPlaylistEditor.IsOpen && _videoPlaylistEditor.Contains(pos))
                        return kind;
                    break;

                case EditorWindowKind.Flags:
                    if (_visibleWindows.Contains(kind) && _flagsWindowBounds.Contains(pos))
                        return kind;
                    break;
            }
        }

        return null;
    }
}
