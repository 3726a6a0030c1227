/*
 * Builds the menu's backdrop textures from files in the given directory and draws them each frame
 * with Raylib. The constructor reads the palette and bakes a 288×192 sky from a tile map, and the
 * "sign" and "newa" foreground layers are baked on first use and cached by name. Draw places
 * everything at a fixed 16-px offset. DrawWide shifts it and fills the columns beyond the sky with
 * mirrored sky and grass, rebuilding its cached edge textures whenever the needed widths change.
 * Both scroll the 48 bottom sky rows by the shared static phase D9A, which callers advance with
 * AdvanceRipple, and LoadJamie separately decodes a run-length-encoded 320×200 picture.
 */
using Raylib_cs;
using static Raylib_cs.Raylib;
using System.Numerics;

namespace CoolSpotPort;

/// <summary>Main-menu background drawn straight in screen space: the tiled sky
/// with its rippling lower rows, and an optional foreground layer.</summary>
public sealed class MenuBackground
{
    /// <summary>
    /// OffsetX places the 288-px sky 16 px from the window's left edge in Draw, and DrawWide adds
    /// its shift to it.
    /// </summary>
    public const int OffsetX = 16, OffsetY = 0, SkyW = 288, SkyH = 192, ScrollY = 0;
    private readonly Texture2D sky;
    private readonly string dir;
    /// <summary>
    /// The -1 starting widths can never match a real width, which is at least 0, so the first
    /// request always counts as a change.
    /// </summary>
    private Texture2D? skyWide; private int skyWideL = -1, skyWideR = -1;
    /// <summary>
    /// The grass strip is rows 104..191 of the sign layer (88 rows); the left fill reflects its
    /// first 150 columns and the right fill its last 98, from column 190.
    /// </summary>
    private const int GrassTop = 104, GrassLeftW = 150, GrassRightX = 190;
    private Texture2D? grassWide; private int grassWideL = -1, grassWideR = -1;
    /// <summary>
    /// Foreground textures built by BuildFg, keyed by layer name.
    /// </summary>
    private readonly Dictionary<string, Texture2D> fg = [];

    public Color[] Palette { get; }

    public MenuBackground(string originalDir)
    {
        dir = originalDir;
        // The palette must be loaded before BuildSky, which looks up every sky pixel in it.
        Palette = CoolSpotPort.Palette.FromBytes(File.ReadAllBytes(Path.Combine(dir, "li_rgb.rgb")));
        // Baked once with no scroll, so the sky texture stays fixed and only the way it is drawn
        // moves.
        sky = BuildSky(0, 0);
    }

    /// <summary>Ripple phase, advanced once per frame and wrapping at 576.</summary>
    public static ushort D9A;
    /// <summary>
    /// Rows 144..191 are drawn one at a time with a horizontal offset, and the rows above them are
    /// drawn static.
    /// </summary>
    private const int RippleY0 = 144, RippleRows = 48;

    /// <summary>
    /// Keeps D9A in 0..575; because it is static, every instance shares one phase.
    /// </summary>
    public static void AdvanceRipple() { D9A++; if (D9A >= 576) D9A = 0; }

    /// <summary>
    /// Decodes jamie.jam from this background's directory.
    /// </summary>
    private Texture2D BuildTitle() => LoadJamie(dir);

    /// <summary>Draws the sky (unless the layer is newa) and the named
    /// foreground layer at OffsetX.</summary>
    public void Draw(string layers = "", int dy = 0)
    {
        // The "newa" layer is drawn alone, with no sky behind it.
        if (layers != "newa")
        {
            DrawTextureRec(sky, new Rectangle(0, 0, SkyW, RippleY0), new Vector2(OffsetX, dy), Color.White);
            for (int row = 0; row < RippleRows; row++)
            {
                // Precedence gives ((factor * D9A) % 576) >> 1, an offset of 0..287, where factor
                // rises by one every 8 rows from 1 to 7. With D9A=100, row 0 gets 50, row 7 gets
                // 100, and row 47 gets 700%576=124, so 62.
                int x = (1 + ((row + 1) >> 3)) * D9A % 576 >> 1, y = RippleY0 + row;
                // Rotates the row: the part from x onward goes to the left edge and the first x
                // columns wrap to the right end, so the row keeps its 288-px width.
                DrawTextureRec(sky, new Rectangle(x, y, SkyW - x, 1),
                    new Vector2(OffsetX, dy + y), Color.White);
                if (x > 0) DrawTextureRec(sky, new Rectangle(0, y, x, 1),
                    new Vector2(OffsetX + SkyW - x, dy + y), Color.White);
            }
        }
        // The foreground is drawn after the sky so it sits on top.
        DrawFg(layers, dy, OffsetX);
    }

    private void DrawFg(string layers, int dy, int x0)
    {
        if (layers is "sign" or "newa")
        {
            if (!fg.TryGetValue(layers, out var tex)) fg[layers] = tex = BuildFg(layers);
            // Only the top-left 288×192 of the layer texture is drawn, whatever the layer's map
            // size.
            DrawTextureRec(tex, new Rectangle(0, 0, SkyW, SkyH), new Vector2(x0, dy), Color.White);
        }
    }

    /// <summary>The sky widened by left and right columns, its columns
    /// reflected at the sky's edges.</summary>
    private Texture2D BuildSkyMirrored(int left, int right)
    {
        var src = LoadImageFromTexture(sky);
        var img = GenImageColor(left + SkyW + right, SkyH, Color.Black);
        for (int c = -left; c < SkyW + right; c++)
        {
            // Positive modulo, so negative columns wrap too; 576 is one full forward-and-back
            // reflection cycle of the 288-px sky.
            int wrapped = ((c % 576) + 576) % 576;
            // Column 288 maps to 287 and column -1 (wrapped to 575) maps to 0, so each edge
            // repeats as in a mirror.
            int col = wrapped < SkyW ? wrapped : 575 - wrapped;
            for (int y = 0; y < SkyH; y++)
                ImageDrawPixel(ref img, left + c, y, GetImageColor(src, col, y));
        }
        var t = LoadTextureFromImage(img);
        UnloadImage(img); UnloadImage(src);
        return t;
    }

    /// <summary>Draws the background shifted by shift and widened to texW
    /// columns, filling the extra columns with mirrored sky and grass.</summary>
    public void DrawWide(string layers, int dy, int shift, int texW)
    {
        // l counts the columns between the window's left edge and the sky, and r counts those
        // between the sky's right edge and texW; each is 0 when the sky already covers that side.
        int x0 = OffsetX + shift, l = Math.Max(0, x0), r = Math.Max(0, texW - (x0 + SkyW));
        if (layers != "newa")
        {
            // Rebuilt only when l or r changes, and the old texture is unloaded first.
            if (!skyWide.HasValue || l != skyWideL || r != skyWideR)
            { if (skyWide.HasValue) UnloadTexture(skyWide.Value);
              skyWide = BuildSkyMirrored(l, r); skyWideL = l; skyWideR = r; }
            // Only the static top rows come from the widened texture; the ripple rows are drawn
            // from the plain sky below.
            DrawTextureRec(skyWide.Value, new Rectangle(0, 0, l + SkyW + r, RippleY0),
                new Vector2(x0 - l, dy), Color.White);
            for (int row = 0; row < RippleRows; row++)
            {
                int x = (1 + ((row + 1) >> 3)) * D9A % 576 >> 1, y = RippleY0 + row;
                // Each ripple row runs from column -l to SkyW+r as pieces of the sky row repeated
                // every 288 columns, not mirrored, and offset by x.
                for (int c = -l; c < SkyW + r; )
                {
                    int src = ((c + x) % SkyW + SkyW) % SkyW;
                    // A piece ends at the sky row's end or the strip's end. With l=10, r=0, x=50:
                    // c=-10 draws source 40..287 (248 px), then c=238 draws 0..49 (50 px),
                    // reaching 288.
                    int w = Math.Min(SkyW - src, SkyW + r - c);
                    DrawTextureRec(sky, new Rectangle(src, y, w, 1),
                        new Vector2(x0 + c, dy + y), Color.White);
                    c += w;
                }
            }
        }
        DrawFg(layers, dy, x0);
        // The grass fill is drawn only for the sign layer when extra columns exist, which also
        // keeps the fill image from having zero width.
        if (layers == "sign" && l + r > 0) DrawGrassWide(dy, x0, l, r);
    }

    /// <summary>The sign layer's grass mirrored into the extra columns left and
    /// right of the window.</summary>
    private void DrawGrassWide(int dy, int x0, int left, int right)
    {
        // Shares DrawFg's cache entry and builds the sign layer if it has not been drawn yet.
        if (!fg.TryGetValue("sign", out var sign)) fg["sign"] = sign = BuildFg("sign");
        const int span = 98;
        if (!grassWide.HasValue || left != grassWideL || right != grassWideR)
        {
            if (grassWide.HasValue) UnloadTexture(grassWide.Value);
            var src = LoadImageFromTexture(sign);
            var img = GenImageColor(left + right, 88, new Color(0, 0, 0, 0));
            for (int wx = 0; wx < left; wx++)
            {
                // Counts outward from the window edge: wx=left-1 gives u=0 and column 0, and the
                // fill ping-pongs across the first 150 columns every 300 px.
                int u = (left - 1 - wx) % (2 * GrassLeftW);
                int col = u < GrassLeftW ? u : 299 - u;
                for (int y = 0; y < 88; y++)
                    ImageDrawPixel(ref img, wx, y, GetImageColor(src, col, GrassTop + y));
            }
            for (int wx = 0; wx < right; wx++)
            {
                // wx=0 gives column 287 next to the sky's edge and wx=97 gives 190; after that it
                // turns back, repeating every 196 px.
                int u = wx % (2 * span);
                int col = SkyW - 1 - (u < span ? u : 2 * span - 1 - u);
                for (int y = 0; y < 88; y++)
                    ImageDrawPixel(ref img, left + wx, y, GetImageColor(src, col, GrassTop + y));
            }
            grassWide = LoadTextureFromImage(img);
            grassWideL = left; grassWideR = right;
            UnloadImage(img); UnloadImage(src);
        }
        int ty = dy + GrassTop;
        // The left part ends at x0 and the right part starts at x0+SkyW, so both butt against the
        // sky.
        if (left > 0) DrawTextureRec(grassWide!.Value, new Rectangle(0, 0, left, 88),
            new Vector2(x0 - left, ty), Color.White);
        if (right > 0) DrawTextureRec(grassWide!.Value, new Rectangle(left, 0, right, 88),
            new Vector2(x0 + SkyW, ty), Color.White);
    }

    /// <summary>jamie.jam: a 16-byte header with the frame data's offset at 14,
    /// then a 768-byte palette and the frame data. Control bytes: 0x00 ends,
    /// 0x80|n is a literal of n+1 bytes, anything else repeats the next byte
    /// (0x40 marks a 14-bit length). Decodes to a 320×200 image.</summary>
    public static Texture2D LoadJamie(string dir)
    {
        var bytes = File.ReadAllBytes(Path.Combine(dir, "jamie.jam"));
        var pal = CoolSpotPort.Palette.FromBytes(bytes[16..(16 + 768)]);
        var px = new byte[320 * 200];
        // The frame data starts at 16 plus the little-endian 16-bit value in bytes 14 and 15.
        int src = 16 + (bytes[14] | bytes[15] << 8), d = 0;
        // Stops at the end of input, at 64000 pixels, or at a 0 control byte, and any pixels not
        // written stay index 0.
        while (src < bytes.Length && d < px.Length)
        {
            int ctrl = bytes[src++];
            if (ctrl == 0) break;
            if ((ctrl & 0x80) != 0)
            {
                // Literal run: 0x85 copies the next 6 bytes.
                int len = (ctrl & 0x7F) + 1;
                for (int k = 0; k < len && d < px.Length; k++) px[d++] = bytes[src++];
            }
            else
            {
                // With 0x40 set, the low 6 bits of ctrl and the next byte form the count, so 0x41
                // 0x00 gives 0x100+1=257 copies; without it, 0x05 gives 6.
                int len = (ctrl & 0x40) != 0 ? (((ctrl << 8) | bytes[src++]) & 0x3FFF) + 1 : ctrl + 1;
                byte v = bytes[src++];
                for (int k = 0; k < len && d < px.Length; k++) px[d++] = v;
            }
        }
        var img = GenImageColor(320, 200, Color.Black);
        for (int i = 0; i < px.Length; i++)
            ImageDrawPixel(ref img, i % 320, i / 320, pal[px[i]]);
        var tex = LoadTextureFromImage(img);
        UnloadImage(img);
        return tex;
    }

    private Texture2D BuildSky(int scrollX, int scrollY)
    {
        // d74 is the tile map, with two little-endian 16-bit sizes and then a 16-bit entry per
        // cell; d76 holds the tile pixels, 256 bytes per tile.
        var d74 = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(dir, "li_nsky.pam")));
        var d76 = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(dir, "li_nsky.pac")));
        int dw = d74[0] | d74[1] << 8, dh = d74[2] | d74[3] << 8;
        var img = GenImageColor(SkyW, SkyH, Color.Black);
        // 18×12 tiles of 16 px; map coordinates wrap modulo the map size.
        for (int row = 0; row < SkyH / 16; row++)
            for (int col = 0; col < SkyW / 16; col++)
            {
                int x = ((scrollX >> 4) + col) % dw, y = ((scrollY >> 4) + row) % dh;
                int t = (d74[4 + 2 * (y * dw + x)] | d74[5 + 2 * (y * dw + x)] << 8) & 0x07FF;
                // Masked to 16 bits, so only the tile index's low 8 bits count: tile 0x105 reads
                // from 0x0500.
                int baseOffs = t << 8 & 0xFFFF;
                for (int py = 0; py < 16; py++)
                    for (int px = 0; px < 16; px++)
                        ImageDrawPixel(ref img, col * 16 + px, row * 16 + py,
                            Palette[d76[baseOffs + py * 16 + px]]);
            }
        var tex = LoadTextureFromImage(img);
        UnloadImage(img);
        return tex;
    }

    private Texture2D BuildFg(string name)
    {
        // Transparent where the tile is clear, so the layers stack.
        var g = new LevelGfx();
        var pam = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(dir, $"li_{name}.pam")));
        g.Blk = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(dir, $"li_{name}.pac")));
        // The size in tiles comes from the map's first four bytes, little-endian.
        int w = pam[0] | pam[1] << 8, h = pam[2] | pam[3] << 8;
        g.SetMap(pam, w, h);
        var img = GenImageColor(w * 16, h * 16, new Color(0, 0, 0, 0));
        var px = new byte[256]; var vis = new bool[256];
        for (int v = 0; v < h; v++)
            for (int u = 0; u < w; u++)
            {
                int cell = g.Cells[v * w + u];
                // Cells whose low 10 bits are zero are skipped and stay transparent.
                if ((cell & 0x03FF) == 0) continue;
                // Bits 0x2000 and 0x1000 of the cell go to DecodeTile as its two flags, and its
                // other outputs are discarded.
                g.DecodeTile(cell & 0x03FF, (cell & 0x2000) != 0, (cell & 0x1000) != 0, px, vis, out _, out _);
                for (int i = 0; i < 256; i++)
                    if (vis[i]) ImageDrawPixel(ref img, u * 16 + (i & 15), v * 16 + (i >> 4), Palette[px[i]]);
            }
        var tex = LoadTextureFromImage(img);
        UnloadImage(img);
        return tex;
    }
}
