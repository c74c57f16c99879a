/*
 * Bit flags that tune bitmap font layout and drawing: monospacing, kerning, centering, wrapping
 * and outlines. Each value is a distinct bit, so options combine with bitwise OR within one byte.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.UI;

namespace Selvador.Graphics
{
    [Flags]
    public enum BitmapFontFlags : byte
    {
        Monospace          = 0x1, // fixed-width monospaced font
        MonospaceCentering = 0x2, // automatically center each letter in a cell
        DisableKerning     = 0x4, // turn off kerning
        Center             = 0x8, // center the string; 'rect' param is emtpy -> whout clipping
        Wrap               = 0x10,// wrap the string given a 'rect' param; rect can be empty
        DrawOutline        = 0x20,// draw outline
    }
}
