/*
 * Routes editor mouse input to whichever overlay or tool window is on top, and tests whether the
 * pointer is over any editor UI without acting on it. Input is checked in a fixed priority order:
 * the outliner's clear-room confirm dialog, the room-title colour picker, open dropdown lists, the
 * tiles preview, the top menu buttons, and then the topmost tool window. Edits made through a
 * window either mark the room dirty through _editorDirty or mark shared game data dirty through
 * _editorDataDirty and save it at once with SaveGameData. The rest of the file builds the
 * animated-template list labels, finds and deletes triggers that refer to an item id, and strips
 * trigger ids that no longer exist from entities and from other triggers.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.UI;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Returns true when the position belongs to editor UI, so the caller should not treat it as a
    /// world click. Many branches return true even when there is no fresh press, so simply hovering
    /// over a window also consumes the input. The order of the checks sets which surface wins where
    /// surfaces overlap.
    /// </summary>
    private bool TryHandleTopmostEditorWindowClick(Point pos, Room room, KeyboardState keyboard, MouseState mouse, MouseState prevMouse)
    {
        // A click is a press edge: the button is down this frame and was up last frame. Holding
        // the button across frames gives false, so the actions below run once per press.
        bool click = mouse.LeftButton == ButtonState.Pressed && prevMouse.LeftButton == ButtonState.Released;

        // Handle clear confirm dialog
        if (_outlinerClearRoomConfirmOpen && click && TryHandleOutlinerClearConfirmClick(pos, mouse))
        {
            // When the confirm handler declines the click, checking continues with the surfaces
            // below instead of stopping here.
            return true;
        }

        // Handle color picker closing logic - clicking outside panel and color picker closes it
        if (click && _generalSettingsRoomTitleColorPickerOpen)
        {
            // A click outside both the settings panel and the picker closes the picker. This step
            // does not return, so the same click is still routed to whatever lies under it.
            Rectangle panelRect = GetGeneralSettingsPanelRect();
            Rectangle pickerRect = GetGeneralSettingsRoomTitleColorPickerRect();
            if (!panelRect.Contains(pos) && !pickerRect.Contains(pos))
            {
                // ApplyGeneralSettingsRoomTitleColorPicker runs before the open and hex-editing
                // flags are cleared.
                ApplyGeneralSettingsRoomTitleColorPicker();
                _generalSettingsRoomTitleColorPickerOpen = false;
                _generalSettingsRoomTitleColorHexEditing = false;
            }
        }

        // Open dropdown lists are tested before any window, so a list lying over a window takes
        // the position. The list handler's result is returned as it is, even when it is false.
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

        // The tiles preview swallows the position without doing anything, so nothing beneath it
        // reacts.
        if (_tilesPreviewOpen && GetTilesPreviewRect().Contains(pos))
        {
            return true;
        }

        // Avoid consuming clicks on top menu buttons; let ClickEditor handle them first
        if (GetTilesDropdownButtonRect().Contains(pos) || GetSpecialDropdownButtonRect().Contains(pos) ||
            GetToolsDropdownButtonRect().Contains(pos) || GetToolsMenuDropdownButtonRect().Contains(pos))
        {
            // These button tests come after the open lists, so an open list that covers a menu
            // button still takes the click first.
            return false;
        }

        // A null result means no editor window is under the position, and the method then returns
        // false at the end.
        EditorWindowKind? topmostWindow = GetTopmostEditorWindowKindAt(pos);
        if (topmostWindow.HasValue)
        {
            // The first four kinds hand off entirely to their own handlers. Every kind after them
            // brings its window to the front here, checks its close box, and then consumes any
            // position inside its content.
            switch (topmostWindow.Value)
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
                        // Bringing the window to the front happens before the click test, so it
                        // happens whenever this branch is reached, whether or not the button was
                        // just pressed.
                        BringWindowToFront(topmostWindow.Value);
                        Rectangle animClose = GetToolWindowCloseRect(topmostWindow.Value);
                        // A close rectangle with no area means the window has no close box.
                        // Removing the kind from _visibleWindows is all that closing does here.
                        if (animClose.Width > 0 && animClose.Height > 0 && animClose.Contains(pos) && click)
                        {
                            _visibleWindows.Remove(topmostWindow.Value);
                            return true;
                        }
                        // Inside the editor, a non-click position is consumed at the end of this
                        // block. A click goes through a chain of handlers in priority order: the
                        // preview handle, a preview drag, the entity list, and finally the
                        // editor's general HandleClick.
                        if (_animatedEntityEditor != null && _animatedEntityEditor.Contains(pos))
                        {
                            if (click)
                            {
                                bool changedByPreview;
                                // When the preview handle takes the press, what changed decides
                                // where the change is stored. In EditSelected mode with a selected
                                // entity, the placed entity is refreshed and the room is marked
                                // dirty. Otherwise the template data was edited, so it is marked
                                // dirty and saved at once.
                                if (_animatedEntityEditor.HandlePreviewHandleDown(pos, click, _selectedAnimatedEntity,
                                        TryGetSpriteById, out changedByPreview))
                                {
                                    if (changedByPreview)
                                    {
                                        if (_animatedEntityEditor.EditSelected && _selectedAnimatedEntity != null)
                                        {
                                            // The animation cache is rebuilt before the active
                                            // animation is set again from the entity's own
                                            // ActiveAnimationId.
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

                                // Dragging from the preview only works in template mode. It
                                // switches on place mode, clears the current selection and starts
                                // an AnimatedEntity placement drag with no payload.
                                if (!_animatedEntityEditor.EditSelected && _animatedEntityEditor.StartPreviewDrag(pos, click))
                                {
                                    _animatedEntityEditor.PlaceMode = true;
                                    _selectedAnimatedEntity = null;
                                    BeginPlacementDrag(PlacementDragKind.AnimatedEntity, null);
                                    return true;
                                }

                                // The entries are rebuilt on every click, and building them also
                                // runs EnsureAnimatedEntityTemplates.
                                var animatedEntityEntries = BuildAnimatedEntityListEntries();
                                if (_animatedEntityEditor.IsOverEntityList(pos))
                                {
                                    if (_animatedEntityEditor.IsDeleteClick(pos))
                                    {
                                        // Delete acts on the editor's current SelectedEntityIndex,
                                        // not on the row under the pointer. A negative index means
                                        // nothing is selected, and the click then falls through to
                                        // HandleClick below.
                                        int selectedEntityIndex = _animatedEntityEditor.SelectedEntityIndex;
                                        if (selectedEntityIndex >= 0)
                                        {
                                            DeleteAnimatedTemplateByIndexSafe(selectedEntityIndex);
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        float now = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
                                        // A double click needs the exact same pixel within 0.3
                                        // seconds. For example, clicks at (40,120) at 5.00 s and
                                        // then at 5.20 s give 0.20 < 0.3, which is a double, but a
                                        // one-pixel move breaks it. With no game time yet, now is
                                        // 0.
                                        bool isDouble = pos == _templateListLastClickPos && (now - _templateListLastClickTime) < 0.3f;
                                        int clickedIndex = _animatedEntityEditor.HandleEntityListClick(pos, animatedEntityEntries, isDouble);
                                        if (clickedIndex >= 0)
                                        {
                                            if (!isDouble)
                                            {
                                                // The click position and time are recorded only when
                                                // the list reports a hit row, so clicks on empty
                                                // list space never start a double click. These
                                                // fields are shared with the playlist editor branch.
                                                _templateListLastClickPos = pos;
                                                _templateListLastClickTime = now;
                                            }
                                            else
                                            {
                                                // After a double click the tracking is reset, so a
                                                // third quick click starts a new sequence instead of
                                                // counting as another double.
                                                _templateListLastClickPos = Point.Zero;
                                                _templateListLastClickTime = 0f;
                                            }
                                            SelectAnimatedTemplateByIndex(clickedIndex);
                                            return true;
                                        }
                                    }
                                }

                                // The general handler's result is applied in this order: run its
                                // command, then select the entity it names, then store any data
                                // change. A negative SelectedEntityIndex means it named no entity.
                                AnimatedEntityEditor.UiResult animRes = _animatedEntityEditor.HandleClick(pos, click, _selectedAnimatedEntity,
                                    _editorSelectedSprite, TryGetSpriteById);
                                if (animRes.Consumed)
                                {
                                    HandleAnimatedEditorCommand(animRes.Command);
                                    if (animRes.SelectedEntityIndex >= 0)
                                    {
                                        SelectAnimatedTemplateByIndex(animRes.SelectedEntityIndex);
                                    }
                                    if (animRes.DataChanged)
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
                                }
                                return true;
                            }
                            return true;
                        }

                        return false;
                }
                case EditorWindowKind.TriggerEditor:
                {
                    BringWindowToFront(topmostWindow.Value);
                    Rectangle triggerClose = GetToolWindowCloseRect(topmostWindow.Value);
                    // This close test has no size check, unlike the animated-editor close test. It
                    // relies on Contains alone.
                    if (triggerClose.Contains(pos) && click)
                    {
                        _visibleWindows.Remove(topmostWindow.Value);
                        return true;
                    }
                    if (_triggerEditor != null && _triggerEditor.Contains(pos))
                    {
                        if (click)
                        {
                            // The trigger list keeps its own double-click fields, separate from
                            // the template list, with the same rule of the same pixel within 0.3
                            // seconds.
                            float now = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
                            bool isDouble = pos == _triggerListLastClickPos && (now - _triggerListLastClickTime) < 0.3f;
                            // The handler gets the full trigger set, freshly built lookup lists
                            // and the current room id. The click tracking below is updated only
                            // when the editor reports the click as consumed.
                            TriggerEditor.UiResult triggerRes = _triggerEditor.HandleClick(pos, click, _data.Triggers, BuildTriggerEditorLists(), room.Id, isDouble);
                            if (triggerRes.Consumed)
                            {
                                if (!isDouble)
                                {
                                    _triggerListLastClickPos = pos;
                                    _triggerListLastClickTime = now;
                                }
                                else
                                {
                                    _triggerListLastClickPos = Point.Zero;
                                    _triggerListLastClickTime = 0f;
                                }
                                if (triggerRes.DataChanged)
                                {
                                    // Dangling trigger ids are cleaned up before saving, so a
                                    // trigger deleted in the editor leaves no references in the
                                    // saved data.
                                    CleanupTriggerReferences();
                                    _editorDataDirty = true;
                                    SaveGameData();
                                }
                            }
                            return true;
                        }
                        return true;
                    }

                    return false;
                }
                case EditorWindowKind.WeatherEditor:
                {
                    BringWindowToFront(topmostWindow.Value);
                    Rectangle weatherClose = GetToolWindowCloseRect(topmostWindow.Value);
                    if (weatherClose.Contains(pos) && click)
                    {
                        _visibleWindows.Remove(topmostWindow.Value);
                        return true;
                    }
                    if (_weatherEditor != null && _weatherEditor.Contains(pos))
                    {
                        if (click)
                        {
                            // Weather edits go straight into _data.Weather. A change is saved at
                            // once, while test and stop requests go to the live weather system
                            // only when one exists.
                            WeatherEditor.UiResult weatherRes = _weatherEditor.HandleClick(pos, click, _data.Weather);
                            if (weatherRes.Consumed)
                            {
                                if (weatherRes.DataChanged)
                                {
                                    _editorDataDirty = true;
                                    SaveGameData();
                                }
                                if (weatherRes.TestEffect != null && _weatherSystem != null)
                                {
                                    // If a result asks to both test an effect and stop the
                                    // weather, the start runs first and the stop runs last.
                                    _weatherSystem.ForceStartWeatherEffect(weatherRes.TestEffect);
                                }
                                if (weatherRes.StopWeather && _weatherSystem != null)
                                {
                                    _weatherSystem.StopWeather();
                                }
                            }
                            return true;
                        }
                        return true;
                    }

                    return false;
                }
                case EditorWindowKind.CharacterEditor:
                {
                    BringWindowToFront(topmostWindow.Value);
                    Rectangle characterClose = GetToolWindowCloseRect(topmostWindow.Value);
                    if (characterClose.Contains(pos) && click)
                    {
                        _visibleWindows.Remove(topmostWindow.Value);
                        return true;
                    }
                    if (_characterEditor != null && _characterEditor.Contains(pos))
                    {
                        // This handler reports success as a plain bool, which means saved data
                        // changed. A false result still consumes the position.
                        if (click && _characterEditor.HandleClick(pos, click, TryGetSpriteById, _editorSelectedSprite))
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
                    BringWindowToFront(topmostWindow.Value);
                    Rectangle dialogueClose = GetToolWindowCloseRect(topmostWindow.Value);
                    if (dialogueClose.Contains(pos) && click)
                    {
                        _visibleWindows.Remove(topmostWindow.Value);
                        return true;
                    }
                    if (_dialogueEditor != null && _dialogueEditor.Contains(pos))
                    {
                        // The dialogue editor receives the raw keyboard and mouse states as well
                        // as the position. A true result means its data changed and must be saved.
                        if (click && _dialogueEditor.HandleClick(pos, click, keyboard, mouse))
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
                    BringWindowToFront(topmostWindow.Value);
                    Rectangle presenterClose = GetToolWindowCloseRect(topmostWindow.Value);
                    if (presenterClose.Contains(pos) && click)
                    {
                        _visibleWindows.Remove(topmostWindow.Value);
                        return true;
                    }
                    if (_presenterEditor != null && _presenterEditor.Contains(pos))
                    {
                        // Same pattern as the dialogue editor: a true result marks the data dirty
                        // and saves it, and a false result still consumes the click.
                        if (click && _presenterEditor.HandleClick(pos, click, keyboard, mouse))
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
                        BringWindowToFront(topmostWindow.Value);
                        Rectangle generalSettingsClose = GetToolWindowCloseRect(topmostWindow.Value);
                        if (generalSettingsClose.Width > 0 && generalSettingsClose.Height > 0 && generalSettingsClose.Contains(pos) && click)
                        {
                            // Close the color picker if it's open when closing settings window
                            _generalSettingsRoomTitleColorPickerOpen = false;
                            _generalSettingsRoomTitleColorHexEditing = false;
                            _visibleWindows.Remove(topmostWindow.Value);
                            return true;
                        }
                        Rectangle panelRect = GetGeneralSettingsPanelRect();
                        Rectangle pickerRect = GetGeneralSettingsRoomTitleColorPickerRect();
                        // The picker rectangle counts only while the picker is open. The result of
                        // TryHandleGeneralSettingsClick is ignored, and any position over either
                        // rectangle is consumed.
                        if (panelRect.Contains(pos) || (_generalSettingsRoomTitleColorPickerOpen && pickerRect.Contains(pos)))
                        {
                            if (click)
                            {
                                TryHandleGeneralSettingsClick(pos);
                            }
                            return true;
                        }
                        return false;
                    }
                case EditorWindowKind.PlaylistEditor:
                    {
                        BringWindowToFront(topmostWindow.Value);
                        Rectangle playlistEditorClose = GetToolWindowCloseRect(topmostWindow.Value);
                        if (playlistEditorClose.Width > 0 && playlistEditorClose.Height > 0 && playlistEditorClose.Contains(pos) && click)
                        {
                            // On close, the playlist editor is told to close before its window
                            // kind is removed and HandlePlaylistEditorClosed runs. The same
                            // removal and notification also run when a click inside the editor
                            // reports Closed.
                            if (_videoPlaylistEditor != null)
                            {
                                _videoPlaylistEditor.Close();
                            }
                            _visibleWindows.Remove(topmostWindow.Value);
                            HandlePlaylistEditorClosed();
                            return true;
                        }
                        // The editor must also report IsOpen. Otherwise positions over its stale
                        // bounds fall through and return false.
                        if (_videoPlaylistEditor != null && _videoPlaylistEditor.IsOpen && _videoPlaylistEditor.Contains(pos))
                        {
                            if (click)
                            {
                                // Unlike the trigger list, this branch updates the shared
                                // template-list click tracking before the handler runs, and it
                                // does so for every click inside the editor.
                                float nowDouble = (float)(_currentGameTime?.TotalGameTime.TotalSeconds ?? 0);
                                bool isDoubleClick = (pos == _templateListLastClickPos && (nowDouble - _templateListLastClickTime) < 0.3f);
                                if (!isDoubleClick)
                                {
                                    _templateListLastClickPos = pos;
                                    _templateListLastClickTime = nowDouble;
                                }
                                else
                                {
                                    _templateListLastClickPos = Point.Zero;
                                    _templateListLastClickTime = 0f;
                                }
                                VideoPlaylistEditor.UiResult result = _videoPlaylistEditor.HandleClick(pos, click, isDoubleClick);
                                if (result.Closed)
                                {
                                    _visibleWindows.Remove(topmostWindow.Value);
                                    HandlePlaylistEditorClosed();
                                }
                                if (result.DataChanged)
                                {
                                    // Playlist changes only mark the room dirty. They are not
                                    // written through SaveGameData here.
                                    _editorDirty = true;
                                }
                                return true;
                            }
                            return true;
                        }
                        return false;
                    }
                case EditorWindowKind.Flags:
                    {
                        BringWindowToFront(topmostWindow.Value);
                        Rectangle flagsClose = GetToolWindowCloseRect(topmostWindow.Value);
                        if (flagsClose.Width > 0 && flagsClose.Height > 0 && flagsClose.Contains(pos) && click)
                        {
                            _visibleWindows.Remove(topmostWindow.Value);
                            return true;
                        }
                        // The flags window hit area is the cached _flagsWindowBounds field instead
                        // of a bounds query on an editor object.
                        if (_flagsWindowBounds.Contains(pos))
                        {
                            if (click)
                                HandleFlagsWindowClick(pos, keyboard, mouse);
                            return true;
                        }
                        return false;
                    }
                default:
                    // Any other window kind consumes the position without further handling.
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Answers only whether the position is over editor UI, with no side effects. The outliner is
    /// deliberately left out. Several tests apply only in the matching placement mode, so a window
    /// drawn in another mode does not count here.
    /// </summary>
    private bool IsMouseOverEditorUiExcludingOutliner(Point pos)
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
        if (_editorMode == EditorPlacementMode.Tile)
        {
            if (GetQuickPaletteRect().Contains(pos))
                return true;
            if (GetTileInfoPanelRect().Contains(pos))
                return true;
            // The context menu's rectangle depends on its entries, so they are built just to size
            // the hit area.
            if (_tileContextMenuOpen && GetTileContextMenuRect(BuildTileContextMenuEntries()).Contains(pos))
                return true;
        }
        if (_editorMode == EditorPlacementMode.GeneralSettings && GetGeneralSettingsPanelRect().Contains(pos))
            return true;
        // Every palette window is tested, and a hit on any of them answers true, so the reverse
        // order does not change the result.
        for (int i = _editorPaletteWindows.Count - 1; i >= 0; i--)
        {
            if (_editorPaletteWindows[i].Bounds.Contains(pos))
                return true;
        }

        // Here the animated editor counts only in Tile mode, while click routing above handles it
        // whenever it is the topmost window.
        if (_editorMode == EditorPlacementMode.Tile && _animatedEntityEditor != null && _animatedEntityEditor.Contains(pos))
            return true;
        if (_editorMode == EditorPlacementMode.Triggers && _triggerEditor != null && _triggerEditor.Contains(pos))
            return true;
        if (_editorMode == EditorPlacementMode.Weather && _weatherEditor != null && _weatherEditor.Contains(pos))
            return true;
        if (_visibleWindows.Contains(EditorWindowKind.Flags) && _flagsWindowBounds.Contains(pos))
            return true;

        return false;
    }

    /// <summary>
    /// Produces one list row per animated template, in template order. Each row uses the template's
    /// zero-based index as its first value and -1 as its second.
    /// </summary>
    private List<Selvador.UI.EntityListEntry> BuildAnimatedEntityListEntries()
    {
        var entries = new List<Selvador.UI.EntityListEntry>();
        EnsureAnimatedEntityTemplates();

        for (int i = 0; i < _data.AnimatedEntityTemplates.Count; i++)
        {
            AnimatedEntityData data = _data.AnimatedEntityTemplates[i];
            string activeAnim = string.IsNullOrWhiteSpace(data.ActiveAnimationId) ? "none" : data.ActiveAnimationId;
            // Labels are one-based. For example, template 0 with active animation "walk" becomes
            // "T1. walk", and a blank id becomes "T1. none".
            string label = $"T{i + 1}. {activeAnim}";
            entries.Add(new Selvador.UI.EntityListEntry(
                i,
                -1,
                label));
        }

        return entries;
    }

    /// <summary>
    /// Reports whether a trigger mentions the item id in any item-related event, condition or
    /// action. Type strings are normalised by trimming, lowercasing and turning spaces into
    /// underscores, so " Player Gets Item" matches "player_gets_item". Id comparisons ignore case.
    /// </summary>
    private static bool TriggerReferencesItem(TriggerData trigger, string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return false;
        }

        // NormalizeEvents is called on the trigger passed in before its Events are read, so even
        // this check can alter the trigger.
        trigger.NormalizeEvents();
        foreach (TriggerEventData trEvent in trigger.Events)
        {
            string evType = (trEvent.TriggerEvent ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
            if (evType == "player_gets_item" || evType == "player_loses_item" || evType == "player_has_item")
            {
                // Events match on TargetEntityId only, whereas conditions below match on either
                // Value or EntityId.
                if (string.Equals(trEvent.TargetEntityId, itemId, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        foreach (TriggerConditionData cond in trigger.Conditions)
        {
            string condType = (cond.Type ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
            if (condType == "player_has_item" || condType == "player_lacks_item")
            {
                if (string.Equals(cond.Value, itemId, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(cond.EntityId, itemId, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        foreach (TriggerActionData action in trigger.Actions)
        {
            string actionType = (action.Type ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
            // Only these five action types are checked. Other actions that carry the same EntityId
            // do not count as a reference.
            if (actionType == "give_item" || actionType == "take_item" || actionType == "move_item" || actionType == "consume_item" || actionType == "spawn_item_fall")
            {
                if (string.Equals(action.EntityId, itemId, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Deletes every trigger tied to the item id, either because the entity lists it in
    /// AttachedTriggerIds or because the trigger refers to the item. Leftover references are then
    /// cleared. A blank id does nothing.
    /// </summary>
    private void RemoveItemAndAssociatedTriggers(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        // The set ignores case, so ids that differ only in case are removed together.
        var triggerIdsToRemove = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // 1. Collect triggers attached to the entity
        var entity = _data.Entities.FirstOrDefault(e => string.Equals(e.Id, itemId, System.StringComparison.OrdinalIgnoreCase));
        if (entity != null)
        {
            foreach (string triggerId in entity.AttachedTriggerIds)
            {
                if (!string.IsNullOrWhiteSpace(triggerId))
                {
                    triggerIdsToRemove.Add(triggerId);
                }
            }
        }

        // 2. Collect triggers that reference the item ID
        foreach (TriggerData trigger in _data.Triggers.Triggers)
        {
            // Triggers with a blank id are never scanned, so they can never be removed by this
            // method.
            if (string.IsNullOrWhiteSpace(trigger.Id))
                continue;

            if (TriggerReferencesItem(trigger, itemId))
            {
                triggerIdsToRemove.Add(trigger.Id);
            }
        }

        if (triggerIdsToRemove.Count == 0)
        {
            // When nothing matches, the method returns before any list is changed, and cleanup
            // does not run.
            return;
        }

        // Remove triggers from the main trigger data
        _data.Triggers.Triggers.RemoveAll(t => triggerIdsToRemove.Contains(t.Id ?? string.Empty));

        // Cleanup any remaining references to those trigger IDs across all entities and triggers
        CleanupTriggerReferences();
    }

    /// <summary>
    /// Rebuilds the set of valid trigger ids from the current trigger list, then removes any id
    /// that is blank or not in that set from entities, animated entities, and enable or disable
    /// actions. Callers run it after triggers are removed so that no reference outlives its
    /// trigger.
    /// </summary>
    private void CleanupTriggerReferences()
    {
        var validTriggerIds = new HashSet<string>(
            _data.Triggers.Triggers.Select(t => t.Id).Where(id => !string.IsNullOrWhiteSpace(id)),
            System.StringComparer.OrdinalIgnoreCase);

        // 1. Remove dangling references in entities
        foreach (EntityData entity in _data.Entities)
        {
            // Blank entries in AttachedTriggerIds are removed as well as unknown ids, so the lists
            // are left holding only existing ids.
            entity.AttachedTriggerIds.RemoveAll(id => string.IsNullOrWhiteSpace(id) || !validTriggerIds.Contains(id));
        }

        // 2. Remove dangling references in animated entities
        foreach (AnimatedEntityData animEntity in _data.AnimatedEntities)
        {
            // Only _data.AnimatedEntities is cleaned here. _data.AnimatedEntityTemplates is not
            // touched.
            animEntity.AttachedTriggerIds.RemoveAll(id => string.IsNullOrWhiteSpace(id) || !validTriggerIds.Contains(id));
        }

        // 3. Remove dangling references in triggers
        foreach (TriggerData trigger in _data.Triggers.Triggers)
        {
            foreach (TriggerActionData action in trigger.Actions)
            {
                string type = (action.Type ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
                if (type == "enable_trigger" || type == "disable_trigger")
                {
                    // An enable or disable action that points at a missing trigger has its
                    // EntityId cleared to empty, but the action itself is kept. Blank targets are
                    // left as they are.
                    if (!string.IsNullOrWhiteSpace(action.EntityId) && !validTriggerIds.Contains(action.EntityId))
                    {
                        action.EntityId = string.Empty;
                    }
                }
            }
        }
    }
}
