/*
 * Pause menu, options and save slots: the controller driven through a DemoInputManager in demo
 * mode (no window needed), and the options and slot files round-tripping. The files are relative
 * to the current directory, so each test runs in its own temporary directory.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Selvador.Core;
using Selvador.Data;
using Selvador.Player;
using Selvador.SaveLoad;
using Selvador.UI;
using Selvador.UI.PauseMenu;
using Selvador.World;
using Xunit;

namespace Selvador.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own temporary directory,
    /// input manager, menu state and options, and Dispose removes them again.
    /// </summary>
    public sealed class PauseMenuTests : IDisposable
    {
        /// <summary>
        /// This is read during field initialization, before the constructor moves into the
        /// temporary directory, so Dispose can move back to it.
        /// </summary>
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// The field initializer creates this directory before the constructor body runs, so it
        /// already exists when the constructor switches into it.
        /// </summary>
        private readonly string _tempDirectory = Directory.CreateTempSubdirectory("selvador-pause-").FullName;
        /// <summary>
        /// Press hands this object to the controller on every Update call, so whatever SetDemoInput
        /// holds is all the controller sees.
        /// </summary>
        private readonly DemoInputManager _input = new DemoInputManager();
        /// <summary>
        /// The controller gets this object, and the tests read MainIndex and Submenu from it
        /// directly or set Submenu to start inside a submenu.
        /// </summary>
        private readonly PauseMenuState _state = new PauseMenuState();
        /// <summary>
        /// Settings changes made by the controller show up here, where
        /// SettingsChangeVolumesAndLanguage checks them.
        /// </summary>
        private readonly GameOptionsData _options = new GameOptionsData();
        private readonly PauseMenuController _controller;

        public PauseMenuTests()
        {
            // The switch comes before the controller is built, so anything the controller or the
            // save services touch by relative path, such as Data/options.json and Data/Saves,
            // lands in the temporary directory.
            Directory.SetCurrentDirectory(_tempDirectory);
            // Demo mode makes the manager report whatever SetDemoInput was given last.
            _input.SetDemoMode(true);
            _controller = new PauseMenuController(_state, _options);
        }

        public void Dispose()
        {
            // The directory is left before it is deleted, because deleting the current working
            // directory can fail on some systems. The true argument removes the saved slots and
            // options files inside it as well.
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_tempDirectory, true);
        }

        // One frame with the given input held, then one frame with nothing held.
        private (bool Resumed, bool Quit, bool Load, int Slot) Press(DemoInput input)
        {
            _input.SetDemoInput(input);
            // Only the first frame's results are returned: resumed comes from the return value,
            // quit, load and slot come from out parameters, and the third out is discarded.
            bool resumed = _controller.Update(_input, out bool quit, out _, out bool load, out int slot);
            // Letting go for one frame means the next Press starts from nothing held, so two equal
            // presses in a row count as two. The results of this frame are thrown away.
            _input.SetDemoInput(default);
            _controller.Update(_input, out _, out _, out _, out _);
            return (resumed, quit, load, slot);
        }

        /// <summary>
        /// Each field gets a distinct value (room 7, a fractional X of 12.5, an entity inside a
        /// room snapshot, both kinds of flag), so a round trip that drops or swaps any of them
        /// fails an assertion.
        /// </summary>
        private static GameSaveState SampleState() => new GameSaveState
        {
            GameData = new GameData(),
            CurrentRoomId = 7,
            Flags = new FlagMemorySnapshot { IntFlags = { [3] = true }, NamedFlags = { ["intro_active"] = true } },
            Player = new PlayerStateSnapshot { Position = new Vector2(12.5f, 34f), Lives = 3 },
            RoomSnapshots = { new RoomStateSnapshot { RoomId = 7, Entities = { new EntityStateSnapshot { EntityId = "key", Position = new Vector2(5f, 6f) } } } }
        };

        [Fact]
        public void UpAndDownMoveThroughTheMainMenuAndWrap()
        {
            // MainIndex starts at 0, so one Up wraps around to the last item.
            Press(new DemoInput { Up = true });
            Assert.Equal(PauseMenuConstants.MainMenuItems.Length - 1, _state.MainIndex);
            Press(new DemoInput { Down = true });
            // From the last item, the first Down wraps to 0 and the second reaches 1.
            Press(new DemoInput { Down = true });
            Assert.Equal(1, _state.MainIndex);
        }

        [Fact]
        public void ChoosingResumeReturnsTrue()
        {
            // Jump selects, and index 0 is Resume.
            Assert.True(Press(new DemoInput { Jump = true }).Resumed);
        }

        [Fact]
        public void ChoosingQuitRequestsQuit()
        {
            // Up wraps to the last main item, which is Quit; Interact selects it just as Jump
            // does.
            Press(new DemoInput { Up = true });
            var result = Press(new DemoInput { Interact = true });
            Assert.True(result.Quit);
            Assert.False(result.Resumed);
        }

        [Fact]
        public void ChoosingASaveSlotCallsOnSaveSlotSelected()
        {
            // -1 marks that the callback was never called, since menu slots are numbered from 0.
            int savedSlot = -1;
            // The controller reports the chosen slot only through this callback, so here the test
            // stands in for the game.
            _controller.OnSaveSlotSelected = slot => savedSlot = slot;
            // Moving down to item 1 and selecting it opens the Save submenu.
            Press(new DemoInput { Down = true });
            Press(new DemoInput { Jump = true });
            Assert.Equal(PauseSubmenuKind.Save, _state.Submenu);
            // Two Downs reach slot index 2, so the callback receives 2.
            Press(new DemoInput { Down = true });
            Press(new DemoInput { Down = true });
            Press(new DemoInput { Jump = true });
            Assert.Equal(2, savedSlot);
        }

        [Fact]
        public void ChoosingAUsedLoadSlotRequestsItsLoad()
        {
            // Only slot 1 holds a save; null means no screenshot.
            SaveLoadService.Save(1, SampleState(), null);
            // Setting Submenu directly skips navigating through the main menu.
            _state.Submenu = PauseSubmenuKind.Load;
            // The cursor starts on slot 0, which is empty, so selecting it must not request a
            // load.
            Assert.False(Press(new DemoInput { Jump = true }).Load);
            Press(new DemoInput { Down = true });
            // Down reaches slot 1, the used one. Load carries the request and Slot its number;
            // doing the actual load is left to the caller.
            var result = Press(new DemoInput { Jump = true });
            Assert.True(result.Load);
            Assert.Equal(1, result.Slot);
        }

        [Fact]
        public void SettingsChangeVolumesAndLanguage()
        {
            // The rows, as the steps show, are music volume, then sound-effects volume, then
            // language, and Left and Right change the value of the current row.
            _state.Submenu = PauseSubmenuKind.Settings;
            // One Left takes music from its default of 100 down to 90, a step of 10.
            Press(new DemoInput { MoveLeft = true });
            Press(new DemoInput { Down = true });
            // Two Lefts take sound effects from 100 down to 80.
            Press(new DemoInput { MoveLeft = true });
            Press(new DemoInput { MoveLeft = true });
            Press(new DemoInput { Down = true });
            // One Right moves the language from the default ENGLISH to the next entry, FRENCH.
            Press(new DemoInput { MoveRight = true });
            Assert.Equal(90, _options.MusicVolume);
            Assert.Equal(80, _options.SfxVolume);
            Assert.Equal("FRENCH", _options.Language);
        }

        [Fact]
        public void OptionsRoundTripThroughTheirFile()
        {
            // Every field is set away from the defaults seen in BrokenOptionsFileGivesDefaults, so
            // a field that is not written or not read back fails the tuple comparison.
            GameOptionsStorage.Save(new GameOptionsData { Language = "GERMAN", MusicVolume = 30, SfxVolume = 70, AllowMapEditor = true, SkipLoadingScreen = true });
            var loaded = GameOptionsStorage.Load();
            Assert.Equal(("GERMAN", 30, 70, true, true), (loaded.Language, loaded.MusicVolume, loaded.SfxVolume, loaded.AllowMapEditor, loaded.SkipLoadingScreen));
        }

        [Fact]
        public void BrokenOptionsFileGivesDefaults()
        {
            Directory.CreateDirectory("Data");
            // The JSON is cut off mid-value and has no closing brace.
            File.WriteAllText("Data/options.json", "{ \"musicVolume\": ");
            var loaded = GameOptionsStorage.Load();
            // Load falls back to the defaults instead of throwing.
            Assert.Equal(("ENGLISH", 100, 100), (loaded.Language, loaded.MusicVolume, loaded.SfxVolume));
        }

        [Fact]
        public void SlotRoundTripKeepsStateVectorsAndScreenshot()
        {
            // These are arbitrary bytes; the screenshot is only compared byte for byte, never
            // decoded.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            SaveLoadService.Save(2, SampleState(), png);
            // Load returns a nullable value, and null would mean the slot could not be read.
            var loaded = SaveLoadService.Load(2);
            Assert.NotNull(loaded);
            Assert.Equal(7, loaded.Value.State.CurrentRoomId);
            Assert.NotNull(loaded.Value.State.GameData);
            // Vectors are compared exactly, so the save format must keep fractional parts such as
            // 12.5.
            Assert.Equal(new Vector2(12.5f, 34f), loaded.Value.State.Player!.Position);
            Assert.Equal(new Vector2(5f, 6f), loaded.Value.State.RoomSnapshots[0].Entities[0].Position);
            Assert.True(loaded.Value.State.Flags!.IntFlags[3]);
            // The screenshot comes back through GetSlotInfo, not through Load.
            Assert.Equal(png, SaveLoadService.GetSlotInfo(2, false).ScreenshotPng);
        }

        [Fact]
        public void DamagedSlotReadsAsEmpty()
        {
            SaveLoadService.Save(3, SampleState(), null);
            // This confirms the slot exists before its file is damaged.
            Assert.True(SaveLoadService.GetSlotInfo(3, false).Exists);
            // Slot 3 is stored in slot4.json, so this overwrites slot 3's file with broken JSON.
            File.WriteAllText("Data/Saves/slot4.json", "{ \"currentRoomId\": [ garbage");
            // Called with true after the damage, GetSlotInfo reports the slot as missing instead
            // of throwing.
            Assert.False(SaveLoadService.GetSlotInfo(3, true).Exists);
            // Loading a damaged slot gives null.
            Assert.Null(SaveLoadService.Load(3));
        }
    }

    /// <summary>
    /// The whole save/load job in the real game: a slot saved through OnSaveSlotSelected as
    /// Take1Game wires it, the state changed, then the slot read back through ApplySavedState.
    /// </summary>
    [Collection("Graphics")]
    public sealed class PauseMenuGameTests : IDisposable
    {
        /// <summary>
        /// The world has two floored rooms side by side, one pickable, droppable key in room 0 at x
        /// 60, and a trigger that sets the flag got when the player gets the key.
        /// </summary>
        private const string WorldJson = """
        {
          "settings": { "mapWidth": 2, "mapHeight": 1, "startRoomId": 0, "startX": 120, "startY": 200 },
          "roomMaps": [
            { "roomId": 0, "width": 480, "height": 270, "tiles": [ { "kind": "rect", "x": 13, "y": 241, "width": 454, "height": 16, "layer": 2 } ] },
            { "roomId": 1, "width": 480, "height": 270, "tiles": [ { "kind": "rect", "x": 13, "y": 241, "width": 454, "height": 16, "layer": 2 } ] } ],
          "entities": [ { "id": "key", "roomId": 0, "x": 60, "y": 225, "sprite": { "src": { "x": 32, "w": 16, "h": 16 } }, "pickable": true, "droppable": true } ],
          "triggers": { "triggers": [ { "id": "gets", "events": [ { "triggerEvent": "player_gets_item", "targetEntityId": "key" } ], "actions": [ { "type": "set_flag", "entityId": "got" } ] } ] }
        }
        """;

        /// <summary>
        /// WorldJson is written into a temporary Data folder by a field initializer, which runs
        /// before the constructor, so the game starts from this world.
        /// </summary>
        private readonly TempDataFolder _data = new(WorldJson);
        private readonly Take1Game _game;

        public PauseMenuGameTests()
        {
            _game = new Take1Game();
            _game.MaxElapsedTime = _game.TargetElapsedTime; // one 1/60 s update per RunOneFrame, however slow the machine
            // 120 frames let startup finish before any test acts.
            GameStartTests.RunFrames(_game, 120);
        }

        public void Dispose()
        {
            // The game is disposed before its data folder is removed.
            _game.Dispose();
            _data.Dispose();
        }

        /// <summary>
        /// This reads a private field of the game by name.
        /// </summary>
        private T Get<T>(string field) => GameStartTests.Field<T>(_game, field);

        // Teleports the player as the debug monitor does, then interacts as UpdateGame does.
        private void InteractAt(int roomId, float x)
        {
            // The method is not public, so it is invoked by reflection. A y of 230 puts the player
            // just above the floor, whose top is at 241.
            typeof(Take1Game).GetMethod("ApplyDebugMonitorTeleport", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_game, new object[] { roomId, x, 230f });
            GameStartTests.RunFrames(_game, 20);
            // The room used is whichever is current after the teleport and the 20 settling frames.
            typeof(Take1Game).GetMethod("HandleInteract", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_game, new object[] { Get<WorldManager>("_world").CurrentRoom! });
            GameStartTests.RunFrames(_game, 60);
        }

        private void Load(int slot)
        {
            // The ! assumes the slot exists; a missing slot would throw here.
            _game.ApplySavedState(SaveLoadService.Load(slot)!.Value.State);
            // Two frames let the restored state take effect before the assertions run.
            GameStartTests.RunFrames(_game, 2);
        }

        /// <summary>
        /// This lists the ids of the rooms whose entities include the given id; an empty list means
        /// no room holds it, as when the item is in the inventory.
        /// </summary>
        private List<int> RoomsHolding(string entityId)
            => Get<WorldManager>("_world").Rooms.Where(r => r.Entities.Any(e => e.Id == entityId)).Select(r => r.Id).ToList();

        [Fact]
        public void LoadingASavedSlotBringsBackRoomPlayerInventoryFlagsAndMovedItems()
        {
            // The callback that Take1Game installs is called directly, without opening the menu.
            var save = Get<PauseMenuController>("_pauseMenuController").OnSaveSlotSelected!;
            // x 62 is beside the key at 60, so Interact picks it up and the trigger sets got.
            InteractAt(0, 62);
            Assert.True(Get<FlagMemory>("_flags").IsSet("got"));
            Vector2 heldAt = Get<Selvador.Player.Player>("_player").Position;
            // Slot 1 records room 0, the key held and got set.
            save(1);

            // In room 1, with the key held and nothing else in reach, Interact drops the key
            // there.
            InteractAt(1, 300);
            // Slot 2 differs from slot 1 in every field the test later checks.
            Get<FlagMemory>("_flags").Set("got", false);
            save(2);

            Load(1);
            Assert.Equal(0, Get<WorldManager>("_world").CurrentRoomId);
            Assert.Equal(heldAt, Get<Selvador.Player.Player>("_player").Position);
            Assert.Equal("key", Get<InventoryModel>("_inventory").GetSlot(0)?.Id);
            // The key is held, so no room may still list it; loading must not leave a copy of the
            // held key in a room.
            Assert.Empty(RoomsHolding("key"));
            Assert.True(Get<FlagMemory>("_flags").IsSet("got"));

            // Loading slot 2 after slot 1 checks that a load replaces the state instead of
            // merging: the key leaves the inventory and is back in room 1 only.
            Load(2);
            Assert.Equal(1, Get<WorldManager>("_world").CurrentRoomId);
            Assert.Null(Get<InventoryModel>("_inventory").GetSlot(0));
            Assert.Equal(new List<int> { 1 }, RoomsHolding("key"));
            Assert.False(Get<FlagMemory>("_flags").IsSet("got"));
        }

        [Fact]
        public void LoadingASlotSavedInMidJumpGoesOnWithTheSameJump()
        {
            // This is the game's own input manager, switched to demo mode so the jump can be
            // scripted.
            var input = Get<DemoInputManager>("_input");
            input.SetDemoMode(true);
            input.SetDemoInput(new DemoInput { Jump = true });
            // Holding Jump for four frames leaves the player in mid-air.
            GameStartTests.RunFrames(_game, 4);
            input.SetDemoInput(default);
            // The save happens just after Jump is released, and y is recorded two frames later.
            Get<PauseMenuController>("_pauseMenuController").OnSaveSlotSelected!(1);
            GameStartTests.RunFrames(_game, 2);
            float y = Get<Selvador.Player.Player>("_player").Position.Y;

            // 60 frames let the jump finish. Load then runs the same two frames after restoring,
            // so y matches only if the jump's motion was saved, not just the position.
            GameStartTests.RunFrames(_game, 60);
            Load(1);
            Assert.Equal(y, Get<Selvador.Player.Player>("_player").Position.Y);
        }
    }
}
