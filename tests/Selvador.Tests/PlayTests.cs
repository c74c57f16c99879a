/*
 * Play jobs in the real game: a small world of two rooms side by side (ladder, water, a moving
 * solid platform, two items, an NPC with a chat-line chain, spikes and a door that teleports) is
 * written into a temporary Data folder, Take1Game runs from there frame by frame, and its input
 * is driven through the game's own DemoInputManager.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Core;
using Selvador.Graphics;
using Selvador.Player;
using Selvador.UI;
using Selvador.World;
using Xunit;
using PlayerCharacter = Selvador.Player.Player;

namespace Selvador.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these game instances run one at a
/// time.
/// </summary>
[Collection("Graphics")]
public sealed class PlayTests : IDisposable
{
    /// <summary>
    /// Both rooms are 480 by 270 pixels with a floor whose top is at y 241. Room 0 has a wall on
    /// its left edge and a ladder from x 200 to 216; room 1 has a wall on its right edge and water
    /// from x 300 to 450, y 170 to 241. With only one inventory slot, a second pickup pushes the
    /// held item out. The lift moves 80 pixels right in 2000 ms and back again, looping (-1).
    /// </summary>
    internal const string WorldJson = """
    {
      "settings": { "mapWidth": 2, "mapHeight": 1, "startRoomId": 0, "startX": 120, "startY": 200, "inventoryMaxSlots": 1 },
      "roomMaps": [
        { "roomId": 0, "width": 480, "height": 270, "description": "ROOM ZERO", "tiles": [
          { "kind": "rect", "x": 13, "y": 241, "width": 454, "height": 16, "layer": 2 },
          { "kind": "rect", "x": 13, "y": 67, "width": 8, "height": 174, "layer": 2 },
          { "kind": "climbable", "x": 200, "y": 150, "width": 16, "height": 91, "layer": 1 } ] },
        { "roomId": 1, "width": 480, "height": 270, "description": "ROOM ONE", "tiles": [
          { "kind": "rect", "x": 13, "y": 241, "width": 454, "height": 16, "layer": 2 },
          { "kind": "rect", "x": 459, "y": 67, "width": 8, "height": 174, "layer": 2 },
          { "kind": "water", "x": 300, "y": 170, "width": 150, "height": 71, "layer": 1 } ] } ],
      "entities": [
        { "id": "key", "roomId": 0, "x": 60, "y": 225, "sprite": { "src": { "x": 32, "w": 16, "h": 16 } }, "pickable": true, "droppable": true, "pickupDialogueId": "got_key" },
        { "id": "apple", "roomId": 0, "x": 90, "y": 225, "sprite": { "src": { "x": 32, "w": 16, "h": 16 } }, "pickable": true, "immediatelyConsumable": true },
        { "id": "npc", "roomId": 0, "x": 160, "y": 225, "sprite": { "src": { "x": 48, "w": 8, "h": 16 } } },
        { "id": "spikes", "roomId": 1, "x": 160, "y": 233, "sprite": { "src": { "x": 32, "w": 16, "h": 8 } }, "hurtDps": 200 },
        { "id": "door", "roomId": 1, "x": 80, "y": 217, "sprite": { "src": { "x": 56, "w": 8, "h": 24 } }, "teleportRoom": 0, "tx": 240, "ty": 200 } ],
      "animatedEntities": [
        { "id": "lift", "roomId": 0, "x": 300, "y": 225,
          "animations": [ { "id": "idle", "loop": -1, "frames": [ { "time": 1000, "sprites": [ { "spriteId": 2, "tileH": 3, "solid": true } ] } ] } ],
          "movements": [ { "id": "move", "loop": -1, "movementFrames": [ { "type": "1", "startX": 0, "dx": 80, "time": 2000 }, { "type": "1", "startX": 80, "dx": -80, "time": 2000 } ] } ] } ],
      "chatLines": [ { "id": 1, "speaker": "OLD MAN", "text": "HELLO" }, { "id": 2, "speaker": "OLD MAN", "text": "BYE" } ],
      "dialogueLinks": [ { "in": -1, "out": 1, "owner": "npc" }, { "in": 1, "out": 2, "owner": "npc" } ],
      "dialogueList": [ { "id": "got_key", "speech": [ { "source": 0, "text": "A KEY!" } ] },
                        { "id": "welcome", "speech": [ { "source": 0, "text": "ROOM ONE" }, { "source": 0, "text": "AGAIN" } ] } ],
      "dialogueSources": [ "player" ],
      "triggers": { "triggers": [
        { "id": "load", "events": [ { "triggerEvent": "on_game_load" } ], "actions": [ { "type": "set_flag", "value": "loaded" } ] },
        { "id": "start", "events": [ { "triggerEvent": "on_game_start" } ], "actions": [ { "type": "set_flag", "value": "started" } ] },
        { "id": "enter1", "roomId": 1, "events": [ { "triggerEvent": "on_enter_room" } ], "actions": [ { "type": "trigger_dialogue", "dialogueId": "welcome" } ] },
        { "id": "over", "events": [ { "triggerEvent": "on_game_over" } ], "actions": [ { "type": "set_flag", "value": "gameover" } ] } ] },
      "characterCustomization": { "startLives": 2 }
    }
    """;

    /// <summary>
    /// The field initializer runs before the constructor, so the game loads this world.
    /// </summary>
    private readonly TempDataFolder _data = new(WorldJson);
    private readonly Take1Game _game;
    private readonly DemoInputManager _input;

    public PlayTests()
    {
        _game = new Take1Game();
        _game.MaxElapsedTime = _game.TargetElapsedTime; // one 1/60 s update per RunOneFrame, however slow the machine
        // The 150 frames cover startup, including the on_game_load and on_game_start triggers that
        // the first test checks.
        GameStartTests.RunFrames(_game, 150);
        _input = Get<DemoInputManager>("_input");
        // Demo mode is switched on only after startup; from then on each frame reads what
        // SetDemoInput holds.
        _input.SetDemoMode(true);
    }

    public void Dispose()
    {
        _game.Dispose();
        _data.Dispose();
    }

    private T Get<T>(string field) => GameStartTests.Field<T>(_game, field);
    private PlayerCharacter Player => Get<PlayerCharacter>("_player");
    private WorldManager World => Get<WorldManager>("_world");
    private InventoryModel Inventory => Get<InventoryModel>("_inventory");
    private DialogueSystem Dialogue => Get<DialogueSystem>("_dialogue");
    private Data.FlagMemory Flags => Get<Data.FlagMemory>("_flags");

    /// <summary>
    /// This calls a private method of Take1Game by name. The arguments are boxed and must match the
    /// parameter types, and the result comes back as object.
    /// </summary>
    private object? Call(string method, params object[] args)
        => typeof(Take1Game).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_game, args);

    private void PlaceAt(int roomId, float x, float y = 230)
    {
        // A default y of 230 puts the player just above the floor top at 241.
        Call("ApplyDebugMonitorTeleport", roomId, x, y);
        // 20 frames let the player settle before the test acts.
        GameStartTests.RunFrames(_game, 20);
    }

    // Holds the input for the given frames, then lets go for two frames.
    private void Hold(DemoInput input, int frames)
    {
        _input.SetDemoInput(input);
        GameStartTests.RunFrames(_game, frames);
        // Letting go afterwards stops one Hold from carrying into later frames, and the two extra
        // frames let the game see the release.
        _input.SetDemoInput(default);
        GameStartTests.RunFrames(_game, 2);
    }

    // Interact as UpdateGame routes it: an open chat dialogue advances, otherwise HandleInteract.
    private void Interact()
    {
        if (Dialogue.IsActive)
            Dialogue.TryAdvance();
        else
            Call("HandleInteract", World.CurrentRoom!);
        // Two frames let the effect of the interaction reach the game's state.
        GameStartTests.RunFrames(_game, 2);
    }

    /// <summary>
    /// This reads the player's private _state by reflection and compares it by its ToString name,
    /// such as Climb or Swim.
    /// </summary>
    private string PlayerState
        => typeof(PlayerCharacter).GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Player)!.ToString()!;

    [Fact]
    public void StartFiresLoadAndStartTriggersInTheStartRoomWithEnergyRefilled()
    {
        // Both flags are set by the load and start triggers, which fired during the constructor's
        // frames.
        Assert.True(Flags.IsSet("loaded"));
        Assert.True(Flags.IsSet("started"));
        Assert.Equal(0, World.CurrentRoomId);
        // 120 is startX from the settings.
        Assert.Equal(120f, Player.Position.X);
        Assert.Equal(Player.MaxEnergy, Player.Energy);
    }

    [Fact]
    public void WalkingOffTheRightEdgeEntersTheGridNeighbourWithAFade()
    {
        // x 440 is near the right edge of room 0, which is 480 wide; room 1 is its right neighbour
        // in the 2 by 1 map.
        PlaceAt(0, 440);
        _input.SetDemoInput(new DemoInput { MoveRight = true });
        // The fade alpha is sampled after every frame, because a single check at the end could
        // miss a fade that has already finished.
        bool faded = false;
        for (int i = 0; i < 90; i++)
        {
            _game.RunOneFrame();
            faded |= (float)Call("GetScreenFadeAlpha")! > 0f;
        }
        Assert.True(faded);
        // Both the world and the player must report the new room.
        Assert.Equal(1, World.CurrentRoomId);
        Assert.Equal(1, Player.CurrentRoomId);
    }

    [Fact]
    public void UpAtALadderClimbsInsteadOfJumping()
    {
        // x 208 is inside the ladder's span from 200 to 216.
        PlaceAt(0, 208);
        // Up and Jump are held together, and the state must come out as Climb, so Up at a ladder
        // takes precedence over jumping.
        _input.SetDemoInput(new DemoInput { Up = true, Jump = true });
        GameStartTests.RunFrames(_game, 20);
        Assert.Equal("Climb", PlayerState);
        // Starting from y 230, a y below 220 means the player has climbed up.
        Assert.True(Player.Position.Y < 220);
    }

    [Fact]
    public void WaterKeepsThePlayerSwimmingAboveTheFloor()
    {
        // (370, 200) is inside room 1's water, which spans x 300 to 450 and y 170 to 241.
        PlaceAt(1, 370, 200);
        GameStartTests.RunFrames(_game, 60);
        Assert.Equal("Swim", PlayerState);
    }

    [Fact]
    public void StandingOnTheMovingPlatformCarriesThePlayer()
    {
        PlaceAt(0, World.FindEntityById("lift")!.Position.X + 16, 190); // above the lift's middle, wherever it is now
        // X must change while the lift carries the player, and a Y no greater than 215 means the
        // player stays on top of the lift instead of falling to the floor.
        float x = Player.Position.X;
        GameStartTests.RunFrames(_game, 30);
        Assert.NotEqual(x, Player.Position.X);
        Assert.False(Player.Position.Y > 215);

        // Its movement loops forever (-1): after both 2 s legs it starts the first leg again.
        var lift = (Entities.AnimatedEntity)World.FindEntityById("lift")!;
        // After setting the movement, the three updates are counted from the start of the first
        // leg. Update takes seconds while the JSON gives milliseconds: 2 s takes the lift from 300
        // to 380, the next 2 s brings it back to 300, and 0.5 s is a quarter of the first leg, 80
        // × 0.5 / 2 = 20, giving 320.
        lift.SetActiveMovement("move");
        foreach (float seconds in new[] { 2f, 2f, 0.5f })
            lift.Update(seconds);
        Assert.Equal(320f, lift.Position.X, 0.01f);
    }

    [Fact]
    public void InteractPicksUpDropsAndConsumesAsTheItemFlagsSay()
    {
        // x 62 is beside the key at 60.
        PlaceAt(0, 62);
        Interact();
        Assert.Equal("key", Inventory.GetSlot(0)?.Id);
        // The key's pickupDialogueId, got_key, opens a bubble.
        Assert.True(Get<DialogueBubbles.BubbleDialogueSystem>("_bubbleDialogue").IsActive);
        // Jump moves past the bubble's single line.
        Hold(new DemoInput { Jump = true }, 2);
        GameStartTests.RunFrames(_game, 60);

        // The apple is consumed on pickup; with one slot the key is pushed out into the room.
        PlaceAt(0, 95);
        Interact();
        GameStartTests.RunFrames(_game, 60);
        Assert.Null(Inventory.GetSlot(0));
        Assert.DoesNotContain(World.CurrentRoom!.Entities, e => e.Id == "apple");
        Assert.Contains(World.CurrentRoom!.Entities, e => e.Id == "key");

        // Nothing in reach and nothing held: Interact changes nothing.
        PlaceAt(0, 130);
        Interact();
        Assert.Null(Inventory.GetSlot(0));
        // The position is exactly where PlaceAt left it, so Interact did not move the player
        // either.
        Assert.Equal(new Vector2(130, 230), Player.Position);
    }

    [Fact]
    public void InteractAtADoorTeleportsToItsRoom()
    {
        // x 78 is next to the door at x 80.
        PlaceAt(1, 78);
        Interact();
        GameStartTests.RunFrames(_game, 60);
        Assert.Equal(0, World.CurrentRoomId);
        // The door sends the player to its teleportRoom 0 at tx 240.
        Assert.Equal(240f, Player.Position.X);
    }

    [Fact]
    public void InteractBesideTheNpcWalksItsChatLineChain()
    {
        // x 165 is beside the npc at 160.
        PlaceAt(0, 165);
        Interact();
        Assert.Equal(1, Dialogue.CurrentLine?.Id);
        Interact();
        Assert.Equal(2, Dialogue.CurrentLine?.Id);
        Interact();
        Assert.False(Dialogue.IsActive);
    }

    [Fact]
    public void EnteringARoomStartsItsBubbleWhichAdvancesWithJump()
    {
        PlaceAt(0, 440);
        // Walking right out of room 0 enters room 1, whose on_enter_room trigger opens the
        // two-line welcome bubble.
        Hold(new DemoInput { MoveRight = true }, 60);
        var bubbles = Get<DialogueBubbles.BubbleDialogueSystem>("_bubbleDialogue");
        GameStartTests.RunFrames(_game, 30);
        Assert.True(bubbles.IsActive);
        // Each Jump moves on one line: the first leaves AGAIN on screen and the second closes the
        // bubble.
        Hold(new DemoInput { Jump = true }, 2);
        GameStartTests.RunFrames(_game, 30);
        Hold(new DemoInput { Jump = true }, 2);
        Assert.False(bubbles.IsActive);
    }

    // The trigger editor's 'Dialogue:' row picks the dialogue into EntityId, not DialogueId.
    [Fact]
    public void DialogueChosenInTheTriggerEditorsDialogueRowStartsOnEntering()
    {
        var triggers = Get<Data.GameData>("_data").Triggers;
        // With DialogueId emptied, the editor's pick is the only place the action can take its
        // dialogue from.
        triggers.Triggers.Single(t => t.Id == "enter1").Actions[0].DialogueId = "";
        var editor = Get<TriggerEditor>("_triggerEditor");
        // The game builds the same lists the editor uses for its choices.
        var lists = (TriggerEditor.TriggerEditorLists)Call("BuildTriggerEditorLists")!;
        editor.SelectTriggerById(triggers, "enter1", lists);
        // BuildLayout is private, so the layout and its ActEntityNext rectangle are read by
        // reflection and clicked at the rectangle's centre.
        object layout = typeof(TriggerEditor).GetMethod("BuildLayout", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(editor, null)!;
        var next = ((Rectangle)layout.GetType().GetProperty("ActEntityNext")!.GetValue(layout)!).Center;
        // DataChanged confirms that the click edited the trigger data.
        Assert.True(editor.HandleClick(next, true, triggers, lists, 0, false).DataChanged);

        PlaceAt(0, 440);
        Hold(new DemoInput { MoveRight = true }, 60);
        // One click is expected to choose got_key, the first entry of dialogueList.
        Assert.Equal("got_key", Get<DialogueBubbles.BubbleDialogueSystem>("_bubbleDialogue").ActiveDialogueId);
    }

    [Fact]
    public void SpikesKillRespawnCostsALifeAndTheLastDeathEndsTheGame()
    {
        // x 168 is on the spikes, which span x 160 to 176 in room 1; at a hurtDps of 200 the
        // player dies within the 120 frames.
        PlaceAt(1, 168);
        GameStartTests.RunFrames(_game, 120);
        Assert.True(Player.IsDeadAndWaitingForRespawn);
        int lives = Player.Lives;
        // Jump respawns the dead player, which costs one life.
        Hold(new DemoInput { Jump = true }, 2);
        Assert.Equal(lives - 1, Player.Lives);
        // This was not the last life, so on_game_over has not fired yet.
        Assert.False(Flags.IsSet("gameover"));

        // Respawned on the spikes (the teleport set the safe spot), he dies until his last life.
        while (Player.Lives > 1)
        {
            // Each round waits 240 frames for a death and then respawns with Jump. The loop stops
            // with one life left, whatever the starting count.
            GameStartTests.RunFrames(_game, 240);
            Hold(new DemoInput { Jump = true }, 2);
        }
        // The death on the last life fires on_game_over, which sets gameover.
        GameStartTests.RunFrames(_game, 240);
        Assert.True(Player.IsDeadAndWaitingForRespawn);
        Assert.True(Flags.IsSet("gameover"));
    }

    [Fact]
    public void ScreenshotFullscreenAndClosingSaveTheirResults()
    {
        // _takeScreenshot is a private flag; setting it makes the game write a screenshot within
        // the next frames.
        _game.GetType().GetField("_takeScreenshot", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(_game, true);
        GameStartTests.RunFrames(_game, 2);
        // The Data folder is temporary, so exactly one matching file shows that exactly one
        // screenshot was written.
        Assert.Single(Directory.GetFiles(Path.Combine("Data", "screenshots"), "screenshot_*.png"));

        // Toggling twice checks both directions.
        Call("ToggleFullscreen");
        Assert.True(Get<bool>("_isFullscreen"));
        Call("ToggleFullscreen");
        Assert.False(Get<bool>("_isFullscreen"));

        // The test changes a setting and marks the editor data dirty, then calls the exiting
        // handler directly, so game.json is written without closing the game.
        Get<Data.GameData>("_data").Settings.StartX = 77;
        _game.GetType().GetField("_editorDataDirty", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(_game, true);
        Call("OnExiting", _game, new ExitingEventArgs());
        // The check matches the indented JSON text, including the space after the colon.
        Assert.Contains("\"startX\": 77", File.ReadAllText(Path.Combine("Data", "game.json")));
    }
}

/// <summary>DialogueUI draws the speaker and the line inside its box.</summary>
[Collection("Graphics")]
public sealed class DialogueUiTests
{
    [Fact]
    public void DialogueBoxDrawsItsText()
    {
        using var game = new Take1Game();
        // One frame creates the graphics device and the world before they are read.
        GameStartTests.RunFrames(game, 1);
        GraphicsDevice device = game.GraphicsDevice;
        var world = GameStartTests.Field<WorldManager>(game, "_world");
        var dialogue = new DialogueSystem(
            new[] { new Data.ChatLineData { Id = 1, Speaker = "OLD MAN", Text = "HELLO" } },
            new[] { new Data.DialogueLinkData { In = -1, Out = 1, Owner = "npc" } }, world);
        dialogue.TryStart("npc");
        // A 1 by 1 white texture serves for drawing filled rectangles.
        var pixel = new Texture2D(device, 1, 1);
        pixel.SetData(new[] { Color.White });
        // The font is loaded from the test's build output folder, not from the current directory.
        var font = new BitmapFont(device, Path.Combine(AppContext.BaseDirectory, "Data/Sprites/fonts/Seymour_10x10 - Bold capitals.png"));
        // The target has the same 480 by 270 size that is passed to Draw, so box coordinates map
        // straight onto target pixels.
        using var target = new RenderTarget2D(device, 480, 270);
        using var batch = new SpriteBatch(device);
        device.SetRenderTarget(target);
        // Clearing to transparent makes an undrawn pixel all zeros, which fails the colour check.
        device.Clear(Color.Transparent);
        batch.Begin();
        new DialogueUI(pixel, dialogue, font).Draw(batch, 480, 270);
        batch.End();
        // Rendering goes back to the back buffer before the target is read.
        device.SetRenderTarget(null);

        // The speaker's first glyph sits at (14, 214) inside the box that starts at (8, 210).
        var data = new Color[480 * 270];
        target.GetData(data);
        // The index is row-major, y × width + x, for pixel (16, 216), two pixels inside the glyph
        // from its corner at (14, 214).
        Color glyph = data[216 * 480 + 16];
        // The pixel must be bright with little blue, and the failure message shows the colour
        // actually found.
        Assert.True(glyph.R > 200 && glyph.G > 200 && glyph.B < 100, glyph.ToString());
    }
}
