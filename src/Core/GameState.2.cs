/*
 * Names the two states the game can be in: running or paused.
 */
namespace Selvador.Core;

public enum GameState
{
    Playing,
    Paused
}
