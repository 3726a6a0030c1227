/*
 * Builds a 256-entry opaque color table from 768 RGB bytes, read from a file or given directly,
 * widening each component with Expand.
 */
using System.IO;
using System.Numerics;
using Raylib_cs;
using Math = System.Math;

namespace CoolSpotPort;

public static class Palette
{
    // Lee el archivo completo de la paleta
    public static Color[] Load(string path)
    {
        return FromBytes(File.ReadAllBytes(path));
    }

    public static Color[] FromBytes(byte[] data)
    {
        Color[] pal = new Color[256];
        for (int i = 0; i < 256; i++)
        {
            pal[i] = new Color(Expand(data[i * 3]), Expand(data[i * 3 + 1]),
                Expand(data[i * 3 + 2]), (byte)255);
        }
        return pal;
    }

    private static byte Expand(byte v)
    {
        // Copies the top two bits into the low two bits, so 63 becomes 252 | 3 = 255 and 0 stays
        // 0.
        return (byte)((v << 2) | (v >> 4));
    }
}
