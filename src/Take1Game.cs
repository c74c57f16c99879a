/*
 * Declares the game class's state as fields and constants only, with no methods. The state covers
 * world and rendering objects, gameplay systems, pause, loading, projector ending and energy
 * refill, and a large block of map-editor selection, panel, dropdown, text-field and undo state.
 * Fields set to null! count as non-nullable to the compiler but start null, so each must be
 * assigned before it is first read, or that read throws NullReferenceException. Fields typed with
 * ? may legitimately stay null. Related values sit under short header comments, and many come as a
 * flag paired with a caret, scroll or timer value for the same control.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Core;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.UI;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Selvador.Audio;
using Selvador.World;
using Selvador.Editor;
using Selvador.Entities;
using Selvador.Player;
using Selvador.Video;
using Selvador.Triggers;
using Selvador.Weather;
using Selvador.DebugMonitor;
using Selvador.UI.PauseMenu;

namespace Selvador
{
    public partial class Take1Game : Game
    {
        /// <summary>
        /// At zoom 8, a 16-pixel tile sprite would preview at 128 pixels square, before the 6
        /// pixels of padding are added.
        /// </summary>
        private const int TileHoverPreviewZoom = 8;
        private const int TileHoverPreviewPadding = 6;
        private bool _generalSettingsDragging;
        private bool _tileInfoDragging;
        /// <summary>
        /// A relative path written with forward slashes, kept as a constant so it cannot change at
        /// run time.
        /// </summary>
        private const string DefaultVideoPathForTesting = "Prologue/Beach animated 2_454x190.mp4";
        private GraphicsDeviceManager _graphics;
        private SpriteBatch _spriteBatch;
        private GameData? _initialGameData;
        private TilemapRenderer? _tilemapRenderer;
        private TileShapeRenderer? _tileShapeRenderer;
        private LightingRenderer _lightingRenderer;
        private Microsoft.Xna.Framework.Graphics.Effect? _bloomEffect;
        private IVideoPlaybackService? _videoPlaybackService;
        private CollisionWorld? _collision;
        private WorldManager? _world;
        private Player.Player? _player;
        private IReadOnlyList<string> _debugFlagKeys = Array.Empty<string>();
        /// <summary>
        /// Assigned null! here rather than created, so it stays null until set. The publish
        /// accumulator beside it is a float that starts at 0.
        /// </summary>
        private DebugMonitorHost _debugMonitorHost = null!;
        private float _debugMonitorPublishAccum;
        private Texture2D? _pixel;
        private BitmapFont? _bitmapFont;
        private BitmapFont? _editorBitmapFont;
        private BitmapFont? _smallBitmapFont;
        private BitmapFont? _presenterBitmapFont;
        private BitmapFont? _pauseMenuBitmapFont;
        private SpriteDefinition? _uiTopClapperTile;
        private SpriteDefinition? _uiFilmStripVerticalTile;
        private SpriteDefinition? _uiFilmStripHorizontalTile;
        private SpriteDefinition? _uiFilmStripBottomLeftCorner;
        private SpriteDefinition? _uiFilmStripBottomRightCorner;
        private SpriteDefinition? _uiFilmStripTopRightCorner;
        private float _filmStripAnimationOffset;
        private bool _filmStripAnimating;
        private bool _filmStripRetracting;
        private bool _filmStripIsRetracted;
        private const float InventoryFrameResizeDurationSeconds = 1f;
        private ITriggerActionHandler? _triggerActionHandler;
        /// <summary>
        /// The inventory, dialogue, bubble dialogue, presenter, trigger and platform objects all
        /// start as null!, so each must be created before any member reads it.
        /// </summary>
        private InventoryModel _inventory = null!;
        private InventoryUI _inventoryUI = null!;
        private DialogueSystem _dialogue = null!;
        private DialogueUI _dialogueUI = null!;
        private DialogueBubbles.BubbleDialogueSystem _bubbleDialogue = null!;
        private DialogueBubbles.BubbleDialogueUI _bubbleDialogueUI = null!;
        private PresenterSystem _presenterSystem = null!;
        private TriggerSystem _triggerSystem = null!;
        private MovingPlatformManager _movingPlatformManager = null!;
        /// <summary>
        /// The three game-over and death flags all start false, so no game over is in progress at
        /// construction.
        /// </summary>
        private bool _gameOverFired;
        private bool _gameOverActive;
        private bool _playerDeathNotified;

        // Projector pause-menu state
        /// <summary>
        /// Starts at None (enum in Take1Game.NestedTypes.cs). _projectorIsWinEnding starts false.
        /// </summary>
        private ProjectorState _projectorState = ProjectorState.None;
        private bool _projectorIsWinEnding;
        /// <summary>
        /// These are mutable fields rather than constants, so the presentation ids for the check
        /// and the outro can be replaced at run time from these defaults.
        /// </summary>
        private string _projectorPresentationId = "win_check";
        private string _projectorOutroPresentationId = "end_outro";
        /// <summary>
        /// The defaults are 32 and 16. As floats they can also hold fractional values.
        /// </summary>
        private float _projectorDemoX = 32f;
        private float _projectorDemoY = 16f;
        private bool _pendingProjectorReplay;
        /// <summary>
        /// The timer starts at 0. The pending replay and reset flags beside it start false, so no
        /// replay or reset is queued at startup.
        /// </summary>
        private float _projectorBubbleTimer = 0f;
        private bool _pendingGameReset;

        // Dialogue One-Time Command Editing Tracking
        private bool _wasDialogueActive;
        /// <summary>
        /// Together with _wasDialogueActive, these hold a previous active state and the last-seen
        /// line and bubble ids to compare against. Both ids are null until a value is stored.
        /// </summary>
        private bool _wasBubbleDialogueActive;
        private string? _lastDialogueLineId;
        private string? _lastBubbleDialogueId;
        private LayerRenderer _layerRenderer;
        private bool _layer1NeedsCache;
        private Selvador.Graphics.PostProcessRenderer? _postProcessRenderer;
        private bool _editorEnabled;
        private EditorPlacementMode _editorMode = EditorPlacementMode.Room;
        private int _editorSelectedIndex = 0;
        private MouseState _prevMouseState;
        private KeyboardState _prevEditorKeyboard;
        private bool _editorDirty;
        private bool _editorDataDirty;
        /// <summary>
        /// Created at declaration, unlike most editor objects here, so the undo history exists from
        /// construction and needs no null check.
        /// </summary>
        private MapEditorUndoHistory _mapEditorUndoHistory = new();
        /// <summary>True when the tile handle overlay consumed the current click; suppresses other editor handling.</summary>
        private bool _tileHandleClickConsumed;
        /// <summary>True when Ctrl+Click already handled tile selection this frame; suppresses deselect-on-release.</summary>
        private bool _ctrlClickHandled;
        /// <summary>
        /// Null means no tile is selected. The selection stack index starts at 0 and the handle
        /// mode at Move.
        /// </summary>
        private TileInstance? _selectedTile;
        private int _selectionStackIndex = 0;
        private TileHandleMode _tileHandleMode = TileHandleMode.None;
        private bool _tileOffsetPanelActive;
        /// <summary>
        /// Tiles and animated entity data have separate clipboards, and both start null.
        /// </summary>
        private TileInstance? _tileClipboard;
        private AnimatedEntityData? _animatedEntityClipboard;
        private TileGroup? _selectedGroup;
        private bool _groupNameEditing;
        private int _groupNameCaretPosition;
        /// <summary>
        /// A float timer starting at 0, unlike the int caret position beside it.
        /// </summary>
        private float _groupNameCaretBlinkTimer = 0f;

        // Outliner rename state (double-click to rename room tiles, entities; Enter to confirm)
        private bool _outlinerRenaming;
        /// <summary>
        /// The kind and the three nullable targets below together name what is being renamed. All
        /// three targets start null.
        /// </summary>
        private OutlinerRenameKind _outlinerRenamingKind;
        private TileInstance? _outlinerRenamingTile;
        private ItemEntity? _outlinerRenamingItem;
        private AnimatedEntity? _outlinerRenamingAnimatedEntity;
        private int _outlinerRenameCaretPosition;
        private float _outlinerRenameCaretBlinkTimer;
        // Key hold: backspace/delete repeat like holding a real key
        private float _outlinerLastClickTime;
        /// <summary>
        /// With a 0.3 second window, two clicks 0.25 seconds apart fall inside it, while clicks
        /// 0.35 seconds apart do not.
        /// </summary>
        private const float OutlinerDoubleClickTime = 0.3f;
        // Double-click on triggers/templates toggles enabled (MacBook: needs Ctrl+Click for right-click)
        private float _templateListLastClickTime;
        private const float TemplateDoubleClickTime = 0.3f;
        private float _triggerListLastClickTime;
        private const float TriggerDoubleClickTime = 0.3f;
        private float _flagsListLastClickTime;
        private float _focusedListLastClickTime;
        /// <summary>
        /// Null when no rename key is held. The hold time is a float in seconds.
        /// </summary>
        private Keys? _outlinerRenameKeyHeld;
        private float _outlinerRenameKeyHoldTime;
        /// <summary>
        /// After the 0.5 second initial delay, repeats come every 0.05 seconds, which is 20 per
        /// second. A key held for 1 second therefore gives the first press plus (1 - 0.5) / 0.05 =
        /// 10 repeats.
        /// </summary>
        private const float OutlinerRenameKeyRepeatInitialDelay = 0.5f;
        private const float OutlinerRenameKeyRepeatInterval = 0.05f;
        /// <summary>
        /// Both corners are nullable Points, so an unset lasso corner is null. The lasso layer is
        /// also nullable.
        /// </summary>
        private Point? _lassoStart;
        private Point? _lassoEnd;
        private bool _lassoActive;
        private int? _lassoLayer;
        /// <summary>
        /// The context menu can point at a tile, an item, an animated entity or a group through
        /// four nullable fields. A separate flag records whether a room position was captured.
        /// </summary>
        private bool _tileContextMenuOpen;
        private TileInstance? _tileContextMenuTile;
        private ItemEntity? _tileContextMenuItem;
        private AnimatedEntity? _tileContextMenuAnimatedEntity;
        private TileGroup? _tileContextMenuGroup;
        private bool _tileContextMenuHasRoomPos;
        private EditorTileTool _editorTileTool = EditorTileTool.Sprite;
        private BezierHandleMode _bezierHandleMode = BezierHandleMode.None;
        private bool _bezierDragging;
        /// <summary>
        /// Starts inactive, with kind None and no dragged tile.
        /// </summary>
        private bool _placementDragActive;
        private PlacementDragKind _placementDragKind = PlacementDragKind.None;
        private TileInstance? _placementDragTile;
        private ItemEntity? _selectedItem;
        private bool _itemDragActive;
        private AnimatedEntity? _selectedAnimatedEntity;
        private AnimatedEntityEditor? _animatedEntityEditor;
        private TriggerEditor? _triggerEditor;
        private WeatherEditor? _weatherEditor;
        private CharacterEditor? _characterEditor;
        private DialogueEditor? _dialogueEditor;
        private PresenterEditor? _presenterEditor;
        private VideoPlaylistEditor? _videoPlaylistEditor;
        private WeatherSystem? _weatherSystem;
        private bool _flagsWindowDragging;
        // Scroll offsets for the two panels inside the combined Flags + Dialogue window (negative = scrolled up)
        private int _flagsWindowScrollLeft = 0;
        private int _flagsWindowScrollRight = 0;
        private SpriteDefinition? _editorSelectedSprite;
        /// <summary>
        /// Zoom spans 0.07 to 8, a ratio of about 114 to 1, moved in steps of 0.1.
        /// </summary>
        private const float EditorZoomMin = 0.07f;
        private const float EditorZoomMax = 8f;
        private const float EditorZoomStep = 0.1f;
        private bool _editorWorldCenterInitialized;

        // Editor pan state
        private bool _editorPanning;

        // Dropdown state
        private bool _tilesDropdownOpen;
        private int _tilesDropdownScroll;
        /// <summary>
        /// Starts false. The hover source and preview source strings start null.
        /// </summary>
        private bool _uiMouseCapture;
        private string? _tilesDropdownHoverSource;
        private bool _tilesPreviewOpen;
        private string? _tilesPreviewSource;
        private int _tilesPreviewScroll;

        // Quick access palette
        private int _quickPaletteScroll;
        private bool _quickPaletteDragging;
        private bool _quickPaletteResizing;
        /// <summary>
        /// Null when no tile is hovered for preview.
        /// </summary>
        private SpriteDefinition? _editorTileHoverPreviewSprite;

        // Outliner panel state
        private bool _outlinerScrollDragging;
        /// <summary>
        /// An int pixel offset kept alongside the scroll-drag flag.
        /// </summary>
        private int _outlinerScrollDragOffset;
        private bool _outlinerClearRoomConfirmOpen;
        /// <summary>When true and outliner confirm dialog is open, show "Nothing to Erase" instead of confirm.</summary>
        private bool _outlinerClearRoomEmptyMessage;

        // Outliner multi-select state
        private TileInstance? _outlinerSelectedTile;
        /// <summary>
        /// Three nullable slots, one each for a tile, an item and an animated entity, so each kind
        /// can be selected independently.
        /// </summary>
        private ItemEntity? _outlinerSelectedItem;
        private AnimatedEntity? _outlinerSelectedAnimated;

        // Tile info panel state
        private int _tileInfoScroll;
        private bool _itemDialogueDropdownOpen;
        private int _itemDialogueDropdownScroll;
        private int _itemDialoguePreviewScroll;
        private bool _attachedTriggerDropdownOpen;
        private int _attachedTriggerDropdownScroll;

        // Tile tint picker state
        private bool _tileTintPickerOpen;
        /// <summary>
        /// Starts targeting Outline.
        /// </summary>
        private TileInfoTintTarget _tileTintPickerTarget = TileInfoTintTarget.None;

        // Detached tint editor state (EditorColorPicker)
        private bool _tileTintDragActive;
        /// <summary>
        /// Null until a tint drag records its starting color.
        /// </summary>
        private Color? _tileTintDragStartColor;
        private bool _tileTintHexEditing;
        private bool _tileTintHexReplaceOnType;

        // Color replace state
        private bool _colorReplacePopupOpen;
        private int _colorReplacePopupScroll;
        private bool _colorReplacePickerOpen;
        private bool _colorReplacePickerDragActive;
        private bool _colorReplaceHexEditing;
        private bool _colorReplaceHexReplaceOnType;
        /// <summary>
        /// Copy and paste flashes are counted in whole frames as ints, unlike the float-second
        /// timers elsewhere, so their on-screen length depends on frame rate.
        /// </summary>
        private int _colorReplaceCopyFlashFrames;
        private int _colorReplacePasteFlashFrames;

        // Item info panel state
        private bool _itemTeleportEditing;
        private int _itemTeleportEditingField; // 0=X, 1=Y
        /// <summary>
        /// Caret index within whichever teleport field is being edited.
        /// </summary>
        private int _itemTeleportCaretPosition;

        // Editor bar geometry (legacy; layout is dynamic)
        private const int EditorPanelHeight = 64;
        /// <summary>
        /// Both legacy values are 64.
        /// </summary>
        private const int EditorPlacementMargin = 64;

        // Palette geometry
        private const int PaletteHeaderHeight = 20;
        /// <summary>
        /// The palette's minimum size is 140 by 120, and scrolling moves in steps of 24.
        /// </summary>
        private const int PalettePadding = 6;
        private const int PaletteMinWidth = 140;
        private const int PaletteMinHeight = 120;
        private const int PaletteResizeHandleSize = 10;
        private const int PaletteScrollStep = 24;
        private const int PaletteCloseSize = 12;

        // Dropdown geometry
        private const int TilesDropdownMinWidth = 140;
        /// <summary>
        /// The tiles dropdown is at least 140 wide and at most 260 tall, while the preview pane is
        /// fixed at 260 by 220.
        /// </summary>
        private const int TilesDropdownMaxHeight = 260;
        private const int TilesPreviewWidth = 260;
        private const int TilesPreviewHeight = 220;

        // Quick access palette geometry
        private const int QuickPaletteWidth = 240;
        /// <summary>
        /// The quick palette defaults to 240 by 200, with a 12-pixel delete box.
        /// </summary>
        private const int QuickPaletteHeight = 200;
        private const int QuickPaletteDeleteSize = 12;

        // Outliner panel geometry
        private const int OutlinerDefaultWidth = 260;
        /// <summary>
        /// At the default height of 360, taking away the 40-pixel footer leaves 320, which is room
        /// for 17 full rows of 18. The scrollbar is 10 wide, and its thumb never shrinks below 16.
        /// </summary>
        private const int OutlinerDefaultHeight = 360;
        private const int OutlinerMinWidth = 200;
        private const int OutlinerMinHeight = 180;
        private const int OutlinerRowHeight = 18;
        private const int OutlinerIndent = 14;
        private const int OutlinerFooterHeight = 40;
        private const int OutlinerScrollBarWidth = 10;
        private const int OutlinerScrollThumbMinHeight = 16;

        // Tools dropdown state
        private bool _toolsDropdownOpen;
        private int _toolsDropdownScroll;
        /// <summary>
        /// Nullable so that no hovered window is a distinct state.
        /// </summary>
        private EditorWindowKind? _toolsDropdownHoverWindow;

        // Specials dropdown state
        private bool _specialDropdownOpen;
        private int _specialDropdownScroll;
        /// <summary>
        /// Nullable so that no hovered tool is a distinct state.
        /// </summary>
        private EditorTileTool? _specialDropdownHoverTool;

        // Dropdown menu state (kept for backwards compatibility)
        private bool _toolsMenuDropdownOpen;

        // Tile info panel geometry
        private const int TileInfoPanelWidth = 240;
        /// <summary>
        /// The tile info panel measures 240 by 440.
        /// </summary>
        private const int TileInfoPanelHeight = 440;
        private const int TileInfoButtonSize = 12;
        private const float TileHueStep = 5f;

        // General project-settings panel geometry
        private const int GeneralSettingsPanelWidth = 240;
        /// <summary>
        /// The settings panel is 240 wide like the tile info panel, but only 318 tall.
        /// </summary>
        private const int GeneralSettingsPanelHeight = 318;
        private const int TileContextMenuRowHeight = 18;
        private const int TileContextMenuPadding = 6;
        private const int TileContextMenuMinWidth = 120;
        private const int TileHandleSize = 12;
        private const int TileHandlePadding = 2;
        private const int TileHandleHitMargin = 3;
        private const int TileOffsetPanelWidth = 170;
        private const int TileOffsetPanelHeight = 44;
        /// <summary>
        /// Stretch, skew and repeat share a limit of 1024. The repeat offset range of -128 to 127
        /// matches the range of a signed byte.
        /// </summary>
        private const int TileStretchMax = 1024;
        private const int TileSkewMax = 1024;
        private const int TileRepeatMax = 1024;
        private const int TileRepeatOffsetMin = -128;
        private const int TileRepeatOffsetMax = 127;
        /// <summary>
        /// Steps of 22.5 degrees give 16 positions per full turn, since 360 / 22.5 = 16.
        /// </summary>
        private const float TileRotationStep = 22.5f;
        private bool _isFullscreen;
        /// <summary>
        /// One bool per key or combination holds its earlier state. All start false, so a key
        /// already down at startup differs from its stored state.
        /// </summary>
        private bool _wasAltEnterPressed;
        private bool _wasF4Pressed;
        private bool _wasF1Pressed;
        private bool _wasF5Pressed;
        private bool _wasF8Pressed;
        private bool _wasF9Pressed;
        private bool _wasF10Pressed;
        private bool _wasF11Pressed;
        private bool _wasF12Pressed;
        private bool _wasF7Pressed;
        private bool _wasF2Pressed;
        private bool _wasF3Pressed;
        private bool _wasEqualsPressed;

        // Screenshot state
        private bool _takeScreenshot;
        private bool _collisionDebugEnabled;
        /// <summary>
        /// The texture's width and height are stored separately from it.
        /// </summary>
        private Texture2D? _collisionDebugTexture;
        private int _collisionDebugTextureWidth;
        private int _collisionDebugTextureHeight;
        private SoundManager? _soundManager;
        private PauseMenuState _pauseMenuState = PauseMenuState.Closed;
        private PauseMenuView? _pauseMenuView;
        private Texture2D? _loadSlotScreenshotTexture; // R8G8B8A8; shared by Load + in-game Save panels
        /// <summary>
        /// BGRA and the R8G8B8A8 texture above order red and blue oppositely, so the two are not
        /// byte-for-byte interchangeable.
        /// </summary>
        private byte[]? _pendingSaveScreenshot; // BGRA from last pre–Save-panel frame
        private PauseMenuController? _pauseMenuController;
        /// <summary>
        /// null! here, so the options must be loaded before first read.
        /// </summary>
        private GameOptionsData _gameOptions = null!;
        private PauseOverlayRenderer? _pauseOverlayRenderer;
        private PauseRippleTracker? _pauseRippleTracker;
        private Microsoft.Xna.Framework.Graphics.Effect? _pauseOverlayEffect;

        // --- Pause / unpause fade transition ---
        private PauseFadePhase _pauseFadePhase = PauseFadePhase.None;
        /// <summary>
        /// Starts Idle with 0 elapsed milliseconds.
        /// </summary>
        private float _pauseFadeElapsedMs;

        // --- Loading screen ---
        private const bool ShowLoadingScreen = true;
        private Texture2D? _loadingScreenTexture;
        private bool _loadingScreenActive;
        private float _loadingScreenElapsed;
        /// <summary>
        /// Null until a jingle end time is stored. It is a double, unlike the float elapsed counter
        /// above.
        /// </summary>
        private double? _loadingJingleEndedAt;
        private const float LoadingScreenFadeInDuration = 0.5f; // Images fade in over 0.5 seconds
        private const float LoadingScreenFadeOutDuration = 0.5f; // Image fades out over 0.5 seconds
        /// <summary>
        /// After the jingle ends, the 1 second delay plus the 0.5 second fade-out make 1.5 seconds
        /// before the image is gone.
        /// </summary>
        private const float LoadingScreenPostJingleDelay = 1.0f; // Wait 1 second after jingle before fading out

        // Loading bar animation
        private float _loadingBarProgress;
        private double _loadingBarPhaseEndTime;
        private float? _loadingBarProgressAtJingleEnd;
        /// <summary>
        /// If progress runs from 0 to 1, the base speed of 0.08 per second alone would take 12.5
        /// seconds to fill the bar.
        /// </summary>
        private const float LoadingBarBaseSpeedPerSecond = 0.08f;
        private const float LoadingBarRampToFullDuration = 0.2f; // seconds; ramp starts just before jingle end
        /// <summary>
        /// Toggle messages last 2 seconds.
        /// </summary>
        private const float ToggleMessageDuration = 2f;

        // --- Power bar tick sound & pickup-style refill ---
        private const int EnergyTickStep = 5; // plays on 5,10,15,...,90 (post-cap; 100 equals 95 display)
        /// <summary>
        /// Tracing the mapping: 5 gives index 0, 50 gives 9, and 95 gives 18.
        /// </summary>
        private const int EnergyTickBandCount = 20; // 5%..100% -> indices 0..19; 100% uses same sound as 95%
        private const float EnergyTickVolume = 0.5f; // fixed under master volume (0.0-1.0)
        private const float EnergyRefillDurationSeconds = 2f; // beat during which energy/drain/timer are frozen
        /// <summary>
        /// Refill starts inactive with 0 seconds elapsed.
        /// </summary>
        private bool _energyRefillActive;
        private float _energyRefillElapsed;
        /// <summary>
        /// Starts false, so the initial refill is not deferred unless this is set.
        /// </summary>
        private bool _deferInitialEnergyRefillUntilIntroEnd;

        // --- Intro: clapping start plays after game starts loading, not on loading page ---
        private const string IntroActiveFlagId = "intro_active";

        // --- Virtual Mouse ---
        private int _virtualMouseScroll;
        /// <summary>
        /// Previous scroll and button values are kept beside the current ones so the two can be
        /// compared.
        /// </summary>
        private int _prevVirtualMouseScroll;
        private ButtonState _virtualLeftButton;
        private ButtonState _virtualRightButton;
        private ButtonState _prevVirtualLeftButton;
        private ButtonState _prevVirtualRightButton;
        private bool _gamepadMouseActive;
        /// <summary>
        /// MonoGame trigger values run from 0 to 1, so a threshold of 0.3 asks for just under a
        /// third of full travel. Mouse and scroll speeds are 5 and 3.
        /// </summary>
        private const float GamepadMouseSpeed = 5f;
        private const float GamepadScrollSpeed = 3f;
        private const float GamepadTriggerThreshold = 0.3f;
        private GamePadState _prevGamepadState;
        private GamePadState _prevGamepadStateGameplay;
        private SpriteDefinition? _cursorSprite;
        /// <summary>
        /// Holds the mouse state chosen for this frame, which may combine the real and virtual
        /// mouse.
        /// </summary>
        private MouseState _effectiveMouseState;

        /// <summary>
        /// Each editable settings field pairs an editing flag with a caret position, and all of
        /// them share one blink timer. Room names are capped at 64 characters, and the blink
        /// interval is 0.5 seconds.
        /// </summary>
        private bool _roomNameEditing;
        private int _roomNameCaretPosition;
        private bool _mapWidthEditing;
        private int _mapWidthCaretPosition;
        private bool _mapHeightEditing;
        private int _mapHeightCaretPosition;
        private bool _startRoomIdEditing;
        private int _startRoomIdCaretPosition;
        private bool _startXEditing;
        private int _startXCaretPosition;
        private bool _startYEditing;
        private int _startYCaretPosition;
        private float _roomNameCaretBlinkTimer;
        /// <summary>
        /// Nullable, so it is null until a GameTime is stored.
        /// </summary>
        private GameTime? _currentGameTime;
        private const float RoomNameCaretBlinkInterval = 0.5f;
        private const int RoomNameMaxLength = 64;
        private ScreenFadeState _screenFadeState = ScreenFadeState.None;
        private float _screenFadeElapsedMs = 0f;
        /// <summary>
        /// -1 and null mean no room change and no player position are pending. The fade starts Idle
        /// at 0 milliseconds.
        /// </summary>
        private int _pendingRoomId = -1;
        private Vector2? _pendingPlayerPosition = null;
        /// <summary>
        /// Same editing-flag and caret pair as the other settings fields.
        /// </summary>
        private bool _screenChangeFadeEditing;
        private int _screenChangeFadeCaretPosition;
        /// <summary>
        /// The room-title color picker has its own open, hex-editing and caret state.
        /// </summary>
        private bool _generalSettingsRoomTitleColorPickerOpen;
        private bool _generalSettingsRoomTitleColorHexEditing;
        private int _generalSettingsRoomTitleColorHexCaret;
    }
}
