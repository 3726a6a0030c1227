namespace CoolSpotPort;

/// <summary>
/// Lógica del player: carga del nivel, entrada, movimiento, golpes y puntos.
/// </summary>
public sealed partial class PlayerLogic
{
    private readonly EntityUpdater U;

    /// <summary>Tabla de objetos expandida del nivel (ObjectTable.Expand de su .obt), rellenada en
    /// su sitio en cada carga: EntityUpdater y ObjectTable la indexan.</summary>
    public readonly byte[] Seg714 = new byte[0x10000];

    /// <summary>Gráficos del nivel cargado: tiles, paleta, mapa y parallax.</summary>
    public LevelGfx Gfx = new();

    /// <summary>Mundo y fase de los niveles 0..10 (ficheros l{mundo}_... y l{mundo}{fase}_...);
    /// los niveles 11..16 son los bonus lb1..lb6 (lb_... y lb{n}_...).</summary>
    static readonly string[] Stages = { "1a", "1b", "2a", "2b", "3a", "3b", "4a", "5a", "5b", "6a", "8a" };

    /// <summary>Tabla de 8 bytes por nivel: inicio X e Y, tiempo en segundos y juego de sprites.</summary>
    const int LevelTable = 57344; // la rellena stubs/DataGen/Levels.cs (FillZxLevels)

    public PlayerLogic(EntityUpdater u)
    {
        U = u;
        Hook();
    }

    /// <summary>
    /// Carga los ficheros del nivel (16857 = level) y devuelve sus nombres. El mapa lleva en su
    /// cabecera el ancho y el alto en celdas; los bonus no tienen parallax.
    /// </summary>
    public List<string> LoadLevel(string dir, int level)
    {
        U.WrCs(16857, (ushort)level);
        bool bonus = level >= 11;
        string w = bonus ? "lb" : "l" + Stages[level][0], s = bonus ? "lb" + (level - 10) : "l" + Stages[level];
        var files = new List<string>();
        byte[] Read(string name)
        {
            files.Add(name);
            return File.ReadAllBytes(Path.Combine(dir, name));
        }
        Gfx = new LevelGfx { Blk = PacDecode(Read(w + "_blk.pac")), Rgb = Read(w + "_rgb.rgb") };
        byte[] con = Read(w + "_con.con");
        byte[] map = PacDecode(Read(s + "_map.pac"));
        int cols = map[0] | map[1] << 8, rows = map[2] | map[3] << 8;
        Gfx.SetMap(map, cols, rows);
        // Ancho y alto del mapa en píxeles para la cámara (CameraLogic).
        U.WrCs(16883, (ushort)(cols * 16));
        U.WrCs(16885, (ushort)(rows * 16));
        Coll = new LevelCollision(PacDecode(Read(s + "_fmap.pac")), cols, rows, con);
        byte[] obt = ObjectTable.Expand(Read(s + "_obt.obt"));
        Array.Clear(Seg714);
        obt.CopyTo(Seg714, 0);
        if (bonus)
            Read(s + "_spe.spe");
        else
        {
            Gfx.PMap = PacDecode(Read(w + "_pmap.pac"));
            Gfx.PBlk = PacDecode(Read(w + "_pblk.pac"));
        }
        LoadLevelParams_13C8();
        return files;
    }

    /// <summary>Parámetros del nivel de 16857: inicio (16867/16869) y juego de sprites (1888), y
    /// el reinicio de 140A.</summary>
    public void LoadLevelParams_13C8()
    {
        ushort t = (ushort)(LevelTable + 8 * U.RdCs(16857));
        U.WrCs(16867, U.RdCs(t));
        U.WrCs(16869, U.RdCs((ushort)(t + 2)));
        U.WrCs(1888, U.RdCs((ushort)(t + 6)));
        Reset_140A();
    }

    /// <summary>Reinicio antes de volver a jugar: el tiempo del nivel (16859) y el reloj en marcha
    /// (332), que la muerte paró.</summary>
    public void Reset_140A()
    {
        U.WrCs(16859, U.RdCs((ushort)(LevelTable + 8 * U.RdCs(16857) + 4)));
        U.WrCs(332, 1);
    }

    /// <summary>
    /// Desempaqueta un .pac/.pam. Formato: 4 bytes little-endian con la longitud desempaquetada,
    /// luego bloques: un byte de control c; c &lt; 0x80 copia los c+1 bytes literales que siguen,
    /// c &gt;= 0x80 repite el byte siguiente (c &amp; 0x7F) + 3 veces. Termina al llenar la longitud.
    /// </summary>
    public static byte[] PacDecode(byte[] src)
    {
        int len = src[0] | src[1] << 8 | src[2] << 16 | src[3] << 24;
        var dst = new byte[len];
        int si = 4, di = 0;
        while (di < len && si < src.Length)
        {
            int c = src[si++];
            if (c < 0x80)
                for (int n = c + 1; n > 0 && di < len; n--) dst[di++] = src[si++];
            else
            {
                byte b = src[si++];
                for (int n = (c & 0x7F) + 3; n > 0 && di < len; n--) dst[di++] = b;
            }
        }
        return dst;
    }
}
