using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

/// Level loading (PlayerLogic.LoadLevel) through GameState on the files stubs/DataGen writes.
public class LevelTests
{
    static string Orig()
    {
        string d = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "Original"))) d = Path.GetDirectoryName(d)!;
        GameFiles.Set(Path.Combine(d, "Original"));
        return Path.Combine(d, "Original");
    }

    [Fact]
    public void LoadsANormalAndABonusLevel()
    {
        string orig = Orig();
        var g = new GameState(Path.Combine(orig, "zx.bum"), 0, 2);
        EntityUpdater u = g.Updater;
        Assert.Equal(2, u.RdCs(16857));
        Assert.Equal((128, 40), (g.Logic.Gfx.Cols, g.Logic.Gfx.Rows));
        // The camera keeps inside the map's size in pixels.
        Assert.Equal((128 * 16, 40 * 16), (u.RdCs(16883), u.RdCs(16885)));
        Assert.Equal((124, 34 * 16 - 33), (u.RdCs(16867), u.RdCs(16869)));
        Assert.Equal((124f, 34 * 16 - 33f), (g.CurrentX, g.CurrentY));
        Assert.Equal(1, u.RdCs(1888));
        Assert.True(g.Logic.Gfx.PMap.Length > 4);

        var files = g.Logic.LoadLevel(orig, 13);
        Assert.Equal(new[] { "lb_blk.pac", "lb_rgb.rgb", "lb_con.con", "lb3_map.pac", "lb3_fmap.pac", "lb3_obt.obt", "lb3_spe.spe" }, files);
        Assert.Equal((96, 30, 7, 13), (g.Logic.Gfx.Cols, g.Logic.Gfx.Rows, (int)u.RdCs(1888), (int)u.RdCs(16857)));
        Assert.Empty(g.Logic.Gfx.PMap);
        // The object table is refilled in the array the updater was given.
        Assert.Same(u.Seg714, g.Logic.Seg714);
        var found = ObjectTable.Sweep(g.Logic.Seg714, 352, 300, out bool err);
        Assert.False(err);
        Assert.Contains(found, e => e.tipo == 86);
    }

    [Fact]
    public void ResetRestoresTheLevelTime()
    {
        // Levels 0-10 get 300 s and the bonus levels 120 s in the generated level table.
        var g = new GameState(Path.Combine(Orig(), "zx.bum"), 0, 12);
        g.Updater.WrCs(16859, 0);
        g.Logic.Reset_140A();
        Assert.Equal(120, g.Updater.RdCs(16859));
    }
}
