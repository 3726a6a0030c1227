using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

/// The zx.bum tables stubs/DataGen writes for the entity code, run through EntityUpdater.
public class ZxTests
{
    static EntityUpdater Updater(EntityHeap heap)
    {
        string? d = AppContext.BaseDirectory;
        while (d is not null && !File.Exists(Path.Combine(d, "Original", "zx.bum"))) d = Path.GetDirectoryName(d);
        string dir = Path.Combine(d ?? throw new DirectoryNotFoundException("run stubs/DataGen first"), "Original");
        GameFiles.Set(dir);   // fram.dat, for the boxes the animations look up
        return new EntityUpdater(File.ReadAllBytes(Path.Combine(dir, "zx.bum")), heap);
    }

    [Fact]
    public void DeathEffectEndsTheDyingLoop()
    {
        var heap = new EntityHeap();
        var u = Updater(heap);
        heap.Spawn9608(88, 22682, 0, 144, 102);
        int steps = 0;
        for (; steps < 1000 && u.RdCs(16853) == 0; steps++) u.DispatchAll_2172();
        Assert.InRange(steps, 2, 999);
        u.DispatchAll_2172();   // the ended animation frees the effect
        Assert.Equal(0, heap.NUsed);
    }

    [Fact]
    public void ContinueListHoldsOneEntityAndTheStartSignsNone()
    {
        var heap = new EntityHeap();
        var u = Updater(heap);
        var list = u.SpawnList(31888);
        Assert.Single(list);
        for (int i = 0; i < 10; i++) u.DispatchAll_2172();
        Assert.False(list[0].Freed);
        Assert.Empty(u.SpawnList(31824));
    }

    // A shot at (100, 105) flying right into a 20x20 target at (130, 100) whose hit handler is h.
    static (EntityHeap, EntityUpdater, ushort target, ushort shot) ShotAtTarget(ushort h, ushort flags)
    {
        var heap = new EntityHeap();
        var u = Updater(heap);
        ushort t = heap.AllocBlock(58);
        heap.InitDefaults(t, 0, 130, 100);
        heap.Wr16(t + 6, 8805); heap.Wr16(t + 10, h); heap.Wr16(t + 12, flags); heap.Wr16(t + 30, 1);
        heap.Wr16(t + 26, 20); heap.Wr16(t + 28, 20);
        ushort s = heap.AllocBlock(64);
        heap.InitDefaults(s, 0, 100, 105);
        heap.Wr16(s + 6, 36798); heap.Wr16(s + 58, 4); heap.Wr16(s + 62, 0);
        heap.Wr16(s + 26, 8); heap.Wr16(s + 28, 8);
        u.WrCs(0x41EF, 1);
        return (heap, u, t, s);
    }

    // Hit handlers that bounce the shot while the target's byte +48 is clear: Hit_AF9B, Hit_BA20.
    [Theory]
    [InlineData(44955)]
    [InlineData(47648)]
    public void BouncedShotLeavesTheWindow(int handler)
    {
        var (heap, u, t, s) = ShotAtTarget((ushort)handler, 0x2000);
        int cooling = 0;
        for (int i = 0; i < 500 && u.RdCs(0x41EF) != 0; i++)
        {
            // During the cooldown after the bounce the shot takes two steps of its path (up 8) a frame.
            short y = (short)heap.Rd16(s + 16);
            bool cools = heap.Rd16(s + 62) != 0;
            u.DispatchAll_2172();
            if (cools && u.RdCs(0x41EF) != 0) { cooling++; Assert.Equal(y - 16, (short)heap.Rd16(s + 16)); }
        }
        Assert.Equal(0, u.RdCs(0x41EF));
        Assert.True(cooling > 0);
        Assert.True((short)heap.Rd16(t) < 0);   // the target lives on
    }

    // Hit_915B: the flag 0x8000 at +12 kills at once, whatever the hit points at +32.
    [Fact]
    public void ShotKillsATargetWithTheLethalFlagAtOnce()
    {
        var (heap, u, t, _) = ShotAtTarget(37211, 0xA000);
        heap.Wr16(t + 32, 5);
        ushort score = u.RdCs(0x41DD);
        for (int i = 0; i < 20 && u.RdCs(0x41EF) != 0; i++) u.DispatchAll_2172();
        Assert.Equal(score + 100, u.RdCs(0x41DD));
    }

    [Fact]
    public void EverySpawnedTypeRunsOnScripts()
    {
        for (int type = 0; type < 306; type += 2)
        {
            var heap = new EntityHeap();
            var u = Updater(heap);
            u.Difficulty41D7 = 2;
            u.Seg714 = new byte[16];
            u.TileWall8A70 = _ => 1; u.Ground8BF8 = _ => 0;
            ushort p = u.SpawnPlayer(100, 100);
            heap.Wr16(p + 6, 8805);
            u.SpawnObjectEntry(u.Seg714, 4, type, 120, 100);
            for (int step = 0; step < 50; step++)
            {
                u.DispatchAll_2172();
                // A live block's animation (its start, +38) is a written script, not zeros.
                for (int o = 0, size; o < EntityHeap.Size && (size = heap.Rd16(o) & 0x7FF) != 0; o += size)
                {
                    ushort a = heap.Rd16(o + 38);
                    if ((heap.Rd16(o) & 0x8000) != 0 && o != p && a != 0)
                        Assert.True(u.RdCs(a) != 0, $"type {type}: animation {a}");
                }
            }
        }
    }
}
