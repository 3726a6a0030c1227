/*
 * These tests read the placeholder data in Original/ through the game's own loaders. They cover
 * the folder check, loading the sprite bank for each sprite set, and decoding the menu background
 * layers. Each test finds Original/ with the same upward search. Changes are made only in
 * temporary copies, so the shared data stays intact for the other tests.
 */
using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

/// The placeholder files stubs/DataGen writes into Original/, read through the game's own loaders.
public class DataTests
{
    /// <summary>
    /// Walks up from the test binary's directory, one parent at a time, until one holds Original/,
    /// and throws at the filesystem root.
    /// </summary>
    static string Original()
    {
        string? d = AppContext.BaseDirectory;
        while (d is not null && !Directory.Exists(Path.Combine(d, "Original"))) d = Path.GetDirectoryName(d);
        return Path.Combine(d ?? throw new DirectoryNotFoundException("run stubs/DataGen first"), "Original");
    }

    [Fact]
    public void GameFilesCheckAcceptsTheFolderAndNamesARemovedFile()
    {
        string dir = Original();
        // An empty result means every required file is present.
        Assert.Equal("", GameFiles.Check(dir));
        // Works on a temporary copy so that deleting a file never touches the shared Original/
        // folder.
        string copy = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in Directory.GetFiles(dir)) File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
        File.Delete(Path.Combine(copy, "fram.dat"));
        Assert.Contains("fram.dat", GameFiles.Check(copy));
    }

    [Fact]
    public void SpriteBankLoadsEverySpriteSet()
    {
        string dir = Original();
        var bank = new SpriteBank(dir);
        Assert.Equal(571, bank.CommonCount);
        // The counts the level self-test expects per [0x760]; set 7 (bonus levels) adds frames.
        int[] expected = { 611, 633, 619, 636, 644, 571, 639 };
        // The loop runs to 7 but expected has only indices 0 to 6; the conditional checks set 7
        // first, so expected[7] is never read.
        for (int set = 0; set <= 7; set++)
        {
            bank.SetLevelSprites(dir, set);
            Assert.True(set == 7 ? bank.Frames.Count > 571 : bank.Frames.Count == expected[set], $"set {set}: {bank.Frames.Count}");
        }
        // Each frame's pixel array must match its dimensions exactly, or drawing would read past
        // it or leave it short.
        Assert.All(bank.Frames, f => Assert.Equal(f.Width * f.Height, f.Pixels.Length));
        // Every fram.dat entry shows a loaded frame; a player frame has its att.dat offsets.
        foreach (ushort f in new ushort[] { 0, 229, 8191 })
            Assert.All(bank.FramParts(f), p => Assert.NotNull(p.Frame));
        Assert.True(bank.Player(0, out var pf, out _, out _, out _));
        Assert.Equal(32, pf!.Height);
        // The menu flag loads extra frames on top of the 571 common ones.
        Assert.True(new SpriteBank(dir, menu: true).Frames.Count > 571);
    }

    [Fact]
    public void MenuBackgroundFilesDecode()
    {
        string dir = Original();
        string outDir = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(0, LauncherAssets.Generate(dir, outDir));
        Assert.True(File.Exists(Path.Combine(outDir, "launcher_font.png")));
        // The foreground layers MenuBackground draws: every cell's tile inside the tile data.
        foreach (var name in new[] { "sign", "newa" })
        {
            var g = new LevelGfx { Blk = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(dir, $"li_{name}.pac"))) };
            var map = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(dir, $"li_{name}.pam")));
            // The width and height each come from a little-endian 16-bit pair at the start of the
            // decoded map.
            g.SetMap(map, map[0] | map[1] << 8, map[2] | map[3] << 8);
            // At 16 pixels per cell, this means 18 columns by 12 rows.
            Assert.Equal((288, 192), (g.Cols * 16, g.Rows * 16));
            // Masking with 0x3FF keeps the low ten bits of each cell as the tile index; the
            // 256-entry scratch buffers fit one 16-by-16 tile.
            Assert.All(g.Cells, c => Assert.True(g.DecodeTile(c & 0x3FF, false, false, new byte[256], new bool[256], out _, out _)));
        }
    }
}
