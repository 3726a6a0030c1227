// Sound: nams.dat (one effect name a line) with its .xed effects (VOC files, a short tone each) and
// mus.bum (a 0x200-byte header, then MusDriver's 64 KB image with its tables, instruments, songs
// and OPL effects). Addresses below are MusDriver's image offsets.
namespace DataGen;

public static partial class Program
{
    const int Effects = 44;             // ids 0..43 (the highest the code plays is 42)

    static partial void WriteSound(string dir)
    {
        // Four tones (220, 330, 440 and 660 Hz at 11111 Hz, 400 samples fading out); the names cycle over them.
        for (int t = 0; t < 4; t++)
        {
            var voc = new List<byte>(System.Text.Encoding.ASCII.GetBytes("Creative Voice File\x1A"));
            voc.AddRange(new byte[] { 0x1A, 0, 0x0A, 0x01, 0x29, 0x11, 1 });
            voc.AddRange(BitConverter.GetBytes(402).Take(3));
            voc.AddRange(new byte[] { 256 - 90, 0 });
            for (int i = 0; i < 400; i++)
                voc.Add((byte)(128 + 100 * (400 - i) / 400 * Math.Sin(2 * Math.PI * 220 * (1 + t / 2.0) * i / 11111)));
            voc.Add(0);
            File.WriteAllBytes(Path.Combine(dir, $"tone{t}.xed"), voc.ToArray());
        }
        File.WriteAllLines(Path.Combine(dir, "nams.dat"), Enumerable.Range(0, Effects).Select(i => $"tone{i % 4}"));

        var m = new byte[0x10000];
        void W16(int a, int v) { m[a] = (byte)v; m[a + 1] = (byte)(v >> 8); }
        m[0x89E] = m[0xFD] = m[0x3558] = 0x7F;       // silent, nothing to resume, no effect
        // Note n (0..95): fnum low/high at 0x77E + 2n, block at 0x83E + n.
        for (int n = 0; n < 96; n++)
        {
            int block = n / 12;
            W16(0x77E + 2 * n, (int)(440 * Math.Pow(2, (n - 57) / 12.0) * (1 << 20) / 49716 / (1 << block)));
            m[0x83E + n] = (byte)block;
        }
        // Operator register offsets of the 9 channels (0x8A1 op1, 0x8AC op2) and of the effect channel 0.
        for (int ch = 0; ch < 9; ch++) { m[0x8A1 + ch] = (byte)(ch / 3 * 8 + ch % 3); m[0x8AC + ch] = (byte)(m[0x8A1 + ch] + 3); }
        m[0x3546] = 0x00; m[0x354F] = 0x03;
        // Instruments (16 bytes at 0x2D82 + 16n: op1 20/40/60/80/E0, op2 the same, then arpeggio,
        // slide rhythm, C0h, vibrato delay, flags, spare): 0 lead, 1 bass, 2 bass drum; 16 stays silent.
        byte[][] ins =
        {
            new byte[] { 0x01, 0x1A, 0xF3, 0x45, 0, 0x21, 0x00, 0xF4, 0x46, 0, 0, 0, 0x06, 0, 0, 0 },
            new byte[] { 0x01, 0x12, 0xF4, 0x66, 0, 0x01, 0x00, 0xF5, 0x68, 0, 0, 0, 0x0A, 0, 0, 0 },
            new byte[] { 0x00, 0x0B, 0xF8, 0x6F, 0, 0x00, 0x00, 0xF6, 0x6F, 0, 0, 0, 0x00, 0, 0, 0 },
        };
        for (int i = 0; i < ins.Length; i++) ins[i].CopyTo(m, 0x2D82 + 16 * i);
        // OPL effects (16 bytes at 0x35C9 + 16n: two operator groups, pitch, B0h, C0h, duration,
        // flags, slide step): a short rising blip each, pitched by its number.
        for (int e = 0; e < Effects; e++)
            new byte[] { 0x01, 0x10, 0xF4, 0x34, 0, 0x01, 0x00, 0xF4, 0x34, 0, (byte)(0x40 + 4 * e), 0x11, 0x04, 12, 1, 8 }.CopyTo(m, 0x35C9 + 16 * e);

        // Patterns (pointer table at 0xC3D): 0x90+i instrument i, 0x50+w wait w steps after each
        // note, below 0x50 a note, 0xFF end. Song s's melody is pattern s (its jingle s + 32); 64
        // bass, 65 drums, 66 rest (instrument 16); all but the jingles last 64 steps.
        int at = 0x4000;
        void Pattern(int id, params int[] ops) { W16(0xC3D + 2 * id, at); foreach (int o in ops) m[at++] = (byte)o; m[at++] = 0xFF; }
        int[] tune = { 48, 52, 55, 52, 53, 57, 60, 57, 55, 59, 62, 59, 60, 55, 52, 48 };
        for (int s = 0; s < 23; s++)
        {
            int k = s % 7;
            Pattern(s, new[] { 0x90, 0x53 }.Concat(tune.Select(n => n + k)).ToArray());
            Pattern(s + 32, 0x90, 0x52, 60 + k, 64 + k, 67 + k, 0x57, 72 + k);
        }
        Pattern(64, 0x91, 0x5F, 36, 41, 43, 36);
        Pattern(65, 0x92, 0x57, 24, 24, 24, 24, 24, 24, 24, 24);
        Pattern(66, 0xA0, 0x8F, 0);
        // Channel lists (pointer for song s, channel c at 0xA43 + 2 * (11s + c)): pattern numbers,
        // then 0xFF repeat or 0xFE end. Songs 2, 3, 4 and 8 are jingles that end (and resume a
        // saved song); 13 is silence; the rest loop. Ticks per step at 0x17F + s.
        int List(params int[] cmds) { int p = at; foreach (int c in cmds) m[at++] = (byte)c; return p; }
        int bass = List(64, 0xFF), drums = List(65, 0xFF), rest = List(66, 0xFF), end = List(0xFE);
        for (int s = 0; s < 23; s++)
        {
            bool jingle = s is 2 or 3 or 4 or 8;
            int lead = s == 13 ? end : jingle ? List(s + 32, 0xFE) : List(s, 0xFF);
            for (int c = 0; c < 9; c++)
                W16(0xA43 + 2 * (11 * s + c), c == 0 ? lead : s == 13 ? end : c == 1 ? bass : c == 6 ? drums : rest);
            m[0x17F + s] = 4;
        }
        File.WriteAllBytes(Path.Combine(dir, "mus.bum"), new byte[0x200].Concat(m).ToArray());
    }
}
