using Raylib_cs;
using static Raylib_cs.Raylib;

namespace CoolSpotPort;

/// <summary>
/// Escena de sprites sobre el fondo del menu: la del menu principal, la de opciones, la del mapa
/// antes de una partida (fase 29A8, capa "newa") y la de la carpeta entre niveles (fase 2ADB, capa
/// "sign"). Los actores salen de la tabla de escenas de zx.bum y usan los guiones de animacion y de
/// camino con el formato de EntityAdvanceAnim_72DD y EntityPathMove_7512; sus dibujos son los de
/// los archivos del menu (SpriteBank.MenuFiles).
/// </summary>
public sealed class MenuScene
{
    /// <summary>Tabla de escenas: una palabra por escena (menu, opciones, mapa, carpeta) con la
    /// direccion de su registro: pasos hasta el fin (0 = sin fin), y de la fila 0 del menu y
    /// distancia entre filas, y los actores (x, y, animacion, camino, banderas) hasta 0xFFFF.</summary>
    const int SceneTable = 0xF800;
    /// <summary>Banderas de actor: sigue la fila del menu, da la vuelta al ancho, dibujo + nivel.</summary>
    const int FollowRow = 1, Wrap = 2, PlusLevel = 4;
    /// <summary>Salto a partir del cual no se interpola, como Interp.MaxJump.</summary>
    const int MaxJump = 64;
    /// <summary>Columnas de la escena: las 288 del fondo a partir de MenuBackground.OffsetX.</summary>
    const int Left = MenuBackground.OffsetX, Right = MenuBackground.OffsetX + MenuBackground.SkyW;

    /// <summary>Columnas a izquierda y derecha de la escena en pantalla ancha (Program.MenuWideExtent).</summary>
    public static Func<(int X0, int X1)>? WideExtent;
    /// <summary>Recorte de la escena en pantalla ancha, puesto solo mientras se dibuja en ese modo.</summary>
    public static int WideClipL, WideClipR;
    /// <summary>Texturas por indice de dibujo, hechas con la paleta del fondo del menu (siempre la misma).</summary>
    static readonly Dictionary<int, Texture2D> Textures = [];

    /// <summary>Resultado: 0 en curso, 1 vuelta al menu, 0xFFFF fin (demo en el menu principal).</summary>
    public ushort G41D5;
    public readonly int FolderLevel;
    /// <summary>Fila del menu (0x774), que el puntero sigue.</summary>
    public Func<int>? Row774;

    sealed class Actor
    {
        public int X, Y, PrevX, PrevY, Y0, Flags, Frame, Anim, AnimStart, Delay, Path, Count;
    }

    readonly byte[] zx;
    readonly SpriteBank bank;
    readonly int[] fileStart = new int[SpriteBank.MenuFiles.Length];
    readonly List<Actor> actors = [];
    readonly string kind;
    readonly int time, rowY0, rowDy;
    int steps, idle, lastRow;

    public MenuScene(string originalDir, bool map, int folderLevel, bool options)
    {
        FolderLevel = folderLevel;
        int scene = folderLevel >= 0 ? 3 : map ? 2 : options ? 1 : 0;
        kind = new[] { "menu", "opciones", "mapa", "carpeta" }[scene];
        zx = File.ReadAllBytes(Path.Combine(originalDir, "zx.bum"));
        bank = new SpriteBank(originalDir, true);
        // Los archivos del menu van seguidos tras los comunes; cada uno da su cuenta en el byte 2.
        for (int i = 0, at = bank.CommonCount; i < fileStart.Length; i++)
        {
            fileStart[i] = at;
            at += BitConverter.ToUInt16(File.ReadAllBytes(Path.Combine(originalDir, SpriteBank.MenuFiles[i])), 2);
        }
        int o = Rd16(SceneTable + 2 * scene);
        time = Rd16(o); rowY0 = (short)Rd16(o + 2); rowDy = Rd16(o + 4);
        for (o += 6; Rd16(o) != 0xFFFF; o += 10)
        {
            var a = new Actor { X = (short)Rd16(o), Y0 = (short)Rd16(o + 2), AnimStart = Rd16(o + 4), Path = Rd16(o + 6), Flags = Rd16(o + 8) };
            a.Anim = a.AnimStart;
            a.Y = a.Y0 + ((a.Flags & FollowRow) != 0 ? rowY0 : 0);
            AnimStep(a);
            a.PrevX = a.X; a.PrevY = a.Y;
            actors.Add(a);
        }
    }

    int Rd16(int a) => zx[a + Entities.CsToFile] | zx[a + Entities.CsToFile + 1] << 8;

    /// <summary>Un paso (3/70 s). Con G41D5 puesto la escena queda quieta.</summary>
    public void Step()
    {
        if (G41D5 != 0) return;
        steps++;
        int row = Row774?.Invoke() ?? 0;
        // Mover el cursor vuelve a contar el tiempo de espera.
        if (row != lastRow) { lastRow = row; idle = 0; }
        var (x0, x1) = WideExtent?.Invoke() ?? (0, 0);
        foreach (var a in actors)
        {
            a.PrevX = a.X; a.PrevY = a.Y;
            AnimStep(a);
            PathStep(a);
            // El puntero se acerca a su fila 4 pixeles por paso como mucho.
            if ((a.Flags & FollowRow) != 0) a.Y += Math.Clamp(rowY0 + rowDy * row + a.Y0 - a.Y, -4, 4);
            // Al salir por la derecha (o por el borde de la pantalla ancha) entra por la izquierda.
            if ((a.Flags & Wrap) != 0 && a.X >= Right + x1) a.X = Left - x0 - (FrameOf(a)?.Width ?? 0);
        }
        if (time != 0 && ++idle >= time) G41D5 = 0xFFFF;
    }

    /// <summary>Confirmar termina la escena; la peticion de salir (en una demo) vuelve al menu.</summary>
    public void Key(bool act, bool leave)
    {
        if (G41D5 != 0) return;
        if (leave) G41D5 = 1;
        else if (act) G41D5 = 0xFFFF;
    }

    /// <summary>Pares (espera en pasos, dibujo); 0xFFFF acaba y 0xFFFE vuelve al principio.</summary>
    void AnimStep(Actor a)
    {
        if (a.Delay > 0) { a.Delay--; return; }
        for (int g = 0; g < 64 && a.Anim != 0; g++)
        {
            int w = Rd16(a.Anim);
            if (w == 0xFFFE) { a.Anim = a.AnimStart; continue; }
            if (w == 0xFFFF) { a.Anim = 0; return; }
            a.Delay = Math.Max(w, 1) - 1;
            a.Frame = Rd16(a.Anim + 2);
            a.Anim += 4;
            return;
        }
    }

    /// <summary>Pares (dx, dy) con signo; 0x85 n: n negativo repite el par siguiente -n veces,
    /// 1 salta a la palabra siguiente, otro valor acaba el camino.</summary>
    void PathStep(Actor a)
    {
        for (int g = 0; g < 64 && a.Path != 0; g++)
        {
            int b = zx[a.Path + Entities.CsToFile];
            sbyte arg = (sbyte)zx[a.Path + Entities.CsToFile + 1];
            if (b == 0x85)
            {
                if (arg < 0) { a.Count = -arg; a.Path += 2; continue; }
                a.Path = arg == 1 ? Rd16(a.Path + 2) : 0;
                continue;
            }
            a.X += (sbyte)b; a.Y += arg;
            if (a.Count > 0) a.Count--;
            if (a.Count == 0) a.Path += 2;
            return;
        }
    }

    /// <summary>Palabra de dibujo: archivo del menu en el byte alto (bit 15 espejo), dibujo en el bajo.</summary>
    int FrameIndex(Actor a)
    {
        int file = a.Frame >> 8 & 0x7F, n = (a.Frame & 0xFF) + ((a.Flags & PlusLevel) != 0 ? Math.Max(FolderLevel, 0) : 0);
        if (file >= fileStart.Length) return -1;
        int end = file + 1 < fileStart.Length ? fileStart[file + 1] : bank.Frames.Count;
        return fileStart[file] + n < end ? fileStart[file] + n : -1;
    }

    SpriteFrame? FrameOf(Actor a) => FrameIndex(a) is int i and >= 0 ? bank.Frames[i] : null;

    /// <summary>Posiciones entre los dos ultimos pasos, como Interp.QueuePos con la pareja por
    /// actor: alpha 0 el paso anterior, 1 el actual; un salto mayor que MaxJump no se interpola.</summary>
    List<(int Frame, bool Flip, float X, float Y)> Positions(float alpha)
    {
        var list = new List<(int, bool, float, float)>();
        foreach (var a in actors)
        {
            bool jump = Math.Abs(a.X - a.PrevX) > MaxJump || Math.Abs(a.Y - a.PrevY) > MaxJump;
            float x = jump ? a.X : a.PrevX + (a.X - a.PrevX) * alpha, y = jump ? a.Y : a.PrevY + (a.Y - a.PrevY) * alpha;
            list.Add((FrameIndex(a), (a.Frame & 0x8000) != 0, x, y));
        }
        return list;
    }

    /// <summary>Dibuja los actores con raylib, recortados a las columnas de la escena (mas las de
    /// WideClipL/WideClipR en pantalla ancha) y a sus 192 filas.</summary>
    public void Draw(Color[] palette, float alpha)
    {
        float lo = Left - WideClipL, hi = Right + WideClipR;
        foreach (var (i, flip, fx, fy) in Positions(alpha))
        {
            if (i < 0) continue;
            SpriteFrame f = bank.Frames[i];
            if (!Textures.TryGetValue(i, out var t)) Textures[i] = t = Texture(f, palette);
            float x = MathF.Round(fx), y = MathF.Round(fy);
            float cx0 = Math.Max(x, lo), cx1 = Math.Min(x + f.Width, hi);
            float cy0 = Math.Max(y, 0), cy1 = Math.Min(y + f.Height, MenuBackground.SkyH);
            if (cx1 <= cx0 || cy1 <= cy0) continue;
            // En espejo el trozo visible sale del lado opuesto del dibujo.
            var src = flip ? new Rectangle(f.Width - (cx1 - x), cy0 - y, -(cx1 - cx0), cy1 - cy0)
                           : new Rectangle(cx0 - x, cy0 - y, cx1 - cx0, cy1 - cy0);
            DrawTextureRec(t, src, new(cx0, cy0), Color.White);
        }
    }

    /// <summary>El indice 0 es transparente.</summary>
    static Texture2D Texture(SpriteFrame f, Color[] palette)
    {
        Image img = GenImageColor(f.Width, f.Height, new Color(0, 0, 0, 0));
        for (int p = 0; p < f.Pixels.Length; p++)
            if (f.Pixels[p] != 0) ImageDrawPixel(ref img, p % f.Width, p / f.Width, palette[f.Pixels[p]]);
        Texture2D t = LoadTextureFromImage(img);
        UnloadImage(img);
        return t;
    }

    public IEnumerable<string> Debug()
    {
        yield return $"escena {kind}: pasos={steps} espera={idle}/{time} G41D5={G41D5:X4} fila={lastRow} nivel={FolderLevel}";
        for (int k = 0; k < actors.Count; k++)
        {
            var a = actors[k];
            yield return $"  actor {k}: dibujo={a.Frame:X4} (indice {FrameIndex(a)}) x={a.X} y={a.Y} anim={a.Anim:X4} camino={a.Path:X4}";
        }
    }

    /// <summary>
    /// Autoprueba de --test-menu-interp: en cada escena, paso a paso, la posicion con alpha 0 sigue
    /// donde acabo la del paso anterior con alpha 1, la de alpha 0.5 queda a mitad, y algo se mueve.
    /// Devuelve el numero de fallos.
    /// </summary>
    public static int SelfTestInterp(string originalDir)
    {
        int bad = 0;
        foreach (var (name, map, level, options) in new[] { ("menu", false, -1, false), ("opciones", false, -1, true), ("mapa", true, -1, false), ("carpeta", false, 3, false) })
        {
            var s = new MenuScene(originalDir, map, level, options);
            int row = 0, moved = 0, fails = 0;
            // El cursor baja a la fila 2 a los 10 pasos para que el puntero se mueva.
            s.Row774 = () => row;
            List<(int Frame, bool Flip, float X, float Y)>? last = null;
            for (int k = 0; k < 60 && s.G41D5 == 0; k++)
            {
                if (k == 10) row = 2;
                s.Step();
                var p0 = s.Positions(0f); var p5 = s.Positions(0.5f); var p1 = s.Positions(1f);
                for (int i = 0; i < p1.Count; i++)
                {
                    var a = s.actors[i];
                    if (Math.Abs(a.X - a.PrevX) > MaxJump || Math.Abs(a.Y - a.PrevY) > MaxJump) continue;
                    if (last != null && (p0[i].X != last[i].X || p0[i].Y != last[i].Y)) fails++;
                    if (p5[i].X != (p0[i].X + p1[i].X) / 2 || p5[i].Y != (p0[i].Y + p1[i].Y) / 2) fails++;
                    if (p1[i].X != a.X || p1[i].Y != a.Y) fails++;
                    if (p0[i].X != p1[i].X || p0[i].Y != p1[i].Y) moved++;
                }
                last = p1;
            }
            bool ok = fails == 0 && moved > 0;
            if (!ok) bad++;
            Console.WriteLine($"menu interp {name}: {moved} movimientos, {fails} saltos: {(ok ? "OK" : "FALLO")}");
        }
        return bad;
    }
}
