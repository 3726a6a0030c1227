using System.Text;
using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

public class SoundTests
{
    [Fact]
    public void ParseVocJoinsSoundBlocks()
    {
        // Header of 26 bytes, block 1 (rate byte, codec, 3 samples), block 2 (2 samples), end.
        var voc = new List<byte>(Encoding.ASCII.GetBytes("Creative Voice File\x1A"));
        voc.AddRange(new byte[] { 0x1A, 0, 0x0A, 0x01, 0x29, 0x11, 1, 5, 0, 0, 166, 0, 10, 20, 30, 2, 2, 0, 0, 40, 50, 0 });
        Assert.Equal(new byte[] { 10, 20, 30, 40, 50 }, SoundBank.ParseVoc(voc.ToArray()));
        Assert.Null(SoundBank.ParseVoc(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt not a voice file")));
    }

    // Uses the placeholder mus.bum in Original/ (the README's test command writes it first).
    [Fact]
    public void PlaceholderSongSoundsAndJingleResumes()
    {
        string? d = AppContext.BaseDirectory;
        while (d != null && !Directory.Exists(Path.Combine(d, "Original"))) d = Path.GetDirectoryName(d);
        var mus = new MusDriver();
        Assert.True(mus.Load(Path.Combine(d!, "Original", "mus.bum")));
        mus.PlayMusic(0);
        var buf = new short[Opl2.Rate];
        mus.Render(buf, buf.Length);
        Assert.True(buf.Max(s => Math.Abs((int)s)) > 1000);
        // Song 3 with bit 7 is a jingle; when it ends, song 0 starts again.
        mus.PlayMusic(131);
        Assert.Equal(3, mus.Song);
        mus.Render(buf, buf.Length);
        mus.Render(buf, buf.Length);
        Assert.Equal(0, mus.Song);
        // Song 3 alone ends silent; an effect then holds channel 0 keyed on for its 12 ticks.
        mus.PlayMusic(3);
        mus.Render(buf, buf.Length);
        mus.Render(buf, buf.Length);
        Assert.True(mus.Silent);
        int n = 0, on = -1, off = -1;
        mus.Trace = (reg, v) => { if (reg == 0xB0 && (v & 0x20) != 0) on = n; else if (reg == 0xB0 && on >= 0 && off < 0) off = n; };
        mus.PlayEffect(5);
        for (var one = new short[1]; n < buf.Length; n++) mus.Render(one, 1);
        Assert.True(on >= 0 && off - on > 11 * Opl2.Rate / 70, $"key on at {on}, off at {off}");
    }
}
