/*
 * Caches, for a texture region, recoloured copies and lists of its distinct colours. The key
 * combines the texture's identity, the region and, for recolours, the replacement map. Both caches
 * share one lock and one use-tick counter. The texture cache is capped with least-recently-used
 * eviction that disposes the evicted texture, while colour lists are never evicted. Pixel reads
 * and texture creation run outside the lock, and only lookups and stores hold it. Returned
 * textures belong to the cache, but colour lists are handed out as copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;

namespace Selvador.Graphics;

public static class SpriteColorReplaceCache
{
    /// <summary>
    /// Each insert is followed by at most one eviction, which keeps the count at or below this cap.
    /// </summary>
    private const int MaxTextureEntries = 256;
    private static readonly Dictionary<string, TextureCacheEntry> TextureCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ColorListCacheEntry> ColorListCache = new(StringComparer.Ordinal);
    private static readonly object CacheLock = new();
    /// <summary>
    /// Incremented under CacheLock on every hit and insert; a larger value means more recently
    /// used.
    /// </summary>
    private static int _useTick;

    public static Texture2D? GetReplacedTexture(
        Texture2D sourceTexture,
        Rectangle sourceRect,
        IReadOnlyList<ColorReplaceData>? replacements)
    {
        // A null result means no recoloured copy was produced.
        if (replacements == null || replacements.Count == 0 || sourceRect.Width <= 0 || sourceRect.Height <= 0)
            return null;

        // Entries sharing the same From colour overwrite each other, so the last one wins.
        Dictionary<int, Color> byKey = BuildReplacementMap(replacements);
        if (byKey.Count == 0)
            return null;

        string key = BuildTextureCacheKey(sourceTexture, sourceRect, byKey);
        lock (CacheLock)
        {
            // A cached texture that has been disposed counts as a miss; it is rebuilt and its
            // entry replaced.
            if (TextureCache.TryGetValue(key, out TextureCacheEntry? cached) &&
                !cached.Texture.IsDisposed)
            {
                cached.LastUseTick = ++_useTick;
                return cached.Texture;
            }
        }

        int count = sourceRect.Width * sourceRect.Height;
        Color[] pixels = new Color[count];
        sourceTexture.GetData(0, sourceRect, pixels, 0, count);

        for (int i = 0; i < pixels.Length; i++)
        {
            Color p = pixels[i];
            // Matching compares RGB only and keeps the original alpha. For example, a replacement
            // from (255,0,0) to (0,0,255) turns (255,0,0,128) into (0,0,255,128), and transparent
            // pixels are recoloured too.
            int inKey = ToRgbKey(p.R, p.G, p.B);
            if (byKey.TryGetValue(inKey, out Color to))
            {
                pixels[i] = new Color(to.R, to.G, to.B, p.A);
            }
        }

        Texture2D result = new(sourceTexture.GraphicsDevice, sourceRect.Width, sourceRect.Height);
        result.SetData(pixels);

        lock (CacheLock)
        {
            TextureCache[key] = new TextureCacheEntry(result, ++_useTick);
            TrimTextureCacheIfNeeded();
        }

        return result;
    }

    /// <summary>
    /// Collects distinct RGB values in scan order, skipping fully transparent pixels. It stops at
    /// maxColors, so the cap chooses colours by scan order before the list is sorted by R, then G,
    /// then B.
    /// </summary>
    public static List<Color> ExtractUniqueColors(Texture2D sourceTexture, Rectangle sourceRect, int maxColors = 512)
    {
        if (sourceRect.Width <= 0 || sourceRect.Height <= 0)
            return new List<Color>();

        string key = BuildColorListCacheKey(sourceTexture, sourceRect, maxColors);
        lock (CacheLock)
        {
            if (ColorListCache.TryGetValue(key, out ColorListCacheEntry? cached))
            {
                cached.LastUseTick = ++_useTick;
                // A copy is returned so that callers can change the list without corrupting the
                // cache.
                return cached.Colors.ToList();
            }
        }

        int count = sourceRect.Width * sourceRect.Height;
        Color[] pixels = new Color[count];
        sourceTexture.GetData(0, sourceRect, pixels, 0, count);

        HashSet<int> seen = new();
        List<Color> colors = new();

        for (int i = 0; i < pixels.Length; i++)
        {
            Color p = pixels[i];
            if (p.A == 0)
                continue;

            int rgb = ToRgbKey(p.R, p.G, p.B);
            if (!seen.Add(rgb))
                continue;

            // The three-argument Color constructor gives alpha 255, so every listed colour is
            // opaque.
            colors.Add(new Color((int)p.R, (int)p.G, (int)p.B));
            if (colors.Count >= maxColors)
                break;
        }

        colors.Sort((a, b) =>
        {
            int c = a.R.CompareTo(b.R);
            if (c != 0) return c;
            c = a.G.CompareTo(b.G);
            if (c != 0) return c;
            return a.B.CompareTo(b.B);
        });

        lock (CacheLock)
        {
            ColorListCache[key] = new ColorListCacheEntry(colors.ToList(), ++_useTick);
        }

        return colors;
    }

    private static Dictionary<int, Color> BuildReplacementMap(IReadOnlyList<ColorReplaceData> replacements)
    {
        Dictionary<int, Color> map = new();
        for (int i = 0; i < replacements.Count; i++)
        {
            ColorData from = replacements[i].From;
            ColorData to = replacements[i].To;
            int key = ToRgbKey(from.R, from.G, from.B);
            map[key] = new Color(to.R, to.G, to.B);
        }

        return map;
    }

    private static string BuildTextureCacheKey(Texture2D texture, Rectangle sourceRect, Dictionary<int, Color> replacementMap)
    {
        // The identity hash distinguishes texture objects whatever their own GetHashCode does.
        int textureId = RuntimeHelpers.GetHashCode(texture);
        unchecked
        {
            int hash = 17;
            // The pairs are hashed in key order, so the same replacements given in any order
            // produce the same key.
            foreach (KeyValuePair<int, Color> pair in replacementMap.OrderBy(pair => pair.Key))
            {
                hash = (hash * 31) + pair.Key;
                hash = (hash * 31) + ToRgbKey(pair.Value.R, pair.Value.G, pair.Value.B);
            }

            return $"{textureId}:{sourceRect.X}:{sourceRect.Y}:{sourceRect.Width}:{sourceRect.Height}:{hash}";
        }
    }

    private static string BuildColorListCacheKey(Texture2D texture, Rectangle sourceRect, int maxColors)
    {
        int textureId = RuntimeHelpers.GetHashCode(texture);
        return $"{textureId}:{sourceRect.X}:{sourceRect.Y}:{sourceRect.Width}:{sourceRect.Height}:{maxColors}";
    }

    /// <summary>
    /// Evicts the single entry with the smallest LastUseTick, disposing its texture first.
    /// </summary>
    private static void TrimTextureCacheIfNeeded()
    {
        if (TextureCache.Count <= MaxTextureEntries)
            return;

        KeyValuePair<string, TextureCacheEntry> oldest =
            TextureCache.OrderBy(kvp => kvp.Value.LastUseTick).FirstOrDefault();
        if (string.IsNullOrEmpty(oldest.Key))
            return;

        if (!oldest.Value.Texture.IsDisposed)
            oldest.Value.Texture.Dispose();
        TextureCache.Remove(oldest.Key);
    }

    /// <summary>
    /// Packs RGB into one int; for example, (1,2,3) gives 65536 + 512 + 3 = 66051.
    /// </summary>
    private static int ToRgbKey(byte r, byte g, byte b) => (r << 16) | (g << 8) | b;

    private sealed class TextureCacheEntry
    {
        public TextureCacheEntry(Texture2D texture, int lastUseTick)
        {
            Texture = texture;
            LastUseTick = lastUseTick;
        }

        public Texture2D Texture { get; }
        /// <summary>
        /// Mutable so that cache hits can refresh recency; it is only written under CacheLock.
        /// </summary>
        public int LastUseTick { get; set; }
    }

    private sealed class ColorListCacheEntry
    {
        public ColorListCacheEntry(List<Color> colors, int lastUseTick)
        {
            Colors = colors;
            LastUseTick = lastUseTick;
        }

        public List<Color> Colors { get; }
        public int LastUseTick { get; set; }
    }
}
