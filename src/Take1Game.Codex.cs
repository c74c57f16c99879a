/*
 * Handles mouse clicks inside the editor's tile-info panel and keyboard input for the panel's
 * inline text fields. A click is first checked against the panel's window and bounds. It then goes
 * to the selected group's name field, or to the rows built for the selected tile, item or animated
 * entity. Those rows can open dialogue and trigger dropdowns, tint and color-replace pickers,
 * teleport number fields, the video playlist editor, or run a row's increment/decrement delegate.
 * Every edit that changes data is written straight back through SaveCurrentRoomMap for tiles or
 * SaveGameData for items and animated entities. A lot of picker and dropdown state lives in shared
 * fields, so opening one picker clears the flags of the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.UI;
using Selvador.World;

namespace Selvador
{
    public partial class Take1Game : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Returns false only when the click is not on the tile-info panel (another window is on
        /// top, or pos is outside the panel), or when nothing is selected. Every other click inside
        /// the panel returns true, even one that hits no control, so the caller treats it as
        /// consumed. The checks run in a fixed order: group name field, overlay popups, item rows,
        /// animated-entity rows, tile rows, the generic +/- buttons, then the send-back/front
        /// buttons. The first match returns.
        /// </summary>
        private bool TryHandleTileInfoPanelClick(Point pos, Room room)
        {
            // Uses the topmost-window test and not just the rectangle, so a click on another
            // editor window drawn over the panel is left for that window.
            var panelTopmostWindow = GetTopmostEditorWindowKindAt(pos);
            if (panelTopmostWindow != EditorWindowKind.TileInfo)
            {
                return false;
            }

            var panelRect = GetTileInfoPanelRect();
            if (!panelRect.Contains(pos))
            {
                return false;
            }

            BringWindowToFront(EditorWindowKind.TileInfo);

            // The layout gives the header, row and button rectangles that every hit test below
            // uses. It is built once per click, so all tests agree on the same geometry.
            var layout = BuildTileInfoPanelLayout(panelRect);
            // While a group is selected, the panel shows only the group name field, and no
            // per-object rows are hit-tested.
            if (_selectedGroup != null)
            {
                var nameFieldRect = new Rectangle(
                    panelRect.X + 8,
                    layout.HeaderRect.Bottom + 10,
                    panelRect.Width - OutlinerScrollThumbMinHeight,
                    18);

                if (nameFieldRect.Contains(pos))
                {
                    // The first click on the field copies the group's current name into the edit
                    // buffer and puts the caret at the end. More clicks while already editing
                    // leave the buffer and caret as they are.
                    if (!_groupNameEditing)
                    {
                        _groupNameEditing = true;
                        _groupNameText = _selectedGroup.Name;
                        _groupNameCaretPosition = _groupNameText.Length;
                        _groupNameCaretBlinkTimer = 0f;
                    }

                    return true;
                }

                // A click in the panel outside the name field ends an edit in progress. The click
                // is still consumed.
                if (_groupNameEditing)
                {
                    FinishGroupNameEditing(room);
                    return true;
                }

                return true;
            }

            // With no tile, item or animated entity selected, all tint and color-replace picker
            // state is reset so no stale picker reopens on the next selection. The click is then
            // reported as unhandled.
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

            var infoRowChanged = false;
            // _selectedItem is the placed instance. The matching entry in _data.Entities, found by
            // Id, is the stored definition. Edits below write to both so the view and the saved
            // data stay in step. If no entry matches, item is null and the item-specific handling
            // is skipped.
            var item = _selectedItem == null
                ? null
                : _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
            var animatedEntity = _selectedAnimatedEntity?.Data;
            // Selection priority is tile, then item, then animated entity. Only one row set is
            // built even if several are selected. An item without a matching data entry gets an
            // empty row list.
            var rows = _selectedTile != null
                ? BuildTileInfoRows(_selectedTile)
                : item != null && _selectedItem != null
                    ? BuildItemInfoRows(_selectedItem, item)
                    : animatedEntity != null && _selectedAnimatedEntity != null
                        ? BuildAnimatedEntityInfoRows(_selectedAnimatedEntity, animatedEntity)
                    : new List<TileInfoRow>();
            // Scroll is clamped to the current row count before any row rectangle is computed.
            // This way a row list that shrank since the last draw cannot leave the hit tests
            // pointing past the end.
            ClampTileInfoScroll(layout, rows.Count);

            // The color-replace popup and the tint picker are drawn over the rows, so they get the
            // click before any row underneath.
            if (TryHandleColorReplacePopupClick(pos, room, layout, rows))
            {
                return true;
            }

            if (TryHandleTileTintPickerClick(pos, room, layout, rows, item, animatedEntity))
            {
                return true;
            }

            if (_selectedItem != null && item != null)
            {
                // Each index is -1 when the matching row is absent, and the checks below skip a
                // row whose index is negative.
                TryGetItemInfoRowIndices(rows, out int pickerDialogueIndex, out int dropDialogueIndex, out int teleportRoomIndex,
                    out int teleportXIndex, out int teleportYIndex);
                TryGetTriggerSectionInfo(rows, out int triggerSectionIndex, out int attachedTriggerStartIndex, out int attachedTriggerCount);
                int colorReplaceRowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
                int itemTintRowIndex = FindRowIndexByPrefix(rows, "Tint:");

                var dialogueIds = GetOrderedDialogueIds();
                // An open dialogue dropdown is tied to either the pickup row or the drop row,
                // chosen by _itemDialogueDropdownForPickup, and is positioned under that row.
                if (_itemDialogueDropdownOpen)
                {
                    int dropdownRowIndex = _itemDialogueDropdownForPickup ? pickerDialogueIndex : dropDialogueIndex;
                    var dropdownRect = GetItemDialogueDropdownRect(layout, dropdownRowIndex, dialogueIds.Count);
                    if (dropdownRect.Contains(pos))
                    {
                        // The 2 subtracted is the dropdown's top inset. Example: dropdown at
                        // Y=100, click at Y=140, RowHeight 18, scroll 1 gives optionY 38, 38/18 =
                        // 2, plus 1 = option index 3.
                        int optionY = pos.Y - dropdownRect.Y - 2;
                        if (optionY >= 0)
                        {
                            int optionRow = (optionY / layout.RowHeight) + _itemDialogueDropdownScroll;
                            // A click inside the dropdown that lands past the last option does not
                            // return here. It falls through to the row checks below.
                            if (optionRow >= 0 && optionRow < dialogueIds.Count)
                            {
                                var selectedDialogueId = dialogueIds[optionRow];
                                if (_itemDialogueDropdownForPickup)
                                {
                                    item.PickupDialogueId = selectedDialogueId;
                                    _selectedItem.PickupDialogueId = selectedDialogueId;
                                }
                                else
                                {
                                    item.DropDialogueId = selectedDialogueId;
                                    _selectedItem.DropDialogueId = selectedDialogueId;
                                }

                                _itemDialogueDropdownOpen = false;
                                // _editorDirty is raised only around the save call and cleared
                                // right after, so the flag never stays set once this handler
                                // returns.
                                _editorDirty = true;
                                SaveGameData();
                                _editorDirty = false;
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // A click outside the open dropdown closes it but is not consumed by that
                        // alone. The same click can still hit a row below, for example the other
                        // dialogue row, which reopens the dropdown for that row.
                        _itemDialogueDropdownOpen = false;
                    }
                }

                if (pickerDialogueIndex >= 0)
                {
                    var dropdownLabelRect = GetTileInfoRowLabelRect(layout, pickerDialogueIndex);
                    if (dropdownLabelRect.Contains(pos))
                    {
                        // Opening either dialogue dropdown starts from the top of the list and
                        // cancels any teleport field edit without committing it.
                        _itemDialogueDropdownOpen = true;
                        _itemDialogueDropdownForPickup = true;
                        _itemDialogueDropdownScroll = 0;
                        _itemTeleportEditing = false;
                        return true;
                    }
                }

                if (dropDialogueIndex >= 0)
                {
                    var dropdownLabelRect = GetTileInfoRowLabelRect(layout, dropDialogueIndex);
                    if (dropdownLabelRect.Contains(pos))
                    {
                        _itemDialogueDropdownOpen = true;
                        _itemDialogueDropdownForPickup = false;
                        _itemDialogueDropdownScroll = 0;
                        _itemTeleportEditing = false;
                        return true;
                    }
                }

                if (teleportRoomIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, teleportRoomIndex);
                    if (labelRect.Contains(pos))
                    {
                        // Field codes 1, 2 and 3 stand for room, X and Y.
                        // TryCommitItemTeleportEdit uses the same codes to decide which property
                        // to write.
                        StartItemTeleportFieldEdit(field: 1, currentValue: item.TeleportRoom);
                        return true;
                    }
                }

                if (teleportXIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, teleportXIndex);
                    if (labelRect.Contains(pos))
                    {
                        StartItemTeleportFieldEdit(field: 2, currentValue: item.Tx);
                        return true;
                    }
                }

                if (teleportYIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, teleportYIndex);
                    if (labelRect.Contains(pos))
                    {
                        StartItemTeleportFieldEdit(field: 3, currentValue: item.Ty);
                        return true;
                    }
                }

                if (colorReplaceRowIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, colorReplaceRowIndex);
                    if (labelRect.Contains(pos))
                    {
                        // The color-replace popup and the tint picker cannot both be open. Opening
                        // the popup closes the tint picker and clears its drag and hex-edit state.
                        _tileTintPickerOpen = false;
                        _tileTintDragActive = false;
                        _tileTintDragStartColor = null;
                        _tileTintHexEditing = false;

                        // Each click on this row toggles the popup. The nested color picker inside
                        // it always starts closed, and the list scroll resets only when the popup
                        // opens.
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
                }

                if (itemTintRowIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, itemTintRowIndex);
                    if (labelRect.Contains(pos))
                    {
                        _colorReplacePopupOpen = false;
                        _colorReplacePickerOpen = false;
                        _colorReplacePickerDragActive = false;
                        _colorReplaceHexEditing = false;
                        // If the picker is closed, or open for a different target, this opens it
                        // or retargets it to Item. Only a click while it is already open for Item
                        // closes it. Example: open for Tile, then a click here keeps it open and
                        // switches the target to Item.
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
                            // The current color is captured as the drag start color and shown in
                            // the hex field, with white when the target has no color. Clearing the
                            // replace-on-type flag means the first hex keystroke appends to this
                            // text and does not replace it.
                            _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, item, animatedEntity);
                            _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                            _tileTintHexReplaceOnType = false;
                        }
                        return true;
                    }
                }

                // A click that reaches this point is not on any field-starting row, so a teleport
                // edit in progress is committed with its typed value and then closed.
                if (_itemTeleportEditing)
                {
                    TryCommitItemTeleportEdit();
                    StopItemTeleportFieldEdit();
                }

                if (triggerSectionIndex >= 0)
                {
                    // Only triggers not already attached are offered. An empty result means the +
                    // button does nothing.
                    var availableTriggerIds = GetAvailableTriggerIdsForAttach(item.AttachedTriggerIds);
                    // Keeps the selected attached-trigger index valid after attachments change.
                    // With 3 triggers it is clamped to 0..2. With none, both bounds are -1, so it
                    // becomes -1 and no trigger is selected.
                    _selectedItemAttachedTriggerIndex = Math.Clamp(
                        _selectedItemAttachedTriggerIndex,
                        attachedTriggerCount > 0 ? 0 : -1,
                        attachedTriggerCount - 1);
                    var plusRect = GetTileInfoRowPlus(layout, triggerSectionIndex);
                    var minusRect = GetTileInfoRowMinus(layout, triggerSectionIndex);
                    var triggerLabelRect = GetTileInfoRowLabelRect(layout, triggerSectionIndex);
                    // One dropdown flag is shared by the item and animated-entity sections.
                    // _attachedTriggerDropdownForItem records which one owns it, so only the owner
                    // hit-tests it.
                    if (_attachedTriggerDropdownOpen && _attachedTriggerDropdownForItem)
                    {
                        var dropdownRect = GetAttachedTriggerDropdownRect(layout, triggerSectionIndex, availableTriggerIds.Count);
                        if (dropdownRect.Contains(pos))
                        {
                            int optionY = pos.Y - dropdownRect.Y - 2;
                            if (optionY >= 0)
                            {
                                int optionRow = (optionY / layout.RowHeight) + _attachedTriggerDropdownScroll;
                                if (optionRow >= 0 && optionRow < availableTriggerIds.Count)
                                {
                                    bool selectedChanged = AddAttachedTrigger(item, _selectedItem, availableTriggerIds[optionRow]);
                                    _attachedTriggerDropdownOpen = false;
                                    return HandleTileInfoRowResult(room, selectedChanged);
                                }
                            }
                            // A click inside the dropdown but not on an option is consumed and
                            // leaves the dropdown open.
                            return true;
                        }

                        // Clicks on the section label or the + button leave the dropdown open, so
                        // + can reopen or reset it without flickering closed first.
                        if (!triggerLabelRect.Contains(pos) && !plusRect.Contains(pos))
                        {
                            _attachedTriggerDropdownOpen = false;
                        }
                    }

                    if (plusRect.Contains(pos))
                    {
                        // + opens the dropdown only when there is something to attach. The click
                        // is consumed either way.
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
                        // − removes the attached trigger at the current selected index, which was
                        // just clamped. The result goes through the shared save path.
                        bool changed = RemoveSelectedAttachedTrigger(item, _selectedItem);
                        return HandleTileInfoRowResult(room, changed);
                    }

                    // Attached triggers take the rows right after the section row. A click on one
                    // of them selects it for the next − press.
                    for (int triggerRow = 0; triggerRow < attachedTriggerCount; triggerRow++)
                    {
                        int rowIndex = attachedTriggerStartIndex + triggerRow;
                        var selectRect = GetTileInfoRowLabelRect(layout, rowIndex);
                        if (selectRect.Contains(pos))
                        {
                            _selectedItemAttachedTriggerIndex = triggerRow;
                            return true;
                        }
                    }
                }
            }

            // Mirrors the item branch for animated entities, without the dialogue and teleport
            // rows. The tint toggle targets AnimatedEntity, and the trigger index is kept in its
            // own field.
            if (_selectedAnimatedEntity != null && animatedEntity != null)
            {
                int colorReplaceRowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
                int itemTintRowIndex = FindRowIndexByPrefix(rows, "Tint:");
                if (colorReplaceRowIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, colorReplaceRowIndex);
                    if (labelRect.Contains(pos))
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
                }

                if (itemTintRowIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, itemTintRowIndex);
                    if (labelRect.Contains(pos))
                    {
                        _colorReplacePopupOpen = false;
                        _colorReplacePickerOpen = false;
                        _colorReplacePickerDragActive = false;
                        _colorReplaceHexEditing = false;
                        // Same toggle rule as the item tint row. The picker opens or retargets
                        // unless it is already open for AnimatedEntity, in which case it closes.
                        _tileTintPickerOpen = !_tileTintPickerOpen || _tileTintPickerTarget != TileInfoTintTarget.AnimatedEntity;
                        _tileTintPickerTarget = _tileTintPickerOpen
                            ? TileInfoTintTarget.AnimatedEntity
                            : TileInfoTintTarget.None;
                        if (!_tileTintPickerOpen)
                        {
                            _tileTintDragActive = false;
                            _tileTintDragStartColor = null;
                            _tileTintHexEditing = false;
                        }
                        else
                        {
                            _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, item, animatedEntity);
                            _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                            _tileTintHexReplaceOnType = false;
                        }
                        return true;
                    }
                }

                // The trigger section is looked up here and not with the color rows above, so a
                // click on a color row returns before the trigger hit tests run.
                TryGetTriggerSectionInfo(rows, out int triggerSectionIndex, out int attachedTriggerStartIndex, out int attachedTriggerCount);
                if (triggerSectionIndex >= 0)
                {
                    var availableTriggerIds = GetAvailableTriggerIdsForAttach(animatedEntity.AttachedTriggerIds);
                    _selectedAnimatedAttachedTriggerIndex = Math.Clamp(
                        _selectedAnimatedAttachedTriggerIndex,
                        attachedTriggerCount > 0 ? 0 : -1,
                        attachedTriggerCount - 1);
                    var plusRect = GetTileInfoRowPlus(layout, triggerSectionIndex);
                    var minusRect = GetTileInfoRowMinus(layout, triggerSectionIndex);
                    var triggerLabelRect = GetTileInfoRowLabelRect(layout, triggerSectionIndex);

                    // Reacts only to a dropdown opened from this animated-entity section, and not
                    // to one the item section left open.
                    if (_attachedTriggerDropdownOpen && !_attachedTriggerDropdownForItem)
                    {
                        var dropdownRect = GetAttachedTriggerDropdownRect(layout, triggerSectionIndex, availableTriggerIds.Count);
                        if (dropdownRect.Contains(pos))
                        {
                            int optionY = pos.Y - dropdownRect.Y - 2;
                            if (optionY >= 0)
                            {
                                int optionRow = (optionY / layout.RowHeight) + _attachedTriggerDropdownScroll;
                                if (optionRow >= 0 && optionRow < availableTriggerIds.Count)
                                {
                                    bool selectedChanged = AddAttachedTrigger(
                                        animatedEntity,
                                        _selectedAnimatedEntity,
                                        availableTriggerIds[optionRow]);
                                    _attachedTriggerDropdownOpen = false;
                                    return HandleTileInfoRowResult(room, selectedChanged);
                                }
                            }
                            return true;
                        }

                        if (!triggerLabelRect.Contains(pos) && !plusRect.Contains(pos))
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
                        bool changed = RemoveSelectedAttachedTrigger(
                            animatedEntity,
                            _selectedAnimatedEntity);
                        return HandleTileInfoRowResult(room, changed);
                    }

                    for (int triggerRow = 0; triggerRow < attachedTriggerCount; triggerRow++)
                    {
                        int rowIndex = attachedTriggerStartIndex + triggerRow;
                        var selectRect = GetTileInfoRowLabelRect(layout, rowIndex);
                        if (selectRect.Contains(pos))
                        {
                            _selectedAnimatedAttachedTriggerIndex = triggerRow;
                            return true;
                        }
                    }
                }
            }

            // Tiles have extra color rows. Fill and water share one picker target, and stroke has
            // its own. All of them use the same toggle rule as the tint row.
            if (_selectedTile != null)
            {
                int playlistRowIndex = FindRowIndexByPrefix(rows, "Playlist:");
                int colorReplaceRowIndex = FindRowIndexByPrefix(rows, "Color Replace (");
                int tintRowIndex = FindRowIndexByPrefix(rows, "Tint:");
                int fillRowIndex = FindRowIndexByPrefix(rows, "Fill Color:");
                int waterRowIndex = FindRowIndexByPrefix(rows, "Water Color:");
                int strokeRowIndex = FindRowIndexByPrefix(rows, "Stroke Color:");

                if (playlistRowIndex >= 0)
                {
                    var playlistRect = GetTileInfoRowLabelRect(layout, playlistRowIndex);
                    if (playlistRect.Contains(pos))
                    {
                        // Clicking the playlist row consumes the click. OpenVideoPlaylistEditor
                        // returns at once for tiles that are not video tiles.
                        OpenVideoPlaylistEditor(_selectedTile);
                        return true;
                    }
                }

                if (colorReplaceRowIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, colorReplaceRowIndex);
                    if (labelRect.Contains(pos))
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
                }

                if (tintRowIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, tintRowIndex);
                    if (labelRect.Contains(pos))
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
                            _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, item, animatedEntity);
                            _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                            _tileTintHexReplaceOnType = false;
                        }
                        return true;
                    }
                }

                // The Fill Color and Water Color rows both edit through the TileFill target. A
                // tile that shows either row opens the same picker.
                bool fillPickerClicked =
                    (fillRowIndex >= 0 && GetTileInfoRowLabelRect(layout, fillRowIndex).Contains(pos))
                    || (waterRowIndex >= 0 && GetTileInfoRowLabelRect(layout, waterRowIndex).Contains(pos));

                if (fillPickerClicked)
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
                        _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, item, animatedEntity);
                        _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                        _tileTintHexReplaceOnType = false;
                    }
                    return true;
                }

                if (strokeRowIndex >= 0)
                {
                    var labelRect = GetTileInfoRowLabelRect(layout, strokeRowIndex);
                    if (labelRect.Contains(pos))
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
                            _tileTintDragStartColor = GetCurrentTintForTarget(_tileTintPickerTarget, item, animatedEntity);
                            _tileTintHexText = ColorToHexLabel(_tileTintDragStartColor ?? Color.White);
                            _tileTintHexReplaceOnType = false;
                        }
                        return true;
                    }
                }
            }

            // The generic fallback: any row that has a Decrement or Increment delegate gets
            // working −/+ buttons. On each row the − button is tested before +. The delegate
            // returns whether it changed anything, and that decides whether a save happens.
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var minusRect = GetTileInfoRowMinus(layout, rowIndex);
                if (rows[rowIndex].Decrement != null && minusRect.Contains(pos))
                {
                    infoRowChanged = rows[rowIndex].Decrement();
                    return HandleTileInfoRowResult(room, infoRowChanged);
                }

                var plusRect = GetTileInfoRowPlus(layout, rowIndex);
                if (rows[rowIndex].Increment != null && plusRect.Contains(pos))
                {
                    infoRowChanged = rows[rowIndex].Increment();
                    return HandleTileInfoRowResult(room, infoRowChanged);
                }
            }

            // The send-back and send-front buttons are tested after every row, so a row control
            // that overlaps them gets the click first.
            var sendBackRect = layout.SendBackRect;
            if (sendBackRect.Contains(pos))
            {
                SendSelectedTileToBack(room);
                return true;
            }

            var sendFrontRect = layout.SendFrontRect;
            if (sendFrontRect.Contains(pos))
            {
                SendSelectedTileToFront(room);
                return true;
            }

            // Any other click inside the panel with an active selection is swallowed so it does
            // not reach the world view behind the panel.
            return true;
        }

        /// <summary>
        /// Shared end step for row edits. It saves only when something changed and always returns
        /// true, so callers can return its result directly as "click consumed".
        /// </summary>
        private bool HandleTileInfoRowResult(Room room, bool changed)
        {
            if (!changed)
            {
                return true;
            }

            // Tile changes are stored in the room map, and the transform is normalized before
            // saving. Item and animated-entity changes go to the game data file.
            if (_selectedTile != null)
            {
                NormalizeTileTransform(_selectedTile);
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
            }
            else
            {
                _editorDirty = true;
                SaveGameData();
                _editorDirty = false;
            }

            return true;
        }

        /// <summary>
        /// Opens the playlist editor for a video tile. A tile that has only the older single-path
        /// fields gets a playlist built from VideoPath and VideoLoop the first time, so later edits
        /// go through the playlist object.
        /// </summary>
        private void OpenVideoPlaylistEditor(TileInstance tile)
        {
            if (tile.Kind != TileKind.Video)
            {
                return;
            }

            if (tile.VideoPlaylist == null)
            {
                tile.VideoPlaylist = VideoPlaylistData.FromLegacy(tile.VideoPath, tile.VideoLoop);
            }

            // The editor is created once and reused. It gets the world-wide usage counter as a
            // callback so it can ask how many tiles reference a given video.
            if (_videoPlaylistEditor == null)
            {
                _videoPlaylistEditor = new Selvador.UI.VideoPlaylistEditor(_pixel, _editorBitmapFont, _videoPlaybackService, CountVideoUsageAcrossWorld);
            }

            // The editor is given the tile's own playlist object, so edits made in it change the
            // tile directly. HandlePlaylistEditorClosed later syncs the single-path fields and
            // saves.
            _videoPlaylistEditor.Open(tile.VideoPlaylist);
            _visibleWindows.Add(EditorWindowKind.PlaylistEditor);
            BringWindowToFront(EditorWindowKind.PlaylistEditor);
        }

        /// <summary>
        /// Counts references to one video path across every room, comparing paths without regard to
        /// case. A blank path or a missing world counts as 0. Each matching playlist entry counts
        /// once, so a video listed twice in one playlist counts 2.
        /// </summary>
        private int CountVideoUsageAcrossWorld(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || _world == null)
            {
                return 0;
            }

            int count = 0;
            foreach (var room in _world.Rooms)
            {
                if (room?.Map?.Tiles == null)
                {
                    continue;
                }

                foreach (var tile in room.Map.Tiles)
                {
                    if (tile.Kind != TileKind.Video)
                    {
                        continue;
                    }

                    // A tile with at least one playlist is counted only through its playlists. Its
                    // single VideoPath is checked only when it has no playlists, so one tile is
                    // never counted through both.
                    if (tile.VideoPlaylist?.Playlists != null && tile.VideoPlaylist.Playlists.Count > 0)
                    {
                        foreach (var playlist in tile.VideoPlaylist.Playlists)
                        {
                            if (playlist?.Videos == null)
                            {
                                continue;
                            }

                            foreach (var video in playlist.Videos)
                            {
                                if (video != null && string.Equals(video.VideoPath, relativePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    count++;
                                }
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(tile.VideoPath) && string.Equals(tile.VideoPath, relativePath, StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Runs when the playlist editor closes. It syncs the selected video tile's single-path
        /// fields from its playlist, drops the renderer's cached video state for that tile, and
        /// saves the current room. It acts on _selectedTile, so the selection has to still be the
        /// tile the editor was opened for.
        /// </summary>
        private void HandlePlaylistEditorClosed()
        {
            if (_selectedTile != null && _selectedTile.Kind == TileKind.Video)
            {
                var playlist = _selectedTile.VideoPlaylist;
                if (playlist != null)
                {
                    _selectedTile.VideoPath = playlist.GetDisplayVideoPath();
                    // VideoLoop is set to true exactly when the playlist's LoopCount is 0, and to
                    // false otherwise.
                    _selectedTile.VideoLoop = playlist.LoopCount == 0;
                }
                _tilemapRenderer?.InvalidateVideoTileState(_selectedTile);
                var room = _world?.CurrentRoom;
                if (room != null)
                {
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                }
            }
        }

        /// <summary>
        /// Starts editing one teleport field. The buffer gets the current value as text, the caret
        /// goes to the end, and any open dialogue dropdown closes.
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
        /// Clears all teleport edit state. Field code 0 matches no case in
        /// TryCommitItemTeleportEdit, so a commit after this writes nothing.
        /// </summary>
        private void StopItemTeleportFieldEdit()
        {
            _itemTeleportEditing = false;
            _itemTeleportEditingField = 0;
            _itemTeleportEditText = string.Empty;
            _itemTeleportCaretPosition = 0;
        }

        /// <summary>
        /// Writes the edit buffer into the selected item's data entry and its placed instance, then
        /// saves. Returns false, with no write and no save, when no edit is active, the item has no
        /// data entry, or the field code is not 1 to 3.
        /// </summary>
        private bool TryCommitItemTeleportEdit()
        {
            if (!_itemTeleportEditing || _selectedItem == null)
            {
                return false;
            }

            var item = _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
            if (item == null)
            {
                return false;
            }

            // Text that does not parse as an int is stored as -1. For example, an empty buffer, a
            // lone "-", or "1-2" all become -1.
            if (!int.TryParse(_itemTeleportEditText.Trim(), out int parsedValue))
            {
                parsedValue = -1;
            }

            switch (_itemTeleportEditingField)
            {
                case 1:
                    item.TeleportRoom = parsedValue;
                    _selectedItem.TeleportRoom = parsedValue;
                    break;
                case 2:
                    item.Tx = parsedValue;
                    _selectedItem.Tx = parsedValue;
                    break;
                case 3:
                    item.Ty = parsedValue;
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
        /// Routes one key or character to whichever inline text field is active, in this priority
        /// order: color-replace hex field, tint hex field, then the teleport number field. Returns
        /// true when the input was used and false so the caller can pass it on.
        /// </summary>
        private bool HandleItemTeleportTextInput(char character, Keys key, Room room)
        {
            if (_colorReplacePickerOpen && _colorReplaceHexEditing)
            {
                // Escape and Enter both just end hex editing. Each valid keystroke has already
                // applied its color, so there is nothing left to commit here.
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

                // Backspace and Delete both remove the last character no matter where the caret
                // is. With an empty buffer they fall through to the checks below.
                if (key == Keys.Back || key == Keys.Delete)
                {
                    if (_colorReplaceHexText.Length > 0)
                    {
                        _colorReplaceHexText = _colorReplaceHexText[..^1];
                        _colorReplaceHexReplaceOnType = false;
                        return true;
                    }
                }

                if (IsHexInputCharacter(character))
                {
                    // After the picker fills the field, the first typed hex digit replaces the
                    // whole text and does not append to it.
                    if (_colorReplaceHexReplaceOnType)
                    {
                        _colorReplaceHexText = string.Empty;
                        _colorReplaceHexReplaceOnType = false;
                    }

                    // The field holds at most 6 hex digits. Extra digits are ignored but still
                    // consumed. Every keystroke that leaves parseable text applies it at once to
                    // the source color being edited.
                    if (_colorReplaceHexText.Length < 6)
                    {
                        _colorReplaceHexText += char.ToUpperInvariant(character);
                    }

                    if (TryParseRgbHex(_colorReplaceHexText, out var parsedTint))
                    {
                        SetColorReplacementForSource(_colorReplaceEditingSource, parsedTint);
                    }

                    return true;
                }
            }

            if (_tileTintPickerOpen && _tileTintHexEditing)
            {
                // Escape only ends hex editing. Unlike Enter, it does not call
                // CommitTileTintPickerChanges.
                if (key == Keys.Escape)
                {
                    _tileTintHexEditing = false;
                    return true;
                }

                if (key == Keys.Enter)
                {
                    _tileTintHexEditing = false;
                    // Enter ends hex editing and commits the picker's changes for the current
                    // selection. The commit's result becomes this method's return value.
                    return CommitTileTintPickerChanges(room, GetSelectedItemData(), _selectedAnimatedEntity?.Data);
                }

                if (key == Keys.Back || key == Keys.Delete)
                {
                    if (_tileTintHexText.Length > 0)
                    {
                        _tileTintHexText = _tileTintHexText[..^1];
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

                    // Each keystroke that leaves parseable text is applied as a preview to the
                    // picker's current target. Saving happens only through the commit on Enter.
                    if (TryParseRgbHex(_tileTintHexText, out var parsedTint))
                    {
                        ApplyTintPreview(_tileTintPickerTarget, parsedTint);
                    }

                    return true;
                }
            }

            if (!_itemTeleportEditing)
            {
                return false;
            }

            // Enter commits the typed value (unparseable text becomes -1) and ends the edit.
            // Escape ends the edit without writing.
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

            // Backspace removes the character before the caret and Delete removes the one at the
            // caret. Both are ignored at the matching end of the text, and then the key is
            // reported as unhandled.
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

            // Digits and '-' are accepted at any caret position. The text is checked only when it
            // is committed.
            if ((character >= '0' && character <= '9') || character == '-')
            {
                _itemTeleportEditText = _itemTeleportEditText.Insert(_itemTeleportCaretPosition, character.ToString());
                _itemTeleportCaretPosition++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts only the ASCII hex digits 0-9, a-f and A-F. Lowercase input is uppercased by the
        /// callers before it is stored.
        /// </summary>
        private static bool IsHexInputCharacter(char character)
        {
            return (character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f')
                || (character >= 'A' && character <= 'F');
        }
    }
}
