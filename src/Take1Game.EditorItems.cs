/*
 * Renders a room into an offscreen texture and saves it as a PNG, and runs the item editor on the
 * room's live entities. Rendering draws tile and entity layers 1 to 4 into separate layer textures
 * and stacks them onto the target. A lighting layer is then multiplied over them and bloom is
 * added on top. The item editor runs once per frame: it turns mouse presses and releases, arrow
 * keys and the D-pad into selecting, dragging, placing, nudging, deleting and sprite picking.
 * Every edit changes both the ItemEntity in room.Entities and the matching _data.Entities record,
 * found by Id, and the room map is saved once a change is complete. The helpers keep
 * _selectedItems beside _selectedItem as the primary item, and work out row rectangles for the
 * context menu and the dropdowns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// The target must be exactly the room's pixel size, and the three renderers must exist, or the
    /// method draws nothing. The render targets that were bound before the call are bound again at
    /// the end.
    /// </summary>
    private void RenderRoomToTarget(Room room, RenderTarget2D target)
    {
        if (_spriteBatch is null || _tilemapRenderer is null || _lightingRenderer is null ||
            target.Width != room.PixelWidth || target.Height != room.PixelHeight)
        {
            return;
        }

        int roomW = room.PixelWidth;
        int roomH = room.PixelHeight;
        // These are saved so the caller's bindings can be put back. Without this, a caller that
        // was drawing to the back buffer or to its own target would keep drawing into this target
        // after the call.
        var previousTargets = GraphicsDevice.GetRenderTargets();

        // The renderer owns one room-sized texture per layer and is disposed when the method
        // returns, so its layer textures are only valid inside this method.
        using var renderer = new LayerRenderer(GraphicsDevice, roomW, roomH);

        // Light sources are every tile on layer 5 plus every tile flagged as a dynamic light. The
        // list is built once because both the lighting pass and the multiply check use it.
        var lightTiles = room.Map.Tiles
            .Where(t => t.Layer == 5 || t.IsDynamicLight)
            .ToList();

        // Each pass binds its own layer texture and clears it to transparent, so empty pixels let
        // the lower layers show through when they are stacked. PointClamp keeps the pixel art
        // sharp.
        renderer.SetRenderTarget(1);
        GraphicsDevice.Clear(Color.Transparent);
        _spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null, null, null);
        _tilemapRenderer.DrawLayer(_spriteBatch, room.Map, 1);
        _spriteBatch.End();

        renderer.SetRenderTarget(2);
        GraphicsDevice.Clear(Color.Transparent);
        _spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null, null, null);
        // Layers 2 and 4 are drawn through the room rather than straight from the tilemap
        // renderer.
        room.DrawLayer(_spriteBatch, _tilemapRenderer, 2, GraphicsDevice);
        _spriteBatch.End();

        renderer.SetRenderTarget(3);
        GraphicsDevice.Clear(Color.Transparent);
        _spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null, null, null);
        _tilemapRenderer.DrawLayer(_spriteBatch, room.Map, 3);
        // Deferred mode draws in call order, so items are drawn over animated entities, and both
        // are drawn over layer-3 tiles.
        DrawAnimatedEntities(_spriteBatch, room);
        DrawItemEntities(_spriteBatch, room);
        _spriteBatch.End();

        renderer.SetRenderTarget(4);
        GraphicsDevice.Clear(Color.Transparent);
        _spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null, null, null);
        room.DrawLayer(_spriteBatch, _tilemapRenderer, 4, GraphicsDevice);
        _spriteBatch.End();

        renderer.SetRenderTarget(5);
        GraphicsDevice.Clear(Color.Transparent);
        var bloomTiles = room.Map.Tiles.Where(t => t.BloomIntensity > 0).ToList();
        // When no tile has bloom, null is passed instead of an empty list.
        _lightingRenderer.RenderLightingLayer(
            _spriteBatch,
            lightTiles,
            renderer.GetLayer(5),
            roomW,
            roomH,
            room,
            bloomTiles.Count > 0 ? bloomTiles : null,
            _tilemapRenderer,
            _bloomEffect);

        // With a null blend state the sprite batch uses alpha blending, so layers 1 to 4 are
        // stacked bottom to top.
        GraphicsDevice.SetRenderTarget(target);
        GraphicsDevice.Clear(Color.Transparent);
        _spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null, null, null);
        _spriteBatch.Draw(renderer.GetLayer(1), Vector2.Zero, Color.White);
        _spriteBatch.Draw(renderer.GetLayer(2), Vector2.Zero, Color.White);
        _spriteBatch.Draw(renderer.GetLayer(3), Vector2.Zero, Color.White);
        _spriteBatch.Draw(renderer.GetLayer(4), Vector2.Zero, Color.White);
        _spriteBatch.End();

        // The lighting layer is multiplied in only when there are light or bloom tiles. With
        // neither, the scene stays at full brightness.
        if (lightTiles.Count > 0 || bloomTiles.Count > 0)
        {
            // Color = source × destination + destination × 0, so the light texture tints the
            // scene: white leaves it unchanged and black blanks it. For example, a scene red of
            // 200 under a light value of 128 gives about 100.
            var multiplyBlend = new BlendState
            {
                ColorBlendFunction = BlendFunction.Add,
                ColorSourceBlend = Blend.DestinationColor,
                ColorDestinationBlend = Blend.Zero,
                AlphaBlendFunction = BlendFunction.Add,
                AlphaSourceBlend = Blend.One,
                AlphaDestinationBlend = Blend.InverseSourceAlpha,
            };
            _spriteBatch.Begin(SpriteSortMode.Deferred, multiplyBlend, SamplerState.PointClamp, null, null, null, null);
            _spriteBatch.Draw(renderer.GetLayer(5), Vector2.Zero, Color.White);
            _spriteBatch.End();
        }

        // Bloom is drawn on top of the lit scene on the target that is still bound, and only when
        // the bloom effect has been loaded.
        if (bloomTiles.Count > 0 && _bloomEffect is not null)
        {
            _lightingRenderer.RenderBloomOverlay(
                _spriteBatch,
                bloomTiles,
                _tilemapRenderer,
                _bloomEffect,
                room);
        }

        // An empty array means the back buffer was bound, so null binds it again.
        if (previousTargets is { Length: > 0 })
        {
            GraphicsDevice.SetRenderTargets(previousTargets);
        }
        else
        {
            GraphicsDevice.SetRenderTarget(null);
        }
    }
    
    /// <summary>
    /// The screenshot goes under Data/screenshots, which is created if it is missing. Any exception
    /// during rendering or saving is caught, so the method returns without writing a file and
    /// without reporting the error.
    /// </summary>
    private void ExportRoomToPng()
    {
        if (_world == null) return;

        var room = _world.CurrentRoom;
        var screenshotDir = Path.Combine("Data", "screenshots");
        Directory.CreateDirectory(screenshotDir);

        // The name has one-second resolution. Two exports of the same room in the same second get
        // the same name, and File.Create overwrites the first file.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // D4 pads the Id to at least four digits: 7 becomes 0007, while 12345 stays as it is.
        var roomIdPart = room.Id.ToString("D4");
        var safeName = SanitizeFileName(room.Name);
        var fileName = $"{timestamp} - room {roomIdPart} - {safeName}.png";
        var fullPath = Path.Combine(screenshotDir, fileName);

        int roomW = room.PixelWidth;
        int roomH = room.PixelHeight;

        try
        {
            // The target is created at the room's exact size so that RenderRoomToTarget's size
            // check passes.
            using var target = new RenderTarget2D(GraphicsDevice, roomW, roomH, false, SurfaceFormat.Color, DepthFormat.None);
            RenderRoomToTarget(room, target);

            using (var stream = File.Create(fullPath))
            {
                target.SaveAsPng(stream, target.Width, target.Height);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A null or blank name becomes "room". Otherwise the name is trimmed and each character in the
    /// platform's invalid set becomes '_'. For example, " a/b " becomes "a_b", keeping the trimmed
    /// length.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "room";

        var invalidChars = Path.GetInvalidFileNameChars();
        var chars = name.Trim().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalidChars, chars[i]) >= 0)
                chars[i] = '_';
        }
        return new string(chars);
    }

    /// <summary>
    /// Draws only when the selected sprite's Source is "items", ignoring case. The sprite is drawn
    /// at its native size at the truncated position, using _spriteBatch, so the call must fall
    /// between Begin and End.
    /// </summary>
    private void DrawItemPreview(Vector2 pos, Color color)
    {
        if (_editorSelectedSprite is null || !_editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase))
            return;

        var sprite = _editorSelectedSprite;
        var dest = new Rectangle((int)pos.X, (int)pos.Y, sprite.Width, sprite.Height);
        _spriteBatch.Draw(GetTextureOrThrow("Textures/tiles"), dest, sprite.SourceRect, color);
    }

    /// <summary>
    /// Entities in the list whose RoomId differs from the room's Id are skipped. Each item draws
    /// itself.
    /// </summary>
    private void DrawItemEntities(SpriteBatch spriteBatch, Room room)
    {
        foreach (var entity in room.Entities)
        {
            if (entity.RoomId != room.Id)
                continue;
            if (entity is ItemEntity item)
                item.Draw(spriteBatch);
        }
    }

    /// <summary>
    /// Draws the items moved by an offset and tinted. When the cache returns a color-replaced
    /// texture, the whole texture is drawn with no source rectangle. Otherwise the shared sheet is
    /// drawn using the item's source rectangle.
    /// </summary>
    private void DrawItemEntities(SpriteBatch spriteBatch, Room room, Vector2 offset, Color color)
    {
        foreach (var entity in room.Entities)
        {
            if (entity.RoomId != room.Id)
                continue;
            if (entity is not ItemEntity item)
                continue;

            // The destination is sized from the source rectangle, so there is no scaling. The
            // position plus offset is truncated to whole pixels.
            var dest = new Rectangle((int)(item.Position.X + offset.X), (int)(item.Position.Y + offset.Y), item.SourceRect.Width, item.SourceRect.Height);
            var replaced = SpriteColorReplaceCache.GetReplacedTexture(item.Texture, item.SourceRect, item.ColorReplacements);
            if (replaced is not null)
                spriteBatch.Draw(replaced, dest, null, item.GetRenderColor(color));
            else
                spriteBatch.Draw(item.Texture, dest, item.SourceRect, item.GetRenderColor(color));
        }
    }

    /// <summary>
    /// Removes every selected tile, item and animated entity from both the room and the data. Each
    /// item's triggers are removed by Id. The selections are cleared at the end, but nothing here
    /// marks the editor dirty or saves.
    /// </summary>
    private void RemoveSelectedItems(Room room)
    {
        foreach (var tile in _selectedTiles)
            room.Map.Tiles.Remove(tile);

        foreach (var item in _selectedItems)
        {
            RemoveItemAndAssociatedTriggers(item.Id);
            room.Entities.Remove(item);
            _data.Entities.RemoveAll(e => e.Id == item.Id);
        }

        foreach (var entity in _selectedAnimatedEntities)
        {
            room.Entities.Remove(entity);
            _data.AnimatedEntities.Remove(entity.Data);
        }

        ClearMultiSelection();
        ClearRoomSelection();
    }

    /// <summary>
    /// If the item has no data record, nothing changes. Otherwise only the tile clipboard state is
    /// cleared.
    /// </summary>
    private void CopyItem(ItemEntity item)
    {
        var found = _data.Entities.FirstOrDefault(e => e.Id == item.Id);
        if (found is null)
            return;

        _tileClipboard = null;
        _tileClipboardTiles.Clear();
    }
    
    /// <summary>
    /// The sections run in this order: press, drag, release, keys, Delete, right-click. Press and
    /// release are found by comparing with _prevMouseState, so that state must hold the previous
    /// frame's mouse. The handler exits early when the pointer is over the UI or outside the world.
    /// </summary>
    private void HandleItemEditor(Room room, MouseState mouse, KeyboardState keyboard, bool mouseOverUi, bool uiClickConsumed, bool allowSelection, bool allowPlacement)
    {
        if (mouseOverUi || uiClickConsumed)
            return;

        if (!TryGetMouseWorldPosition(mouse, room, out var roomPos))
            return;

        // If the press lands on an item and selection is allowed, the item is selected and a drag
        // starts. On an empty spot with placement allowed, a placement drag starts and the rest of
        // the frame is skipped. On an empty spot otherwise, the selection is cleared. A hit while
        // selection is not allowed changes nothing.
        if (mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released)
        {
            if (TryGetPositionInRoom(room, roomPos, out var pressPos))
            {
                var worldPos = EditorToRoomPosition(pressPos);
                var hitItem = GetItemAtPosition(room, worldPos);
                if (hitItem is not null && allowSelection)
                {
                    _selectedItem = hitItem;
                    // The offset keeps the grab point under the cursor. Clicking 3 px right of the
                    // item's X gives an offset of 3, so while dragging, item X = mouse X − 3.
                    _selectedItemDragOffset = new Vector2(worldPos.X - hitItem.Position.X, worldPos.Y - hitItem.Position.Y);
                    _itemDragActive = true;
                    ClearTileSelectionState();
                    _selectedAnimatedEntity = null;
                }
                else if (hitItem is null && allowPlacement)
                {
                    BeginPlacementDrag(PlacementDragKind.Item, null);
                    return;
                }
                else if (hitItem is null && _selectedItem is not null)
                {
                    _selectedItem = null;
                    _itemDragActive = false;
                }
            }
        }

        if (mouse.LeftButton == ButtonState.Pressed)
        {
            if (_selectedItem is not null && _itemDragActive)
            {
                // The locked flag is read again every frame from the data record, because
                // _selectedItem can also be set by the selection helpers, not only by a hit test.
                var entityData = _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
                if (entityData?.Locked == true)
                {
                    // Locked - do not allow dragging
                }
                else if (TryGetPositionInRoom(room, roomPos, out var dragPos))
                {
                    var worldPos = EditorToRoomPosition(dragPos);
                    // The item follows the cursor minus the grab offset. No grid rounding is
                    // applied here.
                    var snappedX = worldPos.X - _selectedItemDragOffset.X;
                    var snappedY = worldPos.Y - _selectedItemDragOffset.Y;
                    _selectedItem.Position = new Vector2(snappedX, snappedY);
                    SyncEntityData(_selectedItem);
                    // Dragging only marks the map dirty. The save happens once, on release, rather
                    // than every frame.
                    _editorDirty = true;
                }
            }
        }
        else if (_prevMouseState.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released)
        {
            // On release the drag ends, and the map is saved only if something moved.
            _itemDragActive = false;
            if (_editorDirty)
            {
                SaveCurrentRoomMap(room, true);
                _editorDirty = false;
            }
        }

        if (_selectedItem is not null && !mouseOverUi && !uiClickConsumed)
        {
            var entityData = _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
            // This return ends the whole handler, so a locked selection also skips Delete and
            // right-click picking for this frame.
            if (entityData?.Locked == true)
            {
                // Locked - do not allow arrow key movement
                return;
            }
            else
            {
                bool keyMoved = false;
                var mappedPos = _selectedItem.Position;
                // Holding either Shift key moves 10 px per press instead of 1.
                var step = (keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift)) ? 10 : 1;
                // Each direction is checked on its own and fires only on a new press. Left and
                // Right in the same frame cancel out, and Up plus Right moves diagonally.
                if (IsKeyJustPressed(Keys.Left, keyboard))
                {
                    mappedPos.X -= step;
                    keyMoved = true;
                }
                if (IsKeyJustPressed(Keys.Right, keyboard))
                {
                    mappedPos.X += step;
                    keyMoved = true;
                }
                if (IsKeyJustPressed(Keys.Up, keyboard))
                {
                    mappedPos.Y -= step;
                    keyMoved = true;
                }
                if (IsKeyJustPressed(Keys.Down, keyboard))
                {
                    mappedPos.Y += step;
                    keyMoved = true;
                }

                GamePadState? connectedPad = null;
                // Only the first connected pad among the four player indices is used. Its D-pad is
                // compared with _prevGamepadState to find new presses.
                for (int i = 0; i < 4; i++)
                {
                    var padState = GamePad.GetState((PlayerIndex)i);
                    if (padState.IsConnected)
                    {
                        connectedPad = padState;
                        break;
                    }
                }

                if (connectedPad.HasValue)
                {
                    var padState = connectedPad.Value;
                    bool left = padState.DPad.Left == ButtonState.Pressed && _prevGamepadState.DPad.Left == ButtonState.Released;
                    bool right = padState.DPad.Right == ButtonState.Pressed && _prevGamepadState.DPad.Right == ButtonState.Released;
                    bool up = padState.DPad.Up == ButtonState.Pressed && _prevGamepadState.DPad.Up == ButtonState.Released;
                    bool down = padState.DPad.Down == ButtonState.Pressed && _prevGamepadState.DPad.Down == ButtonState.Released;

                    // Pad moves add to keyboard moves, so pressing Left on both in one frame moves
                    // 2 × step.
                    if (left)
                    {
                        mappedPos.X -= step;
                        keyMoved = true;
                    }
                    if (right)
                    {
                        mappedPos.X += step;
                        keyMoved = true;
                    }
                    if (up)
                    {
                        mappedPos.Y -= step;
                        keyMoved = true;
                    }
                    if (down)
                    {
                        mappedPos.Y += step;
                        keyMoved = true;
                    }
                }

                // Unlike dragging, each nudge is saved right away.
                if (keyMoved)
                {
                    _selectedItem.Position = mappedPos;
                    SyncEntityData(_selectedItem);
                    _editorDirty = true;
                    SaveCurrentRoomMap(room, true);
                    _editorDirty = false;
                }
            }
        }

        // Delete removes the selected item. The map is saved afterwards.
        if (IsKeyJustPressed(Keys.Delete, keyboard) && _selectedItem is not null)
        {
            RemoveItem(room, _selectedItem);
            _editorDirty = true;
            SaveCurrentRoomMap(room, true);
            _editorDirty = false;
        }

        // A right-click on an item makes the sprite with the same source rectangle the current
        // brush. The selection is left unchanged.
        if (mouse.RightButton == ButtonState.Pressed && _prevMouseState.RightButton == ButtonState.Released)
        {
            if (TryGetPositionInRoom(room, roomPos, out var pickPos))
            {
                var worldPos = EditorToRoomPosition(pickPos);
                var hitItem = GetItemAtPosition(room, worldPos);
                if (hitItem is not null)
                {
                    var matchedSprite = FindSpriteBySourceRect(hitItem.SourceRect);
                    if (matchedSprite is not null)
                        SetEditorSelectedSprite(matchedSprite);
                }
            }
        }
    }
    
    /// <summary>
    /// Only "items" sprites can be placed. The new item gets a data record and an entity from the
    /// factory, and becomes the primary selection. Nothing is saved here.
    /// </summary>
    private void PlaceItemAt(Room room, Vector2 pos)
    {
        if (_editorSelectedSprite is null || !_editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase))
            return;

        var entityData = CreateItemEntityData(_editorSelectedSprite, room.Id, pos);
        _data.Entities.Add(entityData);
        var entity = EntityFactory.Create(entityData, _textures, _spriteLookupById);
        room.Entities.Add(entity);
        // If the factory returns something other than an ItemEntity, the selection becomes null.
        _selectedItem = entity as ItemEntity;
        _selectedItemDragOffset = Vector2.Zero;
        ClearTileSelectionState();
        _selectedAnimatedEntity = null;
    }

    /// <summary>
    /// The item is removed from the room, its triggers and the data. _selectedItem is cleared only
    /// if it is this exact instance, while _selectedItems is left untouched. A locked item is kept.
    /// </summary>
    private void RemoveItem(Room room, ItemEntity item)
    {
        if (_data.Entities.FirstOrDefault(e => e.Id == item.Id)?.Locked == true)
            return;
        room.Entities.Remove(item);
        RemoveItemAndAssociatedTriggers(item.Id);
        _data.Entities.RemoveAll(e => e.Id == item.Id);
        if (ReferenceEquals(_selectedItem, item))
            _selectedItem = null;
    }

    /// <summary>
    /// Searching backwards finds the most recently added item first, which is also the one drawn on
    /// top. Items from other rooms and locked items are skipped, so they cannot be clicked. The
    /// position is truncated before the bounds test.
    /// </summary>
    private ItemEntity? GetItemAtPosition(Room room, Vector2 pos)
    {
        for (int index = room.Entities.Count - 1; index >= 0; index--)
        {
            var entity = room.Entities[index];
            if (entity.RoomId != room.Id)
                continue;
            if (entity is not ItemEntity item)
                continue;
            var entityData = _data.Entities.FirstOrDefault(ed => ed.Id == item.Id);
            if (entityData?.Locked == true)
                continue;
            if (item.Bounds.Contains((int)pos.X, (int)pos.Y))
                return item;
        }

        return null;
    }

    private EntityData CreateItemEntityData(SpriteDefinition sprite, int roomId, Vector2 pos)
    {
        var name = MakeItemName(sprite.Name);
        var id = GenerateEntityId("item");
        return new EntityData
        {
            Id = id,
            Name = name,
            Desc = $"A {name}.",
            RoomId = roomId,
            X = pos.X,
            Y = pos.Y,
            Pickable = true,
            Droppable = true,
            ItemSolid = false,
            Consumable = true,
            ConsumeOnUse = false,
            ImmediatelyConsumable = false,
            PickupDialogueId = string.Empty,
            DropDialogueId = string.Empty,
            ItemDescription = string.Empty,
            Visible = true,
            ItemTile = sprite.Name,
            Sprite = new SpriteData
            {
                Sheet = "Textures/tiles",
                Src = new RectData { X = sprite.X, Y = sprite.Y, W = sprite.Width, H = sprite.Height }
            }
        };
    }

    /// <summary>
    /// "items_tile_4" becomes "Item 5", since the number is 0-based. If the suffix does not parse,
    /// every underscore becomes a space instead, so "items_tile_x" becomes "items tile x".
    /// </summary>
    private static string MakeItemName(string spriteName)
    {
        if (spriteName.StartsWith("items_tile_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(spriteName.Substring("items_tile_".Length), out var idx))
        {
            return $"Item {idx + 1}";
        }

        return spriteName.Replace('_', ' ');
    }

    /// <summary>
    /// Clicking an item already in the set removes it and its drag offset. If it was the primary,
    /// the first remaining item is promoted. An added item becomes primary only when there was
    /// none.
    /// </summary>
    private void ToggleItemSelection(Room room, ItemEntity item)
    {
        if (_selectedItems.Contains(item))
        {
            _selectedItems.Remove(item);
            _selectedItemsDragOffsets.Remove(item);
            if (ReferenceEquals(_selectedItem, item))
            {
                if (_selectedItems.Count > 0)
                    _selectedItem = _selectedItems.First();
                else
                    _selectedItem = null;
            }
            return;
        }

        _selectedItems.Add(item);
        if (_selectedItem is null)
        {
            _selectedItem = item;
            ClearTileSelectionState();
            _selectedAnimatedEntity = null;
        }
    }

    /// <summary>
    /// Selects a range of items in their order in room.Entities, counting only this room's items
    /// and including both ends, anchored at the primary. For example, with items A, B, C, D,
    /// primary B and D clicked, the set becomes B, C, D and D becomes primary, so the next range
    /// extends from D.
    /// </summary>
    private void SelectItemRange(Room room, ItemEntity item)
    {
        var roomItems = room.Entities
            .Where(e => e.RoomId == room.Id && e is ItemEntity)
            .Cast<ItemEntity>()
            .ToList();

        if (_selectedItems.Count == 0 && _selectedItem is null)
        {
            _selectedItems.Add(item);
            _selectedItem = item;
            ClearTileSelectionState();
            _selectedAnimatedEntity = null;
            return;
        }

        var baseItem = _selectedItem ?? _selectedItems.FirstOrDefault();
        if (baseItem is null)
        {
            _selectedItems.Add(item);
            _selectedItem = item;
            return;
        }

        var baseIndex = roomItems.IndexOf(baseItem);
        var targetIndex = roomItems.IndexOf(item);
        // If either end is not among this room's items, the selection is left unchanged.
        if (baseIndex < 0 || targetIndex < 0)
            return;

        if (baseIndex > targetIndex)
            (baseIndex, targetIndex) = (targetIndex, baseIndex);

        _selectedItems.Clear();
        _selectedItemsDragOffsets.Clear();
        for (int index = baseIndex; index <= targetIndex; index++)
        {
            _selectedItems.Add(roomItems[index]);
        }

        _selectedItem = item;
        ClearTileSelectionState();
        _selectedAnimatedEntity = null;
    }
   /// <summary>
   /// Centers the editor view on the middle of the item's bounds.
   /// </summary>
   private void FocusEditorOnItem(Room room, ItemEntity item)
    {
        var bounds = item.Bounds;
        CenterEditorOnWorldPosition(room, new Vector2(bounds.Center.X, bounds.Center.Y));
    }
    
    /// <summary>
    /// Rows are 18 px tall and inset 6 px. Index 2 gives y = menu.Y + 42, with the width reduced by
    /// 12.
    /// </summary>
    private Rectangle GetTileContextMenuItemRect(Rectangle menuRect, int index)
    {
        int y = menuRect.Y + TileContextMenuPadding + index * TileContextMenuRowHeight;
        return new Rectangle(menuRect.X + TileContextMenuPadding, y, menuRect.Width - 12, TileContextMenuRowHeight);
    }
    
    /// <summary>
    /// Rows start 6 px below the top of the list and move up by the scroll amount, so some rows can
    /// fall outside listRect. With a row height of 20 and a scroll of 30, the first row sits at
    /// listRect.Y − 24.
    /// </summary>
    private List<(string Name, Rectangle Rect)> GetTilesDropdownItemLayout(Rectangle listRect)
    {
        var items = new List<(string Name, Rectangle Rect)>();
        var rowHeight = GetTilesDropdownRowHeight();
        int y = listRect.Y + 6 - _tilesDropdownScroll;
        foreach (var source in _editorSources)
        {
            var rect = new Rectangle(listRect.X + 2, y, listRect.Width - 4, rowHeight);
            items.Add((source, rect));
            y += rowHeight;
        }
        return items;
    }

    /// <summary>
    /// Uses the same row height as the tiles list but keeps its own scroll offset.
    /// </summary>
    private List<(EditorWindowKind Kind, Rectangle Rect)> GetToolsDropdownItemLayout(Rectangle listRect)
    {
        var items = new List<(EditorWindowKind, Rectangle)>();
        var rowHeight = GetTilesDropdownRowHeight();
        int y = listRect.Y + 6 - _toolsDropdownScroll;
        foreach (var kind in GetToolsWindowKinds())
        {
            var rect = new Rectangle(listRect.X + 2, y, listRect.Width - 4, rowHeight);
            items.Add((kind, rect));
            y += rowHeight;
        }
        return items;
    }
}
