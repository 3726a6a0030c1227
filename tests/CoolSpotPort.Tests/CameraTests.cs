/*
 * Tests the camera and the block transition on a blank EntityUpdater. The camera must follow the
 * player across a 1600x480 map, stay inside its edges and otherwise centre the player in the
 * 288x160 playfield. Each armed transition must reveal more pixels at every step and all of them
 * after N steps.
 */
using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

public class CameraTests
{
    /// A blank data segment (zx.bum layout: address a at a + 512) whose palette list at 0x4A9C is empty.
    static EntityUpdater Updater()
    {
        // 64 KiB plus the 512-byte offset; the 0xFFFF word at 0x4A9C ends the palette runs at
        // once.
        var zx = new byte[0x10000 + 512];
        zx[0x4A9C + 512] = zx[0x4A9D + 512] = 0xFF;
        return new EntityUpdater(zx, new EntityHeap());
    }

    [Fact]
    public void CameraKeepsPlayerInViewAndInsideMapToTheEdges()
    {
        var u = Updater();
        u.WrCs(16883, 1600);
        u.WrCs(16885, 480);
        ushort p = u.SpawnPlayer(20, 400);
        var cam = new CameraLogic(u);
        cam.Init_14E1();
        // x clamps to the left edge; y = 400 - 88 = 312, below the limit 480 - 160 = 320, so the
        // player sits on the centre row 88.
        Assert.Equal((0, 312), (u.Cam744, u.Cam746));
        // Walks right along the bottom to the map's last column, then up to its top row.
        var path = Enumerable.Range(0, 527).Select(i => (x: 20 + 3 * i, y: 400))
            .Concat(Enumerable.Range(0, 201).Select(i => (x: 1598, y: 400 - 2 * i)));
        // x runs from 20 to 1598 in steps of 3, then y from 400 to 0 in steps of 2; 3496/3498 must
        // hold the player's screen position every step.
        foreach (var (x, y) in path)
        {
            u.Heap.Wr16(p + 14, (ushort)x);
            u.Heap.Wr16(p + 16, (ushort)y);
            cam.Update_1D13();
            Assert.InRange(u.Cam744, 0, 1600 - 288);
            Assert.InRange(u.Cam746, 0, 480 - 160);
            Assert.InRange(x - u.Cam744, 0, 287);
            Assert.InRange(y - u.Cam746, 0, 159);
            Assert.Equal(x - u.Cam744, u.RdCs(3496));
            Assert.Equal(y - u.Cam746, u.RdCs(3498));
        }
        // 1600 - 288 = 1312, with the top row reached.
        Assert.Equal((1312, 0), (u.Cam744, u.Cam746));
        // Away from the edges the player stays at the playfield's centre.
        u.Heap.Wr16(p + 14, 800);
        u.Heap.Wr16(p + 16, 200);
        cam.Update_1D13();
        // 800 - 144 = 656 and 200 - 88 = 112.
        Assert.Equal((656, 112, 144, 88), (u.Cam744, u.Cam746, u.RdCs(3496), u.RdCs(3498)));
    }

    [Fact]
    public void TransitionRevealsEveryPixelAfterNSteps()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Original", "clstab.dat")))
            dir = Path.GetDirectoryName(dir) ?? throw new FileNotFoundException("run stubs/DataGen first");
        var u = Updater();
        var tr = new BlockTransition(u, Path.Combine(dir, "Original"));
        var patterns = new HashSet<ushort>();
        for (int k = 0; k < 3; k++)
        {
            tr.Arm_1FD2();
            // 3464 holds the chosen pattern; three arms must give three distinct ones.
            patterns.Add(u.RdCs(3464));
            Assert.True(tr.Active);
            Assert.Equal(64 / tr.N, tr.Ticks70PerStep);
            int hiddenBefore = int.MaxValue;
            for (int s = 0; s < tr.N; s++)
            {
                Assert.True(tr.Active);
                tr.Step_201C();
                int hidden = 0;
                // The playfield plus the columns either side of it in wide mode.
                for (int y = 0; y < 160; y++)
                    for (int x = -16; x < 400; x++)
                        if (!tr.Revealed(x, y)) hidden++;
                // Each step must hide strictly fewer pixels than the one before.
                Assert.True(hidden < hiddenBefore);
                hiddenBefore = hidden;
            }
            Assert.Equal(0, hiddenBefore);
            Assert.False(tr.Active);
        }
        Assert.Equal(3, patterns.Count);
    }
}
