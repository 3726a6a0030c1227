using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CoolSpotPort;

/// <summary>
/// Expansión y barrido del fichero de mapa OBT.
///
/// El fichero OBT se expande entero a un vector en memoria y el barrido recorre cada fila hasta su
/// centinela FFFF para obtener las entradas que hay que generar.
/// </summary>
public static class ObjectTable
{
    /// <summary>
    /// Expande el fichero OBT crudo a la tabla completa. Cada fila empieza con un sello; un sello FFFF
    /// cierra la tabla (se emite dos veces). Cada palabra de la fila distinta de FFFF se escribe como
    /// su byte bajo seguido de 0 y, a continuación, su byte alto doblado.
    /// </summary>
    public static byte[] Expand(byte[] src)
    {
        var o = new List<byte>(src.Length * 2);
        int si = 0;
        void Emit(ushort v) { o.Add((byte)v); o.Add((byte)(v >> 8)); }
        // Words are read little-endian. Reading past the end of src throws, so the input must end
        // with an FFFF stamp.
        ushort Rd() { ushort v = (ushort)(src[si] | src[si + 1] << 8); si += 2; return v; }

        for (; ; )
        {
            ushort sello = Rd();
            Emit(sello);
            if (sello == 0xFFFF)
            {
                Emit(0xFFFF);
                break;
            }
            while (true)
            {
                ushort palabra = Rd();
                Emit(palabra);
                if (palabra == 0xFFFF) break;
                // sustituye la palabra recién emitida por su byte bajo y añade su byte alto doblado
                o.RemoveAt(o.Count - 1); o.RemoveAt(o.Count - 1);
                o.Add((byte)palabra); o.Add(0);
                // Each non-sentinel word becomes four bytes: its low byte, 0, then the doubled
                // high byte as a word. 0x0A05 gives 05 00 14 00, and the zero high byte is what
                // Sweep treats as unmarked.
                Emit((ushort)((palabra >> 8) * 2));
            }
        }
        return o.ToArray();
    }

    /// <summary>
    /// Barrido (barventanamapa): para cada fila cuyo sello&gt;=(cam744-32)/16 y menor que ese valor
    /// más 22 (con wideRight se amplía), recorre sus pares de palabras hasta el centinela FFFF.
    /// Cada par con byte alto 0 y byte bajo dentro de [(cam746-32)/16, +14] genera una entrada.
    /// Si el byte bajo supera ese rango se abandona el resto de la fila. Un tipo &gt;=306 detiene
    /// el barrido con error. La palabra generada se marca (byte alto a 0ffh) para no repetirla.
    /// </summary>
    public static List<(int off, int tipo, int px, int py)> Sweep(byte[] t, ushort cam744, ushort cam746, out bool error, int wideRight = 0)
    {
        var entradas = new List<(int, int, int, int)>();
        error = false;
        // The shift is arithmetic on the signed value. cam744 0 gives sello1 -2 and sello2 20, and
        // wideRight 17 adds (17+15)>>4 = 2 more rows.
        int sello1 = ((short)cam744 - 32) >> 4;
        int sello2 = sello1 + 22 + (wideRight > 0 ? (wideRight + 15) >> 4 : 0);
        // cam746 352 gives y1 20 and y2 34, both inclusive.
        int y1 = ((short)cam746 - 32) >> 4;
        int y2 = y1 + 14;
        int si = 0;
        while (true)
        {
            int sello = PeekSello(si);
            si += 2;
            if (sello == 0xFFFF) break;
            if (sello < sello1) { SkipRow(); continue; }
            // Rows must be in ascending stamp order, because the first row at or past sello2 ends
            // the whole sweep.
            if (sello >= sello2) break;
            int spx = sello * 16;
            while (true)
            {
                int palabra = PeekW(si);
                si += 2;
                if (palabra == 0xFFFF) break;
                int tipo = PeekW(si);
                si += 2;
                // This is tested before the mark check, so even an already marked entry with type
                // >= 306 stops the sweep. The entries gathered so far are still returned.
                if (tipo >= 306)
                {
                    error = true;
                    return entradas;
                }
                if ((palabra & 0xFF00) != 0) continue;
                int dl = palabra & 0xFF;
                if (dl < y1) continue;
                // Entries in a row must be ordered by y, because the first one past y2 drops the
                // rest of the row.
                if (dl > y2) { SkipRow(); break; }
                int palabraOff = si - 4;
                // parcheo: byte alto de la palabra a 255 (no se repite en barridos posteriores)
                t[palabraOff + 1] = 0xFF;
                entradas.Add((palabraOff, tipo, spx, dl * 16));
            }
        }
        return entradas;

        // A read past the table end yields FFFF, so a truncated table ends the loops instead of
        // throwing.
        int PeekSello(int o) => o + 1 < t.Length ? t[o] | t[o + 1] << 8 : 0xFFFF;
        int PeekW(int o) => o + 1 < t.Length ? t[o] | t[o + 1] << 8 : 0xFFFF;
        void SkipRow()
        {
            while (true)
            {
                int w = PeekW(si);
                si += 2;
                if (w == 0xFFFF) return;
                si += 2;
            }
        }
    }

    /// <summary>
    /// Borra las marcas de generación que deja el barrido en la tabla expandida, para que sus
    /// entradas vuelvan a poder generarse.
    /// </summary>
    public static void ClearSpawnFlags(byte[] t)
    {
        int i = 0;
        while (i + 1 < t.Length)
        {
            int wval = t[i] | t[i + 1] << 8;
            i += 2;
            if (wval == 0xFFFF) return;
            while (i + 1 < t.Length && (t[i] != 0xFF || t[i + 1] != 0xFF))
            {
                // Only the mark is cleared and the y in the low byte stays. Stepping 4 skips the
                // word and its type.
                t[i + 1] = 0; // byte alto de la palabra de la entrada
                i += 4;
            }
            i += 2;
        }
    }

    public static void RunTest(string zxRootDir)
    {
        // OBT original expandida e impresa, más el barrido que obtiene la lista de entradas
        // (posición, tipo, px, py) a generar.
        byte[] raw = File.ReadAllBytes(Path.Combine(zxRootDir, "Original", "l1a_obt.obt"));
        byte[] exp = Expand(raw);
        Console.WriteLine($"fuente={raw.Length} B  expandida={exp.Length} B (esperada 1460)");
        Console.WriteLine("primeros 16 B: " + BitConverter.ToString(exp, 0, Math.Min(16, exp.Length)));
        var g = Sweep(exp, 0x0000, 352, out bool err);
        Console.WriteLine($"barrido: {g.Count} entradas a generar, error={err}");
        foreach (var e in g.Take(8))
            Console.WriteLine($"  entrada@{e.off} tipo={e.tipo} px=({e.px},{e.py})");

        // Generación de las entradas barridas en las dificultades 1 y 2.
        foreach (int dif in new[] { 1, 2 })
        {
            // Sweep marks the table it scans, so each difficulty needs a freshly expanded copy to
            // see every entry again.
            var exp2 = Expand(raw);
            var heap = new EntityHeap();
            var upd = new EntityUpdater(File.ReadAllBytes(Path.Combine(zxRootDir, "Original", "zx.bum")), heap) { Difficulty41D7 = dif };
            var g2 = Sweep(exp2, 0x0000, 352, out _);
            foreach (var e in g2)
                upd.SpawnObjectEntry(exp2, e.off, e.tipo, e.px, e.py);
            Console.WriteLine($"dificultad {dif}: entradas={g2.Count} bloques_heap={heap.NUsed} sin_portar={string.Join(",", upd.UnportedTypes)}");
        }
    }
}
