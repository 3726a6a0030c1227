// Stand-in: the tables of zx.bum that the entity code reads by fixed address (EntityUpdater and its
// level part, Entities.cs, GameState): animation and path scripts that end or loop, the spawn lists,
// the shot bounce paths, the Pal720 runs, the credits text, a level time and the music per level.
// Each holds the least that lets the code run; none is the original data.
namespace DataGen;

public static partial class Program
{
    static partial void FillZx()
    {
        const int Frame = 0;   // the fram.dat entry every placeholder script shows
        int at = 0xEC00;       // free space for the tables reached through a pointer
        int Words(params int[] w) { int s = at; foreach (int v in w) { W16(at, v); at += 2; } return s; }
        void Put(int a, params int[] w) { foreach (int v in w) { W16(a, v); a += 2; } }
        // Animation scripts (EntityAdvanceAnim_72DD): one (delay, frame) pair, then 0xFFFE (again
        // from Anim26, the start) or 0xFFFF (end; ScrollingSprite_950C then frees the block).
        void Anims(int end, params int[] a) { foreach (int x in a) Put(x, 8, Frame, end); }
        // A path of one (dx, dy) step (low byte dx), then 0x85 1 and a jump back to it.
        int Loop(int step) { int s = at; Words(step, 0x0185, s); return s; }

        // Loops: enemies, pickups and platforms the spawners in EntityUpdater(.Levels) start, the
        // sparkles of the level-end scenes (GameState, Sparkles_4944) and the hit/grab animations.
        Anims(0xFFFE, 23170, 23148, 23142, 23204, 23896, 23568, 23018, 23100, 23472, 23562, 23960,
            24148, 24044, 23556, 23538, 23550, 23544, 25232, 26706, 26724, 26688, 26430, 25334,
            25276, 25392, 25118, 23478, 24258, 24202, 24852, 25040, 24936, 25018, 25613, 25546,
            25874, 26010, 25962, 24468, 24430, 25090, 26192, 26288, 25826, 24666, 24558, 24784,
            26830, 26794, 26800, 26806, 26812, 26818, 26824, 26742, 23372, 26488, 26612, 26366,
            23280, 23260, 25488, 23414);
        // Ends: effects, shards, debris and shots (Spawn9608, SpawnShard_91F8, SpawnDebrisBurst_6F5E,
        // Hit_BA7C, the shooters' +58, ProjectileStubs), UpdateAEC7's two (it turns when one ends),
        // UpdateB003's attack and UpdateBD85's landing (released when it ends).
        Anims(0xFFFF, 23874, 23918, 22828, 22870, 23848, 23714, 28635, 25868, 24142, 26456, 25522,
            26674, 26588, 25928, 25798, 25000, 24778, 24824, 24090, 24354, 24392, 24598, 26768);
        // GameState's death, game-over and level-end effects: after 30 steps the 0xFFEC command
        // writes 0xFFFF at 16853, which ends StepDying's loop. The out-of-time death's effect
        // takes 106 steps (--test-death); the energy death's 21684 only ends, as the player's
        // animation (DataGen/Player.cs) times that death.
        foreach (int a in new[] { 22992, 28418 }) Put(a, 90, Frame, 0xFFEC, 16853, 0xFFFF, 0xFFFF);
        Put(22682, 315, Frame, 0xFFEC, 16853, 0xFFFF, 0xFFFF);
        Anims(0xFFFF, 21684);

        // Paths (EntityPathMove_7512) the spawners, Update80_AC55, UpdateB003 and ProjectileStubs
        // start: 0x85 0 ends each at once, so the entity keeps its place.
        foreach (int a in new[] { 30368, 30404, 30480, 30516, 30528, 30544, 30556, 30572, 30600,
            30612, 30628, 30640, 30656, 30672, 30698, 30724, 30750, 30840, 30896, 30956, 30982,
            30992, 31010, 31016, 31026, 31046, 31064, 31104, 31122, 31152, 31174, 31258, 31272,
            31282, 31314, 31326 })
            Put(a, 0x0085);

        // 0x7BC0: path per bounce byte (0x7BE0, 64 bytes, left 0) for PlayerShot_8FBE; the bounced
        // shot flies up 8 a step until it leaves the window.
        W16(0x7BC0, Loop(0xF800));

        // 31824 + 2k (k 0..33): spawn-list pointers (Entities.SpawnEntityList; GameState's start
        // sign 31824 + 2*[16855] and scene lists, 31878 = 0x7C86 for SpawnDebrisBurst_6F5E and the
        // stage entities). Entries are (animation, path, x, y, flip) ending at 0xFFFF; (160, 80)
        // puts the entity at (144, 80). The continue
        // and bonus scenes (31884, 31886, 31888) and 31878 get one entity whose animation ends the
        // scene, on a path that stays in place (CameraSprite_99E7 frees it when the path ends).
        int empty = Words(0xFFFF);
        int still = Loop(0);
        int one = Words(22682, still, 160, 80, 0, 0xFFFF);
        for (int k = 0; k < 34; k++) W16(31824 + 2 * k, k is 27 or 30 or 31 or 32 ? one : empty);

        // 0x4A9C: Pal720 runs (BuildPal720): a negative value word at once, so every sprite keeps
        // palette row 0.
        W16(0x4A9C, 0xFFFF);
        // 0x4630: CreditsText_45AD's letter spacing per step; 0x8000 moves to the next line at
        // 41106 (set by GameState.Phase_449F), where an empty line ends the scene.
        Put(0x4630, [.. Enumerable.Repeat(16, 40), 0x8000]);
        for (int i = 0; i < 5; i++) W8(41106 + i, "END\0\0"[i]);
        // 16859: the level time (seconds) before PlayerLogic.LoadLevel sets it; TimeBonus_47C6 counts it.
        W16(16859, 300);
        // 41004 + 2 * level (0..16): the level's music track (GameState, Program.StartLevelMusic).
        for (int l = 0; l <= 16; l++) W16(41004 + 2 * l, 1);
        // Read but left 0, which the code takes as it is: 556 (G22C, EntityUpdater's constructor;
        // every caller sets it before a draw), 0x176/0x178 (added to each draw), 0x9747 + 2*[0x41FB]
        // (Pickup96EC's step), 0xA1C8 + type (the spawn word kept at +2), 0xA04E + 4*level
        // (BuildFramBoxes_9C4E's level range; equal words skip it) and 735, 782..788
        // (PaletteGradient's count, start and colours).
    }
}
