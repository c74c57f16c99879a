/*
 * Starts the real Take1Game, steps it with RunOneFrame and reads its private fields by reflection.
 * The Field and RunFrames helpers here, and TempDataFolder, are also used by the other game test
 * classes. TempDataFolder makes a throwaway copy of Data the current directory, so a test's game
 * reads and saves there. The tests check that start-up reaches room 0 with the player on the
 * ground, that start-up survives a debug log path that cannot be written, and that the flags
 * window opens where editor.json placed it. Parallel runs are turned off for the whole assembly
 * and for the Graphics collection, since these tests change the process's current directory.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Selvador;
using Selvador.World;
using Xunit;
using PlayerCharacter = Selvador.Player.Player;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvador.Tests;

[CollectionDefinition("Graphics", DisableParallelization = true)]
public sealed class GraphicsCollection
{
}

/// <summary>Starts the real game (under Xvfb in CI) and runs it frame by frame.</summary>
[Collection("Graphics")]
public sealed class GameStartTests
{
    /// <summary>
    /// The name must match an instance field of Take1Game exactly; otherwise the null-forgiving
    /// lookup fails with a NullReferenceException, and a mismatched T fails the cast.
    /// </summary>
    internal static T Field<T>(Take1Game game, string name)
        => (T)typeof(Take1Game).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(game)!;

    internal static void RunFrames(Take1Game game, int frames)
    {
        for (int i = 0; i < frames; i++)
            game.RunOneFrame();
    }

    [Fact]
    public void StartShowsFirstRoomWithPlayerStandingOnItsFloor()
    {
        using var game = new Take1Game();
        // Ninety frames give the player time to settle on the ground before OnGround and the
        // position are checked.
        RunFrames(game, 90);

        WorldManager world = Field<WorldManager>(game, "_world");
        PlayerCharacter player = Field<PlayerCharacter>(game, "_player");
        Assert.Equal(0, world.CurrentRoomId);
        Assert.True(player.OnGround);
        Assert.True(player.Lives > 0);
        Assert.InRange(player.Position.X, 13, 467);
    }

    [Fact]
    public void StartGoesOnWhenThePlatformDebugLogCannotBeWritten()
    {
        using var data = new TempDataFolder();
        // A directory occupying the name platform_debug.log means the log file cannot be opened
        // for writing, yet the game must still start and show room 0.
        Directory.CreateDirectory("platform_debug.log");
        using var game = new Take1Game();
        RunFrames(game, 3);
        Assert.Equal(0, Field<WorldManager>(game, "_world").CurrentRoomId);
    }
}

/// <summary>
/// A temporary copy of the game's Data folder (with an optional game.json of the test's own) made
/// the current directory, so the game run by a test reads and saves there; Dispose puts it back.
/// </summary>
internal sealed class TempDataFolder : IDisposable
{
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    private readonly string _directory = Directory.CreateTempSubdirectory("selvador-").FullName;

    /// <summary>
    /// Files are copied before the optional game.json overwrites the copied one, and the directory
    /// is switched last, so a failed copy leaves the current directory alone.
    /// </summary>
    public TempDataFolder(string? gameJson = null)
    {
        string from = Path.Combine(AppContext.BaseDirectory, "Data");
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(_directory, "Data", Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        if (gameJson != null)
            File.WriteAllText(Path.Combine(_directory, "Data", "game.json"), gameJson);
        Directory.SetCurrentDirectory(_directory);
    }

    public void Dispose()
    {
        // The old directory is restored before the temp folder is deleted recursively.
        Directory.SetCurrentDirectory(_previousDirectory);
        Directory.Delete(_directory, true);
    }
}

[Collection("Graphics")]
public sealed class EditorWindowPositionTests
{
    [Fact]
    public void FlagsWindowOpensWhereEditorJsonKeptIt()
    {
        using var data = new TempDataFolder();
        // The relative path lands in the temp copy, because TempDataFolder made it current.
        File.WriteAllText("Data/editor.json", """{"flagsWindowX":300,"flagsWindowY":120}""");
        using var game = new Take1Game();
        GameStartTests.RunFrames(game, 3);
        typeof(Take1Game).GetMethod("SetEditorMode", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(game, new object[] { true });

        Assert.Equal(new Point(300, 120), GameStartTests.Field<Rectangle>(game, "_flagsWindowBounds").Location);
    }
}
