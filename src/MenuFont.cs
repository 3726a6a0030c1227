/*
 * Draws menu text from glyph sprites in cset.xun, turning each glyph into a texture on demand.
 * TryGlyph maps a character through Table to a glyph index, colours the glyph's nonzero pixels
 * through the palette shifted by pal, and caches the result. PrintPx and PrintWin advance a fixed
 * 8 px per character times the scale, the same rule Width uses. ClearCache frees the textures, and
 * later prints rebuild them.
 */
using Raylib_cs;
using static Raylib_cs.Raylib;
using System.Numerics;

namespace CoolSpotPort;

/// <summary>XUN font (cset.xun).</summary>
public sealed class MenuFont
{
    /// <summary>
    /// A character's position here is its glyph index; letters are listed in lowercase only, so
    /// TryGlyph lowercases first.
    /// </summary>
    internal const string Table = "!\"#$%&'()*+,-./0123456789:;<=>?@abcdefghijklmnopqrstuvwxyz";
    private readonly List<SpriteFrame> glyphs;
    private readonly Color[] palette;
    /// <summary>
    /// Each palette shift of a glyph is a separate texture.
    /// </summary>
    private readonly Dictionary<(int glyph, int pal), Texture2D> cache = [];

    public MenuFont(string originalDir, Color[] palette)
    { glyphs = XunSprite.Load(Path.Combine(originalDir, "cset.xun")); this.palette = palette; }

    /// <summary>Unloads every cached glyph texture.</summary>
    public void ClearCache()
    {
        foreach (var t in this.cache.Values) UnloadTexture(t);
        this.cache.Clear();
    }

    /// <param name="col">Column in 8-px characters.</param>
    public void Print(int col, int y, string text, int pal = 0) => PrintPx(col * 8, y, text, pal, Color.White, 1);
    public static int Width(string text, int scale = 1) => text.Length * 8 * scale;

    private bool TryGlyph(char ch, int pal, out Texture2D tex)
    {
        tex = default;
        int i = Table.IndexOf(char.ToLowerInvariant(ch));
        if (i < 0 || i >= glyphs.Count) return false;   // space and unknowns advance the column without drawing
        if (!this.cache.TryGetValue((i, pal), out tex))
        {
            var f = glyphs[i];
            var img = GenImageColor(f.Width, f.Height, new Color(0, 0, 0, 0));
            for (int y = 0; y < f.Height; y++)
                for (int x = 0; x < f.Width; x++)
                {
                    byte px = f.Pixels[y * f.Width + x];
                    // Index 0 stays transparent, and the shifted index wraps in a byte: px 3 with
                    // pal 16 gives palette[19], and px 250 gives (byte)266 = 10.
                    if (px != 0) ImageDrawPixel(ref img, x, y, palette[(byte)(px + pal)]);
                }
            this.cache[(i, pal)] = tex = LoadTextureFromImage(img);
            // Point filtering keeps scaled glyphs pixel-sharp.
            SetTextureFilter(tex, TextureFilter.Point);
            UnloadImage(img);
        }
        return true;
    }

    /// <summary>pal offsets the glyph's palette indices, tint multiplies the
    /// colours and scale enlarges each glyph.</summary>
    public void PrintPx(int x, int y, string text, int pal, Color tint, int scale)
    {
        foreach (char ch in text)
        {
            if (TryGlyph(ch, pal, out var tex))
            {
                if (scale == 1) DrawTexture(tex, x, y, tint);
                else DrawTextureEx(tex, new Vector2(x, y), 0, scale, tint);
            }
            // Undrawn characters still advance, so a space takes a full cell.
            x += 8 * scale;
        }
    }

    /// <summary>Prints at fractional window coordinates, each glyph scaled by
    /// sx and sy.</summary>
    public void PrintWin(float x, float y, string text, Color tint, float sx, float sy)
    {
        foreach (char ch in text)
        {
            // Always uses palette shift 0.
            if (TryGlyph(ch, 0, out var tex))
                DrawTexturePro(tex, new Rectangle(0, 0, tex.Width, tex.Height),
                    new Rectangle(x, y, tex.Width * sx, tex.Height * sy), Vector2.Zero, 0f, tint);
            x += 8f * sx;
        }
    }
}
