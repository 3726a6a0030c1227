/*
 * Runs the per-frame entity system on top of the byte image zx and an EntityHeap. DispatchAll_2172
 * walks the heap and calls each used block's updater, chosen by the id at +6. Updaters move
 * through two bytecode interpreters, EntityPathMove_7512 for paths and EntityAdvanceAnim_72DD for
 * animations, and queue sprites into SpriteQueue or SpriteQueueBack. All of them share scratch
 * registers: G2EA/G2EC (position) and G41C5/G41C7 (second corner or step). That is why each
 * handler loads them from its entity first and writes X/Y back before drawing. Image addresses go
 * through RdCs/WrCs16, which map a set of addresses onto fields.
 */
namespace CoolSpotPort;

public sealed partial class EntityUpdater
{
    /// <summary>
    /// Byte image read by RdCs, the interpreters and the spawn lists; WrCs16 and the byte writers
    /// change it in place.
    /// </summary>
    readonly byte[] zx;
    /// <summary>
    /// G2EA/G2EC hold the scratch X/Y. Cam744/Cam746 hold the camera origin for the screen window.
    /// G22C is the range for the next Random_F56D_CF call, where 0 leaves the result unscaled.
    /// </summary>
    public ushort G2EA, G2EC, Cam744, Cam746, G22C;
    /// <summary>
    /// Random state. It is static, so every EntityUpdater shares it.
    /// </summary>
    public static ushort G22E, G230;
    /// <summary>
    /// A second coordinate pair, holding the far corner for ShotOverlap_97CF, the last path step,
    /// or the window margins.
    /// </summary>
    public ushort G41C5, G41C7, G24A;
    public readonly EntityHeap Heap;
    /// <summary>
    /// Block last created or selected by InlineCode_73F3.
    /// </summary>
    public ushort LastDi;
    public static (ushort Hi, ushort Lo)? SeedOverride;
    public ushort DispCx;
    /// <summary>
    /// Callbacks given a block offset. Their callers here record 35440 or 35832 in Unported when
    /// they are unset.
    /// </summary>
    public Func<ushort, short>? TileWall8A70, Ground8BF8;
    public Action<ushort>? PlayerHandler;
    public Func<ushort, ushort, bool>? ExtHandler;
    /// <summary>
    /// Extra pixels added to the right edge of the screen window.
    /// </summary>
    public int WideRight;
    static byte[]? _fram;
    /// <summary>
    /// Every address given to RdCs, WrCs16, RdCsB and WrCsB is shifted by this many bytes into zx.
    /// The instance Rd16 and EntityPathMove_7512 apply the same shift.
    /// </summary>
    const int CsToFileOff = Entities.CsToFile;
    /// <summary>
    /// Spawn table whose entries blocks link to through word +4; ReleaseEntity_9860 and
    /// FreeSlot_98E1 clear bytes of the linked entry.
    /// </summary>
    public byte[]? Seg714;
    public int CreditsX;
    public int CreditsLen;

    /// <summary>
    /// The low word packs seconds and hundredths of a second (12.345 s gives 0x0C22); the high word
    /// is fixed at 0x2C00.
    /// </summary>
    public static void SeedFromClock()
    {
        var t = DateTime.Now;
        SeedOverride = (0x2C00, (ushort)(t.Second << 8 | t.Millisecond / 10));
        ApplySeed();
    }
    public static void SeedFixed(uint n)
    {
        SeedOverride = ((ushort)(n >> 16), (ushort)n);
        ApplySeed();
    }
    static void ApplySeed()
    {
        if (SeedOverride is var (hi, lo)) { G22E = hi; G230 = lo; }
    }
    public const ushort QueueTerminator = 0xFFFF;
    /// <summary>
    /// Animation ticks subtracted per EntityAdvanceAnim_72DD call; RdCs/WrCs16 map address 0x4203
    /// to it.
    /// </summary>
    public ushort Step4203 = 3;
    /// <summary>
    /// Offset+1 of the block whose handler is running, stamped into queued sprites. The +1 keeps
    /// block 0 apart from the 0 used outside handlers.
    /// </summary>
    ushort CurEnt;

    public ushort? PlayerOff;
    public readonly List<QueuedSprite> SpriteQueue = new();
    public readonly List<QueuedSprite> SpriteQueueBack = new();
    public readonly HashSet<ushort> Unported = new();
    /// <summary>
    /// Keyed by block offset+1, like CurEnt; EntityFree_213F removes a block's key.
    /// </summary>
    public readonly Dictionary<ushort, int> SignEnts = new();
    /// <summary>
    /// Palette byte per sprite number (low 11 bits), filled by BuildPal720.
    /// </summary>
    public readonly byte[] Pal720 = new byte[2048];
    public readonly HashSet<int> UnportedTypes = new();
    /// <summary>
    /// Spawn gates: the second variant of a type needs at least 1, and the third needs 2.
    /// </summary>
    public int Difficulty41D7 = 1;

    public EntityUpdater(byte[] zx, EntityHeap heap)
    {
        this.zx = zx;
        Heap = heap;
        // G22C starts from the image word at 556 (0x22C), read with the shifted Rd16 rather than
        // RdCs.
        G22C = Rd16(556);
        BuildPal720();
    }

    /// <summary>
    /// Little-endian word at csOff + CsToFileOff.
    /// </summary>
    ushort Rd16(int csOff) => (ushort)(zx[csOff + CsToFileOff] | zx[csOff + CsToFileOff + 1] << 8);

    /// <summary>
    /// The stored position is camera-relative: the camera is added for animation, path and drawing,
    /// then removed before writing back. The entity frees itself and returns false when its path or
    /// animation pointer is zero.
    /// </summary>
    public bool CameraSprite_99E7(Entity e)
    {
        G2EA = e.X;
        G2EC = e.Y;
        if (e.Field34 == 0 || e.Anim24 == 0) { EntityFree_213F(e); return false; }
        G2EA += Cam744; G2EC += Cam746;
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        QueueSprite_9A7F(e.Frame28);
        G2EA -= Cam744; G2EC -= Cam746;
        e.X = G2EA; e.Y = G2EC;
        return true;
    }

    /// <summary>
    /// Two passes over the heap, then block 0. Pass one covers the used blocks counted at entry: it
    /// sets bit 0x1000 on each and calls its handler. Pass two walks the current count, calls only
    /// blocks without the mark (those created during pass one) and clears the mark on each. Both
    /// walks start past block 0, which is called last if used. DispCx holds how many blocks are
    /// still to visit, counting the current one.
    /// </summary>
    public void DispatchAll_2172()
    {
        ushort nUsed = Heap.NUsed;
        if (nUsed == 0) return;
        for (int g = 1; g <= 2; g++)
        {
            // Pass two recounts because handlers in pass one may allocate or free blocks.
            ushort dx = g == 1 ? nUsed : Heap.NUsed;
            if (dx == 0) return;
            ushort off = (ushort)(Heap.Rd16(0) & 0x7FF);
            // The count includes block 0, which the walk has already stepped past.
            if (--dx == 0) break;
            for (; ; )
            {
                ushort hdr;
                for (; ; )
                {
                    hdr = Heap.Rd16(off);
                    // Unused blocks are skipped by their whole header value. A zero header or an
                    // offset past the heap ends dispatch at once, without the final call for block
                    // 0.
                    if ((hdr & 0x8000) != 0) break;
                    if (hdr == 0 || off >= EntityHeap.Size) return;
                    off += hdr;
                }
                if (g == 1)
                { Heap.Wr16(off, (ushort)(hdr | 0x1000)); DispCx = dx; CallHandler(off); }
                else
                {
                    if ((Heap.Rd16(off) & 0x1000) == 0) { DispCx = dx; CallHandler(off); }
                    Heap.Wr16(off, (ushort)(Heap.Rd16(off) & ~0x1000));
                }
                // The step uses the size from the header read before the handler ran.
                off = (ushort)(off + (hdr & 0x7FF));
                if (--dx == 0) break;
            }
        }
        if ((Heap.Rd16(0) & 0x8000) != 0) { DispCx = 0; CallHandler(0); }
    }

    /// <summary>
    /// CurEnt is restored in finally, so it returns to its earlier value even if the handler
    /// throws.
    /// </summary>
    void CallHandler(ushort off)
    {
        ushort handler = Heap.Rd16(off + 6);
        ushort saved = CurEnt;
        CurEnt = (ushort)(off + 1);
        try { CallHandlerSwitch(handler, off); }
        finally { CurEnt = saved; }
    }

    /// <summary>
    /// Ids 8805 and 8808 do nothing. Other unknown ids go to CallHandlerLevels, then to ExtHandler,
    /// and finally into Unported, which leaves the block in the heap without moving or drawing.
    /// </summary>
    void CallHandlerSwitch(ushort h, ushort off)
    {
        switch (h)
        {
        case 39399: CameraSprite_99E7(new(Heap, off)); break;
        case 38156: ScrollingSprite_950C(new(Heap, off)); break;
        case 44117: Update80_AC55(new(Heap, off)); break;
        case 43689: Update86_AAA9(new(Heap, off)); break;
        case 39040: ScreenWindowHandler_9880(new(Heap, off)); break;
        case 38222: ScrollingSpriteFlip_954E(new(Heap, off)); break;
        case 37446: DebrisHandler_9246(new(Heap, off)); break;
        case 36798: PlayerShot_8FBE(new(Heap, off)); break;
        case 41817: UpdateTypeA359(new(Heap, off)); break;
        case 43242: Update62_A8EA(new(Heap, off)); break;
        case 43044: UpdateTypeA824(new(Heap, off)); break;
        case 42336: UpdateType4_A560(new(Heap, off)); break;
        case 41994: UpdateType14_A40A(new(Heap, off)); break;
        case 48678: UpdateType14_15_63_BE26(new(Heap, off)); break;
        case 48706: UpdateType14_15_63_BE42(new(Heap, off)); break;
        case 46112: UpdatePlatform_B420(new(Heap, off)); break;
        case 52335: DeathTimer_CC6F(new(Heap, off)); break;
        case 48973: if (PlayerHandler != null) PlayerHandler(off); else Unported.Add(h); break;
        case 17729: case 40930: DyingPlayer_9FE2(new(Heap, off)); break;
        case 18374: TimeBonus_47C6(new(Heap, off)); break;
        case 18629: FollowPlayerIcon_48C5(new(Heap, off)); break;
        case 18676: ExtraLifeItem_48F4(new(Heap, off)); break;
        case 18849: Sparkle_49A1(new(Heap, off)); break;
        case 18951: LetterScatter_4A07(new(Heap, off)); break;
        case 17787: FireworkSpawner_457B(new(Heap, off)); break;
        case 17837: CreditsText_45AD(new(Heap, off)); break;
        case 18166: ContinueStored_46F6(new(Heap, off)); break;
        case 38770: FireWait_9772(new(Heap, off)); break;
        case 8805: case 8808: break;
        default:
            if (CallHandlerLevels(h, off)) break;
            if (ExtHandler == null || !ExtHandler(h, off)) Unported.Add(h);
            break;
        }
    }

    public void Queue9A7F(ushort ax) => QueueSprite_9A7F(ax);
    public void PathMove7512(Entity e) => EntityPathMove_7512(e);
    public void AdvanceAnim72DD(Entity e) => EntityAdvanceAnim_72DD(e);

    /// <summary>
    /// Signed test of G2EA/G2EC against the view rectangle at the camera, widened by w on each side
    /// horizontally (plus WideRight on the right) and by h vertically. With Cam744=100 and w=120,
    /// any X below -20 fails; the right limit is -20+Hud.ViewW+240+WideRight.
    /// </summary>
    bool InScreenWindow_9903(short w, short h)
    {
        int v = (short)(Cam744 - w);
        if ((short)G2EA < v) return false;
        v = (short)(v + Hud.ViewW + w + w + WideRight);
        if ((short)G2EA > v) return false;
        v = (short)(Cam746 - h);
        if ((short)G2EC < v) return false;
        v = (short)(v + Hud.ViewH + h + h);
        return (short)G2EC <= v;
    }

    /// <summary>
    /// Handler of an entity parked by OnScreenWindow_9818. It does nothing while inside a 100×64
    /// margin, releases the block once it leaves, and returns whether it is still inside.
    /// </summary>
    bool ScreenWindowHandler_9880(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        G41C5 = 100; G41C7 = 64;
        if (InScreenWindow_9903(100, 64)) return true;
        ReleaseEntity_9860(e);
        return false;
    }

    bool OnScreenWindow_9812(Entity e) => OnScreenWindow_9818(e, 120, 64);

    /// <summary>
    /// Leaves the margins in G41C5/G41C7. Outside the window, an entity with 0x200 in +12 is moved
    /// back to its spawn point (+18/+20), parked under handler 39040, and has +12 cleared; any
    /// other entity is released. In both cases false tells the caller to stop this update.
    /// </summary>
    bool OnScreenWindow_9818(Entity e, short cx, short dx)
    {
        G41C5 = (ushort)cx; G41C7 = (ushort)dx;
        if (InScreenWindow_9903(cx, dx)) return true;
        if ((e.W(12) & 0x200) != 0)
        {
            G2EA = e.W(18); G2EC = e.W(20);
            e.X = G2EA; e.Y = G2EC;
            e.Handler = 39040; e.SetW(12, 0);
            return false;
        }
        ReleaseEntity_9860(e);
        return false;
    }

    /// <summary>
    /// Clears byte +1 of the table entry linked at +4 (a link of 0 counts as none), then frees the
    /// block. SignEnts is not touched.
    /// </summary>
    void ReleaseEntity_9860(Entity e)
    {
        ushort src = e.W(4);
        if (src != 0 && Seg714 != null && src + 1 < Seg714.Length)
            Seg714[src + 1] = 0;
        Heap.Free(e.Off);
    }

    public void ScrollingSprite_950C(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        if (e.Anim24 == 0) { EntityFree_213F(e); return; }
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        QueueSprite_9A7F(e.Frame28);
    }

    /// <summary>
    /// Writes its frame to 0x4233, with bit 15 set when flipped, instead of queuing a sprite; it
    /// has no screen-window test.
    /// </summary>
    void DyingPlayer_9FE2(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        ushort raw = e.Frame28;
        if (e.Flip != 0) raw |= 0x8000;
        WrCs16(0x4233, raw);
    }

    void EntityFree_213F(Entity e)
    {
        SignEnts.Remove((ushort)(e.Off + 1));
        Heap.Free(e.Off);
    }

    public void MarkSign(IEnumerable<Entity> ents, int group)
    {
        foreach (var e in ents) SignEnts[(ushort)(e.Off + 1)] = group;
    }

    /// <summary>
    /// Cursor counting 8 bytes per queued sprite.
    /// </summary>
    public ushort Cursor421F => (ushort)(SpriteQueue.Count * 8);

    /// <summary>
    /// Queues the frame with its Pal720 byte and the owner tag CurEnt at (G2EA, G2EC+1).
    /// </summary>
    void QueueSprite_9A7F(ushort ax)
        => SpriteQueue.Add(new(ax, Pal720[ax & 0x7FF], G2EA, (ushort)(G2EC + 1), CurEnt));

    /// <summary>
    /// Reads 4-byte records at 0x4A9C, each a palette word and a first sprite number; a negative
    /// palette word ends the list. Pal720 is filled in order, each record adding (next record's
    /// first number − own first number) copies of palette&lt;&lt;4. For example, (2, 0) followed by
    /// (3, 15) fills entries 0..14 with 0x20.
    /// </summary>
    void BuildPal720()
    {
        int o = 0x4A9C, o2 = 0;
        for (; ; )
        {
            short hi = (short)Rd16(o); o += 2;
            if (hi < 0) return;
            int len = Rd16(o + 4) - Rd16(o); o += 2;
            var v = (byte)(hi << 4);
            for (int i = 0; i < len && o2 < Pal720.Length; i++) Pal720[o2++] = v;
        }
    }

    /// <summary>
    /// Runs the path bytecode at Field34 until it produces one step. A plain byte pair is a signed
    /// dx,dy: dx is mirrored when flipped, both are added to G2EA/G2EC, and both are copied to
    /// G41C5/G41C7. A pair repeats while Counter38 counts down, and Field34 only moves past it once
    /// the count reaches 0. Byte 0x85 introduces a control code. The 4096-byte guard ends a path
    /// with no step.
    /// </summary>
    void EntityPathMove_7512(Entity e)
    {
        ushort ip = e.Field34;
        if (ip == 0) return;
        for (int g = 0; g < 4096; g++)
        {
            byte b = zx[ip + CsToFileOff]; ip++;
            if (b == 0x85)
            {
                sbyte arg = (sbyte)zx[ip + CsToFileOff]; ip++;
                // A negative argument sets the repeat count and saves ip. For example, 0x85,0xFD
                // makes the next pair apply three times: the count goes 3→2→1→0 and the pointer
                // advances on the last step.
                if (arg < 0) { ushort d = (ushort)(sbyte)(byte)-arg; G41C5 = d; e.Counter38 = d; e.Field34 = ip; continue; }
                switch (arg)
                {
                // 0 ends the path: Field34 becomes 0 and later calls return at once. 1 jumps to
                // the following word. 2 loads W36. 3 is a loop. Any other code returns without
                // saving ip.
                case 0: e.Field34 = 0; return;
                case 1: ip = Rd16(ip); continue;
                case 2: e.W36 = Rd16(ip); ip += 2; continue;
                case 3:
                {
                    // With W36 loaded with 3, the jump back is taken twice and the third pass
                    // falls through, so the loop body runs three times.
                    ushort loops = e.W36;
                    if (loops != 0)
                    {
                        loops--; e.W36 = loops;
                        if (loops != 0) { ip = Rd16(ip); continue; }
                    }
                    ip += 2; continue;
                }
                default: return;
                }
            }
            byte v = zx[ip + CsToFileOff]; ip++;
            ushort count = e.Counter38;
            short dx = (sbyte)b, dy = (sbyte)v;
            if (count == 0) e.Field34 = ip;
            else { count--; e.Counter38 = count; if (count == 0) e.Field34 = ip; }
            G2EA = (ushort)(e.Flip != 0 ? G2EA - dx : G2EA + dx);
            G41C5 = (ushort)dx;
            G2EC = (ushort)(G2EC + dy);
            G41C7 = (ushort)dy;
            return;
        }
    }

    /// <summary>
    /// +58/+60 are velocities. The horizontal step is limited to ±8. +60 grows by 2 each update, so
    /// -20 reaches 0 after 10 updates. The sprite is mirrored (bit 15) while the horizontal
    /// velocity is negative.
    /// </summary>
    void DebrisHandler_9246(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        short vx = (short)e.W(58), vy = (short)e.W(60);
        short mx = Math.Clamp(vx, (short)-8, (short)8);
        short my = (vx < 0 ? vx < -8 : vx < 8) ? Math.Max(vy, (short)-12)
                                               : Math.Min(vy, (short)12);
        G2EA = (ushort)(G2EA + mx); G2EC = (ushort)(G2EC + my);
        e.SetW(60, (ushort)(vy + 2));
        EntityAdvanceAnim_72DD(e);
        e.X = G2EA; e.Y = G2EC;
        QueueSprite_9A7F((ushort)(e.Frame28 | (vx < 0 ? 0x8000 : 0)));
    }

    /// <summary>
    /// Spawns the object for one table entry at pixel (px, py), which is left in G2EA/G2EC for the
    /// spawners and for SpawnObjectEntryLevels. A refused difficulty-gated variant zeroes bytes
    /// +2/+3 of the entry. Types 0x9C and 0xA6 have their own conditions and leave the entry
    /// untouched.
    /// </summary>
    public void SpawnObjectEntry(byte[] table, int entry, int type, int px, int py)
    {
        G2EA = (ushort)px; G2EC = (ushort)py;
        switch (type)
        {
        case 0x08: SpawnType4to6_BC19(48123, (ushort)entry); break;
        case 0x0A: if (Difficulty41D7 < 1) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnType4to6_BC19(48125, (ushort)entry); break;
        case 0x0C: if (Difficulty41D7 < 2) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnType4to6_BC19(48139, (ushort)entry); break;
        case 0x1C: SpawnType14_15_63_Body_BB28(47887, (ushort)entry, 26706); break;
        case 0x1E: SpawnType14_15_63_Body_BB28(47892, (ushort)entry, 26724); break;
        // Moves the spawn point 2 left and 1 up; SpawnType14_15_63_Body_BB28 then adds 16 to Y.
        case 0x7E: G2EA -= 2; G2EC -= 1;
                   SpawnType14_15_63_Body_BB28(47897, (ushort)entry, 26688); break;
        case 0x42: SpawnType66_A9F5(43479, (ushort)entry); break;
        case 0x54: SpawnType86_88_AA54(43574, (ushort)entry); break;
        case 0x56: if (Difficulty41D7 < 1) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnType86_88_AA54(43576, (ushort)entry); break;
        case 0x58: if (Difficulty41D7 < 2) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnType86_88_AA54(43590, (ushort)entry); break;
        case 0x50: if (Difficulty41D7 < 1) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnType80_AC26(44042, (ushort)entry); break;
        case 0x116: SpawnType278_A87E(43120, (ushort)entry, 23556, 30750); break;
        case 0x38: SpawnType56_A73C(42782, (ushort)entry); break;
        case 0x3E: SpawnType62_A8BB(43195, (ushort)entry); break;
        case 0x46: if (Difficulty41D7 < 2) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnType66_A9F5(43495, (ushort)entry); break;
        case 0x52: if (Difficulty41D7 < 2) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnType80_AC26(44056, (ushort)entry); break;
        case 0x6E: SpawnTypeA337(41777, (ushort)entry, 23018, 37608); break;
        case 0x118: SpawnTypeA337(41754, (ushort)entry, 23100, 37723); break;
        case 0xFE: SpawnType278_A87E(43104, (ushort)entry, 23538, 30698); break;
        // 0x9C spawns unless difficulty is 0; 0xA6 spawns when [0x41D9] is nonzero or difficulty
        // is 0.
        case 0x9C: if (Difficulty41D7 != 0) SpawnTypePair_A7BD(42932, (ushort)entry); break;
        case 0xA6: if (RdCs(0x41D9) != 0 || Difficulty41D7 == 0)
                       SpawnTypePair_A7BD(42915, (ushort)entry); break;
        case 0x48: SpawnType72_B511(46323, (ushort)entry); break;
        case 0x4A: if (Difficulty41D7 < 1) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnType72_B511(46325, (ushort)entry); break;
        case 0x4C: if (Difficulty41D7 < 2) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnType72_B511(46339, (ushort)entry); break;
        case 0xC6: SpawnPlatform_B420(45730, (ushort)entry, 25334, 25276, -40, 12, 76); break;
        case 0xC8: if (Difficulty41D7 < 1) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnPlatform_B420(45732, (ushort)entry, 25334, 25276, -40, 12, 76); break;
        case 0xCA: if (Difficulty41D7 < 2) { table[entry + 2] = 0; table[entry + 3] = 0; }
                   else SpawnPlatform_B420(45746, (ushort)entry, 25334, 25276, -40, 12, 76); break;
        case 0x12: SpawnPlatform_B420(45858, (ushort)entry, 25392, 25392, -36, -2, 70); break;
        case 0x10: SpawnPlatform_B420(45960, (ushort)entry, 25118, 25118, -32, -10, 68, true); break;
        case 0x12C: SpawnTypeB537(46361, (ushort)entry); break;
        case 0x12E: if (Difficulty41D7 < 1) { table[entry + 2] = 0; table[entry + 3] = 0; }
                    else SpawnTypeB537(46363, (ushort)entry); break;
        case 0x130: if (Difficulty41D7 < 2) { table[entry + 2] = 0; table[entry + 3] = 0; }
                    else SpawnTypeB537(46377, (ushort)entry); break;
        case 0x10C: SpawnPlatform_B420(45956, (ushort)entry, 25118, 25118, -32, -10, 68); break;
        case 0x04: SpawnType4_A513(42259, (ushort)entry); break;
        case 0x06: SpawnTypeA337(41746, (ushort)entry, 23018, 37710); break;
        case 0x0E: SpawnType14_A3BD(41917, (ushort)entry); break;
        default:
            if (!SpawnObjectEntryLevels(table, entry, type))
                UnportedTypes.Add(type);
            break;
        }
    }

    /// <summary>
    /// Contact box for UpdateType4_A560 at X-10 with size 24×20 (+58..+64). +66 at zero enables the
    /// contact test. Hit id 42509 makes a shot restart anim 23204 and be consumed.
    /// </summary>
    ushort SpawnType4_A513(ushort ax, ushort si)
    {
        ushort d = Heap.AllocBlock(68);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA);
        Heap.Wr16(d + 20, G2EC);
        Heap.SetField34(d, 30368);
        Heap.Wr16(d + 12, 0x2000);
        Heap.Wr16(d + 6, 42336); Heap.Wr16(d + 10, 42509);
        Heap.Wr16(d + 66, 0);
        Heap.Wr16(d + 60, 0); Heap.Wr16(d + 58, 0xFFF6);
        Heap.Wr16(d + 62, 24); Heap.Wr16(d + 64, 20);
        Heap.SetAnimClear(d, 23170);
        return d;
    }

    /// <summary>
    /// Grab zone for UpdateType14_A40A at (X-4, Y+70), sized 10×10. +66 is the grab flag, clear at
    /// spawn.
    /// </summary>
    ushort SpawnType14_A3BD(ushort ax, ushort si,
        ushort dx = 0, ushort path = 30368)
    {
        ushort d = Heap.AllocBlock(68);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA);
        Heap.Wr16(d + 20, G2EC);
        Heap.SetField34(d, path);
        Heap.Wr16(d + 12, dx);
        Heap.Wr16(d + 6, 41994);
        Heap.Wr16(d + 66, 0);
        Heap.Wr16(d + 58, 0xFFFC);
        Heap.Wr16(d + 60, 70);
        Heap.Wr16(d + 62, 10); Heap.Wr16(d + 64, 10);
        Heap.SetAnimClear(d, 23148);
        return d;
    }

    ushort SpawnType56_A73C(ushort ax, ushort si)
    {
        ushort d = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA);
        Heap.Wr16(d + 20, G2EC);
        Heap.Wr16(d + 6, 48678);
        Heap.Wr16(d + 8, 42852);
        Heap.Wr16(d + 12, 0x4000);
        Heap.SetAnimClear(d, 23896);
        return d;
    }

    ushort SpawnType62_A8BB(ushort ax, ushort si)
    {
        ushort d = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA);
        Heap.Wr16(d + 20, G2EC);
        // Adds 12 to word +16 after InitDefaults, so it no longer matches the spawn Y kept at +20,
        // where Update62_A8EA draws its second sprite.
        Heap.Wr16(d + 16, (ushort)(Heap.Rd16(d + 16) + 12));
        Heap.Wr16(d + 6, 43242);
        Heap.Wr16(d + 8, 43315);
        Heap.Wr16(d + 12, 0x4000);
        Heap.SetAnimClear(d, 23568);
        return d;
    }

    ushort SpawnTypeA337(ushort ax, ushort si, ushort bx, ushort dx)
    {
        ushort d = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA);
        Heap.Wr16(d + 20, G2EC);
        Heap.Wr16(d + 6, 41817);
        Heap.Wr16(d + 8, dx);
        Heap.Wr16(d + 12, 0x4000);
        Heap.SetAnimClear(d, bx);
        return d;
    }

    /// <summary>
    /// Refreshes the box from frame 0xB9 each update and sets +30 to 0xFFFF; ShotHitScan_90EE
    /// requires +30 to be nonzero.
    /// </summary>
    void UpdateTypeA359(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityAdvanceAnim_72DD(e);
        SpriteBox_9BD3(e, 0xB9);
        e.SetW(30, 0xFFFF);
        QueueSprite_9A7F(e.Frame28);
    }

    /// <summary>
    /// Clears the player's listed state bytes, sets +86 and +82 to 0xFF, and sets +62 to 1. Unless
    /// bits 2 and 3 of 0x41CD are both set, +62 becomes 42 and +82 is cleared. Anim 0 is set, and 0
    /// is always returned.
    /// </summary>
    short PlayerHurt_C3AC(ushort p)
    {
        foreach (int o in new int[] { 94, 89, 88, 90, 81, 95, 96, 98, 100, 83 }) Heap.WrB(p + o, 0);
        Heap.WrB(p + 86, 0xFF); Heap.WrB(p + 82, 0xFF);
        Heap.Wr16(p + 62, 1);
        if ((RdCs(0x41CD) & 12) != 12) { Heap.Wr16(p + 62, 42); Heap.WrB(p + 82, 0); }
        SetEntityAnim_7651(new(Heap, p), 0);
        return 0;
    }

    /// <summary>
    /// Contact hazard. With the spawn values at (100,100), the box is 90..114 by 100..120. The
    /// player is hurt only when bytes +95 and +96 are both zero. PlayerHurt_C3AC's results are then
    /// overridden with +82=0, +62=124 and PlayerLogic.AnimKnock.
    /// </summary>
    void UpdateType4_A560(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        if (e.W(66) == 0)
        {
            ushort p;
            if (PlayerOff == null) Unported.Add(42336);
            else { p = PlayerOff.Value;
            if (Heap.RdB(p + 96) == 0 && Heap.RdB(p + 95) == 0)
            {
                G2EA += e.W(58); G2EC += e.W(60);
                G41C5 = (ushort)(G2EA + e.W(62));
                G41C7 = (ushort)(G2EC + e.W(64));
                if (ShotOverlap_97CF(p) == 0)
                {
                    PlayerHurt_C3AC(p);
                    Heap.WrB(p + 82, 0);
                    Heap.Wr16(p + 62, 124);
                    Heap.SetAnimClear(p, PlayerLogic.AnimKnock);
                    SetEntityAnim_7651(e, 23204);
                }
            }
            }
        }
        // The position is reloaded because the contact test moved the scratch registers.
        G2EA = e.X; G2EC = e.Y;
        EntityAdvanceAnim_72DD(e);
        QueueSprite_9A7F(e.Frame28);
    }

    /// <summary>
    /// Grab zone with the 140×80 margin. The player's box is tested against (X+W58, Y+W60) sized
    /// W62×W64; with the spawn values at (100,100), that is 96..106 by 170..180. The player must
    /// also have +62 zero or a positive signed +72. A free player (+95 and +96 zero) is grabbed.
    /// While grabbed and overlapping, the player is held at (X, Y+49). When contact is lost, +66
    /// clears and anim 23148 returns.
    /// </summary>
    void UpdateType14_A40A(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9818(e, 140, 80)) return;
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        G2EA += e.W(58); G41C5 = (ushort)(G2EA + e.W(62));
        G2EC += e.W(60); G41C7 = (ushort)(G2EC + e.W(64));
        ushort p;
        if (PlayerOff == null) Unported.Add(41994);
        else
        {
            p = PlayerOff.Value;
            bool anyContact = false, newContact = false;
            if (ShotOverlap_97CF(p) == 0 &&
                (Heap.Rd16(p + 62) == 0 || (short)Heap.Rd16(p + 72) > 0))
            {
                if (Heap.RdB(p + 95) != 0)
                {
                    if (e.W(66) != 0) { anyContact = newContact = true; }
                }
                else if (e.W(66) == 0 && Heap.RdB(p + 96) == 0)
                {
                    Heap.Wr16(p + 62, 0);
                    Heap.WrB(p + 83, 0); Heap.WrB(p + 89, 0); Heap.WrB(p + 95, 0xFF);
                    Heap.SetAnimClear(p, 20278);
                    e.SetW(66, 0xFFFF);
                    SetEntityAnim_7651(e, 23142);
                    anyContact = newContact = true;
                }
            }
            if (anyContact && newContact) { Heap.Wr16(p + 14, e.X); Heap.Wr16(p + 16, (ushort)(e.Y + 49)); }
            else if (e.W(66) != 0) { e.SetW(66, 0); SetEntityAnim_7651(e, 23148); }
        }
        G2EA = e.X; G2EC = e.Y;
        EntityAdvanceAnim_72DD(e);
        QueueSprite_9A7F(e.Frame28);
    }

    /// <summary>
    /// Two blocks share the same table entry: a shootable base (hit id 43018, Hit_A80A), and, 10
    /// pixels higher, a path-following part with handler 43044. G2EC keeps the shift. Returns the
    /// second block.
    /// </summary>
    ushort SpawnTypePair_A7BD(ushort ax, ushort si)
    {
        ushort a = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(a, ax, G2EA, G2EC);
        Heap.Wr16(a + 4, si);
        Heap.Wr16(a + 18, G2EA);
        Heap.Wr16(a + 20, G2EC);
        Heap.Wr16(a + 6, 48678);
        Heap.Wr16(a + 10, 43018);
        Heap.Wr16(a + 12, 0x2000);
        Heap.SetAnimClear(a, 23472);
        ushort b = Heap.AllocBlock(Entity.Size);
        G2EC -= 10;
        Heap.InitDefaults(b, ax, G2EA, G2EC);
        Heap.Wr16(b + 4, si);
        Heap.Wr16(b + 18, G2EA);
        Heap.Wr16(b + 20, G2EC);
        Heap.Wr16(b + 6, 43044);
        Heap.SetAnimClear(b, 23562);
        Heap.SetField34(b, 30672);
        return b;
    }

    /// <summary>
    /// Draws its animated sprite at its current position and sprite 0xCB at the spawn point
    /// +18/+20.
    /// </summary>
    void Update62_A8EA(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        QueueSprite_9A7F(e.Frame28);
        G2EA = e.W(18); G2EC = e.W(20);
        QueueSprite_9A7F(0xCB);
    }

    /// <summary>
    /// Neither moves nor draws while [0x41E1] is nonzero.
    /// </summary>
    void UpdateTypeA824(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        if (RdCs(0x41E1) != 0) return;
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        QueueSpriteFlip_9A70(e);
    }

    /// <summary>
    /// Returns 1 (deflect) while [0x41E1] is 0. Otherwise it clears +12, removing 0x2000 so later
    /// shots skip the block, advances the counter and returns -1.
    /// </summary>
    short Hit_A80A(ushort di)
    {
        if (RdCs(0x41E1) == 0) return 1;
        Heap.Wr16(di + 12, 0);
        Advance4209_9952();
        return -1;
    }

    /// <summary>
    /// Writes [0x41D9]+1 to 0x4209, except that 11 wraps to 0 and sets 0x4213; it also sets 0x41FD.
    /// So 3 gives 4 and 10 gives 0.
    /// </summary>
    void Advance4209_9952()
    {
        ushort ax = (ushort)(RdCs(0x41D9) + 1);
        if ((short)ax >= 11) { ax = 0; WrCs(0x4213, 0xFFFF); }
        WrCs(0x4209, ax);
        WrCs(0x41FD, 0xFFFF);
    }

    /// <summary>
    /// The spawn point moves 8 left and 1 down first, and G2EA/G2EC keep that shift.
    /// </summary>
    ushort SpawnType66_A9F5(ushort ax, ushort si)
    {
        ushort d = Heap.AllocBlock(Entity.Size);
        G2EA -= 8; G2EC += 1;
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA);
        Heap.Wr16(d + 20, G2EC);
        Heap.Wr16(d + 6, 48706);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38473);
        Heap.Wr16(d + 12, 0x6000);
        Heap.Wr16(d + 32, 5);
        Heap.SetAnimClear(d, 23960);
        return d;
    }

    /// <summary>
    /// Walker for Update86_AAA9 with a turn period of 50, first turn after 25 and step 3. It has
    /// hit id 43906 and +32 set to 6. +66 at 0xFFFF skips the box refresh in the walker.
    /// </summary>
    ushort SpawnType86_88_AA54(ushort ax, ushort si)
    {
        ushort d = Heap.AllocBlock(70);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA);
        Heap.Wr16(d + 20, G2EC);
        Heap.Wr16(d + 6, 43689);
        Heap.Wr16(d + 10, 43906);
        Heap.Wr16(d + 8, 38473);
        Heap.Wr16(d + 12, 0x6800);
        Heap.Wr16(d + 32, 6);
        Heap.Wr16(d + 60, 50);
        Heap.Wr16(d + 58, 25);
        Heap.Wr16(d + 64, 3);
        Heap.Wr16(d + 62, 0);
        Heap.Wr16(d + 66, 0xFFFF);
        Heap.SetAnimClear(d, 24148);
        return d;
    }

    ushort SpawnType80_AC26(ushort ax, ushort si)
    {
        ushort d = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA);
        Heap.Wr16(d + 20, G2EC);
        Heap.Wr16(d + 6, 44117);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 0x6800);
        Heap.SetAnimClear(d, 24044);
        return d;
    }

    /// <summary>
    /// On updates where bit 0 of 0x41E7 is clear, it steps one pixel on each axis toward the point
    /// 32 above the player; on an exact match it still steps +1. When its path ends it faces the
    /// player and restarts path 30896. G41C5/G41C7 end up holding the target point, or 120/64 on
    /// skipped updates.
    /// </summary>
    void Update80_AC55(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        ushort cx = 120, dx = 64;
        ushort p;
        if ((RdCs(0x41E7) & 1) == 0)
        {
            if (PlayerOff != null) { p = PlayerOff.Value;
                cx = Heap.Rd16(p + 14); dx = (ushort)(Heap.Rd16(p + 16) - 32);
                G2EA = (ushort)(cx < G2EA ? G2EA - 1 : G2EA + 1);
                G2EC = (ushort)(dx < G2EC ? G2EC - 1 : G2EC + 1);
            }
            else Unported.Add(44117);
        }
        G41C5 = cx; G41C7 = dx;
        if (e.Field34 == 0) { FaceTowardsPlayer_96CE(e); e.Field34 = 30896; e.W36 = 0; e.Counter38 = 0; }
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        QueueSpriteFlip_9A70(e);
    }

    /// <summary>
    /// Plain scrolling sprite (handler 38156, ScrollingSprite_950C) with anim bx and path dx.
    /// </summary>
    ushort SpawnType278_A87E(ushort ax, ushort si, ushort bx, ushort dx)
    {
        ushort a = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(a, ax, G2EA, G2EC);
        Heap.Wr16(a + 4, si);
        Heap.Wr16(a + 18, G2EA);
        Heap.Wr16(a + 20, G2EC);
        Heap.Wr16(a + 6, 38156);
        Heap.SetAnimClear(a, bx);
        Heap.SetField34(a, dx);
        return a;
    }

    public void UpdateType14_15_63_BE26(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityAdvanceAnim_72DD(e);
        QueueSprite_9A7F(e.Frame28);
    }

    public void ScrollingSpriteFlip_954E(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        if (e.Anim24 == 0) { EntityFree_213F(e); return; }
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        QueueSpriteFlip_9A70(e);
    }

    /// <summary>
    /// XORs bit 15 when flipped, so a frame number that already has bit 15 set comes out with it
    /// cleared.
    /// </summary>
    void QueueSpriteFlip_9A70(Entity e)
    {
        ushort raw = e.Frame28;
        if (e.Flip != 0) raw ^= 0x8000;
        QueueSprite_9A7F(raw);
    }

    public void UpdateType14_15_63_BE42(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityAdvanceAnim_72DD(e);
        QueueSpriteFlip_9A70(e);
    }

    /// <summary>
    /// Same as SpawnTypeB537 but 16 pixels lower; G2EC keeps the shift.
    /// </summary>
    ushort SpawnType72_B511(ushort ax, ushort si)
    {
        G2EC += 16;
        return SpawnTypeB537(ax, si);
    }

    ushort SpawnTypeB537(ushort ax, ushort si)
    {
        ushort a = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(a, ax, G2EA, G2EC);
        Heap.Wr16(a + 4, si);
        Heap.Wr16(a + 18, G2EA); Heap.Wr16(a + 20, G2EC);
        Heap.Wr16(a + 6, 48706);
        Heap.Wr16(a + 10, 37211);
        Heap.Wr16(a + 8, 38432);
        Heap.Wr16(a + 12, 0x6000);
        Heap.Wr16(a + 32, 5);
        Heap.SetAnimClear(a, 25232);
        return a;
    }

    /// <summary>
    /// 88-byte block. +84/+86 hold the anims for the player standing on it and leaving it, +58
    /// holds the state (0xFFFF at spawn), and a sub-record at +60 holds the box offset, width and
    /// height 16 at +16..+22. PlatformBox_B3EB turns these into corners: at (100,50) with offsets
    /// -40,12 and width 76, the box is 60..136 by 62..78. Header bit 0x4000 is set, and sub-record
    /// +4/+2 get 0xF000 and 1.
    /// </summary>
    ushort SpawnPlatform_B420(ushort ax, ushort si, ushort a54, ushort a56,
        short ox, short oy, short w, bool flip = false, ushort? anim = null)
    {
        ushort d = Heap.AllocBlock(88);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        if (flip) Heap.WrB(d + 46, 0xFF);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA);
        Heap.Wr16(d + 20, G2EC);
        Heap.Wr16(d + 6, 46112);
        Heap.Wr16(d + 84, a54);
        Heap.Wr16(d + 86, a56);
        Heap.SetAnimClear(d, anim ?? a56);
        Heap.Wr16(d + 58, 0xFFFF);
        ushort b = (ushort)(d + 60);
        Heap.Wr16(b + 16, (ushort)ox);
        Heap.Wr16(b + 18, (ushort)oy);
        Heap.Wr16(b + 20, (ushort)w);
        Heap.Wr16(b + 22, 16);
        PlatformBox_B3EB(b);
        Heap.Wr16(d + 0, (ushort)(Heap.Rd16(d + 0) | 0x4000));
        Heap.Wr16(b + 4, 0xF000);
        Heap.Wr16(b + 2, 1);
        return d;
    }

    /// <summary>
    /// Writes the corners to +6/+8 and +10/+12 of the sub-record, and the top edge plus 2 to +14.
    /// </summary>
    void PlatformBox_B3EB(ushort di)
    {
        ushort x = (ushort)(G2EA + Heap.Rd16(di + 16));
        ushort y = (ushort)(G2EC + Heap.Rd16(di + 18));
        Heap.Wr16(di + 6, x);
        Heap.Wr16(di + 8, y);
        Heap.Wr16(di + 14, (ushort)(y + 2));
        x += Heap.Rd16(di + 20);
        y += Heap.Rd16(di + 22);
        Heap.Wr16(di + 10, x);
        Heap.Wr16(di + 12, y);
    }

    /// <summary>
    /// Counts +58 down each update. When it goes negative, the block is freed and 0x41FF is set to
    /// 0xFFFF; a start of 2 ends on the third update.
    /// </summary>
    void DeathTimer_CC6F(Entity e)
    {
        e.SetW(58, (ushort)(e.W(58) - 1));
        if ((short)e.W(58) < 0)
        {
            Heap.Free(e.Off);
            WrCs(0x41FF, 0xFFFF);
        }
    }

    /// <summary>
    /// Off screen, it clears header bit 0x4000 when +58 is nonzero. On screen, it rebuilds the box
    /// and, only while player +62 is 0, tests the point (player X, Y + word24 + word28) against the
    /// corners at +66..+72; with SpawnPlayer's values that point is at Y+31. Entering flips +58
    /// from 0xFFFF to 0x7FFF and starts anim +84, and leaving does the reverse with +86. It always
    /// draws at the spawn point on the back queue.
    /// </summary>
    void UpdatePlatform_B420(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        bool inside;
        ushort p;
        if (!OnScreenWindow_9812(e))
        {
            if (e.W(58) != 0) Heap.Wr16(e.Off, (ushort)(Heap.Rd16(e.Off) & 0xBFFF));
        }
        else
        {
            EntityAdvanceAnim_72DD(e);
            EntityPathMove_7512(e);
            e.X = G2EA; e.Y = G2EC;
            PlatformBox_B3EB((ushort)(e.Off + 60));
            inside = false;
            if (PlayerOff != null) { p = PlayerOff.Value;
                if (Heap.Rd16(p + 62) == 0)
                {
                    short py = (short)(Heap.Rd16(p + 16) + Heap.Rd16(p + 24) + Heap.Rd16(p + 28));
                    short px = (short)Heap.Rd16(p + 14);
                    inside = py >= (short)e.W(68) && py <= (short)e.W(72)
                          && px >= (short)e.W(66) && px <= (short)e.W(70);
                }
            }
            else Unported.Add(46112);
            ushort anim = 0; bool switchAnim = false;
            if (inside) { if (e.W(58) == 0xFFFF) { e.SetW(58, 0x7FFF); anim = e.W(84); switchAnim = true; } }
            else { if (e.W(58) == 0x7FFF) { e.SetW(58, 0xFFFF); anim = e.W(86); switchAnim = true; } }
            if (switchAnim && anim != 0)
            {
                SetEntityAnim_7651(e, anim);
                EntityAdvanceAnim_72DD(e);
                // After an anim switch, the position is reset to the spawn point.
                e.X = e.W(18); e.Y = e.W(20);
            }
            G2EA = e.W(18); G2EC = e.W(20);
            QueueSpriteBack_9AB5(e);
        }
    }

    /// <summary>
    /// Animated body 16 pixels below the spawn point, with no hit id written.
    /// </summary>
    ushort SpawnType14_15_63_Body_BB28(ushort ax, ushort si, ushort bx)
    {
        ushort da = Heap.AllocBlock(Entity.Size);
        G2EC += 0x10;
        Heap.InitDefaults(da, ax, G2EA, G2EC);
        Heap.Wr16(da + 4, si);
        Heap.Wr16(da + 18, G2EA); Heap.Wr16(da + 20, G2EC);
        Heap.Wr16(da + 6, 48678);
        Heap.SetAnimClear(da, bx);
        return da;
    }

    /// <summary>
    /// Shooter for UpdateShooter_B5D5. +58 is the anim its shots start with. Byte +50 is the fire
    /// countdown; writing 10 as a word also clears +51. +32 allows five hits through Hit_915B.
    /// </summary>
    public ushort SpawnType4to6_BC19(ushort ax, ushort si)
    {
        ushort d = Heap.AllocBlock(60);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA); Heap.Wr16(d + 20, G2EC);
        Heap.Wr16(d + 6, 46549);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 0x6200);
        Heap.Wr16(d + 32, 5);
        Heap.Wr16(d + 58, 26456);
        Heap.SetAnimClear(d, 26430);
        Heap.SetField34(d, 31282);
        Heap.Wr16(d + 50, 10);
        return d;
    }

    /// <summary>
    /// Seven debris pieces around the current point. X gets two draws of 0..63, each minus 32,
    /// giving offsets -64..62. Speeds are as in SpawnShard_91F8, with anim 28635. The point is
    /// restored after each piece. Finally, the entity list at 31878 is spawned and marked as sign
    /// group 5.
    /// </summary>
    public void SpawnDebrisBurst_6F5E(bool cf0)
    {
        bool cf = cf0;
        for (int n = 0; n < 7; n++)
        {
        ushort sx = G2EA, sy = G2EC;
        G22C = 0x40;
        ushort t = Random_F56D_CF(cf);
        ushort d = (ushort)(G2EA + t);
        G2EA = (ushort)(d - 32);
        cf = d < 32;
        ushort ax = Random_F56D_CF(cf);
        G2EA = (ushort)(G2EA + ax - 32);
        ushort b = Heap.AllocBlock(62);
        Heap.InitDefaults(b, ax, G2EA, G2EC);
        Heap.Wr16(b + 6, 37446);
        G22C = 16;
        ushort r2 = Random_F56D_CF(false);
        Heap.Wr16(b + 58, (ushort)(r2 - 8));
        G22C = 12;
        ushort r1 = Random_F56D_CF(r2 < 8);
        Heap.Wr16(b + 60, (ushort)(r1 - 16));
        Heap.SetAnimClear(b, 28635);
        G2EC = sy; G2EA = sx;
            cf = false;
        }
        MarkSign(Entities.SpawnEntityList(zx, Heap, 31878), 5);
    }

    /// <summary>
    /// Spawned at G2EA/G2EC with the parent's flip. It uses handler 38222 and hit id 37311 with
    /// flags 0x7800, which include 0x2000, so player shots can hit it.
    /// </summary>
    public void SpawnProjectile_95D2(Entity parent, ushort bx, ushort dx)
    {
        ushort a = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(a, 0, G2EA, G2EC);
        Heap.Wr16(a + 6, 38222);
        Heap.Wr16(a + 10, 37311);
        Heap.Wr16(a + 8, 38432);
        Heap.Wr16(a + 12, 0x7800);
        Heap.WrB(a + 46, parent.Flip);
        Heap.SetAnimClear(a, bx);
        Heap.SetField34(a, dx);
    }

    public void SpawnChild_6F34()
    {
        ushort sx = G2EA, sy = G2EC;
        G2EA += 40; G2EC += 2;
        Heap.Spawn9608(sy, 23918, 30656, G2EA, G2EC);
        G2EC = sy; G2EA = sx;
    }

    /// <summary>
    /// 102-byte block: +2 is 3, PlayerOff is set, and handler 48973 goes to PlayerHandler. The box
    /// has offsets -12,-1 and size 24×32. The start anim is 20150 when [0x4229] is nonzero,
    /// otherwise PlayerLogic.AnimIdle. The listed fields are zeroed, and +80, +93 and +90 are set
    /// to 0xFF.
    /// </summary>
    public ushort SpawnPlayer(ushort startX, ushort startY)
    {
        G2EA = startX; G2EC = startY;
        ushort a = Heap.AllocBlock(102);
        Heap.InitDefaults(a, G2EC, G2EA, G2EC);
        Heap.Wr16(a + 2, 3);
        PlayerOff = a;
        Heap.Wr16(a + 6, 48973);
        Heap.Wr16(a + 22, 0xFFF4);
        Heap.Wr16(a + 26, 24);
        Heap.Wr16(a + 24, 0xFFFF);
        Heap.Wr16(a + 28, 32);
        Heap.SetAnimClear(a, RdCs(0x4229) != 0 ? (ushort)20150 : PlayerLogic.AnimIdle);
        Heap.WrB(a + 80, 0xFF);
        Heap.WrB(a + 93, 0xFF);
        foreach (int o in new[] { 58, 60, 62, 64, 66, 68, 70, 74, 76, 78 })
            Heap.Wr16(a + o, 0);
        foreach (int o in new[] { 46, 81, 82, 83, 84, 85, 86, 87, 88, 91, 92, 95, 96, 97, 98, 99, 100, 89, 94 })
            Heap.WrB(a + o, 0);
        Heap.WrB(a + 90, 0xFF);
        return a;
    }

    /// <summary>
    /// Compares G2EA, not e.X, with the player's X: at or right of it sets Flip to 0xFF, left of it
    /// clears Flip.
    /// </summary>
    public void FaceTowardsPlayer_96CE(Entity e)
    {
        ushort p; if (PlayerOff == null) { Unported.Add(38606); return; }
        else p = PlayerOff.Value;
        ushort px = Heap.Rd16(p + 14);
        bool right = (short)G2EA >= (short)px;
        e.Flip = right ? (byte)0xFF : (byte)0;
    }

    /// <summary>
    /// Routines reached from animation command 0xFFFB; addresses that are neither listed nor in
    /// ProjectileStubs do nothing.
    /// </summary>
    void CallRoutine_73D3(Entity e, ushort addr)
    {
        switch (addr)
        {
        case 28510: SpawnDebrisBurst_6F5E(false); break;
        case 38354: SpawnProjectile_95D2(e, 0, 0); break;
        case 38606: FaceTowardsPlayer_96CE(e); break;
        case 28468: SpawnChild_6F34(); break;
        default:
            if (ProjectileStubs.TryGetValue(addr, out var sp))
                SpawnProjectile_95D2(e, sp.Anim, sp.Path);
            break;
        }
    }
    /// <summary>
    /// Routine address → (anim, path) for projectiles spawned through SpawnProjectile_95D2.
    /// </summary>
    static readonly Dictionary<ushort, (ushort Anim, ushort Path)> ProjectileStubs = new()
    {
        [38284] = (26674, 31272),
        [38292] = (26588, 31258),
        [38300] = (25928, 31152),
        [38308] = (25798, 31104),
        [38316] = (25000, 31064),
        [38324] = (24778, 31016),
        [38332] = (24778, 31010),
        [38340] = (24824, 30992),
        [38348] = (24090, 30982),
    };
    /// <summary>
    /// SpriteSizes cache keyed by level number. It is static and never cleared.
    /// </summary>
    static readonly Dictionary<int, List<(int, int)>> _spriteSizes = new();

    /// <summary>
    /// Walker. While byte +48 is set, it follows its path and counts +58 down. On zero, +58 reloads
    /// from +60 and the walker turns: toward the player when byte +49 is set, otherwise by
    /// flipping, switching to anim +68 if byte +50 is set. It then steps +64 pixels in its facing
    /// direction. Next, the ground check runs if +62 is set, otherwise the wall check. A wall check
    /// returning 0 sets +62 and reruns the body with a forced turn, so the body runs at most twice
    /// per update.
    /// </summary>
    void Update86_AAA9(Entity e)
    {
        ushort de = e.Off;
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9818(e, 140, 80)) return;

        bool walking = e.B(48) != 0;
        bool forced = false;
        if (walking) EntityPathMove_7512(e);
        for (; ; )
        {
            if (walking)
            {
                bool turn = forced;
                if (!turn)
                {
                    e.SetW(58, (ushort)(e.W(58) - 1));
                    turn = e.W(58) == 0;
                }
                if (turn)
                {
                    e.SetW(58, e.W(60));
                    if (e.B(49) != 0) FaceTowardsPlayer_96CE(e);
                    else
                    {
                        if (e.B(50) != 0) SetEntityAnim_7651(e, e.W(68));
                        e.Flip = (byte)(e.Flip ^ 0xFF);
                    }
                }
                short step = (short)e.W(64);
                if (e.Flip != 0) step = (short)-step;
                G2EA = (ushort)(G2EA + step);
            }
            EntityAdvanceAnim_72DD(e);
            // A non-negative +66 is a frame number whose box is copied into words +22..+28; 0xFFFF
            // disables this.
            if ((short)e.W(66) >= 0) SpriteBox_9BD3(e, e.W(66));
            if (e.W(62) != 0)
            {
                // G41C5=0, G41C7=6 and the 0x8000 flag in 0x41D3 are inputs for Ground8BF8. A
                // nonzero result clears +62.
                G41C5 = 0; G41C7 = 6;
                WrCs(0x41D3, 0x8000);
                if (Ground8BF8 == null) Unported.Add(35832);
                else if (Ground8BF8(de) != 0) e.SetW(62, 0);
                break;
            }
            WrCs(0x41D3, 0x8000);
            if (TileWall8A70 == null) { Unported.Add(35440); break; }
            if (TileWall8A70(de) != 0) break;
            e.SetW(62, 0xFFFF);
            walking = forced = true;
        }
        e.X = G2EA; e.Y = G2EC;
        if ((short)e.W(66) >= 0) SpriteBox_9BD3(e, e.Frame28);
        QueueSpriteBack_9AB5(e);
    }

    void QueueSpriteBack_9AB5(Entity e)
    {
        ushort raw = e.Frame28;
        if (e.Flip != 0) raw ^= 0x8000;
        SpriteQueueBack.Add(new(raw, Pal720[raw & 0x7FF], G2EA, (ushort)(G2EC + 1), CurEnt));
    }

    public void SetAnim7651(ushort off, ushort bx) => SetEntityAnim_7651(new(Heap, off), bx);

    /// <summary>
    /// Writes bx into words +36 and +38 and clears words +40..+44 and bytes +47..+50. Bytes
    /// +48..+50 are flags that several updaters test, so starting an anim also resets them.
    /// </summary>
    void SetEntityAnim_7651(Entity e, ushort bx)
    {
        e.SetW(40, 0);
        e.SetW(42, 0);
        e.SetW(44, 0);
        e.SetB(47, 0);
        e.SetB(48, 0);
        e.SetB(49, 0);
        e.SetB(50, 0);
        e.SetW(36, bx);
        e.SetW(38, bx);
    }

    /// <summary>
    /// Loaded from fram.dat on first use. BuildFramBoxes_9C4E reloads it, which discards earlier
    /// box writes.
    /// </summary>
    static byte[] Fram => _fram ??= LoadFram();

    static string OriginalDir() => GameFiles.Dir;

    static byte[] LoadFram() => File.ReadAllBytes(Path.Combine(OriginalDir(), "fram.dat"));

    /// <summary>
    /// Widths and heights of every sprite in the common files followed by the level's files, with
    /// the level taken from the word at 0x760. Each file has a count at bytes 2..3 and 6-byte
    /// records from byte 6, of which the first two words are taken.
    /// </summary>
    List<(int, int)> SpriteSizes()
    {
        int level = RdCs(0x760);
        if (_spriteSizes.TryGetValue(level, out var cached)) return cached;
        var sizes = new List<(int, int)>();
        foreach (string name in SpriteBank.Files.Concat(SpriteBank.LevelFileNames(zx, level)))
        {
            byte[] f = File.ReadAllBytes(Path.Combine(OriginalDir(), name));
            int count = f[2] | f[3] << 8;
            for (int k = 0; k < count; k++)
                sizes.Add((f[6 + 6 * k] | f[7 + 6 * k] << 8, f[8 + 6 * k] | f[9 + 6 * k] << 8));
        }
        return _spriteSizes[level] = sizes;
    }

    /// <summary>
    /// Builds placeholder boxes for frames 0..229, then for the level's range. That range is a pair
    /// of words at 0xA04E + 4×[0x41D9]; equal words mean there is no level range.
    /// </summary>
    public void BuildFramBoxes_9C4E()
    {
        _fram = LoadFram();
        BuildFramBoxRange_9C88(0, 230);
        ushort range = (ushort)(0xA04E + 4 * RdCs(0x41D9));
        short first = (short)Rd16(zx, range + CsToFileOff);
        short last = (short)Rd16(zx, range + 2 + CsToFileOff);
        if (first != last) BuildFramBoxRange_9C88(first, last);
    }

    /// <summary>
    /// Each frame has a 4-byte entry: a pointer to its sprite list and a pointer to its box. Only
    /// boxes whose four words are all 256 are computed, so each is filled once per load. The sprite
    /// list holds 6-byte records (sprite, x, y) ended by a negative sprite number. Sizes come from
    /// SpriteSizes at index sprite+342, with missing sizes counted as 0. The do-while runs once
    /// even when start is not below end.
    /// </summary>
    void BuildFramBoxRange_9C88(short start, short end)
    {
        byte[] fram = Fram;
        var sizes = SpriteSizes();
        short idx = start;
        do
        {
            int entry = idx * 4;
            int box = FramRd(fram, entry + 2);
            if (box != 0 && box + 7 < fram.Length && FramRd(fram, box) == 256 && FramRd(fram, box + 2) == 256
                && FramRd(fram, box + 4) == 256 && FramRd(fram, box + 6) == 256)
            {
                short minX = 1024, minY = 1024, maxX = -1024, maxY = -1024;
                int p = FramRd(fram, entry);
                int guard = 0;
                for (; ; )
                {
                    short sprite = (short)FramRd(fram, p);
                    if (sprite < 0 || ++guard > 4096) break;
                    int sizeIdx = sprite + 342;
                    int w, h;
                    if (sizeIdx >= sizes.Count) { w = 0; h = 0; }
                    else (w, h) = sizes[sizeIdx];
                    short x = (short)FramRd(fram, p + 2);
                    if (x < minX) minX = x;
                    short y = (short)FramRd(fram, p + 4);
                    if (y < minY) minY = y;
                    short edge = (short)(w + x);
                    if (edge > maxX) maxX = edge;
                    edge = (short)(h + y);
                    if (edge > maxY) maxY = edge;
                    p += 6;
                }
                // The bounds shrink by 2 on each side, clamped at zero size. Sprites spanning x
                // -8..24 give a left of -6 and a width of 28.
                minX += 2;
                short width = (short)(maxX - minX - 2);
                if (width < 0) width = 0;
                minY += 2;
                short height = (short)(maxY - minY - 2);
                if (height < 0) height = 0;
                fram[box] = (byte)minX;
                fram[box + 1] = (byte)(minX >> 8);
                fram[box + 2] = (byte)minY;
                fram[box + 3] = (byte)(minY >> 8);
                fram[box + 4] = (byte)width;
                fram[box + 5] = (byte)(width >> 8);
                fram[box + 6] = (byte)height;
                fram[box + 7] = (byte)(height >> 8);
            }
            idx++;
        } while (idx < end);
    }

    /// <summary>
    /// Copies the frame's box (frame number = low 13 bits of ax) into words +22..+28 as x, y,
    /// width, height. With bit 15 set, x is mirrored to -(x+width), so -6 with width 28 gives -22.
    /// A missing box or one still at 256 zeroes the words and returns false; otherwise it returns
    /// true for any offset but 0xFFFF.
    /// </summary>
    bool SpriteBox_9BD3(Entity e, ushort ax)
    {
        byte[] fram = Fram;
        int p = (ax & 0x1FFF) * 4;
        int box = FramRd(fram, p + 2);
        if (box != 0)
        {
            p = box;
            int left = FramRd(fram, p);
            p += 2;
            if (left != 256)
            {
                e.SetW(22, (ushort)left);
                e.SetW(24, (ushort)FramRd(fram, p));
                p += 2;
                e.SetW(26, (ushort)FramRd(fram, p));
                p += 2;
                e.SetW(28, (ushort)FramRd(fram, p));
                if ((ax & 0x8000) != 0) e.SetW(22, (ushort)(0 - (e.W(22) + e.W(26))));
                return e.Off != 0xFFFF;
            }
        }
        e.SetW(22, 0);
        e.SetW(24, 0);
        e.SetW(26, 0);
        e.SetW(28, 0);
        return false;
    }

    /// <summary>
    /// Reads past the end return 0, which callers treat as no pointer.
    /// </summary>
    static int FramRd(byte[] b, int o) => o + 1 < b.Length ? b[o] | b[o + 1] << 8 : 0;

    /// <summary>
    /// Handles animation command 0xFFF8. bx is the address after the command, and the return value
    /// is where the animation continues. An unlisted address returns 0, which ends the
    /// EntityAdvanceAnim_72DD call without saving the pointer.
    /// </summary>
    ushort InlineCode_73F3(Entity e, ushort bx)
    {
        switch (bx)
        {
        case 19812:
        case 19950:
            LastDi = Heap.Spawn9608(29683, 22828, 30840, G2EA, G2EC);
            Heap.Wr16(LastDi + 14, (ushort)(Heap.Rd16(LastDi + 14) - 4));
            return bx == 19812 ? (ushort)19832 : (ushort)19970;
        // Returns 20364 at once when byte +90 is set. Otherwise it clears +62, +90, +81, +98 and
        // +89, sets byte +83 to 1, and returns 20062.
        case 20334:
            if (e.B(90) != 0) return 20364;
            e.SetW(62, 0);
            e.SetB(90, 0);
            e.SetB(81, 0);
            e.SetW(83, 1);
            e.SetB(98, 0);
            e.SetB(83, 1);
            e.SetB(89, 0);
            return 20062;
        case 25572:
            LastDi = Heap.AllocBlock(Entity.Size);
            Heap.InitDefaults(LastDi, 29683, G2EA, G2EC);
            Heap.Wr16(LastDi + 16, (ushort)(Heap.Rd16(LastDi + 16) + 14));
            Heap.Wr16(LastDi + 6, 38156);
            Heap.SetField34(LastDi, 30656);
            Heap.SetAnimClear(LastDi, 23918);
            return 25611;
        // 25699 and 25775 turn a platform's header bit 0x4000 and state word +58 off and on,
        // pointing LastDi at its sub-record at +60.
        case 25699:
            e.SetW(58, 0);
            LastDi = (ushort)(e.Off + 60);
            e.SetW(0, (ushort)(e.W(0) & 0xBFFF));
            return 25717;
        case 25775:
            LastDi = (ushort)(e.Off + 60);
            e.SetW(0, (ushort)(e.W(0) | 0x4000));
            e.SetW(58, 0xFFFF);
            return 25794;
        }
        return 0;
    }

    static ushort Rd16(byte[] b, int o) => (ushort)(b[o] | b[o + 1] << 8);

    static void Wr16(byte[] b, int o, ushort v)
    {
        b[o] = (byte)v;
        b[o + 1] = (byte)(v >> 8);
    }

    /// <summary>
    /// While the delay word is positive, it only subtracts Step4203 and returns. Otherwise it reads
    /// words from Anim24. A value below 0xFFEC adds a delay and is followed by a frame number; the
    /// frame and new pointer are stored, the box is refreshed for non-player entities, and the
    /// delay test runs again. From a zero delay, delay 6 at step 3 keeps a frame for two calls.
    /// Values 0xFFEC..0xFFFF are commands, numbered by their complement.
    /// </summary>
    public void EntityAdvanceAnim_72DD(Entity e)
    {
        G24A = e.Frame28;
        for (; ; )
        {
            if (e.W2A != 0)
            {
                ushort left = (ushort)(e.W2A - Step4203);
                if ((short)left >= 0) { e.W2A = left; return; }
            }
            ushort ip = e.Anim24;
            if (ip == 0) return;
            bool restart = false;
            for (int guard = 0; guard < 4096 && !restart; guard++)
            {
                ushort a = Rd16(ip); ip += 2;
                if (a < 0xFFEC)
                {
                    e.W2A = (ushort)(e.W2A + a);
                    a = Rd16(ip); ip += 2;
                    e.Frame28 = a;
                    e.Anim24 = ip;
                    if (PlayerOff != e.Off)
                    {
                        if (e.Flip != 0) a |= 0x8000;
                        e.W1E = SpriteBox_9BD3(e, a) ? (ushort)0xFFFF : (ushort)0;
                    }
                    restart = true;
                    continue;
                }
                switch (a ^ 0xFFFF)
                {
                // 0xFFFF ends the animation with Anim24 set to 0. 0xFFFE loops to Anim26. 0xFFFD,
                // 0xFFFC and 0xFFF1 set, clear or toggle the entity byte named by the next word.
                case 0:
                    e.Anim24 = 0;
                    return;
                case 1:
                    ip = e.Anim26;
                    break;
                case 2:
                    a = Rd16(ip); ip += 2;
                    WrB(e, a, 0xFF);
                    break;
                case 3:
                    a = Rd16(ip); ip += 2;
                    WrB(e, a, 0);
                    break;
                case 14:
                    a = Rd16(ip); ip += 2;
                    WrB(e, a, (byte)(RdB(e, a) ^ 0xFF));
                    break;
                // 0xFFFB calls a routine through CallRoutine_73D3, with G2EA/G2EC saved around the
                // call.
                case 4:
                {
                    ushort routine = Rd16(ip); ip += 2;
                    ushort sx = G2EA, sy = G2EC;
                    CallRoutine_73D3(e, routine);
                    G2EC = sy; G2EA = sx;
                    break;
                }
                // 0xFFFA jumps and makes the target the loop point. 0xFFF9 only jumps. 0xFFF8
                // hands over to InlineCode_73F3. 0xFFF7 plays a sound. 0xFFF6 moves by a
                // flip-mirrored dx and a dy.
                case 5:
                    ip = Rd16(ip);
                    e.Anim26 = ip;
                    break;
                case 6:
                    ip = Rd16(ip);
                    break;
                case 7:
                    ip = InlineCode_73F3(e, ip);
                    if (ip == 0) return;
                    break;
                case 8:
                    SoundBank.Play(Rd16(ip));
                    ip += 2;
                    break;
                case 9:
                    a = Rd16(ip); ip += 2;
                    G2EA = (ushort)(e.Flip != 0 ? G2EA - a : G2EA + a);
                    a = Rd16(ip); ip += 2;
                    G2EC += a;
                    break;
                // 0xFFF5 loads the counter W2C. 0xFFF4 loads it with a random value from low to
                // high inclusive; high 9 and low 5 set G22C to 5 and give 5..9. 0xFFF3 jumps back
                // while the decremented counter is nonzero.
                case 10:
                    e.W2C = Rd16(ip); ip += 2;
                    break;
                case 11:
                {
                    ushort high = Rd16(ip); ip += 2;
                    ushort low = Rd16(ip);
                    bool cf = high < low;
                    G22C = (ushort)(high - low + 1);
                    a = (ushort)(Random_F56D_CF(cf) + low);
                    ip += 2;
                    e.W2C = a;
                    break;
                }
                case 12:
                {
                    ushort count = e.W2C;
                    if (count != 0)
                    {
                        count--;
                        e.W2C = count;
                        if (count != 0) { ip = Rd16(ip); break; }
                    }
                    ip += 2;
                    break;
                }
                // 0xFFF2 sets the position. 0xFFF0/0xFFEF write an entity word. 0xFFEE starts a
                // new path with cleared counters. 0xFFED sets the delay and saves the pointer. The
                // remaining code, 0xFFEC, writes a word to the image through WrCs16.
                case 13:
                    G2EA = Rd16(ip); ip += 2;
                    G2EC = Rd16(ip); ip += 2;
                    break;
                case 15:
                case 16:
                    a = Rd16(ip); ip += 2;
                    WrW(e, a, Rd16(ip)); ip += 2;
                    break;
                case 17:
                    e.Field34 = Rd16(ip); ip += 2;
                    e.Counter38 = 0;
                    e.W36 = 0;
                    break;
                case 18:
                    e.W2A = Rd16(ip); ip += 2;
                    e.Anim24 = ip;
                    restart = true;
                    break;
                default:
                    a = Rd16(ip); ip += 2;
                    WrCs16(a, Rd16(ip)); ip += 2;
                    break;
                }
            }
            // Commands alone do not save the pointer; without a frame or 0xFFED the call ends
            // here.
            if (!restart) return;
        }
    }

    /// <summary>
    /// Moves by its path plus +58 each update. During the cooldown in +62 (10 after a bounce), it
    /// takes a second path step and skips hit tests. Otherwise it tests after the first step and,
    /// on a miss, again after a second step. A negative result frees the shot and decrements
    /// 0x41EF; a positive one bounces it. Off screen it also decrements 0x41EF. On screen, a trail
    /// sprite spawns when the low two bits of 0x41E7 are zero.
    /// </summary>
    void PlayerShot_8FBE(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        EntityPathMove_7512(e);
        G2EA += e.W(58);
        e.X = G2EA; e.Y = G2EC;
        if (e.W(62) != 0)
        {
            e.SetW(62, (ushort)(e.W(62) - 1));
            EntityPathMove_7512(e);
            e.X = G2EA; e.Y = G2EC;
        }
        else
        {
            short hit = ShotHitScan_90EE(e);
            if (hit == 0)
            {
                G2EA = e.X; G2EC = e.Y;
                EntityPathMove_7512(e);
                e.X = G2EA; e.Y = G2EC;
                hit = ShotHitScan_90EE(e);
            }
            if (hit != 0)
            {
                if (hit < 0)
                {
                    EntityFree_213F(e);
                    WrCs(0x41EF, (ushort)(RdCs(0x41EF) - 1));
                    return;
                }
                // The bounce index is a random 0..1 plus the direction in +60, with 2 added when
                // flipped, masked to 63. Bit 3 of the table byte sets the new flip, and twice the
                // byte becomes the new +60 and the index of the path word.
                ushort dir = e.W(60);
                if (e.Flip != 0) dir |= 2;
                G22C = 2;
                ushort r = Random_F56D_CF(false);
                ushort idx = (ushort)((r + dir) & 63);
                ushort bounce = zx[0x7BE0 + idx + CsToFileOff];
                e.Flip = (bounce & 8) != 0 ? (byte)0xFF : (byte)0;
                idx = (ushort)(bounce + bounce);
                e.SetW(60, idx);
                e.Field34 = Rd16(0x7BC0 + idx);
                e.SetW(56, 0);
                e.SetW(54, 0);
                e.SetW(58, 0);
                e.SetW(62, 10);
                SoundBank.Play(10);
            }
        }
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e))
            WrCs(0x41EF, (ushort)(RdCs(0x41EF) - 1));
        else
        {
            if ((RdCs(0x41E7) & 3) == 0)
            {
                ushort trail = Heap.AllocBlock(Entity.Size);
                Heap.InitDefaults(trail, 0, G2EA, G2EC);
                Heap.Wr16(trail + 6, 38156);
                Heap.SetField34(trail, 30656);
                Heap.SetAnimClear(trail, 23918);
            }
            EntityAdvanceAnim_72DD(e);
            G2EA = e.X; G2EC = e.Y;
            QueueSpriteFlip_9A70(e);
        }
    }

    /// <summary>
    /// Builds the shot box G2EA..G41C5 by G2EC..G41C7 from the shot's +22..+28. It walks used
    /// blocks in heap order and returns the hit result of the first one with 0x2000 in +12, a
    /// nonzero +30 and an overlapping box, or 0 if there is none. G2EA/G2EC are left shifted by the
    /// box offset, which is why callers reload them.
    /// </summary>
    short ShotHitScan_90EE(Entity e)
    {
        ushort self = e.Off;
        G2EA += Heap.Rd16(self + 22);
        G2EC += Heap.Rd16(self + 24);
        G41C5 = (ushort)(G2EA + Heap.Rd16(self + 26));
        G41C7 = (ushort)(G2EC + Heap.Rd16(self + 28));
        ushort off = 0;
        ushort left = Heap.NUsed;
        if (left == 0) return 0;
        for (int guard = 0; guard < 100000; guard++)
        {
            ushort hdr = Heap.Rd16(off);
            if ((short)hdr >= 0) { off = (ushort)(off + (hdr & 0x7FF)); continue; }
            if ((Heap.Rd16(off + 12) & 0x2000) != 0 && Heap.Rd16(off + 30) != 0 && ShotOverlap_97CF(off) == 0)
                return CallHitHandler(off);
            if (--left == 0) return 0;
            off = (ushort)(off + (hdr & 0x7FF));
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 on overlap and -1 otherwise. The block's box runs from X+w22 for w26 and from
    /// Y+w24 for w28, compared signed. A block left edge equal to G41C5 fails, while a right edge
    /// equal to G2EA passes.
    /// </summary>
    short ShotOverlap_97CF(ushort di)
    {
        short v = (short)(Heap.Rd16(di + 14) + Heap.Rd16(di + 22));
        if (v >= (short)G41C5) return -1;
        v = (short)(v + Heap.Rd16(di + 26));
        if (v < (short)G2EA) return -1;
        v = (short)(Heap.Rd16(di + 16) + Heap.Rd16(di + 24));
        if (v >= (short)G41C7) return -1;
        v = (short)(v + Heap.Rd16(di + 28));
        if (v < (short)G2EC) return -1;
        return 0;
    }

    /// <summary>
    /// Result convention: negative consumes the shot, positive bounces it, and 0 means no hit. Id
    /// 8805 always consumes. Id 42509 restarts anim 23204 and consumes. Unknown ids go to Unported
    /// and count as no hit.
    /// </summary>
    short CallHitHandler(ushort di)
    {
        ushort h = Heap.Rd16(di + 10);
        if (h == 8805) return -1;
        if (h == 43906) return Hit_Type86_AB82(di);
        if (h == 43018) return Hit_A80A(di);
        if (h == 42509) { Heap.SetAnimClear(di, 23204); return -1; }
        if (h == 37211) return Hit_915B(di);
        if (h == 37311) return Hit_91BF(di);
        if (TryHitLevels(h, di, out short ax)) return ax;
        Unported.Add(h);
        return 0;
    }

    /// <summary>
    /// Bit 15 of +12 kills at once. Otherwise +32 is decremented and the target dies at 0, so a
    /// value of 2 survives one hit. A survivor plays sound 25 and spawns an effect. A kill adds 100
    /// at 0x41DD, throws five shards, frees the block and its table entry, plays sound 42 and
    /// spawns an effect with the value from Pickup96EC. Always returns -1.
    /// </summary>
    short Hit_915B(ushort di)
    {
        ushort sc = 1;
        bool dead = (Heap.Rd16(di + 12) & 0x8000) != 0;
        if (!dead)
        {
            ushort hp = (ushort)(Heap.Rd16(di + 32) - 1);
            Heap.Wr16(di + 32, hp);
            dead = hp == 0;
        }
        if (!dead)
        {
            SoundBank.Play(25);
            Heap.Spawn9608(25, 23874, 0, G2EA, G2EC);
            return -1;
        }
        WrCs16(0x41DD, (ushort)(RdCs(0x41DD) + 100));
        for (int n = 0; n < 5; n++) SpawnShard_91F8(di, sc, 23848);
        G2EA = Heap.Rd16(di + 14); G2EC = Heap.Rd16(di + 16);
        FreeSlot_98E1(di);
        SoundBank.Play(42);
        sc = Pickup96EC();
        Heap.Spawn9608(sc, 23874, 0, G2EA, G2EC);
        return -1;
    }

    /// <summary>
    /// 62-byte debris at the source block's position, with speeds -8..7 horizontally and -16..-5
    /// vertically, and anim bx.
    /// </summary>
    void SpawnShard_91F8(ushort src, ushort ax, ushort bx)
    {
        ushort s = Heap.AllocBlock(62);
        Heap.InitDefaults(s, ax, G2EA, G2EC);
        Heap.Wr16(s + 6, 37446);
        Heap.Wr16(s + 14, Heap.Rd16(src + 14));
        Heap.Wr16(s + 16, Heap.Rd16(src + 16));
        G22C = 16;
        ushort r2 = Random_F56D_CF(false);
        Heap.Wr16(s + 58, (ushort)(r2 - 8));
        G22C = 12;
        ushort r1 = Random_F56D_CF(r2 < 8);
        Heap.Wr16(s + 60, (ushort)(r1 - 16));
        Heap.SetAnimClear(s, bx);
    }

    /// <summary>
    /// Zeroes bytes +2/+3 of the linked table entry (a link of 0 counts as none) and frees the
    /// block, leaving SignEnts unchanged.
    /// </summary>
    void FreeSlot_98E1(ushort di)
    {
        ushort src = Heap.Rd16(di + 4);
        if (src != 0 && Seg714 != null)
        {
            Seg714[(ushort)(src + 2)] = 0;
            Seg714[(ushort)(src + 3)] = 0;
        }
        Heap.Free(di);
    }

    /// <summary>
    /// The accumulator at 0x4201 gains a random 0..2 plus a table word picked by [0x41FB]. Below
    /// 30, the sum is stored and returned. Otherwise a pickup entity spawns, sound 30 plays, the
    /// accumulator resets, and 0 is returned. For example, an accumulator of 20 with a table word
    /// of 5 and a draw of 1 stores 26.
    /// </summary>
    ushort Pickup96EC()
    {
        ushort n = RdCs(0x41FB);
        uint sum = (uint)(n * 2);
        ushort v = (ushort)sum;
        G22C = 3;
        ushort r = Random_F56D_CF(sum > 65535);
        r = (ushort)(r + RdCs(0x4201) + this.Rd16(0x9747 + v));
        if (r < 30) { WrCs16(0x4201, r); return r; }
        ushort e = Heap.AllocBlock(Entity.Size);
        Heap.InitDefaults(e, r, G2EA, G2EC);
        Heap.Wr16(e + 6, 38156);
        Heap.Wr16(e + 8, 0x93AB);
        Heap.Wr16(e + 12, 0x4000);
        Heap.SetAnimClear(e, 23478);
        Heap.SetField34(e, 31326);
        SoundBank.Play(30);
        WrCs16(0x4201, 0);
        return 0;
    }

    /// <summary>
    /// Same damage rule as Hit_915B, but a kill adds no score and no pickup, and the sound and
    /// effect play on every hit.
    /// </summary>
    short Hit_91BF(ushort di)
    {
        bool dead = (Heap.Rd16(di + 12) & 0x8000) != 0;
        if (!dead)
        {
            ushort hp = (ushort)(Heap.Rd16(di + 32) - 1);
            Heap.Wr16(di + 32, hp);
            dead = hp == 0;
        }
        if (dead)
        {
            for (int n = 0; n < 5; n++) SpawnShard_91F8(di, 1, 23848);
            G2EA = Heap.Rd16(di + 14); G2EC = Heap.Rd16(di + 16);
            FreeSlot_98E1(di);
        }
        SoundBank.Play(25);
        Heap.Spawn9608(25, 23874, 0, G2EA, G2EC);
        return -1;
    }

    /// <summary>
    /// While W20 is not 1, it is decremented; if byte +48 is also clear, the block restarts anim
    /// 24258 and bounces the shot. Otherwise it switches to anim 24202, plays sound 6, fires a
    /// projectile from its own position with its flip, sets W20 to 1, and moves to hit id 37211, so
    /// later hits go through Hit_915B.
    /// </summary>
    short Hit_Type86_AB82(ushort di)
    {
        Entity e = new(Heap, di);
        if (e.W20 != 1)
        {
            e.W20 = (ushort)(e.W20 - 1);
            if (e.B(48) == 0)
            {
                Heap.SetAnimClear(di, 24258);
                return 1;
            }
        }
        Heap.SetAnimClear(di, 24202);
        SoundBank.Play(6);
        ushort sx = G2EA, sy = G2EC;
        ushort shot = Heap.Spawn9608(6, 24142, 30956, e.X, e.Y);
        Heap.Wr16(shot + 6, 38222);
        G2EC = sy; G2EA = sx;
        Heap.WrB(shot + 46, e.Flip);
        e.Handler0A = 37211;
        e.Handler08 = 38432;
        e.W20 = 1;
        return -1;
    }

    /// <summary>
    /// The byte-swapped high word plus 0x593F and cf, plus the low word after it gains 0x4621 and
    /// the carry, becomes the new high word. The output adds the image words at 0x176 and 0x178.
    /// When G22C is nonzero, the output is scaled to 0..G22C-1 by multiplying and keeping the high
    /// 16 bits, so 30 gives 0..29.
    /// </summary>
    public ushort Random_F56D_CF(bool cf)
    {
        ushort ax = (ushort)(G22E << 8 | G22E >> 8);
        uint sum = (uint)(ax + 0x593F + (cf ? 1 : 0));
        bool carry = sum > 0xFFFF;
        ax = (ushort)sum;
        sum = (uint)(G230 + 0x4621 + (carry ? 1 : 0));
        G230 = (ushort)sum;
        ax += G230;
        G22E = ax;
        ushort r = (ushort)(ax + Rd16(0x176) + Rd16(0x178));
        if (G22C != 0) r = (ushort)(r * G22C >>> 16);
        return r;
    }

    /// <summary>
    /// Addresses mirrored by fields (scratch registers, random state, camera, heap counters) are
    /// served from those fields; all others are shifted image reads. WrCs16 uses the same address
    /// list.
    /// </summary>
    public ushort RdCs(ushort w)
    {
        switch (w)
        {
        case 0x2EA: return G2EA;
        case 0x2EC: return G2EC;
        case 0x24A: return G24A;
        case 0x22C: return G22C;
        case 0x22E: return G22E;
        case 0x230: return G230;
        case 0x4203: return Step4203;
        case 0x41C5: return G41C5;
        case 0x41C7: return G41C7;
        case 0x744: return Cam744;
        case 0x746: return Cam746;
        case 0x758: return Heap.NUsed;
        case 0x75A: return Heap.EndOff;
        }
        return Rd16(w);
    }

    public void WrCs(ushort w, ushort v) => WrCs16(w, v);

    public List<Entity> SpawnList(ushort ptrAddr) => Entities.SpawnEntityList(zx, Heap, ptrAddr);

    /// <summary>
    /// Byte access skips the field list, so it always reads the image.
    /// </summary>
    public byte RdCsB(ushort w) => zx[w + CsToFileOff];

    public void WrCsB(ushort w, byte v) => zx[w + CsToFileOff] = v;

    void WrCs16(ushort w, ushort v)
    {
        switch (w)
        {
        case 0x2EA: G2EA = v; break;
        case 0x2EC: G2EC = v; break;
        case 0x24A: G24A = v; break;
        case 0x22C: G22C = v; break;
        case 0x22E: G22E = v; break;
        case 0x230: G230 = v; break;
        case 0x4203: Step4203 = v; break;
        case 0x41C5: G41C5 = v; break;
        case 0x41C7: G41C7 = v; break;
        case 0x744: Cam744 = v; break;
        case 0x746: Cam746 = v; break;
        case 0x758: Heap.NUsed = v; break;
        case 0x75A: Heap.EndOff = v; break;
        default:
            int o = w + CsToFileOff;
            zx[o] = (byte)v;
            zx[o + 1] = (byte)(v >> 8);
            break;
        }
    }

    /// <summary>
    /// Entity offsets from command words are masked to 16 bits.
    /// </summary>
    static byte RdB(Entity e, int o) => e.B(o & 0xFFFF);

    static void WrB(Entity e, int o, byte v) => e.SetB(o & 0xFFFF, v);

    /// <summary>
    /// Little-endian, written through WrB.
    /// </summary>
    static void WrW(Entity e, int o, ushort v)
    {
        WrB(e, o, (byte)v);
        WrB(e, o + 1, (byte)(v >> 8));
    }
}
