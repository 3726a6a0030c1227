using System;
using System.Collections.Generic;

namespace CoolSpotPort;

/// <summary>
/// El player en juego. Palabras del bloque del player (102 bytes, SpawnPlayer):
/// +14/+16 X (centro) e Y (arriba); +22..+28 caja de contacto (-12, -1, 24x32), el pie en
/// Y + [+24] + [+28]; +36..+40 animación; +46 mira a la izquierda (FF); +58 espera del disparo;
/// +62 tiempo de golpe (lo ponen también C3AC/A560 y el soltarse de A40A: mientras corre no hay
/// daño y parpadea); +64 índice de salto (0 en el suelo); +70 bit 0 ocultar sprite; +72 dy del
/// paso (con signo); +76 empuje horizontal del golpe; byte +83 FF en el aire; +93 FF en un bloque
/// recién creado; +95 agarrado (A40A); +96 atrapado (A65A).
/// Datos en el segmento: 16861 puntos por pasar al marcador, 16881 porcentaje de spots,
/// 16873 bonus cogido, 16879 disparos vivos, 16891 energía (7 llena), 16895 muerte por energía,
/// 16947 frame del player; 698 y 16871 cuentan pasos.
/// </summary>
public sealed partial class PlayerLogic
{
    // Bits de la máscara de entrada.
    public const int KeyLeft = 1, KeyRight = 2, KeyUp = 4, KeyDown = 8, KeyFire = 16, KeyJump = 32;
    // Animaciones propias (DataGen/Player.cs); la de reposo es la de SpawnPlayer.
    public const ushort AnimIdle = 21264, AnimWalk = 0xE800, AnimJump = 0xE812, AnimFall = 0xE818,
        AnimHurt = 0xE81E, AnimShot = 0xE830, AnimKnock = 20454;
    const int MaxShots = 3, ShotSpeed = 8, ShotWait = 6, HurtSteps = 42, ReleaseSteps = 16, KnockSet = 124, KnockSpeed = 4, FullEnergy = 7, StepUp = 8;

    /// <summary>Ganchos de contacto (+8) alcanzados sin tratar; "hit:XXXX" por cada uno.</summary>
    public readonly List<string> Stubs = new();
    /// <summary>Colisión del nivel cargado (la pone LoadLevel).</summary>
    public LevelCollision? Coll;
    public int Input, PrevInput;
    int _spotLevel = -1, _spotsTotal, _spotsGot;

    /// <summary>Enlaza los manejadores del player con el EntityUpdater; lo llama el constructor.</summary>
    void Hook()
    {
        U.PlayerHandler = PlayerHandler;
        U.TileWall8A70 = TileWall8A70;
        U.Ground8BF8 = Ground8BF8;
    }

    /// <summary>Entrada del paso; el byte 540 es la tecla de fuego pulsada, que lee FireWait_9772.</summary>
    public void SetKeys(bool left, bool right, bool up, bool down, bool fire, bool jump)
    {
        Input = (left ? KeyLeft : 0) | (right ? KeyRight : 0) | (up ? KeyUp : 0) | (down ? KeyDown : 0)
              | (fire ? KeyFire : 0) | (jump ? KeyJump : 0);
        U.WrCsB(540, (byte)(fire ? 1 : 0));
    }

    /// <summary>Fila i de Flags: [2i] tecla principal, [2i+1] alternativa (o joystick).</summary>
    public void SetControls(ControlMap cm)
    {
        bool Row(int i) => cm.Flags[2 * i] != 0 || cm.Flags[2 * i + 1] != 0;
        SetKeys(Row(0), Row(1), Row(2), Row(3), Row(4), Row(5));
    }

    /// <summary>Fin del paso: guarda la entrada para los flancos y avanza los contadores de pasos.</summary>
    public void EndOfStep()
    {
        PrevInput = Input;
        U.WrCs(698, (ushort)(U.RdCs(698) + 1));
        U.WrCs(16871, (ushort)(U.RdCs(16871) + 1));
    }

    bool Pressed(int k) => (Input & k) != 0 && (PrevInput & k) == 0;

    // ---------------- El manejador del player (48973) ----------------

    void PlayerHandler(ushort off)
    {
        var e = new Entity(U.Heap, off);
        // Bloque nuevo (SpawnPlayer deja +93 a FF): vida nueva, energía llena y sin disparos vivos.
        if (e.B(93) != 0) { e.SetB(93, 0); U.WrCs(16891, FullEnergy); U.WrCs(16879, 0); }
        short x = (short)e.X, y = (short)e.Y;
        short hurt = (short)e.W(62);
        bool held = e.B(95) != 0, trapped = e.B(96) != 0, knocked = hurt == KnockSet;
        if (hurt > 0) e.SetW(62, (ushort)--hurt);
        // Derribado (A560 pone +62 = 124): sin control mientras dura su animación; al golpe salta
        // hacia atrás, alejándose.
        int input = Input;
        if (e.Anim26 == AnimKnock && e.Anim24 != 0)
        {
            Input = 0;
            if (knocked && !held && !trapped)
            {
                e.SetW(64, 12); e.SetB(83, 0xFF);
                e.SetW(76, (ushort)(e.Flip != 0 ? KnockSpeed : -KnockSpeed));
            }
        }

        if (trapped)
        {
            // Atrapado: quieto hasta que acaba la animación de la trampa.
            if (e.Anim24 == 0) { e.SetB(96, 0); SetAnim(e, AnimIdle); }
        }
        else if (held)
        {
            // Agarrado: el que agarra lo mueve; saltar lo suelta, con un momento en que A40A no
            // lo vuelve a coger (+62).
            if (Pressed(KeyJump)) { e.SetB(95, 0); e.SetW(62, ReleaseSteps); StartJump(e); }
        }
        else
        {
            int dir = (Input & KeyLeft) != 0 ? -1 : (Input & KeyRight) != 0 ? 1 : 0;
            if (dir != 0) e.Flip = dir < 0 ? (byte)0xFF : (byte)0;
            int dx = dir * PlayerPhysics.WalkSpeed + (short)e.W(76);
            x = Walk(e, x, y, dx);
            y = Vertical(e, x, y);
            e.X = (ushort)x; e.Y = (ushort)y;
            Shoot(e);
            Contacts(e);
            ChooseAnim(e, dir);
        }
        Input = input;
        e.SetW(70, (ushort)(hurt > 0 && (hurt & 2) != 0 ? 1 : 0));
        U.AdvanceAnim72DD(e);
        ushort raw = e.Frame28;
        if (e.Flip != 0) raw |= 0x8000;
        U.WrCs(16947, raw);
    }

    int Foot(Entity e, int y) => y + (short)e.W(24) + (short)e.W(28);

    /// <summary>Paso horizontal: sin salir del mapa y sin entrar en un tile de pared.</summary>
    short Walk(Entity e, short x, short y, int dx)
    {
        if (dx == 0) return x;
        int nx = x + dx, width = Gfx.Cols * 16;
        int half = (short)e.W(26) / 2;
        if (width > 0) nx = Math.Clamp(nx, half, width - half);
        if (Coll != null && Wall(nx + Math.Sign(dx) * half, Foot(e, y) - StepUp - 1)) return x;
        return (short)nx;
    }

    /// <summary>Pared: el tile a la altura del cuerpo tiene suelo en su primera fila.</summary>
    bool Wall(int x, int bodyY)
    {
        int shape = Coll!.GetShape(x >> 4, bodyY >> 4);
        return shape != 0 && Coll.Heights[(shape - 1) * 16 + (x & 15)] == 1;
    }

    /// <summary>Superficie bajo el pie entre from y to (plataformas incluidas), o null.</summary>
    int? Surface(int x, int from, int to)
    {
        int? best = null;
        if (Coll != null && Coll.TryLand(x, from, to, out int s, out _, out _) && s >= from) best = s;
        // Plataformas: bit 0x4000 de la cabecera, caja en +66..+72 (B3EB).
        var h = U.Heap;
        foreach (int o in UsedBlocks())
            if ((h.Rd16(o) & 0x4000) != 0 && h.Rd16(o + 6) == 46112)
            {
                short top = (short)h.Rd16(o + 68);
                if (top >= from && top <= to && x >= (short)h.Rd16(o + 66) && x <= (short)h.Rd16(o + 70)
                    && (best == null || top < best)) best = top;
            }
        return best;
    }

    /// <summary>Bloques vivos del heap (cabecera con 0x8000), en orden, hasta NUsed.</summary>
    IEnumerable<int> UsedBlocks()
    {
        var h = U.Heap;
        for (int o = 0, n = h.NUsed; n > 0 && o < EntityHeap.Size;)
        {
            ushort hdr = h.Rd16(o);
            int size = hdr & 0x7FF;
            if (size == 0) yield break;
            if ((hdr & 0x8000) != 0) { n--; yield return o; }
            o += size;
        }
    }

    void StartJump(Entity e)
    {
        e.SetW(64, 1);
        e.SetB(83, 0xFF);
        SoundBank.Play(4);
    }

    /// <summary>Salto con la tabla de PlayerPhysics; caída y aterrizaje en el mapa.</summary>
    short Vertical(Entity e, short x, short y)
    {
        if (Coll == null) return y;
        int idx = e.W(64);
        int foot = Foot(e, y);
        if (idx == 0)
        {
            if (Pressed(KeyJump)) StartJump(e);
            else
            {
                // En el suelo: sigue la superficie subiendo o bajando hasta StepUp píxeles.
                int? s = Surface(x, foot - StepUp, foot + StepUp);
                e.SetW(72, 0);
                if (s != null) { e.SetB(83, 0); return (short)(y + s.Value - foot); }
                // Sin suelo: empieza a caer por la parte de bajada de la tabla.
                idx = Array.FindIndex(PlayerPhysics.JumpDy, d => d > 0);
                e.SetW(64, (ushort)idx);
                e.SetB(83, 0xFF);
            }
            idx = e.W(64);
        }
        const int last = PlayerPhysics.JumpTableLength - 1;
        if ((Input & KeyJump) == 0)
            while (idx < last && PlayerPhysics.JumpFlagNeg[idx]) idx++;
        int dy = PlayerPhysics.JumpDy[idx];
        if (idx < last) idx++;
        e.SetW(64, (ushort)idx);
        e.SetW(72, (ushort)dy);
        if (dy > 0)
        {
            int? s = Surface(x, foot, foot + dy);
            if (s != null)
            {
                e.SetW(64, 0);
                e.SetW(72, 0);
                e.SetW(76, 0);
                e.SetB(83, 0);
                return (short)(y + s.Value - foot);
            }
            // Cae por debajo del mapa: muerte.
            if (foot + dy >= Gfx.Rows * 16 && Gfx.Rows > 0) U.WrCs(16895, 0xFFFF);
        }
        return (short)(y + dy);
    }

    /// <summary>Disparo con el flanco de fire: bloque 36798 (PlayerShot_8FBE), +58 velocidad.</summary>
    void Shoot(Entity e)
    {
        if (e.W(58) != 0) e.SetW(58, (ushort)(e.W(58) - 1));
        if (!Pressed(KeyFire) || e.W(58) != 0 || (short)U.RdCs(16879) >= MaxShots) return;
        var h = U.Heap;
        bool left = e.Flip != 0;
        ushort s = h.AllocBlock(64);
        h.InitDefaults(s, 0, (ushort)(e.X + (left ? -12 : 12)), (ushort)(e.Y + 12));
        h.Wr16(s + 6, 36798);
        h.Wr16(s + 22, 0xFFFC); h.Wr16(s + 24, 0xFFFC); h.Wr16(s + 26, 8); h.Wr16(s + 28, 8);
        h.Wr16(s + 30, 0xFFFF);
        h.Wr16(s + 58, (ushort)(left ? -ShotSpeed : ShotSpeed));
        h.Wr16(s + 60, 0); h.Wr16(s + 62, 0);
        h.WrB(s + 46, e.Flip);
        h.SetAnimClear(s, AnimShot);
        U.WrCs(16879, (ushort)(U.RdCs(16879) + 1));
        e.SetW(58, ShotWait);
        SoundBank.Play(9);
    }

    /// <summary>Contacto: cada bloque con +12 bit 0x4000 cuya caja toca la del player llama a su gancho +8.</summary>
    void Contacts(Entity e)
    {
        var h = U.Heap;
        int l = (short)e.X + (short)e.W(22), t = (short)e.Y + (short)e.W(24);
        int r = l + (short)e.W(26), b = t + (short)e.W(28);
        var hits = new List<ushort>();
        foreach (int o in UsedBlocks())
            if (o != e.Off && (h.Rd16(o + 12) & 0x4000) != 0)
            {
                int el = (short)h.Rd16(o + 14) + (short)h.Rd16(o + 22), et = (short)h.Rd16(o + 16) + (short)h.Rd16(o + 24);
                if (el < r && el + (short)h.Rd16(o + 26) >= l && et < b && et + (short)h.Rd16(o + 28) >= t)
                    hits.Add((ushort)o);
            }
        // Los ganchos liberan bloques: se llaman después del recorrido.
        foreach (ushort o in hits)
            if ((h.Rd16(o) & 0x8000) != 0) Contact(e.Off, o, h.Rd16(o + 8));
    }

    public void HitHookForTest(ushort player, ushort entity, ushort hook) => Contact(player, entity, hook);

    /// <summary>Gancho de contacto: daño, spot, puntos, energía o bonus.</summary>
    void Contact(ushort p, ushort ent, ushort hook)
    {
        switch (hook)
        {
        case 8808: break;                                   // sin efecto (InitDefaults)
        // Enemigos, sus disparos y trampas fijas.
        case 38432: case 38473: case 46702: case 48304: case 42852: case 43315: case 45562:
            Damage(p, ent); break;
        // Spots (SpawnTypeA337): cuentan para el porcentaje y dan puntos.
        case 37575: Spot(ent, 100); break;
        case 37586: Spot(ent, 200); break;
        case 37597: Spot(ent, 500); break;
        case 37608: Spot(ent, 1000); break;
        case 37710: Spot(ent, 10); break;
        case 37723: Spot(ent, 50); break;
        // Recogidas de energía (Pickup96EC y A9AC).
        case 37803: Collect(ent, 0); AddEnergy(1); break;
        case 37819: Collect(ent, 0); AddEnergy(FullEnergy); break;
        case 37679: Collect(ent, 100); break;
        // Letras de bonus: marcan 16873 para la escena de bonus del final.
        case 48427: Collect(ent, 500); U.WrCs(16873, 0xFFFF); break;
        default:
            string s = $"hit:{hook:X4}";
            if (!Stubs.Contains(s)) Stubs.Add(s);
            break;
        }
    }

    void Damage(ushort p, ushort ent)
    {
        var e = new Entity(U.Heap, p);
        if ((short)e.W(62) > 0 || e.B(96) != 0 || GameConfig.Current.Invincible) return;
        short energy = (short)(U.RdCs(16891) - 1);
        U.WrCs(16891, (ushort)Math.Max((short)0, energy));
        if (energy <= 0) U.WrCs(16895, 0xFFFF);
        // Rebote hacia atrás, fuera del enemigo, y tiempo sin daño.
        e.SetW(62, HurtSteps);
        e.SetW(76, (ushort)((short)U.Heap.Rd16(ent + 14) > (short)e.X ? -2 : 2));
        e.SetW(64, 12);
        e.SetB(83, 0xFF);
        e.SetB(95, 0);
        SetAnim(e, AnimHurt);
        SoundBank.Play(25);
    }

    void AddEnergy(int n) => U.WrCs(16891, (ushort)Math.Min(FullEnergy, (short)U.RdCs(16891) + n));

    /// <summary>Libera el bloque y anula su entrada de la tabla (como FreeSlot_98E1) para que no reaparezca.</summary>
    void Collect(ushort ent, int points)
    {
        ushort src = U.Heap.Rd16(ent + 4);
        if (src != 0 && src + 3 < Seg714.Length) { Seg714[src + 2] = 0; Seg714[src + 3] = 0; }
        U.SignEnts.Remove((ushort)(ent + 1));
        U.Heap.Free(ent);
        U.WrCs(16861, (ushort)(U.RdCs(16861) + points));
        SoundBank.Play(3);
    }

    // Tipos de la tabla de objetos que generan spots (SpawnTypeA337).
    static readonly int[] SpotTypes = { 0x06, 0x6E, 0x118, 108, 112, 178 };

    /// <summary>
    /// Spot cogido: 16881 es el porcentaje, y GameConfig.SpotPorcent la parte de los spots del
    /// nivel que vale el 100%.
    /// </summary>
    void Spot(ushort ent, int points)
    {
        int level = U.RdCs(16857);
        // Al coger el primero del nivel la tabla aún tiene todos, éste incluido.
        if (level != _spotLevel)
        {
            _spotLevel = level; _spotsGot = 0; _spotsTotal = 0;
            for (int o = 0; ; o += 2)
            {
                if (Word(o) == 0xFFFF) break;
                for (o += 2; Word(o) != 0xFFFF; o += 4)
                    if (Array.IndexOf(SpotTypes, Word(o + 2)) >= 0) _spotsTotal++;
            }
        }
        Collect(ent, points);
        _spotsGot++;
        int need = Math.Max(1, _spotsTotal * GameConfig.Current.SpotPorcent / 100);
        U.WrCs(16881, (ushort)Math.Min(100, _spotsGot * 100 / need));
    }

    int Word(int o) => o + 1 < Seg714.Length ? Seg714[o] | Seg714[o + 1] << 8 : 0xFFFF;

    void SetAnim(Entity e, ushort anim)
    {
        if (e.Anim26 != anim) U.Heap.SetAnimClear(e.Off, anim);
    }

    /// <summary>Animación según el estado: golpe, aire, andar o reposo.</summary>
    void ChooseAnim(Entity e, int dir)
    {
        if ((short)e.W(62) > 0 && (e.Anim26 == AnimHurt || e.Anim26 == AnimKnock) && e.Anim24 != 0) return;
        if (e.B(83) != 0) SetAnim(e, (short)e.W(72) < 0 ? AnimJump : AnimFall);
        else if (dir != 0) SetAnim(e, AnimWalk);
        // La animación de reaparecer (20150) termina antes de pasar a reposo.
        else if (e.Anim26 != 20150 || e.Anim24 == 0) SetAnim(e, AnimIdle);
    }

    // ---------------- Sondas del mapa para las entidades ----------------

    /// <summary>
    /// 8A70: la entidad en (G2EA, G2EC), pie en G2EC. Devuelve 1 y ajusta G2EC a la superficie
    /// si hay suelo a menos de StepUp píxeles y no hay pared; 0 si no (el que llama da la vuelta).
    /// </summary>
    short TileWall8A70(ushort off)
    {
        if (Coll == null) return 1;
        int x = (short)U.G2EA, foot = (short)U.G2EC;
        if (Wall(x, foot - StepUp - 1)) return 0;
        if (!Coll.TryLand(x, foot - StepUp, foot + StepUp, out int s, out _, out _) || s < foot - StepUp) return 0;
        U.G2EC = (ushort)s;
        return 1;
    }

    /// <summary>
    /// 8BF8: mueve (G2EA, G2EC) en (G41C5, G41C7). Si el pie cruza el suelo queda encima y devuelve
    /// 1; si no, queda movido y devuelve 0.
    /// </summary>
    short Ground8BF8(ushort off)
    {
        int x = (short)U.G2EA + (short)U.G41C5, foot = (short)U.G2EC, dy = (short)U.G41C7;
        U.G2EA = (ushort)x;
        if (Coll != null && dy >= 0 && Coll.TryLand(x, foot, foot + dy, out int s, out _, out _) && s >= foot)
        {
            U.G2EC = (ushort)s;
            return 1;
        }
        U.G2EC = (ushort)(foot + dy);
        return 0;
    }
}

public sealed partial class PlayerLogic
{
    // ---------------- Autopruebas (Program --test-...) ----------------

    /// <summary>Primera entrada del tipo en Seg714 (offset de su palabra de fila), o 0.</summary>
    int FirstEntry(int type)
    {
        for (int o = 0; Word(o) != 0xFFFF; o += 2)
            for (o += 2; Word(o) != 0xFFFF; o += 4)
                if (Word(o + 2) == type) return o;
        return 0;
    }

    /// <summary>Genera el tipo a los pies del player (las entidades se apoyan en su Y) y devuelve su bloque (+8 = hook), o 0xFFFF.</summary>
    ushort SpawnAtPlayer(ushort pl, int type, ushort hook, out int entry)
    {
        entry = FirstEntry(type);
        var p = new Entity(U.Heap, pl);
        U.SpawnObjectEntry(Seg714, entry, type, (short)p.X, Foot(p, (short)p.Y));
        foreach (int o in UsedBlocks())
            if (U.Heap.Rd16(o + 8) == hook && U.Heap.Rd16(o + 4) == entry) return (ushort)o;
        return 0xFFFF;
    }

    /// <summary>Cámara alrededor del player para que las entidades de la prueba sigan en la ventana.</summary>
    void CamOnPlayer(ushort pl)
    {
        U.Cam744 = (ushort)Math.Max(0, (short)U.Heap.Rd16(pl + 14) - 144);
        U.Cam746 = (ushort)Math.Max(0, (short)U.Heap.Rd16(pl + 16) - 80);
    }

    // Self-tests: fallos del último y una línea OK/FALLO por comprobación.
    int _fails;
    void Check(bool ok, string what)
    {
        if (!ok) _fails++;
        Console.WriteLine((ok ? "OK    " : "FALLO ") + what);
    }

    /// <summary>Spots 935B (tipo 0x118) y 934E (tipo 6): el contacto los libera, anula su entrada y cuenta.</summary>
    public void SelfTestHit935B_934E(ushort pl)
    {
        _fails = 0;
        foreach (var (type, hook, points) in new[] { (0x118, (ushort)37723, 50), (0x06, (ushort)37710, 10) })
        {
            ushort b = SpawnAtPlayer(pl, type, hook, out int entry);
            Check(b != 0xFFFF, $"tipo 0x{type:X} generado con gancho 0x{hook:X4} (entrada@{entry})");
            if (b == 0xFFFF) continue;
            ushort score = U.RdCs(16861), pct = U.RdCs(16881);
            int got = _spotsGot, stubs = Stubs.Count;
            HitHookForTest(pl, b, hook);
            Check((U.Heap.Rd16(b) & 0x8000) == 0, "bloque liberado");
            Check(entry == 0 || Word(entry + 2) == 0, "entrada de la tabla anulada (no reaparece)");
            Check(U.RdCs(16861) == score + points, $"puntos [41DD] {score} -> {U.RdCs(16861)} (+{points})");
            Check(_spotsGot == got + 1 && U.RdCs(16881) >= pct && U.RdCs(16881) <= 100,
                $"spots {got} -> {_spotsGot} de {_spotsTotal}, porcentaje [41F1] {pct} -> {U.RdCs(16881)} (SpotPorcent {GameConfig.Current.SpotPorcent})");
            Check(Stubs.Count == stubs, "sin stubs nuevos");
        }
        Console.WriteLine(_fails == 0 ? "SELFTEST hit935b-934e: OK" : $"SELFTEST hit935b-934e: {_fails} FALLOS");
    }

    /// <summary>Enemigo 9620: quita energía, da tiempo sin daño, mata a energía 0 y no hace nada con Invincible.</summary>
    public void SelfTestHit9620(ushort pl)
    {
        _fails = 0;
        var h = U.Heap;
        bool inv = GameConfig.Current.Invincible;
        GameConfig.Current.Invincible = false;
        // Enemigo a los pies del player con caja de 16x16; su update (8808) no hace nada.
        var p = new Entity(h, pl);
        ushort b = h.AllocBlock(Entity.Size);
        h.InitDefaults(b, 0, p.X, (ushort)Foot(p, (short)p.Y));
        foreach (var (o, v) in new[] { (8, 38432), (12, 0x6000), (22, -8), (24, -16), (26, 16), (28, 16) })
            h.Wr16(b + o, (ushort)v);
        h.Wr16(pl + 62, 0);
        U.WrCs(16891, FullEnergy);
        U.WrCs(16895, 0);
        HitHookForTest(pl, b, 38432);
        Check(U.RdCs(16891) == 6 && h.Rd16(pl + 62) == HurtSteps && U.RdCs(16895) == 0,
            $"golpe: energia 7 -> {U.RdCs(16891)}, +3E={h.Rd16(pl + 62)}, [41FF]={U.RdCs(16895):X}");
        HitHookForTest(pl, b, 38432);
        Check(U.RdCs(16891) == 6, "otro contacto durante +3E: sin daño");
        h.Wr16(pl + 62, 0);
        U.WrCs(16891, 1);
        HitHookForTest(pl, b, 38432);
        Check(U.RdCs(16891) == 0 && U.RdCs(16895) == 0xFFFF, $"energia 1 -> 0: muerte [41FF]={U.RdCs(16895):X4}");
        GameConfig.Current.Invincible = true;
        h.Wr16(pl + 62, 0);
        U.WrCs(16891, FullEnergy);
        U.WrCs(16895, 0);
        HitHookForTest(pl, b, 38432);
        Check(U.RdCs(16891) == FullEnergy && h.Rd16(pl + 62) == 0, "Invincible: sin daño");
        // Por el dispatch: el manejador del player encuentra al enemigo por contacto.
        GameConfig.Current.Invincible = false;
        CamOnPlayer(pl);
        U.DispatchAll_2172();
        Check(U.RdCs(16891) == 6, $"DispatchAll_2172: contacto con el enemigo, energia {U.RdCs(16891)}");
        Check(Stubs.Count == 0, $"sin stubs [{string.Join(",", Stubs)}]");
        h.Free(b);
        h.Wr16(pl + 62, 0);
        U.WrCs(16891, FullEnergy);
        GameConfig.Current.Invincible = inv;
        Console.WriteLine(_fails == 0 ? "SELFTEST hit9620: OK" : $"SELFTEST hit9620: {_fails} FALLOS");
    }

    /// <summary>Spot 92E8 (tipo 0x6E): 1000 puntos por el gancho y otra vez por contacto en el dispatch.</summary>
    public void SelfTestScore92E8(ushort pl)
    {
        _fails = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            ushort b = SpawnAtPlayer(pl, 0x6E, 37608, out int entry);
            Check(b != 0xFFFF, $"tipo 0x6E generado con gancho 0x92E8 (entrada@{entry})");
            if (b == 0xFFFF) break;
            ushort score = U.RdCs(16861);
            if (pass == 0) HitHookForTest(pl, b, 37608);
            else { CamOnPlayer(pl); U.DispatchAll_2172(); }
            Check(U.RdCs(16861) == score + 1000 && (U.Heap.Rd16(b) & 0x8000) == 0,
                $"{(pass == 0 ? "gancho" : "contacto en DispatchAll_2172")}: [41DD] {score} -> {U.RdCs(16861)}, bloque liberado");
        }
        Check(Stubs.Count == 0, $"sin stubs [{string.Join(",", Stubs)}]");
        Console.WriteLine(_fails == 0 ? "SELFTEST score92e8: OK" : $"SELFTEST score92e8: {_fails} FALLOS");
    }

    /// <summary>SetKeys y SetControls (teclas principales, alternativas y joystick) dan la misma máscara.</summary>
    public void SelfTestInputMask()
    {
        _fails = 0;
        int bad = 0;
        bool B(int m, int k) => (m & k) != 0;
        for (int m = 0; m < 64; m++)
        {
            SetKeys(B(m, KeyLeft), B(m, KeyRight), B(m, KeyUp), B(m, KeyDown), B(m, KeyFire), B(m, KeyJump));
            if (Input != m) bad++;
            foreach (bool alt in new[] { false, true })
            {
                var cm = new ControlMap();
                for (int i = 0; i < 6; i++)
                    if (B(m, 1 << i)) cm.OnScanByte((byte)((alt ? cm.Alternate : cm.Primary)[i] & 0x7F));
                cm.Step();
                SetControls(cm);
                if (Input != m) bad++;
            }
        }
        Check(bad == 0, $"64 combinaciones: SetKeys, teclas principales y alternativas ({bad} distintas)");
        var j = new ControlMap();
        // Botones a 0 = pulsados; eje X bajo = izquierda, eje Y alto = abajo.
        j.Step(true, 0xFF & ~0x10 & ~0x20, true, 10, 400, 100, 100);
        SetControls(j);
        Check(Input == (KeyLeft | KeyDown | KeyFire | KeyJump), $"joystick: mascara 0x{Input:X2}");
        ushort c698 = U.RdCs(698), c41e7 = U.RdCs(16871);
        SetKeys(false, false, false, false, false, true);
        bool first = Pressed(KeyJump);
        EndOfStep();
        bool again = Pressed(KeyJump);
        Check(first && !again, "flanco de salto: solo el primer paso");
        Check(U.RdCs(698) == (ushort)(c698 + 1) && U.RdCs(16871) == (ushort)(c41e7 + 1), "EndOfStep cuenta [2BA] y [41E7]");
        SetKeys(false, false, false, false, false, false);
        EndOfStep();
        Console.WriteLine(_fails == 0 ? "SELFTEST inputmask: OK" : $"SELFTEST inputmask: {_fails} FALLOS");
    }
}
