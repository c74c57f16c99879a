/*
 * Renders one frame of the level editor in ordered SpriteBatch passes and answers hit tests for
 * its UI. DrawEditor draws the room, the placement preview and weather in a batch scaled by zoom
 * and offset to the room origin. It then draws the top bar, overlays, editor windows, dialog,
 * context menu and dropdowns in an untransformed, scissor-clipped batch, and finally the file
 * browser and cursor in batches of their own so they sit above everything. DrawEditorWindows draws
 * in _windowZOrder order, so later entries cover earlier ones, and GetTopmostEditorWindowKindAt
 * walks that list backwards so its first hit is the window drawn on top. Drawing and both hit
 * tests read the same _visibleWindows, _editorMode and open flags, so a window's visibility rule
 * must be changed in all three places together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Draws nothing when the sprite batch, tilemap renderer, pixel texture or world is
        /// missing. Each Begin is closed by End before the next Begin, because SpriteBatch batches
        /// cannot nest, and the order of the passes sets what lies on top.
        /// </summary>
        private void DrawEditor()
        {
            if (_spriteBatch == null || _tilemapRenderer == null || _pixel == null || _world == null)
            {
                return;
            }

            Room room = _world.CurrentRoom;
            // The world batch scales first and then translates, so a world point p lands at p *
            // zoom + origin; with zoom 2 and origin (100, 70), world point (10, 5) is drawn at
            // (120, 80).
            Vector2 origin = GetEditorRoomOrigin(room, _editorZoom);

            Matrix editorTransform =
                Matrix.CreateScale(_editorZoom, _editorZoom, 1.0f) *
                Matrix.CreateTranslation(origin.X, origin.Y, 0.0f);

            // Below zoom 1, linear filtering smooths shrunken pixel art; at zoom 1 and above,
            // point sampling keeps texel edges sharp.
            SamplerState editorSampler = (_editorZoom < 1f)
                ? SamplerState.LinearClamp
                : SamplerState.PointClamp;

            _spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                editorSampler,
                null,
                null,
                null,
                editorTransform);

            // The rooms are drawn first, so the preview and weather drawn later in this batch
            // cover them.
            DrawVisibleRooms(room, origin);

            MouseState mouseState = _effectiveMouseState;
            // The preview appears only while the mouse maps to a world position inside the current
            // room, the editor is in Room mode and a placement drag is under way. Because of
            // short-circuiting, currentPosition is used only when both lookups have succeeded.
            if (TryGetMouseWorldPosition(mouseState, room, out Vector2 worldPos) &&
                TryGetPositionInRoom(room, worldPos, out Vector2 currentPosition) &&
                _editorMode == EditorPlacementMode.Room &&
                _placementDragActive)
            {
                DrawPlacementDragPreview(room, currentPosition);
            }

            // Weather is drawn in the transformed batch after the room and preview, so it scales
            // and moves with the zoomed room and covers it. Rain is drawn first and heat last,
            // which decides which effect lies on top.
            if (_weatherSystem != null && _pixel != null)
            {
                // The weather draws in the first grid cell's coordinates; the batch is moved onto
                // the current room's cell.
                _spriteBatch.End();
                _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, editorSampler, null, null, null,
                    Matrix.CreateTranslation(room.Id % GridWidth * GameplayRect.Width, room.Id / GridWidth * GameplayRect.Height, 0f) * editorTransform);
                _weatherSystem.DrawRain(_spriteBatch, _pixel);
                _weatherSystem.DrawSnow(_spriteBatch, _pixel);
                _weatherSystem.DrawHeat(_spriteBatch, _pixel);
            }

            _spriteBatch.End();

            // This batch has no transform matrix, so everything in it uses virtual-screen pixels.
            // It uses _uiScissorRasterizer so that UI drawing can be clipped to a rectangle.
            _spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.PointClamp,
                null,
                _uiScissorRasterizer,
                null,
                null);
            // In Deferred mode, sprites are sent to the device at End, so they are clipped by the
            // scissor rectangle that is set at that point. Resetting it to the whole virtual
            // screen here keeps a smaller rectangle from an earlier pass from clipping the UI.
            GraphicsDevice.ScissorRectangle = new Rectangle(0, 0, _vr.VirtualWidth, _vr.VirtualHeight);

            // Draws the 64-pixel-high top bar at 85% opacity across the full width;
            // DrawEditorRoomId places its text using the same height.
            _spriteBatch.Draw(
                _pixel,
                new Rectangle(0, 0, _vr.VirtualWidth, 64),
                Color.Black * 0.85f);

            // Falls back to a fresh GameTime with zero elapsed time when no frame time has been
            // stored, so the title draw always receives a value.
            var gt = _currentGameTime ?? new GameTime();
            DrawRoomTitle(room, gt);

            DrawLayerIndicator();
            DrawEditorModeIndicator();
            if (_editorMode == EditorPlacementMode.Room)
            {
                // The selection overlays are drawn in screen space in this batch and receive
                // origin, the same offset used by the world transform.
                DrawSelectionOverlaysUi(room, origin);
            }
            // Windows are drawn before the hover preview, the confirm dialog, the context menu and
            // the dropdowns, so those all appear over the windows.
            DrawEditorWindows(room, origin);

            DrawTileHoverPreview();

            if (_outlinerClearRoomConfirmOpen)
            {
                DrawOutlinerClearRoomConfirmDialog();
            }

            if (_editorMode == EditorPlacementMode.Room)
            {
                DrawTileContextMenu();
            }
            // The dropdowns are drawn last in the UI batch, so their open lists overlay every
            // window and menu drawn before them.
            DrawTilesDropdown();
            DrawSpecialDropdown();
            DrawToolsDropdown();
            DrawToolsMenuDropdown();

            _spriteBatch.End();

            // The file browser gets its own batch after the UI batch has ended, so it covers all
            // the editor UI. Passing null states gives SpriteBatch defaults, which means no
            // transform and no scissor rasterizer.
            if (_fileBrowserDialog.IsOpen && _pixel != null && _editorBitmapFont != null)
            {
                const int fileBrowserWidth = 500;
                const int fileBrowserHeight = 400;
                // Centres a fixed 500x400 dialog; on a 1280x720 virtual screen, x = (1280 - 500) /
                // 2 = 390 and y = (720 - 400) / 2 = 160.
                int fileBrowserX = (_vr.VirtualWidth - fileBrowserWidth) / 2;
                int fileBrowserY = (_vr.VirtualHeight - fileBrowserHeight) / 2;
                var fileBrowserRect = new Rectangle(fileBrowserX, fileBrowserY, fileBrowserWidth, fileBrowserHeight);

                _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
                _fileBrowserDialog.Draw(_spriteBatch, _pixel, fileBrowserRect, _editorBitmapFont);
                _spriteBatch.End();
            }

            // The cursor is drawn last, above even the file browser, and only when a cursor sprite
            // is set and the "Textures/tiles" texture is loaded. SourceRect picks the cursor's
            // region from that sheet, and the region's top-left is placed at
            // _currentCursorPosition.
            if (_cursorSprite != null &&
                _textures.TryGetValue("Textures/tiles", out Texture2D cursorTexture))
            {
                _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
                _spriteBatch.Draw(
                    cursorTexture,
                    new Vector2(_currentCursorPosition.X, _currentCursorPosition.Y),
                    _cursorSprite.SourceRect,
                    Color.White);
                _spriteBatch.End();
            }
        }

        /// <summary>
        /// Draws the windows in _windowZOrder order, so the last entry is painted on top; this
        /// matches the reverse walk in GetTopmostEditorWindowKindAt. A kind with no case below
        /// draws nothing.
        /// </summary>
        private void DrawEditorWindows(Room room, Vector2 origin)
        {
            foreach (EditorWindowKind kind in _windowZOrder)
            {
                // These kinds are skipped unless they are in _visibleWindows. Palette windows, the
                // outliner, tile info and the quick palette follow their own rules instead, and
                // Flags checks visibility inside its own case.
                bool isMonitorWindow = kind == EditorWindowKind.AnimatedEntityEditor ||
                    kind == EditorWindowKind.TriggerEditor ||
                    kind == EditorWindowKind.WeatherEditor ||
                    kind == EditorWindowKind.CharacterEditor ||
                    kind == EditorWindowKind.DialogueEditor ||
                    kind == EditorWindowKind.PresenterEditor ||
                    kind == EditorWindowKind.GeneralSettings ||
                    kind == EditorWindowKind.PlaylistEditor;
                if (isMonitorWindow && !_visibleWindows.Contains(kind))
                {
                    continue;
                }
                switch (kind)
                {
                    case EditorWindowKind.PaletteWindows:
                        DrawPaletteWindows();
                        break;
                    case EditorWindowKind.Outliner:
                        // The outliner, tile info and quick palette are drawn only in Entities
                        // mode, which is the same condition used by both hit tests.
                        if (_editorMode != EditorPlacementMode.Room)
                        {
                            break;
                        }
                        DrawOutliner(room);
                        break;
                    case EditorWindowKind.TileInfo:
                        if (_editorMode != EditorPlacementMode.Room)
                        {
                            break;
                        }
                        DrawTileInfoPanel(room);
                        break;
                    case EditorWindowKind.QuickPalette:
                        if (_editorMode != EditorPlacementMode.Room)
                        {
                            break;
                        }
                        DrawQuickPaletteWindow();
                        break;
                    case EditorWindowKind.AnimatedEntityEditor:
                        if (!_visibleWindows.Contains(kind) || _animatedEntityEditor == null)
                        {
                            break;
                        }

                        // Each frame this call receives the current animated-entity selection, the
                        // selected sprite, a sprite lookup delegate and a freshly built list of
                        // entries.
                        _animatedEntityEditor.Draw(
                            _spriteBatch,
                            _selectedAnimatedEntity,
                            _editorSelectedSprite,
                            TryGetSpriteById,
                            BuildAnimatedEntityListEntries());
                        // The close button is drawn after its window so it is painted over the
                        // window.
                        DrawToolWindowCloseButton(EditorWindowKind.AnimatedEntityEditor);
                        break;
                    case EditorWindowKind.TriggerEditor:
                        if (!_visibleWindows.Contains(kind) || _triggerEditor == null)
                        {
                            break;
                        }

                        _triggerEditor.Draw(_spriteBatch, _data.Triggers, BuildTriggerEditorLists());
                        DrawToolWindowCloseButton(EditorWindowKind.TriggerEditor);
                        break;
                    case EditorWindowKind.WeatherEditor:
                        if (!_visibleWindows.Contains(kind) || _weatherEditor == null)
                        {
                            break;
                        }
                        _weatherEditor.Draw(_spriteBatch, _data.Weather);
                        DrawToolWindowCloseButton(EditorWindowKind.WeatherEditor);
                        break;
                    case EditorWindowKind.CharacterEditor:
                        if (!_visibleWindows.Contains(kind) || _characterEditor == null)
                        {
                            break;
                        }
                        _characterEditor.Draw(_spriteBatch, TryGetSpriteById);
                        DrawToolWindowCloseButton(EditorWindowKind.CharacterEditor);
                        break;
                    case EditorWindowKind.DialogueEditor:
                        if (!_visibleWindows.Contains(kind) || _dialogueEditor == null)
                        {
                            break;
                        }
                        _dialogueEditor.Draw(_spriteBatch, GameplayRect);
                        DrawToolWindowCloseButton(EditorWindowKind.DialogueEditor);
                        break;
                    case EditorWindowKind.PresenterEditor:
                        if (!_visibleWindows.Contains(kind) || _presenterEditor == null)
                        {
                            break;
                        }
                        _presenterEditor.Draw(_spriteBatch);
                        DrawToolWindowCloseButton(EditorWindowKind.PresenterEditor);
                        break;
                    case EditorWindowKind.GeneralSettings:
                        if (!_visibleWindows.Contains(kind))
                        {
                            break;
                        }
                        DrawGeneralSettingsPanel();
                        DrawToolWindowCloseButton(EditorWindowKind.GeneralSettings);
                        break;
                    case EditorWindowKind.PlaylistEditor:
                        if (!_visibleWindows.Contains(kind) || _videoPlaylistEditor == null || !_videoPlaylistEditor.IsOpen)
                        {
                            break;
                        }
                        // Before drawing, the raw mouse position is mapped into virtual
                        // coordinates through the destination rectangle, so the playlist editor's
                        // hover state matches the current frame. For example, with the destination
                        // at (240, 0, 1440, 1080) and a 1280x720 virtual size, mouse (960, 540)
                        // becomes ((960 - 240) / 1440 * 1280, 540 / 1080 * 720) = (640, 360).
                        PresentationParameters pp = GraphicsDevice.PresentationParameters;
                        Rectangle dest = _vr.ComputeDestinationRectangle(pp.BackBufferWidth, pp.BackBufferHeight, false);
                        MouseState ms = _effectiveMouseState;
                        // A mouse outside the destination rectangle gives values below zero or
                        // beyond the virtual size. The int cast truncates toward zero, so, for
                        // example, -0.5 becomes 0.
                        int virtualMouseX = (int)((ms.X - dest.X) / (float)dest.Width * _vr.VirtualWidth);
                        int virtualMouseY = (int)((ms.Y - dest.Y) / (float)dest.Height * _vr.VirtualHeight);
                        _videoPlaylistEditor.UpdateHover(new Point(virtualMouseX, virtualMouseY));
                        _videoPlaylistEditor.Draw(_spriteBatch);
                        DrawToolWindowCloseButton(EditorWindowKind.PlaylistEditor);
                        break;
                    // Flags has no visibility check earlier in the loop, so it checks
                    // _visibleWindows here before drawing the window and its close button.
                    case EditorWindowKind.Flags:
                        if (_visibleWindows.Contains(kind))
                        {
                            DrawFlagsWindow();
                            DrawToolWindowCloseButton(EditorWindowKind.Flags);
                        }
                        break;
                }
            }
        }

        private void DrawEditorModeIndicator()
        {
        }

        /// <summary>
        /// Right-aligns the room label 10 pixels from the screen edge and places its bottom 6
        /// pixels above the bottom of the 64-pixel bar. For example, with a width of 1280 and text
        /// of 80x12, the text goes at (1190, 46). Nothing is drawn if the text cannot be measured.
        /// </summary>
        private void DrawEditorRoomId(Room room)
        {
            string roomText = $"Room: {room.Id}";
            if (!TryMeasureEditorText(roomText, out Point textSize))
            {
                return;
            }
            float textX = _vr.VirtualWidth - textSize.X - 10f;
            float textY = 64 - textSize.Y - 6f; // bottom-right in the UI bar
            DrawEditorText(roomText, new Vector2(textX, textY), Color.White);
        }

        /// <summary>
        /// Returns true at the first UI region that contains pos and false when none does; the
        /// order of the checks changes only how much work is done, not the result. Dropdown buttons
        /// are always tested, while lists, the tiles preview and the context menu are tested only
        /// while open.
        /// </summary>
        private bool IsMouseOverEditorUI(Point pos)
        {
            if (GetTilesDropdownButtonRect().Contains(pos))
            {
                return true;
            }
            if (GetSpecialDropdownButtonRect().Contains(pos))
            {
                return true;
            }
            if (GetToolsDropdownButtonRect().Contains(pos))
            {
                return true;
            }
            if (GetToolsMenuDropdownButtonRect().Contains(pos))
            {
                return true;
            }
            if (_tilesDropdownOpen && GetTilesDropdownListRect().Contains(pos))
            {
                return true;
            }
            if (_specialDropdownOpen && GetSpecialDropdownListRect().Contains(pos))
            {
                return true;
            }
            if (_toolsDropdownOpen && GetToolsDropdownListRect().Contains(pos))
            {
                return true;
            }
            if (_toolsMenuDropdownOpen && GetToolsMenuDropdownListRect().Contains(pos))
            {
                return true;
            }
            if (_tilesPreviewOpen && GetTilesPreviewRect().Contains(pos))
            {
                return true;
            }
            if (_tileContextMenuOpen)
            {
                // The context menu rectangle is rebuilt from the current entries, so its size
                // follows how many entries there are.
                Rectangle contextRect = GetTileContextMenuRect(BuildTileContextMenuEntries());
                if (contextRect.Contains(pos))
                {
                    return true;
                }
                // The triggers submenu counts only when TryGetTileTriggersSubmenuRect returns a
                // rectangle.
                if (TryGetTileTriggersSubmenuRect(out Rectangle submenuRect) && submenuRect.Contains(pos))
                {
                    return true;
                }
            }
            // These panels are drawn only in Room mode, so in other modes their rectangles are
            // not treated as UI.
            if (_editorMode == EditorPlacementMode.Room)
            {
                if (GetQuickPaletteRect().Contains(pos))
                {
                    return true;
                }
                if (GetTileInfoPanelRect().Contains(pos))
                {
                    return true;
                }
                if (_outlinerWindow.Bounds.Contains(pos))
                {
                    return true;
                }
            }
            // Every palette window is tested; because only a bool is returned, the reverse order
            // gives the same answer as any other order.
            for (int i = _editorPaletteWindows.Count - 1; i >= 0; i--)
            {
                if (_editorPaletteWindows[i].Bounds.Contains(pos))
                {
                    return true;
                }
            }
            if (_visibleWindows.Contains(EditorWindowKind.AnimatedEntityEditor) &&
                _animatedEntityEditor != null &&
                _animatedEntityEditor.Contains(pos))
            {
                return true;
            }
            if (_visibleWindows.Contains(EditorWindowKind.TriggerEditor) &&
                _triggerEditor != null &&
                _triggerEditor.Contains(pos))
            {
                return true;
            }
            if (_visibleWindows.Contains(EditorWindowKind.WeatherEditor) &&
                _weatherEditor != null &&
                _weatherEditor.Contains(pos))
            {
                return true;
            }
            if (_visibleWindows.Contains(EditorWindowKind.CharacterEditor) &&
                _characterEditor != null &&
                _characterEditor.Contains(pos))
            {
                return true;
            }
            if (_visibleWindows.Contains(EditorWindowKind.DialogueEditor) &&
                _dialogueEditor != null &&
                _dialogueEditor.Contains(pos))
            {
                return true;
            }
            if (_visibleWindows.Contains(EditorWindowKind.PresenterEditor) &&
                _presenterEditor != null &&
                _presenterEditor.Contains(pos))
            {
                return true;
            }
            if (_visibleWindows.Contains(EditorWindowKind.GeneralSettings) && GetGeneralSettingsPanelRect().Contains(pos))
            {
                return true;
            }
            // The playlist editor must also report IsOpen, which is the same condition used when
            // drawing it.
            if (_visibleWindows.Contains(EditorWindowKind.PlaylistEditor) &&
                _videoPlaylistEditor != null &&
                _videoPlaylistEditor.IsOpen &&
                _videoPlaylistEditor.Contains(pos))
            {
                return true;
            }
            if (_visibleWindows.Contains(EditorWindowKind.Flags) && _flagsWindowBounds.Contains(pos))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the z-order from last to first, so the first hit is the window painted on top. For
        /// example, if TriggerEditor comes after WeatherEditor and both contain pos, TriggerEditor
        /// is returned. Returns null when no window covers pos.
        /// </summary>
        private EditorWindowKind? GetTopmostEditorWindowKindAt(Point pos)
        {
            for (int i = _windowZOrder.Count - 1; i >= 0; i--)
            {
                EditorWindowKind kind = _windowZOrder[i];
                switch (kind)
                {
                    case EditorWindowKind.PaletteWindows:
                        // A palette window counts as hit when GetPaletteWindowIndexAt returns an
                        // index of 0 or more; a negative index means no palette window contains
                        // pos.
                        if (GetPaletteWindowIndexAt(pos) >= 0)
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.Outliner:
                        if (_editorMode == EditorPlacementMode.Room && _outlinerWindow.Bounds.Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.TileInfo:
                        if (_editorMode == EditorPlacementMode.Room && GetTileInfoPanelRect().Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.QuickPalette:
                        if (_editorMode == EditorPlacementMode.Room && GetQuickPaletteRect().Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.AnimatedEntityEditor:
                        if (_visibleWindows.Contains(kind) && _animatedEntityEditor != null && _animatedEntityEditor.Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.TriggerEditor:
                        if (_visibleWindows.Contains(kind) && _triggerEditor != null && _triggerEditor.Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.WeatherEditor:
                        if (_visibleWindows.Contains(kind) && _weatherEditor != null && _weatherEditor.Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.CharacterEditor:
                        if (_visibleWindows.Contains(kind) && _characterEditor != null && _characterEditor.Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.DialogueEditor:
                        if (_visibleWindows.Contains(kind) && _dialogueEditor != null && _dialogueEditor.Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.PresenterEditor:
                        if (_visibleWindows.Contains(kind) && _presenterEditor != null && _presenterEditor.Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.GeneralSettings:
                        // A point over the open room-title color picker is claimed by General
                        // settings, as well as a point inside the panel rectangle itself.
                        if (_visibleWindows.Contains(kind) &&
                            (GetGeneralSettingsPanelRect().Contains(pos) ||
                             (_generalSettingsRoomTitleColorPickerOpen &&
                              GetGeneralSettingsRoomTitleColorPickerRect().Contains(pos))))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.PlaylistEditor:
                        if (_visibleWindows.Contains(kind) && _videoPlaylistEditor != null && _videoPlaylistEditor.IsOpen && _videoPlaylistEditor.Contains(pos))
                        {
                            return kind;
                        }
                        break;
                    case EditorWindowKind.Flags:
                        if (_visibleWindows.Contains(kind) && _flagsWindowBounds.Contains(pos))
                        {
                            return kind;
                        }
                        break;
                }
            }
            return null;
        }
    }
}
