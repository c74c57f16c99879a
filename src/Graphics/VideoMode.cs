/*
 * Two video modes, IntegerLetterbox and Stretch, pinned to 0 and 1.
 */
namespace Selvador.Graphics
{
    public enum VideoMode
    {
        IntegerLetterbox = 0,
        Stretch = 1
    }
}
