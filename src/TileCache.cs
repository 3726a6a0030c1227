using System.Runtime.InteropServices;
using Raylib_cs;
namespace CoolSpotPort;

/// <summary>One texture per distinct 16×16 cell (tile number plus its two flip bits), built on
/// first use and cached.</summary>
public sealed class TileCache
{
    private readonly Dictionary<int, Texture2D> _cache = [];
    private readonly LevelGfx _g;
    private readonly Color[] _pal;
    public TileCache(LevelGfx g, Color[] pal) => (_g, _pal) = (g, pal);

    private Texture2D Get(int cell)
    {
        // Flip bits 12 and 13 and the tile number stay in the key, and all other bits are dropped,
        // so cells that differ only in pass bits share one texture. For example, 0xC005 and 0x0005
        // both map to key 5.
        int key = cell & (3 << 12 | 1023);
        if (_cache.TryGetValue(key, out var t))
        {
            return t;
        }

        var idx = new byte[256];
        var mask = new bool[256];
        // Bit 13 is passed as the first flip flag and bit 12 as the second.
        _g.DecodeTile(key & 1023, (key & 1 << 13) != 0, (key & 1 << 12) != 0, idx, mask, out _, out _);
        var img = Raylib.GenImageColor(16, 16, new(0, 0, 0, 0));
        for (int i = 0; i < 256; i++)
        {
            if (mask[i])
            {
                // Pixels whose mask is clear keep the transparent fill from GenImageColor.
                Raylib.ImageDrawPixel(ref img, i & 15, i >> 4, _pal[idx[i]]);
            }
        }
        t = Raylib.LoadTextureFromImage(img);
        // Only the CPU image is freed here. The texture stays loaded as long as it sits in the
        // cache.
        Raylib.UnloadImage(img);
        _cache[key] = t;
        return t;
    }

    /// <summary>Draws the cells in view that share a bit with passMask; cells whose low 10 bits are
    /// 0 are skipped. left/right widen the drawn column range.</summary>
    public void Draw(int camX, int camY, int passMask, int left = 0, int right = 0)
    {
        // The shift floors negative values where division would truncate them, and the result is
        // clamped to 0. For example, camX 5 with left 16 gives -11 >> 4 = -1, which becomes 0.
        int x0 = Math.Max(0, left > 0 ? camX - left >> 4 : camX / 16);
        // The view is 320×200. Dividing the far edge includes a part-visible cell: camX 8 gives
        // columns up to 328 / 16 = 20.
        int x1 = Math.Min(_g.Cols - 1, (camX + Program.ScreenWidth + right) / 16);
        int y0 = Math.Max(0, camY / 16), y1 = Math.Min(_g.Rows - 1, (camY + Program.ScreenHeight) / 16);
        for (int rr = y0; rr <= y1; rr++)
        {
            int cellBase = rr * _g.Cols;
            for (int cc = x0; cc <= x1; cc++)
            {
                int cell = _g.Cells[cellBase + cc];
                // Tile number 0 is never drawn, even when its pass bits match.
                if ((cell & passMask) == 0 || (cell & 1023) == 0)
                {
                    continue;
                }

                Raylib.DrawTexture(Get(cell), cc * 16 - camX, rr * 16 - camY, Color.White);
            }
        }
    }
}
