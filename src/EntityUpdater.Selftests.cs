/*
 * Console self-checks that drive the spawn, update and hit paths on the live heap and print
 * OK/FALLO lines with a failure count. They change shared state as they go (Difficulty41D7, the
 * camera, image words through WrCs, PlayerOff) and leave their test blocks allocated, so results
 * depend on what the heap already holds. Every heap scan reads block headers the same way: low 11
 * bits are the size, bit 15 marks a used block, and a zero size ends the walk.
 */
namespace CoolSpotPort;

public sealed partial class EntityUpdater
{
    /// <summary>
    /// The target has hit id 43906 (Hit_Type86_AB82), flag 0x2000, a nonzero +30 and a 20×20 box,
    /// which makes it eligible for ShotHitScan_90EE. The 8×8 shot sits at the same point. G2EA/G2EC
    /// are reset each round because the scan adds the shot's box offsets to them. An earlier
    /// eligible block in the heap would be hit first.
    /// </summary>
    public void SelfTestShotHit()
    {
        ushort target = Heap.AllocBlock(70);
        Heap.InitDefaults(target, 0, 100, 100);
        Heap.Wr16(target + 10, 43906);
        Heap.Wr16(target + 12, 0x2000);
        Heap.Wr16(target + 30, 1);
        Heap.Wr16(target + 32, 2);
        Heap.Wr16(target + 26, 20);
        Heap.Wr16(target + 28, 20);
        Heap.WrB(target + 48, 0);
        ushort shot = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(shot, 0, 100, 100);
        Heap.Wr16(shot + 26, 8);
        Heap.Wr16(shot + 28, 8);
        for (int n = 1; n <= 3; n++)
        {
            G2EA = 100; G2EC = 100;
            short ax = ShotHitScan_90EE(new Entity(Heap, shot));
            Console.WriteLine($"golpe {n}: ax={ax} +20={Heap.Rd16(target + 32)} +A=0x{Heap.Rd16(target + 10):X4} bloques={Heap.NUsed}");
        }
    }

    /// <summary>
    /// Checks the spawn switch type by type at difficulty 2, the difficulty gates at 0, the
    /// unmatched types, the fields of types 4/6/14, the contact updaters with a fake player, and
    /// the gate hit handler.
    /// </summary>
    public void SelfTestPendingTypes()
    {
        Difficulty41D7 = 2;
        UnportedTypes.Clear();
        Unported.Clear();
        int fails = 0;
        void Check(bool ok, string what)
        {
            if (!ok) fails++;
            Console.WriteLine((ok ? "OK    " : "FALLO ") + what);
        }

        byte[] table = new byte[36];
        int[] types = { 56, 62, 70, 82, 110, 156, 166, 254, 280 };
        int[] updaters = { 48678, 43242, 48706, 44117, 41817, 43044, 43044, 38156, 41817 };
        // [0x41D9]=1 lets type 166 spawn, since at nonzero difficulty it needs that word set.
        WrCs(0x41D9, 1);
        for (int n = 0; n < types.Length; n++)
        {
            int before = Heap.NUsed;
            SpawnObjectEntry(table, n * 4, types[n], 40 + n * 4, 40);
            int added = Heap.NUsed - before;
            // Types 156 and 166 use SpawnTypePair_A7BD and add two blocks with the same +4 link.
            // The expected id 43044 belongs to the second block.
            bool pair = types[n] is 156 or 166;
            Check(added == (pair ? 2 : 1) && !UnportedTypes.Contains(types[n]), $"tipo {types[n]}: bloques +{added}");
            int found = -1;
            for (int off = 0; off < 8192; )
            {
                ushort hdr = Heap.Rd16(off);
                int size = hdr & 0x7FF;
                if (size == 0) break;
                // A block matches by table link +4 equal to n*4 and a nonzero +2, and the last
                // match in heap order wins.
                if ((hdr & 0x8000) != 0 && Heap.Rd16(off + 4) == n * 4 && Heap.Rd16(off + 2) != 0) found = off;
                off += size;
            }
            bool ok = found >= 0 && Heap.Rd16(found + 6) == updaters[n];
            int actual = found < 0 ? 0 : Heap.Rd16(found + 6);
            Check(ok, $"tipo {types[n]}: update esperado 0x{updaters[n]:X4} real 0x{actual:X4}");
        }

        Difficulty41D7 = 0;
        // At difficulty 0: type 70 needs 2, so entry bytes +2/+3 are zeroed; 156 needs a nonzero
        // difficulty and does nothing, leaving its entry untouched; 166 spawns because difficulty
        // is 0, adding two blocks.
        byte[] gated = new byte[16];
        gated[2] = 1; gated[6] = 1; gated[10] = 1;
        int start = Heap.NUsed;
        SpawnObjectEntry(gated, 0, 70, 0, 0);
        SpawnObjectEntry(gated, 4, 156, 0, 0);
        SpawnObjectEntry(gated, 8, 166, 0, 0);
        Check(gated[2] == 0 && gated[6] == 1 && Heap.NUsed - start == 2, $"dificultad 0: 70 anulado, 156 sin cambios, 166 genera (bloques +{Heap.NUsed - start})");

        Difficulty41D7 = 2;
        UnportedTypes.Clear();
        byte[] scratch = new byte[32];
        int mark = Heap.NUsed;
        foreach (int t in new[] { 8, 10, 12, 28, 30, 126 }) SpawnObjectEntry(scratch, 0, t, 40, 40);
        Check(Heap.NUsed - mark >= 6 && UnportedTypes.Count == 0, $"tipos 8,10,12,28,30,126 generan (bloques +{Heap.NUsed - mark})");
        UnportedTypes.Clear();
        mark = Heap.NUsed;
        // Types 5, 15 and 63 are odd and match no case, so each must land in UnportedTypes without
        // allocating.
        foreach (int t in new[] { 5, 15, 63 }) SpawnObjectEntry(scratch, 0, t, 40, 40);
        Check(Heap.NUsed == mark && UnportedTypes.Count == 3, "tipos 5,15,63 (indices misalineados de A1C8) no se portan");
        UnportedTypes.Clear();
        mark = Heap.NUsed;
        // Blocks are found by the word at +2, which holds the ax each spawner was given (42259,
        // 41746, 41917).
        foreach (int t in new[] { 4, 6, 14 }) SpawnObjectEntry(scratch, 0, t, 40, 40);
        bool okA513 = false, okA337 = false, okA3BD = false;
        for (int off = 0; off < 8192; )
        {
            ushort hdr = Heap.Rd16(off);
            int size = hdr & 0x7FF;
            if (size == 0) break;
            if ((hdr & 0x8000) != 0)
            {
                ushort kind = Heap.Rd16(off + 2);
                ushort handler = Heap.Rd16(off + 6);
                if (kind == 42259) okA513 = size == 68 && handler == 42336 && Heap.Rd16(off + 10) == 42509 && Heap.Rd16(off + 12) == 0x2000 && Heap.Rd16(off + 58) == 0xFFF6 && Heap.Rd16(off + 36) == 23170;
                if (kind == 41746) okA337 = size == Entity.Size && handler == 41817 && Heap.Rd16(off + 8) == 37710 && Heap.Rd16(off + 36) == 23018;
                if (kind == 41917) okA3BD = size == 68 && handler == 41994 && Heap.Rd16(off + 60) == 70 && Heap.Rd16(off + 36) == 23148;
            }
            off += size;
        }
        Check(Heap.NUsed - mark == 3 && UnportedTypes.Count == 0 && !UnportedTypes.Contains(4) && !UnportedTypes.Contains(6) && !UnportedTypes.Contains(14), $"tipos 4,6,14 ya no estan en UnportedTypes (bloques +{Heap.NUsed - mark})");
        Check(okA513 & okA337 & okA3BD, $"campos de heap A513={okA513} A312={okA337} A3BD={okA3BD}");

        // Builds a fake 102-byte player at (100,100) with an 8×8 box. PlayerOff is swapped in here
        // and restored after the contact checks. The camera and 0x41CD are zeroed so the window
        // test and PlayerHurt_C3AC behave the same on every run.
        ushort? savedPlayer = PlayerOff;
        Cam744 = 0; Cam746 = 0;
        WrCs(0x41CD, 0);
        ushort player = Heap.AllocBlock(102);
        Heap.InitDefaults(player, 0, 100, 100);
        PlayerOff = player;
        Heap.Wr16(player + 26, 8);
        Heap.Wr16(player + 28, 8);
        Heap.WrB(player + 95, 0);
        Heap.WrB(player + 96, 0);
        ushort walker = Heap.AllocBlock(68);
        Heap.InitDefaults(walker, 0, 100, 100);
        Heap.Wr16(walker + 66, 0);
        Heap.Wr16(walker + 58, 0);
        Heap.Wr16(walker + 60, 0);
        Heap.Wr16(walker + 62, 24);
        Heap.Wr16(walker + 64, 20);
        // The walker's contact box is 24×20 from its own position, so it overlaps the player. The
        // expected values are UpdateType4_A560's overrides (+62=124, +82=0) and both anims.
        UpdateType4_A560(new Entity(Heap, walker));
        Check(Heap.Rd16(player + 62) == 124 && Heap.RdB(player + 82) == 0 && Heap.Rd16(player + 36) == 20454 && Heap.Rd16(walker + 38) == 23204, "A560: solape -> C3AC, jugador +3E=0x7C, anim 4FE6");

        ushort climber = Heap.AllocBlock(68);
        Heap.InitDefaults(climber, 0, 100, 100);
        Heap.Wr16(climber + 66, 0);
        Heap.Wr16(climber + 58, 0);
        Heap.Wr16(climber + 60, 0);
        Heap.Wr16(climber + 62, 24);
        Heap.Wr16(climber + 64, 20);
        Heap.Wr16(player + 62, 0);
        Heap.WrB(player + 95, 0);
        Heap.Wr16(player + 16, 100);
        // The first call grabs: player +95 becomes 0xFF, and climber +66 becomes 0xFFFF with anim
        // 23142.
        UpdateType14_A40A(new Entity(Heap, climber));
        Check(Heap.RdB(player + 95) == 255 && Heap.Rd16(climber + 66) == 0xFFFF && Heap.Rd16(climber + 38) == 23142, "A40A: 1er contacto -> jugador +5F=FF, +42=FFFF, anim 5A66 (+26)");
        // Runs the update again and checks that the player's Y still equals the climber's Y plus
        // 49, the position written on contact.
        UpdateType14_A40A(new Entity(Heap, climber));
        Check(Heap.Rd16(player + 16) == (ushort)(Heap.Rd16(climber + 16) + 49), "A40A: 2o paso -> jugador +10 = Y + 0x31 (A4C2)");
        PlayerOff = savedPlayer;
        // Removes the ids these updaters add to Unported when PlayerOff is null.
        Unported.Remove(42336);
        Unported.Remove(41994);

        Difficulty41D7 = 2;
        Cam744 = 0; Cam746 = 0;
        // Gate block on hit id 43018 (Hit_A80A). It returns 1 while [0x41E1] is 0. With [0x41E1]
        // set and [0x41D9]=10, Advance4209_9952 computes 11, wraps it to 0 and sets [0x4213] to
        // 0xFFFF.
        ushort gate = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(gate, 0, 100, 100);
        Heap.Wr16(gate + 10, 43018);
        Heap.Wr16(gate + 12, 0x2000);
        WrCs(0x41E1, 0);
        Check(CallHitHandlerForTest(gate) == 1, "A80A con [41E1]==0 -> 1");
        WrCs(0x41D9, 10);
        WrCs(0x41E1, 1);
        Check(CallHitHandlerForTest(gate) == -1 && Heap.Rd16(gate + 12) == 0 && RdCs(0x4209) == 0 && RdCs(0x4213) == 0xFFFF, "A80A con [41E1]!=0 -> -1, +C=0, 9952 envuelve a 0");
        Console.WriteLine(fails == 0 ? "SELFTEST pending-types: OK" : $"SELFTEST pending-types: {fails} FALLOS");
    }

    /// <summary>
    /// Repeats the contact checks against the real player block pl. It then spawns the first type 4
    /// and type 14 entries of Seg714 at their table positions and runs one update of each, with the
    /// camera 32 pixels up and left of them (clamped at 0).
    /// </summary>
    public void SelfTestContactLevel0(ushort pl)
    {
        int fails = 0;
        void Check(bool ok, string what)
        {
            if (!ok) fails++;
            Console.WriteLine((ok ? "OK    " : "FALLO ") + what);
        }

        Check(PlayerOff == pl, $"PlayerOff={PlayerOff} == jugador real {pl} (offset 0 es valido)");
        Unported.Clear();
        WrCs(0x41CD, 0);
        Heap.WrB(pl + 95, 0);
        Heap.WrB(pl + 96, 0);
        Heap.Wr16(pl + 62, 0);
        ushort px0 = Heap.Rd16(pl + 14);
        ushort py0 = Heap.Rd16(pl + 16);
        ushort walker = Heap.AllocBlock(68);
        Heap.InitDefaults(walker, 0, px0, py0);
        Heap.Wr16(walker + 66, 0);
        Heap.Wr16(walker + 58, 0);
        Heap.Wr16(walker + 60, 0);
        Heap.Wr16(walker + 62, 24);
        Heap.Wr16(walker + 64, 20);
        UpdateType4_A560(new Entity(Heap, walker));
        Check(!Unported.Contains(42336), "A560 no cae en Unported con el jugador real");
        Check(Heap.Rd16(pl + 62) == 124 && Heap.RdB(pl + 82) == 0 && Heap.Rd16(pl + 36) == 20454 && Heap.Rd16(walker + 38) == 23204, $"C3AC aplicado: +3E=0x{Heap.Rd16(pl + 62):X} anim=0x{Heap.Rd16(pl + 36):X4} enemigo +26=0x{Heap.Rd16(walker + 38):X4}");

        Unported.Clear();
        WrCs(0x41CD, 0);
        Heap.WrB(pl + 95, 0);
        Heap.WrB(pl + 96, 0);
        Heap.Wr16(pl + 62, 0);
        ushort climber = Heap.AllocBlock(68);
        Heap.InitDefaults(climber, 0, Heap.Rd16(pl + 14), Heap.Rd16(pl + 16));
        Heap.Wr16(climber + 66, 0);
        Heap.Wr16(climber + 58, 0);
        Heap.Wr16(climber + 60, 0);
        Heap.Wr16(climber + 62, 24);
        Heap.Wr16(climber + 64, 20);
        UpdateType14_A40A(new Entity(Heap, climber));
        Check(!Unported.Contains(41994), "A40A no cae en Unported con el jugador real");
        Check(Heap.RdB(pl + 95) == 255 && Heap.Rd16(climber + 66) == 0xFFFF && Heap.Rd16(climber + 38) == 23142 && Heap.Rd16(pl + 36) == 20278, $"A40A 1er contacto: jugador +5F=0x{Heap.RdB(pl + 95):X2} anim=0x{Heap.Rd16(pl + 36):X4} enemigo +42=0x{Heap.Rd16(climber + 66):X4} +26=0x{Heap.Rd16(climber + 38):X4}");
        UpdateType14_A40A(new Entity(Heap, climber));
        Check(Heap.Rd16(pl + 16) == (ushort)(Heap.Rd16(climber + 16) + 49), $"A40A 2o paso (A4C2): jugador +10={Heap.Rd16(pl + 16)} == Y+0x31");

        // Seg714 layout as walked here: a column word, then row/kind word pairs ended by 0xFFFF,
        // and the whole list ended by a 0xFFFF column. Reads past the end also give 0xFFFF, so a
        // short table ends the walk. entry is the offset of the row word, so entry+2 and entry+3
        // are the kind word that the difficulty gates and FreeSlot_98E1 zero.
        byte[] t = Seg714!;
        int Word(int o) => o + 1 < t.Length ? t[o] | t[o + 1] << 8 : 0xFFFF;
        int pos = 0, count4 = 0, count14 = 0, first4 = -1, first14 = -1, x4 = 0, x14 = 0;
        while (true)
        {
            int col = Word(pos); pos += 2;
            if (col == 0xFFFF) break;
            while (true)
            {
                int row = Word(pos); pos += 2;
                if (row == 0xFFFF) break;
                int kind = Word(pos); pos += 2;
                if (kind == 4)
                {
                    count4++;
                    if (first4 < 0) { first4 = pos - 4; x4 = col * 16; }
                }
                if (kind == 14)
                {
                    count14++;
                    if (first14 < 0) { first14 = pos - 4; x14 = col * 16; }
                }
            }
        }
        Console.WriteLine($"Seg714 nivel 0: tipo 4 = {count4} entradas, tipo 14 = {count14} entradas; 1a tipo 4 @{first4} px={x4}, 1a tipo 14 @{first14} px={x14}");

        foreach (var (entry, type, px, handler) in new[] { (first4, 4, x4, 42336), (first14, 14, x14, 41994) })
        {
            if (entry < 0)
            {
                Console.WriteLine($"Tipo {type}: sin entradas en el nivel 0");
                continue;
            }
            // The row comes from the low byte of the row word, and positions are in 16-pixel
            // steps; column 12, row 5 spawns at (192, 80).
            int row = t[entry];
            SpawnObjectEntry(t, entry, type, px, row * 16);
            ushort found = 0;
            bool located = false;
            // The spawned block is found by its table link +4 and its update id +6.
            for (int off = 0; off < EntityHeap.Size && !located; )
            {
                ushort hdr = Heap.Rd16(off);
                int size = hdr & 0x7FF;
                if (size == 0) break;
                if ((hdr & 0x8000) != 0 && Heap.Rd16(off + 4) == entry && Heap.Rd16(off + 6) == handler)
                {
                    found = (ushort)off;
                    located = true;
                }
                off += size;
            }
            Check(located, $"tipo {type} entrada@{entry} px=({px},{row * 16}) generada en heap con update 0x{handler:X4}"
                + (located ? $" (+A=0x{Heap.Rd16(found + 10):X4} anim=0x{Heap.Rd16(found + 38):X4})" : ""));
            if (!located) continue;
            Cam744 = (ushort)Math.Max(0, px - 32);
            Cam746 = (ushort)Math.Max(0, row * 16 - 32);
            Unported.Clear();
            if (type == 4) UpdateType4_A560(new Entity(Heap, found));
            else UpdateType14_A40A(new Entity(Heap, found));
            Check(!Unported.Contains((ushort)handler), $"update 0x{handler:X4} de la entidad generada no cae en Unported");
        }
        Console.WriteLine(fails == 0 ? "SELFTEST contact-level0: OK" : $"SELFTEST contact-level0: {fails} FALLOS");
    }

    public short CallHitHandlerForTest(ushort di) => CallHitHandler(di);

    /// <summary>
    /// Spawns the first type 86 entry of Seg714, which needs Difficulty41D7 of at least 1
    /// (otherwise the entry is zeroed instead). It hits the entity up to 12 times through
    /// CallHitHandler. It then checks that the entry's kind byte is zeroed and that no used 70-byte
    /// block still links to it.
    /// </summary>
    public void SelfTestKillLevel0()
    {
        byte[] t = Seg714!;
        int Word(int o) => o + 1 < t.Length ? t[o] | t[o + 1] << 8 : 0xFFFF;
        int pos = 0, entry = -1, px = 0;
        while (entry < 0)
        {
            int col = Word(pos); pos += 2;
            if (col == 0xFFFF) break;
            while (true)
            {
                int row = Word(pos); pos += 2;
                if (row == 0xFFFF) break;
                int kind = Word(pos); pos += 2;
                if (kind == 86 && entry < 0)
                {
                    entry = pos - 4;
                    px = col * 16;
                }
            }
        }
        if (entry < 0)
        {
            Console.WriteLine("FALLO: no hay entrada tipo 86 en Seg714 del nivel 0");
            return;
        }
        int y = t[entry];
        Console.WriteLine($"entrada@{entry} fila={y} px=({px},{y * 16}) Seg714[+2]={t[entry + 2]} [+3]={t[entry + 3]} nUsed={Heap.NUsed}");
        SpawnObjectEntry(t, entry, 86, px, y * 16);
        ushort ent = 0;
        bool located = false;
        for (int off = 0; off < EntityHeap.Size && !located; )
        {
            ushort hdr = Heap.Rd16(off);
            int size = hdr & 0x7FF;
            if (size == 0) break;
            if ((hdr & 0x8000) != 0 && Heap.Rd16(off + 4) == entry && Heap.Rd16(off + 10) == 43906)
            {
                ent = (ushort)off;
                located = true;
            }
            off += size;
        }
        if (!located)
        {
            Console.WriteLine("FALLO: entidad no localizada en el heap");
            return;
        }
        int slot = (ushort)(entry + 2);
        Console.WriteLine($"ANTES: ranura slot={Heap.Rd16(ent + 4)} Seg714[slot+2]={t[slot]} nUsed={Heap.NUsed} hdr=0x{Heap.Rd16(ent):X4} +A=0x{Heap.Rd16(ent + 10):X4} +20={Heap.Rd16(ent + 32)}");
        // Stops once the hit id is neither 43906 nor 37211 (Hit_Type86_AB82 switches to 37211) or
        // the block's used bit is gone.
        for (int hit = 1; hit <= 12; hit++)
        {
            short ax = CallHitHandler(ent);
            Console.WriteLine($"golpe {hit}: ax={ax} +A=0x{Heap.Rd16(ent + 10):X4} +20={Heap.Rd16(ent + 32)} Seg714[slot+2]={t[slot]} nUsed={Heap.NUsed} hdr=0x{Heap.Rd16(ent):X4}");
            if (Heap.Rd16(ent + 10) != 43906 && Heap.Rd16(ent + 10) != 37211) break;
            if ((Heap.Rd16(ent) & 0x8000) == 0) break;
        }
        bool alive = false;
        for (int off = 0; off < EntityHeap.Size; )
        {
            ushort hdr = Heap.Rd16(off);
            int size = hdr & 0x7FF;
            if (size == 0) break;
            if ((hdr & 0x8000) != 0 && (hdr & 0x7FF) == 70 && Heap.Rd16(off + 4) == entry) alive = true;
            off += size;
        }
        Console.WriteLine(t[slot] == 0 && !alive ? "OK: Seg714[slot+2]==0 y bloque liberado (ninguna entidad 0x46 con slot=" + entry + ")" : "FALLO");
    }

    /// <summary>
    /// Three 70-byte targets on hit id 37211: +32=2 survives one hit, +32=1 dies, and bit 15 in +12
    /// kills whatever +32 holds. Each line prints the change in 0x41DD and in used blocks.
    /// </summary>
    public void SelfTestHit915B()
    {
        ushort Make(ushort w20, ushort flags)
        {
            ushort d = Heap.AllocBlock(70);
            Heap.InitDefaults(d, 0, 100, 100);
            Heap.Wr16(d + 10, 37211);
            Heap.Wr16(d + 12, flags);
            Heap.Wr16(d + 32, w20);
            return d;
        }
        void Run(string name, ushort target)
        {
            int before = Heap.NUsed;
            ushort score = RdCs(0x41DD);
            short ax = CallHitHandler(target);
            Console.WriteLine($"{name}: ax={ax} +20={Heap.Rd16(target + 32)} dScore={(ushort)(RdCs(0x41DD) - score)} dBloques={Heap.NUsed - before}");
        }
        Run("no letal +20=2", Make(2, 0));
        Run("letal +20=1", Make(1, 0));
        Run("flag 8000", Make(1, 0x8000));
    }

    /// <summary>
    /// The same three cases for hit id 37311 (Hit_91BF), using SpawnProjectile_95D2's 0x7800 flags,
    /// and 0xF800 for the bit-15 case.
    /// </summary>
    public void SelfTestHit91BF()
    {
        ushort Make(ushort w20, ushort flags)
        {
            ushort d = Heap.AllocBlock(Entity.Size);
            Heap.InitDefaults(d, 0, 100, 100);
            Heap.Wr16(d + 10, 37311);
            Heap.Wr16(d + 12, flags);
            Heap.Wr16(d + 32, w20);
            return d;
        }
        void Run(string name, ushort target)
        {
            int before = Heap.NUsed;
            ushort score = RdCs(0x41DD);
            short ax = CallHitHandler(target);
            Console.WriteLine($"{name}: ax={ax} +20={Heap.Rd16(target + 32)} dScore={(ushort)(RdCs(0x41DD) - score)} dBloques={Heap.NUsed - before}");
        }
        Run("no letal +20=2", Make(2, 0x7800));
        Run("letal +20=1", Make(1, 0x7800));
        Run("flag 8000", Make(1, 0xF800));
    }
}
