/*
 * Declares the shared state and layout constants of Take1Game, a MonoGame Game subclass: renderers
 * and services, world and player, dialogue, presenter and trigger systems, the tilemap editor's
 * selection, drag, rename and popup state, hotkey flags, a gamepad-driven virtual mouse, the
 * loading screen, the pause menu and screen fades. No methods are declared here. Every field
 * without an initializer starts at its C# default: null references, false bools and zero numbers.
 * Several groups pair a current value with a previous-frame snapshot, such as mouse, keyboard and
 * gamepad states.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.UI;
using Selvador.UI.Dialogue;
using Selvador.UI.PauseMenu;
using Selvador.Video;
using Selvador.Weather;
using Selvador.World;
using Selvador.Triggers;
using ItemEntity = Selvador.Entities.ItemEntity;
using AnimatedEntity = Selvador.Entities.AnimatedEntity;
using AnimatedEntityData = Selvador.Data.AnimatedEntityData;
using AnimationFrame = Selvador.Data.AnimationFrame;
using Factory = System.Func<System.Collections.Generic.Dictionary<string, string>, Selvador.Entities.IPlaceableEntity>;

namespace Selvador;

public partial class Take1Game : Game
{
	/// <summary>
	/// Read as a multiplier, zoom 8 turns a 16×16 sprite into a 128×128 preview, with
	/// TileHoverPreviewPadding giving a 6-pixel margin around it.
	/// </summary>
	private const int TileHoverPreviewZoom = 8;
	private const int TileHoverPreviewPadding = 6;
	private bool _generalSettingsDragging;
	private bool _tileInfoDragging;
    private const string DefaultVideoPathForTesting = "Prologue/Beach animated 2_454x190.mp4";
    private GraphicsDeviceManager _graphics;
    private SpriteBatch _spriteBatch;
    private GameData _initialGameData;
    private TilemapRenderer _tilemapRenderer;
    private TileShapeRenderer _tileShapeRenderer;
    private LightingRenderer _lightingRenderer;
    #pragma warning disable CS0169
    private Effect _bloomEffect;
    #pragma warning restore CS0169
    private IVideoPlaybackService _videoPlaybackService;

    // World data
    private CollisionWorld _collision;
    private WorldManager _world;
    private Player.Player _player;

    // --- pixel + UI ---
    private Texture2D _pixel;

    // Bitmap fonts
    private BitmapFont _bitmapFont;            // General: name menu, prompts, dialogue
    private BitmapFont _editorBitmapFont;      // Editor panels and status text
    private BitmapFont _smallBitmapFont;       // Dialogue
    private BitmapFont _presenterBitmapFont;   // Lower third text
    private BitmapFont _pauseMenuBitmapFont;   // Pause menu headers, player name, stopwatch, menu options

    // Shared film strip decorations (used across all screens)
    private SpriteDefinition _uiTopClapperTile;
    private SpriteDefinition _uiFilmStripVerticalTile;
    private SpriteDefinition _uiFilmStripHorizontalTile;
    private SpriteDefinition _uiFilmStripBottomLeftCorner;
    private SpriteDefinition _uiFilmStripBottomRightCorner;
    private SpriteDefinition _uiFilmStripTopRightCorner;
    /// <summary>
    /// The offset starts at 0 and all three film-strip flags start false, so the strip begins
    /// neither animating, retracting nor retracted.
    /// </summary>
    private float _filmStripAnimationOffset = 0f;
    private bool _filmStripAnimating = false;
    private bool _filmStripRetracting = false;
    private bool _filmStripIsRetracted = false;

	/// <summary>
	/// As a duration in seconds, a timer advanced by elapsed frame time reaches 1.0 after about 60
	/// frames at 60 fps.
	/// </summary>
	private const float InventoryFrameResizeDurationSeconds = 1.0f;
	private ITriggerActionHandler _triggerActionHandler;
    private UI.InventoryModel _inventory;
    private UI.InventoryUI _inventoryUI;
    private UI.DialogueSystem _dialogue;
    private UI.DialogueUI _dialogueUI;
    private DialogueBubbles.BubbleDialogueSystem _bubbleDialogue;
    private DialogueBubbles.BubbleDialogueUI _bubbleDialogueUI;

    // Presenter system (lower-third headlines)
    private PresenterSystem _presenterSystem;

    // Trigger system (tile instances, sensors, trigger execution)
    private TriggerSystem _triggerSystem;

    // Moving platforms
    private MovingPlatformManager _movingPlatformManager;

    // Game Over state
    private bool _gameOverFired;
    private bool _gameOverActive;

    // Projector state
    private enum ProjectorState { Hidden, Waiting, InPresentation, PostPresentation }
    /// <summary>
    /// Starts at Hidden, the first of four ProjectorState values; the enum is private and nested,
    /// so only Take1Game can name these states.
    /// </summary>
    private ProjectorState _projectorState = ProjectorState.Hidden;
    private bool _projectorIsWinEnding;
    private string _projectorPresentationId;
    private float _projectorDemoX;
    private float _projectorDemoY;

    private bool _pendingProjectorReplay;
    private bool _pendingGameReset;

    // Dialogue state tracking for pausing/resuming animations
    private bool _wasDialogueActive;
    /// <summary>
    /// The previous-frame activity flags start false, and both last-id strings start null, so any
    /// first non-null id compares as different.
    /// </summary>
    private bool _wasBubbleDialogueActive;
    private string _lastDialogueLineId;
    private string _lastBubbleDialogueId;

    // Foreground and Background layer rendering (Layer 1 and Layer 3)
    private LayerRenderer _layerRenderer;

    // Cached batch for Layer 1
    private bool _layer1NeedsCache = true;

    // Post-process renderer
    private PostProcessRenderer _postProcessRenderer;

    // ------------------------------------------------------------
    // Tilemap Editor state
    // ------------------------------------------------------------
    private bool _editorEnabled;
    private EditorPlacementMode _editorMode = EditorPlacementMode.Tile;
    private int _editorSelectedIndex;

    /// <summary>
    /// The default MouseState reads as position (0,0) with every button Released, because Released
    /// is ButtonState's zero value.
    /// </summary>
    private Microsoft.Xna.Framework.Input.MouseState _prevMouseState;

    // Editor input tracking
    private KeyboardState _prevEditorKeyboard;
    private bool _editorDirty;       // layout changed — rebuild tile instances
    private bool _editorDataDirty;   // only tile data changed — save without rebuild
    // Tile selection and handles
    private bool _tileHandleClickConsumed; // Handle click consumed this frame — prevents placement/selection
    private bool _ctrlClickHandled;         // Ctrl+click was handled (duplicate) — suppress mouse release
	/// <summary>
	/// Null here means no tile is currently selected; the remaining nullable selection and target
	/// fields below follow the same convention for their own kind.
	/// </summary>
	private TileInstance? _selectedTile;
	private int _selectionStackIndex; // Current position in the selection stack
    private TileHandleMode _tileHandleMode = TileHandleMode.None;
		private bool _tileOffsetPanelActive; // True while Ctrl-dragging any tile offset
	private TileInstance? _tileClipboard;
	private AnimatedEntityData? _animatedEntityClipboard;
	private TileGroup? _selectedGroup;
	private bool _groupNameEditing;
	private int _groupNameCaretPosition;
	private float _groupNameCaretBlinkTimer;

	// Outliner inline rename state
	private bool _outlinerRenaming;
	/// <summary>
	/// One kind value plus three nullable targets (tile, item, animated entity); the kind tells
	/// which target the rename applies to.
	/// </summary>
	private OutlinerRenameKind _outlinerRenamingKind;
	private TileInstance? _outlinerRenamingTile;
	private ItemEntity? _outlinerRenamingItem;
	private AnimatedEntity? _outlinerRenamingAnimatedEntity;
	private int _outlinerRenameCaretPosition;
	private float _outlinerRenameCaretBlinkTimer;
	/// <summary>
	/// The outliner, template and trigger lists use 0.30-second double-click windows; the flags and
	/// focused lists keep their own last-click times without a dedicated threshold constant here.
	/// </summary>
	private float _outlinerLastClickTime;
	private const float OutlinerDoubleClickTime = 0.30f;
	private float _templateListLastClickTime;
	private const float TemplateDoubleClickTime = 0.30f;
	private float _triggerListLastClickTime;
	private const float TriggerDoubleClickTime = 0.30f;
	private float _flagsListLastClickTime;
	private float _focusedListLastClickTime;
	/// <summary>
	/// Null when no key is held; with a 0.5 s initial delay and 0.05 s interval, a key held for 1.0
	/// s repeats first at 0.5 s and about ten more times by 1.0 s.
	/// </summary>
	private Keys? _outlinerRenameKeyHeld;
	private float _outlinerRenameKeyHoldTime;
	private const float OutlinerRenameKeyRepeatInitialDelay = 0.5f; // First repeat after 500ms
	private const float OutlinerRenameKeyRepeatInterval = 0.05f; // Subsequent repeats every 50ms
	/// <summary>
	/// The lasso corners and layer are nullable, so an unset lasso has no rectangle, rather than a
	/// zero-sized one at (0,0).
	/// </summary>
	private Point? _lassoStart;
	private Point? _lassoEnd;
	private bool _lassoActive;
	private int? _lassoLayer;
	/// <summary>
	/// The context menu keeps separate nullable targets for a tile, item, animated entity and
	/// group, plus a flag for whether a room position was recorded.
	/// </summary>
	private bool _tileContextMenuOpen;
	private TileInstance? _tileContextMenuTile;
	private ItemEntity? _tileContextMenuItem;
	private AnimatedEntity? _tileContextMenuAnimatedEntity;
	private TileGroup? _tileContextMenuGroup;
    private bool _tileContextMenuHasRoomPos;
    // Editor tile tool state
    private EditorTileTool _editorTileTool = EditorTileTool.None;
    private BezierHandleMode _bezierHandleMode = BezierHandleMode.None;
    private bool _bezierDragging;
    // Shared state for continuous placement drag
    private bool _placementDragActive;
		private PlacementDragKind _placementDragKind = PlacementDragKind.None;
	private TileInstance? _placementDragTile;
	private ItemEntity? _selectedItem;
	private bool _itemDragActive;
	private AnimatedEntity? _selectedAnimatedEntity;
	private AnimatedEntityEditor _animatedEntityEditor;
	private TriggerEditor _triggerEditor;
	private WeatherEditor _weatherEditor;
	private CharacterEditor _characterEditor;
	private DialogueEditor _dialogueEditor;
	private PresenterEditor _presenterEditor;
	private VideoPlaylistEditor _videoPlaylistEditor;
	private WeatherSystem _weatherSystem;
	/// <summary>
	/// Two independent scroll offsets, one for each side of the flags window.
	/// </summary>
	private bool _flagsWindowDragging;
	private int _flagsWindowScrollLeft;
	private int _flagsWindowScrollRight;
	private SpriteDefinition? _editorSelectedSprite;
	/// <summary>
	/// The zoom range spans more than a hundredfold, since 8.0 / 0.07 ≈ 114; the maximum equals
	/// TileHoverPreviewZoom.
	/// </summary>
	private const float EditorZoomMin = 0.07f;
	private const float EditorZoomMax = 8.0f;
	private const float EditorZoomStep = 0.1f;
    private bool _editorWorldCenterInitialized;
    private bool _editorPanning;
    private bool _tilesDropdownOpen;
    private int _tilesDropdownScroll;
    private bool _uiMouseCapture; // True when UI captured the current mouse click (dropdown/preview/panel), prevents grid placement
    private string? _tilesDropdownHoverSource;
    private bool _tilesPreviewOpen;
    private string? _tilesPreviewSource;
    private int _tilesPreviewScroll;
    private int _quickPaletteScroll;
    private bool _quickPaletteDragging;
    private bool _quickPaletteResizing;
    private SpriteDefinition? _editorTileHoverPreviewSprite; // Hover for enlarged sprite in dropdown/preview
    private bool _outlinerScrollDragging;
    private int _outlinerScrollDragOffset;
    private bool _outlinerClearRoomConfirmOpen;
    private bool _outlinerClearRoomEmptyMessage;
    private TileInstance? _outlinerSelectedTile;
    private ItemEntity? _outlinerSelectedItem;
    private AnimatedEntity? _outlinerSelectedAnimated;
    private int _tileInfoScroll;
    private bool _itemDialogueDropdownOpen;
    private int _itemDialogueDropdownScroll;
    private int _itemDialoguePreviewScroll;
    private bool _attachedTriggerDropdownOpen;
    private int _attachedTriggerDropdownScroll;
    private bool _tileTintPickerOpen;
    private TileInfoTintTarget _tileTintPickerTarget = TileInfoTintTarget.Tile;
    private bool _tileTintDragActive;
    /// <summary>
    /// A nullable Color is needed because default(Color) is transparent black, a real colour, so
    /// null is the only way to say no drag start has been captured.
    /// </summary>
    private Color? _tileTintDragStartColor;
    private bool _tileTintHexEditing;
    private bool _tileTintHexReplaceOnType;
    private bool _colorReplacePopupOpen;
    private int _colorReplacePopupScroll;
    private bool _colorReplacePickerOpen;
    private bool _colorReplacePickerDragActive;
    private bool _colorReplaceHexEditing;
    private bool _colorReplaceHexReplaceOnType;
    /// <summary>
    /// These flash counters count frames as ints, unlike the caret blink timers, which are float
    /// seconds.
    /// </summary>
    private int _colorReplaceCopyFlashFrames;
    private int _colorReplacePasteFlashFrames;
    private bool _itemTeleportEditing;
    private int _itemTeleportEditingField;
    private int _itemTeleportCaretPosition;
    // Editor top panel
    private const int EditorPanelHeight = 64;
    /// <summary>
    /// The placement margin equals the editor panel height, both 64.
    /// </summary>
    private const int EditorPlacementMargin = 64;
    private const int PaletteHeaderHeight = 20;
    private const int PalettePadding = 6;
    /// <summary>
    /// The palette minimum of 140×120 sits below the quick palette's 240×200 default size, and
    /// TilesDropdownMinWidth shares the same 140 width.
    /// </summary>
    private const int PaletteMinWidth = 140;
    private const int PaletteMinHeight = 120;
    private const int PaletteResizeHandleSize = 10;
    private const int PaletteScrollStep = 24;
    private const int PaletteCloseSize = 12;
    private const int TilesDropdownMinWidth = 140;
    private const int TilesDropdownMaxHeight = 260;
    private const int TilesPreviewWidth = 260;
    private const int TilesPreviewHeight = 220;
    private const int QuickPaletteWidth = 240;
    private const int QuickPaletteHeight = 200;
    private const int QuickPaletteDeleteSize = 12;
    /// <summary>
    /// The outliner defaults to 260×360 with a 200×180 minimum; if rows fill the height above the
    /// 40-pixel footer, 320 pixels hold 17 full 18-pixel rows.
    /// </summary>
    private const int OutlinerDefaultWidth = 260;
    private const int OutlinerDefaultHeight = 360;
    private const int OutlinerMinWidth = 200;
    private const int OutlinerMinHeight = 180;
    private const int OutlinerRowHeight = 18;
    private const int OutlinerIndent = 14;
    private const int OutlinerFooterHeight = 40;
    private const int OutlinerScrollBarWidth = 10;
    /// <summary>
    /// The scroll thumb's 16-pixel minimum is 2 pixels shorter than one outliner row.
    /// </summary>
    private const int OutlinerScrollThumbMinHeight = 16;
    private bool _toolsDropdownOpen;
    private int _toolsDropdownScroll;
    /// <summary>
    /// The hover targets are nullable enums, so "nothing hovered" stays distinct from each enum's
    /// first value.
    /// </summary>
    private EditorWindowKind? _toolsDropdownHoverWindow;
    private bool _specialDropdownOpen;
    private int _specialDropdownScroll;
    private EditorTileTool? _specialDropdownHoverTool;
    private bool _toolsMenuDropdownOpen;
	// Tile info panel
	private const int TileInfoPanelWidth = 240;
	/// <summary>
	/// The tile info panel is 240×440, and the General Settings panel below shares its 240 width.
	/// </summary>
	private const int TileInfoPanelHeight = 440;
	private const int TileInfoButtonSize = 12;
	// General Settings panel
	private const float TileHueStep = 5f;
    private const int GeneralSettingsPanelWidth = 240;
	private const int GeneralSettingsPanelHeight = 318;
	/// <summary>
	/// If padding applies above and below, a four-row context menu is 4 × 18 + 12 = 84 pixels tall.
	/// </summary>
	private const int TileContextMenuRowHeight = 18;
	private const int TileContextMenuPadding = 6;
	private const int TileContextMenuMinWidth = 120;
	// Tile handle constants
		private const int TileHandleSize = 12; // Larger for better visibility and clickability
		/// <summary>
		/// If the hit margin extends on every side, a 12-pixel handle accepts clicks over an 18×18
		/// area.
		/// </summary>
		private const int TileHandlePadding = 2;
		private const int TileHandleHitMargin = 3; // Increased for easier clicking
		private const int TileOffsetPanelWidth = 170;
		private const int TileOffsetPanelHeight = 44;
		/// <summary>
		/// Stretch, skew and repeat share a 1024 upper limit; the repeat offset range −128..127
		/// matches the range of a C# sbyte.
		/// </summary>
		private const int TileStretchMax = 1024;
	private const int TileSkewMax = 1024;
	private const int TileRepeatMax = 1024;
	private const int TileRepeatOffsetMin = -128;
	private const int TileRepeatOffsetMax = 127;
	/// <summary>
	/// A 22.5° step divides a full 360° turn into 16 steps.
	/// </summary>
	private const float TileRotationStep = 22.5f;

    // Windowing state
    private bool _isFullscreen = false;
    /// <summary>
    /// Each hotkey has its own previous-frame bool, and all start false, so no key counts as
    /// already held on the first frame.
    /// </summary>
    private bool _wasAltEnterPressed = false;
    private bool _wasF4Pressed = false;
    private bool _wasF1Pressed = false;
    private bool _wasF5Pressed = false;
    private bool _wasF8Pressed = false;
    private bool _wasF9Pressed = false;
    private bool _wasF10Pressed = false;
    private bool _wasF11Pressed = false;
    private bool _wasF12Pressed = false;
    private bool _wasF7Pressed = false;
    private bool _wasF2Pressed = false;
    private bool _wasF3Pressed = false;
    private bool _wasEqualsPressed = false;
    private bool _takeScreenshot = false;
    private bool _collisionDebugEnabled = false;
    /// <summary>
    /// The cached width and height start at 0 while the texture is null, so any real map size
    /// differs from the cached one.
    /// </summary>
    private Texture2D? _collisionDebugTexture;
    private int _collisionDebugTextureWidth = 0;
    private int _collisionDebugTextureHeight = 0;

		// Sound manager
		private Audio.SoundManager _soundManager;

    // Pause Menu model
    private UI.PauseMenu.PauseMenuState _pauseMenuState;
    // Pause menu layout
    private UI.PauseMenu.PauseMenuView _pauseMenuView;

    // Loaded slot screenshot texture (kept in memory until save slot is clicked)
    private Texture2D? _loadSlotScreenshotTexture = null;

    // Pending screenshot for save slots
    private byte[]? _pendingSaveScreenshot = null;

    // Pause menu input dispatch
    private UI.PauseMenu.PauseMenuController _pauseMenuController;

    // Game options
    private UI.PauseMenu.GameOptionsData _gameOptions;

    // Pause-overlay rendering
    private UI.PauseMenu.PauseOverlayRenderer _pauseOverlayRenderer;

    // Ripple tracker for load/save rows
    private UI.PauseMenu.PauseRippleTracker _pauseRippleTracker;

    // Pause-effects pixel shader
    private Effect? _pauseOverlayEffect;

    // Pause menu open/close fade phase
    private PauseFadePhase _pauseFadePhase = PauseFadePhase.None;
    /// <summary>
    /// Elapsed time is in milliseconds, unlike the loading-screen constants below, which are in
    /// seconds.
    /// </summary>
    private float _pauseFadeElapsedMs = 0f;

    // Loading Screen
    private const bool ShowLoadingScreen = true; // Set to false to disable the loading screen (time-saver)
    private Texture2D? _loadingScreenTexture;
    private bool _loadingScreenActive;
    private float _loadingScreenElapsed;
    /// <summary>
    /// A nullable double is used so "jingle not yet ended" is distinct from a time of 0; double
    /// matches the type of TimeSpan.TotalSeconds that GameTime exposes.
    /// </summary>
    private double? _loadingJingleEndedAt;
    /// <summary>
    /// Fade-in, post-jingle delay and fade-out together add 2.0 seconds of fixed timing.
    /// </summary>
    private const float LoadingScreenFadeInDuration = 0.5f;
    private const float LoadingScreenFadeOutDuration = 0.5f;
    private const float LoadingScreenPostJingleDelay = 1.0f;

    // Loading screen progress bar
    private float   _loadingBarProgress        = 0f;
    private double  _loadingBarPhaseEndTime    = 0;
    /// <summary>
    /// Null until a progress value has been captured at the jingle's end.
    /// </summary>
    private float?  _loadingBarProgressAtJingleEnd = null;
    /// <summary>
    /// If progress runs from 0 to 1, a bar at 0.08 per second would take 12.5 seconds to fill; the
    /// ramp to full lasts 0.2 seconds.
    /// </summary>
    private const float LoadingBarBaseSpeedPerSecond = 0.08f;
    private const float LoadingBarRampToFullDuration = 0.2f;

    // Toggle Messages
    private const float ToggleMessageDuration = 2.0f;

    // Virtual mouse scroll accumulator for gamepad RS scrolling
    private int _virtualMouseScroll = 0;
    /// <summary>
    /// The scroll accumulator is paired with its previous value, and the virtual buttons start
    /// Released alongside their previous states.
    /// </summary>
    private int _prevVirtualMouseScroll = 0;
    private ButtonState _virtualLeftButton = ButtonState.Released;
    private ButtonState _virtualRightButton = ButtonState.Released;
    private ButtonState _prevVirtualLeftButton = ButtonState.Released;
    private ButtonState _prevVirtualRightButton = ButtonState.Released;
    private bool _gamepadMouseActive = false;
    /// <summary>
    /// Gamepad trigger values range from 0 to 1, so a threshold of 0.3 is 30% of trigger travel.
    /// </summary>
    private const float GamepadMouseSpeed = 5f;
    private const float GamepadScrollSpeed = 3f;
    private const float GamepadTriggerThreshold = 0.3f;
    /// <summary>
    /// Two separate previous gamepad snapshots are kept, one of them marked for gameplay, so each
    /// keeps its own prior frame.
    /// </summary>
    private GamePadState _prevGamepadState;
    private GamePadState _prevGamepadStateGameplay;

    // Cursor sprite
    private SpriteDefinition? _cursorSprite;

    // Effective mouse state for this frame (real or virtual)
    private MouseState _effectiveMouseState;

    // Pause Menu text-edit state
    private bool _roomNameEditing;
    /// <summary>
    /// Six edit-flag and caret pairs (room name, map width and height, start room id, start X and
    /// Y) share the single blink timer declared below.
    /// </summary>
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
    /// A 0.5-second interval gives one full on/off caret cycle per second if the caret toggles each
    /// interval; room names are capped at 64 characters.
    /// </summary>
    private const float RoomNameCaretBlinkInterval = 0.5f;
    private const int RoomNameMaxLength = 64;

    // Per-frame GameTime
    private GameTime _currentGameTime;

    // Screen Fade State
    private ScreenFadeState _screenFadeState = ScreenFadeState.None;
    /// <summary>
    /// The pending room id starts at 0 and the pending position at null, while the fade elapsed
    /// time is counted in milliseconds.
    /// </summary>
    private float _screenFadeElapsedMs = 0f;
    private int _pendingRoomId = 0;
    /// <summary>
    /// Vector2? lets Vector2.Zero be a valid pending position, separate from "no position pending".
    /// </summary>
    private Vector2? _pendingPlayerPosition = null;
	// Screen Change Fade inline editor state
	private bool _screenChangeFadeEditing = false;
	/// <summary>
	/// The caret position starts at 0, with editing off.
	/// </summary>
	private int _screenChangeFadeCaretPosition = 0;
	// Room Settings: Room Title Color inline picker state
	private bool _generalSettingsRoomTitleColorPickerOpen = false;
	/// <summary>
	/// The room title colour picker starts closed, with hex editing off and the caret at 0.
	/// </summary>
	private bool _generalSettingsRoomTitleColorHexEditing = false;
	private int _generalSettingsRoomTitleColorHexCaret = 0;

	}
