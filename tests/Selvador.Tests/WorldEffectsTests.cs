/*
 * Weather, lighting, video tiles and sound in the real game: one room with a weather effect, a
 * layer-5 Darken rect holding a Lighten ellipse and a dynamic light, a video tile with a playlist
 * and a play-music trigger is written into a temporary Data folder, and Take1Game runs from there.
 * Then the rules those jobs rest on: weather durations, playlist repeats and loops, music fades.
 */
using System.Collections;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Selvador.Audio;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.Player;
using Selvador.Triggers;
using Selvador.Video;
using Selvador.Weather;
using Selvador.World;
using Xunit;
using PlayerCharacter = Selvador.Player.Player;

namespace Selvador.Tests;

/// <summary>
/// Same serial collection as TriggerTests. These tests also change the process-wide working
/// directory and the static MediaPlayer.
/// </summary>
[Collection("Graphics")]
public sealed class WorldEffectsTests : IDisposable
{
    /// <summary>
    /// One room. A layer-5 Darken rect spans x 240 to 440 and y 80 to 180 in gray 60, with a
    /// Lighten ellipse at x 260 to 300 and y 100 to 140 inside it. A dynamic light is centred at
    /// (404, 154). The video tile spans x 60 to 124 and y 100 to 136. The music action's dialogueId
    /// value, 0.8, shows up as a volume factor in the music test. Snow is disabled, so rain is the
    /// only effect that can be rolled.
    /// </summary>
    private const string WorldJson = """
    {
      "settings": { "mapWidth": 1, "mapHeight": 1, "startRoomId": 0, "startX": 120, "startY": 200 },
      "roomMaps": [ { "roomId": 0, "width": 480, "height": 270, "tiles": [
        { "kind": "rect", "x": 13, "y": 241, "width": 454, "height": 16, "layer": 2 },
        { "kind": "rect", "x": 240, "y": 80, "width": 200, "height": 100, "layer": 5, "lightingMode": "Darken", "fillColor": { "r": 60, "g": 60, "b": 60, "a": 255 } },
        { "kind": "ellipse", "x": 260, "y": 100, "width": 40, "height": 40, "layer": 5, "lightingMode": "Lighten", "fillColor": { "r": 255, "g": 200, "b": 0, "a": 255 } },
        { "kind": "ellipse", "x": 400, "y": 150, "width": 8, "height": 8, "layer": 5, "isDynamicLight": true, "lightIntensity": 3, "lightRange": 60, "fillColor": { "r": 255, "g": 80, "b": 80, "a": 255 } },
        { "kind": "video", "x": 60, "y": 100, "width": 64, "height": 36, "layer": 2, "playlist": { "playlists": [
          { "name": "never", "score": 0, "videos": [ { "videoPath": "a.mp4" } ] },
          { "name": "always", "score": 1, "videos": [ { "videoPath": "c.mp4" } ] } ] } } ] } ],
      "triggers": { "triggers": [
        { "id": "music", "events": [ { "triggerEvent": "on_game_start" } ], "actions": [ { "type": "play-music", "entityId": "endGame-Win.ogg", "value": "0", "dialogueId": "0.8" } ] },
        { "id": "sound", "events": [], "actions": [ { "type": "play_sound", "entityId": "Seymour_jump.wav" } ] } ] },
      "weather": { "effects": [
        { "type": 1, "enabled": false, "chancePerMinute": 1 },
        { "type": 0, "chancePerMinute": 1, "durationMin": 6, "durationMax": 6, "rainIntensity": 12 } ] }
    }
    """;

    /// <summary>
    /// The working directory is saved so Dispose can restore it once the game is done.
    /// </summary>
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    private readonly string _tempDirectory = Directory.CreateTempSubdirectory("selvador-effects-").FullName;
    private readonly Take1Game _game;

    public WorldEffectsTests()
    {
        // The built Data folder is copied whole, directories first so every File.Copy has a
        // target. game.json and options.json are then overwritten. The working directory is
        // switched before the game is constructed, so relative Data paths resolve to this copy.
        string from = Path.Combine(AppContext.BaseDirectory, "Data"), to = Path.Combine(_tempDirectory, "Data");
        foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to));
        File.WriteAllText(Path.Combine(to, "game.json"), WorldJson);
        // musicVolume 50 becomes the 0.5 factor checked in the music test.
        File.WriteAllText(Path.Combine(to, "options.json"), """{"musicVolume":50,"sfxVolume":100,"skipLoadingScreen":true}""");
        Directory.SetCurrentDirectory(_tempDirectory);
        _game = new Take1Game();
        _game.MaxElapsedTime = _game.TargetElapsedTime; // one 1/60 s update per RunOneFrame, however slow the machine
        GameStartTests.RunFrames(_game, 30);
    }

    public void Dispose()
    {
        _game.Dispose();
        // The working directory is moved out of the temp tree before the tree is deleted.
        Directory.SetCurrentDirectory(_previousDirectory);
        Directory.Delete(_tempDirectory, true);
    }

    private T Get<T>(string field) => GameStartTests.Field<T>(_game, field);

    /// <summary>
    /// GetData fills the array row by row, so the pixel (x, y) is at y * Width + x.
    /// </summary>
    private static Color[] Pixels(RenderTarget2D target)
    {
        var pixels = new Color[target.Width * target.Height];
        target.GetData(pixels);
        return pixels;
    }

    /// <summary>
    /// Total time is zero and the elapsed time is exactly the given span, so each Update advances
    /// the weather by that amount.
    /// </summary>
    private static GameTime Seconds(float seconds) => new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));

    // Pixels the weather system draws into an empty 480x270 target.
    private int CountWeatherPixels(WeatherSystem weather)
    {
        using var target = new RenderTarget2D(_game.GraphicsDevice, 480, 270);
        _game.GraphicsDevice.SetRenderTarget(target);
        _game.GraphicsDevice.Clear(Color.Transparent);
        var batch = Get<SpriteBatch>("_spriteBatch");
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        weather.DrawRain(batch, Get<Texture2D>("_pixel"));
        weather.DrawSnow(batch, Get<Texture2D>("_pixel"));
        weather.DrawHeat(batch, Get<Texture2D>("_pixel"));
        batch.End();
        _game.GraphicsDevice.SetRenderTarget(null);
        return Pixels(target).Count(p => p.A > 0);
    }

    [Fact]
    public void WeatherFromGameJsonStartsByChanceDrawsAndEndsAfterItsDuration()
    {
        var weather = Get<WeatherSystem>("_weatherSystem");
        Room room = Get<WorldManager>("_world").CurrentRoom!;
        var collision = Get<CollisionWorld>("_collision");
        Rectangle hitbox = Get<PlayerCharacter>("_player").Hitbox;
        Assert.Null(weather.ActiveWeather);

        // The first roll comes five seconds in; the disabled snow is skipped, the rain always wins.
        weather.Update(Seconds(5f), room, collision, hitbox);
        Assert.True(weather.IsRaining);
        // The duration is 6 s, and some of it has already passed when the effect starts.
        Assert.InRange(weather.ActiveEffectRemainingTime, 0.1f, 6f);
        // The frames give the rain time to produce drops before its pixels are counted.
        GameStartTests.RunFrames(_game, 30);
        Assert.True(CountWeatherPixels(weather) > 20);

        // The 6 s step uses up the duration. The short step after it is needed before the test
        // expects no weather and nothing drawn.
        weather.Update(Seconds(6f), room, collision, hitbox);
        weather.Update(Seconds(0.02f), room, collision, hitbox);
        Assert.Null(weather.ActiveWeather);
        Assert.Equal(0, CountWeatherPixels(weather));

        foreach (WeatherType type in new[] { WeatherType.Snow, WeatherType.Heat })
        {
            // Snow and Heat are forced here, even though snow is disabled in game.json and heat is
            // absent from it.
            weather.ForceStartWeather(type);
            weather.Update(Seconds(1f), room, collision, hitbox);
            Assert.Equal(type, weather.ActiveWeather);
            Assert.True(CountWeatherPixels(weather) > 0);
        }

        // Rain started over them still ends: the old flakes and shimmers do not keep it fading.
        weather.ForceStartWeather(WeatherType.Rain);
        weather.Update(Seconds(6f), room, collision, hitbox);
        weather.Update(Seconds(0.02f), room, collision, hitbox);
        Assert.Null(weather.ActiveWeather);
    }

    [Fact]
    public void Layer5DarkensMultipliesLightensAndLightsUpTheRoom()
    {
        Color[] layer5 = Pixels(Get<LayerRenderer>("_layerRenderer").GetLayer(5));
        // Layer 5 is 480 wide; White is where no lighting shape is drawn.
        Color At(int x, int y) => layer5[y * 480 + x];

        Assert.Equal(Color.White, At(100, 200));
        // (245, 170) is inside the Darken rect and outside the ellipse, so it takes the rect's 60.
        Assert.Equal(60, At(245, 170).R);
        // Inside the Lighten ellipse, R rises to 200 to 220 while B keeps the rect's 60, because
        // the ellipse's blue is 0.
        Assert.InRange(At(280, 120).R, 200, 220);
        Assert.Equal(60, At(280, 120).B);
        // (404, 140) is inside the dark rect, 14 pixels above the light's centre and within its
        // range of 60, so its R rises above the rect's 60.
        Assert.True(At(404, 140).R > 70);
    }

    [Fact]
    public void VideoTilePlaysItsPlaylistThroughThePlaceholderService()
    {
        Assert.IsType<PlaceholderVideoPlaybackService>(Get<IVideoPlaybackService>("_videoPlaybackService"));
        var renderer = Get<TilemapRenderer>("_tilemapRenderer");
        // The renderer keeps one state per video tile in a private dictionary. The single tile
        // gives a single entry, whose public Player field is read by reflection.
        var states = (IDictionary)typeof(TilemapRenderer).GetField("_videoTileStates", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(renderer)!;
        object state = states.Values.Cast<object>().Single();
        var player = (VideoPlaylistPlayer)state.GetType().GetField("Player")!.GetValue(state)!;
        // The "always" group, with score 1, is chosen over "never", with score 0.
        Assert.Equal("c.mp4", player.CurrentVideoPath);

        Color[] layer2 = Pixels(Get<LayerRenderer>("_layerRenderer").GetLayer(2));
        // (92, 118) is the centre of the 64x36 video tile.
        Assert.Equal(new Color(60, 40, 80), layer2[118 * 480 + 92]);
    }

    [Fact]
    public void MusicStartsByTriggerAtTheOptionsVolumeAndJumpAndPlaySoundAreHeard()
    {
        GameStartTests.RunFrames(_game, 120); // past the start's energy refill ticks
        Assert.Equal("endGame-Win.ogg", MediaPlayer.Queue.ActiveSong.Name);
        Assert.Equal(MediaState.Playing, MediaPlayer.State);
        // 0.8 is the trigger's value and 0.5 is the options musicVolume of 50, giving 0.4.
        Assert.Equal(0.8f * 0.5f, MediaPlayer.Volume, 3);

        // The pool of playing instances is static: count only those of the jump effect THIS game loaded.
        var playing = (IList)typeof(SoundEffect).Assembly.GetType("Microsoft.Xna.Framework.Audio.SoundEffectInstancePool")!
            .GetField("_playingInstances", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        // Loaded effects are keyed by file name. An instance's _effect is compared by reference
        // with this game's jump effect.
        var sounds = (Dictionary<string, SoundEffect>)typeof(SoundManager).GetField("_sounds", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Get<SoundManager>("_soundManager"))!;
        FieldInfo effect = typeof(SoundEffectInstance).GetField("_effect", BindingFlags.Instance | BindingFlags.NonPublic)!;
        int Jumps() => playing.Cast<SoundEffectInstance>().Count(s => effect.GetValue(s) == sounds["Seymour_jump.wav"]);
        int heard = 0;
        var input = Get<DemoInputManager>("_input");
        input.SetDemoMode(true);
        // Jump is held for four frames, but the most jump sounds playing at any one time is 1.
        input.SetDemoInput(new DemoInput { Jump = true });
        for (int i = 0; i < 4; i++)
        {
            _game.RunOneFrame();
            heard = Math.Max(heard, Jumps());
        }
        input.SetDemoInput(default);
        Assert.Equal(1, heard);

        for (int i = 0; i < 120 && Jumps() > 0; i++) // the 0.1 s clip ends in real (mixer) time
            _game.RunOneFrame();
        Assert.Equal(0, Jumps());
        // FireTriggerById plays the sound without a frame being run, so the count is 1 right away.
        Get<TriggerSystem>("_triggerSystem").FireTriggerById("sound");
        Assert.Equal(1, Jumps());
    }
}

[Collection("Graphics")]
public sealed class WorldEffectRulesTests
{
    [Fact]
    public void WeatherDurationsFallBackWhenMissingAndLastAtLeastFiveSeconds()
    {
        // A WeatherSystem built from empty data is enough to test these rules; no game is needed.
        var weather = new WeatherSystem(new WeatherData());
        float Start(float min, float max)
        {
            weather.ForceStartWeatherEffect(new WeatherEffectData { Type = WeatherType.Heat, DurationMin = min, DurationMax = max });
            return weather.ActiveEffectRemainingTime;
        }

        // With no min or max, the duration is 30 to 60 s. A max of 20 alone gives 10 to 20, and a
        // min of 8 alone gives 8 to 16. A range of 1 to 2 is raised to the 5 s floor.
        Assert.InRange(Start(0f, 0f), 30f, 60f);
        Assert.InRange(Start(0f, 20f), 10f, 20f);
        Assert.InRange(Start(8f, 0f), 8f, 16f);
        Assert.Equal(5f, Start(1f, 2f));

        // An absent type starts from a default effect of 30 to 60 seconds; Stop ends it at once.
        weather.ForceStartWeather(WeatherType.Snow);
        Assert.True(weather.IsSnowing);
        Assert.InRange(weather.ActiveEffectRemainingTime, 30f, 60f);
        weather.StopWeather();
        Assert.Null(weather.ActiveWeather);
    }

    [Fact]
    public void PlaylistRepeatsEntriesAndStopsAfterItsLoopCount()
    {
        // Two loops, with a played twice and b once per loop: a a b a a b, then an empty path once
        // finished. The bound of 10 stops the loop if IsFinished is never set.
        var playlist = new VideoPlaylistData
        {
            LoopCount = 2,
            Playlists = new() { new VideoPlaylistGroupData { Videos = new() { new VideoPlaylistEntryData { VideoPath = "a", Repeat = 2 }, new VideoPlaylistEntryData { VideoPath = "b" } } } }
        };
        var player = new VideoPlaylistPlayer(playlist);
        var seen = new List<string> { player.CurrentVideoPath };
        while (!player.IsFinished && seen.Count < 10)
        {
            player.OnVideoFinished();
            seen.Add(player.CurrentVideoPath);
        }
        Assert.Equal(new[] { "a", "a", "b", "a", "a", "b", "" }, seen);

        // A tile's single looping video becomes an endless one-entry playlist; no path gives none.
        var legacy = new VideoPlaylistPlayer(VideoPlaylistData.FromLegacy("v.mp4", loop: true));
        for (int i = 0; i < 5; i++)
            legacy.OnVideoFinished();
        Assert.Equal("v.mp4", legacy.CurrentVideoPath);
        var empty = new VideoPlaylistPlayer(VideoPlaylistData.FromLegacy("", loop: true));
        empty.OnVideoFinished();
        Assert.True(empty.IsFinished);
    }
    [Fact]
    public void MusicCrossFadesMuffledWhilePausedAndReportsAFiniteTrackFinished()
    {
        // This SoundManager reads Data/Audio relative to the working directory. A .wav is not
        // accepted as music, and an unloaded sound does not play.
        var sound = new SoundManager("Data/Audio");
        Assert.False(sound.PlayMusic("Seymour_jump.wav"));
        Assert.False(sound.PlaySound("not-loaded.wav"));

        sound.SetGlobalMusicVolume(0.5f);
        Assert.True(sound.PlayMusic("endGame-Win.ogg"));
        // After half a second the music is at the global volume of 0.5. Muffling lowers it to 0.2,
        // the volume preview restores 0.5, and unmuffling keeps 0.5.
        sound.Update(0.5f);
        Assert.Equal(0.5f, MediaPlayer.Volume, 3);
        sound.SetPauseMuffle(true);
        Assert.Equal(0.2f, MediaPlayer.Volume, 3);
        sound.SetPauseMenuVolumePreviewActive(true);
        Assert.Equal(0.5f, MediaPlayer.Volume, 3);
        sound.SetPauseMuffle(false);
        Assert.Equal(0.5f, MediaPlayer.Volume, 3);

        // The cross-fade lasts 1 s. Halfway through, the old song still plays at half volume,
        // 0.25. After the full second, the new song has taken over.
        sound.CrossFadeTo("endGame-Lost.ogg", 1f, loopCount: 2);
        sound.Update(0.5f);
        Assert.Equal(0.25f, MediaPlayer.Volume, 3);
        Assert.Equal("endGame-Win.ogg", MediaPlayer.Queue.ActiveSong.Name);
        sound.Update(0.5f);
        Assert.Equal("endGame-Lost.ogg", MediaPlayer.Queue.ActiveSong.Name);

        // Two plays: the first end replays the track, the second raises MusicFinished.
        MediaPlayer.Stop();
        sound.Update(0.5f);
        Assert.Equal(MediaState.Playing, MediaPlayer.State);
        Assert.False(sound.MusicFinished);
        MediaPlayer.Stop();
        sound.Update(0.5f);
        Assert.True(sound.MusicFinished);
    }
}
