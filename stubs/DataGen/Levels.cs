// The level files of levels 0-10 (l{world}..., see Stages) and of the bonus levels 11-16 (lb...),
// and the level table in zx.bum that PlayerLogic.LoadLevelParams_13C8 reads.
namespace DataGen;

public static partial class Program
{
    // Level n (0-10) uses the files l{Stages[n]}_... of its stage and l{Stages[n][0]}_... of its
    // world, as PlayerLogic.Stages says; bonus level 11 + k uses lb{k + 1}_... and lb_....
    static readonly string[] Stages = { "1a", "1b", "2a", "2b", "3a", "3b", "4a", "5a", "5b", "6a", "8a" };
    // Sprite set ([1888]) of each world: the sets 0-6 of SpriteBank's per-mode file lists.
    static readonly Dictionary<char, int> WorldSet = new() { ['1'] = 0, ['2'] = 1, ['3'] = 2, ['4'] = 3, ['5'] = 4, ['6'] = 5, ['8'] = 6 };
    // Tile counts of each world's _blk.pac, as Program's --test-tiles expects them.
    static readonly Dictionary<char, int> WorldTiles = new() { ['1'] = 271, ['2'] = 205, ['3'] = 234, ['4'] = 150, ['5'] = 324, ['6'] = 286, ['8'] = 329 };

    static (int Cols, int Rows) MapSize(int level) => level == 0 ? (256, 55) : level < 11 ? (128, 40) : (96, 30);

    static partial void WriteLevels(string dir)
    {
        void Put(string name, byte[] data) => File.WriteAllBytes(Path.Combine(dir, name), data);
        foreach (var (w, tiles) in WorldTiles)
        {
            WriteWorld(Put, "l" + w, tiles, 0);
            // Parallax (ParallaxBg): a 4-byte header (width, height in cells), then one word per
            // cell whose low byte is a 256-byte block of pblk; here bands of two blocks.
            var pmap = new byte[4 + 2 * 32 * 16];
            W(pmap, 0, 32); W(pmap, 2, 16);
            for (int i = 0; i < 32 * 16; i++) pmap[4 + 2 * i] = (byte)(i / 32 / 4 % 2);
            Put($"l{w}_pmap.pac", Pac(pmap));
            Put($"l{w}_pblk.pac", Pac(Enumerable.Repeat((byte)(17 + WorldSet[w]), 256).Concat(Enumerable.Repeat((byte)(45 - WorldSet[w]), 256)).ToArray()));
        }
        // The shared bonus tile set must end its last tile at 87652, as --test-bonus-levels checks.
        WriteWorld(Put, "lb", 430, 87652);
        for (int level = 0; level <= 16; level++)
        {
            string s = level < 11 ? "l" + Stages[level] : "lb" + (level - 10);
            var (cols, rows) = MapSize(level);
            int g = rows - 6; // first ground row
            var map = new byte[4 + 2 * cols * rows];
            var fmap = new byte[cols * rows];
            W(map, 0, cols); W(map, 2, rows);
            // Cell (c, r) gets tile t (1 ground, 2 platform, 3 wall) and collision shape 1.
            void Cell(int c, int r, int t) { W(map, 4 + 2 * (r * cols + c), t); fmap[r * cols + c] = 1; }
            for (int c = 0; c < cols; c++)
                for (int r = g; r < rows; r++) Cell(c, r, 1);
            for (int r = 0; r < g; r++) { Cell(0, r, 3); Cell(cols - 1, r, 3); }
            for (int r = g - 4; r < g; r++) Cell(44, r, 3);
            for (int c = 0; c < 6; c++) { Cell(12 + c, g - 3, 2); Cell(20 + c, g - 6, 2); Cell(28 + c, g - 9, 2); }
            Put(s + "_map.pac", Pac(map));
            Put(s + "_fmap.pac", Pac(fmap));
            // Object table (ObjectTable.Expand): per column a column word, then one word per
            // object by rising row, (type / 2) << 8 | row, ended by FFFF; a column word FFFF ends
            // the table. Spots (type 6) over the platforms, the enemies of types 4, 86 and 14 and
            // the bonus pickup of type 288; a spot high in column 8, in --test-obt's window (rows 20-34).
            var obt = new List<byte>();
            void Obt(params int[] words) { foreach (int v in words) { obt.Add((byte)v); obt.Add((byte)(v >> 8)); } }
            int O(int type, int row) => (type / 2) << 8 | row;
            Obt(8, O(6, 20), 0xFFFF, 14, O(6, g - 4), 0xFFFF, 16, O(288, g - 4), 0xFFFF, 22, O(6, g - 7), O(4, g - 2), 0xFFFF,
                30, O(6, g - 10), O(86, g - 2), 0xFFFF, 52, O(14, g - 8), 0xFFFF, 0xFFFF);
            Put(s + "_obt.obt", obt.ToArray());
            // Nothing in src parses the bonus levels' .spe files; LoadLevel only opens them.
            if (level >= 11) Put(s + "_spe.spe", Array.Empty<byte>());
        }
    }

    /// <summary>The files a world's stages share: tiles, palette and collision heights.</summary>
    static void WriteWorld(Action<string, byte[]> put, string w, int count, int lastEnd)
    {
        // Tiles (LevelGfx.DecodeTile): 8 bytes per tile (format, data start as low 4 bits and
        // paragraph, row mask), then the data. Each tile is one colour in format 1: per row a
        // 16-bit mask of its opaque pixels, then one byte per pixel set. A full tile takes 288
        // bytes; with lastEnd the pixels are cut so the last tile ends there.
        int start = 8 * count + 8, total = lastEnd == 0 ? 288 * count : lastEnd - start;
        var blk = new List<byte>(new byte[start]);
        for (int t = 0; t < count; t++)
        {
            int s = blk.Count, px = total / count + (t < total % count ? 1 : 0) - 32;
            blk[8 * t] = 1; blk[8 * t + 2] = (byte)(s & 15); blk[8 * t + 4] = (byte)(s >> 4); blk[8 * t + 5] = (byte)(s >> 12);
            for (int r = 0; r < 16; r++)
            {
                int n = Math.Clamp(px - 16 * r, 0, 16), mask = 0xFFFF << (16 - n);
                blk.Add((byte)mask); blk.Add((byte)(mask >> 8));
                for (int k = 0; k < n; k++) blk.Add((byte)(1 + (t * 5 + w[^1]) % 63));
            }
        }
        put(w + "_blk.pac", Pac(blk.ToArray()));
        // Palette (Palette.FromBytes): 256 RGB triples of 6-bit values, 64 distinct colours.
        var rgb = new byte[768];
        for (int i = 0; i < 768; i++) rgb[i] = (byte)((i / 3 >> 2 * (i % 3) & 3) * 21);
        put(w + "_rgb.rgb", rgb);
        // Collision heights (LevelCollision): 16 per shape; shape 1 is solid from the tile top.
        put(w + "_con.con", Enumerable.Repeat((byte)1, 16).ToArray());
    }

    static void W(byte[] b, int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }

    static partial void FillZxLevels()
    {
        // 57344 (past every address the code names): 8 bytes per level 0-16, read by
        // PlayerLogic.LoadLevelParams_13C8 and Reset_140A: start X and Y (16867/16869; the foot,
        // Y + 31, 2 pixels above the ground), level time in seconds (16859) and sprite set (1888).
        for (int level = 0; level <= 16; level++)
        {
            int a = 57344 + 8 * level, g = MapSize(level).Rows - 6;
            W16(a, 124);
            W16(a + 2, g * 16 - 33);
            W16(a + 4, level < 11 ? 300 : 120);
            W16(a + 6, level < 11 ? WorldSet[Stages[level][0]] : 7);
        }
    }
}
