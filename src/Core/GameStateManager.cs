/*
 * Holds the game's play state; the game starts Playing and TogglePause flips it between Playing
 * and Paused.
 */
namespace Selvador.Core
{
    public sealed class GameStateManager
    {
        public GameState State { get; private set; } = GameState.Playing;

        public void TogglePause()
        {
            State = State == GameState.Playing ? GameState.Paused : GameState.Playing;
        }
    }
}
