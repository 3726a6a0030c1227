#nullable enable
using System;

namespace CoolSpotPort;

/// <summary>
/// Suavizado de las posiciones de los sprites entre la cola de la pasada
/// anterior y la actual.
/// </summary>
public static class Interp
{
    /// <summary>
    /// Salto a partir del cual ya no se interpola
    /// </summary>
    public const int MaxJump = 64;

    /// <summary>
    /// alpha 0 gives prev, 1 gives cur.
    /// </summary>
    public static float Lerp(float prev, float cur, float alpha) => prev + (cur - prev) * alpha;

    /// <summary>
    /// Posicion interpolada del sprite i de la cola actual, emparejado con uno de la anterior.
    /// </summary>
    /// <param name="prev">Cola de la pasada anterior.</param>
    /// <param name="cur">Cola de la pasada actual.</param>
    /// <param name="i">Indice del sprite en la cola actual.</param>
    /// <param name="used">Marca los sprites de la cola anterior ya emparejados.</param>
    public static (float x, float y) QueuePos(QueuedSprite[] prev, QueuedSprite[] cur,
        int i, float alpha, bool[]? used = null)
    {
        var c = cur[i];
        // Read as signed 16-bit, so 0xFFF0 is -16.
        float cx = (short)c.X, cy = (short)c.Y;
        int found = -1;
        // Entity sprites pair by entity. Free ones pair by index when both queues have the same
        // length and image there, else by the nearest same image.
        if (c.Ent != 0)
        {
            // el i-esimo sprite de esta entidad en la cola actual, y la misma pareja en la anterior
            int occ = 0;
            // The n-th sprite of an entity pairs with its n-th in prev, whatever the image or
            // index; occ drops only on entity matches.
            for (int k = 0; k < i; k++) if (cur[k].Ent == c.Ent) occ++;
            for (int j = 0; j < prev.Length; j++)
                if (prev[j].Ent == c.Ent && occ-- == 0) { found = j; break; }
        }
        else if (i < prev.Length && prev.Length == cur.Length
            && prev[i].Sprite == c.Sprite && prev[i].Ent == 0)
        {
            // misma cola y el mismo sprite en el mismo sitio
            found = i;
        }
        else
        {
            // el sprite libre mas cercano con el mismo dibujo
            int best = int.MaxValue;
            for (int j = 0; j < prev.Length; j++)
            {
                if (prev[j].Ent != 0 || prev[j].Sprite != c.Sprite
                    || used != null && used[j]) continue;
                // Distance is |dx| + |dy|; with the strict < below, ties keep the earlier sprite.
                int d = Math.Abs((short)prev[j].X - (short)c.X)
                      + Math.Abs((short)prev[j].Y - (short)c.Y);
                if (d < best) { best = d; found = j; }
            }
        }
        if (found < 0) return (cx, cy);

        // Marked on every path, though only the nearest search reads it.
        if (used != null) used[found] = true; // dos sprites no comparten pareja
        var pr = prev[found];
        // A move of exactly MaxJump still interpolates; more on either axis snaps.
        float px = (short)pr.X, py = (short)pr.Y;

        // Un salto grande no se interpola
        if (Math.Abs(cx - px) > MaxJump || Math.Abs(cy - py) > MaxJump)
            return (cx, cy);
        return (Lerp(px, cx, alpha), Lerp(py, cy, alpha));
    }

    public static int SelfTest()
    {
        // Returns the count of failed checks; 0 means all passed.
        int bad = 0;
        // Cola anterior y actual: el sprite 0 anduvo 10 en x, -4 en y; el 1, -4 en x
        var prev = new QueuedSprite[] { Q(16, 0, 100, 50), Q(32, 0, 200, 80) };
        var cur = new QueuedSprite[] { Q(16, 0, 110, 46), Q(32, 0, 196, 80) };
        var (x0, y0) = QueuePos(prev, cur, 0, 0.5f);
        Check("cola alpha=0.5 sprite0 = (105,48)", x0 == 105 && y0 == 48, ref bad);
        var (x1, y1) = QueuePos(prev, cur, 1, 0.5f);
        Check("cola alpha=0.5 sprite1 = (198,80)", x1 == 198 && y1 == 80, ref bad);
        var (z0, w0) = QueuePos(prev, cur, 0, 0f);
        var (z1, w1) = QueuePos(prev, cur, 0, 1f);
        Check("alpha=0 -> previo, alpha=1 -> actual", z0 == 100 && w0 == 50 && z1 == 110 && w1 == 46, ref bad);
        // Cola de otro tamano: se empareja por sprite
        var cur2 = new QueuedSprite[] { cur[0], cur[1], Q(48, 0, 5, 5) };
        var used = new bool[prev.Length];
        // cur2 is longer than prev, so sprite 32 pairs by nearest image: halfway from 200 to 196
        // is 198.
        var (xa, ya) = QueuePos(prev, cur2, 1, 0.5f, used);
        Check("cola con distinto tamano empareja por sprite", xa == 198 && ya == 80, ref bad);
        var (xb, yb) = QueuePos(prev, cur2, 2, 0.5f, used); // 48 no existe antes -> actual
        Check("entrada nueva sin pareja = actual", xb == 5 && yb == 5, ref bad);
        // 900 > MaxJump, so it snaps to 1000.
        float x2 = QueuePos(prev, new QueuedSprite[] { Q(16, 0, 1000, 50) }, 0, 0.5f).x;
        Check("salto > MaxJump no se interpola", x2 == 1000, ref bad);
        // Entidades: la pareja la da la entidad, no el sprite
        var prevEnt = new QueuedSprite[] { Q(16, 0, 100, 50, 512), Q(32, 0, 10, 10, 768) };
        var curEnt = new QueuedSprite[] { Q(85, 0, 5, 5, 1024), Q(17, 0, 108, 50, 512) };
        // Entity 512 changed image and index yet pairs with prev[0]: (100 + 108) / 2 = 104.
        var (x3, y3) = QueuePos(prevEnt, curEnt, 1, 0.5f);
        Check("pareja por entidad con otro sprite y cola reordenada = (104,50)", x3 == 104 && y3 == 50, ref bad);
        float x4 = QueuePos(prevEnt, curEnt, 0, 0.5f).x;
        Check("entidad nueva sin pareja = actual", x4 == 5, ref bad);
        Check("Lerp camara alpha=0.5", Lerp(10, 14, 0.5f) == 12, ref bad);
        return bad;
    }

    static QueuedSprite Q(int spr, int shad, int x, int y, int ent = 0)
        => new((ushort)spr, (ushort)shad, (ushort)x, (ushort)y, (ushort)ent);

    static void Check(string name, bool ok, ref int bad)
    {
        if (!ok) bad++;
        System.Console.WriteLine($"interp {name}: {(ok ? "OK" : "FALLO")}");
    }
}
