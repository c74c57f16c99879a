/// <summary>
/// Runs mapping setup before the game exists, then disposes the game after Run returns.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        Selvador.Input.SdlGameControllerMapping.TrySetDefaultConfigFile();
        using var game = new Selvador.Take1Game();
        game.Run();
    }
}
