/*
 * Top-level entry point, where mapping setup runs before the game is constructed.
 */
using Selvador;
using Selvador.Input;

// The returned result is ignored, so startup continues either way.
SdlGameControllerMapping.TrySetDefaultConfigFile();
using Take1Game game = new();
// Blocks until exit, then the using declaration disposes the game.
game.Run();
