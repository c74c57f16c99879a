/*
 * Bit flags controlling bitmap font layout and drawing; each value is a distinct power of two, so
 * flags combine with bitwise OR.
 */
using System;

namespace Selvador.Graphics;

[Flags]
public enum BitmapFontFlags : byte
{
    Monospace          = 1,
    MonospaceCentering = 2,
    DisableKerning     = 4,
    
    Center             = 8,
    Wrap               = 16,

    DrawOutline        = 32
}
