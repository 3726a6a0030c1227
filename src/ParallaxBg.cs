/*
 * Draws a wrapping background layer. Draw picks a pixel offset from the mode, camera and frame. It
 * then fills a color buffer by looking up each pixel through the PMap block map, the PBlk pixel
 * bytes and the palette. The buffer is uploaded to a texture that is created on first use and
 * recreated when the drawn width changes. Draw returns false when it draws nothing.
 */
using Raylib_cs;
using Math = System.Math;

namespace CoolSpotPort;

/// <summary>
/// Fondo de parallax. Modos: 1=ondulado, 2..4=mitad de la cámara,
/// 5=mitad de la cámara sin avance por frame, 6=-8*(frame+2),
/// 7 o más=sin fondo; el resto avanza con el frame. Hace wrap horizontal
/// y vertical con el mapa de bloques.
/// </summary>
public sealed class ParallaxBg
{
    private static readonly int[] Ripple = // Tabla de 32 pasos del ondulado
    {
        0, 0, 1, 2, 3, 5, 7, 9, 11, 13, 15, 17, 18, 19, 20, 20,
        20, 20, 19, 18, 17, 15, 13, 11, 9, 7, 5, 3, 2, 1, 0, 0,
    };

    private readonly LevelGfx _g;
    private readonly Color[] _pal;
    private Texture2D _tex;
    private bool _init;
    private Color[] _buf = new Color[Hud.ViewW * Hud.ViewH];
    private int _bufW = Hud.ViewW;

    public ParallaxBg(LevelGfx g, Color[] pal)
    {
        _g = g;
        _pal = pal;
    }

    /// <param name="left">Expansión de la vista a la izquierda: visible [Sx-left, Sx+288+right).</param>
    public bool Draw(int mode, float camX, float camY, float frame,
        int left = 0, int right = 0)
    {
        if (mode >= 7 || _g.PMap.Length < 4 || _g.PBlk.Length == 0) return false;

        int cw = _g.PMap[0] | (_g.PMap[1] << 8);
        int ch = _g.PMap[2] | (_g.PMap[3] << 8);
        if (cw <= 0 || ch <= 0) return false;
        int pw = cw * 16, ph = ch * 16;

        double scx = camX, scy = camY, px, py;
        if (mode == 1)
        {
            // Scales camera X by the ratio of the background's width terms to the level's width
            // terms; Math.Max keeps the divisor at least 1.
            px = scx * (cw * 2 - 18) / Math.Max(1, _g.Cols * 2 - 18);
            double fp = frame / 2.0;
            int fi = (int)Math.Floor(fp);
            double ft = fp - fi;
            double t0 = Ripple[(fi - 1) & 31], t1 = Ripple[fi & 31],
                t2 = Ripple[(fi + 1) & 31], t3 = Ripple[(fi + 2) & 31];
            // Catmull-Rom interpolation between Ripple entries t1 and t2, with each entry spanning
            // two frames; at ft = 0 it gives exactly t1.
            double wob = 0.5 * (2 * t1 + (-t0 + t2) * ft
                + (2 * t0 - 5 * t1 + 4 * t2 - t3) * ft * ft
                + (-t0 + 3 * t1 - 3 * t2 + t3) * ft * ft * ft);
            py = scy * (ch - 2 - 10) / Math.Max(1, _g.Rows - 10) + wob;
        }
        else if (mode is >= 2 and <= 4)
        {
            px = scx / 2.0;
            py = scy / 2.0;
        }
        else
        {
            px = mode == 6 ? -8.0f * (frame + 2f)
                : scx / 2.0 + (mode == 5 ? 0f : frame);
            py = scy * (ch - 10) / Math.Max(1, _g.Rows - 10);
        }
        int x0 = (int)Math.Floor(px), y0 = (int)Math.Floor(py);
        // The double modulo keeps negative offsets inside the map, so -5 with pw = 256 becomes
        // 251.
        x0 = ((x0 % pw) + pw) % pw;
        y0 = ((y0 % ph) + ph) % ph;

        int maxX = Hud.ViewW + left + right;
        if (maxX != _bufW)
        {
            _buf = new Color[maxX * Hud.ViewH];
            _bufW = maxX;
            // Freeing the texture here makes the code below recreate it at the new width.
            if (_init) { Raylib.UnloadTexture(_tex); _init = false; }
        }

        for (int y = 0; y < Hud.ViewH; y++)
        {
            int gy = (y0 + y) % ph;
            int bRow = gy >> 4, py2 = gy & 15;
            for (int xx = 0; xx < maxX; xx++)
            {
                // Shifting by left makes buffer column 0 show the pixel left columns before the
                // camera offset.
                int gx = ((x0 + xx - left) % pw + pw) % pw;
                int bCol = gx >> 4;
                int entry = 4 + 2 * (bRow * cw + bCol);
                // Reads a little-endian entry and keeps its low 11 bits. The two bytes are then
                // swapped into a PBlk offset, so 0x0102 becomes 0x0201 = 513. Each block takes
                // 16×16 bytes.
                int b16 = (_g.PMap[entry] | (_g.PMap[entry + 1] << 8)) & 0x7FF;
                int block = ((b16 & 0xFF) << 8) | (b16 >> 8);
                int bi = block + py2 * 16 + (gx & 15);
                // Indices past the end of PBlk draw black.
                _buf[y * maxX + xx] = bi < _g.PBlk.Length ? _pal[_g.PBlk[bi]] : Color.Black;
            }
        }

        if (!_init)
        {
            Image img = Raylib.GenImageColor(maxX, Hud.ViewH, Color.Black);
            _tex = Raylib.LoadTextureFromImage(img);
            Raylib.UnloadImage(img);
            _init = true;
        }
        Raylib.UpdateTexture(_tex, _buf);
        Raylib.DrawTexture(_tex, Hud.ViewX - left, Hud.ViewY, Color.White);
        return true;
    }
}
