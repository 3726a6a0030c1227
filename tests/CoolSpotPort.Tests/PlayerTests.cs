using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

/// The player in play on the generated level 0, stepped through GameState.Step.
public class PlayerTests
{
    static string Zx()
    {
        string? d = AppContext.BaseDirectory;
        while (d != null && !File.Exists(Path.Combine(d, "Original", "zx.bum"))) d = Path.GetDirectoryName(d);
        Assert.NotNull(d);
        GameFiles.Set(Path.Combine(d!, "Original"));
        return Path.Combine(d!, "Original", "zx.bum");
    }

    static void Idle(GameState g) => g.Step(false, false, false, false, false, false);
    static short W(GameState g, int o) => (short)g.Heap.Rd16(g.PlayerOff + o);

    // Steps idle at least once (the first step of a new player block starts its life) until
    // the player stands.
    static void Settle(GameState g)
    {
        Idle(g);
        for (int i = 0; i < 100 && W(g, 64) != 0; i++) Idle(g);
        Assert.Equal(0, W(g, 64));
    }

    [Fact]
    public void WalksRightJumpsAndLands()
    {
        var g = new GameState(Zx(), 0, -1);
        Settle(g);
        short x0 = W(g, 14), y0 = W(g, 16);
        for (int i = 0; i < 10; i++) g.Step(false, true, false, false, false, false);
        Assert.Equal(x0 + 10 * PlayerPhysics.WalkSpeed, W(g, 14));
        Settle(g);
        short yGround = W(g, 16), top = yGround;
        // Held jump: rises by the table, then falls back onto the ground.
        for (int i = 0; i < 14; i++) { g.Step(false, false, false, false, false, true); top = Math.Min(top, W(g, 16)); }
        Assert.True(yGround - top >= 100, $"held jump rose {yGround - top}");
        Settle(g);
        Assert.Equal(0, g.Heap.RdB(g.PlayerOff + 83));
        // A tap cuts the rise short.
        short tapTop = W(g, 16), before = tapTop;
        g.Step(false, false, false, false, false, true);
        for (int i = 0; i < 40 && W(g, 64) != 0; i++) { Idle(g); tapTop = Math.Min(tapTop, W(g, 16)); }
        Assert.InRange(before - tapTop, 1, 40);
        Assert.False(g.Dying);
        Assert.Empty(g.Logic.Stubs);
    }

    [Fact]
    public void EnemyContactDrainsEnergyAndItsDeathCostsALife()
    {
        var g = new GameState(Zx(), 0, -1);
        Settle(g);
        bool inv = GameConfig.Current.Invincible;
        try
        {
            g.Updater.WrCs(16889, 3);
            g.Updater.WrCs(16891, 1);
            ushort b = g.Heap.AllocBlock(58);
            // An enemy standing at the player's feet with a 16x16 box; its update does nothing.
            g.Heap.InitDefaults(b, 0, (ushort)W(g, 14), (ushort)(W(g, 16) + PlayerPhysics.FootOffset));
            foreach (var (o, v) in new[] { (8, 38432), (12, 0x6000), (22, -8), (24, -16), (26, 16), (28, 16) })
                g.Heap.Wr16(b + o, (ushort)v);
            GameConfig.Current.Invincible = true;
            Idle(g);
            Assert.Equal(1, g.Updater.RdCs(16891));
            Assert.False(g.Dying);
            GameConfig.Current.Invincible = false;
            Idle(g);
            Assert.Equal(0, g.Updater.RdCs(16891));
            Assert.True(g.Dying);
            for (int i = 0; i < 2000 && g.Dying; i++) Idle(g);
            Assert.False(g.Dying);
            Assert.Equal(2, g.Updater.RdCs(16889));
        }
        finally { GameConfig.Current.Invincible = inv; }
    }

    [Fact]
    public void AfterATimeOutDeathTheRespawnedLevelClockRunsAgain()
    {
        string zx = Zx();
        var g = new GameState(zx, 0, -1);
        g.Hud = new Hud(g.Updater, null!, Path.GetDirectoryName(zx)!, 3);
        Settle(g);
        g.Updater.WrCs(16859, 0);
        Idle(g);
        Assert.True(g.Dying);
        for (int i = 0; i < 2000 && g.Dying; i++) Idle(g);
        Assert.False(g.Dying);
        ushort time = g.Updater.RdCs(16859);
        Assert.True(time > 3);
        // 70 running steps make 3 seconds.
        for (int i = 0; i < 71; i++) Idle(g);
        Assert.Equal(time - 3, g.Updater.RdCs(16859));
    }

    [Fact]
    public void AContinueRespawnsOnAnEmptiedHeap()
    {
        var g = new GameState(Zx(), 0, -1);
        Settle(g);
        // No life left and one continue: the time-out death plays the continue scene.
        g.Updater.WrCs(16889, 0); g.Updater.WrCs(16913, 1); g.Updater.WrCs(16859, 0);
        Idle(g);
        for (int i = 0; i < 4000 && g.Dying; i++) Idle(g);
        Assert.False(g.Dying);
        Assert.Equal(0, g.Updater.RdCs(16913));
        // The continue scene's player block (handler 40930) is gone with the rest of the scene.
        for (int o = 0, size; o < EntityHeap.Size && (size = g.Heap.Rd16(o) & 0x7FF) != 0; o += size)
            Assert.False((g.Heap.Rd16(o) & 0x8000) != 0 && g.Heap.Rd16(o + 6) == 40930, $"block {o}");
    }

    [Fact]
    public void TouchingASpotScoresRaisesTheShareAndClearsItsEntry()
    {
        var g = new GameState(Zx(), 0, -1);
        Settle(g);
        // The level's spots (type 6) in the object table: column word, (row, type) pairs, FFFF.
        byte[] t = g.Logic.Seg714;
        int Wd(int o) => t[o] | t[o + 1] << 8;
        int spots = 0, entry = -1;
        for (int o = 0; Wd(o) != 0xFFFF; o += 2)
            for (o += 2; Wd(o) != 0xFFFF; o += 4)
                if (Wd(o + 2) == 6) { spots++; if (entry < 0) entry = o; }
        Assert.True(spots > 0);
        int share = GameConfig.Current.SpotPorcent;
        try
        {
            // With a share of 100% every spot of the level counts.
            GameConfig.Current.SpotPorcent = 100;
            ushort score = g.Updater.RdCs(16861);
            // Entities stand on their Y, so the spot goes at the player's feet.
            g.Updater.SpawnObjectEntry(t, entry, 6, W(g, 14), W(g, 16) + PlayerPhysics.FootOffset);
            Idle(g);
            Assert.Equal(score + 10, g.Updater.RdCs(16861));
            Assert.Equal(100 / spots, g.Updater.RdCs(16881));
            Assert.Equal(0, Wd(entry + 2));
            Assert.Empty(g.Logic.Stubs);
        }
        finally { GameConfig.Current.SpotPorcent = share; }
    }
}
