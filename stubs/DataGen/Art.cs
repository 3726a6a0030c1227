// Placeholder art: the sprite banks (SpriteBank, XunSprite), att.dat and fram.dat, the fonts
// (cset.xun, bbc.chr), the menu palette and backgrounds (MenuBackground, LauncherAssets), jamie.jam
// and paranoia.dat. Sprites are boxes of one colour, tiles one colour, glyphs filled boxes.
using System.Text;

namespace DataGen;

public static partial class Program
{
    // Frames per file of SpriteBank.Files, 571 in all (the common count the self-test checks):
    // 0..7 the HUD helmet, 8 the HUD panel, 9..341 the player (att.dat), 342.. the fram.dat parts,
    // 368.. the HUD digits (ascii.xun).
    static readonly int[] ArtCommon = { 8, 1, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 25, 26, 64, 35, 35, 35, 34 };
    static readonly string[] ArtCommonFiles =
    [
        "energy.xun", "panel.xis", "cs1x9.xis", "cs10.xun", "cs11x16.xis", "cs17.xun", "cs18.xis",
        "cs19x22.xun", "cs28x32.xis", "cs33.xun", "cs34x39.xis", "cs40x42.xun", "cs43x46.xis",
        "cs49.xun", "csxtra.xun", "ascii.xun", "comab.xis", "comcde.xun", "comfgh.xis", "comijklm.xun",
    ];
    // Frames the level files add per sprite set ([0x760] = 0..7): the self-test's counts less 571.
    static readonly int[] ArtSetFrames = { 40, 62, 48, 65, 73, 0, 68, 40 };
    const int ArtFramEntries = 8192, ArtParts = 571 - 342;

    static (int W, int H) ArtCommonSize(int file) => file switch
    {
        0 => (16, 24), 1 => (288, 32), < 14 => (24, 32), 15 => (12, 14), _ => (16, 16),
    };

    /// <summary>Level sprite files of a set: two files (a .xun and a .xis), none for set 5.</summary>
    static (string Name, int Count)[] ArtSetFiles(int set)
    {
        int n = ArtSetFrames[set];
        string p = "spr" + (set == 7 ? "b" : set.ToString());
        return n == 0 ? [] : [(p + "a.xun", n / 2), (p + "b.xis", n - n / 2)];
    }

    /// <summary>256 colours of 6 bits: 0 black, then 8 colours in turn (dark grey, blue, green,
    /// cyan, red, magenta, yellow, white).</summary>
    public static byte[] ArtPalette()
    {
        var p = new byte[768];
        for (int i = 1; i < 256; i++)
            for (int c = 0; c < 3; c++) p[3 * i + c] = (byte)((i & (4 >> c)) != 0 ? 63 : 16);
        return p;
    }

    static void ArtU16(List<byte> o, int v) { o.Add((byte)v); o.Add((byte)(v >> 8)); }

    /// <summary>A sprite file of n frames w×h; pixel(x, y) gives the colour. .xun: 4-bit
    /// rows padded to 4 pixels in one RLE stream; .xis: each frame packed on its own, by columns.</summary>
    static void ArtSprites(string path, int n, int w, int h, Func<int, int, int> pixel)
    {
        bool xis = path.EndsWith(".xis");
        var o = new List<byte>();
        ArtU16(o, 6 + 6 * n); ArtU16(o, n); ArtU16(o, xis ? 5 : 0);
        var data = new List<byte>();
        for (int f = 0; f < n; f++)
        {
            var px = new List<byte>();
            if (xis)
                for (int x = 0; x < w; x++) for (int y = 0; y < h; y++) px.Add((byte)pixel(x, y));
            else
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < 4 * ((w + 3) / 4); x += 2)
                        px.Add((byte)((x < w ? pixel(x, y) : 0) << 4 | (x + 1 < w ? pixel(x + 1, y) : 0)));
            int start = data.Count;
            if (xis) data.Add(0x40);   // mask: 0x40 marks a 14-bit run length
            for (int i = 0; i < px.Count;)
            {
                int r = 1;
                while (i + r < px.Count && px[i + r] == px[i] && r < (xis ? 0x4000 : 128)) r++;
                if (xis) data.AddRange([(byte)(0x40 | (r - 1) >> 8), (byte)(r - 1)]);
                else data.Add((byte)(r == 1 ? 0x80 : r - 1));   // one byte as a literal, else a copy run
                data.Add(px[i]);
                i += r;
            }
            ArtU16(o, w); ArtU16(o, h); ArtU16(o, xis ? data.Count - start : px.Count);
        }
        if (!xis) data.Add(0);
        File.WriteAllBytes(path, [.. o, .. data]);
    }

    static void ArtBoxes(string dir, string name, int n, int w, int h, int colour)
        => ArtSprites(Path.Combine(dir, name), n, w, h, (_, _) => colour);

    /// <summary>A .pam map (width, height, 16-bit cells) packed as PacDecode reads.</summary>
    static byte[] ArtMap(int w, int h, Func<int, int, int> cell)
    {
        var o = new List<byte>();
        ArtU16(o, w); ArtU16(o, h);
        for (int r = 0; r < h; r++) for (int c = 0; c < w; c++) ArtU16(o, cell(r, c));
        return Pac([.. o]);
    }

    static partial void WriteArt(string dir)
    {
        string P(string f) => Path.Combine(dir, f);
        byte[] pal = ArtPalette();
        File.WriteAllBytes(P("li_rgb.rgb"), pal);

        for (int i = 0; i < ArtCommon.Length; i++)
        {
            var (w, h) = ArtCommonSize(i);
            ArtBoxes(dir, ArtCommonFiles[i], ArtCommon[i], w, h, i == 1 ? 8 : 1 + i % 7);
        }
        foreach (var f in new[] { "sprta.xis", "sprtb.xis", "bottle.xun", "spr5b.xis" }) ArtBoxes(dir, f, 40, 16, 16, 6);
        for (int s = 0; s < 8; s++)
            foreach (var (f, n) in ArtSetFiles(s)) ArtBoxes(dir, f, n, f.EndsWith(".xun") ? 16 : 24, 16, 2 + s % 6);

        // att.dat: per player frame id (x, y - 1): the box's top left at the player's position.
        var att = new List<byte>();
        for (int i = 0; i < ArtFramEntries; i++) { ArtU16(att, 0); ArtU16(att, -1); }
        File.WriteAllBytes(P("att.dat"), [.. att]);

        // fram.dat: per entry (part list, box); entry f shows part f % 229 (a common frame),
        // centred above its position. Boxes hold 256 four times until the game computes them.
        int parts = 4 * ArtFramEntries, boxes = parts + 8 * ArtParts;
        var fram = new List<byte>();
        for (int f = 0; f < ArtFramEntries; f++) { ArtU16(fram, parts + 8 * (f % ArtParts)); ArtU16(fram, boxes + 8 * (f % ArtParts)); }
        for (int id = 0, file = 0, end = ArtCommon[0]; id < ArtParts; id++)
        {
            while (id + 342 >= end) end += ArtCommon[++file];   // the file holding frame id + 342
            var (w, h) = ArtCommonSize(file);
            ArtU16(fram, id); ArtU16(fram, -w / 2); ArtU16(fram, -h); ArtU16(fram, 0xFFFF);
        }
        for (int i = 0; i < 4 * ArtParts; i++) ArtU16(fram, 256);
        File.WriteAllBytes(P("fram.dat"), [.. fram]);

        // cset.xun: the menu font, one 8×8 glyph per character of MenuFont's table, a 7×7 box.
        ArtSprites(P("cset.xun"), 59, 8, 8, (x, y) => x < 7 && y < 7 ? 7 : 0);
        // bbc.chr: 1-bit 8×8 glyphs from code 32 to 127; space blank, the rest a 7×7 box.
        File.WriteAllBytes(P("bbc.chr"), Enumerable.Range(0, 96 * 8).Select(i => (byte)(i < 8 || i % 8 == 7 ? 0 : 0xFE)).ToArray());

        // li_nsky: raw 256-byte tiles (sky, cloud, two water colours) and an 18×12 map.
        File.WriteAllBytes(P("li_nsky.pac"), Pac([.. new[] { 1, 7, 3, 1 }.SelectMany(c => Enumerable.Repeat((byte)c, 256))]));
        File.WriteAllBytes(P("li_nsky.pam"), ArtMap(18, 12, (r, c) => r >= 9 ? 2 + (r + c) % 2 : r == 2 && c % 6 < 3 ? 1 : 0));
        // Foreground layers: LevelGfx tiles, tile k solid colour k (8-byte entries: format 0 raw,
        // data offset, 0, mask 0xFFFF = two bytes a row; 4 bytes, then 32 bytes a tile). Grass
        // below row 7 and a sign box; newa covers the sky too.
        var blk = new List<byte>();
        for (int k = 0; k < 8; k++) { ArtU16(blk, 0); ArtU16(blk, 68 + 32 * k); ArtU16(blk, 0); ArtU16(blk, 0xFFFF); }
        blk.AddRange(new byte[4]);
        for (int k = 0; k < 8; k++) blk.AddRange(Enumerable.Repeat((byte)k, 32));
        foreach (var name in new[] { "sign", "newa" })
        {
            File.WriteAllBytes(P($"li_{name}.pac"), Pac([.. blk]));
            File.WriteAllBytes(P($"li_{name}.pam"), ArtMap(18, 12,
                (r, c) => r >= 7 ? 2 : r is >= 2 and <= 4 && c is >= 6 and <= 11 ? 6 : name == "newa" ? 1 : 0));
        }

        // jamie.jam: 16-byte header with the data offset (after the palette) at 14, the palette,
        // then 320×200 pixels in 14-bit runs: a yellow box on black, 0 ends.
        var jam = new List<byte>(new byte[14]);
        ArtU16(jam, 768);
        jam.AddRange(pal);
        void Run(int n, int v) { jam.AddRange([(byte)(0x40 | (n - 1) >> 8), (byte)(n - 1), (byte)v]); }
        for (int y = 0; y < 200; y++)
            if (y is >= 70 and < 130) { Run(100, 0); Run(120, 6); Run(100, 0); }
            else Run(320, 0);
        jam.Add(0);
        File.WriteAllBytes(P("jamie.jam"), [.. jam]);

        // paranoia.dat: the intro text, DOS lines ended by 0x1A.
        File.WriteAllText(P("paranoia.dat"), "placeholder data\r\n\r\nnot the original files\r\n\x1A", Encoding.Latin1);
        // janet.dat: no code reads it; GameFiles.Check only needs it to exist.
        File.WriteAllBytes(P("janet.dat"), []);
    }

    /// <summary>Per sprite set a word pointing to its file names (each ended by 0, the list by an
    /// empty one). SpriteBank.LevelFileNames reads the words at file offset 3845 (address 3333) and
    /// adds 0x200 to them, so both are addresses; the names are kept at 3600 on.</summary>
    static partial void FillZxArt()
    {
        int a = 3600;
        for (int s = 0; s < 8; s++)
        {
            W16(3845 - 512 + 2 * s, a);
            foreach (var (f, _) in ArtSetFiles(s))
            {
                foreach (char ch in f) W8(a++, ch);
                W8(a++, 0);
            }
            W8(a++, 0);
        }
    }
}
