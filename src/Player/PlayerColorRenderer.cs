using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;

namespace Selvador.Player;

/// <summary>
/// Renders player sprites with color replacement based on character customization.
/// Handles pixel-perfect color swapping for gloves and shoes.
/// </summary>
public sealed class PlayerColorRenderer
{
    private readonly GraphicsDevice _graphicsDevice;
    private Texture2D? _cachedTexture;
    private Color[] _pixelData;
    private int _cachedWidth;
    private int _cachedHeight;
    private string _cachedCustomizationHash = string.Empty;
    private Rectangle _cachedSourceRect;
    private Texture2D? _cachedSourceTexture;

    // Default glove and shoe colors in the sprite sheet - use static readonly to avoid allocations
    private static readonly Color GloveDarkDefault = new Color(157, 163, 0);   // #9da300
    private static readonly Color GloveLightDefault = new Color(195, 207, 0);  // #c3cf00
    private static readonly Color ShoeDarkDefault = new Color(0, 157, 115);    // #009d73
    private static readonly Color ShoeLightDefault = new Color(0, 207, 151);   // #00cf97

    public PlayerColorRenderer(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
        _pixelData = Array.Empty<Color>();
    }

    /// <summary>
    /// Dispose cached textures.
    /// </summary>
    public void Dispose()
    {
        _cachedTexture?.Dispose();
        _cachedTexture = null;
    }

    /// <summary>
    /// Draw a player sprite with color customization.
    /// Uses pixel-perfect color replacement for gloves and shoes.
    /// </summary>
    public void DrawWithColorReplacement(
        SpriteBatch spriteBatch,
        Texture2D texture,
        Vector2 position,
        Rectangle sourceRect,
        Color tint,
        float rotation,
        Vector2 origin,
        float scale,
        SpriteEffects effects,
        CharacterCustomizationData? customization)
    {
        if (customization == null)
        {
            // No customization - draw normally
            spriteBatch.Draw(
                texture,
                position,
                sourceRect,
                tint,
                rotation,
                origin,
                scale,
                effects,
                0f);
            return;
        }

        // Check if we need to regenerate cached texture with new colors
        string customizationHash =
            $"{customization.GloveColorDark.R},{customization.GloveColorDark.G},{customization.GloveColorDark.B}," +
            $"{customization.GloveColorLight.R},{customization.GloveColorLight.G},{customization.GloveColorLight.B}," +
            $"{customization.ShoeColorDark.R},{customization.ShoeColorDark.G},{customization.ShoeColorDark.B}," +
            $"{customization.ShoeColorLight.R},{customization.ShoeColorLight.G},{customization.ShoeColorLight.B}";

        if (_cachedTexture == null || 
            _cachedWidth != sourceRect.Width || 
            _cachedHeight != sourceRect.Height ||
            _cachedSourceRect != sourceRect ||
            _cachedSourceTexture != texture ||
            _cachedCustomizationHash != customizationHash)
        {
            RegenerateCachedTexture(texture, sourceRect, customization);
            _cachedWidth = sourceRect.Width;
            _cachedHeight = sourceRect.Height;
            _cachedSourceRect = sourceRect;
            _cachedSourceTexture = texture;
            _cachedCustomizationHash = customizationHash;
        }

        spriteBatch.Draw(
            _cachedTexture!,
            position,
            null, // Already cropped in cached texture
            tint,
            rotation,
            origin,
            scale,
            effects,
            0f);
    }

    /// <summary>
    /// Regenerate cached texture with color replacement applied.
    /// </summary>
    private unsafe void RegenerateCachedTexture(Texture2D texture, Rectangle sourceRect, CharacterCustomizationData customization)
    {
        _cachedTexture?.Dispose();

        int pixelCount = sourceRect.Width * sourceRect.Height;
        if (_pixelData.Length < pixelCount)
        {
            _pixelData = new Color[pixelCount];
        }

        // Extract sprite sheet pixel data
        texture.GetData(0, sourceRect, _pixelData, 0, pixelCount);

        // Pre-compute replacement colors
        Color gloveDarkReplacement = new Color(customization.GloveColorDark.R, customization.GloveColorDark.G, customization.GloveColorDark.B);
        Color gloveLightReplacement = new Color(customization.GloveColorLight.R, customization.GloveColorLight.G, customization.GloveColorLight.B);
        Color shoeDarkReplacement = new Color(customization.ShoeColorDark.R, customization.ShoeColorDark.G, customization.ShoeColorDark.B);
        Color shoeLightReplacement = new Color(customization.ShoeColorLight.R, customization.ShoeColorLight.G, customization.ShoeColorLight.B);
        
        // Perform color replacement with unsafe pointer access for better performance
        fixed (Color* pixels = _pixelData)
        {
            for (int i = 0; i < pixelCount; i++)
            {
                Color pixel = pixels[i];
                
                if (ColorsMatch(pixel, GloveDarkDefault))
                {
                    pixels[i] = new Color(gloveDarkReplacement.R, gloveDarkReplacement.G, gloveDarkReplacement.B, pixel.A);
                }
                else if (ColorsMatch(pixel, GloveLightDefault))
                {
                    pixels[i] = new Color(gloveLightReplacement.R, gloveLightReplacement.G, gloveLightReplacement.B, pixel.A);
                }
                else if (ColorsMatch(pixel, ShoeDarkDefault))
                {
                    pixels[i] = new Color(shoeDarkReplacement.R, shoeDarkReplacement.G, shoeDarkReplacement.B, pixel.A);
                }
                else if (ColorsMatch(pixel, ShoeLightDefault))
                {
                    pixels[i] = new Color(shoeLightReplacement.R, shoeLightReplacement.G, shoeLightReplacement.B, pixel.A);
                }
            }
        }
        
        // Create new texture with replaced colors
        _cachedTexture = new Texture2D(_graphicsDevice, sourceRect.Width, sourceRect.Height);
        _cachedTexture.SetData(_pixelData, 0, pixelCount);
    }

    /// <summary>
    /// Check if two colors match exactly on RGB (alpha is ignored).
    /// Used to detect glove/shoe colors in sprite sheet.
    /// </summary>
    private static bool ColorsMatch(Color a, Color b)
    {
        // Exact match required for pixel-perfect replacement
        return a.R == b.R && a.G == b.G && a.B == b.B;
    }

}
