// Recursos del lanzador desde los data files: compone las 12x18 metatiles 16x16 del
// fondo "sky" desde el .pam/.pac y vuelca los glifos de la fuente XUN como atlas
// con los colores de la paleta.
using System;
using System.Collections.Generic;
using System.IO;
using Raylib_cs;
using Color = Raylib_cs.Color;

namespace CoolSpotPort;

/// <summary>
/// Builds both launcher images from the original files and returns 0 once both PNGs are written.
/// </summary>
public static class LauncherAssets
{
    public static int Generate(string originalDir, string outDir)
    {
        Directory.CreateDirectory(outDir);
        var pal = Palette.FromBytes(File.ReadAllBytes(Path.Combine(originalDir, "li_rgb.rgb")));

        // --- Fondo sky: 12x18 metatiles de 16x16 ---
        var pam = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(originalDir, "li_nsky.pam")));
        var pac = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(originalDir, "li_nsky.pac")));
        // The .pam starts with a little-endian width and height in metatiles, followed by 16-bit
        // entries. The word for metatile (col, row) sits at 4 + 2*(row*ww + col).
        int ww = pam[0] | (pam[1] << 8), wh = pam[2] | (pam[3] << 8);
        // 288x192 is 18 columns by 12 rows of 16-pixel metatiles.
        var sky = Raylib.GenImageColor(MenuBackground.SkyW, MenuBackground.SkyH, Color.Black);
        for (int tr = 0; tr < 12; tr++)
            for (int tc = 0; tc < 18; tc++)
            {
                int col = tc % ww, row = tr % wh, p = 4 + 2 * (row * ww + col);
                // The low 11 bits pick a 256-byte tile in the .pac, and the offset is kept to 16
                // bits: entry 3 reads from byte 768.
                int w = (pam[p] | (pam[p + 1] << 8)) & 0x7ff, off = (w << 8) & 0xffff;
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                        Raylib.ImageDrawPixel(ref sky, tc * 16 + x, tr * 16 + y, pal[pac[off + y * 16 + x]]);
            }
        bool written = Raylib.ExportImage(sky, Path.Combine(outDir, "launcher_sky.png"));
        Raylib.UnloadImage(sky);

        // --- Fuente XUN (glifos 8x8): atlas con los colores de la paleta ---
        var cset = XunSprite.Load(Path.Combine(originalDir, "cset.xun"));
        // The background is transparent and glyph g starts at x = g*8.
        var font = Raylib.GenImageColor(cset.Count * 8, 8, new Color(0, 0, 0, 0));
        var used = new SortedSet<byte>();
        for (int g = 0; g < cset.Count; g++)
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    byte ci = cset[g].Pixels[y * cset[g].Width + x];
                    // Index 0 is never painted, so it stays transparent and is not listed as used.
                    if (ci != 0) { Raylib.ImageDrawPixel(ref font, g * 8 + x, y, pal[ci]); used.Add(ci); }
                }
        written &= Raylib.ExportImage(font, Path.Combine(outDir, "launcher_font.png"));
        Raylib.UnloadImage(font);
        Console.WriteLine($"glifos={cset.Count} indices usados=" + string.Join(",", used));
        foreach (byte ci in used)
            Console.WriteLine($"  pal[{ci}]=({pal[ci].R},{pal[ci].G},{pal[ci].B})");
        return written ? 0 : 1;
    }
}
