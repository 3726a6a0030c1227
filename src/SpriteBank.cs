using Raylib_cs;
namespace CoolSpotPort;

/// <summary>All sprite frames of the common files followed by the level's or the menu's files,
/// plus the fram.dat part lists and att.dat player offsets.</summary>
public sealed class SpriteBank
{
    /// <summary>Number of common files always loaded first.</summary>
    public const int CommonFileCount = 20;

    /// <summary>Number of frames the common files hold.</summary>
    public int CommonCount;
    public readonly List<SpriteFrame> Frames = [];

    /// <summary>Offset from a fram.dat part id to its frame index.</summary>
    public const int FramIdBase = 342;
    /// <summary>Offset from a player frame id to its frame index.</summary>
    public const int PlayerBase = 9;

    /// <summary>Per-level sprite file names listed in zx.bum for a mode (0..7): a little-endian
    /// offset table at 3845 points past 0x200 to null-terminated paths, ended by an empty one;
    /// only the file name part is kept.</summary>
    public static string[] LevelFileNames(byte[] zxFile, int mode760)
    {
        var names = new List<string>();
        if (mode760 is < 0 or > 7)
        {
            return [.. names];
        }

        // Each mode has a 2-byte entry in the table. For example, mode 2 reads bytes 3849 and
        // 3850, and the path list starts 0x200 past that value.
        int o = Entities.CsToFile + (zxFile[3845 + 2 * mode760] | zxFile[3845 + 2 * mode760 + 1] << 8);
        while (zxFile[o] != 0)
        {
            int nul = Array.IndexOf(zxFile, (byte)0, o);
            string s = System.Text.Encoding.Latin1.GetString(zxFile, o, nul - o);
            // With no backslash, LastIndexOf gives -1, so the whole string is kept.
            names.Add(s[(s.LastIndexOf('\\') + 1)..]);
            o = nul + 1;
        }

        return [.. names];
    }

    internal static readonly string[] Files =
    [
        "energy.xun", "panel.xis", "cs1x9.xis", "cs10.xun", "cs11x16.xis", "cs17.xun", "cs18.xis",
        "cs19x22.xun", "cs28x32.xis", "cs33.xun", "cs34x39.xis", "cs40x42.xun", "cs43x46.xis",
        "cs49.xun", "csxtra.xun", "ascii.xun", "comab.xis", "comcde.xun", "comfgh.xis", "comijklm.xun",
    ];

    public SpriteBank(string originalDir, bool menu = false)
    {
        for (int i = 0; i < CommonFileCount; i++)
        {
            Frames.AddRange(XunSprite.Load(Path.Combine(originalDir, Files[i])));
        }

        // SetLevelSprites cuts back to this count, so the common frames must be loaded before it
        // is recorded.
        CommonCount = Frames.Count;
        // The menu screens append their own files instead of the first level's.
        if (menu)
        {
            foreach (var f in MenuFiles)
            {
                Frames.AddRange(XunSprite.Load(Path.Combine(originalDir, f)));
            }
        }
        else
        {
            SetLevelSprites(originalDir, 0);
        }

        Att = File.ReadAllBytes(Path.Combine(originalDir, "att.dat"));
        Fram = File.ReadAllBytes(Path.Combine(originalDir, "fram.dat"));
    }

    public readonly byte[] Fram;
    public readonly byte[] Att;

    public static readonly string[] MenuFiles = ["sprta.xis", "sprtb.xis", "bottle.xun", "spr5b.xis"];

    /// <summary>Replace the frames after the common files with those of the files zx.bum lists for
    /// the mode.</summary>
    public void SetLevelSprites(string originalDir, int mode760)
    {
        // The old level frames must go first. Otherwise the new ones would land after them and
        // shift every level frame index.
        Frames.RemoveRange(CommonCount, Frames.Count - CommonCount);
        foreach (var f in LevelFileNames(File.ReadAllBytes(Path.Combine(originalDir, "zx.bum")), mode760))
        {
            Frames.AddRange(XunSprite.Load(Path.Combine(originalDir, f)));
        }
    }

    /// <summary>Parts of a fram.dat entry: a 16-bit start offset per entry, then 6-byte records
    /// (id, x offset, height delta) up to an id of 0xFFFF.</summary>
    public IEnumerable<(SpriteFrame? Frame, int XOff, int YOff)> FramParts(ushort word)
    {
        // Only the low 13 bits select the entry. The top three bits are ignored.
        int f = word & 8191;
        if (4 * f + 1 >= Fram.Length)
        {
            yield break;
        }

        int si = Fram[4 * f] | Fram[4 * f + 1] << 8;
        // Only complete 6-byte records are read. A truncated tail ends the list as if 0xFFFF had
        // been found.
        while (si + 5 < Fram.Length)
        {
            int id = Fram[si] | Fram[si + 1] << 8;
            if (id == 0xFFFF)
            {
                break;
            }

            int xoff = (short)(Fram[si + 2] | Fram[si + 3] << 8);
            int dy = (short)(Fram[si + 4] | Fram[si + 5] << 8);
            si += 6;
            // For example, part id 5 is frame 347. An id past the loaded frames yields a null
            // frame and does not stop the list.
            int idx = id + FramIdBase;
            yield return (idx < Frames.Count ? Frames[idx] : null, xoff, dy);
        }
    }

    /// <summary>Player frame with its att.dat (xoff, yoff + 1); bit 15 = horizontal mirror.</summary>
    public bool Player(ushort v4233, out SpriteFrame? frame, out bool flip, out int xOff, out int yOff)
    {
        int id = v4233 & 8191;
        flip = (v4233 & 0x8000) != 0;
        xOff = (short)(Att[4 * id] | Att[4 * id + 1] << 8);
        // X and Y offsets are signed 16-bit values.
        yOff = (short)(Att[4 * id + 2] | Att[4 * id + 3] << 8) + 1;
        int idx = id + PlayerBase;
        frame = idx < Frames.Count ? Frames[idx] : null;
        // When the frame index is out of range, the result is false, but flip and the offsets are
        // still set.
        return frame is not null;
    }
}
