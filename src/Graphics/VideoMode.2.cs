/*
 * How the game image is fitted to the screen: integer-scaled with letterboxing, or stretched.
 */
namespace Selvador.Graphics;

public enum VideoMode
{
    IntegerLetterbox,
    Stretch
}
