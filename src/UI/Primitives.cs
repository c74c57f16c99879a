using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.UI;

/// <summary>
/// 1x1 white texture used by all primitive drawing helpers.
/// </summary>
public static class Primitives
{
    public static Texture2D CreatePixel(GraphicsDevice gd)
    {
        var pixel = new Texture2D(gd, 1, 1);
        pixel.SetData(new[] { Color.White });
        return pixel;
    }
}
