/*
 * Renders rooms for export and runs the editor's handling of item entities, plus the row layout
 * for some editor menus. RenderRoomToTarget draws layers 1–4 into offscreen layers, composites
 * them onto a target and then multiplies a lighting layer over them; ExportRoomToPng uses it to
 * write the current room to a PNG. HandleItemEditor runs once per frame and moves through click
 * selection or placement, mouse drag, save on release, arrow and D-pad nudging, Delete, and a
 * right-click sprite pick, in that order. Hit tests go through GetItemAtPosition. Every add or
 * remove changes both room.Entities and _data.Entities, keeping the two in step by Id, while
 * _selectedItem, _selectedItems, _itemDragActive and _editorDirty hold the shared editing state.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Text.Json;
using System.Collections.Generic;
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;
using System.IO;
using Selvador.Data;
using Selvador.World;
using Selvador.Entities;
using Selvador.Graphics;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// Draws the room at its native pixel size into target. It returns without drawing when a
        /// renderer or the sprite batch is missing, or when target is not exactly room.PixelWidth
        /// by room.PixelHeight, because every layer is drawn at the origin with no scaling.
        /// </summary>
        private void RenderRoomToTarget(World.Room room, RenderTarget2D target)
        {
            if (_spriteBatch == null || _tilemapRenderer == null || _lightingRenderer == null
                || target.Width != room.PixelWidth || target.Height != room.PixelHeight)
            {
                return;
            }

            var width = room.PixelWidth;
            var height = room.PixelHeight;
            // Saved here because each SetRenderTarget call below replaces the device binding, and
            // the caller's targets are put back at the end.
            var previousRenderTargets = GraphicsDevice.GetRenderTargets();

            // The offscreen layers are width by height, and the using declaration releases them
            // when the method returns.
            using var layerRenderer = new Selvador.Graphics.LayerRenderer(GraphicsDevice, width, height);
            // Tiles on layer 5 or flagged IsDynamicLight feed the lighting pass and also decide
            // whether the lighting layer is multiplied in at all.
            var dynamicLights = room.Map.Tiles
                .Where(t => t.Layer == 5 || t.IsDynamicLight)
                .ToList();

            // Each layer is cleared to transparent before drawing, so pixels left empty let lower
            // layers show through when the layers are composited.
            layerRenderer.SetRenderTarget(1);
            GraphicsDevice.Clear(Color.Transparent);
            _spriteBatch.Begin(transformMatrix: null, samplerState: SamplerState.PointClamp);
            _tilemapRenderer.DrawLayer(_spriteBatch, room.Map, 1);
            _spriteBatch.End();

            layerRenderer.SetRenderTarget(2);
            GraphicsDevice.Clear(Color.Transparent);
            _spriteBatch.Begin(transformMatrix: null, samplerState: SamplerState.PointClamp);
            room.DrawLayer(_spriteBatch, _tilemapRenderer, 2, GraphicsDevice);
            _spriteBatch.End();

            // Animated entities and items go into layer 3 after its tiles, in the same batch, so
            // they appear above layer-3 tiles and below layer 4.
            layerRenderer.SetRenderTarget(3);
            GraphicsDevice.Clear(Color.Transparent);
            _spriteBatch.Begin(transformMatrix: null, samplerState: SamplerState.PointClamp);
            _tilemapRenderer.DrawLayer(_spriteBatch, room.Map, 3);
            DrawAnimatedEntities(_spriteBatch, room);
            DrawItemEntities(_spriteBatch, room);
            _spriteBatch.End();

            layerRenderer.SetRenderTarget(4);
            GraphicsDevice.Clear(Color.Transparent);
            _spriteBatch.Begin(transformMatrix: null, samplerState: SamplerState.PointClamp);
            room.DrawLayer(_spriteBatch, _tilemapRenderer, 4, GraphicsDevice);
            _spriteBatch.End();

            layerRenderer.SetRenderTarget(5);
            GraphicsDevice.Clear(Color.Transparent);
            // Any tile with a positive BloomIntensity counts; an empty list is passed as null.
            var bloomTiles = room.Map.Tiles.Where(t => t.BloomIntensity > 0).ToList();
            // The lighting renderer draws into layer 5's texture itself, so no Begin or End wraps
            // this call.
            _lightingRenderer.RenderLightingLayer(_spriteBatch, dynamicLights, layerRenderer.GetLayer(5), width, height, room,
                bloomTiles.Count > 0 ? bloomTiles : null, _tilemapRenderer, _bloomEffect);

            // Layers 1 to 4 are composited back to front with the default blending.
            GraphicsDevice.SetRenderTarget(target);
            GraphicsDevice.Clear(Color.Transparent);
            _spriteBatch.Begin(transformMatrix: null, samplerState: SamplerState.PointClamp);
            _spriteBatch.Draw(layerRenderer.GetLayer(1), Vector2.Zero, Color.White);
            _spriteBatch.Draw(layerRenderer.GetLayer(2), Vector2.Zero, Color.White);
            _spriteBatch.Draw(layerRenderer.GetLayer(3), Vector2.Zero, Color.White);
            _spriteBatch.Draw(layerRenderer.GetLayer(4), Vector2.Zero, Color.White);
            _spriteBatch.End();

            // Result colour = lighting colour × existing colour, since the source factor is the
            // destination colour and the destination factor is zero. White leaves a pixel
            // unchanged and a lighting value of 0.5 halves it. Without lights or bloom, layer 5 is
            // never used.
            if (dynamicLights.Count > 0 || bloomTiles.Count > 0)
            {
                _spriteBatch.Begin(
                    sortMode: SpriteSortMode.Deferred,
                    blendState: new BlendState
                    {
                        ColorSourceBlend = Blend.DestinationColor,
                        ColorDestinationBlend = Blend.Zero,
                        ColorBlendFunction = BlendFunction.Add,
                        AlphaSourceBlend = Blend.One,
                        AlphaDestinationBlend = Blend.InverseSourceAlpha,
                        AlphaBlendFunction = BlendFunction.Add
                    },
                    samplerState: SamplerState.PointClamp);
                _spriteBatch.Draw(layerRenderer.GetLayer(5), Vector2.Zero, Color.White);
                _spriteBatch.End();
            }

            // The bloom overlay is drawn after the multiply pass, so the lighting layer does not
            // darken it.
            if (bloomTiles.Count > 0 && _bloomEffect != null)
            {
                _lightingRenderer.RenderBloomOverlay(_spriteBatch, bloomTiles, _tilemapRenderer, _bloomEffect, room);
            }

            // When nothing was bound before, the device goes back to the back buffer.
            if (previousRenderTargets != null && previousRenderTargets.Length > 0)
            {
                GraphicsDevice.SetRenderTargets(previousRenderTargets);
            }
            else
            {
                GraphicsDevice.SetRenderTarget(null);
            }
        }

        /// <summary>
        /// Writes the current room to Data/screenshots. For room Id 7 the name reads
        /// "&lt;yyyyMMdd_HHmmss&gt; - room 0007 - &lt;sanitized name&gt;.png". Any exception is
        /// swallowed, so a failed export leaves no message.
        /// </summary>
        private void ExportRoomToPng()
        {
            if (_world == null)
            {
                return;
            }

            var room = _world.CurrentRoom;
            var screenshotDir = Path.Combine("Data", "screenshots");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(screenshotDir);

            // The timestamp has only second resolution, so two exports of one room in the same
            // second get the same name, and File.Create overwrites the first file.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // "D4" pads to at least four digits: 7 becomes "0007", while 12345 stays as it is.
            var roomId = room.Id.ToString("D4");
            var roomName = SanitizeFileName(room.Name);
            var fileName = $"{timestamp} - room {roomId} - {roomName}.png";
            var fullPath = Path.Combine(screenshotDir, fileName);

            try
            {
                // The target is sized exactly to the room so it passes RenderRoomToTarget's size
                // check. It has no mipmaps and no depth buffer.
                using var target = new RenderTarget2D(
                    GraphicsDevice,
                    room.PixelWidth,
                    room.PixelHeight,
                    false,
                    SurfaceFormat.Color,
                    DepthFormat.None);

                RenderRoomToTarget(room, target);

                // Both the stream and the target are released when the try block exits, even if
                // SaveAsPng throws.
                using var stream = File.Create(fullPath);
                target.SaveAsPng(stream, target.Width, target.Height);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null, empty or whitespace names give "room". Other names are trimmed, and each character
        /// the platform rejects in file names becomes '_', so the length is kept. For example, "
        /// a/b " gives "a_b".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "room";
            }

            var invalid = Path.GetInvalidFileNameChars();
            var chars = name.Trim().ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Draws the selected sprite unscaled at pos, tinted with color, only when its source is
        /// "items" in any letter case. It uses the same Textures/tiles sheet that
        /// CreateItemEntityData records, and it expects the sprite batch to be begun already.
        /// </summary>
        private void DrawItemPreview(Vector2 pos, Color color)
        {
            if (_editorSelectedSprite == null || !_editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var sprite = _editorSelectedSprite;
            var dest = new Rectangle((int)pos.X, (int)pos.Y, sprite.Width, sprite.Height);
            _spriteBatch.Draw(GetTextureOrThrow("Textures/tiles"), dest, sprite.SourceRect, color);
        }

        /// <summary>
        /// Entities in room.Entities whose RoomId differs from the room are skipped. Items are
        /// drawn in list order, so later ones cover earlier ones.
        /// </summary>
        private void DrawItemEntities(SpriteBatch spriteBatch, World.Room room)
        {
            foreach (var entity in room.Entities)
            {
                if (entity.RoomId != room.Id || entity is not ItemEntity)
                {
                    continue;
                }

                entity.Draw(spriteBatch);
            }
        }

        /// <summary>
        /// Draws each item by hand at its position plus offset, tinted through GetRenderColor. A
        /// colour-replaced texture from the cache, when there is one, is drawn with no source
        /// rectangle, so the whole texture fills dest. Otherwise the item's region of its own
        /// texture is drawn.
        /// </summary>
        private void DrawItemEntities(SpriteBatch spriteBatch, World.Room room, Vector2 offset, Color color)
        {
            foreach (var entity in room.Entities)
            {
                if (entity.RoomId != room.Id)
                {
                    continue;
                }

                if (entity is not ItemEntity item)
                {
                    continue;
                }

                // The sum is truncated toward zero: a position of 10.7 with an offset of 0.5 lands
                // at pixel 11.
                var dest = new Rectangle((int)(item.Position.X + offset.X), (int)(item.Position.Y + offset.Y), item.SourceRect.Width, item.SourceRect.Height);
                var replacedTexture = Selvador.Graphics.SpriteColorReplaceCache.GetReplacedTexture(item.Texture, item.SourceRect, item.ColorReplacements);
                if (replacedTexture != null)
                {
                    spriteBatch.Draw(replacedTexture, dest, null, item.GetRenderColor(color));
                    continue;
                }

                spriteBatch.Draw(item.Texture, dest, item.SourceRect, item.GetRenderColor(color));
            }
        }

        /// <summary>
        /// Removes every multi-selected tile, item and animated entity from the room and from
        /// _data, and removes the items' associated triggers as well. Both selections are cleared
        /// afterwards. Nothing is saved and _editorDirty is not set here.
        /// </summary>
        private void RemoveSelectedItems(World.Room room)
        {
            foreach (var tile in _selectedTiles)
            {
                room.Map.Tiles.Remove(tile);
            }
            foreach (var item in _selectedItems)
            {
                RemoveItemAndAssociatedTriggers(item.Id);
                room.Entities.Remove(item);
                // RemoveAll takes out every data record that shares the item's Id.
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
        /// Returns without change when the item has no data record. Otherwise it empties the tile
        /// clipboard and its tile list.
        /// </summary>
        private void CopyItem(ItemEntity item)
        {
            var data = _data.Entities.FirstOrDefault(e => e.Id == item.Id);
            if (data == null)
            {
                return;
            }

            _tileClipboard = null;
            _tileClipboardTiles.Clear();
        }

        /// <summary>
        /// Handles one frame of item editing. Any pointer over the UI, or a click the UI consumed,
        /// ends the method before keyboard nudging and Delete as well. Edge detection depends on
        /// _prevMouseState and _prevGamepadState holding the previous frame's input.
        /// </summary>
        private void HandleItemEditor(World.Room room, MouseState mouse, KeyboardState keyboard, bool mouseOverUi, bool uiClickConsumed, bool allowSelection, bool allowPlacement)
        {
            if (mouseOverUi || uiClickConsumed)
            {
                return;
            }

            if (!TryGetMouseWorldPosition(mouse, room, out var worldPos))
            {
                return;
            }
            // Fires only on the frame the button goes down. The grab offset keeps the item from
            // jumping to the cursor: clicking at (105,40) on an item at (100,32) stores (5,8), and
            // a later cursor at (150,60) puts the item at (145,52).
            if (mouse.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released)
            {
                if (TryGetPositionInRoom(room, worldPos, out var screenPos))
                {
                    var roomPos = EditorToRoomPosition(screenPos);
                    var hit = GetItemAtPosition(room, roomPos);
                    if (hit != null && allowSelection)
                    {
                        _selectedItem = hit;
                        _selectedItemDragOffset = new Vector2(roomPos.X - hit.Position.X, roomPos.Y - hit.Position.Y);
                        _itemDragActive = true;
                        ClearTileSelectionState();
                        _selectedAnimatedEntity = null;
                    }
                    else if (hit == null && allowPlacement)
                    {
                        // Clicking empty space with placement allowed hands off to the placement
                        // drag and ends this frame's handling.
                        BeginPlacementDrag(PlacementDragKind.Item, null);
                        return;
                    }
                    else if (hit == null && _selectedItem != null)
                    {
                        _selectedItem = null;
                        _itemDragActive = false;
                    }
                }
            }

            // While the button is held, the dragged item follows the cursor every frame. A locked
            // item ends the whole method for the frame.
            if (mouse.LeftButton == ButtonState.Pressed)
            {
                if (_selectedItem != null && _itemDragActive)
                {
                    var selectedData = _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
                    if (selectedData?.Locked == true)
                    {
                        return;
                    }

                    if (TryGetPositionInRoom(room, worldPos, out var screenPos))
                    {
                        var roomPos = EditorToRoomPosition(screenPos);
                        _selectedItem.Position = new Vector2(roomPos.X - _selectedItemDragOffset.X, roomPos.Y - _selectedItemDragOffset.Y);
                        // The data record is synced on every move, but saving waits until release.
                        SyncEntityData(_selectedItem);
                        _editorDirty = true;
                    }
                }
            }
            else if (_prevMouseState.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released)
            {
                _itemDragActive = false;
                if (_editorDirty)
                {
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                }
            }

            // A locked selection returns here, which also skips Delete and the right-click sprite
            // pick.
            if (_selectedItem != null && !mouseOverUi && !uiClickConsumed)
            {
                var selectedData = _data.Entities.FirstOrDefault(e => e.Id == _selectedItem.Id);
                if (selectedData?.Locked == true)
                {
                    return;
                }

                var moved = false;
                var newPos = _selectedItem.Position;
                // Holding Shift makes the step 10 pixels. Each just-pressed arrow adds once, so
                // opposite arrows cancel and two directions combine: Shift with Left and Up moves
                // by (-10,-10).
                var step = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift) ? 10 : 1;
                if (IsKeyJustPressed(Keys.Left, keyboard))
                {
                    newPos.X -= step;
                    moved = true;
                }
                if (IsKeyJustPressed(Keys.Right, keyboard))
                {
                    newPos.X += step;
                    moved = true;
                }
                if (IsKeyJustPressed(Keys.Up, keyboard))
                {
                    newPos.Y -= step;
                    moved = true;
                }
                if (IsKeyJustPressed(Keys.Down, keyboard))
                {
                    newPos.Y += step;
                    moved = true;
                }

                // Only the first connected pad, in index order 0 to 3, is read. Its D-pad adds to
                // the same newPos, so Left arrow plus D-pad left at step 1 moves by -2.
                GamePadState? connectedGamepad = null;
                for (int i = 0; i < 4; i++)
                {
                    var gamepad = GamePad.GetState((PlayerIndex)i);
                    if (gamepad.IsConnected)
                    {
                        connectedGamepad = gamepad;
                        break;
                    }
                }

                if (connectedGamepad != null)
                {
                    var gamepad = connectedGamepad.Value;
                    var leftDpadPressed = gamepad.DPad.Left == ButtonState.Pressed && _prevGamepadState.DPad.Left == ButtonState.Released;
                    var rightDpadPressed = gamepad.DPad.Right == ButtonState.Pressed && _prevGamepadState.DPad.Right == ButtonState.Released;
                    var upDpadPressed = gamepad.DPad.Up == ButtonState.Pressed && _prevGamepadState.DPad.Up == ButtonState.Released;
                    var downDpadPressed = gamepad.DPad.Down == ButtonState.Pressed && _prevGamepadState.DPad.Down == ButtonState.Released;

                    if (leftDpadPressed)
                    {
                        newPos.X -= step;
                        moved = true;
                    }
                    if (rightDpadPressed)
                    {
                        newPos.X += step;
                        moved = true;
                    }
                    if (upDpadPressed)
                    {
                        newPos.Y -= step;
                        moved = true;
                    }
                    if (downDpadPressed)
                    {
                        newPos.Y += step;
                        moved = true;
                    }
                }

                // Unlike a drag, a nudge is saved at once. The dirty flag is set around the save
                // and cleared after it.
                if (moved)
                {
                    _selectedItem.Position = newPos;
                    SyncEntityData(_selectedItem);
                    _editorDirty = true;
                    SaveCurrentRoomMap(room);
                    _editorDirty = false;
                }
            }

            // Delete removes the item from the room, its triggers and its data records, then
            // saves. A locked selection never reaches this line.
            if (IsKeyJustPressed(Keys.Delete, keyboard) && _selectedItem != null)
            {
                var hit = _selectedItem;
                room.Entities.Remove(hit);
                RemoveItemAndAssociatedTriggers(hit.Id);
                _data.Entities.RemoveAll(e => e.Id == hit.Id);
                _selectedItem = null;
                _editorDirty = true;
                SaveCurrentRoomMap(room);
                _editorDirty = false;
            }

            // Right-clicking an item selects the sprite definition whose source rectangle matches
            // the item's, so the next placement uses it. Nothing changes when no definition
            // matches.
            if (mouse.RightButton == ButtonState.Pressed && _prevMouseState.RightButton == ButtonState.Released)
            {
                if (TryGetPositionInRoom(room, worldPos, out var screenPos))
                {
                    var roomPos = EditorToRoomPosition(screenPos);
                    var hit = GetItemAtPosition(room, roomPos);
                    if (hit != null)
                    {
                        var spriteDef = FindSpriteBySourceRect(hit.SourceRect);
                        if (spriteDef != null)
                        {
                            SetEditorSelectedSprite(spriteDef);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only runs when an "items" sprite is selected. The data record is added before the entity
        /// is built, the new entity becomes the selection with a zero drag offset, and nothing is
        /// saved here. If the factory returns something that is not an ItemEntity, the selection
        /// becomes null.
        /// </summary>
        private void PlaceItemAt(World.Room room, Vector2 pos)
        {
            if (_editorSelectedSprite == null || !_editorSelectedSprite.Source.Equals("items", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var data = CreateItemEntityData(_editorSelectedSprite, room.Id, pos);
            _data.Entities.Add(data);
            var entity = EntityFactory.Create(data, _textures, _spriteLookupById);
            room.Entities.Add(entity);
            _selectedItem = entity as ItemEntity;
            _selectedItemDragOffset = Vector2.Zero;
            ClearTileSelectionState();
            _selectedAnimatedEntity = null;
        }

        /// <summary>
        /// Goes through GetItemAtPosition, so locked items cannot be removed this way. The single
        /// selection is cleared only when it is the removed item, and _selectedItems is left as it
        /// is.
        /// </summary>
        private void RemoveItemAt(World.Room room, Vector2 pos)
        {
            var hit = GetItemAtPosition(room, pos);
            if (hit == null)
            {
                return;
            }

            room.Entities.Remove(hit);
            RemoveItemAndAssociatedTriggers(hit.Id);
            _data.Entities.RemoveAll(e => e.Id == hit.Id);
            if (_selectedItem == hit)
            {
                _selectedItem = null;
            }
        }

        /// <summary>
        /// Scans from the end of the list, so the item drawn last, which is the topmost, wins. It
        /// skips items from other rooms and locked items, which lets a click reach an unlocked item
        /// underneath. Rectangle.Contains includes the left and top edges but excludes the right
        /// and bottom ones: bounds of (100,32,16,16) cover x from 100 to 115.
        /// </summary>
        private ItemEntity GetItemAtPosition(World.Room room, Vector2 pos)
        {
            for (var i = room.Entities.Count - 1; i >= 0; i--)
            {
                var entity = room.Entities[i];
                if (entity.RoomId != room.Id || entity is not ItemEntity item)
                {
                    continue;
                }

                // The data records are searched linearly for each item, so one hit test costs
                // items × records comparisons.
                var data = _data.Entities.FirstOrDefault(ed => ed.Id == item.Id);
                if (data?.Locked == true)
                {
                    continue;
                }

                if (item.Bounds.Contains((int)pos.X, (int)pos.Y))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a visible, pickable, droppable item that is consumable but not consumed on use,
        /// with empty dialogue Ids and description. Its sprite region is copied from the definition
        /// on the Textures/tiles sheet, and its Id comes from GenerateEntityId.
        /// </summary>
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
                    Src = new RectData
                    {
                        X = sprite.X,
                        Y = sprite.Y,
                        W = sprite.Width,
                        H = sprite.Height
                    }
                }
            };
        }

        /// <summary>
        /// "items_tile_3" becomes "Item 4", shifting the zero-based index by one, and
        /// "items_tile_-1" parses to "Item 0". A suffix that does not parse, such as
        /// "items_tile_x", falls through to "items tile x", and other names just turn underscores
        /// into spaces.
        /// </summary>
        private static string MakeItemName(string spriteName)
        {
            if (spriteName.StartsWith("items_tile_", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(spriteName.Substring("items_tile_".Length), out var index))
            {
                return $"Item {index + 1}";
            }

            return spriteName.Replace('_', ' ');
        }

        /// <summary>
        /// Removing an item also drops its drag offset. If it was the primary selection, the first
        /// remaining item becomes primary, or none. An added item becomes primary only when there
        /// was none, and then the tile and animated-entity selections are cleared.
        /// </summary>
        private void ToggleItemSelection(World.Room room, ItemEntity item)
        {
            if (_selectedItems.Contains(item))
            {
                _selectedItems.Remove(item);
                _selectedItemsDragOffsets.Remove(item);
                if (_selectedItem == item)
                {
                    if (_selectedItems.Count > 0)
                    {
                        _selectedItem = _selectedItems.First();
                    }
                    else
                    {
                        _selectedItem = null;
                    }
                }
            }
            else
            {
                _selectedItems.Add(item);
                if (_selectedItem == null)
                {
                    _selectedItem = item;
                    ClearTileSelectionState();
                    _selectedAnimatedEntity = null;
                }
            }
        }

        /// <summary>
        /// Replaces the selection with the inclusive run between the anchor and item, in room
        /// entity order, and clears the drag offsets. With the order [A,B,C,D], anchor B and a
        /// click on D, it selects B, C and D, with D as primary. It does nothing when either item
        /// is missing from that order.
        /// </summary>
        private void SelectItemRange(World.Room room, ItemEntity item)
        {
            var orderedItems = room.Entities.Where(e => e.RoomId == room.Id && e is ItemEntity).Cast<ItemEntity>().ToList();

            if (_selectedItems.Count == 0 && _selectedItem == null)
            {
                _selectedItems.Add(item);
                _selectedItem = item;
                ClearTileSelectionState();
                _selectedAnimatedEntity = null;
                return;
            }

            var anchor = _selectedItem ?? _selectedItems.FirstOrDefault();
            if (anchor == null)
            {
                _selectedItems.Add(item);
                _selectedItem = item;
                return;
            }

            var anchorIndex = orderedItems.IndexOf(anchor);
            var targetIndex = orderedItems.IndexOf(item);
            if (anchorIndex < 0 || targetIndex < 0)
            {
                return;
            }

            var start = Math.Min(anchorIndex, targetIndex);
            var end = Math.Max(anchorIndex, targetIndex);
            _selectedItems.Clear();
            _selectedItemsDragOffsets.Clear();

            for (var i = start; i <= end; i++)
            {
                _selectedItems.Add(orderedItems[i]);
            }

            _selectedItem = item;
            ClearTileSelectionState();
            _selectedAnimatedEntity = null;
        }

        /// <summary>
        /// The centre comes from the integer Rectangle, so a 15-pixel-wide item at x 100 centres at
        /// x 107.
        /// </summary>
        private void FocusEditorOnItem(World.Room room, ItemEntity item)
        {
            var bounds = item.Bounds;
            var worldCenter = new Vector2(bounds.Center.X, bounds.Center.Y);
            CenterEditorOnWorldPosition(room, worldCenter);
        }

        /// <summary>
        /// Rows are 18 pixels high, start 6 pixels below the menu top and sit 6 pixels in from each
        /// side: index 2 lands at menuRect.Y + 42.
        /// </summary>
        private Rectangle GetTileContextMenuItemRect(Rectangle menuRect, int index)
        {
            var y = menuRect.Y + 6 + (index * 18);
            return new Rectangle(menuRect.X + 6, y, menuRect.Width - 12, 18);
        }

        /// <summary>
        /// Gives one row per source, moved up by the scroll amount. With a scroll of 10 and a row
        /// height of 20, the third row's y is listRect.Y + 36. Rows are not clipped, so they can
        /// lie outside listRect.
        /// </summary>
        private List<(string Source, Rectangle Rect)> GetTilesDropdownItemLayout(Rectangle listRect)
        {
            var items = new List<(string Source, Rectangle Rect)>();
            var rowHeight = GetTilesDropdownRowHeight();
            var y = listRect.Y + 6 - _tilesDropdownScroll;
            foreach (var src in _editorSources)
            {
                var rowRect = new Rectangle(listRect.X + 2, y, listRect.Width - 4, rowHeight);
                items.Add((src, rowRect));
                y += rowHeight;
            }
            return items;
        }

        /// <summary>
        /// Uses the same row height and stacking as the tiles dropdown, but with its own scroll
        /// value and the tool window kinds in order.
        /// </summary>
        private List<(EditorWindowKind Kind, Rectangle Rect)> GetToolsDropdownItemLayout(Rectangle listRect)
        {
            var items = new List<(EditorWindowKind Kind, Rectangle Rect)>();
            var rowHeight = GetTilesDropdownRowHeight();
            var y = listRect.Y + 6 - _toolsDropdownScroll;
            foreach (var kind in GetToolsWindowKinds())
            {
                var rowRect = new Rectangle(listRect.X + 2, y, listRect.Width - 4, rowHeight);
                items.Add((kind, rowRect));
                y += rowHeight;
            }
            return items;
        }
    }
}
