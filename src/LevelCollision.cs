using System.IO;

namespace CoolSpotPort;

/// <summary>
/// Mapa de colisión del nivel: por cada tile de 16 px el mapa de formas
/// da un número de forma (0 = aire); la tabla de alturas da, por forma y
/// por columna dentro del tile (x &amp; 15), la altura del suelo.
/// </summary>
public sealed class LevelCollision
{
    public static byte[] PacDecode(byte[] src) => PlayerLogic.PacDecode(src);

    /// <summary>Carga l1a_fmap.pac y l1_con.con desde el directorio del juego.</summary>
    public static LevelCollision LoadLevel1()
    {
        string dir = GameFiles.Dir;
        byte[] fmap = PacDecode(File.ReadAllBytes(Path.Combine(dir, "l1a_fmap.pac")));
        byte[] con = File.ReadAllBytes(Path.Combine(dir, "l1_con.con"));
        return new LevelCollision(fmap, 256, 55, con);
    }

    private readonly int _rows;
    private readonly (int Row, int Shape)[][] _cols; // Shapes no vacías, por columna, por fila del tile.
    public readonly byte[] Heights; // 16 alturas por forma (x&15).

    public LevelCollision(byte[] fmap, int width, int rows, byte[] con)
    {
        _rows = rows;
        Heights = con;
        _cols = new (int, int)[width][];
        for (int c = 0; c < width; c++)
        {
            var list = new System.Collections.Generic.List<(int, int)>();
            for (int r = 0; r < rows; r++)
            {
                // fmap is row-major with width bytes per row and must hold width*rows bytes.
                int s = fmap[r * width + c];
                // Rows are added in increasing order, and GetShape's early break relies on that.
                if (s != 0) list.Add((r, s));
            }
            _cols[c] = list.ToArray();
        }
    }

    /// <summary>Forma del tile &lt;col,row&gt; (0 = aire o fuera del mapa).</summary>
    public int GetShape(int col, int row)
    {
        if (col < 0 || col >= _cols.Length) return 0;
        foreach (var (r, shape) in _cols[col])
        {
            if (r == row) return shape;
            if (r > row) break;
        }
        return 0;
    }

    /// <summary>
    /// Shape n uses the 16 bytes starting at (n-1)*16. Shape 0 is air with height 0.
    /// </summary>
    private int Height(int shape, int x) => shape == 0 ? 0 : Heights[(shape - 1) * 16 + (x & 15)];

    /// <summary>
    /// Busca suelo bajando desde <c>foot</c> hasta <c>dest</c>. Devuelve la superficie
    /// (<c>(foot &amp; ~15) + h - 1</c>) del primer tile con altura y si queda a la
    /// altura de <c>dest</c> o por encima.
    /// </summary>
    /// <param name="x">X del pie.</param>
    /// <param name="foot">Pie de Spot (<c>Y + BoxY1C + BoxY18</c>) antes de sumar dy.</param>
    /// <param name="dest">Pie destino tras sumar dy.</param>
    public bool TryLand(int x, int foot, int dest, out int surface, out int shape, out int h)
    {
        int maxY = _rows * 16;
        int col = x >> 4;
        shape = 0;
        h = 0;
        surface = 0;
        
        // Primero el tile donde está el pie.
        shape = GetShape(col, foot >> 4);
        h = Height(shape, x);
        if (h != 0)
        {
            // h counts from the tile top, so h=1 is the tile's first row. A foot at 100 with h 5
            // gives 96 + 4 = 100.
            surface = (foot & ~15) + h - 1;
            // A foot already below the surface in its own tile falls through to the search of
            // lower rows.
            if (foot <= surface) return surface <= dest;
        }
        
        int c = foot; 
        while (true)
        {
            // Rounds down to the tile top and adds 16, so the first pass skips the foot's own row.
            c = (c & ~15) + 16; // Siguiente fila de tiles
            // Stops once the next row starts beyond dest or past the map bottom.
            if (c > dest || c >= maxY) return false;
            shape = GetShape(col, c >> 4);
            h = Height(shape, x);
            if (h == 0) continue;
            surface = c + h - 1;
            // The first non-empty tile decides. A surface deeper than dest means no landing on
            // this step.
            return surface <= dest;
        }
    }
}
