/*
 * Spawns and updates the level-specific entity kinds that SpawnObjectEntry and CallHandlerSwitch
 * do not handle themselves. SpawnObjectEntry falls through to SpawnObjectEntryLevels with the
 * spawn point already in G2EA/G2EC. Each spawner allocates a heap block, links it to its table
 * entry and stores handler ids. DispatchAll_2172 later routes those ids through CallHandlerLevels,
 * and ShotHitScan_90EE routes hit ids through TryHitLevels. The update methods are reached either
 * from CallHandlerLevels or directly from CallHandlerSwitch. They share EntityUpdater's scratch
 * registers G2EA/G2EC/G41C5/G41C7, so each one loads them from its entity first and writes X/Y
 * back where it moves.
 */
namespace CoolSpotPort;

public sealed partial class EntityUpdater
{
    /// <summary>
    /// Returns true for every type it recognises, whether or not anything spawned, so
    /// SpawnObjectEntry only adds unrecognised types to UnportedTypes. Most types come in groups of
    /// three consecutive even values gated by Allowed, and single types spawn unconditionally.
    /// There is no px/py parameter: the spawn point is whatever SpawnObjectEntry left in G2EA and
    /// G2EC.
    /// </summary>
    bool SpawnObjectEntryLevels(byte[] table, int entry, int type)
    {
        // Types are even, so type works as a byte offset into a table of words at 0xA1C8. The word
        // read there becomes the ax that NewEnt passes on to InitDefaults. Types 306 and above get
        // 0.
        ushort ax = type < 306 ? RdCs((ushort)(0xA1C8 + type)) : (ushort)0;
        ushort si = (ushort)entry;
        switch (type)
        {
        // Pattern for the gated groups: the base type spawns at any difficulty, base+2 needs
        // Difficulty41D7 of at least 1 and base+4 needs at least 2 (see Allowed). A refused spawn
        // still returns true.
        case 204: case 206: case 208:
            if (Allowed(204)) SpawnB187(ax, si); return true;
        case 168:
            SpawnB0DF(ax, si); return true;
        case 256: case 258: case 260:
            if (Allowed(256)) SpawnB117(ax, si); return true;
        case 2:
            // This call passes an explicit anim, so SpawnPlatform_B420 starts the platform on
            // 25546 instead of its a56 argument.
            SpawnPlatform_B420(ax, si, 25613, 0, -24, 3, 50, false, 25546); return true;
        // Walker arguments, in order: the turn period stored at +60, the first turn countdown at
        // +58, the step per update at +64, and the anim at +68 (read by Update86_AAA9).
        case 102: case 104: case 106: if (Allowed(102)) SpawnWalkerAAA9(ax, si, 50, 25, 2, 25874); return true;
        case 140: case 142: case 144: if (Allowed(140)) SpawnWalkerAAA9(ax, si, 30, 15, 2, 25874); return true;
        case 134: case 136: case 138: if (Allowed(134)) SpawnWalkerAAA9(ax, si, 16, 8, 0, 26010); return true;
        case 96: case 98: case 100: if (Allowed(96)) SpawnWalkerAAA9(ax, si, 40, 20, 3, 25962); return true;
        case 248: case 250: case 252: if (Allowed(248)) SpawnWalkerAAA9(ax, si, 20, 10, 3, 25962); return true;
        case 170: case 172: case 174: if (Allowed(170)) SpawnWalkerAAA9(ax, si, 40, 40, 2, 24468); return true;
        case 262: case 264: case 266: if (Allowed(262)) SpawnWalkerAAA9(ax, si, 30, 30, 2, 24430); return true;
        case 224: case 226: case 228: if (Allowed(224)) SpawnB24B(ax, si); return true;
        case 176:
            // flip=true makes SpawnPlatform_B420 write 0xFF into byte +46 before it builds the
            // platform box.
            SpawnPlatform_B420(ax, si, 25392, 25392, -36, -2, 70, true); return true;
        case 212:
            SpawnA617(ax, si); return true;
        case 210:
            SpawnB1B6(ax, si); return true;
        case 270: case 272: case 274:
            if (Allowed(270)) SpawnB95D(ax, si); return true;
        case 120: case 122: case 124: if (Allowed(120)) SpawnB9EA(ax, si); return true;
        case 32: case 34: case 36: if (Allowed(32)) SpawnBA4D(ax, si); return true;
        case 128: case 130: case 132: if (Allowed(128)) SpawnAF65(ax, si); return true;
        case 38: case 40: case 42: if (Allowed(38)) SpawnAFCE(ax, si); return true;
        case 114: case 116: case 118: if (Allowed(114)) SpawnAD03(ax, si); return true;
        case 236: case 238: case 240:
            // Only the 236 group moves the spawn point 15 pixels right, and the shift stays in
            // G2EA after the call. It passes 0xFFFF, so SpawnAE6C stores 0xFF in byte +46. The 242
            // group keeps the spawn point and stores 0.
            if (Allowed(236)) { G2EA += 15; SpawnAE6C(ax, si, 0xFFFF); } return true;
        case 242: case 244: case 246:
            if (Allowed(242)) SpawnAE6C(ax, si, 0); return true;
        case 192: case 194: case 196:
            if (Allowed(192)) SpawnBC81(ax, si); return true;
        case 288:
            // The six bonus pickups differ only in their anim.
            SpawnBonusPickup_BD06(ax, si, 26794); return true;
        case 290:
            SpawnBonusPickup_BD06(ax, si, 26800); return true;
        case 292:
            SpawnBonusPickup_BD06(ax, si, 26806); return true;
        case 294:
            SpawnBonusPickup_BD06(ax, si, 26812); return true;
        case 296:
            SpawnBonusPickup_BD06(ax, si, 26818); return true;
        case 298:
            SpawnBonusPickup_BD06(ax, si, 26824); return true;
        case 180:
            SpawnBonus180_BD5E(ax, si); return true;
        case 50: case 52: case 54: if (Allowed(50)) SpawnBDFE(ax, si); return true;
        case 22: case 24: case 26: if (Allowed(22)) SpawnBB63(ax, si, 9, 26488); return true;
        case 230: case 232: case 234: if (Allowed(230)) SpawnBB63(ax, si, 1, 26612); return true;
        case 64:
            SpawnBAF5(ax, si); return true;
        // The third and fourth arguments of SpawnTypeA337 are the anim and the word stored at +8.
        case 108: SpawnTypeA337(ax, si, 23018, 37597); return true;
        case 112: SpawnTypeA337(ax, si, 23018, 37575); return true;
        case 178: SpawnTypeA337(ax, si, 23018, 37586); return true;
        case 90: case 92: case 94:
            if (Allowed(90)) SpawnB58B(ax, si); return true;
        case 160: case 162: case 164:
            if (Allowed(160)) SpawnA9AC(ax, si, 37819); return true;
        case 44: case 46: case 48:
            if (Allowed(44)) SpawnA9AC(ax, si, 37803); return true;
        case 276: SpawnType278_A87E(ax, si, 23550, 30672); return true;
        case 284: SpawnType278_A87E(ax, si, 23544, 30724); return true;
        case 78: SpawnType80_AC26(ax, si); return true;
        // All of these use SpawnType14_A3BD with 512 in +12; they differ only in the path given to
        // SetField34.
        case 158: SpawnType14_A3BD(ax, si, 512, 30404); return true;
        case 152: SpawnType14_A3BD(ax, si, 512, 30572); return true;
        case 154: SpawnType14_A3BD(ax, si, 512, 30480); return true;
        case 182: SpawnType14_A3BD(ax, si, 512, 30516); return true;
        case 184: SpawnType14_A3BD(ax, si, 512, 30544); return true;
        case 186: SpawnType14_A3BD(ax, si, 512, 30528); return true;
        case 188: SpawnType14_A3BD(ax, si, 512, 30556); return true;
        case 216: SpawnType14_A3BD(ax, si, 512, 30600); return true;
        case 218: SpawnType14_A3BD(ax, si, 512, 30612); return true;
        case 190: SpawnType14_A3BD(ax, si, 512, 30640); return true;
        case 214: SpawnType14_A3BD(ax, si, 512, 30628); return true;
        }
        // SpawnObjectEntry records an unmatched type in UnportedTypes.
        return false;

        // Tier is the type's distance from its group base in steps of 2. For example, type 208
        // with base 204 gives tier 2, so it spawns only when Difficulty41D7 is at least 2. On
        // refusal, bytes +2 and +3 of the table entry are zeroed. With Difficulty41D7 at 1, types
        // 204 and 206 spawn and 208 is zeroed.
        bool Allowed(int baseType)
        {
            int tier = (type - baseType) / 2;
            if (Difficulty41D7 >= tier) return true;
            table[entry + 2] = 0; table[entry + 3] = 0;
            return false;
        }
    }

    /// <summary>
    /// Common allocation for most spawners. It allocates size bytes and initialises the block at
    /// the current G2EA/G2EC. It stores the table entry offset si at +4, which ReleaseEntity_9860
    /// and FreeSlot_98E1 read back. It stores the spawn point again at +18/+20, which
    /// OnScreenWindow_9818 uses to return a parked entity home.
    /// </summary>
    ushort NewEnt(ushort size, ushort ax, ushort si)
    {
        ushort d = Heap.AllocBlock(size);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA); Heap.Wr16(d + 20, G2EC);
        return d;
    }

    /// <summary>
    /// The word at +6 selects the updater in CallHandlerSwitch, and +10 selects the hit routine in
    /// CallHitHandler. +12 holds flag bits; ShotHitScan_90EE only considers blocks with 0x2000 set
    /// there.
    /// </summary>
    ushort SpawnB187(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 38156);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 25088);
        Heap.SetAnimClear(d, 24852);
        return d;
    }

    ushort SpawnB0DF(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 48678);
        Heap.SetAnimClear(d, 25040);
        return d;
    }

    /// <summary>
    /// +32 is the count that Hit_915B (hit id 37211) decrements. With 5 and no bit 15 in +12
    /// (0x6000), the fifth hit kills.
    /// </summary>
    ushort SpawnB117(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 45389);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38473);
        Heap.Wr16(d + 12, 24576);
        Heap.Wr16(d + 32, 5);
        Heap.SetAnimClear(d, 24936);
        return d;
    }

    ushort SpawnB1B6(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 45534);
        Heap.Wr16(d + 8, 45562);
        Heap.Wr16(d + 12, 16384);
        Heap.SetAnimClear(d, 25018);
        return d;
    }

    /// <summary>
    /// Allocates 70 bytes because the walker state reaches +68. +66 is 0xFFFF, which Update86_AAA9
    /// reads as negative, so it skips SpriteBox_9BD3. +62 starts clear, so the first update runs
    /// the wall test.
    /// </summary>
    ushort SpawnWalkerAAA9(ushort ax, ushort si, ushort c3C,
        ushort c3A, ushort v40, ushort anim)
    {
        ushort d = NewEnt(70, ax, si);
        Heap.Wr16(d + 6, 43689);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 25088);
        Heap.Wr16(d + 32, 5);
        Heap.Wr16(d + 64, v40);
        Heap.Wr16(d + 66, 0xFFFF);
        Heap.Wr16(d + 62, 0);
        Heap.Wr16(d + 60, c3C);
        Heap.Wr16(d + 58, c3A);
        Heap.Wr16(d + 68, anim);
        Heap.SetAnimClear(d, anim);
        return d;
    }

    /// <summary>
    /// Same layout as SpawnWalkerAAA9 with fixed values, with two differences. +66 is 369, which is
    /// non-negative, so Update86_AAA9 copies frame 369's box each update. +68 is left unwritten.
    /// </summary>
    ushort SpawnB24B(ushort ax, ushort si)
    {
        ushort d = NewEnt(70, ax, si);
        Heap.Wr16(d + 6, 43689);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 25088);
        Heap.Wr16(d + 32, 5);
        Heap.Wr16(d + 60, 30);
        Heap.Wr16(d + 58, 15);
        Heap.Wr16(d + 64, 4);
        Heap.Wr16(d + 62, 0);
        Heap.Wr16(d + 66, 369);
        Heap.SetAnimClear(d, 25090);
        return d;
    }

    ushort SpawnB95D(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 47507);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 25088);
        Heap.Wr16(d + 32, 10);
        Heap.SetAnimClear(d, 26192);
        return d;
    }

    /// <summary>
    /// Hit id 47648 goes through TryHitLevels to Hit_BA20, which only takes damage while byte +48
    /// is set and otherwise deflects the shot.
    /// </summary>
    ushort SpawnB9EA(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 48678);
        Heap.Wr16(d + 10, 47648);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 24576);
        Heap.Wr16(d + 32, 2);
        Heap.SetAnimClear(d, 26288);
        return d;
    }

    /// <summary>
    /// Hit id 47740 is Hit_BA7C: a single hit adds 100 to 0x41DD and breaks the block into nine
    /// debris pieces.
    /// </summary>
    ushort SpawnBA4D(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 48678);
        Heap.Wr16(d + 10, 47740);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 24576);
        Heap.SetAnimClear(d, 25826);
        return d;
    }

    /// <summary>
    /// Hit id 44955 is Hit_AF9B: a hit while byte +48 is clear restarts anim 24666, the same anim
    /// set here.
    /// </summary>
    ushort SpawnAF65(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 48706);
        Heap.Wr16(d + 10, 44955);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 24576);
        Heap.Wr16(d + 32, 2);
        Heap.SetAnimClear(d, 24666);
        return d;
    }

    ushort SpawnAFCE(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 45059);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 27136);
        Heap.SetAnimClear(d, 24558);
        // Anim 24558 with path 31026 is the pair that UpdateB003 reinstates whenever its animation
        // runs out.
        Heap.SetField34(d, 31026);
        return d;
    }

    ushort SpawnAD03(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 48706);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 24576);
        Heap.Wr16(d + 32, 8);
        Heap.SetAnimClear(d, 24784);
        return d;
    }

    /// <summary>
    /// Does NewEnt's work inline so that it can write the flip byte +46 (the low byte of dx). +58
    /// is the countdown before the first reversal (35) and +60 is its reload value (70). +64 is the
    /// vertical step, and +66/+68 are the anims for the two directions used by UpdateAEC7.
    /// </summary>
    ushort SpawnAE6C(ushort ax, ushort si, ushort dx)
    {
        ushort d = Heap.AllocBlock(70);
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.WrB(d + 46, (byte)dx);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA); Heap.Wr16(d + 20, G2EC);
        Heap.Wr16(d + 6, 44743);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 25088);
        Heap.Wr16(d + 60, 70);
        Heap.Wr16(d + 58, 35);
        Heap.Wr16(d + 64, 1);
        Heap.Wr16(d + 62, 0);
        Heap.Wr16(d + 66, 24354);
        Heap.Wr16(d + 68, 24392);
        Heap.SetAnimClear(d, 24392);
        return d;
    }

    /// <summary>
    /// Hit id 48307 is Hit_BCB3, which destroys the block on its first hit.
    /// </summary>
    ushort SpawnBC81(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 48678);
        Heap.Wr16(d + 10, 48307);
        Heap.Wr16(d + 8, 48304);
        Heap.Wr16(d + 12, 24576);
        Heap.SetAnimClear(d, 26830);
        return d;
    }

    /// <summary>
    /// No hit id is written, and +12 is 0x4000 without 0x2000, so player shots pass through.
    /// </summary>
    ushort SpawnBonusPickup_BD06(ushort ax, ushort si, ushort bx)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 48678);
        Heap.Wr16(d + 8, 48427);
        Heap.Wr16(d + 12, 16384);
        Heap.SetAnimClear(d, bx);
        return d;
    }

    /// <summary>
    /// Handler 48517 is UpdateBD85.
    /// </summary>
    ushort SpawnBonus180_BD5E(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 48517);
        Heap.Wr16(d + 12, 512);
        Heap.SetAnimClear(d, 26742);
        Heap.SetField34(d, 31314);
        return d;
    }

    /// <summary>
    /// A Y beyond the floor line (the word at 0x41ED minus 72, compared signed) is clamped to that
    /// line, switched to anim 26768, and has its path state cleared. Example: [0x41ED]=200 gives a
    /// floor of 128, so a Y of 131 is set back to 128. The entity frees itself once its animation
    /// ends; otherwise it draws into the back queue.
    /// </summary>
    void UpdateBD85(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        short floor = (short)(RdCs(0x41ED) - 72);
        if ((short)G2EC > floor)
        {
            G2EC = (ushort)floor;
            SetEntityAnim_7651(e, 26768);
            // With Field34 zero, EntityPathMove_7512 returns at once, so the entity no longer
            // moves.
            e.Field34 = 0; e.W36 = 0; e.Counter38 = 0;
        }
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        // ReleaseEntity_9860 also clears byte +1 of the linked table entry.
        if (e.Anim24 == 0) ReleaseEntity_9860(e);
        else
        {
            e.X = G2EA; e.Y = G2EC;
            QueueSpriteBackRaw_9AC4(e.Frame28);
        }
    }

    ushort SpawnBDFE(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 48678);
        Heap.Wr16(d + 8, 37679);
        Heap.Wr16(d + 12, 16384);
        Heap.SetAnimClear(d, 23372);
        return d;
    }

    ushort SpawnBB63(ushort ax, ushort si, ushort dy, ushort anim)
    {
        ushort d = Heap.AllocBlock(Entity.Size);
        G2EC -= dy;
        Heap.InitDefaults(d, ax, G2EA, G2EC);
        Heap.Wr16(d + 4, si);
        Heap.Wr16(d + 18, G2EA); Heap.Wr16(d + 20, G2EC);
        Heap.Wr16(d + 6, 48706);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 24576);
        Heap.Wr16(d + 32, 5);
        Heap.SetAnimClear(d, anim);
        return d;
    }

    ushort SpawnBAF5(ushort ax, ushort si)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 38156);
        Heap.SetAnimClear(d, 26366);
        return d;
    }

    ushort SpawnA617(ushort ax, ushort si)
    {
        ushort d = NewEnt(68, ax, si);
        Heap.SetField34(d, 30368);
        Heap.Wr16(d + 12, 512);
        Heap.Wr16(d + 6, 42586);
        Heap.Wr16(d + 66, 0); Heap.Wr16(d + 60, 0);
        Heap.Wr16(d + 58, 0xFFFA); Heap.Wr16(d + 62, 16); Heap.Wr16(d + 64, 16);
        Heap.SetAnimClear(d, 23280);
        return d;
    }

    ushort SpawnB58B(ushort ax, ushort si)
    {
        ushort d = NewEnt(60, ax, si);
        Heap.Wr16(d + 6, 46549);
        Heap.Wr16(d + 10, 37211);
        Heap.Wr16(d + 8, 38432);
        Heap.Wr16(d + 12, 25088);
        Heap.Wr16(d + 32, 5);
        Heap.Wr16(d + 58, 25522);
        Heap.SetAnimClear(d, 25488);
        Heap.SetField34(d, 31122);
        Heap.Wr16(d + 50, 10);
        return d;
    }

    ushort SpawnA9AC(ushort ax, ushort si, ushort bx)
    {
        ushort d = NewEnt(Entity.Size, ax, si);
        Heap.Wr16(d + 6, 38156);
        Heap.Wr16(d + 8, bx);
        Heap.Wr16(d + 12, 0x4000);
        Heap.SetAnimClear(d, 23478);
        Heap.SetField34(d, 31174);
        return d;
    }

    /// <summary>
    /// Second-level dispatch from CallHandlerSwitch on the update id at +6. A false return lets the
    /// caller try ExtHandler and then record the id in Unported.
    /// </summary>
    bool CallHandlerLevels(ushort h, ushort off)
    {
        Entity e = new(Heap, off);
        switch (h)
        {
        case 45389: UpdateB14D(e); return true;
        case 48517: UpdateBD85(e); return true;
        case 45534: UpdateB1DE(e); return true;
        case 47507: UpdateB993(e); return true;
        case 45059: UpdateB003(e); return true;
        case 44743: UpdateAEC7(e); return true;
        case 46549: UpdateShooter_B5D5(e); return true;
        case 46756: UpdateShot_B6A4(e); return true;
        case 42586: UpdateA65A(e); return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the wider 140×80 margin, so it survives further off screen than entities using
    /// OnScreenWindow_9812's 120×64. It never moves, so X/Y are not written back.
    /// </summary>
    void UpdateB14D(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9818(e, 140, 80)) return;
        EntityAdvanceAnim_72DD(e);
        QueueSpriteFlip_9A70(e);
    }

    /// <summary>
    /// Unlike QueueSpriteBack_9AB5, this takes a raw frame and does not apply the flip byte. As in
    /// QueueSprite_9A7F, the sprite is queued at G2EC+1.
    /// </summary>
    void QueueSpriteBackRaw_9AC4(ushort ax)
        => SpriteQueueBack.Add(new(ax, Pal720[ax & 0x7FF], G2EA, (ushort)(G2EC + 1), CurEnt));

    void UpdateB1DE(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityAdvanceAnim_72DD(e);
        QueueSpriteBackRaw_9AC4(e.Frame28);
    }

    /// <summary>
    /// After moving, it sets the word at 0x41D3 to 0x8000 and calls the TileWall8A70 callback with
    /// the block offset; the result is not used. With no callback set, id 35440 is added to
    /// Unported, and the entity still moves and draws.
    /// </summary>
    void UpdateB993(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        WrCs(0x41D3, 0x8000);
        if (TileWall8A70 == null) Unported.Add(35440);
        else TileWall8A70(e.Off);
        e.X = G2EA; e.Y = G2EC;
        QueueSpriteFlip_9A70(e);
    }

    /// <summary>
    /// Follows its path, creeps toward a height limit taken from the player, and swaps to a second
    /// anim/path pair when the player enters a box below it.
    /// </summary>
    void UpdateB003(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityPathMove_7512(e);
        // Runs only when bit 0 of the word at 0x41E7 is clear. It adds 1 to Y, but once Y reaches
        // the player's Y minus 24 it subtracts 3, a net change of -2. Example: player Y 200 gives
        // a limit of 176, so Y 175 becomes 176, meets the limit and ends at 173.
        if ((RdCs(0x41E7) & 1) == 0)
        {
            if (PlayerOff is { } p)
            {
                ushort limitY = (ushort)(Heap.Rd16(p + 16) - 24);
                G2EC++;
                if (G2EC >= limitY) G2EC -= 3;
            }
            else Unported.Add(45059);
        }
        EntityAdvanceAnim_72DD(e);
        // While byte +48 is nonzero, the player is tested against a box from (X-48, Y+24) to
        // (X+48, Y+88). On overlap the entity switches to anim 24598 with path 31046. The position
        // is saved and restored because the box is built in G2EA/G2EC.
        if (e.B(48) != 0)
        {
            e.X = G2EA; e.Y = G2EC;
            ushort sx = G2EA, sy = G2EC;
            G2EA -= 48; G2EC += 24;
            G41C5 = (ushort)(G2EA + 96); G41C7 = (ushort)(G2EC + 64);
            if (PlayerOff is { } pc)
            {
                if (ShotOverlap_97CF(pc) == 0)
                {
                    SetEntityAnim_7651(e, 24598);
                    Heap.SetField34(e.Off, 31046);
                    EntityAdvanceAnim_72DD(e);
                }
            }
            else Unported.Add(45059);
            G2EC = sy; G2EA = sx;
        }
        // When the animation pointer reaches zero, the spawn-time anim/path pair is restarted.
        if (e.Anim24 == 0)
        {
            SetEntityAnim_7651(e, 24558);
            Heap.SetField34(e.Off, 31026);
            EntityAdvanceAnim_72DD(e);
        }
        e.X = G2EA; e.Y = G2EC;
        QueueSpriteFlip_9A70(e);
    }

    /// <summary>
    /// Moves vertically while alternating direction; the countdown and the step only run on updates
    /// where bit 0 of the word at 0x2BA is clear.
    /// </summary>
    void UpdateAEC7(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityAdvanceAnim_72DD(e);
        if ((RdCs(0x2BA) & 1) == 0)
        {
            e.SetW(58, (ushort)(e.W(58) - 1));
            if (e.Anim24 == 0)
            {
                // Direction flips only when the countdown has gone negative and the animation has
                // ended at the same time; the countdown then reloads from +60. With the spawn
                // values 35 and 70, the first flip comes after at least 36 counted updates and
                // later ones after at least 71.
                if ((short)e.W(58) < 0) { e.SetW(62, (ushort)(e.W(62) ^ 0xFFFF)); e.SetW(58, e.W(60)); }
                // Each time the animation ends, it restarts the anim for the current direction:
                // +66 while +62 is set, otherwise +68.
                SetEntityAnim_7651(e, e.W(62) != 0 ? e.W(66) : e.W(68));
                EntityAdvanceAnim_72DD(e);
            }
            // Steps +64 pixels per counted update: added to Y while +62 is 0, subtracted while +62
            // is set.
            short dy41 = (short)e.W(64);
            if (e.W(62) != 0) dy41 = (short)-dy41;
            G2EC = (ushort)(G2EC + dy41);
        }
        e.X = G2EA; e.Y = G2EC;
        QueueSpriteFlip_9A70(e);
    }

    /// <summary>
    /// Turns toward the player only when the horizontal distance is 112 or more. It walks its path
    /// and fires when the countdown in byte +50 wraps.
    /// </summary>
    void UpdateShooter_B5D5(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        if (PlayerOff is not { } p) { Unported.Add(46549); return; }
        // Absolute distance between the player's word +14 and this X, computed in 16 bits and made
        // positive by the signed test.
        ushort dist = (ushort)(Heap.Rd16(p + 14) - G2EA);
        if ((short)dist < 0) dist = (ushort)(-dist);
        if (dist >= 112) FaceTowardsPlayer_96CE(e);
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        byte t = e.B(50);
        byte t2 = (byte)(t - 1);
        e.SetB(50, t2);
        // Byte +50 counts down. When a decrement wraps past zero (bit 7 set), the byte is reloaded
        // with a random 20..49 (G22C of 30 gives 0..29) and a shot is spawned. The carry argument
        // is the borrow of that decrement. SpawnType4to6_BC19 stores 10, so the first shot fires
        // on the eleventh update that reaches this point.
        if ((t2 & 0x80) != 0)
        {
            G22C = 30;
            int r = Random_F56D_CF(t == 0) + 20;
            e.SetB(50, (byte)r);
            ushort s = Heap.AllocBlock(Entity.Size);
            // The shot gets no table link at +4 and starts on the shooter's anim at +58. Handler
            // 46756 routes it to UpdateShot_B6A4, and it takes the shooter's flip byte.
            Heap.InitDefaults(s, (ushort)r, G2EA, G2EC);
            Heap.Wr16(s + 6, 46756);
            Heap.Wr16(s + 10, 37211);
            Heap.Wr16(s + 8, 46702);
            Heap.Wr16(s + 12, 30720);
            Heap.WrB(s + 46, e.Flip);
            Heap.SetAnimClear(s, e.W(58));
        }
        QueueSpriteFlip_9A70(e);
    }

    /// <summary>
    /// Moves along its path and asks the Ground8BF8 callback whether the step hits ground. The step
    /// is passed in G41C5/G41C7 and the 0x8000 flag in 0x41D3. A zero result keeps the shot going.
    /// Any other result plays sound 42, spawns an effect through Spawn9608 and frees the block.
    /// Without the callback, id 35832 goes to Unported and the result stays 0.
    /// </summary>
    void UpdateShot_B6A4(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        ushort sx = G2EA, sy = G2EC;
        G2EA = e.X; G2EC = e.Y;
        G41C5 = (ushort)(sx - G2EA);
        G41C7 = (ushort)(sy - G2EC);
        WrCs(0x41D3, 0x8000);
        short floor = 0;
        if (Ground8BF8 == null) Unported.Add(35832);
        else floor = Ground8BF8(e.Off);
        if (floor == 0)
        {
            e.X = G2EA; e.Y = G2EC;
            QueueSpriteFlip_9A70(e);
            return;
        }
        SoundBank.Play(42);
        G2EA = e.X; G2EC = e.Y;
        Heap.Spawn9608(G2EC, 23874, 0, G2EA, G2EC);
        EntityFree_213F(e);
    }

    /// <summary>
    /// While byte +48 is set and +66 is 0, the player is tested against a box at (X+W58, Y+W60)
    /// sized W62 by W64. With SpawnA617's values at (100,100), that box is 94..110 by 100..116. On
    /// overlap it zeroes several player fields, sets player byte +96 to 0xFF and starts player anim
    /// 19478 and its own anim 23260. The test needs player bytes +95 and +96 both zero, so it
    /// cannot pass again while +96 stays 0xFF.
    /// </summary>
    void UpdateA65A(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        if (!OnScreenWindow_9812(e)) return;
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        if (e.B(48) != 0 && e.W(66) == 0)
        {
            if (PlayerOff is not { } p) Unported.Add(42586);
            else if (Heap.RdB(p + 96) == 0 && Heap.RdB(p + 95) == 0)
            {
                G2EA += e.W(58); G2EC += e.W(60);
                G41C5 = (ushort)(G2EA + e.W(62));
                G41C7 = (ushort)(G2EC + e.W(64));
                if (ShotOverlap_97CF(p) == 0)
                {
                    foreach (int o in new[] { 88, 90, 81, 82, 83 }) Heap.WrB(p + o, 0);
                    Heap.Wr16(p + 62, 0);
                    Heap.Wr16(p + 76, 0);
                    Heap.WrB(p + 96, 0xFF);
                    Heap.SetAnimClear(p, 19478);
                    SetEntityAnim_7651(e, 23260);
                }
            }
        }
        G2EA = e.X; G2EC = e.Y;
        EntityAdvanceAnim_72DD(e);
        // Drawn with QueueSprite_9A7F, so the flip byte is not applied to the frame.
        QueueSprite_9A7F(e.Frame28);
    }

    /// <summary>
    /// Hit ids read from +10 that are handled here. A false return makes CallHitHandler record the
    /// id in Unported and return 0.
    /// </summary>
    bool TryHitLevels(ushort h, ushort di, out short ax)
    {
        switch (h)
        {
        case 47648: ax = Hit_BA20(di); return true;
        case 44955: ax = Hit_AF9B(di); return true;
        case 47740: ax = Hit_BA7C(di); return true;
        case 48307: ax = Hit_BCB3(di); return true;
        }
        ax = 0; return false;
    }

    /// <summary>
    /// Damages through Hit_915B only while byte +48 is set; otherwise it returns 1, which
    /// PlayerShot_8FBE treats as a bounce.
    /// </summary>
    short Hit_BA20(ushort di)
        => Heap.RdB(di + 48) != 0 ? Hit_915B(di) : (short)1;

    short Hit_AF9B(ushort di)
    {
        if (Heap.RdB(di + 48) != 0) return Hit_915B(di);
        Heap.SetAnimClear(di, 24666);
        return 1;
    }

    /// <summary>
    /// Adds 100 to 0x41DD and frees the block and its table entry. It then spawns nine 62-byte
    /// debris blocks (handler 37446, DebrisHandler_9246) with horizontal speed -8..7 and vertical
    /// speed -20..-9. Each piece's ax is the previous piece's vertical value (0 for the first), and
    /// the last value feeds Spawn9608. Returns -1, so the shot is consumed.
    /// </summary>
    short Hit_BA7C(ushort di)
    {
        WrCs(0x41DD, (ushort)(RdCs(0x41DD) + 100));
        G2EA = Heap.Rd16(di + 14); G2EC = Heap.Rd16(di + 16);
        FreeSlot_98E1(di);
        ushort bx = 0;
        for (int n = 0; n < 9; n++)
        {
            ushort s = Heap.AllocBlock(62);
            Heap.InitDefaults(s, bx, G2EA, G2EC);
            Heap.Wr16(s + 6, 37446);
            Heap.Wr16(s + 8, 38432);
            Heap.Wr16(s + 10, 37211);
            Heap.Wr16(s + 12, 26624);
            G22C = 16;
            ushort r2 = Random_F56D_CF(false);
            Heap.Wr16(s + 58, (ushort)(r2 - 8));
            G22C = 12;
            // The carry passes on the borrow of r2-8.
            ushort r1 = Random_F56D_CF(r2 < 8);
            bx = (ushort)(r1 - 20);
            Heap.Wr16(s + 60, bx);
            Heap.SetAnimClear(s, 25868);
        }
        Heap.Spawn9608(bx, 23874, 0, G2EA, G2EC);
        return -1;
    }

    /// <summary>
    /// Shards are spawned before FreeSlot_98E1 because SpawnShard_91F8 copies the position from the
    /// block at di. Spawn9608 uses G2EA/G2EC as they stand, which during ShotHitScan_90EE hold the
    /// shot's box corner.
    /// </summary>
    short Hit_BCB3(ushort di)
    {
        for (int n = 0; n < 5; n++) SpawnShard_91F8(di, 0, 23848);
        FreeSlot_98E1(di);
        Heap.Spawn9608(G2EC, 23874, 0, G2EA, G2EC);
        SoundBank.Play(17);
        return -1;
    }

    /// <summary>
    /// Same body as QueueSpriteBackRaw_9AC4.
    /// </summary>
    void Queue9AC4(ushort ax)
        => SpriteQueueBack.Add(new(ax, Pal720[ax & 0x7FF], G2EA, (ushort)(G2EC + 1), CurEnt));

    /// <summary>
    /// Spawns sparkles (handler 18849, Sparkle_49A1) at random points, X 0..511 and Y 0..159, each
    /// with nonzero velocities in -4..4.
    /// </summary>
    public ushort Sparkles_4944(ushort bx)
    {
        ushort ax = 0;
        for (; ; )
        {
            ushort d = Heap.AllocBlock(62);
            G22C = 512;
            G2EA = Random_F56D_CF(false);
            G22C = 160;
            G2EC = Random_F56D_CF(false);
            Heap.InitDefaults(d, G2EC, G2EA, G2EC);
            Heap.Wr16(d + 6, 18849);
            bool cf = false;
            do
            {
                G22C = 9;
                ushort r = Random_F56D_CF(cf);
                // G22C of 9 gives 0..8; subtracting 4 gives -4..4, redrawn while the result is
                // zero. cf carries the borrow of r-4 into the next draw.
                ax = (ushort)(r - 4);
                cf = ax != 0 && r < 4;
            } while (ax == 0);
            Heap.Wr16(d + 58, ax);
            do
            {
                G22C = 9;
                ushort r = Random_F56D_CF(cf);
                ax = (ushort)(r - 4);
                cf = ax != 0 && r < 4;
            } while (ax == 0);
            Heap.Wr16(d + 60, ax);
            Heap.SetAnimClear(d, bx);
            // The word at 0x41CD is the loop counter: one sparkle per pass, exiting once the
            // counter drops below zero. A starting value of 3 makes four sparkles and leaves -1.
            // The return value is the last vertical velocity.
            ushort n = (ushort)(RdCs(0x41CD) - 1);
            WrCs(0x41CD, n);
            if ((short)n < 0) break;
        }
        return ax;
    }

    /// <summary>
    /// Drains a counter into 0x41DD step by step, lifting itself as it goes, then runs a countdown
    /// in word +49 before signalling through 0x41D5.
    /// </summary>
    void TimeBonus_47C6(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        ushort ctrAddr = 16859, decVal = 2, mask = 0xFFFE, sub = 1;
        G41C5 = 20; G41C7 = 3;
        // Byte +48 selects the second mode: counter at 16881 instead of 16859, step 1 with no even
        // mask instead of 2, 10 added instead of 20, and a 3-pixel lift when bit 0 of the masked
        // value is clear instead of a 1-pixel lift when its low two bits are clear. This mode also
        // sets bit 32 of 0x762.
        if (e.B(48) != 0)
        { ctrAddr = 16881; WrCs(0x762, (ushort)(RdCs(0x762) | 32)); G41C5 = 10; G41C7 = 1; decVal = 1; mask = 0xFFFF; sub = 3; }
        ushort c = RdCs(ctrAddr);
        ushort eff = (ushort)(c & mask);
        bool fired = false;
        // Each call with a nonzero counter adds G41C5 to 0x41DD and lowers the counter. Example in
        // the first mode with counter 7: the masked value is 6, 20 is added, and the new counter
        // is (7-2)&0xFFFE = 4. Sound 3 plays only when bit 0 of 0x41E7 is set.
        if (eff != 0)
        {
            if ((eff & G41C7) == 0) G2EC = (ushort)(G2EC - sub);
            WrCs(0x41DD, (ushort)(RdCs(0x41DD) + G41C5));
            if ((RdCs(0x41E7) & 1) != 0) SoundBank.Play(3);
            c = (ushort)((c - decVal) & mask);
            WrCs(ctrAddr, c);
            fired = c != 0;
        }
        // Once the counter is 0, word +49 counts down. At 25 it plays sound 1; at 0 it writes
        // 0xFFFF to 0x41D5, and keeps doing so on every later call.
        if (!fired)
        {
            ushort t = e.W(49);
            if (t == 0) WrCs(0x41D5, 0xFFFF);
            else { if (t == 25) SoundBank.Play(1); e.SetW(49, (ushort)(t - 1)); }
        }
        e.X = G2EA; e.Y = G2EC;
        ushort raw = e.Frame28;
        // The frame, with bit 15 set when flipped, goes to the word at 0x4233 instead of a sprite
        // queue.
        if (e.Flip != 0) raw |= 0x8000;
        WrCs(0x4233, raw);
    }

    /// <summary>
    /// Placed 49 pixels above the player's +14/+16 position. With PlayerOff null, the block at
    /// offset 0 is read.
    /// </summary>
    void FollowPlayerIcon_48C5(Entity e)
    {
        ushort p = PlayerOff.GetValueOrDefault();
        G2EA = Heap.Rd16(p + 14);
        G2EC = (ushort)(Heap.Rd16(p + 16) - 49);
        EntityAdvanceAnim_72DD(e);
        QueueSprite_9A7F(e.Frame28);
        e.X = G2EA; e.Y = G2EC;
    }

    /// <summary>
    /// When its Y reaches the player's Y, it throws five shards, plays sound 28, adds 1 to 0x41F9,
    /// sets bit 64 of 0x762 and frees itself.
    /// </summary>
    void ExtraLifeItem_48F4(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        ushort p = PlayerOff.GetValueOrDefault();
        ushort py = Heap.Rd16(p + 16);
        if (G2EC >= py)
        {
            for (int n = 0; n < 5; n++) SpawnShard_91F8(e.Off, py, 23714);
            SoundBank.Play(28);
            WrCs(0x41F9, (ushort)(RdCs(0x41F9) + 1));
            WrCs(0x762, (ushort)(RdCs(0x762) | 64));
            EntityFree_213F(e);
            return;
        }
        EntityAdvanceAnim_72DD(e);
        QueueSprite_9A7F(e.Frame28);
    }

    /// <summary>
    /// Position lives in a 512×256 space that wraps through the masks, with +58/+60 as velocities;
    /// for example, X 510 with velocity 4 wraps to 2. Only the queued copy is shifted, by the
    /// camera minus 16 and minus 48.
    /// </summary>
    void Sparkle_49A1(Entity e)
    {
        G2EA = (ushort)((e.X + e.W(58)) & 511);
        G2EC = (ushort)((e.Y + e.W(60)) & 255);
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        G2EA = (ushort)(G2EA + Cam744 - 16);
        G2EC = (ushort)(G2EC + Cam746 - 48);
        Queue9AC4(e.Frame28);
    }

    /// <summary>
    /// Same wrapping, but the velocities come from +18/+20, and the draw offset is the camera
    /// alone, on the front queue.
    /// </summary>
    void LetterScatter_4A07(Entity e)
    {
        G2EA = (ushort)((e.X + e.W(18)) & 511);
        G2EC = (ushort)((e.Y + e.W(20)) & 255);
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        G2EA += Cam744; G2EC += Cam746;
        QueueSprite_9A7F(e.Frame28);
    }

    /// <summary>
    /// Spawns one effect per update at a random point, X 16..303 and Y 0..159, through Spawn9608
    /// with anim 23918 and path 30656.
    /// </summary>
    void FireworkSpawner_457B(Entity e)
    {
        G22C = 288;
        G2EA = (ushort)(Random_F56D_CF(false) + 16);
        G22C = 160;
        G2EC = Random_F56D_CF(false);
        Heap.Spawn9608(G2EC, 23918, 30656, G2EA, G2EC);
    }

    /// <summary>
    /// Draws one line of text from the zero-terminated strings starting at the address in +58, with
    /// letter spacing taken from a word table.
    /// </summary>
    void CreditsText_45AD(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        ushort si = e.W(58);
        // +60 indexes a table of words at 0x4630. Each word is the letter spacing for this update,
        // stored in 0x41CD; the value 0x8000 means move on to the next string.
        ushort spacing = RdCs((ushort)(0x4630 + 2 * e.W(60)));
        WrCs(0x41CD, spacing);
        if (spacing == 0x8000)
        {
            // Skips past the current string's terminator. A second zero right after it marks the
            // end of the list: 0x41D5 is set to 0xFFFF and the current string is kept. +60 becomes
            // 0xFFFF so the increment below restarts the table at 0, and the spacing for this
            // update is 0.
            while (RdCsB(si++) != 0) { }
            if (RdCsB(si) == 0) { WrCs(0x41D5, 0xFFFF); si = e.W(58); }
            e.SetW(58, si);
            e.SetW(60, 0xFFFF);
            WrCs(0x41CD, 0);
        }
        e.SetW(60, (ushort)(e.W(60) + 1));
        CreditsX = e.X; CreditsLen = 0;
        // CreditsX and CreditsLen hold the line's start X and character count in public fields.
        for (ushort k = si; RdCsB(k) != 0; k++) CreditsLen++;
        for (; ; )
        {
            G2EA = (ushort)(G2EA + RdCs(0x41CD));
            byte ch = RdCsB(si++);
            if (ch == 0) return;
            if (ch == 0x20) continue;
            // X is advanced by the spacing before each character, spaces included, but spaces draw
            // nothing. A letter maps to sprite ch-65+11, so 'A' is 11 and 'C' is 13.
            QueueSprite_9A7F((ushort)((sbyte)(ch - 65) + 11));
        }
    }

    /// <summary>
    /// Writes its own frame (bit 15 when flipped) to 0x4233. It then draws [0x4211] icons 32 pixels
    /// apart from X 64, four pixels below its Y, plus one more at X-30. Example with [0x4211]=2:
    /// sprite 563 at 64, 564 at 96, then 565 at X-30, and 0x41CD set to 2.
    /// </summary>
    void ContinueStored_46F6(Entity e)
    {
        G2EA = e.X; G2EC = e.Y;
        EntityAdvanceAnim_72DD(e);
        EntityPathMove_7512(e);
        e.X = G2EA; e.Y = G2EC;
        ushort raw = e.Frame28;
        if (e.Flip != 0) raw |= 0x8000;
        WrCs(0x4233, raw);
        G2EC += 4;
        ushort n = 0;
        for (; ; )
        {
            G2EA = (ushort)(n * 32 + 64);
            if (n == RdCs(0x4211)) break;
            QueueSprite_9A7F((ushort)(n + 563));
            n++;
        }
        WrCs(0x41CD, n);
        ushort rx = (ushort)(e.X - 30);
        G41C5 = rx;
        // When X-30 is at or left of the slot after the last icon (64+32×count), it switches to
        // anim 0x70D9, unless Anim26 already equals 0x70D9.
        if ((short)rx <= (short)G2EA && e.Anim26 != 0x70D9) SetEntityAnim_7651(e, 0x70D9);
        G2EA = rx;
        QueueSprite_9A7F((ushort)(n + 563));
    }

    /// <summary>
    /// Sets 0x41D5 to 0xFFFF while the byte at 0x21C is nonzero; it never draws or moves.
    /// </summary>
    void FireWait_9772(Entity e)
    {
        if (RdCsB(0x21C) != 0) WrCs(0x41D5, 0xFFFF);
    }
}
