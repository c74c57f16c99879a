/*
 * A bitmap font read from a PNG glyph grid of 16 columns by 16 rows, where the character code
 * (Latin-1) is row * 16 + column. The cell size comes from the file name (_10x10) or else is the
 * image size / 16. Glyphs are proportional: the advance is the rightmost opaque column + 1 plus
 * 1 px spacing, and empty cells (space) advance half a cell. A font whose name says "capitals"
 * draws a lowercase letter with its capital when the lowercase cell is empty. Text breaks at '\n'
 * and, with a wrap width, at word boundaries. Glyphs are tinted with the colour and outlined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Graphics
{
    public sealed class BitmapFont
    {
        private readonly Texture2D _texture;
        private readonly int[] _advance = new int[256];
        private readonly bool[] _hasGlyph = new bool[256];
        private readonly bool _capitalsOnly;

        public int GlyphCellWidth { get; }
        public int GlyphCellHeight { get; }

        /// <summary>
        /// Measured text: width and height in pixels and the number of lines.
        /// </summary>
        public readonly record struct TextSize(int Width, int Height, int Lines)
        {
            public int Item1 => Width;
            public int Item2 => Height;

            public void Deconstruct(out int width, out int height)
            {
                width = Width;
                height = Height;
            }
        }

        /// <summary>
        /// A relative path is resolved against the application directory, like the game's
        /// textures. Throws when the file is missing or not an image.
        /// </summary>
        public BitmapFont(GraphicsDevice graphicsDevice, string path)
        {
            string fullPath = Path.Combine(AppContext.BaseDirectory, path.Replace('/', Path.DirectorySeparatorChar));
            using (var stream = File.OpenRead(fullPath))
            {
                _texture = Texture2D.FromStream(graphicsDevice, stream);
            }

            string name = Path.GetFileNameWithoutExtension(fullPath);
            Match cell = Regex.Match(name, @"_(\d+)x(\d+)");
            GlyphCellWidth = cell.Success ? int.Parse(cell.Groups[1].Value) : _texture.Width / 16;
            GlyphCellHeight = cell.Success ? int.Parse(cell.Groups[2].Value) : _texture.Height / 16;
            _capitalsOnly = name.Contains("capitals", StringComparison.OrdinalIgnoreCase);

            var pixels = new Color[_texture.Width * _texture.Height];
            _texture.GetData(pixels);
            for (int code = 0; code < 256; code++)
            {
                int cellX = (code % 16) * GlyphCellWidth;
                int cellY = (code / 16) * GlyphCellHeight;
                int right = -1;
                for (int y = 0; y < GlyphCellHeight; y++)
                {
                    for (int x = GlyphCellWidth - 1; x > right; x--)
                    {
                        if (pixels[(cellY + y) * _texture.Width + cellX + x].A > 0)
                        {
                            right = x;
                            break;
                        }
                    }
                }
                _hasGlyph[code] = right >= 0 && code != ' ';
                _advance[code] = _hasGlyph[code] ? right + 2 : GlyphCellWidth / 2;
            }
        }

        /// <summary>
        /// maxWidth 0 means no wrapping; lineHeight 0 means GlyphCellHeight + 1. The height runs
        /// from the top of the first line to the bottom of the last line's glyphs.
        /// </summary>
        public TextSize MeasureText(string text, int maxWidth = 0, int lineHeight = 0)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new TextSize(0, 0, 0);
            }

            List<string> lines = SplitLines(text, maxWidth);
            int width = 0;
            foreach (string line in lines)
            {
                width = Math.Max(width, LineWidth(line));
            }
            return new TextSize(width, (lines.Count - 1) * LineStep(lineHeight) + GlyphCellHeight, lines.Count);
        }

        /// <summary>
        /// Draws the text with its top-left at (x, y). With outlineSize above 0 the glyphs are first
        /// drawn in outlineColor (black when default) at +-outlineSize around the position, faded
        /// with the text colour's alpha.
        /// </summary>
        public void DrawString(SpriteBatch spriteBatch, string text, float x, float y, Color color, int wrapWidth = 0, int lineHeight = 0, Color outlineColor = default, int outlineSize = 1)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            List<string> lines = SplitLines(text, wrapWidth);
            int step = LineStep(lineHeight);
            if (outlineSize > 0)
            {
                Color outline = (outlineColor == default ? Color.Black : outlineColor) * (color.A / 255f);
                for (int dy = -outlineSize; dy <= outlineSize; dy += outlineSize)
                {
                    for (int dx = -outlineSize; dx <= outlineSize; dx += outlineSize)
                    {
                        if (dx != 0 || dy != 0)
                        {
                            DrawLines(spriteBatch, lines, x + dx, y + dy, step, outline);
                        }
                    }
                }
            }
            DrawLines(spriteBatch, lines, x, y, step, color);
        }

        private void DrawLines(SpriteBatch spriteBatch, List<string> lines, float x, float y, int step, Color color)
        {
            foreach (string line in lines)
            {
                float penX = x;
                foreach (char c in line)
                {
                    int code = GlyphCode(c);
                    if (_hasGlyph[code])
                    {
                        var source = new Rectangle((code % 16) * GlyphCellWidth, (code / 16) * GlyphCellHeight, GlyphCellWidth, GlyphCellHeight);
                        spriteBatch.Draw(_texture, new Vector2(penX, y), source, color);
                    }
                    penX += _advance[code];
                }
                y += step;
            }
        }

        private int LineStep(int lineHeight)
        {
            return lineHeight > 0 ? lineHeight : GlyphCellHeight + 1;
        }

        private int GlyphCode(char c)
        {
            int code = c <= 255 ? c : '?';
            if (_capitalsOnly && !_hasGlyph[code] && char.ToUpperInvariant(c) <= 255)
            {
                code = char.ToUpperInvariant(c);
            }
            return code;
        }

        private int LineWidth(string line)
        {
            int width = 0;
            foreach (char c in line)
            {
                width += _advance[GlyphCode(c)];
            }
            return width;
        }

        private List<string> SplitLines(string text, int maxWidth)
        {
            var lines = new List<string>();
            foreach (string paragraph in text.Split('\n'))
            {
                if (maxWidth <= 0)
                {
                    lines.Add(paragraph);
                    continue;
                }

                string line = string.Empty;
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && LineWidth(candidate) > maxWidth)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
