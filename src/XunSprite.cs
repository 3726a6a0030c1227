using Raylib_cs;

namespace CoolSpotPort;

/// <summary>A sprite frame: Width*Height palette indices, row by row.</summary>
public sealed class SpriteFrame
{
    public int Width, Height;
    public byte[] Pixels = [];
}

public static class XunSprite
{
    /// <summary>Loads every frame of a sprite file; a 16-bit 5 at offset 4 marks the .xis format.</summary>
    public static List<SpriteFrame> Load(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        // Anything not marked as .xis is decoded as the 4-bit RLE format.
        if (BitConverter.ToUInt16(data, 4) == 5)
        {
            return LoadXis(data);
        }

        // Bit 15 of the first word is not part of the offset, which is where the single RLE stream
        // starts.
        int offset = BitConverter.ToUInt16(data, 0) & 0x7FFF, count = BitConverter.ToUInt16(data, 2);
        // One stream holds every frame. Each frame's size then advances ri through the expanded
        // bytes.
        byte[] raster = ExpandRle(data, offset);
        var frames = new List<SpriteFrame>();
        int ri = 0;
        for (int i = 0; i < count; i++)
        {
            // Frame headers are 6 bytes each, starting at byte 6.
            int w = BitConverter.ToUInt16(data, 6 + 6 * i), h = BitConverter.ToUInt16(data, 8 + 6 * i);
            int size = BitConverter.ToUInt16(data, 10 + 6 * i);
            frames.Add(DecodeFrame(raster, ri, w, h));
            ri += size;
        }

        return frames;
    }

    /// <summary>.xis: a 16-bit data offset and frame count, then (width, height, size) per frame;
    /// each frame is compressed on its own starting at the running offset.</summary>
    private static List<SpriteFrame> LoadXis(byte[] data)
    {
        int offset = BitConverter.ToUInt16(data, 0), frames = BitConverter.ToUInt16(data, 2);
        var sprites = new List<SpriteFrame>();
        for (int i = 0; i < frames; i++)
        {
            int w = BitConverter.ToUInt16(data, 6 + 6 * i);
            int h = BitConverter.ToUInt16(data, 8 + 6 * i);
            int size = BitConverter.ToUInt16(data, 10 + 6 * i);
            var f = new SpriteFrame { Width = w, Height = h, Pixels = new byte[w * h] };
            // ri restarts at each frame's own offset. A run that reads past the frame does not
            // affect the next frame.
            int ri = offset, n = w * h, di = 0;
            // First byte = mask for long runs; cmd bit7 = count+1 literal pixels, cmd & mask =
            // 14-bit count+1 run, else count+1 run, the run value being the next byte. Pixels are
            // stored column by column.
            byte longRunMask = data[ri++];
            while (di < n)
            {
                byte b = data[ri++];
                if ((b & 0x80) != 0)
                {
                    int lit = (b & 0x7F) + 1;
                    // Stops at the frame's pixel count. Any unread literals are left behind, and
                    // the next frame begins at offset + size.
                    for (int k = 0; k < lit && di < n; k++)
                    {
                        Put(f, di++, data[ri++]);
                    }
                }
                else
                {
                    // For example, with mask 0x40, b = 0x41 followed by 0x02 gives (0x4102 &
                    // 0x3FFF) + 1 = 259 pixels.
                    int rl = (longRunMask & b) != 0 ? ((b << 8 | data[ri++]) & 0x3FFF) + 1 : b + 1;
                    byte v = data[ri++];
                    for (int k = 0; k < rl && di < n; k++)
                    {
                        Put(f, di++, v);
                    }
                }
            }

            sprites.Add(f);
            offset += size;
        }

        return sprites;
    }

    /// <summary>
    /// Pixels are stored in column order. For example, with height 4, i = 5 lands at row 1, column
    /// 1.
    /// </summary>
    private static void Put(SpriteFrame f, int i, byte v) => f.Pixels[i % f.Height * f.Width + i / f.Height] = v;

    /// <summary>4-bit pixels, two per byte (high nibble first), rows padded to a multiple of 4 pixels.</summary>
    private static SpriteFrame DecodeFrame(byte[] src, int offset, int width, int height)
    {
        // Stride is in bytes. For example, width 5 pads to 8 pixels, which is 4 bytes.
        int stride = 2 * ((width + 3) / 4);
        var f = new SpriteFrame { Width = width, Height = height, Pixels = new byte[width * height] };
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                byte b = src[offset + y * stride + x / 2];
                f.Pixels[y * width + x] = (byte)((x & 1) == 0 ? b >> 4 : b & 15);
            }
        }

        return f;
    }

    /// <summary>Bit 7 set: count+1 of the following bytes verbatim; clear: count+1 copies of
    /// the following byte. 0x00 ends.</summary>
    private static byte[] ExpandRle(byte[] src, int index)
    {
        var o = new List<byte>();
        while (true)
        {
            int b = src[index++];
            // Because 0 ends the stream, a copy run always holds 2 to 128 bytes, while a literal
            // run can hold 1 to 128.
            if (b == 0)
            {
                break;
            }

            if ((b & 128) != 0)
            {
                for (int i = 0, n = (b & 127) + 1; i < n; i++)
                {
                    o.Add(src[index++]);
                }
            }
            else
            {
                byte v = src[index++];
                for (int i = 0; i < b + 1; i++)
                {
                    o.Add(v);
                }
            }
        }

        return [.. o];
    }
}

public enum FilterEffects
{
    Off,
    Vibrance,
    Scanlines,
}

public enum FilterPixelArt
{
    Off,
    XBR,
    Scale3x,
}

public enum FilterScaling
{
    Off,
    Bilinear,
    SharpBilinear,
    FSR,
}

public enum FullscreenMode
{
    No,
    Original,
    Widescreen,
}

public enum PadType
{
    Compatible,
    Sony,
    Microsoft,
}
