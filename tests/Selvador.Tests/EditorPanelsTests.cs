/*
 * Editor panels on the real game, started in a temporary copy of Data/ with a second room:
 * general settings fields, the quick palette's default place, groups made and undone from the
 * context menu saved with the room and read back, the tile info panel dragged by its header and
 * its place saved, a room exported through the file browser and imported into another room, and the
 * context menu of a tile outside room 0 listing the triggers aimed at that tile.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.UI;
using Selvador.World;
using Xunit;

namespace Selvador.Tests;

[Collection("Graphics")]
public sealed class EditorPanelsTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor switches to the temp folder, so Dispose can return to it.
    /// </summary>
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    private readonly string _temp = Directory.CreateTempSubdirectory("selvador-panels-").FullName;
    private readonly Take1Game _game;

    /// <summary>
    /// Each file under the build output's Data folder is copied into the temp folder, keeping its
    /// path relative to the base directory, so the copy sits under _temp/Data. game.json is then
    /// given a second, empty room. The temp folder becomes current before Take1Game is constructed,
    /// so the game reads and saves there. Five frames let it start, and two more follow entering
    /// the editor.
    /// </summary>
    public EditorPanelsTests()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(_temp, Path.GetRelativePath(AppContext.BaseDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(_temp, "Data/game.json")))!;
        // The round trip through text yields a node with no parent. A node that is already an
        // element of roomMaps could not be added to that array a second time.
        var second = JsonNode.Parse(json["roomMaps"]![0]!.ToJsonString())!;
        second["roomId"] = 1;
        second["tiles"] = new JsonArray();
        json["roomMaps"]!.AsArray().Add(second);
        File.WriteAllText(Path.Combine(_temp, "Data/game.json"), json.ToJsonString());
        Directory.SetCurrentDirectory(_temp);
        _game = new Take1Game();
        GameStartTests.RunFrames(_game, 5);
        Call("SetEditorMode", true);
        GameStartTests.RunFrames(_game, 2);
    }

    public void Dispose()
    {
        // The game is disposed and the old directory restored before the temp folder is deleted
        // with everything in it.
        _game.Dispose();
        Directory.SetCurrentDirectory(_previousDirectory);
        Directory.Delete(_temp, true);
    }

    private object? Call(string name, params object?[] args)
        => typeof(Take1Game).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_game, args);

    private void Set(string name, object? value)
        => typeof(Take1Game).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(_game, value);

    /// <summary>
    /// TileContextMenuAction is a private nested enum, so the action name is parsed into it by
    /// reflection; a default MouseState is passed as the mouse argument.
    /// </summary>
    private void ContextMenu(string action, Room room)
        => Call("ApplyTileContextMenuAction", Enum.Parse(typeof(Take1Game).GetNestedType("TileContextMenuAction", BindingFlags.NonPublic)!, action), room, new MouseState());

    private GameData Data => GameStartTests.Field<GameData>(_game, "_data");

    private Room RoomById(int id) => GameStartTests.Field<WorldManager>(_game, "_world").Rooms.First(r => r.Id == id);

    /// <summary>
    /// Loads game.json from disk, so asserts on it check what was written rather than the live
    /// GameData.
    /// </summary>
    private GameData Saved() => GameDataLoader.LoadFromFile(Path.Combine(_temp, "Data/game.json"));

    [Fact]
    public void MapWidthTakesDigitsOnlyAndIsSaved()
    {
        // "ab" has no digits and is not applied: the width reads 8 afterwards. Only the digits "9"
        // then change it, and the change is found in the saved file too.
        Set("_mapWidthEditing", true);
        Set("_mapWidthText", "ab");
        Call("FinishMapWidthEditing");
        Assert.Equal(8, Data.Settings.MapWidth);

        Set("_mapWidthEditing", true);
        Set("_mapWidthText", "9");
        Call("FinishMapWidthEditing");
        Assert.Equal(9, Saved().Settings.MapWidth);
    }

    [Fact]
    public void QuickPaletteStartsUnderTheTileInfoPanel()
    {
        var palette = (Rectangle)Call("GetQuickPaletteRect")!;
        var info = (Rectangle)Call("GetTileInfoPanelRect")!;
        // For example, an info panel at (10, 20) that is 100 high puts the palette at (10, 128).
        Assert.Equal(new Point(info.X, info.Bottom + 8), palette.Location);
    }

    [Fact]
    public void GroupAndUngroupFromTheContextMenuAreSavedWithTheRoom()
    {
        var room = RoomById(0);
        var selected = GameStartTests.Field<HashSet<TileInstance>>(_game, "_selectedTiles");
        // The group is made from the first two layer-2 tiles of room 0, so the copied data must
        // hold at least two.
        foreach (var tile in room.Map.Tiles.Where(t => t.Layer == 2).Take(2))
            selected.Add(tile);
        ContextMenu("Group", room);

        // The in-memory groups are cleared and rebuilt from the room map read back from disk, so
        // finding key 0 afterwards shows that the group was written to game.json.
        var groups = (System.Collections.IDictionary)GameStartTests.Field<object>(_game, "_tileGroups");
        groups.Clear();
        Call("LoadGroupsForRoom", room, Saved().RoomMaps.First(m => m.RoomId == 0));
        Assert.True(groups.Contains(0));

        // Ungroup works on the tile the context menu was opened for, so one of the grouped tiles
        // is set there first; the saved room map must then hold no groups at all.
        Set("_tileContextMenuTile", selected.First());
        ContextMenu("Ungroup", room);
        Assert.Null(Saved().RoomMaps.First(m => m.RoomId == 0).GroupsRaw);
    }

    [Fact]
    public void GroupingAWholeGroupWithAnotherTileNestsItOnceAndKeepsItsLookup()
    {
        var room = RoomById(0);
        // The first two tiles are grouped, then that group plus the third tile is grouped again.
        var tiles = room.Map.Tiles.Where(t => t.Layer == 2).Take(3).ToList();
        var selected = GameStartTests.Field<HashSet<TileInstance>>(_game, "_selectedTiles");
        selected.UnionWith(tiles.Take(2));
        ContextMenu("Group", room);
        selected.Add(tiles[2]);
        ContextMenu("Group", room);

        object Get(object group, string name) => group.GetType().GetProperty(name)!.GetValue(group)!;
        // _tileGroups maps key 0 to a dictionary of group lists. Exactly one list must hold
        // exactly one top group. Its only nested group is the first grouping, and its own Tiles
        // hold just the third tile. _tileToGroup must still map the first tile to that nested
        // group.
        var layers = (System.Collections.IDictionary)((System.Collections.IDictionary)GameStartTests.Field<object>(_game, "_tileGroups"))[0]!;
        var top = Assert.Single(Assert.Single(layers.Values.Cast<System.Collections.IList>()).Cast<object>());
        var nested = Assert.Single(((System.Collections.IList)Get(top, "NestedGroups")).Cast<object>());
        Assert.Equal(new[] { tiles[2] }, (List<TileInstance>)Get(top, "Tiles"));
        Assert.Same(nested, ((System.Collections.IDictionary)GameStartTests.Field<object>(_game, "_tileToGroup"))[tiles[0]]);
    }

    [Fact]
    public void TileInfoPanelIsDraggedByItsHeaderAndItsPlaceIsSaved()
    {
        // The press is 10, 5 inside the panel's header, and the drag point is 200 left and 100
        // down from the press. For a panel at (1400, 40), the press is at (1410, 45), the drag at
        // (1210, 145), and the panel ends at (1200, 140).
        var start = ((Rectangle)Call("GetTileInfoPanelRect")!).Location;
        var press = new MouseState(start.X + 10, start.Y + 5, 0, ButtonState.Pressed, default, default, default, default);
        var moved = new MouseState(start.X - 190, start.Y + 105, 0, ButtonState.Pressed, default, default, default, default);
        // The arguments are the current position, the current state and the previous state. The
        // first call sees a fresh press over a released button, the second a held button that has
        // moved.
        Call("UpdateEditorWindowDrag", press.Position, press, new MouseState());
        Call("UpdateEditorWindowDrag", moved.Position, moved, press);
        Call("SaveEditorDataIfChanged");

        Assert.Equal(start + new Point(-200, 100), ((Rectangle)Call("GetTileInfoPanelRect")!).Location);
        Assert.Equal(start.X - 200, JsonNode.Parse(File.ReadAllText("Data/editor.json"))!["tileInfoPanelX"]!.GetValue<int>());
    }

    [Fact]
    public void ExportedRoomImportsIntoAnotherRoomAndOtherFilesChangeNothing()
    {
        var browser = GameStartTests.Field<FileBrowserDialog>(_game, "_fileBrowserDialog");
        // Confirming the save dialog with the name "room" makes HandleRoomExport write room 0 to
        // room.json in the temp folder, the file imported below.
        browser.Open(FileBrowserMode.Save, _temp, "room");
        browser.Close(true);
        Call("HandleRoomExport", RoomById(0));

        var target = RoomById(1);
        // The room file first, then a file that is no room, which must leave the import alone.
        foreach (var file in new[] { "room.json", "Data/options.json" })
        {
            // The browser is opened on the file's folder, and its private _selectedFile is set as
            // if the file had been picked, before the dialog is confirmed.
            browser.Open(FileBrowserMode.Open, Path.Combine(_temp, Path.GetDirectoryName(file)!));
            typeof(FileBrowserDialog).GetField("_selectedFile", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(browser, Path.GetFileName(file));
            browser.Close(true);
            Call("HandleRoomImport", target);
        }

        // Room 0 must have tiles so that equal counts show the import copied them, both into the
        // saved file and into the live room 1. Importing options.json afterwards left them
        // unchanged.
        int sourceTiles = Data.RoomMaps.First(m => m.RoomId == 0).Tiles.Count;
        Assert.NotEqual(0, sourceTiles);
        Assert.Equal(sourceTiles, Saved().RoomMaps.First(m => m.RoomId == 1).Tiles.Count);
        Assert.Equal(sourceTiles, target.Map.Tiles.Count);
    }

    [Fact]
    public void ContextMenuOnATileOfAnotherRoomThanRoomZeroListsTheTriggersAimedAtIt()
    {
        GameStartTests.Field<WorldManager>(_game, "_world").SetCurrentRoom(1);
        var room = RoomById(1);
        // Room 1 was created with no tiles, so this is its only tile; the trigger's TileId names
        // room 1, tile 0.
        room.Map.AddTile(new TileInstance("", 100, 100, 2) { Kind = TileKind.Rect, ShapeWidth = 40, ShapeHeight = 40 });
        Data.Triggers.Triggers.Add(new TriggerData { Id = "hide", Actions = { new TriggerActionData { TileId = "room:1:tile:0" } } });

        // Right-click on the tile's middle, found on screen as the editor draws the room.
        float zoom = GameStartTests.Field<float>(_game, "_editorZoom");
        // The tile's middle is 100 + 40 / 2 = 120 on each axis in room coordinates. It is shifted
        // by the room's draw offset, scaled by the zoom and added to the room's origin on screen.
        // With zoom 2, an offset of 0 and an origin of (300, 200), the click lands at (540, 440).
        var screen = (Vector2)Call("GetEditorRoomOrigin", room, zoom)! + (new Vector2(120, 120) + (Vector2)Call("GetRoomDrawOffset", room)!) * zoom;
        var mouse = new Microsoft.Xna.Framework.Input.MouseState((int)screen.X, (int)screen.Y, 0, default, default, default, default, default);
        Assert.True((bool)Call("TryHandleTileContextMenuRightClick", room, screen.ToPoint(), false, mouse)!);

        var triggers = (System.Collections.IEnumerable)Call("BuildContextMenuAssociatedTriggers")!;
        Assert.Single(triggers);
    }
}
