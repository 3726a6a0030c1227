#nullable enable
using System;
using System.Collections.Generic;
using Raylib_cs;

namespace CoolSpotPort;

/// <summary>
/// El marcador del juego: el casco animado, las vidas, los digitos del
/// marcador, la bonificacion y el tiempo (mm:ss).
/// </summary>
public sealed class Hud
{
    public const int ViewX = 16;        // margen del area de juego
    public const int ViewY = 32;        // tira del marcador
    public const int ViewW = 320 - ViewX - ViewX; // 288
    public const int ViewH = 192 - ViewY; // 160

    readonly EntityUpdater _u;
    private MenuFont? _mf;
    private Color[]? _mfPal;
    private Color[]? _pal;
    private readonly Color[] _mfSeen = new Color[8];
    private readonly SpriteBank _bank;
    private readonly byte[] _font;
    private readonly string _dir;
    private readonly Dictionary<int, Texture2D> _opaque = new();
    private int _subTick;   // acumulador: cada ciclo suma 3; al llegar a 70 un segundo
    private int _seconds;   // segundos desde el Reset del tiempo
    private int _lastSeconds;

    public Hud(EntityUpdater u, SpriteBank bank, string originalDir, int lives = 3)
    {   // Valores iniciales: vidas, sin bonificacion, digitos a 0 y casco en 7.
        _u = u; _bank = bank; _dir = originalDir;
        _font = System.IO.File.ReadAllBytes(
            System.IO.Path.Combine(originalDir, "bbc.chr"));
        u.WrCs(0x41F9, (ushort)lives); // 16889 vidas
        u.WrCs(0x41DD, 0);             // 16861 bonificacion
        for (ushort a = 0x0764; a < 0x076A; a++)
            u.WrCsB(a, 0);             // digitos del marcador
        u.WrCs(0x41FB, 7);             // 16891 SpriteChg del casco
        u.WrCs(0x0DA0, 0);             // 3488 fase del aviso de poco tiempo
    }

    // El Reset del tiempo: acumulador y segundos a 0.
    public void ResetClock_140A()
    {
        _subTick = 0; _seconds = 0; _lastSeconds = 0;
    }

    // Empezar un juego de cero
    public void ResetGame_13A4()
    {
        // Lives come from the config, not the constructor argument; the helmet and the warning
        // phase are left as they are.
        _u.WrCs(0x41F9, (ushort)GameConfig.Current.LivesAtStart);
        _u.WrCs(0x41DD, 0);
        for (ushort a = 0x0764; a < 0x076A; a++) _u.WrCsB(a, 0);
    }

    /// <param name="lowTimeWarning">
    /// Si suena el aviso cuando al tiempo le quedan 20 segundos.
    /// </param>
    public void Step(bool lowTimeWarning = true)
    {
        // Los segundos salen de un acumulador: 3 por ciclo, 70 llenan un segundo.
        if (_u.RdCs(0x014C) != 0) // 332: el reloj corre
        {
            // The remainder carries over: 70 running steps add 210, exactly 3 seconds.
            _subTick += 3;
            while (_subTick >= 70) { _subTick -= 70; _seconds++; }
        }
        // Runs before the time is lowered below, so the time digit words lag one step.
        PaintDirty();            // repinta los digitos del tiempo si el valor cambio

        // La bonificacion pasa a los digitos del marcador por tramos.
        short bonus = (short)_u.RdCs(0x41DD); // 16861 bonificacion

        if (bonus != 0)
        {
            int dx, sub;
            // The digits hold tens: a bonus of 10 adds 1 to the lowest one. A bonus of 2500 moves
            // 1000 now (dx 0x100, third digit), then 1500 in chunks of 100.
            if (bonus < 0 || bonus > 10000) { dx = 0x1000; sub = 10000; }
            else if (bonus > 2000) { dx = 0x100; sub = 1000; }
            else if (bonus > 300) { dx = 0x10; sub = 100; }
            else { dx = 1; sub = 10; }
            _u.WrCs(0x41DD, (ushort)(bonus - sub));
            AddDigits(dx);    // suma con acarreo entre digitos
        }

        ushort time = _u.RdCs(0x41DB); // 16859 tiempo en segundos
        if (time != 0 && _seconds != _lastSeconds)
        {
            _u.WrCs(0x41DB, (ushort)(time - (_seconds - _lastSeconds)));
            _lastSeconds = _seconds;
        }

        // El aviso de poco tiempo suena una sola vez, al quedar 20 segundos.
        if (lowTimeWarning && _u.RdCs(0x0DA0) == 0 && _u.RdCs(0x41DB) == 20)
        {
            // Raising 0x0DA0 stops repeats; in this class only the constructor sets it back to 0.
            SoundBank.PlayMusic(132);
            _u.WrCs(0x0DA0, (ushort)(_u.RdCs(0x0DA0) + 1));
        }
    }

    void PaintDirty()
    {
        ushort n = _u.RdCs(0x0762); // 1890
        n &= 0xFF9F;
        _u.WrCs(0x0762, n);
        int s = _u.RdCs(0x41DB);    // tiempo en segundos
        // Minutes, tens of seconds, units: 125 s gives 2, 0, 5.
        int min = s / 60;             // en tres digitos
        int sec = s % 60;
        int[] want = { min, sec / 10, sec % 10 };
        for (int i = 0; i < 3; i++)
        {
            ushort a = (ushort)(0x076C + i * 2); // 1900 1902 1904
            if (_u.RdCs(a) != want[i])
                _u.WrCs(a, (ushort)want[i]);
        }
    }

    void AddDigits(int dx)
    {
        int i = 0, from = 0x0768; // 1896, el de menor peso
        while (i < 5)
        {
            // Nibble k of dx goes to the k-th digit up from 0x0768. A carry bumps dx and lands in
            // the next digit. With the dx values Step passes, q is at most 11, so one subtraction
            // is enough. A carry out of 0x0764 is lost.
            int q = dx & 0xF; dx >>= 4;
            int a = _u.RdCsB((ushort)from);
            q += a;
            if (q != a)
            {   // si no cambia no se escribe
                if (q >= 10) { q -= 10; dx++; }
                _u.WrCsB((ushort)from, (byte)q);
            }
            i++; from--;
        }
    }

    /// <summary>Sprite sin transparencia: la misma forma con fondo negro.
    /// Se cachea el Texture2D por imagen.</summary>
    Texture2D Opaque(int idx, Color[] pal)
    {
        // Keyed by index only, so a texture keeps the palette of its first call.
        if (_opaque.TryGetValue(idx, out var t)) return t;
        var f = _bank.Frames[idx];
        var img = Raylib.GenImageColor(f.Width, f.Height, Color.Black);
        for (int y = 0; y < f.Height; y++)
            for (int x = 0; x < f.Width; x++)
                Raylib.ImageDrawPixel(ref img, x, y,
                    pal[f.Pixels[y * f.Width + x]]);
        t = Raylib.LoadTextureFromImage(img);
        Raylib.UnloadImage(img);
        _opaque[idx] = t;
        return t;
    }

    // Cuadro de fondo en el color 5 de la paleta
    static void Box(int x, int y, int w, int h, Color[] pal)
        => Raylib.DrawRectangle(x, y, w, h, pal[5]);

    /// <summary>Escribe un texto con la fuente bbc.chr, con una tinta de la paleta por fila.</summary>
    public void DrawMessage(string text, int col, int y, Color[] pal)
    {
        for (int i = 0; i < text.Length; i++)
        {
            // 8 bytes per glyph from code 32, so 'A' starts at byte 264. Skipped characters still
            // take a column.
            int g = (text[i] - 32) * 8;
            if (text[i] == ' ' || g < 0 || g + 8 > _font.Length) continue;
            // Bit 0x80 is the leftmost pixel; row r takes ink pal[8 + r].
            for (int r = 0; r < 8; r++)
                for (int b = 0; b < 8; b++)
                    if ((_font[g + r] & (0x80 >> b)) != 0)
                        Raylib.DrawRectangle((col + i) * 8 + b, y + r, 1, 1,
                            pal[(8 + r) & 0xFF]);
        }
    }

    void Nibble(int n, int x, int y)
    {
        // Values 10 to 15 after masking, negatives included, leave the cleared cell blank.
        Box(x, y, 8, 8, _pal!);
        n &= 0xF; if (n < 10) _mf!.Print(x / 8, y, ((char)('0' + n)).ToString(), 0);
    }

    public void Draw(Color[] pal, Func<int, Texture2D> transparent, bool wide = false)
    {
        _pal = pal;
        // A new palette array rebuilds the font; the same array with changed first 8 colours only
        // clears its cache.
        if (_mf == null || _mfPal != pal)
        {
            _mf = new MenuFont(_dir, pal);
            _mfPal = pal;
            Array.Copy(pal, _mfSeen, 8);
        }
        else
        {   // la misma paleta con otros colores: se rehace la cache de la fuente
            for (int h = 0; h < 8; h++)
                if (!pal[h].Equals(_mfSeen[h]))
                {
                    _mf.ClearCache();
                    Array.Copy(pal, _mfSeen, 8);
                    break;
                }
        }
        Raylib.DrawRectangle(0, 0, 320, 32, Color.Black);    // tira del marcador
        if (!wide)
        {
            Raylib.DrawRectangle(0, ViewY, ViewX, ViewH, Color.Black);
            Raylib.DrawRectangle(ViewX + ViewW, ViewY, ViewX, ViewH, Color.Black);
        }
        Raylib.DrawRectangle(0, 192, 320, 8, Color.Black);
        Raylib.DrawTexture(Opaque(8, pal), 16, 0, Color.White);
        // casco del marcador: imagen 7 - SpriteChg
        short sc = (short)_u.RdCs(0x41FB); // 16891 SpriteChg
        // A negative SpriteChg counts as 0; above 7 the range check skips the helmet.
        if (sc < 0) sc = 0;
        if (7 - sc >= 0 && 7 - sc < _bank.Frames.Count)
            Raylib.DrawTexture(Opaque(7 - sc, pal), 40, 4, Color.White);
        short lv = (short)_u.RdCs(0x41F9); // 16889 vidas
        if (lv > 9) lv = 9;
        Nibble(lv, 80, 16);
        // digitos del marcador
        for (int q = 0; q < 5; q++)
        {
            int x = 112 + 16 * q;
            Box(x, 8, 16, 16, pal);
            Raylib.DrawTexture(transparent(368 + _u.RdCsB((ushort)(0x0764 + q))), x, 8, Color.White);
        }
        // Image 368 is what a digit byte of 0 selects. It is shown after the five digits as the
        // units, since they hold tens.
        Raylib.DrawTexture(transparent(368), 192, 8, Color.White);
        // bonificacion
        short bn = (short)_u.RdCs(0x41F1); // 16881 BonusTimer
        Box(224, 16, 8, 8, pal); Box(232, 16, 8, 8, pal); Box(240, 16, 8, 8, pal);
        // Right-aligned to x 240: 47 puts 4 at 232 and 7 at 240.
        if (bn < 10) Nibble(bn, 240, 16);
        else if (bn < 100) { Nibble(bn / 10, 232, 16); Nibble(bn % 10, 240, 16); }
        else { Nibble(bn / 100, 224, 16); Nibble((bn / 10) % 10, 232, 16); Nibble(bn % 10, 240, 16); }
        // tiempo mm:ss
        int time = _u.RdCs(0x41DB);
        int min = time / 60, sec = time % 60;
        Nibble(min, 264, 16);
        Nibble(sec / 10, 280, 16);
        Nibble(sec % 10, 288, 16);
    }
}
