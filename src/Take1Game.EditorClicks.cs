/*
 * Routes a left-button mouse event in the level editor to whichever piece of editor UI owns the
 * pointer, and keeps trigger data consistent when triggers or items go away. The click router
 * checks overlays in a fixed order: the clear-room confirmation, the room-title colour picker,
 * open dropdown lists and the tiles preview. Only after those does it dispatch on the topmost
 * editor window kind, where each window's own HandleClick decides whether game data or editor
 * state changed and must be saved. A separate hover test reports whether the pointer is over any
 * editor UI other than the outliner. The trigger helpers find triggers that mention an item,
 * remove them by id, and then strip every id that no longer names a surviving trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Entities;
using Selvador.Weather;
using Selvador.UI;
using Selvador.Data;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Returns true when the event belongs to editor UI and must not reach the room underneath,
        /// and false when it is left for other handling. Overlays are tested before windows because
        /// they are drawn above them, so a dropdown list that overlaps a window wins.
        /// </summary>
        private bool TryHandleTopmostEditorWindowClick(
            Point pos,
            Room room,
            KeyboardState keyboard,
            MouseState mouse,
            MouseState prevMouse)
        {
            // A fresh press is pressed this frame and released the frame before. A held button
            // gives false, so windows still swallow the event but do not act on it again every
            // frame.
            bool clickPressed = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;
            // The confirmation prompt is tested first because it sits above everything else. If
            // its handler declines the click, routing carries on normally.
            if (_outlinerClearRoomConfirmOpen && clickPressed && TryHandleOutlinerClearConfirmClick(pos, mouse))
            {
                return true;
            }

            // General Settings only: close palette when clicking outside the panel and its dropdown list.
            if (clickPressed && _generalSettingsRoomTitleColorPickerOpen)
            {
                // The picker list can extend beyond the panel, so a click counts as outside only
                // when it misses both rectangles.
                var gsOuter = GetGeneralSettingsPanelRect();
                var gsDropList = GetGeneralSettingsRoomTitleColorPickerRect();
                if (!gsOuter.Contains(pos) && !gsDropList.Contains(pos))
                {
                    // The picked colour is applied before the picker and hex-edit flags are
                    // cleared. There is no return here, so the same click is still routed below,
                    // for example to a window it landed on.
                    ApplyGeneralSettingsRoomTitleColorPicker();
                    _generalSettingsRoomTitleColorPickerOpen = false;
                    _generalSettingsRoomTitleColorHexEditing = false;
                }
            }

            // An open list is tested only against its list rectangle, and that handler's own
            // result is returned as is. A click elsewhere, while the list is open, falls through.
            if (_tilesDropdownOpen && GetTilesDropdownListRect().Contains(pos))
            {
                return TryHandleTilesDropdownClick(pos);
            }

            if (_specialDropdownOpen && GetSpecialDropdownListRect().Contains(pos))
            {
                return TryHandleSpecialDropdownClick(pos);
            }

            if (_toolsDropdownOpen && GetToolsDropdownListRect().Contains(pos))
            {
                return TryHandleToolsDropdownClick(pos);
            }

            if (_toolsMenuDropdownOpen && GetToolsMenuDropdownListRect().Contains(pos))
            {
                return TryHandleToolsMenuDropdownClick(pos);
            }

            // The preview only displays content, so any event over it is swallowed without an
            // action.
            if (_tilesPreviewOpen && GetTilesPreviewRect().Contains(pos))
            {
                return true;
            }

            // The dropdown buttons are left unconsumed here, even though the hover test below
            // counts them as editor UI, so the click reaches the code that toggles the menus.
            if (GetTilesDropdownButtonRect().Contains(pos) || GetSpecialDropdownButtonRect().Contains(pos) || GetToolsDropdownButtonRect().Contains(pos) || GetToolsMenuDropdownButtonRect().Contains(pos))
            {
                return false;
            }

            // A null kind means no editor window lies under the pointer, so the event is not
            // consumed.
            if (GetTopmostEditorWindowKindAt(pos) is not { } kind)
            {
                return false;
            }

            switch (kind)
            {
                case EditorWindowKind.PaletteWindows:
                    return TryHandlePaletteWindowClick(pos, mouse);

                case EditorWindowKind.Outliner:
                    return TryHandleOutlinerClick(pos, room, keyboard, mouse);

                case EditorWindowKind.TileInfo:
                    return TryHandleTileInfoPanelClick(pos, room);

                case EditorWindowKind.QuickPalette:
                    return TryHandleQuickPaletteClick(pos);

                case EditorWindowKind.AnimatedEntityEditor:
                    {
                        // The window is raised on every event over it, not only on fresh presses,
                        // before the close box or content is checked.
                        BringWindowToFront(kind);
                        var animClose = GetToolWindowCloseRect(kind);
                        // Only a non-empty close rectangle counts, and only on a fresh press.
                        // Closing just drops the kind from the visible set.
                        if (animClose.Width > 0 && animClose.Height > 0 && animClose.Contains(pos) && clickPressed)
                        {
                            _visibleWindows.Remove(kind);
                            return true;
                        }

                        if (_animatedEntityEditor != null && _animatedEntityEditor.Contains(pos))
                        {
                            // A held button over the editor is consumed without acting, which
                            // keeps a drag from painting into the room behind.
                            if (!clickPressed)
                            {
                                return true;
                            }

                            // 1) Preview handles first (anchor/offsets).
                            if (_animatedEntityEditor.HandlePreviewHandleDown(pos, clickPressed, _selectedAnimatedEntity, TryGetSpriteById, out var appliedPreview))
                            {
                                if (appliedPreview)
                                {
                                    // The two dirty paths differ. When editing a placed entity,
                                    // its animation cache is rebuilt and the active animation is
                                    // re-applied, and the room is marked dirty. Otherwise the
                                    // template data is marked dirty and saved at once.
                                    if (_animatedEntityEditor.EditSelected && _selectedAnimatedEntity != null)
                                    {
                                        _selectedAnimatedEntity.RebuildAnimationCache();
                                        _selectedAnimatedEntity.SetActiveAnimation(_selectedAnimatedEntity.Data.ActiveAnimationId);
                                        _editorDirty = true;
                                    }
                                    else
                                    {
                                        _editorDataDirty = true;
                                        SaveGameData();
                                    }
                                }

                                return true;
                            }

                            // 2) If not editing and click started on preview: begin drag-to-place and prime Animated Entities tool.
                            if (!_animatedEntityEditor.EditSelected && _animatedEntityEditor.StartPreviewDrag(pos, clickPressed))
                            {
                                _animatedEntityEditor.PlaceMode = true;
                                _selectedAnimatedEntity = null;
                                BeginPlacementDrag(PlacementDragKind.AnimatedEntity, null);
                                return true;
                            }

                            // 3) Editor list clicks.
                            var animEntityList = BuildAnimatedEntityListEntries();
                            if (_animatedEntityEditor.IsOverEntityList(pos))
                            {
                                if (_animatedEntityEditor.IsDeleteClick(pos))
                                {
                                    // Delete acts on the editor's selected index, not on the row
                                    // under the pointer. With no selection (-1) the click falls
                                    // through to HandleClick below.
                                    var idxToDelete = _animatedEntityEditor.SelectedEntityIndex;
                                    if (idxToDelete >= 0)
                                    {
                                        DeleteAnimatedTemplateByIndexSafe(idxToDelete);
                                        return true;
                                    }
                                }
                                else
                                {
                                    // A double click needs the exact same pixel and a gap under
                                    // 0.3 s of game time, which counts as 0 when no game time
                                    // exists yet. For example, a click at (100,50) at t=2.00 and
                                    // another at (100,50) at t=2.20 gives a gap of 0.20, so it is
                                    // a double click.
                                    var now = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
                                    var isDoubleClick = pos == _templateListLastClickPos && (now - _templateListLastClickTime) < TemplateDoubleClickTime;
                                    var clickedEntryIndex = _animatedEntityEditor.HandleEntityListClick(pos, animEntityList, isDoubleClick);
                                    // A negative index means no row was hit, and the click goes on
                                    // to the general handler.
                                    if (clickedEntryIndex >= 0)
                                    {
                                        // After a double click the stored position and time are
                                        // reset, so a third quick click starts a new pair instead
                                        // of being read as another double click.
                                        if (isDoubleClick)
                                        {
                                            _templateListLastClickPos = Point.Zero;
                                            _templateListLastClickTime = 0f;
                                        }
                                        else
                                        {
                                            _templateListLastClickPos = pos;
                                            _templateListLastClickTime = now;
                                        }
                                        SelectAnimatedTemplateByIndex(clickedEntryIndex);
                                        return true;
                                    }
                                }
                            }

                            // The general handler covers the rest of the window. Its result can
                            // carry a command, a template to select and a data-changed flag, and
                            // these are applied in that order.
                            var result = _animatedEntityEditor.HandleClick(
                                pos,
                                clickPressed,
                                _selectedAnimatedEntity,
                                _editorSelectedSprite,
                                TryGetSpriteById);
                            if (result.Consumed)
                            {
                                HandleAnimatedEditorCommand(result.Command);
                                if (result.SelectedEntityIndex >= 0)
                                {
                                    // The selection is applied after the command runs, so a
                                    // command that adds a template can have the new index
                                    // selected.
                                    SelectAnimatedTemplateByIndex(result.SelectedEntityIndex);
                                }
                                if (result.DataChanged)
                                {
                                    if (_animatedEntityEditor.EditSelected && _selectedAnimatedEntity != null)
                                    {
                                        _selectedAnimatedEntity.RebuildAnimationCache();
                                        _selectedAnimatedEntity.SetActiveAnimation(_selectedAnimatedEntity.Data.ActiveAnimationId);
                                        _editorDirty = true;
                                    }
                                    else
                                    {
                                        _editorDataDirty = true;
                                        SaveGameData();
                                    }
                                }
                                return true;
                            }
                            // An unconsumed fresh press over the editor is still swallowed, so it
                            // does not place anything in the room.
                            return true; // click was over the editor window; consume and do nothing
                        }
                        return false;
                    }

                case EditorWindowKind.TriggerEditor:
                    {
                        BringWindowToFront(kind);
                        var triggerClose = GetToolWindowCloseRect(kind);
                        // Unlike the animated-entity and settings windows, the close rectangle
                        // here is not checked for a non-zero size.
                        if (triggerClose.Contains(pos) && clickPressed)
                        {
                            _visibleWindows.Remove(kind);
                            return true;
                        }

                        if (_triggerEditor != null && _triggerEditor.Contains(pos))
                        {
                            if (!clickPressed)
                            {
                                return true;
                            }

                            var now = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
                            // Trigger list double clicks use their own position and time fields,
                            // so clicks in the template list never combine with clicks here. They
                            // use the same rule: same pixel, under 0.3 s.
                            var isDoubleClick = pos == _triggerListLastClickPos && (now - _triggerListLastClickTime) < TriggerDoubleClickTime;
                            // The handler gets the live trigger collection, the option lists for
                            // its pickers, and the current room id, so it can scope or create
                            // triggers for this room.
                            var result = _triggerEditor.HandleClick(pos, clickPressed, _data.Triggers, BuildTriggerEditorLists(), room.Id, isDoubleClick);
                            if (result.Consumed)
                            {
                                if (isDoubleClick)
                                {
                                    _triggerListLastClickPos = Point.Zero;
                                    _triggerListLastClickTime = 0f;
                                }
                                else
                                {
                                    _triggerListLastClickPos = pos;
                                    _triggerListLastClickTime = now;
                                }
                                if (result.DataChanged)
                                {
                                    // Cleanup runs before the save, so a trigger deleted in the
                                    // editor leaves no dangling ids on entities or in
                                    // enable/disable actions in the saved data.
                                    CleanupTriggerReferences();
                                    _editorDataDirty = true;
                                    SaveGameData();
                                }

                                if (result.ListStateChanged)
                                {
                                    // List-only changes, such as selection or scroll, go through
                                    // the conditional editor-data save rather than a full
                                    // game-data save.
                                    SaveEditorDataIfChanged();
                                }

                                return true;
                            }
                            return true;
                        }
                        return false;
                    }

                case EditorWindowKind.WeatherEditor:
                    {
                        BringWindowToFront(kind);
                        var weatherClose = GetToolWindowCloseRect(kind);
                        if (weatherClose.Contains(pos) && clickPressed)
                        {
                            _visibleWindows.Remove(kind);
                            return true;
                        }

                        if (_weatherEditor != null && _weatherEditor.Contains(pos))
                        {
                            if (!clickPressed)
                            {
                                return true;
                            }

                            // The weather editor edits the weather data directly. The result can
                            // also ask for a test effect or a stop, which apply only when a
                            // weather system exists.
                            var result = _weatherEditor.HandleClick(pos, clickPressed, _data.Weather);
                            if (result.Consumed)
                            {
                                if (result.DataChanged)
                                {
                                    _editorDataDirty = true;
                                    SaveGameData();
                                }
                                // When one result asks for both, the test effect is started first
                                // and then stopped by the check below.
                                if (result.TestEffect != null && _weatherSystem != null)
                                {
                                    _weatherSystem.ForceStartWeatherEffect(result.TestEffect);
                                }
                                if (result.StopWeather && _weatherSystem != null)
                                {
                                    _weatherSystem.StopWeather();
                                }
                                return true;
                            }
                            return true;
                        }
                        return false;
                    }

                case EditorWindowKind.CharacterEditor:
                    {
                        BringWindowToFront(kind);
                        var characterClose = GetToolWindowCloseRect(kind);
                        if (characterClose.Contains(pos) && clickPressed)
                        {
                            _visibleWindows.Remove(kind);
                            return true;
                        }

                        if (_characterEditor != null && _characterEditor.Contains(pos))
                        {
                            // For these editors, HandleClick returning true means data changed,
                            // which triggers an immediate save. A false result or a held button is
                            // still consumed while over the window.
                            if (clickPressed && _characterEditor.HandleClick(pos, clickPressed, TryGetSpriteById, _editorSelectedSprite))
                            {
                                _editorDataDirty = true;
                                SaveGameData();
                                return true;
                            }

                            return true;
                        }
                        return false;
                    }

                case EditorWindowKind.DialogueEditor:
                    {
                        BringWindowToFront(kind);
                        var dialogueClose = GetToolWindowCloseRect(kind);
                        if (dialogueClose.Contains(pos) && clickPressed)
                        {
                            _visibleWindows.Remove(kind);
                            return true;
                        }

                        if (_dialogueEditor != null && _dialogueEditor.Contains(pos))
                        {
                            // The dialogue editor also gets the keyboard and mouse state, so it
                            // can use modifier keys or button details beyond the press flag.
                            if (clickPressed && _dialogueEditor.HandleClick(pos, clickPressed, keyboard, mouse))
                            {
                                _editorDataDirty = true;
                                SaveGameData();
                                return true;
                            }
                            return true;
                        }
                        return false;
                    }

                case EditorWindowKind.PresenterEditor:
                    {
                        BringWindowToFront(kind);
                        var presenterClose = GetToolWindowCloseRect(kind);
                        if (presenterClose.Contains(pos) && clickPressed)
                        {
                            _visibleWindows.Remove(kind);
                            return true;
                        }

                        if (_presenterEditor != null && _presenterEditor.Contains(pos))
                        {
                            // The presenter editor follows the same pattern: a true result saves
                            // game data, and any event over the window is consumed.
                            if (clickPressed && _presenterEditor.HandleClick(pos, clickPressed, keyboard, mouse))
                            {
                                _editorDataDirty = true;
                                SaveGameData();
                                return true;
                            }
                            return true;
                        }
                        return false;
                    }

                case EditorWindowKind.GeneralSettings:
                    {
                        BringWindowToFront(kind);
                        var gsClose = GetToolWindowCloseRect(kind);
                        if (gsClose.Width > 0 && gsClose.Height > 0 && gsClose.Contains(pos) && clickPressed)
                        {
                            // Closing the window also closes the colour picker and hex editing, so
                            // they are not left open with no panel to host them.
                            _generalSettingsRoomTitleColorPickerOpen = false;
                            _generalSettingsRoomTitleColorHexEditing = false;
                            _visibleWindows.Remove(kind);
                            return true;
                        }

                        var gsPanelRect = GetGeneralSettingsPanelRect();
                        var gsPickRect = GetGeneralSettingsRoomTitleColorPickerRect();
                        // The picker rectangle counts as part of the window only while the picker
                        // is open. Otherwise a click where the picker would be falls through.
                        if (gsPanelRect.Contains(pos) || (_generalSettingsRoomTitleColorPickerOpen && gsPickRect.Contains(pos)))
                        {
                            if (clickPressed)
                            {
                                // The settings handler's result is ignored. Any fresh press over
                                // the panel is consumed.
                                TryHandleGeneralSettingsClick(pos);
                                return true;
                            }
                            return true;
                        }
                        return false;
                    }

                case EditorWindowKind.PlaylistEditor:
                    {
                        BringWindowToFront(kind);
                        var playlistClose = GetToolWindowCloseRect(kind);
                        if (playlistClose.Width > 0 && playlistClose.Height > 0 && playlistClose.Contains(pos) && clickPressed)
                        {
                            // The editor's Close is called before the window is hidden, and then
                            // the shared close handler runs, in the same order as a close reported
                            // by the editor itself below.
                            if (_videoPlaylistEditor != null)
                            {
                                _videoPlaylistEditor.Close();
                            }
                            _visibleWindows.Remove(kind);
                            HandlePlaylistEditorClosed();
                            return true;
                        }

                        // The editor must also report itself open; a closed editor does not
                        // capture clicks even while its kind is still visible.
                        if (_videoPlaylistEditor != null && _videoPlaylistEditor.IsOpen && _videoPlaylistEditor.Contains(pos))
                        {
                            if (!clickPressed)
                            {
                                return true;
                            }

                            var now = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
                            // This window shares the template-list double-click fields with the
                            // animated-entity list. The timestamp is updated before HandleClick,
                            // whether or not the click is consumed.
                            var isDoubleClick = pos == _templateListLastClickPos && (now - _templateListLastClickTime) < TemplateDoubleClickTime;
                            if (isDoubleClick)
                            {
                                _templateListLastClickPos = Point.Zero;
                                _templateListLastClickTime = 0f;
                            }
                            else
                            {
                                _templateListLastClickPos = pos;
                                _templateListLastClickTime = now;
                            }

                            var result = _videoPlaylistEditor.HandleClick(pos, clickPressed, isDoubleClick);
                            // The editor can close itself from within, for example with an
                            // internal button, so the window is hidden and the shared close
                            // handler runs here as well.
                            if (result.Closed)
                            {
                                _visibleWindows.Remove(kind);
                                HandlePlaylistEditorClosed();
                            }
                            if (result.DataChanged)
                            {
                                // Playlist changes only mark the room dirty; no save happens here.
                                _editorDirty = true;
                            }
                            return true;
                        }
                        return false;
                    }

                case EditorWindowKind.Flags:
                    {
                        BringWindowToFront(kind);
                        var flagsClose = GetToolWindowCloseRect(kind);
                        if (flagsClose.Width > 0 && flagsClose.Height > 0 && flagsClose.Contains(pos) && clickPressed)
                        {
                            _visibleWindows.Remove(kind);
                            return true;
                        }

                        // The flags window uses stored bounds rather than an editor object. A held
                        // button over it is consumed without acting.
                        if (_flagsWindowBounds.Contains(pos))
                        {
                            if (clickPressed)
                            {
                                HandleFlagsWindowClick(pos, keyboard, mouse);
                            }
                            return true;
                        }
                        return false;
                    }

                default:
                    // Any other window kind swallows the event, so clicks over windows without a
                    // handler never reach the room.
                    return true;
            }
        }

        /// <summary>
        /// Hover test used outside click routing. It reports true for any editor UI except the
        /// outliner, and here the dropdown buttons do count.
        /// </summary>
        private bool IsMouseOverEditorUiExcludingOutliner(Point pos)
        {
            if (GetTilesDropdownButtonRect().Contains(pos) || GetSpecialDropdownButtonRect().Contains(pos) || GetToolsDropdownButtonRect().Contains(pos) || GetToolsMenuDropdownButtonRect().Contains(pos))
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

            // Only check QuickPalette and TileInfo if in Room mode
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

                if (_tileContextMenuOpen && GetTileContextMenuRect(BuildTileContextMenuEntries()).Contains(pos))
                {
                    return true;
                }

                // The submenu counts only when the context menu is open and a submenu rectangle is
                // available.
                if (_tileContextMenuOpen && TryGetTileTriggersSubmenuRect(out var tileTriggerSubRect) && tileTriggerSubRect.Contains(pos))
                {
                    return true;
                }
            }

            if (_editorMode == EditorPlacementMode.GeneralSettings && GetGeneralSettingsPanelRect().Contains(pos))
            {
                return true;
            }

            // Palette windows count in every mode. Any window containing the point gives true.
            for (var wi = _editorPaletteWindows.Count - 1; wi >= 0; wi--)
            {
                if (_editorPaletteWindows[wi].Bounds.Contains(pos))
                {
                    return true;
                }
            }

            // Each tool editor counts only in its own placement mode, while the flags window
            // counts whenever it is in the visible set.
            if (_editorMode == EditorPlacementMode.Room && _animatedEntityEditor != null && _animatedEntityEditor.Contains(pos))
            {
                return true;
            }

            if (_editorMode == EditorPlacementMode.Triggers && _triggerEditor != null && _triggerEditor.Contains(pos))
            {
                return true;
            }

            if (_editorMode == EditorPlacementMode.Weather && _weatherEditor != null && _weatherEditor.Contains(pos))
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
        /// Builds one list row per animated-entity template, indexed in data order so a row index
        /// can be passed straight back to the select and delete helpers.
        /// </summary>
        private List<EntityListEntry> BuildAnimatedEntityListEntries()
        {
            var list = new List<EntityListEntry>();
            // The templates are ensured before they are read, so the loop never works on a
            // collection that was not set up.
            EnsureAnimatedEntityTemplates();

            for (var i = 0; i < _data.AnimatedEntityTemplates.Count; i++)
            {
                var entityData = _data.AnimatedEntityTemplates[i];
                // A blank active animation shows as "none". For example, template index 0 with
                // animation "idle" gives "T1. idle", and index 2 with no animation gives "T3.
                // none".
                var animLabel = string.IsNullOrWhiteSpace(entityData.ActiveAnimationId) ? "none" : entityData.ActiveAnimationId;
                var label = $"T{i + 1}. {animLabel}";
                list.Add(new EntityListEntry(i, -1, label));
            }

            return list;
        }

        /// <summary>
        /// Tells whether a trigger's events, conditions or actions name the given item id,
        /// comparing ids without regard to case.
        /// </summary>
        private static bool TriggerReferencesItem(TriggerData trigger, string itemId)
        {
            // A blank id matches nothing, so it never pairs up with triggers whose fields are also
            // blank.
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return false;
            }

            // Events are normalised before they are read, so every event shape is seen through the
            // same Events list.
            trigger.NormalizeEvents();

            foreach (var evt in trigger.Events)
            {
                // Type names are trimmed, lower-cased and have spaces turned into underscores, so
                // "Player Gets Item" and "player_gets_item" compare equal.
                var ev = (evt.TriggerEvent ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
                if (ev == "player_gets_item" || ev == "player_loses_item" || ev == "player_has_item")
                {
                    if (string.Equals(evt.TargetEntityId, itemId, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            foreach (var condition in trigger.Conditions)
            {
                var ct = (condition.Type ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
                if (ct == "player_has_item" || ct == "player_lacks_item")
                {
                    // Item conditions may carry the item in either Value or EntityId, so both
                    // fields are checked.
                    if (string.Equals(condition.Value, itemId, StringComparison.OrdinalIgnoreCase) || string.Equals(condition.EntityId, itemId, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            foreach (var action in trigger.Actions)
            {
                var at = (action.Type ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
                // Only these item-handling action types are checked, and only their EntityId
                // field.
                if (at == "give_item" || at == "take_item" || at == "move_item" || at == "consume_item" || at == "spawn_item_fall")
                {
                    if (string.Equals(action.EntityId, itemId, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes every trigger tied to an item: those listed on the item's AttachedTriggerIds and
        /// those whose contents name the item. It then clears references to the removed triggers.
        /// </summary>
        private void RemoveItemAndAssociatedTriggers(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return;
            }

            // The case-insensitive set removes duplicates when a trigger is both attached to the
            // item and refers to it.
            var triggerIdsToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var item = _data.Entities.FirstOrDefault(e => string.Equals(e.Id, itemId, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                foreach (var triggerId in item.AttachedTriggerIds)
                {
                    if (!string.IsNullOrWhiteSpace(triggerId))
                    {
                        triggerIdsToRemove.Add(triggerId);
                    }
                }
            }

            foreach (var trigger in _data.Triggers.Triggers)
            {
                // Triggers without an id are skipped, since removal works by id. Such triggers are
                // never removed here.
                if (string.IsNullOrWhiteSpace(trigger.Id))
                {
                    continue;
                }

                if (TriggerReferencesItem(trigger, itemId))
                {
                    triggerIdsToRemove.Add(trigger.Id);
                }
            }

            // When nothing matched, the function returns early and skips the cleanup pass, leaving
            // the data unchanged.
            if (triggerIdsToRemove.Count == 0)
            {
                return;
            }

            // A null id is compared as an empty string, which the set never holds, so id-less
            // triggers survive.
            _data.Triggers.Triggers.RemoveAll(t => triggerIdsToRemove.Contains(t.Id ?? string.Empty));
            CleanupTriggerReferences();
        }

        /// <summary>
        /// Rebuilds the set of surviving trigger ids, then drops every reference to a trigger that
        /// no longer exists. It is called after triggers are deleted, before the data is saved.
        /// </summary>
        private void CleanupTriggerReferences()
        {
            // Blank ids are left out, so a trigger without an id can never be treated as a valid
            // reference.
            var validTriggerIds = _data.Triggers.Triggers
                .Select(t => t.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var entity in _data.Entities)
            {
                // Blank entries are removed along with dangling ones, in both placed entity lists.
                entity.AttachedTriggerIds.RemoveAll(id => string.IsNullOrWhiteSpace(id) || !validTriggerIds.Contains(id));
            }

            foreach (var animatedEntity in _data.AnimatedEntities)
            {
                animatedEntity.AttachedTriggerIds.RemoveAll(id => string.IsNullOrWhiteSpace(id) || !validTriggerIds.Contains(id));
            }

            foreach (var trigger in _data.Triggers.Triggers)
            {
                foreach (var action in trigger.Actions)
                {
                    var at = (action.Type ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
                    // Only enable_trigger and disable_trigger actions use EntityId to name a
                    // trigger, so other action types keep their ids.
                    if (at != "enable_trigger" && at != "disable_trigger")
                    {
                        continue;
                    }

                    // A dangling target is blanked, not removed. For example, an enable_trigger
                    // action aimed at a deleted trigger keeps its place in the list with an empty
                    // EntityId. Targets that are already blank are left as they are.
                    if (!string.IsNullOrWhiteSpace(action.EntityId) && !validTriggerIds.Contains(action.EntityId))
                    {
                        action.EntityId = string.Empty;
                    }
                }
            }
        }

    }
}
