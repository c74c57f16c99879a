/*
 * Builds every runtime object the game needs at startup and provides the file helpers and editor
 * clipboard actions that go with that setup. It loads game.json (keeping a second GameData from
 * GameDataLoader.DeepCopy), then textures, sprite definitions and fonts. Next it constructs
 * rendering, world, player, inventory, dialogue, trigger, moving-platform, weather, post-process,
 * pause-menu and editor objects, each after the objects it is handed. Optional assets fail soft: a
 * font, effect or sprite file that cannot be loaded leaves a null field or an empty lookup, and
 * the systems that depend on it are skipped or use a fallback. Game data and the tiles texture are
 * required, so failure there throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Audio;
using Selvador.Core;
using Selvador.Data;
using Selvador.DialogueBubbles;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.Player;
using Selvador.SaveLoad;
using Selvador.Triggers;
using Selvador.UI;
using Selvador.UI.PauseMenu;
using Selvador.UI.RoomsOverview;
using Selvador.Video;
using Selvador.World;

namespace Selvador;

public partial class Take1Game : Game
{
    /// <summary>
    /// Construction order matters here: settings come from _data, so it must load first, and the
    /// world must exist before the room-change callbacks that call _world.TransferEntity can fire.
    /// </summary>
    private void LoadContentInternal()
    {
        _spriteBatch     = new SpriteBatch(GraphicsDevice);
        try
        {
            // If reading or copying fails, both data fields are set to empty GameData before the
            // error is rethrown with the path. That way the fields are never left null for a
            // caller that catches the exception.
            _data            = GameDataLoader.LoadFromFile("Data/game.json");
            _initialGameData = GameDataLoader.DeepCopy(_data);
        }
        catch (Exception ex)
        {
            _data            = new GameData();
            _initialGameData = new GameData();
            throw new InvalidOperationException("Failed to load game data from Data/game.json.", ex);
        }

        _gameVirtualWidth  = _data.Settings.VirtualWidth;
        _gameVirtualHeight = _data.Settings.VirtualHeight;
        // The editor works at double the game resolution in each axis; for example, a 320 by 200
        // game size gives a 640 by 400 editor size.
        _editorVirtualWidth = _gameVirtualWidth * 2;
        _editorVirtualHeight = _gameVirtualHeight * 2;
        _vr                = new VirtualResolutionRenderer(_gameVirtualWidth, _gameVirtualHeight);
        // The _isFullscreen guard matters because ToggleFullscreen flips the mode. Without it, a
        // window that is already fullscreen would be switched back to windowed.
        if (_data.Settings.StartFullscreen && !_isFullscreen)
            ToggleFullscreen();

        _textures = new Dictionary<string, Texture2D>();
        // LoadTextureFromFile skips missing or unreadable files silently. The tiles texture is
        // fetched later through GetTextureOrThrow, so its absence throws at that point instead.
        LoadTextureFromFile("Data/Sprites/tiles.png", "Textures/tiles");
        LoadTextureFromFile("Data/Sprites/loading-screen.png", "Textures/loading-screen");
        LoadTextureFromFile("Data/Sprites/speech-card.png", "Textures/speech-card");
        try
        {
            // Any failure while reading or indexing sprites leaves both lookups empty. Named
            // lookups further down, such as the cursor and film-strip tiles, then find nothing,
            // and the editor sprite lists come out empty.
            _spriteLookup     = SpriteLoader.LoadSprites("Data/Sprites/tiles.json");
            _spriteLookupById = BuildSpriteLookupById(_spriteLookup);
        }
        catch (Exception)
        {
            _spriteLookup     = new Dictionary<string, SpriteDefinition>();
            _spriteLookupById = new Dictionary<int, SpriteDefinition>();
        }

        // Each font loads independently and becomes null on failure. The presenter needs
        // _presenterBitmapFont, the pause menu falls back to the presenter font, and bubble text
        // falls back to SimpleBubbleTextRenderer.
        try { _bitmapFont = new BitmapFont(GraphicsDevice, "Data/Sprites/fonts/Seymour_10x10 - Bold capitals.png"); }
        catch (Exception) { _bitmapFont = null; }
        try { _editorBitmapFont = new BitmapFont(GraphicsDevice, "Data/Sprites/fonts/Adventure_9x9.png"); }
        catch (Exception) { _editorBitmapFont = null; }
        try { _smallBitmapFont = new BitmapFont(GraphicsDevice, "Data/Sprites/fonts/Slick_Ants_Normal.png"); }
        catch (Exception) { _smallBitmapFont = null; }
        try { _presenterBitmapFont = new BitmapFont(GraphicsDevice, "Data/Sprites/fonts/Seymour_16x20 - Original enlarged full bold lowercases.png"); }
        catch (Exception) { _presenterBitmapFont = null; }
        try { _pauseMenuBitmapFont = new BitmapFont(GraphicsDevice, "Data/Sprites/fonts/Seymour_14x16 - Original.png"); }
        catch (Exception) { _pauseMenuBitmapFont = null; }

        _pixel     = Primitives.CreatePixel(GraphicsDevice);
        // Every renderer that draws with the one-pixel texture is left null when
        // Primitives.CreatePixel returns null.
        _tileShapeRenderer = _pixel != null ? new TileShapeRenderer(_pixel) : null;
        _inventory = new InventoryModel(_data.Settings.InventoryMaxSlots);
        _inventoryUI = _pixel != null
            ? new InventoryUI(_pixel, _inventory, _data.Settings.InventoryStartX, _data.Settings.InventoryStartY)
            : null;

        if (_pixel != null && _presenterBitmapFont != null)
        {
            // The speech card is optional, so PresenterSystem receives null when that texture did
            // not load, whereas the tiles texture is mandatory.
            Texture2D speechCardTex = _textures.TryGetValue("Textures/speech-card", out var sc) ? sc : null;
            _presenterSystem = new PresenterSystem(
                _pixel,
                _presenterBitmapFont,
                _bitmapFont,
                GameplayRect,
                _data.Presentations,
                GetTextureOrThrow("Textures/tiles"),
                _spriteLookup,
                _spriteLookupById,
                speechCardTex);
        }

        var tilesTexture = GetTextureOrThrow("Textures/tiles");
        // Uses the FFmpeg-backed video service when FFmpeg is detected, and otherwise the
        // placeholder service. The chosen service is shared with TilemapRenderer.
        _videoPlaybackService = FfmpegVideoPlaybackService.IsFfmpegAvailable()
            ? new FfmpegVideoPlaybackService(GraphicsDevice)
            : new PlaceholderVideoPlaybackService(GraphicsDevice);
        _tilemapRenderer = _pixel != null
            ? new TilemapRenderer(tilesTexture, _pixel, _spriteLookup, _videoPlaybackService)
            : null;
        _lightingRenderer = _pixel != null
            ? new Selvador.Graphics.LightingRenderer(_pixel, GraphicsDevice, tilesTexture, _spriteLookup)
            : null;

        // The editor palette is sorted by name. The initial selection is the first sprite, or null
        // when no sprites loaded.
        _editorSprites = _spriteLookup.Values.OrderBy(s => s.Name).ToList();
        _editorSelectedSprite = _editorSprites.FirstOrDefault();
        // Source names are deduplicated case-insensitively and blank ones are dropped; for
        // example, "Tiles" and "tiles" yield a single entry.
        _editorSources = _spriteLookup.Values
            .Select(s => s.Source)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();
        // A null Source is grouped under the empty-string key. That group exists in the dictionary
        // but has no entry in _editorSources, because blank sources are filtered out there.
        _editorSpritesBySource = _spriteLookup.Values
            .GroupBy(s => s.Source ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.Name).ToList(), StringComparer.OrdinalIgnoreCase);

        // The cursor sprite is assigned only when the named sprite exists; otherwise _cursorSprite
        // keeps its current value.
        if (_spriteLookup.TryGetValue("ui_elements_tile_3", out var cursorSprite))
            _cursorSprite = cursorSprite;

        _editorData = EditorDataLoader.LoadFromFile("Data/editor.json");
        ApplyEditorData();

        _collision = new CollisionWorld(_data.Tileset.SolidSpriteNames, _data.Tileset.OneWaySpriteNames, _spriteLookup);

        // WorldBuilder returns both the rooms and the animated entities. The entities are wired to
        // callbacks and checked for platform registration further down.
        var buildResult = WorldBuilder.Build(_data, _textures, _spriteLookupById, _flags);
        var roomsList = buildResult.rooms;
        var animatedEntitiesList = buildResult.animatedEntities;

        _world = new WorldManager(roomsList, _data.Settings.StartRoomId);
        if (_inventory != null)
        {
            // Moving an inventory item between rooms re-homes the entity inside the world manager
            // through TransferEntity.
            _inventory.OnItemRoomChanged = (oldRoomId, newRoomId, item) =>
            {
                _world.TransferEntity(item, oldRoomId, newRoomId);
            };
        }

        foreach (var room in roomsList)
        {
            // Each room uses the first RoomMap with a matching RoomId. Rooms without a map get no
            // groups loaded.
            var roomMap = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
            if (roomMap != null)
                LoadGroupsForRoom(room, roomMap);
        }

        _soundManager = new SoundManager("Data/Audio");
        // Only the jump sound is preloaded here. Other audio is requested by name from the
        // Data/Audio folder.
        _soundManager.LoadSound("Seymour_jump.wav");

        Texture2D playerTexture = GetTextureOrThrow("Textures/tiles");
        _player = new Player.Player(
            playerTexture,
            _spriteLookup,
            _spriteLookupById,
            _soundManager,
            GraphicsDevice)
        {
            Position = new Vector2(_data.Settings.StartX, _data.Settings.StartY),
            CurrentRoomId = _data.Settings.StartRoomId
        };
        _player.SetCustomization(_data.CharacterCustomization);
        // The start position and start room are recorded as the player's safe position right away,
        // so one exists before any movement.
        _player.SetSafePosition(_player.Position, _player.CurrentRoomId);

        // The inventory and its UI are built again with the same settings, and the room-change
        // callback is attached to this new instance. Everything constructed after this point,
        // including TriggerSystem, receives this instance.
        _inventory = new InventoryModel(_data.Settings.InventoryMaxSlots);
        _inventory.OnItemRoomChanged = (oldRoomId, newRoomId, item) =>
        {
            _world.TransferEntity(item, oldRoomId, newRoomId);
        };
        _inventoryUI = new InventoryUI(_pixel!, _inventory, _data.Settings.InventoryStartX, _data.Settings.InventoryStartY);
        // Called only after _inventoryUI is assigned, since it sets up the frame animation for
        // that UI.
        InitializeInventoryFrameResizeAnimation();

        _dialogue = new DialogueSystem(_data.ChatLines, _data.DialogueLinks, _world);
        _dialogueUI = new DialogueUI(_pixel!, _dialogue);

        _bubbleDialogue = new BubbleDialogueSystem(_data.DialogueList, _data.DialogueSources, _world, _player);
        IBubbleTextRenderer bubbleRenderer = CreateBubbleTextRenderer();
        _bubbleDialogueUI = _pixel != null && bubbleRenderer != null
            ? new BubbleDialogueUI(_pixel, bubbleRenderer, _bubbleDialogue, tilesTexture, _spriteLookup)
            : null;
        // Collects dialogue IDs that start with "demo_" in any letter case. Case-insensitive
        // Distinct keeps the first of variants such as "Demo_Intro" and "demo_intro".
        _demoDialogueIds = _data.DialogueList
            .Where(d => d.Id.StartsWith("demo_", StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A null checkpoint list gives an empty lookup, and checkpoints with empty IDs are
        // skipped. Two IDs that differ only in case make ToDictionary throw ArgumentException.
        _checkpointLookup = _data.Checkpoints?
            .Where(c => !string.IsNullOrEmpty(c.Id))
            .ToDictionary(c => c.Id, c => c, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, CheckpointData>(StringComparer.OrdinalIgnoreCase);

        _triggerActionHandler = new TriggerActionHandler(this);
        // TriggerSystem shares the same _flags, _input, inventory and dialogue objects as the rest
        // of the game, so trigger actions and gameplay see the same state.
        _triggerSystem = new TriggerSystem(
            _data.Triggers,
            _world,
            _player,
            _inventory,
            _dialogue,
            _bubbleDialogue,
            _flags,
            _input,
            _soundManager,
            _triggerActionHandler);

        var currentRoom = _world?.CurrentRoom;
        _movingPlatformManager = new MovingPlatformManager(
            _checkpointLookup,
            currentRoom?.PixelWidth ?? 454,
            currentRoom?.PixelHeight ?? 190,
            _data.Settings.MapWidth,
            triggerId => _triggerSystem?.FireTriggerById(triggerId));
        _movingPlatformManager.OnEntityRoomChanged = (oldRoomId, newRoomId, entity) =>
        {
            _world.TransferEntity(entity, oldRoomId, newRoomId);
        };
        // Writes platform_debug.log to the working directory, listing whether each animated entity
        // has a solid sprite, and overwrites any earlier log. Only IO and permission errors are
        // caught and sent to Debug output; other exceptions propagate.
        string logPath = Path.Combine(Environment.CurrentDirectory, "platform_debug.log");
        var logLines = new List<string> { $"[Platform Debug] Checking {animatedEntitiesList.Count} animated entities for solid sprites..." };
        int entIndex = 0;
        foreach (var ent in animatedEntitiesList)
        {
            // Each entity gets its own callbacks: changing room moves it between rooms in the
            // world, and arriving at a travel target fires the trigger with the given ID.
            ent.OnRoomChanged = (oldRoomId, newRoomId) => _world?.TransferEntity(ent, oldRoomId, newRoomId);
            ent.OnTravelArrive = triggerId => _triggerSystem?.FireTriggerById(triggerId);
            bool hasSolid = ent.HasAnySolidSprite();
            logLines.Add($"[Platform Debug] Entity {entIndex} (Room={ent.Data.RoomId}) HasSolid={hasSolid}");
            // Only entities with at least one solid sprite are registered, so only they behave as
            // moving platforms.
            if (hasSolid) _movingPlatformManager.RegisterPlatform(ent);
            entIndex++;
        }
        try { File.WriteAllLines(logPath, logLines); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.WriteLine($"[Platform Debug] Could not write {logPath}: {ex.Message}");
        }

        // Assigning an empty WeatherData guarantees WeatherSystem gets a non-null object. This
        // also changes _data itself.
        if (_data.Weather == null)
            _data.Weather = new WeatherData();
        _weatherSystem = new Selvador.Weather.WeatherSystem(_data.Weather);
        _layerRenderer = new LayerRenderer(GraphicsDevice, _gameVirtualWidth, _gameVirtualHeight);
        var crtEffect = LoadEffectFromFile("Content/CrtEffect.mgfxo");
        var phosphorEffect = LoadEffectFromFile("Content/PhosphorDecay.mgfxo");
        var scale2xEffect = LoadEffectFromFile("Content/Scale2x.mgfxo");
        var vhsEffect = LoadEffectFromFile("Content/VhsEffect.mgfxo");
        // The bloom effect tries three path forms in order, and the first one that loads wins. It
        // stays null if none of them load.
        _bloomEffect = LoadEffectFromFile("Content/BloomEffect.mgfxo")
            ?? LoadEffectFromFile("Content\\BloomEffect.mgfxo")
            ?? LoadEffectFromFile("BloomEffect.mgfxo");
        if (_spriteBatch != null)
        {
            _postProcessRenderer = new PostProcessRenderer(GraphicsDevice, _spriteBatch);
            _postProcessRenderer.LoadEffects(crtEffect, phosphorEffect, scale2xEffect, vhsEffect);
            // The post-process toggles are static properties of PostProcessRenderer, so these
            // settings apply to the renderer type as a whole.
            PostProcessRenderer.UseGreenMonitor = _data.Settings.UseGreenMonitor;
            PostProcessRenderer.UseScale2x = _data.Settings.UseScale2x;
            PostProcessRenderer.UseCrt = _data.Settings.UseCrt;
            PostProcessRenderer.UsePhosphor = _data.Settings.UsePhosphor;
            PostProcessRenderer.UseVhs = _data.Settings.UseVhs;
        }
        _pauseOverlayEffect = LoadEffectFromFile("Content/PauseOverlay.mgfxo")
            ?? LoadEffectFromFile("Content\\PauseOverlay.mgfxo");
        // The pause overlay renderer exists only when its shader loaded.
        if (_pauseOverlayEffect != null && _spriteBatch != null)
            _pauseOverlayRenderer = new PauseOverlayRenderer(GraphicsDevice, _spriteBatch, _pauseOverlayEffect);
        _pauseRippleTracker = new PauseRippleTracker();
        _gameOptions = GameOptionsStorage.Load();
        // Runs after GameOptionsStorage.Load so sound picks up the stored options.
        ApplyGameOptionsToSound();
        _pauseMenuState = new PauseMenuState();
        // The pause menu uses its own font, falls back to the presenter font, and has no view if
        // neither loaded.
        var pauseMenuFont = _pauseMenuBitmapFont ?? _presenterBitmapFont;
        if (pauseMenuFont != null)
            _pauseMenuView = new PauseMenuView(pauseMenuFont, GameplayRect, _gameVirtualWidth, _gameVirtualHeight, _bitmapFont);
        if (_pauseMenuState != null && _gameOptions != null)
        {
            _pauseMenuController = new PauseMenuController(_pauseMenuState, _gameOptions);
            _pauseMenuController.OnSaveSlotSelected = slot =>
            {
                // The save state is built when a slot is chosen, not at startup, and is saved
                // together with whatever _pendingSaveScreenshot holds at that moment.
                GameSaveState state = BuildCurrentGameSaveState();
                SaveLoadService.Save(slot, state, _pendingSaveScreenshot);
            };
        }
        // For any of these UI tile names that is missing, TryGetValue writes the default value
        // (null) into the field.
        _spriteLookup.TryGetValue("ui_top_clapper_tile_0", out _uiTopClapperTile);
        _spriteLookup.TryGetValue("ui_film_strips_tile_0", out _uiFilmStripVerticalTile);
        _spriteLookup.TryGetValue("ui_film_strips_tile_1", out _uiFilmStripHorizontalTile);
        _spriteLookup.TryGetValue("ui_film_strips_tile_2", out _uiFilmStripBottomLeftCorner);
        _spriteLookup.TryGetValue("ui_film_strips_tile_3", out _uiFilmStripBottomRightCorner);
        _spriteLookup.TryGetValue("ui_film_strips_tile_4", out _uiFilmStripTopRightCorner);
        // The film strip starts fully retracted. Its animation offset is the distance between the
        // extended position and the retracted limit.
        _filmStripAnimationOffset = _filmStripExtendedPosition - _filmStripRetractedLimit;
        _filmStripAnimating = false;
        _filmStripRetracting = false;
        _filmStripIsRetracted = true;
        // The loading screen runs only outside the editor and only when its texture loaded, with
        // all loading timers and progress reset to their start values.
        if (!_editorEnabled && _textures.TryGetValue("Textures/loading-screen", out var loadingScreenTex))
        {
            _loadingScreenTexture = loadingScreenTex;
            _loadingScreenActive = true;
            _loadingScreenElapsed = 0f;
            _loadingJingleEndedAt = null;
            _loadingBarProgress = 0f;
            _loadingBarPhaseEndTime = 0;
            _loadingBarProgressAtJingleEnd = null;
            _soundManager?.PlayMusic("loading-jingle.ogg", 1, 1f);
        }
        else
        {
            // Without a loading screen, the trigger hooks run at once: game-load first, then
            // game-start.
            _triggerSystem.OnGameLoad();
            _triggerSystem.OnGameStart();
        }
        _lastRoomId = _world.CurrentRoomId;
        // Marks the layer-one cache for rebuilding and seeds the previous mouse and keyboard
        // states with the current input.
        _layer1NeedsCache = true;
        _prevMouseState = Mouse.GetState();
        _prevEditorKeyboard = Keyboard.GetState();
        // Editor windows are created only when the pixel texture exists. Each Rectangle is that
        // window's initial bounds, and ApplyEditorWindowPositions runs after all of them exist.
        if (_pixel != null)
        {
            _animatedEntityEditor = new AnimatedEntityEditor(
                _pixel,
                GetTextureOrThrow("Textures/tiles"),
                _editorBitmapFont,
                new Rectangle(8, 70, 860, 420));
            _animatedEntityEditor.SetCheckpoints(_data.Checkpoints);
            _triggerEditor = new TriggerEditor(
                _pixel,
                _editorBitmapFont,
                new Rectangle(8, 70, 1400, 624));
            _weatherEditor = new WeatherEditor(
                _pixel,
                _editorBitmapFont,
                new Rectangle(8, 70, 400, 420));
            _characterEditor = new CharacterEditor(
                _pixel,
                GetTextureOrThrow("Textures/tiles"),
                _editorBitmapFont,
                new Rectangle(8, 70, 600, 600),
                _data.CharacterCustomization,
                _spriteLookup);
            var editorBubbleRenderer = CreateBubbleTextRenderer();
            // The dialogue editor gets its own bubble system and UI, separate from the gameplay
            // ones, and without a texture or sprite lookup. Previewing there therefore leaves
            // _bubbleDialogue untouched.
            var editorBubbleSystem = new BubbleDialogueSystem(_data.DialogueList, _data.DialogueSources, _world, _player);
            var editorBubbleUI = _pixel != null && editorBubbleRenderer != null
                ? new BubbleDialogueUI(_pixel, editorBubbleRenderer, editorBubbleSystem, null, null)
                : null;
            _dialogueEditor = new DialogueEditor(
                _pixel,
                _editorBitmapFont,
                editorBubbleUI,
                editorBubbleSystem,
                new Rectangle(8, 70, 900, 460),
                _data.DialogueList,
                _data.DialogueSources,
                _data.Entities,
                _data.Triggers);
            _presenterEditor = new PresenterEditor(
                _pixel,
                _editorBitmapFont,
                new Rectangle(8, 70, 960, 460),
                _data.Presentations);
            ApplyEditorWindowPositions();
        }
    }

    /// <summary>
    /// Resolves the path under AppContext.BaseDirectory, turning '/' into the platform separator,
    /// and builds an Effect from the file's bytes. It returns null for a missing file or for any
    /// exception while reading or constructing the effect.
    /// </summary>
    private Effect? LoadEffectFromFile(string relativePath)
    {
        try
        {
            string baseDir = AppContext.BaseDirectory;
            string fullPath = Path.Combine(baseDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(fullPath))
                return null;
            byte[] bytes = File.ReadAllBytes(fullPath);
            return new Effect(GraphicsDevice, bytes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same path resolution as LoadEffectFromFile. A loaded texture replaces any existing
    /// one under the key; a missing or unreadable file leaves _textures unchanged. The stream is
    /// disposed once the texture is created.
    /// </summary>
    private void LoadTextureFromFile(string filePath, string key)
    {
        try
        {
            string baseDir = AppContext.BaseDirectory;
            string fullPath = Path.Combine(baseDir, filePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(fullPath))
                return;
            using var stream = File.OpenRead(fullPath);
            var texture = Texture2D.FromStream(GraphicsDevice, stream);
            _textures[key] = texture;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Throws InvalidOperationException naming the key, so a required texture that failed to load
    /// stops startup instead of producing null draws.
    /// </summary>
    private Texture2D GetTextureOrThrow(string key)
    {
        if (_textures.TryGetValue(key, out var texture))
            return texture;
        throw new InvalidOperationException($"Texture not loaded: {key}.");
    }

    /// <summary>
    /// When several sprites share an Id, the first one met while enumerating the name dictionary is
    /// kept and later ones are ignored; for example, with two sprites of Id 5, only the first
    /// enumerated maps to 5.
    /// </summary>
    private Dictionary<int, SpriteDefinition> BuildSpriteLookupById(Dictionary<string, SpriteDefinition> spritesByName)
    {
        var result = new Dictionary<int, SpriteDefinition>();
        foreach (var sprite in spritesByName.Values)
        {
            if (!result.ContainsKey(sprite.Id))
                result[sprite.Id] = sprite;
        }
        return result;
    }

    /// <summary>
    /// Returns a bitmap-font renderer when the main font loaded, and the simple renderer otherwise.
    /// </summary>
    private IBubbleTextRenderer CreateBubbleTextRenderer()
    {
        if (_bitmapFont != null)
            return new BitmapFontBubbleTextRenderer(_bitmapFont);
        return new SimpleBubbleTextRenderer();
    }

    /// <summary>
    /// Delegates to the animated-entity editor when it exists. Otherwise it draws the selected
    /// palette sprite at its own width and height from the tiles texture, and draws nothing if no
    /// sprite can be selected.
    /// </summary>
    private void DrawAnimatedEntityPreview(Vector2 pos, Color color)
    {
        if (_animatedEntityEditor != null)
        {
            _animatedEntityEditor.DrawPreview(_spriteBatch, pos, color, TryGetSpriteById);
            return;
        }
        EnsureAnySpriteSelected();
        if (_editorSelectedSprite == null) return;
        var frame = _editorSelectedSprite;
        var destRect = new Rectangle((int)pos.X, (int)pos.Y, frame.Width, frame.Height);
        _spriteBatch!.Draw(GetTextureOrThrow("Textures/tiles"), destRect, frame.SourceRect, color);
    }

    /// <summary>
    /// Copying an entity clears the tile clipboard, so a later paste places only this entity.
    /// </summary>
    private void CopyAnimatedEntity(AnimatedEntity entity)
    {
        _animatedEntityClipboard = CloneAnimatedEntityData(entity.Data);
        _tileClipboard = null;
        _tileClipboardTiles.Clear();
    }

    /// <summary>
    /// Uses the position stored when the context menu opened if there is one. Otherwise it maps the
    /// mouse to world and then room coordinates, and aborts if either step fails. The room map is
    /// saved with _editorDirty set, and the flag is cleared after saving.
    /// </summary>
    private void PasteAnimatedEntityAtContextPosition(Room room, MouseState mouse)
    {
        if (_animatedEntityClipboard == null)
            return;
        Vector2 rawEditorPos;
        if (_tileContextMenuHasRoomPos)
        {
            rawEditorPos = _tileContextMenuRoomPos;
        }
        else
        {
            if (!TryGetMouseWorldPosition(mouse, room, out Vector2 worldPos))
                return;
            if (!TryGetPositionInRoom(room, worldPos, out Vector2 roomPos))
                return;
            rawEditorPos = EditorToRoomPosition(roomPos);
        }
        PlaceAnimatedEntityAt(room, rawEditorPos, _animatedEntityClipboard);
        _editorDirty = true;
        SaveCurrentRoomMap(room);
        _editorDirty = false;
    }
}
