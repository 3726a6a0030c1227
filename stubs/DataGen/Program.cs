// Stand-in: writes placeholder files in the formats the game's code parses, for the original
// game's data files, which are not shipped. These are not the data: the art is blank (boxes and
// tiles of one colour), the levels and tables are the least that lets the code run.
namespace DataGen;

public static partial class Program
{
    public static int Main(string[] args)
    {
        string dir = Path.GetFullPath(args.Length > 0 ? args[0] : "Original");
        Directory.CreateDirectory(dir);
        WriteArt(dir);
        WriteLevels(dir);
        FillZx();
        FillZxLevels();
        FillZxPlayer();
        FillZxCamera();
        FillZxArt();
        FillZxMenu();
        // zx.bum: a 512-byte header, then the data segment (address a at file offset a + 512).
        File.WriteAllBytes(Path.Combine(dir, "zx.bum"), new byte[512].Concat(Zx).ToArray());
        WriteSound(dir);
        WriteTransition(dir);
        WriteMenu(dir);
        Console.WriteLine($"placeholder data written to {dir}");
        return 0;
    }

    // Each group of files is written in a file of its own.
    static partial void WriteArt(string dir);
    static partial void WriteLevels(string dir);
    // The data segment the code reads by address (RdCs), filled by the groups that read it.
    public static readonly byte[] Zx = new byte[0x10000];
    static partial void FillZx();
    static partial void FillZxLevels();
    static partial void FillZxPlayer();
    static partial void FillZxCamera();
    static partial void FillZxArt();
    static partial void FillZxMenu();

    public static void W8(int a, int v) => Zx[a] = (byte)v;
    public static void W16(int a, int v) { Zx[a] = (byte)v; Zx[a + 1] = (byte)(v >> 8); }
    static partial void WriteSound(string dir);
    static partial void WriteTransition(string dir);
    static partial void WriteMenu(string dir);

    /// <summary>Packs data in the scheme PlayerLogic.PacDecode reads: length, then literal runs and repeats.</summary>
    public static byte[] Pac(byte[] data)
    {
        var o = new List<byte>(BitConverter.GetBytes(data.Length));
        int i = 0;
        while (i < data.Length)
        {
            int run = 1;
            while (i + run < data.Length && run < 130 && data[i + run] == data[i]) run++;
            if (run >= 3) { o.Add((byte)(0x80 | (run - 3))); o.Add(data[i]); i += run; continue; }
            int start = i, n = 0;
            while (i < data.Length && n < 128 && !(i + 2 < data.Length && data[i] == data[i + 1] && data[i] == data[i + 2])) { i++; n++; }
            o.Add((byte)(n - 1));
            for (int k = start; k < i; k++) o.Add(data[k]);
        }
        return o.ToArray();
    }
}
