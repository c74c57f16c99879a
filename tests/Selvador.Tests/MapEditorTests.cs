/*
 * Map editor jobs driven through the real Take1Game: its own private methods are called by
 * reflection where mouse or keyboard input cannot be injected, and results are read back from the
 * live room and from Data/game.json. Each game test runs in a temporary copy of Data/. The undo
 * history rules (limit, order, redo branch, session file) are tested on MapEditorUndoHistory.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Editor;
using Selvador.Entities;
using Selvador.World;
using Xunit;

namespace Selvador.Tests
{
    [Collection("Graphics")]
    public sealed class MapEditorTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Field initializers run before the constructor body, so the temp copy is current before
        /// Take1Game is created and loads from it.
        /// </summary>
        private readonly TempDataFolder _data = new();
        private readonly Take1Game _game;

        public MapEditorTests()
        {
            _game = new Take1Game();
            GameStartTests.RunFrames(_game, 3);
        }

        /// <summary>
        /// The game is disposed before the temp copy is removed and the previous directory
        /// restored.
        /// </summary>
        public void Dispose()
        {
            _game.Dispose();
            _data.Dispose();
        }

        private object? Call(string name, params object?[] args)
            => typeof(Take1Game).GetMethod(name, Private)!.Invoke(_game, args);

        private void Set(string name, object? value) => typeof(Take1Game).GetField(name, Private)!.SetValue(_game, value);

        /// <summary>
        /// Parses the value into the type of the method's parameter at that index, so a private
        /// enum can be passed without naming it.
        /// </summary>
        private static object EnumArg(string method, int index, string value)
            => Enum.Parse(typeof(Take1Game).GetMethod(method, Private)!.GetParameters()[index].ParameterType, value);

        private Room CurrentRoom => GameStartTests.Field<WorldManager>(_game, "_world").CurrentRoom;

        private Point BackBuffer => new Point(_game.GraphicsDevice.PresentationParameters.BackBufferWidth, _game.GraphicsDevice.PresentationParameters.BackBufferHeight);

        /// <summary>
        /// Read relative to the current directory, which is the temp copy of Data.
        /// </summary>
        private static string SavedGame => File.ReadAllText("Data/game.json");

        // Enters the editor and drops a 16x16 Rect shape at the centre of the view, where the
        // current room's centre sits while the view is not panned.
        private TileInstance PlaceRectAtViewCentre()
        {
            Call("SetEditorMode", true);
            GameStartTests.RunFrames(_game, 1);
            Set("_editorTileTool", Enum.Parse(typeof(Take1Game).GetNestedType("EditorTileTool", BindingFlags.NonPublic)!, "Rect"));
            var room = CurrentRoom;
            // The tile is created at Vector2.Zero; its place is decided when the drag is released.
            var tile = (TileInstance)Call("CreatePlacementTile", Vector2.Zero, false)!;
            Call("BeginPlacementDrag", EnumArg("BeginPlacementDrag", 0, "Tile"), tile);
            // A pressed previous state and a released current state at the same point make
            // HandlePlacementDrag see a release there, which drops the tile.
            Set("_prevMouseState", new MouseState(800, 482, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Call("HandlePlacementDrag", room, new MouseState(800, 482, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Contains(tile, room.Map.Tiles);
            return tile;
        }

        [Fact]
        public void EnteringTheEditorSavesPendingEditsAndResizesTheWindowAndLeavingRestoresIt()
        {
            // The game starts at 1280x720. Entering the editor switches to 1600x900 and writes the
            // pending tile at x 77; the regex allows the saved JSON with or without a space after
            // the colon. Leaving restores 1280x720 and clears the undo history to null.
            Assert.Equal(new Point(1280, 720), BackBuffer);
            CurrentRoom.Map.AddTile(new TileInstance("", 77, 88, 3) { Kind = TileKind.Rect, ShapeWidth = 16, ShapeHeight = 16 });
            Set("_editorDirty", true);

            Call("SetEditorMode", true);
            Assert.Equal(new Point(1600, 900), BackBuffer);
            Assert.Matches("\"x\": ?77", SavedGame);

            Call("SetEditorMode", false);
            Assert.Equal(new Point(1280, 720), BackBuffer);
            Assert.Null(GameStartTests.Field<MapEditorUndoHistory?>(_game, "_mapEditorUndoHistory"));
        }

        [Fact]
        public void ArrowNavigationMovesToTheNeighbourRoom()
        {
            Call("SetEditorMode", true);
            int before = CurrentRoom.Id;
            // Moving East takes the editor to the room whose id is one higher than the current
            // one.
            Call("TryMoveRoom", EnumArg("TryMoveRoom", 0, "East"));
            Assert.Equal(before + 1, CurrentRoom.Id);
        }

        [Fact]
        public void SpecialDropdownPicksTheShapeToolAndRoomToPngWritesTheRoomImage()
        {
            Call("SetEditorMode", true);
            var button = (Rectangle)Call("GetSpecialDropdownButtonRect")!;
            // The first click on the button's centre opens the list, and a click on the centre of
            // the Ellipse entry's rect picks that tool.
            Assert.True((bool)Call("TryHandleSpecialDropdownClick", button.Center)!);
            // Each layout entry is a (tool, label, rect) tuple of the game's private tool enum.
            var items = ((System.Collections.IEnumerable)Call("GetSpecialDropdownItemLayout", Call("GetSpecialDropdownListRect"))!).Cast<object>();
            var ellipse = items.First(i => i.GetType().GetField("Item1")!.GetValue(i)!.ToString() == "Ellipse");
            Call("TryHandleSpecialDropdownClick", ((Rectangle)ellipse.GetType().GetField("Item3")!.GetValue(ellipse)!).Center);
            Assert.Equal("Ellipse", GameStartTests.Field<object>(_game, "_editorTileTool").ToString());

            Call("ExportRoomToPng");
            // Exactly one PNG must appear in Data/screenshots, named with the room id as four
            // digits: room 7 gives "room 0007".
            var png = Assert.Single(Directory.GetFiles("Data/screenshots", "*.png"));
            Assert.Contains($"room {CurrentRoom.Id:D4}", png);
        }

        [Fact]
        public void PlacedTileIsSelectedAndSavedForTheNextStart()
        {
            var tile = PlaceRectAtViewCentre();
            Assert.Same(tile, GameStartTests.Field<TileInstance?>(_game, "_selectedTile"));
            int roomId = CurrentRoom.Id;
            int count = CurrentRoom.Map.Tiles.Count;
            Call("SetEditorMode", false);

            // A second game started in the same folder reads the saved game.json and must find the
            // same tile count and a Rect at the placed spot.
            using var next = new Take1Game();
            GameStartTests.RunFrames(next, 3);
            Assert.True(GameStartTests.Field<WorldManager>(next, "_world").TryGetRoom(roomId, out var reloaded));
            Assert.Equal(count, reloaded.Map.Tiles.Count);
            Assert.Contains(reloaded.Map.Tiles, t => t.Kind == TileKind.Rect && t.X == tile.X && t.Y == tile.Y);
        }

        [Fact]
        public void CtrlZUndoesThePlacementAndCtrlYRedoesIt()
        {
            PlaceRectAtViewCentre();
            int placed = CurrentRoom.Map.Tiles.Count;
            // The first Ctrl+Z removes the placed tile. A second Ctrl+Z changes nothing further,
            // and Ctrl+Y puts the tile back.
            Call("TryHandleMapEditorUndoRedoHotkeys", CurrentRoom, new KeyboardState(Keys.LeftControl, Keys.Z));
            Assert.Equal(placed - 1, CurrentRoom.Map.Tiles.Count);
            Call("TryHandleMapEditorUndoRedoHotkeys", CurrentRoom, new KeyboardState(Keys.LeftControl, Keys.Z));
            Assert.Equal(placed - 1, CurrentRoom.Map.Tiles.Count);
            Call("TryHandleMapEditorUndoRedoHotkeys", CurrentRoom, new KeyboardState(Keys.LeftControl, Keys.Y));
            Assert.Equal(placed, CurrentRoom.Map.Tiles.Count);
        }

        [Fact]
        public void ContextMenuLockLocksTheTileAndSavesIt()
        {
            var tile = PlaceRectAtViewCentre();
            Set("_tileContextMenuTile", tile);
            Call("ApplyTileContextMenuAction", EnumArg("ApplyTileContextMenuAction", 0, "Lock"), CurrentRoom, new MouseState());
            Assert.True(tile.Locked);
            Assert.Matches("\"locked\": ?true", SavedGame);
        }

        [Fact]
        public void CtrlZOfALaterChangeKeepsTheCropOfATile()
        {
            var tile = PlaceRectAtViewCentre();
            // The crop is committed with SaveCurrentRoomMap before the lock. Undoing the lock
            // therefore returns to a state that keeps CropWidth 15 while Locked goes back to
            // false.
            tile.CropWidth = 15;
            Call("SaveCurrentRoomMap", CurrentRoom, true);
            Set("_tileContextMenuTile", tile);
            Call("ApplyTileContextMenuAction", EnumArg("ApplyTileContextMenuAction", 0, "Lock"), CurrentRoom, new MouseState());
            Call("TryHandleMapEditorUndoRedoHotkeys", CurrentRoom, new KeyboardState(Keys.LeftControl, Keys.Z));
            Assert.Contains(CurrentRoom.Map.Tiles, t => t.CropWidth == 15 && !t.Locked);
        }
        [Fact]
        public void DeleteRemovesTheSelectedItemNotAnOverlappingOne()
        {
            Call("SetEditorMode", true);
            var room = CurrentRoom;
            var data = GameStartTests.Field<GameData>(_game, "_data");
            var items = new List<ItemEntity>();
            // The two pickable items are 4 pixels apart with 16x16 rects, so they overlap. Each is
            // added both to the game data and to the live room.
            foreach (var (id, at) in new[] { ("first", new Vector2(100, 100)), ("second", new Vector2(96, 96)) })
            {
                data.Entities.Add(new EntityData { Id = id, RoomId = room.Id, X = at.X, Y = at.Y, Pickable = true });
                items.Add(new ItemEntity(id, id, "", "", room.Id, at, null!, new Rectangle(0, 0, 16, 16)));
                room.Entities.Add(items[^1]);
            }
            Set("_selectedItem", items[0]);
            // The Delete key is held while the first item is selected; only that item may go.
            Call("HandleItemEditor", room, new MouseState(800, 482, 0, default, default, default, default, default), new KeyboardState(Keys.Delete), false, false, true, true);
            Assert.DoesNotContain(items[0], room.Entities);
            Assert.Contains(items[1], room.Entities);
            // Intersect keeps only these two ids, so other entities in the copied data do not
            // affect the check.
            Assert.Equal(new[] { "second" }, data.Entities.Select(e => e.Id).Intersect(new[] { "first", "second" }));
        }

        [Fact]
        public void ReleasingAPlacementDragOverTheOpenFlagsWindowPlacesNoTile()
        {
            Call("SetEditorMode", true);
            var windows = GameStartTests.Field<object>(_game, "_visibleWindows");
            // The Flags kind is added straight to the private set of visible windows, which opens
            // the window without a click.
            windows.GetType().GetMethod("Add")!.Invoke(windows, new[] { Enum.Parse(typeof(Take1Game).GetNestedType("EditorWindowKind", BindingFlags.NonPublic)!, "Flags") });
            // The view centre, where the room lies, is inside the window's default bounds.
            Assert.True(GameStartTests.Field<Rectangle>(_game, "_flagsWindowBounds").Contains(800, 482));
            int count = CurrentRoom.Map.Tiles.Count;
            Call("BeginPlacementDrag", EnumArg("BeginPlacementDrag", 0, "Tile"), new TileInstance("", 0, 0, 2) { Kind = TileKind.Rect, ShapeWidth = 16, ShapeHeight = 16 });
            Set("_prevMouseState", new MouseState(800, 482, 0, ButtonState.Pressed, default, default, default, default));
            Call("HandlePlacementDrag", CurrentRoom, new MouseState(800, 482, 0, default, default, default, default, default));
            Assert.Equal(count, CurrentRoom.Map.Tiles.Count);
        }
    }

    /// <summary>
    /// These tests use no game and no graphics, only their own temp folder for the session file.
    /// </summary>
    public sealed class MapEditorUndoHistoryTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp folder, created before the history that writes into
        /// it.
        /// </summary>
        private readonly string _sessionFile = Path.Combine(Directory.CreateTempSubdirectory("selvador-undo-").FullName, "session.json");
        private readonly MapEditorUndoHistory _history;

        public MapEditorUndoHistoryTests()
        {
            _history = new MapEditorUndoHistory(_sessionFile);
            // Room 5 is tracked with Snap(0) as the base snapshot that the first undos return to.
            _history.ResetRoom(5, Snap(0));
        }

        public void Dispose() => Directory.Delete(Path.GetDirectoryName(_sessionFile)!, true);

        /// <summary>
        /// Each n gives a distinct small JSON byte array, and equal n gives equal content.
        /// </summary>
        private static byte[] Snap(int n) => System.Text.Encoding.UTF8.GetBytes($"{{\"n\":{n}}}");

        /// <summary>
        /// Gives null once there is nothing left to undo.
        /// </summary>
        private byte[]? Undo() => _history.TryUndo(out var s) ? s : null;

        [Fact]
        public void UndoAndRedoWalkTheSnapshotsInOrderAndStopAtTheEnds()
        {
            // After recording 1 and 2, the undos give 1, then 0, then nothing; the redos then give
            // 1, then 2, then fail.
            _history.RecordCommitted(Snap(1));
            _history.RecordCommitted(Snap(2));
            Assert.Equal(Snap(1), Undo());
            Assert.Equal(Snap(0), Undo());
            Assert.Null(Undo());
            Assert.True(_history.TryRedo(out var redo));
            Assert.Equal(Snap(1), redo);
            Assert.True(_history.TryRedo(out _));
            Assert.False(_history.TryRedo(out _));
        }

        [Fact]
        public void ANewEditAfterUndoDropsTheRedoBranchAndARepeatedSnapshotAddsNoStep()
        {
            // With the history at 1 after an undo, recording Snap(1) again equals the current
            // snapshot: it adds no step and keeps the redo to 2. Recording 3 then drops that
            // branch, and undo walks 1, then 0.
            _history.RecordCommitted(Snap(1));
            _history.RecordCommitted(Snap(2));
            Undo();
            _history.RecordCommitted(Snap(1));
            Assert.True(_history.CanRedo);
            _history.RecordCommitted(Snap(3));
            Assert.False(_history.CanRedo);
            Assert.Equal(Snap(1), Undo());
            Assert.Equal(Snap(0), Undo());
        }

        [Fact]
        public void HistoryKeepsOnlyTheNewestMaxStepsSnapshots()
        {
            // Recording MaxSteps + 10 snapshots over the base leaves only Snap(11) through
            // Snap(MaxSteps + 10), MaxSteps snapshots in all. That allows MaxSteps - 1 undos,
            // ending at Snap(11), while Snap(0) and Snap(1) to Snap(10) are gone.
            for (int i = 1; i <= MapEditorUndoHistory.MaxSteps + 10; i++)
                _history.RecordCommitted(Snap(i));
            byte[]? last = null;
            int undos = 0;
            for (byte[]? s; (s = Undo()) != null; undos++)
                last = s;
            Assert.Equal(MapEditorUndoHistory.MaxSteps - 1, undos);
            Assert.Equal(Snap(11), last);
        }

        [Fact]
        public void SessionFileFollowsTheHistoryAndDisposeDeletesIt()
        {
            // Recording a step writes the session file, and the tracked room is still the 5 given
            // to ResetRoom. Dispose deletes the file and leaves nothing to undo.
            _history.RecordCommitted(Snap(1));
            Assert.True(File.Exists(_sessionFile));
            Assert.Equal(5, _history.TrackedRoomId);
            _history.Dispose();
            Assert.False(File.Exists(_sessionFile));
            Assert.False(_history.CanUndo);
        }
    }
}
