/*
 * Triggers, presentations, the end-game projector, demo mode, room recording and the film strip in
 * the real game: a world of two rooms whose game.json holds a trigger for each job is written into
 * a temporary Data folder, Take1Game runs from there frame by frame, the key-bound triggers are
 * fired through the game's own TriggerSystem (FireTriggerById) and input goes through its
 * DemoInputManager.
 */
using System.Reflection;
using Selvador.Core;
using Selvador.Entities;
using Selvador.Player;
using Selvador.Triggers;
using Selvador.UI;
using Selvador.World;
using Xunit;
using PlayerCharacter = Selvador.Player.Player;

namespace Selvador.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, so no two games hold a GL context at
/// once and none share the process-wide state these tests reach into, such as MonoGame's static
/// keyboard list, the media player and the working directory.
/// </summary>
[Collection("Graphics")]
public sealed class TriggerTests : IDisposable
{
    /// <summary>
    /// Two rooms side by side (mapWidth 2), with the player starting in room 0 at x 120 on a floor
    /// rect whose top is y 241. Triggers with no events are only reached through Fire. The three
    /// rect triggers share one area, x 200 to 220 and y 150 to 241. k_again is listed before k, so
    /// k_again can only see the k_once flag on a later press, not in the same pass that sets it.
    /// </summary>
    private const string WorldJson = """
    {
      "settings": { "mapWidth": 2, "mapHeight": 1, "startRoomId": 0, "startX": 120, "startY": 200, "screenChangeFadeMs": 100 },
      "roomMaps": [
        { "roomId": 0, "width": 480, "height": 270, "tiles": [ { "kind": "rect", "x": 13, "y": 241, "width": 454, "height": 16, "layer": 2 },
            { "spriteName": "ground_tile_0", "x": 400, "y": 100, "modifiable": 1 } ] },
        { "roomId": 1, "width": 480, "height": 270, "tiles": [ { "kind": "rect", "x": 13, "y": 241, "width": 454, "height": 16, "layer": 2 } ] } ],
      "entities": [
        { "id": "key", "roomId": 0, "x": 60, "y": 225, "sprite": { "src": { "x": 32, "w": 16, "h": 16 } }, "pickable": true },
        { "id": "sign", "roomId": 0, "x": 380, "y": 225, "sprite": { "src": { "x": 32, "w": 16, "h": 16 } } } ],
      "presentations": [
        { "id": "intro", "sequence": [ { "style": "fade in-out", "speed": 0.1, "waitTime": 0.2, "text": "ONE" }, { "style": "scroll-up", "speed": 40, "waitTime": 0.1, "text": "TWO" } ] },
        { "id": "over", "sequence": [ { "style": "fade in-out", "speed": 0.1, "waitTime": 0.1, "text": "GAME OVER" } ] } ],
      "dialogueList": [ { "id": "hi", "speech": [ { "source": 0, "text": "HI" } ] } ],
      "dialogueSources": [ "player" ],
      "triggers": { "triggers": [
        { "id": "load", "events": [ { "triggerEvent": "on_game_load" } ], "actions": [ { "type": "set_flag", "entityId": "loaded" } ] },
        { "id": "off", "enabled": false, "events": [ { "triggerEvent": "on_game_start" } ], "actions": [ { "type": "set_flag", "entityId": "off" } ] },
        { "id": "elsewhere", "roomId": 1, "events": [ { "triggerEvent": "on_game_start" } ], "actions": [ { "type": "set_flag", "entityId": "elsewhere" } ] },
        { "id": "blocked", "events": [ { "triggerEvent": "on_game_start" } ], "conditions": [ { "type": "flag", "entityId": "loaded", "value": "false" } ], "actions": [ { "type": "set_flag", "entityId": "blocked" } ] },
        { "id": "allowed", "events": [ { "triggerEvent": "on_game_start" } ], "conditions": [ { "type": "flag", "entityId": "loaded", "value": "true" }, { "type": "player_lacks_item", "value": "key" }, { "type": "room_id", "value": "0" } ], "actions": [ { "type": "set_flag", "entityId": "allowed" } ] },
        { "id": "rect_in", "roomId": 0, "rect": { "x": 200, "y": 150, "w": 20, "h": 91 }, "events": [ { "triggerEvent": "on_enter_rectangle" } ], "actions": [ { "type": "set_flag", "entityId": "in_rect" } ] },
        { "id": "rect_out", "roomId": 0, "rect": { "x": 200, "y": 150, "w": 20, "h": 91 }, "events": [ { "triggerEvent": "on_exit_rectangle" } ], "actions": [ { "type": "set_flag", "entityId": "out_rect" } ] },
        { "id": "rect_both", "roomId": 0, "rect": { "x": 200, "y": 150, "w": 20, "h": 91 }, "events": [ { "triggerEvent": "on_enter_rectangle" }, { "triggerEvent": "on_exit_rectangle" } ], "actions": [ { "type": "set_flag", "entityId": "both_rect" } ] },
        { "id": "gets", "events": [ { "triggerEvent": "player_gets_item", "targetEntityId": "key" } ], "actions": [ { "type": "set_flag", "entityId": "got" } ] },
        { "id": "enter1", "roomId": 1, "events": [ { "triggerEvent": "on_enter_room" } ], "actions": [ { "type": "set_flag", "entityId": "entered1" } ] },
        { "id": "act", "actions": [ { "type": "give_item", "entityId": "key" }, { "type": "set_visibility", "entityId": "sign", "value": "false" },
            { "type": "set_game_area_filter", "value": "OldMovie" }, { "type": "wait", "value": "300" },
            { "type": "set_player_position", "roomId": 1, "x": 200, "y": 200 }, { "type": "set_flag", "entityId": "acted" } ] },
        { "id": "pres", "actions": [ { "type": "show_presentation", "value": "intro" }, { "type": "set_flag", "entityId": "pres_done" } ] },
        { "id": "gameover", "actions": [ { "type": "show_game_over_presentation", "value": "over" } ] },
        { "id": "projector", "actions": [ { "type": "start_end_game_projector", "value": "intro", "roomId": 0, "x": 300, "y": 200 } ] },
        { "id": "demo", "actions": [ { "type": "start_demo", "roomId": 0, "x": 300, "y": 200, "value": "1" }, { "type": "set_flag", "entityId": "demo_done" } ] },
        { "id": "rec", "actions": [ { "type": "start_recording", "value": "1" } ] },
        { "id": "rec_talk", "actions": [ { "type": "start_recording", "value": "1" }, { "type": "trigger_dialogue", "dialogueId": "hi" } ] },
        { "id": "play", "actions": [ { "type": "play_recorded_video" }, { "type": "set_flag", "entityId": "played" } ] },
        { "id": "timer", "enabled": false, "timerSeconds": 1, "events": [ { "triggerEvent": "on_timer_end" } ], "actions": [ { "type": "set_flag", "entityId": "timed" } ] },
        { "id": "start_timer", "actions": [ { "type": "enable_trigger", "entityId": "timer" } ] },
        { "id": "k_again", "events": [ { "triggerEvent": "on_key_press", "targetEntityId": "K" } ], "conditions": [ { "type": "flag", "entityId": "k_once" } ], "actions": [ { "type": "set_flag", "entityId": "k_twice" } ] },
        { "id": "k", "events": [ { "triggerEvent": "on_key_press", "targetEntityId": "K" } ], "actions": [ { "type": "set_flag", "entityId": "k_once" } ] },
        { "id": "crop", "actions": [ { "type": "set_tile_attributes", "tileId": "room:0:tile:1", "tileAttributeChanges": [ { "attributePath": "crop_x", "targetValue": "16" } ] } ] },
        { "id": "film", "actions": [ { "type": "instant_roll_down_film_strip" }, { "type": "roll_up_film_strip" }, { "type": "set_flag", "entityId": "rolled_up" } ] } ] }
    }
    """;

    /// <summary>
    /// A field initializer runs before the constructor body, so the Data folder holding WorldJson
    /// exists before Take1Game is built from it.
    /// </summary>
    private readonly TempDataFolder _data = new(WorldJson);
    private readonly Take1Game _game;
    private readonly DemoInputManager _input;

    public TriggerTests()
    {
        // The 120 warm-up frames let the on_game_load and on_game_start triggers run before any
        // test looks at the flags. Demo mode is switched on so that the DemoInput values given to
        // Hold move the player.
        _game = new Take1Game();
        _game.MaxElapsedTime = _game.TargetElapsedTime; // one 1/60 s update per RunOneFrame, however slow the machine
        GameStartTests.RunFrames(_game, 120);
        _input = Get<DemoInputManager>("_input");
        _input.SetDemoMode(true);
    }

    public void Dispose()
    {
        // The game is disposed while its Data folder still exists; the folder is removed last.
        _game.Dispose();
        _data.Dispose();
    }

    /// <summary>
    /// Fields are looked up by name at run time, so a renamed private field in Take1Game makes
    /// these tests fail when they run, not when they compile.
    /// </summary>
    private T Get<T>(string field) => GameStartTests.Field<T>(_game, field);
    private PlayerCharacter Player => Get<PlayerCharacter>("_player");
    private WorldManager World => Get<WorldManager>("_world");
    private Data.FlagMemory Flags => Get<Data.FlagMemory>("_flags");
    private PresenterSystem Presenter => Get<PresenterSystem>("_presenterSystem");
    /// <summary>
    /// The projector state is compared by its ToString text, such as "ShowingPresentation",
    /// "DemoMode" or "None".
    /// </summary>
    private string ProjectorState => Get<object>("_projectorState").ToString()!;

    /// <summary>
    /// The two default frames give the game its updates to carry out the fired trigger's actions
    /// before the caller asserts.
    /// </summary>
    private void Fire(string triggerId, int frames = 2)
    {
        Get<TriggerSystem>("_triggerSystem").FireTriggerById(triggerId);
        GameStartTests.RunFrames(_game, frames);
    }

    /// <summary>
    /// After the hold, the input is released for two frames, so the game sees the release and the
    /// next Hold of Jump or Interact counts as a fresh press.
    /// </summary>
    private void Hold(DemoInput input, int frames = 3)
    {
        _input.SetDemoInput(input);
        GameStartTests.RunFrames(_game, frames);
        _input.SetDemoInput(default);
        GameStartTests.RunFrames(_game, 2);
    }

    [Fact]
    public void OnlyEnabledTriggersOfTheRoomWhoseConditionsHoldFire()
    {
        // "allowed" needs loaded to be true, while "blocked" needs it to be false. Seeing allowed
        // set and blocked clear shows that on_game_load ran before the on_game_start conditions
        // were checked. "elsewhere" belongs to room 1, and "off" is disabled.
        Assert.True(Flags.IsSet("loaded"));
        Assert.True(Flags.IsSet("allowed"));
        Assert.False(Flags.IsSet("off"));
        Assert.False(Flags.IsSet("elsewhere"));
        Assert.False(Flags.IsSet("blocked"));

        // Firing a disabled trigger by id still does nothing.
        Fire("off");
        Assert.False(Flags.IsSet("off"));
    }

    [Fact]
    public void TimersAndKeyTriggersAdvanceOncePerFrame()
    {
        // The timer is 1 s, which is 60 updates at the fixed 1/60 s step. After the 50 frames it
        // has not ended; after 70 frames it has, so the timer counts game updates rather than
        // wall-clock time.
        Fire("start_timer", 50);
        Assert.False(Flags.IsSet("timed"));
        GameStartTests.RunFrames(_game, 20);
        Assert.True(Flags.IsSet("timed"));

        // The K key is added to MonoGame's own held-key list, so the game's keyboard read sees K
        // as down. It is removed afterwards because the list is static and shared with every later
        // game.
        var keys = (List<Microsoft.Xna.Framework.Input.Keys>)typeof(Microsoft.Xna.Framework.Input.Keyboard)
            .GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        keys.Add(Microsoft.Xna.Framework.Input.Keys.K);
        GameStartTests.RunFrames(_game, 3);
        keys.Remove(Microsoft.Xna.Framework.Input.Keys.K);
        // K was held for three frames, but k_once is set and k_twice is not: one press fires once,
        // and k_again, checked before k, did not see the flag k set during that same pass.
        Assert.True(Flags.IsSet("k_once"));
        Assert.False(Flags.IsSet("k_twice"));
    }

    [Fact]
    public void RectangleEventsFireOnEnteringAndLeaving()
    {
        // The teleport puts the player at (210, 230) in room 0, inside the shared trigger
        // rectangle.
        typeof(Take1Game).GetMethod("ApplyDebugMonitorTeleport", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_game, new object[] { 0, 210f, 230f });
        GameStartTests.RunFrames(_game, 5);
        Assert.True(Flags.IsSet("in_rect"));
        Assert.False(Flags.IsSet("out_rect"));
        Assert.True(Flags.IsSet("both_rect"));
        // The flag is cleared here, so seeing it set again below can only come from leaving the
        // rectangle.
        Flags.Set("both_rect", false);

        // x 300 is outside the 200 to 220 span, so this teleport leaves the rectangle.
        typeof(Take1Game).GetMethod("ApplyDebugMonitorTeleport", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_game, new object[] { 0, 300f, 230f });
        GameStartTests.RunFrames(_game, 5);
        Assert.True(Flags.IsSet("out_rect"));
        Assert.True(Flags.IsSet("both_rect")); // one trigger with both events fires on leaving too
    }

    [Fact]
    public void ActionsRunInOrderAndWaitBeforeTheRest()
    {
        // give_item also fires the player_gets_item trigger "gets". The actions listed before wait
        // have all run within the two frames, while acted, listed after it, has not.
        Fire("act");
        Assert.True(Get<InventoryModel>("_inventory").HasItem("key"));
        Assert.True(Flags.IsSet("got"));
        Assert.False(World.FindEntityById("sign")!.Visible);
        Assert.Equal("OldMovie", Get<string>("_triggerGameAreaFilter"));
        Assert.False(Flags.IsSet("acted"));

        // Sixty more frames pass the wait. set_player_position then moves the player into room 1,
        // which fires room 1's on_enter_room trigger.
        GameStartTests.RunFrames(_game, 60);
        Assert.True(Flags.IsSet("acted"));
        Assert.Equal(1, World.CurrentRoomId);
        Assert.True(Flags.IsSet("entered1"));
    }

    [Fact]
    public void PresentationFreezesPlayUntilDoneAndGameOverOneEndsInAReset()
    {
        Fire("pres");
        Assert.True(Presenter.IsActive);
        float x = Player.Position.X;
        // While the presentation runs, holding right for 20 frames leaves the player's x
        // unchanged.
        Hold(new DemoInput { MoveRight = true }, 20);
        Assert.Equal(x, Player.Position.X);
        GameStartTests.RunFrames(_game, 120);
        Assert.False(Presenter.IsActive);
        // pres_done is listed after show_presentation, so it is only set once the presentation has
        // ended.
        Assert.True(Flags.IsSet("pres_done"));

        // After 60 frames the game-over presentation is still up. A jump press ends it, and the
        // game then resets: flags are cleared and the player is back at the start x of 120.
        Fire("gameover", 60);
        Assert.True(Presenter.IsActive);
        Hold(new DemoInput { Jump = true });
        GameStartTests.RunFrames(_game, 30);
        Assert.False(Presenter.IsActive);
        Assert.False(Flags.IsSet("pres_done"));
        Assert.Equal(120f, Player.Position.X);
    }

    [Fact]
    public void WinningProjectorGoesFromPresentationToDemoAndEndsInAReset()
    {
        Fire("projector");
        Assert.Equal("ShowingPresentation", ProjectorState);
        // A jump press moves the projector on from its presentation to the isolated demo.
        Hold(new DemoInput { Jump = true });
        Assert.Equal("DemoMode", ProjectorState);
        Assert.True(Get<IsolatedDemoSystem>("_isolatedDemo").IsActive);

        // Demo mode is set again before the Interact hold, so that this input reaches the game
        // through SetDemoInput.
        _input.SetDemoMode(true);
        Hold(new DemoInput { Interact = true });
        Assert.Equal("None", ProjectorState);
        Assert.False(Get<IsolatedDemoSystem>("_isolatedDemo").IsActive);
        GameStartTests.RunFrames(_game, 30);
        Assert.Equal(120f, Player.Position.X);
    }

    [Fact]
    public void DemoMovesThePlayerItselfThenPutsHimBack()
    {
        // The bubble dialogue is opened before the demo, so the end of the test can show it is
        // still active once the demo is over.
        float x = Player.Position.X;
        var bubble = Get<DialogueBubbles.BubbleDialogueSystem>("_bubbleDialogue");
        bubble.TryStart("hi");
        Fire("demo");
        Assert.True(Get<IsolatedDemoSystem>("_isolatedDemo").IsActive);
        // The demo's roomId and x of 300 place the player there; the tolerance of 20 allows for
        // movement during the two frames.
        Assert.Equal(300f, Player.Position.X, 20f);
        Assert.False(Flags.IsSet("demo_done"));
        var key = World.CurrentRoom.Entities.OfType<ItemEntity>().Single(e => e.Id == "key");
        // This pickup made during the demo must be undone when the demo ends: the key leaves the
        // inventory and returns to room 0.
        Assert.True(Get<InventoryModel>("_inventory").TryPickup(key, World.CurrentRoom, Player.Position)); // as the demo's Interact does

        GameStartTests.RunFrames(_game, 80);
        Assert.False(Get<IsolatedDemoSystem>("_isolatedDemo").IsActive);
        Assert.True(Flags.IsSet("demo_done"));
        Assert.Equal(x, Player.Position.X);
        Assert.False(Get<InventoryModel>("_inventory").HasItem("key"));
        Assert.Contains(key, World.CurrentRoom.Entities.Where(e => e.RoomId == 0));
        Assert.Equal("hi", bubble.ActiveDialogueId);
    }

    [Fact]
    public void RecordedRoomPlaysBackUnderTheOldMovieFilterThenTheGameGoesOnWhereItWas()
    {
        RoomRecordingSystem recording = Get<RoomRecordingSystem>("_roomRecordingSystem");
        // With nothing recorded yet, play_recorded_video does not hold up the sequence, so played
        // is set at once.
        Fire("play");
        Assert.True(Flags.IsSet("played"));

        Fire("rec");
        Assert.True(recording.IsRecording);
        // The move right is captured. After the further 40 frames, the recording has stopped by
        // itself and is kept.
        Hold(new DemoInput { MoveRight = true }, 30);
        GameStartTests.RunFrames(_game, 40);
        Assert.False(recording.IsRecording);
        Assert.True(recording.HasRecording);

        // "act" changes the room, the position and the inventory after the recording. The state
        // saved as before is where the game must resume once playback ends.
        Fire("act", 90);
        var before = (World.CurrentRoomId, Player.Position);
        Flags.Set("played", false);
        Fire("play");
        Assert.True(recording.IsPlaying);
        MethodInfo filter = typeof(Take1Game).GetMethod("GetEffectiveGameAreaFilter", BindingFlags.Instance | BindingFlags.NonPublic)!;
        Assert.Equal("OldMovie", filter.Invoke(_game, null));
        // Setting the film_void flag switches the effective filter from OldMovie to Overexposed
        // during playback.
        Flags.Set("film_void", true);
        Assert.Equal("Overexposed", filter.Invoke(_game, null));
        // played comes after the play action and stays clear until the playback is over.
        Assert.False(Flags.IsSet("played"));

        GameStartTests.RunFrames(_game, 80);
        Assert.False(recording.IsPlaying);
        Assert.True(Flags.IsSet("played"));
        Assert.Equal(before, (World.CurrentRoomId, Player.Position));
        Assert.True(Get<InventoryModel>("_inventory").HasItem("key"));
    }

    [Fact]
    public void TileCroppedPastItsSpriteByATriggerDrawsItsLastColumn()
    {
        // The trigger sets crop_x to 16 on tile 1 of room 0, the ground_tile_0 sprite tile.
        Fire("crop", 3);
        TileInstance tile = World.CurrentRoom.Map.Tiles[1];
        Assert.Equal(16, tile.CropX);
        // The test expects a source rect one pixel wide at x 47, the sprite's last column, rather
        // than an empty one.
        Assert.Equal(new Microsoft.Xna.Framework.Rectangle(47, 0, 1, 16), TileRenderUtils.GetCroppedSourceRect(tile, Get<Dictionary<string, Data.SpriteDefinition>>("_spriteLookup")["ground_tile_0"]));
    }

    // A line open for seconds while recording is kept for playback once, not every half second.
    [Fact]
    public void DialogueLineOpenDuringRecordingIsPlayedBackOnce()
    {
        // The 180 frames keep the HI line open for 3 s of fixed steps while recording.
        Fire("rec_talk", 180);
        Assert.Single(Get<RoomRecordingSystem>("_roomRecordingSystem").GetRecordingSnapshot().PlaybackDialogues, d => d.Text == "HI");
    }

    [Fact]
    public void FilmStripRollsUpBeforeTheSequenceGoesOn()
    {
        Fire("film");
        // The instant roll-down happens at once, while the roll-up animates, and set_flag waits
        // behind it.
        Assert.True(Get<bool>("_filmStripAnimating"));
        Assert.False(Flags.IsSet("rolled_up"));

        // The roll-up ends within 200 frames, leaving the strip retracted and the sequence
        // finished.
        GameStartTests.RunFrames(_game, 200);
        Assert.True(Flags.IsSet("rolled_up"));
        Assert.True(Get<bool>("_filmStripIsRetracted"));
    }
}
