/*
 * The two game states, playing and paused, pinned to 0 and 1.
 */
namespace Selvador.Core
{
    public enum GameState
    {
        Playing = 0,
        Paused = 1
    }
}
