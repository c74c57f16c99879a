/*
 * Loads and wires together everything the game needs at startup. LoadContentInternal reads the
 * game data, falling back to an empty GameData if that fails, and derives the gameplay resolution
 * and an editor resolution twice its size. It then fills the texture dictionary and the sprite
 * lookups by name and by id, and builds the renderers, world, player, inventory, dialogue,
 * triggers, moving platforms, weather, post-processing, pause menu, editors and debug monitor, in
 * the order their dependencies need. Many of these objects hold callbacks that read _world and
 * _triggerSystem only when they are invoked. Optional assets that fail to load are left null and
 * switch their feature off, while a missing tiles texture or an empty room list throws. The
 * helpers below resolve files against the application base directory, and the last methods serve
 * the editor's preview and copy and paste of animated entities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Audio;
using Selvador.Data;
using Selvador.DialogueBubbles;
using Selvador.Editor;
using Selvador.Graphics;
using Selvador.Triggers;
using Selvador.UI;
using Selvador.UI.PauseMenu;
using Selvador.Video;
using Selvador.Weather;
using Selvador.World;


namespace Selvador;

public partial class Take1Game : Game
{
/// <summary>
/// Order matters here: _data is read before any settings, sprite lookups exist before the renderers
/// and editor lists, _world exists before the dialogue systems and transfer callbacks, and the
/// player exists before the bubble dialogue and trigger systems that receive it.
/// </summary>
private void LoadContentInternal()
    {
        // Create sprite batch for drawing
        _spriteBatch = new SpriteBatch(GraphicsDevice);

        // Load game data file (see Data/game.json)
        try
        {
            _data = GameDataLoader.LoadFromFile("Data/game.json");
            // Store initial game data for reset functionality
            _initialGameData = GameDataLoader.DeepCopy(_data);
            // The stale undo session file is deleted on both the success path and the failure
            // path.
            MapEditorUndoHistory.DeleteStaleSessionFile();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to load game data: {ex}");
            // After a load error the game carries on with default data, so every later read of
            // _data.Settings gets default values, and the room check below throws if no rooms can
            // be built from it.
            _data = new GameData();
            _initialGameData = new GameData();
            MapEditorUndoHistory.DeleteStaleSessionFile();
        }

        _gameVirtualWidth = _data.Settings.VirtualWidth;
        _gameVirtualHeight = _data.Settings.VirtualHeight;
        // The editor works at exactly twice the gameplay resolution, so a 320 by 200 game area
        // gives a 640 by 400 editor.
        _editorVirtualWidth = _gameVirtualWidth * 2;
        _editorVirtualHeight = _gameVirtualHeight * 2;

        // Create virtual resolution renderer for gameplay
        _vr = new VirtualResolutionRenderer(_gameVirtualWidth, _gameVirtualHeight);

        // Check if should start in fullscreen (only toggle if not already fullscreen)
        if (_data.Settings.StartFullscreen && !_isFullscreen)
        {
            // The guard keeps the toggle from running when the window is already fullscreen.
            ToggleFullscreen();
        }

        // Load texture(s) used by the game
        _textures = new Dictionary<string, Texture2D>();
        // A missing or unreadable file is skipped without an error, so its key may be absent.
        // Tiles is later fetched with GetTextureOrThrow and is in effect required, while the other
        // two are only looked up with TryGetValue.
        LoadTextureFromFile("Data/Sprites/tiles.png", "Textures/tiles");
        LoadTextureFromFile("Data/Sprites/loading-screen.png", "Textures/loading-screen");
        LoadTextureFromFile("Data/Sprites/speech-card.png", "Textures/speech-card");

        // speechCardTexture stays null when the file was missing and is passed to PresenterSystem
        // as null.
        _textures.TryGetValue("Textures/speech-card", out Texture2D? speechCardTexture);

        // Load sprite sheet data and bitmap font for DialogueBubbles themes
        try
        {
            _spriteLookup = SpriteLoader.LoadSprites("Data/Sprites/tiles.json");
            // The id lookup keeps only one sprite per Id; see BuildSpriteLookupById.
            _spriteLookupById = BuildSpriteLookupById(_spriteLookup);
        }
        catch (System.Exception)
        {
            // After any sprite sheet error both lookups are empty, so the editor palette lists are
            // empty, _editorSelectedSprite is null and every lookup by name below fails quietly.
            _spriteLookup = new Dictionary<string, SpriteDefinition>();
            _spriteLookupById = new Dictionary<int, SpriteDefinition>();
        }

        // Each font loads in its own try block, so one bad font file does not stop the others. A
        // null font turns off only what needs it: the presenter needs _presenterBitmapFont, and
        // bubble text falls back to SimpleBubbleTextRenderer when _bitmapFont is null.
        try
        {
            // Load the Seymour bitmap font
            _bitmapFont = new BitmapFont(GraphicsDevice, "Data/Sprites/fonts/Seymour_10x10 - Bold capitals.png");
        }
        catch (System.Exception)
        {
            _bitmapFont = null;
        }

        try
        {
            _editorBitmapFont = new BitmapFont(
                GraphicsDevice,
                "Data/Sprites/fonts/Adventure_9x9.png");

        }
        catch (System.Exception)
        {
            _editorBitmapFont = null;
        }

        try
        {
            _smallBitmapFont = new BitmapFont(
                GraphicsDevice,
                "Data/Sprites/fonts/Slick_Ants_Normal.png");

        }
        catch (System.Exception)
        {
            _smallBitmapFont = null;
        }

        try
        {
            _presenterBitmapFont = new BitmapFont(
                GraphicsDevice,
                "Data/Sprites/fonts/Seymour_16x20 - Original enlarged full bold lowercases.png");
        }
        catch (System.Exception)
        {
            _presenterBitmapFont = null;
        }

        try
        {
            _pauseMenuBitmapFont = new BitmapFont(GraphicsDevice, "Data/Sprites/fonts/Seymour_14x16 - Original.png");
        }
        catch (System.Exception)
        {
            _pauseMenuBitmapFont = null;
        }

        _pixel = Primitives.CreatePixel(GraphicsDevice);
        // The tile shape, inventory, tilemap and lighting renderers are created here only when the
        // one-pixel texture exists, and are otherwise left null.
        _tileShapeRenderer = _pixel != null ? new TileShapeRenderer(_pixel) : null;
        
        // Create inventory UI
        _inventory = new InventoryModel(_data.Settings.InventoryMaxSlots); // Default capacity from settings
        _inventoryUI = _pixel != null ? new InventoryUI(_pixel, _inventory, _data.Settings.InventoryStartX, _data.Settings.InventoryStartY) : null;

        // The presenter needs both the pixel and the presenter font, but it accepts a null
        // _bitmapFont and a null speech card texture.
        if (_pixel != null && _presenterBitmapFont != null)
        {
            _presenterSystem = new PresenterSystem(
                _pixel,
                _presenterBitmapFont,
                _bitmapFont,
                GameplayRect,
                _data.Presentations,
                GetTextureOrThrow("Textures/tiles"),
                _spriteLookup,
                _spriteLookupById,
                speechCardTexture);
        }

        // below we pass the tiles sheet texture to the tilemap renderer (assume loaded as "Textures/tiles")
        var tilesTexture = GetTextureOrThrow("Textures/tiles");
        // FFmpeg availability is checked once at startup. When FFmpeg is absent, the placeholder
        // service is used instead, so TilemapRenderer always receives a non-null service.
        _videoPlaybackService = FfmpegVideoPlaybackService.IsFfmpegAvailable()
            ? new FfmpegVideoPlaybackService(GraphicsDevice)
            : new PlaceholderVideoPlaybackService(GraphicsDevice);
        _tilemapRenderer = _pixel != null ? new TilemapRenderer(tilesTexture, _pixel, _spriteLookup, _videoPlaybackService) : null;
        _lightingRenderer = _pixel != null ? new LightingRenderer(_pixel, GraphicsDevice, tilesTexture, _spriteLookup) : null;

        // Build sprite/source lists for editor palette
        _editorSprites = _spriteLookup.Values.OrderBy(s => s.Name).ToList();
        // This is null when the sheet is empty; DrawAnimatedEntityPreview calls
        // EnsureAnySpriteSelected before it relies on the selection.
        _editorSelectedSprite = _editorSprites.FirstOrDefault();

        // Source names are deduplicated without regard to case, blank ones are dropped and the
        // rest are sorted, which gives the palette its list of source filters.
        _editorSources = _spriteLookup.Values
            .Select(s => s.Source)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();

        // Sprites with a null Source are grouped under the empty key, which never appears in
        // _editorSources because blank names are filtered out there. Keys compare without regard
        // to case, matching _editorSources.
        _editorSpritesBySource = _spriteLookup.Values
            .GroupBy(s => s.Source ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.Name).ToList(), StringComparer.OrdinalIgnoreCase);

        // Determine a sensible default cursor sprite (small chest/tile from sheet)
        if (_spriteLookup.TryGetValue("ui_elements_tile_3", out var chosen))
        {
            // When that sprite name is absent, _cursorSprite keeps whatever value it already had.
            _cursorSprite = chosen;
        }

        // Load editor tile list
        _editorData = EditorDataLoader.LoadFromFile("Data/editor.json");
        // This runs after _editorData is assigned, because it reads the freshly loaded editor
        // data.
        ApplyEditorData();

        // Create collision world from solid sprite names plus any solid-tagged sprites in the loaded sheet
        _collision = new CollisionWorld(_data.Tileset.SolidSpriteNames, _data.Tileset.OneWaySpriteNames, _spriteLookup);

        // Build rooms from data and create world manager
        var (builtRooms, builtEntities, animatedEntities) = WorldBuilder.Build(_data, _textures, _spriteLookupById, _flags);
        // Startup stops here when no room was built. The message reports the RoomMaps count, or 0
        // when RoomMaps is null.
        if (builtRooms.Count == 0)
        {
            throw new InvalidOperationException(
                $"No rooms were built from game data (RoomMaps count: {_data.RoomMaps?.Count ?? 0}). " +
                "Check that Data/game.json loaded correctly and contains roomMaps.");
        }
        _world = new WorldManager(builtRooms, _data.Settings.StartRoomId);
        // Item pickup can change ownership across rooms; world must lose it from old room and track it in new room.
        if (_inventory != null)
        {
            // The lambda reads the _world field when it runs, not when it is assigned. This first
            // inventory is replaced further down.
            _inventory.OnItemRoomChanged = (oldRoomId, newRoomId, item) =>
            {
                _world.TransferEntity(item, oldRoomId, newRoomId);
            };
        }
        // Each room takes its groups from the first map with a matching RoomId; a room without a
        // map gets no groups.
        foreach (Room room in builtRooms)
        {
            RoomMapData? map = _data.RoomMaps?.FirstOrDefault(m => m.RoomId == room.Id);
            if (map != null)
            {
                LoadGroupsForRoom(room, map);
            }
        }

        // Initialize sound manager and load common sfx
        _soundManager = new SoundManager("Data/Audio");
        // The jump sound and 20 energy pickup clips are preloaded. Names use two digits, so n = 7
        // loads energy/energy_07.wav and n = 20 loads energy/energy_20.wav.
        _soundManager.LoadSound("Seymour_jump.wav");
        // Energy pickup sounds
        for (int n = 1; n <= 20; n++)
            _soundManager.LoadSound($"energy/energy_{n:D2}.wav");

        Texture2D playerTexture = GetTextureOrThrow("Textures/tiles");
        _player = new Player.Player(playerTexture, _spriteLookup, _spriteLookupById, _soundManager, GraphicsDevice)
        {
            Position = new Vector2(_data.Settings.StartX, _data.Settings.StartY),
            CurrentRoomId = _data.Settings.StartRoomId
        };
        _player.SetCustomization(_data.CharacterCustomization);
        // The first safe position is the spawn point and start room from settings.
        _player.SetSafePosition(_player.Position, _player.CurrentRoomId);
        PrepareInitialEnergyRefillForAfterIntro();

        // Recreate inventory and inventory UI
        _inventory = new InventoryModel(_data.Settings.InventoryMaxSlots);
        // This second InventoryModel replaces the one created earlier, so the room transfer
        // callback has to be attached again. The trigger system and debug monitor built below
        // receive this instance.
        _inventory.OnItemRoomChanged = (oldRoomId, newRoomId, item) =>
        {
            _world.TransferEntity(item, oldRoomId, newRoomId);
        };
        _inventoryUI = new InventoryUI(_pixel!, _inventory, _data.Settings.InventoryStartX, _data.Settings.InventoryStartY);
        InitializeInventoryFrameResizeAnimation();

        // Initialize regular dialogue system and UI
        _dialogue = new DialogueSystem(_data.ChatLines, _data.DialogueLinks, _world);
        _dialogueUI = new DialogueUI(_pixel!, _dialogue, _bitmapFont);

        // Initialize DialogueBubbles system with its own bitmap text renderer (not the main game renderer)
        _bubbleDialogue = new BubbleDialogueSystem(
            _data.DialogueList,
            _data.DialogueSources,
            _world,
            _player);
        IBubbleTextRenderer? bubbleTextRenderer = CreateBubbleTextRenderer();
        // CreateBubbleTextRenderer always returns an instance, so whether the bubble UI exists
        // depends only on _pixel.
        _bubbleDialogueUI = _pixel != null && bubbleTextRenderer != null
            ? new BubbleDialogueUI(_pixel, bubbleTextRenderer, _bubbleDialogue, tilesTexture, _spriteLookup)
            : null;

        // Dialogue ids with the demo_ prefix (in any case) are collected once each, in data order.
        _demoDialogueIds = _data.DialogueList
            .Where(d => d.Id.StartsWith("demo_", StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Checkpoints with an empty Id are dropped. Ids compare without regard to case, so "A" and
        // "a" count as duplicates, and ToDictionary throws on a duplicate. A null Checkpoints list
        // gives an empty lookup.
        _checkpointLookup = _data.Checkpoints
            ?.Where(c => !string.IsNullOrEmpty(c.Id))
            .ToDictionary(c => c.Id, c => c, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, CheckpointData>(StringComparer.OrdinalIgnoreCase);

        _triggerActionHandler = new TriggerActionHandler(this);
        // The trigger system receives the second inventory and both dialogue systems, so it must
        // come after all of them.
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

        // With no current room, the platform manager gets fixed fallback bounds of 454 by 190.
        Room? wRoom = _world?.CurrentRoom;
        _movingPlatformManager = new Core.MovingPlatformManager(
            _checkpointLookup,
            wRoom?.PixelWidth ?? 454,
            wRoom?.PixelHeight ?? 190,
            _data.Settings.MapWidth,
            onTransferCompleted: triggerId => _triggerSystem?.FireTriggerById(triggerId));
        // Moving platforms can carry entities into other rooms, so the world must move each
        // entity's ownership along with it.
        _movingPlatformManager.OnEntityRoomChanged = (oldRoomId, newRoomId, entity) =>
        {
            _world.TransferEntity(entity, oldRoomId, newRoomId);
        };
        
        // Check all animated entities for moving platforms
        string debugLogPath = Path.Combine(Environment.CurrentDirectory, "platform_debug.log");
        var debugLog = new List<string>();
        debugLog.Add($"[Platform Debug] Checking {animatedEntities.Count} animated entities for solid sprites...");
        int idx = 0;
        // Every animated entity gets the room change and arrival callbacks, but only those with a
        // solid sprite are registered as moving platforms. One diagnostic line per entity is
        // written to platform_debug.log, and WriteAllLines replaces that file on every startup.
        foreach (var animatedEntity in animatedEntities)
        {
            // Each foreach iteration has its own animatedEntity variable, so each lambda transfers
            // its own entity.
            animatedEntity.OnRoomChanged = (oldRoomId, newRoomId) =>
            {
                _world?.TransferEntity(animatedEntity, oldRoomId, newRoomId);
            };
            // Arrival at a travel target fires the named trigger; the null-conditional call skips
            // it when there is no trigger system.
            animatedEntity.OnTravelArrive = triggerId => _triggerSystem?.FireTriggerById(triggerId);
            bool hasSolid = animatedEntity.HasAnySolidSprite();
            debugLog.Add($"[Platform Debug] Entity {idx} (Room={animatedEntity.Data.RoomId}) HasSolid={hasSolid}");
            
            if (hasSolid)
            {
                _movingPlatformManager.RegisterPlatform(animatedEntity);
            }
            idx++;
        }
        try
        {
            File.WriteAllLines(debugLogPath, debugLog);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to write platform debug log: {ex.Message}");
        }

        if (_data.Weather == null)
        {
            // The default weather object is written back into _data, so later code sees a non-null
            // Weather section.
            _data.Weather = new WeatherData();
        }
        _weatherSystem = new WeatherSystem(_data.Weather);

        _layerRenderer = new LayerRenderer(GraphicsDevice, _gameVirtualWidth, _gameVirtualHeight);
        // Each effect is optional, and LoadEffectFromFile returns null when a file is missing or
        // invalid.
        var crtEffect = LoadEffectFromFile("Content/CrtEffect.mgfxo");
        var phosphorEffect = LoadEffectFromFile("Content/PhosphorDecay.mgfxo");
        var scale2xEffect = LoadEffectFromFile("Content/Scale2x.mgfxo");
        var vhsEffect = LoadEffectFromFile("Content/VhsEffect.mgfxo");
        var oldMovieGameAreaEffect = LoadEffectFromFile("Content/OldMovieGameArea.mgfxo");
        var overexposedGameAreaEffect = LoadEffectFromFile("Content/OverexposedGameArea.mgfxo");
        // Bloom tries three paths in turn and keeps the first effect that loads.
        _bloomEffect = LoadEffectFromFile("Content/BloomEffect.mgfxo")
                    ?? LoadEffectFromFile("Content\\BloomEffect.mgfxo")
                    ?? LoadEffectFromFile("BloomEffect.mgfxo");
        if (_spriteBatch != null)
        {
            _postProcessRenderer = new PostProcessRenderer(GraphicsDevice, _spriteBatch);
            _postProcessRenderer.LoadEffects(crtEffect, phosphorEffect, scale2xEffect, vhsEffect, oldMovieGameAreaEffect, overexposedGameAreaEffect);
            // These switches are static, so they apply to every PostProcessRenderer instance.
            PostProcessRenderer.UseGreenMonitor = _data.Settings.UseGreenMonitor;
            PostProcessRenderer.UseScale2x = _data.Settings.UseScale2x;
            PostProcessRenderer.UseCrt = _data.Settings.UseCrt;
            PostProcessRenderer.UsePhosphor = _data.Settings.UsePhosphor;
            PostProcessRenderer.UseVhs = _data.Settings.UseVhs;
        }
        _pauseOverlayEffect = LoadEffectFromFile("Content/PauseOverlay.mgfxo")
                           ?? LoadEffectFromFile("Content\\PauseOverlay.mgfxo");
        if (_pauseOverlayEffect != null && _spriteBatch != null)
        {
            // The pause overlay renderer exists only when its effect loaded and a sprite batch is
            // available.
            _pauseOverlayRenderer = new PauseOverlayRenderer(GraphicsDevice, _spriteBatch, _pauseOverlayEffect);
        }
        _pauseRippleTracker = new PauseRippleTracker();
        _gameOptions = GameOptionsStorage.Load();
        // Stored options are loaded first so that sound levels can be applied straight away.
        ApplyGameOptionsToSound();
        _pauseMenuState = new PauseMenuState();
        // The pause menu prefers its own font and falls back to the presenter font. With neither
        // font loaded, no menu view is built.
        var pauseFont = _pauseMenuBitmapFont ?? _presenterBitmapFont;
        if (pauseFont != null)
        {
            _pauseMenuView = new PauseMenuView(pauseFont, GameplayRect, _gameVirtualWidth, _gameVirtualHeight, _bitmapFont);
        }
        if (_pauseMenuState != null && _gameOptions != null)
        {
            _pauseMenuController = new PauseMenuController(_pauseMenuState, _gameOptions);
            // The save state is built when a slot is chosen, not now, and the save uses whatever
            // _pendingSaveScreenshot holds at that moment.
            _pauseMenuController.OnSaveSlotSelected = (slot) =>
            {
                SaveLoad.GameSaveState state = BuildCurrentGameSaveState();
                SaveLoad.SaveLoadService.Save(slot, state, _pendingSaveScreenshot);
            };
        }

        // Load animated film leader sprites (top clapper, vertical strip, horizontal strip)
        _spriteLookup.TryGetValue("ui_top_clapper_tile_0", out _uiTopClapperTile);
        // A missing name leaves the matching film strip field empty.
        _spriteLookup.TryGetValue("ui_film_strips_tile_0", out _uiFilmStripVerticalTile);
        _spriteLookup.TryGetValue("ui_film_strips_tile_1", out _uiFilmStripHorizontalTile);
        _spriteLookup.TryGetValue("ui_film_strips_tile_2", out _uiFilmStripBottomLeftCorner);
        _spriteLookup.TryGetValue("ui_film_strips_tile_3", out _uiFilmStripBottomRightCorner);
        _spriteLookup.TryGetValue("ui_film_strips_tile_4", out _uiFilmStripTopRightCorner);

        // Initialize animation offset
        _filmStripAnimationOffset = _filmStripExtendedPosition - _filmStripRetractedLimit;
        _filmStripAnimating = false;
        _filmStripRetracting = false;
        _filmStripIsRetracted = true; // Start as retracted (hidden)

        // Show loading screen after content load unless player has opted to skip it
        if (!(_gameOptions?.SkipLoadingScreen ?? false) && !_editorEnabled && _textures.TryGetValue("Textures/loading-screen", out Texture2D? loadingTex))
        {
        // The loading screen runs only when it is not skipped in options, the editor is off and
        // its texture loaded. Its timers, progress and jingle markers are reset here.
        _loadingScreenTexture = loadingTex;
        _loadingScreenActive = true;
        _loadingScreenElapsed = 0f;
        _loadingJingleEndedAt = null;
        _loadingBarProgress = 0f;
        _loadingBarPhaseEndTime = 0.0;
        _loadingBarProgressAtJingleEnd = null;
        // The jingle plays once at full volume.
        _soundManager?.PlayMusic("loading-jingle.ogg", loopCount: 1, volume: 1.0f);
        }
        else
        {
            // With no loading screen, the load and start triggers fire right away, with load
            // before start.
            _triggerSystem.OnGameLoad();
            _triggerSystem.OnGameStart();
        }
        // The starting room is recorded here, and the layer cache is marked so it gets rebuilt.
        _lastRoomId = _world.CurrentRoomId;
        _layer1NeedsCache = true;

        // The previous mouse and keyboard states are seeded here, so the first frame does not see
        // input that was already held as a new press.
        _prevMouseState = Mouse.GetState();
        _prevEditorKeyboard = Keyboard.GetState();

        // The editors are built only when the pixel texture exists. The fixed rectangles are
        // defaults that ApplyEditorWindowPositions can change afterward.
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

            // The dialogue editor gets its own bubble system and UI, with no texture or sprite
            // lookup. Its previews run apart from gameplay dialogue but share the same dialogue
            // lists.
            var editorBubbleTextRenderer = CreateBubbleTextRenderer();
            var editorBubbleSystem = new BubbleDialogueSystem(
                _data.DialogueList,
                _data.DialogueSources,
                _world,
                _player);
            var editorBubbleUI = _pixel != null && editorBubbleTextRenderer != null
                ? new BubbleDialogueUI(_pixel, editorBubbleTextRenderer, editorBubbleSystem, null, null)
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

        // Start the debug monitor when it is configured through the environment
        _debugFlagKeys = Selvador.DebugMonitor.GameFlagReferenceIndex.Build(_data);
        // The monitor starts only when the environment configures it. If it starts and flag keys
        // exist, an initial snapshot is published and the publish timer is reset.
        _debugMonitorHost = Selvador.DebugMonitor.DebugMonitorHost.TryStartFromEnvironment();
        if (_debugMonitorHost != null && _debugFlagKeys != null)
        {
            var payload = Selvador.DebugMonitor.DebugMonitorPayloadBuilder.Build(
                _player,
                _flags,
                _data,
                _debugFlagKeys,
                _inventory);
            _debugMonitorHost.Publish(payload);
            _debugMonitorPublishAccum = 0f;
        }
    }

    /// <summary>
    /// The path is taken relative to the application base directory, with forward slashes converted
    /// for the platform. It returns null for a missing file or any exception, including effect
    /// bytecode the device rejects.
    /// </summary>
    private Effect? LoadEffectFromFile(string relativePath)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
                return null;
            byte[] code = File.ReadAllBytes(path);
            return new Effect(GraphicsDevice, code);
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// A loaded texture is stored under key and replaces any texture already there. Any error
    /// leaves the key absent.
    /// </summary>
    private void LoadTextureFromFile(string filePath, string key)
    {
        try
        {
            var full = Path.Combine(AppContext.BaseDirectory, filePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(full)) return;
            using var s = File.OpenRead(full);
            var tex = Texture2D.FromStream(GraphicsDevice, s);
            _textures[key] = tex;
        }
        catch (Exception)
        {
            // ignore load errors for missing textures at runtime
        }
    }

    /// <summary>
    /// This is for textures the game cannot run without; a missing key throws instead of returning
    /// null.
    /// </summary>
    private Texture2D GetTextureOrThrow(string key)
    {
        if (_textures.TryGetValue(key, out Texture2D? tex))
        {
            return tex;
        }
        throw new InvalidOperationException($"Texture not loaded: {key}.");
    }

    /// <summary>
    /// When several sprites share an Id, only the first one met while enumerating is kept, and the
    /// later ones cannot be reached by id.
    /// </summary>
    private Dictionary<int, SpriteDefinition> BuildSpriteLookupById(Dictionary<string, SpriteDefinition> spritesByName)
    {
        var lookup = new Dictionary<int, SpriteDefinition>();
        foreach (SpriteDefinition sprite in spritesByName.Values)
        {
            if (!lookup.ContainsKey(sprite.Id))
                lookup[sprite.Id] = sprite;
        }
        return lookup;
    }

    /// <summary>
    /// This never returns null in practice: without the main bitmap font it falls back to the
    /// simple renderer.
    /// </summary>
    private IBubbleTextRenderer? CreateBubbleTextRenderer()
    {
        return _bitmapFont != null
            ? new BitmapFontBubbleTextRenderer(_bitmapFont)
            : new SimpleBubbleTextRenderer();
    }

    /// <summary>
    /// The animated entity editor draws its own preview when it exists. Otherwise the selected
    /// sprite is drawn at native size, with the position truncated to whole pixels.
    /// </summary>
    private void DrawAnimatedEntityPreview(Vector2 pos, Color color)
    {
        if (_animatedEntityEditor != null)
        {
            _animatedEntityEditor.DrawPreview(_spriteBatch!, pos, color, TryGetSpriteById);
            return;
        }

        EnsureAnySpriteSelected();
        SpriteDefinition? sprite = _editorSelectedSprite;
        if (sprite == null)
            return;

        var dest = new Rectangle((int)pos.X, (int)pos.Y, sprite.Width, sprite.Height);
        _spriteBatch!.Draw(GetTextureOrThrow("Textures/tiles"), dest, sprite.SourceRect, color);
    }

    private void CopyAnimatedEntity(Entities.AnimatedEntity entity)
    {
        // The data is cloned, so later edits to the entity do not change the clipboard. The tile
        // clipboard is cleared, so only one kind of paste is pending at a time.
        _animatedEntityClipboard = CloneAnimatedEntityData(entity.Data);
        _tileClipboard = null;
        _tileClipboardTiles.Clear();
    }

    private void PasteAnimatedEntityAtContextPosition(Room room, MouseState mouse)
    {
        if (_animatedEntityClipboard == null)
            return;
        // A room position saved by the context menu wins. Otherwise the mouse position is
        // converted, and the method returns without pasting if the mouse is not inside the room.
        Vector2 paste;
        if (_tileContextMenuHasRoomPos)
            paste = _tileContextMenuRoomPos;
        else
        {
            if (!TryGetMouseWorldPosition(mouse, room, out Vector2 worldPos)) return;
            if (!TryGetPositionInRoom(room, worldPos, out Vector2 pasteAtMouse)) return;
            paste = EditorToRoomPosition(pasteAtMouse);
        }
        PlaceAnimatedEntityAt(room, paste, _animatedEntityClipboard);
        // The room is marked dirty just before the save and cleared after it, so a pasted entity
        // is saved at once.
        _editorDirty = true;
        SaveCurrentRoomMap(room, true);
        _editorDirty = false;
    }
}
