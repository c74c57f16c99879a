/*
 * Holds the root MonoGame game object's state. This covers the startup window settings, the
 * editor's window positions, selection and drag state, and small static helpers for display
 * labels, natural-order sorting and finding a test video. The constructor sets up the graphics
 * device manager first. MonoGame then calls Initialize, LoadContent, Update, Draw and OnExiting,
 * and each forwards to a method of this partial class. The editor fields are shared mutable state:
 * the selection sets, their drag-offset dictionaries and the group maps describe the same objects.
 * Small layout types carry precomputed rectangles for editor panels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Graphics;
using Selvador.Player;
using Selvador.UI;
using static Selvador.UI.TriggerEditor;
using Selvador.World;
using Microsoft.Xna.Framework.Audio;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Net.Http;
using System.Net.Sockets;
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework.Media;

namespace Selvador;

public partial class Take1Game : Game
{
    private GameStateManager _stateManager = new GameStateManager();
    private DemoInputManager _input = new DemoInputManager();
    private DemoModeController _demoMode = new DemoModeController();
    private IsolatedDemoSystem _isolatedDemo = new IsolatedDemoSystem();
    private RoomRecordingSystem _roomRecordingSystem = new RoomRecordingSystem();
    private List<string> _demoDialogueIds = new();
    private GameData _data = new GameData();
    private EditorData _editorData = new EditorData();
    /// <summary>
    /// Built with a literal 480x270, the same size as _gameVirtualWidth and _gameVirtualHeight;
    /// changing one pair without the other leaves them disagreeing.
    /// </summary>
    private VirtualResolutionRenderer _vr = new VirtualResolutionRenderer(480, 270);
    private Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Two indexes over sprite definitions, one keyed by string and one by integer id, so both must
    /// be updated whenever a definition is added or replaced.
    /// </summary>
    private Dictionary<string, SpriteDefinition> _spriteLookup = new Dictionary<string, SpriteDefinition>();
    private Dictionary<int, SpriteDefinition> _spriteLookupById = new Dictionary<int, SpriteDefinition>();
    private FlagMemory _flags = new FlagMemory();
    private float _filmStripAnimationSpeed = 1f;
    private float _filmStripRetractedLimit = 80f;
    private float _filmStripExtendedPosition = 257f;
    private float _inventoryFrameDisplayedSlots = 7f;
    /// <summary>
    /// Start and target slot counts are equal, so any blend between them gives 7 no matter how far
    /// the elapsed value has advanced.
    /// </summary>
    private float _inventoryFrameStartSlots = 7f;
    private float _inventoryFrameTargetSlots = 7f;
    private float _inventoryFrameResizeElapsed = 1f;
    private Dictionary<string, CheckpointData> _checkpointLookup = new Dictionary<string, CheckpointData>();
    private string _projectorMusicFile = "endGame-Lost.ogg";
    private int _projectorDemoRoomId = -1;
    private float _projectorDemoDurationSec = 30f;
    private int _playbackSourceRoomId = -1;
    private string _lastDialogueOwnerId = string.Empty;
    private int _lastRoomId = -1;

    private string _triggerGameAreaFilter = string.Empty;
    private int _editorLayer = 2;
    private List<SpriteDefinition> _editorSprites = new List<SpriteDefinition>();
    private Point _lastPlacedCell = new Point(-1, -1);
    private Vector2 _selectedTileDragOffset = Vector2.Zero;
    /// <summary>
    /// Starts far out in negative space rather than at zero, so it cannot coincide with the origin
    /// cell or position.
    /// </summary>
    private Point _lastSelectionPoint = new Point(-10000, -10000);
    private Vector2 _lastPlacedPos = new Vector2(-9999, -9999);
    /// <summary>
    /// Each copied tile is stored with an X and Y relative offset instead of its absolute room
    /// position.
    /// </summary>
    private List<(TileInstance tile, float XOffset, float YOffset)> _tileClipboardTiles = new List<(TileInstance, float, float)>();
    private HashSet<TileInstance> _selectedTiles = new HashSet<TileInstance>();
    private HashSet<ItemEntity> _selectedItems = new HashSet<ItemEntity>();
    private HashSet<AnimatedEntity> _selectedAnimatedEntities = new HashSet<AnimatedEntity>();
    /// <summary>
    /// Per-object drag offsets are kept in dictionaries keyed by the same instances as the
    /// selection sets, so an object removed from a selection set should also leave its offset
    /// dictionary.
    /// </summary>
    private Dictionary<TileInstance, Vector2> _selectedTilesDragOffsets = new Dictionary<TileInstance, Vector2>();
    /// <summary>
    /// Nested by two integer keys before reaching a list of groups; _tileToGroup below is the
    /// reverse lookup from a tile to its group, so changes to group membership have to touch both
    /// collections to keep them agreeing.
    /// </summary>
    private Dictionary<int, Dictionary<int, List<TileGroup>>> _tileGroups = new();
    private Dictionary<TileInstance, TileGroup> _tileToGroup = new();
    private Dictionary<string, bool> _groupExpanded = new();
    private int _nextGroupId = 1;
    private string _groupNameText = string.Empty;
    private string _outlinerRenameText = string.Empty;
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
    private int _activePaletteIndex = -1;
    /// <summary>
    /// Game and editor each get their own back buffer and virtual resolution; all four sizes are
    /// 16:9, for example 1280x720 against 480x270 for play and 1600x900 against 960x540 for
    /// editing.
    /// </summary>
    private int _gameBackBufferWidth = 1280;
    private int _gameBackBufferHeight = 720;
    private int _editorBackBufferWidth = 1600;
    private int _editorBackBufferHeight = 900;

    private int _gameVirtualWidth = 480;
    private int _gameVirtualHeight = 270;
    private int _editorVirtualWidth = 960;
    private int _editorVirtualHeight = 540;

    private float _editorZoom = 1.0f;
    private Vector2 _editorPan = Vector2.Zero;
    private Vector2 _editorWorldCenter = Vector2.Zero;
    private Point _editorPanStartMouse = Point.Zero;
    private Vector2 _editorPanStartOffset = Vector2.Zero;
    /// <summary>
    /// Created once and reused; with ScissorTestEnable set, sprite batches begun with it draw only
    /// inside the graphics device's current ScissorRectangle.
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
    /// Hex colour text begins as white, with six digits and no alpha.
    /// </summary>
    private string _tileTintHexText = "FFFFFF";
    private Color _colorReplaceEditingSource = Color.Transparent;
    private string _colorReplaceHexText = "FFFFFF";
    private List<ColorReplaceData> _colorReplaceCopyReference = new List<ColorReplaceData>();
    private string _itemTeleportEditText = string.Empty;

    /// <summary>
    /// Lists every editor window kind exactly once; unlike _visibleWindows, which only records
    /// which windows are shown, this list keeps an order among them.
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
        EditorWindowKind.PlaylistEditor,
    };
    private readonly HashSet<EditorWindowKind> _visibleWindows = new HashSet<EditorWindowKind>();
    /// <summary>
    /// Panel coordinates start at -1 rather than at any real coordinate.
    /// </summary>
    private int _generalSettingsPanelX = -1;
    private int _generalSettingsPanelY = -1;
    private Point _generalSettingsDragOffset = Point.Zero;
    private Point _generalSettingsDragStartMouse = Point.Zero;
    private Rectangle _generalSettingsDragStartBounds = Rectangle.Empty;
    private int _tileInfoPanelX = -1;
    private int _tileInfoPanelY = -1;
    private Color[] _collisionDebugPixelBuffer = Array.Empty<Color>();
    private int _loadSlotScreenshotSlotIndex = -1;
    private float _loadingBarSpeedMultiplier = 1f;
    private List<ToggleMessage> _toggleMessageQueue = new List<ToggleMessage>();
    /// <summary>
    /// Starts at the point equal to the game's virtual width and height, 480 by 270.
    /// </summary>
    private Point _virtualMousePosition = new Point(480, 270);
    private Point _realMousePositionAtActivation = Point.Zero;
    private Point _currentCursorPosition = Point.Zero; 
    private Point _tileInfoDragStartMouse = Point.Zero;
    private Rectangle _tileInfoDragStartBounds = Rectangle.Empty;
    private string _roomNameText = string.Empty;
    private string _roomNameEditLanguage = "ENGLISH";
    private string _mapWidthText = string.Empty;
    private string _mapHeightText = string.Empty;
    private string _startRoomIdText = string.Empty;
    private string _startXText = string.Empty;
    private string _startYText = string.Empty;
    private string _screenChangeFadeText = string.Empty;
    private string _generalSettingsRoomTitleColorHexText = "";

    public Take1Game()
    {
        // The graphics device manager must be created in the constructor, before MonoGame
        // initializes the device; ApplyChanges then commits the 1280x720 game back-buffer size
        // straight away instead of waiting for the first frame.
        _graphics = new GraphicsDeviceManager(this);
        Content.RootDirectory = "Content";
        IsMouseVisible = false;
        Window.AllowUserResizing = true;
        Window.Title = "Seymour - Take 1";
        _graphics.PreferredBackBufferWidth = _gameBackBufferWidth;
        _graphics.PreferredBackBufferHeight = _gameBackBufferHeight;
        _graphics.ApplyChanges();
    }

    protected override void Initialize()
    {
        // MonoGame's base Initialize is what calls LoadContent, so any setup that needs loaded
        // content has to run after this call.
        base.Initialize();
    }

    protected override void LoadContent()
    {
        LoadContentInternal();
    }

    protected override void Update(GameTime gameTime)
    {
        UpdateGame(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        DrawGame(gameTime);
    }

    protected override void OnExiting(object? sender, ExitingEventArgs args)
    {
        HandleExiting(sender, args);

    }

    /// <summary>
    /// Pairs each shape tool with its button text; the only label that differs from the enum name
    /// is Climbable, shown as "Climb".
    /// </summary>
    private static readonly (EditorTileTool tool, string label)[] ShapeToolButtons =
    {
        (EditorTileTool.Video, "Video"),
        (EditorTileTool.Rect, "Rect"),
        (EditorTileTool.Ellipse, "Ellipse"),
        (EditorTileTool.Bezier, "Bezier"),
        (EditorTileTool.Water, "Water"),
        (EditorTileTool.Climbable, "Climb"),
        (EditorTileTool.Horizon, "Horizon"),
        (EditorTileTool.Light, "Light"),
    };
    /// <summary>
    /// Context menu actions paired with their captions; the "Triggers &gt;" caption ends with a
    /// marker instead of the plain action name.
    /// </summary>
    private static readonly (TileContextMenuAction Action, string Label)[] TileContextMenuItems =
    {
        (TileContextMenuAction.SendToBack, "Send to back"),
        (TileContextMenuAction.BringToFront, "Bring to front"),
        (TileContextMenuAction.SendBackward, "Send backward"),
        (TileContextMenuAction.BringForward, "Bring forward"),
        (TileContextMenuAction.Copy, "Copy"),
        (TileContextMenuAction.Paste, "Paste"),
        (TileContextMenuAction.TriggersInfo, "Triggers >"),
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
        (TileContextMenuAction.Rename, "Rename"),
    };
#pragma warning disable CS0169, CS0414
    private static readonly Color EditorYellowButtonText = new Color(165, 82, 0);
    private static readonly (string id, string label)[] ToolsMenuItems = new[]
    {
        ("RoomToPng", "Room to PNG")
    };
    private static readonly Rectangle GameplayRect = new Rectangle(13, 67, 454, 190);
    private static readonly int LoadingBarFillWidth = 120;
    private static readonly int LoadingBarFillHeight = 6;
    /// <summary>
    /// Both border sizes are the fill size plus 2, one pixel on each side, giving a 122x8 border
    /// around a 120x6 fill.
    /// </summary>
    private static readonly int LoadingBarBorderWidth = LoadingBarFillWidth + 2;
    private static readonly int LoadingBarBorderHeight = LoadingBarFillHeight + 2;
    private static readonly Color VersionMajorColor = new Color(96, 220, 255);

/// <summary>
/// Uses the entity's Name when it has visible text and falls back to Id otherwise. Coordinates go
/// through MathF.Round, which rounds halves to even. For example, a blank name, Id "door1", room 3
/// and position (12.5, 7.6) give "door1 [door1] (R3 @ 12,8)".
/// </summary>
internal static string EntryDisplayName(EntityData entry)
    {
        string name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name;
        return $"{name} [{entry.Id}] (R{entry.RoomId} @ {MathF.Round(entry.X)},{MathF.Round(entry.Y)})";
    }

/// <summary>
/// Builds the same "display [id] (Rroom @ x,y)" format as EntryDisplayName, but from loose values,
/// for callers that have no EntityData. A blank or whitespace name falls back to the id.
/// </summary>
internal static string OutlinerEntityLabel(string id, string name, int roomId, float x, float y)
    {
        string display = string.IsNullOrWhiteSpace(name) ? id : name;
        return $"{display} [{id}] (R{roomId} @ {MathF.Round(x)},{MathF.Round(y)})";
    }

/// <summary>
/// Gives "Name [Id]", or "Id [Id]" when the trigger's name is blank or whitespace.
/// </summary>
internal static string ToDisplayName(TriggerData trigger)
    {
        return (string.IsNullOrWhiteSpace(trigger.Name) ? trigger.Id : trigger.Name) + $" [{trigger.Id}]";
    }

/// <summary>
/// Normalises the kind by trimming it and lower-casing it with invariant culture, and treats null
/// or blank as "sprite". So " Rect " becomes "rect", and null becomes "sprite".
/// </summary>
internal static string GetTilePlacementKind(TilePlacementData tileData)
    {
        string kind = (tileData.Kind ?? string.Empty).Trim().ToLowerInvariant();
        return string.IsNullOrWhiteSpace(kind) ? "sprite" : kind;
    }

/// <summary>
/// Appends one option to the picker's options list, keeping the order of the calls.
/// </summary>
private static void AddSelectorOption(string id, string label, ref TriggerTypePickerDefinition picker)
    {
        picker.options.Add(new SelectorOption(id, label));
    }

/// <summary>
/// Clamps before casting, so out-of-range values saturate instead of wrapping: 300 gives 255 and -5
/// gives 0.
/// </summary>
internal static byte ClampToByte(int value) => (byte)Math.Clamp(value, byte.MinValue, byte.MaxValue);

/// <summary>
/// Returns a path relative to baseDir/Data/Video with forward slashes, or null when the folder is
/// missing, no .mp4 exists or any file-system call throws. The default test path wins whenever that
/// file exists. Otherwise it takes whichever .mp4 the recursive search lists first, so with several
/// videos the pick depends on enumeration order. For example, a file at Data/Video/intro/clip.mp4
/// yields "intro/clip.mp4".
/// </summary>
internal static string? FindTestVideoPath(string baseDir)
    {
        string videoRoot = Path.Combine(baseDir, "Data", "Video");
        if (!Directory.Exists(videoRoot))
            return null;

        try
        {
            // The default path is written with forward slashes, so it is converted to the platform
            // separator before being checked on disk, but it is returned in its original form.
            string defaultPath = Path.Combine(videoRoot, DefaultVideoPathForTesting.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(defaultPath))
                return DefaultVideoPathForTesting;

            string? firstVideo = Directory.GetFiles(videoRoot, "*.mp4", SearchOption.AllDirectories).FirstOrDefault();
            if (firstVideo == null)
                return null;

            string rootFull = Path.GetFullPath(videoRoot);
            string videoFull = Path.GetFullPath(firstVideo);
            // Both paths are made absolute before comparing, and the prefix check ignores case. A
            // found file is kept only if it sits under the video root, which is what makes the
            // substring below valid.
            if (!videoFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                return null;

            // Cuts the root prefix and any leading separator; if the full path is no longer than
            // the root, it falls back to the bare file name.
            string relative = videoFull.Length > rootFull.Length
                ? videoFull.Substring(rootFull.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : Path.GetFileName(firstVideo);
            return relative?.Replace('\\', '/');
        }
        catch
        {
            return null;
        }
    }

/// <summary>
/// Splits a window rectangle into a 22-pixel header, then two columns with 20-pixel headers,
/// divided by a 4-pixel splitter centred at half the width. For a window at (100,50) sized 400x300,
/// content starts at y=72 with height 278. The splitter is (298,72,4,278), the left list is
/// (100,92,200,258) and the right list is (302,92,196,258).
/// </summary>
private struct FlagsWindowLayout
    {
        public Rectangle WindowRect { get; }
        public Rectangle HeaderRect { get; }
        public Rectangle SplitterRect { get; }
        public Rectangle LeftHeaderRect { get; }
        public Rectangle LeftListRect { get; }
        public Rectangle RightHeaderRect { get; }
        public Rectangle RightListRect { get; }

        public FlagsWindowLayout(Rectangle windowRect)
        {
            WindowRect = windowRect;

            HeaderRect = new Rectangle(windowRect.X, windowRect.Y, windowRect.Width, 22);

            int contentY = windowRect.Y + 22;
            int contentHeight = windowRect.Height - 22;
            int splitterX = windowRect.X + windowRect.Width / 2;
            int splitterWidth = 4;
            SplitterRect = new Rectangle(splitterX - splitterWidth / 2, contentY, splitterWidth, contentHeight);

            // The left width runs to the splitter centre, and the right width is what remains
            // after the left part and the full splitter width. With an odd window width such as
            // 401, the left side gets 200 and the right side gets 197.
            int leftWidth = splitterX - windowRect.X;
            LeftHeaderRect = new Rectangle(windowRect.X, contentY, leftWidth, 20);
            LeftListRect = new Rectangle(windowRect.X, contentY + 20, leftWidth, contentHeight - 20);

            int rightWidth = windowRect.Width - leftWidth - splitterWidth;
            RightHeaderRect = new Rectangle(splitterX + splitterWidth / 2, contentY, rightWidth, 20);
            RightListRect = new Rectangle(splitterX + splitterWidth / 2, contentY + 20, rightWidth, contentHeight - 20);
        }
    }

    /// <summary>
    /// Orders strings so that runs of digits compare by numeric value and other characters compare
    /// case-insensitively one at a time. A null sorts before any string. For example, "item2" comes
    /// before "item10", because after the shared "item" the numbers 2 and 10 are compared.
    /// </summary>
    private sealed class NaturalStringComparer : IComparer<string?>
    {
        public static readonly NaturalStringComparer Instance = new NaturalStringComparer();

        public int Compare(string? x, string? y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            int ix = 0, iy = 0;

            while (ix < x.Length && iy < y.Length)
            {
                // A number is only read when both strings have a digit at the current position; a
                // digit against a letter is compared as ordinary characters.
                if (char.IsDigit(x[ix]) && char.IsDigit(y[iy]))
                {
                    int numX = 0;
                    while (ix < x.Length && char.IsDigit(x[ix]))
                    {
                        numX = numX * 10 + (x[ix] - '0');
                        ix++;
                    }

                    int numY = 0;
                    while (iy < y.Length && char.IsDigit(y[iy]))
                    {
                        numY = numY * 10 + (y[iy] - '0');
                        iy++;
                    }

                    // Equal values, such as "01" against "1", let the scan continue, and the final
                    // length check later decides the order.
                    if (numX != numY)
                        return numX.CompareTo(numY);
                }
                else
                {
                    // Each character is lower-cased with invariant culture before comparing, so
                    // "Abc" and "abc" compare as equal.
                    char cx = char.ToLowerInvariant(x[ix]);
                    char cy = char.ToLowerInvariant(y[iy]);
                    if (cx != cy)
                        return cx.CompareTo(cy);
                    ix++;
                    iy++;
                }
            }

            // Reached when one string runs out or every compared part is equal; the shorter one
            // sorts first, so "a1" comes before "a01", and equal lengths give 0.
            return x.Length.CompareTo(y.Length);
        }
    }

    /// <summary>
    /// A class rather than a struct, so an element taken from _editorPaletteWindows and changed is
    /// changed in the list itself. Each instance holds one palette's bounds, scroll position, drag
    /// and resize state, and hovered sprite.
    /// </summary>
    private sealed class PaletteWindow
    {
        public string Source { get; set; } = string.Empty;
        public Rectangle Bounds { get; set; }
        public int Scroll { get; set; }
        public bool Dragging { get; set; }
        public bool Resizing { get; set; }
        public Point DragOffset { get; set; }
        public Point ResizeStartMouse { get; set; }
        public Point ResizeStartSize { get; set; }
        public Point DragStartScreenPos { get; set; }
        public Rectangle DragStartBounds { get; set; }
        public string? HoverSpriteName { get; set; }
    }
    /// <summary>
    /// Holds the same drag, resize and scroll state as PaletteWindow but without a source or hover;
    /// being a reference type, the single _outlinerWindow instance is changed in place.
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
    /// An immutable row description; constructor arguments left out keep their tile, item, animated
    /// or group references null.
    /// </summary>
    private readonly struct OutlinerEntry
    {
        public OutlinerEntryKind Kind { get; }
        public OutlinerSection Section { get; }
        public string Label { get; }
        public int Indent { get; }
        public Color Color { get; }
        public bool IsSelected { get; }
        public TileInstance? Tile { get; }
        public ItemEntity? Item { get; }
        public AnimatedEntity? AnimatedEntity { get; }
        public TileGroup? Group { get; }

        public OutlinerEntry(
            OutlinerEntryKind kind,
            OutlinerSection section,
            string label,
            int indent,
            Color color,
            bool isSelected,
            TileInstance? tile = null,
            ItemEntity? item = null,
            AnimatedEntity? animated = null,
            TileGroup? group = null)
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
    /// Read-only holder for the tile offset panel and its four plus and minus button rectangles and
    /// two row rectangles, filled only through its constructor.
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
}
