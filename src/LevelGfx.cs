namespace CoolSpotPort;

// Per-cell background tile decoding for one level's BG layer.
public sealed class LevelGfx
{
    public byte[] Blk = Array.Empty<byte>();
    public byte[] Rgb = Array.Empty<byte>();
    public byte[] PMap = Array.Empty<byte>();
    public byte[] PBlk = Array.Empty<byte>();
    public ushort[] Cells = Array.Empty<ushort>();
    public int Cols, Rows;

    // SetMap(): reads the 16-bit cell ids after a 4-byte header and sets
    // bit 15 of each id whose bit 14 is clear.
    public void SetMap(byte[] map, int cols, int rows)
    {
        Cols = cols; Rows = rows;
        Cells = new ushort[cols * rows];
        for (int i = 0; i < Cells.Length; i++)
        {
            int id = map[4 + 2 * i] | (map[5 + 2 * i] << 8);
            // Little-endian; map must hold at least 4 + 2*cols*rows bytes. Example: id 0x0012
            // becomes 0x8012, while 0x4012 stays unchanged.
            int hv = (id & 0x4000) ^ 0x4000;
            Cells[i] = (ushort)(id | (hv << 1));
        }
    }

    // m_tileCount from the blk header: blk[4:2] * 16 + blk[2:2]
    public int TileCount
    {
        get
        {
            if (Blk.Length < 8) return 0;
            // Example: Blk[4..5]=2 and Blk[2..3]=36 give 68, so (68-4)/8 = 8 tiles.
            int start = (Blk[4] | Blk[5] << 8) * 16 + (Blk[2] | Blk[3] << 8);
            return (start - 4) / 8;
        }
    }

    // Decodes one tile into px[256] (palette indices) and opaque[256],
    // returning the blk data span start and end.
    public bool DecodeTile(int tile, bool hflip, bool vflip, byte[] px, bool[] opaque,
        out int start, out int end)
    {
        int t = tile * 8;
        // Signed, so any format with bit 15 set takes the raw path, as does zero.
        short format = (short)(Blk[t] | Blk[t + 1] << 8);
        int rOff = Blk[t + 2] | Blk[t + 3] << 8, rStart = Blk[t + 4] | Blk[t + 5] << 8;
        int mask = Blk[t + 6] | Blk[t + 7] << 8;
        int s = rStart * 16 + rOff;
        start = s;

        Array.Clear(opaque);
        for (int row = 0; row < 16; row++)
        {
            // Mask bit 15 is row 0.
            bool skip = (mask & (0x8000 >> row)) != 0;
            int drow = vflip ? 15 - row : row;
            for (int k = 0; k < 16; k++)
            {
                int lx = hflip ? 15 - k : k, i = drow * 16 + lx;
                if (format <= 0)
                {
                    // raw rows: every pixel is opaque
                    px[i] = skip ? Blk[s + (k & 1)] : Blk[s + k];
                    opaque[i] = true;
                }
                else if (skip)
                {
                    px[i] = Blk[s + k];
                    opaque[i] = true;
                }
            }
            // advance source
            if (format <= 0) { s += skip ? 2 : 16; continue; }
            if (skip) { s += 16; continue; }
            // palette-RLE: u16 mask + payload bytes for set bits
            int ppMask = Blk[s] | Blk[s + 1] << 8; s += 2;
            // Pixels whose bit is clear stay transparent and keep their previous px value.
            for (int k = 0; k < 16; k++)
                if ((ppMask & (0x8000 >> k)) != 0)
                {
                    int lx = hflip ? 15 - k : k, i = drow * 16 + lx;
                    px[i] = Blk[s++];
                    opaque[i] = true;
                }
        }
        end = s;
        return s <= Blk.Length;
    }
}
