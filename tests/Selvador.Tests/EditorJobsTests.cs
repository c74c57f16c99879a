/*
 * Editor jobs tried in the running game whose mends need a guard: a trigger's set_player_position
 * inside the room already shown, and the weather window's Test drawing rain over the room being
 * edited. Each test runs the real Take1Game in a temporary copy of Data/.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.Weather;
using Selvador.World;
using Xunit;
using PlayerCharacter = Selvador.Player.Player;

namespace Selvador.Tests;

[Collection("Graphics")]
public sealed class EditorJobsTests : IDisposable
{
    private readonly TempDataFolder _data = new();

    public void Dispose() => _data.Dispose();

    // Room -1 means the room already shown, which the game's RequestRoomChange ignores.
    [Fact]
    public void SetPlayerPositionMovesThePlayerInsideTheCurrentRoom()
    {
        File.WriteAllText("Data/game.json", """
        {
          "settings": { "mapWidth": 1, "mapHeight": 1, "startRoomId": 0, "startX": 120, "startY": 200 },
          "roomMaps": [ { "roomId": 0, "width": 480, "height": 270, "tiles": [ { "kind": "rect", "x": 13, "y": 241, "width": 454, "height": 16, "layer": 2 } ] } ],
          "triggers": { "triggers": [ { "id": "move", "events": [ { "triggerEvent": "on_game_start" } ], "actions": [ { "type": "set_player_position", "roomId": -1, "x": 300, "y": 200 } ] } ] }
        }
        """);
        using var game = new Take1Game();
        GameStartTests.RunFrames(game, 30);

        Assert.Equal(300f, GameStartTests.Field<PlayerCharacter>(game, "_player").Position.X);
    }

    // The shipped single room 0 is moved to the grid centre on entering the editor; the rain must
    // be drawn there, inside the view, and vanish on Stop.
    [Fact]
    public void WeatherTestRainShowsInTheEditorView()
    {
        using var game = new Take1Game();
        GameStartTests.RunFrames(game, 2);
        typeof(Take1Game).GetMethod("SetEditorMode", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(game, new object[] { true });
        GameStartTests.RunFrames(game, 2);
        Assert.NotEqual(0, GameStartTests.Field<WorldManager>(game, "_world").CurrentRoomId);
        var weather = GameStartTests.Field<WeatherSystem>(game, "_weatherSystem");
        RenderTarget2D view = GameStartTests.Field<VirtualResolutionRenderer>(game, "_vr").RenderTarget!;

        weather.ForceStartWeather(WeatherType.Rain);
        GameStartTests.RunFrames(game, 30);
        var raining = new Color[view.Width * view.Height];
        view.GetData(raining);
        weather.StopWeather();
        GameStartTests.RunFrames(game, 1);
        var dry = new Color[raining.Length];
        view.GetData(dry);

        Assert.True(raining.Where((pixel, i) => pixel != dry[i]).Count() > 20);
    }
}
