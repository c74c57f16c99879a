/*
 * Routes mouse clicks on the editor's tile info panel to the active selection: a tile group, a
 * tile, an item or an animated entity. Each click becomes a change to an inline editor, a
 * dropdown, a color picker or a +/- value row. Clicks are tested in a fixed order: group name
 * field, overlay popups, item dialogue and teleport rows, attached-trigger section, color and tint
 * rows, playlist row, generic +/- buttons, and finally the send-back and send-front buttons. Tile
 * changes are saved through the room map, and item and entity changes through the game data. Key
 * presses for the hex and teleport fields are read against the same editing flags these clicks
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.Video;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Returns false only when the tile info window is not topmost at the point, the point is
    /// outside the panel, or nothing is selected. Every other click inside the panel is consumed,
    /// even when it hits no control, so it never reaches whatever lies behind the panel.
    /// </summary>
    private bool TryHandleTileInfoPanelClick(Point pos, Room room)
    {
        EditorWindowKind? topmostWindow = GetTopmostEditorWindowKindAt(pos);
        if (topmostWindow != EditorWindowKind.TileInfo) return false;
        Rectangle panelRect = GetTileInfoPanelRect();
        if (!panelRect.Contains(pos)) return false;
        BringWindowToFront(EditorWindowKind.TileInfo);
        // The layout is rebuilt from the current panel rectangle on every click, so every row and
        // button rectangle below matches what is drawn this frame.
        TileInfoPanelLayout layout = BuildTileInfoPanelLayout(panelRect);

        // A selected group takes precedence over any tile, item or entity selection. While a group
        // is selected, the panel only offers the name field.
        if (_selectedGroup != null)
        {
            // The name field is 10 px below the header, inset 8 px on each side and 18 px tall.
            // For a panel at X = 100 with width 200, it spans X 108 to 292.
            int nameTop = layout.HeaderRect.Bottom + 10;
            Rectangle nameField = new(panelRect.X + 8, nameTop, panelRect.Width - 16, 18);
            if (nameField.Contains(pos))
            {
                // Initialises the buffer only when editing is not already active. A second click
                // in the field keeps the typed text and the caret where they are.
                if (!_groupNameEditing)
                {
                    _groupNameEditing = true;
                    _groupNameText = _selectedGroup.Name;
                    _groupNameCaretPosition = _groupNameText.Length;
                    _groupNameCaretBlinkTimer = 0f;
                }
                return true;
            }
            // A click anywhere else in the panel while the name is being edited ends the edit.
            // That click does nothing else.
            if (_groupNameEditing)
            {
                FinishGroupNameEditing(room);
                return true;
            }
            return true;
        }

        // With nothing selected, every picker and popup flag is cleared so no stale overlay
        // survives. Returning false lets the click fall through to other handlers.
        if (_selectedTile == null && _selectedItem == null && _selectedAnimatedEntity == null)
        {
            _tileTintPickerOpen = false;
            _tileTintPickerTarget = TileInfoTintTarget.None;
            _tileTintDragActive = false;
            _tileTintDragStartColor = null;
            _colorReplacePopupOpen = false;
            _colorReplacePickerOpen = false;
            _colorReplacePickerDragActive = false;
            return false;
        }
        bool changed = false;
        // The persisted entity is found by Id. If there is no matching entry, itemData stays null,
        // no item rows are built and the item branch below is skipped.
        EntityData itemData = _selectedItem != null
            ? _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id)
            : null;
        AnimatedEntityData animatedEntityData = _selectedAnimatedEntity?.Data;
        // Row precedence is tile, then item, then animated entity. Only one row set is built, and
        // the row indices used below all refer to it.
        List<TileInfoRow> rows = _selectedTile != null
            ? BuildTileInfoRows(_selectedTile)
            : itemData != null && _selectedItem != null
                ? BuildItemInfoRows(_selectedItem, itemData)
                : animatedEntityData != null && _selectedAnimatedEntity != null
                    ? BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animatedEntityData)
                    : new List<TileInfoRow>();
        // Scroll is clamped against the row count before any row rectangle is computed. Otherwise
        // a stale scroll offset could place the hit rectangles on rows that no longer exist.
        ClampTileInfoScroll(layout, rows.Count);

        // The color-replace popup and the tint picker are drawn over the rows, so they get the
        // click before any row underneath.
        if (TryHandleColorReplacePopupClick(pos, room, layout, rows))
            return true;
        if (TryHandleTileTintPickerClick(pos, room, layout, rows, itemData, animatedEntityData))
            return true;

        if (_selectedItem != null && itemData != null)
        {
            TryGetItemInfoRowIndices(rows, out int pickupRowIndex, out int dropRowIndex, out int teleportRoomRowIndex, out int teleportXRowIndex, out int teleportYRowIndex);
            TryGetTriggerSectionInfo(rows, out int triggerSectionToggleRowIndex, out int triggerSectionStartIndex, out int triggerSectionCount);
            int colorReplaceRowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
            int tintRowIndex = FindRowIndexByPrefix(rows, "Tint:");
            List<string> availableDialogues = GetOrderedDialogueIds();
            // The open dialogue dropdown hangs under the pickup row or the drop row, depending on
            // which one opened it. Its rectangle is sized from the number of dialogue options.
            if (_itemDialogueDropdownOpen)
            {
                int dropdownRowIndex = _itemDialogueDropdownForPickup ? pickupRowIndex : dropRowIndex;
                Rectangle dropdownRect = GetItemDialogueDropdownRect(layout, dropdownRowIndex, availableDialogues.Count);
                if (dropdownRect.Contains(pos))
                {
                    // The 2 px offset skips the dropdown's top edge. Example: RowHeight 18, scroll
                    // 3, click 40 px below the top: localY 38, visibleIndex 2, option 5.
                    int localY = pos.Y - dropdownRect.Y - 2;
                    if (localY >= 0)
                    {
                        int visibleIndex = localY / layout.RowHeight;
                        int optionIndex = visibleIndex + _itemDialogueDropdownScroll;
                        if (optionIndex >= 0 && optionIndex < availableDialogues.Count)
                        {
                            string selectedDialogueId = availableDialogues[optionIndex];
                            if (_itemDialogueDropdownForPickup)
                            {
                                // The dialogue is written to the persisted data and to the live
                                // item, so the change takes effect in play without reloading.
                                itemData.PickupDialogueId = selectedDialogueId;
                                _selectedItem.PickupDialogueId = selectedDialogueId;
                            }
                            else
                            {
                                itemData.DropDialogueId = selectedDialogueId;
                                _selectedItem.DropDialogueId = selectedDialogueId;
                            }
                            _itemDialogueDropdownOpen = false;
                            // The dirty flag is raised only for the duration of the save and
                            // cleared right after. The same bracket is used for every save in this
                            // class.
                            _editorDirty = true;
                            SaveGameData();
                            _editorDirty = false;
                            return true;
                        }
                    }
                }
                else
                {
                    // A click outside the open dropdown closes it but is not consumed. The same
                    // click goes on to be tested against the rows below, so it can open another
                    // control at once. A click inside the dropdown that misses an option also
                    // falls through.
                    _itemDialogueDropdownOpen = false;
                }
            }

            // Opening either dialogue dropdown resets its scroll and leaves any teleport field
            // edit without committing it.
            if (pickupRowIndex >= 0 && GetTileInfoRowLabelRect(layout, pickupRowIndex).Contains(pos))
            {
                _itemDialogueDropdownOpen = true;
                _itemDialogueDropdownForPickup = true;
                _itemDialogueDropdownScroll = 0;
                _itemTeleportEditing = false;
                return true;
            }
            if (dropRowIndex >= 0 && GetTileInfoRowLabelRect(layout, dropRowIndex).Contains(pos))
            {
                _itemDialogueDropdownOpen = true;
                _itemDialogueDropdownForPickup = false;
                _itemDialogueDropdownScroll = 0;
                _itemTeleportEditing = false;
                return true;
            }
            // Field codes 1, 2 and 3 stand for teleport room, Tx and Ty. TryCommitItemTeleportEdit
            // switches on the same codes.
            if (teleportRoomRowIndex >= 0 && GetTileInfoRowLabelRect(layout, teleportRoomRowIndex).Contains(pos))
            {
                if (_itemTeleportEditing) TryCommitItemTeleportEdit();
                StartItemTeleportFieldEdit(1, itemData.TeleportRoom);
                return true;
            }
            if (teleportXRowIndex >= 0 && GetTileInfoRowLabelRect(layout, teleportXRowIndex).Contains(pos))
            {
                if (_itemTeleportEditing) TryCommitItemTeleportEdit();
                StartItemTeleportFieldEdit(2, itemData.Tx);
                return true;
            }
            if (teleportYRowIndex >= 0 && GetTileInfoRowLabelRect(layout, teleportYRowIndex).Contains(pos))
            {
                if (_itemTeleportEditing) TryCommitItemTeleportEdit();
                StartItemTeleportFieldEdit(3, itemData.Ty);
                return true;
            }
            // The color-replace popup and the tint picker are never open together. Opening one
            // clears the other's open, drag and hex-edit state, and a second click on the row
            // closes the popup again.
            if (colorReplaceRowIndex >= 0 && GetTileInfoRowLabelRect(layout, colorReplaceRowIndex).Contains(pos))
            {
                _tileTintPickerOpen = false;
                _tileTintDragActive = false;
                _tileTintDragStartColor = null;
                _tileTintHexEditing = false;
                _colorReplacePopupOpen = !_colorReplacePopupOpen;
                _colorReplacePickerOpen = false;
                _colorReplacePickerDragActive = false;
                _colorReplaceHexEditing = false;
                if (_colorReplacePopupOpen)
                {
                    _colorReplacePopupScroll = 0;
                }
                return true;
            }
            if (tintRowIndex >= 0 && GetTileInfoRowLabelRect(layout, tintRowIndex).Contains(pos))
            {
                _colorReplacePopupOpen = false;
                _colorReplacePickerOpen = false;
                _colorReplacePickerDragActive = false;
                _colorReplaceHexEditing = false;
                // Opens the picker for the item when it is closed or open for another target, and
                // closes it only when it is already open for the item. A click on Tint while the
                // fill picker is open therefore switches targets instead of closing.
                _tileTintPickerOpen = !_tileTintPickerOpen || _tileTintPickerTarget != TileInfoTintTarget.Item;
                _tileTintPickerTarget = _tileTintPickerOpen ? TileInfoTintTarget.Item : TileInfoTintTarget.None;
                if (!_tileTintPickerOpen)
                {
                    _tileTintDragActive = false;
                    _tileTintDragStartColor = null;
                    _tileTintHexEditing = false;
                }
                else
                {
                    // Captures the current tint as the drag start color and seeds the hex text
                    // from it, or from white when there is none. Clearing replace-on-type makes
                    // typed hex digits append to that text instead of replacing it.
                    _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, itemData, animatedEntityData);
                    _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                    _tileTintHexReplaceOnType = false;
                }
                return true;
            }

            // Any click that reaches this point commits the pending teleport field. Clicking
            // elsewhere in the panel saves the edit the same way Enter does.
            if (_itemTeleportEditing)
            {
                TryCommitItemTeleportEdit();
                StopItemTeleportFieldEdit();
            }

            if (triggerSectionToggleRowIndex >= 0)
            {
                List<string> availableTriggerIds = GetAvailableTriggerIdsForAttach(itemData.AttachedTriggerIds);
                // Keeps the selected trigger index inside the attached list. With 3 triggers the
                // range is 0 to 2. With none, both bounds are -1, so the index becomes -1 and
                // Math.Clamp never gets a minimum above its maximum.
                _selectedItemAttachedTriggerIndex = Math.Clamp(_selectedItemAttachedTriggerIndex, triggerSectionCount > 0 ? 0 : -1, triggerSectionCount - 1);
                Rectangle plusRect = GetTileInfoRowPlus(layout, triggerSectionToggleRowIndex);
                Rectangle minusRect = GetTileInfoRowMinus(layout, triggerSectionToggleRowIndex);
                Rectangle toggleRect = GetTileInfoRowLabelRect(layout, triggerSectionToggleRowIndex);
                // A single dropdown flag pair is shared between items and animated entities.
                // _attachedTriggerDropdownForItem decides which branch owns the open dropdown.
                if (_attachedTriggerDropdownOpen && _attachedTriggerDropdownForItem)
                {
                    Rectangle dropdownRect = GetAttachedTriggerDropdownRect(layout, triggerSectionToggleRowIndex, availableTriggerIds.Count);
                    if (dropdownRect.Contains(pos))
                    {
                        int localY = pos.Y - dropdownRect.Y - 2;
                        if (localY >= 0)
                        {
                            int visibleIndex = localY / layout.RowHeight;
                            int optionIndex = visibleIndex + _attachedTriggerDropdownScroll;
                            if (optionIndex >= 0 && optionIndex < availableTriggerIds.Count)
                            {
                                bool attachTriggerChanged = AddAttachedTrigger(itemData, _selectedItem, availableTriggerIds[optionIndex]);
                                _attachedTriggerDropdownOpen = false;
                                // Adding a trigger returns whether anything changed.
                                // HandleTileInfoRowResult saves only in that case.
                                return HandleTileInfoRowResult(room, attachTriggerChanged);
                            }
                        }
                        // A click inside the dropdown that misses an option is still consumed, so
                        // the dropdown stays open.
                        return true;
                    }
                    // Clicks on the section label or the plus button leave the dropdown open, so
                    // the plus handling below can reopen it with its scroll reset instead of
                    // closing it.
                    if (!toggleRect.Contains(pos) && !plusRect.Contains(pos))
                    {
                        _attachedTriggerDropdownOpen = false;
                    }
                }

                if (plusRect.Contains(pos))
                {
                    // The dropdown opens only when there is a trigger left to attach. The click is
                    // consumed either way.
                    if (availableTriggerIds.Count > 0)
                    {
                        _attachedTriggerDropdownOpen = true;
                        _attachedTriggerDropdownForItem = true;
                        _attachedTriggerDropdownScroll = 0;
                    }
                    return true;
                }
                if (minusRect.Contains(pos))
                {
                    // Removal acts on the selected attached trigger index, which the row clicks
                    // below set.
                    bool removeTriggerChanged = RemoveSelectedAttachedTrigger(itemData, _selectedItem);
                    return HandleTileInfoRowResult(room, removeTriggerChanged);
                }
                // Attached trigger rows are consecutive, starting at triggerSectionStartIndex.
                // Clicking one selects it for the minus button.
                for (int i = 0; i < triggerSectionCount; i++)
                {
                    int triggerRowIndex = triggerSectionStartIndex + i;
                    if (GetTileInfoRowLabelRect(layout, triggerRowIndex).Contains(pos))
                    {
                        _selectedItemAttachedTriggerIndex = i;
                        return true;
                    }
                }
            }
        }

        // Animated entities get the same color-replace, tint and trigger handling as items, but no
        // dialogue or teleport rows. The shared trigger dropdown counts as theirs only when its
        // for-item flag is false.
        if (_selectedAnimatedEntity != null && animatedEntityData != null)
        {
            int colorReplaceRowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
            int tintRowIndex = FindRowIndexByPrefix(rows, "Tint:");
            if (colorReplaceRowIndex >= 0 && GetTileInfoRowLabelRect(layout, colorReplaceRowIndex).Contains(pos))
            {
                _tileTintPickerOpen = false;
                _tileTintDragActive = false;
                _tileTintDragStartColor = null;
                _tileTintHexEditing = false;
                _colorReplacePopupOpen = !_colorReplacePopupOpen;
                _colorReplacePickerOpen = false;
                _colorReplacePickerDragActive = false;
                _colorReplaceHexEditing = false;
                if (_colorReplacePopupOpen)
                {
                    _colorReplacePopupScroll = 0;
                }
                return true;
            }
            if (tintRowIndex >= 0 && GetTileInfoRowLabelRect(layout, tintRowIndex).Contains(pos))
            {
                _colorReplacePopupOpen = false;
                _colorReplacePickerOpen = false;
                _colorReplacePickerDragActive = false;
                _colorReplaceHexEditing = false;
                // Same toggle rule as for items: the picker closes only when it is already open
                // for AnimatedEntity, and any other state opens it for AnimatedEntity.
                _tileTintPickerOpen = !_tileTintPickerOpen || _tileTintPickerTarget != TileInfoTintTarget.AnimatedEntity;
                _tileTintPickerTarget = _tileTintPickerOpen ? TileInfoTintTarget.AnimatedEntity : TileInfoTintTarget.None;
                if (!_tileTintPickerOpen)
                {
                    _tileTintDragActive = false;
                    _tileTintDragStartColor = null;
                    _tileTintHexEditing = false;
                }
                else
                {
                    _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, itemData, animatedEntityData);
                    _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                    _tileTintHexReplaceOnType = false;
                }
                return true;
            }

            // Trigger section indices are computed here from the same row list, because the item
            // branch's locals are out of scope.
            TryGetTriggerSectionInfo(rows, out int triggerSectionToggleRowIndex, out int triggerSectionStartIndex, out int triggerSectionCount);
            if (triggerSectionToggleRowIndex >= 0)
            {
                List<string> availableTriggerIds = GetAvailableTriggerIdsForAttach(animatedEntityData.AttachedTriggerIds);
                _selectedAnimatedAttachedTriggerIndex = Math.Clamp(_selectedAnimatedAttachedTriggerIndex, triggerSectionCount > 0 ? 0 : -1, triggerSectionCount - 1);
                Rectangle plusRect = GetTileInfoRowPlus(layout, triggerSectionToggleRowIndex);
                Rectangle minusRect = GetTileInfoRowMinus(layout, triggerSectionToggleRowIndex);
                Rectangle toggleRect = GetTileInfoRowLabelRect(layout, triggerSectionToggleRowIndex);
                if (_attachedTriggerDropdownOpen && !_attachedTriggerDropdownForItem)
                {
                    Rectangle dropdownRect = GetAttachedTriggerDropdownRect(layout, triggerSectionToggleRowIndex, availableTriggerIds.Count);
                    if (dropdownRect.Contains(pos))
                    {
                        int localY = pos.Y - dropdownRect.Y - 2;
                        if (localY >= 0)
                        {
                            int visibleIndex = localY / layout.RowHeight;
                            int optionIndex = visibleIndex + _attachedTriggerDropdownScroll;
                            if (optionIndex >= 0 && optionIndex < availableTriggerIds.Count)
                            {
                                bool attachTriggerChanged = AddAttachedTrigger(animatedEntityData, _selectedAnimatedEntity, availableTriggerIds[optionIndex]);
                                _attachedTriggerDropdownOpen = false;
                                return HandleTileInfoRowResult(room, attachTriggerChanged);
                            }
                        }
                        return true;
                    }
                    if (!toggleRect.Contains(pos) && !plusRect.Contains(pos))
                    {
                        _attachedTriggerDropdownOpen = false;
                    }
                }
                if (plusRect.Contains(pos))
                {
                    if (availableTriggerIds.Count > 0)
                    {
                        _attachedTriggerDropdownOpen = true;
                        _attachedTriggerDropdownForItem = false;
                        _attachedTriggerDropdownScroll = 0;
                    }
                    return true;
                }
                if (minusRect.Contains(pos))
                {
                    bool removeTriggerChanged = RemoveSelectedAttachedTrigger(animatedEntityData, _selectedAnimatedEntity);
                    return HandleTileInfoRowResult(room, removeTriggerChanged);
                }
                for (int i = 0; i < triggerSectionCount; i++)
                {
                    int triggerRowIndex = triggerSectionStartIndex + i;
                    if (GetTileInfoRowLabelRect(layout, triggerRowIndex).Contains(pos))
                    {
                        _selectedAnimatedAttachedTriggerIndex = i;
                        return true;
                    }
                }
            }
        }

        // Tile rows add a playlist opener and separate fill, water and stroke color targets to the
        // shared color-replace and tint handling.
        if (_selectedTile != null)
        {
            int playlistRowIndex = FindRowIndexByPrefix(rows, "Playlist:");
            int colorReplaceRowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
            int tintRowIndex = FindRowIndexByPrefix(rows, "Tint:");
            int fillRowIndex = FindRowIndexByPrefix(rows, "Fill Color:");
            int waterRowIndex = FindRowIndexByPrefix(rows, "Water Color:");
            int strokeRowIndex = FindRowIndexByPrefix(rows, "Stroke Color:");
            // The playlist row opens the separate playlist editor window. Changes there are
            // written back to the tile in HandlePlaylistEditorClosed.
            if (playlistRowIndex >= 0 && GetTileInfoRowLabelRect(layout, playlistRowIndex).Contains(pos))
            {
                OpenVideoPlaylistEditor(_selectedTile);
                return true;
            }
            if (colorReplaceRowIndex >= 0 && GetTileInfoRowLabelRect(layout, colorReplaceRowIndex).Contains(pos))
            {
                _tileTintPickerOpen = false;
                _tileTintDragActive = false;
                _tileTintDragStartColor = null;
                _tileTintHexEditing = false;
                _colorReplacePopupOpen = !_colorReplacePopupOpen;
                _colorReplacePickerOpen = false;
                _colorReplacePickerDragActive = false;
                _colorReplaceHexEditing = false;
                if (_colorReplacePopupOpen)
                {
                    _colorReplacePopupScroll = 0;
                }
                return true;
            }
            if (tintRowIndex >= 0 && GetTileInfoRowLabelRect(layout, tintRowIndex).Contains(pos))
            {
                _colorReplacePopupOpen = false;
                _colorReplacePickerOpen = false;
                _colorReplacePickerDragActive = false;
                _colorReplaceHexEditing = false;
                _tileTintPickerOpen = !_tileTintPickerOpen || _tileTintPickerTarget != TileInfoTintTarget.Tile;
                _tileTintPickerTarget = _tileTintPickerOpen ? TileInfoTintTarget.Tile : TileInfoTintTarget.None;
                if (!_tileTintPickerOpen)
                {
                    _tileTintDragActive = false;
                    _tileTintDragStartColor = null;
                    _tileTintHexEditing = false;
                }
                else
                {
                    _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, itemData, animatedEntityData);
                    _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                    _tileTintHexReplaceOnType = false;
                }
                return true;
            }
            // Fill Color and Water Color both edit the TileFill target. Clicking one while the
            // picker is open for the other closes the picker instead of switching.
            if ((fillRowIndex >= 0 && GetTileInfoRowLabelRect(layout, fillRowIndex).Contains(pos)) ||
                (waterRowIndex >= 0 && GetTileInfoRowLabelRect(layout, waterRowIndex).Contains(pos)))
            {
                _colorReplacePopupOpen = false;
                _colorReplacePickerOpen = false;
                _colorReplacePickerDragActive = false;
                _colorReplaceHexEditing = false;
                _tileTintPickerOpen = !_tileTintPickerOpen || _tileTintPickerTarget != TileInfoTintTarget.TileFill;
                _tileTintPickerTarget = _tileTintPickerOpen ? TileInfoTintTarget.TileFill : TileInfoTintTarget.None;
                if (!_tileTintPickerOpen)
                {
                    _tileTintDragActive = false;
                    _tileTintDragStartColor = null;
                    _tileTintHexEditing = false;
                }
                else
                {
                    _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, itemData, animatedEntityData);
                    _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                    _tileTintHexReplaceOnType = false;
                }
                return true;
            }
            if (strokeRowIndex >= 0 && GetTileInfoRowLabelRect(layout, strokeRowIndex).Contains(pos))
            {
                _colorReplacePopupOpen = false;
                _colorReplacePickerOpen = false;
                _colorReplacePickerDragActive = false;
                _colorReplaceHexEditing = false;
                _tileTintPickerOpen = !_tileTintPickerOpen || _tileTintPickerTarget != TileInfoTintTarget.TileStroke;
                _tileTintPickerTarget = _tileTintPickerOpen ? TileInfoTintTarget.TileStroke : TileInfoTintTarget.None;
                if (!_tileTintPickerOpen)
                {
                    _tileTintDragActive = false;
                    _tileTintDragStartColor = null;
                    _tileTintHexEditing = false;
                }
                else
                {
                    _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, itemData, animatedEntityData);
                    _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                    _tileTintHexReplaceOnType = false;
                }
                return true;
            }
        }

        // Generic value rows. The first row whose minus or plus rectangle contains the point runs
        // its delegate, and the delegate's return value decides whether anything is saved.
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Decrement != null)
            {
                Rectangle minusRect = GetTileInfoRowMinus(layout, i);
                if (minusRect.Contains(pos))
                {
                    changed = rows[i].Decrement();
                    return HandleTileInfoRowResult(room, changed);
                }
            }
            if (rows[i].Increment != null)
            {
                Rectangle plusRect = GetTileInfoRowPlus(layout, i);
                if (plusRect.Contains(pos))
                {
                    changed = rows[i].Increment();
                    return HandleTileInfoRowResult(room, changed);
                }
            }
        }

        // The layering buttons are tested last, so a row control overlapping them takes the click
        // first.
        Rectangle sendBackRect = layout.SendBackRect;
        if (sendBackRect.Contains(pos))
        {
            SendSelectedTileToBack(room);
            return true;
        }
        Rectangle sendFrontRect = layout.SendFrontRect;
        if (sendFrontRect.Contains(pos))
        {
            SendSelectedTileToFront(room);
            return true;
        }
        // Clicks inside the panel that hit no control are swallowed and change nothing.
        return true;
    }

    /// <summary>
    /// Always returns true, so the click counts as handled even when nothing changed. Tile changes
    /// normalise the transform and save the current room map. Item and entity changes save the game
    /// data instead.
    /// </summary>
    private bool HandleTileInfoRowResult(Room room, bool changed)
    {
        if (!changed) return true;
        if (_selectedTile != null)
        {
            NormalizeTileTransform(_selectedTile);
            _editorDirty = true;
            SaveCurrentRoomMap(room, true);
            _editorDirty = false;
            return true;
        }
        _editorDirty = true;
        SaveGameData();
        _editorDirty = false;
        return true;
    }

    /// <summary>
    /// Only video tiles have a playlist. A tile that still holds a single path and loop flag gets a
    /// playlist built from them on first open. The editor is created once and reused, and it
    /// receives the usage counter as a callback.
    /// </summary>
    private void OpenVideoPlaylistEditor(TileInstance tile)
    {
        if (tile.Kind != TileKind.Video) return;
        if (tile.VideoPlaylist == null) tile.VideoPlaylist = VideoPlaylistData.FromLegacy(tile.VideoPath, tile.VideoLoop);
        _videoPlaylistEditor ??= new VideoPlaylistEditor(_pixel, _editorBitmapFont, _videoPlaybackService, CountVideoUsageAcrossWorld);
        _videoPlaylistEditor.Open(tile.VideoPlaylist);
        _visibleWindows.Add(EditorWindowKind.PlaylistEditor);
        BringWindowToFront(EditorWindowKind.PlaylistEditor);
    }

    /// <summary>
    /// Counts how many playlist entries or legacy video paths across all rooms refer to the given
    /// path, ignoring case. A tile with non-empty playlists is counted by its entries, so one tile
    /// listing the path in two groups adds 2. Its legacy VideoPath is counted only when there are
    /// no playlists. A blank path or no world gives 0.
    /// </summary>
    private int CountVideoUsageAcrossWorld(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || _world == null) return 0;
        int total = 0;
        foreach (var room in _world.Rooms)
        {
            // Rooms without a map or tile list are skipped, not treated as an error.
            if (room?.Map?.Tiles == null) continue;
            foreach (var tile in room.Map.Tiles)
            {
                if (tile.Kind != TileKind.Video) continue;
                if (tile.VideoPlaylist?.Playlists != null && tile.VideoPlaylist.Playlists.Count > 0)
                {
                    foreach (var group in tile.VideoPlaylist.Playlists)
                    {
                        if (group?.Videos == null) continue;
                        foreach (var entry in group.Videos)
                        {
                            if (entry != null && string.Equals(entry.VideoPath, relativePath, StringComparison.OrdinalIgnoreCase)) total++;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(tile.VideoPath) && string.Equals(tile.VideoPath, relativePath, StringComparison.OrdinalIgnoreCase))
                {
                    total++;
                }
            }
        }
        return total;
    }

    /// <summary>
    /// Runs when the playlist editor closes. For a selected video tile it copies the playlist's
    /// display path and loop state back into the single-path fields. The loop flag is true only
    /// when LoopCount is 0.
    /// </summary>
    private void HandlePlaylistEditorClosed()
    {
        if (_selectedTile != null && _selectedTile.Kind == TileKind.Video)
        {
            VideoPlaylistData playlist = _selectedTile.VideoPlaylist;
            if (playlist != null)
            {
                _selectedTile.VideoPath = playlist.GetDisplayVideoPath();
                _selectedTile.VideoLoop = playlist.LoopCount == 0;
            }
            // The renderer's cached video state for the tile is invalidated, so playback picks up
            // the edited playlist.
            _tilemapRenderer?.InvalidateVideoTileState(_selectedTile);
            // The save targets the world's current room. Without a current room the tile fields
            // are still updated, but nothing is saved.
            Room room = _world?.CurrentRoom;
            if (room != null)
            {
                _editorDirty = true;
                SaveCurrentRoomMap(room, true);
                _editorDirty = false;
            }
        }
    }

    /// <summary>
    /// Seeds the edit buffer with the field's current value and puts the caret at the end. Example:
    /// Tx 12 gives text "12" with the caret at 2. Any open dialogue dropdown is closed so the two
    /// never overlap.
    /// </summary>
    private void StartItemTeleportFieldEdit(int field, int currentValue)
    {
        _itemTeleportEditing = true;
        _itemTeleportEditingField = field;
        _itemTeleportEditText = currentValue.ToString();
        _itemTeleportCaretPosition = _itemTeleportEditText.Length;
        _itemDialogueDropdownOpen = false;
    }

    /// <summary>
    /// Resets field code, text and caret to their idle values. Field code 0 makes
    /// TryCommitItemTeleportEdit take its default branch and return false.
    /// </summary>
    private void StopItemTeleportFieldEdit()
    {
        _itemTeleportEditing = false;
        _itemTeleportEditingField = 0;
        _itemTeleportEditText = string.Empty;
        _itemTeleportCaretPosition = 0;
    }

    /// <summary>
    /// Returns false without saving when no edit is active, nothing is selected, the item has no
    /// persisted entry or the field code is unknown.
    /// </summary>
    private bool TryCommitItemTeleportEdit()
    {
        if (!_itemTeleportEditing || _selectedItem == null) return false;
        EntityData itemData = _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
        if (itemData == null) return false;

        int parsedValue;
        // The text is trimmed before parsing, so " 12 " becomes 12. Empty text, a lone "-" or an
        // out-of-range number all store -1.
        if (!int.TryParse(_itemTeleportEditText.Trim(), out parsedValue))
        {
            parsedValue = -1;
        }

        switch (_itemTeleportEditingField)
        {
            case 1:
                // Each value is written to the persisted data and to the live item.
                itemData.TeleportRoom = parsedValue;
                _selectedItem.TeleportRoom = parsedValue;
                break;
            case 2:
                itemData.Tx = parsedValue;
                _selectedItem.Tx = parsedValue;
                break;
            case 3:
                itemData.Ty = parsedValue;
                _selectedItem.Ty = parsedValue;
                break;
            default:
                return false;
        }

        _editorDirty = true;
        SaveGameData();
        _editorDirty = false;
        return true;
    }

    /// <summary>
    /// Handles three text inputs in priority order: the color-replace hex field, the tint hex
    /// field, then the teleport fields. Returns false when no active field consumed the key, so the
    /// caller can process it.
    /// </summary>
    private bool HandleItemTeleportTextInput(char character, Keys key, Room room)
    {
        if (_colorReplacePickerOpen && _colorReplaceHexEditing)
        {
            // In the color-replace hex field, Escape and Enter both just end editing. Each valid
            // digit has already been applied live, so neither key reverts anything.
            if (key == Keys.Escape)
            {
                _colorReplaceHexEditing = false;
                return true;
            }
            if (key == Keys.Enter)
            {
                _colorReplaceHexEditing = false;
                return true;
            }
            // Backspace and Delete both remove the last character, because the hex fields have no
            // caret. On empty text the key is not consumed here and falls through to the checks
            // below.
            if (key == Keys.Back || key == Keys.Delete)
            {
                if (_colorReplaceHexText.Length > 0)
                {
                    _colorReplaceHexText = _colorReplaceHexText.Substring(0, _colorReplaceHexText.Length - 1);
                    _colorReplaceHexReplaceOnType = false;
                    return true;
                }
            }
            if (IsHexInputCharacter(character))
            {
                if (_colorReplaceHexReplaceOnType)
                {
                    _colorReplaceHexText = string.Empty;
                    _colorReplaceHexReplaceOnType = false;
                }
                // At most six uppercase digits are kept. A valid color is applied as soon as the
                // text parses, so the replacement updates while typing.
                if (_colorReplaceHexText.Length < 6)
                {
                    _colorReplaceHexText += char.ToUpperInvariant(character);
                }
                if (TryParseRgbHex(_colorReplaceHexText, out Color hexColor))
                {
                    SetColorReplacementForSource(_colorReplaceEditingSource, hexColor);
                }
                return true;
            }
        }

        if (_tileTintPickerOpen && _tileTintHexEditing)
        {
            if (key == Keys.Escape)
            {
                _tileTintHexEditing = false;
                return true;
            }
            if (key == Keys.Enter)
            {
                // In the tint field, Enter ends editing and commits the picker through
                // CommitTileTintPickerChanges, while Escape only ends editing.
                _tileTintHexEditing = false;
                return CommitTileTintPickerChanges(room, GetSelectedItemData(), _selectedAnimatedEntity?.Data);
            }
            if (key == Keys.Back || key == Keys.Delete)
            {
                if (_tileTintHexText.Length > 0)
                {
                    _tileTintHexText = _tileTintHexText.Substring(0, _tileTintHexText.Length - 1);
                    _tileTintHexReplaceOnType = false;
                    return true;
                }
            }
            if (IsHexInputCharacter(character))
            {
                if (_tileTintHexReplaceOnType)
                {
                    _tileTintHexText = string.Empty;
                    _tileTintHexReplaceOnType = false;
                }
                if (_tileTintHexText.Length < 6)
                {
                    _tileTintHexText += char.ToUpperInvariant(character);
                }
                // Each parsable hex text is shown only as a preview on the current picker target.
                // The value is saved when Enter commits.
                if (TryParseRgbHex(_tileTintHexText, out Color hexColor))
                {
                    ApplyTintPreview(_tileTintPickerTarget, hexColor);
                }
                return true;
            }
        }

        if (!_itemTeleportEditing) return false;
        if (key == Keys.Enter)
        {
            TryCommitItemTeleportEdit();
            StopItemTeleportFieldEdit();
            return true;
        }
        if (key == Keys.Escape)
        {
            StopItemTeleportFieldEdit();
            return true;
        }
        // Teleport editing is caret-based. Example: text "15" with the caret at 1, Backspace gives
        // "5" with the caret at 0. At the start of the text the key is not consumed.
        if (key == Keys.Back && _itemTeleportCaretPosition > 0)
        {
            _itemTeleportEditText = _itemTeleportEditText.Remove(_itemTeleportCaretPosition - 1, 1);
            _itemTeleportCaretPosition--;
            return true;
        }
        if (key == Keys.Delete && _itemTeleportCaretPosition < _itemTeleportEditText.Length)
        {
            _itemTeleportEditText = _itemTeleportEditText.Remove(_itemTeleportCaretPosition, 1);
            return true;
        }
        if (key == Keys.Left && _itemTeleportCaretPosition > 0)
        {
            _itemTeleportCaretPosition--;
            return true;
        }
        if (key == Keys.Right && _itemTeleportCaretPosition < _itemTeleportEditText.Length)
        {
            _itemTeleportCaretPosition++;
            return true;
        }
        if (key == Keys.Home)
        {
            _itemTeleportCaretPosition = 0;
            return true;
        }
        if (key == Keys.End)
        {
            _itemTeleportCaretPosition = _itemTeleportEditText.Length;
            return true;
        }
        // Digits and '-' are accepted at any position, so text such as "1-2" can be typed. Such
        // text fails to parse and is stored as -1 on commit.
        if ((character >= '0' && character <= '9') || character == '-')
        {
            _itemTeleportEditText = _itemTeleportEditText.Insert(_itemTeleportCaretPosition, character.ToString());
            _itemTeleportCaretPosition++;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts only ASCII hex digits in either case. Other letters and non-ASCII digits are
    /// rejected.
    /// </summary>
    private static bool IsHexInputCharacter(char character)
    {
        return (character >= '0' && character <= '9')
            || (character >= 'a' && character <= 'f')
            || (character >= 'A' && character <= 'F');
    }
}
