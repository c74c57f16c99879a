/*
 * Holds the shared state, lookup tables and small static helpers of a partial game class that runs
 * both the game and a level editor. The constructor sets up a 1280x720 resizable window. The Game
 * lifecycle overrides only forward to other methods of the class. Most fields are editor
 * bookkeeping: selections, per-item drag offsets, a tile clipboard, tile groups, window bounds and
 * z-order, and text buffers for settings fields. Nested types hold precomputed window layouts, the
 * state of movable and resizable windows, and a natural-order string comparer. The static helpers
 * build display labels, normalize tile kinds, clamp to byte and locate a test video.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Selvador;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.Player;
using Selvador.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.IO.Compression;
using FileMode = System.IO.FileMode;
using FileStream = System.IO.FileStream;
using Selvador.UI;
using TriggerEditorUi = Selvador.UI.TriggerEditor;

namespace Selvador
{
    public partial class Take1Game : Game
    {
    /// <summary>
    /// Pairs each shape tool with the label shown on its button.
    /// </summary>
    private static readonly System.ValueTuple<EditorTileTool, string>[] ShapeToolButtons = { (EditorTileTool.Video, "Video"), (EditorTileTool.Rect, "Rect"), (EditorTileTool.Ellipse, "Ellipse"), (EditorTileTool.Bezier, "Bezier"), (EditorTileTool.Water, "Water"), (EditorTileTool.Climbable, "Climb"), (EditorTileTool.Horizon, "Horizon"), (EditorTileTool.Light, "Light") };
    /// <summary>
    /// Pairs each tile context-menu action with its visible label. Adding an action needs a tuple
    /// here as well as an enum value.
    /// </summary>
    private static readonly (TileContextMenuAction Action, string Label)[] TileContextMenuItems =
    {
        (TileContextMenuAction.SendToBack, "Send to back"),
        (TileContextMenuAction.BringToFront, "Bring to front"),
        (TileContextMenuAction.SendBackward, "Send backward"),
        (TileContextMenuAction.BringForward, "Bring forward"),
        (TileContextMenuAction.Copy, "Copy"),
        (TileContextMenuAction.Paste, "Paste"),
        (TileContextMenuAction.Group, "Group"),
        (TileContextMenuAction.Ungroup, "Ungroup"),
        (TileContextMenuAction.Lock, "Lock"),
        (TileContextMenuAction.Unlock, "Unlock"),
        (TileContextMenuAction.SetModifiable, "Set modifiable"),
        (TileContextMenuAction.ClearModifiable, "Clear modifiable"),
        (TileContextMenuAction.SetDarken, "Set Darken"),
        (TileContextMenuAction.SetLighten, "Set Lighten"),
        (TileContextMenuAction.SetLightingNone, "Set Lighting None"),
        (TileContextMenuAction.ShowTilesheet, "Show tilesheet"),
        (TileContextMenuAction.Rename, "Rename")
    };
    private static readonly Color EditorYellowButtonText = new Color(165, 82, 0);
    private static readonly (string Id, string Label)[] ToolsMenuItems =
    {
        ("RoomToPng", "Room to PNG")
    };
    /// <summary>
    /// The play area inside the 480x270 virtual screen. Right edge 13+454=467 and bottom edge
    /// 67+190=257, so it fits with margins on every side.
    /// </summary>
    private static readonly Rectangle GameplayRect = new Rectangle(13, 67, 454, 190);
    /// <summary>
    /// Fill and border sizes of the loading bar. The border is 2 pixels wider and taller than the
    /// fill (122 vs 120, 8 vs 6), which leaves room for a one-pixel frame on each side.
    /// </summary>
    private static readonly int LoadingBarFillWidth = 120;
    private static readonly int LoadingBarFillHeight = 6;
    private static readonly int LoadingBarBorderWidth = 122;
    private static readonly int LoadingBarBorderHeight = 8;
    private Point _generalSettingsDragOffset = Point.Zero;
    private Point _generalSettingsDragStartMouse = Point.Zero;
    private Rectangle _generalSettingsDragStartBounds = Rectangle.Empty;
    private Point _tileInfoDragStartMouse = Point.Zero;
    private Rectangle _tileInfoDragStartBounds = Rectangle.Empty;

    private GameStateManager _stateManager = new GameStateManager();
    private DemoInputManager _input = new DemoInputManager();
    private DemoModeController _demoMode = new DemoModeController();
    private IsolatedDemoSystem _isolatedDemo = new IsolatedDemoSystem();
    private RoomRecordingSystem _roomRecordingSystem = new RoomRecordingSystem();
    private List<string> _demoDialogueIds = new List<string>();
    private GameData _data = new GameData();
    private EditorData _editorData = new EditorData();
    /// <summary>
    /// Fixed 480x270 virtual resolution, the same size as _gameVirtualWidth and _gameVirtualHeight
    /// below.
    /// </summary>
    private VirtualResolutionRenderer _vr = new VirtualResolutionRenderer(480, 270);
    private Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Two lookups over sprite definitions, one keyed by string and one by int.
    /// </summary>
    private Dictionary<string, Selvador.Data.SpriteDefinition> _spriteLookup = new Dictionary<string, Selvador.Data.SpriteDefinition>();
    private Dictionary<int, Selvador.Data.SpriteDefinition> _spriteLookupById = new Dictionary<int, Selvador.Data.SpriteDefinition>();
    private FlagMemory _flags = new FlagMemory();
    private float _filmStripAnimationSpeed = 1f;
    private float _filmStripRetractedLimit = 80f;
    private float _filmStripExtendedPosition = 257f;
    /// <summary>
    /// All three slot counts start equal at 7, so whatever _inventoryFrameResizeElapsed holds, the
    /// frame starts with no size change between start and target.
    /// </summary>
    private float _inventoryFrameDisplayedSlots = 7f;
    private float _inventoryFrameStartSlots = 7f;
    private float _inventoryFrameTargetSlots = 7f;
    private float _inventoryFrameResizeElapsed = 1f;
    private Dictionary<string, CheckpointData> _checkpointLookup = new Dictionary<string, CheckpointData>();
    private float _gameOverPlayerDiedTimer = -1f;
    private string _projectorMusicFile = "endGame-Lost.ogg";
    private int _projectorDemoRoomId = -1;
    private int _playbackSourceRoomId = -1;
    private string _lastDialogueOwnerId = string.Empty;
    private int _lastRoomId = -1;
    private int _editorLayer = 2;
    private List<SpriteDefinition> _editorSprites = new List<SpriteDefinition>();
    private Point _lastPlacedCell = new Point(-1, -1);
    private Vector2 _selectedTileDragOffset = Vector2.Zero;
    private List<TileInstance> _selectionStack = new List<TileInstance>();
    private Point _lastSelectionPoint = new Point(-10000, -10000);
    private Vector2 _lastPlacedPos = new Vector2(-9999, -9999);
    /// <summary>
    /// Copied tiles, each stored with a float offset pair.
    /// </summary>
    private List<(TileInstance Tile, float Dx, float Dy)> _tileClipboardTiles = new List<(TileInstance Tile, float Dx, float Dy)>();
    private HashSet<TileInstance> _selectedTiles = new HashSet<TileInstance>();
    private HashSet<ItemEntity> _selectedItems = new HashSet<ItemEntity>();
    private HashSet<AnimatedEntity> _selectedAnimatedEntities = new HashSet<AnimatedEntity>();
    /// <summary>
    /// Per-tile drag offsets for a multi-selection, keyed by the same instances as _selectedTiles.
    /// </summary>
    private Dictionary<TileInstance, Vector2> _selectedTilesDragOffsets = new Dictionary<TileInstance, Vector2>();
    /// <summary>
    /// Tile groups nested two integer keys deep, with a list of groups at the bottom level.
    /// </summary>
    private Dictionary<int, Dictionary<int, List<TileGroup>>> _tileGroups = new Dictionary<int, Dictionary<int, List<TileGroup>>>();
    /// <summary>
    /// Finds a tile's group directly, the reverse direction of the lists in _tileGroups.
    /// </summary>
    private Dictionary<TileInstance, TileGroup> _tileToGroup = new Dictionary<TileInstance, TileGroup>();
    private Dictionary<string, bool> _groupExpanded = new Dictionary<string, bool>();
    /// <summary>
    /// Group ids are handed out from 1 upward.
    /// </summary>
    private int _nextGroupId = 1;
    private string _groupNameText = string.Empty;
    private string _outlinerRenameText = string.Empty;
    /// <summary>
    /// -1 is below any valid list index, so no row matches it.
    /// </summary>
    private int _outlinerRenamingEntryIndex = -1;
    private Point _outlinerLastClickPos = Point.Zero;
    private Point _templateListLastClickPos = Point.Zero;
    private Point _triggerListLastClickPos = Point.Zero;
    private int _flagsListLastClickRow = -1;
    private int _focusedListLastClickRow = -1;
    private Dictionary<ItemEntity, Vector2> _selectedItemsDragOffsets = new Dictionary<ItemEntity, Vector2>();
    private Dictionary<AnimatedEntity, Vector2> _selectedAnimatedDragOffsets = new Dictionary<AnimatedEntity, Vector2>();
    private Point _tileContextMenuPos = Point.Zero;
    private Vector2 _tileContextMenuRoomPos = Vector2.Zero;
    private int _selectedBezierPointIndex = -1;
    private Vector2 _selectedItemDragOffset = Vector2.Zero;
    private Vector2 _selectedAnimatedDragOffset = Vector2.Zero;
    private Rectangle _flagsWindowBounds = Rectangle.Empty;
    private Point _flagsWindowDragOffset = Point.Zero;
    private HashSet<string> _focusedFlags = new HashSet<string>();
    private List<string> _editorSources = new List<string>();
    private Dictionary<string, List<SpriteDefinition>> _editorSpritesBySource = new Dictionary<string, List<SpriteDefinition>>();
    private List<PaletteWindow> _editorPaletteWindows = new List<PaletteWindow>();
    /// <summary>
    /// -1 is below any index into _editorPaletteWindows.
    /// </summary>
    private int _activePaletteIndex = -1;
    /// <summary>
    /// Splits a window rectangle into a 22-pixel title header and two side-by-side columns, each
    /// with a header of PaletteHeaderHeight above its list.
    /// </summary>
    private readonly struct FlagsWindowLayout
    {
        public Rectangle WindowRect { get; }
        public Rectangle HeaderRect { get; }
        public Rectangle SplitterRect { get; }
        public Rectangle LeftHeaderRect { get; }
        public Rectangle LeftListRect { get; }
        public Rectangle RightHeaderRect { get; }
        public Rectangle RightListRect { get; }

        /// <summary>
        /// Worked example with a 400x300 window at (10,20): content starts at y 42 and is 278 tall,
        /// the splitter centre is 10+200=210, so the 4-pixel splitter rect starts at x 208. The
        /// left column is 200 wide from x 10. The right column starts at 212 and is 400-200-4=196
        /// wide.
        /// </summary>
        public FlagsWindowLayout(Rectangle windowRect)
        {
            WindowRect = windowRect;
            HeaderRect = new Rectangle(windowRect.X, windowRect.Y, windowRect.Width, 22);
            int contentTop = windowRect.Y + 22;
            int contentHeight = windowRect.Height - 22;
            int splitterPosition = windowRect.X + windowRect.Width / 2;
            int splitterWidth = 4;
            SplitterRect = new Rectangle(splitterPosition - splitterWidth / 2, contentTop, splitterWidth, contentHeight);

            int leftWidth = splitterPosition - windowRect.X;
            int rightWidth = windowRect.Width - leftWidth - splitterWidth;
            LeftHeaderRect = new Rectangle(windowRect.X, contentTop, leftWidth, PaletteHeaderHeight);
            LeftListRect = new Rectangle(windowRect.X, contentTop + PaletteHeaderHeight, leftWidth, contentHeight - PaletteHeaderHeight);
            RightHeaderRect = new Rectangle(splitterPosition + splitterWidth / 2, contentTop, rightWidth, PaletteHeaderHeight);
            RightListRect = new Rectangle(splitterPosition + splitterWidth / 2, contentTop + PaletteHeaderHeight, rightWidth, contentHeight - PaletteHeaderHeight);
        }
    }
    /// <summary>
    /// Mutable state of a movable, resizable window: bounds, scroll offset, drag and resize flags,
    /// and the mouse position, size and bounds captured when a drag or resize starts.
    /// </summary>
    private sealed class OutlinerWindow
    {
        public Rectangle Bounds { get; set; }
        public int Scroll { get; set; }
        public bool Dragging { get; set; }
        public bool Resizing { get; set; }
        public Point DragOffset { get; set; }
        public Point ResizeStartMouse { get; set; }
        public Point ResizeStartSize { get; set; }
        public Point DragStartScreenPos { get; set; }
        public Rectangle DragStartBounds { get; set; }
    }
    /// <summary>
    /// Orders strings so that digit runs compare by numeric value, so "tile2" sorts before
    /// "tile10". Other characters compare case-insensitively.
    /// </summary>
    private sealed class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new NaturalStringComparer();

        /// <summary>
        /// null sorts before any string, and two nulls are equal.
        /// </summary>
        public int Compare(string x, string y)
        {
            if (x == null && y == null)
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            // Separate indices are needed because two numeric runs being compared can differ in
            // length, for example "a7b" against "a007b".
            int xIndex = 0;
            int yIndex = 0;
            while (xIndex < x.Length && yIndex < y.Length)
            {
                // When both sides sit on a digit, each whole run is read as a number. For "item2"
                // vs "item10", 2 is compared with 10 and the result is negative.
                if (char.IsDigit(x[xIndex]) && char.IsDigit(y[yIndex]))
                {
                    int xNumber = 0;
                    int yNumber = 0;
                    while (xIndex < x.Length && char.IsDigit(x[xIndex]))
                    {
                        xNumber = xNumber * 10 + (x[xIndex] - '0');
                        xIndex++;
                    }
                    while (yIndex < y.Length && char.IsDigit(y[yIndex]))
                    {
                        yNumber = yNumber * 10 + (y[yIndex] - '0');
                        yIndex++;
                    }
                    if (xNumber != yNumber)
                        return xNumber.CompareTo(yNumber);
                }
                else
                {
                    // Lower-invariant comparison makes "Door" and "door" tie here.
                    char xChar = char.ToLowerInvariant(x[xIndex]);
                    char yChar = char.ToLowerInvariant(y[yIndex]);
                    if (xChar != yChar)
                        return xChar.CompareTo(yChar);
                    xIndex++;
                    yIndex++;
                }
            }
            // Reached when one string runs out or all compared parts tie. The shorter string sorts
            // first, so "a1" comes before "a01", whose runs both read as 1.
            return x.Length.CompareTo(y.Length);
        }
    }
    /// <summary>
    /// Same window state as OutlinerWindow, plus the sprite name under the mouse and a source
    /// string that defaults to empty rather than null.
    /// </summary>
    private sealed class PaletteWindow
    {
        public Rectangle Bounds { get; set; }
        public int Scroll { get; set; }
        public bool Dragging { get; set; }
        public bool Resizing { get; set; }
        public Point DragOffset { get; set; }
        public Point ResizeStartMouse { get; set; }
        public Point ResizeStartSize { get; set; }
        public Point DragStartScreenPos { get; set; }
        public Rectangle DragStartBounds { get; set; }
        public string HoverSpriteName { get; set; }
        public string Source { get; set; } = string.Empty;
    }
    /// <summary>
    /// One outliner row. The tile, item, animated entity and group references default to null, so a
    /// row carries only the ones its creator passes.
    /// </summary>
    private readonly struct OutlinerEntry
    {
        public OutlinerEntryKind Kind { get; }
        public OutlinerSection Section { get; }
        public string Label { get; }
        public int Indent { get; }
        public Color Color { get; }
        public bool IsSelected { get; }
        public TileInstance Tile { get; }
        public ItemEntity Item { get; }
        public AnimatedEntity AnimatedEntity { get; }
        public TileGroup Group { get; }

        public OutlinerEntry(OutlinerEntryKind kind, OutlinerSection section, string label, int indent, Color color, bool isSelected, TileInstance tile = null, ItemEntity item = null, AnimatedEntity animated = null, TileGroup group = null)
        {
            Kind = kind;
            Section = section;
            Label = label;
            Indent = indent;
            Color = color;
            IsSelected = isSelected;
            Tile = tile;
            Item = item;
            AnimatedEntity = animated;
            Group = group;
        }
    }
    /// <summary>
    /// Back buffer and virtual sizes are all 16:9. The game scales 480x270 to 1280x720 (factor
    /// about 2.67), and the editor scales 960x540 to 1600x900 (about 1.67).
    /// </summary>
    private int _gameBackBufferWidth = 1280;
    private int _gameBackBufferHeight = 720;
    private int _editorBackBufferWidth = 1600;
    private int _editorBackBufferHeight = 900;
    private int _gameVirtualWidth = 480;
    private int _gameVirtualHeight = 270;
    private int _editorVirtualWidth = 960;
    private int _editorVirtualHeight = 540;
    private float _editorZoom = 1f;
    private Vector2 _editorPan = Vector2.Zero;
    private Vector2 _editorWorldCenter = Vector2.Zero;
    private Point _editorPanStartMouse = Point.Zero;
    private Vector2 _editorPanStartOffset = Vector2.Zero;
    /// <summary>
    /// Enabling the scissor test limits drawing with this state to the device's ScissorRectangle,
    /// which lets UI panels clip their contents.
    /// </summary>
    private readonly RasterizerState _uiScissorRasterizer = new RasterizerState { ScissorTestEnable = true };
    private List<string> _quickPaletteSprites = new List<string>();
    private int _quickPaletteSelectedIndex = -1;
    private Rectangle _quickPaletteBounds = Rectangle.Empty;
    private Point _quickPaletteDragOffset = Point.Zero;
    private Point _editorTileHoverPreviewMousePos = Point.Zero;
    private Point _quickPaletteResizeStartMouse = Point.Zero;
    private Point _quickPaletteResizeStartSize = Point.Zero;
    private OutlinerWindow _outlinerWindow = new OutlinerWindow();
    private int _outlinerClearRoomTargetId = -1;
    private FileBrowserDialog _fileBrowserDialog = new FileBrowserDialog();
    private bool _outlinerLayer1Expanded = true;
    private bool _outlinerLayer2Expanded = true;
    private bool _outlinerLayer3Expanded = true;
    private bool _outlinerLayer4Expanded = true;
    private bool _outlinerLayer5Expanded = true;
    private bool _outlinerLayer3TilesExpanded = true;
    private bool _outlinerLayer3ItemsExpanded = true;
    private bool _outlinerLayer3AnimationsExpanded = true;
    private bool _itemDialogueDropdownForPickup = true;
    private string _itemDialogueHoverPreviewId = string.Empty;
    private bool _attachedTriggerDropdownForItem = true;
    private int _selectedItemAttachedTriggerIndex = -1;
    private int _selectedAnimatedAttachedTriggerIndex = -1;
    /// <summary>
    /// Hex text buffers start at six F digits, white.
    /// </summary>
    private string _tileTintHexText = "FFFFFF";
    private Color _colorReplaceEditingSource = Color.Transparent;
    private string _colorReplaceHexText = "FFFFFF";
    private List<ColorReplaceData> _colorReplaceCopyReference = new List<ColorReplaceData>();
    private string _itemTeleportEditText = string.Empty;
    /// <summary>
    /// Starts with each of the twelve editor window kinds once. readonly only fixes the list
    /// reference, so entries can still be reordered.
    /// </summary>
    private readonly List<EditorWindowKind> _windowZOrder = new List<EditorWindowKind>
    {
        EditorWindowKind.PaletteWindows,
        EditorWindowKind.Outliner,
        EditorWindowKind.TileInfo,
        EditorWindowKind.QuickPalette,
        EditorWindowKind.AnimatedEntityEditor,
        EditorWindowKind.TriggerEditor,
        EditorWindowKind.WeatherEditor,
        EditorWindowKind.CharacterEditor,
        EditorWindowKind.DialogueEditor,
        EditorWindowKind.PresenterEditor,
        EditorWindowKind.GeneralSettings,
        EditorWindowKind.PlaylistEditor
    };
    private readonly HashSet<EditorWindowKind> _visibleWindows = new HashSet<EditorWindowKind>();
    private int _generalSettingsPanelX = -1;
    private int _generalSettingsPanelY = -1;
    private int _tileInfoPanelX = -1;
    private int _tileInfoPanelY = -1;
    private string _roomNameText = string.Empty;
    private string _roomNameEditLanguage = "ENGLISH";
    private string _mapWidthText = string.Empty;
    private string _mapHeightText = string.Empty;
    private string _startRoomIdText = string.Empty;
    private string _startXText = string.Empty;
    private string _startYText = string.Empty;
    private string _screenChangeFadeText = string.Empty;
    private string _generalSettingsRoomTitleColorHexText = "";
    /// <summary>
    /// Array.Empty returns a shared zero-length array, so nothing is allocated until a real buffer
    /// is assigned.
    /// </summary>
    private Color[] _collisionDebugPixelBuffer = System.Array.Empty<Color>();
    private int _loadSlotScreenshotSlotIndex = -1;
    private float _loadingBarSpeedMultiplier = 1f;
    private System.Collections.Generic.List<ToggleMessage> _toggleMessageQueue = new System.Collections.Generic.List<ToggleMessage>();
    /// <summary>
    /// Starts at the bottom-right corner of the 480x270 game virtual area.
    /// </summary>
    private Point _virtualMousePosition = new Point(480, 270);
    private Point _realMousePositionAtActivation = Point.Zero;
    private Point _currentCursorPosition = Point.Zero;

    /// <summary>
    /// Immutable bundle of the panel rectangle, the minus and plus buttons for X and Y offsets, and
    /// their row rectangles.
    /// </summary>
    private readonly struct TileOffsetPanelLayout
    {
        public Rectangle PanelRect { get; }
        public Rectangle OffsetXMinus { get; }
        public Rectangle OffsetXPlus { get; }
        public Rectangle OffsetYMinus { get; }
        public Rectangle OffsetYPlus { get; }
        public Rectangle RowXRect { get; }
        public Rectangle RowYRect { get; }

        public TileOffsetPanelLayout(Rectangle panelRect, Rectangle offsetXMinus, Rectangle offsetXPlus, Rectangle offsetYMinus, Rectangle offsetYPlus, Rectangle rowXRect, Rectangle rowYRect)
        {
            PanelRect = panelRect;
            OffsetXMinus = offsetXMinus;
            OffsetXPlus = offsetXPlus;
            OffsetYMinus = offsetYMinus;
            OffsetYPlus = offsetYPlus;
            RowXRect = rowXRect;
            RowYRect = rowYRect;
        }
    }

    private readonly partial struct TileInfoPanelLayout
    {
        public Rectangle PanelRect { get; }
        public Rectangle HeaderRect { get; }
        public Rectangle PreviewRect { get; }
        public int RowsStartY { get; }
        public int RowHeight { get; }
        public int MinusX { get; }
        public int PlusX { get; }
        public int ButtonSize { get; }
        public Rectangle SendBackRect { get; }
        public Rectangle SendFrontRect { get; }
    }

    /// <summary>
    /// Sets the preferred back buffer to 1280x720 and calls ApplyChanges so the size takes effect
    /// at once. The window is user-resizable, and the system mouse cursor is hidden.
    /// </summary>
    public Take1Game()
    {
        _graphics = new GraphicsDeviceManager(this);
        Content.RootDirectory = "Content";
        IsMouseVisible = false;
        Window.AllowUserResizing = true;
        Window.Title = "Seymour - Take 1";
        _graphics.PreferredBackBufferWidth = _gameBackBufferWidth;
        _graphics.PreferredBackBufferHeight = _gameBackBufferHeight;
        _graphics.ApplyChanges();
    }

    /// <summary>
    /// In this framework, base.Initialize creates the graphics device and calls LoadContent, so
    /// content loading starts from here.
    /// </summary>
    protected override void Initialize()
    {
        base.Initialize();
    }

    protected override void LoadContent()
    {
        LoadContentInternal();
    }

    /// <summary>
    /// Each frame's update work is done by UpdateGame.
    /// </summary>
    protected override void Update(GameTime gameTime)
    {
        UpdateGame(gameTime);
    }

    /// <summary>
    /// Each frame's drawing is done by DrawGame.
    /// </summary>
    protected override void Draw(GameTime gameTime)
    {
        DrawGame(gameTime);
    }

    /// <summary>
    /// HandleExiting receives the exit event with its original sender and arguments.
    /// </summary>
    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        HandleExiting(sender, args);
    }
    /// <summary>
    /// Builds "label [id] (Rroom @ x,y)", using the id as label when Name is blank. For example, Id
    /// "door1", no name, RoomId 3 and position 12.6,40.2 give "door1 [door1] (R3 @ 13,40)".
    /// MathF.Round rounds halves to even, so 2.5 shows as 2.
    /// </summary>
    internal static string FormatEntityLabel(EntityData e)
    {
        string label = string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name;
        return $"{label} [{e.Id}] (R{e.RoomId} @ {MathF.Round(e.X)},{MathF.Round(e.Y)})";
    }

    /// <summary>
    /// Same format as the EntityData overload, but from loose values. Keep the two strings
    /// identical so labels match.
    /// </summary>
    internal static string FormatEntityLabel(string id, string name, int roomId, float x, float y)
    {
        string label = string.IsNullOrWhiteSpace(name) ? id : name;
        return $"{label} [{id}] (R{roomId} @ {MathF.Round(x)},{MathF.Round(y)})";
    }

    /// <summary>
    /// Gives "name [id]", or "id [id]" when the name is null or whitespace.
    /// </summary>
    internal static string FormatTriggerLabel(TriggerData trigger)
    {
        return (string.IsNullOrWhiteSpace(trigger.Name) ? trigger.Id : trigger.Name) + " [" + trigger.Id + "]";
    }

    /// <summary>
    /// Trims and lowercases the kind, so " Water " becomes "water". A null or blank kind becomes
    /// "sprite".
    /// </summary>
    internal static string GetTileKind(TilePlacementData tileData)
    {
        string normalizedKind = (tileData.Kind ?? string.Empty).Trim().ToLowerInvariant();
        return !string.IsNullOrWhiteSpace(normalizedKind) ? normalizedKind : "sprite";
    }

    /// <summary>
    /// Appends a SelectorOption built from id and label to the options list of the selector passed
    /// by ref.
    /// </summary>
    private static void AddSelectorOption(string id, string label, ref bk selector) => selector.options.Add(new TriggerEditorUi.SelectorOption(id, label));

    /// <summary>
    /// Clamps first so the cast cannot wrap: 300 gives 255 and -5 gives 0.
    /// </summary>
    internal static byte ClampToByte(int value)
        => (byte)Math.Clamp(value, byte.MinValue, byte.MaxValue);

    /// <summary>
    /// Returns a video path relative to baseDir/Data/Video with '/' separators, or null when the
    /// folder or any mp4 file is absent or an exception occurs.
    /// </summary>
    internal static string FindDefaultTestVideo(string baseDir)
    {
        string videoRoot = Path.Combine(baseDir, "Data", "Video");
        if (!Directory.Exists(videoRoot))
            return null;

        try
        {
            // The constant uses '/' separators. It is converted for the existence check, but
            // returned unchanged.
            string defaultPath = Path.Combine(videoRoot, DefaultVideoPathForTesting.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(defaultPath))
                return DefaultVideoPathForTesting;

            // Falls back to the first mp4 found in any subfolder. Directory.GetFiles does not
            // guarantee an order, so which file is "first" can vary.
            string firstVideo = Directory.GetFiles(videoRoot, "*.mp4", SearchOption.AllDirectories)
                .FirstOrDefault();
            if (firstVideo == null)
                return null;

            string root = Path.GetFullPath(videoRoot);
            string full = Path.GetFullPath(firstVideo);
            // Confirms the file lies under the root before cutting the root prefix off its path.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return null;

            // Example: root "/base/Data/Video" and file "/base/Data/Video/intro/a.mp4" leave
            // "intro/a.mp4" after the leading separator is trimmed. If the full path is not longer
            // than the root, the bare file name is used.
            string relative = full.Length > root.Length
                ? full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : Path.GetFileName(firstVideo);
            // Backslashes become '/', so results share the form of the default constant.
            return relative?.Replace('\\', '/');
        }
        catch
        {
            return null;
        }
    }
    }
}
